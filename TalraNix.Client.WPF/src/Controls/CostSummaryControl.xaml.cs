/*
 * Shows a cost summary per product as a paged grid, with a date range and store, category, brand
 * and product filters, column totals and CSV export. When the control loads, it fills the three
 * filter combo boxes from the API and then runs the first query. LoadData builds the query string
 * from the current filter state, rebuilds _items from the JSON "data" array, and sums the income
 * and output columns into the total text blocks. The grid shows one page of _items at a time
 * through Pager, while the export writes every row in _items.
 */
using System;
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
    /// 成本汇总表 UserControl
    /// </summary>
    public partial class CostSummaryControl : UserControl
    {
        /// <summary>
        /// Holds every row of the last query result. The grid only ever sees a page-sized slice of
        /// it, and the export and the pager's count both read it in full.
        /// </summary>
        private ObservableCollection<CostSummaryItem> _items = new ObservableCollection<CostSummaryItem>();

        public CostSummaryControl()
        {
            InitializeComponent();
            // Binds the full collection until the pager first calls back with a page slice.
            DgData.ItemsSource = _items;

            // The first delegate gives the pager the total row count, and the second replaces
            // ItemsSource with one page. For example, page 3 with size 20 skips 40 rows and shows
            // rows 41–60. The slice is copied with ToList, so later changes to _items reach the
            // grid only when the pager calls back again.
            Pager.Attach(() => _items.Count, (page, size) =>
            {
                DgData.ItemsSource = _items.Skip((page - 1) * size).Take(size).ToList();
            });

            // The date range starts as the first day of the current month through today, which
            // matches what the month button sets.
            var today = DateTime.Today;
            DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1);
            DpEnd.SelectedDate = today;

            // Filters must load before data, because LoadData reads the combo selections; before
            // they load, GetSelectedId finds no selected item and returns 0.
            Loaded += async (s, e) =>
            {
                await LoadFilters();
                await LoadData();
            };
        }

        /// <summary>
        /// Fills the store, category and brand combo boxes in that order, each headed by a "全部"
        /// entry tagged "0" and preselected. The bare catch swallows every error, so a failed
        /// request leaves that box and any later ones empty or partly filled, and their ids then
        /// read as 0.
        /// </summary>
        private async Task LoadFilters()
        {
            try
            {
                var storeJson = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var storeArr = JObject.Parse(storeJson)["data"] as JArray ?? new JArray();

                // Tag "0" is the id sent when no specific store is chosen; items whose JSON id is
                // missing also get "0".
                CmbStore.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });

                foreach (var s in storeArr)
                {
                    CmbStore.Items.Add(new ComboBoxItem
                    {
                        Content = s.Value<string>("name"),
                        Tag = s.Value<int?>("id")?.ToString() ?? "0"
                    });
                }

                var catJson = await ApiHelper.GetAsync("/api/categories", 10000);
                var catArr = JObject.Parse(catJson)["data"] as JArray ?? new JArray();

                CmbCategory.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });

                foreach (var c in catArr)
                {
                    CmbCategory.Items.Add(new ComboBoxItem
                    {
                        Content = c.Value<string>("name"),
                        Tag = c.Value<int?>("id")?.ToString() ?? "0"
                    });
                }

                var brandJson = await ApiHelper.GetAsync("/api/brands", 10000);
                var brandData = JObject.Parse(brandJson)["data"];
                // Any non-array "data", including null, becomes an empty array, so only the "全部"
                // entry is added.
                var brandArr = brandData is JArray ? (JArray)brandData : new JArray();
                CmbBrand.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var b in brandArr)
                {
                    CmbBrand.Items.Add(new ComboBoxItem
                    {
                        Content = b.Value<string>("name"),
                        Tag = b.Value<int?>("id")?.ToString() ?? "0"
                    });
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Returns the numeric id kept as a string in the selected item's Tag. No selection, a null
        /// Tag or a Tag that does not parse all give 0, because TryParse sets id to 0 when it
        /// fails.
        /// </summary>
        private int GetSelectedId(ComboBox cmb)
        {
            var item = cmb.SelectedItem as ComboBoxItem;
            if (item?.Tag != null)
            {
                int.TryParse(item.Tag.ToString(), out int id);
                return id;
            }
            return 0;
        }

        /// <summary>
        /// Queries the summary endpoint with the current filters and rebuilds the grid, totals and
        /// pager; any failure shows a message box instead of throwing.
        /// </summary>
        private async Task LoadData()
        {
            try
            {
                string url = $"/api/cost/summary?storeId={GetSelectedId(CmbStore)}" +
                             $"&categoryId={GetSelectedId(CmbCategory)}" +
                             $"&brandId={GetSelectedId(CmbBrand)}";

                // Dates are sent as yyyy-MM-dd and left out of the query entirely when a picker is
                // cleared.
                if (DpStart.SelectedDate.HasValue)
                    url += $"&startDate={DpStart.SelectedDate.Value:yyyy-MM-dd}";
                if (DpEnd.SelectedDate.HasValue)
                    url += $"&endDate={DpEnd.SelectedDate.Value:yyyy-MM-dd}";

                // A picked product id takes precedence and the typed keyword is then ignored; the
                // keyword is URL-escaped so spaces and symbols survive the query string.
                if (PfbProduct.SelectedProductId > 0)
                {
                    url += $"&productId={PfbProduct.SelectedProductId}";
                }
                else
                {
                    var kw = PfbProduct.KeywordText;
                    if (!string.IsNullOrEmpty(kw))
                        url += $"&keyword={Uri.EscapeDataString(kw)}";
                }

                // This call uses a 30000 timeout, longer than the 10000 used for the filter lists.
                var json = await ApiHelper.GetAsync(url, 30000);
                var data = JObject.Parse(json)["data"] as JArray ?? new JArray();
                // Cleared only after the response has been parsed, so a failed request or
                // malformed JSON leaves the previous rows in place.
                _items.Clear();

                // Only the income and output columns are totalled; the begin, end and average cost
                // columns get no totals.
                double totalIncomeQty = 0, totalIncomeAmt = 0;
                double totalOutputQty = 0, totalOutputAmt = 0;

                foreach (var item in data)
                {
                    // Missing or null JSON fields become "" for text and 0 for numbers, so rows
                    // never carry nulls into the grid or the export.
                    var cs = new CostSummaryItem
                    {
                        ProductCode = item.Value<string>("productCode") ?? "",
                        ProductName = item.Value<string>("productName") ?? "",
                        Barcode = item.Value<string>("barcode") ?? "",
                        Unit = item.Value<string>("unit") ?? "",
                        BeginQuantity = item.Value<double?>("beginQuantity") ?? 0,
                        BeginAmount = item.Value<double?>("beginAmount") ?? 0,
                        IncomeQuantity = item.Value<double?>("incomeQuantity") ?? 0,
                        IncomeAmount = item.Value<double?>("incomeAmount") ?? 0,
                        OutputQuantity = item.Value<double?>("outputQuantity") ?? 0,
                        OutputAmount = item.Value<double?>("outputAmount") ?? 0,
                        EndQuantity = item.Value<double?>("endQuantity") ?? 0,
                        EndAmount = item.Value<double?>("endAmount") ?? 0,
                        AvgCostPrice = item.Value<double?>("avgCostPrice") ?? 0
                    };
                    _items.Add(cs);
                    totalIncomeQty += cs.IncomeQuantity;
                    totalIncomeAmt += cs.IncomeAmount;
                    totalOutputQty += cs.OutputQuantity;
                    totalOutputAmt += cs.OutputAmount;
                }

                // The totals are shown with two decimals, for example 1234.5 shows as "1234.50".
                TxtIncomeQty.Text = totalIncomeQty.ToString("F2");
                TxtIncomeAmt.Text = totalIncomeAmt.ToString("F2");
                TxtOutputQty.Text = totalOutputQty.ToString("F2");
                TxtOutputAmt.Text = totalOutputAmt.ToString("F2");

                // Runs after _items is fully rebuilt, so the pager's count delegate sees the new
                // row count.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载失败: " + ex.Message);
            }
        }

        private async void BtnSearch_Click(object s, RoutedEventArgs e) => await LoadData();

        /// <summary>
        /// The quick date buttons only set the pickers and highlight the clicked button; the new
        /// range takes effect on the next search.
        /// </summary>
        private void BtnDateToday_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var today = DateTime.Today;
            DpStart.SelectedDate = today;
            DpEnd.SelectedDate = today;
        }
        private void BtnDateWeek_Click(object s, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(s);
            var today = DateTime.Today;
            int dow = (int)today.DayOfWeek;
            // DayOfWeek counts Sunday as 0, so it is mapped to 7 to make weeks start on Monday. On
            // a Wednesday dow is 3 and the start is two days back; on a Sunday it is 7 and the
            // start is six days back.
            if (dow == 0) dow = 7;
            DpStart.SelectedDate = today.AddDays(-(dow - 1));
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

        private void BtnExport_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // Exports all rows of the last query, not just the visible page.
                if (_items.Count == 0) { MessageBox.Show("暂无数据可导出"); return; }

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV文件 (*.csv)|*.csv",
                    FileName = $"成本汇总_{DateTime.Now:yyyyMMddHHmmss}.csv"
                };

                if (sfd.ShowDialog() == true)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // A byte-order mark is written at the start of the text so that spreadsheet
                    // programs read the Chinese headers as UTF-8.
                    sb.Append('\uFEFF');
                    sb.AppendLine("商品编码,商品名称,条码,单位,期初数量,期初金额,收入数量,收入金额,发出数量,发出金额,期末数量,期末金额,平均成本价");
                    foreach (var item in _items)
                    {
                        // Text fields are quoted with inner quotes doubled, so commas or quotes in
                        // names do not break columns; numbers are written with two decimals.
                        sb.AppendLine($"\"{item.ProductCode?.Replace("\"", "\"\"")}\",\"{item.ProductName?.Replace("\"", "\"\"")}\",\"{item.Barcode?.Replace("\"", "\"\"")}\",\"{item.Unit?.Replace("\"", "\"\"")}\",{item.BeginQuantity:F2},{item.BeginAmount:F2},{item.IncomeQuantity:F2},{item.IncomeAmount:F2},{item.OutputQuantity:F2},{item.OutputAmount:F2},{item.EndQuantity:F2},{item.EndAmount:F2},{item.AvgCostPrice:F2}");
                    }
                    System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    MessageBox.Show("导出成功！");
                }
            }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message); }
        }

        /// <summary>响应主题切换（成本控件无需特殊处理）</summary>
        public void ApplyTheme(bool isDark) { }
    }
}
