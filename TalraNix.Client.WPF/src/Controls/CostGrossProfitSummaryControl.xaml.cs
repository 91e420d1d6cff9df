/*
 * Shows a per-product cost and gross-profit summary for a date range, optionally filtered by
 * store, category, brand and product. On load it fills the three filter combo boxes from the API,
 * then queries the summary endpoint; the date and search buttons rerun that query. Each query
 * rebuilds the shared _summaries collection with one row per product plus a final totals row. The
 * pager slices that collection on the client so the totals row sits at the end of the last page.
 * Export writes the whole collection, not just the visible page, to a UTF-8 CSV file.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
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
    /// CostGrossProfitSummaryControl.xaml 的交互逻辑
    /// </summary>
    public partial class CostGrossProfitSummaryControl : UserControl
    {
        /// <summary>
        /// One grid row. Product rows carry the server's values, while the final totals row holds
        /// sums and a margin computed in LoadSummaryAsync.
        /// </summary>
        public class SummaryRow
        {
            public string ProductName { get; set; }
            public string Unit { get; set; }

            // 出库汇总
            public double TotalOutputQuantity { get; set; }
            public double TotalOutputAmount { get; set; }

            // 销售汇总
            public double TotalSalesAmount { get; set; }

            // 毛利汇总
            public double TotalGrossProfit { get; set; }
            /// <summary>
            /// Holds a percentage already scaled by 100, so 23.456 means 23.456 percent.
            /// </summary>
            public double GrossMargin { get; set; }

            // 显示属性
            public string GrossMarginDisplay
            {
                get
                {
                    // With zero sales the margin shows as "-" instead of a number; otherwise it
                    // gets one decimal plus a percent sign, e.g. 23.456 becomes "23.5%".
                    return TotalSalesAmount == 0 ? "-" : GrossMargin.ToString("F1") + "%";
                }
            }
        }

        /// <summary>
        /// Rows of the latest query, with the totals row last once a query succeeds; the grid is
        /// bound to page slices of this collection rather than to the collection itself.
        /// </summary>
        private ObservableCollection<SummaryRow> _summaries = new ObservableCollection<SummaryRow>();

        public CostGrossProfitSummaryControl()
        {
            InitializeComponent();
            // Initial binding only; the pager callback replaces ItemsSource with a per-page list
            // each time it runs.
            SummaryGrid.ItemsSource = _summaries;
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            // 分页栏：数据已一次性加载到 _summaries，客户端分页
            Pager.Attach(() => Math.Max(0, _summaries.Count - 1), (page, size) =>
            {
                // Counts product rows only, excluding the trailing totals row; the same count is
                // handed to the pager as its item total.
                int total = Math.Max(0, _summaries.Count - 1);
                // Take(total) drops the totals row before paging, e.g. with 25 products plus
                // totals and page size 10, page 3 skips 20 and takes products 21 to 25.
                var page_items = _summaries.Take(total).Skip((page - 1) * size).Take(size).ToList();
                // The totals row is appended only on the page that reaches the end: with 25
                // products and size 10, page 3 (30 >= 25) gets it and page 2 (20 >= 25) does not.
                // With no products it is never appended.
                if (total > 0 && page * size >= total)
                    page_items.Add(_summaries[_summaries.Count - 1]);
                SummaryGrid.ItemsSource = page_items;
            });
        }

        /// <summary>
        /// Filters load first so that the combo boxes already sit on their "all" entries at index 0
        /// when the first query reads them.
        /// </summary>
        private async void Loaded_Handler(object sender, RoutedEventArgs e)
        {
            await LoadFilterDataAsync();
            await LoadSummaryAsync();   // 页面加载后自动查询当天数据

            // 应用主题
            var mw = Window.GetWindow(this) as Views.MainWindow;
            if (mw != null)
            {
                // Reads MainWindow's non-public _isDarkMode instance field by reflection; if the
                // host is not a MainWindow or the field is absent, no theme is applied.
                var method = mw.GetType().GetField("_isDarkMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (method != null)
                {
                    bool isDark = (bool)method.GetValue(mw);
                    ApplyTheme(isDark);
                }
            }
        }

        /// <summary>
        /// Each combo box gets an Id 0 "all" entry first, and LoadSummaryAsync treats index 0 as no
        /// filter. The three requests run in sequence inside one empty catch, so an error in an
        /// earlier one silently skips the later ones.
        /// </summary>
        private async Task LoadFilterDataAsync()
        {
            try
            {
                // 获取门店
                var storeContent = await ApiHelper.GetAsync("/api/stores?scope=view");
                var storeObj = Newtonsoft.Json.Linq.JObject.Parse(storeContent);
                var storeJson = storeObj["data"] as Newtonsoft.Json.Linq.JArray;
                if (storeJson != null)
                {
                    CmbStore.Items.Clear();
                    CmbStore.Items.Add(new { Id = 0, Name = "全部门店" });
                    // Store entries come from StorePermissionHelper.ParseAndFilter on the raw
                    // response with "view", not from storeJson; the JArray check only decides
                    // whether the list is rebuilt.
                    foreach (Newtonsoft.Json.Linq.JToken item in StorePermissionHelper.ParseAndFilter(storeContent, "view"))
                    {
                        CmbStore.Items.Add(new
                        {
                            Id = ApiHelper.SafeGetInt(item, "id"),
                            Name = item.Value<string>("name") ?? ""
                        });
                    }
                    CmbStore.SelectedIndex = 0;
                    // The item count includes the "all" entry, so the box is enabled only when
                    // more than one store remains; with a single store it stays locked on "all".
                    CmbStore.IsEnabled = CmbStore.Items.Count > 2;
                }

                // 获取分类
                var catContent = await ApiHelper.GetAsync("/api/categories");
                var catObj = Newtonsoft.Json.Linq.JObject.Parse(catContent);
                var catJson = catObj["data"] as Newtonsoft.Json.Linq.JArray;
                if (catJson != null)
                {
                    CmbCategory.Items.Clear();
                    CmbCategory.Items.Add(new { Id = 0, Name = "全部分类" });
                    foreach (Newtonsoft.Json.Linq.JToken item in catJson)
                    {
                        CmbCategory.Items.Add(new
                        {
                            Id = ApiHelper.SafeGetInt(item, "id"),
                            Name = item.Value<string>("name") ?? ""
                        });
                    }
                    CmbCategory.SelectedIndex = 0;
                }

                // 获取品牌
                var brandContent = await ApiHelper.GetAsync("/api/brands");
                var brandObj = Newtonsoft.Json.Linq.JObject.Parse(brandContent);
                var brandJson = brandObj["data"] as Newtonsoft.Json.Linq.JArray;
                if (brandJson != null)
                {
                    CmbBrand.Items.Clear();
                    CmbBrand.Items.Add(new { Id = 0, Name = "全部品牌" });
                    foreach (Newtonsoft.Json.Linq.JToken item in brandJson)
                    {
                        CmbBrand.Items.Add(new
                        {
                            Id = ApiHelper.SafeGetInt(item, "id"),
                            Name = item.Value<string>("name") ?? ""
                        });
                    }
                    CmbBrand.SelectedIndex = 0;
                }

            }
            catch { }
        }

        /// <summary>
        /// Tag "0" sets the start to today and "month" to the first of the current month; any other
        /// tag leaves the start as it is. The end is always set to today before the query reruns.
        /// </summary>
        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            if (sender is Button btn && btn.Tag is string tag)
            {
                if (tag == "0")
                {
                    DpStart.SelectedDate = DateTime.Today;
                }
                else if (tag == "month")
                {
                    DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                }
                DpEnd.SelectedDate = DateTime.Today;
                LoadSummaryAsync();
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            LoadSummaryAsync();
        }

        /// <summary>
        /// Builds the query string from the filters, rebuilds _summaries, appends the totals row
        /// and updates both summary text blocks; any error goes to ErrorReportDialog.
        /// </summary>
        private async Task LoadSummaryAsync()
        {
            try
            {
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                int storeId = 0;
                if (CmbStore.SelectedIndex > 0 && CmbStore.SelectedItem != null)
                {
                    // The combo items are anonymous objects, so their Id is read by reflection.
                    var prop = CmbStore.SelectedItem.GetType().GetProperty("Id");
                    if (prop != null) storeId = Convert.ToInt32(prop.GetValue(CmbStore.SelectedItem));
                }

                int categoryId = 0;
                if (CmbCategory.SelectedIndex > 0 && CmbCategory.SelectedItem != null)
                {
                    var prop = CmbCategory.SelectedItem.GetType().GetProperty("Id");
                    if (prop != null) categoryId = Convert.ToInt32(prop.GetValue(CmbCategory.SelectedItem));
                }

                int brandId = 0;
                if (CmbBrand.SelectedIndex > 0 && CmbBrand.SelectedItem != null)
                {
                    var prop = CmbBrand.SelectedItem.GetType().GetProperty("Id");
                    if (prop != null) brandId = Convert.ToInt32(prop.GetValue(CmbBrand.SelectedItem));
                }

                // Each parameter ends with "&", and the trailing one is trimmed before the request
                // is sent.
                string url = "/api/cost-gross-profit-summary?";
                if (storeId > 0) url += $"storeId={storeId}&";
                if (categoryId > 0) url += $"categoryId={categoryId}&";
                if (brandId > 0) url += $"brandId={brandId}&";
                if (!string.IsNullOrEmpty(startDate)) url += "startDate=" + startDate + "&";
                if (!string.IsNullOrEmpty(endDate)) url += "endDate=" + endDate + "&";
                // A picked product id takes precedence; the typed keyword is sent, escaped, only
                // when no product is selected.
                if (PfbProduct.SelectedProductId > 0)
                {
                    url += $"productId={PfbProduct.SelectedProductId}&";
                }
                else
                {
                    string keyword = PfbProduct.KeywordText;
                    if (!string.IsNullOrEmpty(keyword)) url += "productKeyword=" + Uri.EscapeDataString(keyword) + "&";
                }

                var content = await ApiHelper.GetAsync(url.TrimEnd('&'));
                var rows = JObject.Parse(content)["data"] as JArray;

                _summaries.Clear();
                double totalOut = 0;
                double totalSales = 0;
                double totalGrossProfit = 0;

                if (rows != null)
                {
                    foreach (var row in rows)
                    {
                        // Missing numeric fields count as 0 and missing names or units as empty
                        // strings, so a sparse row still adds to the sums.
                        double outAmount = row.Value<double?>("totalCostAmount") ?? 0;
                        double salesAmount = row.Value<double?>("totalSalesAmount") ?? 0;
                        double grossProfit = row.Value<double?>("totalGrossProfit") ?? 0;
                        double margin = row.Value<double?>("grossMargin") ?? 0;

                        _summaries.Add(new SummaryRow
                        {
                            ProductName = row.Value<string>("productName") ?? "",
                            Unit = row.Value<string>("unit") ?? "",
                            TotalOutputQuantity = row.Value<double?>("totalQuantity") ?? 0,
                            TotalOutputAmount = outAmount,
                            TotalSalesAmount = salesAmount,
                            TotalGrossProfit = grossProfit,
                            GrossMargin = margin,
                        });
                        totalOut += outAmount;
                        totalSales += salesAmount;
                        totalGrossProfit += grossProfit;
                    }
                }

                // The overall margin is recomputed from the sums rather than averaged from row
                // margins, e.g. profit 250 on sales 1000 gives 25.0; zero sales gives 0. The
                // totals row's unit text is built before that row is added, so it shows the
                // product count.
                double overallMargin = totalSales > 0 ? (totalGrossProfit / totalSales * 100) : 0;

                // 合计行
                _summaries.Add(new SummaryRow
                {
                    ProductName = "合计",
                    Unit = $"共 {_summaries.Count} 种",
                    TotalOutputQuantity = 0,
                    TotalOutputAmount = totalOut,
                    TotalSalesAmount = totalSales,
                    TotalGrossProfit = totalGrossProfit,
                    GrossMargin = overallMargin,
                });

                // Count - 1 leaves out the totals row added just above.
                TxtSummary.Text = $"共 {_summaries.Count - 1} 种商品，成本 ¥{totalOut:F2}，销售 ¥{totalSales:F2}";
                TxtGrossSummary.Text = $"总毛利 ¥{totalGrossProfit:F2}  毛利率 {overallMargin:F1}%";

                // After the rebuild the pager is reset and refreshed, which runs the page callback
                // that rebinds the grid.
                Pager.Reset(); Pager.Refresh();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(System.Windows.Window.GetWindow(this), "加载失败", ex);
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each completed query leaves at least the totals row, so this only triggers when
                // no query has filled the collection.
                if (_summaries.Count == 0)
                {
                    MessageBox.Show("暂无数据可导出");
                    return;
                }

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV文件|*.csv",
                    FileName = "零售毛利汇总_" + DateTime.Now.ToString("yyyyMMdd")
                };
                if (sfd.ShowDialog() != true) return;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("商品,单位,发出数量,发出金额,销售金额,毛利,毛利率");

                // Iterates the full collection, not the page currently shown in the grid.
                foreach (var summary in _summaries)
                {
                    // The totals row is recognised by its label; it leaves the quantity column
                    // empty and writes Unit without ListColumnSettings.Csv.
                    if (summary.ProductName == "合计")
                    {
                        sb.AppendLine($"合计,{summary.Unit},,{summary.TotalOutputAmount:F2},{summary.TotalSalesAmount:F2},{summary.TotalGrossProfit:F2},{summary.GrossMargin:F1}%");
                    }
                    else
                    {
                        // Names and units go through ListColumnSettings.Csv; amounts use two
                        // decimals and the margin one decimal plus "%".
                        sb.AppendLine($"{ListColumnSettings.Csv(summary.ProductName)},{ListColumnSettings.Csv(summary.Unit)},{summary.TotalOutputQuantity:F2},{summary.TotalOutputAmount:F2},{summary.TotalSalesAmount:F2},{summary.TotalGrossProfit:F2},{summary.GrossMargin:F1}%");
                    }
                }

                System.IO.File.WriteAllText(sfd.FileName, "\uFEFF" + sb.ToString(), System.Text.Encoding.UTF8);
                MessageBox.Show("导出成功！");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message);
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
