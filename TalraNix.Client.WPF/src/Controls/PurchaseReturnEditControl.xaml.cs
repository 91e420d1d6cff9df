/*
 * Edits a purchase-return document. The constructor seeds one blank row, and InitializeAsync then
 * loads three things in order under the _busy flag: the existing return (when id > 0), the
 * supplier list, and the store selector. Rows live in two parallel sequences, _items and the
 * PurchaseRowControl children of SpRows, and each row operation changes both at the same index.
 * Row controls call back through the parent interfaces to search, move focus and delete.
 * UpdateEditState recomputes every enabled, visible and hint state from the flags, and each flag
 * change is followed by a call to it. Async work captures ViewRevision and StoreRevision before
 * awaiting and drops its result if either changed or the control is no longer active.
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
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PurchaseReturnEditControl : UserControl, IPurchaseEditParent, IRowEditHost, IBackendOrderContext, IDisposable
    {
        /// <summary>
        /// Zero for a new return. After the first successful save it holds the server id, which
        /// switches saving to the update path and disables source-order selection.
        /// </summary>
        private int _id;
        /// <summary>
        /// Can also become true later: LoadData sets it for any status other than "pending", and
        /// saving sets it when the server returns no id.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// Index-aligned with SpRows.Children. Lines with ProductId 0 are blank placeholder rows,
        /// and totals, saving and store repricing ignore them.
        /// </summary>
        private List<PurchaseItemLine> _items = new List<PurchaseItemLine>();
        /// <summary>
        /// Filled by LoadSuppliers. The popup filters it locally and never queries again.
        /// </summary>
        private List<SupplierItem> _allSuppliers = new List<SupplierItem>();
        private SupplierItem _selectedSupplier;
        /// <summary>
        /// Raised with true after a successful save and with false on cancel.
        /// </summary>
        public Action<bool> OnEditDone;
        /// <summary>
        /// Non-zero when the return references a purchase order. While set, the supplier fields
        /// stay locked and a store change rechecks access to that order.
        /// </summary>
        private int _sourceOrderId = 0;
        private string _sourceOrderNo = "";
        /// <summary>
        /// True while the source-order list is loading. It makes CanClose false, which in turn
        /// makes CanEdit false.
        /// </summary>
        private bool _loadingSourceOrders;
        private BackendOrderStoreSelector _stores;
        private bool _busy;
        /// <summary>
        /// True from the start for a new document. For an existing one it becomes true only once
        /// LoadData has rebuilt the rows.
        /// </summary>
        private bool _detailReady;
        /// <summary>
        /// Set by LoadSuppliers on success and cleared when it fails.
        /// </summary>
        private bool _lookupsReady;
        private bool _disposed;
        /// <summary>
        /// Message from the last failed InitializeAsync. It takes first place in TxtStoreHint and
        /// keeps the retry button visible.
        /// </summary>
        private string _loadError = "";
        public int StoreId { get { return _stores?.StoreId ?? 0; } }
        public int StoreRevision { get { return _stores?.Revision ?? 0; } }
        /// <summary>
        /// Incremented on Unloaded and on Dispose. Async methods compare a captured copy against it
        /// to detect that the view went away while they awaited.
        /// </summary>
        public int ViewRevision { get; private set; }
        public bool IsActive { get { return !_disposed && IsLoaded; } }
        /// <summary>
        /// False during any load, save, source lookup, row operation or store-selector work. Cancel
        /// and retry both wait on it.
        /// </summary>
        public bool CanClose { get { return !_busy && !_loadingSourceOrders && _stores?.IsBusy != true; } }
        /// <summary>
        /// Every condition must hold. For example, a pending return opened in a store the user may
        /// not order in loads fully but stays view-only because CanOrder is false.
        /// </summary>
        public bool CanEdit { get { return IsActive && !_readOnly && _detailReady && _lookupsReady && CanClose && (_stores?.CanOrder ?? false); } }

        public PurchaseReturnEditControl(int id, bool readOnly = false)
        {
            InitializeComponent();
            // IsActive depends on IsLoaded, so the edit state is recomputed once the control is
            // actually loaded.
            Loaded += (s, e) => { ApplyTheme(MainWindow.CurrentIsDarkMode); UpdateEditState(); };
            // Bumping the revision makes any request still in flight discard its result.
            Unloaded += (s, e) => { ViewRevision++; UpdateEditState(); };
            _id = id; _readOnly = readOnly;
            DocFontSettings.HookHeader(this, HeaderBar, "purchase_return");
            // Read-only mode locks the header inputs and hides saving; rows get the same treatment
            // in AddNewRow.
            if (_readOnly) { BtnSupplierMore.IsEnabled = false; BtnSelectSource.IsEnabled = false; TxtRemark.IsReadOnly = true; BtnSave.Visibility = Visibility.Collapsed; }
            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            // A new document has no stored detail to fetch, so it counts as detail-ready at once.
            _detailReady = id == 0;
            // The selector receives whether the document already exists, a check for whether any
            // row holds a product, the pre-change hook and UpdateEditState as its change callback.
            _stores = new BackendOrderStoreSelector(
                CmbStore,
                id > 0,
                () => _items.Any(i => i.ProductId > 0),
                PrepareStoreChangeAsync,
                UpdateEditState);
            // For an existing document this blank row is temporary: LoadData clears SpRows and
            // _items and rebuilds them from the server.
            AddNewRow();
            // Not awaited. InitializeAsync catches its own failures into _loadError.
            InitializeAsync();
            PreviewKeyDown += (s, e) =>
            {
                // Escape is left to the popup's own handlers while the popup is open. Ctrl+S is
                // marked handled so the S is not typed into the focused box, and BtnSave_Click
                // still checks CanEdit itself.
                if (e.Key == Key.Escape && !SupplierPopup.IsOpen) BtnCancel_Click(this, e);
                if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { e.Handled = true; BtnSave_Click(this, e); }
            };
        }

        private async Task InitializeAsync()
        {
            // Returns when another load or operation is running, so a retry click cannot overlap a
            // load already under way.
            if (_disposed || !CanClose) return;
            _busy = true; _loadError = "";
            UpdateEditState();
            try
            {
                // Each step is skipped once it has succeeded, so a retry after a partial failure
                // repeats only the failed steps; the store selector is reloaded every time. The
                // _disposed checks stop the sequence if the control was disposed mid-load.
                if (!_detailReady) await LoadData();
                if (_disposed) return;
                if (!_lookupsReady) await LoadSuppliers();
                if (!_disposed) await _stores.LoadAsync();
            }
            catch (Exception ex) { if (!_disposed) _loadError = ex.Message; }
            finally { _busy = false; UpdateEditState(); }
        }

        /// <summary>
        /// Fire-and-forget. UpdateEditState enables this button only while CanClose holds.
        /// </summary>
        private void BtnRetry_Click(object sender, RoutedEventArgs e) { InitializeAsync(); }

        private void UpdateEditState()
        {
            if (_stores == null) return;
            // The store combo uses a looser condition than CanEdit: it needs no order permission
            // for the current store. This lets a user switch from a view-only store to one where
            // they can order.
            _stores.SetEnabled(IsActive && !_readOnly && _detailReady && _lookupsReady && !_busy && !_loadingSourceOrders);
            SpRows.IsEnabled = CanEdit;
            // With a source order, the supplier comes from that order and cannot be changed.
            TxtSupplier.IsEnabled = BtnSupplierMore.IsEnabled = CanEdit && _sourceOrderId == 0;
            // A source order can only be picked before the document has been saved.
            BtnSelectSource.IsEnabled = CanEdit && _id == 0;
            TxtRemark.IsReadOnly = !CanEdit;
            BtnSave.IsEnabled = CanEdit;
            BtnRetry.IsEnabled = CanClose;
            // Retry shows whenever any load step is incomplete or any error message is present.
            bool failed = !_detailReady || !_lookupsReady || !_stores.IsReady || _stores.Error.Length > 0 || _loadError.Length > 0;
            BtnRetry.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            // Hint priority runs as follows: load error, store error, busy, no store chosen, no
            // order permission for the store, then empty.
            TxtStoreHint.Text = _loadError.Length > 0 ? _loadError
                : _stores.Error.Length > 0 ? _stores.Error : !CanClose ? "正在加载或核对门店数据…"
                : StoreId <= 0 ? "请选择开单门店" : !_stores.CanOrder ? "无此门店开单权限，仅可查看" : "";
            // When editing becomes impossible, the supplier popup closes and each row is told to
            // invalidate its product search.
            if (!CanEdit)
            {
                SupplierPopup.IsOpen = false;
                foreach (var row in SpRows.Children.OfType<PurchaseRowControl>()) row.InvalidateProductSearch();
            }
        }
        /// <summary>
        /// Row controls claim _busy through this before an async operation. It returns false when
        /// editing is not allowed, and every true result must be paired with EndRowOperation.
        /// </summary>
        public bool TryBeginRowOperation() { if (!CanEdit) return false; _busy = true; UpdateEditState(); return true; }
        public void EndRowOperation() { _busy = false; UpdateEditState(); }
        /// <summary>
        /// Releases nothing itself. It marks the control disposed and bumps ViewRevision so every
        /// pending continuation treats its result as stale.
        /// </summary>
        public void Dispose() { _disposed = true; ViewRevision++; UpdateEditState(); }

        /// <summary>
        /// Called by the store selector before it commits a switch to store; throwing aborts the
        /// switch. Each product row is repriced for the new store into a dictionary first, and
        /// prices are written only after every row resolves and the view is unchanged. A failure
        /// partway therefore leaves all existing prices untouched.
        /// </summary>
        private async Task PrepareStoreChangeAsync(int store)
        {
            // 在提交时再次核对门店权限与来源单/商品的门店绑定，防止校验后、切换前的残余竞态。
            int view = ViewRevision;
            var ctx = JObject.Parse(await ApiHelper.PostAsync("/api/backoffice/document-context",
                new { storeIds = new[] { store } }));
            // Only an explicit true counts; a missing success field is treated as a denial.
            if (ctx.Value<bool?>("success") != true)
                throw new InvalidOperationException(ctx.Value<string>("error") ?? "门店权限校验失败");
            if (_sourceOrderId > 0)
            {
                // The source order is fetched again only to confirm it is still viewable. Its
                // contents are not used here.
                var orderResponse = JObject.Parse(await ApiHelper.GetAsync("/api/purchase/orders?id=" + _sourceOrderId, 10000));
                if (orderResponse.Value<bool?>("success") != true) throw new InvalidOperationException(orderResponse.Value<string>("error") ?? "来源单据无查看权限");
            }
            var resolved = new Dictionary<PurchaseItemLine, double>();
            foreach (var line in _items.Where(i => i.ProductId > 0))
            {
                var product = await MultiUnitHelper.GetProductForStoreAsync(line.ProductId, store);
                // The store's last purchase price is the base price, with 0 when the field is
                // missing.
                double basePrice = ApiHelper.SafeGetDouble(product["lastPurchasePrice"], 0);
                if (line.IsPackage)
                {
                    // A package row must match a unit with the same barcode and a conversion rate
                    // within 0.000001, because the line's decimal rate is compared as a double.
                    // For example, 12 matches 12.0000005 but not 12.01.
                    var unit = (await MultiUnitHelper.GetUnitsForProductAsync(line.ProductId, product.Value<string>("unit"), product.Value<string>("barcode"), basePrice, -1, store, strict: true))
                        .FirstOrDefault(u => u.IsPackage && u.Barcode == line.Barcode && Math.Abs(u.ConversionRate - (double)line.ConversionRate) < 0.000001);
                    if (unit == null) throw new InvalidOperationException($"「{line.ProductName}」的包装单位已变化，请重新选商品");
                    basePrice = unit.Price;
                }
                // A negative, NaN or infinite price aborts the whole switch.
                if (basePrice < 0 || double.IsNaN(basePrice) || double.IsInfinity(basePrice)) throw new InvalidOperationException("门店价格无效");
                // Lines taken from a source order keep their referenced price; all other lines
                // take the new store's price.
                resolved[line] = line.PriceFromReference ? line.Price : basePrice;
            }
            // Checked after the last await, because the control may have unloaded during any of
            // the requests above.
            if (!IsActive || view != ViewRevision) throw new InvalidOperationException("页面已切换，请重试");
            foreach (var item in resolved) item.Key.Price = item.Value;
            foreach (var row in SpRows.Children.OfType<PurchaseRowControl>()) row.ResetBackendUnits();
            // Totals are recomputed because prices may have changed.
            UpdateTotal();
        }

        // ========== 供应商选择（弹窗模式）==========
        private async Task LoadSuppliers()
        {
            // On any failure, the flag is cleared and the exception rethrown so InitializeAsync
            // records it in _loadError.
            try
            {
            string resp = await ApiHelper.GetAsync("/api/suppliers", 10000);
            if (_disposed) return;
            var result = JObject.Parse(resp);
            if (result.Value<bool?>("success") != true || !(result["data"] is JArray)) throw new InvalidOperationException(result.Value<string>("error") ?? "供应商加载失败");
            // Cleared before refilling so a retry does not duplicate suppliers.
            _allSuppliers.Clear();
            if (result["success"]?.Value<bool>() == true) { if (result["data"] is JArray data) foreach (var item in data) _allSuppliers.Add(new SupplierItem { Id = ApiHelper.SafeGetInt(item["id"], 0), Name = item["name"]?.ToString() ?? "" }); }
            _lookupsReady = true;
            // Reapplies barcode enablement across the rows from the current supplier selection.
            UpdateSupplierDependentState();
            }
            catch { _lookupsReady = false; throw; }
        }

        /// <summary>
        /// Keyboard focus opens the popup here. When focus comes from a mouse press, opening is
        /// left to the mouse-up handler.
        /// </summary>
        private void TxtSupplier_GotFocus(object sender, RoutedEventArgs e) { if (_readOnly) return; if (Mouse.LeftButton == MouseButtonState.Pressed) return; if (SupplierPopup.IsOpen) return; OpenSupplierPopup(); }
        /// <summary>
        /// Deferred to Input priority so the focus change finishes first. The popup opens only if
        /// the box still has focus and no popup is open.
        /// </summary>
        private void TxtSupplier_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) { Dispatcher.BeginInvoke(new Action(() => { if (_readOnly) return; if (SupplierPopup.IsOpen) return; if (!TxtSupplier.IsFocused) return; OpenSupplierPopup(); }), System.Windows.Threading.DispatcherPriority.Input); }
        private void BtnSupplierMore_Click(object sender, RoutedEventArgs e) { OpenSupplierMoreDialog(); }

        private void BtnPopupMore_Click(object sender, RoutedEventArgs e) { SupplierPopup.IsOpen = false; OpenSupplierMoreDialog(); }

        /// <summary>
        /// Modal picker with the same guard as the popup: editable and not bound to a source order.
        /// </summary>
        private void OpenSupplierMoreDialog()
        {
            if (!CanEdit || _sourceOrderId > 0) return;
            var diag = new SupplierPickerDialog { Owner = Window.GetWindow(this) };
            if (diag.ShowDialog() == true && diag.SelectedSupplier != null)
            {
                _selectedSupplier = diag.SelectedSupplier;
                TxtSupplier.Text = diag.SelectedSupplier.Name;
                SupplierPopup.IsOpen = false;
                UpdateSupplierDependentState();
                FocusFirstRowCode();
            }
        }

        /// <summary>
        /// Checked after pending input is processed. The popup stays open while the pointer is over
        /// it.
        /// </summary>
        private void SupplierPopup_LostFocus(object sender, RoutedEventArgs e) { Dispatcher.BeginInvoke(new Action(() => { if (!SupplierPopup.IsMouseOver) SupplierPopup.IsOpen = false; }), System.Windows.Threading.DispatcherPriority.Input); }
        /// <summary>
        /// Resets the search text and shows the unfiltered top entries. The search box is focused
        /// in a later dispatcher pass, after the popup has opened.
        /// </summary>
        private void OpenSupplierPopup() { if (!CanEdit || _sourceOrderId > 0) return; TxtSupplierSearch.Text = ""; RefreshSupplierList(""); SupplierPopup.IsOpen = true; Dispatcher.BeginInvoke(new Action(() => { TxtSupplierSearch.Focus(); })); }
        private void TxtSupplierSearch_TextChanged(object sender, TextChangedEventArgs e) { string kw = (TxtSupplierSearch.Text ?? "").Trim(); RefreshSupplierList(kw); }
        private void TxtSupplierSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down arrow moves selection and keyboard focus into the list. ContainerFromIndex can
            // return null until the list has generated its items, so focusing is deferred.
            if (e.Key == Key.Down)
            { if (LstSupplier.Items.Count > 0) { LstSupplier.SelectedIndex = 0; Dispatcher.BeginInvoke(new Action(() => { if (LstSupplier.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item) item.Focus(); })); } e.Handled = true; }
            else if (e.Key == Key.Return) { SelectCurrentSupplier(); e.Handled = true; }
            else if (e.Key == Key.Escape) { SupplierPopup.IsOpen = false; e.Handled = true; }
        }
        private void LstSupplier_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { SelectCurrentSupplier(); e.Handled = true; }
            else if (e.Key == Key.Escape) { SupplierPopup.IsOpen = false; e.Handled = true; }
        }
        private void LstSupplier_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { SelectCurrentSupplier(); }
        /// <summary>
        /// Shared by Enter in either box and by mouse-up on the list. It re-checks editability
        /// because the popup may outlive a state change.
        /// </summary>
        private void SelectCurrentSupplier()
        {
            if (!CanEdit || _sourceOrderId > 0) return;
            if (LstSupplier.SelectedItem is SupplierItem item)
            {
                _selectedSupplier = item;
                TxtSupplier.Text = item.Name;
                SupplierPopup.IsOpen = false;
                UpdateSupplierDependentState();
                // 选完供应商后，焦点跳到第一行条码
                FocusFirstRowCode();
            }
        }

        /// <summary>
        /// 选完供应商后自动跳到第一行条码位置
        /// </summary>
        private void FocusFirstRowCode()
        {
            // Deferred to Input priority so it runs after the popup closes and the selection
            // completes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (SpRows.Children.Count > 0 && SpRows.Children[0] is PurchaseRowControl row)
                {
                    row.FocusBarcode();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Case-insensitive substring match, capped at 10 results. The first result is preselected
        /// so Enter picks it; for example, 25 suppliers containing "ab" show the first 10 in
        /// _allSuppliers order.
        /// </summary>
        private void RefreshSupplierList(string keyword)
        {
            IEnumerable<SupplierItem> filtered = _allSuppliers;
            if (!string.IsNullOrEmpty(keyword))
                filtered = filtered.Where(s => s.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            var list = filtered.Take(10).ToList();
            LstSupplier.ItemsSource = list;
            if (list.Count > 0) LstSupplier.SelectedIndex = 0;
        }

        /// <summary>
        /// Row controls use this to decide whether barcode entry may proceed.
        /// </summary>
        public bool IsSupplierSelected() { return _selectedSupplier != null; }
        /// <summary>
        /// Shows the warning, then moves focus to the supplier box so the user can pick one.
        /// </summary>
        public void FocusSupplier() { ModernMessageBox.Show("请先选择供应商", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); TxtSupplier.Focus(); }
        /// <summary>
        /// Barcode entry on every row is enabled only once a supplier is chosen.
        /// </summary>
        private void UpdateSupplierDependentState()
        {
            bool selected = IsSupplierSelected();
            foreach (var child in SpRows.Children) { if (child is PurchaseRowControl row) row.SetBarcodeEnabled(selected); }
        }

        // ========== 选择原始采购单 ==========
        private async void BtnSelectSource_Click(object sender, RoutedEventArgs e)
        {
            // Only for an editable new document.
            if (!CanEdit || _id > 0) return;
            // Both revisions are captured so a response that arrives after a store switch or
            // unload is ignored.
            int view = ViewRevision, revision = StoreRevision;
            _loadingSourceOrders = true;
            UpdateEditState();
            var oldCursor = Cursor;
            var oldContent = BtnSelectSource.Content;
            BtnSelectSource.IsEnabled = false;
            BtnSelectSource.Content = "加载中…";
            Cursor = Cursors.Wait;
            try
            {
                // Requests up to 300 approved orders, narrowed to the chosen supplier when there
                // is one. The limit and the server total go to the picker window.
                int limit = 300;
                string url = "/api/purchase/orders?status=approved&limit=" + limit;
                if (_selectedSupplier != null) url += "&supplierId=" + _selectedSupplier.Id;
                string resp = await ApiHelper.GetAsync(url, 30000);
                // A stale response is dropped silently, with no message.
                if (!IsActive || view != ViewRevision || revision != StoreRevision) return;
                var result = JObject.Parse(resp);
                if (result.Value<bool?>("success") != true || !(result["data"] is JArray)) throw new InvalidOperationException(result.Value<string>("error") ?? "来源单据加载失败");
                JArray orders = result["data"] as JArray;
                // When the server sends no total, the count of returned orders is used.
                int total = ApiHelper.SafeGetInt(result["total"], orders.Count);
                if (orders.Count == 0) { MessageBox.Show("没有已审核的采购入库单可引用", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                var win = new SourceOrderSelectWindow(orders, total, limit, _selectedSupplier?.Id ?? 0);
                win.Owner = Window.GetWindow(this);
                // Awaited inside the try so failures while loading the chosen order appear in the
                // same message box.
                if (win.ShowDialog() == true && win.SelectedOrderId > 0 && IsActive && view == ViewRevision) await LoadSourceOrderData(win.SelectedOrderId);
            }
            catch (Exception ex) { if (IsActive && view == ViewRevision) MessageBox.Show("加载采购单失败: " + ex.Message); }
            finally { _loadingSourceOrders = false; BtnSelectSource.Content = oldContent; Cursor = oldCursor; UpdateEditState(); }
        }

        /// <summary>
        /// Throws on a bad response. Returns quietly if the view or store changed, or if the user
        /// declines the replacement.
        /// </summary>
        private async Task LoadSourceOrderData(int sourceId)
        {
            int view = ViewRevision, revision = StoreRevision;
            var orderRes = JObject.Parse(await ApiHelper.GetAsync("/api/purchase/orders?id=" + sourceId, 10000));
            // Stale responses are dropped before anything is parsed or shown.
            if (!IsActive || view != ViewRevision || revision != StoreRevision) return;
            if (orderRes.Value<bool?>("success") != true || !(orderRes["data"] is JObject order) || !(orderRes["items"] is JArray items))
                throw new InvalidOperationException(orderRes.Value<string>("error") ?? "来源单据加载失败");
            // 先读取并校验来源单据；校验失败时不得影响当前退单的行、供应商、单号和备注。
            var mappedItems = items.Select(item => ReadLine(item, true)).ToList();
            // A source order must carry a supplier id above zero, because the return's supplier is
            // taken from it.
            int sourceSupplierId = ApiHelper.SafeGetInt(order["supplierId"], 0);
            if (sourceSupplierId <= 0) throw new InvalidOperationException("来源单据缺少供应商");
            // Asks for confirmation only when product rows exist. Declining leaves all current
            // state unchanged.
            if (_items.Any(i => i.ProductId > 0) && MessageBox.Show("引用将替换现有明细，是否继续？", "引用采购单", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Only from here on is state committed: source, supplier, info bar, then the rebuilt
            // rows.
            _sourceOrderId = sourceId; _sourceOrderNo = order.Value<string>("documentNo") ?? "";
            _selectedSupplier = new SupplierItem { Id = sourceSupplierId, Name = order.Value<string>("supplierName") ?? "" };
            TxtSupplier.Text = _selectedSupplier.Name; SourceInfoBar.Visibility = Visibility.Visible; TxtSourceInfo.Text = "引用采购单: " + _sourceOrderNo;
            // Rows are rebuilt from the mapped lines, plus a trailing blank row for new input.
            SpRows.Children.Clear(); _items.Clear(); foreach (var line in mappedItems) AddNewRow(line); AddNewRow(); UpdateTotal();
        }

        /// <summary>
        /// Maps one JSON item to a line. ConversionRate becomes 1 when the field is absent.
        /// isPackage accepts "1" or "true" in any case, which also covers a JSON boolean rendered
        /// as "True". A timestamp expiryDate is cut to its first 10 characters, the yyyy-MM-dd
        /// part.
        /// </summary>
        private static PurchaseItemLine ReadLine(JToken item, bool fromReference)
        {
            var line = new PurchaseItemLine
            {
                ProductId = ApiHelper.SafeGetInt(item["productId"], 0),
                ProductCode = item.Value<string>("productCode") ?? "",
                ProductName = item.Value<string>("productName") ?? "",
                Barcode = item.Value<string>("barcode") ?? "",
                CategoryName = item.Value<string>("category") ?? "",
                Unit = item.Value<string>("unit") ?? "",
                Quantity = ApiHelper.SafeGetDouble(item["quantity"], 0),
                Price = ApiHelper.SafeGetDouble(item["costPrice"], 0),
                ConversionRate = item["conversionRate"] == null ? 1 : ApiHelper.SafeGetDecimal(item["conversionRate"], 0),
                IsPackage = item["isPackage"]?.ToString() == "1" || string.Equals(item["isPackage"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase),
                PriceFromReference = fromReference, Remark = item.Value<string>("remark") ?? "",
                ExpiryManage = item.Value<int?>("expiryManage") ?? 0, ShelfLifeDays = item.Value<int?>("shelfLifeDays") ?? 0,
                ExpiryOutMode = item.Value<int?>("expiryOutMode") ?? 0, ExpiryBatchId = item.Value<int?>("expiryBatchId") ?? 0,
                ExpiryDate = ((item.Value<string>("expiryDate") ?? "").Length > 10) ? (item.Value<string>("expiryDate") ?? "").Substring(0,10) : (item.Value<string>("expiryDate") ?? "")
            };
            return line;
        }

        // ========== 行操作 ==========
        private PurchaseRowControl AddNewRow(PurchaseItemLine line = null)
        {
            // Appends the line to _items and a bound row to SpRows, keeping both at the same
            // index. Line numbers are renumbered afterward.
            if (line == null) line = new PurchaseItemLine();
            _items.Add(line);
            var rowCtrl = new PurchaseRowControl { DocKey = "purchase_return" };
            rowCtrl.Bind(line, this);
            rowCtrl.SetBarcodeEnabled(IsSupplierSelected());
            // Rows added during a read-only load are locked individually.
            if (_readOnly) rowCtrl.SetReadOnly();
            rowCtrl.SetExpiryColumnsVisible(false, true);
            SpRows.Children.Add(rowCtrl);
            RefreshLineNos();
            return rowCtrl;
        }

        /// <summary>
        /// Never removes the last remaining row, so the editor always keeps at least one.
        /// </summary>
        private void RemoveRow(PurchaseItemLine line)
        {
            if (!CanEdit) return;
            int idx = _items.IndexOf(line);
            if (idx < 0 || _items.Count <= 1) return;
            _items.RemoveAt(idx);
            // Removes from both collections at the same index so they stay aligned.
            SpRows.Children.RemoveAt(idx);
            RefreshLineNos(); UpdateTotal();
            // Focus goes to the row now at the removed index, or to the new last row. For example,
            // removing index 2 of 4 rows leaves 3, and focus lands on index 2.
            Dispatcher.BeginInvoke(new Action(() => { int newFocusIdx = Math.Min(idx, _items.Count - 1); if (newFocusIdx >= 0 && newFocusIdx < SpRows.Children.Count && SpRows.Children[newFocusIdx] is PurchaseRowControl row) row.FocusBarcode(); }));
        }

        /// <summary>
        /// LineNo is 1-based and follows _items order.
        /// </summary>
        private void RefreshLineNos() { for (int i = 0; i < _items.Count; i++) _items[i].LineNo = i + 1; }

        /// <summary>
        /// Locates the line by the row's position in SpRows, because both collections share
        /// indices.
        /// </summary>
        public void DeleteRow(PurchaseRowControl rowCtrl)
        {
            if (!CanEdit) return;
            int rowIndex = SpRows.Children.IndexOf(rowCtrl);
            if (rowIndex < 0 || rowIndex >= _items.Count) return;
            if (_items.Count <= 1) { MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            RemoveRow(_items[rowIndex]);
        }

        /// <summary>
        /// Inserts the blank line and its row at idx+1 in both collections, then focuses the new
        /// row's code box.
        /// </summary>
        public void InsertRowAfter(FrameworkElement row)
        {
            if (!CanEdit) return;
            int idx = SpRows.Children.IndexOf(row); if (idx < 0 || idx >= _items.Count) return;
            var newLine = new PurchaseItemLine();
            _items.Insert(idx + 1, newLine);
            var newRow = new PurchaseRowControl { DocKey = "purchase_return" };
            newRow.Bind(newLine, this);
            newRow.SetBarcodeEnabled(IsSupplierSelected());
            newRow.SetExpiryColumnsVisible(false, true);
            SpRows.Children.Insert(idx + 1, newRow);
            // Existing rows keep their old displayed numbers until RefreshRowNoTexts rewrites
            // them.
            RefreshLineNos(); RefreshRowNoTexts(); UpdateTotal();
            newRow.FocusCode();
        }

        /// <summary>
        /// offset is relative: -1 moves up, +1 moves down. Moves past either end are ignored; for
        /// example, idx 0 with offset -1 gives -1 and returns.
        /// </summary>
        public void MoveRow(FrameworkElement row, int offset)
        {
            if (!CanEdit) return;
            int idx = SpRows.Children.IndexOf(row);
            int newIdx = idx + offset;
            if (idx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count || idx >= _items.Count) return;
            var line = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(newIdx, line);
            SpRows.Children.RemoveAt(idx);
            SpRows.Children.Insert(newIdx, row);
            RefreshLineNos(); RefreshRowNoTexts();
        }

        /// <summary>刷新行号显示（移动排序后调用）</summary>
        private void RefreshRowNoTexts()
        {
            // Rewrites each row's displayed TxtLineNo, found by name, with its 1-based position.
            for (int i = 0; i < SpRows.Children.Count; i++)
            {
                if (SpRows.Children[i] is PurchaseRowControl rc)
                {
                    var txt = rc.FindName("TxtLineNo") as TextBlock;
                    if (txt != null) txt.Text = (i + 1).ToString();
                }
            }
        }

        /// <summary>
        /// Only product rows count. For example, quantity 3 at 1.5 and quantity 2 at 4 show
        /// quantity "5" and amount "12.50"; quantity shows up to four decimals.
        /// </summary>
        public void UpdateTotal()
        {
            var validItems = _items.Where(i => i.ProductId > 0).ToList();
            double totalQty = validItems.Sum(i => i.Quantity);
            double totalAmount = validItems.Sum(i => i.Quantity * i.Price);
            TxtTotalQty.Text = totalQty.ToString("0.####");
            TxtTotalAmt.Text = totalAmount.ToString("F2");
        }

        /// <summary>
        /// On any failure, _detailReady is cleared and the exception rethrown so InitializeAsync
        /// records it and retry reruns this step.
        /// </summary>
        private async Task LoadData()
        {
            try
            {
            string response = await ApiHelper.GetAsync("/api/purchase/return/orders?id=" + _id, 10000);
            if (_disposed) return;
            var result = JObject.Parse(response);
            // Requires success true, an object in data and an array in items. Anything else fails
            // with the server's error text.
            if (result.Value<bool?>("success") != true || !(result["data"] is JObject) || !(result["items"] is JArray)) throw new InvalidOperationException(result.Value<string>("error") ?? "退货单加载失败");

            if (result["success"]?.Value<bool>() == true)
            {
                var order = result["data"] as JObject;
                if (order != null)
                {
                    // Records the document's own store with the selector.
                    _stores.SetOriginal(ApiHelper.SafeGetInt(order["storeId"], 0), order.Value<string>("storeName") ?? "");
                    // Any status other than "pending" locks the document, on top of a read-only
                    // flag already passed in.
                    _readOnly = _readOnly || order.Value<string>("status") != "pending";
                    TxtDocNo.Text = order["documentNo"]?.ToString() ?? "";
                    TxtRemark.Text = order["remark"]?.ToString() ?? "";
                    var dateVal = order["createdAt"]?.ToString();
                    // Only the first 10 characters of createdAt are shown.
                    if (!string.IsNullOrEmpty(dateVal) && dateVal.Length >= 10) TxtDate.Text = dateVal.Substring(0, 10);

                    _sourceOrderId = ApiHelper.SafeGetInt(order["sourceOrderId"], 0);
                    _sourceOrderNo = order["sourceOrderNo"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(_sourceOrderNo))
                    {
                        SourceInfoBar.Visibility = Visibility.Visible;
                        TxtSourceInfo.Text = "引用采购单: " + _sourceOrderNo;
                    }

                    // A supplier object is built even when the id is 0, so an existing document
                    // always counts as having a supplier.
                    int supplierId = ApiHelper.SafeGetInt(order["supplierId"], 0);
                    var supplier = new SupplierItem { Id = supplierId, Name = order.Value<string>("supplierName") ?? "" };
                    if (supplier != null)
                    {
                        _selectedSupplier = supplier;
                        TxtSupplier.Text = supplier.Name;
                        UpdateSupplierDependentState();
                    }
                }

                var items = result["items"] as JArray;
                if (items != null)
                {
                    SpRows.Children.Clear();
                    _items.Clear();
                    foreach (JToken item in items)
                        AddNewRow(ReadLine(item, _sourceOrderId > 0));
                    UpdateTotal();
                    // A trailing blank row is added only when the document is editable.
                    if (!_readOnly) AddNewRow();
                    _detailReady = true;
                }
                // Not awaited, so a failure fetching expiry data never blocks or fails the load.
                if (_id > 0) LoadExpiryEchoAsync();
            }
            }
            catch { _detailReady = false; throw; }
        }

        /// <summary>
        /// Overwrites each line's expiry fields from the server's out-items. Records are queued per
        /// product and consumed in row order; for example, product 7 on rows 1 and 3 with two
        /// records gives row 1 the first record and row 3 the second. Failures are swallowed,
        /// leaving the values read with the document.
        /// </summary>
        private async Task LoadExpiryEchoAsync()
        {
            try
            {
                var er = JObject.Parse(await ApiHelper.GetAsync("/api/expiry/out-items?docType=purchase_return&docId=" + _id, 10000));
                var list = er["data"] as JArray ?? new JArray();
                // 按商品顺序消费效期数据（兼容退货单支持同商品多行）
                var queues = new Dictionary<int, Queue<JToken>>();
                foreach (var o in list)
                {
                    int pid = ApiHelper.SafeGetInt(o["productId"], 0);
                    if (!queues.TryGetValue(pid, out var q)) { q = new Queue<JToken>(); queues[pid] = q; }
                    q.Enqueue(o);
                }
                foreach (var line in _items.Where(i => i.ProductId > 0))
                {
                    if (queues.TryGetValue(line.ProductId, out var q) && q.Count > 0)
                    {
                        var o = q.Dequeue();
                        line.ExpiryManage = o.Value<int?>("expiryManage") ?? 0;
                        line.ShelfLifeDays = o.Value<int?>("shelfLifeDays") ?? 0;
                        line.ExpiryOutMode = o.Value<int?>("expiryOutMode") ?? 0;
                        line.ExpiryBatchId = o.Value<int?>("expiryBatchId") ?? 0;
                        string ed = o["expiryDate"]?.ToString() ?? "";
                        line.ExpiryDate = ed.Length > 10 ? ed.Substring(0, 10) : ed;
                    }
                }
                // Each row refreshes its expiry display from its updated line.
                foreach (var ch in SpRows.Children)
                    if (ch is PurchaseRowControl rc) rc.RefreshExpiryFromLine();
            }
            catch { }
        }

        /// <summary>
        /// Called by a row after it fills a line. When the filled line is the last one, a fresh
        /// blank row is appended.
        /// </summary>
        public void OnLineFilled(PurchaseItemLine line)
        {
            UpdateTotal();
            if (line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1) AddNewRow();
        }

        /// <summary>
        /// Finds the row through the line's index. The task is discarded because LoadProductsAsync
        /// handles its own errors.
        /// </summary>
        public void SearchProductsForRow(PurchaseItemLine line, string keyword, int page)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count && SpRows.Children[idx] is PurchaseRowControl rowCtrl)
            {
                _ = LoadProductsAsync(rowCtrl, keyword, page);
            }
        }

        public void LoadDefaultProducts(PurchaseRowControl rowCtrl, int page)
        {
            _ = LoadProductsAsync(rowCtrl, "", page);
        }

        /// <summary>
        /// page is 0-based and sent to the server as page + 1. The request token from
        /// BeginProductSearch lets the row reject out-of-date responses.
        /// </summary>
        private async Task LoadProductsAsync(PurchaseRowControl row, string keyword, int page)
        {
            if (!CanEdit) return;
            int store = StoreId; int revision = StoreRevision; int view = ViewRevision;
            int request = row.BeginProductSearch();
            try
            {
                var response = await ApiHelper.GetAsync($"/api/products?storeId={store}&page={page + 1}&keyword={Uri.EscapeDataString(keyword ?? "")}&{SearchSettings.QuerySuffix("purchase_return")}", 10000);
                // Results are applied only if editing is still allowed, store and view are
                // unchanged, and this search is the row's latest.
                if (!CanEdit || revision != StoreRevision || view != ViewRevision || !row.IsCurrentProductSearch(request)) return;
                var result = JObject.Parse(response);
                // A bad response is thrown into the catch below so the row shows the error.
                if (result.Value<bool?>("success") != true || !(result["data"] is JArray data)) throw new InvalidOperationException(result.Value<string>("error") ?? "商品查询失败");
                var products = data.Select(p => new ProductItem
                {
                    Id = ApiHelper.SafeGetInt(p["id"], 0),
                    ProductCode = p.Value<string>("productCode") ?? "",
                    Barcode = p.Value<string>("barcode") ?? "",
                    Name = p.Value<string>("name") ?? "",
                    CategoryName = p.Value<string>("categoryName") ?? "",
                    Unit = p.Value<string>("unit") ?? "",
                    UnitName = p.Value<string>("unitName") ?? "",
                    MnemonicCode = p.Value<string>("mnemonicCode") ?? "",
                    Spec = p.Value<string>("spec") ?? "",
                    CostPrice = ApiHelper.SafeGetDecimal(p["lastPurchasePrice"], 0),
                    ExpiryManage = p.Value<int?>("expiryManage") ?? 0,
                    ShelfLifeDays = p.Value<int?>("shelfLifeDays") ?? 0,
                    ExpiryOutMode = p.Value<int?>("expiryOutMode") ?? 0
                }).ToList();
                // totalPages defaults to 1 and total to 0 when the server omits them.
                row.SetProductPage(products, page, ApiHelper.SafeGetInt(result["totalPages"], 1), ApiHelper.SafeGetInt(result["total"], 0));
            }
            catch (Exception ex)
            {
                // Errors appear as an empty page with a message, under the same staleness checks
                // as success.
                if (CanEdit && revision == StoreRevision && view == ViewRevision && row.IsCurrentProductSearch(request)) row.SetProductPage(new List<ProductItem>(), page, 1, 0, ex.Message);
            }
        }

        public void DeleteLine(PurchaseItemLine line) { RemoveRow(line); }

        /// <summary>
        /// Moves focus to the next row's barcode. On the last row nothing happens.
        /// </summary>
        public void OnEnterFromPrice(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line); if (idx < 0) return;
            int nextIdx = idx + 1;
            if (nextIdx < SpRows.Children.Count && SpRows.Children[nextIdx] is PurchaseRowControl nextRowCtrl)
            {
                Dispatcher.BeginInvoke(new Action(() => { nextRowCtrl.FocusBarcode(); }));
            }
        }

        /// <summary>
        /// Same behaviour as Enter from the price box: focus moves to the next row's barcode when
        /// there is one.
        /// </summary>
        public void OnEnterFromAmount(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line); if (idx < 0) return;
            int nextIdx = idx + 1;
            if (nextIdx < SpRows.Children.Count && SpRows.Children[nextIdx] is PurchaseRowControl nextRowCtrl)
            {
                Dispatcher.BeginInvoke(new Action(() => { nextRowCtrl.FocusBarcode(); }));
            }
        }

        /// <summary>
        /// These focus helpers defer to the dispatcher so the row's current key event finishes
        /// first.
        /// </summary>
        public void FocusQuantityOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count && SpRows.Children[idx] is PurchaseRowControl rowCtrl)
            { Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusQuantity())); }
        }

        public void FocusPriceOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count && SpRows.Children[idx] is PurchaseRowControl rowCtrl)
            { Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusPrice())); }
        }

        public void FocusAmountOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count && SpRows.Children[idx] is PurchaseRowControl rowCtrl)
            { Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusAmount())); }
        }

        /// <summary>
        /// Ctrl+S and the button both end here. Validation runs before _busy is set, so an early
        /// return leaves the state unchanged.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEdit) return;
            // Clearing focus and syncing each row pulls any uncommitted edits into the lines
            // before validation.
            Keyboard.ClearFocus();
            foreach (var child in SpRows.Children) { if (child is PurchaseRowControl row) row.SyncToLine(); }
            if (_selectedSupplier == null) { MessageBox.Show("请选择供应商"); return; }
            var validItems = _items.Where(i => i.ProductId > 0).ToList();
            if (validItems.Count == 0) { MessageBox.Show("请添加商品明细"); return; }
            // A line on expiry management with out-mode 1 and more than one expiry option must
            // have a batch chosen.
            var badLot = validItems.FirstOrDefault(i => i.ExpiryManage == 1 && i.ExpiryOutMode == 1 && i.ExpiryBatchId <= 0 && i.ExpiryOptionsCount > 1);
            if (badLot != null) { MessageBox.Show($"商品「{badLot.ProductName}」有多个有效期，请选择本次出库的效期"); return; }
            _busy = true; UpdateEditState();

            try
            {
                var supplier = _selectedSupplier;
                var itemArr = new JArray();
                // Only product rows are serialized; blank rows are dropped.
                foreach (var i in validItems) itemArr.Add(new JObject { ["productId"] = i.ProductId, ["productName"] = i.ProductName, ["quantity"] = i.Quantity, ["costPrice"] = i.Price, ["barcode"] = i.Barcode ?? "", ["unit"] = i.Unit ?? "", ["category"] = i.CategoryName ?? "", ["remark"] = i.Remark ?? "", ["conversionRate"] = i.ConversionRate, ["isPackage"] = i.IsPackage, ["expiryBatchId"] = i.ExpiryBatchId, ["expiryDate"] = i.ExpiryDate ?? "" });

                string resp;
                // An update sends neither the source fields nor the document number, only store,
                // supplier, remark and items.
                if (_id > 0)
                {
                    var putPayload = new { id = _id, storeId = StoreId, storeName = _stores.StoreName, supplierId = supplier.Id, supplierName = supplier.Name, remark = TxtRemark.Text, items = itemArr };
                    resp = await ApiHelper.PutAsync("/api/purchase/return/orders", JsonConvert.SerializeObject(putPayload));
                }
                else
                {
                    // The new number is "PR" plus the local time to the second, 14 digits in
                    // total.
                    string newDocNo = "PR" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    var postPayload = new { documentNo = newDocNo, sourceOrderId = _sourceOrderId, sourceOrderNo = _sourceOrderNo, supplierId = supplier.Id, supplierName = supplier.Name, remark = TxtRemark.Text, userId = CurrentSession.UserId, operatorName = CurrentSession.DisplayName, storeId = StoreId, storeName = _stores.StoreName, items = itemArr };
                    resp = await ApiHelper.PostAsync("/api/purchase/return/orders", JsonConvert.SerializeObject(postPayload));
                }

                var result = JObject.Parse(resp);
                // If the control was disposed while awaiting, the result is neither shown nor
                // reported.
                if (_disposed) return;
                if (result["success"]?.Value<bool>() == true)
                {
                    // A created document without a usable id is locked read-only, so the user
                    // cannot create it a second time.
                    if (_id == 0) { _id = ApiHelper.SafeGetInt(result["id"], 0); if (_id <= 0) { _readOnly = true; throw new InvalidOperationException("保存成功但缺少编号，请返回列表核对，勿重复新建"); } _stores.MarkSaved(); }
                    // _busy is cleared before the callback so CanClose holds while the host
                    // reacts; finally then repeats the reset harmlessly.
                    _busy = false; UpdateEditState(); OnEditDone?.Invoke(true);
                }
                else MessageBox.Show("保存失败: " + (result["error"]?.ToString() ?? "未知错误"));
            }
            catch (Exception ex) { if (!_disposed) MessageBox.Show("保存失败: " + ex.Message); }
            finally { _busy = false; UpdateEditState(); }
        }

        /// <summary>
        /// Cancel does nothing while any load or save is running.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { if (!CanClose) return; OnEditDone?.Invoke(false); }
        /// <summary>
        /// Called from Loaded with the current mode; its body is empty here.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }
}
