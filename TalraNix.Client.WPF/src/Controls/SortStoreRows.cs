/*
 * Defines the row and option types that the sorting screens bind to: store options, rows in the
 * source order pool, order line items and allocation lines. Each row class exposes its quantities
 * as formatted *Text properties for display. Only the fields the UI edits raise PropertyChanged,
 * together with the text properties derived from them. The rest are plain properties set once when
 * the row is built.
 */
#pragma warning disable 1591
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// Id/Name pair for a store choice.
    /// </summary>
    public class SortStoreOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    // ==== 列表行:源单池 ====
    public class SortSourceRow : INotifyPropertyChanged
    {
        public int SourceId { get; set; }
        public string SourceNo { get; set; }
        public int TargetStoreId { get; set; }
        public string TargetStoreName { get; set; }
        public int ItemCount { get; set; }
        public double TotalQty { get; set; }
        public double SentQty { get; set; }
        public double RemainQty { get; set; }
        public string CreatedAt { get; set; }
        public string Remark { get; set; }

        private bool _checked;
        public bool Checked { get { return _checked; } set { _checked = value; OnPropertyChanged("Checked"); } }

        /// <summary>
        /// Quantities are shown with up to four decimals and no trailing zeros.
        /// </summary>
        public string TotalQtyText { get { return TotalQty.ToString("0.####"); } }
        public string SentQtyText { get { return SentQty.ToString("0.####"); } }
        public string RemainQtyText { get { return RemainQty.ToString("0.####"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    // ==== 列表行:单据明细 ====
    public class SortItemLine : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string Category { get; set; }
        public string Unit { get; set; }

        private double _quantity;
        public double Quantity
        {
            get { return _quantity; }
            // Raises change for all six dependent names, because RemainText and AmountText both
            // depend on this value.
            set { _quantity = value; RaiseChanged(); }
        }

        private double _pickedQty;
        public double PickedQty
        {
            get { return _pickedQty; }
            set { _pickedQty = value; RaiseChanged(); }
        }

        /// <summary>
        /// Price raises no change, so AmountText refreshes only when Quantity or PickedQty is set
        /// or RaiseChanged is called.
        /// </summary>
        public double Price { get; set; }
        public double Amount { get; set; }
        public int TargetStoreId { get; set; }
        public string TargetStoreName { get; set; }
        public string TargetNo { get; set; }
        public string SourceNo { get; set; }
        public int SourceItemId { get; set; }
        public string PickerName { get; set; }

        public string QuantityText { get { return Quantity.ToString("0.####"); } }
        public string PickedText { get { return PickedQty.ToString("0.####"); } }
        /// <summary>
        /// Remaining is clamped at zero: with Quantity 5 and PickedQty 7 it shows "0", not "-2".
        /// </summary>
        public string RemainText { get { return Math.Max(0, Quantity - PickedQty).ToString("0.####"); } }
        public string PriceText { get { return Price.ToString("0.00"); } }
        /// <summary>
        /// Computed from Quantity × Price rather than the stored Amount, so 3 × 2.5 shows "7.50"
        /// whatever Amount holds.
        /// </summary>
        public string AmountText { get { return (Quantity * Price).ToString("0.00"); } }

        /// <summary>
        /// Public so that callers can force the bound grid to re-read every quantity text after
        /// changing fields in bulk.
        /// </summary>
        public void RaiseChanged()
        {
            var h = PropertyChanged;
            if (h != null)
            {
                h(this, new PropertyChangedEventArgs("Quantity"));
                h(this, new PropertyChangedEventArgs("QuantityText"));
                h(this, new PropertyChangedEventArgs("PickedQty"));
                h(this, new PropertyChangedEventArgs("PickedText"));
                h(this, new PropertyChangedEventArgs("RemainText"));
                h(this, new PropertyChangedEventArgs("AmountText"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    // ==== 列表行:分配窗口 ====
    public class SortAllocationLine : INotifyPropertyChanged
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public int TargetStoreId { get; set; }
        public string TargetStoreName { get; set; }
        public string TargetNo { get; set; }

        private double _needQty;
        public double NeedQty
        {
            get { return _needQty; }
            set { _needQty = value; RaiseChanged(); }
        }

        /// <summary>
        /// Setting AllocQty does not update AllocQtyText on screen until the row is rebound.
        /// </summary>
        public double AllocQty { get; set; }

        public string NeedQtyText { get { return NeedQty.ToString("0.####"); } }
        public string AllocQtyText { get { return AllocQty.ToString("0.####"); } }

        /// <summary>
        /// Announces only NeedQty and NeedQtyText, matching the one notifying property.
        /// </summary>
        public void RaiseChanged()
        {
            var h = PropertyChanged;
            if (h != null)
            {
                h(this, new PropertyChangedEventArgs("NeedQty"));
                h(this, new PropertyChangedEventArgs("NeedQtyText"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
