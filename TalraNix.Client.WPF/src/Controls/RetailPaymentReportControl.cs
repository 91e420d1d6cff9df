/*
 * Shows a retail report that totals sales by payment method, in a grid with a summary line, and
 * can save the grid as a CSV file. The constructor fills the store and cashier filters from the
 * API and sets a default date range. The quick-date buttons set the two date pickers and then call
 * the same query handler as the query button. The query fetches rows into a DataTable whose
 * DefaultView becomes the grid's ItemsSource. Export reads that view back, so the grid must hold
 * query results before anything can be saved.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Helpers;
using TalraNix.Client.WPF.Views;
using Microsoft.Win32;

namespace TalraNix.Client.WPF.Controls
{
    public partial class RetailPaymentReportControl : UserControl
    {
        /// <summary>
        /// LoadStores and LoadCashiers are async void, so each starts its request and returns at
        /// its first await. The date range is therefore set before either combo box is filled, and
        /// the combo boxes fill in later as their responses arrive.
        /// </summary>
        public RetailPaymentReportControl()
        {
            InitializeComponent();
            LoadStores();
            LoadCashiers();
            SetDefaultDateRange();
            Loaded += RetailPaymentReportControl_Loaded;
        }

        /// <summary>
        /// Reads the host window's private _isDarkMode field by reflection. If the control is not
        /// hosted in a MainWindow, or the field cannot be found, no theme is applied.
        /// </summary>
        private void RetailPaymentReportControl_Loaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                var field = mainWindow.GetType().GetField("_isDarkMode",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null)
                {
                    bool isDark = (bool)field.GetValue(mainWindow);
                    ApplyTheme(isDark);
                }
            }
        }

        /// <summary>
        /// Sets the range from the first of the current month to today, so on the 17th it covers
        /// the 1st to the 17th. The time of day in DateTime.Now has no effect, because the query
        /// sends only the yyyy-MM-dd part.
        /// </summary>
        private void SetDefaultDateRange()
        {
            var today = DateTime.Now;
            var firstDay = new DateTime(today.Year, today.Month, 1);
            StartDatePicker.SelectedDate = firstDay;
            EndDatePicker.SelectedDate = today;
        }

        /// <summary>
        /// The store list is taken from StorePermissionHelper.ParseAndFilter on the raw response,
        /// not from the parsed object. If success is false, nothing is added, SelectedItem stays
        /// null, and the query then falls back to storeId "0".
        /// </summary>
        private async void LoadStores()
        {
            try
            {
                var response = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var result = Newtonsoft.Json.Linq.JObject.Parse(response);

                if (result.Value<bool>("success"))
                {
                    var stores = TalraNix.Client.WPF.Services.StorePermissionHelper.ParseAndFilter(response, "view", false);

                    StoreComboBox.Items.Clear();
                    // The first entry always has Tag "0", which the query sends as storeId when no
                    // single store is chosen.
                    StoreComboBox.Items.Add(new ComboBoxItem { Content = "全部门店", Tag = "0" });

                    foreach (var store in stores)
                    {
                        StoreComboBox.Items.Add(new ComboBoxItem
                        {
                            Content = store["name"]?.ToString() ?? "",
                            Tag = store["id"]?.ToString() ?? "0"
                        });
                    }

                    StoreComboBox.SelectedIndex = 0;
                    // More than two items means the all-stores entry plus at least two stores.
                    // With one permitted store the box is locked on index 0.
                    StoreComboBox.IsEnabled = StoreComboBox.Items.Count > 2;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载门店失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Accounts show displayName, then username, then an empty string.
        /// </summary>
        private async void LoadCashiers()
        {
            try
            {
                var response = await ApiHelper.GetAsync("/api/accounts", 10000);
                var result = Newtonsoft.Json.Linq.JObject.Parse(response);

                if (result.Value<bool>("success"))
                {
                    CashierComboBox.Items.Clear();

                    var allItem = new ComboBoxItem { Content = "全部收银员", Tag = "0" };
                    CashierComboBox.Items.Add(allItem);

                    var accounts = result["data"] as Newtonsoft.Json.Linq.JArray;
                    if (accounts != null)
                    {
                        foreach (var account in accounts)
                        {
                            var displayName = account["displayName"]?.ToString() ?? account["username"]?.ToString() ?? "";
                            var item = new ComboBoxItem
                            {
                                Content = displayName,
                                Tag = account["id"].ToString()
                            };
                            CashierComboBox.Items.Add(item);
                        }
                    }

                    CashierComboBox.SelectedIndex = 0;
                }
            }
            catch
            {
                CashierComboBox.Items.Clear();
                CashierComboBox.Items.Add(new ComboBoxItem { Content = "全部收银员", Tag = "0" });
                CashierComboBox.SelectedIndex = 0;
            }
        }

        private void BtnToday_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Now;
            StartDatePicker.SelectedDate = today;
            EndDatePicker.SelectedDate = today;
            // QueryButton_Click is async void, so this call returns at its first await and the
            // query finishes in the background.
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
            // DayOfWeek runs from Sunday = 0 to Saturday = 6. On a Wednesday (3) this adds -3 + 1
            // = -2 days, which lands on Monday. On a Sunday it would add +1 and give the next
            // Monday, which is why the next line steps back six days instead.
            var monday = today.AddDays(-(int)today.DayOfWeek + 1);
            if (today.DayOfWeek == DayOfWeek.Sunday) monday = today.AddDays(-6);
            StartDatePicker.SelectedDate = monday;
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
            // Only the year and month of lastMonth are used. In March, for example, the range runs
            // from February 1 to February 28, or to the 29th in a leap year, as DaysInMonth
            // reports.
            var lastMonth = today.AddMonths(-1);
            StartDatePicker.SelectedDate = new DateTime(lastMonth.Year, lastMonth.Month, 1);
            EndDatePicker.SelectedDate = new DateTime(lastMonth.Year, lastMonth.Month, DateTime.DaysInMonth(lastMonth.Year, lastMonth.Month));
            QueryButton_Click(sender, e);
        }

        private async void QueryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button stays disabled until the finally block, which blocks overlapping
                // clicks on it. The quick-date buttons call the handler directly and are not
                // blocked this way.
                QueryButton.IsEnabled = false;
                QueryButton.Content = "查询中...";

                // A cleared picker sends an empty date parameter. The store and cashier Tags are
                // put into the URL without escaping, because they come from ids the control set
                // itself.
                var startDate = StartDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var endDate = EndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var storeId = (StoreComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0";
                var cashierId = (CashierComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0";

                var url = $"/api/reports/retail/paymethod?startDate={Uri.EscapeDataString(startDate)}&endDate={Uri.EscapeDataString(endDate)}&storeId={storeId}&cashierId={cashierId}";

                // 顺序：先等付款方式名称映射加载完，再取报表
                await PaymentMethodNames.RefreshAsync();
                var response = await ApiHelper.GetAsync(url, 10000);
                var result = Newtonsoft.Json.Linq.JObject.Parse(response);

                if (result.Value<bool>("success"))
                {
                    var data = result["data"] as Newtonsoft.Json.Linq.JArray;
                    // A missing or empty data array clears the grid, so Export then reports there
                    // is nothing to export.
                    if (data != null && data.Count > 0)
                    {
                        var dataTable = new DataTable();
                        dataTable.Columns.Add("storeName", typeof(string));
                        dataTable.Columns.Add("cashierName", typeof(string));
                        dataTable.Columns.Add("payMethod", typeof(string));
                        dataTable.Columns.Add("orderCount", typeof(int));
                        dataTable.Columns.Add("returnCount", typeof(int));
                        dataTable.Columns.Add("subtotalAmount", typeof(decimal));
                        dataTable.Columns.Add("discountAmount", typeof(decimal));
                        dataTable.Columns.Add("roundingAmount", typeof(decimal));
                        dataTable.Columns.Add("amount", typeof(decimal));
                        dataTable.Columns.Add("returnAmount", typeof(decimal));

                        foreach (var item in data)
                        {
                            var row = dataTable.NewRow();
                            row["storeName"] = item["storeName"]?.ToString() ?? "";
                            row["cashierName"] = item["cashierName"]?.ToString() ?? "";
                            // The server-supplied display name wins. Only when it is empty is the
                            // raw code turned into a label by ResolvePayMethodLabel.
                            var payMethodName = item["payMethodName"]?.ToString();
                            row["payMethod"] = string.IsNullOrEmpty(payMethodName)
                                ? ResolvePayMethodLabel(item["payMethod"]?.ToString() ?? "")
                                : payMethodName;
                            row["orderCount"] = item["orderCount"]?.Value<int>() ?? 0;
                            row["returnCount"] = item["returnCount"]?.Value<int>() ?? 0;
                            // The amount prefers actualAmount, then amount, then 0. The totals
                            // loop below uses the same fallback chain, so the summary agrees with
                            // the grid's amount column.
                            row["amount"] = item["actualAmount"]?.Value<decimal>() ?? item["amount"]?.Value<decimal>() ?? 0;
                            row["returnAmount"] = item["returnAmount"]?.Value<decimal>() ?? 0;
                            row["subtotalAmount"] = item["subtotalAmount"]?.Value<decimal>() ?? 0;
                            row["discountAmount"] = item["discountAmount"]?.Value<decimal>() ?? 0;
                            row["roundingAmount"] = item["roundingAmount"]?.Value<decimal>() ?? 0;
                            dataTable.Rows.Add(row);
                        }

                        DataGrid.ItemsSource = dataTable.DefaultView;

                        // The totals are summed again from the JSON rather than from the
                        // DataTable. Return amounts are left out of the summary text. For example,
                        // actual amounts of 100 and 50.5 show as ¥150.50 under the F2 format.
                        decimal totalAmount = 0;
                        int totalOrderCount = 0;
                        int totalReturnCount = 0;
                        decimal totalSubtotal = 0;
                        decimal totalDiscount = 0;
                        decimal totalRounding = 0;
                        foreach (var item in data)
                        {
                            totalAmount += item["actualAmount"]?.Value<decimal>() ?? item["amount"]?.Value<decimal>() ?? 0;
                            totalOrderCount += item["orderCount"]?.Value<int>() ?? 0;
                            totalReturnCount += item["returnCount"]?.Value<int>() ?? 0;
                            totalSubtotal += item["subtotalAmount"]?.Value<decimal>() ?? 0;
                            totalDiscount += item["discountAmount"]?.Value<decimal>() ?? 0;
                            totalRounding += item["roundingAmount"]?.Value<decimal>() ?? 0;
                        }
                        TxtSummary.Text = $"销售 {totalOrderCount} 笔，退货 {totalReturnCount} 笔；原价合计 ¥{totalSubtotal:F2}，优惠 ¥{totalDiscount:F2}，抹零 ¥{totalRounding:F2}，实收合计：¥{totalAmount:F2}";
                    }
                    else
                    {
                        DataGrid.ItemsSource = null;
                        TxtSummary.Text = "暂无数据";
                        MessageBox.Show("暂无数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // When the server reports failure, the grid keeps its previous results and
                    // only the error is shown.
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

        /// <summary>老单只存付款方式代码（cash_wechat 之类），没有名称列时走字面代码映射；纯中文名（卡券）退化返回即可。</summary>
        private static string ResolvePayMethodLabel(string raw)
        {
            // An empty code gets the fallback label. A string with any character above 127 is
            // treated as an already readable name and returned unchanged. A pure ASCII code such
            // as cash_wechat is looked up through PaymentMethodNames.GetName, whose mapping the
            // query refreshes before it fetches.
            if (string.IsNullOrEmpty(raw)) return "其他";
            // 纯中文（卡券等）直接返回
            foreach (var ch in raw) { if (ch > 127) return raw; }
            return TalraNix.Client.WPF.Services.PaymentMethodNames.GetName(raw);
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset restores the filters and the default range and clears the results, but does
            // not run a new query.
            StoreComboBox.SelectedIndex = 0;
            CashierComboBox.SelectedIndex = 0;
            SetDefaultDateRange();
            DataGrid.ItemsSource = null;
            TxtSummary.Text = "";
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Export depends on the query having set a DataView as ItemsSource. After a reset or
            // an empty result it is null and the export stops here.
            var dataView = DataGrid.ItemsSource as DataView;
            if (dataView == null || dataView.Count == 0)
            {
                MessageBox.Show("暂无数据可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"付款方式汇总报表_{DateTime.Now:yyyyMMdd_HHmmss}",
                    DefaultExt = ".csv",
                    Filter = "CSV 文件|*.csv"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    var sb = new System.Text.StringBuilder();
                    // The header order must match the field order in the AppendLine inside the
                    // loop below.
                    sb.AppendLine("门店,收银员,付款方式,销售笔数,退货笔数,原价合计,优惠,抹零,实收金额,退货金额");

                    // Enumerating the DataView yields rows in the view's current sort order, so
                    // any sorting applied through the grid carries into the file.
                    foreach (DataRowView row in dataView)
                    {
                        // Commas in the text fields are replaced with a full-width semicolon so
                        // that a name cannot split into extra CSV columns. Numeric fields are
                        // written as they are.
                        var storeName = row["storeName"].ToString().Replace(",", "；");
                        var cashierName = row["cashierName"].ToString().Replace(",", "；");
                        var payMethod = row["payMethod"].ToString().Replace(",", "；");
                        var orderCount = row["orderCount"];
                        var returnCount = row["returnCount"];
                        var subtotal = row["subtotalAmount"];
                        var discount = row["discountAmount"];
                        var rounding = row["roundingAmount"];
                        var amount = row["amount"];
                        var returnAmount = row["returnAmount"];
                        sb.AppendLine($"{storeName},{cashierName},{payMethod},{orderCount},{returnCount},{subtotal},{discount},{rounding},{amount},{returnAmount}");
                    }

                    // File.WriteAllText with Encoding.UTF8 writes a byte order mark before the
                    // text, which marks the file as UTF-8 for programs that open it and keeps the
                    // Chinese text readable.
                    File.WriteAllText(saveFileDialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    MessageBox.Show("导出成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
