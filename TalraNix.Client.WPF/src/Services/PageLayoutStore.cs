/*
 * Keeps an in-memory, case-insensitive map from layout key to a JSON entry holding display, export
 * and print field-name arrays, and mirrors it to a JSON file beside the executable. LoadCache
 * fills the map from that file and SyncAsync replaces it from the server, both through Apply,
 * which clears the map before copying in the "layouts" object. SyncAsync also rewrites the file
 * and sets Synced. SaveAsync stores one entry locally, rewrites the file, then posts it, so the
 * local copy keeps the change even when the post fails. All map access goes through the Gate lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 页面字段布局 (PageFieldLayout) 的本地镜像。
    ///
    /// 从服务端拉取后覆盖本地并写入缓存文件；
    /// 保存时先更新本地缓存，再提交到服务端。
    /// </summary>
    public static class PageLayoutStore
    {
        /// <summary>
        /// Keys match ignoring case, so "Sales" and "sales" address one entry; values are the
        /// parsed JObjects themselves, and Get hands them out without copying.
        /// </summary>
        private static readonly Dictionary<string, JObject> Map =
            new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        private static readonly object Gate = new object();

        /// <summary>本次进程是否成功从服务器同步过。</summary>
        public static bool Synced { get; private set; }

        /// <summary>
        /// The file holds the same {"layouts": {...}} shape that SyncAsync and SaveCache write and
        /// that Apply reads.
        /// </summary>
        private static string CachePath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "page_layouts_cache.json");

        /// <summary>
        /// 按 key 取布局条目（display/export/print 3 个数组），没有就返回 null。
        /// </summary>
        public static JObject Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (Gate) return Map.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>按 key + group 取字段顺序；group 不存在返回 null。</summary>
        public static List<string> GetGroup(string key, string group)
        {
            var entry = Get(key);
            if (entry == null) return null;
            // A missing group or one that is not an array yields null, not an empty list; inside
            // the array null and empty tokens are dropped, so ["a", null, ""] gives ["a"].
            if (!(entry[group] is JArray arr)) return null;
            return arr.Select(t => t == null ? "" : t.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>加载本地缓存（没有就什么也不做）。</summary>
        public static void LoadCache()
        {
            try
            {
                if (!File.Exists(CachePath)) return;
                string text = File.ReadAllText(CachePath, Encoding.UTF8);
                var data = JObject.Parse(text);
                // Apply clears the map first, so a cache file without a "layouts" object leaves
                // the map empty; read or parse errors are ignored and leave the map unchanged.
                Apply(data);
            }
            catch { }
        }

        /// <summary>从服务端拉取并缓存。失败时保留旧的本地数据。</summary>
        public static async Task SyncAsync()
        {
            try
            {
                string raw = await ApiHelper.GetAsync("/api/page-layout", 8000);
                if (string.IsNullOrEmpty(raw)) return;
                var obj = JObject.Parse(raw);
                // A missing or false "success" is treated like a failed call: the map, the file
                // and Synced stay as they were.
                if (!(obj.Value<bool?>("success") ?? false)) return;
                var data = obj["data"] as JObject;
                if (data == null) return;
                Apply(data);
                Synced = true;
                // The server's data object is written as-is, so the file keeps the shape Apply
                // expects; a failed write is ignored after the map has already been replaced.
                try { File.WriteAllText(CachePath, data.ToString(Formatting.None), new UTF8Encoding(false)); }
                catch { }
            }
            catch { }
        }

        /// <summary>更新本地缓存，并保存单条布局到服务端。</summary>
        public static async Task<bool> SaveAsync(string key, List<string> display, List<string> export, List<string> print)
        {
            if (string.IsNullOrEmpty(key)) return false;
            var entry = new JObject
            {
                ["display"] = new JArray(display ?? new List<string>()),
                ["export"]  = new JArray(export  ?? new List<string>()),
                ["print"]   = new JArray(print   ?? new List<string>()),
            };
            // The map and file change before the request, so a failed post returns false but the
            // new layout still shows in this process and after LoadCache, until a SyncAsync
            // replaces it.
            lock (Gate) Map[key] = entry;
            SaveCache();
            try
            {
                var body = new JObject
                {
                    ["key"] = key,
                };
                body["display"] = entry["display"];
                body["export"]  = entry["export"];
                body["print"]   = entry["print"];
                string resp = await ApiHelper.PostAsync("/api/page-layout", body.ToString(Formatting.None));
                if (string.IsNullOrEmpty(resp)) return false;
                var j = JObject.Parse(resp);
                return j.Value<bool?>("success") ?? false;
            }
            catch { return false; }
        }

        // ───────────────────── 内部 ─────────────────────

        private static void Apply(JObject data)
        {
            if (data == null) return;
            var layouts = data["layouts"] as JObject;
            lock (Gate)
            {
                Map.Clear();
                if (layouts == null) return;
                foreach (var prop in layouts.Properties())
                {
                    if (prop.Value is JObject jo) Map[prop.Name] = jo;
                }
            }
        }

        private static void SaveCache()
        {
            try
            {
                var outer = new JObject();
                JObject layouts = new JObject();
                lock (Gate)
                {
                    // Entries are deep-cloned under the lock and the file is written after
                    // releasing it, so disk I/O never holds Gate.
                    foreach (var kv in Map) layouts[kv.Key] = kv.Value.DeepClone();
                }
                outer["layouts"] = layouts;
                File.WriteAllText(CachePath, outer.ToString(Formatting.None), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
