/*
 * Edits or views one wholesale outbound order. It loads the customer list, the store list and, for
 * a saved order, the header and item lines from the HTTP API. It keeps `_items` and the
 * `PurchaseRowControl` children of `SpRows` index-aligned, so most row callbacks find their row
 * through the line's position in `_items`. The chosen customer decides whether barcode entry is
 * enabled and which price mode the rows and product lookups use. Saving posts a new order or puts
 * an existing one. Express shipping is gated on the saved id and the "approved" status. Printing
 * and column widths follow a `DocPrintConfig` read from a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    public partial class WholesaleOrderEditControl : UserControl, IPurchaseEditParent, IRowEditHost
    {
        /// <summary>
        /// Zero or less means a new, unsaved order; a positive value is the server id. It decides
        /// POST versus PUT on save, whether the store can be switched, and whether printing and
        /// express shipping are allowed.
        /// </summary>
        private int _id;
        private bool _readOnly;
        /// <summary>
        /// Null until the user picks a customer or a loaded order's customer is resolved;
        /// `IsSupplierSelected` and every price-mode lookup read this field.
        /// </summary>
        private WholesaleCustomerOption _selectedCustomer;
        /// <summary>
        /// Customer id taken from a loaded order header. `LoadCustomers` and `LoadData` run
        /// concurrently, so if the header arrives before the customer list, this id lets
        /// `LoadCustomers` select the customer once the list is in.
        /// </summary>
        private int _pendingCustomerId;
        /// <summary>
        /// Holds one entry per child of `SpRows`, in the same order. Every insert, remove and move
        /// changes both collections at the same index.
        /// </summary>
        private List<PurchaseItemLine> _items = new List<PurchaseItemLine>();
        private List<WholesaleCustomerOption> _allCustomers = new List<WholesaleCustomerOption>();
        /// <summary>
        /// Read once when the control is created. The same instance drives column widths, row cells
        /// and the print preview, and the settings dialog edits it in place.
        /// </summary>
        private DocPrintConfig _printCfg = DocPrintConfig.Load("wholesale_print_config.json");
        /// <summary>
        /// Only set from a loaded order's `storeName`, so a new order prints with an empty store
        /// title and store name.
        /// </summary>
        private string _storeName = "";
        /// <summary>
        /// Starts as the session's display name and is replaced by the header's `operatorName` when
        /// an existing order is loaded.
        /// </summary>
        private string _operatorName = "";

        /// <summary>
        /// Raised with true after a successful save, and with false on Escape or Cancel.
        /// </summary>
        public Action<bool> OnEditDone;

        /// <summary>
        /// Returns 0 when nothing is selected or the placeholder entry (Id 0) is selected; product
        /// queries only add `storeId` when this is positive.
        /// </summary>
        private int SelectedStoreId
        {
            get { return (CmbStore.SelectedItem as StoreListItem)?.Id ?? 0; }
        }
        private List<StoreListItem> _stores = new List<StoreListItem>();

        private string _orderStatus = "pending";   // 记录批发单状态，用于判控「寄快递」
        /// <summary>
        /// First shipment the server returns for this order, or null; `UpdateExpressBar` reads it
        /// to choose the banner text.
        /// </summary>
        private ExpressShipment _expressShipment;

        /// <summary>
        /// `LoadCustomers`, `LoadData` and `LoadStoresAsync` start here without being awaited, so
        /// their results can arrive in any order. Each of them handles the case where the others
        /// have not finished yet.
        /// </summary>
        public WholesaleOrderEditControl(int id, bool readOnly = false)
        {
            InitializeComponent();
            _id = id;
            _readOnly = readOnly;
            DocFontSettings.HookHeader(this, HeaderBar, "wholesale_order");

            // Read-only mode locks the header inputs and hides Save. Each row is locked separately
            // when it is created in `AddNewRow`.
            if (_readOnly)
            {
                TxtCustomer.IsReadOnly = true; TxtCustomer.Cursor = Cursors.Arrow;
                BtnCustomerMore.IsEnabled = false;
                TxtRemark.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
            }
            // Defaults to today; `LoadData` overwrites it with the date part of the order's
            // `createdAt`.
            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");

            // 开单门店：先清空，等门店接口返回后再填充
            _stores.Clear();
            // The combo starts bound to an empty list, unselected and disabled, so no store can be
            // picked until the store request has succeeded.
            CmbStore.ItemsSource = _stores;
            CmbStore.DisplayMemberPath = "Name";
            CmbStore.SelectedIndex = -1;   // 开单时不显示/不默认选特定门店
            CmbStore.IsEnabled = false;     // 加载接口成功后再决定是否可下拉切换
            _storeName = "";

            _operatorName = CurrentSession.DisplayName ?? "";

            // The blank row added here keeps the editor from ever showing no rows. For an existing
            // order, `LoadData` clears it and rebuilds the rows from the server.
            LoadCustomers();
            AddNewRow();
            if (id > 0) LoadData();

            // 异步请求门店列表接口
            _ = LoadStoresAsync();

            // Handled at preview level so it runs before child controls. Escape first closes an
            // open customer popup, and only a second Escape ends editing without saving.
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    if (CustomerPopup.IsOpen) { CustomerPopup.IsOpen = false; e.Handled = true; return; }
                    OnEditDone?.Invoke(false); return;
                }
                // Ctrl+P 预览打印：用最新明细绘制，所见即所得；未保存给提示
                if (e.Key == Key.P && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                { e.Handled = true; BtnPrint_Click(null, null); }
            };

            // Runs after the first row exists, so the header widths and that row's cells are set
            // from the same config.
            ApplyColumnVisibility();
        }

        #region 客户加载
        /// <summary>
        /// Any exception, including a failed request or bad JSON, is swallowed and leaves the list
        /// empty. The list is cleared before parsing, so a non-success reply also leaves it empty.
        /// </summary>
        private async void LoadCustomers()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/wholesale-customers");
                var obj = JObject.Parse(json);
                _allCustomers.Clear();
                if (obj["success"]?.Value<bool>() == true && obj["data"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        _allCustomers.Add(new WholesaleCustomerOption
                        {
                            Id = ApiHelper.SafeGetInt(item["id"]),
                            Name = item["name"]?.ToString() ?? "",
                            Phone = item["phone"]?.ToString() ?? "",
                            Address = item["address"]?.ToString() ?? "",
                            ContactName = item["contactName"]?.ToString() ?? "",
                            PriceMode = ApiHelper.SafeGetInt(item["priceMode"])
                        });
                    }
                }
                // Covers the case where `LoadData` already read the order's customer id but could
                // not find it because the list was still empty at that time.
                if (_selectedCustomer == null && _pendingCustomerId > 0)
                {
                    var pending = _allCustomers.FirstOrDefault(s => s.Id == _pendingCustomerId);
                    if (pending != null) { _selectedCustomer = pending; TxtCustomer.Text = pending.Name; }
                }
                // Runs even with no customer, which leaves barcode entry disabled on every row and
                // the price mode at 0.
                UpdateCustomerDependentState();
            }
            catch { }
        }

        /// <summary>
        /// Opens the popup only for keyboard focus. A mouse press is left to the mouse-up handler,
        /// so one click does not open the popup twice.
        /// </summary>
        private void TxtCustomer_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_readOnly) return;
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            if (CustomerPopup.IsOpen) return;
            OpenCustomerPopup();
        }

        private void TxtCustomer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Deferred at Input priority so the click has finished moving focus before `IsFocused`
            // is checked.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_readOnly) return;
                if (CustomerPopup.IsOpen) return;
                if (!TxtCustomer.IsFocused) return;
                OpenCustomerPopup();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// The button is disabled in read-only mode, so no read-only check is needed here.
        /// </summary>
        private void BtnCustomerMore_Click(object sender, RoutedEventArgs e)
        {
            OpenCustomerPopup();
        }

        /// <summary>
        /// Deferred so the pointer position is settled after the focus change. The popup stays open
        /// while the mouse is over it, for example when the user clicks into the list.
        /// </summary>
        private void CustomerPopup_LostFocus(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!CustomerPopup.IsMouseOver)
                    CustomerPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Resets the filter so the first ten customers show, then focuses the search box after the
        /// popup has opened.
        /// </summary>
        private void OpenCustomerPopup()
        {
            TxtCustomerSearch.Text = "";
            RefreshCustomerList("");
            CustomerPopup.IsOpen = true;
            Dispatcher.BeginInvoke(new Action(() => TxtCustomerSearch.Focus()));
        }

        private void TxtCustomerSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var keyword = (TxtCustomerSearch.Text ?? "").Trim();
            RefreshCustomerList(keyword);
        }

        /// <summary>
        /// Down moves focus onto the first list item; its container only exists after layout, hence
        /// the deferred focus. Return takes the current selection, which `RefreshCustomerList` sets
        /// to the first match.
        /// </summary>
        private void TxtCustomerSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (LstCustomer.Items.Count > 0)
                {
                    LstCustomer.SelectedIndex = 0;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var item = LstCustomer.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                        if (item != null) item.Focus();
                    }));
                }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return)
            {
                SelectCurrentCustomer();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                CustomerPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void LstCustomer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SelectCurrentCustomer();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                CustomerPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void LstCustomer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentCustomer();
        }

        /// <summary>
        /// Does nothing when no item is selected, for example when the filter matched nothing. On a
        /// pick it updates every row's barcode state and price mode, then moves focus to the first
        /// row's barcode box for scanning.
        /// </summary>
        private void SelectCurrentCustomer()
        {
            var item = LstCustomer.SelectedItem as WholesaleCustomerOption;
            if (item != null)
            {
                _selectedCustomer = item;
                TxtCustomer.Text = item.Name;
                CustomerPopup.IsOpen = false;
                UpdateCustomerDependentState();
                FocusFirstRowCode();
            }
        }

        /// <summary>
        /// Always targets the first row, not the first empty one.
        /// </summary>
        private void FocusFirstRowCode()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (SpRows.Children.Count > 0)
                {
                    var rowCtrl = SpRows.Children[0] as PurchaseRowControl;
                    if (rowCtrl != null) rowCtrl.FocusBarcode();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Case-insensitive substring match on the name only, capped at ten results. For example,
        /// "li" matches both "Li Hua" and "Ollie"; an empty keyword lists the first ten customers
        /// in server order.
        /// </summary>
        private void RefreshCustomerList(string keyword)
        {
            IEnumerable<WholesaleCustomerOption> src = _allCustomers;
            if (!string.IsNullOrEmpty(keyword))
                src = src.Where(s => s.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            var list = src.Take(10).ToList();
            LstCustomer.ItemsSource = list;
            if (list.Count > 0) LstCustomer.SelectedIndex = 0;
        }
        #endregion

        #region IPurchaseEditParent
        /// <summary>
        /// Part of the row host contract; the "supplier" in this control is the selected customer.
        /// </summary>
        public bool IsSupplierSelected()
        {
            return _selectedCustomer != null;
        }

        /// <summary>
        /// Warns that a customer must be chosen and returns focus to the customer box.
        /// </summary>
        public void FocusSupplier()
        {
            ModernMessageBox.Show("请先选择客户", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            TxtCustomer.Focus();
        }

        /// <summary>
        /// Applies to the existing rows only; rows created later get the same two settings in
        /// `AddNewRow` and `InsertRowAfter`.
        /// </summary>
        private void UpdateCustomerDependentState()
        {
            bool enabled = IsSupplierSelected();
            foreach (var child in SpRows.Children)
            {
                var rowCtrl = child as PurchaseRowControl;
                if (rowCtrl != null)
                {
                    rowCtrl.SetBarcodeEnabled(enabled);
                    rowCtrl.PriceMode = _selectedCustomer?.PriceMode ?? 0; // 随客户联动价格模式
                }
            }
        }

        /// <summary>
        /// Appends the line to `_items` and the row to `SpRows` together to keep them
        /// index-aligned, then renumbers `LineNo`. A null argument creates a blank line, which is
        /// how the trailing empty row is added.
        /// </summary>
        private PurchaseRowControl AddNewRow(PurchaseItemLine line = null)
        {
            if (line == null) line = new PurchaseItemLine();
            _items.Add(line);
            var row = new PurchaseRowControl { DocKey = "wholesale_order" };
            row.PriceMode = _selectedCustomer?.PriceMode ?? 0;
            row.Bind(line, this);
            row.SetBarcodeEnabled(IsSupplierSelected());
            if (_readOnly) row.SetReadOnly();
            ApplyRowColumns(row);
            SpRows.Children.Add(row);
            RefreshLineNos();
            return row;
        }

        /// <summary>
        /// Finds the row by line identity and removes the same index from both collections. It
        /// silently refuses to remove the only remaining line; `DeleteRow` shows the message for
        /// that case.
        /// </summary>
        private void RemoveRow(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            if (_items.Count <= 1) return; // keep at least one empty row
            _items.RemoveAt(idx);
            SpRows.Children.RemoveAt(idx);
            RefreshLineNos();
            UpdateTotal();
        }

        /// <summary>
        /// `LineNo` runs from 1 over every line, including the blank trailing row.
        /// </summary>
        private void RefreshLineNos()
        {
            for (int i = 0; i < _items.Count; i++)
                _items[i].LineNo = i + 1;
        }

        /// <summary>
        /// Finds the line by the row control's position, then delegates to `RemoveRow`, which
        /// renumbers the lines and recomputes the totals.
        /// </summary>
        public void DeleteRow(PurchaseRowControl rowCtrl)
        {
            int idx = SpRows.Children.IndexOf(rowCtrl);
            if (idx < 0 || idx >= _items.Count) return;
            if (_items.Count <= 1)
            {
                MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            RemoveRow(_items[idx]);
        }

        /// <summary>
        /// Inserts a blank line directly after the given row and places the new control at the same
        /// index. The early read-only return is why the new row is never set read-only.
        /// </summary>
        public void InsertRowAfter(System.Windows.FrameworkElement row)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            if (idx < 0 || idx >= _items.Count) return;
            var newLine = new PurchaseItemLine();
            _items.Insert(idx + 1, newLine);
            var newRow = new PurchaseRowControl { DocKey = "wholesale_order" };
            newRow.PriceMode = _selectedCustomer?.PriceMode ?? 0;
            newRow.Bind(newLine, this);
            newRow.SetBarcodeEnabled(IsSupplierSelected());
            ApplyRowColumns(newRow);
            SpRows.Children.Insert(idx + 1, newRow);
            RefreshLineNos();
            RefreshRowNoTexts();
            UpdateTotal();
            newRow.FocusCode();
        }

        /// <summary>
        /// An offset of -1 moves the row up and +1 moves it down. For example, a row at index 2
        /// with offset -1 lands at index 1, while index 0 with offset -1 does nothing. Totals do
        /// not change, so they are not recomputed.
        /// </summary>
        public void MoveRow(System.Windows.FrameworkElement row, int offset)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            int newIdx = idx + offset;
            if (idx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count) return;
            if (idx >= _items.Count) return;
            var line = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(newIdx, line);
            SpRows.Children.RemoveAt(idx);
            SpRows.Children.Insert(newIdx, row);
            RefreshLineNos();
            RefreshRowNoTexts();
        }

        /// <summary>
        /// Rewrites the visible number in each row's `TxtLineNo` element, which `LineNo` alone does
        /// not update.
        /// </summary>
        private void RefreshRowNoTexts()
        {
            for (int i = 0; i < SpRows.Children.Count; i++)
            {
                var rowCtrl = SpRows.Children[i] as PurchaseRowControl;
                if (rowCtrl != null)
                {
                    var tb = rowCtrl.FindName("TxtLineNo") as TextBlock;
                    if (tb != null) tb.Text = (i + 1).ToString();
                }
            }
        }

        /// <summary>
        /// Only lines with a product count. For example, lines of 2 × 3.5 and 1.25 × 10 plus a
        /// blank row give a quantity of "3.25" (up to four decimals, trailing zeros dropped) and an
        /// amount of "19.50".
        /// </summary>
        public void UpdateTotal()
        {
            var valid = _items.Where(i => i.ProductId > 0).ToList();
            double qty = valid.Sum(i => i.Quantity);
            double amt = valid.Sum(i => i.Quantity * i.Price);
            TxtTotalQty.Text = qty.ToString("0.####");
            TxtTotalAmt.Text = amt.ToString("F2");
        }
        #endregion

        #region 门店加载
        /// <summary>
        /// The success flag is checked first; then `StorePermissionHelper` filters the stores for
        /// the "order" scope, and entries with an id of zero or less are dropped. Any early return
        /// or exception leaves the combo empty or unchanged and disabled.
        /// </summary>
        private async System.Threading.Tasks.Task LoadStoresAsync()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=order");
                var obj = JObject.Parse(json);
                if (obj["success"]?.Value<bool>() != true) return; // 失败保持现状
                var arr = StorePermissionHelper.ParseAndFilter(json, "order");
                if (arr.Count == 0) return;
                var list = new List<StoreListItem>();
                foreach (var item in arr)
                {
                    int id = ApiHelper.SafeGetInt(item["id"]);
                    if (id > 0)
                        list.Add(new StoreListItem { Id = id, Name = item["name"]?.ToString() ?? "" });
                }
                if (list.Count == 0) return;

                // 编辑单据时,若其门店已被禁用/不可见,补入列表,避免选中值丢失
                int curId = _id > 0 ? ((CmbStore.SelectedItem as StoreListItem)?.Id ?? 0) : 0;
                string curName = (CmbStore.SelectedItem as StoreListItem)?.Name ?? "";
                if (curId > 0 && !list.Any(s => s.Id == curId))
                    list.Insert(0, new StoreListItem { Id = curId, Name = curName });

                // 开单时不默认选第一家，而是插入仅作展示的 "请选择门店"（Id=0 表示未选）
                if (_id <= 0 && list.Count != 1)
                    list.Insert(0, new StoreListItem { Id = 0, Name = "请选择门店" });

                // `List` raises no change notifications, so `ItemsSource` is set to null and back
                // to make the combo show the new entries.
                _stores = list;
                CmbStore.ItemsSource = null;
                CmbStore.ItemsSource = _stores;
                CmbStore.DisplayMemberPath = "Name";
                // A new order gets the first entry, which is either the placeholder or the single
                // store.
                CmbStore.SelectedItem = curId > 0
                    ? _stores.FirstOrDefault(x => x.Id == curId)
                    : _stores.FirstOrDefault();
                // 开单且真实门店≥2时可下拉切换；加载失败则保持锁定
                CmbStore.IsEnabled = !_readOnly && _id <= 0 && _stores.Count(s => s.Id > 0) > 1;
            }
            catch { /* 失败保持现状 */ }
        }
        #endregion

        #region 数据加载
        /// <summary>
        /// On success it fills the header, store, customer and rows, then starts the expiry and
        /// express loads. Any exception is shown in an error dialog; a non-success reply changes
        /// nothing.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/wholesale/orders?id=" + _id);
                var obj = JObject.Parse(json);
                if (obj["success"]?.Value<bool>() == true)
                {
                    var header = obj["data"] as JObject;
                    if (header != null)
                    {
                        TxtDocNo.Text = header["documentNo"]?.ToString() ?? "";
                        TxtRemark.Text = header["remark"]?.ToString() ?? "";
                        // Falls back to "pending" when the status is missing; only "approved"
                        // unlocks express shipping.
                        _orderStatus = header["status"]?.ToString() ?? "pending";

                        // 编辑单据时:精确选中单据原门店(ID 匹配单据 storeId)
                        int hdrStoreId = ApiHelper.SafeGetInt(header["storeId"]);
                        // If the store list has not arrived yet, `_stores` is still the empty
                        // initial list, so the order's store is inserted here. `LoadStoresAsync`
                        // later keeps it because it is then the current selection.
                        if (hdrStoreId > 0)
                        {
                            var matched = _stores.FirstOrDefault(x => x.Id == hdrStoreId);
                            if (matched == null)
                            {
                                // 列表里没有(如被禁用/下架),补一个门店项(用 storeName 兜底)
                                matched = new StoreListItem { Id = hdrStoreId, Name = header["storeName"]?.ToString() ?? ("门店" + hdrStoreId) };
                                // Rebinding is needed because inserting into a plain `List` does
                                // not refresh the combo.
                                _stores.Insert(0, matched);
                                CmbStore.ItemsSource = null;
                                CmbStore.ItemsSource = _stores;
                                CmbStore.DisplayMemberPath = "Name";
                            }
                            CmbStore.SelectedItem = matched;
                        }

                        // 打印门店名优先用单据带出的门店名
                        var hdrStoreName = header["storeName"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(hdrStoreName)) _storeName = hdrStoreName;

                        var opName = header["operatorName"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(opName)) _operatorName = opName;
                        var ca = header["createdAt"]?.ToString();
                        // Keeps the first ten characters, which is the date part of an ISO-style
                        // timestamp; shorter values leave today's date.
                        if (!string.IsNullOrEmpty(ca) && ca.Length >= 10) TxtDate.Text = ca.Substring(0, 10);

                        // If the customer list is not loaded yet, `found` is null and
                        // `LoadCustomers` resolves the customer later through
                        // `_pendingCustomerId`.
                        int cid = ApiHelper.SafeGetInt(header["customerId"]);
                        _pendingCustomerId = cid;
                        var found = _allCustomers.FirstOrDefault(s => s.Id == cid);
                        if (found != null)
                        {
                            _selectedCustomer = found;
                            TxtCustomer.Text = found.Name;
                            UpdateCustomerDependentState();
                        }
                    }

                    // Rows are rebuilt only when the reply has an items array, replacing the
                    // initial blank row. Each loaded line goes through `AddNewRow`, so it gets the
                    // current price mode and read-only state.
                    var itemsArr = obj["items"] as JArray;
                    if (itemsArr != null)
                    {
                        SpRows.Children.Clear();
                        _items.Clear();
                        foreach (var item in itemsArr)
                        {
                            var line = new PurchaseItemLine
                            {
                                ProductId = ApiHelper.SafeGetInt(item["productId"]),
                                ProductCode = item["productCode"]?.ToString() ?? "",
                                ProductName = item["productName"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                CategoryName = item["category"]?.ToString() ?? "",
                                Spec = item["spec"]?.ToString() ?? "",
                                Unit = item["unit"]?.ToString() ?? "",
                                Quantity = ApiHelper.SafeGetDouble(item["quantity"]),
                                Price = item["price"]?.Value<double>() ?? 0,
                                Remark = item["remark"]?.ToString() ?? ""
                            };
                            AddNewRow(line);
                        }
                        // Totals are computed from the loaded lines before the blank editing row
                        // is appended; read-only views get no blank row.
                        UpdateTotal();
                        if (!_readOnly) AddNewRow();
                    }

                    // 回显有效期相关字段(过期/临期出库)
                    if (_id > 0)
                        _ = LoadExpiryEchoAsync();

                    // 同时加载寄件状态(仅编辑已存在的单据才有运单)
                    _ = LoadExpressStateAsync();
                }
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }
        #endregion

        #region 寄快递
        /// <summary>加载该批发出库单已有的寄件记录(用于判控按钮与横幅)</summary>
        private async System.Threading.Tasks.Task LoadExpressStateAsync()
        {
            try
            {
                if (_id <= 0) { UpdateExpressBar(); return; }
                var list = await ExpressClient.GetShipmentsAsync(_id, "", 0);
                _expressShipment = list.Count > 0 ? list[0] : null;
            }
            catch { _expressShipment = null; }
            UpdateExpressBar();
        }

        /// <summary>按单据状态 + 是否已有寄件刷新「寄快递」按钮与状态横幅</summary>
        private void UpdateExpressBar()
        {
            bool saved = _id > 0;
            bool approved = _orderStatus == "approved";
            bool has = _expressShipment != null;

            if (!saved)
            {
                TxtExpressStatus.Text = "未寄件";
                TxtExpressTip.Text = "单据尚未保存";
                BtnExpress.IsEnabled = false;
                return;
            }
            if (!approved)
            {
                TxtExpressStatus.Text = "未寄件";
                TxtExpressTip.Text = "先审核通过才能寄快递";
                BtnExpress.IsEnabled = false;
                return;
            }
            if (!has)
            {
                TxtExpressStatus.Text = "未寄件";
                TxtExpressTip.Text = "点击「寄快递」下单取号并打印电子面单";
            }
            else
            {
                var ship = _expressShipment;
                // Shows the waybill number with the status in parentheses, or the status alone
                // when there is no waybill yet.
                TxtExpressStatus.Text = string.IsNullOrWhiteSpace(ship.WaybillNo) ? ship.StatusText : ship.WaybillNo + "（" + ship.StatusText + "）";
                if (ship.IsUncertain)
                    TxtExpressTip.Text = "取号结果待确认，请到快递公司核对运单（系统不会自动重试）";
                else if (ship.IsCanceled)
                    TxtExpressTip.Text = "已取消，可重新寄件";
                else
                    TxtExpressTip.Text = "打印 " + (ship.LabelPrintCount + ship.LabelReprintCount) + " 次";
            }
            BtnExpress.IsEnabled = true;
        }

        /// <summary>
        /// Repeats the saved and approved checks with a message. The dialog pushes shipment changes
        /// back live through `OnShipmentChanged`, and after it closes the state is fetched again
        /// from the server.
        /// </summary>
        private void BtnExpress_Click(object sender, RoutedEventArgs e)
        {
            if (_id <= 0) { ModernMessageBox.Show("单据尚未保存。请先保存，再寄快递。", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); return; }
            if (_orderStatus != "approved") { ModernMessageBox.Show("批发出库单尚未审核通过，不能寄快递。请先审核。", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); return; }
            try
            {
                var dlg = new ExpressShipDialog(_id) { Owner = Window.GetWindow(this) };
                dlg.OnShipmentChanged += ship => { _expressShipment = ship; UpdateExpressBar(); };
                dlg.ShowDialog();
                // 关闭后重新拉一次,确保横幅与按钮是最新的
                _ = LoadExpressStateAsync();
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "打开寄快递失败", ex); }
        }

        private void BtnExpressConfig_Click(object sender, RoutedEventArgs e)
        {
            try { new ExpressConfigDialog { Owner = Window.GetWindow(this) }.ShowDialog(); }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "打开快递设置失败", ex); }
        }
        #endregion

        #region 回调
        /// <summary>
        /// Recomputes the totals, and when the filled line is the last one and has a product,
        /// appends a blank row so a free row is always left at the end. On error the totals are
        /// still recomputed.
        /// </summary>
        public void OnLineFilled(PurchaseItemLine line)
        {
            try
            {
                UpdateTotal();
                if (line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1)
                    AddNewRow();
            }
            catch { UpdateTotal(); }
        }

        /// <summary>
        /// The row's page is 0-based and the API's is 1-based, so page 0 requests page=1. The
        /// keyword is URL-escaped, and the store filter is added only when a real store is
        /// selected. On any failure the row gets an empty page with one page and zero total.
        /// </summary>
        public async void SearchProductsForRow(PurchaseItemLine line, string keyword, int page)
        {
            try
            {
                var qp = new List<string>();
                if (!string.IsNullOrEmpty(keyword)) qp.Add("keyword=" + Uri.EscapeDataString(keyword));
                qp.Add("page=" + (page + 1));
                qp.Add(SearchSettings.QuerySuffix("wholesale_order"));
                int sid = SelectedStoreId;
                if (sid > 0) qp.Add("storeId=" + sid);
                qp.Add("onlyOnShelf=1");

                // `qp` always holds at least the page and on-shelf entries, so the "?" is always
                // added.
                var json = await ApiHelper.GetAsync("/api/products" + (qp.Count > 0 ? "?" + string.Join("&", qp) : ""));
                var obj = JObject.Parse(json);
                int pageCount = obj["totalPages"]?.Value<int?>() ?? 1;
                int total = obj["total"]?.Value<int?>() ?? 0;

                // The row is looked up again after the await, because rows may have been inserted,
                // moved or deleted meanwhile.
                int idx = _items.IndexOf(line);
                if (idx < 0 || idx >= SpRows.Children.Count) return;
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl == null) return;

                // Drops the reply if the row's text no longer matches the keyword, so a slow
                // response cannot overwrite results for newer typing.
                if (!string.Equals((rowCtrl.TxtCode?.Text ?? "").Trim(), (keyword ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return;

                var products = obj["success"]?.Value<bool>() == true
                    ? await BuildProductsWithCustomerPriceAsync(obj["data"] as JArray)
                    : new List<ProductItem>();

                rowCtrl.SetProductPage(products, page, pageCount, total);
            }
            catch
            {
                int idx = _items.IndexOf(line);
                if (idx >= 0 && idx < SpRows.Children.Count)
                {
                    var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                    if (rowCtrl != null) rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0);
                }
            }
        }

        /// <summary>
        /// Lists the first pages without a keyword. The result is discarded if the user has typed
        /// anything into the row by the time it arrives.
        /// </summary>
        public async void LoadDefaultProducts(PurchaseRowControl rowCtrl, int page)
        {
            try
            {
                int sid = SelectedStoreId;
                var json = await ApiHelper.GetAsync("/api/products?page=" + (page + 1) + "&" + SearchSettings.QuerySuffix("wholesale_order") + (sid > 0 ? "&storeId=" + sid : "") + "&onlyOnShelf=1");
                var obj = JObject.Parse(json);
                int pageCount = obj["totalPages"]?.Value<int?>() ?? 1;
                int total = obj["total"]?.Value<int?>() ?? 0;
                var products = obj["success"]?.Value<bool>() == true
                    ? await BuildProductsWithCustomerPriceAsync(obj["data"] as JArray)
                    : new List<ProductItem>();
                if (!string.IsNullOrEmpty((rowCtrl.TxtCode?.Text ?? "").Trim())) return;
                rowCtrl.SetProductPage(products, page, pageCount, total);
            }
            catch
            { rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0); }
        }

        // 把 products 数组转为 ProductItem，并按当前客户 priceMode 给 CostPrice 赋单价
        private async System.Threading.Tasks.Task<List<ProductItem>> BuildProductsWithCustomerPriceAsync(JArray arr)
        {
            // The unit price is stored in `CostPrice`. The price mode is read once at the start,
            // so a customer change during the await does not mix modes. Entries that are not JSON
            // objects are skipped.
            var products = new List<ProductItem>();
            if (arr == null) return products;
            int mode = _selectedCustomer?.PriceMode ?? 0;
            foreach (JToken item in arr)
            {
                var p = item as JObject;
                if (p == null) continue;
                int pid = ApiHelper.SafeGetInt(p["id"]);
                products.Add(new ProductItem
                {
                    Id = pid,
                    ProductCode = p["productCode"]?.ToString() ?? "",
                    Barcode = p["barcode"]?.ToString() ?? "",
                    Name = p["name"]?.ToString() ?? "",
                    CategoryName = p["categoryName"]?.ToString() ?? "",
                    Unit = p["unit"]?.ToString() ?? "",
                    UnitName = p["unitName"]?.ToString() ?? "",
                    MnemonicCode = p["mnemonicCode"]?.ToString() ?? "",
                    Spec = p["spec"]?.ToString() ?? "",
                    ExpiryManage = p.Value<int?>("expiryManage") ?? 0,
                    ShelfLifeDays = p.Value<int?>("shelfLifeDays") ?? 0,
                    ExpiryOutMode = p.Value<int?>("expiryOutMode") ?? 0,
                    CostPrice = (decimal)PickPriceByMode(p, mode)
                });
            }

            // 客户级价格：账户价模式下，批量取该客户最近一次单价覆盖默认价(无历史则保留公共价)
            if (mode == 2 && _selectedCustomer != null && products.Count > 0)
            {
                try
                {
                    // Only positive ids are sent; if there are none, no request is made.
                    string ids = string.Join(",", products.Select(x => x.Id).Where(x => x > 0));
                    if (ids.Length > 0)
                    {
                        var cj = await ApiHelper.GetAsync("/api/wholesale/customer-last-prices?customerId=" + _selectedCustomer.Id + "&productIds=" + ids);
                        var cobj = JObject.Parse(cj);
                        if (cobj["success"]?.Value<bool>() == true && cobj["data"] is JObject map)
                        {
                            foreach (var p in products)
                            {
                                double lp = map[p.Id.ToString()]?.Value<double?>() ?? 0;
                                if (lp > 0) p.CostPrice = (decimal)lp;
                            }
                        }
                    }
                }
                catch { /* 取失败保留公共价 */ }
            }
            return products;
        }

        // 按价格模式取单价；首选价格为 0 时依次回退
        private static double PickPriceByMode(JObject p, int mode)
        {
            // Example with wholesalePrice 8, price 10 and deliveryPrice 0: mode 1 gives 10, mode 2
            // gives 8, mode 3 falls past the zero delivery price to 8, and any other mode gives 8.
            // If all three are 0, the result is 0.
            double wp = p["wholesalePrice"]?.Value<double?>() ?? 0;
            double dp = p["price"]?.Value<double?>() ?? 0;
            double dl = p["deliveryPrice"]?.Value<double?>() ?? 0;

            switch (mode)
            {
                case 1: // price → wholesalePrice
                    return dp > 0 ? dp : wp;
                case 2: // wholesalePrice → price（随后由调用方按客户历史价覆盖）
                    return wp > 0 ? wp : dp;
                case 3: // deliveryPrice → wholesalePrice → price
                    return dl > 0 ? dl : (wp > 0 ? wp : dp);
                default: // wholesalePrice → price
                    return wp > 0 ? wp : dp;
            }
        }

        public void DeleteLine(PurchaseItemLine line)
        {
            RemoveRow(line);
        }

        /// <summary>
        /// Moves focus to the next row's barcode box; on the last row nothing happens. The focus
        /// change is deferred so the current key event finishes first.
        /// </summary>
        public void OnEnterFromPrice(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            int nextIdx = idx + 1;
            if (nextIdx < SpRows.Children.Count)
            {
                var nextRowCtrl = SpRows.Children[nextIdx] as PurchaseRowControl;
                if (nextRowCtrl != null)
                    Dispatcher.BeginInvoke(new Action(() => nextRowCtrl.FocusBarcode()));
            }
        }

        /// <summary>
        /// Same behaviour as `OnEnterFromPrice`, reached from the amount field.
        /// </summary>
        public void OnEnterFromAmount(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            int nextIdx = idx + 1;
            if (nextIdx < SpRows.Children.Count)
            {
                var nextRowCtrl = SpRows.Children[nextIdx] as PurchaseRowControl;
                if (nextRowCtrl != null)
                    Dispatcher.BeginInvoke(new Action(() => nextRowCtrl.FocusBarcode()));
            }
        }

        /// <summary>
        /// This and the next two helpers find the row by the line's index and defer the focus
        /// change; an unknown line is ignored.
        /// </summary>
        public void FocusQuantityOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl != null)
                    Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusQuantity()));
            }
        }

        public void FocusPriceOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl != null)
                    Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusPrice()));
            }
        }

        public void FocusAmountOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl != null)
                    Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusAmount()));
            }
        }

        /// <summary>
        /// Expiry records are queued per product in server order and handed to lines of that
        /// product in row order. For example, two lines of the same product get the first and
        /// second record; a third line without a record is left unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task LoadExpiryEchoAsync()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/expiry/out-items?docType=wholesale&docId=" + _id);
                var obj = JObject.Parse(json);
                // A missing data array yields no records, so only the row refresh below runs.
                var arr = obj["data"] as JArray ?? new JArray();
                var queues = new Dictionary<int, Queue<JToken>>();
                foreach (var it in arr)
                {
                    int pid = ApiHelper.SafeGetInt(it["productId"]);
                    if (!queues.TryGetValue(pid, out var q)) { q = new Queue<JToken>(); queues[pid] = q; }
                    q.Enqueue(it);
                }
                foreach (var line in _items.Where(i => i.ProductId > 0))
                {
                    if (!queues.TryGetValue(line.ProductId, out var q) || q.Count == 0) continue;
                    var t = q.Dequeue();
                    line.ExpiryManage = t.Value<int?>("expiryManage") ?? 0;
                    line.ShelfLifeDays = t.Value<int?>("shelfLifeDays") ?? 0;
                    line.ExpiryOutMode = t.Value<int?>("expiryOutMode") ?? 0;
                    line.ExpiryBatchId = t.Value<int?>("expiryBatchId") ?? 0;
                    var ed = t["expiryDate"]?.ToString() ?? "";
                    // Trims a longer date string to its first ten characters.
                    line.ExpiryDate = ed.Length > 10 ? ed.Substring(0, 10) : ed;
                }
                foreach (var child in SpRows.Children)
                {
                    var rc = child as PurchaseRowControl;
                    if (rc != null) rc.RefreshExpiryFromLine();
                }
            }
            catch { }
        }
        #endregion

        #region 保存
        /// <summary>
        /// Clearing focus and calling `SyncToLine` commits text still being edited before
        /// validation. The checks run in order: customer, at least one product line, a store for
        /// new orders, then the expiry batch choice.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Keyboard.ClearFocus();
            foreach (var child in SpRows.Children)
            {
                var rc = child as PurchaseRowControl;
                if (rc != null) rc.SyncToLine();
            }
            if (_selectedCustomer == null) { MessageBox.Show("请选择客户"); return; }
            var validItems = _items.Where(i => i.ProductId > 0).ToList();
            if (validItems.Count == 0) { MessageBox.Show("请添加商品明细"); return; }
            // 批发出库单开单时必须选定出库门店（未选门店不允保存）
            var selStore = CmbStore.SelectedItem as StoreListItem;
            if (_id <= 0 && (selStore == null || selStore.Id <= 0)) { MessageBox.Show("请选择开单门店"); return; }
            // Blocks a line that is expiry-managed with out-mode 1, has no batch chosen and has
            // more than one batch option; a line with a single option passes.
            var multiBatch = validItems.FirstOrDefault(i => i.ExpiryManage == 1 && i.ExpiryOutMode == 1 && i.ExpiryBatchId <= 0 && i.ExpiryOptionsCount > 1);
            if (multiBatch != null) { MessageBox.Show("商品「" + multiBatch.ProductName + "」有多个有效期，请选择本次出库的效期"); return; }

            try
            {
                var customer = _selectedCustomer;
                var items = new JArray();
                foreach (var item in validItems)
                {
                    // `costPrice` is sent with the same value as `price`.
                    items.Add(new JObject
                    {
                        ["productId"] = item.ProductId, ["productName"] = item.ProductName,
                        ["quantity"] = item.Quantity, ["price"] = item.Price, ["costPrice"] = (double)item.Price,
                        ["barcode"] = item.Barcode ?? "", ["unit"] = item.Unit ?? "", ["remark"] = item.Remark ?? "",
                        ["conversionRate"] = item.ConversionRate, ["isPackage"] = item.IsPackage,
                        ["expiryBatchId"] = item.ExpiryBatchId, ["expiryDate"] = item.ExpiryDate ?? ""
                    });
                }

                string json;
                // An update sends only the id, customer, remark and items; the store and operator
                // are sent only when creating.
                if (_id > 0)
                {
                    var payload = JsonConvert.SerializeObject(new
                    {
                        id = _id, customerId = customer.Id, customerName = customer.Name,
                        remark = TxtRemark.Text, items = items
                    });
                    json = await ApiHelper.PutAsync("/api/wholesale/orders", payload);
                }
                else
                {
                    // The document number is "WO" followed by the current time to the second, for
                    // example 14 digits after the prefix.
                    string docNo = "WO" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    var payload = JsonConvert.SerializeObject(new
                    {
                        documentNo = docNo, customerId = customer.Id, customerName = customer.Name,
                        remark = TxtRemark.Text, operatorId = CurrentSession.UserId,
                        operatorName = CurrentSession.DisplayName,
                        storeId = selStore.Id, storeName = selStore.Name ?? "", items = items
                    });
                    json = await ApiHelper.PostAsync("/api/wholesale/orders", payload);
                }

                var obj = JObject.Parse(json);
                // On success the host is told to close the editor; otherwise the server's error
                // text is shown and the editor stays open for another try.
                if (obj["success"]?.Value<bool>() == true)
                {
                    OnEditDone?.Invoke(true);
                }
                else
                {
                    MessageBox.Show("保存失败: " + (obj["error"]?.ToString() ?? "未知错误"));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            OnEditDone?.Invoke(false);
        }
        #endregion

        #region 列与打印

        /// <summary>
        /// Cell visibility follows the same print-config flags as the header. The remark column is
        /// always shown.
        /// </summary>
        private void ApplyRowColumns(PurchaseRowControl row)
        {
            row.SetDisplayColumns(
                _printCfg.ShowBarcode, _printCfg.ShowCategory, _printCfg.ShowUnit,
                _printCfg.ShowPrice, _printCfg.ShowAmount);
            row.SetExpiryColumnsVisible(false, true);
            row.SetRemarkColumnVisible(true);
        }

        /// <summary>
        /// Header columns use fixed widths when shown, such as 110 for barcode, and 0 when hidden.
        /// Every existing row is updated too so the cells line up with the header.
        /// </summary>
        private void ApplyColumnVisibility()
        {
            HeaderColBarcode.Width = new GridLength(_printCfg.ShowBarcode ? 110 : 0);
            HeaderTxtBarcode.Visibility = _printCfg.ShowBarcode ? Visibility.Visible : Visibility.Collapsed;
            HeaderColCategory.Width = new GridLength(_printCfg.ShowCategory ? 80 : 0);
            HeaderTxtCategory.Visibility = _printCfg.ShowCategory ? Visibility.Visible : Visibility.Collapsed;
            HeaderColUnit.Width = new GridLength(_printCfg.ShowUnit ? 70 : 0);
            HeaderTxtUnit.Visibility = _printCfg.ShowUnit ? Visibility.Visible : Visibility.Collapsed;
            HeaderColPrice.Width = new GridLength(_printCfg.ShowPrice ? 72 : 0);
            HeaderTxtPrice.Visibility = _printCfg.ShowPrice ? Visibility.Visible : Visibility.Collapsed;
            HeaderColAmount.Width = new GridLength(_printCfg.ShowAmount ? 84 : 0);
            HeaderTxtAmount.Visibility = _printCfg.ShowAmount ? Visibility.Visible : Visibility.Collapsed;
            foreach (var child in SpRows.Children)
            {
                var rowCtrl = child as PurchaseRowControl;
                if (rowCtrl != null) ApplyRowColumns(rowCtrl);
            }
        }

        /// <summary>
        /// The dialog edits `_printCfg` in place, so the columns are reapplied only when it returns
        /// true.
        /// </summary>
        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DocPrintSettingsDialog(_printCfg, "批发出库单") { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) ApplyColumnVisibility();
        }

        /// <summary>
        /// Printing needs a saved document number. The rows are synced first, so the preview shows
        /// the current on-screen values, including edits not yet saved.
        /// </summary>
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // 单据未保存(无单据号)：预览空单据号没有意义，提示先保存
            if (_id <= 0)
            {
                ModernMessageBox.Show("单据尚未保存。请先保存，再打印（打印内容需要单据号）。", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }
            try
            {
                Keyboard.ClearFocus();
                foreach (var child in SpRows.Children)
                {
                    var rc = child as PurchaseRowControl;
                    if (rc != null) rc.SyncToLine();
                }
                var model = BuildPrintModel();
                if (model.Items.Count == 0)
                {
                    ModernMessageBox.Show("没有可打印的商品明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                // 直接弹预览窗
                new PrintPreviewWindow(model, _printCfg) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "打印失败", ex);
            }
        }

        /// <summary>
        /// Built from the screen fields and `_items`. Only lines with a product are printed,
        /// renumbered from 1, so a blank row between products leaves no gap. Both tail lines are
        /// always added, even when the address is empty.
        /// </summary>
        public DocPrintModel BuildPrintModel()
        {
            var m = new DocPrintModel
            {
                Title = "批发出库单",
                TitlePrefix = _storeName,
                PartyLabel = "客户名称",
                DateLabel = "单据日期",
                StoreLabel = "门店",
                DocumentNo = TxtDocNo.Text ?? "",
                Date = DocPrintService.FormatCnDate(TxtDate.Text ?? ""),
                PartyName = TxtCustomer.Text ?? "",
                // 联系人 + 电话;地址单独一行
                PartyPhone = BuildPartyContact(_selectedCustomer),
                PartyAddress = _selectedCustomer?.Address ?? "",
                StoreName = _storeName,
                OperatorName = _operatorName,
                Remark = TxtRemark.Text ?? ""
            };
            m.TailLines.Add("销售员：" + _operatorName);
            // 地址单独一行，避免客户名/联系方式行宽溢出裁切
            m.TailLines.Add("地址：" + m.PartyAddress);

            int lineNo = 0;
            foreach (var item in _items.Where(i => i.ProductId > 0))
            {
                lineNo++;
                m.Items.Add(new DocPrintItem
                {
                    LineNo = lineNo, Code = item.ProductCode ?? "", Name = item.ProductName ?? "",
                    Spec = item.Spec ?? "", Barcode = item.Barcode ?? "", Category = item.CategoryName ?? "",
                    Unit = item.Unit ?? "", Quantity = item.Quantity, Price = item.Price,
                    Remark = item.Remark ?? ""
                });
            }
            return m;
        }

        /// <summary>
        /// Joins the trimmed contact name and phone with a space. If only one is present it is
        /// returned alone; with both empty or a null customer the result is empty.
        /// </summary>
        private static string BuildPartyContact(WholesaleCustomerOption c)
        {
            if (c == null) return "";
            string name = (c.ContactName ?? "").Trim();
            string phone = (c.Phone ?? "").Trim();
            if (name.Length > 0 && phone.Length > 0) return name + " " + phone;
            if (name.Length > 0) return name;
            return phone;
        }
        #endregion

        /// <summary>
        /// Has an empty body, so a theme switch changes nothing in this control.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
