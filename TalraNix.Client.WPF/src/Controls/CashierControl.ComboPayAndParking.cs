/*
 * Completes a sale paid with several payment methods, shows a timed success overlay, selects or
 * tops up a member, and parks or restores carts. CheckoutConfirmCombo checks that the entries in
 * _comboPayments add up to the amount due and builds the order JSON plus a ComboScanContext
 * snapshot. If one entry is a scan payment, the snapshot goes into the shared _comboScanCtx field
 * and control passes to DoYeepayPay. Otherwise the order is posted directly, member balances are
 * deducted, and a receipt is printed. ParkCurrentOrder and TakeParkedOrder use the _isParkingOrder
 * and _isTakingOrder flags so that a second click during the awaits exits at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Views;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl : UserControl
    {
        // ====================== 组合支付 ======================
        private async Task CheckoutConfirmCombo(decimal actualAmount, decimal roundingAmount, decimal totalDiscount)
        {
            // The combined entries must match the amount due passed in by the caller. Only the
            // Amount of each entry in _comboPayments counts here, whatever its payment code.
            decimal combinedTotal = _comboPayments.Sum(x => x.Amount);
            decimal diff = actualAmount - combinedTotal;
            // The 0.0005 tolerance absorbs decimal noise, so any real shortfall or surplus blocks
            // checkout. For example, actualAmount 100.00 with entries totalling 99.50 gives diff
            // 0.50 and the message reports 0.50 still owed. Overpaying also lands here, with a
            // negative diff shown.
            if (Math.Abs(diff) > 0.0005m)
            {
                ModernMessageBox.Show(
                    $"已付款 ¥{combinedTotal:0.00}，还差 ¥{diff:0.00} 未付清。\n请继续添加付款方式，或删除多余记录后重试。",
                    "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }

            // 若含扫码支付，先获取已解析通道（Start 请求需要）
            var scanEntry = _comboPayments.FirstOrDefault(x => x.Code == "scan");
            // Only the first entry with code "scan" is used, both for the channel check and for
            // the amount handed to the scan payment call.
            if (scanEntry != null)
            {
                try
                {
                    var resolveResp = JObject.Parse(
                        await ApiHelper.GetAsync("/api/scan-pay/resolve?storeId=" + CurrentSession.StoreId, 10000));
                    if (resolveResp.Value<bool>("success"))
                    {
                        // When the response has no channel, the value "yeepay" is kept as the
                        // resolved channel. The Start request made later relies on this field.
                        _resolvedScanPayChannel = resolveResp.Value<string>("channel") ?? "yeepay";
                        _scanPayConfigured = resolveResp.Value<bool>("configured");
                    }
                }
                catch { /* 解析失败时继续 */ }
                // Any exception in the resolve call is swallowed, so this check then sees whatever
                // _scanPayConfigured held from an earlier call.
                if (!_scanPayConfigured)
                {
                    ModernMessageBox.Show(
                        "扫码付款未配置通道，请先在 设置→付款方式管理 中配置扫码付款通道后再使用！",
                        "提示", ModernMessageBox.MsgBoxType.Warning);
                    return;
                }
            }

            // 构建积分数据（若有积分付款项）
            var pointsEntry = _comboPayments.FirstOrDefault(x => x.Code == "points");
            // Points fields stay 0 unless a positive points entry exists and the member has a
            // positive _memberPointsToYuan.
            double comboPointsUsed = 0;
            double comboPointsDeducted = 0;
            if (pointsEntry != null && pointsEntry.Amount > 0 && _memberPointsToYuan > 0)
            {
                comboPointsDeducted = (double)pointsEntry.Amount;
                // A points count already set on the cart wins. Otherwise it is derived from the
                // yuan amount. For example, an entry of 5.00 with _memberPointsToYuan 100 gives
                // Math.Floor(500) = 500 points, while comboPointsDeducted stays 5.0.
                comboPointsUsed = _pointsUsed > 0
                    ? _pointsUsed
                    : Math.Floor((double)pointsEntry.Amount * _memberPointsToYuan);
            }

            // 实收/找零
            var cashEntry = _comboPayments.FirstOrDefault(x => x.Code == "cash");
            // Received is the cash entry's amount, or the whole actual amount when there is no
            // cash entry. Change is always sent as 0 on this path, so cash cannot overpay without
            // failing the sum check above.
            decimal cashReceived = cashEntry != null ? cashEntry.Amount : actualAmount;
            decimal changeAmount = 0;

            // 构建 items（与单一支付一致）
            var itemsArray = new JArray();
            // DiscountAmount is multiplied by Quantity, so the line's total discount is sent
            // rather than the per-unit value.
            foreach (var item in _cartItems)
            {
                itemsArray.Add(new JObject
                {
                    ["productId"] = item.ProductId,
                    ["productName"] = item.Name,
                    ["quantity"] = item.Quantity,
                    ["price"] = (double)item.Price,
                    ["subtotal"] = (double)item.Subtotal,
                    ["originalPrice"] = (double)item.OriginalPrice,
                    ["discountRate"] = (double)item.DiscountRate,
                    ["discountAmount"] = (double)(item.DiscountAmount * item.Quantity),
                    ["conversionRate"] = (double)item.ConversionRate,
                    ["isPackage"] = item.IsPackage,
                    ["unit"] = item.Unit ?? ""
                });
            }

            // 实付款明细（ydje JSON）
            var payAmounts = new JObject();
            // Entries are keyed by payment code, so two entries with the same code collapse into
            // one key and the later amount overwrites the earlier one.
            foreach (var entry in _comboPayments)
                payAmounts[entry.Code] = (double)entry.Amount;

            // totalAmount is the cart total before discounts and rounding. actualAmount, passed in
            // by the caller, is what the payments must cover.
            decimal totalAmount = GetCartTotal();
            var orderObj = new JObject
            {
                ["totalAmount"] = (double)totalAmount,
                ["payMethod"] = "mixed",
                ["operator"] = _currentUser ?? "admin",
                ["storeId"] = CurrentSession.StoreId,
                ["storeName"] = CurrentSession.StoreName,
                ["accountId"] = CurrentSession.UserId,
                ["accountName"] = CurrentSession.DisplayName,
                ["discountAmount"] = (double)totalDiscount,
                ["orderAdjustDiscount"] = (double)_orderAdjustDiscount,
                ["roundingAmount"] = (double)roundingAmount,
                ["actualAmount"] = (double)actualAmount,
                ["receivedAmount"] = (double)cashReceived,
                ["changeAmount"] = (double)changeAmount,
                ["memberId"] = _memberId ?? 0,
                ["memberName"] = _memberName ?? "",
                ["memberDiscountRate"] = _memberDiscountRate,
                ["pointsUsed"] = comboPointsUsed,
                ["pointsDeductedAmount"] = comboPointsDeducted,
                ["payAmounts"] = payAmounts,
                ["items"] = itemsArray
            };

            // The context copies the payment entries and the cart list. The sale can then still be
            // printed and deducted after _comboPayments and _cartItems are cleared. CartItem
            // objects themselves are shared, not cloned.
            ComboScanContext ctx = new ComboScanContext
            {
                Entries = _comboPayments.Select(x => new ComboPayEntry { Code = x.Code, Name = x.Name, Amount = x.Amount }).ToList(),
                PrintCart = new List<CartItem>(_cartItems),
                TotalAmount = totalAmount,
                ActualAmount = actualAmount,
                Rounding = roundingAmount,
                Discount = totalDiscount,
                CashReceived = cashReceived,
                MemberId = _memberId ?? 0,
                CartCategoryIds = _cartItems.Select(c => c.CategoryId).Distinct().ToList()
            };

            if (scanEntry != null)
            {
                // On the scan path the order number is made locally and put into the order JSON.
                // On the direct path it comes back from the server instead.
                string orderNo = GenerateOrderNo();
                orderObj["orderNo"] = orderNo;

                // The checkout panels are hidden so the scan payment UI can take over. They are
                // shown again below if the context is still set afterwards.
                CheckoutOverlay.Visibility = Visibility.Collapsed;
                CheckoutPanel.Visibility = Visibility.Collapsed;

                // _comboScanCtx must be set before DoYeepayPay runs, because it is the shared
                // handoff of the combo details to the scan payment flow.
                _comboScanCtx = ctx;
                await DoYeepayPay(orderNo, scanEntry.Amount, orderObj);

                // If _comboScanCtx is still set when the scan call returns, the context is dropped
                // and the checkout panels come back so the cashier can retry or change payments.
                if (_comboScanCtx != null)
                {
                    _comboScanCtx = null;
                    CheckoutOverlay.Visibility = Visibility.Visible;
                    CheckoutPanel.Visibility = Visibility.Visible;
                    FocusSearchBox();
                }
                return;
            }
            // 纯现金/储值卡/积分等非扫码组合：直接创建订单
            string result = await ApiHelper.PostAsync("/api/orders", orderObj.ToString());
            // No try/catch wraps the post. A network error or a non-JSON body propagates to the
            // caller, and nothing in the cart has been cleared yet.
            var resultObj = JObject.Parse(result);
            if (!resultObj.Value<bool>("success"))
            {
                string msg = resultObj.Value<string>("message") ?? "未知错误";
                ModernMessageBox.Show("订单保存失败：" + msg, "错误", ModernMessageBox.MsgBoxType.Error);
                return;
            }

            // The order number is read from the top level first, then from data.orderNo, else an
            // empty string. That value is what goes to the deductions and the receipt.
            string orderNoResp = resultObj.Value<string>("orderNo") ?? resultObj["data"]?.Value<string>("orderNo") ?? "";
            // Points earned are optional in the response and default to 0. They are stored on the
            // context for the receipt.
            ctx.PointsEarned = (decimal)(resultObj.Value<double?>("pointsEarned") ?? 0);

            // 储值余额、专项余额的扣减走会员接口
            CheckoutOverlay.Visibility = Visibility.Collapsed;
            CheckoutPanel.Visibility = Visibility.Collapsed;
            // Balance deductions run only after the server has accepted the order. Their failures
            // only warn and never roll the order back.
            await DeductComboMemberBalancesAsync(ctx, orderNoResp);

            PrintReceiptAndOpenCashDrawer(ctx.PrintCart, orderNoResp,
                totalAmount, actualAmount, roundingAmount,
                totalDiscount, cashReceived, changeAmount, "mixed", ctx.Entries, ctx.PointsEarned);

            // Local stock is decreased so the product list shows the new quantity without
            // reloading. Products no longer in _allProducts are skipped.
            foreach (var cartItem in _cartItems)
            {
                var product = _allProducts.FirstOrDefault(p => p.Id == cartItem.ProductId);
                if (product != null) product.Stock -= cartItem.Quantity;
            }

            // The cart is cleared and the member removed before RenderCart and RenderProducts, so
            // the redraw shows an empty cart without member pricing.
            _cartItems.Clear();
            ResetCheckoutAdjust();
            _selectedCartIndex = -1;
            ClearMember();
            RenderCart();
            RenderProducts(true);
            _comboPayments.Clear();
            RefreshPaidListUi();

            // The summary lists each captured entry, for example "现金¥50.00 + 储值¥30.00". It reads
            // ctx.Entries because _comboPayments was just cleared.
            string detailStr = string.Join(" + ", ctx.Entries.Select(x => x.Name + "¥" + x.Amount.ToString("0.00")));
            ShowPaySuccess("组合支付：" + detailStr);
            FocusSearchBox();
        }

        /// <summary>
        /// Deducts the stored-value and special balances for a created order. It does nothing
        /// without a member. The two deductions are independent, so a failure in the first still
        /// lets the second run. Each failure is reported as a warning asking for manual handling.
        /// </summary>
        private async Task DeductComboMemberBalancesAsync(ComboScanContext ctx, string orderNo)
        {
            if (ctx == null || ctx.MemberId <= 0) return;

            var balanceEntry = ctx.Entries.FirstOrDefault(x => x.Code == "balance");
            if (balanceEntry != null && balanceEntry.Amount > 0)
            {
                try
                {
                    var deductResp = JObject.Parse(await ApiHelper.PostAsync(
                        $"/api/members/{ctx.MemberId}/deduct-balance",
                        new { amount = balanceEntry.Amount, orderNo = orderNo }));
                    if (!(deductResp.Value<bool?>("success") ?? false))
                    {
                        ModernMessageBox.Show("订单已创建，但余额扣减失败：" + (deductResp.Value<string>("error") ?? deductResp.Value<string>("message") ?? "未知错误") + "\n请手动处理会员余额。",
                            "警告", ModernMessageBox.MsgBoxType.Warning);
                    }
                    else
                    {
                        // The balance returned by the server is preferred. Without it, the amount
                        // is subtracted locally and floored at 0. For example, 20.00 minus 30.00
                        // leaves 0.
                        _memberBalance = deductResp.Value<double?>("balance") ?? Math.Max(0, _memberBalance - (double)balanceEntry.Amount);
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("订单已创建，但余额扣减异常：" + ex.Message + "\n请手动处理会员余额。",
                        "警告", ModernMessageBox.MsgBoxType.Warning);
                }
            }

            var specialEntry = ctx.Entries.FirstOrDefault(x => x.Code == "special_balance");
            if (specialEntry != null && specialEntry.Amount > 0)
            {
                try
                {
                    var specialResp = JObject.Parse(await ApiHelper.PostAsync(
                        $"/api/members/{ctx.MemberId}/deduct-special-balance",
                        new { amount = specialEntry.Amount, orderNo = orderNo, categoryIds = ctx.CartCategoryIds }));
                    if (!(specialResp.Value<bool?>("success") ?? false))
                    {
                        ModernMessageBox.Show("订单已创建，但专项余额扣减失败：" + (specialResp.Value<string>("error") ?? specialResp.Value<string>("message") ?? "未知错误") + "\n请手动处理会员专项余额。",
                            "警告", ModernMessageBox.MsgBoxType.Warning);
                    }
                    else
                    {
                        // The special balance is only ever updated by local subtraction, floored
                        // at 0. Any balance in the response is not read.
                        _memberSpecialBalance = Math.Max(0, _memberSpecialBalance - (double)specialEntry.Amount);
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("订单已创建，但专项余额扣减异常：" + ex.Message + "\n请手动处理会员专项余额。",
                        "警告", ModernMessageBox.MsgBoxType.Warning);
                }
            }
        }

        /// <summary>
        /// Shows the success overlay and starts a one-second timer with a two-second budget. The
        /// first tick shows "1秒后自动关闭" and the second tick stops the timer and closes the overlay.
        /// Each call creates its own timer.
        /// </summary>
        private void ShowPaySuccess(string detail)
        {
            PaySuccessDetail.Text = detail ?? "";
            PaySuccessCountdown.Text = "2秒后自动关闭";
            PaySuccessOverlay.Visibility = Visibility.Visible;
            int remaining = 2;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) =>
            {
                remaining--;
                if (remaining <= 0)
                {
                    timer.Stop();
                    ClosePaySuccess();
                }
                else
                {
                    PaySuccessCountdown.Text = $"{remaining}秒后自动关闭";
                }
            };
            timer.Start();
        }

        private void BtnPaySuccessOk_Click(object sender, RoutedEventArgs e)
        {
            // The OK button closes the overlay at once through the same path as the timer.
            ClosePaySuccess();
        }

        private void ClosePaySuccess()
        {
            // Closing the overlay also hides the checkout panels and returns focus to the search
            // box, ready for the next scan.
            PaySuccessOverlay.Visibility = Visibility.Collapsed;
            CheckoutOverlay.Visibility = Visibility.Collapsed;
            CheckoutPanel.Visibility = Visibility.Collapsed;
            FocusSearchBox();
        }

        // ====================== Private Methods ======================
        private void BtnOrders_Click(object sender, RoutedEventArgs e)
        {
            // If the parent window is not a MainWindow, the cast yields null and the click does
            // nothing.
            var mw = GetParentWindow() as MainWindow;
            mw?.OpenCustomTab("retail_orders", "零售主表", new OrderListControl(), "retail");
        }

        private async void BtnSelectMember_Click(object sender, RoutedEventArgs e)
        {
            // 会员是在长连会员库里查的；离线只有商品缓存、没有会员库，拉不出会员。
            // 这里明确提示并直接按零售价收钱，避免收银员一直挂在会员窗口里没反应。
            if (OfflineMode.IsOffline)
            {
                // The warning is owned by the parent window, and the method returns before the
                // member dialog is created.
                ModernMessageBox.Show(
                    "离线收银不支持会员（无法查询会员、不能用会员价与积分）。\n\n" +
                    "本次按零售价销售，请现金或扫码收款。",
                    "离线不支持会员", ModernMessageBox.MsgBoxType.Warning,
                    GetParentWindow());
                return;
            }

            var dialog = new MemberSelectDialog();
            dialog.Owner = GetParentWindow();
            // Member fields change only when the dialog returns true with a selected member.
            // Cancelling leaves the current member as it was.
            if (dialog.ShowDialog() == true && dialog.SelectedMember != null)
            {
                _memberId = dialog.SelectedMember.Id;
                _memberName = dialog.SelectedMember.Name;
                _memberPhone = dialog.SelectedMember.Phone ?? "";
                _memberCardNo = dialog.SelectedMember.CardNo ?? "";
                _memberCode = dialog.SelectedMember.MemberCode ?? "";  // 会员编码
                _memberBalance = dialog.SelectedMember.Balance;
                _memberSpecialBalance = dialog.SelectedMember.SpecialBalance;
                _memberCategoryName = dialog.SelectedMember.CategoryName;  // 会员等级
                _memberPoints = dialog.SelectedMember.Points;
                _memberDiscountRate = dialog.SelectedMember.DiscountRate;
                _memberPointsPerYuan = dialog.SelectedMember.PointsPerYuan;
                _memberPointsToYuan = dialog.SelectedMember.PointsToYuan;
                _memberHasMemberPrice = dialog.SelectedMember.HasMemberPrice;
                _memberPriceLevel = dialog.SelectedMember.MemberPriceLevel;
                _memberCategoryId = dialog.SelectedMember.CategoryId;

                // 名字、等级、积分、折扣等都收拢到悬停气泡 + 「会员信息」面板里。
                string tip = string.IsNullOrEmpty(_memberName) ? _memberCode : _memberName;
                // The tooltip label falls back from name to member code to level name. Code,
                // discount, member price level and points are then added. For example, a rate of
                // 88 adds " 88折", and a rate of 100 or more adds nothing.
                if (string.IsNullOrEmpty(tip)) tip = _memberCategoryName;
                if (!string.IsNullOrEmpty(_memberCode) && tip != _memberCode) tip += " 编码:" + _memberCode;
                if (_memberDiscountRate < 100) tip += " " + _memberDiscountRate.ToString()+ "折";
                if (_memberHasMemberPrice && _memberPriceLevel > 0) tip += " 会员价" + _memberPriceLevel;
                tip += " 积分:" + _memberPoints.ToString("F0") + "\n点击更换会员";

                BtnMember.ToolTip = tip;

                UpdateMemberInfoPanel();
                // The member discount is applied first. The awaited loads then run one after
                // another, and RenderCart comes last so it reflects the discount, special-balance
                // settings, group promotions and payment methods.
                ApplyMemberDiscount();
                await LoadSpecialBalanceSettingsAsync();
                await RefreshGroupPromotionsAsync();
                await LoadPaymentMethods();
                RenderCart();
            }
            FocusSearchBox();
        }

        private void BtnClearMember_Click(object sender, RoutedEventArgs e)
        {
            ClearMember();
        }

        /// <summary>会员充值按钮点击</summary>
        private void BtnMemberRecharge_Click(object sender, RoutedEventArgs e)
        {
            // 总闸：前台充值功能未开启则不允许
            if (!SystemParamControl.AllowTopup)
            {
                // The global top-up switch is checked before the member check, so with top-up
                // disabled the dialog never opens.
                ModernMessageBox.Show(
                    "前台不允许充值：请先到「会员 → 收银台设置 → 充值设置」开启。",
                    "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }
            if (!_memberId.HasValue || _memberId.Value <= 0)
            {
                ModernMessageBox.Show("请先选择会员再充值！", "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }
            // The card number is preferred, and the member code is used only when the card number
            // is empty.
            string cardNoOrCode = !string.IsNullOrEmpty(_memberCardNo) ? _memberCardNo : _memberCode;
            var dialog = new MemberRechargeDialog(
                GetParentWindow(),
                _memberId.Value,
                _memberName,
                cardNoOrCode,
                _memberPhone,
                _memberBalance);
            // Only a positive new balance is taken, so a dialog that returns true with a balance
            // of 0 changes nothing.
            if (dialog.ShowDialog() == true && dialog.NewBalance > 0)
            {
                // Payment methods are reloaded through Dispatcher.BeginInvoke rather than awaited,
                // so the receipt prints without waiting for that reload.
                _memberBalance = dialog.NewBalance;
                // 储值已变化，刷新面板上余额展示（避免需要重选会员才能看见）
                UpdateMemberInfoPanel();
                // 充值成功后可能解锁「余额抵扣 ZXYE CJ」按钮，重绘付款方式列表
                // 而不依赖用户重新打开选择会员弹窗。
                this.Dispatcher.BeginInvoke((Action)(async () => { await LoadPaymentMethods(); }),
                    System.Windows.Threading.DispatcherPriority.Normal);
                // 打印充值小票
                PrintRechargeReceipt(dialog);
            }
            FocusSearchBox();
        }


        private void BtnParkOrder_Click(object sender, RoutedEventArgs e)
        {
            ParkCurrentOrder();
        }

        private void BtnTakeOrder_Click(object sender, RoutedEventArgs e)
        {
            TakeParkedOrder();
        }

        private async void ParkCurrentOrder()
        {
            // 重入闸：进入动作置 true，finally 必然置回 false。
            // 双击按钮 / Command 重入会在第二次直接退出，绝不形成 open ↔ close 周期。
            if (_isParkingOrder) return;
            // The flag is set before the first await. A second call during the server round trip
            // therefore returns at once, and finally always resets it.
            _isParkingOrder = true;
            try
            {
                if (_isRefundMode)
                {
                    ModernMessageBox.Show("退款模式下不能挂单。", "提示",
                        ModernMessageBox.MsgBoxType.Warning);
                    return;
                }

                // 挂单只写服务端 park 表；离线拿不到库就会报"服务器连接失败"，且没有地方存。
                // 在这里先拦住，让收银员去联网或直接收款，避免白填。
                if (OfflineMode.IsOffline)
                {
                    ModernMessageBox.Show(
                        "离线收银不支持挂单。\n\n" +
                        "离线只能直接收款完单，联网后再使用挂单/取单。",
                        "离线不支持挂单", ModernMessageBox.MsgBoxType.Warning,
                        GetParentWindow());
                    return;
                }

                if (_cartItems.Count == 0)
                {
                    ModernMessageBox.Show("购物车是空的，无法挂单。", "提示",
                        ModernMessageBox.MsgBoxType.Info);
                    return;
                }

                // 挂单时如果结账面板还开着就先收起来
                if (CheckoutPanel.Visibility == Visibility.Visible) CheckoutCancel(null, null);

                // A copy of the cart list is parked, because _cartItems is cleared below.
                var items = new List<CartItem>(_cartItems);
                // The stored total is the amount due after discounts, not the raw cart total. The
                // success message shows this same figure.
                decimal total = GetActualAmount();

                // The member is stored as a snapshot of the current fields, and as null when no
                // member is selected. Restoring the order can then bring back member pricing and
                // balances without a new lookup.
                var member = _memberId.HasValue ? new ParkedMemberSnapshot
                {
                    Id = _memberId.Value,
                    Name = _memberName,
                    Phone = _memberPhone,
                    CardNo = _memberCardNo,
                    MemberCode = _memberCode,
                    CategoryName = _memberCategoryName,
                    CategoryId = _memberCategoryId,
                    Balance = _memberBalance,
                    SpecialBalance = _memberSpecialBalance,
                    Points = _memberPoints,
                    DiscountRate = _memberDiscountRate,
                    PointsPerYuan = _memberPointsPerYuan,
                    PointsToYuan = _memberPointsToYuan,
                    HasMemberPrice = _memberHasMemberPrice,
                    MemberPriceLevel = _memberPriceLevel
                } : null;

                int parkedId = await ParkedOrderStore.AddAsync(new ParkedOrder
                {
                    Items                = items,
                    TotalAmount          = total,
                    OrderDiscountAmount  = _orderDiscountAmount,
                    OrderAdjustDiscount  = _orderAdjustDiscount,
                    PointsUsed           = _pointsUsed,
                    PointsDeductedAmount = _pointsDeductedAmount,
                    Member               = member
                }, CurrentSession.UserId, CurrentSession.DisplayName ?? "", CurrentSession.StoreId);
                // An id of 0 or less is treated as not stored. The method returns with the cart
                // and member untouched, so nothing is lost.
                if (parkedId <= 0)
                {
                    ModernMessageBox.Show("挂单没有存进数据库，请确认服务端已升级后再试。",
                        "挂单失败", ModernMessageBox.MsgBoxType.Error);
                    return;
                }

                // Quantities are summed, so fractional units count as they are. For example, 2.5
                // and 1 show as "3.5" items.
                decimal count = items.Sum(c => c.Quantity);
                _cartItems.Clear();
                _selectedCartIndex = -1;
                ResetCheckoutAdjust();
                ClearMember();
                ModernMessageBox.Show(
                    "已挂单。\n" + count.ToString("0.##") + " 件商品，应收 ¥" + total.ToString("0.00") + "\n" +
                    "之后可在「取单」里找回。",
                    "挂单成功", ModernMessageBox.MsgBoxType.Success);
            }
            catch (Exception ex)
            {
                // An exception is shown as an error. Because the cart is cleared only after a
                // positive id, a failure before that point leaves the cart intact.
                ModernMessageBox.Show("挂单失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
            finally
            {
                // 恒清零——try 里任何路径（早 return / 异常 / 正常结束）都会走到这里。
                _isParkingOrder = false;
            }
        }

        private async void TakeParkedOrder()
        {
            // 重入闸：进入动作置 true，finally 必然置回 false；与 ParkCurrentOrder 同构，
            // 避免任何形式的 open ↔ close 周期（IsChecked trigger 禁区）。
            if (_isTakingOrder) return;
            // Same guard as parking: set before any await and reset in finally on every path.
            _isTakingOrder = true;
            try
            {
                if (_isRefundMode)
                {
                    ModernMessageBox.Show("退款模式下不能取单。", "提示",
                        ModernMessageBox.MsgBoxType.Warning);
                    return;
                }

                // 挂单只在服务端 park 表里；离线拿不到单，也没地方放恢复出来的车。
                // 在这里先明确拦住，别让收银员看到一段"服务器连接失败"。
                if (OfflineMode.IsOffline)
                {
                    ModernMessageBox.Show(
                        "离线收银不支持取单。\n\n" +
                        "挂单只能联网后取回。",
                        "离线不支持取单", ModernMessageBox.MsgBoxType.Warning,
                        GetParentWindow());
                    return;
                }

                // Only orders parked by this user in this store are loaded.
                var parked = await ParkedOrderStore.LoadAllAsync(
                    CurrentSession.UserId, CurrentSession.StoreId);
                if (parked.Count == 0)
                {
                    ModernMessageBox.Show("当前账号在这个门店没有挂单。", "取单",
                        ModernMessageBox.MsgBoxType.Info);
                    return;
                }

                var dlg = new ParkedOrderDialog(parked) { Owner = GetParentWindow() };
                // Cancelling the picker, or returning no selection, leaves the current cart as it
                // is.
                if (dlg.ShowDialog() != true || dlg.SelectedOrder == null)
                {
                    // 取单窗口关闭后把键盘焦点交还给收银页的条码框。
                    FocusSearchBox();
                    return;
                }

                if (_cartItems.Count > 0)
                {
                    // A null dialog result is treated as No, so overwriting a non-empty cart needs
                    // an explicit Yes.
                    if (!(ModernMessageBox.ShowYesNo("当前购物车里还有商品，取单会覆盖它们。要继续吗？",
                        "确认取单", ModernMessageBox.MsgBoxType.Warning, GetParentWindow()) ?? false))
                    {
                        FocusSearchBox();
                        return;
                    }
                }

                if (CheckoutPanel.Visibility == Visibility.Visible) CheckoutCancel(null, null);
                // The parked order is removed only after the restore finishes. A failure during
                // restore leaves it in the store to retry.
                await RestoreParkedOrder(dlg.SelectedOrder);

                await ParkedOrderStore.RemoveAsync(dlg.SelectedOrder.DbId);
                ModernMessageBox.Show(
                    "已取回。\n" + dlg.SelectedOrder.ItemCountText + "  应收 " + dlg.SelectedOrder.AmountText,
                    "取单成功", ModernMessageBox.MsgBoxType.Success);
            }
            catch (Exception ex)
            {
                // Early returns inside the try skip the FocusSearchBox after finally, which is why
                // the cancel paths call it themselves. The trailing call runs only after success
                // or a caught exception.
                ModernMessageBox.Show("取单失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
            finally
            {
                // 恒清零——try 里任何路径（早 return / 异常 / 正常结束）都会走到这里。
                _isTakingOrder = false;
            }

            // 取单后键盘焦点交还给条码框。
            FocusSearchBox();
        }
    }
}
