/*
 * Checks whether the client can reach its server and logs each stage as it goes, so a failure can
 * be pinned to one link in the chain. RunAsync picks the relay path or the direct path from
 * ConnectionConfig. Both paths share one step logger that appends a line and pushes the whole log
 * so far to the caller. Direct mode runs URL parsing, DNS, a raw TCP connect and a version request
 * in that order, each with its own time cap. Relay mode checks the local proxy, then its
 * registration, then sends the version request. Every exit returns a LinkProbeResult whose Detail
 * is the full log text.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>连接探测 —— 把门店和中心的链路拆开查</summary>
    public static class LinkProbe
    {
        public static async Task<LinkProbeResult> RunAsync(Action<string> onStep)
        {
            var log = new StringBuilder();
            // Each call hands onStep the entire accumulated text, not just the new line, so a
            // listener can simply replace what it shows. An exception thrown by the listener is
            // swallowed so it cannot abort the probe.
            void step(string line)
            {
                if (log.Length > 0) log.AppendLine();
                log.Append(line);
                try { onStep?.Invoke(log.ToString()); } catch { }
            }

            // Any exception the probe paths do not turn into a specific failure ends up here. It
            // becomes the generic "未连接" result, with its message added to the log first.
            try
            {
                return ConnectionConfig.Instance.RelayEnabled
                    ? await ProbeRelayAsync(step, log)
                    : await ProbeDirectAsync(step, log);
            }
            catch (Exception ex)
            {
                step("探测中断：" + ex.Message);
                return Fail("未连接", log);
            }
        }

        private static async Task<LinkProbeResult> ProbeDirectAsync(Action<string> step, StringBuilder log)
        {
            var url = (ConnectionConfig.Instance.ServerUrl ?? "").Trim();
            step("直连 " + (string.IsNullOrEmpty(url) ? "（没有填写地址）" : url));

            // Only an absolute URI with a host passes. Text such as "localhost:5000" or an empty
            // setting fails here, before any network work.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                step("失败：地址不是完整的 http 地址。");
                return Fail("未连接，地址不对", log);
            }

            // Without an explicit port, Uri supplies the scheme default, for example 80 for http
            // and 443 for https.
            var port = uri.Port;
            IPAddress ip;
            if (IPAddress.TryParse(uri.Host, out ip))
            {
                step("地址是 IP，不用解析：" + ip);
            }
            else
            {
                step("正在解析域名 " + uri.Host + " …");
                var dnsTask = Dns.GetHostAddressesAsync(uri.Host);
                // The lookup is capped at 2 seconds by racing it against a delay. The lookup
                // itself keeps running, so Observe is attached to absorb any fault it raises
                // later.
                if (await Task.WhenAny(dnsTask, Task.Delay(2000)) != dnsTask)
                {
                    Observe(dnsTask);
                    step("失败：域名 2 秒没有解析出来。本机网络或 DNS 不通。");
                    return Fail("未连接，域名没解析出来", log);
                }
                try
                {
                    var addrs = await dnsTask;
                    // IPv4 addresses are preferred. If none came back, the first address of any
                    // family is used, and an empty answer leaves ip null.
                    ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                         ?? addrs.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    step("失败：域名解析失败。" + ex.Message);
                    return Fail("未连接，域名解析失败", log);
                }
                if (ip == null)
                {
                    step("失败：域名没有给出可用地址。");
                    return Fail("未连接，域名没有地址", log);
                }
                step("域名已解析：" + uri.Host + " → " + ip);
            }

            step("正在连接 " + ip + ":" + port + " …");
            // A plain TCP connect is tried before HTTP. This separates "nothing listening or
            // blocked" from "listening but the API does not answer".
            var tcpFail = await TryTcpAsync(ip, port, 3000);
            if (tcpFail != null)
            {
                step(tcpFail);
                return Fail("未连接，端口没接通", log);
            }
            step("端口 " + port + " 已接通。");

            step("正在请求版本接口，最多等 3 秒 …");
            var sw = Stopwatch.StartNew();
            try
            {
                var body = await ApiHelper.GetOnceAsync("/api/system/version", 3000);
                sw.Stop();
                var v = ReadVersion(body);
                if (string.IsNullOrEmpty(v))
                {
                    step("失败：端口通了，接口有返回，但不是版本数据。");
                    return Fail("未连接，应答不对", log);
                }
                step("成功：服务端 " + v + " 已应答，用时 " + sw.ElapsedMilliseconds + " 毫秒。可以登录。");
                return Ok("已连接，服务端 " + v, v, log);
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Elapsed seconds are floored and raised to at least 1, so 450 ms reports 1 second
                // and 3200 ms reports 3.
                step("失败：端口已经接通，但版本接口 " + Math.Max(1L, sw.ElapsedMilliseconds / 1000) + " 秒没有把数据发回来。"
                     + Short(ex) + " 服务端进程可能还在，接口被堵住了。");
                return Fail("未连接，接口没有应答", log);
            }
        }

        private static async Task<LinkProbeResult> ProbeRelayAsync(Action<string> step, StringBuilder log)
        {
            var cfg = ConnectionConfig.Instance;
            var proxy = RelayProxyService.Instance;
            step("中转连接，商户 " + (string.IsNullOrEmpty(cfg.RelayCustomerId) ? "（没填）" : cfg.RelayCustomerId));

            // The two relay checks run in order, not running and then not registered, and neither
            // does network I/O. Only after both pass is a request sent through the relay.
            if (!proxy.IsRunning)
            {
                step("失败：本机中转代理没启动。");
                return Fail("未连接，中转代理没启动", log);
            }
            if (!proxy.IsRegistered)
            {
                step("失败：还没注册上中转服务器。商户号或到中转的网络不通。");
                return Fail("未连接，中转没注册上", log);
            }
            step("中转已注册。正在向门店要版本，最多等 8 秒 …");

            var sw = Stopwatch.StartNew();
            try
            {
                // The relay gets an 8 second cap instead of 3, because the request has to travel
                // through the relay to the store and back.
                var body = await ApiHelper.GetOnceAsync("/api/system/version", 8000);
                sw.Stop();
                var v = ReadVersion(body);
                if (string.IsNullOrEmpty(v))
                {
                    step("失败：中转有返回，但不是版本数据。");
                    return Fail("未连接，应答不对", log);
                }
                step("成功：经中转拿到服务端 " + v + "，用时 " + sw.ElapsedMilliseconds + " 毫秒。可以登录。");
                return Ok("已连接，服务端 " + v, v, log);
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The error text is matched by keyword to tell "store server not attached to the
                // relay" apart from a timeout or other failure.
                if (ex.Message != null && (ex.Message.Contains("未在线") || ex.Message.Contains("未注册")))
                {
                    step("失败：中转注册上了，门店服务端没挂上中转。" + Short(ex));
                    return Fail("未连接，门店服务端未在线", log);
                }
                step("失败：中转注册上了，但门店 " + Math.Max(1L, sw.ElapsedMilliseconds / 1000) + " 秒没有把版本发回来。"
                     + Short(ex) + " 门店服务端离线，或接口没有应答。");
                return Fail("未连接，门店没有应答", log);
            }
        }

        /// <summary>
        /// Returns null when the connect succeeds in time, otherwise a ready-to-log failure
        /// sentence. The caller treats any non-null value as failure.
        /// </summary>
        private static async Task<string> TryTcpAsync(IPAddress ip, int port, int timeoutMs)
        {
            using var tcp = new TcpClient();
            try
            {
                var connect = tcp.ConnectAsync(ip, port);
                if (await Task.WhenAny(connect, Task.Delay(timeoutMs)) != connect)
                {
                    try { tcp.Close(); } catch { }
                    Observe(connect);
                    // timeoutMs is divided as an integer, so 3000 shows as 3 seconds.
                    return "失败：端口 " + port + " 在 " + (timeoutMs / 1000) + " 秒内没有接通。服务端没开，或网络、防火墙拦住了。";
                }
                await connect;
                return null;
            }
            catch (SocketException ex)
            {
                // A SocketException from the connect, typically a refusal, is reported with its
                // error code.
                return "失败：端口 " + port + " 拒绝连接（" + ex.SocketErrorCode + "）。这个端口上没有服务在听。";
            }
            catch (Exception ex)
            {
                return "失败：连接端口 " + port + " 时出错。" + ex.Message;
            }
            finally
            {
                try { tcp.Close(); } catch { }
            }
        }

        /// <summary>
        /// Returns the version string, or "" in three cases: the body is not a JSON object, success
        /// is explicitly false, or version is missing. A body with no success field still counts if
        /// it has a version.
        /// </summary>
        private static string ReadVersion(string body)
        {
            try
            {
                var jo = JObject.Parse(body ?? "");
                if (jo.Value<bool?>("success") == false) return "";
                return jo.Value<string>("version") ?? "";
            }
            catch { return ""; }
        }

        private static string Short(Exception ex)
        {
            // Keeps log lines short. A null or empty message adds nothing, and a longer one is cut
            // to 80 characters and wrapped in full-width parentheses.
            var m = ex?.Message ?? "";
            if (string.IsNullOrEmpty(m)) return "";
            if (m.Length > 80) m = m.Substring(0, 80);
            return "（" + m + "）";
        }

        /// <summary>读掉超时任务的异常，免得它事后爆出来</summary>
        private static void Observe(Task task)
        {
            if (task == null) return;
            // Only faulted tasks get the continuation, and the exception is read and discarded
            // there. A null task is ignored.
            task.ContinueWith(t => { var _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Ok and Fail both copy the log at that moment into Detail, so the result carries every
        /// step reported so far.
        /// </summary>
        private static LinkProbeResult Ok(string headline, string version, StringBuilder log)
            => new LinkProbeResult { Ok = true, Headline = headline, Version = version, Detail = log.ToString() };

        private static LinkProbeResult Fail(string headline, StringBuilder log)
            => new LinkProbeResult { Ok = false, Headline = headline, Detail = log.ToString() };
    }
}
