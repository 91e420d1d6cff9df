/*
 * Shows a stock summary for each product over a date range, narrowed by store, category, brand and
 * product. On load, the three filter combo boxes are filled first, then data is fetched, so the
 * first request already finds an item selected in each box. LoadData pulls every matching row into
 * _items, adds up the in and out totals, and resets the pager. The pager callback then shows one
 * slice of _items in the grid. The date buttons only change the date pickers, so the search button
 * has to be pressed to reload, and export writes all of _items to CSV.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>库存汇总控件</summary>
    public partial class InventorySummaryControl : UserControl
    {
        /// <summary>
        /// Holds the full result of the last search, not only the visible page, so export and the
        /// totals cover every row.
        /// </summary>
        private ObservableCollection<InventorySummaryItem> _items = new();

        public InventorySummaryControl()
        {
            InitializeComponent();
            DgData.ItemsSource = _items;
            Pager.Attach(() => _items.Count, (page, size) =>
            {
                // Pages start at 1, so page 3 with size 20 skips 40 rows and shows rows 41 to 60.
                // The grid gets a copied list, so later changes to _items do not show until this
                // callback runs again.
                DgData.ItemsSource = _items.Skip((page - 1) * size).Take(size).ToList();
            });
            var today = DateTime.Today;
            // The default range runs from the first of the current month up to today.
            DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1);
            DpEnd.SelectedDate = today;
            Loaded += async (s, e) =>
            {
                await LoadFilters();
                await LoadData();
            };
        }

        /// <summary>
        /// Fetches stores, categories and brands one after another and puts a selected "全部" entry
        /// with Tag "0" at the top of each box. An entry with no id also gets Tag "0". Any failure
        /// is swallowed, so boxes that had not yet been filled stay empty.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFilters()
        {
            try
            {
                var stores = JObject.Parse(await ApiHelper.GetAsync("/api/stores?scope=view", 10000))["data"] as JArray ?? new JArray();
                CmbStore.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var s in stores)
                {
                    CmbStore.Items.Add(new ComboBoxItem { Content = s.Value<string>("name"), Tag = s.Value<int?>("id")?.ToString() ?? "0" });
                }

                var categories = JObject.Parse(await ApiHelper.GetAsync("/api/categories", 10000))["data"] as JArray ?? new JArray();
                CmbCategory.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var c in categories)
                {
                    CmbCategory.Items.Add(new ComboBoxItem { Content = c.Value<string>("name"), Tag = c.Value<int?>("id")?.ToString() ?? "0" });
                }

                var brands = JObject.Parse(await ApiHelper.GetAsync("/api/brands", 10000))["data"] as JArray ?? new JArray();
                CmbBrand.Items.Add(new ComboBoxItem { Content = "全部", Tag = "0", IsSelected = true });
                foreach (var b in brands)
                {
                    CmbBrand.Items.Add(new ComboBoxItem { Content = b.Value<string>("name"), Tag = b.Value<int?>("id")?.ToString() ?? "0" });
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when nothing is selected, when the Tag is null, or when the Tag is not an
        /// integer, because TryParse leaves id at 0 on failure. This gives the same value as the
        /// "全部" entry.
        /// </summary>
        private int GetSelectedId(ComboBox cmb)
        {
            if (cmb.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                int.TryParse(item.Tag.ToString(), out var id);
                return id;
            }
            return 0;
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            try
            {
                // All three ids are always sent, even when they are 0, while dates and product are
                // added only when set.
                var url = $"/api/inventory/summary?storeId={GetSelectedId(CmbStore)}&categoryId={GetSelectedId(CmbCategory)}&brandId={GetSelectedId(CmbBrand)}";
                if (DpStart.SelectedDate.HasValue) url += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
                if (DpEnd.SelectedDate.HasValue) url += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");
                // A chosen product id takes priority over typed text. The keyword is escaped, so
                // "a&b" is sent as "a%26b" and cannot split the query.
                if (PfbProduct.SelectedProductId > 0) url += $"&productId={PfbProduct.SelectedProductId}";
                else { var kw = PfbProduct.KeywordText; if (!string.IsNullOrEmpty(kw)) url += "&keyword=" + Uri.EscapeDataString(kw); }

                var data = JObject.Parse(await ApiHelper.GetAsync(url, 30000))["data"] as JArray ?? new JArray();
                _items.Clear();
                double totalIn = 0;
                double totalOut = 0;
                foreach (var r in data)
                {
                    var item = new InventorySummaryItem
                    {
                        ProductCode = r.Value<string>("productCode") ?? "",
                        ProductName = r.Value<string>("productName") ?? "",
                        Barcode = r.Value<string>("barcode") ?? "",
                        Unit = r.Value<string>("unit") ?? "",
                        BeginQuantity = r.Value<double?>("beginQuantity") ?? 0,
                        ChangeIn = r.Value<double?>("changeIn") ?? 0,
                        ChangeOut = r.Value<double?>("changeOut") ?? 0,
                        EndQuantity = r.Value<double?>("endQuantity") ?? 0,
                    };
                    _items.Add(item);
                    // The totals add up every row, not only the current page. For example, rows
                    // with ChangeIn 1.5 and 2 show "3.50".
                    totalIn += item.ChangeIn;
                    totalOut += item.ChangeOut;
                }

                TxtChangeIn.Text = totalIn.ToString("F2");
                TxtChangeOut.Text = totalOut.ToString("F2");
                // The pager is reset before the refresh, so a new result starts from the pager's
                // reset page and its count is read from the refilled _items.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            await LoadData();
        }

        private void BtnDateToday_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        /// <summary>
        /// Weeks start on Monday, so Sunday (0) is mapped to 7. On a Wednesday (3) the start is
        /// today minus 2 days; on a Sunday it is today minus 6.
        /// </summary>
        private void BtnDateWeek_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Today;
            int dayOfWeek = (int)today.DayOfWeek;
            if (dayOfWeek == 0) dayOfWeek = 7;
            DpStart.SelectedDate = today.AddDays(-(dayOfWeek - 1));
            DpEnd.SelectedDate = today;
        }

        private void BtnDateMonth_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Today;
            DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1);
            DpEnd.SelectedDate = today;
        }

        private void BtnDateYear_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Today;
            DpStart.SelectedDate = new DateTime(today.Year, 1, 1);
            DpEnd.SelectedDate = today;
        }

        /// <summary>
        /// Exports every loaded row, not just the visible page, and stops early when nothing has
        /// been loaded.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_items.Count == 0)
                {
                    MessageBox.Show("暂无数据可导出");
                    return;
                }

                var dlg = new SaveFileDialog
                {
                    Filter = "CSV文件 (*.csv)|*.csv",
                    FileName = $"库存汇总_{DateTime.Now:yyyyMMddHHmmss}.csv"
                };
                if (dlg.ShowDialog() != true) return;

                var sb = new StringBuilder();
                // The text starts with U+FEFF before the header line.
                sb.Append('\uFEFF');
                sb.AppendLine("商品编码,商品名称,条码,单位,期初数量,变动加,变动减,期末数量");
                foreach (var item in _items)
                {
                    // Text fields are quoted and inner quotes doubled, so ab"c becomes "ab""c".
                    // Quantities are written unquoted with two decimals.
                    sb.AppendLine($"\"{item.ProductCode.Replace("\"", "\"\"")}\",\"{item.ProductName.Replace("\"", "\"\"")}\",\"{item.Barcode.Replace("\"", "\"\"")}\",\"{item.Unit.Replace("\"", "\"\"")}\",{item.BeginQuantity:F2},{item.ChangeIn:F2},{item.ChangeOut:F2},{item.EndQuantity:F2}");
                }
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("导出成功！");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Switching themes has no effect here, because the body is empty.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }
}
