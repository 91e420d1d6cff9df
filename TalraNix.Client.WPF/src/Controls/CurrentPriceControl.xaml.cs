/*
 * Shows a paged grid of per-store product prices, filtered by product, category, brand, supplier
 * and store. On load the four lookup lists are fetched one after another, and then the first page
 * of prices is requested. The filter, reset, page and page-size handlers all end in LoadData.
 * LoadData builds a query string from the current selections and the shared _currentPage and
 * _pageSize fields. The response JSON is parsed on a thread-pool task into CurrentPriceItem rows,
 * and the returned total sets the page count and which navigation buttons are enabled. Extra price
 * columns are created hidden in the constructor and shown by matching check boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CurrentPriceControl : UserControl
    {
        /// <summary>
        /// Combo sources. Index 0 is always the "all" entry, whose null Id means that filter is
        /// left out of the query.
        /// </summary>
        private List<CategoryComboItem> _categories = new List<CategoryComboItem>();
        private List<BrandComboItem> _brands = new List<BrandComboItem>();
        private List<SupplierComboItem> _suppliers = new List<SupplierComboItem>();
        private List<StoreComboItem> _stores = new List<StoreComboItem>();
        /// <summary>
        /// Paging state shared by every handler. _currentPage is 1-based, and after a successful
        /// load _totalPages is at least 1.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 50;
        private int _totalItems = 0;
        private int _totalPages = 0;
        private bool _isDarkMode = false;

        public CurrentPriceControl()
        {
            InitializeComponent();

            // 动态构建“其他售价”复选框 + 列。
            foreach (var s in PriceSlotList.Extra)
            {
                // These two slots get no column or check box here, though LoadData still writes
                // their values into ExtraPrices for every row.
                if (s.Key == "wholesalePrice" || s.Key == "deliveryPrice")
                    continue;

                // 表格列：用 Path=ExtraPrices[key] 索引读取扩展价格
                var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
                // Foreground is taken from the DgTextBrush resource as a dynamic reference, so it
                // follows resource changes; cells are right-aligned like the other numbers.
                style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.ForegroundProperty,
                    new System.Windows.DynamicResourceExtension("DgTextBrush")));
                style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
                    System.Windows.HorizontalAlignment.Right));
                // The column starts collapsed. The binding indexes the row's ExtraPrices
                // dictionary by the slot key and formats with two decimals, so 12.5 shows as
                // 12.50.
                var col = new System.Windows.Controls.DataGridTextColumn()
                {
                    Header = s.Name,
                    Width = new System.Windows.Controls.DataGridLength(90),
                    Visibility = System.Windows.Visibility.Collapsed,
                    Binding = new System.Windows.Data.Binding($"ExtraPrices[{s.Key}]") { StringFormat = "F2" },
                    ElementStyle = style
                };
                DgPrices.Columns.Add(col);

                // 复选框
                var cb = new System.Windows.Controls.CheckBox()
                {
                    Content = s.Name,
                    FontSize = 12,
                    Margin = new System.Windows.Thickness(0, 0, 14, 4),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // Each loop pass captures its own col, so every check box toggles only the column
                // created beside it.
                cb.Checked += (s2, ev) => col.Visibility = System.Windows.Visibility.Visible;
                cb.Unchecked += (s2, ev) => col.Visibility = System.Windows.Visibility.Collapsed;
                ExtraPriceChecks.Children.Add(cb);
            }
        }

        /// <summary>
        /// Lookups are awaited in order before LoadData, so the first query sees every combo at its
        /// "all" entry. A failed lookup leaves its combo unfilled, its SelectedItem stays null, and
        /// that filter is simply omitted.
        /// </summary>
        private async void CurrentPriceControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadCategories();
            await LoadBrands();
            await LoadSuppliers();
            await LoadStores();
            await LoadData();
        }

        /// <summary>
        /// A missing or non-array data field yields just the "all" entry. Any exception is
        /// swallowed so that the remaining lookups and the first data load still run.
        /// </summary>
        private async Task LoadCategories()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/categories", 10000);
                var json = JObject.Parse(resp);
                var data = json["data"] as JArray ?? new JArray();
                _categories = new List<CategoryComboItem>();
                _categories.Add(new CategoryComboItem { Id = null, Name = "全部类别" });
                foreach (var item in data)
                {
                    _categories.Add(new CategoryComboItem
                    {
                        Id = item.Value<int>("id"),
                        Name = item.Value<string>("name") ?? ""
                    });
                }
                CmbCategory.ItemsSource = _categories;
                CmbCategory.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as LoadCategories, applied to brands.
        /// </summary>
        private async Task LoadBrands()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/brands", 10000);
                var json = JObject.Parse(resp);
                var data = json["data"] as JArray ?? new JArray();
                _brands = new List<BrandComboItem>();
                _brands.Add(new BrandComboItem { Id = null, Name = "全部品牌" });
                foreach (var item in data)
                {
                    _brands.Add(new BrandComboItem
                    {
                        Id = item.Value<int>("id"),
                        Name = item.Value<string>("name") ?? ""
                    });
                }
                CmbBrand.ItemsSource = _brands;
                CmbBrand.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as LoadCategories, applied to suppliers.
        /// </summary>
        private async Task LoadSuppliers()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/suppliers", 10000);
                var json = JObject.Parse(resp);
                var data = json["data"] as JArray ?? new JArray();
                _suppliers = new List<SupplierComboItem>();
                _suppliers.Add(new SupplierComboItem { Id = null, Name = "全部供应商" });
                foreach (var item in data)
                {
                    _suppliers.Add(new SupplierComboItem
                    {
                        Id = item.Value<int>("id"),
                        Name = item.Value<string>("name") ?? ""
                    });
                }
                CmbSupplier.ItemsSource = _suppliers;
                CmbSupplier.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other lookups, store rows come from StorePermissionHelper.ParseAndFilter on
        /// the raw response with the view scope, and rows whose id is not positive are skipped. A
        /// failure is reported through the combo's tooltip instead of being silently dropped.
        /// </summary>
        private async Task LoadStores()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var json = JObject.Parse(resp);
                var data = json["data"] as JArray ?? new JArray();
                _stores = new List<StoreComboItem>();
                _stores.Add(new StoreComboItem { Id = null, Name = "全部门店" });
                var allowed = StorePermissionHelper.ParseAndFilter(resp, "view", false);
                foreach (var item in allowed)
                {
                    var sid = item.Value<int>("id");
                    if (sid > 0)
                        _stores.Add(new StoreComboItem { Id = sid, Name = item.Value<string>("name") ?? "" });
                }
                CmbStore.ItemsSource = _stores;
                CmbStore.SelectedIndex = 0;
                // The count includes the "all" entry. One allowed store gives a count of 2 and
                // keeps the combo locked on "all"; two stores give 3 and enable it.
                CmbStore.IsEnabled = _stores.Count > 2; // 非仅1个门店时允许切换
            }
            catch (Exception ex)
            {
                CmbStore.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
            }
        }

        private async void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            await LoadData();
        }

        /// <summary>
        /// Every filter returns to its "all" entry before reloading. _currentPage is not reset
        /// here, so the reload stays on the current page unless that page now exceeds the page
        /// count.
        /// </summary>
        private async void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            PfbProduct.Clear();
            CmbCategory.SelectedIndex = 0;
            CmbBrand.SelectedIndex = 0;
            CmbSupplier.SelectedIndex = 0;
            CmbStore.SelectedIndex = 0;
            await LoadData();
        }

        private async Task LoadData()
        {
            try
            {
                // Each parameter is appended with a trailing '&', and the last one is trimmed
                // before the request. Off-shelf products are always included.
                var qs = $"/api/store-prices?pageSize={_pageSize}&page={_currentPage}&includeOffShelf=1&";
                // A picked product id takes priority over typed text. The keyword is sent only
                // when no product is selected, and it is URL-escaped.
                if (PfbProduct.SelectedProductId > 0)
                {
                    qs += $"productId={PfbProduct.SelectedProductId}&";
                }
                else if (!string.IsNullOrEmpty(PfbProduct.KeywordText))
                {
                    qs += "productKeyword=" + Uri.EscapeDataString(PfbProduct.KeywordText) + "&";
                }
                var category = CmbCategory.SelectedItem as CategoryComboItem;
                if (category != null && category.Id.HasValue)
                    qs += $"categoryId={category.Id.Value}&";
                var brand = CmbBrand.SelectedItem as BrandComboItem;
                if (brand != null && brand.Id.HasValue)
                    qs += $"brandId={brand.Id.Value}&";
                var supplier = CmbSupplier.SelectedItem as SupplierComboItem;
                if (supplier != null && supplier.Id.HasValue)
                    qs += $"supplierId={supplier.Id.Value}&";
                var storeCombo = CmbStore.SelectedItem as StoreComboItem;
                if (storeCombo != null && storeCombo.Id.HasValue)
                    qs += $"storeId={storeCombo.Id.Value}&";
                var url = qs.TrimEnd('&').TrimEnd('?');
                var resp = await ApiHelper.GetAsync(url, 10000);

                // JSON 解析与行映射挪到线程池执行，避免 UI 线程卡顿
                var respCopy = resp;
                // The result is a tuple of (error text, rows, total). A non-empty error or null
                // rows marks a failure, and the grid is then left unchanged.
                var parsed = await Task.Run(() =>
                {
                    try
                    {
                        var json = JObject.Parse(respCopy);
                        // Only an explicit success:false counts as an API error. A missing success
                        // field falls through to normal parsing.
                        if (json.Value<bool?>("success") == false)
                            return Tuple.Create(json.Value<string>("error") ?? "未知错误", (List<CurrentPriceItem>)null, 0);
                        var data = json["data"] as JArray ?? new JArray();
                        var list = new List<CurrentPriceItem>(data.Count);
                        foreach (var item in data)
                        {
                            // Each value tries the camelCase key and then the snake_case key,
                            // defaulting to "" or 0. For example, a row carrying only retail_price
                            // 9.9 gets RetailPrice 9.9.
                            list.Add(new CurrentPriceItem
                            {
                                StoreName = item.Value<string>("storeName") ?? item.Value<string>("store_name") ?? "",
                                ProductName = item.Value<string>("name") ?? "",
                                Barcode = item.Value<string>("barcode") ?? "",
                                Unit = item.Value<string>("unit") ?? "",
                                RetailPrice = item.Value<decimal?>("retailPrice") ?? item.Value<decimal?>("retail_price") ?? 0,
                                LastPurchasePrice = item.Value<decimal?>("lastPurchasePrice") ?? item.Value<decimal?>("last_purchase_price") ?? 0,
                                MemberPrice1 = item.Value<decimal?>("memberPrice1") ?? item.Value<decimal?>("member_price_1") ?? 0,
                                MemberPrice2 = item.Value<decimal?>("memberPrice2") ?? item.Value<decimal?>("member_price_2") ?? 0,
                                MemberPrice3 = item.Value<decimal?>("memberPrice3") ?? item.Value<decimal?>("member_price_3") ?? 0
                            });
                            var curRow = list[list.Count - 1];
                            // Extra slots are read by Key first, then by Field, with 0 when both
                            // are absent. Every slot is filled, including the two that have no
                            // visible column.
                            foreach (var s in PriceSlotList.Extra)
                                curRow.ExtraPrices[s.Key] = item.Value<decimal?>(s.Key) ?? item.Value<decimal?>(s.Field) ?? 0;
                        }
                        var total = json.Value<int?>("total") ?? 0;
                        return Tuple.Create("", list, total);
                    }
                    catch (Exception ex)
                    {
                        return Tuple.Create(ex.Message, (List<CurrentPriceItem>)null, 0);
                    }
                });
                if (!string.IsNullOrEmpty(parsed.Item1) || parsed.Item2 == null)
                {
                    MessageBox.Show("查询失败: " + parsed.Item1);
                    return;
                }
                _totalItems = parsed.Item3;
                // Ceiling division: 101 items at page size 50 gives (101+49)/50 = 3 pages. Zero
                // items still counts as one page, so _currentPage can stay at 1.
                _totalPages = _totalItems > 0 ? (_totalItems + _pageSize - 1) / _pageSize : 1;
                // If the result shrank, for example page 5 when there are now 3 pages, jump to the
                // last page and query again. The labels and grid are then updated only by that
                // second call.
                if (_currentPage > _totalPages)
                {
                    _currentPage = _totalPages;
                    await LoadData();
                    return;
                }
                UpdatePaginationUI();
                DgPrices.ItemsSource = parsed.Item2;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载数据失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Both backward buttons depend only on not being on page 1, and both forward buttons only
        /// on not being on the last page.
        /// </summary>
        private void UpdatePaginationUI()
        {
            TxtPageInfo.Text = $"第 {_currentPage} 页 / 共 {_totalPages} 页 (共 {_totalItems} 条)";
            BtnFirstPage.IsEnabled = _currentPage > 1;
            BtnPrevPage.IsEnabled = _currentPage > 1;
            BtnNextPage.IsEnabled = _currentPage < _totalPages;
            BtnLastPage.IsEnabled = _currentPage < _totalPages;
        }

        private async void BtnFirstPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage = 1;
                await LoadData();
            }
        }

        private async void BtnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                await LoadData();
            }
        }

        /// <summary>
        /// This guard matches the enabled state set in UpdatePaginationUI, so a stale click past
        /// the last page does nothing.
        /// </summary>
        private async void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < _totalPages)
            {
                _currentPage++;
                await LoadData();
            }
        }

        private async void BtnLastPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < _totalPages)
            {
                _currentPage = _totalPages;
                await LoadData();
            }
        }

        /// <summary>
        /// The page size comes from parsing the selected item's text. Changing it returns to page
        /// 1, because the old page number may not exist under the new size.
        /// </summary>
        private async void CmbPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbPageSize.SelectedItem is ComboBoxItem item)
            {
                var newSize = int.Parse(item.Content.ToString());
                if (newSize != _pageSize)
                {
                    _pageSize = newSize;
                    _currentPage = 1;
                    await LoadData();
                }
            }
        }

        /// <summary>
        /// Stores the flag and asks WPF to re-render. The extra columns' text colour already
        /// follows the DgTextBrush resource.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
            _isDarkMode = isDark;
            this.InvalidateVisual();
        }
    }

    /// <summary>
    /// One grid row. The fixed prices are plain properties, while slot prices live in ExtraPrices,
    /// keyed by slot key, for the indexed column bindings.
    /// </summary>
    public class CurrentPriceItem
    {
        public string StoreName { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal RetailPrice { get; set; }
        public decimal LastPurchasePrice { get; set; }
        public decimal MemberPrice1 { get; set; }
        public decimal MemberPrice2 { get; set; }
        public decimal MemberPrice3 { get; set; }
        // 扩展售价：key=价格字段名，表格列按 ExtraPrices[key] 绑定
        public Dictionary<string, decimal> ExtraPrices { get; } = new Dictionary<string, decimal>();
    }

    /// <summary>
    /// A null Id stands for the unfiltered "all" choice; LoadData adds the matching id parameter
    /// only when Id has a value.
    /// </summary>
    public class CategoryComboItem
    {
        public int? Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class BrandComboItem
    {
        public int? Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class SupplierComboItem
    {
        public int? Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// When present, the Id is always positive, because LoadStores drops store rows whose id is
    /// zero or less.
    /// </summary>
    public class StoreComboItem
    {
        public int? Id { get; set; }
        public string Name { get; set; } = "";
    }
}
