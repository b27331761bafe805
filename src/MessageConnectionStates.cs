/*
 * Lifecycle states reported for the message connection.
 */
namespace MelraZo.Client
{
    public enum MessageConnectionStates
    {
        NotConnect,
        Connecting,
        Connected,
        Breaked,
        Reconnecting,
        Closed
    }
}
