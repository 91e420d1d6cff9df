/*
 * Maps server JSON rows for ticket payment and commission ledger entries into display models,
 * using the same null-to-default fallback as the order rows. Both constructors cut createdAt to
 * its first 16 characters when they store it, so CreatedAt already holds the shortened form.
 * Read-only text properties format amounts with N2 and turn flags into labels for the grid.
 */
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>券支付账流水行模型。金额以元为单位。</summary>
    public class TicketPaymentRow
    {
        public int Id { get; set; }
        public string OrderNo { get; set; } = "";
        public int Category { get; set; }
        public decimal WxAmount { get; set; }
        public decimal CardAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string MemberName { get; set; } = "";
        public string MemberCode { get; set; } = "";
        public string TradeNo { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";

        public TicketPaymentRow()
        {
        }

        /// <summary>
        /// Missing or JSON-null fields fall back to 0, 0m or an empty string, which leaves
        /// MemberCode non-null when MemberText reads its Length.
        /// </summary>
        public TicketPaymentRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            OrderNo = item.Value<string>("orderNo") ?? "";
            Category = item.Value<int?>("category") ?? 0;
            WxAmount = item.Value<decimal?>("wxAmount") ?? 0m;
            CardAmount = item.Value<decimal?>("cardAmount") ?? 0m;
            TotalAmount = item.Value<decimal?>("totalAmount") ?? 0m;
            MemberName = item.Value<string>("memberName") ?? "";
            MemberCode = item.Value<string>("memberCode") ?? "";
            TradeNo = item.Value<string>("tradeNo") ?? "";
            Remark = item.Value<string>("remark") ?? "";
            string created = item.Value<string>("createdAt") ?? "";
            // The cut happens here, so the full createdAt is not kept. A 19-character value keeps
            // its first 16 characters, and shorter ones stay as they are.
            CreatedAt = created.Length >= 16 ? created.Substring(0, 16) : created;
        }

        /// <summary>
        /// Category has no label mapping, so 3 displays as 分类 3.
        /// </summary>
        public string CategoryText => "分类 " + Category;
        public string WxText => WxAmount.ToString("N2");
        public string CardText => CardAmount.ToString("N2");
        public string TotalText => TotalAmount.ToString("N2");
        /// <summary>
        /// A non-empty member code comes before the name, separated by a space; otherwise only the
        /// name shows.
        /// </summary>
        public string MemberText => MemberCode.Length > 0 ? MemberCode + " " + MemberName : MemberName;
    }

    /// <summary>券佣金流水行模型。金额以元为单位。</summary>
    public class TicketCommissionRow
    {
        public int Id { get; set; }
        public string OrderNo { get; set; } = "";
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";
        public decimal Commission { get; set; }
        public bool IsStore { get; set; }
        public bool IsPay { get; set; }
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";

        public TicketCommissionRow()
        {
        }

        public TicketCommissionRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            OrderNo = item.Value<string>("orderNo") ?? "";
            UserId = item.Value<string>("userId") ?? "";
            UserName = item.Value<string>("userName") ?? "";
            Commission = item.Value<decimal?>("commission") ?? 0m;
            IsStore = item.Value<bool?>("isStore") ?? false;
            IsPay = item.Value<bool?>("isPay") ?? false;
            Remark = item.Value<string>("remark") ?? "";
            string created = item.Value<string>("createdAt") ?? "";
            // Applies the same 16-character cut as the payment row.
            CreatedAt = created.Length >= 16 ? created.Substring(0, 16) : created;
        }

        public string CommissionText => Commission.ToString("N2");
        /// <summary>
        /// Shows a blank when false, so only store commissions carry a mark.
        /// </summary>
        public string StoreText => IsStore ? "是" : "";
        /// <summary>
        /// A false or missing isPay reads 未结算.
        /// </summary>
        public string PayText => IsPay ? "已结算" : "未结算";
    }
}
