/*
 * Lets the user choose and order the columns for three independent lists (display, export and
 * print), each shown in its own tab and built from the same set of keys. The constructor calls
 * Build once per tab to create a row for each key, with a checkbox and up/down buttons, and to
 * fill a Row list that stays parallel to that tab's panel children. Move reorders one tab's list
 * and redraws that tab's panel. Select-all and select-none act only on the tab that is selected.
 * On OK, each tab's checked keys are collected in on-screen order into DisplayKeys, ExportKeys and
 * PrintKeys; otherwise those stay the empty lists they start as.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 显示/导出/打印 字段列配置弹窗
    /// 每个 Tab 都有一份独立的"可选字段列表 + 勾选框 + 上/下排序按钮"
    /// 用户在 Tab A 调序/勾选不会影响 Tab B
    /// </summary>
    public partial class ListColumnDialog : Window
    {
        /// <summary>内部行记录：携带 Key + CheckBox + Grid 引用，便于统一替换显示</summary>
        private sealed class Row
        {
            public string Key;
            public CheckBox Check;
            public Grid Root;
        }

        /// <summary>
        /// Each list holds its tab's rows in the same order as the tab's StackPanel children, and
        /// Collect reads this order, so the list and the panel must always change together.
        /// </summary>
        private readonly List<Row> _display = new List<Row>();
        private readonly List<Row> _export = new List<Row>();
        private readonly List<Row> _print = new List<Row>();

        public List<string> DisplayKeys { get; private set; } = new List<string>();
        public List<string> ExportKeys { get; private set; } = new List<string>();
        public List<string> PrintKeys { get; private set; } = new List<string>();

        public ListColumnDialog(
            string title,
            IList<string> allKeys,
            IList<string> display,
            IList<string> export,
            IList<string> print)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(title)) LblTitle.Text = title;

            Build(SpDisplay, _display, allKeys, display);
            Build(SpExport, _export, allKeys, export);
            Build(SpPrint, _print, allKeys, print);
        }

        /// <summary>构造一个 Tab 内的行 UI，把 selected 中的字段按其顺序排在 allKeys 顶部</summary>
        private void Build(StackPanel host, List<Row> rows, IList<string> allKeys, IList<string> selected)
        {
            // Keys from selected come first in their given order, skipping any not in allKeys and
            // any repeats, and the rest of allKeys follow in their own order; e.g. allKeys
            // [A,B,C,D] with selected [C,X,A,C] gives [C,A,B,D].
            var orderedKeys = new List<string>();
            if (selected != null)
                foreach (var k in selected)
                    if (allKeys.Contains(k) && !orderedKeys.Contains(k))
                        orderedKeys.Add(k);
            foreach (var k in allKeys)
                if (!orderedKeys.Contains(k))
                    orderedKeys.Add(k);

            // Each key becomes a two-column row: the checkbox takes the remaining width and the
            // arrow buttons take only what they need. When selected is null every checkbox starts
            // checked; otherwise only keys found in selected start checked.
            foreach (var key in orderedKeys)
            {
                var dot = new Grid { Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent };
                dot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                dot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // 对应的 CheckBox
                var chk = new CheckBox
                {
                    Content = key,
                    IsChecked = selected == null || selected.Contains(key),
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand
                };
                // A resource reference is looked up dynamically, so the text colour follows later
                // changes to the TextPrimary resource.
                chk.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                Grid.SetColumn(chk, 0);
                dot.Children.Add(chk);

                var row = new Row { Key = key, Check = chk, Root = dot };

                // ↑↓ 按钮容器
                var arrows = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var btnUp = MakeArrowButton("\u2191");
                var btnDown = MakeArrowButton("\u2193");
                // The handlers capture the Row object, not an index, so Move finds its current
                // position on each click and stays correct after earlier reorders.
                btnUp.Click += (s, e) => Move(host, rows, row, -1);
                btnDown.Click += (s, e) => Move(host, rows, row, +1);
                arrows.Children.Add(btnUp);
                arrows.Children.Add(btnDown);
                Grid.SetColumn(arrows, 1);
                dot.Children.Add(arrows);

                rows.Add(row);
                host.Children.Add(dot);
            }
        }

        /// <summary>
        /// Builds a borderless 22x22 arrow button whose colours come from the CardBg and
        /// TextPrimary resources.
        /// </summary>
        private static Button MakeArrowButton(string text)
        {
            var b = new Button
            {
                Content = text,
                Width = 22,
                Height = 22,
                FontSize = 12,
                Margin = new Thickness(2, 0, 0, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0)
            };
            b.SetResourceReference(Control.BackgroundProperty, "CardBg");
            b.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            return b;
        }

        /// <summary>把 row 在 rows 与对应 host 中分别上/下移一位（通过移除并重新插入实现）</summary>
        private static void Move(StackPanel host, List<Row> rows, Row row, int delta)
        {
            int idx = rows.IndexOf(row);
            int newIdx = idx + delta;
            // A move past either end is ignored, and so is a row that is not in the list; e.g.
            // delta -1 at index 0 gives -1 and returns.
            if (idx < 0 || newIdx < 0 || newIdx >= rows.Count) return;
            rows.RemoveAt(idx);
            rows.Insert(newIdx, row);
            // 重建 host 子元素
            host.Children.Clear();
            // All rows are re-added from the list, so the panel order matches the list exactly.
            foreach (var r in rows) host.Children.Add(r.Root);
        }

        private List<Row> CurrentRows()
        {
            // Tab index 1 means export and 2 means print; any other value, including -1 when
            // nothing is selected, falls back to display.
            return Tabs.SelectedIndex == 1 ? _export
                : Tabs.SelectedIndex == 2 ? _print
                : _display;
        }

        private static List<string> Collect(List<Row> rows)
        {
            // IsChecked is a nullable bool, so only an explicit true counts, and keys keep the
            // tab's current row order.
            return rows.Where(r => r.Check.IsChecked == true).Select(r => r.Key).ToList();
        }

        private void BtnAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in CurrentRows()) r.Check.IsChecked = true;
        }

        private void BtnNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in CurrentRows()) r.Check.IsChecked = false;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DisplayKeys = Collect(_display);
            ExportKeys = Collect(_export);
            PrintKeys = Collect(_print);
            // Setting DialogResult to true closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
