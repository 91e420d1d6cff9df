using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalraNix.Shared.Retail
{
    public static class CartDisplay
    {
        public const string SettingKey = "cashier_cart_fields";
        public static readonly string[] Keys = new[] { "price", "orig_price", "discount", "discount_amount", "discount_total", "subtotal", "category", "brand", "unit", "spec", "barcode", "code", "mnemonic", "pricing", "package", "points", "use_points" };
        public static readonly string[] Labels = new[] { "单价", "原价", "折扣", "单品优惠", "优惠小计", "小计", "类别", "品牌", "单位", "规格", "条码", "商品编码", "助记码", "计价方式", "包装倍数", "得积分", "可抵积分" };
        /// <summary>
        /// All-or-nothing. When strict is false, any invalid input gives an empty set; when strict
        /// is true, it throws ArgumentException. Duplicate keys collapse into one entry.
        /// </summary>
        public static HashSet<string> Parse(string json, bool strict = false)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json)) { if (strict) throw new ArgumentException("购物车字段必须是 JSON 数组"); return result; }
            try
            {
                // This check is inside the try block, so in non-strict mode an oversized value
                // also gives an empty set.
                if (json.Length > 2048) throw new ArgumentException("购物车字段配置过长");
                foreach (var token in JArray.Parse(json))
                {
                    // A single unknown or non-string entry rejects the whole array, not just that
                    // entry.
                    if (token.Type != JTokenType.String || !Keys.Contains(token.Value<string>())) throw new ArgumentException("购物车字段包含不支持的项目");
                    result.Add(token.Value<string>());
                }
            }
            catch (Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is ArgumentException)
            {
                if (strict) throw new ArgumentException("购物车字段配置无效：" + ex.Message);
                result.Clear();
            }
            return result;
        }
        /// <summary>
        /// Output follows the order of Keys, not the input order. For example,
        /// ["subtotal","price","price"] becomes ["price","subtotal"]. Blank or invalid input
        /// throws.
        /// </summary>
        public static string Normalize(string json) => new JArray(Keys.Where(Parse(json, true).Contains)).ToString(Newtonsoft.Json.Formatting.None);
        static string Money(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// Shows up to four decimals and drops trailing zeros, so 9.5 gives "9.5" and 24 gives
        /// "24".
        /// </summary>
        static string Number(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        public static CartDisplayLines Build(CartDisplayItem item, ISet<string> fields)
        {
            fields = fields ?? new HashSet<string>();
            var lines = new CartDisplayLines();
            var parts = new List<string>();
            // The per-unit markdown is clamped at zero, then multiplied by quantity. For example,
            // (84 - 72) × 2 = 24.
            var totalDiscount = Math.Max(0, item.OriginalPrice - item.Price) * item.Quantity;
            // Assumes the first six Keys are the price fields, so reordering Keys changes this
            // test.
            bool explicitPrice = Keys.Take(6).Any(fields.Contains);
            if (explicitPrice)
            {
                if (fields.Contains("price")) parts.Add("单价¥" + Money(item.Price));
                if (fields.Contains("orig_price")) parts.Add("原价¥" + Money(item.OriginalPrice));
                // DiscountRate is on a 100 scale, so 95 shows as "9.5折".
                if (fields.Contains("discount") && item.DiscountRate < 100) parts.Add(Number(item.DiscountRate / 10) + "折");
                if (fields.Contains("discount_amount") && item.DiscountAmount > 0) parts.Add("单品优惠¥" + Money(item.DiscountAmount));
                if (fields.Contains("discount_total") && totalDiscount != 0) parts.Add("优惠小计¥" + Money(totalDiscount));
                if (fields.Contains("subtotal")) parts.Add("小计¥" + Money(item.Price * item.Quantity));
            }
            // If price fields were chosen but none produced text (for example, only "discount"
            // with a rate of 100), this falls back to the plain price.
            lines.Price = explicitPrice ? (parts.Count > 0 ? string.Join(" · ", parts) : "¥" + Money(item.Price)) : item.Price != item.OriginalPrice ? "¥" + Money(item.OriginalPrice) + "→¥" + Money(item.Price) : item.DiscountRate < 100 ? "¥" + Money(item.OriginalPrice) + "×" + Number(item.DiscountRate / 10) + "折=¥" + Money(item.Price) : "¥" + Money(item.Price);
            // The tone ignores the selected fields and depends only on the prices and the rate.
            lines.PriceTone = item.Price != item.OriginalPrice ? "discount" : item.DiscountRate < 100 ? "rate" : "normal";
            parts.Clear();
            // Blank values are skipped, so the empty strings passed below remove that entry.
            Action<string, string> add = (key, value) => { if (fields.Contains(key) && !string.IsNullOrWhiteSpace(value)) parts.Add(value.Trim()); };
            add("category", item.CategoryName); add("brand", item.BrandName); add("unit", item.Unit); add("spec", item.Spec); add("barcode", item.Barcode); add("code", string.IsNullOrWhiteSpace(item.ProductCode) ? "" : "编码 " + item.ProductCode); add("mnemonic", string.IsNullOrWhiteSpace(item.MnemonicCode) ? "" : "助记 " + item.MnemonicCode); add("pricing", item.PricingType == 2 ? "称重" : ""); add("package", item.IsPackage && item.ConversionRate > 1 ? Number(item.ConversionRate) + "倍装" : "");
            lines.Info = string.Join(" · ", parts);
            parts.Clear();
            if (fields.Contains("points"))
            {
                // Disabled earning takes precedence over AmountPoints, which takes precedence over
                // EarnPoints.
                if (!item.EarnEnabled) parts.Add("本单不积分"); else if (item.AmountPoints) parts.Add("按整单金额计积分"); else if (item.EarnPoints.HasValue) parts.Add("得积分 " + Number(item.EarnPoints.Value));
            }
            if (fields.Contains("use_points") && item.UsePoints.HasValue) parts.Add("可抵积分 " + Number(item.UsePoints.Value));
            lines.Points = string.Join(" · ", parts);
            return lines;
        }
        /// <summary>
        /// The second sample has a subtotal of 9.5 × 1.2345 = 11.72775, which displays as "11.73".
        /// </summary>
        public static CartDisplayItem[] Samples() { const int points = 20, usePoints = 10; return new[] { new CartDisplayItem { Name = "示例饮料（箱）", CategoryName = "饮料", BrandName = "示例品牌", Unit = "箱", Spec = "330ml×24", Barcode = "6901234567890", ProductCode = "1001", MnemonicCode = "SLYL", OriginalPrice = 84M, Price = 72M, DiscountRate = 100M, DiscountAmount = 12M, Quantity = 2M, IsPackage = true, ConversionRate = 24M, EarnPoints = points, UsePoints = usePoints }, new CartDisplayItem { Name = "示例称重商品", Unit = "千克", PricingType = 2, OriginalPrice = 10M, Price = 9.5M, DiscountRate = 95M, Quantity = 1.2345M, EarnEnabled = false, UsePoints = 2.469M } }; }
    }
    public class CartDisplayItem { public string Name { get; set; } = ""; public string CategoryName { get; set; } = ""; public string BrandName { get; set; } = ""; public string Unit { get; set; } = ""; public string Spec { get; set; } = ""; public string Barcode { get; set; } = ""; public string ProductCode { get; set; } = ""; public string MnemonicCode { get; set; } = ""; public int PricingType { get; set; } = 1; public decimal OriginalPrice { get; set; } public decimal Price { get; set; } public decimal DiscountRate { get; set; } = 100M; public decimal DiscountAmount { get; set; } public decimal Quantity { get; set; } public decimal ConversionRate { get; set; } = 1M; public bool IsPackage { get; set; } public bool EarnEnabled { get; set; } = true; public bool AmountPoints { get; set; } public decimal? EarnPoints { get; set; } public decimal? UsePoints { get; set; } }
    public class CartDisplayLines { public string Price { get; set; } public string PriceTone { get; set; } public string Info { get; set; } public string Points { get; set; } }
}
