/*
 * Lets a cashier record a settlement payment against one store delivery bill and lists the
 * payments already recorded for it. The caller passes in the bill's figures, and the constructor
 * fills the labels and pre-fills the whole unsettled amount. Once the window loads, past
 * settlements are fetched into an observable list bound to the grid. Confirming checks the amount
 * against the unsettled figure captured at construction, posts it, and closes with DialogResult
 * true only when the server reports success.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>门店应收单核销对话框（POS端）。</summary>
    public partial class StoreDeliveryBillSettleDialog : Window
    {
        private readonly int _billId;
        /// <summary>
        /// Unsettled amount as given by the caller and never refreshed here, so both the limit
        /// check and the fill button use this snapshot.
        /// </summary>
        private readonly decimal _unsettled;
        /// <summary>
        /// Bound once as the grid's ItemsSource, so a reload only changes its contents.
        /// </summary>
        private readonly ObservableCollection<SettleRow> _history = new ObservableCollection<SettleRow>();

        public StoreDeliveryBillSettleDialog(int billId, string sourceNo, string outStoreName, string inStoreName, decimal amount,
            decimal settled, decimal unsettled)
        {
            InitializeComponent();
            _billId = billId;
            _unsettled = unsettled;
            GridHistory.ItemsSource = _history;
            LblDoc.Text = "应收单 " + sourceNo + "　" + outStoreName + " → " + inStoreName;
            LblAmount.Text = "¥" + amount.ToString("N2", CultureInfo.InvariantCulture);
            LblUnsettled.Text = "¥" + unsettled.ToString("N2", CultureInfo.InvariantCulture);
            TxtAmount.Text = unsettled.ToString("0.00", CultureInfo.InvariantCulture);
            // History loads after the window is shown; any failed request or malformed reply is
            // swallowed and leaves the grid as it was.
            Loaded += async (s, e) => await LoadHistoryAsync();
        }

        private async System.Threading.Tasks.Task LoadHistoryAsync()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/store-delivery-bills/" + _billId + "/settlements", 10000);
                var obj = JObject.Parse(resp);
                // Rows are replaced only when the reply has a success flag and an array payload.
                if (obj.Value<bool?>("success") == true && obj["data"] is JArray arr)
                {
                    _history.Clear();
                    foreach (var it in arr)
                        _history.Add(new SettleRow
                        {
                            Amount = it.Value<decimal?>("amount") ?? 0m,
                            SettleType = it.Value<string>("settle_type") ?? "cash",
                            Remark = it.Value<string>("remark") ?? "",
                            OperatorName = it.Value<string>("operator_name") ?? "",
                            CreatedAt = it.Value<string>("created_at") ?? ""
                        });
                }
            }
            catch { }
        }

        private void BtnFill_Click(object sender, RoutedEventArgs e)
            => TxtAmount.Text = _unsettled.ToString("0.00", CultureInfo.InvariantCulture);

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Parsing uses invariant culture to match the pre-filled text; empty, unparsable, zero
            // or negative input is rejected.
            if (!decimal.TryParse((TxtAmount.Text ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var amt) || amt <= 0)
            {
                MessageBox.Show("请输入大于 0 的核销金额", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Half a cent of tolerance absorbs rounding: with 100.00 unsettled, 100.004 passes
            // while 100.01 is refused.
            if (amt > _unsettled + 0.005m)
            {
                MessageBox.Show($"核销金额 {amt:N2} 超过未结算金额 {_unsettled:N2}，请核对后重新提交", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // The amount is sent as a JSON number via double; the settle type comes from the
                // selected combo item's Tag and falls back to "cash" when there is no item or Tag.
                var body = JsonConvert.SerializeObject(new
                {
                    amount = (double)amt,
                    settle_type = (CmbType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "cash",
                    remark = TxtRemark.Text ?? "",
                    operator_name = CurrentSession.DisplayName
                });
                var resp = await ApiHelper.PostAsync("/api/store-delivery-bills/" + _billId + "/settle", body);
                var obj = JObject.Parse(resp);
                // A reply without success shows its error, then its message, then a generic text,
                // and the dialog stays open for another try.
                if (obj.Value<bool?>("success") == true)
                {
                    var d = obj["data"] as JObject;
                    // The server's new settled and unsettled totals are shown, with 0 when the
                    // data object or a field is missing.
                    MessageBox.Show($"核销成功。已结算 ¥{(d?.Value<decimal?>("settledAmount") ?? 0):N2}，未结算 ¥{(d?.Value<decimal?>("unsettledAmount") ?? 0):N2}",
                        "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                }
                else
                    MessageBox.Show("核销失败：" + (obj.Value<string>("error") ?? obj.Value<string>("message") ?? "未知错误"),
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("核销失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        /// <summary>核销记录行</summary>
        public class SettleRow
        {
            public decimal Amount { get; set; }
            public string SettleType { get; set; }
            public string Remark { get; set; }
            public string OperatorName { get; set; }
            public string CreatedAt { get; set; }
            public string AmountText => Amount.ToString("N2");
            public string SettleTypeText
            {
                get
                {
                    // Null or unrecognized settle types are labelled as cash, in line with the
                    // "cash" default applied when rows are loaded.
                    switch (SettleType)
                    {
                        case "bank": return "银行转账";
                        case "balance": return "余额抵扣";
                        case "other": return "其它";
                        default: return "现金";
                    }
                }
            }
        }
    }
}
