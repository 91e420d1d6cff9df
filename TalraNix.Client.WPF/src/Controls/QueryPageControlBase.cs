/*
 * Builds a reusable query-page shell: the constructor lays out a three-row grid with a toolbar, a
 * summary strip and a read-only DataGrid, then attaches a pager that slices locally held rows.
 * Every query path goes through Query, which resets the pager and starts the subclass's
 * FetchAsync; the subclass hands results back through SetRows, which refills the shared row list
 * and asks the pager to redraw. Helper factories build labels, buttons, keyword boxes, store
 * pickers and columns with theme resource lookups. QuickDateHelper is a separate static helper
 * that fills date pickers from a numeric preset and highlights one button among its siblings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls {
    /// <summary>
    /// 查询类页面的统一壳：顶部工具栏（日期范围 / 快捷日期 / 查询 / 刷新）+ 总结栏 +
    /// DataGrid 主体 + 标准分页条。
    /// 分页在本地对已载入的行进行，工具栏始终贴顶，
    /// 主体自适应填满剩余空间。
    /// </summary>
    public abstract class QueryPageControlBase : System.Windows.Controls.UserControl {
        /// <summary>
        /// Rows are never bound in full; the pager callback assigns only the current page slice to
        /// ItemsSource.
        /// </summary>
        protected readonly System.Windows.Controls.DataGrid GridData;
        protected PagerBar Pager;

        /// <summary>
        /// Field initializers run before this body, so Toolbar, FilterSlot, LblSummary and the date
        /// pickers already exist when they are added below.
        /// </summary>
        protected QueryPageControlBase(string pageTitle) {
            SetResourceReference(Control.BackgroundProperty, "AppBg");

            var root = new Grid() { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });   // 工具栏
            root.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });   // 总结栏
            // The star row lets the grid take all the height left after the two auto-sized rows.
            root.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

            Toolbar.Children.Add((UIElement)(new TextBlock() {
                Text = pageTitle, FontSize = 18, FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0)
            }));
            // FilterSlot sits right after the title, so filter controls a subclass adds to it
            // appear before the date range.
            Toolbar.Children.Add((UIElement)FilterSlot);
            Toolbar.Children.Add((UIElement)MakeLabel("日期:", 12, 0, 4));
            Toolbar.Children.Add((UIElement)DpStart);
            Toolbar.Children.Add((UIElement)MakeLabel("至", 12, 4, 4));
            Toolbar.Children.Add((UIElement)DpEnd);
            AddQuickRangeButtons();
            var btnQuery = MakeButton("查询", primary: true);
            btnQuery.Margin = new Thickness(12, 0, 0, 0);
            // The query and refresh buttons do the same thing: both reset to page one and fetch
            // again with the current filters.
            btnQuery.Click += (s, e) => Query();
            Toolbar.Children.Add((UIElement)btnQuery);
            var btnRefresh = MakeButton("刷新");
            btnRefresh.Margin = new Thickness(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => Query();
            Toolbar.Children.Add((UIElement)btnRefresh);
            Grid.SetRow(Toolbar, 0);
            root.Children.Add((UIElement)Toolbar);

            // 总结栏
            var summaryHost = new Border() {
                Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8),
                CornerRadius = new CornerRadius(6)
            };
            summaryHost.SetResourceReference(Border.BackgroundProperty, "RowAlt");
            LblSummary.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            LblSummary.Text = "—";
            summaryHost.Child = (UIElement)LblSummary;
            Grid.SetRow(summaryHost, 1);
            root.Children.Add((UIElement)summaryHost);

            // 数据表主体
            GridData = new System.Windows.Controls.DataGrid() {
                AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column,
                GridLinesVisibility = System.Windows.Controls.DataGridGridLinesVisibility.All, BorderThickness = new Thickness(1),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, CanUserResizeColumns = true,
                RowHeight = 34, SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single,
                ClipboardCopyMode = System.Windows.Controls.DataGridClipboardCopyMode.ExcludeHeader,
                FontSize = 13
            };
            GridData.SetResourceReference(Control.BorderBrushProperty, "Border");
            GridData.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "GridLines");
            ApplyHeaderStyle();
            Grid.SetRow(GridData, 2);
            root.Children.Add((UIElement)GridData);

            Content = (UIElement)root;

            // 分页条：固定在数据表下方
            Pager = PagerBar.PlaceUnder(GridData);
            // The first callback reports the total row count; the second receives a 1-based page
            // number and page size. For example, page 3 with size 20 skips 40 rows and shows rows
            // 41–60.
            Pager.Attach(
                () => _allRows.Count,
                (page, size) => {
                    GridData.ItemsSource = _allRows.Skip((page - 1) * size).Take(size).ToList();
                });

            // Loaded can fire again whenever the control re-enters the visual tree, such as on tab
            // switches. The flag limits the automatic query to the first load only.
            Loaded += (s, e) => {
                if (_firstLoaded) return;
                _firstLoaded = true;
                Query();
            };
        }

        private bool _firstLoaded;

        /// <summary>
        /// The pager goes back to its first page before fetching. FetchAsync is not awaited, so
        /// this returns before the data arrives.
        /// </summary>
        protected void Query() {
            Pager.Reset();
            FetchAsync();
        }

        protected readonly WrapPanel Toolbar = new WrapPanel() {
            Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8)
        };
        protected readonly WrapPanel FilterSlot = new WrapPanel() {
            Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        protected readonly TextBlock LblSummary = new TextBlock() { FontSize = 13 };
        protected readonly DatePicker DpStart = new DatePicker() {
            Width = 110, FontSize = 12, VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        protected readonly DatePicker DpEnd = new DatePicker() {
            Width = 110, FontSize = 12, VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };

        /// <summary>
        /// Implementations are expected to read the filters and date parameters, then pass the
        /// results to SetRows.
        /// </summary>
        protected abstract System.Threading.Tasks.Task FetchAsync();
        private readonly List<object> _allRows = new List<object>();

        /// <summary>
        /// Copies the rows into _allRows, so later changes to the caller's collection don't affect
        /// paging. A null argument leaves an empty list, and Refresh then redraws the current page
        /// from it.
        /// </summary>
        protected void SetRows(System.Collections.IEnumerable rows) {
            _allRows.Clear();
            if (rows != null) foreach (var r in rows) _allRows.Add(r);
            Pager.Refresh();
        }
        protected string StartDateParam {
            // With no date chosen this returns an empty string, which is what the "全部" quick
            // button produces by clearing both pickers.
            get { return DpStart.SelectedDate.HasValue ? DpStart.SelectedDate.Value.ToString("yyyy-MM-dd") : ""; }
        }
        protected string EndDateParam {
            get { return DpEnd.SelectedDate.HasValue ? DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd") : ""; }
        }

        protected TextBlock MakeLabel(string text, double fontSize = 13, double leftMargin = 6, double rightMargin = 4) {
            var l = new TextBlock() { Text = text, FontSize = fontSize, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(leftMargin, 0, rightMargin, 0) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            return l;
        }

        protected System.Windows.Controls.Button MakeButton(string text, bool primary = false) {
            var b = new System.Windows.Controls.Button() { Content = text, FontSize = 12, Padding = new Thickness(primary ? 12 : 10, 6, primary ? 12 : 10, 6), Cursor = Cursors.Hand };
            string styleKey = primary ? "OpFilterBtn" : "OpRefreshBtn";
            // The style is searched in this control's resource scope first, then at application
            // level. If neither has it, the button keeps the default WPF look.
            var style = TryFindResource(styleKey) as System.Windows.Style;
            if (style == null && System.Windows.Application.Current != null)
                style = System.Windows.Application.Current.TryFindResource(styleKey) as System.Windows.Style;
            if (style != null) b.Style = style;
            return b;
        }

        protected TextBox MakeKeywordBox(string tooltip, double width = 150) {
            var tb = new TextBox() { Width = width, FontSize = 13, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(6, 4, 6, 4), ToolTip = tooltip };
            tb.SetResourceReference(Control.BackgroundProperty, "InputBg");
            tb.SetResourceReference(Control.ForegroundProperty, "InputFg");
            tb.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            // Pressing Enter in the box runs a query, the same as clicking the query button.
            tb.KeyDown += (s, ke) => { if (ke.Key == Key.Return) Query(); };
            return tb;
        }

        /// <summary>
        /// Returns the combo at once; its items fill in later, because LoadStoresInto is async void
        /// and is not awaited.
        /// </summary>
        protected ComboBox MakeStoreCombo(bool includeAll = true) {
            var cmb = new ComboBox() { Width = 130, FontSize = 12, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            LoadStoresInto(cmb, includeAll);
            return cmb;
        }

        /// <summary>
        /// Runs on the UI thread, so after each await the ComboBox can be set directly.
        /// </summary>
        private async void LoadStoresInto(ComboBox cmb, bool includeAll) {
            try {
                string raw = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var items = BuyOrderControl.ReadStores(raw, "view", false);
                // The "all stores" entry uses Id 0, the same value SelectedIdOf returns when
                // nothing is selected, so both cases give the same id.
                if (includeAll) items.Insert(0, new IdName { Id = 0, Name = "全部门店" });
                cmb.ItemsSource = items;
                if (items.Count > 0) cmb.SelectedIndex = 0;
            } catch (Exception ex) {
                // On failure the combo still gets a usable state: just the "all stores" entry when
                // includeAll is set, otherwise an empty list with no selection. The error text
                // goes into the tooltip.
                cmb.ItemsSource = includeAll ? new List<IdName> { new IdName { Id = 0, Name = "全部门店" } } : new List<IdName>();
                cmb.SelectedIndex = includeAll && cmb.Items.Count > 0 ? 0 : -1;
                cmb.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
            }
        }

        /// <summary>
        /// Returns 0 for a null combo, no selection, or a selected item that is not an IdName.
        /// </summary>
        protected static int SelectedIdOf(ComboBox cmb) {
            var idn = cmb?.SelectedItem as IdName;
            return idn == null ? 0 : idn.Id;
        }

        /// <summary>
        /// The width is in device-independent pixels. If both alignRight and centered are set,
        /// right alignment wins.
        /// </summary>
        protected System.Windows.Controls.DataGridTextColumn MakeColumn(string header, string path, double width, bool alignRight = false, bool centered = false) {
            var col = new System.Windows.Controls.DataGridTextColumn() { Header = header, Binding = new System.Windows.Data.Binding(path), Width = width };
            if (alignRight || centered) {
                var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
                style.Setters.Add(new System.Windows.Setter(FrameworkElement.HorizontalAlignmentProperty, alignRight ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Center));
                col.ElementStyle = style;
            }
            return col;
        }

        private void AddQuickRangeButtons() {
            // This narrow empty Border works as a spacer between the end date picker and the
            // quick-range buttons.
            Toolbar.Children.Add((UIElement)(new Border() { Width = 4 }));
            AddQuickRangeButton("今天", "today");
            AddQuickRangeButton("近7天", "7d");
            AddQuickRangeButton("本月", "month");
            AddQuickRangeButton("全部", "all");
        }

        /// <summary>
        /// The tag is captured by the click handler; any tag other than "today", "7d" or "month"
        /// clears both dates.
        /// </summary>
        private void AddQuickRangeButton(string text, string tag) {
            var b = MakeButton(text);
            b.Tag = tag;
            b.Margin = new Thickness(4, 0, 0, 0);
            b.Padding = new Thickness(10, 6, 10, 6);
            b.Click += (s, e) => {
                // "7d" means seven days including today: if today is the 10th, the range runs from
                // the 4th to the 10th. "month" starts on the 1st of the current month.
                if (tag == "today") { DpStart.SelectedDate = DateTime.Today; DpEnd.SelectedDate = DateTime.Today; }
                else if (tag == "7d") { DpStart.SelectedDate = DateTime.Today.AddDays(-6); DpEnd.SelectedDate = DateTime.Today; }
                else if (tag == "month") { DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); DpEnd.SelectedDate = DateTime.Today; }
                else { DpStart.SelectedDate = null; DpEnd.SelectedDate = null; }
                // Every quick-range click queries at once with the new dates.
                Query();
            };
            Toolbar.Children.Add((UIElement)b);
        }

        private void ApplyHeaderStyle() {
            // 表头与表体统一；表头底色用资源
            var style = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            style.Setters.Add(new System.Windows.Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
            style.Setters.Add(new System.Windows.Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new System.Windows.Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            // Res is resolved once here and the setter stores a fixed object, so a brush that
            // changes later in the resources won't reach the headers.
            style.Setters.Add(new System.Windows.Setter(Control.BackgroundProperty, Res("ListHeaderBgBrush", System.Windows.Media.Color.FromRgb(243, 243, 243))));
            style.Setters.Add(new System.Windows.Setter(Control.BorderBrushProperty, Res("Border", System.Windows.Media.Color.FromRgb(221, 217, 208))));
            GridData.ColumnHeaderStyle = style;
        }

        /// <summary>
        /// Looks the key up in local resources, then application resources. If it is not found and
        /// the fallback is a Color, that color is wrapped in a new SolidColorBrush; any other
        /// fallback is returned as is.
        /// </summary>
        private object Res(string key, object fallback) {
            object v = TryFindResource(key);
            if (v == null && System.Windows.Application.Current != null) v = System.Windows.Application.Current.TryFindResource(key);
            if (v != null) return v;
            var color = fallback as System.Windows.Media.Color?;
            if (color == null) return fallback;
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)color);
        }
    }

    /// <summary>日期快捷按钮共用辅助。</summary>
    public static class QuickDateHelper {
        /// <summary>把已选中的按钮高亮为激活态（前景/底色）。</summary>
        public static void Highlight(object sender) {
            // Anything that is not a Button is ignored, so this can be passed straight from any
            // event handler.
            var btn = sender as System.Windows.Controls.Button;
            if (btn == null) return;
            var parent = btn.Parent as System.Windows.Controls.Panel;
            if (parent != null) {
                // Clearing the local values on every sibling button, the sender included, returns
                // them to their styled look before the sender alone gets the active colors.
                foreach (var child in parent.Children) {
                    var b = child as System.Windows.Controls.Button;
                    if (b != null) { b.ClearValue(System.Windows.Controls.Control.BackgroundProperty); b.ClearValue(System.Windows.Controls.Control.ForegroundProperty); }
                }
            }
            // If the button's parent is not a Panel, no siblings are reset and only this button is
            // recolored.
            btn.Background = ActiveBrush;
            btn.Foreground = Brushes.White;
        }

        /// <summary>仅恢复默认样式（不改日期文本框）。</summary>
        public static void ClearHighlight(System.Windows.Controls.Button anyButton) {
            // Does the same sibling reset as Highlight but sets no active colors, and leaves the
            // date pickers unchanged.
            if (anyButton == null) return;
            var parent = anyButton.Parent as System.Windows.Controls.Panel;
            if (parent != null) {
                foreach (var child in parent.Children) {
                    var b = child as System.Windows.Controls.Button;
                    if (b != null) { b.ClearValue(System.Windows.Controls.Control.BackgroundProperty); b.ClearValue(System.Windows.Controls.Control.ForegroundProperty); }
                }
            }
        }

        /// <summary>
        /// index: 1=今天 2=昨天 3=近7天 4=本月 5=上月；其余（0或未知）清空。
        /// </summary>
        public static void Apply(int index, System.Windows.Controls.DatePicker start, System.Windows.Controls.DatePicker end) {
            DateTime now = DateTime.Today;
            System.DateTime? s = null, e = null;
            switch (index) {
                case 1: s = now; e = now; break;
                case 2: s = now.AddDays(-1); e = now.AddDays(-1); break;
                case 3: s = now.AddDays(-6); e = now; break;
                case 4: s = new DateTime(now.Year, now.Month, 1); e = now; break;
                // "Last month" runs from the first of the previous month to the day before this
                // month's first. For example, any day in March gives February 1 to the last day of
                // February, whether that is the 28th or 29th.
                case 5: { var first = new DateTime(now.Year, now.Month, 1); s = first.AddMonths(-1); e = first.AddDays(-1); break; }
            }
            // A null picker is skipped, so callers can set just one end. An unknown index leaves
            // both values null and clears the dates.
            if (start != null) start.SelectedDate = s;
            if (end != null) end.SelectedDate = e;
        }

        /// <summary>
        /// One brush is shared by every highlighted button.
        /// </summary>
        private static readonly SolidColorBrush ActiveBrush = new SolidColorBrush(Color.FromRgb(74, 108, 247));
    }
}
