/*
 * Bundles an HTTP request, its response and the parsed JSON body as one mutable value type.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace MelraZo.Client
{
    public struct RequestResult
    {
        public HttpRequestMessage RequestMessage { get; set; }
        public HttpResponseMessage ResponseMessage { get; set; }
        public JObject Data { get; set; }
    }
}
