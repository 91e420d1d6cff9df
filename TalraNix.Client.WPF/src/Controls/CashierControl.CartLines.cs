/*
 * Handles the cashier screen's product-to-cart path: product grid paging and background stock
 * refresh, adding a product (spec-group picking, weighing, unit choice), pricing and merging cart
 * rows, drawing the cart, and money totals with rounding. Clicks on product cards end up in
 * AddProductItemAsync, then AddProductItemAsyncDirect, then AddToCart. AddToCart writes to
 * _cartItems and then calls RenderCart, which redraws every row and calls UpdateTotals. The
 * quantity buttons and row clicks change _cartItems or _selectedCartIndex and redraw the same way.
 * Money is shared with the rest of the control through fields such as _orderDiscountAmount,
 * _groupPromoDiscount and _pointsDeductedAmount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Views;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Controls;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 收银操作界面
    /// </summary>
    public partial class CashierControl : UserControl
    {
        /// <summary>
        /// 异步取当前可见商品的在架库存并填回标签(失败静默, 绝不阻塞收银 UI)。
        /// 数据源GET /api/store-prices/stock
        /// </summary>
        async Task FillVisibleStockAsync(List<TextBlock> labels)
        {
            // The generation number is bumped before any early return. A call with no product
            // labels still makes older in-flight stock requests stale.
            int gen = ++_visibleStockGen;                    // 递增世代号
            // Each product id is sent once, even if several labels point at the same product.
            // Labels whose Tag is not a ProductItem, or whose Id is 0 or below, are not sent.
            var ids = new List<int>();
            foreach (var lb in labels)
            {
                var p = lb.Tag as ProductItem;
                if (p != null && p.Id > 0 && !ids.Contains(p.Id)) ids.Add(p.Id);
            }
            if (ids.Count == 0) return;
            try
            {
                string res = await ApiHelper.GetAsync(
                    "/api/store-prices/stock?storeId=" + CurrentSession.StoreId
                    + "&ids=" + string.Join(",", ids), 8000);
                // The check runs after the await. If a newer call has bumped _visibleStockGen in
                // the meantime, this response is dropped, so an older page's stock never
                // overwrites the labels now on screen.
                if (gen != _visibleStockGen) return;         // 过期结果: 已换页/改搜索, 直接丢弃
                var j = JObject.Parse(res);
                // A missing or false "success" flag leaves the labels and ProductItem.Stock as
                // they were.
                if (j["success"] == null || !j["success"].Value<bool>()) return;
                var map = new Dictionary<int, decimal>();
                var arr = j["data"] as JArray ?? new JArray();
                foreach (var it in arr)
                {
                    // Entries with no usable productId are skipped. A missing stock value counts
                    // as 0, and a repeated productId keeps its last value.
                    int pid = it.Value<int?>("productId") ?? 0;
                    if (pid > 0) map[pid] = it.Value<decimal?>("stock") ?? 0;
                }
                foreach (var lb in labels)                   // 只动库存标签, 绝不碰 Tag/按钮本体
                {
                    var p = lb.Tag as ProductItem;
                    // Spec-group cards stand for a group rather than one product, so their stock
                    // label is never touched here.
                    if (p == null || p.IsSpecGroupCard) continue;
                    // A product the response did not mention is shown as 0 stock, not left at its
                    // old value.
                    decimal st = map.TryGetValue(p.Id, out decimal s) ? s : 0;
                    p.Stock = st;
                    // The "0.###" format drops trailing zeros and keeps up to three decimals, so
                    // 2.5 shows as "库存 2.5" and 3 shows as "库存 3".
                    lb.Text = "库存 " + st.ToString("0.###");
                    // Zero or negative stock is drawn in red. Positive stock uses the theme's
                    // AppBg brush.
                    lb.Foreground = st <= 0
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"))
                        : ThemeManager.Brush("AppBg");
                }
            }
            catch { /* 静默: 取不到库存就保留商品上的旧值, 不影响收银 */ }
        }

        // 商品分页: 上一页 / 下一页按钮事件
        private void BtnProductPrevPage_Click(object sender, RoutedEventArgs e)
        {
            // The page number never goes below 1.
            if (_productPage > 1) { _productPage--; RenderProductPage(); }
        }
        private void BtnProductNextPage_Click(object sender, RoutedEventArgs e)
        {
            // The page count rounds up, with at least one page. For example, 25 filtered products
            // at 10 per page give ceil(2.5) = 3 pages, and an empty filter still counts as 1 page.
            int total = _filteredProducts.Count == 0 ? 1
                : (int)Math.Ceiling(_filteredProducts.Count / (double)_productPageSize);
            if (_productPage < total) { _productPage++; RenderProductPage(); }
        }

        /// <summary>
        /// 递归获取某个根分类ID下所有后代分类ID（用于商品按根分类联动筛选）。
        /// </summary>
        private List<int> GetDescendantCategoryIds(int parentId)
        {
            // Depth-first walk: each child is added, then all of that child's descendants, then
            // the next sibling. The parentId itself is not in the result.
            var result = new List<int>();
            // ToList takes a snapshot of the children before recursing, so the recursion never
            // enumerates _allCategories inside an open query.
            var children = _allCategories.Where(c => c.ParentId == parentId).ToList();
            foreach (var child in children)
            {
                result.Add(child.Id);
                // 递归查找子分类的子分类
                result.AddRange(GetDescendantCategoryIds(child.Id));
            }
            return result;
        }

        // 商品添加与批量作业
        private void ProductBtn_Click(object sender, RoutedEventArgs e)
        {
            AddProductBySender(sender);
        }

        /// <summary>
        /// 商品卡片点击（Border 版）
        /// </summary>
        private void ProductCard_MouseUp(object sender, MouseButtonEventArgs e)
        {
            AddProductBySender(sender);
        }

        /// <summary>从点击源里取出商品并加入购物车（两种写法最后都收到这里）</summary>
        private void AddProductBySender(object sender)
        {
            // The product comes from the Tag of either a Button or a Border. Any other sender, or
            // a Tag that is not a ProductItem, adds nothing.
            ProductItem product = null;
            if (sender is Button btn && btn.Tag is ProductItem p1) product = p1;
            else if (sender is Border bd && bd.Tag is ProductItem p2) product = p2;
            if (product != null) AddProductItemAsync(product);
        }

        /// <summary>
        /// 加入商品到购物车。
        /// 规格组卡片：先弹规格选择窗口选出具体商品，再按普通流程加购。
        /// 称重商品：
        ///   读到正的秤重 → 直接加入购物车；
        ///   秤上有重量但尚未稳定 → 提示等待稳定；
        ///   无重量 → 提示先把商品放到秤上；
        /// 普通商品：
        ///   有多个单位时弹单位选择（MultiUnitHelper.GetUnitsForProductAsync）；
        ///   选好单位后加入购物车。
        /// </summary>
        private async Task AddProductItemAsync(ProductItem product)
        {
            if (product == null) return;

            // 规格组卡片(方案A): 收银员点的是「一组商品」, 弹 SpecPickerWindow 选款式 -> 再走正常加购
            if (product.SpecGroupId > 0 && product.IsSpecGroupCard)
            {
                // The group is looked up in _specGroups by SpecGroupId. A missing group and an
                // empty group get the same prompt.
                var g = _specGroups.FirstOrDefault(x => x.Id == product.SpecGroupId);
                if (g == null || g.Skus.Count == 0)
                {
                    ModernMessageBox.Show("这个规格组里还没有商品，请到 档案 → 规格组 里添加后再卖。", "提示", ModernMessageBox.MsgBoxType.Info);
                    return;
                }
                // The picker returns a SKU descriptor, or null when the cashier cancels.
                var picked = SpecPickerWindow.Pick(GetParentWindow(), g);
                if (picked == null) return;
                // The picked id must match an entry in _allProducts, because the add path needs
                // the full ProductItem (price, unit, pricing type, shelf state).
                var real = _allProducts.FirstOrDefault(p => p.Id == picked.Id);
                if (real == null)
                {
                    ModernMessageBox.Show("这条商品没加载到，请刷新商品列表后再试。", "提示", ModernMessageBox.MsgBoxType.Info);
                    return;
                }
                // The chosen real product goes through the same checks as a direct click,
                // including the off-shelf check and weighing.
                AddProductItemAsyncDirect(real);   // 用真实 ProductItem 走正常加购
                return;
            }

            AddProductItemAsyncDirect(product);
        }

        // ---- 实际加购 ----
        private async void AddProductItemAsyncDirect(ProductItem product)
        {
            // The off-shelf check runs before both the weighed and the unit-based paths, so a
            // delisted product never reaches AddToCart.
            if (product == null) return;

            // 下架拦截：本店下架的商品不能销售（按商品级，不分规格/单位换算）
            if (product.IsOffShelf)
            {
                ModernMessageBox.Show("「" + product.Name + "」在本店已下架，不能销售。\n\n"
                    + "如需继续销售，请到「档案 → SKU管理」中把它在本店重新上架。",
                    "提示", ModernMessageBox.MsgBoxType.Warning);
                return;
            }

            // PricingType 2 marks a weighed product. Everything else goes through the unit lookup.
            if (product.PricingType == 2) // ---- 称重商品 ----
            {
                // 第一种情况：秤读到了正的重量
                decimal weight = GetCurrentScaleWeight();
                // Only a positive weight from GetCurrentScaleWeight is added, and it is used as
                // the quantity.
                if (weight > 0)
                {
                    AddToCart(product, weight);
                }
                // 第二种情况：秤上有重量但尚未稳定 → 提示等待稳定
                else if (ScaleService.IsCreated && ScaleService.Instance.CurrentWeight > 0)
                {
                    ModernMessageBox.Show("重量尚未稳定，请等待秤显示稳定后再选择", "提示", ModernMessageBox.MsgBoxType.Info);
                }
                // 第三种情况：无重量 → 提示放商品
                else
                {
                    ModernMessageBox.Show("请先将商品放到秤上，等待重量稳定后再选择", "提示", ModernMessageBox.MsgBoxType.Info);
                }
            }
            else // ---- 普通商品 ----
            {
                // The product's own unit, barcode and price go in as the base unit. The unit
                // defaults to "个" and the barcode to "" when null.
                var units = await MultiUnitHelper.GetUnitsForProductAsync(
                    product.Id, product.Unit ?? "个", product.Barcode ?? "", (double)product.Price);

                UnitSelection selectedUnit = null;
                // The picker only appears for two or more units. With one unit or none,
                // selectedUnit stays null and AddToCart uses the product's own unit and price.
                if (units != null && units.Count > 1)
                {
                    // 有多个单位可选，弹出选择窗口
                    selectedUnit = UnitPickerWindow.Pick(GetParentWindow(), units, product.Name);
                    if (selectedUnit == null) return; // 取消
                }
                // Weight 0 tells AddToCart to use a quantity of 1.
                AddToCart(product, 0m, selectedUnit);
            }
        }

        /// <summary>获取当前称重重量</summary>
        private decimal GetCurrentScaleWeight()
        {
            // Zero or negative cached readings are reported as 0, so callers only have to test for
            // a positive value.
            if (_currentScaleWeight > 0) return _currentScaleWeight;
            return 0;
        }

        /// <summary>添加商品项到购物车(内部辅助方法)</summary>
        private async void AddToCart(ProductItem product, decimal weight = 0, UnitSelection selectedUnit = null)
        {
            // When online and the parent window is a MainWindow, a failed EnsureServerConnected
            // stops the add. If the window is not found, the add goes ahead without the check.
            var mainWindow = GetParentWindow() as TalraNix.Client.WPF.Views.MainWindow;
            // 在线模式下先确保已连上服务器，连接失败则不加购
            if (!OfflineMode.IsOffline && mainWindow != null && !mainWindow.EnsureServerConnected()) return;

            // With no unit chosen the row uses conversion rate 1, counts as not a package, and
            // takes the product's own unit name and price.
            double conversionRate = selectedUnit?.ConversionRate ?? 1.0;
            bool isPackage = selectedUnit?.IsPackage ?? false;
            string unitName = selectedUnit?.UnitName ?? product.Unit ?? "";
            decimal unitPrice = product.Price;

            // Only package units replace the unit price with the unit's own price.
            if (selectedUnit != null && selectedUnit.IsPackage)
            {
                unitPrice = (decimal)selectedUnit.Price;
            }

            // === 促销价查询（退货模式跳过促销，以便按原价退款）===
            decimal promoPrice = 0;
            // Refund mode never looks up a promotion, so returned items are priced without it.
            if (!_isRefundMode)
            {
                try
                {
                    // Package units skip the promotion lookup entirely, leaving promoPrice at 0.
                    if (!isPackage)
                    {
                        string promoResult = await ApiHelper.GetAsync(
                            $"/api/promotions/promotion-price?productId={product.Id}&memberCategoryId={_memberCategoryId}", 3000);
                        var promoJson = JObject.Parse(promoResult);
                        // Any failure here (timeout, parse error, success not true, no data
                        // object) leaves promoPrice at 0, so pricing falls through to member
                        // rules.
                        if (promoJson["success"]?.Value<bool>() == true)
                        {
                            var pd = promoJson["data"] as JObject;
                            if (pd != null)
                            {
                                string promoType = pd.Value<string>("promoType") ?? "";
                                double itemPromoPrice = pd.Value<double?>("itemPromoPrice") ?? 0;

                                // For a discount promotion, the price is the list price times the
                                // rate over 100. For example, 10.00 at rate 85 gives 8.50. A
                                // missing rate counts as 100, which gives the full list price.
                                if (promoType == "discount")
                                {
                                    // 折扣商品：折扣价 = 原价 × 折扣比例 / 100
                                    double discountRate = pd.Value<double?>("discountRate") ?? 100;
                                    promoPrice = (decimal)((double)product.Price * discountRate / 100.0);
                                }
                                else if (itemPromoPrice > 0)
                                {
                                    promoPrice = (decimal)itemPromoPrice;
                                }
                                else
                                {
                                    // When there is no positive item price, specialPrice is used.
                                    // If that is also missing, promoPrice becomes the list price,
                                    // which still counts as a promotion and so skips member
                                    // pricing below.
                                    double specialPrice = pd.Value<double?>("specialPrice") ?? (double)product.Price;
                                    promoPrice = (decimal)specialPrice;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Weighed items use the weight as the quantity and others use 1. Refund mode flips the
            // sign, so every amount derived from the quantity turns negative.
            decimal qty = weight > 0 ? weight : 1m;
            if (_isRefundMode)
            {
                // 退货模式：数量转为负数
                qty = -qty;
            }

            // 计算应付单价和折扣金额
            // 优先级：促销商品 > 会员价 > 折扣比例
            // 退货模式下不查促销价
            decimal unitPriceCustomer = isPackage ? unitPrice : product.Price;
            decimal discountAmt = 0;

            if (!isPackage)
            {
                // 优先级1：促销商品（非退货模式）
                if (promoPrice > 0)
                {
                    unitPriceCustomer = promoPrice;
                }
                // 优先级2：会员价
                else if (_memberHasMemberPrice && _memberPriceLevel > 0)
                {
                    // The member price only counts when it is positive and below the list price.
                    // For example, list 10.00 with member price 8.00 gives unit 8.00 and a
                    // discount of 2.00 per unit.
                    decimal memberPrice = GetProductMemberPrice(product.Id, _memberPriceLevel);
                    if (memberPrice > 0 && memberPrice < product.Price)
                    {
                        unitPriceCustomer = memberPrice;
                        discountAmt = product.Price - memberPrice;
                    }
                }
                // 优先级3：会员折扣比例
                else if (_memberDiscountRate < 100 && _memberId.HasValue)
                {
                    unitPriceCustomer = product.Price * (decimal)(_memberDiscountRate / 100.0);
                    discountAmt = product.Price - unitPriceCustomer;
                }
            }

            // 在购物车中查找是否已有相同商品（包装单位需商品ID + 条码一致才同项合并）
            var existing = isPackage
                ? _cartItems.FirstOrDefault(c => c.ProductId == product.Id && c.IsPackage && c.Barcode == (selectedUnit?.Barcode ?? ""))
                : _cartItems.FirstOrDefault(c => c.ProductId == product.Id && !c.IsPackage);
            if (existing != null)
            {
                // A weighed product always gets a new row, even when a matching row exists, so
                // each weighing stays separate.
                if (product.PricingType == 2) // 称重商品每次都新增一行
                {
                    _cartItems.Add(new CartItem
                    {
                        ProductId = product.Id,
                        CategoryId = product.CategoryId,
                        Name = isPackage ? $"{product.Name}({unitName})" : product.Name,
                        Barcode = isPackage ? (selectedUnit?.Barcode ?? product.Barcode ?? "") : (product.Barcode ?? ""),
                        Unit = unitName,
                        PricingType = product.PricingType,
                        OriginalPrice = isPackage ? unitPrice : product.Price,
                        Price = unitPriceCustomer,
                        DiscountAmount = discountAmt,
                        DiscountRate = (promoPrice <= 0) && _memberDiscountRate < 100 && _memberId.HasValue &&
                                       (!_memberHasMemberPrice || _memberPriceLevel <= 0 || discountAmt <= 0)
                                       ? (decimal)_memberDiscountRate : 100m,
                        Quantity = qty,
                        ConversionRate = (decimal)conversionRate,
                        IsPackage = isPackage
                    });
                }
                else
                {
                    // A merged row only changes quantity, by +1 or by -1 in refund mode. Its
                    // stored price and discount stay as first priced, even if this call computed
                    // different ones.
                    existing.Quantity += qty;
                }
            }
            else
            {
                // The fields are the same as in the weighed branch above. A change to how rows are
                // built has to be made in both places.
                _cartItems.Add(new CartItem
                {
                    ProductId = product.Id,
                    CategoryId = product.CategoryId,
                    Name = isPackage ? $"{product.Name}({unitName})" : product.Name,
                    Barcode = isPackage ? (selectedUnit?.Barcode ?? product.Barcode ?? "") : (product.Barcode ?? ""),
                    Unit = unitName,
                    PricingType = product.PricingType,
                    OriginalPrice = isPackage ? unitPrice : product.Price,
                    Price = unitPriceCustomer,
                    DiscountAmount = discountAmt,
                    DiscountRate = (promoPrice <= 0) && _memberDiscountRate < 100 && _memberId.HasValue &&
                                   (!_memberHasMemberPrice || _memberPriceLevel <= 0 || discountAmt <= 0)
                                   ? (decimal)_memberDiscountRate : 100m,
                    Quantity = qty,
                    ConversionRate = (decimal)conversionRate,
                    IsPackage = isPackage
                });
            }

            // 商品添加后立即判定类目，确保后续余额支付逻辑可正确校验
            foreach (var item in _cartItems.Where(c => c.ProductId == product.Id))
            {
                SetCartMetadata(item, product);
            }

            // Selects the last row. That is the new row when one was added, but not always the
            // merged row.
            _selectedCartIndex = _cartItems.Count - 1;

            // 清空搜索框
            if (SearchBox != null && !string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchBox.Text = "";
            }

            // 若之前已选中「专项余额」支付方式，且加入的新商品类目不在允许范围，
            // 立即提示并切换支付方式，防止错误下单
            if (_selectedPayMethod == "special_balance" && !IsCartAllowedForSpecialBalance(out string bannedItemName))
            {
                // 切换为第一个可用支付方式
                _selectedPayMethod = _paymentMethods.Count > 0
                    ? _paymentMethods[0].Value<string>("code") ?? "cash"
                    : "cash";
                UpdatePayMethodButtons();
                UpdatePointsDeduction();

                ModernMessageBox.Show(
                    $"商品「{bannedItemName}」不在专项余额允许购买的类别内，已自动切换为现金支付。",
                    "提示", ModernMessageBox.MsgBoxType.Warning);
            }

            // The redraw also recomputes totals through RenderCart.
            RenderCart();
        }

        // 创建自定义 Button 模板（去掉 WPF 默认圆角/阴影，保留统一风格）
        private ControlTemplate CreateCheckoutBtnTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            // The Border is named "bd" so the trigger setters below can reach it by TargetName.
            var borderFactory = new FrameworkElementFactory(typeof(Border), "bd");
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            // Background, border brush and thickness are template-bound, so the colours set on
            // each Button show through. Corner radius and padding are fixed.
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(12, 0, 12, 0));

            var cpFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            cpFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cpFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(cpFactory);

            template.VisualTree = borderFactory;

            // 悬停高亮（不改变位置，仅透明度变化）
            var mouseOverTrigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            mouseOverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9, "bd"));
            template.Triggers.Add(mouseOverTrigger);

            // 按下时（不改变位置，仅不透明度变化）
            var pressTrigger = new Trigger
            {
                Property = Button.IsPressedProperty,
                Value = true
            };
            // This trigger is added after the hover trigger, so while pressed (and hovered) it
            // wins and the button is drawn at 0.78 opacity rather than 0.9.
            pressTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78, "bd"));
            template.Triggers.Add(pressTrigger);

            return template;
        }

        // 统一创建圆角 Border 的模板（去掉 WPF Button 的默认边缘描边/阴影）
        private ControlTemplate CreateRoundBtnTemplate(CornerRadius radius, Color bgColor, Color borderColor)
        {
            var template = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, radius);
            // The colours are baked into the template as new brushes, not template-bound. What is
            // drawn is the bgColor and borderColor passed in here, not the Button's own Background
            // or BorderBrush.
            bd.SetValue(Border.BackgroundProperty, new SolidColorBrush(bgColor));
            bd.SetValue(Border.BorderBrushProperty, new SolidColorBrush(borderColor));
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            bd.SetValue(Border.PaddingProperty, new Thickness(0));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            template.VisualTree = bd;
            return template;
        }

        // 购物车渲染
        private void RenderCart()
        {
            // 计算组合商品优惠
            RecalcGroupPromoDiscount();

            // 改价模式: 先按当前输入的实收金额同步调整单价
            if (_checkoutAdjustMode == "price")
                ApplyCheckoutAdjust();

            // Every call rebuilds every row from scratch. _cartPointLabels is emptied too, so it
            // never holds labels of rows that were removed.
            CartList.Children.Clear();
            _cartPointLabels.Clear();

            for (int i = 0; i < _cartItems.Count; i++)
            {
                var item = _cartItems[i];
                bool isSelected = (i == _selectedCartIndex);

                var itemGrid = new System.Windows.Controls.Grid();
                // Four columns: a 22 px row number, the name and detail lines (star), the quantity
                // controls (auto), and a 70 px subtotal.
                itemGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(22) });
                itemGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
                itemGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(70) });

                var indexTb = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 12,
                    Foreground = ThemeManager.Brush("TextSecondary"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(indexTb, 0);
                itemGrid.Children.Add(indexTb);

                var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var nameTb = new TextBlock
                {
                    Text = item.Name,
                    FontSize = 13,
                    Foreground = isSelected ? ThemeManager.Brush("TextPrimary") : ThemeManager.Brush("TextPrimary"),
                    FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(4, 0, 0, 0)
                };
                nameStack.Children.Add(nameTb);

                AddCartDisplayLines(nameStack, item);

                System.Windows.Controls.Grid.SetColumn(nameStack, 1);
                itemGrid.Children.Add(nameStack);

                // 数量：底色圆角 Border + TextBlock（避免 WPF Button 自身自带边缘描边）
                var qtyPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // The minus and plus buttons carry the CartItem in Tag. Their click handlers
                // change that object directly.
                var minusBtn = new Button
                {
                    Content = "−",
                    Width = 30,
                    Height = 30,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand,
                    Tag = item,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 4, 0),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")),
                    Background = ThemeManager.Brush("SuccessBg"),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7F3D0"))
                };
                minusBtn.Click += MinusBtn_Click;
                minusBtn.Template = CreateRoundBtnTemplate(new CornerRadius(6), ThemeManager.ColorOf("SuccessBg"), (Color)ColorConverter.ConvertFromString("#A7F3D0"));
                qtyPanel.Children.Add(minusBtn);

                var qtyText = new TextBlock
                {
                    Text = item.QuantityDisplay,
                    Width = 44,
                    TextAlignment = TextAlignment.Center,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                qtyPanel.Children.Add(qtyText);

                var plusBtn = new Button
                {
                    Content = "+",
                    Width = 30,
                    Height = 30,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand,
                    Tag = item,
                    Padding = new Thickness(0),
                    Margin = new Thickness(4, 0, 0, 0),
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047857"))
                };
                plusBtn.Click += PlusBtn_Click;
                plusBtn.Template = CreateRoundBtnTemplate(new CornerRadius(6),
                    (Color)ColorConverter.ConvertFromString("#059669"),
                    (Color)ColorConverter.ConvertFromString("#047857"));
                qtyPanel.Children.Add(plusBtn);

                System.Windows.Controls.Grid.SetColumn(qtyPanel, 2);
                itemGrid.Children.Add(qtyPanel);

                var subtotalTb = new TextBlock
                {
                    Text = $"¥{item.Subtotal:0.00}",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = ThemeManager.Brush("TextPrimary"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                System.Windows.Controls.Grid.SetColumn(subtotalTb, 3);
                itemGrid.Children.Add(subtotalTb);

                // The selected row gets the info background and a thicker blue border. Other rows
                // alternate between two theme backgrounds by even and odd index.
                var itemBorder = new Border
                {
                    Child = itemGrid,
                    CornerRadius = new CornerRadius(8),
                    Background = isSelected ? ThemeManager.Brush("InfoBg")
                                 : (i % 2 == 0 ? ThemeBrush("CardBg") : ThemeBrush("SubtleBg")),
                    Padding = new Thickness(8, 8, 8, 8),
                    Margin = new Thickness(0, 0, 0, 4),
                    BorderBrush = isSelected
                                 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6")) : ThemeManager.Brush("Border"),
                    BorderThickness = isSelected ? new Thickness(1.5) : new Thickness(1),
                    Cursor = Cursors.Hand
                };

                // The index is copied into a local because all iterations share the for-loop
                // variable i. Without the copy, every row's handler would see the final value of
                // i.
                int idx = i;
                itemBorder.MouseLeftButtonUp += (s, e) =>
                {
                    _selectedCartIndex = idx;
                    RenderCart();
                };

                // Inserting at position 0 reverses the order on screen: the newest cart row is on
                // top, while its label still shows its cart position (the highest number).
                CartList.Children.Insert(0, itemBorder);
            }

            UpdateTotals();
        }

        // 购物车项数量调整
        private void MinusBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CartItem item)
            {
                // For weighed rows, minus removes the whole row, because the quantity is a weight.
                if (item.PricingType == 2)
                {
                    // 称重商品只删除
                    _cartItems.Remove(item);
                }
                else if (_isRefundMode)
                {
                    // 退货模式：数量为负，减号使退货数量增加
                    item.Quantity--;
                }
                else
                {
                    // 销售模式：减到0时删除
                    item.Quantity--;
                    // In sale mode a row dropping to 0 is removed. For example, quantity 1 goes to
                    // 0 and the row disappears.
                    if (item.Quantity <= 0)
                        _cartItems.Remove(item);
                }
                RenderCart();
            }
        }

        private void PlusBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CartItem item)
            {
                // Plus does nothing to weighed rows, but the cart is still redrawn.
                if (item.PricingType != 2)
                {
                    if (_isRefundMode)
                    {
                        // 退货模式：负数方向减少绝对值；减到0或变正数时删除
                        item.Quantity++;
                        // In refund mode, plus moves the quantity toward zero. For example, -1
                        // becomes 0, and the row is removed.
                        if (item.Quantity >= 0)
                        {
                            _cartItems.Remove(item);
                        }
                    }
                    else
                    {
                        item.Quantity++;
                    }
                }
                RenderCart();
            }
        }

        // 金额计算辅助方法
        private decimal GetOriginalTotal()
        {
            // Uses the pre-discount price. Refund rows have negative quantities, so they lower
            // this total.
            return _cartItems.Sum(c => c.OriginalPrice * c.Quantity);
        }

        private decimal GetItemDiscountTotal()
        {
            // DiscountAmount is per unit, so it is multiplied by the quantity. Package and
            // promotional rows add 0.
            return _cartItems.Sum(c => c.DiscountAmount * c.Quantity);
        }

        private decimal GetCartTotal()
        {
            // Subtotal is computed on CartItem. This sum is the base for rounding and for the
            // order-level deductions.
            return _cartItems.Sum(c => c.Subtotal);
        }

        /// <summary>
        /// 支付抹分：获取 POS 系统参数中配置的抹分方式
        /// none = 无抹分；round_down_jiao = 向下抹角；round_down_yuan = 向下抹元；round_yuan = 四舍五入到元；round_jiao = 四舍五入到角；round_half_yuan = 四舍五入到五角
        /// 返回值：正数 = 抹分额（金额减少），负数 = 进位额（金额增加）
        /// </summary>
        private decimal GetRoundingAmount()
        {
            string mode = SystemParamControl.RoundingMode ?? "none";
            // A null RoundingMode counts as "none".
            if (mode == "none") return 0m;

            // 基准金额：购物车合计 - 手动折扣 - 组合优惠 - 积分抵扣
            decimal afterDisc = GetCartTotal()
                - _orderDiscountAmount
                - _groupPromoDiscount
                - (decimal)_pointsDeductedAmount;

            switch (mode)
            {
                case "round_down_jiao":
                    // Example for 12.37: floor(123.7) / 10 = 12.3, so 0.07 is rounded off.
                    return afterDisc - Math.Floor(afterDisc * 10) / 10;
                case "round_down_yuan":
                    // Example for 12.37: 12.37 - 12 = 0.37 is rounded off.
                    return afterDisc - Math.Floor(afterDisc);
                case "round_yuan":
                    // Halves round away from zero. For example, 12.37 gives 0.37 off, while 12.50
                    // rounds to 13 and gives -0.50, a round-up.
                    return afterDisc - Math.Round(afterDisc, 0, MidpointRounding.AwayFromZero);
                case "round_jiao":
                    // Example for 12.37: 123.7 rounds to 124, and 12.37 - 12.4 = -0.03, so the
                    // amount is raised by 0.03.
                    return afterDisc - Math.Round(afterDisc * 10, 0, MidpointRounding.AwayFromZero) / 10;
                case "round_half_yuan":
                    // Rounds to the nearest 0.5 through double arithmetic. For example, 12.37 /
                    // 0.5 = 24.74, which rounds to 25, and 25 × 0.5 = 12.5, giving -0.13.
                    double d = Math.Round((double)afterDisc / 0.5, 0, MidpointRounding.AwayFromZero) * 0.5;
                    return afterDisc - (decimal)d;
                // Any mode string not listed above means no rounding.
                default:
                    return 0m;
            }
        }
    }
}
