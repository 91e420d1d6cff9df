/*
 * Tracks whether the configured website is reachable by checking it right away and then every 10
 * seconds on thread-pool threads. Each check tries an HTTP GET first and, if that throws, a DNS
 * lookup of the site's host. IsOnline is updated after every check, but OnStateChanged fires only
 * when the value changes. The constructor sets the static Instance and starts the timer, and Stop
 * disposes it.
 */
using System;
using System.Net;
using System.Threading;
using TalraNix.Shared.Config;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 互联网连通监听器（每 10 秒检查一次）
    /// 检测互联网连通并触发事件
    /// </summary>
    public class InternetMonitor
    {
        /// <summary>
        /// Set by the constructor, so the most recently created monitor is the one exposed here.
        /// </summary>
        public static InternetMonitor Instance { get; private set; }

        private Timer _timer;
        /// <summary>
        /// Written by thread-pool checks and read by other threads through IsOnline.
        /// </summary>
        private volatile bool _isOnline;
        private const int CheckInterval = 10000; // 10秒检查一次
        /// <summary>
        /// Used both as the HTTP request timeout and as the wait limit for the DNS fallback.
        /// </summary>
        private const int Timeout = 3000; // 超时时间 3 秒

        // 公开是否在线状态
        public bool IsOnline { get { return _isOnline; } }
        // 状态变化事件
        public event Action<bool> OnStateChanged;

        // 检查网址：OEM 配置的官网根地址
        private string CheckUrl { get { return OemConfig.Instance.Website; } }

        private readonly object _lock = new object();

        /// <summary>
        /// Starts in the offline state until the first check finishes.
        /// </summary>
        public InternetMonitor()
        {
            Instance = this;
            // 立即检查一次
            CheckAsync();
            // 启动定时检查
            _timer = new Timer(CheckCallback, null, CheckInterval, CheckInterval);
        }

        /// <summary>
        /// Timer callbacks run on thread-pool threads and each one queues another check.
        /// </summary>
        private void CheckCallback(object state)
        {
            CheckAsync();
        }

        private void CheckAsync()
        {
            // With no website configured, the monitor reports offline at once without a network
            // call and without raising the event.
            if (string.IsNullOrEmpty(CheckUrl))
            {
                lock (_lock) { _isOnline = false; }
                return;
            }

            // 异步执行网络检查
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                bool oldState = _isOnline;
                bool newState = false;

                try
                {
                    // 方法1：尝试建立HTTP连接
                    var request = (HttpWebRequest)WebRequest.Create(CheckUrl);
                    request.Method = "GET";
                    request.Timeout = Timeout;
                    request.AllowAutoRedirect = true;
                    // With no proxy, the check measures a direct connection only.
                    request.Proxy = null; // 不使用代理
                    request.UserAgent = "POS-Client";
                    request.KeepAlive = false; // 不保持连接
                    // GetResponse throws WebException for 4xx and 5xx responses, and those cases
                    // go to the DNS fallback below.
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // 状态码 2xx/3xx 视为网络通
                        newState = (int)response.StatusCode >= 200 && (int)response.StatusCode < 400;
                    }
                }
                catch
                {
                    // 方法2：备用检测 - DNS解析
                    try
                    {
                        string hostname = "";
                        Uri uri;
                        if (Uri.TryCreate(CheckUrl, UriKind.Absolute, out uri))
                            hostname = uri.Host;

                        // Waits up to 3 seconds. If the host resolves to any address, the monitor
                        // counts as online even though the HTTP request failed. A timeout leaves
                        // it offline.
                        var dnsResult = Dns.BeginGetHostAddresses(hostname, null, null);
                        if (dnsResult.AsyncWaitHandle.WaitOne(Timeout))
                        {
                            var addresses = Dns.EndGetHostAddresses(dnsResult);
                            newState = addresses != null && addresses.Length > 0;
                        }
                    }
                    catch { }
                }

                // The event is raised on the thread-pool thread, so UI handlers must switch
                // threads themselves. Exceptions thrown by handlers are swallowed.
                if (oldState != newState)
                {
                    lock (_lock)
                    {
                        _isOnline = newState;
                    }
                    // 触发事件
                    try { OnStateChanged?.Invoke(newState); } catch { }
                }
                else
                {
                    lock (_lock)
                    {
                        _isOnline = newState;
                    }
                }
            });
        }

        /// <summary>停止监听</summary>
        public void Stop()
        {
            // Only stops future timer ticks. A check already queued can still finish and raise the
            // event.
            _timer?.Dispose();
            _timer = null;
        }
    }
}
