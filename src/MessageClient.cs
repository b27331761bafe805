/*
 * Keeps one WebSocket connection to a message server, authenticated by a token appended to the
 * URL, and exchanges JSON requests and replies over it. ConnectAsync retries until it connects or
 * the client is closed, then starts ReceiveLoop in the background. ReceiveLoop reassembles
 * incoming messages and reconnects with backoff when the socket ends up aborted or closed. Request
 * adds request_id and api_key, registers a waiter in _responseWaiter, sends under _sendSS, and
 * awaits the reply that WhenMessage routes back by request_id; messages without a request_id go to
 * OnMessage. The current socket and the waiter dictionary are shared across threads under
 * _lockObj, ConnectAsync must come before any send, and CloseAsync ends everything once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using MelraZo.Client.Events;
using MelraZo.Client.Exceptions;
using MelraZo.Client.MessageClientModels;

namespace MelraZo.Client
{
    internal class MessageClient
    {
        #region Const value
        /// <summary>
        /// Limit on the graceful close handshake in ReleaseSocketAsync; after it the socket is
        /// aborted.
        /// </summary>
        private const int CloseTimeout = 2000;
        /// <summary>
        /// Also the backoff step for reconnects: retry n waits 10000 × min(60, n) ms, so 10 s, then
        /// 20 s, up to 600 s from the 60th retry on.
        /// </summary>
        private const int SendTimeout = 10000;
        /// <summary>
        /// Outgoing messages are split into frames of at most this many bytes; 70000 bytes, for
        /// example, go as 32768, 32768 and 4464, and only the last frame is marked end of message.
        /// </summary>
        private const int SendChunkSize = 32768;
        private const int ReceiveChunkSize = 32768;
        /// <summary>
        /// Time a Request waits for its reply before its task faults with TimeoutException.
        /// </summary>
        private const int WaitResponseTimeout = 20000;
        #endregion

        #region Member Fields
        /// <summary>
        /// Guards _socket and _responseWaiter, which the receive loop, senders and CloseAsync touch
        /// from different threads.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// Cancelled once, by CloseAsync. Token fetches, connects and backoff delays observe it, so
        /// a close cuts short a pending retry.
        /// </summary>
        private readonly CancellationTokenSource _closeCts = new CancellationTokenSource();
        /// <summary>
        /// Lets one Request send at a time, so the frames of two chunked messages cannot interleave
        /// on the socket.
        /// </summary>
        private readonly SemaphoreSlim _sendSS = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Pending replies keyed by request_id. An entry leaves on a reply in
        /// CompleteWaitResponseTask, or on timeout or cancellation through the continuation in
        /// RegisterWaitResponseTask.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<MessageServerResponse>> _responseWaiter =
            new Dictionary<string, TaskCompletionSource<MessageServerResponse>>();
        #endregion
        /// <summary>
        /// Only the url is checked; no connection is opened until ConnectAsync.
        /// </summary>
        public MessageClient(string url, MessageClientTokenProvider tokenProvider, ICortexClientLogger logger)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("url can not be null or empty", nameof(url));
            _logger = logger;
            _serverUrl = url;
            _tokenProvider = tokenProvider;
            ConnectionState = MessageConnectionStates.NotConnect;
        }

        #region Public Properties
        public MessageConnectionStates ConnectionState { get; private set; }
        #endregion

        #region Public Events
        public event EventHandler<MessageEventArgs> OnMessage;

        public event EventHandler<MessageConnectionStateEventArgs> OnConnectionStateChanged;
        #endregion

        #region Public Method
        public async Task ConnectAsync()
        {
            // One call per instance: a second call throws even after a close.
            if (_isConnectCalled)
                throw new DuplicateConnectException("Can only connect once.");

            _logger?.Info("Start connect MessageServer.");
            _isConnectCalled = true;
            ConnectionState = MessageConnectionStates.Connecting;
            OnConnectionStateChanged?.Invoke(this,
                new MessageConnectionStateEventArgs(MessageConnectionStates.Connecting));
            int retryCount = 0;
            while (true)
            {
                try
                {
                    // A fresh token is fetched on each attempt. If the provider throws, for
                    // example ClientNotLoggedInException when not logged in, the attempt counts as
                    // a failure and is retried.
                    string token = await _tokenProvider.GetTokenAsync(_closeCts.Token);
                    ClientWebSocket newSocket;
                    ClientWebSocket oldSocket;
                    // The new socket is published under the lock, so CloseAsync can take and
                    // release it even while this attempt is still connecting.
                    lock (_lockObj)
                    {
                        oldSocket = _socket;
                        _socket = newSocket = new ClientWebSocket();
                    }

                    if (oldSocket != null)
                        ReleaseSocketAsync(oldSocket); // 这里尽力而为，不需要等导关闭那么久，可以立刻重连。

                    string connUrl = CreateConnectUrl(_serverUrl, token);
                    // CloseAsync cancels this through _closeCts. The exception lands in the catch,
                    // the delay below returns at once, and the _isClosed check ends the method
                    // without starting the receive loop.
                    await newSocket.ConnectAsync(new Uri(connUrl), _closeCts.Token);
                    _logger?.Info("Connect MessageServer success.");
                    break;
                }
                catch (Exception ex)
                {
                    _logger?.Warn(ex, "Connect failed and wait rety.");
                    retryCount++;
                }

                // Reached only after a failure, since success breaks out: the first failure waits
                // 10 s, the second 20 s, with a cap of 600 s.
                await DelayNoError(SendTimeout * Math.Min(60, retryCount), _closeCts.Token);
                if (_isClosed)
                {
                    _logger?.Warn("Client closed and cancel retry.");
                    return;
                }
            }

            // Skipped when CloseAsync has already set Closed, so no Connected event follows a
            // close.
            if (ConnectionState == MessageConnectionStates.Connecting)
            {
                ConnectionState = MessageConnectionStates.Connected;
                OnConnectionStateChanged?.Invoke(this, new MessageConnectionStateEventArgs(MessageConnectionStates.Connected));
            }

            // Started without awaiting; ConnectAsync returns once the first connection is up, and
            // the loop runs until _isClosed is set.
            Task.Run(ReceiveLoop);
        }

        public Task CloseAsync()
        {
            // Later calls return a completed task. The first call sets the flag, raises Closed and
            // cancels _closeCts before touching the socket, so the retry loops stop.
            if (_isClosed) return Task.FromResult(0);
            _isClosed = true;
            ConnectionState = MessageConnectionStates.Closed;
            OnConnectionStateChanged?.Invoke(this, new MessageConnectionStateEventArgs(MessageConnectionStates.Closed));
            _closeCts.Cancel();

            Task resTask = null;
            ClientWebSocket socket = null;
            // The socket is detached under the lock, so later Send calls find null and throw
            // WebSocketIsNullException.
            lock (_lockObj)
            {
                if (_socket != null)
                {
                    socket = _socket;
                    _socket = null;
                }
            }

            if (socket != null)
                resTask = ReleaseSocketAsync(socket);

            // The returned task completes when the detached socket has been closed or aborted and
            // then disposed.
            return resTask ?? Task.FromResult(0);
        }

        /// <summary>
        /// Sends {"event":"subscribe","topics":[...]} through Request, so it completes when the
        /// server answers with success and throws when the server answers otherwise.
        /// </summary>
        public Task Subscribe(IEnumerable<string> msgTypes, CancellationToken ct)
        {
            if(msgTypes == null) throw new ArgumentNullException(nameof(msgTypes));
            if(!msgTypes.Any()) throw new ArgumentException("msgTypes can not be empty.");
            var jObj = new JObject
            {
                ["event"] = "subscribe",
                ["topics"] = new JArray(msgTypes.ToArray()) 
            };
            return Request(jObj, ct);
        }

        /// <summary>
        /// Same as Subscribe, with the event "unsubscribe".
        /// </summary>
        public Task Unsubscribe(IEnumerable<string> msgTypes, CancellationToken ct)
        {
            if (msgTypes == null) throw new ArgumentNullException(nameof(msgTypes));
            if (!msgTypes.Any()) throw new ArgumentException("msgTypes can not be empty.");
            var jObj = new JObject
            {
                ["event"] = "unsubscribe",
                ["topics"] = new JArray(msgTypes.ToArray())
            };
            return Request(jObj, ct);
        }

        /// <summary>
        /// A null data leaves the data key out of the message.
        /// </summary>
        public Task Publish(string msgType, JObject data,CancellationToken ct)
        {
            if(string.IsNullOrEmpty(msgType)) throw new ArgumentNullException(nameof(msgType));
            var jObj = new JObject
            {
                ["event"] = "publish",
                ["topic"] = msgType
            };
            if (data != null)
                jObj["data"] = data;
            return Request(jObj, ct);
        }
        /// <summary>
        /// Returns the server's reply that carries the same request_id. It faults with
        /// TimeoutException after 20 s without a reply, is cancelled when ct is, and throws
        /// MessageServerErrorException when the reply's type is not success.
        /// </summary>
        public async Task<MessageServerResponse> Request(JObject requestJObj, CancellationToken ct)
        {
            string requestId = Guid.NewGuid().ToString();
            // A caller-supplied request_id is kept, and the waiter is registered under it, as the
            // reply echoes it.
            if (!requestJObj.ContainsKey("request_id"))
                requestJObj["request_id"] = requestId;
            else
                requestId = requestJObj["request_id"].ToText();
            // A caller-set api_key is sent as it is; otherwise the cached message-server token is
            // used.
            if (!requestJObj.ContainsKey("api_key"))
            {
                string token = await _tokenProvider.GetTokenAsync(ct);
                requestJObj["api_key"] = token;
            }
            
            // Without the semaphore after SendTimeout ms, nothing is sent and nothing released.
            if (!await _sendSS.WaitAsync(SendTimeout, ct))
                throw new TimeoutException($"Timeout by the limit:{SendTimeout}ms");
            Task<MessageServerResponse> responseTask;
            try
            {
                // The waiter is registered before sending, so a reply that arrives before Send
                // returns still finds it; CompleteWaitResponseTask drops any reply that has no
                // waiter.
                responseTask = RegisterWaitResponseTask(requestId, ct);
                await Send(requestJObj.ToString(), ct);
            }
            finally
            {
                // Released right after sending, not after the reply, so several requests can wait
                // for their replies at once.
                _sendSS.Release();
            }

            MessageServerResponse response = await responseTask;
            // IsSuccess means the reply's type equals success, ignoring case.
            if (!response.IsSuccess)
            {
                throw new MessageServerErrorException
                {
                    RequestId = response.RequestId,
                    Event = response.Event,
                    Type = response.Type,
                    ServerMessage = response.Message
                };
            }

            return response;
        }
        /// <summary>
        /// Sends text frames in UTF-8; a null or empty string produces no frame at all, because the
        /// loop never runs.
        /// </summary>
        public async Task Send(string data, CancellationToken ct)
        {
            byte[] buff;
            if (string.IsNullOrEmpty(data)) buff = Array.Empty<byte>();
            else buff = Encoding.UTF8.GetBytes(data);

            ClientWebSocket socket;
            lock (_lockObj)
            {
                socket = _socket;
            }

            if (socket == null) throw new WebSocketIsNullException("Socket not init or disposed.");
            for (int i = 0; i < buff.Length; i += SendChunkSize)
            {
                int sendLen = Math.Min(SendChunkSize, buff.Length - i);
                // isEnd is true only on the chunk that reaches the last byte.
                bool isEnd = sendLen + i == buff.Length;
                await socket.SendAsync(new ArraySegment<byte>(buff, i, sendLen),
                    WebSocketMessageType.Text, isEnd, ct);
            }
        }
        
        /// <summary>
        /// Binary form of the string overload; an empty array likewise sends nothing.
        /// </summary>
        public async Task Send(byte[] data, CancellationToken ct)
        {
            if(data == null) throw new ArgumentNullException(nameof(data));
            ClientWebSocket socket;
            lock (_lockObj)
            {
                socket = _socket;
            }

            if (socket == null) throw new WebSocketIsNullException("Socket not init or disposed.");
            for (int i = 0; i < data.Length; i += SendChunkSize)
            {
                int sendLen = Math.Min(SendChunkSize, data.Length - i);
                bool isEnd = sendLen + i == data.Length;
                await socket.SendAsync(new ArraySegment<byte>(data, i, sendLen),
                    WebSocketMessageType.Binary, isEnd, ct);
            }
        }
        
        /// <summary>
        /// Sends from the stream's current position to its end. Position and Length are read, so
        /// the stream must support seeking.
        /// </summary>
        public async Task Send(Stream stream, CancellationToken ct)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            ClientWebSocket socket;
            lock (_lockObj)
            {
                socket = _socket;
            }

            if (socket == null) throw new WebSocketIsNullException("Socket not init or disposed.");
            var buff = new byte[SendChunkSize];
            while (true)
            {
                // Read may return fewer bytes than asked, so the loop goes on until Position
                // reaches Length. An empty stream, or one already at its end, sends a single empty
                // final frame.
                int len = stream.Read(buff, 0, buff.Length);
                bool isEnd = stream.Position == stream.Length;
                await socket.SendAsync(new ArraySegment<byte>(buff, 0, len),
                    WebSocketMessageType.Binary, isEnd, ct);
                if (isEnd)
                    break;
            }
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Dictionary.Add throws ArgumentException while a waiter for this id is still pending, as
        /// when a caller reuses its own request_id.
        /// </summary>
        private Task<MessageServerResponse> RegisterWaitResponseTask(string requestId, CancellationToken ct)
        {
            var taskSrc = new TaskCompletionSource<MessageServerResponse>();
            lock (_lockObj)
            {
                _responseWaiter.Add(requestId, taskSrc);
            }

            // Arms the 20 s timeout and the cancellation by ct on this waiter.
            SetTimeout(WaitResponseTimeout,taskSrc, ct);
            taskSrc.Task.ContinueWith(t =>
            {
                // On success the entry was already removed in CompleteWaitResponseTask; a timeout
                // or cancellation leaves the entry in place, so it is removed here.
                if (!t.IsCompletedSuccessfully)
                {
                    lock (_lockObj)
                    {
                        if (_responseWaiter.ContainsKey(requestId))
                            _responseWaiter.Remove(requestId);
                    }
                }
            });
            return taskSrc.Task;
        }

        private void CompleteWaitResponseTask(MessageServerResponse response)
        {
            TaskCompletionSource<MessageServerResponse> taskSrc = null;
            lock (_lockObj)
            {
                // A reply whose id has no waiter, because it already timed out or was never
                // requested here, is dropped.
                if (_responseWaiter.TryGetValue(response.RequestId, out taskSrc))
                {
                    _responseWaiter.Remove(response.RequestId);
                }
            }

            // TrySetResult runs outside the lock and does nothing if a timeout or cancellation
            // already completed the task.
            taskSrc?.TrySetResult(response);
        }

        private void WhenMessage(MessageEventArgs msg)
        {
            // Any JSON message that carries request_id is treated as a reply and is not raised on
            // OnMessage.
            if (msg.JsonData is { } jData && jData["request_id"] != null)
            {
                var response = new MessageServerResponse
                {
                    RequestId = jData["request_id"].ToText(),
                    Event = jData["event"].ToText(),
                    Type = jData["type"].ToText(),
                    Message = jData["message"].ToText(),
                };
                CompleteWaitResponseTask(response);
                return;
            }

            try
            {
                // Handler exceptions are logged and swallowed, so the receive loop keeps going.
                OnMessage?.Invoke(this, msg);
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, "Raise OnMessage failed.");
            }
        }

        /// <summary>
        /// Runs until CloseAsync. Open or CloseSent receives; Aborted, Closed or CloseReceived (the
        /// server closed the link) reconnects with the same backoff as ConnectAsync; other states
        /// poll every 5s.
        /// </summary>
        private async void ReceiveLoop()
        {
            int retryCount = 0;
            while (!_isClosed)
            {
                ClientWebSocket socket;
                lock (_lockObj)
                {
                    socket = _socket;
                }

                if (socket == null) throw new WebSocketIsNullException("Socket not init or disposed.");
                var state = socket.State;
                // CloseSent still receives, so the server's closing reply can be read.
                if (state == WebSocketState.Open || state == WebSocketState.CloseSent)
                {
                    // A working socket resets the backoff, so the next reconnect starts at 10 s.
                    retryCount = 0;
                    try
                    {
                        MessageEventArgs msg = await ReceiveOneMsg(socket);
                        // Text "pong" messages, in any letter case, are discarded.
                        if (msg.MessageType == WebSocketMessageType.Text &&
                            string.Equals("pong", msg.TextData, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        WhenMessage(msg);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Warn(ex, "Receive message failed.");
                        // The 5 s pause after a failed receive keeps a broken socket from spinning
                        // the loop until its state changes.
                        await DelayNoError(5000, _closeCts.Token);
                    }
                }
                else if (state == WebSocketState.Aborted || state == WebSocketState.Closed || state == WebSocketState.CloseReceived)
                {
                    // Does not overwrite the Closed state set by CloseAsync.
                    if (ConnectionState != MessageConnectionStates.Closed)
                    {
                        ConnectionState = MessageConnectionStates.Reconnecting;
                        OnConnectionStateChanged?.Invoke(this,
                            new MessageConnectionStateEventArgs(MessageConnectionStates.Reconnecting));
                    }

                    retryCount++;
                    try
                    {
                        string token = await _tokenProvider.GetTokenAsync(_closeCts.Token);
                        ClientWebSocket oldSocket;
                        lock (_lockObj)
                        {
                            oldSocket = _socket;
                            // The new socket goes into both _socket and the local; the next
                            // iteration reads it back from _socket.
                            _socket = socket = new ClientWebSocket();
                        }

                        if (oldSocket != null)
                            ReleaseSocketAsync(oldSocket); // 这里尽力而为，不需要等导关闭那么久，可以立刻重连。

                        string connUrl = CreateConnectUrl(_serverUrl, token);
                        await socket.ConnectAsync(new Uri(connUrl), _closeCts.Token);
                        _logger?.Info("Reconnect MessageServer success.");
                        // A close during the reconnect leaves the state Closed and raises no
                        // Connected event.
                        if (ConnectionState == MessageConnectionStates.Reconnecting)
                        {
                            ConnectionState = MessageConnectionStates.Connected;
                            OnConnectionStateChanged?.Invoke(this, new MessageConnectionStateEventArgs(MessageConnectionStates.Connected));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Warn(ex, "Retry to connect failed and wait retry.");
                        // Same backoff as ConnectAsync; retryCount keeps growing until a socket is
                        // seen open again.
                        await DelayNoError(SendTimeout * Math.Min(60, retryCount), _closeCts.Token);
                    }
                }
                else
                {
                    // The remaining states, None and Connecting, are only polled every 5 s.
                    _logger?.Warn($"Connection state={state}, wait.");
                    await DelayNoError(5000, _closeCts.Token);
                }
            }
        }

        /// <summary>
        /// Joins frames into one message and keeps the type of the final frame. It uses
        /// CancellationToken.None, so a close does not cancel a pending receive directly; the
        /// receive ends when ReleaseSocketAsync closes or aborts the socket.
        /// </summary>
        private static async Task<MessageEventArgs> ReceiveOneMsg(WebSocket socket)
        {
            using var ms = new MemoryStream();
            var buff = new byte[ReceiveChunkSize];
            WebSocketMessageType msgType;
            while (true)
            {
                WebSocketReceiveResult res = await socket.ReceiveAsync(new ArraySegment<byte>(buff), CancellationToken.None);
                if (res.Count > 0)
                    ms.Write(buff, 0, res.Count);
                // A close frame from the server also arrives with EndOfMessage and the type Close.
                // After it the socket state is CloseReceived, so the loop reconnects.
                if (res.EndOfMessage)
                {
                    msgType = res.MessageType;
                    break;
                }
            }

            return new MessageEventArgs(msgType, ms.ToArray());
        }

        /// <summary>
        /// Disposes the socket in every case; an open socket, or one the server began to close,
        /// gets a normal close, aborted if that fails or takes over CloseTimeout.
        /// </summary>
        private static async Task ReleaseSocketAsync(ClientWebSocket socket)
        {
            using (socket)
            {
                var state = socket.State;
                if (state == WebSocketState.Open || state == WebSocketState.CloseReceived)
                {
                    try
                    {
                        await SetTimeout(CloseTimeout,
                            ct => socket.CloseAsync(WebSocketCloseStatus.NormalClosure, String.Empty, ct),
                            CancellationToken.None);
                    }
                    catch
                    {
                        socket.Abort();
                    }
                }
                else if (state == WebSocketState.Connecting)
                {
                    socket.Abort();
                }
            }
        }

        private static string CreateConnectUrl(string baseUrl, string token)
        {
            if (baseUrl.Contains('?'))
                return baseUrl + "&token=" + token;
            return baseUrl + "?token=" + token;
        }

        // 回传task会自动dispose timeout计时器资源
        private static Task SetTimeout<T>(int ms, TaskCompletionSource<T> taskSrc, CancellationToken ct)
        {
            // Completes the waiter with TimeoutException after ms, or cancels it when ct fires,
            // whichever comes first; a waiter that is already completed is returned as it is.
            if (taskSrc.Task.IsCompleted) return taskSrc.Task;

            var cancelTimerCts = new CancellationTokenSource();
            var ctRegistration = ct.Register(() =>
            {
                if (!cancelTimerCts.IsCancellationRequested) cancelTimerCts.Cancel();
                taskSrc.TrySetCanceled();
            });

            // Not awaited. When the waiter finishes first, cancelling cancelTimerCts cancels this
            // delay, and the continuation then skips the exception.
            Task.Delay(ms, cancelTimerCts.Token)
                .ContinueWith(t =>
                {
                    if (t.IsCompleted && !t.IsCanceled)
                        taskSrc.TrySetException(new TimeoutException($"Timeout by the limit:{ms}ms"));
                });

            // Drops the registration on ct, then cancels and disposes the timer source once the
            // waiter finishes, whichever way.
            return taskSrc.Task.ContinueWith(t =>
            {
                ctRegistration.Dispose();
                cancelTimerCts.Cancel();
                cancelTimerCts.Dispose();
            });
        }

        /// <summary>
        /// func参数的ct内置了超时功能
        /// </summary>
        private static async Task SetTimeout(int ms, Func<CancellationToken, Task> func, CancellationToken ct)
        {
            // Fails at once when ct is already cancelled.
            if (ct.IsCancellationRequested)
                throw new TaskCanceledException("parameter ct is cancelled before call SetTimeout.");
            // The token handed to func is cancelled when ms elapse or when ct is cancelled.
            // ReleaseSocketAsync passes CancellationToken.None, so only the 2000 ms limit can stop
            // CloseAsync, and the cancellation exception from it leads to Abort.
            var cancelOrEndCts = new CancellationTokenSource();
            Task timeoutTask = Task.Delay(ms, cancelOrEndCts.Token)
                .ContinueWith(t =>
                {
                    if (t.IsCompleted && !t.IsCanceled && !cancelOrEndCts.IsCancellationRequested)
                        cancelOrEndCts.Cancel();
                });

            ct.Register(() =>
            {
                if (!cancelOrEndCts.IsCancellationRequested)
                    cancelOrEndCts.Cancel();
            });

            try
            {
                await func(cancelOrEndCts.Token);
            }
            finally
            {
                // Cancelling in finally also stops the pending delay once func ends.
                cancelOrEndCts.Cancel();
                cancelOrEndCts.Dispose();
            }
        }

        /// <summary>
        /// Swallows cancellation, so the loops that wait here go on to their _isClosed check; after
        /// CloseAsync each such wait on _closeCts ends at once.
        /// </summary>
        private static async Task DelayNoError(int millisecondsDelay, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(millisecondsDelay, cancellationToken);
            }
            catch (TaskCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
        #endregion

        private readonly string _serverUrl;
        private readonly MessageClientTokenProvider _tokenProvider;
        private readonly ICortexClientLogger _logger;
        /// <summary>
        /// The current connection: replaced on each reconnect and set to null by CloseAsync, and
        /// always read and written under _lockObj.
        /// </summary>
        private ClientWebSocket _socket;
        private bool _isConnectCalled;
        /// <summary>
        /// Set once by CloseAsync and polled by ConnectAsync and ReceiveLoop.
        /// </summary>
        private bool _isClosed;
    }
}
