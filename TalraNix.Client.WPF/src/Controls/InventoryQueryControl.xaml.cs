/*
 * Shows a paged, filterable stock list for stores, fetched as JSON through ApiHelper, with CSV
 * export and a day-clear mode. LoadFilterData fills the store, category-tree and brand pickers,
 * and BuildQueryUrl turns the current picker and checkbox state into a query string. LoadData uses
 * that string for one page driven by Pager, and BtnExport_Click uses it to fetch every page in
 * chunks of 500. EnterDayClearMode switches _queryPath, locks the store list to one entry and
 * shows the quick-damage button, which posts a write-off and then reloads. MapItem is the one
 * JSON-to-row conversion shared by the grid and the export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class InventoryQueryControl : UserControl
    {
        /// <summary>
        /// Bound once as the grid's ItemsSource in the constructor, so it is cleared and refilled
        /// in place rather than replaced.
        /// </summary>
        private ObservableCollection<InventoryItem> _items = new ObservableCollection<InventoryItem>();
        /// <summary>
        /// Index-aligned with CmbStore: BuildQueryUrl and BtnQuickDamage_Click read
        /// _stores[CmbStore.SelectedIndex], so the list and the combo's ItemsSource must always be
        /// changed together.
        /// </summary>
        private List<StoreItem> _stores = new List<StoreItem>();
        private List<CategoryItem> _allCategories = new List<CategoryItem>();
        /// <summary>
        /// 0 means no category filter; BuildQueryUrl only sends categoryId when this is positive.
        /// </summary>
        private int _selectedCategoryId = 0;
        /// <summary>
        /// Server-reported row count of the last successful LoadData; Pager reads it through the
        /// lambda passed to Attach.
        /// </summary>
        private int _total = 0;
        /// <summary>
        /// Re-entry guard so a second click cannot start a parallel export while pages are still
        /// being fetched.
        /// </summary>
        private bool _exporting = false;

        // 日清盘点专用模式：固定单店 + 查询走 /api/inventory/day-clear/query
        private int _fixedStoreId = 0;          // >0 表示锁定门店
        /// <summary>
        /// Shown as the single locked store entry; ApplyFixedStore falls back to a generic label
        /// when this is empty.
        /// </summary>
        private string _fixedStoreName = "";
        /// <summary>
        /// Swapped to the day-clear endpoint by EnterDayClearMode; both LoadData and the export
        /// read it through BuildQueryUrl.
        /// </summary>
        private string _queryPath = "/api/inventory/query";

        /// <summary>
        /// deferLoad=true 时构造后不立即加载数据——容器控件（导出中心）直接组合本控件时
        /// 可先挂好事件再调 LoadData，避免 InitializeComponent 期间事件未绑定收不到首刷通知。
        /// </summary>
        public InventoryQueryControl() : this(false) { }
        /// <summary>
        /// With deferLoad true, the caller must call LoadFilterData and LoadData itself, or
        /// EnterDayClearMode, which calls both.
        /// </summary>
        public InventoryQueryControl(bool deferLoad)
        {
            InitializeComponent();
            DgInventory.ItemsSource = _items;

            // 分页栏复用：换页/换页长 → 刷新数据
            Pager.Attach(() => _total, (page, size) => LoadData());
            ApplyColumnToggles();

            if (!deferLoad)
            {
                LoadFilterData();
                LoadData();
            }
        }

        /// <summary>
        /// 日清盘点入口：锁定门店、走 day-clear 专用接口、一键全选 + 快速报损。
        /// 调用方需在构造后显式调用；构造时 CmbStore 尚未填充，这里同时处理“已填充/未填充”两种顺序。
        /// </summary>
        public void EnterDayClearMode(int storeId, string storeName)
        {
            _fixedStoreId = storeId;
            _fixedStoreName = storeName ?? "";
            _queryPath = "/api/inventory/day-clear/query";

            ChkDayClear.IsChecked = true;
            BtnQuickDamage.Visibility = Visibility.Visible;

            // Runs before LoadFilterData so that the LoadData call just below already sees the
            // locked store. If the store request completes later, LoadFilterData rebuilds _stores
            // and calls ApplyFixedStore again, so the lock survives either order.
            ApplyFixedStore();
            LoadFilterData();   // 分类/品牌树下拉照常加载（后端 day-clear 查询也接受分类/品牌过滤）
            // Back to the first page, since the endpoint and the store have changed.
            Pager.Reset();
            LoadData();
        }

        private void ApplyFixedStore()
        {
            // Does nothing outside day-clear mode, which lets LoadFilterData call it
            // unconditionally through its _fixedStoreId check.
            if (_fixedStoreId <= 0) return;
            _stores.Clear();
            _stores.Add(new StoreItem { Id = _fixedStoreId, Name = string.IsNullOrEmpty(_fixedStoreName) ? "本店" : _fixedStoreName });
            // Resetting to null first forces the combo to re-read the list, because the List
            // object is the same instance and has no change notifications.
            CmbStore.ItemsSource = null;
            CmbStore.ItemsSource = _stores;
            CmbStore.SelectedIndex = 0;
            // The "all stores" entry is dropped here, so BtnRefresh_Click's SelectedIndex = 0
            // still lands on the locked store.
            CmbStore.IsEnabled = false;
        }

        private void ColToggle_Changed(object sender, RoutedEventArgs e)
        {
            ApplyColumnToggles();
        }

        private void ApplyColumnToggles()
        {
            // ColToggle_Changed can run while InitializeComponent is still building the tree,
            // before the column fields are assigned.
            if (ColLastCost == null || ColRetailPrice == null) return;
            ColLastCost.Visibility = ChkShowLastCost.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ColRetailPrice.Visibility = ChkShowRetail.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Missing fields become empty strings or whatever SafeGetDouble returns. Only status
        /// "disabled" produces visible status text; any other value leaves StatusText empty.
        /// </summary>
        private static InventoryItem MapItem(JObject item)
        {
            return new InventoryItem
            {
                ProductCode = item["productCode"]?.ToString() ?? "",
                ProductName = item["productName"]?.ToString() ?? "",
                Barcode = item["barcode"]?.ToString() ?? "",
                CategoryName = item["categoryName"]?.ToString() ?? "",
                BrandName = item["brandName"]?.ToString() ?? "",
                Unit = item["unit"]?.ToString() ?? "",
                Quantity = ApiHelper.SafeGetDouble(item["quantity"]),
                StoreName = item["storeName"]?.ToString() ?? "",
                StatusText = (item["status"]?.ToString() ?? "") == "disabled" ? "停用" : "",
                LastCostPrice = ApiHelper.SafeGetDouble(item["lastCostPrice"]),
                RetailPrice = ApiHelper.SafeGetDouble(item["retailPrice"])
            };
        }

        /// <summary>
        /// async void, so the caller does not wait. The store, category and brand pickers fill as
        /// each request returns, and any failure leaves the remaining pickers unfilled without a
        /// message.
        /// </summary>
        private async void LoadFilterData()
        {
            try
            {
                // 门店：按当前角色库存视图权限筛选
                var sResp = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                _stores.Clear();
                // Id 0 is the "all" sentinel; BuildQueryUrl omits storeId for it, and
                // BtnQuickDamage_Click refuses it.
                _stores.Add(new StoreItem { Id = 0, Name = "全部" });
                foreach (var s in StorePermissionHelper.ParseAndFilter(sResp, "view", false))
                {
                    int sid = ApiHelper.SafeGetInt(s["id"]);
                    // Entries without a positive id are skipped so they cannot collide with the
                    // id-0 sentinel.
                    if (sid > 0)
                        _stores.Add(new StoreItem { Id = sid, Name = s["name"]?.ToString() ?? "" });
                }
                CmbStore.ItemsSource = _stores;
                if (_fixedStoreId > 0)
                {
                    ApplyFixedStore();
                }
                else
                {
                    CmbStore.SelectedIndex = 0;
                    // Enabled only when there are at least two real stores. With "all" plus one
                    // store, Count is 2, so the combo stays disabled on "all" and no storeId
                    // filter is sent.
                    CmbStore.IsEnabled = _stores.Count > 2;
                }

                // 分类
                var catResp = await ApiHelper.GetAsync("/api/categories", 10000);
                var catJson = JObject.Parse(catResp);
                if (catJson["success"]?.Value<bool>() == true)
                {
                    var catData = catJson["data"] as JArray ?? new JArray();
                    _allCategories = new List<CategoryItem>();
                    foreach (var c in catData)
                    {
                        _allCategories.Add(new CategoryItem
                        {
                            Id = ApiHelper.SafeGetInt(c["id"]),
                            Name = c["name"]?.ToString() ?? "",
                            ParentId = ApiHelper.SafeGetInt(c["parentId"] ?? c["parent_id"])
                        });
                    }
                    BuildCategoryTree();
                }

                // 品牌
                var brandResp = await ApiHelper.GetAsync("/api/brands", 10000);
                var brandJson = JObject.Parse(brandResp);
                if (brandJson["success"]?.Value<bool>() == true)
                {
                    var brandData = brandJson["data"] as JArray ?? new JArray();
                    var brands = new List<BrandItem>();
                    brands.Add(new BrandItem { Id = 0, Name = "全部" });
                    foreach (var b in brandData)
                    {
                        brands.Add(new BrandItem
                        {
                            Id = ApiHelper.SafeGetInt(b["id"]),
                            Name = b["name"]?.ToString() ?? ""
                        });
                    }
                    CmbBrand.ItemsSource = brands;
                    CmbBrand.SelectedIndex = 0;
                }
            }
            catch { /* 下拉加载失败则静默处理 */ }
        }

        private void BuildCategoryTree()
        {
            TvCategories.Items.Clear();
            // ParentId 0 marks a root. A category whose parent id matches no loaded category is
            // never reached and does not appear in the tree.
            var topCategories = _allCategories.Where(c => c.ParentId == 0).ToList();
            foreach (var c in topCategories)
            {
                var item = new TreeViewItem { Header = c.Name, Tag = c.Id };
                AddCategoryChildren(item, c.Id);
                TvCategories.Items.Add(item);
            }
        }

        /// <summary>
        /// Depth-first recursion: each node scans the full _allCategories list for its children, so
        /// each level costs one pass over the list.
        /// </summary>
        private void AddCategoryChildren(TreeViewItem parent, int parentId)
        {
            var children = _allCategories.Where(c => c.ParentId == parentId).ToList();
            foreach (var c in children)
            {
                var item = new TreeViewItem { Header = c.Name, Tag = c.Id };
                AddCategoryChildren(item, c.Id);
                parent.Items.Add(item);
            }
        }

        private void BtnCategorySelect_Click(object sender, RoutedEventArgs e)
        {
            CategoryTreePopup.IsOpen = true;
        }

        private void BtnCategoryAll_Click(object sender, RoutedEventArgs e)
        {
            // Only changes the filter state; the list reloads when the user clicks search.
            _selectedCategoryId = 0;
            TxtCategoryDisplay.Text = "全部";
            CategoryTreePopup.IsOpen = false;
        }

        private void TvCategories_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var selected = TvCategories.SelectedItem as TreeViewItem;
            if (selected != null)
            {
                // Tag holds the category id set in BuildCategoryTree and AddCategoryChildren. As
                // with "all", no reload happens until search.
                _selectedCategoryId = (int)(selected.Tag ?? 0);
                TxtCategoryDisplay.Text = selected.Header.ToString();
                CategoryTreePopup.IsOpen = false;
            }
        }

        /// <summary>按当前筛选条件拼查询 URL。withPage=false 时不带 page/pageSize（导出全量）。</summary>
        private string BuildQueryUrl(bool withPage)
        {
            // Every parameter is appended with a trailing '&', and the final branch either adds
            // the paging pair or trims that '&'. Example: store 3, keyword "a b", Pager on page 2
            // of size 50 gives "/api/inventory/query?storeId=3&keyword=a%20b&page=2&pageSize=50".
            string url = _queryPath + "?";

            int storeId = 0;
            int selStoreIdx = CmbStore.SelectedIndex;
            if (selStoreIdx >= 0 && selStoreIdx < _stores.Count)
                storeId = _stores[selStoreIdx].Id;
            if (storeId > 0) url += "storeId=" + storeId + "&";

            var brand = CmbBrand.SelectedItem as BrandItem;
            int brandId = (brand != null && brand.Id > 0) ? brand.Id : 0;
            if (brandId > 0) url += "brandId=" + brandId + "&";

            if (_selectedCategoryId > 0) url += "categoryId=" + _selectedCategoryId + "&";

            // A product picked from the suggestion box takes precedence, and the typed keyword is
            // then not sent at all.
            int productId = PfbProduct.SelectedProductId;
            if (productId > 0) url += "productId=" + productId + "&";
            else
            {
                string kw = PfbProduct.KeywordText;
                if (!string.IsNullOrEmpty(kw))
                    url += "keyword=" + Uri.EscapeDataString(kw) + "&";
            }

            if (ChkIncludeDisabled.IsChecked == true) url += "includeDisabled=1&";
            if (ChkHideZero.IsChecked == true) url += "excludeZero=1&";
            if (ChkDayClear.IsChecked == true) url += "dayClear=1&";

            // Without paging and with no filters, the URL ends in a bare "?"; BtnExport_Click
            // checks for that before appending its own paging.
            if (withPage)
                url += "page=" + Pager.Page + "&pageSize=" + Pager.PageSize;
            else
                url = url.TrimEnd('&');
            return url;
        }

        private async void LoadData()
        {
            try
            {
                // Rebuilt on every call, so paging through Pager keeps whatever filters are
                // currently set in the controls, even ones not yet applied with search.
                string url = BuildQueryUrl(true);
                // 放宽超时适应大包
                string response = await ApiHelper.GetAsync(url, 60000);
                var json = JObject.Parse(response);

                // A response with success not true leaves the previous rows and totals on screen
                // without a message.
                if (json["success"]?.Value<bool>() != true)
                    return;

                _items.Clear();
                var data = json["data"] as JArray ?? new JArray();
                double totalQty = 0;

                foreach (var item in data)
                {
                    var mapped = MapItem((JObject)item);
                    _items.Add(mapped);
                    totalQty += mapped.Quantity;
                }

                // Falls back to this page's row count when the server sends no total, which makes
                // Pager see a single page.
                _total = json["total"]?.Value<int>() ?? data.Count;
                TxtCountSummary.Text = "共 " + _total + " 种商品";
                // The quantity sum covers only the rows on this page, not the whole filtered set.
                TxtQtySummary.Text = "本页 " + totalQty.ToString("0.####");
                Pager.SetTotal(_total);
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载库存数据失败: " + ex.Message);
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Resets to page one before reloading, because new filters can shrink the result below
            // the current page.
            Pager.Reset();
            LoadData();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            _selectedCategoryId = 0;
            TxtCategoryDisplay.Text = "全部";
            PfbProduct.Clear();
            // In normal mode index 0 is "all"; in day-clear mode it is the locked store.
            CmbStore.SelectedIndex = 0;
            CmbBrand.SelectedIndex = 0;
            Pager.Reset();
            LoadData();
        }

        /// <summary>快速报损 = 一键把本店「日清」商品的现有库存全部清零（走 /api/damage/day-clear）。</summary>
        private async void BtnQuickDamage_Click(object sender, RoutedEventArgs e)
        {
            int storeId = 0; string storeName = "";
            int sel = CmbStore.SelectedIndex;
            if (sel >= 0 && sel < _stores.Count)
            { storeId = _stores[sel].Id; storeName = _stores[sel].Name; }
            // Blocks the "all" sentinel, so a write-off always targets one concrete store.
            if (storeId <= 0)
            {
                MessageBox.Show("请先选择门店再快速报损", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show($"确定把本店所有「日清」商品的库存全部清零吗？\n\n此操作会生成一张已审核的日清单，库存变动不可撤销。",
                    "快速报损确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Disabled for the duration of the request and re-enabled in finally, including after
            // a failure or exception, to prevent double submission.
            BtnQuickDamage.IsEnabled = false;
            try
            {
                var body = new JObject
                {
                    ["storeId"] = storeId,
                    ["storeName"] = storeName,
                    ["operatorId"] = CurrentSession.UserId,
                    ["operatorName"] = CurrentSession.DisplayName ?? CurrentSession.Username ?? "",
                    ["remark"] = "收银台日清快速报损"
                }.ToString(Formatting.None);
                // The longer 120-second timeout is passed because the server builds a whole
                // document in this call.
                var resp = await ApiHelper.PostAsync("/api/damage/day-clear", body, 120000);
                var json = JObject.Parse(resp);
                // Value<bool> on a missing "success" key throws, and the outer catch reports that
                // as a failure.
                if (json.Value<bool>("success"))
                {
                    int n = json.Value<int?>("itemCount") ?? 0;
                    double q = json.Value<double?>("totalQty") ?? 0;
                    MessageBox.Show($"日清单已生成：{json.Value<string>("documentNo")}\n共 {n} 个商品，数量合计 {q:0.####}",
                        "快速报损完成", MessageBoxButton.OK, MessageBoxImage.Information);
                    // 报损后库存变化，回到未筛选状态重拉
                    _selectedCategoryId = 0;
                    TxtCategoryDisplay.Text = "全部";
                    PfbProduct.Clear();
                    Pager.Reset();
                    LoadData();
                }
                else
                {
                    MessageBox.Show(json.Value<string>("error") ?? "快速报损失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("快速报损失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnQuickDamage.IsEnabled = true;
            }
        }

        private async void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_exporting) return;
            _exporting = true;
            BtnExport.IsEnabled = false;
            BtnExport.Content = "导出中…";
            try
            {
                string baseUrl = BuildQueryUrl(false);
                // URL 分隔：baseUrl 末尾可能是 ?；组合查询串统一以 & 接续
                string sep = baseUrl.EndsWith("?") ? "" : "&";

                var all = new List<InventoryItem>();
                int pageNo = 1;
                int total = -1;
                while (true)
                {
                    // 分页拉取（每页 500），避免一次性返回大包卡死/超时
                    string url = baseUrl + sep + "page=" + pageNo + "&pageSize=500";
                    JObject json = null;
                    Exception lastErr = null;
                    // Up to three tries per page, waiting 2 s after the first failure and 4 s
                    // after the second. The final failure leaves json null and raises the
                    // exception below, which the outer catch shows.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        try
                        {
                            string resp = await ApiHelper.GetAsync(url, 60000);
                            json = JObject.Parse(resp);
                            lastErr = null;
                            break;
                        }
                        catch (Exception pageEx)
                        {
                            lastErr = pageEx;
                            if (attempt < 3)
                            {
                                BtnExport.Content = "第 " + pageNo + " 页失败，重试中（" + attempt + "/2）…";
                                await Task.Delay(attempt * 2000);
                            }
                        }
                    }
                    if (json == null)
                        throw new Exception("已获取 " + all.Count + " 条，第 " + pageNo + " 页拉取失败：" +
                                            (lastErr != null ? lastErr.Message : "未知错误") + "。请确认服务端正常后重新导出");
                    if (json["success"]?.Value<bool>() != true)
                    {
                        MessageBox.Show(json["error"]?.ToString() ?? "导出失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // This early return, and the others below, still runs the finally block
                        // that restores the button.
                        return;
                    }
                    var data = json["data"] as JArray ?? new JArray();
                    // Recomputed on every page. Without a server total, it becomes the rows
                    // collected so far, which ends the loop at the check below.
                    total = json["total"]?.Value<int>() ?? (all.Count + data.Count);

                    // 防卡死上限：> 50000 条直接拦
                    if (pageNo == 1 && total > 50000)
                    {
                        MessageBox.Show("当前筛选共 " + total + " 条，超过 " + 50000 + " 条导出上限，请先选择门店或分类缩小范围后再导出",
                                        "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    foreach (JObject item in data)
                        all.Add(MapItem(item));

                    BtnExport.Content = "导出中 " + Math.Min(all.Count, total) + "/" + total + "…";

                    // 本页不足 500 或已取完 → 结束
                    if (data.Count < 500 || all.Count >= total) break;
                    pageNo++;
                }

                if (all.Count == 0)
                {
                    MessageBox.Show("当前筛选没有数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "导出库存查询",
                    Filter = "CSV 文件 (*.csv)|*.csv",
                    FileName = "库存查询_" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv"
                };
                if (dlg.ShowDialog() != true) return;

                var sb = new System.Text.StringBuilder();
                // UTF-8 BOM + CRLF 保证 Excel 打开不乱码、换行正常
                sb.Append("商品编码,商品名称,条码,分类,品牌,单位,库存数量,门店,状态,最后进价,售价\r\n");
                foreach (var it in all)
                {
                    sb.Append(Csv(it.ProductCode)).Append(',');
                    sb.Append(Csv(it.ProductName)).Append(',');
                    sb.Append(Csv(it.Barcode)).Append(',');
                    sb.Append(Csv(it.CategoryName)).Append(',');
                    sb.Append(Csv(it.BrandName)).Append(',');
                    sb.Append(Csv(it.Unit)).Append(',');
                    // The quantity is written with default double formatting, while both prices
                    // are fixed to two decimals.
                    sb.Append(it.Quantity).Append(',');
                    sb.Append(Csv(it.StoreName)).Append(',');
                    sb.Append(Csv(it.StatusText)).Append(',');
                    sb.Append(it.LastCostPrice.ToString("0.00")).Append(',');
                    sb.Append(it.RetailPrice.ToString("0.00")).Append("\r\n");
                }
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(),
                    new System.Text.UTF8Encoding(true));
                MessageBox.Show("已导出 " + all.Count + " 条到：" + dlg.FileName, "完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _exporting = false;
                BtnExport.IsEnabled = true;
                BtnExport.Content = "导出 CSV";
            }
        }

        /// <summary>
        /// RFC 4180 style quoting, applied only when needed. Example: a,"b" becomes "a,""b""", and
        /// null becomes an empty field.
        /// </summary>
        private static string Csv(string value)
        {
            value = value ?? "";
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }

    /// <summary>
    /// One grid row, built only by MapItem and shared by the grid and the CSV export.
    /// </summary>
    public class InventoryItem
    {
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string CategoryName { get; set; }
        public string BrandName { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public string StoreName { get; set; }
        public string StatusText { get; set; }
        public double LastCostPrice { get; set; }
        public double RetailPrice { get; set; }
        /// <summary>
        /// Read-only two-decimal text of the price, recomputed on each read; it has no change
        /// notification.
        /// </summary>
        public string LastCostPriceText { get { return LastCostPrice.ToString("0.00"); } }
        public string RetailPriceText { get { return RetailPrice.ToString("0.00"); } }
    }

    public class CategoryItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 0 means top level for BuildCategoryTree.
        /// </summary>
        public int ParentId { get; set; }
    }
}
