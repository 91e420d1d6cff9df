/*
 * Runs one offline data exchange for the current store in a modal window and turns its progress
 * reports into a percent bar, a phase line and a scrolling log. The `Loaded` handler fills the
 * header and, by default, calls `RunAsync`. `RunAsync` awaits `OfflineSyncService.ExchangeAsync`
 * and passes in `OnProgress`. `OnProgress` throttles reports and queues each accepted one to
 * `Apply` on the UI thread. `_running` keeps the exchange and closing the window from overlapping.
 * `Result` holds the last outcome, and the Close button turns it into the dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 启动数据交换进度窗口。
    /// 设计：弹窗 + 进度条，分阶段滚动显示日志。
    /// </summary>
    public partial class ExchangeDialog : Window
    {
        /// <summary>自动随窗口启动交换（默认）</summary>
        private readonly bool _autoStart;
        /// <summary>是否正在跑（防重复点）</summary>
        private bool _running = false;

        /// <summary>门店启动结果（调用方可读 Ok / Message）</summary>
        public OfflineSyncService.ExchangeResult Result { get; private set; }

        /// <summary>UI 节流：最少隔一会儿刷一次</summary>
        private DateTime _lastUi = DateTime.MinValue;

        /// <summary>
        /// `autoStart` false leaves the window idle after loading, so no exchange runs until
        /// `RunAsync` is called.
        /// </summary>
        public ExchangeDialog(bool autoStart = true)
        {
            InitializeComponent();
            _autoStart = autoStart;
            // The header is filled inside its own try, so a failure reading session or sync data
            // is swallowed and the auto-start below still runs.
            Loaded += (s, e) =>
            {
                // 头部：门店名 + 上次交换
                try
                {
                    // With no store name, the store id is shown after the word for store instead.
                    string store = string.IsNullOrEmpty(CurrentSession.StoreName) ? "门店 " + CurrentSession.StoreId : CurrentSession.StoreName;
                    TxtHead.Text = "本机门店：" + store + "　安装方式：纯收银";
                    string last = OfflineSyncService.LastSyncAt;
                    TxtSub.Text = string.IsNullOrEmpty(last) ? "上次交换：从未（这是第一次）" : "上次交换：" + last;
                }
                catch { }

                if (_autoStart) RunAsync();
            };
        }

        /// <summary>
        /// A report with an empty `Line` is dropped if the last accepted report was under 80 ms
        /// ago; a report with a log line is never dropped. For example, reports at 0, 50 and 90 ms
        /// with no lines: 0 and 90 are shown, and 50 is dropped.
        /// </summary>
        private void OnProgress(OfflineSyncService.ExchangeProgress p)
        {
            if (p == null) return;
            DateTime now = DateTime.Now;
            // 小日志节流（Line 非空的行放行）
            if (string.IsNullOrEmpty(p.Line) && (now - _lastUi).TotalMilliseconds < 80) return;
            // The timestamp moves on every accepted report, so a log line also restarts the 80 ms
            // window for the reports after it.
            _lastUi = now;
            try
            {
                // `BeginInvoke` queues `Apply` on the window's dispatcher without waiting, so the
                // caller is never blocked.
                Dispatcher.BeginInvoke(new Action(() => Apply(p)),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        private void Apply(OfflineSyncService.ExchangeProgress p)
        {
            if (p == null) return;
            TxtPhase.Text = p.Phase + (string.IsNullOrEmpty(p.Detail) ? "" : " · " + p.Detail);
            // `Percent` is clamped to 0–100 before it reaches the bar and label, so 130 shows as
            // 100% and -5 shows as 0%.
            int pct = Math.Max(0, Math.Min(100, p.Percent));
            TxtPercent.Text = pct + "%";
            Bar.Value = pct;
            // The "this run Done / Total" counter appears only when the report carries a positive
            // `Total`; otherwise the sub-header keeps its last text.
            if (p.Total > 0)
            {
                TxtSub.Text = "上次交换：" + (OfflineSyncService.LastSyncAt == "" ? "从未" : OfflineSyncService.LastSyncAt)
                              + "　本次 " + p.Done + " / " + p.Total;
            }
            if (!string.IsNullOrEmpty(p.Line))
            {
                LstLines.Items.Add(p.Line);
                try { LstLines.ScrollIntoView(p.Line); } catch { }
            }
        }

        private async void RunAsync()
        {
            // A second call while an exchange is still running, such as a retry click, returns at
            // once.
            if (_running) return;
            _running = true;
            BtnRetry.Visibility = Visibility.Collapsed;
            // Close stays disabled until the `finally` block, so the window can't be dismissed
            // mid-exchange through that button.
            BtnClose.IsEnabled = false;
            Bar.Value = 0;
            TxtPercent.Text = "0%";
            LstLines.Items.Clear();
            TxtHint.Text = "交换过程中请不要关闭程序";
            try
            {
                Result = await OfflineSyncService.ExchangeAsync(CurrentSession.StoreId, OnProgress);
                await System.Threading.Tasks.Task.Delay(150);
                // The final status is written directly here. It overrides whatever percent and
                // phase the last progress report left on screen.
                TxtPhase.Text = Result.Ok ? (Result.Skipped ? "已是最新" : "交换完成") : "交换失败";
                TxtPercent.Text = "100%";
                Bar.Value = 100;
                if (!string.IsNullOrEmpty(Result.Message)) LstLines.Items.Add(Result.Message);
                // 已是最新 → 小显示后自动关窗（不打扰收银）
                if (Result.Ok && Result.Skipped)
                {
                    // An exchange that succeeded but was skipped closes itself after half a second
                    // with `DialogResult` true. The `return` still runs the `finally` block.
                    await System.Threading.Tasks.Task.Delay(500);
                    DialogResult = true;
                    Close();
                    return;
                }
                if (Result.Ok)
                {
                    TxtHead.Text = "交换完成";
                    TxtHint.Text = "可以关闭窗口开始收银";
                }
                else
                {
                    TxtHead.Text = "交换失败：" + Result.Message;
                    TxtHint.Text = "联网后可点「重新交换」";
                    // Retry is offered only on failure, whether the failure was reported in
                    // `Result` or came from an exception.
                    BtnRetry.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // On an exception, `Result` keeps its value from before this run, which is null on
                // the first run.
                TxtHead.Text = "交换失败：" + ex.Message;
                BtnRetry.Visibility = Visibility.Visible;
            }
            finally
            {
                _running = false;
                BtnClose.IsEnabled = true;
            }
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            RunAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            // The dialog reports true only when an exchange has finished with `Ok`. It reports
            // false if none finished or the last one failed.
            DialogResult = Result != null && Result.Ok;
            Close();
        }
    }
}
