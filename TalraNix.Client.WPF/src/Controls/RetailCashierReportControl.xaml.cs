/*
 * Shows a per-cashier retail sales report: it fills a store filter from the stores API, keeps a
 * start/end date range (quick buttons set common ranges and query at once), and on query builds a
 * DataTable from the report endpoint's JSON array for the grid plus a summary line of totals.
 * Export writes the rows currently bound to the grid to a CSV file, so it only has data after a
 * successful query. The grid's ItemsSource is the shared state between querying, resetting and
 * exporting.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class RetailCashierReportControl : System.Windows.Controls.UserControl
    {
        public RetailCashierReportControl()
        {
            InitializeComponent();
            // LoadStores is async void and is not awaited, so the default dates are set while the
            // store request may still be pending, and its errors surface only through its own
            // message box.
            LoadStores();
            SetDefaultDateRange();

            // 加载时应用当前主题
            this.Loaded += (s, e) =>
            {
                var mainWindow = Window.GetWindow(this) as Views.MainWindow;
                if (mainWindow != null)
                {
                    // The theme flag is read from MainWindow's private _isDarkMode field by
                    // reflection; if the field is absent or the control is not hosted in a
                    // MainWindow, no theme is applied.
                    var isDarkModeField = mainWindow.GetType().GetField("_isDarkMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (isDarkModeField != null)
                    {
                        var isDark = (bool)isDarkModeField.GetValue(mainWindow);
                        ApplyTheme(isDark);
                    }
                }
            };
        }

        /// <summary>
        /// The default range runs from the first of the current month to today, e.g. today the 15th
        /// gives the 1st through the 15th.
        /// </summary>
        private void SetDefaultDateRange()
        {
            var today = DateTime.Now;
            var monthStart = new DateTime(today.Year, today.Month, 1);

            StartDatePicker.SelectedDate = monthStart;
            EndDatePicker.SelectedDate = today;
        }

        private async void LoadStores()
        {
            try
            {
                var response = await ApiHelper.GetAsync("/api/stores?scope=view", timeoutMs: 10000);
                if (string.IsNullOrEmpty(response)) return;

                var result = JObject.Parse(response);
                // The raw response must report success with an array in data before the list is
                // rebuilt; otherwise the combo box keeps whatever items it had.
                if (result["success"]?.Value<bool>() == true && result["data"] is JArray)
                {
                    StoreComboBox.Items.Clear();
                    // Tag 0 stands for all stores and is sent as storeId=0 by the query.
                    StoreComboBox.Items.Add(new ComboBoxItem { Content = "所有门店", Tag = 0 });
                    var filtered = StorePermissionHelper.ParseAndFilter(response, "view");
                    foreach (var store in filtered)
                    {
                        StoreComboBox.Items.Add(new ComboBoxItem
                        {
                            Content = store["name"]?.Value<string>() ?? "",
                            Tag = store["id"]?.Value<int>() ?? 0
                        });
                    }
                    StoreComboBox.SelectedIndex = 0;
                    // The filter is enabled only when there is more than one real store, since the
                    // first item is the all-stores entry; with one store the user stays on all
                    // stores.
                    StoreComboBox.IsEnabled = StoreComboBox.Items.Count > 2;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载门店失败: " + ex.Message);
            }
        }

        private void BtnToday_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Now;
            StartDatePicker.SelectedDate = today;
            EndDatePicker.SelectedDate = today;
            QueryButton_Click(sender, e);
        }

        private void BtnYesterday_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var yesterday = DateTime.Now.AddDays(-1);
            StartDatePicker.SelectedDate = yesterday;
            EndDatePicker.SelectedDate = yesterday;
            QueryButton_Click(sender, e);
        }

        private void BtnThisWeek_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Now;
            // DayOfWeek numbers Sunday as 0, so for Monday to Saturday this steps back to Monday,
            // e.g. Wednesday (3) goes back 2 days.
            var weekStart = today.AddDays(-(int)today.DayOfWeek + 1);
            // On Sunday the formula would give the next day, so Monday is taken as six days back
            // instead.
            if ((int)today.DayOfWeek == 0) weekStart = today.AddDays(-6); // 如果是周日，则设为本周一

            StartDatePicker.SelectedDate = weekStart;
            EndDatePicker.SelectedDate = today;
            QueryButton_Click(sender, e);
        }

        private void BtnThisMonth_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Now;
            StartDatePicker.SelectedDate = new DateTime(today.Year, today.Month, 1);
            EndDatePicker.SelectedDate = today;
            QueryButton_Click(sender, e);
        }

        private void BtnLastMonth_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Now;
            // AddMonths handles the year change, e.g. in January this yields December of the
            // previous year, and DaysInMonth gives that month's last day (28 or 29 for February).
            var lastMonth = today.AddMonths(-1);
            StartDatePicker.SelectedDate = new DateTime(lastMonth.Year, lastMonth.Month, 1);
            EndDatePicker.SelectedDate = new DateTime(lastMonth.Year, lastMonth.Month, DateTime.DaysInMonth(lastMonth.Year, lastMonth.Month));
            QueryButton_Click(sender, e);
        }

        private async void QueryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is disabled while the request runs, which stops repeated clicks from
                // starting overlapping queries; the finally block always restores it.
                QueryButton.IsEnabled = false;
                QueryButton.Content = "查询中...";

                // A missing date is sent as an empty value instead of being defaulted here.
                var startDate = StartDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var endDate = EndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var selectedStore = StoreComboBox.SelectedItem as ComboBoxItem;
                var storeId = selectedStore?.Tag?.ToString() ?? "0";

                var url = $"/api/reports/retail/cashier?startDate={Uri.EscapeDataString(startDate)}&endDate={Uri.EscapeDataString(endDate)}&storeId={storeId}";
                var response = await ApiHelper.GetAsync(url);
                // A response that is not a JSON object makes Parse throw, which the catch below
                // reports as a query failure.
                var result = JObject.Parse(response);

                if (result["success"]?.Value<bool>() == true)
                {
                    var data = result["data"] as JArray;
                    if (data != null && data.Count > 0)
                    {
                        var dt = new DataTable();
                        dt.Columns.Add("storeName");
                        dt.Columns.Add("cashierName");
                        dt.Columns.Add("orderCount", typeof(int));
                        dt.Columns.Add("returnCount", typeof(int));
                        dt.Columns.Add("quantity", typeof(double));
                        dt.Columns.Add("amount", typeof(decimal));
                        dt.Columns.Add("actualAmount", typeof(decimal));

                        foreach (var item in data)
                        {
                            var row = dt.NewRow();
                            row["storeName"] = item["storeName"]?.ToString() ?? "";
                            row["cashierName"] = item["cashierName"]?.ToString() ?? "";
                            row["orderCount"] = item["orderCount"]?.Value<int>() ?? 0;
                            row["returnCount"] = item["returnCount"]?.Value<int>() ?? 0;
                            row["quantity"] = item["quantity"]?.Value<double>() ?? 0;
                            row["amount"] = item["amount"]?.Value<decimal>() ?? 0;
                            // Net received amount falls back to the gross amount when the server
                            // omits it, e.g. amount 100 with no actualAmount stores 100.
                            row["actualAmount"] = item["actualAmount"]?.Value<decimal>() ?? item["amount"]?.Value<decimal>() ?? 0;
                            dt.Rows.Add(row);
                        }

                        DataGrid.ItemsSource = dt.DefaultView;

                        // 统计
                        double totalQty = 0;
                        decimal totalAmount = 0;
                        int totalOrders = 0, totalReturns = 0;

                        // Totals are summed again from the JSON instead of the table, using the
                        // same defaults and the same actualAmount-to-amount fallback, so the
                        // summary matches the grid rows.
                        foreach (var item in data)
                        {
                            totalQty += item["quantity"]?.Value<double>() ?? 0;
                            totalAmount += item["actualAmount"]?.Value<decimal>() ?? item["amount"]?.Value<decimal>() ?? 0;
                            totalOrders += item["orderCount"]?.Value<int>() ?? 0;
                            totalReturns += item["returnCount"]?.Value<int>() ?? 0;
                        }

                        // The amount total is the net received total, while the amount column in
                        // the grid stays gross.
                        TxtSummary.Text = $"销售 {totalOrders} 笔，退货 {totalReturns} 笔，销售数量：{totalQty:F2}，实收合计：¥{totalAmount:F2}";
                    }
                    else
                    {
                        // An empty result clears the previous grid, so a later export reports no
                        // data.
                        DataGrid.ItemsSource = null;
                        TxtSummary.Text = "暂无数据";
                        MessageBox.Show("暂无数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    MessageBox.Show($"查询失败：{result["error"]?.ToString() ?? "未知错误"}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"查询失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                QueryButton.IsEnabled = true;
                QueryButton.Content = "查询";
            }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is the all-stores entry added by LoadStores; the store list itself is not
            // reloaded.
            StoreComboBox.SelectedIndex = 0;
            SetDefaultDateRange();
            DataGrid.ItemsSource = null;
            TxtSummary.Text = "";
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Export reads the DataView bound by the last query, so it reflects exactly the rows
            // on screen.
            var dataView = DataGrid.ItemsSource as DataView;
            if (dataView == null || dataView.Count == 0)
            {
                MessageBox.Show("暂无数据可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"收银员汇总报表_{DateTime.Now:yyyyMMdd_HHmmss}",
                    DefaultExt = ".csv",
                    Filter = "CSV 文件|*.csv"
                };

                if (dialog.ShowDialog() == true)
                {
                    var sb = new StringBuilder();
                    // The CSV has five columns; return count and net received amount are held in
                    // the table but are not written.
                    sb.AppendLine("门店,收银员,订单数,销售数量,销售金额");

                    foreach (DataRowView row in dataView)
                    {
                        // Commas in names are swapped for a full-width semicolon, so a name cannot
                        // split into extra CSV columns.
                        var storeName = row["storeName"].ToString().Replace(",", "；");
                        var cashierName = row["cashierName"].ToString().Replace(",", "；");
                        var orderCount = row["orderCount"];
                        var quantity = row["quantity"];
                        var amount = row["amount"];
                        sb.AppendLine($"{storeName},{cashierName},{orderCount},{quantity},{amount}");
                    }

                    // Encoding.UTF8 writes a byte-order mark before the text; any IO failure here
                    // is caught and shown as an export error.
                    File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBox.Show("导出成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 应用主题
        /// </summary>
        /// <param name="isDark">是否暗色主题</param>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
