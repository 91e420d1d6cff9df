/*
 * Drives an in-app upgrade as four visible stages: download the package zip to the temp folder,
 * check that it opens as a zip holding at least one file, pick an updater executable (bundled or
 * extracted from the zip), and start that updater with the install directory and zip path as
 * arguments. RunFlowAsync runs the stages in order on the UI thread and awaits the background
 * work, while SetStage, SetProgress and SetPill push the visual changes through the Dispatcher.
 * _zipPath, _updaterExe and _updaterWorkDir are written by earlier stages and read by later ones,
 * so the stages must keep this order. Closing the window, or a confirmed cancel, sets _cancelled;
 * each stage checks it after its await, and the error path then stays silent. On failure the stage
 * that was active is marked failed, and a retry button reruns the whole flow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TalraNix.Client.WPF.Themes;
using TalraNix.Shared.Config;
using TalraNix.Shared.Security;

namespace TalraNix.Client.WPF.Views
{
    public partial class UpdateProgressWindow : Window
    {

        /// <summary>
        /// Set when the user declines at the Smart App Control prompt, just before the window
        /// closes on load, so a closed window can be told apart from a failed or finished upgrade.
        /// </summary>
        public bool CancelledBySac { get; private set; }
        /// <summary>
        /// Visual state of one stage row; setting a row Active also records it as the current stage
        /// for failure reporting.
        /// </summary>
        private enum StageState { Pending, Active, Done, Failed }

        //已完成各阶段的累计进度锚点。阶段 2(校验) 开始时总进度必须已到 70%，
        // 下载百分比映射到 0~70，否则校验时进度会倒退。
        private const int WDownload = 70;
        /// <summary>
        /// Verification ends at 80; stage 3 starts at WVerify + 5 = 85 and ends at WPrepare = 95,
        /// and the launch shows WPrepare + 3 = 98 before 100.
        /// </summary>
        private const int WVerify = 80;
        private const int WPrepare = 95;
        /// <summary>
        /// Rows are numbered 1..4 and their controls are found by name suffix (Dot1, Mark1, Name1,
        /// State1 ...); missing controls are skipped.
        /// </summary>
        private const int _stageCount = 4;

        private readonly string _downloadUrl;
        private readonly string _remoteVersion;
        private readonly string _notes;
        /// <summary>
        /// Fallback total when the server reports no content length; 0 means unknown, and the
        /// download percentage then stays at 0.
        /// </summary>
        private readonly long _expectedBytes;
        /// <summary>
        /// Reassigned at the start of every run to the same temp path, so a retry overwrites the
        /// previous download.
        /// </summary>
        private string _zipPath;
        /// <summary>
        /// _updaterExe and _updaterWorkDir are set by PrepareUpdater and read only by
        /// LaunchUpdater.
        /// </summary>
        private string _updaterExe;
        private string _updaterWorkDir;
        /// <summary>
        /// Set for the duration of DownloadAsync; OnClosing and the cancel button call CancelAsync
        /// on it, and the cancel button uses it to decide whether to ask for confirmation.
        /// </summary>
        private WebClient _client;
        /// <summary>
        /// Set by OnClosing or a confirmed cancel and reset at the start of each run.
        /// </summary>
        private bool _cancelled;
        private bool _finished;
        /// <summary>
        /// Last stage set Active; GetFailedStage reads it to choose which row to mark failed.
        /// </summary>
        private int _currentStage = 1;

        // 速度采样，避免每个进度回调都重算
        private long _lastSampleBytes;
        /// <summary>
        /// MinValue means no sample yet, so the first qualifying progress callback only records a
        /// baseline instead of computing a speed.
        /// </summary>
        private DateTime _lastSampleTime = DateTime.MinValue;
        private DateTime _startTime;

        /// <summary>
        /// Stores the arguments and hooks Loaded; the flow starts from the Loaded handler, once the
        /// window exists and can own the prompt.
        /// </summary>
        public UpdateProgressWindow(string downloadUrl, string remoteVersion,
            string notes = null, long expectedBytes = 0)
        {
            InitializeComponent();
            BrandResourceLoader.ApplyToWindow(this);
            _downloadUrl = downloadUrl;
            _remoteVersion = remoteVersion;
            // Null notes become empty so the whitespace check in the Loaded handler keeps the
            // notes box hidden.
            _notes = notes ?? "";
            _expectedBytes = expectedBytes;
            Loaded += UpdateProgressWindow_Loaded;
        }

        /// <summary>
        /// Fills the version header, runs the Smart App Control check, then starts RunFlowAsync
        /// without awaiting it, so the handler returns while the download runs.
        /// </summary>
        private void UpdateProgressWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var oem = OemConfig.Instance;
            // A generic title is used when no product name is configured.
            TitleText.Text = string.IsNullOrEmpty(oem.ProductName) ? "正在升级" : oem.ProductName + " 正在升级";
            CurVerText.Text = "v" + CurrentVersionText();
            NewVerText.Text = "v" + (_remoteVersion ?? "-");

            if (!string.IsNullOrWhiteSpace(_notes))
            {
                NotesText.Text = _notes.Trim();
                NotesBox.Visibility = Visibility.Visible;
            }

            // Declining closes the window before any download starts; Close runs OnClosing, which
            // also sets _cancelled.
            if (!ConfirmSmartAppControl()) { CancelledBySac = true; Close(); return; }
            RunFlowAsync();
        }

        // 智能应用控制会拦截升级后的新程序，升级会在启动升级程序时被拦
        // 截、升级失败。这里升级前主动检测并告知，让用户先关闭。
        private bool ConfirmSmartAppControl()
        {
            // Without enforcement no prompt is shown. Otherwise only the first button ("仍然升级")
            // returns true; any other result, including a dismissed dialog, counts as declining.
            if (!SmartAppControl.IsEnforced) return true;
            var go = ModernMessageBox.ShowYesNo(
                "检测到本机 Windows「智能应用控制」已开启。\n\n" +
                "该功能会把升级后的新程序判定为“无法验证发布者”并阻止运行，" +
                "导致收银机升级完成后打不开。\n\n" +
                "建议先关闭再升级：\n" +
                "1. 打开「Windows 安全中心」\r\n" +
                "2. 点「应用和浏览器控制」\r\n" +
                "3. 点「智能应用控制」\r\n" +
                "4. 选择「关闭」，按提示重启电脑\r\n" +
                "5. 重启后再打开本程序升级\n\n" +
                "注意：智能应用控制关闭后，除重装系统外无法重新开启。",
                "升级前检查",
                ModernMessageBox.MsgBoxType.Warning,
                this,
                "仍然升级",
                "先关闭再升级");
            return go == true;
        }

        private static string CurrentVersionText()
        {
            try
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return new Version(v.Major, v.Minor, v.Build, v.Revision).ToString();
            }
            catch { return "-"; }
        }

        // ---------------------------------------------------------
        // 分阶段升级主流程
        // ---------------------------------------------------------
        private async Task RunFlowAsync()
        {
            // Rows, progress and buttons are reset first so a retry starts from a clean display;
            // this runs outside the try, so its errors are not reported through Fail.
            ResetStages();
            _cancelled = false;
            _finished = false;
            // Same name every run: each run overwrites the previous package, and this path is
            // later passed to the updater.
            _zipPath = Path.Combine(Path.GetTempPath(), "TalraNix.Client.Update.zip");

            try
            {
                // ---------------- 阶段 1：下载更新包 ----------------
                SetStage(1, StageState.Active, "0%");
                SetPill("下载中", true);
                await DownloadAsync();
                // A cancel during the download can appear as this flag after a normal return or as
                // an exception; both ways leave without marking a failure.
                if (_cancelled) return;
                // Shows the size of the file actually on disk, not the server-reported total.
                SetStage(1, StageState.Done, FormatSize(new FileInfo(_zipPath).Length));

                // ---------------- 阶段 2：校验更新包 ----------------
                SetStage(2, StageState.Active, "校验中");
                SetPill("校验中", true);
                // Starts at 72, just above the download range, so the bar moves forward when
                // verification begins.
                SetProgress(WDownload + 2, "正在校验升级包完整性...");
                //下载已占 0~70，这里在后台线程做完整性校验，避免卡 UI
                int entryCount = await Task.Run(() => VerifyZip(_zipPath));
                if (_cancelled) return;
                SetProgress(WVerify, $"升级包校验通过（{entryCount} 个文件）");
                SetStage(2, StageState.Done, entryCount + " 个文件");

                // ---------------- 阶段 3：准备升级 ----------------
                SetStage(3, StageState.Active, "解压中");
                SetPill("准备中", true);
                SetProgress(WVerify + 5, "正在准备升级程序...");
                // PrepareUpdater may extract files, so it also runs off the UI thread; it writes
                // the two fields LaunchUpdater reads.
                await Task.Run(() => PrepareUpdater());
                if (_cancelled) return;
                SetProgress(WPrepare, "升级程序已就绪");
                SetStage(3, StageState.Done, "已就绪");

                // ---------------- 阶段 4：启动升级程序 ----------------
                SetStage(4, StageState.Active, "启动中");
                SetPill("即将重启", true);
                SetProgress(WPrepare + 3, "正在启动升级程序...");
                // Runs on the UI thread and blocks it for up to three seconds while checking that
                // the updater stays alive.
                LaunchUpdater();
                SetProgress(100, "升级程序已启动");
                SetStage(4, StageState.Done, "已启动");

                _finished = true;
                SetPill("完成", false);
                // The updater process keeps running after this close; OnClosing still sets
                // _cancelled but no download client is left to cancel.
                Close();
            }
            catch (Exception ex)
            {
                // Errors caused by closing or cancelling are dropped, so no failure message is
                // written after the user stopped the flow.
                if (_cancelled) return;
                var msg = ex.Message;
                // Uses the stage last set Active, e.g. an exception in VerifyZip marks stage 2.
                int failed = GetFailedStage();
                Fail(failed, msg);
            }
        }

        // 当前正在跑的阶段（用于失败时定位）
        private int GetFailedStage()
        {
            // Values in 1..4 are returned as is; values above 4 clamp to 4 and anything below 1
            // maps to 1.
            if (_currentStage >= 1 && _currentStage <= _stageCount) return _currentStage;
            return _currentStage > _stageCount ? _stageCount : 1;
        }

        /// <summary>
        /// Any close, the title bar included, marks the flow cancelled and asks a running download
        /// to abort; exceptions from CancelAsync are ignored so closing proceeds.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            _cancelled = true;
            try { _client?.CancelAsync(); } catch { }
            base.OnClosing(e);
        }

        // ---------------------------------------------------------
        // 阶段 1：下载
        // ---------------------------------------------------------
        private async Task DownloadAsync()
        {
            // Sampling state is reset per download so a speed from an earlier attempt does not
            // carry into a retry.
            _startTime = DateTime.Now;
            _lastSampleTime = DateTime.MinValue;
            _lastSampleBytes = 0;

            // Proxy = null makes WebClient connect directly, ignoring proxy settings; the using
            // block disposes the client when the download ends, throws or is cancelled.
            using (_client = new WebClient { Proxy = null })
            {
                // 记录最近一次收到新字节的时间，供看门狗区分“完全无响应(0B)”
                // 和“收了一部分后停滞”。
                long lastSeen = 0; DateTime lastMove = DateTime.Now;
                // lastSeen and lastMove are shared with the watchdog tick below; each event
                // advances them only when more bytes have arrived than before.
                _client.DownloadProgressChanged += (s, e) =>
                {
                    if (_cancelled) return;
                    if (e.BytesReceived > lastSeen) { lastSeen = e.BytesReceived; lastMove = DateTime.Now; }
                    Dispatcher.Invoke(() =>
                    {
                        // Server total first, _expectedBytes as fallback. Example: 3,500,000 of
                        // 10,000,000 bytes gives rel 35 and overall 35 * 70 / 100 = 24%.
                        long total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : _expectedBytes;
                        // Min caps rel at 100 when more bytes arrive than the total in use.
                        int rel = total > 0 ? (int)Math.Min(100, e.BytesReceived * 100L / total) : 0;
                        // 下载已占总进度的 0~70：进条与百分比都按这个区间映射，
                        // 让总占比平滑走到 70% 后再进入校验阶段（避免校验时倒退）
                        SetProgress(rel * WDownload / 100, BuildDownloadDetail(e, total));
                        // The row shows the download's own 0..100 percent while the main bar shows
                        // the mapped 0..70.
                        SetStageStateText(1, rel + "%");
                    });
                };

                // 看门狗：每 5 秒检查一次，若长时间没收到新字节则提示用户"停滞可取消"。
                // 经中继的通道首包可能较慢，所以 0B 阈值为 10 秒且文案注明“约需 1~3 分钟”，
                // 避免中继正常工作时被误报为“无响应”引发用户中断。
                var watchdog = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                // A DispatcherTimer ticks on the UI thread; the tick only rewrites the progress
                // text and never fails the download, and the next progress event overwrites that
                // text again.
                watchdog.Tick += (s, e) =>
                {
                    if (_cancelled) { watchdog.Stop(); return; }
                    // Seconds since the last new byte, or since the download started if none has
                    // arrived.
                    int idle = (int)(DateTime.Now - lastMove).TotalSeconds;
                    if (lastSeen == 0)
                    {
                        // 完全没有响应字节：主动提示而不是沉默
                        if (idle >= 10)
                            SetProgress(0, "正在等待服务器响应（经中继的通道首包较慢，约需 1~3 分钟，请勿关闭）…已等 " + idle + " 秒");
                    }
                    else if (idle >= 30)
                    {
                        // Without an expected size the total becomes lastSeen, so the bar shows
                        // the full 70 while stalled; Max(1, ...) avoids division by zero. Example:
                        // 2,000,000 of 8,000,000 expected gives 2,000,000 * 70 / 8,000,000 = 17.
                        long total = _expectedBytes > 0 ? _expectedBytes : lastSeen;
                        int rel = (int)Math.Min(WDownload, lastSeen * WDownload / Math.Max(1, total));
                        SetProgress(rel, "下载停滞 " + idle + " 秒（已收 " + FormatSize(lastSeen) + "），请检查网络；长时间无响应可取消后重试");
                    }
                };
                watchdog.Start();

                SetProgress(0, "正在连接服务器...");
                try
                {
                    // Writes straight to _zipPath; a cancel or network error throws here, and
                    // finally stops the watchdog in either case.
                    await _client.DownloadFileTaskAsync(_downloadUrl, _zipPath);
                }
                finally
                {
                    watchdog.Stop();
                }
            }
            // Reached only after a completed download; the reference is cleared, so the cancel
            // button then closes without the confirmation prompt.
            _client = null;
        }

        /// <summary>
        /// Builds "received / total" and, once a previous sample exists, appends speed and
        /// remaining time; samples are taken only while 0 &lt; received &lt; total.
        /// </summary>
        private string BuildDownloadDetail(DownloadProgressChangedEventArgs e, long total)
        {
            var size = FormatSize(e.BytesReceived) + " / " + (total > 0 ? FormatSize(total) : "未知大小");
            // 速度：已收字节增量 / 时间增量
            if (e.BytesReceived > 0 && total > 0 && e.BytesReceived < total)
            {
                var now = DateTime.Now;
                if (_lastSampleTime != DateTime.MinValue)
                {
                    var dt = (now - _lastSampleTime).TotalSeconds;
                    // The baseline below is refreshed on every qualifying callback, so dt is the
                    // gap to the previous callback, and callbacks closer than 0.4 s show no speed.
                    if (dt > 0.4) // 采样过密则跳过一次，避免抖动
                    {
                        // Example: 512,000 new bytes over 0.5 s gives 1,024,000 B/s, shown as
                        // "1000.0 KB/s"; with 4,096,000 bytes left the estimate is 4 s.
                        double bytesPerSec = (e.BytesReceived - _lastSampleBytes) / dt;
                        if (bytesPerSec > 0)
                        {
                            size += "  ·  " + FormatSize((long)bytesPerSec) + "/s";
                            // 剩余时间
                            long remain = (long)((total - e.BytesReceived) / bytesPerSec);
                            size += "  ·  剩余 " + FormatEta(remain);
                        }
                    }
                }
                _lastSampleTime = now;
                _lastSampleBytes = e.BytesReceived;
            }
            return size;
        }

        // ---------------------------------------------------------
        // 阶段 2：校验（在后台线程里做，完成后更新进度）
        // ---------------------------------------------------------
        private static int VerifyZip(string zipPath)
        {
            // Opening the archive reads only its directory; entry data are not read or
            // checksummed. Entries with an empty Name are folders and are not counted, so a zip
            // holding only folders throws.
            using (var z = ZipFile.OpenRead(zipPath))
            {
                int n = 0;
                foreach (var entry in z.Entries)
                    if (!string.IsNullOrEmpty(entry.Name)) n++;
                if (n == 0) throw new Exception("升级包内容为空，请重新下载");
                return n;
            }
        }

        // ---------------------------------------------------------
        // 阶段 3：准备升级程序
        // ---------------------------------------------------------
        // SAC 开启时优先重用主程序目录下内置的 Updater\；否则从下载的 zip 里解压新的升级程序，
        // zip 里没有可用的升级程序时回退内置 Updater\。
        private void PrepareUpdater()
        {
            // Order of choice: with Smart App Control enforced, the bundled Updater folder first;
            // then an updater extracted from the zip; then the bundled folder again, where the
            // default file name must exist.
            if (SmartAppControl.IsEnforced)
            {
                // SAC 开启：优先用主程序同目录的 Updater\
                string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater");
                var old = Directory.Exists(bundled)
                    ? Directory.GetFiles(bundled, "*.Updater.exe")
                    : new string[0];
                if (old.Length > 0)
                {
                    // When several files match, the first one GetFiles returns is used; that call
                    // does not promise any order.
                    _updaterExe = old[0];
                    _updaterWorkDir = bundled;
                    return;
                }
                // 没有内置升级程序时往下走，从 zip 解压 Updater
            }

            // 从下载的 zip 里解压 Updater 文件夹
            string newUp = ExtractNewUpdaterFromZip(_zipPath);
            // The extracted folder becomes the working directory, so the updater runs beside its
            // own extracted files.
            if (newUp != null)
            {
                string[] exes = Directory.GetFiles(newUp, "*.Updater.exe");
                _updaterExe = exes.Length > 0 ? exes[0] : Path.Combine(newUp, "talranix.Updater.exe");
                _updaterWorkDir = newUp;
                return;
            }
            // zip 里没有可用的升级程序时回退内置 Updater\
            string bundled2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater");
            string[] exes2 = Directory.Exists(bundled2) ? Directory.GetFiles(bundled2, "*.Updater.exe") : new string[0];
            _updaterExe = exes2.Length > 0 ? exes2[0] : Path.Combine(bundled2, "talranix.Updater.exe");
            _updaterWorkDir = bundled2;
            // Only this fallback checks existence; the other two paths chose a file that GetFiles
            // had just listed.
            if (!File.Exists(_updaterExe)) throw new Exception("找不到升级程序: " + _updaterExe);
        }

        // 只解压 zip 里 Updater/ 下的条目；其中含升级程序则返回解压目录，否则返回 null
        private static string ExtractNewUpdaterFromZip(string zipPath)
        {
            // Each call makes a new folder named with the first 8 hex digits of a GUID, so retries
            // do not collide; earlier folders are left on disk.
            string dir = Path.Combine(Path.GetTempPath(), "talranix_Updater_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            bool any = false;
            using (var z = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in z.Entries)
                {
                    string name = entry.FullName;
                    // Accepts both separator styles in entry names, case-insensitively.
                    if (!name.StartsWith("Updater/", StringComparison.OrdinalIgnoreCase) &&
                        !name.StartsWith("Updater\\", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Both prefixes are 8 characters, so this strips either one. Example:
                    // "Updater/lib/a.dll" becomes "lib/a.dll".
                    string rel = name.Substring("Updater/".Length);
                    // The "Updater/" folder entry itself leaves an empty remainder and is skipped.
                    if (string.IsNullOrEmpty(rel)) continue;
                    string dst = Path.Combine(dir, rel);
                    string d = Path.GetDirectoryName(dst);
                    // Parent folders are created before the folder-entry check, so an entry such
                    // as "Updater/lib/" still creates lib.
                    if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) Directory.CreateDirectory(d);
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    // A failed copy of a non-.exe entry is ignored and extraction continues; a
                    // failed .exe copy rethrows and ends stage 3 with that error.
                    try
                    {
                        // FileMode.Create overwrites a file already extracted to the same relative
                        // path.
                        using (var src = entry.Open()) using (var fs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
                            src.CopyTo(fs);
                        any = true;
                    }
                    catch { if (entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw; }
                }
            }
            // No copied file, or no *.Updater.exe among them, returns null so PrepareUpdater falls
            // back to the bundled folder; the temp folder stays on disk.
            if (!any) return null;
            string[] found = Directory.GetFiles(dir, "*.Updater.exe");
            if (found.Length == 0) return null; // 回退内置 Updater 文件夹
            return dir;
        }

        // 启动升级程序，并确认它没有被系统拦截后秒退
        private void LaunchUpdater()
        {
            // The same executable name fills the first and fourth arguments below.
            var exeName = Assembly.GetExecutingAssembly().GetName().Name + ".exe";
            // The trailing separator is trimmed because a backslash before the closing quote would
            // escape that quote under Windows command-line parsing.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); // 当前程序安装目录
            bool smartAppControl = SmartAppControl.IsEnforced;
            // Quotes are removed so the version cannot end its quoted argument early.
            string remoteVersion = (_remoteVersion ?? "").Replace("\"", "");

            // Seven quoted positional arguments in fixed order: executable name, install
            // directory, zip path, executable name, dark-theme flag 1/0, remote version, Smart App
            // Control flag 1/0.
            var psi = new ProcessStartInfo
            {
                FileName = _updaterExe,
                Arguments = $"\"{exeName}\" \"{baseDir}\" \"{_zipPath}\" \"{exeName}\" \"{(ThemeManager.IsDark ? "1" : "0")}\" \"{remoteVersion}\" \"{(smartAppControl ? "1" : "0")}\"",
                UseShellExecute = true,
                WorkingDirectory = _updaterWorkDir
            };
            // With UseShellExecute, Start can return null when no new process is created; that is
            // reported as a stage 4 failure.
            var p = System.Diagnostics.Process.Start(psi);
            if (p == null) throw new Exception("无法启动升级程序");

            // 升级器被系统拦截时 Start 依然成功(返回进程对象)，但进程会秒退，
            // 所以 3 秒内退出即视为启动失败
            bool exitedTooQuick = false;
            // True if the process ended within three seconds; an exception from the wait leaves it
            // false, and the launch then counts as successful.
            try { exitedTooQuick = p.WaitForExit(3000); } catch { }
            if (exitedTooQuick)
                throw new Exception("升级程序未能启动，可能被 Windows「智能应用控制」或安全软件拦截。\r\n\r\n" +
                    "请按以下步骤关闭智能应用控制后重试：\r\n" +
                    "1. 打开「Windows 安全中心」\r\n" +
                    "2. 点「应用和浏览器控制」\r\n" +
                    "3. 点「智能应用控制」\r\n" +
                    "4. 选择「关闭」，按提示重启电脑\r\n" +
                    "5. 重启后再打开本程序升级");
        }

        // ---------------------------------------------------------
        // 进度 UI 辅助
        // ---------------------------------------------------------
        private void ResetStages()
        {
            // Every row goes back to Pending with "等待中", including a row that Fail marked "已中止".
            for (int i = 1; i <= _stageCount; i++)
                SetStage(i, StageState.Pending, "等待中");
            SetProgress(0, "正在准备...");
            // Hides retry and re-enables cancel so a rerun starts with the same buttons as the
            // first run.
            Dispatcher.Invoke(() =>
            {
                ActionBtn.Visibility = Visibility.Collapsed;
                CancelBtn.Content = "取消";
                CancelBtn.IsEnabled = true;
            });
        }

        /// <summary>
        /// normal = false switches to the success colours; Fail sets its danger colours directly.
        /// Any exception from the UI call is swallowed.
        /// </summary>
        private void SetPill(string text, bool normal)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    StatePillText.Text = text;
                    // «正常» 阶段用蓝底 InfoBg；«完成» 用绿底 SuccessBg
                    StatePill.Background = ThemeManager.Brush(normal ? "InfoBg" : "SuccessBg");
                    StatePillText.Foreground = ThemeManager.Brush(normal ? "Accent" : "Success");
                });
            }
            catch { }
        }

        /// <summary>
        /// Clamps to 0..100 inside the UI callback; a null or empty detail keeps the previous text.
        /// Exceptions are swallowed.
        /// </summary>
        private void SetProgress(int percent, string detail)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    percent = Math.Max(0, Math.Min(100, percent));
                    TotalProgress.Value = percent;
                    PercentText.Text = percent + "%";
                    if (!string.IsNullOrEmpty(detail)) DetailText.Text = detail;
                });
            }
            catch { }
        }

        /// <summary>
        /// Touches the control without Dispatcher, so it must run on the UI thread; it is called
        /// from inside the download callback's Invoke. A missing control is ignored.
        /// </summary>
        private void SetStageStateText(int idx, string text)
        {
            var tb = FindName("State" + idx) as System.Windows.Controls.TextBlock;
            if (tb != null) tb.Text = text;
        }

        /// <summary>
        /// _currentStage is updated on the calling thread before the UI call, so GetFailedStage
        /// sees it even if Invoke throws. Controls missing or of another type are skipped.
        /// </summary>
        private void SetStage(int idx, StageState state, string stateText)
        {
            try
            {
                if (state == StageState.Active) _currentStage = idx;
                Dispatcher.Invoke(() =>
                {
                    var dot = FindName("Dot" + idx) as System.Windows.Controls.Border;
                    var mark = FindName("Mark" + idx) as System.Windows.Controls.TextBlock;
                    var name = FindName("Name" + idx) as System.Windows.Controls.TextBlock;
                    var stateLabel = FindName("State" + idx) as System.Windows.Controls.TextBlock;
                    // A null stateText clears the label.
                    if (stateLabel != null) stateLabel.Text = stateText ?? "";

                    // Each state styles the same four controls (dot fill and border, mark glyph,
                    // name, label colour); only Pending draws an empty ring with a 1.5 border.
                    switch (state)
                    {
                        case StageState.Pending:
                            if (dot != null)
                            {
                                dot.Background = Brushes.Transparent;
                                dot.BorderBrush = ThemeManager.Brush("Border");
                                dot.BorderThickness = new Thickness(1.5);
                            }
                            if (mark != null) mark.Text = "";
                            if (name != null) { name.Foreground = ThemeManager.Brush("TextMuted"); name.FontWeight = FontWeights.Normal; }
                            if (stateLabel != null) stateLabel.Foreground = ThemeManager.Brush("TextMuted");
                            break;

                        case StageState.Active:
                            if (dot != null)
                            {
                                dot.Background = ThemeManager.Brush("Accent");
                                dot.BorderBrush = ThemeManager.Brush("Accent");
                                dot.BorderThickness = new Thickness(0);
                            }
                            if (mark != null) { mark.Text = "•"; mark.Foreground = Brushes.White; mark.FontSize = 14; }
                            if (name != null) { name.Foreground = ThemeManager.Brush("TextPrimary"); name.FontWeight = FontWeights.SemiBold; }
                            if (stateLabel != null) stateLabel.Foreground = ThemeManager.Brush("Accent");
                            break;

                        case StageState.Done:
                            if (dot != null)
                            {
                                dot.Background = ThemeManager.Brush("Success");
                                dot.BorderBrush = ThemeManager.Brush("Success");
                                dot.BorderThickness = new Thickness(0);
                            }
                            if (mark != null) { mark.Text = "✓"; mark.Foreground = Brushes.White; mark.FontSize = 11; }
                            if (name != null) { name.Foreground = ThemeManager.Brush("TextPrimary"); name.FontWeight = FontWeights.Normal; }
                            if (stateLabel != null) stateLabel.Foreground = ThemeManager.Brush("Success");
                            break;

                        case StageState.Failed:
                            if (dot != null)
                            {
                                dot.Background = ThemeManager.Brush("Danger");
                                dot.BorderBrush = ThemeManager.Brush("Danger");
                                dot.BorderThickness = new Thickness(0);
                            }
                            if (mark != null) { mark.Text = "!"; mark.Foreground = Brushes.White; mark.FontSize = 12; }
                            if (name != null) { name.Foreground = ThemeManager.Brush("Danger"); name.FontWeight = FontWeights.SemiBold; }
                            if (stateLabel != null) stateLabel.Foreground = ThemeManager.Brush("Danger");
                            break;
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread via Invoke; the nested SetStage calls Invoke again, which runs
        /// inline on that thread.
        /// </summary>
        private void Fail(int stageIdx, string message)
        {
            Dispatcher.Invoke(() =>
            {
                SetStage(stageIdx, StageState.Failed, "失败");
                // 把下一阶段标记为"已中止"，方便定位
                if (stageIdx < _stageCount) SetStage(stageIdx + 1, StageState.Pending, "已中止");

                // Uses the product name without the empty-name fallback of the Loaded handler.
                TitleText.Text = OemConfig.Instance.ProductName + " 升级失败";
                DetailText.Text = "错误：" + message;
                StatePillText.Text = "升级失败";
                StatePill.Background = ThemeManager.Brush("DangerBg");
                StatePillText.Foreground = ThemeManager.Brush("Danger");

                CancelBtn.Content = "关闭";
                CancelBtn.IsEnabled = true;
                // Retry reruns RunFlowAsync through ActionBtn_Click.
                ActionBtn.Content = "重试";
                ActionBtn.Visibility = Visibility.Visible;
            });
        }

        // ---------------------------------------------------------
        // 底部按钮
        // ---------------------------------------------------------
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only while _client is set and not already cancelled; otherwise
            // the click just closes, and OnClosing turns that into a cancel.
            if (_finished) { Close(); return; }
            if (_client != null && !_cancelled)
            {
                if (ModernMessageBox.ShowYesNo("升级尚未完成，确定要取消本次升级吗？", "取消升级",
                    ModernMessageBox.MsgBoxType.Warning, this) != true) return;
                _cancelled = true;
                try { _client.CancelAsync(); } catch { }
                // The partial package is deleted only on this path; a title-bar close leaves it in
                // the temp folder. A failed delete is ignored.
                try { if (File.Exists(_zipPath)) File.Delete(_zipPath); } catch { }
            }
            Close();
        }

        /// <summary>
        /// Disables retry during the rerun; ResetStages hides the button at the start and Fail
        /// shows it again if the rerun fails.
        /// </summary>
        private async void ActionBtn_Click(object sender, RoutedEventArgs e)
        {
            ActionBtn.IsEnabled = false;
            await RunFlowAsync();
            ActionBtn.IsEnabled = true;
        }

        // ---------------------------------------------------------
        // 静态辅助
        // ---------------------------------------------------------
        private static string FormatSize(long bytes)
        {
            // Binary units with one decimal, e.g. 1536 gives "1.5 KB" and 5,242,880 gives "5.0
            // MB"; sizes of 1 GB and above still show in MB.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
        }

        private static string FormatEta(long seconds)
        {
            // Example: 125 gives "2 分 5 秒"; hours are not split out, so 3,700 gives "61 分 40 秒".
            if (seconds < 1) return "不到 1 秒";
            if (seconds < 60) return seconds + " 秒";
            long m = seconds / 60, s = seconds % 60;
            return m + " 分 " + s + " 秒";
        }
    }
}
