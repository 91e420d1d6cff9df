/*
 * Provides a WPF control for creating, editing, viewing and auditing one stocktake document
 * through the backend stocktake API. The constructor builds a store selector and an initial row,
 * then starts InitializeAsync. InitializeAsync loads an existing document first and the store list
 * second. The flags _busy, _detailReady, _closed and _isReadOnly are the shared state, and every
 * change to them is followed by UpdateEditState, which derives all enabled states and the hint
 * text from them. Row controls call back through the row-host methods, and each of those methods
 * is gated by CanEdit. Async work captures ViewRevision, StoreRevision or a row search id before
 * awaiting, and drops its result if the value has changed when the response arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using TalraNix.Shared;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public partial class StocktakeEditControl : UserControl, IRowEditHost, IBackendOrderContext, IDisposable
    {
        /// <summary>
        /// Zero means a new, unsaved document; a positive value is the server id, which the first
        /// successful save assigns.
        /// </summary>
        private int _orderId = 0;
        private bool _isReadOnly = false;
        private BackendOrderStoreSelector? _stores;
        /// <summary>
        /// True once document details are available: a new document starts ready, and an existing
        /// one becomes ready only when LoadData succeeds.
        /// </summary>
        private bool _detailReady;
        /// <summary>
        /// Set for the whole of any load, save, audit or row operation; while set, editing and
        /// closing are refused.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by Dispose and never cleared; async continuations check it before touching the UI or
        /// showing messages.
        /// </summary>
        private bool _closed;
        public int StoreId => _stores?.StoreId ?? 0;
        public int StoreRevision => _stores?.Revision ?? 0;
        /// <summary>
        /// Incremented on Unloaded and on Dispose, so work that captured the old value can tell the
        /// view has gone away.
        /// </summary>
        public int ViewRevision { get; private set; }
        internal bool IsDisposed => _closed;
        public bool IsActive => !_closed && IsLoaded;
        public bool CanClose => !_busy && _stores?.IsBusy != true;
        /// <summary>
        /// Every editing entry point checks this, so a row action started while loading, saving or
        /// without store permission is ignored.
        /// </summary>
        public bool CanEdit => IsActive && !_isReadOnly && _detailReady
            && !_busy && (_stores?.CanOrder ?? false);
        /// <summary>
        /// Receives true after a successful save or audit, and false when the user closes.
        /// </summary>
        public Action<bool>? OnEditDone;

        private string _status = "";
        /// <summary>
        /// Kept in the same order as PnlRows.Children; every add, insert, move and delete updates
        /// both lists at the same index.
        /// </summary>
        private List<StocktakeRowControl> _rows = new List<StocktakeRowControl>();

        public StocktakeEditControl(int orderId = 0, bool isReadOnly = false)
        {
            InitializeComponent();
            _orderId = orderId;
            _isReadOnly = isReadOnly;

            Loaded += (s, e) =>
            {
                ApplyTheme(MainWindow.CurrentIsDarkMode);
                UpdateEditState();
            };
            DocFontSettings.HookHeader(this, HeaderBar, "stocktake_order");
            // Provisional number built from the local clock to the second in the yyyyMMddHHmmss
            // format; LoadData overwrites it for an existing document.
            TxtDocumentNo.Text = "PD" + DateTime.Now.ToString("yyyyMMddHHmmss");
            TxtStatus.Text = "待审核";
            TxtOperatorName.Text = CurrentSession.DisplayName;
            // A new document has no details to fetch, so it is ready at once.
            _detailReady = orderId == 0;
            // The selector is given whether this is an existing document, a check for whether any
            // row already has a product, the hook to run before a store switch, and the callback
            // for refreshing state.
            _stores = new BackendOrderStoreSelector(
                CmbStore,
                orderId > 0,
                () => _rows.Any(r => r.ProductId > 0),
                PrepareStoreChangeAsync,
                UpdateEditState);
            // Bumping ViewRevision here makes a pending PrepareStoreChangeAsync fail its check
            // instead of writing quantities into a view that has been unloaded.
            Unloaded += (_, _) =>
            {
                ViewRevision++;
                UpdateEditState();
            };

            if (_isReadOnly)
            {
                TxtRemark.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
                BtnAudit.Visibility = Visibility.Collapsed;
            }

            // A new editable document starts with one blank row; DeleteRow never removes the last
            // one.
            if (_orderId == 0 && !_isReadOnly)
            {
                AddNewRow();
            }

            // The call is not awaited, so the constructor returns before any data arrive; the
            // flags keep editing disabled until then.
            _ = InitializeAsync();

            // Escape goes through BtnClose_Click, so it respects CanClose. Marking Ctrl+S handled
            // keeps the key from reaching the focused input.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape) BtnClose_Click(this, e);
                if (e.Key == System.Windows.Input.Key.S && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
                {
                    e.Handled = true;
                    BtnSave_Click(this, e);
                }
            };
        }

        /// <summary>
        /// Shared with the retry button. It does nothing while work is running, and it reloads the
        /// document only if the details never arrived, so a retry after a store failure reloads
        /// only the stores.
        /// </summary>
        private async Task InitializeAsync()
        {
            if (_busy || _stores.IsBusy || _closed) return;
            if (!_detailReady && _orderId > 0) await LoadData();
            if (!_closed) await _stores.LoadAsync();
            UpdateEditState();
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e) => _ = InitializeAsync();

        /// <summary>
        /// The store selector is enabled without CanOrder, so a user who lacks permission for the
        /// chosen store can still switch to another. The hint shows the first matching case in this
        /// order: selector error, loading, failed detail, no store, no permission. Example: details
        /// are loaded and a store is chosen without order permission; rows and Save are disabled
        /// and the view-only hint appears.
        /// </summary>
        private void UpdateEditState()
        {
            if (_stores == null) return;
            _stores.SetEnabled(IsActive && !_isReadOnly && _detailReady && !_busy);
            PnlRows.IsEnabled = CanEdit;
            TxtRemark.IsReadOnly = !CanEdit;
            BtnSave.IsEnabled = CanEdit;
            BtnAudit.IsEnabled = CanEdit && _orderId > 0 && _status == "pending";
            BtnRetry.IsEnabled = !_busy && !_stores.IsBusy;
            BtnRetry.Visibility = !_detailReady || !_stores.IsReady
                || !string.IsNullOrEmpty(_stores.Error)
                ? Visibility.Visible : Visibility.Collapsed;
            TxtStoreHint.Text = !string.IsNullOrEmpty(_stores.Error) ? _stores.Error
                : _busy || _stores.IsBusy ? "正在加载或核对门店数据…"
                : !_detailReady ? "单据加载失败，请重试"
                : _stores.StoreId <= 0 ? "请选择开单门店"
                : !_stores.CanOrder ? "无此门店开单权限，仅可查看"
                : "";
            if (!CanEdit)
            {
                // Every row's product search is invalidated whenever editing is blocked.
                foreach (var row in _rows) row.InvalidateProductSearch();
            }
        }

        /// <summary>
        /// Lets a row hold _busy during its own async work. It returns false without changing state
        /// when editing is not allowed; after a true result the caller must call EndRowOperation
        /// exactly once.
        /// </summary>
        public bool TryBeginRowOperation()
        {
            if (!CanEdit) return false;
            _busy = true;
            UpdateEditState();
            return true;
        }

        public void EndRowOperation()
        {
            _busy = false;
            UpdateEditState();
        }

        /// <summary>
        /// The control cannot be reopened afterwards; _closed stays true.
        /// </summary>
        public void Dispose()
        {
            _closed = true;
            ViewRevision++;
            UpdateEditState();
        }

        /// <summary>
        /// Asks the inventory query for a single record of this product in this store, including
        /// disabled items. An empty result counts as quantity 0, and a failed response throws with
        /// the server's error text when there is one.
        /// </summary>
        internal async Task<double> ReadSystemQuantityAsync(int storeId, int productId)
        {
            if (storeId <= 0 || productId <= 0)
                throw new InvalidOperationException("请先选择门店和商品");
            var response = await ApiHelper.GetAsync(
                $"/api/inventory/query?storeId={storeId}&productId={productId}&includeDisabled=1&page=1&pageSize=1",
                10000);
            var result = JObject.Parse(response);
            if (result.Value<bool?>("success") != true || result["data"] is not JArray rows)
                throw new InvalidOperationException(
                    result.Value<string>("error") ?? "系统库存读取失败，请重试");
            return rows.Count == 0 ? 0 : rows[0].Value<double>("quantity");
        }

        /// <summary>
        /// Reads the new store's quantity for every row that has a product, one request at a time,
        /// before changing any row. If one read throws, no row is updated. Example: three rows, two
        /// with products, make two requests and then two SetSystemQty calls.
        /// </summary>
        private async Task PrepareStoreChangeAsync(int storeId)
        {
            int viewRevision = ViewRevision;
            var values = new Dictionary<StocktakeRowControl, double>();
            foreach (var row in _rows.Where(r => r.ProductId > 0))
            {
                values[row] = await ReadSystemQuantityAsync(storeId, row.ProductId);
            }
            // Throwing here rather than returning tells the caller the switch was not prepared,
            // because the view changed during the reads.
            if (!IsActive || viewRevision != ViewRevision)
                throw new InvalidOperationException("页面已切换，请重新选择门店");
            foreach (var pair in values)
            {
                pair.Key.SetSystemQty(RowHostHelper.FormatQtyValue(pair.Value, "stocktake_order"));
            }
        }

        /// <summary>
        /// Marks the control busy, fills the header and rows from the server, and switches to
        /// read-only for approved documents. Any failure is shown as a message and leaves
        /// _detailReady false.
        /// </summary>
        private async Task LoadData()
        {
            _busy = true;
            UpdateEditState();
            try
            {
                string resp = await ApiHelper.GetAsync("/api/stocktake/orders?id=" + _orderId, 10000);
                // Returning here still runs the finally block, which clears _busy.
                if (_closed) return;
                JObject result = JObject.Parse(resp);
                if (result.Value<bool?>("success") != true || result["data"] is not JObject d)
                    throw new InvalidOperationException(result.Value<string>("error") ?? "单据加载失败");
                if (d != null)
                {
                    TxtDocumentNo.Text = d["documentNo"]?.ToString() ?? "";
                    // A missing status is treated as pending.
                    _status = d["status"]?.ToString() ?? "pending";
                    TxtStatus.Text = DocStateHelper.ComposeStatus(
                        _status == "pending" ? "待审核"
                        : _status == "approved" ? "已审核" : _status,
                        TxtDocumentNo.Text);
                    TxtRemark.Text = d["remark"]?.ToString() ?? "";
                    TxtOperatorName.Text = d["operatorName"]?.ToString() ?? "";
                    _stores.SetOriginal(
                        ApiHelper.SafeGetInt(d["storeId"], 0),
                        d.Value<string>("storeName") ?? "");
                }

                // Items come from the top level of the response, not from data; rows are replaced
                // only when an items array is present.
                if (result["items"] is JArray items)
                {
                    PnlRows.Children.Clear();
                    _rows.Clear();

                    foreach (var item in items)
                    {
                        StocktakeRowControl row = new StocktakeRowControl(this) { DocKey = "stocktake_order" };
                        row.SetProductInfo(
                            ApiHelper.SafeGetInt(item["productId"], 0),
                            item["barcode"]?.ToString() ?? "",
                            item["productName"]?.ToString() ?? "",
                            item["unit"]?.ToString() ?? "",
                            item["productCode"]?.ToString() ?? "");
                        row.SetSystemQty(item["systemQty"]?.ToString() ?? "0");
                        row.SetActualQty(item["actualQty"]?.ToString() ?? "");
                        row.SetRemark(item["remark"]?.ToString() ?? "");

                        PnlRows.Children.Add(row);
                        _rows.Add(row);
                    }
                }

                // Approved documents become read-only even when opened for editing, and
                // _isReadOnly stays set from then on.
                if (_isReadOnly || _status == "approved")
                {
                    _isReadOnly = true;
                    TxtRemark.IsReadOnly = true;
                    BtnSave.Visibility = Visibility.Collapsed;
                    BtnAudit.Visibility = Visibility.Collapsed;
                    foreach (var row in _rows) row.SetReadOnly();
                }
                else if (_status == "pending")
                {
                    BtnAudit.Visibility = Visibility.Visible;
                }
                // Reached only without an exception, so a failed load keeps the retry button and
                // the failure hint visible.
                _detailReady = true;
            }
            catch (Exception ex)
            {
                if (!_closed) MessageBox.Show("加载盘点单失败: " + ex.Message);
            }
            finally
            {
                _busy = false;
                UpdateEditState();
            }
        }

        /// <summary>
        /// Called from a row. On the last row, a new row is appended once it holds a product; on
        /// any earlier row, focus moves to the next row's barcode. Example: with three rows,
        /// finishing row index 1 focuses row index 2. This checks only _isReadOnly, not CanEdit.
        /// </summary>
        public void AddNewRowIfNeeded(StocktakeRowControl currentRow)
        {
            if (_isReadOnly) return;
            int idx = _rows.IndexOf(currentRow);
            if (idx == _rows.Count - 1 && currentRow.ProductId > 0)
            {
                AddNewRow();
            }
            else if (idx < _rows.Count - 1)
            {
                _rows[idx + 1].FocusBarcode();
            }
        }

        /// <summary>
        /// The new row is appended at the end and does not take focus.
        /// </summary>
        public void AddNewRow()
        {
            if (_isReadOnly) return;
            StocktakeRowControl row = new StocktakeRowControl(this) { DocKey = "stocktake_order" };
            PnlRows.Children.Add(row);
            _rows.Add(row);
        }

        public void DeleteRow(StocktakeRowControl row)
        {
            // At least one row always remains.
            if (!CanEdit || _rows.Count <= 1) return;
            _rows.Remove(row);
            PnlRows.Children.Remove(row);
        }

        public void InsertRowAfter(FrameworkElement row)
        {
            if (!CanEdit) return;
            if (row is not StocktakeRowControl current) return;
            int idx = _rows.IndexOf(current);
            if (idx < 0) return;

            var newRow = new StocktakeRowControl(this) { DocKey = "stocktake_order" };
            // Inserting at the same index in both lists keeps them aligned.
            PnlRows.Children.Insert(idx + 1, newRow);
            _rows.Insert(idx + 1, newRow);

            newRow.FocusBarcode();
        }

        /// <summary>
        /// An offset of -1 moves the row up and +1 moves it down. A target out of range is ignored;
        /// for example, with four rows, index 3 and offset +1 give 4, so nothing happens.
        /// </summary>
        public void MoveRow(FrameworkElement row, int offset)
        {
            if (!CanEdit) return;
            if (row is not StocktakeRowControl current) return;
            int idx = _rows.IndexOf(current);
            int newIdx = idx + offset;

            if (idx < 0 || newIdx < 0 || newIdx >= _rows.Count) return;

            _rows.RemoveAt(idx);
            _rows.Insert(newIdx, current);

            PnlRows.Children.Remove(current);
            PnlRows.Children.Insert(newIdx, current);

            current.FocusBarcode();
        }

        /// <summary>
        /// Fills a row's product picker with one page of the store's products. The page number is
        /// zero-based here and one-based in the query. The store revision and the row's search id
        /// are captured first, and the result is discarded if editing became blocked, the store
        /// changed or a newer search started.
        /// </summary>
        internal async void LoadDefaultProducts(StocktakeRowControl rowCtrl, int page)
        {
            if (!CanEdit) return;
            int revision = StoreRevision;
            int requestId = rowCtrl.BeginProductSearch();
            try
            {
                string resp = await ApiHelper.GetAsync(
                    "/api/products?storeId=" + StoreId + "&page=" + (page + 1) + "&"
                    + SearchSettings.QuerySuffix("stocktake_order"), 10000);
                if (!CanEdit || revision != StoreRevision
                    || !rowCtrl.IsCurrentProductSearch(requestId)) return;
                JObject result = JObject.Parse(resp);
                if (result.Value<bool?>("success") != true)
                    throw new InvalidOperationException(
                        result.Value<string>("error") ?? "商品加载失败");

                // A missing totalPages falls back to 1 and a missing total to 0.
                int totalPages = result["totalPages"]?.Value<int?>() ?? 1;
                int total = result["total"]?.Value<int?>() ?? 0;

                var list = new List<ProductItem>();
                // If data is not an array, the row receives an empty page.
                if (result["success"]?.Value<bool>() == true
                    && result["data"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        list.Add(new ProductItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"], 0),
                            ProductCode = item["productCode"]?.ToString() ?? "",
                            Barcode = item["barcode"]?.ToString() ?? "",
                            Name = item["name"]?.ToString() ?? "",
                            CategoryName = item["categoryName"]?.ToString() ?? "",
                            Unit = item["unit"]?.ToString() ?? "",
                            UnitName = item["unitName"]?.ToString() ?? "",
                            MnemonicCode = item["mnemonicCode"]?.ToString() ?? "",
                            CostPrice = ApiHelper.SafeGetDecimal(item["costPrice"], 0)
                        });
                    }
                }

                rowCtrl.SetProductPage(list, page, totalPages, total);
            }
            catch (Exception ex)
            {
                // Errors reach the row only under the same freshness conditions as a successful
                // result.
                if (CanEdit && revision == StoreRevision
                    && rowCtrl.IsCurrentProductSearch(requestId))
                    rowCtrl.ShowProductError(ex.Message);
            }
        }

        /// <summary>
        /// Sends only rows that have a product and a non-blank actual quantity; other rows are
        /// skipped. If nothing qualifies, a message is shown and the finally block clears _busy.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEdit) return;
            _busy = true;
            UpdateEditState();
            try
            {
            var items = new List<Dictionary<string, object>>();
            foreach (var row in _rows)
            {
                if (row.ProductId > 0 && !string.IsNullOrWhiteSpace(row.ActualQty))
                {
                    items.Add(new Dictionary<string, object>
                    {
                        { "productId", row.ProductId },
                        { "productName", row.ProductName },
                        { "barcode", row.Barcode },
                        { "unit", row.Unit },
                        { "systemQty", row.SystemQty },
                        { "actualQty", row.ActualQty },
                        { "diffQty", row.DiffQty },
                        { "remark", row.Remark },
                        { "conversionRate", row.ConversionRate },
                        { "isPackage", row.IsPackage ? 1 : 0 }
                    });
                }
            }

            if (items.Count == 0)
            {
                MessageBox.Show("请至少添加一个商品");
                return;
            }

            var body = new Dictionary<string, object>
            {
                { "documentNo", TxtDocumentNo.Text },
                { "remark", TxtRemark.Text },
                { "operatorId", CurrentSession.UserId },
                { "operatorName", CurrentSession.DisplayName },
                { "storeId", StoreId },
                { "storeName", _stores.StoreName },
                { "items", items }
            };

            // The id is included only for an existing document, which is sent with PUT; a new one
            // is sent with POST.
            if (_orderId > 0)
                body["id"] = _orderId;

            string response;
            if (_orderId > 0)
                response = await ApiHelper.PutAsync("/api/stocktake/orders", body);
            else
                response = await ApiHelper.PostAsync("/api/stocktake/orders", body);
            JObject result = JObject.Parse(response);
            if (result.Value<bool?>("success") != true)
                throw new InvalidOperationException(
                    result.Value<string>("error") ?? "保存失败");
            // If the control closed after the server accepted the save, local state is left alone;
            // finally still runs.
            if (_closed) return;
            // On the first save the control adopts the server id. If the id is missing, the
            // control becomes read-only so a second save cannot create another document, and it
            // throws to show the warning.
            if (_orderId == 0)
            {
                _orderId = ApiHelper.SafeGetInt(result["id"], 0);
                if (_orderId <= 0)
                {
                    _isReadOnly = true;
                    throw new InvalidOperationException(
                        "保存已返回成功但缺少单据编号，请返回列表核对，勿重复新建");
                }
                _stores.MarkSaved();
                _status = "pending";
            }
            // Clearing _busy before OnEditDone means the handler sees the control idle.
            _busy = false;
            UpdateEditState();
            OnEditDone?.Invoke(true);
            }
            catch (Exception ex)
            {
                if (!_closed) MessageBox.Show("保存失败: " + ex.Message);
            }
            finally
            {
                _busy = false;
                UpdateEditState();
            }
        }

        /// <summary>
        /// Requires a saved document and a Yes confirmation. On success the status becomes approved
        /// and the control becomes read-only, so UpdateEditState disables further editing.
        /// </summary>
        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if (_orderId <= 0 || !CanEdit) return;
            if (MessageBox.Show("确认审核此盘点单？审核后库存将按差异进行调整。", "审核确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            _busy = true;
            UpdateEditState();
            try
            {
            var body = new Dictionary<string, object>
            {
                { "id", _orderId },
                { "auditorId", CurrentSession.UserId },
                { "auditorName", CurrentSession.DisplayName }
            };

            string response = await ApiHelper.PostAsync("/api/stocktake/orders/audit", body);
            JObject result = JObject.Parse(response);
            if (result.Value<bool?>("success") != true)
                throw new InvalidOperationException(
                    result.Value<string>("error") ?? "审核失败");

            if (!_closed)
            {
                _status = "approved";
                _isReadOnly = true;
                _busy = false;
                UpdateEditState();
                MessageBox.Show("审核成功");
                OnEditDone?.Invoke(true);
            }
            }
            catch (Exception ex)
            {
                if (!_closed) MessageBox.Show("审核失败: " + ex.Message);
            }
            finally
            {
                _busy = false;
                UpdateEditState();
            }
        }

        /// <summary>
        /// Closing is ignored while work is running; the host decides what false means.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (!CanClose) return;
            OnEditDone?.Invoke(false);
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }

    /// <summary>
    /// Display model for one document in a list; the three Visibility flags control per-item
    /// buttons and all start collapsed.
    /// </summary>
    public class StocktakeListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
