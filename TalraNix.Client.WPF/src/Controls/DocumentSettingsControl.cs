/*
 * Builds, in code, a settings page that decides whether saving a document closes its page and
 * returns to the list. It holds one global default and an optional override for each document. The
 * constructor builds the whole control tree once. When the control is loaded, it fetches the
 * current settings, stores them in DocumentSettings and copies them into the radio buttons and the
 * per-document combos. Saving collects only the explicit overrides, posts them with the global
 * flag, resyncs from the server and pushes the result back into the controls. The _loading flag
 * stops text refreshes while values are being written into the controls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 保存设置：全局保存设置 + 按单据单独覆盖。
    /// 顶部切换两个子页：全局设置 / 按单据。
    /// </summary>
    public class DocumentSettingsControl : UserControl
    {
        /// <summary>
        /// True only while ApplyToUi writes values into the controls, so the global radio buttons'
        /// Checked handlers skip RefreshGlobalTexts; ApplyToUi refreshes once itself after clearing
        /// the flag.
        /// </summary>
        private bool _loading;
        private RadioButton _tabGlobal;
        private RadioButton _tabDocs;
        private Border _paneGlobal;
        private Border _paneDocs;
        private RadioButton _rbReturnYes;
        private RadioButton _rbReturnNo;
        private TextBlock _globalStateText;
        private Button _saveButton;
        private TextBlock _statusText;
        /// <summary>
        /// One entry per catalogued document, added by BuildDocList in display order; loading,
        /// saving and the follow-all button all walk this list, so a document absent here is
        /// neither shown nor saved.
        /// </summary>
        private readonly List<DocRow> _rows = new List<DocRow>();

        public DocumentSettingsControl()
        {
            BuildUi();
            // Settings are fetched when the control is loaded, not in the constructor; until the
            // request finishes, the controls show the defaults set in BuildUi: global "yes" and
            // every row on its follow item.
            Loaded += async (s, e) => await LoadAsync();
        }

        /// <summary>
        /// Creates every control and assigns all the fields the other methods use. It ends by
        /// filling the follow texts, which needs _rows to be populated first by BuildDocList.
        /// </summary>
        private void BuildUi()
        {
            SetResourceReference(BackgroundProperty, "AppBg");

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var root = new StackPanel { Margin = new Thickness(24) };

            var title = new TextBlock
            {
                Text = "保存设置",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 14)
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            root.Children.Add(title);

            // ---- 顶部：全局 / 按单据 切换 ----
            var tabStyle = BuildTabStyle();
            var tabHost = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // IsChecked is set in the initializer before the Checked handlers are attached, so
            // ShowPane does not run here; the initial pane visibility comes from _paneDocs being
            // collapsed further down. Both tabs share the parent tabHost, so WPF treats them as
            // one mutually exclusive group.
            _tabGlobal = new RadioButton { Content = "全局设置", Style = tabStyle, IsChecked = true };
            _tabDocs = new RadioButton { Content = "按单据", Style = tabStyle };
            _tabGlobal.Checked += (s, e) => ShowPane(global: true);
            _tabDocs.Checked += (s, e) => ShowPane(global: false);
            tabHost.Children.Add(_tabGlobal);
            tabHost.Children.Add(_tabDocs);
            root.Children.Add(tabHost);

            // ---- 「全局设置」子页 ----
            var globalHost = new StackPanel { Margin = new Thickness(16) };
            globalHost.Children.Add(SectionTitle("保存成功后"));

            _rbReturnYes = new RadioButton
            {
                Content = "是，保存成功后自动关闭单据页并返回列表",
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8),
                IsChecked = true
            };
            _rbReturnNo = new RadioButton
            {
                Content = "否，保存成功后停留在当前单据页，可继续修改再保存",
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8)
            };
            _rbReturnYes.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            _rbReturnNo.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            // Switching the global choice immediately rewrites the "current global" line and every
            // row's follow item. The per-document page therefore describes the unsaved choice on
            // screen, not the stored value.
            _rbReturnYes.Checked += (s, e) => { if (!_loading) RefreshGlobalTexts(); };
            _rbReturnNo.Checked += (s, e) => { if (!_loading) RefreshGlobalTexts(); };
            globalHost.Children.Add(_rbReturnYes);
            globalHost.Children.Add(_rbReturnNo);
            globalHost.Children.Add(HintText(
                "这是全局设置，是所有单据的默认行为；「按单据」里单独设置过的单据优先，不受这里影响。" +
                "选择“否”时，保存后停留在单据页可继续修改并再次保存（更新同一张单据），点标签页上的 ✕ 才回到列表。"));

            _paneGlobal = CreateSectionBorder();
            _paneGlobal.Child = globalHost;
            root.Children.Add(_paneGlobal);

            // ---- 「按单据」子页 ----
            var docsHost = new StackPanel { Margin = new Thickness(16) };
            docsHost.Children.Add(SectionTitle("按单据设置"));
            docsHost.Children.Add(HintText("单据单独设置优先于全局设置；选择“跟随全局”的单据按上面的全局设置执行。"));

            _globalStateText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
            _globalStateText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            docsHost.Children.Add(_globalStateText);

            // 按单据页自己的「全部恢复为跟随全局」
            var toolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4)
            };
            var followAllBtn = new Button
            {
                Content = "全部恢复为跟随全局",
                Style = BuildSmallButtonStyle(),
                ToolTip = "把所有单据的单据级设置清空，统一按全局设置执行"
            };
            followAllBtn.Click += (s, e) =>
            {
                // Index 0 is each combo's follow item. This only changes the controls; nothing
                // reaches the server until Save is pressed.
                foreach (var row in _rows) row.Combo.SelectedIndex = 0;
                SetStatus("已全部改为跟随全局，点“保存”后生效", isError: false);
            };
            toolbar.Children.Add(followAllBtn);
            docsHost.Children.Add(toolbar);

            var docListHost = new StackPanel();
            BuildDocList(docListHost);

            // The document list scrolls on its own once it passes 430 units in height, inside the
            // page's outer ScrollViewer.
            var docScroll = new ScrollViewer
            {
                MaxHeight = 430,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = docListHost,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 8),
                Margin = new Thickness(0, 8, 0, 0)
            };
            docScroll.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            docScroll.SetResourceReference(Control.BorderBrushProperty, "Border");
            docsHost.Children.Add(docScroll);

            _paneDocs = CreateSectionBorder();
            _paneDocs.Child = docsHost;
            // Starts collapsed to match the global tab being preselected.
            _paneDocs.Visibility = Visibility.Collapsed;
            root.Children.Add(_paneDocs);

            // 底部：保存 + 状态（两个子页共用）
            var actionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0)
            };
            _saveButton = new Button
            {
                Content = "保存",
                Width = 120,
                Height = 36,
                FontSize = 14,
                Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            // SaveAsync runs its request and parsing inside a try block and reports failures
            // through the status text.
            _saveButton.Click += async (s, e) => await SaveAsync();
            actionRow.Children.Add(_saveButton);

            _statusText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            actionRow.Children.Add(_statusText);

            root.Children.Add(actionRow);

            scroll.Content = root;
            Content = scroll;

            // _rows is already filled at this point, so each follow item gets its "current:"
            // suffix right away.
            RefreshGlobalTexts();
        }

        // ================== 子页 / 区块 / 样式 ==================

        /// <summary>药丸式分页切换样式。</summary>
        private static Style BuildTabStyle()
        {
            // Parsed from a XAML string so the template can carry triggers. While a tab is
            // checked, its trigger setters override the style's DynamicResource foreground with a
            // filled background and light, semibold text. Hovering only tints the background.
            var xaml =
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'>" +
                "<Setter Property='Cursor' Value='Hand'/>" +
                "<Setter Property='FontSize' Value='13.5'/>" +
                "<Setter Property='Foreground' Value='{DynamicResource TextSecondary}'/>" +
                "<Setter Property='Template'>" +
                "<Setter.Value>" +
                "<ControlTemplate TargetType='RadioButton'>" +
                "<Border x:Name='bd' CornerRadius='8' Padding='16,7' Margin='0,0,8,0' Background='Transparent'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='Background' Value='#22808080'/>" +
                "</Trigger>" +
                "<Trigger Property='IsChecked' Value='True'>" +
                "<Setter TargetName='bd' Property='Background' Value='#FF268BD2'/>" +
                "<Setter Property='Foreground' Value='#FFFFFEF8'/>" +
                "<Setter Property='FontWeight' Value='SemiBold'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>" +
                "</Setter.Value>" +
                "</Setter>" +
                "</Style>";
            // Each call parses and returns a new Style instance.
            return (Style)XamlReader.Parse(xaml);
        }

        /// <summary>小型幽灵按钮样式（蓝字 + 轻底）。</summary>
        private static Style BuildSmallButtonStyle()
        {
            var xaml =
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Setter Property='Cursor' Value='Hand'/>" +
                "<Setter Property='FontSize' Value='12.5'/>" +
                "<Setter Property='Foreground' Value='#FF268BD2'/>" +
                "<Setter Property='Template'>" +
                "<Setter.Value>" +
                "<ControlTemplate TargetType='Button'>" +
                "<Border x:Name='bd' CornerRadius='6' Padding='12,5' Background='#14808080'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='Opacity' Value='0.7'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>" +
                "</Setter.Value>" +
                "</Setter>" +
                "</Style>";
            // Hovering dims the border to 70% opacity instead of changing colors.
            return (Style)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// SetResourceReference binds to the resource keys dynamically, so the card colors follow
        /// any later change to those resources.
        /// </summary>
        private Border CreateSectionBorder()
        {
            var b = new Border
            {
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 16),
                BorderThickness = new Thickness(1)
            };
            b.SetResourceReference(Border.BackgroundProperty, "CardBg");
            b.SetResourceReference(Border.BorderBrushProperty, "Border");
            return b;
        }

        private TextBlock SectionTitle(string text)
        {
            var t = new TextBlock
            {
                Text = text,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 12)
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            return t;
        }

        private TextBlock HintText(string text)
        {
            var t = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 4)
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            return t;
        }

        private void BuildDocList(StackPanel host)
        {
            // Families are visited in the enum's value order; a family with no documents is
            // skipped, so no empty heading appears.
            foreach (DocumentCatalog.Family fam in Enum.GetValues(typeof(DocumentCatalog.Family)))
            {
                var docs = new List<DocumentCatalog.DocDef>();
                foreach (var d in DocumentCatalog.ByFamily(fam)) docs.Add(d);
                if (docs.Count == 0) continue;

                var group = new TextBlock
                {
                    Text = FamilyTitle(fam),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 10, 0, 4)
                };
                group.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                host.Children.Add(group);

                foreach (var doc in docs)
                {
                    // The label takes the remaining width and is trimmed with an ellipsis, while
                    // the combo keeps its fixed width in the auto column.
                    var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var label = new TextBlock
                    {
                        Text = doc.Label,
                        FontSize = 13,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(12, 0, 8, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    label.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                    Grid.SetColumn(label, 0);
                    grid.Children.Add(label);

                    var combo = new ComboBox
                    {
                        Width = 236,
                        FontSize = 12.5,
                        Height = 28,
                        VerticalContentAlignment = VerticalAlignment.Center
                    };
                    // 「跟随全局」的文字由 RefreshGlobalTexts 按当前全局值填入
                    var follow = new ComboBoxItem { Content = "跟随全局", Tag = "" };
                    // Item order is the contract: index 0 follows the global setting, 1 returns to
                    // the list, 2 stays on the page. ApplyToUi, SaveAsync and the follow-all
                    // button all rely on these indexes.
                    combo.Items.Add(follow);
                    combo.Items.Add(new ComboBoxItem { Content = "保存后返回列表", Tag = "1" });
                    combo.Items.Add(new ComboBoxItem { Content = "保存后停留在当前单据页", Tag = "0" });
                    combo.SelectedIndex = 0;
                    Grid.SetColumn(combo, 1);
                    grid.Children.Add(combo);

                    host.Children.Add(grid);
                    // The follow item is kept so that RefreshGlobalTexts can rewrite its content
                    // directly, without searching the combo's items.
                    _rows.Add(new DocRow { Key = doc.Key, Combo = combo, FollowItem = follow });
                }
            }
        }

        /// <summary>
        /// Any family without a case here is shown by its enum name.
        /// </summary>
        private static string FamilyTitle(DocumentCatalog.Family family)
        {
            switch (family)
            {
                case DocumentCatalog.Family.PurchaseNormal: return "采购 · 普通";
                case DocumentCatalog.Family.PurchaseFund: return "采购 · 资金单据";
                case DocumentCatalog.Family.DocumentNormal: return "单据 · 普通";
                case DocumentCatalog.Family.DocumentFund: return "单据 · 资金单据";
                case DocumentCatalog.Family.ChainNormal: return "连锁 · 普通";
                case DocumentCatalog.Family.ChainFund: return "连锁 · 资金单据";
                case DocumentCatalog.Family.WholesaleNormal: return "批发 · 普通";
                case DocumentCatalog.Family.WholesaleFund: return "批发 · 资金单据";
                default: return family.ToString();
            }
        }

        /// <summary>
        /// Does nothing if the panes have not been created yet. Opening the per-document page
        /// refreshes the texts so they reflect the global choice currently on screen.
        /// </summary>
        private void ShowPane(bool global)
        {
            if (_paneGlobal == null || _paneDocs == null) return;
            _paneGlobal.Visibility = global ? Visibility.Visible : Visibility.Collapsed;
            _paneDocs.Visibility = global ? Visibility.Collapsed : Visibility.Visible;
            if (!global) RefreshGlobalTexts();
        }

        // ================== 数据 ==================

        /// <summary>刷新“当前全局默认”文案，并同步到每行的「跟随全局」选项。</summary>
        private void RefreshGlobalTexts()
        {
            // Reads the radio button rather than DocumentSettings, so the texts follow unsaved
            // edits.
            bool ret = IsGlobalReturn();
            string retText = ret ? "保存成功后返回列表" : "保存成功后停留在当前单据页";
            if (_globalStateText != null) _globalStateText.Text = "当前全局默认：" + retText;
            string followText = "跟随全局（当前：" + (ret ? "返回列表" : "停留当前页") + "）";
            foreach (var row in _rows)
            {
                if (row.FollowItem != null) row.FollowItem.Content = followText;
            }
        }

        private bool IsGlobalReturn()
        {
            // IsChecked is nullable, and "!= false" counts null as checked. Before _rbReturnYes
            // exists, the result defaults to true, matching the initial "yes" selection.
            return _rbReturnYes != null ? _rbReturnYes.IsChecked != false : true;
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                var body = await ApiHelper.GetAsync("/api/document-settings", 10000);
                // The same body is parsed here to check success and then passed unchanged to
                // DocumentSettings.Apply.
                var o = JObject.Parse(body);
                // success must be present and true. A value that can't convert to bool throws and
                // ends in the catch below as a load failure.
                if (o["success"] != null && (bool)o["success"])
                {
                    // DocumentSettings must be updated first, because ApplyToUi reads the global
                    // flag and each override from it.
                    DocumentSettings.Apply(body);
                    ApplyToUi();
                }
                else
                {
                    // A failed response leaves the controls at whatever they showed before.
                    SetStatus("加载失败: " + (o["error"]?.ToString() ?? "未知错误"), isError: true);
                }
            }
            catch (Exception ex)
            {
                SetStatus("加载失败: " + ex.Message, isError: true);
            }
        }

        /// <summary>
        /// Maps each stored override to a combo index: null → 0 (follow), true → 1 (return), false
        /// → 2 (stay). For example, a document overridden to false shows "保存后停留在当前单据页".
        /// </summary>
        private void ApplyToUi()
        {
            _loading = true;
            _rbReturnYes.IsChecked = DocumentSettings.ReturnAfterSave;
            // Both radio buttons are set explicitly so exactly one ends up checked for either
            // stored value.
            _rbReturnNo.IsChecked = !DocumentSettings.ReturnAfterSave;
            foreach (var row in _rows)
            {
                var ov = DocumentSettings.GetOverride(row.Key);
                row.Combo.SelectedIndex = ov == null ? 0 : ((bool)ov ? 1 : 2);
            }
            _loading = false;
            // Runs after _loading is cleared, because the suppressed Checked handlers did not
            // refresh the texts.
            RefreshGlobalTexts();
        }

        private async System.Threading.Tasks.Task SaveAsync()
        {
            // Disabled for the whole request so a second click cannot post again while a save is
            // running; the finally block re-enables it on every path.
            _saveButton.IsEnabled = false;
            // Clears any previous message before the new attempt.
            SetStatus("", isError: false);
            try
            {
                // Rows left on index 0 are omitted, so the overrides object lists only explicit
                // choices. For example, three rows at indexes 0, 1 and 2 produce an object with
                // the second row's key set to true and the third row's key set to false.
                var ov = new JObject();
                foreach (var row in _rows)
                {
                    int sel = row.Combo.SelectedIndex;
                    if (sel == 1) ov[row.Key] = true;
                    else if (sel == 2) ov[row.Key] = false;
                }

                var req = new JObject
                {
                    ["returnAfterSave"] = IsGlobalReturn(),
                    ["overrides"] = ov
                };

                var resultStr = await ApiHelper.PostAsync("/api/document-settings", req);
                var result = JObject.Parse(resultStr);
                // The same success check as in LoadAsync; a non-boolean value throws into the
                // catch below.
                if (result["success"] != null && (bool)result["success"])
                {
                    // 保存成功后从服务端同步状态并刷新 UI
                    await DocumentSettings.SyncFromServerAsync();
                    // Reapplying after the sync makes the controls show what the server now holds,
                    // not just what was sent.
                    ApplyToUi();
                    SetStatus("已保存", isError: false);
                }
                else
                {
                    // On failure the controls keep the user's edits so they can retry.
                    SetStatus("保存失败: " + (result["error"]?.ToString() ?? "未知错误"), isError: true);
                }
            }
            catch (Exception ex)
            {
                SetStatus("保存失败: " + ex.Message, isError: true);
            }
            finally
            {
                _saveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Silently ignored if called before the status text exists. The color is chosen by
        /// resource key, so error and normal messages follow the current theme.
        /// </summary>
        private void SetStatus(string text, bool isError)
        {
            if (_statusText == null) return;
            _statusText.Text = text;
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, isError ? "Danger" : "Accent");
        }

        /// <summary>
        /// Links a catalog key to its combo and that combo's follow item; created only in
        /// BuildDocList.
        /// </summary>
        private sealed class DocRow
        {
            public string Key;
            public ComboBox Combo;
            public ComboBoxItem FollowItem;
        }
    }
}
