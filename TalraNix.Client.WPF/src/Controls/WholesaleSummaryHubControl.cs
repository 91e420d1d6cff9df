/*
 * Builds a tabbed wholesale report with up to two summary pages: one grouped by product and one by
 * customer and product. Both pages query the same report endpoint and differ only in the view
 * value they send. The constructor adds only the tabs the caller enables and selects the requested
 * one. Each page turns its date, store, customer and keyword filters into a query string and
 * parses the JSON rows into WholesaleSummaryRow objects. It then shows the row count and totals
 * under the grid. Each row computes its own average price and the display text for the grid's
 * numeric columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 批发汇总（页签）：
    ///   「批发汇总」—— 按商品汇总批发出库（wholesale_summary 权限）；
    ///   「客户商品明细」—— 按客户 × 商品汇总（wholesale_purchase_summary 权限）。
    /// 只显示有权限的页签；initialTab 0 / 1 对应上面两页（该页无权限时落到另一页）。
    /// 数据来源 /api/reports/wholesale/summary（view=product / customer）。
    /// </summary>
    public class WholesaleSummaryHubControl : UserControl
    {
        public WholesaleSummaryHubControl(bool showSales, bool showPurchase, int initialTab)
        {
            // A resource reference, unlike a fixed brush, follows the AppBg key, so the background
            // repaints when the app-level palette dictionary is swapped.
            SetResourceReference(BackgroundProperty, "AppBg");
            var tabs = new TabControl { Margin = new Thickness(4) };
            TabItem sales = null, purchase = null;
            if (showSales)
            {
                sales = new TabItem { Header = "批发汇总", Content = new SummaryPage("product") };
                tabs.Items.Add(sales);
            }
            if (showPurchase)
            {
                purchase = new TabItem { Header = "客户商品明细", Content = new SummaryPage("customer") };
                tabs.Items.Add(purchase);
            }
            // An initialTab of 1 prefers the customer page, and any other value prefers the
            // product page. For example, initialTab 1 with showPurchase false selects the sales
            // tab. With both flags false, want is null and the TabControl stays empty with nothing
            // selected.
            var want = initialTab == 1 ? (purchase ?? sales) : (sales ?? purchase);
            if (want != null) tabs.SelectedItem = want;
            Content = tabs;
        }

        /// <summary>一页汇总：门店 + 客户 + 关键字筛选。</summary>
        private sealed class SummaryPage : QueryPageControlBase
        {
            /// <summary>
            /// Sent unchanged as the view query parameter, and also decides whether the customer
            /// column is added.
            /// </summary>
            private readonly string _view;
            private readonly ComboBox _cmbStore;
            private readonly TextBox _txtKeyword;
            private readonly WholesaleCustomerPickerBox _pickerCustomer = new WholesaleCustomerPickerBox
            {
                Width = 150, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0)
            };

            /// <summary>
            /// Any view other than "customer" gets the product-summary title.
            /// </summary>
            public SummaryPage(string view) : base(view == "customer" ? "客户商品明细" : "批发汇总")
            {
                _view = view;
                _cmbStore = MakeStoreCombo(true);
                _txtKeyword = MakeKeywordBox("商品名称 / 条码 / 编码", 150);
                FilterSlot.Children.Add(MakeLabel("门店:"));
                FilterSlot.Children.Add(_cmbStore);
                FilterSlot.Children.Add(MakeLabel("客户:"));
                FilterSlot.Children.Add(_pickerCustomer);
                FilterSlot.Children.Add(MakeLabel("商品:"));
                FilterSlot.Children.Add(_txtKeyword);
                // Picking a customer runs the query again at once, without waiting for a query
                // button.
                _pickerCustomer.SelectionChanged += (s, e) => Query();

                // Only the customer view gets this column, added first so each row reads customer,
                // then product.
                if (view == "customer") GridData.Columns.Add(MakeColumn("客户", "CustomerName", 150));
                GridData.Columns.Add(MakeColumn("商品", "ProductName", 200));
                GridData.Columns.Add(MakeColumn("条码", "Barcode", 130));
                GridData.Columns.Add(MakeColumn("分类", "CategoryName", 100));
                GridData.Columns.Add(MakeColumn("单位", "Unit", 60));
                GridData.Columns.Add(MakeColumn("数量", "QuantityText", 90, true));
                GridData.Columns.Add(MakeColumn("平均单价", "AvgPriceText", 90, true));
                GridData.Columns.Add(MakeColumn("金额", "AmountText", 110, true));
                // LoadCustomers is async void and is not awaited, so the constructor returns
                // before the customer names arrive.
                LoadCustomers();
            }

            private async void LoadCustomers()
            {
                // Failures are swallowed, so the picker simply stays without names and the page
                // still works without a customer filter.
                try { _pickerCustomer.ItemsSource = BuyOrderControl.ReadNames(await ApiHelper.GetAsync("/api/wholesale-customers")); }
                catch { }
            }

            protected override async Task FetchAsync()
            {
                try
                {
                    // view always comes first; every other parameter is added only when it has a
                    // value, so an empty date or keyword sends no filter for it.
                    var qs = new List<string> { "view=" + _view };
                    if (!string.IsNullOrEmpty(StartDateParam)) qs.Add("startDate=" + StartDateParam);
                    if (!string.IsNullOrEmpty(EndDateParam)) qs.Add("endDate=" + EndDateParam);
                    // A store id of 0 or less sends no storeId, which the server receives as no
                    // store filter.
                    int storeId = SelectedIdOf(_cmbStore);
                    if (storeId > 0) qs.Add("storeId=" + storeId);
                    int customerId = _pickerCustomer.SelectedId;
                    if (customerId > 0) qs.Add("customerId=" + customerId);
                    string kw = _txtKeyword.Text?.Trim() ?? "";
                    // The keyword is escaped so spaces, & or non-ASCII text cannot break the query
                    // string.
                    if (!string.IsNullOrEmpty(kw)) qs.Add("keyword=" + Uri.EscapeDataString(kw));

                    var obj = JObject.Parse(await ApiHelper.GetAsync("/api/reports/wholesale/summary?" + string.Join("&", qs)));
                    var list = new List<WholesaleSummaryRow>();
                    // If success is false or data is not an array, the list stays empty and the
                    // grid is cleared with zero totals, without an error dialog. Every array
                    // element is cast to JObject, and any missing text or number field becomes ""
                    // or 0.
                    if (obj.Value<bool>("success") && obj["data"] is JArray arr)
                        foreach (JObject t in arr)
                            list.Add(new WholesaleSummaryRow
                            {
                                CustomerName = t.Value<string>("customerName") ?? "",
                                ProductName = t.Value<string>("productName") ?? "",
                                Barcode = t.Value<string>("barcode") ?? "",
                                CategoryName = t.Value<string>("categoryName") ?? "",
                                Unit = t.Value<string>("unit") ?? "",
                                Quantity = t.Value<double?>("totalQuantity") ?? 0,
                                Amount = t.Value<double?>("totalAmount") ?? 0
                            });
                    SetRows(list);
                    // The totals come from the raw doubles in the list. For example, quantities
                    // 1.5 and 2 show "3.5", and the amount uses N2 with group separators.
                    LblSummary.Text = string.Format("共 {0} 行　数量合计 {1:0.##}　金额合计 ¥{2:N2}",
                        list.Count, list.Sum(x => x.Quantity), list.Sum(x => x.Amount));
                }
                catch (Exception ex)
                {
                    // Any failure in the request, the parsing or the grid update lands here. When
                    // it happens before SetRows, the previous rows remain on screen.
                    ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：批发汇总", ex);
                }
            }
        }
    }

    /// <summary>
    /// One grid row. Quantity and Amount are the raw values used for the totals; the Text
    /// properties are what the grid binds to.
    /// </summary>
    public class WholesaleSummaryRow
    {
        public string CustomerName { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string CategoryName { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public double Amount { get; set; }
        /// <summary>均价 = 金额 ÷ 数量；数量为 0 时为 0。</summary>
        public double AvgPrice => Quantity != 0 ? Math.Round(Amount / Quantity, 4) : 0;
        /// <summary>
        /// "0.##" drops trailing zeros and keeps at most two decimals, e.g. 3 shows "3" and 2.5
        /// shows "2.5".
        /// </summary>
        public string QuantityText => Quantity.ToString("0.##");
        /// <summary>
        /// Formats the already-rounded AvgPrice: Amount 10 with Quantity 3 gives 3.3333, shown as
        /// "3.33", and a zero quantity shows "0.00".
        /// </summary>
        public string AvgPriceText => AvgPrice.ToString("N2");
        public string AmountText => Amount.ToString("N2");
    }
}
