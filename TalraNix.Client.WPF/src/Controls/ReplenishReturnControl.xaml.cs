/*
 * Shows replenish-return orders in a paged grid and opens tabs to create, view or edit them, with
 * audit and delete done in place. LoadOrders builds a query from the status, store, keyword and
 * date filters, fetches the whole matching list into _orders, and the pager shows one page of it
 * in GridOrders. A request counter lets only the latest load update the grid, so quick filter
 * changes drop older responses. Audit, delete and a finished edit all reload the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 补货退货单管理：列表 + 新建/编辑
    /// </summary>
    public partial class ReplenishReturnControl : UserControl
    {
        private PagerBar _pager;
        /// <summary>
        /// The full loaded list; GridOrders only ever holds one page of it, built by the pager
        /// callback below.
        /// </summary>
        public ObservableCollection<ReplenishReturnRow> _orders = new ObservableCollection<ReplenishReturnRow>();
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Increased by each LoadOrders call; a load that finds a different value after an await
        /// has been superseded and stops.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Stays false during InitializeComponent, so selection events raised while the XAML is
        /// built do not start a load.
        /// </summary>
        private bool _controlsReady;

        public ReplenishReturnControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // Both dates start empty, so the first load sends no date range.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            _pager = PagerBar.PlaceUnder(GridOrders);
            _pager.Attach(
                () => _orders.Count,
                (page, size) =>
                {
                    // Example: page 3 with size 20 skips 40 rows and shows rows 41 to 60 of
                    // _orders.
                    GridOrders.ItemsSource = _orders.Skip((page - 1) * size).Take(size).ToList();
                });
            // The store filter gets a callback that reloads the list.
            _storeFilter = new BackendStoreFilter(CmbStore, () => LoadOrders());
            // Loaded can fire again when the control is shown again, and each time starts a fresh
            // load.
            Loaded += async (s, e) => await LoadOrders();
        }

        private async Task LoadOrders()
        {
            // Returns until the constructor has built the store filter.
            if (!_controlsReady || _storeFilter == null) return;
            int requestId = ++_listRequestId;
            _orders.Clear();
            _pager?.Refresh();
            // The grid stays disabled until the current request finishes; a superseded request
            // leaves it to the newer one.
            GridOrders.IsEnabled = false;
            try
            {
                // The store list must be ready before StoreId is read below.
                await _storeFilter.EnsureLoadedAsync();
                if (requestId != _listRequestId) return;

                var statusTag = (CbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                var urlParams = new List<string>();
                // A missing tag or the "all" tag adds no status filter.
                if (statusTag != null && statusTag != "all")
                    urlParams.Add("status=" + statusTag);
                var storeId = _storeFilter.StoreId;
                // A store id of zero or less means all stores.
                if (storeId > 0) urlParams.Add("storeId=" + storeId);
                var kw = TxtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(kw)) urlParams.Add("keyword=" + Uri.EscapeDataString(kw));
                if (DpStart.SelectedDate.HasValue)
                    urlParams.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
                if (DpEnd.SelectedDate.HasValue)
                    urlParams.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
                // Example: status "0", store 5 and keyword "abc" give
                // "/api/replenish/returns?status=0&storeId=5&keyword=abc".
                string url = "/api/replenish/returns" + (urlParams.Count > 0 ? "?" + string.Join("&", urlParams) : "");

                var json = await ApiHelper.GetAsync(url, 10000);
                // Checked again after the fetch so a slow, older response cannot overwrite a newer
                // one.
                if (requestId != _listRequestId) return;
                var result = JObject.Parse(json);
                if (result.Value<bool>("success"))
                {
                    _orders.Clear();
                    if (result["data"] is JArray arr)
                    {
                        foreach (var item in arr)
                        {
                            // Missing numeric fields become 0 and missing text fields an empty
                            // string.
                            _orders.Add(new ReplenishReturnRow
                            {
                                Id               = ApiHelper.SafeGetInt(item["id"], 0),
                                OrderNo          = item["order_no"]?.ToString() ?? "",
                                StoreId          = ApiHelper.SafeGetInt(item["store_id"], 0),
                                StoreName        = item["store_name"]?.ToString() ?? "",
                                RepairOrderNo    = item["repair_order_no"]?.ToString() ?? "",
                                ItemCount        = ApiHelper.SafeGetInt(item["item_count"], 0),
                                TotalQuantity    = item["total_quantity"]?.Value<double?>() ?? 0.0,
                                Amount           = item["amount"]?.Value<decimal?>() ?? 0m,
                                AuditStatus      = ApiHelper.SafeGetInt(item["audit_status"], 0),
                                CreatedBy        = item["created_by"]?.ToString() ?? "",
                                CreatedAt        = item["created_at"]?.ToString() ?? "",
                                Remark           = item["remark"]?.ToString() ?? ""
                            });
                        }
                    }
                }
                else
                {
                    _orders.Clear();
                    string errMsg = result.Value<string>("error") ?? "未知错误";
                    MessageBox.Show("加载补货退货单失败：" + errMsg, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Runs after both a successful fetch and a server-reported failure; an exception
                // skips it.
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                // 仅在仍为当前这次请求时才弹窗（切店/切筛选时造成的连接关闭取消会被新请求覆盖）
                if (requestId == _listRequestId)
                    MessageBox.Show("加载补货退货单失败（可点击查询或刷新重试）：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only the current request re-enables the grid.
                if (requestId == _listRequestId) GridOrders.IsEnabled = true;
            }
        }

        /// <summary>
        /// LoadOrders is started here without awaiting; a later call supersedes it through the
        /// request id.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadOrders();

        private void CbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadOrders();
        private void BtnFilter_Click(object sender, RoutedEventArgs e) => LoadOrders();

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire before the combo box is set up or loaded, and that event
            // is ignored.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            // Fills DpStart and DpEnd from the chosen quick-date entry, and then the list reloads
            // with that range.
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadOrders();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            ListColumnSettings.ShowDialog(GridOrders, TableExportService.GridKey(GridOrders), "补货退货单");
        }

        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the keyword box runs the same query as the filter button.
            if (e.Key == System.Windows.Input.Key.Return) LoadOrders();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog(0, false);
        }

        private void GridOrders_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (GridOrders.SelectedItem is ReplenishReturnRow row)
                ShowEditDialog(row.Id, true);
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ReplenishReturnRow row)
                ShowEditDialog(row.Id, true);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ReplenishReturnRow row)
                ShowEditDialog(row.Id, false);
        }

        /// <summary>
        /// An id of 0 opens a blank new order; readOnly selects view instead of edit.
        /// </summary>
        private void ShowEditDialog(int id, bool readOnly)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            // Nothing opens when the control is not hosted in a MainWindow.
            if (mainWindow == null) return;
            // View and edit of one order share a key, and all new orders share one key. Example:
            // id 42 in edit mode gives "replenish_return_edit_42" with the title "编辑补货退货单".
            string tabKey = id > 0 ? $"replenish_return_edit_{id}" : "replenish_return_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "补货退货单";
            var ctrl = new ReplenishReturnEditControl(id, readOnly);
            // When the edit tab reports it is done, the shared helper handles the tab and runs a
            // reload of this list.
            ctrl.OnEditDone += success =>
                DocumentEditHelper.Finish(this, tabKey, title, "replenish_return", success,
                    () => LoadOrders());
            // Only editable tabs get the close-and-new hook, which opens another blank order
            // through this method.
            if (!readOnly)
                DocumentEditHelper.AttachCloseAndNew(ctrl,
                    () => ShowEditDialog(0, false));
            mainWindow.OpenCustomTab(tabKey, title, ctrl, "replenish_return");
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            // Buttons carry their row in Tag; a click without a row does nothing.
            if (!(sender is Button btn) || !(btn.Tag is ReplenishReturnRow row)) return;
            if (MessageBox.Show($"确定审核补货退货单 {row.OrderNo}？审核后不可修改。", "确认审核", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The audit request carries the current user's id and display name and the order
                // number.
                var body = JsonConvert.SerializeObject(new { UserId = CurrentSession.UserId, UserName = CurrentSession.DisplayName, OrderNo = row.OrderNo });
                var json = await ApiHelper.PostAsync($"/api/replenish/returns/{row.Id}/audit", body);
                var result = JObject.Parse(json);
                if (result.Value<bool>("success"))
                {
                    MessageBox.Show("审核成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The list is reloaded so the row shows its new status and loses its audit and
                    // delete buttons.
                    await LoadOrders();
                }
                else
                {
                    // The server's "message" is preferred, then "error", then a generic text.
                    MessageBox.Show("审核失败：" + (result.Value<string>("message") ?? result.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Network or parse errors are shown here, since an async void handler has no
                // caller to receive them.
                MessageBox.Show("审核失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is ReplenishReturnRow row)) return;
            if (MessageBox.Show($"确定删除补货退货单 {row.OrderNo}？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // The delete sends no body; the order is identified by the id in the path.
                var json = await ApiHelper.DeleteAsync($"/api/replenish/returns/{row.Id}", null);
                var result = JObject.Parse(json);
                if (result.Value<bool>("success"))
                {
                    MessageBox.Show("删除成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadOrders();
                }
                else
                {
                    MessageBox.Show("删除失败：" + (result.Value<string>("message") ?? result.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void ApplyTheme(bool isDark) { }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // GridOrders holds only the current page slice, so the whole loaded list is put in it
            // for the export and the pager restores the current page afterwards.
            try { GridOrders.ItemsSource = _orders.ToList(); TableExportService.ExportGrid(GridOrders); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { _pager?.Refresh(); }
        }
    }

    /// <summary>
    /// One list row as read from the server, plus display texts computed from its fields.
    /// </summary>
    public class ReplenishReturnRow : System.ComponentModel.INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string OrderNo { get; set; }
        public int StoreId { get; set; }
        public string StoreName { get; set; }
        public string RepairOrderNo { get; set; }
        public int ItemCount { get; set; }
        public double TotalQuantity { get; set; }
        public decimal Amount { get; set; }
        public int AuditStatus { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Only status 1 counts as audited; any other value shows as pending.
        /// </summary>
        public string StatusText => AuditStatus == 1 ? "已审核" : "待审核";
        public string ItemCountText => ItemCount + " 种";
        /// <summary>
        /// Drops trailing zeros and keeps at most four decimals: 2 gives "2", 3.5 gives "3.5",
        /// 1.23456 gives "1.2346".
        /// </summary>
        public string TotalQuantityText => TotalQuantity.ToString("0.####");
        /// <summary>
        /// Two decimals with the current culture's group separator, such as "1,234.50".
        /// </summary>
        public string AmountText => Amount.ToString("N2");
        /// <summary>
        /// Audit and delete buttons show only for rows that are not yet audited.
        /// </summary>
        public Visibility AuditVisibility => AuditStatus != 1 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DeleteVisibility => AuditStatus != 1 ? Visibility.Visible : Visibility.Collapsed;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
