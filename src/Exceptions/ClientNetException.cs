/*
 * An exception whose Message is a text summary of an HTTP request, rebuilt each time Message is
 * read. The URL and body are cut to 512 characters, then the method is added, then the headers as
 * key=value pairs joined by '|'. Unless debug is set, a header value is masked when its lowercased
 * name contains token, email, account or id, and any value over 256 characters is shortened.
 * Subclasses add their own text around this summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace MelraZo.Client.Exceptions
{
    public class ClientNetException : Exception
    {
        private const int MaxUrlPrintLength = 512;
        private const int MaxBodyPrintLength = 512;
        private const int MaxHeaderPrintLength = 256;

        private readonly bool _debug;

        /// <summary>
        /// Passes a null message to the base, since Message is overridden and built from the
        /// request.
        /// </summary>
        public ClientNetException(Exception innerEx, HttpRequestMessage request, bool debug) : base(null, innerEx)
        {
            Request = request;
            _debug = debug;
        }
        /// <summary>
        /// Chains to the other constructor with no inner exception.
        /// </summary>
        public ClientNetException(HttpRequestMessage request, bool debug) : this(null, request, debug)
        {
            Request = request;
        }
        public HttpRequestMessage Request { get; private set; }

        public override string Message => RequestToString(Request);

        private string RequestToString(HttpRequestMessage request)
        {
            if (request is null)
            {
                return "request is null.";
            }

            var sb = new StringBuilder();
            string reqUrl = request.RequestUri != null ? request.RequestUri.OriginalString : String.Empty;
            if (reqUrl.Length > MaxUrlPrintLength)
                reqUrl = reqUrl.Substring(0, MaxUrlPrintLength);
            sb.Append("URL:");
            sb.AppendLine(reqUrl);

            sb.Append("METHOD:");
            sb.Append(request.Method);

            // Only a StringContent body is read, synchronously, each time Message is built; other
            // content types are left out of the summary.
            if (request.Content is StringContent strContent)
            {
                // 只读取能直接读取的防止栈过大。
                var reqBodyString = request.Content.ReadAsStringAsync().Result;
                if (reqBodyString.Length > MaxBodyPrintLength)
                    reqBodyString = reqBodyString.Substring(0, MaxBodyPrintLength);
                sb.AppendLine();
                sb.Append("BODY:");
                sb.Append(reqBodyString);
            }

            sb.AppendLine();
            sb.Append("HEADER:");
            if (request.Headers != null)
            {
                foreach (KeyValuePair<string, IEnumerable<string>> item in request.Headers)
                {
                    sb.Append(item.Key);
                    sb.Append("=");
                    string key = (item.Key ?? String.Empty).ToLowerInvariant();
                    string val = (String.Join(",", item.Value) ?? String.Empty);
                    // Masking example: a 40-character X-Auth-Token value becomes its first 8
                    // characters, '*', and its last 8 (17 in all), a 10-character value becomes
                    // its first 8 plus '*', and a 5-character value keeps 4 characters plus '*'.
                    if (!_debug && !String.IsNullOrEmpty(val))
                    {
                        // 在日志中损失客户端token等无所谓，
                        if (key.Contains("token") || key.Contains("email") || key.Contains("account") ||
                            key.Contains("id"))
                        {
                            if (val.Length < 17)
                                val = val.Substring(0, Math.Min(8, val.Length - 1)) + "*";
                            else
                                val = val.Substring(0, 8) + "*" +
                                      val.Substring(val.Length - 8, 8);
                        }
                    }
                    // A value over 256 characters always takes the second branch and keeps its
                    // first 8 and last 8 characters around '*'.
                    if (val.Length > MaxHeaderPrintLength)
                    {
                        if (val.Length < 17)
                            val = val.Substring(0, MaxHeaderPrintLength);
                        else
                            val = val.Substring(0, 8) + "*" +
                                  val.Substring(val.Length - 8, 8);
                    }

                    sb.Append(val);
                    sb.Append('|');
                }

                // Drops the trailing '|' left by the last header.
                if (request.Headers.Any())
                    sb.Remove(sb.Length - 1, 1);
            }

            return sb.ToString();
        }
    }
}
