/*
 * Shows a paged list of store balance change records from the server, filtered by keyword, store
 * and date range. The constructor binds the grid to an observable collection, starts filling the
 * store combo, and runs the first load when the control raises Loaded. Each load rebuilds the
 * query from the current filter controls, replaces the rows, and recomputes the page count from
 * the server's total. It then requests a summary line with the same filters but no paging. The
 * filter, refresh, Enter-key and prev/next handlers all set the shared page number before
 * reloading.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class StoreBalanceRecordControl : UserControl
    {
        /// <summary>
        /// Sent as pageSize with each request and used to work out the page count.
        /// </summary>
        private const int PageSize = 100;
        private readonly ObservableCollection<StoreBalanceRecordRow> _rows = new ObservableCollection<StoreBalanceRecordRow>();
        /// <summary>
        /// 1-based current page; filter, refresh and Enter reset it to 1, and each load clamps it
        /// to the page count.
        /// </summary>
        private int _page = 1;
        private int _total;
        private int _totalPages = 1;
        /// <summary>
        /// Set only after InitializeComponent, so LoadData does nothing before the named controls
        /// exist.
        /// </summary>
        private bool _controlsReady;

        public StoreBalanceRecordControl()
        {
            InitializeComponent();
            _controlsReady = true;
            GridRecords.ItemsSource = _rows;
            // The store list is fetched without awaiting; until it arrives SelectedItem is null
            // and BuildQuery adds no storeId.
            LoadStores();
            Loaded += async (s, e) => await LoadData();
        }

        private async void LoadStores()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=view");
                var stores = BuyOrderControl.ReadStores(json, "view");
                // The Id 0 entry stands for all stores; BuildQuery sends storeId only when Id > 0.
                var list = new List<IdName> { new IdName { Id = 0, Name = "全部门店" } };
                list.AddRange(stores);
                CmbStore.ItemsSource = list;
                CmbStore.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Returns "?" plus "&amp;"-joined parameters, or "" when nothing is set. The summary call
        /// passes false so it covers all matching records, not one page. Example: keyword "abc" on
        /// page 2 gives "?keyword=abc&amp;page=2&amp;pageSize=100".
        /// </summary>
        private string BuildQuery(bool includePage)
        {
            var parts = new List<string>();
            var keyword = TxtKeyword.Text?.Trim() ?? "";
            // Escaped so spaces or "&" in the keyword cannot split the query.
            if (!string.IsNullOrEmpty(keyword)) parts.Add("keyword=" + System.Uri.EscapeDataString(keyword));
            var store = CmbStore.SelectedItem as IdName;
            if (store != null && store.Id > 0) parts.Add("storeId=" + store.Id);
            if (DpStart.SelectedDate.HasValue) parts.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) parts.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (includePage)
            {
                parts.Add("page=" + _page);
                parts.Add("pageSize=" + PageSize);
            }
            return parts.Count > 0 ? "?" + string.Join("&", parts) : "";
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            if (!_controlsReady) return;
            try
            {
                var json = await ApiHelper.GetAsync("/api/store-balance-records" + BuildQuery(true));
                var obj = JObject.Parse(json);
                // On a server-side failure the previous rows stay in the grid, because the clear
                // below is not reached.
                if (!obj.Value<bool>("success"))
                {
                    MessageBox.Show("加载门店余额流水失败：" + obj.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                _rows.Clear();
                _total = obj.Value<int?>("total") ?? 0;
                // Example: total 250 gives ceil(2.5) = 3 pages; total 0 still gives 1 page, so the
                // summary reads 1/1.
                _totalPages = System.Math.Max(1, (int)System.Math.Ceiling(_total / (double)PageSize));
                // If the total has shrunk below the requested page, the counter is pulled back so
                // the buttons and summary show a valid page.
                if (_page > _totalPages) _page = _totalPages;

                var arr = obj["rows"] as JArray ?? new JArray();
                foreach (var o in arr)
                    _rows.Add(new StoreBalanceRecordRow(o));

                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < _totalPages;
                // Awaited after the page fields are updated, so the summary text shows the new
                // page and page count.
                await LoadSummary();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("加载门店余额流水失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async System.Threading.Tasks.Task LoadSummary()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/store-balance-records/summary" + BuildQuery(false));
                var obj = JObject.Parse(json);
                if (!obj.Value<bool>("success")) return;
                var item = obj["data"] as JObject;
                if (item == null) return;
                // Missing count or amounts show as 0; amounts are formatted with two decimals.
                LblSummary.Text =
                    $"共 {item.Value<int?>("count") ?? 0} 笔 · 增加 ¥{item.Value<decimal?>("increaseAmount") ?? 0:N2} · 减少 ¥{item.Value<decimal?>("decreaseAmount") ?? 0:N2} · 净变动 ¥{item.Value<decimal?>("netAmount") ?? 0:N2} · 第 {_page}/{_totalPages} 页";
            }
            catch { }
        }

        /// <summary>
        /// LoadData is not awaited here; it catches and reports its own exceptions.
        /// </summary>
        private void BtnFilter_Click(object sender, RoutedEventArgs e) { _page = 1; LoadData(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { _page = 1; LoadData(); }
        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { _page = 1; LoadData(); } }
        /// <summary>
        /// Repeats the bound check, so the page cannot leave 1.._totalPages even if the button is
        /// still enabled.
        /// </summary>
        private void BtnPrev_Click(object sender, RoutedEventArgs e) { if (_page > 1) { _page--; LoadData(); } }
        private void BtnNext_Click(object sender, RoutedEventArgs e) { if (_page < _totalPages) { _page++; LoadData(); } }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TableExportService.ExportGrid(GridRecords);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Theme interface - injected by MainWindow</summary>
        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// Row model built from one element of the response's "rows" array. Missing text fields become
    /// "", and missing amounts and codes become 0.
    /// </summary>
    public class StoreBalanceRecordRow
    {
        public StoreBalanceRecordRow() { }
        public StoreBalanceRecordRow(JToken o)
        {
            StoreName = o["storeName"]?.ToString() ?? "";
            SourceId = o["sourceId"]?.ToString() ?? "";
            PreBalance = o["preBalance"]?.Value<decimal?>() ?? 0;
            Balance = o["balance"]?.Value<decimal?>() ?? 0;
            ChangeAmount = o["changeAmount"]?.Value<decimal?>() ?? 0;
            ChangeWay = ApiHelper.SafeGetInt(o["changeWay"], 0);
            Status = ApiHelper.SafeGetInt(o["status"], 0);
            Remark = o["remark"]?.ToString() ?? "";
            CreatedBy = o["createdBy"]?.ToString() ?? "";
            CreatedAt = o["createdAt"]?.ToString() ?? "";
        }

        public string StoreName { get; set; }
        public string SourceId { get; set; }
        public decimal PreBalance { get; set; }
        public decimal Balance { get; set; }
        public decimal ChangeAmount { get; set; }
        public int ChangeWay { get; set; }
        public int Status { get; set; }
        public string Remark { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }

        public string PreBalanceText => PreBalance.ToString("N2");
        public string BalanceText => Balance.ToString("N2");
        /// <summary>
        /// "+" is added only for zero or positive amounts, because negatives already carry "-".
        /// Example: 12.5 becomes "+12.50" and -3 becomes "-3.00".
        /// </summary>
        public string ChangeText => (ChangeAmount >= 0 ? "+" : "") + ChangeAmount.ToString("N2");
        /// <summary>
        /// 1 shows the increase label, 2 the decrease label, and any other code the "other" label.
        /// </summary>
        public string WayText => ChangeWay == 1 ? "增加" : ChangeWay == 2 ? "减少" : "其它";
        /// <summary>
        /// Only status 1 gets a word label; any other value is shown with its number appended, e.g.
        /// 3 becomes "状态3".
        /// </summary>
        public string StatusText => Status == 1 ? "正常" : "状态" + Status;
    }
}
