/*
 * A server user identified by Id; Clone makes a shallow copy, and ToString prints the Id.
 */
namespace MelraZo.Client
{
    public class ServerUser
    {
        public string Id { get; set; }
        public ServerUser Clone()
        { 
            return (ServerUser)MemberwiseClone();
        }

        public override string ToString()
        {
            return "Id=" + Id;
        }
    }
}
