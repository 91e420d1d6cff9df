/*
 * Manages which products are on or off shelf per store, from two directions. By store: a paged,
 * filtered grid lists the chosen store's products and lets the user toggle rows or whole
 * selections. By product: a search picks one product, whose status across stores is then loaded
 * and changed for all or for selected stores. Both directions write through SetShelfAsync, a
 * single PUT carrying product and store id lists, and then reload only the view they changed.
 * _suppressFilterReload keeps the filter combo handlers quiet while combos are being filled or
 * reset, so each of those steps sends only one query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品上架管理（SKU 上下架）面板
    /// 方向一：按门店查看本店上下架情况并批量上下架
    /// 方向二：按商品查看其在各门店的上下架并批量上下架
    /// </summary>
    public partial class SkuManageControl : UserControl
    {
        // —— 方向一：按门店 ——
        private readonly List<SkuShelfRow> _shelfRows = new List<SkuShelfRow>();
        /// <summary>
        /// Category combo source; rebuilt by LoadCategoriesAsync with a leading entry whose null Id
        /// means "no category filter".
        /// </summary>
        private readonly List<CategoryComboItem> _categories = new List<CategoryComboItem>();
        /// <summary>
        /// Store combo source; holds only entries with a positive id that passed the permission
        /// filter.
        /// </summary>
        private readonly List<StoreComboItem> _stores = new List<StoreComboItem>();
        /// <summary>
        /// 1-based page of the by-store grid; LoadShelfPageAsync clamps it to the last page.
        /// </summary>
        private int _shelfPage = 1;
        /// <summary>
        /// Starts at 50; changed only through CmbShelfPageSize, which also returns to page 1.
        /// </summary>
        private int _shelfPageSize = 50;
        /// <summary>
        /// At least 1 even when the query returns no rows, so the pager never shows page 1 of 0.
        /// </summary>
        private int _shelfTotalPages = 1;
        private int _shelfTotal = 0;
        /// <summary>
        /// Starts true so the combo selections set during the Loaded sequence do not each fire a
        /// query before the first explicit load.
        /// </summary>
        private bool _suppressFilterReload = true;

        // —— 方向二：按商品 ——
        private readonly List<ProductSearchRow> _productRows = new List<ProductSearchRow>();
        /// <summary>
        /// Per-store status rows of the product in _currentProductId; rebuilt on every load of that
        /// product.
        /// </summary>
        private readonly List<ProductStoreRow> _productStoreRows = new List<ProductStoreRow>();
        /// <summary>
        /// 0 means no product is loaded; set only after a product's store list loads successfully,
        /// and reset by each new search.
        /// </summary>
        private int _currentProductId = 0;

        public SkuManageControl()
        {
            InitializeComponent();
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>
        /// Order matters: the category and store combos must be filled before LoadShelfPageAsync
        /// reads CmbStore. The flag stays true the whole time because IsLoaded is already true
        /// here, so the handlers' IsLoaded check alone would not stop their reloads.
        /// </summary>
        private async void SkuManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            _suppressFilterReload = true;
            await LoadCategoriesAsync();
            await LoadStoreListAsync();
            await LoadShelfPageAsync();
            _suppressFilterReload = false;
        }

        // ======================== 通用工具 ========================

        private static bool IsAdminUser()
        {
            // Null role or username counts as empty; a trimmed, case-insensitive "admin" in either
            // one is enough.
            string role = (CurrentSession.Role ?? "").Trim();
            string username = (CurrentSession.Username ?? "").Trim();
            return role.Equals("admin", StringComparison.OrdinalIgnoreCase) ||
                   username.Equals("admin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>当前选中门店 Id；未选时返回 0</summary>
        private int CurrentStoreId()
        {
            // Returns 0 for no selection or a null Id; callers treat any value <= 0 as "no store
            // chosen".
            var item = CmbStore.SelectedItem as StoreComboItem;
            return item != null && item.Id.HasValue ? item.Id.Value : 0;
        }

        /// <summary>调用上架批量接口，成功返回 true（失败已弹窗提示）</summary>
        private async Task<bool> SetShelfAsync(List<int> productIds, List<int> storeIds, int onShelf)
        {
            try
            {
                // One request carries both lists, e.g. one product on three stores gives
                // {"productIds":[42],"storeIds":[3,5,7],"onShelf":0}; onShelf is 1 for on shelf
                // and 0 for off.
                var body = new JObject
                {
                    ["productIds"] = new JArray(productIds),
                    ["storeIds"] = new JArray(storeIds),
                    ["onShelf"] = onShelf
                };
                string body2 = body.ToString(Formatting.None);
                string resp = await ApiHelper.PutAsync("/api/product-shelf/set", body2);
                var json = JObject.Parse(resp);
                // Only a literal true counts as success; a missing or null "success" is treated as
                // failure. The message box is shown here, so callers just skip their reload on
                // false.
                bool ok = json.Value<bool?>("success") == true;
                if (!ok)
                {
                    ModernMessageBox.Show("保存失败：" + (json.Value<string>("error") ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Network and JSON parse errors take the same path: a message, then false.
                ModernMessageBox.Show("保存失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
                return false;
            }
        }

        // ======================== 加载类别 ========================

        private async Task LoadCategoriesAsync()
        {
            try
            {
                string resp = await ApiHelper.GetAsync("/api/categories");
                var json = JObject.Parse(resp);
                // A missing or non-array "data" leaves only the "all categories" entry.
                var data = json["data"] as JArray ?? new JArray();
                _categories.Clear();
                _categories.Add(new CategoryComboItem { Id = null, Name = "全部类别" });
                foreach (var row in data)
                {
                    _categories.Add(new CategoryComboItem
                    {
                        Id = row.Value<int?>("id"),
                        Name = row.Value<string>("name") ?? ""
                    });
                }
                CmbCategory.ItemsSource = _categories;
                // Selecting index 0 raises CmbCategory_SelectionChanged, which the suppress flag
                // or the IsLoaded check turns into a no-op.
                CmbCategory.SelectedIndex = 0;
            }
            catch { }
        }

        // ======================== 加载门店 ========================

        private async Task LoadStoreListAsync()
        {
            try
            {
                string resp = await ApiHelper.GetAsync("/api/stores?scope=view");
                var json = JObject.Parse(resp);
                var data = json["data"] as JArray ?? new JArray();
                _stores.Clear();
                // The store list comes from the permission helper's "view" filtering of the raw
                // response; rows with a missing or non-positive id are dropped below.
                var filteredData = StorePermissionHelper.ParseAndFilter(resp, "view", false);
                foreach (var row in filteredData)
                {
                    int id = row.Value<int?>("id") ?? 0;
                    if (id <= 0) continue;
                    string name = row.Value<string>("name") ?? "";
                    _stores.Add(new StoreComboItem { Id = id, Name = name });
                }
                CmbStore.ItemsSource = _stores;
                // Picks the first store, or -1 when there is none, so CurrentStoreId returns 0 and
                // the first shelf query warns instead of querying.
                CmbStore.SelectedIndex = _stores.Count > 0 ? 0 : -1;
                // With a single store there is nothing to switch to, so the combo is disabled.
                CmbStore.IsEnabled = _stores.Count > 1;
            }
            catch (Exception ex)
            {
                // On failure the combo stays empty and the reason appears only as its tooltip.
                CmbStore.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
            }
        }

        // ======================== 方向一：查询 ========================

        private string ShelfStatusFilter()
        {
            // The selected item's Tag is sent as shelfStatus; an empty or missing Tag means no
            // status filter.
            var item = CmbShelf.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() ?? "";
        }

        private async Task LoadShelfPageAsync()
        {
            // Without a store this warns and leaves the grid and pager as they were.
            int storeId = CurrentStoreId();
            if (storeId <= 0)
            {
                ModernMessageBox.Show("请先选择门店", "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }
            try
            {
                // Kept so the clamping below can tell whether the page number changed.
                int requestedPage = _shelfPage;
                var parts = new List<string>
                {
                    "storeId=" + storeId,
                    "page=" + _shelfPage,
                    "pageSize=" + _shelfPageSize
                };
                string keyword = TxtKeyword.Text.Trim();
                // The keyword is URL-escaped. Category and status are added only when they hold a
                // real filter, so "all" entries send nothing.
                if (keyword.Length > 0) parts.Add("keyword=" + Uri.EscapeDataString(keyword));
                var cat = CmbCategory.SelectedItem as CategoryComboItem;
                if (cat != null && cat.Id.HasValue) parts.Add("categoryId=" + cat.Id.Value);
                string shelfTag = ShelfStatusFilter();
                if (shelfTag.Length > 0) parts.Add("shelfStatus=" + shelfTag);

                string resp = await ApiHelper.GetAsync("/api/product-shelf/query?" + string.Join("&", parts));
                var json = JObject.Parse(resp);
                bool ok = json.Value<bool?>("success") == true;
                if (!ok)
                {
                    ModernMessageBox.Show("查询失败：" + (json.Value<string>("error") ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error);
                    return;
                }

                _shelfTotal = json.Value<int?>("total") ?? 0;
                // Ceiling division: total 101 with page size 50 gives (101+49)/50 = 3 pages; total
                // 0 gives 1.
                _shelfTotalPages = _shelfTotal > 0 ? ((_shelfTotal + _shelfPageSize - 1) / _shelfPageSize) : 1;
                if (_shelfPage > _shelfTotalPages) _shelfPage = _shelfTotalPages;
                // If filters shrank the result, e.g. page 3 requested but only 40 rows (1 page),
                // the page is clamped to 1 and fetched again. That second call requests the
                // clamped page and so does not recurse again.
                if (_shelfPage != requestedPage) { await LoadShelfPageAsync(); return; }

                _shelfRows.Clear();
                var data = json["rows"] as JArray ?? new JArray();
                foreach (var row in data)
                {
                    var item = new SkuShelfRow
                    {
                        ProductId = row.Value<int?>("productId") ?? 0,
                        ProductCode = row.Value<string>("productCode") ?? "",
                        Name = row.Value<string>("name") ?? "",
                        Barcode = row.Value<string>("barcode") ?? "",
                        MnemonicCode = row.Value<string>("mnemonicCode") ?? "",
                        Spec = row.Value<string>("spec") ?? "",
                        CategoryName = row.Value<string>("categoryName") ?? "",
                        OnShelf = row.Value<int?>("onShelf") ?? 1,
                        UpdatedAt = row.Value<string>("updatedAt") ?? ""
                    };
                    // Each new row drives the selection counter; handlers leave with the old rows
                    // when the list is cleared on the next load.
                    item.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(SkuShelfRow.IsSelected)) UpdateShelfSelInfo();
                    };
                    _shelfRows.Add(item);
                }
                // The same list instance is reassigned, so the source is nulled first to make the
                // DataGrid rebuild its rows.
                DgShelf.ItemsSource = null;
                DgShelf.ItemsSource = _shelfRows;
                // New rows start unselected, so the page-wide checkbox is cleared to match.
                ChkShelfPage.IsChecked = false;
                UpdateShelfPager();
                UpdateShelfSelInfo();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("查询失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
        }

        private void UpdateShelfPager()
        {
            TxtShelfPageInfo.Text = "第 " + _shelfPage + " 页 / 共 " + _shelfTotalPages + " 页（共 " + _shelfTotal + " 条）";
            // First/Prev and Next/Last are enabled by the same bounds the click handlers check
            // again.
            BtnShelfFirst.IsEnabled = _shelfPage > 1;
            BtnShelfPrev.IsEnabled = _shelfPage > 1;
            BtnShelfNext.IsEnabled = _shelfPage < _shelfTotalPages;
            BtnShelfLast.IsEnabled = _shelfPage < _shelfTotalPages;
        }

        private void UpdateShelfSelInfo()
        {
            // Counts only rows on the current page; selection does not carry across pages.
            int cnt = _shelfRows.Count(r => r.IsSelected);
            TxtShelfSelInfo.Text = cnt > 0 ? "已选 " + cnt + " 项" : "已选 0 项";
        }

        private async void BtnShelfQuery_Click(object sender, RoutedEventArgs e)
        {
            // A new query always starts again from page 1.
            _shelfPage = 1;
            await LoadShelfPageAsync();
        }

        private async void BtnShelfReset_Click(object sender, RoutedEventArgs e)
        {
            // The flag blocks the reloads that clearing the filters would trigger, leaving one
            // explicit reload with all filters reset.
            _suppressFilterReload = true;
            TxtKeyword.Text = "";
            CmbShelf.SelectedIndex = 0;
            CmbCategory.SelectedIndex = 0;
            _suppressFilterReload = false;
            _shelfPage = 1;
            await LoadShelfPageAsync();
        }

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same path as the query button; Handled stops the key from being
            // processed further.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                BtnShelfQuery_Click(sender, e);
            }
        }

        private async void CmbStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while filters are being filled or reset and before the control is loaded;
            // otherwise a new store starts at page 1.
            if (_suppressFilterReload || !IsLoaded) return;
            _shelfPage = 1;
            await LoadShelfPageAsync();
        }

        private async void CmbShelf_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterReload || !IsLoaded) return;
            _shelfPage = 1;
            await LoadShelfPageAsync();
        }

        private async void CmbCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterReload || !IsLoaded) return;
            _shelfPage = 1;
            await LoadShelfPageAsync();
        }

        private void ChkShelfPage_Click(object sender, RoutedEventArgs e)
        {
            // Applies to the current page's rows only; each row change also raises the counter
            // update via PropertyChanged.
            bool isChecked = ChkShelfPage.IsChecked == true;
            foreach (var r in _shelfRows) r.IsSelected = isChecked;
            UpdateShelfSelInfo();
        }

        // ======================== 方向一：上下架操作 ========================

        private async void BtnBatchOn_Click(object sender, RoutedEventArgs e)
        {
            await ApplyShelfToSelectionAsync(1);
        }

        private async void BtnBatchOff_Click(object sender, RoutedEventArgs e)
        {
            await ApplyShelfToSelectionAsync(0);
        }

        /// <summary>方向一：把当前门店对选中商品的状态设为 onShelf</summary>
        private async Task ApplyShelfToSelectionAsync(int onShelf)
        {
            // Distinct product ids of the checked rows on the current page, all applied to the
            // single current store.
            var ids = _shelfRows.Where(r => r.IsSelected).Select(r => r.ProductId).Distinct().ToList();
            if (ids.Count == 0)
            {
                ModernMessageBox.Show("请先勾选要操作的商品", "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }
            int storeId = CurrentStoreId();
            // Returns without a message if no store is selected.
            if (storeId <= 0) return;
            // Only taking products off shelf asks for confirmation; putting them on shelf runs at
            // once.
            if (onShelf == 0)
            {
                if (ModernMessageBox.ShowYesNo("确认将选中的 " + ids.Count + " 个商品在本门店下架？\n下架后：收银台与零售、批发开单不再展示；采购、盘点、调拨等内部单据不受影响。", "确认下架", ModernMessageBox.MsgBoxType.Warning) != true)
                    return;
            }
            if (await SetShelfAsync(ids, new List<int> { storeId }, onShelf))
            {
                ModernMessageBox.Show(onShelf == 1 ? "已上架 " + ids.Count + " 个商品" : "已下架 " + ids.Count + " 个商品", "完成",
                    ModernMessageBox.MsgBoxType.Success);
                // Reloads the same page, which also clears all row selections.
                await LoadShelfPageAsync();
            }
        }

        private async void BtnShelfRowToggle_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is its grid row; anything else is ignored.
            var row = (sender as System.Windows.Controls.Button)?.DataContext as SkuShelfRow;
            if (row == null) return;
            int storeId = CurrentStoreId();
            if (storeId <= 0) return;
            // Only 1 counts as on shelf, so any other value toggles to 1.
            int target = row.OnShelf == 1 ? 0 : 1;
            if (target == 0)
            {
                if (ModernMessageBox.ShowYesNo("确认将「" + row.Name + "」在本门店下架？\n下架后：收银台与零售、批发开单不再展示。", "确认下架", ModernMessageBox.MsgBoxType.Warning) != true)
                    return;
            }
            if (await SetShelfAsync(new List<int> { row.ProductId }, new List<int> { storeId }, target))
            {
                await LoadShelfPageAsync();
            }
        }

        // ======================== 分页 ========================

        private async void BtnShelfFirst_Click(object sender, RoutedEventArgs e)
        {
            // Paging handlers repeat the pager's bounds checks, so a stale enabled button cannot
            // move past the first or last page.
            if (_shelfPage > 1) { _shelfPage = 1; await LoadShelfPageAsync(); }
        }

        private async void BtnShelfPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_shelfPage > 1) { _shelfPage--; await LoadShelfPageAsync(); }
        }

        private async void BtnShelfNext_Click(object sender, RoutedEventArgs e)
        {
            if (_shelfPage < _shelfTotalPages) { _shelfPage++; await LoadShelfPageAsync(); }
        }

        private async void BtnShelfLast_Click(object sender, RoutedEventArgs e)
        {
            if (_shelfPage < _shelfTotalPages) { _shelfPage = _shelfTotalPages; await LoadShelfPageAsync(); }
        }

        private async void CmbShelfPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes raised before Loaded are ignored, so _shelfPageSize keeps its starting value
            // until the user picks a size.
            if (!IsLoaded) return;
            var item = CmbShelfPageSize.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                // The page size is read from the item's text content. A reload happens only when
                // the value really changes and filters are not suppressed.
                int val = int.Parse(item.Content.ToString());
                if (val != _shelfPageSize)
                {
                    _shelfPageSize = val;
                    _shelfPage = 1;
                    if (!_suppressFilterReload) await LoadShelfPageAsync();
                }
            }
        }

        // ======================== 方向二：搜索商品 ========================

        private async void BtnProductSearch_Click(object sender, RoutedEventArgs e)
        {
            await SearchProductsAsync();
        }

        private void TxtProductKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                BtnProductSearch_Click(sender, e);
            }
        }

        private async Task SearchProductsAsync()
        {
            try
            {
                // 上下架管理就是为了挑选商品而来，必须能看到全部正常商品（含未盘点的新商品）
                // 这里不能带 inStockOnly，否则从未进过库存的商品会搜不到、也无法上下架
                var parts = new List<string> { "page=1", "pageSize=20", "status=active" };
                string keyword = TxtProductKeyword.Text.Trim();
                if (keyword.Length > 0) parts.Add("keyword=" + Uri.EscapeDataString(keyword));
                string resp = await ApiHelper.GetAsync("/api/products?" + string.Join("&", parts));
                var json = JObject.Parse(resp);
                var data = json["data"] as JArray ?? new JArray();
                _productRows.Clear();
                foreach (var row in data)
                {
                    _productRows.Add(new ProductSearchRow
                    {
                        Id = row.Value<int?>("id") ?? 0,
                        ProductCode = row.Value<string>("productCode") ?? "",
                        Name = row.Value<string>("name") ?? "",
                        Barcode = row.Value<string>("barcode") ?? "",
                        MnemonicCode = row.Value<string>("mnemonicCode") ?? ""
                    });
                }
                // A new search unloads the current product and empties its store grid, so the
                // batch buttons warn until a product is picked again.
                _currentProductId = 0;
                _productStoreRows.Clear();
                DgProductStores.ItemsSource = null;
                DgProductSearch.ItemsSource = null;
                DgProductSearch.ItemsSource = _productRows;
                TxtProductInfo.Text = _productRows.Count > 0 ? "请选择一个商品查看各门店状态" : "未找到商品";
                UpdateStoreSelInfo();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("搜索失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
        }

        private async void DgProductSearch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reselecting the already-loaded product does not query again.
            if (!(DgProductSearch.SelectedItem is ProductSearchRow row)) return;
            if (row.Id == _currentProductId) return;
            await LoadProductStoresAsync(row);
        }

        private async Task LoadProductStoresAsync(ProductSearchRow product)
        {
            try
            {
                string resp = await ApiHelper.GetAsync("/api/product-shelf/product-stores?productId=" + product.Id);
                var json = JObject.Parse(resp);
                bool ok = json.Value<bool?>("success") == true;
                if (!ok)
                {
                    ModernMessageBox.Show("查询失败：" + (json.Value<string>("error") ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error);
                    return;
                }
                // The current product changes only after a successful response, so a failed load
                // keeps the previous product and grid.
                _currentProductId = product.Id;
                TxtProductInfo.Text = "商品：" + product.Name + "（编码 " + product.ProductCode + "，条码 " + product.Barcode + "）";
                _productStoreRows.Clear();
                var stores = json["stores"] as JArray ?? new JArray();
                foreach (var st in stores)
                {
                    var item = new ProductStoreRow
                    {
                        StoreId = st.Value<int?>("storeId") ?? 0,
                        StoreName = st.Value<string>("storeName") ?? "",
                        StoreCode = st.Value<string>("storeCode") ?? "",
                        OnShelf = st.Value<int?>("onShelf") ?? 1,
                        UpdatedAt = st.Value<string>("updatedAt") ?? ""
                    };
                    item.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(ProductStoreRow.IsSelected)) UpdateStoreSelInfo();
                    };
                    _productStoreRows.Add(item);
                }
                // Null then reassign forces the grid to rebuild from the reused list.
                DgProductStores.ItemsSource = null;
                DgProductStores.ItemsSource = _productStoreRows;
                UpdateStoreSelInfo();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("查询失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
        }

        private void UpdateStoreSelInfo()
        {
            int selected = _productStoreRows.Count(r => r.IsSelected);
            // Shows nothing while no product's stores are loaded, rather than "0 stores selected".
            TxtStoreSelInfo.Text = _productStoreRows.Count > 0 ? "已选 " + selected + " 个门店" : "";
        }

        private async Task ReloadCurrentProductAsync()
        {
            // Looks the product up in the current search results; if it is not there, nothing
            // reloads.
            var product = _productRows.FirstOrDefault(r => r.Id == _currentProductId);
            if (product != null) await LoadProductStoresAsync(product);
        }

        private async void BtnProductAllOn_Click(object sender, RoutedEventArgs e)
        {
            // The "all" buttons pass every listed store and the "selected" buttons only the
            // checked ones; an empty list ends at the "no stores" warning.
            await ApplyProductToStoresAsync(_productStoreRows.Select(r => r.StoreId).ToList(), 1);
        }

        private async void BtnProductAllOff_Click(object sender, RoutedEventArgs e)
        {
            await ApplyProductToStoresAsync(_productStoreRows.Select(r => r.StoreId).ToList(), 0);
        }

        private async void BtnProductSelOn_Click(object sender, RoutedEventArgs e)
        {
            await ApplyProductToStoresAsync(_productStoreRows.Where(r => r.IsSelected).Select(r => r.StoreId).ToList(), 1);
        }

        private async void BtnProductSelOff_Click(object sender, RoutedEventArgs e)
        {
            await ApplyProductToStoresAsync(_productStoreRows.Where(r => r.IsSelected).Select(r => r.StoreId).ToList(), 0);
        }

        /// <summary>方向二：把当前选中商品在 storeIds 各门店的状态设为 onShelf</summary>
        private async Task ApplyProductToStoresAsync(List<int> storeIds, int onShelf)
        {
            // A product must have been loaded from the search grid before any store can be
            // changed.
            if (_currentProductId <= 0)
            {
                ModernMessageBox.Show("请先在左侧选择一个商品", "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }
            if (storeIds.Count == 0)
            {
                ModernMessageBox.Show("没有可操作的门店", "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }
            if (onShelf == 0)
            {
                if (ModernMessageBox.ShowYesNo("确认将该商品在这 " + storeIds.Count + " 个门店下架？\n下架后：对应门店的收银台与零售、批发开单不再展示；采购、盘点、调拨等内部单据不受影响。", "确认下架", ModernMessageBox.MsgBoxType.Warning) != true)
                    return;
            }
            if (await SetShelfAsync(new List<int> { _currentProductId }, storeIds, onShelf))
            {
                ModernMessageBox.Show(onShelf == 1 ? "已在 " + storeIds.Count + " 个门店上架" : "已在 " + storeIds.Count + " 个门店下架", "完成",
                    ModernMessageBox.MsgBoxType.Success);
                // Reloads the product's store list, which refreshes statuses and clears store
                // selections.
                await ReloadCurrentProductAsync();
            }
        }

        private async void BtnStoreRowToggle_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as System.Windows.Controls.Button)?.DataContext as ProductStoreRow;
            // A row toggle also needs a loaded product; without one it returns without a message.
            if (row == null || _currentProductId <= 0) return;
            // Same rule as by-store rows: only 1 means on shelf, so anything else becomes 1.
            int target = row.OnShelf == 1 ? 0 : 1;
            if (target == 0)
            {
                if (ModernMessageBox.ShowYesNo("确认将该商品在「" + row.StoreName + "」下架？\n下架后：该门店的收银台与零售、批发开单不再展示。", "确认下架", ModernMessageBox.MsgBoxType.Warning) != true)
                    return;
            }
            if (await SetShelfAsync(new List<int> { _currentProductId }, new List<int> { row.StoreId }, target))
            {
                await ReloadCurrentProductAsync();
            }
        }
    }
}
