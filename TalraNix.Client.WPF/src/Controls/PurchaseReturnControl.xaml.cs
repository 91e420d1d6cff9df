/*
 * Lists purchase return orders. LoadList builds a GET query from the status combo, store filter,
 * keyword box and date pickers, parses the JSON reply into PurchaseReturnListItem rows held in
 * _list, and a PagerBar shows them in the grid one page at a time. The query and refresh buttons,
 * Enter in the keyword box, a status change, a successful audit or delete, and a finished edit tab
 * each call LoadList again, and a request counter drops replies from loads that a newer one has
 * replaced. New, view and edit open PurchaseReturnEditControl as a tab of MainWindow, while audit
 * and delete ask yes or no and then call the backend directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PurchaseReturnControl : UserControl
    {
        /// <summary>
        /// Created under DgList in the constructor; its load callback sets DgList.ItemsSource to a
        /// slice of _list, so the grid holds only the current page except during export.
        /// </summary>
        private PagerBar _pager;
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Raised at the start of every LoadList; code resuming after an await compares its own
        /// copy with this field and stops if a newer load has begun.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Set right after InitializeComponent, and LoadList returns while it is false, so events
        /// raised while the XAML loads start no request.
        /// </summary>
        private bool _controlsReady;
        /// <summary>
        /// The full result of the last load; totals and export read this, not the page shown.
        /// </summary>
        private ObservableCollection<PurchaseReturnListItem> _list = new ObservableCollection<PurchaseReturnListItem>();

        public PurchaseReturnControl()
        {
            InitializeComponent();
            _controlsReady = true;

            // Both dates start at today, so the first load asks only for today's orders.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            _pager = PagerBar.PlaceUnder(DgList);
            _pager.Attach(
                total: () => _list.Count,
                load: (page, size) => {
                    // Pages count from 1: page 3 with size 20 skips 40 rows and takes rows 41 to
                    // 60, and a short last page just yields fewer.
                    var pageItems = _list.Skip((page - 1) * size).Take(size).ToList();
                    DgList.ItemsSource = pageItems;
                });

            // Built before the first LoadList call, because LoadList returns while _storeFilter is
            // null.
            _storeFilter = new BackendStoreFilter(CmbStore, LoadList);

            LoadList();
        }

        private async void LoadList()
        {
            if (!_controlsReady || _storeFilter == null)
                return;

            // Example: two quick clicks make ids 5 and 6; when reply 5 arrives, 5 differs from 6,
            // so it returns and only request 6 fills the list.
            int requestId = ++_listRequestId;
            // Emptying the list, totals and pager first keeps old rows from showing while the new
            // query runs, and the grid stays disabled until it ends.
            _list.Clear();
            UpdateListTotal();
            _pager?.Refresh();
            DgList.IsEnabled = false;
            try
            {
                // 门店筛选数据可能被后端/其他控件刷新（仓库/门店），这里每次加载前同步一次。
                await _storeFilter.EnsureLoadedAsync();
                // The store filter load is awaited, so a newer LoadList may have started
                // meanwhile.
                if (requestId != _listRequestId) return;

                string status = GetSelectedStatus();
                // For "all" the status parameter is still sent, with an empty value.
                string url = "/api/purchase/return/orders?status=" + status;
                int storeId = _storeFilter.StoreId;
                // A store id of zero or below sends no storeId, which leaves the store unfiltered.
                if (storeId > 0)
                {
                    url += "&storeId=" + storeId;
                }

                string keyword = TxtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is escaped, so spaces, & or = in it cannot break the query
                    // string.
                    url += "&keyword=" + Uri.EscapeDataString(keyword);
                }

                if (DpStart.SelectedDate.HasValue)
                {
                    // A cleared picker omits that bound, so clearing both drops the date range.
                    url += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
                }
                if (DpEnd.SelectedDate.HasValue)
                {
                    url += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");
                }

                var json = await ApiHelper.GetAsync(url, 10000);
                if (requestId != _listRequestId) return;
                var o = JObject.Parse(json);

                // A missing or false success flag throws, so the catch shows the server's error
                // text, or a default message, in the error dialog.
                if (!(o.Value<bool?>("success") ?? false))
                {
                    throw new InvalidOperationException(o.Value<string>("error") ?? "加载失败，请重试");
                }

                _list.Clear();
                if (o["success"]?.Value<bool>() == true && o["data"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        // A row with no status gets Status "pending" and StatusText 待审核, yet all
                        // three action buttons stay collapsed, because those checks read the raw
                        // token, not the defaulted property; any status other than "approved"
                        // shows as 待审核.
                        _list.Add(new PurchaseReturnListItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"], 0),
                            DocumentNo = item["documentNo"]?.ToString() ?? "",
                            SourceOrderNo = item["sourceOrderNo"]?.ToString() ?? "",
                            SupplierName = item["supplierName"]?.ToString() ?? "",
                            Status = item["status"]?.ToString() ?? "pending",
                            StatusText = item["status"]?.ToString() == "approved" ? "已审核" : "待审核",
                            StoreName = item["storeName"]?.ToString() ?? "",
                            OperatorName = item["operatorName"]?.ToString() ?? "",
                            Remark = item["remark"]?.ToString() ?? "",
                            CreatedAt = item["createdAt"]?.ToString() ?? "",
                            Amount = ApiHelper.SafeGetDouble(item["amount"], 0),
                            TotalQuantity = ApiHelper.SafeGetDouble(item["totalQuantity"], 0),
                            CanEdit = item["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                            CanAudit = item["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                            CanDelete = item["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                        });
                    }
                }

                UpdateListTotal();
                _pager?.Reset();
                _pager?.Refresh();
            }
            catch (Exception ex)
            {
                // A failure from a replaced request is not shown.
                if (requestId != _listRequestId) return;
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败（可点击查询或刷新重试）", ex);
            }
            finally
            {
                // Only the latest request enables the grid again; a replaced one leaves that to
                // the newer load.
                if (requestId == _listRequestId)
                    DgList.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sums over all of _list, not the page. Example: quantities 3 and 1.5 with amounts 100 and
        /// 20.5 give 共 2 张，数量合计 4.5，退款金额合计 ¥120.50. It returns if the text block is null, and any
        /// error is swallowed.
        /// </summary>
        private void UpdateListTotal()
        {
            try
            {
                if (TxtListTotal == null)
                {
                    return;
                }

                double totalQty = _list.Sum(x => x.TotalQuantity);
                double totalAmount = _list.Sum(x => x.Amount);
                TxtListTotal.Text = string.Format("共 {0} 张，数量合计 {1:0.###}，退款金额合计 ¥{2:N2}", _list.Count, totalQty, totalAmount);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Index 1 maps to pending and 2 to approved; any other index, including -1 with nothing
        /// selected, gives an empty status.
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

        /// <summary>
        /// Row buttons carry the order id in Tag; with a null Tag the click does nothing.
        /// </summary>
        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, true);
            }
        }

        /// <summary>
        /// A double-click opens the selected row read-only, whatever its status.
        /// </summary>
        private void DgList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DgList.SelectedItem is PurchaseReturnListItem item)
            {
                ShowEditDialog(item.Id, true);
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, false);
            }
        }

        /// <summary>
        /// After Yes, this posts the order id with the current session user's id and display name
        /// as auditor.
        /// </summary>
        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                if (MessageBox.Show("确定审核此退货单吗？审核后将减少库存。", "确认审核", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        var data = new
                        {
                            id = id,
                            auditorId = CurrentSession.UserId,
                            auditorName = CurrentSession.DisplayName
                        };
                        var json = await ApiHelper.PostAsync("/api/purchase/return/orders/audit", JsonConvert.SerializeObject(data));
                        var o = JObject.Parse(json);
                        if (o["success"]?.Value<bool>() == true)
                        {
                            MessageBox.Show("审核成功");
                            // Reloading shows the order as approved and hides its edit, audit and
                            // delete buttons.
                            LoadList();
                        }
                        else
                        {
                            MessageBox.Show("审核失败: " + (o["error"]?.ToString() ?? "未知错误"));
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("审核失败: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The id goes in the query string with no body; a successful delete reloads without a
        /// message.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                if (MessageBox.Show("确定删除此退货单吗？", "确认", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        var json = await ApiHelper.DeleteAsync("/api/purchase/return/orders?id=" + id, null);
                        var o = JObject.Parse(json);
                        if (o["success"]?.Value<bool>() == true)
                        {
                            LoadList();
                        }
                        else
                        {
                            MessageBox.Show("删除失败: " + (o["error"]?.ToString() ?? "未知错误"));
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("删除失败: " + ex.Message);
                    }
                }
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadList();
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            LoadList();
        }

        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                LoadList();
            }
        }

        private void CmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadList();
        }

        /// <summary>
        /// Returns without doing anything if the hosting window is not a MainWindow.
        /// </summary>
        private void ShowEditDialog(int id, bool readOnly)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow == null) return;

            // Each existing order gets its own key, such as purchase_return_edit_42 for id 42,
            // while every new document uses the same purchase_return_edit_new key.
            string tabKey = id > 0 ? $"purchase_return_edit_{id}" : "purchase_return_edit_new";
            // Id 0 is titled 新建 whatever readOnly is; for a positive id, readOnly chooses 查看 over
            // 编辑.
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "采购退货单";
            var editControl = new PurchaseReturnEditControl(id, readOnly);
            editControl.OnEditDone += (success) =>
            {
                // Finish receives LoadList, so finishing an edit can refresh this list.
                DocumentEditHelper.Finish(this, tabKey, title, "purchase_return", success, LoadList);
            };
            // Only editable tabs get the close-and-new hook, and it opens a blank new document.
            if (!readOnly) DocumentEditHelper.AttachCloseAndNew(editControl, () => ShowEditDialog(0, false));
            mainWindow.OpenCustomTab(tabKey, title, editControl, "purchase_return");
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
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Running in finally puts the page slice back even when the export throws.
                _pager?.Refresh();
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }

    /// <summary>
    /// One grid row filled by LoadList; the three Visibility properties start Collapsed and
    /// LoadList makes them Visible only when the status is exactly pending.
    /// </summary>
    public class PurchaseReturnListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string SourceOrderNo { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public double Amount { get; set; }
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public double TotalQuantity { get; set; }
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
