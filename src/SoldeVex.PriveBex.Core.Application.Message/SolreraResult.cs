namespace SoldeVex.PriveBex.Core.Application.Message
{
    /// <summary>
    /// The answer of every job: success (false until set), data (a JSON string by convention) and
    /// a message.
    /// </summary>
    public class SolreraResult
    {
        public SolreraResult()
        {
            message = new SolreraMessage();
        }

        public bool success { get; set; }

        public object data { get; set; }

        public SolreraMessage message { get; set; }

        public int totalRecords { get; set; }
    }
}
