/*
 * Lists inventory adjustment documents with status, store, keyword and date filters, and opens
 * them in editor tabs. LoadList builds a query URL from the filter controls and loads the whole
 * result into _list. The PagerBar then slices _list into the page that DgList shows. The
 * constructor starts LoadStores and LoadList without awaiting either, so each fills its own
 * controls when its request returns. Row buttons carry the document id in Tag. Audit and delete
 * call the server and reload the list on success, while add, edit, view and double-click open an
 * AdjustmentEditControl tab through MainWindow.
 */
using System;
using System.Collections.ObjectModel;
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
    public partial class InventoryAdjustmentControl : UserControl
    {
        /// <summary>
        /// Holds every row of the last query; DgList only ever receives the current page's slice of
        /// it.
        /// </summary>
        private ObservableCollection<AdjustmentListItem> _list = new ObservableCollection<AdjustmentListItem>();
        private PagerBar _pager;

        public InventoryAdjustmentControl()
        {
            InitializeComponent();
            // Both pickers default to today, so the first query sends today's date as both
            // startDate and endDate.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            _pager = PagerBar.PlaceUnder(DgList);
            // The pager reads the total from _list.Count and sets DgList.ItemsSource to one page
            // on each page change. For example, page 3 with size 20 skips 40 items and takes items
            // 41–60.
            _pager.Attach(() => _list.Count, (page, size) =>
            {
                DgList.ItemsSource = _list.Skip((page - 1) * size).Take(size).ToList();
            });
            LoadStores();
            LoadList();
        }

        public void ApplyTheme(bool isDark)
        {
        }

        private async void LoadStores()
        {
            try
            {
                string storesText = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                JObject storesResult = JObject.Parse(storesText);
                // The store list is replaced only when the response has success true and a data
                // array; otherwise the combo keeps its current items and no message is shown.
                if ((bool?)storesResult["success"] == true && storesResult["data"] is JArray storesArray)
                {
                    ObservableCollection<StoreItem> stores = new ObservableCollection<StoreItem>();
                    // Id 0 stands for all stores; LoadList adds storeId only when the selected id
                    // is above 0.
                    stores.Add(new StoreItem { Id = 0, Name = "全部" });
                    // Entries come from StorePermissionHelper.ParseAndFilter applied to the same
                    // response text with the view scope; any entry whose id is missing or not
                    // positive is skipped.
                    foreach (JToken s in StorePermissionHelper.ParseAndFilter(storesText, "view", false))
                    {
                        int sid = ApiHelper.SafeGetInt(s["id"], 0);
                        if (sid <= 0) continue;
                        stores.Add(new StoreItem { Id = sid, Name = s["name"]?.ToString() ?? "" });
                    }
                    CmbStore.ItemsSource = stores;
                    CmbStore.SelectedIndex = 0;
                    // The combo is enabled only with more than two entries, meaning the all-stores
                    // item plus at least two stores. With a single store it stays fixed on 全部.
                    CmbStore.IsEnabled = stores.Count > 2;
                }
            }
            catch (Exception ex)
            {
                // 门店 ComboBox 加载失败挂 ToolTip，不打断主体数据列表
                CmbStore.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
            }
        }

        private async void LoadList()
        {
            try
            {
                // Each control read is wrapped so that a failing read adds an empty value instead
                // of aborting the load. Status is always sent, even when empty, while the other
                // parameters are appended only when set.
                string status = ""; try { status = GetSelectedStatus(); } catch { }
                string url = "/api/inventory/adjustments?status=" + status;
                try { StoreItem _store = CmbStore?.SelectedItem as StoreItem; int _sid = _store != null ? _store.Id : 0; if (_sid > 0) url += "&storeId=" + _sid; } catch {}
                string keyword = ""; try { keyword = TxtKeyword?.Text?.Trim() ?? ""; } catch { }
                // Uri.EscapeDataString keeps spaces or & in the keyword from breaking the query
                // string.
                if (!string.IsNullOrEmpty(keyword)) url += "&keyword=" + Uri.EscapeDataString(keyword);
                DateTime? dpStart = null;
            try { dpStart = DpStart?.SelectedDate; } catch { }
            DateTime? dpEnd = null;
            try { dpEnd = DpEnd?.SelectedDate; } catch { }
                // Dates are sent as yyyy-MM-dd, e.g. &startDate=2024-01-05 for that day.
                if (dpStart.HasValue) url += "&startDate=" + dpStart.Value.ToString("yyyy-MM-dd");
                if (dpEnd.HasValue) url += "&endDate=" + dpEnd.Value.ToString("yyyy-MM-dd");
                string result = await ApiHelper.GetAsync(url, 10000);
                JObject resultObj;
                // An unparsable response becomes an empty object, which fails the success check
                // below, so the list is simply cleared and no error is raised.
                try { resultObj = JObject.Parse(result); } catch { resultObj = new JObject(); }
                // _list is cleared only after the request returns, so the previous rows stay
                // visible while the request is pending.
                _list.Clear();
                if (resultObj != null && (bool?)resultObj["success"] == true)
                {
                    JArray data = resultObj["data"] as JArray;
                    if (data != null)
                        foreach (JToken item in data)
                        {
                            try
                            {
                                // Missing fields default to in and pending. Any adjustType other
                                // than in displays as 盘亏, and any status other than approved
                                // displays as 待审核.
                                string adjustType = item["adjustType"]?.ToString() ?? "in";
                            string status2 = item["status"]?.ToString() ?? "pending";
                            // Edit, audit and delete are visible only when status is exactly
                            // pending. Approved rows, and rows with any other status, hide all
                            // three buttons.
                            _list.Add(new AdjustmentListItem
                            {
                                Id = ApiHelper.SafeGetInt(item["id"], 0),
                                DocumentNo = item["documentNo"]?.ToString() ?? "",
                                AdjustType = adjustType,
                                AdjustTypeText = adjustType == "in" ? "盘盈" : "盘亏",
                                Status = status2,
                                StatusText = status2 == "approved" ? "已审核" : "待审核",
                                StoreName = item["storeName"]?.ToString() ?? "",
                                OperatorName = item["operatorName"]?.ToString() ?? "",
                                Remark = item["remark"]?.ToString() ?? "",
                                CreatedAt = item["createdAt"]?.ToString() ?? "",
                                CanEdit = status2 == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                CanAudit = status2 == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                CanDelete = status2 == "pending" ? Visibility.Visible : Visibility.Collapsed
                            });
                            }
                            catch { /* 单条解析失败跳过 */ }
                        }
                }
                // Reset followed by Refresh re-pages from the new _list count; this runs whether
                // or not the request succeeded, so a failed query shows an empty grid.
                _pager?.Reset(); _pager?.Refresh();
            }
            catch(Exception ex)
            {
                // Only exceptions outside the guarded reads reach this point, such as a failing
                // GetAsync; they are reported through ErrorReportDialog, owned by this control's
                // window.
                TalraNix.Client.WPF.Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex, null);
            }
        }

        private string GetSelectedStatus()
        {
            // Index 0, or any other index, means no status filter and is sent as an empty status
            // value.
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
            Button btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                // Tag holds the row id; Convert.ToInt32 throws if the Tag is not convertible to an
                // integer.
                int id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, true);
            }
        }

        private void DgList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AdjustmentListItem item = DgList.SelectedItem as AdjustmentListItem;
            if (item != null)
            {
                // DataGrid 双击以只读方式查看当前行
                ShowEditDialog(item.Id, true);
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, false);
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                // Nothing is sent unless the user answers Yes.
                var result1 = MessageBox.Show("确定审核此单据吗？审核后将影响库存。", "确认审核", MessageBoxButton.YesNo);
                if (result1 != MessageBoxResult.Yes) return;

                try
                {
                    // The audit body sends the document id and the current session user as the
                    // operator.
                    JObject body = new JObject();
                    body["id"] = id;
                    body["operatorId"] = CurrentSession.UserId;
                    body["operatorName"] = CurrentSession.DisplayName;
                    string auditResult = await ApiHelper.PostAsync("/api/inventory/adjustments/audit", JsonConvert.SerializeObject(body));
                    JObject auditObj = JObject.Parse(auditResult);
                    if ((bool?)auditObj["success"] == true)
                    {
                        MessageBox.Show("审核成功");
                        // Reloading after success refreshes the row, so the audited document loses
                        // its edit, audit and delete buttons.
                        LoadList();
                    }
                    else
                    {
                        // A failed audit shows the server's error field, or 未知错误 when the server
                        // gives none.
                        MessageBox.Show("审核失败: " + (auditObj["error"]?.ToString() ?? "未知错误"));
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
            Button btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                var result = MessageBox.Show("确定删除此单据吗？", "确认", MessageBoxButton.YesNo);
                if (result != MessageBoxResult.Yes) return;

                try
                {
                    // The id travels as a query parameter with no body; a successful delete
                    // reloads the list without a message.
                    string deleteResult = await ApiHelper.DeleteAsync("/api/inventory/adjustments?id=" + id, null);
                    JObject deleteObj = JObject.Parse(deleteResult);
                    if ((bool?)deleteObj["success"] == true)
                    {
                        LoadList();
                    }
                    else
                    {
                        MessageBox.Show("删除失败: " + (deleteObj["error"]?.ToString() ?? "未知错误"));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("删除失败: " + ex.Message);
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
                LoadList();
        }

        private void ShowEditDialog(int id, bool readOnly)
        {
            MainWindow mainWindow = Window.GetWindow(this) as MainWindow;
            // Outside a MainWindow there is nowhere to host the tab, so the request is ignored.
            if (mainWindow == null) return;

            // Each existing document gets its own tab key from its id, while every new document
            // uses the shared key adjustment_edit_new. For example, id 42 opened read-only gets
            // adjustment_edit_42 with the title 查看库存调整单.
            string tabKey = id > 0 ? string.Format("adjustment_edit_{0}", id) : "adjustment_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "库存调整单";
            AdjustmentEditControl editControl = new AdjustmentEditControl(id, readOnly);
            editControl.OnEditDone += (success) =>
            {
                // LoadList is handed to DocumentEditHelper.Finish together with the tab key, title
                // and success flag, so the finish step can refresh this list.
                DocumentEditHelper.Finish(this, tabKey, title, "inventory_adjustment", success, LoadList);
            };
            if (!readOnly)
            {
                // Only editable editors get the close-and-new hook, which reopens a blank
                // new-document tab through this same method.
                DocumentEditHelper.AttachCloseAndNew(editControl, () => ShowEditDialog(0, false));
            }

            mainWindow.OpenCustomTab(tabKey, title, editControl, "inventory");
        }
    }

    /// <summary>
    /// Row model for DgList. Its defaults describe a pending in document whose three action buttons
    /// are all hidden.
    /// </summary>
    public class AdjustmentListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string AdjustType { get; set; } = "in";
        public string AdjustTypeText { get; set; } = "";
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        /// <summary>
        /// These are Visibility values rather than flags so they can drive the row buttons
        /// directly; LoadList sets them, and a default instance keeps them Collapsed.
        /// </summary>
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
