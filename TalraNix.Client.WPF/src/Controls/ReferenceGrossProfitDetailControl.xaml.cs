/*
 * Lists sold order lines with their cost and gross profit, filtered by date range, store,
 * category, brand, supplier, operator, order number and product, and exports them to CSV. On load
 * the five filter combo boxes are filled from separate endpoints, then one detail query runs with
 * today's dates. LoadDetailsAsync rebuilds _details, totals sales and gross profit for the two
 * summary lines and then has the pager redraw. The pager's callback replaces the grid's source
 * with one page slice of _details. Export writes every loaded row, not only the visible page.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ReferenceGrossProfitDetailControl : UserControl
    {
        /// <summary>
        /// Holds the whole result set; the grid shows only a slice of it once the pager callback
        /// has run.
        /// </summary>
        private ObservableCollection<DetailRow> _details = new ObservableCollection<DetailRow>();

        public ReferenceGrossProfitDetailControl()
        {
            InitializeComponent();
            // The grid is bound to the full collection until the pager's callback first
            // substitutes a page list.
            DetailGrid.ItemsSource = _details;
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            // The first delegate gives the total row count. The second gets a 1-based page number
            // and a page size: page 3 of size 50 skips 100 rows and shows rows 101–150. ToList
            // takes a snapshot, so later changes to _details appear only when the pager calls back
            // again.
            Pager.Attach(() => _details.Count, (page, size) =>
            {
                DetailGrid.ItemsSource = _details.Skip((page - 1) * size).Take(size).ToList();
            });
        }

        private async void Loaded_Handler(object sender, RoutedEventArgs e)
        {
            // Filters are loaded before details, so the first details request sees every combo box
            // on its 'all' entry.
            await LoadFilterDataAsync();
            await LoadDetailsAsync();
            var window = Window.GetWindow(this) as MainWindow;
            if (window != null)
            {
                // The dark-mode flag is read by reflection from a non-public instance field of
                // MainWindow; if the host window is not a MainWindow or the field is absent,
                // ApplyTheme is not called.
                var darkField = window.GetType().GetField("_isDarkMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (darkField != null)
                {
                    bool isDark = (bool)darkField.GetValue(window);
                    ApplyTheme(isDark);
                }
            }
        }

        private async Task LoadFilterDataAsync()
        {
            // Each list is rebuilt only if its response has a data array, and its first entry with
            // Id 0 stands for no filter. One try block covers all five requests, so an exception
            // stops the remaining lists from loading and is swallowed.
            try
            {
                var storesJson = await ApiHelper.GetAsync("/api/stores?scope=view");
                var storesArr = JObject.Parse(storesJson)["data"] as JArray;
                if (storesArr != null)
                {
                    CmbStore.Items.Clear();
                    CmbStore.Items.Add(new { Id = 0, Name = "全部门店" });
                    // The store entries come from StorePermissionHelper.ParseAndFilter; storesArr
                    // only decides whether the box is rebuilt.
                    foreach (JToken s in StorePermissionHelper.ParseAndFilter(storesJson, "view"))
                        CmbStore.Items.Add(new { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                    CmbStore.SelectedIndex = 0;
                    // With only the 'all' entry and one store there is nothing to choose, so the
                    // box is disabled; two or more stores enable it.
                    CmbStore.IsEnabled = CmbStore.Items.Count > 2;
                }

                var catsJson = await ApiHelper.GetAsync("/api/categories");
                var catsArr = JObject.Parse(catsJson)["data"] as JArray;
                if (catsArr != null)
                {
                    CmbCategory.Items.Clear();
                    CmbCategory.Items.Add(new { Id = 0, Name = "全部分类" });
                    foreach (JToken c in catsArr)
                        CmbCategory.Items.Add(new { Id = ApiHelper.SafeGetInt(c, "id"), Name = c.Value<string>("name") ?? "" });
                    CmbCategory.SelectedIndex = 0;
                }

                var brandsJson = await ApiHelper.GetAsync("/api/brands");
                var brandsArr = JObject.Parse(brandsJson)["data"] as JArray;
                if (brandsArr != null)
                {
                    CmbBrand.Items.Clear();
                    CmbBrand.Items.Add(new { Id = 0, Name = "全部品牌" });
                    foreach (JToken b in brandsArr)
                        CmbBrand.Items.Add(new { Id = ApiHelper.SafeGetInt(b, "id"), Name = b.Value<string>("name") ?? "" });
                    CmbBrand.SelectedIndex = 0;
                }

                var suppliersJson = await ApiHelper.GetAsync("/api/suppliers");
                var suppliersArr = JObject.Parse(suppliersJson)["data"] as JArray;
                if (suppliersArr != null)
                {
                    CmbSupplier.Items.Clear();
                    CmbSupplier.Items.Add(new { Id = 0, Name = "全部供应商" });
                    foreach (JToken s in suppliersArr)
                        CmbSupplier.Items.Add(new { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                    CmbSupplier.SelectedIndex = 0;
                }

                var opsJson = await ApiHelper.GetAsync("/api/accounts");
                var opsArr = JObject.Parse(opsJson)["data"] as JArray;
                if (opsArr != null)
                {
                    CmbOperator.Items.Clear();
                    // Operator items use DisplayName instead of Name, falling back from real_name
                    // to username to an empty string.
                    CmbOperator.Items.Add(new { Id = 0, DisplayName = "全部操作员" });
                    foreach (JToken o in opsArr)
                        CmbOperator.Items.Add(new { Id = ApiHelper.SafeGetInt(o, "id"), DisplayName = o.Value<string>("real_name") ?? o.Value<string>("username") ?? "" });
                    CmbOperator.SelectedIndex = 0;
                }
            }
            catch { }
        }

        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {

            QuickDateHelper.Highlight(sender);
            // The Tag sets the start date: "0" today, "-1" yesterday, "-6" the last seven days
            // including today, "month" the first of this month. Any other tag leaves the start
            // unchanged.
            if (sender is Button b && b.Tag is string s)
            {
                if (s == "0") DpStart.SelectedDate = DateTime.Today;
                else if (s == "-1") DpStart.SelectedDate = DateTime.Today.AddDays(-1);
                else if (s == "-6") DpStart.SelectedDate = DateTime.Today.AddDays(-6);
                else if (s == "month") DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // In every tagged case the end is reset to today.
                DpEnd.SelectedDate = DateTime.Today;
                // Not awaited; LoadDetailsAsync catches and reports its own exceptions.
                LoadDetailsAsync();
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e) { LoadDetailsAsync(); }

        private async Task LoadDetailsAsync()
        {
            try
            {
                // Dates are sent as yyyy-MM-dd, and an empty picker leaves that bound out.
                string start = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string end = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string orderNo = TxtOrderNo.Text.Trim();

                // Combo items are anonymous types, so Id is read through reflection; index 0 is
                // the 'all' entry and keeps the id at 0.
                int storeId = 0;
                if (CmbStore.SelectedIndex > 0 && CmbStore.SelectedItem != null)
                {
                    var p = CmbStore.SelectedItem.GetType().GetProperty("Id");
                    if (p != null) storeId = Convert.ToInt32(p.GetValue(CmbStore.SelectedItem));
                }
                int categoryId = 0;
                if (CmbCategory.SelectedIndex > 0 && CmbCategory.SelectedItem != null)
                {
                    var p = CmbCategory.SelectedItem.GetType().GetProperty("Id");
                    if (p != null) categoryId = Convert.ToInt32(p.GetValue(CmbCategory.SelectedItem));
                }
                int brandId = 0;
                if (CmbBrand.SelectedIndex > 0 && CmbBrand.SelectedItem != null)
                {
                    var p = CmbBrand.SelectedItem.GetType().GetProperty("Id");
                    if (p != null) brandId = Convert.ToInt32(p.GetValue(CmbBrand.SelectedItem));
                }
                int supplierId = 0;
                if (CmbSupplier.SelectedIndex > 0 && CmbSupplier.SelectedItem != null)
                {
                    var p = CmbSupplier.SelectedItem.GetType().GetProperty("Id");
                    if (p != null) supplierId = Convert.ToInt32(p.GetValue(CmbSupplier.SelectedItem));
                }
                int operatorId = 0;
                if (CmbOperator.SelectedIndex > 0 && CmbOperator.SelectedItem != null)
                {
                    var p = CmbOperator.SelectedItem.GetType().GetProperty("Id");
                    if (p != null) operatorId = Convert.ToInt32(p.GetValue(CmbOperator.SelectedItem));
                }

                // Each parameter adds a trailing '&', and the last one is trimmed before sending;
                // for example, store 3 alone gives
                // /api/order-items-with-cost?scope=backoffice&storeId=3.
                string url = "/api/order-items-with-cost?scope=backoffice&";
                if (!string.IsNullOrEmpty(orderNo)) url += $"orderNo={Uri.EscapeDataString(orderNo)}&";
                if (storeId > 0) url += $"storeId={storeId}&";
                if (categoryId > 0) url += $"categoryId={categoryId}&";
                if (brandId > 0) url += $"brandId={brandId}&";
                if (supplierId > 0) url += $"supplierId={supplierId}&";
                if (operatorId > 0) url += $"operatorId={operatorId}&";
                if (!string.IsNullOrEmpty(start)) url += $"startDate={start}&";
                if (!string.IsNullOrEmpty(end)) url += $"endDate={end}&";
                // A chosen product id takes precedence, and the typed product keyword is sent only
                // when no product is selected.
                if (PfbProduct.SelectedProductId > 0)
                    url += $"productId={PfbProduct.SelectedProductId}&";
                else
                {
                    var productKw = PfbProduct.KeywordText;
                    if (!string.IsNullOrEmpty(productKw)) url += $"productKeyword={Uri.EscapeDataString(productKw)}&";
                }

                string json = await ApiHelper.GetAsync(url.TrimEnd('&'));
                var jo = JObject.Parse(json);
                var dataArr = jo["data"] as JArray;
                // The collection is cleared only after the response has parsed, so a failed
                // request or parse keeps the previous rows; totals start at zero for each query.
                _details.Clear();
                double totalSubtotal = 0; double totalGross = 0;
                if (dataArr != null)
                {
                    foreach (JToken item in dataArr)
                    {
                        var d = new DetailRow
                        {
                            OrderNo = item.Value<string>("orderNo") ?? "",
                            ProductName = item.Value<string>("productName") ?? "",
                            BrandName = item.Value<string>("brandName") ?? "",
                            MemberName = item.Value<string>("memberName") ?? "",
                            Quantity = ApiHelper.SafeGetDouble(item, "quantity"),
                            Price = item.Value<double?>("price") ?? 0,
                            Subtotal = item.Value<double?>("subtotal") ?? 0,
                            LastPurchasePrice = item.Value<double?>("lastPurchasePrice") ?? 0,
                            CostTotal = item.Value<double?>("costTotal") ?? 0,
                            GrossProfit = item.Value<double?>("grossProfit") ?? 0,
                            GrossMargin = item.Value<double?>("grossMargin") ?? 0,
                            OrderType = item.Value<string>("orderType") ?? "",
                            CreatedAt = item.Value<string>("createdAt") ?? ""
                        };
                        _details.Add(d);
                        totalSubtotal += d.Subtotal;
                        totalGross += d.GrossProfit;
                    }
                }
                // The margin is total gross over total sales, not an average of row margins: sales
                // of 200 with gross of 50 give 25.0%. Zero or negative sales show 0 instead of
                // dividing.
                double grossRate = totalSubtotal > 0 ? (totalGross / totalSubtotal * 100) : 0;
                TxtSummary.Text = $"共 {_details.Count} 条，销售 ¥{totalSubtotal:F2}";
                TxtGrossSummary.Text = $"毛利 ¥{totalGross:F2}  毛利率 {grossRate:F1}%";
                // The pager is updated only after every row is added, because both of its
                // delegates read _details.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex) { Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex); }
        }
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exports all of _details whatever page is shown. Text fields pass through
                // ListColumnSettings.Csv, numbers are written unquoted, and MemberName and
                // OrderType are left out.
                if (_details.Count == 0) { MessageBox.Show("暂无数据可导出"); return; }
                var sfd = new Microsoft.Win32.SaveFileDialog { Filter = "CSV文件|*.csv", FileName = "参考毛利明细_" + DateTime.Now.ToString("yyyyMMdd") };
                if (sfd.ShowDialog() != true) return;
                var csv = new System.Text.StringBuilder();
                csv.AppendLine("订单号,商品,品牌,数量,零售价,小计,最后进价,成本合计,毛利,毛利率,时间");
                foreach (var d in _details)
                    csv.AppendLine($"{ListColumnSettings.Csv(d.OrderNo)},{ListColumnSettings.Csv(d.ProductName)},{ListColumnSettings.Csv(d.BrandName)},{d.Quantity},{d.Price:F2},{d.Subtotal:F2},{d.LastPurchasePrice:F2},{d.CostTotal:F2},{d.GrossProfit:F2},{d.GrossMargin:F1}%,{ListColumnSettings.Csv(d.CreatedAt)}");
                File.WriteAllText(sfd.FileName, "\uFEFF" + csv.ToString(), System.Text.Encoding.UTF8);
                MessageBox.Show("导出成功！");
            }
            catch (System.Exception ex) { MessageBox.Show("导出失败: " + ex.Message); }
        }

        /// <summary>
        /// GrossMarginDisplay shows the server's margin with one decimal, so 23.456 becomes 23.5%.
        /// OrderNoDisplay appends [退] to lines whose OrderType is retail_return.
        /// </summary>
        public class DetailRow
        {
            public string OrderNo { get; set; }
            public string ProductName { get; set; }
            public string BrandName { get; set; }
            public string MemberName { get; set; }
            public double Quantity { get; set; }
            public double Price { get; set; }
            public double Subtotal { get; set; }
            public double LastPurchasePrice { get; set; }
            public double CostTotal { get; set; }
            public double GrossProfit { get; set; }
            public double GrossMargin { get; set; }
            public string CreatedAt { get; set; }
            public string OrderType { get; set; }
            public string GrossMarginDisplay => GrossMargin.ToString("F1") + "%";
            public string OrderNoDisplay => OrderType == "retail_return" ? OrderNo + " [退]" : OrderNo;
        }
        public void ApplyTheme(bool isDark) { }
    }
}
