/*
 * Loads one delivery order and its item lines from the server, and shows each line with an
 * editable received quantity that starts at the sent quantity. The summary label shows the total
 * difference between received and sent. Each ReceiveLine raises change notifications that the
 * dialog turns into UpdateDiff calls, so the summary follows every edit. Confirming rejects
 * negative quantities, posts all lines with the operator from CurrentSession, and closes with
 * DialogResult true only when the server reports success. Loading runs on the window's Loaded
 * event, after the grid is bound to the shared line collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 门店收货确认（已审核的配送单）。门店核对每个商品的实收数量，
    /// 界面汇总实收与发货的差异，确认后提交到服务端。
    /// </summary>
    public partial class DeliveryReceiveDialog : Window
    {
        /// <summary>
        /// Row model for the grid. Only ReceivedQty changes after load, and every change notifies
        /// both ReceivedQtyText and DiffText, so the cell and the difference column refresh
        /// together.
        /// </summary>
        public class ReceiveLine : INotifyPropertyChanged
        {
            public int ItemId { get; set; }
            public string ProductName { get; set; }
            public string Barcode { get; set; }
            public string Unit { get; set; }
            public double SentQty { get; set; }
            private double _receivedQty;
            /// <summary>
            /// The setter raises change events even when the value is the same, so the dialog
            /// recomputes totals after any edit.
            /// </summary>
            public double ReceivedQty
            {
                get => _receivedQty;
                set { _receivedQty = value; RaiseChanged(); }
            }
            public string ReceivedQtyText
            {
                get => _receivedQty.ToString("0.####", CultureInfo.InvariantCulture);
                // Parses with invariant culture and any number style, so "12.5" becomes 12.5. Text
                // that fails to parse keeps the old value and only re-raises the change, so the
                // cell shows the previous number again.
                set
                {
                    if (double.TryParse((value ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) ReceivedQty = v;
                    else RaiseChanged();
                }
            }
            public string SentQtyText => SentQty.ToString("0.####");
            /// <summary>
            /// A difference within 0.0001 counts as zero and shows as a dash, which hides
            /// floating-point noise. Otherwise a positive value gets a plus sign: received 12
            /// against sent 10 shows "+2", and 8 against 10 shows "-2".
            /// </summary>
            public string DiffText
            {
                get
                {
                    var d = ReceivedQty - SentQty;
                    if (Math.Abs(d) < 0.0001) return "—";
                    return (d > 0 ? "+" : "") + d.ToString("0.####", CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Public so callers can force a refresh. Each notification also reaches the dialog's
            /// handler, which calls UpdateDiff.
            /// </summary>
            public void RaiseChanged()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReceivedQtyText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DiffText)));
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        private readonly int _id;
        private readonly ObservableCollection<ReceiveLine> _lines = new ObservableCollection<ReceiveLine>();

        public DeliveryReceiveDialog(int id)
        {
            InitializeComponent();
            _id = id;
            GridItems.ItemsSource = _lines;
            // LoadAsync catches its own exceptions, so load failures appear as message boxes
            // instead of escaping the event handler.
            Loaded += async (s, e) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/delivery/orders?id=" + _id, 10000);
                var resp = JObject.Parse(json);
                // A missing or null "success" is treated as failure.
                if (!(resp.Value<bool?>("success") ?? false))
                {
                    MessageBox.Show("加载配送单失败：" + (resp.Value<string>("error") ?? "未知错误"), "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (resp["data"] is JObject d)
                {
                    // Accepts either the camelCase or the snake_case key for the document number.
                    LblDoc.Text = "配送单 " + (d.Value<string>("documentNo") ?? d.Value<string>("document_no") ?? "");
                    LblStores.Text = "发货 " + d.Value<string>("outStoreName") + "  →  收货 " + d.Value<string>("inStoreName");
                    // A non-approved order still loads its lines, but the confirm button is
                    // disabled.
                    if ((d.Value<string>("status") ?? "") != "approved")
                    {
                        MessageBox.Show("只有已审核的配送单才能确认收货", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        BtnConfirm.IsEnabled = false;
                    }
                }
                if (resp["items"] is JArray items)
                {
                    foreach (var it in items)
                    {
                        // A missing quantity becomes 0, so that line starts with both sent and
                        // received at 0.
                        var q = it.Value<double?>("quantity") ?? 0;
                        var line = new ReceiveLine
                        {
                            ItemId = ApiHelper.SafeGetInt(it["id"], 0),
                            ProductName = it.Value<string>("productName") ?? "",
                            Barcode = it.Value<string>("barcode") ?? "",
                            Unit = it.Value<string>("unit") ?? "",
                            SentQty = q,
                            ReceivedQty = q  // 默认按发货数量填入
                        };
                        // The handler is attached after the initializer sets ReceivedQty, so
                        // building a line does not call UpdateDiff. A single UpdateDiff runs after
                        // all lines are added.
                        line.PropertyChanged += (ls, le) => UpdateDiff();
                        _lines.Add(line);
                    }
                }
                UpdateDiff();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载配送单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnFillAll_Click(object sender, RoutedEventArgs e)
        {
            // RaiseChanged repeats the notification the setter already sent, and each notification
            // runs UpdateDiff; one more call runs at the end.
            foreach (var l in _lines) { l.ReceivedQty = l.SentQty; l.RaiseChanged(); }
            UpdateDiff();
        }

        /// <summary>
        /// Sums the signed differences over all lines, so over-receipt on one line can cancel
        /// under-receipt on another. For example, +2 and -2 give a total of 0 and the "matches"
        /// message; an empty list also gives 0.
        /// </summary>
        private void UpdateDiff()
        {
            var totalDiff = _lines.Sum(l => l.ReceivedQty - l.SentQty);
            LblDiff.Text = Math.Abs(totalDiff) < 0.0001
                ? "实收与发货一致"
                : "合计差异 " + (totalDiff > 0 ? "+" : "") + totalDiff.ToString("0.####", CultureInfo.InvariantCulture)
                  + "（" + (totalDiff > 0 ? "多收，本店加库存" : "少收，本店减库存") + "）";
        }

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Every line is checked before anything is sent, and the first negative line stops the
            // submit.
            foreach (var l in _lines)
            {
                if (l.ReceivedQty < 0)
                {
                    MessageBox.Show($"「{l.ProductName}」实收数量不能是负数", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            // The button is disabled while the request runs so it cannot be clicked twice. The
            // finally block enables it again after both success and failure.
            BtnConfirm.IsEnabled = false;
            try
            {
                // Each line becomes a dictionary with itemId and receivedQty, which serializes as
                // a JSON array of objects.
                var body = new
                {
                    lines = _lines.Select(l => new Dictionary<string, object> { ["itemId"] = l.ItemId, ["receivedQty"] = l.ReceivedQty }).ToList(),
                    operatorId = CurrentSession.UserId,
                    operatorName = CurrentSession.DisplayName
                };
                var json = await ApiHelper.PostAsync("/api/delivery/orders/" + _id + "/receive", JsonConvert.SerializeObject(body));
                var resp = JObject.Parse(json);
                if (resp.Value<bool?>("success") ?? false)
                {
                    MessageBox.Show("收货已确认", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // The error text uses "error" first, then "message".
                    MessageBox.Show("确认收货失败：" + (resp.Value<string>("error") ?? resp.Value<string>("message") ?? "未知错误"),
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("确认收货失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnConfirm.IsEnabled = true;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
