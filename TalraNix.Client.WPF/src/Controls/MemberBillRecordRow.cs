/*
 * Holds one member bill record read from a JSON token, then turns the raw values into display
 * text. Missing string fields become empty strings and missing numbers become zero. No field is
 * checked or validated.
 */
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public class MemberBillRecordRow
    {
        public string MemberCode { get; set; }
        public string MemberName { get; set; }
        public int ChangeWay { get; set; }
        public decimal BillAmount { get; set; }
        public decimal PreBillAmount { get; set; }
        public int Status { get; set; }
        public string SourceId { get; set; }
        public string RetailOrderId { get; set; }
        public string PayCodeName { get; set; }
        public string OnlinePayNo { get; set; }
        public string Remark { get; set; }
        public string CreatedAt { get; set; }

        public string MemberText => string.IsNullOrEmpty(MemberCode) ? MemberName : MemberCode + " " + MemberName;
        public string ChangeText => ChangeWay == 1 ? "增加" : "减少";
        /// <summary>
        /// Only ChangeWay 1 gets a plus sign; any other value, including 0 from a missing key, gets
        /// a minus. For example, BillAmount 1234.5 with ChangeWay 2 gives "-1,234.50" under an
        /// en-US culture, because N2 groups digits by the current culture.
        /// </summary>
        public string BillAmountText => (ChangeWay == 1 ? "+" : "-") + BillAmount.ToString("N2");
        public string PreBillAmountText => PreBillAmount.ToString("N2");
        /// <summary>
        /// Status 1 maps to the fixed label; any other code is shown with its number, so 3 becomes
        /// "状态 3".
        /// </summary>
        public string StatusText => Status == 1 ? "正常" : "状态 " + Status;

        public MemberBillRecordRow() { }
        public MemberBillRecordRow(JToken o)
        {
            MemberCode = o["memberCode"]?.ToString() ?? "";
            MemberName = o["memberName"]?.ToString() ?? "";
            ChangeWay = ApiHelper.SafeGetInt(o["changeWay"]);
            // The null-conditional covers an absent key, and Value<decimal?> turns a JSON null
            // into null, so both cases end as 0.
            BillAmount = o["billAmount"]?.Value<decimal?>() ?? 0;
            PreBillAmount = o["preBillAmount"]?.Value<decimal?>() ?? 0;
            Status = ApiHelper.SafeGetInt(o["status"]);
            SourceId = o["sourceId"]?.ToString() ?? "";
            RetailOrderId = o["retailOrderId"]?.ToString() ?? "";
            PayCodeName = o["payCodeName"]?.ToString() ?? "";
            OnlinePayNo = o["onlinePayNo"]?.ToString() ?? "";
            Remark = o["remark"]?.ToString() ?? "";
            CreatedAt = o["createdAt"]?.ToString() ?? "";
        }
    }
}
