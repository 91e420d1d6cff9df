/*
 * Shows the update window: old and new version, a card with the stage list, a message line and a
 * close button. The job starts on a thread-pool task only after the form is shown, and its Changed
 * event triggers a repaint of the stage list. On success the form reports completion and closes
 * itself after two seconds; on failure it shows the error and, when the job reports Smart App
 * Control, the guide for turning it off. The user cannot close the window while the job runs.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalraNix.Shared.Security;
using TalraNix.Shared.UI;

namespace TalraNix.Updater
{
    /// <summary>
    /// 升级窗口：显示版本变化与各阶段进度，后台执行 UpdateJob。
    /// 创建前须先按主题参数设置 ModernStyle.IsDarkMode。
    /// </summary>
    public class UpdateForm : Form
    {
        private readonly UpdateJob _job;
        private readonly Label _title;
        private readonly StageListControl _stageList;
        private readonly Label _message;
        private readonly Button _closeBtn;
        private bool _running;

        public UpdateForm(UpdateJob job)
        {
            _job = job;
            ModernStyle.StyleForm(this, "升级程序");
            ClientSize = new Size(460, 300);

            _title = ModernStyle.CreateLabel("正在升级", ModernStyle.FontTitle, ModernStyle.TextPrimary);
            _title.Location = new Point(24, 20);
            var version = ModernStyle.CreateLabel("v" + job.OldVersion + "  →  v" + (job.RemoteVersion ?? "-"),
                ModernStyle.FontSubtitle, ModernStyle.TextSecondary);
            version.Location = new Point(26, 58);

            // The list sits 16 pixels inside the card, and the card is the list height plus 32:
            // with 5 stages it is 182 high and ends at y 274.
            _stageList = new StageListControl(job.Stages) { Location = new Point(20, 16), Width = 372 };
            var card = ModernStyle.CreateCard(24, 92, 412, _stageList.Height + 32);
            card.Tag = "Card";
            card.Controls.Add(_stageList);

            _message = ModernStyle.CreateLabel("正在升级，请勿关闭本窗口…", ModernStyle.FontBody, ModernStyle.TextSecondary);
            _message.AutoSize = false;
            _message.Location = new Point(24, card.Bottom + 14);

            _closeBtn = ModernStyle.CreateButton("关闭", ModernStyle.Primary, 100, 34);
            _closeBtn.Tag = "Primary";
            // Enabled only once the job has finished.
            _closeBtn.Enabled = false;
            _closeBtn.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { _title, version, card, _message, _closeBtn });
            LayoutBottom();

            // Changed may fire on the worker thread running the job, and RefreshSafe queues the
            // repaint onto the UI thread.
            _job.Changed += _stageList.RefreshSafe;
            Shown += async (s, e) => await RunAsync();
        }

        private async Task RunAsync()
        {
            _running = true;
            // Run executes off the UI thread; the code after the await resumes on the UI thread,
            // so the labels can be updated directly.
            bool ok = await Task.Run(() => _job.Run());
            // Cleared before the result is shown, so the user can close the window from here on.
            _running = false;
            _stageList.RefreshSafe();

            if (ok)
            {
                _title.Text = "升级完成";
                _message.Text = "已升级到 v" + (_job.RemoteVersion ?? "-") + "，程序已重新启动。";
                _closeBtn.Enabled = true;
                // The button is live during the two-second wait, so the user may close earlier.
                await Task.Delay(2000);
                Close();
                return;
            }

            _title.Text = "升级失败";
            _title.ForeColor = ModernStyle.Danger;
            string text = "错误：" + _job.Error;
            // 智能应用控制开启时，给出关闭指引
            if (_job.Sac)
                text += "\r\n\r\n本机已开启 Windows「智能应用控制」，请按以下步骤关闭后重试：\r\n" + SmartAppControl.DisableGuide;
            _message.Text = text;
            _message.ForeColor = ModernStyle.Danger;
            _closeBtn.Enabled = true;
            // The failure text may span several lines, so the button and window height are
            // recomputed.
            LayoutBottom();
        }

        // 按提示文字的高度摆放关闭按钮并调整窗口高度
        private void LayoutBottom()
        {
            // Measures the text wrapped at 412 pixels and adds 4, so the label grows with the
            // number of lines.
            _message.Size = new Size(412, TextRenderer.MeasureText(_message.Text, _message.Font, new Size(412, 0), TextFormatFlags.WordBreak).Height + 4);
            // Right-aligns the button: 460 − 24 − 100 = 336.
            _closeBtn.Location = new Point(ClientSize.Width - 24 - _closeBtn.Width, _message.Bottom + 16);
            ClientSize = new Size(ClientSize.Width, _closeBtn.Bottom + 20);
        }

        /// <summary>
        /// Only closing by the user is blocked while running; other close reasons such as system
        /// shutdown still go through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 替换文件途中关闭会留下不完整的安装
            if (_running && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
