/*
 * Defines the parked-order model and a stateless wrapper around the /api/parked-orders endpoints.
 * AddAsync posts a cart with its summary fields at the top level and discounts, points and a
 * member snapshot nested under "state"; LoadAllAsync reads that same shape back into ParkedOrder
 * objects. RemoveAsync deletes by the database id the server assigned. ParkedOrder's text
 * properties format item count, amount and member for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 挂单中保存的会员信息快照。
    /// </summary>
    public class ParkedMemberSnapshot
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        public string CardNo { get; set; } = "";
        public string MemberCode { get; set; } = "";
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = "";
        /// <summary>
        /// Initializers such as DiscountRate and PointsToYuan at 100 remain when the member JSON
        /// being deserialized lacks those fields.
        /// </summary>
        public double DiscountRate { get; set; } = 100;
        public double Balance { get; set; }
        public double SpecialBalance { get; set; }
        public double Points { get; set; }
        public double PointsPerYuan { get; set; }
        public double PointsToYuan { get; set; } = 100;
        public bool HasMemberPrice { get; set; }
        public int MemberPriceLevel { get; set; }
    }

    /// <summary>
    /// 单个挂单的数据。
    /// </summary>
    public class ParkedOrder
    {
        public int DbId { get; set; }
        public string CreatedAt { get; set; } = "";
        public List<CartItem> Items { get; set; } = new List<CartItem>();
        public decimal TotalAmount { get; set; }
        public decimal OrderDiscountAmount { get; set; }
        public decimal OrderAdjustDiscount { get; set; }
        public double PointsUsed { get; set; }
        public double PointsDeductedAmount { get; set; }
        public ParkedMemberSnapshot Member { get; set; }

        /// <summary>
        /// Quantities are summed and formatted with up to two decimals, so items of 1.5 and 2 give
        /// "共 3.5 件"; a null Items list counts as 0.
        /// </summary>
        public string ItemCountText => "共 " + (Items?.Sum(i => i.Quantity) ?? 0).ToString("0.##") + " 件";
        public string AmountText => "¥" + TotalAmount.ToString("0.00");
        /// <summary>
        /// Falls back through name, member code, card number and category name, and shows "-" when
        /// there is no member, its Id is 0 or less, or every one of those fields is empty.
        /// </summary>
        public string MemberText
        {
            get
            {
                if (Member == null || Member.Id <= 0) return "-";
                if (!string.IsNullOrEmpty(Member.Name)) return Member.Name;
                if (!string.IsNullOrEmpty(Member.MemberCode)) return Member.MemberCode;
                if (!string.IsNullOrEmpty(Member.CardNo)) return Member.CardNo;
                if (!string.IsNullOrEmpty(Member.CategoryName)) return Member.CategoryName;
                return "-";
            }
        }
    }

    /// <summary>
    /// 挂单存储 — 从服务器 API 读取/写入挂单。
    /// </summary>
    public static class ParkedOrderStore
    {
        /// <summary>
        /// Builds the list from the server's data array; an empty response, a success flag that is
        /// not true, or a missing array all give an empty list. Exceptions from the request or from
        /// parsing are not caught here and reach the caller.
        /// </summary>
        public static async Task<List<ParkedOrder>> LoadAllAsync(int accountId, int storeId)
        {
            var list = new List<ParkedOrder>();
            string raw = await ApiHelper.GetAsync(
                $"/api/parked-orders?accountId={accountId}&storeId={storeId}", 10000);
            if (string.IsNullOrEmpty(raw)) return list;

            JObject root = JObject.Parse(raw);

            if (!(root.Value<bool?>("success") == true)) return list;
            if (!(root["data"] is JArray arr)) return list;

            foreach (var item in arr)
            {
                // A missing state object is replaced by an empty one, so its discount and points
                // fields read as 0 and Member as null; an explicit JSON null member also gives
                // null.
                var state = item["state"] as JObject ?? new JObject();
                // A missing id leaves DbId at 0, which RemoveAsync later rejects.
                list.Add(new ParkedOrder
                {
                    DbId = item.Value<int?>("id") ?? 0,
                    CreatedAt = item.Value<string>("createdAt") ?? "",
                    TotalAmount = item.Value<decimal?>("totalAmount") ?? 0m,
                    Items = item["items"]?.ToObject<List<CartItem>>() ?? new List<CartItem>(),
                    OrderDiscountAmount = state.Value<decimal?>("orderDiscountAmount") ?? 0m,
                    OrderAdjustDiscount = state.Value<decimal?>("orderAdjustDiscount") ?? 0m,
                    PointsUsed = state.Value<double?>("pointsUsed") ?? 0,
                    PointsDeductedAmount = state.Value<double?>("pointsDeductedAmount") ?? 0,
                    Member = (state["member"]?.Type == JTokenType.Null ? null : state["member"]?.ToObject<ParkedMemberSnapshot>())
                });
            }
            return list;
        }

        /// <summary>
        /// 添加挂单，返回服务端分配的数据库 Id，失败返回 -1。
        /// </summary>
        public static async Task<int> AddAsync(ParkedOrder order, int accountId, string accountName, int storeId)
        {
            var body = new JObject
            {
                ["orderDiscountAmount"] = order.OrderDiscountAmount,
                ["orderAdjustDiscount"] = order.OrderAdjustDiscount,
                ["pointsUsed"] = order.PointsUsed,
                ["pointsDeductedAmount"] = order.PointsDeductedAmount,
                ["member"] = order.Member == null ? JValue.CreateNull() : JToken.FromObject(order.Member),
            };
            // Summary fields sit beside the items at the top level, with amounts and item count
            // converted to double; the nested state object carries the fields LoadAllAsync reads
            // back from "state".
            var wrapper = new JObject
            {
                ["accountId"] = accountId,
                ["accountName"] = accountName ?? "",
                ["storeId"] = storeId,
                ["itemCount"] = (double)(order.Items?.Sum(i => i.Quantity) ?? 0),
                ["totalAmount"] = (double)order.TotalAmount,
                ["memberId"] = order.Member?.Id ?? 0,
                ["memberName"] = order.Member?.Name ?? "",
                ["items"] = JArray.FromObject(order.Items ?? new List<CartItem>()),
                ["state"] = body,
            };

            string raw = await ApiHelper.PostAsync("/api/parked-orders", wrapper.ToString());
            if (string.IsNullOrEmpty(raw)) return -1;
            var resp = JObject.Parse(raw);
            if (!(resp.Value<bool?>("success") == true)) return -1;
            // Returns -1 for an empty response, a success flag that is not true, or a response
            // without an id.
            return resp.Value<int?>("id") ?? -1;
        }

        /// <summary>
        /// 删除挂单。
        /// </summary>
        public static async Task<bool> RemoveAsync(int dbId)
        {
            // Ids of 0 or less, such as the DbId of an entry loaded without an id, return false
            // without sending a request.
            if (dbId <= 0) return false;
            string raw = await ApiHelper.DeleteAsync($"/api/parked-orders/{dbId}");
            if (string.IsNullOrEmpty(raw)) return false;
            var resp = JObject.Parse(raw);
            return (resp.Value<bool?>("success") ?? false);
        }
    }
}
