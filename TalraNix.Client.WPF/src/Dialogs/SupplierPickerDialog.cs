/*
 * Shows suppliers fetched from the server in a grid that the user narrows with a category list and
 * a search box, and returns the chosen one through SelectedSupplier with DialogResult true.
 * Loading fills the category list and an in-memory supplier cache. Every later filter change
 * re-runs RefreshList over that cache without going back to the server, applying the category and
 * keyword conditions together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>供应商选择弹窗（POS 端）。</summary>
    public partial class SupplierPickerDialog : Window
    {
        /// <summary>
        /// Full supplier cache; RefreshList filters from it.
        /// </summary>
        private readonly List<SupplierItem> _all = new List<SupplierItem>();
        /// <summary>
        /// 0 means no category filter, which is what the first list entry selects.
        /// </summary>
        private int _categoryId;
        private string _keyword = "";

        public SupplierItem SelectedSupplier { get; private set; }

        private class CategoryNode
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public override string ToString() => Name;
        }

        public SupplierPickerDialog()
        {
            InitializeComponent();
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);
            // Runs without being awaited, so the window can appear before any data arrives.
            LoadData();
        }

        private async void LoadData()
        {
            try
            {
                var catResp = await ApiHelper.GetAsync("/api/supplier-categories", 10000);
                var catObj = JObject.Parse(catResp);
                var cats = catObj["data"] as JArray ?? new JArray();
                LstCategory.Items.Clear();
                LstCategory.Items.Add(new CategoryNode { Id = 0, Name = "全部供应商" });
                foreach (var c in cats)
                    LstCategory.Items.Add(new CategoryNode { Id = ApiHelper.SafeGetInt(c, "id", 0), Name = c["name"]?.ToString() ?? "" });
                // Selecting the first entry raises SelectionChanged, which refreshes the grid
                // while the cache is still empty; the RefreshList call after loading suppliers
                // shows them.
                LstCategory.SelectedIndex = 0;

                var supResp = await ApiHelper.GetAsync("/api/suppliers", 10000);
                var supObj = JObject.Parse(supResp);
                // The cache is replaced only when the reply reports success with an array;
                // otherwise it keeps what it held.
                if (supObj["success"]?.Value<bool>() == true && supObj["data"] is JArray arr)
                {
                    _all.Clear();
                    foreach (var s in arr)
                        _all.Add(new SupplierItem
                        {
                            Id = ApiHelper.SafeGetInt(s["id"], 0),
                            Name = s["name"]?.ToString() ?? "",
                            Code = s["code"]?.ToString() ?? "",
                            CategoryId = ApiHelper.SafeGetInt(s["categoryId"], 0),
                            CategoryName = s["categoryName"]?.ToString() ?? ""
                        });
                }
                RefreshList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载供应商失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshList()
        {
            var query = _all.AsEnumerable();
            if (_categoryId > 0) query = query.Where(s => s.CategoryId == _categoryId);
            if (!string.IsNullOrEmpty(_keyword))
            {
                string kw = _keyword;
                // A supplier matches when the keyword occurs, ignoring case, in its name, code or
                // category name; for example, "ab" matches the code "XAB1".
                query = query.Where(s => s.Name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                    || s.Code.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                    || s.CategoryName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            var list = query.ToList();
            SupplierGrid.ItemsSource = null;
            SupplierGrid.ItemsSource = list;
            LblCount.Text = $"共 {list.Count} 家供应商";
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) { _keyword = (TxtSearch.Text ?? "").Trim(); RefreshList(); }
        private void LstCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a category node keeps the previous category id but still
            // refreshes.
            if (LstCategory.SelectedItem is CategoryNode cat) _categoryId = cat.Id;
            RefreshList();
        }

        private void SupplierGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Follows the grid's current selection, so confirm is only enabled while a row is
            // selected.
            SelectedSupplier = SupplierGrid.SelectedItem as SupplierItem;
            BtnConfirm.IsEnabled = SelectedSupplier != null;
        }

        private void SupplierGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Setting DialogResult closes the modal dialog; SelectedSupplier was already set by
            // the selection handler.
            if (SupplierGrid.SelectedItem is SupplierItem) DialogResult = true;
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e) { if (SelectedSupplier != null) DialogResult = true; }
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        public void ApplyTheme(bool isDark) { }
    }
}
