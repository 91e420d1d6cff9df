/*
 * Shows a per-store wholesale sales summary on a shared query page, plus three row types for
 * wholesale report grids. The constructor adds a store combo to the filter area and binds three
 * grid columns to the text properties of WholesaleStoreReportRow. FetchAsync reads the date
 * parameters and the selected store, calls the store report endpoint, and maps its data array into
 * rows. It then hands those rows to SetRows and writes count and sum totals into the summary
 * label. The two other row classes only hold values and format them as text for binding.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>批发门店汇总（/api/reports/wholesale/store）。</summary>
    public class WholesaleReportControl : QueryPageControlBase
    {
        /// <summary>
        /// Store filter, created before the grid columns so it sits in FilterSlot after its label;
        /// FetchAsync reads its selected id.
        /// </summary>
        private readonly ComboBox _cmbStore;

        public WholesaleReportControl()
            : base("批发门店汇总")
        {
            _cmbStore = MakeStoreCombo(true);
            FilterSlot.Children.Add(MakeLabel("门店:"));
            FilterSlot.Children.Add(_cmbStore);

            // The second argument of each column is the binding path, so these names must match
            // the text properties on WholesaleStoreReportRow.
            GridData.Columns.Add(MakeColumn("门店", "StoreName", 220));
            GridData.Columns.Add(MakeColumn("销售单数", "OrderCountText", 110, centered: true));
            GridData.Columns.Add(MakeColumn("销售额", "TotalAmountText", 130, centered: true));
        }

        protected override async Task FetchAsync()
        {
            try
            {
                var qs = new List<string>();
                if (!string.IsNullOrEmpty(StartDateParam)) qs.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam)) qs.Add("endDate=" + EndDateParam);
                // Only a positive id adds a storeId filter; zero or a negative id leaves the
                // parameter out.
                int storeId = SelectedIdOf(_cmbStore);
                if (storeId > 0) qs.Add("storeId=" + storeId);

                // Parameters are joined with "&" behind one "?", so start date X and store 5 give
                // "?startDate=X&storeId=5", and with no filters the bare path is requested.
                string json = await ApiHelper.GetAsync("/api/reports/wholesale/store" + (qs.Count > 0 ? "?" + string.Join("&", qs) : ""));
                var list = new List<WholesaleStoreReportRow>();
                var obj = JObject.Parse(json);
                // When success is false or missing, the list stays empty, so the grid is cleared
                // and the summary shows zeros without any error dialog.
                if (obj.Value<bool>("success"))
                {
                    var arr = obj["data"] as JArray;
                    // Each element is cast to JObject, so a non-object entry throws and ends up in
                    // the catch; missing fields become "", 0 and 0.
                    if (arr != null)
                        foreach (JObject t in arr)
                            list.Add(new WholesaleStoreReportRow
                            {
                                StoreName = t.Value<string>("storeName") ?? "",
                                OrderCount = t.Value<int?>("orderCount") ?? 0,
                                TotalAmount = t.Value<double?>("totalAmount") ?? 0
                            });
                }
                // Rows are replaced only after the whole response has parsed, so a failure leaves
                // the previous rows on screen.
                SetRows(list);
                // Totals are summed from the mapped rows: stores with 3 and 4 orders worth 100.5
                // and 200 give 2 stores, 7 orders and ¥300.50.
                LblSummary.Text = string.Format("共 {0} 个门店　销售 {1} 单　金额 ¥{2:N2}",
                    list.Count, list.Sum(x => x.OrderCount), list.Sum(x => x.TotalAmount));
            }
            catch (Exception ex)
            {
                // Network, parse and cast errors all land here and are shown in the error report
                // dialog, leaving the previous rows and summary unchanged.
                ErrorReportDialog.ShowForError(System.Windows.Window.GetWindow(this), "加载失败：批发门店汇总", ex);
            }
        }
    }

    public class WholesaleStoreReportRow
    {
        public string StoreName { get; set; }
        public int OrderCount { get; set; }
        public double TotalAmount { get; set; }
        public string OrderCountText { get { return OrderCount.ToString(); } }
        /// <summary>
        /// "N2" adds group separators under the current culture, so 1234.5 becomes "1,234.50" in an
        /// en-US culture.
        /// </summary>
        public string TotalAmountText { get { return TotalAmount.ToString("N2"); } }
    }

    public class WholesaleProductSummaryRow
    {
        public string Key { get; set; } = "";
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Unit { get; set; } = "";
        public int Times { get; set; }
        public double TotalQuantity { get; set; }
        public double TotalAmount { get; set; }
        public string TimesText { get { return Times.ToString(); } }
        /// <summary>
        /// "0.##" drops trailing zeros: 2.50 shows as "2.5" and 3 as "3".
        /// </summary>
        public string TotalQuantityText { get { return TotalQuantity.ToString("0.##"); } }
        /// <summary>
        /// Fixed two decimals with no group separators, unlike the "N2" format of the store row.
        /// </summary>
        public string TotalAmountText { get { return TotalAmount.ToString("0.00"); } }
    }

    public class WholesalePurchaseDetailRow
    {
        public int OrderId { get; set; }
        public string DocumentNo { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Unit { get; set; } = "";
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double Amount { get; set; }
        public string Status { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string MatchKey { get; set; } = "";
        public string QuantityText { get { return Quantity.ToString("0.##"); } }
        public string PriceText { get { return Price.ToString("0.00"); } }
        public string AmountText { get { return Amount.ToString("0.00"); } }
    }
}
