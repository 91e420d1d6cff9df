/*
 * Builds a wholesale sales report grouped by product on top of QueryPageControlBase. The
 * constructor adds store, customer and keyword filters to FilterSlot, defines eight grid columns
 * bound to the formatted text properties of WholesaleAnalysisRow, and starts loading customer
 * names. FetchAsync turns the date parameters and the filters into a query string and calls the
 * report endpoint. It maps each returned item to a row, defaulting missing fields to empty strings
 * or zero, hands the rows to SetRows and writes a summary line. Any failure along the way is shown
 * through ErrorReportDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Controls;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>批发分析：按商品维度汇总批发消费（数量/金额/毛利 + 销售单数）。</summary>
    public class WholesaleAnalysisControl : QueryPageControlBase
    {
        private readonly ComboBox _cmbStore;
        private readonly WholesaleCustomerPickerBox _pickerCustomer = new WholesaleCustomerPickerBox { Width = 150, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
        private readonly TextBox _txtKeyword;

        public WholesaleAnalysisControl() : base("批发分析")
        {
            _cmbStore = MakeStoreCombo();
            _txtKeyword = MakeKeywordBox("商品名称 / 条码 / 编码 / 助记码", 150);

            FilterSlot.Children.Add(MakeLabel("门店:"));
            FilterSlot.Children.Add(_cmbStore);
            FilterSlot.Children.Add(MakeLabel("客户:"));
            FilterSlot.Children.Add(_pickerCustomer);
            FilterSlot.Children.Add(MakeLabel("商品:"));
            FilterSlot.Children.Add(_txtKeyword);

            // Picking a customer reruns the query at once. The store combo and the keyword box are
            // not wired to Query here.
            _pickerCustomer.SelectionChanged += (s, e) => Query();

            GridData.Columns.Add(MakeColumn("商品名称", "ProductName", 190));
            GridData.Columns.Add(MakeColumn("条码", "Barcode", 115));
            GridData.Columns.Add(MakeColumn("单数", "OrderCountText", 65, alignRight: true));
            GridData.Columns.Add(MakeColumn("数量", "TotalQuantityText", 85, alignRight: true));
            GridData.Columns.Add(MakeColumn("销售额", "TotalAmountText", 95, alignRight: true));
            GridData.Columns.Add(MakeColumn("成本额", "CostAmountText", 95, alignRight: true));
            GridData.Columns.Add(MakeColumn("毛利额", "GrossProfitText", 95, alignRight: true));
            GridData.Columns.Add(MakeColumn("毛利率", "GrossRateText", 80, alignRight: true));
            LoadCustomers();
        }
        private async void LoadCustomers()
        {
            // The customer list comes from BuyOrderControl.ReadNames applied to the raw response.
            // A failed request is silently ignored and leaves the picker without items.
            try { _pickerCustomer.ItemsSource = BuyOrderControl.ReadNames(await ApiHelper.GetAsync("/api/wholesale-customers", 10000)); } catch { }
        }

        protected override async System.Threading.Tasks.Task FetchAsync()
        {
            try
            {
                var parts = new List<string>();
                // Each filter goes into the URL only when it is set. For example, store 3, no
                // customer and keyword "ab" give
                // "/api/reports/wholesale/analysis?storeId=3&keyword=ab", plus any date
                // parameters.
                if (!string.IsNullOrEmpty(StartDateParam)) parts.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam)) parts.Add("endDate=" + EndDateParam);
                var storeId = SelectedIdOf(_cmbStore);
                // An id of zero or below means no selection, so the store filter is omitted and
                // all stores are covered.
                if (storeId > 0) parts.Add("storeId=" + storeId);
                var custId = _pickerCustomer.SelectedId;
                if (custId > 0) parts.Add("customerId=" + custId);
                var word = _txtKeyword.Text?.Trim() ?? "";
                // Only the keyword is escaped with Uri.EscapeDataString, so spaces, "&" and
                // Chinese text are percent-encoded. Dates and ids are appended as they are.
                if (!string.IsNullOrEmpty(word)) parts.Add("keyword=" + Uri.EscapeDataString(word));
                var qs = "/api/reports/wholesale/analysis" + (parts.Count > 0 ? "?" + string.Join("&", parts) : "");
                var json = await ApiHelper.GetAsync(qs, 10000);
                var list = new List<WholesaleAnalysisRow>();
                var j = JObject.Parse(json);
                // If success is false or data is not an array, the list stays empty. The grid is
                // then cleared and the summary shows zero products.
                if (j.Value<bool>("success") && j["data"] is JArray arr)
                {
                    // Each array element is cast to JObject. A non-object element throws and ends
                    // in the error dialog, not in a partial list.
                    foreach (JObject it in arr)
                        list.Add(new WholesaleAnalysisRow
                        {
                            ProductName = it.Value<string>("productName") ?? "",
                            Barcode = it.Value<string>("barcode") ?? "",
                            OrderCount = it.Value<int?>("orderCount") ?? 0,
                            TotalQuantity = it.Value<double?>("totalQuantity") ?? 0,
                            TotalAmount = it.Value<double?>("totalAmount") ?? 0,
                            CostAmount = it.Value<double?>("costAmount") ?? 0,
                            GrossProfit = it.Value<double?>("grossProfit") ?? 0,
                            GrossRate = it.Value<double?>("grossRate") ?? 0,
                        });
                }
                SetRows(list);
                // The overall margin is total profit divided by total sales, not an average of the
                // row rates. Rows with sales 100/profit 20 and sales 300/profit 30 give 50/400 =
                // 12.50%, while averaging 20% and 10% would give 15%. A total of zero or less
                // shows 0.
                LblSummary.Text = string.Format("共 {0} 个商品　销售额 ¥{1:N2}　毛利 ¥{2:N2}　整毛利率 {3:N2}%",
                    list.Count,
                    list.Sum(x => x.TotalAmount),
                    list.Sum(x => x.GrossProfit),
                    list.Sum(x => x.TotalAmount) > 0 ? list.Sum(x => x.GrossProfit) / list.Sum(x => x.TotalAmount) * 100 : 0);
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：批发分析", ex); }
        }
    }

    /// <summary>
    /// Holds one product line of the report. The numeric properties take the server values, and the
    /// read-only Text properties format them fresh on each read for the grid columns.
    /// </summary>
    public class WholesaleAnalysisRow
    {
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public int OrderCount { get; set; }
        public double TotalQuantity { get; set; }
        public double TotalAmount { get; set; }
        public double CostAmount { get; set; }
        public double GrossProfit { get; set; }
        public double GrossRate { get; set; }
        public string OrderCountText { get { return OrderCount.ToString(); } }
        /// <summary>
        /// "N2" uses the current culture's group separator and two decimals, so 1234.5 shows as
        /// 1,234.50 under an English culture.
        /// </summary>
        public string TotalQuantityText { get { return TotalQuantity.ToString("N2"); } }
        public string TotalAmountText { get { return TotalAmount.ToString("N2"); } }
        public string CostAmountText { get { return CostAmount.ToString("N2"); } }
        public string GrossProfitText { get { return GrossProfit.ToString("N2"); } }
        /// <summary>
        /// GrossRate is treated as already in percent, so a value of 12.5 displays as "12.50%".
        /// </summary>
        public string GrossRateText { get { return GrossRate.ToString("N2") + "%"; } }
    }
}
