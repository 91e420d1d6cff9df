/*
 * Edits one line of a replenishment order. It shows a ReplenishItemLine, lets the user search
 * products in a paged popup backed by /api/products, loads the unit choices for the chosen product
 * and page store, and writes quantity, price and unit back into the line. The host
 * ReplenishOrderEditControl is found by walking up the visual tree and is told when a line is
 * filled, when totals change, when a row is deleted and when Enter is pressed in quantity or
 * price. The _isUpdatingBarcode and _isUpdatingUnit flags mute the TextChanged and
 * SelectionChanged handlers while code writes the box or combo itself. Paging state is committed
 * only in SetProductPage, after each search finishes. SetLine must bind a line first; until then
 * most handlers return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using TalraNix.Client.WPF.Views;
using TalraNix.Client.WPF.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MessageBox = System.Windows.MessageBox;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 补货单行控件（自包含原型，空行 = 新行）
    /// </summary>
    public partial class ReplenishRowControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The line being edited. It is null until SetLine is called, and most handlers do nothing
        /// while it is null.
        /// </summary>
        private ReplenishItemLine _line;
        /// <summary>
        /// Zero-based index of the product page shown; the API is sent this value plus one.
        /// </summary>
        private int _productPageIndex = 0;
        private int _productTotal = 0;
        /// <summary>
        /// Set by ChangeProductPage and cleared in SetProductPage, so another page request while a
        /// search is running is ignored.
        /// </summary>
        private bool _pageLoading = false;
        /// <summary>
        /// Set when paging starts from the list, so that SetProductPage returns focus to the first
        /// list item once the results arrive.
        /// </summary>
        private bool _focusListAfterPage = false;
        /// <summary>
        /// True while SelectCurrentProduct writes TxtCode itself, so TxtCode_TextChanged does not
        /// start a new search from the filled-in code.
        /// </summary>
        private bool _isUpdatingBarcode = false;
        /// <summary>
        /// True while FillUnitCombo sets ItemsSource and SelectedItem, so CmbUnit_SelectionChanged
        /// does not apply a selection made by code to the line.
        /// </summary>
        private bool _isUpdatingUnit = false;
        private bool _readOnly = false;

        // 页面注入：返回补货单所属门店（单价/库存按门店）
        public Func<int> StoreProvider { get; set; }
        /// <summary>
        /// Falls back to store id 0 when no provider has been injected.
        /// </summary>
        private int PageStoreId { get { return StoreProvider?.Invoke() ?? 0; } }
        // 补货单单价模式：delivery=送货价 / cost=成本价
        public string PriceMode { get; private set; } = "delivery";
        /// <summary>
        /// Any value other than "cost" becomes "delivery". The price box is read-only for read-only
        /// rows and always in cost mode, so calling SetPriceMode("cost") on an editable row still
        /// locks the price.
        /// </summary>
        public void SetPriceMode(string mode)
        {
            PriceMode = mode == "cost" ? "cost" : "delivery";
            TxtPrice.IsReadOnly = _readOnly || PriceMode == "cost";
            TxtPrice.ToolTip = PriceMode == "cost" ? "成本价模式：单价取该门店成本明细上一行成本，不可修改" : null;
        }
        /// <summary>
        /// Holds only the current search page, not the whole catalogue, and is replaced on every
        /// SetProductPage.
        /// </summary>
        private List<ProductItem> _allProducts = new List<ProductItem>();
        // 单据偏好键（数量小数位、字体、搜索范围）
        public string DocKey { get; set; } = "";
        /// <summary>
        /// Kept at 1 or more, so the clamp in RenderProductPage to pageCount - 1 does not go below
        /// zero.
        /// </summary>
        private int _productPageCount = 1;
        private List<UnitSelection> _currentUnits = new List<UnitSelection>();

        public ReplenishRowControl()
        {
            InitializeComponent();
            // The font hook reads DocKey on Loaded, so DocKey must be set before the control loads
            // for the right preferences to apply.
            Loaded += (s, e) => { ApplyTheme(MainWindow.CurrentIsDarkMode); DocFontSettings.HookRow(this, DocKey); };

            TxtCode.PreviewMouseLeftButtonUp += TxtCode_PreviewMouseLeftButtonUp;
            PagerBar.PrevRequested += (s, e) => ChangeProductPage(-1);
            PagerBar.NextRequested += (s, e) => ChangeProductPage(1);
            PopupFlip.EnableFlip(ProductPopup);
        }

        public void ApplyTheme(bool isDark)
        {
            // 使用全局主题资源，行内无额外配色需求，保留接口兼容
        }

        public ReplenishItemLine Line { get { return _line; } }

        /// <summary>
        /// A line with ProductId 0 counts as a blank row: the code box and the amount stay empty.
        /// For a real product the code box falls back to the numeric id when ProductCode is empty.
        /// A quantity or price of zero is shown as an empty box.
        /// </summary>
        public void SetLine(ReplenishItemLine line, bool readOnly)
        {
            _line = line;
            _readOnly = readOnly;
            TxtLineNo.Text = "";  // 行号由宿主统一渲染

            TxtCode.Text = line.ProductId > 0 ? (string.IsNullOrEmpty(line.ProductCode) ? line.ProductId.ToString() : line.ProductCode) : "";
            TxtProductName.Text = line.ProductName;
            TxtBarcodeDisplay.Text = line.Barcode;
            TxtCategory.Text = line.CategoryName;
            TxtQuantity.Text = line.Quantity > 0 ? RowHostHelper.FormatQty(line.Quantity, DocKey) : "";
            TxtPrice.Text = line.Price > 0 ? line.Price.ToString("0.####") : "";
            RefreshAmountText();
            // Reapplies the current mode so the price box's read-only state follows the new
            // _readOnly value.
            SetPriceMode(PriceMode);

            TxtCode.IsReadOnly = readOnly;
            TxtQuantity.IsReadOnly = readOnly;
            BtnDeleteRow.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
            BtnInsertRow.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
            BtnMoveUp.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
            BtnMoveDown.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;

            // The unit combo stays unfilled until this background request returns.
            if (line.ProductId > 0)
            {
                // 异步加载单位列表（不阻塞控件创建）
                _ = LoadUnitsForExistingAsync(line.ProductId, line.Unit, line.Barcode);
            }
        }

        private async Task LoadUnitsForExistingAsync(int productId, string savedUnit, string barcode)
        {
            try
            {
                var units = await MultiUnitHelper.GetUnitsForProductAsync(productId, savedUnit, barcode, 0, -1, PageStoreId, false);
                // If the row has been rebound to another product while the request was running,
                // the stale units are dropped.
                if (_line == null || _line.ProductId != productId) return;

                // Prefers the unit saved on the line by name; if none matches, the first returned
                // unit is chosen.
                var toSelect = units.FirstOrDefault(u => u.UnitName == savedUnit) ?? units.FirstOrDefault();
                FillUnitCombo(units, toSelect);
            }
            catch
            {
                // 单位加载失败时静默处理
            }
        }

        /// <summary>
        /// Parses the boxes into the line without reformatting them or updating totals. Unparsable
        /// or negative text leaves the previous value on the line.
        /// </summary>
        public void SyncToLine()
        {
            if (_line == null) return;
            decimal qty;
            if (decimal.TryParse((TxtQuantity.Text ?? "").Trim(), out qty) && qty >= 0)
                _line.Quantity = qty;
            decimal price;
            if (decimal.TryParse((TxtPrice.Text ?? "").Trim(), out price) && price >= 0)
                _line.Price = price;
        }

        private void RefreshAmountText()
        {
            if (_line == null || _line.ProductId <= 0) { TxtAmount.Text = ""; return; }
            // For example, quantity 3 and price 2.5 show 7.50.
            TxtAmount.Text = (_line.Quantity * _line.Price).ToString("0.00");
        }

        /// <summary>
        /// Sets the price from outside, shows it with up to four decimals (empty for zero), and
        /// asks the host to recompute its total.
        /// </summary>
        public void RefreshPrice(decimal price)
        {
            if (_line == null) return;
            _line.Price = price;
            TxtPrice.Text = price > 0 ? price.ToString("0.####") : "";
            RefreshAmountText();
            var parent = this.FindAncestor<ReplenishOrderEditControl>();
            if (parent != null) parent.UpdateTotal();
        }

        /// <summary>
        /// A null list becomes an empty one, and the combo is then disabled. A null toSelect falls
        /// back to the first unit.
        /// </summary>
        private void FillUnitCombo(List<UnitSelection> units, UnitSelection toSelect)
        {
            _isUpdatingUnit = true;
            _currentUnits = units ?? new List<UnitSelection>();
            CmbUnit.ItemsSource = _currentUnits;
            CmbUnit.IsEnabled = !_readOnly && _currentUnits.Count > 0;
            CmbUnit.SelectedItem = toSelect ?? _currentUnits.FirstOrDefault();
            _isUpdatingUnit = false;
        }

        private void CmbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUnit || _line == null) return;
            var selectedUnit = CmbUnit.SelectedItem as UnitSelection;
            if (selectedUnit != null)
                ApplyUnitSelection(selectedUnit);
        }

        /// <summary>
        /// Copies the unit's name, conversion rate, package flag and barcode onto the line.
        /// Quantity and price are left as they are.
        /// </summary>
        private void ApplyUnitSelection(UnitSelection u)
        {
            _line.Unit = u.UnitName;
            _line.ConversionRate = (decimal)u.ConversionRate;
            _line.IsPackage = u.IsPackage;
            _line.Barcode = u.Barcode;
            TxtBarcodeDisplay.Text = _line.Barcode;
        }

        private void TxtCode_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_line == null || _readOnly) return;
            if (ProductPopup.IsOpen) return;
            // 只有键盘 Tab/Enter 聚焦时才弹出；真正的鼠标点击交给 PreviewMouseLeftButtonUp 处理
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            OpenProductPopup();
        }

        private void TxtCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void TxtCode_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_line == null || _readOnly) return;
            // Deferred until the click completes. The checks run again because by then focus may
            // have moved or the popup may already be open.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_line == null || _readOnly) return;
                if (ProductPopup.IsOpen) return;
                if (!TxtCode.IsFocused) return;
                OpenProductPopup();
            }));
        }

        private void TxtCode_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_line == null || _isUpdatingBarcode || _readOnly) return;
            // Searches only while the popup is open. Each keystroke starts its own request, and
            // whichever one finishes last fills the list.
            if (ProductPopup.IsOpen)
            {
                var keyword = (TxtCode.Text ?? "").Trim();
                _ = SearchProductsAsync(keyword);
            }
        }

        private void TxtCode_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (_line == null) return;

            // Down moves into the list only when the popup shows items; otherwise the key is left
            // to the text box.
            if (e.Key == Key.Down)
            {
                if (ProductPopup.IsOpen && LstProducts.Items.Count > 0)
                {
                    e.Handled = true;
                    LstProducts.SelectedIndex = 0;
                    // The container for item 0 may not exist yet, so focusing it waits for the
                    // dispatcher.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var item = (ListBoxItem)LstProducts.ItemContainerGenerator.ContainerFromIndex(0);
                        item?.Focus();
                    }));
                    return;
                }
            }
            else if (e.Key == Key.Return)
            {
                e.Handled = true;
                // With the popup open but nothing selected, Enter is consumed and does nothing.
                if (ProductPopup.IsOpen && LstProducts.SelectedItem != null)
                    SelectCurrentProduct();
                else if (!ProductPopup.IsOpen)
                    OpenProductPopup();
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
                // Tab closes the popup but is not marked handled, so focus still moves on.
                ProductPopup.IsOpen = false;
            }
        }

        private void LstProducts_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SelectCurrentProduct();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ProductPopup.IsOpen = false;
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
                ChangeProductPage(1, focusListAfter: true);
            }
            else if (e.Key == Key.Prior)
            {
                e.Handled = true;
                ChangeProductPage(-1, focusListAfter: true);
            }
        }

        private void LstProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentProduct();
        }

        private void OpenProductPopup()
        {
            // Opens the popup at once with the current code text as keyword (empty text searches
            // without a keyword); the list fills when the request returns.
            if (_line == null || _readOnly) return;
            ProductDropdownTemplate.Apply(LstProducts, DocKey, 440);
            var keyword = (TxtCode.Text ?? "").Trim();
            _ = SearchProductsAsync(keyword);
            ProductPopup.IsOpen = true;
        }

        /// <summary>
        /// Receives a finished search page. It also clears _pageLoading, whether the search
        /// succeeded or failed, and so ends any pending page change.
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
            // Clamps the index into range: index 5 with 3 pages becomes 2, and any index with 1
            // page becomes 0.
            if (_productPageIndex >= _productPageCount) _productPageIndex = _productPageCount - 1;
            if (_productPageIndex < 0) _productPageIndex = 0;

            LstProducts.ItemsSource = _allProducts;
            if (_allProducts.Count > 0)
                LstProducts.SelectedIndex = 0;
            else
                LstProducts.UnselectAll();

            PagerBar.Update(_productPageIndex, _productPageCount, _productTotal);

            // The hint is shown only when the page has no products.
            TxtSearchHint.Visibility = _allProducts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Out-of-range targets are ignored. For example, on index 0 of 3 pages, delta -1 does
        /// nothing and delta 1 requests API page 2.
        /// </summary>
        private void ChangeProductPage(int delta, bool focusListAfter = false)
        {
            if (_pageLoading) return;
            var newPage = _productPageIndex + delta;
            if (newPage < 0 || newPage >= _productPageCount) return;
            _pageLoading = true;
            _focusListAfterPage = focusListAfter;
            PagerBar.SetLoading(true);
            var keyword = (TxtCode.Text ?? "").Trim();
            _ = SearchProductsAsync(keyword, newPage);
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
        /// The page argument is zero-based and sent as page + 1, with the search-scope suffix for
        /// DocKey appended. A missing totalPages counts as 1 and a missing total as 0. If success
        /// is not true, an empty list is shown with the reported paging. Any exception shows an
        /// empty list with 1 page and 0 total.
        /// </summary>
        private async Task SearchProductsAsync(string keyword, int page = 0)
        {
            try
            {
                // 共用『搜索范围』偏好
                var url = string.IsNullOrEmpty(keyword)
                    ? $"/api/products?"
                    : $"/api/products?keyword={Uri.EscapeDataString(keyword)}&";
                var result = JObject.Parse(await ApiHelper.GetAsync(url + $"page={page + 1}&" + SearchSettings.QuerySuffix(DocKey), 10000));
                var pageCount = result["totalPages"]?.Value<int?>() ?? 1;
                var total = result["total"]?.Value<int?>() ?? 0;

                var newProducts = new List<ProductItem>();
                if (result["success"]?.Value<bool>() == true)
                {
                    var productsArray = result["data"] as JArray;
                    if (productsArray != null)
                    {
                        foreach (var p in productsArray)
                        {
                            newProducts.Add(new ProductItem
                            {
                                Id = ApiHelper.SafeGetInt(p["id"], 0),
                                ProductCode = p["productCode"]?.ToString() ?? "",
                                Barcode = p["barcode"]?.ToString() ?? "",
                                Name = p["name"]?.ToString() ?? "",
                                CategoryName = p["categoryName"]?.ToString() ?? "",
                                Unit = p["unit"]?.ToString() ?? "",
                                UnitName = p["unitName"]?.ToString() ?? "",
                                MnemonicCode = p["mnemonicCode"]?.ToString() ?? "",
                                Spec = p["spec"]?.ToString() ?? ""
                            });
                        }
                    }
                }
                SetProductPage(newProducts, page, pageCount, total);
            }
            catch
            {
                SetProductPage(new List<ProductItem>(), page, 1, 0);
            }
        }

        /// <summary>
        /// When no units come back for the page store, the line is left unchanged. If the typed
        /// text equals a package unit's barcode, that unit is preselected, so scanning a case
        /// barcode picks the case unit rather than the first unit. A quantity above zero is kept;
        /// otherwise it becomes 1.
        /// </summary>
        private async void SelectCurrentProduct()
        {
            var selected = LstProducts.SelectedItem;
            if (selected is ProductItem item)
            {
                ProductPopup.IsOpen = false;
                // Stays set across the await, so the TxtCode.Text write below starts no search.
                _isUpdatingBarcode = true;

                var units = await MultiUnitHelper.GetUnitsForPageStoreAsync(item.Id, item.Unit, item.Barcode, 0, -1, PageStoreId);
                // The flag must be cleared on this early exit, or later typing in the code box
                // would never search again.
                if (units.Count == 0) { _isUpdatingBarcode = false; return; }

                UnitSelection defaultUnit = units.FirstOrDefault();
                var input = (TxtCode.Text ?? "").Trim();
                var pkgMatch = units.FirstOrDefault(u => u.IsPackage && !string.IsNullOrEmpty(u.Barcode) && u.Barcode == input);
                if (pkgMatch != null) defaultUnit = pkgMatch;

                _line.ProductId = item.Id;
                _line.ProductCode = item.ProductCode;
                _line.ProductName = item.Name;
                _line.CategoryName = item.CategoryName;
                _line.Spec = item.Spec;
                // FillUnitCombo mutes SelectionChanged, so the unit fields are copied onto the
                // line by hand below.
                FillUnitCombo(units, defaultUnit);
                if (defaultUnit != null)
                {
                    _line.Unit = defaultUnit.UnitName;
                    _line.ConversionRate = (decimal)defaultUnit.ConversionRate;
                    _line.IsPackage = defaultUnit.IsPackage;
                    _line.Barcode = defaultUnit.Barcode;
                }

                if (_line.Quantity <= 0) _line.Quantity = 1;
                TxtCode.Text = string.IsNullOrEmpty(_line.ProductCode) ? _line.ProductId.ToString() : _line.ProductCode;
                TxtProductName.Text = _line.ProductName;
                TxtBarcodeDisplay.Text = _line.Barcode;
                TxtCategory.Text = _line.CategoryName;
                TxtQuantity.Text = RowHostHelper.FormatQtyValue(_line.Quantity, DocKey);

                var parent = this.FindAncestor<ReplenishOrderEditControl>();
                // The host is notified only after the line and all boxes have been filled.
                if (parent != null) parent.OnLineFilled(_line);

                _isUpdatingBarcode = false;
                // Deferred so that focus moves to quantity only after the popup has closed and the
                // current input has been handled.
                Dispatcher.BeginInvoke(new Action(() => FocusQuantity()));
            }
        }

        public void FocusBarcode() { TxtCode.Focus(); }
        public void FocusQuantity() { TxtQuantity.Focus(); TxtQuantity.SelectAll(); }

        private void TxtQuantity_GotFocus(object sender, RoutedEventArgs e)
        {
            TxtQuantity.SelectAll();
        }

        private void TxtQuantity_KeyDown(object sender, KeyEventArgs e)
        {
            // When RowHostHelper.HandlePlusMinus takes the key, the new text is committed and the
            // total updated at once.
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 1)) { e.Handled = true; CommitQuantity(); return; }
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CommitQuantity();
                var parent = this.FindAncestor<ReplenishOrderEditControl>();
                // Enter commits first, so the host receives the line with its final quantity.
                if (parent != null) parent.OnEnterFromQuantity(_line);
            }
        }

        private void TxtQuantity_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitQuantity();
        }

        private void TxtPrice_GotFocus(object sender, RoutedEventArgs e) { TxtPrice.SelectAll(); }
        private void TxtPrice_KeyDown(object sender, KeyEventArgs e)
        {
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 1)) { e.Handled = true; CommitPrice(); return; }
            if (e.Key == Key.Return)
            {
                e.Handled = true; CommitPrice();
                var parent = this.FindAncestor<ReplenishOrderEditControl>();
                if (parent != null) parent.OnEnterFromQuantity(_line);   // 价格回车 = 进下一行（同数量）
            }
        }
        private void TxtPrice_LostFocus(object sender, RoutedEventArgs e) { CommitPrice(); }
        /// <summary>
        /// Invalid or negative input puts the last stored price back in the box; valid input is
        /// reformatted, for example 2.50000 becomes 2.5. Zero shows as empty. The host total is
        /// refreshed in every case.
        /// </summary>
        private void CommitPrice()
        {
            if (_line == null) return;
            decimal val;
            if (decimal.TryParse((TxtPrice.Text ?? "").Trim(), out val) && val >= 0) _line.Price = val;
            TxtPrice.Text = _line.Price > 0 ? _line.Price.ToString("0.####") : "";
            RefreshAmountText();
            { var p = this.FindAncestor<ReplenishOrderEditControl>(); if (p != null) p.UpdateTotal(); }
        }

        /// <summary>
        /// Works like CommitPrice but for quantity: bad input reverts, and the value is reformatted
        /// with the DocKey decimal preference before amount and total are refreshed.
        /// </summary>
        private void CommitQuantity()
        {
            if (_line == null) return;
            decimal val;
            if (decimal.TryParse((TxtQuantity.Text ?? "").Trim(), out val) && val >= 0)
                _line.Quantity = val;
            TxtQuantity.Text = _line.Quantity > 0 ? RowHostHelper.FormatQty(_line.Quantity, DocKey) : "";
            RefreshAmountText();
            var parent = this.FindAncestor<ReplenishOrderEditControl>();
            if (parent != null) parent.UpdateTotal();
        }

        // 从视觉树向上查找祖先类型
        private T FindAncestor<T>() where T : DependencyObject
        {
            DependencyObject current = this;
            while (current != null)
            {
                if (current is T) return (T)current;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private void BtnInsertRow_Click(object sender, RoutedEventArgs e)
        {
            // Row operations go through RowHostHelper.FindHost and do nothing when no host is
            // found.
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

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            var parent = this.FindAncestor<ReplenishOrderEditControl>();
            // The host receives the line object, not the control.
            if (parent != null) parent.DeleteLine(_line);
        }
    }

    /// <summary>补货单行原型：空行=未填资源</summary>
    public class ReplenishItemLine
    {
        /// <summary>
        /// 0 marks an empty row everywhere in the control.
        /// </summary>
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string Spec { get; set; } = "";
        public string Unit { get; set; } = "";
        /// <summary>
        /// Defaults to 1 and is overwritten with the selected unit's rate.
        /// </summary>
        public decimal ConversionRate { get; set; } = 1;
        public decimal Quantity { get; set; }
        public bool IsPackage { get; set; }
        public decimal Price { get; set; }
        public string SourceNo { get; set; } = "";
        public int SourceItemId { get; set; }
    }
}
