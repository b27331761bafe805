/*
 * Exception whose Message puts a fixed not-initialized notice first, then the base message on a
 * new line.
 */
namespace MelraZo.Client.Exceptions
{
    public class MessageClientNotInitializedException : Exception
    {
        public override string Message => @$"Message client not initialized, maybe not logged in.{Environment.NewLine}{base.Message}";

        public MessageClientNotInitializedException()
        {
        }
    }
}
