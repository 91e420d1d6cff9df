/*
 * Lists supplier categories from the server and lets the user add, rename or delete them in an
 * inline edit form. LoadCategoriesAsync fetches the list, rebuilds the cached CategoryItem list
 * and rebinds the ListBox. Selecting a row or pressing Add switches the form between edit and new
 * mode through the shared _selectedItem and _isNewMode fields. Save and Delete read those fields,
 * send the request, then reload the list and reset the form.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class SupplierCategoryManageControl : UserControl
    {
        /// <summary>
        /// Backing list for CategoryList; it is cleared and refilled in place on every load rather
        /// than replaced.
        /// </summary>
        private List<CategoryItem> _categories = new List<CategoryItem>();
        /// <summary>
        /// Target of Save in edit mode and of Delete; null while adding or after a save or delete.
        /// </summary>
        private CategoryItem _selectedItem;
        /// <summary>
        /// Chooses POST (true) or PUT (false) in BtnSave_Click; set by BtnAdd_Click and cleared by
        /// ShowDetail and after a successful save.
        /// </summary>
        private bool _isNewMode = false;

        public SupplierCategoryManageControl()
        {
            InitializeComponent();
        }

        private async void SupplierCategoryManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadCategoriesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载供应商类别失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public async void ReloadData()
        {
            // Any failure is discarded without a message; if the request itself throws, the list
            // keeps its previous contents.
            try { await LoadCategoriesAsync(); } catch { }
        }

        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            var resp = await ApiHelper.GetAsync("/api/supplier-categories", 10000);
            var json = JObject.Parse(resp);
            var data = json["data"] as JArray;
            // A missing or non-array "data" field is treated as an empty list, so the view is
            // cleared instead of throwing.
            if (data == null) data = new JArray();

            _categories.Clear();
            foreach (JObject item in data)
            {
                _categories.Add(new CategoryItem
                {
                    Id = item.Value<string>("id") ?? "",
                    Name = item.Value<string>("name") ?? "",
                    Code = item.Value<string>("code") ?? ""
                });
            }

            // A List<T> raises no change notifications, so assigning the same instance again would
            // not refresh; clearing ItemsSource first forces the ListBox to rebind.
            CategoryList.ItemsSource = null;
            CategoryList.ItemsSource = _categories;
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedItem = CategoryList.SelectedItem as CategoryItem;
            // Selection can become null, for example when the list is rebound, and then the form
            // is left as it is.
            if (_selectedItem != null)
            {
                ShowDetail(_selectedItem);
            }
        }

        private void ShowDetail(CategoryItem item)
        {
            _isNewMode = false;
            _selectedItem = item;
            DetailTitle.Text = "编辑供应商类别";
            EditForm.Visibility = Visibility.Visible;
            BtnDelete.Visibility = Visibility.Visible;

            // The read-only identifier box shows the category code, not Id; Id is kept only on the
            // item for the PUT and DELETE bodies.
            EditIdBox.Text = item.Code;
            EditNameBox.Text = item.Name;
        }

        private async void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            _isNewMode = true;
            _selectedItem = null;
            DetailTitle.Text = "新增供应商类别";
            EditForm.Visibility = Visibility.Visible;
            BtnDelete.Visibility = Visibility.Collapsed;

            // Shows a fixed label instead of a code because the server assigns the code, and Save
            // never reads this box.
            EditIdBox.Text = "自动生成";
            EditNameBox.Text = "";
            EditNameBox.Focus();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = EditNameBox.Text.Trim();
            // Whitespace-only names are rejected because the text is trimmed first.
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("请输入类别名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (_isNewMode)
                {
                    var data = new { name = name };
                    ApiHelper.EnsureSuccess(await ApiHelper.PostAsync("/api/supplier-categories", data));
                    MessageBox.Show("添加成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (_selectedItem != null)
                {
                    var data = new { id = _selectedItem.Id, name = name };
                    ApiHelper.EnsureSuccess(await ApiHelper.PutAsync("/api/supplier-categories", data));
                    MessageBox.Show("保存成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Neither adding nor editing a selected item, so nothing is sent and the form
                    // stays open.
                    return;
                }

                // Reload runs before the form is reset, so if it throws the catch shows a save
                // error even though the write went through.
                await LoadCategoriesAsync();
                EditForm.Visibility = Visibility.Collapsed;
                DetailTitle.Text = "选择一个类别查看详情";
                _selectedItem = null;
                _isNewMode = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Delete is only visible after ShowDetail, so this guards against a click after the
            // selection was cleared.
            if (_selectedItem == null) return;

            var result = MessageBox.Show(
                $"确定要删除供应商类别 \"{_selectedItem.Name}\" 吗？",
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                var data = new { id = _selectedItem.Id };
                ApiHelper.EnsureSuccess(await ApiHelper.DeleteAsync("/api/supplier-categories", data));
                MessageBox.Show("删除成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

                EditForm.Visibility = Visibility.Collapsed;
                DetailTitle.Text = "选择一个类别查看详情";
                _selectedItem = null;

                // State is reset before the reload here, the reverse of the order used in Save.
                await LoadCategoriesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>
        /// Row model for the list; the loader fills each property with the JSON value or "" when
        /// the field is absent.
        /// </summary>
        public class CategoryItem
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Code { get; set; } = "";
        }
    }
}
