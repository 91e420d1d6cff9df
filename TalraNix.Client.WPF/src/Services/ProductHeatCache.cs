/*
 * Ranks products by a server-supplied row count over a trailing number of days and maps that count
 * to a heat level, label and hex colour. EnsureAsync fetches /api/product-heat, builds id-keyed
 * and name-keyed maps off the lock, swaps them in under _lock and then raises Changed. Lookups
 * read those maps under the same lock and fall back to a shared zero entry. The level thresholds
 * are the constants on ProductHeatCache.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    public static class ProductHeatLevel
    {
        public const string Hot = "hot";
        public const string Warm = "warm";
        public const string Normal = "normal";
        public const string Low = "low";
        public const string None = "none";

        /// <summary>
        /// Thresholds are checked from highest down: 20 or more is hot, 8 to 19 warm, 3 to 7
        /// normal, 1 to 2 low, and 0 or negative none; for example 5 rows gives normal.
        /// </summary>
        public static string LevelOf(int rows)
        {
            if (rows >= ProductHeatCache.HotMin) return Hot;
            if (rows >= ProductHeatCache.WarmMin) return Warm;
            if (rows >= ProductHeatCache.NormalMin) return Normal;
            if (rows >= ProductHeatCache.LowMin) return Low;
            return None;
        }

        /// <summary>
        /// Any string other than the four named levels, including none, gets the no-heat label.
        /// </summary>
        public static string TextOf(string level)
        {
            switch (level)
            {
                case Hot: return "最热";
                case Warm: return "较热";
                case Normal: return "一般";
                case Low: return "较低";
                default: return "无热度";
            }
        }

        /// <summary>
        /// As with TextOf, none and unrecognised levels share the default colour.
        /// </summary>
        public static string HexOf(string level)
        {
            switch (level)
            {
                case Hot:    return "#DC322F";
                case Warm:   return "#CB4B16";
                case Normal: return "#B58900";
                case Low:    return "#268BD2";
                default:     return "#A8A29E";
            }
        }
    }

    public class ProductHeatInfo
    {
        public int ProductId { get; set; }
        public int Rows { get; set; }
        public double Sales { get; set; }
        /// <summary>
        /// Derived from Rows on each read, so a zero-row entry reports none.
        /// </summary>
        public string Level { get { return ProductHeatLevel.LevelOf(Rows); } }
    }

    public static class ProductHeatCache
    {
        public const int DefaultDays = 30;
        public static int MaxAgeMinutes { get; set; } = 30;
        public const int HotMin = 20;
        public const int WarmMin = 8;
        public const int NormalMin = 3;
        public const int LowMin = 1;

        private static readonly object _lock = new object();
        private static readonly Dictionary<int, ProductHeatInfo> _map = new Dictionary<int, ProductHeatInfo>();
        private static readonly Dictionary<string, int> _nameMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static DateTime _loadedUtc = DateTime.MinValue;
        private static bool _loading;
        /// <summary>
        /// Returned for unknown or non-positive ids; its Rows is 0, so its Level is none.
        /// </summary>
        private static ProductHeatInfo _unknown = new ProductHeatInfo();

        public static event Action Changed;

        public static bool IsLoaded
        {
            get
            {
                lock (_lock) return _map.Count > 0;
            }
        }

        public static async System.Threading.Tasks.Task EnsureAsync(int days = DefaultDays, bool force = false)
        {
            int age;
            lock (_lock)
            {
                age = (int)(DateTime.UtcNow - _loadedUtc).TotalMinutes;
                // Skips the fetch when not forced and data younger than MaxAgeMinutes exists; a
                // second caller during a load returns at once without waiting for it.
                if (!force && _map.Count > 0 && age < MaxAgeMinutes) return;
                if (_loading) return;
                _loading = true;
            }

            try
            {
                // A days value of 0 or less is sent as DefaultDays.
                string json = await ApiHelper.GetAsync("/api/product-heat?days=" + (days > 0 ? days : DefaultDays), 10000);
                JObject jo = JObject.Parse(json);
                // Early returns here still run finally but leave _loadedUtc and the maps
                // untouched, so a later call retries.
                if (!(jo.Value<bool?>("success") ?? false)) return;
                JArray arr = jo["data"] as JArray;
                if (arr == null) return;

                var temp = new Dictionary<int, ProductHeatInfo>();
                var tempByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in arr)
                {
                    int pid = ApiHelper.SafeGetInt(item, "productId");
                    if (pid <= 0) continue;
                    int rows = item.Value<int?>("rows") ?? 0;
                    temp[pid] = new ProductHeatInfo
                    {
                        ProductId = pid,
                        Rows = rows,
                        Sales = item.Value<double?>("sales") ?? 0.0,
                    };
                    string nm = (item.Value<string>("name") ?? "").Trim();
                    // Names are trimmed and matched ignoring case; when two products share a name,
                    // the later one's rows win.
                    if (nm.Length > 0) tempByName[nm] = rows;
                }

                lock (_lock)
                {
                    // An empty data array clears both maps, after which IsLoaded is false and
                    // every EnsureAsync call fetches again.
                    _map.Clear();
                    foreach (var kv in temp) _map[kv.Key] = kv.Value;
                    _nameMap.Clear();
                    foreach (var kv in tempByName) _nameMap[kv.Key] = kv.Value;
                    _loadedUtc = DateTime.UtcNow;
                }
                // Raised outside the lock after the swap; handler exceptions are swallowed.
                try { Changed?.Invoke(); } catch { }
            }
            catch
            {
                // 静默降级: 加载失败时保留已有的热度数据
            }
            finally
            {
                lock (_lock) _loading = false;
            }
        }

        public static ProductHeatInfo Get(int productId)
        {
            if (productId <= 0) return _unknown;
            lock (_lock)
            {
                ProductHeatInfo h;
                return _map.TryGetValue(productId, out h) ? h : _unknown;
            }
        }

        public static int RowsOf(int productId) { return Get(productId).Rows; }
        public static double SalesOf(int productId) { return Get(productId).Sales; }
        public static string LevelOf(int productId) { return Get(productId).Level; }

        /// <summary>按商品名称查热度行数 (名称去空格后忽略大小写匹配, 名为空或未命中返回 0)。</summary>
        public static int RowsOfName(string productName)
        {
            string nm = (productName ?? "").Trim();
            if (nm.Length == 0) return 0;
            lock (_lock)
            {
                int rows;
                return _nameMap.TryGetValue(nm, out rows) ? rows : 0;
            }
        }

        /// <summary>按商品名称查热度等级。</summary>
        public static string LevelOfName(string productName)
        {
            return ProductHeatLevel.LevelOf(RowsOfName(productName));
        }
    }
}
