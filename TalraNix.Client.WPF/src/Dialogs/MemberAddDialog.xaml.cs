/*
 * Collects a new member's details, posts them to the members API and, if that succeeds, exposes a
 * summary as CreatedMember and closes with a true result. On load it fetches the member categories
 * into the category combo box, selects the first one and then focuses the name box. If the load
 * fails, the box has no selection, and saving then stops at the category warning. Saving checks
 * category, name and card number in that order and stops at the first one missing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>会员类别选项</summary>
    public class MemberCategoryOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// 快速新增会员弹窗
    /// 功能：选择类别，填写姓名/手机号/身份证号/性别/卡号/卡面号/有效期/地址/备注
    /// 返回创建成功的会员信息
    /// </summary>
    public partial class MemberAddDialog : Window
    {
        /// <summary>新增成功后的会员信息</summary>
        public MemberSelectItem CreatedMember { get; private set; }

        /// <summary>
        /// Filled only by LoadCategoriesAsync and used as the category combo box's item source.
        /// </summary>
        private List<MemberCategoryOption> _categories = new List<MemberCategoryOption>();

        public MemberAddDialog()
        {
            InitializeComponent();
            Loaded += MemberAddDialog_Loaded;
        }

        private async void MemberAddDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Because of the await, the name box gets focus only after the category request has
            // finished or failed.
            await LoadCategoriesAsync();
            TxtName.Focus();
        }

        /// <summary>加载会员类别</summary>
        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            try
            {
                string json = await Services.ApiHelper.GetAsync("/api/member-categories", timeoutMs: 10000);
                // The response must be a top-level JSON array of objects, and a missing name
                // becomes an empty string. Any request, parse or cast failure goes to the empty
                // catch below.
                var list = JArray.Parse(json);
                _categories.Clear();
                foreach (JObject o in list)
                {
                    _categories.Add(new MemberCategoryOption
                    {
                        Id = Services.ApiHelper.SafeGetInt(o, "id"),
                        Name = o.Value<string>("name") ?? ""
                    });
                }
                CboCategory.ItemsSource = _categories;
                if (_categories.Count > 0) CboCategory.SelectedIndex = 0;
            }
            catch
            {
                // 类别加载失败不影响会员新增，CboCategory留空即可
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // ===== 前端校验 =====
            var catId = CboCategory.SelectedValue as int?;
            // A missing selection or a category id of 0 is rejected before any request is sent.
            if (!catId.HasValue || catId.Value == 0)
            {
                MessageBox.Show("请选择会员类别", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string name = TxtName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("请输入姓名", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string cardNo = TxtCardNo.Text.Trim();
            if (string.IsNullOrEmpty(cardNo))
            {
                MessageBox.Show("请输入会员卡号", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ID card and phone are optional and are sent trimmed, even when empty.
            string idCard = TxtIdCard.Text.Trim();
            string phone = TxtPhone.Text.Trim();

            // 性别
            string gender = (CboGender.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

            // Disabling the button keeps a second click from posting again while the request is
            // pending; the finally block turns it back on in every case.
            BtnSave.IsEnabled = false;

            try
            {
                // 调用会员API创建
                var body = new
                {
                    name = name,
                    id_card = idCard,
                    id_card_name = TxtIdName.Text.Trim(),
                    phone = phone,
                    card_no = cardNo,
                    category_id = catId.Value,
                    gender = gender,
                    barcode = TxtCardFaceNo.Text.Trim(),
                    member_expire_date = TxtCardExpireDate.Text.Trim(),
                    address = TxtAddress.Text.Trim(),
                    remark = TxtRemark.Text.Trim()
                };
                string json = await Services.ApiHelper.PostAsync("/api/members", body);
                var result = JObject.Parse(json);
                int newId = Services.ApiHelper.SafeGetInt(result, "id");
                // If the top-level id reads as 0 and a data object is present, the id is taken
                // from data instead.
                if (newId == 0 && result["data"] != null)
                    newId = Services.ApiHelper.SafeGetInt((JObject)result["data"], "id");

                // Only the id comes from the response; the other fields are the values that were
                // entered, plus the combo box's displayed category text.
                CreatedMember = new MemberSelectItem
                {
                    Id = newId,
                    Name = name,
                    Phone = phone,
                    CardNo = cardNo,
                    CategoryName = CboCategory.Text
                };

                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Any failure in the request or in parsing is shown, and the dialog stays open so
                // the user can try again.
                MessageBox.Show($"保存失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnSave.IsEnabled = true;
            }
        }
    }
}
