/*
 * Holds one bill row whose offset amount is edited through binding; only OffsetAmount raises
 * PropertyChanged, so setting other properties does not refresh bound views.
 */
using System.ComponentModel;

namespace TalraNix.Client.WPF.Controls {
    public class OffsetBillRow : INotifyPropertyChanged {
        public int BillId { get; set; }
        public string BillNo { get; set; } = "";
        public string SourceNo { get; set; } = "";
        public double RemainAmount { get; set; }
        public string CreatedAt { get; set; } = "";

        private double _offsetAmount = 0;
        public double OffsetAmount {
            get => _offsetAmount;
            set {
                // Changes under 0.0001 are ignored, so setting 10.00 to 10.00005 raises no
                // notification.
                if (System.Math.Abs(_offsetAmount - value) < 0.0001) return;
                _offsetAmount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetAmount)));
                // OffsetAmountText is computed from the field, so it needs its own notification to
                // refresh.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetAmountText)));
            }
        }

        // Display strings
        public string RemainAmountText => RemainAmount.ToString("N2");
        public string OffsetAmountText => _offsetAmount.ToString("N2");

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
