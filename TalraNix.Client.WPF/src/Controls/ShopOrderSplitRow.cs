/*
 * Maps one JSON record of a shop-order split entry into a flat row and adds display texts for the
 * amounts, rate, status and rule source. The JSON constructor copies every field with empty or
 * zero defaults and trims both timestamps through Short. StatusText prefers the label sent with
 * the record and falls back to the numeric status code only when that label is empty.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商城订单分账行（v4.5.3）。
    /// 每条 = 一次「商品 × 接收方」快照。
    /// </summary>
    public class ShopOrderSplitRow
    {
        public int Id { get; set; }
        public string OrderNo { get; set; } = "";
        public string OrderStoreName { get; set; } = "";
        public string OrderMemberName { get; set; } = "";
        public string PartyType { get; set; } = "";
        public string PartyTypeLabel { get; set; } = "";
        public string PartyStoreName { get; set; } = "";
        public string ProductName { get; set; } = "";
        public double Qty { get; set; }
        public double BaseAmount { get; set; }
        /// <summary>本条比例，0～100。</summary>
        public double Rate { get; set; }
        public double SplitAmount { get; set; }
        /// <summary>规则来源：sku 为单独配置，其余按默认。</summary>
        public string RuleSource { get; set; } = "";
        public int Status { get; set; }
        public string StatusLabel { get; set; } = "";
        public bool IsRed { get; set; }
        public string Remark { get; set; } = "";
        public string SettledAt { get; set; } = "";
        public string SettledBy { get; set; } = "";
        public string CreatedAt { get; set; } = "";

        public ShopOrderSplitRow() { }

        /// <summary>
        /// Missing or null keys fall back to 0, false or an empty string, so a partial record still
        /// builds a row.
        /// </summary>
        public ShopOrderSplitRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            OrderNo = item.Value<string>("orderNo") ?? "";
            OrderStoreName = item.Value<string>("orderStoreName") ?? "";
            OrderMemberName = item.Value<string>("orderMemberName") ?? "";
            PartyType = item.Value<string>("partyType") ?? "";
            PartyTypeLabel = item.Value<string>("partyTypeLabel") ?? "";
            PartyStoreName = item.Value<string>("partyStoreName") ?? "";
            ProductName = item.Value<string>("productName") ?? "";
            Qty = item.Value<double?>("qty") ?? 0;
            BaseAmount = item.Value<double?>("baseAmount") ?? 0;
            Rate = item.Value<double?>("rate") ?? 0;
            SplitAmount = item.Value<double?>("splitAmount") ?? 0;
            RuleSource = item.Value<string>("ruleSource") ?? "";
            Status = item.Value<int?>("status") ?? 0;
            StatusLabel = item.Value<string>("statusLabel") ?? "";
            IsRed = item.Value<bool?>("isRed") ?? false;
            Remark = item.Value<string>("remark") ?? "";
            SettledAt = Short(item.Value<string>("settledAt"));
            SettledBy = item.Value<string>("settledBy") ?? "";
            CreatedAt = Short(item.Value<string>("createdAt"));
        }

        /// <summary>
        /// Returns an empty string for null or empty input, otherwise the first 16 characters, or
        /// the whole value when it is shorter.
        /// </summary>
        private static string Short(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            return v.Length >= 16 ? v.Substring(0, 16) : v;
        }

        /// <summary>
        /// N2 uses the current culture's digit grouping and two decimals, so 1234.5 becomes
        /// 1,234.50 under an English culture.
        /// </summary>
        public string BaseAmountText => BaseAmount.ToString("N2");
        public string RateText => Rate.ToString("0.####") + "%";
        public string SplitAmountText => SplitAmount.ToString("N2");
        /// <summary>
        /// With an empty label, Status 2 and IsRed true, this gives 已作废 / 红冲. Any status other than
        /// 1 or 2 reads as 待结算.
        /// </summary>
        public string StatusText => (StatusLabel.Length > 0 ? StatusLabel : (Status == 1 ? "已结算" : Status == 2 ? "已作废" : "待结算")) + (IsRed ? " / 红冲" : "");
        /// <summary>
        /// Only the exact lowercase value sku counts as a separate configuration, and an empty or
        /// any other value reads as default.
        /// </summary>
        public string RuleSourceText => RuleSource == "sku" ? "SKU 单独配置" : "按默认";
    }
}
