/*
 * Edits one purchase-document row: it mirrors a bound PurchaseItemLine into text boxes and combos,
 * and writes user edits back to that line. A product reaches the row in one of three ways: a paged
 * dropdown list whose pages the parent editor supplies, a multi-select picker dialog, or an exact
 * package-barcode lookup. Each product is prepared with its unit list before any line field
 * changes. Two request counters, _searchRequestId and _unitsRequestId, are bumped to make pending
 * async results stale. The _isUpdating* flags stop handlers from reacting to values the code
 * itself writes. When the parent implements IBackendOrderContext, store and revision snapshots and
 * a row-operation lock add further checks, and Bind must run before most members do anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PurchaseRowControl : UserControl
    {
        /// <summary>后台模式下的单据上下文；桌面页返回 null。</summary>
        private IBackendOrderContext Backend => _parent as IBackendOrderContext;
        /// <summary>
        /// Store scope comes from the backend context when there is one, otherwise from a parent
        /// that implements IStoreScopedEditor; it is null when neither applies, and callers then
        /// pass 0.
        /// </summary>
        private int? PageStoreId => Backend != null ? Backend.StoreId : (_parent as IStoreScopedEditor)?.StoreId;
        /// <summary>
        /// Choosing is refused while the row is read-only or a selection is already in progress. In
        /// backend mode it also needs the context's edit right; desktop pages only check the first
        /// two conditions.
        /// </summary>
        private bool CanChoose => !_isReadOnly && !_selecting && (Backend == null || Backend.CanEdit);
        /// <summary>
        /// Forwarded to the picker window and to the backend package-barcode and per-store product
        /// lookups.
        /// </summary>
        public bool OnlyOnShelf { get; set; } = false;
        /// <summary>
        /// Decides which price of a product seeds the line; when it is null, the product's
        /// CostPrice is used instead.
        /// </summary>
        public Func<ProductItem, double> PickPrice { get; set; }
        private PurchaseItemLine _line;
        private IPurchaseEditParent _parent;
        private bool _isUpdatingBarcode;
        private bool _isUpdatingAmount;        // 金额反算单价时不回写金额
        private bool _isUpdatingUnit;          // 防止填充单位下拉时触发换算
        /// <summary>
        /// Replaced as a whole by FillUnitCombo and bound directly as the unit combo's ItemsSource.
        /// </summary>
        private List<UnitSelection> _currentUnits = new List<UnitSelection>();
        private int _productPageIndex;
        /// <summary>
        /// Starts at 1 so the pager never reports zero pages before the first result arrives.
        /// </summary>
        private int _productPageCount = 1;
        private int _productTotal;
        /// <summary>
        /// True from the moment a page request starts until SetProductPage, popup close or
        /// invalidation. Paging and selecting are ignored meanwhile, so a choice is never made from
        /// a list that is about to be replaced.
        /// </summary>
        private bool _pageLoading;
        private bool _focusListAfterPage;     // 翻页后把焦点移入列表
        private bool _isReadOnly;
        private int _searchRequestId;         // 商品搜索/分页请求令牌
        private int _unitsRequestId;          // 包装单位加载请求令牌
        private bool _selecting;              // 选择中；只锁商品行，不锁整张单据
        /// <summary>
        /// Holds only the current page of results, bound as-is to LstProducts.
        /// </summary>
        private List<ProductItem> _allProducts = new List<ProductItem>();
        /// <summary>
        /// Set while code fills or reselects the expiry fields, so CmbExpiryBatch_SelectionChanged
        /// does not write those programmatic choices back to the line.
        /// </summary>
        private bool _isUpdatingExpiry;
        private bool _expiryDateMode;            // 生产/到期日期手输模式

        /// <summary>
        /// Read by the Loaded hook, quantity formatting, the dropdown template and the picker, so
        /// it must be set before the control loads.
        /// </summary>
        public string DocKey { get; set; } = "";
        /// <summary>
        /// Forwarded unchanged to every MultiUnitHelper.GetUnitsForProductAsync call.
        /// </summary>
        public int PriceMode = -1;

        public PurchaseRowControl()
        {
            InitializeComponent();
            // The click path is wired here because TxtCode_GotFocus deliberately skips opening
            // while the mouse button is down; the popup then opens on button release.
            TxtCode.PreviewMouseLeftButtonUp += TxtCode_PreviewMouseLeftButtonUp;
            Loaded += delegate { ApplyTheme(MainWindow.CurrentIsDarkMode); DocFontSettings.HookRow(this, DocKey); };
            // Bumping the search token on unload means page results that arrive for a removed row
            // fail IsCurrentProductSearch.
            Unloaded += delegate { InvalidateProductSearch(); };
            // Closing the popup by any route makes pending search or page results stale. It also
            // clears the loading flag, so paging works the next time the popup opens.
            ProductPopup.Closed += (s, e) => { _searchRequestId++; _pageLoading = false; };
            CmbUnit.DropDownOpened += delegate
            {
                // In backend mode the full unit list is fetched only when the dropdown opens.
                // Every opening refetches, which is also how a load that failed earlier gets
                // retried.
                if (Backend != null && CanChoose && _line?.ProductId > 0)
                    LoadUnitsForExistingAsync(_line.ProductId, _line.Unit, _line.Barcode, _line.Price);
            };
            PagerBar.PrevRequested += delegate { ChangeProductPage(-1); };
            PagerBar.NextRequested += delegate { ChangeProductPage(1); };
            PopupFlip.EnableFlip(ProductPopup);
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>绑定数据行</summary>
        public void Bind(PurchaseItemLine line, IPurchaseEditParent parent)
        {
            // Unsubscribing first keeps a previously bound line from updating this row's boxes
            // after rebinding.
            if (_line != null)
                _line.PropertyChanged -= Line_PropertyChanged;
            // Makes any unit load still running for the previous line stale, so it cannot fill
            // this combo with another product's units.
            _unitsRequestId++;

            _line = line;
            _parent = parent;

            TxtLineNo.Text = line.LineNo.ToString();
            // The code box shows the product code, falls back to the numeric id when the code is
            // empty, and stays blank when the row has no product.
            TxtCode.Text = line.ProductId > 0
                ? (string.IsNullOrEmpty(line.ProductCode) ? line.ProductId.ToString() : line.ProductCode)
                : "";
            TxtProductName.Text = line.ProductName;
            TxtSpec.Text = line.Spec;
            TxtBarcodeDisplay.Text = line.Barcode;
            TxtCategory.Text = line.CategoryName;
            TxtQuantity.Text = RowHostHelper.FormatQty(line.Quantity, DocKey);
            // A price of zero or less shows as blank. CleanNumericText then reduces the text to
            // digits and at most one dot.
            TxtPrice.Text = line.Price > 0 ? line.Price.ToString("F2") : "";
            CleanNumericText(TxtPrice);
            // Amount is shown as quantity × price, blank when that product is not positive; for
            // example 3 × 2.5 shows "7.50".
            TxtAmount.Text = (line.Quantity * line.Price) > 0
                ? (line.Quantity * line.Price).ToString("F2") : "";
            CleanNumericText(TxtAmount);
            TxtReceived.Text = FormatQtyText(line.ReceivedQty);
            TxtRemarkRow.Text = line.Remark ?? "";
            RefreshExpiryControls();

            // 监听数据变化以刷新显示
            line.PropertyChanged += Line_PropertyChanged;

            // 加载商品的多单位列表。后台模式先只显示已保存单位，展开下拉时再加载。
            if (line.ProductId > 0)
            {
                if (Backend != null)
                {
                    // The single entry is a snapshot of the line's stored unit, so the combo shows
                    // exactly what will be saved until the full list is requested.
                    var saved = SavedUnit();
                    FillUnitCombo(new List<UnitSelection> { saved }, saved);
                }
                else LoadUnitsForExistingAsync(line.ProductId, line.Unit, line.Barcode, line.Price);
            }
        }

        /// <summary>
        /// The box is re-enabled first because WPF does not move focus into a disabled element.
        /// </summary>
        public void FocusCode()
        {
            TxtCode.IsEnabled = true;
            TxtCode.Focus();
            TxtCode.SelectAll();
        }

        /// <summary>作废进行中的单位加载，并恢复为已保存的单位。</summary>
        public void ResetBackendUnits()
        {
            // Any LoadUnitsForExistingAsync still awaiting sees a newer token and discards its
            // list, so the combo reverts to the single saved entry.
            _unitsRequestId++;
            if (_line?.ProductId > 0)
            {
                var saved = SavedUnit();
                FillUnitCombo(new List<UnitSelection> { saved }, saved);
            }
        }

        private UnitSelection SavedUnit()
        {
            // The snapshot carries the line's own price, not a price from the unit list; it is
            // used both to locate the line's unit and as a fallback entry.
            return new UnitSelection
            {
                UnitName = _line.Unit,
                Barcode = _line.Barcode,
                IsPackage = _line.IsPackage,
                ConversionRate = (double)_line.ConversionRate,
                Price = _line.Price
            };
        }

        /// <summary>
        /// 为已绑定的商品拉取多单位列表。
        /// </summary>
        private async Task LoadUnitsForExistingAsync(int productId, string savedUnit, string barcode, double price)
        {
            // Token, line, store and context revisions are captured before any await; afterwards
            // the result is applied only if none of them has moved on.
            int request = ++_unitsRequestId;
            var line = _line;
            int store = PageStoreId ?? 0;
            var context = Backend;
            int revision = context?.StoreRevision ?? 0, view = context?.ViewRevision ?? 0;
            // On failure only the newest request writes a tooltip, so an older failed load cannot
            // overwrite the state of a newer one; reopening the dropdown runs the load again.
            try
            {
                if (context != null)
                {
                    // Without edit rights nothing is fetched and the combo keeps its current
                    // items.
                    if (!context.CanEdit) return;
                    var fresh = await MultiUnitHelper.GetProductForStoreAsync(productId, store);
                    // In backend mode the caller's unit, barcode and price are replaced by the
                    // product's current store values; the price goes through PickPrice, or
                    // lastPurchasePrice when PickPrice is null.
                    savedUnit = fresh.Value<string>("unit") ?? "";
                    barcode = fresh.Value<string>("barcode") ?? "";
                    var freshProduct = new ProductItem
                    {
                        Id = productId,
                        CostPrice = ApiHelper.SafeGetDecimal(fresh["lastPurchasePrice"]),
                        Price = ApiHelper.SafeGetDecimal(fresh["price"]),
                        WholesalePrice = ApiHelper.SafeGetDecimal(fresh["wholesalePrice"])
                    };
                    price = PickPrice != null ? PickPrice(freshProduct) : (double)freshProduct.CostPrice;
                }
                var units = await MultiUnitHelper.GetUnitsForProductAsync(
                    productId, savedUnit, barcode, price, PriceMode, PageStoreId, PageStoreId.HasValue);
                // The result is dropped if a newer unit request started, the row was rebound to
                // another line, or the line's product changed during the await.
                if (request != _unitsRequestId || !ReferenceEquals(_line, line) || line.ProductId != productId) return;
                // Backend results are also dropped when edit rights were lost or the store or view
                // revision changed while loading.
                if (context != null && (!context.CanEdit || revision != context.StoreRevision || view != context.ViewRevision)) return;
                var saved = SavedUnit();
                // The line's unit is found by name, package flag, barcode and a conversion rate
                // equal within 1e-6, because the line stores the rate as decimal while units hold
                // double.
                var selected = units.FirstOrDefault(u => u.UnitName == saved.UnitName && u.IsPackage == saved.IsPackage && u.Barcode == saved.Barcode && Math.Abs(u.ConversionRate - saved.ConversionRate) < 0.000001);
                // If the list lacks the line's unit, the snapshot is appended, so the combo can
                // still show the unit the line currently has.
                if (selected == null) { selected = saved; units.Add(saved); }
                FillUnitCombo(units, selected);
                // A successful load clears any failure tooltip left by an earlier attempt.
                CmbUnit.ToolTip = null;
            }
            catch (Exception ex) { if (request == _unitsRequestId) CmbUnit.ToolTip = "包装单位加载失败，重新展开可重试：" + ex.Message; }
        }

        private void Line_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_line == null) return;
            switch (e.PropertyName)
            {
                case "LineNo": TxtLineNo.Text = _line.LineNo.ToString(); break;
                // Both ProductId and ProductCode changes rebuild the code text with the same
                // fallback used in Bind.
                case "ProductId": TxtCode.Text = _line.ProductId > 0 ? (string.IsNullOrEmpty(_line.ProductCode) ? _line.ProductId.ToString() : _line.ProductCode) : ""; break;
                case "ProductCode": TxtCode.Text = _line.ProductId > 0 ? (string.IsNullOrEmpty(_line.ProductCode) ? _line.ProductId.ToString() : _line.ProductCode) : ""; break;
                case "ProductName": TxtProductName.Text = _line.ProductName; break;
                case "Barcode": TxtBarcodeDisplay.Text = _line.Barcode; break;
                case "Spec": TxtSpec.Text = _line.Spec; break;
                case "CategoryName": TxtCategory.Text = _line.CategoryName; break;
                case "Quantity":
                    TxtQuantity.Text = RowHostHelper.FormatQty(_line.Quantity, DocKey);
                    if (!_isUpdatingAmount) TxtAmount.Text = (_line.Quantity * _line.Price) > 0 ? (_line.Quantity * _line.Price).ToString("F2") : "";
                    break;
                case "Price":
                    TxtPrice.Text = _line.Price > 0 ? _line.Price.ToString("F2") : "";
                    // While CommitAmount rewrites the price, the amount box keeps the user's
                    // figure. For amount 10 and quantity 3 the price becomes 3.33, and recomputing
                    // would show 9.99 instead of 10.
                    if (!_isUpdatingAmount) TxtAmount.Text = (_line.Quantity * _line.Price) > 0 ? (_line.Quantity * _line.Price).ToString("F2") : "";
                    break;
                case "ReceivedQty": TxtReceived.Text = FormatQtyText(_line.ReceivedQty); break;
                case "Remark": TxtRemarkRow.Text = _line.Remark ?? ""; break;
            }
        }

        /// <summary>显示或隐藏已收数量列。</summary>
        public void SetReceivedColumnVisible(bool visible)
        {
            // A hidden column gets width 0 and its border is collapsed; both are needed so neither
            // space nor content remains.
            ColReceived.Width = new GridLength(visible ? 56 : 0);
            BdrReceived.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetRemarkColumnVisible(bool visible)
        {
            ColRemark.Width = new GridLength(visible ? 110 : 0);
            BdrRemark.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>效期双列开关：生产/到期两列按单据需要出现，列宽随之变化。</summary>
        public void SetExpiryColumnsVisible(bool production, bool expiry)
        {
            // The production flag also switches the expiry cell between date text boxes and the
            // batch/mode display.
            _expiryDateMode = production; // 生产/到期两列显示为日期输入模式；出库效期两列显示为下拉批次
            ColProduction.Width = new GridLength(production ? 110 : 0);
            BdrProduction.Visibility = production ? Visibility.Visible : Visibility.Collapsed;
            ColExpiry.Width = new GridLength(expiry ? 132 : 0);
            BdrExpiry.Visibility = expiry ? Visibility.Visible : Visibility.Collapsed;
            RefreshExpiryControls();
        }

        /// <summary>按行效期设置切换显示：日期手输，或从该商品效期批次下拉选。</summary>
        private void RefreshExpiryControls()
        {
            if (_line == null) return;
            // The flag is held while boxes are refilled so the batch combo's selection handler
            // ignores these writes.
            _isUpdatingExpiry = true;
            try
            {
                TxtProductionDate.Text = _line.ProductionDate ?? "";
                TxtExpiryDate.Text = _line.ExpiryDate ?? "";
                bool managed = _line.ExpiryManage == 1;
                int outMode = _line.ExpiryOutMode;
                // In date mode only the text box shows. Otherwise an expiry-managed line shows the
                // batch combo for out mode 1, a fixed label for modes 2 and 3, and nothing for any
                // other mode.
                TxtExpiryDate.Visibility = _expiryDateMode ? Visibility.Visible : Visibility.Collapsed;
                CmbExpiryBatch.Visibility = Visibility.Collapsed;
                TxtExpiryModeText.Visibility = Visibility.Collapsed;
                if (!_expiryDateMode)
                {
                    if (managed && outMode == 1) CmbExpiryBatch.Visibility = Visibility.Visible;
                    else if (managed && outMode == 2) { TxtExpiryModeText.Text = "自动最老"; TxtExpiryModeText.Visibility = Visibility.Visible; }
                    else if (managed && outMode == 3) { TxtExpiryModeText.Text = "不扣减"; TxtExpiryModeText.Visibility = Visibility.Visible; }
                }
            }
            finally { _isUpdatingExpiry = false; }
            // Batches are fetched only after the flag is cleared, and only when the expiry column
            // is visible and the line is in batch mode. The load runs without being awaited.
            if (!_expiryDateMode && BdrExpiry.Visibility == Visibility.Visible && _line.ExpiryManage == 1 && _line.ExpiryOutMode == 1)
                _ = LoadExpiryBatchesAsync();
        }

        /// <summary>按行数据刷新效期显示。</summary>
        public void RefreshExpiryFromLine()
        {
            RefreshExpiryControls();
        }

        /// <summary>读取该商品在当前门店的效期批次，供出库行下拉选用。</summary>
        private async Task LoadExpiryBatchesAsync()
        {
            if (_line == null || _line.ProductId <= 0) return;
            int productId = _line.ProductId, store = PageStoreId ?? 0;
            var line = _line;
            // Any failure, including unparsable JSON, is swallowed and leaves the combo's previous
            // items in place.
            try
            {
                var root = JObject.Parse(await ApiHelper.GetAsync(
                    "/api/expiry/batches?storeId=" + store + "&productId=" + productId));
                // The result is discarded if the row was rebound or its product changed while the
                // request was running.
                if (!ReferenceEquals(_line, line) || line.ProductId != productId) return;
                var data = root["data"] as JArray ?? new JArray();
                var opts = new List<ExpiryOptionItem>();
                foreach (var o in data)
                {
                    int id = ApiHelper.SafeGetInt(o["id"]);
                    // Entries without a positive id are skipped, because id 0 is reserved for the
                    // blank first entry.
                    if (id <= 0) continue;
                    string d = o["expiryDate"]?.ToString() ?? "";
                    // Only the first ten characters are kept, which drops the time part of a
                    // timestamp.
                    if (d.Length > 10) d = d.Substring(0, 10);
                    double qty = ApiHelper.SafeGetDouble(o["quantity"]);
                    // The display text is the date followed by the remaining quantity, formatted
                    // with "0.##" so 12.5 shows "12.5" and 3 shows "3".
                    opts.Add(new ExpiryOptionItem { Id = id, ExpiryDate = d, Quantity = qty, Display = d + " 剩" + qty.ToString("0.##") });
                }
                // The blank entry always comes first. Its text differs depending on whether any
                // batch exists, and selecting it clears the line's batch.
                var blank = new ExpiryOptionItem { Id = 0, ExpiryDate = "", Quantity = 0, Display = opts.Count > 0 ? "请选择效期" : "无可用效期" };
                var combo = new List<ExpiryOptionItem> { blank };
                combo.AddRange(opts);
                // 记录可选批次数，并尽量保留已选批次。
                line.ExpiryOptionsCount = opts.Count;
                _isUpdatingExpiry = true;
                try
                {
                    CmbExpiryBatch.ItemsSource = combo;
                    ExpiryOptionItem keep = null;
                    // A previously chosen batch is kept if it is still listed; otherwise exactly
                    // one available batch is picked automatically, and anything else leaves the
                    // blank entry selected.
                    if (line.ExpiryBatchId > 0) keep = combo.FirstOrDefault(o => o.Id == line.ExpiryBatchId);
                    if (keep == null && opts.Count == 1) keep = opts[0];
                    CmbExpiryBatch.SelectedItem = keep ?? blank;
                    // Only a kept or auto-picked batch is written back to the line; a blank
                    // selection leaves the line's batch fields untouched here.
                    if (keep != null) { line.ExpiryBatchId = keep.Id; line.ExpiryDate = keep.ExpiryDate; }
                }
                finally { _isUpdatingExpiry = false; }
            }
            catch { }
        }

        /// <summary>
        /// ToString returns Display, which is what the combo shows for each entry when no item
        /// template is given.
        /// </summary>
        private sealed class ExpiryOptionItem
        {
            public int Id { get; set; }
            public string ExpiryDate { get; set; } = "";
            public double Quantity { get; set; }
            public string Display { get; set; } = "";
            public override string ToString() => Display;
        }

        /// <summary>
        /// Holds the product, its unit list and the chosen unit, all gathered before any line field
        /// is written. A failure while preparing therefore leaves the row unchanged.
        /// </summary>
        private sealed class PreparedProduct
        {
            public ProductItem Product;
            public List<UnitSelection> Units;
            public UnitSelection Unit;
        }

        private void CmbExpiryBatch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingExpiry || _line == null) return;
            if (CmbExpiryBatch.SelectedItem is ExpiryOptionItem o)
            {
                _line.ExpiryBatchId = o.Id;
                // Id 0 is the blank entry, so choosing it clears the line's expiry date.
                _line.ExpiryDate = o.Id > 0 ? o.ExpiryDate : "";
            }
        }

        /// <summary>日期框获焦即全选；失焦或回车后做绝对/推算换算。</summary>
        private void TxtDate_GotFocus(object sender, RoutedEventArgs e) { if (sender is TextBox t) t.SelectAll(); }
        /// <summary>
        /// The box that lost focus decides the direction of the link: production drives expiry, or
        /// expiry drives production.
        /// </summary>
        private void TxtDate_LostFocus(object sender, RoutedEventArgs e) { ApplyExpiryDateLink(sender == TxtProductionDate); }
        private void TxtDate_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            bool fromProduction = sender == TxtProductionDate;
            // On Enter the dates are linked first and focus then moves to quantity; the key is
            // marked handled so it goes no further.
            ApplyExpiryDateLink(fromProduction);
            e.Handled = true;
            FocusQuantity();
        }

        /// <summary>
        /// Writes both normalized dates to the line. When shelf-life days are known and the edited
        /// date parses, the other date is derived from it: with 365 days, production plus 365 gives
        /// expiry, and expiry minus 365 gives production.
        /// </summary>
        private void ApplyExpiryDateLink(bool fromProduction)
        {
            if (_line == null || !_expiryDateMode) return;
            string p = NormalizeDateText(TxtProductionDate.Text), x = NormalizeDateText(TxtExpiryDate.Text);
            // With no positive shelf life the two dates are stored independently, exactly as typed
            // and normalized.
            int shelf = _line.ShelfLifeDays;
            if (shelf > 0)
            {
                if (DateTime.TryParse(fromProduction ? p : x, out var d))
                {
                    if (fromProduction) { x = d.AddDays(shelf).ToString("yyyy-MM-dd"); TxtExpiryDate.Text = x; }
                    else { p = d.AddDays(-shelf).ToString("yyyy-MM-dd"); TxtProductionDate.Text = p; }
                }
            }
            _line.ProductionDate = p;
            _line.ExpiryDate = x;
        }

        private static string NormalizeDateText(string s)
        {
            // Null becomes empty. Eight digits are split 4-2-2 with dashes, any text
            // DateTime.TryParse accepts becomes yyyy-MM-dd, and unparsable text is returned
            // trimmed but otherwise as typed.
            s = (s ?? "").Trim();
            if (s.Length == 8 && s.All(char.IsDigit)) s = s.Substring(0, 4) + "-" + s.Substring(4, 2) + "-" + s.Substring(6, 2);
            return DateTime.TryParse(s, out var d) ? d.ToString("yyyy-MM-dd") : s;
        }

        /// <summary>
        /// 设置可选列的显示：宽度为 0 即隐藏。
        /// </summary>
        public void SetDisplayColumns(bool showBarcode, bool showCategory, bool showUnit, bool showPrice, bool showAmount)
        {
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

        private static string FormatQtyText(double v)
        {
            // Zero or negative shows blank, whole values drop decimals (5.0 gives "5"), and
            // fractions keep up to two places (2.5 gives "2.5").
            if (v <= 0) return "";
            if (v == Math.Floor(v)) return ((long)v).ToString();
            return v.ToString("0.##");
        }

        public void SyncToLine()
        {
            if (_line == null) return;
            // Unparsable quantity or price text leaves the line value as it was. Quantity is
            // rounded to 4 places. Remark and both dates are always overwritten, and neither the
            // amount nor the totals are recalculated here.
            if (double.TryParse((TxtQuantity.Text ?? "").Trim(), out double qty))
                _line.Quantity = Math.Round(qty, 4);
            if (double.TryParse(TxtPrice.Text, out double p))
                _line.Price = p;
            _line.Remark = TxtRemarkRow.Text ?? "";
            _line.ProductionDate = NormalizeDateText(TxtProductionDate.Text);
            _line.ExpiryDate = NormalizeDateText(TxtExpiryDate.Text);
        }

        public void SetBarcodeEnabled(bool enabled)
        {
            // The code box stays enabled in both states; the flag only toggles the hint, the
            // quick-pick button and the numeric boxes.
            TxtCode.IsEnabled = true;
            TxtBarcodeHint.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            BtnQuickPick.IsEnabled = enabled;
            TxtQuantity.IsEnabled = enabled;
            TxtPrice.IsEnabled = enabled;
            TxtAmount.IsEnabled = enabled;
        }

        /// <summary>进入只读（已审核/作废）：阻断一切输入与选择。</summary>
        public void SetReadOnly()
        {
            // Besides locking the controls, this makes CanChoose false, which stops popup opening,
            // paging, unit changes and selection, and it keeps the delete button hidden on hover.
            _isReadOnly = true;
            TxtCode.IsReadOnly = true;
            TxtCode.IsHitTestVisible = false;
            TxtCode.IsTabStop = false;
            TxtBarcodeHint.Visibility = Visibility.Collapsed;
            BtnQuickPick.Visibility = Visibility.Collapsed;
            CmbUnit.IsEnabled = false;
            TxtQuantity.IsReadOnly = true;
            TxtQuantity.IsTabStop = false;
            TxtPrice.IsReadOnly = true;
            TxtPrice.IsTabStop = false;
            TxtAmount.IsReadOnly = true;
            TxtAmount.IsTabStop = false;
            TxtRemarkRow.IsReadOnly = true;
            TxtRemarkRow.IsTabStop = false;
            TxtProductionDate.IsReadOnly = true;
            TxtProductionDate.IsTabStop = false;
            TxtExpiryDate.IsReadOnly = true;
            TxtExpiryDate.IsTabStop = false;
            CmbExpiryBatch.IsEnabled = false;
            BtnDeleteRow.Visibility = Visibility.Collapsed;
            ProductPopup.IsOpen = false;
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

        public void FocusPrice()
        {
            TxtPrice.Focus();
            TxtPrice.SelectAll();
        }

        public void FocusAmount()
        {
            TxtAmount.Focus();
            TxtAmount.SelectAll();
        }

        // ---- 单位 / 包装 ----

        /// <summary>把可选单位（小单位+每个包装）填进下拉，并按行存储值定位；未定位则选第一项。</summary>
        private void FillUnitCombo(List<UnitSelection> units, UnitSelection toSelect)
        {
            // The flag keeps CmbUnit_SelectionChanged from treating this programmatic selection as
            // a user unit change that would reprice the line.
            _isUpdatingUnit = true;
            _currentUnits = units ?? new List<UnitSelection>();
            CmbUnit.ItemsSource = _currentUnits;
            // The combo is disabled when read-only or when there are no units to choose from.
            CmbUnit.IsEnabled = !_isReadOnly && _currentUnits.Count > 0;
            CmbUnit.SelectedItem = toSelect ?? _currentUnits.FirstOrDefault();
            _isUpdatingUnit = false;
        }

        private void CmbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user-driven changes on a bound, choosable row get through to repricing.
            if (_isUpdatingUnit || _line == null || !CanChoose) return;
            if (CmbUnit.SelectedItem is UnitSelection u) ApplyUnitSelection(u);
        }

        /// <summary>切换单位/包装时按换算比重算本单位价（数量保持不变）。</summary>
        private void ApplyUnitSelection(UnitSelection u)
        {
            // Makes any unit list still loading stale, so it cannot replace the user's choice
            // after it arrives.
            _unitsRequestId++;
            // The base unit counts as rate 1 and a package uses its own conversion rate; a zero or
            // negative rate stops the switch before any division happens.
            double oldRate = _line.IsPackage ? (double)_line.ConversionRate : 1.0;
            double newRate = u.IsPackage ? u.ConversionRate : 1.0;
            if (oldRate <= 0 || newRate <= 0) return;
            // The price is rescaled per unit: 2.00 per piece becomes 24.00 for a box of 12, and
            // back again gives 24 / 12 × 1 = 2.00. The rescaled price is used only for reference
            // prices; otherwise backend rows always take the unit's price, and desktop rows take
            // it only when it is positive.
            double newPrice = _line.Price / oldRate * newRate;
            _line.Unit = u.UnitName;
            _line.ConversionRate = (decimal)u.ConversionRate;
            _line.IsPackage = u.IsPackage;
            _line.Barcode = u.Barcode;
            // 参照价按换算比折算；其余情况采用所选单位的价格。
            if (_line.PriceFromReference) _line.Price = newPrice;
            else if (Backend != null || u.Price > 0) _line.Price = u.Price;
            // The quantity is not touched here; only the price changes, so the document total is
            // refreshed.
            _parent?.UpdateTotal();
        }

        // 编码框获焦即打开商品下拉、随输随搜；鼠标点击由抬起事件处理。
        private void TxtCode_GotFocus(object sender, RoutedEventArgs e)
        {
            // Read-only rows and an already open popup are left alone.
            if (_isReadOnly) return;
            if (ProductPopup.IsOpen) return;
            // With the button pressed, opening is left to the mouse-up handler, so clicking or
            // drag-selecting text is not disturbed by the popup.
            if (Mouse.LeftButton == MouseButtonState.Pressed) return; // 点击/拖选由预览点击链路处理
            OpenProductPopup();
        }

        private void TxtCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { }

        private void TxtCode_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isReadOnly) return;
            // Deferred until the current input processing finishes. The conditions are checked
            // again because focus or the popup state may have changed by then.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isReadOnly) return;
                if (ProductPopup.IsOpen) return;
                if (!TxtCode.IsFocused) return;
                OpenProductPopup();
            }));
        }

        /// <summary>打开商品下拉：编码为空时加载默认商品，否则按编码搜索。</summary>
        public void OpenProductPopup()
        {
            if (!CanChoose || _parent == null || _line == null) return;
            // Products can only be chosen after a supplier is set; otherwise focus is sent to the
            // supplier field instead.
            if (!_parent.IsSupplierSelected()) { _parent.FocusSupplier(); return; }
            ProductDropdownTemplate.Apply(LstProducts, DocKey);
            string search = (TxtCode.Text ?? "").Trim();
            // An empty code box asks the parent for default products, while typed text starts a
            // search at page 0.
            if (string.IsNullOrEmpty(search))
                _parent.LoadDefaultProducts(this);
            else _parent.SearchProductsForRow(_line, search, 0);
            ProductPopup.IsOpen = true;
        }

        /// <summary>新的商品请求开始：忽略旧请求，清空列表，避免“上一页/下一页”错乱</summary>
        public int BeginProductSearch()
        {
            // Returns a new token for the caller to check with IsCurrentProductSearch when results
            // arrive. A later Begin, popup close, unload or invalidation makes the token stale.
            _searchRequestId++;
            _pageLoading = true;
            LstProducts.ItemsSource = null;
            PagerBar.SetLoading(true);
            TxtSearchHint.Text = "正在查询…";
            TxtSearchHint.Visibility = Visibility.Visible;
            return _searchRequestId;
        }

        public bool IsCurrentProductSearch(int request) => request == _searchRequestId;

        /// <summary>锁单、换店或重读单据前立即让旧商品请求失效。</summary>
        public void InvalidateProductSearch()
        {
            // Besides invalidating, this also closes the popup and clears the list, so no stale
            // row can be picked.
            _searchRequestId++;
            ProductPopup.IsOpen = false;
            LstProducts.ItemsSource = null;
            _pageLoading = false;
        }

        /// <summary>
        /// A page count below 1 is treated as 1; the loading flag is cleared so paging and
        /// selection are allowed again.
        /// </summary>
        public void SetProductPage(List<ProductItem> products, int pageIndex, int pageCount, int total, string emptyHint = null)
        {
            _allProducts = products ?? new List<ProductItem>();
            _productPageIndex = pageIndex;
            _productPageCount = pageCount < 1 ? 1 : pageCount;
            _productTotal = total;
            _pageLoading = false;

            RenderProductPage(emptyHint);

            // 翻页后把焦点移入列表
            if (_focusListAfterPage)
            {
                _focusListAfterPage = false;
                FocusProductListItem();
            }
        }

        private void RenderProductPage(string emptyHint)
        {
            // The index is clamped into range: index 5 with 3 pages becomes 2, and any negative
            // index becomes 0.
            if (_productPageIndex >= _productPageCount) _productPageIndex = _productPageCount - 1;
            if (_productPageIndex < 0) _productPageIndex = 0;

            LstProducts.ItemsSource = _allProducts;
            // The first item is preselected so Enter in the code box or list picks it directly.
            if (_allProducts.Count > 0) LstProducts.SelectedIndex = 0;
            else LstProducts.UnselectAll();

            PagerBar.Update(_productPageIndex, _productPageCount, _productTotal);

            if (_allProducts.Count == 0)
            {
                bool hasHint = !string.IsNullOrEmpty(emptyHint);
                TxtSearchHint.Text = hasHint ? emptyHint : "未找到匹配商品";
                // A hint supplied by the caller and the default "not found" text are drawn in
                // different colours.
                TxtSearchHint.Foreground = (Brush)new BrushConverter().ConvertFromString(hasHint ? "#D97706" : "#999999");
                TxtSearchHint.Visibility = Visibility.Visible;
            }
            else
            {
                TxtSearchHint.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A request outside the page range, such as delta −1 on page 0, is ignored, as is any
        /// request while a page is still loading.
        /// </summary>
        private void ChangeProductPage(int delta, bool focusListAfter = false)
        {
            if (!CanChoose) return;
            if (_pageLoading || _parent == null || _line == null) return;
            int newIndex = _productPageIndex + delta;
            if (newIndex < 0 || newIndex >= _productPageCount) return;

            // Marking the page as loading before the request keeps repeated PageUp/PageDown
            // presses from stacking requests.
            _pageLoading = true;
            _focusListAfterPage = focusListAfter;
            PagerBar.SetLoading(true);
            string search = (TxtCode.Text ?? "").Trim();
            if (string.IsNullOrEmpty(search))
                _parent.LoadDefaultProducts(this, newIndex);
            else _parent.SearchProductsForRow(_line, search, newIndex);
        }

        /// <summary>翻页后焦点落在商品列表第一项。</summary>
        private void FocusProductListItem()
        {
            // Deferred because list item containers exist only after layout; if the first one
            // still is not generated, focus stays where it is.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var item = (ListBoxItem)LstProducts.ItemContainerGenerator.ContainerFromIndex(0);
                if (item != null) item.Focus();
            }));
        }

        // ---- 数字输入限制 ----

        private void TxtNumeric_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb) tb.SelectAll();
        }

        private void TxtNumeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is TextBox tb)) { e.Handled = true; return; }
            // Only digits and a dot pass, and a second dot is refused when the text already holds
            // one.
            if (!char.IsDigit(e.Text[0]) && e.Text != ".") { e.Handled = true; return; }
            if (e.Text == ".")
            {
                int count = 0;
                foreach (var c in tb.Text) { if (c == '.') count++; }
                if (count >= 1) e.Handled = true;
            }
        }

        private void TxtPrice_TextChanged(object sender, TextChangedEventArgs e) => CleanNumericText(sender as TextBox);

        private void TxtAmount_TextChanged(object sender, TextChangedEventArgs e) => CleanNumericText(sender as TextBox);

        private void TxtNumeric_TextChanged(object sender, TextChangedEventArgs e) => CleanNumericText(sender as TextBox);

        /// <summary>清洗粘贴进来的非数字字符，只保留数字和首个小数点。</summary>
        private void CleanNumericText(TextBox tb)
        {
            // Catches pasted or programmatic text: "1a2.3.4" becomes "12.34". The caret is kept
            // within the new length, and the re-raised TextChanged then finds nothing left to
            // change.
            string s = tb.Text;
            if (string.IsNullOrEmpty(s)) return;
            string cleaned = "";
            bool hasDot = false;
            foreach (char c in s)
            {
                if (char.IsDigit(c)) { cleaned += c; }
                else if (c == '.' && !hasDot) { cleaned += c; hasDot = true; }
            }
            if (cleaned != s)
            {
                int caret = tb.CaretIndex;
                tb.Text = cleaned;
                tb.CaretIndex = Math.Min(caret, cleaned.Length);
            }
        }

        // ---- 商品编码输入 ----

        private void TxtCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Code writes made with _isUpdatingBarcode set, such as filling a product, do not
            // start a search.
            if (_line == null || _isUpdatingBarcode || !CanChoose) return;
            if (!string.IsNullOrEmpty(TxtCode.Text))
                TxtBarcodeHint.Visibility = Visibility.Collapsed;

            // 只在下拉已开时联动过滤；下拉由焦点事件统一打开，输入不抢开
            if (ProductPopup.IsOpen)
            {
                string search = (TxtCode.Text ?? "").Trim();
                _parent?.SearchProductsForRow(_line, search, 0);
            }
        }

        /// <summary>
        /// The handler is async void because Enter can await a package-barcode lookup.
        /// </summary>
        private async void TxtCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_parent == null || _line == null) return;

            // Down moves into the list only when the popup shows items; the item is focused after
            // layout.
            if (e.Key == Key.Down)
            {
                if (ProductPopup.IsOpen && LstProducts.Items.Count > 0)
                {
                    e.Handled = true;
                    LstProducts.SelectedIndex = 0;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var item = (ListBoxItem)LstProducts.ItemContainerGenerator.ContainerFromIndex(0);
                        if (item != null) item.Focus();
                    }));
                }
            }
            else if (e.Key == Key.Return)
            {
                e.Handled = true;
                // Enter without a supplier only moves focus to the supplier field.
                if (!_parent.IsSupplierSelected()) { _parent.FocusSupplier(); return; }
                // Enter selects the highlighted product, tries the text as a package barcode when
                // the open list is empty, or opens the popup when it is closed.
                if (ProductPopup.IsOpen && LstProducts.SelectedItem != null)
                {
                    SelectCurrentProduct();
                }
                else if (ProductPopup.IsOpen && LstProducts.Items.Count == 0)
                {
                    // 商品搜索没有结果 → 尝试把整串当包装条码精确匹配
                    await TryPackageBarcodeLookup();
                }
                else if (!ProductPopup.IsOpen)
                {
                    OpenProductPopup();
                    if (LstProducts.Items.Count == 0) await TryPackageBarcodeLookup();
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
                if (ProductPopup.IsOpen)
                {
                    ProductPopup.IsOpen = false;
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Tab)
            {
                // Tab closes the popup but is not handled, so normal focus navigation still
                // happens.
                ProductPopup.IsOpen = false;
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
                ProductPopup.IsOpen = false;
                TxtCode.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Up && LstProducts.SelectedIndex == 0)
            {
                // Up on the first item returns focus to the code box.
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
            // Tab：交给控件默认键盘导航，不设 Handled
        }

        private void LstProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentProduct();
        }

        private async void SelectCurrentProduct()
        {
            // Ignored while a page is loading, so a product is never chosen from a list that is
            // being replaced.
            if (!CanChoose || _pageLoading || !(LstProducts.SelectedItem is ProductItem item)) return;
            string keyword = (TxtCode.Text ?? "").Trim();
            try { await FillWithProductAsync(item, keyword); }
            catch (Exception ex)
            {
                // In backend mode the error is shown only while the context is still active.
                if (Backend == null || Backend.IsActive) MessageBox.Show("商品读取失败，未替换原行：" + ex.Message);
            }
        }

        /// <summary>
        /// 编码框应急：商品列表没结果时尝试把整串视为包装条码精确查找。
        /// 找到则自动切到对应包装，行显示切换后的商品。
        /// </summary>
        private async Task TryPackageBarcodeLookup()
        {
            // An empty code box, a non-choosable row or a loading page makes this do nothing.
            string keyword = (TxtCode.Text ?? "").Trim();
            if (!CanChoose || _pageLoading || string.IsNullOrEmpty(keyword)) return;
            // Backend rows use a separate store-scoped path that takes the row lock and the stale
            // checks.
            if (Backend != null) { await FillBackendPackageAsync(keyword); return; }
            try
            {
                var json = await ApiHelper.GetAsync("/api/packages/lookup?barcode=" + Uri.EscapeDataString(keyword));
                var root = JObject.Parse(json);
                // Anything other than success with a data object leaves the row untouched.
                if (root["success"]?.Value<bool>() == true && root["data"] is JObject data)
                {
                    int productId = data.Value<int>("productId");
                    string productName = data.Value<string>("productName") ?? "";
                    string packageUnit = data.Value<string>("packageUnit") ?? "";
                    // A missing conversion rate is treated as 1.
                    int rate = data.Value<int?>("conversionRate") ?? 1;
                    double packagePrice = data.Value<double?>("packagePrice") ?? 0;

                    bool sameProduct = _line.ProductId == productId;
                    // The same product with a positive price keeps that price; any other case
                    // takes the package price.
                    double linePrice = (!sameProduct || _line.Price <= 0) ? packagePrice : _line.Price;
                    // The unit list is built with this package as the saved unit so the combo can
                    // select it. It is read before the line changes, so a failure leaves the line as it was.
                    var units = await MultiUnitHelper.GetUnitsForProductAsync(productId, packageUnit, keyword, linePrice, PriceMode, PageStoreId, PageStoreId.HasValue);

                    // From here on the line is changed synchronously, with the code box's
                    // search-on-type suppressed by the flag.
                    ProductPopup.IsOpen = false;
                    _isUpdatingBarcode = true;
                    _line.ProductId = productId;
                    _line.ProductCode = data.Value<string>("productCode") ?? "";
                    _line.ProductName = productName;
                    // A different product clears spec, category, the reference-price flag and all
                    // expiry data, then refreshes the expiry display.
                    if (!sameProduct)
                    {
                        _line.Spec = "";
                        _line.CategoryName = "";
                        _line.PriceFromReference = false;
                        _line.ProductionDate = "";
                        _line.ExpiryDate = "";
                        _line.ExpiryBatchId = 0;
                        _line.ExpiryManage = 0;
                        _line.ShelfLifeDays = 0;
                        _line.ExpiryOutMode = 0;
                        RefreshExpiryControls();
                    }
                    _line.Unit = packageUnit;
                    _line.IsPackage = true;
                    _line.ConversionRate = rate;
                    _line.Barcode = keyword;
                    // A matched package always sets quantity to 1.
                    _line.Quantity = 1;
                    _line.Price = linePrice;

                    // The combo selects the package unit by name, or the first unit when no name
                    // matches.
                    var sel = units.FirstOrDefault(u => u.UnitName == packageUnit) ?? units.FirstOrDefault();
                    FillUnitCombo(units, sel);
                    TxtQuantity.Text = RowHostHelper.FormatQty(_line.Quantity, DocKey);
                    TxtPrice.Text = _line.Price.ToString("F2");
                    CleanNumericText(TxtPrice);
                    // Unlike elsewhere, the amount is written even when it is zero.
                    TxtAmount.Text = (_line.Quantity * _line.Price).ToString("F2");
                    CleanNumericText(TxtAmount);
                    _isUpdatingBarcode = false;
                    _parent.OnLineFilled(_line);
                    // Focus moves to price, not quantity, after the current input processing
                    // finishes.
                    Dispatcher.BeginInvoke(new Action(() => FocusPrice()));
                }
            }
            catch { /* 包装条码未命中则保持原输入，不打扰 */ }
        }

        // ---- 数量/价格回车跳转 ----

        /// <summary>数量支持从键盘直接输入 + 或 -（每次 ±1），随后提交到行对象。</summary>
        private void TxtQuantity_KeyDown(object sender, KeyEventArgs e)
        {
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 1m)) { e.Handled = true; CommitQuantity(); return; }
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CommitQuantity();
                // Enter commits the quantity, then lets the parent decide where focus goes next.
                _parent?.FocusPriceOf(_line);
            }
        }

        private void TxtQuantity_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitQuantity();
        }

        private void CommitQuantity()
        {
            if (_line == null) return;
            // Negative or unparsable text keeps the previous quantity, and the box is rewritten
            // from the line, so invalid text reverts.
            if (double.TryParse((TxtQuantity.Text ?? "").Trim(), out double qty) && qty >= 0)
                _line.Quantity = Math.Round(qty, 4);
            TxtQuantity.Text = RowHostHelper.FormatQty(_line.Quantity, DocKey);
            TxtAmount.Text = (_line.Quantity * _line.Price) > 0 ? (_line.Quantity * _line.Price).ToString("F2") : "";
            _parent?.UpdateTotal();
        }

        private void TxtPrice_KeyDown(object sender, KeyEventArgs e)
        {
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 0.01m)) { e.Handled = true; CommitPrice(); return; }
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CommitPrice();
                _parent?.OnEnterFromPrice(_line);
            }
        }

        private void TxtPrice_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitPrice();
        }

        private void CommitPrice()
        {
            if (_line == null) return;
            // Negative or unparsable price text is ignored, and the box shows the line's price
            // again.
            if (double.TryParse(TxtPrice.Text, out double price) && price >= 0)
                _line.Price = price;
            TxtPrice.Text = _line.Price > 0 ? _line.Price.ToString("F2") : "";
            TxtAmount.Text = (_line.Quantity * _line.Price) > 0
                ? (_line.Quantity * _line.Price).ToString("F2") : "";
            _parent?.UpdateTotal();
        }

        private void TxtAmount_KeyDown(object sender, KeyEventArgs e)
        {
            if (RowHostHelper.HandlePlusMinus(sender as TextBox, e, 0.01m)) { e.Handled = true; CommitAmount(); return; }
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CommitAmount();
                _parent?.OnEnterFromAmount(_line);
            }
        }

        private void TxtAmount_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitAmount();
        }

        /// <summary>金额联动单价：录入实际金额 ÷ 数量 ＝ 本单价。
        /// 数量为 0 或金额无效则不动单价。</summary>
        private void CommitAmount()
        {
            if (_line == null) return;
            // The price is derived only for a positive amount and a positive quantity. Amount 10
            // with quantity 3 gives 3.33, and the amount box keeps 10.
            if (double.TryParse(TxtAmount.Text, out double amt) && amt >= 0 && _line.Quantity > 0 && amt > 0)
            {
                _isUpdatingAmount = true;
                _line.Price = Math.Round(amt / _line.Quantity, 2);
                _isUpdatingAmount = false;
                TxtPrice.Text = _line.Price > 0 ? _line.Price.ToString("F2") : "";
            }
            // The total is refreshed even when the price was left unchanged.
            _parent?.UpdateTotal();
        }

        // ---- 放货按钮 ----

        private async void BtnQuickPick_Click(object sender, RoutedEventArgs e)
        {
            if (!CanChoose || _parent == null || _line == null) return;
            if (!_parent.IsSupplierSelected()) { _parent.FocusSupplier(); return; }
            // Takes the row lock, making CanChoose false for the duration of the picker.
            if (!TryBeginSelection()) return;

            var context = Backend;
            int store = context?.StoreId ?? 0, revision = context?.StoreRevision ?? 0, view = context?.ViewRevision ?? 0;
            // Read after TryBeginSelection bumped the token, so only a later change makes the
            // selection stale.
            int request = _unitsRequestId;
            bool locked = true;
            try
            {
                // In backend mode the picker is bound to the captured store and requires one.
                var picker = new ProductPickerWindow { AllowMultiSelect = true, DocKey = DocKey ?? "", StoreId = store, RequireStore = context != null, OnlyOnShelf = OnlyOnShelf, Owner = Window.GetWindow(this) };
                var ok = picker.ShowDialog();

                if (ok != true) return;

                // A multi-selection is preferred, then the single selection, then an empty list.
                var products = picker.SelectedProducts?.Count > 0
                    ? picker.SelectedProducts
                    : (picker.SelectedProduct != null ? new List<ProductItem> { picker.SelectedProduct } : new List<ProductItem>());

                var prepared = new List<PreparedProduct>();
                foreach (var product in products)
                    prepared.Add(await PrepareProductAsync(product, null, store, false));
                // A stale result returns without filling anything; the finally block releases the
                // lock.
                if (!SelectionCurrent(request, store, revision, view)) return;

                // The lock is released before rows are filled, and locked is cleared so finally
                // does not release it a second time.
                EndSelection();
                locked = false;
                var row = this;
                // The first product fills this row, and each further product goes into the next
                // row. A new row is inserted after the current one when the next row is missing or
                // already holds a product.
                for (int i = 0; i < prepared.Count; i++)
                {
                    row.ApplyPreparedProduct(prepared[i]);
                    row._parent.OnLineFilled(row._line);
                    if (i == prepared.Count - 1) break;
                    var next = row.NextRow();
                    if (next == null || next.HasProduct)
                    {
                        RowHostHelper.FindHost(row)?.InsertRowAfter(row);
                        next = row.NextRow();
                    }
                    // If insertion produced no row, the exception is caught below and shown as a
                    // selection failure.
                    if (next == null) throw new InvalidOperationException("无法插入商品行");
                    row = next;
                }
                // Focus ends on the quantity of the last row filled.
                if (prepared.Count > 0) row.FocusQuantity();
            }
            catch (Exception ex)
            {
                if (context == null || context.IsActive) MessageBox.Show("选择商品失败：" + ex.Message);
            }
            finally { if (locked) EndSelection(); }
        }

        /// <summary>以指定商品填充本行，成功后通知所属页面并把焦点移到数量。</summary>
        public async Task FillWithProductAsync(ProductItem item, string input = null)
        {
            // Returns without doing anything when unbound, when the item is null, or when the row
            // lock cannot be taken.
            if (_line == null || item == null || !TryBeginSelection()) return;
            int store = Backend?.StoreId ?? 0, revision = Backend?.StoreRevision ?? 0, view = Backend?.ViewRevision ?? 0;
            int request = _unitsRequestId;
            bool applied = false;
            try
            {
                var prepared = await PrepareProductAsync(item, input, store);
                if (!SelectionCurrent(request, store, revision, view)) return;
                ApplyPreparedProduct(prepared);
                applied = true;
            }
            finally { EndSelection(); }
            // The parent is notified and focus moves only after the lock is released, and only
            // when the product was actually applied.
            if (applied) { _parent?.OnLineFilled(_line); FocusQuantity(); }
        }

        private bool TryBeginSelection()
        {
            if (!CanChoose || _line == null) return false;
            // In backend mode the context must grant a row operation before the row locks itself.
            if (Backend != null && !Backend.TryBeginRowOperation()) return false;
            _selecting = true;
            // The bump and the invalidation discard any unit load and product page that is still
            // in flight.
            _unitsRequestId++;
            InvalidateProductSearch();
            return true;
        }

        private void EndSelection()
        {
            _selecting = false;
            Backend?.EndRowOperation();
        }

        private bool SelectionCurrent(int request, int store, int revision, int view)
        {
            // Current means no other code bumped the units token, for example a rebind, a unit
            // change or a reset. For backend rows it also means the context is active with the
            // same store and revisions as captured.
            return request == _unitsRequestId && (Backend == null || Backend.IsActive && Backend.StoreId == store && Backend.StoreRevision == revision && Backend.ViewRevision == view);
        }

        private async Task<PreparedProduct> PrepareProductAsync(ProductItem item, string input, int store, bool requirePackage = false)
        {
            double price = PickPrice != null ? PickPrice(item) : (double)item.CostPrice;
            var units = await MultiUnitHelper.GetUnitsForProductAsync(item.Id, item.Unit, item.Barcode, price, PriceMode, PageStoreId, PageStoreId.HasValue);
            // A package whose barcode equals the typed input wins. Otherwise the first unit is
            // used, unless a package is required, in which case no match means failure.
            var unit = units.FirstOrDefault(u => u.IsPackage && !string.IsNullOrEmpty(input) && u.Barcode == input)
                ?? (requirePackage ? null : units.FirstOrDefault());
            // A conversion rate that is not positive and finite, or a price that is negative or
            // not finite, throws before the line is touched.
            if (unit == null || unit.ConversionRate <= 0 || double.IsNaN(unit.ConversionRate) || double.IsInfinity(unit.ConversionRate)) throw new InvalidOperationException("商品包装单位无效");
            if (unit.Price < 0 || double.IsNaN(unit.Price) || double.IsInfinity(unit.Price)) throw new InvalidOperationException("商品门店价格无效");
            return new PreparedProduct { Product = item, Units = units, Unit = unit };
        }

        private void ApplyPreparedProduct(PreparedProduct prepared)
        {
            var item = prepared.Product;
            var unit = prepared.Unit;
            // Decided before ProductId is overwritten; it controls whether price and expiry data
            // survive.
            bool sameProduct = _line.ProductId == item.Id;
            _isUpdatingBarcode = true;
            // Keeps any unit load started for the previous product from overwriting the combo.
            _unitsRequestId++;
            try
            {
                _line.ProductId = item.Id;
                _line.ProductCode = item.ProductCode;
                _line.ProductName = item.Name;
                _line.Spec = item.Spec;
                _line.CategoryName = item.CategoryName;
                _line.Unit = unit.UnitName;
                _line.ConversionRate = (decimal)unit.ConversionRate;
                _line.IsPackage = unit.IsPackage;
                _line.Barcode = unit.Barcode;
                // A different product clears the reference-price flag and the dates and batch,
                // while the expiry settings are always taken from the item.
                if (!sameProduct) { _line.PriceFromReference = false; _line.ProductionDate = ""; _line.ExpiryDate = ""; _line.ExpiryBatchId = 0; }
                _line.ExpiryManage = item.ExpiryManage;
                _line.ShelfLifeDays = item.ShelfLifeDays;
                _line.ExpiryOutMode = item.ExpiryOutMode;
                RefreshExpiryControls();
                // The same product keeps a positive price; otherwise the chosen unit's price is
                // used.
                if (!sameProduct || _line.Price <= 0) _line.Price = unit.Price;
                // The quantity is raised to 1 only when it is zero or less; an existing quantity
                // is kept.
                if (_line.Quantity <= 0) _line.Quantity = 1;
                FillUnitCombo(prepared.Units, unit);
            }
            finally { _isUpdatingBarcode = false; }
        }

        private async Task FillBackendPackageAsync(string barcode)
        {
            if (!TryBeginSelection()) return;
            int store = Backend.StoreId, revision = Backend.StoreRevision, view = Backend.ViewRevision;
            int request = _unitsRequestId;
            bool applied = false;
            try
            {
                var root = JObject.Parse(await ApiHelper.GetAsync("/api/packages/lookup?barcode=" + Uri.EscapeDataString(barcode) + "&storeId=" + store + (OnlyOnShelf ? "&onlyOnShelf=1" : "")));
                // An unsuccessful response throws with the server's error text when one is given.
                if (root.Value<bool?>("success") != true) throw new InvalidOperationException(root.Value<string>("error") ?? "包装条码读取失败");
                // Success without a data object returns quietly, with no change and no message.
                if (!(root["data"] is JObject data)) return;
                int id = ApiHelper.SafeGetInt(data["productId"]);
                var product = await MultiUnitHelper.GetProductForStoreAsync(id, store, OnlyOnShelf);
                var item = new ProductItem { Id = id, ProductCode = product.Value<string>("productCode") ?? "", Name = product.Value<string>("name") ?? "", Unit = product.Value<string>("unit") ?? "", Barcode = product.Value<string>("barcode") ?? "", Spec = product.Value<string>("spec") ?? "", CategoryName = product.Value<string>("categoryName") ?? "", CostPrice = ApiHelper.SafeGetDecimal(product["lastPurchasePrice"]), Price = ApiHelper.SafeGetDecimal(product["price"]), WholesalePrice = ApiHelper.SafeGetDecimal(product["wholesalePrice"]) };
                // The package is required here, so the barcode must match a package unit of the
                // product or preparation throws.
                var prepared = await PrepareProductAsync(item, barcode, store, true);
                if (!SelectionCurrent(request, store, revision, view)) return;
                ApplyPreparedProduct(prepared);
                // A package-barcode fill always resets quantity to 1, even when the product was
                // already on the line.
                _line.Quantity = 1;
                applied = true;
            }
            catch (Exception ex)
            {
                // The error is shown only while the context is active and the view has not changed
                // since the lookup began.
                if (Backend.IsActive && Backend.ViewRevision == view) MessageBox.Show("包装条码读取失败，未替换原行：" + ex.Message);
            }
            finally { EndSelection(); }
            if (applied) { _parent.OnLineFilled(_line); FocusQuantity(); }
        }


        /// <summary>
        /// Used by quick pick to decide whether the following row can be reused or a new row must
        /// be inserted.
        /// </summary>
        public bool HasProduct => _line != null && _line.ProductId > 0;

        /// <summary>获取本行之后的下一行（同一父面板内的下一个兄弟）</summary>
        public PurchaseRowControl NextRow()
        {
            // Returns the next sibling in the same panel only if it is a row. It returns null when
            // this is the last child, the parent is not a Panel, or the sibling is another kind of
            // element.
            var parent = VisualTreeHelper.GetParent(this) as Panel;
            if (parent == null) return null;
            int idx = parent.Children.IndexOf(this);
            if (idx < 0 || idx + 1 >= parent.Children.Count)
                return null;
            return parent.Children[idx + 1] as PurchaseRowControl;
        }

        private void ClearProductInfo()
        {
            if (_line == null) return;

            _isUpdatingBarcode = true;
            _line.ProductId = 0;
            _line.ProductCode = "";
            _line.ProductName = "";
            _line.Spec = "";
            _line.CategoryName = "";
            _line.Unit = "";
            _line.Barcode = "";
            _line.Quantity = 0;
            _line.Price = 0;
            _line.ProductionDate = "";
            _line.ExpiryDate = "";
            _line.ExpiryBatchId = 0;
            _isUpdatingBarcode = false;

            TxtProductName.Text = "";
            TxtSpec.Text = "";
            TxtBarcodeDisplay.Text = "";
            TxtCategory.Text = "";
            FillUnitCombo(new List<UnitSelection>(), null);
            TxtQuantity.Text = "";
            TxtPrice.Text = "";
            TxtAmount.Text = "";
            TxtProductionDate.Text = "";
            TxtExpiryDate.Text = "";
            CmbExpiryBatch.ItemsSource = null;
            TxtExpiryModeText.Visibility = Visibility.Collapsed;
            _parent?.UpdateTotal();
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            // Deletion, insertion and moving are all delegated to the parent page or row host.
            _parent?.DeleteRow(this);
        }

        private void BtnInsertRow_Click(object sender, RoutedEventArgs e)
        {
            RowHostHelper.FindHost(this)?.InsertRowAfter(this);
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            RowHostHelper.FindHost(this)?.MoveRow(this, -1);
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            RowHostHelper.FindHost(this)?.MoveRow(this, +1);
        }

        /// <summary>数字格鼠标点选时全选，连续输入直接替换。</summary>
        private void Numeric_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Selecting all on mouse down means the next typed digits replace the whole value.
            RowHostHelper.SelectAllOnMouseDown(sender, e);
        }

        private void RowBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_isReadOnly) return;
            // The delete button appears on hover only for editable rows, and it hides again when
            // the pointer leaves.
            BtnDeleteRow.Visibility = Visibility.Visible;
        }

        private void RowBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            BtnDeleteRow.Visibility = Visibility.Collapsed;
        }
    }
}
