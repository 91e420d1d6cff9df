/*
 * Code-behind for the main shell window. The window uses custom chrome with no caption, and hooks
 * Win32 messages so that leaving the minimized state always lands in a maximized window sized to
 * the monitor's work area. The constructor builds the header user panel and branding, and opens
 * the first tab according to the install mode. It also starts the session heartbeat and
 * update-check timers, subscribes to API connectivity, offline-mode and global theme events, then
 * loads menu permissions; Closing and Closed undo those subscriptions and dispose the timers.
 * Theme changes all go through ApplyTheme, which pushes the mode to ThemeManager, to the window's
 * dark-mode properties and to every open tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using HeatCellDecorator = TalraNix.Client.WPF.Controls.HeatCellDecorator;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Shared.Brand;
using System.Printing;
using TalraNix.Shared.Config;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Interop;
using System.Windows.Input;
using System.IO;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Threading;
using System.Reflection;
using Application = System.Windows.Application;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TalraNix.Client.WPF.Views
{
    public partial class MainWindow : Window
    {
        #region 标签页管理

        /// <summary>
        /// Both are stored from the constructor arguments; LoadMenuPermissions compares _role
        /// against "admin" to decide whether permissions are fetched at all.
        /// </summary>
        private string _username;
        private string _role;
        /// <summary>
        /// Open tabs in display order; _activeTab is expected to be one of these entries, and
        /// RefreshCurrentContent uses that identity to pick which tab gets the active style.
        /// </summary>
        private List<TabInfo> _tabs = new List<TabInfo>();
        private TabInfo _activeTab;
        /// <summary>
        /// Nav key currently selected; RefreshCurrentContent rebuilds the submenu for it on theme
        /// change, except when it is "cashier".
        /// </summary>
        private string _activeNav = "dashboard";

        // 意见反馈弹窗：右下角悬浮框版本，独立于 tab 系统。
        private bool _feedbackSubmitting = false;
        /// <summary>
        /// Start as empty strings rather than null.
        /// </summary>
        private string _feedbackSourceUrl   = "";
        private string _feedbackSourceTitle = "";
        private string _feedbackShotBase64;
        // 打开弹窗时的内容快照，关闭时对比，有变化则弹确认
        private string _lastSavedContent = null;

        // ------ 工单状态联动相关 ------
        // 当前弹窗绑定的工单 ID（首次提交后由 server 返回）；0 = 还没提交
        private int _feedbackTicketId = 0;
        // 当前展示中的回复内容（admin reply）；为空代表未收到
        private string _feedbackReplyContent;
        // 当前展示中的回复时间（本地格式化好的字符串，便于直接塞 Run.Text）
        private string _feedbackReplyAt;
        // 补充追问模式：(状态=未解决 / 已回复) 时展开，最多一次
        private bool _feedbackSupplementMode = false;
        private bool _feedbackSupplementSubmitted = false;

        /// <summary>
        /// Starts empty so loops over it are harmless before the constructor replaces it with the
        /// real nav buttons.
        /// </summary>
        private List<Button> _navButtons = new List<Button>();
        private InternetMonitor _internetMonitor;
        private volatile bool _serverConnected = true;  // volatile 防止跨线程读取老缓存
        /// <summary>
        /// DateTime.MinValue means no server failure has been recorded yet.
        /// </summary>
        private DateTime _lastServerFailTime = DateTime.MinValue;
        private string _currentBrandName = "";

        // 菜单权限：null = 全部可见（管理员）
        private HashSet<string> _visibleMenuKeys;
        /// <summary>
        /// The window's own record of the applied mode; the toggle button flips it, and
        /// OnGlobalThemeChanged compares against it to skip re-applying a mode already in effect.
        /// </summary>
        private bool _isDarkMode;
        /// <summary>
        /// Re-entrancy guard for ApplyTheme: if anything it calls leads back into ApplyTheme, the
        /// nested call returns at once instead of recursing.
        /// </summary>
        private bool _isUpdatingTheme;

        // 会话心跳 / 更新检查
        private System.Threading.Timer _sessionHeartbeatTimer;
        /// <summary>
        /// Fires first 24 hours after construction, because the constructor already runs one check
        /// immediately.
        /// </summary>
        private System.Threading.Timer _updateCheckTimer;
        private int _heartbeatConsecutiveFails;
        private int _apiProbeTicks;
        private bool _autoEnterSkipLogged;
        /// <summary>
        /// The other timer, counter and flag fields in this block are not read or written by the
        /// constructor or the theme and permission methods.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _reconnectHideTimer;
        private System.Windows.Threading.DispatcherTimer _reconnectedHideTimer;
        private int _linkProbeBusy;
        private int _sessionExpiredHandled;

        // 公告
        private System.Windows.Threading.DispatcherTimer _announcementTimer;
        private int _unreadAnnouncementCount;

        private const string _lastRouteSource = "正式通道";

        // 底栏
        private int _versionClickCount;
        private DateTime _lastVersionClick = DateTime.MinValue;
        /// <summary>
        /// Created by BuildFooterToSidebar; the Loaded handler null-checks them before filling in
        /// the merchant ID and version.
        /// </summary>
        private TextBlock _footerCustomerText;
        private TextBlock _footerVersionText;
        private TextBlock _footerIdText;

        // ========== 自定义标题栏窗口控制 ==========
        private bool _isMinimized = false;
        /// <summary>
        /// Kept so the WndProc hook added in SourceInitialized stays attached to this window's HWND
        /// source.
        /// </summary>
        private HwndSource _hwndSource;
        /// <summary>
        /// Standard Win32 message and system-command identifiers that WndProc compares against.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_RESTORE = 0xF120;
        private const int SC_MINIMIZE = 0xF020;
        private const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// Makes MonitorFromWindow return the closest monitor even when the window is not on any
        /// monitor, so a handle is normally available.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2u;

        /// <summary>
        /// GetMonitorInfo takes MONITORINFO as a class instance, so it is passed by reference and
        /// filled in place.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

        /// <summary>
        /// Static mirror of the current mode for code that has no reference to this window; it is
        /// set only by ApplyTheme.
        /// </summary>
        public static bool CurrentIsDarkMode { get; private set; }

        /// <summary>页面绑定用（MemberControl 的 DataTrigger 经 AncestorType=Window 读取），随 ApplyTheme 更新。</summary>
        public static readonly DependencyProperty IsDarkThemeProperty = DependencyProperty.Register(nameof(IsDarkTheme), typeof(bool), typeof(MainWindow));
        /// <summary>
        /// The setter is private, so only ApplyTheme changes the bound value.
        /// </summary>
        public bool IsDarkTheme { get => (bool)GetValue(IsDarkThemeProperty); private set => SetValue(IsDarkThemeProperty, value); }

        /// <summary>
        /// Returning IntPtr.Zero with handled set to true stops WPF and the default window
        /// procedure from processing the message further.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND)
            {
                // The system uses the low four bits of a WM_SYSCOMMAND wParam internally, so they
                // are masked off before comparing with the SC_ values.
                int command = wParam.ToInt32() & 0xFFF0;
                if (command == SC_RESTORE)
                {
                    // 从最小化还原时直接回到最大化
                    _isMinimized = false;
                    WindowState = WindowState.Maximized;
                    // Marking the restore handled suppresses the default restore to normal size,
                    // so the window goes straight back to maximized.
                    handled = true;
                }
                else if (command == SC_MINIMIZE)
                {
                    // Minimize is left unhandled, so the default minimize still happens; only the
                    // flag is recorded for the later restore.
                    _isMinimized = true;
                }
            }
            else if (msg == WM_GETMINMAXINFO)
            {
                // Without this, a maximized window with custom chrome can cover the taskbar,
                // because the default maximize size is the full monitor.
                WmGetMinMaxInfo(hwnd, lParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        // 最大化时限制在当前显示器的工作区内（不遮挡任务栏）
        private void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            // Reads the MINMAXINFO the system passed in; if no monitor or info is found, the
            // struct is written back unchanged.
            var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                var monitorInfo = new MONITORINFO();
                monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                if (GetMonitorInfo(monitor, monitorInfo))
                {
                    RECT work = monitorInfo.rcWork;
                    RECT monitorArea = monitorInfo.rcMonitor;
                    // The position is relative to the monitor's origin: with the monitor at Left
                    // 1920 and a 40-pixel taskbar on its left edge, work.Left is 1960, so X = 40.
                    mmi.ptMaxPosition.X = Math.Abs(work.Left - monitorArea.Left);
                    mmi.ptMaxPosition.Y = Math.Abs(work.Top - monitorArea.Top);
                    // The maximized size equals the work area: on a 1920x1080 monitor with a
                    // 40-pixel taskbar at the bottom, this gives 1920x1040.
                    mmi.ptMaxSize.X = Math.Abs(work.Right - work.Left);
                    mmi.ptMaxSize.Y = Math.Abs(work.Bottom - work.Top);
                }
            }
            // Copies the adjusted struct back into the system's buffer; the system reads the
            // limits from there after the message returns.
            Marshal.StructureToPtr(mmi, lParam, true);
        }

        /// <summary>
        /// Covers restores that reach the window as a state change rather than through the hooked
        /// SC_RESTORE, so a window that was minimized comes back maximized either way.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            if (WindowState == WindowState.Minimized)
            {
                _isMinimized = true;
                return;
            }
            // 从最小化恢复时始终回到最大化
            if (_isMinimized)
            {
                _isMinimized = false;
                // Skips the assignment when already maximized, to avoid triggering another state
                // change.
                if (WindowState != WindowState.Maximized)
                    WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Single static handle to the live main window; it is assigned in the constructor and
        /// cleared on Closed.
        /// </summary>
        public static MainWindow Current { get; private set; }

        /// <summary>
        /// Order matters: InitializeComponent must run first because later steps touch named XAML
        /// elements such as UserInfoPanel, TitleLogo and the nav buttons.
        /// </summary>
        public MainWindow(string username, string role)
        {
            InitializeComponent();
            Current = this;
            this.Closed += (s, e) =>
            {
                // Clears the static only if no newer MainWindow has already replaced it.
                if (Current == this) Current = null;
                // ApiHelper's events are static and would otherwise keep this closed window
                // referenced; each unsubscribe has its own try so one failure does not skip the
                // rest.
                try { ApiHelper.Reconnecting -= OnApiReconnecting; } catch { }
                try { ApiHelper.Reconnected -= OnApiReconnected; } catch { }
                try { ApiHelper.Reachable -= OnApiReachable; } catch { }
                try { ApiHelper.SessionExpired -= OnSessionExpired; } catch { }
                try { _sessionHeartbeatTimer?.Dispose(); } catch { }
            };
            _username = username;
            _role = role;
            ApplyNavNewBadges();

            // 烟测兼容：如果设置了 WELVILIO_WIN_SIZE=WxH（例如 1200x800），
            // 强制窗口以指定尺寸 + 非最大化启动，便于在固定视口下采集截图
            string winSize = Environment.GetEnvironmentVariable("WELVILIO_WIN_SIZE");
            // For example "1200x800" splits into ["1200", "800"], giving w=1200 and h=800, which
            // passes the 800x600 minimum; "640x480" or "1200" alone fails, and the window keeps
            // its normal startup placement.
            if (!string.IsNullOrWhiteSpace(winSize))
            {
                string[] parts = winSize.Split(new[] { 'x', 'X' });
                double w, h;
                if (parts.Length == 2
                    && double.TryParse(parts[0], out w)
                    && double.TryParse(parts[1], out h)
                    && w >= 800 && h >= 600)
                {
                    // Forces a normal window at the screen origin, so the requested size is used
                    // as given.
                    WindowState = WindowState.Normal;
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = 0;
                    Top = 0;
                    Width = w;
                    Height = h;
                }
            }

            // 设置自定义窗口消息处理
            this.SourceInitialized += (s, e) =>
            {
                // The HWND exists only from SourceInitialized onward, which is why the hook is
                // attached here and not earlier in the constructor.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                _hwndSource = HwndSource.FromHwnd(hwnd);
                _hwndSource.AddHook(WndProc);
            };

            // 完全自定义标题栏：保留原生边框 + 任务栏 + Win 快捷键（最大化/最小化/还原/磁贴）
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(0),
                CaptionHeight = 0,
                UseAeroCaptionButtons = false
            });

            // 失去焦点时释放鼠标捕获，防止拖动按钮后鼠标失控
            this.Deactivated += (s, e) =>
            {
                // Releasing capture on deactivation keeps a button that grabbed the mouse from
                // holding it after focus moves to another window.
                if (System.Windows.Input.Mouse.Captured != null)
                    System.Windows.Input.Mouse.Capture(null);
            };

            // 用户信息：店铺名称 + 用户账号
            string storeName = CurrentSession.StoreName ?? "";

            // 版本号：取当前 EXE 的执行版本
            // 有构建计数（revision）时显示为 yyyy.MM.dd.rev，否则显示 major.minor.build
            var asm = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // With Major 7, Minor 3, Build 5 and Revision 12, the format gives "0007.03.05.12";
            // with Revision 0, ToString(3) gives "7.3.5"; a null version gives "".
            string version;
            if (asm != null && asm.Revision > 0)
            {
                version = string.Format("{0:D4}.{1:D2}.{2:D2}.{3}",
                    asm.Major, asm.Minor, asm.Build, asm.Revision);
            }
            else
            {
                version = asm != null ? asm.ToString(3) : "";
            }

            // Work that needs the visual tree or a running dispatcher is deferred to Loaded; the
            // sync calls are started without being awaited, so startup does not wait on them.
            this.Loaded += (s, e) =>
            {
                // 侧边栏底部信息栏（商户 ID + 版本号）
                BuildFooterToSidebar();
                // A null customer ID becomes "" so the footer can fall back to a dash.
                string cid = CurrentSession.CustomerId ?? "";
                LoadMerchantName();
                // 远端打印/秤配置 → 本地缓存（设置页读得到，打印引擎自动落地、秤自动连接）
                TalraNix.Client.WPF.Controls.PeripheralConfigControl.SyncEffectiveToLocalAsync();
                // 单据打印开关/份数 → 本地缓存
                DocumentSettings.SyncFromServerAsync();
                // 单据排版（字体+底部说明文本）→ 本地缓存
                DocFontSettings.SyncFromServerAsync();
                // 搜索设置 → 本地缓存；失败不影响启动
                SearchSettings.SyncFromServerAsync();
                // 热销商品订货热度：后台拉一次(30 天窗口)，失败不影响启动
                ProductHeatCache.EnsureAsync(30, false);
                // 按 Tag 注入热度图标（全局，只装一次）
                HeatCellDecorator.Install();
                // 字号设置兜底：每 2 分钟刷新一次（启动后 2 分钟才跑第一次）
                var docFontBg = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(2)
                };
                // The try only catches exceptions thrown synchronously by RefreshAsync; the tick
                // does not wait for the refresh to finish.
                docFontBg.Tick += (ts, te) =>
                {
                    try { DocFontSettings.RefreshAsync(60000); } catch {}
                };
                docFontBg.Start();
                // 底栏显示商户 ID 与版本号
                if (_footerIdText != null)
                {
                    // An empty ID is shown as a dash, while the tooltip carries the raw value.
                    _footerIdText.Text = string.IsNullOrEmpty(cid) ? "—" : cid;
                    _footerIdText.ToolTip = cid;
                }
                // Shows the version string computed in the constructor.
                if (_footerVersionText != null) _footerVersionText.Text = version;

                // Logo：服务端下发则下载各渠道 logo（失败沿用打包图），再加载。必须在主线程。
                try
                {
                    // BaseUrl is null when ConnectionConfig.Instance is null, and is passed on as
                    // is.
                    var baseUrl = TalraNix.Client.WPF.Services.ConnectionConfig.Instance?.BaseUrl;
                    TalraNix.Shared.Brand.BrandVisualSync.TryDownloadFromService(baseUrl, 3000);
                    // The logo is loaded again after the download attempt, so a newly downloaded
                    // file replaces the one set in the constructor; any failure leaves the earlier
                    // logo in place.
                    TitleLogo.Source = BrandResourceLoader.LoadLogo();
                    BrandResourceLoader.ApplyToWindow(this);
                }
                catch { /* Logo 未就绪不影响界面 */ }

                // 纯收银模式下自动弹出“交换数据”（离线时跳过）；
                // 成功与否都不阻断收银员使用。
                if (TalraNix.Client.WPF.Services.ClientInstallMode.IsCashierOnly)
                {
                    // Logs the offline state seen at Loaded time; it is checked again when the
                    // deferred action runs.
                    LogOfflineEvent("纯收银：准备自动交换数据（IsOffline=" +
                        TalraNix.Client.WPF.Services.OfflineMode.IsOffline + "）");
                    // BeginInvoke defers the modal dialog until after the Loaded handler returns,
                    // so the main window is on screen before the dialog blocks.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Offline state may have changed since Loaded was queued, so it is
                            // rechecked right before opening the dialog.
                            if (TalraNix.Client.WPF.Services.OfflineMode.IsOffline)
                            {
                                LogOfflineEvent("纯收银自动交换：当前离线，跳过");
                                return;
                            }
                            LogOfflineEvent("纯收银自动交换：打开交换窗口");
                            // Owner makes the dialog modal to this window; ShowDialog blocks here
                            // until it closes.
                            var dlg = new TalraNix.Client.WPF.Dialogs.ExchangeDialog(true)
                            {
                                Owner = this
                            };
                            dlg.ShowDialog();
                            LogOfflineEvent("纯收银自动交换：窗口关闭");
                        }
                        catch (Exception ex)
                        {
                            // Even a logging failure is swallowed, so the exchange step can never
                            // break cashier use.
                            try { LogOfflineEvent("自动交换数据失败：" + ex); } catch { }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }
            };

            // 自定义标题栏的软件名称固定绑定品牌配置
            try
            {
                // Any exception while reading the product name leaves the XAML defaults for
                // SoftwareName and Title.
                var softwareName = OemConfig.Instance.ProductName;
                SoftwareName.Text = softwareName;
                if (!string.IsNullOrEmpty(softwareName))
                {
                    // An empty name keeps the existing window title.
                    this.Title = softwareName;      // 仅用于底层系统窗口标题，视觉上不可见
                }
            }
            catch { }

            // Logo 在 Loaded 里再次下发（需等 Dispatcher）
            try { TitleLogo.Source = BrandResourceLoader.LoadLogo(); } catch { }

            // 应用程序品牌图标与配色
            try { BrandResourceLoader.ApplyToWindow(this); } catch { }

            // 用户账号 + 店铺名称（两个标签独立显示，店铺名称用 Accent 色突出）
            UserInfoPanel.Children.Clear();

            // 账号
            var accountLabel = new TextBlock
            {
                Text = "账号名: " + CurrentSession.DisplayName,
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The header panel is rebuilt from scratch in a fixed order: account, separator, store
            // icon, store name, separator, change-password link.
            UserInfoPanel.Children.Add(accountLabel);

            // 分隔符
            var sep = new TextBlock
            {
                Text = "  |  ",
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB")),
                VerticalAlignment = VerticalAlignment.Center
            };
            UserInfoPanel.Children.Add(sep);

            // 店铺名称（独立标签，Accent 色高亮）
            var storeIcon = new TextBlock
            {
                Text = "🏪 ",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            UserInfoPanel.Children.Add(storeIcon);

            var storeLabel = new TextBlock
            {
                Text = storeName,
                FontSize = 12,
                Foreground = ThemeManager.Brush("Accent"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            UserInfoPanel.Children.Add(storeLabel);

            // 分隔符 2
            UserInfoPanel.Children.Add(new TextBlock
            {
                Text = "  |  ",
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB")),
                VerticalAlignment = VerticalAlignment.Center
            });

            // 修改密码链接
            var changePwdLink = new TextBlock
            {
                Text = "✏ 修改密码",
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6366F1")),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                TextDecorations = TextDecorations.Underline
            };
            // The link is a TextBlock rather than a button, so the hand cursor and underline are
            // what mark it as clickable.
            changePwdLink.ToolTip = "点击修改当前账号密码";
            // Marking MouseDown handled stops the click from bubbling to ancestor elements.
            changePwdLink.MouseDown += (s, e) => { e.Handled = true; ShowChangePasswordDialog(); };
            UserInfoPanel.Children.Add(changePwdLink);

            // Tooltip 完整信息
            UserInfoPanel.ToolTip = $"账号: {CurrentSession.DisplayName}\n门店: {storeName}\n商户ID: {CurrentSession.CustomerId}";

            // 重新应用品牌配色（确保运行时主题已加载）
            BrandResourceLoader.ApplyToWindow(this);

            // 加载品牌名称（右侧显示项目名 + logo）
            LoadBrandName();

            // 检查更新（启动时检查一次，之后每 24 小时一次）
            CheckForUpdateAsync();
            // A thread-pool timer; the first tick comes 24 hours after startup, then every 24
            // hours.
            _updateCheckTimer = new System.Threading.Timer(_ =>
            {
                // The callback runs on a pool thread, so the check is queued onto the UI
                // dispatcher rather than called directly.
                Dispatcher.BeginInvoke(new Action(CheckForUpdateAsync));
            }, null, TimeSpan.FromHours(24), TimeSpan.FromHours(24));

            // Each nav button in this list also goes through UpdateNavButtonStyles on theme
            // changes.
            _navButtons = new List<Button> { NavDashboard, NavCashier, NavRetail, NavMpOps, NavArchive, NavMember, NavManagement, NavPurchase, NavWholesale, NavChain, NavDocument, NavStock, NavExpiry, NavPrice, NavPromotion, NavReport, NavTools };
            // 离线守卫：导航按钮点击前先经过离线拦截
            foreach (var b in _navButtons)
                b.PreviewMouseLeftButtonDown += NavOfflineGuard;
            // Runs before the first tab opens, so the install mode is applied before any content
            // shows.
            ApplyClientInstallMode();

            // Cashier-only installs open on the cashier tab; all others open on the dashboard.
            if (TalraNix.Client.WPF.Services.ClientInstallMode.IsCashierOnly)
                OpenTab("cashier", "收银台", true, "cashier");
            else
                OpenTab("dashboard", "首页", true, "dashboard");

            // 会话心跳：1 秒后首次发送，之后每 5 秒一次
            _sessionHeartbeatTimer = new System.Threading.Timer(
                SendSessionHeartbeat, null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
            // 订阅心跳连续失败事件，在界面显示"已断开"
            ApiHelper.Reconnecting += OnApiReconnecting;
            // These static subscriptions are removed again in the Closed handler.
            ApiHelper.Reconnected  += OnApiReconnected;
            ApiHelper.Reachable    += OnApiReachable;
            // 会话失效 → 退回登录界面
            ApiHelper.SessionExpired += OnSessionExpired;
            // 离线模式：初始化本地存储 + 监听状态 + 顶栏条显示
            try
            {
                // The store is initialised before OfflineMode.Exit and GetPendingCount are used
                // below.
                OfflineStore.Init();
                // 按安装方式强制退出离线（覆盖上次崩溃/历史残留）
                if (!TalraNix.Client.WPF.Services.ClientInstallMode.IsCashierOnly
                    && TalraNix.Client.WPF.Services.OfflineMode.IsOffline)
                {
                    // Only cashier-only installs may stay offline; any leftover offline flag on
                    // other installs is cleared here at startup.
                    OfflineMode.Exit();
                    LogOfflineEvent("本机安装方式不是纯收银，已强制退出离线模式");
                }
                // Changed may fire off the UI thread, so the banner refresh is marshalled with
                // Dispatcher.Invoke; any failure is ignored.
                OfflineMode.Changed += (off) =>
                {
                    try { this.Dispatcher.Invoke(new Action(RefreshOfflineBanner)); } catch { }
                };
                // 上传离线单进度/失败变化时也刷新顶栏（UploadProgressChanged 可能在后台线程触发）
                OfflineSyncService.UploadProgressChanged += () =>
                {
                    try { this.Dispatcher.Invoke(new Action(RefreshOfflineBanner)); } catch { }
                };
                // Draws the banner once for the initial state, since the handlers above fire only
                // on later changes.
                RefreshOfflineBanner();
                // 启动时若已在线且有待传数据，自动触发上传
                if (!OfflineMode.IsOffline && OfflineStore.GetPendingCount() > 0)
                    TryUploadOfflineOrders();
            }
            catch { }

            // The monitor is stopped in the Closing handler.
            _internetMonitor = new InternetMonitor();
            _internetMonitor.OnStateChanged += OnInternetStateChanged;
            // The label shows which connection mode ConnectionConfig reports.
            if (ConnModeLabel != null)
                ConnModeLabel.Text = ConnectionConfig.Instance.RelayEnabled ? "Web 中转" : "API 连接";

            // 启动公告未读轮询
            StartAnnouncementPolling();

            // 加载菜单操作权限
            LoadMenuPermissions();

            // ========== 主题初始化 ==========
            ApplyTheme(ThemeManager.IsDark);
            // 订阅全局主题变化（其他窗口或代码可能触发）
            ThemeManager.ThemeChanged += OnGlobalThemeChanged;
            // 把自动切换复选框和当前配置同步
            if (ChkAutoTheme != null)
                ChkAutoTheme.IsChecked = ThemeManager.AutoEnabled;

            // 退出前确认未保存
            this.Closing += (s, e) =>
            {
                // Returning early after setting Cancel leaves every subscription and timer
                // running, because the window stays open.
                if (!ConfirmExitWithUnsavedTabs()) { e.Cancel = true; return; }
                // 先取消订阅，防止关闭过程触发主题切换
                ThemeManager.ThemeChanged -= OnGlobalThemeChanged;
                // Disposing stops both thread-pool timers from firing into a window that is
                // closing.
                _sessionHeartbeatTimer?.Dispose();
                _updateCheckTimer?.Dispose();
                // Stops the monitor whose OnStateChanged event was wired in the constructor.
                _internetMonitor?.Stop();
            };
        }

        // ------ WPF 全局控件主题染色 ------
        private void Log(string msg)
        {
            // Appends a timestamped line to theme_debug.log next to the executable; any I/O error
            // is swallowed, so logging never breaks theme switching.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "theme_debug.log"),
                $"[{DateTime.Now:HH:mm:ss.fff}] [MainWindow] {msg}\n"); } catch { }
        }

        /// <summary>
        /// Steps run in this order: record the mode in all three places, update the toggle icon,
        /// switch the global resources, then restyle the nav buttons and repaint the open tabs.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            if (_isUpdatingTheme) return;
            _isUpdatingTheme = true;
            try
            {
                // The instance field, the static mirror and the dependency property are kept in
                // step so each kind of reader sees the same mode.
                _isDarkMode = isDark;
                CurrentIsDarkMode = isDark;
                IsDarkTheme = isDark;

                // 主题切换按钮图标
                ThemeIcon.Text = isDark ? "☀\uFE0F" : "🌙";

                // 通过 ThemeManager 统一切换
                ThemeManager.Apply(isDark);

                // Runs after ThemeManager.Apply, so the buttons and tabs redraw using the newly
                // switched resources.
                UpdateNavButtonStyles();
                RefreshCurrentContent();
            }
            finally
            {
                // Resetting in finally means an exception during a switch cannot leave the guard
                // set and block every later theme change.
                _isUpdatingTheme = false;
            }
        }

        /// <summary>
        /// First restyles the tab headers, then repaints each tab's content, then rebuilds the
        /// submenu if one is showing.
        /// </summary>
        private void RefreshCurrentContent()
        {
            // 1. 更新所有标签样式
            foreach (var tab in _tabs)
                UpdateTabStyle(tab, tab == _activeTab);

            // 2. 主动刷新所有已加载页面的主题
            foreach (var tab in _tabs)
            {
                try
                {
                    var content = tab.Content;
                    Log($"RefreshCurrentContent: tab.Key={tab.Key}, contentType={content?.GetType().Name}, isUserControl={content is UserControl}");
                    if (content is UserControl uc)
                    {
                        // Looks up a public method named ApplyTheme on the content's runtime type;
                        // any exception here or inside the page is caught per tab, so one failing
                        // page does not stop the rest.
                        var mInfo = uc.GetType().GetMethod("ApplyTheme");
                        Log($"ApplyTheme method found: {mInfo != null}");
                        if (mInfo != null)
                        {
                            mInfo.Invoke(uc, new object[] { _isDarkMode });
                            Log($"ApplyTheme invoked with isDark={_isDarkMode}");
                        }
                        else
                        {
                            // Pages without their own ApplyTheme fall back to ThemePainter, which
                            // is given the control and the mode.
                            ThemePainter.Paint(uc, _isDarkMode);
                        }
                    }
                    else
                    {
                        // content 不是 UserControl（可能是 Border、Grid 等自定义类型）
                        // 尝试通过反射调用 ApplyTheme
                        if (content != null)
                        {
                            Log($"Content is NOT UserControl, trying ApplyTheme via reflection");
                            // Non-UserControl content only receives the reflected call; it has no
                            // ThemePainter fallback.
                            var mInfo = content.GetType().GetMethod("ApplyTheme");
                            Log($"ApplyTheme method found on {content.GetType().Name}: {mInfo != null}");
                            if (mInfo != null)
                            {
                                mInfo.Invoke(content, new object[] { _isDarkMode });
                                Log($"ApplyTheme invoked on {content.GetType().Name} with isDark={_isDarkMode}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged, and the loop moves on to the next tab.
                    Log("RefreshCurrentContent ERROR: " + ex.Message);
                }
            }
            // 3. 更新子菜单栏
            if (_activeNav != "cashier" && ContentArea.Children.Count > 0)
            {
                // The submenu is rebuilt only when the content area currently shows the WrapPanel
                // submenu, not a page.
                if (ContentArea.Children[0] is WrapPanel)
                    ShowSubMenu(_activeNav);
            }
        }

        /// <summary>
        /// Calls InvalidateVisual on each nav button so it redraws with the current theme
        /// resources; null entries are skipped.
        /// </summary>
        private void UpdateNavButtonStyles()
        {
            foreach (var btn in _navButtons)
            {
                if (btn == null) continue;
                var _ = new Style(typeof(Button), btn.Style);
                btn.InvalidateVisual();
            }
        }

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // 用户显式点击:关自动,按用户选择切一次(语义:之后一直主动选,跳过系统自动切)
            ThemeManager.NoteManualToggle();
            // 自动已关，复选框跟着取消勾选；ChkAutoTheme_Changed 见与配置一致直接返回
            ChkAutoTheme.IsChecked = false;
            // Flips whatever mode the window currently has recorded.
            ApplyTheme(!_isDarkMode);
        }

        private void ChkAutoTheme_Changed(object sender, RoutedEventArgs e)
        {
            bool isAuto = ChkAutoTheme.IsChecked == true;
            // Setting IsChecked in code also raises this event; when the box already matches the
            // stored setting, it returns without calling SetAuto again.
            if (isAuto == ThemeManager.AutoEnabled) return;
            ThemeManager.SetAuto(isAuto);
        }

        // 收到任何地方主题变化都联动一次（防止多窗口不同步）
        private void OnGlobalThemeChanged(bool isDark)
        {
            // Skips the call when the mode already matches, so an event echoing this window's own
            // change does nothing.
            if (_isDarkMode != isDark)
                ApplyTheme(isDark);
        }

        /// <summary>
        /// 加载当前账号的菜单操作权限，控制导航按钮显示
        /// </summary>
        private async void LoadMenuPermissions()
        {
            // async void, so exceptions cannot reach a caller; the catch below is the only place
            // errors are handled.
            try
            {
                // A null key set means every menu is visible, the same meaning _visibleMenuKeys
                // has from the start.
                if (_role == "admin")
                    {
                        // 管理员不需要从服务端查询菜单权限，直接全开放
                        _visibleMenuKeys = null;
                        // The permission service gets the same null, meaning unrestricted.
                        MenuOperationPermission.SetGranted(null);
                        UpdateNavVisibility();
                        return;
                    }

                // 离线登录连不上服务端：不查权限（查询必败会把收银台也关掉），菜单由安装方式与离线约束限定为收银台
                if (OfflineMode.IsOffline) return;

                // 非管理员用户（店长和员工）：从当前客户端会话获取账号ID并加载权限
                if (CurrentSession.UserId > 0)
                {
                    // Only runs for a positive UserId; otherwise nothing here changes and
                    // _visibleMenuKeys keeps its current value.
                    var resp = await ApiHelper.GetAsync($"/api/user-menu-permissions?userId={CurrentSession.UserId}", 10000);
                    var doc = JObject.Parse(resp);
                    // Anything other than an explicit success of true falls through to the
                    // lock-down path below.
                    if (doc["success"]?.Value<bool>() == true)
                    {
                        var data = doc["data"] as JArray;
                        if (data != null)
                        {
                            var keys = new HashSet<string>();
                            foreach (JObject row in data)
                            {
                                // Only rows whose visible field is exactly 1 grant a menu; a
                                // missing or different value hides it. A null menu_key adds an
                                // empty string.
                                if (row.Value<int?>("visible") == 1)
                                {
                                    string k = row.Value<string>("menu_key") ?? "";
                                    keys.Add(k);
                                }
                            }
                            // The same key set goes to the field, the permission service and the
                            // nav buttons, so all three agree.
                            _visibleMenuKeys = keys;
                            MenuOperationPermission.SetGranted(keys);
                            UpdateNavVisibility();
                            // 关闭已经无权限访问的标签页（管理员撤销权限时即时生效）
                            CloseUnauthorizedTabs();
                            // 收掉无权限的残留视图
                            EnsureLandingView();
                            // Returning here skips the lock-down path below.
                            return;
                        }
                    }
                    // A response without success or without a data array grants nothing: the empty
                    // set hides every permission-controlled menu and closes tabs the user can no
                    // longer open.
                    _visibleMenuKeys = new HashSet<string>();
                    MenuOperationPermission.SetGranted(new string[0]);
                    UpdateNavVisibility();
                    CloseUnauthorizedTabs();
                    EnsureLandingView();
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a network or JSON parse failure, also locks every menu
                // down, and the details are then shown in a message box.
                _visibleMenuKeys = new HashSet<string>();
                MenuOperationPermission.SetGranted(new string[0]);
                UpdateNavVisibility();
                CloseUnauthorizedTabs();
                EnsureLandingView();
                // 弹出异常信息供诊断
                MessageBox.Show("权限加载异常: " + ex.Message + "\n" + ex.StackTrace, "权限加载错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
