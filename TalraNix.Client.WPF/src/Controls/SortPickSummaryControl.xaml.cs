/*
 * Shows a pick summary for sort orders: it builds a query string from the group-by, sort-type,
 * store and date controls, fetches rows and totals from the backend, and shows them page by page
 * in a grid. Every filter change and button funnels into LoadData. LoadData tags each call with a
 * request number and drops any response that a newer call has overtaken. The pager reads the row
 * count and slices the shared _rows list when it asks for a page. Export writes all loaded rows,
 * not just the visible page.
 */
#pragma warning disable 1591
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
    public partial class SortPickSummaryControl : UserControl
    {
        /// <summary>
        /// Holds the full result set; the grid only ever shows a page-sized slice copied from it.
        /// </summary>
        private readonly ObservableCollection<SortPickSummaryRow> _rows = new ObservableCollection<SortPickSummaryRow>();
        private PagerBar _pager;
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Incremented by each LoadData call; a call whose number no longer matches after an await
        /// has been overtaken and stops without touching the UI.
        /// </summary>
        private int _requestId;
        /// <summary>InitializeComponent 完成（含 DataGrid.Columns）</summary>
        private bool _controlsReady;

        public SortPickSummaryControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // With both dates cleared, the first query carries no date range.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            _pager = Pager;
            // The page callback skips (page-1)*size rows, so page 3 with size 20 shows rows 41 to
            // 60 of _rows.
            _pager.Attach(() => _rows.Count, (page, size) =>
            {
                GridRows.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList();
            });

            // Reselecting a store reloads. LoadData returns early until this assignment has run.
            _storeFilter = new BackendStoreFilter(CmbStore, () => LoadData());

            Loaded += async (s, e) => await LoadData();
        }

        // ── 构建查询参数 ──────────────────────────────────
        private string BuildQuery()
        {
            var parts = new List<string>();
            // The group-by falls back to "product" when nothing is selected or the item has no
            // Tag.
            var gb = (CmbGroupBy.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "product";
            parts.Add("groupBy=" + gb);
            var st = (CmbSortType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // The "all" sort type sends no parameter, so the backend gets no sortType filter.
            if (!string.IsNullOrEmpty(st) && st != "all") parts.Add("sortType=" + st);
            // A store filter that is not ready yet counts as 0 and is left out. Store 3 with the
            // defaults gives "?groupBy=product&storeId=3".
            int storeId = (_storeFilter != null && _storeFilter.IsReady) ? _storeFilter.StoreId : 0;
            if (storeId > 0) parts.Add("storeId=" + storeId);
            if (DpStart.SelectedDate.HasValue) parts.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) parts.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            return "?" + string.Join("&", parts);
        }

        // ── 加载数据 ──────────────────────────────────────
        private async Task LoadData()
        {
            if (!_controlsReady || _storeFilter == null) return;
            // If call A takes number 1 and call B takes number 2 before A's reply arrives, A
            // returns at the next check and only B fills the grid.
            var requestId = ++_requestId;
            try
            {
                // The store list must be loaded before BuildQuery reads StoreId.
                await _storeFilter.EnsureLoadedAsync();
                if (requestId != _requestId) return;

                var query = BuildQuery();
                var resp = await ApiHelper.GetAsync("/api/sort/pick-summary" + query, 10000);
                if (requestId != _requestId) return;
                var result = JObject.Parse(resp);
                // A missing or false "success" counts as a failure, and the previous rows stay on
                // screen.
                if (result.Value<bool?>("success") != true)
                {
                    MessageBox.Show("加载拣货汇总失败：" + (result.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The old rows are cleared only after a successful reply, so a failed request
                // keeps the last result.
                _rows.Clear();
                var dataArr = result["data"] as JArray;
                if (dataArr != null)
                {
                    foreach (var item in dataArr)
                    {
                        _rows.Add(new SortPickSummaryRow
                        {
                            GroupName = item.Value<string>("groupName") ?? "",
                            ProductCode = item.Value<string>("productCode") ?? "",
                            NeedQty = item.Value<double?>("needQty") ?? 0,
                            PickedQty = item.Value<double?>("pickedQty") ?? 0,
                            RemainQty = item.Value<double?>("remainQty") ?? 0,
                            Amount = item.Value<decimal?>("amount") ?? 0,
                            OrderCount = ApiHelper.SafeGetInt(item["orderCount"], 0),
                            FinishRate = item.Value<double?>("finishRate") ?? 0
                        });
                    }
                }

                // Backend totals are preferred; without a "total" object the label falls back to a
                // plain row count.
                var total = result["total"] as JObject;
                if (total != null)
                {
                    LblTotal.Text = string.Format("共 {0} 张分拣单　应拣 {1}　已拣 {2}　待拣 {3}　金额 ¥{4}　总完成率 {5}%",
                        total.Value<int?>("orderCount") ?? 0,
                        (total.Value<double?>("needQty") ?? 0).ToString("0.####"),
                        (total.Value<double?>("pickedQty") ?? 0).ToString("0.####"),
                        (total.Value<double?>("remainQty") ?? 0).ToString("0.####"),
                        (total.Value<decimal?>("amount") ?? 0).ToString("N2"),
                        (total.Value<double?>("finishRate") ?? 0).ToString("0.##"));
                }
                else
                {
                    LblTotal.Text = string.Format("共 {0} 行", _rows.Count);
                }

                // The pager is reset and refreshed so that it recalculates from the new _rows
                // count and rebuilds the grid through the callback registered in the constructor.
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                // Exceptions from overtaken requests are swallowed silently; only the newest call
                // reports errors.
                if (requestId == _requestId)
                    MessageBox.Show("加载拣货汇总失败（可点击查询或刷新重试）：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void CmbGroupBy_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_controlsReady) LoadData(); }
        private void CmbSortType_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_controlsReady) LoadData(); }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised before the combo box is loaded, so the initial XAML
            // selection neither overwrites the cleared dates nor triggers a load.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadData();
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_rows.Count == 0) { MessageBox.Show("暂无数据可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                var rows = new List<string[]>();
                foreach (var r in _rows)
                    rows.Add(new[] { r.GroupName, r.ProductCode, r.NeedQty.ToString("0.####"), r.PickedQty.ToString("0.####"), r.RemainQty.ToString("0.####"), r.Amount.ToString("0.00"), r.OrderCount.ToString(), r.FinishRate.ToString("0.##") });
                var header = new[] { "分组", "商品编码", "应拣", "已拣", "待拣", "金额", "单据数", "完成率%" };
                // The file name gets a timestamp suffix down to the second, so repeated exports do
                // not share a name.
                TableExportService.ExportRows("拣货汇总_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), header, rows);
            }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// Grid row for one summary line. The numeric fields are set once from JSON, and the *Text
    /// properties format them for display.
    /// </summary>
    public class SortPickSummaryRow
    {
        public string GroupName { get; set; }
        public string ProductCode { get; set; }
        public double NeedQty { get; set; }
        public double PickedQty { get; set; }
        public double RemainQty { get; set; }
        public decimal Amount { get; set; }
        public int OrderCount { get; set; }
        public double FinishRate { get; set; }

        /// <summary>
        /// "0.####" keeps up to four decimals and drops trailing zeros, so 2.50 shows as "2.5".
        /// </summary>
        public string NeedQtyText { get { return NeedQty.ToString("0.####"); } }
        public string PickedQtyText { get { return PickedQty.ToString("0.####"); } }
        public string RemainQtyText { get { return RemainQty.ToString("0.####"); } }
        public string AmountText { get { return Amount.ToString("N2"); } }
        /// <summary>
        /// The rate is already a percentage from the backend; 87.456 shows as "87.46%".
        /// </summary>
        public string FinishRateText { get { return FinishRate.ToString("0.##") + "%"; } }
    }
}
