/*
 * Drives a purchase-order editor: it loads the store and supplier lists, builds one blank item
 * row, and, when given an existing id, fills the header and rows from the server. The item rows
 * live in a panel whose children stay index-for-index in step with a parallel list of line
 * objects, and every row add, insert, move or delete updates both. Each row control calls back
 * into this control to search products, move focus between rows and refresh the totals. Saving and
 * printing first push any pending text-box edits into the line objects, then read only the rows
 * that hold a product. Column visibility comes from a saved print configuration and is applied to
 * the header and to each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    public partial class BuyOrderEditControl : UserControl, IPurchaseEditParent, IRowEditHost
    {
        /// <summary>
        /// Document id; zero or below means a new order, which changes store defaults, the save
        /// verb (POST vs PUT) and whether printing is allowed.
        /// </summary>
        private int _id;
        private bool _readOnly;
        /// <summary>
        /// Parallel to SpRows.Children: entry i is the line bound to child i, so index lookups in
        /// one are used to reach the other.
        /// </summary>
        private List<PurchaseItemLine> _items = new List<PurchaseItemLine>();
        private List<SupplierItem> _allSuppliers = new List<SupplierItem>();
        /// <summary>
        /// Null until a supplier is picked; barcode entry in every row stays disabled while it is
        /// null, and save refuses to proceed.
        /// </summary>
        private SupplierItem _selectedSupplier;
        /// <summary>
        /// Store id read from the loaded document, kept so whichever of LoadStores or LoadData
        /// finishes last can still select it.
        /// </summary>
        private int _pendingStoreId;
        private List<IdName> _stores = new List<IdName>();
        // 打印配置：列显隐按单据类型独立保存。
        private DocPrintConfig _printCfg = DocPrintConfig.Load("buyorder_print_config.json");
        /// <summary>
        /// Raised with true after a successful save, and with false on cancel or when Escape is
        /// pressed while the supplier popup is closed.
        /// </summary>
        public Action<bool> OnEditDone;

        /// <summary>
        /// Read-only mode locks the header inputs and hides Save before any data arrives, so loaded
        /// rows inherit the locked state.
        /// </summary>
        public BuyOrderEditControl(int id, bool readOnly = false)
        {
            InitializeComponent();
            _id = id;
            _readOnly = readOnly;
            DocFontSettings.HookHeader(this, HeaderBar, "buy_order");

            if (_readOnly)
            {
                TxtSupplier.IsReadOnly = true;
                TxtSupplier.Cursor = System.Windows.Input.Cursors.Arrow;
                BtnSupplierMore.IsEnabled = false;
                TxtTermDate.IsReadOnly = true;
                TxtRemark.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
            }

            // Default date for a new order; LoadData overwrites it with the stored creation date.
            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            // LoadStores, LoadSuppliers and LoadData are async void and not awaited, so they
            // complete in any order; the store and supplier selection code is written to cope with
            // that.
            LoadStores();
            LoadSuppliers();
            // Starts with one blank row so the grid is never empty; LoadData clears it if the
            // document has items.
            AddNewRow();
            if (id > 0) LoadData();
                // Escape closes the supplier popup first and only exits the editor when the popup
                // is already closed; Ctrl+P prints, with the key marked handled.
                PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    if (SupplierPopup.IsOpen) { SupplierPopup.IsOpen = false; e.Handled = true; }
                    else OnEditDone?.Invoke(false);
                }
                else if (e.Key == Key.P && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    e.Handled = true;
                    BtnPrint_Click(null, null);
                }
            };
            ApplyColumnVisibility();
        }

        /// <summary>
        /// Fills the store combo box; for a new order it preselects index 0, for an existing one it
        /// selects the document's store if it is already known.
        /// </summary>
        private async void LoadStores()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=order");
                _stores = BuyOrderControl.ReadStores(json, "order", false);
                // A placeholder with Id 0 is added for a new order unless exactly one store
                // exists; with one store, index 0 is that store and it is selected directly.
                if (_id <= 0 && _stores.Count != 1) _stores.Insert(0, new IdName { Id = 0, Name = "请选择门店" });
                CmbStore.ItemsSource = _stores;
                if (_id <= 0)
                    CmbStore.SelectedIndex = 0;
                else
                    TrySelectStore(_pendingStoreId);
                // Editable only for a new, writable order with more than one real store; e.g.
                // stores {0 placeholder, 5, 7} gives two real ones and enables it.
                CmbStore.IsEnabled = !_readOnly && _id <= 0 && _stores.Count(s => s.Id > 0) > 1;
            }
            catch (Exception ex)
            {
                // On failure only the Id 0 placeholder is offered, so saving stops at the store
                // check.
                CmbStore.ItemsSource = new List<IdName> { new IdName { Id = 0, Name = "请选择门店" } };
                CmbStore.SelectedIndex = 0;
                MessageBox.Show("加载门店失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Selects a store by id, ignoring ids of zero or below and an empty list (the list may not
        /// have loaded yet).
        /// </summary>
        private void TrySelectStore(int storeId)
        {
            if (storeId <= 0 || _stores.Count == 0) return;
            var match = _stores.FirstOrDefault(s => s.Id == storeId);
            if (match != null)
            {
                CmbStore.SelectedItem = match;
                return;
            }
            // 门店已不在列表中（如已停用），插入以门店编号命名的占位项
            var ghost = new IdName { Id = storeId, Name = "门店 " + storeId };
            _stores.Add(ghost);
            // List<T> raises no change notice, so the source is cleared and reassigned to make the
            // combo box show the added entry before selecting it.
            CmbStore.ItemsSource = null;
            CmbStore.ItemsSource = _stores;
            CmbStore.SelectedItem = ghost;
        }

        /// <summary>
        /// Replaces the supplier list from the server; entries are only added when the response has
        /// success true and a data array.
        /// </summary>
        private async void LoadSuppliers()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/suppliers");
                var jo = JObject.Parse(json);
                _allSuppliers.Clear();
                if (jo["success"]?.Value<bool>() == true)
                {
                    var arr = jo["data"] as JArray;
                    if (arr != null)
                    {
                        foreach (var item in arr)
                            _allSuppliers.Add(new SupplierItem
                            {
                                Id = ApiHelper.SafeGetInt(item["id"]),
                                Name = item["name"]?.ToString() ?? ""
                            });
                    }
                }
                // Re-evaluates row barcode enabling in case a supplier was already selected before
                // the list arrived.
                UpdateSupplierDependentState();
            }
            catch { }
        }

        /// <summary>
        /// Keyboard focus opens the supplier popup; a focus caused by a mouse press is left to the
        /// mouse-up handler so the popup opens only once.
        /// </summary>
        private void TxtSupplier_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_readOnly) return;
            // 鼠标点击时由 PreviewMouseLeftButtonUp 处理，避免双开/抢播
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            if (SupplierPopup.IsOpen) return;
            OpenSupplierPopup();
        }

        /// <summary>
        /// Deferred to Input priority so focus has settled; it then opens only if the box really
        /// has focus and the popup is still closed.
        /// </summary>
        private void TxtSupplier_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_readOnly) return;
                if (SupplierPopup.IsOpen) return;
                if (!TxtSupplier.IsFocused) return;
                OpenSupplierPopup();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void BtnSupplierMore_Click(object sender, RoutedEventArgs e)
        {
            OpenSupplierMoreDialog();
        }

        private void BtnPopupMore_Click(object sender, RoutedEventArgs e)
        {
            SupplierPopup.IsOpen = false;
            OpenSupplierMoreDialog();
        }

        /// <summary>
        /// Opens the modal picker for the full supplier list; a confirmed choice sets the supplier,
        /// enables barcodes and moves focus to the first row.
        /// </summary>
        private void OpenSupplierMoreDialog()
        {
            var dlg = new SupplierPickerDialog();
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() == true && dlg.SelectedSupplier != null)
            {
                _selectedSupplier = dlg.SelectedSupplier;
                TxtSupplier.Text = dlg.SelectedSupplier.Name;
                SupplierPopup.IsOpen = false;
                UpdateSupplierDependentState();
                FocusFirstRowCode();
            }
        }

        /// <summary>
        /// The check is deferred so a click inside the popup, which moves focus within it, does not
        /// close it while the mouse is over it.
        /// </summary>
        private void SupplierPopup_LostFocus(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!SupplierPopup.IsMouseOver)
                    SupplierPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Clears the previous search and shows the unfiltered list; focusing the search box is
        /// queued until after the popup has opened.
        /// </summary>
        private void OpenSupplierPopup()
        {
            TxtSupplierSearch.Text = "";
            RefreshSupplierList("");
            SupplierPopup.IsOpen = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtSupplierSearch.Focus();
            }));
        }

        private void TxtSupplierSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var kw = (TxtSupplierSearch.Text ?? "").Trim();
            RefreshSupplierList(kw);
        }

        /// <summary>
        /// Down moves into the list, Enter picks the highlighted supplier, Escape closes the popup;
        /// all three are marked handled.
        /// </summary>
        private void TxtSupplierSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (LstSupplier.Items.Count > 0)
                {
                    LstSupplier.SelectedIndex = 0;
                    // The list item container may not exist until layout runs, so focusing it is
                    // deferred.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var item = LstSupplier.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                        if (item != null) item.Focus();
                    }));
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                SelectCurrentSupplier();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                SupplierPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void LstSupplier_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SelectCurrentSupplier();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                SupplierPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void LstSupplier_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentSupplier();
        }

        /// <summary>
        /// Takes the list's selected item; with nothing selected it does nothing and the popup
        /// stays open.
        /// </summary>
        private void SelectCurrentSupplier()
        {
            var supplier = LstSupplier.SelectedItem as SupplierItem;
            if (supplier != null)
            {
                _selectedSupplier = supplier;
                TxtSupplier.Text = supplier.Name;
                SupplierPopup.IsOpen = false;
                UpdateSupplierDependentState();
                FocusFirstRowCode();
            }
        }

        /// <summary>
        /// Deferred so the first row receives focus after the popup closes and layout updates.
        /// </summary>
        private void FocusFirstRowCode()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (SpRows.Children.Count > 0 && SpRows.Children[0] is PurchaseRowControl row)
                    row.FocusBarcode();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Case-insensitive substring match on the name; an empty keyword matches all suppliers.
        /// </summary>
        private void RefreshSupplierList(string keyword)
        {
            var filtered = _allSuppliers.AsEnumerable();
            if (!string.IsNullOrEmpty(keyword))
            {
                filtered = filtered.Where(s => s.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // Only the first ten matches are shown, and the first is preselected so Enter alone
            // picks it.
            var list = filtered.Take(10).ToList();
            LstSupplier.ItemsSource = list;
            if (list.Count > 0)
                LstSupplier.SelectedIndex = 0;
        }

        public bool IsSupplierSelected() => _selectedSupplier != null;

        /// <summary>
        /// Warns that a supplier is required and returns focus to the supplier box.
        /// </summary>
        public void FocusSupplier()
        {
            ModernMessageBox.Show("请先选择供应商", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            TxtSupplier.Focus();
        }

        /// <summary>
        /// Applies the supplier-selected state to the barcode input of every existing row.
        /// </summary>
        private void UpdateSupplierDependentState()
        {
            bool enabled = IsSupplierSelected();
            foreach (var child in SpRows.Children)
            {
                if (child is PurchaseRowControl row)
                    row.SetBarcodeEnabled(enabled);
            }
        }

        /// <summary>
        /// Appends a line and its row control together to keep the two collections aligned; a null
        /// line means a new blank one.
        /// </summary>
        private PurchaseRowControl AddNewRow(PurchaseItemLine line = null)
        {
            if (line == null) line = new PurchaseItemLine();
            _items.Add(line);
            // The DocKey here matches the key used for header fonts and search settings in this
            // control.
            var rowCtrl = new PurchaseRowControl { DocKey = "buy_order" };
            rowCtrl.Bind(line, this);
            rowCtrl.SetReceivedColumnVisible(true);
            rowCtrl.SetBarcodeEnabled(IsSupplierSelected());
            if (_readOnly) rowCtrl.SetReadOnly();
            ApplyRowColumns(rowCtrl);
            SpRows.Children.Add(rowCtrl);
            RefreshLineNos();
            return rowCtrl;
        }

        /// <summary>
        /// Removes the line and its row at the same index; unknown lines are ignored and the last
        /// remaining row is never removed.
        /// </summary>
        private void RemoveRow(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            if (_items.Count <= 1) return;
            _items.RemoveAt(idx);
            SpRows.Children.RemoveAt(idx);
            RefreshLineNos();
            UpdateTotal();
        }

        private void RefreshLineNos()
        {
            for (int i = 0; i < _items.Count; i++)
                _items[i].LineNo = i + 1;
        }

        /// <summary>
        /// Locates the line by the row control's panel index and tells the user when only one row
        /// is left instead of deleting it.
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
        /// Inserts a blank line and row directly below the given row, e.g. after index 1 the new
        /// row becomes index 2, then focuses its code field.
        /// </summary>
        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            if (idx < 0 || idx >= _items.Count) return;
            var newLine = new PurchaseItemLine();
            // Both insertions use idx + 1 so the line list and the panel stay aligned.
            _items.Insert(idx + 1, newLine);
            var rowCtrl = new PurchaseRowControl { DocKey = "buy_order" };
            rowCtrl.Bind(newLine, this);
            rowCtrl.SetReceivedColumnVisible(true);
            rowCtrl.SetBarcodeEnabled(IsSupplierSelected());
            ApplyRowColumns(rowCtrl);
            SpRows.Children.Insert(idx + 1, rowCtrl);
            RefreshLineNos();
            RefreshRowNoTexts();
            UpdateTotal();
            rowCtrl.FocusCode();
        }

        /// <summary>
        /// Moves a row by offset positions in both collections; e.g. idx 2 with offset -1 swaps
        /// into index 1.
        /// </summary>
        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            int newIdx = idx + offset;
            // Any move that would leave the panel's range, or a row not found, is ignored.
            if (idx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count || idx >= _items.Count) return;

            var line = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(newIdx, line);

            SpRows.Children.RemoveAt(idx);
            SpRows.Children.Insert(newIdx, row);

            RefreshLineNos();
            RefreshRowNoTexts();
        }

        /// <summary>
        /// Rewrites the visible line number text in each row control from its panel position, by
        /// looking up the named text block inside it.
        /// </summary>
        private void RefreshRowNoTexts()
        {
            for (int i = 0; i < SpRows.Children.Count; i++)
            {
                if (SpRows.Children[i] is PurchaseRowControl rc)
                {
                    var tb = rc.FindName("TxtLineNo") as TextBlock;
                    if (tb != null)
                        tb.Text = (i + 1).ToString();
                }
            }
        }

        /// <summary>
        /// Totals only rows with a product; e.g. quantities 2.5 and 1 at prices 4 and 3 give
        /// quantity "3.5" and amount "13.00".
        /// </summary>
        public void UpdateTotal()
        {
            var valid = _items.Where(i => i.ProductId > 0).ToList();
            double qty = valid.Sum(i => i.Quantity);
            double amt = valid.Sum(i => i.Quantity * i.Price);
            TxtTotalQty.Text = qty.ToString("0.####");
            TxtTotalAmt.Text = amt.ToString("F2");
        }

        /// <summary>
        /// Loads an existing order: header fields, store, supplier, then the item rows, replacing
        /// the initial blank row.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/buy/orders?id=" + _id);
                var jo = JObject.Parse(json);
                if (jo["success"]?.Value<bool>() == true)
                {
                    var doc = jo["data"] as JObject;
                    if (doc != null)
                    {
                        TxtDocNo.Text = doc["documentNo"]?.ToString() ?? "";
                        TxtRemark.Text = doc["remark"]?.ToString() ?? "";
                        TxtTermDate.Text = doc["termDate"]?.ToString() ?? "";
                        string createdAt = doc["createdAt"]?.ToString();
                        // Keeps the first ten characters, which is the yyyy-MM-dd part when the
                        // server sends a timestamp in that form; shorter values leave today's
                        // date.
                        if (!string.IsNullOrEmpty(createdAt) && createdAt.Length >= 10)
                            TxtDate.Text = createdAt.Substring(0, 10);
                        // Stored for LoadStores in case the store list has not arrived yet; if it
                        // has, TrySelectStore selects it now.
                        _pendingStoreId = ApiHelper.SafeGetInt(doc["storeId"]);
                        TrySelectStore(_pendingStoreId);
                        int sid = ApiHelper.SafeGetInt(doc["supplierId"]);
                        var supplier = _allSuppliers.FirstOrDefault(s => s.Id == sid);
                        // A supplier not in the loaded list is added from the document's own
                        // supplier name so the order still shows and can be saved with it.
                        if (supplier == null && sid > 0)
                        {
                            supplier = new SupplierItem
                            {
                                Id = sid,
                                Name = doc["supplierName"]?.ToString() ?? ""
                            };
                            _allSuppliers.Add(supplier);
                        }
                        if (supplier != null)
                        {
                            _selectedSupplier = supplier;
                            TxtSupplier.Text = supplier.Name;
                            UpdateSupplierDependentState();
                        }
                    }

                    var items = doc?["items"] as JArray;
                    if (items != null)
                    {
                        // Clears the constructor's blank row and all lines together so both
                        // collections start empty before the rows are rebuilt.
                        SpRows.Children.Clear();
                        _items.Clear();
                        foreach (var item in items)
                        {
                            var line = new PurchaseItemLine
                            {
                                ProductId = ApiHelper.SafeGetInt(item["productId"]),
                                ProductCode = item["productCode"]?.ToString() ?? "",
                                ProductName = item["productName"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                CategoryName = item["category"]?.ToString() ?? "",
                                Unit = item["unit"]?.ToString() ?? "",
                                Quantity = item.Value<double?>("quantity") ?? 0,
                                Price = item.Value<double?>("price") ?? 0,
                                ReceivedQty = item.Value<double?>("receivedQty") ?? 0
                            };
                            AddNewRow(line);
                        }
                        // An empty document still gets one blank row; an editable one with items
                        // gets a trailing blank row for new entry, a read-only one does not.
                        UpdateTotal();
                        // 只读查看时不需要额外空行
                        if (_items.Count == 0)
                            AddNewRow();
                        else if (!_readOnly)
                        {
                            AddNewRow(); // 可编辑模式才追加空行
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        /// <summary>
        /// Called by a row after its product or values change; recalculates totals and appends a
        /// blank row when the last row just got a product.
        /// </summary>
        public void OnLineFilled(PurchaseItemLine line)
        {
            try
            {
                UpdateTotal();
                // Only the last row triggers a new row, so filling a middle row does not add one.
                if (line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1)
                {
                    AddNewRow();
                }
            }
            catch
            {
                UpdateTotal();
            }
        }

        /// <summary>
        /// Searches products for one row; page is zero-based here and one-based in the request,
        /// e.g. page 0 is sent as page=1.
        /// </summary>
        public async void SearchProductsForRow(PurchaseItemLine line, string keyword, int page)
        {
            try
            {
                var urlParts = new List<string>();
                if (!string.IsNullOrEmpty(keyword))
                    urlParts.Add("keyword=" + Uri.EscapeDataString(keyword));
                urlParts.Add("page=" + (page + 1));

                urlParts.Add(SearchSettings.QuerySuffix("buy_order"));
                // The page parameter is always present, so the query string is never empty.
                string url = "/api/products" + (urlParts.Count > 0 ? "?" + string.Join("&", urlParts) : "");

                var json = await ApiHelper.GetAsync(url);
                var jo = JObject.Parse(json);

                int totalPages = (int?)jo["totalPages"] ?? 1;
                int total = (int?)jo["total"] ?? 0;

                // The line may have been removed while the request was running; the row is then
                // found again by its current index.
                int idx = _items.IndexOf(line);
                if (idx < 0 || idx >= SpRows.Children.Count) return;
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl == null) return;
                // Results are dropped if the row's code text no longer matches the keyword that
                // was searched.
                if (!string.Equals((rowCtrl.TxtCode?.Text ?? "").Trim(),
                        (keyword ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return;   // 过期响应：返回时文本框已是别的词，不覆盖最新结果
                var products = new List<ProductItem>();
                if (jo["success"]?.Value<bool>() == true)
                {
                    var arr = jo["data"] as JArray;
                    if (arr != null)
                    {
                        foreach (var it in arr)
                        {
                            int pid = ApiHelper.SafeGetInt(it["id"]);
                            products.Add(new ProductItem
                            {
                                Id = pid,
                                ProductCode = it["productCode"]?.ToString() ?? "",
                                Barcode = it["barcode"]?.ToString() ?? "",
                                Name = it["name"]?.ToString() ?? "",
                                CategoryName = it["categoryName"]?.ToString() ?? "",
                                Unit = it["unit"]?.ToString() ?? "",
                                UnitName = it["unitName"]?.ToString() ?? "",
                                MnemonicCode = it["mnemonicCode"]?.ToString() ?? "",
                                Spec = it["spec"]?.ToString() ?? "",
                                CostPrice = ApiHelper.SafeGetDecimal(it["lastPurchasePrice"])
                            });
                        }
                    }
                }
                // The server's page count and total default to 1 and 0 when absent.
                rowCtrl.SetProductPage(products, page, totalPages, total);
            }
            catch
            {
                // On any failure the row shows an empty page with a retry message, provided the
                // row still exists.
                int idx = _items.IndexOf(line);
                if (idx >= 0 && idx < SpRows.Children.Count)
                {
                    var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                    rowCtrl?.SetProductPage(new List<ProductItem>(), page, 1, 0, "搜索失败，请重试");
                }
            }
        }

        /// <summary>
        /// Loads an unfiltered product page for a row with empty code text, using the same
        /// zero-to-one-based page shift as the search.
        /// </summary>
        public async void LoadDefaultProducts(PurchaseRowControl rowCtrl, int page)
        {
            try
            {
                var url = "/api/products?page=" + (page + 1)
                    + "&" + SearchSettings.QuerySuffix("buy_order");

                var json = await ApiHelper.GetAsync(url);
                var jo = JObject.Parse(json);

                int totalPages = (int?)jo["totalPages"] ?? 1;
                int total = (int?)jo["total"] ?? 0;

                var products = new List<ProductItem>();
                if (jo["success"]?.Value<bool>() == true)
                {
                    var arr = jo["data"] as JArray;
                    if (arr != null)
                    {
                        foreach (var it in arr)
                        {
                            int pid = ApiHelper.SafeGetInt(it["id"]);
                            products.Add(new ProductItem
                            {
                                Id = pid,
                                ProductCode = it["productCode"]?.ToString() ?? "",
                                Barcode = it["barcode"]?.ToString() ?? "",
                                Name = it["name"]?.ToString() ?? "",
                                CategoryName = it["categoryName"]?.ToString() ?? "",
                                Unit = it["unit"]?.ToString() ?? "",
                                UnitName = it["unitName"]?.ToString() ?? "",
                                MnemonicCode = it["mnemonicCode"]?.ToString() ?? "",
                                Spec = it["spec"]?.ToString() ?? "",
                                CostPrice = ApiHelper.SafeGetDecimal(it["lastPurchasePrice"])
                            });
                        }
                    }
                }
                // If the user typed something while the request ran, these default results are
                // discarded.
                if (!string.IsNullOrEmpty((rowCtrl.TxtCode?.Text ?? "").Trim()))
                    return;
                rowCtrl.SetProductPage(products, page, totalPages, total,
                    products.Count == 0 && total == 0 ? "暂无可用商品" : null);
            }
                catch
                {
                    // Any failure shows an empty page with a retry message.
                    rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0, "加载失败，请重试");
                }
        }

        public void DeleteLine(PurchaseItemLine line)
        {
            RemoveRow(line);
        }

        /// <summary>
        /// Enter in the price field moves focus to the next row's barcode; on the last row nothing
        /// happens.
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
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        nextRowCtrl.FocusBarcode();
                    }));
                }
            }
        }

        /// <summary>
        /// Same as pressing Enter from price: focus goes to the next row's barcode, deferred until
        /// the current key event finishes.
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
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        nextRowCtrl.FocusBarcode();
                    }));
                }
            }
        }

        /// <summary>
        /// Focuses the quantity field of the row bound to the line, deferred through the
        /// dispatcher.
        /// </summary>
        public void FocusQuantityOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusQuantity()));
                }
            }
        }

        public void FocusPriceOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusPrice()));
                }
            }
        }

        public void FocusAmountOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusAmount()));
                }
            }
        }

        /// <summary>
        /// Commits pending edits, checks supplier, items and store in that order, then creates or
        /// updates the order.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Clearing focus lets the focused text box commit its value before each row copies its
            // inputs into its line.
            System.Windows.Input.Keyboard.ClearFocus();
            foreach (var child in SpRows.Children)
            {
                if (child is PurchaseRowControl row) row.SyncToLine();
            }

            if (_selectedSupplier == null)
            {
                MessageBox.Show("请选择供应商");
                return;
            }

            // Rows without a product are blank entry rows and are left out of the request.
            var validItems = _items.Where(i => i.ProductId > 0).ToList();
            if (validItems.Count == 0)
            {
                MessageBox.Show("请添加商品明细");
                return;
            }

            try
            {
                var supplier = _selectedSupplier;
                var store = CmbStore.SelectedItem as IdName;
                // Id 0 is the placeholder entry, so it counts as no store chosen.
                if (store == null || store.Id <= 0)
                {
                    MessageBox.Show("请选择开单门店");
                    return;
                }
                var itemsArr = new JArray();
                foreach (var item in validItems)
                {
                    itemsArr.Add(new JObject
                    {
                        new JProperty("productId", item.ProductId),
                        new JProperty("productName", item.ProductName),
                        new JProperty("quantity", item.Quantity),
                        new JProperty("price", item.Price),
                        new JProperty("barcode", item.Barcode ?? ""),
                        new JProperty("unit", item.Unit ?? ""),
                        new JProperty("category", item.CategoryName ?? ""),
                        new JProperty("remark", "")
                    });
                }
                // An id of zero or below is sent for new orders; the server's reply decides
                // success.
                var payload = new JObject
                {
                    ["id"] = _id,
                    ["supplierId"] = supplier.Id,
                    ["supplierName"] = supplier.Name,
                    ["storeId"] = store.Id,
                    ["storeName"] = store.Name ?? "",
                    ["termDate"] = TxtTermDate.Text.Trim(),
                    ["remark"] = TxtRemark.Text,
                    ["operatorId"] = CurrentSession.UserId,
                    ["operatorName"] = CurrentSession.DisplayName,
                    ["items"] = itemsArr
                };
                var body = payload.ToString();

                string result;
                // Existing orders are updated with PUT, new ones are created with POST.
                if (_id > 0)
                {
                    result = await ApiHelper.PutAsync("/api/buy/orders", body);
                }
                else
                {
                    result = await ApiHelper.PostAsync("/api/buy/orders", body);
                }

                var jo = JObject.Parse(result);
                if (jo["success"]?.Value<bool>() == true)
                {
                    // Only a reply with success true closes the editor; otherwise the server's
                    // error text, or an unknown-error text, is shown.
                    OnEditDone?.Invoke(true);
                }
                else
                {
                    MessageBox.Show("保存失败: " + (jo["error"]?.ToString() ?? "未知错误"));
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

        /// <summary>
        /// Part of the host contract; it does nothing here.
        /// </summary>
        public void ApplyTheme(bool isDark) { }

        #region 打印配置

        /// <summary>
        /// Passes the configured barcode, category, unit, price and amount visibility to one row.
        /// </summary>
        private void ApplyRowColumns(PurchaseRowControl row)
        {
            row.SetDisplayColumns(_printCfg.ShowBarcode, _printCfg.ShowCategory, _printCfg.ShowUnit,
                                  _printCfg.ShowPrice, _printCfg.ShowAmount);
        }

        /// <summary>
        /// Each optional header column gets its fixed width (110, 80, 70, 72, 84) when shown or 0
        /// when hidden, then every row is updated to match.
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
                if (child is PurchaseRowControl rc) ApplyRowColumns(rc);
        }

        /// <summary>
        /// Re-applies columns only when the settings dialog returns true.
        /// </summary>
        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DocPrintSettingsDialog(_printCfg, "采购订单") { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
                ApplyColumnVisibility();
        }

        /// <summary>
        /// Printing needs a saved order, because the printout carries its document number.
        /// </summary>
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (_id <= 0)
            {
                ModernMessageBox.Show("单据尚未保存。请先保存，再打印（打印内容需要单据号）。",
                    "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }
            try
            {
                System.Windows.Input.Keyboard.ClearFocus();
                foreach (var child in SpRows.Children)
                    if (child is PurchaseRowControl row) row.SyncToLine();

                // Pending edits are committed first so the print model reflects what is on screen.
                var model = BuildPrintModel();
                if (model.Items.Count == 0)
                {
                    ModernMessageBox.Show("没有可打印的商品明细", "提示",
                        ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                new PrintPreviewWindow(model, _printCfg) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "打印失败", ex);
            }
        }

        /// <summary>
        /// Builds the print model from the current screen state; supplier and store fall back to
        /// the supplier text and the session's store name when nothing is selected.
        /// </summary>
        public DocPrintModel BuildPrintModel()
        {
            var store = CmbStore.SelectedItem as IdName;
            var model = new DocPrintModel
            {
                Title = "采购订单",
                PartyLabel = "供应商",
                StoreLabel = "门店",
                DocumentNo = TxtDocNo.Text ?? "",
                Date = TxtDate.Text ?? "",
                PartyName = _selectedSupplier != null ? _selectedSupplier.Name : (TxtSupplier.Text ?? ""),
                StoreName = store != null ? (store.Name ?? "") : (CurrentSession.StoreName ?? ""),
                OperatorName = CurrentSession.DisplayName ?? "",
                Remark = TxtRemark.Text ?? "",
                SignLine = "制单人：________          审核人：________          供应商确认：________"
            };
            // The term-date line appears only when a term date is entered.
            string termDate = (TxtTermDate.Text ?? "").Trim();
            if (termDate.Length > 0)
                model.ExtraLine = "到期日：" + termDate;
            int n = 0;
            foreach (var it in _items.Where(i => i.ProductId > 0))
            {
                n++;
                model.Items.Add(new DocPrintItem
                {
                    LineNo = n,
                    Code = it.ProductCode ?? "",
                    Name = it.ProductName ?? "",
                    Spec = it.Spec ?? "",
                    Barcode = it.Barcode ?? "",
                    Category = it.CategoryName ?? "",
                    Unit = it.Unit ?? "",
                    Quantity = it.Quantity,
                    Price = it.Price
                });
            }
            return model;
        }

        #endregion
    }
}
