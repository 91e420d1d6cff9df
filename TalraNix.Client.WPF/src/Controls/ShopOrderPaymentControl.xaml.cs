/*
 * Lists shop order payments one page at a time, with a summary line, filtered by keyword, store,
 * pay status and dates. BuildQuery turns the current filter controls into a query string, and both
 * the paged list request and the unpaged summary request use it, so they match. _page and
 * _totalPages hold the paging state. Filter, refresh and Enter reset to page 1, while previous and
 * next step within 1 to _totalPages before reloading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>团购支付明细：用户端项目的团购/商城订单,不混入POS收银员交班汇总。</summary>
    public partial class ShopOrderPaymentControl : UserControl
    {
        private const int PageSize = 100;
        private readonly ObservableCollection<ShopOrderPaymentRow> _rows = new ObservableCollection<ShopOrderPaymentRow>();
        private int _page = 1;
        private int _totalPages = 1;
        private int _total;
        /// <summary>
        /// Set after InitializeComponent, so LoadData does nothing if called before the named
        /// controls exist.
        /// </summary>
        private bool _controlsReady;

        public ShopOrderPaymentControl()
        {
            InitializeComponent();
            _controlsReady = true;
            GridRecords.ItemsSource = _rows;
            // Started without awaiting. If the first query runs before the store list arrives,
            // CmbStore has no selection and BuildQuery adds no store filter.
            LoadStores();
            Loaded += async (s, e) => await LoadData();
        }

        private async void LoadStores()
        {
            try
            {
                var list = BuyOrderControl.ReadStores(await ApiHelper.GetAsync("/api/stores?scope=view"), "view");
                var items = new List<IdName> { new IdName { Id = 0, Name = "全部门店" } };
                items.AddRange(list);
                CmbStore.ItemsSource = items;
                CmbStore.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// With includePage false, page and pageSize are left out, as the summary request needs.
        /// Example: keyword "ab", store 5, pay status index 1, no dates and page 2 give
        /// ?keyword=ab&amp;storeId=5&amp;payStatus=1&amp;page=2&amp;pageSize=100.
        /// </summary>
        private string BuildQuery(bool includePage)
        {
            var parts = new List<string>();
            var kw = TxtKeyword.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(kw)) parts.Add("keyword=" + Uri.EscapeDataString(kw));
            var store = CmbStore.SelectedItem as IdName;
            if (store != null && store.Id > 0) parts.Add("storeId=" + store.Id);
            // Index 1 sends payStatus 1, index 2 sends payStatus 0, and index 0 sends nothing.
            if (CmbPayStatus.SelectedIndex == 1) parts.Add("payStatus=1");
            else if (CmbPayStatus.SelectedIndex == 2) parts.Add("payStatus=0");
            if (DpStart.SelectedDate.HasValue) parts.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) parts.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (includePage)
            {
                parts.Add("page=" + _page);
                parts.Add("pageSize=" + PageSize);
            }
            return parts.Count > 0 ? "?" + string.Join("&", parts) : "";
        }

        private async Task LoadData()
        {
            if (!_controlsReady) return;
            try
            {
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/shop-order-payments" + BuildQuery(true)));
                // A response with success false shows the server's error text and keeps the
                // existing rows.
                if (!resp.Value<bool>("success"))
                {
                    MessageBox.Show("加载团购支付明细失败：" + resp.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _rows.Clear();
                _total = resp.Value<int?>("total") ?? 0;
                // Example: a total of 250 gives ceil(2.5) = 3 pages, and a total of 0 still gives
                // 1 page. _page is clamped to that count, so the page label and buttons stay in
                // range.
                _totalPages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                if (_page > _totalPages) _page = _totalPages;
                foreach (JToken item in resp["rows"] as JArray ?? new JArray())
                    _rows.Add(new ShopOrderPaymentRow(item));
                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < _totalPages;
                // The summary is fetched only after a page loads successfully, and its own
                // failures are swallowed.
                await LoadSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载团购支付明细失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadSummary()
        {
            try
            {
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/shop-order-payments/summary" + BuildQuery(false)));
                if (!resp.Value<bool>("success") || !(resp["data"] is JObject summary)) return;
                LblSummary.Text =
                    $"共 {summary.Value<int?>("count") ?? 0} 笔 · 支付总额 ¥{summary.Value<decimal?>("totalAmount") ?? 0:N2} · " +
                    $"成功 ¥{summary.Value<decimal?>("paidAmount") ?? 0:N2} · 未成功 ¥{summary.Value<decimal?>("unpaidAmount") ?? 0:N2} · 第 {_page}/{_totalPages} 页";
            }
            catch { }
        }

        /// <summary>
        /// Filter changes restart at page 1. The returned task is discarded because LoadData
        /// catches its own exceptions.
        /// </summary>
        private void BtnFilter_Click(object sender, RoutedEventArgs e) { _page = 1; _ = LoadData(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { _page = 1; _ = LoadData(); }
        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { _page = 1; _ = LoadData(); } }
        private void BtnPrev_Click(object sender, RoutedEventArgs e) { if (_page > 1) { _page--; _ = LoadData(); } }
        private void BtnNext_Click(object sender, RoutedEventArgs e) { if (_page < _totalPages) { _page++; _ = LoadData(); } }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try { TableExportService.ExportGrid(GridRecords); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        public void ApplyTheme(bool isDark) { }
    }
}
