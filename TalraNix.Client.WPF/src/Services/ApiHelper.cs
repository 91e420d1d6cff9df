/*
 * Sends signed JSON requests to the configured server and turns failures into exceptions with
 * user-facing text. GetAsync, PostAsync, PutAsync and DeleteAsync go through SendAsync, which
 * calls SendOnceAsync up to MaxRetries times and maps the final error to a message. SendOnceAsync
 * builds each HttpWebRequest with an HMAC-SHA256 signature over method, path, timestamp and body,
 * adds the session headers from CurrentSession, and stores any server error text in the
 * exception's Data for SendAsync to read. The static events report reconnecting, reachability and
 * session expiry to listeners without changing any result. GetOnceAsync and GetBytesAsync skip the
 * retry loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Shared;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// API通讯工具类
    /// </summary>
    public static class ApiHelper
    {
        #region 请求安全
        /// <summary>
        /// Key passed to ComputeHmacSha256 for the signatures in SendOnceAsync and GetBytesAsync.
        /// </summary>
        private const string SHARED_SECRET = "<SHARED_SECRET>";
        /// <summary>
        /// Timeout used by PostAsync, PutAsync and DeleteAsync when none is given, compared with
        /// GetAsync's 10000 ms default.
        /// </summary>
        private const int WriteTimeoutMs = 30000;
        /// <summary>
        /// Total attempts in SendAsync, counting the first one, which allows at most two retries.
        /// </summary>
        private const int MaxRetries = 3;
        private const int RetryDelayMs = 800;
        /// <summary>
        /// An attempt that failed after this many milliseconds or more is not retried, so a slow
        /// failure is reported at once instead of being repeated up to three times.
        /// </summary>
        private const long FastFailThresholdMs = 3000;

        public static string GetBaseUrl() => ConnectionConfig.Instance.BaseUrl;

        /// <summary>
        /// Uses Convert.ToInt32, so a numeric string such as "12" converts and a floating value
        /// rounds to even (2.5 gives 2, 3.5 gives 4); any conversion error returns defaultValue.
        /// </summary>
        public static int SafeGetInt(JToken token, int defaultValue = 0)
        {
            if (token == null) return defaultValue;
            try { return Convert.ToInt32(token.Value<object>()); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// A missing key gives a null token, which returns defaultValue through the overload above.
        /// </summary>
        public static int SafeGetInt(JToken token, string key, int defaultValue = 0)
        {
            if (token == null) return defaultValue;
            return SafeGetInt(token[key], defaultValue);
        }

        public static double SafeGetDouble(JToken token, double defaultValue = 0)
        {
            if (token == null) return defaultValue;
            try { return Convert.ToDouble(token.Value<object>()); }
            catch { return defaultValue; }
        }

        public static double SafeGetDouble(JToken token, string key, double defaultValue = 0)
        {
            if (token == null) return defaultValue;
            return SafeGetDouble(token[key], defaultValue);
        }

        /// <summary>
        /// Same pattern as the int and double readers, converted with Convert.ToDecimal.
        /// </summary>
        public static decimal SafeGetDecimal(JToken token, decimal defaultValue = 0)
        {
            if (token == null) return defaultValue;
            try { return Convert.ToDecimal(token.Value<object>()); }
            catch { return defaultValue; }
        }

        public static decimal SafeGetDecimal(JToken token, string key, decimal defaultValue = 0)
        {
            if (token == null) return defaultValue;
            return SafeGetDecimal(token[key], defaultValue);
        }

        /// <summary>
        /// A path starting with "http" in any case is used as is. Any other path is appended to
        /// BaseUrl with no separator, so "/api/x" becomes BaseUrl + "/api/x". The signature covers
        /// the path, not this URL.
        /// </summary>
        private static string ResolveUrl(string path)
        {
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return path;
            return ConnectionConfig.Instance.BaseUrl + path;
        }

        /// <summary>
        /// A retried GET. The 10000 ms default is also the value that SendOnceAsync raises to 26000
        /// in relay mode.
        /// </summary>
        public static async Task<string> GetAsync(string path, int timeoutMs = 10000)
        {
            return await SendAsync(path, "GET", null, timeoutMs);
        }

        /// <summary>
        /// A single GET through SendOnceAsync, with no retries and no events. A WebException comes
        /// back raw, with the server's text in its Data, rather than mapped to a message.
        /// </summary>
        public static Task<string> GetOnceAsync(string path, int timeoutMs)
        {
            return SendOnceAsync(path, "GET", null, timeoutMs);
        }

        /// <summary>
        /// Any failure returns an empty string instead of an exception, including an unreachable
        /// server, a body that is not JSON, or a reply without "version".
        /// </summary>
        public static async Task<string> GetServerVersionAsync(int timeoutMs = 5000)
        {
            try
            {
                var json = await GetAsync("/api/system/version", timeoutMs);
                return JObject.Parse(json).Value<string>("version") ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Compares dot-separated parts as integers, and missing or non-numeric parts count as 0.
        /// For "1.2" against "1.10", the second parts give 2 &lt; 10, so the result is true. "1.2"
        /// against "1.2.0" compares as equal and gives false, and so does a blank input.
        /// </summary>
        public static bool IsVersionLower(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            var ap = a.Trim().Split('.');
            var bp = b.Trim().Split('.');
            int n = Math.Max(ap.Length, bp.Length);
            for (int i = 0; i < n; i++)
            {
                int ai = 0, bi = 0;
                if (i < ap.Length) int.TryParse(ap[i], out ai);
                if (i < bp.Length) int.TryParse(bp[i], out bi);
                // The first part that differs decides the result.
                if (ai != bi) return ai < bi;
            }
            return false;
        }

        public static async Task<string> PostAsync(string path, object body)
        {
            return await SendAsync(path, "POST", body, WriteTimeoutMs);
        }

        public static async Task<string> PostAsync(string path, object body, int timeoutMs)
        {
            return await SendAsync(path, "POST", body, timeoutMs);
        }

        public static async Task<string> PutAsync(string path, object body)
        {
            return await SendAsync(path, "PUT", body, WriteTimeoutMs);
        }

        public static async Task<string> PutAsync(string path, object body, int timeoutMs)
        {
            return await SendAsync(path, "PUT", body, timeoutMs);
        }

        /// <summary>
        /// DELETE can carry a JSON body. With a null body, no body is written.
        /// </summary>
        public static async Task<string> DeleteAsync(string path, object body = null)
        {
            return await SendAsync(path, "DELETE", body, WriteTimeoutMs);
        }

        /// <summary>
        /// Throws with the server's error text when a write reply says success=false. A reply
        /// that is not JSON, or has no success field, passes.
        /// </summary>
        public static void EnsureSuccess(string resp)
        {
            JObject j;
            try { j = JObject.Parse(resp); } catch { return; }
            // A missing success field reads as null, so only an explicit false throws. "error" is
            // preferred over "message".
            if (j.Value<bool?>("success") == false)
                throw new Exception(j.Value<string>("error") ?? j.Value<string>("message") ?? "未知错误");
        }

        private static bool IsWriteMethod(string method)
        {
            if (string.IsNullOrEmpty(method)) return false;
            var m = method.ToUpperInvariant();
            return m == "POST" || m == "PUT" || m == "DELETE" || m == "PATCH";
        }

        /// <summary>
        /// Writes are retried only on these two statuses, which come from connecting or sending. A
        /// receive failure or a gateway reply could follow a write that the server has already
        /// applied.
        /// </summary>
        private static bool IsSafeToRetryWrite(WebException ex)
        {
            if (ex == null) return false;
            return ex.Status == WebExceptionStatus.ConnectFailure ||
                   ex.Status == WebExceptionStatus.SendFailure;
        }

        #endregion

        #region 连通性事件 (纯广播, 不影响请求逻辑)
        /// <summary>进入"网络抖动静默重试"阶段时触发 (纯 UI/进度提示, 不改变重试逻辑与结果)。</summary>
        public static event Action Reconnecting;
        /// <summary>静默重试后恢复连通时触发。</summary>
        public static event Action Reconnected;
        /// <summary>每次成功收到中转/后端响应时触发。</summary>
        public static event Action Reachable;
        /// <summary>服务端已确认会话失效 (401 响应体含 sessionExpired)时触发。</summary>
        public static event Action SessionExpired;
        #endregion

        /// <summary>
        /// 从异常响应流中提取服务端 {"error":"..."} 的真实消息, 避免 WebException.Message
        /// 丢掉服务端自带的错误文字就冒出"远程服务器返回错误: (500)"。
        /// </summary>
        private static string TryReadJsonError(WebException ex, out string rawBody)
        {
            rawBody = "";
            // rawBody is filled before the JSON check, so a body that is not JSON still reaches
            // the caller through the out parameter while the return value stays empty.
            if (ex?.Response == null) return "";
            try
            {
                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var body = reader.ReadToEnd();
                    rawBody = body;
                    if (string.IsNullOrEmpty(body) || !body.TrimStart().StartsWith("{"))
                        return "";
                    var obj = JObject.Parse(body);
                    return obj.Value<string>("error") ?? obj.Value<string>("message") ?? "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// 判定错误文字是否属于"确定未送达"的中转场景
        /// （门店未在线 / 未注册 / 商户号校验失败）。这类错误重试也不可能成功，
        /// 直接把真实原因抛出来，避免界面只显示笼统的"服务器返回错误"。
        /// </summary>
        private static bool IsDefiniteRelayFailure(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return false;
            return msg.Contains("未在线") || msg.Contains("未注册") || msg.Contains("商户号必须");
        }

        /// <summary>
        /// Connection-level statuses and the gateway codes 502, 503 and 504 count as transient.
        /// SendOnceAsync rethrows a timeout as a new WebException with no response attached, so a
        /// timeout never counts as transient.
        /// </summary>
        private static bool IsTransient(WebException ex)
        {
            if (ex.Status == WebExceptionStatus.ConnectFailure ||
                ex.Status == WebExceptionStatus.ConnectionClosed ||
                ex.Status == WebExceptionStatus.SendFailure ||
                ex.Status == WebExceptionStatus.ReceiveFailure)
                return true;
            var http = ex.Response as HttpWebResponse;
            if (http != null)
            {
                int code = (int)http.StatusCode;
                return code == 502 || code == 503 || code == 504;
            }
            return false;
        }

        private static async Task<string> SendOnceAsync(string path, string method, object body, int timeoutMs)
        {
            string url = ResolveUrl(path);
            bool isRelay = ConnectionConfig.Instance.RelayEnabled;

            // In relay mode the exact value 10000 is raised to 26000 ms, whether it came as the
            // default or was passed explicitly. Any other timeout is kept.
            if (isRelay && timeoutMs == 10000)
            {
                timeoutMs = 26000;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeoutMs;
            request.ContentType = "application/json; charset=utf-8";
            request.Proxy = null;
            request.UserAgent = "POS-Client";
            request.KeepAlive = false;

            // === 计算 HMAC 签名 ===
            string payload;
            // The payload is built once and used both for the signature and for the bytes written
            // below, so the signed text is the text sent. A string body goes out unchanged, and a
            // null body signs an empty payload and writes nothing.
            if (body is string strBody) payload = strBody;
            else if (body != null) payload = JsonConvert.SerializeObject(body);
            else payload = "";

            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            string signPath = path;
            // The query string is not signed. GET "/api/items?page=2" signs "GET\n/api/items\n" +
            // timestamp + "\n".
            int qIdx = signPath.IndexOf('?');
            if (qIdx >= 0) signPath = signPath.Substring(0, qIdx);
            string signContent = method + "\n" + signPath + "\n" + timestamp + "\n" + payload;
            string sign = ComputeHmacSha256(signContent, SHARED_SECRET);

            // The lowercase hex signature goes with the millisecond Unix timestamp it covers. The
            // session headers are added only when a session id or a positive user id exists.
            request.Headers["X-Internal-Auth"] = sign;
            request.Headers["X-Timestamp"] = timestamp;
            if (!string.IsNullOrEmpty(CurrentSession.SessionId))
                request.Headers["X-Session-Token"] = CurrentSession.SessionId;
            if (CurrentSession.UserId > 0)
                request.Headers["X-User-Id"] = CurrentSession.UserId.ToString();

            // After timeoutMs the timer aborts the request, which surfaces as RequestCanceled and
            // is turned into a Timeout below. Leaving the using block disposes the timer, so a
            // request that finishes first is not aborted.
            using (new Timer(_ => {
                try { request.Abort(); } catch { }
            }, null, timeoutMs, Timeout.Infinite))
            {
                try
                {
                    if (body != null)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(payload);
                        request.ContentLength = data.Length;
                        using (var stream = await request.GetRequestStreamAsync())
                        {
                            await stream.WriteAsync(data, 0, data.Length);
                        }
                    }

                    using (WebResponse response = await request.GetResponseAsync())
                    using (Stream stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
                catch (WebException ex)
                when (ex.Status == WebExceptionStatus.RequestCanceled ||
                      ex.Status == WebExceptionStatus.Timeout)
                {
                    // A new exception with no response attached, so SendAsync sees status Timeout
                    // and no HTTP code.
                    throw new WebException("请求超时", WebExceptionStatus.Timeout);
                }
                catch (WebException ex)
                {
                    string jsonError;
                    string rawJson;
                    // The error body is read here once. The parsed message and the raw body go
                    // into ex.Data, which SendAsync checks before reading the response itself.
                    jsonError = TryReadJsonError(ex, out rawJson);
                    // This throws a plain Exception, which the WebException handlers in SendAsync
                    // do not catch. A store being offline or unregistered therefore reaches the
                    // caller at once, with no retry.
                    if (IsDefiniteRelayFailure(jsonError))
                        throw new System.Exception(jsonError, ex);
                    if (!string.IsNullOrEmpty(jsonError))
                        ex.Data["jsonError"] = jsonError;
                    if (!string.IsNullOrEmpty(rawJson))
                        ex.Data["jsonBody"] = rawJson;
                    // Rethrowing keeps the original Status and Response for the retry filter and
                    // the error mapping in SendAsync.
                    throw;
                }
            }
        }

        /// <summary>
        /// A WebException is retried only when an attempt remains, IsTransient holds, the attempt
        /// failed in under FastFailThresholdMs, and, for writes, the status is a connect or send
        /// failure. For example, a GET answered with 503 after 200 ms raises Reconnecting, waits
        /// 800 ms and tries again; if that attempt succeeds, Reconnected and Reachable fire. The
        /// third attempt never matches the retry filter, so it either returns or throws a mapped
        /// message.
        /// </summary>
        private static async Task<string> SendAsync(string path, string method, object body, int timeoutMs)
        {
            bool wasReconnecting = false;
            int attempt = 1;

            while (attempt <= MaxRetries)
            {
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    string result = await SendOnceAsync(path, method, body, timeoutMs);
                    // 静默重试后恢复: 通知 UI (结果不变)
                    if (wasReconnecting) { try { Reconnected?.Invoke(); } catch { } }
                    // 心跳: 只要任何一次请求成功拿到响应, 即广播 Reachable (仅 UI 用)
                    try { Reachable?.Invoke(); } catch { }
                    return result;
                }
                catch (WebException ex)
                when (attempt < MaxRetries && IsTransient(ex)
                      && sw.ElapsedMilliseconds < FastFailThresholdMs
                      && (!IsWriteMethod(method) || IsSafeToRetryWrite(ex)))
                {
                    // 进入静默安抚: 进度提示 + 重试
                    wasReconnecting = true;
                    // Exceptions from handlers are swallowed so that a listener cannot change the
                    // outcome of the request.
                    try { Reconnecting?.Invoke(); } catch { }
                    await Task.Delay(RetryDelayMs);
                }
                catch (WebException ex)
                {
                    string errmsg = "";
                    int httpStatusCode = 0;

                    if (ex.Response != null)
                    {
                        try
                        {
                            var httpResp = ex.Response as HttpWebResponse;
                            if (httpResp != null) httpStatusCode = (int)httpResp.StatusCode;

                            using (var stream = ex.Response.GetResponseStream())
                            using (var reader = new StreamReader(stream, Encoding.UTF8))
                                errmsg = reader.ReadToEnd();
                        }
                        catch { }
                    }

                    // The message stored in Data by SendOnceAsync comes first. The body read above
                    // is only a fallback, and a body that is not JSON is not used as jsonError.
                    string jsonError = ex.Data.Contains("jsonError") ? ex.Data["jsonError"] as string ?? "" : "";
                    if (string.IsNullOrEmpty(jsonError) && !string.IsNullOrEmpty(errmsg) && errmsg.TrimStart().StartsWith("{"))
                    {
                        try
                        {
                            var obj = JObject.Parse(errmsg);
                            jsonError = obj.Value<string>("error") ?? obj.Value<string>("message") ?? errmsg;
                        }
                        catch (JsonException) { }
                    }

                    // A 401 depends on the body's sessionExpired flag. When it is true,
                    // SessionExpired is raised and SessionExpiredException is thrown. Otherwise
                    // the user gets an authentication message, with the server's text appended
                    // when there is any.
                    if (httpStatusCode == 401)
                    {
                        string rawBody401 = ex.Data.Contains("jsonBody") ? ex.Data["jsonBody"] as string ?? "" : "";
                        if (string.IsNullOrEmpty(rawBody401)) rawBody401 = errmsg;
                        bool serverSaysExpired = false;
                        if (!string.IsNullOrEmpty(rawBody401) && rawBody401.TrimStart().StartsWith("{"))
                        {
                            try { serverSaysExpired = JObject.Parse(rawBody401).Value<bool?>("sessionExpired") ?? false; }
                            catch (JsonException) { }
                        }

                        if (serverSaysExpired)
                        {
                            try { SessionExpired?.Invoke(); } catch { }
                            throw new SessionExpiredException("登录状态已失效，请重新登录。", ex);
                        }

                        throw new System.Exception(String.IsNullOrEmpty(jsonError)
                            ? "服务端拒绝了本次请求（身份验证失败）：客户端与服务端版本可能不一致，请检查服务端时间后重试。"
                            : "服务端拒绝了本次请求：" + jsonError, ex);
                    }
                    else if (!String.IsNullOrEmpty(jsonError))
                        throw new System.Exception(jsonError, ex);
                    else if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        // After a timeout a write's outcome is unknown, so the message asks the
                        // user to check before resubmitting. A read gets a plain try-again
                        // message.
                        if (IsWriteMethod(method))
                            throw new System.Exception(
                                "请求超时：本次提交的结果未知，服务端可能已经保存成功。" +
                                "请先刷新列表核对，确认没有再重新提交（重复提交会产生重复数据）；" +
                                "若持续出现请检查服务端是否正常。", ex);
                        throw new System.Exception("请求超时：服务端处理时间较长，请稍后重试或缩小查询范围；若持续出现请检查服务端是否正常", ex);
                    }
                    else if (ex.Status == WebExceptionStatus.ConnectFailure ||
                             ex.Status == WebExceptionStatus.RequestCanceled ||
                             ex.Status == WebExceptionStatus.NameResolutionFailure ||
                             ex.Status == WebExceptionStatus.ConnectionClosed ||
                             httpStatusCode == 502 || httpStatusCode == 503 || httpStatusCode == 504)
                    {
                        // Only 502 and 504 on a write are reported as an unknown outcome. Every
                        // other case in this branch, including 503, gets the cannot-connect
                        // message.
                        if (IsWriteMethod(method) && (httpStatusCode == 502 || httpStatusCode == 504))
                            throw new System.Exception(
                                "本次提交的结果未知（网关未及时应答），服务端可能已经保存成功。" +
                                "请先刷新列表核对，确认没有再重新提交（重复提交会产生重复数据）。", ex);
                        throw new System.Exception("无法连接服务器，请检查服务端是否启动");
                    }
                    else if (httpStatusCode > 0)
                        throw new System.Exception($"服务器返回错误 (HTTP {httpStatusCode})");
                    else
                        throw new System.Exception($"网络请求失败: {ex.Message}");
                }

                // Reached only from the retry catch, since every other path returns or throws.
                attempt++;
            }

            throw new System.Exception("网络请求失败：超过最大重试次数");
        }

        /// <summary>
        /// Downloads raw bytes in a single attempt and refuses at once in relay mode. The error
        /// handling is the same for every caller.
        /// </summary>
        public static async Task<byte[]> GetBytesAsync(string path, int timeoutMs = 15000)
        {
            if (ConnectionConfig.Instance.RelayEnabled)
                throw new System.Exception("中转模式暂不支持图片下载，请切换为直连模式");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ResolveUrl(path));
            request.Method = "GET";
            request.Timeout = timeoutMs;
            request.Accept = "*/*";
            request.Proxy = null;
            request.UserAgent = "POS-Client";
            request.KeepAlive = false;

            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            string signPath = path;
            int qIdx = signPath.IndexOf('?');
            if (qIdx >= 0) signPath = signPath.Substring(0, qIdx);
            // Same signing format as SendOnceAsync, with an empty payload because no body is sent.
            string signContent = "GET\n" + signPath + "\n" + timestamp + "\n";
            string sign = ComputeHmacSha256(signContent, SHARED_SECRET);

            request.Headers["X-Internal-Auth"] = sign;
            request.Headers["X-Timestamp"] = timestamp;
            if (!string.IsNullOrEmpty(CurrentSession.SessionId))
                request.Headers["X-Session-Token"] = CurrentSession.SessionId;
            if (CurrentSession.UserId > 0)
                request.Headers["X-User-Id"] = CurrentSession.UserId.ToString();

            // No retry or ex.Data handling here. Any non-empty error body becomes the message,
            // with JSON "error"/"message" taken when the body parses.
            // HttpWebRequest.Timeout does not cover the async calls, so this timer aborts the
            // request.
            using (new Timer(_ => {
                try { request.Abort(); } catch { }
            }, null, timeoutMs, Timeout.Infinite))
            try
            {
                using (WebResponse response = await request.GetResponseAsync())
                using (Stream respStream = response.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    await respStream.CopyToAsync(ms);
                    return ms.ToArray();
                }
            }
            catch (WebException ex)
            {
                string errmsg = "";
                if (ex.Response != null)
                {
                    try
                    {
                        using (var stream = ex.Response.GetResponseStream())
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                            errmsg = reader.ReadToEnd();
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(errmsg))
                {
                    try
                    {
                        var obj = JObject.Parse(errmsg);
                        // The Exception thrown here is not a JsonException, so it passes through
                        // the catch below. Only a parse failure falls back to the raw body text.
                        throw new System.Exception(obj.Value<string>("error") ?? obj.Value<string>("message") ?? errmsg, ex);
                    }
                    catch (JsonException) { throw new System.Exception(errmsg, ex); }
                }

                // Reached only when the error response had no body.
                if (ex.Status == WebExceptionStatus.ConnectFailure)
                    throw new System.Exception("无法连接服务器，请检查服务端是否启动");
                else
                    throw new System.Exception($"网络请求失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the HMAC-SHA256 of the UTF-8 content as 64 lowercase hex characters.
        /// BitConverter yields "AB-CD-...", and the dashes are removed.
        /// </summary>
        private static string ComputeHmacSha256(string content, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(content));
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
    }

    /// <summary>
    /// 服务端确认会话已失效 (响应体携带 sessionExpired=true)。
    /// </summary>
    public class SessionExpiredException : System.Exception
    {
        /// <summary>
        /// Thrown only by SendAsync, after SessionExpired is raised, with the original WebException
        /// as the inner exception.
        /// </summary>
        public SessionExpiredException(string message, System.Exception inner) : base(message, inner) { }
    }
}
