/*
 * Shows retail order line items in a filterable, paged and sortable grid, with a floating totals
 * bar and CSV export. When the control loads, it fills the store, category, brand, supplier and
 * operator drop-downs from the API one after another, each with a leading "all" entry whose id is
 * 0, and then runs the detail query. LoadDetailsAsync reads every filter control, builds an
 * order-items query string, refills the shared _details collection and invalidates the totals
 * cache. The pager, sorting, export and totals all read that one collection. The totals bar is
 * rebuilt only when the data version or the visible column widths change, and it follows the
 * grid's horizontal scroll.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    public partial class OrderDetailControl : System.Windows.Controls.UserControl
    {
        // 明细查询超时
        private const int OrderQueryTimeoutMs = 30000; // 30秒
        /// <summary>
        /// The option collections are bound once as ItemsSource in the constructor, so every loader
        /// clears and refills them in place instead of assigning new collections.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<CategoryOption> _categories = new System.Collections.ObjectModel.ObservableCollection<CategoryOption>();
        private System.Collections.ObjectModel.ObservableCollection<BrandOption> _brands = new System.Collections.ObjectModel.ObservableCollection<BrandOption>();
        private System.Collections.ObjectModel.ObservableCollection<SupplierOption> _suppliers = new System.Collections.ObjectModel.ObservableCollection<SupplierOption>();
        private System.Collections.ObjectModel.ObservableCollection<OperatorOption> _operators = new System.Collections.ObjectModel.ObservableCollection<OperatorOption>();
        /// <summary>
        /// Holds every row from the last query in the current sort order. The grid is later given
        /// only a page-sized slice of it, while totals and export always use the full collection.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DetailRow> _details = new System.Collections.ObjectModel.ObservableCollection<DetailRow>();

        /// <summary>
        /// Sets up the bindings and paging, then schedules the data loads for Loaded, because the
        /// API calls need the control to be in place first.
        /// </summary>
        public OrderDetailControl()
        {
            InitializeComponent();
            CmbCategory.ItemsSource = _categories;
            CmbBrand.ItemsSource = _brands;
            CmbSupplier.ItemsSource = _suppliers;
            CmbOperator.ItemsSource = _operators;
            // This binding holds only until the pager's page callback replaces ItemsSource with a
            // List slice of _details.
            DetailGrid.ItemsSource = _details;
            // 分页：总数取全量明细；换页时把当前页条目设入表格
            Pager.Attach(
                () => _details.Count,
                (page, size) =>
                {
                    // The slice is a new list built from _details at this moment, so it does not
                    // follow later changes until the pager runs the callback again. For example,
                    // page 3 with size 20 skips 40 rows and shows rows 41 to 60.
                    DetailGrid.ItemsSource = System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Take(
                            System.Linq.Enumerable.Skip(_details, (page - 1) * size), size));
                });

            // 控件加载后依次加载下拉选项与明细
            Loaded += async delegate
            {
                // The loads are awaited in sequence so that every drop-down has its "all" entry
                // selected before LoadDetailsAsync reads the selections for the first query.
                await LoadStoresAsync();
                await LoadCategoriesAsync();
                await LoadBrandsAsync();
                await LoadSuppliersAsync();
                await LoadOperatorsAsync();
                await LoadDetailsAsync();
                // Quick-range changes are ignored until this point, so building the drop-downs
                // cannot start a second detail query alongside the first one.
                _quickReady = true;
            };

            // This runs in the constructor, before Loaded fires, so the first detail query is
            // limited to today.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        private bool _quickReady; // 首次加载完成前快捷区间不触发查询

        /// <summary>
        /// Each load is wrapped on its own so that a failing step does not skip the ones after it.
        /// _quickReady is left unchanged.
        /// </summary>
        public async void ReloadData()
        {
            try { await LoadStoresAsync(); } catch { }
            try { await LoadCategoriesAsync(); } catch { }
            try { await LoadBrandsAsync(); } catch { }
            try { await LoadSuppliersAsync(); } catch { }
            try { await LoadOperatorsAsync(); } catch { }
            try { await LoadDetailsAsync(); } catch { }
        }

        private async System.Threading.Tasks.Task LoadOperatorsAsync()
        {
            try
            {
                // The response must be a JSON object with a "data" array. If it is not, the method
                // returns early and the existing operator list stays as it was.
                string json = await ApiHelper.GetAsync("/api/accounts");
                JArray data = JObject.Parse(json)["data"] as JArray;
                if (data == null) return;

                _operators.Clear();
                // Id 0 is the "all operators" entry. LoadDetailsAsync treats any id of 0 or less
                // as no filter.
                _operators.Add(new OperatorOption { Id = 0, DisplayName = "全部操作员" });
                foreach (JToken item in data)
                {
                    int id = ApiHelper.SafeGetInt(item, "id");
                    string name = item.Value<string>("displayName") ?? "";
                    _operators.Add(new OperatorOption { Id = id, DisplayName = name });
                }
                CmbOperator.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("加载操作员失败：" + ex.Message);
            }
        }

        private async System.Threading.Tasks.Task LoadStoresAsync()
        {
            try
            {
                // The "data" check only confirms that the response has the expected shape. The
                // stores that are listed come from StorePermissionHelper.ParseAndFilter on the
                // same JSON with the "view" scope.
                string json = await ApiHelper.GetAsync("/api/stores?scope=view");
                JArray data = JObject.Parse(json)["data"] as JArray;
                if (data == null) return;

                CmbStore.Items.Clear();
                // The store id is kept as a boxed int in Tag. LoadDetailsAsync reads it only when
                // Tag is an int, and 0 adds no storeId parameter.
                CmbStore.Items.Add(new ComboBoxItem { Content = "全部门店", Tag = 0 });
                foreach (JToken item in StorePermissionHelper.ParseAndFilter(json, "view"))
                {
                    int id = ApiHelper.SafeGetInt(item, "id");
                    string name = item.Value<string>("name") ?? "";
                    // Entries whose id is missing or not positive are dropped, so they can never
                    // be sent as a store filter.
                    if (id > 0)
                        CmbStore.Items.Add(new ComboBoxItem { Content = name, Tag = id });
                }
                CmbStore.SelectedIndex = 0;
                // The drop-down is enabled only when there are at least two real stores besides
                // the "all" entry. With a single store it stays disabled on "all stores".
                CmbStore.IsEnabled = CmbStore.Items.Count > 2;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadSuppliersAsync()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/suppliers");
                JArray data = JObject.Parse(json)["data"] as JArray;
                if (data == null) return;

                _suppliers.Clear();
                _suppliers.Add(new SupplierOption { Id = 0, Name = "全部供应商" });
                foreach (JToken item in data)
                {
                    int id = ApiHelper.SafeGetInt(item, "id");
                    string name = item.Value<string>("name") ?? "";
                    _suppliers.Add(new SupplierOption { Id = id, Name = name });
                }
                CmbSupplier.SelectedIndex = 0;
            }
            catch { }
        }

        private void CbQuick_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stops a query while the control is still loading, and while BtnReset_Click moves
            // CbQuick back to its first item.
            if (!_quickReady)
            {
                return;
            }

            ComboBoxItem item = CbQuick.SelectedItem as ComboBoxItem;
            if (item == null) return;

            // A missing Tag becomes "0". ApplyQuickRange parses it as zero days, which sets the
            // start date to today.
            string tag = item.Tag?.ToString() ?? "0";
            ApplyQuickRange(tag);
        }

        private void ApplyQuickRange(string tag)
        {
            // Every branch sets both dates and then starts LoadDetailsAsync without awaiting it,
            // so the query runs in the background.
            if (tag == "week")
            {
                DayOfWeek dow = DateTime.Today.DayOfWeek;
                // Counts back to the Monday of the current week. On a Wednesday (3) the offset is
                // 2. Sunday is enum value 0, so it is mapped to 6 to land on the Monday before it,
                // not the day after.
                int mondayOffset = dow == DayOfWeek.Sunday ? 6 : (int)dow - 1;
                DpStart.SelectedDate = DateTime.Today.AddDays(-mondayOffset);
            }
            else if (tag == "month")
            {
                DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            }
            else if (tag == "lastmonth")
            {
                DateTime firstThisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // The day before the 1st of this month is always the last day of the previous
                // month, whatever its length. Its year and month then give that month's 1st,
                // including across a January-to-December year change.
                DateTime lastMonthEnd = firstThisMonth.AddDays(-1);
                DpStart.SelectedDate = new DateTime(lastMonthEnd.Year, lastMonthEnd.Month, 1);
                DpEnd.SelectedDate = lastMonthEnd;
                LoadDetailsAsync();
                // Returns early so that the shared line below does not overwrite the end date with
                // today.
                return;
            }
            else
            {
                // Any other tag is read as a signed day offset from today. For example, "-6"
                // starts the range six days ago and ends it today.
                int days = int.Parse(tag);
                DpStart.SelectedDate = DateTime.Today.AddDays(days);
            }
            DpEnd.SelectedDate = DateTime.Today;
            LoadDetailsAsync();
        }

        private void BtnSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadDetailsAsync();
        }

        private void BtnReset_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Puts every filter back to its initial state, then runs one query.
            TxtOrderNo.Text = "";
            MfbMember.Clear();
            PfbProduct.Clear();
            CmbStore.SelectedIndex = 0;
            CmbCategory.SelectedIndex = 0;
            CmbBrand.SelectedIndex = 0;
            CmbSupplier.SelectedIndex = 0;
            CmbOperator.SelectedIndex = 0;
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            // CbQuick is moved to its first item with _quickReady switched off, so its
            // SelectionChanged handler does nothing. Restoring the saved value, instead of setting
            // true, keeps quick ranges disabled if reset is pressed before the first load has
            // finished.
            bool saveReady = _quickReady;
            _quickReady = false;
            CbQuick.SelectedIndex = 0;
            _quickReady = saveReady;
            LoadDetailsAsync();
        }

        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/categories");
                JArray data = JObject.Parse(json)["data"] as JArray;
                if (data == null) return;

                _categories.Clear();
                _categories.Add(new CategoryOption { Id = 0, Name = "全部分类" });
                foreach (JToken item in data)
                {
                    int id = ApiHelper.SafeGetInt(item, "id");
                    string name = item.Value<string>("name") ?? "";
                    _categories.Add(new CategoryOption { Id = id, Name = name });
                }
                CmbCategory.SelectedIndex = 0;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadBrandsAsync()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/brands");
                JArray data = JObject.Parse(json)["data"] as JArray;
                if (data == null) return;

                _brands.Clear();
                _brands.Add(new BrandOption { Id = 0, Name = "全部品牌" });
                foreach (JToken item in data)
                {
                    int id = ApiHelper.SafeGetInt(item, "id");
                    string name = item.Value<string>("name") ?? "";
                    _brands.Add(new BrandOption { Id = id, Name = name });
                }
                CmbBrand.SelectedIndex = 0;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadDetailsAsync()
        {
            try
            {
                // Each drop-down filter falls back to 0 when nothing usable is selected, and 0
                // means the parameter is left out of the query.
                string orderNo = TxtOrderNo.Text.Trim();

                int storeId = 0;
                ComboBoxItem storeItem = CmbStore.SelectedItem as ComboBoxItem;
                if (storeItem != null && storeItem.Tag is int)
                    storeId = (int)storeItem.Tag;

                int categoryId = 0;
                object catVal = CmbCategory.SelectedValue;
                // SelectedValue is used only when it is a boxed int. Any other type, or no
                // selection, leaves the filter at 0.
                if (catVal is int)
                    categoryId = (int)catVal;
                if (categoryId <= 0) categoryId = 0;

                int brandId = 0;
                object brandVal = CmbBrand.SelectedValue;
                if (brandVal is int)
                    brandId = (int)brandVal;
                if (brandId <= 0) brandId = 0;

                int supplierId = 0;
                object supVal = CmbSupplier.SelectedValue;
                if (supVal is int)
                    supplierId = (int)supVal;
                if (supplierId <= 0) supplierId = 0;

                int operatorId = 0;
                object opVal = CmbOperator.SelectedValue;
                if (opVal is int)
                    operatorId = (int)opVal;
                if (operatorId <= 0) operatorId = 0;

                // A cleared date picker gives an empty string, and then that date bound is not
                // sent.
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                // Each parameter is appended with a trailing '&', and the last one is removed by
                // TrimEnd before the request. For example, store 3 with both dates gives
                // "...scope=backoffice&storeId=3&startDate=…&endDate=…". Free text is escaped with
                // Uri.EscapeDataString. Ids and yyyy-MM-dd dates contain only characters that need
                // no escaping.
                string url = "/api/order-items?scope=backoffice&";

                if (!string.IsNullOrEmpty(orderNo))
                    url += "orderNo=" + Uri.EscapeDataString(orderNo) + "&";
                if (storeId > 0)
                    url += string.Format("storeId={0}&", storeId);
                if (categoryId > 0)
                    url += string.Format("categoryId={0}&", categoryId);
                if (brandId > 0)
                    url += string.Format("brandId={0}&", brandId);
                if (supplierId > 0)
                    url += string.Format("supplierId={0}&", supplierId);
                if (operatorId > 0)
                    url += string.Format("operatorId={0}&", operatorId);
                if (!string.IsNullOrEmpty(startDate))
                    url += "startDate=" + startDate + "&";
                if (!string.IsNullOrEmpty(endDate))
                    url += "endDate=" + endDate + "&";
                // A member picked from the lookup sends its exact id. Only when no id is selected
                // is the typed text sent as a keyword, and the product filter below works the same
                // way.
                if (MfbMember.SelectedMemberId > 0)
                    url += string.Format("memberId={0}&", MfbMember.SelectedMemberId);
                else
                {
                    string memberKw = MfbMember.KeywordText;
                    if (!string.IsNullOrEmpty(memberKw))
                        url += "memberKeyword=" + Uri.EscapeDataString(memberKw) + "&";
                }
                if (PfbProduct.SelectedProductId > 0)
                    url += string.Format("productId={0}&", PfbProduct.SelectedProductId);
                else
                {
                    string prodKw = PfbProduct.KeywordText;
                    if (!string.IsNullOrEmpty(prodKw))
                        url += "productKeyword=" + Uri.EscapeDataString(prodKw) + "&";
                }

                string json = await ApiHelper.GetAsync(url.TrimEnd('&'), OrderDetailControl.OrderQueryTimeoutMs);
                JArray data = JObject.Parse(json)["data"] as JArray;
                // When the response has no "data" array, the old rows, pager and totals are left
                // untouched.
                if (data == null) return;

                _details.Clear();
                foreach (JToken item in data)
                {
                    // 退货行：订单类型为 retail_return 或数量为负
                    double quantity = item.Value<double?>("quantity") ?? 0;
                    decimal price = ApiHelper.SafeGetDecimal(item, "price", 0);
                    decimal subtotal = ApiHelper.SafeGetDecimal(item, "subtotal", 0);
                    // A missing or zero subtotal is worked out from quantity times price. For
                    // example, quantity 2 at 9.50 gives 19.00.
                    if (subtotal == 0)
                        subtotal = (decimal)quantity * price;
                    decimal originalPrice = ApiHelper.SafeGetDecimal(item, "originalPrice", 0);

                    // A line counts as a return if its order type is retail_return, compared
                    // ignoring case, or if its quantity is below zero. Its badge fields are filled
                    // only in that case.
                    bool isReturn = string.Equals(item.Value<string>("orderType") ?? "", "retail_return", StringComparison.OrdinalIgnoreCase)
                                    || quantity < 0;

                    _details.Add(new DetailRow
                    {
                        OrderNo = item.Value<string>("orderNo") ?? "",
                        StoreName = item.Value<string>("storeName") ?? "",
                        MemberName = item.Value<string>("memberName") ?? "",
                        Source = string.IsNullOrEmpty(item.Value<string>("source")) ? "windows" : item.Value<string>("source"),
                        ProductCode = item.Value<string>("productCode") ?? "",
                        Barcode = item.Value<string>("barcode") ?? "",
                        ProductName = item.Value<string>("productName") ?? "",
                        Unit = item.Value<string>("unit") ?? "",
                        BrandName = item.Value<string>("brandName") ?? "",
                        Quantity = quantity,
                        OriginalPrice = originalPrice,
                        DiscountRate = item.Value<double?>("discountRate") ?? 100,
                        Price = price,
                        CostPrice = ApiHelper.SafeGetDecimal(item, "costPrice", 0),
                        Subtotal = subtotal,
                        CreatedAt = item.Value<string>("createdAt") ?? "",
                        IsReturnLine = isReturn,
                        TypeBadgeCode = isReturn ? "retail_return" : "",
                        TypeBadgeText = isReturn ? "退货" : "",
                        TypeBadgeTip = isReturn ? "退货明细" : ""
                    });
                }
                // Raising the data version and clearing the width signature make sure the next
                // SyncSumBar rebuilds the totals row even when the column widths have not changed.
                // The pager is reset and refreshed so that its count callback and page slice see
                // the new rows.
                _sumDataVersion++;
                _sumWidthSig = "";
                Pager.Reset();
                Pager.Refresh();
                SyncSumBar();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("加载明细失败：" + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Exports the full _details collection in its current sort order, not just the
                // page shown in the grid.
                if (_details.Count == 0)
                {
                    System.Windows.MessageBox.Show("暂无数据可导出");
                    return;
                }
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "CSV文件|*.csv";
                dlg.FileName = "零售明细表_" + DateTime.Now.ToString("yyyyMMdd");
                // A cancelled or closed dialog returns null or false, and both end the export
                // without writing anything.
                if (!dlg.ShowDialog().GetValueOrDefault()) return;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("时间,订单号,类型,来源,门店,会员,编码,条码,商品,单位,品牌,数量,原价,折扣,单价,成本单价,金额");
                foreach (DetailRow item in _details)
                {
                    // Fields are joined with commas, and text fields are quoted when needed. Quantity,
                    // original price and discount use their display text, while prices and amount use two decimals.
                    sb.AppendLine(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14:F2},{15:F2},{16:F2}",
                        ListColumnSettings.Csv(item.CreatedAt), ListColumnSettings.Csv(item.OrderNo), ListColumnSettings.Csv(item.TypeBadgeText), ListColumnSettings.Csv(BadgePalette.GetText(item.Source)),
                        ListColumnSettings.Csv(item.StoreName), ListColumnSettings.Csv(item.MemberName), ListColumnSettings.Csv(item.ProductCode), ListColumnSettings.Csv(item.Barcode),
                        ListColumnSettings.Csv(item.ProductName), ListColumnSettings.Csv(item.Unit), ListColumnSettings.Csv(item.BrandName), ListColumnSettings.Csv(item.QuantityText),
                        ListColumnSettings.Csv(item.OriginalPriceText), ListColumnSettings.Csv(item.DiscountText), item.Price, item.CostPrice, item.Subtotal));
                }
                File.WriteAllText(dlg.FileName, "\uFEFF" + sb.ToString(), Encoding.UTF8);
                System.Windows.MessageBox.Show("导出成功！");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("导出失败: " + ex.Message);
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }

        private void DetailGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Columns without a SortMemberPath keep the grid's default sorting, because e.Handled
            // stays false for them.
            string sortProp = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(sortProp)) return;
            var dg = (DataGrid)sender;
            // Toggles the direction: a column that is currently ascending becomes descending, and
            // an unsorted or descending column becomes ascending.
            var dir = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
                ? System.ComponentModel.ListSortDirection.Descending
                : System.ComponentModel.ListSortDirection.Ascending;

            // Sorts the whole result set, not just the visible page. OrderBy is stable, so rows
            // with equal keys keep their previous relative order.
            var sorted = dir == System.ComponentModel.ListSortDirection.Ascending
                ? new System.Collections.ObjectModel.ObservableCollection<OrderDetailControl.DetailRow>(
                    System.Linq.Enumerable.OrderBy(_details, r => GetSortValue(r, sortProp)))
                : new System.Collections.ObjectModel.ObservableCollection<OrderDetailControl.DetailRow>(
                    System.Linq.Enumerable.OrderByDescending(_details, r => GetSortValue(r, sortProp)));

            // _details is refilled in place instead of being replaced, because the pager
            // callbacks, totals and export all read this same instance. The totals do not change,
            // so the data version is not raised.
            _details.Clear();
            foreach (var item in sorted)
                _details.Add(item);
            Pager.Refresh();
            // 换数据源会清掉各列的排序箭头，所以在刷新之后再设
            e.Column.SortDirection = dir;
            foreach (var c in dg.Columns)
                if (c != e.Column) c.SortDirection = null;
            // Marking the event handled stops the DataGrid from sorting only the current page
            // slice on its own.
            e.Handled = true;
        }

        /// <summary>
        /// Each property always returns one type, so the comparer never compares a string with a
        /// number. Null strings become "" and sort first in ascending order. Unknown properties all
        /// give "", which leaves the order as it was.
        /// </summary>
        private static IComparable GetSortValue(OrderDetailControl.DetailRow r, string prop)
        {
            switch (prop)
            {
                case "OrderNo": return r.OrderNo ?? "";
                case "StoreName": return r.StoreName ?? "";
                case "ProductCode": return r.ProductCode ?? "";
                case "Barcode": return r.Barcode ?? "";
                case "ProductName": return r.ProductName ?? "";
                case "OriginalPrice": return r.OriginalPrice;
                case "DiscountRate": return r.DiscountRate;
                case "CostPrice": return r.CostPrice;
                case "MemberName": return r.MemberName ?? "";
                case "Source": return r.Source ?? "";
                case "TypeBadgeText": return r.TypeBadgeText ?? "";
                case "Unit": return r.Unit ?? "";
                case "BrandName": return r.BrandName ?? "";
                case "CreatedAt": return r.CreatedAt ?? "";
                case "Quantity": return r.Quantity;
                case "Price": return r.Price;
                case "Subtotal": return r.Subtotal;
                default: return "";
            }
        }

        private void UpdateFilterControlsTheme(bool isDark)
        {
            // The brushes are looked up by key and assigned directly, not as resource references,
            // so the controls keep these brushes until this method runs again.
            var bg = ThemeManager.Brush("CardBg");
            var fg = ThemeManager.Brush("AppBg");
            var border = ThemeManager.Brush("InfoBg");

            TxtOrderNo.Background = bg;
            TxtOrderNo.Foreground = fg;
            TxtOrderNo.BorderBrush = border;

            var cmbFg = ThemeManager.Brush("AppBg");
            CmbStore.Foreground = cmbFg;
            CmbCategory.Foreground = cmbFg;
            CmbBrand.Foreground = cmbFg;
            CmbSupplier.Foreground = cmbFg;
            CmbOperator.Foreground = cmbFg;
            DpStart.Foreground = fg;
            DpEnd.Foreground = fg;
        }

        private void UpdateGridTheme(bool isDark)
        {
            // Setting ItemsSource to null and then back to the same source makes the grid throw
            // away and regenerate its rows.
            if (DetailGrid.ItemsSource != null)
            {
                var temp = DetailGrid.ItemsSource;
                DetailGrid.ItemsSource = null;
                DetailGrid.ItemsSource = temp;
            }
        }

        // ---- 合计悬浮条：随表格横向滚动 ----
        private ScrollViewer _sumScroll;
        /// <summary>
        /// Stays false until a ScrollViewer has been found, so HookSumScroll retries on every
        /// SyncSumBar until the grid's template has produced one. After that the handlers are
        /// attached only once.
        /// </summary>
        private bool _sumHooked;

        private void HookSumScroll()
        {
            if (_sumHooked || DetailGrid == null) return;
            _sumScroll = FindScrollViewer(DetailGrid);
            if (_sumScroll == null) return;
            _sumHooked = true;
            _sumScroll.ScrollChanged += delegate(object s, ScrollChangedEventArgs e)
            {
                // Moving the bar by the negative horizontal offset keeps it lined up with the
                // columns. For example, an offset of 120 gives X = -120. Width changes are handled
                // too, because they can change the offset.
                if (e.HorizontalChange != 0 || e.ExtentWidthChange != 0)
                    SumShift.X = -_sumScroll.HorizontalOffset;
            };
            // LayoutUpdated fires often. SyncSumBar is safe to call each time, because it rebuilds
            // only when the width signature or data version has changed.
            DetailGrid.LayoutUpdated += delegate { SyncSumBar(); };
        }

        /// <summary>
        /// Searches depth-first and returns the first ScrollViewer it finds, going through children
        /// in order and checking each child before its descendants. Returns null if there is none.
        /// </summary>
        private static ScrollViewer FindScrollViewer(System.Windows.DependencyObject parent)
        {
            if (parent == null) return null;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                var sv = child as ScrollViewer;
                if (sv != null) return sv;
                var inner = FindScrollViewer(child);
                if (inner != null) return inner;
            }
            return null;
        }

        // ---- 合计悬浮条：按列宽与数据版本重建 ----
        private int _sumDataVersion; // 数据装载世代计数（O(1) 缓存失效）

        // 固定数量/金额：按全量 _details 派生
        private void UpdateSumFixed()
        {
            if (TxtSumFixed == null) return;
            double q = 0; decimal m = 0;
            // Sums every loaded row, not just the current page. Return lines with negative
            // quantities lower the totals.
            foreach (var it in _details) { q += it.Quantity; m += it.Subtotal; }
            // Whole quantities are shown without decimals, and others are rounded to at most two
            // decimals. For example, 3.0 gives "3" and 2.456 gives "2.46".
            string qs = q == Math.Truncate(q) ? q.ToString("0") : q.ToString("0.##");
            TxtSumFixed.Text = "合计：数量 " + qs + " · 金额 ¥" + m.ToString("F2");
        }

        private string _sumWidthSig = "";
        private int _sumBuiltVersion = -1;

        private void SyncSumBar()
        {
            if (DetailGrid == null || SumRow == null) return;
            HookSumScroll();
            // The fixed summary is recalculated on every call, before the width check that may
            // return early.
            UpdateSumFixed();
            var sb = new System.Text.StringBuilder();
            bool allZero = true;
            foreach (var col in DetailGrid.Columns)
            {
                if (col.Visibility != System.Windows.Visibility.Visible) continue;
                // Widths are cut to whole pixels for the signature, so changes smaller than a
                // pixel do not cause a rebuild.
                int wi = (int)col.ActualWidth;
                if (wi > 0) allZero = false;
                sb.Append(wi).Append('|');
            }
            // Returns before the signature is saved, so the next layout pass tries again once the
            // columns have real widths.
            if (allZero) return; // 表格未排列出宽度，下次 LayoutUpdated 再建
            string sig = sb.ToString();
            // The signature lists the visible widths in column order. For example, "120|80|64|"
            // with the same data version means there is nothing to rebuild.
            if (sig == _sumWidthSig && _sumBuiltVersion == _sumDataVersion) return;
            _sumWidthSig = sig;
            _sumBuiltVersion = _sumDataVersion;
            RebuildSumBar();
        }

        /// <summary>
        /// Builds one TextBlock per visible column, with the column's exact width, so that the
        /// cells line up under the grid.
        /// </summary>
        private void RebuildSumBar()
        {
            double q = 0; decimal m = 0;
            foreach (var it in _details) { q += it.Quantity; m += it.Subtotal; }
            string qs = q == Math.Truncate(q) ? q.ToString("0") : q.ToString("0.##");

            SumRow.Children.Clear();
            foreach (var col in DetailGrid.Columns)
            {
                if (col.Visibility != System.Windows.Visibility.Visible) continue;
                string h = col.Header?.ToString() ?? "";
                string t = "";
                bool right = true;
                // Columns are found by their header text. The label goes under the member column,
                // and the totals go under the quantity and amount columns. All other cells stay
                // empty and centred.
                if (h == "会员") { t = "合计"; }
                else if (h == "数量") { t = qs; }
                else if (h == "金额") { t = "¥" + m.ToString("F2"); }
                else { right = false; }
                var tb = new System.Windows.Controls.TextBlock
                {
                    Width = col.ActualWidth,
                    Text = t,
                    FontSize = 13,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Padding = new System.Windows.Thickness(6, 0, 6, 0),
                    TextAlignment = right ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Center
                };
                // Set as a resource reference, so the text colour follows later changes to the
                // "Accent" resource without a rebuild.
                tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Accent");
                SumRow.Children.Add(tb);
            }
        }
        // ---- 明细行模型 ----
        public class CategoryOption { public int Id { get; set; } public string Name { get; set; } }
        /// <summary>
        /// Option models for the filter drop-downs, where Id 0 stands for "all".
        /// </summary>
        public class SupplierOption { public int Id { get; set; } public string Name { get; set; } }
        public class OperatorOption { public int Id { get; set; } public string DisplayName { get; set; } }
        /// <summary>
        /// One order line in the grid. The text properties turn numeric fields into display strings
        /// that are shared by the grid and the CSV export.
        /// </summary>
        public class DetailRow
        {
            public string OrderNo { get; set; }
            public string StoreName { get; set; }
            public string MemberName { get; set; }
            public bool IsMember { get { return !string.IsNullOrEmpty(MemberName); } }
            /// <summary>
            /// Defaults to "windows", which is the same fallback LoadDetailsAsync uses when the
            /// source is missing or empty.
            /// </summary>
            public string Source { get; set; } = "windows";
            public string ProductCode { get; set; }
            public string Barcode { get; set; }
            public string ProductName { get; set; }
            public string Unit { get; set; }
            public double Quantity { get; set; }
            public string QuantityText
            {
                get { return Quantity == Math.Truncate(Quantity) ? Quantity.ToString("0") : Quantity.ToString("0.##"); }
            }
            public decimal Price { get; set; }
            public decimal OriginalPrice { get; set; }
            public string OriginalPriceText
            {
                // Zero or negative prices show "-" instead of an amount. For example, 12.5 shows
                // as "¥12.50".
                get { return OriginalPrice > 0 ? OriginalPrice.ToString("¥0.00") : "-"; }
            }
            public double DiscountRate { get; set; }
            public string DiscountText
            {
                // Shows "-" for no discount. The default rate of 100 falls outside the range, and
                // so does any rate above 99.995, which would round to "100%". For example, 85.5
                // shows as "85.5%".
                get { return DiscountRate > 0 && DiscountRate < 99.995 ? DiscountRate.ToString("0.##") + "%" : "-"; }
            }
            public bool HasPriceChange
            {
                // True only when an original price exists and differs from the sale price by more
                // than 0.009. For example, 10.00 against 9.99 counts as a change.
                get { return OriginalPrice > 0 && Math.Abs(OriginalPrice - Price) > 0.009m; }
            }
            public decimal CostPrice { get; set; }
            public string CostPriceText
            {
                get { return CostPrice > 0 ? CostPrice.ToString("¥0.00") : "-"; }
            }
            public decimal Subtotal { get; set; }
            public string CreatedAt { get; set; }
            public string BrandName { get; set; }

            // ---- 退货标记 ----
            public bool IsReturnLine { get; set; }
            public string TypeBadgeCode { get; set; } = "";
            public string TypeBadgeText { get; set; } = "";
            public string TypeBadgeTip { get; set; } = "";
            /// <summary>
            /// Only return lines get a badge code, so this is true exactly for the rows flagged in
            /// LoadDetailsAsync.
            /// </summary>
            public bool HasTypeBadge { get { return !string.IsNullOrEmpty(TypeBadgeCode); } }
        }
    }
}
