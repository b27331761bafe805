/*
 * Exception for an error reported by the message server; its Message formats the four settable
 * fields and appends any base message.
 */
using System.Text;

namespace MelraZo.Client.Exceptions
{
    public class MessageServerErrorException : Exception
    {
        public string? RequestId { get; set; }
        public string? Event { get; set; }
        public string? Type { get; set; }
        public string? ServerMessage { get; set; }

        public override string Message
        {
            get
            {
                var sb = new StringBuilder();
                // E.g. RequestId "7", Event "sub", others null gives {request_id:7, event=sub,
                // type=, message=}; doubled braces emit literal braces.
                sb.Append($"{{request_id:{RequestId}, event={Event}, type={Type}, message={ServerMessage}}}");
                if (!string.IsNullOrEmpty(base.Message))
                {
                    sb.AppendLine();
                    sb.Append(base.Message);
                }
                return sb.ToString();
            }
        }

        public MessageServerErrorException()
        {
        }
    }
}
