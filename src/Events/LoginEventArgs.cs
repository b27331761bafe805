/*
 * Event payload that carries the ServerUser for a login notification.
 */
namespace MelraZo.Client.Events
{
    public class LoginEventArgs : EventArgs
    {
        public LoginEventArgs(ServerUser user)
        {
            User = user;
        }

        public ServerUser User { get; private set; }
    }
}
