/*
 * Runs the payment side of the cashier checkout: picking and checking a payment method, drawing
 * the method buttons, keeping a list of split payments with paid and remaining totals, taking cash
 * and working out change, cancelling checkout, and submitting a return along the original payment
 * routes. The handlers share state on the control: _selectedPayMethod, _splitPayMode,
 * _comboPayments, _isRefundMode and the _refundOrig* fields that describe the order being
 * returned. Most state changes are followed by calls to UpdatePayMethodButtons,
 * UpdateCashInputVisibility and RefreshPaidListUi so the panel matches that state. A return is
 * posted to the server first; the scan part is refunded only after that, then the receipt is
 * printed and all refund and cart state is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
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
        // ==================== 结算界面逻辑 ====================

        private void ExitRefundMode()
        {
            // Puts every refund-origin field back to a neutral value. The factor goes back to 1 so
            // a later multiplication leaves amounts unchanged, and the pay method goes back to
            // "cash", which SubmitRefundOnOriginalOrderAsync also uses when the original method is
            // empty.
            _isRefundMode = false;
            RefundModeText.Visibility = Visibility.Collapsed;
            RefundBtnText.Text = "退款(F7)";
            _refundOrderId = 0;
            _refundOrigOrderNo = "";
            _refundOrigPayments = null;
            _refundOrigReceivable = 0;
            _refundOrigSubtotal = 0;
            _refundOrigReturned = 0;
            _refundOrigFactor = 1;
            _refundOrigYeepayNo = "";
            _refundOrigMemberId = 0;
            _refundOrigMemberName = "";
            _refundOrigPayMethod = "cash";
        }

        private void BtnSplitPay_Click(object sender, RoutedEventArgs e)
        {
            // Split payment cannot be toggled during a return.
            if (_isRefundMode) return;

            if (_splitPayMode)
            {
                // Split mode cannot be left while staged entries exist, so recorded part-payments
                // are never hidden behind the single-method view.
                if (_comboPayments.Count > 0)
                {
                    ModernMessageBox.Show("已有多笔付款记录，请先删除付款记录后再退出分笔收款。", "提示",
                        ModernMessageBox.MsgBoxType.Info);
                    return;
                }
                // In both directions the selected method is cleared, so the cashier must pick a
                // method again after switching modes.
                _splitPayMode = false;
                _selectedPayMethod = "";
            }
            else
            {
                _splitPayMode = true;
                _selectedPayMethod = "";
            }
            // Refreshes in this order: split UI, button styles, cash area visibility, then the
            // paid list.
            UpdateSplitPayUi();
            UpdatePayMethodButtons();
            UpdateCashInputVisibility();
            RefreshPaidListUi();
        }

        // ==================== 支付方式相关 ====================

        // 支付方式按钮的统一创建方法
        private FrameworkElement BuildPayMethodButtonContent(string code, string name, bool selected)
        {
            // Maps a method code to its icon and function-key hint. Unknown codes get a generic
            // icon and an empty hint, so no key badge is added for them. The F1–F5 mapping matches
            // GetPayMethodToolTip.
            string icon = code == "cash" ? "💵" : code == "scan" ? "📱" : code == "balance" ? "💳" : code == "points" ? "🎁" : code == "special_balance" ? "🎯" : "💰";
            string keyHint = code == "cash" ? "F1" : code == "scan" ? "F2" : code == "balance" ? "F3" : code == "points" ? "F4" : code == "special_balance" ? "F5" : "";
            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = icon, FontSize = 17, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            // The name is capped at 72 px with an ellipsis so long method names cannot widen the
            // button.
            sp.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, MaxWidth = 72, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            if (!string.IsNullOrEmpty(keyHint))
            {
                // On a selected button the badge uses translucent white over the accent
                // background; otherwise it uses the theme's subtle background, border and muted
                // text brushes.
                sp.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(9, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = selected ? new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)) : ThemeBrush("SubtleBg"),
                    BorderBrush = selected ? new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)) : ThemeBrush("Border"),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = keyHint, FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = selected ? System.Windows.Media.Brushes.White : ThemeBrush("TextMuted"), VerticalAlignment = VerticalAlignment.Center }
                });
            }
            return sp;
        }

        private string GetPayMethodToolTip(string code, string name)
        {
            // The five built-in codes get fixed tooltip text with their key; any other code falls
            // back to its display name.
            if (code == "cash") return "现金收款 (F1)";
            if (code == "scan") return "扫码付款 (F2)";
            if (code == "balance") return "储值余额 (F3)";
            if (code == "points") return "积分抵扣 (F4)";
            if (code == "special_balance") return "专项余额 (F5)";
            return name;
        }

        /// <summary>
        /// 支付方式校验 —— 返回 false 表示校验未通过，不能切换到该支付方式
        /// </summary>
        private bool ValidatePayMethod(string method)
        {
            // 退货模式下不允许扫码付款
            if (_isRefundMode && method == "scan") return false;

            // 选了会员才可用积分支付
            if (method == "points" && !_memberId.HasValue)
            {
                // Points need a chosen member; the check only looks at whether _memberId has a
                // value.
                ModernMessageBox.Show("请先选择会员才能使用积分支付！", "提示", ModernMessageBox.MsgBoxType.Warning);
                return false;
            }
            // 专项余额校验
            if (method == "special_balance")
            {
                // Special balance checks run in order: member chosen, allowed categories
                // configured, cart not empty, then every cart item in an allowed category. The
                // first failure shows its message and stops.
                if (!_memberId.HasValue)
                {
                    ModernMessageBox.Show("请先选择会员才能使用专项余额支付！", "提示", ModernMessageBox.MsgBoxType.Warning);
                    return false;
                }
                if (!_specialBalanceConfigured)
                {
                    ModernMessageBox.Show("专项余额未配置允许的商品类别，请先在 会员→专项余额→余额设置 中配置！", "提示", ModernMessageBox.MsgBoxType.Warning);
                    return false;
                }
                if (_cartItems.Count == 0)
                {
                    ModernMessageBox.Show("购物车为空！", "提示", ModernMessageBox.MsgBoxType.Warning);
                    return false;
                }
                if (!IsCartAllowedForSpecialBalance(out string disallowedName))
                {
                    // The message names the item that IsCartAllowedForSpecialBalance reports
                    // through its out parameter.
                    ModernMessageBox.Show($"购物车包含商品「{disallowedName}」不在专项余额允许购买的类别内，专项余额仅限购买指定类别商品！", "提示", ModernMessageBox.MsgBoxType.Warning);
                    return false;
                }
            }

            // 选了会员才可用储值余额支付，余额为 0 时也拦截
            if (method == "balance")
            {
                // Balance needs a member and a balance above 0.005, so a balance of 0.004 counts
                // as empty. A positive balance smaller than the order still passes this check.
                if (!_memberId.HasValue)
                {
                    ModernMessageBox.Show("请先选择会员才能使用储值余额支付！", "提示", ModernMessageBox.MsgBoxType.Warning);
                    return false;
                }
                if ((decimal)_memberBalance <= 0.005m)
                {
                    ModernMessageBox.Show("会员储值余额为 ￥0.00，无法抵扣本单，请更换支付方式或先充值！", "提示", ModernMessageBox.MsgBoxType.Warning);
                    return false;
                }
            }

            // 扫码付款：配置了扫码通道才能用
            if (method == "scan" && !_scanPayConfigured)
            {
                // The scan check comes after the refund-mode check, which rejects scan silently
                // with no message.
                ModernMessageBox.Show("扫码付款未配置通道，请先在 设置→付款方式管理 中配置扫码付款通道后再使用！", "提示", ModernMessageBox.MsgBoxType.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 更新支付按钮的选中状态和高亮样式
        /// </summary>
        private void UpdatePayMethodButtons()
        {
            // ==================== 遍历所有支付按钮，按状态统一配色 ====================
            foreach (var child in PayMethodPanel.Children)
            {
                // Only children that are Buttons with a string Tag (the method code) are restyled.
                // Content is rebuilt on every call because the key badge colors depend on whether
                // the button is selected.
                if (child is Button btn && btn.Tag is string tag)
                {
                    // 取得该按钮对应的支付方式名称
                    string name = GetPayMethodName(tag);
                    // 更新图标和选中效果
                    btn.Content = BuildPayMethodButtonContent(tag, name, tag == _selectedPayMethod);
                    // 退货模式下隐藏扫码按钮
                    if (_isRefundMode && tag == "scan")
                        btn.Visibility = Visibility.Collapsed;
                    else
                        btn.Visibility = Visibility.Visible;

                    // The selected button gets the accent background with white text. Unselected
                    // buttons get primary text and either the highlight look or the default card
                    // background and border.
                    if (tag == _selectedPayMethod)
                    {
                        // ==================== 选中付款方式：强调色背景 + 白色文字 ====================
                        btn.Background = ThemeBrush("Accent");
                        btn.Foreground = System.Windows.Media.Brushes.White;
                    }
                    else
                    {
                        // ==================== 未选中按钮：先写默认配色，再由 IsPayMethodHighlighted 叠加高亮样式 ====================
                        btn.Foreground = ThemeBrush("TextPrimary");
                        if (IsPayMethodHighlighted(tag))
                        {
                            ApplyPayMethodHighlightLook(btn);
                        }
                        else
                        {
                            // ==================== 普通按钮恢复默认背景和边框 ====================
                            btn.Background = ThemeBrush("CardBg");
                            btn.BorderBrush = ThemeBrush("Border");
                            btn.BorderThickness = new Thickness(1);
                        }
                    }
                }
            }

            // ==================== 付款方式切换后余额折扣变化时刷新金额 ====================
            decimal newDiscount = GetCurrentBalanceDiscount();
            // The balance discount is cached in _lastShownBalanceDiscount so amounts are
            // recomputed only when switching methods changes it. While the checkout panel is
            // visible only its figures are refreshed; otherwise UpdateTotals runs.
            if (newDiscount != _lastShownBalanceDiscount)
            {
                _lastShownBalanceDiscount = newDiscount;
                // 结算面板打开时只刷新结算面板的数值
                if (CheckoutPanel is Border cpanel && cpanel.Visibility == Visibility.Visible)
                    RefreshCheckoutAmounts();
                else
                    UpdateTotals();
            }
        }

        // ==================== 分笔收款 ====================
        /// <summary>
        /// 刷新「已付款 / 剩余」列表面板内容。
        /// 仅在「分笔收款模式」或「存在已暂存的付款行」时显示。
        /// 「剩余」定义：当前应收金额 − 已暂存的付款行总和
        /// </summary>
        private void RefreshPaidListUi()
        {
            // If any of the three list elements is absent, nothing is updated.
            if (PaidListPanel == null || PaidListArea == null || PaidRemainingText == null) return;

            PaidListPanel.Children.Clear();

            // Remaining can go negative when entries exceed the amount due. For example, a due
            // amount of 100 with entries of 60 and 50 shows "剩余 ¥-10.00".
            decimal currentAmount = GetActualAmount();
            decimal paidSum = _comboPayments.Sum(x => x.Amount);
            decimal remaining = currentAmount - paidSum;

            // Iterates a snapshot, because each delete handler removes from _comboPayments and
            // then rebuilds the whole list.
            foreach (var entry in _comboPayments.ToList())
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

                // 最右边的删除按钮
                var delBtn = new Button
                {
                    Content = "✕", Width = 22, Height = 22, FontSize = 11,
                    Cursor = Cursors.Hand, Background = Brushes.Transparent,
                    Foreground = ThemeBrush("TextMuted"), BorderThickness = new Thickness(0)
                };
                // Each delete button captures its own entry, so a click removes only that row
                // before the list is redrawn.
                var capturedEntry = entry;
                delBtn.Click += (s, ev) =>
                {
                    _comboPayments.Remove(capturedEntry);
                    RefreshPaidListUi();
                };
                // Dock order matters: the delete button is docked right first and sits at the far
                // edge, the amount is docked right next to it, and the undocked name fills the
                // rest of the row.
                DockPanel.SetDock(delBtn, Dock.Right);
                row.Children.Add(delBtn);

                // 中间的钱数文字
                var amtTb = new TextBlock
                {
                    Text = "¥" + entry.Amount.ToString("0.00"), FontSize = 13,
                    FontWeight = System.Windows.FontWeights.SemiBold, Foreground = ThemeBrush("TextPrimary"),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                DockPanel.SetDock(amtTb, Dock.Right);
                row.Children.Add(amtTb);

                // 支付方式文字
                var nameTb = new TextBlock
                {
                    Text = entry.Name, FontSize = 13,
                    Foreground = ThemeBrush("TextSecondary"), VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(nameTb);

                PaidListPanel.Children.Add(row);
            }

            PaidRemainingText.Text = $"已付 ¥{paidSum.ToString("0.00")}  剩余 ¥{remaining.ToString("0.00")}";

            // 当处于「分笔收款模式」或「存在已暂存付款行」时才显示列表/提示
            bool showPaidList = (_splitPayMode || _comboPayments.Count > 0);
            PaidListArea.Visibility = showPaidList ? Visibility.Visible : Visibility.Collapsed;
            if (PaidListHint != null)
                PaidListHint.Visibility = (_splitPayMode && _comboPayments.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        // ==================== 结算操作 ====================

        /// <summary>
        /// 根据付款方式判断是否需要显示现金输入区域（仅现金支付时显示）
        /// </summary>
        private void UpdateCashInputVisibility()
        {
            if (CashInputArea == null) return;

            // The cash box is shown only for a plain single cash payment: not a return, not split
            // mode, and no staged entries.
            bool showCash = !_isRefundMode && !_splitPayMode && _comboPayments.Count == 0 && _selectedPayMethod == "cash";
            bool wasCashVisible = CashInputArea.Visibility == Visibility.Visible;
            CashInputArea.Visibility = showCash ? Visibility.Visible : Visibility.Collapsed;

            // 快捷按钮面板跟随现金输入框的可见性
            if (QuickAmountPanel != null)
                QuickAmountPanel.Visibility = showCash ? Visibility.Visible : Visibility.Collapsed;

            // 刚切换到现金时，自动填充应收金额并计算找零
            if (showCash && !wasCashVisible)
            {
                TxtReceivedAmount.Text = GetActualAmount().ToString("0.00");
                CalculateChange();
            }

            // 顺便刷新已付列表
            RefreshPaidListUi();
        }

        /// <summary>
        /// 计算并显示找零金额
        /// </summary>
        private void CalculateChange()
        {
            if (TxtChangeAmount == null || TxtReceivedAmount == null) return;

            // ==================== 退货模式: 找零始终为 0 ====================
            if (_isRefundMode)
            {
                // During a return, change is always 0.00 and the text color is left as it was.
                TxtChangeAmount.Text = "0.00";
                return;
            }

            decimal actual = GetActualAmount();
            // Change is received minus the amount due, shown only when positive. Due 87.50 and
            // received 100 gives 12.50 in green; received 80 or unparsable text gives a muted
            // 0.00.
            if (decimal.TryParse(TxtReceivedAmount.Text, out decimal received))
            {
                decimal change = received - actual;
                TxtChangeAmount.Text = change > 0 ? change.ToString("0.00") : "0.00";
                TxtChangeAmount.Foreground = change > 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")) : ThemeBrush("TextMuted");
            }
            else
            {
                TxtChangeAmount.Text = "0.00";
                TxtChangeAmount.Foreground = ThemeBrush("TextMuted");
            }
        }

        /// <summary>
        /// 现金金额输入框获得焦点时全选，方便直接覆盖输入
        /// </summary>
        private void TxtReceivedAmount_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all text on focus lets a new amount replace the old one without clearing
            // it first.
            TxtReceivedAmount.SelectAll();
        }

        /// <summary>
        /// 现金金额输入实时计算找零
        /// </summary>
        private void TxtReceivedAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            CalculateChange();
        }

        /// <summary>
        /// 快捷金额按钮点击：直接填充实收金额
        /// </summary>
        private void QuickAmount_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // The button's Tag holds the amount as text. Tags that are missing or not numeric
                // are ignored.
                string amtStr = btn.Tag as string;
                if (amtStr != null && decimal.TryParse(amtStr, out decimal amt))
                {
                    TxtReceivedAmount.Text = amt.ToString("0.00");
                }
            }
        }

        private void QuickAmount_ExactClick(object sender, RoutedEventArgs e)
        {
            // Rounds the amount due up to a whole unit: 87.30 becomes 88.00, while 87.00 stays
            // 87.00.
            TxtReceivedAmount.Text = Math.Ceiling(GetActualAmount()).ToString("0.00");
        }

        /// <summary>
        /// 取消结算：关闭确认对话框
        /// </summary>
        private void CheckoutCancel(object sender, RoutedEventArgs e)
        {
            // Hides the overlay and the panel, and unhooks CheckoutPanel_KeyDown so keystrokes
            // stop going to checkout. It also leaves split mode; staged entries in _comboPayments
            // are kept as they are.
            CheckoutOverlay.Visibility = Visibility.Collapsed;
            CheckoutPanel.Visibility = Visibility.Collapsed;
            // 解除结算面板的键盘处理
            this.KeyDown -= CheckoutPanel_KeyDown;
            // 关闭结算时退出分笔收款模式
            _splitPayMode = false;
            UpdateSplitPayUi();
            UpdateTotals();
        }

        /// <summary>
        /// 点击遮罩层关闭结算面板
        /// </summary>
        private void Overlay_Close(object sender, MouseButtonEventArgs e)
        {
            // Clicking the overlay takes the same path as the cancel button.
            CheckoutCancel(sender, e);
        }

        /// <summary>
        /// 退货：按原支付方式原路退款，提交退货单。
        /// </summary>
        private async Task SubmitRefundOnOriginalOrderAsync()
        {
            // 当前退货应退目标总金额（取正后乘系数）
            decimal faceTotal = Math.Abs(GetCartTotal());
            // A stored factor of 0.000001 or less, including zero, is treated as 1. A cart total
            // of -120 with factor 0.9 gives a face total of 120 and a refund of 108.00.
            double origFactor = _refundOrigFactor > 0.000001 ? _refundOrigFactor : 1d;
            decimal refundAmt = Math.Round(faceTotal * (decimal)origFactor, 2);

            // 退款金额不能超过原单实收减去已退金额
            if (_refundOrigReceivable > 0.0001)
            {
                // When the original receivable is known, the refund is capped at receivable minus
                // what was already returned, floored at 0. With receivable 200 and 150 returned,
                // the refund of 108 is cut to 50.00. A receivable of 0 means no cap is applied.
                double remainingAmt = _refundOrigReceivable - _refundOrigReturned;
                if (remainingAmt < 0) remainingAmt = 0;
                if (refundAmt > (decimal)remainingAmt)
                    refundAmt = Math.Round((decimal)remainingAmt, 2);
            }

            // After the factor and cap, amounts of 0.005 or less are refused. This covers fully
            // refunded orders and carts with nothing to return.
            if (refundAmt <= 0.005m)
            {
                ModernMessageBox.Show("本次退货金额为 0，无法提交：\n可能原单已全额退完，或购物车中没有可退商品。", "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }

            // ═══════ 1) 按原支付方式分配退款金额 ═══════
            string defaultPay = string.IsNullOrEmpty(_refundOrigPayMethod) ? "cash" : _refundOrigPayMethod;
            var split = RefundHelper.ComputeSplit(
                _refundOrigPayments,
                (double)refundAmt,
                defaultPay);

            // ═══════ 2) 组装退货商品明细 items[] ═══════
            var refundItems = new JArray();
            // Each cart line becomes a return item with quantity and subtotal made positive and
            // orderItemId set to 0.
            foreach (var it in _cartItems)
            {
                refundItems.Add(new JObject(
                    new JProperty("orderItemId", 0),
                    new JProperty("productId", it.ProductId),
                    new JProperty("productName", it.Name),
                    new JProperty("quantity", (double)Math.Abs(it.Quantity)),
                    new JProperty("price", (double)it.Price),
                    new JProperty("subtotal", (double)Math.Abs(it.Subtotal)),
                    new JProperty("originalPrice", (double)it.OriginalPrice),
                    new JProperty("discountRate", (double)it.DiscountRate),
                    new JProperty("conversionRate", (double)it.ConversionRate),
                    new JProperty("isPackage", it.IsPackage),
                    new JProperty("unit", (it.Unit ?? ""))));
            }

            // The headline refund method is the first share above 0.005 in the order scan, cash,
            // balance, special balance; if none qualifies it is "points".
            string refundMethod = split.ScanAmount > 0.005 ? "scan"
                : (split.CashAmount > 0.005 ? "cash"
                : (split.BalanceAmount > 0.005 ? "balance"
                : (split.SpecialBalanceAmount > 0.005 ? "special_balance" : "points")));

            // totalAmount is the face total before the factor; actualAmount is after the factor
            // and cap; payAmounts carries the per-method split.
            var createPayload = new JObject(
                new JProperty("refundMethod", refundMethod),
                new JProperty("totalAmount", (double)faceTotal),
                new JProperty("actualAmount", (double)refundAmt),
                new JProperty("discountAmount", 0),
                new JProperty("operator", CurrentSession.DisplayName ?? CurrentSession.Username ?? ""),
                new JProperty("storeId", CurrentSession.StoreId),
                new JProperty("storeName", CurrentSession.StoreName ?? ""),
                new JProperty("accountId", CurrentSession.UserId),
                new JProperty("accountName", CurrentSession.DisplayName ?? ""),
                new JProperty("refOrderId", _refundOrderId),
                new JProperty("memberId", _refundOrigMemberId),
                new JProperty("memberName", _refundOrigMemberName ?? ""),
                new JProperty("payAmounts", RefundHelper.BuildPayAmountsObject(split, "")),
                new JProperty("items", refundItems));

            var resultObj = await RefundHelper.SubmitReturnAsync(createPayload);

            // 关闭确认弹窗
            CheckoutOverlay.Visibility = Visibility.Collapsed;
            // The dialog is closed whatever the outcome. On failure, cart and refund mode are left
            // unchanged so the return can be tried again.
            CheckoutPanel.Visibility = Visibility.Collapsed;

            if (!resultObj.Value<bool>("success"))
            {
                // The error text comes from "error", then "message", then a generic fallback.
                string errLabel = resultObj.Value<string>("error") ?? resultObj.Value<string>("message") ?? "未知错误";
                ModernMessageBox.Show("退款失败：" + errLabel, "错误", ModernMessageBox.MsgBoxType.Error);
                return;
            }

            string returnNo = resultObj.Value<string>("orderNo") ?? "";

            // 3) 扫码部分原路退回
            bool scanOk = true;
            string scanDetail = "";
            // The scan share is refunded only after the server accepted the return. The channel
            // transaction comes from the original payments or _refundOrigYeepayNo. A failure here
            // does not undo the return; it only adds a warning to the final message.
            if (split.ScanAmount > 0.005)
            {
                string chnTx = RefundHelper.FindScanTransactionNo(_refundOrigPayments, _refundOrigYeepayNo);
                string opOrd = string.IsNullOrEmpty(_refundOrigOrderNo) ? "" : _refundOrigOrderNo;
                var scanResult = await RefundHelper.RefundScanPartAsync(
                    split.ScanAmount, opOrd, chnTx, CurrentSession.StoreId);
                scanOk = scanResult.Key;
                scanDetail = scanResult.Value;
            }

            // 4) 打印退货单 + 打开钱箱
            var refundItemsCopy = new List<CartItem>(_cartItems);
            PrintReceiptAndOpenCashDrawer(refundItemsCopy, returnNo,
                faceTotal, refundAmt, 0, 0, refundAmt, 0, refundMethod);

            // 5) 退出退货模式 · 清空购物车
            ExitRefundMode();
            _cartItems.Clear();
            ResetCheckoutAdjust();
            _selectedCartIndex = -1;
            ClearMember();
            RenderCart();

            string msg = RefundHelper.BuildResultMessage(returnNo, split, resultObj, scanDetail);
            if (!scanOk)
                msg += "\n\n注意：扫码退款未成功（" + scanDetail + "），请人工处理该笔退款；切勿对同一单重复退货。";
            ModernMessageBox.Show(msg, scanOk ? "退货成功" : "退货成功（扫码退款异常）",
                scanOk ? ModernMessageBox.MsgBoxType.Success : ModernMessageBox.MsgBoxType.Warning);

            // 6) 焦点回到商品搜索框
            FocusSearchBox();
        }

        /// <summary>
        /// 结账对话框：确认结账
        /// </summary>
        private async void CheckoutConfirm(object sender, RoutedEventArgs e)
        {
            // _checkoutSubmitting blocks re-entry while the first await is still running. The
            // finally block resets it even when CheckoutConfirmCore throws, so the confirm action
            // works again afterwards.
            if (_checkoutSubmitting) return; // 防结账重复提交：首笔 await 还没结束时不能再进来再生成一笔订单
            _checkoutSubmitting = true;
            try { await CheckoutConfirmCore(sender, e); }
            finally { _checkoutSubmitting = false; }
        }

    }
}
