/*
 * Hosts the settings form for the receipt printer, cash drawer and scale. On Loaded it fills the
 * form for the layer chosen in ScopePicker, from /api/peripheral/scoped or, if that fails, from
 * the local JSON file, and it reloads whenever the picker shows the form again. The print-mode and
 * port-type toggles decide which rows are visible and which port names are listed. Saving merges
 * the form into the local file first, then posts it to the selected scope, where empty values
 * become removals. Static helpers let other screens read the effective configuration, copy it into
 * the local file, and overlay receipt fields onto a print template.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Shared.Config;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PeripheralConfigControl : UserControl
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string _baseUrl;
        private DispatcherTimer _scaleReadTimer;
        /// <summary>
        /// Makes the Loaded handler run its setup once, because WPF raises Loaded again each time
        /// the control re-enters the visual tree; without it the ViewChanged handler would be
        /// subscribed again on each load.
        /// </summary>
        private bool _scopeInitialized;
        /// <summary>
        /// Keys this form is responsible for: the static loaders copy only these from the server
        /// response, and ScopePicker uses them to report which layers set anything.
        /// receipt_format_config and recharge_receipt_config have no control here, so BtnSave_Click
        /// never sends or overwrites them.
        /// </summary>
        public static readonly string[] PeripheralKeys = new[] {
            "printer_mode", "printer_port_type", "printer_port_name", "printer_baud_rate", "printer_driver_name",
            "cash_drawer_enabled", "scale_enabled", "scale_port", "scale_baud_rate", "scale_model",
            "receipt_shop_name", "receipt_sub_title", "receipt_footer1", "receipt_footer2",
            "receipt_auto_print", "receipt_print_copies", "receipt_paper_width",
            "receipt_format_config", "recharge_receipt_config" };
        /// <summary>
        /// The key ScopePicker is asked about when it shows which layer the effective setting comes
        /// from; ApplySettings also reads the print mode through it.
        /// </summary>
        private const string MainKey = "printer_mode";
        /// <summary>
        /// Null or empty shows every section; ApplySectionFilter handles the named values.
        /// </summary>
        private readonly string _onlySection;

        /// <summary>
        /// Parameterless form with every section shown.
        /// </summary>
        public PeripheralConfigControl() : this(null) { }

        /// <summary>onlySection: null=全部 / "printer"=打印机(含小票) / "cashdrawer"=钱柜 / "scale"=电子秤</summary>
        public PeripheralConfigControl(string onlySection)
        {
            _onlySection = onlySection;
            // ApplySectionFilter and the combo loaders touch named XAML elements, so they must run
            // after InitializeComponent.
            InitializeComponent();
            ApplySectionFilter();
            _baseUrl = ApiHelper.GetBaseUrl();
            // Both combos are filled before any settings load, so ApplySettings has items to match
            // saved values against.
            LoadScalePorts();
            LoadInstalledPrinters();
            // Starting state before data arrives: no print mode and COM port type, so
            // UpdatePrintModeUI hides the port, baud and driver rows and disables test print.
            UpdatePrintModeButtonState("none");
            UpdatePortTypeButtonState("COM");
            UpdatePrintModeUI();

            // Created but not started; polling begins only after a scale connection opens
            // successfully.
            _scaleReadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _scaleReadTimer.Tick += ScaleReadTimer_Tick;

            // Server loading waits for Loaded because it needs ScopePicker to be initialized.
            Loaded += PeripheralConfigControl_Loaded;
        }

        private void ApplySectionFilter()
        {
            // No filter: the sections and columns keep their XAML layout.
            if (string.IsNullOrEmpty(_onlySection)) return;
            // Any value other than the three names leaves all flags false, so every section and
            // both columns are collapsed.
            bool p = _onlySection == "printer", c = _onlySection == "cashdrawer", s = _onlySection == "scale";
            secPrinter.Visibility = p ? Visibility.Visible : Visibility.Collapsed;
            secReceipt.Visibility = p ? Visibility.Visible : Visibility.Collapsed;
            secCashDrawer.Visibility = c ? Visibility.Visible : Visibility.Collapsed;
            secScale.Visibility = s ? Visibility.Visible : Visibility.Collapsed;
            // 单页只保留一个板块时:保留的板块铺满整页(清掉列宽占位/列间距),全屏1600x900+仍可用
            colLeft.Visibility = p ? Visibility.Visible : Visibility.Collapsed;
            // The cash drawer and scale sections share the right column; the section that is not
            // selected stays collapsed inside it.
            colRight.Visibility = (c || s) ? Visibility.Visible : Visibility.Collapsed;
            bool l = colLeft.Visibility == Visibility.Visible, r = colRight.Visibility == Visibility.Visible;
            // Example: "scale" gives l=false and r=true, so the widths become 0, 0 and 1*;
            // "printer" gives 1*, 0 and 0. A filter can never show both columns, so the 16-pixel
            // gap is always zeroed here.
            gridSections.ColumnDefinitions[0].Width = l ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            gridSections.ColumnDefinitions[1].Width = (l && r) ? new GridLength(16) : new GridLength(0);
            gridSections.ColumnDefinitions[2].Width = r ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }

        private async void PeripheralConfigControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_scopeInitialized) return;
            _scopeInitialized = true;

            ScopePicker.SetHint("保存到所选范围后，对该范围内的所有收银机/账号生效；未单独配置的范围自动沿用全店设置。");
            ScopePicker.SetStatusKeys(PeripheralKeys);
            // Initialization has to finish first, because LoadLayerAsync reads SelectedScope and
            // SelectedScopeId from the picker.
            await ScopePicker.InitializeAsync();
            // When the picker reports false, the form is only hidden; true reloads the form for
            // whichever layer is now selected.
            ScopePicker.ViewChanged += async showForm =>
            {
                FormPanel.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
                if (showForm)
                {
                    await LoadLayerAsync();
                    UpdateSaveButtonText();
                }
            };

            // Initial fill, then the picker is asked which layer supplies the current print mode.
            await LoadLayerAsync();
            await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
            UpdateSaveButtonText();
        }

        /// <summary>
        /// Restores the captions after the click handlers replace them with progress text.
        /// </summary>
        private void UpdateSaveButtonText()
        {
            btnSave.Content = "保存";
            btnSaveScale.Content = "保存并连接秤";
        }

        private void LoadScalePorts()
        {
            cmbScalePort.Items.Clear();
            // A fixed list of COM1 to COM16, not enumerated from the system. A saved scale port
            // outside this list leaves the current selection in place when ApplySettings runs.
            for (int i = 1; i <= 16; i++) cmbScalePort.Items.Add($"COM{i}");
            cmbScalePort.SelectedIndex = 0;
        }

        private void LoadInstalledPrinters()
        {
            cmbDriverPrinter.Items.Clear();
            // Any failure while reading the installed printers is swallowed, leaving the list
            // empty or partly filled.
            try
            {
                foreach (string p in PrinterSettings.InstalledPrinters)
                    cmbDriverPrinter.Items.Add(p);
                if (cmbDriverPrinter.Items.Count > 0) cmbDriverPrinter.SelectedIndex = 0;
            }
            catch { }
        }

        #region 打印模式切换

        /// <summary>
        /// The Tag of the clicked toggle ("none", "port" or "driver") becomes the only checked
        /// mode. A missing or unknown Tag unchecks all three, which GetCurrentPrintMode reads as
        /// "none".
        /// </summary>
        private void PrintModeBtn_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton tb)
            {
                var mode = tb.Tag?.ToString() ?? "";
                UpdatePrintModeButtonState(mode);
                UpdatePrintModeUI();
            }
        }

        private void UpdatePrintModeButtonState(string activeTag)
        {
            btnPrintNone.IsChecked = activeTag == "none";
            btnPrintPort.IsChecked = activeTag == "port";
            btnPrintDriver.IsChecked = activeTag == "driver";
        }

        /// <summary>
        /// Checks the toggles in a fixed order and falls back to "none" when none of them is
        /// checked.
        /// </summary>
        private string GetCurrentPrintMode()
        {
            if (btnPrintNone.IsChecked == true) return "none";
            if (btnPrintPort.IsChecked == true) return "port";
            if (btnPrintDriver.IsChecked == true) return "driver";
            return "none";
        }

        private void PortTypeBtn_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton tb)
            {
                // A missing Tag means COM. An unrecognized Tag unchecks both toggles, and
                // RefreshPortNames then lists COM ports because LPT is not checked.
                var type = tb.Tag?.ToString() ?? "COM";
                UpdatePortTypeButtonState(type);
                RefreshPortNames();
                UpdateBaudRateVisibility();
            }
        }

        private void UpdatePortTypeButtonState(string activeTag)
        {
            btnLpt.IsChecked = activeTag == "LPT";
            btnCom.IsChecked = activeTag == "COM";
        }

        private void BtnCashDrawer_Changed(object sender, RoutedEventArgs e)
        {
            // 保持按钮视觉状态
        }

        /// <summary>
        /// Visibility rules: port mode shows the port type and name rows, the baud row appears only
        /// for port mode with COM, and driver mode shows the installed printer list. Test print is
        /// enabled for port or driver mode.
        /// </summary>
        private void UpdatePrintModeUI()
        {
            bool none = btnPrintNone.IsChecked == true;
            bool port = btnPrintPort.IsChecked == true;
            bool driver = btnPrintDriver.IsChecked == true;

            rowPortType.Visibility = port ? Visibility.Visible : Visibility.Collapsed;
            rowPortName.Visibility = port ? Visibility.Visible : Visibility.Collapsed;
            bool isCom = port && btnCom.IsChecked == true;
            rowBaudRate.Visibility = isCom ? Visibility.Visible : Visibility.Collapsed;
            rowDriverPrinter.Visibility = driver ? Visibility.Visible : Visibility.Collapsed;

            btnTestPrint.IsEnabled = !none;

            // Rebuilding the list also resets the chosen port to the first entry, so a caller that
            // wants a saved port has to select it again afterwards.
            if (port) RefreshPortNames();
        }

        private void UpdateBaudRateVisibility()
        {
            // Same rule as in UpdatePrintModeUI, used when only the port type changes.
            bool isCom = btnCom.IsChecked == true && btnPrintPort.IsChecked == true;
            rowBaudRate.Visibility = isCom ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Lists LPT1 to LPT3 or COM1 to COM16 depending on the LPT toggle, then selects the first
        /// entry.
        /// </summary>
        private void RefreshPortNames()
        {
            cmbPortName.Items.Clear();
            var type = btnLpt.IsChecked == true ? "LPT" : "COM";
            if (type == "LPT")
            {
                for (int i = 1; i <= 3; i++) cmbPortName.Items.Add($"LPT{i}");
                cmbPortName.SelectedIndex = 0;
            }
            else
            {
                for (int i = 1; i <= 16; i++) cmbPortName.Items.Add($"COM{i}");
                cmbPortName.SelectedIndex = 0;
            }
        }

        #endregion

        #region 秤实时读取

        /// <summary>
        /// Runs every 300 ms while the timer is active and shows the ScaleService singleton's
        /// current state. The weight uses three decimals, so a reading of 1.5 shows as "1.500".
        /// </summary>
        private void ScaleReadTimer_Tick(object sender, EventArgs e)
        {
            var scale = ScaleService.Instance;
            if (scale.IsConnected)
            {
                txtScaleWeight.Text = scale.CurrentWeight.ToString("F3");
                txtScaleStable.Text = scale.IsStable ? "稳定" : "不稳定";
                txtScaleStable.Foreground = scale.IsStable
                    ? new SolidColorBrush(Color.FromRgb(16, 185, 129))
                    : Brushes.Orange;
            }
            else
            {
                txtScaleWeight.Text = "--";
                txtScaleStable.Text = "未连接";
                // The theme color is looked up on every tick while disconnected, so the
                // disconnected text follows the current theme.
                txtScaleStable.Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextSecondary"));
            }
        }

        #endregion

        #region 保存并连接秤

        /// <summary>
        /// Saves the scale section and, if the scale is enabled, reconnects it. The button stays
        /// disabled until the finally block runs, which blocks overlapping connect attempts.
        /// </summary>
        private async void BtnSaveScale_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnSaveScale.IsEnabled = false;
                btnSaveScale.Content = "连接中...";

                var scale = ScaleService.Instance;
                // Closes any existing connection and stops polling first, so a changed port, baud
                // rate or model takes effect through a fresh Open.
                scale.Close();
                _scaleReadTimer.Stop();

                // Disabled path: the local file and the selected layer both get scale_enabled "0",
                // and the current port, baud rate and model are stored with it.
                if (btnScaleEnabled.IsChecked != true)
                {
                    txtScaleWeight.Text = "--";
                    txtScaleStable.Text = "";
                    SaveScaleConfigLocal();
                    bool okScaleOff = await SaveScaleScopedAsync("0", cmbScalePort.Text, ((ComboBoxItem)cmbScaleBaudRate.SelectedItem)?.Content?.ToString() ?? "9600", GetScaleModel());
                    MessageBox.Show("电子秤已禁用" + (okScaleOff ? "（已保存到" + ScopePicker.SelectedLabel + "）" : "（分层同步失败：本机已保存，请检查网络后重新保存）"), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string port = cmbScalePort.Text;
                // Reads the combo's Text, so an empty or cleared box stops the flow before Open is
                // called.
                if (string.IsNullOrEmpty(port))
                {
                    MessageBox.Show("请选择COM口", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // With no baud item selected this falls back to 9600; non-numeric content would
                // throw and is reported by the catch below.
                int baud = int.Parse(((ComboBoxItem)cmbScaleBaudRate.SelectedItem)?.Content?.ToString() ?? "9600");
                // The configuration is saved only after the port opens. A failed Open saves
                // nothing, either locally or on the server.
                if (scale.Open(port, baud, GetScaleModel()))
                {
                    _scaleReadTimer.Start();
                    SaveScaleConfigLocal();
                    bool okScaleOn = await SaveScaleScopedAsync("1", port, baud.ToString(), GetScaleModel());
                    MessageBox.Show("电子秤已连接，当前读数实时显示中" + (okScaleOn ? "（已保存到" + ScopePicker.SelectedLabel + "）" : "\n分层同步失败：本机已保存，请检查网络后重新保存"), "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    txtScaleWeight.Text = "--";
                    txtScaleStable.Text = "连接失败";
                    txtScaleStable.Foreground = Brushes.Red;
                    MessageBox.Show("连接失败，请检查COM口和波特率设置", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("连接失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit path, including the early returns.
                btnSaveScale.IsEnabled = true;
                UpdateSaveButtonText();
            }
        }

        /// <summary>
        /// The model identifier is the selected item's Tag, not its display text; it falls back to
        /// "dingjian_os2" when nothing is selected or the item has no Tag.
        /// </summary>
        private string GetScaleModel()
        {
            try
            {
                var item = cmbScaleModel.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag != null) return item.Tag.ToString();
            }
            catch { }
            return "dingjian_os2";
        }

        /// <summary>
        /// Merges only the four scale keys into the existing local file, so printer and receipt
        /// keys already in it are kept. Read and write errors are swallowed.
        /// </summary>
        private void SaveScaleConfigLocal()
        {
            try
            {
                var local = LoadLocalConfig() ?? new JObject();
                local["scale_enabled"] = btnScaleEnabled.IsChecked == true ? "1" : "0";
                local["scale_port"] = cmbScalePort.Text;
                local["scale_baud_rate"] = ((ComboBoxItem)cmbScaleBaudRate.SelectedItem)?.Content?.ToString() ?? "9600";
                local["scale_model"] = GetScaleModel();
                var json = JsonConvert.SerializeObject(local, Formatting.Indented);
                File.WriteAllText(LocalConfigPath, json, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>把电子秤设置写入当前层(ScopePicker选中层级)；返回是否写服务端成功</summary>
        private async Task<bool> SaveScaleScopedAsync(string enabled, string port, string baud, string model)
        {
            try
            {
                // Sends only the four scale keys with no remove list, so this never clears other
                // keys in the layer.
                var req = new JObject
                {
                    ["scope"] = ScopePicker.SelectedScope,
                    ["scopeId"] = ScopePicker.SelectedScopeId,
                    ["settings"] = new JObject
                    {
                        ["scale_enabled"] = enabled,
                        ["scale_port"] = port,
                        ["scale_baud_rate"] = baud,
                        ["scale_model"] = model
                    }
                };
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", req.ToString()));
                // A missing or false success field counts as failure, and the picker is not
                // refreshed.
                if (!(resp.Value<bool?>("success") == true)) return false;
                // The status refresh comes first, then the picker recomputes which layer supplies
                // the print mode.
                await ScopePicker.RefreshScopeStatusAsync();
                await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
                return true;
            }
            catch { return false; }
        }

        #endregion

        #region 有效配置加载（全局静态方法）

        /// <summary>加载有效的外设配置（优先服务端，回退本地）</summary>
        public static async Task<JObject> LoadEffectivePeripheralAsync()
        {
            // The local file is the base. The returned object is never null; it is empty when no
            // source has data.
            var local = LoadLocalConfig();
            if (local == null) local = new JObject();

            // 优先服务端 /api/peripheral/effective
            var serverOk = false;
            try
            {
                // Asks the server for values already resolved for this user and store, waiting up
                // to 8 seconds.
                var json = await ApiHelper.GetAsync($"/api/peripheral/effective?userId={CurrentSession.UserId}&storeId={CurrentSession.StoreId}", 8000);
                var resp = JObject.Parse(json);
                if (resp.Value<bool?>("success") == true)
                {
                    var serverSettings = resp["data"] as JObject;
                    if (serverSettings != null)
                    {
                        foreach (var key in PeripheralKeys)
                        {
                            var val = serverSettings.Value<string>(key);
                            // Only non-empty server values for PeripheralKeys replace local ones.
                            // For example, a server scale_port of "COM3" overrides a local "COM1",
                            // while an empty server receipt_sub_title keeps the local text.
                            if (!string.IsNullOrEmpty(val)) local[key] = val;
                        }
                    }
                    // A response with success true counts as reachable even if data is missing,
                    // and in that case the store fallback below is skipped.
                    serverOk = true;
                }
            }
            catch { }

            // 服务端不可用时，本地缺失的 key 从 store config 回退
            if (!serverOk && CurrentSession.StoreId > 0)
            {
                try
                {
                    var deviceJson = await ApiHelper.GetAsync($"/api/stores/{CurrentSession.StoreId}/device-config", 10000);
                    var storePeripheral = JObject.Parse(deviceJson)["peripheral"] as JObject;
                    if (storePeripheral != null)
                    {
                        foreach (var prop in storePeripheral.Properties())
                        {
                            // A null token becomes "", which the check below skips.
                            var val = prop.Value == null || prop.Value.Type == JTokenType.Null ? "" : prop.Value.ToString();
                            if (!string.IsNullOrEmpty(val) && string.IsNullOrEmpty(local.Value<string>(prop.Name) ?? ""))
                                local[prop.Name] = val;
                        }
                    }
                }
                catch { }
            }
            return local;
        }

        /// <summary>
        /// 启动时把服务端生效配置静默写进本地文件：
        /// 无该工具的后台权限（如库管员）也能拿到店长在后台配的打印机/门店小票配置，
        /// 而不是只读到上次手动保存的本地快照。仅覆盖服务端有值的key，服务端没有的保留本地原值。
        /// </summary>
        public static async Task SyncEffectiveToLocalAsync()
        {
            try
            {
                var json = await ApiHelper.GetAsync($"/api/peripheral/effective?userId={CurrentSession.UserId}&storeId={CurrentSession.StoreId}", 8000);
                var resp = JObject.Parse(json);
                // Leaves the local file untouched when the server does not report success or sends
                // no data object.
                if (resp.Value<bool?>("success") != true) return;
                var settings = resp["data"] as JObject;
                if (settings == null) return;

                var local = LoadLocalConfig() ?? new JObject();
                bool changed = false;
                foreach (var key in PeripheralKeys)
                {
                    var val = settings.Value<string>(key);
                    if (!string.IsNullOrEmpty(val))
                    {
                        local[key] = val;
                        // Marks a change for every non-empty server value, even one equal to the
                        // local value, so the file is rewritten whenever the server has any value.
                        changed = true;
                    }
                }
                if (changed)
                {
                    var content = JsonConvert.SerializeObject(local, Formatting.Indented);
                    File.WriteAllText(LocalConfigPath, content, System.Text.Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// 把外设设置页"门店小票信息"里的字段叠加进SalesForm/RechargeForm当前的打印字段：
        /// 设置页有值的字段覆盖默认值，设置页留空的字段保持原样（优先级：设置页非空 > 原有/默认）
        /// </summary>
        public static void ApplyStoreReceipt(JObject receipt, JObject peripheral)
        {
            // Either object being null leaves the receipt unchanged.
            if (receipt == null || peripheral == null) return;
            void CopyIfNonEmpty(string from, string to)
            {
                var val = peripheral.Value<string>(from);
                if (!string.IsNullOrEmpty(val)) receipt[to] = val;
            }
            // Maps each setting to its template field by dropping the "receipt_" prefix.
            // receipt_auto_print and the two format config keys are not copied.
            CopyIfNonEmpty("receipt_shop_name", "shop_name");
            CopyIfNonEmpty("receipt_sub_title", "sub_title");
            CopyIfNonEmpty("receipt_footer1", "footer1");
            CopyIfNonEmpty("receipt_footer2", "footer2");
            CopyIfNonEmpty("receipt_paper_width", "paper_width");
            CopyIfNonEmpty("receipt_print_copies", "print_copies");
        }

        #endregion

        #region 读取/写入生效配置

        private async Task LoadLayerAsync()
        {
            var serverOk = false;
            try
            {
                // Asks for the single layer the picker has selected; the form is filled from the
                // response's "merged" object.
                var json = await ApiHelper.GetAsync($"/api/peripheral/scoped?scope={ScopePicker.SelectedScope}&scopeId={ScopePicker.SelectedScopeId}", 8000);
                var resp = JObject.Parse(json);
                if (resp.Value<bool?>("success") == true)
                {
                    // A successful response without "merged" applies an empty object, which resets
                    // every control to ApplySettings' defaults.
                    var merged = resp["merged"] as JObject ?? new JObject();
                    ApplySettings(merged);
                    serverOk = true;
                }
            }
            catch { }

            // The local file is used only when the scoped request throws or does not report
            // success. If there is no local file either, the form keeps whatever it showed before.
            if (!serverOk)
            {
                var local = LoadLocalConfig();
                if (local != null) ApplySettings(local);
            }

            // 加载完成后，如果电子秤已启用则尝试自动连接秤
            if (btnScaleEnabled.IsChecked == true) { AutoConnectScale(); }
        }

        /// <summary>
        /// Opens the scale with the form's current values without showing any message. Any failure
        /// is swallowed and polling does not start.
        /// </summary>
        private async void AutoConnectScale()
        {
            try
            {
                var port = cmbScalePort.Text;
                if (string.IsNullOrEmpty(port)) return;
                int baud = int.Parse(((ComboBoxItem)cmbScaleBaudRate.SelectedItem)?.Content?.ToString() ?? "9600");
                if (ScaleService.Instance.Open(port, baud, GetScaleModel()))
                {
                    _scaleReadTimer.Start();
                }
            }
            catch { }
        }

        /// <summary>应用设置到UI</summary>
        private void ApplySettings(JObject data)
        {
            // 用 data.ContainsKey 判断"该字段是否存在"，缺失时回退默认值
            string GetData(string key, string def = "")
            {
                // A present key wins over the default even when its value is empty, so a stored ""
                // shows as an empty field rather than the default text.
                return data.ContainsKey(key) ? data[key].ToString() : def;
            }

            string printMode = GetData(MainKey, "none");
            // The order matters: UpdatePrintModeUI may rebuild the port list using the previous
            // port type, so the list is rebuilt again below once the loaded type is set.
            UpdatePrintModeButtonState(printMode);
            UpdatePrintModeUI();

            string portType = GetData("printer_port_type", "COM");
            UpdatePortTypeButtonState(portType);

            string portName = GetData("printer_port_name", "COM1");
            // Rebuilds the list for the loaded port type before searching it for the saved name.
            RefreshPortNames();
            for (int i = 0; i < cmbPortName.Items.Count; i++)
                if (cmbPortName.Items[i].ToString() == portName) { cmbPortName.SelectedIndex = i; break; }
            // A saved name that is not in the list, such as "COM20", is written straight into the
            // combo's text.
            if (cmbPortName.Text != portName) cmbPortName.Text = portName;

            string baud = GetData("printer_baud_rate", "9600");
            // The printer baud rate is assigned as text without checking it against the combo's
            // items.
            cmbBaudRate.Text = baud;

            string driverName = GetData("printer_driver_name", "");
            // When the saved driver printer is not installed on this machine, the first installed
            // printer stays selected.
            for (int i = 0; i < cmbDriverPrinter.Items.Count; i++)
                if (cmbDriverPrinter.Items[i].ToString() == driverName) { cmbDriverPrinter.SelectedIndex = i; break; }

            btnCashDrawer.IsChecked = GetData("cash_drawer_enabled", "0") == "1";
            btnScaleEnabled.IsChecked = GetData("scale_enabled", "0") == "1";

            string sp = GetData("scale_port", "COM1");
            for (int i = 0; i < cmbScalePort.Items.Count; i++)
                if (cmbScalePort.Items[i].ToString() == sp) { cmbScalePort.SelectedIndex = i; break; }
            string sb = GetData("scale_baud_rate", "9600");
            // Scale baud rate and print copies match on the item's Content, while scale model and
            // paper width match on its Tag. An unmatched value leaves the previous selection.
            for (int i = 0; i < cmbScaleBaudRate.Items.Count; i++)
                if (((ComboBoxItem)cmbScaleBaudRate.Items[i]).Content.ToString() == sb) { cmbScaleBaudRate.SelectedIndex = i; break; }
            string sm = GetData("scale_model", "dingjian_os2");
            for (int i = 0; i < cmbScaleModel.Items.Count; i++)
                if (((ComboBoxItem)cmbScaleModel.Items[i]).Tag?.ToString() == sm) { cmbScaleModel.SelectedIndex = i; break; }

            // An empty or missing shop name falls back to the product name from OemConfig.
            txtShopName.Text = GetData("receipt_shop_name", OemConfig.Instance.ProductName);
            txtSubTitle.Text = GetData("receipt_sub_title", "");
            txtFooter1.Text = GetData("receipt_footer1", "谢谢惠顾，欢迎下次光临!");
            txtFooter2.Text = GetData("receipt_footer2", "");
            btnAutoPrint.IsChecked = GetData("receipt_auto_print", "1") == "1";

            string copies = GetData("receipt_print_copies", "1");
            for (int i = 0; i < cmbPrintCopies.Items.Count; i++)
                if (((ComboBoxItem)cmbPrintCopies.Items[i]).Content.ToString() == copies) { cmbPrintCopies.SelectedIndex = i; break; }

            string paperWidth = GetData("receipt_paper_width", "80");
            for (int i = 0; i < cmbPaperWidth.Items.Count; i++)
                if (((ComboBoxItem)cmbPaperWidth.Items[i]).Tag.ToString() == paperWidth) { cmbPaperWidth.SelectedIndex = i; break; }
        }

        #endregion

        #region 读取/写入本地文件

        public static string LocalConfigPath
        {
            get
            {
                try
                {
                    // The file lives under the user's AppData in "talranix". If that fails, it
                    // falls back to the app folder, the same place as the old path.
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "talranix");
                    // The getter creates the folder when it is missing, and every read and write
                    // of the local config goes through it.
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    return Path.Combine(dir, "peripheral_config.json");
                }
                catch { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "peripheral_config.json"); }
            }
        }

        /// <summary>
        /// The app-folder location; only LoadLocalConfig reads it, as a source to copy from.
        /// </summary>
        private static string OldLocalConfigPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "peripheral_config.json"); }
        }

        /// <summary>
        /// Values from the form overwrite matching keys, and empty strings are written as empty
        /// values rather than removed.
        /// </summary>
        private void SaveLocalConfig(Dictionary<string, string> settings)
        {
            try
            {
                // Merges these keys into the existing file, as SaveScaleConfigLocal does, so keys
                // not in it, such as ai_activated and receipt_format_config, are kept.
                var local = LoadLocalConfig() ?? new JObject();
                foreach (var kv in settings) local[kv.Key] = kv.Value;
                var json = JsonConvert.SerializeObject(local, Formatting.Indented);
                File.WriteAllText(LocalConfigPath, json, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when neither file exists or the content cannot be parsed; callers replace
        /// null with an empty object.
        /// </summary>
        public static JObject LoadLocalConfig()
        {
            try
            {
                if (File.Exists(LocalConfigPath))
                {
                    var json = File.ReadAllText(LocalConfigPath, System.Text.Encoding.UTF8);
                    return JObject.Parse(json);
                }

                // Reached only when the AppData file is missing. The app-folder file's raw text is
                // copied there, so later calls read the new location.
                if (File.Exists(OldLocalConfigPath))
                {
                    try
                    {
                        var json = File.ReadAllText(OldLocalConfigPath, System.Text.Encoding.UTF8);
                        var data = JObject.Parse(json);
                        var dir = Path.GetDirectoryName(LocalConfigPath);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllText(LocalConfigPath, json, System.Text.Encoding.UTF8);
                        return data;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        #endregion

        public void ApplyTheme(bool isDark)
        {
            // 颜色通过资源绑定自动更新，无需手动处理
        }

        #region 按钮事件

        /// <summary>
        /// Builds the full form as key/value strings, saves it locally, then posts it to the
        /// selected layer and reports which of the two steps succeeded.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnSave.IsEnabled = false;
                btnSave.Content = "保存中...";

                // Every key the form edits is included. Empty text fields here become removals in
                // SaveScopedAsync rather than stored empty values.
                var settings = new Dictionary<string, string>
                {
                    { MainKey, GetCurrentPrintMode() },
                    { "printer_port_type", btnLpt.IsChecked == true ? "LPT" : "COM" },
                    { "printer_port_name", cmbPortName.Text },
                    { "printer_baud_rate", cmbBaudRate.Text },
                    { "printer_driver_name", cmbDriverPrinter.SelectedItem?.ToString() ?? "" },
                    { "cash_drawer_enabled", btnCashDrawer.IsChecked == true ? "1" : "0" },
                    { "receipt_shop_name", txtShopName.Text },
                    { "receipt_sub_title", txtSubTitle.Text },
                    { "receipt_footer1", txtFooter1.Text },
                    { "receipt_footer2", txtFooter2.Text },
                    { "receipt_auto_print", btnAutoPrint.IsChecked == true ? "1" : "0" },
                    { "receipt_print_copies", ((ComboBoxItem)cmbPrintCopies.SelectedItem)?.Content?.ToString() ?? "1" },
                    { "receipt_paper_width", ((ComboBoxItem)cmbPaperWidth.SelectedItem)?.Tag?.ToString() ?? "80" },
                    { "scale_enabled", btnScaleEnabled.IsChecked == true ? "1" : "0" },
                    { "scale_port", cmbScalePort.Text },
                    { "scale_baud_rate", ((ComboBoxItem)cmbScaleBaudRate.SelectedItem)?.Content?.ToString() ?? "9600" },
                    { "scale_model", GetScaleModel() }
                };

                // The local save comes first, so the form is kept on this machine even when the
                // server cannot be reached.
                SaveLocalConfig(settings);

                // A false result (the server rejected the save) and an exception (the server could
                // not be reached) show different messages.
                try
                {
                    if (await SaveScopedAsync(settings))
                        MessageBox.Show($"配置已保存到{ScopePicker.SelectedLabel}，收银时按「账号 > 门店 > 全店」就近覆盖生效", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show("本地配置已保存（分层同步失败：请检查网络后重新保存）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch
                {
                    MessageBox.Show("本地配置已保存（服务端未连接，不影响本地使用）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSave.IsEnabled = true;
                UpdateSaveButtonText();
            }
        }

        /// <summary>当前表单=改选中层级,保存空串=清除该层(用户/自定义账号);总部/门店是兜底层永不返回未设置,只允许设值</summary>
        private async Task<bool> SaveScopedAsync(Dictionary<string, string> settings)
        {
            var sd = new JObject();
            var clears = new JArray();
            foreach (var kv in settings)
            {
                // For example, an empty txtSubTitle sends "receipt_sub_title" in the remove array
                // instead of an empty value, which clears that key from the layer.
                if (string.IsNullOrEmpty(kv.Value)) clears.Add(kv.Key);
                else sd[kv.Key] = kv.Value;
            }
            var req = new JObject
            {
                ["scope"] = ScopePicker.SelectedScope,
                ["scopeId"] = ScopePicker.SelectedScopeId,
                ["settings"] = sd
            };
            // The remove array is attached only when something needs clearing.
            if (clears.Count > 0) req["remove"] = clears;
            // Unlike SaveScaleScopedAsync, network and parse exceptions propagate here and are
            // handled by BtnSave_Click.
            var resp = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", req.ToString()));
            if (!(resp.Value<bool?>("success") == true)) return false;
            await ScopePicker.RefreshScopeStatusAsync();
            await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
            return true;
        }

        /// <summary>
        /// Prints directly from the current form values, whether or not they have been saved, and
        /// runs synchronously on the UI thread.
        /// </summary>
        private void BtnTestPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var mode = GetCurrentPrintMode();
                if (mode == "none")
                {
                    MessageBox.Show("请先选择打印模式", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                btnTestPrint.IsEnabled = false;
                btnTestPrint.Content = "打印中...";

                var portName = cmbPortName.Text;
                var driverName = cmbDriverPrinter.Text;
                string portType = "LPT";
                string executable = "PRINT";

                if (mode == "driver")
                {
                    portType = "DRIVER";
                    // In driver mode the printer name is sent both as the port name and as the
                    // driver name argument.
                    portName = driverName;
                }
                else if (mode == "port")
                {
                    // In port mode the type comes from the name's prefix rather than the LPT/COM
                    // toggle, so "com3" becomes COM and any other name becomes LPT.
                    if (portName.ToUpper().StartsWith("COM")) portType = "COM";
                    else portType = "LPT";
                }

                bool success = false;
                string errorMsg = "";
                try
                {
                    // A baud rate that is not a number falls back to 9600.
                    var printer = new EscPosPrinter(executable, portType, portName, int.TryParse(cmbBaudRate.Text, out var baudRate) ? baudRate : 9600, mode == "driver" ? driverName : "");
                    printer.TestPrint();
                    success = true;
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                }

                if (success)
                    MessageBox.Show("测试打印已发送，请检查打印机", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("测试打印失败: " + errorMsg, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("测试打印失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the button even after the early return for "none" mode.
                btnTestPrint.IsEnabled = true;
                btnTestPrint.Content = "测试打印";
            }
        }

        private async void BtnOpenCashDrawer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnOpenCashDrawer.IsEnabled = false;
                btnOpenCashDrawer.Content = "弹出中...";

                // The drawer is opened through the server endpoint with no request body, not
                // through the local printer settings on this form.
                var json = await ApiHelper.PostAsync("/api/peripheral/open-cash-drawer", null);
                var result = JObject.Parse(json);
                if (result.Value<bool>("success"))
                    MessageBox.Show("钱箱弹出指令已发送", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("弹出失败: " + result.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("弹出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnOpenCashDrawer.IsEnabled = true;
                btnOpenCashDrawer.Content = "测试弹出钱箱";
            }
        }

        #endregion
    }
}
