/*
 * Event payload carrying a single MessageConnectionStates value, fixed at construction, for
 * connection-state change notifications.
 */
namespace MelraZo.Client.Events
{
    public class MessageConnectionStateEventArgs : EventArgs
    {
        public MessageConnectionStateEventArgs(MessageConnectionStates connectionState)
        {
            this.ConnectionState = connectionState;
        }

        public MessageConnectionStates ConnectionState { get; private set; }
    }
}
