/*
 * Lists sort orders from the backend in a paged grid and sends row actions back to it. LoadOrders
 * builds a query from status, sort type, store, keyword and dates, fetches the orders into _all,
 * and then ApplyPickStatusFilter copies the matching pick-status subset into _orders, which the
 * pager slices into the grid. The pick-status filter runs only on the client, so changing it never
 * refetches. A request counter drops responses from loads that a newer load has overtaken. Audit,
 * allocate and delete post to the backend and reload on success, while new, view and edit open
 * editor tabs in the main window.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public class SortOrderRow
    {
        public int Id { get; set; }
        public string OrderNo { get; set; }
        public string SortType { get; set; }
        public string SourceType { get; set; }
        public string SourceNos { get; set; }
        public int InStoreId { get; set; }
        public string InStoreName { get; set; }
        public int OutStoreId { get; set; }
        public string OutStoreName { get; set; }
        public string Status { get; set; }
        public string PickStatus { get; set; }
        public double TotalQty { get; set; }
        public double PickedQty { get; set; }
        public decimal TotalAmount { get; set; }
        public string OperatorName { get; set; }
        public string AuditorName { get; set; }
        public string Remark { get; set; }
        public string CreatedAt { get; set; }
        public int ItemCount { get; set; }
        /// <summary>
        /// Any value other than "sort", including null, shows the pick-style label.
        /// </summary>
        public string SortTypeText => SortType == "sort" ? "播种式" : "摘果式";
        public string SourceTypeText => SourceType == "replenish" ? "补货单" : "配送单";
        /// <summary>
        /// Anything but "approved" reads as pending, and EditVisibility below follows the same
        /// test.
        /// </summary>
        public string StatusText => Status == "approved" ? "已审核" : "待审核";
        public string PickStatusText
        {
            get
            {
                switch (PickStatus)
                {
                    case "picked": return "已拣完";
                    case "allocated": return "已分播";
                    // Unknown or missing pick statuses show as still picking.
                    default: return "拣货中";
                }
            }
        }
        public string ItemCountText => ItemCount.ToString() + " 种";
        /// <summary>
        /// "0.####" keeps up to four decimals and drops trailing zeros, so 3.0 shows as "3" and
        /// 2.50 as "2.5".
        /// </summary>
        public string TotalQtyText => TotalQty.ToString("0.####");
        public string PickedQtyText => PickedQty.ToString("0.####");
        /// <summary>
        /// Clamped at zero so over-picking shows no negative remainder: total 5 and picked 7 gives
        /// "0".
        /// </summary>
        public string RemainQtyText => Math.Max(0, TotalQty - PickedQty).ToString("0.####");
        public string AmountText => TotalAmount.ToString("N2");
        public Visibility EditVisibility => Status == "approved" ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// The allocate button appears only for sort-type orders, matching the allocate endpoint's
        /// purpose.
        /// </summary>
        public Visibility AllocateVisibility => SortType == "sort" ? Visibility.Visible : Visibility.Collapsed;
    }

    public partial class SortOrderControl : UserControl
    {
        /// <summary>
        /// The filtered list that the pager counts and pages. It is a subset of _all.
        /// </summary>
        private ObservableCollection<SortOrderRow> _orders = new ObservableCollection<SortOrderRow>();
        /// <summary>
        /// Every row from the last successful fetch, before the pick-status filter is applied.
        /// </summary>
        private List<SortOrderRow> _all = new List<SortOrderRow>();
        private PagerBar _pager;
        private Services.BackendStoreFilter _storeFilter;
        /// <summary>
        /// Incremented by each LoadOrders call. A load whose captured id no longer matches has been
        /// overtaken and must not touch the grid.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Set right after InitializeComponent, so selection-changed events raised while the XAML
        /// builds its combo boxes don't start loads.
        /// </summary>
        private bool _controlsReady;

        public SortOrderControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // With no dates, the first load sends no startDate or endDate.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;

            _pager = PagerBar.PlaceUnder(GridOrders);
            // The pager counts _orders and shows one slice of it. Page 3 with size 20 skips 40
            // rows and takes 20.
            _pager.Attach(() => _orders.Count, (page, size) =>
            {
                GridOrders.ItemsSource = _orders.Skip((page - 1) * size).Take(size).ToList();
            });
            // The store filter calls LoadOrders itself when the selected store changes.
            _storeFilter = new Services.BackendStoreFilter(CmbStore, () => LoadOrders());
            Loaded += async (s, e) => await LoadOrders();
        }

        private List<string> BuildFilterParts()
        {
            var parts = new List<string>();
            var st = (CbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // A tag of "all" or an empty tag means no filter, so no parameter is sent.
            if (!string.IsNullOrEmpty(st) && st != "all") parts.Add("status=" + st);
            var tp = (CbSortType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            if (!string.IsNullOrEmpty(tp) && tp != "all") parts.Add("sortType=" + tp);
            // The store only counts once the filter is ready. Otherwise 0 leaves storeId out.
            int storeId = _storeFilter?.IsReady == true ? _storeFilter.StoreId : 0;
            if (storeId > 0) parts.Add("storeId=" + storeId);
            string kw = TxtKeyword.Text?.Trim() ?? "";
            // Escaped so spaces and '&' can't break the query, for example "a b" becomes
            // keyword=a%20b.
            if (!string.IsNullOrEmpty(kw)) parts.Add("keyword=" + Uri.EscapeDataString(kw));
            if (DpStart.SelectedDate.HasValue) parts.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) parts.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            return parts;
        }

        /// <summary>
        /// Rebuilds _orders from _all using the pick-status tag, then resets and refreshes the
        /// pager so the grid shows the new subset.
        /// </summary>
        private void ApplyPickStatusFilter()
        {
            string ps = (CbPickStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            _orders.Clear();
            if (string.IsNullOrEmpty(ps) || ps == "all")
            {
                foreach (var o in _all) _orders.Add(o);
            }
            else
            {
                foreach (var o in _all)
                    if (o.PickStatus == ps)
                        _orders.Add(o);
            }
            if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
        }

        /// <summary>
        /// Clears the list, fetches with the current filters, parses each item into a row with
        /// defaults for missing fields, and then applies the pick-status filter. Only the newest
        /// call may show errors or re-enable the grid.
        /// </summary>
        private async Task LoadOrders()
        {
            if (!_controlsReady || _storeFilter == null) return;
            int requestId = ++_listRequestId;
            // The lists are emptied before the fetch, so the grid stays blank while the request is
            // in flight or if it fails.
            _all.Clear();
            _orders.Clear();
            _pager?.Refresh();
            GridOrders.IsEnabled = false;
            try
            {
                await _storeFilter.EnsureLoadedAsync();
                // Awaiting the store list can let a newer load start. In that case this one stops
                // before sending its request.
                if (requestId != _listRequestId) return;

                var filterParts = BuildFilterParts();
                var url = "/api/sort/orders" + (filterParts.Count > 0 ? "?" + string.Join("&", filterParts) : "");
                var response = await ApiHelper.GetAsync(url, 10000);
                if (requestId != _listRequestId) return;
                var result = JObject.Parse(response);
                // Only a literal true counts as success. A missing or false flag takes the error
                // branch.
                if (result.Value<bool?>("success") == true)
                {
                    // A data field that is not an array leaves the list empty without any message.
                    if (result["data"] is JArray arr)
                    {
                        foreach (var item in arr)
                        {
                            _all.Add(new SortOrderRow
                            {
                                Id = ApiHelper.SafeGetInt(item["id"], 0),
                                OrderNo = item.Value<string>("order_no") ?? "",
                                SortType = item.Value<string>("sort_type") ?? "pick",
                                SourceType = item.Value<string>("source_type") ?? "delivery",
                                SourceNos = item.Value<string>("source_nos") ?? "",
                                InStoreId = ApiHelper.SafeGetInt(item["in_store_id"], 0),
                                InStoreName = item.Value<string>("in_store_name") ?? "",
                                OutStoreId = ApiHelper.SafeGetInt(item["out_store_id"], 0),
                                OutStoreName = item.Value<string>("out_store_name") ?? "",
                                Status = item.Value<string>("status") ?? "pending",
                                PickStatus = item.Value<string>("pick_status") ?? "picking",
                                TotalQty = item.Value<double?>("total_qty") ?? 0,
                                PickedQty = item.Value<double?>("picked_qty") ?? 0,
                                TotalAmount = item.Value<decimal?>("total_amount") ?? 0,
                                OperatorName = item.Value<string>("operator_name") ?? "",
                                AuditorName = item.Value<string>("auditor_name") ?? "",
                                Remark = item.Value<string>("remark") ?? "",
                                CreatedAt = item.Value<string>("created_at") ?? "",
                                ItemCount = ApiHelper.SafeGetInt(item["item_count"], 0)
                            });
                        }
                    }
                }
                else
                {
                    MessageBox.Show("加载分拣单失败：" + (result.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // This also runs after a server-reported failure, so the pager is refreshed over
                // the emptied list.
                ApplyPickStatusFilter();
            }
            catch (Exception ex)
            {
                // A stale load fails silently, because the newer load owns the grid and its own
                // error reporting.
                if (requestId == _listRequestId)
                    MessageBox.Show("加载分拣单失败（可点击查询或刷新重试）：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (requestId == _listRequestId)
                    GridOrders.IsEnabled = true;
            }
        }

        /// <summary>
        /// The task isn't awaited here. LoadOrders catches exceptions from its request and parsing
        /// itself.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { LoadOrders(); }
        private void BtnFilter_Click(object sender, RoutedEventArgs e) { LoadOrders(); }
        private void CbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_controlsReady) LoadOrders(); }
        private void CbSortType_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_controlsReady) LoadOrders(); }
        /// <summary>
        /// Only re-filters the rows already loaded, with no new request.
        /// </summary>
        private void CbPickStatus_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_controlsReady) ApplyPickStatusFilter(); }
        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) LoadOrders(); }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the combo box has loaded, such as its
            // initial selection.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadOrders();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e) { ShowEditDialog(0, false); }

        private void GridOrders_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        { if (GridOrders.SelectedItem is SortOrderRow row) ShowEditDialog(row.Id, true); }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        { if ((sender as Button)?.Tag is SortOrderRow row) ShowEditDialog(row.Id, true); }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        { if ((sender as Button)?.Tag is SortOrderRow row) ShowEditDialog(row.Id, false); }

        /// <summary>
        /// Picking uses the same editable editor as editing.
        /// </summary>
        private void BtnPick_Click(object sender, RoutedEventArgs e)
        { if ((sender as Button)?.Tag is SortOrderRow row) ShowEditDialog(row.Id, false); }

        /// <summary>
        /// Opens an editor tab in the main window. An id of 0 means a new order. The tab key is
        /// distinct per order id, while all new orders share one key.
        /// </summary>
        private void ShowEditDialog(int id, bool readOnly)
        {
            if (!(Window.GetWindow(this) is MainWindow mainWindow)) return;
            string tabKey = id > 0 ? $"sort_order_edit_{id}" : "sort_order_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "分拣单";
            var editControl = new SortOrderEditControl(id, readOnly);
            // When editing finishes, the helper gets a callback that reloads this list.
            editControl.OnEditDone += success => DocumentEditHelper.Finish(
                this, tabKey, title, "sort_order", success, () => LoadOrders());
            // Only editable tabs get the close-and-new action, which opens a fresh new-order
            // editor.
            if (!readOnly)
                DocumentEditHelper.AttachCloseAndNew(editControl, () => ShowEditDialog(0, false));
            mainWindow.OpenCustomTab(tabKey, title, editControl, "sort_order");
        }

        /// <summary>
        /// Asks for confirmation, posts the current user as auditor, and reloads on success.
        /// Failure text uses "message" first, then "error".
        /// </summary>
        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.Tag is SortOrderRow row)) return;
            if (MessageBox.Show($"确定审核分拣单 {row.OrderNo}？审核后明细不可再修改，仍可继续登记拣货。",
                "确认审核", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var body = JsonConvert.SerializeObject(new { auditor = CurrentSession.DisplayName });
                var response = await ApiHelper.PostAsync($"/api/sort/orders/{row.Id}/audit", body);
                var result = JObject.Parse(response);
                if (result.Value<bool?>("success") == true)
                {
                    MessageBox.Show("审核成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadOrders();
                }
                else
                {
                    MessageBox.Show("审核失败：" + (result.Value<string>("message") ?? result.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex) { MessageBox.Show("审核失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Posts the current user as operator to the allocate endpoint. The reported count falls
        /// back to 0 if the response omits it.
        /// </summary>
        private async void BtnAllocate_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.Tag is SortOrderRow row)) return;
            if (MessageBox.Show($"确定按各门店需求分播分拣单 {row.OrderNo}？\n（把已拣到的数量分配到各目标门店）",
                "确认分播", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var body = JsonConvert.SerializeObject(new { @operator = CurrentSession.DisplayName });
                var response = await ApiHelper.PostAsync($"/api/sort/orders/{row.Id}/allocate", body);
                var result = JObject.Parse(response);
                if (result.Value<bool?>("success") == true)
                {
                    MessageBox.Show($"分播完成，共分配 {result.Value<int?>("count") ?? 0} 条需求", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadOrders();
                }
                else
                {
                    MessageBox.Show("分播失败：" + (result.Value<string>("message") ?? result.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex) { MessageBox.Show("分播失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Deletes after a warning prompt and reloads the list only when the server reports
        /// success.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.Tag is SortOrderRow row)) return;
            if (MessageBox.Show($"确定删除分拣单 {row.OrderNo}？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                var response = await ApiHelper.DeleteAsync($"/api/sort/orders/{row.Id}", null);
                var result = JObject.Parse(response);
                if (result.Value<bool?>("success") == true)
                {
                    MessageBox.Show("删除成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadOrders();
                }
                else
                {
                    MessageBox.Show("删除失败：" + (result.Value<string>("message") ?? result.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // GridOrders holds only the current page slice, so the whole loaded list is put in it
            // for the export and the pager restores the current page afterwards.
            try { GridOrders.ItemsSource = _orders.ToList(); TableExportService.ExportGrid(GridOrders); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { _pager?.Refresh(); }
        }

        public void ApplyTheme(bool isDark) { }
    }
}
