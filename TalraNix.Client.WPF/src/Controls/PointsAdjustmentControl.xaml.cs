/*
 * Lists points adjustment documents from the server, filtered by status, keyword and date range,
 * and lets the user add, audit or delete them. LoadData builds a query string from the filter
 * controls, maps each JSON record to a PointsAdjustmentItem and replaces _rows. The pager then
 * slices _rows into the grid one page at a time. Audit and delete read the row from the clicked
 * button's Tag, ask the user to confirm, call the server and reload on success. Adding opens an
 * edit page as a main-window tab and reloads when that page reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// Row model bound to the grid. Property names match the JSON field names, and statusText and
    /// the two visibility fields are derived on the client from status.
    /// </summary>
    public class PointsAdjustmentItem
    {
        public int id { get; set; }
        public string document_no { get; set; }
        public string status { get; set; }
        public string statusText { get; set; }
        public int member_id { get; set; }
        public string member_name { get; set; }
        public string member_code { get; set; }
        public string card_no { get; set; }
        public string phone { get; set; }
        public string category_name { get; set; }
        public string gender { get; set; }
        public double adjustment_points { get; set; }
        public string remark { get; set; }
        public string operator_name { get; set; }
        public string auditor_name { get; set; }
        public string created_at { get; set; }
        /// <summary>
        /// Visible only when status is "pending", so the audit and delete buttons appear only on
        /// pending rows.
        /// </summary>
        public Visibility auditVisibility { get; set; }
        public Visibility deleteVisibility { get; set; }
    }

    public partial class PointsAdjustmentControl : UserControl
    {
        /// <summary>
        /// Makes the Loaded handler create and attach the pager only once, and makes FilterStatus
        /// changes load nothing until the control has loaded.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Holds the full result of the last successful load; paging happens locally over this
        /// list, not on the server.
        /// </summary>
        private List<PointsAdjustmentItem> _rows = new List<PointsAdjustmentItem>();
        private PagerBar _pager;

        public PointsAdjustmentControl() { InitializeComponent(); }

        private async void PointsAdjustmentControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isLoaded) return;
            _isLoaded = true;
            _pager = PagerBar.PlaceUnder(AdjustmentGrid);
            // Pages are 1-based: page 2 with size 20 skips 20 rows and shows rows 21 to 40. Each
            // call gives ItemsSource a fresh list.
            _pager.Attach(() => _rows.Count, (page, size) =>
                AdjustmentGrid.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList());
            await LoadData();
        }

        /// <summary>
        /// Public entry point for outside callers; any exception that escapes loading is swallowed
        /// here.
        /// </summary>
        public async void ReloadData() { try { await LoadData(); } catch { } }

        private async System.Threading.Tasks.Task LoadData()
        {
            try
            {
                // An empty status, no selection or a selection with no Tag means no status filter.
                string status = "";
                var sel = FilterStatus?.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (sel != null && sel.Tag != null) status = sel.Tag.ToString();
                string url = "/api/points-adjustments?";
                if (!string.IsNullOrEmpty(status)) url += "status=" + status + "&";
                // Each filter adds its key=value pair only when it is set. The keyword is
                // URL-escaped, while the status tag is appended as it stands.
                if (SearchBox != null && !string.IsNullOrEmpty(SearchBox.Text)) url += "keyword=" + Uri.EscapeDataString(SearchBox.Text) + "&";
                // Dates are sent as yyyy-MM-dd, without a time part.
                if (StartDate != null && StartDate.SelectedDate.HasValue) url += string.Format("startDate={0:yyyy-MM-dd}&", StartDate.SelectedDate.Value);
                if (EndDate != null && EndDate.SelectedDate.HasValue) url += string.Format("endDate={0:yyyy-MM-dd}", EndDate.SelectedDate.Value);
                var json = await ApiHelper.GetAsync(url, 10000);
                var result = JObject.Parse(json);
                // When the success flag is false or missing, _rows and the grid keep their
                // previous contents and no message is shown.
                if (result["success"]?.Value<bool>() ?? false)
                {
                    var items = result["data"] as JArray;
                    var dataList = new List<PointsAdjustmentItem>();
                    if (items != null) foreach (var item in items)
                    {
                        // Any status other than "pending", including an empty one, is displayed as
                        // audited.
                        string st = item["status"]?.ToString() ?? "";
                        dataList.Add(new PointsAdjustmentItem
                        {
                            id = item["id"]?.Value<int>() ?? 0,
                            document_no = item["document_no"]?.ToString() ?? "",
                            status = st,
                            statusText = st == "pending" ? "待审核" : "已审核",
                            member_id = item["member_id"]?.Value<int>() ?? 0,
                            member_name = item["member_name"]?.ToString() ?? "",
                            member_code = item["member_code"]?.ToString() ?? "",
                            card_no = item["card_no"]?.ToString() ?? "",
                            phone = item["phone"]?.ToString() ?? "",
                            category_name = item["category_name"]?.ToString() ?? "",
                            gender = item["gender"]?.ToString() ?? "",
                            adjustment_points = item["adjustment_points"]?.Value<double>() ?? 0,
                            remark = item["remark"]?.ToString() ?? "",
                            operator_name = item["operator_name"]?.ToString() ?? "",
                            auditor_name = item["auditor_name"]?.ToString() ?? "",
                            created_at = item["created_at"]?.ToString() ?? "",
                            auditVisibility = (st == "pending") ? Visibility.Visible : Visibility.Collapsed,
                            deleteVisibility = (st == "pending") ? Visibility.Visible : Visibility.Collapsed,
                        });
                    }
                    _rows = dataList;
                    // Before Loaded has created the pager, only _rows is replaced and the grid is
                    // left as it is.
                    if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
                }
            }
            catch (Exception ex) { MessageBox.Show("加载数据失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e) { await LoadData(); }
        /// <summary>
        /// Skips loading until the control has loaded once.
        /// </summary>
        private async void FilterStatus_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_isLoaded) return; await LoadData(); }

        private void BtnAdd_Click(object sender, RoutedEventArgs e) { OpenEditTab(); }

        private void OpenEditTab()
        {
            var mainWin = Window.GetWindow(this) as MainWindow;
            // Does nothing unless the control is hosted in a MainWindow.
            if (mainWin == null) return;

            var page = new PointsAdjustmentEditControl();
            // The tab is closed in every case; only success marks it saved and reloads the list.
            // The same fixed key identifies the tab for opening, marking and closing.
            page.OnEditDone += success =>
            {
                if (success) mainWin.MarkTabSaved("points_adj_edit_new");
                mainWin.CloseCustomTab("points_adj_edit_new");
                if (success) LoadData();
            };
            mainWin.OpenCustomTab("points_adj_edit_new", "新增积分调整单", page, "member");
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            // Each button carries its row in Tag; a missing Tag, or one that is not a
            // PointsAdjustmentItem, ends the handler silently.
            var btn = sender as Button; var row = btn?.Tag as PointsAdjustmentItem;
            if (row == null) return;
            // Points are shown with N0, which rounds to a whole number and adds group separators:
            // 1500.6 shows as "1,501" in an English culture.
            if (MessageBox.Show(string.Format("确定要审核单据 [{0}] 吗？\n\n会员：{1}\n调整积分：{2:N0}",
                row.document_no, row.member_name, row.adjustment_points), "确认审核", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The current session's user id and display name are sent as the operator of the
                // audit.
                var param = new { operatorId = CurrentSession.UserId, operatorName = CurrentSession.DisplayName };
                var result = JObject.Parse(await ApiHelper.PostAsync("/api/points-adjustments/" + row.id + "/audit", param));
                // The list is reloaded after success so the audited row shows as audited and loses
                // its buttons.
                if (result["success"]?.Value<bool>() ?? false) { MessageBox.Show("审核成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information); await LoadData(); }
                else MessageBox.Show("审核失败：" + result["error"], "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex) { MessageBox.Show("审核失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button; var row = btn?.Tag as PointsAdjustmentItem;
            if (row == null) return;
            if (MessageBox.Show("确定要删除单据 [" + row.document_no + "] 吗？\n\n会员：" + row.member_name, "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // The delete request is sent with no body; the row id in the path identifies the
                // document.
                var result = JObject.Parse(await ApiHelper.DeleteAsync("/api/points-adjustments/" + row.id, null));
                if (result["success"]?.Value<bool>() ?? false) { MessageBox.Show("删除成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information); await LoadData(); }
                else MessageBox.Show("删除失败：" + result["error"], "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        public void ApplyTheme(bool isDark) { }
    }
}
