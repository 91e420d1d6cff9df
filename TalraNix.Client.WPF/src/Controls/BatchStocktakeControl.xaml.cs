/*
 * Shows the imported stocktake orders as a paged, filtered, read-only list, with a detail grid for
 * the lines of the selected order. Filter changes, Enter in the keyword box and the filter and
 * refresh buttons all go through Reload, which resets to page 1 and calls LoadData. LoadData
 * builds the query from the filter controls, fetches one page of orders and refills _orders.
 * Selecting an order, including the automatic first-row selection after a load, runs LoadItems,
 * which fetches that order's lines into _items. The two row classes turn each JSON row into typed
 * properties plus display-ready text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// One order row from the orders endpoint. The JToken constructor substitutes 0 or an empty
    /// string for any missing key, so bindings never see null.
    /// </summary>
    public class BatchStocktakeOrderRow
    {
        public int Id { get; set; }
        public string OrderNo { get; set; } = "";
        public string GeneratorNo { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string WarehouseCode { get; set; } = "";
        public string Operator { get; set; } = "";
        public decimal Amount { get; set; }
        public int AuditStatus { get; set; }
        public string AuditUser { get; set; } = "";
        public string AuditDate { get; set; } = "";
        public string CheckShelf { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Remark { get; set; } = "";
        public int ItemCount { get; set; }
        public string CreatedAt { get; set; } = "";

        public BatchStocktakeOrderRow() { }

        public BatchStocktakeOrderRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            OrderNo = item.Value<string>("orderNo") ?? "";
            GeneratorNo = item.Value<string>("generatorNo") ?? "";
            StoreName = item.Value<string>("storeName") ?? "";
            WarehouseCode = item.Value<string>("warehouseCode") ?? "";
            Operator = item.Value<string>("operator") ?? "";
            Amount = item.Value<decimal?>("amount") ?? 0m;
            AuditStatus = item.Value<int?>("auditStatus") ?? 0;
            AuditUser = item.Value<string>("auditUser") ?? "";
            // Timestamps are cut to their first 16 characters, so a 19-character value with
            // seconds keeps only the date, hour and minute.
            AuditDate = Short(item.Value<string>("auditDate"));
            CheckShelf = item.Value<string>("checkShelf") ?? "";
            Tag = item.Value<string>("tag") ?? "";
            Remark = item.Value<string>("remark") ?? "";
            ItemCount = item.Value<int?>("itemCount") ?? 0;
            CreatedAt = Short(item.Value<string>("createdAt"));
        }

        /// <summary>
        /// Null or empty input gives an empty string, and values shorter than 16 characters come
        /// back unchanged.
        /// </summary>
        private static string Short(string v)
        {
            if (string.IsNullOrEmpty(v)) { return ""; }
            return v.Length >= 16 ? v.Substring(0, 16) : v;
        }

        /// <summary>
        /// N2 formats with group separators and two decimals in the current culture; for example,
        /// 1234.5 becomes 1,234.50.
        /// </summary>
        public string AmountText { get { return Amount.ToString("N2"); } }
        /// <summary>
        /// Only status 1 shows as audited; 0, a missing value or any other number shows as not
        /// audited.
        /// </summary>
        public string AuditText { get { return AuditStatus == 1 ? "已审核" : "未审核"; } }
    }

    /// <summary>
    /// One line of an order, built from the items endpoint in the same way, with missing numbers
    /// defaulting to 0.
    /// </summary>
    public class BatchStocktakeItemRow
    {
        public int Id { get; set; }
        public int LineNo { get; set; }
        public string CommodityCode { get; set; } = "";
        public string CommodityName { get; set; } = "";
        public string UnitName { get; set; } = "";
        public decimal Number { get; set; }
        public decimal BaseNumber { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public string BatchNo { get; set; } = "";
        public string ProductDate { get; set; } = "";
        public string EffectiveDate { get; set; } = "";
        public decimal SurplusStock { get; set; }
        public decimal SurplusStockAmount { get; set; }
        public string Remark { get; set; } = "";

        public BatchStocktakeItemRow() { }

        public BatchStocktakeItemRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            LineNo = item.Value<int?>("lineNo") ?? 0;
            CommodityCode = item.Value<string>("commodityCode") ?? "";
            CommodityName = item.Value<string>("commodityName") ?? "";
            UnitName = item.Value<string>("unitName") ?? "";
            Number = item.Value<decimal?>("number") ?? 0m;
            BaseNumber = item.Value<decimal?>("baseNumber") ?? 0m;
            Price = item.Value<decimal?>("price") ?? 0m;
            Amount = item.Value<decimal?>("amount") ?? 0m;
            BatchNo = item.Value<string>("batchNo") ?? "";
            // Day keeps only the first 10 characters, which is the yyyy-MM-dd part of a longer
            // timestamp.
            ProductDate = Day(item.Value<string>("productDate"));
            EffectiveDate = Day(item.Value<string>("effectiveDate"));
            SurplusStock = item.Value<decimal?>("surplusStock") ?? 0m;
            SurplusStockAmount = item.Value<decimal?>("surplusStockAmount") ?? 0m;
            Remark = item.Value<string>("remark") ?? "";
        }

        private static string Day(string v)
        {
            if (string.IsNullOrEmpty(v)) { return ""; }
            return v.Length >= 10 ? v.Substring(0, 10) : v;
        }

        /// <summary>
        /// The 0.### pattern shows at most three decimals and drops trailing zeros, so 2.5000 shows
        /// as 2.5 and 3 shows as 3.
        /// </summary>
        public string NumberText { get { return Number.ToString("0.###"); } }
        public string BaseNumberText { get { return BaseNumber.ToString("0.###"); } }
        public string PriceText { get { return Price.ToString("N2"); } }
        public string AmountText { get { return Amount.ToString("N2"); } }
        public string SurplusStockText { get { return SurplusStock.ToString("0.###"); } }
        public string SurplusStockAmountText { get { return SurplusStockAmount.ToString("N2"); } }
    }

    /// <summary>批量盘点单.
    ///
    /// Read-only view of the stocktake orders imported from the old system: filter by store,
    /// date, audit status and keyword, page through the orders and review each order's lines.</summary>
    public partial class BatchStocktakeControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// This value is sent as pageSize and is also used locally to compute the page count, so
        /// both sides work from the same page size.
        /// </summary>
        private const int PageSize = 50;

        private readonly ObservableCollection<BatchStocktakeOrderRow> _orders = new ObservableCollection<BatchStocktakeOrderRow>();
        private readonly ObservableCollection<BatchStocktakeItemRow> _items = new ObservableCollection<BatchStocktakeItemRow>();

        private int _page = 1;
        private int _totalPages = 1;
        private int _total;
        /// <summary>
        /// Set right after InitializeComponent so that filter SelectionChanged events raised while
        /// the XAML is being built do not start a load before the grids and pickers exist.
        /// </summary>
        private bool _controlsReady;

        public BatchStocktakeControl()
        {
            InitializeComponent();
            _controlsReady = true;

            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            CboStatus.SelectedIndex = 0;

            // The grids stay bound to these two collections for the control's lifetime. Loads
            // clear and refill the collections rather than replacing them.
            GridOrders.ItemsSource = _orders;
            GridItems.ItemsSource = _items;

            LoadStores();

            // The first load waits for Loaded. LoadStores is not awaited, so if the store combo is
            // still empty at that point, SelectedStoreId gives 0 and the query has no store
            // filter.
            Loaded += async (s, e) => { await Reload(); };
        }

        /// <summary>
        /// Fills the store filter. The inserted entry with id 0 stands for all stores, because
        /// BuildQuery leaves storeId out for any id that is not above 0.
        /// </summary>
        private async void LoadStores()
        {
            try
            {
                var body = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var stores = BuyOrderControl.ReadStores(body, "all", false);
                stores.Insert(0, new IdName { Id = 0, Name = "全部门店" });
                CboStore.ItemsSource = stores;
                CboStore.SelectedIndex = 0;
            }
            catch
            {
                // Without a store list the store filter stays empty; the grid can still show all.
            }
        }

        private int SelectedStoreId()
        {
            var it = CboStore.SelectedItem as IdName;
            return it == null ? 0 : it.Id;
        }

        private string SelectedStatus()
        {
            var it = CboStatus.SelectedItem as ComboBoxItem;
            // The status value comes from the selected ComboBoxItem's Tag. An item with no string
            // Tag gives an empty string, which BuildQuery treats as no status filter.
            return it == null ? "" : (it.Tag as string) ?? "";
        }

        /// <summary>
        /// Adds only the filters that are set, then always the page and page size. Example: store
        /// 3, keyword "a b", nothing else set and page 1 give
        /// ?storeId=3&amp;keyword=a%20b&amp;page=1&amp;pageSize=50. Only the keyword is escaped;
        /// dates use the fixed yyyy-MM-dd format.
        /// </summary>
        private string BuildQuery()
        {
            var sb = new List<string>();
            var store = SelectedStoreId();
            if (store > 0) { sb.Add("storeId=" + store); }
            if (DpStart.SelectedDate.HasValue) { sb.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd")); }
            if (DpEnd.SelectedDate.HasValue) { sb.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd")); }
            var kw = (TxtKeyword.Text ?? "").Trim();
            if (kw.Length > 0) { sb.Add("keyword=" + Uri.EscapeDataString(kw)); }
            var status = SelectedStatus();
            if (status.Length > 0) { sb.Add("status=" + status); }
            sb.Add("page=" + _page);
            sb.Add("pageSize=" + PageSize);
            return "?" + string.Join("&", sb);
        }

        /// <summary>
        /// Any filter change restarts from page 1, so the page number never points past the new
        /// result set.
        /// </summary>
        private async System.Threading.Tasks.Task Reload() { _page = 1; await LoadData(); }

        private async System.Threading.Tasks.Task LoadData()
        {
            if (!_controlsReady) { return; }
            try
            {
                var body = await ApiHelper.GetAsync("/api/batch-stocktake/orders" + BuildQuery(), 10000);
                var json = JObject.Parse(body);
                // A failed response shows the server's error and returns before clearing, so the
                // previous page stays visible.
                if (!json.Value<bool>("success"))
                {
                    MessageBox.Show("加载批量盘点单失败：" + json.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                _orders.Clear();
                _total = json.Value<int?>("total") ?? 0;
                // The page count is the total divided by PageSize, rounded up, with at least one
                // page: 120 orders give 3 pages and 0 orders give 1.
                _totalPages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                // Keeps _page within 1.._totalPages when the total has shrunk, so the pager text
                // and the Prev and Next buttons stay consistent.
                if (_page > _totalPages) { _page = _totalPages; }

                // A missing or non-array rows value is treated as an empty page.
                var rows = json["rows"] as JArray ?? new JArray();
                foreach (var r in rows) { _orders.Add(new BatchStocktakeOrderRow(r)); }

                LblPager.Text = string.Format("共 {0} 条　第 {1}/{2} 页　每页 {3} 条", _total, _page, _totalPages, PageSize);
                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < _totalPages;
                LblSummary.Text = string.Format("共 {0} 单（旧系统 95 单 / 19,477 条明细已导入，全部已审核）", _total);

                // Auto-select the first order so the operator does not have to click again
                // to reach the line detail they came for.
                if (_orders.Count > 0 && GridOrders.SelectedItem == null) { GridOrders.SelectedIndex = 0; }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载批量盘点单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async System.Threading.Tasks.Task LoadItems()
        {
            // The detail header and the request both come from the current selection. With nothing
            // selected, the detail grid is emptied instead.
            var order = GridOrders.SelectedItem as BatchStocktakeOrderRow;
            if (order == null)
            {
                _items.Clear();
                LblItems.Text = "盘点明细（未选中单据）";
                return;
            }
            // The count in the header is the order row's ItemCount, not the number of lines the
            // request actually returns.
            LblItems.Text = string.Format("盘点明细　{0}（{1} 条）", order.OrderNo, order.ItemCount);
            try
            {
                var body = await ApiHelper.GetAsync("/api/batch-stocktake/items?orderId=" + order.Id, 10000);
                // If the selection moved to another order while this request was in flight, the
                // response is dropped so an older order's lines cannot overwrite the newer one's.
                if (!ReferenceEquals(GridOrders.SelectedItem, order)) { return; }
                var json = JObject.Parse(body);
                // Cleared before the success check, so a failed response leaves the detail grid
                // empty rather than showing the previous order's lines.
                _items.Clear();
                if (!json.Value<bool>("success"))
                {
                    MessageBox.Show("加载盘点明细失败：" + json.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var rows = json["rows"] as JArray ?? new JArray();
                foreach (var r in rows) { _items.Add(new BatchStocktakeItemRow(r)); }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载盘点明细失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GridOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the orders during LoadData and the automatic first-row selection both
            // change the selection, so both land here as well as user clicks.
            LoadItems();
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_controlsReady) { return; }
            Reload();
        }

        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) { Reload(); }
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e) { Reload(); }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { Reload(); }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // Stops at page 1. Unlike Reload, this keeps the filters and changes only the page.
            if (_page <= 1) { return; }
            _page--;
            LoadData();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // The upper bound is the page count from the last successful load.
            if (_page >= _totalPages) { return; }
            _page++;
            LoadData();
        }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded filters out selection changes raised before the combo is in the visual
            // tree, such as its initial selection from XAML.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) { return; }
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            Reload();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            // Column settings are stored under the key TableExportService derives for the orders
            // grid; the detail grid is not affected.
            ListColumnSettings.ShowDialog(GridOrders, TableExportService.GridKey(GridOrders), "批量盘点单");
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // Exports only the orders grid. Any exception is shown to the user instead of escaping
            // the click handler.
            try { TableExportService.ExportGrid(GridOrders); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
