/*
 * Tracks whether the server is answering and drives the main window's connection indicator,
 * offline cashier mode and second-level navigation. Heartbeat and request results come in through
 * MarkServerUp and MarkServerDown, which share _serverConnected and _heartbeatConsecutiveFails.
 * The first failure shows an amber "connecting" state, the second marks the server down in red,
 * and the third and later ones try to switch to offline cashier mode. On recovery the counter is
 * reset, pending offline orders are uploaded, a cashier-only machine may be offered a data
 * exchange, and automatic offline mode is left once nothing is pending. UI updates go through
 * RunOnUi, so callers may be on any thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Utils;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Views
{
    public partial class MainWindow : Window
    {
        private void MarkServerUp(bool fromRequest)
        {
            // Captured before the flag is overwritten, so the later steps can tell a recovery from
            // an ordinary success.
            bool wasDisconnected = !_serverConnected;

            _serverConnected = true;
            _heartbeatConsecutiveFails = 0;
            // Clearing this lets the next outage log its "not auto-entering offline" reason once
            // more.
            _autoEnterSkipLogged = false;

            // 刚从掉线状态回来：有积压单据，先把单据接着传完
            if (wasDisconnected && OfflineStore.GetPendingCount() > 0)
            {
                // Runs on the calling thread, before the exchange prompt below is queued.
                TryUploadOfflineOrders();
            }

            // 收银机恢复在线：询问是否现在交换数据
            if (wasDisconnected && ClientInstallMode.IsCashierOnly && !OfflineMode.IsOffline)
            {
                RunOnUi(() =>
                {
                    try
                    {
                        // ShowYesNo returns a nullable bool; closing the box without choosing
                        // gives null, which counts as "no".
                        bool exchangeNow = ModernMessageBox.ShowYesNo(
                            "服务端已恢复连接。\n\n现在交换数据吗？\n（把离线期间的销售单传上去，并把商品、价格更新到最新）",
                            "恢复在线", ModernMessageBox.MsgBoxType.Info, this, null, null) ?? false;
                        if (exchangeNow)
                        {
                            // Modal and owned by this window, so the UI thread waits here until
                            // the exchange dialog closes.
                            new ExchangeDialog(true) { Owner = this }.ShowDialog();
                        }
                        else
                        {
                            LogOfflineEvent("恢复在线后用户选择暂不交换，下次打开软件会自动交换");
                        }
                    }
                    catch { }
                });
            }

            // 用户手动进入的离线收银模式不在这里擅自退出
            if (!fromRequest || OfflineMode.IsOffline)
            {
                // Manual offline mode is left for the user to end. Automatic offline mode ends
                // only when no orders are waiting, so unsent sales keep the till offline until
                // they are uploaded.
                if (!OfflineMode.Manual)
                {
                    try
                    {
                        if (OfflineMode.IsOffline && OfflineStore.GetPendingCount() == 0)
                        {
                            OfflineMode.Exit();
                            LogOfflineEvent("服务端恢复应答且无待上传单据，自动退出离线收银模式");
                        }
                    }
                    catch { }
                }
            }

            RunOnUi(() =>
            {
                // CompareExchange with 0 and 0 is an atomic read that never changes the flag. Once
                // the expired session has been handled (value 1), the indicator is left as it is.
                if (Interlocked.CompareExchange(ref _sessionExpiredHandled, 0, 0) == 1)
                    return;
                try { RefreshOfflineBanner(); } catch { }
                HideReconnectIndicator();
                if (InternetDot != null)
                    InternetDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                if (InternetLabel == null) return;
                InternetLabel.ToolTip = "服务端已应答。中间断过也会自己恢复，不用退出。";
                if (OfflineMode.IsOffline)
                {
                    InternetLabel.Text = "离线收银中";
                    InternetLabel.FontWeight = FontWeights.SemiBold;
                    return;
                }
                if (wasDisconnected || fromRequest)
                {
                    InternetLabel.Text = "已重连";
                    _reconnectedHideTimer?.Stop();
                    // The previous timer is stopped first, so only one revert is pending. "已重连"
                    // reverts to "在线" after 5 s even if several reconnects happen in a row.
                    _reconnectedHideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                    _reconnectedHideTimer.Tick += (s, ev) =>
                    {
                        if (InternetLabel != null)
                            InternetLabel.Text = "在线";
                        _reconnectedHideTimer.Stop();
                    };
                    _reconnectedHideTimer.Start();
                    return;
                }
                // Plain success with no prior outage and no request flag: steady online text.
                InternetLabel.Text = "在线";
            });
        }

        private void MarkServerDown(string reason)
        {
            _lastServerFailTime = DateTime.Now;
            // Worked example: the first failure brings the count to 1, and _serverConnected stays
            // true. The second brings it to 2 and marks the server down. The third brings it to 3
            // and also calls TryAutoEnterOffline, which is called again on every later failure
            // until MarkServerUp resets the count.
            _heartbeatConsecutiveFails++;
            // 第2次起才算掉线
            if (_heartbeatConsecutiveFails >= 2)
            {
                _serverConnected = false;
            }
            // 第3次起：尝试自动切换离线收银
            if (_heartbeatConsecutiveFails >= 3)
            {
                TryAutoEnterOffline();
            }

            // Null or empty reasons get a default text. Longer ones are cut to 40 characters so
            // the tooltip stays short.
            string text = string.IsNullOrEmpty(reason) ? "服务端没有应答" : reason;
            if (text.Length > 40) text = text.Substring(0, 40);

            // The lambda reads the counter when it runs, not when it was queued.
            RunOnUi(() =>
            {
                // 第 1 次失败只显示“连接中”
                if (_heartbeatConsecutiveFails < 2)
                {
                    // Amber: a single miss, still retrying.
                    if (InternetDot != null)
                        InternetDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    if (InternetLabel != null)
                    {
                        InternetLabel.Text = "连接中";
                        InternetLabel.ToolTip = "这一次没应答，再探一次。通了会自动恢复。";
                    }
                }
                else
                {
                    if (InternetDot != null)
                        InternetDot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    if (InternetLabel != null)
                    {
                        InternetLabel.Text = "没有应答";
                        InternetLabel.ToolTip = text + "\n通了会自动变回在线，不用退出，也不用重启。";
                    }
                    // The reconnect indicator is hidden because the red status now replaces it.
                    HideReconnectIndicator();
                    try { RefreshOfflineBanner(); } catch { }
                }
            });
        }

        /// <summary>
        /// Runs the action at once when already on the UI thread and queues it asynchronously
        /// otherwise. It does nothing once the dispatcher is shutting down. The catch covers only
        /// the synchronous path; exceptions from a queued action surface on the dispatcher.
        /// </summary>
        private void RunOnUi(Action action)
        {
            try
            {
                if (Dispatcher.HasShutdownStarted) return;

                if (Dispatcher.CheckAccess()) action();
                else Dispatcher.BeginInvoke(action);
            }
            catch { }
        }

        /// <summary>
        /// OfflineMode.TryCanAutoEnter decides whether switching is allowed and supplies the reason
        /// when it is not. That refusal is logged only once per outage through
        /// _autoEnterSkipLogged, which is cleared here on success or in MarkServerUp.
        /// </summary>
        private void TryAutoEnterOffline()
        {
            try
            {
                string reason;
                if (!OfflineMode.TryCanAutoEnter(out reason))
                {
                    if (!_autoEnterSkipLogged)
                    {
                        _autoEnterSkipLogged = true;
                        LogOfflineEvent("服务端连续无应答，但未自动切离线收银：" + reason);
                    }
                    return;
                }
                _autoEnterSkipLogged = false;

                OfflineMode.Enter("服务端断开，已自动切换离线收银");
                LogOfflineEvent("服务端连续无应答，自动进入离线收银模式");

                RunOnUi(() =>
                {
                    try
                    {
                        RefreshOfflineBanner();
                        UpdateNavVisibility();
                        // After switching, the cashier tab is brought to the front so selling can
                        // continue.
                        OpenTab("cashier", "收银台", false, "cashier");
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Appends one timestamped line to data/offline.log under the application base directory,
        /// creating the folder if needed. File errors are swallowed so logging cannot break the
        /// caller. The method is internal static, so other classes can call it without a window
        /// instance.
        /// </summary>
        internal static void LogOfflineEvent(string text)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "offline.log"),
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\n", DateTime.Now, text));
            }
            catch { }
        }

        private void OnApiReconnecting()
        {
            // Dispatcher.Invoke blocks the calling thread until the UI has shown the indicator,
            // unlike the queued path in RunOnUi.
            this.Dispatcher.Invoke(() =>
            {
                ShowReconnectIndicator("正在连接服务端...");
            });
        }

        private void OnApiReconnected()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Same expired-session guard as in MarkServerUp.
                if (Interlocked.CompareExchange(ref _sessionExpiredHandled, 0, 0) == 1)
                    return;
                HideReconnectIndicator();
                InternetDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                InternetLabel.Text = "已重连";
                _reconnectedHideTimer?.Stop();
                // Same 5-second "已重连" to "在线" revert as in MarkServerUp, replacing any earlier
                // timer.
                _reconnectedHideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _reconnectedHideTimer.Tick += (s, ev) =>
                {
                    InternetLabel.Text = "在线";
                    _reconnectedHideTimer.Stop();
                };
                _reconnectedHideTimer.Start();
                // RefreshCurrentTabData only writes a log line; no tab data is reloaded.
                RefreshCurrentTabData();
            });
        }

        /// <summary>
        /// Each call replaces the hide timer, so the indicator stays up for 10 s after the latest
        /// message. If the indicator element is missing, nothing is shown and no timer starts.
        /// </summary>
        private void ShowReconnectIndicator(string text)
        {
            if (ReconnectIndicator == null) return;
            ReconnectLabel.Text = text;
            ReconnectIndicator.Visibility = Visibility.Visible;
            _reconnectHideTimer?.Stop();
            _reconnectHideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _reconnectHideTimer.Tick += (s, ev) => { HideReconnectIndicator(); _reconnectHideTimer.Stop(); };
            _reconnectHideTimer.Start();
        }

        private void HideReconnectIndicator()
        {
            if (ReconnectIndicator == null) return;
            ReconnectIndicator.Visibility = Visibility.Collapsed;
        }

        private void RefreshCurrentTabData()
        {
            Log("RefreshCurrentTabData: 连接已恢复，用户可手动刷新页面");
        }

        /// <summary>
        /// Returns the cached flag without probing the server. Because the flag is cleared only at
        /// the second consecutive failure, a single miss still returns true. When it returns false,
        /// the user sees the reconnect hint instead of an error.
        /// </summary>
        public bool EnsureServerConnected()
        {
            if (_serverConnected) return true;

            // 真断了：提示文案只说眼前这一步怎么走（通了就接着用）
            try
            {
                ShowReconnectIndicator("服务端还没应答。通了就能接着用，不用退出。");
            }
            catch { }
            return false;
        }

        private void OnInternetStateChanged(bool isOnline)
        {
            this.Dispatcher.Invoke(() =>
            {
                // While offline, the feedback button is disabled and dimmed to 40% opacity.
                BtnFeedbackFab.IsEnabled = isOnline;
                BtnFeedbackFab.Opacity = isOnline ? 1 : 0.4;
                // The breathing animation is paused rather than stopped, so it resumes from where
                // it was. The null check covers the case where the storyboard has not begun.
                if (FeedbackFabBreathBegun?.Storyboard != null)
                {
                    if (isOnline) FeedbackFabBreathBegun.Storyboard.Resume(BtnFeedbackFab);
                    else FeedbackFabBreathBegun.Storyboard.Pause(BtnFeedbackFab);
                }
            });
        }

        // ==================== 二级菜单导航 ====================

        private void NavDashboard_Click(object sender, RoutedEventArgs e)
        {
            // Dashboard is the only entry that checks menu visibility; a hidden dashboard ignores
            // the click and leaves _activeNav unchanged.
            if (!IsMenuVisible("dashboard")) return;
            _activeNav = "dashboard";
            SwitchToTab("dashboard");
            UpdateNavHighlight();
        }

        private void NavCashier_Click(object sender, RoutedEventArgs e)
        {
            // Cashier opens its tab directly instead of a submenu.
            _activeNav = "cashier";
            OpenTab("cashier", "收银台", false, "cashier");
            UpdateNavHighlight();
        }

        private void NavRetail_Click(object sender, RoutedEventArgs e)
        {
            // The remaining handlers share this pattern: set _activeNav first, then show the
            // submenu with the same key, then refresh the highlight, so the highlight is updated
            // after the new key is stored.
            _activeNav = "retail";
            ShowSubMenu("retail");
            UpdateNavHighlight();
        }

        private void NavMpOps_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "mp_ops";
            ShowSubMenu("mp_ops");
            UpdateNavHighlight();
        }

        private void NavArchive_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "archive";
            ShowSubMenu("archive");
            UpdateNavHighlight();
        }

        private void NavManagement_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "management";
            ShowSubMenu("management");
            UpdateNavHighlight();
        }

        private void NavTools_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "tools";
            ShowSubMenu("tools");
            UpdateNavHighlight();
        }

        private void NavDocument_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "document";
            ShowSubMenu("document");
            UpdateNavHighlight();
        }

        private void NavStock_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "stock";
            ShowSubMenu("stock");
            UpdateNavHighlight();
        }

        private void NavExpiry_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "expiry";
            ShowSubMenu("expiry");
            UpdateNavHighlight();
        }

        private void NavPrice_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "price";
            ShowSubMenu("price");
            UpdateNavHighlight();
        }

        private void NavPromotion_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "promotion";
            ShowSubMenu("promotion");
            UpdateNavHighlight();
        }

        private void NavReport_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "report";
            ShowSubMenu("report");
            UpdateNavHighlight();
        }

        private void NavMember_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "member";
            ShowSubMenu("member");
            UpdateNavHighlight();
        }

        private void NavPurchase_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "purchase";
            ShowSubMenu("purchase");
            UpdateNavHighlight();
        }

        private void NavWholesale_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "wholesale";
            ShowSubMenu("wholesale");
            UpdateNavHighlight();
        }

        private void NavChain_Click(object sender, RoutedEventArgs e)
        {
            _activeNav = "chain";
            ShowSubMenu("chain");
            UpdateNavHighlight();
        }

        private void ShowComingSoon(string menuName)
        {
            // Replaces whatever page was shown with a centred placeholder and hides the
            // data-source bar.
            ContentArea.Children.Clear();
            DataSourceBar.Visibility = Visibility.Collapsed;

            var panel = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(new TextBlock
            {
                Text = menuName,
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeManager.Brush("TextPrimary"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = "功能开发中，敬请期待...",
                FontSize = 18,
                Foreground = ThemeManager.Brush("TextMuted"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            });
            ContentArea.Children.Add(panel);
            // All tabs are restyled as inactive and _activeTab is cleared, so no tab looks
            // selected while the placeholder is shown; the title shows the menu name.
            foreach (var tab in _tabs) UpdateTabStyle(tab, false);
            _activeTab = null;
            TitleText.Text = menuName;
        }
    }
}
