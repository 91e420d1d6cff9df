/*
 * Renders each cart item's price, info and points lines and keeps the points lines in step with
 * the latest points calculation. CartDisplayValue merges the item's own snapshot with a catalog
 * lookup and any cached points values, and CartDisplay.Build turns that into text.
 * AddCartDisplayLines registers one points label per item in _cartPointLabels, so
 * ApplyCartPointLines can rewrite those labels in place once a result is matched to the cart by
 * line index. ClearCartPointLines empties the cached values and hides every label; a settings
 * change does that and then re-renders the cart on the UI thread.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using TalraNix.Shared.Retail;
using WpfRect = System.Windows.Rect;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl
    {
        private void OnCartSettingsChanged()
        {
            // The settings event can arrive off the UI thread, so the handler re-posts itself to
            // the dispatcher before it touches any controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnCartSettingsChanged));
                return;
            }
            // The points signature and cached points are reset together, so neither one still
            // reflects the settings in force before the change.
            _cartPointsSignature = "";
            ClearCartPointLines();
            RenderCart();
            ApplyTopupPermission(); // 充值按钮跟随系统参数开关（注销后重开仍生效）
        }

        /// <summary>
        /// True when the last applied result had earnMode "amount"; it is copied into every display
        /// item that has cached points.
        /// </summary>
        private bool _cartAmountPoints;
        /// <summary>
        /// Holds the points result line for each cart item, keyed by the CartItem reference; only
        /// ApplyCartPointLines fills it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<CartItem, JObject> _cartPointValues =
            new System.Collections.Generic.Dictionary<CartItem, JObject>();
        private readonly System.Collections.Generic.Dictionary<CartItem, TextBlock> _cartPointLabels =
            new System.Collections.Generic.Dictionary<CartItem, TextBlock>();

        /// <summary>把商品档案中的分类/品牌/规格/编码快照到购物项上，供购物车展示「分类字段配置」</summary>
        private static void SetCartMetadata(CartItem item, ProductItem product)
        {
            if (product == null) return;
            item.CategoryName = product.CategoryName;
            item.BrandName = product.BrandName;
            item.Spec = product.Spec;
            item.ProductCode = product.ProductCode;
            item.MnemonicCode = product.MnemonicCode;
        }

        /// <summary>
        /// Fields captured on the item win, then the current catalog product with the same
        /// ProductId, then an empty string. Points fields are set only when a cached result exists
        /// for this item.
        /// </summary>
        private TalraNix.Shared.Retail.CartDisplayItem CartDisplayValue(CartItem item)
        {
            // 购物项若未快照（例如选择后档案刷新），回查当前档案
            var catalog = _allProducts.FirstOrDefault(p => p.Id == item.ProductId);
            var display = new TalraNix.Shared.Retail.CartDisplayItem
            {
                Name = item.Name,
                CategoryName = item.CategoryName ?? catalog?.CategoryName ?? "",
                BrandName = item.BrandName ?? catalog?.BrandName ?? "",
                Spec = item.Spec ?? catalog?.Spec ?? "",
                ProductCode = item.ProductCode ?? catalog?.ProductCode ?? "",
                MnemonicCode = item.MnemonicCode ?? catalog?.MnemonicCode ?? "",
                Unit = item.Unit, Barcode = item.Barcode, PricingType = item.PricingType,
                OriginalPrice = item.OriginalPrice, Price = item.Price,
                DiscountRate = item.DiscountRate, DiscountAmount = item.DiscountAmount,
                Quantity = item.Quantity, IsPackage = item.IsPackage, ConversionRate = item.ConversionRate
            };
            JObject pv;
            if (_cartPointValues.TryGetValue(item, out pv))
            {
                display.AmountPoints = _cartAmountPoints;
                display.EarnPoints = ((JToken)pv).Value<decimal?>("earnPoints");
                display.UsePoints = ((JToken)pv).Value<decimal?>("usePoints");
            }
            return display;
        }

        private void AddCartDisplayLines(StackPanel stack, CartItem item)
        {
            var lines = CartDisplay.Build(CartDisplayValue(item), SystemParamControl.CartFields);
            foreach (var text in new[] { lines.Price, lines.Info })
            {
                if (string.IsNullOrWhiteSpace(text)) continue;
                var tb = new TextBlock
                {
                    Text = text, ToolTip = text, FontSize = 11,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 1, 4, 0)
                };
                // Only the price line uses the computed tone: "discount" maps to Danger, "rate" to
                // Warning, and anything else to TextSecondary.
                string tone = text == lines.Price ? lines.PriceTone : "normal";
                tb.SetResourceReference(TextBlock.ForegroundProperty,
                    tone == "discount" ? "Danger" : (tone == "rate" ? "Warning" : "TextSecondary"));
                stack.Children.Add(tb);
            }
            // The points label is always added, collapsed when empty, so a later points result can
            // show it without rebuilding the cart.
            var pointsLabel = new TextBlock
            {
                Text = lines.Points, ToolTip = lines.Points, FontSize = 11,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 1, 4, 0),
                Visibility = string.IsNullOrEmpty(lines.Points) ? Visibility.Collapsed : Visibility.Visible
            };
            pointsLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            stack.Children.Add(pointsLabel);
            // A re-render replaces the earlier label registered for the same item.
            _cartPointLabels[item] = pointsLabel;
        }

        private void ClearCartPointLines()
        {
            _cartPointValues.Clear();
            // Labels are hidden rather than removed, so they stay registered for the next result.
            foreach (var label in _cartPointLabels.Values)
            {
                label.Text = "";
                label.Visibility = Visibility.Collapsed;
            }
        }

        private void ApplyCartPointLines(JObject result)
        {
            // 改了数量/价格/折扣/会员/抵扣只本地重算，积分影响 service 不再跑——
            // 积分行与信号仍是上一次/上上次计算的值，直接清空避免显示不匹配；
            // 改积分输入框会重新调用 service 并打上当前信号
            ClearCartPointLines();
            _cartAmountPoints = ((JToken)result).Value<string>("earnMode") == "amount";
            var lines = result["lines"] as JArray;
            // A line count that differs from the cart means the result belongs to another cart
            // state, so everything stays cleared. For example, 3 result lines against 4 cart items
            // shows no points.
            if (lines == null || lines.Count != _cartItems.Count) return;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i] as JObject;
                // Each line's "index" must equal its position. On any mismatch the partly filled
                // values are cleared, so none are shown.
                if (line == null || line.Value<int?>("index") != i) { ClearCartPointLines(); return; }
                _cartPointValues[_cartItems[i]] = line;
            }
            foreach (var pair in _cartPointLabels)
            {
                // Items with no cached values build an empty Points string, which collapses their
                // label.
                string text = CartDisplay.Build(CartDisplayValue(pair.Key), SystemParamControl.CartFields).Points;
                pair.Value.Text = text;
                pair.Value.ToolTip = text;
                pair.Value.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
