using System.Net.WebSockets;
using System.Threading.Channels;
using CortexServer;
using MelraZo.Client.Events;
using MelraZo.Client.Exceptions;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace MelraZo.Client.Tests
{
    /// <summary>
    /// CortexClient as a caller uses it, against the stand-in Cortex backend started in-process.
    /// </summary>
    public class StandInTests : IAsyncLifetime
    {
        const string Uuid = "uuid-42";
        /// <summary>
        /// The time limit for every awaited event.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The channels are unbounded, so TryWrite from an event handler always succeeds and
        /// nothing is lost before a test reads it.
        /// </summary>
        readonly Channel<MessageConnectionStates> _states = Channel.CreateUnbounded<MessageConnectionStates>();
        readonly Channel<JObject> _messages = Channel.CreateUnbounded<JObject>();
        WebApplication _server = null!;
        CortexClient _client = null!;
        string _reqServer = null!;
        string _msgServer = null!;
        bool _disposed;

        public async Task InitializeAsync()
        {
            // Port 0 lets the server take any free port, and Urls then gives the address it
            // actually got.
            this._server = await CortexStandIn.StartAsync("--urls", "http://127.0.0.1:0");
            this._reqServer = this._server.Urls.Single();
            this._msgServer = "ws" + this._reqServer.Substring("http".Length) + "/ws";
            this._client = new CortexClient(this._reqServer, this._msgServer, "1.0", null, null, false);
            this._client.OnMessageConnectionStateChanged += (sender, e) => this._states.Writer.TryWrite(e.ConnectionState);
            // This assumes every pushed message parses as JSON.
            this._client.OnMessage += (sender, e) => this._messages.Writer.TryWrite(e.JsonData!);
        }

        public async Task DisposeAsync()
        {
            // The client is not disposed here when a test has already disposed it itself.
            if (!this._disposed)
                this._client.Dispose();
            await this._server.DisposeAsync();
        }

        async Task<LoginEventArgs> LoginAsync()
        {
            var login = new TaskCompletionSource<LoginEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            this._client.OnLogin += (sender, e) => login.TrySetResult(e);
            this._client.StartConnect(Uuid, "account-42", "token-42", "Nick", false);
            var args = await login.Task.WaitAsync(Wait);
            // The login event comes first, and then the message connection must report Connecting
            // and then Connected.
            Assert.Equal(MessageConnectionStates.Connecting, await this.NextState());
            Assert.Equal(MessageConnectionStates.Connected, await this.NextState());
            return args;
        }

        async Task<MessageConnectionStates> NextState()
        {
            return await this._states.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        }

        async Task<string> NextTopic()
        {
            var message = await this._messages.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            // Every published payload is {"n":7}, so each delivery is checked here and only its
            // topic is returned.
            Assert.Equal(7, (int)message["data"]!["n"]!);
            return (string)message["topic"]!;
        }

        /// <summary>
        /// A second message connection of the logged-in client, to publish from.
        /// </summary>
        async Task<MessageClient> PublisherAsync()
        {
            // Its token provider draws on the logged-in client, so this second connection needs no
            // login of its own.
            var publisher = new MessageClient(this._msgServer, new MessageClientTokenProvider(null, this._client, Uuid), null);
            await publisher.ConnectAsync();
            return publisher;
        }

        static Task Publish(MessageClient publisher, string topic)
        {
            return publisher.Publish(topic, new JObject { ["n"] = 7 }, CancellationToken.None);
        }

        [Fact]
        public async Task StartConnectLogsInAndConnectsTheMessageServer()
        {
            var args = await this.LoginAsync();

            Assert.Equal(Uuid, args.User.Id);
            Assert.True(this._client.IsLoggedIn);
            Assert.Equal(MessageConnectionStates.Connected, this._client.MessageConnectionState);
        }

        [Fact]
        public async Task SubscribedTopicsAndTheUserChannelReachOnMessage()
        {
            await this.LoginAsync();
            await this._client.SubscribeMessage(new[] { "news", "Shop" }, CancellationToken.None);
            var publisher = await this.PublisherAsync();

            // "other" was never subscribed and must not arrive. "cortex_" plus the uuid is the
            // user's own channel, which is expected to arrive without an explicit subscribe.
            foreach (var topic in new[] { "other", "news", "shop", "cortex_" + Uuid })
                await Publish(publisher, topic);
            Assert.Equal("news", await this.NextTopic());
            Assert.Equal("shop", await this.NextTopic());
            Assert.Equal("cortex_" + Uuid, await this.NextTopic());

            await this._client.UnsubscribeMessage(new[] { "NEWS" }, CancellationToken.None);
            await Publish(publisher, "news");
            await Publish(publisher, "shop");
            // After the unsubscribe, "news" no longer arrives, so the next message is "shop".
            Assert.Equal("shop", await this.NextTopic());

            // A request that names its own request_id gets that same id back in the reply.
            var reply = await publisher.Request(new JObject { ["event"] = "subscribe", ["topics"] = new JArray("x"), ["request_id"] = "own-id" }, CancellationToken.None);
            Assert.Equal("own-id", reply.RequestId);
            await publisher.CloseAsync();
        }

        [Fact]
        public async Task SubscribeNeedsLoginAndTopics()
        {
            // Before login there is no message connection to subscribe on. After login, an empty
            // topic list is refused.
            await Assert.ThrowsAsync<MessageClientNotInitializedException>(() => this._client.SubscribeMessage(new[] { "news" }, CancellationToken.None));
            await this.LoginAsync();
            await Assert.ThrowsAsync<ArgumentException>(() => this._client.SubscribeMessage(Array.Empty<string>(), CancellationToken.None));
        }

        [Theory]
        [InlineData("GET")]
        [InlineData("POST")]
        public async Task RequestArrivesWithItsParameters(string method)
        {
            await this.LoginAsync();

            var result = await this._client.RequestAsync("shop/items", new HttpMethod(method), new() { ["page"] = 2, ["q"] = "a b&c=ü" });

            Assert.Equal("shop/items", (string)result.Data["Path"]!);
            Assert.Equal(method, (string)result.Data["Method"]!);
            Assert.Equal("2", (string)result.Data["Params"]!["page"]!);
            Assert.Equal("a b&c=ü", (string)result.Data["Params"]!["q"]!);
        }

        [Fact]
        public async Task DroppedLinkReconnectsAndLostLoginIsRepaired()
        {
            await this.LoginAsync();

            // Stopping the server aborts the link. The new server on the same address starts with
            // an empty login table, so the client's login is lost there.
            await this._server.DisposeAsync();
            this._server = await CortexStandIn.StartAsync("--urls", this._reqServer);

            Assert.Equal(MessageConnectionStates.Reconnecting, await this.NextState());
            Assert.Equal(MessageConnectionStates.Connected, await this.NextState());
            // The reconnected client has not yet logged in again on the new server.
            var ex = await Assert.ThrowsAsync<ServerException>(() => this._client.RequestAsync("ws-token", HttpMethod.Get, null));
            Assert.Equal(ServerCodes.NotLogin, ex.Code);
            JObject answer;
            int tries = 0;
            // Tries up to 100 times, 100 ms apart, with the code check off, until the client's own
            // repair makes ws-token succeed.
            do
            {
                await Task.Delay(100);
                answer = (await this._client.RequestAsync("ws-token", HttpMethod.Get, null, false, CancellationToken.None)).Data;
            }
            while ((int)answer["Code"]! != ServerCodes.Success && ++tries < 100);
            Assert.Equal(ServerCodes.Success, (int)answer["Code"]!);

            var publisher = await this.PublisherAsync();
            await Publish(publisher, "cortex_" + Uuid);
            // The user channel is delivered again after the repair.
            Assert.Equal("cortex_" + Uuid, await this.NextTopic());
            await publisher.CloseAsync();
        }

        [Fact]
        public async Task LinkClosedByTheServerReconnects()
        {
            await this.LoginAsync();
            // A message server that closes the first connection with a close frame and keeps the next.
            int connects = 0;
            var closer = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            closer.UseWebSockets();
            closer.Map("/ws", async context =>
            {
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                // Only the first connection gets a close frame.
                if (Interlocked.Increment(ref connects) == 1)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                // Each connection then waits for the client's next frame, which keeps the second
                // one open until CloseAsync.
                await socket.ReceiveAsync(new byte[1024], CancellationToken.None);
            });
            await closer.StartAsync();
            var states = Channel.CreateUnbounded<MessageConnectionStates>();
            var client = new MessageClient("ws" + closer.Urls.Single().Substring("http".Length) + "/ws", new MessageClientTokenProvider(null, this._client, Uuid), null);
            client.OnConnectionStateChanged += (sender, e) => states.Writer.TryWrite(e.ConnectionState);

            await client.ConnectAsync();

            // The close frame must show up as Reconnecting and then Connected again, not as
            // Closed.
            foreach (var state in new[] { MessageConnectionStates.Connecting, MessageConnectionStates.Connected, MessageConnectionStates.Reconnecting, MessageConnectionStates.Connected })
                Assert.Equal(state, await states.Reader.ReadAsync().AsTask().WaitAsync(Wait));
            // The client reconnected exactly once.
            Assert.Equal(2, connects);
            await client.CloseAsync();
            await closer.DisposeAsync();
        }

        [Fact]
        public async Task DisposeClosesTheMessageConnection()
        {
            await this.LoginAsync();

            this._client.Dispose();
            // This stops DisposeAsync from disposing the client a second time.
            this._disposed = true;

            // Dispose closes the message connection and reports Closed, and a second Dispose
            // leaves the state as it is.
            Assert.Equal(MessageConnectionStates.Closed, await this.NextState());
            Assert.Equal(MessageConnectionStates.Closed, this._client.MessageConnectionState);
            this._client.Dispose();
            Assert.Equal(MessageConnectionStates.Closed, this._client.MessageConnectionState);
        }
    }
}
