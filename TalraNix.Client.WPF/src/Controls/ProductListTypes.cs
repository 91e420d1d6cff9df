/*
 * Defines two UI data types: a tree node that carries a category id, name and an "all" flag, and
 * an editable package row. The row keeps its prices as decimals and exposes each one through a
 * string property for text editing. Each getter formats the value, and each setter parses the
 * typed text and writes it back only when parsing succeeds, so invalid input keeps the old value.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using TalraNix.Shared;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 分类树节点（对齐安卓的 CategoryTreeNode）
    /// </summary>
    public class CategoryTreeNode : TreeViewItem
    {
        /// <summary>分类ID，-1代表"全部"</summary>
        public int CategoryId { get; set; }
        /// <summary>
        /// Defaults to an empty string, so a node created without a name never holds null.
        /// </summary>
        public string CategoryName { get; set; } = "";
        /// <summary>是否为"全部"节点</summary>
        public bool IsAllNode { get; set; }
    }

    // ============================================================
    // 扩展类型定义
    // ============================================================

    /// <summary>
    /// 扩展包装数据（对齐安卓的 PackageItemExtended）
    /// 在 PackageItem 基础上增加 UI 格式化属性
    /// </summary>
    public class PackageItemExtended
    {
        public int Id { get; set; }
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal ConversionRate { get; set; } = 1;
        public int ProductId { get; set; }
        public decimal PackagePrice { get; set; }
        public decimal CostPrice { get; set; }
        public decimal MemberPrice1 { get; set; }
        public decimal MemberPrice2 { get; set; }
        public decimal MemberPrice3 { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal DeliveryPrice { get; set; }
        public decimal MemberPrice4 { get; set; }
        public decimal MemberPrice5 { get; set; }
        public string MoreBarcodes { get; set; } = "";
        /// <summary>
        /// Has no initializer, so it stays null until a caller assigns a collection.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> UnitList { get; set; }

        /// <summary>
        /// Shows the rate with no decimal places, while the stored value keeps any fraction; for
        /// example, 12 displays as "12".
        /// </summary>
        public string ConversionRateText
        {
            get => ConversionRate.ToString("F0");
            set
            {
                // TryParse uses the current culture. Text that fails to parse, including an empty
                // string, leaves ConversionRate unchanged, so typing "abc" keeps the previous
                // rate.
                if (decimal.TryParse(value, out decimal result))
                    ConversionRate = result;
            }
        }
        /// <summary>
        /// Shows two decimals, so 3.5 displays as "3.50", while zero or a negative price displays
        /// as blank. Clearing the box does not reset the price to zero, because "" fails to parse
        /// and the old value stays.
        /// </summary>
        public string PriceText
        {
            get => PackagePrice > 0 ? PackagePrice.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    PackagePrice = result;
            }
        }
        /// <summary>
        /// Follows the same blank-when-not-positive display and keep-on-bad-input rules as
        /// PriceText.
        /// </summary>
        public string CostPriceText
        {
            get => CostPrice > 0 ? CostPrice.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    CostPrice = result;
            }
        }
        /// <summary>
        /// Follows the same pattern as PriceText; the other member, wholesale and delivery text
        /// properties below repeat it for their own fields.
        /// </summary>
        public string MemberPrice1Text
        {
            get => MemberPrice1 > 0 ? MemberPrice1.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    MemberPrice1 = result;
            }
        }
        public string MemberPrice2Text
        {
            get => MemberPrice2 > 0 ? MemberPrice2.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    MemberPrice2 = result;
            }
        }
        public string MemberPrice3Text
        {
            get => MemberPrice3 > 0 ? MemberPrice3.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    MemberPrice3 = result;
            }
        }
        public string WholesalePriceText
        {
            get => WholesalePrice > 0 ? WholesalePrice.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    WholesalePrice = result;
            }
        }
        public string DeliveryPriceText
        {
            get => DeliveryPrice > 0 ? DeliveryPrice.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    DeliveryPrice = result;
            }
        }
        public string MemberPrice4Text
        {
            get => MemberPrice4 > 0 ? MemberPrice4.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    MemberPrice4 = result;
            }
        }
        public string MemberPrice5Text
        {
            get => MemberPrice5 > 0 ? MemberPrice5.ToString("F2") : "";
            set
            {
                if (decimal.TryParse(value, out decimal result))
                    MemberPrice5 = result;
            }
        }
        /// <summary>
        /// Shortens the display of the extra barcodes: a 25-character value shows its first 20
        /// characters plus "...", while 20 or fewer characters show unchanged.
        /// </summary>
        public string MoreBarcodesText => MoreBarcodes.Length > 20 ? MoreBarcodes.Substring(0, 20) + "..." : MoreBarcodes;
    }
}
