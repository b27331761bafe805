/*
 * Exception carrying only a caller-supplied message for a missing WebSocket.
 */
namespace MelraZo.Client.Exceptions
{
    public class WebSocketIsNullException : Exception
    {
        public WebSocketIsNullException(string msg) : base(msg)
        {
        }
    }
}
