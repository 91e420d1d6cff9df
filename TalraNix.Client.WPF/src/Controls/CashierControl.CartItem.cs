/*
 * Holds the cashier's cart and payment data. CartItem stores one product line: its price,
 * quantity, unit, discount and catalogue details. From these it derives a rounded subtotal and
 * display strings. CategoryNode holds a category with an optional parent ID. Two classes nested in
 * CashierControl serve combined payments: one records each confirmed scan channel, and one gathers
 * the whole order for saving, deducting member balance and printing the receipt.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public class CartItem
    {
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public decimal Price { get; set; }
        /// <summary>
        /// Quantity is a decimal, so fractional amounts are kept. For example, 1.2500 shows as
        /// "1.25", and Subtotal gives 3.99 × 1.25 = 4.9875, rounded to 4.99.
        /// </summary>
        public decimal Quantity { get; set; }
        public string Unit { get; set; } = "";
        /// <summary>原价（折扣前的价格）</summary>
        public decimal OriginalPrice { get; set; }
        /// <summary>计价方式</summary>
        public int PricingType { get; set; } = 1;
        /// <summary>折扣率（100=无折扣）</summary>
        public decimal DiscountRate { get; set; } = 100;
        public int ProductId { get; set; }   // 产品ID
        public int CategoryId { get; set; }  // 分类ID

        #region 商品明细列需要的额外字段
        /// <summary>折扣金额</summary>
        public decimal DiscountAmount { get; set; }
        /// <summary>类别名</summary>
        public string CategoryName { get; set; }
        /// <summary>品牌名</summary>
        public string BrandName { get; set; }
        /// <summary>规格</summary>
        public string Spec { get; set; }
        /// <summary>商品编码</summary>
        public string ProductCode { get; set; }
        /// <summary>换算率/单位倍率（默认 1）</summary>
        public decimal ConversionRate { get; set; } = 1m;
        /// <summary>拼音首字母</summary>
        public string MnemonicCode { get; set; }
        /// <summary>是否是组合商品</summary>
        public bool IsPackage { get; set; }
        #endregion

        // 小计（保留两位小数）
        public decimal Subtotal => Math.Round(Price * Quantity, 2);

        // 价格展示（原价 → 现价）
        public string PriceTag
        {
            get
            {
                // An arrow form shows whenever the two prices differ. For example, OriginalPrice
                // 10 and Price 8.5 give "¥10.00→¥8.50", while equal prices give "¥10.00".
                // OriginalPrice defaults to 0, so an item that never sets it shows "¥0.00→" before
                // any nonzero price.
                if (Price != OriginalPrice)
                    return $"¥{OriginalPrice:0.00}→¥{Price:0.00}";
                return $"¥{Price:0.00}";
            }
        }

        // 数量显示（去除小数点末尾的0）
        public string QuantityDisplay => Quantity.ToString("0.####");
    }

    /// <summary>
    /// 分类节点
    /// </summary>
    public class CategoryNode
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>父分类ID（null=顶级分类）</summary>
        public int? ParentId { get; set; }
    }

    public partial class CashierControl : UserControl
    {
        /// <summary>合并支付中，某一种扫码方式已确认的明细（用于整单聚合）</summary>
        internal sealed class ComboScanEntry
        {
            public string Channel = "";
            public string OrderNo = "";
            public string TradeNo = "";
            public decimal Amount;
            public DateTime PaidAt;
        }

        /// <summary>合并支付确认成功时的聚合上下文（供保存订单、扣减会员余额、打印小票使用）</summary>
        internal sealed class ComboScanContext
        {
            public List<ComboPayEntry> Entries = new List<ComboPayEntry>();
            /// <summary>
            /// PrintCart has no initializer, so it stays null until the caller assigns it.
            /// </summary>
            public List<CartItem> PrintCart;
            public int MemberId;
            public List<int> CartCategoryIds = new List<int>();
            public decimal TotalAmount;
            public decimal ActualAmount;
            public decimal Rounding;
            public decimal Discount;
            public decimal CashReceived;
            public decimal PointsEarned;
        }
    }
}
