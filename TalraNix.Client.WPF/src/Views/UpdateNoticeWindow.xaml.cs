/*
 * Code-behind for the upgrade prompt. The constructor fills named XAML elements from the update
 * check result and an optional extra message, and shows the size, notes and detail blocks only
 * when they have content. The two buttons set DialogResult, which ends a ShowDialog call with true
 * or false.
 */
using System.Windows;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Views
{
    /// <summary>
    /// 升级提示：显示新旧版本、升级包大小与更新说明，用户确认（DialogResult=true）后再打开 UpdateProgressWindow。
    /// </summary>
    public partial class UpdateNoticeWindow : Window
    {
        public UpdateNoticeWindow(UpdateCheckResult result, string detail)
        {
            InitializeComponent();
            BrandResourceLoader.ApplyToWindow(this);
            // A missing version on either side is shown as "-".
            VersionText.Text = $"当前版本 v{result.CurrentVersion ?? "-"}  →  新版本 v{result.RemoteVersion ?? "-"}";
            if (result.FileSize > 0)
            {
                // Converts bytes to megabytes with one decimal, e.g. 1,572,864 bytes → 1.5 → "1.5
                // MB". A size of zero or less keeps this line hidden.
                SizeText.Text = "升级包大小：" + (result.FileSize / 1024.0 / 1024.0).ToString("0.0") + " MB";
                SizeText.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrWhiteSpace(result.UpdateDescription))
            {
                NotesText.Text = result.UpdateDescription;
                NotesBox.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrWhiteSpace(detail))
            {
                DetailText.Text = detail;
                DetailText.Visibility = Visibility.Visible;
            }
        }

        private void BtnUpgrade_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void BtnLater_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
