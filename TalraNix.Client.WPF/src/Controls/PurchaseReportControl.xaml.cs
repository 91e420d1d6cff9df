/*
 * Shows a purchase summary report. On load it fills the store, category, brand and supplier
 * filters from the API. A query builds a report URL from the chosen summary type and filters,
 * fetches JSON rows, and creates grid columns from the first row's property names. All rows are
 * kept as strings in the shared _dt table. The pager asks for _dt's row count and calls ShowPage
 * to copy one slice into the grid, while export writes every row of _dt to CSV through the grid's
 * current columns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PurchaseReportControl : UserControl
    {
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

        private ObservableCollection<CategoryOption> _categories = new ObservableCollection<CategoryOption>();
        private ObservableCollection<BrandOption> _brands = new ObservableCollection<BrandOption>();
        private ObservableCollection<SupplierOption> _suppliers = new ObservableCollection<SupplierOption>();
        private DataTable _dt;

        /// <summary>
        /// ItemsSource is set to the three collections once here. The loaders later clear and
        /// refill those same instances, so the combo boxes follow without being rebound. The
        /// pager's count lambda reads _dt each time it runs, so replacing _dt after a query is seen
        /// without reattaching.
        /// </summary>
        public PurchaseReportControl()
        {
            InitializeComponent();
            CategoryComboBox.ItemsSource = _categories;
            BrandComboBox.ItemsSource = _brands;
            SupplierComboBox.ItemsSource = _suppliers;
            this.Loaded += PurchaseReportControl_Loaded;
            Pager.Attach(
                () => _dt == null ? 0 : _dt.Rows.Count,
                (page, size) => ShowPage(page, size));
        }

        /// <summary>
        /// The four loaders are async void and are started without awaiting. They run side by side,
        /// this handler returns before any list is filled, and each loader sets its own selection
        /// when its data arrives.
        /// </summary>
        private void PurchaseReportControl_Loaded(object sender, RoutedEventArgs e)
        {
            StartDatePicker.SelectedDate = System.DateTime.Today;
            EndDatePicker.SelectedDate = System.DateTime.Today;
            LoadStores();
            LoadCategories();
            LoadBrands();
            LoadSuppliers();

            // 与 MainWindow 当前暗色模式同步
            var win = Window.GetWindow(this) as TalraNix.Client.WPF.Views.MainWindow;
            // The dark-mode flag is read by reflection from a private MainWindow field. If that
            // field is renamed or removed, GetField returns null and the theme step is skipped; a
            // non-bool field type would make the cast throw.
            if (win != null)
            {
                var field = win.GetType().GetField("_isDarkMode",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    bool isDark = (bool)field.GetValue(win);
                    ApplyTheme(isDark);
                }
            }
        }

        /// <summary>
        /// Rebuilds the store list only when the response reports success with a data array. An
        /// all-stores entry tagged 0 goes first, followed by the stores that StorePermissionHelper
        /// keeps from the raw response for the view scope. Tags hold boxed ints, which
        /// QueryButton_Click reads back with as int?.
        /// </summary>
        private async void LoadStores()
        {
            try
            {
                string result = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                if (string.IsNullOrEmpty(result)) return;

                var obj = JObject.Parse(result);
                if (obj["success"]?.Value<bool>() == true && obj["data"] is JArray arr)
                {
                    StoreComboBox.Items.Clear();
                    StoreComboBox.Items.Add(new ComboBoxItem { Content = "所有门店", Tag = 0 });
                    foreach (var store in StorePermissionHelper.ParseAndFilter(result, "view", false))
                    {
                        StoreComboBox.Items.Add(new ComboBoxItem
                        {
                            Content = store["name"]?.Value<string>() ?? "",
                            Tag = store["id"]?.Value<int>() ?? 0
                        });
                    }
                    StoreComboBox.SelectedIndex = 0;
                    // The box is enabled only with more than two entries, meaning the all-stores
                    // entry plus at least two stores. With a single permitted store it stays
                    // locked on the all-stores entry, whose tag 0 is what queries send.
                    StoreComboBox.IsEnabled = StoreComboBox.Items.Count > 2;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载门店失败: " + ex.Message);
            }
        }

        /// <summary>
        /// If the response cannot be parsed or has no data array, the method exits before Clear, so
        /// the list stays as it was and no message is shown. On success the list is rebuilt with an
        /// Id 0 all-categories entry at the top.
        /// </summary>
        private async void LoadCategories()
        {
            try
            {
                var arr = JObject.Parse(await ApiHelper.GetAsync("/api/categories", 10000))["data"] as JArray;
                if (arr == null) return;
                _categories.Clear();
                _categories.Add(new CategoryOption { Id = 0, Name = "全部分类" });
                foreach (var c in arr) _categories.Add(new CategoryOption { Id = ApiHelper.SafeGetInt(c, "id"), Name = c.Value<string>("name") ?? "" });
                CategoryComboBox.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Follows the same pattern as LoadCategories, with an Id 0 all-brands entry first.
        /// </summary>
        private async void LoadBrands()
        {
            try
            {
                var arr = JObject.Parse(await ApiHelper.GetAsync("/api/brands", 10000))["data"] as JArray;
                if (arr == null) return;
                _brands.Clear();
                _brands.Add(new BrandOption { Id = 0, Name = "全部品牌" });
                foreach (var b in arr) _brands.Add(new BrandOption { Id = ApiHelper.SafeGetInt(b, "id"), Name = b.Value<string>("name") ?? "" });
                BrandComboBox.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Follows the same pattern as LoadCategories, with an Id 0 all-suppliers entry first.
        /// </summary>
        private async void LoadSuppliers()
        {
            try
            {
                var arr = JObject.Parse(await ApiHelper.GetAsync("/api/suppliers", 10000))["data"] as JArray;
                if (arr == null) return;
                _suppliers.Clear();
                _suppliers.Add(new SupplierOption { Id = 0, Name = "全部供应商" });
                foreach (var s in arr) _suppliers.Add(new SupplierOption { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                SupplierComboBox.SelectedIndex = 0;
            }
            catch { }
        }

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
            // d counts the days back to Monday. DayOfWeek numbers Sunday as 0, so Sunday maps to 6
            // and Wednesday (3) maps to 2, putting the range start on the Monday of the current
            // week.
            int d = (int)DateTime.Today.DayOfWeek == 0 ? 6 : (int)DateTime.Today.DayOfWeek - 1;
            StartDatePicker.SelectedDate = DateTime.Today.AddDays(-d);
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
            // Stepping back one day from the first of this month lands on the last day of the
            // previous month, crossing into the previous year in January. The start is then the
            // first day of that same month.
            DateTime f = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var last = f.AddDays(-1);
            StartDatePicker.SelectedDate = new DateTime(last.Year, last.Month, 1);
            EndDatePicker.SelectedDate = last;
        }

        /// <summary>
        /// Validates the dates, gathers the filters and builds the URL for the chosen summary type.
        /// It then replaces the grid columns and _dt with the new result. Dates are sent as
        /// yyyy-MM-dd.
        /// </summary>
        private async void QueryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (StartDatePicker.SelectedDate == null || EndDatePicker.SelectedDate == null)
                {
                    MessageBox.Show("请选择开始日期和结束日期");
                    return;
                }

                string startDate = StartDatePicker.SelectedDate.Value.ToString("yyyy-MM-dd");
                string endDate = EndDatePicker.SelectedDate.Value.ToString("yyyy-MM-dd");
                // The tag must be a boxed int for the as int? cast to work; any other tag, or no
                // selection, gives 0, the same value as the all-stores entry.
                int storeId = (StoreComboBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;
                // A SelectedValue that is not an int, including no selection, is sent as 0, the
                // same value as the all entry.
                int categoryId = CategoryComboBox.SelectedValue is int ? (int)CategoryComboBox.SelectedValue : 0;
                int brandId = BrandComboBox.SelectedValue is int ? (int)BrandComboBox.SelectedValue : 0;
                int supplierId = SupplierComboBox.SelectedValue is int ? (int)SupplierComboBox.SelectedValue : 0;
                // A missing selection or a non-string tag falls back to the store summary.
                string summaryType = (SummaryTypeComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "store";
                // 选中商品时优先精确ProductId；否则用关键字
                string keyword = PfbProduct.SelectedProductId > 0 ? "" : PfbProduct.KeywordText;

                // The old columns are removed before the request is sent, so they are already gone
                // if the request then returns nothing.
                ReportDataGrid.Columns.Clear();

                string url;
                // Only the product summary sends the category, brand, supplier and product
                // filters. The store, supplier and date summaries send the dates and store only,
                // and an unknown type uses the store URL.
                switch (summaryType)
                {
                    case "store":
                        url = string.Format("/api/reports/purchase/store?startDate={0}&endDate={1}&storeId={2}",
                            startDate, endDate, storeId);
                        break;
                    case "product":
                        url = string.Format("/api/reports/purchase/product?startDate={0}&endDate={1}&storeId={2}&categoryId={3}&brandId={4}&supplierId={5}",
                            startDate, endDate, storeId, categoryId, brandId, supplierId);
                        // An exact product id takes precedence. The keyword is sent only when no
                        // product is picked, and Uri.EscapeDataString keeps spaces or & in it from
                        // splitting the query string.
                        if (PfbProduct.SelectedProductId > 0)
                            url += string.Format("&productId={0}", PfbProduct.SelectedProductId);
                        else if (!string.IsNullOrEmpty(keyword))
                            url += "&keyword=" + Uri.EscapeDataString(keyword);
                        break;
                    case "supplier":
                        url = string.Format("/api/reports/purchase/supplier?startDate={0}&endDate={1}&storeId={2}",
                            startDate, endDate, storeId);
                        break;
                    case "date":
                        url = string.Format("/api/reports/purchase/date?startDate={0}&endDate={1}&storeId={2}",
                            startDate, endDate, storeId);
                        break;
                    default:
                        url = string.Format("/api/reports/purchase/store?startDate={0}&endDate={1}&storeId={2}",
                            startDate, endDate, storeId);
                        break;
                }

                string result = await ApiHelper.GetAsync(url, 10000);
                // An empty response returns silently, leaving the previous _dt and pager state in
                // place.
                if (string.IsNullOrEmpty(result)) return;

                var obj = JObject.Parse(result);
                if (obj["success"]?.Value<bool>() == true)
                {
                    var dataArray = obj["data"] as JArray;
                    if (dataArray != null && dataArray.Count > 0)
                    {
                        // The first item alone decides which grid columns exist and how each one
                        // is aligned.
                        var firstItem = dataArray[0] as JObject;
                        // 隐藏的列（ID和额外信息列）不加载到用户视图，但数据已获取用于后续处理
                        var hiddenColumns = new HashSet<string>
                        {
                            "storeId", "productId", "supplierId", "categoryId", "brandId", "summaryDate", "barcode"
                        };

                        // 列样式：文本列水平居中，数值列右对齐
                        var centerStyle = new Style(typeof(TextBlock));
                        centerStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                        centerStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                        var rightStyle = new Style(typeof(TextBlock));
                        rightStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
                        rightStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));

                        foreach (var column in firstItem.Properties())
                        {
                            // Hidden names stay in _dt but get no grid column. Because export
                            // walks the grid columns, they are also left out of the CSV.
                            if (!hiddenColumns.Contains(column.Name))
                            {
                                // Alignment comes from the first item's JSON token type. An
                                // integer or float makes the column right-aligned, while a string
                                // or null there centres the whole column even if later rows hold
                                // numbers.
                                bool isRight = column.Value.Type == JTokenType.Float || column.Value.Type == JTokenType.Integer;
                                var dataGridColumn = new DataGridTextColumn
                                {
                                    Header = GetColumnDisplayName(column.Name),
                                    Binding = new System.Windows.Data.Binding(column.Name),
                                    ElementStyle = isRight ? rightStyle : centerStyle
                                };
                                ReportDataGrid.Columns.Add(dataGridColumn);
                            }
                        }

                        // 先把全量数据存进 _dt（供导出和前端分页使用）
                        var dataTable = new DataTable();
                        // DataTable.Columns.Add with only a name creates string columns, so every
                        // value is stored as text and numeric cells sort as text in the grid.
                        foreach (var column in firstItem.Properties())
                        {
                            dataTable.Columns.Add(column.Name);
                        }

                        foreach (var item in dataArray)
                        {
                            var row = dataTable.NewRow();
                            // Each later item may only use names present in the first item. The
                            // DataRow indexer throws on an unknown column, and the catch below
                            // reports it as a query failure; properties missing from an item stay
                            // DBNull.
                            foreach (var column in (item as JObject).Properties())
                            {
                                row[column.Name] = column.Value?.ToString() ?? "";
                            }
                            dataTable.Rows.Add(row);
                        }
                        _dt = dataTable;
                        // Both calls come after _dt is assigned, so any use of the count and page
                        // callbacks during them reads the new table.
                        Pager.Reset();
                        Pager.Refresh();
                    }
                    else
                    {
                        // An empty result clears _dt and the grid, so export then reports that
                        // there is no data.
                        _dt = null;
                        ReportDataGrid.ItemsSource = null;
                        Pager.Refresh();
                        MessageBox.Show("暂无数据");
                    }
                }
                else
                {
                    MessageBox.Show(obj["message"]?.Value<string>() ?? "查询失败");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("查询失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps API field names to column headers. Names not in the table are shown as they are,
        /// and summaryDate and purchaseDate share one label.
        /// </summary>
        private string GetColumnDisplayName(string columnName)
        {
            var dict = new Dictionary<string, string>
            {
                {"storeId", "门店ID"},
                {"storeName", "门店名称"},
                {"productId", "商品ID"},
                {"productName", "商品名称"},
                {"productCode", "商品编码"},
                {"categoryName", "分类"},
                {"brandName", "品牌"},
                {"unit", "单位"},
                {"supplierId", "供应商ID"},
                {"supplierName", "供应商名称"},
                {"totalQuantity", "采购数量"},
                {"totalAmount", "采购金额"},
                {"avgPrice", "采购单价"},
                {"orderCount", "单据数"},
                {"summaryDate", "日期"},
                {"purchaseDate", "日期"}
            };
            string displayName;
            return dict.TryGetValue(columnName, out displayName) ? displayName : columnName;
        }

        /// <summary>
        /// Restores the dates and filter selections only. The summary type, the grid contents and
        /// _dt stay as they are until the next query.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            StartDatePicker.SelectedDate = System.DateTime.Today;
            EndDatePicker.SelectedDate = System.DateTime.Today;
            StoreComboBox.SelectedIndex = 0;
            CategoryComboBox.SelectedIndex = 0;
            BrandComboBox.SelectedIndex = 0;
            SupplierComboBox.SelectedIndex = 0;
            PfbProduct.Clear();
        }

        /// <summary>
        /// Exports every row of _dt, not only the visible page. The grid's current columns supply
        /// the header text, decide which fields appear, and set their order.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_dt == null || _dt.Rows.Count == 0)
            {
                MessageBox.Show("暂无数据可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV文件(*.csv)|*.csv",
                FileName = $"采购汇总报表_{DateTime.Now:yyyyMMddHHmmss}.csv"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();

                    var headerNames = new List<string>();
                    foreach (DataGridColumn column in ReportDataGrid.Columns)
                    {
                        headerNames.Add(column.Header.ToString());
                    }
                    sb.AppendLine(string.Join(",", headerNames));

                    // 取列绑定路径（只对 TextColumn 有效）
                    var bindingPaths = new List<string>();
                    foreach (DataGridColumn column in ReportDataGrid.Columns)
                    {
                        // A non-text column, or one without a Binding, gets an empty path. _dt has
                        // no column by that name, so that field is written blank in every row.
                        var path = (column as DataGridTextColumn)?.Binding is System.Windows.Data.Binding b
                            ? b.Path?.Path
                            : null;
                        bindingPaths.Add(path ?? "");
                    }

                    foreach (DataRow row in _dt.Rows)
                    {
                        var fields = new List<string>();
                        foreach (var path in bindingPaths)
                        {
                            string value = _dt.Columns.Contains(path) ? (row[path]?.ToString() ?? "") : "";
                            // A field holding a comma, quote or newline is wrapped in quotes with
                            // each inner quote doubled, so a"b,c becomes "a""b,c".
                            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
                            {
                                value = "\"" + value.Replace("\"", "\"\"") + "\"";
                            }
                            fields.Add(value);
                        }
                        sb.AppendLine(string.Join(",", fields));
                    }

                    // With Encoding.UTF8, File.WriteAllText writes a byte-order mark before the
                    // text.
                    File.WriteAllText(saveFileDialog.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBox.Show("导出成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Copies one page of _dt into a fresh table: Clone takes only the schema, and ImportRow
        /// copies each row in range. Pages count from 1. With 45 rows and size 20, page 2 covers
        /// rows 20 to 39, and page 3 covers rows 40 to 44 because Min clips the end to the row
        /// count.
        /// </summary>
        private void ShowPage(int page, int size)
        {
            if (_dt == null) { ReportDataGrid.ItemsSource = null; return; }
            var view = _dt.Clone();
            int start = (page - 1) * size;
            for (int i = start; i < System.Math.Min(page * size, _dt.Rows.Count); i++)
                view.ImportRow(_dt.Rows[i]);
            ReportDataGrid.ItemsSource = view.DefaultView;
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
