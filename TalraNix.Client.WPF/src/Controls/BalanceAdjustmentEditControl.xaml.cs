/*
 * Provides a form for adjusting a member's stored balance. Picking a member fills cached name,
 * code and balance fields, and the first Loaded fills the store and payment-method lists. Saving
 * posts a balance adjustment to the server. A debounced timer and a sequence counter drive a
 * preview that asks the server for the gift on a positive amount. In auto-audit mode a saved
 * document is audited at once, or, for the scan-pay method, handed to a modal checkout dialog that
 * either credits or deletes it. Results reach the host through OnEditDone and OnRechargeCompleted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class BalanceAdjustmentEditControl : UserControl
    {
        /// <summary>
        /// Host callback for closing the form. It gets true once a document has been created, even
        /// if crediting it failed, and false on cancel, Escape or a scan-pay checkout that ended
        /// without payment.
        /// </summary>
        public Action<bool> OnEditDone;
        private int _selectedMemberId = 0;
        /// <summary>
        /// Balance the member picker reported at selection time. It is used only as the base of a
        /// local estimate when the server returns no positive new balance.
        /// </summary>
        private double _currentBalance = 0;
        /// <summary>
        /// Set only after a credited recharge, either from the server's new balance or from the
        /// estimate current balance + amount + gift.
        /// </summary>
        public double NewBalanceAfterRecharge { get; private set; }
        private readonly bool _autoAudit;   // 会员中心/微信公众号入口时为 true：保存后立即自动到账
        private bool _storePayLoaded;         // 门店/充值方式只在首次加载（同一次 Loaded 不会 Unloaded）时拉一次
        private readonly DispatcherTimer _giftTimer;   // 充值赠送额「防抖」：用户停止输入后再请求服务端
        private int _giftSeq;                           // 赠送额异步请求序号（只采用最新一次的结果）
        private bool _saving;                           // 保存进行中（等待服务端期间不再接受第二次保存）
        /// <summary>
        /// Receives the adjustment amount and the resulting balance after a successful credit.
        /// Exceptions it throws are caught so they cannot stop the form from closing.
        /// </summary>
        public Action<double, double> OnRechargeCompleted;

        /// <summary>
        /// Default construction uses manual mode, where saving only creates the document and does
        /// not audit it.
        /// </summary>
        public BalanceAdjustmentEditControl()
            : this(false)
        {
        }

        private string _selectedMemberName = "";
        private string _selectedMemberCode = "";
        private string _selectedPhone = "";

        public BalanceAdjustmentEditControl(bool autoAudit)
        {
            InitializeComponent();
            _autoAudit = autoAudit;
            // Picker selection changes refresh the cached member fields that saving and the result
            // messages read.
            MfbMember.SelectionChanged += MfbMember_SelectionChanged;
            Loaded += BalanceAdjustmentEditControl_Loaded;

            // 充值赠送额：用户停止输入 350ms 后再走「优惠规则 · 试算接口」
            _giftTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // Each tick stops the timer first, so one pause in typing produces exactly one quote
            // request.
            _giftTimer.Tick += async (s, e) =>
            {
                _giftTimer.Stop();
                await RefreshGiftHintAsync();
            };
            // Escape anywhere inside the control cancels, the same as the cancel button.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                    OnEditDone?.Invoke(false);
            };
        }

        /// <summary>
        /// 从「某张会员卡的余额明细」打开充值时调用：已经知道会员了，就不必他再选一次（本来就选过，再选反而多余、凭空多一步）。
        /// 调用后门店/充值方式照常加载并默认选第一个。
        /// </summary>
        public void PreselectMember(int id, string name, string code, string phone, double balance)
        {
            // Non-positive ids are ignored. Null text arguments become empty strings, and the last
            // two numeric arguments are passed as zero.
            if (id <= 0) return;
            MfbMember.SetSelectedMember(id, name ?? "", "", code ?? "", phone ?? "", balance, 0d, 0d);
        }

        private async void BalanceAdjustmentEditControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag stops a repeated Loaded from fetching the lists again and resetting the
            // user's choices.
            if (_storePayLoaded) return;
            _storePayLoaded = true;

            // 门店下拉：默认选中当前登录账户的门店。
            try
            {
                // Each list has its own try block, so a failed store request still lets payment
                // methods load. An empty combo is tolerated later, because saving only demands a
                // selection when the combo has items.
                var storesJson = await ApiHelper.GetAsync("/api/stores?scope=order", 10000);
                var stores = BuyOrderControl.ReadStores(storesJson, "order", true);
                CmbStore.ItemsSource = stores;
                // Example: if the session store id is 3 and the list holds ids 1 and 3, store 3 is
                // selected; if 3 is absent, the first store is selected.
                var defStore = stores.FirstOrDefault(x => x.Id == CurrentSession.StoreId) ?? stores.FirstOrDefault();
                if (defStore != null) CmbStore.SelectedItem = defStore;
            }
            catch { }

            // 充值方式：与销售开单同源（/api/payment-methods）；不能写死现金。
            try
            {
                var payJson = await ApiHelper.GetAsync("/api/payment-methods", 10000);
                var pays = BuyOrderControl.ReadBackOfficePayMethods(payJson, false, false);
                CmbPayMethod.ItemsSource = pays;
                // Preselecting the first method means a quick save always has a payment method
                // whenever any exist.
                if (pays.Count > 0) CmbPayMethod.SelectedIndex = 0;
            }
            catch { }
        }

        private void MfbMember_SelectionChanged()
        {
            _selectedMemberId = MfbMember.SelectedMemberId;
            _selectedMemberName = MfbMember.SelectedMemberName;
            // The card number takes precedence over the member code when present. The value is
            // used only for display.
            _selectedMemberCode = !string.IsNullOrEmpty(MfbMember.SelectedMemberCardNo)
                ? MfbMember.SelectedMemberCardNo
                : MfbMember.SelectedMemberCode;
            _selectedPhone = MfbMember.SelectedPhone;
            _currentBalance = MfbMember.SelectedBalance;

            MemberName.Text = string.IsNullOrEmpty(_selectedMemberName) ? "-" : _selectedMemberName;
            MemberCode.Text = string.IsNullOrEmpty(_selectedMemberCode) ? "-" : _selectedMemberCode;
            // A zero id means no member is selected, so the balance shows a dash instead of 0.00.
            CurrentBalance.Text = _selectedMemberId > 0 ? $"{_currentBalance:N2} 元" : "-";
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
{
            // Blocks a second click or Enter while the first save is still waiting for the server.
            if (_saving) return;
            if (_selectedMemberId == 0)
    {
                MessageBox.Show("请选择会员！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
    }

    // 充值金额可以带小数（如 100.50）；正数=充值，负数=扣款。
    if (!TryParseAmount(AdjustmentAmount.Text, out double amount) || amount == 0)
            {
                // Zero is rejected along with unparsable text, because a zero adjustment would
                // change nothing.
                MessageBox.Show("请输入有效的调整金额（可填小数，例如 100 或 100.50；正数增加、负数减少）。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                AdjustmentAmount.Focus();
                AdjustmentAmount.SelectAll();
                return;
    }

    double adjustment = amount;
    // The flag is set only after validation, so the early returns above need no reset. From here
    // on, the finally block clears it on every exit, including the store and payment returns
    // below.
    _saving = true;
    try
            {
                // 充值门店 / 充值方式（会员中心入口：到账要知道钱进了哪家店、哪种支付方式）。
                var pickedStore = CmbStore.SelectedItem as IdName;
                // A missing store blocks saving only when the list has entries. With an empty
                // list, the body falls back to the session store.
                if (pickedStore == null && CmbStore.Items.Count > 0)
                {
                    MessageBox.Show("请选择充值门店！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CmbStore.Focus();
                    return;
                }
                var payMethod = CmbPayMethod.SelectedItem as IdName;
                if (payMethod == null && CmbPayMethod.Items.Count > 0)
                {
                    MessageBox.Show("请选择充值方式！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CmbPayMethod.Focus();
                    return;
                }
                // Scan-pay applies only in auto-audit mode. It is recognised by the exact display
                // name of the payment method, not by its id.
                bool scanPay = _autoAudit && payMethod != null && payMethod.Name == "扫码付款";
                if (scanPay && adjustment < 0)
                {
                    MessageBox.Show("扫码收款只支持正数充值；余额调减请选择现金 / 银行等其他充值方式。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CmbPayMethod.Focus();
                    return;
                }

                // ★ 扫码收款依赖服务端的 /api/balance-adjustments/{id}/pay 接口。
                //    老版本服务端没有这个接口 —— 这种情况下绝不能放行。
                //    先单独取一次版本号，确认过关后再往下保存（避免「单据已建，下一步才发现服务端拒收」的烂尾）。
                if (scanPay)
                {
                    // The version check runs before anything is posted, so a server below the
                    // required version leaves no document behind. An empty version is shown as
                    // unknown.
                    string bgServerVer = await ApiHelper.GetServerVersionAsync(5000);
                    if (ApiHelper.IsVersionLower(bgServerVer, "2026.11.11.2"))
                    {
                        MessageBox.Show(
                            "门店服务端版本过低（当前 " + (string.IsNullOrEmpty(bgServerVer) ? "未知" : bgServerVer) +
                            "），不支持充值扫码收款。\n" +
                            "请先把门店服务端升级到最新版本再充值。\n" +
                            "本次没有创建充值单，顾客不会被扣款。",
                            "需要升级服务端", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // When the combos had no items, the store falls back to the session store and the
                // payment method to id 0 with an empty name.
                var body = new
                {
                    memberId = _selectedMemberId,
                    amount = adjustment,
                    remark = Remark.Text?.Trim() ?? "",
                    operatorId = CurrentSession.UserId,
                    operatorName = CurrentSession.DisplayName,
                    storeId = pickedStore != null ? pickedStore.Id : CurrentSession.StoreId,
                    storeName = pickedStore != null ? pickedStore.Name : CurrentSession.StoreName,
                    payMethodId = payMethod != null ? payMethod.Id : 0,
                    payMethodName = payMethod != null ? payMethod.Name : "",
                    // 正数为充值，否则为余额调减。
                    isRecharge = adjustment > 0,
                };

                // 正数充值先查一次优惠规则（服务端是最终计算方）；失败就按 0 赠送走，绝不阻塞充值本身。
                double pendingGiftAmount = adjustment > 0 ? await QuoteGiftAsync(adjustment) : 0;
                // The gift quoted before posting only feeds the success message. A positive
                // giftAmount from the audit replaces it.
                var result = await ApiHelper.PostAsync("/api/balance-adjustments", body);
                // A reply that is not JSON throws here and lands in the outer catch, which reports
                // the error and leaves the form open.
                var jResult = JObject.Parse(result);
                if (jResult["success"]?.Value<bool>() == true)
                {
                    // A missing id or number defaults to 0 or an empty string. Scan-pay needs both
                    // to address the document and to label the checkout.
                    int newId = jResult["id"]?.Value<int>() ?? 0;
                    string newNo = jResult["documentNo"]?.ToString() ?? "";

                    // ★ 扫码收款：在结算弹窗里扫顾客的付款码。
                    //    单据已经建好了（防重复）：扣到款就走 /pay 记账；顾客取消 / 通道不通 / 超时 → 删掉这张未收到钱的单，绝不记账。
                    if (scanPay)
                    {
                        if (newId <= 0 || string.IsNullOrEmpty(newNo))
                        {
                            MessageBox.Show(
                                "充值单已创建，但服务端没有返回单据编号，无法发起扫码收款。\n" +
                                "请到「会员 → 充值/调整单」核对并作废该单。",
                                "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                            // The form still closes as done, because the document was reported as
                            // created.
                            OnEditDone?.Invoke(true);
                            return;
                        }
                        // The checkout handles the messages and the closing itself, so this path
                        // skips the shared OnEditDone below.
                        RunScanPayCheckout(newId, newNo, adjustment);
                        return;
                    }

                    // 会员中心 / 微信公众号入口：无法「审核」，保存后立即走同一条审核链路自动到账（闭环）。
                    if (_autoAudit)
                    {
                        bool audited = false;
                        string auditError = "";
                        double serverGift = 0, serverBalance = 0;
                        try
                        {
                            var auditBody = new { operatorId = CurrentSession.UserId, operatorName = CurrentSession.DisplayName };
                            // Audit failures, whether a false success flag or an exception, are
                            // collected into auditError instead of being thrown, because the
                            // document already exists and the form should still close normally.
                            var auditResult = await ApiHelper.PostAsync($"/api/balance-adjustments/{newId}/audit", auditBody);
                            var auditJson = JObject.Parse(auditResult);
                            audited = auditJson["success"]?.Value<bool>() == true;
                            if (audited)
                            {
                                serverGift = auditJson.Value<double?>("giftAmount") ?? 0;
                                serverBalance = auditJson.Value<double?>("newBalance") ?? 0;
                            }
                            else
                            {
                                auditError = auditJson["error"]?.ToString() ?? "";
                            }
                        }
                        catch (Exception ex) { auditError = ex.Message; }

                        if (audited)
                        {
                            if (serverGift > 0) pendingGiftAmount = serverGift;
                            // Example: balance 50, amount 100, gift 20 and no positive newBalance
                            // from the server give 170.
                            NewBalanceAfterRecharge = serverBalance > 0 ? serverBalance : _currentBalance + adjustment + pendingGiftAmount;
                            var okLines = new List<string>
                            {
                                "充值成功，已到账！",
                                ""
                            };
                            okLines.Add($"会员：{_selectedMemberName}");
                            okLines.Add($"充值金额：{adjustment:N2} 元");
                            if (pendingGiftAmount > 0) okLines.Add($"充值赠送：{pendingGiftAmount:N2} 元");
                            okLines.Add($"充值后余额：{NewBalanceAfterRecharge:N2} 元");
                            MessageBox.Show(string.Join("\n", okLines), "充值成功", MessageBoxButton.OK, MessageBoxImage.Information);
                            try { OnRechargeCompleted?.Invoke(adjustment, NewBalanceAfterRecharge); } catch { }
                        }
                        else
                        {
                            var failLines = new List<string>
                            {
                                "充值单已创建，但自动到账失败，请到「会员 → 充值/调整单」中手动审核。"
                            };
                            // Both the missing id and the server's reason are appended, so staff
                            // know what to look for when auditing by hand.
                            if (newId <= 0) failLines.Add("（服务端没有返回单据编号）");
                            if (!string.IsNullOrEmpty(auditError)) failLines.Add("原因：" + auditError);
                            MessageBox.Show(string.Join("\n", failLines), "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        MessageBox.Show("保存成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    OnEditDone?.Invoke(true);
                    return;
                }

                {
                    // Any reply without success keeps the form open. The dialog shows the server's
                    // error text, or the raw reply if there is none, so the user can retry.
                    string err = jResult["error"]?.ToString();
                    var owner = Window.GetWindow(this);
                    Dialogs.ErrorReportDialog.ShowForError(owner, "会员充值保存失败",
                        new InvalidOperationException("服务端返回：" + (string.IsNullOrEmpty(err) ? result : err)),
                        "可点下方「提交反馈给开发人员」把这条错误发给我们，便于尽快定位。");
                }
            }
            catch (Exception ex)
            {
                // Network or parse failures also leave the form open; nothing is known about
                // whether a document was created.
                var owner = Window.GetWindow(this);
                Dialogs.ErrorReportDialog.ShowForError(owner, "会员充值保存失败", ex,
                    "请先确认服务端已启动、网络正常；仍失败可点下方「提交反馈给开发人员」。");
            }
            finally
            {
                // Always releases the save guard, including on the early validation returns inside
                // the try block.
                _saving = false;
            }
}

        /// <summary>
        /// 扫码收款：充值单已经建好（未审核），这里开模态结算弹窗拿顾客的付款码。
        /// 扣到款 → /pay 到账；取消 / 没扣到款 → 删除这张还没收到钱的充值单。两种情况都会如实提示，绝不静默放过。
        /// </summary>
        private void RunScanPayCheckout(int orderId, string documentNo, double amount)
        {
            // 收款门店用所选的充值门店；没有就退回当前登录门店。
            int payStoreId = CurrentSession.StoreId;
            // Only a picked store with a positive id overrides the session store as the store that
            // receives the payment.
            var pickedStore = CmbStore.SelectedItem as IdName;
            if (pickedStore != null && pickedStore.Id > 0) payStoreId = pickedStore.Id;

            // The dialog gets two callbacks. One posts the customer's auth code to this document's
            // pay endpoint and returns the parsed reply. The other deletes the unpaid document and
            // reports true only when the server confirms success; any exception counts as false.
            var dlg = new Dialogs.ScanPayDialog(
                Window.GetWindow(this),
                documentNo,
                (decimal)amount,
                "会员充值 · " + _selectedMemberName,
                payStoreId,
                async (authCode) =>
                {
                    var payBody = new JObject
                    {
                        ["authCode"] = authCode,
                        ["operatorId"] = CurrentSession.UserId,
                        ["operatorName"] = CurrentSession.DisplayName
                    };
                    var json = await ApiHelper.PostAsync(
                        $"/api/balance-adjustments/{orderId}/pay", payBody.ToString());
                    return JObject.Parse(json);
                },
                async () =>
                {
                    try
                    {
                        var resp = await ApiHelper.DeleteAsync($"/api/balance-adjustments/{orderId}", null);
                        var jr = JObject.Parse(resp);
                        return jr.Value<bool?>("success") == true;
                    }
                    catch
                    {
                        return false;
                    }
                });

            // ShowDialog blocks until the dialog closes, so State and the result properties read
            // below are final.
            dlg.ShowDialog();

            if (dlg.State == Dialogs.ScanPayDialog.PayState.Paid)
            {
                double gift = dlg.GiftAmount;
                // Uses the same fallback formula as the auto-audit path when the dialog reports no
                // positive balance.
                NewBalanceAfterRecharge = dlg.NewBalance > 0 ? dlg.NewBalance : _currentBalance + amount + gift;
                var lines = new List<string> { "充值成功，已到账！", "" };
                lines.Add($"会员：{_selectedMemberName}");
                lines.Add($"充值金额：{amount:N2} 元");
                if (gift > 0) lines.Add($"充值赠送：{gift:N2} 元");
                lines.Add($"充值后余额：{NewBalanceAfterRecharge:N2} 元");
                // Channel and transaction number are added only when the dialog supplied them; the
                // channel code is turned into a readable name.
                if (!string.IsNullOrEmpty(dlg.Channel)) lines.Add("收款通道：" + ScanPayChannelName(dlg.Channel));
                if (!string.IsNullOrEmpty(dlg.TransactionNo)) lines.Add("交易号：" + dlg.TransactionNo);
                MessageBox.Show(string.Join("\n", lines), "充值成功", MessageBoxButton.OK, MessageBoxImage.Information);
                try { OnRechargeCompleted?.Invoke(amount, NewBalanceAfterRecharge); } catch { }
                OnEditDone?.Invoke(true);
                return;
            }

            // The payment was taken but not credited. The form closes as done and warns staff not
            // to collect again, giving the document number for a manual audit.
            if (dlg.State == Dialogs.ScanPayDialog.PayState.PaidNoCredit)
            {
                MessageBox.Show(
                    "通道已扣款成功，但自动到账失败。\n" +
                    "请到「会员 → 充值/调整单」手动审核该单（单号：" + documentNo + "）。\n" +
                    "切勿重新收款，否则会重复扣款。",
                    "到账未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
                OnEditDone?.Invoke(true);
                return;
            }

            // Every other dialog state closes the form as not done.
            OnEditDone?.Invoke(false);
        }

        private static string ScanPayChannelName(string channel)
        {
            // The code is trimmed and lower-cased before matching. Unknown codes come back
            // unchanged and null becomes an empty string.
            switch ((channel ?? "").Trim().ToLowerInvariant())
            {
                case "sxf": return "随行付";
                case "lakala": return "拉卡拉";
                case "yeepay": return "易宝";
                default: return channel ?? "";
            }
        }

        /// <summary>把用户输入的金额解析成数字（容许小数）。接受中英文逗号、￥/¥、中英文句点、负号，等。</summary>
        private static bool TryParseAmount(string raw, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var sb = new System.Text.StringBuilder();
            string s = raw.Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Full-width digits are mapped by their offset from full-width zero, so full-width
                // 5 becomes '5'. The full-width period and dash-like characters become their ASCII
                // forms. Spaces, commas, currency signs and the yuan character are dropped.
                if (c >= '０' && c <= '９') sb.Append((char)('0' + (c - '０')));
                else if (c == '．') sb.Append('.');
                else if (c == '－' || c == '—') sb.Append('-');
                else if (c == ' ' || c == ',' || c == '，' || c == '￥' || c == '¥' || c == '$' || c == '元') continue;
                else sb.Append(c);
            }
            // The invariant culture reads '.' as the decimal point and accepts a leading sign.
            // Example: '￥1,000.50' is cleaned to '1000.50' and parsed as 1000.5; any letters left
            // in the text make parsing fail.
            return double.TryParse(sb.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>充值金额框里回车 = 直接保存（和「保存」按钮完全等价）。</summary>
        private void AdjustmentAmount_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled keeps Enter from reaching other handlers. Passing null event
            // args is fine because the save handler never reads them.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            BtnSave_Click(sender, null);
        }

        /// <summary>充值金额变化时（防抖 350ms）重算「本次充值赠送」提示 —— 服务端按「优惠规则 · 充值规则」试算，只是前端展示。</summary>
        private void AdjustmentAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null check covers text events raised while InitializeComponent runs, before the
            // timer has been created.
            if (_giftTimer == null) return;
            // Stopping and restarting resets the 350 ms countdown, so only the last keystroke in a
            // burst leads to a quote.
            _giftTimer.Stop();
            _giftTimer.Start();
        }

        private async void AdjustmentAmount_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Leaving the box quotes immediately and cancels any pending tick, so the hint is
                // current before the user moves on to save.
                if (_giftTimer != null) _giftTimer.Stop();
                await RefreshGiftHintAsync();
            }
            catch
            {
                // 测算只是展示提示，任何异常（网络/解析/对象未就绪）都不能影响充值本身，忽略即可
            }
        }

        private async System.Threading.Tasks.Task RefreshGiftHintAsync()
        {
            // A non-positive or unparsable amount hides the hint without calling the server.
            if (!TryParseAmount(AdjustmentAmount.Text, out double amount) || amount <= 0)
            {
                GiftHintPanel.Visibility = Visibility.Collapsed;
                return;
            }
            double gift = await QuoteGiftAsync(amount);
            if (gift <= 0)
            {
                GiftHintPanel.Visibility = Visibility.Collapsed;
                return;
            }
            // Example: amount 100 with a gift of 20 shows a total of 120.00.
            GiftHint.Text = $"按充值规则：充 {amount:0.00} 元送 {gift:0.00} 元，充值后到账合计 {amount + gift:0.00} 元（赠送单独记「充值赠送」流水）";
            GiftHintPanel.Visibility = Visibility.Visible;
        }

        /// <summary>返回本次充值赠送额；任何异常一律按 0（不影响充值主流程）。用 _giftSeq 让較早发出的试算结果不会覆盖较新的。</summary>
        private async System.Threading.Tasks.Task<double> QuoteGiftAsync(double amount)
        {
            // Every call takes a new sequence number. A reply that arrives after a newer call has
            // started is discarded as 0.
            int seq = ++_giftSeq;
            try
            {
                // The 0.## format drops trailing zeros, so 100.00 is sent as 100.
                var resp = await ApiHelper.GetAsync($"/api/member/recharge-quote?amount={amount:0.##}", 10000);
                if (seq != _giftSeq) return 0; // 已有更新的请求在跑，这个结果直接作废
                var j = JObject.Parse(resp);
                // A gift is returned only when the reply has a success flag and a data object;
                // anything else falls through to 0.
                if (j.Value<bool?>("success") == true && j["data"] is JObject d)
                    return d.Value<double?>("giftAmount") ?? 0;
            }
            catch
            {
                // 优惠规则试算只是展示用的建议，失败就先按 0 赠送走，不阻塞充值
            }
            return 0;
        }

/// <summary>
/// Closes without saving and reports false to the host.
/// </summary>
private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            OnEditDone?.Invoke(false);
        }

        /// <summary>
        /// Accepts the theme flag and makes no changes.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
