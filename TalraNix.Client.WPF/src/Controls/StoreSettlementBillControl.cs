/*
 * Shows a paged list of store settlement bills with a summary line, loading both from the
 * settlement-bill endpoint and its summary endpoint under the same filters. The constructor binds
 * the grid to an observable row collection and starts filling the store dropdown, then loads data
 * once the control is loaded. The filter, refresh, Enter and paging handlers set the page number
 * and call LoadData. LoadData replaces the rows, recomputes the total pages and enables or
 * disables the paging buttons, then awaits LoadSummary so the summary shows the page it settled
 * on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 桌面门店结算单：与 Web 端共用 GET
    /// /api/store-settlement-bills 与 /summary。
    /// </summary>
    public partial class StoreSettlementBillControl : UserControl
    {
        /// <summary>
        /// Empty body: the theme flag is accepted and ignored.
        /// </summary>
        public void ApplyTheme(bool isDark) { }

        /// <summary>
        /// Sent as pageSize and used to derive the page count, e.g. a total of 250 gives ceil(2.5)
        /// = 3 pages.
        /// </summary>
        private const int PageSize = 100;
        private readonly ObservableCollection<StoreSettlementBillRow> _rows
            = new ObservableCollection<StoreSettlementBillRow>();
        /// <summary>
        /// One-based current page, clamped to _totalPages after each load.
        /// </summary>
        private int _page = 1;
        private int _totalPages = 1;
        private int _total;
        /// <summary>
        /// Set only after InitializeComponent, so LoadData does nothing until the named controls
        /// exist.
        /// </summary>
        private bool _controlsReady;

        public StoreSettlementBillControl()
        {
            InitializeComponent();
            _controlsReady = true;
            GridRecords.ItemsSource = _rows;
            // LoadStores is async void and not awaited, so the first LoadData may build its query
            // before the dropdown has items; no storeId is sent then, the same as choosing all
            // stores.
            LoadStores();
            Loaded += async (s, e) => await LoadData();
        }

        // ---------------- 加载 ----------------

        /// <summary>门店下拉按查看权限（scope=view）加载，首项为「全部门店」。</summary>
        private async void LoadStores()
        {
            try
            {
                var body = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var list = BuyOrderControl.ReadStores(body, "view", false);
                // Id 0 marks "all stores": BuildQuery adds storeId only for a positive Id.
                var all = new List<IdName> { new IdName { Id = 0, Name = "全部门店" } };
                all.AddRange(list);
                CmbStore.ItemsSource = all;
                CmbStore.SelectedIndex = 0;
            }
            catch { /* 门店下拉失败不影响列表 */ }
        }

        /// <summary>
        /// Adds only the filters that are set, with dates as yyyy-MM-dd; e.g. keyword "a b", store
        /// 5, page 2 gives "?keyword=a%20b&amp;storeId=5&amp;page=2&amp;pageSize=100". The summary
        /// call passes false because it covers every page.
        /// </summary>
        private string BuildQuery(bool includePage)
        {
            var parts = new List<string>();
            var kw = TxtKeyword.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(kw)) parts.Add("keyword=" + Uri.EscapeDataString(kw));
            var store = CmbStore.SelectedItem as IdName;
            if (store != null && store.Id > 0) parts.Add("storeId=" + store.Id);
            if (DpStart.SelectedDate.HasValue)
                parts.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue)
                parts.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (includePage)
            {
                parts.Add("page=" + _page);
                parts.Add("pageSize=" + PageSize);
            }
            // With no parts the result is empty, so the path gets no bare "?".
            return parts.Count > 0 ? "?" + string.Join("&", parts) : "";
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            if (!_controlsReady) return;
            try
            {
                var json = await ApiHelper.GetAsync("/api/store-settlement-bills" + BuildQuery(true), 10000);
                var res = JObject.Parse(json);
                // A failed response shows the server error and returns, leaving the previous rows
                // and buttons in place.
                if (!res.Value<bool>("success"))
                {
                    MessageBox.Show("加载门店结算单失败：" + res.Value<string>("error"),
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _rows.Clear();
                _total = res.Value<int?>("total") ?? 0;
                // Math.Max keeps at least one page, so a total of 0 never clamps _page to 0; a
                // total of 201 gives 3 pages.
                _totalPages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                // Clamping keeps the paging buttons and the summary's page number in range; the
                // rows shown are still those returned for the requested page.
                if (_page > _totalPages) _page = _totalPages;
                // A missing or non-array "rows" yields an empty grid instead of an exception.
                foreach (var t in res["rows"] as JArray ?? new JArray())
                    _rows.Add(new StoreSettlementBillRow(t));
                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < _totalPages;
                // Awaited last so the label uses the _page and _totalPages values just computed.
                await LoadSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载门店结算单失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>按当前筛选汇总（结算金额/账单金额/手续费），顶栏显示页码。</summary>
        private async System.Threading.Tasks.Task LoadSummary()
        {
            try
            {
                var json = await ApiHelper.GetAsync(
                    "/api/store-settlement-bills/summary" + BuildQuery(false), 10000);
                var res = JObject.Parse(json);
                if (!res.Value<bool>("success")) return;
                var d = res["data"] as JObject;
                if (d == null) return;
                // Missing count or amounts show as 0 and 0.00.
                LblSummary.Text = $"共 {d.Value<int?>("count") ?? 0} 张 · 结算金额 ¥{d.Value<decimal?>("amount") ?? 0:N2} · " +
                                  $"账单金额 ¥{d.Value<decimal?>("billAmount") ?? 0:N2} · " +
                                  $"手续费 ¥{d.Value<decimal?>("feeAmount") ?? 0:N2} · " +
                                  $"第 {_page}/{_totalPages} 页";
            }
            catch { /* 小计失败不影响列表 */ }
        }

        /// <summary>
        /// The returned task is not awaited; LoadData catches its own errors. Page resets to 1
        /// because new filters change the result set.
        /// </summary>
        private void BtnFilter_Click(object sender, RoutedEventArgs e) { _page = 1; LoadData(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { _page = 1; LoadData(); }
        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { _page = 1; LoadData(); }
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // The guard matches the enabled state of BtnPrev set in LoadData.
            if (_page > 1) { _page--; LoadData(); }
        }
        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_page < _totalPages) { _page++; LoadData(); }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // The grid holds only the current page, so only those rows are exported.
            try { TableExportService.ExportGrid(GridRecords); }
            catch (Exception ex)
            { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }

    /// <summary>门店结算单一行。</summary>
    public class StoreSettlementBillRow
    {
        public StoreSettlementBillRow() { }
        /// <summary>
        /// Missing or null text fields become "", missing amounts become 0, and status falls back
        /// to 0.
        /// </summary>
        public StoreSettlementBillRow(JToken o)
        {
            BillNo = o["billNo"]?.ToString() ?? "";
            StoreName = o["storeName"]?.ToString() ?? "";
            Title = o["title"]?.ToString() ?? "";
            DateRange = o["dateRange"]?.ToString() ?? "";
            Amount = o["amount"]?.Value<decimal?>() ?? 0;
            BillAmount = o["billAmount"]?.Value<decimal?>() ?? 0;
            GlFee = o["glFee"]?.Value<decimal?>() ?? 0;
            SxFee = o["sxFee"]?.Value<decimal?>() ?? 0;
            BillCostAmount = o["billCostAmount"]?.Value<decimal?>() ?? 0;
            SendAmount = o["sendAmount"]?.Value<decimal?>() ?? 0;
            BillCashAmount = o["billCashAmount"]?.Value<decimal?>() ?? 0;
            Status = ApiHelper.SafeGetInt(o["status"], 0);
            AuditDate = o["auditDate"]?.ToString() ?? "";
            SureDate = o["sureDate"]?.ToString() ?? "";
            Remark = o["remark"]?.ToString() ?? "";
            AmountRemark = o["amountRemark"]?.ToString() ?? "";
        }

        public string BillNo { get; set; }
        public string StoreName { get; set; }
        public string Title { get; set; }
        public string DateRange { get; set; }
        public decimal Amount { get; set; }
        public decimal BillAmount { get; set; }
        public decimal GlFee { get; set; }
        public decimal SxFee { get; set; }
        public decimal BillCostAmount { get; set; }
        public decimal SendAmount { get; set; }
        public decimal BillCashAmount { get; set; }
        public int Status { get; set; }
        public string AuditDate { get; set; }
        public string SureDate { get; set; }
        public string Remark { get; set; }
        public string AmountRemark { get; set; }

        public string AmountText => Amount.ToString("N2");
        public string BillAmountText => BillAmount.ToString("N2");
        /// <summary>
        /// Sums both fee parts, e.g. GlFee 1.5 and SxFee 2.25 give "3.75".
        /// </summary>
        public string FeeText => (GlFee + SxFee).ToString("N2");
        // 0 未审核，1 已审核，2 已确认
        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case 0: return "未审核";
                    case 1: return "已审核";
                    case 2: return "已确认";
                    // An unknown code keeps its number visible, e.g. 3 shows as "状态3".
                    default: return "状态" + Status;
                }
            }
        }
    }
}
