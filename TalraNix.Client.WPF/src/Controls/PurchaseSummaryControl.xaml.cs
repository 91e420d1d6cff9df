/*
 * Shows a purchase summary report: filter lists for store, supplier, category and brand are filled
 * from the API, then a query built from those filters, a product picker and a date range fetches
 * per-product totals into a paged grid. On load the four lookup loaders run one after another
 * before the first report query, so every filter already sits on its "all" entry when it is read.
 * Quick-date buttons, search and reset all end by calling LoadDetailsAsync, which rebuilds the
 * shared _details collection. The pager reads that collection for its count and page slices, and
 * export writes every row in it to CSV.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PurchaseSummaryControl : UserControl
    {
        /// <summary>
        /// Backing lists for the supplier, category and brand combo boxes; each loader puts an Id 0
        /// "all" entry at index 0, which LoadDetailsAsync treats as no filter.
        /// </summary>
        private ObservableCollection<SupplierOption> _suppliers = new ObservableCollection<SupplierOption>();
        private ObservableCollection<CategoryOption> _categories = new ObservableCollection<CategoryOption>();
        private ObservableCollection<BrandOption> _brands = new ObservableCollection<BrandOption>();
        /// <summary>
        /// Fixed highlight colour for the selected quick-date button; _normalBrush reads the
        /// theme's CardBg colour once, when the control is built.
        /// </summary>
        private System.Windows.Media.SolidColorBrush _activeBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x35));
        private System.Windows.Media.SolidColorBrush _normalBrush = new System.Windows.Media.SolidColorBrush(Themes.ThemeManager.ColorOf("CardBg"));

        public PurchaseSummaryControl()
        {
            InitializeComponent();
            CmbSupplier.ItemsSource = _suppliers;
            CmbCategory.ItemsSource = _categories;
            CmbBrand.ItemsSource = _brands;
            DetailGrid.ItemsSource = _details;
            // The pager gets a count callback and a page callback, with 1-based pages: page 3 with
            // size 20 skips 40 rows and shows rows 41 to 60 as a new list, replacing the grid's
            // ItemsSource.
            Pager.Attach(() => _details.Count, (page, size) =>
            {
                DetailGrid.ItemsSource = _details.Skip((page - 1) * size).Take(size).ToList();
            });

            this.Loaded += PurchaseSummaryControl_Loaded;
        }

        private async void PurchaseSummaryControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Lookups load in sequence before the dates are set, so the first LoadDetailsAsync
            // sees each filter on index 0 and a range of today only.
            await LoadStoresAsync();
            await LoadSuppliersAsync();
            await LoadCategoriesAsync();
            await LoadBrandsAsync();
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            await LoadDetailsAsync();
        }

        private async Task LoadStoresAsync()
        {
            try
            {
                // Stores go straight into CmbStore.Items as ComboBoxItems whose Tag carries the
                // id, with Tag 0 for the all-stores entry, not into a bound collection.
                string json = await ApiHelper.GetAsync("/api/stores?scope=view");
                JObject resultObj = JObject.Parse(json);
                JArray dataArr = resultObj["data"] as JArray;
                // A reply without a data array leaves the current items as they are; any exception
                // is swallowed by the empty catch below.
                if (dataArr == null) return;
                CmbStore.Items.Clear();
                CmbStore.Items.Add(new ComboBoxItem { Content = "全部门店", Tag = 0 });
                foreach (JToken tok in dataArr)
                {
                    int id = ApiHelper.SafeGetInt(tok, "id");
                    string name = tok.Value<string>("name") ?? "";
                    CmbStore.Items.Add(new ComboBoxItem { Content = name, Tag = id });
                }
                CmbStore.SelectedIndex = 0;
            }
            catch { }
        }

        private async Task LoadSuppliersAsync()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/suppliers");
                JObject resultObj = JObject.Parse(json);
                JArray dataArr = resultObj["data"] as JArray;
                if (dataArr == null) return;
                _suppliers.Clear();
                // Id 0 marks the all-suppliers entry; the same pattern repeats for categories and
                // brands.
                _suppliers.Add(new SupplierOption { Id = 0, Name = "全部供应商" });
                foreach (JToken tok in dataArr)
                    _suppliers.Add(new SupplierOption { Id = ApiHelper.SafeGetInt(tok, "id"), Name = tok.Value<string>("name") ?? "" });
                CmbSupplier.SelectedIndex = 0;
            }
            catch { }
        }

        private async Task LoadCategoriesAsync()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/categories");
                JObject resultObj = JObject.Parse(json);
                JArray dataArr = resultObj["data"] as JArray;
                if (dataArr == null) return;
                _categories.Clear();
                _categories.Add(new CategoryOption { Id = 0, Name = "全部分类" });
                foreach (JToken tok in dataArr)
                    _categories.Add(new CategoryOption { Id = ApiHelper.SafeGetInt(tok, "id"), Name = tok.Value<string>("name") ?? "" });
                CmbCategory.SelectedIndex = 0;
            }
            catch { }
        }

        private async Task LoadBrandsAsync()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/brands");
                JObject resultObj = JObject.Parse(json);
                JArray dataArr = resultObj["data"] as JArray;
                if (dataArr == null) return;
                _brands.Clear();
                _brands.Add(new BrandOption { Id = 0, Name = "全部品牌" });
                foreach (JToken tok in dataArr)
                    _brands.Add(new BrandOption { Id = ApiHelper.SafeGetInt(tok, "id"), Name = tok.Value<string>("name") ?? "" });
                CmbBrand.SelectedIndex = 0;
            }
            catch { }
        }

        private void HighlightQuickButton(Button active)
        {
            // The active button's parent must be a Panel or the cast throws; every Button sibling
            // goes back to the normal look before the clicked one is highlighted.
            foreach (var child in ((Panel)active.Parent).Children)
            {
                Button b = child as Button;
                if (b != null)
                {
                    b.Background = _normalBrush;
                    b.Foreground = Themes.ThemeManager.Brush("TextPrimary");
                }
            }
            active.Background = _activeBrush;
            active.Foreground = System.Windows.Media.Brushes.White;
        }

        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;
            HighlightQuickButton(btn);
            // The tag picks the range: "week", "month" and "lastmonth" are named cases, and any
            // other tag is parsed as a day offset from today.
            string tag = btn.Tag?.ToString() ?? "";
            if (tag == "week")
            {
                DayOfWeek dow = DateTime.Today.DayOfWeek;
                // Monday starts the week: Sunday (0) maps to 6 and other days to value minus 1, so
                // on a Wednesday (3) the offset is 2 and the start is Monday.
                int offset = (int)dow == 0 ? 6 : (int)dow - 1;
                DpStart.SelectedDate = DateTime.Today.AddDays(-offset);
            }
            else if (tag == "month")
            {
                DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            }
            else if (tag == "lastmonth")
            {
                // The day before this month's first is last month's final day; on 15 March, last
                // is the end of February and the start becomes 1 February.
                var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var last = first.AddDays(-1);
                DpStart.SelectedDate = new DateTime(last.Year, last.Month, 1);
                DpEnd.SelectedDate = last;
                // This branch sets its own end date and returns early, so the shared end-of-today
                // assignment below is skipped.
                LoadDetailsAsync();
                return;
            }
            else
            {
                // A tag of "-6" would set the start six days before today; a tag that is not an
                // integer makes int.Parse throw.
                int offset = int.Parse(tag);
                DpStart.SelectedDate = DateTime.Today.AddDays(offset);
            }
            DpEnd.SelectedDate = DateTime.Today;
            LoadDetailsAsync();
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            LoadDetailsAsync();
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is the "all" entry in each filter, so resetting the indexes clears every
            // filter before the reload.
            CmbStore.SelectedIndex = 0;
            CmbSupplier.SelectedIndex = 0;
            CmbCategory.SelectedIndex = 0;
            CmbBrand.SelectedIndex = 0;
            PfbProduct.Clear();
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            LoadDetailsAsync();
        }

        /// <summary>
        /// Holds every row of the last successful query; the grid shows only the pager's slice, but
        /// the totals and the export use the whole collection.
        /// </summary>
        private ObservableCollection<SummaryRow> _details = new ObservableCollection<SummaryRow>();

        private async Task LoadDetailsAsync()
        {
            try
            {
                int storeId = 0;
                ComboBoxItem sti = CmbStore.SelectedItem as ComboBoxItem;
                // The store id comes from the ComboBoxItem Tag, while the other three filters use
                // the Id of a bound option and skip index 0.
                if (sti != null && sti.Tag is int) storeId = (int)sti.Tag;

                int supplierId = 0;
                SupplierOption si = CmbSupplier.SelectedItem as SupplierOption;
                if (si != null && CmbSupplier.SelectedIndex > 0) supplierId = si.Id;

                int categoryId = 0;
                CategoryOption ci = CmbCategory.SelectedItem as CategoryOption;
                if (ci != null && CmbCategory.SelectedIndex > 0) categoryId = ci.Id;

                int brandId = 0;
                BrandOption bi = CmbBrand.SelectedItem as BrandOption;
                if (bi != null && CmbBrand.SelectedIndex > 0) brandId = bi.Id;

                int productId = PfbProduct.SelectedProductId;
                // A picked product takes precedence: the keyword is dropped whenever a product id
                // is set, and the query sends only one of the two.
                string keyword = productId > 0 ? "" : PfbProduct.KeywordText;
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                // Only filters with a value are appended, each followed by '&', and the trailing
                // '&' is trimmed before the request; with store 3 and both dates set to today the
                // path is summary?storeId=3&startDate=…&endDate=… .
                string q = "/api/reports/purchase/summary?";
                if (storeId > 0) q += $"storeId={storeId}&";
                if (supplierId > 0) q += $"supplierId={supplierId}&";
                if (categoryId > 0) q += $"categoryId={categoryId}&";
                if (brandId > 0) q += $"brandId={brandId}&";
                if (productId > 0) q += $"productId={productId}&";
                else if (!string.IsNullOrEmpty(keyword)) q += "keyword=" + Uri.EscapeDataString(keyword) + "&";
                if (!string.IsNullOrEmpty(startDate)) q += "startDate=" + startDate + "&";
                if (!string.IsNullOrEmpty(endDate)) q += "endDate=" + endDate + "&";

                string json = await ApiHelper.GetAsync(q.TrimEnd('&'));
                JObject resultObj = JObject.Parse(json);
                JArray dataArr = resultObj["data"] as JArray;
                // When the reply has no data array, the previous rows and totals stay on screen.
                if (dataArr == null) return;

                _details.Clear();
                double totalQty = 0;
                decimal totalAmount = 0;
                foreach (JToken x in dataArr)
                {
                    // Quantity is kept as double while the amount total adds up in decimal, so the
                    // money sum shown in TxtSummary avoids floating-point rounding.
                    double qty = (double)ApiHelper.SafeGetDecimal(x, "totalQuantity");
                    decimal amount = ApiHelper.SafeGetDecimal(x, "totalAmount");
                    totalQty += qty;
                    totalAmount += amount;
                    _details.Add(new SummaryRow
                    {
                        ProductId = ApiHelper.SafeGetInt(x, "productId"),
                        ProductName = x.Value<string>("productName") ?? "",
                        Barcode = x.Value<string>("barcode") ?? "",
                        CategoryName = x.Value<string>("categoryName") ?? "",
                        BrandName = x.Value<string>("brandName") ?? "",
                        Unit = x.Value<string>("unit") ?? "",
                        TotalQuantity = qty,
                        AvgPrice = (double)ApiHelper.SafeGetDecimal(x, "avgPrice"),
                        TotalAmount = (double)amount
                    });
                }

                TxtSummary.Text = string.Format("共 {0} 个商品，合计金额 ¥{1:F2}", _details.Count, totalAmount);
                TxtQuantitySummary.Text = string.Format("合计数量 {0:F2}", totalQty);
                // The pager is told of the new rows only after _details is rebuilt, because its
                // count and page callbacks read _details.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                // Network, parse and filter-reading errors all end here, shown in a message box
                // instead of being thrown out of the fire-and-forget callers.
                MessageBox.Show("加载汇总失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Export needs at least one loaded row and writes all of _details, not only the
                // page on screen.
                if (_details.Count == 0) { MessageBox.Show("暂无数据可导出"); return; }
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Filter = "CSV文件|*.csv",
                    FileName = "采购汇总_" + DateTime.Now.ToString("yyyyMMdd")
                };
                if (dialog.ShowDialog() != true) return;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("商品,条码,分类,品牌,单位,总数量,平均单价,总金额");
                foreach (var r in _details)
                    sb.AppendLine(string.Format("{0},{1},{2},{3},{4},{5:F2},{6:F2},{7:F2}",
                        ListColumnSettings.Csv(r.ProductName), ListColumnSettings.Csv(r.Barcode), ListColumnSettings.Csv(r.CategoryName), ListColumnSettings.Csv(r.BrandName), ListColumnSettings.Csv(r.Unit),
                        r.TotalQuantity, r.AvgPrice, r.TotalAmount));
                // The text starts with a U+FEFF character and is written as UTF-8, so the Chinese
                // header and names come out readable.
                File.WriteAllText(dialog.FileName, "\uFEFF" + sb.ToString(), Encoding.UTF8);
                MessageBox.Show("导出成功！");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message);
            }
        }

        public void ApplyTheme(bool isDark) { }

        public class SupplierOption
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// One grid and export row per product; quantity, average price and amount come from
        /// decimal JSON values converted to double.
        /// </summary>
        public class SummaryRow
        {
            public int ProductId { get; set; }
            public string ProductName { get; set; }
            public string Barcode { get; set; }
            public string CategoryName { get; set; }
            public string BrandName { get; set; }
            public string Unit { get; set; }
            public double TotalQuantity { get; set; }
            public double AvgPrice { get; set; }
            public double TotalAmount { get; set; }
        }

    }
}
