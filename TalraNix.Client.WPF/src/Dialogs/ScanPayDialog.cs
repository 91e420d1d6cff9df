/*
 * Shows a borderless, topmost window that takes a customer's scanned payment code for a member
 * top-up document, submits it through the caller's pay delegate, and settles on one of four
 * outcomes: credited, charged but not credited, failed, or uncertain. StartPayAsync checks the
 * code and starts a 60-second DispatcherTimer whose ticks poll the scan-pay query endpoint every
 * two seconds. The direct pay result and each poll result both go through ApplyResultAsync, which
 * reads the JSON flags and error text and then calls FinishPaid, ShowFail or ShowUncertain. All
 * these paths share the _payConfirmed flag, so the first outcome wins and any later result, tick
 * or exception is ignored. Every close path goes through TryCloseAsync, which asks for
 * confirmation when money may have moved and otherwise tries to cancel the document through the
 * caller's delegate. Outcome details are left in public properties for the owner to read.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    public sealed class ScanPayDialog : Window
    {
        private readonly string _documentNo;
        private readonly decimal _amount;
        private readonly string _subject;
        private readonly int _storeId;
        /// <summary>
        /// Called with the scanned code, both for the first attempt and again by QueryChannelAsync
        /// once a poll reports success. Its JObject is read by ApplyResultAsync, and its exceptions
        /// are handled in StartPayAsync.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task<JObject>> _payAsync;
        /// <summary>
        /// Optional. TryCloseAsync checks it for null and calls it only when the window closes with
        /// no payment started or after a clear failure. A false result or an exception leaves
        /// DocumentCanceled false.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task<bool>> _cancelDocAsync;
        /// <summary>
        /// Public outcome fields for the owner. They are set only from the result handlers, so they
        /// stay at their defaults until an outcome is reached.
        /// </summary>
        public PayState State { get; private set; }
        public string Channel { get; private set; } = "";
        public string TransactionNo { get; private set; } = "";
        public string FailMessage { get; private set; } = "";

        /// <summary>
        /// The JSON that carried paySuccess. It is set only on a paid outcome and is never set by
        /// failure or uncertainty.
        /// </summary>
        public JObject Result { get; private set; }

        /// <summary>
        /// Taken from giftAmount on a paid result. It defaults to 0 when the field is absent, and a
        /// value of 0 also hides the gift line in the details.
        /// </summary>
        public double GiftAmount { get; private set; }

        public double NewBalance { get; private set; }

        public bool DocumentCanceled { get; private set; }

        /// <summary>
        /// None means no attempt is pending, either before the first scan or after a retry.
        /// PaidNoCredit means the channel reported the charge but credited was false or missing.
        /// Uncertain means money may or may not have moved.
        /// </summary>
        public enum PayState { None, Paid, PaidNoCredit, Failed, Uncertain }

        /// <summary>
        /// Kept so a poll that reports success can call the pay delegate again with the same code.
        /// </summary>
        private string _lastAuthCode = "";
        /// <summary>
        /// The most recent transaction id seen in any result. It is sent as uniqueOrderNo on later
        /// polls and keeps its value across a retry.
        /// </summary>
        private string _lastTradeNo = "";
        private TextBox _txtAuthCode;
        private StackPanel _inputPanel;
        private StackPanel _resultPanel;
        private TextBlock _statusIcon;
        private TextBlock _statusText;
        private TextBlock _countdownText;
        private TextBlock _countdownLabel;
        private TextBlock _detailText;
        private Button _btnPay;
        private Button _btnComplete;
        private Button _btnRetry;
        private DispatcherTimer _countdownTimer;
        /// <summary>
        /// True from the moment a pay attempt starts until any outcome is shown. It blocks a second
        /// StartPayAsync while one is running, and TryCloseAsync uses it to detect a payment still
        /// in flight.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Means an outcome has been settled, not that the payment succeeded. ShowFail and
        /// ShowUncertain set it too, and every result, tick and catch path checks it so that only
        /// the first outcome is applied.
        /// </summary>
        private bool _payConfirmed;
        /// <summary>
        /// Set only when the channel answers with the duplicate-payment message. It is never
        /// cleared, so from then on closing the window will not call the cancel delegate for this
        /// document.
        /// </summary>
        private bool _docLocked;
        /// <summary>
        /// Counts down from 60 once per timer tick. Polls run only when it is even.
        /// </summary>
        private int _remainingSeconds;

        public ScanPayDialog(Window owner, string documentNo, decimal amount, string subject,
            int storeId,
            Func<string, System.Threading.Tasks.Task<JObject>> payAsync,
            Func<System.Threading.Tasks.Task<bool>> cancelDocAsync)
        {
            // A null document number becomes empty, and a null subject gets a default top-up
            // title. Later string building therefore never sees null in these two fields.
            _documentNo = documentNo ?? "";
            _amount = amount;
            _subject = subject ?? "会员充值";
            _storeId = storeId;
            _payAsync = payAsync;
            _cancelDocAsync = cancelDocAsync;
            BuildUi(owner);
        }

        /// <summary>
        /// Builds the whole visual tree in code. The input panel (code box and buttons) and the
        /// result panel (status, countdown, details, complete and retry) sit in the same
        /// StackPanel, and only one of them is visible at a time.
        /// </summary>
        private void BuildUi(Window owner)
        {
            Title = "会员充值收款";
            Width = 480; Height = 470;
            // Caps the height so the fixed 470-pixel window still fits on short screens. For
            // example, a work area of 400 leaves a MaxHeight of 360, and the ScrollViewer below
            // then scrolls the content.
            if (SystemParameters.WorkArea.Height > 120) MaxHeight = SystemParameters.WorkArea.Height - 40;
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            Owner = owner;
            // With WindowStyle.None there is no system close button, so the custom ✕ button and
            // the handlers wired at the end of this method are the ways this code provides to
            // leave the window.
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            Background = ThemeManager.Brush("CardBg");
            ShowInTaskbar = false;

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var titleBarBorder = new Border
            {
                Background = ThemeManager.Brush("TextPrimary"),
                Padding = new Thickness(24, 16, 8, 16)
            };
            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleText = new TextBlock
            {
                Text = "会员充值 · 扫码收款",
                FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(titleText, 0);
            var closeBtn = new Button
            {
                Content = "✕", FontSize = 18, Width = 36, Height = 36,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = ThemeManager.Brush("TextSecondary"),
                BorderThickness = new Thickness(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand
            };
            // Automation ids are set on every control that a test or automation client may need to
            // find. Changing them changes how those clients locate the controls.
            System.Windows.Automation.AutomationProperties.SetAutomationId(closeBtn, "scanpay_close");
            Grid.SetColumn(closeBtn, 1);
            titleGrid.Children.Add(titleText);
            titleGrid.Children.Add(closeBtn);
            titleBarBorder.Child = titleGrid;
            Grid.SetRow(titleBarBorder, 0);

            var content = new StackPanel { Margin = new Thickness(32, 20, 32, 20) };

            var subjectTb = new TextBlock
            {
                Text = _subject,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeManager.Brush("TextPrimary"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(subjectTb, "scanpay_subject");
            content.Children.Add(subjectTb);

            var amtTb = new TextBlock
            {
                Text = "应收金额：¥" + _amount.ToString("0.00"),
                FontSize = 26,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E85D3A")),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(amtTb, "scanpay_amount");
            content.Children.Add(amtTb);

            var docTb = new TextBlock
            {
                Text = "单号：" + _documentNo,
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(docTb, "scanpay_docno");
            content.Children.Add(docTb);

            _inputPanel = new StackPanel();
            _inputPanel.Children.Add(new TextBlock
            {
                Text = "请扫描顾客付款码",
                FontSize = 14,
                Foreground = ThemeManager.Brush("TextSecondary"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });
            _txtAuthCode = new TextBox
            {
                FontSize = 20,
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(40, 0, 40, 16),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                Text = ""
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_txtAuthCode, "scanpay_authcode");
            _inputPanel.Children.Add(_txtAuthCode);

            var btnRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            _btnPay = new Button
            {
                Content = "确认收款", Width = 160, Height = 44, FontSize = 16, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 16, 0),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E85D3A")),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_btnPay, "scanpay_pay");
            var btnCancel = new Button
            {
                Content = "取消支付", Width = 120, Height = 44, FontSize = 14,
                Background = ThemeManager.Brush("InfoBg"),
                Foreground = ThemeManager.Brush("TextPrimary"),
                BorderThickness = new Thickness(0)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(btnCancel, "scanpay_cancel");
            btnRow.Children.Add(_btnPay);
            btnRow.Children.Add(btnCancel);
            _inputPanel.Children.Add(btnRow);
            content.Children.Add(_inputPanel);

            // Starts collapsed. StartPayAsync shows it and OnRetryAsync hides it again.
            _resultPanel = new StackPanel { Visibility = System.Windows.Visibility.Collapsed };
            _statusIcon = new TextBlock
            {
                Text = "⏳",
                FontSize = 44,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 8)
            };
            _resultPanel.Children.Add(_statusIcon);
            _statusText = new TextBlock
            {
                Text = "正在等待支付...",
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6")),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_statusText, "scanpay_status");
            _resultPanel.Children.Add(_statusText);
            _countdownText = new TextBlock
            {
                Text = "60",
                FontSize = 26, FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6")),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_countdownText, "scanpay_countdown");
            _resultPanel.Children.Add(_countdownText);
            _countdownLabel = new TextBlock
            {
                Text = "秒后超时",
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_countdownLabel, "scanpay_hint");
            _resultPanel.Children.Add(_countdownLabel);
            // Hidden until FinishPaid fills it with the paid details. The start of each new
            // attempt hides it again.
            _detailText = new TextBlock
            {
                FontSize = 13,
                Foreground = ThemeManager.Brush("TextPrimary"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                LineHeight = 22,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Visibility = System.Windows.Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 12)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_detailText, "scanpay_detail");
            _resultPanel.Children.Add(_detailText);
            // The complete and retry buttons start collapsed. The result handlers show exactly one
            // of them for each outcome.
            _btnComplete = new Button
            {
                Content = "完成", Width = 200, Height = 46, FontSize = 18, FontWeight = FontWeights.Bold,
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981")),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Visibility = System.Windows.Visibility.Collapsed,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_btnComplete, "scanpay_complete");
            _resultPanel.Children.Add(_btnComplete);
            _btnRetry = new Button
            {
                Content = "重新收款", Width = 200, Height = 46, FontSize = 18, FontWeight = FontWeights.Bold,
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E85D3A")),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Visibility = System.Windows.Visibility.Collapsed,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_btnRetry, "scanpay_retry");
            _resultPanel.Children.Add(_btnRetry);
            content.Children.Add(_resultPanel);

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content
            };
            Grid.SetRow(scrollViewer, 1);

            root.Children.Add(titleBarBorder);
            root.Children.Add(scrollViewer);
            Content = root;

            // The close, cancel and complete buttons all route to TryCloseAsync, so the same close
            // checks apply however the operator leaves.
            closeBtn.Click += async (s, ev) => await TryCloseAsync();
            btnCancel.Click += async (s, ev) => await TryCloseAsync();
            _btnComplete.Click += async (s, ev) => await TryCloseAsync();
            _btnRetry.Click += async (s, ev) => await OnRetryAsync();
            _btnPay.Click += async (s, ev) => await StartPayAsync();
            // Return on the code box starts payment, so a scan that ends with Return pays without
            // a click. Handled stops the key from going further, and the task is discarded because
            // StartPayAsync catches its own failures.
            _txtAuthCode.KeyDown += (s, ev) =>
            {
                if (ev.Key == System.Windows.Input.Key.Return)
                {
                    ev.Handled = true;
                    var _ = StartPayAsync();
                }
            };
            // Puts the caret in the code box when the window opens, so the first scan lands there.
            Loaded += (s, ev) => _txtAuthCode.Focus();
        }

        /// <summary>
        /// Runs one payment attempt. It checks the scanned code, switches to the waiting view,
        /// starts polling, and then waits for the pay delegate. Whichever of the delegate, a poll
        /// or the timeout settles first decides the outcome.
        /// </summary>
        private async System.Threading.Tasks.Task StartPayAsync()
        {
            if (_busy) return;

            var authCode = _txtAuthCode.Text.Trim();
            // The box is cleared before checking, so a rejected scan never stays in the box to be
            // joined with the next one.
            _txtAuthCode.Text = "";

            if (string.IsNullOrEmpty(authCode))
            {
                ModernMessageBox.Show("请扫描顾客付款码", "提示", ModernMessageBox.MsgBoxType.Info);
                return;
            }

            // Accepts only 16 to 32 digits. For example, two 18-digit codes scanned back to back
            // give 36 digits and are rejected, and so is any code with letters or spaces inside
            // it.
            if (authCode.Length < 16 || authCode.Length > 32 || !authCode.All(char.IsDigit))
            {
                ModernMessageBox.Show("这不是顾客付款码，或扫了两次叠在一起。请让顾客刷新付款码，只扫一次。", "提示", ModernMessageBox.MsgBoxType.Info);
                _txtAuthCode.Focus();
                return;
            }

            _lastAuthCode = authCode;
            // These flags and view resets happen before the first await, so a second Return or
            // click during the await hits the _busy guard.
            _busy = true;
            _payConfirmed = false;
            _btnPay.IsEnabled = false;
            _inputPanel.Visibility = System.Windows.Visibility.Collapsed;
            _resultPanel.Visibility = System.Windows.Visibility.Visible;
            _detailText.Visibility = System.Windows.Visibility.Collapsed;
            _statusIcon.Text = "⏳";
            _statusText.Text = "正在等待支付...";
            _statusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"));
            _countdownText.Visibility = System.Windows.Visibility.Visible;
            _countdownText.Text = "60";
            _countdownText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"));
            _countdownLabel.Text = "秒后超时";
            _countdownLabel.Foreground = ThemeManager.Brush("TextSecondary");
            _btnComplete.Visibility = System.Windows.Visibility.Collapsed;
            _btnRetry.Visibility = System.Windows.Visibility.Collapsed;

            // Polling starts before the pay call, so the query endpoint is checked while the
            // direct call is still waiting.
            StartCountdown();

            try
            {
                JObject result = await _payAsync(authCode);
                // If the result has success or paying set but no paySuccess, ApplyResultAsync does
                // nothing and the countdown keeps polling until a poll decides or the 60 seconds
                // run out.
                await ApplyResultAsync(result);
            }
            catch (Exception ex)
            {
                // A poll or the timeout may already have shown an outcome. A late exception from
                // the pay call must not replace it.
                if (_payConfirmed) return;
                var t = (ex?.Message ?? "").Trim();
                // Error text that means the server lacks the endpoint is shown as a clean failure,
                // because no charge was started. Any other exception may have happened after the
                // charge, so it is shown as uncertain.
                if (t.Contains("接口不存在") || t.Contains("已下线") || t.Contains("NOT_FOUND") || t.Contains("HTTP 404"))
                {
                    ShowFail("门店服务端版本过低，缺少充值扫码收款接口，本次收款没有发起（顾客不会被扣款）。请先把门店服务端升级到最新版本。");
                    return;
                }
                ShowUncertain(string.IsNullOrEmpty(t) ? "没有确认到收款结果。" : "没有确认到收款结果（" + ShortenForUi(t) + "）。");
            }
        }
        /// <summary>
        /// Makes a message fit on one line. Line breaks become spaces, and anything over 60
        /// characters is cut to its first 60 with an ellipsis added. For example, a 75-character
        /// message shows as 61 characters.
        /// </summary>
        private static string ShortenForUi(string s)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= 60 ? s : (s.Substring(0, 60) + "…");
        }

        /// <summary>
        /// Any earlier timer is stopped first, so a retry never leaves two timers ticking.
        /// queryBusy is a new local for each timer, captured by that timer's handler only.
        /// </summary>
        private void StartCountdown()
        {
            _countdownTimer?.Stop();
            _remainingSeconds = 60;
            bool queryBusy = false;
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += async (ts, te) =>
            {
                // Outcome handlers stop the timer, but a tick already queued can still run. This
                // guard makes such a tick do nothing.
                if (_payConfirmed) return;
                _remainingSeconds--;
                _countdownText.Text = _remainingSeconds.ToString();
                if (_remainingSeconds <= 10)
                    _countdownText.Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444"));

                // Reaching zero with no settled outcome is treated as uncertain, not failed,
                // because the charge may still have gone through.
                if (_remainingSeconds <= 0)
                {
                    _countdownTimer.Stop();
                    if (_payConfirmed) return;
                    ShowUncertain("支付超时，没有确认到收款结果。");
                    return;
                }
                // The Tick handler is async, and the timer keeps firing while a query is awaited.
                // Skipping while queryBusy is set prevents overlapping queries. Polls run only on
                // even seconds, starting at 58, then 56, and so on, so there are at most 29.
                if (queryBusy || _remainingSeconds % 2 != 0) return;

                queryBusy = true;
                try
                {
                    JObject q = await QueryChannelAsync();
                    await ApplyResultAsync(q);
                }
                catch { }
                finally
                {
                    queryBusy = false;
                }
            };
            _countdownTimer.Start();
        }

        /// <summary>
        /// Asks the server for the document's payment status by document number and store. When a
        /// transaction id has already been seen, it is sent as well.
        /// </summary>
        private async System.Threading.Tasks.Task<JObject> QueryChannelAsync()
        {
            var body = new JObject { ["orderNo"] = _documentNo, ["storeId"] = _storeId };
            if (!string.IsNullOrEmpty(_lastTradeNo)) body["uniqueOrderNo"] = _lastTradeNo;

            var resp = await ApiHelper.PostAsync("/api/scan-pay/query", body.ToString());
            var r = JObject.Parse(resp);

            // When the query says the payment succeeded, the pay delegate is called again with the
            // last scanned code, and its result is returned in place of the query response.
            // ApplyResultAsync therefore gets its credited, giftAmount and newBalance fields from
            // the delegate's result.
            if (r.Value<bool?>("paySuccess") == true && !string.IsNullOrEmpty(_lastAuthCode))
            {
                return await _payAsync(_lastAuthCode);
            }
            return r;
        }

        /// <summary>
        /// Turns one result JObject into an outcome. paySuccess wins first. Then, when both success
        /// and paying are false, the error text picks fail or uncertain. Any other combination
        /// leaves the state unchanged so polling can continue.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyResultAsync(JObject result)
        {
            if (_payConfirmed || result == null) return;

            bool success = result.Value<bool?>("success") == true;
            bool paySuccess = result.Value<bool?>("paySuccess") == true;
            bool paying = result.Value<bool?>("paying") == true;
            // message is preferred over errorMsg. With neither field present, err is empty, which
            // below counts as uncertain.
            string err = result.Value<string>("message") ?? result.Value<string>("errorMsg") ?? "";

            // Channels report their transaction id under different field names, so the first one
            // present is used.
            string txId = result["transactionNo"]?.ToString()
                ?? result["uniqueOrderNo"]?.ToString()
                ?? result["ordNo"]?.ToString()
                ?? result["platformOrderNo"]?.ToString()
                ?? result["lakalaTradeNo"]?.ToString()
                ?? result["yeepayOrderNo"]?.ToString()
                ?? "";

            var tid = txId;
            // An id is recorded even from a result that is not yet paid, so that the next poll can
            // send it as uniqueOrderNo.
            if (!string.IsNullOrEmpty(tid)) _lastTradeNo = tid;

            if (paySuccess)
            {
                Result = result;
                TransactionNo = tid;
                Channel = result.Value<string>("channel") ?? "";
                GiftAmount = result.Value<double?>("giftAmount") ?? 0;
                NewBalance = result.Value<double?>("newBalance") ?? 0;
                // A missing credited flag counts as not credited, which leads to the PaidNoCredit
                // path with its manual review message.
                bool credited = result.Value<bool?>("credited") ?? false;
                FinishPaid(credited, result.Value<string>("creditedMessage") ?? "");
                return;
            }

            if (!success && !paying)
            {
                // These two checks run before the uncertain list because some of their phrases
                // overlap it. For example, the "top-up document not found" text contains the
                // generic "not found" word that appears in the uncertain list. Here it matches the
                // configuration check first and is therefore shown as a failure, not as uncertain.
                bool looksLikePayCodeProblem =
                    err.Contains("付款码") && (err.Contains("无效") || err.Contains("错误") || err.Contains("失效") || err.Contains("过期") || err.Contains("刷新"));

                bool looksLikeConfigProblem = err.Contains("未配置") || err.Contains("商户号") || err.Contains("充值单不存在")
                    || err.Contains("请勿重复支付") || err.Contains("不能扫码收款");

                // Only errors that suggest no definite answer, such as an empty message, a
                // timeout, a network or busy message, or "still paying", are treated as uncertain.
                // Any other clear error falls through to ShowFail.
                bool isUncertain = !looksLikePayCodeProblem && !looksLikeConfigProblem
                    && (string.IsNullOrEmpty(err) || err.Contains("超时") || err.Contains("无响应") || err.Contains("请求失败")
                        || err.Contains("支付中") || err.Contains("不存在") || err.Contains("查无") || err.Contains("未找到")
                        || err.Contains("查询失败") || err.Contains("尚未") || err.Contains("稍后") || err.Contains("重试")
                        || err.Contains("网络") || err.Contains("异常") || err.Contains("繁忙") || err.Contains("未知"));

                if (isUncertain) ShowUncertain(err);
                else
                {
                    // The duplicate-payment message means the document may already be paid. It is
                    // shown as uncertain, not failed, and _docLocked stops the close path from
                    // cancelling the document.
                    if (err.Contains("请勿重复支付")) { _docLocked = true; ShowUncertain(err); return; }

                    ShowFail(err);
                }
                return;
            }

            // Does nothing and only keeps the method awaitable. When control reaches here, the
            // result was neither paid nor a definite error.
            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Shows the paid outcome. It expects Channel, TransactionNo, GiftAmount and NewBalance to
        /// be set already, because ApplyResultAsync assigns them before this call.
        /// </summary>
        private void FinishPaid(bool credited, string creditedMessage)
        {
            _payConfirmed = true;
            _busy = false;
            _countdownTimer?.Stop();

            // Setting State here decides which branch TryCloseAsync takes later: Paid just closes,
            // and PaidNoCredit warns first.
            State = credited ? PayState.Paid : PayState.PaidNoCredit;
            _statusIcon.Text = credited ? "✅" : "⚠️";
            _statusText.Text = credited ? "收款成功，已到账" : "已收款，但到账失败";
            _statusText.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(credited ? "#10B981" : "#F59E0B"));

            _countdownText.Visibility = System.Windows.Visibility.Collapsed;
            _countdownLabel.Text = credited
                ? "本次充值已完成"
                : (string.IsNullOrEmpty(creditedMessage)
                    ? "通道已扣款，但自动到账失败。请到后台「会员→充值/调整单」手动审核，切勿重复收款。"
                    : creditedMessage);
            _countdownLabel.Foreground = ThemeManager.Brush("TextSecondary");
            _countdownLabel.TextWrapping = System.Windows.TextWrapping.Wrap;

            var info = new System.Collections.Generic.List<string>();
            // Removes a fixed title prefix from the subject so that only the member part remains.
            // A subject without that prefix is shown unchanged.
            info.Add("会员：" + _subject.Replace("会员充值 · ", ""));
            info.Add("充值金额：" + _amount.ToString("0.00") + " 元");
            if (GiftAmount > 0) info.Add("充值赠送：" + GiftAmount.ToString("0.00") + " 元");
            // The balance is shown only when the top-up was credited and the reported balance is
            // above 0. A missing newBalance becomes 0 and is therefore hidden.
            if (credited && NewBalance > 0) info.Add("充值后余额：" + NewBalance.ToString("0.00") + " 元");
            if (!string.IsNullOrEmpty(Channel)) info.Add("收款通道：" + ChannelName(Channel));
            if (!string.IsNullOrEmpty(TransactionNo)) info.Add("交易号：" + TransactionNo);
            _detailText.Text = string.Join("\n", info);
            _detailText.Visibility = System.Windows.Visibility.Visible;

            _btnComplete.Content = credited ? "完成" : "关闭";
            _btnComplete.Visibility = System.Windows.Visibility.Visible;
            _btnRetry.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the "money may have moved" outcome. The guard keeps the first settled outcome, so
        /// a timeout that fires after a paid result changes nothing.
        /// </summary>
        private void ShowUncertain(string errMsg)
        {
            if (_payConfirmed) return;
            _payConfirmed = true;
            _busy = false;
            State = PayState.Uncertain;
            _countdownTimer?.Stop();
            FailMessage = errMsg ?? "";
            _statusIcon.Text = "⚠️";
            _statusText.Text = "结果待确认";
            _statusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F59E0B"));
            _countdownText.Visibility = System.Windows.Visibility.Collapsed;
            // The server's text, when there is any, is put in front of a fixed instruction to
            // check the customer's bill before charging again.
            _countdownLabel.Text = (string.IsNullOrEmpty(errMsg) ? "没有确认到收款结果。" : errMsg + "；") + "请先到顾客手机或收款账单核对是否已扣款，切勿直接重新收款。";
            _countdownLabel.Foreground = ThemeManager.Brush("TextSecondary");
            // The retry button label is changed here, and OnRetryAsync asks for a second
            // confirmation in this state.
            _btnRetry.Content = "核对后重新收款";
            _btnRetry.Visibility = System.Windows.Visibility.Visible;
            _btnComplete.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Shows a definite failure. The retry label says plainly that the operator can charge
        /// again, and OnRetryAsync lets that happen without a confirmation dialog.
        /// </summary>
        private void ShowFail(string errMsg)
        {
            if (_payConfirmed) return;
            _payConfirmed = true;
            _busy = false;
            State = PayState.Failed;
            _countdownTimer?.Stop();
            FailMessage = errMsg ?? "";
            _statusIcon.Text = "❌";
            _statusText.Text = "收款失败";
            _statusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444"));
            _countdownText.Visibility = System.Windows.Visibility.Collapsed;
            // An empty error shows a default "failed, not charged" text. Otherwise the server's
            // text is shown with a "not charged" note added.
            _countdownLabel.Text = string.IsNullOrEmpty(errMsg) ? "交易失败，未扣款" : (errMsg + "（未扣款，可重新收款）");
            _countdownLabel.Foreground = ThemeManager.Brush("TextSecondary");
            _btnRetry.Content = "重新收款";
            _btnRetry.Visibility = System.Windows.Visibility.Visible;
            _btnComplete.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Goes back to the input view for a new scan on the same document. _lastTradeNo,
        /// _lastAuthCode and _docLocked keep their values, and the next StartPayAsync resets the
        /// rest.
        /// </summary>
        private async System.Threading.Tasks.Task OnRetryAsync()
        {
            // From the uncertain state, the operator must confirm the customer was not charged
            // before the view resets. After a failure the reset happens at once.
            if (State == PayState.Uncertain)
            {
                var ok = System.Windows.MessageBox.Show(
                    "请先在顾客手机 / 收款账单上核对这笔钱是否已扣款。\n确认未扣款才可以重新收款，否则会造成重复收款。\n\n确定重新收款吗？",
                    "核对确认", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning);
                if (ok != System.Windows.MessageBoxResult.OK) return;
            }

            await System.Threading.Tasks.Task.CompletedTask;
            // Stopping the timer here matters only when a retry is reached while one is still
            // running. StartCountdown also stops the old timer.
            _countdownTimer?.Stop();
            State = PayState.None;
            _busy = false;
            _payConfirmed = false;
            _btnPay.IsEnabled = true;
            _resultPanel.Visibility = System.Windows.Visibility.Collapsed;
            _inputPanel.Visibility = System.Windows.Visibility.Visible;
            _txtAuthCode.Text = "";
            _txtAuthCode.Focus();
        }

        /// <summary>
        /// Closes according to how far the payment got. While a payment is in flight, uncertain, or
        /// charged, the window closes without cancelling the document. Only with no attempt or a
        /// clear failure does it try to cancel the document.
        /// </summary>
        private async System.Threading.Tasks.Task TryCloseAsync()
        {
            // Busy but not settled means the pay call or polling is still running. A confirmed
            // close here leaves the document as it is for manual checking.
            if (_busy && !_payConfirmed)
            {
                var ok = System.Windows.MessageBox.Show(
                    "这笔收款还在向通道确认结果，关闭窗口不会撤销已经发起的扣款。\n请先在顾客手机或收款账单上核对是否已扣款。\n\n关闭后本充值单仍保留（单号 " + _documentNo + "），请到「会员→充值/调整单」核对处理。\n确定关闭吗？",
                    "核对确认", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning);
                if (ok != System.Windows.MessageBoxResult.OK) return;
                _countdownTimer?.Stop();
                Close();
                return;
            }
            if (State == PayState.Uncertain)
            {
                var ok = System.Windows.MessageBox.Show(
                    "这笔收款结果待确认，钱可能已经扣了。关闭窗口不会撤销已扣的款。\n请先到顾客手机或收款账单核对；本充值单会保留（单号 " + _documentNo + "），切勿让人直接审核。\n\n确定关闭吗？",
                    "核对确认", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning);
                if (ok != System.Windows.MessageBoxResult.OK) return;
                _countdownTimer?.Stop();
                Close();
                return;
            }
            // No confirmation is asked here because the charge is known. The message tells the
            // operator to review the document manually rather than charge again.
            if (State == PayState.PaidNoCredit)
            {
                System.Windows.MessageBox.Show(
                    "通道已扣款成功，但自动到账失败。\n请到后台「会员→充值/调整单」手动审核该单（单号：" + _documentNo + "）。\n切勿重新收款，否则会重复扣款。",
                    "到账未完成", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                _countdownTimer?.Stop();
                Close();
                return;
            }
            if (State == PayState.Paid)
            {
                _countdownTimer?.Stop();
                Close();
                return;
            }

            // What reaches here is State None or Failed: either no attempt was made or the last
            // one clearly failed. An attempt is also in this state after a retry from uncertain,
            // with State None.
            _countdownTimer?.Stop();

            // _docLocked matters when a duplicate-payment result was followed by a retry. State is
            // then None again, yet the document must not be cancelled. An exception from the
            // delegate is swallowed and DocumentCanceled stays false, so the operator gets the
            // manual cancellation message.
            if (_cancelDocAsync != null && !_docLocked)
            {
                try { DocumentCanceled = await _cancelDocAsync(); } catch { }
                if (!DocumentCanceled)
                    System.Windows.MessageBox.Show(
                        "本次充值没有完成收款。\n请到「会员→充值/调整单」把单号 " + _documentNo + " 作废，切勿直接审核。",
                        "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }

            Close();
        }

        /// <summary>
        /// Gives the display name for three known channel codes after trimming and lowercasing
        /// them. Any other code is returned as given, without that trimming or lowercasing, and
        /// null becomes empty.
        /// </summary>
        private static string ChannelName(string channel)
        {
            switch ((channel ?? "").Trim().ToLowerInvariant())
            {
                case "sxf": return "随行付";
                case "lakala": return "拉卡拉";
                case "yeepay": return "易宝";
                default: return channel ?? "";
            }
        }
    }
}
