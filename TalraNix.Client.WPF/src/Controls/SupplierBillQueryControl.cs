/*
 * Queries supplier payable bills with view=query and shows all returned rows unpaged, with totals
 * summed on the client. The constructor clears the date pickers and binds the grid, then starts
 * the supplier picker load without awaiting it and loads data on Loaded. Each filter change calls
 * LoadData directly. LoadData rebuilds the query from the current control values, replaces the
 * rows and totals amount, paid and remaining over what the server returned.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>桌面"供应商账单查询"：应付查询
    /// （/api/supplier-bills，view=query）。</summary>
    public partial class SupplierBillQueryControl : UserControl
    {
        public void ApplyTheme(bool isDark) { }

        private readonly ObservableCollection<SupplierBillRow> _bills = new ObservableCollection<SupplierBillRow>();
        private bool _controlsReady;

        public SupplierBillQueryControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // Both dates start empty, so the first load sends no date range.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            GridBills.ItemsSource = _bills;
            // Not awaited: the first LoadData can run before the picker has items, in which case
            // no supplierId is sent.
            LoadSuppliers();
            Loaded += async (s, e) => await LoadData();
        }

        // ---------------- 加载 ----------------

        private async void LoadSuppliers()
        {
            try
            {
                PickerSupplier.ItemsSource = BuyOrderControl.ReadNames(
                    await ApiHelper.GetAsync("/api/suppliers", 10000));
            }
            catch { /* 供应商下拉失败不影响账单列表 */ }
        }

        private string BuildQuery()
        {
            // Starting with view=query means the string is never empty, so "?" is always prefixed;
            // e.g. supplier 7 with unpaid checked gives "?view=query&supplierId=7&open=1".
            var parts = new System.Collections.Generic.List<string> { "view=query" };
            var sid = PickerSupplier.SelectedId;
            // Only a positive id adds a supplier filter.
            if (sid > 0) parts.Add("supplierId=" + sid);
            var kw = TxtKeyword.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(kw)) parts.Add("keyword=" + Uri.EscapeDataString(kw));
            if (DpStart.SelectedDate.HasValue)
                parts.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue)
                parts.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            // IsChecked is nullable; only true adds the open filter.
            if (ChkUnpaid.IsChecked == true) parts.Add("open=1");
            return "?" + string.Join("&", parts);
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            if (!_controlsReady) return;
            try
            {
                var json = await ApiHelper.GetAsync("/api/supplier-bills" + BuildQuery(), 10000);
                // Rows are cleared before success is checked, so a failed response leaves an empty
                // grid with zero totals.
                _bills.Clear();
                // Totals restart at zero on every load.
                decimal amount = 0, paid = 0, remain = 0;
                var res = JObject.Parse(json);
                if (res.Value<bool>("success"))
                {
                    var data = res["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var t in data)
                        {
                            var b = new SupplierBillRow
                            {
                                Id = t.Value<int>("id"),
                                SourceType = t.Value<string>("sourceType") ?? "",
                                SourceNo = t.Value<string>("sourceNo") ?? "",
                                SupplierName = t.Value<string>("supplierName") ?? "",
                                StoreName = t.Value<string>("storeName") ?? "",
                                Amount = t.Value<decimal?>("amount") ?? 0,
                                PaidAmount = t.Value<decimal?>("paidAmount") ?? 0,
                                RemainAmount = t.Value<decimal?>("remainAmount") ?? 0,
                                Remark = t.Value<string>("remark") ?? "",
                                CreatedAt = t.Value<string>("createdAt") ?? ""
                            };
                            _bills.Add(b);
                            // Totals cover only the rows the server returned, e.g. amount 100 and
                            // paid 30 with remaining 70 add those three values.
                            amount += b.Amount;
                            paid += b.PaidAmount;
                            remain += b.RemainAmount;
                        }
                    }
                }
                // Written even when success is false, then showing zeros and 0 bills.
                LblSummary.Text = $"应付合计 ¥{amount:N2}　已付 ¥{paid:N2}　未付 ¥{remain:N2}　共 {_bills.Count} 笔";
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载供应商应付失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------------- 事件 ----------------

        private void BtnFilter_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void ChkUnpaid_Click(object sender, RoutedEventArgs e) { LoadData(); }
        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) LoadData();
        }

        private void PickerSupplier_SelectionChanged(object sender, EventArgs e) { LoadData(); }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is initializing; the IsLoaded check skips
            // that early call, so no load runs and the dates are not overwritten.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            // Sets the two date pickers from the chosen index before reloading with them.
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadData();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            // Column layout is keyed by the grid's key from TableExportService.
            ListColumnSettings.ShowDialog(GridBills, TableExportService.GridKey(GridBills), "供应商账单");
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try { TableExportService.ExportGrid(GridBills); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }

    /// <summary>供应商账单单行模型：封装来源类型/金额与已付余额，派生展示属性；源自采购入库或采购退货。</summary>
    public class SupplierBillRow
    {
        public int Id { get; set; }
        public string SourceType { get; set; }
        public string SourceNo { get; set; }
        public string SupplierName { get; set; }
        public string StoreName { get; set; }
        public decimal Amount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal RemainAmount { get; set; }
        public string Remark { get; set; }
        public string CreatedAt { get; set; }

        /// <summary>
        /// Any source type other than "purchase_return", including an empty one, is shown as a
        /// purchase receipt.
        /// </summary>
        public string TypeText => SourceType == "purchase_return" ? "采购退货" : "采购入库";
        public string AmountText => Amount.ToString("N2");
        public string PaidText => PaidAmount.ToString("N2");
        public string RemainText => RemainAmount.ToString("N2");
    }
}
