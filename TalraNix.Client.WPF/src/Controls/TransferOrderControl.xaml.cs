/*
 * Lists transfer orders fetched from the backend and lets the user filter, page, open, audit,
 * delete and export them. LoadOrders builds a query from the status, date, store and keyword
 * controls, calls the orders endpoint and refills _orders, which holds every row of the last
 * successful load. PagerBar slices _orders into GridOrders one page at a time, so the grid never
 * holds the whole list except briefly during CSV export. Audit, delete and a finished edit tab all
 * end by calling LoadOrders again, so the list always reflects the server after a change.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 调拨单管理控件
    /// </summary>
    public partial class TransferOrderControl : UserControl
    {
        private string ApiBase() => TalraNix.Client.WPF.Services.ApiHelper.GetBaseUrl();
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private PagerBar _pager;
        private TalraNix.Client.WPF.Services.BackendStoreFilter _storeFilter;

        /// <summary>
        /// Holds every row from the last successful load; it is cleared and refilled only when the
        /// server reports success, and the grid only ever shows a page slice of it.
        /// </summary>
        public ObservableCollection<TransferOrderRow> _orders = new ObservableCollection<TransferOrderRow>();

        public TransferOrderControl()
        {
            InitializeComponent();

            // 初始化日期范围
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            _pager = PagerBar.PlaceUnder(GridOrders);
            // Pages are 1-based: page 3 with size 20 gives Skip(40).Take(20), rows 41 to 60;
            // ToList hands the grid a copy of the slice rather than the live collection.
            _pager.Attach(() => _orders.Count, (page, size) =>
            {
                GridOrders.ItemsSource = _orders.Skip((page - 1) * size).Take(size).ToList();
            });

            // Changing the store reloads the list; the task is discarded because LoadOrders shows
            // its own errors.
            _storeFilter = new TalraNix.Client.WPF.Services.BackendStoreFilter(CmbStore, () => _ = LoadOrders());
            this.Loaded += async (s, e) =>
            {
                await LoadOrders();
            };
        }

        #region 数据加载

        /// <summary>
        /// Builds the query string in a fixed order (status, startDate, endDate, storeId, keyword),
        /// fetches the orders, replaces _orders on success and then has the pager redraw the grid.
        /// </summary>
        private async Task LoadOrders()
        {
            try
            {
                string url = "/api/transfer/orders";
                // The selected item's Tag carries the status code; no selection or "all" adds no
                // status filter.
                string status = (CbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                if (status != null && status != "all")
                    url += $"?status={status}";
                if (DpStart.SelectedDate.HasValue)
                    url += $"{(url.Contains("?") ? "&" : "?")}startDate={DpStart.SelectedDate.Value:yyyy-MM-dd}";
                if (DpEnd.SelectedDate.HasValue)
                    url += $"{(url.Contains("?") ? "&" : "?")}endDate={DpEnd.SelectedDate.Value:yyyy-MM-dd}";
                // The store list is awaited first so StoreId is read after it is known; a StoreId
                // of zero or less sends no store filter.
                await _storeFilter.EnsureLoadedAsync();
                if (_storeFilter.StoreId > 0)
                    url += $"{(url.Contains("?") ? "&" : "?")}storeId={_storeFilter.StoreId}";
                string kw = TxtKeyword.Text?.Trim();
                if (!string.IsNullOrEmpty(kw))
                    url += $"{(url.Contains("?") ? "&" : "?")}keyword={Uri.EscapeDataString(kw)}";

                string resultJson = await TalraNix.Client.WPF.Services.ApiHelper.GetAsync(url, 10000);
                JObject result = JObject.Parse(resultJson);

                if (result.Value<bool>("success"))
                {
                    _orders.Clear();
                    var data = result.Value<JArray>("data");
                    // If the success response has no data array, the loop throws and the catch
                    // below shows the load-failed message with _orders already cleared.
                    foreach (var item in data)
                    {
                        // Missing text fields become empty strings and a missing status becomes
                        // "pending", so such rows show the pending text and the audit and delete
                        // buttons.
                        _orders.Add(new TransferOrderRow
                        {
                            Id = item.Value<int>("id"),
                            DocumentNo = item.Value<string>("document_no") ?? "",
                            OutStoreId = item.Value<int>("out_store_id"),
                            OutStoreName = item.Value<string>("out_store_name") ?? "",
                            InStoreId = item.Value<int>("in_store_id"),
                            InStoreName = item.Value<string>("in_store_name") ?? "",
                            Status = item.Value<string>("status") ?? "pending",
                            OperatorName = item.Value<string>("operator_name") ?? "",
                            CreatedAt = item.Value<string>("created_at") ?? "",
                            Remark = item.Value<string>("remark") ?? "",
                            ItemCount = item.Value<int>("item_count"),
                            TotalQuantity = item.Value<double>("total_quantity"),
                        });
                    }
                }
                // This also runs when success is false, so the grid is redrawn from whatever
                // _orders still holds.
                _pager?.Reset(); _pager?.Refresh();
                // GridOrders.ItemsSource 由 PagerBar 刷新时设置
            }
            catch (Exception ex)
            {
                // Network, parse and store-filter errors all end here as one message box; nothing
                // is rethrown.
                MessageBox.Show($"加载调拨单失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 事件处理

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Fire-and-forget is used here because LoadOrders catches its own exceptions.
            _ = LoadOrders();
        }

        private void CbStatus_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _ = LoadOrders();
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadOrders();
        }

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter starts a search; typing alone does not reload.
            if (e.Key == System.Windows.Input.Key.Return)
                _ = LoadOrders();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Id 0 opens an empty "new" document.
            ShowEditDialog(0);
        }

        private void GridOrders_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking a row opens it read-only, the same as the View button.
            if (GridOrders.SelectedItem is TransferOrderRow row)
                ShowEditDialog(row.Id, true);
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            // Each row's buttons carry their TransferOrderRow in Tag; a click without one does
            // nothing.
            if ((sender as Button)?.Tag is TransferOrderRow row)
                ShowEditDialog(row.Id, true);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is TransferOrderRow row)
                ShowEditDialog(row.Id, false);
        }

        /// <summary>
        /// 以多文档标签页打开调拨单详情
        /// </summary>
        private void ShowEditDialog(int id, bool readOnly = false)
        {
            // Outside MainWindow there is no tab host, so nothing opens.
            var main = Window.GetWindow(this) as Views.MainWindow;
            if (main == null) return;

            // The tab key is built from the order id, and every new document shares the single
            // "new" key.
            string tabKey = id > 0 ? $"transfer_order_edit_{id}" : "transfer_order_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "调拨单";

            var editControl = new DeliveryTransferEditControl("transfer", id, readOnly);
            // When the edit tab finishes, the helper receives the same key, title and a reload
            // callback so this list refreshes after a save.
            editControl.OnEditDone += (success) =>
                DocumentEditHelper.Finish(this, tabKey, title, "transfer_order", success,
                    () => _ = LoadOrders());
            // Only editable tabs get the close-and-new action, which opens a fresh new-order tab
            // through this same method.
            if (!readOnly)
                DocumentEditHelper.AttachCloseAndNew(editControl, () => ShowEditDialog(0));
            main.OpenCustomTab(tabKey, title, editControl, "transfer_order");
        }

        #endregion

        #region 审核 / 删除

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not TransferOrderRow row) return;

            // Any answer other than Yes aborts before a request is sent.
            if (MessageBox.Show($"确定审核调拨单 {row.DocumentNo}？审核后不可撤销。", "确认审核",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // The anonymous object's member names become the JSON keys, so they must stay in
                // snake_case as written.
                var auditBody = new { auditor_id = CurrentSession.UserId, auditor_name = CurrentSession.DisplayName, document_no = row.DocumentNo };
                string body = JsonConvert.SerializeObject(auditBody);
                string resultJson = await TalraNix.Client.WPF.Services.ApiHelper.PostAsync($"/api/transfer/orders/{row.Id}/audit", body);
                JObject result = JObject.Parse(resultJson);

                if (result.Value<bool>("success"))
                {
                    MessageBox.Show("审核成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloading picks up the new status, which hides this row's audit and delete
                    // buttons.
                    await LoadOrders();
                }
                else
                {
                    // A failed response uses the server's message, falling back to a generic one
                    // when it has none.
                    MessageBox.Show($"审核失败：{result.Value<string>("message") ?? "未知错误"}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"审核失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not TransferOrderRow row) return;

            if (MessageBox.Show($"确定删除调拨单 {row.DocumentNo}？", "确认删除",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                string resultJson = await TalraNix.Client.WPF.Services.ApiHelper.DeleteAsync($"/api/transfer/orders/{row.Id}", null);
                JObject result = JObject.Parse(resultJson);

                if (result.Value<bool>("success"))
                {
                    MessageBox.Show("删除成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    // After a delete, the list is fetched again so the deleted order disappears
                    // from _orders and the page.
                    await LoadOrders();
                }
                else
                {
                    MessageBox.Show($"删除失败：{result.Value<string>("message") ?? "未知错误"}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 主题适配

        public void ApplyTheme(bool isDark)
        {
        }

        private void UpdateGridTheme(bool isDark)
        {
            if (GridOrders.ItemsSource != null)
            {
                var tmp = GridOrders.ItemsSource;
                // Clearing and restoring ItemsSource makes the grid rebuild its rows from the same
                // slice.
                GridOrders.ItemsSource = null;
                GridOrders.ItemsSource = tmp;
            }
        }

        #endregion
        #region CSV导出
        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // GridOrders holds only the current page slice, so the whole loaded list is put in it
            // for the export and the pager restores the current page afterwards.
            try { GridOrders.ItemsSource = _orders.ToList(); TalraNix.Client.WPF.Services.TableExportService.ExportGrid(GridOrders); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { _pager?.Refresh(); }
        }
        #endregion
    }

    #region 数据模型

    /// <summary>
    /// 调拨单行数据
    /// </summary>
    public class TransferOrderRow : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; }
        public int OutStoreId { get; set; }
        public string OutStoreName { get; set; }
        public int InStoreId { get; set; }
        public string InStoreName { get; set; }
        public string Status { get; set; }
        public string OperatorName { get; set; }
        public string CreatedAt { get; set; }
        public string Remark { get; set; }
        public int ItemCount { get; set; }
        public double TotalQuantity { get; set; }

        /// <summary>
        /// Any status other than "approved", including an empty one, is shown as pending.
        /// </summary>
        public string StatusText => Status == "approved" ? "已审核" : "待审核";
        public string ItemCountText => $"{ItemCount} 种";
        /// <summary>
        /// The "0.##" format drops trailing zeros: 3 shows as "3", 2.5 as "2.5", 2.456 as "2.46".
        /// </summary>
        public string TotalQuantityText => TotalQuantity.ToString("0.##");
        /// <summary>
        /// Audit and delete are offered only for "pending" orders; an approved or other status
        /// hides both.
        /// </summary>
        public Visibility AuditVisibility => Status == "pending" ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DeleteVisibility => Status == "pending" ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// 调拨单明细行数据
    /// </summary>
    public class TransferItemRow : INotifyPropertyChanged
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }

        public string QuantityText
        {
            // The getter uses the same "0.##" format as the order totals.
            get => Quantity.ToString("0.##");
            set
            {
                // Text that does not parse sets Quantity to 0, because TryParse outputs 0 on
                // failure.
                double.TryParse(value, out double v);
                Quantity = v;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    #endregion
}
