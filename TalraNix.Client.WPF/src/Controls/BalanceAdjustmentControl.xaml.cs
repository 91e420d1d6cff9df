/*
 * Lists member balance adjustment documents in a grid, with filtering, paging, audit, delete,
 * creation and CSV export. LoadData fetches up to 5000 rows in one request using the status,
 * keyword and date filters. It then replaces _rows, writes a summary line and resets the pager,
 * which slices _rows into the grid page by page. Audit and delete act on the row carried in the
 * clicked button's Tag and reload on success. Creation opens an edit tab in the main window, and
 * export writes every loaded row, not just the visible page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using System.Text;

namespace TalraNix.Client.WPF.Controls
{
    public partial class BalanceAdjustmentControl : UserControl
    {
        // 账本行的完整列表；服务端已按状态/日期/关键字过滤
        private List<AdjustmentItem> _rows = new List<AdjustmentItem>();
        /// <summary>
        /// Set on the first Loaded event. It stops repeated Loaded handling and keeps
        /// FilterStatus_SelectionChanged from loading before the pager exists.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Created under AdjustmentGrid on the first load and null until then, so a LoadData that
        /// runs earlier skips the pager refresh.
        /// </summary>
        private PagerBar _pager;

        public BalanceAdjustmentControl()
        {
            InitializeComponent();
        }

        private async void BalanceAdjustmentControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; without this guard
            // a second pager would be placed and the data reloaded.
            if (_isLoaded) return;
            _isLoaded = true;
            _pager = PagerBar.PlaceUnder(AdjustmentGrid);
            // Pages are 1-based and slice the already-loaded list, so page 3 with size 20 skips 40
            // rows and shows rows 41 to 60.
            _pager.Attach(() => _rows.Count, (page, size) =>
                AdjustmentGrid.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList());
            await LoadData();
        }

        public async void ReloadData()
        {
            // Exceptions are swallowed so that none escape this async void entry point.
            try { await LoadData(); }
            catch { }
        }

        private async Task LoadData()
        {
            try
            {
                // The status filter comes from the selected item's Tag; no selection or no Tag
                // means no status filter.
                string status = "";
                if (FilterStatus?.SelectedItem is ComboBoxItem si && si.Tag != null)
                    status = si.Tag.ToString();

                // Each optional parameter ends with '&' so the next one can be appended. For
                // status "pending" and keyword "A B" the path becomes
                // ?page=1&pageSize=5000&status=pending&keyword=A%20B&. The null checks let this
                // run even when those controls are not yet available.
                string ep = "/api/balance-adjustments?page=1&pageSize=5000&";
                if (!string.IsNullOrEmpty(status))
                    ep += $"status={status}&";

                if (SearchBox != null && !string.IsNullOrEmpty(SearchBox.Text))
                    ep += $"keyword={Uri.EscapeDataString(SearchBox.Text)}&";

                if (StartDate != null && StartDate.SelectedDate.HasValue)
                    ep += $"startDate={StartDate.SelectedDate.Value:yyyy-MM-dd}&";
                if (EndDate != null && EndDate.SelectedDate.HasValue)
                    ep += $"endDate={EndDate.SelectedDate.Value:yyyy-MM-dd}";

                var result = await ApiHelper.GetAsync(ep, 10000);
                var json = JObject.Parse(result);

                // When success is not true, nothing changes and no message is shown. Parse and
                // request errors go to the catch below.
                if (json["success"]?.Value<bool>() == true)
                {
                    var data = json["data"] as JArray;
                    var items = new List<AdjustmentItem>();
                    if (data != null)
                    {
                        foreach (var r in data)
                        {
                            string st = r["status"]?.ToString() ?? "";
                            string src = r["source"]?.ToString() ?? "order";
                            // History rows are read-only: they get the label 历史流水 and no audit or
                            // delete button. Other rows show 待审核 when pending and 已审核 for any
                            // other status. Buttons appear only on non-history pending rows.
                            bool isHist = (src == "history");
                            items.Add(new AdjustmentItem
                            {
                                id = r["id"]?.Value<int>() ?? 0,
                                source = src,
                                document_no = r["document_no"]?.ToString() ?? "",
                                status = st,
                                statusText = isHist ? "历史流水" : (st == "pending" ? "待审核" : "已审核"),
                                member_id = r["member_id"]?.Value<int>() ?? 0,
                                member_name = r["member_name"]?.ToString() ?? "",
                                member_code = r["member_code"]?.ToString() ?? "",
                                card_no = r["card_no"]?.ToString() ?? "",
                                phone = r["phone"]?.ToString() ?? "",
                                category_name = r["category_name"]?.ToString() ?? "",
                                gender = r["gender"]?.ToString() ?? "",
                                adjustment_amount = r["adjustment_amount"]?.Value<double>() ?? 0,
                                remark = r["remark"]?.ToString() ?? "",
                                store_name = r["store_name"]?.ToString() ?? "",
                                pay_method = r["pay_method"]?.ToString() ?? "",
                                operator_name = r["operator_name"]?.ToString() ?? "",
                                auditor_name = r["auditor_name"]?.ToString() ?? "",
                                created_at = r["created_at"]?.ToString() ?? "",
                                auditVisibility = (!isHist && st == "pending") ? Visibility.Visible : Visibility.Collapsed,
                                deleteVisibility = (!isHist && st == "pending") ? Visibility.Visible : Visibility.Collapsed
                            });
                        }
                    }
                    // The pager callbacks read _rows on every call, so replacing the list here is
                    // enough for them to see the new data.
                    _rows = items;
                    // Server totals are preferred. Each one falls back to a count over the loaded
                    // rows, and the fallback recharge sum covers audited rows with a positive
                    // amount.
                    int total = json["total"]?.Value<int>() ?? items.Count;
                    double rechargeSum = json["rechargeAmount"]?.Value<double>() ?? items.Where(x => x.status == "audited" && x.adjustment_amount > 0).Sum(x => x.adjustment_amount);
                    int pendingCnt = json["pendingCount"]?.Value<int>() ?? items.Count(x => x.status == "pending");
                    int historyCnt = json["historyCount"]?.Value<int>() ?? items.Count(x => x.source == "history");
                    // When the server reports truncation, the summary says only the loaded rows
                    // are shown and asks for narrower date or keyword filters.
                    bool truncated = json["truncated"]?.Value<bool>() ?? false;
                    TxtSummary.Text = $"共 {total} 笔（历史流水 {historyCnt} 笔）｜已到账充值 {rechargeSum:N2} 元｜待审核 {pendingCnt} 笔"
                                       + (truncated ? $"｜仅显示最新 {items.Count} 笔，请用日期或关键字缩小范围" : "");
                    // Runs only after _rows has been replaced, so the page callback slices the new
                    // list.
                    if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载数据失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            await LoadData();
        }

        private async void FilterStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            await LoadData();
        }

        // 打开编辑标签页做新建
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            OpenEditTab();
        }

        private void OpenEditTab()
        {
            // If the control is not hosted in a MainWindow, nothing opens.
            var mainWin = System.Windows.Window.GetWindow(this) as TalraNix.Client.WPF.Views.MainWindow;
            if (mainWin == null) return;

            var ctrl = new BalanceAdjustmentEditControl();
            // The tab key is fixed, so every new-document tab uses the same key. On success the
            // tab is marked saved, closed, and the list reloads; otherwise the tab just closes.
            ctrl.OnEditDone += success =>
            {
                if (success) mainWin.MarkTabSaved("balance_adj_edit_new");
                mainWin.CloseCustomTab("balance_adj_edit_new");
                if (success) LoadData();
            };
            mainWin.OpenCustomTab("balance_adj_edit_new", "新增余额调整单", ctrl, "member");
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            // A button whose Tag is not an AdjustmentItem does nothing.
            var row = btn.Tag as AdjustmentItem;
            if (row == null) return;

            if (MessageBox.Show($"确定要审核单据 [{row.document_no}] 吗？\n\n会员：{row.member_name}\n调整金额：{row.adjustment_amount:N2} 元",
                "确认审核", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // The audit is recorded against the signed-in user taken from CurrentSession.
                var body = new { operator_id = CurrentSession.UserId, operator_name = CurrentSession.DisplayName };
                string result = await ApiHelper.PostAsync($"/api/balance-adjustments/{row.id}/audit", body);
                var json = JObject.Parse(result);
                if (json["success"]?.Value<bool>() == true)
                {
                    MessageBox.Show("审核成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloading lets the row's status label and buttons reflect the audit.
                    await LoadData();
                }
                else
                    MessageBox.Show("审核失败：" + json["error"]?.ToString(), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("审核失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var row = btn.Tag as AdjustmentItem;
            if (row == null) return;

            if (MessageBox.Show($"确定要删除单据 [{row.document_no}] 吗？\n\n会员：{row.member_name}",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // The delete request sends no body; the row id in the path is all the server
                // receives.
                string result = await ApiHelper.DeleteAsync($"/api/balance-adjustments/{row.id}", null);
                var json = JObject.Parse(result);
                if (json["success"]?.Value<bool>() == true)
                {
                    MessageBox.Show("删除成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadData();
                }
                else
                    MessageBox.Show("删除失败：" + json["error"]?.ToString(), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Export uses _rows, which holds every row from the last load across all pages.
            if (_rows.Count == 0)
            {
                MessageBox.Show("没有数据可导出", "提示");
                return;
            }

            var sfd = new SaveFileDialog
            {
                Filter = "CSV文件|*.csv",
                FileName = $"会员充值明细_{DateTime.Now:yyyyMMdd}.csv"
            };
            if (!sfd.ShowDialog().GetValueOrDefault()) return;

            var sb = new StringBuilder();
            sb.AppendLine("\uFEFF单据编号,门店,状态,会员,会员编码,卡号,手机号,会员类别,金额(正=充值),充值方式,备注,操作人,审核人,创建时间");
            foreach (var r in _rows)
            {
                // Text fields go through ListColumnSettings.Csv. The amount is written with two
                // decimals, so -12.5 becomes -12.50, and the header marks positive amounts as
                // recharges.
                sb.AppendLine($"{ListColumnSettings.Csv(r.document_no)},{ListColumnSettings.Csv(r.store_name)},{ListColumnSettings.Csv(r.statusText)},{ListColumnSettings.Csv(r.member_name)},{ListColumnSettings.Csv(r.member_code)},{ListColumnSettings.Csv(r.card_no)},{ListColumnSettings.Csv(r.phone)},{ListColumnSettings.Csv(r.category_name)},{r.adjustment_amount:0.00},{ListColumnSettings.Csv(r.pay_method)},{ListColumnSettings.Csv(r.remark)},{ListColumnSettings.Csv(r.operator_name)},{ListColumnSettings.Csv(r.auditor_name)},{ListColumnSettings.Csv(r.created_at)}");
            }
            try
            {
                File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // On a write failure the success message is skipped.
                return;
            }
            MessageBox.Show("导出成功！", "提示");
        }

        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// One grid row, built by LoadData from a JSON object. The property names match the server's
    /// field names, while statusText and the two Visibility properties are computed from source and
    /// status.
    /// </summary>
    public class AdjustmentItem
    {
        public int id { get; set; }
        public string source { get; set; }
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
        public double adjustment_amount { get; set; }
        public string remark { get; set; }
        public string store_name { get; set; }
        public string pay_method { get; set; }
        public string operator_name { get; set; }
        public string auditor_name { get; set; }
        public string created_at { get; set; }
        public Visibility auditVisibility { get; set; }
        public Visibility deleteVisibility { get; set; }
    }
}
