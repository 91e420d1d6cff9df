/*
 * Lets the user download, unpack, start, stop and configure a local AI engine executable kept
 * under the application folder, and shows the engine's state. A 3-second DispatcherTimer calls
 * RefreshAiStatus, which gets the engine wrapper through EnsureSFAIService and picks one of
 * several status displays, starting background initialization at most twice per run. Downloads go
 * from the button handlers through DownloadEngineCoreAsync into one fixed temp ZIP: pause keeps
 * that file for a Range resume, and cancel deletes it. The handlers share the flags _downloadBusy,
 * _downloadPaused and _downloadCancelRequested, and the flags must be set before the token is
 * cancelled. The activation state and camera index are saved in the shared local JSON config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// AI 引擎配置控件 - 独立控制AI引擎的配置、下载、启停
    /// </summary>
    public partial class AiScaleConfigControl : UserControl
    {
        /// <summary>
        /// Holds the current engine wrapper, or null when the executable does not exist. It is only
        /// replaced through EnsureSFAIService, which also attaches its OnInitialized handler.
        /// </summary>
        private SFAIService _sfAiService;
        private DispatcherTimer _aiStatusTimer;
        /// <summary>
        /// Each DownloadEngineCoreAsync call, including the fallback retry, creates a new token
        /// source. Pause and cancel both cancel it, and the flags tell the download's catch which
        /// of the two happened.
        /// </summary>
        private CancellationTokenSource _downloadCts;
        /// <summary>
        /// _downloadPaused keeps the partial ZIP and leaves _downloadBusy set, so the resume and
        /// cancel buttons keep working. _downloadCancelRequested marks a user cancel, so no error
        /// dialog is shown. _downloadBusy stops a second download from starting while one is
        /// running or paused.
        /// </summary>
        private bool _downloadPaused;
        private bool _downloadCancelRequested;
        private bool _downloadBusy;
        /// <summary>
        /// Stops BtnOpenAiSetting_Click from running again while its awaits are pending, for
        /// example a second click during the wait of up to 20 seconds for the engine to start.
        /// </summary>
        private bool _openSettingBusy;
        /// <summary>
        /// Counts the background InitAIAsync launches since the engine was last seen stopped or
        /// initialized. RefreshAiStatus stops launching once this reaches 2.
        /// </summary>
        private int _autoInitAttempts;

        public AiScaleConfigControl()
        {
            InitializeComponent();
            // Polls the status every 3 seconds, but only while the control is loaded.
            _aiStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _aiStatusTimer.Tick += AiStatusTimer_Tick;

            this.Loaded += (s, e) =>
            {
                // Refreshes once right away, so the first state appears without waiting for the
                // first tick.
                UpdateAiEngineStatus();
                _aiStatusTimer.Start();
            };
            this.Unloaded += (s, e) =>
            {
                // Stops polling when the control leaves the visual tree; Loaded starts it again.
                _aiStatusTimer.Stop();
            };
        }

        /// <summary>
        /// 读取AI是否已激活（从本地配置）
        /// </summary>
        public static bool IsAiActivated()
        {
            // Returns false for a missing config, a missing or null key, or any read or parse
            // error.
            try
            {
                var config = PeripheralConfigControl.LoadLocalConfig();
                if (config != null)
                    return config.Value<bool?>("ai_activated") ?? false;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 保存AI激活状态到本地配置
        /// </summary>
        public static void SaveAiActivated(bool activated)
        {
            try
            {
                // Reads, changes and rewrites the whole shared config, so other keys are kept; a
                // missing config starts from a new object. Errors are swallowed, so a failed save
                // silently leaves the old value in place.
                var config = PeripheralConfigControl.LoadLocalConfig() ?? new JObject();
                config["ai_activated"] = activated;
                File.WriteAllText(PeripheralConfigControl.LocalConfigPath, config.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// 获取已保存的相机索引（默认0）
        /// </summary>
        public static int GetSavedCameraIndex()
        {
            try
            {
                // Returns camera 0 for a missing config or key, and also on any failure.
                var config = PeripheralConfigControl.LoadLocalConfig();
                if (config != null)
                    return config.Value<int?>("ai_camera_index") ?? 0;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// 保存相机索引到本地配置
        /// </summary>
        public static void SaveCameraIndex(int index)
        {
            try
            {
                // Uses the same read-modify-write as SaveAiActivated and changes only
                // ai_camera_index.
                var config = PeripheralConfigControl.LoadLocalConfig() ?? new JObject();
                config["ai_camera_index"] = index;
                File.WriteAllText(PeripheralConfigControl.LocalConfigPath, config.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
            }
            catch { }
        }

        private void AiStatusTimer_Tick(object sender, EventArgs e)
        {
            RefreshAiStatus();
        }

        /// <summary>
        /// Is async void because the timer and the button handlers call it, so each branch catches
        /// its own errors; an exception here would otherwise go to the dispatcher. The branches
        /// are, in order: executable not present, no service, process not running, running but not
        /// initialized, and initialized (which then checks activation).
        /// </summary>
        private async void RefreshAiStatus()
        {
            try
            {
                string exePath = GetDefaultSfExePath();

                // Without the executable nothing can be started, so the stop and settings buttons
                // are both hidden and only the download path is left.
                if (!File.Exists(exePath))
                {
                    txtAiStatus.Text = "未下载 AI 组件";
                    txtAiStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    aiStatusDot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    btnAiStop.Visibility = Visibility.Collapsed;
                    btnOpenAiSetting.Visibility = Visibility.Collapsed;
                    return;
                }

                // Gets or replaces the service for this path, and sets _sfAiService to null if the
                // file has disappeared in the meantime.
                EnsureSFAIService(exePath);

                if (_sfAiService == null)
                {
                    txtAiStatus.Text = "引擎异常";
                    txtAiStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    aiStatusDot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    btnAiStop.Visibility = Visibility.Collapsed;
                    btnOpenAiSetting.Visibility = Visibility.Collapsed;
                    return;
                }

                if (!_sfAiService.IsRunning)
                {
                    txtAiStatus.Text = "未启动";
                    txtAiStatus.Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextSecondary"));
                    aiStatusDot.Fill = new SolidColorBrush(ThemeManager.ColorOf("AppBg"));
                    btnAiStop.Visibility = Visibility.Collapsed;
                    // A stopped engine resets the attempt count, so the next start gets two new
                    // automatic initialization tries. The settings button is relabelled as the
                    // start button.
                    _autoInitAttempts = 0;
                    btnOpenAiSetting.Content = "启动服务";
                    btnOpenAiSetting.Visibility = Visibility.Visible;
                }
                else if (!_sfAiService.IsInitialized)
                {
                    // Ticks are 3 seconds apart, so after two launches that did not lead to
                    // initialization (about 6 seconds), the control stops calling InitAIAsync and
                    // asks the user to activate through the settings dialog.
                    if (_autoInitAttempts >= 2)
                    {
                        // 自动初始化已失败过，停止循环
                        txtAiStatus.Text = "未激活（请点「AI设置」激活）";
                        txtAiStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                        aiStatusDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                        btnAiStop.Visibility = Visibility.Visible;
                        btnOpenAiSetting.Content = "AI设置";
                        btnOpenAiSetting.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _autoInitAttempts++;
                        txtAiStatus.Text = "运行中（正在初始化…）";
                        txtAiStatus.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                        aiStatusDot.Fill = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                        btnAiStop.Visibility = Visibility.Visible;
                        btnOpenAiSetting.Visibility = Visibility.Collapsed;

                        // Captures the service so the completion callback can tell whether
                        // _sfAiService was replaced in the meantime; if it was, the old result
                        // triggers no refresh. The task is not awaited and its exceptions are
                        // dropped, so the next tick shows the result.
                        var sfAi = _sfAiService;
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await sfAi.InitAIAsync();
                                Dispatcher.Invoke(() =>
                                {
                                    if (_sfAiService == sfAi)
                                        UpdateAiEngineStatus();
                                });
                            }
                            catch { }
                        });
                    }
                }
                else
                {
                    // Reached only when the engine is running and initialized. The count is reset
                    // so that a later loss of initialization gets new attempts.
                    _autoInitAttempts = 0;
                    // 引擎已初始化，检查激活状态
                    try
                    {
                        // This await yields to the dispatcher, so another tick can enter this
                        // method before this call finishes. The result is copied into the local
                        // config, where IsAiActivated reads it.
                        bool active = await _sfAiService.CheckActiveAsync();
                        if (active)
                        {
                            txtAiStatus.Text = "已激活 ✓";
                            txtAiStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                            aiStatusDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                            SaveAiActivated(true);
                        }
                        else
                        {
                            txtAiStatus.Text = "未激活（请点「AI设置」激活）";
                            txtAiStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                            aiStatusDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                            SaveAiActivated(false);
                        }
                    }
                    catch
                    {
                        // The activation check failed, but the engine is running and initialized,
                        // so the stop and settings buttons below are still shown.
                        txtAiStatus.Text = "已连接（激活状态未知）";
                        txtAiStatus.Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextSecondary"));
                        aiStatusDot.Fill = new SolidColorBrush(ThemeManager.ColorOf("AppBg"));
                    }
                    btnAiStop.Visibility = Visibility.Visible;
                    btnOpenAiSetting.Content = "AI设置";
                    btnOpenAiSetting.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // This fallback leaves the buttons as they were.
                txtAiStatus.Text = "检测失败";
                txtAiStatus.Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextSecondary"));
                aiStatusDot.Fill = new SolidColorBrush(ThemeManager.ColorOf("AppBg"));
            }
        }

        private static string GetDefaultSfExePath()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The engine is expected in a fixed subfolder of the application directory, and the
            // download extracts into the same folder.
            return Path.Combine(baseDir, "SFScalePlugin", "SFScalePlugin.exe");
        }
        #region AI引擎管理

        /// <summary>
        /// A separate entry point that only refreshes the status. The OnInitialized handler, the
        /// download handlers and the settings handler call it.
        /// </summary>
        private void UpdateAiEngineStatus()
        {
            RefreshAiStatus();
        }

        private async void BtnAiStop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnAiStop.IsEnabled = false;
                btnAiStop.Content = "停止中...";

                string error;
                // With no service there is nothing to stop, so the method only waits and
                // refreshes. A failed stop shows the error and returns, and the finally block
                // still restores the button and refreshes.
                if (_sfAiService != null && !_sfAiService.StopPlugin(out error))
                {
                    MessageBox.Show("停止失败：" + error, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Delays so that the refresh in finally runs half a second after the stop call.
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                MessageBox.Show("停止失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnAiStop.IsEnabled = true;
                btnAiStop.Content = "停止服务";
                RefreshAiStatus();
            }
        }

        private async void BtnOpenAiSetting_Click(object sender, RoutedEventArgs e)
        {
            // Clearing this flag in finally covers every way out of the method, including the
            // early returns.
            if (_openSettingBusy) return;
            _openSettingBusy = true;
            try
            {
                string exePath = GetDefaultSfExePath();
                EnsureSFAIService(exePath);

                // EnsureSFAIService leaves null only when the executable does not exist, which is
                // why the message points to the download.
                if (_sfAiService == null)
                {
                    MessageBox.Show("AI 组件未下载，请先点「下载组件」", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Remembered because the dialog opens only if the engine was already running when
                // the user clicked. A click on a stopped engine only starts and initializes it.
                bool wasRunning = _sfAiService.IsRunning;
                if (!wasRunning)
                {
                    string error;
                    if (!_sfAiService.StartPlugin(true, out error))
                    {
                        MessageBox.Show("AI引擎启动失败：" + error, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    bool started = false;
                    // Checks every 500 ms up to 40 times, so it waits at most about 20 seconds for
                    // IsRunning.
                    for (int i = 0; i < 40; i++)
                    {
                        await Task.Delay(500);
                        if (_sfAiService.IsRunning) { started = true; break; }
                    }
                    if (!started)
                    {
                        MessageBox.Show("AI 服务启动失败：未检测到 AI 服务进程。\n" +
                             "① 请确认客户端目录下存在 TalraNix.AiScale.Host.exe；\n" +
                             "② 若被安全软件拦截，请放行后重试；\n" +
                             "③ 详细原因见 logs\\ai-scale-host.log。",
                             "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // 只有引擎未初始化时才初始化
                if (!_sfAiService.IsInitialized)
                {
                    // Awaited here, unlike in the timer path, so its exceptions reach this
                    // method's catch and show a message box.
                    await _sfAiService.InitAIAsync();
                }

                // Starting the engine and opening the dialog take two clicks: here the state is
                // refreshed, the button becomes the settings button, and a second click opens the
                // dialog.
                if (!wasRunning)
                {
                    UpdateAiEngineStatus();
                    return;
                }

                // ShowDialog blocks this handler until the dialog closes; activation is then read
                // again.
                var setupDialog = new AiSetupDialog(_sfAiService);
                setupDialog.Owner = Window.GetWindow(this);
                setupDialog.ShowDialog();

                // 根据 AI 当前激活状态更新本地记录
                try { SaveAiActivated(await _sfAiService.CheckActiveAsync()); }
                catch { }
                UpdateAiEngineStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开AI设置失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _openSettingBusy = false;
            }
        }

        /// <summary>
        /// One fixed temp path is shared by start, pause, resume, cancel and the fallback retry.
        /// Its current length is used as the resume offset.
        /// </summary>
        private static string DownloadTempZipPath
        {
            get { return Path.Combine(Path.GetTempPath(), "SFScalePlugin_download.zip"); }
        }

        private async void BtnDownloadSfPlugin_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a download is running or paused; resume and cancel use their own
            // buttons.
            if (_downloadBusy) return;
            try
            {
                // 已存在 AI 引擎时先确认，避免误操作覆盖当前版本
                var existingDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SFScalePlugin");
                // Asks for confirmation based only on whether the executable exists.
                if (File.Exists(Path.Combine(existingDir, "SFScalePlugin.exe")))
                {
                    if (MessageBox.Show("AI引擎已存在，是否重新下载覆盖？", "提示",
                                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                }

                // 不是续传场景 → 删除可能残留的临时 ZIP（如上次下载被取消）
                try { if (File.Exists(DownloadTempZipPath)) File.Delete(DownloadTempZipPath); } catch { }

                // The flags are reset before the first await, so the pause and cancel handlers see
                // a new download.
                _downloadBusy = true;
                _downloadPaused = false;
                _downloadCancelRequested = false;
                btnDownloadSfPlugin.IsEnabled = false;
                btnDownloadSfPlugin.Content = "下载中...";

                // Always starts at byte 0, because any old temp ZIP was just deleted.
                // DownloadEngineCoreAsync handles its own errors and returns normally after
                // completion, cancel, pause, a 404 and failures it has reported.
                await DownloadEngineCoreAsync(0L);

                // On pause, _downloadBusy stays true and the progress UI stays visible, so the
                // resume and cancel buttons keep working.
                if (!_downloadPaused)
                {
                    _downloadBusy = false;
                    // 下载完成或已取消 → 恢复按钮和进度条显示
                    ResetDownloadUi();
                    if (_downloadCancelRequested)
                    {
                        txtSfPluginStatus.Text = "已取消";
                    }
                    UpdateAiEngineStatus();
                }
                // 若处于暂停态，保持按钮与进度条，等用户点「继续」
            }
            catch (Exception ex)
            {
                // Reached only by exceptions that escape DownloadEngineCoreAsync. All flags are
                // cleared so a new download can start.
                _downloadPaused = false;
                _downloadBusy = false;
                ResetDownloadUi();
                ShowDownloadError("下载失败", ex.Message);
            }
        }

        private async void BtnPauseResumeDownload_Click(object sender, RoutedEventArgs e)
        {
            // Acts only while a download exists, whether running or paused.
            if (!_downloadBusy) return;
            if (!_downloadPaused)
            {
                // The flag is set before the token is cancelled. The download's
                // OperationCanceledException handler then keeps the partial file, and the start or
                // resume handler awaiting it leaves the UI as it is.
                _downloadPaused = true;
                btnPauseResumeDownload.Content = "继续";
                btnDownloadSfPlugin.Content = "已暂停";
                long paused = 0;
                // Shows the length of the partial file at this moment. The file may still grow a
                // little until the cancellation takes effect.
                try { if (File.Exists(DownloadTempZipPath)) paused = new FileInfo(DownloadTempZipPath).Length; } catch { }
                txtDownloadDetail.Text = "已暂停 · 已下载 " + FormatSize(paused) + "（点「继续」从断点续传）";
                // 中断当前下载（ZIP 文件保留）
                try { _downloadCts?.Cancel(); } catch { }
            }
            else
            {
                // The resume offset is the temp file's current length. For example, 104,857,600
                // bytes on disk sends Range: bytes=104857600-. If the file does not exist the
                // offset is 0, which means a full download.
                long offset = 0;
                try { if (File.Exists(DownloadTempZipPath)) offset = new FileInfo(DownloadTempZipPath).Length; } catch { }
                _downloadPaused = false;
                _downloadCancelRequested = false;
                btnPauseResumeDownload.Content = "暂停";
                btnDownloadSfPlugin.Content = "下载中...";
                txtDownloadDetail.Text = "正在恢复下载...";
                try
                {
                    // If the user pauses again during this await, the cancellation works the same
                    // way and control comes back here with _downloadPaused true.
                    await DownloadEngineCoreAsync(offset);
                }
                catch (Exception ex)
                {
                    ShowDownloadError("下载失败", ex.Message);
                }
                // 若再次点击暂停，_downloadPaused 已重新置 true，在 catch 后不会清除
                if (!_downloadPaused)
                {
                    _downloadBusy = false;
                    ResetDownloadUi();
                    if (_downloadCancelRequested)
                    {
                        txtSfPluginStatus.Text = "已取消";
                    }
                    UpdateAiEngineStatus();
                }
            }
        }

        private void BtnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            if (!_downloadBusy) return;
            // While paused, no request is running and no handler is awaiting one, so the cleanup
            // happens here directly.
            if (_downloadPaused)
            {
                // 暂停状态下的取消：立即清理断点文件并恢复界面
                _downloadPaused = false;
                try { if (File.Exists(DownloadTempZipPath)) File.Delete(DownloadTempZipPath); } catch { }
                _downloadBusy = false;
                ResetDownloadUi();
                txtSfPluginStatus.Text = "已取消";
                UpdateAiEngineStatus();
                return;
            }
            // While a download is running, only the flag and the token are set. The download's
            // catch deletes the partial file, and the awaiting handler resets the UI and shows the
            // cancelled text.
            _downloadCancelRequested = true;
            txtDownloadDetail.Text = "正在取消...";
            try { _downloadCts?.Cancel(); } catch { }
        }

        /// <summary>
        /// Streams the engine ZIP into the temp file starting at startOffset. It then stops a
        /// running engine, replaces the engine folder with the ZIP's contents and deletes the ZIP.
        /// Errors are reported through dialogs. In relay mode, a failure that IsFallbackWorthy
        /// accepts is retried once with localFallback true, which adds a query flag, from the temp
        /// file's current length.
        /// </summary>
        private async Task DownloadEngineCoreAsync(long startOffset, bool localFallback = false)
        {
            HttpResponseMessage response = null;
            try
            {
                _downloadCts = new CancellationTokenSource();
                var token = _downloadCts.Token;

                string apiUrl;
                if (ConnectionConfig.Instance.RelayEnabled)
                    apiUrl = "https://downloads.example/api/sf-plugin-download" + (localFallback ? "?local=1" : "");
                else
                    apiUrl = ConnectionConfig.Instance.ServerUrl + "/api/system/sf-plugin-download";

                var tempZip = DownloadTempZipPath;

                // Automatic redirects are turned off and the loop below follows redirects itself,
                // so the Range header is attached to every request, including each redirected one.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.Timeout = TimeSpan.FromHours(3);

                    // 手动追踪重定向，并始终重新附加 Range 头
                    var reqUrl = apiUrl;
                    // Sends up to 5 requests. Each 301, 302, 303, 307 or 308 disposes the response
                    // and follows Location, resolving a relative value against the current URL. If
                    // the fifth response is still a redirect, response is null after the loop.
                    for (int hop = 0; hop < 5; hop++)
                    {
                        var req = new HttpRequestMessage(HttpMethod.Get, reqUrl);
                        // Sends an open-ended Range only when resuming; offset 0 asks for the
                        // whole file.
                        if (startOffset > 0)
                            req.Headers.Range = new RangeHeaderValue(startOffset, null);

                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed to disk below instead of being buffered.
                        response = await httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);

                        int sc = (int)response.StatusCode;
                        if (sc != 301 && sc != 302 && sc != 303 && sc != 307 && sc != 308)
                            break;

                        var loc = response.Headers.Location;
                        response.Dispose();
                        response = null;
                        if (loc == null)
                            throw new InvalidOperationException("下载地址重定向缺少 Location 头");
                        reqUrl = loc.IsAbsoluteUri ? loc.ToString() : new Uri(new Uri(reqUrl), loc).ToString();
                    }

                    if (response == null)
                        throw new InvalidOperationException("下载地址重定向次数过多");

                    // A 404 shows a dialog and returns normally, leaving the UI reset to the
                    // caller.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        var modalNotFound = new ModalDialog("AI引擎未安装",
                            new TextBlock { Text = "服务端未找到AI引擎文件，请联系客服获取引擎安装包。", FontSize = 14, TextWrapping = TextWrapping.Wrap },
                            ("确定", (ModalDialog d) => { d.DialogResult = true; d.Close(); }, (Brush)null));
                        modalNotFound.Owner = Window.GetWindow(this);
                        modalNotFound.ShowDialog();
                        return;
                    }
                    else if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // A 416 means the saved offset is no longer valid on the server. The
                        // partial file is deleted, and this exception, which IsFallbackWorthy does
                        // not accept, reaches the general catch that shows its message.
                        try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
                        throw new InvalidOperationException("断点位置已失效（服务器文件可能已更新），未完成文件已清理，请重新点击下载");
                    }
                    else
                    {
                        response.EnsureSuccessStatusCode();
                    }

                    // 根据服务器响应确定起始偏移与写入模式
                    long offset;
                    FileMode fileMode;
                    long? total;
                    // A 206 appends the new bytes after the existing ones. The total comes from
                    // the Content-Range length, else from its end + 1, else from offset + body
                    // length. For example, bytes 100-299/300 gives 300, and with no Content-Range
                    // a 200-byte body at offset 100 also gives 300.
                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        offset = startOffset;
                        fileMode = FileMode.Append;
                        var cr = response.Content.Headers.ContentRange;
                        if (cr != null && cr.Length.HasValue) total = cr.Length.Value;
                        else if (cr != null && cr.To.HasValue) total = cr.To.Value + 1;
                        else total = response.Content.Headers.ContentLength.HasValue ? offset + response.Content.Headers.ContentLength.Value : (long?)null;
                    }
                    else
                    {
                        // 200 OK：服务器完整返回 → 从头写入
                        offset = 0;
                        // Any other success status writes from byte 0, even if a Range was sent.
                        // Create truncates the partial file, so the old prefix is not kept in
                        // front of the full body.
                        fileMode = FileMode.Create;
                        total = response.Content.Headers.ContentLength;
                    }

                    pnlDownloadProgress.Visibility = Visibility.Visible;
                    ShowDownloadButtons();
                    // Without a positive total the progress bar is indeterminate. Otherwise it
                    // starts at the share already on disk; for example, 50 MB of 200 MB shows 25.
                    pbDownload.IsIndeterminate = !(total.HasValue && total.Value > 0);
                    pbDownload.Value = total.HasValue && total.Value > 0 ? offset * 100.0 / total.Value : 0;
                    txtSfPluginStatus.Text = "下载中...";
                    txtDownloadDetail.Text = offset > 0
                        ? "已连接服务器，从 " + FormatSize(offset) + " 处继续下载（约270MB，视网络需几分钟）..."
                        : "已连接服务器，开始下载（约270MB，视网络需几分钟）...";

                    var sw = Stopwatch.StartNew();
                    long received = 0;
                    // Starting at -1000 lets the first chunk pass the 300 ms throttle at once.
                    var lastUiMs = -1000L;
                    // This buffer is reused for every read.
                    var buffer = new byte[81920];

                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(tempZip, fileMode, FileAccess.Write, FileShare.None))
                    {
                        int bytesRead;
                        // The reads observe the token, so pause or cancel ends the loop with an
                        // OperationCanceledException; bytes already written stay in the file.
                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            fs.Write(buffer, 0, bytesRead);
                            received += bytesRead;

                            // 进度刷新节流（300 毫秒），100% 必现、预热期强制首更
                            long nowMs = sw.ElapsedMilliseconds;
                            // Updates at most every 300 ms, plus once when offset + received
                            // reaches the total, so the last update shows 100%.
                            if (nowMs - lastUiMs >= 300 || (total.HasValue && offset + received >= total.Value))
                            {
                                lastUiMs = nowMs;
                                UpdateDownloadProgress(offset + received, offset, total, sw.Elapsed);
                            }
                        }
                        fs.Flush();
                    }

                    // Fewer bytes than the announced total means the stream ended early. This
                    // message contains none of the keywords IsFallbackWorthy looks for, so it
                    // reaches the general catch, which deletes the partial file.
                    if (total.HasValue && (offset + received) < total.Value)
                        throw new IOException("下载中断（" + FormatSize(offset + received) + " / " + FormatSize(total.Value) + "），请重试");

                    // 下载完成 → 切换状态并停止进度条动画
                    btnDownloadSfPlugin.Content = "正在解压...";
                    txtSfPluginStatus.Text = "解压中...";
                    // The pause and cancel buttons are hidden because the token is not checked
                    // after this point.
                    HideDownloadButtons();
                    pbDownload.IsIndeterminate = true;
                    pbDownload.Value = 0;
                    txtDownloadDetail.Text = "下载完成，正在解压（约需 1-2 分钟，请勿关闭窗口）...";

                    var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    var sfDir = Path.Combine(baseDir, "SFScalePlugin");

                    // 覆盖前先停止正在运行的 AI 引擎，避免文件被占用
                    EnsureSFAIService(Path.Combine(sfDir, "SFScalePlugin.exe"));
                    if (_sfAiService != null && _sfAiService.IsRunning)
                    {
                        string stopError;
                        // If the stop fails, nothing is deleted; the exception reaches the general
                        // catch, which deletes the downloaded ZIP.
                        if (!_sfAiService.StopPlugin(out stopError))
                            throw new InvalidOperationException("AI引擎正在运行且停止失败，请先停止服务后重试：" + stopError);
                    }

                    // Runs off the UI thread. The old folder is deleted first because
                    // ExtractToDirectory throws when a file it would write already exists.
                    await Task.Run(() =>
                    {
                        if (Directory.Exists(sfDir))
                            Directory.Delete(sfDir, true);
                        ZipFile.ExtractToDirectory(tempZip, sfDir);
                    });

                    // The ZIP is no longer needed after extraction. A failed delete is ignored,
                    // and the start handler deletes the file before the next new download anyway.
                    try { File.Delete(tempZip); } catch { }

                    pnlDownloadProgress.Visibility = Visibility.Collapsed;
                    txtSfPluginStatus.Text = "";
                    MessageBox.Show("AI引擎下载完成！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) when (
                !localFallback &&
                !_downloadPaused &&
                !_downloadCancelRequested &&
                ConnectionConfig.Instance.RelayEnabled &&
                IsFallbackWorthy(ex))
            {
                // 大带宽源失败 → 释放当前响应，改从管理中心本机包源重试
                if (response != null) { response.Dispose(); response = null; }
                // The retry resumes from whatever the failed attempt left on disk, sent as a Range
                // to the fallback source. It recurses only once, because the retry passes
                // localFallback true and the filter then no longer matches. The flag checks also
                // mean a user pause or cancel never triggers the fallback.
                long fbOffset = 0;
                try { if (File.Exists(DownloadTempZipPath)) fbOffset = new FileInfo(DownloadTempZipPath).Length; } catch { }
                txtDownloadDetail.Text = "大带宽源连不上，改用管理中心本机包重试...";
                await DownloadEngineCoreAsync(fbOffset, true);
                return;
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so cancellations
                // that the fallback filter does not take also land here. Without a pause or cancel
                // request they are reported as an interruption.
                if (_downloadCancelRequested)
                {
                    // 用户主动取消 → 不显示错误弹窗，直接清理状态
                    try { if (File.Exists(DownloadTempZipPath)) File.Delete(DownloadTempZipPath); } catch { }
                }
                else if (!_downloadPaused)
                {
                    // Neither paused nor cancelled by the user: the partial file is deleted and an
                    // error is shown.
                    try { if (File.Exists(DownloadTempZipPath)) File.Delete(DownloadTempZipPath); } catch { }
                    ShowDownloadError("下载失败", "下载已中断，请重试");
                }
                // 若处于暂停态（由调用方在 catch 后清除），不显示错误
            }
            catch (Exception ex)
            {
                // Any other failure, such as a 416, an incomplete body, a failed stop or an
                // extraction error, deletes the temp ZIP, so the next attempt starts from 0.
                try { if (File.Exists(DownloadTempZipPath)) File.Delete(DownloadTempZipPath); } catch { }
                ShowDownloadError("下载失败", ex.Message);
            }
            finally
            {
                // Disposes the last response; after a fallback it is already null here.
                if (response != null) response.Dispose();
            }
        }

        /// <summary>
        /// Decides whether a relay-source failure should be retried against the local source.
        /// Request errors and cancellations always qualify. IOExceptions qualify only if the
        /// message contains one of the reset, abort, timeout or remote-host fragments, in English
        /// or Chinese.
        /// </summary>
        private static bool IsFallbackWorthy(Exception ex)
        {
            if (ex == null) return false;
            if (ex is HttpRequestException) return true;
            if (ex is TaskCanceledException) return true;
            if (ex is System.IO.IOException)
            {
                var m = ex.Message ?? "";
                return m.IndexOf("reset", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("aborted", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("远程主机", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("中止", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("超时", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return false;
        }

        /// <summary>
        /// Returns the download area to idle: progress hidden, pause and cancel hidden, download
        /// button enabled. It does not touch the flags; callers clear them.
        /// </summary>
        private void ResetDownloadUi()
        {
            pnlDownloadProgress.Visibility = Visibility.Collapsed;
            HideDownloadButtons();
            btnDownloadSfPlugin.IsEnabled = true;
            btnDownloadSfPlugin.Content = "下载引擎";
            txtSfPluginStatus.Text = "";
        }

        private void ShowDownloadButtons()
        {
            btnPauseResumeDownload.Visibility = Visibility.Visible;
            btnPauseResumeDownload.IsEnabled = true;
            btnPauseResumeDownload.Content = "暂停";
            btnCancelDownload.Visibility = Visibility.Visible;
            btnCancelDownload.IsEnabled = true;
        }

        private void HideDownloadButtons()
        {
            btnPauseResumeDownload.Visibility = Visibility.Collapsed;
            btnCancelDownload.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Adds a hint that depends on relay mode, pointing either to internet access or to the
        /// server, in front of the message, and shows it in a modal dialog owned by this control's
        /// window.
        /// </summary>
        private void ShowDownloadError(string title, string message)
        {
            string hint = ConnectionConfig.Instance.RelayEnabled
                ? "请确认本机可正常访问互联网\n"
                : "请确认服务端已启动且网络正常\n";
            var modal = new ModalDialog(title,
                new TextBlock { Text = hint + message, FontSize = 14, TextWrapping = TextWrapping.Wrap },
                ("确定", (ModalDialog d) => { d.DialogResult = true; d.Close(); }, (Brush)null));
            modal.Owner = Window.GetWindow(this);
            modal.ShowDialog();
        }

        /// <summary>
        /// received is the total byte count in the file, and baseOffset is where this session
        /// started. Speed counts only this session: with baseOffset 100 MB and received 150 MB
        /// after 10 s, speed is 5 MB/s, and for a 300 MB total the remaining time is 150 MB / 5
        /// MB/s = 30 s.
        /// </summary>
        private void UpdateDownloadProgress(long received, long baseOffset, long? total, TimeSpan elapsed)
        {
            // The 1 ms floor avoids dividing by zero on the first update.
            double seconds = Math.Max(elapsed.TotalSeconds, 0.001);
            double speed = (received - baseOffset) / seconds; // 本次会话下载速度（字节/秒），不含续传偏移
            string speedText = speed > 0 ? (FormatSize(speed) + "/s") : "测速中";

            if (total.HasValue && total.Value > 0)
            {
                // Capped at 100 in case more bytes arrive than the announced total.
                double pct = Math.Min(100, received * 100.0 / total.Value);
                pbDownload.IsIndeterminate = false;
                pbDownload.Value = pct;
                txtSfPluginStatus.Text = pct.ToString("F1") + "%";

                // A time estimate is shown only above 1 byte/s, which avoids very large or
                // infinite values.
                string etaText = speed > 1
                    ? "剩余 " + FormatEta((total.Value - received) / speed)
                    : "估算中";
                txtDownloadDetail.Text = FormatSize(received) + " / " + FormatSize(total.Value)
                    + " · " + speedText + " · " + etaText;
            }
            else
            {
                pbDownload.IsIndeterminate = true;
                txtSfPluginStatus.Text = "下载中...";
                txtDownloadDetail.Text = "已下载 " + FormatSize(received) + " · " + speedText;
            }
        }

        /// <summary>
        /// Uses binary units: 5,242,880 bytes gives 5.0 MB, and 1,023 gives 1023 B. The double
        /// parameter lets a speed be formatted directly.
        /// </summary>
        private static string FormatSize(double bytes)
        {
            if (bytes >= 1024.0 * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("F2") + " GB";
            if (bytes >= 1024.0 * 1024) return (bytes / (1024.0 * 1024)).ToString("F1") + " MB";
            if (bytes >= 1024) return (bytes / 1024).ToString("F0") + " KB";
            return bytes.ToString("F0") + " B";
        }

        /// <summary>
        /// Rounds to whole seconds: 125.4 gives 2 分 5 秒. Values from 59.5 up to just under 60 show
        /// 60 秒, because the 60 check uses the unrounded value.
        /// </summary>
        private static string FormatEta(double seconds)
        {
            if (seconds < 1) return "不到 1 秒";
            if (seconds < 60) return ((int)Math.Round(seconds)).ToString() + " 秒";
            var total = (int)Math.Round(seconds);
            return (total / 60) + " 分 " + (total % 60) + " 秒";
        }

        /// <summary>
        /// An empty path falls back to the default location. If the file does not exist, the
        /// service is cleared, and RefreshAiStatus and the settings button treat that as not
        /// downloaded.
        /// </summary>
        private void EnsureSFAIService(string exePath)
        {
            if (string.IsNullOrEmpty(exePath))
                exePath = GetDefaultSfExePath();
            if (!File.Exists(exePath))
            {
                _sfAiService = null;
                return;
            }
            var old = _sfAiService;
            // The saved camera index is read from the config on every call and passed to
            // GetOrCreate.
            _sfAiService = SFAIService.GetOrCreate(exePath, GetSavedCameraIndex());
            // The handler is attached only when GetOrCreate returns a different instance from the
            // one held, so repeated calls that return the same instance add no duplicate. It
            // switches to the UI thread before refreshing.
            if (old != _sfAiService)
            {
                _sfAiService.OnInitialized += (success, msg) =>
                {
                    this.Dispatcher.Invoke(() => UpdateAiEngineStatus());
                };
            }
        }

        #endregion
        /// <summary>
        /// 主题切换刷新
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
