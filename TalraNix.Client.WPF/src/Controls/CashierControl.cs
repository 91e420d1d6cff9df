/*
 * Holds the cashier screen's shared state: catalog and paging, cart, payment-method lookups, order
 * adjustments, member, refund and scale data. The constructor wires the control's lifecycle.
 * Loaded subscribes to cashier-settings changes and starts the mode-bar and point-mall badge
 * timers. Unloaded unsubscribes, invalidates the cart points state, closes the scale port and
 * stops both timers. The mode bar is refreshed from offline-mode and upload-progress events, which
 * are marshalled to the dispatcher, and also by a 3-second polling timer. The mode switch button
 * posts the actual online/offline switch to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl : UserControl
    {
        private List<CategoryNode> _allCategories = new List<CategoryNode>();
        private List<ProductItem> _allProducts = new List<ProductItem>();
        private List<SpecGroupInfo> _specGroups = new List<SpecGroupInfo>();
        private List<CartItem> _cartItems = new List<CartItem>();
        /// <summary>
        /// Product paging starts at page 1 with 20 products per page.
        /// </summary>
        private int _productPage = 1;
        private int _productPageSize = 20;
        private List<ProductItem> _filteredProducts = new List<ProductItem>();
        private string _selectedPayMethod = "cash";
        private string _balanceDiscountMode = "none";
        // 余额支付按最高折扣抵扣成功后记下实际使用的折扣率，之后不再重算；-1 表示未应用
        private decimal _lastShownBalanceDiscount = -1m;
        private string _resolvedScanPayChannel = "yeepay";
        private string _weighBarcodePrefix = "22"; // 秤码前缀，默认22（可在系统参数中配置）
        private string _currentUser = "admin";
        // 支付方式列表（同步来自 /api/payment-methods，含 yeepayPayType 系统标识 + enabled 开关）
        private List<Newtonsoft.Json.Linq.JToken> _paymentMethods = new List<Newtonsoft.Json.Linq.JToken>();
        // 以code 为键的快速查表（同时拍平 yeepayPayType 系统类型），加载后填充
        private readonly System.Collections.Generic.Dictionary<string, bool> _payMethodEnabled = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Like _payMethodEnabled, this table matches payment codes case-insensitively.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, bool> _payMethodAutoMax = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.Dictionary<string, bool> _payMethodHighlight = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private int? _selectedTopCategoryId;
        private int? _selectedSubCategoryId;
        private string _searchKeyword = "";
        /// <summary>
        /// -1 means no cart row is selected.
        /// </summary>
        private int _selectedCartIndex = -1;

        // 订单级调整状态
        private string _checkoutAdjustMode = "";       // "price"/"rate"/"amount" 或空
        /// <summary>
        /// 100 means no discount.
        /// </summary>
        private decimal _checkoutDiscountRate = 100m;   // 来自"折折"结算调整（旧数据兼容）
        private decimal _orderDiscountAmount = 0m;      // 多次抹零：订单级折扣金额（主结算"折折"语义，已生效时的统计/打印用）
        private decimal _orderAdjustDiscount = 0m;      // 结算调整"折折"款：比例（0-100，0=未调整）算好的金额（结算页实时预览）
        private decimal _checkoutPromotionAmount = 0m;  // 促销：预览的促销减金额（结算确认后清零并清购物车）
        private decimal _checkoutPriceAmount = 0m;      // 促销：预览的变价差（结算确认后清零）
        private string _promoMode = "price";            // 促销输入框折法："rate"=按折扣率%，"price"=按价格差
        private decimal _groupPromoDiscount = 0m;       // 锁定会员满赠活动，优惠金额（主结算"折折"语义）
        private bool _promoInputUpdating;               // 切换折法填回分摊值时，压制输入框回调重算
        // 促销：折法切换时保存的各行原始价格（恢复用，避免无限逆运算漂移）
        private List<CartLineBackup> _priceAdjustBackup;
        private Newtonsoft.Json.Linq.JArray _cachedGroupPromos = null; // 成员满赠活动：进入目录时加载一次，避免每键一次网络请求

        // 连续扫码：缓存主窗口的 ScaleService，无需每次扫码重新发现，第一下即有效
        private TalraNix.Client.WPF.Services.ScaleService _scaleService = null;
        private decimal _currentScaleWeight = 0m; // 当前秤重量（kg），0=无称
        // SF-AI 电子称（优先于电子秤）
        private SFAIService _sfAiService = null;
        private bool _aiScaleEnabled = false;    // SF-AI 秤码识别总开关（系统参数控制）
        private bool _aiRecognizing = false;     // AI识别中标志，防止重复触发
        private bool _isDarkMode;
        private bool _isInitialized;
        private bool _isRefundMode;
        private int _refundOrderId;
        private Newtonsoft.Json.Linq.JArray _refundOrigPayments;
        private double _refundOrigReceivable;
        private double _refundOrigSubtotal;
        private double _refundOrigReturned;
        private int _refundOrigMemberId;
        private string _refundOrigOrderNo = "";
        private double _refundOrigFactor = 1.0;
        private string _refundOrigYeepayNo = "";
        private string _refundOrigMemberName = "";
        private string _refundOrigPayMethod = "cash";
        private bool _splitPayMode;
        // 多枚支付：用户点过的每个支付方式（方式+金额），可无限累加
        private readonly System.Collections.Generic.List<ComboPayEntry> _comboPayments = new System.Collections.Generic.List<ComboPayEntry>();
        // 组合支付：商品与支付方式一体化映射
        private CashierControl.ComboScanContext _comboScanCtx = null;
        /// <summary>
        /// Holds a PanelNowMs timestamp; it is paired with the digit counter below.
        /// </summary>
        private long _panelLastDigitMs = 0;
        private int _panelScanDigitCount;
        private string _touchKeyword = "";
        // 会员抵扣
        private readonly System.Collections.Generic.Dictionary<int, double> _usePointsPerUnit = new System.Collections.Generic.Dictionary<int, double>();
        private double _pointsUsed = 0;
        private double _pointsDeductedAmount = 0;
        // 会员信息
        private int? _memberId = null;
        private string _memberName = "";
        private string _memberPhone = "";
        private string _memberCardNo = "";
        private string _memberCode = "";
        private string _memberCategoryName = "";
        private double _memberBalance = 0;
        private double _memberPoints = 0;
        private double _memberPointsPerYuan = 0;
        private double _memberPointsToYuan = 100; // 会员余额兑1元 = 100积分
        private double _memberDiscountRate = 100;
        private bool _memberHasMemberPrice;
        private int _memberPriceLevel;
        private int _memberCategoryId;
        private double _balanceDiscountValue;
        private System.Collections.Generic.HashSet<int> _specialBalanceCategoryIds = new System.Collections.Generic.HashSet<int>();
        private double _memberSpecialBalance = 0;
        private bool _specialBalanceConfigured;
        private bool _autoPrintEnabled = true;          // 是否执行结算后打印小票
        // 收银台通道（系统参数）
        private bool _yeepayConfigured = false;             // 平台是否已配置易宝金松云（影响支付方式列表）
        private bool _scanPayConfigured = false;            // 当前收银点通道开关开启 且 平台已配置通道
        private OnScreenKeyboard _floatingKeyboard;         // 触屏模式键盘（单实例复用）
        private bool _isParkingOrder;
        private bool _isTakingOrder;
        private System.Windows.Threading.DispatcherTimer _pointMallBadgeTimer;
        private bool _pointMallBadgeBusy;
        private System.Windows.Threading.DispatcherTimer _modeBarTimer;
        private int _categoryLoadSeq;
        private int _searchServerSeq;
        private System.Windows.Threading.DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Unloaded increments this counter.
        /// </summary>
        private int _cartPointsSeq;
        private string _cartPointsSignature = "";
        private int _visibleStockGen;
        private Window _cachedParentWindow; // 窗口只读一次后缓存

        /// <summary>
        /// The cast requires the resource to be a SolidColorBrush; any other brush type throws
        /// InvalidCastException.
        /// </summary>
        private SolidColorBrush ThemeBrush(string key)
        {
            return (SolidColorBrush)(FindResource(key) ?? Application.Current.FindResource(key));
        }

        private Window GetParentWindow()
        {
            // The window is resolved again when nothing is cached or the cached window is no
            // longer loaded. The main window is the fallback when the control is not hosted in a
            // window.
            if (_cachedParentWindow == null || !_cachedParentWindow.IsLoaded)
                _cachedParentWindow = Window.GetWindow(this) ?? Application.Current.MainWindow;
            return _cachedParentWindow;
        }

        private static long PanelNowMs()
        {
            // Converts Stopwatch ticks to milliseconds, which is monotonic and unaffected by
            // wall-clock changes. For example, with Frequency 10,000,000 a timestamp of 25,000,000
            // gives 2500 ms.
            return (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000d / System.Diagnostics.Stopwatch.Frequency);
        }

        private static bool IsPanelDigitKey(Key key)
        {
            // Accepts both top-row and numeric-keypad digits; every other key returns false.
            return (key >= Key.D0 && key <= Key.D9) || (key >= Key.NumPad0 && key <= Key.NumPad9);
        }

        private System.Windows.Threading.DispatcherTimer _clearCartTimer;
        private bool _checkoutSubmitting;

        public CashierControl(string username = "admin")
        {
            _currentUser = username;
            InitializeComponent();
            Loaded += CashierControl_Loaded;
            // The settings event is static, so the handler is removed before it is added again; a
            // control loaded more than once then keeps a single subscription.
            Loaded += (s, e) => { SystemParamControl.CashierSettingsChanged -= OnCartSettingsChanged; SystemParamControl.CashierSettingsChanged += OnCartSettingsChanged; };
            // Incrementing the sequence and clearing the signature and points lines leaves no
            // points state from this session once the control is unloaded.
            Unloaded += (s, e) => { SystemParamControl.CashierSettingsChanged -= OnCartSettingsChanged; _cartPointsSeq++; _cartPointsSignature = ""; ClearCartPointLines(); };
            // The scale is closed only if its singleton was already created, and any error during
            // close is ignored.
            Unloaded += (s, e) => { try { if (ScaleService.IsCreated) ScaleService.Instance.Close(); } catch { } }; // 切走/退出收银台释放秤串口
            _floatingKeyboard = new OnScreenKeyboard();
            _floatingKeyboard.KeyPressed += OnTouchKeyPressed;
            _floatingKeyboard.BackspacePressed += OnTouchBackspace;
            _floatingKeyboard.ClearPressed += OnTouchClear;
            _floatingKeyboard.EnterPressed += OnTouchEnter;
            _floatingKeyboard.Closed += UpdateTouchSearchUi;
            SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
            // 搜索框失焦后，下一键入回到搜索框——显式模式（触屏点字母/数字）当然不受影响
            SearchBox.LostKeyboardFocus += OnSearchBoxLostKeyboardFocus;
            // 收银台任何点击（如购物车、普通模式面板空白处）都把搜索框焦点拉回来
            AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) => TryRestoreSearchFocus()), true);
            PreviewKeyDown += CashierControl_PreviewKeyDown;
            Focusable = true;
            OfflineMode.Changed += OnOfflineModeChanged;
            Services.OfflineSyncService.UploadProgressChanged += OnOfflineUploadProgress;
            // Both Start methods return early if their timer already exists, so repeated Loaded
            // events do not stack timers.
            Loaded += (s, e) => { RefreshModeBar(); StartModeBarTimer(); StartPointMallBadgeTimer(); };
            // Timers are stopped and set to null so the next Loaded can create fresh ones.
            Unloaded += (s, e) => { try { if (_modeBarTimer != null) { _modeBarTimer.Stop(); _modeBarTimer = null; } } catch { } try { if (_pointMallBadgeTimer != null) { _pointMallBadgeTimer.Stop(); _pointMallBadgeTimer = null; } } catch { } OfflineMode.Changed -= OnOfflineModeChanged; Services.OfflineSyncService.UploadProgressChanged -= OnOfflineUploadProgress; };
        }

        private void StartPointMallBadgeTimer()
        {
            if (_pointMallBadgeTimer != null) return;
            _pointMallBadgeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // The returned Task is discarded; the method catches its own exceptions.
            _pointMallBadgeTimer.Tick += (s, e) => RefreshPointMallBadgeAsync();
            _pointMallBadgeTimer.Start();
            // The first refresh runs immediately instead of waiting for the first 20-second tick.
            RefreshPointMallBadgeAsync();
        }

        private async Task RefreshPointMallBadgeAsync()
        {
            // Continuations after the await resume on the UI thread, so this flag check is not
            // raced. It stops a slow request from overlapping the next tick.
            if (_pointMallBadgeBusy) return;
            _pointMallBadgeBusy = true;
            try
            {
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/point-mall/pending", 8000));
                // An unsuccessful response leaves the badge exactly as it was.
                if (resp.Value<bool?>("success") != true) return;
                int count = resp.Value<int?>("count") ?? 0;
                if (count <= 0)
                {
                    BadgeOrders.Visibility = Visibility.Collapsed;
                    return;
                }
                // Counts above 99 display as "99+": 150 shows "99+", while 42 shows "42".
                BadgeOrdersText.Text = count > 99 ? "99+" : count.ToString();
                BadgeOrders.Visibility = Visibility.Visible;
                BtnOrders.ToolTip = "打开订单（零售主表 / 积分兑换单）、扫码核销 (F9）—— 有 " + count + " 张积分兑换单待核销";
            }
            catch { /* 离线/超时静默 */ }
            finally { _pointMallBadgeBusy = false; }
        }

        private void OnOfflineModeChanged(bool offline)
        {
            try
            {
                // The mode-change event may be raised off the UI thread, so the refresh is queued
                // on the dispatcher; exceptions from queuing are ignored.
                Dispatcher.BeginInvoke(new Action(RefreshModeBar));
            }
            catch { }
        }

        // 上传进度变化时刷新顶部条的待同步数（仅在有变化时调用，由 OfflineSyncService 节流）
        private void OnOfflineUploadProgress()
        {
            try { Dispatcher.BeginInvoke(new Action(RefreshModeBar)); } catch { }
        }

        // 手动切换联机/离线。
        private void ModeSwitchBtn_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled keeps it from bubbling to other handlers.
            e.Handled = true;
            var parent = Window.GetWindow(this);
            // Tries the static current main window first, then the hosting window, then the
            // application's main window.
            var win = (TalraNix.Client.WPF.Views.MainWindow.Current)
                      ?? (parent as TalraNix.Client.WPF.Views.MainWindow)
                      ?? (Application.Current?.MainWindow as TalraNix.Client.WPF.Views.MainWindow);
            if (win == null)
            {
                TalraNix.Client.WPF.Views.MainWindow.LogOfflineEvent("切换按钮：找不到主窗口，无法切换离线模式");
                TalraNix.Client.WPF.Views.ModernMessageBox.Show(
                    "没有找到主窗口，无法切换离线模式。\n请退出重新登录后再试。",
                    "无法切换",
                    TalraNix.Client.WPF.Views.ModernMessageBox.MsgBoxType.Warning,
                    parent);
                return;
            }

            try
            {
                // The button is disabled and shows progress text until the queued switch finishes
                // and its finally block refreshes the mode bar.
                ModeSwitchBtn.IsEnabled = false;
                ModeSwitchBtn.Content = TalraNix.Client.WPF.Services.OfflineMode.IsOffline ? "正在探测服务端…" : "正在切换…";
            }
            catch { }
            // 异步执行切换方法，避免 Click 内部 ShowDialog 嵌套消息泵导致按钮失效
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    TalraNix.Client.WPF.Views.MainWindow.LogOfflineEvent(
                        "收银台点击切换按钮：IsOffline=" + TalraNix.Client.WPF.Services.OfflineMode.IsOffline);
                    // The current mode picks the direction: offline tries to leave offline mode,
                    // online enters it.
                    if (TalraNix.Client.WPF.Services.OfflineMode.IsOffline)
                        win.TryExitOfflineManually();
                    else
                        win.EnterOfflineManually();
                }
                catch (Exception ex)
                {
                    TalraNix.Client.WPF.Views.MainWindow.LogOfflineEvent("切换离线模式异常: " + ex.Message);
                    TalraNix.Client.WPF.Views.ModernMessageBox.Show(
                        "切换失败：" + ex.Message,
                        "提示",
                        TalraNix.Client.WPF.Views.ModernMessageBox.MsgBoxType.Warning,
                        win);
                }
                finally
                {
                    // The mode bar is refreshed whether the switch succeeded, failed or threw.
                    RefreshModeBar();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        // 兜底轮询：宿主窗口若没把必要的事件转发过来时，UI 仍能在 3 秒内追上最新状态。
        private void StartModeBarTimer()
        {
            // Returns early if the timer already exists, so only one polling timer runs.
            if (_modeBarTimer != null) return;
            _modeBarTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3),
            };
            _modeBarTimer.Tick += (s, e) => RefreshModeBar();
            _modeBarTimer.Start();
        }
    }
}
