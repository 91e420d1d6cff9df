/*
 * Lets the user browse and search purchase receipt orders on the server, choose one, and load its
 * remaining lines for a replenishment order. LoadPage fetches one page of pickable-orders,
 * filtered by the store id unless the all-stores scope is chosen or the id is not positive. It
 * shares _loading, _requestId and _closed with the event handlers, so only a current reply updates
 * the grid and nothing runs after close. A store-scoped search without keyword that finds nothing
 * switches the scope once to all stores. ConfirmPick pages through pickable-items for the chosen
 * order, keeps rows with quantity left, and fills PickedLines, PickedDocumentNo and
 * PickedDocumentNos before closing with DialogResult true.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 引用采购入库单（做补货单的一种来源）：浏览和搜索采购服务器上的入库单，
    /// 选中一张后把它的可引用明细读出来交给补货单。
    /// 默认只看要货门店的单据；要货门店没有可引用单据时自动切到「全部获准门店」。
    /// 列表：服务器 /api/purchase/pickable-orders（分页）；
    /// 明细：服务器 /api/purchase/pickable-items（按单，分页读取）。
    /// </summary>
    public partial class PurchaseOrderPickDialog : Window
    {
        /// <summary>
        /// Orders per list page. TotalPages rounds up, e.g. 31 orders give (31 + 14) / 15 = 3
        /// pages.
        /// </summary>
        private const int PageSize = 15;
        /// <summary>分页读取入库单明细时单次取回的行数</summary>
        private const int DetailPageSize = 200;

        private readonly int _storeId;
        private readonly string _storeName;
        /// <summary>
        /// Bound to the grid once in the constructor. Each load clears and refills this collection
        /// instead of replacing ItemsSource.
        /// </summary>
        private readonly ObservableCollection<OrderRow> _rows = new ObservableCollection<OrderRow>();

        private int _page = 1;
        private int _total;
        /// <summary>
        /// Incremented for every list request and again on close. A reply is applied only while its
        /// captured number still equals this value, so replies to superseded or closed requests are
        /// dropped.
        /// </summary>
        private int _requestId;
        /// <summary>
        /// True while a list request is in flight. LoadPage refuses to start another, and the
        /// confirm button and ConfirmPick stay inactive.
        /// </summary>
        private bool _loading;
        private bool _closed;
        /// <summary>
        /// Set once the automatic switch to all stores has happened, so it happens at most once.
        /// The search button and Enter reset it.
        /// </summary>
        private bool _appliedScopeFallback;

        /// <summary>确认后的引用行（调用方取走）</summary>
        public List<DeliveryPickLine> PickedLines { get; } = new List<DeliveryPickLine>();
        /// <summary>确认时选中的那张入库单号</summary>
        public string PickedDocumentNo { get; private set; } = "";

        /// <summary>本次挑选的所有采购单号。</summary>
        public List<string> PickedDocumentNos { get; } = new List<string>();

        public PurchaseOrderPickDialog(int storeId, string storeName)
        {
            InitializeComponent();
            _storeId = storeId;
            _storeName = storeName ?? "";
            // A null or empty store name shows the all-stores text in the label.
            LblStore.Text = "要货门店：" + (string.IsNullOrEmpty(_storeName) ? "全部" : _storeName);
            // This runs before Loaded, and CmbScope_SelectionChanged ignores changes until
            // IsLoaded, so no request starts here.
            CmbScope.SelectedIndex = 0;
            GridOrders.ItemsSource = _rows;
            GridOrders.SelectionChanged += (s, e) => UpdateConfirmState();
            Loaded += OnLoaded;
            // Bumping _requestId makes any pending reply fail its request check. _closed stops
            // later loads and UI updates.
            Closed += (s, e) => { _closed = true; _requestId++; };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyTheme(MainWindow.CurrentIsDarkMode);
            // The first page is requested only after the window has loaded, so the controls
            // LoadPage touches exist.
            LoadPage(1);
        }

        // ------------------------------------------------------------------
        // 数据加载
        // ------------------------------------------------------------------

        private bool AllStores => (CmbScope.SelectedItem as ComboBoxItem)?.Tag as string == "all";

        private async void LoadPage(int page)
        {
            // Overlapping calls are rejected, not queued, and pages below 1 become 1. A page past
            // the end is sent as is; UpdatePager then pulls _page back to the last page.
            if (_closed || _loading) return;
            if (page < 1) page = 1;

            // 每次请求递增编号，过期的响应直接丢弃
            var request = ++_requestId;
            _loading = true;
            SetBusy(true);
            SetStatus("正在加载…", false);

            // 0 means no storeId parameter at all, which also happens when the dialog was opened
            // with a store id of 0 or less.
            int scopeStore = AllStores ? 0 : _storeId;
            string keyword = (TxtSearch.Text ?? "").Trim();
            try
            {
                // Empty keyword and store filters are left out of the query. The keyword is
                // URL-escaped so spaces and symbols survive.
                string data = await ApiHelper.GetAsync(
                    "/api/purchase/pickable-orders?page=" + page + "&pageSize=" + PageSize
                    + (scopeStore > 0 ? "&storeId=" + scopeStore : "")
                    + (keyword.Length > 0 ? "&keyword=" + Uri.EscapeDataString(keyword) : ""), 20000);
                // After the await the window may have closed or a newer request may have started.
                // Either way this reply is ignored, and the finally block leaves _loading and the
                // buttons alone.
                if (_closed || request != _requestId) return;

                var json = JObject.Parse(data);
                // A missing or false success flag becomes an exception, so the catch shows the
                // server's error or message text.
                if (!(json["success"]?.Value<bool>() ?? false))
                {
                    throw new InvalidOperationException(
                        json["error"]?.ToString() ?? json["message"]?.ToString() ?? "读取失败");
                }
                int total = ApiHelper.SafeGetInt(json["total"], 0);
                var rows = new List<OrderRow>();
                if (json["data"] is JArray arr)
                {
                    foreach (var it in arr) rows.Add(OrderRow.From(it));
                }

                // 要货门店暂无可引用单据时，切到「全部获准门店」
                if (!_appliedScopeFallback && !AllStores && scopeStore > 0 && total == 0
                    && keyword.Length == 0)
                {
                    // Only a store-scoped load without keyword that returns zero orders switches
                    // scope. A keyword with no hits keeps the store scope and shows the no-match
                    // message instead.
                    _appliedScopeFallback = true;
                    // Cleared here because both CmbScope_SelectionChanged and LoadPage refuse to
                    // run while _loading is true.
                    _loading = false;
                    CmbScope.SelectedIndex = 1;   // 触发 LoadPage(1)
                    SetStatus("要货门店没有可引用的入库单，已切换为「全部获准门店」", false);
                    // The selection change above has normally already started the new request and
                    // set _loading, so this call then returns at once. The old call's finally sees
                    // a newer _requestId and leaves the state alone.
                    LoadPage(1);
                    return;
                }

                // Page state is committed only for a current, successful reply.
                _total = total;
                _page = page;
                _rows.Clear();
                foreach (var r in rows) _rows.Add(r);
                // May still clamp _page when the requested page lies past the new total.
                UpdatePager();
                UpdateConfirmState();
                string scopeDesc = AllStores ? "（全部获准门店）" : "";
                LblCount.Text = string.Format("共 {0} 张入库单可引用{1}", _total, scopeDesc);
                SetStatus(_total == 0
                    ? (keyword.Length > 0 ? "没有匹配的入库单，可换个关键词或切换范围" : "没有可引用的采购入库单")
                    : "",
                    false);
            }
            catch (Exception ex)
            {
                // On failure the grid is emptied and _total set to 0. TotalPages is then 1, so
                // UpdatePager pulls _page back to 1 and Retry reloads page 1, not the page that
                // failed.
                if (_closed || request != _requestId) return;
                _rows.Clear();
                _total = 0;
                UpdatePager();
                UpdateConfirmState();
                LblCount.Text = "";
                SetStatus("加载失败：" + ex.Message + "；请点「重试」", true);
                // SetBusy(false) in the finally block does not hide Retry. Only the next
                // SetBusy(true) collapses it.
                BtnRetry.Visibility = Visibility.Visible;
            }
            finally
            {
                // 只有仍是本次请求时才解除占位——被新请求取代时解除会让「上一页/下一页」复活。
                if (!_closed && request == _requestId)
                {
                    _loading = false;
                    SetBusy(false);
                    // Recomputed here because the UpdateConfirmState calls in try and catch ran
                    // while _loading was still true.
                    UpdateConfirmState();
                }
            }
        }

        /// <summary>加载中：搜索框、范围、搜索和翻页按钮停用并收起「重试」；空闲：恢复。</summary>
        private void SetBusy(bool busy)
        {
            TxtSearch.IsEnabled = !busy;
            CmbScope.IsEnabled = !busy;
            BtnSearch.IsEnabled = !busy;
            // Uses _page and _total from the last committed load, so the pager reflects the
            // previous result while busy ends.
            BtnPrev.IsEnabled = !busy && _page > 1;
            BtnNext.IsEnabled = !busy && _page < TotalPages;
            if (busy) BtnRetry.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Never below 1, even with no orders, so clamping always has a valid last page. The label
        /// shows 0/0 in that case instead.
        /// </summary>
        private int TotalPages => _total > 0 ? (_total + PageSize - 1) / PageSize : 1;

        private void UpdatePager()
        {
            int totalPages = TotalPages;
            if (_page > totalPages) _page = totalPages;
            LblPage.Text = string.Format("每页 {0} 张 · 第 {1}/{2} 页",
                PageSize, _total == 0 ? 0 : _page, _total == 0 ? 0 : totalPages);
            BtnPrev.IsEnabled = !_loading && _page > 1;
            BtnNext.IsEnabled = !_loading && _page < totalPages;
        }

        private void SetStatus(string text, bool isError)
        {
            LblStatus.Text = text ?? "";
            // FindResource throws if either brush key is missing.
            LblStatus.Foreground = isError
                ? (Brush)FindResource("Danger")
                : (Brush)FindResource("TextSecondary");
        }

        private void UpdateConfirmState()
        {
            // Needs an idle list and a selected order row.
            BtnConfirm.IsEnabled = !_loading && GridOrders.SelectedItem is OrderRow;
        }

        // ------------------------------------------------------------------
        // 按钮事件
        // ------------------------------------------------------------------

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // A new search re-arms the one-time switch to all stores and always starts at page 1.
            _appliedScopeFallback = false;
            LoadPage(1);
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e) => LoadPage(_page);

        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            _appliedScopeFallback = false;
            LoadPage(1);
        }

        private void CmbScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the constructor's initial selection and any change made while a page is
            // loading. The fallback clears _loading first, so its own change does start a load.
            if (!IsLoaded || _loading) return;
            LoadPage(1);
        }

        /// <summary>
        /// The pager buttons are disabled at the ends; LoadPage also clamps pages below 1.
        /// </summary>
        private void BtnPrev_Click(object sender, RoutedEventArgs e) => LoadPage(_page - 1);

        private void BtnNext_Click(object sender, RoutedEventArgs e) => LoadPage(_page + 1);

        /// <summary>
        /// A double-click can reach ConfirmPick while the confirm button is disabled, so
        /// ConfirmPick repeats the _loading and selection checks.
        /// </summary>
        private void GridOrders_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ConfirmPick();

        private void BtnConfirm_Click(object sender, RoutedEventArgs e) => ConfirmPick();

        private async void ConfirmPick()
        {
            if (_loading) return;
            if (!(GridOrders.SelectedItem is OrderRow row))
            {
                MessageBox.Show("请先选择一张采购入库单", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled and relabelled while the detail pages load. The finally block
            // restores the label and recomputes its state.
            BtnConfirm.IsEnabled = false;
            BtnConfirm.Content = "正在引用...";
            SetStatus("正在读取「" + row.DocumentNo + "」的可引用明细…", false);
            try
            {
                var lines = await LoadOrderItemsAsync(row);
                // If the window closed during the await, nothing is written to the Picked
                // properties.
                if (_closed) return;
                if (lines.Count == 0)
                {
                    // 读到了明细但这些行都已被配送单/补货单占用
                    SetStatus("「" + row.DocumentNo + "」没有可引用的明细（可能已被配送单/补货单占用）",
                        isError: true);
                    MessageBox.Show("该入库单没有可引用的明细，可能已被配送单或补货单占用。", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Only a non-empty result commits. Lines are appended to PickedLines, and the
                // document number replaces any earlier entries.
                PickedLines.AddRange(lines);
                PickedDocumentNos.Clear();
                PickedDocumentNos.Add(row.DocumentNo);
                PickedDocumentNo = row.DocumentNo;
                // Setting DialogResult to true closes the dialog with a positive result for the
                // caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                if (_closed) return;
                SetStatus("加载入库明细失败：" + ex.Message + "；请重试", isError: true);
                MessageBox.Show("加载入库明细失败：" + ex.Message, "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                if (!_closed)
                {
                    BtnConfirm.Content = "引用到补货单";
                    UpdateConfirmState();
                }
            }
        }

        /// <summary>
        /// 逐页读取指定采购入库单的可引用明细（/api/purchase/pickable-items 按单、每页 200 行）。
        /// 只取可引用（剩余数量 &gt; 0）的行，带入的数量是可引用剩余数；读满总数或遇到空页为止，
        /// 另设 50 页上限兜底防死循环。
        /// </summary>
        private async Task<List<DeliveryPickLine>> LoadOrderItemsAsync(OrderRow row)
        {
            var lines = new List<DeliveryPickLine>();
            const int MaxPages = 50;

            int page = 1;
            // Stops at the first of: a missing or empty data array, the kept line count reaching
            // the server total, or 50 pages (10,000 rows at 200 per page).
            while (page <= MaxPages)
            {
                var json = JObject.Parse(await ApiHelper.GetAsync(
                    "/api/purchase/pickable-items?page=" + page + "&pageSize=" + DetailPageSize
                    + "&orderId=" + row.OrderId, 20000));
                if (!(json["success"]?.Value<bool>() ?? false))
                {
                    throw new InvalidOperationException(
                        json["error"]?.ToString() ?? json["message"]?.ToString() ?? "读取失败");
                }
                // total is compared with kept lines, not rows read. Example: total 250, page 1 has
                // 200 rows of which 10 are used up, leaving 190 kept; page 2 adds 50 for 240; page
                // 3 is empty, so the loop ends.
                int total = ApiHelper.SafeGetInt(json["total"], 0);
                if (!(json["data"] is JArray arr) || arr.Count == 0) break;

                foreach (var it in arr)
                {
                    // 没有 remainQty 字段时，退回 quantity - deliveredQty
                    double qty = ApiHelper.SafeGetDouble(it["quantity"], 0);
                    double deliveredQty = ApiHelper.SafeGetDouble(it["deliveredQty"], 0);
                    // Example: quantity 10 and deliveredQty 3 with no remainQty give 7. A present
                    // remainQty wins even if it disagrees, and a negative difference floors at 0
                    // so the row is skipped.
                    double remain = it["remainQty"] != null
                        ? ApiHelper.SafeGetDouble(it["remainQty"], 0)
                        : Math.Max(0, qty - deliveredQty);
                    if (remain <= 0) continue;
                    lines.Add(new DeliveryPickLine
                    {
                        SourceNo = it.Value<string>("documentNo") ?? row.DocumentNo,
                        SourceItemId = ApiHelper.SafeGetInt(it["itemId"], 0),
                        ProductId = ApiHelper.SafeGetInt(it["productId"], 0),
                        ProductCode = it.Value<string>("productCode") ?? "",
                        ProductName = it.Value<string>("productName") ?? "",
                        Barcode = it.Value<string>("barcode") ?? "",
                        CategoryName = it.Value<string>("category") ?? "",
                        Unit = it.Value<string>("unit") ?? "",
                        Quantity = (decimal)Math.Round(remain, 4)
                    });
                }

                if (lines.Count >= total) break;
                page++;
            }
            return lines;
        }

        /// <summary>
        /// Closes the dialog with a false result, leaving PickedLines empty.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // ------------------------------------------------------------------
        // 主题
        // ------------------------------------------------------------------

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>入库单列表的一行</summary>
        private class OrderRow
        {
            public int OrderId { get; set; }
            public string DocumentNo { get; set; } = "";
            public string SupplierName { get; set; } = "";
            public string StoreName { get; set; } = "";
            public string CreatedAt { get; set; } = "";
            public int LineCount { get; set; }
            public double RemainQty { get; set; }

            /// <summary>
            /// Up to four decimals with trailing zeros dropped, e.g. 12.5 shows as 12.5 and 3.0 as
            /// 3.
            /// </summary>
            public string RemainText => RemainQty.ToString("0.####");

            /// <summary>
            /// Missing fields become 0 or empty strings through the SafeGet defaults and ?? "",
            /// never null.
            /// </summary>
            public static OrderRow From(JToken it)
            {
                return new OrderRow
                {
                    OrderId = ApiHelper.SafeGetInt(it["orderId"], 0),
                    DocumentNo = it.Value<string>("documentNo") ?? "",
                    SupplierName = it.Value<string>("supplierName") ?? "",
                    StoreName = it.Value<string>("storeName") ?? "",
                    CreatedAt = it.Value<string>("createdAt") ?? "",
                    LineCount = ApiHelper.SafeGetInt(it["lineCount"], 0),
                    RemainQty = ApiHelper.SafeGetDouble(it["remainQty"], 0)
                };
            }
        }
    }
}
