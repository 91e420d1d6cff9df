/*
 * Once installed, it rescans every loaded application window each second and walks their visual
 * trees to find DataGrids. Each grid with columns is examined once, marked by a private attached
 * property. If no header already mentions "热度", each text column bound to a product path and
 * headed with a product label is replaced at the same index by a template column hosting
 * HeatProductCell. Exceptions at every step are swallowed, so a failed scan simply tries again on
 * the next tick.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalraNix.Client.WPF.Controls
{
    public static class HeatCellDecorator
    {
        private static bool _installed;

        private static readonly string[] ProductPaths =
            { "ProductName", "Product", "Name", "GoodsName" };

        public static void Install()
        {
            // Later calls do nothing; the flag is set before the try, so a failed setup is not
            // retried.
            if (_installed) return;
            _installed = true;

            try
            {
                // Without a running Application there is no dispatcher to tick on, so nothing is
                // installed.
                if (Application.Current == null) return;
                var timer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                timer.Tick += (s, e) => ScanOpenedWindows();
                timer.Start();

                // One extra scan at Loaded priority, so windows already open are handled without
                // waiting a full second.
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(ScanOpenedWindows), DispatcherPriority.Loaded);
            }
            catch { }
        }

        private static void ScanOpenedWindows()
        {
            try
            {
                var app = Application.Current;
                if (app == null) return;
                foreach (Window w in app.Windows)
                {
                    // Windows that are not loaded yet are picked up by a later tick.
                    if (w == null || !w.IsLoaded) continue;
                    WalkVisualTree(w);
                }
            }
            catch { }
        }

        private static void WalkVisualTree(DependencyObject root)
        {
            if (root == null) return;
            int n;
            try { n = VisualTreeHelper.GetChildrenCount(root); }
            catch { return; }

            for (int i = 0; i < n; i++)
            {
                DependencyObject child;
                try { child = VisualTreeHelper.GetChild(root, i); }
                catch { continue; }

                // The walk does not go inside a DataGrid, so grids nested in another grid's cells
                // are never reached.
                var grid = child as DataGrid;
                if (grid != null) Decorate(grid);
                else WalkVisualTree(child);
            }
        }

        private static readonly DependencyProperty DecoratedProperty =
            DependencyProperty.RegisterAttached(
                "Decorated", typeof(bool), typeof(HeatCellDecorator),
                new PropertyMetadata(false));

        private static void Decorate(DataGrid grid)
        {
            try
            {
                // A grid with no columns yet is not marked, so it is checked again once columns
                // appear.
                if (grid == null || grid.Columns == null || grid.Columns.Count == 0) return;
                // The mark is set before the header check, so grids that are skipped are not
                // re-examined every second either.
                if ((bool)grid.GetValue(DecoratedProperty)) return;
                grid.SetValue(DecoratedProperty, true);

                foreach (var col in grid.Columns)
                {
                    var text = col.Header as string;
                    // A header containing "热度" means the grid already shows heat, so none of its
                    // columns are replaced.
                    if (text != null && text.Contains("热度")) return;
                }

                var targets = new List<KeyValuePair<int, DataGridTextColumn>>();
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    var text = grid.Columns[i] as DataGridTextColumn;
                    if (text == null) continue;
                    // Only a plain Binding counts, and its path must equal one of ProductPaths,
                    // ignoring case.
                    if (!IsProductPath(text.Binding is Binding
                            ? ((Binding)text.Binding).Path.Path : null)) continue;
                    if (!IsProductHeader(text.Header)) continue;
                    targets.Add(new KeyValuePair<int, DataGridTextColumn>(i, text));
                }

                for (int k = targets.Count - 1; k >= 0; k--)
                {
                    // Replacing by index keeps the column order and the positions of the other
                    // columns.
                    grid.Columns[targets[k].Key] = BuildColumn(targets[k].Value);
                }
            }
            catch { }
        }

        private static bool IsProductPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            foreach (var p in ProductPaths)
                if (string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool IsProductHeader(object header)
        {
            string h = header as string;
            if (string.IsNullOrEmpty(h))
            {
                var tb = header as TextBlock;
                if (tb != null) h = tb.Text;
            }
            if (string.IsNullOrEmpty(h)) return false;
            // The header must contain "商品" or "品名"; a TextBlock header is read through its Text.
            return h.Contains("商品") || h.Contains("品名");
        }

        private static DataGridColumn BuildColumn(DataGridTextColumn old)
        {
            // The cast holds because only columns whose Binding is a Binding reach this point.
            string path = ((Binding)old.Binding).Path.Path;
            // A SelectableTextColumn keeps its selectable behaviour by setting the flag on the new
            // cell.
            bool selectable = old is SelectableTextColumn;

            var template = new DataTemplate();
            var factory = new FrameworkElementFactory(typeof(HeatProductCell));
            factory.SetBinding(HeatProductCell.ProductNameProperty,
                new Binding(path) { Mode = BindingMode.OneWay });
            if (selectable)
                factory.SetValue(HeatProductCell.SelectableProperty, true);
            template.VisualTree = factory;

            // Layout, visibility and sort settings are copied over. Template columns have no
            // binding to sort by, so the sort path falls back to the product path.
            return new DataGridTemplateColumn
            {
                Header = old.Header,
                Width = old.Width,
                MinWidth = old.MinWidth,
                MaxWidth = old.MaxWidth,
                IsReadOnly = true,
                CanUserSort = old.CanUserSort,
                SortMemberPath = string.IsNullOrEmpty(old.SortMemberPath) ? path : old.SortMemberPath,
                CellTemplate = template,
                Visibility = old.Visibility
            };
        }
    }
}
