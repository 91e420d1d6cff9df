/*
 * Shows a filterable inventory-change ledger in WPF. It loads store, category and brand filter
 * lists from the API, then queries inventory detail rows using the chosen filters and date range.
 * Rows fill an observable collection, which the pager slices for the grid, and they feed the in,
 * out and after-quantity totals. Categories arrive as a flat parent-linked list and are rebuilt
 * into a tree shown in a popup. The export button writes every loaded row, not only the visible
 * page, to a quoted CSV file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Services;
using System.Windows.Controls.Primitives;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    public partial class InventoryDetailControl : UserControl
    {
        /// <summary>
        /// Full result set from the last query; the grid only ever shows a page-sized slice of it,
        /// and export reads all of it.
        /// </summary>
        private ObservableCollection<InventoryDetailItem> _list = new ObservableCollection<InventoryDetailItem>();
        /// <summary>
        /// Store choices, with an Id 0 entry at index 0 standing for no store filter.
        /// </summary>
        private List<StoreItem> _stores = new List<StoreItem>();
        /// <summary>
        /// Category filter sent to the API; 0 means no category restriction and is what the "all"
        /// button and refresh restore.
        /// </summary>
        private int _selectedCategoryId = 0;
        /// <summary>
        /// Flat category list in server order; the tree and child-id lookups walk it by ParentId.
        /// </summary>
        private List<CategoryTreeItem> _allCategories = new List<CategoryTreeItem>();
        /// <summary>
        /// Brand choices, with an Id 0 entry at index 0 standing for no brand filter.
        /// </summary>
        private List<BrandItem> _brands = new List<BrandItem>();

        public InventoryDetailControl()
        {
            InitializeComponent();
            // The initial binding is replaced by the pager's page slice once the pager refreshes.
            DgDetails.ItemsSource = _list;
            // The pager asks for the total count and hands back a 1-based page and size; for
            // example, page 3 with size 20 skips 40 rows and shows rows 41 to 60.
            Pager.Attach(() => _list.Count, (page, size) =>
            {
                DgDetails.ItemsSource = _list.Skip((page - 1) * size).Take(size).ToList();
            });

            // Both dates default to today, so the first query covers a single day.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            // Both calls are async void and are not awaited. LoadData can read the combo boxes
            // before their lists are assigned, in which case SelectedItem is null and store and
            // brand fall back to 0.
            LoadFilterData();
            LoadData();
        }

        /// <summary>
        /// Fills the three filter sources in sequence: stores, then categories, then brands. An
        /// exception at any step is swallowed, which leaves the later filters unfilled.
        /// </summary>
        private async void LoadFilterData()
        {
            try
            {
                var storeJson = await ApiHelper.GetAsync("/api/stores?scope=view");
                var sj = JObject.Parse(storeJson);
                _stores.Clear();
                // The Id 0 entry is inserted first, so SelectedIndex 0 always means no store
                // filter.
                _stores.Add(new StoreItem { Id = 0, Name = "全部" });
                foreach (var s in StorePermissionHelper.ParseAndFilter(storeJson))
                {
                    int id = ApiHelper.SafeGetInt(s["id"]);
                    // Only rows with a positive id are added, which keeps the Id 0 entry unique.
                    if (id > 0)
                        _stores.Add(new StoreItem { Id = id, Name = s["name"]?.ToString() ?? "" });
                }
                CmbStore.ItemsSource = _stores;
                CmbStore.SelectedIndex = 0;
                // The list holds the Id 0 entry plus the permitted stores, so a count of 2 means a
                // single store and the combo box stays locked on index 0.
                CmbStore.IsEnabled = _stores.Count > 2;

                var catJson = await ApiHelper.GetAsync("/api/categories");
                var cj = JObject.Parse(catJson);
                _allCategories.Clear();
                // Categories are read only when the envelope reports success; otherwise the list
                // stays empty and the tree is cleared to nothing.
                if (cj["success"]?.Value<bool>() == true)
                {
                    var categories = cj["data"] as JArray;
                    if (categories != null)
                    {
                        foreach (var c in categories)
                        {
                            _allCategories.Add(new CategoryTreeItem
                            {
                                Id = ApiHelper.SafeGetInt(c["id"]),
                                Name = c["name"]?.ToString() ?? "",
                                ParentId = ApiHelper.SafeGetInt(c["parentId"] ?? c["parent_id"])
                            });
                        }
                    }
                }
                BuildCategoryTree();

                var brandJson = await ApiHelper.GetAsync("/api/brands");
                // Unlike the other two endpoints, the brand response is parsed as a bare array
                // without a success envelope.
                var bj = JArray.Parse(brandJson);
                _brands.Clear();
                _brands.Add(new BrandItem { Id = 0, Name = "全部" });
                foreach (var b in bj)
                {
                    _brands.Add(new BrandItem
                    {
                        Id = ApiHelper.SafeGetInt(b["id"]),
                        Name = b["name"]?.ToString() ?? ""
                    });
                }
                CmbBrand.ItemsSource = _brands;
                CmbBrand.SelectedIndex = 0;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds the popup tree from scratch. Categories with ParentId 0 become roots, and each
        /// node's Tag keeps its CategoryTreeItem for the selection handler.
        /// </summary>
        private void BuildCategoryTree()
        {
            TvCategories.Items.Clear();
            var roots = _allCategories.FindAll(c => c.ParentId == 0);
            foreach (var root in roots)
            {
                var item = new TreeViewItem
                {
                    Header = root.Name,
                    Tag = root,
                    IsExpanded = false
                };
                AddCategoryChildren(item, root.Id);
                TvCategories.Items.Add(item);
            }
        }

        /// <summary>
        /// Recursively attaches every category whose ParentId matches, in list order. It rescans
        /// the whole list at each level, so cost grows with depth times list size.
        /// </summary>
        private void AddCategoryChildren(TreeViewItem parentItem, int parentId)
        {
            var children = _allCategories.FindAll(c => c.ParentId == parentId);
            foreach (var child in children)
            {
                var item = new TreeViewItem
                {
                    Header = child.Name,
                    Tag = child,
                    IsExpanded = false
                };
                AddCategoryChildren(item, child.Id);
                parentItem.Items.Add(item);
            }
        }

        private void BtnCategorySelect_Click(object sender, RoutedEventArgs e)
        {
            CategoryTreePopup.IsOpen = true;
        }

        /// <summary>
        /// Picking any node sets the category filter and closes the popup. The query itself only
        /// runs on search or refresh.
        /// </summary>
        private void TvCategories_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var selected = TvCategories.SelectedItem as TreeViewItem;
            if (selected != null)
            {
                var cat = selected.Tag as CategoryTreeItem;
                if (cat != null)
                {
                    _selectedCategoryId = cat.Id;
                    TxtCategoryDisplay.Text = cat.Name;
                    CategoryTreePopup.IsOpen = false;
                }
            }
        }

        private void BtnCategoryAll_Click(object sender, RoutedEventArgs e)
        {
            _selectedCategoryId = 0;
            TxtCategoryDisplay.Text = "全部";
            CategoryTreePopup.IsOpen = false;
        }

        /// <summary>
        /// Returns the category plus all its descendants in depth-first order; a non-positive id
        /// returns an empty list, not a list containing 0.
        /// </summary>
        private List<int> GetCategoryAndChildIds(int categoryId)
        {
            var ids = new List<int>();
            if (categoryId <= 0) return ids;
            ids.Add(categoryId);
            CollectChildCategoryIds(categoryId, ids);
            return ids;
        }

        /// <summary>
        /// Depth-first walk over the flat list: for every direct child it adds the child, then
        /// recurses into that child before moving to the next sibling.
        /// </summary>
        private void CollectChildCategoryIds(int parentId, List<int> ids)
        {
            foreach (var c in _allCategories)
            {
                if (c.ParentId == parentId)
                {
                    ids.Add(c.Id);
                    CollectChildCategoryIds(c.Id, ids);
                }
            }
        }

        /// <summary>
        /// Builds the query from the current filters, replaces the whole result set, recomputes the
        /// summary totals and sends the pager back to its first page. Failures are reported through
        /// the error dialog.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                int storeId = (CmbStore.SelectedItem as StoreItem)?.Id ?? 0;
                int brandId = (CmbBrand.SelectedItem as BrandItem)?.Id ?? 0;
                string docType = GetSelectedDocType();
                int productId = PfbProduct.SelectedProductId;
                // A chosen product overrides free text: the keyword is sent empty and productId is
                // appended below.
                string keyword = productId > 0 ? "" : PfbProduct.KeywordText;
                // Dates go out as yyyy-MM-dd, and an unset picker sends an empty value.
                string start = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string end = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                // Only the keyword is URL-escaped; the other values are numbers, fixed
                // document-type codes or formatted dates.
                var url = $"/api/inventory/details?storeId={storeId}&categoryId={_selectedCategoryId}" +
                          $"&brandId={brandId}&documentType={docType}&keyword={Uri.EscapeDataString(keyword)}&startDate={start}&endDate={end}";
                if (productId > 0) url += $"&productId={productId}";
                var json = await ApiHelper.GetAsync(url);
                var d = JObject.Parse(json);
                // Clearing happens only after the response has been parsed, so a failed request or
                // a failed parse keeps the previous rows.
                _list.Clear();
                double totalIn = 0, totalOut = 0, totalAfter = 0;
                if (d["success"]?.Value<bool>() == true)
                {
                    var data = d["data"] as JArray;
                    if (data != null)
                    {
                        foreach (var row in data)
                        {
                            string dtype = row["documentType"]?.ToString() ?? "";
                            double changeQty = ApiHelper.SafeGetDouble(row["changeQuantity"]);
                            _list.Add(new InventoryDetailItem
                            {
                                StoreId = ApiHelper.SafeGetInt(row["storeId"]),
                                StoreName = row["storeName"]?.ToString() ?? "",
                                ProductId = ApiHelper.SafeGetInt(row["productId"]),
                                ProductCode = row["productCode"]?.ToString() ?? "",
                                ProductName = row["productName"]?.ToString() ?? "",
                                Barcode = row["barcode"]?.ToString() ?? "",
                                Unit = row["unit"]?.ToString() ?? "",
                                CategoryName = row["categoryName"]?.ToString() ?? "",
                                BrandName = row["brandName"]?.ToString() ?? "",
                                DocumentType = dtype,
                                DocumentTypeText = GetDocTypeText(dtype),
                                DocumentId = ApiHelper.SafeGetInt(row["documentId"]),
                                DocumentNo = row["documentNo"]?.ToString() ?? "",
                                ChangeQuantity = changeQty,
                                BeforeQuantity = ApiHelper.SafeGetDouble(row["beforeQuantity"]),
                                AfterQuantity = ApiHelper.SafeGetDouble(row["afterQuantity"]),
                                OperatorName = row["operatorName"]?.ToString() ?? "",
                                CreatedAt = row["createdAt"]?.ToString() ?? ""
                            });
                            // Zero changes fall into the out branch but add nothing. For example,
                            // changes of +5, -3 and -2 give totalIn 5 and totalOut -5.
                            if (changeQty > 0) totalIn += changeQty;
                            else totalOut += changeQty;
                            // After-quantities are summed across every row, so several rows for
                            // the same product each add to the total.
                            totalAfter += ApiHelper.SafeGetDouble(row["afterQuantity"]);
                        }
                    }
                }
                // The "0.####" format keeps up to four decimals and drops trailing zeros; 2.50
                // shows as 2.5.
                TxtChangeInSummary.Text = "+" + totalIn.ToString("0.####");
                // totalOut is negative or zero, so negating it displays a positive amount, for
                // example -5 shows as 5.
                TxtChangeOutSummary.Text = (-totalOut).ToString("0.####");
                TxtAfterQtySummary.Text = totalAfter.ToString("0.####");
                // Reset goes back to page one before Refresh reapplies the slice callback to the
                // new rows.
                Pager.Reset();
                Pager.Refresh();
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex); }
        }

        /// <summary>
        /// Maps the document-type combo index to the API code. Index 0 and any unmapped index send
        /// an empty type, meaning all types.
        /// </summary>
        private string GetSelectedDocType()
        {
            switch (CmbDocType.SelectedIndex)
            {
                case 1: return "retail";
                case 2: return "adjustment";
                case 3: return "purchase";
                case 4: return "stocktake";
                case 5: return "damage";
                case 6: return "purchase_return";
                default: return "";
            }
        }

        /// <summary>
        /// Turns an API document-type code into display text. Unknown codes pass through unchanged,
        /// and day_clear has a label even though the filter offers no option for it.
        /// </summary>
        private string GetDocTypeText(string dtype)
        {
            switch (dtype)
            {
                case "retail": return "零售";
                case "adjustment": return "调整";
                case "purchase": return "采购";
                case "stocktake": return "盘点";
                case "damage": return "报损";
                case "day_clear": return "日清单";
                case "purchase_return": return "采退";
                default: return dtype;
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e) { LoadData(); }

        /// <summary>
        /// Restores every filter to its default (today, index 0 everywhere, no category or product)
        /// and then reloads.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            CmbStore.SelectedIndex = 0;
            _selectedCategoryId = 0;
            TxtCategoryDisplay.Text = "全部";
            CmbBrand.SelectedIndex = 0;
            CmbDocType.SelectedIndex = 0;
            PfbProduct.Clear();
            LoadData();
        }

        /// <summary>
        /// The quick-date buttons only set the pickers and highlight the pressed button; nothing is
        /// fetched until search is pressed.
        /// </summary>
        private void BtnDateToday_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        private void BtnDateWeek_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var today = DateTime.Today;
            var dayOfWeek = (int)today.DayOfWeek;
            // DayOfWeek counts Sunday as 0, so it is remapped to 7 to make weeks start on Monday.
            // On a Sunday the start becomes today minus 6 days; on a Wednesday (3) it becomes
            // today minus 2.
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

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Export reads the full collection, not the current page; an empty result stops
                // before the save dialog opens.
                if (_list.Count == 0) { MessageBox.Show("暂无数据可导出"); return; }
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV文件 (*.csv)|*.csv",
                    FileName = $"库存明细_{DateTime.Now:yyyyMMddHHmmss}.csv"
                };
                if (dlg.ShowDialog() == true)
                {
                    var sb = new System.Text.StringBuilder();
                    // A leading byte-order mark lets spreadsheet tools detect UTF-8.
                    sb.Append('\uFEFF'); // BOM for Excel UTF-8
                    sb.AppendLine("单据类型,单号,门店,商品分类,品牌,商品编码,商品名称,条码,单位,变动前,变动+,变动-,变动后,操作人,时间");
                    foreach (var item in _list)
                    {
                        // The signed change is split into separate in and out columns, each
                        // positive or blank. A zero change leaves both columns blank.
                        string changeInStr = item.ChangeQuantity > 0 ? item.ChangeQuantity.ToString(CultureInfo.InvariantCulture) : "";
                        string changeOutStr = item.ChangeQuantity < 0 ? Math.Abs(item.ChangeQuantity).ToString(CultureInfo.InvariantCulture) : "";
                        sb.AppendLine(
                            $"\"{CsvText(item.DocumentTypeText)}\"," +
                            $"\"{CsvText(item.DocumentNo)}\"," +
                            $"\"{CsvText(item.StoreName)}\"," +
                            $"\"{CsvText(item.CategoryName)}\"," +
                            $"\"{CsvText(item.BrandName)}\"," +
                            $"\"{CsvText(item.ProductCode)}\"," +
                            $"\"{CsvText(item.ProductName)}\"," +
                            $"\"{CsvText(item.Barcode)}\"," +
                            $"\"{CsvText(item.Unit)}\"," +
                            $"{item.BeforeQuantity.ToString(CultureInfo.InvariantCulture)}," +
                            $"{changeInStr}," +
                            $"{changeOutStr}," +
                            $"{item.AfterQuantity.ToString(CultureInfo.InvariantCulture)}," +
                            $"\"{CsvText(item.OperatorName)}\"," +
                            $"\"{CsvText(item.CreatedAt)}\""
                        );
                    }
                    System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    MessageBox.Show("导出成功！");
                }
            }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message); }
        }

        /// <summary>
        /// Doubles any embedded quote so the value can sit inside a quoted CSV field, for example
        /// a"b becomes a""b; null becomes empty.
        /// </summary>
        private static string CsvText(string s)
        {
            return (s ?? "").Replace("\"", "\"\"");
        }

        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// One ledger row as parsed from the details endpoint; DocumentTypeText is filled at load time
    /// from DocumentType.
    /// </summary>
    public class InventoryDetailItem
    {
        public int StoreId { get; set; }
        public string StoreName { get; set; } = "";
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string BrandName { get; set; } = "";
        public string DocumentType { get; set; } = "";
        public string DocumentTypeText { get; set; } = "";
        public int DocumentId { get; set; }
        public string DocumentNo { get; set; } = "";
        public double ChangeQuantity { get; set; }
        /// <summary>
        /// Grid-facing split of the signed change, matching the export's in and out columns but
        /// formatted with up to four decimals.
        /// </summary>
        public string ChangeIn => ChangeQuantity > 0 ? ChangeQuantity.ToString("0.####") : "";
        public string ChangeOut => ChangeQuantity < 0 ? Math.Abs(ChangeQuantity).ToString("0.####") : "";
        public double BeforeQuantity { get; set; }
        public double AfterQuantity { get; set; }
        public string OperatorName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    public class CategoryTreeItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int ParentId { get; set; }
    }

    /// <summary>
    /// Product lookup row; DisplayName joins the name with barcode, mnemonic code and unit,
    /// skipping empty parts, and it leaves out the category.
    /// </summary>
    public class ProductSearchItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string MnemonicCode { get; set; } = "";
        public string Unit { get; set; } = "";
        public string CategoryName { get; set; } = "";

        public string DisplayName
        {
            get
            {
                string s = Name;
                // Each non-empty part is appended after a " | " separator, for example "Name |
                // 690123 | kg" when the mnemonic code is empty.
                if (!string.IsNullOrEmpty(Barcode)) s += " | " + Barcode;
                if (!string.IsNullOrEmpty(MnemonicCode)) s += " | " + MnemonicCode;
                if (!string.IsNullOrEmpty(Unit)) s += " | " + Unit;
                return s;
            }
        }
    }
}
