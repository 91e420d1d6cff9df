/*
 * Runs one editable row of an adjustment document. It mirrors an AdjustmentItemLine into its text
 * boxes and unit combo, and writes user edits back into that line. While the user types a product
 * code, a debounce timer asks the parent editor to search. The parent returns each result page
 * through SetProductPage, which fills the popup list and pager. Picking a result loads the
 * product's units, writes product and unit data into the line, closes the popup, moves focus to
 * quantity and notifies the parent. The flags _isUpdatingBarcode and _isUpdatingUnit mute the text
 * and selection handlers while the code itself sets those controls. Bind must run before user
 * input, because most handlers dereference _line and _parent without a check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TalraNix.Shared.Models;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class AdjustmentRowControl : UserControl
    {
        /// <summary>
        /// Stays null until Bind assigns the line.
        /// </summary>
        public AdjustmentItemLine Line { get { return _line; } }

        private AdjustmentItemLine _line;
        private IAdjustmentEditParent _parent;
        /// <summary>
        /// Raised while code writes TxtCode.Text, so TxtCode_TextChanged does not restart the
        /// search timer for text the user did not type.
        /// </summary>
        private bool _isUpdatingBarcode;
        /// <summary>
        /// Raised inside FillUnitCombo, so setting ItemsSource and SelectedItem does not reach
        /// ApplyUnitSelection.
        /// </summary>
        private bool _isUpdatingUnit;
        /// <summary>
        /// Set once by SetReadOnly. It stops the search popup from opening and keeps CmbUnit
        /// disabled even when FillUnitCombo runs later.
        /// </summary>
        private bool _isReadOnly;

        private List<UnitSelection> _currentUnits = new List<UnitSelection>();

        /// <summary>
        /// Holds the current result page exactly as the parent supplied it. The list renders this
        /// page only and keeps no earlier pages.
        /// </summary>
        private List<ProductItem> _allProducts = new List<ProductItem>();
        private int _productPageIndex;
        /// <summary>
        /// Starts at 1 and is clamped to at least 1 in SetProductPage, so the page-range check in
        /// ChangeProductPage always has a valid upper bound.
        /// </summary>
        private int _productPageCount = 1;
        private int _productTotal;
        /// <summary>
        /// True from a page request in ChangeProductPage until the parent answers through
        /// SetProductPage. Further page requests are ignored until then.
        /// </summary>
        private bool _pageLoading;
        /// <summary>
        /// Set by keyboard paging and consumed once, so only that page arrival moves focus into the
        /// list.
        /// </summary>
        private bool _focusListAfterPage;
        private DispatcherTimer _searchTimer;

        /// <summary>
        /// Read when Loaded fires and inside Bind for quantity formatting, so it must be set before
        /// those to take effect.
        /// </summary>
        public string DocKey { get; set; } = "";

        public AdjustmentRowControl()
        {
            InitializeComponent();

            // 点进输入框查询（与 OrderRowControl 一致）
            TxtCode.PreviewMouseLeftButtonUp += TxtCode_PreviewMouseLeftButtonUp;

            // Theme and font hooking wait for Loaded so that DocKey, set after construction, is
            // already in place.
            Loaded += (s, e) =>
            {
                ApplyTheme(MainWindow.CurrentIsDarkMode);
                Services.DocFontSettings.HookRow(this, DocKey);
            };

            // Each keystroke stops and restarts this timer, so a search fires only after 300 ms
            // with no typing.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _searchTimer.Tick += _searchTimer_Tick;

            PagerBar.PrevRequested += (s, e) => ChangeProductPage(-1);
            PagerBar.NextRequested += (s, e) => ChangeProductPage(+1);

            PopupFlip.EnableFlip(SearchPopup);
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>
        /// The displayed code falls back to the id: ProductId 12 with an empty ProductCode shows
        /// "12", and ProductId 0 shows nothing. Quantity 0 shows "0" for a line with a product and
        /// stays blank for an empty line.
        /// </summary>
        public void Bind(AdjustmentItemLine line, IAdjustmentEditParent parent)
        {
            _line = line;
            _parent = parent;

            TxtLineNo.Text = line.LineNo.ToString();
            // The flag brackets the write so that filling the box does not count as a search.
            _isUpdatingBarcode = true;
            TxtCode.Text = line.ProductId > 0
                ? (string.IsNullOrEmpty(line.ProductCode) ? line.ProductId.ToString() : line.ProductCode)
                : "";
            _isUpdatingBarcode = false;
            TxtProductName.Text = line.ProductName;
            TxtBarcodeDisplay.Text = line.Barcode;
            TxtQuantity.Text = line.Quantity > 0
                ? RowHostHelper.FormatQty(line.Quantity, DocKey)
                : (line.ProductId > 0 ? "0" : "");
            TxtRemark.Text = line.Remark;

            // 行 ViewModel 变更时回写当前控件
            line.PropertyChanged += (s, e) =>
            {
                // The update is queued on the dispatcher, so a change raised off the UI thread is
                // applied on it. The equality checks below skip rewriting a box whose text already
                // matches, which leaves the caret alone while the user types there.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    switch (e.PropertyName)
                    {
                        case nameof(AdjustmentItemLine.LineNo):
                            TxtLineNo.Text = line.LineNo.ToString();
                            break;
                        case nameof(AdjustmentItemLine.ProductId):
                        case nameof(AdjustmentItemLine.ProductCode):
                            TxtCode.Text = line.ProductId > 0
                                ? (string.IsNullOrEmpty(line.ProductCode) ? line.ProductId.ToString() : line.ProductCode)
                                : "";
                            break;
                        case nameof(AdjustmentItemLine.ProductName):
                            TxtProductName.Text = line.ProductName;
                            break;
                        case nameof(AdjustmentItemLine.Barcode):
                            if (TxtBarcodeDisplay.Text != line.Barcode) TxtBarcodeDisplay.Text = line.Barcode;
                            break;
                        case nameof(AdjustmentItemLine.Quantity):
                            {
                                string txt = line.Quantity > 0
                                    ? RowHostHelper.FormatQty(line.Quantity, DocKey)
                                    : (line.ProductId > 0 ? "0" : "");
                                if (TxtQuantity.Text != txt) TxtQuantity.Text = txt;
                            }
                            break;
                        case nameof(AdjustmentItemLine.Remark):
                            if (TxtRemark.Text != line.Remark) TxtRemark.Text = line.Remark;
                            break;
                    }
                }));
            };

            // Only a line that already has a product needs its unit list. The load runs without
            // being awaited, and the combo fills when it finishes.
            if (line.ProductId > 0)
            {
                _ = LoadUnitsForExistingAsync(line.ProductId, line.Unit, line.Barcode);
            }
        }

        private async Task LoadUnitsForExistingAsync(int productId, string savedUnit, string barcode)
        {
            try
            {
                // The store id comes from the parent when it is an IStoreScopedEditor; otherwise 0
                // is passed.
                var units = await MultiUnitHelper.GetUnitsForProductAsync(
                    productId, savedUnit, barcode, 0, -1, (_parent as IStoreScopedEditor)?.StoreId ?? 0);
                // The row may have been rebound or given another product during the await. In that
                // case the results are dropped.
                if (_line == null || _line.ProductId != productId) return;
                // Reselects the saved unit by name and falls back to the first unit when the name
                // is gone.
                var selected = units.FirstOrDefault(u => u.UnitName == savedUnit) ?? units.FirstOrDefault();
                FillUnitCombo(units, selected);
            }
            catch { }
        }

        public void SyncToLine()
        {
            if (_line == null) return;
            double qty;
            // Quantity is written only when the text parses to a positive number, rounded to 4
            // places: "2.123456" becomes 2.1235. Text that is zero, blank or invalid leaves
            // Quantity unchanged. Remark is always written back, trimmed.
            if (double.TryParse((TxtQuantity.Text ?? "").Trim(), out qty) && qty > 0)
                _line.Quantity = Math.Round(qty, 4);
            _line.Remark = (TxtRemark.Text ?? "").Trim();
        }

        private void FillUnitCombo(List<UnitSelection> units, UnitSelection toSelect)
        {
            _isUpdatingUnit = true;
            // A null list becomes empty. The combo is disabled when there are no units or the row
            // is read-only, and the selection falls back to the first unit.
            _currentUnits = units ?? new List<UnitSelection>();
            CmbUnit.ItemsSource = _currentUnits;
            CmbUnit.IsEnabled = !_isReadOnly && _currentUnits.Count > 0;
            CmbUnit.SelectedItem = toSelect ?? _currentUnits.FirstOrDefault();
            _isUpdatingUnit = false;
        }

        private void CmbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made by FillUnitCombo, and any made before Bind.
            if (_isUpdatingUnit || _line == null) return;
            var u = CmbUnit.SelectedItem as UnitSelection;
            if (u != null)
                ApplyUnitSelection(u);
        }

        /// <summary>应用单位选择到行对象</summary>
        private void ApplyUnitSelection(UnitSelection u)
        {
            // Barcode is copied with the unit, so the barcode display changes through the line's
            // Barcode notification.
            _line.Unit = u.UnitName;
            _line.ConversionRate = (decimal)u.ConversionRate;
            _line.IsPackage = u.IsPackage;
            _line.Barcode = u.Barcode;
        }

        /// <summary>商品编码框获得焦点（键盘进入）：打开搜索弹窗；鼠标按下时交给左键抬起处理。</summary>
        private void TxtCode_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_isReadOnly) return;
            if (SearchPopup.IsOpen) return;
            // With the mouse button down, focus came from a click, and the button-up handler
            // decides whether to open.
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            OpenSearchPopup();
        }

        /// <summary>鼠标按下：不做处理，改等左键抬起</summary>
        private void TxtCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { }

        /// <summary>鼠标左键抬起时，若商品编码框已获得焦点且弹窗未打开，则打开搜索弹窗。</summary>
        private void TxtCode_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isReadOnly) return;
            // Deferred so the check runs after the click has settled focus. The popup opens only
            // if TxtCode actually holds focus.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (_isReadOnly) return;
                if (SearchPopup.IsOpen) return;
                if (!TxtCode.IsFocused) return;
                OpenSearchPopup();
            }));
        }

        /// <summary>套用下拉模板 + 加载默认列表并弹出</summary>
        private void OpenSearchPopup()
        {
            // Asks the parent for page 0 of the default list. The rows arrive later through
            // SetProductPage.
            ProductDropdownTemplate.Apply(LstSearchResults, DocKey, 440);
            _parent.LoadDefaultProductsForRow(this, 0);
            SearchPopup.IsOpen = true;
        }

        /// <summary>商品编码文本变更：延迟触发查询</summary>
        private void TxtCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Programmatic writes and read-only rows never schedule a search.
            if (_isReadOnly || _isUpdatingBarcode) return;
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void _searchTimer_Tick(object sender, EventArgs e)
        {
            _searchTimer.Stop();
            string q = (TxtCode.Text ?? "").Trim();
            // A blank query does not search, so clearing the box leaves the last results in the
            // list.
            if (!string.IsNullOrEmpty(q))
                _parent.SearchProductsForRow(_line, q, 0);
        }

        // ===== 商品列表分页 =====

        /// <summary>由页编辑器回调：设置当前页数据并渲染</summary>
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
            // Clamps the index into range: index 5 with 3 pages becomes 2, and a negative index
            // becomes 0.
            if (_productPageIndex >= _productPageCount) _productPageIndex = _productPageCount - 1;
            if (_productPageIndex < 0) _productPageIndex = 0;

            // 不清空 ItemsSource：直接赋值新引用，避免闪烁。
            LstSearchResults.ItemsSource = _allProducts;
            // The first item is preselected so that Enter picks it straight away.
            if (_allProducts.Count > 0)
                LstSearchResults.SelectedIndex = 0;

            PagerBar.Update(_productPageIndex, _productPageCount, _productTotal);
        }

        /// <summary>
        /// The target page must fall in [0, pageCount). On page 0, a delta of -1 is ignored. An
        /// empty code box pages the default list; otherwise the same query is searched at the
        /// target page.
        /// </summary>
        private void ChangeProductPage(int delta, bool focusListAfter = false)
        {
            if (_pageLoading || _parent == null) return;
            if (_line == null) return;
            int target = _productPageIndex + delta;
            if (target < 0 || target >= _productPageCount) return;

            _pageLoading = true;
            _focusListAfterPage = focusListAfter;
            PagerBar.SetLoading(true);
            string q = (TxtCode.Text ?? "").Trim();
            if (string.IsNullOrEmpty(q))
                _parent.LoadDefaultProductsForRow(this, target);
            else
                _parent.SearchProductsForRow(_line, q, target);
        }

        private void FocusProductListItem()
        {
            // Queued so that item containers exist after the ItemsSource change. If the first
            // container has not been generated yet, focus is left where it is.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                var firstItem = LstSearchResults.ItemContainerGenerator
                    .ContainerFromIndex(0) as ListBoxItem;
                if (firstItem != null)
                    firstItem.Focus();
            }));
        }

        private void LstSearchResults_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return picks the selected item and Escape closes the popup. PageDown (Key.Next) and
            // PageUp (Key.Prior) change page and return focus to the list when the page arrives.
            if (e.Key == Key.Return)
            {
                SelectCurrentItem();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                SearchPopup.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Next)
            {
                e.Handled = true;
                ChangeProductPage(+1, focusListAfter: true);
            }
            else if (e.Key == Key.Prior)
            {
                e.Handled = true;
                ChangeProductPage(-1, focusListAfter: true);
            }
        }

        private void LstSearchResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentItem();
        }

        /// <summary>
        /// Every exit after raising _isUpdatingBarcode resets it, including a failed or empty unit
        /// fetch. Otherwise later typing would never search again.
        /// </summary>
        private async void SelectCurrentItem()
        {
            var selected = LstSearchResults.SelectedItem;
            var item = selected as ProductItem;
            if (item == null) return;

            // 编辑条码时锁定更新，避免触发查询
            _isUpdatingBarcode = true;

            List<UnitSelection> units;
            try
            {
                units = await MultiUnitHelper.GetUnitsForPageStoreAsync(
                    item.Id, item.Unit, item.Barcode, 0, -1, (_parent as IStoreScopedEditor)?.StoreId ?? 0);
            }
            catch
            {
                _isUpdatingBarcode = false;
                return;
            }
            if (units.Count == 0)
            {
                _isUpdatingBarcode = false;
                return;
            }

            // Defaults to the first unit returned.
            var baseUnit = units.FirstOrDefault();

            // 若输入的是包装条码，选中对应的包装单位
            string input = (TxtCode.Text ?? "").Trim();
            // When the typed text equals a package unit's barcode, that package unit is chosen
            // instead of the first unit.
            var matchedPkg = units.FirstOrDefault(u => u.IsPackage && !string.IsNullOrEmpty(u.Barcode) && u.Barcode == input);
            if (matchedPkg != null)
                baseUnit = matchedPkg;

            // 先写入 ViewModel，再刷新下拉
            _line.ProductId = item.Id;
            _line.ProductCode = item.ProductCode;
            _line.ProductName = item.Name;
            _line.CategoryName = item.CategoryName;
            // FillUnitCombo suppresses SelectionChanged, so the unit fields are copied onto the
            // line explicitly below.
            FillUnitCombo(units, baseUnit);
            if (baseUnit != null)
            {
                _line.Unit = baseUnit.UnitName;
                _line.ConversionRate = (decimal)baseUnit.ConversionRate;
                _line.IsPackage = baseUnit.IsPackage;
                _line.Barcode = baseUnit.Barcode;
            }

            // Shows the product code, or the id when there is no code, the same way Bind does.
            TxtCode.Text = string.IsNullOrEmpty(_line.ProductCode)
                ? _line.ProductId.ToString()
                : _line.ProductCode;
            TxtProductName.Text = item.Name;
            TxtBarcodeDisplay.Text = _line.Barcode;
            _isUpdatingBarcode = false;

            SearchPopup.IsOpen = false;

            // 选商品后直接将焦点切到数量框，避免焦点因关闭弹窗而丢失
            Dispatcher.BeginInvoke((Action)(() =>
            {
                FocusQuantity();
            }));

            // Runs after the popup has closed and the line is fully populated.
            _parent.OnLineFilled(_line);
        }

        // ===== 数量框 +- 追加（见 RowHostHelper.HandlePlusMinus）+ 回车 =====

        private void TxtQuantity_KeyDown(object sender, KeyEventArgs e)
        {
            // When HandlePlusMinus consumes the key, the quantity is written back and the parent
            // is notified, but focus stays in this box.
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 1m))
            {
                e.Handled = true;
                // 先把数量写回
                double qty;
                if (double.TryParse(TxtQuantity.Text.Trim(), out qty) && qty > 0)
                {
                    _line.Quantity = Math.Round(qty, 4);
                }
                _parent?.OnLineFilled(_line);
                return;
            }
            // Enter uses the same positive-only quantity write-back, then tells the parent the
            // line is filled before it handles the move onward.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // 先把数量写回
                double qty;
                if (double.TryParse(TxtQuantity.Text.Trim(), out qty) && qty > 0)
                {
                    _line.Quantity = Math.Round(qty, 4);
                }
                _parent.OnLineFilled(_line);
                _parent.OnEnterFromQuantity(_line);
            }
        }

        // 失焦也写回（箭头消耗按键可能让 TextChanged 没有到达 Line）
        private void TxtQuantity_LostFocus(object sender, RoutedEventArgs e)
        {
            // Uses the same rule as SyncToLine: only a positive parse is written back.
            double qty;
            if (double.TryParse((TxtQuantity.Text ?? "").Trim(), out qty) && qty > 0)
            {
                _line.Quantity = Math.Round(qty, 4);
            }
        }

        private void TxtRemark_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // The remark is written before the parent is notified, so the parent sees the
                // final text.
                _line.Remark = TxtRemark.Text.Trim();
                _parent.OnLineFilled(_line);
                _parent.OnEnterFromRemark(_line);
            }
        }

        private void TxtNumeric_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all lets the next keystroke replace the whole value.
            var tb = sender as TextBox;
            if (tb != null)
                tb.SelectAll();
        }

        public void FocusBarcode()
        {
            TxtCode.Focus();
            TxtCode.SelectAll();
        }

        public void FocusQuantity()
        {
            TxtQuantity.Focus();
            TxtQuantity.SelectAll();
        }

        public void FocusRemark()
        {
            TxtRemark.Focus();
            TxtRemark.SelectAll();
        }

        /// <summary>
        /// Nothing in this control clears _isReadOnly again. Stopping the timer and closing the
        /// popup prevents a search that was already pending from showing afterwards.
        /// </summary>
        public void SetReadOnly()
        {
            _isReadOnly = true;
            _searchTimer.Stop();
            TxtCode.IsReadOnly = true;
            TxtCode.IsHitTestVisible = false;
            TxtCode.IsTabStop = false;
            CmbUnit.IsEnabled = false;
            TxtQuantity.IsReadOnly = true;
            TxtQuantity.IsTabStop = false;
            TxtRemark.IsReadOnly = true;
            TxtRemark.IsTabStop = false;
            BtnDeleteRow.Visibility = Visibility.Collapsed;
            BtnInsertRow.Visibility = Visibility.Collapsed;
            BtnMoveUp.Visibility = Visibility.Collapsed;
            BtnMoveDown.Visibility = Visibility.Collapsed;
            SearchPopup.IsOpen = false;
        }

        // ===== 右侧按钮（插入 / 上移 / 下移 / 删除） =====

        private void BtnInsertRow_Click(object sender, RoutedEventArgs e)
        {
            // FindHost resolves the row container. When no host is found, the click does nothing.
            var host = RowHostHelper.FindHost(this);
            host?.InsertRowAfter(this);
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var host = RowHostHelper.FindHost(this);
            host?.MoveRow(this, -1);
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var host = RowHostHelper.FindHost(this);
            host?.MoveRow(this, +1);
        }

        /// <summary>点击数量框 → 全选（见 RowHostHelper.SelectAllOnMouseDown）</summary>
        private void Numeric_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RowHostHelper.SelectAllOnMouseDown(sender, e);
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            // Deletion goes to the parent editor rather than to the row host that the other
            // buttons use.
            _parent?.DeleteRow(this);
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // 鼠标经过不改字色，保持正常文字色
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // 字色不变
        }
    }
}
