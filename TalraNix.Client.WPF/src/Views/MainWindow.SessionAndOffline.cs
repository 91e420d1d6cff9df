/*
 * Tracks whether the server is reachable and whether the login session is still valid, decides
 * which menus and tabs a user may see, and runs the manual offline cashier mode. A timer-driven
 * heartbeat either keeps a logged-in session alive or probes the version endpoint when logged out,
 * and reports the outcome through MarkServerUp/MarkServerDown; an expired session stops the timer
 * and returns to the login screen. Menu visibility is layered: install mode first, then offline
 * state, then the admin role, then the loaded permission keys. UpdateNavVisibility applies this to
 * the top buttons, and the install-mode and offline-dimming passes run afterwards. Offline mode is
 * entered by hand and left by uploading pending orders or by a successful server probe, and
 * RefreshOfflineBanner redraws the banner for each state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Shared.Config;
using DocumentCatalog = TalraNix.Client.WPF.Controls.DocumentCatalog;

namespace TalraNix.Client.WPF.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read-only view of _serverConnected for other views. This file clears the flag on session
        /// expiry, and OnApiReachable reads it.
        /// </summary>
        public bool IsServerReachable
        {
            get { return _serverConnected; }
        }

        /// <summary>心跳：已登录时保活会话，未登录时探测服务端版本接口；成败都写入连接状态。</summary>
        private async void SendSessionHeartbeat(object state)
        {
            // Re-entrancy guard: if an earlier tick is still awaiting the network, this tick
            // returns at once. The finally block resets the flag to 0 on every path, including the
            // early returns, so the next tick can run.
            if (Interlocked.Exchange(ref _linkProbeBusy, 1) == 1) return;
            try
            {
                // Counts every tick that gets past the guard, whether logged in or not. The warmup
                // flag below is based on this count.
                _apiProbeTicks++;
                bool relay = ConnectionConfig.Instance.RelayEnabled;
                // 登录会话：中转连接时放宽超时
                var ok = CurrentSession.UserId > 0 && !string.IsNullOrEmpty(CurrentSession.SessionId);
                if (ok)
                {
                    try
                    {
                        // Warmup is sent on the first tick and then on every 12th. For example,
                        // ticks 1, 12 and 24 send true, while ticks 2 and 13 send false.
                        bool warm = (_apiProbeTicks == 1 || _apiProbeTicks % 12 == 0);
                        // A relay connection gets three times the direct timeout (15 s against 5
                        // s) because it adds an extra hop.
                        int timeout = relay ? 15000 : 5000;
                        // If the response has no sessionExpired field, the token is null and the
                        // check below treats it as not expired. A body that is not a JSON object
                        // makes Parse throw, and the general catch then marks the server down.
                        JToken sessionExpiredToken = JObject.Parse(await ApiHelper
                            .PostAsync("/api/auth/heartbeat", new
                            {
                                userId = CurrentSession.UserId,
                                sessionId = CurrentSession.SessionId,
                                warmup = warm
                            }, timeout))["sessionExpired"];
                        bool sessionExpired = sessionExpiredToken != null ? sessionExpiredToken.Value<bool>() : false;
                        if (sessionExpired)
                        {
                            // The early return skips MarkServerUp, so an expired session is never
                            // recorded as a healthy connection.
                            OnSessionExpired();
                            return;
                        }

                        // Reached only when the heartbeat call succeeded and the session is still
                        // valid.
                        MarkServerUp(false);
                    }
                    catch (SessionExpiredException)
                    {
                        // 登录状态已被服务端清除
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, such as a timeout, network error or bad JSON, marks
                        // the server down with the exception text. A null message is replaced by
                        // an empty string.
                        MarkServerDown(ex.Message ?? "");
                    }
                    // Stops a logged-in tick from also running the logged-out probe below.
                    return;
                }

                // 未登录：只探测服务端是否可用
                try
                {
                    // The probe uses shorter timeouts than the heartbeat (8 s via relay, 3 s
                    // direct).
                    int probeTimeout = relay ? 8000 : 3000;
                    // The response body is not read. Only success or an exception decides whether
                    // the server counts as up.
                    await ApiHelper.GetOnceAsync("/api/system/version", probeTimeout);
                    MarkServerUp(false);
                }
                catch (Exception ex)
                {
                    MarkServerDown(ex.Message ?? "");
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _linkProbeBusy, 0); }
        }
        /// <summary>
        /// Does nothing while already connected, so repeated success signals call
        /// MarkServerUp(true) only on the change from disconnected to connected.
        /// </summary>
        private void OnApiReachable()
        {
            if (_serverConnected) return;
            MarkServerUp(true);
        }
        private void OnSessionExpired()
        {
            // One-shot latch: the flag is never reset in this file. Only the first expiry report
            // shows the dialog and returns to login, even if several heartbeats or calls report
            // it.
            if (Interlocked.Exchange(ref _sessionExpiredHandled, 1) == 1) return;
            // Cleared before marshaling to the UI thread, so IsServerReachable returns false at
            // once, even before the dialog appears.
            _serverConnected = false;
            // The heartbeat runs on a timer callback, so all control updates are pushed onto the
            // UI thread.
            RunOnUi(delegate
            {
                try
                {
                    // Disposing the timer stops further heartbeats after expiry. Setting it to
                    // null keeps a second disposal from happening.
                    if (_sessionHeartbeatTimer != null) { _sessionHeartbeatTimer.Dispose(); _sessionHeartbeatTimer = null; }
                    // The connection indicator turns red, and the label and tooltip explain that
                    // the session is no longer valid.
                    if (InternetDot != null) InternetDot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));
                    if (InternetLabel != null)
                    {
                        InternetLabel.Text = "登录已失效";
                        InternetLabel.ToolTip = "本机与服务端的登录会话已失效，请重新登录。";
                    }
                    ModernMessageBox.Show("登录状态已失效，请重新登录。", "需要重新登录", ModernMessageBox.MsgBoxType.Warning, this);
                }
                catch { }
                // In its own try block, so the return to login still happens if the message box or
                // any label update above throws.
                try { var app = System.Windows.Application.Current as App; if (app != null) app.ReturnToLogin(); } catch { }
            });
        }

        /// <summary>
        /// 检查当前标签对应菜单权限，未授权则关闭该标签
        /// </summary>
        private void CloseUnauthorizedTabs()
        {
            // A null permission set means permissions are not loaded yet, so no tab is closed.
            if (_visibleMenuKeys == null) return;
            var toClose = new List<TabInfo>();
            // Both branches use IsMenuVisible, which also applies install mode and offline state.
            // While offline, every tab other than cashier and dashboard is therefore closed.
            foreach (var tab in _tabs)
            {
                if (tab.Key == "cashier")
                {
                    if (!IsMenuVisible("cashier")) toClose.Add(tab);
                }
                else
                {
                    if (!IsMenuVisible(tab.Key)) toClose.Add(tab);
                }
            }
            // Tabs are collected first and removed afterwards, because removing from _tabs during
            // the foreach above would throw.
            foreach (var tab in toClose)
            {
                // Each closed tab is removed from the list and its button from the tab bar.
                // Content that implements IDisposable is disposed.
                _tabs.Remove(tab);
                TabBar.Children.Remove(tab.TabButton);
                if (tab.Content is IDisposable disposable) disposable.Dispose();
            }
            // 如果当前标签被关闭，切换到首个可用标签
            if (_activeTab != null && toClose.Contains(_activeTab) && _tabs.Count > 0)
                ActivateTab(_tabs[0]);
        }

        /// <summary>
        /// 没有打开的标签时，按第一个可见的主菜单进入默认页面。
        /// </summary>
        private void EnsureLandingView()
        {
            // Does nothing if any tab is already open.
            if (_tabs.Count > 0) return; // 已有标签，保留用户原有选择
            // The keys are matched to _navButtons by position: navKeys[i] names _navButtons[i].
            // The two lists must keep the same order, and the loop stops at the shorter of them.
            string[] navKeys = { "dashboard", "cashier", "retail", "mp_ops", "archive", "member", "management", "purchase", "wholesale", "chain", "document", "stock", "expiry", "price", "promotion", "report", "tools" };
            for (int i = 0; i < _navButtons.Count && i < navKeys.Length; i++)
            {
                if (_navButtons[i].Visibility == Visibility.Visible)
                {
                    string key = navKeys[i];
                    // Dashboard and cashier open a tab. Any other key only selects that menu and
                    // shows its submenu. For example, if the first visible button is at index 2
                    // ("retail"), _activeNav becomes "retail" and no tab is opened.
                    if (key == "dashboard") OpenTab("dashboard", "首页", true, "dashboard");
                    else if (key == "cashier") OpenTab("cashier", "收银台", false, "cashier");
                    else { _activeNav = key; ShowSubMenu(key); UpdateNavHighlight(); }
                    return;
                }
            }
        }

        /// <summary>
        /// 检查是否拥有指定菜单权限（含别名）
        /// </summary>
        private bool HasMenuPermission(string menuKey)
        {
            // The help and manual keys are always allowed. Other keys must appear directly in the
            // loaded set, or through any alias listed in MenuKeyAliases.
            if (_visibleMenuKeys == null) return true; // 未加载权限时不限制
            // 帮助 / 使用手册是内置说明页，不进权限树，登录用户都可打开
            if (menuKey == "system_help" || menuKey == "system_manual") return true;
            // Direct match first. Aliases are checked only when the key itself is absent, and one
            // matching alias is enough.
            if (_visibleMenuKeys.Contains(menuKey)) return true;
            string[] aliases;
            if (MenuKeyAliases.TryGetValue(menuKey, out aliases))
            {
                foreach (var a in aliases)
                    if (_visibleMenuKeys.Contains(a)) return true;
            }
            return false;
        }

        /// <summary>
        /// 菜单是否可见：权限 ∩ 客户端运营范围 ∩ 离线模式约束
        /// 离线收银只允许：收银台 + 首页。其余菜单所有角色都不可见。
        /// </summary>
        private bool IsMenuVisible(string menuKey)
        {
            // Order matters: install mode and offline state are checked before the admin shortcut.
            // An admin asking for "report" while offline still gets false, while "cashier" passes
            // if the install mode allows it.
            if (!ClientInstallMode.Allows(menuKey)) return false;
            if (OfflineMode.IsOffline && menuKey != "cashier" && menuKey != "dashboard") return false;
            if (_role == "admin") return true;
            if (_visibleMenuKeys == null) return true;
            return HasMenuPermission(menuKey);
        }

        /// <summary>
        /// 菜单是否可见（仅权限 ∩ 客户端运营范围，不受离线模式约束）
        /// </summary>
        private bool IsMenuVisibleByPermission(string menuKey)
        {
            // Same as IsMenuVisible but without the offline check. UpdateNavVisibility uses it, so
            // while offline the buttons stay shown and ApplyOfflineNavHint dims them instead of
            // hiding them.
            if (!ClientInstallMode.Allows(menuKey)) return false;
            if (_role == "admin") return true;
            if (_visibleMenuKeys == null) return true;
            return HasMenuPermission(menuKey);
        }

        /// <summary>离线模式下调暗/恢复各主菜单的提示</summary>
        private void ApplyOfflineNavHint()
        {
            try
            {
                // While offline, only the cashier and dashboard buttons keep full opacity. Every
                // other button is set to 0.35 with an explanatory tooltip. When online, all
                // buttons return to 1.0 and the tooltip is cleared.
                bool off = OfflineMode.IsOffline;
                foreach (var b in _navButtons)
                {
                    bool dim = off && b != NavCashier && b != NavDashboard;
                    b.Opacity = dim ? 0.35 : 1.0;
                    b.ToolTip = dim ? "离线收银模式：只能使用收银台。点这里查看说明，服务端恢复后自动解锁。" : null;
                }
            }
            catch { }
        }

        /// <summary>离线模式下点被调暗的菜单：直接提示，不跳转登录页</summary>
        private void NavOfflineGuard(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Click guard for dimmed buttons. Setting e.Handled stops further routing, so the menu
            // does not navigate, and a tip is shown instead.
            if (!OfflineMode.IsOffline) return;
            var btn = sender as Button;
            if (btn == null || btn == NavCashier || btn == NavDashboard) return;
            e.Handled = true;
            // A null title selects the generic header in ShowOfflineBlockedTip.
            ShowOfflineBlockedTip(null);
        }

        private void ShowOfflineBlockedTip(string targetTitle)
        {
            try
            {
                // The tip includes the pending upload count and the last sync time. If either read
                // throws, the outer catch swallows it and no tip is shown.
                int pending = OfflineStore.GetPendingCount();
                string lastSync = OfflineSyncService.LastSyncAt;
                // With a target title, the header names the page that cannot open. Otherwise a
                // generic header is used.
                string header = string.IsNullOrEmpty(targetTitle)
                    ? "当前是离线收银模式，只能使用收银台。"
                    : "当前是离线收银模式，【" + targetTitle + "】暂时打不开。";
                string msg =
                    header + "\n\n" +
                    "• 商品、会员、库存、采购、报表等其它功能都要连上服务端才能用\n" +
                    "• 服务端恢复后会自动解除离线，菜单随之恢复，不用重启\n" +
                    (pending > 0 ? "• 本机还有 " + pending + " 张离线单待上传，联网后会自动上传，不会丢\n" : "• 暂无待上传单据\n") +
                    "• 离线数据包：" + (string.IsNullOrEmpty(lastSync) ? "尚未同步（请联网登录一次）" : lastSync + " 同步");
                ModernMessageBox.Show(msg, "离线模式提示",
                    ModernMessageBox.MsgBoxType.Warning, this);
            }
            catch { }
        }

        /// <summary>刷新离线状态横幅与菜单提示（主线程安全）</summary>
        private void RefreshOfflineBanner()
        {
            // Each status read has its own try block, so a failing offline store still lets the
            // banner draw with defaults: 0 pending, no sync time, not uploading.
            try
            {
                int pending = 0;
                try { pending = OfflineStore.GetPendingCount(); } catch { }
                string lastSync = "";
                try { lastSync = OfflineSyncService.LastSyncAt; } catch { }
                bool uploading = false;
                try { uploading = OfflineSyncService.Uploading; } catch { }
                // 没有 lastSync 时再探测本地库是否可用
                string syncLine;
                // With a sync time, that time is shown. Without one, the local store is probed to
                // tell "never synced" apart from "offline component unusable", and the probe's
                // error text is shown in the second case.
                if (!string.IsNullOrEmpty(lastSync)) syncLine = "离线数据包：" + lastSync + " 同步";
                else
                {
                    string probeErr = "";
                    bool ok = false;
                    try { ok = OfflineStore.TryProbe(out probeErr); } catch (Exception ex) { probeErr = ex.Message ?? ex.GetType().Name; }
                    syncLine = ok ? "离线数据包：尚未同步（需联网登录一次）" : ("离线组件不可用：" + probeErr + "（请用最新安装包覆盖安装）");
                }

                // Three layouts: offline mode, online but disconnected, and connected. Only the
                // connected layout hides the banner.
                if (OfflineMode.IsOffline)
                {
                    OfflineBanner.Visibility = Visibility.Visible;
                    OfflineBannerText.Text = "离线收银中（仅纯收银）：按零售价销售，不支持会员、促销、挂单取单、储值余额/积分；扫码付款本机直连真扣，其它电子支付只登记不核验；单据暂存本机";
                    // While uploading, progress is shown from UploadDone/UploadTotal, for example
                    // "正在上传 3/10 单". Otherwise the pending count is shown.
                    OfflinePendingText.Text = uploading
                        ? "正在上传 " + OfflineSyncService.UploadDone + "/" + OfflineSyncService.UploadTotal + " 单"
                        : (pending > 0 ? "待上传 " + pending + " 单" : "暂无待上传单据");
                    OfflineSyncText.Text = syncLine;
                    // In offline mode the enter button's caption changes to "恢复在线".
                    // OfflineEnterBtn_Click chooses its action from OfflineMode, not from this
                    // caption.
                    OfflineEnterBtn.Visibility = Visibility.Visible;      // 离线中显示「恢复在线」
                    OfflineEnterBtn.Content = "恢复在线";
                    OfflineUploadBtn.Visibility = Visibility.Visible;     // 离线中显示「立即上传」
                    OfflineUploadBtn.Content = uploading ? "上传中…" : "立即上传";
                    // The upload button is enabled only when no upload is running and at least one
                    // order is pending.
                    OfflineUploadBtn.IsEnabled = !uploading && pending > 0;
                    if (InternetLabel != null) { InternetLabel.Text = "离线收银中"; InternetLabel.FontWeight = System.Windows.FontWeights.SemiBold; }
                    // Re-runs the menu pass so the offline dimming is applied.
                    UpdateNavVisibility();
                }
                else if (!_serverConnected)
                {
                    // 连接断开：自动显示横幅，提供手动进入离线收银
                    OfflineBanner.Visibility = Visibility.Visible;
                    OfflineBannerText.Text = "服务端连接已断开";
                    // When nothing is pending, the pending line is left blank in the disconnected
                    // layout.
                    OfflinePendingText.Text = pending > 0
                        ? (uploading ? "正在上传 " + OfflineSyncService.UploadDone + "/" + OfflineSyncService.UploadTotal + " 单" : "待上传 " + pending + " 单")
                        : "";
                    OfflineSyncText.Text = syncLine;
                    // 离线收银只允许纯收银安装方式（管理端/管理收银一体必须在线）
                    OfflineEnterBtn.Visibility = (OfflineSyncService.HasOfflineData && ClientInstallMode.IsCashierOnly)
                        ? Visibility.Visible
                        : Visibility.Collapsed;    // 纯收银端可手动进入离线
                    // The button only offers the switch. It is shown above only when offline data
                    // exists and the install is cashier-only.
                    OfflineEnterBtn.Content = "切换到离线收银";
                    // The upload button is hidden while the app is not in offline mode.
                    OfflineUploadBtn.Visibility = Visibility.Collapsed; // 在线时隐藏「立即上传」
                }
                else
                {
                    // Connected layout: the banner is hidden, the label weight returns to normal,
                    // and the menu pass below restores normal opacity.
                    OfflineBanner.Visibility = Visibility.Collapsed;
                    if (InternetLabel != null) { InternetLabel.FontWeight = System.Windows.FontWeights.Normal; }
                    // 在线：离线期间隐藏的菜单在这里恢复显示（依权限+客户端范围+在线状态）
                    UpdateNavVisibility();
                }
            }
            catch { }
        }

        /// <summary>
        /// 有待上传的离线单时：上传离线单，全部成功后自动回到在线模式。
        /// </summary>
        private async Task TryUploadOfflineOrders()
        {
            try
            {
                // Silent guards: no message is shown if the install is not cashier-only, if an
                // upload is already running, or if nothing is pending.
                if (!ClientInstallMode.IsCashierOnly) return;            // 离线上传/回线仅纯收银
                if (OfflineSyncService.Uploading) return;                 // 正在上传，跳过
                if (OfflineStore.GetPendingCount() == 0) return;          // 没有离线单
                // The tuple holds the success count, the failure count and the error text, in that
                // order.
                var result = await OfflineSyncService.UploadPendingAsync();
                int ok = result.Item1, fail = result.Item2;
                string err = result.Item3;
                // The result handling runs on the dispatcher thread, because it shows dialogs and
                // changes banner controls.
                Dispatcher.Invoke(() =>
                {
                    RefreshOfflineBanner();
                    // Outcomes: all succeeded while offline means leave offline mode. All
                    // succeeded while online means only an info message. Any failure means a
                    // warning with the error, and offline mode stays on. For example, ok=5, fail=0
                    // while offline shows the message and then calls Exit.
                    if (fail == 0 && ok > 0 && OfflineMode.IsOffline)
                    {
                        ModernMessageBox.Show("离线单已全部上传成功（" + ok + " 单），已恢复在线模式。", "上传完成",
                            ModernMessageBox.MsgBoxType.Info, this);
                        // 上传成功 = 服务端确实可用：立即退出离线，恢复菜单
                        OfflineMode.Exit();
                        // Redrawn again after Exit so the banner switches to the connected or
                        // disconnected layout, and the current tab's data is reloaded.
                        RefreshOfflineBanner();
                        RefreshCurrentTabData();
                    }
                    else if (fail == 0 && ok > 0)
                        ModernMessageBox.Show("离线单已上传成功（" + ok + " 单）", "上传完成",
                            ModernMessageBox.MsgBoxType.Info, this);
                    else if (fail > 0)
                        ModernMessageBox.Show("已上传 " + ok + " 单，" + fail + " 单失败，稍后会继续重试。\n" + err, "部分上传失败",
                            ModernMessageBox.MsgBoxType.Warning, this);
                    else if (fail == 0 && ok == 0 && OfflineMode.IsOffline)
                    {
                        // 队列已空且服务端可达：恢复在线
                        OfflineMode.Exit();
                        // Nothing uploaded and nothing failed while offline: offline mode is left
                        // with no dialog.
                        RefreshOfflineBanner();
                        RefreshCurrentTabData();
                    }
                });
            }
            catch (Exception ex)
            {
                // 只写日志
                try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "offline.log"), string.Format("[{0:yyyy-MM-dd HH:mm:ss}] 上传离线单异常: {1}\n", DateTime.Now, ex.Message)); } catch { }
            }
        }

        private void OfflineUploadBtn_Click(object sender, RoutedEventArgs e)
        {
            // Errors are handled inside TryUploadOfflineOrders, which writes them to offline.log.
            TryUploadOfflineOrders();
        }

        private void OfflineEnterBtn_Click(object sender, RoutedEventArgs e)
        {
            // One button serves both directions, chosen by the current offline state rather than
            // by its caption.
            if (OfflineMode.IsOffline)
            {
                TryExitOfflineManually();
            }
            else
            {
                EnterOfflineManually();
            }
        }

        /// <summary>离线单传输日志</summary>
        private void OfflineTransferLogBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the transfer log as a modal dialog owned by this window. Any failure is
            // ignored.
            try { new TalraNix.Client.WPF.Dialogs.TransferLogDialog { Owner = this }.ShowDialog(); } catch { }
        }

        public void EnterOfflineManually()
        {
            try
            {
                // Checks run in order: install mode, already offline, store probe, offline data
                // package, local account, then the user's confirmation. The first check that fails
                // shows its reason and stops.
                LogOfflineEvent("点击「切换离线收银」：当前 IsOffline=" + OfflineMode.IsOffline);
                if (!ClientInstallMode.IsCashierOnly)
                {
                    LogOfflineEvent("切换离线被拦：本机安装方式不是纯收银");
                    ModernMessageBox.Show("本机不是「纯收银」安装方式，不能使用离线收银。\n\n离线收银只开放给纯收银安装的收银电脑（需要请用「纯收银」安装包重装）。",
                        "无法切换离线", ModernMessageBox.MsgBoxType.Warning, this);
                    return;
                }
                // 已经是离线模式：不重复进入，重复进入无意义
                if (OfflineMode.IsOffline)
                {
                    ModernMessageBox.Show("当前已经是离线收银模式。\n\n联网后会自动上传离线单并自动回到在线。",
                        "已经是离线模式", ModernMessageBox.MsgBoxType.Info, this);
                    return;
                }
                string probeErr = "";
                // The probe's error text is logged and shown to the user, so a store that cannot
                // be opened never enters offline mode.
                if (!OfflineStore.TryProbe(out probeErr))
                {
                    LogOfflineEvent("切换离线被拦：离线组件不可用 - " + probeErr);
                    ModernMessageBox.Show("离线收银组件不可用，不能切换。\n\n原因：" + probeErr + "\n\n请用最新安装包覆盖安装后重试（旧安装包缺离线运行库）。",
                        "无法切换离线", ModernMessageBox.MsgBoxType.Warning, this);
                    return;
                }
                if (!OfflineSyncService.HasOfflineData)
                {
                    ModernMessageBox.Show("本机还没有离线数据包，不能离线收银。\n\n请先在联网状态登录一次（登录后会自动下载商品、价格、付款方式与收款通道配置）。",
                        "无法切换离线", ModernMessageBox.MsgBoxType.Warning, this);
                    return;
                }
                if (!OfflineStore.HasAnyAccount())
                {
                    ModernMessageBox.Show("本机还没有离线账号，不能离线收银。\n\n请先在联网状态用收银账号登录一次。",
                        "无法切换离线", ModernMessageBox.MsgBoxType.Warning, this);
                    return;
                }
                // Anything other than an explicit yes cancels the switch, including a closed
                // dialog.
                if (ModernMessageBox.ShowYesNo(
                        "切换到离线收银后：\n\n" +
                        "可以做：收银台卖货（本机已同步的商品与零售价，一律按零售价销售）\n" +
                        "收款：现金；扫码付款由本机直连支付通道扣款（真扣，不等服务端）\n" +
                        "只登记不核验：另设的微信/支付宝/银行卡等静态电子支付方式，请自行确认到账\n" +
                        "不能做：会员（查询/会员价/积分）、促销、挂单取单、储值余额/专项余额/积分付款，以及收银台以外的任何功能\n" +
                        "单据先存本机，联网后自动上传，不会丢\n\n" +
                        "确定切换到离线收银吗？",
                        "切换到离线模式", ModernMessageBox.MsgBoxType.Warning, this) != true)
                    return;

                // 手动进入离线：心跳也不会把它拉回线上
                OfflineMode.Enter("手动切换到离线模式", true);
                // Each step is written to the offline event log, both the blocked paths and this
                // successful manual switch.
                LogOfflineEvent("手动切换到离线收银模式（服务端仍在线，心跳不会自动拉回）");
                // Redraws the banner into the offline layout before the tabs are rearranged.
                RefreshOfflineBanner();
                // 关掉所有非收银台标签
                try
                {
                    // Iterates backwards so indices stay valid if CloseTab removes entries from
                    // _tabs.
                    for (int i = _tabs.Count - 1; i >= 0; i--)
                    {
                        if (_tabs[i].Key != "cashier") CloseTab(_tabs[i].Key);
                    }
                    // Makes sure the cashier tab is open, whether or not it was open before.
                    OpenTab("cashier", "收银台", false, "cashier");
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Failures from any step above are logged and reported in a message box. The box
                // suggests reinstalling if an assembly is missing.
                LogOfflineEvent("切换离线模式异常: " + ex.Message);
                try { ModernMessageBox.Show("切换离线失败：" + ex.Message + "\n\n若提示缺少程序集，请用最新安装包覆盖安装后重试。", "无法切换", ModernMessageBox.MsgBoxType.Warning, this); } catch { }
            }
        }

        /// <summary>
        /// Probes the server before leaving offline mode. Any exception, including a timeout after
        /// 8 s, leaves the mode unchanged and shows a "still not connected" warning.
        /// </summary>
        public async void TryExitOfflineManually()
        {
            try
            {
                // 手动恢复在线前先实际探测服务端，服务端未恢复就不退出
                await ApiHelper.GetAsync("/api/system/version", 8000);
                // Reached only after the version call succeeded.
                MarkServerUp(true);   // 服务端在线 → 标记连接恢复
                // 有待上传的离线单时先上传，上传成功后会自动回线；否则直接退出离线，释放菜单
                if (OfflineStore.GetPendingCount() > 0)
                {
                    // With pending orders, leaving offline mode is handed to the upload handler,
                    // which exits only if every order uploads. If some uploads fail, the app stays
                    // offline.
                    TryUploadOfflineOrders();
                }
                else
                {
                    // With nothing pending, offline mode is left at once, the event is logged, the
                    // banner is redrawn and the user is told.
                    OfflineMode.Exit();
                    LogOfflineEvent("手动恢复在线（手动离线，服务端已应答）");
                    RefreshOfflineBanner();
                    ModernMessageBox.Show("服务端已恢复，已切回在线模式。", "已恢复在线", ModernMessageBox.MsgBoxType.Info, this);
                }
            }
            catch
            {
                ModernMessageBox.Show("还是连不上服务端，请检查网络或稍后再试。\n\n离线收银可以继续用，单据都存在本机，不会丢。", "仍未连接", ModernMessageBox.MsgBoxType.Warning, this);
            }
        }
        /// <summary>
        /// Public check for other views. It uses IsMenuVisible, so offline state and install mode
        /// restrict callers as well as permissions.
        /// </summary>
        public bool HasPermission(string menuKey)
        {
            return IsMenuVisible(menuKey);
        }

        /// <summary>
        /// 根据菜单权限控制顶部主菜单按钮的显示与隐藏
        /// </summary>
        private void UpdateNavVisibility()
        {
            // If permissions are not loaded, or the role is admin, every button is shown, then the
            // install-mode and offline-dimming passes run.
            if (_visibleMenuKeys == null || _role == "admin")
            {
                // admin 或空权限：显示所有菜单
                foreach (var nb in _navButtons) nb.Visibility = Visibility.Visible;
                ApplyClientInstallMode();
                ApplyOfflineNavHint();
                return;
            }

            // 按主菜单分组逐个检查权限
            var navGroups = new Dictionary<string, string[]>
            {
                { "cashier", new[] { "cashier", "product" } },
                { "retail", new[] { "retail_orders", "retail_detail", "retail_return", "retail_report", "retail_cashier_report", "retail_payment_report", "shift_detail", "shift_summary", "payment_methods", "retail_settings", "cashier_cart", "cashier_display", "cashier_device", "cashier_search", "cashier_member", "peripheral_config", "ai_scale", "receipt_config", "weigh_config", "receipt_printer", "scale_config", "cash_drawer", "yeepay_config", "scanpay_config", "gross_profit_detail", "gross_profit_summary" } },
                { "mp_ops", new[] { "mp_ops_dashboard", "mp_shop_products", "shop_orders", "shop_settings", "shop_order_payment", "mp_ticket_products", "ticket_orders", "ticket_settings", "mp_jzbj_services", "mp_jzbj_orders", "mp_recycle_categories", "mp_recycle_orders", "mp_laundry_services", "mp_laundry_orders", "mp_secondhand_posts", "mp_zones", "mp_point_mall_settings", "mp_point_mall_products", "mp_point_mall_categories", "mp_point_mall_orders", "miniprogram_settings", "mp_member_settings" } },
                { "archive", new[] { "product", "category", "brand", "supplier", "supplier_category", "wholesale_category", "wholesale_customer", "product_settings", "sku_manage", "product_combo", "product_spec_group", "data_import" } },
                { "member", new[] { "member_category", "member", "point_rule_settings", "product_point_matrix", "point_matrix_log", "balance_adjustment", "member_recharge_rule", "points_adjustment", "member_consumption_flow", "member_consumption_detail", "member_points_log", "member_balance_log", "special_balance_settings", "special_balance_adjustment", "special_balance_log", "cashier_topup", "recharge_receipt_config", "member_bill", "member_login" } },
                { "management", new[] { "account", "menu_permission", "data_maintenance", "retail_data_cleanup", "system_setting", "system_info", "cloud_status", "document_setting", "doc_search_setting", "doc_font_setting", "express_config", "access_control" } },
                // 业务单据菜单：单据目录生成的 key 再加上固定的 key
                { "chain", DocumentCatalog.Keys(DocumentCatalog.Family.ChainNormal, DocumentCatalog.Family.ChainFund).Concat(new[] { "store", "commission", "replenish_summary", "pick_summary" }).ToArray() },
                { "purchase", DocumentCatalog.Keys(DocumentCatalog.Family.PurchaseNormal, DocumentCatalog.Family.PurchaseFund).Concat(new[] { "purchase_detail", "purchase_summary", "purchase_report", "purchase_analysis", "supplier_bill_query", "payable_ledger", "payable_detail" }).ToArray() },
                { "wholesale", DocumentCatalog.Keys(DocumentCatalog.Family.WholesaleNormal, DocumentCatalog.Family.WholesaleFund).Concat(new[] { "wholesale_detail", "wholesale_summary", "wholesale_purchase_summary", "wholesale_report", "wholesale_analysis", "customer_bill", "receivable_ledger", "receivable_detail" }).ToArray() },
                { "document", DocumentCatalog.Keys(DocumentCatalog.Family.DocumentNormal, DocumentCatalog.Family.DocumentFund).Concat(new[] { "batch_stocktake" }).ToArray() },
                { "stock", new[] { "inventory_query", "inventory_detail", "inventory_summary", "inventory_summary_by_doc", "cost_detail", "cost_summary", "cost_summary_by_doc", "cost_gross_profit_detail", "cost_gross_profit_summary", "cost_adjust" } },
                { "expiry", new[] { "expiry_report", "expiry_register", "expiry_flow" } },
                { "price", new[] { "price_adjustment", "price_history", "current_price" } },
                { "promotion", new[] { "promotion_list", "promotion_realtime" } },
                { "report", new[] { "gross_profit_detail", "gross_profit_summary" } },
                { "tools", new[] { "scale_upload" } }
            };

            // Maps top-level menu keys to their buttons. Dashboard is not in this map and is
            // handled separately below.
            var navButtons = new Dictionary<string, Button>
            {
                { "cashier", NavCashier },
                { "retail", NavRetail },
                { "mp_ops", NavMpOps },
                { "archive", NavArchive },
                { "member", NavMember },
{ "management", NavManagement },
                { "purchase", NavPurchase },
                { "wholesale", NavWholesale },
                { "chain", NavChain },
                { "document", NavDocument },
                { "stock", NavStock },
                { "expiry", NavExpiry },
                { "price", NavPrice },
                { "promotion", NavPromotion },
                { "report", NavReport },
                { "tools", NavTools }
            };

            foreach (var kvp in navButtons)
            {
                var navName = kvp.Key; var btn = kvp.Value;
                // A button is shown if any key in its group passes. For example, a user who only
                // has gross_profit_detail sees both Retail and Report, because that key is in both
                // groups.
                if (navGroups.TryGetValue(navName, out var keys))
                {
                    bool visible = keys.Any(k => IsMenuVisibleByPermission(k)); // 离线恢复 UI 用（不受离线约束）
                    btn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // 首页菜单按权限显示
            NavDashboard.Visibility = IsMenuVisibleByPermission("dashboard") ? Visibility.Visible : Visibility.Collapsed;

            // Runs after the permission pass so install mode has the last word. On a cashier-only
            // install every button except cashier is collapsed, even if permissions allow it.
            ApplyClientInstallMode();
            ApplyOfflineNavHint();

            // 当前激活的菜单如果被隐藏，切到收银台或首页
            if (NavCashier.Visibility == Visibility.Visible)
            {
                // If the active menu's button was just collapsed, the cashier is opened when its
                // button is visible. If the cashier itself is hidden while active, the dashboard
                // is opened when visible. An active "dashboard" is never in the map, so it is
                // never switched.
                if (_activeNav != "cashier" && navButtons.TryGetValue(_activeNav, out var activeBtn) && activeBtn.Visibility == Visibility.Collapsed)
                    NavCashier_Click(null, null);
            }
            else if (_activeNav == "cashier" && NavDashboard.Visibility == Visibility.Visible)
            {
                NavDashboard_Click(null, null);
            }
        }

        private void ApplyClientInstallMode()
        {
            // On cashier-only installs, every nav button except cashier is collapsed. Admin-only
            // installs hide just the cashier button.
            if (ClientInstallMode.IsCashierOnly)
            {
                foreach (var b in _navButtons)
                    b.Visibility = b == NavCashier ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (ClientInstallMode.IsAdminOnly)
            {
                NavCashier.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 获取品牌名称（由任一视图调用）
        /// </summary>
        public string GetBrandName()
        {
            return _currentBrandName;
        }

        private async void LoadBrandName()
        {
            try
            {
                // The brand comes from the OEM configuration. The cached name is what GetBrandName
                // returns to other views.
                var oem = OemConfig.Instance;
                var brandName = oem.ProductName;
                var companyInfo = oem.Company;
                if (!string.IsNullOrEmpty(oem.Website)) companyInfo += "  " + oem.Website;
                _currentBrandName = brandName;
                // 更新窗口标题与图标
                this.Dispatcher.Invoke(() =>
                {
                    Title = brandName;
                    try
                    {
                        // The icon is replaced only if the runtime icon file exists. Any load
                        // failure keeps the current icon.
                        string appIcon = OemConfig.GetRuntimeAppIconPath();
                        if (File.Exists(appIcon))
                            Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(appIcon));
                    }
                    catch { }
                });
            }
            catch { }
        }

        private async void LoadMerchantName()
        {
            try
            {
                // Any failure, such as a timeout after 10 s, bad JSON or a false or missing
                // success flag, leaves the footer unchanged.
                var json = await ApiHelper.GetAsync("/api/system/store-profile", 10000);
                var parsed = Newtonsoft.Json.Linq.JObject.Parse(json);
                if (parsed["success"]?.Value<bool>() != true) return;
                // A missing storeName becomes an empty string, and the footer then shows a dash
                // ("—").
                string name = parsed["data"]?["storeName"]?.Value<string>() ?? "";
                Dispatcher.Invoke(() =>
                {
                    // The footer text element may not exist yet, in which case nothing is updated.
                    if (_footerCustomerText == null) return;
                    _footerCustomerText.Text = string.IsNullOrEmpty(name) ? "—" : name;
                    _footerCustomerText.ToolTip = name;
                });
            }
            catch { }
        }
    }
}
