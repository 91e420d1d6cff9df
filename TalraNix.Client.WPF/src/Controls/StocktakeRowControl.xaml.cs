/*
 * Edits one row of a stocktake document in WPF. The user types or scans into the code box, and a
 * popup lists paged product search results from /api/products; picking one loads that product's
 * units and store system quantity before the row is filled. Request counters, together with the
 * parent's store id and revision snapshots, cause late async replies to be dropped. The
 * _isUpdatingBarcode and _isUpdatingUnit flags stop the TextChanged and SelectionChanged handlers
 * from reacting while code writes those controls. The difference is actual minus system quantity,
 * recomputed when either is set, stepped with +/- or left.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using MessageBox = System.Windows.MessageBox;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// StocktakeRowControl - 盘点单行控件
    /// 流程：扫描/输入条码 → 选择商品 → 读取系统数量 → ENTER 补空行
    /// </summary>
    public partial class StocktakeRowControl : UserControl
    {
        /// <summary>
        /// Owning editor; supplies StoreId, StoreRevision, ViewRevision, CanEdit, IsActive and the
        /// row add, delete and operation-lock calls used below.
        /// </summary>
        private StocktakeEditControl _parent;
        /// <summary>
        /// Holds only the page last returned by the server, not the full product set; replaced on
        /// every SetProductPage.
        /// </summary>
        private List<ProductItem> _allProducts = new List<ProductItem>();
        /// <summary>
        /// Zero-based page index; SearchProductsAsync sends it to the server as index + 1.
        /// </summary>
        private int _productPageIndex;
        private int _productPageCount = 1, _productTotal;
        /// <summary>
        /// _pageLoading blocks paging and selection while a search is in flight;
        /// _focusListAfterPage moves focus into the list once the next page arrives.
        /// </summary>
        private bool _pageLoading, _focusListAfterPage, _isUpdatingBarcode, _isUpdatingUnit, _isReadOnly;
        /// <summary>
        /// Incremented by every search start and invalidation, so a reply whose id no longer
        /// matches is discarded.
        /// </summary>
        private int _searchRequestId;
        /// <summary>
        /// Incremented by SetProductInfo and SelectCurrentProduct, so any unit load started earlier
        /// for this row is ignored when it completes.
        /// </summary>
        private int _unitsRequestId;
        private List<UnitSelection> _currentUnits = new List<UnitSelection>();

        public string DocKey { get; set; } = "";
        public double ConversionRate { get; set; } = 1;

        /// <summary>
        /// Backing values for Barcode and Unit; they change only through SetProductInfo and unit
        /// selection, never through typing in TxtCode.
        /// </summary>
        private string _barcode = "", _unit = "";
        public StocktakeRowControl(StocktakeEditControl parent)
        {
            InitializeComponent();
            // DocKey is read when Loaded fires, so a DocKey assigned after construction still
            // reaches the font hook.
            TxtCode.PreviewMouseLeftButtonUp += TxtCode_PreviewMouseLeftButtonUp; Loaded += (s, e) => { ApplyTheme(MainWindow.CurrentIsDarkMode); DocFontSettings.HookRow(this, DocKey); };
            _parent = parent;
            // Pager buttons page without moving focus into the list, unlike PageUp/PageDown
            // pressed inside the list.
            PagerBar.PrevRequested += (s, e) => ChangeProductPage(-1, false);
            PagerBar.NextRequested += (s, e) => ChangeProductPage(1, false);
            PopupFlip.EnableFlip(SearchPopup);
        }

        public void ApplyTheme(bool isDark)
        {
        }
        #region 公开方法

        // 设置行号
        public void SetLineNo(int no) => TxtLineNo.Text = no.ToString();

        // 设置商品信息（扫码/搜索选择后调用）
        public void SetProductInfo(int productId, string barcode, string productName, string unit, string productCode = "")
        {
            // Invalidates any unit load still pending for this row before the new product is
            // written.
            _unitsRequestId++;
            ProductId = productId;
            // Stops TxtCode_TextChanged from starting a search while the code box is written here.
            _isUpdatingBarcode = true;
            _barcode = barcode ?? "";
            _unit = unit ?? "";
            // Shows the product code, falling back to the id; an id of zero or less leaves the box
            // empty.
            TxtCode.Text = productId > 0 ? (string.IsNullOrEmpty(productCode) ? productId.ToString() : productCode) : "";
            TxtProductName.Text = productName ?? "";
            TxtBarcodeDisplay.Text = _barcode;
            _isUpdatingBarcode = false;
            if (productId > 0)
                _ = LoadUnitsForExistingAsync(productId, unit ?? "", barcode ?? "");
        }

        private async Task LoadUnitsForExistingAsync(int productId, string savedUnit, string barcode)
        {
            // Snapshot of the request id and store, compared after the await to detect a newer
            // load or a store change.
            int requestId = _unitsRequestId;
            int storeId = _parent.StoreId;
            try
            {
                var units = await MultiUnitHelper.GetUnitsForProductAsync(productId, savedUnit, barcode, 0, -1, storeId, true);
                if (_parent.IsDisposed || requestId != _unitsRequestId || _parent.StoreId != storeId) return;
                if (ProductId != productId) return;
                // Keeps the unit saved with the row; if that name is absent from the list, the
                // first unit is shown instead.
                var selected = units.FirstOrDefault(u => u.UnitName == savedUnit) ?? units.FirstOrDefault();
                FillUnitCombo(units, selected);
            }
            catch (Exception ex)
            {
                // Only a still-current load reports its failure, through the combo tooltip.
                if (requestId == _unitsRequestId)
                    CmbUnit.ToolTip = "包装单位加载失败：" + ex.Message;
            }
        }

        // 设置系统数量
        public void SetSystemQty(string qty)
        {
            // A null quantity is shown as "0", so the difference is computed against zero.
            TxtSystemQty.Text = qty ?? "0";
            UpdateDiffQty();
        }

        // 设置实盘数量
        public void SetActualQty(string qty) { TxtActualQty.Text = qty ?? ""; UpdateDiffQty(); }

        // 设置备注
        public void SetRemark(string remark) => TxtRemark.Text = remark ?? "";

        // 聚焦到商品条码输入框
        public void FocusBarcode()
        {
            TxtCode.Focus();
            TxtCode.SelectAll();
        }

        // 获取商品条码
        public string Barcode => _barcode;

        // 获取商品名称
        public string ProductName => TxtProductName.Text.Trim();

        // 获取单位
        public string Unit => _unit;

        // 获取系统数量
        public string SystemQty => TxtSystemQty.Text.Trim();

        // 获取实盘数量
        public string ActualQty => TxtActualQty.Text.Trim();

        // 获取差异数量
        public string DiffQty => TxtDiffQty.Text.Trim();

        // 获取备注
        public string Remark => TxtRemark.Text.Trim();

        #endregion
        public int ProductId { get; set; }

        public bool IsPackage { get; set; }
        public void SyncToLine() { }

        
        #region 只读模式
        
        // 设置为只读模式（查看已审核单据）
        public void SetReadOnly()
        {
            // Every input handler checks this flag, so the row stays locked even if focus or
            // clicks reach it.
            _isReadOnly = true;
            TxtCode.IsReadOnly = true;
            TxtCode.IsHitTestVisible = false;
            TxtCode.IsTabStop = false;
            CmbUnit.IsEnabled = false;
            TxtActualQty.IsReadOnly = true;
            TxtActualQty.IsTabStop = false;
            TxtRemark.IsReadOnly = true;
            TxtRemark.IsTabStop = false;
            BtnDeleteRow.Visibility = Visibility.Collapsed;
            BtnInsertRow.Visibility = Visibility.Collapsed;
            BtnMoveUp.Visibility = Visibility.Collapsed;
            BtnMoveDown.Visibility = Visibility.Collapsed;
            SearchPopup.IsOpen = false;
        }

        #endregion

        #region 商品条码输入逻辑

        private void FillUnitCombo(List<UnitSelection> units, UnitSelection toSelect)
        {
            // While set, CmbUnit_SelectionChanged ignores the SelectedItem change below, so
            // filling the combo does not overwrite _unit or _barcode; callers that want the unit
            // applied call ApplyUnitSelection themselves.
            _isUpdatingUnit = true;
            _currentUnits = units ?? new List<UnitSelection>();
            CmbUnit.ItemsSource = _currentUnits;
            // The combo is usable only in edit mode and when at least one unit exists.
            CmbUnit.IsEnabled = !_isReadOnly && _currentUnits.Count > 0;
            CmbUnit.SelectedItem = toSelect ?? _currentUnits.FirstOrDefault();
            _isUpdatingUnit = false;
        }

        private void CmbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUnit) return;
            if (!(CmbUnit.SelectedItem is UnitSelection unit)) return;
            ApplyUnitSelection(unit);
        }

        /// <summary>
        /// Copies the chosen unit's name, conversion rate, package flag and barcode into the row,
        /// so the displayed barcode follows the selected unit.
        /// </summary>
        private void ApplyUnitSelection(UnitSelection u)
        {
            _unit = u.UnitName;
            ConversionRate = u.ConversionRate;
            IsPackage = u.IsPackage;
            _barcode = u.Barcode;
            TxtBarcodeDisplay.Text = _barcode;
        }

        /// <summary>
        /// Opens the popup on keyboard focus; while the left button is down it is skipped, and the
        /// mouse-up handler opens it instead.
        /// </summary>
        private void TxtCode_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_isReadOnly) return;
            if (SearchPopup.IsOpen) return;
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            OpenSearchPopup();
        }

        private void TxtCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { }

        /// <summary>鼠标左键抬起：输入框已获得焦点时打开搜索下拉框</summary>
        private void TxtCode_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isReadOnly) return;
            // Deferred through the dispatcher so the IsFocused check runs after the click has
            // finished moving focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isReadOnly) return;
                if (SearchPopup.IsOpen) return;
                if (!TxtCode.IsFocused) return;
                OpenSearchPopup();
            }));
        }

        private void OpenSearchPopup()
        {
            // A missing parent or a parent that cannot edit leaves the popup closed.
            if (_parent?.CanEdit != true) return;
            ProductDropdownTemplate.Apply(LstProducts, DocKey, 440);
            string keyword = (TxtCode.Text ?? "").Trim();
            // Not awaited: the popup opens at once and shows the loading hint until results
            // arrive.
            SearchProductsAsync(keyword);
            SearchPopup.IsOpen = true;
        }

        // 开始一次商品查询，返回本次请求号
        public int BeginProductSearch()
        {
            // Returns the new id; the caller passes it to IsCurrentProductSearch after awaiting to
            // decide whether its reply still applies.
            _searchRequestId++;
            _pageLoading = true;
            LstProducts.ItemsSource = null;
            TxtSearchHint.Text = "正在查询…";
            TxtSearchHint.Visibility = Visibility.Visible;
            return _searchRequestId;
        }

        public bool IsCurrentProductSearch(int requestId) => requestId == _searchRequestId;

        public void InvalidateProductSearch()
        {
            // Bumping the id makes any in-flight search fail IsCurrentProductSearch, so its
            // results never reach the closed popup.
            _searchRequestId++;
            SearchPopup.IsOpen = false;
            LstProducts.ItemsSource = null;
            _pageLoading = false;
        }

        public void ShowProductError(string message)
        {
            // SetProductPage empties the list and hides the hint, so the message must be written
            // and shown afterwards.
            SetProductPage(new List<ProductItem>(), 0, 1, 0);
            TxtSearchHint.Text = message;
            TxtSearchHint.Visibility = Visibility.Visible;
        }

        public void SetProductPage(List<ProductItem> products, int pageIndex, int pageCount, int total)
        {
            _allProducts = products ?? new List<ProductItem>();
            _productPageIndex = pageIndex;
            // Page counts below 1 are raised to 1, keeping the clamp in RenderProductPage valid.
            _productPageCount = pageCount < 1 ? 1 : pageCount;
            _productTotal = total;
            _pageLoading = false;
            RenderProductPage();
            // Set by list-initiated paging so keyboard users land on the first item of the new
            // page.
            if (_focusListAfterPage) { _focusListAfterPage = false; FocusProductListItem(); }
        }
        private void RenderProductPage()
        {
            // Clamps the index into [0, pageCount-1]; for example, index 5 with 3 pages becomes 2.
            if (_productPageIndex >= _productPageCount) _productPageIndex = _productPageCount - 1;
            if (_productPageIndex < 0) _productPageIndex = 0;
            LstProducts.ItemsSource = _allProducts;
            if (_allProducts.Count > 0) LstProducts.SelectedIndex = 0; else LstProducts.UnselectAll();
            PagerBar.Update(_productPageIndex, _productPageCount, _productTotal);
            TxtSearchHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ignored while loading or when the target leaves the page range; with 1 page at index 0,
        /// delta +1 gives target 1, which is rejected.
        /// </summary>
        private void ChangeProductPage(int delta, bool focusListAfter = false)
        {
            if (_pageLoading) return;
            int target = _productPageIndex + delta;
            if (target < 0 || target >= _productPageCount) return;
            _pageLoading = true;
            _focusListAfterPage = focusListAfter;
            PagerBar.SetLoading(true);
            SearchProductsAsync((TxtCode.Text ?? "").Trim(), target);
        }

        private void FocusProductListItem()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (LstProducts.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
                    item.Focus();
            }));
        }
        private async Task SearchProductsAsync(string keyword, int page = 0)
        {
            if (_parent?.CanEdit != true) return;
            int requestId = BeginProductSearch();
            // Snapshots the store revision and id so a reply that arrives after a store change is
            // dropped.
            int revision = _parent.StoreRevision;
            int storeId = _parent.StoreId;
            try
            {
                // For keyword "ab", page 0 and store 7 this yields
                // "/api/products?keyword=ab&page=1&storeId=7&" followed by the search-settings
                // suffix.
                string url = (string.IsNullOrEmpty(keyword) ? "/api/products?" : "/api/products?keyword=" + Uri.EscapeDataString(keyword) + "&")
                    + "page=" + (page + 1) + "&storeId=" + storeId + "&" + SearchSettings.QuerySuffix(DocKey);
                string body = await ApiHelper.GetAsync(url, 10000);
                // Drops the reply if editing stopped, the store changed, or a newer search
                // started.
                if (!_parent.CanEdit || revision != _parent.StoreRevision || !IsCurrentProductSearch(requestId)) return;
                var json = Newtonsoft.Json.Linq.JObject.Parse(body);
                // A failed response is turned into an exception carrying the server's error text,
                // so it reaches the catch and is shown in the hint.
                if (!(json.Value<bool?>("success") ?? false)) throw new InvalidOperationException(json.Value<string>("error") ?? "商品查询失败");
                // Missing totals default to one page and zero items.
                int pageCount = json["totalPages"]?.Value<int?>() ?? 1;
                int total = json["total"]?.Value<int?>() ?? 0;
                var products = new List<ProductItem>();
                if (json.Value<bool?>("success") == true && json["data"] is Newtonsoft.Json.Linq.JArray arr)
                    foreach (var item in arr)
                        products.Add(new ProductItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"]),
                            ProductCode = item["productCode"]?.ToString() ?? "",
                            Barcode = item["barcode"]?.ToString() ?? "",
                            Name = item["name"]?.ToString() ?? "",
                            CategoryName = item["categoryName"]?.ToString() ?? "",
                            Unit = item["unit"]?.ToString() ?? "",
                            UnitName = item["unitName"]?.ToString() ?? "",
                            MnemonicCode = item["mnemonicCode"]?.ToString() ?? "",
                            Spec = item["spec"]?.ToString() ?? ""
                        });
                SetProductPage(products, page, pageCount, total);
            }
            catch (Exception ex)
            {
                // Errors are shown only for the search that is still current.
                if (_parent.CanEdit && revision == _parent.StoreRevision && IsCurrentProductSearch(requestId))
                    ShowProductError(ex.Message);
            }
        }

        // TextBox 文本变化事件
        private void TxtCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingBarcode || _isReadOnly) return;
            // Typing re-searches only while the popup is open; with it closed, text changes run no
            // query until the popup opens.
            if (SearchPopup.IsOpen)
            {
                string keyword = (TxtCode.Text ?? "").Trim();
                SearchProductsAsync(keyword);
            }
        }

        // TextBox 键盘事件：下箭头进入列表 / Enter 选择或打开搜索 / Esc 关闭 / 翻页
        private void TxtCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
if(_parent==null){return;}
// Down moves into the list and focuses the first item once its container exists; Return selects
// the highlighted product when the popup is open, otherwise opens it; Escape closes an open popup;
// Tab closes it without handling the key so focus still moves; PageDown/PageUp (Next/Prior) change
// result pages.
if(e.Key==Key.Down)           {if(SearchPopup.IsOpen&&LstProducts.Items.Count>0){e.Handled=true; LstProducts.SelectedIndex=0; Dispatcher.BeginInvoke(new Action(()=>{if(LstProducts.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem i)i.Focus();}));return;}} else if(e.Key==Key.Return){e.Handled=true;
if(SearchPopup.IsOpen&&LstProducts.SelectedItem!=null){SelectCurrentProduct();}
else if(!SearchPopup.IsOpen){OpenSearchPopup();}}
else if(e.Key==Key.Escape)    {if(SearchPopup.IsOpen){SearchPopup.IsOpen=false;e.Handled=true;return;}} else if(e.Key==Key.Tab){SearchPopup.IsOpen=false;return;}
else if(e.Key==Key.Next){ChangeProductPage(1,false);e.Handled=true;return;}
else if(e.Key==Key.Prior){ChangeProductPage(-1,false);e.Handled=true;}
        }

        #endregion

        #region 商品列表交互

        private void LstProducts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up on the first item returns to the code box; paging from inside the list keeps
            // focus in the list.
            if (e.Key == Key.Return) { SelectCurrentProduct(); e.Handled = true; }
            else if (e.Key == Key.Escape) { SearchPopup.IsOpen = false; TxtCode.Focus(); e.Handled = true; }
            else if (e.Key == Key.Up && LstProducts.SelectedIndex == 0) { TxtCode.Focus(); e.Handled = true; }
            else if (e.Key == Key.Next) { e.Handled = true; ChangeProductPage(1, true); }
            else if (e.Key == Key.Prior) { e.Handled = true; ChangeProductPage(-1, true); }
        }

        private void LstProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SelectCurrentProduct();

        private async void SelectCurrentProduct()
        {
            // Selection is refused while a page is loading, because the highlighted item may
            // belong to the page being replaced.
            if (_isReadOnly || _pageLoading || !(LstProducts.SelectedItem is ProductItem item)) return;
            string input = (TxtCode.Text ?? "").Trim();
            // Takes the parent's row-operation lock; EndRowOperation in the finally block releases
            // it only once it has been taken.
            if (_parent?.TryBeginRowOperation() != true) return;
            // Any unit load started earlier for this row becomes stale from here.
            int requestId = ++_unitsRequestId;
            int storeId = _parent.StoreId;
            int viewRevision = _parent.ViewRevision;
            bool selected = false;
            try
            {
                // Both reads complete before anything is written, so a failure leaves the existing
                // row contents untouched.
                var units = await MultiUnitHelper.GetUnitsForProductAsync(item.Id, item.Unit, item.Barcode, 0, -1, storeId, true);
                double qty = await _parent.ReadSystemQuantityAsync(storeId, item.Id);
                if (!_parent.IsActive || viewRevision != _parent.ViewRevision || _parent.StoreId != storeId || requestId != _unitsRequestId) return;
                // Prefers a package unit whose barcode equals the typed or scanned input, so
                // scanning a package barcode picks that package unit and its conversion rate;
                // otherwise the first unit is used.
                var selectedUnit = units.FirstOrDefault(u => u.IsPackage && !string.IsNullOrEmpty(u.Barcode) && u.Barcode == input)
                    ?? units.FirstOrDefault();
                if (selectedUnit == null) throw new InvalidOperationException("商品单位加载失败");
                // Prevents the code-box write below from triggering a new search.
                _isUpdatingBarcode = true;
                ProductId = item.Id;
                FillUnitCombo(units, selectedUnit);
                ApplyUnitSelection(selectedUnit);
                TxtCode.Text = string.IsNullOrEmpty(item.ProductCode) ? ProductId.ToString() : item.ProductCode;
                TxtProductName.Text = item.Name;
                // Actual quantity is cleared first, so the difference stays blank after the system
                // quantity is set.
                SetActualQty("");
                SetSystemQty(RowHostHelper.FormatQtyValue(qty, DocKey));
                selected = true;
            }
            catch (Exception ex)
            {
                if (_parent.IsActive && viewRevision == _parent.ViewRevision)
                    MessageBox.Show("商品门店数据读取失败，未替换原行：" + ex.Message);
            }
            finally { _isUpdatingBarcode = false; _parent.EndRowOperation(); }
            // Focus moves and a new row is requested only after the lock is released in finally.
            if (selected)
            {
                SearchPopup.IsOpen = false;
                TxtActualQty.Focus();
                TxtActualQty.SelectAll();
                _parent.AddNewRowIfNeeded(this);
            }
        }

        // 实盘数量键盘事件：+/- 步进，Enter 触发补空行
        private void TxtActualQty_KeyDown(object sender, KeyEventArgs e)
        {
            // +/- step the quantity by 1, and the difference is refreshed immediately.
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 1m))
            {
                e.Handled = true; UpdateDiffQty(); return;
            }
            if (e.Key == Key.Return)
            {
                // Enter asks the parent to append an empty row if this row needs one.
                _parent?.AddNewRowIfNeeded(this);
                e.Handled = true;
            }
        }

        // 插入空行按钮
        private void BtnInsertRow_Click(object sender, RoutedEventArgs e) => RowHostHelper.FindHost(this)?.InsertRowAfter(this);

        // 上移按钮
        private void BtnMoveUp_Click(object sender, RoutedEventArgs e) => RowHostHelper.FindHost(this)?.MoveRow(this, -1);

        // 下移按钮
        private void BtnMoveDown_Click(object sender, RoutedEventArgs e) => RowHostHelper.FindHost(this)?.MoveRow(this, 1);

        // 数字栏位：单击/聚焦时全选，方便直接覆盖
        private void Numeric_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => RowHostHelper.SelectAllOnMouseDown(sender, e);

        private void TxtActualQty_LostFocus(object sender, RoutedEventArgs e) { UpdateDiffQty(); }

        // 数字栏位聚焦全选（键盘Tab也全选）
        private void TxtNumeric_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb) tb.SelectAll();
        }

        // 计算盘点差异：差异 = 实盘 - 系统库存
        private void UpdateDiffQty()
        {
            try
            {
                // An unparsable system quantity counts as 0, while an unparsable actual quantity
                // blanks the difference; system "10" and actual "8" give -2.
                double sysQty = 0; double.TryParse(TxtSystemQty.Text, out sysQty);
                double actualQty;
                if (!double.TryParse(TxtActualQty.Text, out actualQty))
                {
                    TxtDiffQty.Text = "";
                    return;
                }
                double diff = actualQty - sysQty;
                TxtDiffQty.Text = RowHostHelper.FormatQtyValue(diff, DocKey);
            }
            catch { }
        }

        #endregion

        #region 鼠标进入/离开行事件

        private void Row_MouseEnter(object sender, MouseEventArgs e) { }

        private void Row_MouseLeave(object sender, MouseEventArgs e) { }

        #endregion

        // 删除当前行
        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            // Exceptions from the parent's delete are swallowed, so the row stays in place.
            try { _parent?.DeleteRow(this); }
            catch (Exception) { }
        }
    }
}
