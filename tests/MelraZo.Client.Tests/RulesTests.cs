/*
 * Tests the helpers the client builds on by calling each one directly: the header masking in
 * ClientRequestException's message, the ToDateTime, ToInt and ToText conversions on JSON tokens,
 * and how MessageEventArgs parses received text.
 */
using System.Net.WebSockets;
using System.Text;
using MelraZo.Client.Events;
using MelraZo.Client.Exceptions;
using Newtonsoft.Json.Linq;

namespace MelraZo.Client.Tests
{
    /// <summary>
    /// The rules the jobs rest on: exception messages, JSON conversions and pushed messages.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Without debug, the 20-character Token keeps its first and last 8 characters around one
        /// '*', "12345" keeps 4 characters and "ab" keeps 1. A header not listed, like X-Note,
        /// stays whole, and with debug nothing is masked.
        /// </summary>
        [Theory]
        [InlineData(false, "HEADER:Token=abcdefgh*mnopqrst|UserID=1234*|Account=a*|X-Note=plain")]
        [InlineData(true, "HEADER:Token=abcdefghijklmnopqrst|UserID=12345|Account=ab|X-Note=plain")]
        public void ClientNetExceptionMasksSecretHeadersUnlessDebug(bool debug, string headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://req.test/v1/items");
            request.Headers.Add("Token", "abcdefghijklmnopqrst");
            request.Headers.Add("UserID", "12345");
            request.Headers.Add("Account", "ab");
            request.Headers.Add("X-Note", "plain");

            Assert.EndsWith(headers, new ClientRequestException(null, request, debug).Message);
        }

        [Fact]
        public void ToDateTimeReadsUnixSecondsAndDateStrings()
        {
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), new JValue(1700000000).ToDateTime());
            Assert.Equal(new DateTime(2020, 7, 4, 16, 19, 23), new JValue("2020-07-04 16:19:23").ToDateTime());
            // Text that is not a date and a null token both give DateTime.MinValue instead of
            // throwing.
            Assert.Equal(DateTime.MinValue, new JValue("soon").ToDateTime());
            Assert.Equal(DateTime.MinValue, JValue.CreateNull().ToDateTime());
        }

        [Fact]
        public void ToIntReadsNumbersAndStrings()
        {
            Assert.Equal(-2, new JValue(-2).ToInt());
            Assert.Equal(10005, new JValue("10005").ToInt());
            // An empty string reads as 0, but other text that is not a number throws.
            Assert.Equal(0, new JValue("").ToInt());
            Assert.Throws<FormatException>(() => new JValue("x").ToInt());
        }

        [Fact]
        public void ToTextReadsValuesOnly()
        {
            Assert.Equal("abc", new JValue("abc").ToText());
            Assert.Equal("5", new JValue(5).ToText());
            Assert.Null(JValue.CreateNull().ToText());
            // Only values give text; a null token and an object both give null.
            Assert.Null(new JObject().ToText());
        }

        [Theory]
        [InlineData("{\"topic\":\"a\"}", "a")]
        [InlineData("{not json", null)]
        public void MessageEventArgsParsesTextJson(string text, string? topic)
        {
            var args = new MessageEventArgs(WebSocketMessageType.Text, Encoding.UTF8.GetBytes(text));
            Assert.Equal(text, args.TextData);
            // Text that is not JSON keeps its TextData and leaves JsonData null instead of
            // throwing.
            Assert.Equal(topic, args.JsonData?["topic"]?.ToString());
        }
    }
}
