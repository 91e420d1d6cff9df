using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using Path = System.IO.Path;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 收银台控件
    /// </summary>
    public partial class CashierControl : UserControl
    {
        #region 挂单恢复与会员管理

        /// <summary>
        /// 从挂单恢复购物车、会员、折扣状态 - 异步版本
        /// </summary>
        private async Task RestoreParkedOrder(Services.ParkedOrder order)
        {
            // 先恢复改价前的原价（移除当前改价），避免DiscountRate被覆盖为100
            RestorePriceAdjustBackup();

            // 完全重置折扣模式状态（防止上一单残留导致改价方向颠倒）
            _checkoutAdjustMode = "";
            _checkoutDiscountRate = 100;
            _checkoutPromotionAmount = 0;
            _checkoutPriceAmount = 0;
            _promoMode = "price";

            // 恢复购物车
            _cartItems.Clear();
            if (order.Items != null)
                _cartItems.AddRange(order.Items);
            _selectedCartIndex = -1;

            // 恢复整单折扣/汇总状态
            _orderDiscountAmount = order.OrderDiscountAmount;
            _orderAdjustDiscount = order.OrderAdjustDiscount;
            _pointsUsed = order.PointsUsed;
            _pointsDeductedAmount = order.PointsDeductedAmount;

            // 恢复会员信息（先重置为散客默认状态）
            _memberId = null;
            _memberName = "";
            _memberPhone = "";
            _memberCardNo = "";
            _memberCode = "";
            _memberBalance = 0;
            _memberSpecialBalance = 0;
            _memberCategoryName = "";
            _memberPoints = 0;
            _memberDiscountRate = 100;
            _memberPointsPerYuan = 0;
            _memberPointsToYuan = 100;
            _memberHasMemberPrice = false;
            _memberPriceLevel = 0;
            _memberCategoryId = 0;
            BtnMember.ToolTip = "选择会员";

            // 有会员时回填（用快照，不查库）
            var ms = order.Member;
            if (ms != null && ms.Id > 0)
            {
                _memberId = ms.Id;
                _memberName = ms.Name ?? "";
                _memberPhone = ms.Phone ?? "";
                _memberCardNo = ms.CardNo ?? "";
                _memberCode = ms.MemberCode ?? "";
                _memberBalance = ms.Balance;
                _memberSpecialBalance = ms.SpecialBalance;
                _memberCategoryName = ms.CategoryName ?? "";
                _memberPoints = ms.Points;
                _memberDiscountRate = ms.DiscountRate;
                _memberPointsPerYuan = ms.PointsPerYuan;
                _memberPointsToYuan = ms.PointsToYuan > 0 ? ms.PointsToYuan : 100;
                _memberHasMemberPrice = ms.HasMemberPrice;
                _memberPriceLevel = ms.MemberPriceLevel;
                _memberCategoryId = ms.CategoryId;

                string tooltipText = string.IsNullOrEmpty(_memberName) ? _memberCode : _memberName;
                if (string.IsNullOrEmpty(tooltipText))
                    tooltipText = _memberCategoryName;
                if (!string.IsNullOrEmpty(_memberCode) && tooltipText != _memberCode)
                    tooltipText += " 编码:" + _memberCode;
                if (_memberDiscountRate < 100)
                    tooltipText += " " + _memberDiscountRate + "折";
                if (_memberHasMemberPrice && _memberPriceLevel > 0)
                    tooltipText += " 会员价" + _memberPriceLevel;
                tooltipText += " 积分:" + _memberPoints.ToString("0.##") + "\n点击更换会员";
                BtnMember.ToolTip = tooltipText;

                await LoadSpecialBalanceSettingsAsync();
            }

            UpdateMemberInfoPanel();

            // 应用满减活动（重新计算整单折扣）
            await RefreshGroupPromotionsAsync();

            // 恢复后刷新支付方式（会员/积分/权限会影响"储值支付"等按钮）
            await LoadPaymentMethods();
        }

        private void ClearMember()
        {
            RemoveMemberDiscount();
            _memberId = null;
            _memberName = "";
            _memberPhone = "";
            _memberCardNo = "";
            _memberCode = "";
            _memberBalance = 0;
            _memberSpecialBalance = 0;
            _memberCategoryName = "";
            _memberPoints = 0;
            _memberDiscountRate = 100;
            _memberPointsPerYuan = 0;
            _memberPointsToYuan = 100;
            _pointsUsed = 0;
            _pointsDeductedAmount = 0;
            _memberHasMemberPrice = false;
            _memberPriceLevel = 0;
            _memberCategoryId = 0;
            BtnMember.ToolTip = "选择会员";
            UpdateMemberInfoPanel();
            RenderCart();
            // 异步处理活动刷新和支付方式加载，不阻塞UI
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await RefreshGroupPromotionsAsync();
            }), System.Windows.Threading.DispatcherPriority.Normal);
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await LoadPaymentMethods();
            }), System.Windows.Threading.DispatcherPriority.Normal);
            FocusSearchBox();
        }

        /// <summary>
        /// 更新侧边会员信息卡
        /// </summary>
        private void UpdateMemberInfoPanel()
        {
            if (_memberId.HasValue)
            {
                string displayName = string.IsNullOrEmpty(_memberName) ? (_memberCode) : _memberName;
                if (string.IsNullOrEmpty(displayName)) displayName = _memberCardNo;
                if (string.IsNullOrEmpty(displayName)) displayName = _memberPhone;
                if (string.IsNullOrEmpty(displayName)) displayName = "会员";
                MemberInfoPanel.Visibility = Visibility.Visible;
                MemberNameText.Text = displayName;
                MemberCardText.Text = string.IsNullOrEmpty(_memberCardNo) ? "" : "(" + _memberCardNo + ")";
                MemberPhoneText.Text = string.IsNullOrEmpty(_memberPhone) ? "" : "📱 " + _memberPhone;
                MemberBalanceText.Text = _memberBalance > 0 ? "余额: " + _memberBalance.ToString("F2") : "";
                MemberSpecialBalanceText.Text = _memberSpecialBalance > 0 ? "专项余额: " + _memberSpecialBalance.ToString("F2") : "";
                MemberPointsText.Text = _memberPoints > 0 ? "积分: " + _memberPoints.ToString("F0") : "";
                MemberDiscountText.Text = _memberDiscountRate < 100 ? "折扣: " + _memberDiscountRate + "%" : "";
                ApplyTopupPermission();
            }
            else
            {
                MemberInfoPanel.Visibility = Visibility.Collapsed;
                MemberNameText.Text = "";
                MemberCardText.Text = "";
                MemberPhoneText.Text = "";
                MemberBalanceText.Text = "";
                MemberSpecialBalanceText.Text = "";
                MemberPointsText.Text = "";
                MemberDiscountText.Text = "";
            }
        }

        /// <summary>
        /// 按"前台充值权限"开关的当前状态切换会员信息卡里的充值按钮。
        /// </summary>
        private void ApplyTopupPermission()
        {
            // 收银台的"前台充值权限"开关由【会员 → 收银台设置 → 充值设置 → 前台充值权限（永久生效）】写进系统参数 AllowTopup
            bool allow = SystemParamControl.AllowTopup;
            BtnMemberRecharge.Visibility = allow ? Visibility.Visible : Visibility.Collapsed;
            BtnMemberRecharge.ToolTip = allow ? "给当前会员充值（储值）" : "前台不允许充值（会员 → 收银台设置 → 充值设置里被关闭）";
        }

        /// <summary>
        /// 会员折扣应用
        /// </summary>
        private void ApplyMemberDiscount()
        {
            if (!_memberId.HasValue) return;

            foreach (var item in _cartItems)
            {
                if (item.DiscountRate >= 100)
                {
                    if (_memberHasMemberPrice && _memberPriceLevel > 0)
                    {
                        decimal mp = GetProductMemberPrice(item.ProductId, _memberPriceLevel);
                        if (mp > 0 && mp < item.OriginalPrice)
                        {
                            item.Price = mp;
                            item.DiscountAmount = item.OriginalPrice - mp;
                            item.DiscountRate = 100;
                            continue;
                        }
                    }
                    if (_memberDiscountRate < 100)
                    {
                        item.DiscountRate = (decimal)_memberDiscountRate;
                        item.Price = item.OriginalPrice * (decimal)(_memberDiscountRate / 100);
                        item.DiscountAmount = item.OriginalPrice - item.Price;
                    }
                }
            }
        }

        /// <summary>
        /// 获取商品指定等级的会员价（1-3用products表字段，4-14用extra_prices）
        /// </summary>
        private decimal GetProductMemberPrice(int productId, int priceLevel)
        {
            var product = _allProducts.FirstOrDefault(p => p.Id == productId);
            if (product == null) return 0;
            switch (priceLevel)
            {
                case 1: return product.MemberPrice1;
                case 2: return product.MemberPrice2;
                case 3: return product.MemberPrice3;
                default:
                    if (priceLevel >= 4 && priceLevel <= 14)
                    {
                        string key = "memberPrice" + priceLevel.ToString();
                        decimal v;
                        if (product.ExtraPrices.TryGetValue(key, out v))
                            return v;
                    }
                    return 0;
            }
        }

        /// <summary>
        /// 取消会员折扣（恢复原价）
        /// </summary>
        private void RemoveMemberDiscount()
        {
            foreach (var item in _cartItems)
            {
                if ((item.DiscountRate == (decimal)_memberDiscountRate && _memberDiscountRate < 100) ||
                    (item.Price != item.OriginalPrice && item.DiscountRate >= 100 && item.DiscountAmount > 0))
                {
                    item.DiscountRate = 100;
                    item.Price = item.OriginalPrice;
                    item.DiscountAmount = 0;
                }
            }
        }

        #endregion

        #region 扫码支付成功/失败 UI

        private void ShowPaySuccess(
            ref TextBlock icon, ref TextBlock status, ref TextBlock countdown,
            ref TextBlock label, ref Button completeBtn)
        {
            icon.Text = "✅";
            status.Text = "支付成功";
            status.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            countdown.Visibility = Visibility.Collapsed;
            label.Text = "点击完成，开始下一单";
            label.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            completeBtn.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 扫码已收款但订单入库失败：UI 明确告知"别重新收"和补救路径
        /// </summary>
        private static void ShowOrderSaveFailed(
            ref TextBlock icon, ref TextBlock status, ref TextBlock countdown,
            ref TextBlock label, ref Button completeBtn)
        {
            icon.Text = "⚠\uFE0F";
            status.Text = "订单写入失败";
            status.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            countdown.Visibility = Visibility.Collapsed;
            label.Text = "收款已成功，切勿重复收款！请联系技术人员人工补单";
            label.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            completeBtn.Visibility = Visibility.Visible;
        }

        #endregion

        #region 会员充值小票打印

        private async void PrintRechargeReceipt(MemberRechargeDialog dlg)
        {
            try
            {
                if (!_autoPrintEnabled || dlg == null) return;
                var peripheral = await PeripheralConfigControl.LoadEffectivePeripheralAsync();
                if (peripheral == null) return;
                string printerMode = peripheral.Value<string>("printer_mode") ?? "none";
                if (printerMode != "port" && printerMode != "driver" && printerMode != "com") return;
                string portType = peripheral.Value<string>("printer_port_type") ?? "COM";
                string portName = peripheral.Value<string>("printer_port_name") ?? "COM1";
                string driverName = peripheral.Value<string>("printer_driver_name") ?? "";
                int baudRate = int.TryParse(peripheral.Value<string>("printer_baud_rate"), out var baud) ? baud : 9600;

                // 每个区块独立开关 + 行顺序 + 字体 + 份数（小票设置里保存的）
                var s = ReceiptSettings.ResolveRecharge(peripheral);

                var r = new RechargeReceiptData
                {
                    DocNo = dlg.DocumentNo,
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    StoreName = CurrentSession.StoreName ?? "",
                    Cashier = !string.IsNullOrEmpty(_currentUser) ? _currentUser : (CurrentSession.DisplayName ?? ""),
                    MemberName = _memberName ?? "",
                    MemberCode = _memberCode ?? "",
                    MemberPhone = _memberPhone ?? "",
                    MemberCard = string.IsNullOrEmpty(_memberCardNo) ? (_memberCode ?? "") : _memberCardNo,
                    Category = _memberCategoryName ?? "",
                    Gender = "",
                    PayMethod = dlg.PayMethodName ?? "",
                    StatusText = "已审核",
                    Remark = dlg.Remark ?? "",
                    Auditor = CurrentSession.DisplayName ?? "",
                    TransactionNo = dlg.TransactionNo ?? "",
                    Amount = dlg.RechargeAmount,
                    Gift = dlg.GiftAmount,
                    BeforeBalance = dlg.BeforeBalance,
                    AfterBalance = dlg.NewBalance
                };

                var lines = ReceiptSettings.BuildRechargeLines(s, r);
                int copies = ReceiptSettings.Copies(s);
                await Task.Run(() =>
                {
                    try
                    {
                        var printer = new EscPosPrinter(printerMode, portType, portName, baudRate, driverName);
                        for (int i = 0; i < copies; i++)
                            printer.PrintReceipt(lines, true);
                    }
                    catch (Exception ex)
                    {
#if DEBUG
                        System.Diagnostics.Debug.WriteLine("[会员充值] 小票打印失败: " + ex.Message);
#endif
                    }
                });
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine("[会员充值] 小票打印异常: " + ex.Message);
#endif
            }
        }

        #endregion

        #region 打印小票 + 钱箱

        /// <summary>
        /// 在主线程取当前会员快照
        /// </summary>
        private ReceiptMemberSnapshot CaptureReceiptMember()
        {
            bool hasMember = _memberId.HasValue && _memberId.Value > 0;
            return new ReceiptMemberSnapshot
            {
                HasMember = hasMember,
                Name = hasMember ? (_memberName ?? "") : "",
                Code = hasMember ? (_memberCode ?? "") : "",
                Phone = hasMember ? (_memberPhone ?? "") : "",
                Balance = hasMember ? (decimal)_memberBalance : 0,
                PointsUsed = (decimal)_pointsUsed
            };
        }

        /// <summary>
        /// 收银后生成销售小票:
        ///   1) 若外设配置了打印机 → 按小票设置打印（端口或驱动）
        ///   2) 若开启了钱箱且本次支付方式需要弹钱箱 → 发送开钱箱指令
        /// 所有异常都吃掉：打印或钱箱故障绝不允许影响收银流程——订单已经入库。
        /// 需要的数据在主线程一次性取完再交给工作线程。
        /// </summary>
        private async Task PrintReceiptAndOpenCashDrawer(
            List<CartItem> cartItems, string orderNo,
            decimal totalAmount, decimal actualAmount, decimal roundingAmount, decimal discountAmount,
            decimal receivedAmount, decimal changeAmount, string payMethod,
            List<ComboPayEntry> paidEntries = null, decimal pointsEarned = 0)
        {
            try
            {
                if (!_autoPrintEnabled) return;

                // ---------- 主线程快照开始 ----------
                var member = CaptureReceiptMember();
                var peripheral = await PeripheralConfigControl.LoadEffectivePeripheralAsync();
                if (peripheral == null) return;

                string printerMode = peripheral.Value<string>("printer_mode") ?? "none";
                string portType    = peripheral.Value<string>("printer_port_type") ?? "COM";
                string portName    = peripheral.Value<string>("printer_port_name") ?? "COM1";
                string driverName  = peripheral.Value<string>("printer_driver_name") ?? "";
                int baudRate       = int.TryParse(peripheral.Value<string>("printer_baud_rate"), out var baud) ? baud : 9600;

                // 小票打印设置：哪些区块/哪些行显示、顺序、字号、份数
                var saleStyle = ReceiptSettings.ResolveSale(peripheral);

                bool drawerBindsToPrinter = peripheral.Value<string>("cash_drawer_enabled") == "1";
                // 钱箱开启且本次支付方式需要弹钱箱
                bool openDrawerForSale = drawerBindsToPrinter && PayMethodOpensDrawer(payMethod, paidEntries);
                bool autoCut = true;
                bool needPrint = (printerMode == "port" || printerMode == "driver" || printerMode == "com");

                if (!needPrint && !openDrawerForSale) return;

                // 小票数据快照
                var r = new SaleReceiptData
                {
                    OrderNo = orderNo ?? "",
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    StoreName = CurrentSession.StoreName ?? "",
                    Cashier = _currentUser ?? "",
                    Salesperson = "",
                    MemberName = member.HasMember ? (member.Name ?? "") : "",
                    MemberCode = member.HasMember ? (member.Code ?? "") : "",
                    MemberPhone = member.HasMember ? (member.Phone ?? "") : "",
                    StatusText = "已支付",
                    IsReturn = _isRefundMode,
                    OrderTypeText = _isRefundMode ? "退货" : "销售",
                    PayMethodName = GetPayMethodName(payMethod),
                    Subtotal = totalAmount,
                    Discount = discountAmount,
                    Promotion = 0,
                    Rounding = roundingAmount,
                    Receivable = actualAmount,
                    Received = receivedAmount,
                    Change = changeAmount,
                    PointsUsed = member.PointsUsed,
                    PointsEarned = pointsEarned,
                    MemberBalance = member.Balance,
                    DiscountRate = 100,
                    HasCashReceived = payMethod == "cash"
                };

                foreach (var item in cartItems)
                {
                    r.Items.Add(new SaleReceiptItem
                    {
                        Name = item.Name ?? "",
                        Barcode = item.Barcode ?? "",
                        ProductCode = item.ProductCode ?? "",
                        Category = item.CategoryName ?? "",
                        Unit = item.Unit ?? "",
                        Qty = item.Quantity,
                        Price = item.Price,
                        OriginalPrice = item.OriginalPrice,
                        DiscountAmount = item.DiscountAmount,
                        Subtotal = item.Subtotal
                    });
                }

                // 组合支付明细
                if (paidEntries != null)
                {
                    foreach (var e in paidEntries)
                        r.PayEntries.Add(new KeyValuePair<string, decimal>(e.Name ?? "", e.Amount));
                }

                var receiptLines = ReceiptSettings.BuildSaleLines(saleStyle, r);
                int printCopies = ReceiptSettings.Copies(saleStyle);
                // ---------- 主线程快照结束 ----------

                // 既不打印也不开钱箱时不开线程
                if (!needPrint && !openDrawerForSale) return;
                await Task.Run(() =>
                {
                    try
                    {
                        var printer = new EscPosPrinter(printerMode, portType, portName, baudRate, driverName);
                        if (needPrint)
                        {
                            for (int i = 0; i < printCopies; i++)
                                printer.PrintReceipt(receiptLines, autoCut);
                        }
                        if (openDrawerForSale)
                            printer.OpenCashDrawer();
                    }
                    catch (Exception ex)
                    {
#if DEBUG
                        System.Diagnostics.Debug.WriteLine("[小票打印] 异常: " + ex.Message);
#endif
                    }
                });
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine("[小票打印] 取外设配置失败: " + ex.Message);
#endif
            }
        }

        private async Task UpdateOrderPayStatus(string orderNo, string payStatus, string yeepayOrderNo = "")
        {
            try
            {
                var json = new JObject
                {
                    ["pay_status"] = payStatus,
                    ["yeepay_order_no"] = yeepayOrderNo
                };
                await ApiHelper.PutAsync($"/api/orders/{orderNo}/pay-status", json.ToString());
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine("[订单状态] 更新失败: " + ex.Message);
#endif
            }
        }

        #endregion

        private static string GenerateOfflineOrderNo()
        {
            int rand;
            lock (_orderNoLock)
            {
                rand = _orderNoRand.Next(1000, 9999);
            }
            return "OFF" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + rand;
        }

        private static string GenerateOrderNo()
        {
            int rand;
            lock (_orderNoLock)
            {
                rand = _orderNoRand.Next(1000, 9999);
            }
            return "ORD" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + rand;
        }

        private async Task<JObject> SavePaidScanOrderAsync(JObject orderObj, string orderNo, string channelNo)
        {
            if (orderObj == null) throw new Exception("没有可保存的销售内容");

            orderObj["orderNo"] = orderNo;
            if (!string.IsNullOrEmpty(channelNo))
                orderObj["yeepayOrderNo"] = channelNo;

            if (OfflineMode.IsOffline)
            {
                orderObj["offline"] = true;
                orderObj["offlineCreatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (!OfflineStore.EnqueueOrder(orderNo, orderObj.ToString()))
                    throw new Exception("离线单保存到本机失败");
                return null;
            }

            string response = await ApiHelper.PostAsync("/api/orders", orderObj.ToString());
            var saveResult = string.IsNullOrEmpty(response) ? null : JObject.Parse(response);
            if (saveResult == null || !saveResult.Value<bool>("success"))
            {
                string err = saveResult != null ? (saveResult.Value<string>("error") ?? saveResult.Value<string>("message")) : null;
                throw new Exception(err ?? "订单保存失败");
            }
            return saveResult;
        }

        private void PrintScanSaleReceipt(string orderNo, decimal amount, decimal pointsEarned = 0)
        {
            var cartItems = new List<CartItem>(_cartItems);
            decimal totalAmt = _cartItems.Sum(i => i.Price * i.Quantity);
            decimal rounding = GetRoundingAmount();
            decimal disc = GetItemDiscountTotal() + _orderDiscountAmount;
            _ = PrintReceiptAndOpenCashDrawer(cartItems, orderNo, totalAmt, amount,
                rounding, disc, amount, 0, "scan", null, pointsEarned);
        }

        private void ClearCartAfterPaidSale()
        {
            foreach (var cartItem in _cartItems)
            {
                var product = _allProducts.FirstOrDefault(p => p.Id == cartItem.ProductId);
                if (product != null) product.Stock -= cartItem.Quantity;
            }
            _cartItems.Clear();
            ResetCheckoutAdjust();
            _selectedCartIndex = -1;
            ClearMember();
            _comboPayments.Clear();
            RefreshPaidListUi();
            RenderCart();
            RenderProducts(true);
        }
    }
}
