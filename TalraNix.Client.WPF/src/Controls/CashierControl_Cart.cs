/*
 * Works out what the customer pays for the cart and keeps the cashier screen in step with it. The
 * payable amount starts from the cart total and subtracts, in order, the whole-order discount, the
 * group promotion discount, the points deduction, rounding and, only for a plain balance payment,
 * the balance discount. Group promotions are fetched once per member category and then
 * recalculated locally. A points-earn preview is requested from the server, and a sequence number
 * drops stale replies. Whole-order adjustment has three modes: a rate, a fixed reduction, or a
 * target price. The target price is spread across the cart lines, and the old line prices are
 * backed up so they can be restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl
    {
        private decimal GetActualAmount()
        {
            // Example: total 100, order discount 10, group promo 5, points 2, rounding 0.5 gives
            // 82.5 before the balance discount.
            decimal itemDiscount = GetCartTotal() - _orderDiscountAmount - _groupPromoDiscount;
            itemDiscount -= (decimal)_pointsDeductedAmount;
            itemDiscount -= GetRoundingAmount();
            // In refund mode the value is returned without the zero floor and without any balance
            // discount.
            if (_isRefundMode)
            {
                // 退款不走余额专享折扣
                return itemDiscount;
            }
            // Floored at zero first, so CalcBalanceDiscountFor never gets a negative base.
            itemDiscount = Math.Max(0, itemDiscount);
            // 余额专享折扣放在抹零之后；仅非混合余额支付生效
            return Math.Max(0, itemDiscount - CurrentBalanceDiscountAmount(itemDiscount));
        }

        // 混合余额支付（含余额的组合支付）不享受余额专享折扣。
        private decimal CurrentBalanceDiscountAmount(decimal amountBeforeDiscount)
        {
            // A non-empty combo payment list means a mixed payment, which gets no balance discount
            // even if balance is part of it.
            if (_isRefundMode || _comboPayments.Count > 0) return 0;

            // The discount needs the "balance" method and a member to be selected.
            if (_selectedPayMethod != "balance" || !_memberId.HasValue) return 0;

            return CalcBalanceDiscountFor(amountBeforeDiscount);
        }

        private decimal CalcBalanceDiscountFor(decimal baseAmount)
        {
            // A zero or negative base yields no discount, whatever the mode.
            if (baseAmount <= 0) return 0;
            // Percent mode takes off (100 − value)% of the base. Example: value 95 on a base of
            // 200 gives 200 × 5 / 100 = 10 off. Values of 0, 100 or more fall through to zero.
            if (_balanceDiscountMode == "percent" && _balanceDiscountValue > 0 && _balanceDiscountValue < 100)
                return Math.Round(baseAmount * (decimal)(100.0 - _balanceDiscountValue) / 100m, 2, MidpointRounding.AwayFromZero);
            // Fixed mode takes off the configured amount, capped at the base. Example: value 5 on
            // a base of 3 gives 3.
            if (_balanceDiscountMode == "fixed" && _balanceDiscountValue > 0)
                return Math.Round(Math.Min((decimal)_balanceDiscountValue, baseAmount), 2, MidpointRounding.AwayFromZero);
            return 0;
        }

        /// <summary>
        /// Uses the same guards and the same floored base as GetActualAmount, so it returns exactly
        /// the balance discount that GetActualAmount subtracts.
        /// </summary>
        private decimal GetCurrentBalanceDiscount()
        {
            if (_isRefundMode || _comboPayments.Count > 0) return 0;

            if (_selectedPayMethod != "balance" || !_memberId.HasValue) return 0;

            decimal itemDiscount = GetCartTotal() - _orderDiscountAmount - _groupPromoDiscount - (decimal)_pointsDeductedAmount - GetRoundingAmount();
            return CalcBalanceDiscountFor(Math.Max(0, itemDiscount));
        }

        private string GetBalanceDiscountText()
        {
            // Returns text only for the same mode and value ranges where CalcBalanceDiscountFor
            // can return a non-zero amount; otherwise it returns an empty string.
            if (_balanceDiscountMode == "percent" && _balanceDiscountValue > 0 && _balanceDiscountValue < 100)
                return "余额消费" + _balanceDiscountValue.ToString("0.##") + "折";
            if (_balanceDiscountMode == "fixed" && _balanceDiscountValue > 0)
                return "余额消费每单减" + _balanceDiscountValue.ToString("0.##") + "元";
            return "";
        }

        /// <summary>
        /// 按会员分类取有效的活动促销并缓存，之后由 RecalcGroupPromoDiscount 在本地重算。
        /// </summary>
        private async System.Threading.Tasks.Task RefreshGroupPromotionsAsync()
        {
            try
            {
                // The promotion list depends only on the member category; per-cart matching
                // happens later in RecalcGroupPromoDiscount without another request.
                var res = await ApiHelper.GetAsync("/api/promotions/group-active?memberCategoryId=" + _memberCategoryId, 3000);
                var body = Newtonsoft.Json.Linq.JObject.Parse(res);
                // The cache is kept only when "success" is true and "data" is an array; any other
                // reply clears it, and RecalcGroupPromoDiscount treats a null cache as no
                // promotions.
                if (body["success"] != null && body["success"].Value<bool>() && (body["data"] as Newtonsoft.Json.Linq.JArray) != null)
                    _cachedGroupPromos = (Newtonsoft.Json.Linq.JArray)body["data"];
                else
                    _cachedGroupPromos = null;
            }
            catch
            {
                _cachedGroupPromos = null;  // 拉取失败：当作"无活动促销"，按常规结算
            }
            // Re-renders whether the fetch succeeded or failed, so the display matches the new
            // cache state.
            RenderCart();
        }

        /// <summary>
        /// 用缓存的活动促销重算促销优惠：按购物车中与活动商品匹配的数量和金额逐条计算。
        /// 满减：每满门槛数量减一次，不超过最多次数；任选：命中件数按任选价计，差额即优惠。
        /// </summary>
        private void RecalcGroupPromoDiscount()
        {
            // Reset at the start so every early return leaves a zero discount, not a stale one.
            _groupPromoDiscount = 0;
            if (_isRefundMode) return;   // 退款不计活动促销
            if (_cartItems.Count == 0) return;
            if (_cachedGroupPromos == null) return;

            foreach (Newtonsoft.Json.Linq.JToken p in _cachedGroupPromos)
            {
                // An exception from a malformed promotion entry is swallowed; that entry adds
                // nothing and the rest still apply.
                try
                {
                    string promoType = p.Value<string>("promoType") ?? "";
                    // Only "full_reduction" and "optional" entries are handled; other types are
                    // skipped.
                    if (promoType != "full_reduction" && promoType != "optional") continue;
                    var ids = new HashSet<int>();
                    var arr = p["productIds"] as Newtonsoft.Json.Linq.JArray;
                    if (arr != null) foreach (var t in arr) ids.Add(t.Value<int>());
                    // A promotion with no product ids can never match and is skipped.
                    if (ids.Count == 0) continue;

                    decimal matchQty = 0, matchSum = 0;
                    foreach (var it in _cartItems)
                        if (ids.Contains(it.ProductId)) { matchQty += it.Quantity * (it.IsPackage ? it.ConversionRate : 1m); matchSum += it.Subtotal; }
                    if (matchQty <= 0) continue;

                    if (promoType == "full_reduction")
                    {
                        decimal thresholdQty = (decimal)(p.Value<double?>("thresholdQty") ?? 0);
                        decimal reduceAmount = (decimal)(p.Value<double?>("reduceAmount") ?? 0);
                        int maxTimes = p.Value<int?>("maxTimes") ?? 1;
                        // maxTimes defaults to 1 when absent; a non-positive threshold or
                        // reduction makes the entry inert.
                        if (thresholdQty <= 0 || reduceAmount <= 0 || maxTimes < 1) continue;
                        // Example: threshold 3, matched 7 gives 2 times. With reduceAmount 5 and
                        // maxTimes 1, that is capped to 1 time, so 5 off.
                        int times = (int)Math.Floor(matchQty / thresholdQty);
                        if (times > maxTimes) times = maxTimes;
                        if (times > 0) _groupPromoDiscount += times * reduceAmount;
                    }
                    else
                    {
                        decimal pickCount = (decimal)(p.Value<double?>("pickCount") ?? 0);
                        decimal pickPrice = (decimal)(p.Value<double?>("pickPrice") ?? 0);
                        int maxTimes = p.Value<int?>("maxTimes") ?? 1;
                        // Same defaulting and validation as full reduction, but applied to
                        // pickCount and pickPrice.
                        if (pickCount <= 0 || pickPrice <= 0 || maxTimes < 1) continue;
                        int times = (int)Math.Floor(matchQty / pickCount);
                        if (times > maxTimes) times = maxTimes;
                        if (times <= 0) continue;
                        decimal actualMatchedQty = times * pickCount;
                        // The matched amount is prorated to the items actually used in bundles.
                        // Example: matched 7 items worth 70, pickCount 3, pickPrice 20, maxTimes 2
                        // gives 2 times, 6 items, 70 × 6/7 − 40 = 20 off. If bundles cost more
                        // than the items, nothing is added.
                        decimal discount = matchSum * (actualMatchedQty / matchQty) - times * pickPrice;
                        if (discount > 0) _groupPromoDiscount += discount;
                    }
                }
                catch { }
            }
            // The summed promotion discount is capped so that it plus the order discount never
            // exceeds the cart total; the cap itself is floored at zero.
            decimal maxDiscount = GetCartTotal() - _orderDiscountAmount;
            if (maxDiscount < 0) maxDiscount = 0;
            if (_groupPromoDiscount > maxDiscount) _groupPromoDiscount = maxDiscount;
        }

        private void UpdateTotals()
        {
            // Sums raw line quantities; package lines are not multiplied by ConversionRate here,
            // unlike the promotion matching.
            decimal qty = _cartItems.Sum(c => c.Quantity);
            // Headline discount covers item discounts, the whole-order discount and group
            // promotions, but not points, rounding or the balance discount.
            decimal itemDiscountTotal = GetItemDiscountTotal() + _orderDiscountAmount + _groupPromoDiscount;
            decimal actual = GetActualAmount();
            decimal rounding = GetRoundingAmount();
            decimal detailSubtotal = GetCartTotal() - _groupPromoDiscount;
            // Rate and price modes set _orderAdjustDiscount equal to _orderDiscountAmount, so this
            // is zero for them. Promo mode sets only _orderDiscountAmount, so its reduction
            // appears here.
            decimal extraDiscount = _orderDiscountAmount - _orderAdjustDiscount;

            // Whole quantities show without decimals; fractional ones show up to three places, for
            // example 2.5 shows as "2.5".
            CartCountText.Text = "共" + (qty == (int)qty ? ((int)qty).ToString() : qty.ToString("0.###")) + "件商品";
            DiscountInfoText.Text = itemDiscountTotal > 0 ? string.Format("优惠 ¥{0:0.00}", itemDiscountTotal) : "";
            if (extraDiscount > 0)
            {
                DiscountAmountText.Text = string.Format("-¥{0:0.00}", extraDiscount);
                DiscountRow.Visibility = Visibility.Visible;
            }
            else
            {
                DiscountAmountText.Text = "-0.00";
                DiscountRow.Visibility = Visibility.Collapsed;
            }
            if (_orderAdjustDiscount > 0)
            {
                CartAdjustText.Text = string.Format("-¥{0:0.00}", _orderAdjustDiscount);
                CartAdjustRow.Visibility = Visibility.Visible;
            }
            else
            {
                CartAdjustRow.Visibility = Visibility.Collapsed;
            }
            List<string> breakdown = new List<string> { string.Format("明细 ¥{0:0.00}", detailSubtotal) };
            if (_groupPromoDiscount > 0) breakdown.Add(string.Format("促销 ¥{0:0.00}", _groupPromoDiscount));
            if (_orderAdjustDiscount > 0) breakdown.Add(string.Format("整单改价让利 ¥{0:0.00}", _orderAdjustDiscount));
            if (extraDiscount > 0) breakdown.Add(string.Format("整单优惠 ¥{0:0.00}", extraDiscount));
            if (rounding > 0) breakdown.Add(string.Format("抹零 ¥{0:0.00}", rounding));
            // The breakdown shows only when at least one deduction follows the detail subtotal
            // entry.
            if (breakdown.Count > 1)
            {
                CartBreakdownText.Text = string.Join(" · ", breakdown.ToArray());
                CartBreakdownText.Visibility = Visibility.Visible;
            }
            else
            {
                CartBreakdownText.Visibility = Visibility.Collapsed;
            }
            // With no rounding, the total shown leaves out the points deduction and balance
            // discount. With rounding, it shows GetActualAmount, which includes them.
            if (rounding <= 0)
            {
                TotalText.Text = (GetCartTotal() - _orderDiscountAmount - _groupPromoDiscount).ToString("0.00");
            }
            else
            {
                TotalText.Text = actual.ToString("0.00");
            }

            // 本单可得积分预览
            RefreshCartPoints();
            RefreshHotkeyEnabledState();
        }

        /// <summary>按购物车是否有商品、是否选中商品行刷新各操作按钮的可用状态。</summary>
        private void RefreshHotkeyEnabledState()
        {
            bool hasCart = _cartItems.Count > 0;
            // A selection counts only when the index is inside the cart; -1 means nothing is
            // selected.
            bool hasSel = hasCart && _selectedCartIndex >= 0 && _selectedCartIndex < _cartItems.Count;
            if (BtnItemQty != null) BtnItemQty.IsEnabled = hasSel;
            if (BtnItemPrice != null) BtnItemPrice.IsEnabled = hasSel;
            if (BtnItemDiscount != null) BtnItemDiscount.IsEnabled = hasSel;
            if (BtnParkOrder != null) BtnParkOrder.IsEnabled = hasCart;
            if (BtnClearCart != null) BtnClearCart.IsEnabled = hasCart;
            // Whole-order discount and price changes are disabled in refund mode, matching
            // SwitchPromoMode and ApplyPromoInput, which ignore refunds.
            if (BtnCartDiscount != null) BtnCartDiscount.IsEnabled = hasCart && !_isRefundMode;
            if (BtnCartPrice != null) BtnCartPrice.IsEnabled = hasCart && !_isRefundMode;
            if (BtnCheckout != null) BtnCheckout.IsEnabled = hasCart;
        }

        private void RefreshCartPoints()
        {
            // System parameters are loaded before CartFields and ShowCartPoints are read.
            SystemParamControl.EnsureLoaded();
            if (CartPointsText == null) return;
            bool pointField = SystemParamControl.CartFields.Contains("points") || SystemParamControl.CartFields.Contains("use_points");
            // A preview needs points enabled, online mode, a sale rather than a refund, a positive
            // member id and a non-empty cart.
            if (!((SystemParamControl.ShowCartPoints || pointField) && !OfflineMode.IsOffline && !_isRefundMode &&
                  _memberId.HasValue && _memberId.Value > 0 && _cartItems.Count > 0))
            {
                // Bumping the sequence makes any in-flight reply stale, and clearing the signature
                // forces a fresh request once the cart qualifies again.
                _cartPointsSeq++;
                _cartPointsSignature = "";
                ClearCartPointLines();
                CartPointsText.Visibility = Visibility.Collapsed;
                return;
            }
            int memberId = _memberId.Value;
            decimal cartTotal = GetCartTotal();
            decimal itemDiscountTotal = GetItemDiscountTotal() + _orderDiscountAmount + _groupPromoDiscount;
            // The signature covers everything sent in the request, so repeated renders of an
            // unchanged cart send no new request.
            string signature = memberId + "|" + CurrentSession.StoreId + "|" + pointField + "|" + SystemParamControl.ShowCartPoints + "|" +
                               cartTotal + "|" + itemDiscountTotal + "|" +
                               string.Join(";", _cartItems.Select(c => c.ProductId + "x" + c.Quantity + "*" + c.ConversionRate + (c.IsPackage ? "p" : "")));
            if (signature == _cartPointsSignature) return;
            _cartPointsSignature = signature;
            ClearCartPointLines();
            CartPointsText.Visibility = Visibility.Collapsed;
            // Each request carries its own sequence number; RefreshCartPointsAsync applies a reply
            // only if no newer request or reset has happened since.
            int seq = ++_cartPointsSeq;
            JArray items = new JArray();
            foreach (var i in _cartItems)
                items.Add(new JObject { ["productId"] = i.ProductId, ["quantity"] = (double)i.Quantity, ["conversionRate"] = (double)i.ConversionRate, ["isPackage"] = i.IsPackage });
            // includeLines asks for per-line points only when the points cart field is configured.
            JObject body = new JObject { ["memberId"] = memberId, ["storeId"] = CurrentSession.StoreId, ["totalAmount"] = (double)cartTotal, ["discountAmount"] = (double)itemDiscountTotal, ["includeLines"] = pointField, ["items"] = items };
            // Not awaited: the UI continues while the preview loads, and the sequence check
            // handles ordering.
            RefreshCartPointsAsync(seq, body);
        }

        private async System.Threading.Tasks.Task RefreshCartPointsAsync(int seq, JObject body)
        {
            try
            {
                string res = await ApiHelper.PostAsync("/api/points/cart-earn", body.ToString());
                // A reply that arrives after a newer request or a reset is dropped.
                if (seq != _cartPointsSeq) return;
                JObject jo = JObject.Parse(res);
                // A reply that is not a success goes to the catch block, which clears the preview.
                if (!(jo.Value<bool?>("success") ?? false)) throw new Exception("积分预览未确认");
                ApplyCartPointLines(jo);
                double pts = jo.Value<double?>("points") ?? 0;
                // When the points cart fields are configured, the total shows only if "points" is
                // among them and _cartAmountPoints is set. Otherwise ShowCartPoints decides. A
                // zero or negative total is always hidden. Per-line points were applied above
                // either way.
                if (!((SystemParamControl.CartFields.Contains("points") || SystemParamControl.CartFields.Contains("use_points")) ? (SystemParamControl.CartFields.Contains("points") && _cartAmountPoints) : SystemParamControl.ShowCartPoints) || pts <= 0) { CartPointsText.Visibility = Visibility.Collapsed; return; }
                CartPointsText.Text = string.Format("本单可得积分 {0:0.##}", pts);
                CartPointsText.Visibility = Visibility.Visible;
            }
            catch
            {
                // Only the current request may clear the display. The signature is reset so the
                // next render retries.
                if (seq == _cartPointsSeq)
                {
                    _cartPointsSignature = "";
                    ClearCartPointLines();
                    CartPointsText.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void BtnClearCart_Click(object sender, RoutedEventArgs e)
        {
            if (_cartItems.Count == 0) return;
            // Clearing takes two clicks: the first swaps in a confirm button.
            BtnClearCart.Visibility = Visibility.Collapsed;
            BtnConfirmClearCart.Visibility = Visibility.Visible;
            // Any earlier timer is stopped so that only one 3-second revert window is running.
            _clearCartTimer?.Stop();
            _clearCartTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _clearCartTimer.Tick += (s, ev) => { CancelClearCart(); _clearCartTimer.Stop(); };
            _clearCartTimer.Start();
        }

        private void BtnConfirmClearCart_Click(object sender, RoutedEventArgs e)
        {
            _clearCartTimer?.Stop();
            _cartItems.Clear();
            // Clears any whole-order adjustment and recalculates totals before the cart is
            // rendered empty.
            ResetCheckoutAdjust();
            _selectedCartIndex = -1;
            RenderCart();
            FocusSearchBox();
            CancelClearCart();
        }

        private void CancelClearCart()
        {
            BtnClearCart.Visibility = Visibility.Visible;
            BtnConfirmClearCart.Visibility = Visibility.Collapsed;
        }

        private void BtnItemPrice_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCartIndex < 0 || _selectedCartIndex >= _cartItems.Count)
            {
                ModernMessageBox.Show("请先在购物车中选择一个商品", "提示", ModernMessageBox.MsgBoxType.Info);
                return;
            }
            var item = _cartItems[_selectedCartIndex];
            // Entering 0 makes the item free; the dialog allows decimals.
            var dialog = new NumPadDialog("单品改价", string.Format("当前价格：¥{0:0.00}\n请输入新价格（输入 0 表示赠送）", item.Price),
                item.Price.ToString("0.00"), disablePercent: false, allowDecimal: true);
            dialog.Owner = GetParentWindow();
            if (dialog.ShowDialog() == true)
            {
                decimal priceVal;
                if (decimal.TryParse(dialog.ResultValue, out priceVal))
                {
                    // Discount is measured from OriginalPrice, so repeated edits replace each
                    // other. Example: original 10, new 8 gives discount 2 and rate 80.
                    item.DiscountAmount = item.OriginalPrice - priceVal;
                    item.Price = priceVal;
                    // A zero original price cannot yield a ratio, so the rate is set to 100.
                    item.DiscountRate = item.OriginalPrice > 0 ? Math.Round(priceVal / item.OriginalPrice * 100, 2) : 100;
                    // Copies the manual price into the whole-order price backup, so restoring that
                    // backup keeps this edit.
                    SyncPriceAdjustBackup(item);
                    RenderCart();
                }
            }
        }

        private void BtnItemQty_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCartIndex < 0 || _selectedCartIndex >= _cartItems.Count)
            {
                ModernMessageBox.Show("请先在购物车中选择一个商品", "提示", ModernMessageBox.MsgBoxType.Info);
                return;
            }
            var item = _cartItems[_selectedCartIndex];
            var dialog = new NumPadDialog("修改数量", "当前数量：" + item.QuantityDisplay + "\n请输入新数量",
                item.Quantity.ToString("0.##"), disablePercent: false, allowDecimal: false);
            dialog.Owner = GetParentWindow();
            if (dialog.ShowDialog() == true)
            {
                decimal qty;
                if (decimal.TryParse(dialog.ResultValue, out qty))
                {
                    // A zero or negative quantity removes the line and clears the selection.
                    if (qty <= 0) { _cartItems.RemoveAt(_selectedCartIndex); _selectedCartIndex = -1; }
                    else item.Quantity = qty;
                    RenderCart();
                }
            }
        }

        private void BtnItemDiscount_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCartIndex < 0 || _selectedCartIndex >= _cartItems.Count)
            {
                ModernMessageBox.Show("请先在购物车中选择一个商品", "提示", ModernMessageBox.MsgBoxType.Info);
                return;
            }
            var item = _cartItems[_selectedCartIndex];
            var dialog = new NumPadDialog("单品折扣", string.Format("当前价格：¥{0:0.00}\n请输入折扣率（如95表示95折）", item.Price),
                "100", disablePercent: true, allowDecimal: false);
            dialog.Owner = GetParentWindow();
            if (dialog.ShowDialog() == true)
            {
                decimal rate;
                if (decimal.TryParse(dialog.ResultValue, out rate))
                {
                    item.DiscountRate = rate;
                    // Computed from OriginalPrice, not the current price. Example: 12.99 at 95
                    // gives 12.3405, rounded to 12.34, with a discount of 0.65.
                    decimal newPrice = Math.Round(item.OriginalPrice * rate / 100, 2);
                    item.DiscountAmount = item.OriginalPrice - newPrice;
                    item.Price = newPrice;
                    SyncPriceAdjustBackup(item);
                    RenderCart();
                }
            }
        }

        private void ResetCheckoutAdjust()
        {
            // Line prices are restored before the mode fields are cleared, so lines go back to
            // their pre-adjust prices.
            RestorePriceAdjustBackup();
            _checkoutAdjustMode = "";
            _checkoutDiscountRate = 100;
            _checkoutPromotionAmount = 0;
            _checkoutPriceAmount = 0;
            _orderDiscountAmount = 0;
            _orderAdjustDiscount = 0;
            _promoMode = "price";
            UpdateCheckoutAdjustTiles();
            UpdateTotals();
        }

        /// <summary>把 _checkoutPriceAmount（目标应收）按各行小计占明细总额的比例摊到每条商品行，
        /// 单价向上取整到分，折扣率/减免金额随之更新；改前的行价格先备份，以便恢复。</summary>
        private void ApplyPriceAdjustToLines()
        {
            // Starts from the pre-adjust line prices, so repeated calls do not compound.
            RestorePriceAdjustBackup();
            if (_cartItems.Count == 0) return;
            decimal cartTotal = GetCartTotal();   // 明细总额（未减活动促销）
            // An empty or zero-value cart has nothing to spread, and no backup is taken.
            if (cartTotal <= 0) return;
            decimal target = Math.Round(Math.Max(0, _checkoutPriceAmount), 2);
            // The target is clamped to the range 0 to cart total, so the price can never go up.
            if (target > cartTotal) target = cartTotal;
            // 备份改价前的行价格、折扣率和减免金额
            _priceAdjustBackup = _cartItems.Select(i => new CartLineBackup { Item = i, Price = i.Price, Rate = i.DiscountRate, DiscAmount = i.DiscountAmount }).ToList();
            // Works in whole cents so that the shares add up exactly.
            long tTotal = (long)Math.Round(target * 100);   // 分，整数消除浮点漂移
            long bAcc = 0;
            decimal cum = 0;
            foreach (var it in _cartItems)
            {
                cum += it.Subtotal;
                // Each line takes the rounded cumulative share minus the previous one, so line
                // shares always sum to tTotal. Example: target 1000 cents over three equal lines
                // gives 333, 667 − 333 = 334 and 1000 − 667 = 333.
                long bCum = (long)Math.Round(tTotal * cum / cartTotal);  // 累计金额比例分摊
                long bUnit = bCum - bAcc;                                 // 本行金额（分）
                bAcc = bCum;
                // A zero-quantity line keeps its price, but its share is already counted in bAcc.
                if (it.Quantity <= 0) continue;
                // Rounding the unit price up can push a line slightly above its share. Example:
                // 334 cents over quantity 3 gives 111.33, rounded up to 112.
                long ceilQty = (long)Math.Ceiling(bUnit / it.Quantity); // 单价向上取整到分
                if (ceilQty < 0) ceilQty = 0;
                decimal newPrice = ceilQty / 100m;
                it.Price = newPrice;
                it.DiscountRate = it.OriginalPrice > 0 ? Math.Round(newPrice / it.OriginalPrice * 100, 2) : 100;
                decimal discRaw = Math.Round(it.OriginalPrice - newPrice, 2);
                // A line priced above its original shows a discount of zero, not a negative one.
                it.DiscountAmount = discRaw > 0 ? discRaw : 0;
            }
        }

        private void RestorePriceAdjustBackup()
        {
            // A null backup means no price adjustment is active.
            if (_priceAdjustBackup == null) return;
            foreach (var b in _priceAdjustBackup)
            {
                if (b.Item == null) continue;
                b.Item.Price = b.Price;
                b.Item.DiscountRate = b.Rate;
                b.Item.DiscountAmount = b.DiscAmount;
            }
            // Cleared after use, so a second restore does nothing.
            _priceAdjustBackup = null;
        }

        private void SyncPriceAdjustBackup(CartItem item)
        {
            if (_priceAdjustBackup == null || item == null) return;
            // Backups are matched to lines by reference, not by product id.
            var bkp = _priceAdjustBackup.FirstOrDefault(x => x.Item == item);
            if (bkp == null) return;
            bkp.Price = item.Price;
            bkp.Rate = item.DiscountRate;
            bkp.DiscAmount = item.DiscountAmount;
        }

        private decimal GetPreAdjustCartTotal()
        {
            // Without a backup, the current line prices already are the pre-adjust prices.
            if (_priceAdjustBackup == null) return GetCartTotal();
            decimal sum = 0;
            foreach (var line in _cartItems)
            {
                var bkp = _priceAdjustBackup.FirstOrDefault(x => x.Item == line);
                decimal basePrice = bkp != null ? bkp.Price : line.Price;
                // Uses the backed-up price but the current quantity, rounding each line to cents
                // before summing.
                sum += Math.Round(basePrice * line.Quantity, 2);
            }
            return sum;
        }

        private void ApplyCheckoutAdjust()
        {
            // 先清零改价让利，再按当前模式重算。
            _orderAdjustDiscount = 0;

            // Any mode other than "price", including none, first undoes line repricing, so the
            // rate or reduction applies to the original prices.
            if (_checkoutAdjustMode != "price")
            {
                // 非改价模式：先恢复改价前的行价格，再按原价计算整单优惠。
                RestorePriceAdjustBackup();
                decimal cartTotal2 = GetCartTotal();
                if (_checkoutAdjustMode == "rate" && _checkoutDiscountRate > 0 && _checkoutDiscountRate < 100)
                {
                    // Example: total 200 at rate 95 gives 10. It is also counted as an adjust
                    // discount, so UpdateTotals shows it on the adjust row.
                    _orderDiscountAmount = Math.Round(cartTotal2 * (100 - _checkoutDiscountRate) / 100, 2);
                    _orderAdjustDiscount = _orderDiscountAmount;
                }
                else if (_checkoutAdjustMode == "promo" && _checkoutPromotionAmount > 0)
                {
                    // The reduction is capped at the cart total and left out of
                    // _orderAdjustDiscount, so UpdateTotals shows it as the extra whole-order
                    // discount.
                    _orderDiscountAmount = Math.Min(_checkoutPromotionAmount, cartTotal2);
                }
                else
                {
                    _orderDiscountAmount = 0;
                }
                return;
            }

            // Lines are repriced first, then the cart total is read again. Any excess over the
            // target, left by rounding unit prices up, becomes the order discount, floored at
            // zero.
            ApplyPriceAdjustToLines();
            decimal cartTotal = GetCartTotal();
            decimal target = Math.Round(Math.Max(0, _checkoutPriceAmount), 2);
            _orderDiscountAmount = Math.Max(0, cartTotal - target);
            _orderAdjustDiscount = _orderDiscountAmount;
        }

        private void CommitCheckoutAdjust()
        {
            // Order matters: amounts are recalculated before the tiles read them and before the
            // cart is rendered.
            ApplyCheckoutAdjust();
            UpdateCheckoutAdjustTiles();
            RenderCart();
            // The checkout amounts are refreshed only while the checkout panel is open.
            if (CheckoutPanel != null && CheckoutPanel.Visibility == Visibility.Visible)
            {
                RefreshCheckoutAmounts();
            }
        }

        private void UpdateCheckoutAdjustTiles(bool syncInput = true)
        {
            // Returns early when the tile buttons are not there, which skips both styling and
            // input sync.
            if (BtnCheckoutDiscount == null) return;
            var accent = ThemeBrush("Accent");
            var border = ThemeBrush("ThemeBorderBrush");
            var card = ThemeBrush("CardBg");
            Action<Button, bool> StyleTile = (btn, active) =>
            {
                if (btn == null) return;
                btn.BorderBrush = active ? accent : border;
                btn.BorderThickness = new Thickness(active ? 3 : 2);
                btn.Background = active ? ThemeBrush("InfoBg") : card;
            };

            // An empty mode is treated as "price", the default tab.
            string mode = string.IsNullOrEmpty(_promoMode) ? "price" : _promoMode;
            StyleTile(BtnCheckoutPrice, mode == "price");
            StyleTile(BtnCheckoutDiscount, mode == "rate");
            StyleTile(BtnCheckoutPromotion, mode == "promo");

            // 切 tab 时把当前生效量灌进输入框（价格模式未改价时为明细合计）。
            if (syncInput && TxtPromoInput != null)
            {
                // Raised while the text is written, so TxtPromoInput_TextChanged does not feed it
                // back into ApplyPromoInput.
                _promoInputUpdating = true;
                if (mode == "rate")
                    TxtPromoInput.Text = (_checkoutAdjustMode == "rate") ? _checkoutDiscountRate.ToString("0.##") : "100";
                else if (mode == "promo")
                    TxtPromoInput.Text = (_checkoutAdjustMode == "promo") ? _checkoutPromotionAmount.ToString("0.00") : "0.00";
                else
                    TxtPromoInput.Text = ((_checkoutAdjustMode == "price") ? _checkoutPriceAmount : (GetCartTotal() - _groupPromoDiscount)).ToString("0.00");
                _promoInputUpdating = false;
            }
            if (CheckoutPromoHint != null)
            {
                CheckoutPromoHint.Text =
                    mode == "rate" ? "输入折扣率：95 表示 95 折（应收 = 明细小计 × 95%）" :
                    mode == "promo" ? "输入要减掉的金额：从明细小计里直接扣" :
                    "输入改后的应收金额：应收直接变成这个数";
            }
        }

        private void BtnCartDiscount_Click(object sender, RoutedEventArgs e)
        {
            OpenCheckoutAdjustDialog("rate");
        }

        private void BtnCartPrice_Click(object sender, RoutedEventArgs e)
        {
            OpenCheckoutAdjustDialog("price");
        }
    }
}
