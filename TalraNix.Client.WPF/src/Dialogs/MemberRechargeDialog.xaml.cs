/*
 * A WPF modal dialog that tops up a member's stored balance and reports the outcome through public
 * properties that the caller reads after DialogResult is set. The constructor fills in the member
 * labels and builds a 350 ms debounce timer. The Loaded handler fetches the payment methods and
 * turns them into buttons. Each amount edit restarts the timer, and its tick asks the server for a
 * gift quote; a sequence counter throws away stale replies. Confirm creates a balance-adjustment
 * document, then either hands off to ScanPayDialog or calls the audit endpoint so the money is
 * credited, with _busy guarding against re-entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 会员充值确认弹窗：确认金额、选支付方式、备注后提交 POST /api/balance-adjustments。
    /// </summary>
    public partial class MemberRechargeDialog : Window
    {
        /// <summary>
        /// Sent as memberId on the created adjustment document.
        /// </summary>
        private readonly int _memberId;
        private readonly string _memberName;
        private readonly string _memberCode;
        private readonly string _memberPhone;
        /// <summary>
        /// Balance before the recharge, used to compute NewBalance locally when the server returns
        /// no positive new balance.
        /// </summary>
        private readonly double _balance;
        // ★ 赠送提示的防抖定时器：输入停顿 350ms 后只查最后一次金额
        private readonly System.Windows.Threading.DispatcherTimer _giftTimer;
        private int _giftSeq;        // 异步赠送查询的序号：只采用最后一次发出的查询结果，晚到的旧响应一律丢弃
        /// <summary>
        /// True from the end of confirm validation until the confirm handler's finally block; it
        /// blocks repeat confirms, the Escape key and the close button.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stays null until a non-null method is selected; confirm treats null as "nothing chosen".
        /// </summary>
        private IdName _selectedPay;

        /// <summary>
        /// RechargeAmount, PayMethodName, DocumentNo and Remark are set as soon as the server
        /// accepts the document, even if crediting later fails. GiftAmount and NewBalance are set
        /// only when the credit is confirmed.
        /// </summary>
        public double RechargeAmount { get; private set; }
        public double GiftAmount { get; private set; }
        public double NewBalance { get; private set; }
        public double BeforeBalance { get; private set; }
        public string PayMethodName { get; private set; } = "";
        public string DocumentNo { get; private set; } = "";
        public string Remark { get; private set; } = "";
        /// <summary>会员扫码充值支付成功后的渠道交易号（现金充值为空）。</summary>
        public string TransactionNo { get; private set; } = "";

        /// <summary>
        /// Null name, code and phone are stored as empty strings, so later string concatenation and
        /// the empty checks never see null.
        /// </summary>
        public MemberRechargeDialog(Window owner, int memberId, string name, string code, string phone, double balance)
        {
            InitializeComponent();
            Owner = owner;
            _memberId = memberId;
            _memberName = name ?? "";
            _memberCode = code ?? "";
            _memberPhone = phone ?? "";
            _balance = balance;
            BeforeBalance = balance;

            // An empty name is shown as the generic label, but the stored _memberName stays empty
            // for the request subject and the result text.
            TxtMemberName.Text = string.IsNullOrEmpty(_memberName) ? "会员" : _memberName;
            TxtMemberCode.Text = string.IsNullOrEmpty(_memberCode) ? "" : _memberCode;
            TxtMemberPhone.Text = string.IsNullOrEmpty(_memberPhone) ? "" : _memberPhone;
            TxtBalance.Text = _balance.ToString("N2");
            TxtStore.Text = CurrentSession.StoreName;
            TxtTitleStore.Text = CurrentSession.StoreName;
            TxtAmount.Text = "";    // ★ 不预设金额

            // Setting TxtAmount.Text above can raise TextChanged before this timer exists, which
            // is why the TextChanged handler checks it for null.
            _giftTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // The tick stops the timer first, so one pause in typing yields exactly one quote;
            // only the next text change starts it again.
            _giftTimer.Tick += async (s, e) => { _giftTimer.Stop(); await RefreshGiftHintAsync(); };

            // 支付方式改为异步拉取，绝不能阻塞构造
            Loaded += MemberRechargeDialog_Loaded;
        }

        /// <summary>
        /// Any failure fetching or reading methods falls back to building from _payMethods itself.
        /// Clear runs on that same list before AddRange, so the panel ends up with no buttons and
        /// no selection, and confirm then shows the "no methods" warning.
        /// </summary>
        private async void MemberRechargeDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var methodResp = await ApiHelper.GetAsync(
                    "/api/payment-methods?storeId=" + CurrentSession.StoreId + "&userId=" + CurrentSession.UserId, 10000);
                var methods = BuyOrderControl.ReadBackOfficePayMethods(methodResp, false, true);
                BuildPayMethodButtons(methods);
            }
            catch
            {
                BuildPayMethodButtons(_payMethods);
            }
            // Focus moves to the amount box only after the buttons exist, whichever branch ran.
            TxtAmount.Focus();
        }

        /// <summary>
        /// Mirrors the buttons currently in the panel; confirm uses its count to tell "none
        /// configured" apart from "none picked".
        /// </summary>
        private readonly List<IdName> _payMethods = new List<IdName>();

        /// <summary>
        /// Replaces all buttons. Each button's Tag carries its IdName so the click handler and
        /// SelectPayMethod can read the method back without a separate lookup.
        /// </summary>
        private void BuildPayMethodButtons(List<IdName> methods)
        {
            _payMethods.Clear();
            _payMethods.AddRange(methods);
            PayMethodPanel.Children.Clear();
            foreach (var m in methods)
            {
                var btn = new Button
                {
                    Content = m.Name,
                    Tag = m,
                    Style = (Style)FindResource("PayOptionButton")
                };
                btn.Click += PayMethodButton_Click;
                PayMethodPanel.Children.Add(btn);
            }
            // The default is the first method whose name contains the cash word, otherwise the
            // first method; an empty list yields null, which SelectPayMethod accepts and shows
            // every button unselected.
            var def = methods.FirstOrDefault(x => (x.Name ?? "").Contains("现金")) ?? methods.FirstOrDefault();
            SelectPayMethod(def);
        }

        private void PayMethodButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var m = btn.Tag as IdName;
            if (m == null) return;
            SelectPayMethod(m);
        }

        /// <summary>
        /// A button counts as selected only when both Id and Name match. The selected button gets a
        /// fixed green fill with no border, and every other button is reset from theme brushes so a
        /// previous highlight is cleared.
        /// </summary>
        private void SelectPayMethod(IdName m)
        {
            _selectedPay = m;
            foreach (var child in PayMethodPanel.Children)
            {
                var b = child as Button;
                if (b == null) continue;
                var item = b.Tag as IdName;
                if (item == null) continue;
                bool sel = (m != null && item.Id == m.Id && item.Name == m.Name);
                if (sel)
                {
                    b.Background = new SolidColorBrush(Color.FromRgb(5, 150, 105));
                    b.Foreground = Brushes.White;
                    b.BorderThickness = new Thickness(0);
                }
                else
                {
                    b.Background = TryFindBrush("CardBg", Brushes.White);
                    b.Foreground = TryFindBrush("TextPrimary", Brushes.Black);
                    b.BorderBrush = TryFindBrush("InputBorder", Brushes.Gray);
                    b.BorderThickness = new Thickness(1);
                }
            }
        }

        private Brush TryFindBrush(string key, Brush fallback)
        {
            // A missing key or a resource that is not a Brush both give the fallback.
            try { return (TryFindResource(key) as Brush) ?? fallback; } catch { return fallback; }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Handled at window level in the preview phase, so Escape and Enter are caught before the
        /// focused control sees them. Enter confirms from any field, including the remark box, and
        /// passes null sender and args, which the confirm handler never reads.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (!_busy) Close();
            }
            else if (e.Key == Key.Return)
            {
                e.Handled = true;
                BtnConfirm_Click(null, null);
            }
        }

        /// <summary>
        /// Only input aimed at the amount box is filtered. The whole typed chunk is rejected if any
        /// character is not a digit or a half- or full-width point; full-width digits pass here and
        /// are converted later by TryParseAmount.
        /// </summary>
        private void Window_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (e.OriginalSource != TxtAmount) return;
            string text = e.Text ?? "";
            // 拦截非数字：支持全角数字与小数点
            foreach (char c in text)
            {
                if (!(char.IsDigit(c) || c == '.' || c == '．'))
                {
                    e.Handled = true;
                    return;
                }
            }
            // 小数点只能一个
            if (text.Contains(".") || text.Contains("．"))
            {
                // A typed point is refused when the box already holds a half-width '.'.
                if (TxtAmount.Text.Contains(".")) { e.Handled = true; return; }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Setting DialogResult on this modal window closes it.
            DialogResult = false;
        }

        /// <summary>
        /// The button's Tag holds the preset amount. Assigning Text raises TextChanged, so a preset
        /// also triggers the debounced gift quote.
        /// </summary>
        private void QuickAmount_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            TxtAmount.Text = btn.Tag.ToString();
            TxtAmount.CaretIndex = TxtAmount.Text.Length;
            TxtAmount.Focus();
        }

        private void TxtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 防抖：真正的赠送查询在 _giftTimer 里执行
            if (_giftTimer == null) return;
            // Stop then Start restarts the 350 ms countdown on every keystroke.
            _giftTimer.Stop();
            _giftTimer.Start();
        }

        /// <summary>
        /// Hides the hint for an unparsable or non-positive amount, and for a zero quote, which
        /// also covers failed and discarded queries. Example: amount 500 with gift 50 shows 500.00,
        /// 50.00 and a total of 550.00.
        /// </summary>
        private async Task RefreshGiftHintAsync()
        {
            double amount;
            if (!TryParseAmount(TxtAmount.Text, out amount) || amount <= 0)
            {
                GiftPanel.Visibility = Visibility.Collapsed;
                return;
            }
            double gift = await QuoteGiftAsync(amount);
            if (gift <= 0)
            {
                GiftPanel.Visibility = Visibility.Collapsed;
                return;
            }
            TxtGift.Text = string.Format(
                "按充值规则：充 {0:N2} 元送 {1:N2} 元，到账合计 {2:N2} 元（赠送单独记「充值赠送」流水）",
                amount, gift, amount + gift);
            GiftPanel.Visibility = Visibility.Visible;
        }

        private async Task<double> QuoteGiftAsync(double amount)
        {
            // The counter is taken before the await and compared after it. If the user typed again
            // in between, _giftSeq has moved on and this reply is dropped.
            int seq = ++_giftSeq;
            try
            {
                // "0.##" trims trailing zeros, e.g. 200 is sent as "200" and 100.5 as "100.5".
                var text = await ApiHelper.GetAsync("/api/member/recharge-quote?amount=" + amount.ToString("0.##"), 10000);
                if (seq != _giftSeq) return 0; // 输入已变化，丢弃旧查询
                var json = JObject.Parse(text);
                if (json.Value<bool?>("success") == true)
                {
                    var data = json["data"] as JObject;
                    if (data != null) return data.Value<double?>("giftAmount") ?? 0;
                }
            }
            catch
            {
            }
            // Network errors, parse errors, a missing success flag or missing data all give 0,
            // meaning "no gift".
            return 0;
        }

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second Enter or click while a request is still in flight.
            if (_busy) return;

            double amount;
            if (!TryParseAmount(TxtAmount.Text, out amount) || amount <= 0)
            {
                ModernMessageBox.Show("请输入大于 0 的充值金额。", "提示", ModernMessageBox.MsgBoxType.Warning, this);
                TxtAmount.Focus();
                TxtAmount.SelectAll();
                return;
            }

            // The selection is captured once, so clicks on other method buttons during the awaits
            // below cannot change what gets submitted.
            var pay = _selectedPay;
            if (pay == null)
            {
                ModernMessageBox.Show(
                    _payMethods.Count == 0
                        ? "没有可用的充值方式：请先到「付款方式」设置里启用现金等收款方式（停用的方式不会显示）。"
                        : "请选择充值方式。",
                    "提示", ModernMessageBox.MsgBoxType.Warning, this);
                return;
            }

            // Busy is set only after validation, so the early warning returns never leave the
            // dialog locked; the finally block always clears it.
            _busy = true;
            BtnConfirm.IsEnabled = false;
            try
            {
                // 扫码充值必须由「服务端」发起通道收款——客户端绝不能自己向收款通道下单
                // 服务端支持这条接口要 2026.11.11.2；门店没升级就别建单
                if (pay.Name == "扫码付款")
                {
                    // The version is checked before any document is created. On a low version the
                    // handler returns with nothing posted, and finally re-enables the button.
                    string serverVer = await ApiHelper.GetServerVersionAsync(5000);
                    if (ApiHelper.IsVersionLower(serverVer, "2026.11.11.2"))
                    {
                        ModernMessageBox.Show(
                            "门店服务端版本过低（当前 " + (string.IsNullOrEmpty(serverVer) ? "未知" : serverVer) + "），不支持充值扫码收款。\n请先把门店服务端升级到最新版本再充值。\n本次没有创建充值单，顾客不会被扣款。",
                            "需要升级服务端", ModernMessageBox.MsgBoxType.Warning, this);
                        return;
                    }
                }

                // isAudited is sent as true, yet the non-scan path still calls the audit endpoint
                // explicitly below.
                var req = new
                {
                    memberId = _memberId,
                    amount = amount,
                    remark = (TxtRemark.Text ?? "").Trim(),
                    userId = CurrentSession.UserId,
                    userName = CurrentSession.DisplayName,
                    storeId = CurrentSession.StoreId,
                    storeName = CurrentSession.StoreName,
                    payMethodId = pay != null ? pay.Id : 0,
                    payMethodName = pay != null ? pay.Name : "",
                    isAudited = true
                };

                var response = await ApiHelper.PostAsync("/api/balance-adjustments", req);
                var json = Newtonsoft.Json.Linq.JObject.Parse(response);
                if (json.Value<bool?>("success") != true)
                {
                    // The reason is the error field, then the message field, and finally the raw
                    // response text.
                    string reason = (json["error"] ?? json["message"])?.ToString() ?? response;
                    ErrorReportDialog.ShowForError(this, "会员充值保存失败",
                        new InvalidOperationException("服务端返回：" + reason),
                        "可点下方「提交反馈给开发人员」把这条错误发给我们，便于尽快定位。");
                    return;
                }

                // A missing id becomes 0 and a missing document number becomes empty; the scan
                // path checks both.
                int adjustmentId = json.Value<int?>("id") ?? 0;
                string documentNo = (json["documentNo"])?.ToString() ?? "";

                RechargeAmount = amount;
                PayMethodName = pay?.Name ?? "";
                DocumentNo = documentNo;
                Remark = (TxtRemark.Text ?? "").Trim();

                // ====== 扫码收款充值：启动 ScanPayDialog 支付流程 ======
                if (pay != null && pay.Name == "扫码付款")
                {
                    // Without an id and a document number the scan payment cannot be started,
                    // although the document already exists on the server.
                    if (adjustmentId <= 0 || string.IsNullOrEmpty(documentNo))
                    {
                        ModernMessageBox.Show(
                            "充值单已创建，但服务端没有返回单据编号，无法发起扫码收款。\n请到「会员 → 充值/调整单」核对并作废该单。",
                            "提示", ModernMessageBox.MsgBoxType.Warning, this);
                        DialogResult = true;
                        return;
                    }
                    // RunScanPayCheckout sets DialogResult itself; the finally block still runs
                    // afterwards.
                    RunScanPayCheckout(adjustmentId, documentNo, amount);
                    return;
                }

                // 不直接信任创建响应里的 isAudited，必须主动请求审核接口（确保余额真正到账）
                bool audited = false;
                string auditError = "";
                double serverGift = 0;
                double serverBalance = 0;
                // Audit failures are caught here so they turn into the "audit manually" warning
                // instead of the generic error report.
                try
                {
                    var auditReq = new { userId = CurrentSession.UserId, userName = CurrentSession.DisplayName };
                    var auditResp = await ApiHelper.PostAsync(
                        "/api/balance-adjustments/" + adjustmentId + "/audit", auditReq);
                    var auditJson = JObject.Parse(auditResp);
                    audited = auditJson.Value<bool?>("success") == true;
                    if (!audited)
                    {
                        auditError = (auditJson["error"])?.ToString() ?? "";
                    }
                    else
                    {
                        serverGift = auditJson.Value<double?>("giftAmount") ?? 0;
                        serverBalance = auditJson.Value<double?>("newBalance") ?? 0;
                    }
                }
                catch (Exception ex)
                {
                    auditError = ex.Message;
                }

                if (audited)
                {
                    GiftAmount = serverGift;
                    // A server balance of 0 or less is treated as missing. Example: balance 100,
                    // amount 200 and gift 20 give 320 locally.
                    NewBalance = serverBalance > 0 ? serverBalance : _balance + amount + serverGift;
                    var okLines = new List<string>
                    {
                        "充值成功，已到账！",
                        "",
                        "会员：" + _memberName,
                        string.Format("充值金额：{0:N2} 元", amount)
                    };
                    if (GiftAmount > 0)
                        okLines.Add(string.Format("充值赠送：{0:N2} 元", GiftAmount));
                    okLines.Add(string.Format("充值后余额：{0:N2} 元", NewBalance));
                    ModernMessageBox.Show(string.Join("\n", okLines), "充值成功",
                        ModernMessageBox.MsgBoxType.Success, this);
                    DialogResult = true;
                }
                else
                {
                    // 审核失败 → 余额不会到账；告知用户去「会员 → 充值/调整单」手动审核
                    var warnLines = new List<string>
                    {
                        "充值单已创建，但自动到账失败，请到「会员 → 充值/调整单」中手动审核。"
                    };
                    if (!string.IsNullOrEmpty(auditError))
                        warnLines.Add("原因：" + auditError);
                    ModernMessageBox.Show(string.Join("\n", warnLines), "提示",
                        ModernMessageBox.MsgBoxType.Warning, this);
                    // The document exists but is not credited, so the dialog closes with false.
                    DialogResult = false;
                }
            }
            catch (Exception ex)
            {
                // Reached when the version check, the create request or its parsing throws; the
                // dialog stays open so the user can retry.
                ErrorReportDialog.ShowForError(this, "会员充值保存失败", ex,
                    "请先确认服务端已启动、网络正常；仍失败可点下方「提交反馈给开发人员」。");
            }
            finally
            {
                _busy = false;
                BtnConfirm.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows ScanPayDialog modally with two callbacks. payAsync forwards the scanned code to
        /// the server's pay endpoint for this document and returns the parsed reply; cancelDocAsync
        /// deletes the document and reports success, returning false on any exception. The dialog's
        /// final State decides this dialog's result.
        /// </summary>
        private void RunScanPayCheckout(int orderId, string documentNo, double amount)
        {
            // The amount is converted from double to decimal for the payment dialog.
            var dlg = new ScanPayDialog(
                this,
                documentNo: documentNo,
                amount: (decimal)amount,
                subject: "会员充值 · " + _memberName,
                storeId: CurrentSession.StoreId,
                payAsync: async (string authCode) =>
                {
                    // 由服务端向收款通道下单/扣款
                    var body = new JObject
                    {
                        ["authCode"] = authCode,
                        ["operatorId"] = CurrentSession.UserId,
                        ["operatorName"] = CurrentSession.DisplayName
                    };
                    string resp = await ApiHelper.PostAsync(
                        "/api/balance-adjustments/" + orderId + "/pay", body.ToString());
                    return JObject.Parse(resp);
                },
                cancelDocAsync: async () =>
                {
                    try
                    {
                        string resp = await ApiHelper.DeleteAsync(
                            "/api/balance-adjustments/" + orderId, null);
                        return JObject.Parse(resp).Value<bool?>("success") == true;
                    }
                    catch
                    {
                        return false;
                    }
                });
            dlg.ShowDialog();

            if (dlg.State == ScanPayDialog.PayState.Paid)
            {
                GiftAmount = dlg.GiftAmount;
                // Uses the same fallback as the audit path when the reported balance is not
                // positive.
                NewBalance = dlg.NewBalance > 0 ? dlg.NewBalance : _balance + amount + dlg.GiftAmount;
                TransactionNo = dlg.TransactionNo ?? "";
                var okLines = new List<string>
                {
                    "充值成功，已到账！",
                    "",
                    "会员：" + _memberName,
                    string.Format("充值金额：{0:N2} 元", amount)
                };
                if (GiftAmount > 0)
                    okLines.Add(string.Format("充值赠送：{0:N2} 元", GiftAmount));
                okLines.Add(string.Format("充值后余额：{0:N2} 元", NewBalance));
                if (!string.IsNullOrEmpty(dlg.Channel))
                    okLines.Add("收款通道：" + ScanPayChannelName(dlg.Channel));
                if (!string.IsNullOrEmpty(dlg.TransactionNo))
                    okLines.Add("交易号：" + dlg.TransactionNo);
                ModernMessageBox.Show(string.Join("\n", okLines), "充值成功",
                    ModernMessageBox.MsgBoxType.Success, this);
                DialogResult = true;
            }
            else if (dlg.State == ScanPayDialog.PayState.PaidNoCredit)
            {
                // In this state the channel has taken the money but the balance was not credited,
                // so the message tells the operator to audit the document by number and not to
                // charge again.
                ModernMessageBox.Show(
                    "通道已扣款成功，但自动到账失败。\n请到「会员 → 充值/调整单」手动审核该单（单号：" + documentNo + "）。\n切勿重新收款，否则会重复扣款。",
                    "到账未完成", ModernMessageBox.MsgBoxType.Warning, this);
                DialogResult = false;
            }
            else
            {
                // Every other final state closes with false.
                DialogResult = false;
            }
        }

        private static string ScanPayChannelName(string channel)
        {
            // Codes are compared trimmed and lower-cased. The three known codes map to display
            // names, and any other code is shown as received.
            switch ((channel ?? "").Trim().ToLowerInvariant())
            {
                case "sxf": return "随行付";
                case "lakala": return "拉卡拉";
                case "yeepay": return "易宝";
                default: return channel ?? "";
            }
        }
        /// <summary>
        /// Full-width digits become ASCII digits and a full-width point becomes '.'. Spaces, half-
        /// and full-width commas, currency signs and the yuan character are dropped wherever they
        /// appear. Example: "￥１，２００．５元" becomes "1200.5", which parses to 1200.5.
        /// </summary>
        private static bool TryParseAmount(string raw, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // 支持全角数字与逗号、¥
            var sb = new StringBuilder();
            foreach (var ch in raw.Trim())
            {
                if (ch >= '０' && ch <= '９') sb.Append((char)('0' + (ch - '０')));
                else if (ch == '．') sb.Append('.');
                else if (ch == ' ' || ch == ',' || ch == '，' || ch == '￥' || ch == '¥' || ch == '$' || ch == '元')
                {
                    continue;
                }
                else sb.Append(ch);
            }
            // The invariant culture makes '.' the decimal point in every locale. A sign is
            // accepted here, so "-5" parses, and callers reject values of 0 or less.
            return double.TryParse(sb.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// 会员档案下拉列表项（严格按后端字段名）：
    /// 后端返回字段：phone / points / memberCategoryName / discountRate / balance / mid(=Id)
    /// </summary>
    public class MemberSelectItem
    {
        public int Id { get; set; }                    // 后端 mid
        public string Name { get; set; }
        public string Phone { get; set; }
        public string CardNo { get; set; }
        public string MemberCode { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }       // 后端 memberCategoryName
        public double Points { get; set; }             // 后端 points
        public double Balance { get; set; }            // 后端 balance
        public double SpecialBalance { get; set; }
        public double DiscountRate { get; set; }       // 100=无折（与后端保持一致）
        public double PointsPerYuan { get; set; }
        public double PointsToYuan { get; set; }
        public bool HasMemberPrice { get; set; }
        public int MemberPriceLevel { get; set; }
        /// <summary>
        /// Rates below 100 are shown with a percent sign, e.g. 85 becomes "85%"; 100 or more shows
        /// "-".
        /// </summary>
        public string DiscountDisplay => DiscountRate < 100 ? DiscountRate + "%" : "-";
    }
}
