/*
 * Replaces the network for CortexClient. SendAsync records each request's path under /v1/, the
 * request itself and its body text, then returns whatever Answer gives for that path. Tests swap
 * Answer between calls and read a copy of the record through Sent.
 */
using System.Net;

namespace MelraZo.Client.Tests
{
    /// <summary>
    /// The tests' own HttpClient handler: records each request with its body and answers it.
    /// </summary>
    class RecordingHandler : HttpMessageHandler
    {
        readonly List<(string Path, HttpRequestMessage Request, string Body)> _sent = new();

        /// <summary>
        /// Answers a request by its path under /v1/.
        /// </summary>
        public Func<string, CancellationToken, Task<HttpResponseMessage>> Answer { get; set; } = (path, ct) => Reply("{\"Code\":1}");

        /// <summary>
        /// Returns a copy taken under the lock, because the client may send from background tasks
        /// while a test is reading.
        /// </summary>
        public List<(string Path, HttpRequestMessage Request, string Body)> Sent
        {
            get { lock (this._sent) return this._sent.ToList(); }
        }

        public static Task<HttpResponseMessage> Reply(string body, HttpStatusCode status = HttpStatusCode.OK)
        {
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }

        public static async Task WaitFor(Func<bool> condition)
        {
            // Polls up to 500 times, 20 ms apart, which is about 10 seconds. A final check then
            // fails the test if the condition never held.
            for (int i = 0; i < 500 && !condition(); i++)
                await Task.Delay(20);
            Assert.True(condition());
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string path = request.RequestUri!.AbsolutePath.Substring("/v1/".Length);
            string body = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
            lock (this._sent) this._sent.Add((path, request, body));
            return await this.Answer(path, ct);
        }
    }
}
