/*
 * Binds one delivery line object to a grid row of text boxes and combos, writes the user's edits
 * back into it, and keeps the price, amount and host total in step. The code box also works as a
 * search field: focus, click or Enter opens a paged product popup fed by the products API, and
 * choosing an item loads its units for the outbound store, fills the line and moves focus to
 * quantity. Opening the popup, selecting a product, and loading units or expiry batches are
 * refused or skipped while the store provider yields zero or less. Guard flags mute selection and
 * text handlers while code sets values. Totals, deletion and row moves go to an ancestor
 * DeliveryTransferEditControl or the row host from RowHostHelper, and most methods do nothing
 * until SetLine has bound a line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>配送单行，结构对齐 CheckoutRowControl（商品/大类/多单位/数量/配送价/金额/插行上移下移删除）。</summary>
    public partial class DeliveryRowControl : UserControl
    {
        /// <summary>出库门店查询（由父控件注入）</summary>
        public Func<int> StoreProvider { get; set; }
        /// <summary>
        /// Returns 0 when no provider has been injected, which every store-gated path treats as no
        /// store selected.
        /// </summary>
        public int PriceStoreId => StoreProvider != null ? StoreProvider() : 0;

        /// <summary>
        /// Null until SetLine runs; most methods return early while it is null.
        /// </summary>
        private DeliveryItemLine _line;
        public DeliveryItemLine Line => _line;
        /// <summary>
        /// Passed to the quantity-format, font, dropdown-template and search-suffix helpers, and
        /// read again on Loaded.
        /// </summary>
        public string DocKey { get; set; } = "";
        private List<ProductItem> _allProducts = new List<ProductItem>();
        /// <summary>
        /// The page index is zero-based, and the count starts at 1 so the pager has a valid range
        /// before the first search. The total is only passed to the pager for display.
        /// </summary>
        private int _productPageIndex, _productPageCount = 1, _productTotal;
        /// <summary>
        /// _pageLoading blocks a second page request until SetProductPage clears it.
        /// _focusListAfterPage records that a page change came from the list, so focus returns to
        /// its first item once the page arrives.
        /// </summary>
        private bool _pageLoading, _focusListAfterPage;
        /// <summary>
        /// _isUpdatingBarcode stops TxtCode_TextChanged from searching while SelectCurrentProduct
        /// rewrites the code text. _isUpdatingUnit stops CmbUnit_SelectionChanged while
        /// FillUnitCombo sets items.
        /// </summary>
        private bool _isUpdatingBarcode, _isUpdatingUnit, _readOnly;
        /// <summary>
        /// Holds the units last bound to CmbUnit, and is replaced on every FillUnitCombo call.
        /// </summary>
        private List<UnitSelection> _currentUnits = new List<UnitSelection>();
        /// <summary>单价字段模式：delivery=配送价（可改）；cost=成本价（只读，只随出库门店变化）</summary>
        private string _priceMode = "delivery";
        public string PriceMode
        {
            get => _priceMode;
            // Any value other than "cost" (ignoring case), including null, becomes "delivery".
            // Editability is reapplied at once, so the mode can be set before or after SetLine.
            set { _priceMode = string.Equals(value, "cost", StringComparison.OrdinalIgnoreCase) ? "cost" : "delivery"; ApplyPriceEditable(); }
        }

        public DeliveryRowControl()
        {
            InitializeComponent();
            // The theme and font hook read DocKey when Loaded fires, so a DocKey assigned after
            // construction but before load still takes effect.
            Loaded += (s, e) => { ApplyTheme(MainWindow.CurrentIsDarkMode); DocFontSettings.HookRow(this, DocKey); };
            // A mouse-up opens the popup only after the click has placed the caret; see the
            // handler below.
            TxtCode.PreviewMouseLeftButtonUp += TxtCode_PreviewMouseLeftButtonUp;
            // The pager buttons go through ChangeProductPage, so they share its bounds check and
            // loading guard.
            PagerBar.PrevRequested += (s, e) => ChangeProductPage(-1);
            PagerBar.NextRequested += (s, e) => ChangeProductPage(1);
            // 弹层按下方空间自动决定朝向
            PopupFlip.EnableFlip(ProductPopup);
        }

        public void ApplyTheme(bool isDark) { }

        /// <summary>绑定行数据到控件</summary>
        public void SetLine(DeliveryItemLine line, bool readOnly)
        {
            // The read-only flag is stored before any helper runs, because ApplyPriceEditable and
            // FillUnitCombo both read it.
            _line = line;
            _readOnly = readOnly;
            TxtLineNo.Text = "";
            // Shows ProductCode and falls back to the numeric ProductId when the code is empty. A
            // blank line (ProductId 0) shows nothing.
            TxtCode.Text = line.ProductId > 0 ? (string.IsNullOrEmpty(line.ProductCode) ? line.ProductId.ToString() : line.ProductCode) : "";
            TxtProductName.Text = line.ProductName;
            TxtBarcodeDisplay.Text = line.Barcode;
            TxtCategory.Text = line.CategoryName;
            // A zero quantity shows as an empty box rather than "0".
            TxtQuantity.Text = line.Quantity > 0 ? RowHostHelper.FormatQty(line.Quantity, DocKey) : "";
            // Also fills the price box, so the price text is set here too.
            UpdateAmountDisplay();
            TxtRemarkRow.Text = line.Remark ?? "";
            TxtSourceNo.Text = line.SourceNo ?? "";

            // Read-only locks these three boxes and hides the row buttons. The price box and unit
            // combo are gated separately by ApplyPriceEditable and FillUnitCombo.
            TxtCode.IsReadOnly = readOnly;
            TxtQuantity.IsReadOnly = readOnly;
            TxtRemarkRow.IsReadOnly = readOnly;
            BtnDeleteRow.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
            BtnInsertRow.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
            BtnMoveUp.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
            BtnMoveDown.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;

            // 成本价模式下单价框只读（出库门店改变时直接改值，由上层调用RefreshPrice）
            ApplyPriceEditable();

            // 批次选择：仅先进先出模式才可选批次；其它模式显示提示
            CmbExpiryBatch.IsEnabled = !readOnly;
            // Can start a background batch fetch when the line is expiry-managed with out-mode 1.
            RefreshExpiryControls();

            if (line.ProductId > 0)
            {
                // Fire-and-forget. Errors are swallowed inside, and a stale result is dropped
                // there.
                _ = LoadUnitsForExistingAsync(line.ProductId, line.Unit, line.Barcode);
            }
        }

        /// <summary>根据当前价格模式与可编辑条件刷新单价框</summary>
        private void ApplyPriceEditable()
        {
            bool isCostMode = _priceMode == "cost";
            // Editable only when the row is not read-only, the mode is delivery and a product is
            // chosen. A blank row in delivery mode stays locked until SelectCurrentProduct calls
            // this again.
            bool editable = !_readOnly && !isCostMode && _line != null && _line.ProductId > 0;
            TxtPriceInput.IsReadOnly = !editable;
            TxtPriceInput.ToolTip = isCostMode ? "成本价取出库门店成本明细的上一行成本单价，开单时不可修改"
                : (_readOnly ? null : "可直接修改配送价");
            // A resource reference, not a fixed brush, so the colour follows later changes to the
            // TextSecondary and TextPrimary resources.
            TxtPriceInput.SetResourceReference(Control.ForegroundProperty,
                isCostMode ? "TextSecondary" : "TextPrimary");
        }

        /// <summary>加载行的多单位列表</summary>
        private async Task LoadUnitsForExistingAsync(int productId, string savedUnit, string barcode)
        {
            if (PriceStoreId <= 0) return; // 未选出库门店不加载（商品无门店则多单位为空）
            try
            {
                var units = await MultiUnitHelper.GetUnitsForProductAsync(productId, savedUnit, barcode, 0, -1, PriceStoreId, false);
                // The row can be rebound or its product replaced during the await. The result is
                // then for another product and is dropped.
                if (_line == null || _line.ProductId != productId) return;
                // Prefers the unit saved on the line by name and falls back to the first unit. For
                // an empty list sel is null, and FillUnitCombo disables the combo.
                var sel = units.FirstOrDefault(u => u.UnitName == savedUnit) ?? units.FirstOrDefault();
                FillUnitCombo(units, sel);
            }
            catch { }
        }

        /// <summary>出库门店变化后重拉本行多单位（由上层迭代调用）</summary>
        public Task ReloadUnitsAsync()
        {
            // A blank row has no units to reload. It returns a completed task so a caller looping
            // over rows can await every row the same way.
            if (_line == null || _line.ProductId <= 0) return Task.CompletedTask;
            return LoadUnitsForExistingAsync(_line.ProductId, _line.Unit, _line.Barcode);
        }

        /// <summary>从控件同步数据回行</summary>
        public void SyncToLine()
        {
            if (_line == null) return;
            // Committing the price first also refreshes the amount and the host total. Quantity is
            // then read without another amount refresh.
            CommitPrice();
            // Unparsable or negative text leaves the previous quantity in place.
            if (decimal.TryParse(TxtQuantity.Text, out var qty) && qty >= 0) _line.Quantity = qty;
            _line.Remark = TxtRemarkRow.Text ?? "";
        }

        /// <summary>提交单价框输入（配送价可编辑；成本价模式保留当前价）</summary>
        private void CommitPrice()
        {
            if (_line == null) return;
            // Cost mode ignores typed text. Otherwise unparsable or negative input keeps the old
            // price, and UpdateAmountDisplay rewrites the box from the stored price. For example,
            // typing "abc" over 12.50 shows "12.50" again.
            if (_priceMode != "cost" && decimal.TryParse((TxtPriceInput.Text ?? "").Trim(), out var p) && p >= 0) _line.Price = p;
            UpdateAmountDisplay();
            // When the row sits in a window instead of the edit control, no ancestor is found and
            // the total is not updated here.
            FindAncestor<DeliveryTransferEditControl>()?.UpdateTotal();
        }

        /// <summary>设置条码/大类/单位/单价/金额列显隐</summary>
        public void SetDisplayColumns(bool showBarcode, bool showCategory, bool showUnit, bool showPrice, bool showAmount)
        {
            // Each optional column is hidden by setting its grid width to 0 and collapsing its
            // border, and is shown again at a fixed pixel width.
            ColBarcode.Width = new GridLength(showBarcode ? 110 : 0);
            BdrBarcode.Visibility = showBarcode ? Visibility.Visible : Visibility.Collapsed;
            ColCategory.Width = new GridLength(showCategory ? 80 : 0);
            BdrCategory.Visibility = showCategory ? Visibility.Visible : Visibility.Collapsed;
            ColUnit.Width = new GridLength(showUnit ? 70 : 0);
            BdrUnit.Visibility = showUnit ? Visibility.Visible : Visibility.Collapsed;
            ColPrice.Width = new GridLength(showPrice ? 72 : 0);
            BdrPrice.Visibility = showPrice ? Visibility.Visible : Visibility.Collapsed;
            ColAmount.Width = new GridLength(showAmount ? 84 : 0);
            BdrAmount.Visibility = showAmount ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>设置备注列显隐</summary>
        public void SetRemarkColumnVisible(bool visible)
        {
            ColRemark.Width = visible ? new GridLength(110) : new GridLength(0);
            BdrRemark.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        #region 效期批次

        /// <summary>
        /// Set while code fills or selects the batch combo so CmbExpiryBatch_SelectionChanged does
        /// not write into the line.
        /// </summary>
        private bool _isUpdatingExpiry;

        /// <summary>按当前行数据刷新效期区显示（批次下拉或策略文字）</summary>
        private void RefreshExpiryControls()
        {
            // Both expiry widgets start collapsed on each call, so a later mode change cannot
            // leave the batch combo and the text showing together.
            if (_line == null) return;
            _isUpdatingExpiry = true;
            try
            {
                // 先全部隐藏；已选商品时先进先出显示批次下拉、另两种策略显示纯文本
                CmbExpiryBatch.Visibility = Visibility.Collapsed;
                TxtExpiryModeText.Visibility = Visibility.Collapsed;
                TxtExpiryModeText.Text = "";

                // Only lines with ExpiryManage 1 and a chosen product get any expiry UI. Out-mode
                // values other than 1, 2 or 3 leave both widgets hidden.
                if (_line.ExpiryManage == 1 && _line.ProductId > 0)
                {
                    if (_line.ExpiryOutMode == 1)
                    {
                        CmbExpiryBatch.Visibility = Visibility.Visible;
                    }
                    else if (_line.ExpiryOutMode == 2)
                    {
                        TxtExpiryModeText.Text = "自动最老";
                        TxtExpiryModeText.Visibility = Visibility.Visible;
                    }
                    else if (_line.ExpiryOutMode == 3)
                    {
                        TxtExpiryModeText.Text = "不扣减";
                        TxtExpiryModeText.Visibility = Visibility.Visible;
                    }
                }
            }
            finally { _isUpdatingExpiry = false; }

            // 后台刷新可选批次
            if (_line.ExpiryManage == 1 && _line.ExpiryOutMode == 1 && _line.ProductId > 0)
                _ = LoadExpiryBatchesAsync();
        }

        /// <summary>选中商品后设置效期相关字段</summary>
        public void SetExpiryInfo(int manage, int shelfLifeDays, int outMode, int batchId, string expiryDate)
        {
            if (_line == null) return;
            // Unlike ApplyExpirySettings, this writes even when nothing changed, and it also sets
            // the batch id and date.
            _line.ExpiryManage = manage;
            _line.ShelfLifeDays = shelfLifeDays;
            _line.ExpiryOutMode = outMode;
            _line.ExpiryBatchId = batchId;
            // Keeps at most the first 10 characters of the date, so a 19-character timestamp keeps
            // only its leading 10. Null becomes "".
            _line.ExpiryDate = (expiryDate ?? "").Length > 10 ? expiryDate.Substring(0, 10) : (expiryDate ?? "");
            RefreshExpiryControls();
        }

        /// <summary>商品选择后调用：根据 _line 当前字段刷新效期控件可见性（由外层赋值完全字段后调用）</summary>
        public void RefreshExpiryFromLine()
        {
            // Lets the outer edit control redraw the expiry area after it has written the line's
            // fields itself.
            RefreshExpiryControls();
        }

        /// <summary>商品选择时补齐效期经营字段（覆盖相同直接跳过，避免重复刷新）</summary>
        public void ApplyExpirySettings(int manage, int shelfLifeDays, int outMode)
        {
            if (_line == null) return;
            // Identical settings return early. This keeps the current batch choice and avoids
            // another batch fetch.
            if (_line.ExpiryManage == manage && _line.ShelfLifeDays == shelfLifeDays && _line.ExpiryOutMode == outMode) return;
            _line.ExpiryManage = manage;
            _line.ShelfLifeDays = shelfLifeDays;
            _line.ExpiryOutMode = outMode;
            // Only a managed line with out-mode 1 keeps a batch. Any other combination clears the
            // batch id and date, because no batch combo is shown for it.
            if (manage != 1 || outMode != 1)
            {
                _line.ExpiryBatchId = 0;
                _line.ExpiryDate = "";
            }
            RefreshExpiryControls();
        }

        /// <summary>
        /// Fetches batches for the current store and product, puts a placeholder in front of them,
        /// and picks the initial selection. Every UI write happens after the await, on the calling
        /// context.
        /// </summary>
        private async Task LoadExpiryBatchesAsync()
        {
            if (_line == null || _line.ProductId <= 0) return;
            int productId = _line.ProductId;
            // The store is read before the await so the request and the check after it use one
            // value.
            int storeId = PriceStoreId;
            // 未选出库门店时批次接口返回空，选项只剩"请选择效期"会误导；直接待机
            if (storeId <= 0) return;
            // The line object is captured, so a rebound row can be detected after the await by
            // reference, not only by product id.
            var row = _line;
            try
            {
                string json = await ApiHelper.GetAsync($"/api/expiry/batches?storeId={storeId}&productId={productId}", 10000);
                // 响应前行可能已被回收/换货，校验仍指向本行才回灌，防串批
                if (!ReferenceEquals(_line, row) || row.ProductId != productId) return;
                var resp = Newtonsoft.Json.Linq.JObject.Parse(json);
                // Missing or non-array data counts as no batches, so only the "无可用效期" placeholder
                // is listed.
                var dataArr = (resp["data"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray();

                var options = new List<ExpiryOptionItem>();
                foreach (var it in dataArr)
                {
                    int bid = ApiHelper.SafeGetInt(it["id"], 0);
                    // Entries without a positive id are skipped, which keeps Id 0 for the
                    // placeholder alone.
                    if (bid <= 0) continue;
                    string exp = (it["expiryDate"])?.ToString() ?? "";
                    if (exp.Length > 10) exp = exp.Substring(0, 10);
                    // The "0.##" format drops trailing zeros in the label: 12.50 shows as "12.5"
                    // and 3 shows as "3".
                    double qty = ApiHelper.SafeGetDouble(it["quantity"], 0);
                    options.Add(new ExpiryOptionItem
                    {
                        Id = bid,
                        ExpiryDate = exp,
                        Quantity = qty,
                        Display = $"{exp} 剩{qty:0.##}"
                    });
                }
                // The placeholder always comes first with Id 0. Its text depends on whether any
                // real batch was returned.
                var emptyOpt = new ExpiryOptionItem { Id = 0, ExpiryDate = "", Quantity = 0, Display = options.Count > 0 ? "请选择效期" : "无可用效期" };
                var mergedList = new List<ExpiryOptionItem> { emptyOpt };
                mergedList.AddRange(options);

                // 写入下拉（串行 = UI 线程，与 UnitCombo 取值同一线程）
                row.ExpiryOptionsCount = options.Count;  // 实际批次数，不含"请选择效期"项
                _isUpdatingExpiry = true;
                try
                {
                    CmbExpiryBatch.ItemsSource = mergedList;
                    // 规则：已有保存批次 -> 选中；无则唯一一条自动选中；否则默认"请选择效期"
                    ExpiryOptionItem selected = null;
                    // Saved id 7 present in the list: that batch is selected. Saved id absent or
                    // 0, with exactly one batch: that batch is selected. Otherwise the placeholder
                    // is shown and the line's batch fields are not written.
                    if (row.ExpiryBatchId > 0)
                        selected = mergedList.FirstOrDefault(o => o.Id == row.ExpiryBatchId);
                    if (selected == null && options.Count == 1)
                        selected = options[0];
                    CmbExpiryBatch.SelectedItem = selected ?? emptyOpt;
                    if (selected != null)
                    {
                        // Never the placeholder here, because a match needs a positive id or comes
                        // from the real options.
                        row.ExpiryBatchId = selected.Id;
                        row.ExpiryDate = selected.ExpiryDate;
                    }
                }
                finally { _isUpdatingExpiry = false; }
            }
            catch { }
        }

        /// <summary>批次下拉选择切换：写入批次/效期</summary>
        private void CmbExpiryBatch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by code, and any change before a line is bound.
            if (_isUpdatingExpiry || _line == null) return;
            var opt = CmbExpiryBatch.SelectedItem as ExpiryOptionItem;
            if (opt == null) return;
            _line.ExpiryBatchId = opt.Id;
            // Choosing the placeholder sets the id to 0 and clears the date.
            _line.ExpiryDate = opt.Id > 0 ? opt.ExpiryDate : "";
        }

        #endregion

        #region 多单位

        private void FillUnitCombo(List<UnitSelection> units, UnitSelection toSelect)
        {
            // With the flag set, setting ItemsSource and SelectedItem does not run
            // ApplyUnitSelection. The line keeps its own unit fields, and callers write them when
            // needed.
            _isUpdatingUnit = true;
            _currentUnits = units ?? new List<UnitSelection>();
            CmbUnit.ItemsSource = _currentUnits;
            // An empty list or a read-only row leaves the combo disabled.
            CmbUnit.IsEnabled = !_readOnly && _currentUnits.Count > 0;
            CmbUnit.SelectedItem = toSelect ?? _currentUnits.FirstOrDefault();
            _isUpdatingUnit = false;
        }

        /// <summary>单位下拉选择变化：更新单位/换算率/是否整件/条码</summary>
        private void CmbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUnit || _line == null) return;
            if (CmbUnit.SelectedItem is UnitSelection u) ApplyUnitSelection(u);
        }

        private void ApplyUnitSelection(UnitSelection u)
        {
            // Switching units rewrites the unit, conversion rate, package flag and barcode. Price
            // and quantity are left as they are.
            _line.Unit = u.UnitName;
            _line.ConversionRate = (decimal)u.ConversionRate;
            _line.IsPackage = u.IsPackage;
            _line.Barcode = u.Barcode;
            TxtBarcodeDisplay.Text = _line.Barcode;
        }

        #endregion

        #region 商品搜索

        private void TxtCode_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_line == null || _readOnly) return;
            if (ProductPopup.IsOpen) return;
            // A held left button means the focus came from a click. The mouse-up handler opens the
            // popup, so the caret placed by the click is not disturbed.
            if (System.Windows.Input.Mouse.LeftButton == MouseButtonState.Pressed) return;
            OpenProductPopup();
        }

        private void TxtCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 鼠标左键按下时不做任何操作，完全保留TextBox默认的鼠标定位功能
        }

        private void TxtCode_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_line == null || _readOnly) return;
            // Deferred through the dispatcher so it runs after the TextBox has handled the click.
            // The conditions are checked again because they may change before it runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_line == null || _readOnly) return;
                if (ProductPopup.IsOpen) return;
                // Opens only if the click really left focus in the code box.
                if (!TxtCode.IsFocused) return;
                OpenProductPopup();
            }));
        }

        private void TxtCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing searches only while the popup is open. Each change starts a new search on
            // page 0.
            if (_line == null || _isUpdatingBarcode || _readOnly) return;
            if (ProductPopup.IsOpen)
            {
                string keyword = (TxtCode.Text ?? "").Trim();
                _ = SearchProductsAsync(keyword);
            }
        }

        private void TxtCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_line == null) return;

            // Down moves from the box into the list. It selects the first item now and focuses its
            // container later, once the dispatcher has let the list generate it.
            if (e.Key == Key.Down)
            {
                if (ProductPopup.IsOpen && LstProducts.Items.Count > 0)
                {
                    e.Handled = true;
                    LstProducts.SelectedIndex = 0;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var item = (ListBoxItem)LstProducts.ItemContainerGenerator.ContainerFromIndex(0);
                        item?.Focus();
                    }));
                }
            }
            else if (e.Key == Key.Return)
            {
                // Enter is always handled. It picks the highlighted product when the popup is open
                // with a selection, and opens the popup when it is closed.
                e.Handled = true;
                if (ProductPopup.IsOpen && LstProducts.SelectedItem != null)
                {
                    SelectCurrentProduct();
                }
                else if (!ProductPopup.IsOpen)
                {
                    OpenProductPopup();
                }
            }
            else if (e.Key == Key.Next)
            {
                ChangeProductPage(1);
                e.Handled = true;
            }
            else if (e.Key == Key.Prior)
            {
                ChangeProductPage(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (ProductPopup.IsOpen) { ProductPopup.IsOpen = false; e.Handled = true; }
            }
            else if (e.Key == Key.Tab)
            {
                // Tab closes the popup but is not marked handled, so focus still moves on
                // normally.
                ProductPopup.IsOpen = false;
            }
        }

        private void LstProducts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Inside the list, Up on the first item returns to the code box. PageDown and PageUp
            // change page and ask for focus to come back to the list.
            if (e.Key == Key.Return) { SelectCurrentProduct(); e.Handled = true; }
            else if (e.Key == Key.Escape) { ProductPopup.IsOpen = false; TxtCode.Focus(); e.Handled = true; }
            else if (e.Key == Key.Up && LstProducts.SelectedIndex == 0) { TxtCode.Focus(); e.Handled = true; }
            else if (e.Key == Key.Next) { e.Handled = true; ChangeProductPage(1, true); }
            else if (e.Key == Key.Prior) { e.Handled = true; ChangeProductPage(-1, true); }
        }

        private void LstProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SelectCurrentProduct();

        private void OpenProductPopup()
        {
            if (_line == null || _readOnly) return;
            // Without a store the popup does not open and a message is shown instead.
            if (PriceStoreId <= 0) { MessageBox.Show("请先选择出库门店，再选商品", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }
            ProductDropdownTemplate.Apply(LstProducts, DocKey, 440);
            string keyword = (TxtCode.Text ?? "").Trim();
            _ = SearchProductsAsync(keyword);
            // The popup opens at once, and the results fill in when the search started above
            // completes.
            ProductPopup.IsOpen = true;
        }

        /// <summary>
        /// Receives each search result, whether it succeeded or failed. It clamps the page count to
        /// at least 1 and clears the loading flag so the next page request can go ahead.
        /// </summary>
        public void SetProductPage(List<ProductItem> products, int pageIndex, int pageCount, int total)
        {
            _allProducts = products ?? new List<ProductItem>();
            _productPageIndex = pageIndex;
            _productPageCount = pageCount < 1 ? 1 : pageCount;
            _productTotal = total;
            _pageLoading = false;
            RenderProductPage();
            if (_focusListAfterPage) { _focusListAfterPage = false; FocusProductListItem(); }
        }

        private void RenderProductPage()
        {
            // Clamps the index into 0 to count-1. For example, index 3 with a count of 2 becomes
            // 1.
            if (_productPageIndex >= _productPageCount) _productPageIndex = _productPageCount - 1;
            if (_productPageIndex < 0) _productPageIndex = 0;
            LstProducts.ItemsSource = _allProducts;
            // Pre-selects the first item so Enter or a double-click can pick it at once.
            if (_allProducts.Count > 0) LstProducts.SelectedIndex = 0; else LstProducts.UnselectAll();
            PagerBar.Update(_productPageIndex, _productPageCount, _productTotal);
            TxtSearchHint.Visibility = _allProducts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Out-of-range steps are dropped. At index 0 of 3 pages, delta -1 gives -1 and nothing
        /// happens; at index 1, delta +1 loads index 2.
        /// </summary>
        private void ChangeProductPage(int delta, bool focusListAfter = false)
        {
            if (_pageLoading) return;
            int newPage = _productPageIndex + delta;
            if (newPage < 0 || newPage >= _productPageCount) return;
            _pageLoading = true;
            _focusListAfterPage = focusListAfter;
            PagerBar.SetLoading(true);
            // The page is passed zero-based, and the search adds 1 for the URL.
            _ = SearchProductsAsync((TxtCode.Text ?? "").Trim(), newPage);
        }

        private void FocusProductListItem()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var item = (ListBoxItem)LstProducts.ItemContainerGenerator.ContainerFromIndex(0);
                item?.Focus();
            }));
        }

        /// <summary>
        /// Builds the query from keyword, store, cost flag, one-based page and the DocKey suffix.
        /// Keyword "ab", store 5, delivery mode and page 0 give
        /// "/api/products?keyword=ab&amp;storeId=5&amp;page=1&amp;" plus the suffix.
        /// </summary>
        private async Task SearchProductsAsync(string keyword, int page = 0)
        {
            try
            {
                // 出库门店查询：有则传 storeId；成本价模式再传 priceMode=cost
                string storeQ = PriceStoreId > 0 ? "storeId=" + PriceStoreId + "&" : "";
                string costQ = _priceMode == "cost" ? "priceMode=cost&" : "";
                string url = string.IsNullOrEmpty(keyword)
                    ? "/api/products?" + storeQ + costQ + "page=" + (page + 1) + "&" + SearchSettings.QuerySuffix(DocKey)
                    : "/api/products?keyword=" + System.Uri.EscapeDataString(keyword) + "&" + storeQ + costQ + "page=" + (page + 1) + "&" + SearchSettings.QuerySuffix(DocKey);
                var resp = Newtonsoft.Json.Linq.JObject.Parse(await ApiHelper.GetAsync(url, 10000));
                // Missing paging fields default to 1 page and 0 items.
                int totalPages = resp["totalPages"]?.Value<int?>() ?? 1;
                int total = resp["total"]?.Value<int?>() ?? 0;
                var products = new List<ProductItem>();
                // A response without success true still updates the pager, with an empty list.
                if (resp["success"]?.Value<bool>() == true)
                {
                    var arr = resp["data"] as Newtonsoft.Json.Linq.JArray;
                    // Missing text fields become "", and missing numbers become 0. The delivery
                    // price is read as a double and cast to decimal.
                    if (arr != null) foreach (var p in arr)
                            products.Add(new ProductItem
                            {
                                Id = ApiHelper.SafeGetInt(p["id"], 0),
                                ProductCode = (p["productCode"])?.ToString() ?? "",
                                Barcode = (p["barcode"])?.ToString() ?? "",
                                Name = (p["name"])?.ToString() ?? "",
                                CategoryName = (p["categoryName"])?.ToString() ?? "",
                                Unit = (p["unit"])?.ToString() ?? "",
                                UnitName = (p["unitName"])?.ToString() ?? "",
                                MnemonicCode = (p["mnemonicCode"])?.ToString() ?? "",
                                Spec = (p["spec"])?.ToString() ?? "",
                                DeliveryPrice = (decimal)(p["deliveryPrice"]?.Value<double>() ?? 0),
                                ExpiryManage = p.Value<int?>("expiryManage") ?? 0,
                                ShelfLifeDays = p.Value<int?>("shelfLifeDays") ?? 0,
                                ExpiryOutMode = p.Value<int?>("expiryOutMode") ?? 0
                            });
                }
                // Runs for every parsed response, which clears _pageLoading. A thrown error
                // reaches the same call with an empty page.
                SetProductPage(products, page, totalPages, total);
            }
            catch { SetProductPage(new List<ProductItem>(), page, 1, 0); }
        }

        /// <summary>
        /// Async void because it runs from key and mouse events. It closes the popup, loads units
        /// for the store, writes the product into the line, then updates the host and moves focus
        /// to quantity.
        /// </summary>
        private async void SelectCurrentProduct()
        {
            var item = LstProducts.SelectedItem as ProductItem;
            if (item == null) return;
            ProductPopup.IsOpen = false;
            // Set before the await so code changes to TxtCode do not start searches. Each shown
            // return path clears it again.
            _isUpdatingBarcode = true;

            // 未选出库门店时禁止建明细（成本/效期均按门店取），直接拦截
            if (PriceStoreId <= 0)
            {
                MessageBox.Show("请先选择出库门店，再选商品", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                _isUpdatingBarcode = false;
                return;
            }

            // An empty unit list abandons the selection, leaving the line unchanged and the popup
            // closed.
            var units = await MultiUnitHelper.GetUnitsForPageStoreAsync(item.Id, item.Unit, item.Barcode, 0, -1, PriceStoreId);
            if (units.Count == 0) { _isUpdatingBarcode = false; return; }

            // 默认选第一个单位
            var selected = units.FirstOrDefault();

            // 输入栏输入的条码与"整件"条码一致则默认选择整件
            string input = (TxtCode.Text ?? "").Trim();
            // When the typed or scanned text equals a package unit's barcode, that unit is
            // preferred; otherwise the first unit is used.
            var byIn = units.FirstOrDefault(u => u.IsPackage && !string.IsNullOrEmpty(u.Barcode) && u.Barcode == input);
            if (byIn != null) selected = byIn;

            _line.ProductId = item.Id;
            _line.ProductCode = item.ProductCode;
            _line.ProductName = item.Name;
            _line.CategoryName = item.CategoryName;
            _line.Spec = item.Spec;
            // The price comes from the search result's deliveryPrice field in both modes.
            _line.Price = item.DeliveryPrice;
            _line.ExpiryManage = item.ExpiryManage;
            _line.ShelfLifeDays = item.ShelfLifeDays;
            _line.ExpiryOutMode = item.ExpiryOutMode;
            // 切换商品时清空批次，先进先出批次由 RefreshExpiryControls 异步回填
            _line.ExpiryBatchId = 0;
            _line.ExpiryDate = "";
            // Stays 0 until the batch load sets the real count.
            _line.ExpiryOptionsCount = 0;

            // Runs after the expiry fields are set, because it reads them to decide the display
            // and start the batch fetch.
            RefreshExpiryControls();
            // Called again now that ProductId is positive, so a delivery-mode price box becomes
            // editable.
            ApplyPriceEditable();

            // FillUnitCombo mutes ApplyUnitSelection, so the chosen unit's fields are written into
            // the line explicitly here.
            FillUnitCombo(units, selected);
            if (selected != null)
            {
                _line.Unit = selected.UnitName;
                _line.ConversionRate = (decimal)selected.ConversionRate;
                _line.IsPackage = selected.IsPackage;
                _line.Barcode = selected.Barcode;
            }
            // A new line starts at quantity 1, and an existing positive quantity is kept.
            if (_line.Quantity <= 0) _line.Quantity = 1;

            TxtCode.Text = string.IsNullOrEmpty(_line.ProductCode) ? _line.ProductId.ToString() : _line.ProductCode;
            TxtProductName.Text = _line.ProductName;
            TxtBarcodeDisplay.Text = _line.Barcode;
            TxtCategory.Text = _line.CategoryName;
            TxtQuantity.Text = RowHostHelper.FormatQtyValue(_line.Quantity, DocKey);
            UpdateAmountDisplay();
            FindAncestor<DeliveryTransferEditControl>()?.UpdateTotal();
            // The host is told about the filled line after its total has been updated.
            FindAncestor<DeliveryTransferEditControl>()?.OnLineFilled(_line);
            _isUpdatingBarcode = false;
            // Focus moves to quantity through the dispatcher, after the popup has closed and the
            // current input has been processed.
            Dispatcher.BeginInvoke(new Action(() => FocusQuantity()));
        }

        #endregion

        #region 焦点与回车

        public void FocusBarcode() => TxtCode.Focus();

        public void FocusQuantity()
        {
            TxtQuantity.Focus();
            TxtQuantity.SelectAll();
        }

        private void TxtQuantity_GotFocus(object sender, RoutedEventArgs e) => TxtQuantity.SelectAll();

        private void TxtQuantity_KeyDown(object sender, KeyEventArgs e)
        {
            // The plus and minus keys step the quantity by 1 through the helper and commit the
            // result at once.
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, decimal.One))
            { e.Handled = true; CommitQuantity(); return; }
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CommitQuantity();
                // Enter commits, then passes this line to the host, which decides where focus goes
                // next.
                FindAncestor<DeliveryTransferEditControl>()?.OnEnterFromQuantity(_line);
            }
        }

        private void TxtQuantity_LostFocus(object sender, RoutedEventArgs e) => CommitQuantity();

        private void CommitQuantity()
        {
            if (_line == null) return;
            // Bad or negative text keeps the old quantity, and the box is then reformatted from
            // the line. Entering "abc" over 3 shows 3 again, and 0 shows an empty box.
            if (decimal.TryParse(TxtQuantity.Text, out var qty) && qty >= 0) _line.Quantity = qty;
            TxtQuantity.Text = _line.Quantity > 0 ? RowHostHelper.FormatQty(_line.Quantity, DocKey) : "";
            UpdateAmountDisplay();
            FindAncestor<DeliveryTransferEditControl>()?.UpdateTotal();
        }

        private void UpdateAmountDisplay()
        {
            if (_line == null) return;
            // The price box stays empty until a product is chosen and otherwise always shows two
            // decimals.
            TxtPriceInput.Text = _line.ProductId > 0 ? _line.Price.ToString("F2") : "";
            // The amount is quantity times price, so 3 × 12.50 shows "37.50". A zero amount shows
            // as empty.
            var amount = _line.Quantity * _line.Price;
            TxtAmountDisplay.Text = amount > 0 ? amount.ToString("F2") : "";
        }

        /// <summary>出库门店变化后刷新单价显示（成本价模式）</summary>
        public void RefreshPrice(decimal price)
        {
            if (_line == null) return;
            // Sets the price even in delivery mode and does not ask the host to update its total.
            _line.Price = price;
            UpdateAmountDisplay();
        }

        private void TxtPriceInput_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selects all only when editable, so a read-only cost price is not highlighted.
            if (!TxtPriceInput.IsReadOnly) TxtPriceInput.SelectAll();
        }

        private void TxtPriceInput_LostFocus(object sender, RoutedEventArgs e) => CommitPrice();

        private void TxtPriceInput_KeyDown(object sender, KeyEventArgs e)
        {
            // The step is 0.01: value 1 with a decimal scale of 2.
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, new decimal(1, 0, 0, false, 2)))
            { e.Handled = true; CommitPrice(); return; }
            if (e.Key != Key.Return) return;
            e.Handled = true;
            CommitPrice();
            // Enter in the price box takes the same host path as Enter in the quantity box.
            FindAncestor<DeliveryTransferEditControl>()?.OnEnterFromQuantity(_line);
        }

        /// <summary>沿可视树向上查找指定类型的祖先控件（含自身）</summary>
        private T FindAncestor<T>() where T : DependencyObject
        {
            // Starts with the control itself and returns null after passing the root without a
            // match.
            var cur = this as DependencyObject;
            while (cur != null)
            {
                if (cur is T t) return t;
                cur = VisualTreeHelper.GetParent(cur);
            }
            return null;
        }

        #endregion

        #region 按钮

        /// <summary>
        /// Insert and move go to the row host found by RowHostHelper. Nothing happens if no host is
        /// found.
        /// </summary>
        private void BtnInsertRow_Click(object sender, RoutedEventArgs e) => RowHostHelper.FindHost(this)?.InsertRowAfter(this);
        private void BtnMoveUp_Click(object sender, RoutedEventArgs e) => RowHostHelper.FindHost(this)?.MoveRow(this, -1);
        private void BtnMoveDown_Click(object sender, RoutedEventArgs e) => RowHostHelper.FindHost(this)?.MoveRow(this, 1);
        private void Numeric_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => RowHostHelper.SelectAllOnMouseDown(sender, e);

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            // Delete prefers the ancestor edit control and falls back to the owning window. If
            // neither exists, nothing happens.
            var host = FindAncestor<DeliveryTransferEditControl>();
            if (host != null) { host.DeleteLine(_line); return; }
            if (Window.GetWindow(this) is DeliveryTransferEditWindow w) w.DeleteLine(_line);
        }

        #endregion

        /// <summary>效期批次下拉项（内嵌类）</summary>
        private sealed class ExpiryOptionItem
        {
            /// <summary>
            /// Id 0 marks the placeholder entry, and real batches always have a positive id.
            /// </summary>
            public int Id { get; set; }
            public string ExpiryDate { get; set; } = "";
            public double Quantity { get; set; }
            public string Display { get; set; } = "";
            /// <summary>
            /// Any item text produced through ToString shows the label built from the date and
            /// remaining quantity.
            /// </summary>
            public override string ToString() => Display;
        }
    }
}
