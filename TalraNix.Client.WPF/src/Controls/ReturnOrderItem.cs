/*
 * Plain data holder for one line of a return order, carrying product, quantity, pricing and
 * discount values with no behavior of its own.
 */
namespace TalraNix.Client.WPF.Controls
{
    public class ReturnOrderItem
    {
        public int OrderItemId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double LineSubtotal { get; set; }
        public double OriginalPrice { get; set; }
        public double DiscountAmount { get; set; }
        public bool IsPackage { get; set; }
        /// <summary>
        /// Unless a creator sets them, DiscountRate starts at 100, ConversionRate at 1, and Unit as
        /// empty text.
        /// </summary>
        public double DiscountRate { get; set; } = 100d;
        public double ConversionRate { get; set; } = 1d;
        public string Unit { get; set; } = "";
    }
}
