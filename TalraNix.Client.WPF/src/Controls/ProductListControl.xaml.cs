using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : UserControl
    {
        private int? _selectedCategoryId;
        private int? _selectedBrandId;
        private int? _selectedSupplierId;
        private bool _isSelectMode;
        private bool _initialized;
        private bool _isDarkMode;
        public static Action DataReloaded;
        private Action _dataReloadedHandler;
        private int _total;
        private int _loadSeq;
        private bool _editDialogBusy;
        private bool _uiReady;
        private bool _suppressFilterReload;
        private int _pendingSelectProductId;
        private bool _skipReloadOnReturn;
        private bool _storeLoadFailed;
        private bool _suppressStoreReload;
        private const int ProductSaveTimeoutMs = 60000;
        private System.Threading.Timer _columnWidthSaveTimer;
        private List<ColumnItem> _columnItems;
        private const int ColumnConfigVersion = 5;
        private ObservableCollection<ProductItem> _products = new ObservableCollection<ProductItem>();
        private List<ProductItem> _allProducts = new List<ProductItem>();
        private JArray _allCategories = new JArray();
        private ObservableCollection<UnitItem> _units = new ObservableCollection<UnitItem>();
        private string _selectedStatus = "active";
        private JArray _allBrands = new JArray();
        private JArray _allSuppliers = new JArray();
        private int _page = 1;
        private int _pageSize = 50;
        private int _totalPages = 1;

        public ProductListControl()
        {
            InitializeComponent();
            _initialized = true;
            // The grid stays bound to this one collection. Loads clear and refill it rather than
            // replace it, so the binding holds.
            ProductGrid.ItemsSource = _products;
            // DataReloaded is static and shared by every instance. The handler is kept in a field
            // so Unloaded can remove exactly this delegate; while it stays subscribed, the static
            // event keeps this control reachable and reloads it.
            _dataReloadedHandler = async () =>
            {
                try
                {
                    await LoadProducts(_selectedCategoryId);
                }
                catch { }
            };
            DataReloaded += _dataReloadedHandler;
        }

        private void ProductListControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_dataReloadedHandler != null)
                DataReloaded -= _dataReloadedHandler;
            _columnWidthSaveTimer?.Dispose();
            _columnWidthSaveTimer = null;
        }

        private async void ProductListControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_dataReloadedHandler != null)
            {
                // The handler is removed before it is added, so a repeated Loaded never subscribes
                // twice. Removing a delegate that is not subscribed does nothing.
                DataReloaded -= _dataReloadedHandler;
                DataReloaded += _dataReloadedHandler;
            }
            // Loaded can fire more than once. The one-time setup (filter handlers, column picker,
            // lookups, page-size items) runs only the first time, because repeating it would
            // duplicate handlers and combo items.
            if (_uiReady)
            {
                StartColumnWidthWatch();
                return;
            }
            _uiReady = true;
            FilterCategory.SelectionChanged += FilterCategory_SelectionChanged;
            FilterBrand.SelectionChanged += FilterBrand_SelectionChanged;
            FilterSupplier.SelectionChanged += FilterSupplier_SelectionChanged;
            FilterMultiBarcode.SelectionChanged += FilterMultiBarcode_SelectionChanged;
            FilterStatus.SelectionChanged += FilterStatus_SelectionChanged;
            InitColumnPicker();
            StartColumnWidthWatch();
            try
            {
                // The five lookups run concurrently and each catches its own errors. The filter
                // combos are filled only after all of them finish, because they read the
                // downloaded arrays.
                await Task.WhenAll(LoadCategories(), LoadUnits(), LoadBrands(), LoadSuppliers(), LoadFilterStores());
            }
            catch { }
            LoadFilterCategories();
            LoadFilterBrands();
            LoadFilterSuppliers();
            LoadFilterUnits();
            CmbPageSize.Items.Add(new ComboBoxItem { Content = "50", Tag = "50" });
            CmbPageSize.Items.Add(new ComboBoxItem { Content = "100", Tag = "100" });
            CmbPageSize.Items.Add(new ComboBoxItem { Content = "200", Tag = "200" });
            CmbPageSize.Items.Add(new ComboBoxItem { Content = "500", Tag = "500" });
            CmbPageSize.SelectedIndex = 0;
            // The first product load comes after LoadFilterStores, because BuildProductQueryParams
            // throws unless a store is selected.
            await LoadProducts();
        }

        public async void ReloadData()
        {
            // When _skipReloadOnReturn is set, exactly one call is skipped and the flag is
            // cleared.
            if (_skipReloadOnReturn)
            {
                _skipReloadOnReturn = false;
                return;
            }
            try
            {
                await Task.WhenAll(LoadCategories(), LoadUnits(), LoadBrands(), LoadSuppliers(), LoadFilterStores());
            }
            catch { }
            LoadFilterCategories();
            LoadFilterBrands();
            LoadFilterSuppliers();
            LoadFilterUnits();
            try
            {
                await LoadProducts(_selectedCategoryId, _selectedBrandId);
            }
            catch { }
        }

        private async Task LoadCategories()
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.GetAsync("/api/categories", 10000));
                _allCategories = obj["data"] as JArray ?? new JArray();
                // The tree is rebuilt from scratch under an "all" root with id -1. Selecting that
                // root on every reload resets any earlier category choice in the tree.
                CategoryTree.Items.Clear();
                var allNode = new CategoryTreeNode { CategoryId = -1, CategoryName = "全部商品", IsAllNode = true, Header = CreateTreeHeader("全部商品", true), IsExpanded = true };
                CategoryTree.Items.Add(allNode);
                BuildCategoryTree(allNode, 0);
                allNode.IsSelected = true;
            }
            catch { }
        }

        private async Task LoadBrands()
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.GetAsync("/api/brands", 10000));
                _allBrands = obj["data"] as JArray ?? new JArray();
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the brand list while keeping the user's choice by name, since indices shift
        /// when brands are added or removed. Example: "B" moves from index 3 to 4 and stays
        /// selected. If "B" was deleted, IndexOf returns -1 and the combo falls back to index 0.
        /// </summary>
        private void LoadFilterBrands()
        {
            try
            {
                int prevIndex = FilterBrand.SelectedIndex;
                var prevName = FilterBrand.SelectedItem as string;
                // Set so that SelectionChanged handlers checking this flag skip the reload caused
                // by replacing ItemsSource. It is reset in finally so an exception cannot leave
                // filter reloads switched off.
                _suppressFilterReload = true;
                var names = new List<string> { "全部品牌" };
                foreach (var b in _allBrands)
                    names.Add(b["name"]?.ToString() ?? "");
                FilterBrand.ItemsSource = names;
                int idx = prevName != null && prevName != "全部品牌" ? names.IndexOf(prevName) : prevIndex;
                FilterBrand.SelectedIndex = idx >= 0 && idx < names.Count ? idx : 0;
                MakeSearchable(FilterBrand, true);
            }
            catch { }
            finally
            {
                _suppressFilterReload = false;
            }
        }

        private async Task LoadSuppliers()
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.GetAsync("/api/suppliers", 10000));
                _allSuppliers = obj["data"] as JArray ?? new JArray();
            }
            catch { }
        }

        private void LoadFilterSuppliers()
        {
            try
            {
                int prevIndex = FilterSupplier.SelectedIndex;
                var prevName = FilterSupplier.SelectedItem as string;
                _suppressFilterReload = true;
                var names = new List<string> { "全部供应商" };
                foreach (var s in _allSuppliers)
                    names.Add(s["name"]?.ToString() ?? "");
                FilterSupplier.ItemsSource = names;
                int idx = prevName != null && prevName != "全部供应商" ? names.IndexOf(prevName) : prevIndex;
                FilterSupplier.SelectedIndex = idx >= 0 && idx < names.Count ? idx : 0;
                MakeSearchable(FilterSupplier, true);
            }
            catch { }
            finally
            {
                _suppressFilterReload = false;
            }
        }

        private void LoadFilterUnits()
        {
            try
            {
                // Units are restored by id through SelectedValue. An id no longer in the list
                // leaves SelectedIndex at -1, which falls back to the "all" entry. Id 0 is that
                // entry, and unitId is sent only when it is above 0.
                int prevId = FilterUnit.SelectedValue is int v ? v : 0;
                _suppressFilterReload = true;
                var list = new List<UnitItem> { new UnitItem { Id = 0, Name = "全部单位" } };
                foreach (var u in _units)
                {
                    if (!string.IsNullOrWhiteSpace(u.Name))
                        list.Add(u);
                }
                FilterUnit.ItemsSource = list;
                FilterUnit.SelectedValue = prevId;
                if (FilterUnit.SelectedIndex < 0)
                    FilterUnit.SelectedIndex = 0;
                MakeSearchable(FilterUnit, true);
            }
            catch { }
            finally
            {
                _suppressFilterReload = false;
            }
        }

        private void FilterUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent applies XAML, before
            // _initialized is set. A new unit filter starts again at page 1.
            if (!_initialized || _suppressFilterReload) return;
            _page = 1;
            _ = LoadProducts(_selectedCategoryId);
        }

        /// <summary>
        /// Attaches, recursively, every category whose parentId equals parentId. Top-level
        /// categories have parentId 0, or no parentId, since SafeGetInt defaults to 0. A category
        /// whose parent id matches no loaded category never appears in the tree.
        /// </summary>
        private void BuildCategoryTree(CategoryTreeNode parentNode, int parentId)
        {
            foreach (var cat in _allCategories.Where(c => ApiHelper.SafeGetInt(c, "parentId", 0) == parentId).ToList())
            {
                int id = ApiHelper.SafeGetInt(cat, "id", 0);
                string name = cat.Value<string>("name") ?? "";
                var node = new CategoryTreeNode { CategoryId = id, CategoryName = name, Header = CreateTreeHeader(name, false) };
                parentNode.Items.Add(node);
                BuildCategoryTree(node, id);
            }
        }

        private StackPanel CreateTreeHeader(string name, bool isBold)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock
                    {
                        Text = name,
                        FontSize = 13,
                        FontWeight = isBold ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = ThemeManager.Brush("TextPrimary"),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
        }

        private async void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var node = CategoryTree.SelectedItem as CategoryTreeNode;
            if (node == null) return;
            if (node.IsAllNode)
            {
                _selectedCategoryId = null;
                TxtCategoryPath.Text = "商品档案";
            }
            else
            {
                _selectedCategoryId = node.CategoryId;
                TxtCategoryPath.Text = node.CategoryName;
            }
            await LoadProducts(_selectedCategoryId, resetPage: true);
        }

        private async Task LoadUnits()
        {
            try
            {
                var data = JObject.Parse(await ApiHelper.GetAsync("/api/units", 10000))["data"] as JArray;
                if (data == null) data = new JArray();
                _units.Clear();
                foreach (var u in data)
                    _units.Add(new UnitItem { Id = ApiHelper.SafeGetInt(u, "id", 0), Name = u.Value<string>("name") ?? "" });
            }
            catch { }
        }

        private int SelectedStoreId
        {
            get
            {
                var store = FilterStore.SelectedItem as StoreItem;
                return store == null ? 0 : store.Id;
            }
        }

        /// <summary>
        /// Fills the store combo with the stores the user may view. Stores are deduplicated by id,
        /// ordered by id, and the previously chosen store stays selected, else the first one. An empty result is handled as a failure,
        /// so _storeLoadFailed is set and the grid shows why nothing loads.
        /// </summary>
        private async Task LoadFilterStores()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var stores = StorePermissionHelper.ParseAndFilter(json, "view", false)
                    .OfType<JObject>()
                    .Select(s => new StoreItem { Id = ApiHelper.SafeGetInt(s["id"], 0), Name = s.Value<string>("name") ?? "" })
                    .Where(s => s.Id > 0)
                    .GroupBy(s => s.Id)
                    .Select(g => g.First())
                    .OrderBy(s => s.Id)
                    .ToList();
                if (stores.Count == 0)
                    throw new InvalidOperationException("没有可查看门店权限，请联系管理员授权");
                // Suppressed so that swapping ItemsSource and setting SelectedIndex does not start
                // its own product load. The finally block resets it on every path.
                _suppressStoreReload = true;
                int prevStoreId = SelectedStoreId;
                FilterStore.ItemsSource = null;
                FilterStore.ItemsSource = stores;
                int prevStoreIdx = stores.FindIndex(s => s.Id == prevStoreId);
                FilterStore.SelectedIndex = prevStoreIdx >= 0 ? prevStoreIdx : 0;
                // With a single store there is nothing to choose, so the combo stays disabled.
                FilterStore.IsEnabled = stores.Count > 1;
                FilterStore.ToolTip = "列表价格、改价和包装价按该门店显示与保存";
                _storeLoadFailed = false;
            }
            catch (Exception ex)
            {
                _storeLoadFailed = true;
                FilterStore.ItemsSource = null;
                FilterStore.IsEnabled = false;
                FilterStore.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
                TxtProductCount.Text = "门店加载失败：" + ex.Message;
            }
            finally
            {
                _suppressStoreReload = false;
            }
        }

        private void FilterStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Store changes made before the first setup completes are ignored. A new store starts
            // again at page 1, because prices and results differ per store.
            if (_suppressStoreReload || !_uiReady) return;
            _ = LoadProducts(_selectedCategoryId, resetPage: true);
        }

        /// <summary>
        /// A timeout or dropped connection is reported as an uncertain outcome, because the server
        /// may have stored the product before the reply was lost. The user is told to refresh
        /// before adding again, to avoid duplicates. For exceptions that are not WebException,
        /// detection falls back to matching the message text.
        /// </summary>
        private static string BuildProductSaveErrorText(Exception ex)
        {
            string msg = ex?.Message ?? "";
            var webEx = ex as WebException;
            bool isTimeout = webEx != null && (webEx.Status == WebExceptionStatus.Timeout || webEx.Status == WebExceptionStatus.RequestCanceled);
            if (!isTimeout && (msg.Contains("超时") || msg.Contains("504") || msg.Contains("无法连接") || msg.Contains("无法完成请求")))
                isTimeout = true;
            if (isTimeout)
                return "保存请求超时或网络中断：\n" + msg + "\n\n商品可能已经保存成功，请先刷新商品档案核对，确认没有再重新添加（重复添加会产生多条同名同码商品）。";
            return "保存失败：" + msg;
        }

        private async Task LoadProducts(int? categoryId = null, int? brandId = null, int? supplierId = null, bool resetPage = false)
        {
            if (resetPage) _page = 1;
            // Each load takes a new sequence number. A response whose number is no longer the
            // latest is dropped, so a slow earlier request cannot overwrite the grid that a later
            // filter change has already filled.
            int seq = ++_loadSeq;
            try
            {
                string url = "/api/products";
                var query = BuildProductQueryParams(true, categoryId, brandId, supplierId);
                query.Add("page=" + _page);
                query.Add("pageSize=" + _pageSize);
                if (query.Count > 0)
                    url += "?" + string.Join("&", query);
                TxtProductCount.Text = "(加载中...)";
                string json = await ApiHelper.GetAsync(url, 30000);
                // This check comes right after the await and before anything is cleared, so a
                // superseded response leaves the current list and pager untouched.
                if (seq != _loadSeq) return;
                var obj = JObject.Parse(json);
                var data = obj["data"] as JArray ?? new JArray();
                _total = obj.Value<int?>("total") ?? 0;
                // totalPages is kept at least 1. With total 0 the pager reads page 1/1 and Next
                // and Last stay disabled.
                _totalPages = obj.Value<int?>("totalPages") ?? 1;
                if (_totalPages < 1) _totalPages = 1;
                _products.Clear();
                _allProducts.Clear();
                if (data.Count == 0)
                    TxtProductCount.Text = "(API返回0条)";
                foreach (var p in data)
                {
                    var item = ParseProductItem(p);
                    _allProducts.Add(item);
                    _products.Add(item);
                }
                TxtProductCount.Text = "(" + _products.Count + "条)";
                UpdatePager();
                ApplyPendingSelection();
            }
            catch (Exception ex)
            {
                // A failure from a superseded request is also ignored, so its error text never
                // replaces the state of a newer load.
                if (seq != _loadSeq) return;
                TxtProductCount.Text = "(加载失败: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// Selects the product held in _pendingSelectProductId if it is on the page just loaded.
        /// The request is cleared whether or not it matched, so it applies to one load at most.
        /// </summary>
        private void ApplyPendingSelection()
        {
            if (_pendingSelectProductId <= 0) return;
            var target = _products.FirstOrDefault(p => p.Id == _pendingSelectProductId);
            _pendingSelectProductId = 0;
            if (target == null) return;
            ProductGrid.SelectedItem = target;
            // Scrolling and focus are deferred to Background priority, because the row container
            // for a freshly added item is not generated yet. ContainerFromItem can still return
            // null, which row?.Focus tolerates.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    ProductGrid.ScrollIntoView(target);
                    var row = ProductGrid.ItemContainerGenerator.ContainerFromItem(target) as DataGridRow;
                    row?.Focus();
                }
                catch { }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// 选中项在整张下拉表（"全部"项 + 档案顺序）里的位置。下拉框键入检索时 ItemsSource 是过滤后的视图，
        /// 这时 SelectedIndex 只是过滤结果里的位置。
        /// </summary>
        private static int FullListIndex(ComboBox cmb)
        {
            var view = cmb.ItemsSource as System.ComponentModel.ICollectionView;
            if (view == null || view.Filter == null || cmb.SelectedItem == null) return cmb.SelectedIndex;
            var list = view.SourceCollection as System.Collections.IList;
            return list != null ? list.IndexOf(cmb.SelectedItem) : cmb.SelectedIndex;
        }

        private List<string> BuildProductQueryParams(bool includeStatus, int? categoryIdOverride = null, int? brandIdOverride = null, int? supplierIdOverride = null)
        {
            var list = new List<string>();

            var categoryId = categoryIdOverride;
            if (!categoryId.HasValue)
            {
                int idx = FullListIndex(FilterCategory);
                // Index 0 means no filter, and index idx reads _allCategories[idx - 1]. This
                // relies on the combo listing the categories in _allCategories order after one
                // leading entry.
                if (idx > 0 && idx <= _allCategories.Count)
                    categoryId = ApiHelper.SafeGetInt(_allCategories[idx - 1], "id", 0);
            }
            if (categoryId.HasValue && categoryId.Value > 0)
                list.Add("categoryId=" + categoryId.Value);

            var brandId = brandIdOverride;
            if (!brandId.HasValue)
            {
                int idx = FullListIndex(FilterBrand);
                // This follows the layout built by LoadFilterBrands: the "all" entry at index 0,
                // then one name per brand in _allBrands order. So combo index 3 reads
                // _allBrands[2], and index 0 means no brand filter.
                if (idx > 0 && _allBrands.Count > 0 && idx - 1 < _allBrands.Count)
                    brandId = ApiHelper.SafeGetInt(_allBrands[idx - 1], "id", 0);
            }
            if (brandId.HasValue && brandId.Value > 0)
                list.Add("brandId=" + brandId.Value);

            var supplierId = supplierIdOverride;
            if (!supplierId.HasValue)
            {
                int idx = FullListIndex(FilterSupplier);
                if (idx > 0 && _allSuppliers.Count > 0 && idx - 1 < _allSuppliers.Count)
                    supplierId = ApiHelper.SafeGetInt(_allSuppliers[idx - 1], "id", 0);
            }
            if (supplierId.HasValue && supplierId.Value > 0)
                list.Add("supplierId=" + supplierId.Value);

            int unitId = FilterUnit.SelectedValue is int u ? u : 0;
            if (unitId > 0)
                list.Add("unitId=" + unitId);

            if (includeStatus && !string.IsNullOrEmpty(_selectedStatus))
                list.Add("status=" + _selectedStatus);

            // A product picked in PfbProduct replaces the typed keyword, so at most one of
            // productId and keyword is sent.
            string keyword = PfbProduct.SelectedProductId > 0 ? "" : PfbProduct.KeywordText;
            if (PfbProduct.SelectedProductId > 0)
                list.Add("productId=" + PfbProduct.SelectedProductId);
            if (!string.IsNullOrEmpty(keyword))
                list.Add("keyword=" + Uri.EscapeDataString(keyword));

            // Index 1 asks for products with multiple barcodes, index 2 for products without. Any
            // other index omits the parameter.
            int multi = FilterMultiBarcode.SelectedIndex;
            if (multi == 1)
                list.Add("hasMultiBarcode=true");
            else if (multi == 2)
                list.Add("hasMultiBarcode=false");

            // Text that does not parse leaves the bound out rather than failing the load. "0.##"
            // rounds to at most two decimals: 12.5 becomes "12.5", 3.456 becomes "3.46", and 8.00
            // becomes "8".
            if (decimal.TryParse(FilterPriceFrom.Text, out var minPrice))
                list.Add("minPrice=" + minPrice.ToString("0.##"));
            if (decimal.TryParse(FilterPriceTo.Text, out var maxPrice))
                list.Add("maxPrice=" + maxPrice.ToString("0.##"));

            string heat = (FilterHeat.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            if (!string.IsNullOrEmpty(heat))
                list.Add("heatLevel=" + heat);

            string sort = (FilterSort.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            if (!string.IsNullOrEmpty(sort))
                list.Add("sortBy=" + sort);

            // Every product query must carry a store, because prices are per store. The message
            // tells a failed store load apart from a missing choice. LoadProducts catches the
            // exception and shows it in the count text.
            if (SelectedStoreId <= 0)
                throw new InvalidOperationException(_storeLoadFailed ? "门店加载失败，请重新打开页面重试" : "请先选择价格门店");
            list.Add("storeId=" + SelectedStoreId);
            return list;
        }

        /// <summary>
        /// Missing fields fall back to empty strings or 0. Status falls back to "active" and
        /// pricingType to 1. Only dayClear == 1 counts as true. Empty barcode entries are dropped.
        /// </summary>
        private static ProductItem ParseProductItem(JToken p)
        {
            var item = new ProductItem
            {
                Id = ApiHelper.SafeGetInt(p, "id", 0),
                ProductCode = p.Value<string>("productCode") ?? "",
                Name = p.Value<string>("name") ?? "",
                Barcode = p.Value<string>("barcode") ?? "",
                MnemonicCode = p.Value<string>("mnemonicCode") ?? "",
                CategoryId = ApiHelper.SafeGetInt(p, "categoryId", 0),
                CategoryName = p.Value<string>("categoryName") ?? "",
                BrandId = p.Value<int?>("brandId") ?? 0,
                BrandName = p.Value<string>("brandName") ?? "",
                SupplierId = p.Value<int?>("supplierId") ?? 0,
                SupplierName = p.Value<string>("supplierName") ?? "",
                UnitId = p.Value<int?>("unitId") ?? 0,
                UnitName = p.Value<string>("unitName") ?? "",
                Unit = p.Value<string>("unit") ?? "",
                Price = ApiHelper.SafeGetDecimal(p, "price", 0m),
                CostPrice = p.Value<decimal?>("costPrice") ?? 0m,
                LastPurchasePrice = p.Value<decimal?>("lastPurchasePrice") ?? 0m,
                MemberPrice1 = p.Value<decimal?>("memberPrice1") ?? 0m,
                MemberPrice2 = p.Value<decimal?>("memberPrice2") ?? 0m,
                MemberPrice3 = p.Value<decimal?>("memberPrice3") ?? 0m,
                Spec = p.Value<string>("spec") ?? "",
                Manufacturer = p.Value<string>("manufacturer") ?? "",
                SortOrder = p.Value<int?>("sortOrder") ?? 0,
                HasMultiBarcode = p.Value<bool?>("hasMultiBarcode") ?? false,
                PricingType = p.Value<int?>("pricingType") ?? 1,
                SelfCode = p.Value<string>("selfCode") ?? "",
                DayClear = (p.Value<int?>("dayClear") ?? 0) == 1,
                ExpiryManage = p.Value<int?>("expiryManage") ?? 0,
                ShelfLifeDays = p.Value<int?>("shelfLifeDays") ?? 0,
                ExpiryOutMode = p.Value<int?>("expiryOutMode") ?? 0,
                CreatedAt = p.Value<string>("createdAt") ?? "",
                Status = p.Value<string>("status") ?? "active",
                Heat = p.Value<int?>("heat") ?? 0
            };
            var barcodes = p["barcodes"] as JArray;
            if (barcodes != null)
                item.Barcodes = barcodes.Select(b => b.ToString()).Where(b => !string.IsNullOrEmpty(b)).ToList();
            // ExtraPrices gets one entry per PriceSlotList.Extra slot, keyed by the slot's Item1.
            // An absent field gives 0.
            foreach (var slot in PriceSlotList.Extra)
                item.ExtraPrices[slot.Item1] = p.Value<decimal?>(slot.Item1) ?? 0m;
            return item;
        }

        private void UpdatePager()
        {
            TxtPageInfo.Text = "共 " + _total + " 条 · 第 " + _page + "/" + _totalPages + " 页";
            BtnPageFirst.IsEnabled = _page > 1;
            BtnPagePrev.IsEnabled = _page > 1;
            BtnPageNext.IsEnabled = _page < _totalPages;
            BtnPageLast.IsEnabled = _page < _totalPages;
        }

        private void BtnPageFirst_Click(object sender, RoutedEventArgs e)
        {
            if (_page <= 1) return;
            _page = 1;
            _ = LoadProducts(_selectedCategoryId);
        }

        // 旧版列选择器（ApiHelper 服务端配置 + 拖拽排序）不参与编译：同一功能由 ProductListControl.FiltersAndBatch/.ColumnPicker 的
        // 新版（本地 product_columns.json，含列宽/星号宽/顺序）实现，两份同名成员会冲突。
#if PRODUCT_COLUMN_PICKER_V1
        // DataGrid 可见列开关 + 排序（Popup 列选择器）
        private void InitColumnPicker()
        {
            // Order matters. Saved visibility and widths are applied first; a layout version other
            // than "5", including none at all, then makes every column visible and erases the
            // saved keys. Widths from product_column_widths are applied last, so they override
            // widths stored with visibility.
            _columnItems = new List<ColumnItem>();
            try
            {
                var json = Services.ApiHelper.GetConfig("product_column_visibility");
                if (!string.IsNullOrEmpty(json))
                {
                    var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ColumnConfig>>(json);
                    if (saved != null)
                        foreach (var s in saved)
                        {
                            var c = ProductGrid.Columns.FirstOrDefault(x => x.Header is string h && h == s.Key);
                            // Only positive stored widths are applied. A width of 0 keeps the
                            // width declared in the XAML.
                            if (c != null) { c.Visibility = s.Visible ? Visibility.Visible : Visibility.Collapsed; if (s.Width > 0) c.Width = s.Width; }
                        }
                }
            }
            catch { }
            // 配置版本变化时重置布局（新增列自动显示）
            try
            {
                var ver = Services.ApiHelper.GetConfig("product_column_layout_ver");
                if (ver != "5")
                {
                    foreach (var col in ProductGrid.Columns) col.Visibility = Visibility.Visible;
                    Services.ApiHelper.SaveConfig("product_column_visibility", null);
                    Services.ApiHelper.SaveConfig("product_column_layout_ver", "5");
                    Services.ApiHelper.SaveConfig("product_column_widths", null);
                }
            }
            catch { }
            ApplyColumnWidths();
            foreach (var col in ProductGrid.Columns)
            {
                var h = col.Header as string; if (string.IsNullOrEmpty(h)) continue;
                if (h == "✓") continue; // 选择复选列固定，列选择器里不显示
                _columnItems.Add(new ColumnItem { Key = h, Header = h, Visible = col.Visibility == Visibility.Visible, IsCheckbox = true });
            }
            ColumnPickerList.ItemsSource = _columnItems;
            var dock = ColumnPickerList.GetType().GetProperty("AllowDrop");
            if (dock != null) dock.SetValue(ColumnPickerList, true);
            ColumnPickerList.PreviewMouseLeftButtonDown += ColumnPickerList_MouseDown;
            ColumnPickerList.Drop += ColumnPickerList_Drop;
            BtnColumnPicker.Click += (s, e) => { ColumnPickerPopup.IsOpen = !ColumnPickerPopup.IsOpen; };
            // The order is applied before saving, so the saved list follows the display order the
            // user just set.
            ColumnPickerPopup.Closed += (s, e) => { ApplyColumnOrder(); SaveColumnVisibility(); };
        }
        private void ColumnCheck_Changed(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox; if (cb == null) return;
            var key = cb.Tag as string; if (key == null) return;
            var col = ProductGrid.Columns.FirstOrDefault(x => x.Header is string h && h == key);
            if (col != null) col.Visibility = cb.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
#endif
        static readonly System.Text.RegularExpressions.Regex SelfCellRegex = new System.Text.RegularExpressions.Regex(@"自编码\s*(\d{4,6})\s*(.*)", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Row headers show the 1-based position within the current page, so the third row reads
        /// "3". Tag keeps the 0-based index.
        /// </summary>
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e) { e.Row.Header = (e.Row.GetIndex() + 1).ToString(); e.Row.Tag = e.Row.GetIndex(); }

#if PRODUCT_COLUMN_PICKER_V1
        internal void ColumnUp_Click(object sender, RoutedEventArgs e)
        {
            var item = ColumnPickerList.SelectedItem as ColumnItem; if (item == null) return;
            // Picker entries are matched to grid columns by header text, so headers must be
            // unique.
            var idx = _columnItems.FindIndex(x => x.Header == item.Header); if (idx <= 0) return;
            var tmp = _columnItems[idx - 1]; _columnItems[idx - 1] = _columnItems[idx]; _columnItems[idx] = tmp;
            ColumnPickerList.SelectedIndex = idx - 1;
        }
        internal void ColumnDown_Click(object sender, RoutedEventArgs e)
        {
            var item = ColumnPickerList.SelectedItem as ColumnItem; if (item == null) return;
            var idx = _columnItems.FindIndex(x => x.Header == item.Header); if (idx < 0 || idx >= _columnItems.Count - 1) return;
            var tmp = _columnItems[idx + 1]; _columnItems[idx + 1] = _columnItems[idx]; _columnItems[idx] = tmp;
            ColumnPickerList.SelectedIndex = idx + 1;
        }
        private void ApplyColumnOrder()
        {
            var items = ColumnPickerList.ItemsSource as List<ColumnItem>; if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                var col = ProductGrid.Columns.FirstOrDefault(x => x.Header is string h && h == items[i].Header);
                if (col != null) col.DisplayIndex = i;
            }
        }
        private void SaveColumnVisibility()
        {
            try
            {
                // The checkbox column is saved first, always visible, with the width of
                // Columns[0]. A picker entry with no matching grid column is stored with width 0,
                // which InitColumnPicker ignores.
                var list = new List<ColumnConfig> { new ColumnConfig { Key = "✓", Visible = true, Width = ProductGrid.Columns.Count > 0 ? ProductGrid.Columns[0].Width.Value : 50 } };
                var items = ColumnPickerList.ItemsSource as List<ColumnItem>; if (items != null) for (int i = 0; i < items.Count; i++) { var col = ProductGrid.Columns.FirstOrDefault(x => x.Header is string h && h == items[i].Header); list.Add(new ColumnConfig { Key = items[i].Header, Visible = items[i].Visible, Width = col != null ? col.Width.Value : 0 }); }
                ApiHelper.SaveConfig("product_column_visibility", Newtonsoft.Json.JsonConvert.SerializeObject(list));
            }
            catch { }
        }
        private void ApplyColumnWidths()
        {
            try
            {
                var json = ApiHelper.GetConfig("product_column_widths"); if (string.IsNullOrEmpty(json)) return;
                var widths = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, double>>(json); if (widths == null) return;
                foreach (var col in ProductGrid.Columns) { var h = col.Header as string; if (h != null && widths.ContainsKey(h)) col.Width = widths[h]; }
            }
            catch { }
        }
        /// <summary>
        /// Debounce: each call restarts a one-shot timer, so several width changes within 2 seconds
        /// produce a single save.
        /// </summary>
        private void WatchColumnWidths()
        {
            if (_columnWidthSaveTimer == null)
                _columnWidthSaveTimer = new System.Threading.Timer(_ => SaveColumnWidths(), null, 2000, System.Threading.Timeout.Infinite);
            else
                _columnWidthSaveTimer.Change(2000, System.Threading.Timeout.Infinite);
        }
        private void StartColumnWidthWatch() { }
        private void SaveColumnWidths()
        {
            try
            {
                // The timer callback runs on a thread-pool thread, so the grid is read through the
                // Dispatcher. Only absolute widths are stored; star or auto columns keep their
                // declared width.
                this.Dispatcher.Invoke(() =>
                {
                    var widths = new Dictionary<string, double>();
                    foreach (var col in ProductGrid.Columns) { var h = col.Header as string; if (h != null && col.Width.IsAbsolute) widths[h] = col.Width.Value; }
                    ApiHelper.SaveConfig("product_column_widths", Newtonsoft.Json.JsonConvert.SerializeObject(widths));
                });
            }
            catch { }
        }
        private void ColumnPickerList_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = ColumnPickerList.SelectedItem as ColumnItem;
            if (item == null) return;
            DragDrop.DoDragDrop(ColumnPickerList, item, DragDropEffects.Move);
        }
        private void ColumnPickerList_Drop(object sender, DragEventArgs e)
        {
            var source = e.Data.GetData(typeof(ColumnItem)) as ColumnItem;
            if (source == null) return;
            var pos = e.GetPosition(ColumnPickerList);
            // A drop that lands on no row, such as below the last item, moves the column to the
            // end.
            int targetIdx = _columnItems.Count - 1;
            for (int i = 0; i < _columnItems.Count; i++)
            {
                var container = ColumnPickerList.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                if (container == null) continue;
                var t = container.TranslatePoint(new Point(0, 0), ColumnPickerList);
                if (pos.Y >= t.Y && pos.Y <= t.Y + container.ActualHeight) { targetIdx = i; break; }
            }
            int from = _columnItems.FindIndex(x => x.Key == source.Key);
            if (from < 0 || from == targetIdx) return;
            _columnItems.RemoveAt(from);
            _columnItems.Insert(targetIdx, source);
            // _columnItems is a plain List that raises no change notifications, so ItemsSource is
            // set to null and back to make the ListBox show the new order.
            ColumnPickerList.ItemsSource = null;
            ColumnPickerList.ItemsSource = _columnItems;
            ColumnPickerList.SelectedIndex = targetIdx;
            ApplyColumnOrder();
        }
#endif
    }
}
