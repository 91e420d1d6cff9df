/*
 * Provides several cashier screen actions: a modal scan-to-pay window for Yeepay, the AI scale
 * tint and training dialog, switching refund mode on and off, the shift handover panel with its
 * receipt printout, and a check for whether a payment should open the cash drawer. The pay
 * window's controls and flags sit on one YeepayScanState object, and every button, key and Loaded
 * handler of that window is a method of that object. The shift flow runs in three steps.
 * BtnShift_Click first fills ShiftStartTime and ShiftEndTime. ShiftConfirm_Click then posts that
 * same range, and PrintShiftReceipt fetches the summary for it again.
 */
using System.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls {
    public partial class CashierControl : System.Windows.Controls.UserControl {

        /// <summary>
        /// Builds the whole scan-pay window in code and then shows it modally. The method contains
        /// no await, so the task it returns completes only after ShowDialog returns, which happens
        /// once the window has been closed by one of the state handlers.
        /// </summary>
        private async System.Threading.Tasks.Task DoYeepayPay(string orderNo, decimal amount, Newtonsoft.Json.Linq.JObject orderToSave) {
            // One state object carries the window, its controls, the amount and the order data, so
            // the separate click, key and Loaded handlers all act on the same instance without
            // closures.
            CashierControl.YeepayScanState state = new CashierControl.YeepayScanState();
            state.owner = this;
            state.orderToSave = orderToSave;
            state.amount = amount;
            state.countdownTimer = null;
            state.scanWin = new System.Windows.Window();
            state.scanWin.Title = "易宝扫码支付";
            state.scanWin.Width = 450;
            state.scanWin.Height = 400;
            state.scanWin.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // Owner is required for CenterOwner placement to work and keeps the dialog tied to the
            // cashier's parent window.
            state.scanWin.Owner = this.GetParentWindow();
            state.scanWin.Topmost = true;
            state.scanWin.ResizeMode = System.Windows.ResizeMode.NoResize;
            // With no system title bar the window cannot be closed from the chrome, so the ✕
            // button in the header is the in-window way to close it.
            state.scanWin.WindowStyle = System.Windows.WindowStyle.None;
            state.scanWin.Background = TalraNix.Client.WPF.Themes.ThemeManager.Brush("CardBg");
            state.scanWin.AllowsTransparency = false;
            System.Windows.Controls.Grid mainGrid = new System.Windows.Controls.Grid();
            mainGrid.Margin = new System.Windows.Thickness(0);

            System.Windows.Controls.Border headerBar = new System.Windows.Controls.Border();
            headerBar.Background = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextPrimary");
            headerBar.Padding = new System.Windows.Thickness(24, 16, 8, 16);

            System.Windows.Controls.Grid headerGrid = new System.Windows.Controls.Grid();
            headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            System.Windows.Controls.TextBlock titleText = new System.Windows.Controls.TextBlock();
            titleText.Text = "扫码付款";
            titleText.FontSize = 20;
            titleText.FontWeight = System.Windows.FontWeights.Bold;
            titleText.Foreground = System.Windows.Media.Brushes.White;
            titleText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            titleText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(titleText, 0);

            System.Windows.Controls.Button closeBtn = new System.Windows.Controls.Button();
            closeBtn.Content = "✕";
            closeBtn.FontSize = 18;
            closeBtn.Width = 36;
            closeBtn.Height = 36;
            closeBtn.Background = System.Windows.Media.Brushes.Transparent;
            closeBtn.Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextSecondary");
            closeBtn.BorderThickness = new System.Windows.Thickness(0);
            closeBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            closeBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            closeBtn.Cursor = System.Windows.Input.Cursors.Hand;
            System.Windows.Controls.Grid.SetColumn(closeBtn, 1);

            headerGrid.Children.Add(titleText);
            headerGrid.Children.Add(closeBtn);
            headerBar.Child = headerGrid;

            System.Windows.Controls.StackPanel mainPanel = new System.Windows.Controls.StackPanel();
            mainPanel.Margin = new System.Windows.Thickness(32, 24, 32, 24);

            // 金额
            System.Windows.Controls.TextBlock amountText = new System.Windows.Controls.TextBlock();
            // The amount is formatted with two decimals, so 12.5 is shown as "12.50".
            amountText.Text = "应收金额：¥" + state.amount.ToString("0.00");
            amountText.FontSize = 22;
            amountText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E85D3A"));
            amountText.FontWeight = System.Windows.FontWeights.Bold;
            amountText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            amountText.Margin = new System.Windows.Thickness(0, 0, 0, 4);
            mainPanel.Children.Add(amountText);

            // 订单号
            state.orderText = new System.Windows.Controls.TextBlock();
            // orderText is kept on state rather than as a local, so the handlers can still reach
            // it after this method returns.
            state.orderText.Text = "订单号：" + orderNo;
            state.orderText.FontSize = 12;
            state.orderText.Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextSecondary");
            state.orderText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            state.orderText.Margin = new System.Windows.Thickness(0, 0, 0, 20);
            mainPanel.Children.Add(state.orderText);

            // ====== 输入面板 ======
            state.inputPanel = new System.Windows.Controls.StackPanel();

            System.Windows.Controls.TextBlock hintText = new System.Windows.Controls.TextBlock();
            hintText.Text = "请扫描用户付款码";
            hintText.FontSize = 14;
            hintText.Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextSecondary");
            hintText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            hintText.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            state.inputPanel.Children.Add(hintText);

            // 授权码输入框
            state.txtAuthCode = new System.Windows.Controls.TextBox();
            // The scanned code lands in this text box. Its KeyDown handler is attached further
            // down, once the buttons exist.
            state.txtAuthCode.FontSize = 20;
            state.txtAuthCode.Padding = new System.Windows.Thickness(16, 12, 16, 12);
            state.txtAuthCode.Margin = new System.Windows.Thickness(40, 0, 40, 16);
            state.txtAuthCode.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            state.txtAuthCode.Text = "";
            state.inputPanel.Children.Add(state.txtAuthCode);

            // 按钮行：确认支付 + 取消
            System.Windows.Controls.StackPanel btnRow = new System.Windows.Controls.StackPanel();
            btnRow.Orientation = System.Windows.Controls.Orientation.Horizontal;
            btnRow.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

            System.Windows.Controls.Button cancelBtn = new System.Windows.Controls.Button();
            cancelBtn.Content = "取消支付";
            cancelBtn.Width = 120;
            cancelBtn.Height = 44;
            cancelBtn.FontSize = 14;
            cancelBtn.Background = TalraNix.Client.WPF.Themes.ThemeManager.Brush("InfoBg");
            cancelBtn.Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextPrimary");
            cancelBtn.BorderThickness = new System.Windows.Thickness(0);
            // The cancel button is attached to a state method like every other control here. It is
            // added to the row after the pay button, so it appears to the right.
            cancelBtn.Click += new System.Windows.RoutedEventHandler(state.CancelButton_Click);

            state.btnPay = new System.Windows.Controls.Button();
            state.btnPay.Content = "确认支付";
            state.btnPay.Width = 160;
            state.btnPay.Height = 44;
            state.btnPay.FontSize = 16;
            state.btnPay.FontWeight = System.Windows.FontWeights.Bold;
            // The right margin of 16 is the only gap between the pay and cancel buttons, because
            // the pay button is added to the horizontal row first.
            state.btnPay.Margin = new System.Windows.Thickness(0, 0, 16, 0);
            state.btnPay.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E85D3A"));
            state.btnPay.Foreground = System.Windows.Media.Brushes.White;
            state.btnPay.BorderThickness = new System.Windows.Thickness(0);
            btnRow.Children.Add(state.btnPay);
            btnRow.Children.Add(cancelBtn);
            state.inputPanel.Children.Add(btnRow);
            // 授权码按键
            state.txtAuthCode.KeyDown += new System.Windows.Input.KeyEventHandler(state.AuthCode_KeyDown);
            mainPanel.Children.Add(state.inputPanel);

            // ====== 结果面板（默认隐藏） ======
            state.resultPanel = new System.Windows.Controls.StackPanel();
            // The result panel starts collapsed, so only the input panel is visible at first. Its
            // Complete and Retry buttons are also collapsed within it.
            state.resultPanel.Visibility = System.Windows.Visibility.Collapsed;

            state.statusIcon = new System.Windows.Controls.TextBlock();
            state.statusIcon.Text = "⏳";
            state.statusIcon.FontSize = 48;
            state.statusIcon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            state.statusIcon.Margin = new System.Windows.Thickness(0, 10, 0, 8);
            state.resultPanel.Children.Add(state.statusIcon);

            state.statusText = new System.Windows.Controls.TextBlock();
            state.statusText.Text = "正在等待支付...";
            state.statusText.FontSize = 18;
            state.statusText.FontWeight = System.Windows.FontWeights.Bold;
            state.statusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"));
            state.statusText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            state.statusText.Margin = new System.Windows.Thickness(0, 0, 0, 4);
            state.resultPanel.Children.Add(state.statusText);

            state.countdownText = new System.Windows.Controls.TextBlock();
            // The starting text "30" matches the 30 seconds later copied into
            // state.remainingSeconds. Change both together, or the first frame of the countdown
            // shows the wrong number.
            state.countdownText.Text = "30";
            state.countdownText.FontSize = 28;
            state.countdownText.FontWeight = System.Windows.FontWeights.Bold;
            state.countdownText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"));
            state.countdownText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            state.countdownText.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            state.resultPanel.Children.Add(state.countdownText);

            state.countdownLabel = new System.Windows.Controls.TextBlock();
            state.countdownLabel.Text = "秒后超时";
            state.countdownLabel.FontSize = 12;
            state.countdownLabel.Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextSecondary");
            state.countdownLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            state.countdownLabel.Margin = new System.Windows.Thickness(0, 0, 0, 20);
            state.resultPanel.Children.Add(state.countdownLabel);

            state.btnComplete = new System.Windows.Controls.Button();
            state.btnComplete.Content = "完成";
            state.btnComplete.Width = 200;
            state.btnComplete.Height = 48;
            state.btnComplete.FontSize = 18;
            state.btnComplete.FontWeight = System.Windows.FontWeights.Bold;
            state.btnComplete.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"));
            state.btnComplete.Foreground = System.Windows.Media.Brushes.White;
            state.btnComplete.BorderThickness = new System.Windows.Thickness(0);
            // Complete and Retry both start hidden, so neither is visible when the result panel
            // first appears.
            state.btnComplete.Visibility = System.Windows.Visibility.Collapsed;
            state.btnComplete.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            state.resultPanel.Children.Add(state.btnComplete);

            state.btnRetry = new System.Windows.Controls.Button();
            state.btnRetry.Content = "重新支付";
            state.btnRetry.Width = 200;
            state.btnRetry.Height = 48;
            state.btnRetry.FontSize = 18;
            state.btnRetry.FontWeight = System.Windows.FontWeights.Bold;
            state.btnRetry.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E85D3A"));
            state.btnRetry.Foreground = System.Windows.Media.Brushes.White;
            state.btnRetry.BorderThickness = new System.Windows.Thickness(0);
            state.btnRetry.Visibility = System.Windows.Visibility.Collapsed;
            state.btnRetry.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            state.resultPanel.Children.Add(state.btnRetry);

            mainPanel.Children.Add(state.resultPanel);

            System.Windows.Controls.Grid.SetRow(headerBar, 0);
            System.Windows.Controls.Grid.SetRow(mainPanel, 1);
            // Row 0 sizes to the header bar and row 1 takes all remaining height for the main
            // panel; the SetRow calls above depend on these two rows existing.
            mainGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            mainGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            mainGrid.Children.Add(headerBar);
            mainGrid.Children.Add(mainPanel);

            // ====== 状态变量 ======
            int remainingSeconds = 30;
            // The order number, the busy flag and the confirmed flag are set before any handler
            // can run, because handlers are only live once ShowDialog starts. countdownTimer stays
            // null, since nothing in this method creates it.
            state.payOrderNo = orderNo;
            state.scanBusy = false;
            state.payConfirmed = false;

            // 关闭窗口
            state.closeWindow = new System.Action(state.CloseScanWindow);
            // The header ✕ has its own handler, separate from the CloseScanWindow delegate stored
            // on state as closeWindow.
            closeBtn.Click += new System.Windows.RoutedEventHandler(state.CloseButton_Click);

            // 完成按钮
            state.btnComplete.Click += new System.Windows.RoutedEventHandler(state.CompleteButton_Click);

            // 重试按钮
            state.btnRetry.Click += new System.Windows.RoutedEventHandler(state.RetryButton_Click);

            // ====== 倒计时 ======
            state.remainingSeconds = remainingSeconds;

            // ====== 确认支付按钮 ======
            state.btnPay.Click += new System.Windows.RoutedEventHandler(state.PayButton_Click);

            // The grid becomes the window content only after every child has been added, so the
            // whole tree is in place when the window loads.
            state.scanWin.Content = mainGrid;
            // Loaded must be subscribed before ShowDialog, because ShowDialog blocks and the
            // Loaded event fires while the dialog is opening.
            state.scanWin.Loaded += new System.Windows.RoutedEventHandler(state.ScanWindow_Loaded);
            // ShowDialog blocks this call until the window closes. Any result of the payment is
            // handled through the state object, not returned here.
            state.scanWin.ShowDialog();
        }

        /// <summary>SF AI秤启用/禁用时更新视觉反馈（绿色=已启用，正常=已禁用）</summary>
        public void UpdateAiVisual(bool enabled) {
            // The flag is stored before the background changes. An alpha of 40 out of 255 gives a
            // faint green tint, about 16% opaque, while null removes the background brush
            // entirely.
            this._aiScaleEnabled = enabled;
            if (enabled)
                this.ScaleWeightBar.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(40, 76, 175, 80));
            else
                this.ScaleWeightBar.Background = null;
        }

        private void BtnAiLearn_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                // The dialog only opens when the AI service exists and reports IsRunning;
                // otherwise a warning is shown and nothing else happens.
                if (this._sfAiService == null || !this._sfAiService.IsRunning) {
                    TalraNix.Client.WPF.Views.ModernMessageBox.Show("AI视觉秤未启动，请先在「AI视觉秤」菜单中配置并启动AI引擎",
                        "提示", TalraNix.Client.WPF.Views.ModernMessageBox.MsgBoxType.Warning);
                    return;
                }

                // 构建本地商品列表
                var learnProducts = this._allProducts.Select(p => new TalraNix.Client.WPF.Dialogs.LearnProductItem {
                    Plu = p.Barcode ?? "",
                    Name = p.Name ?? ""
                }).ToList();

                // Every loaded product is passed in, with a null barcode or name sent as an empty
                // string, and the dialog runs modally over the parent window.
                var dialog = new TalraNix.Client.WPF.Dialogs.AILearnDialog(this._sfAiService, learnProducts);
                dialog.Owner = this.GetParentWindow();
                dialog.ShowDialog();
            } catch (System.Exception ex) {
                // Any exception while building the list or showing the dialog is caught here and
                // reported in a message box.
                TalraNix.Client.WPF.Views.ModernMessageBox.Show(
                    "打开AI学习失败：" + ex.Message, "错误",
                    TalraNix.Client.WPF.Views.ModernMessageBox.MsgBoxType.Error);
            }
        }

        private void BtnRefund_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Entering refund mode first calls ExitRefundMode, then sets the flag, shows the
            // refund label and switches the button text to the exit label. It then empties the
            // cart, clears the selection and member, redraws, and refocuses search so the next
            // scan goes to the refund.
            if (!this._isRefundMode) {
                ExitRefundMode();
                this._isRefundMode = true;
                this.RefundModeText.Visibility = System.Windows.Visibility.Visible;
                this.RefundBtnText.Text = "退出退款";
                this._cartItems.Clear();
                this._selectedCartIndex = -1;
                ResetCheckoutAdjust();
                ClearMember();
                RenderCart();
                FocusSearchBox();
            } else {
                // Both branches call ExitRefundMode. Here it is the actual switch back to normal
                // sale mode.
                ExitRefundMode();
                this._cartItems.Clear();
                this._selectedCartIndex = -1;
                ResetCheckoutAdjust();
                ClearMember();
                RenderCart();
            }
        }

        /// <summary>
        /// Loads the shift summary into the panel and then opens it. Two requests run in order: the
        /// first finds where the shift starts, and the second totals the range from that start to
        /// now.
        /// </summary>
        private async void BtnShift_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                var accountId = CurrentSession.UserId;
                // The end time is the local clock, formatted "yyyy-MM-dd HH:mm:ss". The same
                // string is shown, sent in the query, and later posted by ShiftConfirm_Click.
                var now = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // 查询账号最后交班时间
                string lastShiftTime = "";
                // Any failure here is passed to the outer handler, so the panel does not open;
                // an empty lastShiftTime from the server makes the range start at now.
                var lastJson = await ApiHelper.GetAsync($"/api/shift/last-time?accountId={accountId}", 10000);
                var lastObj = Newtonsoft.Json.Linq.JObject.Parse(lastJson);
                // A missing or null lastShiftTime field becomes an empty string.
                lastShiftTime = lastObj.Value<string>("lastShiftTime") ?? "";

                // 查询交班统计
                var startTime = !string.IsNullOrEmpty(lastShiftTime) ? lastShiftTime : now;
                // The range is written into the panel's text blocks. ShiftConfirm_Click and
                // PrintShiftReceipt read it back from there, so the handover covers exactly what
                // is shown, not a freshly taken end time.
                ShiftStartTime.Text = startTime;
                ShiftEndTime.Text = now;

                // Both times are escaped because they contain a space and colons. The second
                // argument is the same 10000 timeout used for the last-time request.
                var summaryJson = await ApiHelper.GetAsync(
                    $"/api/shift/summary?accountId={accountId}&startTime={System.Uri.EscapeDataString(startTime)}&endTime={System.Uri.EscapeDataString(now)}", 10000);
                var summaryObj = Newtonsoft.Json.Linq.JObject.Parse(summaryJson);

                // When success is false, no total or payment row is updated, so the fields keep
                // whatever they showed before. The panel still opens below, because the visibility
                // lines are outside this if.
                if (summaryObj.Value<bool>("success")) {
                    var totals = summaryObj["totals"] as Newtonsoft.Json.Linq.JObject;
                    // A missing totals object or field counts as 0. Amounts get two decimals, so
                    // 1234.5 is shown as "1234.50".
                    ShiftTotalOrders.Text = (totals?.Value<int?>("totalOrders") ?? 0).ToString();
                    ShiftTotalAmount.Text = (totals?.Value<double?>("totalAmount") ?? 0).ToString("0.00");
                    ShiftDiscountAmount.Text = (totals?.Value<double?>("discountAmount") ?? 0).ToString("0.00");
                    ShiftRoundingAmount.Text = (totals?.Value<double?>("roundingAmount") ?? 0).ToString("0.00");
                    ShiftActualAmount.Text = (totals?.Value<double?>("actualAmount") ?? 0).ToString("0.00");
                    ShiftReturnOrders.Text = (totals?.Value<int?>("returnOrders") ?? 0).ToString();
                    ShiftReturnAmount.Text = (totals?.Value<double?>("returnAmount") ?? 0).ToString("0.00");
                    ShiftRechargeCount.Text = (totals?.Value<int?>("rechargeCount") ?? 0).ToString();
                    ShiftRechargeAmount.Text = (totals?.Value<double?>("rechargeAmount") ?? 0).ToString("0.00");

                    // 支付方式明细
                    ShiftPayMethodList.Children.Clear();
                    // The list is cleared before rebuilding so repeated opens do not stack rows. A
                    // missing paymentSummary becomes an empty array, which leaves the list empty.
                    var paymentSummary = summaryObj["paymentSummary"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                    foreach (var item in paymentSummary) {
                        var payMethod = item.Value<string>("payMethod") ?? "";
                        var cnt = item.Value<int?>("orderCount") ?? 0;
                        var amt = item.Value<double?>("actualAmount") ?? 0;
                        // In the DockPanel the name docks left and the last child fills the rest,
                        // right-aligned. With 3 orders totalling 45.5, the right text reads "3笔
                        // ¥45.50".
                        var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 4) };
                        row.Children.Add(new System.Windows.Controls.TextBlock { Text = GetPayMethodName(payMethod), FontSize = 14, Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextPrimary") });
                        row.Children.Add(new System.Windows.Controls.TextBlock { Text = $"{cnt}笔  ¥{amt:0.00}", FontSize = 14, Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextPrimary"), FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Right });
                        ShiftPayMethodList.Children.Add(row);
                    }
                }

                // The overlay and the panel are shown together, and ShiftCancel_Click hides both.
                ShiftOverlay.Visibility = System.Windows.Visibility.Visible;
                ShiftPanel.Visibility = System.Windows.Visibility.Visible;
            } catch (System.Exception ex) {
                TalraNix.Client.WPF.Views.ModernMessageBox.Show(
                    "加载交班数据失败：" + ex.Message, "错误",
                    TalraNix.Client.WPF.Views.ModernMessageBox.MsgBoxType.Error);
            }
        }

        private void ShiftOverlay_Close(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // A mouse click on the overlay closes the panel the same way as Cancel.
            // MouseButtonEventArgs is a RoutedEventArgs, so it can be passed straight through.
            ShiftCancel_Click(sender, e);
        }

        private void ShiftCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            ShiftOverlay.Visibility = System.Windows.Visibility.Collapsed;
            ShiftPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        private async void ShiftConfirm_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                // The handover body takes the account and store from the session, with null names
                // sent as empty strings, and takes its time range from the panel text set by
                // BtnShift_Click.
                var body = new Newtonsoft.Json.Linq.JObject();
                body["accountId"] = CurrentSession.UserId;
                body["accountName"] = CurrentSession.DisplayName ?? "";
                body["storeId"] = CurrentSession.StoreId;
                body["storeName"] = CurrentSession.StoreName ?? "";
                body["startTime"] = ShiftStartTime.Text;
                body["endTime"] = ShiftEndTime.Text;

                // A failed request or an unparsable reply throws, and the outer catch reports it
                // as a handover exception.
                var resultJson = await ApiHelper.PostAsync("/api/shift/handover", body.ToString());
                var resultObj = Newtonsoft.Json.Linq.JObject.Parse(resultJson);

                if (resultObj.Value<bool>("success")) {
                    TalraNix.Client.WPF.Views.ModernMessageBox.Show("交班成功！", "成功",
                        TalraNix.Client.WPF.Views.ModernMessageBox.MsgBoxType.Info);
                    // On success the panel closes and then PrintShiftReceipt is started. Its task
                    // is not awaited, so this handler returns while printing continues, and print
                    // errors never reach this catch.
                    ShiftOverlay.Visibility = System.Windows.Visibility.Collapsed;
                    ShiftPanel.Visibility = System.Windows.Visibility.Collapsed;

                    // 打印交班小票
                    PrintShiftReceipt();
                } else {
                    // A server-side failure keeps the panel open and shows the server's error
                    // text, or a generic fallback when the reply has no error field.
                    TalraNix.Client.WPF.Views.ModernMessageBox.Show(
                        "交班失败：" + (resultObj.Value<string>("error") ?? "未知错误"), "错误",
                        TalraNix.Client.WPF.Views.ModernMessageBox.MsgBoxType.Error);
                }
            } catch (System.Exception ex) {
                TalraNix.Client.WPF.Views.ModernMessageBox.Show(
                    "交班异常：" + ex.Message, "错误",
                    TalraNix.Client.WPF.Views.ModernMessageBox.MsgBoxType.Error);
            }
        }

        /// <summary>打印交班小票</summary>
        private async System.Threading.Tasks.Task PrintShiftReceipt() {
            // Every error in this method is caught and discarded, so a failed summary request, bad
            // config or printer fault ends printing without any message to the cashier.
            try {
                var startTime = ShiftStartTime.Text;
                var endTime = ShiftEndTime.Text;
                var accountName = CurrentSession.DisplayName ?? "";
                var storeName = CurrentSession.StoreName ?? "";

                // 从API获取交班统计
                var summaryJson = await ApiHelper.GetAsync(
                    $"/api/shift/summary?accountId={CurrentSession.UserId}&startTime={System.Uri.EscapeDataString(startTime)}&endTime={System.Uri.EscapeDataString(endTime)}", 10000);
                // The summary is fetched again for the range still shown in the panel, rather than
                // reusing what the panel displayed.
                var summaryObj = Newtonsoft.Json.Linq.JObject.Parse(summaryJson);

                // 读取打印机配置
                var printerSettings = await PeripheralConfigControl.LoadEffectivePeripheralAsync();
                // With no peripheral settings there is nothing to print to, so the method returns
                // quietly.
                if (printerSettings == null) return;
                var printerMode = printerSettings.Value<string>("printer_mode") ?? "none";
                var printerPortType = printerSettings.Value<string>("printer_port_type") ?? "COM";
                var printerPortName = printerSettings.Value<string>("printer_port_name") ?? "COM1";
                var printerDriverName = printerSettings.Value<string>("printer_driver_name") ?? "";
                // The baud rate is read as a string and parsed. A missing or non-numeric value
                // falls back to 9600.
                var printerBaudRate = int.TryParse(printerSettings.Value<string>("printer_baud_rate"), out var baud) ? baud : 9600;
                // Only the modes port, driver and com print. A missing mode defaults to "none", so
                // unconfigured printers skip the receipt.
                if (printerMode != "port" && printerMode != "driver" && printerMode != "com") return;

                var receiptConfig = ReceiptConfigControl.LoadConfig();
                // The store's receipt settings are applied to receiptConfig before shop_name is
                // read, and the OEM product name is used when no shop name is set.
                PeripheralConfigControl.ApplyStoreReceipt(receiptConfig, printerSettings);
                var shopName = receiptConfig.Value<string>("shop_name") ?? TalraNix.Shared.Config.OemConfig.Instance.ProductName;
                // Only the exact string "58" selects 58 mm paper with 16 characters per line. Any
                // other value, including a missing one, gives 80 mm and 24 characters.
                var paperW = (receiptConfig.Value<string>("paper_width") ?? "80") == "58" ? 58 : 80;
                var charsPerLine = paperW == 58 ? 16 : 24;

                // 构建交班小票内容
                var lines = new System.Collections.Generic.List<string>();
                // Centered lines and the dash separators are all sized to charsPerLine, so they
                // match the chosen paper width.
                lines.Add(EscPosPrinter.CenterText(shopName, charsPerLine));
                lines.Add(EscPosPrinter.CenterText("交班小票", charsPerLine));
                lines.Add(new string('-', charsPerLine));
                lines.Add("门店：" + storeName);
                lines.Add("操作员：" + accountName);
                // This line prints the range start time, not the handover end time.
                lines.Add("交班时间：" + startTime);
                lines.Add(new string('-', charsPerLine));

                // When success is false, the sales section is skipped and the receipt has only the
                // header and footer.
                if (summaryObj.Value<bool>("success")) {
                    var totals = summaryObj["totals"] as Newtonsoft.Json.Linq.JObject;
                    var totalOrders = totals?.Value<int?>("totalOrders") ?? 0;
                    var totalAmount = totals?.Value<double?>("totalAmount") ?? 0;
                    var discountAmount = totals?.Value<double?>("discountAmount") ?? 0;
                    var roundingAmount = totals?.Value<double?>("roundingAmount") ?? 0;
                    var actualAmount = totals?.Value<double?>("actualAmount") ?? 0;
                    var rechargeCount = totals?.Value<int?>("rechargeCount") ?? 0;
                    var rechargeAmount = totals?.Value<double?>("rechargeAmount") ?? 0;

                    lines.Add($"销售笔数：{totalOrders}");
                    lines.Add($"销售总额：¥{totalAmount:F2}");
                    lines.Add($"优惠金额：¥{discountAmount:F2}");
                    lines.Add($"抹零金额：¥{roundingAmount:F2}");
                    lines.Add($"实收金额：¥{actualAmount:F2}");
                    // The recharge line is printed only when there was at least one recharge or a
                    // positive recharge amount.
                    if (rechargeCount > 0 || rechargeAmount > 0)
                        lines.Add($"充值金额：{rechargeCount}笔 ¥{rechargeAmount:F2}");
                    lines.Add(new string('-', charsPerLine));

                    var paymentSummary = summaryObj["paymentSummary"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                    // The payment-method heading and rows appear only when the server returned at
                    // least one entry.
                    if (paymentSummary.Count > 0) {
                        lines.Add("付款方式：");
                        foreach (var item in paymentSummary) {
                            var payMethod = item.Value<string>("payMethod") ?? "";
                            var cnt = item.Value<int?>("orderCount") ?? 0;
                            var amt = item.Value<double?>("actualAmount") ?? 0;
                            var payName = GetPayMethodName(payMethod);
                            lines.Add($"  {payName}：{cnt}笔 ¥{amt:F2}");
                        }
                    }
                }

                // The closing separator, the centered footer and two blank lines are added whether
                // or not the summary succeeded.
                lines.Add(new string('-', charsPerLine));
                lines.Add(EscPosPrinter.CenterText("谢谢惠顾", charsPerLine));
                lines.Add("");
                lines.Add("");

                // The printer is built from the same mode, port, baud and driver values that
                // passed the mode check above.
                var printer = new EscPosPrinter(printerMode, printerPortType, printerPortName, printerBaudRate, printerDriverName);
                printer.PrintReceipt(lines, true);
            } catch { }
        }

        /// <summary>
        /// Decides whether a payment should open the cash drawer. For a combined payment only
        /// entries with a positive amount count, and the single payMethod is ignored.
        /// </summary>
        private bool PayMethodOpensDrawer(string payMethod, System.Collections.Generic.List<ComboPayEntry> paidEntries) {
            // Example: if one entry has Amount 0 and a code that opens the drawer, and another has
            // Amount 20 and a code that does not, the result is false. A null or empty list falls
            // through to the payMethod check.
            if (paidEntries != null && paidEntries.Count > 0) {
                return paidEntries.Any(e => e.Amount > 0 && MethodOpensDrawer(e.Code));
            }
            return MethodOpensDrawer(payMethod);
        }
    }
}
