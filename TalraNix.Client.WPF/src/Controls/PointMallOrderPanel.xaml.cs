/*
 * Lists point-mall redemption orders on the retail screen and marks them as collected, either from
 * a code scanned or typed into the scan box or from a button on each row. LoadAsync fetches up to
 * 200 orders filtered by the status combo and the keyword, binds them to the grid as PointOrderRow
 * objects and fills the summary line. Both verify paths end in VerifyAsync, which posts the code
 * with the session's operator and store, prints a receipt, reloads the list and only then shows
 * the success box. The detail and reprint buttons fetch one order by number, and reprint uses the
 * same receipt routine as verification.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>零售端 → 积分兑换单：会员到店领取时在这里核销。
    /// 可用扫码枪或手工输入核销码，也可在列表中逐行核销；已核销的单据由服务端返回 already_verified。</summary>
    public partial class PointMallOrderPanel : UserControl
    {
        /// <summary>
        /// Set to true only after InitializeComponent, so a SelectionChanged raised while the XAML
        /// sets the combo's initial item does not start a load before the other controls exist.
        /// </summary>
        bool _ready;
        /// <summary>
        /// Stays true while a list request is in flight, so a second request started during that
        /// time returns at once; _verifying does the same for verify posts.
        /// </summary>
        bool _loading;
        bool _verifying;
        /// <summary>
        /// Loaded can fire again whenever the control is put back into the visual tree, so this
        /// flag limits the automatic load to the first time; later refreshes come from Activate and
        /// the buttons.
        /// </summary>
        bool _loadedOnce;
        /// <summary>
        /// Raised by every load that gets past the _loading guard. A response or exception whose
        /// captured number no longer matches is dropped, and only the matching call clears _loading
        /// and re-enables the buttons.
        /// </summary>
        int _loadSeq;

        public PointMallOrderPanel()
        {
            InitializeComponent();
            _ready = true;
            Loaded += (s, e) => { if (_loadedOnce) return; _loadedOnce = true; LoadAsync(); };
        }

        // 零售端侧边栏切换时：刷新列表 + 让扫码枪输入继续生效
        public void Activate()
        {
            LoadAsync();
            TxtScan.Focus();
        }

        /// <summary>
        /// Reads the selected ComboBoxItem's Tag as an int, so a Tag of "1" gives 1. With no
        /// selection or a non-numeric Tag it returns 0.
        /// </summary>
        int SelectedStatus()
        {
            var it = CbStatus.SelectedItem as ComboBoxItem;
            int v;
            return it != null && int.TryParse(Convert.ToString(it.Tag), out v) ? v : 0;
        }

        async Task LoadAsync()
        {
            if (_loading) return;
            var seq = ++_loadSeq;
            _loading = true;
            BtnSearch.IsEnabled = false;
            BtnReload.IsEnabled = false;
            try
            {
                int status = SelectedStatus();
                // The page and page size are fixed, so at most 200 rows are shown. The keyword is
                // trimmed and then URL-escaped, so " 138 " is sent as "138".
                string path = "/api/point-mall/orders?page=1&pageSize=200&status=" + status +
                              "&keyword=" + Uri.EscapeDataString((TxtKeyword.Text ?? "").Trim());
                string body = await ApiHelper.GetAsync(path, 10000);
                // Returns before parsing if a newer load has started; its result must not
                // overwrite the grid.
                if (seq != _loadSeq) return;
                JObject j = JObject.Parse(body);
                // A missing or false success flag shows the server's error text and leaves the
                // previous rows in the grid.
                if (!(j.Value<bool?>("success") ?? false))
                {
                    LblSummary.Text = "加载失败：" + j.Value<string>("error");
                    return;
                }
                var rows = new List<PointOrderRow>();
                // A missing rows array gives an empty list. A token that is not an object becomes
                // null, and FromJson turns it into a row with all default values.
                foreach (JToken t in (j["rows"] as JArray) ?? new JArray())
                    rows.Add(PointOrderRow.FromJson(t as JObject));
                OrderGrid.ItemsSource = rows;
                // If the server omits the counts, the total falls back to the number of rows
                // received and the pending count to 0.
                int total = j.Value<int?>("total") ?? rows.Count;
                int pending = j.Value<int?>("pending") ?? 0;
                LblSummary.Text = "共 " + total + " 单，其中待核销 " + pending + " 单";
            }
            catch (Exception ex)
            {
                if (seq == _loadSeq) LblSummary.Text = "加载失败：" + ex.Message;
            }
            finally
            {
                if (seq == _loadSeq)
                {
                    _loading = false;
                    BtnSearch.IsEnabled = true;
                    BtnReload.IsEnabled = true;
                }
            }
        }

        void BtnSearch_Click(object sender, RoutedEventArgs e) => LoadAsync();
        void BtnReload_Click(object sender, RoutedEventArgs e) => LoadAsync();

        void CbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_ready) LoadAsync();
        }

        void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return in the keyword box runs the search. Marking the key handled keeps it from
            // going on to other handlers.
            if (e.Key == System.Windows.Input.Key.Return) { LoadAsync(); e.Handled = true; }
        }

        void TxtScan_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // A scanner types the code and then sends Return, so each scan starts a verification
            // without a click.
            if (e.Key == System.Windows.Input.Key.Return) { VerifyCodeAsync(); e.Handled = true; }
        }

        void BtnVerifyCode_Click(object sender, RoutedEventArgs e) => VerifyCodeAsync();

        /// <summary>核销扫码区里扫到/输入的核销码。</summary>
        async Task VerifyCodeAsync()
        {
            var code = (TxtScan.Text ?? "").Trim();
            // An empty box only takes focus back. Codes shorter than 4 characters are rejected
            // before any request, and the text is selected so the next scan replaces it.
            if (code.Length == 0) { TxtScan.Focus(); return; }
            if (code.Length < 4)
            {
                ModernMessageBox.Show("核销码不完整（应为 8 位数字），请重新扫描。", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                TxtScan.SelectAll();
                TxtScan.Focus();
                return;
            }
            // No row is passed, so the server looks the order up by code alone.
            await VerifyAsync(code, null);
        }

        async void BtnVerifyRow_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must carry the grid row. Anything else, or a row whose Status is
            // not 0, is ignored.
            var row = (sender as FrameworkElement)?.Tag as PointOrderRow;
            if (row == null || !row.CanVerify) return;
            // Any answer other than true, including closing the box, cancels the verification.
            if (ModernMessageBox.ShowYesNo(
                    "确认核销兑换单 " + row.OrderNo + "（" + row.MemberName + "，共 " + row.PointsText + " 积分）？\n核销后不能撤销。",
                    "核销确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this), "确定核销", "取消") != true)
                return;
            await VerifyAsync(row.VerifyCode, row);
        }

        async Task VerifyAsync(string code, PointOrderRow row)
        {
            // The flag blocks a second post while one is running. Only BtnVerifyCode is disabled,
            // so repeated row buttons and Return presses stop at this check.
            if (_verifying) return;
            _verifying = true;
            BtnVerifyCode.IsEnabled = false;
            try
            {
                var req = new JObject
                {
                    ["code"] = code ?? "",
                    ["operator"] = CurrentSession.DisplayName ?? "",
                    ["storeId"] = CurrentSession.StoreId,
                    ["storeName"] = CurrentSession.StoreName ?? ""
                };
                // The request body is compact JSON and the call has a 20-second timeout.
                string body = await ApiHelper.PostAsync("/api/point-mall/verify", req.ToString(Newtonsoft.Json.Formatting.None), 20000);
                JObject j = JObject.Parse(body);
                var owner = Window.GetWindow(this);
                if (!(j.Value<bool?>("success") ?? false))
                {
                    string msg = j.Value<string>("message") ?? "核销失败";
                    // A server code of already_verified is shown as information rather than a
                    // warning. The scan text stays selected so the next scan replaces it.
                    bool already = j.Value<string>("code") == "already_verified";
                    ModernMessageBox.Show(msg, already ? "已核销过" : "核销失败",
                        already ? ModernMessageBox.MsgBoxType.Info : ModernMessageBox.MsgBoxType.Warning, owner);
                    TxtScan.SelectAll();
                    TxtScan.Focus();
                    return;
                }
                // Missing data becomes an empty object, so the message shows blank fields and 0
                // points instead of throwing.
                var d = j["data"] as JObject ?? new JObject();
                string orderNo = d.Value<string>("orderNo") ?? "";
                string member = d.Value<string>("memberName") ?? "";
                // The "0.##" format drops trailing zeros, so 120.50 prints as "120.5" and 100
                // prints as "100".
                string points = (d.Value<double?>("totalPoints") ?? 0).ToString("0.##");
                // The box is cleared before printing, so the scanner can be used again even while
                // the receipt is still printing.
                TxtScan.Text = "";
                TxtScan.Focus();
                // Passing true means a machine with no printer configured verifies silently. Print
                // errors are reported inside PrintVerifyAsync and do not reach this catch.
                await PrintVerifyAsync(d, true);
                // This returns at once without refreshing if a list load is already running,
                // because of the _loading guard.
                await LoadAsync();
                ModernMessageBox.Show("核销成功\n订单：" + orderNo + "\n会员：" + member + "\n积分：" + points, "核销成功",
                    ModernMessageBox.MsgBoxType.Success, owner);
            }
            catch (Exception ex)
            {
                // Covers network failures, timeouts and responses that are not JSON. The scan text
                // is kept so the code can be retried.
                ModernMessageBox.Show("核销失败：" + ex.Message, "错误",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
            finally
            {
                _verifying = false;
                BtnVerifyCode.IsEnabled = true;
            }
        }

        // 查看明细：拉单据详情，弹窗展示兑换商品
        async void BtnDetail_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.Tag as PointOrderRow;
            if (row == null) return;
            try
            {
                // Returns null when the response has no data object, which is treated as a deleted
                // or unknown order.
                JObject m = await FetchDetailAsync(row.OrderNo);
                if (m == null)
                {
                    ModernMessageBox.Show("兑换单不存在或已被删除。", "提示",
                        ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                MessageBox.Show(BuildDetailText(m), "积分兑换单明细",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("加载明细失败：" + ex.Message, "错误",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
        }

        // 补打核销小票：取出单据详情，沿用与正常核销相同的小票打印服务
        async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.Tag as PointOrderRow;
            if (row == null) return;
            try
            {
                JObject m = await FetchDetailAsync(row.OrderNo);
                if (m == null)
                {
                    ModernMessageBox.Show("兑换单不存在或已被删除。", "提示",
                        ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                // Unlike the verify path, this call reports a missing printer configuration.
                await PrintVerifyAsync(m);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("补打失败：" + ex.Message, "错误",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Ignores the success flag and returns the data object or null. Network and parse errors
        /// go up to the caller's catch.
        /// </summary>
        static async Task<JObject> FetchDetailAsync(string orderNo)
        {
            string body = await ApiHelper.GetAsync("/api/point-mall/order?orderNo=" + Uri.EscapeDataString(orderNo ?? ""), 10000);
            JObject j = JObject.Parse(body);
            return j["data"] as JObject;
        }

        static string BuildDetailText(JObject d)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("订单号：" + d.Value<string>("orderNo"));
            sb.AppendLine("核销码：" + d.Value<string>("verifyCode"));
            // Status 1 shows as verified, 2 as cancelled, and any other value, including a missing
            // one, as pending.
            sb.AppendLine("状态：" + ((d.Value<int?>("status") ?? 0) == 1 ? "已核销" : (d.Value<int?>("status") ?? 0) == 2 ? "已取消" : "待核销"));
            sb.AppendLine("兑换时间：" + d.Value<string>("createdAt"));
            sb.AppendLine("会员：" + d.Value<string>("memberName") + " " + d.Value<string>("memberPhone"));
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("兑换商品：");
            foreach (JToken t in (d["items"] as JArray) ?? new JArray())
                sb.AppendLine("  " + t.Value<string>("title") + " ×" + (t.Value<int?>("qty") ?? 0) +
                              "    " + (t.Value<double?>("points") ?? 0).ToString("0.##") + " 积分");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("合计积分：" + (d.Value<double?>("totalPoints") ?? 0).ToString("0.##"));
            // Verification time, operator and store are shown only for verified orders.
            if ((d.Value<int?>("status") ?? 0) == 1)
            {
                sb.AppendLine("核销时间：" + d.Value<string>("verifiedAt"));
                sb.AppendLine("核销人：" + d.Value<string>("verifiedByName"));
                sb.AppendLine("核销门店：" + d.Value<string>("verifiedStoreName"));
            }
            return sb.ToString();
        }

        // 打印核销小票（沿用销售小票的打印设置）
        async Task PrintVerifyAsync(JObject order, bool quietIfNoPrinter = false)
        {
            var owner = Window.GetWindow(this);
            try
            {
                var cfg = await PeripheralConfigControl.LoadEffectivePeripheralAsync();
                // A missing config or missing keys fall back to defaults. The "none" mode then
                // skips printing.
                string mode = (cfg == null ? null : cfg.Value<string>("printer_mode")) ?? "none";
                string portType = (cfg == null ? null : cfg.Value<string>("printer_port_type")) ?? "COM";
                string portName = (cfg == null ? null : cfg.Value<string>("printer_port_name")) ?? "COM1";
                string driverName = (cfg == null ? null : cfg.Value<string>("printer_driver_name")) ?? "";
                // "115200" gives 115200. A missing or non-numeric value gives 9600.
                int baudRate = int.TryParse(cfg == null ? null : cfg.Value<string>("printer_baud_rate"), out var baud) ? baud : 9600;
                // Only the "port" and "driver" modes print. When the caller asks for quiet mode,
                // any other mode returns without a message.
                if (mode != "port" && mode != "driver")
                {
                    if (!quietIfNoPrinter)
                        ModernMessageBox.Show("本机没有配置小票打印机，未打印核销小票。\n请先到「外设配置 → 小票打印机」选择打印机。", "提示",
                            ModernMessageBox.MsgBoxType.Warning, owner);
                    return;
                }
                // Receipt layout and copy count come from the sale receipt settings resolved from
                // the same peripheral config.
                JObject printCfg = ReceiptSettings.ResolveSale(cfg);
                var lines = ReceiptSettings.BuildPointMallVerifyLines(printCfg, order);
                int copies = ReceiptSettings.Copies(printCfg);

                // 打印放到后台线程执行，避免阻塞界面
                Task printTask = Task.Run(() =>
                {
                    // The printer is created inside the background task, so opening the port or
                    // driver also runs off the UI thread. Each copy is a separate PrintReceipt
                    // call.
                    var printer = new EscPosPrinter(mode, portType, portName, baudRate, driverName);
                    for (int k = 0; k < copies; k++)
                        printer.PrintReceipt(lines, true);
                });
                // 打印机离线/驱动异常时不能让核销弹窗一直转圈
                Task finished = await Task.WhenAny(printTask, Task.Delay(15000));
                if (!ReferenceEquals(finished, printTask))
                {
                    // 兜底观察底层异常，避免超时释放后的 faulted task 成为未观察异常
                    printTask.ContinueWith(t => { if (t.Exception != null) t.Exception.Handle(_ => true); },
                        TaskScheduler.Default);
                    // A timeout returns without any message, so the verification still counts as
                    // successful.
                    return;
                }
                // Awaiting the finished task rethrows any printer exception into the catch below.
                await printTask;
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("打印核销小票失败：" + ex.Message + "\n请检查打印机是否开机、纸张和连接是否正常。",
                    "打印失败", ModernMessageBox.MsgBoxType.Warning, owner);
            }
        }
    }

    /// <summary>核销台网格行（对接 /api/point-mall/orders 返回的行）</summary>
    public class PointOrderRow
    {
        /// <summary>
        /// A grid row built by FromJson. Status and the verification fields drive the computed
        /// display and button properties.
        /// </summary>
        public int Id { get; set; }
        public string OrderNo { get; set; } = "";
        public string MemberName { get; set; } = "";
        public string MemberPhone { get; set; } = "";
        public string ItemsText { get; set; } = "";
        public double TotalPoints { get; set; }
        public int Status { get; set; }          // 0待核销 1已核销 2已取消
        public string VerifyCode { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string VerifiedAt { get; set; } = "";
        public string VerifiedByName { get; set; } = "";
        public string VerifiedStoreName { get; set; } = "";

        public string PointsText => TotalPoints.ToString("0.##");

        public string StatusText
        {
            get
            {
                if (Status == 1) return "已核销";
                if (Status == 2) return "已取消";
                return "待核销";
            }
        }

        /// <summary>
        /// CanVerify is checked again in BtnVerifyRow_Click before the confirmation prompt.
        /// </summary>
        public bool CanVerify => Status == 0;
        public bool CanPrint => Status == 1;

        /// <summary>
        /// With time T, operator A and store S the result is "T A@S". With only a store it is "T
        /// S", and with neither it is just T. Orders that are not verified show an empty string.
        /// </summary>
        public string VerifyInfo
        {
            get
            {
                if (Status != 1) return "";
                var who = VerifiedByName ?? "";
                var store = VerifiedStoreName ?? "";
                if (store.Length > 0) who = who.Length > 0 ? who + "@" + store : store;
                return VerifiedAt + (who.Length > 0 ? " " + who : "");
            }
        }

        /// <summary>
        /// A null object is replaced with an empty one, so every field takes its default: "" for
        /// text and 0 for numbers and status.
        /// </summary>
        public static PointOrderRow FromJson(JObject o)
        {
            o = o ?? new JObject();
            return new PointOrderRow
            {
                Id = o.Value<int?>("id") ?? 0,
                OrderNo = o.Value<string>("orderNo") ?? "",
                MemberName = o.Value<string>("memberName") ?? "",
                MemberPhone = o.Value<string>("memberPhone") ?? "",
                ItemsText = o.Value<string>("itemsText") ?? "",
                TotalPoints = o.Value<double?>("totalPoints") ?? 0,
                Status = o.Value<int?>("status") ?? 0,
                VerifyCode = o.Value<string>("verifyCode") ?? "",
                CreatedAt = o.Value<string>("createdAt") ?? "",
                VerifiedAt = o.Value<string>("verifiedAt") ?? "",
                VerifiedByName = o.Value<string>("verifiedByName") ?? "",
                VerifiedStoreName = o.Value<string>("verifiedStoreName") ?? ""
            };
        }
    }
}
