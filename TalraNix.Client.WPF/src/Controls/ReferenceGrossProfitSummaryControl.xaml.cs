/*
 * A WPF control that fetches cost-bearing order line items from the backend, filtered by date
 * range, store, category, brand, supplier and product, and totals them per product name into rows
 * of quantity, sales, cost, gross profit and margin. On load it fills the four filter combo boxes
 * first and then runs the summary query. The quick-date buttons and the search button rerun the
 * query. The aggregated rows live in _summaries, sorted by total gross profit descending; the
 * pager shows slices of that collection, and export writes all of it to CSV.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;




namespace TalraNix.Client.WPF.Controls
{
    public partial class ReferenceGrossProfitSummaryControl : UserControl
    {
        /// <summary>
        /// Holds every aggregated row. The grid is only bound to it until the pager swaps in a page
        /// slice, so counts, paging and export all read this collection rather than the grid.
        /// </summary>
        private ObservableCollection<SummaryRow> _summaries = new ObservableCollection<SummaryRow>();

        public ReferenceGrossProfitSummaryControl()
        {
            InitializeComponent();
            SummaryGrid.ItemsSource = _summaries;
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            // Pages are 1-based here: for page 3 with size 20 the callback skips 40 rows and takes
            // 20. ToList makes a fixed copy, so the grid only changes when the pager calls back
            // again.
            Pager.Attach(() => _summaries.Count, (page, size) => {
                SummaryGrid.ItemsSource = _summaries.Skip((page - 1) * size).Take(size).ToList();
            });
        }

        /// <summary>
        /// Filters load before the summary, so every combo box already sits on its "all" entry at
        /// index 0 when the query reads it. If filter loading fails, the boxes stay at index -1,
        /// which the query also treats as no filter.
        /// </summary>
        private async void Loaded_Handler(object sender, RoutedEventArgs e)
        {
            await LoadFilterDataAsync();
            await LoadSummaryAsync();

            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                // Reads a private MainWindow field by reflection. If no such field exists,
                // GetField returns null and the theme step is skipped.
                var field = mainWindow.GetType().GetField("_isDarkMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null)
                {
                    ApplyTheme((bool)field.GetValue(mainWindow));
                }
            }
        }

        /// <summary>
        /// All four requests share one try block with an empty catch. An exception in any of them
        /// ends the method quietly, and the lists not yet reached keep their previous items.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFilterDataAsync()
        {
            try
            {
                string storesResult = await ApiHelper.GetAsync("/api/stores?scope=view");
                var storesToken = JObject.Parse(storesResult)["data"] as JArray;
                if (storesToken != null)
                {
                    CmbStore.Items.Clear();
                    // The Id 0 placeholder at index 0 stands for all stores, and LoadSummaryAsync
                    // skips index 0 when building filters.
                    CmbStore.Items.Add(new { Id = 0, Name = "全部门店" });
                    // The added stores come from StorePermissionHelper.ParseAndFilter on the same
                    // response. storesToken only serves as the check that a data array is present.
                    var filtered = StorePermissionHelper.ParseAndFilter(storesResult, "view");
                    foreach (var s in filtered)
                    {
                        CmbStore.Items.Add(new { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                    }
                    CmbStore.SelectedIndex = 0;
                    // The box stays enabled only when it holds at least two real stores besides
                    // the placeholder. With a single store it is locked on the "all" entry, so no
                    // storeId is sent.
                    CmbStore.IsEnabled = CmbStore.Items.Count > 2;
                }

                string catResult = await ApiHelper.GetAsync("/api/categories");
                var catData = JObject.Parse(catResult)["data"] as JArray;
                if (catData != null)
                {
                    CmbCategory.Items.Clear();
                    CmbCategory.Items.Add(new { Id = 0, Name = "全部分类" });
                    foreach (var c in catData)
                    {
                        CmbCategory.Items.Add(new { Id = ApiHelper.SafeGetInt(c, "id"), Name = c.Value<string>("name") ?? "" });
                    }
                    CmbCategory.SelectedIndex = 0;
                }

                string brandResult = await ApiHelper.GetAsync("/api/brands");
                var brandData = JObject.Parse(brandResult)["data"] as JArray;
                if (brandData != null)
                {
                    CmbBrand.Items.Clear();
                    CmbBrand.Items.Add(new { Id = 0, Name = "全部品牌" });
                    foreach (var b in brandData)
                    {
                        CmbBrand.Items.Add(new { Id = ApiHelper.SafeGetInt(b, "id"), Name = b.Value<string>("name") ?? "" });
                    }
                    CmbBrand.SelectedIndex = 0;
                }

                string supplierResult = await ApiHelper.GetAsync("/api/suppliers");
                var supplierData = JObject.Parse(supplierResult)["data"] as JArray;
                if (supplierData != null)
                {
                    CmbSupplier.Items.Clear();
                    CmbSupplier.Items.Add(new { Id = 0, Name = "全部供应商" });
                    foreach (var s in supplierData)
                    {
                        CmbSupplier.Items.Add(new { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                    }
                    CmbSupplier.SelectedIndex = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// The tag picks the start date and the end is always today. "-1" covers yesterday and
        /// today, and "-6" covers seven days inclusive. With "month", on the 10th the range runs
        /// from the 1st to the 10th. Any other tag keeps the current start date but still resets
        /// the end and reloads.
        /// </summary>
        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            if (sender is Button btn && btn.Tag is string tag)
            {
                if (tag == "0")
                    DpStart.SelectedDate = DateTime.Today;
                else if (tag == "-1")
                    DpStart.SelectedDate = DateTime.Today.AddDays(-1);
                else if (tag == "-6")
                    DpStart.SelectedDate = DateTime.Today.AddDays(-6);
                else if (tag == "month")
                    DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                DpEnd.SelectedDate = DateTime.Today;
                // Not awaited; LoadSummaryAsync catches and reports its own exceptions.
                LoadSummaryAsync();
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            LoadSummaryAsync();
        }

        private async System.Threading.Tasks.Task LoadSummaryAsync()
        {
            try
            {
                // A cleared date picker yields an empty string, and that date parameter is then
                // left out of the query.
                string start = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string end = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                int storeId = 0;
                // Items are anonymous objects, so Id is read by reflection. Index 0 is the "all"
                // placeholder and leaves the id at 0, which omits the parameter.
                if (CmbStore.SelectedIndex > 0 && CmbStore.SelectedItem != null)
                {
                    var valProp = CmbStore.SelectedItem.GetType().GetProperty("Id");
                    if (valProp != null) storeId = Convert.ToInt32(valProp.GetValue(CmbStore.SelectedItem));
                }

                int categoryId = 0;
                if (CmbCategory.SelectedIndex > 0 && CmbCategory.SelectedItem != null)
                {
                    var valProp = CmbCategory.SelectedItem.GetType().GetProperty("Id");
                    if (valProp != null) categoryId = Convert.ToInt32(valProp.GetValue(CmbCategory.SelectedItem));
                }

                int brandId = 0;
                if (CmbBrand.SelectedIndex > 0 && CmbBrand.SelectedItem != null)
                {
                    var valProp = CmbBrand.SelectedItem.GetType().GetProperty("Id");
                    if (valProp != null) brandId = Convert.ToInt32(valProp.GetValue(CmbBrand.SelectedItem));
                }

                int supplierId = 0;
                if (CmbSupplier.SelectedIndex > 0 && CmbSupplier.SelectedItem != null)
                {
                    var valProp = CmbSupplier.SelectedItem.GetType().GetProperty("Id");
                    if (valProp != null) supplierId = Convert.ToInt32(valProp.GetValue(CmbSupplier.SelectedItem));
                }

                // 使用带成本的明细API
                string url = "/api/order-items-with-cost?scope=backoffice&";
                // Every parameter is appended with a trailing '&', and TrimEnd removes the last
                // one before sending. With no filters, the URL ends at "scope=backoffice".
                if (storeId > 0) url += $"storeId={storeId}&";
                if (categoryId > 0) url += $"categoryId={categoryId}&";
                if (brandId > 0) url += $"brandId={brandId}&";
                if (supplierId > 0) url += $"supplierId={supplierId}&";
                if (!string.IsNullOrEmpty(start)) url += $"startDate={start}&";
                if (!string.IsNullOrEmpty(end)) url += $"endDate={end}&";
                // A picked product id takes precedence and the typed keyword is then ignored. The
                // keyword is URL-escaped because it is free text.
                if (PfbProduct.SelectedProductId > 0)
                    url += $"productId={PfbProduct.SelectedProductId}&";
                else
                {
                    string kw = PfbProduct.KeywordText;
                    if (!string.IsNullOrEmpty(kw)) url += $"productKeyword={Uri.EscapeDataString(kw)}&";
                }

                string result = await ApiHelper.GetAsync(url.TrimEnd('&'));
                // If the response has no data array, the loop is skipped, the list ends up empty
                // and the totals show zero.
                var data = JObject.Parse(result)["data"] as JArray;

                // 按商品汇总
                var dict = new Dictionary<string, SummaryRow>();

                _summaries.Clear();
                double totalSales = 0;
                double totalProfit = 0;

                if (data != null)
                {
                    foreach (var item in data)
                    {
                        string productName = item.Value<string>("productName") ?? "";
                        string brandName = item.Value<string>("brandName") ?? "";
                        double quantity = ApiHelper.SafeGetDouble(item, "quantity");
                        double subtotal = item.Value<double?>("subtotal") ?? 0;
                        double lastPurchasePrice = item.Value<double?>("lastPurchasePrice") ?? 0;
                        double costTotal = item.Value<double?>("costTotal") ?? 0;
                        double grossProfit = item.Value<double?>("grossProfit") ?? 0;

                        // Rows are grouped by product name alone. Different products with the same
                        // name merge into one row, and items without a name merge into one blank
                        // row. The brand shown is the one on the first item seen.
                        string key = productName;
                        if (dict.ContainsKey(key))
                        {
                            dict[key].TotalQuantity += quantity;
                            dict[key].TotalSubtotal += subtotal;
                            dict[key].TotalCost += costTotal;
                            dict[key].TotalGrossProfit += grossProfit;
                            // Overwritten by each later item, so the price from the last matching
                            // item in response order is kept.
                            dict[key].LastPurchasePrice = lastPurchasePrice;
                            // Margin is recomputed from the running totals, not averaged. For
                            // example, subtotals 100 and 50 with profits 20 and 5 give 25 / 150 ×
                            // 100 = 16.7.
                            dict[key].GrossMargin = dict[key].TotalSubtotal > 0 
                                ? dict[key].TotalGrossProfit / dict[key].TotalSubtotal * 100 
                                : 0;
                        }
                        else
                        {
                            dict[key] = new SummaryRow
                            {
                                ProductName = productName,
                                BrandName = brandName,
                                TotalQuantity = quantity,
                                TotalSubtotal = subtotal,
                                LastPurchasePrice = lastPurchasePrice,
                                TotalCost = costTotal,
                                TotalGrossProfit = grossProfit,
                                GrossMargin = subtotal > 0 ? grossProfit / subtotal * 100 : 0
                            };
                        }

                        // The grand totals take every item, whichever row it merged into.
                        totalSales += subtotal;
                        totalProfit += grossProfit;
                    }
                }

                // 按总毛利降序排序
                var sorted = dict.Values.OrderByDescending(r => r.TotalGrossProfit);
                foreach (var row in sorted)
                {
                    _summaries.Add(row);
                }

                // The overall margin is computed from the grand totals and is 0 when total sales
                // are not positive.
                double grossMargin = totalSales > 0 ? totalProfit / totalSales * 100 : 0;
                TxtSummary.Text = $"共 {_summaries.Count} 种商品，总销售 ¥{totalSales:F2}";
                TxtGrossSummary.Text = $"总毛利 ¥{totalProfit:F2}  毛利率 {grossMargin:F1}%";
                // The pager is told after _summaries is rebuilt, because the grid only shows the
                // slice the page callback builds from the new count.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        /// <summary>
        /// Exports every row in _summaries, not only the current page.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_summaries.Count == 0)
                {
                    MessageBox.Show("暂无数据可导出");
                    return;
                }

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV文件|*.csv",
                    FileName = $"参考毛利汇总_{DateTime.Now:yyyyMMdd}"
                };

                if (dialog.ShowDialog() == true)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("商品,品牌,总数量,总销售,最后进价,总成本,总毛利,毛利率");

                    foreach (var row in _summaries)
                    {
                        // Product and brand go through ListColumnSettings.Csv. Money is written
                        // with two decimals, quantity unformatted, and margin with one decimal
                        // plus a percent sign.
                        sb.AppendLine($"{ListColumnSettings.Csv(row.ProductName)},{ListColumnSettings.Csv(row.BrandName)},{row.TotalQuantity},{row.TotalSubtotal:F2},{row.LastPurchasePrice:F2},{row.TotalCost:F2},{row.TotalGrossProfit:F2},{row.GrossMargin:F1}%");
                    }

                    // WriteAllText replaces any existing file at the chosen path.
                    System.IO.File.WriteAllText(dialog.FileName, "\uFEFF" + sb.ToString(), System.Text.Encoding.UTF8);
                    MessageBox.Show("导出成功！");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message);
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>
        /// One mutable row per product name. Its totals are added to in place during aggregation,
        /// and GrossMargin is a percentage on a 0–100 scale.
        /// </summary>
        public class SummaryRow
        {
            public string ProductName { get; set; }
            public string BrandName { get; set; }
            public double TotalQuantity { get; set; }
            public double TotalSubtotal { get; set; }
            public double LastPurchasePrice { get; set; }
            public double TotalCost { get; set; }
            public double TotalGrossProfit { get; set; }
            public double GrossMargin { get; set; }
            /// <summary>
            /// Display form of GrossMargin with one decimal, e.g. 16.666 becomes "16.7%".
            /// </summary>
            public string GrossMarginDisplay => $"{GrossMargin:F1}%";
        }
    }
}
