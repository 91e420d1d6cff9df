/*
 * Provides a data-maintenance panel whose two buttons wipe business data or nearly all data on the
 * server, each behind a date-based password dialog and then a yes/no confirmation. Each click
 * handler runs that two-step gate and returns early if either step is declined, then starts an
 * async routine that posts an empty JSON body to a server endpoint. The routine reads success,
 * summary and error from the JSON reply, shows the outcome, and on success prepends a timestamped
 * line to the on-screen log and raises ProductListControl.DataReloaded. The dialog and its button
 * templates are built in code, with colours taken from application theme resources.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class DataMaintenanceControl : UserControl
    {
        /// <summary>
        /// Looks the key up in application resources each time it is called, so a dialog picks up
        /// the current theme when it is built but does not follow a theme switch while open;
        /// FindResource throws if the key is absent, and the cast fails if the resource is not a
        /// SolidColorBrush.
        /// </summary>
        private static SolidColorBrush ThemeBrush(string key) => (SolidColorBrush)Application.Current.FindResource(key);
        public DataMaintenanceControl()
        {
            InitializeComponent();
        }

        // ==================== 密码验证 ====================

        private bool VerifyPassword(string input)
        {
            // Null, empty or whitespace-only input is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(input)) return false;
            // The only accepted password is today's date in one of these exact layouts; for
            // example, on the first of January 2025, both 20250101 and 2025-1-1 pass after
            // trimming, while 2025-01-01 12:00 fails because no format allows a time.
            string[] formats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-M-d", "yyyy/M/d", "yyyy.MM.dd", "yyyy年MM月dd日", "yyyy年M月d日" };
            // Parsing uses the invariant culture, so the result does not depend on the machine's
            // regional settings, and only the date part is compared with the local clock.
            if (DateTime.TryParseExact(input.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime inputDate))
                return inputDate.Date == DateTime.Now.Date;
            return false;
        }

        private bool ShowPasswordDialog(string prompt)
        {
            // WPF requires WindowStyle None when AllowsTransparency is true; together with the
            // transparent background, this lets the rounded Border below form the visible window
            // shape, with a fixed width and a height that follows the content.
            var dlg = new Window { Title = "密码验证", Width = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = Brushes.Transparent, WindowStyle = WindowStyle.None, AllowsTransparency = true, SizeToContent = SizeToContent.Height };

            var rootBorder = new Border { Background = ThemeBrush("CardBg"), CornerRadius = new CornerRadius(12), BorderBrush = ThemeBrush("Border"), BorderThickness = new Thickness(1), Margin = new Thickness(8) };
            // A Border's CornerRadius does not clip its children, so the square-cornered title bar
            // would paint over the rounded corners; the clip is rebuilt on every size change
            // because ActualWidth and ActualHeight are known only after layout, and its radius of
            // 12 matches the CornerRadius.
            rootBorder.SizeChanged += (s, e) => { rootBorder.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, rootBorder.ActualWidth, rootBorder.ActualHeight), 12, 12); };

            var mainPanel = new StackPanel();
            var titleBar = new DockPanel { Background = ThemeBrush("Accent"), Height = 42 };
            var titleText = new TextBlock { Text = "密码验证", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            DockPanel.SetDock(titleText, Dock.Left); titleBar.Children.Add(titleText);
            var closeBtn = new Button { Content = "✕", Width = 36, Height = 42, Background = Brushes.Transparent, Foreground = ThemeBrush("TextSecondary"), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, FontSize = 14 };
            // A false DialogResult makes ShowDialog return false, which the caller treats the same
            // as Cancel.
            closeBtn.Click += (s2, e2) => { dlg.DialogResult = false; dlg.Close(); };
            DockPanel.SetDock(closeBtn, Dock.Right); titleBar.Children.Add(closeBtn);
            mainPanel.Children.Add(titleBar);

            var contentPanel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            contentPanel.Children.Add(new TextBlock { Text = prompt, FontSize = 14, Foreground = ThemeBrush("TextPrimary"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            var pwdBox = new PasswordBox { FontSize = 14, Height = 38, Padding = new Thickness(10, 6, 10, 6) };
            var pwdBorder = new Border { CornerRadius = new CornerRadius(8), BorderBrush = ThemeBrush("Border"), BorderThickness = new Thickness(1), Padding = new Thickness(0), Child = pwdBox };
            // Same rounding technique as the outer border, with radius 8, so the PasswordBox
            // corners stay inside the rounded frame.
            pwdBorder.SizeChanged += (s, e) => { pwdBorder.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, pwdBorder.ActualWidth, pwdBorder.ActualHeight), 8, 8); };
            contentPanel.Children.Add(pwdBorder);
            contentPanel.Children.Add(new TextBlock { Text = "提示：输入当前年月日即可（格式如 20250101 或 2025-01-01）", FontSize = 12, Foreground = ThemeBrush("TextMuted"), Margin = new Thickness(0, 8, 0, 0) });

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
            var cancelBtn = new Button { Content = "取消", Height = 38, MinWidth = 100, FontSize = 13 };
            cancelBtn.Template = CreateGrayBtnTemplate();
            cancelBtn.Click += (s2, e2) => { dlg.DialogResult = false; dlg.Close(); };
            var confirmBtn = new Button { Content = "确认", Height = 38, MinWidth = 120, FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 12, 0) };
            confirmBtn.Template = CreateBlueBtnTemplate();
            confirmBtn.Click += (s2, e2) => { dlg.DialogResult = true; dlg.Close(); };
            // Confirm is added first so that it sits on the left, with its 12-unit right margin
            // separating it from Cancel.
            btnPanel.Children.Add(confirmBtn); btnPanel.Children.Add(cancelBtn); contentPanel.Children.Add(btnPanel);

            mainPanel.Children.Add(contentPanel);
            rootBorder.Child = mainPanel; dlg.Content = rootBorder;
            // The owner gives CenterOwner a window to centre on and ties the modal dialog to the
            // window that hosts this control.
            dlg.Owner = Window.GetWindow(this);

            // ShowDialog blocks until the dialog closes, so the password is read only after the
            // user confirms; closing through X or Cancel returns false without checking the
            // password.
            if (dlg.ShowDialog() != true) return false;
            if (!VerifyPassword(pwdBox.Password))
            {
                Views.ModernMessageBox.Show("密码错误，无法执行！\n（密码为当前年月日）", "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                return false;
            }
            return true;
        }

        private ControlTemplate CreateBlueBtnTemplate()
        {
            // Parsing the XAML on each call builds a fresh template for each button; this one uses
            // a fixed blue background and shows hover and press only by lowering opacity, to 0.85
            // and 0.75.
            return (ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""Button"">
                <Border x:Name=""bd"" Background=""#3B82F6"" CornerRadius=""8"" Padding=""16,0"">
                    <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""bd"" Property=""Opacity"" Value=""0.85""/></Trigger>
                    <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""bd"" Property=""Opacity"" Value=""0.75""/></Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>");
        }

        private ControlTemplate CreateGrayBtnTemplate()
        {
            // Unlike the blue template, the backgrounds here are DynamicResource references, so
            // the normal, hover and pressed colours resolve from the active theme.
            return (ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""Button"">
                <Border x:Name=""bd"" Background=""{DynamicResource SubtleBg}"" CornerRadius=""8"" Padding=""16,0"">
                    <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""bd"" Property=""Background"" Value=""{DynamicResource RowHover}""/></Trigger>
                    <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""bd"" Property=""Background"" Value=""{DynamicResource BtnDisabledBg}""/></Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>");
        }

        // ==================== 清除业务数据 ====================

        private void BtnClearBusiness_Click(object sender, RoutedEventArgs e)
        {
            // The password is checked before the yes/no confirmation, and either refusal ends the
            // handler before any request is sent.
            if (!ShowPasswordDialog("请输入密码以确认清除业务数据")) return;
            if (Views.ModernMessageBox.ShowYesNo(
                "确定要清除所有业务数据吗？\n将删除：订单、退货、交班、调价、会员流水等，库存归零，会员余额/积分/累计消费归零。\n商品和会员档案将保留。",
                "最终确认", Views.ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true)
                return;

            DoClearBusiness();
        }

        /// <summary>
        /// Exceptions from this async void method are all caught inside it, and execution after the
        /// await resumes on the UI thread, which the message boxes and the TxtLog update need.
        /// </summary>
        private async void DoClearBusiness()
        {
            try
            {
                string responseText = await ApiHelper.PostAsync("/api/data-maintenance/clear-business", "{}");
                // A reply that is not valid JSON throws here and is reported through the catch
                // block below.
                var json = JObject.Parse(responseText);
                if (json.Value<bool>("success"))
                {
                    // The server's summary text is preferred for the message and the log, with a
                    // local fallback when the reply has none.
                    string summary = json.Value<string>("summary") ?? "业务数据已清除";
                    Views.ModernMessageBox.Show(summary, "成功", Views.ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
                    AppendLog($"[清除业务数据] {DateTime.Now:HH:mm:ss} - {summary}");
                    // The null-conditional invoke does nothing if no handler is registered;
                    // otherwise it tells subscribers that data has changed so they can reload.
                    ProductListControl.DataReloaded?.Invoke();
                }
                else
                {
                    Views.ModernMessageBox.Show("清除失败：" + (json.Value<string>("error") ?? "未知错误"), "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                Views.ModernMessageBox.Show("操作失败：" + ex.Message, "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        // ==================== 清除所有数据 ====================

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (!ShowPasswordDialog("⚠ 危险操作！请输入密码确认清除所有数据")) return;
            if (Views.ModernMessageBox.ShowYesNo(
                "⚠ 最终确认：确定要清除所有数据吗？\n仅保留账号和门店配置，其他所有数据将全部删除！\n此操作不可恢复！",
                "危险操作", Views.ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true)
                return;

            DoClearAll();
        }

        /// <summary>
        /// Mirrors DoClearBusiness apart from the endpoint and the texts, so a change to the reply
        /// handling in one usually belongs in both.
        /// </summary>
        private async void DoClearAll()
        {
            try
            {
                string responseText = await ApiHelper.PostAsync("/api/data-maintenance/clear-all", "{}");
                var json = JObject.Parse(responseText);
                if (json.Value<bool>("success"))
                {
                    string summary = json.Value<string>("summary") ?? "所有数据已清除";
                    Views.ModernMessageBox.Show(summary, "成功", Views.ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
                    AppendLog($"[清除所有数据] {DateTime.Now:HH:mm:ss} - {summary}");
                    ProductListControl.DataReloaded?.Invoke();
                }
                else
                {
                    Views.ModernMessageBox.Show("清除失败：" + (json.Value<string>("error") ?? "未知错误"), "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                Views.ModernMessageBox.Show("操作失败：" + ex.Message, "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        private void AppendLog(string message)
        {
            // The initial placeholder text is replaced by the first entry; after that, each new
            // entry is placed above the earlier ones, so the newest appears at the top.
            TxtLog.Text = TxtLog.Text == "暂无操作记录" ? message : message + "\n" + TxtLog.Text;
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
