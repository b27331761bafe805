/*
 * An exception for a response that could not be parsed. Its Message puts "Format error:" before
 * the request summary and adds the raw content on a new line.
 */
using System;
using System.Net.Http;

namespace MelraZo.Client.Exceptions
{
    public class ClientFormatException: ClientNetException
    {
        private readonly string _content;
        public ClientFormatException(Exception innerEx, string content, HttpRequestMessage request, bool debug) : base(innerEx, request, debug)
        {
            _content = content;
        }

        public override string Message => "Format error:" + base.Message + Environment.NewLine + _content;
    }
}
