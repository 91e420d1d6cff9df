/*
 * Builds receipt layout settings as a flat JObject whose values are all strings, and turns sale,
 * member-recharge and points-mall verification data into fixed-width text lines. Two field tables
 * set the known keys and their defaults. ResolveSale layers four sources in order, each overriding
 * the last: those defaults, a legacy receipt_config.json file, flat receipt_* keys on the
 * peripheral object, and a JSON blob stored under SaleConfigKey. ResolveRecharge takes six shared
 * keys from the resolved sale settings before applying its own blob. The Build*Lines methods read
 * toggles through Show and Str and lay out text with display-width helpers, in which any non-ASCII
 * character takes two columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>小票排版配置统一读取（与总部「收银外设」下发字段一致）。</summary>
    public static class ReceiptSettings
    {
        /// <summary>
        /// Name of the peripheral property whose string value is itself a JSON object; ResolveSale
        /// parses it and merges it over every other sale source.
        /// </summary>
        public const string SaleConfigKey = "receipt_format_config";
        /// <summary>
        /// Recharge counterpart of SaleConfigKey; ResolveRecharge merges this blob last, so it
        /// overrides the values the recharge receipt inherits from the sale settings.
        /// </summary>
        public const string RechargeConfigKey = "recharge_receipt_config";

        /// <summary>
        /// Sale field table. Its Key values are the only keys BuildDefaults writes and the only
        /// keys MergeInto accepts, and each Default becomes the starting string value. Toggle
        /// defaults are "1" or "0" because Show treats only "1" and "true" as on. Label, Group, Tip
        /// and ToggleKey are carried on each entry, but nothing in this class reads them.
        /// </summary>
        private static readonly ReceiptFieldDef[] _saleFields = new[]
        {
            new ReceiptFieldDef { Key = "paper_width", Label = "纸宽", Group = "纸张与份数", Kind = ReceiptFieldKind.Paper, Default = "80" },
            new ReceiptFieldDef { Key = "print_copies", Label = "打印份数", Group = "纸张与份数", Kind = ReceiptFieldKind.Number, Default = "1" },
            new ReceiptFieldDef { Key = "show_shop_name", Label = "店铺名称", Group = "票头", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "shop_name", Label = "店铺名称内容", Group = "票头", Kind = ReceiptFieldKind.Text, Default = "", ToggleKey = "show_shop_name", Tip = "留空时打印当前门店名称" },
            new ReceiptFieldDef { Key = "show_sub_title", Label = "副标题", Group = "票头", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "sub_title", Label = "副标题内容", Group = "票头", Kind = ReceiptFieldKind.Text, Default = "", ToggleKey = "show_sub_title" },
            new ReceiptFieldDef { Key = "show_title", Label = "小票标题", Group = "票头", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "title", Label = "小票标题内容", Group = "票头", Kind = ReceiptFieldKind.Text, Default = "销售小票", ToggleKey = "show_title", Tip = "退货单自动打印「退货小票」" },

            new ReceiptFieldDef { Key = "show_order_no", Label = "单号", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_time", Label = "时间", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_store", Label = "门店", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_cashier", Label = "收银员", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_salesperson", Label = "导购", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_member", Label = "会员", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_member_code", Label = "会员卡号", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_member_phone", Label = "会员手机号", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_discount_rate", Label = "整单折扣率", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_order_type", Label = "单据类型（销售/退货）", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_status", Label = "支付状态", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0", Tip = "非「已支付」时才打印" },
            new ReceiptFieldDef { Key = "show_remark", Label = "整单备注", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_transaction_no", Label = "交易号", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_pay_channel", Label = "支付通道", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },

            new ReceiptFieldDef { Key = "col_name", Label = "商品名称", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "col_barcode", Label = "条码", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "col_product_code", Label = "商品编码", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "col_category", Label = "商品类别", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "col_price", Label = "单价", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "col_qty", Label = "数量", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "col_unit", Label = "单位", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "col_subtotal", Label = "小计", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "col_original_price", Label = "原价", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "0", Tip = "改价/折扣时在原价与售价不同时打印" },
            new ReceiptFieldDef { Key = "col_discount", Label = "单品优惠金额", Group = "商品明细", Kind = ReceiptFieldKind.Toggle, Default = "0" },

            new ReceiptFieldDef { Key = "show_subtotal", Label = "合计", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_discount", Label = "优惠（改价+整单优惠）", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_promotion", Label = "促销优惠", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_rounding", Label = "抹零", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_receivable", Label = "应收", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_points_used", Label = "使用积分", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_points_earned", Label = "本单积分", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_member_balance", Label = "会员余额", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_pay_method", Label = "付款方式", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_received", Label = "实收", Group = "现金", Kind = ReceiptFieldKind.Toggle, Default = "1", Tip = "仅现金收款的单子打印" },
            new ReceiptFieldDef { Key = "show_change", Label = "找零", Group = "现金", Kind = ReceiptFieldKind.Toggle, Default = "1", Tip = "仅现金收款的单子打印" },

            new ReceiptFieldDef { Key = "show_footer1", Label = "页脚第一行", Group = "票尾", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "footer1", Label = "页脚第一行内容", Group = "票尾", Kind = ReceiptFieldKind.Text, Default = "谢谢惠顾，欢迎下次光临!", ToggleKey = "show_footer1" },
            new ReceiptFieldDef { Key = "show_footer2", Label = "页脚第二行", Group = "票尾", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "footer2", Label = "页脚第二行内容", Group = "票尾", Kind = ReceiptFieldKind.Text, Default = "", ToggleKey = "show_footer2" },
        };

        /// <summary>
        /// Recharge field table. It repeats paper, copies, header and footer keys under the same
        /// names as the sale table, which lets ResolveRecharge copy those six values across by key.
        /// It has show_doc_no where the sale table has show_order_no, adds member, auditor and
        /// balance toggles, and has no item-column keys.
        /// </summary>
        private static readonly ReceiptFieldDef[] _rechargeFields = new[]
        {
            new ReceiptFieldDef { Key = "paper_width", Label = "纸宽", Group = "纸张与份数", Kind = ReceiptFieldKind.Paper, Default = "80" },
            new ReceiptFieldDef { Key = "print_copies", Label = "打印份数", Group = "纸张与份数", Kind = ReceiptFieldKind.Number, Default = "1" },
            new ReceiptFieldDef { Key = "show_shop_name", Label = "店铺名称", Group = "票头", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "shop_name", Label = "店铺名称内容", Group = "票头", Kind = ReceiptFieldKind.Text, Default = "", ToggleKey = "show_shop_name", Tip = "留空时打印充值门店名称" },
            new ReceiptFieldDef { Key = "show_sub_title", Label = "副标题", Group = "票头", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "sub_title", Label = "副标题内容", Group = "票头", Kind = ReceiptFieldKind.Text, Default = "", ToggleKey = "show_sub_title" },
            new ReceiptFieldDef { Key = "show_title", Label = "小票标题", Group = "票头", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "title", Label = "小票标题内容", Group = "票头", Kind = ReceiptFieldKind.Text, Default = "会员充值小票", ToggleKey = "show_title" },

            new ReceiptFieldDef { Key = "show_doc_no", Label = "单据编号", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_time", Label = "时间", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_store", Label = "门店", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_cashier", Label = "收银员", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_member", Label = "会员", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_member_code", Label = "会员编码", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_member_card", Label = "会员卡号", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_member_phone", Label = "会员手机号", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_category", Label = "会员类别", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_gender", Label = "性别", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_pay_method", Label = "充值方式", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_status", Label = "单据状态", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_remark", Label = "备注", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_auditor", Label = "审核人", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_transaction_no", Label = "交易号（扫码付款）", Group = "单据信息", Kind = ReceiptFieldKind.Toggle, Default = "0" },

            new ReceiptFieldDef { Key = "show_amount", Label = "充值金额", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_gift", Label = "赠送金额", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "show_before_balance", Label = "充值前余额", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "0" },
            new ReceiptFieldDef { Key = "show_after_balance", Label = "充值后余额", Group = "金额", Kind = ReceiptFieldKind.Toggle, Default = "1" },

            new ReceiptFieldDef { Key = "show_footer1", Label = "页脚第一行", Group = "票尾", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "footer1", Label = "页脚第一行内容", Group = "票尾", Kind = ReceiptFieldKind.Text, Default = "谢谢惠顾，欢迎下次光临!", ToggleKey = "show_footer1" },
            new ReceiptFieldDef { Key = "show_footer2", Label = "页脚第二行", Group = "票尾", Kind = ReceiptFieldKind.Toggle, Default = "1" },
            new ReceiptFieldDef { Key = "footer2", Label = "页脚第二行内容", Group = "票尾", Kind = ReceiptFieldKind.Text, Default = "", ToggleKey = "show_footer2" },
        };

        /// <summary>
        /// Both properties hand out the static arrays typed as IList. Add and Remove throw because
        /// an array has a fixed size, but assigning through the indexer would replace an entry in
        /// the table that every later call shares.
        /// </summary>
        public static IList<ReceiptFieldDef> SaleFields => _saleFields;
        public static IList<ReceiptFieldDef> RechargeFields => _rechargeFields;

        /// <summary>
        /// Picks the recharge table when recharge is true and the sale table otherwise;
        /// BuildDefaults and MergeInto depend on this switch.
        /// </summary>
        public static IList<ReceiptFieldDef> Fields(bool recharge) => recharge ? _rechargeFields : _saleFields;

        /// <summary>
        /// Returns a new object on each call, so callers may change the result without touching the
        /// tables. Every field key appears, and in the order of its table.
        /// </summary>
        public static JObject BuildDefaults(bool recharge)
        {
            var o = new JObject();
            foreach (var f in Fields(recharge))
                o[f.Key] = f.Default ?? "";
            return o;
        }

        /// <summary>
        /// Copies override values onto target, but only for keys found in the chosen field table;
        /// unknown keys such as "foo" are ignored. Does nothing if either object is null, which is
        /// what happens when ParseBlob finds no usable blob.
        /// </summary>
        public static void MergeInto(JObject target, JObject overrides, bool recharge)
        {
            if (target == null || overrides == null) return;
            // Ordinal comparison makes key matching case-sensitive, so "Paper_Width" does not
            // replace "paper_width".
            var keys = new HashSet<string>(Fields(recharge).Select(f => f.Key), StringComparer.Ordinal);
            foreach (var prop in overrides.Properties())
            {
                if (!keys.Contains(prop.Name)) continue;
                // An explicit JSON null keeps the value already in target rather than clearing it.
                if (prop.Value == null || prop.Value.Type == JTokenType.Null) continue;
                // Non-string tokens are stored as their ToString text. A number 58 becomes "58",
                // which PaperWidth accepts. A boolean true becomes "True", which Show accepts
                // because its "true" check ignores case.
                target[prop.Name] = prop.Value.Type == JTokenType.String
                    ? prop.Value.Value<string>()
                    : prop.Value.ToString();
            }
        }

        /// <summary>
        /// Reads receipt_config.json from the application base directory. Returns null when the
        /// file is missing, cannot be read, is not valid JSON, or has a root that is not an object,
        /// because JObject.Parse throws on any of these and the catch turns that into null.
        /// </summary>
        private static JObject LegacyLocalConfig()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "receipt_config.json");
                if (!File.Exists(path)) return null;
                // The file is read again on every call; ResolveSale calls this each time it runs,
                // so edits to the file apply to the next resolve.
                return JObject.Parse(File.ReadAllText(path));
            }
            catch { return null; }
        }

        /// <summary>
        /// Maps the legacy file layout onto the sale keys. Only non-empty strings overwrite, so a
        /// blank shop_name in the file leaves the default in place. Toggles outside detail_columns
        /// are not carried over and keep their defaults.
        /// </summary>
        private static void ApplyLegacyReceipt(JObject cfg, JObject legacy)
        {
            if (cfg == null || legacy == null) return;
            // Local helper that keeps the non-empty check in one place for the six top-level keys
            // below, which have the same names in both layouts.
            void Copy(string from, string to)
            {
                var v = legacy.Value<string>(from);
                if (!string.IsNullOrEmpty(v)) cfg[to] = v;
            }
            Copy("shop_name", "shop_name");
            Copy("sub_title", "sub_title");
            Copy("footer1", "footer1");
            Copy("footer2", "footer2");
            Copy("paper_width", "paper_width");
            Copy("print_copies", "print_copies");
            // The legacy item columns sit in a nested object of booleans. Only six columns are
            // mapped; col_product_code, col_category, col_original_price and col_discount always
            // keep their defaults here.
            if (legacy["detail_columns"] is JObject cols)
            {
                var map = new[] { ("name", "col_name"), ("barcode", "col_barcode"), ("price", "col_price"), ("qty", "col_qty"), ("unit", "col_unit"), ("subtotal", "col_subtotal") };
                foreach (var (k, tk) in map)
                {
                    var v = cols.Value<bool?>(k);
                    // A missing column key gives null and is skipped. A present boolean becomes
                    // "1" or "0", the form Show reads.
                    if (v != null) cfg[tk] = v.Value ? "1" : "0";
                }
            }
        }

        /// <summary>
        /// Returns null for blank input, for text that fails to parse, and for valid JSON whose
        /// root is not an object (for example "[1]", where the "as" cast yields null). MergeInto
        /// then treats null as nothing to merge.
        /// </summary>
        private static JObject ParseBlob(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JToken.Parse(json) as JObject; }
            catch { return null; }
        }

        /// <summary>
        /// Copies one string value under a new key, skipping missing or empty values so that an
        /// earlier source is kept.
        /// </summary>
        private static void CopyKey(JObject from, JObject to, string key, string toKey)
        {
            if (from == null || to == null) return;
            var v = from.Value<string>(key);
            if (!string.IsNullOrEmpty(v)) to[toKey] = v;
        }

        /// <summary>
        /// Resolves the sale settings in a fixed order, each step overriding the last: table
        /// defaults, legacy file, flat receipt_* keys on the peripheral object, then the blob under
        /// SaleConfigKey. For example, legacy paper_width "58" and peripheral receipt_paper_width
        /// "80" with no blob gives "80"; if the blob then holds paper_width 58, the result is "58".
        /// </summary>
        public static JObject ResolveSale(JObject peripheral)
        {
            var cfg = BuildDefaults(false);
            // LegacyLocalConfig may return null, in which case ApplyLegacyReceipt returns without
            // changes.
            ApplyLegacyReceipt(cfg, LegacyLocalConfig());
            if (peripheral != null)
            {
                CopyKey(peripheral, cfg, "receipt_shop_name", "shop_name");
                CopyKey(peripheral, cfg, "receipt_sub_title", "sub_title");
                CopyKey(peripheral, cfg, "receipt_footer1", "footer1");
                CopyKey(peripheral, cfg, "receipt_footer2", "footer2");
                CopyKey(peripheral, cfg, "receipt_paper_width", "paper_width");
                CopyKey(peripheral, cfg, "receipt_print_copies", "print_copies");
            }
            // The null-conditional handles a null peripheral. A missing key gives a null string,
            // which ParseBlob turns into null, so only the defaults and the legacy file remain.
            MergeInto(cfg, ParseBlob(peripheral?.Value<string>(SaleConfigKey)), false);
            return cfg;
        }

        /// <summary>
        /// Resolves the recharge settings. It starts from the recharge defaults, overwrites six
        /// shared keys with the fully resolved sale values, and then merges the recharge blob. If
        /// the sale blob sets paper_width 58 and the recharge blob is absent, the recharge receipt
        /// also prints at 58.
        /// </summary>
        public static JObject ResolveRecharge(JObject peripheral)
        {
            var cfg = BuildDefaults(true);
            // The full sale resolution runs here, including the legacy file read and the sale blob
            // merge, so the shared values match what a sale receipt would use.
            var sale = ResolveSale(peripheral);
            foreach (var k in new[] { "shop_name", "sub_title", "footer1", "footer2", "paper_width", "print_copies" })
                cfg[k] = sale.Value<string>(k) ?? "";
            MergeInto(cfg, ParseBlob(peripheral?.Value<string>(RechargeConfigKey)), true);
            return cfg;
        }

        /// <summary>
        /// Gets the peripheral object from LoadEffectivePeripheralAsync, falling back to
        /// LoadLocalConfig when that call throws or returns null. If the fallback is also null,
        /// ResolveSale still returns defaults plus any legacy file values.
        /// </summary>
        public static async Task<JObject> LoadSaleAsync()
        {
            JObject peripheral = null;
            try { peripheral = await PeripheralConfigControl.LoadEffectivePeripheralAsync(); }
            catch { }
            if (peripheral == null)
                peripheral = PeripheralConfigControl.LoadLocalConfig();
            return ResolveSale(peripheral);
        }

        /// <summary>
        /// Same source order as LoadSaleAsync, but the result goes through ResolveRecharge.
        /// </summary>
        public static async Task<JObject> LoadRechargeAsync()
        {
            JObject peripheral = null;
            try { peripheral = await PeripheralConfigControl.LoadEffectivePeripheralAsync(); }
            catch { }
            if (peripheral == null)
                peripheral = PeripheralConfigControl.LoadLocalConfig();
            return ResolveRecharge(peripheral);
        }

        /// <summary>
        /// Returns true only for the string "1" or for "true" in any letter case. "0", "yes", an
        /// empty string, a missing key, a JSON null and a null cfg all return false, so a toggle
        /// missing from the settings is off.
        /// </summary>
        public static bool Show(JObject cfg, string key)
        {
            if (cfg == null) return false;
            var t = cfg[key];
            if (t == null || t.Type == JTokenType.Null) return false;
            var s = t.ToString();
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Never returns null: a null cfg, a missing key or a JSON null all give an empty string,
        /// so callers can test with IsNullOrWhiteSpace without a null check.
        /// </summary>
        public static string Str(JObject cfg, string key)
        {
            if (cfg == null) return "";
            var t = cfg[key];
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        }

        /// <summary>
        /// Only the exact text "58" selects the narrow paper. Values such as "58mm", "76" or an
        /// empty string all give "80".
        /// </summary>
        public static string PaperWidth(JObject cfg) => Str(cfg, "paper_width") == "58" ? "58" : "80";

        /// <summary>
        /// Line width in display columns as DisplayWidth counts them: 16 for 58 paper and 24
        /// otherwise. A 16-column line holds eight non-ASCII characters.
        /// </summary>
        public static int CharWidth(JObject cfg) => PaperWidth(cfg) == "58" ? 16 : 24;

        /// <summary>
        /// Keeps the copy count between 1 and 9. Non-numeric text and values below 1 give 1, and
        /// "12" gives 9. For example "abc" gives 1, "0" gives 1 and "3" gives 3.
        /// </summary>
        public static int Copies(JObject cfg)
        {
            if (!int.TryParse(Str(cfg, "print_copies"), out var n) || n < 1) n = 1;
            if (n > 9) n = 9;
            return n;
        }

        // ---------- 排版工具 ----------
        public static int DisplayWidth(string text)
        {
            // Counts each char below 128 as one column and any other char as two, so "A中" measures
            // 3. The count is per UTF-16 unit, so a character stored as a surrogate pair measures
            // 4.
            if (string.IsNullOrEmpty(text)) return 0;
            int w = 0;
            foreach (var ch in text)
                w += ch < 128 ? 1 : 2;
            return w;
        }

        /// <summary>
        /// Returns the text unchanged if it fits; otherwise keeps the longest prefix whose width
        /// stays within the limit. A wide character that would pass the limit is dropped whole, so
        /// "ab中" at width 3 gives "ab". A null input becomes an empty string.
        /// </summary>
        public static string Fit(string text, int width)
        {
            text = text ?? "";
            if (DisplayWidth(text) <= width) return text;
            var sb = new StringBuilder();
            int wAcc = 0;
            foreach (var ch in text)
            {
                int cw = ch < 128 ? 1 : 2;
                // Stops at the first character that would pass the limit, even if later characters
                // are narrower, so the kept text is always a prefix.
                if (wAcc + cw > width) break;
                sb.Append(ch);
                wAcc += cw;
            }
            return sb.ToString();
        }

        public static string PadRightDisplay(string text, int width)
        {
            text = text ?? "";
            // The number of spaces still needed to reach width. If the text is already too wide,
            // it is truncated instead and no padding is added, so the result can be one column
            // short when a wide character was dropped.
            int need = width - DisplayWidth(text);
            if (need <= 0) return Fit(text, width);
            return text + new string(' ', need);
        }

        /// <summary>
        /// Truncates to width, then adds only left spaces, rounded down; nothing is added on the
        /// right. For "ABCD" at width 24, need is 20 and 10 spaces go in front.
        /// </summary>
        public static string CenterDisplay(string text, int width)
        {
            text = Fit(text ?? "", width);
            int need = width - DisplayWidth(text);
            int left = need > 0 ? need / 2 : 0;
            return new string(' ', left) + text;
        }

        /// <summary>
        /// Adds text to lines as width-sized pieces, each centered. Line breaks become spaces
        /// first, so the text wraps by width instead of by its own breaks. Blank text and a null
        /// list add nothing.
        /// </summary>
        public static void AddWrappedCentered(List<string> lines, string text, int width)
        {
            if (lines == null || string.IsNullOrWhiteSpace(text)) return;
            var t = text.Replace("\r", "").Replace("\n", " ").Trim();
            while (t.Length > 0)
            {
                var part = Fit(t, width);
                // Fit returns an empty piece when width is 0 or less, or when the first character
                // is wider than width (a non-ASCII character at width 1). Breaking here stops an
                // endless loop, and the rest of the text is dropped.
                if (part.Length == 0) break;
                lines.Add(CenterDisplay(part.TrimEnd(), width));
                // Advances by the untrimmed piece length so that no characters are skipped, and
                // then trims the leading spaces of the next piece.
                t = t.Substring(part.Length).TrimStart();
            }
        }

        /// <summary>
        /// Builds one line with left at the start and right at the end, keeping at least one space
        /// between them. The right text has priority: if it alone fills the width it is returned as
        /// is, even if wider. For "合计:" (5 columns) and "22.50" (5) at width 24, the padding is 14.
        /// </summary>
        public static string AlignRight(string left, string right, int width)
        {
            left = left ?? "";
            right = right ?? "";
            int rw = DisplayWidth(right);
            if (rw >= width) return right;
            // Truncates left so that left, one space and right still fit. Math.Max guards against
            // a negative width when right takes nearly the whole line.
            if (DisplayWidth(left) + rw + 1 > width)
                left = Fit(left, Math.Max(0, width - rw - 1));
            int pad = width - DisplayWidth(left) - rw;
            // Keeps at least one space even when truncation left the parts one column short of
            // width.
            if (pad < 1) pad = 1;
            return left + new string(' ', pad) + right;
        }

        /// <summary>
        /// Prints a label and value pair, skipping the whole entry when the value is blank, so a
        /// field that is switched on but has no data leaves no line. The value is trimmed before
        /// measuring.
        /// </summary>
        private static void AddKeyValue(List<string> lines, int width, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            value = value.Trim();
            // Columns left for the value once the label and one separating space are taken.
            int labelW = width - DisplayWidth(label) - 1;
            if (labelW > 0 && DisplayWidth(value) <= labelW)
            {
                // Short values go on one line, filling the gap with spaces so the value ends at
                // the right edge.
                lines.Add(label + new string(' ', width - DisplayWidth(label) - DisplayWidth(value)) + value);
                return;
            }
            // Longer values go on lines of their own under the label. With a 6-column label and
            // width 16, a 20-character ASCII value prints the label, then 16 characters, then the
            // last 4 aligned to the right.
            lines.Add(label.TrimEnd());
            var rest = value;
            while (rest.Length > 0)
            {
                var part = Fit(rest, width);
                // Same endless-loop guard as in AddWrappedCentered: an empty piece means nothing
                // more can fit.
                if (part.Length == 0) break;
                lines.Add(AlignRight("", part, width));
                rest = rest.Substring(part.Length).TrimStart();
            }
        }

        /// <summary>
        /// Builds sale receipt lines in four blocks (header, document info, items, amounts) and a
        /// footer, with a dash separator between blocks. A null cfg uses the plain sale defaults,
        /// without the legacy file or peripheral values, and a null d uses an empty data object.
        /// Every line is measured against CharWidth.
        /// </summary>
        public static List<string> BuildSaleLines(JObject cfg, SaleReceiptData d)
        {
            cfg = cfg ?? BuildDefaults(false);
            d = d ?? new SaleReceiptData();
            int w = CharWidth(cfg);
            var lines = new List<string>();
            // The separator is always printed, even when every field in a block is switched off.
            var sep = new string('-', w);

            // ---- 票头 ----
            if (Show(cfg, "show_shop_name"))
            {
                // The shop line falls back from the configured name, to the store on the receipt,
                // to the product name from OemConfig.
                var shop = Str(cfg, "shop_name");
                if (string.IsNullOrWhiteSpace(shop)) shop = d.StoreName;
                if (string.IsNullOrWhiteSpace(shop)) shop = TalraNix.Shared.Config.OemConfig.Instance.ProductName;
                AddWrappedCentered(lines, shop, w);
            }
            if (Show(cfg, "show_sub_title") && !string.IsNullOrWhiteSpace(Str(cfg, "sub_title")))
                AddWrappedCentered(lines, Str(cfg, "sub_title"), w);
            if (Show(cfg, "show_title"))
            {
                var title = Str(cfg, "title");
                // A return always prints the fixed return title, whatever title is configured. A
                // blank title on a normal sale prints the default sale title.
                if (string.IsNullOrWhiteSpace(title)) title = d.IsReturn ? "退货小票" : "销售小票";
                else if (d.IsReturn) title = "退货小票";
                AddWrappedCentered(lines, title, w);
            }
            lines.Add(sep);

            // ---- 单据信息 ----
            if (Show(cfg, "show_order_no")) AddKeyValue(lines, w, "单号: ", d.OrderNo);
            if (Show(cfg, "show_time")) AddKeyValue(lines, w, "时间: ", d.Time);
            if (Show(cfg, "show_store")) AddKeyValue(lines, w, "门店: ", d.StoreName);
            if (Show(cfg, "show_cashier")) AddKeyValue(lines, w, "收银: ", d.Cashier);
            if (Show(cfg, "show_salesperson")) AddKeyValue(lines, w, "导购: ", d.Salesperson);
            if (Show(cfg, "show_member")) AddKeyValue(lines, w, "会员: ", d.MemberName);
            if (Show(cfg, "show_member_code")) AddKeyValue(lines, w, "卡号: ", d.MemberCode);
            if (Show(cfg, "show_member_phone")) AddKeyValue(lines, w, "电话: ", d.MemberPhone);
            // The rate is printed only when it lies strictly between 0 and 100, so 100 (no
            // discount) and 0 print nothing. 85 prints as "85" followed by the suffix. This line
            // is added without Fit or AlignRight.
            if (Show(cfg, "show_discount_rate") && d.DiscountRate > 0 && d.DiscountRate < 100)
                lines.Add("整单折扣: " + d.DiscountRate.ToString("0.##") + "折");
            if (Show(cfg, "show_order_type") && !string.IsNullOrWhiteSpace(d.OrderTypeText))
                lines.Add("类型: " + d.OrderTypeText);
            // The status line prints only when the status is not the paid text, so a fully paid
            // order shows no status even when the toggle is on.
            if (Show(cfg, "show_status") && !string.IsNullOrWhiteSpace(d.StatusText) &&
                !string.Equals(d.StatusText, "已支付", StringComparison.Ordinal))
                lines.Add("状态: " + d.StatusText);
            if (Show(cfg, "show_remark")) AddKeyValue(lines, w, "备注: ", d.Remark);
            if (Show(cfg, "show_transaction_no")) AddKeyValue(lines, w, "交易号: ", d.TransactionNo);
            if (Show(cfg, "show_pay_channel")) AddKeyValue(lines, w, "通道: ", d.PayChannel);

            lines.Add(sep);

            // ---- 商品明细 ----
            bool cName = Show(cfg, "col_name"), cBar = Show(cfg, "col_barcode"), cCode = Show(cfg, "col_product_code"),
                 cCat = Show(cfg, "col_category"), cPrice = Show(cfg, "col_price"), cQty = Show(cfg, "col_qty"),
                 cUnit = Show(cfg, "col_unit"), cSub = Show(cfg, "col_subtotal"), cOrig = Show(cfg, "col_original_price"),
                 cDisc = Show(cfg, "col_discount");

            // A null Items list prints no item rows. The separators around the item block are
            // still added.
            foreach (var it in d.Items ?? new List<SaleReceiptItem>())
            {
                // The name is truncated to one line, not wrapped, unlike the header text.
                if (cName)
                    lines.Add(Fit(it.Name, w));

                var sub = new List<string>();
                if (cBar && !string.IsNullOrWhiteSpace(it.Barcode)) sub.Add(it.Barcode);
                if (cCode && !string.IsNullOrWhiteSpace(it.ProductCode)) sub.Add("编码" + it.ProductCode);
                if (cCat && !string.IsNullOrWhiteSpace(it.Category)) sub.Add(it.Category);
                // Barcode, product code and category share one indented line that is truncated to
                // the width.
                if (sub.Count > 0)
                    lines.Add(Fit("  " + string.Join("  ", sub), w));

                // 行：单价 ×数量 单位     小计
                var head = new List<string>();
                // "¥" and "×" are not ASCII, so each takes two columns. For quantity 3 at 2.00
                // with unit "瓶", left measures 15 and "¥6.00" measures 6, so at width 24 there are
                // 3 spaces of padding.
                if (cPrice) head.Add("¥" + it.Price.ToString("0.00"));
                if (cQty) head.Add("×" + it.Qty.ToString("0.##"));
                if (cUnit && !string.IsNullOrWhiteSpace(it.Unit)) head.Add(it.Unit);
                var left = head.Count > 0 ? "  " + string.Join(" ", head) : "";
                // With the subtotal on, the line is aligned right; without it, the price, quantity
                // and unit line is printed only when one of its parts is present.
                if (cSub)
                    lines.Add(AlignRight(left, "¥" + it.Subtotal.ToString("0.00"), w));
                else if (!string.IsNullOrWhiteSpace(left))
                    lines.Add(left);

                // The original price prints only when it is set and differs from the selling
                // price, so an unchanged item adds no line.
                if (cOrig && it.OriginalPrice > 0m && it.OriginalPrice != it.Price)
                    lines.Add("  原价 ¥" + it.OriginalPrice.ToString("0.00"));
                if (cDisc && it.DiscountAmount > 0m)
                    lines.Add("  单品优惠 -¥" + it.DiscountAmount.ToString("0.00"));
            }
            lines.Add(sep);

            // ---- 金额 ----
            if (Show(cfg, "show_subtotal"))
                lines.Add(AlignRight("合计:", d.Subtotal.ToString("0.00"), w));
            // Amounts of 0.005 or less are treated as zero and left off, so a zero discount,
            // promotion or rounding adds nothing even when its toggle is on.
            if (Show(cfg, "show_discount") && d.Discount > 0.005m)
                lines.Add(AlignRight("优惠:", "-" + d.Discount.ToString("0.00"), w));
            if (Show(cfg, "show_promotion") && d.Promotion > 0.005m)
                lines.Add(AlignRight("促销:", "-" + d.Promotion.ToString("0.00"), w));
            if (Show(cfg, "show_rounding") && d.Rounding > 0.005m)
                lines.Add(AlignRight("抹零:", "-" + d.Rounding.ToString("0.00"), w));
            if (Show(cfg, "show_receivable"))
                lines.Add(AlignRight("应收:", d.Receivable.ToString("0.00"), w));
            // A list of pay entries takes priority and prints one right-aligned line per entry
            // under a heading. The single method name is used only when the list is null or empty.
            if (Show(cfg, "show_pay_method"))
            {
                if (d.PayEntries != null && d.PayEntries.Count > 0)
                {
                    lines.Add("付款:");
                    foreach (var pe in d.PayEntries)
                        lines.Add(AlignRight("  " + pe.Key, pe.Value.ToString("0.00"), w));
                }
                else if (!string.IsNullOrWhiteSpace(d.PayMethodName))
                    lines.Add(Fit("付款: " + d.PayMethodName, w));
            }

            // 现金相关：实收/找零
            if (Show(cfg, "show_received") && d.HasCashReceived && d.Received > 0)
                lines.Add(AlignRight("实收:", d.Received.ToString("0.00"), w));
            if (Show(cfg, "show_change") && d.Change > 0.005m)
                lines.Add(AlignRight("找零:", d.Change.ToString("0.00"), w));

            // 积分 / 余额
            if (Show(cfg, "show_points_used") && d.PointsUsed > 0)
                lines.Add(AlignRight("使用积分:", d.PointsUsed.ToString("0.##"), w));
            if (Show(cfg, "show_points_earned") && d.PointsEarned > 0)
                lines.Add(AlignRight("本单积分:", d.PointsEarned.ToString("0.##"), w));
            if (Show(cfg, "show_member_balance") && d.MemberBalance > 0)
                lines.Add(AlignRight("会员余额:", d.MemberBalance.ToString("0.00"), w));

            lines.Add(sep);

            // ---- 票尾 ----
            if (Show(cfg, "show_footer1") && !string.IsNullOrWhiteSpace(Str(cfg, "footer1")))
                AddWrappedCentered(lines, Str(cfg, "footer1"), w);
            if (Show(cfg, "show_footer2") && !string.IsNullOrWhiteSpace(Str(cfg, "footer2")))
                AddWrappedCentered(lines, Str(cfg, "footer2"), w);
            // The list always ends with two empty strings after the footer.
            lines.Add("");
            lines.Add("");
            return lines;
        }

        /// <summary>积分商城兑换单核销小票（按销售/充值小票配置的纸宽、字段开关排版）。</summary>
        public static List<string> BuildPointMallVerifyLines(JObject cfg, JObject order)
        {
            // Builds the points-mall verification slip from an order JObject with camelCase keys,
            // using the paper width, shop name, subtitle and second footer from cfg. A null cfg
            // uses the sale defaults, and a null order prints a slip with empty fields. The title
            // and the fixed status line are always printed, with no toggle.
            cfg = cfg ?? BuildDefaults(false);
            order = order ?? new JObject();
            int w = CharWidth(cfg);
            var lines = new List<string>();
            var sep = new string('-', w);

            if (Show(cfg, "show_shop_name"))
            {
                var shop = Str(cfg, "shop_name");
                // The shop name falls back through the order's store, then the verifying store,
                // then the OemConfig product name.
                if (string.IsNullOrWhiteSpace(shop)) shop = order.Value<string>("storeName");
                if (string.IsNullOrWhiteSpace(shop)) shop = order.Value<string>("verifiedStoreName");
                if (string.IsNullOrWhiteSpace(shop)) shop = TalraNix.Shared.Config.OemConfig.Instance.ProductName;
                AddWrappedCentered(lines, shop, w);
            }
            if (Show(cfg, "show_sub_title") && !string.IsNullOrWhiteSpace(Str(cfg, "sub_title")))
                AddWrappedCentered(lines, Str(cfg, "sub_title"), w);
            AddWrappedCentered(lines, "积分兑换核销单", w);
            lines.Add(sep);

            // These fields have no toggles; AddKeyValue alone leaves out any field that is blank
            // or missing from the order.
            AddKeyValue(lines, w, "核销码: ", order.Value<string>("verifyCode"));
            AddKeyValue(lines, w, "单号: ", order.Value<string>("orderNo"));
            AddKeyValue(lines, w, "兑换时间: ", order.Value<string>("createdAt"));
            AddKeyValue(lines, w, "会员: ", order.Value<string>("memberName"));
            AddKeyValue(lines, w, "电话: ", order.Value<string>("memberPhone"));
            lines.Add(sep);

            lines.Add("商品:");
            // An "items" value that is missing or is not an array prints the heading with no rows
            // under it.
            var items = order["items"] as JArray;
            if (items != null)
            {
                foreach (JToken t in items)
                {
                    var title = t.Value<string>("title") ?? "";
                    var pts = t.Value<double?>("points") ?? 0;
                    var qty = t.Value<int?>("qty") ?? 0;
                    // Each row shows the total points for its line, points times quantity. 150
                    // points with qty 2 prints 300, and a missing points or qty value counts as 0,
                    // which prints 0.
                    lines.Add(AlignRight("  " + title + " ×" + qty, (pts * qty).ToString("0.##"), w));
                }
            }
            lines.Add(sep);

            // The total comes from the order's totalPoints, not from adding up the rows, so the
            // two can differ; a missing total prints 0.
            var totalPts = order.Value<double?>("totalPoints") ?? 0;
            lines.Add(AlignRight("合计积分:", totalPts.ToString("0.##"), w));
            lines.Add("状态: 已核销");
            AddKeyValue(lines, w, "核销时间: ", order.Value<string>("verifiedAt"));
            AddKeyValue(lines, w, "核销人: ", order.Value<string>("verifiedByName"));
            AddKeyValue(lines, w, "核销门店: ", order.Value<string>("verifiedStoreName"));
            lines.Add(sep);

            AddWrappedCentered(lines, "请凭此单交付商品", w);
            // Only the second footer follows the fixed closing line; footer1 is not used on this
            // slip.
            if (Show(cfg, "show_footer2") && !string.IsNullOrWhiteSpace(Str(cfg, "footer2")))
                AddWrappedCentered(lines, Str(cfg, "footer2"), w);

            lines.Add("");
            lines.Add("");
            return lines;
        }

        /// <summary>
        /// Builds recharge receipt lines with the same block layout as the sale receipt. A null cfg
        /// uses the recharge defaults, and a null d uses an empty data object.
        /// </summary>
        public static List<string> BuildRechargeLines(JObject cfg, RechargeReceiptData d)
        {
            cfg = cfg ?? BuildDefaults(true);
            d = d ?? new RechargeReceiptData();
            int w = CharWidth(cfg);
            var lines = new List<string>();
            var sep = new string('-', w);

            if (Show(cfg, "show_shop_name"))
            {
                var shop = Str(cfg, "shop_name");
                if (string.IsNullOrWhiteSpace(shop)) shop = d.StoreName;
                if (string.IsNullOrWhiteSpace(shop)) shop = TalraNix.Shared.Config.OemConfig.Instance.ProductName;
                AddWrappedCentered(lines, shop, w);
            }
            if (Show(cfg, "show_sub_title") && !string.IsNullOrWhiteSpace(Str(cfg, "sub_title")))
                AddWrappedCentered(lines, Str(cfg, "sub_title"), w);
            if (Show(cfg, "show_title"))
            {
                var title = Str(cfg, "title");
                // A blank title falls back to the default recharge title; there is no return case
                // here.
                if (string.IsNullOrWhiteSpace(title)) title = "会员充值小票";
                AddWrappedCentered(lines, title, w);
            }
            lines.Add(sep);

            if (Show(cfg, "show_doc_no")) AddKeyValue(lines, w, "单号: ", d.DocNo);
            if (Show(cfg, "show_time")) AddKeyValue(lines, w, "时间: ", d.Time);
            if (Show(cfg, "show_store")) AddKeyValue(lines, w, "门店: ", d.StoreName);
            if (Show(cfg, "show_cashier")) AddKeyValue(lines, w, "收银: ", d.Cashier);
            if (Show(cfg, "show_member")) AddKeyValue(lines, w, "会员: ", d.MemberName);
            if (Show(cfg, "show_member_code")) AddKeyValue(lines, w, "编码: ", d.MemberCode);
            if (Show(cfg, "show_member_card")) AddKeyValue(lines, w, "卡号: ", d.MemberCard);
            if (Show(cfg, "show_member_phone")) AddKeyValue(lines, w, "电话: ", d.MemberPhone);
            if (Show(cfg, "show_category")) AddKeyValue(lines, w, "类别: ", d.Category);
            if (Show(cfg, "show_gender")) AddKeyValue(lines, w, "性别: ", d.Gender);
            if (Show(cfg, "show_pay_method")) AddKeyValue(lines, w, "充值方式: ", d.PayMethod);
            if (Show(cfg, "show_status")) AddKeyValue(lines, w, "状态: ", d.StatusText);
            if (Show(cfg, "show_remark")) AddKeyValue(lines, w, "备注: ", d.Remark);
            if (Show(cfg, "show_auditor")) AddKeyValue(lines, w, "审核: ", d.Auditor);
            if (Show(cfg, "show_transaction_no")) AddKeyValue(lines, w, "交易号: ", d.TransactionNo);
            lines.Add(sep);

            // "N2" adds group separators by the current culture, so 1234.5 prints as "1,234.50"
            // under an English culture, unlike the "0.00" format on the sale receipt. Only the
            // gift line is skipped at zero; balances print even when they are 0.
            if (Show(cfg, "show_amount")) lines.Add(AlignRight("充值金额:", d.Amount.ToString("N2"), w));
            if (Show(cfg, "show_gift") && d.Gift > 0) lines.Add(AlignRight("赠送金额:", d.Gift.ToString("N2"), w));
            if (Show(cfg, "show_before_balance")) lines.Add(AlignRight("充值前余额:", d.BeforeBalance.ToString("N2"), w));
            if (Show(cfg, "show_after_balance")) lines.Add(AlignRight("充值后余额:", d.AfterBalance.ToString("N2"), w));
            lines.Add(sep);

            if (Show(cfg, "show_footer1") && !string.IsNullOrWhiteSpace(Str(cfg, "footer1")))
                AddWrappedCentered(lines, Str(cfg, "footer1"), w);
            if (Show(cfg, "show_footer2") && !string.IsNullOrWhiteSpace(Str(cfg, "footer2")))
                AddWrappedCentered(lines, Str(cfg, "footer2"), w);
            lines.Add("");
            lines.Add("");
            return lines;
        }

        /// <summary>
        /// Sample sale data in which the store and cashier come from CurrentSession, with fallbacks
        /// when these are empty, and the time is taken at the moment of the call. The amounts
        /// agree: the items add up to 22.5, and 22.5 − 1.5 − 0.5 = 20.5 receivable, with 50 − 20.5
        /// = 29.5 change. DiscountRate 100 and the paid status keep those two lines hidden even
        /// when their toggles are on.
        /// </summary>
        public static SaleReceiptData SampleSale() => new SaleReceiptData
        {
            OrderNo = "ORD20261112103015001",
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            StoreName = string.IsNullOrEmpty(CurrentSession.StoreName) ? "默认门店" : CurrentSession.StoreName,
            Cashier = string.IsNullOrEmpty(CurrentSession.DisplayName) ? "收银员" : CurrentSession.DisplayName,
            Salesperson = "张导购",
            MemberName = "王先生", MemberCode = "M0008", MemberPhone = "13800001234",
            StatusText = "已支付", Remark = "顾客要求分开装袋",
            TransactionNo = "T202611120001", PayChannel = "拉卡拉",
            OrderTypeText = "销售", PayMethodName = "现金",
            Subtotal = 22.5m, Discount = 1.5m, Promotion = 0m, Rounding = 0.5m,
            Receivable = 20.5m, Received = 50m, Change = 29.5m,
            PointsUsed = 20, PointsEarned = 20, MemberBalance = 128.6m,
            DiscountRate = 100, HasCashReceived = true,
            Items = new List<SaleReceiptItem>
            {
                new SaleReceiptItem { Name = "农夫山泉550ml", Barcode = "6921168509256", ProductCode = "P00012", Category = "饮料", Unit = "瓶", Qty = 3, Price = 2.00m, OriginalPrice = 2.50m, DiscountAmount = 0.50m, Subtotal = 6.00m },
                new SaleReceiptItem { Name = "乐事薯片原味", Barcode = "0028400079395", ProductCode = "P00136", Category = "休闲食品", Unit = "袋", Qty = 1, Price = 8.50m, OriginalPrice = 8.50m, DiscountAmount = 0m, Subtotal = 8.50m },
                new SaleReceiptItem { Name = "红富士苹果", Barcode = "2300000000015", ProductCode = "P00201", Category = "生鲜", Unit = "斤", Qty = 1.6m, Price = 5.00m, OriginalPrice = 5.00m, DiscountAmount = 0m, Subtotal = 8.00m },
            },
        };

        /// <summary>
        /// Sample recharge data whose balances agree: 128.6 + 200 + 20 gift = 348.6. TransactionNo
        /// is empty, so AddKeyValue leaves out the transaction line even when its toggle is on.
        /// </summary>
        public static RechargeReceiptData SampleRecharge() => new RechargeReceiptData
        {
            DocNo = "YE2026110001",
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            StoreName = string.IsNullOrEmpty(CurrentSession.StoreName) ? "默认门店" : CurrentSession.StoreName,
            Cashier = string.IsNullOrEmpty(CurrentSession.DisplayName) ? "收银员" : CurrentSession.DisplayName,
            MemberName = "王先生", MemberCode = "M0008", MemberPhone = "13800001234", MemberCard = "88000123",
            Category = "金卡会员", Gender = "男", PayMethod = "现金", StatusText = "已审核",
            Remark = "充值有赠送", Auditor = "管理员", TransactionNo = "",
            Amount = 200, Gift = 20, BeforeBalance = 128.6, AfterBalance = 348.6,
        };
    }
}
