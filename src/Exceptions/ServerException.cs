/*
 * Records a server code and description on top of ClientNetException's request data.
 */
using System.Net.Http;

namespace MelraZo.Client.Exceptions
{
    public class ServerException : ClientNetException
    {
        public int Code { get; private set; }
        public string? Description { get; private set; }

        /// <summary>
        /// Lines run code, base message, then Description; a null Description leaves the last line
        /// empty.
        /// </summary>
        public override string Message => $@"Server code:{Code}{Environment.NewLine}{base.Message}{Environment.NewLine}{Description}";

        public ServerException(int code, string? description, HttpRequestMessage request, bool debug) : base(request, debug)
        {
            this.Code = code;
            this.Description = description;
        }
    }
}
