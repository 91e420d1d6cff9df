/*
 * Shows price-adjustment history in a paged grid. On Loaded the store filter is filled first and
 * then history is queried, and the search button repeats only the query. Each query builds its URL
 * from the product box, store combo and date pickers, maps the JSON `data` array into
 * PriceHistoryItem rows and stores them in _rows. The pager reads that list through the two
 * callbacks given in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PriceHistoryControl : UserControl
    {
        /// <summary>
        /// Full result set. The pager only shows a slice of it, so any replacement of this list
        /// must be followed by Pager.Reset and Refresh.
        /// </summary>
        private List<PriceHistoryItem> _rows = new List<PriceHistoryItem>();

        public PriceHistoryControl()
        {
            InitializeComponent();
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            // The pager supplies a 1-based page and a page size. For example, page 3 with size 20
            // skips 40 rows and shows rows 41 to 60.
            Pager.Attach(
                () => _rows.Count,
                (page, size) => DgHistory.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList());
        }

        /// <summary>
        /// Stores are awaited before the query so the store combo is already filled when LoadData
        /// reads its selection.
        /// </summary>
        private async void PriceHistoryControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadStores();
            await LoadData();
        }

        private async Task LoadStores()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var data = JObject.Parse(resp)["data"] as JArray ?? new JArray();
                // The Id 0 entry always comes first. Server entries with id 0 or below are skipped
                // so none can duplicate it.
                var list = new List<StoreItem> { new StoreItem { Id = 0, Name = "全部" } };
                foreach (var s in StorePermissionHelper.ParseAndFilter(resp, "view", false))
                {
                    var id = s.Value<int>("id");
                    if (id > 0) list.Add(new StoreItem { Id = id, Name = s.Value<string>("name") ?? "" });
                }
                CmbStore.ItemsSource = list;
                if (list.Count > 0) CmbStore.SelectedIndex = 0;
                // Enabled only when at least two real stores follow the Id 0 entry. With a single
                // permitted store the choice is fixed.
                CmbStore.IsEnabled = list.Count > 2;
            }
            catch (Exception ex)
            {
                // A failure here shows in the tooltip instead of a dialog, and the caller still
                // goes on to LoadData.
                CmbStore.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            await LoadData();
        }

        private async Task LoadData()
        {
            try
            {
                // Each filter appends "name=value&", and the trailing '&' or lone '?' is trimmed
                // before sending. With only product 5 the URL ends "?productId=5", and with no
                // filter it ends "history".
                string query = "/api/price-adjustment/history?";
                // A selected product id takes precedence. The typed keyword is sent, URL-escaped,
                // only when no product is selected.
                if (PfbProduct.SelectedProductId > 0)
                    query += $"productId={PfbProduct.SelectedProductId}&";
                else if (!string.IsNullOrEmpty(PfbProduct.KeywordText))
                    query += "keyword=" + Uri.EscapeDataString(PfbProduct.KeywordText) + "&";
                // Whatever SelectedValue resolves to is sent as-is whenever it is non-null.
                if (CmbStore.SelectedValue != null) query += $"storeId={CmbStore.SelectedValue}&";
                // Dates go as date-only yyyy-MM-dd strings, so any time of day is dropped.
                if (DpStart.SelectedDate.HasValue)
                    query += $"startDate={DpStart.SelectedDate.Value:yyyy-MM-dd}&";
                if (DpEnd.SelectedDate.HasValue)
                    query += $"endDate={DpEnd.SelectedDate.Value:yyyy-MM-dd}&";
                var resp = await ApiHelper.GetAsync(query.TrimEnd('&', '?'), 10000);
                // A missing or non-array `data` field gives an empty list instead of an error.
                var arr = JObject.Parse(resp)["data"] as JArray ?? new JArray();
                var list = new List<PriceHistoryItem>();
                foreach (var t in arr)
                {
                    list.Add(new PriceHistoryItem
                    {
                        OrderNo = t.Value<string>("order_no") ?? "",
                        SourceType = t.Value<string>("status") == "approved" ? "调价单" : "调价单",
                        StoreName = t.Value<string>("store_name") ?? "",
                        ProductName = t.Value<string>("product_name") ?? "",
                        Barcode = t.Value<string>("barcode") ?? "",
                        OldRetailPrice = t.Value<decimal>("old_retail_price"),
                        NewRetailPrice = t.Value<decimal>("new_retail_price"),
                        OldMemberPrice1 = t.Value<decimal>("old_member_price1"),
                        NewMemberPrice1 = t.Value<decimal>("new_member_price1"),
                        OldMemberPrice2 = t.Value<decimal>("old_member_price2"),
                        NewMemberPrice2 = t.Value<decimal>("new_member_price2"),
                        OrderDate = t.Value<string>("order_date") ?? ""
                    });
                }

                _rows = list;
                // Reset comes before Refresh so a new result set starts on the first page, not on
                // a page number that may no longer exist.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                // Any failure in building, requesting or parsing lands here, and _rows keeps its
                // previous contents.
                MessageBox.Show("加载调价历史失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// Flat grid row. Its strings default to empty, and the mapping above also replaces null JSON
    /// strings with empty ones.
    /// </summary>
    public class PriceHistoryItem
    {
        public string OrderNo { get; set; } = "";
        public string SourceType { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public decimal OldRetailPrice { get; set; }
        public decimal NewRetailPrice { get; set; }
        public decimal OldMemberPrice1 { get; set; }
        public decimal NewMemberPrice1 { get; set; }
        public decimal OldMemberPrice2 { get; set; }
        public decimal NewMemberPrice2 { get; set; }
        public string OrderDate { get; set; } = "";
    }
}
