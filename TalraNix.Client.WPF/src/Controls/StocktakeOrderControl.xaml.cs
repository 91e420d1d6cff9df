/*
 * Loads stocktake orders from the backend for the chosen status, store, keyword and date range,
 * pages them locally, and opens tabs to view, edit or create orders. Filter changes and the query
 * and refresh buttons all call LoadData, which rebuilds the full row list and hands it to the
 * pager; the pager slices that list into the grid on each refresh. A request counter ensures that
 * only the newest load writes rows, shows errors or re-enables the grid. Audit and delete ask for
 * confirmation, call the backend and reload on success.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class StocktakeOrderControl : UserControl
    {
        /// <summary>
        /// Reads the row count and renders pages through the two callbacks given in the
        /// constructor.
        /// </summary>
        private PagerBar _pager;
        /// <summary>
        /// Full result of the latest load; the grid only ever shows one page slice of it. It is
        /// cleared when a load starts and replaced by a new list when the load completes.
        /// </summary>
        private List<StocktakeListItem> _rows = new List<StocktakeListItem>();
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Bumped by every LoadData call; a load whose captured id no longer matches has been
        /// superseded and discards its result.
        /// </summary>
        private int _listRequestId;

        public StocktakeOrderControl()
        {
            InitializeComponent();
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            _pager = PagerBar.PlaceUnder(DgvOrders);
            _pager.Attach(() => _rows.Count,
                (page, size) =>
                {
                    // Pages are 1-based: page 3 with size 20 skips 40 rows and shows rows 41 to
                    // 60.
                    DgvOrders.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList();
                });

            // The empty first entry means no status filter and is sent as an empty status=
            // parameter.
            CmbStatus.Items.Add("");
            CmbStatus.Items.Add("pending");
            CmbStatus.Items.Add("approved");
            CmbStatus.SelectedIndex = 0;
            _storeFilter = new BackendStoreFilter(CmbStore, LoadData);
            LoadData();
        }
        private async void LoadData()
        {
            // Setting SelectedIndex in the constructor raises SelectionChanged before the store
            // filter exists; this return makes that early call a no-op.
            if (_storeFilter == null)
                return;

            int requestId = ++_listRequestId;
            // Clearing and refreshing first empties the grid, and disabling it blocks row buttons
            // while the request runs.
            _rows.Clear();
            _pager?.Refresh();
            DgvOrders.IsEnabled = false;
            try
            {
                await _storeFilter.EnsureLoadedAsync();
                // Each await can let a newer load start, so the id is rechecked after it and a
                // stale load stops here.
                if (requestId != _listRequestId)
                    return;

                string status = CmbStatus.SelectedItem?.ToString() ?? "";
                int storeId = _storeFilter.StoreId;
                // With status pending and store 3 this begins
                // "/api/stocktake/orders?status=pending&storeId=3"; keyword and dates are appended
                // only when set, and only the keyword is escaped.
                string listUrl = "/api/stocktake/orders?status=" + status + "&storeId=" + storeId;
                string kw = TxtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(kw))
                    listUrl += "&keyword=" + Uri.EscapeDataString(kw);
                if (DpStart.SelectedDate.HasValue)
                    listUrl += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
                if (DpEnd.SelectedDate.HasValue)
                    listUrl += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");
                string respJson = await ApiHelper.GetAsync(listUrl, 10000);
                if (requestId != _listRequestId)
                    return;

                var resp = JObject.Parse(respJson);
                // A missing success flag counts as failure, and the thrown message reaches the
                // catch below.
                if (!(resp.Value<bool?>("success") ?? false))
                    throw new InvalidOperationException(resp.Value<string>("error") ?? "加载失败，请重试");
                // A missing or non-array data field yields an empty list instead of an error.
                var dataArr = resp["data"] as JArray ?? new JArray();

                var list = new List<StocktakeListItem>();
                // Each element is cast to JObject, so a non-object element throws and ends up in
                // the error message box.
                foreach (JObject row in dataArr)
                {
                    string rawStatus = row["status"]?.Value<string>() ?? "";
                    // Known statuses get display text; any other value is shown as received.
                    string statusText = rawStatus == "pending" ? "待审核" :
                                        (rawStatus == "approved" ? "已审核" : rawStatus);
                    // Only pending orders show the edit, audit and delete buttons.
                    bool pending = rawStatus == "pending";
                    
                    list.Add(new StocktakeListItem
                    {
                        Id = ApiHelper.SafeGetInt(row["id"]),
                        DocumentNo = row["documentNo"]?.Value<string>() ?? "",
                        StatusText = statusText,
                        StoreName = row["storeName"]?.Value<string>() ?? "",
                        OperatorName = row["operatorName"]?.Value<string>() ?? "",
                        Remark = row["remark"]?.Value<string>() ?? "",
                        CreatedAt = row["createdAt"]?.Value<string>() ?? "",
                        CanEdit = pending ? Visibility.Visible : Visibility.Collapsed,
                        CanAudit = pending ? Visibility.Visible : Visibility.Collapsed,
                        CanDelete = pending ? Visibility.Visible : Visibility.Collapsed
                    });
                }
                _rows = list;
                // Reset and Refresh redraw the grid from the new list.
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                // Errors from superseded loads are dropped silently.
                if (requestId == _listRequestId)
                    MessageBox.Show("加载盘点单列表失败（可点击查询或刷新重试）: " + ex.Message);
            }
            finally
            {
                // An older load finishing must not re-enable the grid while a newer one is still
                // running.
                if (requestId == _listRequestId)
                    DgvOrders.IsEnabled = true;
            }
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog(0, false);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                LoadData();
        }

        private void CmbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events that fire before the grid exists.
            if (DgvOrders != null) LoadData();
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                // The button Tag carries the order id; a Tag that cannot be converted throws here,
                // outside any try.
                int id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, true);
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, false);
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                if (MessageBox.Show("确定审核此盘点单吗？审核后将影响库存。", "确认审核", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
                try
                {
                    // The audit carries the current session user alongside the order id.
                    string result = await ApiHelper.PostAsync("/api/stocktake/orders/audit", JsonConvert.SerializeObject(new { id = id, userId = CurrentSession.UserId, userName = CurrentSession.DisplayName }));
                    JObject r = JObject.Parse(result);
                    // Only an explicit true counts as success; a missing flag takes the failure
                    // branch.
                    if (r["success"]?.Value<bool>() == true)
                    {
                        MessageBox.Show("审核成功");
                        LoadData();
                    }
                    else
                    {
                        MessageBox.Show("审核失败: " + (r["error"]?.ToString() ?? "未知错误"));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("审核失败: " + ex.Message);
                }
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                if (MessageBox.Show("确定删除此盘点单吗？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
                try
                {
                    // The order id goes in the query string, not in a body.
                    string result = await ApiHelper.DeleteAsync("/api/stocktake/orders?id=" + id);
                    JObject r = JObject.Parse(result);
                    if (r["success"]?.Value<bool>() == true)
                    {
                        MessageBox.Show("删除成功");
                        LoadData();
                    }
                    else
                    {
                        MessageBox.Show("删除失败: " + (r["error"]?.ToString() ?? "未知错误"));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("删除失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// An id of 0 means a new order. For id 42 the key is "stocktake_order_edit_42" and the
        /// title is 编辑盘点单; viewing and editing the same id produce the same tab key.
        /// </summary>
        private void ShowEditDialog(int id, bool readOnly)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow == null) return;
            string tabKey = id > 0 ? "stocktake_order_edit_" + id : "stocktake_order_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "盘点单";
            var editCtrl = new StocktakeEditControl(id, readOnly);
            // When editing finishes, LoadData is handed to the helper as the callback that
            // refreshes this list.
            editCtrl.OnEditDone += success => DocumentEditHelper.Finish(this, tabKey, title, "stocktake_order", success, LoadData);
            // Only editable tabs get the close-and-new hook, which opens a fresh new-order tab.
            if (!readOnly)
                DocumentEditHelper.AttachCloseAndNew(editCtrl, () => ShowEditDialog(0, false));
            mainWindow.OpenCustomTab(tabKey, title, editCtrl, "stocktake");
        }

        /// <summary>
        /// Theme changes are ignored by this control.
        /// </summary>
        public void ApplyTheme(bool isDark) { }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // DgvOrders holds only the current page slice, so the whole loaded list is put in it
                // for the export and the pager restores the current page afterwards.
                DgvOrders.ItemsSource = _rows.ToList();
                TableExportService.ExportGrid(DgvOrders);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally block runs even if the export fails, so the grid always returns to
                // the current page slice.
                if (_pager != null) _pager.Refresh();
            }
        }
    }
}
