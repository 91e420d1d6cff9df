/*
 * Shows a paged, filterable list of purchase receipt documents fetched from the backend, with
 * per-row view, edit, audit, delete and print actions. LoadList builds a query URL from the
 * status, store, keyword and date filters, downloads the rows into _list and hands paging to a
 * PagerBar that puts one page slice at a time into DgList. Each reload takes a new request number
 * so that an older response arriving late is dropped. The audit and delete actions, and edit tabs
 * when they finish, all call LoadList again so the grid reflects the server after each change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// One grid row built from a list response; the three Visibility properties let row buttons
    /// bind straight to whether the document can still be changed.
    /// </summary>
    public class PurchaseListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string SupplierName { get; set; } = "";
        /// <summary>
        /// Defaults to pending, matching the fallback LoadList uses when the response has no
        /// status.
        /// </summary>
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public double Amount { get; set; }
        public double TotalQuantity { get; set; }
        public string StoreName { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }

    public partial class PurchaseOrderControl : UserControl
    {
        /// <summary>
        /// Holds every row of the last successful load; the grid only ever shows a page slice of
        /// it, so totals and export read from here rather than from DgList.
        /// </summary>
        private ObservableCollection<PurchaseListItem> _list = new ObservableCollection<PurchaseListItem>();
        private PagerBar _pager;
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Incremented by each LoadList call; an awaited step whose captured number no longer
        /// matches knows a newer load has started and stops without touching the UI.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Set only after InitializeComponent, so a LoadList raised by control events while the
        /// XAML is still loading returns early.
        /// </summary>
        private bool _controlsReady;

        public PurchaseOrderControl()
        {
            InitializeComponent();
            _controlsReady = true;
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            _pager = PagerBar.PlaceUnder(DgList);
            _pager.Attach(() => _list.Count, (page, size) =>
            {
                // Page numbers start at 1: page 3 with size 20 skips 40 rows and shows rows 41 to
                // 60.
                DgList.ItemsSource = _list.Skip((page - 1) * size).Take(size).ToList();
            });
            // The store filter receives a callback that reloads the list, and LoadList waits for
            // its stores to load before building a URL.
            _storeFilter = new BackendStoreFilter(CmbStore, () => LoadList());
            LoadList();
        }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returning before the combo is loaded keeps the initial selection set by XAML from
            // applying dates and reloading early.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadList();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            ListColumnSettings.ShowDialog(DgList, TableExportService.GridKey(DgList), "采购入库单");
        }

        private async void LoadList()
        {
            // Both guards are needed because LoadList can be reached from event handlers before
            // the constructor has created the store filter.
            if (!_controlsReady || _storeFilter == null) return;
            int requestId = ++_listRequestId;
            // Clearing and refreshing first makes the grid and totals show empty while the request
            // runs, instead of stale rows under new filters.
            _list.Clear();
            UpdateListTotal();
            _pager?.Refresh();
            DgList.IsEnabled = false;
            try
            {
                JObject result = null;
                // Attempts run as 0, 1 and 2, so a connection failure is tried at most three times
                // with 1.2 seconds between tries; any other exception is rethrown at once.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        await _storeFilter.EnsureLoadedAsync();
                        // Checked after each await because the user may have changed a filter
                        // meanwhile; the finally block then leaves the grid to the newer request.
                        if (requestId != _listRequestId) return;
                        string status = GetSelectedStatus();
                        var json = await ApiHelper.GetAsync(BuildListUrl(status), 10000);
                        if (requestId != _listRequestId) return;
                        result = JObject.Parse(json);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A retry is made for socket or web exceptions, or for an exception whose
                        // message contains the connection-failure text that ApiHelper is matched
                        // against here.
                        bool retry = ex.Message.IndexOf("无法连接服务器", StringComparison.Ordinal) >= 0
                            || ex is System.Net.WebException || ex is System.Net.Sockets.SocketException;
                        if (!retry || attempt >= 2) throw;
                        await Task.Delay(1200);
                        if (requestId != _listRequestId) return;
                    }
                }

                // A missing or false success flag becomes an exception carrying the server error
                // text, so it reaches the same error dialog as network failures.
                if (!(result?.Value<bool?>("success") ?? false))
                    throw new InvalidOperationException(
                        result?.Value<string>("error") ?? "加载失败，请重试");

                // Cleared again because a rapid second call could have added rows between the
                // first clear and this point.
                _list.Clear();
                if (result["success"]?.Value<bool>() == true)
                {
                    var data = result["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var item in data)
                        {
                            // Rows missing a status get Status pending, yet the edit, audit and
                            // delete buttons show only when the raw status is exactly pending, and
                            // any status other than approved is labelled as awaiting audit.
                            _list.Add(new PurchaseListItem
                            {
                                Id = ApiHelper.SafeGetInt(item["id"]),
                                DocumentNo = item["documentNo"]?.ToString() ?? "",
                                SupplierName = item["supplierName"]?.ToString() ?? "",
                                Status = item["status"]?.ToString() ?? "pending",
                                StatusText = item["status"]?.ToString() == "approved" ? "已审核" : "待审核",
                                Amount = ApiHelper.SafeGetDouble(item["amount"]),
                                TotalQuantity = ApiHelper.SafeGetDouble(item["totalQuantity"]),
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
                UpdateListTotal();
                // Reset goes back to the first page, since the previous page number may exceed the
                // new row count.
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                if (requestId != _listRequestId) return;
                // Errors from a superseded request were already dropped above, so only the latest
                // load reports a failure.
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败（可点击查询或刷新重试）", ex);
            }
            finally
            {
                // A newer load that is still running keeps the grid disabled even after this older
                // call ends.
                if (requestId == _listRequestId) DgList.IsEnabled = true;
            }
        }

        private string BuildListUrl(string status)
        {
            // An empty status still adds the parameter with no value, which is how all statuses
            // are requested; for example store 5 and keyword "a b" give
            // status=&storeId=5&keyword=a%20b.
            var url = "/api/purchase/orders?status=" + status;
            int storeId = _storeFilter.StoreId;
            // A store id of zero or less leaves out the store parameter, requesting every store.
            if (storeId > 0) url += "&storeId=" + storeId;
            string keyword = TxtKeyword.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(keyword)) url += "&keyword=" + Uri.EscapeDataString(keyword);
            // Dates are sent as day-only values, so the time part of the picker is dropped.
            if (DpStart.SelectedDate.HasValue) url += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
            if (DpEnd.SelectedDate.HasValue) url += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");
            return url;
        }

        private void UpdateListTotal()
        {
            try
            {
                if (TxtListTotal == null) return;
                // Sums the whole loaded list, not the visible page; 12.5 units show as 12.5, and
                // an amount of 1234.5 shows with two decimals and group separators by the current
                // culture, such as 1,234.50.
                double qty = _list.Sum(x => x.TotalQuantity);
                double amt = _list.Sum(x => x.Amount);
                TxtListTotal.Text = $"共 {_list.Count} 张，数量合计 {qty:0.###}，金额合计 ¥{amt:N2}";
            }
            catch { }
        }

        private string GetSelectedStatus()
        {
            // Index 0 and any other index give an empty status, meaning no status filter.
            if (CmbStatusFilter.SelectedIndex == 1) return "pending";
            if (CmbStatusFilter.SelectedIndex == 2) return "approved";
            return "";
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog(0);
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                var item = _list.FirstOrDefault(x => x.Id == id);
                // A row not found in _list opens editable; only approved documents open read-only.
                bool readOnly = item?.Status == "approved";
                ShowEditDialog(id, readOnly);
            }
        }

        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // The button is captured here so the finally block can re-enable the same button after
            // every return path.
            if (!(sender is Button btn) || btn.Tag == null) return;
            int id = Convert.ToInt32(btn.Tag);
            // The list row supplies header fields that the single-document response may lack; it
            // is null if the list reloaded since the click, leaving those fields empty.
            var listItem = _list.FirstOrDefault(x => x.Id == id);
            btn.IsEnabled = false;
            try
            {
                var response = await ApiHelper.GetAsync("/api/purchase/orders?id=" + id, 10000);
                var result = JObject.Parse(response);
                if (!(result["success"]?.Value<bool>() ?? false))
                {
                    ModernMessageBox.Show("加载单据失败: " + (result["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return;
                }

                var doc = new DocPrintModel
                {
                    Title = "采购入库单",
                    PartyLabel = "供应商",
                    StoreLabel = "门店",
                    PartyName = listItem?.SupplierName ?? "",
                    StoreName = listItem?.StoreName ?? "",
                    OperatorName = listItem?.OperatorName ?? "",
                    Remark = listItem?.Remark ?? "",
                    SignLine = "制单人：________          审核人：________          收货人：________"
                };
                // The first ten characters of the timestamp are taken as the date, and the
                // response value below overrides it when long enough.
                if (listItem != null && listItem.CreatedAt.Length >= 10) doc.Date = listItem.CreatedAt.Substring(0, 10);

                if (result["data"] is JObject data)
                {
                    doc.DocumentNo = data["documentNo"]?.ToString() ?? "";
                    // The response remark replaces the list remark only when present, otherwise
                    // the list value stays.
                    doc.Remark = data["remark"]?.ToString() ?? doc.Remark;
                    var createdAt = data["createdAt"]?.ToString() ?? "";
                    if (createdAt.Length >= 10) doc.Date = createdAt.Substring(0, 10);
                }

                int lineNo = 0;
                if (result["items"] is JArray items)
                {
                    foreach (var it in items)
                    {
                        lineNo++;
                        doc.Items.Add(new DocPrintItem
                        {
                            LineNo = lineNo,
                            Code = it["productCode"]?.ToString() ?? "",
                            Name = it["productName"]?.ToString() ?? "",
                            Spec = it["spec"]?.ToString() ?? "",
                            Barcode = it["barcode"]?.ToString() ?? "",
                            Category = it["category"]?.ToString() ?? "",
                            Unit = it["unit"]?.ToString() ?? "",
                            Quantity = it["quantity"]?.Value<double>() ?? 0,
                            Price = it["costPrice"]?.Value<double>() ?? it["price"]?.Value<double>() ?? 0
                        });
                    }
                }

                // A document with no item lines opens no preview and shows a warning instead.
                if (doc.Items.Count == 0)
                {
                    ModernMessageBox.Show("该单据没有商品明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }

                // Printing and the print-settings dialog read the same config file, so settings
                // saved there apply to later prints.
                var cfg = DocPrintConfig.Load("purchase_print_config.json");
                new PrintPreviewWindow(doc, cfg) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "打印失败", ex);
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            var cfg = DocPrintConfig.Load("purchase_print_config.json");
            new DocPrintSettingsDialog(cfg, "采购入库单") { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void DgList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = DgList.SelectedItem as PurchaseListItem;
            // Opens read-only for approved rows, matching BtnView_Click.
            if (item != null) ShowEditDialog(item.Id, item.Status == "approved");
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id);
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                // Only an explicit yes continues; no or closing the box both return.
                if (ModernMessageBox.ShowYesNo("确定审核此单据吗？审核后将影响库存。", "确认审核", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true)
                    return;
                try
                {
                    var payload = new
                    {
                        id = id,
                        userId = CurrentSession.UserId,
                        userName = CurrentSession.DisplayName
                    };
                    var json = JsonConvert.SerializeObject(payload);
                    var response = await ApiHelper.PostAsync("/api/purchase/orders/audit", json);
                    var result = JObject.Parse(response);
                    // The list is reloaded after both success and a server-side failure so row
                    // states match the server; an exception skips the reload.
                    if (result["success"]?.Value<bool>() == true)
                    {
                        ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, Window.GetWindow(this));
                        LoadList();
                    }
                    else
                    {
                        ModernMessageBox.Show("审核失败: " + (result["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                        LoadList();
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("审核失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                }
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                if (ModernMessageBox.ShowYesNo("确定删除此单据吗？", "确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true)
                    return;
                try
                {
                    var response = await ApiHelper.DeleteAsync("/api/purchase/orders?id=" + id);
                    var result = JObject.Parse(response);
                    // Unlike audit, a refused delete leaves the list as it was.
                    if (result["success"]?.Value<bool>() == true)
                    {
                        LoadList();
                    }
                    else
                    {
                        ModernMessageBox.Show("删除失败: " + (result["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("删除失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                }
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadList();
        private void CmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadList();
        private void BtnFilter_Click(object sender, RoutedEventArgs e) => LoadList();
        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) LoadList(); }

        private void ShowEditDialog(int id, bool readOnly = false)
        {
            var main = Window.GetWindow(this) as Views.MainWindow;
            // Without a MainWindow host there is nowhere to open a tab, so the request is ignored.
            if (main == null) return;
            // Each existing document gets its own tab key, so opening it twice reaches one tab,
            // while every new document shares a single key.
            string tabKey = id > 0 ? $"purchase_order_edit_{id}" : "purchase_order_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "采购入库单";
            var editControl = new PurchaseOrderEditControl(id, readOnly);
            editControl.OnEditDone += delegate(bool success)
            {
                // Finish receives the same key and title that opened the tab, plus a callback that
                // reloads this list.
                DocumentEditHelper.Finish(this, tabKey, title, "purchase_order", success,
                    delegate { LoadList(); });
            };
            // A close-and-new action is attached only to editable tabs and opens a fresh
            // new-document tab.
            if (!readOnly) DocumentEditHelper.AttachCloseAndNew(editControl,
                () => ShowEditDialog(0));
            main.OpenCustomTab(tabKey, title, editControl, "purchase");
        }

        public void ApplyTheme(bool isDark)
        {
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // DgList holds only the current page slice, so the whole loaded list is put in it
            // for the export and the pager restores the current page afterwards.
            try { DgList.ItemsSource = _list.ToList(); TableExportService.ExportGrid(DgList); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { _pager?.Refresh(); }
        }
    }
}
