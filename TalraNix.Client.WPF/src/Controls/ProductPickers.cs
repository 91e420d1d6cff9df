/*
 * A binding model for product rows: mostly plain settable properties, plus derived display
 * strings. Heat and 30-day sales fall back to the local heat cache when no positive value was
 * assigned, and the heat level drives the bar width, colour and tooltip. IsSelected is the only
 * property that raises PropertyChanged. UnitItem and ComboItem pair an id with text, and their
 * ToString returns that text so lists show it without a template.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品项数据绑定模型。
    /// </summary>
    public class ProductItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Because only this setter notifies, bound views refresh live only for selection.
            // Other properties are set before display.
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public string Status { get; set; } = "active";
        /// <summary>
        /// Any status other than "disabled", including an empty one, reads as normal.
        /// </summary>
        public string StatusText => Status == "disabled" ? "停用" : "正常";
        public bool IsOffShelf { get; set; }
        public int Id { get; set; }
        public string ProductCode { get; set; } = "";
        /// <summary>
        /// An empty code shows the id instead, so Id 57 with no code displays "57".
        /// </summary>
        public string CodeDisplay => !string.IsNullOrEmpty(ProductCode) ? ProductCode : Id.ToString();
        public int CategoryId { get; set; }
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string MnemonicCode { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public int UnitId { get; set; }
        public string UnitName { get; set; } = "";
        private string _unit = "";
        /// <summary>
        /// Returns the assigned unit, or UnitName when none was assigned.
        /// </summary>
        public string Unit { get => !string.IsNullOrEmpty(_unit) ? _unit : UnitName; set => _unit = value; }
        public string Spec { get; set; } = "";
        public int BrandId { get; set; }
        public string BrandName { get; set; } = "";
        public int SupplierId { get; set; }
        public string SupplierName { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public decimal Price { get; set; }
        public decimal CostPrice { get; set; }
        public decimal LastPurchasePrice { get; set; }
        public decimal MemberPrice1 { get; set; }
        public decimal MemberPrice2 { get; set; }
        public decimal MemberPrice3 { get; set; }
        public decimal DeliveryPrice { get; set; }
        public Dictionary<string, decimal> ExtraPrices { get; } = new Dictionary<string, decimal>();
        public decimal Stock { get; set; }
        public int SortOrder { get; set; }
        // ---- 近30天热度（未设置时回退读本机热度缓存）----
        private int _heat;
        public int Heat
        {
            get
            {
                // A value of 0 or less counts as unset and falls back to the cache. A non-positive
                // Id gives 0 without touching the cache.
                if (_heat > 0) return _heat;
                return Id <= 0 ? 0 : ProductHeatCache.RowsOf(Id);
            }
            set { _heat = value; }
        }
        private double _sales30;
        public double Sales30
        {
            get
            {
                // Same fallback as Heat: a value of 0 or less reads the cached 30-day sales for
                // this Id.
                if (_sales30 > 0) return _sales30;
                return Id <= 0 ? 0 : ProductHeatCache.SalesOf(Id);
            }
            set { _sales30 = value; }
        }
        public string HeatLevel => ProductHeatLevel.LevelOf(Heat);
        public string HeatLevelText => ProductHeatLevel.TextOf(HeatLevel);
        public string HeatText => Heat > 0 ? (HeatLevelText + " " + Heat) : "—";
        public double HeatBarWidth
        {
            get
            {
                // Maps the heat level to a bar width. Any level other than the four named ones,
                // such as the level of an unheated product, gets 4.
                switch (HeatLevel)
                {
                    case "hot": return 42;
                    case "warm": return 32;
                    case "normal": return 22;
                    case "low": return 12;
                    default: return 4;
                }
            }
        }
        // 热度格子背景的静态画刷缓存（每个热度等级共用一个冻结画刷）
        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.SolidColorBrush> _heatBrushes = new System.Collections.Generic.Dictionary<string, System.Windows.Media.SolidColorBrush>();
        public System.Windows.Media.Brush HeatBrush
        {
            get
            {
                string hk = HeatLevel;
                System.Windows.Media.SolidColorBrush br;
                // The dictionary is static and shared by every item, so lookups and inserts are
                // locked. Frozen brushes are read-only and can be shared by all items of one
                // level.
                lock (_heatBrushes)
                {
                    if (!_heatBrushes.TryGetValue(hk, out br))
                    {
                        br = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ProductHeatLevel.HexOf(hk)));
                        br.Freeze();
                        _heatBrushes[hk] = br;
                    }
                }
                return br;
            }
        }
        /// <summary>
        /// Heat is the cached or assigned row count, so the tip reads that count with its level
        /// text.
        /// </summary>
        public string HeatTip => Heat > 0
            ? ("近30天库存明细 " + Heat + " 行（" + HeatLevelText + "）")
            : "近30天无库存变动";
        public int SpecGroupId { get; set; }
        public string SpecGroupName { get; set; } = "";
        public bool SpecShowSingle { get; set; }
        // 规格卡：显示规格组名称，价格显示最低规格售价
        public bool IsSpecGroupCard { get; set; }
        public string CardName => !string.IsNullOrEmpty(SpecGroupName) ? SpecGroupName : Name;
        private decimal _specCardMinPrice;
        /// <summary>
        /// A null group name is stored as "".
        /// </summary>
        public void SetSpecCard(string groupName, decimal minPrice) { SpecGroupName = groupName ?? ""; _specCardMinPrice = minPrice; }
        public string CardPriceText { get {
            // With a group name and a minimum of 12.5, the text reads "¥12.5 起". A zero minimum or
            // no group name falls back to the unit price: 8 gives "¥8.00".
            if (!string.IsNullOrEmpty(SpecGroupName) && _specCardMinPrice > 0) return "¥" + _specCardMinPrice.ToString("0.##") + " 起";
            return "¥" + Price.ToString("0.00");
        } }
        public string SpecValues { get; set; } = "";
        // 含多条条码
        public bool HasMultiBarcode { get; set; }
        public List<string> Barcodes { get; set; } = new List<string>();
        // 计价方式：1=普通 2=称重
        public int PricingType { get; set; } = 1;
        public string PricingTypeText => PricingType == 2 ? "称重" : "普通";
        public string SelfCode { get; set; } = "";
        public bool DayClear { get; set; }
        // 有效期管理方式
        public int ExpiryManage { get; set; }
        // 保质期天数
        public int ShelfLifeDays { get; set; }
        // 过期出库方式
        public int ExpiryOutMode { get; set; }
        public string CreatedAt { get; set; } = "";

        // 格式化显示
        public string CostPriceDisplay => CostPrice > 0 ? CostPrice.ToString("F2") : "";
        public decimal WholesalePrice { get; set; }
        public string StockDisplay => Stock.ToString("0.###");
        public string PriceDisplay => Price > 0 ? Price.ToString("F2") : "";
        public string LastPurchasePriceDisplay => LastPurchasePrice > 0 ? LastPurchasePrice.ToString("F2") : "";
        public string WholesalePriceDisplay => WholesalePrice > 0 ? WholesalePrice.ToString("F2") : "";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
    public class UnitItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }

    public class ComboItem { public int Key { get; set; } public string Value { get; set; } = ""; public override string ToString() => Value; }
}
