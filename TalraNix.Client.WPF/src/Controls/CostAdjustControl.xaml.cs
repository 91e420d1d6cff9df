/*
 * Lets a user pick a store and a product, shows that product's weighted average cost and its
 * closing quantity and amount, and posts a new cost price to the server. Stores load once on the
 * first Loaded event; after that, a change of either the product box or the store combo calls
 * LoadCurrent. LoadCurrent fills the summary, caches the closing quantity, average and name, then
 * loads the history grid. BtnSave_Click relies on those cached values and reloads afterwards so
 * the cache and grid match the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{

    /// <summary>
    /// Grid row for one cost-ledger entry in the history view: opening, incoming, outgoing and
    /// closing figures plus the running average cost.
    /// </summary>
    public class CostHistoryRow
    {
        public string DocumentType { get; set; } = "";
        public string DocumentNo { get; set; } = "";
        public double BeginQuantity { get; set; }
        public double BeginAmount { get; set; }
        public double IncomeQuantity { get; set; }
        public double IncomePrice { get; set; }
        public double IncomeAmount { get; set; }
        public double OutputQuantity { get; set; }
        public double OutputAmount { get; set; }
        public double EndQuantity { get; set; }
        public double EndAmount { get; set; }
        public double AvgCostPrice { get; set; }
        public string CreatedAt { get; set; } = "";

        /// <summary>
        /// Maps server document type codes to display labels, and an unknown code is shown as is.
        /// The same codes appear in CostDetailItem and in the label-to-code map in
        /// CostDetailControl.LoadData, so a new type has to be added in all three.
        /// </summary>
        public string DocumentTypeText => DocumentType switch
        {
            "purchase" => "采购入库",
            "purchase_return" => "采购退货",
            "transfer_in" => "调拨入库",
            "transfer_out" => "调拨出库",
            "delivery_in" => "配送入库",
            "delivery_out" => "配送出库",
            "retail" => "零售",
            "retail_return" => "零售退货",
            "stocktake_gain" => "盘盈",
            "stocktake_loss" => "盘亏",
            "adjustment" => "库存调整",
            "damage" => "报损",
            "day_clear" => "日清单",
            "cost_adjust" => "成本调价",
            _ => DocumentType
        };
    }

    public partial class CostAdjustControl : UserControl
    {
        /// <summary>
        /// Set on the first Loaded event because WPF raises Loaded again when the control re-enters
        /// the visual tree; without it stores would reload and handlers would be attached twice.
        /// </summary>
        private bool _initialized;
        private readonly ObservableCollection<CostHistoryRow> _rows = new();
        /// <summary>
        /// Cached by LoadCurrent and read by BtnSave_Click for its guard and confirmation text;
        /// reset to empty and zero at the start of every load.
        /// </summary>
        private string _curProductName = "";
        private double _curEndQty;
        private double _curAvg;

        public CostAdjustControl()
        {
            InitializeComponent();
            DgHistory.ItemsSource = _rows;
            Loaded += async (s, e) =>
            {
                if (_initialized) return;
                _initialized = true;
                await LoadStores();
                // Subscribed only after the stores have loaded, so a product choice finds a store
                // already selected; the load runs fire-and-forget and reports its own errors.
                PfbProduct.SelectionChanged += () => { _ = LoadCurrent(); };
            };
        }

        public void ApplyTheme(bool isDark)
        {
            // no-op
        }

        private async Task LoadStores()
        {
            try
            {
                // Parsing here makes malformed JSON throw into the catch; the combo entries
                // themselves come from StorePermissionHelper.ParseAndFilter.
                var resp = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var json = JObject.Parse(resp);
                var arr = json["data"] as JArray ?? new JArray();
                CmbStore.Items.Clear();
                foreach (var d in Services.StorePermissionHelper.ParseAndFilter(resp, "view"))
                {
                    CmbStore.Items.Add(new ComboBoxItem { Content = d.Value<string>("name") ?? "", Tag = (d.Value<int?>("id") ?? 0).ToString() });
                }
                // The handler is attached after SelectedIndex is set to 0, so selecting the first
                // store does not itself trigger a load.
                if (CmbStore.Items.Count > 0) { CmbStore.SelectedIndex = 0; /* 门店改变 → 自动重载当前商品的成本（关键体验：选商品后切门店必须立刻刷新期末/均价/明细） */ CmbStore.SelectionChanged += (s, e) => { if (_initialized && PfbProduct.SelectedProductId > 0) _ = LoadCurrent(); }; }
                CmbStore.IsEnabled = CmbStore.Items.Count > 1;
            }
            catch (Exception ex) { CmbStore.ToolTip = $"门店加载失败：{ex.Message}（重新打开页面可重试）"; }
        }

        private int GetSelectedStoreId()
        {
            // Returns 0 when nothing is selected or the Tag is not a number, and callers treat 0
            // as no store.
            if (CmbStore.SelectedItem is ComboBoxItem cbi && cbi.Tag != null && int.TryParse(cbi.Tag.ToString(), out var id)) return id;
            return 0;
        }

        private async void BtnLoad_Click(object sender, RoutedEventArgs e) => await LoadCurrent();

        /// <summary>
        /// The cache is cleared before any request, so if the request fails or finds no record,
        /// _curEndQty stays 0 and BtnSave_Click refuses to save.
        /// </summary>
        private async Task LoadCurrent()
        {
            var storeId = GetSelectedStoreId();
            var productId = PfbProduct.SelectedProductId;
            _curEndQty = 0; _curAvg = 0; _curProductName = "";
            if (storeId <= 0 || productId <= 0)
            {
                TxtProductName.Text = storeId <= 0 ? "请先选择门店" : "请先选择商品";
                TxtEndQty.Text = "-"; TxtEndAmt.Text = "-"; TxtAvgCost.Text = "-";
                _rows.Clear();
                return;
            }
            try
            {
                var resp = await ApiHelper.GetAsync($"/api/cost/weighted?storeId={storeId}&productId={productId}", 30000);
                var json = JObject.Parse(resp);
                var arr = json["data"] as JArray ?? new JArray();
                // Only the first element of data is used; an empty array means the store has no
                // cost record for this product.
                var o = arr.Count > 0 ? arr[0] as JObject : null;
                if (o == null)
                {
                    _curProductName = PfbProduct.SelectedProductName; TxtProductName.Text = $"{_curProductName}（该门店暂无成本记录）";
                    TxtEndQty.Text = "0"; TxtEndAmt.Text = "0.00"; TxtAvgCost.Text = "0.0000";
                }
                else
                {
                    _curProductName = o.Value<string>("productName") ?? PfbProduct.SelectedProductName;
                    _curEndQty = o.Value<double?>("endQuantity") ?? 0;
                    _curAvg = o.Value<double?>("avgCostPrice") ?? 0;
                    TxtProductName.Text = _curProductName;
                    var unit = o.Value<string>("unit") ?? "";
                    // Quantity gets two decimals plus the unit if one is given, so 12.5 with unit
                    // kg shows "12.50 kg"; average cost gets four decimals, so 3.14159 shows
                    // 3.1416.
                    TxtEndQty.Text = $"{_curEndQty:F2}" + (string.IsNullOrEmpty(unit) ? "" : $" {unit}");
                    TxtEndAmt.Text = $"{(o.Value<double?>("endAmount") ?? 0):F2}";
                    TxtAvgCost.Text = $"{_curAvg:F4}";
                }
                await LoadHistory(storeId, productId);
            }
            catch (Exception ex) { MessageBox.Show($"载入失败：{ex.Message}"); }
        }

        private async Task LoadHistory(int storeId, int productId)
        {
            // Any failure is swallowed, and because the grid is cleared only after the response
            // parses, a failed request leaves the previous rows and hint in place.
            try
            {
                var resp = await ApiHelper.GetAsync($"/api/cost/details?storeId={storeId}&productId={productId}", 60000);
                var json = JObject.Parse(resp);
                var arr = json["data"] as JArray ?? new JArray();
                _rows.Clear();
                // Takes the last 50 rows of the response in reverse order: with 120 rows this
                // shows rows 120 down to 71, newest first when the server lists oldest first. The
                // hint still reports the full count.
                foreach (var d in arr.Reverse().Take(50))
                    _rows.Add(new CostHistoryRow
                    {
                        DocumentType = d.Value<string>("documentType") ?? "",
                        DocumentNo = d.Value<string>("documentNo") ?? "",
                        BeginQuantity = d.Value<double?>("beginQuantity") ?? 0, BeginAmount = d.Value<double?>("beginAmount") ?? 0,
                        IncomeQuantity = d.Value<double?>("incomeQuantity") ?? 0, IncomePrice = d.Value<double?>("incomePrice") ?? 0, IncomeAmount = d.Value<double?>("incomeAmount") ?? 0,
                        OutputQuantity = d.Value<double?>("outputQuantity") ?? 0, OutputAmount = d.Value<double?>("outputAmount") ?? 0,
                        EndQuantity = d.Value<double?>("endQuantity") ?? 0, EndAmount = d.Value<double?>("endAmount") ?? 0, AvgCostPrice = d.Value<double?>("avgCostPrice") ?? 0,
                        CreatedAt = d.Value<string>("createdAt") ?? ""
                    });
                TxtHistoryHint.Text = $"成本明细最近记录（最新在上，最多 50 行，共 {arr.Count} 行）";
            }
            catch { }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var storeId = GetSelectedStoreId();
            if (storeId <= 0) { MessageBox.Show("请先选择门店", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var productId = PfbProduct.SelectedProductId;
            if (productId <= 0) { MessageBox.Show("请先选择商品（在商品框中选中下拉结果）", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Checks run in the order store, product, price; the price has to parse as a number in
            // the current culture and be zero or more.
            if (!double.TryParse(TxtNewPrice.Text.Trim(), out var newPrice) || newPrice < 0) { MessageBox.Show("请输入正确的新成本价（不小于 0）", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Refuses when the cached closing quantity is not positive or the name carries the
            // no-record marker; only a LoadCurrent that finds stock clears both.
            if (_curEndQty <= 0 || TxtProductName.Text.Contains("暂无成本记录"))
            {
                MessageBox.Show($"该商品在本门店当前没有库存（期末数量为 0），无法调整成本价。请先点击「载入当前成本」确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }

            var confirm = MessageBox.Show($"确定把「{_curProductName}」的加权平均成本从 {_curAvg:F4} 调整为 {newPrice:F4} 吗？\n\n期末数量不变（{_curEndQty:F2}），成本明细将新增一行调价记录，全程可追溯。", "确认调价", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            try
            {
                // Disabled while the request runs so a second click cannot post again; finally
                // re-enables it whatever the outcome.
                BtnSave.IsEnabled = false;
                var req = new Dictionary<string, object> { ["storeId"] = storeId, ["productId"] = productId, ["newPrice"] = newPrice, ["operatorId"] = CurrentSession.UserId, ["operatorName"] = CurrentSession.DisplayName ?? CurrentSession.Username ?? "" };
                var resp = await ApiHelper.PostAsync("/api/cost/adjust", req);
                var json = JObject.Parse(resp);
                if (json.Value<bool>("success"))
                {
                    MessageBox.Show($"调价成功！\n单据号：{json.Value<string>("documentNo")}\n加权平均成本已调整为：{json.Value<double?>("newPrice"):F4}\n期末数量：{json.Value<double?>("endQuantity"):F2}（不变）\n期末金额：{json.Value<double?>("endAmount"):F2}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    TxtNewPrice.Text = "";
                    // The reload refreshes the cached average and quantity and the history grid
                    // after the change.
                    await LoadCurrent();
                }
                else MessageBox.Show($"调价失败：{json.Value<string>("error") ?? "未知错误"}", "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { MessageBox.Show($"调价失败：{ex.Message}", "失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { BtnSave.IsEnabled = true; }
        }
    }
}
