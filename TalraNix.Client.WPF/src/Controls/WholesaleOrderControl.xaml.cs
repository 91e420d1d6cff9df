/*
 * Shows wholesale orders in a paged grid, filtered by status, store, keyword and date range, and
 * runs the row actions: view, edit, audit, delete, print, and ship, reprint or cancel an express
 * label. LoadList builds the query, fills _list with every returned row and then adds each order's
 * latest express summary, while the pager shows only one page of _list in DgList. _listRequestId
 * ties each response to the call that asked for it, so a slower, older load cannot overwrite a
 * newer one or re-enable the grid early. Action handlers call the server and then reload through
 * LoadList. Edits open as tabs in MainWindow.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using System.Windows.Input;
using TalraNix.Client.WPF.Views;
namespace TalraNix.Client.WPF.Controls
{
    public partial class WholesaleOrderControl : UserControl
    {
        /// <summary>
        /// Holds every row from the last load. DgList is given only a page-sized copy of it by the
        /// pager callback.
        /// </summary>
        private ObservableCollection<WholesaleListItem> _list = new ObservableCollection<WholesaleListItem>();
        private PagerBar _pager;
        /// <summary>
        /// _listRequestId goes up on each LoadList call, and a response is used only while its
        /// captured id still equals this field.
        /// </summary>
        private BackendStoreFilter _storeFilter; private int _listRequestId;
        /// <summary>
        /// Until this is true, LoadList returns at once, so selection events raised while the XAML
        /// loads do not start a request.
        /// </summary>
        private bool _controlsReady = false;

        public WholesaleOrderControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // Both dates are cleared so the first load has no date range.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            _pager = Controls.PagerBar.PlaceUnder(DgList);
            // Pages are 1-based. For example, page 3 with size 20 skips 40 rows and takes 20, and
            // a copy is assigned so DgList never holds the whole list.
            _pager.Attach(() => _list.Count, (page, size) =>
            {
                DgList.ItemsSource = _list.Skip((page - 1) * size).Take(size).ToList();
            });
            // The store filter is given LoadList as its change callback. It must be assigned
            // before the first LoadList below, because LoadList returns while _storeFilter is
            // null.
            _storeFilter = new Services.BackendStoreFilter(CmbStore, () => LoadList());
            LoadList();
        }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised before the combo box is loaded, so setup does not
            // trigger a reload.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            Controls.QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadList();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            Services.ListColumnSettings.ShowDialog(DgList, Services.TableExportService.GridKey(DgList), "批发单");
        }

        private async void LoadList()
        {
            if (!_controlsReady || _storeFilter == null) return;
            // If two loads start quickly they get ids 1 and 2. When call 1 resumes after an await,
            // 1 != 2 and it returns without touching the list.
            var requestId = ++_listRequestId;
            // The old rows are cleared and the grid is disabled at once, so stale rows cannot be
            // acted on while the request runs.
            _list.Clear();
            _pager?.Refresh();
            DgList.IsEnabled = false;
            try
            {
                // The store list must be loaded before StoreId is read. The id check is repeated
                // after every await because another load may have started meanwhile.
                await _storeFilter.EnsureLoadedAsync();
                if (requestId != _listRequestId) return;
                var status = GetSelectedStatus();
                // GetSelectedStatus returns an empty string for "all", which is sent as an empty
                // status value.
                var url = $"/api/wholesale/orders?status={status}";
                var storeId = _storeFilter.StoreId;
                // A StoreId of 0 or less adds no store condition.
                if (storeId > 0)
                    url += $"&storeId={storeId}";

                var keyword = TxtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(keyword))
                    url += $"&keyword={Uri.EscapeDataString(keyword)}";
                if (DpStart.SelectedDate.HasValue)
                    url += $"&startDate={DpStart.SelectedDate.Value:yyyy-MM-dd}";
                if (DpEnd.SelectedDate.HasValue)
                    url += $"&endDate={DpEnd.SelectedDate.Value:yyyy-MM-dd}";

                // ★ 列表接口 60s 超时（防止一直「加载中...」）
                var result = await ApiHelper.GetAsync(url, 60000);
                if (requestId != _listRequestId) return;
                var json = JObject.Parse(result);

                // The ! applies to the nullable bool and ?? then turns a missing "success" into
                // true. So false or missing throws, and only an explicit true goes on.
                if (!json.Value<bool?>("success") ?? true)
                {
                    throw new InvalidOperationException(json.Value<string>("error") ?? "加载失败，请重试");
                }

                _list.Clear();
                if (json["success"] != null && json["success"].Value<bool>())
                {
                    var data = json["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var item in data)
                        {
                            // StatusText shows the approved text only for "approved", and every
                            // other value shows the pending text. The edit, audit and delete
                            // buttons are visible only when the server status is exactly
                            // "pending".
                            _list.Add(new WholesaleListItem
                            {
                                Id = ApiHelper.SafeGetInt(item["id"], 0),
                                DocumentNo = item["documentNo"]?.ToString() ?? "",
                                CustomerName = item["customerName"]?.ToString() ?? "",
                                Status = item["status"]?.ToString() ?? "pending",
                                StatusText = item["status"]?.ToString() == "approved" ? "已审核" : "待审核",
                                StoreName = item["storeName"]?.ToString() ?? "",
                                OperatorName = item["operatorName"]?.ToString() ?? "",
                                Remark = item["remark"]?.ToString() ?? "",
                                CreatedAt = item["createdAt"]?.ToString() ?? "",
                                CanEdit = item["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                CanAudit = item["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                CanDelete = item["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed
                            });
                        }
                    }
                }
                // The pager is reset and refreshed after the rebuild so it counts and slices the
                // new rows.
                _pager?.Reset();
                _pager?.Refresh();

                // 拉取每个单据的最新快递摘要，用于列表「快递」列显示单号/状态
                await LoadExpressSummariesAsync();
            }
            catch (Exception ex)
            {
                // Only the latest request shows an error. Failures of superseded loads are
                // dropped.
                if (requestId == _listRequestId)
                    Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败（可点击查询或刷新重试）", ex);
            }
            finally
            {
                // A superseded call leaves the grid disabled, because the newer call owns it and
                // re-enables it in its own finally.
                if (requestId == _listRequestId) DgList.IsEnabled = true;
            }
        }

        /// <summary>拉取列表中所有批发单的最新快递摘要，并按状态设置列表的按钮显示</summary>
        private async System.Threading.Tasks.Task LoadExpressSummariesAsync()
        {
            // Only positive ids are queried. With none, the method returns and leaves the express
            // fields of the rows as they are.
            var ids = _list.Where(x => x.Id > 0).Select(x => x.Id).ToList();
            if (ids.Count == 0) return;
            System.Collections.Generic.Dictionary<int, JObject> map = new System.Collections.Generic.Dictionary<int, JObject>();
            try
            {
                // Any failure here is swallowed and leaves the map empty. Every row then gets the
                // default express state below, so the list still shows.
                map = await ExpressClient.GetShipmentSummariesAsync(ids);
            }
            catch { }

            foreach (var it in _list)
            {
                it.ExpressText = "";
                it.ExpressShipmentId = 0;
                // The ship button depends only on the order being approved and is not changed when
                // a shipment summary exists.
                it.CanExpressShip = it.Status == "approved" ? Visibility.Visible : Visibility.Collapsed;
                it.CanExpressReprint = Visibility.Collapsed;
                it.CanExpressCancel = Visibility.Collapsed;

                if (map.TryGetValue(it.Id, out var s))
                {
                    var stt = Services.ApiHelper.SafeGetInt(s["status"], 0);
                    var waybillNo = s["waybillNo"]?.ToString() ?? "";
                    var statusText = s["statusText"]?.ToString() ?? "";
                    // A waybill "W1" with status text "T" gives "W1 T". Without a waybill only the
                    // status text is shown.
                    it.ExpressText = string.IsNullOrEmpty(waybillNo) ? statusText : $"{waybillNo} {statusText}";
                    // Uses "shipmentId" and falls back to "id" when that key is absent. 0 means no
                    // shipment id.
                    it.ExpressShipmentId = Services.ApiHelper.SafeGetInt(s["shipmentId"] ?? s["id"], 0);
                    // Status 4 is treated as cancelled and 0 as a pending draft. Reprint needs
                    // neither of these and a non-empty waybill, and cancel is offered for every
                    // status except 4.
                    var cancelled = stt == 4;
                    var pendingDraft = stt == 0;
                    it.CanExpressReprint = (!cancelled && !pendingDraft && !string.IsNullOrEmpty(waybillNo)) ? Visibility.Visible : Visibility.Collapsed;
                    it.CanExpressCancel = cancelled ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            // Refresh rebuilds the visible page slice so the grid picks up the express fields set
            // above.
            _pager?.Refresh();
        }

        private void BtnExpressShip_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the order id. The list reloads after the dialog closes,
            // whatever the dialog's result.
            if (!(sender is Button b) || b.Tag == null) return;
            var id = Convert.ToInt32(b.Tag);
            try { new Dialogs.ExpressShipDialog(id) { Owner = Window.GetWindow(this) }.ShowDialog(); LoadList(); }
            catch (Exception ex) { Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "打开寄快递失败", ex); }
        }

        private async void BtnExpressReprint_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || btn.Tag == null) return;
            var id = Convert.ToInt32(btn.Tag);
            // Non-positive ids stop here with no call made.
            if (id <= 0) return;
            // The button stays disabled until the print finishes, so repeated clicks cannot send
            // duplicate prints. The finally re-enables it even on failure.
            btn.IsEnabled = false;
            try
            {
                // The confirm callback asks whether the label actually came out of the printer and
                // returns true only on Yes. The list reloads only when the result is Ok.
                var pr = await ExpressLabelPrintService.PrintAndRecordAsync(id, "", true,
                    confirm => ModernMessageBox.ShowYesNo(
                        "面单已发送到打印机。确认已经打印出纸了吗？", "确认出纸",
                        ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this)) == true);
                if (!pr.Ok) ModernMessageBox.Show("补打失败：" + pr.Error, "打印失败", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                else LoadList();
            }
            catch (Exception ex) { Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "补打失败", ex); }
            finally { btn.IsEnabled = true; }
        }

        private async void BtnExpressCancel_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || btn.Tag == null) return;
            var id = Convert.ToInt32(btn.Tag);
            if (id <= 0) return;
            // The user must answer Yes before anything is sent. Any other answer returns with the
            // button untouched.
            if (ModernMessageBox.ShowYesNo("确定取消该快递单吗？\n取消后可以重新寄件（会生成新的运单号）。\n注意：取消快递单不会自动退库存。",
                "确认取消", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            btn.IsEnabled = false;
            try
            {
                // The fixed reason text is sent with the cancel request, and the list reloads only
                // when the result is Ok.
                var res = await ExpressClient.CancelAsync(id, "列表页取消");
                if (!res.Ok) ModernMessageBox.Show("取消失败：" + res.Error, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                else LoadList();
            }
            catch (Exception ex) { Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "取消失败", ex); }
            finally { btn.IsEnabled = true; }
        }

        /// <summary>
        /// Index 1 maps to "pending", 2 to "approved", and any other index, including 0, to the
        /// empty "all statuses" value.
        /// </summary>
        private string GetSelectedStatus()
        {
            if (CmbStatusFilter.SelectedIndex == 1) return "pending";
            if (CmbStatusFilter.SelectedIndex == 2) return "approved";
            return "";
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Id 0 opens the editor for a new order.
            ShowEditDialog(0, false);
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                var id = Convert.ToInt32(btn.Tag);
                var item = _list.FirstOrDefault(x => x.Id == id);
                // An approved order opens read-only. If the id is not in _list, item is null and
                // the editor opens editable.
                ShowEditDialog(id, item?.Status == "approved");
            }
        }

        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || btn.Tag == null) return;
            var id = Convert.ToInt32(btn.Tag);
            btn.IsEnabled = false;
            try
            {
                // 拉单据 + 明细
                var detailResult = await ApiHelper.GetAsync("/api/wholesale/orders?id=" + id, 10000);
                var detailJson = Newtonsoft.Json.Linq.JObject.Parse(detailResult);
                // A missing or non-true "success" shows the error and stops before a print model
                // is built.
                if (detailJson["success"]?.Value<bool>() != true)
                {
                    ModernMessageBox.Show("加载单据失败: " + (detailJson["error"]?.ToString() ?? "未知错误"), "错误",
                        ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return;
                }
                var model = new Services.DocPrintModel
                {
                    Title = "批发出库单",
                    PartyLabel = "客户名称",
                    DateLabel = "单据日期",
                    StoreLabel = "门店"
                };
                if (detailJson["data"] is Newtonsoft.Json.Linq.JObject d)
                {
                    model.DocumentNo = d["documentNo"]?.ToString() ?? "";
                    model.PartyName = d["customerName"]?.ToString() ?? "";
                    model.StoreName = d["storeName"]?.ToString() ?? "";
                    model.TitlePrefix = model.StoreName;
                    model.OperatorName = d["operatorName"]?.ToString() ?? "";
                    model.Remark = d["remark"]?.ToString() ?? "";
                    var contact = d["customerContactName"]?.ToString() ?? "";
                    var phone = d["customerPhone"]?.ToString() ?? "";
                    // Contact "A" and phone "B" give "A B". If only one is set that one is used,
                    // and if neither is set the result is empty.
                    model.PartyPhone = (contact.Trim().Length > 0 && phone.Trim().Length > 0)
                        ? contact.Trim() + " " + phone.Trim()
                        : contact.Trim().Length > 0 ? contact.Trim() : phone.Trim();
                    model.PartyAddress = d["customerAddress"]?.ToString() ?? "";
                    var created = d["createdAt"]?.ToString() ?? "";
                    // Takes the first ten characters, the date part of an ISO-style timestamp.
                    // Shorter values leave model.Date unset.
                    if (created.Length >= 10) model.Date = Services.DocPrintService.FormatCnDate(created.Substring(0, 10));
                }
                // The tail lines are added even when "data" was missing, in which case they show
                // only their labels.
                model.TailLines.Add("销售员：" + model.OperatorName);
                model.TailLines.Add("地址：" + model.PartyAddress);
                var idx = 0;
                if (detailJson["items"] is Newtonsoft.Json.Linq.JArray arr)
                {
                    foreach (var it in arr)
                    {
                        // Line numbers start at 1 and follow the order of the server array.
                        idx++;
                        model.Items.Add(new Services.DocPrintItem
                        {
                            LineNo = idx,
                            Code = it["productCode"]?.ToString() ?? "",
                            Name = it["productName"]?.ToString() ?? "",
                            Spec = it["spec"]?.ToString() ?? "",
                            Barcode = it["barcode"]?.ToString() ?? "",
                            Category = it["category"]?.ToString() ?? "",
                            Unit = it["unit"]?.ToString() ?? "",
                            Quantity = it["quantity"] != null ? it["quantity"].Value<double>() : 0d,
                            Price = it["price"] != null ? it["price"].Value<double>() : 0d,
                            Remark = it["remark"]?.ToString() ?? ""
                        });
                    }
                }
                // An order with no item lines is not previewed.
                if (model.Items.Count == 0)
                {
                    ModernMessageBox.Show("该单据没有商品明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }

                // This is the same file that BtnPrintSettings_Click edits, so saved settings apply
                // to the next preview.
                var config = Services.DocPrintConfig.Load("wholesale_print_config.json");
                var win = new PrintPreviewWindow(model, config) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "打印失败", ex);
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is given the settings from the shared wholesale config file, so what is
            // saved here shapes later print previews.
            var dlg = new DocPrintSettingsDialog(
                Services.DocPrintConfig.Load("wholesale_print_config.json"),
                "批发出库单") { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        private void DgList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DgList.SelectedItem is WholesaleListItem item)
            {
                // A double-click follows the same read-only rule as the view button.
                ShowEditDialog(item.Id, item.Status == "approved");
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                var id = Convert.ToInt32(btn.Tag);
                // Always opens editable. The edit button is shown only for pending rows.
                ShowEditDialog(id, false);
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                var id = Convert.ToInt32(btn.Tag);
                // Auditing changes stock, so the user must confirm first. Any answer other than
                // Yes does nothing.
                if (ModernMessageBox.ShowYesNo("确定审核此单据吗？审核后将影响库存。", "确认审核", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) == true)
                {
                    try
                    {
                        // The audit records the current session user. The long 180-second timeout
                        // keeps a slow stock update from failing early.
                        var data = new { id = id, auditUserId = CurrentSession.UserId, auditUserName = CurrentSession.DisplayName };
                        var result = await ApiHelper.PostAsync("/api/wholesale/orders/audit", JsonConvert.SerializeObject(data), 180000);
                        var json = JObject.Parse(result);

                        if (json["success"] != null && json["success"].Value<bool>())
                        {
                            ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, Window.GetWindow(this));
                            LoadList();
                        }
                        else
                        {
                            ModernMessageBox.Show("审核失败: " + (json["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                        }
                    }
                    catch (Exception ex)
                    {
                        ModernMessageBox.Show("审核失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    }
                }
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                var id = Convert.ToInt32(btn.Tag);
                if (ModernMessageBox.ShowYesNo("确定删除此单据吗？", "确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) == true)
                {
                    try
                    {
                        // The order id goes in the query string and no body is sent. The list
                        // reloads only when the server reports success.
                        var result = await ApiHelper.DeleteAsync("/api/wholesale/orders?id=" + id, null);
                        var json = JObject.Parse(result);

                        if (json["success"] != null && json["success"].Value<bool>())
                        {
                            LoadList();
                        }
                        else
                        {
                            ModernMessageBox.Show("删除失败: " + (json["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                        }
                    }
                    catch (Exception ex)
                    {
                        ModernMessageBox.Show("删除失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    }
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
            // Enter in the keyword box runs the same query as the filter button.
            if (e.Key == Key.Return)
                LoadList();
        }

        private void ShowEditDialog(int id, bool readOnly)
        {
            // Nothing opens when the control is not hosted in MainWindow.
            var window = Window.GetWindow(this) as Views.MainWindow;
            if (window == null) return;

            // Each existing order gets its own tab key, so reopening it reuses that key, while all
            // new orders share one key.
            string tabKey = id > 0 ? $"wholesale_order_edit_{id}" : "wholesale_order_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "批发出库单";
            var editControl = new WholesaleOrderEditControl(id, readOnly);

            // When editing ends, the helper closes out the tab and is given LoadList to refresh
            // this list.
            editControl.OnEditDone += (success) =>
            {
                DocumentEditHelper.Finish(this, tabKey, title, "wholesale_order", success, LoadList);
            };
            // Read-only tabs get no close-and-new action. Editable ones open a fresh new-order tab
            // through this same method.
            if (!readOnly)
                DocumentEditHelper.AttachCloseAndNew(editControl, () => ShowEditDialog(0, false));

            window.OpenCustomTab(tabKey, title, editControl, "wholesale");
        }

        public void ApplyTheme(bool isDark) { }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // DgList holds only the current page slice, so the whole loaded list is put in it
            // for the export and the pager restores the current page afterwards.
            try { DgList.ItemsSource = _list.ToList(); Services.TableExportService.ExportGrid(DgList); }
            catch (Exception ex) { System.Windows.MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { _pager?.Refresh(); }
        }

    }
}
