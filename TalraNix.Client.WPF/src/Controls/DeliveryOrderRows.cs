using System.ComponentModel;
using System.Windows;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>列表行数据</summary>
    public class DeliveryOrderRow : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; }

        public int OutStoreId { get; set; }
        public string OutStoreName { get; set; }
        public int InStoreId { get; set; }
        public string InStoreName { get; set; }
        public string Status { get; set; }
        public string OperatorName { get; set; }
        public string CreatedAt { get; set; }
        public string Remark { get; set; }
        public int ItemCount { get; set; }
        public double TotalQuantity { get; set; }
        public int ReceiveStatus { get; set; }

        /// <summary>
        /// Any Status other than "approved", including null or "pending", shows as pending audit.
        /// </summary>
        public string StatusText => Status == "approved" ? "已审核" : "待审核";
        /// <summary>
        /// Shows a dash until the order is approved; after that a ReceiveStatus of 1 means
        /// received, and any other value means awaiting receipt.
        /// </summary>
        public string ReceiveText { get { if (Status != "approved") return "—"; return ReceiveStatus == 1 ? "已收货" : "待收货"; } }
        public string ItemCountText => $"{ItemCount} 种";
        /// <summary>
        /// The "0.##" format keeps at most two decimals and drops trailing zeros, so 3.456 shows as
        /// "3.46" and 5.0 as "5".
        /// </summary>
        public string TotalQuantityText => TotalQuantity.ToString("0.##");
        /// <summary>
        /// Audit and delete actions appear only for "pending"; an unrecognised status hides them
        /// even though StatusText calls it pending.
        /// </summary>
        public Visibility AuditVisibility => Status == "pending" ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DeleteVisibility => Status == "pending" ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The receive action stays visible only while an approved order has a ReceiveStatus other
        /// than 1.
        /// </summary>
        public Visibility ReceiveVisibility => Status == "approved" && ReceiveStatus != 1 ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>详情明细行数据</summary>
    public class DeliveryItemRow : INotifyPropertyChanged
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public string QuantityText
        {
            get => Quantity.ToString("0.##");
            // When parsing fails, TryParse leaves d at 0, so text like "abc" sets Quantity to 0;
            // parsing follows the current culture.
            set { double.TryParse(value, out double d); Quantity = d; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
