/*
 * Drives one scan-to-pay attempt from a single Pay call through a one-second countdown timer that
 * also polls the channel on every second tick. The Pay call and each poll both feed
 * ApplyResultAsync, which completes the sale, keeps waiting, or fails. The flags scanBusy,
 * payConfirmed and uncertain are shared by every handler and decide which actions are still
 * allowed. Retry resets them and issues a new order number. Closing goes through the closeWindow
 * delegate and asks for confirmation while a charge may be pending.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl
    {
        /// <summary>
        /// 扫码收款窗口（DoYeepayPay 建立）的状态与事件处理：
        /// 扫付款码 → 经易宝通道直连收款（ScanPayLocalService）→ 倒计时内每 2 秒查询一次结果；
        /// 收款成功后保存订单（离线时入本机队列）、联网时回写订单支付状态、打印小票并清空购物车；
        /// 失败可重新扫码，结果不明时提示先核对再重收。
        /// </summary>
        internal sealed class YeepayScanState
        {
            /// <summary>
            /// Cashier control that saves the paid order, prints and clears the cart once payment
            /// is confirmed.
            /// </summary>
            public CashierControl owner;
            /// <summary>
            /// Order body handed to SavePaidScanOrderAsync; its changeAmount is also read for the
            /// combined-payment receipt.
            /// </summary>
            public JObject orderToSave;
            public decimal amount;
            /// <summary>
            /// Recreated by every StartCountdown and stopped by every path that ends an attempt.
            /// </summary>
            public DispatcherTimer countdownTimer;

            /// <summary>
            /// Window and controls built by the caller; the handlers here only toggle their text,
            /// colours and visibility.
            /// </summary>
            public Window scanWin;
            public TextBlock orderText;
            public TextBlock statusIcon;
            public TextBlock statusText;
            public TextBlock countdownText;
            public TextBlock countdownLabel;
            public StackPanel inputPanel;
            public StackPanel resultPanel;
            public TextBox txtAuthCode;
            public Button btnPay;
            public Button btnRetry;
            public Button btnComplete;

            /// <summary>
            /// Supplied by the caller and used by Complete, Cancel and Close to shut the window.
            /// </summary>
            public Action closeWindow;
            /// <summary>
            /// Order number sent to the channel; RetryButton_Click replaces it so a new attempt
            /// never reuses a rejected number.
            /// </summary>
            public string payOrderNo;
            /// <summary>一笔收款已发起、结果未定</summary>
            public bool scanBusy;
            /// <summary>通道已确认收款</summary>
            public bool payConfirmed;
            /// <summary>
            /// Set by the caller before the first scan, then decremented once per tick.
            /// </summary>
            public int remainingSeconds;

            private int countdownStart;         // 倒计时初值：取 DoYeepayPay 给的 remainingSeconds
            private string tradeNo = "";        // 通道流水号，查询时优先使用
            private bool uncertain;             // 超时等原因没确认到结果
            /// <summary>
            /// True while a poll is in flight, so a slow query is never overlapped by the next
            /// tick.
            /// </summary>
            private bool queryBusy;

            public void ScanWindow_Loaded(object sender, RoutedEventArgs e)
            {
                // Puts the caret in the code box so the scanner's input lands there as soon as the
                // window opens.
                txtAuthCode.Focus();
            }

            /// <summary>扫码枪以回车结束输入：回车即发起收款</summary>
            public void AuthCode_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Return) return;
                // Marks Enter as handled so it is not also processed as a key press elsewhere in
                // the window.
                e.Handled = true;
                PayButton_Click(sender, e);
            }

            public async void PayButton_Click(object sender, RoutedEventArgs e)
            {
                // Ignores the scanner's Enter while an attempt is in flight or after payment is
                // confirmed, so one code cannot be charged twice.
                if (scanBusy || payConfirmed) return;

                string authCode = (txtAuthCode.Text ?? "").Trim();
                // 先清空，被拒的/重复扫的码不会拼到下一次
                txtAuthCode.Text = "";
                if (string.IsNullOrEmpty(authCode))
                {
                    ModernMessageBox.Show("请扫描用户付款码", "提示", ModernMessageBox.MsgBoxType.Info, scanWin);
                    txtAuthCode.Focus();
                    return;
                }
                // 付款码为 16-32 位数字；两次扫码叠在一起会超长或夹杂其它字符
                if (authCode.Length < 16 || authCode.Length > 32 || !authCode.All(char.IsDigit))
                {
                    ModernMessageBox.Show("这不是顾客付款码，或扫了两次叠在一起。请让顾客刷新付款码，只扫一次。", "提示",
                        ModernMessageBox.MsgBoxType.Info, scanWin);
                    txtAuthCode.Focus();
                    return;
                }

                // Marks the attempt as pending before the request goes out, so repeated Enters and
                // the close button see it as in flight.
                scanBusy = true;
                uncertain = false;
                btnPay.IsEnabled = false;
                inputPanel.Visibility = Visibility.Collapsed;
                resultPanel.Visibility = Visibility.Visible;
                statusIcon.Text = "⏳";
                statusText.Text = "正在等待支付...";
                statusText.Foreground = ColorBrush("#3B82F6");
                countdownText.Visibility = Visibility.Visible;
                countdownText.Foreground = ColorBrush("#3B82F6");
                countdownLabel.Text = "秒后超时";
                countdownLabel.Foreground = Themes.ThemeManager.Brush("TextSecondary");
                btnComplete.Visibility = Visibility.Collapsed;
                btnRetry.Visibility = Visibility.Collapsed;
                // The timer starts before the Pay call returns, so polling and the timeout also
                // cover a Pay call that hangs.
                StartCountdown();

                // 通道商户号联网时由加载付款方式的 resolve 回复填入，否则取本机缓存（交换数据时同步）
                if (!ScanPayLocalService.Configured)
                    OfflineSyncService.LoadScanPayConfigIntoLocalService();
                // The background call uses values captured here, so a later retry that replaces
                // payOrderNo cannot change what this call sends.
                string orderNo = payOrderNo;
                decimal payAmount = amount;
                JObject result = await Task.Run(() => ScanPayLocalService.Pay(orderNo, payAmount, authCode));
                await ApplyResultAsync(result, true);
            }

            /// <summary>
            /// Restarts the countdown from the same initial value on every attempt.
            /// </summary>
            private void StartCountdown()
            {
                countdownTimer?.Stop();
                // countdownStart is captured only once, from the caller's remainingSeconds,
                // because remainingSeconds itself is consumed by the ticks. For example, a start
                // of 60 gives 60 again after a retry.
                if (countdownStart <= 0) countdownStart = remainingSeconds;
                remainingSeconds = countdownStart;
                countdownText.Text = remainingSeconds.ToString();
                countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                countdownTimer.Tick += CountdownTimer_Tick;
                countdownTimer.Start();
            }

            private async void CountdownTimer_Tick(object sender, EventArgs e)
            {
                // The timer stops itself once the attempt has ended by any route, such as failure,
                // success or the window closing.
                if (!scanBusy || payConfirmed)
                {
                    countdownTimer?.Stop();
                    return;
                }
                remainingSeconds--;
                countdownText.Text = remainingSeconds.ToString();
                if (remainingSeconds <= 10)
                    countdownText.Foreground = ColorBrush("#EF4444");
                // Reaching zero without a confirmed result is treated as unknown, not failed,
                // because the customer may already have been charged.
                if (remainingSeconds <= 0)
                {
                    countdownTimer.Stop();
                    ShowUncertain("支付超时，没有确认到收款结果。");
                    return;
                }
                // 每 2 秒查一次，上一次查询未返回时跳过
                if (queryBusy || remainingSeconds % 2 != 0) return;
                queryBusy = true;
                try
                {
                    string orderNo = payOrderNo;
                    string uniqueNo = tradeNo;
                    // Queries with the channel trade number once a response has supplied one;
                    // before that tradeNo is empty.
                    JObject q = await Task.Run(() => ScanPayLocalService.Query(orderNo, uniqueNo));
                    await ApplyResultAsync(q, false);
                }
                catch { }
                finally { queryBusy = false; }
            }

            /// <summary>
            /// 收款/查询结果：paySuccess → 完成；paying → 继续轮询；收款被通道明确拒绝 → 失败（未扣款）；
            /// 收款调用本身异常、查询未确认 → 继续查询直到超时（超时按结果不明处理）。
            /// </summary>
            private async Task ApplyResultAsync(JObject result, bool fromPay)
            {
                // Drops results that arrive after the attempt ended. The Pay reply and a poll can
                // both report success, and the first one sets payConfirmed, so the sale completes
                // once.
                if (result == null || !scanBusy || payConfirmed) return;

                string no = result["data"]?.Value<string>("yeepayOrderNo");
                // Keeps the channel trade number for later queries, for the saved order and for
                // the error text shown to the cashier.
                if (!string.IsNullOrEmpty(no)) tradeNo = no;

                if (result.Value<bool?>("paySuccess") == true)
                {
                    await CompletePaidAsync();
                    return;
                }
                if (result.Value<bool?>("paying") == true) return;

                // Only the Pay reply can fail the attempt; a poll that is neither success nor
                // paying just waits for the next tick or the timeout.
                if (!fromPay) return;
                string err = result.Value<string>("errorMsg") ?? "";
                // 收款调用异常时无法断定是否扣款，继续查询
                if (err.StartsWith("本地收款异常")) return;
                ShowFail(err);
            }

            private async Task CompletePaidAsync()
            {
                // Both flags are set before any await, so a competing result arriving during the
                // save is ignored.
                payConfirmed = true;
                scanBusy = false;
                countdownTimer?.Stop();
                statusText.Text = "支付成功，正在保存订单...";
                statusText.Foreground = ColorBrush("#10B981");

                JObject saveResult;
                try
                {
                    // Payment is already taken here, so a save failure must not reopen the scan
                    // input.
                    saveResult = await owner.SavePaidScanOrderAsync(orderToSave, payOrderNo, tradeNo);
                }
                catch (Exception ex)
                {
                    // 已收款但订单没写进去：不能再让收银员重收，组合收款也不再回到结算页
                    owner._comboScanCtx = null;
                    // payConfirmed stays true, so the Pay button remains blocked and the cashier
                    // reconciles using the numbers added to the label below.
                    CashierControl.ShowOrderSaveFailed(ref statusIcon, ref statusText, ref countdownText, ref countdownLabel, ref btnComplete);
                    countdownLabel.Text += "\n订单号：" + payOrderNo + (string.IsNullOrEmpty(tradeNo) ? "" : "  通道流水号：" + tradeNo) + "\n" + ex.Message;
                    return;
                }

                // The order number is taken from the top-level orderNo, then from data.orderNo,
                // then falls back to the number that was charged.
                string orderNo = saveResult?.Value<string>("orderNo") ?? saveResult?["data"]?.Value<string>("orderNo") ?? payOrderNo;
                if (!OfflineMode.IsOffline)
                    await owner.UpdateOrderPayStatus(orderNo, "success", tradeNo);
                // A missing pointsEarned counts as 0.
                decimal pointsEarned = (decimal)(saveResult?.Value<double?>("pointsEarned") ?? 0);

                var ctx = owner._comboScanCtx;
                if (ctx != null)
                {
                    // 组合收款：扫码是其中一笔，余额/专项余额在订单入库后扣减
                    owner._comboScanCtx = null;
                    ctx.PointsEarned = pointsEarned;
                    await owner.DeductComboMemberBalancesAsync(ctx, orderNo);
                    decimal change = orderToSave.Value<decimal?>("changeAmount") ?? 0m;
                    // The print task is not awaited, so the cart is cleared and success is shown
                    // without waiting for the printer.
                    _ = owner.PrintReceiptAndOpenCashDrawer(ctx.PrintCart, orderNo, ctx.TotalAmount, ctx.ActualAmount,
                        ctx.Rounding, ctx.Discount, ctx.CashReceived, change, "mixed", ctx.Entries, ctx.PointsEarned);
                }
                else
                {
                    owner.PrintScanSaleReceipt(orderNo, amount, pointsEarned);
                }
                // The cart is cleared on both the combined and the single-payment paths after the
                // sale is saved.
                owner.ClearCartAfterPaidSale();
                owner.ShowPaySuccess(ref statusIcon, ref statusText, ref countdownText, ref countdownLabel, ref btnComplete);
                btnComplete.Focus();
            }

            /// <summary>通道明确返回失败或收款根本没发出：未扣款，可重新扫码</summary>
            private void ShowFail(string errMsg)
            {
                // uncertain stays false here, so Retry does not ask for confirmation and closing
                // does not warn.
                scanBusy = false;
                countdownTimer?.Stop();
                statusIcon.Text = "❌";
                statusText.Text = "支付失败";
                statusText.Foreground = ColorBrush("#EF4444");
                countdownText.Visibility = Visibility.Collapsed;
                // An empty error still shows that no charge was taken.
                countdownLabel.Text = string.IsNullOrEmpty(errMsg) ? "交易失败，未扣款" : (errMsg + "（未扣款，可重新支付）");
                countdownLabel.Foreground = Themes.ThemeManager.Brush("TextSecondary");
                btnRetry.Content = "重新支付";
                btnRetry.Visibility = Visibility.Visible;
                btnComplete.Visibility = Visibility.Collapsed;
            }

            /// <summary>没确认到结果：钱可能已扣，提示先核对</summary>
            private void ShowUncertain(string errMsg)
            {
                scanBusy = false;
                // Setting uncertain makes both Retry and closing ask for confirmation first, and
                // the flag stays set until a retry clears it.
                uncertain = true;
                countdownTimer?.Stop();
                statusIcon.Text = "⚠️";
                statusText.Text = "结果待确认";
                statusText.Foreground = ColorBrush("#F59E0B");
                countdownText.Visibility = Visibility.Collapsed;
                countdownLabel.Text = errMsg + "请先到顾客手机或收款账单核对是否已扣款，切勿直接重新收款。";
                countdownLabel.Foreground = Themes.ThemeManager.Brush("TextSecondary");
                btnRetry.Content = "核对后重新支付";
                btnRetry.Visibility = Visibility.Visible;
                btnComplete.Visibility = Visibility.Collapsed;
            }

            public void RetryButton_Click(object sender, RoutedEventArgs e)
            {
                // After a failure the retry goes straight through; after an unknown result it
                // needs a Yes in the confirmation box.
                if (uncertain && ModernMessageBox.ShowYesNo(
                        "请先在顾客手机 / 收款账单上核对这笔钱是否已扣款。\n确认未扣款才可以重新收款，否则会造成重复收款。\n\n确定重新收款吗？",
                        "核对确认", ModernMessageBox.MsgBoxType.Warning, scanWin) != true)
                    return;
                countdownTimer?.Stop();
                uncertain = false;
                scanBusy = false;
                // 换新单号重新收款：上一笔在通道里已有记录，同号会被拒
                payOrderNo = CashierControl.GenerateOrderNo();
                // Shows the new number so it matches what the next attempt will send.
                orderText.Text = "订单号：" + payOrderNo;
                btnPay.IsEnabled = true;
                resultPanel.Visibility = Visibility.Collapsed;
                inputPanel.Visibility = Visibility.Visible;
                txtAuthCode.Text = "";
                txtAuthCode.Focus();
            }

            public void CompleteButton_Click(object sender, RoutedEventArgs e)
            {
                closeWindow();
            }

            public void CancelButton_Click(object sender, RoutedEventArgs e)
            {
                TryClose();
            }

            public void CloseButton_Click(object sender, RoutedEventArgs e)
            {
                TryClose();
            }

            /// <summary>收款在途或结果不明时关闭要确认：关窗不会撤销已发起的扣款</summary>
            private void TryClose()
            {
                // A confirmed payment or a plain failure closes without asking; a pending attempt,
                // or an unknown result that has not been retried, needs a Yes.
                if ((scanBusy && !payConfirmed) || uncertain)
                {
                    if (ModernMessageBox.ShowYesNo(
                            "这笔收款还没有确认结果，关闭窗口不会撤销已经发起的扣款。\n请先在顾客手机或收款账单上核对是否已扣款（订单号 " + payOrderNo + "）。\n\n确定关闭吗？",
                            "核对确认", ModernMessageBox.MsgBoxType.Warning, scanWin) != true)
                        return;
                }
                closeWindow();
            }

            public void CloseScanWindow()
            {
                // Setting scanBusy false makes ApplyResultAsync ignore any Pay or query reply that
                // arrives after the window is closed.
                countdownTimer?.Stop();
                scanBusy = false;
                // Exceptions from Close are swallowed.
                try { scanWin.Close(); } catch { }
            }

            private static SolidColorBrush ColorBrush(string hex)
            {
                // Parses a "#RRGGBB" string into a new brush on each call.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
        }
    }
}
