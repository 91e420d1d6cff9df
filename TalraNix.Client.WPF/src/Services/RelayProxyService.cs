/*
 * Runs a loopback HTTP listener and forwards each local request to a relay server over a TCP
 * connection that carries one JSON object per line. Each request is sent as a "request" message
 * under a fresh ID, and the local handler waits until a matching "response" or "error" message
 * arrives. Start binds a free local port and launches two loops: one accepts HTTP requests, and
 * the other connects, registers, runs a heartbeat and reads messages until the link drops, then
 * moves on to the next endpoint. Waiting requests share a dictionary of completion sources, which
 * the receive path completes and cleanup fails with 503 bodies. All writes pass through one
 * semaphore, and changes to the registered or store-online state raise StateChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 云前台中转代理服务：在收银端机器上运行 TCP Client 连接中转服务器，
    /// 接收外部请求后转发到连接的门店服务端，实现公网订餐。
    /// </summary>
    public class RelayProxyService : IDisposable
    {
        /// <summary>
        /// Single shared instance. The constructor is private, so callers reach the service only
        /// through this property.
        /// </summary>
        public static RelayProxyService Instance { get; } = new RelayProxyService();

        /// <summary>
        /// Set only after a port in 9866–9900 has been bound; Stop resets it to null.
        /// </summary>
        public string LocalBaseUrl { get; private set; }
        public bool IsRunning { get; private set; }
        public string CustomerId => _customerId;
        /// <summary>
        /// True only after the relay answers "registered" on the current connection. While it is
        /// false, HandleHttpRequest refuses every request with 503.
        /// </summary>
        public bool IsRegistered => _registered;
        /// <summary>
        /// Starts true and turns false only on a "server_offline" message. A new registration or a
        /// completed forwarded request sets it back to true.
        /// </summary>
        public bool IsServerOnline => _serverOnline;
        /// <summary>
        /// Raised on whichever thread changed the state, often a pool thread. NotifyStateChanged
        /// swallows any exceptions thrown by handlers.
        /// </summary>
        public event Action StateChanged;

        private HttpListener _listener;
        private TcpClient _tcpClient;
        private StreamReader _reader;
        private StreamWriter _writer;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Maps each in-flight request ID (a GUID in "N" format) to the completion source its HTTP
        /// handler awaits. Whichever path finishes first removes the entry: the response handler,
        /// the error handler, FailPending, or the handler itself after a timeout or failed send.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<RelayResponse>> _pending
            = new ConcurrentDictionary<string, TaskCompletionSource<RelayResponse>>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private bool _registered;
        private bool _serverOnline = true;
        /// <summary>
        /// A forwarded request waits this long for its response before the local caller gets 504.
        /// </summary>
        private const int FORWARD_TIMEOUT_MS = 25000;
        private string _customerId = "";
        /// <summary>
        /// Refreshed on connect and on every non-blank line received. HeartbeatLoop compares it
        /// against a 90-second limit.
        /// </summary>
        private DateTime _lastAliveTime = DateTime.Now;

        private RelayProxyService() { }

        /// <summary>
        /// The backup endpoint is added only when it differs from the primary host/port pair, and a
        /// portBackup of 0 or less reuses the primary port. For example, Start("a", 9000, "c1",
        /// "a", 0) yields a single endpoint, because the backup resolves to ("a", 9000).
        /// </summary>
        public void Start(string host, int port, string customerId, string hostBackup = null, int portBackup = 0)
        {
            // A repeat call with the same customer ID (null counts as "") returns without touching
            // anything. Any other call tears everything down first.
            if (IsRunning)
            {
                // 已运行且商户 ID 未变：直接复用现有 TCP 连接，避免与中转服务器之间反复重连。
                if (_customerId == (customerId ?? "")) { Log("[RelayProxy] 已在运行且商户 ID 未变，复用现有连接"); return; }
            }
            // Stop cancels the old token before the new source is created, so loops from a
            // previous run exit on their own token.
            Stop();
            _customerId = customerId ?? "";
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // 候选中转节点：主地址优先，备用节点兜底。一次全部失败后轮询切换。
            var endpoints = new System.Collections.Generic.List<(string host, int port)>
            {
                (host, port)
            };
            int backupPort = portBackup > 0 ? portBackup : port;
            if (!string.IsNullOrEmpty(hostBackup)
                && !(hostBackup == host && backupPort == port))
            {
                endpoints.Add((hostBackup, backupPort));
            }

            // 本地 HTTP 服务：9866 被占用时顺延尝试 9866-9900 端口，并把实际端口写入 LocalBaseUrl
            int localPort = 0;
            // A port counts as free only if starting a listener on it succeeds, and the first such
            // port wins. If all 35 ports fail, the method returns with IsRunning false and no
            // connect loop.
            for (int p = 9866; p <= 9900; p++)
            {
                try
                {
                    var l = new System.Net.HttpListener();
                    l.Prefixes.Add($"http://127.0.0.1:{p}/");
                    l.Start();
                    _listener = l;
                    localPort = p;
                    break;
                }
                catch
                {
                    try { _listener?.Close(); } catch { }
                    _listener = null;
                }
            }
            if (_listener == null)
            {
                Log("[RelayProxy] 本地端口 9866-9900 均不可用，代理启动失败");
                return;
            }

            LocalBaseUrl = $"http://127.0.0.1:{localPort}";
            IsRunning = true;
            Log("[RelayProxy] 本地代理已启动 " + LocalBaseUrl);

            // Both loops share one token, so Stop or a restart ends them together. Neither task is
            // awaited.
            Task.Run(() => AcceptLoop(ct));
            Task.Run(() => ConnectLoop(endpoints, ct));
            NotifyStateChanged();
        }

        public void Stop()
        {
            _cts?.Cancel();
            _cts = null;
            CleanupConnection();
            try { _listener?.Close(); } catch { }
            _listener = null;
            IsRunning = false;
            LocalBaseUrl = null;
            SetRegistered(false);
            NotifyStateChanged();
        }

        // --- HTTP 请求接收 ---

        private async Task AcceptLoop(CancellationToken ct)
        {
            // GetContextAsync throws once the listener is closed, which ends the loop. Each
            // context is handled on its own task, so a slow relay round trip does not block
            // further accepts.
            while (!ct.IsCancellationRequested && _listener != null)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { break; }

                _ = Task.Run(() => HandleHttpRequest(ctx));
            }
        }

        private async Task HandleHttpRequest(HttpListenerContext ctx)
        {
            try
            {
                // Checked before the body is read, so nothing is sent to the relay while
                // unregistered or disconnected.
                if (!IsRegistered || _writer == null)
                {
                    RespondJson(ctx, 503, "中转服务未连接，请检查网络或中转地址");
                    return;
                }

                string body = "";
                if (ctx.Request.HasEntityBody)
                {
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        body = await reader.ReadToEndAsync();
                }

                // 透传关键 HTTP 头：X-* 头 + 条件请求头与内容类型，
                // 确保条件 GET 在通过中转后仍能正确处理。
                var extraHeaders = new Dictionary<string, string>();
                // Only headers starting with "X-" and the three named ones are forwarded, and
                // empty values are dropped. For example, "X-Token: abc" and "Content-Type:
                // application/json" are sent, but "Accept-Language" is not.
                foreach (string key in ctx.Request.Headers.AllKeys)
                {
                    if (key == null) continue;
                    string val = ctx.Request.Headers[key];
                    if (string.IsNullOrEmpty(val)) continue;
                    if (key.StartsWith("X-", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(key, "If-Modified-Since", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(key, "If-None-Match", StringComparison.OrdinalIgnoreCase))
                    {
                        extraHeaders[key] = val;
                    }
                }

                // The ID is put into _pending before the send, so a response that arrives right
                // after the write still finds its waiter.
                string requestId = Guid.NewGuid().ToString("N");
                var tcs = new TaskCompletionSource<RelayResponse>();
                _pending[requestId] = tcs;

                string msgJson;
                try
                {
                    msgJson = JsonConvert.SerializeObject(new
                    {
                        type = "request",
                        requestId,
                        method = ctx.Request.HttpMethod,
                        path = ctx.Request.RawUrl,
                        body = body,
                        headers = extraHeaders
                    });
                    await SendMessage(msgJson);
                }
                catch
                {
                    // The send fails when there is no writer or the write throws. Removing the
                    // entry keeps a dead waiter from staying in the dictionary.
                    _pending.TryRemove(requestId, out _);
                    RespondJson(ctx, 503, "中转连接已断开");
                    return;
                }

                // The delay is not cancellable, so the wait always ends within 25 seconds.
                // Removing the entry afterwards means a late response is dropped by
                // HandleRelayResponse.
                var completed = await Task.WhenAny(tcs.Task, Task.Delay(FORWARD_TIMEOUT_MS));
                _pending.TryRemove(requestId, out _);

                if (completed != tcs.Task)
                {
                    RespondJson(ctx, 504, "门店服务端响应超时");
                    return;
                }

                // Reading Result does not block here, because WhenAny has already shown the task
                // is complete.
                var result = tcs.Task.Result;
                SetServerOnline(true);

                // 若门店透传了二进制响应体，按原始字节返回（不经 UTF-8 失真）；
                // 否则按文本 JSON/HTML 返回。
                if (result.Bytes != null && result.Bytes.Length > 0)
                {
                    // Non-empty binary bytes take priority over the text body. RespondBytes falls
                    // back to application/octet-stream when the relay gave no content type.
                    RespondBytes(ctx, result.StatusCode, result.Bytes, result.ContentType, result.Headers);
                }
                else
                {
                    RespondJson(ctx, result.StatusCode, result.Body, result.Headers);
                }
            }
            catch (Exception ex)
            {
                Log("[RelayProxy] 处理本地请求异常: " + ex.Message);
                try { RespondJson(ctx, 500, "中转转发异常"); } catch { }
            }
        }

        /// <summary>
        /// The content type is guessed from the body: a leading "&lt;" after whitespace means HTML,
        /// and anything else, including an empty body, is labelled JSON. For example, "
        /// &lt;html&gt;" is sent as text/html and "{...}" as application/json.
        /// </summary>
        private static void RespondJson(HttpListenerContext ctx, int statusCode, string body, Dictionary<string, string> extraHeaders = null)
        {
            try
            {
                ctx.Response.StatusCode = statusCode;

                // HTTP 304 / 204 不携带消息体，写入透传头后直接关闭响应
                if (statusCode == 304 || statusCode == 204)
                {
                    ApplyExtraHeaders(ctx, extraHeaders);
                    ctx.Response.Close();
                    return;
                }

                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                bool isHtml = !string.IsNullOrEmpty(body)
                              && body.TrimStart().StartsWith("<");
                ctx.Response.ContentType = isHtml ? "text/html; charset=utf-8" : "application/json; charset=utf-8";
                ApplyExtraHeaders(ctx, extraHeaders);
                // Setting ContentLength64 before writing sends a fixed-length body. It counts
                // UTF-8 bytes rather than characters, so a one-character Chinese string gives 3.
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        /// <summary>
        /// 以二进制形式返回响应（供图片等静态资源），原样透传原始字节，
        /// 避免文本响应经 UTF-8 编解码失真。
        /// </summary>
        private static void RespondBytes(HttpListenerContext ctx, int statusCode, byte[] bytes, string contentType, Dictionary<string, string> extraHeaders)
        {
            try
            {
                ctx.Response.StatusCode = statusCode;
                // A null or empty content type falls back to application/octet-stream.
                ctx.Response.ContentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
                ApplyExtraHeaders(ctx, extraHeaders);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        /// <summary>
        /// 将门店响应中透传的 HTTP 头写入中转响应头。
        /// 受 HttpListenerResponse 限制而无法设置的头会被忽略。
        /// </summary>
        private static void ApplyExtraHeaders(HttpListenerContext ctx, Dictionary<string, string> extraHeaders)
        {
            // Each header is set inside its own try, so a header HttpListenerResponse refuses only
            // skips that one entry.
            if (extraHeaders == null || extraHeaders.Count == 0) return;
            foreach (var kv in extraHeaders)
            {
                try { ctx.Response.Headers[kv.Key] = kv.Value; }
                catch { }
            }
        }

        // --- 中转连接管理 ---

        private async void ConnectLoop(List<(string host, int port)> endpoints, CancellationToken ct)
        {
            // The index cycles through the endpoints, and the 5-second pause comes only after the
            // last one fails. With two endpoints the order is primary, backup, wait, primary, and
            // so on.
            int endpointIndex = 0;

            while (!ct.IsCancellationRequested)
            {
                var ep = endpoints[endpointIndex];
                try
                {
                    Log($"[RelayProxy] 连接中转服务器 {ep.host}:{ep.port} ...");
                    _tcpClient = new TcpClient();
                    var connectTask = _tcpClient.ConnectAsync(ep.host, ep.port);
                    // The 10-second delay is tied to ct, so a Stop during a connect also lands
                    // here. It is then reported as a timeout and the loop exits on the cancelled
                    // token.
                    if (await Task.WhenAny(connectTask, Task.Delay(10000, ct)) != connectTask)
                    {
                        try { _tcpClient.Close(); } catch { }
                        throw new IOException("连接中转超时");
                    }
                    // Awaiting the finished connect task rethrows a connection failure, so it
                    // reaches the general catch below.
                    await connectTask; // 观察异常
                    _tcpClient.NoDelay = true;

                    var stream = _tcpClient.GetStream();
                    _reader = new StreamReader(stream, new UTF8Encoding(false));
                    // AutoFlush is off because SendMessage flushes after every line. "\n" is the
                    // message delimiter, and UTF8Encoding(false) keeps a byte-order mark out of
                    // the stream.
                    _writer = new StreamWriter(stream, new UTF8Encoding(false))
                    {
                        AutoFlush = false,
                        NewLine = "\n"
                    };

                    _lastAliveTime = DateTime.Now;
                    var registerMsg = JsonConvert.SerializeObject(new
                    {
                        type = "register",
                        role = "client",
                        customerId = _customerId
                    });
                    // Registration is the first line written on each new connection. The customer
                    // ID fixed by Start is reused on every reconnect.
                    await SendMessage(registerMsg);
                    Log("[RelayProxy] 已发送注册消息 customerId=" + _customerId);

                    // Registration stays false until ReceiveLoop sees "registered" from the relay.
                    SetRegistered(false);
                    var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The heartbeat token is linked to ct, so either Stop or the end of this
                    // connection cancels it.
                    var heartbeatTask = Task.Run(() => HeartbeatLoop(heartbeatCts.Token), heartbeatCts.Token);

                    // Returns on EOF, a read or parse error, or cancellation. The heartbeat is
                    // then cancelled and awaited before cleanup runs.
                    await ReceiveLoop(ct);

                    heartbeatCts.Cancel();
                    try { await heartbeatTask; } catch { }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log("[RelayProxy] 连接异常: " + ex.Message);
                }

                CleanupConnection();
                SetRegistered(false);

                if (!ct.IsCancellationRequested)
                {
                    endpointIndex++;
                    if (endpointIndex >= endpoints.Count)
                    {
                        endpointIndex = 0;
                        Log("[RelayProxy] 全部候选中转不可达，5秒后重试...");
                        try { await Task.Delay(5000, ct); } catch { }
                    }
                    else
                    {
                        var nextEp = endpoints[endpointIndex];
                        Log($"[RelayProxy] 切换到备用中转 {nextEp.host}:{nextEp.port}");
                    }
                }
            }
        }

        /// <summary>
        /// A line that is not valid JSON throws into the general catch, which ends this connection
        /// just as a read error would.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _reader != null)
            {
                try
                {
                    string line = await _reader.ReadLineAsync();
                    if (line == null)
                    {
                        Log("[RelayProxy] 中转连接断开（EOF）");
                        break;
                    }
                    // Blank lines are skipped and do not refresh the alive time.
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    _lastAliveTime = DateTime.Now;

                    var msg = JObject.Parse(line);
                    string type = msg.Value<string>("type") ?? "";

                    switch (type)
                    {
                        case "registered":
                            SetRegistered(true);
                            SetServerOnline(true);
                            Log("[RelayProxy] 注册成功，可转发请求");
                            break;

                        case "register_fail":
                            Log("[RelayProxy] 注册失败: " + msg.Value<string>("message"));
                            break;

                        case "error":
                            CompleteRequestError(msg);
                            break;

                        case "ping":
                            // Relay pings are answered inline on the read loop. The send lock
                            // keeps this reply from interleaving with request lines and
                            // heartbeats.
                            await SendMessage(JsonConvert.SerializeObject(new { type = "pong" }));
                            break;

                        case "response":
                            HandleRelayResponse(msg);
                            break;

                        case "server_offline":
                            SetServerOnline(false);
                            Log("[RelayProxy] 收到门店服务端下线通知");
                            FailPending("门店服务端未在线");
                            // 服务端已断开，断开当前连接，由连接循环重试注册
                            CleanupConnection();
                            break;

                        case "pong":
                            break;

                        default:
                            Log("[RelayProxy] 未知消息类型: " + msg.Value<string>("type"));
                            break;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log("[RelayProxy] 接收异常: " + ex.Message);
                    break;
                }
            }
        }

        /// <summary>
        /// Every 30 seconds, checks whether more than 90 seconds have passed since the last
        /// received line; if so, it closes the socket. That makes the pending ReadLineAsync fail
        /// and the connect loop move on. A failed ping send just ends the heartbeat, and the
        /// receive side notices the broken link.
        /// </summary>
        private async Task HeartbeatLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(30000, ct); }
                catch { break; }

                if ((DateTime.Now - _lastAliveTime).TotalSeconds > 90)
                {
                    Log("[RelayProxy] 90 秒无中转服务器消息，连接可能已半开，主动断开重连");
                    CleanupConnection();
                    return;
                }

                try { await SendMessage(JsonConvert.SerializeObject(new { type = "ping" })); }
                catch { break; }
            }
        }

        private void HandleRelayResponse(JObject msg)
        {
            // A response with an unknown or already removed ID, for example one arriving after the
            // 25-second timeout, is ignored.
            string requestId = msg.Value<string>("requestId") ?? "";
            if (!_pending.TryRemove(requestId, out var tcs)) return;

            var result = new RelayResponse
            {
                StatusCode = msg.Value<int?>("statusCode") ?? 500,
                Body = msg.Value<string>("body") ?? "",
                ContentType = msg.Value<string>("contentType")
            };

            // 二进制响应体（Base64 -> byte[]），供 RespondBytes 以原始字节回写
            string b64 = msg.Value<string>("bodyBase64");
            if (!string.IsNullOrEmpty(b64))
            {
                // Invalid Base64 leaves Bytes null, so HandleHttpRequest falls back to the text
                // Body.
                try { result.Bytes = Convert.FromBase64String(b64); }
                catch { result.Bytes = null; }
            }

            var headersObj = msg["headers"] as JObject;
            if (headersObj != null && headersObj.Count > 0)
            {
                // Keys are compared case-insensitively, so names that differ only in case collapse
                // into one entry and the later value wins.
                result.Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in headersObj)
                {
                    string v = prop.Value?.ToString();
                    // Values are converted with JToken.ToString, and null or empty values are
                    // skipped.
                    if (!string.IsNullOrEmpty(v)) result.Headers[prop.Key] = v;
                }
            }

            tcs.TrySetResult(result);
        }

        private void CompleteRequestError(JObject msg)
        {
            // An error carrying a known request ID completes that request with a 503
            // {success:false, message} body. One without a matching ID is only logged.
            string requestId = msg.Value<string>("requestId") ?? "";
            string message = msg.Value<string>("message") ?? "中转返回错误";

            if (!string.IsNullOrEmpty(requestId) && _pending.TryRemove(requestId, out var tcs))
            {
                tcs.TrySetResult(new RelayResponse
                {
                    StatusCode = 503,
                    Body = JsonConvert.SerializeObject(new { success = false, message })
                });
                Log("[RelayProxy] 请求被中转拒绝: " + message);
                // A message containing the server-offline phrase also fails all other pending
                // requests and drops the connection, so the connect loop registers again.
                if (message.Contains("服务端未在线"))
                {
                    FailPending("门店服务端未在线");
                    CleanupConnection();
                }
                return;
            }

            Log("[RelayProxy] 中转错误: " + message);
        }

        /// <summary>
        /// Keys returns a snapshot, so removing entries inside the loop is allowed. TryRemove
        /// ensures each waiter is completed once, even when another path races for the same ID.
        /// </summary>
        private void FailPending(string message)
        {
            var json = JsonConvert.SerializeObject(new { success = false, message });
            foreach (var key in _pending.Keys)
            {
                if (_pending.TryRemove(key, out var tcs))
                    tcs.TrySetResult(new RelayResponse { StatusCode = 503, Body = json });
            }
        }

        private async Task SendMessage(string json)
        {
            // The writer is read once into a local, so a concurrent cleanup that sets _writer to
            // null does not affect this call. A writer that has already been disposed throws
            // instead, and every caller treats that as a lost connection.
            var writer = _writer;
            if (writer == null) throw new InvalidOperationException("中转未连接");
            // WaitAsync has no timeout or token, so a stalled write holds up all other senders
            // until it completes or fails.
            await _sendLock.WaitAsync();
            try
            {
                await writer.WriteLineAsync(json);
                await writer.FlushAsync();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Pending requests are failed first, so their HTTP callers get 503 at once instead of
        /// waiting out the 25 seconds. This is called from Stop and from the connect, receive and
        /// heartbeat loops, so every member may already be null or disposed.
        /// </summary>
        private void CleanupConnection()
        {
            FailPending("中转连接已断开");
            try { _reader?.Dispose(); } catch { }
            try { _writer?.Dispose(); } catch { }
            try { _tcpClient?.Close(); } catch { }
            _reader = null;
            _writer = null;
            _tcpClient = null;
        }

        /// <summary>
        /// The event fires only on an actual change, so repeated SetRegistered(false) calls during
        /// reconnects raise nothing.
        /// </summary>
        private void SetRegistered(bool registered)
        {
            if (_registered != registered)
            {
                _registered = registered;
                NotifyStateChanged();
            }
        }

        private void SetServerOnline(bool online)
        {
            if (_serverOnline != online)
            {
                _serverOnline = online;
                NotifyStateChanged();
            }
        }

        private void NotifyStateChanged()
        {
            // Subscriber exceptions are swallowed, so a failing handler cannot break the loops
            // that change state from pool threads.
            try { StateChanged?.Invoke(); } catch { }
        }

        /// <summary>
        /// Appends a timestamped line to data/relay.log under the application base directory,
        /// creating the folder when it is missing. Any IO failure is ignored, so logging never
        /// interrupts the caller.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "relay.log");
                string dir = Path.GetDirectoryName(logFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch { }
        }

        /// <summary>
        /// Dispose only calls Stop, which resets the fields Start sets, so the singleton can be
        /// started again afterwards.
        /// </summary>
        public void Dispose() => Stop();
    }

    /// <summary>
    /// 从中转服务器接收到的门店服务端原始响应。
    /// 文本（JSON/HTML）响应走 <see cref="Body"/>；二进制（图片等）响应走 <see cref="Bytes"/>
    /// （Base64 解码后的原始字节），避免文本响应经 UTF-8 往返导致的图片数据损坏。
    /// </summary>
    internal class RelayResponse
    {
        /// <summary>
        /// The status returned to the local caller: 500 when the relay omits it, and 503 for relay
        /// errors and failed requests.
        /// </summary>
        public int StatusCode { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// When it is non-empty, HandleHttpRequest writes these bytes instead of Body.
        /// </summary>
        public byte[] Bytes { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// Null when the relay sends no headers; otherwise keyed case-insensitively.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; }
    }
}
