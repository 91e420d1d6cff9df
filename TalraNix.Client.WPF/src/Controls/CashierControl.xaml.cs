/*
 * Part of the cashier control that keeps a status bar showing whether the till is uploading,
 * offline, cut off from the server or online, and maps keyboard shortcuts onto the same handlers
 * the toolbar buttons use. It also opens the exchange, transfer-log and day-clear dialogs, and
 * runs the startup load. That load syncs system parameters, then products, payment methods and the
 * auto-print flag, then group promotions, and only then marks the control initialized and draws
 * the cart. Dialog handlers call RefreshModeBar after the modal closes, so the bar shows any sync
 * or mode change made inside the dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

using TalraNix.Client.WPF.Views;
namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl : UserControl
    {
        /// <summary>
        /// Picks one of four states in priority order: upload in progress, offline mode, server
        /// unreachable, online. Each earlier branch returns, so a later branch never overwrites its
        /// colors and texts. The catch-all means a missing element or a failing service read leaves
        /// the bar as it was instead of throwing out of a UI refresh.
        /// </summary>
        private void RefreshModeBar()
        {
            try
            {
                // Guards against calls made before the XAML elements exist.
                if (ModeBar == null) return;

                // The pending count is read once and reused by the offline, unreachable and online
                // branches below.
                int pending = OfflineStore.GetPendingCount();
                string syncAt = OfflineSyncService.LastSyncAt;
                bool cashierOnly = ClientInstallMode.IsCashierOnly;
                // The mode switch and exchange buttons are only shown on cashier-only installs;
                // other installs collapse them.
                if (ModeSwitchBtn != null)
                    ModeSwitchBtn.Visibility = cashierOnly ? Visibility.Visible : Visibility.Collapsed;
                if (BtnExchange != null)
                    BtnExchange.Visibility = cashierOnly ? Visibility.Visible : Visibility.Collapsed;

                // Cashier-only installs show the last sync time, or a prompt to log in online once
                // if there has been no sync yet. Other installs get a fixed install-mode notice.
                ModeDetailText.Text = cashierOnly
                    ? (string.IsNullOrEmpty(syncAt)
                        ? "离线数据包：尚未同步（请联网登录一次）"
                        : "离线数据包：" + syncAt + " 同步")
                    : "本机安装方式：不含离线收银";

                // 传输中 —— 可见提示
                string actAct = TransferLog.CurrentActivity;
                // A running transfer replaces whichever detail text was set above, so the activity
                // stays visible while it runs.
                if (!string.IsNullOrEmpty(actAct))
                    ModeDetailText.Text = "正在传输 · " + actAct;

                if (ModeBar != null)
                {
                    // 切换按钮：更新文字/颜色（离线绿「恢复在线」/在线红「切换离线收银」）与可用状态
                    ModeSwitchBtn.Content = OfflineMode.IsOffline ? "恢复在线" : "切换离线收银";
                    ModeSwitchBtn.Background = new SolidColorBrush(OfflineMode.IsOffline
                        ? Color.FromRgb(22, 163, 74)    // #16A34A 绿（恢复在线）
                        : Color.FromRgb(198, 40, 40));  // #C62828 红（切换离线收银）
                    // The switch is disabled while an upload runs, so the mode cannot be flipped
                    // partway through an upload.
                    ModeSwitchBtn.IsEnabled = !OfflineSyncService.Uploading;
                }

                // Uploading outranks offline mode. Progress shows as done/total, for example 3/10.
                // The pending text is cleared because the count is changing during the upload.
                if (OfflineSyncService.Uploading)
                {
                    ModeBar.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199)); // #FEF3C7
                    ModeBar.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
                    ModeDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    ModeText.Text = "正在上传离线单 " + OfflineSyncService.UploadDone + "/" + OfflineSyncService.UploadTotal;
                    ModeText.Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14));
                    ModePendingText.Text = "";
                    ModeUploadText.Text = "上传完成前请不要关闭程序";
                    return;
                }

                // Offline branch: with pending = 2 the text reports 2 orders waiting for upload. A
                // recorded last upload error replaces the notice about which features are limited.
                if (OfflineMode.IsOffline)
                {
                    ModeBar.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                    ModeBar.BorderBrush = new SolidColorBrush(Color.FromRgb(254, 202, 202));
                    ModeDot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    ModeText.Text = "离线收银中";
                    ModeText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                    ModePendingText.Text = pending > 0 ? "待上传 " + pending + " 单（联网后自动上传）" : "暂无待上传单据";
                    ModeUploadText.Text = string.IsNullOrEmpty(OfflineSyncService.LastUploadError)
                        ? "会员/促销/挂单取单/储值余额与积分不可用，按零售价销售；现金与扫码可收"
                        : ("上次上传有失败：" + OfflineSyncService.LastUploadError);
                    return;
                }

                // When the control is not hosted in a MainWindow, reachable stays true and the bar
                // falls through to the online state.
                var mw = Window.GetWindow(this) as MainWindow;
                bool reachable = mw == null || mw.IsServerReachable;
                if (!reachable)
                {
                    ModeBar.Background = new SolidColorBrush(Color.FromRgb(255, 247, 237));
                    ModeBar.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
                    ModeDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    ModeText.Text = "服务端未连通";
                    ModeText.Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14));
                    ModePendingText.Text = pending > 0 ? "待上传 " + pending + " 单（网络恢复后自动上传）" : "";
                    ModeUploadText.Text = "会员/促销/挂单取单/储值余额与积分暂不可用，正在自动重连";
                    return;
                }

                ModeBar.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
                ModeBar.BorderBrush = new SolidColorBrush(Color.FromRgb(200, 230, 201));
                ModeDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                ModeText.Text = "在线";
                ModeText.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                ModePendingText.Text = pending > 0 ? "待上传 " + pending + " 单（网络恢复后自动上传）" : "";
                ModeUploadText.Text = "";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exchange is refused with a message on non-cashier-only installs and while offline. Only
        /// otherwise does the exchange dialog open.
        /// </summary>
        private void BtnExchange_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ClientInstallMode.IsCashierOnly)
                {
                    ModernMessageBox.Show("本机安装方式不是纯收银，不需要交换离线数据。", "提示",
                        ModernMessageBox.MsgBoxType.Info, GetParentWindow());
                    return;
                }

                if (OfflineMode.IsOffline)
                {
                    ModernMessageBox.Show(
                        "当前离线，连不上服务端。\n\n联网后会自动交换（也可点「恢复在线」后再交换）。",
                        "无法交换",
                        ModernMessageBox.MsgBoxType.Warning,
                        GetParentWindow());
                    return;
                }

                // ShowDialog blocks until the dialog closes, so the RefreshModeBar call after it
                // sees the outcome of any exchange.
                var dlg = new Dialogs.ExchangeDialog(true) { Owner = GetParentWindow() };
                dlg.ShowDialog();
                RefreshModeBar();
            }
            catch (Exception ex)
            {
                // Failures opening the dialog are shown to the cashier rather than swallowed.
                ModernMessageBox.Show("打开交换数据失败：" + ex.Message, "错误",
                    ModernMessageBox.MsgBoxType.Error, GetParentWindow());
            }
        }

        private void BtnTransferLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike the exchange dialog, any failure here is silently ignored.
                var dlg = new Dialogs.TransferLogDialog { Owner = Window.GetWindow(this) };
                dlg.ShowDialog();
                RefreshModeBar();
            }
            catch
            {
            }
        }


        /// <summary>
        /// As a Preview (tunneling) handler this runs before the focused child gets the key, so
        /// shortcuts work wherever focus is. All shortcuts are ignored while the checkout or shift
        /// overlay is visible.
        /// </summary>
        private void CashierControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 结账/交接弹窗打开时不响应快捷键
            if (CheckoutOverlay.Visibility == Visibility.Visible ||
                ShiftOverlay.Visibility == Visibility.Visible)
                return;

            // 回车键 → 直接发起结算（必须检查购物车非空）
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // 如果焦点在输入框中，让输入框处理
                if (e.OriginalSource is TextBox)
                    return;
                // Enter checks out only with a non-empty cart and an enabled checkout button.
                // Otherwise it is left unhandled, so the focused control gets its normal behavior.
                if (_cartItems.Count > 0 && BtnCheckout != null && BtnCheckout.IsEnabled)
                {
                    e.Handled = true;
                    // Handlers invoked from shortcuts get null sender and args, so they must not
                    // depend on either.
                    BtnCheckout_Click(null, null);
                }
                return;
            }

            // Ctrl+G → 挂单
            if (e.Key == Key.G && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+G is marked handled even when parking is disabled, so the keystroke never
                // reaches the focused control.
                e.Handled = true;
                if (BtnParkOrder != null && BtnParkOrder.IsEnabled)
                    ParkCurrentOrder();
                return;
            }

            // Ctrl+M → 更多功能菜单
            if (e.Key == Key.M && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                // Ctrl+M opens the same menu as the More button, through the shared OpenMoreMenu.
                OpenMoreMenu();
                return;
            }

            // Every function key here is consumed. F1–F3, F11 and F12 act only when their button
            // is enabled, and F6 only with a non-empty cart. The rest call their handler directly
            // and leave any checks to that handler.
            switch (e.Key)
            {
                case Key.F1:
                    e.Handled = true;
                    if (BtnItemQty != null && BtnItemQty.IsEnabled)
                    {
                        BtnItemQty_Click(null, null);
                    }
                    break;

                case Key.F2:
                    e.Handled = true;
                    if (BtnItemPrice != null && BtnItemPrice.IsEnabled)
                    {
                        BtnItemPrice_Click(null, null);
                    }
                    break;

                case Key.F3:
                    e.Handled = true;
                    if (BtnItemDiscount != null && BtnItemDiscount.IsEnabled)
                    {
                        BtnItemDiscount_Click(null, null);
                    }
                    break;

                case Key.F4:
                    e.Handled = true;
                    TakeParkedOrder();
                    break;

                case Key.F5:
                    e.Handled = true;
                    BtnSelectMember_Click(null, null);
                    break;

                case Key.F6:
                    e.Handled = true;
                    if (_cartItems.Count > 0)
                    {
                        BtnClearCart_Click(null, null);
                    }
                    break;

                case Key.F7:
                    e.Handled = true;
                    BtnRefund_Click(null, null);
                    break;

                case Key.F8:
                    e.Handled = true;
                    BtnShift_Click(null, null);
                    break;

                case Key.F9:
                    e.Handled = true;
                    BtnOrders_Click(null, null);
                    break;

                case Key.F10:
                    e.Handled = true;
                    // Unlike Enter, F10 calls checkout without checking the cart count or whether
                    // the button is enabled.
                    BtnCheckout_Click(null, null);
                    break;

                case Key.F11:
                    e.Handled = true;
                    if (BtnCartDiscount != null && BtnCartDiscount.IsEnabled)
                    {
                        // The string argument selects the whole-cart adjustment: "rate" here for
                        // F11, "price" for F12.
                        OpenCheckoutAdjustDialog("rate");
                    }
                    break;

                case Key.F12:
                    e.Handled = true;
                    if (BtnCartPrice != null && BtnCartPrice.IsEnabled)
                    {
                        OpenCheckoutAdjustDialog("price");
                    }
                    break;
            }
        }

        private void BtnMore_Click(object sender, RoutedEventArgs e)
        {
            OpenMoreMenu();
        }

        private void OpenMoreMenu()
        {
            // Uses the ContextMenu attached to BtnMore. Placement is set on each open, so the menu
            // appears below the button whether it was opened by click or by Ctrl+M.
            var menu = BtnMore != null ? BtnMore.ContextMenu : null;
            if (menu == null) return;
            menu.PlacementTarget = BtnMore;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void BtnMoreDayClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The day-clear window is built in code as a modal child of the cashier's window,
                // kept off the taskbar.
                var dlg = new Window
                {
                    Title = "日清 - 库存查询",
                    Width = 1180,
                    Height = 760,
                    MinWidth = 900,
                    MinHeight = 560,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false,
                    Owner = Window.GetWindow(this)
                };
                // A resource reference rather than a fixed brush, so the background follows the
                // AppBg resource if it changes.
                dlg.SetResourceReference(Control.BackgroundProperty, "AppBg");

                var ctrl = new InventoryQueryControl(true);
                dlg.Content = ctrl;
                // Entering day-clear mode waits until Loaded so the control is in the visual tree.
                // It is scoped to the current session's store.
                dlg.Loaded += (s, ev) => ctrl.EnterDayClearMode(
                    CurrentSession.StoreId, CurrentSession.StoreName);
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("打开日清窗口失败：" + ex.Message, "提示",
                    ModernMessageBox.MsgBoxType.Warning);
            }
        }

        /// <summary>
        /// Each load step has its own try, so one failed step does not stop the later ones. A
        /// parameter sync failure is silent, while data, payment and print failures are reported.
        /// </summary>
        private async void CashierControl_Loaded(object sender, RoutedEventArgs e)
        {
            try { await SystemParamControl.SyncFromServerAsync(); } catch { }
            try { await LoadDataAsync(); }
            catch (Exception ex) { ModernMessageBox.Show("加载商品数据失败：" + ex.Message + "\n" + ex.StackTrace, "错误", ModernMessageBox.MsgBoxType.Error); }
            try { await LoadPaymentMethods(); }
            catch (Exception ex) { ModernMessageBox.Show("加载支付方式失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }

            try { await LoadAutoPrintSetting(); }
            catch (Exception ex) { ModernMessageBox.Show("加载打印设置失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
            // Runs after the auto-print setting has loaded, so the top-bar toggles start from the
            // loaded value along with AI availability and the enabled flag.
            NotifyMainWindowEngineAvailable(IsAiAvailable(), _aiScaleEnabled);
            await RefreshGroupPromotionsAsync();
            // _isInitialized is set only after all the data loads, just before the first cart
            // render.
            _isInitialized = true;
            RenderCart();
            // Focus is queued at Loaded priority after this, so the search box is focused once
            // layout has finished.
            RefreshHotkeyEnabledState();
            // 收银控制台加载后自动聚焦扫码/搜索框
            Dispatcher.BeginInvoke(new Action(() => FocusSearchBox()),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>重新加载商品/支付方式等收银核心数据</summary>
        public async void ReloadData()
        {
            // Same order as the initial load, but every failure is silent. It neither touches
            // _isInitialized nor re-notifies the top bar.
            try { await SystemParamControl.SyncFromServerAsync(); } catch { }
            try { await LoadDataAsync(); } catch { }
            try { await LoadPaymentMethods(); } catch { }
            try { await LoadAutoPrintSetting(); } catch { }
            await RefreshGroupPromotionsAsync();
            RenderCart();
        }

        /// <summary>
        /// Only the string "1" enables auto-print, and "0" disables it. A missing data object or
        /// field, or any request or parse failure, defaults to enabled.
        /// </summary>
        private async Task LoadAutoPrintSetting()
        {
            try
            {
                int userId = CurrentSession.UserId;
                // The second argument, 10000, is passed to ApiHelper.GetAsync alongside the URL.
                string result = await ApiHelper.GetAsync($"/api/peripheral/settings?userId={userId}", 10000);
                var json = JObject.Parse(result);
                var data = json["data"] as JObject;
                if (data != null && data["auto_print"] != null)
                    _autoPrintEnabled = (string)data["auto_print"] == "1";
                else
                    _autoPrintEnabled = true;
            }
            catch
            {
                _autoPrintEnabled = true;
            }
        }

        private async Task SaveAutoPrintSetting(bool isOn)
        {
            try
            {
                // The flag is sent as "1" or "0", matching what LoadAutoPrintSetting reads back.
                // Errors are ignored, so the server value can lag the local one.
                var obj = new JObject
                {
                    ["userId"] = CurrentSession.UserId,
                    ["auto_print"] = isOn ? "1" : "0"
                };
                await ApiHelper.PostAsync("/api/peripheral/settings", obj.ToString());
            }
            catch { }
        }

        public void SetAutoPrint(bool enabled)
        {
            _autoPrintEnabled = enabled;
            // Fire-and-forget save. The local flag changes at once, whether or not the save
            // succeeds.
            _ = SaveAutoPrintSetting(enabled);
        }

        /// <summary>设置 AI 是否启用</summary>
        public void SetAiEnabled(bool enabled)
        {
            // Only stores the flag. The top bar is not re-notified here.
            _aiScaleEnabled = enabled;
        }

        // ========== 公开接口 ==========

        public bool IsAiAvailable()
        {
            // Available only when the service exists and reports itself initialized.
            return _sfAiService != null && _sfAiService.IsInitialized;
        }

        public bool IsAiEnabled()
        {
            return _aiScaleEnabled;
        }

        public bool IsAutoPrintEnabled()
        {
            return _autoPrintEnabled;
        }

        // ========== 通知 MainWindow 引擎可用性 ==========

        private void NotifyMainWindowEngineAvailable(bool available, bool enabled)
        {
            // Does nothing when the parent window is not a MainWindow.
            var mw = GetParentWindow() as TalraNix.Client.WPF.Views.MainWindow;
            if (mw != null)
                mw.InitTopBarToggles(_autoPrintEnabled, available, enabled);
        }
    }
}
