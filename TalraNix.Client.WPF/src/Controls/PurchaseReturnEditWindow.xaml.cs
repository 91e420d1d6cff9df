/*
 * Edits or views one purchase return document in a standalone window. Suppliers and, for a
 * positive id, the saved return are fetched from the API. Its lines live in _items, and the
 * matching PurchaseRowControl children of SpRows sit at the same index, so every lookup here
 * converts between the two by position and both lists must be changed together. Row controls call
 * back into the public members for product searches, totals, deletion, insertion, moving and focus
 * moves. On save the filled lines go to the server by PUT for an existing id or POST for a new
 * one. LoadSuppliers and LoadData are both started without awaiting, so either may finish first;
 * _pendingSupplierId lets the supplier be matched whichever order they complete in.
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
    /// 采购退货编辑窗口 - 独立窗口，纵向排版
    /// </summary>
    public partial class PurchaseReturnEditWindow : Window, IPurchaseEditParent, IRowEditHost
    {
        /// <summary>
        /// Zero or less means a new document; a positive value triggers LoadData in the constructor
        /// and makes save send a PUT that carries this id.
        /// </summary>
        private int _id;
        /// <summary>
        /// When set, save is hidden, pickers are disabled, each added row is made read-only,
        /// InsertRowAfter and MoveRow return at once, and no trailing blank row is appended after
        /// loading.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// Kept index-aligned with SpRows.Children. Usually ends with a blank line whose ProductId
        /// is 0; such lines are skipped by totals and by save.
        /// </summary>
        private List<PurchaseItemLine> _items = new List<PurchaseItemLine>();
        /// <summary>
        /// In-memory supplier cache filled once by LoadSuppliers; the popup filters this list
        /// rather than querying the server per keystroke.
        /// </summary>
        private List<SupplierItem> _allSuppliers = new List<SupplierItem>();
        /// <summary>
        /// Null until a supplier is chosen or matched; while null, save refuses and row barcode
        /// entry is disabled.
        /// </summary>
        private SupplierItem _selectedSupplier;
        /// <summary>
        /// Set either from a referenced purchase order or from a loaded return; sent to the server
        /// only in the create (POST) body.
        /// </summary>
        private int _sourceOrderId;
        private string _sourceOrderNo = "";
        /// <summary>
        /// Supplier id from the loaded document, kept so that LoadSuppliers can still apply it if
        /// LoadData finished before the supplier cache was filled.
        /// </summary>
        private int _pendingSupplierId;

        /// <summary>
        /// DragMove throws unless the left button is down, hence the state check before calling it.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public PurchaseReturnEditWindow(int id, bool readOnly = false)
        {
            InitializeComponent();
            // Caps height at the primary screen height minus 60 units, e.g. 1080 becomes 1020, so
            // the tall vertical layout stays on screen.
            MaxHeight = SystemParameters.PrimaryScreenHeight - 60d;
            _id = id;
            _readOnly = readOnly;

            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);

            // Read-only mode is set up before any rows exist, so AddNewRow can apply SetReadOnly
            // to each row as it is created.
            if (_readOnly)
            {
                Title = "查看采购退货单";
                BtnSupplierPicker.IsEnabled = false;
                BtnSelectSource.IsEnabled = false;
                TxtRemark.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
            }

            // Default date for a new document; LoadData later replaces it with the first ten
            // characters of the stored createdAt.
            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");

            // Async void and not awaited: the constructor continues while the supplier list is
            // still loading.
            LoadSuppliers();

            // A blank starting row is created first; LoadData clears it away if the server returns
            // an items array.
            AddNewRow();

            // Also not awaited, so the document and the supplier list can arrive in either order.
            if (id > 0)
                LoadData();

            // Escape closes the supplier popup first if it is open and stops there; only a second
            // Escape cancels the whole window.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    if (SupplierPopup.IsOpen)
                    {
                        SupplierPopup.IsOpen = false;
                        e.Handled = true;
                        return;
                    }
                    DialogResult = false;
                    Close();
                }
            };
        }

        /// <summary>
        /// Fetches all suppliers into the cache. Any failure is swallowed, leaving the picker empty
        /// rather than showing an error.
        /// </summary>
        private async void LoadSuppliers()
        {
            try
            {
                var result = await ApiHelper.GetAsync("/api/suppliers");
                var json = JObject.Parse(result);
                _allSuppliers.Clear();
                if (json["success"]?.Value<bool>() == true)
                {
                    var suppliers = json["data"] as JArray;
                    if (suppliers != null)
                    {
                        foreach (var sup in suppliers)
                        {
                            _allSuppliers.Add(new SupplierItem
                            {
                                Id = ApiHelper.SafeGetInt(sup["id"], 0),
                                Name = sup["name"]?.ToString() ?? ""
                            });
                        }
                    }
                }
                // Covers LoadData having run first: its supplier id could not be matched then, so
                // it is matched now, but only if nothing has been selected in the meantime.
                var pending = _allSuppliers.FirstOrDefault(s => s.Id == _pendingSupplierId);
                if (_selectedSupplier == null && _pendingSupplierId > 0 && pending != null)
                {
                    _selectedSupplier = pending;
                    TxtSupplier.Text = pending.Name;
                }
                // Re-enables or disables barcode input on every row to match whether a supplier is
                // now selected.
                UpdateSupplierDependentState();
            }
            catch { }
        }

        #region 供应商筛选

        /// <summary>
        /// Acts as a toggle: a second click closes the open popup instead of reopening it.
        /// </summary>
        private void BtnSupplierPicker_Click(object sender, RoutedEventArgs e)
        {
            if (SupplierPopup.IsOpen)
            {
                SupplierPopup.IsOpen = false;
                return;
            }
            OpenSupplierPopup();
        }

        /// <summary>
        /// Resets the search so the popup always opens showing the first ten suppliers. Focus is
        /// deferred through the dispatcher so it runs after the popup has actually opened.
        /// </summary>
        private void OpenSupplierPopup()
        {
            TxtSupplierSearch.Text = "";
            RefreshSupplierList("");
            SupplierPopup.IsOpen = true;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                TxtSupplierSearch.Focus();
            }));
        }

        private void TxtSupplierSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string keyword = TxtSupplierSearch.Text?.Trim() ?? "";
            RefreshSupplierList(keyword);
        }

        /// <summary>
        /// Down moves into the list at its first item; the item container is focused later because
        /// it may not be generated yet. Enter takes the current selection, which
        /// RefreshSupplierList preselects, so typing a keyword then pressing Enter picks the top
        /// match.
        /// </summary>
        private void TxtSupplierSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (LstSupplier.Items.Count > 0)
                {
                    LstSupplier.SelectedIndex = 0;
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (LstSupplier.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
                            item.Focus();
                    }));
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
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

        /// <summary>
        /// A mouse release over the list commits whatever item is selected at that moment.
        /// </summary>
        private void LstSupplier_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentSupplier();
        }

        /// <summary>
        /// Does nothing when no item is selected, so the popup stays open.
        /// </summary>
        private void SelectCurrentSupplier()
        {
            if (LstSupplier.SelectedItem is SupplierItem supplier)
            {
                _selectedSupplier = supplier;
                TxtSupplier.Text = supplier.Name;
                SupplierPopup.IsOpen = false;
                UpdateSupplierDependentState();
            }
        }

        /// <summary>
        /// Case-insensitive substring match capped at ten results, with the first result
        /// preselected. Keyword "ab" against "Abc", "xab" and "q" shows "Abc" and "xab" and selects
        /// "Abc"; an empty keyword shows the first ten suppliers.
        /// </summary>
        private void RefreshSupplierList(string keyword)
        {
            var query = _allSuppliers.AsEnumerable();
            if (!string.IsNullOrEmpty(keyword))
                query = query.Where(s => s.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            var filtered = query.Take(10).ToList();
            LstSupplier.ItemsSource = filtered;
            if (filtered.Count > 0)
                LstSupplier.SelectedIndex = 0;
        }

        public bool IsSupplierSelected() => _selectedSupplier != null;

        /// <summary>
        /// Shows a prompt and moves focus to the supplier picker button.
        /// </summary>
        public void FocusSupplier()
        {
            MessageBox.Show("请先选择供应商", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            BtnSupplierPicker.Focus();
        }

        /// <summary>
        /// Only PurchaseRowControl children are touched; any other child element is ignored.
        /// </summary>
        private void UpdateSupplierDependentState()
        {
            bool enabled = IsSupplierSelected();
            foreach (UIElement child in SpRows.Children)
            {
                if (child is PurchaseRowControl rowCtrl)
                    rowCtrl.SetBarcodeEnabled(enabled);
            }
        }

        #endregion

        #region 引用采购单

        /// <summary>
        /// Offers approved purchase orders as a source. A failed response, a missing data array or
        /// an empty list all give the same "nothing to reference" message. Only a confirmed dialog
        /// with a positive order id loads anything.
        /// </summary>
        private async void BtnSelectSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = await ApiHelper.GetAsync("/api/purchase/orders?status=approved");
                var json = JObject.Parse(result);
                if (json["success"]?.Value<bool>() != true || !(json["data"] is JArray orders) || orders.Count == 0)
                {
                    MessageBox.Show("没有已审核的采购入库单可引用", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dialog = new SourceOrderSelectWindow(orders);
                dialog.Owner = this;
                if (dialog.ShowDialog() == true && dialog.SelectedOrderId > 0)
                {
                    await LoadSourceOrderData(dialog.SelectedOrderId);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载采购单失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies a purchase order into this return. The source reference and supplier come from
        /// "data"; the supplier changes only if its id exists in the cached list, otherwise the
        /// current choice stays. The items array, if present, replaces every current row, using
        /// each line's full ordered quantity and its costPrice.
        /// </summary>
        private async Task LoadSourceOrderData(int sourceId)
        {
            try
            {
                var result = await ApiHelper.GetAsync($"/api/purchase/orders?id={sourceId}");
                var json = JObject.Parse(result);
                if (json["success"]?.Value<bool>() == true)
                {
                    if (json["data"] is JObject order)
                    {
                        _sourceOrderId = sourceId;
                        _sourceOrderNo = order["documentNo"]?.ToString() ?? "";
                        SourceInfoBar.Visibility = Visibility.Visible;
                        TxtSourceInfo.Text = $"引用采购单: {_sourceOrderNo}";

                        int sid = ApiHelper.SafeGetInt(order["supplierId"], 0);
                        var sup = _allSuppliers.FirstOrDefault(s => s.Id == sid);
                        if (sup != null)
                        {
                            _selectedSupplier = sup;
                            TxtSupplier.Text = sup.Name;
                            UpdateSupplierDependentState();
                        }
                    }

                    if (json["items"] is JArray items)
                    {
                        // Both collections are cleared together to keep them index-aligned before
                        // rows are rebuilt.
                        SpRows.Children.Clear();
                        _items.Clear();
                        foreach (var it in items)
                        {
                            var line = new PurchaseItemLine
                            {
                                ProductId = ApiHelper.SafeGetInt(it["productId"], 0),
                                ProductCode = it["productCode"]?.ToString() ?? "",
                                ProductName = it["productName"]?.ToString() ?? "",
                                Barcode = it["barcode"]?.ToString() ?? "",
                                CategoryName = it["category"]?.ToString() ?? "",
                                Unit = it["unit"]?.ToString() ?? "",
                                Quantity = ApiHelper.SafeGetDouble(it["quantity"], 0),
                                Price = it["costPrice"]?.Value<double>() ?? 0
                            };
                            AddNewRow(line);
                        }
                        UpdateTotal();
                        // Appends the blank row used for further entry after the copied lines.
                        if (!_readOnly)
                            AddNewRow();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载采购单数据失败: " + ex.Message);
            }
        }

        #endregion

        #region 动态行管理

        /// <summary>
        /// Adds a line and its row control at the end of both collections. DocKey "purchase_return"
        /// is the same key passed to SearchSettings.QuerySuffix for product searches.
        /// </summary>
        private PurchaseRowControl AddNewRow(PurchaseItemLine line = null)
        {
            if (line == null)
                line = new PurchaseItemLine();

            _items.Add(line);

            var rowCtrl = new PurchaseRowControl { DocKey = "purchase_return" };
            rowCtrl.Bind(line, this);
            rowCtrl.SetBarcodeEnabled(IsSupplierSelected());
            if (_readOnly) rowCtrl.SetReadOnly();

            SpRows.Children.Add(rowCtrl);
            RefreshLineNos();
            return rowCtrl;
        }

        /// <summary>
        /// Removes a line together with the row at the same index. It refuses to remove the only
        /// remaining line, so at least one row always exists.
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

            // Focus is deferred to the row now at the removed position, or the last row when the
            // removed one was last; with three rows, removing index 2 focuses index 1.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                int focusIdx = Math.Min(idx, _items.Count - 1);
                if (focusIdx >= 0 && focusIdx < SpRows.Children.Count)
                {
                    (SpRows.Children[focusIdx] as PurchaseRowControl)?.FocusBarcode();
                }
            }));
        }

        /// <summary>
        /// Numbers lines from 1 in list order; needed after every add, insert, move or removal.
        /// </summary>
        private void RefreshLineNos()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].LineNo = i + 1;
            }
        }

        #endregion

        #region IPurchaseEditParent 实现

        /// <summary>
        /// Row-initiated delete; unlike RemoveRow, it explains with a message why the last row
        /// cannot be deleted.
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
        /// Inserts a blank line directly below the given row in both collections. SetReadOnly is
        /// not needed here because read-only mode returns early. Focus goes to the new row's code
        /// field at once.
        /// </summary>
        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            if (idx < 0 || idx >= _items.Count) return;

            var newItem = new PurchaseItemLine();
            _items.Insert(idx + 1, newItem);

            var newRowCtrl = new PurchaseRowControl { DocKey = "purchase_return" };
            newRowCtrl.Bind(newItem, this);
            newRowCtrl.SetBarcodeEnabled(IsSupplierSelected());

            SpRows.Children.Insert(idx + 1, newRowCtrl);
            RefreshLineNos();
            // Besides renumbering the lines, the displayed row numbers are rewritten, since rows
            // after the insertion point have all shifted down by one.
            RefreshRowNoTexts();
            UpdateTotal();
            newRowCtrl.FocusCode();
        }

        /// <summary>
        /// Moves a row by offset positions, e.g. index 2 with offset -1 ends at index 1; moves past
        /// either end are ignored. The same element is removed and reinserted, keeping both
        /// collections aligned. Totals are unchanged, so UpdateTotal is not called.
        /// </summary>
        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            int newIdx = idx + offset;
            if (idx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count || idx >= _items.Count) return;

            var item = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(newIdx, item);
            SpRows.Children.RemoveAt(idx);
            SpRows.Children.Insert(newIdx, row);
            RefreshLineNos();
            RefreshRowNoTexts();
        }

        /// <summary>
        /// Writes each row's 1-based position into the TxtLineNo text block found in that row's
        /// name scope; rows without that element are left unchanged.
        /// </summary>
        private void RefreshRowNoTexts()
        {
            for (int i = 0; i < SpRows.Children.Count; i++)
            {
                if (SpRows.Children[i] is PurchaseRowControl rowCtrl)
                {
                    var txt = rowCtrl.FindName("TxtLineNo") as TextBlock;
                    if (txt != null) txt.Text = (i + 1).ToString();
                }
            }
        }

        public void UpdateTotal()
        {
            var active = _items.Where(i => i.ProductId > 0).ToList();
            double totalQty = active.Sum(i => i.Quantity);
            double totalAmt = active.Sum(i => i.Quantity * i.Price);
            TxtTotalQty.Text = totalQty.ToString("0.####");
            TxtTotalAmt.Text = totalAmt.ToString("F2");
        }

        #endregion

        #region 数据加载 & 保存

        /// <summary>
        /// Loads an existing return into the form. Header fields come from "data"; the source bar
        /// appears only when a source number is stored. The items array, if present, replaces all
        /// rows the same way as copying from a source order.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                var result = await ApiHelper.GetAsync($"/api/purchase/return/orders?id={_id}");
                var json = JObject.Parse(result);
                if (json["success"]?.Value<bool>() == true)
                {
                    if (json["data"] is JObject order)
                    {
                        TxtDocNo.Text = order["documentNo"]?.ToString() ?? "";
                        TxtRemark.Text = order["remark"]?.ToString() ?? "";
                        var createdAt = order["createdAt"]?.ToString();
                        if (!string.IsNullOrEmpty(createdAt) && createdAt.Length >= 10)
                            TxtDate.Text = createdAt.Substring(0, 10);

                        _sourceOrderId = ApiHelper.SafeGetInt(order["sourceOrderId"], 0);
                        _sourceOrderNo = order["sourceOrderNo"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(_sourceOrderNo))
                        {
                            SourceInfoBar.Visibility = Visibility.Visible;
                            TxtSourceInfo.Text = "引用采购单: " + _sourceOrderNo;
                        }

                        int sid = ApiHelper.SafeGetInt(order["supplierId"], 0);
                        // Remembered before matching, because the supplier cache may still be
                        // empty at this point.
                        _pendingSupplierId = sid;
                        var sup = _allSuppliers.FirstOrDefault(s => s.Id == sid);
                        if (sup != null)
                        {
                            _selectedSupplier = sup;
                            TxtSupplier.Text = sup.Name;
                            UpdateSupplierDependentState();
                        }
                    }

                    if (json["items"] is JArray items)
                    {
                        SpRows.Children.Clear();
                        _items.Clear();
                        foreach (var item in items)
                        {
                            var line = new PurchaseItemLine
                            {
                                ProductId = ApiHelper.SafeGetInt(item["productId"], 0),
                                ProductCode = item["productCode"]?.ToString() ?? "",
                                ProductName = item["productName"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                CategoryName = item["category"]?.ToString() ?? "",
                                Unit = item["unit"]?.ToString() ?? "",
                                Quantity = ApiHelper.SafeGetDouble(item["quantity"], 0),
                                Price = item["costPrice"]?.Value<double>() ?? 0
                            };
                            AddNewRow(line);
                        }
                        UpdateTotal();
                        if (!_readOnly) AddNewRow();
                    }
                }
            }
            catch (Exception ex)
            {
                // Load failures open the error report dialog rather than a plain message box.
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        /// <summary>
        /// Called when a row gets a product: totals are recomputed, and if that row is the last one
        /// a fresh blank row is appended so there is always an empty row to type into.
        /// </summary>
        public void OnLineFilled(PurchaseItemLine line)
        {
            UpdateTotal();
            if (line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1)
                AddNewRow();
        }

        /// <summary>
        /// Fetches one page of products matching the keyword for the given line's row. Callers
        /// count pages from 0 and the API from 1, so page 0 requests page=1. Missing totalPages or
        /// total default to 1 and 0.
        /// </summary>
        public async void SearchProductsForRow(PurchaseItemLine line, string keyword, int page)
        {
            try
            {
                var result = await ApiHelper.GetAsync((string.IsNullOrEmpty(keyword) ? "/api/products?" : $"/api/products?keyword={Uri.EscapeDataString(keyword)}&")
                    + $"page={page + 1}&" + SearchSettings.QuerySuffix("purchase_return"));
                var json = JObject.Parse(result);
                int pageCount = json["totalPages"]?.Value<int?>() ?? 1;
                int total = json["total"]?.Value<int?>() ?? 0;
                // The store price map is fetched on every search and takes precedence per product;
                // products without a positive store price fall back to their own
                // lastPurchasePrice.
                var priceMap = await GetStorePriceMap();

                // The row index is looked up only after both awaits, because rows may have been
                // moved or deleted meanwhile; if the line is gone, the result is dropped.
                int idx = _items.IndexOf(line);
                if (idx < 0 || idx >= SpRows.Children.Count) return;
                if (!(SpRows.Children[idx] is PurchaseRowControl rowCtrl)) return;

                var products = new List<ProductItem>();
                if (json["success"]?.Value<bool>() == true && json["data"] is JArray data)
                {
                    foreach (var p in data)
                    {
                        int pid = ApiHelper.SafeGetInt(p["id"], 0);
                        decimal lp = priceMap.ContainsKey(pid) ? priceMap[pid] : 0;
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
                            CostPrice = lp > 0 ? lp : ApiHelper.SafeGetDecimal(p["lastPurchasePrice"], 0)
                        });
                    }
                }
                rowCtrl.SetProductPage(products, page, pageCount, total);
            }
            catch
            {
                int idx = _items.IndexOf(line);
                if (idx >= 0 && idx < SpRows.Children.Count)
                {
                    if (SpRows.Children[idx] is PurchaseRowControl rowCtrl)
                        rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0);
                }
            }
        }

        /// <summary>
        /// Same as SearchProductsForRow without a keyword, but it targets the given control
        /// directly, so no index lookup is needed after the awaits.
        /// </summary>
        public async void LoadDefaultProducts(PurchaseRowControl rowCtrl, int page)
        {
            try
            {
                var result = await ApiHelper.GetAsync($"/api/products?page={page + 1}&" + SearchSettings.QuerySuffix("purchase_return"));
                var json = JObject.Parse(result);
                int pageCount = json["totalPages"]?.Value<int?>() ?? 1;
                int total = json["total"]?.Value<int?>() ?? 0;
                var priceMap = await GetStorePriceMap();

                var products = new List<ProductItem>();
                if (json["success"]?.Value<bool>() == true && json["data"] is JArray data)
                {
                    foreach (var p in data)
                    {
                        int pid = ApiHelper.SafeGetInt(p["id"], 0);
                        decimal lp = priceMap.ContainsKey(pid) ? priceMap[pid] : 0;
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
                            CostPrice = lp > 0 ? lp : ApiHelper.SafeGetDecimal(p["lastPurchasePrice"], 0)
                        });
                    }
                }
                rowCtrl.SetProductPage(products, page, pageCount, total);
            }
            catch
            {
                rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0);
            }
        }

        public void DeleteLine(PurchaseItemLine line) => RemoveRow(line);

        /// <summary>
        /// Enter from the price field moves to the next row's barcode; on the last row it does
        /// nothing. Because a blank row usually trails the list, this normally lands on that row.
        /// </summary>
        public void OnEnterFromPrice(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            int next = idx + 1;
            if (next < SpRows.Children.Count)
            {
                if (SpRows.Children[next] is PurchaseRowControl nextRowCtrl)
                {
                    Dispatcher.BeginInvoke((Action)(() => nextRowCtrl.FocusBarcode()));
                }
            }
        }

        public void OnEnterFromAmount(PurchaseItemLine line) => OnEnterFromPrice(line);

        /// <summary>
        /// Focus changes here and in the two methods below are deferred so they run after the
        /// current key event finishes.
        /// </summary>
        public void FocusQuantityOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                if (SpRows.Children[idx] is PurchaseRowControl rowCtrl)
                {
                    Dispatcher.BeginInvoke((Action)(() => rowCtrl.FocusQuantity()));
                }
            }
        }

        public void FocusPriceOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                if (SpRows.Children[idx] is PurchaseRowControl rowCtrl)
                {
                    Dispatcher.BeginInvoke((Action)(() => rowCtrl.FocusPrice()));
                }
            }
        }

        public void FocusAmountOf(PurchaseItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
            {
                if (SpRows.Children[idx] is PurchaseRowControl rowCtrl)
                {
                    Dispatcher.BeginInvoke((Action)(() => rowCtrl.FocusAmount()));
                }
            }
        }

        #endregion

        /// <summary>
        /// Clearing keyboard focus ends any edit in progress, and SyncToLine then copies each row's
        /// values into its line before anything is validated.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Keyboard.ClearFocus();
            foreach (UIElement child in SpRows.Children)
            {
                if (child is PurchaseRowControl rowCtrl)
                    rowCtrl.SyncToLine();
            }

            // Saving needs a supplier and at least one line with a product; blank lines are
            // dropped silently.
            if (_selectedSupplier == null)
            {
                MessageBox.Show("请选择供应商");
                return;
            }

            var items = _items.Where(i => i.ProductId > 0).ToList();
            if (items.Count == 0)
            {
                MessageBox.Show("请添加商品明细");
                return;
            }

            try
            {
                var supplier = _selectedSupplier;
                var itemsArr = new JArray();
                foreach (var item in items)
                {
                    itemsArr.Add(new JObject
                    {
                        new JProperty("productId", item.ProductId),
                        new JProperty("productName", item.ProductName),
                        new JProperty("quantity", item.Quantity),
                        new JProperty("costPrice", item.Price),
                        new JProperty("barcode", item.Barcode ?? ""),
                        new JProperty("unit", item.Unit ?? ""),
                        new JProperty("category", item.CategoryName ?? ""),
                        new JProperty("remark", ""),
                        new JProperty("conversionRate", item.ConversionRate),
                        new JProperty("isPackage", item.IsPackage)
                    });
                }

                string response;
                // An update sends only the id, supplier, remark and items; source order, user and
                // store fields are sent only on create.
                if (_id > 0)
                {
                    response = await ApiHelper.PutAsync("/api/purchase/return/orders",
                        JsonConvert.SerializeObject(new
                        {
                            id = _id,
                            supplierId = supplier.Id,
                            supplierName = supplier.Name,
                            remark = TxtRemark.Text,
                            items = itemsArr
                        }));
                }
                else
                {
                    // New document numbers are "PR" followed by the local time down to the second.
                    string docNo = "PR" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    response = await ApiHelper.PostAsync("/api/purchase/return/orders",
                        JsonConvert.SerializeObject(new
                        {
                            documentNo = docNo,
                            sourceOrderId = _sourceOrderId,
                            sourceOrderNo = _sourceOrderNo,
                            supplierId = supplier.Id,
                            supplierName = supplier.Name,
                            remark = TxtRemark.Text,
                            userId = CurrentSession.UserId,
                            userName = CurrentSession.DisplayName,
                            storeId = CurrentSession.StoreId,
                            storeName = CurrentSession.StoreName,
                            items = itemsArr
                        }));
                }

                var resultObj = JObject.Parse(response);
                // Only an explicit success flag closes the window with a true result; otherwise
                // the server's "error" text is shown, or a generic message if none was given.
                if (resultObj["success"]?.Value<bool>() == true)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageBox.Show("保存失败: " + (resultObj["error"]?.ToString() ?? "未知错误"));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Builds a map from product id to this store's last purchase price, including off-shelf
        /// products. Entries with a non-positive id or price are skipped, a repeated id keeps the
        /// later price, and any failure returns what was collected so far, possibly nothing, so
        /// callers fall back to product prices.
        /// </summary>
        private async Task<Dictionary<int, decimal>> GetStorePriceMap()
        {
            var map = new Dictionary<int, decimal>();
            try
            {
                var result = await ApiHelper.GetAsync($"/api/store-prices?storeId={CurrentSession.StoreId}&includeOffShelf=1");
                var json = JObject.Parse(result);
                if (json["success"]?.Value<bool>() == true && json["data"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        int pid = ApiHelper.SafeGetInt(item, "product_id", 0);
                        decimal lp = ApiHelper.SafeGetDecimal(item, "last_purchase_price", 0);
                        if (pid > 0 && lp > 0) map[pid] = lp;
                    }
                }
            }
            catch { }
            return map;
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
