/*
 * Runs one editable line of a stock-loss document: the user looks up a product in a paged search
 * popup, then picks a unit and enters quantity, cost and remark, and for expiry-managed products
 * either picks a batch or sees the batch mode. Typing or focusing the code box opens the popup,
 * and SearchProductsAsync fetches a page that SetProductPage renders. SelectCurrentProduct then
 * loads units into the unit combo and calls RefreshExpiryControls, which may load batches. The
 * host restores saved lines through the Set* methods and reads results back through the getters.
 * The _isUpdating* flags mute event handlers while code changes controls, and each async load
 * compares ProductId after its await so that a response for an earlier product is dropped.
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

namespace TalraNix.Client.WPF.Controls
{
    public partial class DamageRowControl : UserControl
    {
        /// <summary>
        /// The host that is asked to add and delete rows; it is also cast to IStoreScopedEditor for
        /// the store id. If it is null, the search popup never opens and code-box keys are ignored.
        /// </summary>
        private IDamageEditParent _parent;
        /// <summary>
        /// The current page of search results exactly as the server returned it, with no
        /// client-side filtering.
        /// </summary>
        private List<ProductItem> _allProducts = new List<ProductItem>();
        /// <summary>
        /// Zero-based page index; SearchProductsAsync sends index + 1 to the server.
        /// </summary>
        private int _productPageIndex = 0;
        private int _productPageCount = 1;
        private int _productTotal = 0;
        /// <summary>
        /// Set while a page request is in flight so that repeated PageUp/PageDown presses are
        /// ignored; SetProductPage clears it, including on the failure path.
        /// </summary>
        private bool _pageLoading = false;
        /// <summary>
        /// Set when paging is started from the list, so that focus returns to the first item once
        /// the new page is rendered.
        /// </summary>
        private bool _focusListAfterPage = false;
        /// <summary>
        /// Set while code writes TxtCode.Text, so that TxtCode_TextChanged does not start a new
        /// search for that text.
        /// </summary>
        private bool _isUpdatingBarcode = false;
        /// <summary>
        /// Set while FillUnitCombo rebinds the combo, so that CmbUnit_SelectionChanged does not
        /// apply a unit the user did not choose.
        /// </summary>
        private bool _isUpdatingUnit = false;
        private bool _isReadOnly = false;
        private List<UnitSelection> _currentUnits = new List<UnitSelection>();
        /// <summary>
        /// Barcode and unit are kept in fields rather than read from text boxes, because they
        /// follow the selected unit, and a package unit can carry its own barcode.
        /// </summary>
        private string _barcode = "";
        private string _unit = "";
        /// <summary>
        /// Set while code fills or selects in the batch combo, so that
        /// CmbExpiryBatch_SelectionChanged does not overwrite ExpiryBatchId.
        /// </summary>
        private bool _isUpdatingExpiry = false;

        /// <summary>
        /// 单据类型key，用于读取该单据并排单类型的字体大小设置。由宿主在创建/载入后设置。
        /// </summary>
        public string DocKey { get; set; } = "";

        /// <summary>
        /// Taken from the chosen unit; it stays 1.0 until a unit is applied.
        /// </summary>
        public double ConversionRate { get; set; } = 1.0;

        public DamageRowControl(IDamageEditParent parent)
        {
            // The Loaded handler reads DocKey, so the host must set DocKey before the control is
            // loaded into the visual tree.
            InitializeComponent();
            TxtCode.PreviewMouseLeftButtonUp += TxtCode_PreviewMouseLeftButtonUp;
            Loaded += (s, e) => { ApplyTheme(Views.MainWindow.CurrentIsDarkMode); Services.DocFontSettings.HookRow(this, DocKey); };
            _parent = parent;
            PagerBar.PrevRequested += (s, e) => ChangeProductPage(-1);
            PagerBar.NextRequested += (s, e) => ChangeProductPage(1);
            PopupFlip.EnableFlip(SearchPopup);
        }

        public void ApplyTheme(bool isDark)
        {
        }

        public void SetLineNo(int no)
        {
            TxtLineNo.Text = no.ToString();
        }

        /// <summary>
        /// Restores a saved line. If the code is empty, the id is shown instead: id 12 with no code
        /// shows "12", and id 0 shows nothing. The unit list then loads without blocking.
        /// </summary>
        public void SetProductInfo(int productId, string barcode, string productName, string unit, string productCode = "")
        {
            ProductId = productId;
            // Set before any text write so that writing TxtCode.Text does not trigger a search.
            _isUpdatingBarcode = true;
            _barcode = barcode ?? "";
            _unit = unit ?? "";
            TxtCode.Text = productId > 0 ? (string.IsNullOrEmpty(productCode) ? productId.ToString() : productCode) : "";
            TxtProductName.Text = productName ?? "";
            TxtBarcodeDisplay.Text = _barcode;
            _isUpdatingBarcode = false;

            // 编辑已有行时回填：同步拉取与选商品一致的下拉（含小单位/换算），并按保存的 unit 选中
            if (productId > 0)
                _ = LoadUnitsForExistingAsync(productId, unit ?? "", barcode ?? "");
        }

        /// <summary>
        /// Fills the unit combo for a restored line and selects the saved unit by name, or the
        /// first unit if no name matches. Because FillUnitCombo suppresses the selection handler,
        /// Unit and Barcode keep the values given to SetProductInfo. Any exception is swallowed and
        /// the combo is left as it was.
        /// </summary>
        private async Task LoadUnitsForExistingAsync(int productId, string savedUnit, string barcode)
        {
            try
            {
                var store = _parent as IStoreScopedEditor;
                var units = await MultiUnitHelper.GetUnitsForProductAsync(productId, savedUnit, barcode, 0, -1, store?.StoreId ?? 0, false);
                // The user may have picked another product while this call was awaiting, so a
                // result for the old id is discarded.
                if (ProductId != productId) return;
                var sel = units.FirstOrDefault(u => u.UnitName == savedUnit) ?? units.FirstOrDefault();
                FillUnitCombo(units, sel);
            }
            catch { }
        }

        /// <summary>
        /// Only positive numbers are reformatted for the document type. Zero, negative or
        /// non-numeric input is kept as given, so "0" stays "0" and "abc" stays "abc".
        /// </summary>
        public void SetQuantity(string qty)
        {
            double d;
            TxtQuantity.Text = (double.TryParse((qty ?? "").Trim(), out d) && d > 0)
                ? RowHostHelper.FormatQty(d, DocKey) : (qty ?? "");
        }

        public void SetCostPrice(string price)
        {
            TxtCostPrice.Text = price ?? "";
        }

        public void SetRemark(string remark)
        {
            TxtRemark.Text = remark ?? "";
        }

        /// <summary>
        /// RefreshExpiryControls only shows batches when ProductId &gt; 0, so SetProductInfo has to
        /// run before this method for a restored line to load its batches.
        /// </summary>
        public void SetExpiryInfo(int manage, int shelfLifeDays, int outMode, int batchId, string expiryDate)
        {
            ExpiryManage = manage;
            ShelfLifeDays = shelfLifeDays;
            ExpiryOutMode = outMode;
            ExpiryBatchId = batchId;
            // A date with a time part is cut to its first ten characters; a null date becomes an
            // empty string.
            ExpiryDate = (expiryDate ?? "").Length > 10 ? expiryDate.Substring(0, 10) : (expiryDate ?? "");
            RefreshExpiryControls();
        }

        public void FocusBarcode()
        {
            TxtCode.Focus();
            TxtCode.SelectAll();
        }

        public string Barcode { get { return _barcode; } }
        public string ProductName { get { return TxtProductName.Text.Trim(); } }
        public string Unit { get { return _unit; } }
        public string Quantity { get { return TxtQuantity.Text.Trim(); } }
        public string CostPrice { get { return TxtCostPrice.Text.Trim(); } }
        public string Remark { get { return TxtRemark.Text.Trim(); } }
        public int ProductId { get; set; }
        public bool IsPackage { get; set; }

        public int ExpiryManage { get; set; }
        public int ShelfLifeDays { get; set; }
        public int ExpiryOutMode { get; set; }
        public int ExpiryBatchId { get; set; }
        public string ExpiryDate { get; set; } = "";
        /// <summary>
        /// The number of real batches loaded, not counting the placeholder entry; it is reset to 0
        /// whenever a new product is selected.
        /// </summary>
        public int ExpiryOptionsCount { get; set; }

        public void SyncToLine()
        {
        }

        /// <summary>
        /// This switch only goes one way: nothing else sets _isReadOnly back to false. Later unit
        /// loads still honour it through FillUnitCombo.
        /// </summary>
        public void SetReadOnly()
        {
            _isReadOnly = true;
            TxtCode.IsReadOnly = true;
            TxtCode.IsHitTestVisible = false;
            TxtCode.IsTabStop = false;
            CmbUnit.IsEnabled = false;
            TxtQuantity.IsReadOnly = true;
            TxtQuantity.IsTabStop = false;
            TxtCostPrice.IsReadOnly = true;
            TxtCostPrice.IsTabStop = false;
            TxtRemark.IsReadOnly = true;
            TxtRemark.IsTabStop = false;
            CmbExpiryBatch.IsEnabled = false;
            BtnDeleteRow.Visibility = Visibility.Collapsed;
            BtnInsertRow.Visibility = Visibility.Collapsed;
            BtnMoveUp.Visibility = Visibility.Collapsed;
            BtnMoveDown.Visibility = Visibility.Collapsed;
            SearchPopup.IsOpen = false;
        }

        // ── 单位下拉选择 ──

        private void FillUnitCombo(List<UnitSelection> units, UnitSelection toSelect)
        {
            // The flag is raised before ItemsSource changes, because rebinding alone can raise
            // SelectionChanged.
            _isUpdatingUnit = true;
            _currentUnits = units ?? new List<UnitSelection>();
            CmbUnit.ItemsSource = _currentUnits;
            // The combo is usable only on an editable row that has at least one unit.
            CmbUnit.IsEnabled = !_isReadOnly && _currentUnits.Count > 0;
            // With no explicit choice the first unit is selected; an empty list leaves nothing
            // selected.
            CmbUnit.SelectedItem = toSelect ?? _currentUnits.FirstOrDefault();
            _isUpdatingUnit = false;
        }

        private void CmbUnit_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isUpdatingUnit) return;
            var u = CmbUnit.SelectedItem as UnitSelection;
            if (u != null) ApplyUnitSelection(u);
        }

        /// <summary>
        /// Copies the chosen unit's name, rate, package flag and barcode into the row. Only a
        /// package unit with a positive price overwrites the cost. Switching back to the base unit
        /// leaves the cost text as it was.
        /// </summary>
        private void ApplyUnitSelection(UnitSelection u)
        {
            _unit = u.UnitName;
            ConversionRate = u.ConversionRate;
            IsPackage = u.IsPackage;
            _barcode = u.Barcode;
            TxtBarcodeDisplay.Text = _barcode;
            // 选大单位时回填大单位成本
            if (u.IsPackage && u.Price > 0)
                TxtCostPrice.Text = u.Price.ToString("F2");
        }

        // ── 效期下拉（先进先出 / 自动最老）──

        private sealed class ExpiryOptionItem
        {
            public int Id { get; set; }
            public string ExpiryDate { get; set; } = "";
            public double Quantity { get; set; }
            public string Display { get; set; } = "";
            /// <summary>
            /// The combo shows Display because ToString returns it whenever the items have no
            /// template.
            /// </summary>
            public override string ToString() { return Display; }
        }

        /// <summary>
        /// First hides both expiry controls, then shows one by mode, but only for an expiry-managed
        /// row that has a product. Mode 1 shows the batch combo and modes 2 and 3 show a fixed
        /// label. Any other mode, or an unmanaged product, shows nothing.
        /// </summary>
        private void RefreshExpiryControls()
        {
            _isUpdatingExpiry = true;
            try
            {
                CmbExpiryBatch.Visibility = Visibility.Collapsed;
                TxtExpiryModeText.Visibility = Visibility.Collapsed;
                TxtExpiryModeText.Text = "";

                if (ExpiryManage == 1 && ProductId > 0)
                {
                    if (ExpiryOutMode == 1)
                    {
                        // 先进先出：显示批次下拉（加载完成后给出“请选择”占位项）
                        CmbExpiryBatch.Visibility = Visibility.Visible;
                    }
                    else if (ExpiryOutMode == 2)
                    {
                        TxtExpiryModeText.Text = "自动最老";
                        TxtExpiryModeText.Visibility = Visibility.Visible;
                    }
                    else if (ExpiryOutMode == 3)
                    {
                        TxtExpiryModeText.Text = "不扣减";
                        TxtExpiryModeText.Visibility = Visibility.Visible;
                    }
                }
            }
            finally
            {
                _isUpdatingExpiry = false;
            }

            // Runs after the finally block so that _isUpdatingExpiry is already cleared before the
            // load sets it again; each refresh in mode 1 reloads the batches.
            if (ExpiryManage == 1 && ExpiryOutMode == 1 && ProductId > 0)
                _ = LoadExpiryBatchesAsync();
        }

        public void RefreshExpiryFromLine()
        {
            RefreshExpiryControls();
        }

        /// <summary>
        /// Lists the stock batches for the row's product in the host's store, or in store 0 when
        /// the host has no store scope. The list always starts with a placeholder with id 0, so the
        /// user must choose a batch explicitly. Failures are swallowed, leaving the previous items
        /// in place.
        /// </summary>
        private async Task LoadExpiryBatchesAsync()
        {
            // The id is captured before the await so that a response for a product replaced in the
            // meantime can be detected and dropped.
            var productId = ProductId;
            if (productId <= 0) return;
            var store = _parent as IStoreScopedEditor;
            var storeId = store?.StoreId ?? 0;
            try
            {
                var json = await ApiHelper.GetAsync("/api/expiry/batches?storeId=" + storeId + "&productId=" + productId, 10000);
                if (ProductId != productId) return;
                var jo = JObject.Parse(json);
                // A missing or non-array "data" value is treated as no batches, which leads to the
                // no-batch placeholder text.
                var arr = jo["data"] as JArray ?? new JArray();
                var opts = new List<ExpiryOptionItem>();
                foreach (var t in arr)
                {
                    var id = ApiHelper.SafeGetInt(t["id"], 0);
                    // Entries without a positive id are skipped so that they can never collide
                    // with the placeholder's id 0.
                    if (id <= 0) continue;
                    var ed = t["expiryDate"]?.ToString() ?? "";
                    if (ed.Length > 10) ed = ed.Substring(0, 10);
                    var qty = ApiHelper.SafeGetDouble(t["quantity"], 0);
                    // The quantity shows at most two decimals with no trailing zeros: 3.5 shows as
                    // "3.5" and 2.00 as "2".
                    opts.Add(new ExpiryOptionItem { Id = id, ExpiryDate = ed, Quantity = qty, Display = ed + " 剩" + qty.ToString("0.##") });
                }

                // 占位项：强制用户先选，避免默认第一条误扣
                var placeholder = new ExpiryOptionItem
                {
                    Id = 0, ExpiryDate = "", Quantity = 0,
                    Display = opts.Count > 0 ? "请选择效期" : "无可用效期"
                };
                var combo = new List<ExpiryOptionItem> { placeholder };
                combo.AddRange(opts);

                ExpiryOptionsCount = opts.Count;

                _isUpdatingExpiry = true;
                try
                {
                    CmbExpiryBatch.ItemsSource = combo;
                    ExpiryOptionItem sel = null;
                    // A saved batch is reselected if it is still listed. For example, saved id 7
                    // among ids 5 and 7 selects 7.
                    if (ExpiryBatchId > 0)
                        sel = combo.FirstOrDefault(o => o.Id == ExpiryBatchId);
                    // A single available batch is chosen automatically. If the saved id is gone
                    // and two or more batches remain, the placeholder is shown and ExpiryBatchId
                    // is left untouched.
                    if (sel == null && opts.Count == 1)
                        sel = opts[0];
                    CmbExpiryBatch.SelectedItem = sel ?? placeholder;
                    if (sel != null)
                    {
                        ExpiryBatchId = sel.Id;
                        ExpiryDate = sel.ExpiryDate;
                    }
                }
                finally
                {
                    _isUpdatingExpiry = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Picking the placeholder sets ExpiryBatchId to 0 and clears the date, so the line carries
        /// no batch.
        /// </summary>
        private void CmbExpiryBatch_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isUpdatingExpiry) return;
            var sel = CmbExpiryBatch.SelectedItem as ExpiryOptionItem;
            if (sel == null) return;
            ExpiryBatchId = sel.Id;
            ExpiryDate = sel.Id > 0 ? sel.ExpiryDate : "";
        }

        // ── 搜索条码 ──

        private void TxtCode_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus gained by a mouse click is left to the mouse-up handler, so the popup opens
            // only once after the button is released.
            if (_isReadOnly) return;
            if (SearchPopup.IsOpen) return;
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            OpenSearchPopup();
        }

        private void TxtCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void TxtCode_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isReadOnly) return;
            // Deferred through the dispatcher so that focus handling from the click has settled.
            // Read-only state, the popup and focus are checked again when the deferred call runs.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_isReadOnly) return;
                if (SearchPopup.IsOpen) return;
                if (!TxtCode.IsFocused) return;
                OpenSearchPopup();
            }));
        }

        /// <summary>
        /// Applies the list template and starts a search for the current text at page 0. The popup
        /// opens at once, before the results arrive.
        /// </summary>
        private void OpenSearchPopup()
        {
            if (_parent == null) return;
            ProductDropdownTemplate.Apply(LstProducts, DocKey, 440);
            string kw = (TxtCode.Text ?? "").Trim();
            _ = SearchProductsAsync(kw);
            SearchPopup.IsOpen = true;
        }

        /// <summary>
        /// Both the search and the host can call this. A page count below 1 is raised to 1, and
        /// clearing _pageLoading here re-enables paging.
        /// </summary>
        public void SetProductPage(List<ProductItem> products, int pageIndex, int pageCount, int total)
        {
            _allProducts = products ?? new List<ProductItem>();
            _productPageIndex = pageIndex;
            _productPageCount = pageCount < 1 ? 1 : pageCount;
            _productTotal = total;
            _pageLoading = false;
            RenderProductPage();
            if (_focusListAfterPage)
            {
                _focusListAfterPage = false;
                FocusProductListItem();
            }
        }

        private void RenderProductPage()
        {
            // Keeps the index in range; for example, index 5 with 3 pages becomes 2, and a
            // negative index becomes 0.
            if (_productPageIndex >= _productPageCount)
                _productPageIndex = _productPageCount - 1;
            if (_productPageIndex < 0)
                _productPageIndex = 0;

            LstProducts.ItemsSource = _allProducts;
            // Selecting the first item means that Enter in the code box picks it straight away.
            if (_allProducts.Count > 0)
                LstProducts.SelectedIndex = 0;
            else
                LstProducts.UnselectAll();

            PagerBar.Update(_productPageIndex, _productPageCount, _productTotal);
            TxtSearchHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ignored while a page is loading, and ignored when the target page is out of range; for
        /// example, delta -1 on page 0 gives -1 and does nothing.
        /// </summary>
        private void ChangeProductPage(int delta, bool focusListAfter = false)
        {
            if (_pageLoading) return;
            int newPage = _productPageIndex + delta;
            if (newPage < 0 || newPage >= _productPageCount) return;
            _pageLoading = true;
            _focusListAfterPage = focusListAfter;
            PagerBar.SetLoading(true);
            _ = SearchProductsAsync((TxtCode.Text ?? "").Trim(), newPage);
        }

        private void FocusProductListItem()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                var listItem = (ListBoxItem)LstProducts.ItemContainerGenerator.ContainerFromIndex(0);
                if (listItem != null)
                    listItem.Focus();
            }));
        }

        /// <summary>
        /// The zero-based page becomes the one-based page parameter, and an empty keyword omits the
        /// keyword parameter. Missing totals default to 1 page and 0 items. A response without
        /// success renders an empty list but keeps the totals it returned. An exception renders an
        /// empty single page.
        /// </summary>
        private async Task SearchProductsAsync(string keyword, int page = 0)
        {
            try
            {
                string url = string.IsNullOrEmpty(keyword)
                    ? $"/api/products?page={page + 1}&" + SearchSettings.QuerySuffix(DocKey)
                    : $"/api/products?keyword={Uri.EscapeDataString(keyword)}&page={page + 1}&" + SearchSettings.QuerySuffix(DocKey);
                string json = await ApiHelper.GetAsync(url, 10000);
                var jo = JObject.Parse(json);
                int totalPages = jo["totalPages"]?.Value<int?>() ?? 1;
                int total = jo["total"]?.Value<int?>() ?? 0;
                var products = new List<ProductItem>();
                if (jo["success"]?.Value<bool>() == true)
                {
                    var arr = jo["data"] as JArray;
                    if (arr != null)
                    {
                        foreach (var t in arr)
                        {
                            products.Add(new ProductItem
                            {
                                Id = ApiHelper.SafeGetInt(t["id"], 0),
                                ProductCode = t["productCode"]?.ToString() ?? "",
                                Barcode = t["barcode"]?.ToString() ?? "",
                                Name = t["name"]?.ToString() ?? "",
                                CategoryName = t["categoryName"]?.ToString() ?? "",
                                Unit = t["unit"]?.ToString() ?? "",
                                UnitName = t["unitName"]?.ToString() ?? "",
                                MnemonicCode = t["mnemonicCode"]?.ToString() ?? "",
                                Spec = t["spec"]?.ToString() ?? "",
                                CostPrice = ApiHelper.SafeGetDecimal(t["costPrice"], 0),
                                ExpiryManage = t.Value<int?>("expiryManage") ?? 0,
                                ShelfLifeDays = t.Value<int?>("shelfLifeDays") ?? 0,
                                ExpiryOutMode = t.Value<int?>("expiryOutMode") ?? 0
                            });
                        }
                    }
                }
                SetProductPage(products, page, totalPages, total);
            }
            catch
            {
                SetProductPage(new List<ProductItem>(), page, 1, 0);
            }
        }

        /// <summary>
        /// Searches again only while the popup is open; each edit restarts the search at page 0.
        /// </summary>
        private void TxtCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingBarcode || _isReadOnly) return;
            if (SearchPopup.IsOpen)
            {
                string kw = (TxtCode.Text ?? "").Trim();
                _ = SearchProductsAsync(kw);
            }
        }

        /// <summary>
        /// Down moves focus into the list, and Enter picks the selected product or else opens the
        /// popup. PageDown and PageUp page the results. Escape closes an open popup, and Tab closes
        /// it but stays unhandled so that focus still moves on.
        /// </summary>
        private void TxtCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_parent == null) return;

            if (e.Key == Key.Down)
            {
                if (SearchPopup.IsOpen && LstProducts.Items.Count > 0)
                {
                    e.Handled = true;
                    LstProducts.SelectedIndex = 0;
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        var listItem = (ListBoxItem)LstProducts.ItemContainerGenerator.ContainerFromIndex(0);
                        if (listItem != null)
                            listItem.Focus();
                    }));
                }
                return;
            }
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                if (SearchPopup.IsOpen && LstProducts.SelectedItem != null)
                {
                    SelectCurrentProduct();
                    return;
                }
                if (!SearchPopup.IsOpen)
                {
                    OpenSearchPopup();
                    return;
                }
                // With the popup open and nothing selected, Enter is still swallowed so that it
                // does nothing.
                return;
            }
            if (e.Key == Key.Next)
            {
                ChangeProductPage(1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Prior)
            {
                ChangeProductPage(-1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                if (SearchPopup.IsOpen)
                {
                    SearchPopup.IsOpen = false;
                    e.Handled = true;
                }
                return;
            }
            if (e.Key == Key.Tab)
            {
                SearchPopup.IsOpen = false;
            }
        }

        private void LstProducts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SelectCurrentProduct();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                SearchPopup.IsOpen = false;
                TxtCode.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Up && LstProducts.SelectedIndex == 0)
            {
                TxtCode.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Next)
            {
                e.Handled = true;
                // Paging from the list passes true so that focus lands on the first item of the
                // new page.
                ChangeProductPage(1, true);
            }
            else if (e.Key == Key.Prior)
            {
                e.Handled = true;
                ChangeProductPage(-1, true);
            }
        }

        private void LstProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentProduct();
        }

        /// <summary>
        /// Turns the highlighted search result into this row's product. The popup closes and the
        /// barcode flag is raised before the unit load is awaited. If no units come back, the flag
        /// is cleared and the row is left unchanged.
        /// </summary>
        private async void SelectCurrentProduct()
        {
            var selectedItem = LstProducts.SelectedItem;
            if (selectedItem is ProductItem item)
            {
                SearchPopup.IsOpen = false;
                _isUpdatingBarcode = true;

                var store = _parent as IStoreScopedEditor;
                var units = await MultiUnitHelper.GetUnitsForPageStoreAsync(item.Id, item.Unit, item.Barcode, (double)item.CostPrice, -1, store?.StoreId ?? 0);
                if (units.Count == 0) { _isUpdatingBarcode = false; return; }

                var defaultUnit = units.FirstOrDefault();
                string input = (TxtCode.Text ?? "").Trim();
                // If the typed text equals a package unit's barcode, that unit becomes the
                // default; for example, scanning a case barcode selects the case unit instead of
                // the first unit.
                var byBarcode = units.FirstOrDefault(u => u.IsPackage && !string.IsNullOrEmpty(u.Barcode) && u.Barcode == input);
                if (byBarcode != null) defaultUnit = byBarcode;

                ProductId = item.Id;
                ExpiryManage = item.ExpiryManage;
                ShelfLifeDays = item.ShelfLifeDays;
                ExpiryOutMode = item.ExpiryOutMode;
                // The batch choice from the previous product is cleared before
                // RefreshExpiryControls, so a batch never carries over to a different product.
                ExpiryBatchId = 0;
                ExpiryDate = "";
                ExpiryOptionsCount = 0;
                RefreshExpiryControls();

                FillUnitCombo(units, defaultUnit);

                if (defaultUnit != null)
                {
                    _unit = defaultUnit.UnitName;
                    ConversionRate = defaultUnit.ConversionRate;
                    IsPackage = defaultUnit.IsPackage;
                    _barcode = defaultUnit.Barcode;
                    // The cost comes from the package price when it is positive, otherwise from
                    // the product's cost when that is positive; otherwise the current cost text is
                    // kept.
                    if (defaultUnit.IsPackage && defaultUnit.Price > 0)
                        TxtCostPrice.Text = defaultUnit.Price.ToString("F2");
                    else if (item.CostPrice > 0)
                        TxtCostPrice.Text = item.CostPrice.ToString("F2");
                }
                else if (item.CostPrice > 0)
                {
                    TxtCostPrice.Text = item.CostPrice.ToString("F2");
                }

                TxtCode.Text = string.IsNullOrEmpty(item.ProductCode) ? ProductId.ToString() : item.ProductCode;
                TxtProductName.Text = item.Name;
                TxtBarcodeDisplay.Text = _barcode;

                _isUpdatingBarcode = false;
                TxtQuantity.Focus();
                TxtQuantity.SelectAll();
                // After focus moves to the quantity box, the host is told that this row is now
                // filled in.
                _parent?.AddNewRowIfNeeded(this);
            }
        }

        private void TxtQuantity_KeyDown(object sender, KeyEventArgs e)
        {
            // The plus/minus helper gets a step of 1.0 for quantity; if it handles the key, Enter
            // processing is skipped.
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 1.0m)) { e.Handled = true; return; }
            if (e.Key == Key.Return)
            {
                _parent?.AddNewRowIfNeeded(this);
                e.Handled = true;
            }
        }

        private void TxtCostPrice_KeyDown(object sender, KeyEventArgs e)
        {
            // Cost uses a step of 0.01, and Enter moves to the remark box instead of adding a row.
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 0.01m)) { e.Handled = true; return; }
            if (e.Key == Key.Return)
            {
                TxtRemark.Focus();
                e.Handled = true;
            }
        }

        private void BtnInsertRow_Click(object sender, RoutedEventArgs e)
        {
            // If no host is found above this row, the click does nothing.
            RowHostHelper.FindHost(this)?.InsertRowAfter(this);
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            RowHostHelper.FindHost(this)?.MoveRow(this, -1);
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            RowHostHelper.FindHost(this)?.MoveRow(this, 1);
        }

        private void Numeric_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RowHostHelper.SelectAllOnMouseDown(sender, e);
        }

        private void TxtQuantity_LostFocus(object sender, RoutedEventArgs e)
        {
            double q;
            // The same rule as SetQuantity: only positive numbers are reformatted when the box
            // loses focus.
            if (double.TryParse((TxtQuantity.Text ?? "").Trim(), out q) && q > 0)
                TxtQuantity.Text = RowHostHelper.FormatQty(q, DocKey);
        }

        private void TxtNumeric_GotFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null) box.SelectAll();
        }

        private void Row_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void Row_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the host during deletion is swallowed, so the click never
                // raises an error.
                _parent?.DeleteRow(this);
            }
            catch (Exception)
            {
            }
        }
    }
}
