/*
 * Shows each product's closing quantity, amount and weighted average cost as a paged grid,
 * filtered by store, category, brand and product, with totals and CSV export. When the control
 * loads, it fills the filter boxes from the API and then runs the first query. LoadData builds the
 * query from those filters, with no date range, maps each JSON row to a CostWeightedItem and sums
 * the closing columns. Pager shows one page of _items at a time, while the count label and the
 * export use every row.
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
    /// 加权平均成本表行数据
    /// </summary>
    public class CostWeightedItem
    {
        /// <summary>
        /// Text properties default to "" and are also set to "" from missing JSON fields, so the
        /// grid and the CSV never see null here.
        /// </summary>
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public double EndQuantity { get; set; }
        public double EndAmount { get; set; }
        public double AvgCostPrice { get; set; }
        /// <summary>
        /// Holds at most the first 16 characters of the server's lastDate string.
        /// </summary>
        public string LastDate { get; set; } = "";
    }

    /// <summary>
    /// 加权平均成本表 UserControl
    /// </summary>
    public partial class CostWeightedControl : UserControl
    {
        /// <summary>
        /// Holds the full result of the last query; the grid is given page slices of it by the
        /// pager callback.
        /// </summary>
        private ObservableCollection<CostWeightedItem> _items = new ObservableCollection<CostWeightedItem>();

        public CostWeightedControl()
        {
            InitializeComponent();
            DgData.ItemsSource = _items;

            // For page 2 with size 50 the slice skips 50 and takes rows 51–100; ToList copies it,
            // so the grid changes only when the pager calls back.
            Pager.Attach(() => _items.Count, (page, size) =>
            {
                DgData.ItemsSource = _items.Skip((page - 1) * size).Take(size).ToList();
            });

            // LoadFilters runs first so the combo boxes have their "全部" items selected before
            // LoadData reads their ids.
            Loaded += async (s, e) =>
            {
                await LoadFilters();
                await LoadData();
            };
        }

        /// <summary>
        /// Each box gets a "全部" item tagged "0", then one item per JSON entry, with a missing id
        /// mapped to "0". Errors are swallowed, so a failed request leaves the remaining boxes
        /// unfilled.
        /// </summary>
        private async Task LoadFilters()
        {
            try
            {
                var storeJson = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var storeArr = JObject.Parse(storeJson)["data"] as JArray ?? new JArray();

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
        /// Gives 0 for no selection, a null Tag or a non-numeric Tag, since TryParse leaves id at 0
        /// on failure.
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

        private async Task LoadData()
        {
            try
            {
                string url = $"/api/cost/weighted?storeId={GetSelectedId(CmbStore)}" +
                             $"&categoryId={GetSelectedId(CmbCategory)}" +
                             $"&brandId={GetSelectedId(CmbBrand)}";

                // A picked product id wins over the keyword, which is only sent when it is not
                // empty, and then URL-escaped.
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

                var json = await ApiHelper.GetAsync(url, 30000);
                var data = JObject.Parse(json)["data"] as JArray ?? new JArray();
                // Rows are cleared only after a successful parse, so an error keeps the old grid
                // and totals.
                _items.Clear();

                double totalQty = 0, totalAmt = 0;

                foreach (var item in data)
                {
                    var ci = new CostWeightedItem
                    {
                        ProductCode = item.Value<string>("productCode") ?? "",
                        ProductName = item.Value<string>("productName") ?? "",
                        Barcode = item.Value<string>("barcode") ?? "",
                        Unit = item.Value<string>("unit") ?? "",
                        EndQuantity = item.Value<double?>("endQuantity") ?? 0,
                        EndAmount = item.Value<double?>("endAmount") ?? 0,
                        AvgCostPrice = item.Value<double?>("avgCostPrice") ?? 0,
                        LastDate = (item.Value<string>("lastDate") ?? "").Length >= 16
                            ? item.Value<string>("lastDate").Substring(0, 16)
                            : item.Value<string>("lastDate") ?? ""
                    };
                    _items.Add(ci);
                    totalQty += ci.EndQuantity;
                    totalAmt += ci.EndAmount;
                }

                // The count covers all rows in _items, not just the current page.
                TxtCountSummary.Text = $"合计（共 {_items.Count} 种商品）";
                TxtEndQty.Text = totalQty.ToString("F2");
                TxtEndAmt.Text = totalAmt.ToString("F2");

                // Runs after the rebuild so the pager's count delegate reads the new total.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载失败: " + ex.Message);
            }
        }

        private async void BtnSearch_Click(object s, RoutedEventArgs e) => await LoadData();

        private void BtnExport_Click(object s, RoutedEventArgs e)
        {
            try
            {
                if (_items.Count == 0) { MessageBox.Show("暂无数据可导出"); return; }

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV文件 (*.csv)|*.csv",
                    FileName = $"成本加权表_{DateTime.Now:yyyyMMddHHmmss}.csv"
                };

                if (sfd.ShowDialog() == true)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // The byte-order mark lets spreadsheet programs read the file as UTF-8.
                    sb.Append('\uFEFF');
                    sb.AppendLine("商品编码,商品名称,条码,单位,期末数量,期末金额,加权平均成本,最后变动时间");
                    foreach (var item in _items)
                    {
                        // Average cost is written with four decimals, while quantities and amounts
                        // use two. Text fields, including LastDate, are quoted with inner quotes
                        // doubled.
                        sb.AppendLine($"\"{item.ProductCode?.Replace("\"", "\"\"")}\",\"{item.ProductName?.Replace("\"", "\"\"")}\",\"{item.Barcode?.Replace("\"", "\"\"")}\",\"{item.Unit?.Replace("\"", "\"\"")}\",{item.EndQuantity:F2},{item.EndAmount:F2},{item.AvgCostPrice:F4},\"{item.LastDate?.Replace("\"", "\"\"")}\"");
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
