/*
 * Drives a purchase-detail report view: on load it fills the store, supplier, category and brand
 * filter lists from the API, defaults the date range to today and fetches the detail rows. Every
 * search, reset or quick-date click rebuilds a query string from the current filter state and
 * refills the shared _details collection. Row quantities and subtotals are totalled for the
 * summary texts. The pager shows the collection in slices, and export writes every loaded row, not
 * just the visible page, to a CSV file.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PurchaseDetailControl : UserControl
    {
        /// <summary>
        /// Bound to CmbSupplier. Index 0 always holds an "all" placeholder with Id 0, which
        /// LoadDetailsAsync skips by checking SelectedIndex &gt; 0.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<SupplierOption> _suppliers
            = new System.Collections.ObjectModel.ObservableCollection<SupplierOption>();
        private System.Collections.ObjectModel.ObservableCollection<CategoryOption> _categories
            = new System.Collections.ObjectModel.ObservableCollection<CategoryOption>();
        private System.Collections.ObjectModel.ObservableCollection<BrandOption> _brands
            = new System.Collections.ObjectModel.ObservableCollection<BrandOption>();
        /// <summary>
        /// Holds every row of the last successful query. The grid is bound to it at construction,
        /// but after the pager runs the grid shows a copied page slice instead.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DetailRow> _details
            = new System.Collections.ObjectModel.ObservableCollection<DetailRow>();

        /// <summary>
        /// Static, so all instances share one highlight brush for the selected quick-date button.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush _activeBrush =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 107, 53)); // #FF6B35
        /// <summary>
        /// Resolved from the theme once per instance at construction, so later theme changes do not
        /// update it.
        /// </summary>
        private readonly System.Windows.Media.SolidColorBrush _normalBrush =
            new System.Windows.Media.SolidColorBrush(TalraNix.Client.WPF.Themes.ThemeManager.ColorOf("CardBg"));

        public PurchaseDetailControl()
        {
            InitializeComponent();
            CmbSupplier.ItemsSource = _suppliers;
            CmbCategory.ItemsSource = _categories;
            CmbBrand.ItemsSource = _brands;
            DetailGrid.ItemsSource = _details;

            // 挂载分页条
            Pager.Attach(() => _details.Count, (page, size) =>
            {
                var slice = _details.Skip((page - 1) * size).Take(size).ToList();
                DetailGrid.ItemsSource = slice;
            });
            Loaded += PurchaseDetailControl_Loaded;
        }

        /// <summary>
        /// The awaits run in sequence so every filter list is filled and set to its "all" entry
        /// before LoadDetailsAsync reads the selections. Loaded can fire again when the control is
        /// re-added to the visual tree, and each loader clears its list before refilling it, so
        /// entries do not pile up.
        /// </summary>
        private async void PurchaseDetailControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadStoresAsync();
            await LoadSuppliersAsync();
            await LoadCategoriesAsync();
            await LoadBrandsAsync();
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            await LoadDetailsAsync();
        }

        private async System.Threading.Tasks.Task LoadStoresAsync()
        {
            // Any request or parse failure is swallowed, leaving the combo as it was. The same
            // holds when "data" is not an array, because the method returns before clearing.
            try
            {
                var result = await ApiHelper.GetAsync("/api/stores?scope=view");
                var obj = JObject.Parse(result);
                var arr = obj["data"] as JArray;
                if (arr == null) return;
                CmbStore.Items.Clear();
                // Stores are raw ComboBoxItems whose Tag carries the int id. Tag 0 marks "all
                // stores", and LoadDetailsAsync only sends storeId when the Tag is above 0.
                CmbStore.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "全部门店", Tag = 0 });
                foreach (var token in arr)
                {
                    var id = ApiHelper.SafeGetInt(token, "id");
                    var name = token.Value<string>("name") ?? "";
                    CmbStore.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = name, Tag = id });
                }
                CmbStore.SelectedIndex = 0;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadSuppliersAsync()
        {
            try
            {
                var result = await ApiHelper.GetAsync("/api/suppliers");
                var obj = JObject.Parse(result);
                var arr = obj["data"] as JArray;
                if (arr == null) return;
                _suppliers.Clear();
                // Inserted before the server rows so that index 0, chosen below, means no supplier
                // filter.
                _suppliers.Add(new SupplierOption { Id = 0, Name = "全部供应商" });
                foreach (var token in arr)
                {
                    _suppliers.Add(new SupplierOption
                    {
                        Id = ApiHelper.SafeGetInt(token, "id"),
                        Name = token.Value<string>("name") ?? ""
                    });
                }
                CmbSupplier.SelectedIndex = 0;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            try
            {
                var result = await ApiHelper.GetAsync("/api/categories");
                var obj = JObject.Parse(result);
                var arr = obj["data"] as JArray;
                if (arr == null) return;
                _categories.Clear();
                _categories.Add(new CategoryOption { Id = 0, Name = "全部分类" });
                foreach (var token in arr)
                {
                    _categories.Add(new CategoryOption
                    {
                        Id = ApiHelper.SafeGetInt(token, "id"),
                        Name = token.Value<string>("name") ?? ""
                    });
                }
                CmbCategory.SelectedIndex = 0;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadBrandsAsync()
        {
            try
            {
                var result = await ApiHelper.GetAsync("/api/brands");
                var obj = JObject.Parse(result);
                var arr = obj["data"] as JArray;
                if (arr == null) return;
                _brands.Clear();
                _brands.Add(new BrandOption { Id = 0, Name = "全部品牌" });
                foreach (var token in arr)
                {
                    _brands.Add(new BrandOption
                    {
                        Id = ApiHelper.SafeGetInt(token, "id"),
                        Name = token.Value<string>("name") ?? ""
                    });
                }
                CmbBrand.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Expects the button's parent to be a Panel; any other parent makes the cast throw. Every
        /// sibling button is reset to the normal colours first, so only one button stays
        /// highlighted.
        /// </summary>
        private void HighlightQuickButton(System.Windows.Controls.Button active)
        {
            foreach (var child in ((System.Windows.Controls.Panel)active.Parent).Children)
            {
                if (child is System.Windows.Controls.Button btn)
                {
                    btn.Background = _normalBrush;
                    btn.Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextPrimary");
                }
            }
            active.Background = _activeBrush;
            active.Foreground = System.Windows.Media.Brushes.White;
        }

        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            HighlightQuickButton(btn);
            var tag = btn.Tag?.ToString() ?? "";
            // Weeks start on Monday. On a Wednesday DayOfWeek is 3, diff is 2, and the start moves
            // back to Monday. Sunday is 0 in DayOfWeek, so it is mapped to 6 to reach the previous
            // Monday.
            if (tag == "week")
            {
                var dayOfWeek = DateTime.Today.DayOfWeek;
                int diff = (dayOfWeek == DayOfWeek.Sunday) ? 6 : (int)dayOfWeek - 1;
                DpStart.SelectedDate = DateTime.Today.AddDays(-diff);
            }
            else if (tag == "month")
            {
                DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            }
            else if (tag == "lastmonth")
            {
                // Stepping back one day from the first of this month lands on the last day of the
                // previous month, whatever its length.
                var firstDay = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var lastDay = firstDay.AddDays(-1);
                DpStart.SelectedDate = new DateTime(lastDay.Year, lastDay.Month, 1);
                DpEnd.SelectedDate = lastDay;
                LoadDetailsAsync();
                // Returns early because the shared code below would overwrite the end date with
                // today.
                return;
            }
            else
            {
                // Any other tag must be an integer day offset, and a non-numeric tag throws here.
                // A negative number such as -7 sets the start seven days before today.
                int days = int.Parse(tag);
                DpStart.SelectedDate = DateTime.Today.AddDays(days);
            }
            DpEnd.SelectedDate = DateTime.Today;
            LoadDetailsAsync();
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            LoadDetailsAsync();
        }

        /// <summary>
        /// Puts every filter back to its "all" entry with today as the range, then reloads.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            TxtDocNo.Text = "";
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
        /// Filter values of 0 or empty text mean "no filter" and are left out of the query. The
        /// rows are fetched, totalled and handed to the pager.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDetailsAsync()
        {
            try
            {
                int storeId = 0;
                var storeItem = CmbStore.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (storeItem != null && storeItem.Tag is int id) storeId = id;

                int supplierId = 0;
                var supplier = CmbSupplier.SelectedItem as SupplierOption;
                if (supplier != null && CmbSupplier.SelectedIndex > 0) supplierId = supplier.Id;

                int categoryId = 0;
                var cat = CmbCategory.SelectedItem as CategoryOption;
                if (cat != null && CmbCategory.SelectedIndex > 0) categoryId = cat.Id;

                int brandId = 0;
                var brand = CmbBrand.SelectedItem as BrandOption;
                if (brand != null && CmbBrand.SelectedIndex > 0) brandId = brand.Id;

                // A chosen product id takes precedence: with id 42 the keyword is blanked and only
                // "productId=42" is sent. Free text is sent as keyword only when no product is
                // selected.
                int productIdFilter = PfbProduct.SelectedProductId;
                string keyword = productIdFilter > 0 ? "" : PfbProduct.KeywordText;
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                // Each parameter is appended with a trailing '&', and the last one is trimmed off
                // below. If no filter applies, the URL ends with the bare '?'.
                string url = "/api/reports/purchase/detail?";
                if (storeId > 0) url += $"storeId={storeId}&";
                if (!string.IsNullOrWhiteSpace(TxtDocNo.Text)) url += $"documentNo={Uri.EscapeDataString(TxtDocNo.Text.Trim())}&";
                if (supplierId > 0) url += $"supplierId={supplierId}&";
                if (categoryId > 0) url += $"categoryId={categoryId}&";
                if (brandId > 0) url += $"brandId={brandId}&";
                if (productIdFilter > 0) url += $"productId={productIdFilter}&";
                else if (!string.IsNullOrEmpty(keyword)) url += $"keyword={Uri.EscapeDataString(keyword)}&";
                if (!string.IsNullOrEmpty(startDate)) url += $"startDate={startDate}&";
                if (!string.IsNullOrEmpty(endDate)) url += $"endDate={endDate}&";
                url = url.TrimEnd('&');

                var result = await ApiHelper.GetAsync(url);
                var obj = JObject.Parse(result);
                var arr = obj["data"] as JArray;
                // A response without a "data" array leaves the previous rows and summaries in
                // place.
                if (arr == null) return;

                _details.Clear();
                double totalQty = 0;
                decimal totalAmt = 0;
                foreach (var token in arr)
                {
                    // The amount total sums the server's subtotal field rather than recomputing
                    // price × quantity. It is kept in decimal, while the row values are converted
                    // to double for display.
                    double qty = (double)ApiHelper.SafeGetDecimal(token, "quantity");
                    decimal price = ApiHelper.SafeGetDecimal(token, "price");
                    decimal sub = ApiHelper.SafeGetDecimal(token, "subtotal");
                    totalQty += qty;
                    totalAmt += sub;
                    _details.Add(new DetailRow
                    {
                        DocumentNo = token.Value<string>("documentNo") ?? "",
                        SupplierName = token.Value<string>("supplierName") ?? "",
                        ProductName = token.Value<string>("productName") ?? "",
                        Barcode = token.Value<string>("barcode") ?? "",
                        CategoryName = token.Value<string>("categoryName") ?? "",
                        BrandName = token.Value<string>("brandName") ?? "",
                        Unit = token.Value<string>("unit") ?? "",
                        Quantity = qty,
                        Price = (double)price,
                        Subtotal = (double)sub,
                        CreatedAt = token.Value<string>("createdAt") ?? ""
                    });
                }
                TxtSummary.Text = $"共 {_details.Count} 条明细，合计金额 ¥{totalAmt:F2}";
                TxtQuantitySummary.Text = $"合计数量 {totalQty:F2}";
                // Runs after _details is refilled, so the count and slice callbacks given to
                // Attach read the new rows.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                // Unlike the filter loaders, failures here are reported to the user.
                MessageBox.Show("加载明细失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks the full collection, so the export covers all loaded rows, not only the
                // page being shown.
                if (_details.Count == 0)
                {
                    MessageBox.Show("暂无数据可导出");
                    return;
                }
                // The default file name carries the current date as yyyyMMdd.
                var dlg = new SaveFileDialog { Filter = "CSV文件|*.csv", FileName = "采购明细_" + DateTime.Now.ToString("yyyyMMdd") };
                if (dlg.ShowDialog() != true) return;
                var sb = new StringBuilder();
                sb.AppendLine("单号,供应商,商品,条码,分类,品牌,单位,数量,单价,金额,时间");
                foreach (var g in _details)
                {
                    // Text fields go through ListColumnSettings.Csv. The numeric columns are
                    // written with two decimals and no CSV wrapping.
                    sb.AppendLine($"{ListColumnSettings.Csv(g.DocumentNo)},{ListColumnSettings.Csv(g.SupplierName)},{ListColumnSettings.Csv(g.ProductName)},{ListColumnSettings.Csv(g.Barcode)},{ListColumnSettings.Csv(g.CategoryName)},{ListColumnSettings.Csv(g.BrandName)},{ListColumnSettings.Csv(g.Unit)},{g.Quantity:F2},{g.Price:F2},{g.Subtotal:F2},{ListColumnSettings.Csv(g.CreatedAt)}");
                }
                System.IO.File.WriteAllText(dlg.FileName, "\uFEFF" + sb.ToString(), Encoding.UTF8);
                MessageBox.Show("导出成功！");
            }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message); }
        }

        public void ApplyTheme(bool isDark)
        {
        }
        private void UpdateFilterControlsTheme(bool isDark)
        {
            var inputBg = TalraNix.Client.WPF.Themes.ThemeManager.Brush("InputBg");
            var inputFg = TalraNix.Client.WPF.Themes.ThemeManager.Brush("InputFg");
            var inputBorder = TalraNix.Client.WPF.Themes.ThemeManager.Brush("InputBorder");
            var dimFg = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextSecondary");

            TxtDocNo.Background = inputBg;
            TxtDocNo.Foreground = inputFg;
            TxtDocNo.BorderBrush = inputBorder;

            var cmbFg = new System.Windows.Media.SolidColorBrush(isDark
                ? TalraNix.Client.WPF.Themes.ThemeManager.ColorOf("CardBg")
                : TalraNix.Client.WPF.Themes.ThemeManager.ColorOf("AppBg"));
            CmbStore.Foreground = cmbFg;
            CmbSupplier.Foreground = cmbFg;
            CmbCategory.Foreground = cmbFg;
            CmbBrand.Foreground = cmbFg;
            DpStart.Foreground = inputFg;
            DpEnd.Foreground = inputFg;

            TxtSummary.Foreground = dimFg;
            TxtQuantitySummary.Foreground = dimFg;
        }

        private void UpdateGridTheme(bool isDark)
        {
            // DataGrid 样式中使用其他控件资源，需要强制刷新
            if (DetailGrid.ItemsSource != null)
            {
                var itemsSource = DetailGrid.ItemsSource;
                DetailGrid.ItemsSource = null;
                DetailGrid.ItemsSource = itemsSource;
            }
        }

        /// <summary>
        /// Item type for the supplier combo. Id 0 is reserved for the "all suppliers" entry.
        /// </summary>
        public class SupplierOption
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// One grid and export row built from a report token. Missing string fields become empty
        /// strings, and CreatedAt keeps the server's text unchanged.
        /// </summary>
        public class DetailRow
        {
            public string DocumentNo { get; set; }
            public string SupplierName { get; set; }
            public string ProductName { get; set; }
            public string Barcode { get; set; }
            public string CategoryName { get; set; }
            public string BrandName { get; set; }
            public string Unit { get; set; }
            public double Quantity { get; set; }
            public double Price { get; set; }
            public double Subtotal { get; set; }
            public string CreatedAt { get; set; }
        }
    }

    /// <summary>
    /// Item type for the category combo. Id 0 is reserved for the "all categories" entry.
    /// </summary>
    public class CategoryOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
