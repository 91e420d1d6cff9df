/*
 * Handles scanned or typed codes, the serial scale and the optional AI vision plugin for the
 * cashier screen, and recolours its parts for light or dark mode. A keyword is matched locally
 * first, then against the server when online, and the number of matches decides between adding to
 * the cart, showing a list, or warning. InitScaleAsync loads the peripheral config, subscribes
 * OnScaleWeightChanged to the shared ScaleService and opens the port, then starts the plugin and
 * syncs products to it. Stable weights can start TriggerAiRecognize, which the _aiRecognizing flag
 * guards. _allProducts feeds the recognition lookup and the product sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl
    {
        /// <summary>
        /// 设置搜索：统一处理回车/扫码条码输入
        /// 逻辑：本地导入的商品数据（SQLite products 表）中精确匹配编码或条码
        ///       命中 0 条 → 服务器查询兜底 → 再没有才弹窗提示
        ///       命中 1 条 → 直接加购物车
        ///       命中多条 → 手动搜索模式，展示列表让用户选
        /// </summary>
        private async Task AddBySearchSettingsAsync(string keyword)
        {
            // 先精确匹配编码或条码
            var matched = MatchProductsByKeyword(keyword);

            // 本地未命中 → 服务器查询兜底

            if (matched.Count == 0 && !Services.OfflineMode.IsOffline)
            {
                // The local match runs again after the server load, so a server hit only counts if
                // the load makes it visible to MatchProductsByKeyword. In offline mode this step
                // is skipped, and a local miss goes straight to the warning.
                await LoadSearchProductsFromServerAsync(keyword, true);
                matched = MatchProductsByKeyword(keyword);
            }

            // The count decides the path: exactly one hit is added at once, two or more open the
            // manual list, and zero ends in a warning.
            if (matched.Count == 1)
            {
                // 唯一命中 → 直接加购物车
                await AddProductItemAsync(matched[0]);
            }
            else if (matched.Count > 1)
            {
                // 多条命中 → 手动搜索模式，展示列表
                SearchBox.Text = keyword;
                // The keyword goes into the box with the caret at its end, so the cashier can keep
                // typing to narrow the rendered list.
                SearchBox.CaretIndex = keyword.Length;
                RenderProducts(true);
            }
            else
            {
                // 完全没命中（本地 + 服务器都没有）
                if (keyword.Length > 20 && keyword.All(char.IsDigit))
                {
                    // A miss longer than 20 characters that is all digits is taken as merged
                    // scans. For example, two 13-digit barcodes read together give 26 digits and
                    // get this slow-down hint.
                    ModernMessageBox.Show($"未找到商品：{keyword}\n\n条码长度异常，疑似快速连扫导致多条码合并，请放慢扫码速度",
                        "提示", ModernMessageBox.MsgBoxType.Warning);
                }
                else
                {
                    // Every other miss, including short or non-numeric keywords, gets the plain
                    // not-found message.
                    ModernMessageBox.Show($"未找到商品：{keyword}", "提示", ModernMessageBox.MsgBoxType.Warning);
                }
            }
        }

        /// <summary>
        /// GotFocus 事件
        /// </summary>
        protected override void OnGotFocus(System.Windows.RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // Focus that reaches the control is passed on to the search box, so scanner input
            // lands there.
            KeepFocusOnSearchBox();
        }

        // ============ 称重相关 ============

        private async Task InitScaleAsync()
        {
            // Any exception in config loading or scale setup is swallowed, so the cashier screen
            // still works without a scale.
            try
            {
                // 加载生效配置（优先设备配置）
                var config = await PeripheralConfigControl.LoadEffectivePeripheralAsync();
                // With no effective config, neither the scale nor the AI plugin is started.
                if (config == null)
                    return;

                // 连接秤
                if (config["scale_enabled"]?.Value<string>() == "1")
                {
                    string comPort = config["scale_port"]?.Value<string>() ?? "COM1";
                    // int.Parse throws on a non-numeric baud rate. The outer catch then ends the
                    // whole method, so the AI plugin is not started either.
                    int baudRate = int.Parse(config["scale_baud_rate"]?.Value<string>() ?? "9600");
                    string scaleModel = config["scale_model"]?.Value<string>() ?? "dingjian_os2";

                    var scale = ScaleService.Instance;
                    // The handler is attached before Open and stays attached even if Open fails.
                    // Each call of this method adds one more subscription to the singleton's
                    // event.
                    scale.WeightChanged += OnScaleWeightChanged;
                    // Open runs on a worker thread so a blocking serial open does not freeze the
                    // UI. The readout is reset and the tare button shown only when Open returns
                    // true.
                    if (await Task.Run(() => scale.Open(comPort, baudRate, scaleModel)))
                    {
                        ScaleWeightText.Text = "0.000 kg";
                        ScaleWeightText.Foreground = ThemeManager.Brush("Success");
                        ScaleStatusText.Text = "已连接";
                        BtnScaleTare.Visibility = Visibility.Visible;
                    }
                }

                // 尝试启动AI称重引擎
                try
                {
                    // The plugin executable is expected under the application's base directory. If
                    // the file is missing, the AI engine is skipped.
                    var pluginPath = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        "SFScalePlugin",
                        "SFScalePlugin.exe");

                    // Starting the engine needs both the executable and the saved activation flag.
                    if (System.IO.File.Exists(pluginPath) &&
                        AiScaleConfigControl.IsAiActivated())
                    {
                        // The service is created for the saved camera index. An instance that is
                        // already initialized is reused instead of being initialized again.
                        var sfAi = Services.SFAIService.GetOrCreate(pluginPath, AiScaleConfigControl.GetSavedCameraIndex());

                        // 已初始化则直接复用，否则初始化引擎
                        if (sfAi.IsInitialized || await sfAi.InitAIAsync())
                        {
                            _sfAiService = sfAi;
                            // _aiScaleEnabled is set to false here, so stable weights do not
                            // trigger recognition until something else sets it. Here the engine is
                            // only made available.
                            _aiScaleEnabled = false;
                            BtnAILearn.Visibility = Visibility.Visible;
                            // 通知MainWindow启用智能视觉按钮
                            NotifyMainWindowEngineAvailable(true, false);
                            // 同步商品库到AI
                            await SyncProductsToAiAsync();
                        }
                        else
                        {
                            // A failed init clears the saved activation, so later starts skip the
                            // plugin until it is activated again. The plugin is then stopped, and
                            // any error from stopping is ignored.
                            AiScaleConfigControl.SaveAiActivated(false);
                            try { sfAi.StopPlugin(out _); } catch { }
                        }
                    }
                    else if (System.IO.File.Exists(pluginPath))
                    {
                        AiScaleConfigControl.IsAiActivated();
                    }
                }
                catch (Exception) { }
            }
            catch (Exception)
            {
                // 静默失败
            }
        }

        /// <summary>
        /// UI updates are marshalled through Dispatcher.BeginInvoke, because the scale event may be
        /// raised off the UI thread.
        /// </summary>
        private void OnScaleWeightChanged(decimal weight, bool isStable)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only a stable positive reading is stored in _currentScaleWeight. Unstable or
                // zero readings reset it to 0, so readers see a usable weight only while the scale
                // has settled.
                if (isStable && weight > 0)
                {
                    // F3 gives gram resolution. For example, a stable 0.5 shows as "0.500 kg".
                    ScaleWeightText.Text = $"{weight:F3} kg";
                    ScaleWeightText.Foreground = ThemeManager.Brush("Success");
                    ScaleStatusText.Text = "稳定";
                    _currentScaleWeight = weight;
                    BtnScaleTare.Visibility = Visibility.Visible;

                    // 称重稳定 → 触发AI识别（如果已启用且引擎已初始化）
                    if (_aiScaleEnabled && _sfAiService != null && _sfAiService.IsInitialized && !_aiRecognizing)
                    {
                        // Recognition is started without being awaited. It receives the weight
                        // from this reading and is skipped while another recognition is running.
                        TriggerAiRecognize(weight);
                    }
                }
                else
                {
                    // An unstable positive weight shows in orange with an unstable status. Zero
                    // shows 0.000 kg with an empty status and hides the tare button.
                    ScaleWeightText.Text = weight > 0 ? $"{weight:F3} kg" : "0.000 kg";
                    ScaleWeightText.Foreground = weight > 0
                        ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8F00"))  // 橙色表示不稳定
                        : ThemeManager.Brush("Success");
                    ScaleStatusText.Text = weight > 0 ? "不稳定" : "";
                    _currentScaleWeight = 0;
                    BtnScaleTare.Visibility = weight > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }));
        }

        /// <summary>
        /// AI视觉识别（称重稳定后触发）
        /// </summary>
        private async void TriggerAiRecognize(decimal weight)
        {
            // The only caller here runs on the dispatcher, so this check-and-set cannot interleave
            // with another one. Overlapping stable readings therefore never start a second
            // recognition.
            if (_aiRecognizing) return;
            _aiRecognizing = true;

            try
            {
                // 调用插件识别
                var result = await _sfAiService.RecognizeAsync(5);

                // A null or empty result ends quietly and leaves the cart unchanged.
                if (result == null || result.Items == null || result.Items.Count == 0)
                    return;

                // A single candidate is added with no prompt, at the weight captured when the
                // reading settled.
                if (result.Items.Count == 1)
                {
                    // 单一命中 → 自动加购物车
                    var item = result.Items[0];
                    var code = item.Code;
                    // 匹配本地商品数据（按条码或商品ID）
                    var product = _allProducts.FirstOrDefault(p => p.Barcode == code || p.Id.ToString() == code);
                    if (product != null)
                    {
                        AddToCart(product, weight);
                        // 自动确认
                        await _sfAiService.ConfirmAsync(code, product.Name);
                    }
                }
                else
                {
                    // 多商品 → 打开弹窗让用户选择
                    var candidates = result.Items.Select(i => new Dialogs.RecognizeCandidate
                    {
                        Plu = i.Code,
                        Name = i.Name,
                        Price = i.Price,
                        Confidence = $"{i.Confidence * 100:F1}%",
                        RequestId = result.RequestId
                    }).ToList();

                    // The dialog is modal, owned by the parent window, and gets the weight as a
                    // double. Cancelling or choosing nothing adds nothing.
                    var dialog = new Dialogs.AIRecognizeDialog(candidates, (double)weight);
                    dialog.Owner = GetParentWindow();
                    if (dialog.ShowDialog() == true && dialog.SelectedCandidate != null)
                    {
                        // The chosen candidate's Plu goes through the same Barcode-or-Id lookup as
                        // the single-hit path.
                        var product = _allProducts.FirstOrDefault(p => p.Barcode == dialog.SelectedCandidate.Plu || p.Id.ToString() == dialog.SelectedCandidate.Plu);
                        if (product != null)
                        {
                            AddToCart(product, weight);
                            // 记录用户选择
                            await _sfAiService.ConfirmAsync(dialog.SelectedCandidate.Plu, dialog.SelectedCandidate.Name);
                        }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // The flag is cleared in finally, so an exception or early return never blocks
                // later recognitions.
                _aiRecognizing = false;
            }
        }

        /// <summary>
        /// 同步商品库到AI引擎
        /// 用 Barcode 作为编码值（无条码时用商品ID）
        /// </summary>
        private async Task SyncProductsToAiAsync()
        {
            try
            {
                // Nothing is sent until the engine is initialized.
                if (_sfAiService == null || !_sfAiService.IsInitialized) return;

                var products = new Dictionary<string, string>();
                foreach (var p in _allProducts)
                {
                    // A product with a null Barcode is keyed by its Id. For example, Barcode null
                    // and Id 42 give the key "42".
                    var barcode = p.Barcode ?? p.Id.ToString();
                    // When two products share a key, the first in _allProducts keeps it, because a
                    // plain assignment would overwrite it.
                    if (!products.ContainsKey(barcode))
                        products[barcode] = p.Name;
                }

                // The whole map is sent in one call, and any failure is swallowed.
                await _sfAiService.SyncProductsAsync(products);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unloaded 事件：释放称重串口
        /// </summary>
        private void CashierControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // 关闭称重机串口
                if (ScaleService.IsCreated)
                {
                    // The port is closed only if the singleton already exists, so unloading
                    // without ever touching the scale does not create it.
                    ScaleService.Instance.Close();
                }
            }
            catch { }
        }

        private void BtnScaleTare_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Tare errors are ignored, so a failed tare gives the cashier no feedback.
            try { ScaleService.Instance.Tare(); } catch { }
        }

        /// <summary>
        /// 尝试解析称重条码：PPNNNNNWWWWW（13位）
        /// </summary>
        private (string plu, decimal weightKg)? TryParseWeighBarcode(string input)
        {
            // 长度必须13位
            if (string.IsNullOrEmpty(input) || input.Length != 13) return null;
            // 前缀匹配
            if (input.Substring(0, 2) != _weighBarcodePrefix) return null;

            // PLU: 第3-7位（5位）
            string plu = input.Substring(2, 5);
            // 重量: 第8-12位（5位）
            if (!int.TryParse(input.Substring(7, 5), out int weightGrams)) return null;
            // Characters 8 to 12 are grams. For example, "2212345012503" with a prefix of "22"
            // gives PLU "12345" and 01250 g, which is 1.25 kg. The 13th character is not examined.
            decimal weightKg = weightGrams / 1000m;

            // Any input that is not a matching weighing barcode returns null, and callers treat
            // null as "not a weighing barcode".
            return (plu, weightKg);
        }

        /// <summary>
        /// 输入框获焦保护
        /// </summary>
        private void KeepFocusOnSearchBox()
        {
            // Focus is left alone while the checkout or shift panel is open, so their own inputs
            // keep it.
            if (CheckoutPanel.Visibility == Visibility.Visible ||
                ShiftPanel.Visibility == Visibility.Visible)
                return;

            if (SearchBox != null)
                SearchBox.Focus();
        }

        public void ApplyTheme(bool isDarkMode)
        {
            // The mode is stored before the try, so it updates even if recolouring fails partway.
            _isDarkMode = isDarkMode;
            // An exception stops the rest of the recolouring silently, the final grid redraw
            // included.
            try
            {
                // 搜索框（黑色背景用白字）
                SearchBox.Foreground = ThemeManager.Brush("CashierInputFgBrush");
                SearchBox.CaretBrush = ThemeManager.Brush("CashierInputFgBrush");
                SearchBox.BorderBrush = isDarkMode ? ThemeManager.Brush("AppBg") : ThemeManager.Brush("InfoBg");

                // 称重指示器
                ScaleWeightBar.Background = isDarkMode ? ThemeManager.Brush("AppBg") : ThemeManager.Brush("SuccessBg");
                // The hex colours in this method are fixed per mode and do not come from
                // ThemeManager.
                ScaleWeightBar.BorderBrush = isDarkMode ? ThemeManager.Brush("AppBg") : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A5D6A7"));
                ScaleStatusText.Foreground = isDarkMode ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#81C784")) : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50"));

                // 翻页信息
                ProductPageInfo.Foreground = isDarkMode ? ThemeManager.Brush("AppBg") : ThemeManager.Brush("AppBg");

                // 工具栏
                var toolBar = this.FindName("ToolBarBorder") as System.Windows.Controls.Border;
                // Elements found through FindName are optional and skipped when absent. Elements
                // referenced directly would throw instead and end the try.
                if (toolBar != null) toolBar.Background = isDarkMode ? ThemeManager.Brush("AppBg") : ThemeManager.Brush("CardBg");

                // 购物车标题栏
                var cartHeader = this.FindName("CartHeaderBorder") as System.Windows.Controls.Border;
                if (cartHeader != null) cartHeader.Background = isDarkMode ? ThemeManager.Brush("AppBg") : ThemeManager.Brush("TextPrimary");

                // 会员栏
                MemberInfoPanel.Background = isDarkMode ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2E1A5A")) : ThemeManager.Brush("InfoBg");
                MemberInfoPanel.BorderBrush = isDarkMode ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4C1D95")) : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C4B5FD"));
                MemberPhoneText.Foreground = isDarkMode ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A78BFA")) : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6D28D9"));

                // 购物车数量
                CartCountText.Foreground = isDarkMode ? ThemeManager.Brush("AppBg") : ThemeManager.Brush("AppBg");

                // 结算面板（按钮行背景）
                CheckoutPanel.Background = isDarkMode ? ThemeManager.Brush("AppBg") : ThemeManager.Brush("CardBg");

                // 换班面板
                ShiftPanel.Background = isDarkMode ? ThemeManager.Brush("AppBg") : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("White"));

                // 支付成功弹窗
                var paySuccess = this.FindName("PaySuccessBorder") as System.Windows.Controls.Border;
                if (paySuccess != null) paySuccess.Background = isDarkMode ? ThemeManager.Brush("AppBg") : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("White"));

                // 工具按钮（处理所有子按钮）
                var toolPanel = this.FindName("ToolPanel") as System.Windows.Controls.StackPanel;
                if (toolPanel != null)
                {
                    foreach (var child in toolPanel.Children)
                    {
                        // Only Border children are recoloured, and text colour is set only when
                        // the Border's direct child is a TextBlock.
                        if (child is System.Windows.Controls.Border b)
                        {
                            // Background and text swap the same two brushes between modes, so the
                            // text contrasts with its button.
                            b.Background = isDarkMode ? ThemeManager.Brush("AppBg") : ThemeManager.Brush("CardBg");
                            if (b.Child is System.Windows.Controls.TextBlock t)
                                t.Foreground = isDarkMode ? ThemeManager.Brush("CardBg") : ThemeManager.Brush("AppBg");
                        }
                    }
                }

                // 刷新商品网格（暗色/亮色切换后重绘）
                RenderProductPage();
            }
            catch (Exception) { }
        }
    }
}
