/*
 * Plain row objects built from Newtonsoft JSON tokens for shop and mall screens: buy-limit
 * windows, orders, order lines, flattened order-detail export rows and per-store split settings.
 * Each JSON-reading constructor pulls named fields off one token and falls back to 0, false or an
 * empty string when a field is missing or null, so the typed properties never end up null. Derived
 * text properties compute display labels and formatted numbers from the stored codes and amounts
 * each time they are read. The parameterless constructors and public setters let rows be built
 * empty and filled by assignment, which is the only way ShopSplitStoreRow gets data.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public class BuyLimitWindowRow
    {
        public BuyLimitWindowRow() { }

        /// <summary>
        /// Only the three timestamp fields go through Short; the other strings are kept as they
        /// arrive, and absent numbers or flags become 0 or false.
        /// </summary>
        public BuyLimitWindowRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            StoreName = item.Value<string>("storeName") ?? "";
            StartAt = Short(item.Value<string>("startAt"));
            EndAt = Short(item.Value<string>("endAt"));
            IsAuto = item.Value<bool?>("isAuto") ?? false;
            Status = item.Value<int?>("status") ?? 0;
            AuditStatus = item.Value<int?>("auditStatus") ?? 0;
            OperatorName = item.Value<string>("operatorName") ?? "";
            Remark = item.Value<string>("remark") ?? "";
            CreatedAt = Short(item.Value<string>("createdAt"));
        }

        /// <summary>
        /// Cuts a timestamp to its first 16 characters, so a 19-character "yyyy-MM-dd HH:mm:ss"
        /// value loses its seconds. Null or empty input gives "", and shorter strings come back
        /// unchanged.
        /// </summary>
        private static string Short(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            return v.Length >= 16 ? v.Substring(0, 16) : v;
        }

        public int Id { get; set; }
        public bool IsAuto { get; set; }
        public int Status { get; set; }
        public int AuditStatus { get; set; }
        public string StoreName { get; set; } = "";
        public string StartAt { get; set; } = "";
        public string EndAt { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";

        public string AutoText
        {
            // Chooses between the two labels on IsAuto alone; the stored times are not consulted.
            get { return IsAuto ? "按时间段自动" : "手动开关"; }
        }

        public string StatusText
        {
            get
            {
                // Only codes 0 and 2 have labels; any other code, such as 1, falls through to a
                // generic "状态 1" text.
                if (Status == 0) return "未启用";
                if (Status == 2) return "已启用";
                return "状态 " + Status;
            }
        }

        public string AuditText
        {
            // Only 1 counts as audited, so the default 0 and any unknown code both show the
            // not-audited label.
            get { return AuditStatus == 1 ? "已审核" : "未审核"; }
        }
    }

    public class ShopOrderRow
    {
        public ShopOrderRow() { }

        /// <summary>
        /// Unlike ShippedAt, CreatedAt is stored in full rather than shortened. ItemCount is not
        /// read here and stays 0 unless assigned afterwards.
        /// </summary>
        public ShopOrderRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            OrderNo = item.Value<string>("orderNo") ?? "";
            CreatedAt = item.Value<string>("createdAt") ?? "";
            StoreName = item.Value<string>("storeName") ?? "";
            MemberName = item.Value<string>("memberName") ?? "";
            MemberPhone = item.Value<string>("memberPhone") ?? "";
            Amount = item.Value<decimal?>("amount") ?? 0;
            CardAmount = item.Value<decimal?>("cardAmount") ?? 0;
            IntegralAmount = item.Value<decimal?>("integralAmount") ?? 0;
            Status = item.Value<int?>("status") ?? 0;
            Rstatus = item.Value<int?>("rstatus") ?? 0;
            Source = item.Value<int?>("source") ?? 0;
            ReceiverName = item.Value<string>("receiverName") ?? "";
            ReceiverPhone = item.Value<string>("receiverPhone") ?? "";
            ReceiverAddress = item.Value<string>("receiverAddress") ?? "";
            DeliveryType = item.Value<int?>("deliveryType") ?? 0;
            DeliveryNo = item.Value<string>("deliveryNo") ?? "";
            DeliveryRemark = item.Value<string>("deliveryRemark") ?? "";
            ShippedAt = Short(item.Value<string>("shippedAt"));
            Remark = item.Value<string>("remark") ?? "";
        }

        private static string Short(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            return v.Length >= 16 ? v.Substring(0, 16) : v;
        }

        public int Id { get; set; }
        public string OrderNo { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string MemberName { get; set; } = "";
        public string MemberPhone { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal CardAmount { get; set; }
        public decimal IntegralAmount { get; set; }
        public int Status { get; set; }
        public int Rstatus { get; set; }
        public int Source { get; set; }
        public string ReceiverName { get; set; } = "";
        public string ReceiverPhone { get; set; } = "";
        public string ReceiverAddress { get; set; } = "";
        public int DeliveryType { get; set; }
        public int ItemCount { get; set; }
        public string DeliveryNo { get; set; } = "";
        public string DeliveryRemark { get; set; } = "";
        public string ShippedAt { get; set; } = "";
        public string Remark { get; set; } = "";

        /// <summary>
        /// N2 gives two decimals with group separators under the current culture, so 1234.5 shows
        /// as "1,234.50" in an en-US culture.
        /// </summary>
        public string AmountText { get { return Amount.ToString("N2"); } }
        public string CardAmountText { get { return CardAmount.ToString("N2"); } }
        public string IntegralAmountText { get { return IntegralAmount.ToString("N2"); } }
        /// <summary>
        /// Trim drops the joining space when one part is empty, so a name "A" with an empty phone
        /// gives "A", and two empty parts give "".
        /// </summary>
        public string ReceiverText { get { return (ReceiverName + " " + ReceiverPhone).Trim(); } }
        /// <summary>
        /// Only type 1 is treated as store pickup; the default 0 and any other value show the
        /// home-delivery label.
        /// </summary>
        public string DeliveryTypeText { get { return DeliveryType == 1 ? "到店自提" : "配送上门"; } }
        public string DeliveryText
        {
            // The tracking number wins when present; otherwise the delivery remark is shown, and
            // if both are empty the cell is "".
            get { return DeliveryNo.Length > 0 ? DeliveryNo : DeliveryRemark; }
        }

        public string StatusText
        {
            get
            {
                string s;
                // Case order follows the order flow rather than numeric order (7 sits between 2
                // and 3); unlisted codes, such as 8, give "状态 8".
                switch (Status)
                {
                    case 0: s = "待付款"; break;
                    case 1: s = "已付款待接单"; break;
                    case 2: s = "待发货"; break;
                    case 7: s = "已发货待收货"; break;
                    case 3: s = "已完成"; break;
                    case 4: s = "异常"; break;
                    case 5: s = "待退款"; break;
                    case 6: s = "已退款"; break;
                    case 50: s = "已取消"; break;
                    default: s = "状态 " + Status; break;
                }
                // The returned-goods suffix is added whatever the base status, so Status 3 with
                // Rstatus 10 reads "已完成 / 已退货".
                if (Rstatus == 10) return s + " / 已退货";
                return s;
            }
        }

        public string SourceText
        {
            get
            {
                // Only codes 20, 2 and 30 are named; the default 0 from a missing field shows as
                // "来源 0".
                switch (Source)
                {
                    case 20: return "微信小程序";
                    case 2: return "后台下单";
                    case 30: return "其他渠道";
                    default: return "来源 " + Source;
                }
            }
        }
    }

    public class ShopOrderItemRow
    {
        public ShopOrderItemRow() { }

        /// <summary>
        /// Same default-on-missing pattern as the order row; no timestamps here, so nothing is
        /// shortened.
        /// </summary>
        public ShopOrderItemRow(JToken item)
        {
            LineNo = item.Value<int?>("lineNo") ?? 0;
            ProductName = item.Value<string>("productName") ?? "";
            UnitName = item.Value<string>("unitName") ?? "";
            Quantity = item.Value<decimal?>("quantity") ?? 0;
            Price = item.Value<decimal?>("price") ?? 0;
            MemberPrice = item.Value<decimal?>("memberPrice") ?? 0;
            Amount = item.Value<decimal?>("amount") ?? 0;
            IntegralAmount = item.Value<decimal?>("integralAmount") ?? 0;
            GetIntegral = item.Value<decimal?>("getIntegral") ?? 0;
            IsGift = item.Value<bool?>("isGift") ?? false;
            Remark = item.Value<string>("remark") ?? "";
        }

        public int LineNo { get; set; }
        public string ProductName { get; set; } = "";
        public string UnitName { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal MemberPrice { get; set; }
        public decimal Amount { get; set; }
        public decimal IntegralAmount { get; set; }
        public decimal GetIntegral { get; set; }
        public bool IsGift { get; set; }
        public string Remark { get; set; } = "";

        /// <summary>
        /// "0.###" keeps up to three decimals, drops trailing zeros and adds no group separators,
        /// so 2.500 gives "2.5", 1.23456 gives "1.235" and 3 gives "3".
        /// </summary>
        public string QuantityText { get { return Quantity.ToString("0.###"); } }
        public string PriceText { get { return Price.ToString("N2"); } }
        public string MemberPriceText { get { return MemberPrice.ToString("N2"); } }
        public string AmountText { get { return Amount.ToString("N2"); } }
        public string IntegralAmountText { get { return IntegralAmount.ToString("N2"); } }
        /// <summary>
        /// Uses the same "0.###" pattern as the quantity rather than the N2 used for money amounts.
        /// </summary>
        public string GetIntegralText { get { return GetIntegral.ToString("0.###"); } }
        /// <summary>
        /// Non-gift lines show an empty cell instead of a "no" label.
        /// </summary>
        public string GiftText { get { return IsGift ? "是" : ""; } }
    }

    public class ShopOrderDetailExportRow
    {
        public ShopOrderDetailExportRow() { }

        /// <summary>
        /// Puts order-level fields and one line's fields into a single flat row. Status, source and
        /// delivery type arrive as ready-made text instead of being derived from codes as
        /// ShopOrderRow does, timestamps are stored unshortened, and quantity, price and amount are
        /// read as double rather than decimal.
        /// </summary>
        public ShopOrderDetailExportRow(JToken item)
        {
            OrderNo = item.Value<string>("orderNo") ?? "";
            CreatedAt = item.Value<string>("createdAt") ?? "";
            StoreName = item.Value<string>("storeName") ?? "";
            MemberName = item.Value<string>("memberName") ?? "";
            MemberPhone = item.Value<string>("memberPhone") ?? "";
            StatusText = item.Value<string>("statusText") ?? "";
            SourceText = item.Value<string>("sourceText") ?? "";
            DeliveryTypeText = item.Value<string>("deliveryTypeText") ?? "";
            DeliveryNo = item.Value<string>("deliveryNo") ?? "";
            ShippedAt = item.Value<string>("shippedAt") ?? "";
            CompletedAt = item.Value<string>("completedAt") ?? "";
            LineNo = item.Value<int?>("lineNo") ?? 0;
            ProductName = item.Value<string>("productName") ?? "";
            UnitName = item.Value<string>("unitName") ?? "";
            Quantity = item.Value<double?>("quantity") ?? 0;
            Price = item.Value<double?>("price") ?? 0;
            Amount = item.Value<double?>("amount") ?? 0;
        }

        public string OrderNo { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string MemberName { get; set; } = "";
        public string MemberPhone { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string SourceText { get; set; } = "";
        public string DeliveryTypeText { get; set; } = "";
        public string DeliveryNo { get; set; } = "";
        public string ShippedAt { get; set; } = "";
        public string CompletedAt { get; set; } = "";
        public int LineNo { get; set; }
        public string ProductName { get; set; } = "";
        public string UnitName { get; set; } = "";
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double Amount { get; set; }
    }

    /// <summary>
    /// Has no JSON constructor; it is filled purely through its setters. RateText holds the rate as
    /// text and starts at "0" rather than empty.
    /// </summary>
    public class ShopSplitStoreRow
    {
        public int StoreId { get; set; }
        public string StoreName { get; set; } = "";
        public string ReceiverNo { get; set; } = "";
        public string RateText { get; set; } = "0";
        public string Remark { get; set; } = "";
    }
}
