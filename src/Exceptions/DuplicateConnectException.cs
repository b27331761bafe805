/*
 * Exception carrying only a caller-supplied message for a duplicate connect attempt.
 */
namespace MelraZo.Client.Exceptions
{
    public class DuplicateConnectException : Exception
    {
        public DuplicateConnectException(string msg) : base(msg)
        {
        }
    }
}
