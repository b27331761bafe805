/*
 * HTTP request failure exception; both constructors pass the request and debug flag to
 * ClientNetException, the second with no inner exception.
 */
using System.Net.Http;

namespace MelraZo.Client.Exceptions
{
    public class ClientRequestException : ClientNetException
    {
        public ClientRequestException(Exception? innerEx, HttpRequestMessage request, bool debug) : base(innerEx, request, debug)
        {
        }

        public ClientRequestException(HttpRequestMessage request, bool debug) : base(null, request, debug)
        {
        }
    }
}
