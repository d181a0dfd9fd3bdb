/*
 * Message kinds: None is 0, the others number 1 through 6.
 */
namespace SoldeVex.PriveBex.Core.Application.Message
{
    public enum MessageType
    {
        None = 0,
        Success,
        Error,
        Information,
        Confirmation,
        Exception,
        FormSave
    }
}
