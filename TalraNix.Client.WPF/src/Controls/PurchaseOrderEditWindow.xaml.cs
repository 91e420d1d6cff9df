/*
 * Edits a purchase receiving order: the constructor starts an async load of the supplier list and,
 * for a positive id, of the saved order, while row controls call back into the window for product
 * search, focus moves, totals and row edits. _items and SpRows.Children are kept index-aligned, so
 * element i of one always belongs to element i of the other, and every method that finds a row by
 * its line, or a line by its row, relies on that. The two loads can finish in either order, so
 * _selectedSupplier and _pendingSupplierId carry the saved supplier id across them. Saving sends
 * only lines with a product, as a PUT for an existing order or a POST for a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PurchaseOrderEditWindow : Window, IPurchaseEditParent, IRowEditHost
    {
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be held down, so the check keeps it from being
            // called in any other state.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { this.Close(); }

        /// <summary>
        /// A value of zero or less means a new order, which is saved by POST; a positive value
        /// loads that order and saves it by PUT.
        /// </summary>
        private int _id;
        private bool _readOnly;
        /// <summary>
        /// Holds the line objects in the same order as the row controls in SpRows, including the
        /// trailing blank input row.
        /// </summary>
        private List<PurchaseItemLine> _items = new List<PurchaseItemLine>();
        /// <summary>
        /// Stays null until a supplier is picked or resolved from the loaded order; while it is
        /// null, barcode entry is disabled on every row and saving is refused.
        /// </summary>
        private SupplierItem _selectedSupplier;
        private List<SupplierItem> _allSuppliers = new List<SupplierItem>();
        /// <summary>
        /// Set by LoadData when the order's supplier id is not yet in _allSuppliers because the
        /// supplier request has not returned; LoadSuppliers resolves it later.
        /// </summary>
        private int _pendingSupplierId;

        public PurchaseOrderEditWindow(int id, bool readOnly = false)
        {
            this.InitializeComponent();
            // Caps the window at the primary screen height minus 60 pixels so a long list of rows
            // cannot push it past the screen.
            MaxHeight = SystemParameters.PrimaryScreenHeight - 60;
            _id = id;
            _readOnly = readOnly;
            Loaded += (ss, ee) => ApplyTheme(MainWindow.CurrentIsDarkMode);

            // Read-only mode locks the header fields and hides Save; rows added later are locked
            // through SetReadOnly in AddNewRow.
            if (_readOnly)
            {
                Title = "查看采购入库单";
                TxtSupplier.IsReadOnly = true;
                TxtSupplier.Cursor = Cursors.Arrow;
                TxtRemark.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
            }

            // Today's date is only a default; LoadData overwrites it with the order's creation
            // date.
            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            if (TxtStore != null) TxtStore.Text = CurrentSession.StoreName ?? "未设置";
            // LoadSuppliers is async void, so the constructor goes on at once and the supplier
            // list may arrive before or after the order data.
            LoadSuppliers();
            // Starts with one blank row, so a new order always has an input line; LoadData clears
            // it before rebuilding saved lines.
            AddNewRow();

            if (id > 0)
            {
                LoadData();
            }

            // The first Escape only closes an open supplier popup; an Escape with no popup open
            // cancels the whole window.
            PreviewKeyDown += (ss, ee) =>
            {
                if (ee.Key == Key.Escape && SupplierPopup.IsOpen) { SupplierPopup.IsOpen = false; ee.Handled = true; return; }
                if (ee.Key == Key.Escape) { DialogResult = false; Close(); }
            };
        }

        /// <summary>
        /// Any failure, whether network, parse or a false success flag, leaves the picker with
        /// whatever list it has, and no error is shown.
        /// </summary>
        private async void LoadSuppliers()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/suppliers");
                var result = JObject.Parse(json);
                _allSuppliers.Clear();
                if (result["success"] != null && (bool)result["success"])
                {
                    var data = result["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var item in data)
                            _allSuppliers.Add(new SupplierItem
                            {
                                Id = ApiHelper.SafeGetInt(item["id"], 0),
                                Name = (string)item["name"] ?? ""
                            });
                    }
                }
                // Finishes the hand-off from LoadData when the order data arrived first: the saved
                // supplier is shown once its name is known.
                if (_selectedSupplier == null && _pendingSupplierId > 0)
                {
                    var pending = _allSuppliers.FirstOrDefault(x => x.Id == _pendingSupplierId);
                    if (pending != null) { _selectedSupplier = pending; TxtSupplier.Text = pending.Name; }
                }
                // Re-enables or keeps disabled the barcode field on every row, according to
                // whether a supplier is now selected.
                UpdateSupplierDependentState();
            }
            catch { }
        }

        // ===== 供应商选择器 =====

        private void BtnSupplierPicker_Click(object sender, RoutedEventArgs e)
        {
            // The picker button works as a toggle: a click while the popup is open closes it.
            if (SupplierPopup.IsOpen) { SupplierPopup.IsOpen = false; return; }
            OpenSupplierPopup();
        }

        private void TxtSupplier_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (SupplierPopup.IsOpen) { SupplierPopup.IsOpen = false; return; }
            OpenSupplierPopup();
        }

        private void BtnSupplierPicker_Close(object sender, RoutedEventArgs e) { SupplierPopup.IsOpen = false; }

        private void SupplierPopup_LostFocus(object sender, RoutedEventArgs e)
        {
            // 延迟检查：如果鼠标不在弹窗上则关闭
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!SupplierPopup.IsMouseOver) SupplierPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OpenSupplierPopup()
        {
            // Each opening resets the search, so the list starts unfiltered with the first ten
            // suppliers.
            TxtSupplierSearch.Text = "";
            RefreshSupplierList("");
            SupplierPopup.IsOpen = true;
            // Focus is queued because the popup's content is not yet ready to take focus in the
            // same pass that sets IsOpen.
            Dispatcher.BeginInvoke(new Action(() => TxtSupplierSearch.Focus()));
        }

        private void TxtSupplierSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string kw = (TxtSupplierSearch.Text ?? "").Trim();
            RefreshSupplierList(kw);
        }

        private void TxtSupplierSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down moves keyboard focus from the search box into the list; the container for item
            // 0 is fetched in a queued call, after the list has generated it.
            if (e.Key == Key.Down)
            {
                if (LstSupplier.Items.Count > 0)
                {
                    LstSupplier.SelectedIndex = 0;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var item = LstSupplier.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                        if (item != null) item.Focus();
                    }));
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                // 回车选中当前高亮行（默认第一行）
                SelectCurrentSupplier();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape is marked handled here so the window-level Escape handler does not also
                // cancel the window.
                SupplierPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void LstSupplier_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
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

        private void SelectCurrentSupplier()
        {
            // With an empty result list there is no selection, so Enter or a click does nothing
            // and the popup stays open.
            var picked = LstSupplier.SelectedItem as SupplierItem;
            if (picked != null)
            {
                _selectedSupplier = picked;
                TxtSupplier.Text = picked.Name;
                SupplierPopup.IsOpen = false;
                UpdateSupplierDependentState();
            }
        }

        /// <summary>
        /// Filters by case-insensitive substring of the name and shows at most ten matches in
        /// server order; for example, 25 names containing "li" show only the first ten. The top
        /// match is preselected so Enter picks it without arrow keys.
        /// </summary>
        private void RefreshSupplierList(string keyword)
        {
            IEnumerable<SupplierItem> items = _allSuppliers;
            if (!string.IsNullOrEmpty(keyword))
                items = items.Where(s => s.Name.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0);

            var list = items.Take(10).ToList();
            LstSupplier.ItemsSource = list;
            if (list.Count > 0) LstSupplier.SelectedIndex = 0;
        }

        public bool IsSupplierSelected()
        {
            return _selectedSupplier != null;
        }

        /// <summary>
        /// Shows a warning first and then moves focus to the supplier box.
        /// </summary>
        public void FocusSupplier()
        {
            ModernMessageBox.Show("请先选择供应商", "提示", ModernMessageBox.MsgBoxType.Warning, this);
            TxtSupplier.Focus();
        }

        /// <summary>
        /// Rows are found by type, so any child of SpRows that is not a PurchaseRowControl is
        /// skipped.
        /// </summary>
        private void UpdateSupplierDependentState()
        {
            bool selected = IsSupplierSelected();
            foreach (var row in SpRows.Children)
            {
                var rc = row as PurchaseRowControl;
                if (rc != null) rc.SetBarcodeEnabled(selected);
            }
        }

        /// <summary>
        /// Adds the line and its control to the ends of both lists together to keep them aligned,
        /// then renumbers all lines; the returned control lets callers act on the new row.
        /// </summary>
        private PurchaseRowControl AddNewRow(PurchaseItemLine line = null)
        {
            if (line == null) line = new PurchaseItemLine();
            _items.Add(line);
            var rowCtrl = new PurchaseRowControl { DocKey = "purchase_order" };
            rowCtrl.Bind(line, this);
            rowCtrl.SetBarcodeEnabled(IsSupplierSelected());
            if (_readOnly) rowCtrl.SetReadOnly();
            SpRows.Children.Add(rowCtrl);
            RefreshLineNos();
            return rowCtrl;
        }

        /// <summary>
        /// Lines not in the list are ignored, and the last remaining line is never removed; unlike
        /// DeleteRow, this path gives no message. The same index is used for both lists because
        /// they are aligned.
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
            // Line numbers are 1-based and follow list position, so after any insert, move or
            // delete they are rebuilt from scratch.
            for (int i = 0; i < _items.Count; i++)
                _items[i].LineNo = i + 1;
        }

        // 行-左侧容器模式: 左侧操作按钮回调
        public void DeleteRow(PurchaseRowControl rowCtrl)
        {
            // The row is mapped to its line by position in SpRows; the upper bound check keeps a
            // control with no matching line from indexing _items.
            int idx = SpRows.Children.IndexOf(rowCtrl);
            if (idx < 0 || idx >= _items.Count) return;
            if (_items.Count <= 1) { MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            RemoveRow(_items[idx]);
        }
        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            if (idx < 0 || idx >= _items.Count) return;
            var newLine = new PurchaseItemLine();
            _items.Insert(idx + 1, newLine);
            var newRow = new PurchaseRowControl { DocKey = "purchase_order" };
            newRow.Bind(newLine, this);
            newRow.SetBarcodeEnabled(IsSupplierSelected());
            SpRows.Children.Insert(idx + 1, newRow);
            RefreshLineNos();
            RefreshRowNoTexts();
            UpdateTotal();
            newRow.FocusCode();
        }
        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_readOnly) return;
            // The offset is relative, so -1 moves up and +1 moves down; moving the first row up
            // gives a new index of -1, and moving the last row down gives a new index past the
            // end, and both are rejected.
            int oldIdx = SpRows.Children.IndexOf(row);
            int newIdx = oldIdx + offset;
            if (oldIdx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count || oldIdx >= _items.Count) return;
            var rowLine = _items[oldIdx];
            _items.RemoveAt(oldIdx);
            _items.Insert(newIdx, rowLine);
            // A WPF element can have only one parent, so the control is removed before it is
            // inserted at its new position.
            SpRows.Children.RemoveAt(oldIdx);
            SpRows.Children.Insert(newIdx, row);
            RefreshLineNos();
            RefreshRowNoTexts();
        }
        /// <summary>
        /// Writes the visible number into each row's TxtLineNo text block, found by name inside the
        /// row control; rows without that element are skipped.
        /// </summary>
        private void RefreshRowNoTexts()
        {
            for (int i = 0; i < SpRows.Children.Count; i++)
            {
                var brd = SpRows.Children[i] as PurchaseRowControl;
                if (brd == null) continue;
                var tb = brd.FindName("TxtLineNo") as TextBlock;
                if (tb != null) tb.Text = (i + 1).ToString();
            }
        }

        public void UpdateTotal()
        {
            // Only lines with a product count, so the blank trailing row and half-filled rows add
            // nothing. For example, 2 at 3.5 plus 1.25 at 4 gives quantity "3.25" and amount
            // "12.00".
            var validItems = _items.Where(i => i.ProductId > 0).ToList();
            double totalQty = validItems.Sum(i => i.Quantity);
            double totalAmt = validItems.Sum(i => i.Quantity * i.Price);
            // "0.####" shows up to four decimals and drops trailing zeros, so 3.0 shows as "3".
            TxtTotalQty.Text = totalQty.ToString("0.####");
            TxtTotalAmt.Text = totalAmt.ToString("F2");
        }

        private async void LoadData()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/purchase/orders?id=" + _id);
                var result = JObject.Parse(json);
                if (result["success"] != null && (bool)result["success"])
                {
                    var data = result["data"] as JObject;
                    if (data != null)
                    {
                        TxtDocNo.Text = (string)data["documentNo"] ?? "";
                        TxtRemark.Text = (string)data["remark"] ?? "";
                        string createdAt = (string)data["createdAt"];
                        // Keeps the first ten characters, the date part of a timestamp that begins
                        // yyyy-MM-dd; shorter or empty values leave today's date in place.
                        if (!string.IsNullOrEmpty(createdAt) && createdAt.Length >= 10)
                            TxtDate.Text = createdAt.Substring(0, 10);

                        // If the supplier list has not arrived yet, the id is saved in
                        // _pendingSupplierId and LoadSuppliers applies it when it finishes.
                        int sid = ApiHelper.SafeGetInt(data["supplierId"], 0);
                        var sup = _allSuppliers.FirstOrDefault(x => x.Id == sid);
                        if (sup != null)
                        {
                            _selectedSupplier = sup;
                            TxtSupplier.Text = sup.Name;
                            UpdateSupplierDependentState();
                        }
                        else _pendingSupplierId = sid;
                    }

                    var items = result["items"] as JArray;
                    if (items != null)
                    {
                        // Clears both lists together, dropping the blank row the constructor
                        // added, before rebuilding from the saved lines; if the response has no
                        // items array, the existing rows stay.
                        SpRows.Children.Clear();
                        _items.Clear();
                        foreach (var item in items)
                        {
                            var line = new PurchaseItemLine
                            {
                                ProductId = ApiHelper.SafeGetInt(item["productId"], 0),
                                ProductCode = (string)item["productCode"] ?? "",
                                ProductName = (string)item["productName"] ?? "",
                                Barcode = (string)item["barcode"] ?? "",
                                CategoryName = (string)item["category"] ?? "",
                                Unit = (string)item["unit"] ?? "",
                                Quantity = ApiHelper.SafeGetDouble(item["quantity"], 0),
                                Price = (double?)item["costPrice"] ?? 0
                            };
                            AddNewRow(line);
                        }
                        UpdateTotal();
                        // Editable orders get a blank row at the end for new input after the saved
                        // lines.
                        if (!_readOnly) AddNewRow();
                    }
                }
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex); }
        }

        /// <summary>
        /// Called by a row once its line is filled. When the last line gets a product, a new blank
        /// row is appended, so there is always an empty row at the end.
        /// </summary>
        public void OnLineFilled(PurchaseItemLine line)
        {
            UpdateTotal();
            if (line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1)
                AddNewRow();
        }

        public async void SearchProductsForRow(PurchaseItemLine line, string keyword, int page)
        {
            try
            {
                // The row's page index starts at 0 while the API's starts at 1, so page 0 is
                // requested as page=1; an empty keyword lists products without a filter.
                string url = (string.IsNullOrEmpty(keyword) ? "/api/products?" : "/api/products?keyword=" + Uri.EscapeDataString(keyword) + "&")
                    + "page=" + (page + 1) + "&" + SearchSettings.QuerySuffix("purchase_order");
                string json = await ApiHelper.GetAsync(url);
                var result = JObject.Parse(json);
                int pageCount = (int?)result["totalPages"] ?? 1;
                int total = (int?)result["total"] ?? 0;
                // Store prices are fetched again on every search, so a price change is seen the
                // next time the list is shown.
                var storePriceMap = await GetStorePriceMap();

                // 防御过期回调：避免旧请求结果回写到已被复用的行控件
                int rowIndex = _items.IndexOf(line);
                if (rowIndex < 0 || rowIndex >= SpRows.Children.Count) return;
                var rowCtrl = SpRows.Children[rowIndex] as PurchaseRowControl;
                if (rowCtrl == null) return;
                string currentCode = (rowCtrl.TxtCode?.Text ?? "").Trim();
                // If the user has typed more since this request began, the row's code no longer
                // matches this keyword and the late result is dropped.
                if (!string.Equals(currentCode, (keyword ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return;

                var list = new List<ProductItem>();
                if (result["success"] != null && (bool)result["success"])
                {
                    var data = result["data"] as JArray;
                    if (data != null)
                        foreach (var item in data)
                        {
                            int pid = ApiHelper.SafeGetInt(item["id"], 0);
                            decimal storePrice = 0m;
                            if (storePriceMap.ContainsKey(pid))
                                storePrice = (decimal)storePriceMap[pid];
                            list.Add(new ProductItem
                            {
                                Id = pid,
                                ProductCode = (string)item["productCode"] ?? "",
                                Barcode = (string)item["barcode"] ?? "",
                                Name = (string)item["name"] ?? "",
                                CategoryName = (string)item["categoryName"] ?? "",
                                Unit = (string)item["unit"] ?? "",
                                UnitName = (string)item["unitName"] ?? "",
                                MnemonicCode = (string)item["mnemonicCode"] ?? "",
                                Spec = (string)item["spec"] ?? "",
                                CostPrice = storePrice > 0 ? storePrice : ApiHelper.SafeGetDecimal(item["lastPurchasePrice"], 0)
                            });
                        }
                }
                rowCtrl.SetProductPage(list, page, pageCount, total);
            }
            catch 
            {
                // On failure the row, if it still exists, gets an empty page with one page and no
                // results, so its product list shows nothing instead of staying stale.
                int ri = _items.IndexOf(line);
                if (ri >= 0 && ri < SpRows.Children.Count && SpRows.Children[ri] is PurchaseRowControl errRc)
                    errRc.SetProductPage(new List<ProductItem>(), page, 1, 0);
            }
        }

        public async void LoadDefaultProducts(PurchaseRowControl rowCtrl, int page)
        {
            try
            {
                // Same request and price rules as SearchProductsForRow but without a keyword; the
                // row control is passed in directly, not found through its line.
                string url = "/api/products?page=" + (page + 1) + "&" + SearchSettings.QuerySuffix("purchase_order");
                string json = await ApiHelper.GetAsync(url);
                var result = JObject.Parse(json);
                int pageCount = (int?)result["totalPages"] ?? 1;
                int total = (int?)result["total"] ?? 0;
                var storePriceMap = await GetStorePriceMap();
                var list = new List<ProductItem>();
                if (result["success"] != null && (bool)result["success"])
                {
                    var data = result["data"] as JArray;
                    if (data != null)
                        foreach (var item in data)
                        {
                            int pid = ApiHelper.SafeGetInt(item["id"], 0);
                            decimal storePrice = 0m;
                            if (storePriceMap.ContainsKey(pid))
                                storePrice = (decimal)storePriceMap[pid];
                            list.Add(new ProductItem
                            {
                                Id = pid,
                                ProductCode = (string)item["productCode"] ?? "",
                                Barcode = (string)item["barcode"] ?? "",
                                Name = (string)item["name"] ?? "",
                                CategoryName = (string)item["categoryName"] ?? "",
                                Unit = (string)item["unit"] ?? "",
                                UnitName = (string)item["unitName"] ?? "",
                                MnemonicCode = (string)item["mnemonicCode"] ?? "",
                                Spec = (string)item["spec"] ?? "",
                                CostPrice = storePrice > 0 ? storePrice : ApiHelper.SafeGetDecimal(item["lastPurchasePrice"], 0)
                            });
                        }
                }
                // 用户可能在请求期间已经在游标处输入了物料编码 —— 此时弹窗可能正被另一个搜索词填充, 丢弃迟到响应
                if (!string.IsNullOrEmpty((rowCtrl.TxtCode?.Text ?? "").Trim()))
                    return;
                rowCtrl.SetProductPage(list, page, pageCount, total);
            }
            catch { rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0); }
        }

        public void DeleteLine(PurchaseItemLine line)
        {
            // Removal goes through RemoveRow, so the last remaining line is kept and no message is
            // shown.
            RemoveRow(line);
        }

        public void OnEnterFromPrice(PurchaseItemLine line)
        {
            // Enter on the last row does nothing because there is no next row; otherwise focus
            // goes to the next row's barcode in a queued call, after the current key event is
            // finished.
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            int nextRow = idx + 1; // 垂直下一行
            if (nextRow < SpRows.Children.Count)
            {
                var nextRowCtrl = SpRows.Children[nextRow] as PurchaseRowControl;
                if (nextRowCtrl != null)
                    Dispatcher.BeginInvoke(new Action(() => nextRowCtrl.FocusBarcode()));
            }
        }

        public void OnEnterFromAmount(PurchaseItemLine line)
        {
            // Behaves the same as OnEnterFromPrice: Enter moves focus to the next row's barcode
            // field.
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            int nextRow = idx + 1;
            if (nextRow < SpRows.Children.Count)
            {
                var nextRowCtrl = SpRows.Children[nextRow] as PurchaseRowControl;
                if (nextRowCtrl != null)
                    Dispatcher.BeginInvoke(new Action(() => nextRowCtrl.FocusBarcode()));
            }
        }

        public void FocusQuantityOf(PurchaseItemLine line)
        {
            // Focus is queued on the dispatcher so it is applied after the calling row finishes
            // handling its own event.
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
                if (rowCtrl != null) Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusPrice()));
            }
        }

        public void FocusAmountOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                var rowCtrl = SpRows.Children[idx] as PurchaseRowControl;
                if (rowCtrl != null) Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusAmount()));
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 快捷键保存可能由浮动面板把焦点保留在行编辑上: 先 ClearFocus 让 LostFocus 把所有面板值写回行对象
            Keyboard.ClearFocus();
            // Each row copies its field values into its line object before validation, so the
            // check and the request body use what is on screen.
            foreach (var child in SpRows.Children)
            {
                var rc = child as PurchaseRowControl;
                if (rc != null) rc.SyncToLine();
            }
            // The supplier is checked before the lines, so a form missing both reports only the
            // supplier.
            if (_selectedSupplier == null) { MessageBox.Show("请选择供应商"); return; }
            // Lines without a product, such as the trailing blank row, are dropped from the
            // request.
            var validItems = _items.Where(i => i.ProductId > 0).ToList();
            if (validItems.Count == 0) { MessageBox.Show("请添加商品明细"); return; }

            try
            {
                var sup = _selectedSupplier;
                var itemsArr = new JArray();
                foreach (var item in validItems)
                    itemsArr.Add(new JObject
                    {
                        ["productId"] = item.ProductId,
                        ["productName"] = item.ProductName,
                        ["quantity"] = item.Quantity,
                        ["costPrice"] = item.Price,
                        ["barcode"] = item.Barcode ?? "",
                        ["unit"] = item.Unit ?? "",
                        ["category"] = item.CategoryName ?? "",
                        ["remark"] = "",
                        ["conversionRate"] = item.ConversionRate,
                        ["isPackage"] = item.IsPackage
                    });
                string resp;
                // An update sends only id, supplier, remark and lines; operator and store fields
                // are sent only when an order is created.
                if (_id > 0)
                    resp = await ApiHelper.PutAsync("/api/purchase/orders", JsonConvert.SerializeObject(new { id = _id, supplierId = sup.Id, supplierName = sup.Name, remark = TxtRemark.Text, items = itemsArr }));
                else
                {
                    // The document number is "PO" followed by the local time to the second,
                    // fourteen digits in total.
                    string docNo = "PO" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    resp = await ApiHelper.PostAsync("/api/purchase/orders", JsonConvert.SerializeObject(new
                    {
                        documentNo = docNo,
                        supplierId = sup.Id,
                        supplierName = sup.Name,
                        remark = TxtRemark.Text,
                        operatorId = CurrentSession.UserId,
                        operatorName = CurrentSession.DisplayName,
                        storeId = CurrentSession.StoreId,
                        storeName = CurrentSession.StoreName ?? "",
                        items = itemsArr
                    }));
                }
                var result = JObject.Parse(resp);
                // Only a true success flag closes the window with DialogResult true; otherwise the
                // server's error text is shown, or a fallback text when there is none.
                if (result["success"] != null && (bool)result["success"])
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageBox.Show("保存失败: " + (result["error"]?.ToString() ?? "未知错误"));
                }
            }
            catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message); }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        /// <summary>
        /// Builds a map from product id to last purchase price for the current store, including
        /// products that are off the shelf. With no store set, or on any failure, it returns an
        /// empty map, so callers fall back to each product's lastPurchasePrice.
        /// </summary>
        private async System.Threading.Tasks.Task<Dictionary<int, double>> GetStorePriceMap()
        {
            var result = new Dictionary<int, double>();
            try
            {
                int storeId = CurrentSession.StoreId;
                if (storeId <= 0) return result;
                string json = await ApiHelper.GetAsync("/api/store-prices?storeId=" + storeId + "&includeOffShelf=1");
                var resultJson = JObject.Parse(json);
                if (resultJson["success"] != null && (bool)resultJson["success"])
                {
                    var data = resultJson["data"] as JArray;
                    if (data != null)
                        foreach (var item in data)
                        {
                            int pid = (int?)item["product_id"] ?? 0;
                            double spp = (double?)item["last_purchase_price"] ?? 0;
                            // Rows with no product id are skipped, and for a repeated id the later
                            // entry overwrites the earlier one.
                            if (pid > 0) result[pid] = spp;
                        }
                }
            }
            catch { }
            return result;
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
