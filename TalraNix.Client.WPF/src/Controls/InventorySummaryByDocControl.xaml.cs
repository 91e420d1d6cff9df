/*
 * Shows a per-product inventory movement report filtered by store, category, brand, date range and
 * product, and exports it to CSV. On load, the control fills the three filter combo boxes from the
 * API and then runs the query; the search button runs it again with the current filters. Each
 * query rebuilds the shared _items collection. The pager slices that collection into the grid one
 * page at a time, while export writes every row in _items whatever page is shown. The quick-date
 * buttons only set the two date pickers, so a new range takes effect on the next search.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Helpers;

namespace TalraNix.Client.WPF.Controls
{
    public partial class InventorySummaryByDocControl : UserControl
    {
        #region 主题资源
        public void ApplyTheme(bool isDark) { }
        /// <summary>
        /// Searches the visual tree depth first: each child is tested before its own descendants
        /// are searched, so the first match in that order is returned, or null when nothing under
        /// parent matches.
        /// </summary>
        private T? FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T result) return result;
                var descendant = FindChild<T>(child);
                if (descendant != null) return descendant;
            }
            return default;
        }
        #endregion

        /// <summary>
        /// Holds the full result of the last query; the grid shows a page-sized copy of it once the
        /// pager has run, and export reads all of it.
        /// </summary>
        private ObservableCollection<InventorySummaryByDocItem> _items = new();

        public InventorySummaryByDocControl()
        {
            InitializeComponent();
            DgData.ItemsSource = _items;
            // The page callback replaces ItemsSource with a list copy of one slice; for example,
            // page 3 with size 20 skips 40 rows and shows rows 41 to 60, so the binding set just
            // above lasts only until a page is drawn.
            Pager.Attach(() => _items.Count, (page, size) =>
            {
                DgData.ItemsSource = _items.Skip((page - 1) * size).Take(size).ToList();
            });
            // 默认本月
            var today = DateTime.Today;
            DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1);
            DpEnd.SelectedDate = today;
            // Filters load before data so that each combo box already has its "全部" item selected
            // (Tag "0") when LoadData reads the selected ids.
            Loaded += async (_, _) =>
            {
                await LoadFilters();
                await LoadData();
            };
        }

        private async System.Threading.Tasks.Task LoadFilters()
        {
            try
            {
                // 门店筛选
                var sResp = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                // A missing or non-array "data" value becomes an empty array, which leaves only
                // the "全部" option; an entry without an id gets Tag "0", the same value as "全部".
                var sData = JObject.Parse(sResp)["data"] as JArray ?? new JArray();
                CmbStore.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var s in sData)
                    CmbStore.Items.Add(new ComboBoxItem { Content = s.Value<string>("name"), Tag = s.Value<int?>("id")?.ToString() ?? "0" });

                // 类别筛选
                var catResp = await ApiHelper.GetAsync("/api/categories", 10000);
                var catData = JObject.Parse(catResp)["data"] as JArray ?? new JArray();
                CmbCategory.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var c in catData)
                    CmbCategory.Items.Add(new ComboBoxItem { Content = c.Value<string>("name"), Tag = c.Value<int?>("id")?.ToString() ?? "0" });

                // 品牌筛选
                var brandResp = await ApiHelper.GetAsync("/api/brands", 10000);
                var brandJson = JObject.Parse(brandResp)["data"];
                var brands = brandJson is JArray ba ? ba : new JArray();
                CmbBrand.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var b in brands)
                    CmbBrand.Items.Add(new ComboBoxItem { Content = b.Value<string>("name"), Tag = b.Value<int?>("id")?.ToString() ?? "0" });
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when nothing is selected, when the Tag is null, or when the Tag does not parse
        /// as an integer, because TryParse leaves id at 0 on failure; 0 is also the Tag the "全部"
        /// items carry.
        /// </summary>
        private int GetSelectedId(ComboBox cmb)
        {
            if (cmb.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                int.TryParse(item.Tag.ToString(), out int id);
                return id;
            }
            return 0;
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            try
            {
                int storeId = GetSelectedId(CmbStore);
                int categoryId = GetSelectedId(CmbCategory);
                int brandId = GetSelectedId(CmbBrand);

                // All three ids are always sent, including 0; each date is added only when one is
                // picked, in yyyy-MM-dd format.
                var url = $"/api/inventory/summary-by-doc?storeId={storeId}&categoryId={categoryId}&brandId={brandId}";
                if (DpStart.SelectedDate.HasValue)
                    url += $"&startDate={DpStart.SelectedDate.Value:yyyy-MM-dd}";
                if (DpEnd.SelectedDate.HasValue)
                    url += $"&endDate={DpEnd.SelectedDate.Value:yyyy-MM-dd}";

                // 商品高级筛选
                if (PfbProduct.SelectedProductId > 0)
                    url += $"&productId={PfbProduct.SelectedProductId}";
                else
                {
                    // Reached only when no product is selected: a selected product id takes
                    // precedence and any typed keyword is then ignored. The keyword is URL-escaped
                    // so spaces and symbols survive the query string.
                    var keyword = PfbProduct.KeywordText;
                    if (!string.IsNullOrEmpty(keyword))
                        url += $"&keyword={Uri.EscapeDataString(keyword)}";
                }

                var resp = await ApiHelper.GetAsync(url, 30000);
                // Uses the same empty-array fallback as the filters; each missing string field
                // becomes "" and each missing number becomes 0, so a partial record still yields a
                // row.
                var data = JObject.Parse(resp)["data"] as JArray ?? new JArray();

                // The old rows are cleared only after the request and parse succeed, so a failed
                // query leaves the previous rows in place.
                _items.Clear();
                foreach (var d in data)
                {
                    _items.Add(new InventorySummaryByDocItem
                    {
                        ProductCode = d.Value<string>("productCode") ?? "",
                        ProductName = d.Value<string>("productName") ?? "",
                        Barcode = d.Value<string>("barcode") ?? "",
                        BeginQuantity = d.Value<double?>("beginQuantity") ?? 0,
                        PurchaseIn = d.Value<double?>("purchaseIn") ?? 0,
                        TransferInIn = d.Value<double?>("transferInIn") ?? 0,
                        DeliveryInIn = d.Value<double?>("deliveryInIn") ?? 0,
                        RetailReturnIn = d.Value<double?>("retailReturnIn") ?? 0,
                        StocktakeGain = d.Value<double?>("stocktakeGain") ?? 0,
                        AdjustmentIn = d.Value<double?>("adjustmentIn") ?? 0,
                        PurchaseReturnOut = d.Value<double?>("purchaseReturnOut") ?? 0,
                        RetailOut = d.Value<double?>("retailOut") ?? 0,
                        TransferOutOut = d.Value<double?>("transferOutOut") ?? 0,
                        DeliveryOutOut = d.Value<double?>("deliveryOutOut") ?? 0,
                        StocktakeLoss = d.Value<double?>("stocktakeLoss") ?? 0,
                        DamageOut = d.Value<double?>("damageOut") ?? 0,
                        EndQuantity = d.Value<double?>("endQuantity") ?? 0
                    });
                }

                // Runs after _items is rebuilt so the pager works from the new row count and its
                // callback slices the new rows.
                Pager.Reset(); Pager.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载失败: " + ex.Message);
            }
        }

        private async void BtnSearch_Click(object s, RoutedEventArgs e) => await LoadData();

        private void BtnDateToday_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }
        private void BtnDateWeek_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var t = DateTime.Today;
            // DayOfWeek counts Sunday as 0, so it is remapped to 7 to make Monday the first day of
            // the week; for example, on a Wednesday diff is 3 and the start falls two days back,
            // and on a Sunday it falls six days back.
            int diff = (int)t.DayOfWeek; if (diff == 0) diff = 7;
            DpStart.SelectedDate = t.AddDays(-(diff - 1));
            DpEnd.SelectedDate = t;
        }
        private void BtnDateMonth_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var t = DateTime.Today;
            // Starts on the first of the current month, the same default the constructor sets.
            DpStart.SelectedDate = new DateTime(t.Year, t.Month, 1);
            DpEnd.SelectedDate = t;
        }
        private void BtnDateYear_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var t = DateTime.Today;
            DpStart.SelectedDate = new DateTime(t.Year, 1, 1);
            DpEnd.SelectedDate = t;
        }

        private void BtnExport_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // Checks the whole result set, not just the current page.
                if (_items.Count == 0) { MessageBox.Show("暂无数据可导出"); return; }
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV文件 (*.csv)|*.csv",
                    FileName = $"库存报表按单据_{DateTime.Now:yyyyMMddHHmmss}.csv"
                };
                if (sfd.ShowDialog() != true) return;
                var sb = new StringBuilder();
                // The leading byte-order mark lets spreadsheet programs read the Chinese headers
                // as UTF-8.
                sb.Append('\uFEFF');
                sb.AppendLine("商品编码,商品名称,条码,期初,采购入库,调拨入库,配送入库,零售退货,盘盈,调整入库,采购退货,零售,调拨出库,配送出库,盘亏,报损,期末");
                // Text fields are wrapped in quotes with any inner quotes doubled, so commas or
                // quotes in names stay within one cell; quantities are written with two decimals,
                // in the same column order as the header.
                foreach (var i in _items)
                    sb.AppendLine($"\"{i.ProductCode.Replace("\"", "\"\"")}\",\"{i.ProductName.Replace("\"", "\"\"")}\",\"{i.Barcode.Replace("\"", "\"\"")}\",{i.BeginQuantity:F2},{i.PurchaseIn:F2},{i.TransferInIn:F2},{i.DeliveryInIn:F2},{i.RetailReturnIn:F2},{i.StocktakeGain:F2},{i.AdjustmentIn:F2},{i.PurchaseReturnOut:F2},{i.RetailOut:F2},{i.TransferOutOut:F2},{i.DeliveryOutOut:F2},{i.StocktakeLoss:F2},{i.DamageOut:F2},{i.EndQuantity:F2}");
                File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("导出成功！");
            }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message); }
        }
    }

    /// <summary>
    /// One report row per product; its properties map one-to-one onto the JSON fields read in
    /// LoadData and the CSV columns written on export, except Unit.
    /// </summary>
    public class InventorySummaryByDocItem
    {
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public double BeginQuantity { get; set; }
        public double PurchaseIn { get; set; }
        public double TransferInIn { get; set; }
        public double DeliveryInIn { get; set; }
        public double RetailReturnIn { get; set; }
        public double StocktakeGain { get; set; }
        public double AdjustmentIn { get; set; }
        public double PurchaseReturnOut { get; set; }
        public double RetailOut { get; set; }
        public double TransferOutOut { get; set; }
        public double DeliveryOutOut { get; set; }
        public double StocktakeLoss { get; set; }
        public double DamageOut { get; set; }
        public double EndQuantity { get; set; }
    }

    /// <summary>
    /// A shorter row shape that carries total movement in and out instead of the per-document-type
    /// columns.
    /// </summary>
    public class InventorySummaryItem
    {
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public double BeginQuantity { get; set; }
        public double ChangeIn { get; set; }
        public double ChangeOut { get; set; }
        public double EndQuantity { get; set; }
    }
}
