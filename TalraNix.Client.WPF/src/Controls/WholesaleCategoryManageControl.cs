/*
 * Manages wholesale customer categories on a form whose elements, such as CategoryList, EditForm
 * and the buttons, come from the XAML part of this partial class. LoadCategoriesAsync fetches the
 * list from /api/wholesale-categories into _categories and rebinds CategoryList. Selecting an
 * entry opens the edit form, and the Add button opens it empty in new mode. _isNewMode and
 * _selectedItem together decide whether Save sends a POST, a PUT or nothing. Save and Delete both
 * reload the list afterwards and close the form, while load failures are either shown or swallowed
 * depending on the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class WholesaleCategoryManageControl : UserControl
    {
        public WholesaleCategoryManageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Name and Code default to empty strings, so the list and the edit boxes never bind to
        /// null.
        /// </summary>
        public class CategoryItem
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string Code { get; set; } = "";
        }

        private List<CategoryItem> _categories = new List<CategoryItem>();
        private CategoryItem _selectedItem = null;
        private bool _isNewMode = false;

        /// <summary>
        /// Errors from the first load are shown to the user in a message box.
        /// </summary>
        private async void WholesaleCategoryManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadCategoriesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载批发客户类别失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>重新加载数据</summary>
        public async void ReloadData()
        {
            // Unlike the first load, a failed reload is swallowed without any message.
            try
            {
                await LoadCategoriesAsync();
            }
            catch { }
        }

        /// <summary>
        /// Network and parse errors propagate to the caller. Only the data array is read, and a
        /// missing or non-array data leaves the list empty.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            var resp = await ApiHelper.GetAsync("/api/wholesale-categories", 10000);
            var j = JObject.Parse(resp);
            var data = j["data"] as JArray;
            if (data == null) data = new JArray();

            // The same List instance is cleared and refilled, not replaced.
            _categories.Clear();
            foreach (JObject row in data)
            {
                _categories.Add(new CategoryItem
                {
                    Id = ApiHelper.SafeGetInt(row, "id"),
                    Name = row.Value<string>("name") ?? "",
                    Code = row.Value<string>("code") ?? "",
                });
            }
            // Setting ItemsSource to null first forces WPF to rebind. Assigning the same List
            // reference again would not refresh the display, because List raises no change
            // notifications.
            CategoryList.ItemsSource = null;
            CategoryList.ItemsSource = _categories;
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared. _selectedItem then becomes null,
            // but the form keeps whatever it last showed.
            _selectedItem = CategoryList.SelectedItem as CategoryItem;
            if (_selectedItem != null) ShowDetail(_selectedItem);
        }

        private void ShowDetail(CategoryItem item)
        {
            // Leaving new mode here makes a later Save send a PUT for this item.
            _isNewMode = false;
            _selectedItem = item;
            DetailTitle.Text = "编辑批发客户类别";
            EditForm.Visibility = Visibility.Visible;
            BtnDelete.Visibility = Visibility.Visible;
            EditCodeBox.Text = item.Code;
            EditNameBox.Text = item.Name;
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            _isNewMode = true;
            _selectedItem = null;
            DetailTitle.Text = "新增批发客户类别";
            EditForm.Visibility = Visibility.Visible;
            BtnDelete.Visibility = Visibility.Collapsed;
            // The code box only shows a placeholder in new mode, because the POST below sends the
            // name alone.
            EditCodeBox.Text = "自动生成";
            EditNameBox.Text = "";
            EditNameBox.Focus();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = EditNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("请输入类别名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // New mode sends POST {name}, and an existing selection sends PUT {id, name}. With
                // neither, for example after the selection was cleared, Save returns without
                // sending a request.
                if (_isNewMode)
                {
                    var req = new { name = name };
                    // Exceptions from the request or from EnsureSuccess go to the catch below and
                    // are shown as a save failure.
                    ApiHelper.EnsureSuccess(await ApiHelper.PostAsync("/api/wholesale-categories", req));
                    MessageBox.Show("添加成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (_selectedItem != null)
                {
                    var req = new { id = _selectedItem.Id, name = name };
                    ApiHelper.EnsureSuccess(await ApiHelper.PutAsync("/api/wholesale-categories", req));
                    MessageBox.Show("保存成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    return;
                }

                // The list is reloaded before the form is hidden. If the reload throws, the catch
                // reports "保存失败" even though the save already went through, and the form stays
                // open.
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
            // The Delete button is hidden in new mode, and this guard also covers a cleared
            // selection.
            if (_selectedItem == null) return;
            var result = MessageBox.Show($"确定要删除批发客户类别 \"{_selectedItem.Name}\" 吗？", "确认删除",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Only the id is sent, and the name appears only in the confirmation text.
                var req = new { id = _selectedItem.Id };
                ApiHelper.EnsureSuccess(await ApiHelper.DeleteAsync("/api/wholesale-categories", req));
                MessageBox.Show("删除成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                EditForm.Visibility = Visibility.Collapsed;
                DetailTitle.Text = "选择一个类别查看详情";
                // The selection is dropped before the reload, so a failed reload cannot leave the
                // deleted item selected for another delete.
                _selectedItem = null;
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
    }
}
