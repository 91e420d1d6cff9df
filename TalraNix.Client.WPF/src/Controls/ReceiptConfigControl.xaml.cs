/*
 * Builds a receipt-format settings page: the left side is generated from the field list
 * `ReceiptSettings.Fields` returns, and the right side renders a sample receipt from whatever the
 * controls currently hold. On the first `Loaded` it picks sale or recharge wording, builds the
 * form and initializes `ScopePicker`. It then loads the merged configuration for the selected
 * scope, falling back to the local config when the server call fails, and pushes it into the
 * controls. Any checkbox, text, paper or copies change collects the controls back into a `JObject`
 * and re-renders the preview. Saving posts that object as a JSON string under `ConfigKey` for the
 * chosen scope, then syncs the effective config to this machine and refreshes the scope status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 小票格式设置页：收银过程中的数据逐项设置是否打印。
    ///
    /// 设计反馈：「设置是否打印的这种控件。设置里面有左边和右边，左边是采购过程中所有的数据都应该有得设置是否打印；
    /// 右边就是打印的小票的格式的预览」。故本控件：
    ///   * 左：按「收银过程数据」分组列出全部开关（每个元素一个打印复选框）+ 票头/票尾文本 + 单据张数/纸宽；
    ///   * 右：打印效果预览——示例单据数据按当前开关 + 纸宽即时渲染。
    /// </summary>
    public partial class ReceiptConfigControl : System.Windows.Controls.UserControl    {
        /// <summary>
        /// Must be set before `Loaded` fires, because it decides the page wording, which fields
        /// `BuildForm` creates, `ConfigKey`, the resolver and the preview builder; the recharge
        /// subclass sets it in its constructor.
        /// </summary>
        public bool IsRecharge { get; set; }

        /// <summary>存储键：销售小票 = receipt_format_config；充值收据 = recharge_receipt_config。</summary>
        private string ConfigKey => IsRecharge ? "recharge_receipt_config" : "receipt_format_config";

        public ReceiptConfigControl()
        {
            InitializeComponent();
            Loaded += ReceiptConfigControl_Loaded;
        }

        /// <summary>读取销售小票格式（本机配置解析后的结果）。</summary>
        public static JObject LoadConfig()
        {
            // Ignores the scope picker: it resolves the sale format from the local config alone,
            // so it can be used without this control being shown.
            return ReceiptSettings.ResolveSale(PeripheralConfigControl.LoadLocalConfig());
        }

        /// <summary>销售小票默认值——无配置时兜底用这组。</summary>
        public static JObject GetDefaultConfig()
        {
            return ReceiptSettings.BuildDefaults(false);
        }

        /// <summary>
        /// Controls keyed by field `Key`; `ApplyConfig` and `CollectConfig` walk these
        /// dictionaries, so only fields that got a control are read or written.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _checks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, TextBox> _texts = new Dictionary<string, TextBox>();
        private readonly Dictionary<string, ComboBox> _papers = new Dictionary<string, ComboBox>();
        /// <summary>
        /// Text box of the Number-kind field; `CollectConfig` stores its text under `print_copies`
        /// whatever key the field carries, and `Fields` does not set its key.
        /// </summary>
        private TextBox _copies;
        /// <summary>
        /// WPF can raise `Loaded` again when the control is re-attached to the visual tree; this
        /// flag keeps the form and the `ViewChanged` handler from being set up twice.
        /// </summary>
        private bool _initialized;

        private async void ReceiptConfigControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;
            if (IsRecharge)
            {
                TxtPageTitle.Text = "充值小票设置";
                TxtPageDesc.Text = "充值过程中产生过的数据都能设置是否打印：单据编号、时间、门店、收银员、会员与卡号、会员类别、充值方式、充值金额、赠送、充值前后余额、备注、审核人、页脚等。";
            }
            else
            {
                TxtPageTitle.Text = "小票格式";
                TxtPageDesc.Text = "收银过程中产生过的数据都能设置是否打印：票头、单据信息、商品明细（名称/条码/编码/类别/单价/数量/单位/小计/原价/优惠）、金额、付款方式、会员信息、票尾。";
            }
            // Must run before `LoadLayerAsync`, since `ApplyConfig` only writes into controls
            // already registered in the dictionaries.
            BuildForm();
            ScopePicker.SetHint("保存到所选范围后，对该范围内的所有收银机/账号生效；未单独配置的范围自动沿用全店设置。");
            ScopePicker.SetStatusKeys(new[] { ConfigKey });
            await ScopePicker.InitializeAsync();
            // Hides the form and buttons while the picker shows its other view, and reloads each
            // time the form returns so the controls reflect the newly chosen scope.
            ScopePicker.ViewChanged += async showForm =>
            {
                FormPanel.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
                ActionPanel.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
                if (showForm) await LoadLayerAsync();
            };
            await LoadLayerAsync();
            await ScopePicker.RefreshEffectiveSourceAsync(ConfigKey);
        }

        /// <summary>按范围读小票格式：服务端的分层合并配置，读取失败时回退本机配置。</summary>
        private async Task LoadLayerAsync()
        {
            JObject cfg = null;
            try
            {
                // Asks the server for the configuration merged across scope layers; only a reply
                // with `success` true and a `merged` object is used, otherwise `cfg` stays null.
                string resp = await ApiHelper.GetAsync("/api/peripheral/scoped?scope=" + ScopePicker.SelectedScope + "&scopeId=" + ScopePicker.SelectedScopeId, 8000);
                var j = JObject.Parse(resp);
                if (j.Value<bool?>("success") == true) cfg = j["merged"] as JObject;
            }
            catch { }
            // Any failure (network, timeout, bad JSON) leaves `cfg` null, so the local config is
            // used instead.
            if (cfg == null) cfg = PeripheralConfigControl.LoadLocalConfig();
            // Normalizes the raw config into the sale or recharge shape that `Show`, `Str`,
            // `PaperWidth` and `Copies` read in `ApplyConfig`.
            cfg = IsRecharge ? ReceiptSettings.ResolveRecharge(cfg) : ReceiptSettings.ResolveSale(cfg);
            ApplyConfig(cfg);
            UpdatePreview();
        }

        private void BuildForm()
        {
            FormPanel.Children.Clear();
            // Dropping stale registrations matters, because `CollectConfig` would otherwise read
            // controls that are no longer on screen.
            _checks.Clear(); _texts.Clear(); _papers.Clear(); _copies = null;
            var fields = ReceiptSettings.Fields(IsRecharge);

            // 有 ToggleKey 的文本类项的开关合并到多行文本框上方。
            var inlineToggles = new HashSet<string>(fields
                .Where(f => f.Kind == ReceiptFieldKind.Text && f.ToggleKey != null)
                .Select(f => f.ToggleKey));

            // `GroupBy` keeps groups in order of first appearance; each group becomes one card.
            foreach (var groupFields in fields.GroupBy(f => f.Group))
            {
                var card = new StackPanel();
                card.Children.Add(new TextBlock
                {
                    Text = groupFields.Key, FontWeight = FontWeights.Bold, FontSize = 16,
                    Margin = new Thickness(0, 0, 0, 10), Foreground = (Brush)FindResource("TextPrimary")
                });
                // The first pass only creates and registers controls; layout happens in later
                // passes so that a toggle can be moved above the text box it belongs to.
                foreach (var f in groupFields)
                {
                    if (f.Kind == ReceiptFieldKind.Toggle)
                    {
                        var cb = new CheckBox { Content = f.Label, Style = (Style)FindResource("ReceiptCheckBox"),
                                                ToolTip = string.IsNullOrEmpty(f.Tip) ? null : f.Tip };
                        cb.Checked += (s, e) => UpdatePreview();
                        cb.Unchecked += (s, e) => UpdatePreview();
                        _checks[f.Key] = cb;
                    }
                    else if (f.Kind == ReceiptFieldKind.Text)
                    {
                        var tb = new TextBox { Text = f.Default ?? "", Style = (Style)FindResource("ReceiptText") };
                        tb.TextChanged += (s, e) => UpdatePreview();
                        if (!string.IsNullOrEmpty(f.Tip)) tb.ToolTip = f.Tip;
                        _texts[f.Key] = tb;
                    }
                    else if (f.Kind == ReceiptFieldKind.Paper)
                    {
                        var combo = new ComboBox { Width = 140, Height = 34, FontSize = 13 };
                        combo.Items.Add(new ComboBoxItem { Content = "58mm", Tag = "58" });
                        combo.Items.Add(new ComboBoxItem { Content = "80mm", Tag = "80" });
                        // Shown until `ApplyConfig` selects the configured width; if the config
                        // names neither 58 nor 80, this selection stays.
                        combo.SelectedIndex = 1;  // 默认 80mm（商超常规）
                        combo.SelectionChanged += (s, e) => UpdatePreview();
                        _papers[f.Key] = combo;
                    }
                    else  // Number
                    {
                        var tb = new TextBox { Text = f.Default ?? "1", Width = 80, Style = (Style)FindResource("ReceiptText") };
                        tb.TextChanged += (s, e) => UpdatePreview();
                        _copies = tb;
                    }
                }
                // 纯开关项 → WrapPanel 排列；文本类项 → 渐进式堆叠标签 + 多行文本框。
                var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
                // Toggles named by some text field's `ToggleKey` are left out here and placed
                // above that text box instead; every Toggle was registered in the first pass, so
                // the lookup succeeds.
                foreach (var f in groupFields.Where(x => x.Kind == ReceiptFieldKind.Toggle && !inlineToggles.Contains(x.Key)))
                    wrap.Children.Add(_checks[f.Key]);
                if (wrap.Children.Count > 0) card.Children.Add(wrap);
                foreach (var f in groupFields.Where(x => x.Kind == ReceiptFieldKind.Text))
                {
                    FrameworkElement labelEl;
                    // The checkbox must already exist, that is, come from this group or an earlier
                    // one; it then takes the text field's label and serves as both caption and
                    // switch, otherwise a plain label is shown.
                    if (f.ToggleKey != null && _checks.ContainsKey(f.ToggleKey))
                    {
                        var cb = _checks[f.ToggleKey];
                        cb.Content = f.Label;
                        cb.Margin = new Thickness(0, 0, 0, 6);
                        labelEl = cb;
                    }
                    else
                    {
                        labelEl = new TextBlock { Text = f.Label, Style = (Style)FindResource("ReceiptLabel"), Margin = new Thickness(0, 0, 0, 6) };
                    }
                    card.Children.Add(labelEl);
                    var tb = _texts[f.Key];
                    // Makes the box multi-line: it grows with wrapped text from 34 up to 96 units
                    // high, then scrolls.
                    tb.TextWrapping = TextWrapping.Wrap;
                    tb.MinHeight = 34;
                    tb.MaxHeight = 96;
                    tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    tb.HorizontalAlignment = HorizontalAlignment.Stretch;
                    tb.Margin = new Thickness(0, 0, 0, 12);
                    card.Children.Add(tb);
                }
                foreach (var f in groupFields.Where(x => x.Kind == ReceiptFieldKind.Paper || x.Kind == ReceiptFieldKind.Number))
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                    row.Children.Add(new TextBlock { Text = f.Label, Style = (Style)FindResource("ReceiptLabel"), Width = 190 });
                    // Every Number field shows the one shared `_copies` box.
                    row.Children.Add(f.Kind == ReceiptFieldKind.Paper ? (UIElement)_papers[f.Key] : _copies);
                    card.Children.Add(row);
                }
                var border = new Border
                {
                    Background = (Brush)FindResource("CardBg"),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(20, 14, 20, 10),
                    Margin = new Thickness(0, 0, 0, 14),
                    Child = card
                };
                FormPanel.Children.Add(border);
            }
        }

        private void ApplyConfig(JObject cfg)
        {
            // Setting `IsChecked` and `Text` fires the `Checked`, `Unchecked` and `TextChanged`
            // handlers, so the preview is rebuilt repeatedly while values are applied.
            foreach (var kv in _checks) kv.Value.IsChecked = ReceiptSettings.Show(cfg, kv.Key);
            foreach (var kv in _texts) kv.Value.Text = ReceiptSettings.Str(cfg, kv.Key);
            var paper = ReceiptSettings.PaperWidth(cfg);
            foreach (var kv in _papers)
            {
                foreach (ComboBoxItem it in kv.Value.Items)
                    if (it.Tag as string == paper) { kv.Value.SelectedItem = it; break; }
            }
            if (_copies != null) _copies.Text = ReceiptSettings.Copies(cfg).ToString();
        }

        /// <summary>当前界面上所有开关/文本 → <see cref="JObject"/>（销售小票或充值收据）。</summary>
        private JObject CollectConfig()
        {
            // Starts from defaults so that keys without a control keep their default values;
            // switches are stored as the strings `"1"` and `"0"`.
            var cfg = ReceiptSettings.BuildDefaults(IsRecharge);
            foreach (var kv in _checks) cfg[kv.Key] = kv.Value.IsChecked == true ? "1" : "0";
            foreach (var kv in _texts) cfg[kv.Key] = kv.Value.Text ?? "";
            foreach (var kv in _papers)
                cfg[kv.Key] = (kv.Value.SelectedItem as ComboBoxItem)?.Tag as string ?? "80";
            // The copies text is stored as typed, without parsing.
            if (_copies != null) cfg["print_copies"] = _copies.Text;
            return cfg;
        }

        private void UpdatePreview()
        {
            if (_checks.Count == 0) return;  // 控件构建前的过渡态
            var cfg = CollectConfig();
            // Example: width "58" gives a 190-wide panel and 10.5-point text; any other value
            // gives 280 and 12.
            var is58 = ReceiptSettings.PaperWidth(cfg) == "58";
            PreviewPanel.Width = is58 ? 190 : 280;
            // Renders the current settings against built-in sample data, not a real sale or
            // recharge.
            var lines = IsRecharge ? ReceiptSettings.BuildRechargeLines(cfg, ReceiptSettings.SampleRecharge())
                                   : ReceiptSettings.BuildSaleLines(cfg, ReceiptSettings.SampleSale());
            PreviewPanel.Children.Clear();
            foreach (var line in lines)
            {
                PreviewPanel.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(line) ? " " : line,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas, Microsoft YaHei"),
                    FontSize = is58 ? 10.5 : 12,
                    Foreground = System.Windows.Media.Brushes.Black,
                    TextWrapping = TextWrapping.NoWrap,
                    Margin = new Thickness(0, 0, 0, 1)
                });
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling the button blocks a second submit while the request runs; `finally`
                // restores it on both success and failure.
                BtnSave.IsEnabled = false; BtnSave.Content = "保存中...";
                var cfg = CollectConfig();
                var body = new JObject
                {
                    ["scope"] = ScopePicker.SelectedScope,
                    ["scopeId"] = ScopePicker.SelectedScopeId,
                    ["settings"] = new JObject { [ConfigKey] = cfg.ToString(Newtonsoft.Json.Formatting.None) },
                };
                var resp = await ApiHelper.PostAsync("/api/peripheral/scoped", body.ToString());
                var j = JObject.Parse(resp);
                // The error text is taken from `error`, then `message`, then a generic phrase;
                // throwing sends control to the warning box below.
                if (j.Value<bool?>("success") != true)
                    throw new Exception(j.Value<string>("error") ?? j.Value<string>("message") ?? "服务端未确认");
                // 把生效配置同步到本机，失败不影响保存结果。
                try { await PeripheralConfigControl.SyncEffectiveToLocalAsync(); } catch { }
                // Refreshes the effective source for `ConfigKey` and the per-scope status, so the
                // picker shows what this save changed.
                await ScopePicker.RefreshEffectiveSourceAsync(ConfigKey);
                await ScopePicker.RefreshScopeStatusAsync();
                ModernMessageBox.Show($"{(IsRecharge ? "充值小票设置" : "小票格式")}已保存，生效范围：{ScopePicker.SelectedLabel}", "提示",
                    ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show($"保存失败：{ex.Message}\n（分层配置保存在服务端，请检查网络或主收银引擎版本后重试）", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
            finally { BtnSave.IsEnabled = true; BtnSave.Content = "保存设置"; }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (ModernMessageBox.ShowYesNo("把本页所有选项恢复成默认值？\n（只改界面，点「保存设置」后才写入）", "恢复默认",
                ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            // Only the controls change; nothing is stored until the user saves.
            ApplyConfig(ReceiptSettings.BuildDefaults(IsRecharge));
            UpdatePreview();
        }

        /// <summary>
        /// Does nothing; brushes and styles were fetched once with `FindResource` when the form was
        /// built.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }
}
