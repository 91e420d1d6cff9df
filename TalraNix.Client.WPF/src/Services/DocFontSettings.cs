/*
 * Holds per-document detail and header font sizes and the quantity decimal count fetched from the
 * server, and pushes them onto registered WPF elements. HookRow and HookHeader start a throttled
 * RefreshAsync, create one apply action per element, subscribe it to Changed and run it at once.
 * SyncFromServerAsync fetches the JSON, and Apply parses it on the UI thread, replaces Global and
 * Overrides, then raises Changed so every subscribed action re-applies. Get resolves an override
 * before Global. A null result leaves elements untouched and makes FormatQty fall back to 4
 * decimals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>一份单据的字号/进制覆盖。</summary>
    public class DocFontSetting
    {
        public double DetailFontSize { get; set; } = 12;
        public double HeaderFontSize { get; set; } = 12;
        /// <summary>明细数量进制位数 0-4；0 即四舍五入取整显示为 0 位小数。</summary>
        public int QtyDecimals { get; set; } = 4;

        /// <summary>
        /// Returns an independent copy, so editing it does not change a setting held in Global or
        /// Overrides.
        /// </summary>
        public DocFontSetting Clone() => new DocFontSetting { DetailFontSize = DetailFontSize, HeaderFontSize = HeaderFontSize, QtyDecimals = QtyDecimals };
    }

    /// <summary>
    /// 自定义单据明细/表头字号 + 明细数量进制位数 的客户端分发静态类。
    /// 从 <c>/api/doc-font-settings</c> 拉取设置（<see cref="RefreshAsync"/> 按最小间隔节流）；收到数据后广播 Changed，
    /// 已挂接的明细行/表头 套新字号重排。
    /// 优先级：每页个性化(<see cref="Overrides"/>) &gt; 全局(<see cref="Global"/>) &gt; 单据默认。
    /// </summary>
    public static class DocFontSettings
    {
        /// <summary>全局设置（拉取后填充；null = 未拉到/全局未设置 → 沿用单据默认字号与 4 位小数）。</summary>
        public static DocFontSetting Global { get; private set; }

        /// <summary>每单据个性化覆盖（键大小写不敏感；空设置的键不出现于此）。</summary>
        public static Dictionary<string, DocFontSetting> Overrides { get; } = new Dictionary<string, DocFontSetting>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised only at the end of an Apply that parsed a successful response, on the dispatcher
        /// thread when an Application exists.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// True only while RefreshAsync awaits a sync, so a second refresh in that window returns
        /// at once.
        /// </summary>
        private static bool _syncing;
        /// <summary>
        /// Starts at MinValue so the first refresh always passes the interval check. It is set only
        /// after GetAsync returns, so a failed request does not start the interval.
        /// </summary>
        private static DateTime _lastSyncUtc = DateTime.MinValue;

        /// <summary>可选字号（下拉菜单用；与设置弹窗保持一致）。</summary>
        public static readonly double[] FontSizeChoices = { 10, 11, 12, 13, 14, 15, 16, 18, 20 };
        /// <summary>可选数量进制位数（0-4）。</summary>
        public static readonly int[] QtyDecimalChoices = { 0, 1, 2, 3, 4 };

        /// <summary>
        /// Keyed weakly by element, so each element gets one apply action and one pair of
        /// Loaded/Unloaded handlers, however often it is hooked, and the key does not keep the
        /// element alive.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, Action> Hooks = new ConditionalWeakTable<FrameworkElement, Action>();
        /// <summary>
        /// The first Height seen for each row, boxed. Later calls grow from this base, so a smaller
        /// font can bring the row back to its original height instead of keeping the largest height
        /// reached.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, object> RowBaseHeight = new ConditionalWeakTable<FrameworkElement, object>();

        /// <summary>
        /// 从服务器拉一次设置并应用；失败时保持当前设置。
        /// </summary>
        public static async Task SyncFromServerAsync()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/doc-font-settings", 10000);
                // Stamped before Apply, so even an unparseable or unsuccessful response counts as
                // a sync for throttling.
                _lastSyncUtc = DateTime.UtcNow;
                Apply(json);
            }
            catch { /* 离线/后端未升级：保持当前（默认）字号与 4 位小数，不影响单据录入 */ }
        }

        /// <summary>
        /// 节流拉取：正在拉取或距上次成功拉取不足 <paramref name="minIntervalMs"/> 毫秒时直接返回。
        /// </summary>
        public static async Task RefreshAsync(int minIntervalMs = 3000)
        {
            if (_syncing) return;
            // With the default 3000, a sync finished 1200 ms ago makes this return without
            // fetching.
            if ((DateTime.UtcNow - _lastSyncUtc).TotalMilliseconds < minIntervalMs) return;
            _syncing = true;
            try { await SyncFromServerAsync(); }
            catch { /* 静默 —— 下次再拉 */ }
            finally { _syncing = false; }
        }

        public static void Apply(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            var app = Application.Current;
            // Off the UI thread, Apply re-posts itself to the dispatcher and returns, because
            // Changed handlers touch controls. With no Application, it runs on the calling thread.
            if (app != null && !app.Dispatcher.CheckAccess()) { app.Dispatcher.BeginInvoke((Action)(() => Apply(json))); return; }

            JObject root;
            try { root = JObject.Parse(json); } catch { return; }
            // Invalid JSON, or a missing or false "success", leaves every current setting
            // unchanged and raises nothing.
            if (!(root["success"]?.Value<bool>() ?? false)) return;
            var data = root["data"] as JObject ?? root;

            // A missing "global" object clears any earlier Global to null.
            Global = data["global"] is JObject g ? ParseOne(g) : null;

            // Cleared before refilling, so keys dropped on the server disappear. Entries with
            // blank names or non-object values are skipped.
            Overrides.Clear();
            if (data["overrides"] is JObject ov)
                foreach (var prop in ov.Properties())
                    if (!string.IsNullOrWhiteSpace(prop.Name) && prop.Value.Type == JTokenType.Object)
                    {
                        var s = ParseOne(prop.Value as JObject);
                        if (s != null) Overrides[prop.Name] = s;
                    }

            // Hook actions catch their own exceptions. A different handler that throws would stop
            // the handlers after it, and that exception is swallowed here.
            try { Changed?.Invoke(); } catch { }
        }

        /// <summary>JSON 节点 → 设置；null 节点返回 null（该单/全局不生效）。</summary>
        private static DocFontSetting ParseOne(JObject o)
        {
            if (o == null) return null;
            return new DocFontSetting
            {
                DetailFontSize = Math.Max(10, Math.Min(20, o.Value<double?>("detailFontSize") ?? 12)),
                HeaderFontSize = Math.Max(10, Math.Min(20, o.Value<double?>("headerFontSize") ?? 12)),
                QtyDecimals = Math.Max(0, Math.Min(4, o.Value<int?>("qtyDecimals") ?? 4))
            };
        }

        // ----- 访问器 -----
        /// <summary>某单据生效设置（优先级：个性化 &gt; 全局），都无返回 null。</summary>
        public static DocFontSetting Get(string docKey)
        {
            // The Overrides comparer is case-insensitive, so "Sale_Order" finds "sale_order".
            if (!string.IsNullOrEmpty(docKey) && Overrides.TryGetValue(docKey, out var o)) return o;
            return Global;
        }

        /// <summary>该单据是否有<b>专属</b>个性化覆盖（即「自定义模式」）。无专属覆盖的单据用全局设置，不进自定义模式。</summary>
        public static DocFontSetting GetOverride(string docKey)
        {
            if (!string.IsNullOrEmpty(docKey) && Overrides.TryGetValue(docKey, out var o)) return o;
            return null;
        }

        /// <summary>明细数量显示：按设置的进制位数。设置中数量进制为 0 ⇒ 四舍五入显示为整数；其余最多显示指定位数小数。</summary>
        public static string FormatQty(string docKey, double value)
        {
            int d = Get(docKey)?.QtyDecimals ?? 4;
            // Math.Round rounds halves to even here: 2.5 shows "2" and 3.5 shows "4".
            if (d <= 0) return Math.Round(value).ToString("0"); // 设置中「0 位小数」⇒ 四舍五入取整
            // With d = 2 the format is "0.##": 1.256 shows "1.26", 1.5 shows "1.5" and 3 shows
            // "3".
            return value.ToString("0." + new string('#', d));
        }

        // ----- 应用到明细行（登记后可重排）-----
        /// <summary>将 <paramref name="docKey"/> 的明细字号与行高套到 <paramref name="row"/>（也会在 Changed 时重排）。</summary>
        public static void ApplyRow(FrameworkElement row, string docKey)
        {
            var s = Get(docKey);
            if (row == null || s == null) return;
            ApplyFont(row, s.DetailFontSize);
            // 行高随字号自动撑开：取「字号决定的理论高度」和原行高的较大者 —— 字号变大则行变高撑开放内容，不被截断；字号变小则保持原行高不缩。
            double current = row.Height;
            if (RowBaseHeight.TryGetValue(row, out var baseObj)) current = (double)baseObj;
            else RowBaseHeight.Add(row, current); // 首次记录原行高
            // Font size 12 gives 26 and 20 gives 42. A row whose base height is 30 stays 30 at
            // size 12 and becomes 34 at size 16.
            double minH = Math.Round(s.DetailFontSize * 2.0 + 2.0);
            // NaN means the row sizes itself, so such rows, and rows with zero height, keep their
            // height.
            if (!double.IsNaN(current) && current > 0.0) row.Height = Math.Max(current, minH);
        }

        /// <summary>将 <paramref name="docKey"/> 的表头字号套到 <paramref name="header"/>（也会在 Changed 时重排）。</summary>
        public static void ApplyHeader(FrameworkElement header, string docKey)
        {
            var s = Get(docKey);
            if (header == null || s == null) return;
            ApplyFont(header, s.HeaderFontSize);
        }

        /// <summary>登记表头：立即应用一次，Loaded 时重新订阅 Changed，Unloaded 时退订。</summary>
        public static void HookHeader(FrameworkElement host, FrameworkElement header, string docKey)
        {
            if (host == null || header == null) return;
            // Not awaited; the throttle keeps repeated hooks from refetching.
            RefreshAsync(); // 页面打开 ⇒ 触发一次拉设置
            // Later calls for the same host reuse the first action, so the header and docKey they
            // pass are ignored.
            if (!Hooks.TryGetValue(host, out var fn))
            {
                fn = () => { try { ApplyHeader(header, docKey); } catch { } };
                Hooks.Add(host, fn);
                host.Loaded += (s, e) => Subscribe(fn);
                // Unsubscribing stops the static event from keeping an unloaded element and its
                // closure reachable.
                host.Unloaded += (s, e) => Changed -= fn; // 再次 Loaded 会重新订阅
            }
            Subscribe(fn); // 当前这一次立即应用
        }

        /// <summary>登记明细行：立即应用一次，Loaded 时重新订阅 Changed，Unloaded 时退订。</summary>
        public static void HookRow(FrameworkElement row, string docKey)
        {
            if (row == null) return;
            RefreshAsync(); // 页面打开 ⇒ 触发一次拉设置
            if (!Hooks.TryGetValue(row, out var fn))
            {
                fn = () => { try { ApplyRow(row, docKey); } catch { } };
                Hooks.Add(row, fn);
                row.Loaded += (s, e) => Subscribe(fn);
                row.Unloaded += (s, e) => Changed -= fn;
            }
            Subscribe(fn);
        }

        /// <summary>
        /// Removing first keeps repeated Loaded events from stacking duplicate subscriptions. The
        /// action then runs at once.
        /// </summary>
        private static void Subscribe(Action fn) { Changed -= fn; Changed += fn; fn(); }

        private static void ApplyFont(DependencyObject root, double size)
        {
            foreach (var obj in LogicalTreeHelper.GetChildren(root))
            {
                var dep = obj as DependencyObject;
                if (dep == null) continue;
                // The walk follows the logical tree and stops at popups, buttons and each matched
                // text control. Parts that exist only in a control template are not reached.
                if (dep is Popup || dep is Button) continue; // 弹层按各自绑定；按钮保留模板字号
                if (dep is TextBlock tb) tb.FontSize = size;
                else if (dep is TextBox txb) txb.FontSize = size;
                else if (dep is ComboBox cb) cb.FontSize = size;
                else ApplyFont(dep, size); // Label/Grid/自定义控件 → 继续
            }
        }
    }
}
