/*
 * Plain data carriers for a sale or return receipt and for a member recharge receipt; they hold no
 * logic, and every string property starts as an empty string rather than null. Sale amounts are
 * decimal while recharge amounts are double.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 销售小票数据。
    /// </summary>
    public class SaleReceiptItem
    {
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string ProductCode { get; set; } = "";
        public string Category { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal Price { get; set; }
        public decimal OriginalPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal Subtotal { get; set; }
    }

    public class SaleReceiptData
    {
        /// <summary>
        /// When true the receipt describes a return rather than a sale; nothing in this class
        /// changes any amount based on it.
        /// </summary>
        public bool IsReturn { get; set; }
        public string OrderNo { get; set; } = "";
        public string Time { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string Cashier { get; set; } = "";
        public string Salesperson { get; set; } = "";

        public string MemberName { get; set; } = "";
        public string MemberCode { get; set; } = "";
        public string MemberPhone { get; set; } = "";

        /// <summary>
        /// Each line carries its own quantity, price, original price, discount and subtotal, which
        /// nothing here checks against the order totals.
        /// </summary>
        public List<SaleReceiptItem> Items { get; set; } = new List<SaleReceiptItem>();

        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Promotion { get; set; }
        public decimal Rounding { get; set; }
        public decimal Receivable { get; set; }
        public decimal Received { get; set; }
        public decimal Change { get; set; }
        public decimal PointsUsed { get; set; }
        public decimal PointsEarned { get; set; }
        public decimal MemberBalance { get; set; }
        /// <summary>
        /// Starts at 100, the same default the parked member snapshot uses for its discount rate.
        /// </summary>
        public double DiscountRate { get; set; } = 100;

        public string PayMethodName { get; set; } = "";
        /// <summary>
        /// A list of pairs rather than a dictionary, so entries keep their order and one payment
        /// name may appear more than once.
        /// </summary>
        public List<KeyValuePair<string, decimal>> PayEntries { get; set; } = new List<KeyValuePair<string, decimal>>();
        public bool HasCashReceived { get; set; }

        public string StatusText { get; set; } = "";
        public string Remark { get; set; } = "";
        public string TransactionNo { get; set; } = "";
        public string PayChannel { get; set; } = "";
        public string OrderTypeText { get; set; } = "";
    }

    /// <summary>
    /// 充值小票数据。
    /// </summary>
    public class RechargeReceiptData
    {
        public string DocNo { get; set; } = "";
        public string Time { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string Cashier { get; set; } = "";

        public string MemberName { get; set; } = "";
        public string MemberCode { get; set; } = "";
        public string MemberPhone { get; set; } = "";
        public string MemberCard { get; set; } = "";
        public string Category { get; set; } = "";
        public string Gender { get; set; } = "";

        public double Amount { get; set; }
        public double Gift { get; set; }
        /// <summary>
        /// Balances before and after are stored as given; nothing here relates them to Amount or
        /// Gift.
        /// </summary>
        public double BeforeBalance { get; set; }
        public double AfterBalance { get; set; }
        public string PayMethod { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string Remark { get; set; } = "";
        public string Auditor { get; set; } = "";
        public string TransactionNo { get; set; } = "";
    }
}
