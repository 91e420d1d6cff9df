/*
 * Holds one shop order payment record read from a JSON token and adds text forms of its amount and
 * status.
 */
using TalraNix.Client.WPF.Services;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls {
    public class ShopOrderPaymentRow {
        public ShopOrderPaymentRow() { }
        /// <summary>
        /// A missing key leaves the string property empty rather than null, so later display code
        /// gets text even when the JSON leaves fields out.
        /// </summary>
        public ShopOrderPaymentRow(JToken o) {
            OrderNo = o["orderNo"]?.ToString() ?? "";
            StoreName = o["storeName"]?.ToString() ?? "";
            MemberName = o["memberName"]?.ToString() ?? "";
            // A missing or null payAmount becomes 0.
            PayAmount = o["payAmount"]?.Value<decimal?>() ?? 0;
            PayCodeName = o["payCodeName"]?.ToString() ?? "";
            PayNo = o["payNo"]?.ToString() ?? "";
            OnlinePayNo = o["onlinePayNo"]?.ToString() ?? "";
            AuthNo = o["authNo"]?.ToString() ?? "";
            TradeNo = o["tradeNo"]?.ToString() ?? "";
            // 0 is passed as the fallback, and StatusText shows 0 as not successful.
            PayStatus = ApiHelper.SafeGetInt(o["payStatus"], 0);
            Remark = o["remark"]?.ToString() ?? "";
            CreatedAt = o["createdAt"]?.ToString() ?? "";
            CreatedBy = o["createdBy"]?.ToString() ?? "";
        }

        public string OrderNo { get; set; }
        public string StoreName { get; set; }
        public string MemberName { get; set; }
        public decimal PayAmount { get; set; }
        public string PayCodeName { get; set; }
        public string PayNo { get; set; }
        public string OnlinePayNo { get; set; }
        public string AuthNo { get; set; }
        public string TradeNo { get; set; }
        public int PayStatus { get; set; }
        public string Remark { get; set; }
        public string CreatedAt { get; set; }
        public string CreatedBy { get; set; }

        /// <summary>
        /// N2 uses the current culture's digit grouping with two decimals, so 1234.5 gives 1,234.50
        /// under an English culture.
        /// </summary>
        public string PayAmountText => PayAmount.ToString("N2");
        /// <summary>
        /// Only status 1 reads as success; every other value, 0 included, reads as not successful.
        /// </summary>
        public string StatusText => PayStatus == 1 ? "成功" : "未成功";
    }
}
