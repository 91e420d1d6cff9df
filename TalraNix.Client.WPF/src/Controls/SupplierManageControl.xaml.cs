/*
 * A WPF control that loads suppliers and supplier categories from the API, filters the suppliers
 * in memory by category and keyword, and shows them one page at a time through Pager. Loading
 * categories and then suppliers fills the two backing lists. Each load rebuilds the category
 * sidebar with per-category counts, and a supplier load reruns ApplyFilter, which rebuilds
 * _filtered and refreshes the pager. Pager calls OnPage to slice _filtered into the grid. Add,
 * edit and delete go through SupplierEditDialog and the API, then reload the whole supplier list
 * from the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Shared.Models;

namespace TalraNix.Client.WPF.Controls
{
    public partial class SupplierManageControl : UserControl
    {
        /// <summary>
        /// Full supplier list from the last successful load; filtering never changes it.
        /// </summary>
        private List<SupplierItem> _suppliers = new List<SupplierItem>();
        /// <summary>
        /// Result of the current category and keyword filter, and the list Pager counts and slices.
        /// </summary>
        private List<SupplierItem> _filtered = new List<SupplierItem>();
        /// <summary>
        /// Categories as returned by the API, also handed to SupplierEditDialog for its choices.
        /// </summary>
        private List<SupplierCategoryItem> _supplierCategories = new List<SupplierCategoryItem>();
        /// <summary>
        /// Sidebar rows: a synthetic "all" row with Id 0 first, then one row per category with its
        /// supplier count.
        /// </summary>
        private List<SupplierCategoryItem> _categoryRows = new List<SupplierCategoryItem>();
        /// <summary>
        /// Zero means no category filter, which matches the "all" row's Id.
        /// </summary>
        private int _categoryId;
        private string _keyword = "";

        public SupplierManageControl()
        {
            InitializeComponent();
            // The count is passed as a lambda, so each call reads whatever list ApplyFilter last
            // stored in _filtered.
            Pager.Attach(
                () => _filtered.Count,
                OnPage);
        }

        private void OnPage(int page, int size)
        {
            // Page is 1-based: page 3 with size 20 skips 40 items and takes items 41–60. A page
            // past the end gives an empty grid.
            var data = _filtered.Skip((page - 1) * size).Take(size).ToList();
            for (int i = 0; i < data.Count; i++)
            {
                // Row numbers continue across pages, so the first row of page 3 at size 20 gets
                // RowNo 41. The number is written onto the shared SupplierItem objects.
                data[i].RowNo = (page - 1) * size + i + 1;
            }
            SupplierGrid.ItemsSource = data;
        }

        private async void SupplierManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Categories load first, so the BuildCategoryRows call inside the supplier load
                // already has every category to count.
                await LoadSupplierCategoriesAsync();
                await LoadSuppliersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载供应商失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public async void ReloadData()
        {
            // Each load has its own catch, so a failed category load does not stop the supplier
            // load. Any error is dropped without a message.
            try { await LoadSupplierCategoriesAsync(); } catch { }
            try { await LoadSuppliersAsync(); } catch { }
        }

        // ========== 数据加载 ==========

        private async Task LoadSupplierCategoriesAsync()
        {
            // Any failure here is swallowed, so the Loaded handler's message box can only report
            // supplier load errors.
            try
            {
                string body = await ApiHelper.GetAsync("/api/supplier-categories");
                var json = JObject.Parse(body);
                // A missing or non-array "data" is treated as empty, which clears the category
                // list.
                var arr = json["data"] as JArray ?? new JArray();
                _supplierCategories.Clear();
                foreach (JObject row in arr)
                {
                    _supplierCategories.Add(new SupplierCategoryItem
                    {
                        Id = ApiHelper.SafeGetInt(row, "id"),
                        Name = row.Value<string>("name") ?? "",
                        Code = row.Value<string>("code") ?? ""
                    });
                }
                // Supplier counts here come from whatever _suppliers holds now. On first load that
                // list is empty, so every count is 0 and shows blank.
                BuildCategoryRows();
            }
            catch { }
        }

        private void BuildCategoryRows()
        {
            // The selection is captured first because clearing ItemsSource drops it, and
            // SelectionChanged would then reset _categoryId to 0.
            int selectedId = _categoryId;
            _categoryRows = new List<SupplierCategoryItem>
            {
                new SupplierCategoryItem { Id = 0, Name = "全部供应商", Count = _suppliers.Count }
            };

            foreach (var cat in _supplierCategories)
            {
                _categoryRows.Add(new SupplierCategoryItem
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    Code = cat.Code,
                    Count = _suppliers.Count(s => s.CategoryId == cat.Id)
                });
            }

            // Assigning null first makes the ListBox re-read the new list instead of keeping its
            // old items.
            CategoryList.ItemsSource = null;
            CategoryList.ItemsSource = _categoryRows;
            // If the previously selected category is gone, the "all" row is selected. Index 0
            // always exists because that row is always added. Setting the selection raises
            // SelectionChanged, which reapplies the filter.
            CategoryList.SelectedItem = _categoryRows.FirstOrDefault(r => r.Id == selectedId) ?? _categoryRows[0];
        }

        private async Task LoadSuppliersAsync()
        {
            // Unlike the category load, errors here propagate to the caller, which shows them.
            string body = await ApiHelper.GetAsync("/api/suppliers");
            var json = JObject.Parse(body);
            var arr = json["data"] as JArray ?? new JArray();
            _suppliers.Clear();
            foreach (JObject row in arr)
            {
                _suppliers.Add(new SupplierItem
                {
                    Id = ApiHelper.SafeGetInt(row, "id"),
                    Name = row.Value<string>("name") ?? "",
                    Code = row.Value<string>("code") ?? "",
                    CategoryId = ApiHelper.SafeGetInt(row, "categoryId"),
                    CategoryName = row.Value<string>("categoryName") ?? "",
                    Phone = row.Value<string>("phone") ?? "",
                    Address = row.Value<string>("address") ?? "",
                    ContactName = row.Value<string>("contactName") ?? "",
                    BusinessLicense = row.Value<string>("businessLicense") ?? "",
                    CreditCode = row.Value<string>("creditCode") ?? "",
                    BankName = row.Value<string>("bankName") ?? "",
                    BankAccount = row.Value<string>("bankAccount") ?? "",
                    CreatedAt = row.Value<string>("createdAt") ?? ""
                });
            }

            // Rebuilt so the sidebar counts match the newly loaded suppliers.
            BuildCategoryRows();
            ApplyFilter(true);
        }

        // ========== 筛选 / 查询 ==========

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = CategoryList.SelectedItem as SupplierCategoryItem;
            // A null selection, as happens while ItemsSource is being replaced, means no category
            // filter.
            _categoryId = row != null ? row.Id : 0;
            TxtCategoryPath.Text = row != null ? row.Name : "全部供应商";
            ApplyFilter(true);
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // The keyword takes effect only on the button or Enter, not while typing.
            _keyword = (SearchBox.Text ?? "").Trim();
            ApplyFilter(true);
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                BtnSearch_Click(sender, e);
            }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
            _keyword = "";
            // Selecting index 0 also raises SelectionChanged, which sets the path text back to the
            // "all" row's name.
            _categoryId = 0;
            if (_categoryRows.Count > 0)
            {
                CategoryList.SelectedIndex = 0;
            }
            ApplyFilter(true);
        }

        private void ApplyFilter(bool resetPage)
        {
            IEnumerable<SupplierItem> query = _suppliers;

            // The "all" row's Id 0 skips the category condition.
            if (_categoryId > 0)
            {
                query = query.Where(s => s.CategoryId == _categoryId);
            }
            if (!string.IsNullOrEmpty(_keyword))
            {
                string kw = _keyword;
                // A case-insensitive substring match on code, name, phone or contact name, so "ab"
                // matches the code "XAB1". One matching field is enough to keep the item.
                query = query.Where(s => Contains(s.Code, kw) ||
                                         Contains(s.Name, kw) ||
                                         Contains(s.Phone, kw) ||
                                         Contains(s.ContactName, kw));
            }

            _filtered = query.ToList();
            if (resetPage)
            {
                // The pager goes back to its start before Refresh pulls the new page through
                // OnPage.
                Pager.Reset();
            }
            // Shows the filtered total, not the full supplier count.
            TxtCount.Text = "共 " + _filtered.Count + " 条";
            Pager.Refresh();
        }

        private static bool Contains(string source, string keyword)
        {
            // Empty fields never match, so an empty phone is not a hit for any keyword.
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }
            return source.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ========== 新增 / 编辑 / 删除 ==========

        private async void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // A null item opens the dialog in add mode.
            var dlg = new SupplierEditDialog(null, _supplierCategories);
            dlg.Owner = Window.GetWindow(this);
            // Only an explicit OK (true) continues; cancel or closing the window yields false or
            // null.
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            try
            {
                await ApiHelper.PostAsync("/api/suppliers", new
                {
                    name = dlg.SupplierName,
                    categoryId = dlg.CategoryId,
                    phone = dlg.Phone,
                    address = dlg.Address,
                    contactName = dlg.ContactName,
                    businessLicense = dlg.BusinessLicense,
                    creditCode = dlg.CreditCode,
                    bankName = dlg.BankName,
                    bankAccount = dlg.BankAccount
                });
                // The search is narrowed to the new name so the added supplier shows up after
                // reload. The current category filter still applies on top of it.
                _keyword = dlg.SupplierName;
                SearchBox.Text = dlg.SupplierName;
                await LoadSuppliersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RowEdit_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry their SupplierItem in Tag.
            var item = (sender as FrameworkElement)?.Tag as SupplierItem;
            if (item != null)
            {
                EditSupplier(item);
            }
        }

        private void SupplierGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = SupplierGrid.SelectedItem as SupplierItem;
            if (item != null)
            {
                EditSupplier(item);
            }
        }

        private async void EditSupplier(SupplierItem item)
        {
            var dlg = new SupplierEditDialog(item, _supplierCategories);
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            try
            {
                // The id goes in the body of the PUT. Code is not sent by either add or edit.
                await ApiHelper.PutAsync("/api/suppliers", new
                {
                    id = item.Id,
                    name = dlg.SupplierName,
                    categoryId = dlg.CategoryId,
                    phone = dlg.Phone,
                    address = dlg.Address,
                    contactName = dlg.ContactName,
                    businessLicense = dlg.BusinessLicense,
                    creditCode = dlg.CreditCode,
                    bankName = dlg.BankName,
                    bankAccount = dlg.BankAccount
                });
                await LoadSuppliersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void RowDelete_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as FrameworkElement)?.Tag as SupplierItem;
            if (item == null)
            {
                return;
            }
            var result = MessageBox.Show(
                "确定删除供应商「" + item.Name + "」吗？\n删除后关联此供应商的商品将变为未指定供应商。",
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // For delete, the id is passed in the query string rather than a body.
                await ApiHelper.DeleteAsync("/api/suppliers?id=" + item.Id);
                await LoadSuppliersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }

    // ========== 数据模型 ==========

    public class SupplierItem
    {
        public int Id { get; set; }
        /// <summary>
        /// Filled in by OnPage for display; it is not read from the API.
        /// </summary>
        public int RowNo { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Address { get; set; } = "";
        public string ContactName { get; set; } = "";
        public string BusinessLicense { get; set; } = "";
        public string CreditCode { get; set; } = "";
        public string BankName { get; set; } = "";
        public string BankAccount { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    public class SupplierCategoryItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public int Count { get; set; }

        /// <summary>
        /// A zero count renders as an empty string, so rows without suppliers show no number.
        /// </summary>
        public string CountText => Count > 0 ? Count.ToString() : "";
    }
}
