/*
 * Shows receivables from deliveries between stores. One grid lists bills with their settled and
 * unsettled amounts, and a second grid lists flow records; both use the same store, keyword and
 * date filters. The constructor clears both date pickers, binds each grid to its own observable
 * collection, starts loading stores, and runs the first load on Loaded. LoadData sends two
 * requests in turn with the same query string, and only the bill request gets the unsettled-only
 * flag. It then rebuilds both collections and a totals line computed from the bills. Settling a
 * bill opens a modal dialog and reloads when it returns true; the filters, refresh and quick-date
 * picker also reload.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    public partial class StoreDeliveryBillControl : UserControl
    {
        private readonly ObservableCollection<StoreDeliveryBillRow> _bills
            = new ObservableCollection<StoreDeliveryBillRow>();
        private readonly ObservableCollection<StoreDeliveryBillFlowRow> _flows
            = new ObservableCollection<StoreDeliveryBillFlowRow>();
        /// <summary>
        /// Set only after InitializeComponent, so LoadData does nothing before the named controls
        /// exist.
        /// </summary>
        private bool _controlsReady;

        public StoreDeliveryBillControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // The pickers start empty, so the first load sends no date bounds.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            GridBills.ItemsSource = _bills;
            GridFlows.ItemsSource = _flows;
            LoadStores();
            Loaded += async (s, e) => await LoadData();
        }

        private async void LoadStores()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=view");
                var jo = JObject.Parse(json);
                // Fills the combo only when success is true and data is an array; otherwise the
                // combo is left as it was, with no message.
                if (jo["success"]?.Value<bool>() == true && jo["data"] is JArray)
                {
                    var list = new ObservableCollection<StoreItem>();
                    list.Add(new StoreItem { Id = 0, Name = "全部" });
                    // The helper parses the response and filters it for "view"; entries whose id
                    // is not positive are skipped below.
                    var arr = TalraNix.Client.WPF.Services.StorePermissionHelper.ParseAndFilter(json, "view");
                    foreach (JToken item in arr)
                    {
                        int sid = ApiHelper.SafeGetInt(item["id"], 0);
                        if (sid > 0)
                            list.Add(new StoreItem { Id = sid, Name = item["name"]?.ToString() ?? "" });
                    }
                    CmbStore.ItemsSource = list;
                    CmbStore.SelectedIndex = 0;
                    // The combo stays enabled only with more than one real store. Example: "全部"
                    // plus one store gives a count of 2, so it is disabled, and with "全部" selected
                    // no storeId is sent.
                    CmbStore.IsEnabled = list.Count > 2;
                }
            }
            catch (System.Exception ex)
            {
                // 否则“门店下拉框没门店”时用户无法分辨是网络问题还是无权限
                CmbStore.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
            }
        }

        /// <summary>
        /// Returns "?" plus "&amp;"-joined parameters, or "" when nothing is set; there is no
        /// paging here. Example: store 5 and keyword "abc" give "?storeId=5&amp;keyword=abc".
        /// </summary>
        private string BuildQuery()
        {
            var parts = new List<string>();
            var selectedStore = CmbStore.SelectedItem as StoreItem;
            int storeId = selectedStore != null ? selectedStore.Id : 0;
            if (storeId > 0) parts.Add("storeId=" + storeId);
            var keyword = TxtKeyword.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(keyword))
                parts.Add("keyword=" + System.Uri.EscapeDataString(keyword));
            if (DpStart.SelectedDate.HasValue)
                parts.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue)
                parts.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            return parts.Count > 0 ? "?" + string.Join("&", parts) : "";
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            if (!_controlsReady) return;
            try
            {
                var q = BuildQuery();
                bool unsettledOnly = ChkUnsettled.IsChecked == true;
                // The flag joins with "&" when q already has parameters and with "?" otherwise.
                // Example: "" becomes "?unsettledOnly=1", and "?storeId=5" becomes
                // "?storeId=5&unsettledOnly=1". The flow request below ignores the checkbox.
                var billJson = await ApiHelper.GetAsync("/api/store-delivery-bills" + q + (unsettledOnly ? (q.Length > 0 ? "&" : "?") + "unsettledOnly=1" : ""));
                var flowJson = await ApiHelper.GetAsync("/api/store-delivery-bills/flows" + q);

                // Both responses are fetched before anything is cleared, so a failed request
                // leaves both grids as they were.
                _bills.Clear();
                // Totals are summed over the received bills only, so with unsettled-only checked
                // they cover just those bills.
                decimal totalAmount = 0, totalSettled = 0, totalUnsettled = 0;
                var billObj = JObject.Parse(billJson);
                // If success is false or data is not an array, the bill grid stays empty and the
                // summary shows zeros and 0 bills.
                if (billObj.Value<bool>("success") && billObj["data"] is JArray billArr)
                {
                    foreach (JToken item in billArr)
                    {
                        var row = new StoreDeliveryBillRow
                        {
                            Id = item.Value<int>("id"),
                            SourceNo = item.Value<string>("sourceNo") ?? "",
                            OutStoreName = item.Value<string>("outStoreName") ?? "",
                            InStoreName = item.Value<string>("inStoreName") ?? "",
                            Amount = item.Value<decimal?>("amount") ?? 0,
                            SettledAmount = item.Value<decimal?>("settledAmount") ?? 0,
                            UnsettledAmount = item.Value<decimal?>("unsettledAmount") ?? 0,
                            Remark = item.Value<string>("remark") ?? "",
                            CreatedAt = item.Value<string>("createdAt") ?? "",
                            CreatedBy = item.Value<string>("createdBy") ?? ""
                        };
                        _bills.Add(row);
                        totalAmount += row.Amount;
                        totalSettled += row.SettledAmount;
                        totalUnsettled += row.UnsettledAmount;
                    }
                }
                LblSummary.Text = $"应收合计 ¥{totalAmount:N2}　已结算 ¥{totalSettled:N2}　未结算 ¥{totalUnsettled:N2}　共 {_bills.Count} 笔";

                // Flows are cleared before their JSON is parsed, so a parse error leaves this grid
                // empty while the bills are already updated.
                _flows.Clear();
                var flowObj = JObject.Parse(flowJson);
                if (flowObj.Value<bool>("success") && flowObj["data"] is JArray flowArr)
                {
                    foreach (JToken item in flowArr)
                    {
                        _flows.Add(new StoreDeliveryBillFlowRow
                        {
                            Id = item.Value<int>("id"),
                            SourceNo = item.Value<string>("sourceNo") ?? "",
                            OutStoreName = item.Value<string>("outStoreName") ?? "",
                            InStoreName = item.Value<string>("inStoreName") ?? "",
                            Amount = item.Value<decimal?>("amount") ?? 0,
                            Remark = item.Value<string>("remark") ?? "",
                            CreatedAt = item.Value<string>("createdAt") ?? "",
                            CreatedBy = item.Value<string>("createdBy") ?? ""
                        });
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("加载门店间配送应收失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e) => LoadData();
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadData();

        private void BtnSettle_Click(object sender, RoutedEventArgs e)
        {
            // Expects the clicked button's Tag to hold its bill row; if it does not, nothing
            // happens.
            var row = (sender as Button)?.Tag as StoreDeliveryBillRow;
            if (row == null) return;
            var dlg = new StoreDeliveryBillSettleDialog(
                row.Id, row.SourceNo, row.OutStoreName, row.InStoreName,
                row.Amount, row.SettledAmount, row.UnsettledAmount)
            {
                Owner = Window.GetWindow(this)
            };
            // Reloads only when the dialog returns true, so both grids and totals then show the
            // new settled amounts.
            if (dlg.ShowDialog() == true) LoadData();
        }

        private void ChkUnsettled_Click(object sender, RoutedEventArgs e) => LoadData();

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) LoadData();
        }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the combo is loaded, so setting up the
            // control neither applies dates nor starts a load.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadData();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            // Column settings are stored under the grid's key from TableExportService.
            ListColumnSettings.ShowDialog(GridBills, TableExportService.GridKey(GridBills), "门店配送账单");
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TableExportService.ExportGrid(GridBills);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Theme interface - injected by MainWindow</summary>
        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// Bill row bound to the bill grid; the amount texts use two decimals.
    /// </summary>
    public class StoreDeliveryBillRow
    {
        public int Id { get; set; }
        public string SourceNo { get; set; }
        public string OutStoreName { get; set; }
        public string InStoreName { get; set; }
        public decimal Amount { get; set; }
        public decimal SettledAmount { get; set; }
        public decimal UnsettledAmount { get; set; }
        public string Remark { get; set; }
        public string CreatedAt { get; set; }
        public string CreatedBy { get; set; }

        public string AmountText => Amount.ToString("N2");
        public string SettledText => SettledAmount.ToString("N2");
        public string UnsettledText => UnsettledAmount.ToString("N2");
        /// <summary>
        /// The settle button shows only when more than 0.0049 is unsettled. Example: 0.004 hides it
        /// and 0.01 shows it.
        /// </summary>
        public Visibility SettleVisibility => UnsettledAmount > 0.0049m ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Flow row with a single amount and no settlement data.
    /// </summary>
    public class StoreDeliveryBillFlowRow
    {
        public int Id { get; set; }
        public string SourceNo { get; set; }
        public string OutStoreName { get; set; }
        public string InStoreName { get; set; }
        public decimal Amount { get; set; }
        public string Remark { get; set; }
        public string CreatedAt { get; set; }
        public string CreatedBy { get; set; }

        public string AmountText => Amount.ToString("N2");
    }

    /// <summary>
    /// Combo item for stores. ToString returns Name, so the combo shows the name without a
    /// template.
    /// </summary>
    public class StoreItem
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Status { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string DeliveryPriceMode { get; set; } = "delivery";
        public string Latitude { get; set; } = "";
        public string Longitude { get; set; } = "";
        public string Region { get; set; } = "";

        /// <summary>
        /// "cost" maps to the cost-price label; any other value, including the default "delivery",
        /// maps to the delivery-price label.
        /// </summary>
        public string DeliveryPriceModeText => DeliveryPriceMode == "cost" ? "成本价" : "配送价";
        public string LocationText
        {
            get
            {
                // Both coordinates must be non-empty; if either is missing, the label "未设置" is
                // shown.
                if (!string.IsNullOrEmpty(Latitude) && !string.IsNullOrEmpty(Longitude))
                    return Latitude + ", " + Longitude;
                return "未设置";
            }
        }

        /// <summary>
        /// Only "disabled" shows the stopped label; any other value, including null, shows enabled.
        /// </summary>
        public string StatusText => Status == "disabled" ? "停用" : "启用";

        public override string ToString() => Name;
    }
}
