/*
 * Supplies the message-server token by fetching it from the "ws-token" endpoint through the
 * logged-in client and caching it until it nears expiry. MessageClient calls GetTokenAsync on each
 * connect and for each request that has no api_key.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using MelraZo.Client.Exceptions;

namespace MelraZo.Client
{
    internal class MessageClientTokenProvider
    {
        private readonly ICortexClientLogger _logger;
        private readonly ICortexClient _client;
        private readonly string _uuid;
        private MessageServerToken _msgServerToken;
        public MessageClientTokenProvider(ICortexClientLogger logger, ICortexClient client, string uuid)
        {
            _logger = logger;
            _uuid = uuid;
            _client = client;
        }

        public async Task<string> GetTokenAsync(CancellationToken ct)
        {
            if(!_client.IsLoggedIn) throw new ClientNotLoggedInException();
            DateTime serverTime = _client.GetServerTime();
            // Refreshes when nothing is cached or the expiry is within 5 minutes of
            // _client.GetServerTime(): with expiry 12:00 and a returned time of 11:56, 12:01 ≥
            // 12:00, so a new token is fetched.
            if (_msgServerToken == null || serverTime.AddMinutes(5) >= _msgServerToken.ExpireTime)
            {
                _msgServerToken = await GetMessageServerTokenAsync(ct);
                _logger?.Info($"Get MessageServerToken: {_msgServerToken}");
            }

            return _msgServerToken.Token;
        }

        private async Task<MessageServerToken> GetMessageServerTokenAsync(CancellationToken ct)
        {
            RequestResult res = await _client.RequestAsync("ws-token", HttpMethod.Get, null, true, ct);
            return new MessageServerToken
            {
                Token = res.Data["Token"].ToText(),
                ExpireTime = res.Data["ExpireTime"].ToDateTime()
            };
        }
    }
}
