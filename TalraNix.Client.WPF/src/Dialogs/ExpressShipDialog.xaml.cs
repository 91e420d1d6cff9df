/*
 * Runs a modal window that ships one sales order by express. On load it fetches the order context
 * and fills the receiver fields, splitting the customer address into province, city, district and
 * detail. It then fills sender defaults from the store profile and loads the carrier config and
 * the order's existing shipment. The held shipment, the audit flag and the busy flag together
 * decide which buttons SetButtonsEnabled turns on. Creating a shipment posts a payload built from
 * the form and can chain straight into label printing. After a successful or uncertain create, a
 * print or a cancel, the host is told through OnShipmentChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 寄快递对话框：确认寄件人/收件人后下单取号，可打印、补打、查看电子面单或取消快递单。
    /// </summary>
    public partial class ExpressShipDialog : Window
    {
        /// <summary>
        /// Order this dialog works on; it is used for the context request, the shipment lookup and
        /// the payload's orderId.
        /// </summary>
        private readonly int _orderId;
        /// <summary>
        /// Guards against re-entry while creating or reprinting; it is set before the await and
        /// cleared in finally.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stays false unless the context reports audited as true; while false, SetButtonsEnabled
        /// keeps every action button disabled whatever it is asked.
        /// </summary>
        private bool _audited;
        /// <summary>
        /// First shipment returned for the order, or null when there is none; the button rules and
        /// every label or cancel action read it.
        /// </summary>
        private ExpressShipment _shipment;
        /// <summary>
        /// Null until LoadConfigAsync succeeds.
        /// </summary>
        private ExpressConfig _config;

        /// <summary>快递单变化后通知宿主窗口刷新。</summary>
        public Action<ExpressShipment> OnShipmentChanged;

        /// <summary>
        /// Loading waits for the Loaded event so the named controls exist. LoadContextAsync catches
        /// its own errors, so the async lambda does not throw into the dispatcher.
        /// </summary>
        public ExpressShipDialog(int orderId)
        {
            InitializeComponent();
            _orderId = orderId;
            Loaded += async (s, e) => await LoadContextAsync();
        }

        /// <summary>
        /// The header, audit gate, receiver and sender fields come first, and then config and
        /// shipment. Those two loaders swallow their own errors, so the catch here only covers the
        /// context request and the filling of fields.
        /// </summary>
        private async System.Threading.Tasks.Task LoadContextAsync()
        {
            try
            {
                JObject ctx = await ExpressClient.GetOrderContextAsync(_orderId);
                LblHeader.Text = "单号：" + (ctx["documentNo"] != null ? ctx["documentNo"].ToString() : "") +
                                 "　客户：" + (ctx["customerName"] != null ? ctx["customerName"].ToString() : "") +
                                 "　门店：" + (ctx["storeName"] != null ? ctx["storeName"].ToString() : "");
                // A missing field, a null or false all count as not audited.
                bool audited = ctx["audited"] != null ? ctx["audited"].Value<bool?>() == true : false;
                _audited = audited;
                if (!audited)
                {
                    LblTip.Text = "该单据尚未审核通过，请先在列表里审核后再寄快递。";
                    // Because _audited is already false, the later SetButtonsEnabled(true) from
                    // SetShipment also leaves the buttons disabled.
                    SetButtonsEnabled(false);
                }

                string receiverName = (ctx["customerContactName"] != null ? ctx["customerContactName"].ToString() : "").Trim();
                string receiverPhone = (ctx["customerPhone"] != null ? ctx["customerPhone"].ToString() : "").Trim();
                TxtReceiverName.Text = receiverName;
                TxtReceiverPhone.Text = receiverPhone;
                // Fills the four receiver address boxes; anything it cannot split stays in the
                // detail box.
                SplitAddress((ctx["customerAddress"] != null ? ctx["customerAddress"].ToString() : "").Trim());

                JObject profile = ctx["storeProfile"] as JObject;
                if (profile != null)
                {
                    TxtSenderName.Text = profile["senderName"] != null ? profile["senderName"].ToString() : "";
                    TxtSenderPhone.Text = profile["senderPhone"] != null ? profile["senderPhone"].ToString() : "";
                    TxtSenderAddress.Text = profile["senderAddress"] != null ? profile["senderAddress"].ToString() : "";
                    // The weight is only applied when positive and is shown with up to two
                    // decimals, e.g. 2 gives "2", 1.5 gives "1.5" and 1.234 gives "1.23".
                    double w = ApiHelper.SafeGetDouble(profile["defaultWeight"], 0);
                    if (w > 0) TxtWeight.Text = w.ToString("0.##");
                    string st = profile["defaultServiceType"] != null ? profile["defaultServiceType"].ToString() : "";
                    // A blank default keeps whatever service type the combo already shows.
                    if (!string.IsNullOrWhiteSpace(st)) CmbServiceType.Text = st;
                }

                await LoadConfigAsync();
                await LoadShipmentAsync();
            }
            catch (System.Exception ex)
            {
                ModernMessageBox.Show("加载寄快递信息失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
        }

        private async System.Threading.Tasks.Task LoadConfigAsync()
        {
            try
            {
                _config = await ExpressClient.GetConfigAsync();
                // Shows "name（code）"; an unknown code falls through CompanyName, so code ABC
                // displays as "ABC（ABC）".
                TxtExpressCompany.Text = CompanyName(_config.ExpressCompany) + "（" + _config.ExpressCompany + "）";
                string sendBy = _config.SendBy;
                // Only the value "1" selects sender-pays; any other value, including blank,
                // selects monthly settlement.
                if (!string.IsNullOrWhiteSpace(sendBy) && sendBy == "1") CmbFreightPayType.Text = "寄付";
                else CmbFreightPayType.Text = "月结";
                // Only the tip text changes here; button state is left alone.
                if (!_config.Enabled)
                    LblTip.Text = "快递功能当前未启用，请在「设置」里开启后再寄快递。";
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadShipmentAsync()
        {
            try
            {
                // Only the first element is used; an empty list clears the display through
                // SetShipment(null). An exception leaves _shipment and the display as they were.
                List<ExpressShipment> list = await ExpressClient.GetShipmentsAsync(_orderId, "", 0);
                if (list.Count == 0) { SetShipment(null); return; }
                SetShipment(list[0]);
            }
            catch { }
        }

        /// <summary>
        /// _shipment is assigned before SetButtonsEnabled runs because the button rules read it.
        /// LblTip is only overwritten for uncertain or canceled shipments, so an earlier audit or
        /// config tip otherwise stays.
        /// </summary>
        private void SetShipment(ExpressShipment s)
        {
            _shipment = s;
            if (s == null)
            {
                TxtWaybill.Text = "—";
                TxtShipStatus.Text = "未寄件";
                TxtPrintStatus.Text = "—";
                SetButtonsEnabled(true);
                return;
            }
            TxtWaybill.Text = string.IsNullOrWhiteSpace(s.WaybillNo) ? "—" : s.WaybillNo;
            TxtShipStatus.Text = s.StatusText;
            TxtPrintStatus.Text = PrintStatusText(s);
            TxtError.Text = string.IsNullOrWhiteSpace(s.ErrorMessage) ? "" : s.ErrorMessage;
            SetButtonsEnabled(true);
            if (s.IsUncertain)
                LblTip.Text = "该单快递取号结果待确认：可能已向快递公司发出请求。请先到快递公司核对运单，系统不会自动重试取号。";
            else if (s.IsCanceled)
                LblTip.Text = "该单的快递单已取消，可以重新寄件（重新寄件会生成新的运单号）。";
        }

        /// <summary>
        /// The checks run in order: canceled, then uncertain, then no first print. With
        /// LabelPrintCount 1 and LabelReprintCount 2 the text is "已打印 3 次（含补打 2 次）". With
        /// LabelPrintCount 0, any reprints still give "未打印".
        /// </summary>
        private static string PrintStatusText(ExpressShipment s)
        {
            if (s.IsCanceled) return "已取消";
            if (s.IsUncertain) return "未打印";
            if (s.LabelPrintCount <= 0) return "未打印";
            int total = s.LabelPrintCount + s.LabelReprintCount;
            string extra = s.LabelReprintCount > 0 ? "（含补打 " + s.LabelReprintCount + " 次）" : "";
            return "已打印 " + total + " 次" + extra;
        }

        /// <summary>
        /// The requested state is ANDed with _audited. Both create buttons depend on nothing else,
        /// viewing and reprinting also need a printable shipment, and cancelling needs an existing
        /// shipment that is not canceled.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            enabled = enabled && _audited;
            BtnOrderAndPrint.IsEnabled = enabled;
            BtnOrderOnly.IsEnabled = enabled;
            BtnViewLabel.IsEnabled = enabled && _shipment != null && _shipment.CanPrint;
            BtnReprint.IsEnabled = enabled && _shipment != null && _shipment.CanPrint;
            BtnCancelShip.IsEnabled = enabled && _shipment != null && !_shipment.IsCanceled;
        }

        /// <summary>
        /// CreateShipmentAsync handles its own exceptions, so this async void handler does not
        /// rethrow.
        /// </summary>
        private async void BtnOrderAndPrint_Click(object sender, RoutedEventArgs e)
        {
            await CreateShipmentAsync(alsoPrint: true);
        }

        private async void BtnOrderOnly_Click(object sender, RoutedEventArgs e)
        {
            await CreateShipmentAsync(alsoPrint: false);
        }

        /// <summary>
        /// Buttons stay disabled for the whole request and print, and finally re-enables them
        /// against whatever shipment SetShipment last stored.
        /// </summary>
        private async System.Threading.Tasks.Task CreateShipmentAsync(bool alsoPrint)
        {
            if (_busy) return;
            _busy = true;
            SetButtonsEnabled(false);
            try
            {
                JObject payload = BuildPayload();
                ExpressResult r = await ExpressClient.CreateShipmentAsync(payload);
                // A failed result may still carry a shipment record, which is shown so its error
                // and status are visible; the host is not notified in this branch.
                if (!r.Ok || r.Shipment == null)
                {
                    ModernMessageBox.Show(r.Error, "下单失败", ModernMessageBox.MsgBoxType.Error, this);
                    if (r.Shipment != null) SetShipment(r.Shipment);
                    return;
                }
                ExpressShipment ship = r.Shipment;
                // An uncertain result stops here even when alsoPrint is set: the host is notified
                // and the server's message is shown, or a default warning when it is empty.
                if (ship.IsUncertain)
                {
                    SetShipment(ship);
                    if (OnShipmentChanged != null) OnShipmentChanged(ship);
                    ModernMessageBox.Show(
                        string.IsNullOrEmpty(r.Error)
                            ? "快递下单结果待确认，请核对运单后再处理（系统不会自动重试取号）。"
                            : r.Error,
                        "结果待确认",
                        ModernMessageBox.MsgBoxType.Warning, this);
                    return;
                }
                SetShipment(ship);
                if (OnShipmentChanged != null) OnShipmentChanged(ship);

                if (!alsoPrint) return;

                // A print failure leaves the created shipment in place; the message points to
                // reprint, which uses the same waybill.
                ExpressResult pr = await PrintLabelAsync(ship, isReprint: false);
                if (!pr.Ok)
                {
                    ModernMessageBox.Show(
                        "面单打印失败：" + pr.Error + "\n可稍后用「补打」打印原运单（不会重新下单）。",
                        "打印失败", ModernMessageBox.MsgBoxType.Error, this);
                }
            }
            catch (System.Exception ex)
            {
                ModernMessageBox.Show("下单失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
            finally
            {
                _busy = false;
                SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// An empty or null byte array means no label exists yet, so a warning is shown instead of
        /// a preview.
        /// </summary>
        private async void BtnViewLabel_Click(object sender, RoutedEventArgs e)
        {
            if (_shipment == null) return;
            try
            {
                byte[] bytes = await ExpressClient.GetLabelBytesAsync(_shipment.Id);
                if (bytes == null || bytes.Length == 0)
                {
                    ModernMessageBox.Show("面单还没有生成", "提示", ModernMessageBox.MsgBoxType.Warning, this);
                    return;
                }
                ShowLabelPreview(bytes);
            }
            catch (System.Exception ex)
            {
                ModernMessageBox.Show("读取面单失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
        }

        /// <summary>
        /// Uses the same busy guard as creation; finally restores the buttons even when printing
        /// throws.
        /// </summary>
        private async void BtnReprint_Click(object sender, RoutedEventArgs e)
        {
            if (_shipment == null) return;
            if (_busy) return;
            _busy = true;
            SetButtonsEnabled(false);
            try
            {
                ExpressResult pr = await PrintLabelAsync(_shipment, isReprint: true);
                if (!pr.Ok)
                    ModernMessageBox.Show("补打失败：" + pr.Error, "打印失败", ModernMessageBox.MsgBoxType.Error, this);
            }
            finally
            {
                _busy = false;
                SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// The service receives the shipment id, the waybill and the reprint flag, plus a callback
        /// that asks whether paper came out. Only an explicit Yes counts, so closing the box counts
        /// as No. Whatever the result, the shipment is reloaded and the reloaded _shipment, which
        /// may be null, goes to the host.
        /// </summary>
        private async System.Threading.Tasks.Task<ExpressResult> PrintLabelAsync(ExpressShipment ship, bool isReprint)
        {
            ExpressResult result = await ExpressLabelPrintService.PrintAndRecordAsync(
                ship.Id,
                ship.WaybillNo,
                isReprint,
                confirm =>
                {
                    return ModernMessageBox.ShowYesNo(
                        "面单已发送到打印机。确认已经打印出纸了吗？\n选择「是」记录为已出纸，选择「否」可稍后补打。",
                        "确认出纸",
                        ModernMessageBox.MsgBoxType.Info, this) == true;
                });

            // 无论打印结果如何，都重新读取快递单以同步状态和打印次数。
            await LoadShipmentAsync();
            if (OnShipmentChanged != null) OnShipmentChanged(_shipment);
            return result;
        }

        /// <summary>
        /// Asks for confirmation before any request and sends a fixed cancel reason. On success the
        /// shipment is reloaded so the status and the button rules reflect the cancel.
        /// </summary>
        private async void BtnCancelShip_Click(object sender, RoutedEventArgs e)
        {
            if (_shipment == null) return;
            if (ModernMessageBox.ShowYesNo("确定取消该快递单吗？\n取消后可以重新寄件（会生成新的运单号）。\n注意：取消快递单不会自动退库存，已完成的出库不变。",
                "确认取消", ModernMessageBox.MsgBoxType.Warning, this) != true)
                return;
            try
            {
                ExpressResult r = await ExpressClient.CancelAsync(_shipment.Id, "客户端取消");
                if (!r.Ok)
                {
                    ModernMessageBox.Show("取消失败：" + r.Error, "错误", ModernMessageBox.MsgBoxType.Error, this);
                    return;
                }
                await LoadShipmentAsync();
                if (OnShipmentChanged != null) OnShipmentChanged(_shipment);
                ModernMessageBox.Show("已取消该快递单（未退库存，出库不变）", "成功", ModernMessageBox.MsgBoxType.Success, this);
            }
            catch (System.Exception ex)
            {
                ModernMessageBox.Show("取消失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
        }

        /// <summary>
        /// Config is reloaded only when the settings dialog returns true; the task is discarded
        /// because LoadConfigAsync catches its own errors.
        /// </summary>
        private void BtnConfig_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ExpressConfigDialog { Owner = this };
            if (dlg.ShowDialog() == true)
                _ = LoadConfigAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Every text is trimmed and a null becomes "". A weight that fails to parse is sent as 0,
        /// since TryParse sets the out value to 0. The package count follows the same path and is
        /// then clamped: "3" gives 3, while "abc" or "-2" give 1.
        /// </summary>
        private JObject BuildPayload()
        {
            double weight = 0;
            double.TryParse((TxtWeight.Text ?? "").Trim(), out weight);
            int pc = 1;
            int.TryParse((TxtPackageCount.Text ?? "").Trim(), out pc);
            if (pc <= 0) pc = 1;

            JObject p = new JObject
            {
                ["orderId"] = _orderId,
                ["receiverName"] = (TxtReceiverName.Text ?? "").Trim(),
                ["receiverPhone"] = (TxtReceiverPhone.Text ?? "").Trim(),
                ["receiverProvince"] = (TxtReceiverProvince.Text ?? "").Trim(),
                ["receiverCity"] = (TxtReceiverCity.Text ?? "").Trim(),
                ["receiverDistrict"] = (TxtReceiverDistrict.Text ?? "").Trim(),
                ["receiverDetail"] = (TxtReceiverDetail.Text ?? "").Trim(),
                ["senderName"] = (TxtSenderName.Text ?? "").Trim(),
                ["senderPhone"] = (TxtSenderPhone.Text ?? "").Trim(),
                ["senderAddress"] = (TxtSenderAddress.Text ?? "").Trim(),
                ["serviceType"] = (CmbServiceType.Text ?? "").Trim(),
                ["weight"] = weight,
                ["packageCount"] = pc,
                ["freightPayType"] = (CmbFreightPayType.Text ?? "").Trim(),
                ["operatorName"] = CurrentSession.DisplayName ?? ""
            };
            return p;
        }

        /// <summary>
        /// A null preview bitmap shows a warning instead. FindResource throws if AppBg is missing,
        /// and the view handler's catch then reports that error.
        /// </summary>
        private void ShowLabelPreview(byte[] bytes)
        {
            BitmapSource bmp = ExpressLabelPrintService.LoadPreview(bytes);
            if (bmp == null)
            {
                ModernMessageBox.Show("面单图片无法显示", "提示", ModernMessageBox.MsgBoxType.Warning, this);
                return;
            }
            System.Windows.Controls.Image img = new System.Windows.Controls.Image
            {
                Source = bmp,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(12)
            };
            Window w = new Window
            {
                Title = "查看电子面单",
                Width = 560,
                Height = 820,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (System.Windows.Media.Brush)FindResource("AppBg"),
                Content = img,
                Owner = this
            };
            w.ShowDialog();
        }

        /// <summary>
        /// The match ignores case through ToUpperInvariant; an unknown code is returned as given
        /// and null becomes "".
        /// </summary>
        private static string CompanyName(string code)
        {
            switch ((code ?? "").ToUpperInvariant())
            {
                case "STO": return "申通快递";
                case "SF": return "顺丰速运";
                case "YTO": return "圆通速递";
                case "ZTO": return "中通快递";
                case "YDA": return "韵达速递";
                default: return code ?? "";
            }
        }

        /// <summary>
        /// Province-level prefixes matched in order with StartsWith; autonomous regions appear
        /// under their short names, so only that short part is stripped.
        /// </summary>
        private static readonly string[] Provinces = new string[]
        {
            "北京市","天津市","上海市","重庆市","河北省","山西省","辽宁省","吉林省","黑龙江省","江苏省","浙江省","安徽省",
            "福建省","江西省","山东省","河南省","湖北省","湖南省","广东省","海南省","四川省","贵州省","云南省","陕西省",
            "甘肃省","青海省","内蒙古","广西","西藏","宁夏","新疆","台湾","香港","澳门"
        };

        /// <summary>
        /// For example, "浙江省杭州市西湖区文三路1号" gives province "浙江省". The city match first stops at "杭州"
        /// because it ends in 州, and the next character 市 extends it to "杭州市". The district is
        /// "西湖区" and the detail is "文三路1号".
        /// </summary>
        private void SplitAddress(string address)
        {
            TxtReceiverProvince.Text = "";
            TxtReceiverCity.Text = "";
            TxtReceiverDistrict.Text = "";
            TxtReceiverDetail.Text = address;
            if (string.IsNullOrWhiteSpace(address)) return;

            string rest = address.Trim();
            string province = MatchProvince(rest);
            // With no province prefix, the whole address stays in the detail box.
            if (province == "") return; // 保留全部信息，由操作员手工填写。
            TxtReceiverProvince.Text = province;
            rest = rest.Substring(province.Length);

            string city = MatchBySuffix(rest, "市", "州", "盟", "地区", "自治州");
            if (city.EndsWith("州", StringComparison.Ordinal) && rest.Length > city.Length && rest[city.Length] == '市') city += "市";
            if (city != "") { TxtReceiverCity.Text = city; rest = rest.Substring(city.Length); }

            // 市 is included here so county-level cities can fill the district box.
            string district = MatchBySuffix(rest, "区", "县", "市", "旗");
            if (district != "") { TxtReceiverDistrict.Text = district; rest = rest.Substring(district.Length); }

            TxtReceiverDetail.Text = rest.Trim();
        }

        private static string MatchProvince(string address)
        {
            foreach (string p in Provinces)
                if (address.StartsWith(p, StringComparison.Ordinal)) return p;
            return "";
        }

        /// <summary>
        /// Returns the shortest leading substring of 2 to 12 characters that ends in any of the
        /// suffixes, or "" when the input is blank or nothing within 12 characters matches. Single
        /// characters are never tried.
        /// </summary>
        private static string MatchBySuffix(string address, params string[] suffixes)
        {
            if (string.IsNullOrWhiteSpace(address)) return "";
            int max = Math.Min(address.Length, 12);
            for (int i = 2; i <= max; i++)
            {
                string s = address.Substring(0, i);
                foreach (string suffix in suffixes)
                    if (s.EndsWith(suffix, StringComparison.Ordinal)) return s;
            }
            return "";
        }
    }
}
