/*
 * Runs the checkout stage of the cashier screen: opening the payment panel, whole-order
 * adjustments (discount rate, fixed reduction or a new price), picking a payment method, points
 * deduction and split payments. BtnCheckout_Click clears earlier split payments, refreshes the
 * amounts, picks a default method, loads the points quote and then refreshes again. The amount
 * helpers, the key handler and the method buttons all read the same fields: _comboPayments,
 * _selectedPayMethod, _splitPayMode, the _checkoutAdjust* fields and the per-product points table.
 * LoadPointQuoteAsync must finish before UpdatePointsDeduction, and RefreshCheckoutAmounts must
 * run after both so the shown totals include the deduction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Views;
using System.Windows.Controls.Primitives;
namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl : UserControl
    {
        /// <summary>
        /// Opens the number-pad dialog for one whole-order adjustment mode. The three modes exclude
        /// each other: choosing one resets the amounts of the other two. Entering the neutral value
        /// clears the mode: a rate of 100, an amount of 0, or a price equal to the subtotal. For
        /// example, entering 95 in "rate" gives mode "rate" at 95; entering 100 later gives mode ""
        /// with rate 100.
        /// </summary>
        private void OpenCheckoutAdjustDialog(string mode)
        {
            // Whole-order adjustments are never offered on a refund.
            if (_isRefundMode) return;
            if (_cartItems.Count == 0)
            {
                ModernMessageBox.Show("购物车为空，先添加商品再做整单调整", "提示",
                    ModernMessageBox.MsgBoxType.Info);
                return;
            }
            // _promoMode is recorded before the dialog opens, so it changes even when the cashier
            // cancels.
            _promoMode = mode;
            // This subtotal is shown in every prompt and is also the default and the comparison
            // value for price mode.
            decimal preCart = GetPreAdjustCartTotal();

            if (mode == "rate")
            {
                // The pad is prefilled with the current rate only while rate mode is active;
                // otherwise it shows 100, meaning no discount.
                var dlg = new NumPadDialog("整单折扣",
                    string.Format("小计 ¥{0:0.00}\n请输入折扣率（如95表示95折）", preCart),
                    _checkoutAdjustMode == "rate" ? _checkoutDiscountRate.ToString("0.##") : "100",
                    allowDecimal: true, allowCash: false);
                dlg.Owner = GetParentWindow();
                if (dlg.ShowDialog() == true)
                {
                    decimal rate;
                    // Only 0 < rate <= 100 is accepted; unparsable or out-of-range input leaves
                    // every field as it was and commits nothing.
                    if (decimal.TryParse(dlg.ResultValue, out rate) && rate > 0 && rate <= 100)
                    {
                        // A rate below 100 is a real discount; exactly 100 means no discount and
                        // drops the mode.
                        if (rate < 100)
                        {
                            _checkoutAdjustMode = "rate";
                            _checkoutDiscountRate = rate;
                            _checkoutPromotionAmount = 0;
                            _checkoutPriceAmount = 0;
                        }
                        else
                        {
                            _checkoutAdjustMode = "";
                            _checkoutDiscountRate = 100;
                        }
                        // The adjustment is committed only after valid input; a cancelled dialog
                        // commits nothing.
                        CommitCheckoutAdjust();
                    }
                }
                return;
            }

            if (mode == "promo")
            {
                // Unlike the rate pad, this pad disallows decimals and allows the cash keys.
                var dlg = new NumPadDialog("整单优惠",
                    string.Format("小计 ¥{0:0.00}\n请输入优惠金额（输入 0 取消调整）", preCart),
                    _checkoutAdjustMode == "promo" ? _checkoutPromotionAmount.ToString("0.00") : "0",
                    allowDecimal: false, allowCash: true);
                dlg.Owner = GetParentWindow();
                if (dlg.ShowDialog() == true)
                {
                    decimal amt;
                    // Zero is accepted here because it is the documented way to cancel the
                    // reduction.
                    if (decimal.TryParse(dlg.ResultValue, out amt) && amt >= 0)
                    {
                        if (amt > 0)
                        {
                            _checkoutAdjustMode = "promo";
                            _checkoutPromotionAmount = amt;
                            _checkoutDiscountRate = 100;
                            _checkoutPriceAmount = 0;
                        }
                        else
                        {
                            _checkoutAdjustMode = "";
                            _checkoutPromotionAmount = 0;
                        }
                        CommitCheckoutAdjust();
                    }
                }
                return;
            }

            if (mode == "price")
            {
                // The pad is prefilled with the current override price, or with the subtotal when
                // no override is active.
                var dlg = new NumPadDialog("整单改价",
                    string.Format("小计 ¥{0:0.00}\n请输入改后应收金额", preCart),
                    _checkoutAdjustMode == "price" ? _checkoutPriceAmount.ToString("0.00") : preCart.ToString("0.00"),
                    allowDecimal: false, allowCash: true);
                dlg.Owner = GetParentWindow();
                if (dlg.ShowDialog() == true)
                {
                    decimal newPrice;
                    if (decimal.TryParse(dlg.ResultValue, out newPrice) && newPrice >= 0)
                    {
                        // The 0.001 tolerance treats re-entering the subtotal (e.g. 58.00 against
                        // a 58.00 subtotal) as no change, which clears price mode instead of
                        // storing a zero-effect override.
                        if (Math.Abs(newPrice - preCart) > 0.001m)
                        {
                            _checkoutAdjustMode = "price";
                            _checkoutPriceAmount = newPrice;
                            _checkoutDiscountRate = 100;
                            _checkoutPromotionAmount = 0;
                        }
                        else
                        {
                            _checkoutAdjustMode = "";
                            _checkoutPriceAmount = 0;
                        }
                        CommitCheckoutAdjust();
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes every checkout figure from the amount helpers and the shared fields and
        /// writes them into the panel. It also drops split payments that exceed the new amount. It
        /// is safe to call repeatedly and is re-run after any change to the adjustment, points or
        /// member state.
        /// </summary>
        private void RefreshCheckoutAmounts()
        {
            decimal totalQty = _cartItems.Sum(c => c.Quantity);
            decimal itemDisc = GetItemDiscountTotal();
            decimal roundAmt = GetRoundingAmount();
            decimal actual = GetActualAmount();
            decimal cartTotal = GetCartTotal();
            // Adding item discounts back gives the list-price total: a cart of 100 with 10 of item
            // discounts shows an original total of 110.
            decimal originalTotal = cartTotal + itemDisc;
            // The detail subtotal excludes group promotions: cart 100 minus group promo 5 gives
            // 95.
            decimal memberSubtotal = cartTotal - _groupPromoDiscount;
            decimal orderAdjust = _orderAdjustDiscount;
            // This is the part of the order discount that does not come from the checkout
            // adjustment.
            decimal orderPromo = _orderDiscountAmount - _orderAdjustDiscount;
            // The points amount is stored as a double, so it is converted before mixing with
            // decimal money.
            decimal ptsDeduct = (decimal)_pointsDeductedAmount;

            CheckoutCount.Text = totalQty.ToString() + " 件";
            CheckoutAmount.Text = actual.ToString("0.00");

            if (_memberId.HasValue && _memberId.Value > 0)
            {
                // The card number is preferred; the phone number is the fallback; with neither,
                // only the name is shown.
                string memberShow = !string.IsNullOrEmpty(_memberCardNo) ? _memberCardNo : _memberPhone;
                CheckoutMemberText.Text = !string.IsNullOrEmpty(memberShow)
                    ? _memberName + "（" + memberShow + "）"
                    : (_memberName ?? "");
            }
            else
                CheckoutMemberText.Text = "未使用会员";
            CheckoutOperatorText.Text = CurrentSession.DisplayName ?? CurrentSession.Username ?? "";

            // 本店优惠汇总
            CheckoutAdjustNet.Text = orderAdjust > 0
                ? string.Format("-¥{0:0.00}", orderAdjust)
                : "¥0.00";

            // The summary follows the active adjustment mode; a rate counts only when strictly
            // between 0 and 100.
            if (_checkoutAdjustMode == "rate" && _checkoutDiscountRate > 0 && _checkoutDiscountRate < 100)
                CheckoutAdjustSummary.Text = string.Format("整单折扣 {0:0.##}%（较原价少收 ¥{1:0.00}）", _checkoutDiscountRate, orderAdjust);
            else if (_checkoutAdjustMode == "promo" && _checkoutPromotionAmount > 0)
                CheckoutAdjustSummary.Text = string.Format("整单优惠 ¥{0:0.00}", _checkoutPromotionAmount);
            else if (_checkoutAdjustMode == "price")
                CheckoutAdjustSummary.Text = orderAdjust > 0
                    ? string.Format("整单改价 ¥{0:0.00}（明细 ¥{1:0.00} − 让利 ¥{2:0.00}）", _checkoutPriceAmount, memberSubtotal, orderAdjust)
                    : string.Format("整单改价 ¥{0:0.00}", _checkoutPriceAmount);
            else
                CheckoutAdjustSummary.Text = "未调整";

            // The breakdown reads as a chain from original price to amount due; each deduction
            // appears only when it is positive.
            var parts = new List<string>();
            parts.Add(string.Format("原价 ¥{0:0.00} → 明细小计 ¥{1:0.00}", originalTotal, memberSubtotal));
            if (_groupPromoDiscount > 0) parts.Add(string.Format("促销 ¥{0:0.00}", _groupPromoDiscount));
            if (orderAdjust > 0) parts.Add(string.Format("整单改价让利 ¥{0:0.00}", orderAdjust));
            if (orderPromo > 0) parts.Add(string.Format("整单优惠 ¥{0:0.00}", orderPromo));
            if (ptsDeduct > 0) parts.Add(string.Format("积分抵扣 ¥{0:0.00}", ptsDeduct));
            // 抹零
            if (roundAmt > 0)
                parts.Add(string.Format("抹零 ¥{0:0.00}", roundAmt));
            decimal balPayDisc = GetCurrentBalanceDiscount();
            if (balPayDisc > 0)
                parts.Add(string.Format("余额优惠 ¥{0:0.00}", balPayDisc));
            parts.Add(string.Format("应收 ¥{0:0.00}", actual));
            CheckoutBreakdown.Text = string.Join(" · ", parts);

            decimal afterAmt = actual;
            // The pre-discount figure adds the order discount, item discounts and balance discount
            // back to the amount due. For example, 80 due with 10, 5 and 2 of those discounts
            // shows 97 before.
            decimal beforeAmt = actual + _orderDiscountAmount + itemDisc + balPayDisc;
            CheckoutBeforeAfter.Text = string.Format("优惠前 ¥{0:0.00}\u3000优惠后 ¥{1:0.00}", beforeAmt, afterAmt);

            decimal paidTotal = _comboPayments.Sum(x => x.Amount);
            // If the recorded payments exceed the new amount by more than half a cent, for
            // instance after an adjustment lowers the bill, all split payments are dropped so they
            // must be entered again.
            if (paidTotal - actual > 0.005m)
                _comboPayments.Clear();

            RefreshPaidListUi();

            // The received amount is reset to the amount due only while the cash input is shown,
            // and the change is then recalculated from it.
            if (CashInputArea != null && CashInputArea.Visibility == Visibility.Visible)
            {
                TxtReceivedAmount.Text = actual.ToString("0.00");
                CalculateChange();
            }
            UpdateSplitPayUi();
        }

        /// <summary>
        /// Opens the checkout panel. When online, a live server connection is required first; a
        /// missing main window skips that check.
        /// </summary>
        private async void BtnCheckout_Click(object sender, RoutedEventArgs e)
        {
            var win = GetParentWindow() as TalraNix.Client.WPF.Views.MainWindow;
            if (!OfflineMode.IsOffline && win != null && !win.EnsureServerConnected())
                return;
            if (_cartItems.Count == 0) { ModernMessageBox.Show("购物车为空", "提示", ModernMessageBox.MsgBoxType.Info); return; }
            UpdateCheckoutAdjustTiles(true);
            // The adjustment tiles are hidden during a refund, which matches
            // OpenCheckoutAdjustDialog ignoring refunds.
            CheckoutAdjustPanel.Visibility = _isRefundMode ? Visibility.Collapsed : Visibility.Visible;
            // Each opening starts with no split payments and split mode off.
            _comboPayments.Clear();
            _splitPayMode = false;

            // Amounts are refreshed before picking a default because balance usability depends on
            // the current amount due.
            RefreshCheckoutAmounts();

            _selectedPayMethod = PickDefaultPayMethod();
            UpdateSplitPayUi();
            TxtReceivedAmount.Text = GetActualAmount().ToString("0.00");
            TxtChangeAmount.Text = "0.00";
            UpdateCashInputVisibility();
            UpdatePayMethodButtons();
            // The points quote is awaited, the deduction is recomputed, and the amounts are
            // refreshed a second time. The received amount is reset again because the deduction
            // can change the amount due.
            await LoadPointQuoteAsync();
            UpdatePointsDeduction();
            RefreshCheckoutAmounts();
            TxtReceivedAmount.Text = GetActualAmount().ToString("0.00");
            CheckoutOverlay.Visibility = Visibility.Visible;
            CheckoutPanel.Visibility = Visibility.Visible;
            // The scanner-rhythm counter restarts so digits typed before the panel opened cannot
            // count toward a scan.
            _panelScanDigitCount = 0;

            var wa = SystemParameters.WorkArea;
            // The width is the work-area width minus 40, clamped to 520–760: a 1366-wide area
            // gives 760 and a 500-wide area gives 520. The height cap is 88% of the work area but
            // at least 360.
            CheckoutPanel.Width = Math.Min(760, Math.Max(520, wa.Width - 40));
            CheckoutPanel.MaxHeight = Math.Max(360, wa.Height * 0.88);
            BtnConfirmCheckout.Content = (_isRefundMode ? "确认退款" : "确认收款") + "(Enter)";
            // The confirm button is red for refunds and green for collections.
            BtnConfirmCheckout.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                _isRefundMode ? "#DC2626" : "#059669"));
            CheckoutPanel.Focus();
        }

        /// <summary>
        /// Chooses the method selected when the panel opens, in two passes over _paymentMethods.
        /// The first pass considers only entries whose isDefault value is non-zero. Any scan-pay
        /// code is normalised to "scan". The first enabled default that is not currently usable
        /// ends that pass instead of trying later defaults. The second pass returns the first
        /// enabled and usable method in list order. If none is found, "cash" is returned without
        /// any checks.
        /// </summary>
        private string PickDefaultPayMethod()
        {
            // 先按「默认支付方式」找
            foreach (JToken pm in _paymentMethods)
            {
                if (pm.Value<int?>("isDefault").GetValueOrDefault() == 0)
                    continue;
                string code = pm.Value<string>("code") ?? "";
                if (string.IsNullOrEmpty(code))
                    continue;
                if (PaymentMethodNames.IsScanPayCode(code))
                    code = "scan";
                if (!IsPayMethodEnabled(code))
                    continue;
                if (!IsPayMethodUsable(code))
                    break;
                return code;
            }
            // 回退：第一个可用的启用方式
            foreach (JToken pm in _paymentMethods)
            {
                string code = pm.Value<string>("code") ?? "";
                if (string.IsNullOrEmpty(code))
                    continue;
                if (PaymentMethodNames.IsScanPayCode(code))
                    code = "scan";
                if (!IsPayMethodEnabled(code) || !IsPayMethodUsable(code))
                    continue;
                return code;
            }
            return "cash";
        }

        /// <summary>
        /// Decides whether a method can be used right now. Scan pay is unusable during refunds or
        /// when not configured. Points need a member. Balance needs a member whose balance covers
        /// the remaining amount. Special balance needs a member, configuration, a non-empty cart,
        /// and a cart that passes the special-balance check.
        /// </summary>
        private bool IsPayMethodUsable(string code)
        {
            bool scanPay = code == "scan" || PaymentMethodNames.IsScanPayCode(code);
            if (_isRefundMode && scanPay)
                return false;
            if (scanPay && !_scanPayConfigured)
                return false;
            if (code == "points" && _memberId == null)
                return false;
            if (code == "balance")
            {
                if (_memberId == null)
                    return false;
                // Remaining = amount due minus recorded split payments, floored at 0. For example,
                // 100 due with 30 already paid leaves 70, so a balance of 50 makes balance
                // unusable.
                decimal remain = GetActualAmount() - _comboPayments.Sum(x => x.Amount);
                if (remain < 0) remain = 0;
                if ((decimal)_memberBalance < remain)
                    return false;
            }
            if (code == "special_balance")
            {
                if (_memberId == null)
                    return false;
                if (!_specialBalanceConfigured)
                    return false;
                if (_cartItems.Count == 0)
                    return false;
                string blockReason;
                if (!IsCartAllowedForSpecialBalance(out blockReason))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fills _usePointsPerUnit, which maps product id to the points each unit may use, from the
        /// server's point-rule quote.
        /// </summary>
        private async Task LoadPointQuoteAsync()
        {
            // The table is cleared first, so a quote for a previous member or cart never survives;
            // with no member or an empty cart it stays empty.
            _usePointsPerUnit.Clear();
            if (_memberId == null || _cartItems.Count == 0)
                return;
            try
            {
                // Duplicate product ids are removed and the rest are sent as one comma-separated
                // list.
                string ids = string.Join(",", _cartItems.Select(c => c.ProductId).Distinct());
                string url = "/api/point-rule-quote?memberId=" + _memberId.Value
                           + "&storeId=" + CurrentSession.StoreId
                           + "&productIds=" + ids;
                string json = await ApiHelper.GetAsync(url, 10000);
                var obj = JObject.Parse(json);
                // A missing or false success flag, or a missing lines array, leaves the table
                // empty.
                if (obj["success"] == null || !obj["success"].Value<bool>())
                    return;
                var lines = obj["lines"] as JArray;
                if (lines == null)
                    return;
                foreach (JToken ln in lines)
                {
                    // Lines without a positive productId are skipped, and a missing usePoints
                    // value stores 0.
                    int pid = ln["productId"] == null ? 0 : ln["productId"].Value<int>();
                    if (pid > 0)
                        _usePointsPerUnit[pid] = ln["usePoints"] == null ? 0 : ln["usePoints"].Value<double>();
                }
            }
            catch
            {
                // 静默失败不影响收银
            }
        }

        /// <summary>
        /// Sets _pointsUsed (points) and _pointsDeductedAmount (money), but only while points is
        /// the selected method for a member with a positive points-to-money rate; otherwise both
        /// are zeroed. Products without a quote contribute no points.
        /// </summary>
        private void UpdatePointsDeduction()
        {
            // 总使用积分（按 Quantity 加权）
            if (_selectedPayMethod == "points" && _memberId != null && _memberPointsToYuan > 0)
            {
                double totalUsePoints = 0;
                foreach (CartItem c in _cartItems)
                {
                    double perUnit;
                    if (_usePointsPerUnit.TryGetValue(c.ProductId, out perUnit))
                        totalUsePoints += perUnit * (double)c.Quantity;
                }
                if (totalUsePoints < 0) totalUsePoints = 0;
                // 不能超过会员实际有的积分
                if (totalUsePoints > _memberPoints) totalUsePoints = _memberPoints;
                // 抵扣金额上限 = 应收实收（扣完不能为负）
                decimal bill = GetActualAmount();
                // The points total is capped by the member's points and by the bill converted to
                // points. For example, at 100 points per yuan with a bill of 20, a cart needing
                // 3000 and a member holding 2500 gives min(2500, 2000) = 2000 points. That is a
                // deduction of ¥20.
                double maxDisc = (double)bill * _memberPointsToYuan;
                double actualDiscRaw = Math.Min(totalUsePoints, maxDisc);
                if (actualDiscRaw < 0) actualDiscRaw = 0;
                _pointsUsed = actualDiscRaw; // 实抵（应用）
                _pointsDeductedAmount = actualDiscRaw / _memberPointsToYuan;
                return;
            }
            _pointsUsed = 0;
            _pointsDeductedAmount = 0;
        }

        /// <summary>
        /// Keyboard handling inside the checkout panel, in priority order. First the success
        /// overlay, then the received-amount box, then the promo box, then digit swallowing and
        /// scanner detection. After those come the adjustment hotkeys, Enter, F1–F5 and Escape. An
        /// earlier handler that marked the event handled stops all of this.
        /// </summary>
        private async void CheckoutPanel_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled) return;

            // While the success overlay is shown, Enter, Space or Escape only close it; every
            // other key is ignored.
            if (PaySuccessOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Enter || e.Key == Key.Return || e.Key == Key.Space || e.Key == Key.Escape)
                {
                    ClosePaySuccess();
                    e.Handled = true;
                }
                return;
            }

            if (CheckoutPanel.Visibility != Visibility.Visible) return;

            var kbSrc = e.OriginalSource as TextBox;
            if (kbSrc != null && kbSrc == TxtReceivedAmount)
            {
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    e.Handled = true;
                    CheckoutConfirm(sender, e);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    CheckoutCancel(sender, e);
                }
                return;
            }

            // In the promo box, Enter applies the typed promotion before confirming, so the
            // payment uses the new amount.
            var promoSrc = e.OriginalSource as TextBox;
            if (promoSrc != null && promoSrc == TxtPromoInput)
            {
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    e.Handled = true;
                    ApplyPromoInput();
                    CheckoutConfirm(sender, e);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    CheckoutCancel(sender, e);
                }
                return;
            }

            // 数字键一律吞掉，并记录扫描节奏
            if (IsPanelDigitKey(e.Key))
            {
                long nowMs = PanelNowMs();
                // A gap of more than 120 ms since the last digit starts a new burst, so only fast,
                // continuous digits build up the count.
                if (_panelScanDigitCount == 0 || (nowMs - _panelLastDigitMs) > 120)
                    _panelScanDigitCount = 0;
                _panelLastDigitMs = nowMs;
                _panelScanDigitCount++;
                // Digits are swallowed so a scanner firing into the open panel cannot type into
                // any control.
                e.Handled = true;
                return;
            }

            // 非 Enter 的非数字键重置计数器
            if (e.Key != Key.Enter && e.Key != Key.Return)
                _panelScanDigitCount = 0;

            // 功能键直接触发：整单调整模式切换
            if (e.Key == Key.D)
            { SwitchPromoMode("rate"); e.Handled = true; return; }
            if (e.Key == Key.Y)
            { SwitchPromoMode("promo"); e.Handled = true; return; }
            if (e.Key == Key.G)
            { SwitchPromoMode("price"); e.Handled = true; return; }

            // Enter：先判一次扫描节奏兜底，被吞就吞掉，否则正常确认收款
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // An Enter that ends a burst of 6 or more fast digits, arriving within 250 ms of
                // the last one, is taken as a scanner's terminator and swallowed. For example, 13
                // digits 10 ms apart then Enter does nothing, while typing "5" then Enter
                // confirms.
                bool looksLikeScan = _panelScanDigitCount >= 6
                                  && (PanelNowMs() - _panelLastDigitMs) <= 250;
                _panelScanDigitCount = 0;
                if (looksLikeScan)
                {
                    e.Handled = true;
                    return;
                }
                e.Handled = true;
                CheckoutConfirm(sender, e);
                return;
            }
            // F1–F5 快捷付款方式
            if (e.Key == Key.F1)
            { e.Handled = true; await HandlePayMethodClick("cash"); }
            else if (e.Key == Key.F2)
            { e.Handled = true; await HandlePayMethodClick("scan"); }
            else if (e.Key == Key.F3)
            { e.Handled = true; await HandlePayMethodClick("balance"); }
            else if (e.Key == Key.F4)
            { e.Handled = true; await HandlePayMethodClick("points"); }
            else if (e.Key == Key.F5)
            { e.Handled = true; await HandlePayMethodClick("special_balance"); }
            else if (e.Key == Key.Escape)
            { CheckoutCancel(sender, e); e.Handled = true; }
        }

        /// <summary>
        /// Each method button carries its method code in Tag; a button without a string Tag does
        /// nothing.
        /// </summary>
        private async void PayMethod_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;
            string method = btn.Tag as string;
            if (method == null) return;
            await HandlePayMethodClick(method);
        }

        /// <summary>
        /// Handles a method choice. After validation, a collection with nothing left to pay either
        /// confirms at once as cash, when there are no split payments (the bill is already zero),
        /// or tells the cashier to confirm. A refund only selects the method. Outside split mode
        /// with no payments the method tries to take the full amount; otherwise it is asked for a
        /// split amount.
        /// </summary>
        private async Task HandlePayMethodClick(string method)
        {
            if (!ValidatePayMethod(method))
                return;

            decimal total = GetActualAmount();
            decimal paid = _comboPayments.Sum(x => x.Amount);
            decimal remain = total - paid;

            // The 0.005 tolerance treats a remainder under half a cent as paid.
            if (!_isRefundMode && remain <= 0.005m)
            {
                if (_comboPayments.Count == 0)
                {
                    _selectedPayMethod = "cash";
                    UpdatePayMethodButtons();
                    UpdateCashInputVisibility();
                    CheckoutConfirm(null, null);
                }
                else
                    ModernMessageBox.Show("本单已付清，请点「确认收款」完成出单。", "提示",
                        ModernMessageBox.MsgBoxType.Info);
                return;
            }

            if (_isRefundMode)
            {
                _selectedPayMethod = method;
                UpdatePayMethodButtons();
                UpdateCashInputVisibility();
                return;
            }

            if (!_splitPayMode && _comboPayments.Count == 0)
                await PayFullAmountAsync(method);
            else
            {
                _selectedPayMethod = method;
                UpdatePayMethodButtons();
                UpdateCashInputVisibility();
                PromptPaySplitAmount(method);
            }
        }

        private decimal GetComboPaidTotal()
        {
            return _comboPayments.Sum(x => x.Amount);
        }

        private decimal GetComboAmount(string code)
        {
            return _comboPayments.Where(x => x.Code == code).Sum(x => x.Amount);
        }

        /// <summary>
        /// Remaining pay after split payments, never negative.
        /// </summary>
        private decimal GetRemainPay()
        {
            decimal r = GetActualAmount() - GetComboPaidTotal();
            return r < 0 ? 0 : r;
        }

        /// <summary>
        /// Non-positive amounts are ignored, and repeated payments with the same code merge into
        /// one entry, so each code appears at most once.
        /// </summary>
        private void AddComboPay(string code, decimal amount)
        {
            if (amount <= 0)
                return;
            var existing = _comboPayments.FirstOrDefault(x => x.Code == code);
            if (existing != null)
                existing.Amount += amount;
            else
                _comboPayments.Add(new ComboPayEntry
                {
                    Code = code,
                    Name = GetPayMethodName(code),
                    Amount = amount
                });
        }

        /// <summary>
        /// Maximum money that points could cover for the given bill. It uses the same caps as
        /// UpdatePointsDeduction but ignores the selected method and changes no state. At 100
        /// points per yuan, a bill of 15 and 3000 usable points gives min(3000, 1500) / 100 = ¥15.
        /// </summary>
        private decimal GetPointsMaxDeduct(decimal bill)
        {
            if (_memberId == null || _memberPointsToYuan <= 0)
                return 0;
            double totalUse = 0;
            foreach (CartItem ci in _cartItems)
            {
                double perUnit;
                if (_usePointsPerUnit.TryGetValue(ci.ProductId, out perUnit))
                    totalUse += perUnit * (double)ci.Quantity;
            }
            if (totalUse < 0) totalUse = 0;
            if (totalUse > _memberPoints) totalUse = _memberPoints;
            double maxDisc = (double)bill * _memberPointsToYuan;
            double d = Math.Min(totalUse, maxDisc);
            if (d < 0) d = 0;
            return (decimal)d / (decimal)_memberPointsToYuan;
        }

        /// <summary>
        /// Caps what one method may still take: the remaining amount, further limited for points,
        /// balance and special balance by their available value minus what split payments already
        /// used. For example, a balance of 50 with 20 already used and 60 remaining allows 30.
        /// Other methods can take the whole remainder.
        /// </summary>
        private decimal GetPayMethodMax(string method, decimal remain)
        {
            if (method == "points")
            {
                decimal used = GetComboAmount("points");
                decimal cap = GetPointsMaxDeduct(GetActualAmount()) - used;
                return Math.Min(remain, Math.Max(0, cap));
            }
            if (method == "balance")
            {
                decimal used = GetComboAmount("balance");
                return Math.Min(remain, Math.Max(0, (decimal)_memberBalance - used));
            }
            if (method == "special_balance")
            {
                decimal used = GetComboAmount("special_balance");
                return Math.Min(remain, Math.Max(0, (decimal)_memberSpecialBalance - used));
            }
            return remain;
        }

        private static string GetPayMethodEmptyMessage(string method)
        {
            if (method == "points") return "积分不足，无法再抵扣。";
            if (method == "balance") return "余额不足。";
            if (method == "special_balance") return "专项余额不足。";
            return "无法再输入金额。";
        }

        /// <summary>
        /// Tries to pay the whole remainder with one method. If the method can cover it (within
        /// 0.009), the method is simply selected; for points the quote is reloaded and the
        /// deduction and amounts are refreshed. If it can cover nothing, a warning is shown.
        /// Otherwise, after the cashier agrees, its available amount becomes the first split
        /// payment and split mode is turned on.
        /// </summary>
        private async Task PayFullAmountAsync(string method)
        {
            decimal bill = GetRemainPay();
            decimal maxTake = GetPayMethodMax(method, bill);
            if (maxTake >= bill - 0.009m)
            {
                _selectedPayMethod = method;
                if (method == "points")
                {
                    await LoadPointQuoteAsync();
                    UpdatePointsDeduction();
                    RefreshCheckoutAmounts();
                }
                UpdatePayMethodButtons();
                UpdateCashInputVisibility();
                return;
            }

            if (maxTake <= 0.001m)
            {
                ModernMessageBox.Show(GetPayMethodEmptyMessage(method), "提示",
                    ModernMessageBox.MsgBoxType.Warning);
                return;
            }

            if (!ModernMessageBox.ShowYesNo(
                    string.Format("「{0}」不够全额收款：可用 ¥{1:0.00}，本单应收 ¥{2:0.00}。\n"
                        + "是否先用可用额度收款，剩余 ¥{3:0.00} 再用其他方式？",
                        GetPayMethodName(method), maxTake, bill, bill - maxTake),
                    "余额不足",
                    ModernMessageBox.MsgBoxType.Warning, GetParentWindow()).GetValueOrDefault())
                return;

            AddComboPay(method, Math.Round(maxTake, 2));
            if (method == "points")
            {
                // The points count is rounded up from the money amount: at a rate of 3, ¥3.33 is
                // 9.99 points and becomes 10.
                _pointsDeductedAmount = (double)GetComboAmount("points");
                _pointsUsed = _memberPointsToYuan > 0
                    ? Math.Ceiling(_pointsDeductedAmount * _memberPointsToYuan)
                    : 0;
            }
            // With a split payment recorded, no method stays selected, so the cashier must pick
            // one for the rest.
            _selectedPayMethod = "";
            _splitPayMode = true;
            UpdateSplitPayUi();
            UpdatePayMethodButtons();
            UpdateCashInputVisibility();
        }

        /// <summary>
        /// Records one split payment for the chosen method. The amount is the method's maximum when
        /// auto-max applies to points, balance or special balance; otherwise the cashier enters it
        /// on the number pad, prefilled with that maximum.
        /// </summary>
        private void PromptPaySplitAmount(string method)
        {
            decimal remain = GetRemainPay();
            if (remain <= 0.001m)
            {
                ModernMessageBox.Show("剩余应付已为 0，可直接确认收款。", "提示",
                    ModernMessageBox.MsgBoxType.Info);
                return;
            }
            decimal maxTake = GetPayMethodMax(method, remain);
            if (maxTake <= 0.001m)
            {
                ModernMessageBox.Show(GetPayMethodEmptyMessage(method), "提示",
                    ModernMessageBox.MsgBoxType.Warning);
                return;
            }

            // The hint shows the remaining amount and, for stored-value methods, what is held and
            // the most that can still be used.
            string hint = "剩余应付 ¥" + remain.ToString("0.00");
            if (method == "points")
                hint += string.Format("\n可用积分 {0:0.##}，最多再抵 ¥{1:0.00}",
                    _memberPoints, maxTake);
            else if (method == "balance")
                hint += string.Format("\n会员余额 ¥{0:0.00}，最多再用 ¥{1:0.00}",
                    _memberBalance, maxTake);
            else if (method == "special_balance")
                hint += string.Format("\n专项余额 ¥{0:0.00}，最多再用 ¥{1:0.00}",
                    _memberSpecialBalance, maxTake);

            if (IsAutoMaxPay(method)
                && (method == "points" || method == "balance" || method == "special_balance"))
            {
                AddComboPay(method, Math.Round(maxTake, 2));
                if (method == "points")
                {
                    _pointsDeductedAmount = (double)GetComboAmount("points");
                    _pointsUsed = _memberPointsToYuan > 0
                        ? Math.Ceiling(_pointsDeductedAmount * _memberPointsToYuan)
                        : 0;
                }
                UpdateCashInputVisibility();
                RefreshPaidListUi();
                return;
            }

            var dlg = new NumPadDialog("本笔金额",
                hint + "\n请输入本次用「" + GetPayMethodName(method) + "」付多少",
                maxTake.ToString("0.00"), allowDecimal: false, allowCash: false);
            dlg.Owner = GetParentWindow();
            if (dlg.ShowDialog() != true)
                return;

            decimal value;
            if (!decimal.TryParse(dlg.ResultValue, out value) || value <= 0)
            {
                ModernMessageBox.Show("请输入大于 0 的金额。", "提示",
                    ModernMessageBox.MsgBoxType.Warning);
                return;
            }
            // The entered amount is rounded to cents and then clamped to the method's maximum. For
            // example, typing 45 when only 30 of balance is left records 30.
            value = Math.Round(value, 2);
            if (value > maxTake)
                value = maxTake;

            AddComboPay(method, value);
            if (method == "points")
            {
                _pointsDeductedAmount = (double)GetComboAmount("points");
                _pointsUsed = _memberPointsToYuan > 0
                    ? Math.Ceiling(_pointsDeductedAmount * _memberPointsToYuan)
                    : 0;
            }
            UpdateCashInputVisibility();
            RefreshPaidListUi();
        }

        /// <summary>
        /// Syncs the split-pay button with the mode: hidden during refunds, orange with white text
        /// while split mode is on, and theme colours otherwise. It does nothing before the button
        /// exists.
        /// </summary>
        private void UpdateSplitPayUi()
        {
            if (BtnSplitPay == null)
                return;
            BtnSplitPay.Visibility = _isRefundMode ? Visibility.Collapsed : Visibility.Visible;
            if (TxtSplitPay != null)
            {
                TxtSplitPay.Text = _splitPayMode ? "退出分笔" : "分笔收款";
                TxtSplitPay.Foreground = _splitPayMode
                    ? System.Windows.Media.Brushes.White
                    : ThemeBrush("TextPrimary");
            }
            BtnSplitPay.Background = _splitPayMode
                ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EA580C"))
                : ThemeBrush("CardBg");
            BtnSplitPay.BorderBrush = _splitPayMode
                ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EA580C"))
                : ThemeBrush("ThemeBorderBrush");
        }
    }
}
