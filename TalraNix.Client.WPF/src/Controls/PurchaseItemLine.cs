/*
 * Holds one editable line item (product, quantity, price, received quantity and batch dates) as a
 * bindable object. Each property setter stores its backing field and then raises PropertyChanged
 * with the property's name, so a WPF control bound to a list of these rows refreshes the edited
 * cell. Newtonsoft.Json serialises the public properties, except the two marked JsonIgnore.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using Microsoft.Win32;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// Property names are passed to OnPropertyChanged as string literals. If a property is renamed
    /// without also changing its literal, bindings on the new name stop receiving updates.
    /// </summary>
    public class PurchaseItemLine : INotifyPropertyChanged
    {
        private int _lineNo;
        private int _productId;
        /// <summary>
        /// Text fields start as empty strings, so a fresh line binds and serialises with "" instead
        /// of null.
        /// </summary>
        private string _productCode = "";
        private string _productName = "";
        private string _barcode = "";
        private string _categoryName = "";
        private string _unit = "";
        private string _searchKey = "";
        private string _spec = "";
        private double _quantity;
        private double _price;
        private double _receivedQty;
        /// <summary>
        /// This is the only numeric field with a non-default starting value: a new line has a rate
        /// of 1 until one is set.
        /// </summary>
        private decimal _conversionRate = 1m;
        private bool _isPackage;
        private string _remark = "";
        private string _productionDate = "";
        private string _expiryDate = "";
        private int _expiryManage;
        private int _shelfLifeDays;
        private int _expiryOutMode;
        private int _expiryBatchId;
        private int _expiryOptionsCount;

        public int LineNo { get { return _lineNo; } set { _lineNo = value; OnPropertyChanged("LineNo"); } }
        public int ProductId { get { return _productId; } set { _productId = value; OnPropertyChanged("ProductId"); } }
        public string ProductCode { get { return _productCode; } set { _productCode = value; OnPropertyChanged("ProductCode"); } }
        public string ProductName { get { return _productName; } set { _productName = value; OnPropertyChanged("ProductName"); } }
        public string Spec { get { return _spec; } set { _spec = value; OnPropertyChanged("Spec"); } }
        public string Barcode { get { return _barcode; } set { _barcode = value; OnPropertyChanged("Barcode"); } }
        public string CategoryName { get { return _categoryName; } set { _categoryName = value; OnPropertyChanged("CategoryName"); } }
        public string Unit { get { return _unit; } set { _unit = value; OnPropertyChanged("Unit"); } }
        public double Quantity { get { return _quantity; } set { _quantity = value; OnPropertyChanged("Quantity"); } }
        public double Price { get { return _price; } set { _price = value; OnPropertyChanged("Price"); } }
        public double ReceivedQty { get { return _receivedQty; } set { _receivedQty = value; OnPropertyChanged("ReceivedQty"); } }
        public string SearchKey { get { return _searchKey; } set { _searchKey = value; OnPropertyChanged("SearchKey"); } }
        public decimal ConversionRate { get { return _conversionRate; } set { _conversionRate = value; OnPropertyChanged("ConversionRate"); } }

        public bool IsPackage
        {
            get { return _isPackage; }
            set
            {
                _isPackage = value;
                OnPropertyChanged("IsPackage");
            }
        }

        /// <summary>
        /// This property is left out of JSON, and its auto-property setter raises no change
        /// notification, so it lives only on this client-side object.
        /// </summary>
        [JsonIgnore]
        public bool PriceFromReference { get; set; }

        public string Remark { get { return _remark; } set { _remark = value; OnPropertyChanged("Remark"); } }

        public string ProductionDate { get { return _productionDate; } set { _productionDate = value; OnPropertyChanged("ProductionDate"); } }
        public string ExpiryDate { get { return _expiryDate; } set { _expiryDate = value; OnPropertyChanged("ExpiryDate"); } }
        public int ExpiryManage { get { return _expiryManage; } set { _expiryManage = value; OnPropertyChanged("ExpiryManage"); } }
        public int ShelfLifeDays { get { return _shelfLifeDays; } set { _shelfLifeDays = value; OnPropertyChanged("ShelfLifeDays"); } }
        public int ExpiryOutMode { get { return _expiryOutMode; } set { _expiryOutMode = value; OnPropertyChanged("ExpiryOutMode"); } }
        public int ExpiryBatchId { get { return _expiryBatchId; } set { _expiryBatchId = value; OnPropertyChanged("ExpiryBatchId"); } }

        /// <summary>
        /// This property is also left out of JSON. Unlike the other backed properties, its setter
        /// does not call OnPropertyChanged, so a control bound to it does not refresh when the
        /// value changes.
        /// </summary>
        [JsonIgnore]
        public int ExpiryOptionsCount { get { return _expiryOptionsCount; } set { _expiryOptionsCount = value; } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // The delegate is copied to a local before the null check. A handler removed on
            // another thread between the check and the call therefore cannot leave a null to
            // invoke.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
