/*
 * Builds in code a WPF settings page for product search with two switchable panes, one for global
 * defaults and one for per-document overrides, and loads from and posts to /api/search-settings.
 * When Loaded fires, the server response goes to SearchSettings.Apply, and ApplyToUi then copies
 * SearchSettings.Global into the global controls and SearchSettings.Overrides into the _overrides
 * working dictionary. Global values live only in their controls until saved, and CurrentGlobal
 * reads them back on demand; each document-pane edit is written straight into _overrides by
 * SaveDocOverride. The _loading flag is raised whenever code fills controls, so their change
 * handlers don't act on half-set values. SaveAsync posts the global pane and all overrides in one
 * body, then resyncs SearchSettings and redraws both panes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// Search settings: a Global tab (the default per-page size / fuzzy options /
    /// field selection, used by every document's product dropdown) and a per-document
    /// tab where any document may be toggled to a custom override.
    /// </summary>
    public class DocSearchSettingsControl : UserControl
    {
        /// <summary>Selectable page sizes.</summary>
        private static readonly int[] PageSizeChoices = { 5, 8, 10, 15, 20, 30, 50, 100, 200 };
        /// <summary>
        /// Used as the fallback when a page-size combo has no parseable selection, and as the
        /// initial global selection; it must be one of PageSizeChoices for that initial
        /// SelectedItem assignment to match an item.
        /// </summary>
        private const int DefaultPageSize = 15;

        /// <summary>
        /// True while code fills controls. Every change handler checks it, so filling a pane
        /// doesn't trigger RefreshTexts, LoadDocSettings or SaveDocOverride part-way through, for
        /// example SaveDocOverride storing a half-filled document pane as an override.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Both tabs sit in the same parent panel with no GroupName, so WPF makes them mutually
        /// exclusive; checking one calls ShowPane for its pane.
        /// </summary>
        private RadioButton _tabGlobal;
        private RadioButton _tabDocs;
        private Border _paneGlobal;
        private Border _paneDocs;

        // --- Global pane controls ---
        private ComboBox _cmbGlobalPageSize;
        /// <summary>
        /// Mode and side combos carry the server value in each item's Tag, and Content is display
        /// text only.
        /// </summary>
        private ComboBox _cmbGlobalMode;
        private ComboBox _cmbGlobalSide;
        private ComboBox _cmbGlobalFont;
        /// <summary>
        /// One checkbox per SearchSettings.AllFieldKeys entry, created in that order; SetFields and
        /// SelectedFields rely on box i matching key i.
        /// </summary>
        private readonly List<CheckBox> _globalFields = new List<CheckBox>();
        /// <summary>
        /// One checkbox per SearchSettings.AllDisplayKeys entry in key order, read and written by
        /// position the same way.
        /// </summary>
        private readonly List<CheckBox> _globalDisplay = new List<CheckBox>();

        // --- Document pane controls ---
        private ComboBox _cmbDoc;
        /// <summary>
        /// Checked means the selected document has an entry in _overrides; the document-pane value
        /// controls are enabled only while it is checked.
        /// </summary>
        private CheckBox _chkOverride;
        private ComboBox _cmbDocPageSize;
        private ComboBox _cmbDocMode;
        private ComboBox _cmbDocSide;
        private ComboBox _cmbDocFont;
        /// <summary>
        /// Same positional pairing with AllFieldKeys and AllDisplayKeys as the global lists, but
        /// these boxes write into _overrides on every change.
        /// </summary>
        private readonly List<CheckBox> _docFields = new List<CheckBox>();
        private readonly List<CheckBox> _docDisplay = new List<CheckBox>();

        // --- Shared ---
        private TextBlock _overrideSummary;
        /// <summary>
        /// Shows the current global-pane values on the document tab, also rewritten by
        /// RefreshTexts.
        /// </summary>
        private TextBlock _globalStateText;
        private Button _saveButton;
        private TextBlock _statusText;

        /// <summary>Working copy of per-document overrides, loaded from / saved to the server.</summary>
        private readonly Dictionary<string, SearchSetting> _overrides =
            new Dictionary<string, SearchSetting>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// All controls are built synchronously here, and server data arrives only when Loaded
        /// fires. WPF raises Loaded again each time the control re-enters a visual tree, and each
        /// time LoadAsync refetches and ApplyToUi overwrites both panes.
        /// </summary>
        public DocSearchSettingsControl()
        {
            BuildUi();
            Loaded += async (s, e) => await LoadAsync();
        }

        // ------------------------------------------------------------------
        // UI construction
        // ------------------------------------------------------------------

        private void BuildUi()
        {
            // Resource references rather than fixed brushes let the theme dictionaries recolor the
            // page at runtime; the same pattern is used for each themed element below.
            this.SetResourceReference(Control.BackgroundProperty, "AppBg");

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var root = new StackPanel { Margin = new Thickness(24) };

            var header = new TextBlock
            {
                Text = "检索设置",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 14)
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            root.Children.Add(header);

            // ---- Segmented tabs ----
            var tabBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            // Parsed once and shared by both tab buttons.
            var tabStyle = BuildTabStyle();
            // IsChecked is set in the initializer, before the Checked handler is attached, so
            // ShowPane doesn't run during construction; pane visibility is instead set directly,
            // with the document pane starting Collapsed.
            _tabGlobal = new RadioButton
            {
                Content = "全局设置",
                Style = tabStyle,
                IsChecked = true
            };
            _tabDocs = new RadioButton
            {
                Content = "按单据",
                Style = tabStyle
            };
            _tabGlobal.Checked += (s, e) => ShowPane(true);
            _tabDocs.Checked += (s, e) => ShowPane(false);
            tabBar.Children.Add(_tabGlobal);
            tabBar.Children.Add(_tabDocs);
            root.Children.Add(tabBar);

            // ---- Global pane ----
            var globalPanel = new StackPanel { Margin = new Thickness(16) };
            globalPanel.Children.Add(SectionTitle("开单商品检索"));

            _cmbGlobalPageSize = MakeCombo(160);
            foreach (int n in PageSizeChoices) _cmbGlobalPageSize.Items.Add(n.ToString());
            // Assigned before the SelectionChanged handler is attached, so this initial selection
            // triggers nothing.
            _cmbGlobalPageSize.SelectedItem = DefaultPageSize.ToString();
            // Global-pane handlers only refresh the summary texts, because global values stay in
            // the controls until SaveAsync reads them through CurrentGlobal.
            _cmbGlobalPageSize.SelectionChanged += (s, e) => { if (!_loading) RefreshTexts(); };
            globalPanel.Children.Add(LabeledRow("每次拉取数量：", _cmbGlobalPageSize, "条（也是下拉每页条数，5-200）"));

            _cmbGlobalMode = MakeCombo(160);
            // ComboTag and SelectComboByTag match on Tag, so these tag strings are the values
            // posted and loaded.
            _cmbGlobalMode.Items.Add(new ComboBoxItem { Content = "模糊匹配", Tag = "fuzzy" });
            _cmbGlobalMode.Items.Add(new ComboBoxItem { Content = "精确匹配", Tag = "exact" });
            _cmbGlobalMode.SelectedIndex = 0;
            _cmbGlobalMode.SelectionChanged += (s, e) => { if (!_loading) RefreshTexts(); };
            globalPanel.Children.Add(LabeledRow("匹配方式：", _cmbGlobalMode, "手动输入的内容与商品资料如何比对"));

            _cmbGlobalSide = MakeCombo(160);
            // NormalizeSide maps any tag other than left or right to both, the first item here.
            _cmbGlobalSide.Items.Add(new ComboBoxItem { Content = "左右模糊", Tag = "both" });
            _cmbGlobalSide.Items.Add(new ComboBoxItem { Content = "左模糊（结尾匹配）", Tag = "left" });
            _cmbGlobalSide.Items.Add(new ComboBoxItem { Content = "右模糊（开头匹配）", Tag = "right" });
            _cmbGlobalSide.SelectedIndex = 0;
            _cmbGlobalSide.SelectionChanged += (s, e) => { if (!_loading) RefreshTexts(); };
            globalPanel.Children.Add(LabeledRow("模糊方向：", _cmbGlobalSide, "仅「模糊匹配」时有效"));

            var fieldWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Every field box starts checked; ApplyToUi replaces these states with the loaded
            // values.
            foreach (string key in SearchSettings.AllFieldKeys)
            {
                var cb = new CheckBox
                {
                    Content = SearchSettings.FieldLabels.ContainsKey(key) ? SearchSettings.FieldLabels[key] : key,
                    FontSize = 13,
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 18, 6)
                };
                cb.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                cb.Checked += (s, e) => { if (!_loading) RefreshTexts(); };
                cb.Unchecked += (s, e) => { if (!_loading) RefreshTexts(); };
                _globalFields.Add(cb);
                fieldWrap.Children.Add(cb);
            }
            globalPanel.Children.Add(LabeledRow("检索哪些项：", fieldWrap, ""));

            _cmbGlobalFont = MakeCombo(160);
            // Items are formatted with "0", so font sizes are matched as whole-number text
            // everywhere in this control.
            foreach (double fs in SearchSettings.FontSizeChoices)
                _cmbGlobalFont.Items.Add(fs.ToString("0"));
            // If "13" is not among the formatted choices, the combo stays unselected, and
            // ParseDouble still falls back to 13 when the value is read.
            _cmbGlobalFont.SelectedItem = "13";
            _cmbGlobalFont.SelectionChanged += (s, e) => { if (!_loading) RefreshTexts(); };
            globalPanel.Children.Add(LabeledRow("下拉字号：", _cmbGlobalFont, "px（10-20，默认 13）"));

            var displayWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (string key in SearchSettings.AllDisplayKeys)
            {
                var cb = new CheckBox
                {
                    Content = SearchSettings.DisplayLabels.ContainsKey(key) ? SearchSettings.DisplayLabels[key] : key,
                    FontSize = 13,
                    IsChecked = SearchSettings.DefaultDisplayKeys.Contains(key),
                    Margin = new Thickness(0, 0, 18, 6)
                };
                cb.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                cb.Checked += (s, e) => { if (!_loading) RefreshTexts(); };
                cb.Unchecked += (s, e) => { if (!_loading) RefreshTexts(); };
                _globalDisplay.Add(cb);
                displayWrap.Children.Add(cb);
            }
            globalPanel.Children.Add(LabeledRow("下拉显示字段：", displayWrap, ""));

            globalPanel.Children.Add(HintText("勾选的字段按上面顺序显示在商品下拉/商品选择弹窗里（商品名称始终显示）；勾「热度」会按档位颜色标记。"));
            globalPanel.Children.Add(HintText("这是全局设置，是所有单据商品下拉的默认行为；「按单据」里单独设置过的单据优先，不受这里影响。"));
            globalPanel.Children.Add(HintText("作用范围：除收银台外全系统生效（开单页商品下拉、单据行「更多」选择弹窗、列表页/流水页/报表页的商品筛选框），共用同一套检索项、匹配方式与显示列。"));
            globalPanel.Children.Add(HintText("提示：收银台商品检索在「零售 › 收银界面 › 检索设置」里单独设置。"));

            _paneGlobal = CreateSectionBorder();
            _paneGlobal.Child = globalPanel;
            root.Children.Add(_paneGlobal);

            // ---- Per-document pane ----
            var docPanel = new StackPanel { Margin = new Thickness(16) };
            docPanel.Children.Add(SectionTitle("按单据设置"));
            docPanel.Children.Add(HintText("单据单独设置优先于全局设置；未单独设置的单据跟随全局。"));

            _globalStateText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 10),
                TextWrapping = TextWrapping.Wrap
            };
            _globalStateText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            docPanel.Children.Add(_globalStateText);

            _cmbDoc = MakeCombo(220);
            // Each item's Tag is the document key used for _overrides and in the posted overrides
            // object.
            foreach (var def in DocumentCatalog.All)
                _cmbDoc.Items.Add(new ComboBoxItem { Content = def.Label, Tag = def.Key });
            // Switching document refills the document pane from that document's override, or from
            // the global pane if it has none.
            _cmbDoc.SelectionChanged += (s, e) => { if (!_loading) LoadDocSettings(); };
            docPanel.Children.Add(LabeledRow("单据：", _cmbDoc, ""));

            _chkOverride = new CheckBox
            {
                Content = "该单据单独设置（不勾选=跟随全局）",
                FontSize = 13.5,
                Margin = new Thickness(0, 0, 0, 10)
            };
            _chkOverride.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            // These events also fire when LoadDocSettings sets IsChecked, which is why that path
            // raises _loading first.
            _chkOverride.Checked += (s, e) => { if (!_loading) ToggleDocOverride(true); };
            _chkOverride.Unchecked += (s, e) => { if (!_loading) ToggleDocOverride(false); };
            docPanel.Children.Add(LabeledRow("", _chkOverride, ""));

            _cmbDocPageSize = MakeCombo(160);
            // No initial selection is set here; LoadDocSettings always supplies one before the
            // pane is used.
            foreach (int n in PageSizeChoices) _cmbDocPageSize.Items.Add(n.ToString());
            // Document-pane edits are stored immediately, so while the override is checked
            // _overrides mirrors these controls without a separate apply step.
            _cmbDocPageSize.SelectionChanged += (s, e) => { if (!_loading) SaveDocOverride(); };
            docPanel.Children.Add(LabeledRow("每次拉取数量：", _cmbDocPageSize, "条"));

            _cmbDocMode = MakeCombo(160);
            _cmbDocMode.Items.Add(new ComboBoxItem { Content = "模糊匹配", Tag = "fuzzy" });
            _cmbDocMode.Items.Add(new ComboBoxItem { Content = "精确匹配", Tag = "exact" });
            _cmbDocMode.SelectedIndex = 0;
            _cmbDocMode.SelectionChanged += (s, e) => { if (!_loading) SaveDocOverride(); };
            docPanel.Children.Add(LabeledRow("匹配方式：", _cmbDocMode, ""));

            _cmbDocSide = MakeCombo(160);
            _cmbDocSide.Items.Add(new ComboBoxItem { Content = "左右模糊", Tag = "both" });
            _cmbDocSide.Items.Add(new ComboBoxItem { Content = "左模糊（结尾匹配）", Tag = "left" });
            _cmbDocSide.Items.Add(new ComboBoxItem { Content = "右模糊（开头匹配）", Tag = "right" });
            _cmbDocSide.SelectedIndex = 0;
            _cmbDocSide.SelectionChanged += (s, e) => { if (!_loading) SaveDocOverride(); };
            docPanel.Children.Add(LabeledRow("模糊方向：", _cmbDocSide, ""));

            var docFieldWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (string key in SearchSettings.AllFieldKeys)
            {
                var cb = new CheckBox
                {
                    Content = SearchSettings.FieldLabels.ContainsKey(key) ? SearchSettings.FieldLabels[key] : key,
                    FontSize = 13,
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 18, 6)
                };
                cb.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                cb.Checked += (s, e) => { if (!_loading) SaveDocOverride(); };
                cb.Unchecked += (s, e) => { if (!_loading) SaveDocOverride(); };
                _docFields.Add(cb);
                docFieldWrap.Children.Add(cb);
            }
            docPanel.Children.Add(LabeledRow("检索哪些项：", docFieldWrap, ""));

            _cmbDocFont = MakeCombo(160);
            foreach (double fs in SearchSettings.FontSizeChoices)
                _cmbDocFont.Items.Add(fs.ToString("0"));
            _cmbDocFont.SelectionChanged += (s, e) => { if (!_loading) SaveDocOverride(); };
            docPanel.Children.Add(LabeledRow("下拉字号：", _cmbDocFont, "px"));

            var docDisplayWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (string key in SearchSettings.AllDisplayKeys)
            {
                var cb = new CheckBox
                {
                    Content = SearchSettings.DisplayLabels.ContainsKey(key) ? SearchSettings.DisplayLabels[key] : key,
                    FontSize = 13,
                    IsChecked = SearchSettings.DefaultDisplayKeys.Contains(key),
                    Margin = new Thickness(0, 0, 18, 6)
                };
                cb.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                cb.Checked += (s, e) => { if (!_loading) SaveDocOverride(); };
                cb.Unchecked += (s, e) => { if (!_loading) SaveDocOverride(); };
                _docDisplay.Add(cb);
                docDisplayWrap.Children.Add(cb);
            }
            docPanel.Children.Add(LabeledRow("下拉显示字段：", docDisplayWrap, ""));

            var resetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var resetBtn = new Button
            {
                Content = "恢复为跟随全局",
                Style = BuildSmallButtonStyle(),
                ToolTip = "清空该单据的单据级设置，按全局设置执行"
            };
            // Unchecking raises Unchecked, and ToggleDocOverride(false) removes the entry. If the
            // box is already unchecked, no event fires and nothing changes.
            resetBtn.Click += (s, e) =>
            {
                _chkOverride.IsChecked = false;
            };
            resetRow.Children.Add(resetBtn);
            docPanel.Children.Add(resetRow);

            _overrideSummary = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            };
            _overrideSummary.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            docPanel.Children.Add(_overrideSummary);

            _paneDocs = CreateSectionBorder();
            _paneDocs.Child = docPanel;
            // Hidden at start to match the Global tab being checked.
            _paneDocs.Visibility = Visibility.Collapsed;
            root.Children.Add(_paneDocs);

            // ---- Save row ----
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // Colors here are fixed values, not theme resources, so this button keeps its look
            // under every theme.
            _saveButton = new Button
            {
                Content = "保存",
                Width = 120,
                Height = 36,
                FontSize = 14,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0xCC, 0x71)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0)
            };
            _saveButton.Click += async (s, e) => await SaveAsync();
            btnRow.Children.Add(_saveButton);

            _statusText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            btnRow.Children.Add(_statusText);
            root.Children.Add(btnRow);

            scroll.Content = root;
            this.Content = scroll;
            // Shows texts for the built-in defaults until server data arrives.
            RefreshTexts();
        }

        // ------------------------------------------------------------------
        // Load / save
        // ------------------------------------------------------------------

        private async Task LoadAsync()
        {
            // Any exception from the request, from Apply or from ApplyToUi is shown in the status
            // line rather than escaping the async Loaded handler.
            try
            {
                // The response goes to SearchSettings.Apply, and ApplyToUi then reads
                // SearchSettings.Global and Overrides rather than the response itself.
                SearchSettings.Apply(await ApiHelper.GetAsync("/api/search-settings", 10000));
                ApplyToUi();
            }
            catch (Exception ex)
            {
                SetStatus("加载失败: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Rebuilds both panes from SearchSettings. It runs after the initial load and after each
        /// successful save.
        /// </summary>
        private void ApplyToUi()
        {
            _loading = true;

            // Global
            var g = SearchSettings.Global ?? new SearchSetting();
            // SetComboText snaps a page size that is not in the list to the nearest choice, for
            // example 12 to 10, and 25 to 20 because the earlier item wins a tie.
            SetComboText(_cmbGlobalPageSize, g.PageSize.ToString());
            SelectComboByTag(_cmbGlobalMode, g.Mode);
            SelectComboByTag(_cmbGlobalSide, g.Side);
            SetFields(_globalFields, g.Fields);
            SetDisplayFields(_globalDisplay, g.DisplayFields);
            // Formatted with "0" to match the combo items, so for example 13.6 selects "14".
            SetComboText(_cmbGlobalFont, g.DropdownFontSize.ToString("0"));

            // Overrides
            _overrides.Clear();
            foreach (var kv in SearchSettings.Overrides)
                _overrides[kv.Key] = kv.Value.Clone();

            // Selects the first document only when none is selected, so the current choice
            // survives a reload. Because _loading is still true, SelectionChanged doesn't call
            // LoadDocSettings, so it is called explicitly below.
            if (_cmbDoc.SelectedIndex < 0) _cmbDoc.SelectedIndex = 0;
            // Lowered before LoadDocSettings, which raises and lowers the flag itself.
            _loading = false;

            LoadDocSettings();
            RefreshTexts();
        }

        /// <summary>
        /// Fills the document pane for the selected document. If no document is selected (empty
        /// key), the pane shows global values with the override unchecked.
        /// </summary>
        private void LoadDocSettings()
        {
            string key = SelectedDocKey();
            SearchSetting s = null;
            bool hasOverride = !string.IsNullOrEmpty(key) &&
                               _overrides.TryGetValue(key, out s);
            // Without an override, the pane shows CurrentGlobal, which includes unsaved
            // global-pane edits, not SearchSettings.Global; the controls are then disabled below.
            if (!hasOverride)
                s = CurrentGlobal();

            // Prevents setting IsChecked from firing ToggleDocOverride, which would create or
            // delete an override, and prevents the value setters from calling SaveDocOverride.
            _loading = true;
            _chkOverride.IsChecked = hasOverride;
            SetComboText(_cmbDocPageSize, s.PageSize.ToString());
            SelectComboByTag(_cmbDocMode, s.Mode);
            SelectComboByTag(_cmbDocSide, s.Side);
            SetFields(_docFields, s.Fields);
            SetDisplayFields(_docDisplay, s.DisplayFields);
            SetComboText(_cmbDocFont, s.DropdownFontSize.ToString("0"));
            SetDocControlsEnabled(hasOverride);
            _loading = false;
        }

        /// <summary>
        /// Reached only from user-driven check and uncheck of _chkOverride, including the reset
        /// button, because programmatic changes happen under _loading.
        /// </summary>
        private void ToggleDocOverride(bool enabled)
        {
            SetDocControlsEnabled(enabled);
            if (enabled)
            {
                // The document controls are refilled from the current global-pane values, so a
                // new override starts as a copy of the current global settings.
                var g = CurrentGlobal();
                _loading = true;
                SetComboText(_cmbDocPageSize, g.PageSize.ToString());
                SelectComboByTag(_cmbDocMode, g.Mode);
                SelectComboByTag(_cmbDocSide, g.Side);
                SetFields(_docFields, g.Fields);
                SetDisplayFields(_docDisplay, g.DisplayFields);
                SetComboText(_cmbDocFont, g.DropdownFontSize.ToString("0"));
                _loading = false;
                // Reads the refilled controls back, so the stored entry equals CurrentGlobal after
                // the same parsing and normalization.
                SaveDocOverride();
            }
            else
            {
                string key = SelectedDocKey();
                // Removal affects only the working copy until Save. The document controls keep
                // their last values, now disabled, because LoadDocSettings is not rerun here.
                if (!string.IsNullOrEmpty(key)) _overrides.Remove(key);
                RefreshTexts();
            }
        }

        /// <summary>
        /// _cmbDoc and _chkOverride are left out, so the user can always switch documents and
        /// toggle the override.
        /// </summary>
        private void SetDocControlsEnabled(bool enabled)
        {
            _cmbDocPageSize.IsEnabled = enabled;
            _cmbDocMode.IsEnabled = enabled;
            _cmbDocSide.IsEnabled = enabled;
            _cmbDocFont.IsEnabled = enabled;
            foreach (var cb in _docFields) cb.IsEnabled = enabled;
            foreach (var cb in _docDisplay) cb.IsEnabled = enabled;
        }

        /// <summary>
        /// Builds a fresh entry from the document controls, replacing any earlier object under that
        /// key instead of mutating it.
        /// </summary>
        private void SaveDocOverride()
        {
            // With no override checked, nothing is stored and only the texts refresh.
            if (_chkOverride.IsChecked != true)
            {
                RefreshTexts();
                return;
            }
            string key = SelectedDocKey();
            // With no selected document there is no key to store under.
            if (string.IsNullOrEmpty(key)) return;

            // Normalizes on the way in: any mode but "exact" becomes fuzzy, unknown sides become
            // both, an empty field selection becomes all fields, "name" is always in the display
            // list, and unparsable page size or font fall back to 15 and 13.
            _overrides[key] = new SearchSetting
            {
                PageSize = ParseInt(_cmbDocPageSize.SelectedItem?.ToString(), DefaultPageSize),
                Mode = ComboTag(_cmbDocMode) == "exact" ? "exact" : "fuzzy",
                Side = NormalizeSide(ComboTag(_cmbDocSide)),
                Fields = SelectedFields(_docFields),
                DisplayFields = SelectedDisplayFields(_docDisplay),
                DropdownFontSize = ParseDouble(_cmbDocFont.SelectedItem?.ToString(), 13)
            };
            RefreshTexts();
        }

        /// <summary>
        /// Null checks let this run safely even if called before the text blocks are created.
        /// </summary>
        private void RefreshTexts()
        {
            var g = CurrentGlobal();
            // For example, page size 15, fuzzy, side left and font 13 give "当前全局默认：每页 15
            // 条，模糊匹配（左模糊），下拉 13 px"; exact mode leaves out the side label.
            string globalText = "当前全局默认：每页 " + g.PageSize + " 条，" +
                                (g.Mode == "exact" ? "精确匹配" : "模糊匹配（" + SideLabel(g.Side) + "）") +
                                "，下拉 " + g.DropdownFontSize.ToString("0") + " px";
            if (_globalStateText != null) _globalStateText.Text = globalText;

            if (_overrideSummary != null)
            {
                // Count includes every key in _overrides, but the list below names only keys found
                // in DocumentCatalog.All, in catalog order.
                if (_overrides.Count == 0)
                {
                    _overrideSummary.Text = "当前没有单独设置的单据，全部跟随全局。";
                }
                else
                {
                    var parts = new List<string>();
                    foreach (var def in DocumentCatalog.All)
                    {
                        // Lookup is case-insensitive because _overrides uses
                        // StringComparer.OrdinalIgnoreCase.
                        if (_overrides.TryGetValue(def.Key, out SearchSetting s))
                            parts.Add(def.Label + "（" + s.PageSize + " 条 / " +
                                      (s.Mode == "exact" ? "精确" : "模糊") + " / " +
                                      s.DropdownFontSize.ToString("0") + " px）");
                    }
                    _overrideSummary.Text = "已单独设置：" + string.Join("；", parts);
                }
            }
        }

        /// <summary>Reads the global-pane controls.</summary>
        private SearchSetting CurrentGlobal()
        {
            // Builds a new SearchSetting from the global controls on each call, so it reflects
            // unsaved edits, using the same parsing and normalization as SaveDocOverride.
            return new SearchSetting
            {
                PageSize = ParseInt(_cmbGlobalPageSize.SelectedItem?.ToString(), DefaultPageSize),
                Mode = ComboTag(_cmbGlobalMode) == "exact" ? "exact" : "fuzzy",
                Side = NormalizeSide(ComboTag(_cmbGlobalSide)),
                Fields = SelectedFields(_globalFields),
                DisplayFields = SelectedDisplayFields(_globalDisplay),
                DropdownFontSize = ParseDouble(_cmbGlobalFont.SelectedItem?.ToString(), 13)
            };
        }

        private string SelectedDocKey()
        {
            // Returns "" when no document is selected or the item has no Tag; each caller treats
            // empty as no document.
            return (_cmbDoc?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        }

        /// <summary>
        /// Saves everything in one post: the global pane plus every entry in _overrides, including
        /// overrides edited since the last load. There is no per-document save.
        /// </summary>
        private async Task SaveAsync()
        {
            if (SelectedFields(_globalFields).Count == 0)
            {
                SetStatus("请至少勾选一项检索内容", true);
                return;
            }

            // Disabled while the request runs so a second click can't start a concurrent save; the
            // finally block re-enables it on every outcome.
            _saveButton.IsEnabled = false;
            // Clears any earlier message before the new attempt.
            SetStatus("", false);
            try
            {
                var g = CurrentGlobal();

                // Each override is serialized with the same six keys as the global object, keyed
                // by document key.
                var overridesJson = new JObject();
                foreach (var kv in _overrides)
                {
                    overridesJson[kv.Key] = new JObject
                    {
                        ["pageSize"] = kv.Value.PageSize,
                        ["mode"] = kv.Value.Mode,
                        ["side"] = kv.Value.Side,
                        ["fields"] = new JArray(kv.Value.Fields),
                        ["displayFields"] = new JArray(kv.Value.DisplayFields),
                        ["dropdownFontSize"] = kv.Value.DropdownFontSize
                    };
                }

                // Resulting shape: {"global": {...}, "overrides": {"<docKey>": {...}}}, with
                // camelCase property names.
                var body = new JObject
                {
                    ["global"] = new JObject
                    {
                        ["pageSize"] = g.PageSize,
                        ["mode"] = g.Mode,
                        ["side"] = g.Side,
                        ["fields"] = new JArray(g.Fields),
                        ["displayFields"] = new JArray(g.DisplayFields),
                        ["dropdownFontSize"] = g.DropdownFontSize
                    },
                    ["overrides"] = overridesJson
                };

                var json = JObject.Parse(await ApiHelper.PostAsync("/api/search-settings", body));
                // Success needs a "success" field that is true, and a missing field counts as
                // failure. A value that can't convert to bool makes Value<bool> throw, which the
                // catch below reports.
                if (json["success"] != null && json["success"].Value<bool>())
                {
                    // SearchSettings is resynced before ApplyToUi, so the panes show what
                    // SearchSettings holds after the save rather than the values just posted.
                    await SearchSettings.SyncFromServerAsync();
                    ApplyToUi();
                    SetStatus("已保存（下次打开商品下拉生效）", false);
                }
                else
                {
                    // Uses the response's "error" text when present, otherwise a generic message.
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

        /// <summary>
        /// The color comes from the Danger or Accent theme resource, so it follows theme changes
        /// like the rest of the page.
        /// </summary>
        private void SetStatus(string text, bool isError)
        {
            if (_statusText == null) return;
            _statusText.Text = text;
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, isError ? "Danger" : "Accent");
        }

        /// <summary>
        /// Both panes must exist before visibility can be toggled. Switching to the document tab
        /// refreshes the texts, so the global-state line reflects edits made on the Global tab.
        /// </summary>
        private void ShowPane(bool global)
        {
            if (_paneGlobal == null || _paneDocs == null) return;
            _paneGlobal.Visibility = global ? Visibility.Visible : Visibility.Collapsed;
            _paneDocs.Visibility = global ? Visibility.Collapsed : Visibility.Visible;
            if (!global) RefreshTexts();
        }

        /// <summary>
        /// Shared sizing for every combo on the page. The combos are not editable, so SelectedItem
        /// is always one of the items or null.
        /// </summary>
        private static ComboBox MakeCombo(double width)
        {
            return new ComboBox
            {
                Width = width,
                FontSize = 13,
                Height = 30,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 4)
            };
        }

        /// <summary>
        /// The fixed 116-wide label column lines controls up across rows. An empty label leaves the
        /// label out entirely, so the control starts at the row's left edge; a suffix becomes a
        /// HintText with its own margin.
        /// </summary>
        private FrameworkElement LabeledRow(string label, UIElement control, string suffix)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            if (!string.IsNullOrEmpty(label))
            {
                var lbl = new TextBlock
                {
                    Text = label,
                    FontSize = 13.5,
                    Width = 116,
                    VerticalAlignment = VerticalAlignment.Center
                };
                lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                row.Children.Add(lbl);
            }
            row.Children.Add(control);
            if (!string.IsNullOrEmpty(suffix))
            {
                var hint = HintText(suffix);
                hint.Margin = new Thickness(0, 2, 0, 4);
                row.Children.Add(hint);
            }
            return row;
        }

        /// <summary>
        /// Works on combos whose items are plain strings. An exact text match is tried first, and
        /// numeric text falls back to the nearest numeric item.
        /// </summary>
        private static void SetComboText(ComboBox combo, string text)
        {
            if (combo.Items.Contains(text))
            {
                combo.SelectedItem = text;
                return;
            }
            // Ties keep the earlier item because the comparison is strict. Non-numeric items are
            // skipped, and if none are numeric, best stays 0 and the first item is selected.
            if (int.TryParse(text, out int target))
            {
                // Closest numeric match for values not offered in the list.
                int best = 0, bestDiff = int.MaxValue;
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    if (!int.TryParse(combo.Items[i]?.ToString(), out int v)) continue;
                    int diff = Math.Abs(v - target);
                    if (diff < bestDiff) { bestDiff = diff; best = i; }
                }
                combo.SelectedIndex = best;
            }
            else if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// An unmatched or null tag selects the first item, which is fuzzy or both in this
        /// control's combos.
        /// </summary>
        private static void SelectComboByTag(ComboBox combo, string tag)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item && item.Tag?.ToString() == tag)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns "" with no selection; callers then map it to fuzzy or both.
        /// </summary>
        private static string ComboTag(ComboBox combo)
        {
            return (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        }

        /// <summary>
        /// Any value other than left or right, including "" and null, becomes both.
        /// </summary>
        private static string NormalizeSide(string side)
        {
            if (side == "left") return "left";
            if (side == "right") return "right";
            return "both";
        }

        /// <summary>
        /// Uses the same fallback as NormalizeSide, so unknown sides are labeled as both.
        /// </summary>
        private static string SideLabel(string side)
        {
            if (side == "left") return "左模糊";
            if (side == "right") return "右模糊";
            return "左右模糊";
        }

        /// <summary>
        /// Matching is case-insensitive and positional, box i to AllFieldKeys[i], bounded by the
        /// shorter length. A null list unchecks every box.
        /// </summary>
        private static void SetFields(List<CheckBox> boxes, List<string> fields)
        {
            var set = new HashSet<string>(fields ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < boxes.Count && i < SearchSettings.AllFieldKeys.Length; i++)
                boxes[i].IsChecked = set.Contains(SearchSettings.AllFieldKeys[i]);
        }

        /// <summary>
        /// Returns keys in AllFieldKeys order rather than click order.
        /// </summary>
        private static List<string> SelectedFields(List<CheckBox> boxes)
        {
            var result = new List<string>();
            for (int i = 0; i < boxes.Count && i < SearchSettings.AllFieldKeys.Length; i++)
                if (boxes[i].IsChecked == true)
                    result.Add(SearchSettings.AllFieldKeys[i]);
            // An empty selection is saved as every field, so unchecking all boxes stores the full
            // key list.
            if (result.Count == 0) result.AddRange(SearchSettings.AllFieldKeys);
            return result;
        }

        /// <summary>
        /// Positional, case-insensitive match against AllDisplayKeys; a null list unchecks every
        /// box.
        /// </summary>
        private static void SetDisplayFields(List<CheckBox> boxes, List<string> fields)
        {
            var set = new HashSet<string>(fields ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < boxes.Count && i < SearchSettings.AllDisplayKeys.Length; i++)
                boxes[i].IsChecked = set.Contains(SearchSettings.AllDisplayKeys[i]);
        }

        /// <summary>
        /// Keys come out in AllDisplayKeys order, which is the display order the hint text
        /// describes.
        /// </summary>
        private static List<string> SelectedDisplayFields(List<CheckBox> boxes)
        {
            var result = new List<string>();
            for (int i = 0; i < boxes.Count && i < SearchSettings.AllDisplayKeys.Length; i++)
                if (boxes[i].IsChecked == true)
                    result.Add(SearchSettings.AllDisplayKeys[i]);
            // "name" is forced in front when absent, so checked ["price"] yields ["name",
            // "price"]; if "name" is checked, it keeps its own position.
            if (!result.Contains("name")) result.Insert(0, "name");
            return result;
        }

        /// <summary>
        /// Parses with the current culture and returns the fallback for null or unparsable input.
        /// </summary>
        private static double ParseDouble(string s, double fallback)
        {
            return double.TryParse(s, out double v) ? v : fallback;
        }

        /// <summary>
        /// Returns the fallback for null or unparsable input.
        /// </summary>
        private static int ParseInt(string s, int fallback)
        {
            return int.TryParse(s, out int v) ? v : fallback;
        }

        // ------------------------------------------------------------------
        // Styling helpers
        // ------------------------------------------------------------------

        private Style BuildTabStyle()
        {
            // Parsed from XAML at runtime on each call. DynamicResource TextSecondary is resolved
            // when the tab is styled, while the checked-state colors are fixed values that don't
            // follow the theme.
            const string xaml = @"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='FontSize' Value='13.5'/>
    <Setter Property='Foreground' Value='{DynamicResource TextSecondary}'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='RadioButton'>
                <Border x:Name='bd' CornerRadius='8' Padding='16,7' Margin='0,0,8,0' Background='Transparent'>
                    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='bd' Property='Background' Value='#22808080'/>
                    </Trigger>
                    <Trigger Property='IsChecked' Value='True'>
                        <Setter TargetName='bd' Property='Background' Value='#FF268BD2'/>
                        <Setter Property='Foreground' Value='#FFFFFEF8'/>
                        <Setter Property='FontWeight' Value='SemiBold'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";
            return (Style)XamlReader.Parse(xaml);
        }

        private Style BuildSmallButtonStyle()
        {
            // Defines a pill-shaped button with a translucent background that dims on hover; used
            // here only by the reset button.
            const string xaml = @"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='FontSize' Value='12.5'/>
    <Setter Property='Foreground' Value='#FF268BD2'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='Button'>
                <Border x:Name='bd' CornerRadius='6' Padding='12,5' Background='#14808080'>
                    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='bd' Property='Opacity' Value='0.7'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";
            return (Style)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Card container for each pane, with background and border drawn from theme resources.
        /// </summary>
        private Border CreateSectionBorder()
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 16),
                BorderThickness = new Thickness(1)
            };
            border.SetResourceReference(Border.BackgroundProperty, "CardBg");
            border.SetResourceReference(Border.BorderBrushProperty, "Border");
            return border;
        }

        /// <summary>
        /// Bold heading at the top of each pane.
        /// </summary>
        private TextBlock SectionTitle(string text)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 12)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            return tb;
        }

        /// <summary>
        /// Used both for standalone hints and for row suffixes, where LabeledRow overwrites this
        /// margin.
        /// </summary>
        private TextBlock HintText(string text)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 4)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            return tb;
        }
    }
}
