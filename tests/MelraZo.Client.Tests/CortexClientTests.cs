/*
 * Drives CortexClient against RecordingHandler, whose canned answers decide the outcome of each
 * call and whose record shows what the client sent. Each test gets a new client and handler
 * through the constructor. The tests check how requests are signed and laid out, which answers
 * lead to which exceptions, the background login and its later repairs, and the server-time cache.
 */
using System.Net;
using MelraZo.Client.Events;
using MelraZo.Client.Exceptions;
using static MelraZo.Client.Tests.RecordingHandler;

namespace MelraZo.Client.Tests
{
    /// <summary>
    /// CortexClient over an HttpClient whose handler is the test's own.
    /// </summary>
    public class CortexClientTests
    {
        readonly RecordingHandler _handler = new RecordingHandler();
        readonly CortexClient _client;

        public CortexClientTests()
        {
            // Nothing listens on port 1, so the message connection never comes up.
            this._client = new CortexClient("http://req.test", "ws://127.0.0.1:1/ws", "1.2.3", new HttpClient(this._handler), null, false);
        }

        [Theory]
        [InlineData("GET")]
        [InlineData("POST")]
        public async Task RequestSendsSignedParameters(string method)
        {
            // The space in the value shows how the client encodes parameters.
            await this._client.RequestAsync("game/abc", new HttpMethod(method), new() { ["name"] = "a b" });

            var (_, request, body) = this._handler.Sent.Single(r => r.Path == "game/abc");
            // GET puts the parameters in the query and POST puts them in the form body, so both
            // cases compare the same string.
            string sent = method == "GET" ? request.RequestUri!.Query.TrimStart('?') : body;
            // The expected string has its keys in ordinal order, with time, timezoneOffset and
            // version added by the client. The space is written as %20 rather than +, and the
            // version is the "1.2.3" given to the constructor.
            Assert.Matches("^name=a%20b&time=[^&]+&timezoneOffset=-?[0-9]+&version=1.2.3$", sent);
            // For GET the URL is /v1/ plus the path plus the query. For POST it has no query at
            // all.
            Assert.Equal(method == "GET" ? "http://req.test/v1/game/abc?" + sent : "http://req.test/v1/game/abc", request.RequestUri!.OriginalString);
            Assert.Equal(method == "GET" ? null : "application/x-www-form-urlencoded", request.Content?.Headers.ContentType?.MediaType);
            foreach (var header in new[] { "UserID", "Account", "IsGuest", "Token" })
                Assert.True(request.Headers.Contains(header), header);
            // The signature is 64 lowercase hex digits, which is 32 bytes.
            Assert.Matches("^[0-9a-f]{64}$", request.Headers.Authorization!.ToString());
        }

        [Fact]
        public async Task MethodOutsideTheSevenThrows()
        {
            await Assert.ThrowsAsync<ClientNotSupportMethodException>(() => this._client.RequestAsync("game/abc", HttpMethod.Trace, null));
        }

        [Fact]
        public async Task LoginOnlyPathThrowsBeforeLoginAndSendsNothing()
        {
            // This path needs a login and none has happened. The empty record shows that the check
            // comes before anything is sent.
            await Assert.ThrowsAsync<ClientNotLoggedInException>(() => this._client.RequestAsync("ws-token", HttpMethod.Get, null));
            Assert.Empty(this._handler.Sent);
        }

        [Theory]
        [InlineData("server-time", true)]
        [InlineData("Server-Time", true)]
        [InlineData("game/abc", true)]
        [InlineData("game/", false)]
        [InlineData("ws-token", false)]
        public void ApiDocKnowsTheNoLoginPaths(string path, bool noLogin)
        {
            // The expected results: the match ignores case, "game/abc" needs no login while
            // "game/" does, and "ws-token" needs one.
            Assert.Equal(noLogin, new ApiDoc().IsNoLoginAPI(path));
        }

        [Fact]
        public async Task NonOkStatusGivesItsCodeAndDescription()
        {
            // The status is not 200, but the body still holds JSON, and the exception takes its
            // description from it.
            this._handler.Answer = (path, ct) => Reply("{\"description\":\"down\"}", HttpStatusCode.ServiceUnavailable);
            var ex = await Assert.ThrowsAsync<ClientHttpStatusException>(() => this._client.RequestAsync("game/abc", HttpMethod.Get, null));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, ex.StatusCode);
            Assert.Equal("down", ex.Description);
        }

        [Fact]
        public async Task AnswerThatIsNotJsonGivesClientFormatException()
        {
            // The status is 200, but the body is not JSON.
            this._handler.Answer = (path, ct) => Reply("<html>");
            await Assert.ThrowsAsync<ClientFormatException>(() => this._client.RequestAsync("game/abc", HttpMethod.Get, null));
        }

        [Theory]
        [InlineData("{\"Code\":7}", 7)]
        [InlineData("{\"TS\":1}", 0)]
        public async Task ServerCodeOtherThanOneGivesServerException(string answer, int code)
        {
            // The second case has no Code at all, and the test expects it to be read as code 0.
            this._handler.Answer = (path, ct) => Reply(answer);
            var ex = await Assert.ThrowsAsync<ServerException>(() => this._client.RequestAsync("game/abc", HttpMethod.Get, null));
            Assert.Equal(code, ex.Code);
        }

        [Fact]
        public async Task UncheckedServerCodeReturnsTheAnswer()
        {
            this._handler.Answer = (path, ct) => Reply("{\"Code\":7}");
            // The overload taking false skips the code check and returns the parsed answer as it
            // is.
            var result = await this._client.RequestAsync("game/abc", HttpMethod.Get, null, false, CancellationToken.None);
            Assert.Equal(7, (int)result.Data["Code"]!);
        }

        [Fact]
        public async Task TimeoutGivesClientRequestException()
        {
            // The handler waits until its token is cancelled, so only the 50 ms timeout can end
            // the call. Task.Delay throws on that cancellation, and the test expects it to reach
            // the caller as ClientRequestException.
            this._handler.Answer = async (path, ct) =>
            {
                await Task.Delay(Timeout.Infinite, ct);
                throw new InvalidOperationException("not reached");
            };
            await Assert.ThrowsAsync<ClientRequestException>(() => this._client.RequestAsync("game/abc", HttpMethod.Get, null, true, TimeSpan.FromMilliseconds(50), CancellationToken.None));
        }

        [Fact]
        public async Task StartConnectLogsInAndLaterErrorsAreRepaired()
        {
            // The login answer names a user id that differs from the uuid passed in, so the test
            // can see that the event carries the server's id.
            this._handler.Answer = (path, ct) => Reply(path == "login" ? "{\"Code\":1,\"TS\":1700000000,\"UserId\":\"server-7\"}" : "{\"Code\":1}");
            // Continuations run asynchronously, so the test does not resume inside the client's
            // own event raise.
            var login = new TaskCompletionSource<LoginEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            this._client.OnLogin += (sender, e) => login.TrySetResult(e);

            // StartConnect returns at once. The login runs in the background and the test awaits
            // it through the OnLogin event.
            this._client.StartConnect("uuid-7", "account-7", "token-7", "Nick", false);

            var args = await login.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("server-7", args.User.Id);
            Assert.True(this._client.IsLoggedIn);
            var (_, request, body) = this._handler.Sent.First(r => r.Path == "login");
            // The login request carries the nick name in its body and the uuid and token in its
            // headers.
            Assert.Contains("nickName=Nick", body);
            Assert.Equal("uuid-7", request.Headers.GetValues("UserID").Single());
            Assert.Equal("token-7", request.Headers.GetValues("Token").Single());

            // From here every answer has code 10005. After a call fails with it, the client is
            // expected to fetch server-time on its own.
            this._handler.Answer = (path, ct) => Reply("{\"Code\":10005}");
            await Assert.ThrowsAsync<ServerException>(() => this._client.RequestAsync("items", HttpMethod.Get, null));
            await WaitFor(() => this._handler.Sent.Any(r => r.Path == "server-time"));

            // After a failure with code -2, the client is expected to log in again, which makes
            // two login requests in all.
            this._handler.Answer = (path, ct) => Reply("{\"Code\":-2}");
            await Assert.ThrowsAsync<ServerException>(() => this._client.RequestAsync("items", HttpMethod.Get, null));
            await WaitFor(() => this._handler.Sent.Count(r => r.Path == "login") == 2);
            this._client.Dispose();
        }

        [Fact]
        public void StartConnectThrowsForAnEmptyUuidOrTokenToItsCaller()
        {
            // A uuid made only of white space counts as empty. The exception comes from
            // StartConnect itself, before any request is sent.
            Assert.Throws<ArgumentException>(() => this._client.StartConnect(" ", "account-7", "token-7", "Nick", false));
            Assert.Throws<ArgumentException>(() => this._client.StartConnect("uuid-7", "account-7", "", "Nick", false));
            Assert.Empty(this._handler.Sent);
        }

        [Fact]
        public async Task ServerTimeIsFetchedWhenForcedAndCachedOtherwise()
        {
            this._handler.Answer = (path, ct) => Reply("{\"Code\":1,\"TS\":1700000000}");

            // The forced call asks the server, while the cached call must not.
            var fetched = await this._client.GetServerTimeAsync(true, CancellationToken.None);
            var cached = await this._client.GetServerTimeAsync(false, CancellationToken.None);

            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime, fetched);
            // The cached value moves on with local time from the fetched one, so the test allows a
            // gap of up to five seconds instead of requiring equality.
            Assert.InRange(cached - fetched, TimeSpan.Zero, TimeSpan.FromSeconds(5));
            // Only one request went out, which shows the second call used the cache.
            Assert.Equal("server-time", this._handler.Sent.Single().Path);
        }
    }
}
