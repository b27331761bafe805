/*
 * An HTTP status failure whose StatusCode and Description are set after construction. Message
 * shows the numeric code first (404 prints as "Http status code:404"), then the request summary,
 * then the description, each on its own line.
 */
using System;
using System.Net;
using System.Net.Http;

namespace MelraZo.Client.Exceptions
{
    public class ClientHttpStatusException : ClientNetException
    {
        public ClientHttpStatusException(HttpRequestMessage request, bool debug) : base(request, debug)
        {
        }

        /// <summary>
        /// StatusCode
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        public string Description { get; set; }

        public override string Message =>
            $"Http status code:{(int)StatusCode}{Environment.NewLine}{base.Message}{Environment.NewLine}{Description}";
    }
}
