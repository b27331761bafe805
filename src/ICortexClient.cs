/*
 * Contract for a client combining HTTP service requests, server time lookup and a push message
 * channel whose login, connection state and incoming messages are raised as events.
 */
using System.Net.Http;
using MelraZo.Client.Events;

namespace MelraZo.Client
{
    public interface ICortexClient
    {
        ServerUser User { get; }
        bool IsLoggedIn { get; }
        MessageConnectionStates MessageConnectionState { get; }
        event EventHandler<LoginEventArgs> OnLogin;
        event EventHandler<MessageConnectionStateEventArgs> OnMessageConnectionStateChanged;
        event EventHandler<MessageEventArgs> OnMessage;

        // service function
        Task<RequestResult> RequestAsync(string path,
            HttpMethod method,
            Dictionary<string, object>? parameters);

        /// <summary>
        /// Adds an autoCheckServerCode switch and a cancellation token to the basic overload.
        /// </summary>
        Task<RequestResult> RequestAsync(string path,
            HttpMethod method,
            Dictionary<string, object>? parameters, bool autoCheckServerCode,
            CancellationToken ct);

        /// <summary>
        /// Further adds a per-call timeout.
        /// </summary>
        Task<RequestResult> RequestAsync(string path,
            HttpMethod method,
            Dictionary<string, object>? parameters, bool autoCheckServerCode, TimeSpan timeout,
            CancellationToken ct);

        DateTime GetServerTime();
        /// <summary>
        /// Async counterpart of GetServerTime, with a forceRefresh flag and cancellation.
        /// </summary>
        Task<DateTime> GetServerTimeAsync(bool forceRefresh, CancellationToken ct);
        /// <summary>
        /// Subscribe and unsubscribe each take a set of message type names and a cancellation
        /// token.
        /// </summary>
        Task SubscribeMessage(IEnumerable<string> msgTypes, CancellationToken ct);
        Task UnsubscribeMessage(IEnumerable<string> msgTypes, CancellationToken ct);
    }
}
