/*
 * Lists wholesale return orders, filtered by status, store, keyword and date range, with
 * client-side paging and per-row actions. LoadList is the single reload path; the constructor, the
 * filter handlers, the store filter callback, and successful audit, delete or edit all call it. A
 * request counter makes only the newest load touch the list, the errors and the grid's enabled
 * state. The whole result lives in _list, and the pager puts one page slice into DgList. Add, view
 * and edit open WholesaleReturnEditControl in a MainWindow tab, while audit and delete post to the
 * server after a confirmation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>批发退货单列表（新建/查看/编辑/审核/删除）。</summary>
    public partial class WholesaleReturnControl
    {
        /// <summary>
        /// Holds the full loaded result; DgList only ever receives a page slice of it, apart from
        /// the brief swap in the CSV export.
        /// </summary>
        private readonly ObservableCollection<WholesaleReturnListItem> _list = new ObservableCollection<WholesaleReturnListItem>();
        private PagerBar _pager;
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Incremented by every LoadList call and compared after each await, so only the newest
        /// call may apply results, show errors or re-enable the grid.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Set after InitializeComponent, so selection events raised while the XAML loads reach
        /// LoadList while this is still false and return.
        /// </summary>
        private bool _controlsReady;

        public WholesaleReturnControl()
        {
            InitializeComponent();

            _controlsReady = true;
            // The list starts filtered to today's date range.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            _pager = PagerBar.PlaceUnder(DgList);
            // Pages are 1-based: page 2 with size 20 skips 20 items and shows items 21 to 40 of
            // _list.
            _pager.Attach(() => _list.Count, (page, size) =>
                DgList.ItemsSource = _list.Skip((page - 1) * size).Take(size).ToList());

            // LoadList is passed as the filter's callback so it can trigger a reload; until this
            // is set, LoadList's null check keeps earlier calls out.
            _storeFilter = new BackendStoreFilter(CmbStore, LoadList);

            LoadList();
        }

        private async void LoadList()
        {
            if (!_controlsReady || _storeFilter == null) return;
            // If Refresh is clicked twice, the first call holds id 1 while the counter is at 2, so
            // its response is dropped at the next check.
            var requestId = ++_listRequestId;
            _list.Clear();
            if (_pager != null) _pager.Refresh();
            // The grid stays disabled until the newest call finishes.
            DgList.IsEnabled = false;
            try
            {
                await _storeFilter.EnsureLoadedAsync();
                if (requestId != _listRequestId) return;

                var statusCode = GetSelectedStatus();
                // "All" maps to an empty status, so "status=" is still sent with no value.
                var qs = "/api/wholesale/return/orders?status=" + statusCode;
                var storeId = _storeFilter.StoreId;
                if (storeId > 0) qs += "&storeId=" + storeId;
                var keyword = TxtKeyword.Text?.Trim() ?? "";
                // The keyword is URL-escaped, while dates are sent as yyyy-MM-dd.
                if (!string.IsNullOrEmpty(keyword)) qs += "&keyword=" + Uri.EscapeDataString(keyword);
                if (DpStart.SelectedDate.HasValue) qs += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
                if (DpEnd.SelectedDate.HasValue) qs += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");

                var result = await ApiHelper.GetAsync(qs);
                if (requestId != _listRequestId) return;

                var jObj = JObject.Parse(result);
                // A response whose success is not true becomes an exception, so it shows in the
                // same error dialog as network failures, using the server's error text when
                // present.
                if (jObj["success"]?.Value<bool>() != true)
                    throw new InvalidOperationException(jObj["error"]?.Value<string>() ?? "加载失败，请重试");

                _list.Clear();
                if (jObj["success"]?.Value<bool>() == true && jObj["data"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        // A missing status maps to Status "pending" and to 待审核, yet the three
                        // buttons compare the raw field, so they stay collapsed; any status other
                        // than "approved" also displays as 待审核.
                        _list.Add(new WholesaleReturnListItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"]),
                            DocumentNo = item["documentNo"]?.ToString() ?? "",
                            SourceOrderNo = item["sourceOrderNo"]?.ToString() ?? "",
                            CustomerName = item["customerName"]?.ToString() ?? "",
                            Status = item["status"]?.ToString() ?? "pending",
                            StatusText = (item["status"]?.ToString() ?? "pending") == "approved" ? "已审核" : "待审核",
                            StoreName = item["storeName"]?.ToString() ?? "",
                            OperatorName = item["operatorName"]?.ToString() ?? "",
                            Remark = item["remark"]?.ToString() ?? "",
                            CreatedAt = item["createdAt"]?.ToString() ?? "",
                            CanEdit = (item["status"]?.ToString() == "pending") ? Visibility.Visible : Visibility.Collapsed,
                            CanAudit = (item["status"]?.ToString() == "pending") ? Visibility.Visible : Visibility.Collapsed,
                            CanDelete = (item["status"]?.ToString() == "pending") ? Visibility.Visible : Visibility.Collapsed
                        });
                    }
                }

                if (_pager != null)
                {
                    // The pager is reset and refreshed so the grid shows a slice of the newly
                    // loaded list.
                    _pager.Reset();
                    _pager.Refresh();
                }
            }
            catch (Exception ex)
            {
                // Errors from superseded calls are ignored so they do not pop up over a newer
                // load.
                if (requestId == _listRequestId)
                {
                    var mainWindow = Window.GetWindow(this);
                    Dialogs.ErrorReportDialog.ShowForError(mainWindow, "加载失败（可点击查询或刷新重试）", ex, null);
                }
            }
            finally
            {
                // A stale call does not re-enable the grid, so it stays disabled while the newest
                // load is still running.
                if (requestId == _listRequestId) DgList.IsEnabled = true;
            }
        }

        /// <summary>
        /// Index 1 maps to pending, index 2 to approved, and every other index to no status filter.
        /// </summary>
        private string GetSelectedStatus()
        {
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
            // The button's Tag carries the order id; Convert.ToInt32 throws if it is not numeric.
            if ((sender as Button)?.Tag != null)
            {
                var id = Convert.ToInt32((sender as Button).Tag);
                ShowEditDialog(id, true);
            }
        }

        private void DgList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selected = DgList.SelectedItem as WholesaleReturnListItem;
            if (selected != null)
            {
                // A double-click opens approved orders read-only and every other status editable.
                ShowEditDialog(selected.Id, selected.Status == "approved");
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag != null)
            {
                var id = Convert.ToInt32((sender as Button).Tag);
                ShowEditDialog(id, false);
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag != null)
            {
                var id = Convert.ToInt32((sender as Button).Tag);
                var ok = ModernMessageBox.ShowYesNo("确定审核此退货单吗？审核后将影响库存。", "确认审核", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                // Only an explicit Yes proceeds.
                if (ok != true) return;

                try
                {
                    // The approver id and name come from CurrentSession.
                    var result = await ApiHelper.PostAsync("/api/wholesale/return/orders/audit",
                        JsonConvert.SerializeObject(new { id = id, approvedBy = CurrentSession.UserId, approvedByName = CurrentSession.DisplayName }));
                    var jObj = JObject.Parse(result);
                    if (jObj["success"]?.Value<bool>() == true)
                    {
                        ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, System.Windows.Window.GetWindow(this));
                        LoadList();
                    }
                    else
                    {
                        ModernMessageBox.Show("审核失败: " + (jObj["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, System.Windows.Window.GetWindow(this));
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("审核失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, System.Windows.Window.GetWindow(this));
                }
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag != null)
            {
                var id = Convert.ToInt32((sender as Button).Tag);
                var ok = ModernMessageBox.ShowYesNo("确定删除此退货单吗？", "确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                if (ok != true) return;

                try
                {
                    var result = await ApiHelper.DeleteAsync("/api/wholesale/return/orders?id=" + id);
                    var jObj = JObject.Parse(result);
                    if (jObj["success"]?.Value<bool>() == true)
                    {
                        // A successful delete only reloads the list, with no confirmation message.
                        LoadList();
                    }
                    else
                    {
                        ModernMessageBox.Show("删除失败: " + (jObj["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, System.Windows.Window.GetWindow(this));
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("删除失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, System.Windows.Window.GetWindow(this));
                }
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadList();
        }

        private void CmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadList();
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            LoadList();
        }

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                LoadList();
            }
        }

        /// <summary>
        /// Opens the editor as a MainWindow tab keyed by order id, so an existing order always gets
        /// the same key while every new order shares "wholesale_return_edit_new".
        /// </summary>
        private void ShowEditDialog(int id, bool readOnly)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            // Nothing opens when the control is not hosted in a MainWindow.
            if (mainWindow == null) return;

            var tabKey = id > 0 ? $"wholesale_return_edit_{id}" : "wholesale_return_edit_new";
            var title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "批发退货单";

            var editControl = new WholesaleReturnEditControl(id, readOnly);
            editControl.OnEditDone += delegate (bool success)
            {
                // LoadList is handed to Finish as the callback for when editing completes.
                DocumentEditHelper.Finish(this, tabKey, title, "wholesale_return", success, () => LoadList());
            };

            if (!readOnly)
            {
                // Only editable tabs get the close-and-new hook, which opens a fresh new-order
                // editor.
                DocumentEditHelper.AttachCloseAndNew(editControl, delegate { ShowEditDialog(0, false); });
            }

            mainWindow.OpenCustomTab(tabKey, title, editControl, "wholesale");
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>导出当前数据表格为 CSV。</summary>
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
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs even after a failed export, so the grid always returns to the current page
                // slice.
                if (_pager != null) _pager.Refresh();
            }
        }
    }

    /// <summary>
    /// One row of the return list; the three Visibility properties default to Collapsed, so each
    /// row button stays hidden unless LoadList sets it to Visible.
    /// </summary>
    public class WholesaleReturnListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string SourceOrderNo { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Status { get; set; } = "pending";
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
