/*
 * Keeps a client-side cache of search and dropdown settings: one global setting plus per-document
 * overrides. SyncFromServerAsync fetches the JSON and hands it to Apply, which replaces Global and
 * rebuilds Overrides through ParseOne, clamping numbers and dropping unknown keys. Get and
 * GetOverride read that cache, and QuerySuffix turns the effective setting into search query
 * parameters. BindPath, ColumnWidth and IsNumericColumn map display column keys to dropdown grid
 * bindings, widths and alignment. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 搜索/下拉的全局默认设置与各单据的覆盖项（服务端 search-settings 同构的客户端模型）。
    /// 取不到时退化为内置默认值。
    /// </summary>
    public static class SearchSettings
    {
        /// <summary>搜索字段可选项（key 与服务端一致）。</summary>
        public static readonly string[] AllFieldKeys = new[] { "name", "mnemonic", "barcode", "productCode", "selfCode", "spec" };

        /// <summary>下拉列：显示列可选项（key 与服务端一致）。</summary>
        public static readonly string[] AllDisplayKeys = new[]
        {
            "productCode", "barcode", "name", "mnemonicCode", "spec", "unit",
            "stock", "price", "lastPurchasePrice", "wholesalePrice", "categoryName", "heat",
        };

        /// <summary>内置默认：下拉列显示列。</summary>
        public static readonly string[] DefaultDisplayKeys = new[] { "productCode", "barcode", "name", "mnemonicCode" };

        /// <summary>搜索字段 key → 中文标题。</summary>
        public static readonly Dictionary<string, string> FieldLabels = new Dictionary<string, string>
        {
            { "name", "商品名称" },
            { "mnemonic", "助记码" },
            { "barcode", "条码" },
            { "productCode", "商品编码" },
            { "selfCode", "自编码" },
            { "spec", "规格" },
        };

        /// <summary>列 key → 下拉列中文标题。</summary>
        public static readonly Dictionary<string, string> DisplayLabels = new Dictionary<string, string>
        {
            { "productCode", "商品编码" },
            { "barcode", "条码" },
            { "name", "商品名称" },
            { "mnemonicCode", "助记码" },
            { "spec", "规格" },
            { "unit", "单位" },
            { "stock", "库存" },
            { "price", "售价" },
            { "lastPurchasePrice", "最近进价" },
            { "wholesalePrice", "批发价" },
            { "categoryName", "分类" },
            { "heat", "热度" },
        };

        /// <summary>
        /// Starts as a default-constructed setting so Get has something to return before any sync;
        /// Apply never sets it to null.
        /// </summary>
        public static SearchSetting Global { get; private set; } = new SearchSetting();
        /// <summary>
        /// Keys ignore case, so "Sale" and "sale" reach the same override; Apply clears and refills
        /// this dictionary in place.
        /// </summary>
        public static Dictionary<string, SearchSetting> Overrides { get; } = new Dictionary<string, SearchSetting>(StringComparer.OrdinalIgnoreCase);

        /// <summary>下拉字号档位（10~20）。</summary>
        public static readonly double[] FontSizeChoices = new[] { 10d, 11d, 12d, 13d, 14d, 15d, 16d, 18d, 20d };

        /// <summary>拉取 /api/search-settings 并解析缓存；网络失败则保留已有缓存。</summary>
        public static async Task SyncFromServerAsync()
        {
            // Any exception, from the request or from Apply, is swallowed, so Global and Overrides
            // stay as they were.
            try
            {
                Apply(await ApiHelper.GetAsync("/api/search-settings", 10000));
            }
            catch
            {
            }
        }

        /// <summary>解析 search-settings 原始 JSON 并写入静态缓存。</summary>
        public static void Apply(string json)
        {
            // Empty, unparsable or unsuccessful responses return here, before anything is cleared.
            if (string.IsNullOrWhiteSpace(json)) return;
            JObject root;
            try { root = JObject.Parse(json); } catch { return; }
            // Only a literal true passes; a missing or false "success" keeps the current cache.
            if (root["success"]?.Value<bool>() != true) return;
            // The payload is read from "data" when that is an object, otherwise from the root
            // itself.
            JObject data = root["data"] as JObject ?? root;

            // A missing or non-object "global" resets Global to a fresh default instead of keeping
            // the previous one.
            Global = ParseOne(data["global"] as JObject) ?? new SearchSetting();

            // Clearing first means a document left out of the new payload falls back to Global.
            Overrides.Clear();
            JObject ov = data["overrides"] as JObject;
            if (ov != null)
            {
                foreach (JProperty p in ov.Properties())
                {
                    // Entries with blank names or non-object values are skipped; ParseOne returns
                    // null only for a null object.
                    if (string.IsNullOrWhiteSpace(p.Name) || p.Value.Type != JTokenType.Object) continue;
                    SearchSetting one = ParseOne(p.Value as JObject);
                    if (one != null) Overrides[p.Name] = one;
                }
            }
        }

        /// <summary>
        /// Missing or invalid values fall back to defaults, and out-of-range values are clamped
        /// rather than rejected.
        /// </summary>
        private static SearchSetting ParseOne(JObject o)
        {
            if (o == null) return null;
            // pageSize is clamped to 5..200 with 15 when absent, so 500 becomes 200 and 2 becomes
            // 5; any mode other than "exact" becomes "fuzzy".
            SearchSetting s = new SearchSetting
            {
                PageSize = Math.Max(5, Math.Min(200, o.Value<int?>("pageSize") ?? 15)),
                Mode = o.Value<string>("mode") == "exact" ? "exact" : "fuzzy",
            };
            string sd = o.Value<string>("side") ?? "both";
            // Anything other than "left" or "right" normalizes to "both".
            s.Side = sd == "left" ? "left" : (sd == "right" ? "right" : "both");

            JArray fields = o["fields"] as JArray;
            // Unknown keys are dropped but duplicates are kept; if nothing valid remains, the
            // setting keeps its constructor default for Fields.
            List<string> fk = fields?.Select(x => x?.ToString()).Where(k => k != null && AllFieldKeys.Contains(k)).ToList();
            if (fk != null && fk.Count > 0) s.Fields = fk;

            JArray displays = o["displayFields"] as JArray;
            // Same filtering as for Fields, plus Distinct, so a repeated column appears once.
            List<string> dk = displays?.Select(x => x?.ToString()).Where(k => k != null && AllDisplayKeys.Contains(k)).Distinct().ToList();
            if (dk != null && dk.Count > 0) s.DisplayFields = dk;

            // Clamped to 10..20 with 13 when absent, so 25 becomes 20; values between the
            // FontSizeChoices steps, such as 17, are kept as they are.
            s.DropdownFontSize = Math.Max(10, Math.Min(20, o.Value<double?>("dropdownFontSize") ?? 13));
            return s;
        }

        /// <summary>取某单据的生效设置（无覆盖返回全局）。</summary>
        public static SearchSetting Get(string docKey)
        {
            SearchSetting o;
            // A null or empty key, or a key with no override, yields Global.
            return (!string.IsNullOrEmpty(docKey) && Overrides.TryGetValue(docKey, out o)) ? o : Global;
        }

        /// <summary>取某单据的显式覆盖，没有则返回 null（区分「跟随全局」与「自定义」）。</summary>
        public static SearchSetting GetOverride(string docKey)
        {
            SearchSetting o;
            // A null result means the document follows the global setting.
            return (!string.IsNullOrEmpty(docKey) && Overrides.TryGetValue(docKey, out o)) ? o : null;
        }

        /// <summary>按某单据的生效设置拼出搜索请求的查询参数。</summary>
        public static string QuerySuffix(string docKey)
        {
            SearchSetting s = Get(docKey);
            // The field list is joined and escaped as one value, so name and barcode with fuzzy,
            // both and 15 give "fields=name%2Cbarcode&mode=fuzzy&side=both&pageSize=15".
            return "fields=" + Uri.EscapeDataString(string.Join(",", s.Fields))
                + "&mode=" + s.Mode
                + "&side=" + s.Side
                + "&pageSize=" + s.PageSize.ToString();
        }

        /// <summary>
        /// 把列 key 转成下拉 DataGrid 数据列的 Binding 路径；未知 key 退化为 Name。
        /// </summary>
        public static string BindPath(string key)
        {
            // Product code and the numeric columns bind to their display-formatted properties;
            // unknown keys, including null, bind to Name.
            switch (key)
            {
                case "productCode": return "CodeDisplay";
                case "barcode": return "Barcode";
                case "name": return "Name";
                case "mnemonicCode": return "MnemonicCode";
                case "spec": return "Spec";
                case "unit": return "Unit";
                case "stock": return "StockDisplay";
                case "price": return "PriceDisplay";
                case "lastPurchasePrice": return "LastPurchasePriceDisplay";
                case "wholesalePrice": return "WholesalePriceDisplay";
                case "categoryName": return "CategoryName";
                case "heat": return "HeatText";
                default: return "Name";
            }
        }

        /// <summary>
        /// 为列 key 给默认列宽。未知 key 退化为 80。
        /// </summary>
        public static double ColumnWidth(string key)
        {
            // Widths are in the grid's units; name gets the widest column, and any unknown key
            // gets 80.
            switch (key)
            {
                case "productCode": return 70;
                case "barcode": return 95;
                case "name": return 150;
                case "mnemonicCode": return 70;
                case "spec": return 80;
                case "unit": return 50;
                case "stock": return 60;
                case "price": return 60;
                case "lastPurchasePrice": return 70;
                case "wholesalePrice": return 65;
                case "categoryName": return 80;
                case "heat": return 70;
                default: return 80;
            }
        }

        /// <summary>是否数字列（右对齐）。</summary>
        public static bool IsNumericColumn(string key)
        {
            // Only the stock and three price columns count as numeric; heat is not right-aligned.
            return key == "stock" || key == "price" || key == "lastPurchasePrice" || key == "wholesalePrice";
        }

    }
}
