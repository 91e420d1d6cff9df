/*
 * Loads records from /api/damage/orders, filtered by status, store, type, keyword and date range,
 * and shows them in a grid that is paged on the client. The whole result is kept in _rows, and the
 * pager binds only one slice of it at a time. _listRequestId lets only the newest LoadData call
 * fill the grid, report errors or re-enable it. The row buttons open view or edit tabs in the main
 * window, or post audit and delete requests, and each success reloads the list. _storeFilter must
 * be assigned before LoadData does anything, so selection changes raised during construction
 * return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class DamageOrderControl : UserControl
    {
        /// <summary>
        /// Created after InitializeComponent so it can be placed under the grid; it asks for
        /// _rows.Count and gets back a page number and size to bind.
        /// </summary>
        private PagerBar _pager;
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Raised by one on each LoadData call. After every await, a call whose captured id no
        /// longer matches drops its work, so an older response arriving late cannot overwrite a
        /// newer one.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Holds every row from the latest completed load, not just the visible page. A successful
        /// load replaces the list instead of adding to it.
        /// </summary>
        private List<DamageListItem> _rows = new List<DamageListItem>();

        public DamageOrderControl()
        {
            InitializeComponent();

            // Both dates start at today, so the first load sends startDate and endDate for today
            // only.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            _pager = PagerBar.PlaceUnder(DgvOrders);
            // Pages are counted from 1: page 3 with size 20 skips 40 rows and binds rows 41 to 60.
            _pager.Attach(() => _rows.Count,
                (page, size) => DgvOrders.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList());

            // The empty first entry sends "status=" with no value.
            CmbStatus.Items.Add("");
            CmbStatus.Items.Add("pending");
            CmbStatus.Items.Add("approved");
            CmbStatus.SelectedIndex = 0;

            // Only index 1 adds a damageType parameter; index 0 sends none.
            CmbType.Items.Add("全部类型");
            CmbType.Items.Add("只看日清单");
            CmbType.SelectedIndex = 0;

            // Until this assignment LoadData returns at once, so selection changes raised by the
            // lines above load nothing.
            _storeFilter = new BackendStoreFilter(CmbStore, LoadData);
            LoadData();
        }

        private async void LoadData()
        {
            if (_storeFilter == null)
            {
                return;
            }

            // The id is taken before any await, so every later call outdates this one.
            var requestId = ++_listRequestId;
            _rows.Clear();
            _pager?.Refresh();
            // The grid is emptied and disabled while the request runs.
            DgvOrders.IsEnabled = false;

            try
            {
                await _storeFilter.EnsureLoadedAsync();
                // The store list may load slowly, so staleness is checked before the URL is built
                // from the current controls.
                if (requestId != _listRequestId)
                {
                    return;
                }

                var status = CmbStatus.SelectedItem?.ToString() ?? "";
                var storeId = _storeFilter.StoreId;
                var url = "/api/damage/orders?status=" + status + "&storeId=" + storeId;
                if (CmbType.SelectedIndex == 1)
                {
                    url += "&damageType=day_clear";
                }

                var keyword = TxtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is escaped, so spaces or an "&" inside it stay inside one
                    // parameter.
                    url += "&keyword=" + Uri.EscapeDataString(keyword);
                }

                if (DpStart.SelectedDate.HasValue)
                {
                    // Dates go out as yyyy-MM-dd, e.g. 2024-03-05 for the fifth of March.
                    url += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
                }
                if (DpEnd.SelectedDate.HasValue)
                {
                    url += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");
                }

                var json = await ApiHelper.GetAsync(url, 10000);
                if (requestId != _listRequestId)
                {
                    return;
                }

                var result = JObject.Parse(json);
                // A missing or false success flag counts as failure. The server's error text, or a
                // default message, goes to the catch below.
                if (!(result.Value<bool?>("success") ?? false))
                {
                    throw new InvalidOperationException(result.Value<string>("error") ?? "加载失败，请重试");
                }

                // A missing data field, or one that is not an array, gives an empty list instead
                // of an exception.
                var data = result["data"] as JArray ?? new JArray();
                var items = new List<DamageListItem>();
                foreach (JObject row in data)
                {
                    var statusRaw = row["status"]?.Value<string>() ?? "";
                    // Only "pending" and "approved" are translated; any other status is shown raw.
                    var statusText = statusRaw == "pending" ? "待审核" :
                        statusRaw == "approved" ? "已审核" : statusRaw;
                    // Edit, audit and delete are visible only for pending rows; approved or
                    // unknown statuses collapse all three.
                    var isPending = statusRaw == "pending";
                    items.Add(new DamageListItem
                    {
                        Id = ApiHelper.SafeGetInt(row["id"]),
                        DocumentNo = row["documentNo"]?.Value<string>() ?? "",
                        DamageType = DamageTypeText(row["damageType"]?.Value<string>() ?? ""),
                        StatusText = statusText,
                        StoreName = row["storeName"]?.Value<string>() ?? "",
                        OperatorName = row["operatorName"]?.Value<string>() ?? "",
                        Remark = row["remark"]?.Value<string>() ?? "",
                        CreatedAt = row["createdAt"]?.Value<string>() ?? "",
                        CanEdit = isPending ? Visibility.Visible : Visibility.Collapsed,
                        CanAudit = isPending ? Visibility.Visible : Visibility.Collapsed,
                        CanDelete = isPending ? Visibility.Visible : Visibility.Collapsed
                    });
                }

                _rows = items;
                if (_pager != null)
                {
                    // Reset and Refresh run after the swap, so the pager works from the new count.
                    _pager.Reset();
                    _pager.Refresh();
                }
            }
            catch (Exception ex)
            {
                // A stale call fails silently, so only the newest request shows an error box.
                if (requestId == _listRequestId)
                {
                    MessageBox.Show("加载报损单列表失败（可点击查询或刷新重试）: " + ex.Message);
                }
            }
            finally
            {
                if (requestId == _listRequestId)
                {
                    // A stale call leaves the grid alone, because the newer call has disabled it
                    // and will enable it itself.
                    DgvOrders.IsEnabled = true;
                }
            }
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog(0, false);
        }

        private void ShowEditDialog(int id, bool readOnly)
        {
            // Nothing opens unless the control is hosted in a MainWindow.
            var mainWindow = Window.GetWindow(this) as TalraNix.Client.WPF.Views.MainWindow;
            if (mainWindow == null)
            {
                return;
            }

            // Existing records get one key per id; new records share one key. For example, id 15
            // in edit mode gives damage_edit_15 and the title 编辑报损单.
            var tabKey = id > 0 ? $"damage_edit_{id}" : "damage_edit_new";
            var title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "报损单";

            var editControl = new DamageEditControl(id, readOnly);
            editControl.OnEditDone += success =>
                DocumentEditHelper.Finish(this, tabKey, title, "damage_order", success, LoadData);
            if (!readOnly)
            {
                // Read-only tabs get no close-and-new behaviour; editable ones open a fresh
                // new-record tab through the same method.
                DocumentEditHelper.AttachCloseAndNew(editControl, () => ShowEditDialog(0, false));
            }

            mainWindow.OpenCustomTab(tabKey, title, editControl, "inventory");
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
            {
                LoadData();
            }
        }

        private void CmbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // DgvOrders is still null while InitializeComponent applies initial selections, so
            // those early events are skipped.
            if (DgvOrders != null)
            {
                LoadData();
            }
        }

        private void CmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgvOrders != null)
            {
                LoadData();
            }
        }

        private static string DamageTypeText(string raw)
        {
            switch (raw)
            {
                case "day_clear":
                    return "日清单";
                case "damage":
                    return "破损";
                case "loss":
                    return "丢失";
                default:
                    // Unknown type codes are shown unchanged.
                    return raw;
            }
        }

        #region 按钮事件
        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                // The button's Tag carries the row id; a null Tag makes the click do nothing.
                var id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, true);
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                var id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, false);
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                var id = Convert.ToInt32(btn.Tag);
                // Auditing needs explicit confirmation; any answer other than Yes stops before a
                // request is sent.
                var confirm = MessageBox.Show("确定审核此报损单吗？审核后将影响库存。", "确认审核",
                    MessageBoxButton.YesNo);
                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                try
                {
                    // The id is sent together with the current session's user id and display name.
                    var json = JObject.Parse(await ApiHelper.PostAsync("/api/damage/orders/audit",
                        JsonConvert.SerializeObject(new { id, auditUserId = CurrentSession.UserId, auditUserName = CurrentSession.DisplayName })));
                    // Only an explicit true counts as success; a missing flag shows the error text
                    // or "未知错误".
                    if (json["success"]?.Value<bool>() == true)
                    {
                        MessageBox.Show("审核成功");
                        LoadData();
                    }
                    else
                    {
                        MessageBox.Show("审核失败: " + (json["error"]?.ToString() ?? "未知错误"));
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
            if (sender is Button btn && btn.Tag != null)
            {
                var id = Convert.ToInt32(btn.Tag);
                var confirm = MessageBox.Show("确定删除此报损单吗？", "确认", MessageBoxButton.YesNo);
                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                try
                {
                    // The id is passed in the query string, and a successful delete reloads the
                    // list.
                    var json = JObject.Parse(await ApiHelper.DeleteAsync("/api/damage/orders?id=" + id));
                    if (json["success"]?.Value<bool>() == true)
                    {
                        MessageBox.Show("删除成功");
                        LoadData();
                    }
                    else
                    {
                        MessageBox.Show("删除失败: " + (json["error"]?.ToString() ?? "未知错误"));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("删除失败: " + ex.Message);
                }
            }
        }
        #endregion

        public void ApplyTheme(bool isDark)
        {
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // The grid normally holds just the current page, so its source is saved here to be
            // restored after the export.
            var pageItems = DgvOrders.ItemsSource;
            try
            {
                // DgvOrders normally holds only the current page's slice of _rows, so the whole
                // loaded list is bound for the export and the page is put back afterwards.
                DgvOrders.ItemsSource = _rows;
                TableExportService.ExportGrid(DgvOrders);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The saved page is bound back even when the export throws.
                DgvOrders.ItemsSource = pageItems;
            }
        }
    }
}
