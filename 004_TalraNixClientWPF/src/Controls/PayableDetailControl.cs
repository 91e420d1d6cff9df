using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>应付明细账：按供应商（可选门店、日期范围）列出应付发生额与余额。</summary>
    public class PayableDetailControl : QueryPageControlBase
    {
        /// <summary>
        /// _pickerSupplier is usable here because field initializers run before the base
        /// constructor. _cmbStore is only assigned in this body.
        /// </summary>
        public PayableDetailControl() : base("应付明细账")
        {
            _cmbStore = MakeStoreCombo(true);
            FilterSlot.Children.Add(MakeLabel("供应商:"));
            FilterSlot.Children.Add(_pickerSupplier);
            FilterSlot.Children.Add(MakeLabel("门店:"));
            FilterSlot.Children.Add(_cmbStore);
            _pickerSupplier.SelectionChanged += (s, e) => Query();
            GridData.Columns.Add(MakeColumn("日期", "Date", width: 140));
            GridData.Columns.Add(MakeColumn("类型", "TypeName", width: 110));
            GridData.Columns.Add(MakeColumn("单号", "DocNo", width: 150));
            GridData.Columns.Add(MakeColumn("金额", "AmountText", width: 110, alignRight: true));
            GridData.Columns.Add(MakeColumn("余额", "BalanceText", width: 110, alignRight: true));
            // Fire-and-forget. On failure the picker stays empty and no error is shown.
            LoadSuppliers();
        }

        private readonly ComboBox _cmbStore;
        private readonly SupplierPickerBox _pickerSupplier = new SupplierPickerBox
        {
            Width = 150, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
        };

        private async void LoadSuppliers()
        {
            try
            {
                _pickerSupplier.ItemsSource = BuyOrderControl.ReadNames(
                    await ApiHelper.GetAsync("/api/suppliers"));
            }
            catch { }
        }

        protected override async System.Threading.Tasks.Task FetchAsync()
        {
            try
            {
                int supplierId = _pickerSupplier.SelectedId;
                // With no supplier selected, no request is sent and the grid is cleared.
                if (supplierId <= 0) { SetRows(new List<PayableDetailRow>()); LblSummary.Text = "请先选择供应商，再点查询"; return; }
                var qs = new List<string> { "supplierId=" + supplierId };
                if (!string.IsNullOrEmpty(StartDateParam)) qs.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam)) qs.Add("endDate=" + EndDateParam);
                int sid = SelectedIdOf(_cmbStore);
                // The store filter is sent only for a positive id. Otherwise the server decides
                // the store range.
                if (sid > 0) qs.Add("storeId=" + sid);
                var body = await ApiHelper.GetAsync("/api/finance/payable-detail?" + string.Join("&", qs));
                var list = new List<PayableDetailRow>();
                double opening = 0;
                var jo = JObject.Parse(body);
                // If success is not true, the page shows an empty list with opening 0 and no
                // error.
                if (jo.Value<bool>("success"))
                {
                    opening = jo.Value<double?>("opening") ?? 0;
                    var arr = jo["rows"] as JArray;
                    if (arr != null) foreach (JObject r in arr)
                    {
                        list.Add(new PayableDetailRow
                        {
                            Date = r.Value<string>("date") ?? "", TypeName = r.Value<string>("typeName") ?? "",
                            DocNo = r.Value<string>("docNo") ?? "", Amount = r.Value<double?>("amount") ?? 0,
                            Balance = r.Value<double?>("balance") ?? 0,
                        });
                    }
                }
                SetRows(list);
                string name = _pickerSupplier.SelectedItem?.Name ?? "";
                // The closing balance is taken from the server's last row, not summed here.
                // Opening 100 with row balances 150 and 120 gives a closing balance of 120. With
                // no rows, closing equals opening.
                LblSummary.Text = $"{name}　期初 ¥{opening:N2}　共 {list.Count} 笔　期末 ¥{(list.Count > 0 ? list[list.Count - 1].Balance : opening):N2}";
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：应付明细账", ex); }
        }
    }

    public class PayableDetailRow
    {
        /// <summary>
        /// N2 uses the current culture. For example 1234.5 shows as "1,234.50".
        /// </summary>
        public string AmountText => Amount.ToString("N2");
        public string BalanceText => Balance.ToString("N2");
        public string Date { get; set; }
        public string TypeName { get; set; }
        public string DocNo { get; set; }
        public double Amount { get; set; }
        public double Balance { get; set; }
    }
}
