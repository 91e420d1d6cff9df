/*
 * Loads up to 500 products from the backend, turns each into a grid row whose barcode number, if
 * it falls in 1–4000, becomes its PLU, and sends the selected rows one by one to a barcode scale
 * over TCP or serial through ScaleUploadService. _allRows keeps the full loaded list and _rows is
 * the filtered subset bound to the grid; ApplyFilter rebuilds _rows and UpdateCount refreshes the
 * summary line. A connection must be opened with the connect button before uploading. Every status
 * line, including the service's Log event, goes through AppendLog. SelectableTextColumn renders
 * grid cells as read-only TextBoxes so their text can be selected and copied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品上传条码秤（"秤管家"功能）
    ///
    /// 把称重商品的 PLU 和价格下发到称重条码秤上，秤打印的标签条码会用同一组编号，
    /// 收银台才能按 PLU 把商品对上。这里只做"下发"，不设置秤的系统参数。
    ///
    /// 秤上的商品只有 4000 个 PLU，所以先在商品档案给称重商品生成 PLU，再到这里选择下发。
    /// </summary>
    public partial class ScaleUploadControl : UserControl
    {
        /// <summary>
        /// Loaded fires again whenever the control re-enters the visual tree, so this flag limits
        /// port listing and the first product load to the first time.
        /// </summary>
        private bool _initialized;
        private readonly ScaleUploadService _service = new ScaleUploadService();
        /// <summary>
        /// Both collections share the same ScaleRow instances, so Selected and Status changes made
        /// through the grid also show up in the full list.
        /// </summary>
        private readonly List<ScaleRow> _allRows = new List<ScaleRow>();
        private readonly ObservableCollection<ScaleRow> _rows = new ObservableCollection<ScaleRow>();

        public ScaleUploadControl()
        {
            InitializeComponent();
            // The grid is bound once to this collection; ApplyFilter clears and refills it rather
            // than replacing it, so the binding stays valid.
            GridProducts.ItemsSource = _rows;
            // AppendLog re-dispatches calls made off the UI thread, so the handler also works if
            // Log is raised while a Task.Run call below is in progress.
            _service.Log += AppendLog;
            Loaded += ScaleUploadControl_Loaded;
            // Exceptions from Close are swallowed so that unloading the control never throws.
            Unloaded += (s, e) => { try { _service.Close(); } catch { } };
        }

        private async void ScaleUploadControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;

            try
            {
                // If port enumeration fails, the exception is swallowed and the combo stays empty;
                // a later serial connect then reports that no port is available.
                foreach (var p in ScaleService.GetAvailablePorts())
                    CmbCom.Items.Add(p);
                if (CmbCom.Items.Count > 0) CmbCom.SelectedIndex = 0;
            }
            catch { }

            await LoadProductsAsync();
        }

        // ---------- 数据 ----------

        private async Task LoadProductsAsync()
        {
            try
            {
                var keyword = (TxtKeyword.Text ?? "").Trim();
                // Only the first page of 500 products is requested. The keyword is escaped before
                // it is appended to the query string.
                var api = "/api/products?page=1&pageSize=500";
                if (keyword.Length > 0)
                    api += "&keyword=" + Uri.EscapeDataString(keyword);

                var json = await ApiHelper.GetAsync(api, 10000);
                // A response without a "data" array yields an empty list, so the grid is simply
                // cleared.
                var data = JObject.Parse(json)["data"] as JArray ?? new JArray();

                _allRows.Clear();
                foreach (var it in data)
                {
                    var barcodeText = (it.Value<string>("barcode") ?? "").Trim();
                    long code;
                    // A failed parse leaves code at 0, which is how the check below tells a
                    // non-numeric or empty barcode apart. For example, "00123" gives PLU 123,
                    // "ABC" gives 0 and the non-numeric status, and a 13-digit barcode parses but
                    // gets the over-4000 status.
                    long.TryParse(barcodeText, out code);

                    var row = new ScaleRow
                    {
                        Name = it.Value<string>("name") ?? "",
                        Unit = it.Value<string>("unit") ?? "",
                        Price = it.Value<decimal?>("price") ?? 0,
                        Code = code,
                        WeighMode = (it.Value<int?>("pricingType") ?? 1) == 2,
                        ProductId = ApiHelper.SafeGetInt(it, "id", 0)
                    };

                    if (code >= 1 && code <= 4000)
                        row.Plu = (int)code;
                    else
                        row.Status = code == 0 ? "条码不是纯数字" : "PLU 超 4000";

                    // Rows are preselected only when they are weighed and have a valid PLU.
                    row.Selected = row.Plu > 0 && row.WeighMode;
                    _allRows.Add(row);
                }

                ApplyFilter();
                AppendLog("已载入商品 " + _allRows.Count + " 条，可下发 " + _allRows.Count(r => r.Plu > 0) + " 条（PLU 1-4000）。");
            }
            catch (Exception ex)
            {
                AppendLog("加载商品失败：" + ex.Message);
            }
        }

        private void UpdateCount()
        {
            var total = _rows.Count;
            var linked = _rows.Count(r => r.Plu > 0);
            // Only rows with a PLU count as selected, which matches the rows BtnUpload_Click
            // actually sends.
            var selected = _rows.Count(r => r.Selected && r.Plu > 0);
            TxtCount.Text = total == 0
                ? "当前筛选下没有商品（称重商品需在商品档案用「重」按钮生成 5 位 PLU 条码）"
                : "共 " + total + " 条，可下发 " + linked + " 条，已选 " + selected + " 条";
        }

        private void ApplyFilter()
        {
            // A null or indeterminate checkbox is treated as unchecked, so every loaded row is
            // shown.
            var onlyWeigh = ChkOnlyWeigh != null && (ChkOnlyWeigh.IsChecked ?? false);
            _rows.Clear();
            foreach (var r in _allRows)
            {
                if (!onlyWeigh || r.WeighMode)
                    _rows.Add(r);
            }
            UpdateCount();
        }

        private void ChkOnlyWeigh_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        // ---------- 连接 ----------

        private void BtnAdvanced_Click(object sender, RoutedEventArgs e)
        {
            PanelAdvanced.Visibility = PanelAdvanced.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            ModernMessageBox.Show(
                "大华 TM/SY 条码秤配秤要点：\n\n" +
                "1. 秤的 IP 和电脑同网段，端口默认 4001（串口接 RS232，9600-8-N-1）。\n" +
                "2. 秤上 PLU 上限 4000 个（编号 0001-4000），热键最多 71 个，超出的 PLU 只能按 PLU 键调出打印。\n" +
                "3. 商品档案里称重商品的条码必须是 5 位数字（用商品列表的「重」按钮生成），前 5 位就是秤上的 PLU。\n" +
                "4. 下发后秤打印的标签一般是 13 位：识别码(2) + PLU(5) + 重量/金额(5) + 校验(1)，\n" +
                "   所以「零售 > 外设配置 > 条码秤」里要配：开头 22、总长 13、商品码第 3 位起 5 位、数值第 8 位起 5 位、小数位 3。\n" +
                "5. 秤的标签格式如果不是上面这种，先在「条码秤」页按实际标签调位段，否则收银台扫了标签找不到商品。\n\n" +
                "其他品牌：顶尖需要厂商 SDK（Link65/星火）且部分型号要切 M3 模式；" +
                "思钢/凯丰协议未公开。这两类目前不能直接下发。",
                "配秤说明", ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
        }

        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // The button acts as a toggle: while a connection is open, clicking it closes the
            // connection and resets the state text and the button caption.
            if (_service.IsOpen)
            {
                _service.Close();
                TxtConnState.Text = "未连接";
                TxtConnState.Foreground = (System.Windows.Media.Brush)FindResource("TextMuted");
                BtnConnect.Content = "连接";
                AppendLog("已断开。");
                return;
            }

            // Only the default brand tag can connect; any other tag shows the unsupported message
            // and leaves the connection closed.
            var brandTag = (CmbBrand.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "dahua";
            if (brandTag != "dahua")
            {
                ModernMessageBox.Show(
                    "这个品牌暂时没有可用的公开协议：\n\n" +
                    "· 顶尖需要厂商下发 SDK（Link65/星火）后才能传秤\n" +
                    "· 思钢/凯丰多数型号协议未公开\n\n" +
                    "目前能直接传的是大华 TM/SY 系列。",
                    "暂不支持", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }

            var modeTag = (CmbMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "tcp";
            try
            {
                // The button stays disabled while a connection attempt is in progress; the finally
                // block re-enables it on both success and failure.
                BtnConnect.IsEnabled = false;
                BtnConnect.Content = "连接中...";

                if (modeTag == "tcp")
                {
                    var ip = (TxtIp.Text ?? "").Trim();
                    int port;
                    // A port that is not a number or is not positive falls back to 4001. For
                    // example, "abc" or "0" becomes 4001.
                    if (!int.TryParse(TxtPort.Text, out port) || port <= 0) port = 4001;
                    if (ip.Length == 0) throw new Exception("请填写秤的 IP");
                    // Opening the connection runs on the thread pool with a 3000 timeout argument,
                    // so a slow connect does not block the UI. Any exception reaches the catch
                    // block below.
                    await Task.Run(() => _service.OpenTcp(ip, port, 3000));
                }
                else
                {
                    var com = CmbCom.SelectedItem?.ToString();
                    if (string.IsNullOrEmpty(com)) throw new Exception("没有可用的串口，请先用 USB 转串口线接好秤");
                    int baud;
                    var bt = (CmbBaud.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                    // The baud rate comes from the selected item's Tag; a missing or non-numeric
                    // tag falls back to 9600.
                    if (!int.TryParse(bt, out baud)) baud = 9600;
                    await Task.Run(() => _service.OpenSerial(com, baud, 3000));
                }

                TxtConnState.Text = "已连接";
                TxtConnState.Foreground = (System.Windows.Media.Brush)FindResource("Success");
                BtnConnect.Content = "断开";
            }
            catch (Exception ex)
            {
                TxtConnState.Text = "连接失败";
                TxtConnState.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
                BtnConnect.Content = "连接";
                AppendLog("连接失败：" + ex.Message);
                ModernMessageBox.Show("连接失败：" + ex.Message, "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
            finally { BtnConnect.IsEnabled = true; }
        }

        private void CmbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the tree,
            // before the panels are assigned, so the handler returns until both panels exist.
            if (PanelTcp == null || PanelCom == null) return;
            var tag = (CmbMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "tcp";
            var isTcp = tag == "tcp";
            PanelTcp.Visibility = isTcp ? Visibility.Visible : Visibility.Collapsed;
            PanelCom.Visibility = isTcp ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CmbBrand_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            await LoadProductsAsync();
        }

        private void BtnSelectWeigh_Click(object sender, RoutedEventArgs e)
        {
            // Only the rows currently shown are changed, so rows hidden by the weighed-only filter
            // keep their previous selection.
            foreach (var r in _rows) r.Selected = (r.Plu > 0 && r.WeighMode);
            UpdateCount();
        }

        private void BtnSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _rows) r.Selected = false;
            UpdateCount();
        }

        // ---------- 下发 ----------

        private void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            // The preview takes the first selected row with a PLU, in grid order. It only builds
            // the frame and never sends it, so it works without a connection.
            var row = _rows.FirstOrDefault(r => r.Selected && r.Plu > 0);
            if (row == null)
            {
                ModernMessageBox.Show("请先勾选一条 PLU 在 1-4000 内的商品。", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }
            var frame = ScaleUploadService.BuildDahuaFrame(ToItem(row));
            AppendLog("报文预览（" + row.Name + "）：");
            // CR and LF are escaped so the whole frame fits on a single log line.
            AppendLog(frame.Replace("\r", "\\r").Replace("\n", "\\n"));
        }

        /// <summary>
        /// The advanced fields are read again on every call, and any value that does not parse or
        /// is out of range falls back to a default. Validity must be 0–999 (else 30), store 1–99
        /// (else 1) and tare 0–99 (else 0); for example, a tare of "120" becomes 0.
        /// </summary>
        private ScalePluItem ToItem(ScaleRow row)
        {
            int validity;
            if (!int.TryParse((TxtValidity.Text ?? "").Trim(), out validity) || validity < 0 || validity > 999)
                validity = 30;

            int store;
            if (!int.TryParse((TxtStoreNo.Text ?? "").Trim(), out store) || store < 1 || store > 99)
                store = 1;

            int tare;
            if (!int.TryParse((TxtTare.Text ?? "").Trim(), out tare) || tare < 0 || tare > 99)
                tare = 0;

            // An item is sent as weighed only when the combo's tag is "1" (which is also the value
            // used when nothing is selected) and the product itself is weighed; any other tag
            // sends every item with WeighMode false.
            var wantWeigh = ((CmbWeigh.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "1") == "1";

            return new ScalePluItem
            {
                Plu = row.Plu,
                Code = row.Code,
                Name = row.Name,
                Price = row.Price,
                WeighMode = wantWeigh && row.WeighMode,
                ValidityDays = validity,
                StoreNo = store,
                TareGram = tare
            };
        }

        private async void BtnUpload_Click(object sender, RoutedEventArgs e)
        {
            // The target list is taken before the connection, brand and confirmation checks, and
            // it covers only rows that are visible in the current filter.
            var targets = _rows.Where(r => r.Selected && r.Plu > 0).ToList();
            if (targets.Count == 0)
            {
                ModernMessageBox.Show("没有要下发的商品：先勾选 PLU 在 1-4000 内的商品。", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }
            if (!_service.IsOpen)
            {
                ModernMessageBox.Show("请先连接条码秤。", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }

            var brandTag = (CmbBrand.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "dahua";
            if (brandTag != "dahua")
            {
                ModernMessageBox.Show("当前品牌没有内置下发协议。", "暂不支持",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }

            // Any answer other than an explicit true, including a closed dialog, cancels the
            // upload.
            if (ModernMessageBox.ShowYesNo(
                    "将向条码秤下发 " + targets.Count + " 条商品，秤上同 PLU 的商品会被覆盖。\n\n" +
                    "确认继续？", "确认下发", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true)
                return;

            BtnUpload.IsEnabled = false;
            BtnPreview.IsEnabled = false;
            BarProgress.Value = 0;
            BarProgress.Maximum = targets.Count;

            AppendLog("开始下发 " + targets.Count + " 条...");
            int ok = 0, fail = 0;

            foreach (var row in targets)
            {
                // ToItem runs once per row, so it picks up whatever is in the advanced fields at
                // the moment that row is sent.
                var item = ToItem(row);
                try
                {
                    // A false result means no reply: it counts as a failure, but the loop
                    // continues. An exception also counts as a failure, but it stops the loop;
                    // rows after it keep their old status.
                    var sent = await Task.Run(() => _service.Send(item, 3000));
                    if (sent) { ok++; row.Status = "已下发"; }
                    else { fail++; row.Status = "无应答"; AppendLog("PLU " + item.Plu + " " + item.Name + "：秤没有应答（检查 IP/端口/串口线，或秤没进通讯模式）"); }
                }
                catch (Exception ex)
                {
                    fail++;
                    row.Status = "失败：" + ex.Message;
                    AppendLog("PLU " + item.Plu + " " + item.Name + "：失败 " + ex.Message);
                    // Breaking here skips the progress update below, so the bar shows one item
                    // fewer than the final summary counts.
                    break;
                }

                BarProgress.Value = ok + fail;
                TxtProgress.Text = (ok + fail) + " / " + targets.Count + "（成功 " + ok + "，失败 " + fail + "）";
                // A 60 ms pause separates consecutive frames and lets the UI repaint the progress
                // between sends.
                await Task.Delay(60);
            }

            // Both buttons are re-enabled whether the loop finished normally or stopped early.
            BtnUpload.IsEnabled = true;
            BtnPreview.IsEnabled = true;
            AppendLog("下发结束：成功 " + ok + " 条，失败 " + fail + " 条。");

            if (fail == 0)
                ModernMessageBox.Show("已下发 " + ok + " 条商品到条码秤。", "完成", ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
            else
                ModernMessageBox.Show("下发完成：成功 " + ok + " 条，失败 " + fail + " 条。\n\n失败原因见下方日志；秤无应答通常是对应品牌协议不一致或网络/串口没通。",
                    "有失败", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
        }

        // ---------- 工具 ----------

        private void AppendLog(string line)
        {
            // Calls from other threads are queued to the UI thread with BeginInvoke, which does
            // not block the caller; lines keep the order in which they were queued.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => AppendLog(line)));
                return;
            }
            // Each line is prefixed with the local time in HH:mm:ss format.
            TxtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + Environment.NewLine);
            TxtLog.ScrollToEnd();
        }

        // ---------- 行数据 ----------

        /// <summary>
        /// 表格行。PLU 就是前端条码的前 5 位，秤用同一组编号把重量/金额标签和商品对上。
        /// </summary>
        public class ScaleRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Only Selected and Status raise change notifications, because only they change after
            /// the row is displayed (through the select buttons and upload results). The other
            /// properties are set once at load time.
            /// </summary>
            private bool _selected;
            private string _status = "";

            public int ProductId { get; set; }
            public string Name { get; set; } = "";
            public int Plu { get; set; }
            public long Code { get; set; }
            public string Unit { get; set; } = "";
            public decimal Price { get; set; }
            public bool WeighMode { get; set; }

            public bool Selected
            {
                get { return _selected; }
                set { if (_selected != value) { _selected = value; Raise("Selected"); } }
            }

            public string Status
            {
                get { return _status; }
                set { if (_status != value) { _status = value; Raise("Status"); } }
            }

            /// <summary>
            /// Zero or negative values display as "-". PLU pads to four digits (7 becomes "0007"),
            /// Code pads to seven (123 becomes "0000123"), and the price uses two decimals in the
            /// current culture.
            /// </summary>
            public string PluText { get { return Plu > 0 ? Plu.ToString("0000") : "-"; } }
            public string CodeText { get { return Code > 0 ? Code.ToString("0000000") : "-"; } }
            public string PriceText { get { return Price.ToString("0.00"); } }

            public event PropertyChangedEventHandler PropertyChanged;
            private void Raise(string name)
            {
                // The handler is copied to a local before the null check, so an unsubscribe
                // between the check and the call cannot cause a null invocation.
                var h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>列表里用的文本列：可以选中复制。</summary>
    public class SelectableTextColumn : DataGridTextColumn
    {
        /// <summary>
        /// Each cell gets a borderless, transparent, read-only TextBox instead of the default
        /// TextBlock, so the user can select and copy the text but cannot edit it.
        /// </summary>
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var tb = new TextBox
            {
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(0),
                IsTabStop = false,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            };
            // The foreground is bound to the enclosing DataGridCell so that selected-row text
            // colors still apply to the TextBox.
            tb.SetBinding(Control.ForegroundProperty, new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridCell), 1),
                Path = new PropertyPath("Foreground")
            });

            // The column's Binding is rebuilt as OneWay, because TextBox.Text otherwise binds
            // two-way and could try to write back. Only the listed properties carry over; source
            // settings such as ElementName or Source are not copied, so the binding resolves
            // against the row's DataContext.
            var binding = Binding as Binding;
            if (binding != null)
            {
                BindingOperations.SetBinding(tb, TextBox.TextProperty, new Binding
                {
                    Path = binding.Path,
                    XPath = binding.XPath,
                    Mode = BindingMode.OneWay,
                    Converter = binding.Converter,
                    ConverterParameter = binding.ConverterParameter,
                    ConverterCulture = binding.ConverterCulture,
                    StringFormat = binding.StringFormat,
                    FallbackValue = binding.FallbackValue,
                    TargetNullValue = binding.TargetNullValue,
                    NotifyOnValidationError = binding.NotifyOnValidationError,
                    ValidatesOnDataErrors = binding.ValidatesOnDataErrors
                });
            }
            else if (Binding != null)
            {
                // Binding types that are not a plain Binding, such as MultiBinding, are applied
                // unchanged.
                BindingOperations.SetBinding(tb, TextBox.TextProperty, Binding);
            }

            // ElementStyle normally targets TextBlock and cannot be applied to a TextBox, so only
            // the alignment, font and wrapping setters are copied by hand. Other setters, triggers
            // and any setter with a null value are ignored.
            if (ElementStyle != null)
            {
                foreach (var op in ElementStyle.Setters)
                {
                    var st = op as Setter;
                    if (st == null || st.Value == null) continue;
                    var p = st.Property;
                    if (p == FrameworkElement.HorizontalAlignmentProperty) tb.HorizontalAlignment = (HorizontalAlignment)st.Value;
                    else if (p == FrameworkElement.VerticalAlignmentProperty) tb.VerticalAlignment = (VerticalAlignment)st.Value;
                    else if (p == TextBlock.FontWeightProperty) tb.FontWeight = (FontWeight)st.Value;
                    else if (p == TextBlock.FontSizeProperty) tb.FontSize = (double)st.Value;
                    else if (p == TextBlock.FontFamilyProperty) { var f = st.Value as FontFamily; if (f != null) tb.FontFamily = f; }
                    else if (p == TextBlock.FontStyleProperty) tb.FontStyle = (FontStyle)st.Value;
                    else if (p == TextBlock.TextWrappingProperty) { var w = st.Value as TextWrapping?; if (w != null) tb.TextWrapping = w.Value; }
                }
            }

            return tb;
        }
    }
}
