/*
 * Handles the whole-order adjustment tabs and the input box on the checkout panel. Choosing a tab
 * clears any existing adjustment. Each text change then reads the typed number as a target price,
 * a discount rate or a reduction amount, depending on the tab, and recalculates the order through
 * ApplyCheckoutAdjust. The _promoInputUpdating flag stops writes made by the code from being
 * processed as typing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl
    {
        private void BtnPromoModePrice_Click(object sender, RoutedEventArgs e)
        {
            SwitchPromoMode("price");
        }

        private void BtnPromoModeRate_Click(object sender, RoutedEventArgs e)
        {
            SwitchPromoMode("rate");
        }

        private void BtnPromoModePromo_Click(object sender, RoutedEventArgs e)
        {
            SwitchPromoMode("promo");
        }

        /// <summary>切换整单调整方式（改价 / 折扣率 / 促销减免）：清空已有的整单调整后重算，
        /// 并把焦点放到输入框。</summary>
        private void SwitchPromoMode(string mode)
        {
            // Refunds and empty carts ignore tab switches.
            if (_isRefundMode || _cartItems.Count == 0) return;
            _promoMode = mode;
            _checkoutAdjustMode = "";
            _checkoutDiscountRate = 100;
            _checkoutPromotionAmount = 0;
            _checkoutPriceAmount = 0;
            _orderDiscountAmount = 0;
            _orderAdjustDiscount = 0;
            // Commits the cleared state. UpdateCheckoutAdjustTiles runs with input sync on, so the
            // box gets the new tab's starting value.
            CommitCheckoutAdjust();
            if (TxtPromoInput != null)
            {
                TxtPromoInput.Focus();
                TxtPromoInput.SelectAll();
            }
        }

        private void TxtPromoInput_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TxtPromoInput?.SelectAll();
        }

        private void TxtPromoInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips changes written by UpdateCheckoutAdjustTiles.
            if (_promoInputUpdating) return;
            ApplyPromoInput();
        }

        /// <summary>把输入框里的数按当前 tab（_promoMode）解释成 改价金额 / 折扣率 / 促销减免 并照常重算整单调整 —
        /// 三种解释三种目的，后续重算复用现成公式，不另起状态机。</summary>
        private void ApplyPromoInput()
        {
            if (_isRefundMode || _cartItems.Count == 0 || TxtPromoInput == null) return;
            decimal v;
            // Text that does not parse leaves the current adjustment as it is.
            if (!decimal.TryParse((TxtPromoInput.Text ?? "").Trim(), out v)) return;

            // The pre-adjust total is the base, so a typed price is compared with the original
            // detail total, not an already repriced one.
            decimal baseTotal = GetPreAdjustCartTotal();
            string mode = string.IsNullOrEmpty(_promoMode) ? "price" : _promoMode;
            // Everything is reset first, so an out-of-range value cancels the adjustment.
            _checkoutAdjustMode = "";
            _checkoutDiscountRate = 100;
            _checkoutPromotionAmount = 0;
            _checkoutPriceAmount = 0;

            if (mode == "rate")
            {
                // 折扣率：0<r<100 才算折扣；其余 → 不打折
                if (v > 0 && v < 100)
                {
                    _checkoutAdjustMode = "rate";
                    _checkoutDiscountRate = v;
                }
            }
            else if (mode == "promo")
            {
                // 促销减免：v 是要减掉的金额；上限不超本单明细
                if (v > 0)
                {
                    _checkoutAdjustMode = "promo";
                    _checkoutPromotionAmount = Math.Min(v, baseTotal);
                }
            }
            else
            {
                // 价格改价：v 是改后的应收；等于或超过明细 = 不改价
                if (v >= 0 && v < baseTotal - 0.001m)
                {
                    _checkoutAdjustMode = "price";
                    _checkoutPriceAmount = v;
                }
            }
            ApplyCheckoutAdjust();
            RenderCart();
            if (CheckoutPanel != null && CheckoutPanel.Visibility == Visibility.Visible)
            {
                RefreshCheckoutAmounts();
            }
            // Restyles the tiles and the hint without writing back into the box the user is typing
            // in.
            UpdateCheckoutAdjustTiles(syncInput: false);  // 选中态 + 提示文案；不回写输入框（避免自触发循环）
        }
    }
}
