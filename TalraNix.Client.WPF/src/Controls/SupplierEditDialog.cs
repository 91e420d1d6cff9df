/*
 * Builds a modal supplier form entirely in code and returns the entered values through read-only
 * public properties. The constructor lays out a DockPanel with the button row docked to the bottom
 * and a scrolling stack of fields filling the rest. AddField and AddCombo each append a label and
 * an input, and return the input so it can be kept in a readonly field. All colours come from
 * SetResourceReference, so they follow the current theme resources. Save validates the name,
 * copies the trimmed values into the properties and sets DialogResult to true, so callers should
 * read the properties only after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 供应商新增/编辑弹窗 —— 配色完全跟随主题资源，禁用所有硬编码颜色。
    /// 必填：供应商名称；所属类别（来自供应商类别管理）为可选项。
    /// 编码由后端自动生成；联系信息与资质证照为可选项。
    /// </summary>
    public class SupplierEditDialog : Window
    {
        private static readonly FontFamily UiFont = new FontFamily("Microsoft YaHei UI");

        private readonly TextBox _nameBox;
        private readonly TextBox _contactBox;
        private readonly TextBox _phoneBox;
        private readonly TextBox _addressBox;
        private readonly TextBox _licenseBox;
        private readonly TextBox _creditCodeBox;
        private readonly TextBox _bankNameBox;
        private readonly TextBox _bankAccountBox;
        private readonly ComboBox _categoryCombo;

        /// <summary>所选类别ID；0 表示未选择</summary>
        public int CategoryId { get; private set; }
        public string SupplierName { get; private set; } = "";
        public string ContactName { get; private set; } = "";
        public string Phone { get; private set; } = "";
        public string Address { get; private set; } = "";
        public string BusinessLicense { get; private set; } = "";
        public string CreditCode { get; private set; } = "";
        public string BankName { get; private set; } = "";
        public string BankAccount { get; private set; } = "";

        public SupplierEditDialog(SupplierItem item, List<SupplierCategoryItem> categories)
        {
            Title = item == null ? "新增供应商" : "编辑供应商";
            Width = 560;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = false;
            FontSize = 13;
            // SetResourceReference binds dynamically, so if the theme dictionary is swapped while
            // the dialog is open, the colours update.
            SetResourceReference(Control.BackgroundProperty, "AppBg");
            SetResourceReference(Control.ForegroundProperty, "TextPrimary");

            var root = new DockPanel { Margin = new Thickness(18) };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            var btnCancel = new Button
            {
                Content = "取消",
                Padding = new Thickness(22, 7, 22, 7),
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Setting DialogResult closes the window; WPF allows this only when the window was
            // opened with ShowDialog.
            btnCancel.Click += (s, e) => { DialogResult = false; };
            var btnSave = new Button
            {
                Content = "保存",
                Padding = new Thickness(26, 7, 26, 7),
                IsDefault = true
            };
            btnSave.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
            btnSave.Click += BtnSave_Click;
            buttons.Children.Add(btnCancel);
            buttons.Children.Add(btnSave);
            // The button row is added before the scroller because DockPanel lets the last child
            // fill the remaining space; this keeps the buttons visible while the form scrolls.
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var form = new StackPanel();
            _nameBox = AddField(form, "供应商名称 *", item?.Name, null);
            // A new supplier passes 0; the combo then shows no selection unless some category's Id
            // equals 0.
            _categoryCombo = AddCombo(form, "所属类别", categories, item?.CategoryId ?? 0);
            // Display only, and its TextBox is not stored, so any text here is never read back.
            AddField(form, "编码（保存时自动生成）", item != null ? item.Code : "", null, readOnly: true);
            _contactBox = AddField(form, "联系人", item?.ContactName, null);
            _phoneBox = AddField(form, "联系电话", item?.Phone, null);
            _addressBox = AddField(form, "地址", item?.Address, null);
            _licenseBox = AddField(form, "营业执照号", item?.BusinessLicense, null);
            _creditCodeBox = AddField(form, "统一社会信用代码", item?.CreditCode, null);
            _bankNameBox = AddField(form, "开户银行", item?.BankName, null);
            _bankAccountBox = AddField(form, "银行账号", item?.BankAccount, null);
            scroller.Content = form;
            root.Children.Add(scroller);

            Content = root;
            // Focus is set on Loaded because the controls cannot take keyboard focus before the
            // window is shown; SelectAll lets an edited name be overwritten by typing.
            Loaded += (s, e) =>
            {
                _nameBox.Focus();
                _nameBox.SelectAll();
            };
        }

        private static TextBox CreateTextBox(string value, bool readOnly)
        {
            var tb = new TextBox
            {
                Text = value ?? "",
                FontSize = 13,
                Height = 32,
                Padding = new Thickness(8, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                IsReadOnly = readOnly,
                Margin = new Thickness(0, 4, 0, 10),
                FontFamily = UiFont
            };
            // Read-only boxes get muted background and text colours to set them apart from
            // editable inputs, while all boxes share the same border resource.
            if (readOnly)
            {
                tb.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
                tb.SetResourceReference(Control.ForegroundProperty, "TextMuted");
            }
            else
            {
                tb.SetResourceReference(Control.BackgroundProperty, "InputBg");
                tb.SetResourceReference(Control.ForegroundProperty, "InputFg");
            }
            tb.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            return tb;
        }

        private TextBox AddField(Panel form, string label, string value, string placeholder, bool readOnly = false)
        {
            var lb = new TextBlock { Text = label, FontSize = 12, FontFamily = UiFont };
            lb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            form.Children.Add(lb);
            var tb = CreateTextBox(value, readOnly);
            // The placeholder is shown only as a tooltip and is skipped when null or empty.
            if (!string.IsNullOrEmpty(placeholder)) tb.ToolTip = placeholder;
            form.Children.Add(tb);
            return tb;
        }

        private ComboBox AddCombo(Panel form, string label, List<SupplierCategoryItem> categories, int selectedId)
        {
            var lb = new TextBlock { Text = label, FontSize = 12, FontFamily = UiFont };
            lb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            form.Children.Add(lb);
            var cb = new ComboBox
            {
                Height = 32,
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 10),
                DisplayMemberPath = "Name",
                SelectedValuePath = "Id",
                FontFamily = UiFont
            };
            cb.SetResourceReference(Control.BackgroundProperty, "InputBg");
            cb.SetResourceReference(Control.ForegroundProperty, "InputFg");
            cb.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            // A null category list gives an empty combo, so the dialog still opens and CategoryId
            // comes back as 0.
            cb.ItemsSource = categories ?? new List<SupplierCategoryItem>();
            // Selection matches through SelectedValuePath "Id" using the boxed int; if no item's
            // Id equals it, nothing is selected.
            cb.SelectedValue = selectedId;
            form.Children.Add(cb);
            return cb;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Text is coalesced and trimmed, so a name of only spaces counts as empty and the
            // dialog stays open with focus on the name box.
            var name = (_nameBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(this, "请输入供应商名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                _nameBox.Focus();
                return;
            }
            SupplierName = name;
            // Reads 0 when nothing is selected or when the selected value is not a boxed int,
            // which matches the 0 meaning "none" on the CategoryId property.
            CategoryId = _categoryCombo.SelectedValue is int catId ? catId : 0;
            ContactName = (_contactBox.Text ?? "").Trim();
            Phone = (_phoneBox.Text ?? "").Trim();
            Address = (_addressBox.Text ?? "").Trim();
            BusinessLicense = (_licenseBox.Text ?? "").Trim();
            CreditCode = (_creditCodeBox.Text ?? "").Trim();
            BankName = (_bankNameBox.Text ?? "").Trim();
            BankAccount = (_bankAccountBox.Text ?? "").Trim();
            DialogResult = true;
        }
    }
}
