/*
 * Holds one advance record as plain settable values for display, with each amount also given as a
 * two-decimal, thousands-grouped string; no change notifications are raised.
 */
namespace TalraNix.Client.WPF.Controls {
    public class OffsetAdvanceRow {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string BizDate { get; set; } = "";
        public double Amount { get; set; }
        public double UsedAmount { get; set; }
        /// <summary>
        /// Stored independently; nothing here derives it from Amount minus UsedAmount.
        /// </summary>
        public double AvailableAmount { get; set; }

        // Display strings
        public string AmountText => Amount.ToString("N2");
        public string UsedAmountText => UsedAmount.ToString("N2");
        public string AvailableText => AvailableAmount.ToString("N2");
    }
}
