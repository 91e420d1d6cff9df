/*
 * Builds the form for adding or editing a product's package unit, shows it as a tab in the main
 * window, and saves it to the server. The form collects a barcode, a unit, a conversion rate,
 * several prices and extra barcodes. On save it checks the required fields and sends them as JSON,
 * using PUT for an existing package and POST for a new one. It closes the tab and calls the
 * caller's refresh callback only when the reply reports success. The remaining helpers give the
 * unit drop-down a themed template, then adjust its text box and its border corners once it loads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : UserControl
    {
        /// <summary>
        /// 编辑/添加包装单位（扩展版本，添加更多价格项）
        /// </summary>
        private async Task ShowPackageEditDialogExtended(int productId, PackageItemExtended existing, Func<Task> onSaved, Window parentWin)
        {
            // The form lives in a tab of the hosting MainWindow. If this control is not inside
            // one, the method returns and nothing opens.
            var mainWin = Window.GetWindow(this) as MainWindow;
            if (mainWin == null) return;

            // A null `existing` means "add". Every later `existing?.` and `existing != null` check
            // picks either the stored value or the new-item default.
            bool isEdit = existing != null;
            // The same key opens the tab and is later passed to CloseCustomTab by both Cancel and
            // a successful Save. For example, package Id 42 gives "pkg_edit_42", and every add
            // dialog shares "pkg_edit_new".
            string tabKey = isEdit ? "pkg_edit_" + existing.Id : "pkg_edit_new";
            string tabName = isEdit ? "编辑包装单位" : "添加包装单位";

            // Outer card that becomes the tab's content. The grid built below is its only child.
            var dlg = new Border
            {
                Background = ThemeManager.Brush("CardBg"),
                CornerRadius = new CornerRadius(8),
                BorderBrush = ThemeManager.Brush("Border"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(4)
            };

            // The first row takes all remaining height for the fields, and the Auto second row
            // holds the footer, so the buttons stay at the bottom.
            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var contentPanel = new StackPanel { Margin = new Thickness(24, 16, 24, 8) };
            // One style instance is shared by every text box in the form.
            var inputStyle = CreateInputStyle();

            // 包装条码
            contentPanel.Children.Add(CreateLabel("包装条码（可选）"));
            // When adding, or when the stored barcode is null, the box starts empty.
            var txtBarcode = new TextBox { Text = existing?.Barcode ?? "", Style = inputStyle, Margin = new Thickness(0, 0, 0, 10) };
            contentPanel.Children.Add(txtBarcode);

            // 单位（下拉框）
            contentPanel.Children.Add(CreateLabel("单位"));
            // The listed units are only presets. IsEditable is set to true below as a local value,
            // which overrides the style's IsEditable=false setter, so free text is allowed. Save
            // reads `Text`, not SelectedItem.
            var cbUnit = new ComboBox { Style = CreateComboBoxStyle(), Margin = new Thickness(0, 0, 0, 10), Height = 32 };
            cbUnit.Items.Add("箱");
            cbUnit.Items.Add("包");
            cbUnit.Items.Add("袋");
            cbUnit.Items.Add("件");
            cbUnit.Items.Add("盒");
            cbUnit.Items.Add("瓶");
            cbUnit.Items.Add("桶");
            cbUnit.Items.Add("套");
            cbUnit.Items.Add("组");
            cbUnit.Items.Add("捆");
            cbUnit.IsEditable = true;
            // The stored unit is written into Text, so a unit that is not in the preset list still
            // shows.
            cbUnit.Text = existing?.Unit ?? "";
            contentPanel.Children.Add(cbUnit);

            // 换算率 + 售价（两列并排）
            var rowPrice = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // This column pattern repeats in every two-field row: two equal star columns with a
            // fixed 16-pixel gap column between them.
            rowPrice.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowPrice.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            rowPrice.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The label gets no Grid.Column or Grid.Row, so it sits in row 0, column 0 by default.
            rowPrice.Children.Add(CreateLabel("换算率 *"));
            // The rate is formatted with plain ToString() in the current culture, not "F2", so a
            // stored 10 shows as "10". A new package starts at 1.
            var txtRate = new TextBox
            {
                Text = existing != null ? existing.ConversionRate.ToString() : "1",
                Style = inputStyle
            };
            // The row index is attached before the row definitions exist. Grid applies it at
            // layout time, so the order does not matter.
            Grid.SetColumn(txtRate, 0); Grid.SetRow(txtRate, 1);
            rowPrice.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowPrice.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowPrice.Children.Add(txtRate);
            var labPrice = CreateLabel("售价 *"); Grid.SetColumn(labPrice, 2);
            rowPrice.Children.Add(labPrice);
            // "F2" always shows two decimals. For example, 12.5 becomes "12.50" and a new item
            // shows "0.00".
            var txtPrice = new TextBox
            {
                Text = existing != null ? existing.PackagePrice.ToString("F2") : "0.00",
                Style = inputStyle
            };
            Grid.SetColumn(txtPrice, 2); Grid.SetRow(txtPrice, 1);
            rowPrice.Children.Add(txtPrice);
            contentPanel.Children.Add(rowPrice);

            // 会员价1 + 进价
            var rowCost = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // In this row the left column holds the cost price and the right column holds member
            // price 1.
            rowCost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowCost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            rowCost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowCost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowCost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowCost.Children.Add(CreateLabel("进价"));
            var txtCostPrice = new TextBox
            {
                Text = existing != null ? existing.CostPrice.ToString("F2") : "0.00",
                Style = inputStyle
            };
            // Column defaults to 0, so only the row needs setting for left-column fields.
            Grid.SetRow(txtCostPrice, 1);
            rowCost.Children.Add(txtCostPrice);
            var lab2 = CreateLabel("会员价1"); Grid.SetColumn(lab2, 2);
            rowCost.Children.Add(lab2);
            var txtMemberPrice1 = new TextBox
            {
                Text = existing != null ? existing.MemberPrice1.ToString("F2") : "0.00",
                Style = inputStyle
            };
            Grid.SetColumn(txtMemberPrice1, 2); Grid.SetRow(txtMemberPrice1, 1);
            rowCost.Children.Add(txtMemberPrice1);
            contentPanel.Children.Add(rowCost);

            // 会员价2 + 会员价3
            var rowMember23 = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Same two-column layout for member prices 2 and 3.
            rowMember23.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowMember23.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            rowMember23.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowMember23.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowMember23.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowMember23.Children.Add(CreateLabel("会员价2"));
            var txtMemberPrice2 = new TextBox
            {
                Text = existing != null ? existing.MemberPrice2.ToString("F2") : "0.00",
                Style = inputStyle
            };
            Grid.SetRow(txtMemberPrice2, 1);
            rowMember23.Children.Add(txtMemberPrice2);
            var lab23 = CreateLabel("会员价3"); Grid.SetColumn(lab23, 2);
            rowMember23.Children.Add(lab23);
            var txtMemberPrice3 = new TextBox
            {
                Text = existing != null ? existing.MemberPrice3.ToString("F2") : "0.00",
                Style = inputStyle
            };
            Grid.SetColumn(txtMemberPrice3, 2); Grid.SetRow(txtMemberPrice3, 1);
            rowMember23.Children.Add(txtMemberPrice3);
            contentPanel.Children.Add(rowMember23);
            
            // 批发价 + 配送价
            var rowWholesale = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Same layout. The left column is the wholesale price and the right column is the
            // delivery price.
            rowWholesale.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowWholesale.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            rowWholesale.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowWholesale.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowWholesale.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowWholesale.Children.Add(CreateLabel("批发价"));
            var txtWholesalePrice = new TextBox
            {
                Text = existing != null ? existing.WholesalePrice.ToString("F2") : "0.00",
                Style = inputStyle
            };
            Grid.SetRow(txtWholesalePrice, 1);
            rowWholesale.Children.Add(txtWholesalePrice);
            var labW = CreateLabel("配送价"); Grid.SetColumn(labW, 2);
            rowWholesale.Children.Add(labW);
            var txtDeliveryPrice = new TextBox
            {
                Text = existing != null ? existing.DeliveryPrice.ToString("F2") : "0.00",
                Style = inputStyle
            };
            Grid.SetColumn(txtDeliveryPrice, 2); Grid.SetRow(txtDeliveryPrice, 1);
            rowWholesale.Children.Add(txtDeliveryPrice);
            contentPanel.Children.Add(rowWholesale);
            
            // 会员价4 + 会员价5
            var rowMember45 = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Same layout for member prices 4 and 5.
            rowMember45.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowMember45.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            rowMember45.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowMember45.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowMember45.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rowMember45.Children.Add(CreateLabel("会员价4"));
            var txtMemberPrice4 = new TextBox
            {
                Text = existing != null ? existing.MemberPrice4.ToString("F2") : "0.00",
                Style = inputStyle
            };
            Grid.SetRow(txtMemberPrice4, 1);
            rowMember45.Children.Add(txtMemberPrice4);
            var lab45 = CreateLabel("会员价5"); Grid.SetColumn(lab45, 2);
            rowMember45.Children.Add(lab45);
            var txtMemberPrice5 = new TextBox
            {
                Text = existing != null ? existing.MemberPrice5.ToString("F2") : "0.00",
                Style = inputStyle
            };
            Grid.SetColumn(txtMemberPrice5, 2); Grid.SetRow(txtMemberPrice5, 1);
            rowMember45.Children.Add(txtMemberPrice5);
            contentPanel.Children.Add(rowMember45);

            // 更多条码
            contentPanel.Children.Add(CreateLabel("更多条码（每行一个）"));
            // AcceptsReturn lets Enter insert line breaks. The whole text is sent trimmed, as one
            // string that keeps its internal line breaks.
            var txtMoreBarcodes = new TextBox
            {
                Text = existing?.MoreBarcodes ?? "", Style = inputStyle,
                Height = 60, AcceptsReturn = true, VerticalContentAlignment = VerticalAlignment.Top,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 10)
            };
            contentPanel.Children.Add(txtMoreBarcodes);

            var tip = new TextBlock
            {
                Text = "换算率：1个包装单位 = N个基本单位（如一条=10盒则填10）",
                FontSize = 11, Foreground = ThemeManager.Brush("TextSecondary"), TextWrapping = TextWrapping.Wrap
            };
            contentPanel.Children.Add(tip);

            // The fields go in the star row and the footer goes in row 1 below.
            Grid.SetRow(contentPanel, 0);
            panel.Children.Add(contentPanel);

            // 按钮区（使用 StackPanel 包裹底部按钮）
            var footer = new Border
            {
                Background = ThemeManager.Brush("CardBg"),
                Padding = new Thickness(24, 12, 24, 12),
                BorderThickness = new Thickness(0, 1, 0, 0),
                BorderBrush = ThemeManager.Brush("Border"),
                CornerRadius = new CornerRadius(0, 0, 12, 12)
            };
            // Right-aligned horizontal row for the two buttons.
            var rightBtns = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var btnCancel = new Button
            {
                Content = "取消",
                Width = 90, Height = 36, FontSize = 13,
                Background = ThemeManager.Brush("InfoBg"),
                Foreground = ThemeManager.Brush("TextPrimary"),
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            };
            // Both button templates come from CreateRoundBtnTemplate. Cancel passes the same
            // colour twice.
            btnCancel.Template = CreateRoundBtnTemplate(new CornerRadius(6), ThemeManager.ColorOf("InfoBg"), ThemeManager.ColorOf("InfoBg"), 16);
            // Cancel closes the tab without saving and without asking for confirmation.
            btnCancel.Click += (s, e) => { mainWin.CloseCustomTab(tabKey); };

            var btnSave = new Button
            {
                Content = "保 存",
                Width = 90, Height = 36, FontSize = 13,
                Margin = new Thickness(0, 0, 10, 0),
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6")),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            };
            // The save button passes two different colours to the template helper, unlike Cancel.
            btnSave.Template = CreateRoundBtnTemplate(new CornerRadius(6),
                (Color)ColorConverter.ConvertFromString("#3B82F6"),
                (Color)ColorConverter.ConvertFromString("#2563EB"), 16);
            // Validation runs in order and stops at the first failure with a message box. After
            // that it builds the JSON body and sends it.
            btnSave.Click += async (s, e) =>
            {
                string barcode = txtBarcode.Text.Trim();
                string unit = cbUnit.Text.Trim();
                // Only whitespace counts as empty here, because the text was trimmed first.
                if (string.IsNullOrEmpty(unit)) { MessageBox.Show("请填写单位", "提示"); return; }

                decimal rate;
                // TryParse uses the current culture. The rate must be strictly positive. For
                // example, "10" passes, while "0", "-1" and "abc" all show the rate message.
                if (!decimal.TryParse(txtRate.Text, out rate) || rate <= 0) { MessageBox.Show("换算率必须大于0", "提示"); return; }

                decimal price;
                // Zero is accepted for the sale price, but a negative value or unparsable text is
                // rejected.
                if (!decimal.TryParse(txtPrice.Text, out price) || price < 0) { MessageBox.Show("售价格式不正确", "提示"); return; }

                decimal costPrice;
                // These price fields are not validated. A failed TryParse leaves the out value at
                // 0, so an empty or malformed box is saved as 0.
                decimal.TryParse(txtCostPrice.Text, out costPrice);
                decimal memberPrice1;
                decimal.TryParse(txtMemberPrice1.Text, out memberPrice1);
                decimal memberPrice2;
                decimal.TryParse(txtMemberPrice2.Text, out memberPrice2);
                decimal memberPrice3;
                decimal.TryParse(txtMemberPrice3.Text, out memberPrice3);
                decimal wholesalePrice;
                decimal.TryParse(txtWholesalePrice.Text, out wholesalePrice);
                decimal deliveryPrice;
                decimal.TryParse(txtDeliveryPrice.Text, out deliveryPrice);
                decimal memberPrice4;
                decimal.TryParse(txtMemberPrice4.Text, out memberPrice4);
                decimal memberPrice5;
                decimal.TryParse(txtMemberPrice5.Text, out memberPrice5);
                string moreBarcodes = txtMoreBarcodes.Text.Trim();

                // The body field names are the server's package fields. Every price is written as
                // a decimal JSON number.
                var body = new JObject();
                body["packageBarcode"] = barcode;
                // The package name is always sent as an empty string. The form has no field for
                // it.
                body["packageName"] = "";
                body["packageUnit"] = unit;
                body["conversionRate"] = rate;
                body["packagePrice"] = price;
                body["costPrice"] = costPrice;
                body["memberPrice1"] = memberPrice1;
                body["memberPrice2"] = memberPrice2;
                body["memberPrice3"] = memberPrice3;
                body["wholesalePrice"] = wholesalePrice;
                body["deliveryPrice"] = deliveryPrice;
                body["memberPrice4"] = memberPrice4;
                body["memberPrice5"] = memberPrice5;
                body["moreBarcodes"] = moreBarcodes;
                // The package is saved against the store currently selected in this control.
                body["storeId"] = SelectedStoreId;

                try
                {
                    string resp;
                    // Editing updates by package id with PUT. Adding POSTs under the product's id,
                    // for example "/api/products/7/packages".
                    if (isEdit)
                    {
                        resp = await ApiHelper.PutAsync("/api/packages/" + existing.Id, body.ToString(Formatting.None));
                    }
                    else
                    {
                        resp = await ApiHelper.PostAsync("/api/products/" + productId + "/packages", body.ToString(Formatting.None));
                    }
                    // A reply that is not JSON throws here and ends up in the catch below, as do
                    // network errors from ApiHelper.
                    var json = JObject.Parse(resp);
                    if (json.Value<bool>("success"))
                    {
                        // The tab closes first and the callback runs after. An exception thrown by
                        // the callback is also caught below and reported as a save failure.
                        mainWin.CloseCustomTab(tabKey);
                        if (onSaved != null) await onSaved();
                    }
                    else
                    {
                        // The message shown is the server's "error", else its "message", else the
                        // generic failure text.
                        MessageBox.Show(json.Value<string>("error") ?? json.Value<string>("message") ?? "保存失败", "提示");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("保存失败：" + ex.Message, "错误");
                }
            };

            // Save is added first, so it appears to the left of Cancel. Its 10-pixel right margin
            // spaces the two apart.
            rightBtns.Children.Add(btnSave);
            rightBtns.Children.Add(btnCancel);
            footer.Child = rightBtns;
            Grid.SetRow(footer, 1);
            panel.Children.Add(footer);

            dlg.Child = panel;

            // The card is opened under tabKey, the same key the button handlers close.
            mainWin.OpenCustomTab(tabKey, tabName, dlg, "archive");
        }

        /// <summary>
        /// 创建ComboBox样式（带下拉箭头）
        /// </summary>
        private Style CreateComboBoxStyle()
        {
            // Theme colours are read as hex strings when the method is called. Each call builds a
            // new style, so a style already in use keeps the colours from when it was built.
            string bgHex = ThemeManager.Hex("CardBg");
            string fgHex = ThemeManager.Hex("TextPrimary");
            string borderHex = ThemeManager.Hex("Border");

            Style style = new Style(typeof(ComboBox));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
            style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 36.0));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderHex))));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgHex))));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(fgHex))));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            // The toggle button's IsChecked is bound two-way to IsDropDownOpen, so pressing it
            // opens or closes the popup. When the combo is not editable, ContentSite shows the
            // selected item. PART_EditableTextBox is the named part that ComboBox uses for typed
            // text. The trigger at the end shows the text box and hides ContentSite when
            // IsEditable is true. The popup's colours are spliced in as raw hex strings, so the
            // theme values must be strings that XAML can parse as brushes.
            string templateXaml = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBox'>
                <Grid SnapsToDevicePixels='True'>
                    <ToggleButton Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'
                                  IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}' ClickMode='Press' Focusable='False'>
                        <ToggleButton.Template>
                            <ControlTemplate TargetType='ToggleButton'>
                                <Grid><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='24'/></Grid.ColumnDefinitions>
                                <Border Grid.ColumnSpan='2' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='6'/>
                                <Path Grid.Column='1' Data='M0,0 L4,4 L8,0' Stroke='#94A3B8' StrokeThickness='1.5' HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>
                            </ControlTemplate>
                        </ToggleButton.Template>
                    </ToggleButton>
                    <ContentPresenter x:Name='ContentSite' IsHitTestVisible='False' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                                      Margin='{TemplateBinding Padding}' VerticalAlignment='Center' HorizontalAlignment='Left'/>
                    <TextBox x:Name='PART_EditableTextBox' Margin='6,0,26,0' Background='Transparent' BorderThickness='0'
                             Foreground='{TemplateBinding Foreground}' FontSize='{TemplateBinding FontSize}' FontFamily='{TemplateBinding FontFamily}'
                             VerticalContentAlignment='Center' Visibility='Collapsed'/>
                    <Popup Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='Slide'>
                        <Grid MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' MaxHeight='{TemplateBinding MaxDropDownHeight}' SnapsToDevicePixels='True'>
                            <Border Background='" + bgHex + @"' BorderBrush='" + borderHex + @"' BorderThickness='1' CornerRadius='6' Margin='0,2,0,0'>
                                <ScrollViewer Margin='2'><StackPanel IsItemsHost='True' KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer>
                            </Border>
                        </Grid>
                    </Popup>
                </Grid>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsEditable' Value='True'>
                        <Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible'/>
                        <Setter TargetName='ContentSite' Property='Visibility' Value='Hidden'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>";

            // The template XAML is parsed again on every call to this method.
            style.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)System.Windows.Markup.XamlReader.Parse(templateXaml)));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Microsoft YaHei")));
            // Every combo box using this style runs ComboBox_Loaded when it loads.
            style.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler(ComboBox_Loaded)));
            // This setter only supplies a default. A local IsEditable value, like the unit box's,
            // takes precedence.
            style.Setters.Add(new Setter(ComboBox.IsEditableProperty, false));
            style.Setters.Add(new Setter(ComboBox.MaxDropDownHeightProperty, 250.0));
            // Sealing freezes the style, so callers cannot add setters to the returned instance.
            style.Seal();
            return style;
        }

        /// <summary>
        /// Runs on Loaded for each styled combo and touches only its visual tree.
        /// </summary>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo == null) return;
            // Forces the template to build now, so the searches below find its parts.
            combo.ApplyTemplate();

            // The search is depth-first and takes the first TextBox. In this template that is
            // PART_EditableTextBox, the only TextBox it declares.
            var textBox = FindVisualChild<TextBox>(combo);
            if (textBox != null)
            {
                // Long entries scroll sideways instead of wrapping, because vertical scrolling is
                // disabled.
                textBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            // Gives every Border found under the combo a 6-pixel corner radius.
            SetBorderCornerRadius(combo, new CornerRadius(6));

            // Finds the Popup element itself. Its content is not reached through VisualTreeHelper
            // from here.
            var popup = FindVisualChild<Popup>(combo);
            if (popup != null)
            {
                // The radius changes only if the popup's direct child is a Border. Otherwise
                // nothing is changed.
                var popupBorder = popup.Child as Border;
                if (popupBorder != null) popupBorder.CornerRadius = new CornerRadius(6);
            }
        }

        private void SetBorderCornerRadius(DependencyObject parent, CornerRadius radius)
        {
            // Recursive walk over the whole visual subtree. The parent itself is not changed, only
            // its descendants, at any depth.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var border = child as Border;
                if (border != null) border.CornerRadius = radius;
                SetBorderCornerRadius(child, radius);
            }
        }

        /// <summary>
        /// Pre-order depth-first search that returns the first descendant of type T. Each child is
        /// checked before its own subtree, the parent itself is never checked, and null is returned
        /// when no match exists.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var result = child as T;
                if (result != null) return result;
                // A match deeper in an earlier child's subtree wins over a later sibling.
                result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }
}
