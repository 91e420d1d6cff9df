/*
 * Builds the express settings tab in code, with no XAML: a title, a hint and one button that opens
 * ExpressConfigDialog as a modal dialog.
 */
using System.Windows.Controls;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 设置中心「快递设置」Tab：本身只是个入口，打开快递配置窗口 ExpressConfigDialog。
    /// </summary>
    public class ExpressSettingsControl : UserControl
    {
        public ExpressSettingsControl()
        {
            SetResourceReference(BackgroundProperty, "AppBg");

            var body = new StackPanel { Margin = new System.Windows.Thickness(24) };

            body.Children.Add(SettingsUi.Title("快递设置"));
            body.Children.Add(SettingsUi.Hint("批发出库单「寄快递」使用这里的配置：接口通道、快递100 客户号与密钥、电子面单模板 ID、面单纸张尺寸。密钥只保存在服务端，读取时只回显是否已配置与后 4 位，留空保存表示不改动原密钥。门店寄件人默认按发货门店维护，在设置窗口下方「门店寄件人默认」里设置。"));

            var btn = SettingsUi.PrimaryButton("打开快递设置");
            btn.Click += (s, e) =>
            {
                // GetWindow returns null while the control is not inside a window; the dialog is
                // then shown without an owner.
                var win = System.Windows.Window.GetWindow(this);
                var dlg = new ExpressConfigDialog();
                if (win != null) dlg.Owner = win;
                dlg.ShowDialog();
            };
            body.Children.Add(btn);

            Content = body;
        }
    }
}
