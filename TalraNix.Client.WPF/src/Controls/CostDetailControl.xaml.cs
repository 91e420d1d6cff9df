/*
 * Shows a filterable, paged list of cost-ledger entries with summary totals and CSV export. On
 * Loaded it fills the store, category and brand combos in turn, each with an all entry tagged 0,
 * then runs LoadData. LoadData turns the chosen filters into query parameters, rebuilds _details
 * from the response, sums the incoming and outgoing figures and resets the pager, which shows
 * slices of _details. Export writes every row of _details, not just the visible page.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CostDetailControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Full result of the last search; the grid shows a slice of it chosen by the pager, while
        /// the totals and the export use the whole list.
        /// </summary>
        private ObservableCollection<CostDetailItem> _details = new ObservableCollection<CostDetailItem>();

        public CostDetailControl()
        {
            InitializeComponent();

            DgCostDetails.ItemsSource = _details;
            // The pager reads the count and swaps ItemsSource for a page slice: with page 3 of
            // size 20, Skip 40 and Take 20 give items 41 to 60.
            Pager.Attach(() => _details.Count, (page, size) =>
            {
                DgCostDetails.ItemsSource = _details.Skip((page - 1) * size).Take(size).ToList();
            });

            // Both dates start at today, so the first load covers only today's entries.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            Loaded += CostDetailControl_Loaded;
        }

        /// <summary>
        /// The combos have to be filled before LoadData reads their selections. The handler has no
        /// guard, so every Loaded event refills them, resets them to the all entry and reloads.
        /// </summary>
        private async void CostDetailControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadStores();
            await LoadCategories();
            await LoadBrands();
            await LoadData();
        }

        private void BtnDateToday_Click(object s, RoutedEventArgs e) { QuickDateHelper.Highlight(s); DpStart.SelectedDate = DateTime.Today; DpEnd.SelectedDate = DateTime.Today; }
        private void BtnDateWeek_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var now = DateTime.Today;
            // The week starts on Monday: Sunday's 0 becomes 7, so on Wednesday (3) the start is
            // two days back and on Sunday it is six days back.
            int dw = (int)now.DayOfWeek;
            if (dw == 0) dw = 7;
            DpStart.SelectedDate = now.AddDays(-(dw - 1)); DpEnd.SelectedDate = now;
        }
        private void BtnDateMonth_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var now = DateTime.Today;
            DpStart.SelectedDate = new DateTime(now.Year, now.Month, 1); DpEnd.SelectedDate = now;
        }
        private void BtnDateYear_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var now = DateTime.Today;
            DpStart.SelectedDate = new DateTime(now.Year, 1, 1); DpEnd.SelectedDate = now;
        }

        private async System.Threading.Tasks.Task LoadStores()
        {
            try
            {
                var body = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                // Parsed only so that malformed JSON throws into the catch, which swallows it and
                // leaves the combo as it was.
                JObject.Parse(body);

                CmbStore.Items.Clear();
                CmbStore.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                var filtered = StorePermissionHelper.ParseAndFilter(body, "view", false);
                foreach (var item in filtered)
                {
                    CmbStore.Items.Add(new ComboBoxItem
                    {
                        Content = item.Value<string>("name") ?? "",
                        Tag = item.Value<int?>("id")?.ToString() ?? "0"
                    });
                }

                // The all entry counts as one item, so the combo is enabled only when at least two
                // real stores remain after filtering.
                CmbStore.IsEnabled = CmbStore.Items.Count > 2;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadCategories()
        {
            try
            {
                var body = await ApiHelper.GetAsync("/api/categories", 10000);
                var obj = JObject.Parse(body);
                // A missing or non-array data field gives an empty list, which leaves only the all
                // entry.
                var data = obj["data"] as JArray ?? new JArray();

                CmbCategory.Items.Clear();
                CmbCategory.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var item in data)
                {
                    CmbCategory.Items.Add(new ComboBoxItem
                    {
                        Content = item.Value<string>("name") ?? "",
                        Tag = item.Value<int?>("id")?.ToString() ?? "0"
                    });
                }
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadBrands()
        {
            try
            {
                var body = await ApiHelper.GetAsync("/api/brands", 10000);
                var obj = JObject.Parse(body);
                var data = obj["data"] is JArray ? (JArray)obj["data"] : new JArray();

                CmbBrand.Items.Clear();
                CmbBrand.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var item in data)
                {
                    CmbBrand.Items.Add(new ComboBoxItem
                    {
                        Content = item.Value<string>("name") ?? "",
                        Tag = item.Value<int?>("id")?.ToString() ?? "0"
                    });
                }
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            try
            {
                // A Tag of 0, or one that does not parse, leaves the id at 0, which means no
                // filter because only positive ids become parameters.
                int storeId = 0;
                if (CmbStore.SelectedItem is ComboBoxItem storeItem && storeItem.Tag != null)
                    int.TryParse(storeItem.Tag.ToString(), out storeId);

                int categoryId = 0;
                if (CmbCategory.SelectedItem is ComboBoxItem catItem && catItem.Tag != null)
                    int.TryParse(catItem.Tag.ToString(), out categoryId);

                int brandId = 0;
                if (CmbBrand.SelectedItem is ComboBoxItem brandItem && brandItem.Tag != null)
                    int.TryParse(brandItem.Tag.ToString(), out brandId);

                var docType = "";
                // The document type is picked by its displayed label and mapped back to the server
                // code. The all label, or a label not in the map, sends no type filter, so this
                // map has to match DocumentTypeText in CostDetailItem.
                if (CmbDocType.SelectedItem is ComboBoxItem docItem && docItem.Content.ToString() != "全部")
                {
                    var typeMap = new Dictionary<string, string>
                    {
                        {"采购入库", "purchase"},
                        {"采购退货", "purchase_return"},
                        {"调拨入库", "transfer_in"},
                        {"调拨出库", "transfer_out"},
                        {"配送入库", "delivery_in"},
                        {"配送出库", "delivery_out"},
                        {"零售", "retail"},
                        {"零售退货", "retail_return"},
                        {"盘盈", "stocktake_gain"},
                        {"盘亏", "stocktake_loss"},
                        {"库存调整", "adjustment"},
                        {"报损", "damage"},
                        {"日清单", "day_clear"},
                        {"成本调价", "cost_adjust"}
                    };
                    var dm = docItem.Content.ToString();
                    if (typeMap.ContainsKey(dm))
                        docType = typeMap[dm];
                }

                var startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                // The typed keyword is sent only when no product is selected; a chosen product
                // goes out as productId instead.
                var keyword = PfbProduct.SelectedProductId > 0 ? "" : PfbProduct.KeywordText;

                // Parameters are joined with &, so store 3 with type retail gives
                // "/api/cost/details?storeId=3&documentType=retail"; with no filters the URL ends
                // with a bare ?.
                var url = "/api/cost/details?";
                var queryParams = new System.Collections.Generic.List<string>();
                if (storeId > 0) queryParams.Add("storeId=" + storeId);
                if (categoryId > 0) queryParams.Add("categoryId=" + categoryId);
                if (brandId > 0) queryParams.Add("brandId=" + brandId);
                if (PfbProduct.SelectedProductId > 0) queryParams.Add("productId=" + PfbProduct.SelectedProductId);
                if (!string.IsNullOrEmpty(docType)) queryParams.Add("documentType=" + docType);
                if (!string.IsNullOrEmpty(startDate)) queryParams.Add("startDate=" + startDate);
                if (!string.IsNullOrEmpty(endDate)) queryParams.Add("endDate=" + endDate);
                // Only the keyword is URL-escaped; the other values are numbers, fixed codes or
                // yyyy-MM-dd dates.
                if (!string.IsNullOrEmpty(keyword)) queryParams.Add("keyword=" + Uri.EscapeDataString(keyword));
                if (ChkDayClear.IsChecked == true) queryParams.Add("dayClear=1");

                var body = await ApiHelper.GetAsync(url + string.Join("&", queryParams), 30000);

                var obj = JObject.Parse(body);
                var list = obj["data"] as JArray ?? new JArray();

                // _details is cleared only after the response parses, so a failed search keeps the
                // previous list and shows an error.
                _details.Clear();
                double totalIncomeQty = 0, totalIncomeAmt = 0, totalOutputQty = 0, totalOutputAmt = 0;
                foreach (var item in list)
                {
                    var d = new CostDetailItem
                    {
                        Id = ApiHelper.SafeGetInt(item, "id", 0),
                        DocumentType = item.Value<string>("documentType") ?? "",
                        StoreName = item.Value<string>("storeName") ?? "",
                        ProductCode = item.Value<string>("productCode") ?? "",
                        ProductName = item.Value<string>("productName") ?? "",
                        Barcode = item.Value<string>("barcode") ?? "",
                        Unit = item.Value<string>("unit") ?? "",
                        DocumentNo = item.Value<string>("documentNo") ?? "",
                        Direction = item.Value<string>("direction") ?? "",
                        BeginQuantity = item.Value<double?>("beginQuantity") ?? 0,
                        BeginAmount = item.Value<double?>("beginAmount") ?? 0,
                        IncomeQuantity = item.Value<double?>("incomeQuantity") ?? 0,
                        IncomePrice = item.Value<double?>("incomePrice") ?? 0,
                        IncomeAmount = item.Value<double?>("incomeAmount") ?? 0,
                        OutputQuantity = item.Value<double?>("outputQuantity") ?? 0,
                        OutputPrice = item.Value<double?>("outputPrice") ?? 0,
                        OutputAmount = item.Value<double?>("outputAmount") ?? 0,
                        EndQuantity = item.Value<double?>("endQuantity") ?? 0,
                        EndAmount = item.Value<double?>("endAmount") ?? 0,
                        AvgCostPrice = item.Value<double?>("avgCostPrice") ?? 0,
                        CreatedAt = item.Value<string>("createdAt") ?? ""
                    };
                    _details.Add(d);

                    // The totals cover every returned row, not just the current page.
                    totalIncomeQty += d.IncomeQuantity;
                    totalIncomeAmt += d.IncomeAmount;
                    totalOutputQty += d.OutputQuantity;
                    totalOutputAmt += d.OutputAmount;
                }

                TxtIncomeQtySummary.Text = totalIncomeQty.ToString("F2");
                TxtOutputQtySummary.Text = totalOutputQty.ToString("F2");
                TxtOutputAmtSummary.Text = totalOutputAmt.ToString("F2");
                // The pager is reset and refreshed after the rebuild because both of its callbacks
                // read _details.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("加载数据失败: " + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            await LoadData();
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The check and the export use the whole _details list from the last search, not
                // the page on screen.
                if (_details.Count == 0)
                {
                    System.Windows.MessageBox.Show("暂无数据可导出");
                    return;
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV文件 (*.csv)|*.csv",
                    FileName = $"成本明细_{DateTime.Now:yyyyMMddHHmmss}.csv"
                };

                if (dlg.ShowDialog() == true)
                {
                    var sb = new System.Text.StringBuilder();
                    // The text begins with U+FEFF, the byte order mark.
                    sb.Append('\uFEFF');
                    sb.AppendLine("单据类型,单号,门店,商品编码,商品名称,条码,单位,期初数量,期初金额,收入数量,收入单价,收入金额,发出数量,发出单价,发出金额,期末数量,期末金额,平均成本价,时间");

                    foreach (var d in _details)
                    {
                        // Text fields are quoted with inner quotes doubled, so a name like a "b" c
                        // is written as "a ""b"" c". Numbers are unquoted with two decimals,
                        // including the average cost, and the document type is exported as its
                        // label.
                        sb.AppendLine($"\"{d.DocumentTypeText?.Replace("\"", "\"\"")}\",\"{d.DocumentNo?.Replace("\"", "\"\"")}\",\"{d.StoreName?.Replace("\"", "\"\"")}\",\"{d.ProductCode?.Replace("\"", "\"\"")}\",\"{d.ProductName?.Replace("\"", "\"\"")}\",\"{d.Barcode?.Replace("\"", "\"\"")}\",\"{d.Unit?.Replace("\"", "\"\"")}\",{d.BeginQuantity:F2},{d.BeginAmount:F2},{d.IncomeQuantity:F2},{d.IncomePrice:F2},{d.IncomeAmount:F2},{d.OutputQuantity:F2},{d.OutputPrice:F2},{d.OutputAmount:F2},{d.EndQuantity:F2},{d.EndAmount:F2},{d.AvgCostPrice:F2},\"{d.CreatedAt?.Replace("\"", "\"\"")}\"");
                    }

                    // Any I/O failure, such as a file held open by another program, lands in the
                    // catch and is shown.
                    System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    System.Windows.MessageBox.Show("导出成功！");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("导出失败: " + ex.Message);
            }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadData();
        }

        /// <summary>
        /// Empty, so a theme switch changes nothing in this control.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
