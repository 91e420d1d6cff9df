/*
 * Shows the brands fetched from the server and lets the user add, edit or delete one through a
 * side form. The Loaded handler and ReloadData both call LoadBrandsAsync, which rebuilds _brands
 * from "/api/brands" and rebinds the list. Selecting an item fills the form, while the add button
 * clears it and sets new mode. Save then posts or puts depending on _isNewMode and _selectedBrand,
 * reloads the list and hides the form. Delete asks for confirmation before sending its request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class BrandManageControl : UserControl
    {
        private BrandItem _selectedBrand;
        /// <summary>
        /// True only from an add click until a save succeeds or the selection changes; while it is
        /// true, save posts a new brand instead of updating the selected one.
        /// </summary>
        private bool _isNewMode;
        private List<BrandItem> _brands = new List<BrandItem>();

        public BrandManageControl()
        {
            InitializeComponent();
        }

        private async void BrandManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadBrandsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载品牌失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public async void ReloadData()
        {
            // Errors are swallowed here, unlike in the Loaded handler, so a failed refresh shows
            // no message.
            try { await LoadBrandsAsync(); } catch { }
        }

        private async Task LoadBrandsAsync()
        {
            var json = await ApiHelper.GetAsync("/api/brands", 10000);
            var jobj = JObject.Parse(json);
            // A response whose "data" is missing or not an array gives an empty list rather than
            // an error.
            var arr = jobj["data"] as JArray ?? new JArray();

            _brands.Clear();
            foreach (JObject item in arr)
            {
                _brands.Add(new BrandItem
                {
                    Id = ApiHelper.SafeGetInt(item, "id"),
                    Name = item.Value<string>("name") ?? "",
                    SortOrder = ApiHelper.SafeGetInt(item, "sortOrder"),
                    Code = item.Value<string>("code") ?? "",
                });
            }

            // The same List instance is reassigned and raises no change notifications, so clearing
            // ItemsSource first makes the list re-read its items.
            BrandList.ItemsSource = null;
            BrandList.ItemsSource = _brands;
        }

        private void BrandList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedBrand = BrandList.SelectedItem as BrandItem;
            // Any selection change leaves new mode. Rebinding the list on reload can also clear
            // the selection and arrive here with null, which hides the form.
            _isNewMode = false;

            if (_selectedBrand != null)
            {
                DetailTitle.Text = "编辑品牌";
                EditForm.Visibility = Visibility.Visible;
                EditNameBox.Text = _selectedBrand.Name;
                EditSortBox.Text = _selectedBrand.SortOrder.ToString();
                EditCodeBox.Text = _selectedBrand.Code;
            }
            else
            {
                DetailTitle.Text = "选择一个品牌查看详情";
                EditForm.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = null;
            _isNewMode = true;
            DetailTitle.Text = "新增品牌";
            EditForm.Visibility = Visibility.Visible;
            EditNameBox.Text = "";
            EditSortBox.Text = "0";
            // The code box is display only: neither save branch sends it, so this placeholder is
            // never submitted.
            EditCodeBox.Text = "自动生成";
            EditNameBox.Focus();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = EditNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("请输入品牌名称", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int sortOrder;
            // Empty, non-numeric or overflowing text, such as "" or "99999999999", falls back to
            // 0.
            if (!int.TryParse(EditSortBox.Text.Trim(), out sortOrder))
                sortOrder = 0;

            try
            {
                // If there is neither new mode nor a selected brand, no request is sent, but the
                // list is still reloaded and the form closed.
                if (_isNewMode)
                {
                    // Only name and sortOrder are sent in both branches; the code field is left to
                    // the server.
                    var payload = new { name, sortOrder };
                    ApiHelper.EnsureSuccess(await ApiHelper.PostAsync("/api/brands", payload));
                }
                else if (_selectedBrand != null)
                {
                    var payload = new { name, sortOrder };
                    ApiHelper.EnsureSuccess(await ApiHelper.PutAsync("/api/brands/" + _selectedBrand.Id, payload));
                }

                await LoadBrandsAsync();
                DetailTitle.Text = "选择一个品牌查看详情";
                EditForm.Visibility = Visibility.Collapsed;
                _selectedBrand = null;
                _isNewMode = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens in new mode or with no selection, because _selectedBrand is null
            // then.
            if (_selectedBrand == null) return;

            var result = MessageBox.Show(
                "确定删除品牌「" + _selectedBrand.Name + "」吗？\n删除后关联此品牌的商品将变为无品牌。",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                ApiHelper.EnsureSuccess(await ApiHelper.DeleteAsync("/api/brands/" + _selectedBrand.Id));
                await LoadBrandsAsync();
                DetailTitle.Text = "选择一个品牌查看详情";
                EditForm.Visibility = Visibility.Collapsed;
                _selectedBrand = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditSortBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int dummy;
            // Each typed chunk must parse as an int. Digits pass, but letters and a lone "-" or
            // "+" are blocked, so negative values cannot be typed.
            if (!int.TryParse(e.Text, out dummy))
                e.Handled = true;
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
