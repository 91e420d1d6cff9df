/*
 * Holds one commission customer as a flat row built from a JSON object, with text properties that
 * turn the numeric type, the sync flag and the status into display labels.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public class CommissionCustomerRow
    {
        public string CustomerNo { get; set; }
        public string Title { get; set; }
        public string Pinyin { get; set; }
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public int CustomerType { get; set; }
        public bool IsSyncWx { get; set; }
        public int Status { get; set; }
        public string StoreName { get; set; }
        public string Remark { get; set; }

        /// <summary>
        /// Type 0 shows the default label; any other value shows its number, so type 3 reads "类型
        /// 3".
        /// </summary>
        public string TypeText => CustomerType == 0 ? "默认" : $"类型 {CustomerType}";
        public string SyncWxText => IsSyncWx ? "是" : "否";
        /// <summary>
        /// Only status 1 counts as enabled; 0, 2 or any other value reads as disabled.
        /// </summary>
        public string StatusText => Status == 1 ? "启用" : "停用";

        public CommissionCustomerRow() { }

        /// <summary>
        /// Missing string fields become empty strings rather than null, the two numeric fields go
        /// through ApiHelper.SafeGetInt, and a missing sync flag is false.
        /// </summary>
        public CommissionCustomerRow(JToken o)
        {
            CustomerNo = o["customerNo"]?.ToString() ?? "";
            Title = o["title"]?.ToString() ?? "";
            Pinyin = o["pinyin"]?.ToString() ?? "";
            AccountId = o["accountId"]?.ToString() ?? "";
            AccountName = o["accountName"]?.ToString() ?? "";
            CustomerType = ApiHelper.SafeGetInt(o["customerType"]);
            IsSyncWx = o["isSyncWx"]?.Value<bool>() ?? false;
            Status = ApiHelper.SafeGetInt(o["status"]);
            StoreName = o["storeName"]?.ToString() ?? "";
            Remark = o["remark"]?.ToString() ?? "";
        }
    }
}
