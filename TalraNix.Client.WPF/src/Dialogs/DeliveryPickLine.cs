/*
 * Carries one line chosen in the picking dialog back to the delivery or replenishment editor. It
 * keeps the source document number and line id next to the product details and the quantities.
 * String properties default to "" so editors can copy them without null checks.
 */
namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 拣货/引用弹窗回传的一行：来源单（采购入库 / 补货单）的一条明细，
    /// 由配送单、补货单编辑页转成本单明细行。
    /// </summary>
    public class DeliveryPickLine
    {
        /// <summary>来源类型：purchase = 采购入库单，replenish = 补货单</summary>
        public string SourceType { get; set; } = "";
        public string SourceNo { get; set; } = "";
        public int SourceItemId { get; set; }
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string Unit { get; set; } = "";
        /// <summary>本次提取数量</summary>
        public decimal Quantity { get; set; }
        /// <summary>补货单要货数量</summary>
        public decimal NeedQty { get; set; }
        /// <summary>补货单已发数量</summary>
        public decimal SentQty { get; set; }
    }
}
