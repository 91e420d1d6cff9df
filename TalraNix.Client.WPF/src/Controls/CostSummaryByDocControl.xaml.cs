/*
 * Shows a product cost summary grid with begin and end balances and per-document inbound and
 * outbound quantities and amounts, filtered by store, category, brand, date range and product, and
 * can export it to CSV. On load the control fills the three filter combo boxes from the API and
 * then runs the first query. LoadData rebuilds the shared _items collection from the server
 * response. The pager hands the grid one page of _items at a time. The export button writes every
 * row in _items, not only the visible page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 成本管理控件
    /// </summary>
    public partial class CostSummaryByDocControl : UserControl
    {
        /// <summary>
        /// Holds every row of the last query. The grid gets page slices built from it, and export
        /// reads it directly.
        /// </summary>
        private ObservableCollection<CostSummaryByDocItem> _items = new ObservableCollection<CostSummaryByDocItem>();

        public CostSummaryByDocControl()
        {
            InitializeComponent();
            // This binding is temporary: once the pager calls its page callback, ItemsSource
            // becomes a plain List slice.
            DgData.ItemsSource = _items;
            // The pager reads the total from _items.Count and asks for 1-based pages. For example,
            // page 3 with size 20 skips 40 rows and shows rows 41 to 60.
            Pager.Attach(() => _items.Count, (page, size) =>
            {
                DgData.ItemsSource = _items.Skip((page - 1) * size).Take(size).ToList();
            });

            var today = DateTime.Today;
            // The default range runs from the first day of the current month to today, the same as
            // the month button.
            DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1);
            DpEnd.SelectedDate = today;

            // Filters are awaited before data because LoadData reads the combo selections. Until
            // the combos are filled, GetSelectedId returns 0 for each.
            Loaded += async (s, e) =>
            {
                await LoadFilters();
                await LoadData();
            };
        }

        /// <summary>
        /// Fills the store, category and brand combos, each with a leading "全部" entry tagged "0"
        /// and selected. Requests run one after another. If any call or parse throws, the catch
        /// stops the rest silently, so later combos stay empty.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFilters()
        {
            try
            {
                var storeResp = JObject.Parse(await ApiHelper.GetAsync("/api/stores?scope=view", 10000));
                var storeItems = storeResp["data"] as JArray ?? new JArray();
                CmbStore.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var s in storeItems)
                    CmbStore.Items.Add(new ComboBoxItem { Content = s.Value<string>("name"), Tag = s.Value<int?>("id")?.ToString() ?? "0" });

                var catResp = JObject.Parse(await ApiHelper.GetAsync("/api/categories", 10000));
                var catItems = catResp["data"] as JArray ?? new JArray();
                CmbCategory.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var c in catItems)
                    CmbCategory.Items.Add(new ComboBoxItem { Content = c.Value<string>("name"), Tag = c.Value<int?>("id")?.ToString() ?? "0" });

                var brandResp = JObject.Parse(await ApiHelper.GetAsync("/api/brands", 10000));
                var brandItems = brandResp["data"] as JArray ?? new JArray();
                CmbBrand.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var b in brandItems)
                    CmbBrand.Items.Add(new ComboBoxItem { Content = b.Value<string>("name"), Tag = b.Value<int?>("id")?.ToString() ?? "0" });
            }
            catch { }
        }

        /// <summary>
        /// Turns the selected item's Tag into an id. It returns 0 when nothing is selected, the tag
        /// is missing, or the tag does not parse, because TryParse leaves id at 0.
        /// </summary>
        private int GetSelectedId(ComboBox cmb)
        {
            var item = cmb.SelectedItem as ComboBoxItem;
            if (item != null && item.Tag != null)
            {
                int.TryParse(item.Tag.ToString(), out var id);
                return id;
            }
            return 0;
        }

        /// <summary>
        /// Builds the query string from the current filters, fetches rows, and replaces the
        /// contents of _items. Store, category and brand ids are always sent, with 0 when no
        /// specific entry is chosen. Dates are added only when set.
        /// </summary>
        private async System.Threading.Tasks.Task LoadData()
        {
            try
            {
                string url = "/api/cost/summary-by-doc?storeId=" + GetSelectedId(CmbStore) +
                             "&categoryId=" + GetSelectedId(CmbCategory) +
                             "&brandId=" + GetSelectedId(CmbBrand);

                if (DpStart.SelectedDate != null)
                    url += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
                if (DpEnd.SelectedDate != null)
                    url += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");

                // A picked product id takes precedence, and the typed keyword is sent only when no
                // product is selected.
                if (PfbProduct.SelectedProductId > 0)
                    url += "&productId=" + PfbProduct.SelectedProductId;
                else
                {
                    var kw = PfbProduct.KeywordText;
                    if (!string.IsNullOrEmpty(kw))
                        url += "&keyword=" + Uri.EscapeDataString(kw);
                }

                var resp = JObject.Parse(await ApiHelper.GetAsync(url, 30000));
                // A missing or non-array "data" field gives an empty grid instead of an error.
                var items = resp["data"] as JArray ?? new JArray();

                _items.Clear();
                foreach (var d in items)
                {
                    // Any missing numeric field becomes 0 and any missing text becomes "", so the
                    // grid and the export never see nulls.
                    _items.Add(new CostSummaryByDocItem
                    {
                        ProductName = d.Value<string>("productName") ?? "",
                        Barcode = d.Value<string>("barcode") ?? "",
                        BeginQuantity = d.Value<double?>("beginQuantity") ?? 0,
                        BeginAmount = d.Value<double?>("beginAmount") ?? 0,
                        PurchaseQty = d.Value<double?>("purchaseQty") ?? 0,
                        PurchaseAmt = d.Value<double?>("purchaseAmt") ?? 0,
                        TransferInQty = d.Value<double?>("transferInQty") ?? 0,
                        TransferInAmt = d.Value<double?>("transferInAmt") ?? 0,
                        DeliveryInQty = d.Value<double?>("deliveryInQty") ?? 0,
                        DeliveryInAmt = d.Value<double?>("deliveryInAmt") ?? 0,
                        RetailReturnQty = d.Value<double?>("retailReturnQty") ?? 0,
                        RetailReturnAmt = d.Value<double?>("retailReturnAmt") ?? 0,
                        StocktakeGainQty = d.Value<double?>("stocktakeGainQty") ?? 0,
                        StocktakeGainAmt = d.Value<double?>("stocktakeGainAmt") ?? 0,
                        AdjustmentInQty = d.Value<double?>("adjustmentInQty") ?? 0,
                        AdjustmentInAmt = d.Value<double?>("adjustmentInAmt") ?? 0,
                        PurchaseReturnQty = d.Value<double?>("purchaseReturnQty") ?? 0,
                        PurchaseReturnAmt = d.Value<double?>("purchaseReturnAmt") ?? 0,
                        RetailQty = d.Value<double?>("retailQty") ?? 0,
                        RetailAmt = d.Value<double?>("retailAmt") ?? 0,
                        TransferOutQty = d.Value<double?>("transferOutQty") ?? 0,
                        TransferOutAmt = d.Value<double?>("transferOutAmt") ?? 0,
                        DeliveryOutQty = d.Value<double?>("deliveryOutQty") ?? 0,
                        DeliveryOutAmt = d.Value<double?>("deliveryOutAmt") ?? 0,
                        StocktakeLossQty = d.Value<double?>("stocktakeLossQty") ?? 0,
                        StocktakeLossAmt = d.Value<double?>("stocktakeLossAmt") ?? 0,
                        EndQuantity = d.Value<double?>("endQuantity") ?? 0,
                        EndAmount = d.Value<double?>("endAmount") ?? 0
                    });
                }
                // After _items is rebuilt, the pager is reset and refreshed so the grid shows the
                // new result set.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                // Any failure in building the URL, the request, or parsing lands here. _items may
                // then be empty or unchanged.
                MessageBox.Show("加载失败: " + ex.Message);
            }
        }

        private async void BtnSearch_Click(object s, RoutedEventArgs e) => await LoadData();

        /// <summary>
        /// The quick-date buttons only change the pickers. A new query runs only when Search is
        /// clicked.
        /// </summary>
        private void BtnDateToday_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        private void BtnDateWeek_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var today = DateTime.Today;
            var dayOfWeek = (int)today.DayOfWeek;
            // DayOfWeek counts Sunday as 0, so it is remapped to 7 to make weeks start on Monday.
            // For Wednesday (3) the start is today minus 2 days. For Sunday (7) it is today minus
            // 6 days.
            if (dayOfWeek == 0) dayOfWeek = 7;
            DpStart.SelectedDate = today.AddDays(-(dayOfWeek - 1));
            DpEnd.SelectedDate = today;
        }

        private void BtnDateMonth_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var today = DateTime.Today;
            DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1);
            DpEnd.SelectedDate = today;
        }

        private void BtnDateYear_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var today = DateTime.Today;
            DpStart.SelectedDate = new DateTime(today.Year, 1, 1);
            DpEnd.SelectedDate = today;
        }

        /// <summary>
        /// Exports all rows currently held in _items, regardless of the page shown. The timestamp
        /// in the default name keeps repeated exports from overwriting each other.
        /// </summary>
        private void BtnExport_Click(object s, RoutedEventArgs e)
        {
            try
            {
                if (_items.Count == 0) { MessageBox.Show("暂无数据可导出"); return; }
                var dlg = new SaveFileDialog { Filter = "CSV文件 (*.csv)|*.csv", FileName = $"成本汇总按单据_{DateTime.Now:yyyyMMddHHmmss}.csv" };
                if (dlg.ShowDialog() == true)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.Append('\uFEFF');
                    sb.AppendLine("商品名称,条码,期初数量,期初金额,采购入库数量,采购入库金额,调拨入库数量,调拨入库金额,配送入库数量,配送入库金额,零售退货数量,零售退货金额,盘盈数量,盘盈金额,调整入库数量,调整入库金额,采购退货数量,采购退货金额,零售数量,零售金额,调拨出库数量,调拨出库金额,配送出库数量,配送出库金额,盘亏数量,盘亏金额,期末数量,期末金额");
                    foreach (var d in _items)
                    {
                        // The two text columns are quoted with inner quotes doubled, so a name
                        // containing a comma or a quote stays in one cell. Numbers are written
                        // with two decimals. The values follow the same order as the header line
                        // above.
                        sb.AppendLine($"\"{d.ProductName?.Replace("\"", "\"\"")}\",\"{d.Barcode?.Replace("\"", "\"\"")}\",{d.BeginQuantity:F2},{d.BeginAmount:F2},{d.PurchaseQty:F2},{d.PurchaseAmt:F2},{d.TransferInQty:F2},{d.TransferInAmt:F2},{d.DeliveryInQty:F2},{d.DeliveryInAmt:F2},{d.RetailReturnQty:F2},{d.RetailReturnAmt:F2},{d.StocktakeGainQty:F2},{d.StocktakeGainAmt:F2},{d.AdjustmentInQty:F2},{d.AdjustmentInAmt:F2},{d.PurchaseReturnQty:F2},{d.PurchaseReturnAmt:F2},{d.RetailQty:F2},{d.RetailAmt:F2},{d.TransferOutQty:F2},{d.TransferOutAmt:F2},{d.DeliveryOutQty:F2},{d.DeliveryOutAmt:F2},{d.StocktakeLossQty:F2},{d.StocktakeLossAmt:F2},{d.EndQuantity:F2},{d.EndAmount:F2}");
                    }
                    System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    MessageBox.Show("导出成功！");
                }
            }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message); }
        }

        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// A flat row shape with product identity, begin, income, output and end quantities and
    /// amounts, and an average cost price. Its string properties default to "" rather than null.
    /// </summary>
    public class CostSummaryItem
    {
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public double BeginQuantity { get; set; }
        public double BeginAmount { get; set; }
        public double IncomeQuantity { get; set; }
        public double IncomeAmount { get; set; }
        public double OutputQuantity { get; set; }
        public double OutputAmount { get; set; }
        public double EndQuantity { get; set; }
        public double EndAmount { get; set; }
        public double AvgCostPrice { get; set; }
    }
}
