/*
 * Shows wholesale order lines for a date range as a read-only grid, with a row count and totals.
 * The constructor adds store, customer and product-keyword filters to the base page's filter area.
 * It also defines grid columns bound to WholesaleDetailRow properties and starts loading the
 * customer list in the background. FetchAsync turns the current filters into a query string,
 * requests the report, maps each JSON item to a row, then calls SetRows and updates the summary
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 批发明细表。按时间范围过滤批发单，展开为明细行。
    /// 多行每行附单据时间/单号/客户/门店，便于追溯。
    /// 后端接口：/api/reports/wholesale/detail。
    /// </summary>
    public class WholesaleDetailControl : QueryPageControlBase
    {
        readonly ComboBox _cmbStore;
        readonly TextBox _txtKeyword;
        /// <summary>
        /// Created at field initialization, so it exists before the constructor wires its event.
        /// Its list stays empty until LoadCustomers completes.
        /// </summary>
        readonly WholesaleCustomerPickerBox _pickerCustomer = new WholesaleCustomerPickerBox
        {
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };

        public WholesaleDetailControl() : base("批发明细")
        {
            _cmbStore    = MakeStoreCombo(includeAll: true);
            _txtKeyword  = MakeKeywordBox("商品名称 / 条码 / 编码 / 助记码");

            FilterSlot.Children.Add(MakeLabel("门店:"));
            FilterSlot.Children.Add(_cmbStore);
            FilterSlot.Children.Add(MakeLabel("客户:"));
            FilterSlot.Children.Add(_pickerCustomer);
            FilterSlot.Children.Add(MakeLabel("商品:"));
            FilterSlot.Children.Add(_txtKeyword);
            // Picking a customer reruns the query at once. Store and keyword changes do not
            // trigger a query from this class.
            _pickerCustomer.SelectionChanged += (s, e) => Query();

            // 批发明细：单据时间、单号、客户、门店、商品名称、条码、单位、数量、单价、小计、备注
            GridData.Columns.Add(MakeColumn("单据时间", "CreatedAt",     140));
            GridData.Columns.Add(MakeColumn("单号",     "DocumentNo",    130));
            GridData.Columns.Add(MakeColumn("客户",     "CustomerName",  130));
            GridData.Columns.Add(MakeColumn("门店",     "StoreName",     100));
            GridData.Columns.Add(MakeColumn("商品名称", "ProductName",   180));
            GridData.Columns.Add(MakeColumn("条码",     "Barcode",       110));
            GridData.Columns.Add(MakeColumn("单位",     "Unit",           55));
            // Numeric columns bind to the formatted Text properties rather than the raw doubles,
            // so the grid shows two decimals.
            GridData.Columns.Add(MakeColumn("数量",     "QuantityText",   80, alignRight: true));
            GridData.Columns.Add(MakeColumn("单价",     "PriceText",      80, alignRight: true));
            GridData.Columns.Add(MakeColumn("小计",     "SubtotalText",   90, alignRight: true));
            GridData.Columns.Add(MakeColumn("备注",     "Remark",        120));

            LoadCustomers();
        }

        /// <summary>
        /// Declared async void so the constructor can start it without waiting. Any exception from
        /// the request or from reading names is swallowed, and the picker's list is left as it was.
        /// </summary>
        async void LoadCustomers()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/wholesale-customers", 10000);
                _pickerCustomer.ItemsSource = BuyOrderControl.ReadNames(json);
            }
            catch
            {
            }
        }

        protected override async Task FetchAsync()
        {
            try
            {
                // A filter becomes a parameter only when it is set, so empty dates, ids of zero or
                // less and blank keywords are left out. For example, store 3 and keyword "a b"
                // with no dates give "?storeId=3&keyword=a%20b", and no filters give the bare
                // path.
                var qs = new List<string>();
                if (!string.IsNullOrEmpty(StartDateParam)) qs.Add($"startDate={StartDateParam}");
                if (!string.IsNullOrEmpty(EndDateParam)) qs.Add($"endDate={EndDateParam}");
                int storeId = SelectedIdOf(_cmbStore);
                if (storeId > 0) qs.Add($"storeId={storeId}");
                int customerId = _pickerCustomer.SelectedId;
                if (customerId > 0) qs.Add($"customerId={customerId}");
                var kw = _txtKeyword.Text?.Trim() ?? "";
                // Only the keyword is escaped, because it is free user text; the date values are
                // inserted as they are.
                if (!string.IsNullOrEmpty(kw)) qs.Add($"keyword={Uri.EscapeDataString(kw)}");

                var result = await ApiHelper.GetAsync("/api/reports/wholesale/detail" + (qs.Count > 0 ? "?" + string.Join("&", qs) : ""), 10000);

                var rows = new List<WholesaleDetailRow>();
                var obj = JObject.Parse(result);
                // When success is false or data is not an array, rows stays empty, so the grid is
                // cleared and the summary shows zero rows.
                if (obj.Value<bool>("success")
                    && obj["data"] is JArray list)
                {
                    // Each element is cast to JObject. A non-object element throws into the catch
                    // below, so SetRows is skipped and the grid keeps its previous rows.
                    foreach (JObject it in list)
                    {
                        // Missing or null fields become an empty string or 0, so every row can be
                        // shown and summed.
                        rows.Add(new WholesaleDetailRow
                        {
                            CreatedAt   = it.Value<string>("createdAt")   ?? "",
                            DocumentNo  = it.Value<string>("documentNo")  ?? "",
                            CustomerName= it.Value<string>("customerName")?? "",
                            StoreName   = it.Value<string>("storeName")   ?? "",
                            ProductName = it.Value<string>("productName") ?? "",
                            Barcode     = it.Value<string>("barcode")     ?? "",
                            Unit        = it.Value<string>("unit")        ?? "",
                            Quantity    = it.Value<double?>("quantity")   ?? 0,
                            Price       = it.Value<double?>("price")      ?? 0,
                            Subtotal    = it.Value<double?>("subtotal")   ?? 0,
                            Remark      = it.Value<string>("remark")      ?? "",
                        });
                    }
                }

                SetRows(rows);
                LblSummary.Text = $"共 {rows.Count} 行　数量 {rows.Sum(x => x.Quantity):N2}　金额 ¥{rows.Sum(x => x.Subtotal):N2}";
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(
                    Window.GetWindow(this),
                    $"加载失败：批发明细", ex);
            }
        }
    }

    /// <summary>
    /// Holds one grid line. Its raw numbers feed the totals and its Text properties feed the grid.
    /// </summary>
    public class WholesaleDetailRow
    {
        public string CreatedAt    { get; set; }
        public string DocumentNo   { get; set; }
        public string CustomerName { get; set; }
        public string StoreName    { get; set; }
        public string ProductName  { get; set; }
        public string Barcode      { get; set; }
        public string Unit         { get; set; }
        public double Quantity     { get; set; }
        public double Price        { get; set; }
        public double Subtotal     { get; set; }
        public string Remark       { get; set; }

        /// <summary>
        /// "N2" follows the current culture; for example, 1234.5 shows as "1,234.50" under en-US.
        /// </summary>
        public string QuantityText { get => Quantity.ToString("N2"); }
        public string PriceText    { get => Price.ToString("N2"); }
        public string SubtotalText { get => Subtotal.ToString("N2"); }
    }
}
