/*
 * Lists, adds, edits and deletes member categories, and edits two general member settings, through
 * the member-categories and member-settings endpoints. Loading fetches the categories first, which
 * also rebuilds the default-category combo from them. The settings load comes second, because it
 * selects the stored default inside that combo. The category list, the selected item and a
 * new-mode flag are shared between handlers: selecting a row fills the form for editing, Add
 * clears it for a new entry, and Save picks POST or PUT by that flag. A successful save or delete
 * resets the form and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberCategoryControl : UserControl
    {
        /// <summary>
        /// The same List instance stays bound as CategoryList.ItemsSource; each load clears it and
        /// refills it in place.
        /// </summary>
        private List<MemberCategoryItem> _categories = new List<MemberCategoryItem>();
        /// <summary>
        /// Category whose details fill the form; Save and Delete use its Id. It is null in new mode
        /// and after a successful save or delete.
        /// </summary>
        private MemberCategoryItem _selectedItem = null;
        /// <summary>
        /// True from Add until a successful save; it makes Save POST a new category instead of PUT
        /// an existing one.
        /// </summary>
        private bool _isNewMode = false;

        public MemberCategoryControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the category load throws, the settings load is skipped, and one message box reports
        /// the error.
        /// </summary>
        private async void MemberCategoryControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadCategoriesAsync();
                await LoadGeneralSettingsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载会员类别失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the same two loads as the Loaded handler but swallows every exception, and callers
        /// cannot await it, so they get no sign of failure or completion.
        /// </summary>
        public async void ReloadData()
        {
            try
            {
                await LoadCategoriesAsync();
                await LoadGeneralSettingsAsync();
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            string json = await ApiHelper.GetAsync("/api/member-categories", 10000);
            // The response must be a JSON array of objects; the foreach cast throws on any element
            // that is not an object.
            JArray arr = JArray.Parse(json);
            _categories.Clear();
            foreach (JObject o in arr)
            {
                // Missing fields fall back to the same defaults the Add form shows: discount 100,
                // member price off, and 0 for both point fields.
                _categories.Add(new MemberCategoryItem
                {
                    Id = ApiHelper.SafeGetInt(o, "id"),
                    Code = o.Value<string>("code") ?? "",
                    Name = o.Value<string>("name") ?? "",
                    PointsPerYuan = o.Value<double?>("pointsPerYuan") ?? 0,
                    PointsToYuan = o.Value<double?>("pointsToYuan") ?? 0,
                    DiscountRate = o.Value<double?>("discountRate") ?? 100,
                    HasMemberPrice = o.Value<int?>("hasMemberPrice") ?? 0,
                    MemberPriceLevel = o.Value<int?>("memberPriceLevel") ?? 1
                });
            }
            // A plain List raises no change notifications, and assigning the same reference again
            // would not refresh the view. Clearing ItemsSource first forces the list to re-read
            // its items.
            CategoryList.ItemsSource = null;
            CategoryList.ItemsSource = _categories;

            // Rebuilding the combo here keeps its choices in step with the freshly loaded
            // categories.
            FillDefaultCategoryCombo();
        }

        private void FillDefaultCategoryCombo()
        {
            // Saves the current choice's Tag before the items are cleared, so it can be restored;
            // "0" when nothing is selected.
            string oldValue = (GeneralDefaultCategoryCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0";
            GeneralDefaultCategoryCombo.Items.Clear();
            // The Tag "0" entry stands for no default and is the fallback choice.
            GeneralDefaultCategoryCombo.Items.Add(new ComboBoxItem { Content = "未指定", Tag = "0" });

            foreach (MemberCategoryItem item in _categories)
            {
                GeneralDefaultCategoryCombo.Items.Add(new ComboBoxItem
                {
                    Content = item.Name,
                    Tag = item.Id.ToString()
                });
            }

            SelectDefaultCategory(oldValue);
        }

        /// <summary>
        /// Matches on the Tag string, and falls back to the first entry when no tag matches. For
        /// example, a stored default id "7" whose category was deleted ends up selecting "未指定".
        /// </summary>
        private void SelectDefaultCategory(string categoryId)
        {
            for (int i = 0; i < GeneralDefaultCategoryCombo.Items.Count; i++)
            {
                ComboBoxItem item = GeneralDefaultCategoryCombo.Items[i] as ComboBoxItem;
                if (item != null && item.Tag?.ToString() == categoryId)
                {
                    GeneralDefaultCategoryCombo.SelectedIndex = i;
                    return;
                }
            }
            if (GeneralDefaultCategoryCombo.Items.Count > 0)
                GeneralDefaultCategoryCombo.SelectedIndex = 0;
        }

        private async System.Threading.Tasks.Task LoadGeneralSettingsAsync()
        {
            string json = await ApiHelper.GetAsync("/api/member-settings", 10000);
            JObject resp = JObject.Parse(json);
            // A missing or null success flag counts as failure.
            if (!resp.Value<bool?>("success").GetValueOrDefault())
                throw new Exception(resp.Value<string>("error") ?? "会员通用设置加载失败");

            // A missing or non-object data member becomes an empty object, which blanks the name
            // box and selects default "0".
            JObject data = resp["data"] as JObject ?? new JObject();
            GeneralCustomFieldNameBox.Text = data.Value<string>("custom_field_name") ?? "";
            // Must run after LoadCategoriesAsync has filled the combo, or the stored id finds no
            // entry.
            SelectDefaultCategory(data.Value<string>("default_category_id") ?? "0");
        }

        private async void BtnSaveGeneralSettings_Click(object sender, RoutedEventArgs e)
        {
            string customName = (GeneralCustomFieldNameBox.Text ?? "").Trim();
            int defaultCategoryId = 0;
            ComboBoxItem selected = GeneralDefaultCategoryCombo.SelectedItem as ComboBoxItem;
            // A missing or non-numeric Tag makes TryParse set the id to 0.
            if (selected != null)
                int.TryParse(selected.Tag?.ToString(), out defaultCategoryId);

            JObject data = new JObject
            {
                ["custom_field_name"] = customName,
                ["default_category_id"] = defaultCategoryId
            };

            try
            {
                BtnSaveGeneralSettings.IsEnabled = false;
                string json = await ApiHelper.PostAsync("/api/member-settings", data);
                JObject resp = JObject.Parse(json);
                if (!resp.Value<bool?>("success").GetValueOrDefault())
                    throw new Exception(resp.Value<string>("error") ?? "保存失败");

                MessageBox.Show("会员通用设置已保存", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloads from the server so the form shows the stored values.
                await LoadGeneralSettingsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enables the button on every path, including failure.
                BtnSaveGeneralSettings.IsEnabled = true;
            }
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared, the field becomes null but the form keeps its last
            // contents.
            _selectedItem = CategoryList.SelectedItem as MemberCategoryItem;
            if (_selectedItem != null)
                ShowDetail(_selectedItem);
        }

        private void ShowDetail(MemberCategoryItem item)
        {
            _isNewMode = false;
            _selectedItem = item;
            DetailTitle.Text = "编辑会员类别";
            EditForm.Visibility = Visibility.Visible;
            BtnDelete.Visibility = Visibility.Visible;
            EditCodeBox.Text = item.Code;
            EditNameBox.Text = item.Name;
            EditPointsPerYuanBox.Text = item.PointsPerYuan.ToString();
            EditPointsToYuanBox.Text = item.PointsToYuan.ToString();
            EditDiscountRateBox.Text = item.DiscountRate.ToString();
            EditHasMemberPrice.IsChecked = (item.HasMemberPrice == 1);
            EditMemberPriceLevel.IsEnabled = (item.HasMemberPrice == 1);
            int level = item.MemberPriceLevel;
            // Levels outside 1–3 are treated as 1, so 0 or 5 selects the level-1 entry. If no
            // combo entry has a matching Tag, the previous selection stays.
            if (level < 1 || level > 3) level = 1;
            for (int i = 0; i < EditMemberPriceLevel.Items.Count; i++)
            {
                ComboBoxItem ci = EditMemberPriceLevel.Items[i] as ComboBoxItem;
                if (ci != null)
                {
                    string tag = ci.Tag as string;
                    if (tag != null && tag == level.ToString())
                    {
                        EditMemberPriceLevel.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            _isNewMode = true;
            _selectedItem = null;
            DetailTitle.Text = "新增会员类别";
            EditForm.Visibility = Visibility.Visible;
            BtnDelete.Visibility = Visibility.Collapsed;
            // The code box only shows a placeholder; Save never sends a code for a new category.
            EditCodeBox.Text = "自动生成";
            EditNameBox.Text = "";
            EditPointsPerYuanBox.Text = "0";
            EditPointsToYuanBox.Text = "0";
            EditDiscountRateBox.Text = "100";
            EditHasMemberPrice.IsChecked = false;
            EditMemberPriceLevel.IsEnabled = false;
            EditMemberPriceLevel.SelectedIndex = 0;
            EditNameBox.Focus();
        }

        private void EditHasMemberPrice_Changed(object sender, RoutedEventArgs e)
        {
            // Unchecking disables the level combo and resets it to the first entry. Save still
            // sends whatever level is selected.
            EditMemberPriceLevel.IsEnabled = (EditHasMemberPrice.IsChecked == true);
            if (EditMemberPriceLevel.IsEnabled == false)
                EditMemberPriceLevel.SelectedIndex = 0;
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = EditNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("请输入类别名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double pointsPerYuan;
            // double.TryParse follows the current culture, so "1.5" parses under en-US. Negative
            // values are rejected.
            if (!double.TryParse(EditPointsPerYuanBox.Text, out pointsPerYuan) || pointsPerYuan < 0)
            {
                MessageBox.Show("积分规则必须为非负数字", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double pointsToYuan;
            if (!double.TryParse(EditPointsToYuanBox.Text, out pointsToYuan) || pointsToYuan < 0)
            {
                MessageBox.Show("积分抵扣必须为非负数字", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double discountRate;
            // Accepts values above 0 up to 100: "85" and "100" pass, "0" and "120" are rejected.
            if (!double.TryParse(EditDiscountRateBox.Text, out discountRate) || discountRate <= 0 || discountRate > 100)
            {
                MessageBox.Show("折扣必须在0-100之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int hasMemberPrice = (EditHasMemberPrice.IsChecked == true) ? 1 : 0;
            // Stays 1 when nothing is selected or the Tag is not a string. A non-numeric string
            // Tag makes TryParse set it to 0.
            int memberPriceLevel = 1;
            ComboBoxItem item = EditMemberPriceLevel.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                string tag = item.Tag as string;
                if (tag != null)
                    int.TryParse(tag, out memberPriceLevel);
            }

            try
            {
                // New mode posts, an existing selection is put by its Id, and with neither the
                // method returns without saving.
                if (_isNewMode)
                {
                    var data = new
                    {
                        name = name,
                        pointsPerYuan = pointsPerYuan,
                        pointsToYuan = pointsToYuan,
                        discountRate = discountRate,
                        hasMemberPrice = hasMemberPrice,
                        memberPriceLevel = memberPriceLevel
                    };
                    // The success message appears only if EnsureSuccess returns; an exception from
                    // the request or check goes to the catch below.
                    ApiHelper.EnsureSuccess(await ApiHelper.PostAsync("/api/member-categories", data));
                    MessageBox.Show("添加成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (_selectedItem != null)
                {
                    var data = new
                    {
                        name = name,
                        pointsPerYuan = pointsPerYuan,
                        pointsToYuan = pointsToYuan,
                        discountRate = discountRate,
                        hasMemberPrice = hasMemberPrice,
                        memberPriceLevel = memberPriceLevel
                    };
                    ApiHelper.EnsureSuccess(await ApiHelper.PutAsync("/api/member-categories/" + _selectedItem.Id, data));
                    MessageBox.Show("保存成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    return;
                }

                // After a successful save, reloads the list and returns the form to its empty,
                // nothing-selected state.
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
            // Delete needs a category shown in the form.
            if (_selectedItem == null) return;

            if (MessageBox.Show("确定要删除会员类别 \"" + _selectedItem.Name + "\" 吗？", "确认删除",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                ApiHelper.EnsureSuccess(await ApiHelper.DeleteAsync("/api/member-categories/" + _selectedItem.Id));
                MessageBox.Show("删除成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                EditForm.Visibility = Visibility.Collapsed;
                DetailTitle.Text = "选择一个类别查看详情";
                _selectedItem = null;
                // If the deleted category was the chosen default, rebuilding the combo finds no
                // matching Tag and falls back to the first entry.
                await LoadCategoriesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void ApplyTheme(bool isDark) { }
    }
}
