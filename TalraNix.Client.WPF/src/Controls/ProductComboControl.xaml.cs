/*
 * Shows a read-only, paged list of combo-product component rows fetched from the server. The
 * keyword, the current page and a fixed page size become a query string. LoadData sends it,
 * refills the bound collection with the returned rows, and updates the pager text and prev/next
 * buttons from the reported total. Filter, refresh and Enter in the keyword box restart at page
 * one through Reload, while prev/next step the page and load it.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>组合商品资料（对应旧系统 进销存软件/组合商品资料.cs）。只读明细。</summary>
    public partial class ProductComboControl : UserControl
    {
        private const int PageSize = 50;
        /// <summary>
        /// Set only after InitializeComponent, so LoadData does nothing while the named controls
        /// are still unset.
        /// </summary>
        private bool _controlsReady = false;
        /// <summary>
        /// Bound once as the grid's ItemsSource; LoadData clears and refills this same instance, so
        /// the grid follows the changes without rebinding.
        /// </summary>
        private readonly ObservableCollection<ProductComboRow> _rows = new ObservableCollection<ProductComboRow>();
        private int _page = 1;
        private int _totalPages = 1;
        private int _total = 0;

        public ProductComboControl()
        {
            InitializeComponent();
            _controlsReady = true;
            GridCombos.ItemsSource = _rows;
            // The first load runs when the control is loaded, not inside the constructor.
            Loaded += async (s, e) => await Reload();
        }

        /// <summary>
        /// Example: keyword "  abc " on page 2 gives "?keyword=abc&amp;page=2&amp;pageSize=50", and
        /// a blank keyword leaves the parameter out. Escaping stops spaces or &amp; inside the
        /// keyword from splitting the query.
        /// </summary>
        private string BuildQuery()
        {
            var parts = new System.Collections.Generic.List<string>();
            var kw = (TxtKeyword.Text ?? "").Trim();
            if (kw.Length > 0) parts.Add("keyword=" + System.Uri.EscapeDataString(kw));
            parts.Add("page=" + _page);
            parts.Add("pageSize=" + PageSize);
            return "?" + string.Join("&", parts);
        }

        private async Task Reload() { _page = 1; await LoadData(); }

        private async Task LoadData()
        {
            if (!_controlsReady) return;
            try
            {
                var resp = await ApiHelper.GetAsync("/api/product-combos" + BuildQuery(), 10000);
                var json = JObject.Parse(resp);
                // A missing "success" reads as false, so the error branch runs and the rows
                // already shown stay on screen.
                if (!json.Value<bool>("success"))
                {
                    MessageBox.Show("加载组合商品失败：" + json.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Rows are cleared only once a successful response has been parsed.
                _rows.Clear();
                _total = json.Value<int?>("total") ?? 0;
                // Example: a total of 120 gives ceil(2.4) = 3 pages, and a total of 0 still gives
                // 1 page, so the label never reads page 1/0.
                _totalPages = System.Math.Max(1, (int)System.Math.Ceiling(_total / (double)PageSize));
                // Brings the page number back into range when the total has shrunk since the
                // request was built.
                if (_page > _totalPages) _page = _totalPages;
                // A missing or non-array "rows" becomes an empty list instead of throwing.
                var rows = json["rows"] as JArray ?? new JArray();
                foreach (var item in rows)
                    _rows.Add(new ProductComboRow(item));

                LblPager.Text = string.Format("共 {0} 条　第 {1}/{2} 页　每页 {3} 条", _total, _page, _totalPages, PageSize);
                // Both buttons use the clamped page, so with a single page both are disabled.
                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < _totalPages;
                LblSummary.Text = string.Format("共 {0} 条组成明细（旧系统 18 个套餐 / 30 条明细已导入）", _total);
            }
            catch (System.Exception ex) { MessageBox.Show("加载组合商品失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Reload(); }
        private void BtnFilter_Click(object sender, RoutedEventArgs e) { Reload(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { Reload(); }

        /// <summary>
        /// The guards repeat the button rules, so a click never moves past the first or last page
        /// known from the last load.
        /// </summary>
        private void BtnPrev_Click(object sender, RoutedEventArgs e) { if (_page <= 1) return; _page--; LoadData(); }
        private void BtnNext_Click(object sender, RoutedEventArgs e) { if (_page >= _totalPages) return; _page++; LoadData(); }

        /// <summary>
        /// Does nothing, so the control's look is the same whatever isDark is.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>组合商品明细行。</summary>
    public class ProductComboRow
    {
        public int Id { get; set; }
        public string SourceNo { get; set; } = "";
        public int ParentProductId { get; set; }
        public string ParentName { get; set; } = "";
        public string ParentCode { get; set; } = "";
        public string ParentBarcode { get; set; } = "";
        public int ComponentProductId { get; set; }
        public string ComponentName { get; set; } = "";
        public string ComponentCode { get; set; } = "";
        public string ComponentBarcode { get; set; } = "";
        public decimal Quantity { get; set; }
        public string UnitName { get; set; } = "";
        public string CreatedAt { get; set; } = "";

        public ProductComboRow() { }
        /// <summary>
        /// Builds one row from one element of the "rows" array; missing or null fields fall back to
        /// 0 or an empty string instead of throwing.
        /// </summary>
        public ProductComboRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            SourceNo = item.Value<string>("sourceNo") ?? "";
            ParentProductId = item.Value<int?>("parentProductId") ?? 0;
            ParentName = item.Value<string>("parentName") ?? "";
            ParentCode = item.Value<string>("parentCode") ?? "";
            ParentBarcode = item.Value<string>("parentBarcode") ?? "";
            ComponentProductId = item.Value<int?>("componentProductId") ?? 0;
            ComponentName = item.Value<string>("componentName") ?? "";
            ComponentCode = item.Value<string>("componentCode") ?? "";
            ComponentBarcode = item.Value<string>("componentBarcode") ?? "";
            Quantity = item.Value<decimal?>("quantity") ?? 0m;
            UnitName = item.Value<string>("unitName") ?? "";
            CreatedAt = Short(item.Value<string>("createdAt"));
        }
        /// <summary>
        /// A 19-character timestamp string is cut to its first 16 characters; shorter strings pass
        /// through unchanged and null becomes empty.
        /// </summary>
        private static string Short(string v) { if (string.IsNullOrEmpty(v)) return ""; return v.Length >= 16 ? v.Substring(0, 16) : v; }

        /// <summary>
        /// "0.###" keeps up to three decimals and drops trailing zeros, so 2.500 shows as "2.5" and
        /// 3 as "3".
        /// </summary>
        public string QuantityText { get { return Quantity.ToString("0.###"); } }
    }
}
