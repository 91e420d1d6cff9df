/*
 * Lists sale orders: LoadList builds a filtered query from the status, store, keyword and date
 * controls, fetches it and fills _list, while the PagerBar shows one page slice of _list in
 * DgList. Row buttons and double-click open an edit or read-only tab in MainWindow, and the edit
 * tab's completion is handed LoadList; audit and delete post to the server and then reload. Many
 * controls can trigger LoadList, so each call takes a request number and only the newest call may
 * write results, report errors or re-enable the grid.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class SaleOrderControl : UserControl
    {
        /// <summary>
        /// Holds every order from the last load; DgList is never bound to it directly, only to the
        /// page slice the pager takes from it.
        /// </summary>
        private ObservableCollection<SaleOrderListItem> _list = new ObservableCollection<SaleOrderListItem>();
        private PagerBar _pager;
        private Services.BackendStoreFilter _storeFilter;
        /// <summary>
        /// Incremented by each LoadList call; a call that finds a different number after an await
        /// has been superseded and stops.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Stays false while InitializeComponent runs, so selection-change handlers raised by the
        /// XAML do not start a load; together with the _storeFilter null check, loading begins only
        /// once the store filter exists.
        /// </summary>
        private bool _controlsReady;

        public SaleOrderControl()
        {
            InitializeComponent();
            _controlsReady = true;
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            _pager = PagerBar.PlaceUnder(DgList);
            // The first callback gives the total row count and the second renders a 1-based page:
            // page 3 with size 20 skips 40 rows and shows the next 20.
            _pager.Attach(() => _list.Count, (page, size) =>
            {
                DgList.ItemsSource = _list.Skip((page - 1) * size).Take(size).ToList();
            });
            _storeFilter = new Services.BackendStoreFilter(CmbStore, LoadList);
            LoadList();
        }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores SelectionChanged raised before the combo is loaded.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadList();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            ListColumnSettings.ShowDialog(DgList, TableExportService.GridKey(DgList), "销售单");
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // DgList holds only the current page slice, so the whole loaded list is put in it
                // for the export and the pager restores the current page afterwards.
                DgList.ItemsSource = _list.ToList();
                TableExportService.ExportGrid(DgList);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _pager?.Refresh();
            }
        }

        private async void LoadList()
        {
            if (!_controlsReady || _storeFilter == null) return;
            int requestId = ++_listRequestId;
            // Clearing and refreshing before the request empties the grid, so old rows are not
            // shown while the new query runs.
            _list.Clear();
            _pager?.Refresh();
            DgList.IsEnabled = false;
            try
            {
                // The store list must be loaded before StoreId is read; the request-number check
                // after each await drops this call if a newer one has started.
                await _storeFilter.EnsureLoadedAsync();
                if (requestId != _listRequestId) return;
                var status = GetSelectedStatus();
                // An empty status adds status= with no value; store, keyword and dates are
                // appended only when set, the keyword URL-escaped and the dates as yyyy-MM-dd.
                var url = "/api/sale/orders?status=" + status;
                var storeId = _storeFilter.StoreId;
                if (storeId > 0) url += "&storeId=" + storeId;
                var kw = TxtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(kw)) url += "&keyword=" + Uri.EscapeDataString(kw);
                if (DpStart.SelectedDate.HasValue)
                    url += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
                if (DpEnd.SelectedDate.HasValue)
                    url += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");

                var resp = await ApiHelper.GetAsync(url, 10000);
                if (requestId != _listRequestId) return;
                var obj = JObject.Parse(resp);
                // A missing or false success flag becomes an exception, so the server's error
                // text, or a default message, reaches the error dialog in the catch block.
                if (!(obj.Value<bool?>("success") ?? false))
                    throw new InvalidOperationException(obj.Value<string>("error") ?? "加载失败，请重试");

                _list.Clear();
                if (obj["success"]?.Value<bool>() == true)
                {
                    var data = obj["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var r in data)
                        {
                            // Only the exact status approved reads as audited, and only the exact
                            // status pending shows the edit, audit and delete actions; a row with
                            // no status gets Status pending and the pending text but no actions.
                            _list.Add(new SaleOrderListItem
                            {
                                Id = ApiHelper.SafeGetInt(r["id"], 0),
                                DocumentNo = r["documentNo"]?.ToString() ?? "",
                                CustomerName = r["customerName"]?.ToString() ?? "",
                                Status = r["status"]?.ToString() ?? "pending",
                                StatusText = r["status"]?.ToString() == "approved" ? "已审核" : "待审核",
                                StoreName = r["storeName"]?.ToString() ?? "",
                                TermDate = r["termDate"]?.ToString() ?? "",
                                OperatorName = r["operatorName"]?.ToString() ?? "",
                                Remark = r["remark"]?.ToString() ?? "",
                                CreatedAt = r["createdAt"]?.ToString() ?? "",
                                CanEdit = r["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                CanAudit = r["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                CanDelete = r["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                            });
                        }
                    }
                }
                // The pager is reset and refreshed so the grid shows the newly filled list.
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                // Failures of superseded requests are dropped without a dialog.
                if (requestId == _listRequestId)
                    ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败（可点击查询或刷新重试）", ex);
            }
            finally
            {
                // Only the newest request re-enables the grid, so a stale call finishing late
                // cannot enable it while a newer load is still running.
                if (requestId == _listRequestId) DgList.IsEnabled = true;
            }
        }

        private string GetSelectedStatus()
        {
            // Index 0, or any index other than 1 and 2, means no status filter.
            if (CmbStatusFilter.SelectedIndex == 1) return "pending";
            if (CmbStatusFilter.SelectedIndex == 2) return "approved";
            return "";
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog(0, false);
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                // Tag carries the order id; the status is looked up in the full _list rather than
                // the page, and an id that is not found stays pending, so the tab opens editable.
                var id = Convert.ToInt32(btn.Tag);
                var status = "pending";
                foreach (var item in _list)
                { if (item.Id == id) { status = item.Status; break; } }
                ShowEditDialog(id, status == "approved");
            }
        }

        private void DgList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = DgList.SelectedItem as SaleOrderListItem;
            // A double-click with no selected row does nothing.
            if (item != null) ShowEditDialog(item.Id, item.Status == "approved");
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                var id = Convert.ToInt32(btn.Tag);
                // Opens as editable whatever the row's status.
                ShowEditDialog(id, false);
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            var id = Convert.ToInt32(btn.Tag);
            // Nothing is sent unless the user answers Yes.
            if (ModernMessageBox.ShowYesNo(
                "确定审核此销售订单吗？审核后不产生库存，批发出库时可引用该订单。",
                "确认审核", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            try
            {
                var resp = await ApiHelper.PostAsync("/api/sale/orders/audit",
                    JsonConvert.SerializeObject(new { orderId = id, userId = CurrentSession.UserId, userName = CurrentSession.DisplayName }));
                var obj = JObject.Parse(resp);
                if (obj["success"]?.Value<bool>() == true)
                {
                    ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, Window.GetWindow(this));
                    LoadList();
                }
                else
                {
                    ModernMessageBox.Show("审核失败: " + (obj["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    // The list is reloaded after a rejected audit as well, so the rows show the
                    // server's current state; an exception does not reload.
                    LoadList();
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("审核失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            var id = Convert.ToInt32(btn.Tag);
            if (ModernMessageBox.ShowYesNo("确定删除此单据吗？", "确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            try
            {
                var resp = await ApiHelper.DeleteAsync("/api/sale/orders?id=" + id);
                var obj = JObject.Parse(resp);
                // Only a successful delete reloads the list; a failure leaves the rows as they
                // are.
                if (obj["success"]?.Value<bool>() == true) LoadList();
                else ModernMessageBox.Show("删除失败: " + (obj["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("删除失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { LoadList(); }
        private void CmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) { LoadList(); }
        private void BtnFilter_Click(object sender, RoutedEventArgs e) { LoadList(); }

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the keyword box runs the search.
            if (e.Key == System.Windows.Input.Key.Return) LoadList();
        }

        private void ShowEditDialog(int id, bool readOnly)
        {
            // Tabs open only when this control is hosted in a MainWindow; otherwise the call does
            // nothing.
            var mw = Window.GetWindow(this) as MainWindow;
            if (mw == null) return;
            // The tab key carries the order id, e.g. sale_order_edit_42, while every new order
            // uses sale_order_edit_new.
            string tabKey = id > 0 ? $"sale_order_edit_{id}" : "sale_order_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "销售订单";
            var editCtrl = new SaleOrderEditControl(id, readOnly);
            // When editing finishes, DocumentEditHelper.Finish receives this control's tab key,
            // title, the success flag and LoadList as the reload callback.
            editCtrl.OnEditDone += success => DocumentEditHelper.Finish(this, tabKey, title, "sale_order", success, LoadList);
            // Read-only tabs get no close-and-new action; editable ones get one that opens a fresh
            // new-order tab.
            if (!readOnly) DocumentEditHelper.AttachCloseAndNew(editCtrl, () => ShowEditDialog(0, false));
            mw.OpenCustomTab(tabKey, title, editCtrl, "wholesale");
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }

    /// <summary>
    /// One list row; CanEdit, CanAudit and CanDelete are Visibility values that default to
    /// Collapsed, and LoadList sets them to Visible only for pending orders.
    /// </summary>
    public class SaleOrderListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string TermDate { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
