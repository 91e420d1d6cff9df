/*
 * Shows a filterable list of customer bills fetched from a web API, with signed totals for the
 * current results. The constructor loads the customer picker once and defers the first bill load
 * to the Loaded event. Each filter control's handler calls LoadData. LoadData turns the current
 * filter values into a query string with BuildQuery, parses the JSON reply into CustomerBillRow
 * objects and refills the observable collection bound to the grid. Returns (BillType 1) count
 * negatively in the summary totals.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CustomerBillControl : UserControl
    {
        /// <summary>
        /// The grid is bound to this one instance, so LoadData clears and refills it rather than
        /// replacing it.
        /// </summary>
        private readonly ObservableCollection<CustomerBillRow> _bills = new ObservableCollection<CustomerBillRow>();
        /// <summary>
        /// LoadData returns early until this is true, so events raised by controls during
        /// InitializeComponent cannot start a request.
        /// </summary>
        private bool _controlsReady = false;

        public CustomerBillControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // Clearing both dates means the first query carries no date range.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            GridBills.ItemsSource = _bills;
            LoadCustomers();
            // The first load waits until the control is loaded, so the named controls exist and
            // the date reset above has already run.
            this.Loaded += async (s, e) => await LoadData();
        }

        /// <summary>
        /// Failures are swallowed here, so if the request fails the picker is simply left without
        /// customers.
        /// </summary>
        private async void LoadCustomers()
        {
            try
            {
                var html = await Services.ApiHelper.GetAsync("/api/wholesale-customers", 10000);
                PickerCustomer.ItemsSource = BuyOrderControl.ReadNames(html);
            }
            catch { }
        }

        /// <summary>
        /// Adds only the filters that are set, e.g. customer 5, keyword "a b" and the unsettled box
        /// checked give "?customerId=5&amp;keyword=a%20b&amp;open=1". With no filters it returns an
        /// empty string, so the bare path is requested.
        /// </summary>
        private string BuildQuery()
        {
            var p = new System.Collections.Generic.List<string>();
            // An id of 0 or less adds no customer filter.
            int cid = PickerCustomer.SelectedId;
            if (cid > 0) p.Add("customerId=" + cid);
            var kw = TxtKeyword.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(kw)) p.Add("keyword=" + Uri.EscapeDataString(kw));
            if (DpStart.SelectedDate.HasValue) p.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) p.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (ChkUnsettled.IsChecked == true) p.Add("open=1");
            return p.Count > 0 ? "?" + string.Join("&", p) : "";
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            if (!_controlsReady) return;
            try
            {
                var html = await Services.ApiHelper.GetAsync("/api/customer-bills" + BuildQuery(), 10000);
                // The rows are cleared only after the response arrives, so a failed request leaves
                // the previous rows in place. A parse error, though, leaves the list empty.
                _bills.Clear();
                decimal totalNet = 0, totalUnsettled = 0;
                int cnt = 0, retCount = 0;
                var jo = Newtonsoft.Json.Linq.JObject.Parse(html);
                // If success is false or data is not an array, no rows are added and the summary
                // shows zeros.
                if (jo.Value<bool>("success") && jo["data"] is Newtonsoft.Json.Linq.JArray ja)
                {
                    foreach (var jt in ja)
                    {
                        var r = new CustomerBillRow
                        {
                            Id = jt.Value<int>("id"),
                            BillNo = jt.Value<string>("billNo") ?? "",
                            BillType = jt.Value<int?>("billType") ?? 0,
                            SourceNo = jt.Value<string>("sourceNo") ?? "",
                            CustomerCode = jt.Value<string>("customerCode") ?? "",
                            CustomerName = jt.Value<string>("customerName") ?? "",
                            StoreName = jt.Value<string>("storeName") ?? "",
                            Amount = jt.Value<decimal?>("amount") ?? 0,
                            SettledAmount = jt.Value<decimal?>("settledAmount") ?? 0,
                            UnsettledAmount = jt.Value<decimal?>("unsettledAmount") ?? 0,
                            Remark = jt.Value<string>("remark") ?? "",
                            CreatedAt = jt.Value<string>("createdAt") ?? "",
                            CreatedBy = jt.Value<string>("createdBy") ?? ""
                        };
                        _bills.Add(r);
                        // Example: a sale of 100 with 40 unsettled plus a return of 30 with 30
                        // unsettled gives a net of 70 and 10 unsettled.
                        int sign = (r.BillType == 1) ? -1 : 1;
                        totalNet += r.Amount * sign;
                        totalUnsettled += r.UnsettledAmount * sign;
                        if (r.BillType == 1) retCount++; else cnt++;
                    }
                }
                // The total count is _bills.Count, which equals cnt plus retCount because every
                // row increments exactly one of them.
                LblSummary.Text = string.Format("净应收 ¥{0:N2}　未收 ¥{1:N2}　共 {2} 笔（销售 {3} / 退货 {4}）",
                    totalNet, totalUnsettled, _bills.Count, cnt, retCount);
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载客户往来账失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void ChkUnsettled_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        { if (e.Key == System.Windows.Input.Key.Return) LoadData(); }
        private void PickerCustomer_SelectionChanged(object sender, EventArgs e) { LoadData(); }
        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadData(); }
        private void BtnColSettings_Click(object s, RoutedEventArgs e)
        { Services.ListColumnSettings.ShowDialog(GridBills, Services.TableExportService.GridKey(GridBills), "客户账单"); }

        private void BtnExportCsv_Click(object s, RoutedEventArgs e)
        { try { Services.TableExportService.ExportGrid(GridBills); }
          catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error); } }

        public void ApplyTheme(bool isDark)
        {
        }
    }

    /// <summary>
    /// Row model for one bill. The *Text properties give two-decimal, thousands-grouped strings for
    /// display.
    /// </summary>
    public class CustomerBillRow
    {
        public int Id { get; set; }
        public string BillNo { get; set; }
        /// <summary>
        /// A value of 1 marks a return, and every other value is treated as a sale, both here and
        /// in LoadData's counts.
        /// </summary>
        public int BillType { get; set; }
        public string SourceNo { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public string StoreName { get; set; }
        public decimal Amount { get; set; }
        public decimal SettledAmount { get; set; }
        public decimal UnsettledAmount { get; set; }
        public string Remark { get; set; }
        public string CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public string BillTypeText
        {
            get { return BillType == 1 ? "退货" : "销售"; }
        }
        public string AmountText { get { return Amount.ToString("N2"); } }
        public string SettledText { get { return SettledAmount.ToString("N2"); } }
        public string UnsettledText { get { return UnsettledAmount.ToString("N2"); } }
    }
}
