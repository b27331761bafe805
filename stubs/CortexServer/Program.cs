// A stand-in for the Cortex backend that MelraZo.Client talks to, not the real service: the request
// server (signed calls under /v1/) and the message server (a WebSocket at /ws), on one local address.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

// Runs one ASP.NET Core app whose HTTP and WebSocket handlers share in-process dictionaries. Calls
// under /v1/ must carry an Authorization header equal to the lowercase hex HMAC-SHA256 of their
// ordinally sorted key=value pairs, taken from the form body for POST, PUT and PATCH and from the
// query otherwise; a mismatch gives a JSON error code. "login" records the UserID and Token
// headers, "ws-token" issues a fresh token only for a recorded pair, and other paths echo what was
// received. The /ws socket accepts any non-empty token query, answers subscribe, unsubscribe and
// publish events, and forwards published data to each connection subscribed to that topic, sender
// included. Stopping the app aborts open sockets.
var app = await CortexServer.CortexStandIn.StartAsync(args);
await app.WaitForShutdownAsync();

namespace CortexServer
{
    /// <summary>
    /// Builds and starts the stand-in; Program and the tests call it.
    /// </summary>
    public static class CortexStandIn
    {
        /// <summary>
        /// The key string CortexClient signs with, as it stands there.
        /// </summary>
        const string SigningKey = "<SIGNING_KEY_PLACEHOLDER>";

        /// <summary>
        /// Builds the stand-in from the command line (e.g. --urls http://127.0.0.1:5000) and starts it.
        /// </summary>
        public static async Task<WebApplication> StartAsync(params string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // The client reads Code, TS, UserId, Token and ExpireTime in this case.
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();
            var logins = new ConcurrentDictionary<string, string>();
            var connections = new ConcurrentDictionary<Connection, bool>();
            // Open connections are dropped at once, without a close handshake.
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                foreach (var connection in connections.Keys)
                    connection.Context.Abort();
            });
            app.UseWebSockets();
            app.Map("/v1/{**path}", (HttpContext context, string path) => AnswerAsync(context, path, logins));
            app.Map("/ws", context => ServeMessagesAsync(context, connections));
            await app.StartAsync();
            return app;
        }

        static async Task<IResult> AnswerAsync(HttpContext context, string path, ConcurrentDictionary<string, string> logins)
        {
            var request = context.Request;
            bool inBody = HttpMethods.IsPost(request.Method) || HttpMethods.IsPut(request.Method) || HttpMethods.IsPatch(request.Method);
            IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> received = inBody ? await request.ReadFormAsync() : request.Query;
            var pairs = received.ToDictionary(p => p.Key, p => p.Value.ToString());
            string signed = string.Join("&", pairs.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            string sign = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(SigningKey), Encoding.UTF8.GetBytes(signed)));
            if (sign != request.Headers.Authorization.ToString())
                return Results.Json(new { Code = 10005 });

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string userId = request.Headers["UserID"].ToString();
            string token = request.Headers["Token"].ToString();
            switch (path)
            {
                case "server-time":
                    return Results.Json(new { Code = 1, TS = now });
                case "login":
                    logins[userId] = token;
                    return Results.Json(new { Code = 1, TS = now, UserId = userId });
                case "ws-token":
                    if (!logins.TryGetValue(userId, out var loggedIn) || loggedIn != token)
                        return Results.Json(new { Code = -2 });
                    return Results.Json(new { Code = 1, Token = Guid.NewGuid().ToString("N"), ExpireTime = now + 3600 });
                default:
                    return Results.Json(new { Code = 1, Path = path, Method = request.Method, Params = pairs });
            }
        }

        static async Task ServeMessagesAsync(HttpContext context, ConcurrentDictionary<Connection, bool> connections)
        {
            if (!context.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(context.Request.Query["token"]))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            var connection = new Connection(context, await context.WebSockets.AcceptWebSocketAsync());
            connections[connection] = true;
            try
            {
                string? text;
                while ((text = await connection.ReceiveAsync()) != null)
                {
                    var request = JsonNode.Parse(text)!.AsObject();
                    string? name = (string?)request["event"];
                    var reply = new JsonObject { ["request_id"] = request["request_id"]?.DeepClone(), ["event"] = name, ["type"] = "success" };
                    var topics = request["topics"]?.AsArray().Select(t => (string)t!) ?? Enumerable.Empty<string>();
                    switch (name)
                    {
                        case "subscribe":
                            connection.Change(topics, add: true);
                            break;
                        case "unsubscribe":
                            connection.Change(topics, add: false);
                            break;
                        case "publish":
                            string topic = (string)request["topic"]!;
                            string message = new JsonObject { ["topic"] = topic, ["data"] = request["data"]?.DeepClone() }.ToJsonString();
                            foreach (var subscriber in connections.Keys.Where(c => c.IsSubscribed(topic)))
                            {
                                try
                                {
                                    await subscriber.SendAsync(message);
                                }
                                catch (Exception)
                                {
                                    // A subscriber whose link dropped ends in its own loop.
                                }
                            }
                            break;
                        default:
                            reply["type"] = "error";
                            reply["message"] = $"Unknown event: {name}";
                            break;
                    }
                    await connection.SendAsync(reply.ToJsonString());
                }
            }
            catch (Exception)
            {
                // A dropped link, or a request that is not JSON, ends the connection.
            }
            finally
            {
                connections.TryRemove(connection, out _);
            }
        }

        /// <summary>
        /// One message-server connection: its socket, its topics and one send at a time.
        /// </summary>
        sealed class Connection
        {
            readonly WebSocket _socket;
            readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
            readonly HashSet<string> _topics = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public Connection(HttpContext context, WebSocket socket)
            {
                this.Context = context;
                this._socket = socket;
            }

            public HttpContext Context { get; }

            public void Change(IEnumerable<string> topics, bool add)
            {
                lock (this._topics)
                {
                    if (add)
                        this._topics.UnionWith(topics);
                    else
                        this._topics.ExceptWith(topics);
                }
            }

            public bool IsSubscribed(string topic)
            {
                lock (this._topics)
                    return this._topics.Contains(topic);
            }

            /// <summary>
            /// Reads one whole text message; null when the client closes.
            /// </summary>
            public async Task<string?> ReceiveAsync()
            {
                var buffer = new byte[8192];
                using var message = new MemoryStream();
                while (true)
                {
                    var result = await this._socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await this._socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return null;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                        return Encoding.UTF8.GetString(message.ToArray());
                }
            }

            public async Task SendAsync(string text)
            {
                await this._sendLock.WaitAsync();
                try
                {
                    await this._socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    this._sendLock.Release();
                }
            }
        }
    }
}
