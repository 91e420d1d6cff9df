/*
 * Lets a user pick several products from a searchable popup: a clickable field shows the pick
 * summary, and the popup holds a search box, a list of checkbox rows and a footer with clear and
 * done buttons. Typing restarts a 300 ms debounce that runs SearchAsync, which fetches products
 * and rebuilds the rows while dropping replies from superseded searches. Picks live in _picked
 * apart from the rows, so they survive new searches. Rows read it when built, and SyncRowChecks
 * writes it back to the visible checkboxes. Changes refresh both summary texts and raise
 * SelectionChanged, except when the 400-item cap refuses a pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>多商品选择器（与 ProductPicker 同款悬浮下拉）。
    /// 点开下拉能多选；留空＝不筛商品。一次最多选 400 个，超出弹提示。
    /// </summary>
    public class MultiProductPicker : UserControl
    {
        /// <summary>整体选中变更（供页面接「已选 N 个 / 清空」）。</summary>
        public event Action SelectionChanged;

        /// <summary>已选商品库 id（空=不筛）。</summary>
        public IList<int> SelectedIds => _picked.Select(p => p.Id).ToList();
        /// <summary>已选商品名称（按选中顺序）。</summary>
        public IList<string> SelectedNames => _picked.Select(p => p.Name).ToList();
        /// <summary>已选数量。</summary>
        public int SelectedCount => _picked.Count;

        /// <summary>
        /// 主题切换入口。颜色全部用资源引用绑定，换肤时自动跟随，此处无需额外处理。
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>
        /// Snapshot of a picked product; the name and barcode are copied at pick time, so the
        /// summary can still list products that are no longer in the current search results.
        /// </summary>
        private sealed class Picked { public int Id; public string Name = ""; public string Barcode = ""; }

        /// <summary>
        /// Insertion order is pick order, which SelectedIds, SelectedNames and the summary text all
        /// follow; SetPicked keeps it at no more than 400 entries with no duplicate Id.
        /// </summary>
        private readonly List<Picked> _picked = new List<Picked>();    // 选中项（保留名称，汇总行复用）

        private Border _field;
        private TextBlock _display;
        private TextBlock _footer;
        private TextBox _search;
        private StackPanel _listHost;
        private Border _panel;
        private OverlayPopup _popup;
        private DispatcherTimer _debounce;
        /// <summary>
        /// Incremented by each SearchAsync call; a reply is applied only if its captured number
        /// still equals this field, so results from superseded searches are dropped.
        /// </summary>
        private int _requestSeq;
        /// <summary>
        /// True only while SyncRowChecks is setting checkboxes, so the Checked and Unchecked events
        /// this raises do not go back into SetPicked.
        /// </summary>
        private bool _suppressToggle;

        public MultiProductPicker()
        {
            BuildField();
            BuildPanel();

            // Each keystroke restarts this timer, so a search runs only after typing pauses for
            // 300 ms; for example, typing three letters quickly sends a single request for the
            // full text.
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _debounce.Tick += (s, e) =>
            {
                // Stopped before searching so the timer fires once per pause instead of repeating
                // every 300 ms.
                _debounce.Stop();
                SearchAsync(_search.Text.Trim());
            };
            // Closing on Unloaded keeps the popup from staying open after the control leaves the
            // tree.
            Unloaded += (s, e) => ClosePanel();
            // Sets the empty-selection placeholder; both text blocks exist by now because
            // BuildField and BuildPanel have already run.
            UpdateDisplay();
        }

        // —— 触发框：显示已选摘要 + 下拉箭头 ——
        private void BuildField()
        {
            _field = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 6, 0),
                Height = 30,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "点开可勾选多个商品；不选＝不限商品",
            };
            _field.SetResourceReference(Border.BackgroundProperty, "CardBg");
            _field.SetResourceReference(Border.BorderBrushProperty, "InputBorderBrush");

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _display = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _display.SetResourceReference(TextBlock.ForegroundProperty, "TextRegularBrush");
            Grid.SetColumn(_display, 0);

            var arrow = new TextBlock { Text = "▾", FontSize = 11, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            arrow.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetColumn(arrow, 1);

            g.Children.Add(_display);
            g.Children.Add(arrow);
            _field.Child = g;
            // Clicking the field opens or closes the popup; the done button and Unloaded are the
            // other paths that close it.
            _field.MouseLeftButtonUp += (s, e) => TogglePanel();
            Content = _field;
        }

        // —— 下拉面板：搜索输入框 + 商品列表 + 底部 ——
        private void BuildPanel()
        {
            // Fixed at 380 wide here; OpenPanel widens it through MinWidth when the field is
            // wider.
            _panel = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Width = 380,
                Padding = new Thickness(0, 6, 0, 0),
            };
            _panel.SetResourceReference(Border.BackgroundProperty, "CardBg");
            _panel.SetResourceReference(Border.BorderBrushProperty, "Border");
            _panel.Effect = new DropShadowEffect { ShadowDepth = 2, BlurRadius = 10, Opacity = 0.2, Color = Colors.Black };

            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 搜索输入框
            var searchBg = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(8, 0, 8, 6),
            };
            searchBg.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            searchBg.SetResourceReference(Border.BorderBrushProperty, "InputBorderBrush");
            _search = new TextBox
            {
                FontSize = 13,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "输入条码 / 编码 / 助记码 / 名称过滤",
            };
            _search.SetResourceReference(Control.ForegroundProperty, "TextRegularBrush");
            // Stop then Start, so rapid typing keeps pushing the search back rather than firing
            // mid-word.
            _search.TextChanged += (s, e) =>
            {
                _debounce.Stop();
                _debounce.Start();
            };
            searchBg.Child = _search;
            Grid.SetRow(searchBg, 0);
            panel.Children.Add(searchBg);

            // 商品列表滚动区
            var scroll = new ScrollViewer
            {
                MaxHeight = 280,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            _listHost = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            scroll.Content = _listHost;
            Grid.SetRow(scroll, 1);
            panel.Children.Add(scroll);

            // 底部：已选摘要 + 清空 + 完成按钮
            var footer = new Border
            {
                Padding = new Thickness(10, 6, 8, 8),
                BorderThickness = new Thickness(0, 1, 0, 0),
            };
            footer.SetResourceReference(Border.BorderBrushProperty, "Border");
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _footer = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            _footer.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetColumn(_footer, 0);

            var clearBtn = new Button { Content = "清空", FontSize = 12, Height = 26, MinWidth = 56, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 6, 0) };
            clearBtn.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            clearBtn.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            // Clear drops every pick, including picks that are not in the current result list.
            clearBtn.Click += (s, e) => Clear();
            Grid.SetColumn(clearBtn, 1);

            var doneBtn = new Button { Content = "完成", FontSize = 12, Height = 26, MinWidth = 56, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            doneBtn.SetResourceReference(Control.BackgroundProperty, "Accent");
            doneBtn.SetResourceReference(Control.ForegroundProperty, "CardBg");
            // Done only hides the popup; each pick has already been applied when its box was
            // toggled.
            doneBtn.Click += (s, e) => ClosePanel();
            Grid.SetColumn(doneBtn, 2);

            g.Children.Add(_footer);
            g.Children.Add(clearBtn);
            g.Children.Add(doneBtn);
            footer.Child = g;
            Grid.SetRow(footer, 2);
            panel.Children.Add(footer);

            _panel.Child = panel;

            _popup = new OverlayPopup
            {
                Placement = PlacementMode.Bottom,
                PlacementTarget = _field,
                StaysOpen = true,
                Child = _panel,
            };
            // Registering the popup as a logical child lets resource lookups from the panel's
            // SetResourceReference calls walk up through this control.
            AddLogicalChild(_popup);
        }

        private void TogglePanel()
        {
            if (_popup.IsOpen)
            {
                ClosePanel();
                return;
            }
            OpenPanel();
        }

        private void OpenPanel()
        {
            // Keeps the panel at least as wide as the field: a 450-wide field gives 450, while a
            // 200-wide field keeps 380.
            _panel.MinWidth = Math.Max(380, ActualWidth);
            _popup.IsOpen = true;
            // Resets the search and loads the unfiltered list right away, without waiting for the
            // debounce.
            _search.Text = "";
            SearchAsync("");
        }

        private void ClosePanel()
        {
            if (_popup != null) _popup.IsOpen = false;
        }

        // 按关键词加载商品并重建当前行；过期请求的结果直接丢弃
        private async void SearchAsync(string keyword)
        {
            // Captures this call's number before awaiting. For example, searching "ab" then "abc"
            // gives 1 and 2, so a reply for 1 that arrives after 2 has started is ignored.
            int seq = ++_requestSeq;
            // The loading hint replaces the current rows until the reply arrives.
            ShowHint("正在加载商品…");
            try
            {
                string resp = await ApiHelper.GetAsync(
                    "/api/products?keyword=" + Uri.EscapeDataString(keyword) + "&page=1&" + SearchSettings.QuerySuffix(""),
                    10000);
                // Stale reply: a newer search now owns the list.
                if (seq != _requestSeq) return;

                JToken t = JToken.Parse(resp);
                // Accepts either a bare array or an object whose "data" is an array; anything else
                // yields no rows and the empty hint.
                JArray arr = t as JArray ?? t["data"] as JArray ?? new JArray();

                _listHost.Children.Clear();
                int shown = 0;
                // Each element is cast to JObject; a non-object element throws, which ends in the
                // catch with the failure hint.
                foreach (JObject o in arr)
                {
                    int id = o.Value<int?>("id") ?? 0;
                    // Entries with a missing or non-positive id are skipped, which matches the
                    // rule SyncRowChecks uses to ignore rows.
                    if (id <= 0) continue;
                    _listHost.Children.Add(BuildRow(id, o.Value<string>("name") ?? "", o.Value<string>("barcode") ?? ""));
                    shown++;
                }
                // The empty-list message depends on whether a keyword was used.
                if (shown == 0) ShowHint(keyword.Length == 0 ? "暂无商品" : "没有匹配的商品");
                UpdateDisplay();
            }
            catch
            {
                // A failure from a superseded request is also ignored, so it cannot overwrite
                // newer results.
                if (seq != _requestSeq) return;
                ShowHint("加载失败，请再输入一次");
            }
        }

        /// <summary>
        /// Replaces all rows with a single message; the TextBlock is not a Border, so SyncRowChecks
        /// passes over it.
        /// </summary>
        private void ShowHint(string text)
        {
            _listHost.Children.Clear();
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Margin = new Thickness(12, 10, 12, 10),
            };
            tb.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            _listHost.Children.Add(tb);
        }

        // 行：CheckBox + 名称 + 条码（Tag = 商品库 id）
        private UIElement BuildRow(int id, string name, string barcode)
        {
            // Tag carries the product id, so SyncRowChecks can match the row against _picked.
            var row = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 5, 10, 5),
                Cursor = Cursors.Hand,
                Tag = id,
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The initial check state is set before the Checked and Unchecked handlers are
            // attached below, so building a row for an already picked product does not call
            // SetPicked.
            var cb = new CheckBox
            {
                IsChecked = _picked.Any(x => x.Id == id),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(cb, 0);

            // 名称过长用省略号单行，右侧摆条码
            var nameTb = new TextBlock
            {
                Text = name,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            nameTb.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetColumn(nameTb, 1);

            var barcodeTb = new TextBlock { Text = barcode, FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            barcodeTb.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetColumn(barcodeTb, 2);

            g.Children.Add(cb);
            g.Children.Add(nameTb);
            g.Children.Add(barcodeTb);
            row.Child = g;

            // 悬浮高亮 + 点行切换（CheckBox 自己点不冲突：CheckBox 点击本身会 toggle）
            row.MouseEnter += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "SubtleBg");
            row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
            // A click elsewhere on the row flips the box, which raises Checked or Unchecked and so
            // goes through SetPicked; Handled stops the click from bubbling further.
            row.MouseLeftButtonUp += (s, e) => { cb.IsChecked = !(cb.IsChecked == true); e.Handled = true; };

            cb.Checked += (s, e) => SetPicked(id, name, barcode, true);
            cb.Unchecked += (s, e) => SetPicked(id, name, barcode, false);
            return row;
        }

        private void SetPicked(int id, string name, string barcode, bool picked)
        {
            // Ignores events caused by SyncRowChecks itself.
            if (_suppressToggle) return;

            // 超出上限时先撤销本次勾选再弹提示
            var full = _picked.FirstOrDefault(x => x.Id == id);
            bool needCap = false;

            if (picked)
            {
                // Checking an id that is already present adds nothing, which keeps ids unique.
                if (full == null)
                {
                    // Cap: with 400 already picked, the 401st pick is refused and needCap is set
                    // instead of adding it.
                    if (_picked.Count >= 400)
                        needCap = true;
                    else
                        _picked.Add(new Picked { Id = id, Name = name, Barcode = barcode });
                }
            }
            else if (full != null)
                _picked.Remove(full);

            UpdateDisplay();

            // Refused pick: SyncRowChecks turns the just-checked box back off under suppression,
            // the warning is shown, and SelectionChanged is skipped because the selection is
            // unchanged.
            if (needCap)
            {
                // 撤销 CheckBox 本次状态（用户操作被否决）
                SyncRowChecks();
                ModernMessageBox.Show("一次最多选 400 个商品，再多请改用商品类别筛选。",
                    "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }

            // Raised after any toggle that was not refused, including one that left _picked
            // unchanged.
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Rebuilds the field text and the footer text from _picked, switching the field's brush
        /// between the muted placeholder and the primary colour.
        /// </summary>
        private void UpdateDisplay()
        {
            if (_display != null)
            {
                if (_picked.Count == 0)
                {
                    _display.Text = "全部商品（可多选）";
                    _display.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                }
                else
                {
                    // Names are joined in pick order, so picks "A" then "B" give "已选 2 个：A、B"; the
                    // field trims any overflow with an ellipsis.
                    string names = string.Join("、", _picked.Select(p => p.Name));
                    _display.Text = string.Format("已选 {0} 个：{1}", _picked.Count, names);
                    _display.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                }
            }
            if (_footer != null)
            {
                _footer.Text = _picked.Count == 0
                    ? "未选商品（不限）"
                    : string.Format("已选 {0} 个商品", _picked.Count);
            }
        }

        public void Clear()
        {
            // With nothing picked, only the text is refreshed; no SelectionChanged is raised
            // because nothing changed.
            if (_picked.Count == 0)
            {
                UpdateDisplay();
                return;
            }
            _picked.Clear();
            // Unchecks the visible rows without triggering SetPicked.
            SyncRowChecks();
            UpdateDisplay();
            SelectionChanged?.Invoke();
        }

        /// <summary>移除一项已选商品。</summary>
        public void Remove(int id)
        {
            // An unknown id does nothing and raises no event.
            var p = _picked.FirstOrDefault(x => x.Id == id);
            if (p == null) return;
            _picked.Remove(p);
            // Also unchecks the row if that product is in the current results.
            SyncRowChecks();
            UpdateDisplay();
            SelectionChanged?.Invoke();
        }

        // 让可见行的 CheckBox 状态与 _picked 对齐（同步期间不触发勾选处理）
        private void SyncRowChecks()
        {
            _suppressToggle = true;
            try
            {
                // Only touches Border rows whose Grid holds a CheckBox and whose Tag is a positive
                // int; hint text and any other children are skipped.
                foreach (var child in _listHost.Children.OfType<Border>())
                {
                    var g = child.Child as Grid;
                    var cb = g?.Children.OfType<CheckBox>().FirstOrDefault();
                    if (cb == null) continue;
                    int id = child.Tag is int ? (int)child.Tag : 0;
                    if (id <= 0) continue;
                    // Each visible box mirrors membership in _picked; picks outside the current
                    // results stay in _picked untouched.
                    cb.IsChecked = _picked.Any(x => x.Id == id);
                }
            }
            finally
            {
                // Reset in finally so an exception cannot leave toggles suppressed for good.
                _suppressToggle = false;
            }
        }
    }
}
