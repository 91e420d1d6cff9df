/*
 * Runs a whole-order refund for a retail sale that was paid successfully, with the refund split to
 * match how the original order was paid. Two paths lead into it: the static
 * ShowFullReturnDialogAsync builds its own receipt-style confirmation window, and the control's
 * own flow goes search, then BtnReturn_Click, then ReturnConfirm. Both paths check the order with
 * GetFullReturnBlockReason and post through SubmitFullReturnAsync. That method copies every line
 * at its original quantity, gets a per-channel split from RefundHelper.ComputeSplit, posts the
 * return order, and only then refunds the scan portion separately. The control keeps the loaded
 * order in its fields, which BtnSearch_Click fills and ClearOriginalOrder resets, while
 * UpdateReturnTotal decides whether the return button is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Shared.Config;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 零售管理 - 退货（整单定额全退，按原单付款构成自动核算）
    /// 规则：
    ///   1. 只允许对「已支付成功的零售销售单」整单全退，一单一次（已有退货记录的不再受理）；
    ///   2. 退货明细与数量等于原单；
    ///   3. 实退金额 = 应收（actualAmount），退款构成 = 原单付款构成（扫码 / 现金 / 余额 / 专项 / 积分）；
    ///   4. 扫码部分在退货单生成后单独原路退回，失败时提示人工处理。
    /// </summary>
    public partial class RetailReturnControl
    {
        /// <summary>
        /// Holds the order number shown in OrderInfoText. It falls back to the typed number when
        /// the response lacks orderNo, and ClearOriginalOrder empties it.
        /// </summary>
        private string _originalOrderNo = "";           // 原单号
        /// <summary>
        /// Holds the whole order object from the lookup. It is non-null only after an order has
        /// passed the block check, and BtnReturn_Click, UpdateReturnTotal and ReturnConfirm all
        /// test it before doing anything.
        /// </summary>
        private JObject? _detail;                         // 原单详情（头 + items + payments）
        /// <summary>
        /// Holds the order's payments array, or null when the response has none.
        /// BuildPayCompositionTip reads it to describe how the refund will be paid back.
        /// </summary>
        private JArray? _payments;                        // 原单付款明细
        /// <summary>
        /// Holds the rows bound to OrderItemsGrid. The same list instance is cleared and refilled
        /// on each search, which is why rebinding first sets ItemsSource to null.
        /// </summary>
        private readonly List<ReturnOrderItem> _items = new();  // 展示用明细视图（退货清单，全量）
        /// <summary>
        /// Holds the refund total, taken from actualAmount and not from the sum of the rows. For
        /// example, a total of 100 with a discount of 5 and rounding of 0.5 refunds 94.5.
        /// </summary>
        private double _receivable;                       // 原单应收（整单退货金额）
        /// <summary>
        /// Set from memberId during the search. It is 0 when the order has no member and goes back
        /// to 0 in ClearOriginalOrder.
        /// </summary>
        private int _memberId;                            // 会员 ID（无会员 0）
        private string _memberName = "";                  // 会员姓名
        /// <summary>
        /// True only while ReturnConfirm is waiting on the submission, so a second confirm click
        /// during the request returns at once instead of posting a second return.
        /// </summary>
        private bool _submitting;                         // 退货提交防重入

        public RetailReturnControl()
        {
            InitializeComponent();
        }

        private void RetailReturnControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Builds the refund-method tip when the control loads. Before any search _payments is
            // null, so the tip shows the text for an order without payment details.
            InitRefundMethods();
        }

        /// <summary>
        /// 整单退货确认弹窗：拉取原单、检查能否退货，以小票样式展示原单与退款构成，
        /// 确认后提交整单退货。返回是否已成功退货。
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> ShowFullReturnDialogAsync(string orderNo, Window owner)
        {
            JObject? detail = null;
            try
            {
                // The order number is URL-escaped so that characters such as '/' or spaces stay
                // inside one path segment. Any request or parse failure ends here with a message
                // box, and no dialog is shown.
                string resp = await ApiHelper.GetAsync($"/api/orders/{Uri.EscapeDataString(orderNo)}", 10000);
                detail = JObject.Parse(resp);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载订单详情失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // A response that has no orderNo field counts as an order that does not exist.
            if (detail == null || detail["orderNo"] == null)
            {
                MessageBox.Show("订单不存在或已删除", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // The same gate that SubmitFullReturnAsync applies, checked up front so that a blocked
            // order never opens the dialog.
            string? block = GetFullReturnBlockReason(detail);
            if (block != null)
            {
                MessageBox.Show(block, "不能退货", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Missing items or payments become empty arrays, so the receipt loops below just
            // render nothing for them.
            var items = detail["items"] as JArray ?? new JArray();
            var payments = detail["payments"] as JArray ?? new JArray();
            double actual = detail.Value<double?>("actualAmount") ?? 0;
            string originalOrderNo = detail.Value<string>("orderNo") ?? orderNo;
            string memberName = detail.Value<string>("memberName") ?? "";
            // The split is computed here only for display. SubmitFullReturnAsync computes it again
            // from the same detail, with actualAmount rounded to two decimals, and payMethod
            // defaults to cash in both places.
            var split = RefundHelper.ComputeSplit(payments, actual, detail.Value<string>("payMethod") ?? "cash");

            // Becomes true only after a successful submission. It is the method's return value and
            // also turns the confirm button into a close button.
            bool finalized = false;
            var dialog = new Window
            {
                Title = "整单退货确认",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                MaxHeight = 800,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                        .ConvertFromString("#1B2A4A"))
            };

            // 门店小票（读取「小票设置 → 基础」）
            var sc = ReceiptConfigControl.LoadConfig();
            // The product name is used only to spot a shop_name that was left equal to it, so the
            // system name is not printed as the store name.
            string productName = OemConfig.Instance.ProductName;
            string shopName = sc.Value<string>("shop_name") ?? "";
            // 兜底：避免把系统名当「门店名」显示在小票顶部
            if (string.IsNullOrWhiteSpace(shopName) || shopName == productName)
            {
                // The session's store name replaces a blank shop name or one equal to the product
                // name. The receipt title label is the last fallback.
                shopName = CurrentSession.StoreName ?? "";
            }
            if (string.IsNullOrWhiteSpace(shopName)) shopName = "销售小票";
            string subTitle = sc.Value<string>("sub_title") ?? "";
            // The default footer applies only when the key is absent. An empty string stored in
            // the config hides the footer at the end of the receipt.
            string footer1 = sc.Value<string>("footer1") ?? "谢谢惠顾，欢迎下次光临!";
            string footer2 = sc.Value<string>("footer2") ?? "";
            // The cashier line prefers the display name over the login name and is omitted when
            // both are empty.
            string operatorName = CurrentSession.DisplayName ?? CurrentSession.Username ?? "";
            string orderTime = detail.Value<string>("createdAt") ?? "";
            // A parsable creation time is reformatted to a fixed pattern. Otherwise the raw string
            // is shown as it is.
            if (DateTime.TryParse(orderTime, out var odt)) orderTime = odt.ToString("yyyy-MM-dd HH:mm:ss");

            double totalAmount = detail.Value<double?>("totalAmount") ?? 0;
            double discountAmount = detail.Value<double?>("discountAmount") ?? 0;
            double roundingAmount = detail.Value<double?>("roundingAmount") ?? 0;
            // 防御：原单 totalAmount 异常为 0/缺失时按行项目重算（避免小票写成 ¥0.00）
            if (totalAmount <= 0.005)
            {
                // Used when the stored total is 0.005 or less. The total is rebuilt from absolute
                // line subtotals, so lines of 30 and -20 give 50.
                double computed = 0;
                foreach (var jt in items) computed += Math.Abs(jt.Value<double?>("subtotal") ?? 0);
                totalAmount = computed;
            }
            // Derives the implied discount. For example, a total of 100, an actual of 90 and
            // rounding of 0.4 give 9.6, and a negative result is clamped to 0.
            double discountTotal = totalAmount - actual - roundingAmount;
            if (discountTotal < 0) discountTotal = 0;
            // The derived discount is used only when the order records none, so a stored discount
            // value is never overwritten.
            if (discountAmount < 0.005 && discountTotal > 0.005) discountAmount = discountTotal;

            // Receipt elements are appended to this panel in display order by the local helpers
            // below.
            var paper = new StackPanel();
            var inkMain = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1A1A1A"));
            var inkSub = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#777777"));
            var inkLine = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E6E6E6"));
            var monoFont = new System.Windows.Media.FontFamily("Consolas, Microsoft YaHei");

            // Appends one centred, wrapping line. It is used for the header, the refund headline
            // and the footers.
            void Center(string text, double size, bool bold, System.Windows.Media.Brush fg)
            {
                paper.Children.Add(new TextBlock
                {
                    Text = text, FontSize = size, FontFamily = monoFont,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = fg, HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 3)
                });
            }
            void Text(string text, System.Windows.Media.Brush? fg = null, bool bold = false)
            {
                paper.Children.Add(new TextBlock
                {
                    Text = text, FontSize = 12.5, FontFamily = monoFont,
                    Foreground = fg ?? inkMain, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
                });
            }
            void Line()
            {
                paper.Children.Add(new Border
                {
                    Height = 1, Background = inkLine, Margin = new Thickness(0, 10, 0, 10)
                });
            }
            // Builds a two-column row in which the star column holds the label and pushes the
            // value to the right edge. Bold switches the label from grey to main ink.
            void Row(string label, string value, bool bold = false, double size = 13)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var l = new TextBlock
                {
                    Text = label, FontSize = size, FontFamily = monoFont,
                    Foreground = bold ? inkMain : inkSub,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
                };
                var v = new TextBlock
                {
                    Text = value, FontSize = size, FontFamily = monoFont, Foreground = inkMain,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    TextAlignment = TextAlignment.Right
                };
                Grid.SetColumn(l, 0); Grid.SetColumn(v, 1);
                grid.Children.Add(l); grid.Children.Add(v);
                paper.Children.Add(grid);
            }

            // ===== 抬头 =====
            Center(shopName, 17, true, inkMain);
            if (!string.IsNullOrWhiteSpace(subTitle)) Center(subTitle, 12, false, inkSub);
            Center("退货小票", 13, false, new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C62828")));

            Line();
            Text($"单号: {originalOrderNo}");
            Text($"时间: {orderTime}");
            if (!string.IsNullOrWhiteSpace(operatorName)) Text($"收银: {operatorName}");
            if (!string.IsNullOrEmpty(memberName)) Text($"会员: {memberName}");

            Line();

            // ===== 整单商品（退货数量 = 原单数量）=====
            foreach (var jt in items)
            {
                // Lines with zero quantity are skipped here, matching the filter in
                // BtnSearch_Click. SubmitFullReturnAsync rejects such lines instead of skipping
                // them.
                double ritQty = Math.Abs(jt.Value<double?>("quantity") ?? 0);
                if (ritQty <= 0.000001) continue;
                string pn = jt.Value<string>("productName") ?? "";
                string pu = jt.Value<string>("unit") ?? "";
                double pp = jt.Value<double?>("price") ?? 0;
                double sub = Math.Abs(jt.Value<double?>("subtotal") ?? 0);

                Text(pn);
                var rgrid = new Grid { Margin = new Thickness(0, 1, 0, 8) };
                rgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var leftTxt = new TextBlock
                {
                    Text = $"  ¥{pp:0.00} × {FmtRefundQty(ritQty)}{(string.IsNullOrWhiteSpace(pu) ? "" : " " + pu)}",
                    FontSize = 12, FontFamily = monoFont, Foreground = inkSub
                };
                var rightTxt = new TextBlock
                {
                    Text = $"¥{sub:0.00}",
                    FontSize = 12, FontFamily = monoFont, Foreground = inkMain
                };
                Grid.SetColumn(leftTxt, 0); Grid.SetColumn(rightTxt, 1);
                rgrid.Children.Add(leftTxt); rgrid.Children.Add(rightTxt);
                paper.Children.Add(rgrid);
            }

            Line();
            Row("合计", $"¥{totalAmount:0.00}");
            if (discountAmount > 0.005) Row("优惠", $"-¥{discountAmount:0.00}");
            if (roundingAmount > 0.005) Row("抹零", $"-¥{roundingAmount:0.00}");
            Row("应收", $"¥{actual:0.00}", true, 14);
            // Each payment with an absolute amount above 0.005 gets its own row. Only the first
            // row carries the label, so a mixed-tender order lists all tenders under one heading.
            if (payments != null && payments.Count > 0)
            {
                bool firstP = true;
                foreach (var pt in payments)
                {
                    double pAmt = Math.Abs(pt.Value<double?>("amount") ?? 0);
                    if (pAmt <= 0.005) continue;
                    string pCode = RefundHelper.NormalizePayCode(pt.Value<string>("code") ?? "");
                    // A name stored on the payment record wins over the lookup by normalized code.
                    string pName = pt.Value<string>("name") ?? PaymentMethodNames.GetName(pCode);
                    Row(firstP ? "付款" : "", $"{pName} ¥{pAmt:0.00}");
                    firstP = false;
                }
            }
            else
            {
                // Without payment records only the main method name is shown, with no amount.
                string payName = PaymentMethodNames.GetName(detail.Value<string>("payMethod") ?? "cash");
                Row("付款", payName);
            }
            if (payments != null)
            {
                // Received and change are summed over all payments and shown only when received
                // exceeds 0.005. For example, 100 tendered cash on 94.5 shows change of 5.5.
                double received = 0, change = 0;
                foreach (var pt in payments)
                {
                    received += Math.Abs(pt.Value<double?>("receivedAmount") ?? 0);
                    change += Math.Abs(pt.Value<double?>("changeAmount") ?? 0);
                }
                if (received > 0.005)
                {
                    Row("实收", $"¥{received:0.00}");
                    if (change > 0.005) Row("找零", $"¥{change:0.00}");
                }
            }

            // ===== 关键：退货金额 + 退款方式（请收银员与顾客交代清楚）=====
            Line();
            // The headline refund equals actualAmount, which is the same value later sent as
            // actualAmount in the request body.
            Center($"本次退款 ¥{actual:0.00}", 13, true,
                new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)
                    System.Windows.Media.ColorConverter.ConvertFromString("#C62828")));
            // Only channels whose share exceeds 0.005 are listed. Points are shown as an
            // approximate money equivalent.
            if (split.ScanAmount > 0.005)
                Text($"  扫码原路退回: ¥{split.ScanAmount:F2}", inkSub);
            if (split.CashAmount > 0.005)
                Text($"  现金退款: ¥{split.CashAmount:F2}（请退现给顾客）", inkSub);
            if (split.BalanceAmount > 0.005)
                Text($"  退回储值余额: ¥{split.BalanceAmount:F2}", inkSub);
            if (split.SpecialBalanceAmount > 0.005)
                Text($"  退回专项余额: ¥{split.SpecialBalanceAmount:F2}", inkSub);
            if (split.PointsAmount > 0.005)
                Text($"  退还抵扣积分: 约¥{split.PointsAmount:F2}等值", inkSub);
            Line();
            Text("整单全退：退回全部商品与数量，同一张单只能退一次。", inkSub);

            if (!string.IsNullOrWhiteSpace(footer1)) Center(footer1, 12, false, inkSub);
            if (!string.IsNullOrWhiteSpace(footer2)) Center(footer2, 12, false, inkSub);

            // A fixed width of 400 inside the 480-wide window leaves room for the root margins.
            var paperBorder = new Border
            {
                Child = paper,
                Width = 400,
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(24, 20, 24, 20),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 2, Opacity = 0.3, Color = System.Windows.Media.Colors.Black
                }
            };

            var root = new StackPanel { Margin = new Thickness(20, 0, 20, 20) };
            // Vertical scrolling keeps a long receipt inside the window's MaxHeight of 800, so the
            // buttons stay reachable.
            var sv = new ScrollViewer
            {
                Content = paperBorder, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            root.Children.Add(sv);

            // Stays hidden until a submission returns. It then shows either the error or the
            // success message.
            var statusText = new TextBlock
            {
                Text = "", FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(239, 68, 68)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 0),
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(statusText);

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 16)
            };
            var btnCancel = new Button
            {
                Content = "取消 (Esc)", FontSize = 14, Padding = new Thickness(28, 10, 28, 10),
                Foreground = System.Windows.Media.Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                        .ConvertFromString("#4A5568")),
                BorderThickness = new Thickness(0)
            };
            var btnConfirm = new Button
            {
                Content = "确认整单退货 (Enter)", FontSize = 14, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(28, 10, 28, 10), Margin = new Thickness(12, 0, 0, 0),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(239, 68, 68)),
                Foreground = System.Windows.Media.Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            // Confirm is added before cancel, so it sits on the left.
            btnPanel.Children.Add(btnConfirm);
            btnPanel.Children.Add(btnCancel);
            root.Children.Add(btnPanel);

            dialog.Content = root;
            // Esc and Enter are forwarded as Click events only while the matching button is
            // enabled, so keys do nothing during processing. Handled stops further routing of the
            // key.
            dialog.KeyDown += (sk, ske) =>
            {
                if (ske.Key == System.Windows.Input.Key.Escape) { if (btnCancel.IsEnabled) btnCancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); ske.Handled = true; }
                else if (ske.Key == System.Windows.Input.Key.Return || ske.Key == System.Windows.Input.Key.Return)
                { if (btnConfirm.IsEnabled) btnConfirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); ske.Handled = true; }
            };

            // Closing without submitting leaves finalized false, so the caller gets false.
            btnCancel.Click += (s2, args2) => dialog.Close();

            btnConfirm.Click += async (s2, args2) =>
            {
                // finalized 后再点：说明已成功提交，关闭弹窗
                if (finalized) { dialog.Close(); return; }

                // Both buttons are disabled for the whole request, so neither a click nor a key
                // can submit twice or close the window mid-request.
                btnConfirm.IsEnabled = false;
                btnCancel.IsEnabled = false;
                btnConfirm.Content = "处理中...";
                try
                {
                    // detail is non-null here because the method returned earlier when it was
                    // null.
                    var resp = await SubmitFullReturnAsync(detail!);
                    // On failure the error is shown and the buttons are restored, so the user can
                    // retry or cancel.
                    if (!resp.Value<bool>("success"))
                    {
                        statusText.Text = "退货失败：" + (resp.Value<string>("error") ?? resp.Value<string>("message") ?? "未知错误");
                        statusText.Visibility = Visibility.Visible;
                        btnConfirm.IsEnabled = true;
                        btnCancel.IsEnabled = true;
                        btnConfirm.Content = "确认整单退货 (Enter)";
                    }
                    else
                    {
                        // On success the message turns green, or red when scanOk is false; a
                        // missing scanOk counts as true. Cancel is hidden so the only button left
                        // closes the window on its next click.
                        finalized = true;
                        statusText.Text = resp.Value<string>("message") ?? "";
                        bool scanOkX = resp.Value<bool?>("scanOk") ?? true;
                        statusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            scanOkX ? System.Windows.Media.Color.FromRgb(16, 185, 129) : System.Windows.Media.Color.FromRgb(239, 68, 68));
                        statusText.Visibility = Visibility.Visible;
                        btnConfirm.Content = "完成";
                        btnConfirm.IsEnabled = true;
                        btnCancel.IsEnabled = true;
                        btnCancel.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception ex)
                {
                    // An exception also restores the buttons, leaving finalized unchanged.
                    statusText.Text = "退货异常：" + ex.Message;
                    statusText.Visibility = Visibility.Visible;
                    btnConfirm.IsEnabled = true;
                    btnCancel.IsEnabled = true;
                    btnConfirm.Content = "确认整单退货 (Enter)";
                }
            };

            // ShowDialog blocks until the window closes, so the result reflects whatever happened
            // inside it.
            dialog.ShowDialog();
            return finalized;
        }

        /// <summary>整单全退阻塞原因，返回 null 表示允许。</summary>
        private static string? GetFullReturnBlockReason(JObject detail)
        {
            // A missing orderType counts as retail. The order of the checks decides the message,
            // so an unpaid non-retail order reports the type reason.
            if (!string.Equals(detail.Value<string>("orderType") ?? "retail", "retail", StringComparison.OrdinalIgnoreCase))
                return "只能对零售销售单进行整单退货（退货单等其它单据不能再次退货）";
            // payStatus must equal "success", ignoring case. A missing value blocks the return.
            if (!string.Equals(detail.Value<string>("payStatus") ?? "", "success", StringComparison.OrdinalIgnoreCase))
                return "原单未支付成功，不能退货";
            // Only an explicit true blocks here. A missing or false hasReturn lets the return
            // through.
            if (detail.Value<bool?>("hasReturn") == true)
                return "该订单已有退货记录（含历史部分退货），按单退货只允许整单全退且仅一次。\n请人工核对已退款项后另行处理。";
            return null;
        }

        /// <summary>按 detail 与核算好的构成构造并提交整单退货请求（返回 success / message / scanOk 或 error）。
        /// 由 ShowFullReturnDialogAsync 与本控件的退货确认共用。</summary>
        private static async System.Threading.Tasks.Task<JObject> SubmitFullReturnAsync(JObject detail)
        {
            // One failure object serves every early exit, each setting its own error text.
            var fail = new JObject { ["success"] = false };
            // Repeats the gate so that every caller gets the same refusal before any request is
            // built.
            string? block = GetFullReturnBlockReason(detail);
            if (block != null) { fail["error"] = block; return fail; }

            int orderId = detail.Value<int?>("id") ?? 0;
            // Rounded to two decimals once, then used both for the split and as actualAmount in
            // the body.
            double actual = Math.Round(detail.Value<double?>("actualAmount") ?? 0, 2);
            var items = detail["items"] as JArray ?? new JArray();
            var payments = detail["payments"] as JArray ?? new JArray();

            // A missing order id, an empty item list, or an amount of 0.005 or less stops the
            // return before anything is posted.
            if (orderId <= 0 || items.Count == 0 || actual <= 0.005)
            {
                fail["error"] = "订单明细或金额异常，无法整单退货";
                return fail;
            }

            // ===== 整单明细：退货数量 = 原单数量 =====
            var retItems = new JArray();
            double totalAmount = 0;
            foreach (var jt in items)
            {
                // Unlike the display code, any line with a missing id or zero quantity fails the
                // whole return, since only full returns are allowed.
                int itemId = jt.Value<int?>("id") ?? 0;
                double origQty = Math.Abs(jt.Value<double?>("quantity") ?? 0);
                double lineSubtotal = Math.Abs(jt.Value<double?>("subtotal") ?? 0);
                if (itemId <= 0 || origQty <= 0.000001)
                {
                    fail["error"] = "原单明细数据异常（缺明细ID或数量），无法整单退货，请人工核对";
                    return fail;
                }
                // totalAmount is the sum of absolute line subtotals and is sent as the gross
                // amount. It can differ from actual, which is the amount actually refunded.
                totalAmount += lineSubtotal;
                retItems.Add(new JObject
                {
                    ["orderItemId"] = itemId,
                    ["productId"] = jt.Value<int?>("productId") ?? 0,
                    ["productName"] = jt.Value<string>("productName") ?? "",
                    ["quantity"] = origQty,
                    ["price"] = jt.Value<double?>("price") ?? 0,
                    ["subtotal"] = lineSubtotal,
                    ["originalPrice"] = jt.Value<double?>("originalPrice") ?? jt.Value<double?>("price") ?? 0,
                    ["discountRate"] = jt.Value<double?>("discountRate") ?? 100,
                    ["discountAmount"] = Math.Abs(jt.Value<double?>("discountAmount") ?? 0),
                    ["conversionRate"] = jt.Value<double?>("conversionRate") ?? 1,
                    ["isPackage"] = jt.Value<bool?>("isPackage") ?? false,
                    ["unit"] = jt.Value<string>("unit") ?? ""
                });
            }

            // ===== 按原单付款构成核算各渠道退款（统一走 RefundHelper）=====
            var split = RefundHelper.ComputeSplit(payments, actual, detail.Value<string>("payMethod") ?? "cash");

            // 整单退货的主退款方式（优先级：扫码>现金>余额>专项>积分）
            string mainMethod = split.ScanAmount > 0.005 ? "scan"
                : split.CashAmount > 0.005 ? "cash"
                : split.BalanceAmount > 0.005 ? "balance"
                : split.SpecialBalanceAmount > 0.005 ? "special_balance"
                : "points";

            // refundMethod is the first channel whose share exceeds 0.005, checked in the order
            // scan, cash, balance, special balance, points. For example, scan 30 plus cash 64.5
            // gives scan, and points is chosen when no channel passes.
            var body = new JObject
            {
                ["refundMethod"] = mainMethod,
                ["totalAmount"] = Math.Round(totalAmount, 2),
                ["actualAmount"] = actual,
                ["discountAmount"] = Math.Abs(detail.Value<double?>("discountAmount") ?? 0),
                ["operator"] = CurrentSession.DisplayName ?? CurrentSession.Username ?? "",
                ["storeId"] = CurrentSession.StoreId,
                ["storeName"] = CurrentSession.StoreName ?? "",
                ["accountId"] = CurrentSession.UserId,
                ["accountName"] = CurrentSession.DisplayName ?? "",
                ["refOrderId"] = orderId,
                ["memberId"] = detail.Value<int?>("memberId") ?? 0,
                ["memberName"] = detail.Value<string>("memberName") ?? "",
                ["payAmounts"] = RefundHelper.BuildPayAmountsObject(split, ""),
                ["items"] = retItems
            };

            // The return order is posted first. If posting fails, the error is returned and no
            // scan refund is attempted.
            var resp = await RefundHelper.SubmitReturnAsync(body);
            if (!resp.Value<bool>("success"))
            {
                fail["error"] = resp.Value<string>("error") ?? resp.Value<string>("message") ?? "未知错误";
                return fail;
            }

            // 退货单已生成；扫码部分再单独原路退回，
            // 失败也不回滚退货单，只提示人工处理
            string scanNote = "";
            // Stays true when there is no scan share, so orders paid without scanning always
            // report scanOk true.
            bool scanOkSc = true;
            if (split.ScanAmount > 0.005)
            {
                // The scan transaction number is looked up from the payments, with the order's
                // yeepayOrderNo value passed as the second input.
                string transNoX = RefundHelper.FindScanTransactionNo(payments, detail.Value<string>("yeepayOrderNo") ?? "");
                var scanResX = await RefundHelper.RefundScanPartAsync(split.ScanAmount,
                    detail.Value<string>("orderNo") ?? "", transNoX, CurrentSession.StoreId);
                // Key carries success and Value carries the note text, which is used in the
                // failure suffix.
                scanOkSc = scanResX.Key;
                scanNote = scanResX.Value;
            }

            // The message is built from the new return order number in the response, not from the
            // original order number.
            string successMsg = RefundHelper.BuildResultMessage(resp.Value<string>("orderNo") ?? "", split, resp, scanNote);
            // A scan failure only appends a warning. success stays true because the return order
            // already exists, so callers show a completed return with a warning.
            if (!scanOkSc) successMsg = successMsg + "\n\n注意：扫码退款未成功（" + scanNote + "），请人工处理该笔退款；切勿对同一单重复退货。";
            return new JObject { ["success"] = true, ["message"] = successMsg, ["scanOk"] = scanOkSc };
        }

        // ==================== 共享内部辅助 ====================
        private static Grid NewRefundRowGrid()
        {
            // Builds a refund row grid: a star column for the name, then fixed widths of 64, 70
            // and 84. Cells are placed with AddRefundCell.
            return new Grid
            {
                Margin = new Thickness(0, 3, 0, 3),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(64) },
                    new ColumnDefinition { Width = new GridLength(70) },
                    new ColumnDefinition { Width = new GridLength(84) }
                }
            };
        }

        /// <summary>
        /// Centres the element vertically and aligns it left or right. For a TextBlock, right
        /// alignment also sets TextAlignment so wrapped lines align right too, and a
        /// non-FrameworkElement is placed with no alignment change.
        /// </summary>
        private static void AddRefundCell(Grid g, UIElement el, int col, bool rightAligned)
        {
            if (el is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                if (rightAligned)
                {
                    fe.HorizontalAlignment = HorizontalAlignment.Right;
                    if (fe is TextBlock tb) tb.TextAlignment = TextAlignment.Right;
                }
                else
                {
                    fe.HorizontalAlignment = HorizontalAlignment.Left;
                }
            }
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        /// <summary>整单退货数量显示（整数不带小数点）</summary>
        private static string FmtRefundQty(double q)
        {
            // Whole numbers print with no decimal point, so 3.0 gives "3". Other values print up
            // to three decimals, so 1.25 gives "1.25" and 0.33333 gives "0.333".
            return q == Math.Floor(q) ? ((long)q).ToString() : q.ToString("0.###");
        }

        private void InitRefundMethods()
        {
            // The panel is cleared first, so repeated calls after each search replace the tip
            // instead of stacking it.
            RefundMethodPanel.Children.Clear();
            var tip = new TextBlock
            {
                FontSize = 12,
                Foreground = Themes.ThemeManager.Brush("TextSecondary"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360,
                Text = BuildPayCompositionTip()
            };
            RefundMethodPanel.Children.Add(tip);
        }

        private string BuildPayCompositionTip()
        {
            // With no payment records the tip says the main payment method will be used.
            if (_payments == null || _payments.Count == 0)
                return "按原单付款构成自动退回（原单无付款明细，按主付款方式退回）";
            var parts = new List<string>();
            foreach (JToken pt in _payments)
            {
                double amt = Math.Abs(pt.Value<double?>("amount") ?? 0);
                if (amt <= 0.005) continue;
                string code = RefundHelper.NormalizePayCode(pt.Value<string>("code") ?? "");
                string name = pt.Value<string>("name") ?? PaymentMethodNames.GetName(code);
                // Each payment above 0.005 becomes "name￥amount", and the parts are joined with "
                // + ". For example, payments of 30 and 64.5 give two parts with F2 amounts.
                parts.Add($"{name}￥{amt:F2}");
            }
            // When every payment is 0.005 or less, a shorter tip without a breakdown is shown.
            return parts.Count > 0
                ? $"按原单付款构成自动退回：{string.Join(" + ", parts)}\n（扫码部分自动原路退，现金部分请退现，余额/积分自动处理）"
                : "按原单付款构成自动退回";
        }

        // ==================== 搜索 / 查询原单 ====================
        private void OrderNoBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the order box runs the same search as the button.
            if (e.Key == System.Windows.Input.Key.Return)
                BtnSearch_Click(sender, e);
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // The input is trimmed, and an empty value stops with a prompt before any request is
            // made.
            string orderNo = OrderNoBox.Text.Trim();
            if (string.IsNullOrEmpty(orderNo)) { MessageBox.Show("请输入订单号", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                // 后端接口 /api/orders/:orderNo（返回头 + 明细 items + 付款明细 payments）
                var resp = await ApiHelper.GetAsync($"/api/orders/{Uri.EscapeDataString(orderNo)}", 10000);
                // A parse failure or request error falls through to the catch below and only shows
                // a message.
                var detail = JObject.Parse(resp);
                if (detail == null || detail["orderNo"] == null)
                {
                    MessageBox.Show("订单不存在或已删除", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 是否允许退货先判清楚（非零售单/未支付成功/已有退货记录都不允许按单退货）
                string? block = GetFullReturnBlockReason(detail);
                // A blocked order also clears any previously loaded order, so an earlier order
                // cannot be returned from the stale view.
                if (block != null)
                {
                    MessageBox.Show(block, "不能退货", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ClearOriginalOrder();
                    OrderItemsGrid.ItemsSource = null;
                    OrderInfoText.Text = "";
                    UpdateReturnTotal();
                    return;
                }

                // The fields are assigned only after the gate passes, so _detail is never a
                // blocked order.
                _detail = detail;
                _originalOrderNo = detail.Value<string>("orderNo") ?? orderNo;
                _payments = detail["payments"] as JArray;
                _receivable = detail.Value<double?>("actualAmount") ?? 0;   // 整单退货金额 = 应收
                _memberId = detail.Value<int?>("memberId") ?? 0;
                _memberName = detail.Value<string>("memberName") ?? "";

                // 全量明细
                var itemsToken = detail.Value<JToken?>("items") as JArray ?? new JArray();

                // The same list instance is refilled; the binding is reset below to refresh the
                // grid.
                _items.Clear();
                foreach (JObject jt in itemsToken)
                {
                    double qty = Math.Abs(jt.Value<double?>("quantity") ?? 0);
                    if (qty <= 0.000001) continue; // 原单行未记录数量
                    // A row with a missing id is still shown here, but SubmitFullReturnAsync will
                    // refuse the whole return for it.
                    _items.Add(new ReturnOrderItem
                    {
                        OrderItemId = jt.Value<int?>("id") ?? 0,
                        ProductId = jt.Value<int?>("productId") ?? 0,
                        ProductName = jt.Value<string>("productName") ?? "",
                        Barcode = jt.Value<string>("barcode") ?? "",
                        Quantity = qty,
                        Price = jt.Value<double?>("price") ?? 0,
                        LineSubtotal = Math.Abs(jt.Value<double?>("subtotal") ?? 0),
                        OriginalPrice = jt.Value<double?>("originalPrice") ?? jt.Value<double?>("price") ?? 0,
                        DiscountRate = jt.Value<double?>("discountRate") ?? 100,
                        DiscountAmount = Math.Abs(jt.Value<double?>("discountAmount") ?? 0),
                        ConversionRate = jt.Value<double?>("conversionRate") ?? 1,
                        IsPackage = jt.Value<bool?>("isPackage") ?? false,
                        Unit = jt.Value<string>("unit") ?? "",
                    });
                }
                // 同一个列表实例重新赋值不会刷新，先重置 null 再赋值
                OrderItemsGrid.ItemsSource = null;
                // Rebinding the same list only after setting null forces the grid to re-read the
                // rows.
                OrderItemsGrid.ItemsSource = _items;

                string payName = PaymentMethodNames.GetName(detail.Value<string>("payMethod") ?? "");
                OrderInfoText.Text = $"订单：{_originalOrderNo}  时间：{detail.Value<string>("createdAt")}  应收：￥{_receivable:F2}  支付方式：{payName}（整单全退）";
                // Rebuilds the tip with the new _payments, then refreshes the totals and button
                // state.
                InitRefundMethods();
                UpdateReturnTotal();
            }
            catch (Exception ex)
            {
                MessageBox.Show("查询失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>本单整单全退货，退货总额 = 原单应收（actualAmount）。</summary>
        private void UpdateReturnTotal()
        {
            // The count is the number of rows, while the amount is _receivable rather than a sum
            // of rows. The button is enabled only when there are rows, a positive amount and a
            // loaded detail.
            ReturnCountText.Text = _items.Count.ToString();
            ReturnTotalText.Text = _receivable.ToString("F2");
            BtnReturn.IsEnabled = _items.Count > 0 && _receivable > 0.005 && _detail != null;
        }

        private void BtnReturn_Click(object sender, RoutedEventArgs e)
        {
            // Guards a click that reaches the handler without a loaded order or with no rows.
            if (_detail == null || _items.Count == 0)
            {
                MessageBox.Show("请先查询原单", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Rechecks the gate against the stored detail before the confirmation panel opens.
            string? block = GetFullReturnBlockReason(_detail);
            if (block != null)
            {
                MessageBox.Show(block, "不能退货", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only opens the overlay with the count and amount. ReturnConfirm does the actual
            // submission.
            ReturnConfirmCount.Text = _items.Count.ToString() + " 项（整单全退）";
            ReturnConfirmAmount.Text = _receivable.ToString("F2");
            ReturnOverlay.Visibility = Visibility.Visible;
            ReturnPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Closes the overlay without submitting, and the loaded order stays in place.
        /// </summary>
        private void ReturnOverlay_Close(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReturnOverlay.Visibility = Visibility.Collapsed;
            ReturnPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Behaves the same as clicking the overlay: no submission, state unchanged.
        /// </summary>
        private void ReturnCancel(object sender, RoutedEventArgs e)
        {
            ReturnOverlay.Visibility = Visibility.Collapsed;
            ReturnPanel.Visibility = Visibility.Collapsed;
        }

        private async void ReturnConfirm(object sender, RoutedEventArgs e)
        {
            // Drops clicks that arrive while an earlier submission is still awaiting.
            if (_submitting) return;
            try
            {
                if (_detail == null)
                {
                    MessageBox.Show("请先查询原单", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Set just before the await. The finally block clears it on every exit, including
                // exceptions.
                _submitting = true;
                var resp = await SubmitFullReturnAsync(_detail);
                // The overlay closes whether the return succeeded or failed.
                ReturnOverlay.Visibility = Visibility.Collapsed;
                ReturnPanel.Visibility = Visibility.Collapsed;
                if (!resp.Value<bool>("success"))
                {
                    MessageBox.Show("退货失败：" + (resp.Value<string>("error") ?? resp.Value<string>("message") ?? "未知错误"),
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // A missing scanOk counts as success. A false value changes the title and icon
                    // to a warning.
                    bool scanOk = resp.Value<bool?>("scanOk") ?? true;
                    MessageBox.Show(resp.Value<string>("message") ?? "", scanOk ? "退货完成" : "退货完成（扫码退款异常）",
                        MessageBoxButton.OK, scanOk ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    // On success the whole view resets, so the same order cannot be resubmitted
                    // from this screen. On failure the order stays loaded for a retry.
                    OrderNoBox.Text = "";
                    OrderInfoText.Text = "";
                    ClearOriginalOrder();
                    OrderItemsGrid.ItemsSource = null;
                    UpdateReturnTotal();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("退货失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _submitting = false;
            }
        }

        private void ClearOriginalOrder()
        {
            // Resets every per-order field. Calling UpdateReturnTotal afterwards disables the
            // return button because _detail is null and the list is empty.
            _detail = null;
            _items.Clear();
            _payments = null;
            _receivable = 0;
            _memberId = 0;
            _memberName = "";
            _originalOrderNo = "";
        }

        public void ApplyTheme(bool isDark)
        {
            // 使用 DynamicResource，主题切换时自动更新
        }

        private void UpdateControlsTheme(bool isDark)
        {
            // Brushes come from the theme manager by key.
            var cardBg = Themes.ThemeManager.Brush("CardBg");
            var appBg = Themes.ThemeManager.Brush("AppBg");
            var infoBg = Themes.ThemeManager.Brush("InfoBg");
            OrderNoBox.Background = cardBg;
            OrderNoBox.Foreground = appBg;
            OrderNoBox.BorderBrush = infoBg;

            // Re-assigning the current source after null makes the grid rebuild its rows, the same
            // technique used after a search.
            if (OrderItemsGrid.ItemsSource != null)
            {
                var src = OrderItemsGrid.ItemsSource;
                OrderItemsGrid.ItemsSource = null;
                OrderItemsGrid.ItemsSource = src;
            }
        }
    }
}
