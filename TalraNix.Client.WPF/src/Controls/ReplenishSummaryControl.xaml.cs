/*
 * Fetches a replenishment summary from the backend for the chosen grouping, status, store and date
 * range, and shows it in a paged grid with a totals label and CSV export. The constructor connects
 * the pager to an in-memory row collection and creates the store filter, which reloads on change.
 * LoadData waits for the store list, builds the query with BuildQuery, turns the JSON reply into
 * ReplenishSummaryRow objects, then resets the pager. A request counter shared by every LoadData
 * call drops replies that come back after a newer load has started.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// One summary row. The *Text properties format quantities with up to four decimals and no
    /// trailing zeros, so 2.5 shows "2.5". Amounts get thousands separators and two decimals, so
    /// 1234.5 shows "1,234.50".
    /// </summary>
    public class ReplenishSummaryRow
    {
        public string GroupName { get; set; }
        public string ProductCode { get; set; }
        public int OrderCount { get; set; }
        public double NeedQty { get; set; }
        public double SentQty { get; set; }
        public double RemainQty { get; set; }
        public decimal NeedAmount { get; set; }
        public decimal SentAmount { get; set; }
        public decimal RemainAmount { get; set; }
        public double SendRate { get; set; }
        public string NeedQtyText { get { return NeedQty.ToString("0.####"); } }
        public string SentQtyText { get { return SentQty.ToString("0.####"); } }
        public string RemainQtyText { get { return RemainQty.ToString("0.####"); } }
        public string NeedAmountText { get { return NeedAmount.ToString("N2"); } }
        public string SentAmountText { get { return SentAmount.ToString("N2"); } }
        public string RemainAmountText { get { return RemainAmount.ToString("N2"); } }
        /// <summary>
        /// SendRate is shown as received with a percent sign added, so 87.5 appears as "87.5%". It
        /// is not multiplied by 100.
        /// </summary>
        public string SendRateText { get { return SendRate.ToString("0.##") + "%"; } }
    }

    public partial class ReplenishSummaryControl : UserControl
    {
        private PagerBar _pager;
        /// <summary>
        /// Holds every row of the last successful load. The grid only ever gets a page-sized copy
        /// of part of it.
        /// </summary>
        private readonly ObservableCollection<ReplenishSummaryRow> _rows = new ObservableCollection<ReplenishSummaryRow>();
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Each LoadData call increments this and keeps its own copy. A call whose copy no longer
        /// matches has been superseded and returns without touching the UI.
        /// </summary>
        private int _requestId;
        private bool _controlsReady;

        public ReplenishSummaryControl()
        {
            InitializeComponent();
            // Set before the date pickers are cleared. LoadData still returns early until
            // _storeFilter exists, so any load fired during setup does nothing.
            _controlsReady = true;
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
						_pager = Pager;
						// The pager supplies a 1-based page number. Page 3 with size 20 skips 40
						// rows and shows rows 41 to 60. ToList gives the grid a fixed list rather
						// than a live query.
						_pager.Attach(() => _rows.Count, (page, size) => {
							GridRows.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList();
						});
            // The store filter calls LoadData when its selection changes, and that task is not
            // awaited.
            _storeFilter = new BackendStoreFilter(CmbStore, () => LoadData());
            Loaded += async (s, e) => await LoadData();
        }

        /// <summary>
        /// Builds a query such as
        /// "?groupBy=store&amp;status=X&amp;storeId=5&amp;startDate=yyyy-MM-dd". Grouping defaults
        /// to "store". Status "all", an empty status, or a missing date adds no parameter.
        /// </summary>
        private string BuildQuery()
        {
            var q = new List<string>();
            var groupBy = (CmbGroupBy.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "store";
            q.Add("groupBy=" + groupBy);
            var status = (CbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            if (!string.IsNullOrEmpty(status) && status != "all") q.Add("status=" + status);
            // A store id of 0, or a filter that is not ready yet, means the query has no store
            // restriction.
            int storeId = (_storeFilter != null && _storeFilter.IsReady) ? _storeFilter.StoreId : 0;
            if (storeId > 0) q.Add("storeId=" + storeId);
            if (DpStart.SelectedDate.HasValue) q.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) q.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            return "?" + string.Join("&", q);
        }

        private async Task LoadData()
        {
            if (!_controlsReady || _storeFilter == null) return;
            int requestId = ++_requestId;
            try
            {
                // Runs before BuildQuery so the store id comes from a loaded store list.
                await _storeFilter.EnsureLoadedAsync();
                // This check is repeated after every await because another load may have started
                // in the meantime.
                if (requestId != _requestId) return;
                string resp = await ApiHelper.GetAsync("/api/replenish/summary" + BuildQuery(), 10000);
                if (requestId != _requestId) return;
                var json = JObject.Parse(resp);
                // Only a literal true counts as success. On failure the old rows stay in the grid.
                bool success = json.Value<bool?>("success") == true;
                if (!success) { MessageBox.Show("加载补货汇总失败：" + (json.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                // Rows are cleared only after a successful reply. A missing or non-array "data"
                // leaves the grid empty.
                _rows.Clear();
                var arr = json["data"] as JArray;
                if (arr != null) foreach (JToken item in arr)
                {
                    _rows.Add(new ReplenishSummaryRow
                    {
                        GroupName = item.Value<string>("groupName") ?? "",
                        ProductCode = item.Value<string>("productCode") ?? "",
                        OrderCount = ApiHelper.SafeGetInt(item["orderCount"], 0),
                        NeedQty = item.Value<double?>("needQty") ?? 0,
                        SentQty = item.Value<double?>("sentQty") ?? 0,
                        RemainQty = item.Value<double?>("remainQty") ?? 0,
                        NeedAmount = item.Value<decimal?>("needAmount") ?? 0,
                        SentAmount = item.Value<decimal?>("sentAmount") ?? 0,
                        RemainAmount = item.Value<decimal?>("remainAmount") ?? 0,
                        SendRate = item.Value<double?>("sendRate") ?? 0
                    });
                }
                // The "total" object is optional. Without it the label just shows how many rows
                // came back.
                var total = json["total"] as JObject;
                if (total != null)
                {
                    LblTotal.Text = string.Format("合计 {0} 张单据　要货 {1}　已发 {2}　待发 {3}　|　要货金额 ¥{4}　已发金额 ¥{5}　待发金额 ¥{6}　发货率 {7}%",
                        total.Value<int?>("orderCount") ?? 0,
                        (total.Value<double?>("needQty") ?? 0).ToString("0.####"), (total.Value<double?>("sentQty") ?? 0).ToString("0.####"), (total.Value<double?>("remainQty") ?? 0).ToString("0.####"),
                        (total.Value<decimal?>("needAmount") ?? 0).ToString("N2"), (total.Value<decimal?>("sentAmount") ?? 0).ToString("N2"), (total.Value<decimal?>("remainAmount") ?? 0).ToString("N2"),
                        (total.Value<double?>("sendRate") ?? 0).ToString("0.##"));
                }
                else LblTotal.Text = "共 " + _rows.Count + " 行";
								// Reset goes back to the first page, and Refresh then shows the
								// new row count.
								if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                // Failures from superseded requests are not reported.
                if (requestId != _requestId) return;
                MessageBox.Show("加载补货汇总失败（可点击查询或刷新重试）：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// LoadData is not awaited here. Its errors are caught and shown inside it.
        /// </summary>
        private void BtnFilter_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void CbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_controlsReady) LoadData(); }
        private void CmbGroupBy_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_controlsReady) LoadData(); }
        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised before the combo has loaded, so no quick date is applied during
            // setup.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadData();
        }
        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_rows.Count == 0) { MessageBox.Show("暂无数据可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                var rows = new System.Collections.Generic.List<string[]>();
                // Exports every row, not just the current page. Amounts use "0.00" without
                // separators, and the rate has no percent sign.
                foreach (var r in _rows) rows.Add(new[] { r.GroupName, r.ProductCode, r.OrderCount.ToString(), r.NeedQty.ToString("0.####"), r.SentQty.ToString("0.####"), r.RemainQty.ToString("0.####"), r.NeedAmount.ToString("0.00"), r.SentAmount.ToString("0.00"), r.RemainAmount.ToString("0.00"), r.SendRate.ToString("0.##") });
                TableExportService.ExportRows("补货汇总_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss"), new[] { "分组", "商品编码", "单据数", "要货数量", "已发数量", "待发数量", "要货金额", "已发金额", "待发金额", "发货率%" }, rows);
            }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Makes no changes for either theme.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
