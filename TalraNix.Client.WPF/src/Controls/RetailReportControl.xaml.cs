/*
 * Drives a retail product-summary report screen. When the control loads, it fills the store,
 * category, brand, supplier and operator filters from the API, and each list starts with an "all"
 * entry whose id is 0. The quick-date and reset buttons set the date pickers and selections. A
 * query builds a URL from the filters, fetches rows, generates grid columns from the first row's
 * keys minus a hidden set, and binds a string DataTable. The fetched JArray is kept in
 * _currentData, which export reads to write a CSV, so export needs a successful, non-empty query
 * first.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class RetailReportControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the last query result that reached the grid-building step; it is reset to null
        /// when the server returns no rows, and BtnExport_Click reads it.
        /// </summary>
        private JArray _currentData;
        /// <summary>
        /// These collections are bound as ItemsSource in the constructor, so the load methods
        /// refill them in place instead of replacing the combo sources.
        /// </summary>
        private ObservableCollection<CategoryOption> _categories = new ObservableCollection<CategoryOption>();
        private ObservableCollection<BrandOption> _brands = new ObservableCollection<BrandOption>();
        private ObservableCollection<SupplierOption> _suppliers = new ObservableCollection<SupplierOption>();

        public RetailReportControl()
        {
            InitializeComponent();
            CategoryComboBox.ItemsSource = _categories;
            BrandComboBox.ItemsSource = _brands;
            SupplierComboBox.ItemsSource = _suppliers;
            // Filter loading and theming wait for Loaded because Window.GetWindow only finds a
            // window once the control sits in a window's tree.
            this.Loaded += RetailReportControl_Loaded;
        }

        private void RetailReportControl_Loaded(object sender, RoutedEventArgs e)
        {
            StartDatePicker.SelectedDate = DateTime.Today;
            EndDatePicker.SelectedDate = DateTime.Today;
            // These async void loaders return at their first await, so all five requests run at
            // once. Each fills its own combo whenever its response arrives, in no fixed order.
            LoadStores();
            LoadCategories();
            LoadBrands();
            LoadSuppliers();
            LoadOperators();

            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                // The main window's private dark-mode flag is read through reflection. If the host
                // is not a MainWindow, or the field is not found, no theme is applied.
                FieldInfo darkModeField = mainWindow.GetType().GetField("_isDarkMode", BindingFlags.Instance | BindingFlags.NonPublic);
                if (darkModeField != null)
                {
                    ApplyTheme((bool)darkModeField.GetValue(mainWindow));
                }
            }
        }

        /// <summary>
        /// Rebuilds the operator list from /api/accounts, with an "all" entry tagged 0 first. Each
        /// item's Tag holds the account id as a boxed int, which QueryButton_Click reads back as
        /// cashierId. Any exception from the request or the parse is swallowed, so the combo keeps
        /// whatever it held before.
        /// </summary>
        private async void LoadOperators()
        {
            try
            {
                var accounts = JObject.Parse(await ApiHelper.GetAsync("/api/accounts", 10000))["data"] as JArray;
                if (accounts == null)
                {
                    return;
                }
                OperatorComboBox.Items.Clear();
                OperatorComboBox.Items.Add(new ComboBoxItem { Content = "所有操作员", Tag = 0 });
                foreach (JToken account in accounts)
                {
                    OperatorComboBox.Items.Add(new ComboBoxItem
                    {
                        Content = account.Value<string>("username") ?? "",
                        Tag = ApiHelper.SafeGetInt(account, "id", 0)
                    });
                }
                OperatorComboBox.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the other loaders, this one checks the response's success flag and shows a
        /// message box on exceptions. The entries come from StorePermissionHelper.ParseAndFilter
        /// run on the same JSON, not from the data array directly.
        /// </summary>
        private async void LoadStores()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }
                JObject result = JObject.Parse(json);
                bool success = result["success"]?.Value<bool>() ?? false;
                if (success && result["data"] is JArray)
                {
                    StoreComboBox.Items.Clear();
                    StoreComboBox.Items.Add(new ComboBoxItem { Content = "所有门店", Tag = 0 });
                    foreach (JToken store in StorePermissionHelper.ParseAndFilter(json, "view", false))
                    {
                        StoreComboBox.Items.Add(new ComboBoxItem
                        {
                            Content = store["name"]?.Value<string>() ?? "",
                            Tag = store["id"]?.Value<int>() ?? 0
                        });
                    }
                    StoreComboBox.SelectedIndex = 0;
                    // The combo stays enabled only with two or more real stores. One store plus
                    // the "all" entry gives Count 2, so the combo is disabled and left at "all".
                    StoreComboBox.IsEnabled = StoreComboBox.Items.Count > 2;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载门店失败: " + ex.Message);
            }
        }

        /// <summary>
        /// The category, brand and supplier loaders share one pattern. Each clears its bound
        /// collection, adds id 0 as "all", appends each item's id and name, and selects the first
        /// entry. A missing data array returns early and keeps the old list; exceptions are
        /// swallowed.
        /// </summary>
        private async void LoadCategories()
        {
            try
            {
                var data = JObject.Parse(await ApiHelper.GetAsync("/api/categories", 10000))["data"] as JArray;
                if (data == null)
                {
                    return;
                }
                _categories.Clear();
                _categories.Add(new CategoryOption { Id = 0, Name = "全部分类" });
                foreach (JToken item in data)
                {
                    _categories.Add(new CategoryOption
                    {
                        Id = ApiHelper.SafeGetInt(item, "id", 0),
                        Name = item.Value<string>("name") ?? ""
                    });
                }
                CategoryComboBox.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        private async void LoadBrands()
        {
            try
            {
                var data = JObject.Parse(await ApiHelper.GetAsync("/api/brands", 10000))["data"] as JArray;
                if (data == null)
                {
                    return;
                }
                _brands.Clear();
                _brands.Add(new BrandOption { Id = 0, Name = "全部品牌" });
                foreach (JToken item in data)
                {
                    _brands.Add(new BrandOption
                    {
                        Id = ApiHelper.SafeGetInt(item, "id", 0),
                        Name = item.Value<string>("name") ?? ""
                    });
                }
                BrandComboBox.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        private async void LoadSuppliers()
        {
            try
            {
                var data = JObject.Parse(await ApiHelper.GetAsync("/api/suppliers", 10000))["data"] as JArray;
                if (data == null)
                {
                    return;
                }
                _suppliers.Clear();
                _suppliers.Add(new SupplierOption { Id = 0, Name = "全部供应商" });
                foreach (JToken item in data)
                {
                    _suppliers.Add(new SupplierOption
                    {
                        Id = ApiHelper.SafeGetInt(item, "id", 0),
                        Name = item.Value<string>("name") ?? ""
                    });
                }
                SupplierComboBox.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each quick-date button highlights itself through QuickDateHelper before setting the
        /// range. Every range ends today except yesterday and last month.
        /// </summary>
        private void BtnToday_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            StartDatePicker.SelectedDate = DateTime.Today;
            EndDatePicker.SelectedDate = DateTime.Today;
        }

        private void BtnYesterday_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            StartDatePicker.SelectedDate = DateTime.Today.AddDays(-1);
            EndDatePicker.SelectedDate = DateTime.Today.AddDays(-1);
        }

        private void BtnThisWeek_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            DayOfWeek dayOfWeek = DateTime.Today.DayOfWeek;
            // DayOfWeek numbers Sunday as 0, so Sunday is mapped to 6 to make Monday the week
            // start. For example, Wednesday (3) steps back 2 days, and Sunday steps back 6 to
            // Monday.
            int daysSinceMonday = dayOfWeek == DayOfWeek.Sunday ? 6 : (int)dayOfWeek - 1;
            StartDatePicker.SelectedDate = DateTime.Today.AddDays(-daysSinceMonday);
            EndDatePicker.SelectedDate = DateTime.Today;
        }

        private void BtnThisMonth_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            StartDatePicker.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            EndDatePicker.SelectedDate = DateTime.Today;
        }

        private void BtnLastMonth_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            DateTime firstOfThisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Stepping one day back from the 1st lands on the previous month's last day. This
            // handles different month lengths and rolls a January start back to December of the
            // prior year.
            DateTime lastOfPrevMonth = firstOfThisMonth.AddDays(-1);
            StartDatePicker.SelectedDate = new DateTime(lastOfPrevMonth.Year, lastOfPrevMonth.Month, 1);
            EndDatePicker.SelectedDate = lastOfPrevMonth;
        }

        /// <summary>
        /// Sends every filter as a query parameter, where 0 means no restriction, then rebuilds the
        /// grid from the response. A server-reported failure shows its message, an empty response
        /// returns silently, and any exception is shown as a query failure.
        /// </summary>
        private async void QueryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!StartDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
                {
                    MessageBox.Show("请选择开始日期和结束日期");
                    return;
                }

                string startDate = StartDatePicker.SelectedDate.Value.ToString("yyyy-MM-dd");
                string endDate = EndDatePicker.SelectedDate.Value.ToString("yyyy-MM-dd");
                // The store and operator combos hold ComboBoxItems whose Tag is a boxed int. A
                // missing selection or a non-int Tag becomes 0.
                int storeId = ((StoreComboBox.SelectedItem as ComboBoxItem)?.Tag as int?).GetValueOrDefault();
                object selected = CategoryComboBox.SelectedValue;
                // The other three combos hold option objects and are read through SelectedValue.
                // Any value that is not an int falls back to 0, which matches the "all" entries.
                int categoryId = selected is int ? (int)selected : 0;
                selected = BrandComboBox.SelectedValue;
                int brandId = selected is int ? (int)selected : 0;
                selected = SupplierComboBox.SelectedValue;
                int supplierId = selected is int ? (int)selected : 0;

                // Columns are cleared before the request, so a failed or empty query leaves the
                // grid with no defined columns.
                ReportDataGrid.Columns.Clear();

                int cashierId = ((OperatorComboBox.SelectedItem as ComboBoxItem)?.Tag as int?).GetValueOrDefault();
                string url = string.Format("/api/reports/retail/product?startDate={0}&endDate={1}&storeId={2}&categoryId={3}&brandId={4}&supplierId={5}&cashierId={6}",
                    startDate, endDate, storeId, categoryId, brandId, supplierId, cashierId);
                string json = await ApiHelper.GetAsync(url, 10000);
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }

                JObject result = JObject.Parse(json);
                bool success = result["success"]?.Value<bool>() ?? false;
                if (!success)
                {
                    MessageBox.Show(result["message"]?.Value<string>() ?? "查询失败");
                    return;
                }

                _currentData = result["data"] as JArray;
                // An empty array also resets _currentData to null, so export reports that there is
                // no data.
                if (_currentData == null || _currentData.Count == 0)
                {
                    MessageBox.Show("暂无数据");
                    _currentData = null;
                    return;
                }

                // The first row alone decides which columns exist, in what order, and how they are
                // aligned. Later rows are expected to carry the same keys.
                var firstRow = _currentData[0] as JObject;
                // Ids, refund fields and a few others are kept out of the visible columns. The
                // same set is repeated in BtnExport_Click, so the two must be changed together.
                var hiddenColumns = new HashSet<string>
                {
                    "storeId", "productId", "cashierId", "categoryId", "brandId", "supplierId", "summaryDate", "barcode",
                    "refundQuantity", "refundAmount", "refundCount", "refund", "退货数量", "退款金额", "退货金额"
                };

                var centerStyle = new Style(typeof(TextBlock));
                centerStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                centerStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));

                var rightStyle = new Style(typeof(TextBlock));
                rightStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
                rightStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));

                foreach (JProperty property in firstRow.Properties())
                {
                    if (hiddenColumns.Contains(property.Name))
                    {
                        continue;
                    }
                    // Alignment comes from the JSON token type in the first row: integers and
                    // floats are right-aligned, and everything else is centered.
                    bool isNumeric = property.Value.Type == JTokenType.Integer || property.Value.Type == JTokenType.Float;
                    var column = new DataGridTextColumn
                    {
                        Header = GetColumnDisplayName(property.Name),
                        Binding = new Binding(property.Name),
                        ElementStyle = isNumeric ? rightStyle : centerStyle
                    };
                    ReportDataGrid.Columns.Add(column);
                }

                // The table gets every key, hidden ones included, because each row assigns all its
                // properties by name. A later row with a key missing from the first row throws and
                // ends in the query-failure message. Columns added by name alone are string-typed,
                // so every value is stored as text.
                var table = new DataTable();
                foreach (JProperty property in firstRow.Properties())
                {
                    table.Columns.Add(property.Name);
                }

                foreach (JToken item in _currentData)
                {
                    DataRow row = table.NewRow();
                    foreach (JProperty property in (item as JObject).Properties())
                    {
                        // Payment-method fields are shown as PaymentMethodNames.GetName display
                        // names. Only the grid does this; export writes the raw values.
                        if (property.Name == "payMethod" || property.Name == "paymentMethod")
                        {
                            row[property.Name] = PaymentMethodNames.GetName(property.Value?.ToString() ?? "");
                        }
                        else
                        {
                            row[property.Name] = property.Value?.ToString() ?? "";
                        }
                    }
                    table.Rows.Add(row);
                }

                ReportDataGrid.ItemsSource = table.DefaultView;
            }
            catch (Exception ex)
            {
                MessageBox.Show("查询失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps API keys to display headers. The dictionary is rebuilt on every call, and any key
        /// not listed, such as a new server field, is returned unchanged as its own header.
        /// </summary>
        private string GetColumnDisplayName(string columnName)
        {
            var displayNames = new Dictionary<string, string>
            {
                { "storeId", "门店ID" },
                { "storeName", "门店名称" },
                { "productId", "商品ID" },
                { "productName", "商品名称" },
                { "productCode", "商品编码" },
                { "categoryName", "分类" },
                { "brandName", "品牌" },
                { "unit", "单位" },
                { "cashierId", "收银员ID" },
                { "cashierName", "收银员名称" },
                { "paymentMethod", "付款方式" },
                { "payMethod", "付款方式" },
                { "totalQuantity", "销售数量" },
                { "totalAmount", "销售金额" },
                { "avgPrice", "销售单价" },
                { "orderCount", "单据数" },
                { "summaryDate", "日期" },
                { "saleDate", "日期" }
            };
            string displayName;
            return displayNames.TryGetValue(columnName, out displayName) ? displayName : columnName;
        }

        /// <summary>
        /// Restores today's dates and selects the first ("all") entry in the store, category, brand
        /// and supplier combos.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            StartDatePicker.SelectedDate = DateTime.Today;
            EndDatePicker.SelectedDate = DateTime.Today;
            StoreComboBox.SelectedIndex = 0;
            CategoryComboBox.SelectedIndex = 0;
            BrandComboBox.SelectedIndex = 0;
            SupplierComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Exports _currentData, not the grid view, as CSV. Headers follow the first row's
        /// non-hidden keys, while each row's values follow that row's own key order, so columns
        /// line up only when every row lists its keys in the same order.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentData == null || _currentData.Count == 0)
                {
                    MessageBox.Show("暂无数据可导出");
                    return;
                }

                var dialog = new SaveFileDialog
                {
                    Filter = "CSV文件 (*.csv)|*.csv",
                    FileName = string.Format("零售商品汇总_{0:yyyyMMddHHmmss}.csv", DateTime.Now)
                };
                // ShowDialog returns a nullable bool. Cancelling or closing gives false or null,
                // and both end the export.
                if (!dialog.ShowDialog().GetValueOrDefault())
                {
                    return;
                }

                var csv = new StringBuilder();
                var firstRow = _currentData[0] as JObject;
                var hiddenColumns = new HashSet<string>
                {
                    "storeId", "productId", "cashierId", "categoryId", "brandId", "supplierId", "summaryDate", "barcode",
                    "refundQuantity", "refundAmount", "refundCount", "refund", "退货数量", "退款金额", "退货金额"
                };

                var headers = new List<string>();
                foreach (JProperty property in firstRow.Properties())
                {
                    if (!hiddenColumns.Contains(property.Name))
                    {
                        headers.Add(GetColumnDisplayName(property.Name));
                    }
                }
                csv.AppendLine(string.Join(",", headers));

                foreach (JToken item in _currentData)
                {
                    var values = new List<string>();
                    foreach (JProperty property in (item as JObject).Properties())
                    {
                        if (!hiddenColumns.Contains(property.Name))
                        {
                            // Every value is wrapped in double quotes with embedded quotes
                            // doubled, so commas and quotes inside names stay within one field. A
                            // null value gives an empty quoted field, while headers are written
                            // unquoted.
                            values.Add("\"" + property.Value?.ToString()?.Replace("\"", "\"\"") + "\"");
                        }
                    }
                    csv.AppendLine(string.Join(",", values));
                }

                // Encoding.UTF8 makes File.WriteAllText put a byte-order mark before the text.
                File.WriteAllText(dialog.FileName, csv.ToString(), Encoding.UTF8);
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

        /// <summary>
        /// These option classes back the category, brand and supplier combos. Id 0 is the "all"
        /// entry and is sent to the report as no filter.
        /// </summary>
        public class CategoryOption
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class BrandOption
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class SupplierOption
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }
    }
}
