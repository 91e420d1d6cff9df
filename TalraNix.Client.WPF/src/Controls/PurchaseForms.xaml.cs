/*
 * Edits a purchase-receipt document inside a WPF user control. The header holds the supplier,
 * store, date and remark, and SpRows stacks one PurchaseRowControl per product line. The _items
 * list and SpRows.Children are kept in step, so index i in one always matches index i in the
 * other, and every row operation and line-to-row lookup depends on that. On construction three
 * requests run independently: the supplier list, the existing document when id > 0, and the
 * permitted stores. Because of this, a loaded document's supplier is parked in _pendingSupplierId
 * until the supplier list arrives. Lines can also be filled from an open buy order, and saving
 * either posts a new document or puts an existing one, then reports through OnEditDone.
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
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;
using Button = System.Windows.Controls.Button;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 采购单编辑控件（单据式编辑）
    /// </summary>
    public partial class PurchaseOrderEditControl : UserControl, IPurchaseEditParent, IRowEditHost, Services.IStoreScopedEditor
    {
        /// <summary>
        /// Id of the document being edited; a value of 0 or less means a new document. It chooses
        /// PUT or POST on save, blocks printing until the document is saved, and is a condition for
        /// enabling the store picker.
        /// </summary>
        private int _id;
        /// <summary>
        /// Id of the referenced buy order, 0 when there is none; it is sent as buyOrderId on save.
        /// </summary>
        private int _buyOrderId;
        /// <summary>
        /// Supplier id read from a loaded document, possibly before the supplier list has arrived;
        /// LoadSuppliers applies it if no supplier has been selected by then.
        /// </summary>
        private int _pendingSupplierId;
        /// <summary>
        /// Incremented on every store selection change, including changes made in code, so a caller
        /// comparing two reads of StoreRevision can tell whether the store changed in between.
        /// </summary>
        private int _storeRevision;
        /// <summary>
        /// Product lines in display order, paired by index with SpRows.Children; the delete paths
        /// refuse to remove the last remaining entry.
        /// </summary>
        private List<PurchaseItemLine> _items = new List<PurchaseItemLine>();
        /// <summary>
        /// Full supplier list from the server, filtered locally by the popup search; the buy-order
        /// path may append a supplier that this list did not contain.
        /// </summary>
        private List<SupplierItem> _allSuppliers = new List<SupplierItem>();
        /// <summary>
        /// Stores the user may bill against. The list may start with a placeholder whose Id is 0,
        /// or with the edited document's own store.
        /// </summary>
        private List<StoreListItem> _stores = new List<StoreListItem>();
        /// <summary>
        /// Null until a supplier is chosen; while it is null, barcode entry on every row stays
        /// disabled and save is refused.
        /// </summary>
        private SupplierItem? _selectedSupplier;
        private bool _readOnly;
        /// <summary>
        /// Column visibility and print settings shared by the header layout, every row and the
        /// print preview.
        /// </summary>
        private DocPrintConfig _printCfg = DocPrintConfig.Load("purchase_print_config.json");
        /// <summary>
        /// StoreId and StoreRevision expose the selected store and its change counter through
        /// IStoreScopedEditor.
        /// </summary>
        public int StoreId => SelectedStoreId;
        public int StoreRevision => _storeRevision;
        /// <summary>
        /// Returns 0 when nothing is selected or when the Id-0 placeholder is selected, which is
        /// how search, save and loading tell that no real store is chosen.
        /// </summary>
        private int SelectedStoreId => (CmbStore.SelectedItem as StoreListItem)?.Id ?? 0;

        /// <summary>
        /// Invoked with true after a successful save, and with false on cancel or Escape.
        /// </summary>
        public Action<bool>? OnEditDone;

        public PurchaseOrderEditControl(int id, bool readOnly = false)
        {
            InitializeComponent();
            _id = id;
            _readOnly = readOnly;

            Services.DocFontSettings.HookHeader(this, HeaderBar, "purchase_order");

            // Read-only mode locks the header inputs and hides save and buy-order picking; rows
            // are locked one by one in AddNewRow.
            if (_readOnly)
            {
                TxtSupplier.IsReadOnly = true;
                TxtSupplier.Cursor = Cursors.Arrow;
                BtnSupplierMore.IsEnabled = false;
                TxtRemark.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
                BtnPickBuyOrder.Visibility = Visibility.Collapsed;
            }

            // Default date for a new document; LoadData overwrites it with the stored creation
            // date.
            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            // The store combo starts empty and disabled until LoadStoresAsync fills it.
            _stores.Clear();
            CmbStore.ItemsSource = _stores;
            CmbStore.DisplayMemberPath = "Name";
            CmbStore.SelectedIndex = -1;
            CmbStore.IsEnabled = false;
            CmbStore.SelectionChanged += (s, e) => _storeRevision++;

            // Starts the supplier request and returns at its first await. LoadData may finish
            // before or after it, and _pendingSupplierId covers both orders.
            LoadSuppliers();
            // A blank row exists from the start so a new document is ready for entry. LoadData
            // replaces it when the server returns a line array.
            AddNewRow();

            if (id > 0)
            {
                LoadData();
            }

            // Started without awaiting. When editing, it keeps whatever store LoadData has already
            // selected in the rebuilt list.
            _ = LoadStoresAsync();

            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // Escape first closes the supplier popup, and closes the editor only when the
                    // popup is not open.
                    if (SupplierPopup.IsOpen) { SupplierPopup.IsOpen = false; e.Handled = true; }
                    else OnEditDone?.Invoke(false);
                }
                else if (e.Key == Key.P && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    e.Handled = true;
                    // The print handler does not use its arguments, so null is passed for both.
                    BtnPrint_Click(null!, null!);
                }
            };

            // Sets the header column widths from _printCfg and reapplies the row columns.
            ApplyColumnVisibility();
        }

        // ========== 供应商管理 ==========

        private async void LoadSuppliers()
        {
            // Failures are swallowed, so a failed request leaves the popup with fewer suppliers or
            // none.
            try
            {
                var json = await ApiHelper.GetAsync("/api/suppliers", 10000);
                var root = JObject.Parse(json);
                // The list is cleared only after the reply parses, and refilled only when success
                // is true and data is an array.
                _allSuppliers.Clear();
                if (root["success"]?.Value<bool>() == true && root["data"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        _allSuppliers.Add(new SupplierItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"]),
                            Name = item["name"]?.ToString() ?? ""
                        });
                    }
                }
                // Resolves a supplier id parked by LoadData that arrived before this list. A
                // supplier chosen by the user in the meantime takes precedence.
                if (_selectedSupplier == null && _pendingSupplierId > 0)
                {
                    var pending = _allSuppliers.FirstOrDefault(s => s.Id == _pendingSupplierId);
                    if (pending != null)
                    {
                        _selectedSupplier = pending;
                        TxtSupplier.Text = pending.Name;
                    }
                }
                // Runs on every successful parse so the rows pick up the enabled state even when
                // no pending supplier matched.
                UpdateSupplierDependentState();
            }
            catch { }
        }

        private void TxtSupplier_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_readOnly) return;
            if (Mouse.LeftButton == MouseButtonState.Pressed) return; // 拖选文字时不弹窗
            if (SupplierPopup.IsOpen) return;
            OpenSupplierPopup();
        }

        private void TxtSupplier_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Deferred at Input priority so focus handling from the click has settled. This opens
            // the popup after a click that ended a drag selection, which GotFocus skips.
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
            // The popup is closed before the modal dialog opens.
            SupplierPopup.IsOpen = false;
            OpenSupplierMoreDialog();
        }

        private void OpenSupplierMoreDialog()
        {
            // Modal picker for the full supplier list; cancelling, or getting no supplier back,
            // leaves the current selection untouched.
            var dlg = new SupplierPickerDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && dlg.SelectedSupplier != null)
            {
                _selectedSupplier = dlg.SelectedSupplier;
                TxtSupplier.Text = dlg.SelectedSupplier.Name;
                SupplierPopup.IsOpen = false;
                UpdateSupplierDependentState();
                FocusFirstRowCode();
            }
        }

        private void SupplierPopup_LostFocus(object sender, RoutedEventArgs e)
        {
            // Checked after pending input has been processed, so a click that moves focus within
            // the popup, where the mouse still is, does not close it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!SupplierPopup.IsMouseOver)
                    SupplierPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OpenSupplierPopup()
        {
            // Setting the text to empty raises TextChanged only if it was non-empty, so the
            // explicit refresh covers the case where the box was already empty.
            TxtSupplierSearch.Text = "";
            RefreshSupplierList("");
            SupplierPopup.IsOpen = true;
            // Focus moves to the search box only after the popup has opened and rendered its
            // content.
            Dispatcher.BeginInvoke(new Action(() => TxtSupplierSearch.Focus()));
        }

        private void TxtSupplierSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Each keystroke re-filters the cached list without a server call.
            var keyword = (TxtSupplierSearch.Text ?? "").Trim();
            RefreshSupplierList(keyword);
        }

        private void TxtSupplierSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (LstSupplier.Items.Count > 0)
                {
                    // The first item is selected, then its container is focused in a later
                    // dispatcher pass, because the container may not be generated yet.
                    LstSupplier.SelectedIndex = 0;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var item = LstSupplier.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                        item?.Focus();
                    }));
                }
                // Down is consumed even when there are no results, so the caret does not move.
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                // Enter picks the selected list item, which RefreshSupplierList sets to the first
                // match, so typing a fragment and pressing Enter takes the top hit.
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
            // Releasing the mouse anywhere over the list confirms whatever item is selected.
            SelectCurrentSupplier();
        }

        private void SelectCurrentSupplier()
        {
            // Does nothing when no item is selected, and the popup stays open.
            if (LstSupplier.SelectedItem is SupplierItem supplier)
            {
                _selectedSupplier = supplier;
                TxtSupplier.Text = supplier.Name;
                SupplierPopup.IsOpen = false;
                UpdateSupplierDependentState();
                FocusFirstRowCode();
            }
        }

        private void FocusFirstRowCode()
        {
            // Deferred so the popup closes and rows re-enable barcode entry before focus is
            // requested.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (SpRows.Children.Count > 0)
                {
                    var firstRow = SpRows.Children[0] as PurchaseRowControl;
                    firstRow?.FocusBarcode();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void RefreshSupplierList(string keyword)
        {
            // Matches a case-insensitive substring of the name, keeps the first 10 matches and
            // preselects the first. For example, keyword "ab" matches both "Abc" and "Cab".
            var suppliers = _allSuppliers.AsEnumerable();
            if (!string.IsNullOrEmpty(keyword))
                suppliers = suppliers.Where(s => s.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            var filtered = suppliers.Take(10).ToList();
            LstSupplier.ItemsSource = filtered;
            if (filtered.Count > 0)
                LstSupplier.SelectedIndex = 0;
        }

        public bool IsSupplierSelected()
        {
            return _selectedSupplier != null;
        }

        public void FocusSupplier()
        {
            // Shows a select-supplier warning before moving focus to the supplier box.
            ModernMessageBox.Show("请先选择供应商", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            TxtSupplier.Focus();
        }

        private void UpdateSupplierDependentState()
        {
            // Every row's barcode input follows whether a supplier is chosen, so no line can be
            // started without one.
            bool enabled = IsSupplierSelected();
            foreach (var child in SpRows.Children)
            {
                if (child is PurchaseRowControl row)
                    row.SetBarcodeEnabled(enabled);
            }
        }

        // ========== 行管理 ==========

        private PurchaseRowControl AddNewRow(PurchaseItemLine? line = null)
        {
            // A null argument creates a blank line. The line is appended to _items before its
            // control is added to SpRows, keeping the two aligned.
            line = line ?? new PurchaseItemLine();
            _items.Add(line);
            var rowCtrl = new PurchaseRowControl
            {
                DocKey = "purchase_order"
            };
            // Binding gives the row this control as its host, which the row calls back for
            // searches, totals and focus moves.
            rowCtrl.Bind(line, this);
            rowCtrl.SetBarcodeEnabled(IsSupplierSelected());
            if (_readOnly) rowCtrl.SetReadOnly();
            ApplyRowColumns(rowCtrl);
            SpRows.Children.Add(rowCtrl);
            // Does not call UpdateTotal; callers that add filled lines call it once after the
            // whole batch.
            RefreshLineNos();
            return rowCtrl;
        }

        private void RemoveRow(PurchaseItemLine line)
        {
            // Uses the line's index to remove the matching control, relying on the alignment of
            // _items and SpRows.
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            if (_items.Count <= 1) return; // 至少保留一行
            _items.RemoveAt(idx);
            SpRows.Children.RemoveAt(idx);
            // Line numbers and totals are recomputed because the removed line may have carried a
            // quantity and an amount.
            RefreshLineNos();
            UpdateTotal();
        }

        private void RefreshLineNos()
        {
            // Numbers are 1-based positions. For example, after removing the second of three
            // lines, the remaining two become 1 and 2.
            for (int i = 0; i < _items.Count; i++)
                _items[i].LineNo = i + 1;
        }

        public void DeleteRow(PurchaseRowControl rowCtrl)
        {
            // Finds the row by its control, then removes it through RemoveRow. Unlike RemoveRow,
            // this path tells the user when the last row cannot be removed.
            int idx = SpRows.Children.IndexOf(rowCtrl);
            if (idx < 0 || idx >= _items.Count) return;
            if (_items.Count <= 1)
            {
                MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            RemoveRow(_items[idx]);
        }

        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly) return;
            // The new line and its control are both inserted at idx + 1 to keep them aligned. For
            // example, inserting after row 0 of 3 puts the blank row at index 1 and shifts the
            // others to 2 and 3.
            int idx = SpRows.Children.IndexOf(row);
            if (idx < 0 || idx >= _items.Count) return;
            var newLine = new PurchaseItemLine();
            _items.Insert(idx + 1, newLine);
            var rowCtrl = new PurchaseRowControl
            {
                DocKey = "purchase_order"
            };
            rowCtrl.Bind(newLine, this);
            rowCtrl.SetBarcodeEnabled(IsSupplierSelected());
            ApplyRowColumns(rowCtrl);
            SpRows.Children.Insert(idx + 1, rowCtrl);
            RefreshLineNos();
            // The displayed numbers are rewritten from each row's position, in addition to the
            // LineNo values.
            RefreshRowNoTexts();
            UpdateTotal();
            // Focus goes to the new row's code box so entry can continue there.
            rowCtrl.FocusCode();
        }

        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            // Moves a row by offset positions. For example, idx 2 with offset -1 trades places
            // with row 1, while moving the first row up (newIdx -1) or the last row down is
            // ignored.
            int newIdx = idx + offset;
            if (idx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count || idx >= _items.Count)
                return;
            // The line and the control are moved by the same remove-and-insert so both collections
            // keep the same order.
            var line = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(newIdx, line);
            SpRows.Children.RemoveAt(idx);
            SpRows.Children.Insert(newIdx, row);
            RefreshLineNos();
            RefreshRowNoTexts();
        }

        private void RefreshRowNoTexts()
        {
            for (int i = 0; i < SpRows.Children.Count; i++)
            {
                if (SpRows.Children[i] is PurchaseRowControl rc)
                {
                    // Each row's number text block is looked up by name and set from the row's
                    // current position.
                    var txt = rc.FindName("TxtLineNo") as TextBlock;
                    if (txt != null) txt.Text = (i + 1).ToString();
                }
            }
        }

        // ========== 合计 ==========

        public void UpdateTotal()
        {
            // Only lines with a product count: quantities are summed directly, and amounts are
            // summed as quantity times price. For example, lines of 2 × 3.5 and 1.25 × 4 plus a
            // blank row show quantity "3.25" and amount "12.00"; the quantity shows up to four
            // decimals and the amount always two.
            var filled = _items.Where(i => i.ProductId > 0).ToList();
            double totalQty = filled.Sum(i => i.Quantity);
            double totalAmt = filled.Sum(i => i.Quantity * i.Price);
            TxtTotalQty.Text = totalQty.ToString("0.####");
            TxtTotalAmt.Text = totalAmt.ToString("F2");
        }

        // ========== 门店列表（采购允许指定门店） ==========

        private async Task LoadStoresAsync()
        {
            // Errors are swallowed. Any early return leaves the combo as it was, which for a new
            // document means empty and disabled, so save will ask for a store.
            try
            {
                // 开单页用 scope=order 拉取门店
                var json = await ApiHelper.GetAsync("/api/stores?scope=order", 10000);
                // The success flag is checked on the raw reply before the permission helper
                // filters the same JSON for the order scope.
                if (JObject.Parse(json)["success"]?.Value<bool>() != true) return;
                var jarr = Services.StorePermissionHelper.ParseAndFilter(json, "order");
                if (jarr.Count == 0) return;
                var stores = new List<StoreListItem>();
                foreach (var item in jarr)
                {
                    var id = ApiHelper.SafeGetInt(item["id"]);
                    if (id <= 0) continue; // 跳过「全部门店」(id=0)
                    stores.Add(new StoreListItem { Id = id, Name = item["name"]?.ToString() ?? "" });
                }
                if (stores.Count == 0) return;

                // 编辑已有单据时必须确保它的原始门店在列表中
                int curId = _id > 0 ? (CmbStore.SelectedItem as StoreListItem)?.Id ?? 0 : 0;
                // The current display name is kept so that a store missing from the fetched list
                // can be reinserted under that name.
                string curName = (CmbStore.SelectedItem as StoreListItem)?.Name ?? "";
                // curId is 0 for a new document, so only an edited document's store is ever
                // reinserted here.
                if (curId > 0 && !stores.Any(s => s.Id == curId))
                    stores.Insert(0, new StoreListItem { Id = curId, Name = curName });
                // 多门店时补一个占位项，让用户必须主动选择门店
                if (_id <= 0 && stores.Count != 1)
                    stores.Insert(0, new StoreListItem { Id = 0, Name = "请选择门店" });

                // For a new document with three permitted stores, the list becomes a placeholder
                // plus three entries, with the placeholder selected and the combo enabled. With
                // exactly one store there is no placeholder: that store is selected and the combo
                // stays disabled.
                _stores = stores;
                CmbStore.ItemsSource = null;
                CmbStore.ItemsSource = _stores;
                CmbStore.DisplayMemberPath = "Name";
                // Setting SelectedItem raises SelectionChanged and so increments _storeRevision.
                CmbStore.SelectedItem = curId > 0 ? _stores.FirstOrDefault(s => s.Id == curId) : _stores.FirstOrDefault();
                // Only a new, editable document with more than one real store lets the user change
                // the store; an existing document keeps its store fixed.
                CmbStore.IsEnabled = !_readOnly && _id <= 0 && _stores.Count(s => s.Id > 0) > 1;
                // Search behaviour is attached only while the combo is usable.
                if (CmbStore.IsEnabled)
                    Services.SearchableCombo.MakeSearchable(CmbStore, revertOnClose: true);
            }
            catch { }
        }

        // ========== 数据加载 ==========

        private async void LoadData()
        {
            // On an exception an error report dialog is shown. A success flag of false leaves the
            // form as it was constructed.
            try
            {
                var json = await ApiHelper.GetAsync($"/api/purchase/orders?id={_id}", 10000);
                var root = JObject.Parse(json);
                if (root["success"]?.Value<bool>() == true)
                {
                    var header = root["data"] as JObject;
                    if (header != null)
                    {
                        TxtDocNo.Text = header["documentNo"]?.ToString() ?? "";
                        TxtRemark.Text = header["remark"]?.ToString() ?? "";
                        var hdrStoreId = ApiHelper.SafeGetInt(header["storeId"]);
                        // A store id that is 0 or missing leaves the store selection to
                        // LoadStoresAsync.
                        if (hdrStoreId > 0)
                        {
                            // 单据门店可能不在当前用户的开单权限范围内，保证仍在下拉里
                            var storeItem = _stores.FirstOrDefault(x => x.Id == hdrStoreId);
                            if (storeItem == null)
                            {
                                storeItem = new StoreListItem { Id = hdrStoreId,
                                    Name = header["storeName"]?.ToString() ?? ("门店" + hdrStoreId) };
                                // Prepending and rebinding makes the document's store selectable.
                                // If LoadStoresAsync later replaces _stores, it carries this
                                // selection over for edits and reinserts the store.
                                _stores.Insert(0, storeItem);
                                CmbStore.ItemsSource = null;
                                CmbStore.ItemsSource = _stores;
                                CmbStore.DisplayMemberPath = "Name";
                            }
                            CmbStore.SelectedItem = storeItem;
                        }
                        var createdAt = header["createdAt"]?.ToString();
                        // Keeps the first 10 characters, the yyyy-MM-dd part of a longer
                        // timestamp; shorter values leave today's date in place.
                        if (!string.IsNullOrEmpty(createdAt) && createdAt.Length >= 10)
                            TxtDate.Text = createdAt.Substring(0, 10);
                        // A missing or null buyOrderId counts as no referenced order.
                        _buyOrderId = header.Value<int?>("buyOrderId") ?? 0;
                        if (_buyOrderId > 0) TxtBuyOrder.Text = "已引用采购订单 " + _buyOrderId;
                        var sid = ApiHelper.SafeGetInt(header["supplierId"]);
                        // Parked even when a match is found now; LoadSuppliers uses it only while
                        // no supplier is selected.
                        _pendingSupplierId = sid;
                        // The supplier is matched against the suppliers already loaded. With no
                        // match yet, it is applied when the supplier list finishes loading.
                        var spl = _allSuppliers.FirstOrDefault(s => s.Id == sid);
                        if (spl != null)
                        {
                            _selectedSupplier = spl;
                            TxtSupplier.Text = spl.Name;
                            UpdateSupplierDependentState();
                        }
                    }

                    // Lines are rebuilt only when the reply has an items array; otherwise the
                    // initial blank row stays.
                    var items = root["items"] as JArray;
                    if (items != null)
                    {
                        // Both collections are cleared together to keep them aligned.
                        SpRows.Children.Clear();
                        _items.Clear();
                        foreach (var item in items)
                        {
                            // The server's costPrice field becomes the line's Price, and its
                            // category field becomes CategoryName.
                            var line = new PurchaseItemLine
                            {
                                ProductId = ApiHelper.SafeGetInt(item["productId"]),
                                ProductCode = item["productCode"]?.ToString() ?? "",
                                ProductName = item["productName"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                CategoryName = item["category"]?.ToString() ?? "",
                                Unit = item["unit"]?.ToString() ?? "",
                                Quantity = ApiHelper.SafeGetDouble(item["quantity"]),
                                Price = item["costPrice"]?.Value<double>() ?? 0,
                                ProductionDate = item["productionDate"]?.ToString() ?? "",
                                ExpiryDate = item["expiryDate"]?.ToString() ?? "",
                                ExpiryManage = item.Value<int?>("expiryManage") ?? 0,
                                ShelfLifeDays = item.Value<int?>("shelfLifeDays") ?? 0
                            };
                            AddNewRow(line);
                        }
                        // Totals are computed once, after all lines have been added.
                        UpdateTotal();
                        // An editable document gets a trailing blank row for new entry; a
                        // read-only one shows only its saved lines.
                        if (!_readOnly) AddNewRow();
                    }
                }
            }
            catch (Exception ex)
            {
                Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        // ========== IPurchaseEditParent 实现 ==========

        public void OnLineFilled(PurchaseItemLine line)
        {
            // When a line is filled, the totals refresh, and if it is the last line a blank row is
            // appended, keeping an empty row at the bottom for the next product. If appending
            // fails, the catch still refreshes the totals.
            try
            {
                UpdateTotal();
                if (line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1)
                    AddNewRow();
            }
            catch { UpdateTotal(); }
        }

        /// <summary>
        /// Fetches one page of products for a row's search text and hands it to that row. page is
        /// 0-based in the client and sent as page + 1. The reply is dropped if the line has been
        /// removed, or if the row's code text no longer equals the keyword (ignoring case and
        /// surrounding spaces), so a slow response for an earlier keystroke cannot overwrite newer
        /// results.
        /// </summary>
        public async void SearchProductsForRow(PurchaseItemLine line, string keyword, int page)
        {
            try
            {
                var qs3 = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(keyword)) qs3.Add("keyword=" + Uri.EscapeDataString(keyword));
                qs3.Add("page=" + (page + 1));
                // The per-document search suffix from SearchSettings is appended to every product
                // query.
                qs3.Add(TalraNix.Client.WPF.Services.SearchSettings.QuerySuffix("purchase_order"));
                var pStoreId = SelectedStoreId;
                // The store filter is added only when a real store is selected.
                if (pStoreId > 0) qs3.Add("storeId=" + pStoreId);
                var json = await ApiHelper.GetAsync("/api/products" + (qs3.Count > 0 ? "?" + string.Join("&", qs3) : ""), 10000);
                var root = JObject.Parse(json);
                // Missing paging fields default to one page and a total of zero.
                int totalPages = root["totalPages"]?.Value<int?>() ?? 1;
                int total = root["total"]?.Value<int?>() ?? 0;
                var rowIdx = _items.IndexOf(line);
                // The row is found by the line's index when the reply arrives, because rows may
                // have moved or been deleted during the request.
                if (rowIdx < 0 || rowIdx >= SpRows.Children.Count) return;
                var rowCtrl = SpRows.Children[rowIdx] as PurchaseRowControl;
                if (rowCtrl == null) return;
                var curText = (rowCtrl.TxtCode?.Text ?? "").Trim();
                if (!string.Equals(curText, (keyword ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return;
                var products = new List<ProductItem>();
                if (root["success"]?.Value<bool>() == true && root["data"] is JArray arr)
                    foreach (var p in arr)
                    {
                        var pid = ApiHelper.SafeGetInt(p["id"]);
                        // lastPurchasePrice becomes the suggested CostPrice, with 0 passed to
                        // SafeGetDecimal as the fallback.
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
                            CostPrice = ApiHelper.SafeGetDecimal(p["lastPurchasePrice"], 0m)
                        });
                    }
                rowCtrl.SetProductPage(products, page, totalPages, total);
            }
            catch
            {
                // On any failure the row, if it still exists, gets an empty page with a retry
                // message instead of old results.
                var rIdx = _items.IndexOf(line);
                if (rIdx >= 0 && rIdx < SpRows.Children.Count)
                    if (SpRows.Children[rIdx] is PurchaseRowControl rc)
                        rc.SetProductPage(new List<ProductItem>(), page, 1, 0, "搜索失败，请重试");
            }
        }

        /// <summary>
        /// Loads one page of products for a row with no search text, using the same 0-based page
        /// number and store filter as SearchProductsForRow.
        /// </summary>
        public async void LoadDefaultProducts(PurchaseRowControl rowCtrl, int page)
        {
            try
            {
                var loadStoreId = SelectedStoreId;
                var json = await ApiHelper.GetAsync("/api/products?page=" + (page + 1) + "&" + Services.SearchSettings.QuerySuffix("purchase_order") + (loadStoreId > 0 ? "&storeId=" + loadStoreId : ""), 10000);
                var root = JObject.Parse(json);
                int totalPages = root["totalPages"]?.Value<int?>() ?? 1;
                int total = root["total"]?.Value<int?>() ?? 0;
                var products = new List<ProductItem>();
                if (root["success"]?.Value<bool>() == true && root["data"] is JArray arr)
                    foreach (var p in arr)
                    {
                        var pid = ApiHelper.SafeGetInt(p["id"]);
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
                            CostPrice = ApiHelper.SafeGetDecimal(p["lastPurchasePrice"], 0m)
                        });
                    }
                // If the user typed into the row while the request was running, the default list
                // is discarded in favour of the search.
                if (!string.IsNullOrEmpty((rowCtrl.TxtCode?.Text ?? "").Trim())) return;
                // The empty-list message is shown only when the page is empty and the server
                // reports zero products in total.
                rowCtrl.SetProductPage(products, page, totalPages, total, products.Count == 0 && total == 0 ? "暂无可用商品" : null);
            }
            catch { rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0, "加载失败，请重试"); }
        }

        /// <summary>
        /// A delete started from a row goes through RemoveRow, which silently keeps the last
        /// remaining line.
        /// </summary>
        public void DeleteLine(PurchaseItemLine line) { RemoveRow(line); }
        public void OnEnterFromPrice(PurchaseItemLine line)
        {
            // Enter on the price moves focus to the next row's barcode box after the current key
            // event finishes; on the last row nothing happens.
            var idx = _items.IndexOf(line);
            if (idx < 0) return;
            var nextIdx = idx + 1;
            if (nextIdx < SpRows.Children.Count)
                if (SpRows.Children[nextIdx] is PurchaseRowControl nextRowCtrl)
                    Dispatcher.BeginInvoke(new Action(() => nextRowCtrl.FocusBarcode()));
        }
        public void OnEnterFromAmount(PurchaseItemLine line)
        {
            // Same behaviour as for the price: Enter on the amount jumps to the next row's barcode
            // box.
            var idx = _items.IndexOf(line);
            if (idx < 0) return;
            var nextIdx = idx + 1;
            if (nextIdx < SpRows.Children.Count)
                if (SpRows.Children[nextIdx] is PurchaseRowControl nextRowCtrl)
                    Dispatcher.BeginInvoke(new Action(() => nextRowCtrl.FocusBarcode()));
        }

        // ========== 聚焦请求 ==========
        public void FocusQuantityOf(PurchaseItemLine line)
        {
            // Focus requests map the line to its row by index and queue the focus call on the
            // dispatcher so it runs after the current event.
            var idx = _items.IndexOf(line);
            if (idx < 0 || idx >= SpRows.Children.Count) return;
            if (SpRows.Children[idx] is PurchaseRowControl rowCtrl)
                Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusQuantity()));
        }
        public void FocusPriceOf(PurchaseItemLine line)
        {
            // Same index lookup and deferred focus, targeting the price box.
            var idx = _items.IndexOf(line);
            if (idx < 0 || idx >= SpRows.Children.Count) return;
            if (SpRows.Children[idx] is PurchaseRowControl rowCtrl)
                Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusPrice()));
        }
        public void FocusAmountOf(PurchaseItemLine line)
        {
            // Same index lookup and deferred focus, targeting the amount box.
            var idx = _items.IndexOf(line);
            if (idx < 0 || idx >= SpRows.Children.Count) return;
            if (SpRows.Children[idx] is PurchaseRowControl rowCtrl)
                Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusAmount()));
        }

        // ========== 引用采购订单 ==========

        private bool _pickingBuyOrder;

        private async void BtnPickBuyOrder_Click(object sender, RoutedEventArgs e)
        {
            // A flag blocks re-entry while the requests are in flight, in addition to disabling
            // the button.
            if (_pickingBuyOrder) return;
            _pickingBuyOrder = true;
            var btnText = BtnPickBuyOrder.Content as string;
            // The window cursor is saved so it can be restored in the finally block.
            var oldCursor = Window.GetWindow(this)?.Cursor;
            try
            {
                BtnPickBuyOrder.IsEnabled = false;
                BtnPickBuyOrder.Content = "加载中…";
                if (Window.GetWindow(this) != null) Window.GetWindow(this).Cursor = Cursors.Wait;

                // With a supplier chosen, only that supplier's orders are requested; open=1 is
                // always sent.
                var qs = _selectedSupplier != null ? "&supplierId=" + _selectedSupplier.Id : "";
                // Uses a 30-second timeout, longer than the 10 seconds used for the other lists.
                var json = await ApiHelper.GetAsync("/api/buy/orders?open=1" + qs, 30000);
                var root = JObject.Parse(json);
                // A missing data array is treated as no orders.
                var orders = root["data"] as JArray ?? new JArray();
                if (orders.Count == 0)
                {
                    MessageBox.Show(_selectedSupplier == null
                        ? "没有可引用的采购订单（需先在「采购订单」中审核通过，且存在未收数量）"
                        : "供应商「" + _selectedSupplier.Name + "」没有未收完的采购订单。\n如需查看所有供应商，请先清空供应商框再引用。");
                    return;
                }

                var picked = ShowBuyOrderPicker(orders);
                if (picked == null) return;

                // The full order, including its items, is fetched separately by id.
                var detailJson = await ApiHelper.GetAsync("/api/buy/orders?id=" + picked.Value<int>("id"), 30000);
                var detail = JObject.Parse(detailJson)["data"] as JObject;
                if (detail == null) return;
                var supplierId = detail.Value<int>("supplierId");
                var supplierName = detail.Value<string>("supplierName") ?? "";

                // 切到订单对应的供应商
                if (supplierId > 0)
                {
                    // Switches to the order's supplier. If that supplier is not in the cached
                    // list, a minimal entry built from the order is added so it can be selected.
                    if (_selectedSupplier == null || _selectedSupplier.Id != supplierId)
                    {
                        var spl = _allSuppliers.FirstOrDefault(x => x.Id == supplierId);
                        if (spl == null)
                        {
                            spl = new SupplierItem { Id = supplierId, Name = supplierName };
                            _allSuppliers.Add(spl);
                        }
                        _selectedSupplier = spl;
                        TxtSupplier.Text = spl.Name;
                        UpdateSupplierDependentState();
                    }
                }

                // 门店跟采购订单走
                var orderStoreId = detail.Value<int?>("storeId") ?? 0;
                if (orderStoreId > 0)
                {
                    var storeItem = _stores.FirstOrDefault(x => x.Id == orderStoreId);
                    if (storeItem == null)
                    {
                        // 门店列表可能未刷新，重新拉一次门店列表再匹配
                        await LoadStoresAsync();
                        storeItem = _stores.FirstOrDefault(x => x.Id == orderStoreId);
                    }
                    // An order whose store is still not in the permitted list after the reload is
                    // refused, and nothing after this point runs.
                    if (storeItem == null)
                    {
                        MessageBox.Show("该采购订单属于门店「" + detail.Value<string>("storeName") + "」，当前账号没有该门店的开单权限，无法引用。");
                        return;
                    }
                    // Setting the store increments _storeRevision. For a new document, the reload
                    // above may already have reset the selection before this line.
                    CmbStore.SelectedItem = storeItem;
                }

                // Save will send this id as buyOrderId; the label shows the order's document
                // number.
                _buyOrderId = detail.Value<int>("id");
                TxtBuyOrder.Text = "已引用 " + detail.Value<string>("documentNo");

                // All current lines are replaced, including any typed by hand.
                SpRows.Children.Clear();
                _items.Clear();
                foreach (var it in (detail["items"] as JArray) ?? new JArray())
                {
                    // Only items with a remaining quantity above zero are brought in, each with
                    // that remaining quantity and the order price. For example, items with
                    // remainQty 5, 0 and 2.5 produce two lines, of 5 and 2.5.
                    var remain = it.Value<double?>("remainQty") ?? 0;
                    if (remain <= 0) continue;
                    AddNewRow(new PurchaseItemLine
                    {
                        ProductId = it.Value<int>("productId"),
                        ProductName = it.Value<string>("productName") ?? "",
                        Barcode = it.Value<string>("barcode") ?? "",
                        Unit = it.Value<string>("unit") ?? "",
                        Quantity = remain,
                        Price = it.Value<double?>("price") ?? 0,
                        SearchKey = it.Value<string>("barcode") ?? ""
                    });
                }
                // If every item was fully received, one blank row is added so the table is not
                // left empty.
                if (_items.Count == 0) AddNewRow();
                UpdateTotal();
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取采购订单失败：" + ex.Message);
            }
            finally
            {
                // The finally block restores the flag, the button text and enabled state, and the
                // cursor on every path, including the early returns.
                _pickingBuyOrder = false;
                BtnPickBuyOrder.IsEnabled = true;
                BtnPickBuyOrder.Content = btnText;
                var w2 = Window.GetWindow(this);
                if (w2 != null) w2.Cursor = oldCursor ?? Cursors.Arrow;
            }
        }

        private JObject? ShowBuyOrderPicker(JArray orders)
        {
            // Builds a modal chooser in code. Each order's JSON is wrapped in a row object whose
            // string properties back the grid columns, and the original JObject is kept so it can
            // be returned.
            var rows = new List<BuyOrderPickRow>();
            foreach (JObject o in orders)
            {
                // The order date is the first 10 characters of createdAt when it is longer,
                // otherwise the whole value.
                var created = o.Value<string>("createdAt") ?? "";
                rows.Add(new BuyOrderPickRow
                {
                    Order = o,
                    SupplierName = o.Value<string>("supplierName") ?? "",
                    StoreName = o.Value<string>("storeName") ?? "",
                    DocumentNo = o.Value<string>("documentNo") ?? "",
                    OrderDate = created.Length > 10 ? created.Substring(0, 10) : created,
                    TermDate = o.Value<string>("termDate") ?? "",
                    Remark = o.Value<string>("remark") ?? ""
                });
            }
            var list = new ListView { Margin = new Thickness(10, 6, 10, 6) };
            var gv = new GridView();
            gv.Columns.Add(new GridViewColumn { Header = "门店", Width = 110, DisplayMemberBinding = new System.Windows.Data.Binding("StoreName") });
            gv.Columns.Add(new GridViewColumn { Header = "供应商", Width = 150, DisplayMemberBinding = new System.Windows.Data.Binding("SupplierName") });
            gv.Columns.Add(new GridViewColumn { Header = "单号", Width = 140, DisplayMemberBinding = new System.Windows.Data.Binding("DocumentNo") });
            gv.Columns.Add(new GridViewColumn { Header = "下单日期", Width = 90, DisplayMemberBinding = new System.Windows.Data.Binding("OrderDate") });
            gv.Columns.Add(new GridViewColumn { Header = "到期日", Width = 90, DisplayMemberBinding = new System.Windows.Data.Binding("TermDate") });
            gv.Columns.Add(new GridViewColumn { Header = "备注", Width = 150, DisplayMemberBinding = new System.Windows.Data.Binding("Remark") });
            list.View = gv;
            list.ItemsSource = rows;
            // The first order is preselected so Enter or OK works at once.
            if (rows.Count > 0) list.SelectedIndex = 0;
            var hint = new TextBlock
            {
                Margin = new Thickness(10, 10, 10, 0),
                Text = "选择要引用的采购订单（已审核、未收完），明细将按未收数量带出；" +
                       (_selectedSupplier != null ? "当前仅显示供应商「" + _selectedSupplier.Name + "」，清空供应商框可查看全部。" : "当前显示所有供应商的订单。")
            };
            DockPanel.SetDock(hint, Dock.Top);
            var ok = new Button { Content = "确定", Width = 84, Margin = new Thickness(0, 0, 8, 8) };
            // IsCancel lets Escape and the cancel button close the window with a result that is
            // not true.
            var cancel = new Button { Content = "取消", Width = 84, Margin = new Thickness(0, 0, 10, 8), IsCancel = true };
            var okP = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            okP.Children.Add(ok); okP.Children.Add(cancel);
            DockPanel.SetDock(okP, Dock.Bottom);
            var dock = new DockPanel();
            dock.Children.Add(hint);
            dock.Children.Add(okP);
            // The list is added last so the DockPanel gives it the space left between the hint and
            // the buttons.
            dock.Children.Add(list);
            var win = new Window
            {
                Title = "引用采购订单",
                Width = 840,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false,
                Content = dock
            };
            JObject? picked = null;
            ok.Click += (s, ev) =>
            {
                var sel = list.SelectedItem as BuyOrderPickRow;
                // OK without a selection shows a warning and keeps the window open.
                if (sel == null) { MessageBox.Show(win, "请先选择一张采购订单"); return; }
                picked = sel.Order;
                win.DialogResult = true;
            };
            list.MouseDoubleClick += (s, ev) =>
            {
                // Double clicks that do not land on an item container, such as on a column header
                // or empty space, are ignored.
                if (ItemsControl.ContainerFromElement(list, ev.OriginalSource as DependencyObject) == null) return;
                var sel = list.SelectedItem as BuyOrderPickRow;
                if (sel == null) return;
                picked = sel.Order;
                win.DialogResult = true;
            };
            win.PreviewKeyDown += (s, ev) =>
            {
                // Enter confirms the selection unless focus is on a button, where the button's own
                // handling applies.
                if (ev.Key == Key.Return && !(ev.OriginalSource is Button))
                {
                    var sel = list.SelectedItem as BuyOrderPickRow;
                    if (sel != null) { picked = sel.Order; win.DialogResult = true; }
                    // Enter is consumed even without a selection, so it never closes the window
                    // without a choice.
                    ev.Handled = true;
                }
            };
            // Only a true dialog result returns the captured order; cancelling or closing the
            // window returns null.
            return win.ShowDialog() == true ? picked : null;
        }

        /// <summary>
        /// Display row for the picker; Order holds the source JSON that is returned on confirm.
        /// </summary>
        private class BuyOrderPickRow
        {
            public JObject Order { get; set; } = null!;
            public string SupplierName { get; set; } = "";
            public string StoreName { get; set; } = "";
            public string DocumentNo { get; set; } = "";
            public string OrderDate { get; set; } = "";
            public string TermDate { get; set; } = "";
            public string Remark { get; set; } = "";
        }

        // ========== 保存 ==========

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Clearing focus first lets the focused input commit its value, and SyncToLine then
            // copies each row's inputs into its line before validation.
            Keyboard.ClearFocus();

            foreach (var child in SpRows.Children)
                if (child is PurchaseRowControl rc) rc.SyncToLine();

            // Checks run in this order: supplier, at least one product line, dates for
            // expiry-managed products, then a real store. The first failure shows a message and
            // stops the save.
            if (_selectedSupplier == null)
            {
                MessageBox.Show("请选择供应商");
                return;
            }

            var validItems = _items.Where(i => i.ProductId > 0).ToList();
            if (validItems.Count == 0)
            {
                MessageBox.Show("请添加商品明细");
                return;
            }

            // A product with ExpiryManage equal to 1 needs a production date or an expiry date;
            // either one is enough.
            var noExpiryInputItem = validItems.FirstOrDefault(i => i.ExpiryManage == 1 && string.IsNullOrWhiteSpace(i.ProductionDate) && string.IsNullOrWhiteSpace(i.ExpiryDate));
            if (noExpiryInputItem != null)
            {
                MessageBox.Show("商品「" + noExpiryInputItem.ProductName + "」已开启有效期管理，请录入生产日期或有效期");
                return;
            }

            var selectedStore = CmbStore.SelectedItem as StoreListItem;
            // Rejects both an empty selection and the Id-0 placeholder.
            if (selectedStore == null || selectedStore.Id <= 0)
            {
                MessageBox.Show("请选择开单门店");
                return;
            }

            try
            {
                var spl = _selectedSupplier;
                var itemsArr = new JArray();
                // Blank rows are excluded. Each filled line is sent with empty strings in place of
                // null text fields, and with an empty remark.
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
                        ["isPackage"] = item.IsPackage,
                        ["productionDate"] = item.ProductionDate ?? "",
                        ["expiryDate"] = item.ExpiryDate ?? ""
                    });

                string resp;
                if (_id > 0)
                {
                    // An existing document is updated with PUT and keeps its number; operator
                    // fields are sent only when creating a document.
                    var body = JsonConvert.SerializeObject(new { id = _id, supplierId = spl!.Id, supplierName = spl.Name, buyOrderId = _buyOrderId, remark = TxtRemark.Text, storeId = selectedStore.Id, storeName = selectedStore.Name ?? "", items = itemsArr });
                    resp = await ApiHelper.PutAsync("/api/purchase/orders", body);
                }
                else
                {
                    // A new document's number is PO followed by the local time down to the second.
                    var docNo = "PO" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    var body = JsonConvert.SerializeObject(new { documentNo = docNo, supplierId = spl!.Id, supplierName = spl.Name, buyOrderId = _buyOrderId, remark = TxtRemark.Text, operatorId = CurrentSession.UserId, operatorName = CurrentSession.DisplayName, storeId = selectedStore.Id, storeName = selectedStore.Name ?? "", items = itemsArr });
                    resp = await ApiHelper.PostAsync("/api/purchase/orders", body);
                }

                var result = JObject.Parse(resp);
                // On success the editor closes through OnEditDone(true); otherwise the server's
                // error text is shown, or its message text when there is no error.
                if (result["success"]?.Value<bool>() == true)
                    OnEditDone?.Invoke(true);
                else
                    MessageBox.Show("保存失败: " + (result["error"]?.ToString() ?? result["message"]?.ToString() ?? "未知错误"));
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
        /// Row columns follow the print configuration, while the expiry columns are always shown.
        /// </summary>
        private void ApplyRowColumns(PurchaseRowControl row)
        {
            row.SetDisplayColumns(_printCfg.ShowBarcode, _printCfg.ShowCategory, _printCfg.ShowUnit, _printCfg.ShowPrice, _printCfg.ShowAmount);
            row.SetExpiryColumnsVisible(true, true);
        }

        private void ApplyColumnVisibility()
        {
            // Header columns take fixed widths when enabled (barcode 110, category 80, unit 70,
            // price 72, amount 84) and collapse to zero otherwise; the rows are then updated to
            // match.
            HeaderColBarcode.Width = _printCfg.ShowBarcode ? new GridLength(110) : new GridLength(0);
            HeaderTxtBarcode.Visibility = _printCfg.ShowBarcode ? Visibility.Visible : Visibility.Collapsed;
            HeaderColCategory.Width = _printCfg.ShowCategory ? new GridLength(80) : new GridLength(0);
            HeaderTxtCategory.Visibility = _printCfg.ShowCategory ? Visibility.Visible : Visibility.Collapsed;
            HeaderColUnit.Width = _printCfg.ShowUnit ? new GridLength(70) : new GridLength(0);
            HeaderTxtUnit.Visibility = _printCfg.ShowUnit ? Visibility.Visible : Visibility.Collapsed;
            HeaderColPrice.Width = _printCfg.ShowPrice ? new GridLength(72) : new GridLength(0);
            HeaderTxtPrice.Visibility = _printCfg.ShowPrice ? Visibility.Visible : Visibility.Collapsed;
            HeaderColAmount.Width = _printCfg.ShowAmount ? new GridLength(84) : new GridLength(0);
            HeaderTxtAmount.Visibility = _printCfg.ShowAmount ? Visibility.Visible : Visibility.Collapsed;
            foreach (var child in SpRows.Children)
                if (child is PurchaseRowControl rc) ApplyRowColumns(rc);
        }

        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DocPrintSettingsDialog(_printCfg, "采购入库单")
            {
                Owner = Window.GetWindow(this)
            };
            // Columns are re-read from _printCfg only when the dialog is confirmed.
            if (dlg.ShowDialog() == true) ApplyColumnVisibility();
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // The check uses only _id, so a saved document that has been edited prints its current
            // on-screen values, not what was last saved.
            if (_id <= 0)
            {
                ModernMessageBox.Show("单据尚未保存。请先保存，再打印（打印内容需要单据号）。",
                    "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }
            try
            {
                // Pending edits are committed and synced into the lines, as on save, so the
                // preview matches the screen.
                Keyboard.ClearFocus();
                foreach (var child in SpRows.Children)
                    if (child is PurchaseRowControl rc) rc.SyncToLine();
                var model = BuildPrintModel();
                if (model.Items.Count == 0)
                {
                    ModernMessageBox.Show("没有可打印的商品明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                new PrintPreviewWindow(model, _printCfg) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "打印失败", ex);
            }
        }

        /// <summary>
        /// Builds the print model from the current screen state. Blank lines are skipped and the
        /// rest are numbered consecutively; for example, lines with product ids 5, 0 and 8 print as
        /// 1 and 2.
        /// </summary>
        public DocPrintModel BuildPrintModel()
        {
            // The party name falls back to the supplier box text when no supplier object is
            // selected, and the store name falls back to the session's store when the combo text
            // is null.
            var m = new DocPrintModel
            {
                Title = "采购入库单",
                DocumentNo = TxtDocNo.Text ?? "",
                Date = TxtDate.Text ?? "",
                PartyLabel = "供应商",
                PartyName = _selectedSupplier != null ? _selectedSupplier.Name : (TxtSupplier.Text ?? ""),
                StoreLabel = "门店",
                StoreName = CmbStore.Text ?? CurrentSession.StoreName ?? "",
                OperatorName = CurrentSession.DisplayName ?? "",
                Remark = TxtRemark.Text ?? "",
                SignLine = "制单人：________          审核人：________          收货人：________"
            };
            int no = 0;
            foreach (var line in _items.Where(i => i.ProductId > 0))
            {
                no++;
                m.Items.Add(new DocPrintItem
                {
                    LineNo = no,
                    Code = line.ProductCode ?? "",
                    Name = line.ProductName ?? "",
                    Spec = line.Spec ?? "",
                    Barcode = line.Barcode ?? "",
                    Category = line.CategoryName ?? "",
                    Unit = line.Unit ?? "",
                    Quantity = line.Quantity,
                    Price = line.Price
                });
            }
            return m;
        }

        public void ApplyTheme(bool isDark)
        {
        }

        private void UpdateControlsTheme(bool isDark)
        {
            var cardBg = ThemeManager.Brush("CardBg");
            var appBg = ThemeManager.Brush("AppBg");
            var infoBg = ThemeManager.Brush("InfoBg");

            TxtSupplier.Background = cardBg;
            TxtSupplier.Foreground = appBg;
            TxtSupplier.BorderBrush = infoBg;
            TxtRemark.Background = cardBg;
            TxtRemark.Foreground = appBg;
            TxtRemark.BorderBrush = infoBg;
            ThemeManager.Brush("AppBg");
            var appBg2 = ThemeManager.Brush("AppBg");
            CmbStore.Foreground = appBg2;
        }
    }
}
