/*
 * Shows three server-backed commission views in one control: a paged list of commission records
 * with a totals line, a paged list of store commission orders with a detail grid for the selected
 * order, and a customer summary list. Each grid is bound once to an ObservableCollection that the
 * load methods clear and refill from JSON fetched with ApiHelper.GetAsync. Records and orders keep
 * their own 1-based page number, clamped to the page count computed from the server's total.
 * Filter actions reset the page to 1, while refresh keeps it. The first Loaded event loads
 * records, orders and customers in turn. The store lists fill separately from the constructor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 提成功能：① 提成流水 ② 门店提成单 ③ 会员提成汇总
    /// </summary>
    public partial class CommissionControl : UserControl
    {
        /// <summary>
        /// The collections are never replaced, only cleared and refilled, so the ItemsSource
        /// bindings set in the constructor stay valid for the life of the control.
        /// </summary>
        private readonly ObservableCollection<CommissionRecordRow> _records = new ObservableCollection<CommissionRecordRow>();
        private readonly ObservableCollection<CommissionOrderRow> _orders = new ObservableCollection<CommissionOrderRow>();
        private readonly ObservableCollection<CommissionOrderItemRow> _orderItems = new ObservableCollection<CommissionOrderItemRow>();
        private readonly ObservableCollection<CommissionCustomerRow> _customers = new ObservableCollection<CommissionCustomerRow>();

        /// <summary>
        /// The same value is sent as pageSize, used to turn the server total into a page count, and
        /// shown in both info labels.
        /// </summary>
        private const int PageSize = 100;
        /// <summary>
        /// A page count is never below 1, so an empty result still reads as page 1 of 1.
        /// </summary>
        private int _recPage = 1, _recTotalPages = 1, _recTotal = 0;
        private int _orderPage = 1, _orderTotalPages = 1, _orderTotal = 0;
        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, and this flag keeps
        /// the three initial loads to the first time.
        /// </summary>
        private bool _loaded;

        public CommissionControl()
        {
            InitializeComponent();
            // With no date selected, the query builders leave out startDate and endDate, so the
            // first load is not limited by date.
            DpRecStart.SelectedDate = null;
            DpRecEnd.SelectedDate = null;
            DpOrderStart.SelectedDate = null;
            DpOrderEnd.SelectedDate = null;
            GridRecords.ItemsSource = _records;
            GridOrders.ItemsSource = _orders;
            GridOrderItems.ItemsSource = _orderItems;
            GridCustomers.ItemsSource = _customers;
            // The call is not awaited, so the constructor returns before the store lists arrive.
            // Until then StoreIdOf returns 0, and no storeId filter is sent.
            LoadStores();
            // The loads run one after another. Records finish, including their summary, before
            // orders start, and orders finish before customers start.
            Loaded += async (s, e) =>
            {
                if (_loaded) return;
                _loaded = true;
                await LoadRecords();
                await LoadOrders();
                await LoadCustomers();
            };
        }

        private async void LoadStores()
        {
            try
            {
                // If this request or its parsing fails, the empty catch leaves both store combos
                // unfilled, and the queries then send no store filter.
                var resp = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var list = BuyOrderControl.ReadStores(resp, "view", false);
                // The leading entry has Id 0. The query builders only send storeId when it is
                // above 0, so this entry means "no store filter".
                var all = new List<IdName> { new IdName { Id = 0, Name = "全部门店" } };
                all.AddRange(list);
                CmbRecStore.ItemsSource = all; CmbRecStore.SelectedIndex = 0;
                // Each combo gets its own list, with its own leading entry at index 0.
                var all2 = new List<IdName> { new IdName { Id = 0, Name = "全部门店" } };
                all2.AddRange(list);
                CmbOrderStore.ItemsSource = all2; CmbOrderStore.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 both when nothing is selected and when the leading entry is selected, so both
        /// cases mean no store filter.
        /// </summary>
        private static int StoreIdOf(ComboBox cmb)
        {
            var sel = cmb.SelectedItem as IdName;
            return sel == null ? 0 : sel.Id;
        }

        /// <summary>
        /// Reads the Tag of a ComboBoxItem from the pay combo. An empty string is returned when
        /// there is no selection or the Tag is not a string, and the isPay argument is then left
        /// out.
        /// </summary>
        private static string PayTagOf(ComboBox cmb)
        {
            var item = cmb.SelectedItem as ComboBoxItem;
            return item == null ? "" : (item.Tag as string ?? "");
        }

        // ===== ① 提成流水 =====

        private string BuildRecQuery(bool includePage)
        {
            // Builds the query from the current filter controls. For example, the keyword "ab c",
            // store 3 and page 2 give "?keyword=ab%20c&storeId=3&page=2&pageSize=100".
            var args = new List<string>();
            var kw = (TxtRecKeyword.Text ?? "").Trim();
            if (kw.Length > 0) args.Add("keyword=" + Uri.EscapeDataString(kw));
            int sid = StoreIdOf(CmbRecStore);
            if (sid > 0) args.Add("storeId=" + sid);
            var pay = PayTagOf(CmbRecPay);
            if (pay.Length > 0) args.Add("isPay=" + pay);
            if (DpRecStart.SelectedDate.HasValue) args.Add("startDate=" + DpRecStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpRecEnd.SelectedDate.HasValue) args.Add("endDate=" + DpRecEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            // The summary call passes false, so its totals cover every matching record, not just
            // the current page.
            if (includePage)
            {
                args.Add("page=" + _recPage);
                args.Add("pageSize=" + PageSize);
            }
            // With no filters and no paging, the result is an empty string, so the bare endpoint
            // is requested.
            return args.Count > 0 ? "?" + string.Join("&", args) : "";
        }

        private async System.Threading.Tasks.Task LoadRecords()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/commission/records" + BuildRecQuery(true), 10000);
                var obj = JObject.Parse(resp);
                // Returning here leaves the old rows in the grid. It also exits before the summary
                // reload below, so the totals line is not refreshed on this path.
                if (!obj.Value<bool>("success")) { MessageBox.Show("加载提成流水失败：" + obj.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                _records.Clear();
                _recTotal = obj.Value<int?>("total") ?? 0;
                // A total of 250 gives 250 / 100 = 2.5, rounded up to 3 pages. A total of 0 gives
                // 0, raised to 1.
                _recTotalPages = Math.Max(1, (int)Math.Ceiling(_recTotal / (double)PageSize));
                // The page is clamped when new filters report fewer pages, so the Prev/Next state
                // and the summary label show a page within range.
                if (_recPage > _recTotalPages) _recPage = _recTotalPages;
                // If "rows" is missing or not an array, the grid is left empty rather than
                // failing.
                var rows = obj["rows"] as JArray ?? new JArray();
                foreach (JToken row in rows) _records.Add(new CommissionRecordRow(row));
                BtnRecPrev.IsEnabled = _recPage > 1;
                BtnRecNext.IsEnabled = _recPage < _recTotalPages;
            }
            catch (Exception ex) { MessageBox.Show("加载提成流水失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            // This runs after a successful load and after an exception, but not after the
            // success=false return above.
            await LoadRecordSummary();
        }

        private async System.Threading.Tasks.Task LoadRecordSummary()
        {
            try
            {
                // Page arguments are left out so the server totals the whole filtered set.
                var resp = await ApiHelper.GetAsync("/api/commission/records/summary" + BuildRecQuery(false), 10000);
                var obj = JObject.Parse(resp);
                if (!obj.Value<bool>("success")) return;
                var d = obj["data"] as JObject;
                if (d == null) return;
                // The count and amounts come from the summary response, but the page numbers come
                // from fields that LoadRecords just updated. For that reason this call must follow
                // LoadRecords.
                LblRecSummary.Text = string.Format("共 {0} 笔 · 第 {1}/{2} 页 · 每页 {3} 条　佣金合计 ¥{4:N2}　已结算 ¥{5:N2}　未结算 ¥{6:N2}　微信结算 ¥{7:N2}",
                    d.Value<int?>("count") ?? 0, _recPage, _recTotalPages, PageSize,
                    d.Value<decimal?>("totalAmount") ?? 0m, d.Value<decimal?>("paidAmount") ?? 0m,
                    d.Value<decimal?>("unpaidAmount") ?? 0m, d.Value<decimal?>("wxAmount") ?? 0m);
            }
            catch { }
        }

        /// <summary>
        /// Filtering starts again from page 1, while refresh reloads the current page with the
        /// current filters.
        /// </summary>
        private async void RecFilter_Click(object sender, RoutedEventArgs e) { _recPage = 1; await LoadRecords(); }
        private async void RecRefresh_Click(object sender, RoutedEventArgs e) { await LoadRecords(); }
        /// <summary>
        /// Enter reloads from page 1. The call is not awaited, so the handler returns at once, and
        /// LoadRecords handles its own errors.
        /// </summary>
        private void RecKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { _recPage = 1; LoadRecords(); } }
        /// <summary>
        /// The bounds checks mirror the button enabled state, so a stray click can't move past the
        /// first or last page.
        /// </summary>
        private async void RecPrev_Click(object sender, RoutedEventArgs e) { if (_recPage > 1) { _recPage--; await LoadRecords(); } }
        private async void RecNext_Click(object sender, RoutedEventArgs e) { if (_recPage < _recTotalPages) { _recPage++; await LoadRecords(); } }
        private void RecExport_Click(object sender, RoutedEventArgs e)
        {
            // Any export error is shown to the user instead of escaping the click handler.
            try { TableExportService.ExportGrid(GridRecords); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ===== ② 门店提成单 =====

        private string BuildOrderQuery()
        {
            // Unlike the records query, page and pageSize are always added, so the result always
            // begins with "?".
            var args = new List<string>();
            var kw = (TxtOrderKeyword.Text ?? "").Trim();
            if (kw.Length > 0) args.Add("keyword=" + Uri.EscapeDataString(kw));
            int sid = StoreIdOf(CmbOrderStore);
            if (sid > 0) args.Add("storeId=" + sid);
            if (DpOrderStart.SelectedDate.HasValue) args.Add("startDate=" + DpOrderStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpOrderEnd.SelectedDate.HasValue) args.Add("endDate=" + DpOrderEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            args.Add("page=" + _orderPage);
            args.Add("pageSize=" + PageSize);
            return "?" + string.Join("&", args);
        }

        private async System.Threading.Tasks.Task LoadOrders()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/commission/orders" + BuildOrderQuery(), 10000);
                var obj = JObject.Parse(resp);
                // On failure the previous orders and their detail rows stay on screen.
                if (!obj.Value<bool>("success")) { MessageBox.Show("加载门店提成单失败：" + obj.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                _orders.Clear();
                _orderTotal = obj.Value<int?>("total") ?? 0;
                // Uses the same rule as the records list: 101 orders give 2 pages, and none gives
                // 1.
                _orderTotalPages = Math.Max(1, (int)Math.Ceiling(_orderTotal / (double)PageSize));
                if (_orderPage > _orderTotalPages) _orderPage = _orderTotalPages;
                var rows = obj["rows"] as JArray ?? new JArray();
                foreach (JToken row in rows) _orders.Add(new CommissionOrderRow(row));
                // The label shows the server total, not the number of rows on this page.
                LblOrderInfo.Text = string.Format("共 {0} 张提成单 · 第 {1}/{2} 页 · 每页 {3} 张；选中单据看商品明细", _orderTotal, _orderPage, _orderTotalPages, PageSize);
                BtnOrderPrev.IsEnabled = _orderPage > 1;
                BtnOrderNext.IsEnabled = _orderPage < _orderTotalPages;
                // Selecting the first order raises SelectionChanged, which loads that order's
                // items. An empty page clears the detail grid instead.
                if (_orders.Count > 0) GridOrders.SelectedIndex = 0; else ClearOrderItems();
            }
            catch (Exception ex) { MessageBox.Show("加载门店提成单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Clearing _orders also drops the selection, which lands here with a null row and empties
        /// the details.
        /// </summary>
        private async void GridOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = GridOrders.SelectedItem as CommissionOrderRow;
            if (row == null || string.IsNullOrEmpty(row.OrderNo)) { ClearOrderItems(); return; }
            try
            {
                // The order number is escaped because it goes into the query string as typed data.
                var resp = await ApiHelper.GetAsync("/api/commission/order-items?orderNo=" + Uri.EscapeDataString(row.OrderNo), 10000);
                var obj = JObject.Parse(resp);
                // A failed request or parse empties the details, so items from a previously
                // selected order are not left showing.
                if (!obj.Value<bool>("success")) { ClearOrderItems(); return; }
                _orderItems.Clear();
                var rows = obj["rows"] as JArray ?? new JArray();
                foreach (JToken it in rows) _orderItems.Add(new CommissionOrderItemRow(it));
                LblOrderItems.Text = string.Format("提成单明细（{0} 项）", _orderItems.Count);
            }
            catch { ClearOrderItems(); }
        }

        /// <summary>
        /// Resets the detail label to its prompt text as well as emptying the grid.
        /// </summary>
        private void ClearOrderItems()
        {
            _orderItems.Clear();
            LblOrderItems.Text = "提成单明细（选中上方单据查看）";
        }

        /// <summary>
        /// As with records, filtering returns to page 1 and refresh keeps the page.
        /// </summary>
        private async void OrderFilter_Click(object sender, RoutedEventArgs e) { _orderPage = 1; await LoadOrders(); }
        private async void OrderRefresh_Click(object sender, RoutedEventArgs e) { await LoadOrders(); }
        /// <summary>
        /// Enter reloads from page 1 without awaiting, and LoadOrders shows its own errors.
        /// </summary>
        private void OrderKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { _orderPage = 1; LoadOrders(); } }
        private async void OrderPrev_Click(object sender, RoutedEventArgs e) { if (_orderPage > 1) { _orderPage--; await LoadOrders(); } }
        private async void OrderNext_Click(object sender, RoutedEventArgs e) { if (_orderPage < _orderTotalPages) { _orderPage++; await LoadOrders(); } }
        private void OrderExport_Click(object sender, RoutedEventArgs e)
        {
            try { TableExportService.ExportGrid(GridOrders); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ===== ③ 会员提成汇总 =====

        private async System.Threading.Tasks.Task LoadCustomers()
        {
            try
            {
                // The keyword is the only filter. No page is sent, so every matching row is shown
                // in one list.
                var kw = (TxtCusKeyword.Text ?? "").Trim();
                var resp = await ApiHelper.GetAsync("/api/commission/customers" + (kw.Length > 0 ? "?keyword=" + Uri.EscapeDataString(kw) : ""), 10000);
                var obj = JObject.Parse(resp);
                // On failure the earlier customer rows remain in the grid.
                if (!obj.Value<bool>("success")) { MessageBox.Show("加载提成客户失败：" + obj.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                _customers.Clear();
                var rows = obj["rows"] as JArray ?? new JArray();
                foreach (JToken row in rows) _customers.Add(new CommissionCustomerRow(row));
            }
            catch (Exception ex) { MessageBox.Show("加载提成客户失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Filter and refresh do the same thing here, since this list has no page to reset.
        /// </summary>
        private async void CusFilter_Click(object sender, RoutedEventArgs e) { await LoadCustomers(); }
        private async void CusRefresh_Click(object sender, RoutedEventArgs e) { await LoadCustomers(); }
        /// <summary>
        /// Enter reloads without awaiting, and LoadCustomers shows its own errors.
        /// </summary>
        private void CusKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) LoadCustomers(); }
        private void CusExport_Click(object sender, RoutedEventArgs e)
        {
            // Export errors are reported the same way as for the other two grids.
            try { TableExportService.ExportGrid(GridCustomers); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        public void ApplyTheme(bool isDark) { }
    }

    // ===== 行模型 =====

    public class CommissionRecordRow
    {
        /// <summary>
        /// Every text field falls back to an empty string when its JSON property is missing or
        /// null, so the grid never binds a null.
        /// </summary>
        public string CustomerNo { get; set; }
        public string CustomerTitle { get; set; }
        public string StoreName { get; set; }
        public decimal Commission { get; set; }
        public bool IsPay { get; set; }
        public bool IsWxPay { get; set; }
        public string Source { get; set; }
        public string SourceNo { get; set; }
        public string OutOrderNo { get; set; }
        public string Account { get; set; }
        public string TransactionId { get; set; }
        public string Remark { get; set; }
        public string CreatedAt { get; set; }

        public CommissionRecordRow() { }
        public CommissionRecordRow(JToken o)
        {
            CustomerNo = o["customerNo"]?.ToString() ?? "";
            CustomerTitle = o["customerTitle"]?.ToString() ?? "";
            StoreName = o["storeName"]?.ToString() ?? "";
            // A missing or null commission becomes 0.
            Commission = o["commission"]?.Value<decimal?>() ?? 0m;
            // A missing field or a JSON null becomes false. Any other value goes through Value<bool?>().
            IsPay = o["isPay"]?.Value<bool?>() ?? false;
            IsWxPay = o["isWxPay"]?.Value<bool?>() ?? false;
            Source = o["source"]?.ToString() ?? "";
            SourceNo = o["sourceNo"]?.ToString() ?? "";
            OutOrderNo = o["outOrderNo"]?.ToString() ?? "";
            Account = o["account"]?.ToString() ?? "";
            TransactionId = o["transactionId"]?.ToString() ?? "";
            Remark = o["remark"]?.ToString() ?? "";
            // Kept as the text the server sent, with no date parsing.
            CreatedAt = o["createdAt"]?.ToString() ?? "";
        }
        /// <summary>
        /// Customer "C01" titled "Ann" shows as "C01 Ann". An empty title shows just "C01".
        /// </summary>
        public string CustomerText => string.IsNullOrEmpty(CustomerTitle) ? CustomerNo : (CustomerNo + " " + CustomerTitle);
        /// <summary>
        /// Formatted with the current culture. For example, 1234.5 becomes "1,234.50" under en-US.
        /// </summary>
        public string CommissionText => Commission.ToString("N2");
        /// <summary>
        /// Only IsPay decides the label, so WeChat payment status is not shown here.
        /// </summary>
        public string PayText => IsPay ? "已结算" : "未结算";
    }

    public class CommissionOrderRow
    {
        public string OrderNo { get; set; }
        public string CustomerNo { get; set; }
        public string CustomerTitle { get; set; }
        public string StoreName { get; set; }
        /// <summary>
        /// Kept as the raw text of the storeIds property, whatever its JSON shape.
        /// </summary>
        public string StoreIds { get; set; }
        public int ItemCount { get; set; }
        public int AuditStatus { get; set; }
        public string AuditUser { get; set; }
        public string AuditDate { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }
        public string Remark { get; set; }

        public CommissionOrderRow() { }
        public CommissionOrderRow(JToken o)
        {
            OrderNo = o["orderNo"]?.ToString() ?? "";
            CustomerNo = o["customerNo"]?.ToString() ?? "";
            CustomerTitle = o["customerTitle"]?.ToString() ?? "";
            StoreName = o["storeName"]?.ToString() ?? "";
            StoreIds = o["storeIds"]?.ToString() ?? "";
            // Both integer fields go through ApiHelper.SafeGetInt, unlike the nullable casts used
            // for the record row.
            ItemCount = ApiHelper.SafeGetInt(o["itemCount"]);
            AuditStatus = ApiHelper.SafeGetInt(o["auditStatus"]);
            AuditUser = o["auditUser"]?.ToString() ?? "";
            AuditDate = o["auditDate"]?.ToString() ?? "";
            CreatedBy = o["createdBy"]?.ToString() ?? "";
            CreatedAt = o["createdAt"]?.ToString() ?? "";
            Remark = o["remark"]?.ToString() ?? "";
        }
        public string CustomerText => string.IsNullOrEmpty(CustomerTitle) ? CustomerNo : (CustomerNo + " " + CustomerTitle);
        /// <summary>
        /// An ItemCount of 3 shows as "3 种".
        /// </summary>
        public string ItemCountText => ItemCount + " 种";
        /// <summary>
        /// Only the value 1 counts as audited, and any other number shows as pending.
        /// </summary>
        public string AuditText => AuditStatus == 1 ? "已审核" : "待审核";
    }

    public class CommissionOrderItemRow
    {
        public string ProductName { get; set; }
        public string CommodityCode { get; set; }
        public string UnitCode { get; set; }
        /// <summary>
        /// Commission is kept as the raw text from the server, not a decimal, so the detail grid
        /// shows it unformatted.
        /// </summary>
        public string Commission { get; set; }
        public int ProductId { get; set; }

        public CommissionOrderItemRow() { }
        public CommissionOrderItemRow(JToken o)
        {
            ProductName = o["productName"]?.ToString() ?? "";
            CommodityCode = o["commodityCode"]?.ToString() ?? "";
            UnitCode = o["unitCode"]?.ToString() ?? "";
            Commission = o["commission"]?.ToString() ?? "";
            // ProductId is read as an integer via ApiHelper.SafeGetInt, like the order row's
            // counts.
            ProductId = ApiHelper.SafeGetInt(o["productId"]);
        }
    }
}
