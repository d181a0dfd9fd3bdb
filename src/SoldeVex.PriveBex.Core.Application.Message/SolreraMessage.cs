namespace SoldeVex.PriveBex.Core.Application.Message
{
    /// <summary>A message to the caller; a non-blank text reports a failure.</summary>
    public class SolreraMessage
    {
        public MessageType type { get; set; }

        public string text { get; set; }
    }
}
