/*
 * Collects payments against one replenishment order. The window shows the order amount, the paid
 * total and the unpaid total. Once the window has loaded, it fetches the active payment methods
 * and the order's payment records from the backend. The user can then post a new payment or revoke
 * an existing one. _paid starts from the caller's value and is replaced by the sum of the loaded
 * records, and every successful pay or revoke reloads those records so the totals follow the
 * server. PaySucceeded tells the caller whether anything changed on the server while the window
 * was open.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 补货单付款面板（全款/部分收款/余款在这里收）。
    /// 真付款走后端 POST /api/replenish/orders/{id}/pay。
    /// </summary>
    public partial class ReplenishPayDialog : Window
    {
        private readonly int _orderId;
        private readonly string _orderNo;
        private readonly decimal _orderAmount;
        /// <summary>
        /// The only mutable amount. The constructor sets it and LoadPayments overwrites it, and
        /// both the unpaid display and the overpayment check in BtnPay_Click read it.
        /// </summary>
        private decimal _paid;
        /// <summary>
        /// Bound once as GridPayments.ItemsSource, so LoadPayments clears and refills this same
        /// instance rather than replacing it.
        /// </summary>
        private readonly ObservableCollection<ReplenishPaymentRow> _payments = new ObservableCollection<ReplenishPaymentRow>();

        /// <summary>本次面板内是否产生了成功的付款（供调用方刷新列表/打印凭证）</summary>
        public bool PaySucceeded { get; private set; }

        /// <param name="paidAmount">已付金额</param>
        public ReplenishPayDialog(int orderId, string orderNo, string storeName, decimal orderAmount, decimal paidAmount)
        {
            InitializeComponent();
            _orderId = orderId;
            _orderNo = orderNo ?? "";
            _orderAmount = orderAmount;
            _paid = paidAmount;

            TxtTitle.Text = "补货单 " + _orderNo;
            TxtSub.Text = "门店：" + storeName;
            GridPayments.ItemsSource = _payments;
            // The figures are shown immediately from the caller's amounts and are corrected once
            // the payment records arrive.
            RefreshAmounts();

            Loaded += async (s, e) =>
            {
                // Methods load before payments, and both start only after the window has loaded.
                await LoadMethods();
                await LoadPayments();
            };
        }

        private void RefreshAmounts()
        {
            TxtAmount.Text = _orderAmount.ToString("N2");
            TxtPaid.Text = _paid.ToString("N2");
            decimal unpaid = _orderAmount - _paid;
            // Unpaid is clamped at zero, so an overpaid order shows 0.00 rather than a negative
            // balance.
            if (unpaid < 0) unpaid = 0;
            TxtUnpaid.Text = unpaid.ToString("N2");
            // 未手工输入时自动把本次付款金额预填为"待付金额"
            if (string.IsNullOrWhiteSpace(TxtPayAmount.Text) && unpaid > 0)
            {
                // Example: an order of 100 with 30 paid gives unpaid 70, and the box gets "70";
                // with 29.5 paid it gets "70.5". An amount the user has already typed is kept, and
                // nothing is filled in once the order is fully paid.
                TxtPayAmount.Text = unpaid.ToString("0.##");
            }
        }

        #region 数据加载

        private async System.Threading.Tasks.Task LoadMethods()
        {
            try
            {
                // A request or parse failure falls into the catch below and leaves the combo box
                // with no items, so BtnPay_Click will ask for a method and refuse to pay.
                var res = JObject.Parse(await ApiHelper.GetAsync("/api/payment-methods"));
                var list = new System.Collections.Generic.List<PaymentMethodItem>();
                var data = res["data"] as JArray;
                if (data != null)
                {
                    foreach (var m in data)
                    {
                        // Methods whose status reads as 0 are left out of the list.
                        if (ApiHelper.SafeGetInt(m["status"]) == 0) continue;
                        list.Add(new PaymentMethodItem
                        {
                            Id = ApiHelper.SafeGetInt(m["id"]),
                            Name = m["name"]?.ToString() ?? "",
                            Code = m["code"]?.ToString() ?? ""
                        });
                    }
                }
                CmbMethod.ItemsSource = list;
                // The first remaining method is preselected; an empty list leaves nothing
                // selected.
                if (list.Count > 0)
                    CmbMethod.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载付款方式失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async System.Threading.Tasks.Task LoadPayments()
        {
            try
            {
                var json = await ApiHelper.GetAsync($"/api/replenish/payments?orderId={_orderId}");
                var res = JObject.Parse(json);
                // A response with success false stops here, leaving the current rows, _paid and
                // the displayed totals unchanged.
                if (!res.Value<bool>("success"))
                {
                    MessageBox.Show("加载付款记录失败：" + (res.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _payments.Clear();
                decimal total = 0m;
                var data = res["data"] as JArray;
                if (data != null)
                {
                    foreach (var r in data)
                    {
                        // A missing or null payAmount counts as 0 in both the row and the running
                        // total.
                        var row = new ReplenishPaymentRow
                        {
                            Id = ApiHelper.SafeGetInt(r["id"]),
                            OrderNo = r["orderNo"]?.ToString() ?? "",
                            PayName = r["payName"]?.ToString() ?? "",
                            Amount = r["payAmount"]?.Value<decimal?>() ?? 0m,
                            CreatedBy = r["createdBy"]?.ToString() ?? "",
                            CreatedAt = r["createdAt"]?.ToString() ?? "",
                            Remark = r["remark"]?.ToString() ?? "",
                            Src = r["src"]?.ToString() ?? "",
                            CanDelete = r["canDelete"]?.Value<bool>() ?? false
                        };
                        _payments.Add(row);
                        total += row.Amount;
                    }
                }
                // 以付款记录汇总覆盖已付（同步）
                if (total > 0m || _payments.Count > 0 || PaySucceeded)
                    _paid = total;
                // The condition above replaces _paid with the record total only when there is at
                // least one record or a pay or revoke succeeded in this window. With no records
                // and no change, the caller's paidAmount stays on screen. After the last record is
                // revoked, PaySucceeded lets _paid drop to 0.
                RefreshAmounts();
                LblPaySummary.Text = $"共 {_payments.Count} 笔，合计 {total:N2}";
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载付款记录失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 付款面板

        private async void BtnPay_Click(object sender, RoutedEventArgs e)
        {
            var method = CmbMethod.SelectedItem as PaymentMethodItem;
            if (method == null)
            {
                MessageBox.Show("请选择付款方式", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            decimal amount;
            // Empty, non-numeric, zero or negative input is rejected before any request is sent;
            // parsing follows the current culture's number format.
            if (!decimal.TryParse((TxtPayAmount.Text ?? "").Trim(), out amount) || amount <= 0)
            {
                MessageBox.Show("请输入大于 0 的付款金额", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtPayAmount.Focus();
                return;
            }
            // 前端即时校验：付款金额不超过待付金额（订单金额为 0 时不校验）
            decimal unpaid = _orderAmount - _paid;
            // The 0.005 margin absorbs rounding: with 70 unpaid, an amount of 70.004 passes while
            // 70.01 is rejected. When the order amount is 0 or less, no upper cap applies.
            if (_orderAmount > 0 && amount > unpaid + 0.005m)
            {
                MessageBox.Show($"付款金额不能超过待付金额 {unpaid:N2}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The button stays disabled while the request is in flight, and the finally block
                // re-enables it whether the request succeeds, fails or throws.
                BtnPay.IsEnabled = false;
                // The body carries a single payment line (method id, method code and amount), the
                // trimmed remark, and the session display name as operator.
                var dto = new
                {
                    lines = new[]
                    {
                        new { methodId = method.Id, methodCode = method.Code, amount = amount }
                    },
                    remark = (TxtRemark.Text ?? "").Trim(),
                    operatorName = CurrentSession.DisplayName
                };
                var json = await ApiHelper.PostAsync($"/api/replenish/orders/{_orderId}/pay", JsonConvert.SerializeObject(dto));
                var res = JObject.Parse(json);
                if (res.Value<bool>("success"))
                {
                    // Set before the reload so that LoadPayments lets the record total replace
                    // _paid.
                    PaySucceeded = true;
                    MessageBox.Show("付款成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Clearing the amount box lets RefreshAmounts, which runs inside LoadPayments,
                    // prefill the new unpaid balance.
                    TxtPayAmount.Text = "";
                    TxtRemark.Text = "";
                    await LoadPayments();
                }
                else
                {
                    // The server's error field is preferred, then its message field, then a
                    // generic fallback.
                    MessageBox.Show("付款失败：" + (res.Value<string>("error") ?? res.Value<string>("message") ?? "未知错误"),
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("付款失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnPay.IsEnabled = true;
            }
        }

        #endregion

        #region 付款记录

        private async void BtnRefreshPayments_Click(object sender, RoutedEventArgs e)
        {
            await LoadPayments();
        }

        private async void BtnRevoke_Click(object sender, RoutedEventArgs e)
        {
            var row = GridPayments.SelectedItem as ReplenishPaymentRow;
            if (row == null)
            {
                MessageBox.Show("请先选中一条付款记录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // CanDelete is decided by the server for each record; rows marked false are refused
            // here, before any confirmation prompt.
            if (!row.CanDelete)
            {
                MessageBox.Show("历史付款记录不可撤销（仅支持撤销本系统登记的付款）", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show($"确定撤销这笔付款（{row.Amount:N2} 元）？",
                "确认撤销", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // Deletion targets a single record by its id, not the whole order.
                var json = await ApiHelper.DeleteAsync($"/api/replenish/payments/{row.Id}");
                var res = JObject.Parse(json);
                if (res.Value<bool>("success"))
                {
                    // A revoke counts as a change, so the caller refreshes and the reload applies
                    // the new total even when no records remain.
                    PaySucceeded = true;
                    await LoadPayments();
                }
                else
                {
                    MessageBox.Show("撤销失败：" + (res.Value<string>("error") ?? res.Value<string>("message") ?? "未知错误"),
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("撤销失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }

    /// <summary>付款方式项（下拉绑定用）</summary>
    public class PaymentMethodItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Text shown in the method combo box: the name alone, or the name followed by the code in
        /// parentheses, so name A with code X gives "A (X)".
        /// </summary>
        public string Display => Name + (string.IsNullOrEmpty(Code) ? "" : " (" + Code + ")");
    }

    /// <summary>补货单付款记录行（绑定付款记录表格）</summary>
    public class ReplenishPaymentRow
    {
        public int Id { get; set; }
        public string OrderNo { get; set; }
        public string PayName { get; set; }
        public decimal Amount { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }
        public string Remark { get; set; }
        public string Src { get; set; }
        public bool CanDelete { get; set; }
        public string AmountText => Amount.ToString("N2");
        /// <summary>
        /// Only Src "history" is labelled as historical; any other value, including an empty one,
        /// is labelled as this system's record.
        /// </summary>
        public string SourceText => Src == "history" ? "历史" : "本系统";
    }
}
