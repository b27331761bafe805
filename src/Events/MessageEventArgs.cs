/*
 * Wraps one received WebSocket message, keeping its raw bytes and, for text frames only, UTF-8
 * text plus a parsed JSON object.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MelraZo.Client.Events
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(WebSocketMessageType msgType, byte[] rawData)
        {
            MessageType = msgType;
            RawData = rawData;
            // Decode and parse failures are swallowed, so both optional properties need null
            // checks; e.g. text "[1]" sets TextData but leaves JsonData null, since JObject.Parse
            // rejects arrays.
            try
            {
                if (msgType == WebSocketMessageType.Text)
                {
                    TextData = Encoding.UTF8.GetString(RawData);
                    if (!string.IsNullOrWhiteSpace(TextData))
                        JsonData = JObject.Parse(TextData);
                }
            }
            catch
            {
            }
        }


        public byte[] RawData { get; private set; }
        public string? TextData { get; private set; }
        public JObject? JsonData { get; private set; }
        public WebSocketMessageType MessageType { get; private set; }
    }
}
