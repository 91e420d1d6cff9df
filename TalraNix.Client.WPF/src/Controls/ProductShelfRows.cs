/*
 * Row models for product grids: two rows that carry a shelf status and a selection flag, and a
 * plain search-result row. OnShelf equal to 1 means on shelf, and any other value shows as off.
 * The only change notification raised is for IsSelected, so edits to other properties after
 * binding won't refresh the view.
 */
using System.ComponentModel;

namespace TalraNix.Client.WPF.Controls
{
    public class SkuShelfRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public int ProductId { get; set; }
        public string ProductCode { get; set; } = "";
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string MnemonicCode { get; set; } = "";
        public string Spec { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public int OnShelf { get; set; } = 1;
        public string UpdatedAt { get; set; } = "";
        /// <summary>
        /// Only the value 1 reads as on shelf, so 0, 2 or -1 all show the off-shelf label.
        /// </summary>
        public string OnShelfText => OnShelf == 1 ? "上架" : "下架";
        /// <summary>
        /// Shows the opposite label so a button bound to it names the action that would flip the
        /// current state.
        /// </summary>
        public string ActionText => OnShelf == 1 ? "下架" : "上架";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The equality guard keeps bound views from getting a notification when a checkbox
                // writes back the value it already holds.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
    }

    public class ProductSearchRow
    {
        public int Id { get; set; }
        public string ProductCode { get; set; } = "";
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string MnemonicCode { get; set; } = "";
    }

    public class ProductStoreRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public int StoreId { get; set; }
        public string StoreName { get; set; } = "";
        public string StoreCode { get; set; } = "";
        public int OnShelf { get; set; } = 1;
        public string UpdatedAt { get; set; } = "";
        /// <summary>
        /// Uses the same rule as the SKU row, so only 1 counts as on shelf.
        /// </summary>
        public string OnShelfText => OnShelf == 1 ? "上架" : "下架";
        public string ActionText => OnShelf == 1 ? "下架" : "上架";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
    }
}
