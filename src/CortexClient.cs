/*
 * Signs HTTP requests to a request server and keeps a message connection open for one user.
 * StartConnect stores the credentials and starts a login loop that retries LoginAsync until it
 * succeeds or the client is disposed. After that it sets IsLoggedIn, raises OnLogin and opens a
 * MessageClient, whose state and message events are passed on. Each request goes RequestAsync →
 * InnerRequestAsync → CreateRequest → CreateRequestOptions, which adds timezone, version and time
 * parameters, sorts them, signs them and fills the user headers. The server-time pair
 * (_serverTime, _localTime) is shared by the time parameter and GetServerTime, and
 * TryFixServerError can refresh it or log in again in the background.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using MelraZo.Client.Events;
using MelraZo.Client.Exceptions;

namespace MelraZo.Client
{
    /// <summary>
    /// Cortex 客户端，使用此和 Cortex 进行沟通
    /// </summary>
    public class CortexClient : ICortexClient, IDisposable
    {
        #region # 变量及构造

        /// <summary>
        /// 统一UTC基点时间
        /// </summary>
        static readonly DateTime UTCTimeBase = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// 日志实例
        /// </summary>
        readonly ICortexClientLogger _logger;

        /// <summary>
        /// 是否启动调试模式
        /// </summary>
        readonly bool _debug;

        /// <summary>
        /// Cortex API 文档
        /// </summary>
        readonly ApiDoc _apiDoc;

        /// <summary>
        /// 消息客户端
        /// </summary>
        MessageClient? _msgClient;

        /// <summary>
        /// 请求 Http 客户端
        /// </summary>
        readonly HttpClient _reqClient;

        /// <summary>
        /// 是否用户自己设置的 HttpClient 客户端
        /// </summary>
        bool _userOuterHttpClient;

        /// <summary>
        /// 是否释放过
        /// </summary>
        bool _disposed;

        /// <summary>
        /// 用于释放的 CTS
        /// </summary>
        readonly CancellationTokenSource _disposeCTS;

        /// <summary>
        /// 请求 Http 服务器
        /// </summary>
        readonly string _reqServer;

        /// <summary>
        /// WebSocket 服务器
        /// </summary>
        readonly string _msgServer;

        /// <summary>
        /// 用户Id
        /// </summary>
        string? _uuid;

        /// <summary>
        /// 用户的 Account
        /// </summary>
        string? _userAccount;

        /// <summary>
        /// 用户的 Token
        /// </summary>
        string? _userToken;

        /// <summary>
        /// 用户的昵称
        /// </summary>
        string? _userNickname;

        /// <summary>
        /// 是不是 Guest 用户
        /// </summary>
        bool _userIsGuest;

        /// <summary>
        /// cortexVer
        /// </summary>
        readonly string _cortexVer;

        /// <summary>
        /// 服务器时间
        /// </summary>
        DateTime _serverTime;

        /// <summary>
        /// 和服务器时间对应的本地时间
        /// </summary>
        DateTime _localTime;

        /// <summary>
        /// 是不是进行中的到 ReqServer 获取服务器时间的过程
        /// </summary>
        bool _isDuringGetServerTime;

        /// <summary>
        /// 是不是进行中的到 ReqServer 登录的过程
        /// </summary>
        bool _isDuringLogin;

        /// <summary>
        /// 实例化 CortexClient
        /// </summary>
        /// <param name="reqServer">Http Request Server</param>
        /// <param name="msgServer">Websocket Message Server</param>
        /// <param name="cortexVer">See ${user}/Ixtelin/MelraZo/config.json for the cortex_ver</param>
        /// <param name="httpClient">外部设置的 HttpClient，您也可以留空，自动生成新的</param>
        /// <param name="logger">日志实例</param>
        /// <param name="debug">调试模式</param>
        /// <exception cref="ArgumentException"><paramref name="msgServer"/> 等参数不正确</exception>
        public CortexClient(string reqServer, string msgServer, string cortexVer, HttpClient? httpClient, ICortexClientLogger? logger, bool debug)
        {
            // The three server and version strings are checked before any field is set, so a bad
            // argument throws and no half-built client exists. The logger and HttpClient may be
            // null.
            if (string.IsNullOrWhiteSpace(reqServer))
                throw new ArgumentException($"{nameof(reqServer)} can not be null or empty", nameof(reqServer));
            if (string.IsNullOrWhiteSpace(msgServer))
                throw new ArgumentException($"{nameof(msgServer)} can not be null or empty", nameof(msgServer));
            if (string.IsNullOrWhiteSpace(cortexVer))
                throw new ArgumentException($"{nameof(cortexVer)} can not be null or empty", nameof(cortexVer));

            // _logger may stay null, so every log call in this class goes through "?.".
            this._logger = logger;
            this._reqServer = reqServer;
            this._msgServer = msgServer;
            this._cortexVer = cortexVer;
            this._debug = debug;
            this._disposeCTS = new CancellationTokenSource();

            // A caller-supplied HttpClient is used as is, and _userOuterHttpClient keeps Dispose
            // from disposing it.
            if (httpClient != null)
            {
                this._reqClient = httpClient;
                this._userOuterHttpClient = true;
            }
            else
            {
                // A client built here decompresses gzip and deflate responses itself, so
                // ReadAsStringAsync in InnerRequestAsync gets plain text.
                var hc = new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };
                this._reqClient = new HttpClient(hc);
            }

            // RequestAsync consults _apiDoc whenever IsLoggedIn is false, to decide which paths
            // may be called before login.
            this._apiDoc = new ApiDoc();
        }

        #endregion

        #region # 属性及事件

        /// <summary>
        /// 程序当前登录的用户
        /// </summary>
        public ServerUser User { get; private set; }

        /// <summary>
        /// 是否登录成功
        /// </summary>
        public bool IsLoggedIn { get; private set; }

        /// <summary>
        /// Message 客户端的连接状态
        /// </summary>
        public MessageConnectionStates MessageConnectionState => this._msgClient?.ConnectionState ?? MessageConnectionStates.NotConnect;

        /// <summary>
        /// 登录成功事件
        /// </summary>
        public event EventHandler<Events.LoginEventArgs> OnLogin;

        /// <summary>
        /// Message 客户端的连接状态变化事件
        /// </summary>
        public event EventHandler<Events.MessageConnectionStateEventArgs> OnMessageConnectionStateChanged;

        /// <summary>
        /// 收到通知消息
        /// </summary>
        public event EventHandler<Events.MessageEventArgs> OnMessage;

        #endregion

        #region # 公开方法

        /// <summary>
        /// 开始并发起到服务器的连接（如已经连接，自动重连），相当于启动客户端
        /// </summary>
        /// <param name="uuid">用户UID, ixtelinAccount(account or nickName) is uuid</param>
        /// <param name="userAccount">用户Account, ixtelinAccountId  is account: Email or Openid(Steam ID)</param>
        /// <param name="userToken">用户token, ixtelinAccessToken is token</param>
        /// <param name="userNickname">用户昵称（登录 ReqServer 时用）</param>
        /// <param name="userIsGuest">是否是 Guest 账号</param>
        /// <exception cref="ArgumentException">参数不正确</exception>
        public void StartConnect(string uuid, string? userAccount, string? userToken, string? userNickname, bool userIsGuest)
        {
            // An empty token fails at once. userAccount and userNickname may be null and are sent
            // as empty strings. The checks run here, outside the async part, so the caller catches
            // the ArgumentException.
            if (string.IsNullOrWhiteSpace(uuid))
                throw new ArgumentException($"{nameof(uuid)} can not be null or empty", nameof(uuid));
            if (string.IsNullOrWhiteSpace(userToken))
                throw new ArgumentException($"{nameof(userToken)} can not be null or empty", nameof(userToken));

            // LoginAndConnect is async void, so StartConnect returns as soon as the first await is
            // reached. Callers learn that login finished through OnLogin or IsLoggedIn, not
            // through this call. Each call starts its own retry loop.
            this.LoginAndConnect(uuid, userAccount, userToken, userNickname, userIsGuest);
        }

        /// <summary>
        /// StartConnect 检查参数后的登录与连接过程
        /// </summary>
        private async void LoginAndConnect(string uuid, string? userAccount, string? userToken, string? userNickname, bool userIsGuest)
        {
            // The credentials must be stored before the first request, because
            // CreateRequestOptions reads them into the UserID, Account, IsGuest and Token headers
            // of every request, including the login request itself.
            this._uuid = uuid;
            this._userAccount = userAccount;
            this._userToken = userToken;
            this._userNickname = userNickname;
            this._userIsGuest = userIsGuest;

            this._logger?.Info("Start login ReqServer.");

            // The loop only ends when LoginAsync succeeds or the client is disposed. retryCount
            // just picks the delay and is in practice never near int.MaxValue.
            int retryCount = 0;
            while (retryCount < int.MaxValue)
            {
                try
                {
                    await this.LoginAsync();
                    break;
                }
                catch (Exception ex)
                {
                    this._logger?.Warn(ex, "Login failed.");
                }
                // Checked right after a failure, so a failure caused by Dispose cancelling the
                // login request ends the loop without waiting.
                if (this._disposed) return;

                // The first two failures wait 1 second each. From the third failure on, the wait
                // is 5 minutes: retryCount 0 → 1 s, 1 → 1 s, 2 → 300000 ms, and so on.
                int waitTime = 1_000;
                if (retryCount >= 2)
                    waitTime = 5 * 60 * 1000;
                try
                {
                    // The delay uses _disposeCTS.Token, so Dispose ends the wait early. Cancelling
                    // it throws TaskCanceledException, and a token read after the source was
                    // disposed throws ObjectDisposedException. Both are swallowed here so the
                    // _disposed check below can return.
                    await Task.Delay(waitTime, this._disposeCTS.Token);
                }
                catch (TaskCanceledException) { }
                catch (ObjectDisposedException) { }
                // Stops the loop once disposal has happened during the wait, before another login
                // attempt.
                if (this._disposed) return;
                retryCount++;
            }

            // IsLoggedIn is set only here, after a successful LoginAsync has filled User. Until
            // then RequestAsync accepts only paths listed in ApiDoc.
            this.IsLoggedIn = true;
            // Handlers receive User.Clone() rather than the User instance itself. The log line
            // that follows uses GetServerTime, which by now returns the time synced at login.
            this.OnLogin?.Invoke(this, new LoginEventArgs(this.User.Clone()));
            this._logger?.Info($"Login ReqServer success: {this.User}, ServerTime={this.GetServerTime()}");

            // The MessageClient is created only after login, so SubscribeMessage and
            // UnsubscribeMessage throw MessageClientNotInitializedException until this point.
            var msgServerTokenProvider = new MessageClientTokenProvider(this._logger, this, this._uuid);
            this._msgClient = new MessageClient(this._msgServer, msgServerTokenProvider, this._logger);
            // Both handlers are attached before ConnectAsync, so any state change raised during
            // the connect already reaches Client_OnConnectionStateChanged and triggers the
            // automatic subscription.
            this._msgClient.OnMessage += this.Client_OnMessage;
            this._msgClient.OnConnectionStateChanged += this.Client_OnConnectionStateChanged;
            try
            {
                // A failed first connect is only logged. Login stays successful and IsLoggedIn
                // remains true.
                await this._msgClient.ConnectAsync();
            }
            catch (Exception ex)
            {
                this._logger?.Warn(ex, "Websocket connect failed.");
            }
        }

        /// <summary>
        /// 释放 CortexClient
        /// </summary>
        public async void Dispose()
        {
            // A second call returns here: _disposeCTS is already disposed and Cancel would throw.
            if (this._disposed) return;
            // The flag is set first, so the login loop in LoginAndConnect sees it as soon as the
            // cancellation below wakes it.
            this._disposed = true;
            // Cancel comes before Dispose, so a pending retry delay or login request on
            // _disposeCTS.Token is ended rather than left waiting.
            this._disposeCTS.Cancel();
            this._disposeCTS.Dispose();
            // Errors while disposing the HttpClient are swallowed so that the message client is
            // still closed.
            try
            {
                // 有用户自己的 HttpClient，则不负责释放
                if (!this._userOuterHttpClient)
                    this._reqClient.Dispose();
            }
            catch
            {
            }

            // _msgClient is null if login never succeeded, and then there is nothing to close.
            try
            {
                if (this._msgClient != null)
                    await this._msgClient.CloseAsync();
            }
            catch { }
        }

        /// <summary>
        /// 向服务端发起请求，采用 UTF-8 编码
        /// </summary>
        /// <param name="path">路径，从API文档中复制，例如 "/dogfood"</param>
        /// <param name="method">Http方法，支持 Get, Delete, Head, Options, Post, Put, Patch 7种方法</param>
        /// <param name="parameters">默认参数，将根据选择的方法，作为 Http Query 或 Http Content（采用urlencode方式编码）</param>
        /// <returns>请求结果</returns>
        /// <exception cref="ClientNotLoggedInException">客户端未登录，先调用 StartConnect()</exception>
        /// <exception cref="ClientNotSupportMethodException">客户端不支持该方法</exception>
        /// <exception cref="ClientRequestException">向服境请求时出现异常</exception>
        /// <exception cref="ClientHttpStatusException">请求返回的状态码 HttpStaus 非 200</exception>
        /// <exception cref="ClientFormatException">服务器返回的结果可能不是json格式</exception>
        /// <exception cref="ServerException">服务器返回的Code指示错误</exception>
        public Task<RequestResult> RequestAsync(string path, HttpMethod method, Dictionary<string, object?>? parameters)
        {
            // A zero TimeSpan means no timeout, and CancellationToken.None means the request can't
            // be cancelled. Server codes are always checked.
            return this.RequestAsync(path, method, parameters, true, new TimeSpan(), CancellationToken.None);
        }

        /// <summary>
        /// 向服务端发起请求，采用 UTF-8 编码
        /// </summary>
        /// <param name="path">路径，从API文档中复制，例如 "/dogfood"</param>
        /// <param name="method">Http方法，支持 Get, Delete, Head, Options, Post, Put, Patch 7种方法</param>
        /// <param name="parameters">默认参数，将根据选择的方法，作为 Http Query 或 Http Content（采用urlencode方式编码）</param>
        /// <param name="autoCheckServerCode">自动检则服务器返回的Code，如果是非正确的Code，则直接抛出异常</param>
        /// <param name="ct">用于取消的CancellationToken</param>
        /// <returns>请求结果</returns>
        /// <exception cref="ClientNotLoggedInException">客户端未登录，先调用 StartConnect()</exception>
        /// <exception cref="ClientNotSupportMethodException">客户端不支持该方法</exception>
        /// <exception cref="ClientRequestException">向服境请求时出现异常</exception>
        /// <exception cref="ClientHttpStatusException">请求返回的状态码 HttpStaus 非 200</exception>
        /// <exception cref="ClientFormatException">服务器返回的结果可能不是json格式</exception>
        /// <exception cref="ServerException">服务器返回的Code指示错误</exception>
        public Task<RequestResult> RequestAsync(string path, HttpMethod method, Dictionary<string, object?>? parameters, bool autoCheckServerCode, CancellationToken ct)
        {
            // Same as the full overload with a zero timeout, which passes ct straight to
            // InnerRequestAsync.
            return this.RequestAsync(path, method, parameters, autoCheckServerCode, new TimeSpan(), ct);
        }

        /// <summary>
        /// 向服务端发起请求，采用 UTF-8 编码
        /// </summary>
        /// <param name="path">路径，从API文档中复制，例如 "/dogfood"</param>
        /// <param name="method">Http方法，支持 Get, Delete, Head, Options, Post, Put, Patch 7种方法</param>
        /// <param name="parameters">默认参数，将根据选择的方法，作为 Http Query 或 Http Content（采用urlencode方式编码）</param>
        /// <param name="autoCheckServerCode">自动检则服务器返回的Code，如果是非正确的Code，则直接抛出异常</param>
        /// <param name="timeout">超时时间，为0则不设超时</param>
        /// <param name="ct">用于取消的CancellationToken</param>
        /// <returns>请求结果</returns>
        /// <exception cref="ClientNotLoggedInException">客户端未登录，先调用 StartConnect()</exception>
        /// <exception cref="ClientNotSupportMethodException">客户端不支持该方法</exception>
        /// <exception cref="ClientRequestException">向服境请求时出现异常</exception>
        /// <exception cref="ClientHttpStatusException">请求返回的状态码 HttpStaus 非 200</exception>
        /// <exception cref="ClientFormatException">服务器返回的结果可能不是json格式</exception>
        /// <exception cref="ServerException">服务器返回的Code指示错误</exception>
        public async Task<RequestResult> RequestAsync(string path, HttpMethod method, Dictionary<string, object?>? parameters, bool autoCheckServerCode, TimeSpan timeout, CancellationToken ct)
        {
            // Before login only paths accepted by ApiDoc.IsNoLoginAPI may be sent. LoginAsync
            // relies on this, because it calls this method with "login" while IsLoggedIn is still
            // false.
            if (!this.IsLoggedIn)
            {
                if (!this._apiDoc.IsNoLoginAPI(path))
                    throw new ClientNotLoggedInException();
            }

            // cancelOrEndCts exists only when a timeout is given. It is then the single token for
            // the request, cancelled by whichever comes first: the timeout, the caller's ct, or
            // the end of the request in the finally.
            CancellationTokenSource? cancelOrEndCts = null;
            // 如果指定了超时时间，启动超时通知
            if (timeout != new TimeSpan())
            {
                cancelOrEndCts = new CancellationTokenSource();
                // The timer task is not awaited. It only serves to cancel cancelOrEndCts when the
                // timeout elapses.
                var timeoutTask = Task.Delay(timeout, cancelOrEndCts.Token)
                    .ContinueWith(t =>
                    {
                        // Fires only when the delay ran to its end. If the request finished first,
                        // the finally has already cancelled the source, so the delay ends
                        // cancelled and nothing happens. For example, with a 5 s timeout and a 2 s
                        // response, the timer does nothing.
                        if (t.IsCompleted && !t.IsCanceled && !cancelOrEndCts.IsCancellationRequested)
                            cancelOrEndCts.Cancel();
                    });
            }

            // 如果指定了非 CancellationToken.None 的 CancellationToken 则触发取消
            CancellationTokenRegistration ctRegistration = default;
            if (ct != CancellationToken.None && cancelOrEndCts != null)
            {
                // This registration is made only when a timeout exists. With no timeout, ct
                // reaches InnerRequestAsync directly. It is disposed in the finally below.
                ctRegistration = ct.Register(() =>
                {
                    if (!cancelOrEndCts.IsCancellationRequested)
                        cancelOrEndCts.Cancel();
                });
            }
            try
            {
                // With a timeout, the combined token from cancelOrEndCts is used; without one, the
                // caller's ct is passed directly.
                return await this.InnerRequestAsync(path, method, parameters, autoCheckServerCode, cancelOrEndCts != null ? cancelOrEndCts.Token : ct);
            }
            finally
            {
                // Disposing a default registration does nothing, so this is harmless when no
                // registration was made.
                ctRegistration.Dispose();
                if (cancelOrEndCts != null)
                {
                    // Cancelling here also stops the pending timeout delay before the source is
                    // disposed.
                    cancelOrEndCts.Cancel();
                    cancelOrEndCts.Dispose();
                }
            }
        }

        /// <summary>
        /// （格式 2020-07-04 16:19:23.863）获取与服务器同步的时间，如果本地还未获得服务器时间，则返回当前 UTC 时间
        /// </summary>
        /// <returns>服务器时间</returns>
        public DateTime GetServerTime()
        {
            // Adds the local time elapsed since the last sync to the stored server time. For
            // example, a server time of 12:00:00 stored at local 08:00:00, read at local 08:00:30,
            // gives 12:00:30. Before any sync, the result is DateTime.UtcNow.
            if (this._serverTime != DateTime.MinValue)
                return this._serverTime + (DateTime.Now - this._localTime);
            else
                return DateTime.UtcNow;
        }

        /// <summary>
        /// （格式 2020-07-04 16:19:23.863）从服务器获取与服务器同步的时间
        /// </summary>
        /// <param name="forceRefresh">强制刷新，否则使用本地缓存的时间自动补时间差</param>
        /// <param name="ct">用于取消的CancellationToken</param>
        /// <returns>服务器时间，注：msTime有毫秒数</returns>
        public async Task<DateTime> GetServerTimeAsync(bool forceRefresh, CancellationToken ct)
        {
            try
            {
                // Without forceRefresh, a cached value is extrapolated exactly as in GetServerTime
                // and no request is made.
                if (!forceRefresh && this._serverTime != DateTime.MinValue)
                {
                    // 有本地时间 或 非强制刷新则直接使用本地记录的
                    return this._serverTime + (DateTime.Now - this._localTime);
                }
                // While this flag is set, CreateRequestOptions and TryFixServerError don't start
                // another time fetch, so this request can't trigger itself again.
                this._isDuringGetServerTime = true;
                var res = await this.InnerRequestAsync("server-time", HttpMethod.Get, null, true, ct);
                // TS is converted by ToDateTime. A numeric value counts seconds from 1970-01-01
                // UTC, and a missing TS gives DateTime.MinValue, which makes the client count as
                // not synced again.
                this._serverTime = res.Data!["TS"]!.ToDateTime();
                this._localTime = DateTime.Now;
                this._logger?.Info($"Get ServerTime: servTime={this._serverTime}");
            }
            finally
            {
                // Reset in finally, so a failed or cancelled fetch doesn't leave the time-fetch
                // paths blocked.
                this._isDuringGetServerTime = false;
            }
            return this._serverTime;
        }

        /// <summary>
        /// 订阅消息，如果你已经订阅相同的msgType，再次订阅没有任何作用，msgType存在时不区分大小写
        /// </summary>
        /// <param name="msgTypes">消息类型，不区分大小写，多个用逗号分隔，可用的消息类型请参见 API 文档</param>
        /// <param name="ct">用于取消的CancellationToken</param>
        /// <exception cref="MessageClientNotInitializedException">未对 MessageServer 进行认证初始化</exception>
        public Task SubscribeMessage(IEnumerable<string> msgTypes, CancellationToken ct)
        {
            // _msgClient exists only after LoginAndConnect has logged in, so this throws before
            // login.
            if (this._msgClient == null)
                throw new MessageClientNotInitializedException();

            return this._msgClient.Subscribe(msgTypes, ct);
        }
        /// <summary>
        /// 退订消息，如果没有订阅msgType操作无效。上面变量有列出的消息类型就是所有消息类型
        /// </summary>
        /// <param name="msgTypes">消息类型，不区分大小写，多个用逗号分隔，可用的消息类型请参见 API 文档</param>
        /// <param name="ct">用于取消的CancellationToken</param>
        /// <exception cref="MessageClientNotInitializedException">未对 MessageServer 进行认证初始化</exception>
        public Task UnsubscribeMessage(IEnumerable<string> msgTypes, CancellationToken ct)
        {
            if (this._msgClient == null)
                throw new MessageClientNotInitializedException();

            return this._msgClient.Unsubscribe(msgTypes, ct);
        }

        #endregion

        #region # 私有方法

        /// <summary>
        /// 当与 MessageServer 连接状态发生改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Client_OnConnectionStateChanged(object? sender, Events.MessageConnectionStateEventArgs e)
        {
            try
            {
                // Exceptions from subscriber handlers are logged and not rethrown, so the
                // automatic subscription below still runs.
                this.OnMessageConnectionStateChanged?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                this._logger?.Warn(ex, "Raise OnMessageConnectionStateChanged failed.");
            }

            // 连接成功自动订阅 cortex_{uuid}
            try
            {
                // Runs on every change to Connected, so the "cortex_" + uuid subscription is
                // renewed after each reconnect.
                if (e.ConnectionState == MessageConnectionStates.Connected)
                    await this._msgClient!.Subscribe(new string[] { "cortex_" + this._uuid }, CancellationToken.None);
            }
            catch (Exception ex)
            {
                this._logger?.Warn(ex, "MessageClient subscribe cortex common message failed.");
            }
        }

        /// <summary>
        /// 当收到消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Client_OnMessage(object? sender, Events.MessageEventArgs e)
        {
            // Passes the message client's event args through unchanged, with this CortexClient as
            // the sender.
            this.OnMessage?.Invoke(this, e);
        }

        /// <summary>
        /// 到 ReqServer 登录
        /// </summary>
        /// <returns></returns>
        private async Task<ServerUser> LoginAsync()
        {
            var dealsUser = new ServerUser();
            try
            {
                // Both flags are set for the whole login request. CreateRequestOptions then won't
                // start a time fetch while no server time exists, and TryFixServerError won't
                // start a nested login.
                this._isDuringGetServerTime = true;
                this._isDuringLogin = true;
                Dictionary<string, object?> urlParameters = new Dictionary<string, object?>()
                {
                    {"nickName", this._userNickname ?? string.Empty }
                };
                // "login" is on the ApiDoc list, so this passes the IsLoggedIn check. It has no
                // timeout and is cancelled only by Dispose.
                var res = await this.RequestAsync("login", HttpMethod.Post, urlParameters, true, this._disposeCTS.Token);
                this._serverTime = res.Data!["TS"]!.ToDateTime();
                this._localTime = DateTime.Now;
                // The login response carries both the server time and the user id. A missing field
                // throws here, so User is not replaced and the login loop retries.
                dealsUser.Id = res.Data!["UserId"]!.ToText()!;
            }
            finally
            {
                this._isDuringGetServerTime = false;
                this._isDuringLogin = false;
            }
            // User is replaced only after the whole response was read.
            this.User = dealsUser;
            return dealsUser;
        }

        /// <summary>
        /// 尝试修复服务端返回的错误，如果存在某些错误，将自动发起修复，现在发现两种情况，服务器时间不正确，如果服务器时间不正确将发起获取服务器时间。是否登录不正确，如果没有登录将发起登录
        /// 现在只调一层的修复
        /// </summary>
        /// <param name="path"></param>
        /// <param name="serverCode"></param>
        private async void TryFixServerError(string path, int serverCode)
        {
            // 10005
            if (serverCode == ServerCodes.AuthenticationInvalid && path != "getServerTime" && path != "ixtelinAccount" && !this._isDuringGetServerTime)
            {
                // 服务器时间错误，有机会发生过一次缓存到的服务器时间实际上不是服务器的时间，由于接下来请求服务器时确没有主动改正这个时间
                // 所以会时间校准出错
                this._logger?.Info("Try to fix server authentication invalid, invalid server time.");
                // GetServerTimeAsync sets _isDuringGetServerTime itself, so a server error on the
                // server-time request won't start another refresh.
                try
                {
                    await GetServerTimeAsync(true, this._disposeCTS.Token);
                }
                catch (Exception ex)
                {
                    this._logger?.Warn(ex, "Fix server authentication invalid, invalid server time, failed.");
                }
            }
            // -2
            else if (serverCode == ServerCodes.NotLogin && path != "ixtelinAccount" && !this._isDuringLogin)
            {
                // 未登录或登录校验不通过

                try
                {
                    // The _isDuringLogin check above keeps a NotLogin error on the login request
                    // itself from starting a nested login.
                    await this.LoginAsync();
                }
                catch (Exception ex)
                {
                    this._logger?.Warn(ex, "Fix not login failed.");
                }
            }
        }

        /// <summary>
        /// 创建 Request 并发送
        /// </summary>
        /// <param name="path"></param>
        /// <param name="method"></param>
        /// <param name="parameters"></param>
        /// <param name="autoCheckServerCode"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        /// <exception cref="ClientRequestException"></exception>
        /// <exception cref="ClientHttpStatusException"></exception>
        /// <exception cref="ClientFormatException"></exception>
        public async Task<RequestResult> InnerRequestAsync(string path, HttpMethod method, Dictionary<string, object?>? parameters, bool autoCheckServerCode, CancellationToken ct)
        {
            // CreateRequest throws ClientNotSupportMethodException for other methods before
            // anything is sent. That exception is not wrapped.
            var request = this.CreateRequest(path, method, parameters);
            HttpResponseMessage response;
            string content;
            try
            {
                // Network errors, cancellation and body read failures are all wrapped into
                // ClientRequestException with the request.
                response = await this._reqClient.SendAsync(request, ct);
                content = await response.Content.ReadAsStringAsync(ct);
            }
            catch (Exception ex)
            {
                throw new ClientRequestException(ex, request, this._debug);
            }
            // Any status other than 200 throws, even when the body holds valid JSON with a Code.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var httpEx = new ClientHttpStatusException(request, this._debug) { StatusCode = response.StatusCode };
                try
                {
                    var error = JObject.Parse(content);
                    // If the body isn't JSON or has no "description", this throws and the catch
                    // below uses the raw body instead.
                    httpEx.Description = error["description"].Value<string>();
                }
                catch
                {
                    // At most the first 512 characters of the body are kept. For a 2000-character
                    // HTML error page, that gives characters 0–511.
                    httpEx.Description = (content ?? string.Empty).Substring(0, Math.Min(512, content.Length));
                }
                throw httpEx;
            }
            try
            {
                // Parsing runs on the thread pool with ct. If ct is cancelled first, the resulting
                // cancellation exception ends up in the generic catch below.
                return await Task.Run(() =>
                {
                    // 解析收到的 Json
                    var json = JObject.Parse(content);

                    // With autoCheckServerCode false, any JSON body is returned and Code is not
                    // looked at.
                    if (autoCheckServerCode)
                    {
                        var code = json["Code"];
                        if (code == null)
                        {
                            // 强制校验服务器 Code
                            throw new ServerException(0, "Code not found.", request, this._debug);
                        }
                        else if (code.ToInt() != ServerCodes.Success)
                        {
                            // The server code goes into ServerException with an empty message. The
                            // catch below uses this code to decide on a repair.
                            throw new ServerException(code.ToInt(), string.Empty, request, this._debug);
                        }
                    }
                    // The returned result holds the HttpRequestMessage, the HttpResponseMessage
                    // and the parsed JSON.
                    return new RequestResult()
                    {
                        RequestMessage = request,
                        ResponseMessage = response,
                        Data = json,
                    };
                }, ct);
            }
            catch (ServerException serverEx)
            {
                // 检查服务器返回的错误，如果需要则自动触发修正
                this.TryFixServerError(path, serverEx.Code);
                // TryFixServerError is async void and not awaited, so the repair runs in the
                // background and the caller still gets the original ServerException.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as invalid JSON or cancellation, becomes
                // ClientFormatException with the raw body.
                throw new ClientFormatException(ex, content, request, this._debug);
            }
        }

        /// <summary>
        /// 创建 Request
        /// </summary>
        /// <param name="path"></param>
        /// <param name="method"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        /// <exception cref="ClientNotSupportMethodException"></exception>
        private HttpRequestMessage CreateRequest(string path, HttpMethod method, Dictionary<string, object?>? parameters)
        {
            // CreateRequestOptions builds the URL, the query string and all header values in one
            // pass, so the signature and headers come from the same parameters.
            DealsRequestOptions reqParameters = this.CreateRequestOptions(path, parameters);
            string hostAndPath = reqParameters.HostAndPath;

            HttpContent? content = null;
            // Read-style methods carry the parameters in the URL. A "?" is always appended,
            // because the query is never empty.
            if (method == HttpMethod.Get || method == HttpMethod.Delete || method == HttpMethod.Head || method == HttpMethod.Options)
            {
                // Http Query 参数模式
                hostAndPath = hostAndPath + "?" + reqParameters.QueryString;
            }
            else if (method == HttpMethod.Post || method == HttpMethod.Put || method == HttpMethod.Patch)
            {
                // Http Body 参数模式
                content = new StringContent(reqParameters.QueryString, Encoding.UTF8, "application/x-www-form-urlencoded");
            }
            else
                throw new ClientNotSupportMethodException("Not support method:" + method.Method);

            // Each header below is read by key from reqParameters.Headers, so the keys must match
            // those added in CreateRequestOptions.
            HttpRequestMessage req = new HttpRequestMessage(method, hostAndPath);
            req.Headers.Add("UserID", reqParameters.Headers["UserID"]);
            req.Headers.Add("Account", reqParameters.Headers["Account"]);
            req.Headers.Add("IsGuest", reqParameters.Headers["IsGuest"]);
            req.Headers.Add("Token", reqParameters.Headers["Token"]);
            req.Headers.Add("Authorization", reqParameters.Headers["Authorization"]);
            // Accept and User-Agent go through the typed header collections and are parsed, not
            // added as raw strings.
            req.Headers.Accept.ParseAdd(reqParameters.Headers["accept"]);
            req.Headers.UserAgent.ParseAdd(reqParameters.Headers["user-agent"]);
            // Only POST, PUT and PATCH have content, so GET-style requests have no body.
            if (content != null)
            {
                req.Content = content;
            }
            return req;
        }

        /// <summary>
        /// 创建丰富的请求参数内容
        /// </summary>
        /// <param name="path"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private DealsRequestOptions CreateRequestOptions(string path, Dictionary<string, object?>? parameters)
        {
            DealsRequestOptions reqParameters = new DealsRequestOptions();
            // The caller's dictionary is changed in place. It must not already hold
            // "timezoneOffset", "version" or "time", and it can't be reused for a second call,
            // because Add throws on duplicate keys.
            if (parameters == null) parameters = new Dictionary<string, object?>();

            reqParameters.HostAndPath = this._reqServer.TrimEnd('/') + "/v1/" + path.TrimStart('/');
            // Only the whole hours of the zone's base offset are sent, without minutes. For
            // example, UTC+05:30 gives 5 and UTC-03:00 gives -3.
            parameters.Add("timezoneOffset", TimeZoneInfo.Local.BaseUtcOffset.Hours);
            parameters.Add("version", this._cortexVer);

            // Once a server time exists, the sent time follows the server clock instead of the
            // local one.
            if (this._serverTime != DateTime.MinValue)
            {
                // Whole seconds since 1970 UTC: the server time's seconds plus the local seconds
                // elapsed since the sync, each truncated separately. For example, server
                // 1700000000.9 s plus 10.7 s elapsed gives 1700000000 + 10 = 1700000010.
                var userTime = (long)(this._serverTime - UTCTimeBase).TotalSeconds + (long)(DateTime.Now - this._localTime).TotalSeconds;
                parameters.Add("time", userTime);
            }
            else
            {
                // 没有取到服务器时间，使用本地时间，并尝试获取服务器时间
                parameters.Add("time", (long)(DateTime.UtcNow - UTCTimeBase).TotalSeconds);
                // Starts a background time fetch unless one is already marked as running. During
                // login and GetServerTimeAsync the flag blocks this.
                this.TryFixServerError(path, ServerCodes.AuthenticationInvalid);
            }

            // Ordinal sorting gives the signed string and the query the same fixed order. For
            // example, "nickName", "time", "timezoneOffset", "version": "time" comes before
            // "timezoneOffset" because it is its shorter prefix.
            var reqParams = parameters.OrderBy(m => m.Key, StringComparer.Ordinal).ToArray();
            // The URL query uses escaped values, but the signature is computed over the unescaped
            // values in the same order. For example, nickName "a b" is sent as "a%20b" and signed
            // as "a b".
            reqParameters.QueryString = CreateHttpParameters(reqParams, true);
            string hashSignParameters = CreateHttpParameters(reqParams, false);

            StringBuilder sign = new StringBuilder();
            // The signature is HMAC-SHA256 over the UTF-8 bytes of the unescaped parameter string,
            // using a fixed UTF-8 key.
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes("<SIGNING_KEY_PLACEHOLDER>")))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(hashSignParameters));
                foreach (var c in hash)
                {
                    // Each of the 32 hash bytes becomes two lowercase hex digits, so the
                    // Authorization value is 64 characters long.
                    sign.Append(c.ToString("x2"));
                }
            }

            // Null credential fields become empty header values, so CreateRequest always finds
            // every key.
            reqParameters.Headers.Add("UserID", this._uuid ?? string.Empty);
            reqParameters.Headers.Add("Account", this._userAccount ?? string.Empty);
            // bool.ToString gives "True" or "False", which is lowercased to "true" or "false".
            reqParameters.Headers.Add("IsGuest", this._userIsGuest.ToString().ToLower());
            reqParameters.Headers.Add("Token", this._userToken ?? string.Empty);
            reqParameters.Headers.Add("Authorization", sign.ToString());
            reqParameters.Headers.Add("accept", "text/json, application/json");
            reqParameters.Headers.Add("user-agent", "MelraZo");
            return reqParameters;
        }

        /// <summary>
        /// 创建Http请求字符串
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="isEnableUrlEncode"></param>
        /// <returns></returns>
        static string CreateHttpParameters(IEnumerable<KeyValuePair<string, object?>> parameters, bool isEnableUrlEncode)
        {
            // Builds "k1=v1&k2=v2". Null values become "k=" with nothing after the "=".
            StringBuilder sb = new StringBuilder();
            foreach (var pair in parameters)
            {
                sb.Append(pair.Key);
                sb.Append('=');

                string value;
                if (pair.Value != null)
                {
                    value = pair.Value.ToString();
                }
                else
                {
                    value = string.Empty;
                }
                if (isEnableUrlEncode)
                {
                    value = UrlEncode(value);
                }
                sb.Append(value);
                sb.Append('&');
            }
            // Removes the trailing '&'. This needs at least one pair; CreateRequestOptions always
            // adds three, so that holds there.
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        public static string UrlEncode(string s)
        {
            if (s == null)
                throw new ArgumentNullException("s");
            // Strings of up to 32766 characters are escaped in one call.
            if (s.Length <= 32766)
                return Uri.EscapeDataString(s);

            // Longer strings are escaped in 32766-character chunks and joined. For example, 70000
            // characters are split into 32766, 32766 and 4468.
            StringBuilder sb = new StringBuilder(s.Length * 2);
            int index = 0;
            while (index < s.Length)
            {
                int length = Math.Min(s.Length - index, 32766);
                string subString = s.Substring(index, length);

                sb.Append(Uri.EscapeDataString(subString));
                index += subString.Length;
            }
            return sb.ToString();
        }

        #endregion
    }

    /// <summary>
    /// Carries the URL, the escaped query string and the header values from CreateRequestOptions to
    /// CreateRequest.
    /// </summary>
    class DealsRequestOptions
    {
        public string HostAndPath { get; set; }

        public string QueryString { get; set; }

        /// <summary>
        /// Header names are case-sensitive keys here, so "accept" and "user-agent" must be read in
        /// lowercase.
        /// </summary>
        public Dictionary<string, string> Headers { get; private set; } = new Dictionary<string, string>();
    }
}
