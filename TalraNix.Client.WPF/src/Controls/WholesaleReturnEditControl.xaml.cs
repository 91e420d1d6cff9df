/*
 * Edits one wholesale return document, made of a customer, a store and product lines. The
 * constructor starts the customer, store and existing-document loads without awaiting them, so
 * they can finish in any order. Customer and store values from a loaded or referenced document are
 * therefore parked in the pending fields, and are applied when each list arrives and again after
 * the document loads. Each line is a PurchaseRowControl that calls back into the host methods here
 * for product search, filling, focus, delete, insert and move, and every one of these keeps _items
 * and SpRows.Children in the same order. Saving syncs the rows, validates them, sends only lines
 * with a product, and raises OnEditDone.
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
    /// <summary>
    /// 批发退货单编辑页：客户 + 门店 + 明细（PurchaseRowControl），可引用已审核的批发出库单。
    /// 保存到 /api/wholesale/return/orders（新建 POST，修改 PUT 带 id）。
    /// </summary>
    public partial class WholesaleReturnEditControl : UserControl, IPurchaseEditParent, IRowEditHost, IStoreScopedEditor
    {
        /// <summary>
        /// _items 与 SpRows.Children 一一对应：第 n 行编辑 _items[n]。
        /// </summary>
        private int _id;
        /// <summary>
        /// Seeded from the constructor argument; LoadData can only switch it on, never off.
        /// </summary>
        private bool _readOnly;
        private readonly List<PurchaseItemLine> _items = new List<PurchaseItemLine>();
        private List<IdName> _stores = new List<IdName>();
        /// <summary>
        /// Ids taken from a loaded or referenced document, held until the customer list or store
        /// list exists to select them in.
        /// </summary>
        private int _pendingCustomerId, _pendingStoreId;
        private string _pendingCustomerName = "", _pendingStoreName = "";
        /// <summary>
        /// A nonzero value disables the customer picker in ApplyReadOnly, marks loaded lines as
        /// PriceFromReference and is sent when a new document is created.
        /// </summary>
        private int _sourceOrderId;
        private string _sourceOrderNo = "";
        /// <summary>
        /// Set while a save request is in flight, so Ctrl+S, the save button and cancel are ignored
        /// until it finishes.
        /// </summary>
        private bool _saving;

        /// <summary>
        /// Raised with true after the server reports a successful save and with false on cancel.
        /// </summary>
        public event Action<bool> OnEditDone;

        /// <summary>
        /// Gives 0 when nothing is selected or when the placeholder item (Id 0) is selected; save
        /// rejects that, and the product search then omits storeId.
        /// </summary>
        public int StoreId => (CmbStore.SelectedItem as IdName)?.Id ?? 0;
        private string StoreName => (CmbStore.SelectedItem as IdName)?.Name ?? "";

        /// <summary>
        /// ApplyReadOnly runs before the stores load, so the store combo starts disabled, because
        /// an empty store list counts no real stores; it is re-evaluated after each load completes.
        /// </summary>
        public WholesaleReturnEditControl(int id, bool readOnly)
        {
            InitializeComponent();
            _id = id;
            _readOnly = readOnly;
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);
            DocFontSettings.HookHeader(this, HeaderBar, "wholesale_return");
            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            ApplyReadOnly();
            // Starts the page with one blank row, so a new document always has a row to type into.
            AddNewRow();
            LoadCustomers();
            _ = LoadStoresAsync();
            // Only an existing document (id > 0) is fetched; a new one keeps today's date and no
            // document number.
            if (id > 0) _ = LoadData();
            // Escape cancels, and Ctrl+S saves and marks the key handled, so the focused input
            // does not also receive the S.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) BtnCancel_Click(this, e);
                if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { e.Handled = true; BtnSave_Click(this, e); }
            };
        }

        /// <summary>
        /// Rules: the customer is fixed once a source order is referenced; referencing is allowed
        /// only on new documents; the store can change only on new documents with more than one
        /// real store. Placeholders have Id 0 and are not counted, so a placeholder plus two stores
        /// enables the combo, while a single store leaves it disabled.
        /// </summary>
        private void ApplyReadOnly()
        {
            PickerCustomer.IsEnabled = !_readOnly && _sourceOrderId == 0;
            BtnSelectSource.IsEnabled = !_readOnly && _id == 0;
            TxtRemark.IsReadOnly = _readOnly;
            CmbStore.IsEnabled = !_readOnly && _id <= 0 && _stores.Count(s => s.Id > 0) > 1;
            BtnSave.Visibility = _readOnly ? Visibility.Collapsed : Visibility.Visible;
        }

        // ========== 客户 / 门店 ==========
        private async void LoadCustomers()
        {
            try
            {
                // Applying the pending customer right after filling the list selects a document's
                // customer even when LoadData finished first.
                PickerCustomer.ItemsSource = BuyOrderControl.ReadNames(await ApiHelper.GetAsync("/api/wholesale-customers"));
                ApplyPendingCustomer();
            }
            catch { }
        }

        private void ApplyPendingCustomer()
        {
            // Works only when the picker holds a List<IdName>. A customer absent from that list
            // gets an entry built from the saved name, so the picker can still show and select it.
            if (_pendingCustomerId <= 0 || !(PickerCustomer.ItemsSource is List<IdName> items)) return;
            if (!items.Any(x => x.Id == _pendingCustomerId))
                items.Add(new IdName { Id = _pendingCustomerId, Name = _pendingCustomerName });
            PickerCustomer.Select(_pendingCustomerId);
        }

        private async Task LoadStoresAsync()
        {
            try
            {
                // The store list uses the "order" scope with a 10-second timeout.
                _stores = BuyOrderControl.ReadStores(await ApiHelper.GetAsync("/api/stores?scope=order", 10000), "order");
                // 新单且门店不止一家时放一个占位项，保存时拒绝
                if (_id <= 0 && _stores.Count != 1) _stores.Insert(0, new IdName { Id = 0, Name = "请选择门店" });
                // Clearing ItemsSource before reassigning makes the ComboBox rebuild its items
                // from the new list.
                CmbStore.ItemsSource = null;
                CmbStore.ItemsSource = _stores;
                ApplyPendingStore();
                TxtStoreHint.Text = "";
            }
            catch (Exception ex) { TxtStoreHint.Text = ex.Message; }
            // Runs after success or failure, because the store count decides whether the combo is
            // enabled.
            ApplyReadOnly();
        }

        private void ApplyPendingStore()
        {
            if (_stores.Count == 0) return;
            // With no pending store, the first item is chosen only when nothing is selected yet:
            // the placeholder for a new multi-store document, otherwise the first store.
            if (_pendingStoreId <= 0) { if (CmbStore.SelectedIndex < 0) CmbStore.SelectedIndex = 0; return; }
            var store = _stores.FirstOrDefault(x => x.Id == _pendingStoreId);
            // A store that the order-scope list did not return is inserted at the front, labelled
            // with its saved name or a fallback built from its id. The document's store therefore
            // still displays.
            if (store == null)
            {
                store = new IdName { Id = _pendingStoreId, Name = string.IsNullOrEmpty(_pendingStoreName) ? "门店 " + _pendingStoreId : _pendingStoreName };
                _stores.Insert(0, store);
                // Same list instance after Insert, so clearing ItemsSource first is what makes the
                // combo show the new entry.
                CmbStore.ItemsSource = null;
                CmbStore.ItemsSource = _stores;
            }
            CmbStore.SelectedItem = store;
        }

        private void PickerCustomer_SelectionChanged(object sender, EventArgs e) { UpdateCustomerDependentState(); }

        /// <summary>
        /// These host methods answer for the customer picker; barcode entry in rows is gated on a
        /// customer being chosen.
        /// </summary>
        public bool IsSupplierSelected() { return PickerCustomer.SelectedId > 0; }
        public void FocusSupplier() { ModernMessageBox.Show("请先选择客户", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); PickerCustomer.Focus(); }
        private void UpdateCustomerDependentState()
        {
            bool selected = IsSupplierSelected();
            // New rows get the same gating in NewRow, so the loop only has to update rows that
            // already exist.
            foreach (var row in SpRows.Children.OfType<PurchaseRowControl>()) row.SetBarcodeEnabled(selected);
        }

        // ========== 引用批发出库单 ==========
        private async void BtnSelectSource_Click(object sender, RoutedEventArgs e)
        {
            // Only a new, editable document can reference an order.
            if (_readOnly || _id > 0) return;
            try
            {
                string url = "/api/wholesale/orders?status=approved";
                // Once a customer is picked, only that customer's approved orders are listed.
                if (PickerCustomer.SelectedId > 0) url += "&customerId=" + PickerCustomer.SelectedId;
                var result = JObject.Parse(await ApiHelper.GetAsync(url, 30000));
                if (result.Value<bool?>("success") != true || !(result["data"] is JArray orders)) throw new InvalidOperationException(result.Value<string>("error") ?? "来源单据加载失败");
                // Each option's key is the order id as a string, and its text joins document
                // number, customer name and creation time with ideographic spaces.
                var opts = orders.Select(o => new KeyValuePair<string, string>(
                    ApiHelper.SafeGetInt(o["id"], 0).ToString(),
                    (o.Value<string>("documentNo") ?? "") + "　" + (o.Value<string>("customerName") ?? "") + "　" + (o.Value<string>("createdAt") ?? ""))).ToList();
                if (opts.Count == 0) { MessageBox.Show("没有已审核的批发出库单可引用", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                var dlg = new PickOneDialog("引用批发单", "选择要退货的批发出库单：", opts) { Owner = Window.GetWindow(this) };
                // A key that does not parse, or parses to 0 or less, is ignored. Exceptions thrown
                // while loading the source order reach the catch below and are shown as a message.
                if (dlg.ShowDialog() == true && int.TryParse(dlg.SelectedKey, out var sid) && sid > 0) await LoadSourceOrderData(sid);
            }
            catch (Exception ex) { MessageBox.Show("加载批发单失败: " + ex.Message); }
        }

        /// <summary>先读取并校验来源单，失败或取消时不改动当前明细与客户。</summary>
        private async Task LoadSourceOrderData(int sourceId)
        {
            var orderRes = JObject.Parse(await ApiHelper.GetAsync("/api/wholesale/orders?id=" + sourceId, 10000));
            if (orderRes.Value<bool?>("success") != true || !(orderRes["data"] is JObject order) || !(orderRes["items"] is JArray items))
                throw new InvalidOperationException(orderRes.Value<string>("error") ?? "来源单据加载失败");
            // All lines are mapped before the confirmation and before any field is assigned, so a
            // bad response throws without touching the current state.
            var mapped = items.Select(it => ReadLine(it, true)).ToList();
            int customerId = ApiHelper.SafeGetInt(order["customerId"], 0);
            if (customerId <= 0) throw new InvalidOperationException("来源单据缺少客户");
            // Confirmation is asked only when some existing line has a product; answering No
            // returns with nothing changed.
            if (_items.Any(i => i.ProductId > 0) && MessageBox.Show("引用将替换现有明细，是否继续？", "引用批发单", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            _sourceOrderId = sourceId;
            _sourceOrderNo = order.Value<string>("documentNo") ?? "";
            _pendingCustomerId = customerId;
            _pendingCustomerName = order.Value<string>("customerName") ?? "";
            ApplyPendingCustomer();
            int storeId = ApiHelper.SafeGetInt(order["storeId"], 0);
            // The store is replaced only when the source order carries one; ApplyPendingStore adds
            // it to the list if it is missing.
            if (storeId > 0) { _pendingStoreId = storeId; _pendingStoreName = order.Value<string>("storeName") ?? ""; ApplyPendingStore(); }
            SourceInfoBar.Visibility = Visibility.Visible;
            TxtSourceInfo.Text = "引用批发单: " + _sourceOrderNo;
            // Both collections are cleared together to keep their one-to-one order, then the
            // source lines are rebuilt and a trailing blank row is added for new entries.
            SpRows.Children.Clear(); _items.Clear();
            foreach (var line in mapped) AddNewRow(line);
            AddNewRow();
            UpdateTotal();
            ApplyReadOnly();
        }

        /// <summary>
        /// A missing conversionRate becomes 1, and a present one is parsed with default 0.
        /// isPackage is true for "1" or for "true" in any case, so "True" gives true and "0" gives
        /// false.
        /// </summary>
        private static PurchaseItemLine ReadLine(JToken item, bool fromReference)
        {
            // An expiry string longer than 10 characters keeps only its first 10 characters;
            // shorter strings are kept whole.
            string ed = item.Value<string>("expiryDate") ?? "";
            return new PurchaseItemLine
            {
                ProductId = ApiHelper.SafeGetInt(item["productId"], 0),
                ProductCode = item.Value<string>("productCode") ?? "",
                ProductName = item.Value<string>("productName") ?? "",
                Barcode = item.Value<string>("barcode") ?? "",
                CategoryName = item.Value<string>("category") ?? "",
                Unit = item.Value<string>("unit") ?? "",
                Quantity = ApiHelper.SafeGetDouble(item["quantity"], 0),
                Price = ApiHelper.SafeGetDouble(item["price"], 0),
                ConversionRate = item["conversionRate"] == null ? 1 : ApiHelper.SafeGetDecimal(item["conversionRate"], 0),
                IsPackage = item["isPackage"]?.ToString() == "1" || string.Equals(item["isPackage"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase),
                PriceFromReference = fromReference,
                Remark = item.Value<string>("remark") ?? "",
                ExpiryManage = item.Value<int?>("expiryManage") ?? 0,
                ShelfLifeDays = item.Value<int?>("shelfLifeDays") ?? 0,
                ExpiryOutMode = item.Value<int?>("expiryOutMode") ?? 0,
                ExpiryBatchId = item.Value<int?>("expiryBatchId") ?? 0,
                ExpiryDate = ed.Length > 10 ? ed.Substring(0, 10) : ed
            };
        }

        // ========== 行操作 ==========
        private PurchaseRowControl NewRow(PurchaseItemLine line)
        {
            // 退货单价取批发价，没有批发价取零售价
            var row = new PurchaseRowControl { DocKey = "wholesale_return", PickPrice = p => (double)(p.WholesalePrice > 0 ? p.WholesalePrice : p.Price) };
            // Bind registers this control as the row's host, and the host methods here receive the
            // row's callbacks.
            row.Bind(line, this);
            row.SetBarcodeEnabled(IsSupplierSelected());
            // Read-only rows are locked as they are created, so rows loaded into a closed document
            // cannot be edited.
            if (_readOnly) row.SetReadOnly();
            row.SetExpiryColumnsVisible(false, true);
            return row;
        }

        private PurchaseRowControl AddNewRow(PurchaseItemLine line = null)
        {
            // Every append goes through here, so _items and SpRows grow together and line numbers
            // stay 1-based in order.
            if (line == null) line = new PurchaseItemLine();
            _items.Add(line);
            var row = NewRow(line);
            SpRows.Children.Add(row);
            RefreshLineNos();
            return row;
        }

        /// <summary>
        /// Model LineNo and the row's displayed TxtLineNo are refreshed separately; delete, insert
        /// and move call both so that both match the new positions.
        /// </summary>
        private void RefreshLineNos() { for (int i = 0; i < _items.Count; i++) _items[i].LineNo = i + 1; }

        private void RefreshRowNoTexts()
        {
            for (int i = 0; i < SpRows.Children.Count; i++)
                if (SpRows.Children[i] is PurchaseRowControl rc && rc.FindName("TxtLineNo") is TextBlock txt) txt.Text = (i + 1).ToString();
        }

        public void DeleteRow(PurchaseRowControl rowCtrl)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(rowCtrl);
            if (idx < 0 || idx >= _items.Count) return;
            // The last remaining row cannot be deleted, so the editor is never left empty.
            if (_items.Count <= 1) { MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            _items.RemoveAt(idx);
            SpRows.Children.RemoveAt(idx);
            RefreshLineNos(); RefreshRowNoTexts(); UpdateTotal();
            // Focus is deferred through the dispatcher until the removal has been laid out. The
            // index is clamped: deleting row index 2 of 3 focuses the new last row, index 1.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                int fi = Math.Min(idx, _items.Count - 1);
                if (fi >= 0 && fi < SpRows.Children.Count && SpRows.Children[fi] is PurchaseRowControl row) row.FocusBarcode();
            }));
        }

        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly) return;
            // The blank line goes into _items and SpRows at the same index, directly after the
            // given row, and the new row's code box gets focus.
            int idx = SpRows.Children.IndexOf(row); if (idx < 0 || idx >= _items.Count) return;
            var line = new PurchaseItemLine();
            _items.Insert(idx + 1, line);
            var newRow = NewRow(line);
            SpRows.Children.Insert(idx + 1, newRow);
            RefreshLineNos(); RefreshRowNoTexts(); UpdateTotal();
            newRow.FocusCode();
        }

        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            int newIdx = idx + offset;
            // Out-of-range moves are ignored. Moving the first row up gives newIdx -1, and moving
            // the last row down gives newIdx equal to Count; neither does anything.
            if (idx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count || idx >= _items.Count) return;
            var line = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(newIdx, line);
            SpRows.Children.RemoveAt(idx);
            // The same row control is reinserted, so it stays bound to the line it moved with.
            SpRows.Children.Insert(newIdx, row);
            RefreshLineNos(); RefreshRowNoTexts();
        }

        public void UpdateTotal()
        {
            var valid = _items.Where(i => i.ProductId > 0).ToList();
            TxtTotalQty.Text = valid.Sum(i => i.Quantity).ToString("0.####");
            TxtTotalAmt.Text = valid.Sum(i => i.Quantity * i.Price).ToString("F2");
        }

        public void OnLineFilled(PurchaseItemLine line)
        {
            UpdateTotal();
            // Filling the last line adds a new blank row, so an editable document always ends with
            // an empty row.
            if (!_readOnly && line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1) AddNewRow();
        }

        public void SearchProductsForRow(PurchaseItemLine line, string keyword, int page)
        {
            int idx = _items.IndexOf(line);
            // The line's index in _items locates its row in SpRows, relying on the two lists
            // staying in the same order.
            if (idx >= 0 && idx < SpRows.Children.Count && SpRows.Children[idx] is PurchaseRowControl row) _ = LoadProductsAsync(row, keyword, page);
        }

        public void LoadDefaultProducts(PurchaseRowControl rowCtrl, int page = 0) { _ = LoadProductsAsync(rowCtrl, "", page); }

        private async Task LoadProductsAsync(PurchaseRowControl row, string keyword, int page)
        {
            // The token marks this request as the row's latest. Responses are dropped if a newer
            // search started while awaiting, on success and on error alike.
            int request = row.BeginProductSearch();
            try
            {
                string storeQ = StoreId > 0 ? "storeId=" + StoreId + "&" : "";
                // Rows count pages from 0 and the API from 1, hence page + 1. A null keyword is
                // sent as empty, and storeId is added only for a real store.
                var result = JObject.Parse(await ApiHelper.GetAsync($"/api/products?{storeQ}page={page + 1}&keyword={Uri.EscapeDataString(keyword ?? "")}&{SearchSettings.QuerySuffix("wholesale_return")}", 10000));
                if (!row.IsCurrentProductSearch(request)) return;
                if (result.Value<bool?>("success") != true || !(result["data"] is JArray data)) throw new InvalidOperationException(result.Value<string>("error") ?? "商品查询失败");
                // lastPurchasePrice maps to CostPrice. NewRow's PickPrice uses WholesalePrice when
                // it is above 0, otherwise Price.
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
                    Price = ApiHelper.SafeGetDecimal(p["price"], 0),
                    WholesalePrice = ApiHelper.SafeGetDecimal(p["wholesalePrice"], 0),
                    ExpiryManage = p.Value<int?>("expiryManage") ?? 0,
                    ShelfLifeDays = p.Value<int?>("shelfLifeDays") ?? 0,
                    ExpiryOutMode = p.Value<int?>("expiryOutMode") ?? 0
                }).ToList();
                // Missing paging fields default to 1 total page and 0 items.
                row.SetProductPage(products, page, ApiHelper.SafeGetInt(result["totalPages"], 1), ApiHelper.SafeGetInt(result["total"], 0));
            }
            catch (Exception ex)
            {
                if (row.IsCurrentProductSearch(request)) row.SetProductPage(new List<ProductItem>(), page, 1, 0, ex.Message);
            }
        }

        private void FocusNextBarcode(PurchaseItemLine line)
        {
            // An unknown line gives IndexOf -1, so next is 0, which the next > 0 check rejects.
            int next = _items.IndexOf(line) + 1;
            if (next > 0 && next < SpRows.Children.Count && SpRows.Children[next] is PurchaseRowControl row)
                Dispatcher.BeginInvoke(new Action(() => row.FocusBarcode()));
        }

        /// <summary>
        /// Pressing Enter in a row's price or amount moves focus to the next row's barcode box, if
        /// there is a next row.
        /// </summary>
        public void OnEnterFromPrice(PurchaseItemLine line) { FocusNextBarcode(line); }
        public void OnEnterFromAmount(PurchaseItemLine line) { FocusNextBarcode(line); }

        public void FocusPriceOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count && SpRows.Children[idx] is PurchaseRowControl row)
                Dispatcher.BeginInvoke(new Action(() => row.FocusPrice()));
        }

        // ========== 读取 ==========
        private async Task LoadData()
        {
            try
            {
                // Errors reported by the server are shown and the load stops. Exceptions go to the
                // error report dialog at the end.
                var result = JObject.Parse(await ApiHelper.GetAsync("/api/wholesale/return/orders?id=" + _id, 10000));
                if (result.Value<bool?>("success") != true || !(result["data"] is JObject order))
                {
                    MessageBox.Show("加载批发退货单失败: " + (result.Value<string>("error") ?? "未知错误"));
                    return;
                }
                // 非待审核单据一律只读
                _readOnly = _readOnly || order.Value<string>("status") != "pending";
                TxtDocNo.Text = order.Value<string>("documentNo") ?? "";
                TxtRemark.Text = order.Value<string>("remark") ?? "";
                string created = order.Value<string>("createdAt") ?? "";
                // When createdAt is shorter than 10 characters, the constructor's date of today is
                // kept.
                if (created.Length >= 10) TxtDate.Text = created.Substring(0, 10);
                _sourceOrderId = ApiHelper.SafeGetInt(order["sourceOrderId"], 0);
                _sourceOrderNo = order.Value<string>("sourceOrderNo") ?? "";
                if (!string.IsNullOrEmpty(_sourceOrderNo)) { SourceInfoBar.Visibility = Visibility.Visible; TxtSourceInfo.Text = "引用批发单: " + _sourceOrderNo; }
                _pendingCustomerId = ApiHelper.SafeGetInt(order["customerId"], 0);
                _pendingCustomerName = order.Value<string>("customerName") ?? "";
                _pendingStoreId = ApiHelper.SafeGetInt(order["storeId"], 0);
                _pendingStoreName = order.Value<string>("storeName") ?? "";
                // If the customer or store list has not arrived yet, these calls do nothing now
                // and LoadCustomers or LoadStoresAsync apply the pending values later.
                ApplyPendingCustomer();
                ApplyPendingStore();
                if (result["items"] is JArray items)
                {
                    SpRows.Children.Clear(); _items.Clear();
                    foreach (var it in items) AddNewRow(ReadLine(it, _sourceOrderId > 0));
                    // Only an editable document gets the trailing blank row used for entry.
                    if (!_readOnly) AddNewRow();
                    UpdateTotal();
                }
                ApplyReadOnly();
                // The customer may have just been selected, so barcode gating is recomputed for
                // all loaded rows.
                UpdateCustomerDependentState();
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载批发退货单失败", ex); }
        }

        // ========== 保存 / 关闭 ==========
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_readOnly || _saving) return;
            // Focus is cleared and every row is synced into its line before validation, so values
            // still being typed are included.
            Keyboard.ClearFocus();
            foreach (var row in SpRows.Children.OfType<PurchaseRowControl>()) row.SyncToLine();
            int customerId = PickerCustomer.SelectedId;
            if (customerId <= 0) { MessageBox.Show("请选择客户"); return; }
            var valid = _items.Where(i => i.ProductId > 0).ToList();
            if (valid.Count == 0) { MessageBox.Show("请添加商品明细"); return; }
            if (StoreId <= 0) { MessageBox.Show("请选择门店"); return; }
            // A line needs a chosen batch when it is expiry-managed (1), uses out mode 1, has no
            // batch id and offers more than one expiry option.
            var badLot = valid.FirstOrDefault(i => i.ExpiryManage == 1 && i.ExpiryOutMode == 1 && i.ExpiryBatchId <= 0 && i.ExpiryOptionsCount > 1);
            if (badLot != null) { MessageBox.Show($"商品「{badLot.ProductName}」有多个有效期，请选择本次退货的效期"); return; }

            // Only lines with a product are sent; the trailing blank row is left out.
            var itemArr = new JArray();
            foreach (var i in valid)
                itemArr.Add(new JObject
                {
                    ["productId"] = i.ProductId, ["productName"] = i.ProductName, ["quantity"] = i.Quantity, ["price"] = i.Price,
                    ["barcode"] = i.Barcode ?? "", ["unit"] = i.Unit ?? "", ["category"] = i.CategoryName ?? "", ["remark"] = i.Remark ?? "",
                    ["conversionRate"] = i.ConversionRate, ["isPackage"] = i.IsPackage,
                    ["expiryBatchId"] = i.ExpiryBatchId, ["expiryDate"] = i.ExpiryDate ?? ""
                });
            string customerName = PickerCustomer.SelectedItem?.Name ?? "";
            _saving = true; BtnSave.IsEnabled = false;
            try
            {
                string resp;
                // An update sends the id, store, customer, remark and items. Document number,
                // source order and operator are sent only when creating.
                if (_id > 0)
                    resp = await ApiHelper.PutAsync("/api/wholesale/return/orders", JsonConvert.SerializeObject(new { id = _id, storeId = StoreId, storeName = StoreName, customerId, customerName, remark = TxtRemark.Text, items = itemArr }));
                else
                    resp = await ApiHelper.PostAsync("/api/wholesale/return/orders", JsonConvert.SerializeObject(new
                    {
                        // "WR" + 本地时间 14 位
                        documentNo = "WR" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                        sourceOrderId = _sourceOrderId, sourceOrderNo = _sourceOrderNo,
                        customerId, customerName, remark = TxtRemark.Text,
                        userId = CurrentSession.UserId, operatorName = CurrentSession.DisplayName,
                        storeId = StoreId, storeName = StoreName, items = itemArr
                    }));
                var result = JObject.Parse(resp);
                // OnEditDone(true) is raised only when the response's success flag is true;
                // otherwise the server error is shown.
                if (result["success"]?.Value<bool>() == true) OnEditDone?.Invoke(true);
                else MessageBox.Show("保存失败: " + (result["error"]?.ToString() ?? "未知错误"));
            }
            catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message); }
            finally { _saving = false; BtnSave.IsEnabled = true; }
        }

        /// <summary>
        /// Cancel does nothing while a save is in flight, so the host is not told the edit ended
        /// mid-request.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { if (_saving) return; OnEditDone?.Invoke(false); }

        /// <summary>
        /// Has an empty body, so the call from the Loaded handler changes nothing.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }
}
