/*
 * Reply fields read from a server message that carries a request_id. IsSuccess holds when Type
 * equals success in any letter case, and ToString leaves Message out.
 */
using System;

namespace MelraZo.Client.MessageClientModels
{
    internal class MessageServerResponse
    {
        public string RequestId { get; set; }
        public string Event { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }

        public bool IsSuccess => "success".Equals(Type, StringComparison.OrdinalIgnoreCase);
        public override string ToString()
        {
            return $"{{request_id:{RequestId}, event={Event}, type={Type}}}";
        }
    }
}
