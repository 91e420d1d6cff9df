/*
 * Updater entry point. It turns the command line into an UpdateJob, shows a warning and exits when
 * the arguments cannot be used, and otherwise runs UpdateForm for that job on an STA thread.
 */
using System;
using System.Windows.Forms;
using TalraNix.Shared.UI;

namespace TalraNix.Updater
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var job = UpdateJob.FromArgs(args);
            if (job == null)
            {
                MessageBox.Show("缺少升级参数，请从程序内的「检查更新」启动升级。", "升级程序", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // 主题须在创建任何控件之前设置：StageListControl 在构造时取背景色
            ModernStyle.IsDarkMode = job.Dark;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdateForm(job));
        }
    }
}
