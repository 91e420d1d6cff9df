/*
 * Shows a running ledger for one trading party, listing dated documents with their amount and the
 * running balance. The public constructor wires it for customers; the protected one takes the
 * title, party wording, picker, party-list endpoint, id parameter and detail endpoint, so the same
 * page can serve another kind of party. Construction fills the filter bar, adds five grid columns
 * and starts loading party names. Picking a party calls `Query`, after which `FetchAsync` builds
 * the query string from the party id, optional dates and store, reads an opening balance and the
 * rows, and writes a summary line.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>应收明细账：按客户（可选门店、日期范围）列出应收发生额与余额；应付明细账（PayableDetailControl）按供应商用同一页面。</summary>
    public class ReceivableDetailControl : QueryPageControlBase
    {
        public ReceivableDetailControl()
            : this("应收明细账", "客户", new WholesaleCustomerPickerBox(), "/api/wholesale-customers", "customerId", "/api/finance/receivable-detail")
        {
        }

        /// <summary>party 是往来方的称呼（客户 / 供应商），idParam 是它在查询串里的参数名。</summary>
        protected ReceivableDetailControl(string title, string party, SupplierPickerBox picker, string partiesPath, string idParam, string detailPath)
            : base(title)
        {
            _title = title; _party = party; _partiesPath = partiesPath; _idParam = idParam; _detailPath = detailPath;
            picker.Width = 150; picker.VerticalAlignment = VerticalAlignment.Center; picker.Margin = new Thickness(6, 0, 6, 0);
            _pickerCustomer = picker;
            _cmbStore = MakeStoreCombo(true);
            FilterSlot.Children.Add(MakeLabel(party + ":"));
            FilterSlot.Children.Add(_pickerCustomer);
            FilterSlot.Children.Add(MakeLabel("门店:"));
            FilterSlot.Children.Add(_cmbStore);
            // A query starts as soon as a party is picked, without pressing the query button.
            _pickerCustomer.SelectionChanged += (s, e) => Query();
            GridData.Columns.Add(MakeColumn("日期", "Date", width: 140));
            GridData.Columns.Add(MakeColumn("类型", "TypeName", width: 110));
            GridData.Columns.Add(MakeColumn("单号", "DocNo", width: 150));
            GridData.Columns.Add(MakeColumn("金额", "AmountText", width: 110, alignRight: true));
            GridData.Columns.Add(MakeColumn("余额", "BalanceText", width: 110, alignRight: true));
            // Fire-and-forget: a failure is swallowed and leaves the picker without names.
            LoadCustomers();
        }

        private readonly ComboBox _cmbStore;
        private readonly SupplierPickerBox _pickerCustomer;
        private readonly string _title, _party, _partiesPath, _idParam, _detailPath;

        private async void LoadCustomers()
        {
            try
            {
                _pickerCustomer.ItemsSource = BuyOrderControl.ReadNames(
                    await ApiHelper.GetAsync(_partiesPath));
            }
            catch { }
        }

        protected override async System.Threading.Tasks.Task FetchAsync()
        {
            try
            {
                int cid = _pickerCustomer.SelectedId;
                // With no party chosen (id 0 or less) the grid is cleared and a prompt is shown;
                // no request is sent.
                if (cid <= 0) { SetRows(new List<ReceivableDetailRow>()); LblSummary.Text = "请先选择" + _party + "，再点查询"; return; }
                var qs = new List<string> { _idParam + "=" + cid };
                if (!string.IsNullOrEmpty(StartDateParam)) qs.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam)) qs.Add("endDate=" + EndDateParam);
                // The store filter is added only for an id above zero; example query:
                // `customerId=12&startDate=…&storeId=3`.
                int sid = SelectedIdOf(_cmbStore);
                if (sid > 0) qs.Add("storeId=" + sid);
                var body = await ApiHelper.GetAsync(_detailPath + "?" + string.Join("&", qs));
                var list = new List<ReceivableDetailRow>();
                double opening = 0;
                var jo = JObject.Parse(body);
                // When `success` is not true the page shows no rows and an opening balance of 0.
                if (jo.Value<bool>("success"))
                {
                    opening = jo.Value<double?>("opening") ?? 0;
                    var arr = jo["rows"] as JArray;
                    if (arr != null) foreach (JObject r in arr)
                    {
                        list.Add(new ReceivableDetailRow
                        {
                            Date = r.Value<string>("date") ?? "", TypeName = r.Value<string>("typeName") ?? "",
                            DocNo = r.Value<string>("docNo") ?? "", Amount = r.Value<double?>("amount") ?? 0,
                            Balance = r.Value<double?>("balance") ?? 0,
                        });
                    }
                }
                SetRows(list);
                string name = _pickerCustomer.SelectedItem?.Name ?? "";
                // The closing balance is the last row's server-supplied `Balance`, or the opening
                // balance when there are no rows; example: opening 100 with rows ending at 120
                // shows 期末 ¥120.00. It relies on the server returning rows in date order.
                LblSummary.Text = $"{name}　期初 ¥{opening:N2}　共 {list.Count} 笔　期末 ¥{(list.Count > 0 ? list[list.Count - 1].Balance : opening):N2}";
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：" + _title, ex); }
        }
    }

    /// <summary>
    /// Grid row; the columns bind by property name, and `AmountText`/`BalanceText` format with N2
    /// (grouping separators, two decimals) in the current culture.
    /// </summary>
    public class ReceivableDetailRow
    {
        public string AmountText => Amount.ToString("N2");
        public string BalanceText => Balance.ToString("N2");
        public string Date { get; set; }
        public string TypeName { get; set; }
        public string DocNo { get; set; }
        public double Amount { get; set; }
        public double Balance { get; set; }
    }
}
