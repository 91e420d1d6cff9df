/*
 * Caches per-code display names and enabled flags from /api/payment-methods for five minutes, with
 * built-in Chinese names for codes the server has not named. RefreshAsync builds fresh
 * dictionaries and swaps both in under the lock, so readers see either the old or the new pair;
 * any failure keeps the previous maps. The three scan-channel codes are grouped:
 * NormalizeScanPayCode folds them to "scan" and IsEnabled judges them as one channel.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 支付方式名称映射 — 从服务器缓存店铺自定义名称
    /// </summary>
    public static class PaymentMethodNames
    {
        private static Dictionary<string, string> _cache = new Dictionary<string, string>();
        private static Dictionary<string, bool> _enabledCache = new Dictionary<string, bool>();
        private static bool _loaded = false;
        private static DateTime _lastRefreshTime = DateTime.MinValue;
        private static readonly TimeSpan _ttl = TimeSpan.FromMinutes(5);
        private static readonly object _lock = new object();

        /// <summary>
        /// GET /api/payment-methods → 缓存 name/status 映射，5 分钟 TTL
        /// </summary>
        public static async System.Threading.Tasks.Task RefreshAsync()
        {
            // Within the TTL after a successful load nothing is fetched; a failed refresh leaves
            // _lastRefreshTime unchanged, so the next call tries again.
            if (_loaded && (DateTime.UtcNow - _lastRefreshTime) < _ttl) return;
            try
            {
                string raw = await ApiHelper.GetAsync("/api/payment-methods", 10000);
                JObject obj = JObject.Parse(raw);
                JArray methods = obj["data"] as JArray ?? new JArray();
                var nameDict = new Dictionary<string, string>();
                var enabledDict = new Dictionary<string, bool>();
                foreach (JToken t in methods)
                {
                    string code = t.Value<string>("code") ?? "";
                    string name = t.Value<string>("name") ?? "";
                    if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(name))
                        nameDict[code] = name;
                    // A code with no name still gets an enabled flag; a missing status counts as
                    // enabled and only 0 disables, so status 2 is enabled.
                    if (!string.IsNullOrEmpty(code))
                        enabledDict[code] = (t.Value<int?>("status") ?? 1) != 0;
                }
                lock (_lock) { _cache = nameDict; _enabledCache = enabledDict; _loaded = true; _lastRefreshTime = DateTime.UtcNow; }
            }
            catch { /* 离线时使用旧缓存或默认值 */ }
        }

        /// <summary>
        /// 将具体的扫码通道码（sxf/yeepay/lakala）统一映射为 "scan"
        /// </summary>
        public static string NormalizeScanPayCode(string code)
        {
            if (code == "sxf" || code == "yeepay" || code == "lakala") return "scan";
            return code;
        }

        /// <summary>
        /// 判断一个值是否为扫码支付通道码（历史遗留值）
        /// </summary>
        public static bool IsScanPayCode(string code)
        {
            return code == "sxf" || code == "yeepay" || code == "lakala";
        }

        /// <summary>
        /// 本地 fallback 映射 — 首次加載前或网络失败时使用
        /// </summary>
        public static string GetName(string code)
        {
            if (string.IsNullOrEmpty(code)) return "其他";
            // Server names take precedence over the built-in switch; lookup is case-sensitive, so
            // "Cash" misses both and falls to "其他".
            lock (_lock) { if (_cache.TryGetValue(code, out string name)) return name; }
            switch (code)
            {
                case "cash": return "现金";
                case "wechat": return "微信";
                case "alipay": return "支付宝";
                case "scan":
                case "yeepay":
                case "lakala":
                case "sxf": return "扫码付款";
                case "balance": return "余额支付";
                case "points": return "积分支付";
                case "special_balance": return "专项余额";
                case "mixed": return "混合支付";
                default: return "其他";
            }
        }

        public static bool IsEnabled(string code)
        {
            if (string.IsNullOrEmpty(code)) return true;
            lock (_lock)
            {
                // The scan codes are judged together: if the server listed any of them, the result
                // is whether at least one is enabled, so yeepay at 0 with sxf and lakala absent
                // gives false; if none were listed, true. The code "scan" itself is looked up as a
                // plain key below.
                if (IsScanPayCode(code))
                {
                    bool anyEnabled = false;
                    string[] scanCodes = { "yeepay", "sxf", "lakala" };
                    foreach (var s in scanCodes)
                    {
                        if (_enabledCache.TryGetValue(s, out bool e) && e) { anyEnabled = true; break; }
                    }
                    bool hasScanKeys = _enabledCache.ContainsKey("yeepay") || _enabledCache.ContainsKey("sxf") || _enabledCache.ContainsKey("lakala");
                    return hasScanKeys ? anyEnabled : true;
                }
                if (_enabledCache.TryGetValue(code, out bool enabled)) return enabled;
            }
            // Unknown codes, empty codes and a cache that never loaded all count as enabled.
            return true;
        }

        public static bool IsLoaded { get { lock (_lock) return _loaded; } }
    }
}
