/*
 * Maps badge codes to Chinese display names and to resource key fragments. Normalize first folds
 * the in/out and gain/loss variants into one code. GetText looks the result up in Texts. ToKeyBase
 * turns it into a PascalCase fragment, sends codes not found in Texts to Default, and sends grade_
 * codes to one of eight hashed grade keys.
 */
using System;
using System.Collections.Generic;

namespace TalraNix.Client.WPF.Controls
{
    public static class BadgePalette
    {
        /// <summary>
        /// Lookups are case-sensitive. A code missing here still gets a label, which is the raw
        /// code, but it only gets the Default colors.
        /// </summary>
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "windows", "PC收银" },
            { "android", "安卓自助" },
            { "purchase", "采购入库" },
            { "purchase_return", "采购退货" },
            { "transfer", "调拨" },
            { "delivery", "配送" },
            { "stocktake", "盘点" },
            { "damage", "报损" },
            { "day_clear", "日清单" },
            { "adjustment", "调整" },
            { "cost_adjust", "成本调价" },
            { "retail", "零售" },
            { "retail_return", "零售退货" },
            { "wholesale", "批发" },
            { "wholesale_return", "批发退货" },
            { "opening", "期初结存" },
            { "member", "会员" },
            { "earn", "消费获得" },
            { "use", "积分抵扣" },
            { "deduct", "余额扣减" },
            { "return_deduct", "退货扣回" },
            { "prescription", "处方" },
            { "ephedrine", "含麻" },
            { "order_discount", "整单折扣" },
            { "order_price", "整单改价" },
            { "has_return", "有退货" },
            { "line_returned", "已退" },
            { "line_partial_return", "部分退" },
        };

        public static string Normalize(string code)
        {
            // Null and empty both become "", which GetText and ToKeyBase treat as no code.
            if (string.IsNullOrEmpty(code)) return "";
            switch (code)
            {
                case "transfer_in":
                case "transfer_out":
                    return "transfer";
                case "delivery_in":
                case "delivery_out":
                    return "delivery";
                case "stocktake_gain":
                case "stocktake_loss":
                    return "stocktake";
                default:
                    return code;
            }
        }

        public static string GetText(string code)
        {
            var k = Normalize(code);
            if (k.Length == 0) return "";
            string t;
            // Unknown codes fall back to the original argument, not the normalized one, so "xyz"
            // shows as "xyz".
            return Texts.TryGetValue(k, out t) ? t : code;
        }

        private static readonly string[] GradeKeys =
            { "Grade1", "Grade2", "Grade3", "Grade4", "Grade5", "Grade6", "Grade7", "Grade8" };

        public static string ToKeyBase(string code)
        {
            var key = Normalize(code);
            if (key.Length == 0) key = "Default";

            // Grade codes skip the Texts check, so any grade name gets one of the eight grade
            // keys. The code "grade_" alone gets Default.
            if (key.StartsWith("grade_", StringComparison.Ordinal))
            {
                var name = key.Substring("grade_".Length);
                return string.IsNullOrEmpty(name) ? "Default" : ToGradeKey(name);
            }

            if (!Texts.ContainsKey(key)) key = "Default";

            // Splits on underscores and upper-cases the first letter of each part, so "day_clear"
            // becomes "DayClear" and "Default" stays "Default".
            var parts = key.Split('_');
            var sb = new System.Text.StringBuilder();
            foreach (var p in parts)
            {
                if (p.Length == 0) continue;
                sb.Append(char.ToUpperInvariant(p[0]));
                sb.Append(p.Substring(1));
            }
            return sb.ToString();
        }

        public static string ToGradeKey(string gradeName)
        {
            unchecked
            {
                // Masking with int.MaxValue after each step keeps h non-negative, so the modulo is
                // a valid index. For "ab", h is 97, then 97*31+98 = 3105, and 3105 % 8 = 1 gives
                // Grade2. The same name always yields the same key.
                int h = 0;
                foreach (var ch in gradeName)
                    h = (h * 31 + ch) & int.MaxValue;
                return GradeKeys[h % GradeKeys.Length];
            }
        }
    }
}
