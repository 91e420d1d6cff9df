/*
 * Shows a date-, store- and member-filtered list of member consumption records, with paging, a
 * count and amount summary, quick date ranges and CSV export. On load the store filter is filled
 * first and the records are queried second, so the query reads a store selection that already
 * exists. Each query clears and refills the shared _rows collection. The pager, the summary and
 * the export all read that collection. The pager only changes which slice of it the grid shows.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberConsumptionFlowControl : UserControl
    {
        /// <summary>
        /// Holds every record from the last successful query, not just the page on screen; export
        /// and the summary total use all of it.
        /// </summary>
        private ObservableCollection<FlowRow> _rows = new ObservableCollection<FlowRow>();

        public MemberConsumptionFlowControl()
        {
            InitializeComponent();
            DataGrid.ItemsSource = _rows;
            // The pager gets the total row count and a callback that shows one page; for example,
            // page 3 with size 20 skips 40 rows and shows rows 41 to 60.
            Pager.Attach(
                () => _rows.Count,
                (page, size) =>
                {
                    DataGrid.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList();
                });
            this.Loaded += MemberConsumptionFlowControl_Loaded;
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        /// <summary>
        /// Awaits the store list before the records so the store filter has its all-stores entry
        /// selected when LoadDataAsync reads it.
        /// </summary>
        private async void MemberConsumptionFlowControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadFilterDataAsync();
            await LoadDataAsync();
        }

        /// <summary>
        /// Both calls are wrapped separately so a failure loading the store list still lets the
        /// record query run.
        /// </summary>
        public async void ReloadData()
        {
            try { await LoadFilterDataAsync(); } catch { }
            try { await LoadDataAsync(); } catch { }
        }

        private async Task LoadFilterDataAsync()
        {
            try
            {
                var storesJson = await ApiHelper.GetAsync("/api/stores?scope=view");
                var storesData = Newtonsoft.Json.Linq.JObject.Parse(storesJson);
                if (storesData["data"] is Newtonsoft.Json.Linq.JArray)
                {
                    CbStore.Items.Clear();
                    // The first entry has Id 0, which LoadDataAsync treats as no store filter.
                    CbStore.Items.Add(new { Id = 0, StoreName = "全部门店" });
                    var stores = StorePermissionHelper.ParseAndFilter(storesJson, "view", false);
                    foreach (var item in stores)
                    {
                        CbStore.Items.Add(new {
                            Id = ApiHelper.SafeGetInt(item, "id"),
                            StoreName = item.Value<string>("name") ?? ""
                        });
                    }
                    CbStore.SelectedIndex = 0;
                    // Items.Count includes the all-stores entry, so the box stays disabled unless
                    // at least two stores remain after permission filtering.
                    CbStore.IsEnabled = CbStore.Items.Count > 2;
                }
            }
            catch { }
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // Payment method names are refreshed before each query so GetPayMethodName maps
                // codes with current names.
                await PaymentMethodNames.RefreshAsync();
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(startDate)) parts.Add("startDate=" + startDate);
                if (!string.IsNullOrEmpty(endDate)) parts.Add("endDate=" + endDate);
                var store = CbStore.SelectedItem;
                // Combo items are anonymous types, so Id is read by reflection; a missing item or
                // property gives 0, which means all stores.
                int storeId = store != null ? (int)(store.GetType().GetProperty("Id")?.GetValue(store) ?? 0) : 0;
                if (storeId > 0) parts.Add($"storeId={storeId}");
                // 会员下拉(上方)和模糊搜索(下方)互斥
                if (MfbMember.SelectedMemberId > 0)
                    parts.Add($"memberId={MfbMember.SelectedMemberId}");
                else
                {
                    string searchText = MfbMember.KeywordText;
                    if (!string.IsNullOrEmpty(searchText))
                        parts.Add($"memberKeyword={Uri.EscapeDataString(searchText)}");
                }

                var url = "/api/member-consumption-flow";
                if (parts.Count > 0) url += "?" + string.Join("&", parts);
                var json = await ApiHelper.GetAsync(url);
                var result = Newtonsoft.Json.Linq.JObject.Parse(json);
                var data = result["data"] as Newtonsoft.Json.Linq.JArray;
                // When the response has no data array, the rows, summary and pager keep their
                // previous contents.
                if (data == null) return;

                _rows.Clear();
                decimal totalSum = 0;
                foreach (var item in data)
                {
                    // Missing points and balance fields become 0, and a missing pay method is
                    // looked up as "cash" before being mapped to a display name.
                    var row = new FlowRow
                    {
                        Id = ApiHelper.SafeGetInt(item, "id"),
                        OrderNo = item.Value<string>("orderNo") ?? "",
                        StoreName = item.Value<string>("storeName") ?? "默认门店",
                        MemberName = item.Value<string>("memberName") ?? "",
                        TotalAmount = ApiHelper.SafeGetDecimal(item, "totalAmount"),
                        TotalQuantity = ApiHelper.SafeGetDouble(item, "totalQuantity"),
                        PayMethodName = GetPayMethodName(item.Value<string>("payMethod") ?? "cash"),
                        PointsBefore = item.Value<double?>("pointsBefore") ?? 0,
                        PointsChange = item.Value<double?>("pointsChange") ?? 0,
                        PointsAfter = item.Value<double?>("pointsAfter") ?? 0,
                        BalanceBefore = item.Value<double?>("balanceBefore") ?? 0,
                        BalanceChange = item.Value<double?>("balanceChange") ?? 0,
                        BalanceAfter = item.Value<double?>("balanceAfter") ?? 0,
                        CreatedAt = item.Value<string>("createdAt") ?? ""
                    };
                    _rows.Add(row);
                    totalSum += row.TotalAmount;
                }
                // The count and total cover all loaded rows, with the amount summed as decimal and
                // shown to two places.
                TxtSummary.Text = $"共 {_rows.Count} 条  |  总金额: ¥{totalSum:0.00}";
                // Called after _rows is refilled so the pager picks up the new row count.
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        private string GetPayMethodName(string code)
        {
            return PaymentMethodNames.GetName(code);
        }

        /// <summary>
        /// Resets paging before the query so new results start at the first page; errors are
        /// reported inside LoadDataAsync.
        /// </summary>
        private void BtnSearch_Click(object sender, RoutedEventArgs e) { Pager.Reset(); LoadDataAsync(); }

        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var btn = sender as Button;
            if (btn == null) return;
            // Button tags choose the range and an unknown tag leaves the dates unchanged; only the
            // dates are set and no query is run.
            var tag = btn.Tag?.ToString() ?? "";
            var today = DateTime.Today;
            if (tag == "0") { DpStart.SelectedDate = today; DpEnd.SelectedDate = today; }
            else if (tag == "-1") { DpStart.SelectedDate = today.AddDays(-1); DpEnd.SelectedDate = today.AddDays(-1); }
            else if (tag == "-6") { DpStart.SelectedDate = today.AddDays(-6); DpEnd.SelectedDate = today; }
            else if (tag == "week") { DpStart.SelectedDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)); DpEnd.SelectedDate = today; }
            else if (tag == "month") { DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1); DpEnd.SelectedDate = today; }
            else if (tag == "lastmonth") { var lm = today.AddMonths(-1); DpStart.SelectedDate = new DateTime(lm.Year, lm.Month, 1); DpEnd.SelectedDate = new DateTime(today.Year, today.Month, 1).AddDays(-1); }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Exports every loaded row across all pages, not only the visible page.
            if (_rows.Count == 0) { MessageBox.Show("没有数据可导出", "提示"); return; }
            var dlg = new SaveFileDialog { Filter = "CSV文件|*.csv", FileName = $"会员消费流水_{DateTime.Now:yyyyMMdd}.csv" };
            if (dlg.ShowDialog() != true) return;
            var sb = new StringBuilder();
            sb.AppendLine("\uFEFF订单号,门店,会员,总金额,数量,支付方式,变动前积分,变动积分,变动后积分,变动前余额,变动余额,变动后余额,时间");
            // Text fields are escaped with ListColumnSettings.Csv; money and points use two
            // decimals and quantity uses its default format.
            foreach (var r in _rows)
                sb.AppendLine($"{ListColumnSettings.Csv(r.OrderNo)},{ListColumnSettings.Csv(r.StoreName)},{ListColumnSettings.Csv(r.MemberName)},{r.TotalAmount:0.00},{r.TotalQuantity},{ListColumnSettings.Csv(r.PayMethodName)},{r.PointsBefore:0.00},{r.PointsChange:0.00},{r.PointsAfter:0.00},{r.BalanceBefore:0.00},{r.BalanceChange:0.00},{r.BalanceAfter:0.00},{ListColumnSettings.Csv(r.CreatedAt)}");
            try
            {
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MessageBox.Show("导出成功！", "提示");
        }

        public void ApplyTheme(bool isDark) { }

        /// <summary>
        /// One row per record, filled from the response in LoadDataAsync and read by the grid and
        /// the export.
        /// </summary>
        public class FlowRow
        {
            public int Id { get; set; }
            public string OrderNo { get; set; }
            public string StoreName { get; set; }
            public string MemberName { get; set; }
            public decimal TotalAmount { get; set; }
            public double TotalQuantity { get; set; }
            public string PayMethodName { get; set; }
            public double PointsBefore { get; set; }
            public double PointsChange { get; set; }
            public double PointsAfter { get; set; }
            public double BalanceBefore { get; set; }
            public double BalanceChange { get; set; }
            public double BalanceAfter { get; set; }
            public string CreatedAt { get; set; }
        }
    }
}
