using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// AI设置：显示 AI 引擎激活状态，输入激活码提交激活（AI 服务的 activate 命令）。
    /// </summary>
    public partial class AiSetupDialog : Window
    {
        private readonly SFAIService _sfAiService;
        private bool _busy;

        /// <summary>
        /// The status check runs on Loaded and the constructor does not wait for it.
        /// RefreshStatusAsync catches its own errors, so the async lambda never throws.
        /// </summary>
        public AiSetupDialog(SFAIService sfAiService)
        {
            InitializeComponent();
            _sfAiService = sfAiService;
            Loaded += async (s, e) => await RefreshStatusAsync();
        }

        private async Task RefreshStatusAsync()
        {
            try
            {
                ShowActiveState(await _sfAiService.CheckActiveAsync());
            }
            catch (Exception ex)
            {
                // A failed check shows a gray dot. This keeps it distinct from the amber dot,
                // which means the engine is confirmed inactive.
                txtStatus.Text = "激活状态未知：" + ex.Message;
                statusDot.Fill = new SolidColorBrush(Colors.Gray);
            }
        }

        private void ShowActiveState(bool active)
        {
            if (active)
            {
                txtStatus.Text = "已激活 ✓";
                statusDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }
            else
            {
                txtStatus.Text = "未激活";
                statusDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            }
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // _busy and the disabled button together block a second activation while one is still
            // awaiting.
            if (_busy) return;
            var code = txtCode.Text?.Trim() ?? "";
            if (code.Length == 0)
            {
                txtMessage.Text = "请输入激活码";
                return;
            }

            _busy = true;
            btnActivate.IsEnabled = false;
            btnActivate.Content = "激活中...";
            try
            {
                var result = await _sfAiService.ActivateAsync(code);
                // A non-empty server message wins. The fixed texts are used only when that message
                // is empty.
                txtMessage.Text = !string.IsNullOrEmpty(result.Message)
                    ? result.Message
                    : (result.Activated ? "激活成功" : "激活失败");
                // The status updates before InitAIAsync runs, so it shows the activation result
                // even if engine init throws.
                ShowActiveState(result.Activated);
                // 激活成功后重新初始化引擎
                if (result.Activated)
                    await _sfAiService.InitAIAsync();
            }
            catch (Exception ex)
            {
                txtMessage.Text = "激活失败：" + ex.Message;
            }
            finally
            {
                // This runs on success and on exception alike, so the button is always restored.
                _busy = false;
                btnActivate.IsEnabled = true;
                btnActivate.Content = "激活";
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
