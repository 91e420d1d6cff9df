/*
 * Displays the transfer log and reloads it whenever TransferLog raises Changed. It also offers to
 * download the offline data package, upload pending offline orders, copy or export the log text,
 * or submit it as a feedback ticket. The long-running actions share the _busy flag and SetButtons,
 * so only one runs at a time. Reload recomputes the status line, the counts and the upload button
 * from a log snapshot and the offline store's pending count.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>数据传输运行记录（只读）：随时清楚上传/下载在做什么、进行到哪一步。</summary>
    public partial class TransferLogDialog : Window
    {
        /// <summary>
        /// True while a sync, upload or submit runs; those handlers return early while it is set,
        /// and Reload keeps upload disabled.
        /// </summary>
        private bool _busy;

        public TransferLogDialog()
        {
            InitializeComponent();
            try { TxtPath.Text = "本机日志：" + TransferLog.LogPath; } catch { }
            Reload();
            // The handler is removed on close so the log's event stops calling into a closed
            // window.
            TransferLog.Changed += OnTransferChanged;
            Closed += (s, e) => TransferLog.Changed -= OnTransferChanged;
        }

        // 后台线程推送记录 → 回到界面线程刷新。
        private void OnTransferChanged()
        {
            // Queued at Background priority so bursts of log changes do not outrank input and
            // rendering.
            try { Dispatcher.BeginInvoke(new Action(Reload), System.Windows.Threading.DispatcherPriority.Background); }
            catch { }
        }

        private void Reload()
        {
            try
            {
                var all = TransferLog.Snapshot();
                LvLog.ItemsSource = all;
                if (all.Count > 0) LvLog.ScrollIntoView(all[all.Count - 1]);
                int fail = 0;
                foreach (var e in all) if (!e.Ok) fail++;
                var act = TransferLog.CurrentActivity;
                TxtStatus.Text = string.IsNullOrEmpty(act) ? "当前：空闲" : ("当前：" + act);
                // For example, 12 entries with 2 not Ok show as "共 12 条，失败 2 条"; with none failed,
                // the text ends in "全部成功".
                TxtCount.Text = "共 " + all.Count + " 条" + (fail > 0 ? ("，失败 " + fail + " 条") : "，全部成功");
                int pending = 0;
                // A failure reading the pending count counts as zero, which disables upload.
                try { pending = OfflineStore.GetPendingCount(); } catch { }
                BtnUpload.Content = pending > 0 ? ("立即上传（" + pending + " 单）") : "无待上传单";
                // 上传按钮的可用性由「有没有待上传单」决定，而不是跟着操作按钮一起启停。
                BtnUpload.IsEnabled = !_busy && pending > 0;
            }
            catch { }
        }

        /// <summary>
        /// Called with false before each long action and with true after it.
        /// </summary>
        private void SetButtons(bool enabled)
        {
            BtnSync.IsEnabled = enabled;
            BtnCopy.IsEnabled = enabled;
            BtnExport.IsEnabled = enabled;
            BtnSubmit.IsEnabled = enabled;
            // 回落时顺带把上传按钮的可用性重新评估一遍，而不是无条件设成可用。
            if (enabled) Reload();
            else BtnUpload.IsEnabled = false;
        }

        private async void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Only a cashier-only install downloads the package; other installs get a hint, and
            // the busy state is never set.
            if (!ClientInstallMode.IsCashierOnly)
            {
                TxtHint.Text = "本机安装方式不是纯收银，不需要下载离线数据包（离线收银仅纯收银可用）。";
                return;
            }
            _busy = true; SetButtons(false);
            try
            {
                TxtHint.Text = "正在下载离线数据包，逐步结果会实时出现在下面的列表里…";
                var result = await OfflineSyncService.SyncAsync(CurrentSession.StoreId);
                TxtHint.Text = "同步完成：" + result;
            }
            catch (Exception ex)
            {
                TxtHint.Text = "同步失败：" + ex.Message;
            }
            // Runs after success or a caught failure and re-enables the buttons.
            _busy = false; SetButtons(true);
        }

        private async void BtnUpload_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true; SetButtons(false);
            try
            {
                TxtHint.Text = "正在上传待上传的离线单，逐单结果会实时出现在下面的列表里…";
                var r = await OfflineSyncService.UploadPendingAsync();
                // Item1 is the success count, Item2 the failure count, and Item3 the first failure
                // reason, which is appended only when non-empty.
                TxtHint.Text = "上传结束：成功 " + r.Item1 + " 单，失败 " + r.Item2 + " 单" + (string.IsNullOrEmpty(r.Item3) ? "" : ("，首个原因：" + r.Item3));
            }
            catch (Exception ex)
            {
                TxtHint.Text = "上传失败：" + ex.Message;
            }
            _busy = false; SetButtons(true);
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copy and export both pass 200 to SnapshotText; a clipboard error suggests
                // exporting instead.
                System.Windows.Clipboard.SetText(TransferLog.SnapshotText(200));
                TxtHint.Text = "已复制全部记录，可以直接粘贴发给开发人员。";
            }
            catch (Exception ex) { TxtHint.Text = "复制失败：" + ex.Message + "（可改用「导出文件」）"; }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The default file name carries the local time in yyyyMMdd_HHmmss form.
                var dlg = new SaveFileDialog { Title = "导出数据传输记录", Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*", FileName = "传输记录_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt" };
                if (dlg.ShowDialog(this) == true)
                {
                    // Written as UTF-8 without a byte order mark.
                    File.WriteAllText(dlg.FileName, TransferLog.SnapshotText(200), new UTF8Encoding(false));
                    TxtHint.Text = "已导出：" + dlg.FileName;
                }
            }
            catch (Exception ex) { TxtHint.Text = "导出失败：" + ex.Message; }
        }

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true; SetButtons(false);
            try
            {
                TxtHint.Text = "正在提交...";
                // With no username, the account falls back to "admin".
                var account = CurrentSession.Username ?? "admin";
                // A display name wins; otherwise "admin" shows as "管理员" and any other account
                // shows as itself.
                var name = string.IsNullOrEmpty(CurrentSession.DisplayName) ? (account == "admin" ? "管理员" : account) : CurrentSession.DisplayName;
                // The ticket passes 300 to SnapshotText instead of the 200 used by copy and
                // export, and adds the store's name and phone.
                var body = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "content", TransferLog.SnapshotText(300) },
                    { "user_id", account },
                    { "user_name", name },
                    { "store_name", CurrentSession.StoreName ?? "" },
                    { "contact_info", CurrentSession.StorePhone ?? "" },
                    { "page_url", "client_sync_log" },
                    { "page_title", "数据传输记录（客户端）" },
                    { "screenshot", "" }
                };
                var resp = await ApiHelper.PostAsync("/api/cloud/feedback/ticket", body, 60000);
                // A null reply is reported as no response instead of being parsed.
                var obj = resp != null ? JObject.Parse(resp) : null;
                if (obj != null && obj.Value<bool>("success"))
                    TxtHint.Text = "已提交给开发人员，我们会按记录里的时间点核对。";
                else
                    TxtHint.Text = "提交失败：" + (obj == null ? "无响应" : (obj.Value<string>("error") ?? "未知错误")) + "（可改用「复制全部」发给我们）";
            }
            catch (Exception ex)
            {
                TxtHint.Text = "提交失败：" + ex.Message + "（可改用「复制全部」发给我们）";
            }
            _busy = false; SetButtons(true);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
