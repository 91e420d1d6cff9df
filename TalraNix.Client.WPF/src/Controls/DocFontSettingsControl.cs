/*
 * Edits the detail font size, header font size and quantity decimal places for documents, as one
 * optional global setting plus per-document overrides held in a working dictionary. Loading
 * fetches /api/doc-font-settings into the shared DocFontSettings, then copies it into the combos
 * and into cloned override entries. Edits to the per-document combos go straight into that
 * dictionary, while the global combos are read only when a value is needed. Saving posts the
 * global value (or null) together with every override, then re-syncs from the server and refills
 * the UI. The _loading flag mutes the handlers while code fills controls, so that programmatic
 * updates are not written back as edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 字体设置：单据明细字号、表头字号与数量小数位。
    /// 全局一套（不启用 = 各单据用自己的默认字号与 4 位小数），每张单据可单独设置，单据设置优先。
    /// 读写 /api/doc-font-settings，保存后由 DocFontSettings 广播给已打开的单据。
    /// </summary>
    public class DocFontSettingsControl : UserControl
    {
        /// <summary>
        /// True while code itself sets the controls. The document combo, override checkbox and
        /// per-document combo handlers, and the document refresh in SetGlobalEnabled, all skip
        /// their work when it is set.
        /// </summary>
        private bool _loading;

        private CheckBox _chkGlobal;
        private ComboBox _cmbGlobalDetail;
        private ComboBox _cmbGlobalHeader;
        private ComboBox _cmbGlobalQty;

        private ComboBox _cmbDoc;
        private CheckBox _chkOverride;
        private ComboBox _cmbDocDetail;
        private ComboBox _cmbDocHeader;
        private ComboBox _cmbDocQty;

        private TextBlock _overrideSummary;
        private Button _saveButton;
        private TextBlock _statusText;

        /// <summary>单据单独设置的工作副本（保存时整套回传）。</summary>
        private readonly Dictionary<string, DocFontSetting> _overrides =
            new Dictionary<string, DocFontSetting>(StringComparer.OrdinalIgnoreCase);

        public DocFontSettingsControl()
        {
            BuildUi();
            // WPF can raise Loaded again when the control is re-attached to a visual tree, and
            // each time this reloads from the server and discards unsaved edits.
            Loaded += async (s, e) => await LoadAsync();
        }

        // ------------------------------------------------------------------
        // UI
        // ------------------------------------------------------------------

        private void BuildUi()
        {
            this.SetResourceReference(Control.BackgroundProperty, "AppBg");
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var root = new StackPanel { Margin = new Thickness(24) };

            var header = new TextBlock { Text = "字体设置", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) };
            header.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            root.Children.Add(header);

            // ---- 全局 ----
            var g = new StackPanel { Margin = new Thickness(16) };
            g.Children.Add(SectionTitle("全局设置"));
            _chkGlobal = new CheckBox { Content = "统一设置所有单据（不勾选 = 各单据用默认字号、数量 4 位小数）", FontSize = 13.5, Margin = new Thickness(0, 0, 0, 10) };
            _chkGlobal.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            // Toggling only enables or disables the global combos. The global value is read back
            // from them by CurrentGlobal, so it reaches the server only on save.
            _chkGlobal.Checked += (s, e) => SetGlobalEnabled(true);
            _chkGlobal.Unchecked += (s, e) => SetGlobalEnabled(false);
            g.Children.Add(_chkGlobal);
            _cmbGlobalDetail = FontCombo();
            _cmbGlobalHeader = FontCombo();
            _cmbGlobalQty = QtyCombo();
            g.Children.Add(LabeledRow("明细字号：", _cmbGlobalDetail, "px（行高随字号撑开）"));
            g.Children.Add(LabeledRow("表头字号：", _cmbGlobalHeader, "px"));
            g.Children.Add(LabeledRow("数量小数位：", _cmbGlobalQty, "位（0 = 四舍五入取整）"));
            root.Children.Add(Section(g));

            // ---- 按单据 ----
            var d = new StackPanel { Margin = new Thickness(16) };
            d.Children.Add(SectionTitle("按单据设置"));
            d.Children.Add(HintText("单据单独设置优先于全局设置；未单独设置的单据跟随全局。"));
            _cmbDoc = new ComboBox { Width = 220, Height = 30, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 4) };
            foreach (var def in DocumentCatalog.All)
                _cmbDoc.Items.Add(new ComboBoxItem { Content = def.Label, Tag = def.Key });
            // Switching documents shows that document's override if one exists, and otherwise the
            // current global or default values.
            _cmbDoc.SelectionChanged += (s, e) => { if (!_loading) LoadDocSettings(); };
            d.Children.Add(LabeledRow("单据：", _cmbDoc, ""));
            _chkOverride = new CheckBox { Content = "该单据单独设置（不勾选=跟随全局）", FontSize = 13.5, Margin = new Thickness(0, 0, 0, 10) };
            _chkOverride.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            // Without the guard, LoadDocSettings setting IsChecked would add or remove an override
            // as a side effect.
            _chkOverride.Checked += (s, e) => { if (!_loading) ToggleDocOverride(true); };
            _chkOverride.Unchecked += (s, e) => { if (!_loading) ToggleDocOverride(false); };
            d.Children.Add(_chkOverride);
            _cmbDocDetail = FontCombo();
            _cmbDocHeader = FontCombo();
            _cmbDocQty = QtyCombo();
            foreach (var c in new[] { _cmbDocDetail, _cmbDocHeader, _cmbDocQty })
                c.SelectionChanged += (s, e) => { if (!_loading) SaveDocOverride(); };
            d.Children.Add(LabeledRow("明细字号：", _cmbDocDetail, "px"));
            d.Children.Add(LabeledRow("表头字号：", _cmbDocHeader, "px"));
            d.Children.Add(LabeledRow("数量小数位：", _cmbDocQty, "位"));
            _overrideSummary = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
            _overrideSummary.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            d.Children.Add(_overrideSummary);
            root.Children.Add(Section(d));

            // ---- 保存 ----
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            _saveButton = new Button
            {
                Content = "保存",
                Width = 120,
                Height = 36,
                FontSize = 14,
                Background = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            _saveButton.Click += async (s, e) => await SaveAsync();
            btnRow.Children.Add(_saveButton);
            _statusText = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            btnRow.Children.Add(_statusText);
            root.Children.Add(btnRow);

            scroll.Content = root;
            Content = scroll;

            // 默认值与 DocFontSetting 一致：12 / 12 / 4
            ShowSetting(_cmbGlobalDetail, _cmbGlobalHeader, _cmbGlobalQty, new DocFontSetting());
            // This already runs LoadDocSettings, because the override box is unchecked and
            // _loading is false. With no document selected yet, the key is empty, so the document
            // combos show 12 / 12 / 4.
            SetGlobalEnabled(false);
            SetDocControlsEnabled(false);
            RefreshSummary();
        }

        // ------------------------------------------------------------------
        // 读 / 写
        // ------------------------------------------------------------------

        private async Task LoadAsync()
        {
            try
            {
                // The response first updates the shared DocFontSettings, and ApplyToUi reads from
                // there. On failure only the status text changes and the controls keep what they
                // showed.
                DocFontSettings.Apply(await ApiHelper.GetAsync("/api/doc-font-settings", 10000));
                ApplyToUi();
            }
            catch (Exception ex)
            {
                SetStatus("加载失败: " + ex.Message, true);
            }
        }

        private void ApplyToUi()
        {
            // This keeps SetGlobalEnabled from reloading document values mid-update, and keeps the
            // SelectedIndex change below from calling LoadDocSettings before the overrides are
            // copied.
            _loading = true;
            var g = DocFontSettings.Global;
            _chkGlobal.IsChecked = g != null;
            ShowSetting(_cmbGlobalDetail, _cmbGlobalHeader, _cmbGlobalQty, g ?? new DocFontSetting());
            SetGlobalEnabled(g != null);

            _overrides.Clear();
            // Cloning keeps edits in the working copy away from DocFontSettings.Overrides until a
            // successful save replaces them.
            foreach (var kv in DocFontSettings.Overrides) _overrides[kv.Key] = kv.Value.Clone();
            // The first document is chosen only when none is selected, so a reload after saving
            // keeps the user's current document.
            if (_cmbDoc.SelectedIndex < 0 && _cmbDoc.Items.Count > 0) _cmbDoc.SelectedIndex = 0;
            _loading = false;

            LoadDocSettings();
            RefreshSummary();
        }

        private void LoadDocSettings()
        {
            var key = SelectedDocKey();
            DocFontSetting s = null;
            // An empty key (no selection or no Tag) counts as having no override.
            var has = key.Length > 0 && _overrides.TryGetValue(key, out s);
            // The fallback reads the global combos, so unsaved global edits show here too. With
            // global unticked and no override the combos show 12 / 12 / 4.
            if (!has) s = CurrentGlobal() ?? new DocFontSetting();
            // This muting stops ShowSetting's selection changes from calling SaveDocOverride and
            // the IsChecked change from calling ToggleDocOverride.
            _loading = true;
            _chkOverride.IsChecked = has;
            ShowSetting(_cmbDocDetail, _cmbDocHeader, _cmbDocQty, s);
            SetDocControlsEnabled(has);
            _loading = false;
        }

        private void ToggleDocOverride(bool enabled)
        {
            SetDocControlsEnabled(enabled);
            if (enabled)
            {
                // 新的单据设置从当前显示的值（全局或默认）起步
                SaveDocOverride();
            }
            else
            {
                var key = SelectedDocKey();
                // The combos keep showing the removed values, now disabled, until LoadDocSettings
                // runs again through a document switch, a global toggle or a reload.
                if (key.Length > 0) _overrides.Remove(key);
                RefreshSummary();
            }
        }

        private void SaveDocOverride()
        {
            // Combo changes while the box is unticked never create an entry.
            if (_chkOverride.IsChecked != true) return;
            var key = SelectedDocKey();
            if (key.Length == 0) return;
            // A fresh object replaces the entry, so clones held elsewhere are not changed.
            _overrides[key] = ReadSetting(_cmbDocDetail, _cmbDocHeader, _cmbDocQty);
            RefreshSummary();
        }

        private async Task SaveAsync()
        {
            // Blocks a second click while the post is in flight. The finally block re-enables the
            // button on every path.
            _saveButton.IsEnabled = false;
            SetStatus("", false);
            try
            {
                var overridesJson = new JObject();
                // Every entry of the working copy goes into the body, so the post carries the
                // complete override set rather than only the changes.
                foreach (var kv in _overrides) overridesJson[kv.Key] = ToJson(kv.Value);
                var g = CurrentGlobal();
                var body = new JObject
                {
                    // null = 全局不设置，各单据用默认字号
                    ["global"] = g == null ? (JToken)JValue.CreateNull() : ToJson(g),
                    ["overrides"] = overridesJson
                };
                // A response that is not a JSON object throws here and is reported through the
                // catch as a save failure.
                var json = JObject.Parse(await ApiHelper.PostAsync("/api/doc-font-settings", body));
                // Only a literal true counts as success. A missing, null or false value takes the
                // error branch.
                if (json.Value<bool?>("success") == true)
                {
                    // 重新拉取并广播，已打开的单据立即套用新字号
                    await DocFontSettings.SyncFromServerAsync();
                    // Refills the UI and working copy from the freshly synced settings, not from
                    // what was posted.
                    ApplyToUi();
                    SetStatus("已保存（已打开的单据立即生效）", false);
                }
                else
                {
                    SetStatus("保存失败: " + (json["error"]?.ToString() ?? "未知错误"), true);
                }
            }
            catch (Exception ex)
            {
                SetStatus("保存失败: " + ex.Message, true);
            }
            finally
            {
                _saveButton.IsEnabled = true;
            }
        }

        private static JObject ToJson(DocFontSetting s)
        {
            return new JObject
            {
                ["detailFontSize"] = s.DetailFontSize,
                ["headerFontSize"] = s.HeaderFontSize,
                ["qtyDecimals"] = s.QtyDecimals
            };
        }

        /// <summary>全局未启用时为 null。</summary>
        private DocFontSetting CurrentGlobal()
        {
            // This reads the combos rather than DocFontSettings.Global, so it reflects unsaved
            // edits.
            if (_chkGlobal.IsChecked != true) return null;
            return ReadSetting(_cmbGlobalDetail, _cmbGlobalHeader, _cmbGlobalQty);
        }

        private void RefreshSummary()
        {
            if (_overrides.Count == 0)
            {
                _overrideSummary.Text = "当前没有单独设置的单据，全部跟随全局。";
                return;
            }
            var parts = new List<string>();
            // Entries are listed in catalog order. Override keys not in the catalog are still
            // posted but not listed. For example, one override of 14 / 12 with 2 decimals reads
            // 已单独设置：<label>（明细 14 / 表头 12 px，2 位小数）.
            foreach (var def in DocumentCatalog.All)
                if (_overrides.TryGetValue(def.Key, out var s))
                    parts.Add(def.Label + "（明细 " + s.DetailFontSize.ToString("0") + " / 表头 " + s.HeaderFontSize.ToString("0") + " px，" + s.QtyDecimals + " 位小数）");
            _overrideSummary.Text = "已单独设置：" + string.Join("；", parts);
        }

        private string SelectedDocKey()
        {
            // Returns "" when nothing is selected or the item has no Tag. Callers treat "" as no
            // document.
            return (_cmbDoc?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        }

        private void SetGlobalEnabled(bool on)
        {
            _cmbGlobalDetail.IsEnabled = on;
            _cmbGlobalHeader.IsEnabled = on;
            _cmbGlobalQty.IsEnabled = on;
            // 单据未单独设置时显示的是全局值，跟着刷新
            if (!_loading && _cmbDoc != null && _chkOverride != null && _chkOverride.IsChecked != true) LoadDocSettings();
        }

        private void SetDocControlsEnabled(bool on)
        {
            _cmbDocDetail.IsEnabled = on;
            _cmbDocHeader.IsEnabled = on;
            _cmbDocQty.IsEnabled = on;
        }

        private static void ShowSetting(ComboBox detail, ComboBox header, ComboBox qty, DocFontSetting s)
        {
            SelectNearest(detail, s.DetailFontSize);
            SelectNearest(header, s.HeaderFontSize);
            SelectNearest(qty, s.QtyDecimals);
        }

        private static DocFontSetting ReadSetting(ComboBox detail, ComboBox header, ComboBox qty)
        {
            return new DocFontSetting
            {
                DetailFontSize = detail.SelectedItem is double d ? d : 12,
                HeaderFontSize = header.SelectedItem is double h ? h : 12,
                QtyDecimals = qty.SelectedItem is int q ? q : 4
            };
        }

        /// <summary>选中与 value 最接近的一项（字号不一定在可选列表里，例如 17）。</summary>
        private static void SelectNearest(ComboBox combo, double value)
        {
            // Worked example: for items 12, 14, 16, 18 and value 17, the differences are 5, 3, 1,
            // 1. The strict < keeps the first tie, so 16 is chosen. An empty combo leaves best at
            // -1, which clears the selection.
            int best = -1;
            double bestDiff = double.MaxValue;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                var v = Convert.ToDouble(combo.Items[i], CultureInfo.InvariantCulture);
                var diff = Math.Abs(v - value);
                if (diff < bestDiff) { bestDiff = diff; best = i; }
            }
            combo.SelectedIndex = best;
        }

        private static ComboBox FontCombo()
        {
            var c = MakeCombo();
            // The items are the raw choice values, not strings, which is what ReadSetting's type
            // tests unbox.
            foreach (var fs in DocFontSettings.FontSizeChoices) c.Items.Add(fs);
            return c;
        }

        private static ComboBox QtyCombo()
        {
            var c = MakeCombo();
            foreach (var q in DocFontSettings.QtyDecimalChoices) c.Items.Add(q);
            return c;
        }

        private static ComboBox MakeCombo()
        {
            return new ComboBox { Width = 160, Height = 30, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 4) };
        }

        private void SetStatus(string text, bool isError)
        {
            _statusText.Text = text;
            // Resource references keep the colour following theme changes. Errors use Danger and
            // everything else uses Accent.
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, isError ? "Danger" : "Accent");
        }

        private static FrameworkElement LabeledRow(string label, UIElement control, string suffix)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var lbl = new TextBlock { Text = label, FontSize = 13.5, Width = 116, VerticalAlignment = VerticalAlignment.Center };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            row.Children.Add(lbl);
            row.Children.Add(control);
            // An empty suffix adds no hint text to the row.
            if (!string.IsNullOrEmpty(suffix)) row.Children.Add(HintText(suffix));
            return row;
        }

        private static Border Section(UIElement child)
        {
            var border = new Border { CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 16), BorderThickness = new Thickness(1), Child = child };
            border.SetResourceReference(Border.BackgroundProperty, "CardBg");
            border.SetResourceReference(Border.BorderBrushProperty, "Border");
            return border;
        }

        private static TextBlock SectionTitle(string text)
        {
            var tb = new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            return tb;
        }

        private static TextBlock HintText(string text)
        {
            var tb = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 4) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            return tb;
        }
    }
}
