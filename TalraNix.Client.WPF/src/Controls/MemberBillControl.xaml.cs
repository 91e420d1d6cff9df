/*
 * A read-only WPF control that shows two paged server lists: member bill headers, with a detail
 * pane for the selected bill's items, and member bill records, with a totals line. The filter
 * inputs (store, keyword, date range) become query strings. Each load clears and refills the bound
 * ObservableCollection, then recomputes the page counters from the returned total. Selecting a
 * bill row sends a separate detail request that fills the item grid. The two row classes turn JSON
 * tokens into typed properties plus formatted text properties for the grid columns, and both grids
 * can be exported through TableExportService.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>会员挂账单（头表 + 选中单商品明细）+ 会员挂账流水，挂账单可按门店过滤，均可导出。只读。</summary>
    public partial class MemberBillControl : UserControl
    {
        /// <summary>
        /// Each collection is bound as ItemsSource once in the constructor and later only cleared
        /// and refilled, so the grid bindings stay attached across reloads.
        /// </summary>
        private readonly ObservableCollection<MemberBillRow> _bills = new ObservableCollection<MemberBillRow>();
        private readonly ObservableCollection<MemberBillItemRow> _billItems = new ObservableCollection<MemberBillItemRow>();
        private readonly ObservableCollection<MemberBillRecordRow> _records = new ObservableCollection<MemberBillRecordRow>();
        /// <summary>
        /// Sent as pageSize in both paged queries and used as the divisor when computing page
        /// counts.
        /// </summary>
        private const int PageSize = 100; // 每页 100 条
        /// <summary>
        /// Bill paging state: _billPage is 1-based, and _billTotalPages never drops below 1, so an
        /// empty result still shows page 1/1.
        /// </summary>
        private int _billPage = 1, _billTotal = 0, _billTotalPages = 1;
        private int _recPage = 1, _recTotal = 0, _recTotalPages = 1;
        /// <summary>
        /// WPF raises Loaded each time the control re-enters the visual tree, so this flag limits
        /// the initial bill and record loads to the first time.
        /// </summary>
        private bool _loaded;

        public MemberBillControl()
        {
            InitializeComponent();
            // 默认不传时间，第一次加载走全量数据。
            DpBillStart.SelectedDate = null; DpBillEnd.SelectedDate = null;
            DpRecStart.SelectedDate = null; DpRecEnd.SelectedDate = null;
            GridBills.ItemsSource = _bills;
            GridBillItems.ItemsSource = _billItems;
            GridRecords.ItemsSource = _records;
            // LoadStores is async void and is not awaited, so the store list may arrive after the
            // first LoadBills; until then SelectedStoreId returns 0 and no store filter is sent.
            LoadStores();
            // Bills load first, then records, one after the other.
            Loaded += async (s, e) => { if (_loaded) return; _loaded = true; await LoadBills(); await LoadRecords(); };
        }

        /// <summary>
        /// Any failure is swallowed and leaves the combo empty, which SelectedStoreId treats as
        /// store 0, meaning no filter.
        /// </summary>
        private async void LoadStores()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var list = BuyOrderControl.ReadStores(json, "view");
                // Id 0 marks "all stores"; BuildBillQuery adds storeId only when the id is greater
                // than 0.
                list.Insert(0, new IdName { Id = 0, Name = "全部门店" });
                CmbBillStore.ItemsSource = list; CmbBillStore.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when nothing is selected or the item is not an IdName.
        /// </summary>
        private int SelectedStoreId() { var it = CmbBillStore.SelectedItem as IdName; return it == null ? 0 : it.Id; }

        /// <summary>
        /// The result always starts with "?" because page and pageSize are always added; e.g. store
        /// 3, keyword "a b", no dates, page 2 gives
        /// "?storeId=3&amp;keyword=a%20b&amp;page=2&amp;pageSize=100".
        /// </summary>
        private string BuildBillQuery()
        {
            var qs = new List<string>();
            var sid = SelectedStoreId(); if (sid > 0) qs.Add("storeId=" + sid);
            var kw = (TxtBillKeyword.Text ?? "").Trim(); if (kw.Length > 0) qs.Add("keyword=" + Uri.EscapeDataString(kw));
            // Only the date part is sent; the end date carries no time of day.
            if (DpBillStart.SelectedDate.HasValue) qs.Add("startDate=" + DpBillStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpBillEnd.SelectedDate.HasValue) qs.Add("endDate=" + DpBillEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            qs.Add("page=" + _billPage);
            qs.Add("pageSize=" + PageSize);
            return "?" + string.Join("&", qs);
        }

        /// <summary>
        /// includePage is false for the summary request, so the summary covers the whole filtered
        /// set rather than the current page; with no filters and no paging this returns an empty
        /// string.
        /// </summary>
        private string BuildRecQuery(bool includePage)
        {
            var qs = new List<string>();
            var kw = (TxtRecKeyword.Text ?? "").Trim(); if (kw.Length > 0) qs.Add("keyword=" + Uri.EscapeDataString(kw));
            if (DpRecStart.SelectedDate.HasValue) qs.Add("startDate=" + DpRecStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpRecEnd.SelectedDate.HasValue) qs.Add("endDate=" + DpRecEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (includePage)
            {
                qs.Add("page=" + _recPage);
                qs.Add("pageSize=" + PageSize);
            }
            return qs.Count > 0 ? "?" + string.Join("&", qs) : "";
        }

        private async Task LoadBills()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/member-bills" + BuildBillQuery(), 10000);
                var o = JObject.Parse(json);
                // On a success=false reply the method returns before clearing, so the previous
                // rows, label and button states remain.
                if (!o.Value<bool>("success")) { MessageBox.Show("加载会员挂账单失败：" + o.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                _bills.Clear();
                _billTotal = o.Value<int?>("total") ?? 0;
                // Example: total 250 gives ceiling(2.5) = 3 pages; total 0 gives 0, which Math.Max
                // raises to 1.
                _billTotalPages = Math.Max(1, (int)Math.Ceiling(_billTotal / (double)PageSize));
                // Clamps the counter when the total has shrunk, e.g. page 4 with a total of 250
                // becomes page 3; the rows already received are kept as returned.
                if (_billPage > _billTotalPages) _billPage = _billTotalPages;
                var rows = o["rows"] as JArray;
                if (rows != null) foreach (var r in rows) _bills.Add(new MemberBillRow(r));
                LblBillSummary.Text = $"共 {_billTotal} 单 · 第 {_billPage}/{_billTotalPages} 页 · 每页 {PageSize} 条；选中单可看商品明细";
                BtnBillPrev.IsEnabled = _billPage > 1;
                BtnBillNext.IsEnabled = _billPage < _billTotalPages;
                // Selecting the first row raises GridBills_SelectionChanged, which fetches that
                // bill's items; with no rows the detail pane is cleared directly.
                if (_bills.Count > 0) GridBills.SelectedIndex = 0; else ClearBillItems();
            }
            catch (Exception ex) { MessageBox.Show("加载会员挂账单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Runs on every selection change, including the null selection caused by clearing _bills;
        /// rows with Id &lt;= 0 count as no selection. Any failed request or parse clears the items
        /// silently, with no message box.
        /// </summary>
        private async void GridBills_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var r = GridBills.SelectedItem as MemberBillRow;
            if (r == null || r.Id <= 0) { ClearBillItems(); return; }
            try
            {
                var json = await ApiHelper.GetAsync("/api/member-bills/detail?id=" + r.Id, 10000);
                var o = JObject.Parse(json);
                if (!o.Value<bool>("success")) { ClearBillItems(); return; }
                var data = o["data"] as JObject;
                if (data == null) { ClearBillItems(); return; }
                // Clearing waits until a valid data object has arrived, so the old items stay
                // visible while the request is in flight.
                _billItems.Clear();
                var items = data["items"] as JArray;
                if (items != null) foreach (var it in items) _billItems.Add(new MemberBillItemRow(it));
                LblBillItems.Text = $"商品明细（{_billItems.Count} 项）";
            }
            catch { ClearBillItems(); }
        }

        private void ClearBillItems() { _billItems.Clear(); LblBillItems.Text = "商品明细（选中上方挂账单查看）"; }
        /// <summary>
        /// Filter starts again at page 1, while Refresh reloads the current page with the current
        /// filters.
        /// </summary>
        private async void BillFilter_Click(object sender, RoutedEventArgs e) { _billPage = 1; await LoadBills(); }
        private async void BillRefresh_Click(object sender, RoutedEventArgs e) { await LoadBills(); }
        /// <summary>
        /// Enter also starts again at page 1; the task is discarded because this handler is not
        /// async, and LoadBills reports its own errors.
        /// </summary>
        private void BillKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { _billPage = 1; _ = LoadBills(); } }
        /// <summary>
        /// These bounds checks mirror the button IsEnabled states that LoadBills sets.
        /// </summary>
        private async void BillPrev_Click(object sender, RoutedEventArgs e) { if (_billPage <= 1) return; _billPage--; await LoadBills(); }
        private async void BillNext_Click(object sender, RoutedEventArgs e) { if (_billPage >= _billTotalPages) return; _billPage++; await LoadBills(); }
        private void BillExport_Click(object sender, RoutedEventArgs e) { try { TableExportService.ExportGrid(GridBills); } catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); } }

        // ---------- 会员挂账流水 ----------
        private async Task LoadRecords()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/member-bills/records" + BuildRecQuery(true), 10000);
                var o = JObject.Parse(json);
                // This return also skips LoadRecordSummary at the end, so the summary label keeps
                // its previous text.
                if (!o.Value<bool>("success")) { MessageBox.Show("加载挂账流水失败：" + o.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                _records.Clear();
                _recTotal = o.Value<int?>("total") ?? 0;
                _recTotalPages = Math.Max(1, (int)Math.Ceiling(_recTotal / (double)PageSize));
                if (_recPage > _recTotalPages) _recPage = _recTotalPages;
                var rows = o["rows"] as JArray;
                if (rows != null) foreach (var r in rows) _records.Add(new MemberBillRecordRow(r));
                BtnRecPrev.IsEnabled = _recPage > 1;
                BtnRecNext.IsEnabled = _recPage < _recTotalPages;
            }
            catch (Exception ex) { MessageBox.Show("加载挂账流水失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            // Runs after both the success path and the catch, so a thrown list request still
            // refreshes the summary, using whatever page counters are current.
            await LoadRecordSummary();
        }

        /// <summary>
        /// Fetches totals for the same keyword and date filters without paging and joins them with
        /// the local page counters in one label; every failure is ignored and leaves the old text.
        /// </summary>
        private async Task LoadRecordSummary()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/member-bills/records/summary" + BuildRecQuery(false), 10000);
                var o = JObject.Parse(json);
                if (!o.Value<bool>("success")) return;
                var data = o["data"] as JObject;
                if (data == null) return;
                // The count comes from the summary endpoint, not from _recTotal; missing amounts
                // show as 0.00 in N2 format.
                LblRecSummary.Text = $"共 {data.Value<int?>("count") ?? 0} 笔 · 第 {_recPage}/{_recTotalPages} 页 · 每页 {PageSize} 条　增加 ¥{data.Value<decimal?>("increaseAmount") ?? 0:N2}　减少 ¥{data.Value<decimal?>("decreaseAmount") ?? 0:N2}　净额 ¥{data.Value<decimal?>("netAmount") ?? 0:N2}";
            }
            catch { }
        }

        /// <summary>
        /// Same paging pattern as the bill handlers: Filter and Enter return to page 1, Refresh
        /// keeps the page, and Prev/Next stay within 1.._recTotalPages.
        /// </summary>
        private async void RecFilter_Click(object sender, RoutedEventArgs e) { _recPage = 1; await LoadRecords(); }
        private async void RecRefresh_Click(object sender, RoutedEventArgs e) { await LoadRecords(); }
        private void RecKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { _recPage = 1; _ = LoadRecords(); } }
        private async void RecPrev_Click(object sender, RoutedEventArgs e) { if (_recPage <= 1) return; _recPage--; await LoadRecords(); }
        private async void RecNext_Click(object sender, RoutedEventArgs e) { if (_recPage >= _recTotalPages) return; _recPage++; await LoadRecords(); }
        private void RecExport_Click(object sender, RoutedEventArgs e) { try { TableExportService.ExportGrid(GridRecords); } catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); } }

        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>会员挂账单行（头表）。</summary>
    public class MemberBillRow
    {
        public MemberBillRow() { }
        /// <summary>
        /// Maps camelCase JSON fields onto properties; missing strings become "" and missing
        /// numbers 0. A value that cannot be converted throws here, and LoadBills catches and
        /// reports it.
        /// </summary>
        public MemberBillRow(JToken o)
        {
            Id = ApiHelper.SafeGetInt(o["id"]);
            OrderNo = o["orderNo"]?.ToString() ?? "";
            MemberCode = o["memberCode"]?.ToString() ?? "";
            MemberName = o["memberName"]?.ToString() ?? "";
            StoreName = o["storeName"]?.ToString() ?? "";
            ItemCount = ApiHelper.SafeGetInt(o["itemCount"]);
            Amount = o["amount"]?.Value<decimal?>() ?? 0;
            // The JSON names receivableAmount, discountAmount and remnantAmount map to the shorter
            // property names Receivable, Discount and Remnant.
            Receivable = o["receivableAmount"]?.Value<decimal?>() ?? 0;
            Discount = o["discountAmount"]?.Value<decimal?>() ?? 0;
            Remnant = o["remnantAmount"]?.Value<decimal?>() ?? 0;
            UseIntegral = o["useIntegral"]?.Value<decimal?>() ?? 0;
            GetIntegral = o["getIntegral"]?.Value<decimal?>() ?? 0;
            IdCard = o["idCard"]?.ToString() ?? "";
            CreatedBy = o["createdBy"]?.ToString() ?? "";
            CreatedAt = o["createdAt"]?.ToString() ?? "";
            Remark = o["remark"]?.ToString() ?? "";
        }
        public int Id { get; set; }
        public string OrderNo { get; set; }
        public string MemberCode { get; set; }
        public string MemberName { get; set; }
        public string StoreName { get; set; }
        public int ItemCount { get; set; }
        public decimal Amount { get; set; }
        public decimal Receivable { get; set; }
        public decimal Discount { get; set; }
        public decimal Remnant { get; set; }
        public decimal UseIntegral { get; set; }
        public decimal GetIntegral { get; set; }
        public string IdCard { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }
        public string Remark { get; set; }

        /// <summary>
        /// Example: code "M01" and name "Li" give "M01 Li"; with an empty code only the name is
        /// shown.
        /// </summary>
        public string MemberText { get { return string.IsNullOrEmpty(MemberCode) ? MemberName : (MemberCode + " " + MemberName); } }
        public string ItemCountText { get { return ItemCount + " 种"; } }
        /// <summary>
        /// N2 gives two decimals with group separators from the current culture, e.g. 1234.5
        /// becomes "1,234.50" under en-US.
        /// </summary>
        public string AmountText { get { return Amount.ToString("N2"); } }
        public string ReceivableText { get { return Receivable.ToString("N2"); } }
        public string DiscountText { get { return Discount.ToString("N2"); } }
        public string RemnantText { get { return Remnant.ToString("N2"); } }
        /// <summary>
        /// "0.##" drops trailing zeros: 12.50 shows as "12.5" and 3 as "3".
        /// </summary>
        public string UseIntegralText { get { return UseIntegral.ToString("0.##"); } }
        public string GetIntegralText { get { return GetIntegral.ToString("0.##"); } }
    }

    /// <summary>会员挂账单商品明细行。</summary>
    public class MemberBillItemRow
    {
        public MemberBillItemRow() { }
        /// <summary>
        /// Same mapping rules as MemberBillRow; the item grid is filled from the items array of the
        /// detail response.
        /// </summary>
        public MemberBillItemRow(JToken o)
        {
            LineNo = ApiHelper.SafeGetInt(o["lineNo"]);
            ProductName = o["productName"]?.ToString() ?? "";
            CommodityCode = o["commodityCode"]?.ToString() ?? "";
            // Quantity is a double, so fractional amounts are kept.
            Number = o["number"]?.Value<double?>() ?? 0;
            Price = o["price"]?.Value<decimal?>() ?? 0;
            Amount = o["amount"]?.Value<decimal?>() ?? 0;
            MemberPrice = o["memberPrice"]?.Value<decimal?>() ?? 0;
            PrimaryPrice = o["primaryPrice"]?.Value<decimal?>() ?? 0;
            // A missing isGift field counts as not a gift.
            IsGift = o["isGift"]?.Value<bool>() ?? false;
            UseIntegral = o["useIntegral"]?.Value<decimal?>() ?? 0;
            GetIntegral = o["getIntegral"]?.Value<decimal?>() ?? 0;
            Remark = o["remark"]?.ToString() ?? "";
        }
        public int LineNo { get; set; }
        public string ProductName { get; set; }
        public string CommodityCode { get; set; }
        public double Number { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal MemberPrice { get; set; }
        public decimal PrimaryPrice { get; set; }
        public bool IsGift { get; set; }
        public decimal UseIntegral { get; set; }
        public decimal GetIntegral { get; set; }
        public string Remark { get; set; }

        /// <summary>
        /// Shows up to four decimals without trailing zeros, e.g. 0.25 becomes "0.25" and 3 becomes
        /// "3".
        /// </summary>
        public string NumberText { get { return Number.ToString("0.####"); } }
        public string PriceText { get { return Price.ToString("N2"); } }
        public string AmountText { get { return Amount.ToString("N2"); } }
        public string MemberPriceText { get { return MemberPrice.ToString("N2"); } }
        public string PrimaryPriceText { get { return PrimaryPrice.ToString("N2"); } }
        /// <summary>
        /// Gift lines show the marker "赠", and all other lines show a blank cell.
        /// </summary>
        public string GiftText { get { return IsGift ? "赠" : ""; } }
        public string UseIntegralText { get { return UseIntegral.ToString("0.##"); } }
        public string GetIntegralText { get { return GetIntegral.ToString("0.##"); } }
    }
}
