/*
 * Loads replenishment orders from /api/replenish/orders using status, store, keyword and date
 * filters, and pages them on the client by having a PagerBar slice _orders into GridOrders.
 * Refresh, the filter controls and completed edit, audit, delete or payment actions reload through
 * LoadOrders. Each load increments _listRequestId so that responses from older loads are dropped,
 * and it records its query string in _loadedFilter only when the load succeeds. Detail export
 * depends on that record: it exports only when the current filters match the last successful load,
 * and when they still match after the export response arrives. ReplenishOrderRow holds one order
 * and works out its display text when each property is read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    public partial class ReplenishOrderControl : UserControl
    {
        /// <summary>
        /// The full list from the last load. The grid is only given the slice for the current page,
        /// built from this list by the pager callback.
        /// </summary>
        public ObservableCollection<ReplenishOrderRow> _orders = new ObservableCollection<ReplenishOrderRow>();
        private PagerBar _pager;
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Incremented at the start of every load. Async code captures the value and compares it
        /// after each await, so a load or export that a newer load has overtaken stops quietly.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Query string of the last successful load. It is null while a load is running or after a
        /// failed one; an empty string means a successful load with no filters. Detail export
        /// compares against it.
        /// </summary>
        private string _loadedFilter;
        /// <summary>
        /// Set only after InitializeComponent, so LoadOrders ignores selection events that fire
        /// while the XAML is still building the controls.
        /// </summary>
        private bool _controlsReady;

        public ReplenishOrderControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // Clearing both pickers means the first load sends no date range.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;

            _pager = PagerBar.PlaceUnder(GridOrders);
            // The first callback gives the pager the total row count. The second renders a 1-based
            // page: page 3 with size 20 skips 40 rows and shows rows 41–60.
            _pager.Attach(() => _orders.Count, (page, size) =>
            {
                GridOrders.ItemsSource = _orders.Skip((page - 1) * size).Take(size).ToList();
            });

            // A change of store reloads the list; the first load waits in LoadOrders until the
            // store list is ready.
            _storeFilter = new BackendStoreFilter(CmbStore, () => LoadOrders());
            Loaded += async (s, e) => await LoadOrders();
        }

        /// <summary>
        /// Builds query parts in a fixed order (status, storeId, keyword, startDate, endDate). The
        /// order matters because export compares joined strings with _loadedFilter. Status "all" or
        /// a missing tag is left out, and so is a store id of 0 or less. For store 5 and keyword "
        /// a b ", the result joins to "storeId=5&amp;keyword=a%20b".
        /// </summary>
        private List<string> BuildFilterParts()
        {
            string status = (CbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            var parts = new List<string>();
            if (status != null && status != "all")
                parts.Add(string.Format("status={0}", status));
            int storeId = _storeFilter.StoreId;
            if (storeId > 0)
                parts.Add(string.Format("storeId={0}", storeId));
            var kw = TxtKeyword.Text?.Trim();
            if (!string.IsNullOrEmpty(kw))
                parts.Add(string.Format("keyword={0}", Uri.EscapeDataString(kw)));
            if (DpStart.SelectedDate.HasValue)
                parts.Add(string.Format("startDate={0}", DpStart.SelectedDate.Value.ToString("yyyy-MM-dd")));
            if (DpEnd.SelectedDate.HasValue)
                parts.Add(string.Format("endDate={0}", DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd")));
            return parts;
        }

        /// <summary>
        /// Exports line-level details for exactly the filter set the grid was last loaded with, and
        /// rejects the export if the filters or the list change while the request is running.
        /// </summary>
        private async void BtnExportDetail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Needs both a ready store filter and at least one successful load; _loadedFilter
                // is null during a load and after a failure.
                if (_storeFilter?.IsReady != true || _loadedFilter == null)
                    throw new InvalidOperationException("请先成功查询列表后再导出");
                string snapshot = string.Join("&", BuildFilterParts());
                // Catches filters that were edited in the UI but not queried yet, so the export
                // would not match what the grid shows.
                if (snapshot != _loadedFilter)
                    throw new InvalidOperationException("筛选已变化，请先查询后再导出");
                // Captured before the await so that a reload started during the export can be
                // detected.
                int requestId = _listRequestId;
                // The path already has "?export=1", so any filters are appended with "&".
                string path = "/api/replenish/orders?export=1" + (snapshot.Length > 0 ? "&" + snapshot : "");
                var resp = JObject.Parse(await ApiHelper.GetAsync(path, 10000));
                // Checks again after the await: a newer load or a filter change while waiting
                // makes the exported data stale.
                if (requestId != _listRequestId || snapshot != string.Join("&", BuildFilterParts()))
                    throw new InvalidOperationException("导出期间筛选已变化，请重新导出");
                if (!resp.Value<bool>("success"))
                {
                    MessageBox.Show(resp.Value<string>("error") ?? "导出失败，请稍后重试", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var rows = new List<string[]>();
                // A missing or non-array data field becomes an empty array and ends at the
                // "nothing to export" message below.
                var data = resp["data"] as JArray ?? new JArray();
                foreach (var o in data)
                {
                    // Column order must match the header array passed to ExportRows. An
                    // auditStatus of "1" is shown as approved and anything else as pending.
                    // Missing numbers become 0; quantity keeps up to four decimals, while price
                    // and amount keep two.
                    rows.Add(new[]
                    {
                        o["storeName"]?.ToString() ?? "",
                        o["orderNo"]?.ToString() ?? "",
                        o["createdAt"]?.ToString() ?? "",
                        o["auditStatus"]?.ToString() == "1" ? "已审核" : "待审核",
                        o["lineNo"]?.ToString() ?? "",
                        o["productCode"]?.ToString() ?? "",
                        o["productName"]?.ToString() ?? "",
                        o["unit"]?.ToString() ?? "",
                        (o["quantity"]?.Value<double?>() ?? 0).ToString("0.####"),
                        (o["price"]?.Value<double?>() ?? 0).ToString("0.00"),
                        (o["amount"]?.Value<double?>() ?? 0).ToString("0.00"),
                        o["sourceNo"]?.ToString() ?? "",
                        o["orderRemark"]?.ToString() ?? "",
                    });
                }

                if (rows.Count == 0)
                {
                    MessageBox.Show("当前筛选没有明细可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The file name carries a timestamp down to the second so repeated exports get
                // distinct names.
                TableExportService.ExportRows(
                    "补货单明细_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                    new[] { "门店", "单号", "制单时间", "状态", "行号", "商品编码", "商品名称", "单位", "数量", "单价", "金额", "关联单号", "备注" },
                    rows);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads the whole list for the current filters. The grid is disabled while it runs, and
        /// only the newest request may touch the list, the error dialogs or the grid state after an
        /// await.
        /// </summary>
        private async System.Threading.Tasks.Task LoadOrders()
        {
            if (!_controlsReady || _storeFilter == null)
                return;

            // Claims a new request id; any load still running sees its id replaced and returns
            // without applying its response.
            int requestId = ++_listRequestId;
            // Cleared before the request so export is blocked until this load succeeds.
            _loadedFilter = null;
            _orders.Clear();
            _pager?.Refresh();
            GridOrders.IsEnabled = false;

            try
            {
                // Waits for the store list so that StoreId in BuildFilterParts reflects a real
                // selection.
                await _storeFilter.EnsureLoadedAsync();
                // A newer load started while the stores were loading; that load now owns the list.
                if (requestId != _listRequestId)
                    return;

                var filterParts = BuildFilterParts();
                string query = string.Join("&", filterParts);
                string path = "/api/replenish/orders" + (query.Length > 0 ? "?" + query : "");
                string json = await ApiHelper.GetAsync(path, 10000);
                var result = JObject.Parse(json);
                // A newer load started during the request, so this response is discarded.
                if (requestId != _listRequestId)
                    return;

                if (result.Value<bool>("success"))
                {
                    _orders.Clear();
                    var data = result["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var o in data)
                        {
                            // The server sends snake_case fields. Status and AuditStatus both come
                            // from audit_status, and 1 means approved. Missing numbers fall back
                            // to 0 through SafeGetInt or the null-coalescing.
                            _orders.Add(new ReplenishOrderRow
                            {
                                Id = ApiHelper.SafeGetInt(o["id"]),
                                OrderNo = o["order_no"]?.ToString() ?? "",
                                StoreId = ApiHelper.SafeGetInt(o["store_id"]),
                                StoreName = o["store_name"]?.ToString() ?? "",
                                ItemCount = ApiHelper.SafeGetInt(o["item_count"]),
                                TotalQuantity = o["total_quantity"]?.Value<double?>() ?? 0,
                                AuditStatus = ApiHelper.SafeGetInt(o["audit_status"]),
                                Status = ApiHelper.SafeGetInt(o["audit_status"]) == 1 ? "approved" : "pending",
                                CreatedBy = o["created_by"]?.ToString() ?? "",
                                CreatedAt = o["created_at"]?.ToString() ?? "",
                                Remark = o["remark"]?.ToString() ?? "",
                                DeliveryDocCount = ApiHelper.SafeGetInt(o["delivery_doc_count"]),
                                Amount = o["amount"]?.Value<decimal?>() ?? 0,
                                PaidAmount = o["paid_amount"]?.Value<decimal?>() ?? 0,
                                PayStatus = ApiHelper.SafeGetInt(o["pay_status"]),
                                SentQuantity = o["sent_quantity"]?.Value<double?>() ?? 0,
                                RemainQuantity = o["remain_quantity"]?.Value<double?>() ?? 0,
                                SentAmount = o["sent_amount"]?.Value<decimal?>() ?? 0,
                            });
                        }
                    }
                }
                else
                {
                    _orders.Clear();
                    string err = result.Value<string>("error") ?? "未知错误";
                    MessageBox.Show("加载补货单失败：" + err, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // The pager is reset and redrawn so that the grid shows the new row count.
                if (_pager != null)
                {
                    _pager.Reset();
                    _pager.Refresh();
                }
                // Records the query only on success; a missing success field reads as null and
                // counts as failure.
                if (result.Value<bool?>("success") == true)
                    _loadedFilter = query;
            }
            catch (Exception ex)
            {
                // Errors from overtaken loads are swallowed so the user sees only failures of the
                // current filters.
                if (requestId == _listRequestId)
                    MessageBox.Show("加载补货单失败（可点击查询或刷新重试）：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only the newest load re-enables the grid; an overtaken load leaves that to the
                // load that replaced it.
                if (requestId == _listRequestId)
                    GridOrders.IsEnabled = true;
            }
        }

        /// <summary>
        /// The returned task is not awaited; LoadOrders shows its own error dialogs.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { LoadOrders(); }
        private void CbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e) { LoadOrders(); }
        private void BtnFilter_Click(object sender, RoutedEventArgs e) { LoadOrders(); }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the combo box is loaded, such as one set
            // during XAML initialization.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            // Sets both date pickers from the chosen preset index, and the reload that follows
            // reads them back through BuildFilterParts.
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadOrders();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            ListColumnSettings.ShowDialog(GridOrders, TableExportService.GridKey(GridOrders), "补货单");
        }
        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return) LoadOrders(); }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog(0, false);
        }

        private void GridOrders_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var row = GridOrders.SelectedItem as ReplenishOrderRow;
            if (row != null) ShowEditDialog(row.Id, true);
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var row = btn.Tag as ReplenishOrderRow;
            if (row != null) ShowEditDialog(row.Id, true);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var row = btn.Tag as ReplenishOrderRow;
            if (row != null) ShowEditDialog(row.Id, false);
        }

        /// <summary>
        /// Opens the order editor as a tab in MainWindow and does nothing when hosted in another
        /// window. The tab key includes the id, so each order gets its own key, and id 0 (a new
        /// order) uses one shared key. When editing ends, DocumentEditHelper.Finish receives a
        /// callback that reloads this list.
        /// </summary>
        private void ShowEditDialog(int id, bool readOnly)
        {
            var mw = Window.GetWindow(this) as MainWindow;
            if (mw == null) return;

            var tabKey = id > 0 ? $"replenish_order_edit_{id}" : "replenish_order_edit_new";
            var title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "补货单";

            var editControl = new ReplenishOrderEditControl(id, readOnly);
            editControl.OnEditDone += (success) =>
            {
                DocumentEditHelper.Finish(this, tabKey, title, "replenish_order", success, () => LoadOrders());
            };
            // Only editable tabs get the close-and-new action, which opens a fresh new-order tab
            // through this same method.
            if (!readOnly)
                DocumentEditHelper.AttachCloseAndNew(editControl, () => ShowEditDialog(0, false));
            mw.OpenCustomTab(tabKey, title, editControl, "replenish_order");
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var row = btn.Tag as ReplenishOrderRow;
            if (row == null) return;

            // The prompt states that an audited order can no longer be edited and can be picked up
            // by delivery documents.
            if (MessageBox.Show($"确定审核补货单 {row.OrderNo}？审核后不可修改，且可被配送单提取。", "确认审核", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // Sends the session user's id and display name; the display name goes as both
                // userName and checkedBy.
                var postData = JsonConvert.SerializeObject(new
                {
                    userId = CurrentSession.UserId,
                    userName = CurrentSession.DisplayName,
                    checkedBy = CurrentSession.DisplayName
                });
                string path = $"/api/replenish/orders/{row.Id}/audit";
                var response = JObject.Parse(await ApiHelper.PostAsync(path, postData));
                if (response.Value<bool>("success"))
                {
                    MessageBox.Show("审核成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadOrders();
                }
                else
                {
                    // The server's message field is preferred over error, with a generic fallback
                    // when both are missing.
                    MessageBox.Show("审核失败：" + (response.Value<string>("message") ?? response.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("审核失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPay_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var row = btn.Tag as ReplenishOrderRow;
            if (row == null) return;

            // The dialog receives the order amount and the amount already paid; it is modal, so
            // the list reloads only after it closes and only if a payment succeeded.
            var dlg = new ReplenishPayDialog(
                row.Id, row.OrderNo, row.StoreName, row.Amount, row.PaidAmount)
            {
                Owner = Window.GetWindow(this)
            };
            dlg.ShowDialog();
            if (dlg.PaySucceeded)
                LoadOrders();
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var row = btn.Tag as ReplenishOrderRow;
            if (row == null) return;

            if (MessageBox.Show($"确定删除补货单 {row.OrderNo}？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                string path = $"/api/replenish/orders/{row.Id}";
                var response = JObject.Parse(await ApiHelper.DeleteAsync(path));
                if (response.Value<bool>("success"))
                {
                    MessageBox.Show("删除成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadOrders();
                }
                else
                {
                    MessageBox.Show("删除失败：" + (response.Value<string>("message") ?? response.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Nothing in this control changes with the theme.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // GridOrders holds only the current page slice, so the whole loaded list is put in it
            // for the export and the pager restores the current page afterwards.
            try { GridOrders.ItemsSource = _orders.ToList(); TableExportService.ExportGrid(GridOrders); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { if (_pager != null) _pager.Refresh(); }
        }
    }

    /// <summary>
    /// One order row bound to the grid. The text and visibility properties are computed each time
    /// they are read from the stored fields.
    /// </summary>
    public class ReplenishOrderRow : System.ComponentModel.INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string OrderNo { get; set; }
        public int StoreId { get; set; }
        public string StoreName { get; set; }
        public int ItemCount { get; set; }
        public double TotalQuantity { get; set; }
        public int AuditStatus { get; set; }
        public string Status { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }
        public string Remark { get; set; }
        public int DeliveryDocCount { get; set; }
        public decimal Amount { get; set; }
        public decimal PaidAmount { get; set; }
        public int PayStatus { get; set; }
        /// <summary>已生成配送发货的数量</summary>
        public double SentQuantity { get; set; }
        /// <summary>剩余未发货数量（上限）</summary>
        public double RemainQuantity { get; set; }
        /// <summary>已发货金额</summary>
        public decimal SentAmount { get; set; }

        /// <summary>
        /// An AuditStatus of 1 means audited; any other value counts as pending.
        /// </summary>
        public string StatusText { get { return AuditStatus == 1 ? "已审核" : "待审核"; } }

        public string AmountText { get { return Amount.ToString("N2"); } }
        public string PaidText { get { return PaidAmount.ToString("N2"); } }
        public string SentAmountText { get { return SentAmount.ToString("N2"); } }
        public string SentQuantityText { get { return SentQuantity.ToString("0.####"); } }
        /// <summary>
        /// A negative remaining quantity is shown as 0.
        /// </summary>
        public string RemainQuantityText { get { return Math.Max(0, RemainQuantity).ToString("0.####"); } }

        /// <summary>
        /// Judges payment against SettleBase, which is SentAmount once anything has shipped and
        /// Amount otherwise. For Amount 100 and SentAmount 60: paid 59.9996 reaches 60 − 0.0005,
        /// giving fully paid; paid 30 gives partly paid; paid 0 gives unpaid. A base of 0 or less
        /// shows a dash.
        /// </summary>
        public string PayStatusText
        {
            get
            {
                var bal = SettleBase;
                if (bal <= 0) return "—";
                // The 0.0005 tolerance lets a payment that differs from the base only by rounding
                // count as fully paid.
                if (PaidAmount >= bal - 0.0005m) return "已付清";
                if (PaidAmount > 0) return "部分付";
                return "未付";
            }
        }

        public string ItemCountText { get { return ItemCount.ToString() + " 种"; } }
        public string TotalQuantityText { get { return TotalQuantity.ToString("0.####"); } }

        /// <summary>有发货用已发货金额，否则用单据金额</summary>
        private decimal SettleBase { get { return SentAmount > 0 ? SentAmount : Amount; } }

        /// <summary>发货状态：未提取 / 部分发 / 已发完</summary>
        public string DeliveryText
        {
            get
            {
                // An order with no delivery documents is not extracted, whatever its remaining
                // quantity.
                if (DeliveryDocCount <= 0) return "未提取";
                // A remaining quantity at or below 0.0001 counts as fully shipped, and negative
                // values are clamped to 0 first.
                if (Math.Max(0, RemainQuantity) <= 0.0001) return "已发完";
                return "部分发";
            }
        }

        /// <summary>
        /// The audit button shows only for orders that are not audited (AuditStatus other than 1).
        /// </summary>
        public Visibility AuditVisibility
        {
            get { return AuditStatus != 1 ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Deletion follows the same rule as auditing: once an order is audited, its delete button
        /// is hidden.
        /// </summary>
        public Visibility DeleteVisibility
        {
            get { return AuditStatus != 1 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
