/*
 * Loads cost and gross-profit detail rows from the server and shows them in a client-side paged
 * grid, with the list filtered by store, category, brand, date range and product. On load, the
 * store, category and brand combo boxes are filled first. The details query then reads their
 * selections to build its URL. Each load rebuilds `_details` as the data rows followed by one
 * computed total row, and that last-item position is what the pager callback and the CSV export
 * rely on. The pager slices `_details` locally and re-attaches the total row only on the final
 * page.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CostGrossProfitDetailControl : UserControl
    {
        /// <summary>
        /// After each successful load this holds every data row plus one trailing total row, so the
        /// data count is always `Count - 1`.
        /// </summary>
        private ObservableCollection<DetailRow> _details = new ObservableCollection<DetailRow>();

        public CostGrossProfitDetailControl()
        {
            InitializeComponent();
            // This initial binding is replaced by the pager's load callback, which assigns a
            // freshly sliced list on every page change.
            DetailGrid.ItemsSource = _details;

            // Both dates default to today, so the first automatic load covers only today's
            // records.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            // 明细不分页，attach仅做客户端切片
            Pager.Attach(
                total: () => Math.Max(0, _details.Count - 1),
                load: (page, size) =>
                {
                    // 客户端切片（不分页）
                    int dataCount = Math.Max(0, _details.Count - 1);
                    // The total row is excluded before slicing. With 45 data rows and page size
                    // 20, page 3 is `Take(45).Skip(40).Take(20)`, which gives 5 rows.
                    var page2 = _details.Take(dataCount).Skip((page - 1) * size).Take(size).ToList();
                    // The total row is appended only on the page that reaches the end of the data.
                    // In the example, 3*20=60 ≥ 45 adds it, while page 2 (40 < 45) does not. With
                    // zero data rows the page is empty and shows no total.
                    if (dataCount > 0 && page * size >= dataCount)
                        page2.Add(_details[_details.Count - 1]); // 合计行
                    DetailGrid.ItemsSource = page2;
                });
        }

        /// <summary>
        /// Filters are loaded before details so every combo already has its index-0 "all" entry
        /// selected when the query reads them. The theme is read from MainWindow's private
        /// `_isDarkMode` field by reflection. If the host is not a MainWindow or the field is
        /// missing, no theme is applied.
        /// </summary>
        private async void Loaded_Handler(object sender, RoutedEventArgs e)
        {
            await LoadFilterDataAsync();
            await LoadDetailsAsync();
            var window = Window.GetWindow(this) as MainWindow;
            if (window != null)
            {
                var darkModeField = window.GetType().GetField("_isDarkMode",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (darkModeField != null)
                {
                    ApplyTheme((bool)darkModeField.GetValue(window));
                }
            }
        }

        /// <summary>
        /// Each combo is rebuilt with an anonymous `{ Id, Name }` placeholder `Id = 0` at index 0,
        /// followed by the server items. Any exception is swallowed, so combos filled before the
        /// failure keep their new items and later ones stay as they were.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFilterDataAsync()
        {
            try
            {
                // 门店
                var storeResponse = await ApiHelper.GetAsync("/api/stores?scope=view");
                var storeJson = JObject.Parse(storeResponse);
                // The data array is only checked for presence here. The items added come from
                // `StorePermissionHelper.ParseAndFilter` with "view", not from this array
                // directly.
                if (storeJson["data"] is JArray stores)
                {
                    CmbStore.Items.Clear();
                    CmbStore.Items.Add(new { Id = 0, Name = "全部门店" });
                    foreach (var s in StorePermissionHelper.ParseAndFilter(storeResponse, "view"))
                        CmbStore.Items.Add(new { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                    CmbStore.SelectedIndex = 0;
                    // The box is enabled only when there are at least two real stores. With one
                    // store the box holds two items and stays disabled on the placeholder, so
                    // `storeId` remains 0.
                    CmbStore.IsEnabled = CmbStore.Items.Count > 2;
                }

                // 分类
                var catResponse = await ApiHelper.GetAsync("/api/categories");
                var catJson = JObject.Parse(catResponse);
                if (catJson["data"] is JArray categories)
                {
                    CmbCategory.Items.Clear();
                    CmbCategory.Items.Add(new { Id = 0, Name = "全部分类" });
                    foreach (var c in categories)
                        CmbCategory.Items.Add(new { Id = ApiHelper.SafeGetInt(c, "id"), Name = c.Value<string>("name") ?? "" });
                    CmbCategory.SelectedIndex = 0;
                }

                // 品牌
                var brandResponse = await ApiHelper.GetAsync("/api/brands");
                var brandJson = JObject.Parse(brandResponse);
                if (brandJson["data"] is JArray brands)
                {
                    CmbBrand.Items.Clear();
                    CmbBrand.Items.Add(new { Id = 0, Name = "全部品牌" });
                    foreach (var b in brands)
                        CmbBrand.Items.Add(new { Id = ApiHelper.SafeGetInt(b, "id"), Name = b.Value<string>("name") ?? "" });
                    CmbBrand.SelectedIndex = 0;
                }
            }
            catch { /* 加载失败不影响明细查询 */ }
        }

        /// <summary>
        /// Tag "0" sets the start to today and "month" sets it to the first of the current month.
        /// Any other tag leaves the start unchanged, but the end is still reset to today and a
        /// reload still fires without being awaited.
        /// </summary>
        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            // 高亮当前选中的快捷按钮
            QuickDateHelper.Highlight(sender);

            if (sender is Button btn && btn.Tag is string tag)
            {
                switch (tag)
                {
                    case "0":
                        DpStart.SelectedDate = DateTime.Today;
                        break;
                    case "month":
                        DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                        break;
                }
                DpEnd.SelectedDate = DateTime.Today;
                _ = LoadDetailsAsync();
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadDetailsAsync();
        }

        private async System.Threading.Tasks.Task LoadDetailsAsync()
        {
            try
            {
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                int storeId = 0;
                // Index 0 is the "all" placeholder and is skipped. The Id is read by reflection
                // because the combo items are anonymous types.
                if (CmbStore.SelectedIndex > 0 && CmbStore.SelectedItem != null)
                {
                    var idProp = CmbStore.SelectedItem.GetType().GetProperty("Id");
                    if (idProp != null) storeId = Convert.ToInt32(idProp.GetValue(CmbStore.SelectedItem));
                }

                int categoryId = 0;
                if (CmbCategory.SelectedIndex > 0 && CmbCategory.SelectedItem != null)
                {
                    var idProp = CmbCategory.SelectedItem.GetType().GetProperty("Id");
                    if (idProp != null) categoryId = Convert.ToInt32(idProp.GetValue(CmbCategory.SelectedItem));
                }

                int brandId = 0;
                if (CmbBrand.SelectedIndex > 0 && CmbBrand.SelectedItem != null)
                {
                    var idProp = CmbBrand.SelectedItem.GetType().GetProperty("Id");
                    if (idProp != null) brandId = Convert.ToInt32(idProp.GetValue(CmbBrand.SelectedItem));
                }

                // Every parameter is appended with a trailing "&", which `TrimEnd` removes. With
                // no filters the URL keeps a bare "?".
                string url = "/api/cost-gross-profit?";
                if (storeId > 0) url += $"storeId={storeId}&";
                if (categoryId > 0) url += $"categoryId={categoryId}&";
                if (brandId > 0) url += $"brandId={brandId}&";
                if (!string.IsNullOrEmpty(startDate)) url += $"startDate={startDate}&";
                if (!string.IsNullOrEmpty(endDate)) url += $"endDate={endDate}&";
                // 商品筛选：优先精确选中，否则按关键词模糊
                if (PfbProduct.SelectedProductId > 0)
                    url += $"productId={PfbProduct.SelectedProductId}&";
                else
                {
                    // An exact product selection takes priority, and the typed keyword is sent,
                    // URL-escaped, only when no product id is selected.
                    var kw = PfbProduct.KeywordText;
                    if (!string.IsNullOrEmpty(kw))
                        url += $"productKeyword={System.Uri.EscapeDataString(kw)}&";
                }

                // Parsing happens before `_details.Clear()`, so a request or parse failure leaves
                // the previous rows on screen.
                var response = await ApiHelper.GetAsync(url.TrimEnd('&'));
                var json = JObject.Parse(response);
                var data = json["data"] as JArray;

                _details.Clear();
                double totalCost = 0, totalSales = 0, totalProfit = 0;

                if (data != null)
                {
                    foreach (var item in data)
                    {
                        // Direction "out" takes the output quantity and amount. Any other value,
                        // including a missing one, takes the income fields into the same
                        // properties.
                        string direction = item.Value<string>("direction") ?? "";
                        var row = new DetailRow
                        {
                            DocumentNo = item.Value<string>("documentNo") ?? "",
                            Direction = direction,
                            ProductName = item.Value<string>("productName") ?? "",
                            Barcode = item.Value<string>("barcode") ?? "",
                            Unit = item.Value<string>("unit") ?? "",
                            StoreName = item.Value<string>("storeName") ?? "",
                            CostQuantity = direction == "out" ? (item.Value<double?>("outputQuantity") ?? 0) : (item.Value<double?>("incomeQuantity") ?? 0),
                            OutputAmount = direction == "out" ? (item.Value<double?>("outputAmount") ?? 0) : (item.Value<double?>("incomeAmount") ?? 0),
                            SalesAmount = item.Value<double?>("salesAmount") ?? 0,
                            GrossProfit = item.Value<double?>("grossProfit") ?? 0,
                            GrossMargin = item.Value<double?>("grossMargin") ?? 0,
                            CreatedAt = item.Value<string>("createdAt") ?? ""
                        };
                        _details.Add(row);
                        // The cost total sums `OutputAmount`, which holds the income amount for
                        // non-"out" rows.
                        totalCost += row.OutputAmount;
                        totalSales += row.SalesAmount;
                        totalProfit += row.GrossProfit;
                    }
                }

                // 加汇总行
                var totalMargin = totalSales > 0 ? (totalProfit / totalSales * 100) : 0;
                // The total margin is a percentage, for example profit 50 on sales 200 gives 25.
                // It is 0 when sales are 0 or negative. The row count in ProductName is read
                // before this row is added, so it equals the data row count.
                _details.Add(new DetailRow
                {
                    DocumentNo = "合计",
                    ProductName = $"共 {_details.Count} 条",
                    CostQuantity = 0,
                    OutputAmount = totalCost,
                    SalesAmount = totalSales,
                    GrossProfit = totalProfit,
                    GrossMargin = totalMargin,
                    CreatedAt = ""
                });

                // `Count - 1` excludes the total row just added.
                TxtSummary.Text = $"共 {_details.Count - 1} 条，成本 ¥{totalCost:F2}，销售 ¥{totalSales:F2}";
                TxtGrossSummary.Text = $"毛利 ¥{totalProfit:F2}  毛利率 {totalMargin:F1}%";

                // 刷新分页
                Pager.Reset();
                // The pager re-queries its total delegate, which also excludes the total row, and
                // then invokes the slicing callback to rebind the grid.
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This is true only before any successful load. After a load with no data the
                // total row is still present, so the export produces a header-only file.
                if (_details.Count == 0)
                {
                    MessageBox.Show("暂无数据可导出");
                    return;
                }

                var dialog = new SaveFileDialog
                {
                    Filter = "CSV文件|*.csv",
                    FileName = "零售毛利明细_" + DateTime.Now.ToString("yyyyMMdd")
                };

                if (dialog.ShowDialog() == true)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("单号,类型,商品,条码,单位,门店,发出数量,发出金额,销售金额,毛利,毛利率,时间");
                    int total = _details.Count;
                    foreach (var r in _details)
                    {
                        // Rows are recognised as the total by document number, so any data row
                        // with that exact number is also omitted.
                        if (r.DocumentNo == "合计") continue;
                        sb.AppendLine($"{ListColumnSettings.Csv(r.DocumentNo)},{r.DirectionDisplay},{ListColumnSettings.Csv(r.ProductName)},{ListColumnSettings.Csv(r.Barcode)},{ListColumnSettings.Csv(r.Unit)},{ListColumnSettings.Csv(r.StoreName)},{r.CostQuantity:F2},{r.OutputAmount:F2},{r.SalesAmount:F2},{r.GrossProfit:F2},{r.GrossMargin:F1}%,{ListColumnSettings.Csv(r.CreatedAt)}");
                    }
                    // `total > 1` means at least one data row exists. The leading empty fields
                    // align the totals under the output amount, sales, profit and margin columns,
                    // and the trailing comma leaves the time column empty.
                    if (total > 1)
                    {
                        var summary = _details[_details.Count - 1];
                        sb.AppendLine($"合计,,,,,,,{summary.OutputAmount:F2},{summary.SalesAmount:F2},{summary.GrossProfit:F2},{summary.GrossMargin:F1}%,");
                    }
                    File.WriteAllText(dialog.FileName, "\uFEFF" + sb.ToString(), Encoding.UTF8);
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

        /// <summary>数据行模型</summary>
        public class DetailRow
        {
            public string DocumentNo { get; set; }
            public string Direction { get; set; }
            /// <summary>
            /// Every value other than "out" shows as inbound, including the null Direction of the
            /// total row.
            /// </summary>
            public string DirectionDisplay => Direction == "out" ? "出库" : "入库";
            public string ProductName { get; set; }
            public string Barcode { get; set; }
            public string Unit { get; set; }
            public string StoreName { get; set; }
            /// <summary>
            /// Holds either the output or the income quantity depending on Direction, and 0 on the
            /// total row.
            /// </summary>
            public double CostQuantity { get; set; }
            public double OutputAmount { get; set; }
            public double SalesAmount { get; set; }
            public double GrossProfit { get; set; }
            public double GrossMargin { get; set; }
            /// <summary>
            /// Shows "-" when sales are zero, otherwise one decimal, for example 12.345 becomes
            /// "12.3%".
            /// </summary>
            public string GrossMarginDisplay => SalesAmount == 0 ? "-" : $"{GrossMargin:F1}%";
            public string CreatedAt { get; set; }
        }
    }
}
