/*
 * Builds the WPF pieces of the product editing forms and lists, and reapplies theme colors.
 * Category records from `_allCategories` are flattened into path-named combo items. Label and
 * input pairs are placed on a caller-supplied four-column grid: labels go in columns 0 and 2,
 * inputs in 1 and 3, and every input passes through `SetupInputControl` for sizing and select-all
 * on focus. Other builders return self-contained labels, fields, a TextBox style and control
 * templates parsed from XAML strings, whose `DynamicResource` keys resolve where the elements are
 * used. `ApplyTheme` rebinds the product grid and recolors the six filter combos with the current
 * theme brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Helpers;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : UserControl
    {
        /// <summary>
        /// Flattens the category tree depth-first, placing each parent before its children. For
        /// example, "Food" (id 1, parentId 0) with child "Drinks" (parentId 1) yields "Food",
        /// then "Food &gt; Drinks".
        /// </summary>
        private void BuildCategoryFlatList(List<ComboItem> list, int parentId, string prefix)
        {
            // A missing parentId is read as 0, so such categories are listed under the root call
            // (parentId 0).
            var children = _allCategories.Where(c => ApiHelper.SafeGetInt(c, "parentId", 0) == parentId).ToList();
            // Each call rescans all of `_allCategories`, so the total work grows with the number
            // of categories times the number of calls. Recursion stops at a category that has no
            // children.
            foreach (var child in children)
            {
                int catId = ApiHelper.SafeGetInt(child, "id", 0);
                // A missing name becomes an empty string, so a nameless child of "Food" shows as
                // "Food > ".
                string name = child.Value<string>("name") ?? "";
                // At the root the prefix is empty, so no separator is added.
                string displayName = string.IsNullOrEmpty(prefix) ? name : prefix + " > " + name;
                // `Key` carries the category id, so a selected entry maps straight back to its
                // record.
                list.Add(new ComboItem { Key = catId, Value = displayName });
                // The full path is passed down as the prefix, so a grandchild shows as "Food >
                // Drinks > Tea".
                BuildCategoryFlatList(list, catId, displayName);
            }
        }

        /// <summary>
        /// Fills one grid row with a single label in column 0 and an input spanning columns 1 to 3,
        /// which is the width a paired row uses. The grid needs four column definitions and the
        /// given row; out-of-range indexes are clamped by WPF into the last column or row.
        /// </summary>
        private void AddFormFieldFull(Grid grid, int row, string labelText, bool isRequired, FrameworkElement input)
        {
            // 标签
            var labelPanel = CreateInlineLabel(labelText, isRequired);
            Grid.SetRow(labelPanel, row);
            Grid.SetColumn(labelPanel, 0);
            grid.Children.Add(labelPanel);

            // 输入框（跨3列）
            input.Margin = new Thickness(0, 0, 0, 5);
            input.VerticalAlignment = VerticalAlignment.Center;
            // Runs after the margin is set. It raises `MinHeight` and replaces the padding only
            // for TextBox and ComboBox inputs.
            SetupInputControl(input);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            Grid.SetColumnSpan(input, 3);
            grid.Children.Add(input);
        }

        /// <summary>
        /// Places two label and input pairs side by side on one row, using columns 0 to 3 in order.
        /// Each input is styled by `SetupInputControl`, as in the full-width variant.
        /// </summary>
        private void AddFormFieldPair(Grid grid, int row,
            string label1, bool req1, FrameworkElement input1,
            string label2, bool req2, FrameworkElement input2)
        {
            // 第一组标签
            var labelPanel1 = CreateInlineLabel(label1, req1);
            Grid.SetRow(labelPanel1, row);
            Grid.SetColumn(labelPanel1, 0);
            grid.Children.Add(labelPanel1);

            // 第一组输入框
            input1.Margin = new Thickness(0, 0, 12, 5);
            input1.VerticalAlignment = VerticalAlignment.Center;
            SetupInputControl(input1);
            Grid.SetRow(input1, row);
            Grid.SetColumn(input1, 1);
            grid.Children.Add(input1);

            // 第二组标签
            var labelPanel2 = CreateInlineLabel(label2, req2);
            Grid.SetRow(labelPanel2, row);
            Grid.SetColumn(labelPanel2, 2);
            grid.Children.Add(labelPanel2);

            // 第二组输入框
            input2.Margin = new Thickness(0, 0, 0, 5);
            input2.VerticalAlignment = VerticalAlignment.Center;
            SetupInputControl(input2);
            Grid.SetRow(input2, row);
            Grid.SetColumn(input2, 3);
            grid.Children.Add(input2);
        }

        /// <summary>
        /// 让 ComboBox 支持键入搜索 — 委托给工具类
        /// </summary>
        private static void MakeSearchable(ComboBox cmb, bool revertOnClose)
        {
            // `revertOnClose` is passed through unchanged; its effect is decided by
            // `SearchableCombo`.
            SearchableCombo.MakeSearchable(cmb, revertOnClose);
        }

        /// <summary>
        /// 设置输入框本体（TextBox / ComboBox）的样式和获得焦点时的全选处理
        /// </summary>
        private void SetupInputControl(FrameworkElement input)
        {
            // Only TextBox and ComboBox are handled; any other element type passes through
            // untouched.
            if (input is TextBox tb)
            {
                tb.MinHeight = 34;
                tb.Padding = new Thickness(8, 4, 8, 4);

                // 全选文字
                tb.GotFocus += (s, e) =>
                {
                    // Selection is deferred to Input priority, so it runs after the current focus
                    // event completes instead of inside it.
                    tb.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                    {
                        // An empty box is skipped because there is nothing to select.
                        if (tb.Text.Length > 0) tb.SelectAll();
                    }));
                };
            }
            else if (input is ComboBox cb)
            {
                cb.MinHeight = 34;
                cb.GotFocus += (s, e) =>
                {
                    // A non-editable ComboBox has no text part, so nothing is selected.
                    if (cb.IsEditable)
                    {
                        // The lookup happens at focus time, when the template has been applied. If
                        // the template has no part with this name, the result is null and the
                        // handler does nothing.
                        var cbTb = cb.Template.FindName("PART_EditableTextBox", cb) as TextBox;
                        if (cbTb != null)
                        {
                            cbTb.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                            {
                                if (cbTb.Text.Length > 0) cbTb.SelectAll();
                            }));
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Right-aligned so the text sits against the input column to its right. The 8-pixel right
        /// margin separates it from the input.
        /// </summary>
        private StackPanel CreateInlineLabel(string text, bool isRequired)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // The theme color is read once and turned into a new `SolidColorBrush`. The label
            // keeps that color after a theme switch until it is rebuilt.
            string textPrimaryBrush = ThemeManager.Hex("TextPrimary");

            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = 14,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(textPrimaryBrush)),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(textBlock);

            // The required marker uses a fixed hex color rather than a theme resource, so it looks
            // the same in both themes.
            if (isRequired)
            {
                var starBlock = new TextBlock
                {
                    Text = "*",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")),
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(starBlock);
            }

            return panel;
        }

        /// <summary>
        /// A caption meant to sit above its input, with a 4-pixel gap below it. It uses the live
        /// `TextSecondary` brush from `ThemeManager` rather than a converted copy.
        /// </summary>
        private TextBlock CreateLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = ThemeManager.Brush("TextSecondary"),
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// 创建带必填标记的标签（标题 + *）
        /// </summary>
        private StackPanel CreateRequiredLabel(string labelText)
        {
            // The panel's bottom margin of 4 matches `CreateLabel`, so required and plain captions
            // line up.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };

            var label = new TextBlock
            {
                Text = labelText + " ",
                FontSize = 13,
                Foreground = ThemeManager.Brush("TextSecondary")
            };

            // Uses a larger size (14) than the caption (13) so the star stands out.
            var star = new TextBlock
            {
                Text = "*",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"))
            };

            panel.Children.Add(label);
            panel.Children.Add(star);

            return panel;
        }

        /// <summary>
        /// 创建表单字段：左侧标签（右对齐，可带必填 *），右侧输入控件（可带提示）
        /// </summary>
        private Grid CreateFormField(string labelText, FrameworkElement input, bool isRequired = false, string hint = null)
        {
            // Unlike the grid-row builders, this returns its own two-column grid and does not call
            // `SetupInputControl`. The 8-pixel bottom margin spaces fields stacked in a parent
            // panel.
            var field = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };

            // A fixed 100-pixel label column keeps the inputs of stacked fields aligned. The
            // star-sized column gives the input the remaining width.
            field.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) }); // 标签宽度
            field.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 标签面板（标题 + 必填 * 在同一行）
            var lblPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // 标签文字
            var lbl = new TextBlock
            {
                Text = labelText,
                FontSize = 13,
                Foreground = ThemeManager.Brush("TextPrimary"),
                VerticalAlignment = VerticalAlignment.Center
            };
            lblPanel.Children.Add(lbl);

            // 必填 *
            if (isRequired)
            {
                var star = new TextBlock
                {
                    Text = "*",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")),
                    VerticalAlignment = VerticalAlignment.Center
                };
                lblPanel.Children.Add(star);
            }

            Grid.SetColumn(lblPanel, 0);
            field.Children.Add(lblPanel);

            // 输入控件 + 提示文字容器
            if (hint != null)
            {
                var inputPanel = new StackPanel();
                // Margins are zeroed and the input is stretched so its left edge lines up with the
                // hint text below it. Other element types keep their own margin and alignment.
                if (input is TextBox tb1) { tb1.Margin = new Thickness(0); tb1.HorizontalAlignment = HorizontalAlignment.Stretch; }
                if (input is ComboBox cb1) { cb1.Margin = new Thickness(0); cb1.HorizontalAlignment = HorizontalAlignment.Stretch; }
                // The StackPanel stacks vertically by default, so the hint shows under the input.
                inputPanel.Children.Add(input);

                // 提示文字
                var hintLbl = new TextBlock
                {
                    Text = hint,
                    FontSize = 10,
                    Foreground = ThemeManager.Brush("TextSecondary"),
                    Margin = new Thickness(2, 2, 0, 0)
                };
                inputPanel.Children.Add(hintLbl);

                Grid.SetColumn(inputPanel, 1);
                field.Children.Add(inputPanel);
            }
            else
            {
                // Same normalization as the hint branch, but the input goes straight into column 1
                // with no wrapper.
                if (input is TextBox tb) { tb.Margin = new Thickness(0); tb.HorizontalAlignment = HorizontalAlignment.Stretch; }
                if (input is ComboBox cb) { cb.Margin = new Thickness(0); cb.HorizontalAlignment = HorizontalAlignment.Stretch; }
                Grid.SetColumn(input, 1);
                field.Children.Add(input);
            }

            return field;
        }

        /// <summary>
        /// 创建自定义输入框ControlTemplate（替代系统TextBox外观）
        /// </summary>
        private Style CreateInputStyle()
        {
            // The style is assembled as XAML text and parsed, and each call yields a new `Style`.
            // Colors use `DynamicResource` keys that are resolved where the TextBox lives, so it
            // follows theme changes as long as those keys exist there.
            var style = new System.Text.StringBuilder();
            style.Append("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' ");
            style.Append("xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'>");
            style.Append("<Setter Property='FontSize' Value='14'/>");
            style.Append("<Setter Property='Height' Value='36'/>");
            style.Append("<Setter Property='BorderBrush' Value='{DynamicResource InputBorder}'/>");
            style.Append("<Setter Property='BorderThickness' Value='1'/>");
            style.Append("<Setter Property='Background' Value='{DynamicResource InputBg}'/>");
            style.Append("<Setter Property='Foreground' Value='{DynamicResource InputFg}'/>");
            style.Append("<Setter Property='Padding' Value='10,6,10,6'/>");
            style.Append("<Setter Property='VerticalContentAlignment' Value='Center'/>");
            style.Append("<Setter Property='TextOptions.TextFormattingMode' Value='Display'/>");
            style.Append("<Setter Property='CaretBrush' Value='{DynamicResource Accent}'/>");
            style.Append("<Setter Property='Template'>");
            style.Append("<Setter.Value>");
            style.Append("<ControlTemplate TargetType='TextBox'>");
            style.Append("<Border x:Name='border' CornerRadius='6' ");
            style.Append("BorderBrush='{TemplateBinding BorderBrush}' ");
            style.Append("BorderThickness='{TemplateBinding BorderThickness}' ");
            style.Append("Background='{TemplateBinding Background}' ");
            style.Append("Padding='{TemplateBinding Padding}' ");
            style.Append("SnapsToDevicePixels='True'>");
            // TextBox renders its text inside the element named `PART_ContentHost`. Renaming it
            // leaves the text area empty.
            style.Append("<ScrollViewer x:Name='PART_ContentHost' Focusable='False' ");
            style.Append("HorizontalScrollBarVisibility='Auto' VerticalScrollBarVisibility='Auto' ");
            style.Append("VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/>");
            style.Append("</Border>");
            style.Append("<ControlTemplate.Triggers>");
            // When several triggers match, the later one wins for the same property. Because the
            // mouse-over trigger comes after the focus trigger, hovering a focused box shows
            // `TextMuted` instead of `Accent`.
            style.Append("<Trigger Property='IsFocused' Value='True'>");
            style.Append("<Setter TargetName='border' Property='BorderBrush' Value='{DynamicResource Accent}'/>");
            style.Append("</Trigger>");
            style.Append("<Trigger Property='IsMouseOver' Value='True'>");
            style.Append("<Setter TargetName='border' Property='BorderBrush' Value='{DynamicResource TextMuted}'/>");
            style.Append("</Trigger>");
            // Read-only boxes change only their background. The border still reacts to focus and
            // hover.
            style.Append("<Trigger Property='IsReadOnly' Value='True'>");
            style.Append("<Setter TargetName='border' Property='Background' Value='{DynamicResource SubtleBg}'/>");
            style.Append("</Trigger>");
            style.Append("</ControlTemplate.Triggers>");
            style.Append("</ControlTemplate>");
            style.Append("</Setter.Value>");
            style.Append("</Setter>");
            style.Append("</Style>");
            // `XamlReader.Parse` throws on malformed markup, so a typo in the strings above fails
            // at call time, not at compile time.
            return (Style)System.Windows.Markup.XamlReader.Parse(style.ToString());
        }

        public void ApplyTheme(bool isDark)
        {
            // Only stores the flag here; the refresh below does not read it.
            _isDarkMode = isDark;

            // 刷新DataGrid
            if (ProductGrid.ItemsSource != null)
            {
                // Setting `ItemsSource` to null and back makes the DataGrid regenerate its rows,
                // so row visuals built with old colors are recreated. It is skipped when no source
                // is bound.
                var src = ProductGrid.ItemsSource;
                ProductGrid.ItemsSource = null;
                ProductGrid.ItemsSource = src;
            }

            // 更新筛选 ComboBox 的文字和背景颜色
            UpdateFilterControlsTheme(isDark);
        }

        private void UpdateFilterControlsTheme(bool isDark)
        {
            // Each brush is fetched once, and the same instance goes to all six filter combos.
            var cmbBg = ThemeManager.Brush("CardBg");
            var cmbFg = ThemeManager.Brush("TextPrimary");

            FilterCategory.Foreground = cmbFg;
            FilterBrand.Foreground = cmbFg;
            FilterSupplier.Foreground = cmbFg;
            FilterUnit.Foreground = cmbFg;
            FilterStatus.Foreground = cmbFg;
            FilterMultiBarcode.Foreground = cmbFg;

            FilterCategory.Background = cmbBg;
            FilterBrand.Background = cmbBg;
            FilterSupplier.Background = cmbBg;
            FilterUnit.Background = cmbBg;
            FilterStatus.Background = cmbBg;
            FilterMultiBarcode.Background = cmbBg;

        }

        /// <summary>
        /// 创建关闭按钮模板（替代系统按钮样式）
        /// </summary>
        private ControlTemplate CreateCloseButtonTemplate()
        {
            // The background is transparent until the mouse hovers, then it switches to a fixed
            // hex color. The `ContentPresenter` shows whatever content the caller sets on the
            // button.
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                 TargetType=""Button"">
                    <Border x:Name=""bd"" Background=""Transparent"" CornerRadius=""4"" Padding=""6,2"">
                        <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""bd"" Property=""Background"" Value=""#EF4444""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>");
        }

        /// <summary>
        /// 创建TabControl控件模板（替代系统白色背景）
        /// </summary>
        private ControlTemplate CreateTabControlTemplate()
        {
            // Headers sit in an auto-height top row and the selected page fills the star row
            // below. `IsItemsHost` makes `HeaderPanel` hold the `TabItem`s, and `ZIndex` 1 keeps
            // the headers drawn above the content. `SelectedContent` shows only the active tab's
            // page.
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                 TargetType=""TabControl"">
                    <Grid>
                        <Grid.RowDefinitions>
                            <RowDefinition Height=""Auto""/>
                            <RowDefinition Height=""*""/>
                        </Grid.RowDefinitions>
                        <TabPanel x:Name=""HeaderPanel"" Grid.Row=""0"" Panel.ZIndex=""1""
                                  Margin=""14,8,14,0"" IsItemsHost=""True"" Background=""Transparent""/>
                        <Border x:Name=""ContentPanel"" Grid.Row=""1""
                                Background=""Transparent"" BorderThickness=""0""
                                Margin=""14,4,14,8"">
                            <ContentPresenter ContentSource=""SelectedContent""/>
                        </Border>
                    </Grid>
                </ControlTemplate>");
        }

        /// <summary>
        /// 创建TabItem控件模板（替代系统标签样式）
        /// </summary>
        private ControlTemplate CreateTabItemTemplate()
        {
            // Each tab has a 2-pixel bottom border that is transparent until the tab is selected,
            // when it turns `Accent` and forms an underline. The header text takes the item's
            // `Foreground` except while selected, when it switches to `TextPrimary` and SemiBold.
            // The mouse-over trigger sets only the background, so it never conflicts with the
            // selected setters.
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                 TargetType=""TabItem"">
                    <Grid>
                        <Border x:Name=""Border"" Background=""Transparent"" BorderThickness=""0,0,0,2""
                                BorderBrush=""Transparent"" CornerRadius=""4,4,0,0"" Margin=""0,0,4,0""
                                Padding=""{TemplateBinding Padding}"">
                            <ContentPresenter x:Name=""ContentSite"" ContentSource=""Header""
                                              HorizontalAlignment=""Center"" VerticalAlignment=""Center""
                                              TextElement.Foreground=""{TemplateBinding Foreground}""/>
                        </Border>
                    </Grid>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsSelected"" Value=""True"">
                            <Setter TargetName=""Border"" Property=""BorderBrush"" Value=""{DynamicResource Accent}""/>
                            <Setter TargetName=""ContentSite"" Property=""TextElement.Foreground"" Value=""{DynamicResource TextPrimary}""/>
                            <Setter TargetName=""ContentSite"" Property=""TextElement.FontWeight"" Value=""SemiBold""/>
                        </Trigger>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""Border"" Property=""Background"" Value=""{DynamicResource SubtleBg}""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>");
        }
    }
}
