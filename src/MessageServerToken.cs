using System;

namespace MelraZo.Client
{
    internal class MessageServerToken
    {
        public string Token { get; set; }
        public DateTime ExpireTime { get; set; }

        /// <summary>
        /// Masks the token for logs: "abcdefghij" gives "abc***hij". Tokens of 6 chars or fewer
        /// print whole.
        /// </summary>
        public override string ToString()
        {
            string tokenName = Token ?? String.Empty;
            if (tokenName.Length > 6)
                tokenName = tokenName.Substring(0, 3) + "***" + tokenName.Substring(tokenName.Length - 3, 3);
            return $"Expire={ExpireTime}, Token={tokenName}";
        }
    }
}
