/*
 * Shows a modal window with a caller-supplied title, an arbitrary content element and a row of
 * buttons built at run time from (text, callback, background) tuples. Each button gets an 8px
 * rounded template parsed from a XAML string, and its click hands the dialog itself to the
 * callback. A button click does not close the window, so each callback decides whether to set
 * DialogResult or call Close. The close button always ends the dialog with DialogResult false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 通用弹框 — 从 CashRegister ModalDialog 移植
    /// 支持任意内容 + 可配置按钮数组
    /// </summary>
    public partial class ModalDialog : Window
    {
        /// <summary>
        /// Builds only the XAML-declared parts, so the button area stays empty.
        /// </summary>
        public ModalDialog() { InitializeComponent(); }

        /// <summary>
        /// 创建通用弹框
        /// </summary>
        /// <param name="title">弹框标题</param>
        /// <param name="content">内容面板</param>
        /// <param name="buttons">
        ///   可变按钮列表，按顺序添加到按钮区
        ///   格式：("按钮文字", 点击回调, 按钮背景色)
        /// </param>
        public ModalDialog(string title, FrameworkElement content, params (string Text, Action<ModalDialog> OnClick, Brush Background)[] buttons)
        {
            // Must run first because DialogTitle, DialogContent and ButtonPanel exist only after
            // the XAML is loaded.
            InitializeComponent();
            DialogTitle.Text = title;
            DialogContent.Content = content;

            // Passing no tuples leaves the button row empty; passing an explicit null array makes
            // foreach throw NullReferenceException.
            foreach (var btn in buttons)
            {
                // The background falls back in order: the tuple's brush, then the application's
                // "Accent" resource, then a brush parsed from the hex literal (also used when
                // there is no Application).
                var button = new Button
                {
                    Content = btn.Text,
                    MinWidth = 100,
                    Height = 44,
                    FontSize = 15,
                    FontWeight = FontWeights.Medium,
                    Margin = new Thickness(8, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    Background = btn.Background
                                     ?? (Brush)Application.Current?.TryFindResource("Accent")
                                     ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6")),
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0)
                };

                // 8px圆角按钮（未指定底色时取 Accent，缺省 #3B82F6 蓝）
                button.Template = CreateRoundedBtnTemplate();

                var capturedBtn = btn;
                // The callback gets the dialog, not the button, so it can read state or set
                // DialogResult.
                button.Click += (s, e) => capturedBtn.OnClick(this);

                // Buttons are appended in tuple order, and the 8px left margin spaces them apart.
                ButtonPanel.Children.Add(button);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is only allowed while the window was opened with ShowDialog;
            // otherwise WPF throws InvalidOperationException.
            DialogResult = false; Close();
        }

        /// <summary>
        /// 创建一个 8px 圆角的按钮模板
        /// 背景取 TemplateBinding(Background)（外部/构造函数设的底色才生效）
        /// </summary>
        private ControlTemplate CreateRoundedBtnTemplate()
        {
            // The template's hover, press and disabled triggers only lower the border's Opacity
            // (0.85, 0.75, 0.5), so the brush chosen in the constructor stays visible in every
            // state.
            string xaml = @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""Button"">
                <!-- Background 必须 TemplateBinding：否则构造函数里设的 Accent/自定义底色不会画出来，
                     浅色主题下只剩白字，按钮看着像“隐形”（对齐 mibenia v2026.11.6.31 的修复） -->
                <Border x:Name=""bd"" CornerRadius=""8"" Padding=""16,0"" SnapsToDevicePixels=""True""
                        Background=""{TemplateBinding Background}"">
                    <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""bd"" Property=""Opacity"" Value=""0.85""/></Trigger>
                    <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""bd"" Property=""Opacity"" Value=""0.75""/></Trigger>
                    <Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""bd"" Property=""Opacity"" Value=""0.5""/></Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>";
            // Each call parses a fresh template, one per button, and XamlReader.Parse needs the
            // two xmlns declarations inside the string to resolve the element names.
            return (ControlTemplate)XamlReader.Parse(xaml);
        }
    }
}
