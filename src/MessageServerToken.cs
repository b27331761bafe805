/*
 * A message-server token with its expiry time; ToString masks the token for logs.
 */
using System;

namespace MelraZo.Client
{
    internal class MessageServerToken
    {
        public string Token { get; set; }
        public DateTime ExpireTime { get; set; }

        public override string ToString()
        {
            string tokenText = Token ?? String.Empty;
            // For example, abcdefghij prints as abc***hij; a token of 6 characters or fewer prints
            // whole.
            if (tokenText.Length > 6)
                tokenText = tokenText.Substring(0, 3) + "***" + tokenText.Substring(tokenText.Length - 3, 3);
            return $"Expire={ExpireTime}, Token={tokenText}";
        }
    }
}
