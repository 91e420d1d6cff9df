/*
 * Runs the login dialog of a cashier client. It lets the user pick either a direct server URL or a
 * relay mode keyed by a 9-digit merchant number, keeps a connection status light current, and
 * signs the user in online or, on cashier-only installs, offline from a local account cache. A
 * thread-pool timer and the connect and verify buttons all go through ProbeServerAsync; a one-slot
 * semaphore serializes it, and it smooths out background failures before it updates the UI through
 * RunOnUi. SaveConnectionConfigFromUi writes the screen's connection settings to ConnectionConfig
 * before every connect, verify or login, and starts or stops the relay proxy to match. Both login
 * paths fill CurrentSession and the LoggedIn properties, then set DialogResult to true, which
 * closes the dialog. The rest is an on-screen keyboard, day/night theming shared with
 * ThemeManager, an update entry with a standalone-updater fallback, and a feedback popup that
 * reloads the user's last ticket for this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Views
{
    public partial class LoginWindow : Window
    {
        // 服务端最低兼容版本
        private static readonly Version MinServerVersion = new Version(4, 1, 0);

        /// <summary>
        /// Thread-pool timer that drives the background probes. It is disposed and nulled on a
        /// successful login and on exit, so no further probe starts once the window is closing.
        /// </summary>
        private System.Threading.Timer _statusTimer;
        /// <summary>
        /// Set just before DialogResult becomes true. The finally block of LoginBtn_Click reads it
        /// and leaves the login button disabled while the window closes.
        /// </summary>
        private bool _loginSucceeded;
        /// <summary>
        /// Target of the on-screen keyboard. The focus handlers set one of these two fields and
        /// null the other, so keys go to whichever field last had focus; the constructor starts
        /// them at UsernameBox.
        /// </summary>
        private TextBox _focusedInput;
        private PasswordBox _focusedPassword;

        // 窗口最大化适配
        private const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// With this flag, MonitorFromWindow returns the monitor closest to the window even when
        /// the window lies on no screen.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Declared as a class, so it is marshaled by reference and GetMonitorInfo fills the same
        /// object in place. cbSize must hold the marshaled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private class MONITORINFOCOMPLEX { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
        /// <summary>
        /// Mirrors the Win32 layout of five POINTs in order. Only ptMaxPosition and ptMaxSize are
        /// changed by WmGetMinMaxInfo; the other fields are written back unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct MINMAXINFO { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFOCOMPLEX lpmi);
        /// <summary>
        /// Source of the internet-reachability light. This is a separate indicator from the server
        /// status light that the probes drive.
        /// </summary>
        private InternetMonitor _internetMonitor;
        /// <summary>
        /// The theme this window last applied. OnGlobalThemeChanged compares against it, and
        /// BtnThemeToggle_Click flips it.
        /// </summary>
        private bool _isDarkMode;
        /// <summary>
        /// In relay mode the credentials panel is shown only while this is true. A successful
        /// probe, a confirmed proxy registration, or a successful merchant-name round trip sets it;
        /// entering relay mode resets it to false.
        /// </summary>
        private bool _relayVerified;

        /// <summary>
        /// Filled by both the online and the offline login paths before DialogResult is set, so
        /// they are valid whenever the dialog closes with true.
        /// </summary>
        public string LoggedInUser { get; private set; }
        public string LoggedInRole { get; private set; }
        public int LoggedInUserId { get; private set; }

        // 连接检测串行闸门：同一时间只跑一次探测。
        private readonly System.Threading.SemaphoreSlim _probeGate = new System.Threading.SemaphoreSlim(1, 1);
        // 上一次亮灯真相：后台静默重试若来回跳，反而显得在 闪灯。
        private string _linkUiHeadline = "";
        /// <summary>
        /// Becomes true with the first non-quiet probe. From then on, timer ticks probe quietly and
        /// no longer show the amber progress state.
        /// </summary>
        private bool _linkAnnounced;
        /// <summary>
        /// True while the status light is green. Quiet probes use it to decide whether a failure
        /// counts as a blip, and LoginBtn_Click uses it to decide whether to try the quick offline
        /// path first.
        /// </summary>
        private bool _linkUiOk;
        /// <summary>
        /// Counts consecutive quiet failures while the light is green. Two are needed before the
        /// light turns red.
        /// </summary>
        private int _linkMisses;

        /// <summary>
        /// The order matters here. The stale session id is cleared before anything can send a
        /// request, InitializeComponent creates the named controls, and theme, branding and the
        /// saved connection settings are applied before the probe timer fires for the first time
        /// 500 ms later.
        /// </summary>
        public LoginWindow()
        {
            // 清除旧 Session，避免重启后前端带着旧 sessionId 去请求导致提示「您未登录...」
            CurrentSession.SessionId = "";

            // Every named control used below is assigned by this call, so nothing above it may
            // touch them.
            InitializeComponent();

            // 无边框窗口：挂 WindowChrome，保留拉伸边与最大化/最小化
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(0),
                CaptionHeight = 0,
                UseAeroCaptionButtons = false
            });

            // 挂载底层的 Win32 窗口大小调整钩子
            this.SourceInitialized += (s, e) =>
            {
                // The hook is added on SourceInitialized because the window handle does not exist
                // earlier. WndProc then sees every message sent to this window.
                HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                source.AddHook(new HwndSourceHook(WndProc));
            };
            // 日 / 夜：与主界面共用 ThemeManager
            ApplyTheme(TalraNix.Client.WPF.Themes.ThemeManager.IsDark);
            // Setting IsChecked here can raise ChkAutoTheme_Changed, which returns at once because
            // the value already matches ThemeManager.AutoEnabled.
            if (ChkAutoTheme != null)
                ChkAutoTheme.IsChecked = TalraNix.Client.WPF.Themes.ThemeManager.AutoEnabled;
            // 后台自动切换（夜间到点）时，登录界面跟着跳；手动切换走本窗口自己的 ApplyTheme
            TalraNix.Client.WPF.Themes.ThemeManager.ThemeChanged += OnGlobalThemeChanged;
            // ThemeManager's event is static, so without this unsubscribe the closed window would
            // stay referenced and keep receiving theme changes.
            Closed += (s, e) => TalraNix.Client.WPF.Themes.ThemeManager.ThemeChanged -= OnGlobalThemeChanged;
            
            // 读取 exe 程序集版本号赋值给登录界面（例：.74 → 2026.11.18.74）
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string verStr = ver.Revision > 0
                ? $"{ver.Major:D4}.{ver.Minor:D2}.{ver.Build:D2}.{ver.Revision}"
                : $"{ver.Major}.{ver.Minor}.{ver.Build}";
            VersionLabel.Text = $"v{verStr}";
            BottomVersionText.Text = $"v{verStr}";
            
            // 从 OEM 配置加载底部品牌信息
            var oem = TalraNix.Shared.Config.OemConfig.Instance;
            // The footer is the company name, followed by two spaces and the website only when a
            // website is configured.
            string footerText = oem.Company;
            if (!string.IsNullOrEmpty(oem.Website))
                footerText += $"  {oem.Website}";
            BrandFooterLogin.Text = footerText;

            // OEM 品牌加载
            try { BrandTitle.Text = oem.ProductName; } catch { }
            // Each branding step has its own try, so a failure such as a missing logo skips only
            // that step and does not abort the constructor.
            try { Title = $"{oem.ProductName} - 登录"; } catch { }
            try { BrandLogoImage.Source = BrandResourceLoader.LoadLogo(); } catch { }
            try { BrandResourceLoader.ApplyToWindow(this); } catch { }
            
            // 从连接配置回填
            ServerUrlBox.Text = ConnectionConfig.Instance.ServerUrl;
            var cc = ConnectionConfig.Instance;
            // Restores the saved mode. Both panels are also toggled directly, so the layout is
            // right whether or not a mode-change handler runs during construction.
            if (cc.RelayEnabled) BtnModeRelay.IsChecked = true; else BtnModeApi.IsChecked = true;
            RelayPanel.Visibility = cc.RelayEnabled ? Visibility.Visible : Visibility.Collapsed;
            ApiUrlPanel.Visibility = cc.RelayEnabled ? Visibility.Collapsed : Visibility.Visible;
            // The boxes are filled before InitMerchantPreview attaches its TextChanged handlers,
            // so restoring the saved values does not itself schedule a preview.
            RelayCustomerBox.Text = cc.RelayCustomerId;
            // Must run before ScheduleMerchantPreview so that the debounce timer exists when the
            // relay branch below asks for a preview.
            InitMerchantPreview();
            // 中转模式：已保存合法的 9 位商户号时直接启动代理
            if (cc.RelayEnabled && IsMerchantId(cc.RelayCustomerId))
            {
                // Uses the host and port saved in the config. The UI save path always writes the
                // official relay host and port instead.
                StartRelayProxy(cc.RelayHost, cc.RelayPort, cc.RelayCustomerId);
                _relayVerified = false;
                // Credentials stay hidden until a probe, a registration or a merchant lookup sets
                // _relayVerified.
                CredentialsPanel.Visibility = Visibility.Collapsed;
                ScheduleMerchantPreview();
            }

            // 首次探测 + 后台静默重试
            _statusTimer = new System.Threading.Timer(CheckApiStatus, null, 500, 5000);
            _internetMonitor = new InternetMonitor();
            _internetMonitor.OnStateChanged += OnInternetStateChanged;
            // Paints the initial reachability state at once instead of waiting for the first
            // change event.
            UpdateInternetUI(_internetMonitor.IsOnline);

            // 试用期横幅
            if (CurrentSession.IsTrial && CurrentSession.TrialRemainingDays > 0)
            {
                // The banner appears only for a trial session with at least one day left; zero or
                // negative days leave it hidden.
                TrialBanner.Visibility = Visibility.Visible;
                TrialBannerText.Text = $"试用期剩余 {CurrentSession.TrialRemainingDays} 天（{CurrentSession.TrialExpiresAt} 到期）";
            }

            // Any failure while loading remembered credentials is swallowed, leaving the fields
            // empty.
            LoadRememberedCredentials();
            _focusedInput = UsernameBox;
        }

        /// <summary>
        /// Handles only WM_GETMINMAXINFO and marks it handled; every other message passes through
        /// untouched, because handled stays false.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                // Without this, a chromeless WindowChrome window would use the full monitor bounds
                // when maximized instead of the work area.
                WmGetMinMaxInfo(hwnd, lParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            // Copies the unmanaged structure into a local value. The edits below take effect only
            // through the StructureToPtr at the end.
            MINMAXINFO mmi = (MINMAXINFO)System.Runtime.InteropServices.Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

            // If no monitor handle comes back, the structure is written back unchanged.
            if (monitor != IntPtr.Zero)
            {
                MONITORINFOCOMPLEX monitorInfo = new MONITORINFOCOMPLEX();
                monitorInfo.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MONITORINFOCOMPLEX));
                if (GetMonitorInfo(monitor, monitorInfo))
                {
                    RECT rcWorkArea = monitorInfo.rcWork;
                    RECT rcMonitorArea = monitorInfo.rcMonitor;
                    // Max position is relative to the monitor origin and max size is the work
                    // area. For a 1920x1080 monitor with a 40-pixel taskbar at the bottom this
                    // gives position (0,0) and size 1920x1040.
                    mmi.ptMaxPosition.X = Math.Abs(rcWorkArea.Left - rcMonitorArea.Left);
                    mmi.ptMaxPosition.Y = Math.Abs(rcWorkArea.Top - rcMonitorArea.Top);
                    mmi.ptMaxSize.X = Math.Abs(rcWorkArea.Right - rcWorkArea.Left);
                    mmi.ptMaxSize.Y = Math.Abs(rcWorkArea.Bottom - rcWorkArea.Top);
                }
            }

            // Writes the edited structure back into the message buffer, which is how the maximize
            // bounds reach the system.
            System.Runtime.InteropServices.Marshal.StructureToPtr(mmi, lParam, true);
        }

        /// <summary>
        /// Updates the local flag, the shared ThemeManager, the toggle icon (sun shown in night
        /// mode), and the version text, whose grey is set here directly rather than through a theme
        /// resource.
        /// </summary>
        private void ApplyTheme(bool isNight)
        {
            _isDarkMode = isNight;
            TalraNix.Client.WPF.Themes.ThemeManager.Apply(isNight);
            if (BtnThemeToggle != null) BtnThemeToggle.Content = isNight ? "☀️" : "🌙";
            // 版本号按日 / 夜用不同的灰色
            if (BottomVersionText != null)
                BottomVersionText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isNight ? "#475569" : "#64748B"));
        }

        /// <summary>
        /// Skips the work when this window already shows the requested mode, for example right
        /// after its own ApplyTheme.
        /// </summary>
        private void OnGlobalThemeChanged(bool isDark)
        {
            if (_isDarkMode != isDark) ApplyTheme(isDark);
        }

        private void OnInternetStateChanged(bool isOnline)
        {
            // Invoke runs the update on the UI thread and blocks the raising thread until it has
            // finished.
            this.Dispatcher.Invoke(() => UpdateInternetUI(isOnline));
        }

        private void UpdateInternetUI(bool isOnline)
        {
            // Green when online, grey when offline; both brushes are built fresh on every change.
            InternetDot.Fill = isOnline ? new SolidColorBrush(Color.FromRgb(34, 197, 94)) : new SolidColorBrush(Color.FromRgb(156, 163, 175));
            InternetText.Text = isOnline ? "官网已连接" : "官网未连接";
        }

        private void InputBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Switching to a text box clears the password target, so keyboard keys go to one field
            // only.
            _focusedInput = sender as TextBox;
            _focusedPassword = null;
        }

        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _focusedPassword = sender as PasswordBox;
            _focusedInput = null;
            // Highlights the password border on focus; PasswordBox_LostFocus restores the theme's
            // Border brush.
            pwdBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));
        }

        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            pwdBorder.BorderBrush = TalraNix.Client.WPF.Themes.ThemeManager.Brush("Border");
        }

        /// <summary>
        /// Toggles the keyboard panel. On opening it focuses the remembered field, falling back to
        /// UsernameBox if none has been recorded.
        /// </summary>
        private void BtnKeyboard_Click(object sender, RoutedEventArgs e)
        {
            if (KeyboardPanel.Visibility == Visibility.Visible)
            {
                KeyboardPanel.Visibility = Visibility.Collapsed;
                KeyboardLabel.Text = "键盘";
            }
            else
            {
                KeyboardPanel.Visibility = Visibility.Visible;
                KeyboardLabel.Text = "收起";
                if (_focusedInput == null) _focusedInput = UsernameBox;
                _focusedInput.Focus();
            }
        }

        private void BtnKeyboardClose_Click(object sender, RoutedEventArgs e)
        {
            KeyboardPanel.Visibility = Visibility.Collapsed;
            KeyboardLabel.Text = "键盘";
        }

        // 详细状态默认收起，点小三角展开全文。
        private void BtnStatusDetailToggle_Click(object sender, RoutedEventArgs e)
        {
            // Opening the detail area also scrolls it to the end, so the newest probe line is
            // visible; a failure while scrolling is ignored.
            bool open = StatusDetailScroll.Visibility == Visibility.Visible;
            StatusDetailScroll.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            StatusDetailArrow.Text = open ? "▸" : "▾";
            if (!open)
                try { StatusDetailScroll.ScrollToEnd(); } catch { }
        }

        /// <summary>
        /// One-shot shift. KbKey_Click turns it off after a single key press.
        /// </summary>
        private bool _kbShifted;

        private void KbShift_Click(object sender, RoutedEventArgs e)
        {
            // Toggles shift and recolors the clicked button, then relabels the letter keys to
            // match.
            _kbShifted = !_kbShifted;
            if (sender is Button b)
            {
                b.Background = _kbShifted
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"))
                    : TalraNix.Client.WPF.Themes.ThemeManager.Brush("SubtleBg");
                b.Foreground = _kbShifted ? Brushes.White : Brushes.Black;
            }
            UpdateKeyboardCase();
        }

        private void UpdateKeyboardCase()
        {
            // Walks every UniformGrid under the keyboard panel, and every button inside each grid,
            // so letter keys are found wherever they sit.
            var uniformGrids = FindVisualChildren<System.Windows.Controls.Primitives.UniformGrid>(KeyboardPanel);
            foreach (var g in uniformGrids)
            {
                foreach (var btn in FindVisualChildren<Button>(g))
                {
                    string s = btn.Tag as string;
                    // Only tags that are a single letter change case; digits, symbols and
                    // multi-character tags such as SHIFT are left alone.
                    if (s != null && s.Length == 1 && char.IsLetter(s[0]))
                    {
                        // Tag is rewritten as well as Content, because KbKey_Click inserts the
                        // Tag. With shift on, a key tagged a becomes A in both.
                        string newVal = _kbShifted ? s.ToUpper() : s.ToLower();
                        btn.Content = newVal;
                        btn.Tag = newVal;
                    }
                }
            }
        }

        /// <summary>
        /// Lazy depth-first walk. Each child is yielded before its own descendants, the parent
        /// itself is never yielded, and a null parent yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                // Checks every child against T and recurses into all children regardless, so
                // matches nested at any depth are found.
                if (child is T t) yield return t;
                foreach (var ch in FindVisualChildren<T>(child))
                    yield return ch;
            }
        }

        /// <summary>
        /// Inserts the key's Tag into the remembered field. Buttons without a string Tag do
        /// nothing.
        /// </summary>
        private void KbKey_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                string val = btn.Tag as string;
                if (val != null)
                {
                    if (_focusedInput != null)
                    {
                        int c = _focusedInput.CaretIndex;
                        // Inserts at the caret and moves the caret past the new text. With text
                        // ab, caret 1 and key x, the result is axb with caret 2.
                        _focusedInput.Text = _focusedInput.Text.Insert(c, val);
                        _focusedInput.CaretIndex = c + val.Length;
                        _focusedInput.Focus();
                    }
                    else if (_focusedPassword != null)
                    {
                        // PasswordBox exposes no caret position, so keyboard input always goes to
                        // the end of the password.
                        _focusedPassword.Password += val;
                        _focusedPassword.Focus();
                    }

                    // 自动释放 Shift
                    if (_kbShifted)
                    {
                        _kbShifted = false;
                        // Finds the shift key by its SHIFT tag, resets its colors to theme
                        // brushes, then lowercases the letter keys.
                        var shiftBtn = FindVisualChildren<Button>(KeyboardPanel).FirstOrDefault(b => b.Tag as string == "SHIFT");
                        if (shiftBtn != null)
                        {
                            shiftBtn.Background = TalraNix.Client.WPF.Themes.ThemeManager.Brush("SubtleBg");
                            shiftBtn.Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextPrimary");
                        }
                        UpdateKeyboardCase();
                    }
                }
            }
        }

        private void KbBackspace_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the character before the caret. With the caret at 0 nothing is removed from
            // the text box, because the password branch runs only when a password box is the
            // target.
            if (_focusedInput != null && _focusedInput.CaretIndex > 0)
            {
                int c = _focusedInput.CaretIndex;
                _focusedInput.Text = _focusedInput.Text.Remove(c - 1, 1);
                _focusedInput.CaretIndex = c - 1;
                _focusedInput.Focus();
            }
            else if (_focusedPassword != null && _focusedPassword.Password.Length > 0)
            {
                // Drops the last password character, matching the append-only input above.
                _focusedPassword.Password = _focusedPassword.Password.Substring(0, _focusedPassword.Password.Length - 1);
                _focusedPassword.Focus();
            }
        }

        /// <summary>
        /// Clears whichever field is the current keyboard target and keeps focus there.
        /// </summary>
        private void KbClear_Click(object sender, RoutedEventArgs e)
        {
            if (_focusedInput != null)
            {
                _focusedInput.Text = "";
                _focusedInput.CaretIndex = 0;
                _focusedInput.Focus();
            }
            else if (_focusedPassword != null)
            {
                _focusedPassword.Password = "";
                _focusedPassword.Focus();
            }
        }

        /// <summary>
        /// Timer entry point. It is not awaited, and it never waits for the gate, so overlapping
        /// ticks are simply skipped.
        /// </summary>
        private void CheckApiStatus(object state)
        {
            // 首次亮灯之前照常显示进度；之后的定时探测转为后台静默重试
            ProbeServerAsync(false, quiet: _linkAnnounced);
        }

        /// <param name="wait">true：等检测通道空出来再探（点「连接/登录」以本次为准）；
        ///   false：通道正忙就跳过（页面加载与切换不该为重叠探测操心）。</param>
        /// <param name="quiet">true：后台静默重试，不扰动当前亮灯。</param>
        private async System.Threading.Tasks.Task ProbeServerAsync(bool wait, bool quiet = false)
        {
            // With wait true the caller queues behind any running probe, so a button click sees a
            // fresh result. With wait false, Wait(0) tests the gate without blocking, and a busy
            // gate drops this call.
            if (wait) await _probeGate.WaitAsync(); else if (!_probeGate.Wait(0)) return;
            // Only a visible probe marks the light as announced. That is what switches later timer
            // ticks to quiet mode.
            if (!quiet) _linkAnnounced = true;
            try
            {
                if (!quiet) ShowLinkProgress("正在连接…", "");
                // The progress callback updates only the detail line, and only for non-quiet
                // probes. Quiet retries never show amber.
                var r = await LinkProbe.RunAsync(detail => { if (!quiet) ShowLinkProgress(null, detail); });
                // 中转模式下探测成功即视为已验证，显示账号密码区
                if (r.Ok && ConnectionConfig.Instance.RelayEnabled)
                {
                    _relayVerified = true;
                    RunOnUi(() => UpdateCredentialsVisibility());
                }
                bool ok = r.Ok;
                string headline = r.Headline, detail = r.Detail;
                Version serverVer = null;
                // A missing or unparsable version leaves serverVer null, which skips the
                // minimum-version check. A parsed 4.0.9 is below 4.1.0, so the result is shown as
                // a failure with an upgrade headline.
                if (!string.IsNullOrEmpty(r.Version)) Version.TryParse(r.Version, out serverVer);
                if (r.Ok && serverVer != null && serverVer < MinServerVersion)
                {
                    ok = false;
                    headline = $"服务端 {r.Version} 过低，请先升级服务端";
                }
                // 后台静默重试：与当前亮灯相同就不碰 UI。
                // quiet 单次失败视为闪断：只有连续两次都失败才把亮灯降级。
                if (quiet && _linkUiOk && ok) { _linkMisses = 0; return; }
                if (quiet && _linkUiOk && !ok)
                {
                    _linkMisses++;
                    if (_linkMisses < 2) return;
                }
                // While red, a quiet failure with the same headline leaves the UI untouched. A
                // different headline, such as unreachable turning into version too old, is shown
                // immediately.
                if (quiet && !_linkUiOk && !ok && headline == _linkUiHeadline) return;
                _linkMisses = 0;
                // Records what is now on screen, so the next quiet probe can compare against it.
                _linkUiOk = ok; _linkUiHeadline = headline ?? "";
                ShowLinkResult(ok, headline, detail);
            }
            catch (Exception ex)
            {
                // 静默重试同样容忍一次闪断
                if (quiet && _linkUiOk)
                {
                    // An exception during a quiet probe while green counts as one miss, the same
                    // as a failed result, so a single thrown error does not flip the light.
                    _linkMisses++;
                    if (_linkMisses < 2) return;
                }
                // The headline stored here matches the one shown, so repeated identical exceptions
                // while red are filtered by the headline check on later quiet probes.
                _linkUiOk = false; _linkUiHeadline = "未连接";
                ShowLinkResult(false, "未连接", "探测中断：" + ex.Message);
            }
            finally { try { _probeGate.Release(); } catch { } }
        }

        /// <summary>
        /// A null headline means only the detail line changes, and a null detail leaves the detail
        /// line unchanged. Setting a headline also turns the dot amber.
        /// </summary>
        private void ShowLinkProgress(string headline, string detail)
        {
            RunOnUi(() =>
            {
                if (headline != null && StatusText != null)
                {
                    StatusText.Text = headline;
                    StatusText.ToolTip = headline;
                    StatusText.Foreground = new SolidColorBrush(TalraNix.Client.WPF.Themes.ThemeManager.ColorOf("TextSecondary"));
                    if (StatusDot != null)
                        StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
                }
                SetLinkDetail(detail);
            });
        }

        private void SetLinkDetail(string detail)
        {
            // A null detail is a no-op. ShowLinkResult passes an empty string instead, so a final
            // result always replaces the progress text.
            if (detail == null || StatusDetail == null) return;
            StatusDetail.Text = detail;
            StatusDetail.ToolTip = detail;
            // 探测进度会更新，随最新一条滚到底方便看「卡在哪」
            try { StatusDetailScroll?.ScrollToEnd(); } catch { }
        }

        /// <summary>
        /// Paints the final state on the UI thread, then decides on the offline entry and the
        /// server identity line.
        /// </summary>
        private void ShowLinkResult(bool ok, string headline, string detail)
        {
            RunOnUi(() =>
            {
                if (StatusText != null)
                {
                    StatusText.Text = headline ?? "";
                    StatusText.ToolTip = headline ?? "";
                    StatusText.Foreground = new SolidColorBrush(ok ? Colors.Green : Color.FromRgb(0xEF, 0x44, 0x44));
                }
                SetLinkDetail(detail ?? "");
                if (StatusDot != null)
                    StatusDot.Fill = new SolidColorBrush(ok ? Colors.Green : Color.FromRgb(0xEF, 0x44, 0x44));

                // 连不上时：仅纯收银客户端且本机有离线账号和离线数据，才显示离线登录入口。
                try
                {
                    // The offline entry appears only when the link failed, the install is
                    // cashier-only, and both a cached account and offline data exist. On success,
                    // or on a full install, it is hidden.
                    if (!ok && ClientInstallMode.IsCashierOnly)
                    {
                        OfflineStore.Init();
                        // With no cached account or no offline data, the panel keeps its previous
                        // visibility and no hint is added.
                        if (OfflineStore.HasAnyAccount() && OfflineSyncService.HasOfflineData)
                        {
                            OfflinePanel.Visibility = Visibility.Visible;
                            if (StatusDetail != null && string.IsNullOrEmpty(StatusDetail.Text))
                                SetLinkDetail("连不上服务端：可点下方「离线登录（仅收银）」用本机账号继续收银，单据联网后自动上传。");
                        }
                    }
                    else
                        OfflinePanel.Visibility = Visibility.Collapsed;
                }
                catch { }
            });
            // 连通后补一行服务端身份（门店名 / 商户名）；连不上的情况下身份请求必败，直接静默
            if (ok) ShowServerIdentityAsync();
        }

        // 探测成功后只补一行身份显示，不影响真相判定。只读，任何字段缺失都安静降级。
        private int _serverInfoSeq;
        /// <summary>
        /// Best-effort identity lookup after a successful probe. It writes into the merchant
        /// preview line and swallows every failure.
        /// </summary>
        private async System.Threading.Tasks.Task ShowServerIdentityAsync()
        {
            // The sequence number discards stale replies. If two successful probes start lookups 1
            // and 2 and reply 1 arrives last, it sees seq 1 against 2 and is dropped.
            int seq = ++_serverInfoSeq;
            try
            {
                string json = await ApiHelper.GetAsync("/api/system/info", 6000);
                if (seq != _serverInfoSeq) return;
                var data = JObject.Parse(json);
                string merchant = (data.Value<string>("merchantName") ?? "").Trim();
                string store    = (data.Value<string>("storeName")    ?? "").Trim();
                string custId   = (data.Value<string>("customer_id")  ?? "").Trim();
                // Nothing is shown unless at least a merchant name or a store name is present.
                if (merchant.Length == 0 && store.Length == 0) return;
                // 商户名在前，附商户号与门店名
                string line = merchant;
                // Example: merchant A, id 123456789 and store B give the merchant name, the id in
                // brackets, then a separator and the store name.
                if (custId.Length > 0) line += "（商户号 " + custId + "）";
                if (store.Length > 0) line += "  ｜  门店：" + store;
                SetMerchantPreviewText(line, true);
            }
            catch { /* 老版服务端没有该接口：静默 */ }
        }

        /// <summary>
        /// Runs inline when already on the UI thread; otherwise it queues the action asynchronously
        /// without waiting. Exceptions from an inline run, or from queuing, are swallowed.
        /// </summary>
        private void RunOnUi(Action action)
        {
            try
            {
                if (this.Dispatcher.CheckAccess()) action();
                else this.Dispatcher.BeginInvoke(action);
            }
            catch { }
        }

        private void ConnMode_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early if the mode buttons raise this event while the XAML is still loading
            // and later named elements are not yet assigned.
            if (RelayPanel == null) return;
            bool isRelay = BtnModeRelay.IsChecked == true;
            RelayPanel.Visibility = isRelay ? Visibility.Visible : Visibility.Collapsed;
            ApiUrlPanel.Visibility = isRelay ? Visibility.Collapsed : Visibility.Visible;
            if (isRelay)
            {
                // 切到中转：代理已为同一商户注册上则直接视为已验证
                _relayVerified = false;
                var proxy = RelayProxyService.Instance;
                if (proxy.IsRunning && proxy.IsRegistered && proxy.CustomerId == RelayCustomerBox.Text.Trim())
                    _relayVerified = true;
                UpdateCredentialsVisibility();
            }
            else if (CredentialsPanel != null)
            {
                // Direct mode never hides the credentials.
                CredentialsPanel.Visibility = Visibility.Visible;
            }
            
            // Each mode switch restarts the merchant-name lookup for the newly selected mode.
            ScheduleMerchantPreview();
        }

        private void BtnConnHelp_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RelayHelpDialog();
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Errors while starting the proxy are shown only when showError is true; otherwise they
        /// are swallowed and callers learn the state by polling IsRunning and IsRegistered.
        /// </summary>
        private void StartRelayProxy(string host, int port, string customerId, bool showError = false)
        {
            try
            {
                RelayProxyService.Instance.Start(host, port, customerId, "probe.example", 9870);
            }
            catch (Exception ex)
            {
                if (showError)
                    ModernMessageBox.Show($"中转代理启动失败：{ex.Message}", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this);
            }
        }

        /// <summary>
        /// Validates the merchant id, saves the config (which also starts the proxy with error
        /// reporting), then polls until the proxy registers or 15 s pass.
        /// </summary>
        private async void VerifyRelay_Click(object sender, RoutedEventArgs e)
        {
            string cid = RelayCustomerBox.Text.Trim();
            if (string.IsNullOrEmpty(cid)) { ModernMessageBox.Show("请填写商户 ID", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this); return; }
            // An input such as a URL or an 8-digit number is rejected here, before any config is
            // saved.
            if (!IsMerchantId(cid)) { ModernMessageBox.Show("商户号是 9 位数字。不要填网址或门店地址。", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this); return; }
            
            // Returns without a message if saving fails, but the checks above have already covered
            // the only failure SaveConnectionConfigFromUi has in relay mode.
            if (!SaveConnectionConfigFromUi(true)) return;
            var btn = sender as Button;
            if (btn != null) { btn.IsEnabled = false; btn.Content = "验证中..."; }
            StatusText.Text = "正在注册中转…";
            StatusText.Foreground = new SolidColorBrush(TalraNix.Client.WPF.Themes.ThemeManager.ColorOf("TextSecondary"));
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
            if (StatusDetail != null) StatusDetail.Text = "本地代理启动后，向中转服务器注册商户。";
            try
            {
                // Thirty polls of 500 ms give the 15 s limit named in the timeout text.
                for (int i = 0; i < 30; i++)
                {
                    await System.Threading.Tasks.Task.Delay(500);
                    var proxy = RelayProxyService.Instance;
                    // Whole seconds waited so far: i = 0 shows 0, i = 1 shows 1, i = 29 shows 15.
                    int s = (i + 1) / 2;
                    if (StatusDetail != null)
                        StatusDetail.Text = proxy.IsRunning
                            ? $"本地代理已启动，已等 {s} 秒，还没注册上中转。"
                            : $"本地代理还没起来，已等 {s} 秒。";
                    // Success needs the proxy both running and registered. The button is
                    // re-enabled by the finally block whichever way the loop ends.
                    if (proxy.IsRunning && proxy.IsRegistered)
                    {
                        _relayVerified = true;
                        UpdateCredentialsVisibility();
                        UsernameBox.Focus();
                        // 注册成功即说明商户存在；查名仅作补充显示。
                        PreviewMerchantNameAsync();
                        // Awaited with wait true, so this probe queues behind any timer probe and
                        // its result is the one shown.
                        await ProbeServerAsync(true);   // 以本次验证为准刷新连接状态
                        return;
                    }
                }
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                StatusText.Text = "中转没注册上";
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                if (StatusDetail != null) StatusDetail.Text = "15 秒内没有注册上中转。请核对商户号，并确认这台电脑能连上中转。";
                ModernMessageBox.Show("中转连接超时，请确认商户 ID 正确且网络正常", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this);
            }
            finally { if (btn != null) { btn.IsEnabled = true; btn.Content = "验证并连接"; } }
        }

        /// <summary>
        /// Single place that decides credential visibility from the mode buttons and
        /// _relayVerified.
        /// </summary>
        private void UpdateCredentialsVisibility()
        {
            if (CredentialsPanel == null) return;
            // 直接 API：账号密码常驻；中转：须先验证并连接
            if (BtnModeRelay.IsChecked != true)
                CredentialsPanel.Visibility = Visibility.Visible;
            else
                CredentialsPanel.Visibility = _relayVerified ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Exactly nine ASCII digits. For example, 12345678 (eight) and 12345678a fail, and
        /// full-width digits fail too because the check compares against '0' and '9'.
        /// </summary>
        private static bool IsMerchantId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length != 9) return false;
            for (int i = 0; i < id.Length; i++) if (id[i] < '0' || id[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Debounce timer and sequence counter for the merchant-name preview. The counter lets a
        /// newer lookup cancel the effect of an older one.
        /// </summary>
        private DispatcherTimer _merchantPreviewTimer;
        private int _merchantPreviewSeq;

        private void InitMerchantPreview()
        {
            // The 800 ms timer is restarted on each keystroke, so typing 1234 quickly runs one
            // lookup 800 ms after the last key. The Tick handler stops the timer so it fires once.
            _merchantPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            _merchantPreviewTimer.Tick += (s, e) =>
            {
                _merchantPreviewTimer.Stop();
                PreviewMerchantNameAsync();
            };
            // Both boxes feed the same debounce, whichever mode is active. The lookup itself reads
            // the current mode when it runs.
            ServerUrlBox.TextChanged += (s, e) => ScheduleMerchantPreview();
            RelayCustomerBox.TextChanged += (s, e) => ScheduleMerchantPreview();
        }

        /// <summary>
        /// Shows a pending message at once, then restarts the debounce. Calling Stop before Start
        /// resets the interval even when the timer is already running.
        /// </summary>
        private void ScheduleMerchantPreview()
        {
            if (MerchantPreviewPanel == null) return;
            SetMerchantPreviewText("正在查询商户名称…", false);
            _merchantPreviewTimer?.Stop(); _merchantPreviewTimer?.Start();
        }

        /// <summary>联网登录前核对当前服务端的商户号与本机锁定的是否一致。
        /// 本机尚未锁定时以当前服务端为准写入，从下次起即受保护。</summary>
        private async System.Threading.Tasks.Task<bool> VerifyLockedMerchantAsync()
        {
            // If reading the lock fails, locked stays empty and is treated as not yet locked.
            string locked = "";
            try { OfflineStore.Init(); locked = OfflineStore.GetMeta("locked_customer_id", ""); } catch { }
            try
            {
                // GetOnceAsync is used here, where the probe and login paths use GetAsync or
                // PostAsync.
                string json = await ApiHelper.GetOnceAsync("/api/system/merchant-name", 6000);
                string cid = Newtonsoft.Json.Linq.JObject.Parse(json)["data"]?["customerId"]?.ToString() ?? "";
                // A server reply without a customer id lets the login through without touching the
                // lock.
                if (string.IsNullOrEmpty(cid)) return true; // 老服务端取不到，放行
                // First connection: the server's id becomes the lock. Later logins are then
                // compared against it, case-insensitively.
                if (string.IsNullOrEmpty(locked))
                {
                    try { OfflineStore.SetMeta("locked_customer_id", cid); } catch { }
                    return true;
                }
                // On a mismatch the login stops here. Any exception in this block instead returns
                // true and leaves the error to the normal login flow.
                if (!string.Equals(locked, cid, StringComparison.OrdinalIgnoreCase))
                {
                    ModernMessageBox.Show(
                        $"当前连接的商户号（{cid}）与本机锁定的商户号（{locked}）不一致，已拒绝登录。" + "\n\n" +
                        "换商户需要重新安装纯收银客户端。", "商户号不一致", ModernMessageBox.MsgBoxType.Error, owner: this);
                    return false;
                }
                return true;
            }
            catch { return true; } // 连不上服务端由后续登录流程处理
        }

        /// <summary>
        /// Resolves the merchant name for the current mode. In relay mode this can start the proxy,
        /// and a successful answer also counts as relay verification.
        /// </summary>
        private async System.Threading.Tasks.Task PreviewMerchantNameAsync()
        {
            // Every early exit below checks this sequence number, so only the newest lookup may
            // write the preview line.
            int seq = ++_merchantPreviewSeq;
            bool isRelay = BtnModeRelay.IsChecked == true;
            try
            {
                string rawJson;
                if (isRelay)
                {
                    string cid = RelayCustomerBox.Text.Trim();
                    // An invalid id ends the lookup with a hint and no network call.
                    if (!IsMerchantId(cid)) { SetMerchantPreviewText("填写 9 位商户号后显示商户名称", false); return; }
                    var proxyCheck = RelayProxyService.Instance;
                    // The proxy is restarted only if it is not running, not registered, or serving
                    // a different merchant id than the box.
                    if (!proxyCheck.IsRunning || !proxyCheck.IsRegistered || proxyCheck.CustomerId != cid)
                    {
                        SetMerchantPreviewText("正在连接中转查询商户名称…", false);
                        // The lookup always uses the official relay host and port, the same ones
                        // SaveConnectionConfigFromUi writes.
                        StartRelayProxy(ConnectionConfig.OfficialRelayHost, ConnectionConfig.OfficialRelayPort, cid);
                        // Polls up to 20 times at 500 ms (10 s). It stops early once the proxy
                        // registers or a newer lookup has started.
                        for (int i = 0; i < 20 && seq == _merchantPreviewSeq && (!proxyCheck.IsRunning || !proxyCheck.IsRegistered); i++)
                            await System.Threading.Tasks.Task.Delay(500);
                        if (seq != _merchantPreviewSeq) return;
                        if (!proxyCheck.IsRunning || !proxyCheck.IsRegistered)
                        {
                            SetMerchantPreviewText("还没连上中转，请核对商户号或网络", false);
                            return;
                        }
                    }
                    // In relay mode the relative path goes through the proxy; the direct branch
                    // builds a full URL from the box instead.
                    rawJson = await ApiHelper.GetOnceAsync("/api/system/merchant-name", 6000);
                }
                else
                {
                    string baseUrl = ServerUrlBox.Text.Trim();
                    if (baseUrl.Length < 4) { SetMerchantPreviewText("填写服务端地址后显示商户名称", false); return; }
                    // A scheme is added only for the request; the box text itself is left as
                    // typed, unlike in SaveConnectionConfigFromUi.
                    if (!baseUrl.StartsWith("http://") && !baseUrl.StartsWith("https://")) baseUrl = "http://" + baseUrl;
                    rawJson = await ApiHelper.GetOnceAsync(baseUrl + "/api/system/merchant-name", 6000);
                }
                // Re-checked after the await, because the user may have typed again while the
                // request was in flight.
                if (seq != _merchantPreviewSeq) return;
                var json = Newtonsoft.Json.Linq.JObject.Parse(rawJson);
                string name = json["data"]?["merchantName"]?.ToString() ?? "";
                string displayCustomerId = json["data"]?["customerId"]?.ToString() ?? "";
                // The name is shown only when success is true and the name is non-empty. Otherwise
                // a generic not-found hint appears.
                if (json["success"]?.Value<bool>() == true && !string.IsNullOrEmpty(name))
                {
                    string line = $"商户名称：{name}";
                    if (!string.IsNullOrEmpty(displayCustomerId))
                        line += $"（商户号 {displayCustomerId}）";
                    SetMerchantPreviewText(line, true);
                    if (isRelay) { _relayVerified = true; UpdateCredentialsVisibility(); }  // 这是一次中转往返成功，就当作验证通过
                }
                else SetMerchantPreviewText("没取到商户名称，请检查地址/商户号是否正确", false);
            }
            catch
            {
                // Failures of stale lookups are dropped as well, so an old error cannot overwrite
                // a newer result.
                if (seq != _merchantPreviewSeq) return;
                SetMerchantPreviewText(isRelay ? "没连上中转，请核对商户号或网络" : "没连上服务端，请检查地址", false);
            }
        }

        /// <summary>
        /// Marshaled to the UI thread because lookups can finish off it. Green text marks a
        /// confirmed result, and the theme's secondary text color marks hints.
        /// </summary>
        private void SetMerchantPreviewText(string text, bool ok)
        {
            RunOnUi(() =>
            {
                if (MerchantPreviewPanel == null) return;
                MerchantPreviewPanel.Visibility = Visibility.Visible;
                MerchantPreviewText.Text = text;
                MerchantPreviewText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(0x16, 0xA3, 0x4A) : TalraNix.Client.WPF.Themes.ThemeManager.ColorOf("TextSecondary"));
            });
        }

        /// <summary>
        /// Returns false only in relay mode with an invalid merchant id, and in that case nothing
        /// is saved. Direct mode always saves and returns true.
        /// </summary>
        private bool SaveConnectionConfigFromUi(bool showRelayError)
        {
            var cfg = ConnectionConfig.Instance;
            if (BtnModeRelay.IsChecked == true)
            {
                string cid = RelayCustomerBox.Text.Trim();
                if (!IsMerchantId(cid)) return false;
                cfg.RelayCustomerId = cid;
                cfg.RelayEnabled = true;
                // Relay host and port are always reset to the official values, whatever was stored
                // before.
                cfg.RelayHost = ConnectionConfig.OfficialRelayHost;
                cfg.RelayPort = ConnectionConfig.OfficialRelayPort;
                cfg.Save();
                // showRelayError is passed through, so the verify and connect buttons report proxy
                // start failures while login does not.
                StartRelayProxy(cfg.RelayHost, cfg.RelayPort, cfg.RelayCustomerId, showRelayError);
            }
            else
            {
                string url = ServerUrlBox.Text.Trim();
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                { url = "http://" + url; ServerUrlBox.Text = url; }
                cfg.ServerUrl = url;
                cfg.RelayEnabled = false;
                cfg.Save();
                // Leaving relay mode stops the proxy.
                RelayProxyService.Instance.Stop();
            }
            return true;
        }

        /// <summary>
        /// Saves the settings and runs a probe that waits its turn. The button stays disabled until
        /// that probe has finished and painted its result.
        /// </summary>
        private async void ApplyConfig_Click(object sender, RoutedEventArgs e)
        {
            // This check reads the server URL box in either mode.
            if (string.IsNullOrWhiteSpace(ServerUrlBox.Text)) { ModernMessageBox.Show("请填写服务端地址", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this); return; }
            if (!SaveConnectionConfigFromUi(true)) return;

            var btn = sender as Button;
            if (btn != null) { btn.IsEnabled = false; btn.Content = "检测中..."; }
            StatusText.Text = "正在检测服务端...";
            StatusText.Foreground = new SolidColorBrush(TalraNix.Client.WPF.Themes.ThemeManager.ColorOf("TextSecondary"));
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));

            try
            {
                // wait is true, so a running timer probe finishes first and this probe's result is
                // the one shown.
                await ProbeServerAsync(true);   // 连接按钮以本次检测为准
            }
            finally
            {
                if (btn != null) { btn.IsEnabled = true; btn.Content = "连接"; }
            }
        }

        // ─────────────── 记住我 ───────────────

        private void LoadRememberedCredentials()
        {
            // Any failure while loading remembered credentials leaves the fields empty and the
            // checkbox unchanged.
            try
            {
                if (LoginRemember.TryLoad(out var remUser, out var remPass))
                {
                    UsernameBox.Text = remUser;
                    PasswordBox.Password = remPass;
                    ChkRemember.IsChecked = true;
                }
            }
            catch { }
        }

        private void ChkRemember_Click(object sender, RoutedEventArgs e)
        {
            // Unchecking forgets stored credentials at once. Checking stores nothing until the
            // next successful login.
            if (ChkRemember.IsChecked != true) LoginRemember.Clear();
        }

        /// <summary>
        /// Flow: validate, save settings, try the quick offline path if the light is not green,
        /// check the merchant lock on cashier-only installs, wait for the relay, post the login,
        /// fill the session, then close the dialog.
        /// </summary>
        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password.Trim();
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            { ModernMessageBox.Show("请输入用户名和密码", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this); return; }

            // The only way saving fails is an invalid merchant id in relay mode, hence the
            // merchant-id message.
            if (!SaveConnectionConfigFromUi(false)) { ModernMessageBox.Show("请填写商户 ID", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this); return; }
            // 最近探测未连通时先试快速离线通道（内部会用短超时再探一次服务端）
            if (!_linkUiOk)
            {
                // Skipped while the light is green. When it returns true the offline login has
                // already closed the dialog.
                if (await TryQuickOfflineLoginAsync(username, password)) return;
            }

            // 纯收银客户端：连当前服务端前先核对商户号（防换商户误连）
            if (ClientInstallMode.IsCashierOnly && !await VerifyLockedMerchantAsync()) return;

            try
            {
                LoginBtn.IsEnabled = false;
                LoginBtn.Content = "登录中...";
                Mouse.OverrideCursor = Cursors.Wait;

                if (ConnectionConfig.Instance.RelayEnabled)
                {
                    var proxy = RelayProxyService.Instance;
                    // Waits at most 16 × 500 ms (8 s) for the proxy to register, and not at all if
                    // it already has.
                    for (int i = 0; i < 16 && (!proxy.IsRunning || !proxy.IsRegistered); i++)
                        await System.Threading.Tasks.Task.Delay(500);
                    // This early return still runs the finally block, so the button and cursor are
                    // restored.
                    if (!proxy.IsRegistered)
                    {
                        ModernMessageBox.Show("中转还没注册上。请核对商户号，或先点「验证并连接」。", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this);
                        return;
                    }
                }

                var body = new { username, password };
                // 中转模式多一跳，登录超时放宽到 15 秒
                int loginTimeout = ConnectionConfig.Instance.RelayEnabled ? 15000 : 5000;
                // Uses a 15 s timeout in relay mode and 5 s for a direct connection.
                string result = await ApiHelper.PostAsync("/api/auth/login", body, loginTimeout);
                var json = JObject.Parse(result);

                // Anything other than success true is a failed login. The server's message is
                // shown when present, and the password is cleared for a retry.
                if (json.Value<bool?>("success") != true)
                {
                    ModernMessageBox.Show(json.Value<string>("message") ?? "用户名或密码错误", "登录失败", ModernMessageBox.MsgBoxType.Warning, owner: this);
                    PasswordBox.Password = "";
                    PasswordBox.Focus();
                    return;
                }

                // Missing fields fall back to the typed username, role cashier, and user id 0.
                LoggedInUser = json.Value<string>("displayName") ?? username;
                LoggedInRole = json.Value<string>("role") ?? "cashier";
                LoggedInUserId = json.Value<int?>("userId") ?? 0;

                // 清除 → 注入当前用户的会话
                CurrentSession.UserId = LoggedInUserId;
                // A missing token leaves an empty session id.
                CurrentSession.SessionId = json.Value<string>("sessionToken") ?? "";
                CurrentSession.Username = username;
                CurrentSession.DisplayName = LoggedInUser;
                CurrentSession.Role = LoggedInRole;

                int storeId = json.Value<int?>("storeId") ?? 0;
                CurrentSession.StoreId = storeId;
                CurrentSession.StoreName = json.Value<string>("storeName") ?? "";
                CurrentSession.StorePhone = json.Value<string>("storePhone") ?? "";
                CurrentSession.CustomerId = json.Value<string>("customerId") ?? "";
                var storeArr = json["allowedStoreIds"] as JArray;
                // Store ids of 0 or below are dropped. For example, [3, 5, 0] becomes [3, 5]; a
                // missing array gives an empty list.
                CurrentSession.AllowedStoreIds = storeArr != null ? storeArr.Select(t => t.Value<int>()).Where(v => v > 0).ToList() : new List<int>();
                var viewArr = json["viewStoreIds"] as JArray;
                var orderArr = json["orderStoreIds"] as JArray;
                // When neither viewStoreIds nor orderStoreIds is in the reply, both copy the
                // allowed list. If only one is present, the missing one becomes empty. For
                // example, only viewStoreIds [3] gives view [3] and order [].
                CurrentSession.ViewStoreIds = viewArr != null
                    ? viewArr.Select(t => t.Value<int>()).Where(v => v > 0).ToList()
                    : (json.Property("viewStoreIds") == null && json.Property("orderStoreIds") == null
                        ? new List<int>(CurrentSession.AllowedStoreIds) : new List<int>());
                CurrentSession.OrderStoreIds = orderArr != null
                    ? orderArr.Select(t => t.Value<int>()).Where(v => v > 0).ToList()
                    : (json.Property("viewStoreIds") == null && json.Property("orderStoreIds") == null
                        ? new List<int>(CurrentSession.AllowedStoreIds) : new List<int>());

                // 纯收银客户端：把这次登录成功的账号缓存下来，下次没法联网也能用本机账号离线收银
                if (ClientInstallMode.IsCashierOnly)
                {
                    try
                    {
                        // The cached account later lets OfflineLoginBtn_Click and
                        // TryQuickOfflineLoginAsync sign in without the server. A failure to cache
                        // does not block the online login.
                        OfflineStore.Init();
                        OfflineStore.SaveAccount(username, password, LoggedInUser, LoggedInRole,
                            LoggedInUserId, storeId, CurrentSession.StoreName, CurrentSession.StorePhone, CurrentSession.CustomerId);
                    }
                    catch { }
                }

                // 只要真连上了服务端就退出离线模式（不需要用户点任何解除按钮）
                OfflineMode.Exit();

                // Credentials are stored only after a successful login, and cleared when the box
                // is unchecked.
                if (ChkRemember.IsChecked == true) LoginRemember.Save(username, password);
                else LoginRemember.Clear();

                _loginSucceeded = true;
                // The timer is stopped before closing, so no probe starts against the closing
                // window.
                _statusTimer?.Dispose();
                _statusTimer = null;
                // Setting DialogResult on a window shown with ShowDialog closes it and returns
                // true to the caller.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                // Connection errors are recognized by a fixed phrase in the exception text and
                // reworded for relay or direct mode. Other messages are shown as they are.
                string msg = ConnectionConfig.Instance.RelayEnabled
                    ? (ex.Message.Contains("无法连接服务器") ? "无法连接门店服务端，请检查中转连接（中转未连接或门店离线）" : ex.Message)
                    : (ex.Message.Contains("无法连接服务器") ? "无法连接服务端，请检查服务端是否启动" : ex.Message);
                StatusText.Text = "未连接";
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                if (StatusDetail != null) StatusDetail.Text = msg;

                bool cashierOnly = ClientInstallMode.IsCashierOnly;
                bool offlineOK = false;
                // An exception while checking offline readiness leaves offlineOK false.
                try { OfflineStore.Init(); offlineOK = cashierOnly && OfflineStore.HasAnyAccount() && OfflineSyncService.HasOfflineData; } catch { }

                // Three outcomes: a ready offline setup shows the panel and points to it; a full
                // install shows the plain message; a cashier-only install without offline data
                // asks for one online login first.
                if (offlineOK)
                {
                    // 缓存过本机账号 + 门店离线商品数据 → 直接点「离线登录」：
                    // 单据会存到本机，联网后自动上传
                    OfflinePanel.Visibility = Visibility.Visible;
                    ModernMessageBox.Show($"{msg}\n\n可以点下方「离线登录（仅收银）」继续收银，单据会存在本机，联网后自动上传。", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this);
                }
                else if (!cashierOnly)
                {
                    ModernMessageBox.Show(msg, "提示", ModernMessageBox.MsgBoxType.Warning, owner: this);
                }
                else
                {
                    ModernMessageBox.Show(msg + "\n\n本机还没有离线数据，请先联网登录一次（联网登录后会自动下载离线数据）。", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this);
                }
            }
            finally
            {
                // After a success the button stays disabled, because the window is closing. The
                // cursor override is always cleared.
                if (!_loginSucceeded) { LoginBtn.IsEnabled = true; LoginBtn.Content = "登 录"; }
                Mouse.OverrideCursor = null;
            }
        }

        // ─── 离线登录 ──────────────────────────────
        // 用本机缓存的账号密码登录，只做本机收银，不连服务端。

        /// <summary>用户主动点「离线登录」。</summary>
        private void OfflineLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            // A silent no-op on anything but a cashier-only install.
            if (!ClientInstallMode.IsCashierOnly) return;
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password.Trim();
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            { ModernMessageBox.Show("请输入用户名和密码", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this); return; }

            // 先按界面保存连接配置，离线模式不沿用旧的连接设置。
            if (!SaveConnectionConfigFromUi(false)) { ModernMessageBox.Show("请填写商户 ID", "提示", ModernMessageBox.MsgBoxType.Warning, owner: this); return; }
            try
            {
                OfflineStore.Init();
                // A null result covers both an unknown account and a wrong password.
                var acc = OfflineStore.VerifyAccount(username, password);
                if (acc == null)
                {
                    ModernMessageBox.Show("本机没有这个账号的离线凭据，或密码不正确。\n请先用这个账号联网登录一次，之后再断网就能离线收银。",
                        "无法离线登录", ModernMessageBox.MsgBoxType.Warning, owner: this);
                    return;
                }
                // 账号凭据只能证明“这里是谁”，还不能证明“这里能离线收什么”。
                // 如果旧缓存没保存门店，或者 POS 从未成功下载过商品包，就必须先联网登录一次补齐，不能进入一个 0 商品离线页。
                if (!IsOfflineAccountComplete(acc))
                {
                    ModernMessageBox.Show("本机离线凭据不完整（缺门店或账号名），不能离线收银。\n请先联网登录一次，系统会重新保存完整凭据。",
                        "无法离线登录", ModernMessageBox.MsgBoxType.Warning, owner: this);
                    return;
                }
                // Checked after the account, so an incomplete account is reported before missing
                // offline data.
                if (!OfflineSyncService.HasOfflineData)
                {
                    ModernMessageBox.Show("本机还没有离线商品数据。\n请先联网登录一次，系统会自动下载离线数据包。",
                        "无法离线登录", ModernMessageBox.MsgBoxType.Warning, owner: this);
                    return;
                }
                // On success this sets DialogResult, which closes the window.
                CompleteOfflineLogin(acc, username, password);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("离线登录失败：" + ex.Message, "提示", ModernMessageBox.MsgBoxType.Warning, owner: this);
            }
        }

        /// <summary>
        /// An account can start an offline session only with a positive store id and user id and
        /// non-blank store and display names. A null account fails.
        /// </summary>
        private static bool IsOfflineAccountComplete(OfflineStore.OfflineAccount acc)
        {
            return acc != null
                && acc.StoreId > 0
                && acc.UserId > 0
                && !string.IsNullOrWhiteSpace(acc.StoreName)
                && !string.IsNullOrWhiteSpace(acc.DisplayName);
        }

        /// <summary>
        /// Shared tail of both offline paths. It fills the same session fields as the online login
        /// and closes the dialog.
        /// </summary>
        private void CompleteOfflineLogin(OfflineStore.OfflineAccount acc, string username, string password)
        {
            LoggedInUser = acc.DisplayName;
            LoggedInRole = acc.Role;
            LoggedInUserId = acc.UserId;
            CurrentSession.UserId = acc.UserId;
            CurrentSession.Username = acc.Username;
            CurrentSession.DisplayName = acc.DisplayName;
            CurrentSession.Role = acc.Role;
            CurrentSession.StoreId = acc.StoreId;
            CurrentSession.StoreName = acc.StoreName;
            CurrentSession.StorePhone = acc.StorePhone;
            CurrentSession.CustomerId = acc.CustomerId;
            // Offline sessions get empty store lists instead of the server-provided ones.
            CurrentSession.AllowedStoreIds = new List<int>();
            CurrentSession.ViewStoreIds = new List<int>();
            CurrentSession.OrderStoreIds = new List<int>();
            // No session token exists offline.
            CurrentSession.SessionId = "";

            // Enters offline mode, the counterpart of the OfflineMode.Exit call made after an
            // online login.
            OfflineMode.Enter("连不上服务端，已进入离线模式");

            if (ChkRemember.IsChecked == true) LoginRemember.Save(username, password);
            else LoginRemember.Clear();

            _loginSucceeded = true;
            _statusTimer?.Dispose();
            _statusTimer = null;
            this.DialogResult = true;
        }

        /// <summary>最近探测未连通时的快速通道：纯收银客户端本机有离线账号和离线数据时，
        /// 先用短超时再探一次服务端；仍连不上就用本机账号离线进入。</summary>
        private async System.Threading.Tasks.Task<bool> TryQuickOfflineLoginAsync(string username, string password)
        {
            try
            {
                // Returns false without probing unless the install is cashier-only and both a
                // cached account and offline data exist.
                if (!ClientInstallMode.IsCashierOnly) return false;
                OfflineStore.Init();
                if (!OfflineStore.HasAnyAccount() || !OfflineSyncService.HasOfflineData) return false;
                // 用更短的探测超时，避免连不上时卡住
                await ApiHelper.GetAsync("/api/system/version", 1500);
                // The 1.5 s probe succeeded, so the caller goes on with the normal online login.
                // Any exception in this block, including the probe failing or timing out, leads to
                // the offline attempt below.
                return false; // 走到这里说明服务端通，走正常登录流程
            }
            catch { }

            // 服务端连不上（或探测失败）→ 用本机离线账号登录。
            StatusText.Text = "离线登录中…";
            // The amber offline text stays on screen even when this method then returns false and
            // the online login continues.
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
            try
            {
                // A wrong password or unknown account returns false, and the caller then tries the
                // server.
                var acc = OfflineStore.VerifyAccount(username, password);
                if (acc == null)
                    return false; // 密码不对/本机无该账号：回退去常规登录处理（走服务端）

                if (!IsOfflineAccountComplete(acc))
                {
                    // 凭据在但不完整（缺门店或账号名）：放行让登录流程联网补齐，而不是错误显示商品为 0
                    return false;
                }

                CompleteOfflineLogin(acc, username, password);
                return true;
            }
            catch { return false; }
        }

        // 纯收银客户端隐藏了主菜单「检查更新」，在登录界面给一个入口。
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Checks the production channel, asks for confirmation, then runs the in-app updater
            // and falls back to the standalone updater if that throws.
            try
            {
                BtnUpdate.IsEnabled = false;
                var service = new UpdateService();
                var r = await service.CheckUpdateAsync(UpdateChannel.Production, "");
                // A null result is treated the same as no update.
                if (r == null || !r.HasUpdate)
                {
                    ModernMessageBox.Show("当前已是最新版本", "提示", ModernMessageBox.MsgBoxType.Info, owner: this);
                    return;
                }
                // 先打开弹框看升级摘要，让用户确认再升级
                if (!new UpdateNoticeWindow(r, null) { Owner = this }.ShowDialog().GetValueOrDefault())
                {
                    BtnUpdate.IsEnabled = true;
                    return;
                }
                // 进度窗失败时改用独立升级程序
                try
                {
                    // Runs modally. Only an exception from this window triggers the fallback.
                    new UpdateProgressWindow(r.DownloadUrl, r.RemoteVersion, r.UpdateDescription, r.FileSize) { Owner = this }.ShowDialog();
                }
                catch (Exception)
                {
                    StartFallbackUpdate(r.DownloadUrl, r.RemoteVersion);
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("检查更新失败：" + ex.Message, "客户端", ModernMessageBox.MsgBoxType.Error, owner: this);
            }
            finally
            {
                BtnUpdate.IsEnabled = true;
            }
        }

        /// <summary>应用内升级失败的逃生口：调用独立升级程序</summary>
        private void StartFallbackUpdate(string downloadUrl, string version)
        {
            try
            {
                // The fallback needs the updater executable in an Updater folder next to the
                // application.
                string exePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater", "talranix.Updater.exe");
                if (!System.IO.File.Exists(exePath))
                {
                    ModernMessageBox.Show("未找到升级程序，请手动下载升级包：\n" + downloadUrl, "客户端", ModernMessageBox.MsgBoxType.Info, owner: this);
                    // Only absolute http or https URLs are handed to Process.Start, so other
                    // schemes and local paths are never launched.
                    if (IsWebUrl(downloadUrl)) System.Diagnostics.Process.Start(downloadUrl);
                    return;
                }
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                // The version becomes part of the temporary zip name, for example a file named
                // TalraNix.Client- followed by the version and .zip in the temp folder.
                string tempZip = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TalraNix.Client-" + version + ".zip");
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = QuoteArgument(downloadUrl) + " " + QuoteArgument(tempZip) + " " + QuoteArgument(appDir) + " " + QuoteArgument(version),
                    UseShellExecute = false
                };
                // Passes four quoted arguments in order: download URL, temp zip path, application
                // folder, version.
                System.Diagnostics.Process.Start(psi);
                // The running client shuts down right after the updater process starts.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("备用升级失败：" + ex.Message + "\n\n请手动下载：" + downloadUrl, "客户端", ModernMessageBox.MsgBoxType.Error, owner: this);
                try { if (IsWebUrl(downloadUrl)) System.Diagnostics.Process.Start(downloadUrl); } catch { }
            }
        }

        private static bool IsWebUrl(string url)
        {
            // True only for absolute URIs with an http or https scheme.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        // 按 Windows 命令行规则给参数加引号，内嵌引号与结尾反斜杠都正确转义
        private static string QuoteArgument(string value)
        {
            // Backslashes are counted and not written until the next character shows whether they
            // come before a quote.
            var sb = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\') { backslashes++; continue; }
                // Backslashes before a quote are doubled and one more escapes the quote. For
                // example, x\"y becomes x\\\"y inside the quotes.
                if (ch == '"') sb.Append('\\', backslashes * 2 + 1);
                else sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            // Trailing backslashes come just before the closing quote and are doubled. For
            // example, C:\dir\ becomes "C:\dir\\". A null value gives "".
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Order: record the manual toggle, uncheck auto (its handler then calls SetAuto(false)
        /// only if auto was still on), then flip the current theme.
        /// </summary>
        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e) { TalraNix.Client.WPF.Themes.ThemeManager.NoteManualToggle(); ChkAutoTheme.IsChecked = false; ApplyTheme(!_isDarkMode); }

        private void ChkAutoTheme_Changed(object sender, RoutedEventArgs e)
        {
            bool on = ChkAutoTheme.IsChecked == true;
            // Returns early when the box already matches the manager, as when the constructor or
            // the toggle button sets it, so SetAuto runs only on a real change.
            if (on == TalraNix.Client.WPF.Themes.ThemeManager.AutoEnabled) return;
            TalraNix.Client.WPF.Themes.ThemeManager.SetAuto(on);   // ThemeChanged 会通过 OnGlobalThemeChanged 套用
        }
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => this.WindowState = WindowState.Minimized;
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicit yes exits. The timer is disposed before the application shuts down.
            if (ModernMessageBox.ShowYesNo("确定要退出程序吗？", "退出确认", ModernMessageBox.MsgBoxType.Warning, this) == true)
            { _statusTimer?.Dispose(); _statusTimer = null; Application.Current.Shutdown(); }
        }

        /// <summary>
        /// Enter submits only while the login button is enabled, so a second login cannot start
        /// during a running one.
        /// </summary>
        private void PasswordBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { if (LoginBtn.IsEnabled) LoginBtn_Click(sender, e); e.Handled = true; } }
        /// <summary>
        /// Enter in the username box only moves focus to the password.
        /// </summary>
        private void UsernameBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { PasswordBox.Focus(); e.Handled = true; } }

        #region Login Feedback Module
        /// <summary>
        /// While true, further clicks on submit are ignored until the running request finishes.
        /// </summary>
        private bool _feedbackSubmitting;           // 防重复提交
        private string _feedbackShotBase64;         // 当前待提交的截图 base64
        /// <summary>
        /// Trimmed content of the last successful save. TextChanged and submit compare against it
        /// to tell whether a resubmit is needed.
        /// </summary>
        private string _lastSavedContent;           // 最近一次"保存成功"的反馈内容

        // ───── 站内回信 + 补充说明 ─────
        private int _feedbackTicketId;              // 本页最近一张工单的 id（0 = 还没有）
        /// <summary>
        /// Reply text and reply time from the last ticket, kept so the reply panel can be redrawn
        /// after a follow-up is posted.
        /// </summary>
        private string _feedbackReplyContent;       // 开发人员的回信内容
        private string _feedbackReplyAt;            // 回信时间显示值
        /// <summary>
        /// Once a follow-up has been sent in supplement mode, the submit button just closes the
        /// popup.
        /// </summary>
        private bool _feedbackSupplementMode;       // 开发人员回过信了 → 框里改为写「补充说明」
        private bool _feedbackSupplementSubmitted;

        /// <summary>
        /// Resets all popup state, shows the popup with submit disabled, loads the last ticket for
        /// this user and the login page, then re-enables submit whether or not the load worked.
        /// </summary>
        private async void BtnFeedbackFab_Click(object sender, RoutedEventArgs e)
        {
            // 用户主动点开了，这个动效就不再提醒
            FeedbackFabBreathBegun?.Storyboard.Remove(BtnFeedbackFab);

            string page = "login";
            string label = "登录页";

            // 重置反馈浮层状态
            _lastSavedContent = null;
            _feedbackTicketId = 0;
            _feedbackReplyContent = null;
            _feedbackReplyAt = null;
            _feedbackSupplementMode = false;
            _feedbackSupplementSubmitted = false;
            _feedbackShotBase64 = null;
            ImgFeedbackShot.Source = null;
            FeedbackShotPreview.Visibility = Visibility.Collapsed;
            BtnFeedbackShotDel.Visibility = Visibility.Collapsed;
            BtnFeedbackShot.Content = "📷 添加截图";
            // Called while every reply field is null and the submitted flag is false, so the reply
            // panel is hidden.
            ShowFeedbackReplyPanel(null, null, null);
            TxtFeedbackHint.Text = "把遇到的问题、BUG 或想要的功能写在下面，开发人员会定期查看处理；未处理的这段时间里你可以随时修改。";
            BtnFeedbackPopupSubmit.Content = "提 交";

            TxtFeedbackPopupLocation.Text = "📍 " + label;
            TxtFeedbackPopupContent.Text = "";
            SetFeedbackStatus("正在读取上次内容...");
            // Submit stays disabled during the load, so a submit cannot race the loaded content.
            BtnFeedbackPopupSubmit.IsEnabled = false;
            FeedbackPopupMask.Visibility = Visibility.Visible;

            // Falls back to admin when no session user is set.
            string userName = CurrentSession.Username ?? "admin";
            try
            {
                // 取本页最近一张工单：内容、回信、补充说明都要
                string res = await ApiHelper.GetAsync("/api/cloud/feedback/tickets?user_id=" + Uri.EscapeDataString(userName) + "&page_url=" + Uri.EscapeDataString(page), 10000);
                // An unparsable reply is treated like an empty list. Only the first element is
                // used as the latest ticket.
                JArray arr = null;
                try { arr = JObject.Parse(res)["data"] as JArray; } catch { arr = null; }
                JObject last = (arr != null && arr.Count > 0) ? arr[0] as JObject : null;
                string last0 = last != null ? last.Value<string>("content") : null;
                if (last != null)
                {
                    _feedbackTicketId = last.Value<int?>("id") ?? 0;
                    _feedbackReplyContent = last.Value<string>("reply_content");
                    _feedbackReplyAt = last.Value<string>("reply_at_display");
                    string followupContent = last.Value<string>("followup_content");
                    // Supplement mode needs a reply, plus either no follow-up or a reply time that
                    // sorts after the follow-up time. The display strings are compared ordinally,
                    // so reply 10:05 against follow-up 09:30 turns the mode on.
                    string followupAt = last.Value<string>("followup_at_display");
                    // 开发人员回过信，且信在最后一次补充之后 → 进入「补充说明」模式
                    _feedbackSupplementMode = !string.IsNullOrEmpty(_feedbackReplyContent)
                        && (string.IsNullOrEmpty(followupContent)
                            || string.Compare(_feedbackReplyAt ?? "", followupAt ?? "", StringComparison.Ordinal) > 0);
                    ShowFeedbackReplyPanel(_feedbackReplyContent, _feedbackReplyAt, followupContent);
                    // Shows the saved screenshot of the last ticket, if one can be loaded.
                    await ShowSavedShot(last.Value<string>("screenshot_url"));
                }

                if (_feedbackSupplementMode)
                {
                    TxtFeedbackHint.Text = "开发人员给你留了一条回复（见上方），请把补充说明写在下面的框里，点「提 交 补 充」发送。";
                    BtnFeedbackPopupSubmit.Content = "提 交 补 充";
                    SetFeedbackStatus("开发人员给你留了回复，请写补充说明");
                }
                else if (!string.IsNullOrEmpty(last0))
                {
                    // Setting the text after _lastSavedContent fires TextChanged, which labels the
                    // button close. The status set on the next line then replaces the one
                    // TextChanged wrote.
                    _lastSavedContent = last0;
                    TxtFeedbackPopupContent.Text = last0;
                    SetFeedbackStatus("已带出你在这页上次保存的内容；不改可直接关闭，改完记得点「提 交」重新保存");
                }
                else
                {
                    SetFeedbackStatus("写好后点「提交」保存；处理前可随时回来修改");
                }
            }
            catch
            {
                SetFeedbackStatus("读取上次内容失败，提交不受影响");
            }

            // Runs after both success and failure, and puts the caret at the end of any loaded
            // text.
            BtnFeedbackPopupSubmit.IsEnabled = true;
            TxtFeedbackPopupContent.Focus();
            TxtFeedbackPopupContent.CaretIndex = TxtFeedbackPopupContent.Text.Length;
        }

        private void HideFeedbackPopup()
        {
            FeedbackPopupMask.Visibility = Visibility.Collapsed;
        }

        // ───── 截图 ─────
        private async System.Threading.Tasks.Task ShowSavedShot(string url)
        {
            // An empty URL or an image that fails to load leaves the preview as it was.
            if (string.IsNullOrEmpty(url)) return;
            var bmp = await TalraNix.Client.WPF.Services.FeedbackShotHelper.LoadFromUrlAsync(url);
            if (bmp == null) return;   // 取不到截图：静默不显示
            ImgFeedbackShot.Source = bmp;
            FeedbackShotPreview.Visibility = Visibility.Visible;
            BtnFeedbackShotDel.Visibility = Visibility.Visible;
            BtnFeedbackShot.Content = "📷 重新截图";
        }

        // 登录页没有业务视图：截「整个登录窗」。
        // 截图前先把反馈浮层藏掉，截完再拿回来。
        private async void CaptureFeedbackShot()
        {
            // async void, so every failure is caught here. The catch always brings the popup back
            // and reports the error.
            try
            {
                var win = this;
                // The capture copies screen pixels, so the popup must be hidden first or it would
                // appear in the image.
                FeedbackPopupMask.Visibility = Visibility.Collapsed;   // 截图时先把浮层藏掉，截完再显示
                // Invoking an empty action at Render priority pumps queued work down to that
                // priority before continuing. The delay then gives the hidden popup time to leave
                // the screen.
                Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                await System.Threading.Tasks.Task.Delay(180);          // 等界面重绘
                double sx = 1, sy = 1;
                var presentationSource = PresentationSource.FromVisual(win);
                // TransformToDevice holds the DPI scale, for example 1.5 at 150 percent. Without a
                // presentation source the scale stays 1.
                if (presentationSource != null) { sx = presentationSource.CompositionTarget.TransformToDevice.M11; sy = presentationSource.CompositionTarget.TransformToDevice.M22; }
                // PointToScreen already returns device pixels, so only the size below needs
                // scaling.
                var origin = win.PointToScreen(new Point(0, 0));
                int x = (int)origin.X, y = (int)origin.Y;
                // An 800 x 600 window at scale 1.5 is captured as 1200 x 900 pixels. Each side is
                // at least 1.
                int w = (int)Math.Max(win.ActualWidth * sx, 1), h = (int)Math.Max(win.ActualHeight * sy, 1);
                string shot = null;
                // Capturing and encoding run on a pool thread using only the precomputed numbers,
                // then the result is handed back through the captured variable.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var bmp = new System.Drawing.Bitmap(w, h))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            // Copies whatever is visible on screen in the window's rectangle, so
                            // overlapping windows end up in the image too.
                            g.CopyFromScreen(new System.Drawing.Point(x, y), System.Drawing.Point.Empty, new System.Drawing.Size(w, h));
                        }
                        shot = TalraNix.Client.WPF.Services.FeedbackShotHelper.EncodeToBase64(bmp);
                    }
                });
                _feedbackShotBase64 = shot;
                FeedbackPopupMask.Visibility = Visibility.Visible;
                ImgFeedbackShot.Source = TalraNix.Client.WPF.Services.FeedbackShotHelper.FromBase64(_feedbackShotBase64);
                FeedbackShotPreview.Visibility = Visibility.Visible;
                BtnFeedbackShotDel.Visibility = Visibility.Visible;
                BtnFeedbackShot.Content = "📷 重新截图";
                // Estimates the size from the base64 length. 136,536 characters × 3 / 4 = 102,402
                // bytes, which is shown as 100 KB after integer division by 1024.
                SetFeedbackStatus($"已附加截图（约 {_feedbackShotBase64.Length * 3 / 4 / 1024} KB），会随反馈一起提交");
            }
            catch (Exception ex)
            {
                // The popup is restored even when the capture fails.
                FeedbackPopupMask.Visibility = Visibility.Visible;
                SetFeedbackStatus("截图失败：" + ex.Message, FeedbackDangerColor());
            }
        }

        private void BtnFeedbackShot_Click(object sender, RoutedEventArgs e)
        {
            CaptureFeedbackShot();
        }

        private void BtnFeedbackShotDel_Click(object sender, RoutedEventArgs e)
        {
            _feedbackShotBase64 = null;
            ImgFeedbackShot.Source = null;
            FeedbackShotPreview.Visibility = Visibility.Collapsed;
            BtnFeedbackShotDel.Visibility = Visibility.Collapsed;
            BtnFeedbackShot.Content = "📷 添加截图";
        }

        private void FeedbackPopupMask_MouseDown(object sender, MouseButtonEventArgs e)
        {
            HideFeedbackPopup();
        }

        private void FeedbackPopupCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 阻止点击卡片内部关闭弹窗
            e.Handled = true;
        }

        private void BtnFeedbackPopupClose_Click(object sender, RoutedEventArgs e)
        {
            HideFeedbackPopup();
        }

        /// <summary>
        /// Two modes: in supplement mode the text is posted as a follow-up to the current ticket;
        /// otherwise it is saved as a ticket for the login page.
        /// </summary>
        private async void BtnFeedbackPopupSubmit_Click(object sender, RoutedEventArgs e)
        {
            if (_feedbackSubmitting) return;
            string content = TxtFeedbackPopupContent.Text.Trim();

            // ── 补充说明模式：开发人员回过信，这里写的是补充 ──
            if (_feedbackSupplementMode)
            {
                // After a follow-up has been sent, the button reads close and the click just
                // closes the popup.
                if (_feedbackSupplementSubmitted) { HideFeedbackPopup(); return; }
                if (string.IsNullOrEmpty(content))
                {
                    SetFeedbackStatus("请先写补充说明", FeedbackDangerColor());
                    return;
                }
                _feedbackSubmitting = true;
                BtnFeedbackPopupSubmit.IsEnabled = false;
                SetFeedbackStatus("正在提交...");
                try
                {
                    string userName = CurrentSession.Username ?? "admin";
                    // The follow-up is tied to the ticket id loaded when the popup opened.
                    var body = new Dictionary<string, object>
                    {
                        { "ticket_id", _feedbackTicketId },
                        { "content", content },
                        { "user_id", userName }
                    };
                    string res = await ApiHelper.PostAsync("/api/cloud/feedback/followup", body);
                    var json = res != null ? JObject.Parse(res) : null;
                    if (json != null && json.Value<bool>("success"))
                    {
                        // Marks the follow-up as sent, redraws the reply panel with it, clears the
                        // box and turns the button into close.
                        _feedbackSupplementSubmitted = true;
                        ShowFeedbackReplyPanel(_feedbackReplyContent, _feedbackReplyAt, content);
                        TxtFeedbackHint.Text = "把遇到的问题、BUG 或想要的功能写在下面，开发人员会定期查看处理；未处理的这段时间里你可以随时修改。";
                        TxtFeedbackPopupContent.Text = "";
                        BtnFeedbackPopupSubmit.Content = "关 闭";
                        SetFeedbackStatus("已提交补充，开发人员会继续处理，可以放心关闭", FeedbackSuccessColor());
                    }
                    else
                    {
                        SetFeedbackStatus("提交失败：" + (json != null ? (json.Value<string>("error") ?? "未知错误") : "无响应"), FeedbackDangerColor());
                    }
                }
                catch (Exception ex)
                {
                    SetFeedbackStatus("提交失败：" + ex.Message, FeedbackDangerColor());
                }
                // Reached after success, failure and exceptions alike, so the button and the busy
                // flag are always reset.
                BtnFeedbackPopupSubmit.IsEnabled = true;
                _feedbackSubmitting = false;
                return;
            }

            // Trimmed text equal to the last save closes the popup without posting again.
            if (_lastSavedContent != null && content == _lastSavedContent) { HideFeedbackPopup(); return; }
            if (string.IsNullOrEmpty(content))
            {
                SetFeedbackStatus("请先输入反馈内容", FeedbackDangerColor());
                return;
            }

            _feedbackSubmitting = true;
            BtnFeedbackPopupSubmit.IsEnabled = false;
            // Mentions the attachment size while a screenshot is waiting to be sent.
            SetFeedbackStatus(_feedbackShotBase64 != null ? $"正在提交（含截图约 {_feedbackShotBase64.Length * 3 / 4 / 1024} KB），请稍候..." : "正在提交...");
            try
            {
                string userName = CurrentSession.Username ?? "admin";
                // Display name falls back to the session display name, then an administrator label
                // for admin, then the user name.
                string displayName = string.IsNullOrEmpty(CurrentSession.DisplayName) ? (userName == "admin" ? "管理员" : userName) : CurrentSession.DisplayName;
                var body = new Dictionary<string, object>
                {
                    { "content", content },
                    { "user_id", userName },
                    { "user_name", displayName },
                    { "store_name", CurrentSession.StoreName ?? "" },
                    { "contact_info", CurrentSession.StorePhone ?? "" },
                    { "page_url", "login" },
                    { "page_title", "登录页" },
                    { "screenshot", _feedbackShotBase64 ?? "" }
                };
                // Uses a 60 s timeout, longer than the other calls here; the body includes the
                // base64 screenshot when one is attached.
                string res = await ApiHelper.PostAsync("/api/cloud/feedback/ticket", body, 60000);
                var json = res != null ? JObject.Parse(res) : null;
                if (json != null && json.Value<bool>("success"))
                {
                    // Records the saved text, so later edits can be detected by TextChanged.
                    _lastSavedContent = content;
                    BtnFeedbackPopupSubmit.Content = "关 闭";
                    SetFeedbackStatus("已保存成功，可以放心关闭；处理前随时可以回来修改", FeedbackSuccessColor());
                }
                else
                {
                    SetFeedbackStatus("提交失败：" + (json != null ? (json.Value<string>("error") ?? "未知错误") : "无响应"), FeedbackDangerColor());
                }
            }
            catch (Exception ex)
            {
                SetFeedbackStatus("提交失败：" + ex.Message, FeedbackDangerColor());
            }
            // Runs after every outcome, because the catch above handles all exceptions.
            BtnFeedbackPopupSubmit.IsEnabled = true;
            _feedbackSubmitting = false;
        }

        // ───── 开发人员的回信 ─────
        private void ShowFeedbackReplyPanel(string reply, string replyAt, string followup)
        {
            // The panel also stays visible after a follow-up has been sent, even if the reply text
            // is empty.
            bool hasReply = !string.IsNullOrEmpty(reply) || _feedbackSupplementSubmitted;
            if (!hasReply) { FeedbackReplyPanel.Visibility = Visibility.Collapsed; return; }
            FeedbackReplyPanel.Visibility = Visibility.Visible;
            RunFeedbackReply.Text = reply ?? "";
            TxtFeedbackReplyTime.Text = string.IsNullOrEmpty(replyAt) ? "" : "回复于 " + replyAt;
            TxtFeedbackReplyTime.Visibility = string.IsNullOrEmpty(replyAt) ? Visibility.Collapsed : Visibility.Visible;
            if (!string.IsNullOrEmpty(followup))
            {
                RunFeedbackFollowup.Text = followup;
                TxtFeedbackFollowup.Visibility = Visibility.Visible;
            }
            else
            {
                TxtFeedbackFollowup.Visibility = Visibility.Collapsed;
            }
        }

        private void SetFeedbackStatus(string text, SolidColorBrush color = null)
        {
            TxtFeedbackPopupStatus.Text = text;
            // With no color given, the status uses the TextMuted resource if it exists, otherwise
            // a fixed grey.
            TxtFeedbackPopupStatus.Foreground = color ?? (System.Windows.Media.Brush)(this.TryFindResource("TextMuted") as SolidColorBrush ?? new SolidColorBrush(Color.FromRgb(0x6b, 0x72, 0x80)));
        }

        private static SolidColorBrush FeedbackSuccessColor()
        {
            return new SolidColorBrush(Color.FromRgb(0x16, 0xa3, 0x4a));
        }

        private static SolidColorBrush FeedbackDangerColor()
        {
            return new SolidColorBrush(Color.FromRgb(0xdc, 0x26, 0x26));
        }

        /// <summary>
        /// Keeps the button label and status in step with whether the text still matches the last
        /// save.
        /// </summary>
        private void TxtFeedbackPopupContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 补充说明模式：写了内容后提示发送
            if (_feedbackSupplementMode)
            {
                // After a follow-up has been sent, typing does not change the status.
                if (_feedbackSupplementSubmitted) return;
                if (!string.IsNullOrWhiteSpace(TxtFeedbackPopupContent.Text))
                    SetFeedbackStatus("写好后点「提 交 补 充」发送给开发人员");
                return;
            }

            // 如果之前已保存，且当前内容与保存时不同，提示需要重新保存
            if (_lastSavedContent != null)
            {
                // Compares the trimmed text. Typing then deleting a character returns the label to
                // close; any real change switches it to submit.
                if (TxtFeedbackPopupContent.Text.Trim() == _lastSavedContent)
                {
                    BtnFeedbackPopupSubmit.Content = "关 闭";
                    SetFeedbackStatus("已保存成功，可以放心关闭；处理前随时可以回来修改", FeedbackSuccessColor());
                }
                else
                {
                    BtnFeedbackPopupSubmit.Content = "提 交";
                    SetFeedbackStatus("内容已改动，点「提 交」重新保存");
                }
            }
        }
        #endregion
    }    
}
