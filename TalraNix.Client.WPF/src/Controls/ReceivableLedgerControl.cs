/*
 * Shows a ledger with one row per party: opening balance, increase, decrease and closing balance,
 * fetched from a server endpoint and shown in a grid with a totals line. The constructor stores
 * the paths and party label, puts a party picker and a keyword box in the filter area, adds the
 * amount columns and starts loading the picker's names. FetchAsync builds a query string from the
 * date range, the picked party and the keyword. It then parses the response into
 * ReceivableLedgerRow objects, hands them to SetRows and writes the summary. The protected
 * constructor lets a subclass reuse the page with another picker, other paths and another id
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 应收总账 — 每客户：期初 / 本期增加 / 本期减少 / 期末
    /// 数据来源 GET /api/finance/receivable-ledger；应付总账（PayableLedgerControl）按供应商用同一页面。
    /// </summary>
    public class ReceivableLedgerControl : QueryPageControlBase
    {
        private readonly TextBox _txtKeyword;
        private readonly SupplierPickerBox _pickerCustomer;
        /// <summary>
        /// _partiesPath feeds the picker's name list, _ledgerPath is the ledger request, and
        /// _idParam is the query-string key for the picked party's id.
        /// </summary>
        private readonly string _title, _party, _partiesPath, _idParam, _ledgerPath;

        /// <summary>
        /// Fixes the receivable variant: the wholesale-customer picker, its list path, the
        /// customerId parameter and the receivable-ledger path.
        /// </summary>
        public ReceivableLedgerControl()
            : this("应收总账", "客户", new WholesaleCustomerPickerBox(), "/api/wholesale-customers", "customerId", "/api/finance/receivable-ledger")
        {
        }

        /// <summary>party 是往来方的称呼（客户 / 供应商），idParam 是它在查询串里的参数名。</summary>
        protected ReceivableLedgerControl(string title, string party, SupplierPickerBox picker, string partiesPath, string idParam, string ledgerPath)
            : base(title)
        {
            _title = title; _party = party; _partiesPath = partiesPath; _idParam = idParam; _ledgerPath = ledgerPath;
            picker.Width = 150;
            picker.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            picker.Margin = new System.Windows.Thickness(6, 0, 6, 0);
            _pickerCustomer = picker;
            _txtKeyword = MakeKeywordBox(party + "名称 / 编码", 150);

            FilterSlot.Children.Add(MakeLabel(party + ":"));
            FilterSlot.Children.Add(_pickerCustomer);
            FilterSlot.Children.Add(MakeLabel("关键字:"));
            FilterSlot.Children.Add(_txtKeyword);

            // Picking a party re-runs the query at once; the keyword box has no handler here, so
            // its text is read only when a query runs.
            _pickerCustomer.SelectionChanged += (s, e) => Query();

            // Amount columns bind to the row's preformatted *Text properties rather than the raw
            // doubles, so the grid shows two-decimal figures.
            GridData.Columns.Add(MakeColumn(party, "PartyName", 200));
            GridData.Columns.Add(MakeColumn("期初", "OpeningText", 110, true));
            GridData.Columns.Add(MakeColumn("本期增加", "IncreaseText", 110, true));
            GridData.Columns.Add(MakeColumn("本期减少", "DecreaseText", 110, true));
            GridData.Columns.Add(MakeColumn("期末", "ClosingText", 110, true));

            // Not awaited, so the constructor returns before the names arrive.
            LoadCustomers();
        }

        private async void LoadCustomers()
        {
            // An exception from the request or from ReadNames is swallowed, and the picker's
            // ItemsSource is left as it was.
            try
            {
                var json = await ApiHelper.GetAsync(_partiesPath);
                _pickerCustomer.ItemsSource = BuyOrderControl.ReadNames(json);
            }
            catch { }
        }

        protected override async Task FetchAsync()
        {
            try
            {
                var qs = new List<string>();
                // Each date is added only when the base class supplies a non-empty value, and it
                // is appended without escaping.
                if (!string.IsNullOrEmpty(StartDateParam)) qs.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam))   qs.Add("endDate="   + EndDateParam);

                // An id of zero or below means no party is picked, so no id parameter is sent.
                int customerId = _pickerCustomer.SelectedId;
                if (customerId > 0) qs.Add(_idParam + "=" + customerId);

                // The keyword is trimmed and URL-escaped, and a blank or whitespace-only box adds
                // nothing.
                string kw = _txtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(kw)) qs.Add("keyword=" + Uri.EscapeDataString(kw));

                // For example, customer 12 with no dates or keyword gives
                // /api/finance/receivable-ledger?customerId=12, and with no filters at all there
                // is no '?'.
                string url = _ledgerPath + (qs.Count > 0 ? "?" + string.Join("&", qs) : "");
                var json = await ApiHelper.GetAsync(url);

                var rows = new List<ReceivableLedgerRow>();
                var obj = JObject.Parse(json);
                // If success is false or data is not an array, rows stays empty and the grid and
                // summary are still refreshed with zeros; a missing amount counts as 0 and a
                // missing name as "".
                if (obj.Value<bool>("success"))
                {
                    var arr = obj["data"] as JArray;
                    if (arr != null)
                        foreach (JObject o in arr)
                        {
                            rows.Add(new ReceivableLedgerRow
                            {
                                PartyName = o.Value<string>("partyName") ?? "",
                                Opening   = o.Value<double?>("opening")   ?? 0,
                                Increase  = o.Value<double?>("increase")  ?? 0,
                                Decrease  = o.Value<double?>("decrease")  ?? 0,
                                Closing   = o.Value<double?>("closing")   ?? 0
                            });
                        }
                }
                SetRows(rows);

                // Totals are sums of the parsed doubles over all rows; for example, closings of
                // 100 and 50.5 show 期末 ¥150.50.
                LblSummary.Text = string.Format("共 {0} 个" + _party + "　期初 ¥{1:N2}　本期增加 ¥{2:N2}　本期减少 ¥{3:N2}　期末 ¥{4:N2}",
                    rows.Count,
                    rows.Sum(x => x.Opening),
                    rows.Sum(x => x.Increase),
                    rows.Sum(x => x.Decrease),
                    rows.Sum(x => x.Closing));
            }
            catch (Exception ex)
            {
                // Network, parse and cast errors all end here and are reported under the page
                // title.
                ErrorReportDialog.ShowForError(System.Windows.Window.GetWindow(this), "加载失败：" + _title, ex);
            }
        }
    }

    /// <summary>
    /// Grid row; each *Text property formats its amount with N2, so 1234.5 shows as 1,234.50 under
    /// a culture that groups with commas.
    /// </summary>
    public class ReceivableLedgerRow
    {
        public string PartyName { get; set; }
        public double Opening   { get; set; }
        public double Increase  { get; set; }
        public double Decrease  { get; set; }
        public double Closing   { get; set; }
        public string OpeningText  { get { return Opening.ToString("N2"); } }
        public string IncreaseText { get { return Increase.ToString("N2"); } }
        public string DecreaseText { get { return Decrease.ToString("N2"); } }
        public string ClosingText  { get { return Closing.ToString("N2"); } }
    }
}
