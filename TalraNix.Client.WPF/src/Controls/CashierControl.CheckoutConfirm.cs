/*
 * Finishes a checkout from the cashier panel. Refunds and combination payments go to their own
 * handlers first; otherwise the chosen single payment method is checked (scan channel set up,
 * points covering the whole amount, cash tendered and change), and an order JSON is built from the
 * cart, the member and the current session. That order is either handed to the scan-pay flow,
 * queued on this machine when offline, or posted to the server, with balance or special-balance
 * deductions sent as separate requests afterwards. After a save the receipt is printed, cached
 * stock is lowered, and the cart, adjustments and member are cleared and redrawn. Validation and
 * save failures show a message box and return before anything is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl : UserControl
    {
        /// <summary>
        /// Neither sender nor e is read. The order of checks matters: the refund and combo routes
        /// return before any single-method validation, and the offline guards run only after the
        /// order JSON is built but before anything is saved.
        /// </summary>
        private async Task CheckoutConfirmCore(object sender, RoutedEventArgs e)
        {
            try
            {
                // 实际应收金额 (考虑原价抹零/折让)
                decimal actualAmount = GetActualAmount();
                // 抹零金额
                decimal roundingAmount = GetRoundingAmount();
                // The sum of item-level discounts, the order discount and the group promotion. It
                // is sent as discountAmount, and the receipt gets this value plus the balance
                // discount.
                decimal totalDiscount = GetItemDiscountTotal() + _orderDiscountAmount + _groupPromoDiscount;
                // The amounts computed above are not used on the refund path, which works from the
                // original order.
                if (_isRefundMode)
                {
                    await SubmitRefundOnOriginalOrderAsync();
                    return;
                }

                // 组合支付单独处理
                if (_comboPayments.Count > 0)
                {
                    // The combo handler receives the three precomputed amounts, and none of the
                    // single-method logic below runs for it.
                    await CheckoutConfirmCombo(actualAmount, roundingAmount, totalDiscount);
                    return;
                }

                // 扫码付款前验证商家是否已在设置中开通该功能
                if (_selectedPayMethod == "scan")
                {
                    try
                    {
                        // Asks the server, with a 10000 ms timeout, whether this store has a
                        // scan-pay channel; a missing channel name falls back to "yeepay". If the
                        // request throws or success is false, both fields keep their earlier
                        // values, so the check below uses whatever was last resolved.
                        var cfgResult = JObject.Parse(await ApiHelper.GetAsync("/api/scan-pay/resolve?storeId=" + CurrentSession.StoreId, 10000));
                        if (cfgResult.Value<bool>("success"))
                        {
                            _resolvedScanPayChannel = cfgResult.Value<string>("channel") ?? "yeepay";
                            _scanPayConfigured = cfgResult.Value<bool>("configured");
                        }
                    }
                    catch { }
                    if (!_scanPayConfigured)
                    {
                        ModernMessageBox.Show("扫码付款未配置通道，请先在 设置→付款方式管理 中配置扫码付款通道后再使用！", "提示", ModernMessageBox.MsgBoxType.Warning);
                        return;
                    }
                }

                // 积分支付：抵扣金额不足时提示
                if (_selectedPayMethod == "points")
                {
                    // A zero or negative deducted amount means the member's points bought nothing,
                    // so the order cannot be paid by points at all.
                    if (_pointsDeductedAmount <= 0)
                    {
                        ModernMessageBox.Show("积分不足，无法抵扣！请选择其他支付方式。", "提示", ModernMessageBox.MsgBoxType.Warning);
                        return;
                    }
                    // 积分只能全额抵扣：如果积分抵扣后还有差额
                    decimal remainder = actualAmount - (decimal)_pointsDeductedAmount;
                    if (remainder > 0)
                    {
                        ModernMessageBox.Show($"积分抵扣￥{_pointsDeductedAmount:F2}，还差￥{remainder:F2}未支付。\n请先用积分抵扣后再用其他方式支付剩余金额。", "积分不足", ModernMessageBox.MsgBoxType.Warning);
                        return;
                    }
                }

                // 实收金额
                decimal receivedAmount = actualAmount;
                decimal changeAmount = 0m;

                // 现金支付：支持实收金额和找零计算
                if (_selectedPayMethod == "cash" && _comboPayments.Count == 0)
                {
                    // Amounts at or below 0.0005 count as zero, for example a fully discounted
                    // cart, so no tendered amount is required.
                    if (actualAmount <= 0.0005m)
                    {
                        // 0元收款：跳过实收金额/找零计算，直接生成订单
                        receivedAmount = 0m;
                        changeAmount = 0m;
                    }
                    else
                    {
                        // The tendered text must parse as a positive decimal; otherwise the
                        // operator is asked to re-enter it.
                        if (!decimal.TryParse(TxtReceivedAmount.Text, out receivedAmount) || receivedAmount <= 0)
                        {
                            ModernMessageBox.Show("请输入有效的实收金额", "错误", ModernMessageBox.MsgBoxType.Error);
                            return;
                        }

                        // The 0.0005 tolerance absorbs decimal noise. With 12.30 due, 12.30 passes
                        // and 12.29 is rejected.
                        if (receivedAmount < actualAmount - 0.0005m)
                        {
                            ModernMessageBox.Show("实收金额不能小于应收金额", "错误", ModernMessageBox.MsgBoxType.Error);
                            return;
                        }

                        // Math.Max keeps change from going slightly negative when the tendered
                        // amount is inside the tolerance. With 37.50 due, tendering 100 gives
                        // 62.50 change and passes; tendering 200 gives 162.50 and is blocked
                        // below.
                        changeAmount = Math.Max(0m, receivedAmount - actualAmount);
                        // 找零超过100元时警告
                        if (changeAmount > 100)
                        {
                            ModernMessageBox.Show($"找零金额 ¥{changeAmount:0.00} 超过 100 元，请核实实收金额是否正确", "金额异常", ModernMessageBox.MsgBoxType.Warning);
                            return;
                        }
                    }
                }
                else if (_selectedPayMethod == "cash")
                {
                    // 组合支付中的现金部分
                    var cashPay = _comboPayments.FirstOrDefault(x => x.Code == "cash");
                    if (cashPay != null)
                    {
                        receivedAmount = cashPay.Amount;
                        if (receivedAmount < actualAmount)
                        {
                            ModernMessageBox.Show("实收金额不能小于应收金额", "错误", ModernMessageBox.MsgBoxType.Error);
                            return;
                        }
                        changeAmount = receivedAmount - actualAmount;
                        // 找零超过100元时警告
                        if (changeAmount > 100)
                        {
                            ModernMessageBox.Show($"找零金额 ¥{changeAmount:0.00} 超过 100 元，请核实实收金额是否正确", "金额异常", ModernMessageBox.MsgBoxType.Warning);
                            return;
                        }
                    }
                }

                // Each cart line is snapshotted with its price, discount and unit data. Decimals
                // are cast to double for the JSON payload.
                var items = new JArray();
                foreach (var item in _cartItems)
                {
                    // discountAmount is the per-unit discount times quantity, so 0.50 off on 3
                    // units is sent as 1.50.
                    items.Add(new JObject
                    {
                        ["productId"] = item.ProductId,
                        ["productName"] = item.Name,
                        ["quantity"] = item.Quantity,
                        ["price"] = (double)item.Price,
                        ["subtotal"] = (double)item.Subtotal,
                        // 开单时快照商品级折扣
                        ["originalPrice"] = (double)item.OriginalPrice,
                        ["discountRate"] = (double)item.DiscountRate,
                        ["discountAmount"] = (double)(item.DiscountAmount * item.Quantity),
                        // 换算：散单 1，整件 = 件装规格
                        ["conversionRate"] = (double)item.ConversionRate,
                        // 整件按件收的标记 + 单位
                        ["isPackage"] = item.IsPackage,
                        ["unit"] = item.Unit ?? ""
                    });
                }
                // Only the online server response sets this, so offline orders print with zero
                // points earned.
                double orderPointsEarned = 0;

                // This cart total goes out as totalAmount and is also passed to the receipt.
                decimal totalAmount = GetCartTotal();
                // The balance discount type is only sent when a discount actually applies;
                // otherwise it is an empty string.
                decimal orderBalanceDiscount = GetCurrentBalanceDiscount();
                // Missing values fall back to defaults: pay method "cash", operator "admin",
                // member id 0 and an empty member name.
                var orderData = new JObject
                {
                    ["totalAmount"] = (double)totalAmount,
                    ["payMethod"] = _selectedPayMethod ?? "cash",
                    ["operator"] = _currentUser ?? "admin",
                    ["storeId"] = CurrentSession.StoreId,
                    ["storeName"] = CurrentSession.StoreName,
                    ["accountId"] = CurrentSession.UserId,
                    ["accountName"] = CurrentSession.DisplayName,
                    ["discountAmount"] = (double)totalDiscount,
                    ["orderAdjustDiscount"] = (double)_orderAdjustDiscount, // 整单手动优惠
                    ["roundingAmount"] = (double)roundingAmount, // 抹零金额
                    ["actualAmount"] = (double)actualAmount,
                    ["receivedAmount"] = (double)receivedAmount,
                    ["changeAmount"] = (double)changeAmount,
                    ["memberId"] = _memberId ?? 0,
                    ["memberName"] = _memberName ?? "",
                    ["memberDiscountRate"] = _memberDiscountRate,
                    ["pointsUsed"] = _pointsUsed,
                    ["pointsDeductedAmount"] = _pointsDeductedAmount,
                    // 余额折扣
                    ["balanceDiscountAmount"] = (double)orderBalanceDiscount,
                    ["balanceDiscountType"] = orderBalanceDiscount > 0 ? _balanceDiscountMode : "",
                    ["items"] = items
                };

                // These guards sit after the order is built but before anything is queued, so a
                // blocked offline order leaves no trace.
                if (OfflineMode.IsOffline)
                {
                    // 余额/专项/积分收款离线下无法保证余额正确（服务端都要读写会员余额表），禁止离线使用
                    if (_selectedPayMethod == "balance" || _selectedPayMethod == "special_balance" || _selectedPayMethod == "points")
                    {
                        ModernMessageBox.Show("离线模式不支持「" + GetPayMethodName(_selectedPayMethod) + "」付款。\n会员余额、专项余额、积分需要服务端实时校验并扣减，断网时无法保证正确。\n请改用现金或扫码收款。", "离线模式不支持", ModernMessageBox.MsgBoxType.Warning);
                        return;
                    }
                }

                if (OfflineMode.IsOffline && _comboPayments.Count > 0)
                {
                    ModernMessageBox.Show("离线模式暂不支持组合支付，请使用单一付款方式收款。", "提示", ModernMessageBox.MsgBoxType.Warning);
                    return;
                }
                // Because of short-circuiting, the local channel config is only loaded when
                // offline and paying by scan. A false result means no channel config is cached on
                // this machine.
                if (OfflineMode.IsOffline && _selectedPayMethod == "scan" && !OfflineSyncService.LoadScanPayConfigIntoLocalService())
                {
                    ModernMessageBox.Show("本机没有可用的收款通道配置，无法离线扫码收款。\n请先联网登录一次（会自动同步通道配置），或改用现金收款。", "无法离线收款", ModernMessageBox.MsgBoxType.Warning);
                    return;
                }

                string orderNo;
                if (_selectedPayMethod == "scan")
                {
                    // The scan path makes its own order number and records the whole amount under
                    // payAmounts.scan. It hides the checkout panels and hands everything to
                    // DoYeepayPay, returning before the printing and cart clearing below.
                    orderData["payAmounts"] = new JObject { ["scan"] = (double)actualAmount };
                    orderNo = GenerateOrderNo();
                    orderData["orderNo"] = orderNo;
                    // 扫码付款：不提前打印小票
                    CheckoutOverlay.Visibility = Visibility.Collapsed;
                    CheckoutPanel.Visibility = Visibility.Collapsed;
                    await DoYeepayPay(orderNo, actualAmount, orderData);
                    return;
                }
                else if (OfflineMode.IsOffline)
                {
                    // The offline order is flagged and stamped with local time, then its
                    // serialized JSON is queued. If queueing fails, nothing is printed and the
                    // cart stays intact for a retry.
                    orderNo = GenerateOfflineOrderNo();
                    orderData["orderNo"] = orderNo;
                    orderData["offline"] = true;
                    orderData["offlineCreatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    if (!OfflineStore.EnqueueOrder(orderNo, orderData.ToString()))
                    {
                        ModernMessageBox.Show("离线单保存到本机失败！\n请重试；仍失败请先暂停收银并联系技术人员。", "错误", ModernMessageBox.MsgBoxType.Error);
                        return;
                    }
                }
                else
                {
                    // 正常在线流程
                    var result = JObject.Parse(await ApiHelper.PostAsync("/api/orders", orderData.ToString()));
                    if (!result.Value<bool>("success"))
                    {
                        ModernMessageBox.Show("订单保存失败：" + (result.Value<string>("message") ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error);
                        return;
                    }

                    // 获取服务端返回的单号
                    orderNo = result.Value<string>("orderNo") ?? result["data"]?.Value<string>("orderNo") ?? "";

                    // 获取积分赚取数量
                    orderPointsEarned = result.Value<double?>("pointsEarned") ?? 0;

                    // The deduction is a separate request made after the order was created. A
                    // failure or exception only warns, and checkout still continues to printing
                    // and clearing because the order already exists.
                    if (_selectedPayMethod == "balance" && _memberId.HasValue && actualAmount > 0)
                    {
                        try
                        {
                            var deductBody = new { amount = actualAmount, orderNo = orderNo };
                            var deductResult = JObject.Parse(await ApiHelper.PostAsync($"/api/members/{_memberId}/deduct-balance", deductBody));
                            if (!(deductResult.Value<bool?>("success") ?? false))
                            {
                                ModernMessageBox.Show("订单已创建，但余额扣减失败：" + (deductResult.Value<string>("error") ?? deductResult.Value<string>("message") ?? "未知错误") + "\n请手动处理会员余额。", "警告", ModernMessageBox.MsgBoxType.Warning);
                            }
                            else
                            {
                                // The server's returned balance is preferred. Otherwise the local
                                // value is reduced and clamped at zero, so 80 minus a 30 order
                                // leaves 50.
                                _memberBalance = deductResult.Value<double?>("balance") ?? Math.Max(0, _memberBalance - (double)actualAmount);
                            }
                        }
                        catch (Exception deductEx)
                        {
                            ModernMessageBox.Show("订单已创建，但余额扣减异常：" + deductEx.Message + "\n请手动处理会员余额。", "警告", ModernMessageBox.MsgBoxType.Warning);
                        }
                    }

                    // 专项余额支付：扣减会员专项余额（按商品分类）
                    if (_selectedPayMethod == "special_balance" && _memberId.HasValue && actualAmount > 0)
                    {
                        try
                        {
                            // The distinct category ids of the cart lines tell the server which
                            // special balances may be charged.
                            var categoryIds = _cartItems.Select(c => c.CategoryId).Distinct().ToList();
                            var deductSpecialBody = new { amount = actualAmount, orderNo = orderNo, categoryIds = categoryIds };
                            var deductSpecialResult = JObject.Parse(await ApiHelper.PostAsync($"/api/members/{_memberId}/deduct-special-balance", deductSpecialBody));
                            if (!(deductSpecialResult.Value<bool?>("success") ?? false))
                            {
                                ModernMessageBox.Show("订单已创建，但专项余额扣减失败：" + (deductSpecialResult.Value<string>("error") ?? deductSpecialResult.Value<string>("message") ?? "未知错误") + "\n请手动处理会员专项余额。", "警告", ModernMessageBox.MsgBoxType.Warning);
                            }
                            else
                            {
                                // Unlike the regular balance, this local value is reduced without
                                // a floor and without reading a server balance.
                                _memberSpecialBalance -= (double)actualAmount;
                            }
                        }
                        catch (Exception specialEx)
                        {
                            ModernMessageBox.Show("订单已创建，但专项余额扣减异常：" + specialEx.Message + "\n请手动处理会员专项余额。", "警告", ModernMessageBox.MsgBoxType.Warning);
                        }
                    }
                }

                // The copy is needed because _cartItems is cleared right after printing.
                var printItems = new List<CartItem>(_cartItems); // 复制购物车用于打印
                var payText = string.IsNullOrEmpty(_selectedPayMethod) ? "cash" : _selectedPayMethod;
                // The receipt discount includes the balance discount, which totalDiscount alone
                // does not.
                PrintReceiptAndOpenCashDrawer(printItems, orderNo, totalAmount, actualAmount, roundingAmount, totalDiscount + orderBalanceDiscount, receivedAmount, changeAmount, payText, null, (decimal)orderPointsEarned);

                // For cash the overlay stays open, and the success bar shown further down reports
                // tendered and change.
                if (_selectedPayMethod != "cash")
                {
                    // 非现金支付成功后关闭结账遮罩，避免停留在支付界面
                    CheckoutOverlay.Visibility = Visibility.Collapsed;
                    CheckoutPanel.Visibility = Visibility.Collapsed;
                }

                // 更新本地库存
                foreach (var item in _cartItems)
                {
                    // This adjusts only the locally cached product list, lowering stock by each
                    // line's quantity. Lines whose product is not in the list are skipped.
                    var product = _allProducts.FirstOrDefault(p => p.Id == item.ProductId);
                    if (product != null)
                    {
                        product.Stock -= item.Quantity;
                    }
                }

                // The cart, adjustments, selection and member are cleared before redrawing, so
                // RenderCart and RenderProducts show the empty state and the new stock.
                _cartItems.Clear();
                ResetCheckoutAdjust();
                _selectedCartIndex = -1;
                ClearMember();
                RenderCart();
                RenderProducts(resetPage: false);

                if (_selectedPayMethod == "cash")
                {
                    // 现金支付成功后底部显示支付结果条，右下角显示实收/找零
                    string payResultStr = changeAmount > 0
                        ? $"实收 ¥{receivedAmount:0.00}  找零 ¥{changeAmount:0.00}"
                        : "收款已完成";
                    ShowPaySuccess(payResultStr);
                }
                else
                {
                    if (changeAmount > 0)
                    {
                        ModernMessageBox.Show($"收款成功！\n实收：¥{receivedAmount:0.00}\n找零：¥{changeAmount:0.00}", "成功", ModernMessageBox.MsgBoxType.Info);
                    }
                    else
                    {
                        ModernMessageBox.Show("收款成功！", "成功", ModernMessageBox.MsgBoxType.Info);
                    }
                    // Focus returns to the search box so the next sale can start by scanning or
                    // typing.
                    FocusSearchBox();
                }
            }
            catch (Exception ex)
            {
                // This catches any thrown error from parsing, network calls or printing. The cart
                // is cleared only if the failure comes after the cart-clearing step.
                ModernMessageBox.Show("订单保存异常：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
        }
    }
}
