/*
 * Provides the editor for one inventory adjustment document: a direction choice, a remark, a store
 * selector and a vertical list of item rows. Each row binds an AdjustmentItemLine and calls back
 * into this control through the parent interfaces for product search, focus moves, inserting,
 * moving and deleting rows. _items and the SpRows children are kept as parallel lists, so index i
 * in one is always the row for index i in the other; every row operation edits both in the same
 * order. An id above zero loads the stored document and saves it with PUT, otherwise saving POSTs
 * a new document. OnEditDone tells the host whether the edit ended with a successful save (true)
 * or a cancel (false).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class AdjustmentEditControl : UserControl, IAdjustmentEditParent, IRowEditHost, TalraNix.Client.WPF.Services.IStoreScopedEditor
    {
        /// <summary>
        /// Document id; values above zero mean an existing document that is loaded on construction
        /// and updated on save, anything else means a new document.
        /// </summary>
        private int _id;
        /// <summary>
        /// When set, inputs are disabled, Save is hidden, rows are made read-only and no blank
        /// trailing row is added or inserted.
        /// </summary>
        private bool _readOnly;

        /// <summary>
        /// Both properties fall back to 0 while the selector field has not been assigned.
        /// </summary>
        public int StoreId { get { return _stores != null ? _stores.StoreId : 0; } }
        public int StoreRevision { get { return _stores != null ? _stores.Revision : 0; } }
        private readonly TalraNix.Client.WPF.Services.BackendOrderStoreSelector _stores;
        /// <summary>
        /// Raised with true after the server reports success on save, and with false from Cancel.
        /// </summary>
        public event Action<bool> OnEditDone;
        /// <summary>
        /// Kept index-aligned with SpRows.Children; DeleteRow, MoveRow and the search callbacks
        /// translate between a line and its row control by position only.
        /// </summary>
        private List<AdjustmentItemLine> _items = new List<AdjustmentItemLine>();

        public AdjustmentEditControl(int id, bool readOnly = false)
        {
            InitializeComponent();
            _id = id;
            _readOnly = readOnly;
            // ApplyTheme is a no-op, so this handler currently changes nothing.
            Loaded += (s, e) => ApplyTheme(Views.MainWindow.CurrentIsDarkMode);
            Services.DocFontSettings.HookHeader(this, HeaderBar, "inventory_adjustment");

            if (_readOnly)
            {
                CmbDirection.IsEnabled = false;
                TxtRemark.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
            }

            // Default for new documents; LoadData replaces it with the stored creation date when
            // one is present.
            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            // The selector is told whether this is an existing document and given a callback
            // reporting whether any item line exists.
            _stores = new TalraNix.Client.WPF.Services.BackendOrderStoreSelector(CmbStore, id > 0, () => _items.Count > 0, null, null);
            _stores.SetEnabled(!readOnly);
            // Store list loading is deferred until the control is loaded and is not awaited by the
            // constructor.
            Loaded += async (s, e) => await _stores.LoadAsync();

            if (!_readOnly)
            {
                // Editable documents start with one blank row so input can begin at once; LoadData
                // clears it if the server returns an items array.
                AddNewRow();
            }
            if (id > 0)
            {
                // LoadData is async void, so the constructor returns before the document data
                // arrives.
                LoadData();
            }
        }

        /// <summary>
        /// Appends a line (a new blank one when none is given) and its row control to the end of
        /// both lists, keeping them aligned.
        /// </summary>
        private AdjustmentRowControl AddNewRow(AdjustmentItemLine line = null)
        {
            if (line == null)
            {
                line = new AdjustmentItemLine();
            }

            _items.Add(line);
            var rowCtrl = new AdjustmentRowControl { DocKey = "inventory_adjustment" };
            rowCtrl.Bind(line, this);
            if (_readOnly)
            {
                rowCtrl.SetReadOnly();
            }
            SpRows.Children.Add(rowCtrl);
            // Only the LineNo values are renumbered here; the visible row number text is refreshed
            // by RefreshRowNoTexts in the insert and move paths.
            RefreshLineNos();
            return rowCtrl;
        }

        /// <summary>
        /// Does nothing for a line not in the list or when it is the only remaining line, so at
        /// least one row always stays.
        /// </summary>
        private void RemoveRow(AdjustmentItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0)
            {
                return;
            }

            if (_items.Count <= 1)
            {
                return;
            }

            _items.RemoveAt(idx);
            // Removing at the same index from both lists preserves the alignment between lines and
            // row controls.
            SpRows.Children.RemoveAt(idx);
            RefreshLineNos();
            UpdateTotal();
            // 删行后把焦点给邻行条码框（布局刷新后再取，避免 FocusBarcode 命中已移除的行）
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Focus goes to the row now at the removed position, or the new last row; e.g.
                // removing index 2 of 3 rows leaves 2 rows and focuses index min(2, 1) = 1.
                int fi = Math.Min(idx, _items.Count - 1);
                if (fi >= 0 && fi < SpRows.Children.Count && SpRows.Children[fi] is AdjustmentRowControl rc)
                {
                    rc.FocusBarcode();
                }
            }));
        }

        private void RefreshLineNos()
        {
            // LineNo is 1-based and follows list order, so it must be rerun after every add,
            // insert, remove or move.
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].LineNo = i + 1;
            }
        }

        public void UpdateTotal()
        {
            // Only lines with a product count, so the blank trailing row is excluded; the format
            // drops trailing zeros and rounds to four decimals, e.g. 3 shows "3" and 1.234567
            // shows "1.2346".
            double totalQty = _items.Where(i => i.ProductId > 0).Sum(i => i.Quantity);
            TxtTotalQty.Text = totalQty.ToString("0.####");
        }

        // ==================== IAdjustmentEditParent 接口 ====================

        public void DeleteRow(AdjustmentRowControl rowCtrl)
        {
            // The line to delete is found through the row control's position, relying on both
            // lists being aligned.
            int idx = SpRows.Children.IndexOf(rowCtrl);
            if (idx < 0 || idx >= _items.Count)
            {
                return;
            }
            if (_items.Count <= 1)
            {
                // Unlike RemoveRow, which silently ignores the last row, this path tells the user
                // why nothing happened.
                MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            RemoveRow(_items[idx]);
        }

        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly)
            {
                return;
            }

            // Rows not found in SpRows, or positions without a matching line, are ignored.
            int idx = SpRows.Children.IndexOf(row);
            if (idx < 0 || idx >= _items.Count)
            {
                return;
            }

            var newLine = new AdjustmentItemLine();
            // The new line and its row go in at idx + 1 in both lists so their positions stay
            // matched.
            _items.Insert(idx + 1, newLine);
            var newRow = new AdjustmentRowControl { DocKey = "inventory_adjustment" };
            newRow.Bind(newLine, this);
            SpRows.Children.Insert(idx + 1, newRow);
            RefreshLineNos();
            RefreshRowNoTexts();
            UpdateTotal();
            // 焦点移到新行条码框，方便继续录入。用 Dispatcher 延迟以便布局完成。
            Dispatcher.BeginInvoke(new Action(() => { newRow.FocusBarcode(); }));
        }

        /// <summary>
        /// Offset is added to the row's position, e.g. a row at index 2 with offset -1 moves to
        /// index 1; moves past either end are ignored.
        /// </summary>
        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_readOnly)
            {
                return;
            }

            int idx = SpRows.Children.IndexOf(row);
            int newIdx = idx + offset;
            if (idx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count || idx >= _items.Count)
            {
                return;
            }

            // The same line object and the same child control are moved, so bindings and typed
            // input move with the row.
            var item = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(newIdx, item);

            var child = SpRows.Children[idx];
            SpRows.Children.RemoveAt(idx);
            SpRows.Children.Insert(newIdx, child);

            RefreshLineNos();
            RefreshRowNoTexts();
        }

        private void RefreshRowNoTexts()
        {
            // Writes i + 1 into each row's TxtLineNo block found by name; rows without that
            // element are skipped.
            for (int i = 0; i < SpRows.Children.Count; i++)
            {
                if (SpRows.Children[i] is AdjustmentRowControl rowCtrl)
                {
                    var txtNo = rowCtrl.FindName("TxtLineNo") as TextBlock;
                    if (txtNo != null)
                    {
                        txtNo.Text = (i + 1).ToString();
                    }
                }
            }
        }

        // ==================== 数据加载 ====================

        private async void LoadData()
        {
            try
            {
                // Only the server's success flag gates the update; when it is not true the form
                // keeps its current contents.
                string responseJson = await ApiHelper.GetAsync($"/api/inventory/adjustments?id={_id}");
                var response = JObject.Parse(responseJson);
                if (response["success"]?.Value<bool>() == true)
                {
                    var data = response["data"] as JObject;
                    if (data != null)
                    {
                        TxtDocNo.Text = data["documentNo"]?.ToString() ?? "";
                        // Any direction other than "out" selects index 0.
                        CmbDirection.SelectedIndex = data["direction"]?.ToString() == "out" ? 1 : 0;
                        TxtRemark.Text = data["remark"]?.ToString() ?? "";
                        // 本机单据日期以后台 createdAt(格式化 yyyy-MM-dd HH:mm:ss) 为准，
                        // 只取前10位做显示，避免用本机今天覆盖已有单据的真实日期。
                        string createdAt = data["createdAt"]?.ToString();
                        if (!string.IsNullOrEmpty(createdAt) && createdAt.Length >= 10)
                        {
                            TxtDate.Text = createdAt.Substring(0, 10);
                        }
                        // A missing or non-positive store id leaves the selector in its default
                        // state.
                        int loadedStoreId = ApiHelper.SafeGetInt(data["storeId"], 0);
                        if (loadedStoreId > 0)
                        {
                            _stores.SetOriginal(loadedStoreId, data["storeName"]?.ToString() ?? "");
                        }
                    }

                    var items = response["items"] as JArray;
                    if (items != null)
                    {
                        // Existing rows, including the blank one from the constructor, are
                        // replaced only when an items array is present.
                        SpRows.Children.Clear();
                        _items.Clear();
                        foreach (var item in items)
                        {
                            AddNewRow(new AdjustmentItemLine
                            {
                                ProductId = ApiHelper.SafeGetInt(item["productId"], 0),
                                ProductCode = item["productCode"]?.ToString() ?? "",
                                ProductName = item["productName"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                Unit = item["unit"]?.ToString() ?? "",
                                Quantity = ApiHelper.SafeGetDouble(item["quantity"], 0),
                                Remark = item["remark"]?.ToString() ?? ""
                            });
                        }
                        UpdateTotal();
                        if (!_readOnly)
                        {
                            // A blank row is appended after the loaded lines so editable documents
                            // can take new input.
                            AddNewRow();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Load errors are reported in a dialog; the form stays with whatever was filled
                // before the failure.
                TalraNix.Client.WPF.Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        /// <summary>
        /// The page index is 0-based here and sent to the server as page + 1.
        /// </summary>
        public async void SearchProductsForRow(AdjustmentItemLine line, string keyword, int page)
        {
            try
            {
                string url;
                if (string.IsNullOrEmpty(keyword))
                {
                    url = $"/api/products?page={page + 1}&{Services.SearchSettings.QuerySuffix("inventory_adjustment")}";
                }
                else
                {
                    url = $"/api/products?keyword={Uri.EscapeDataString(keyword)}&page={page + 1}&{Services.SearchSettings.QuerySuffix("inventory_adjustment")}";
                }
                string responseJson = await ApiHelper.GetAsync(url);
                var response = JObject.Parse(responseJson);
                // Missing counts default to one page and zero results.
                int totalPages = response["totalPages"]?.Value<int?>() ?? 1;
                int totalCount = response["total"]?.Value<int?>() ?? 0;

                // The row is looked up again after the await because rows can be removed or moved
                // while the request is pending.
                int lineIdx = _items.IndexOf(line);
                if (lineIdx < 0 || lineIdx >= SpRows.Children.Count)
                {
                    return;
                }

                var rowCtrl = SpRows.Children[lineIdx] as AdjustmentRowControl;
                if (rowCtrl == null)
                {
                    return;
                }

                string currentInput = (rowCtrl.TxtCode?.Text ?? "").Trim();
                // Drops stale results: if the row's code box no longer matches the keyword
                // (trimmed, ignoring case), a newer search owns this row.
                if (!string.Equals(currentInput, (keyword ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var products = new List<ProductItem>();
                // A response without success still reaches the row, as an empty page with the
                // reported totals.
                if (response["success"]?.Value<bool>() == true)
                {
                    var data = response["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var item in data)
                        {
                            products.Add(new ProductItem
                            {
                                Id = ApiHelper.SafeGetInt(item["id"], 0),
                                ProductCode = item["productCode"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                Name = item["name"]?.ToString() ?? "",
                                CategoryName = item["categoryName"]?.ToString() ?? "",
                                Unit = item["unit"]?.ToString() ?? "",
                                UnitName = item["unitName"]?.ToString() ?? "",
                                MnemonicCode = item["mnemonicCode"]?.ToString() ?? "",
                                Spec = item["spec"]?.ToString() ?? ""
                            });
                        }
                    }
                }

                rowCtrl.SetProductPage(products, page, totalPages, totalCount);
            }
            catch
            {
                // On any failure the row is given an empty single page with zero results, if it
                // still exists.
                int idx = _items.IndexOf(line);
                if (idx >= 0 && idx < SpRows.Children.Count)
                {
                    var rowCtrl = SpRows.Children[idx] as AdjustmentRowControl;
                    rowCtrl?.SetProductPage(new List<ProductItem>(), page, 1, 0);
                }
            }
        }

        /// <summary>
        /// Same request as a keyword-less search, but the row control is passed in directly instead
        /// of being looked up by line.
        /// </summary>
        public async void LoadDefaultProductsForRow(AdjustmentRowControl rowCtrl, int page)
        {
            try
            {
                string url = $"/api/products?page={page + 1}&{Services.SearchSettings.QuerySuffix("inventory_adjustment")}";
                string responseJson = await ApiHelper.GetAsync(url);
                var response = JObject.Parse(responseJson);
                int totalPages = response["totalPages"]?.Value<int?>() ?? 1;
                int totalCount = response["total"]?.Value<int?>() ?? 0;

                var products = new List<ProductItem>();
                if (response["success"]?.Value<bool>() == true)
                {
                    var data = response["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var item in data)
                        {
                            products.Add(new ProductItem
                            {
                                Id = ApiHelper.SafeGetInt(item["id"], 0),
                                ProductCode = item["productCode"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                Name = item["name"]?.ToString() ?? "",
                                CategoryName = item["categoryName"]?.ToString() ?? "",
                                Unit = item["unit"]?.ToString() ?? "",
                                UnitName = item["unitName"]?.ToString() ?? "",
                                MnemonicCode = item["mnemonicCode"]?.ToString() ?? "",
                                Spec = item["spec"]?.ToString() ?? ""
                            });
                        }
                    }
                }

                // 加载默认商品返回过来时，如果该行已经输入了条码或编码
                // （异步并发：前一次 LoadDefault 可能稍后才返回，会把用户已按条码选中的
                //   商品覆盖回第一条默认商品），就不再覆盖为第一条默认商品。
                if (!string.IsNullOrEmpty((rowCtrl.TxtCode?.Text ?? "").Trim()))
                {
                    return;
                }
                // Skipped when the row already has typed input, as explained above.
                rowCtrl.SetProductPage(products, page, totalPages, totalCount);
            }
            catch
            {
                // Errors show an empty single page with zero results.
                rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0);
            }
        }

        public void OnLineFilled(AdjustmentItemLine line)
        {
            UpdateTotal();
            // Filling the last line with a product appends a fresh blank row, so there is always
            // an empty row at the end while editing.
            if (!_readOnly && line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1)
            {
                AddNewRow();
            }
        }

        public void OnEnterFromQuantity(AdjustmentItemLine line)
        {
            int lineIdx = _items.IndexOf(line);
            if (lineIdx < 0)
            {
                return;
            }

            // Quantity 回车：焦点转到该行「备注」框（不再跳下一行条码框）
            var rowCtrl = SpRows.Children[lineIdx] as AdjustmentRowControl;
            // Deferred through the dispatcher, as in the other focus moves, so it runs after
            // pending layout work.
            if (rowCtrl != null)
            {
                Dispatcher.BeginInvoke(new Action(() => { rowCtrl.FocusRemark(); }));
            }
        }

        public void OnEnterFromRemark(AdjustmentItemLine line)
        {
            int lineIdx = _items.IndexOf(line);
            if (lineIdx < 0)
            {
                return;
            }

            // 备注回车：焦点跳到下一行「条码」框
            int nextIdx = lineIdx + 1;
            // Enter in the last row's remark does nothing, since there is no next row.
            if (nextIdx < SpRows.Children.Count)
            {
                var nextRowCtrl = SpRows.Children[nextIdx] as AdjustmentRowControl;
                if (nextRowCtrl != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => { nextRowCtrl.FocusBarcode(); }));
                }
            }
        }

        public void FocusQuantityOf(AdjustmentItemLine line)
        {
            int lineIdx = _items.IndexOf(line);
            // Lines not found or without a row at the same position are ignored.
            if (lineIdx >= 0 && lineIdx < SpRows.Children.Count)
            {
                var rowCtrl = SpRows.Children[lineIdx] as AdjustmentRowControl;
                if (rowCtrl != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusQuantity()));
                }
            }
        }

        // ==================== 保存/取消 ====================

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Keyboard focus is cleared and every row is synced to its line so the lines reflect
            // the row controls before validation and serialization.
            System.Windows.Input.Keyboard.ClearFocus();
            foreach (var child in SpRows.Children)
            {
                (child as AdjustmentRowControl)?.SyncToLine();
            }

            // Only lines with a product are saved; blank rows never reach the server.
            var validLines = _items.Where(i => i.ProductId > 0).ToList();
            if (validLines.Count == 0)
            {
                MessageBox.Show("请添加商品明细");
                return;
            }
            if (!_stores.CanOrder)
            {
                // Shows the selector's own error text when it has one, otherwise a prompt to
                // choose a store.
                MessageBox.Show(_stores.Error != "" ? _stores.Error : "请选择调整门店");
                return;
            }
            // Disabled while the request is in flight; the finally block re-enables it on success,
            // server error or exception.
            BtnSave.IsEnabled = false;

            try
            {
                string direction = CmbDirection.SelectedIndex == 1 ? "out" : "in";
                var itemsArr = new JArray();
                foreach (var line in validLines)
                {
                    itemsArr.Add(new JObject
                    {
                        ["productId"] = line.ProductId,
                        ["productName"] = line.ProductName,
                        ["quantity"] = line.Quantity,
                        ["barcode"] = line.Barcode ?? "",
                        ["unit"] = line.Unit ?? "",
                        ["remark"] = line.Remark ?? "",
                        ["conversionRate"] = line.ConversionRate,
                        ["isPackage"] = line.IsPackage
                    });
                }

                string responseJson;
                // Updates send only id, direction, remark and items; store, user and document
                // number are sent only when creating.
                if (_id > 0)
                {
                    responseJson = await ApiHelper.PutAsync("/api/inventory/adjustments", JsonConvert.SerializeObject(new { id = _id, direction = direction, remark = TxtRemark.Text, items = itemsArr }));
                }
                else
                {
                    // New document numbers are "ADJ" followed by the local time as 14 digits:
                    // year, month, day, hour, minute, second.
                    string documentNo = "ADJ" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    responseJson = await ApiHelper.PostAsync("/api/inventory/adjustments", JsonConvert.SerializeObject(new
                    {
                        documentNo = documentNo,
                        direction = direction,
                        remark = TxtRemark.Text,
                        userId = CurrentSession.UserId,
                        userName = CurrentSession.DisplayName,
                        storeId = _stores.StoreId,
                        storeName = _stores.StoreName,
                        items = itemsArr
                    }));
                }

                var response = JObject.Parse(responseJson);
                // On success the host is told to close the editor; otherwise the server's error
                // text or a generic message is shown and the form stays open.
                if (response["success"]?.Value<bool>() == true)
                {
                    OnEditDone?.Invoke(true);
                }
                else
                {
                    MessageBox.Show("保存失败: " + (response["error"]?.ToString() ?? "未知错误"));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message);
            }
            finally { BtnSave.IsEnabled = true; }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Discards the edit by signalling false to the host; nothing is sent to the server.
            OnEditDone?.Invoke(false);
        }

        public void ApplyTheme(bool isDark)
        {
            // 浅/深模式下各单据使用固定色，无需动态切换。
        }
    }


}
