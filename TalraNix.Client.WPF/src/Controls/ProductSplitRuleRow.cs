/*
 * Holds one product's split-rule settings read from a JSON object, and exposes display texts for
 * its shelf status, three rates and rule source. The JSON constructor fills each property and uses
 * a default when a key is absent or null. The parameterless constructor keeps the property
 * defaults.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>单个商品的分账规则（v4.6.9）。</summary>
    public class ProductSplitRuleRow
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public int ShopStatus { get; set; }
        public bool HasRule { get; set; }
        public System.Double HqRate { get; set; }
        public System.Double PickupRate { get; set; }
        public System.Double CardRate { get; set; }
        public string Remark { get; set; } = "";
        public string UpdatedAt { get; set; } = "";

        public ProductSplitRuleRow() { }
        /// <summary>
        /// Each Value&lt;T?&gt; read yields null for a missing or null key, so the ?? fallbacks
        /// leave numbers at 0, the flag false and strings empty.
        /// </summary>
        public ProductSplitRuleRow(Newtonsoft.Json.Linq.JToken item)
        {
            ProductId = item.Value<int?>("productId") ?? 0;
            ProductName = item.Value<string>("productName") ?? "";
            Barcode = item.Value<string>("barcode") ?? "";
            CategoryName = item.Value<string>("categoryName") ?? "";
            ShopStatus = item.Value<int?>("shopStatus") ?? 0;
            HasRule = item.Value<bool?>("hasRule") ?? false;
            HqRate = item.Value<System.Double?>("hqRate") ?? 0;
            PickupRate = item.Value<System.Double?>("pickupRate") ?? 0;
            CardRate = item.Value<System.Double?>("cardRate") ?? 0;
            Remark = item.Value<string>("remark") ?? "";
            var ua = item.Value<string>("updatedAt") ?? "";
            // Keeps at most the first 16 characters, so a 19-character timestamp string loses its
            // last 3 and a shorter one is kept as is.
            UpdatedAt = ua.Length >= 16 ? ua.Substring(0, 16) : ua;
        }

        public string ShopStatusText => ShopStatus == 1 ? "在售" : "未上架";
        /// <summary>
        /// The 0.#### format drops trailing zeros and rounds to four decimals, so 12.5 shows as
        /// 12.5% and 10 shows as 10%.
        /// </summary>
        public string HqRateText => HqRate.ToString("0.####") + "%";
        public string PickupRateText => PickupRate.ToString("0.####") + "%";
        public string CardRateText => CardRate.ToString("0.####") + "%";
        public string RuleSourceText => HasRule ? "单独配置" : "按默认";
    }
}
