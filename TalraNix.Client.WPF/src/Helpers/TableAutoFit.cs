/*
 * Applies window-wide width rules to every DataGrid and ListView through class-level Loaded
 * handlers that Register installs once. On load, each DataGrid column gets a minimum width, and
 * star or fixed widths become Auto. The grid is hooked once, tracked weakly in Hooked, so this is
 * redone when columns are added or reset. When widths were changed or a GridSummary Grid is found,
 * a LayoutUpdated handler copies rendered column widths into that summary row. ListView GridView
 * columns are switched to auto width.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Helpers
{
    /// <summary>
    /// 全局表格列宽自动调整：监听 DataGrid / ListView 的 Loaded 事件，把 * 宽或固定像素宽的列改为 Auto。
    /// </summary>
    public static class TableAutoFit
    {
        /// <summary>
        /// Makes repeated Register calls harmless, since class handlers cannot be unregistered and
        /// would otherwise run twice.
        /// </summary>
        private static bool _registered;
        // 避免对同一个 DataGrid 重复挂事件
        private static readonly ConditionalWeakTable<DataGrid, object> Hooked = new ConditionalWeakTable<DataGrid, object>();

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnDataGridLoaded));
            EventManager.RegisterClassHandler(typeof(ListView), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnListViewLoaded));
        }

        private static void OnDataGridLoaded(object sender, RoutedEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid == null) return;
            // 允许调用方用 Tag="AutoFitSkip" 关掉自动调整
            if ((grid.Tag as string) == "AutoFitSkip") return;

            // 让宽度 > 可视区的表格可以横向滚动
            ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Auto);

            // Runs on every Loaded, including reloads when the grid is shown again, but the
            // handlers below are attached only the first time.
            bool startedAsStar = ApplyAutoWidth(grid);
            object hookedMark;
            if (!Hooked.TryGetValue(grid, out hookedMark))
            {
                // The value is unused: only the key's presence matters, and the weak table does
                // not keep the grid alive.
                Hooked.Add(grid, null);
                // 列集合被重置或新增列时，重新把列宽压回 Auto
                grid.Columns.CollectionChanged += (s, args) =>
                {
                    if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset ||
                        args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    {
                        ApplyAutoWidth(grid);
                    }
                };
                // 若改过列宽或存在汇总行，用 LayoutUpdated 持续把汇总行列宽同步成 DataGrid 实算值
                if (startedAsStar || grid.FindName("GridSummary") is Grid)
                {
                    // HookSummarySync returns without hooking anything if no GridSummary Grid with
                    // columns is found, so startedAsStar alone attaches nothing.
                    HookSummarySync(grid);
                }
            }
        }

        /// <summary>
        /// 把 * 宽或固定像素宽的列设为 Auto（"序号"列除外），返回是否改过列宽
        /// </summary>
        private static bool ApplyAutoWidth(DataGrid grid)
        {
            bool starFound = false;
            foreach (var col in grid.Columns)
            {
                // The 序号 column keeps its width and MinWidth untouched.
                if (string.Equals(col.Header?.ToString(), "序号", StringComparison.Ordinal)) continue;
                // Every other column gets a 72-pixel minimum, even when its width itself is left
                // alone.
                if (col.MinWidth < 72) col.MinWidth = 72;
                // 只有原本用了 * 或 固定像素宽，才改成 Auto
                if (col.Width.IsStar || (col.Width.IsAbsolute && col.Width.Value > 0))
                {
                    // Auto, SizeToCells and SizeToHeader columns are not star or absolute, so they
                    // are skipped; a fixed 120 becomes Auto.
                    col.Width = DataGridLength.Auto;
                    starFound = true;
                }
            }
            // True when at least one column width was changed; the caller uses this to decide on
            // summary syncing.
            return starFound;
        }

        private static void OnListViewLoaded(object sender, RoutedEventArgs e)
        {
            var lv = sender as ListView;
            if (lv == null) return;
            var gv = lv.View as GridView;
            if (gv == null) return;
            if ((lv.Tag as string) == "AutoFitSkip") return;

            ScrollViewer.SetHorizontalScrollBarVisibility(lv, ScrollBarVisibility.Auto);
            // Only columns with a set width are reset, and columns already at NaN are left as they
            // are.
            foreach (var col in gv.Columns)
            {
                // GridView 列宽设为 NaN 即按内容自动宽度
                if (!double.IsNaN(col.Width)) col.Width = double.NaN;
            }
        }

        /// <summary>
        /// 用 DataGrid 各列实际渲染宽度（ActualWidth）设置名为 GridSummary 的汇总行 Grid 的列宽，
        /// 汇总行列数少于表格列数时与表格的最后几列对齐。
        /// </summary>
        private static void HookSummarySync(DataGrid grid)
        {
            var findResult = grid.FindName("GridSummary");
            var summary = findResult as Grid;
            if (summary == null) return;
            // Without column definitions there is nothing to sync, so no handler is attached.
            if (summary.ColumnDefinitions.Count == 0) return;

            grid.LayoutUpdated += (s, args) =>
            {
                // LayoutUpdated fires for layout passes anywhere in the window, so hidden grids
                // skip the work.
                if (!grid.IsVisible) return;

                // Aligns the summary row with the rightmost grid columns. With 8 grid columns and
                // 3 summary columns the offset is 5, mapping summary columns 0..2 to grid columns
                // 5..7. When the summary has more columns than the grid, the offset is 0 and only
                // the first grid-count summary columns are set.
                int offset = grid.Columns.Count - summary.ColumnDefinitions.Count;
                if (offset < 0) offset = 0;
                var n = Math.Min(summary.ColumnDefinitions.Count, grid.Columns.Count - offset);

                for (int i = 0; i < n; i++)
                {
                    var col = grid.Columns[i + offset];
                    // A collapsed grid column leaves its summary column width unchanged.
                    if (col.Visibility != Visibility.Visible) continue;

                    // DataGrid 列被约束到可用宽度后 ActualWidth 就是实际渲染宽
                    double width = col.ActualWidth;
                    if (width <= 0) continue;

                    var cd = summary.ColumnDefinitions[i];
                    // 仅在数值实质变化时才赋值，避免布局抖动和重绘
                    if (cd.Width.GridUnitType == GridUnitType.Pixel && Math.Abs(cd.Width.Value - width) <= 0.5) continue;
                    
                    // Star or Auto summary widths always fail the pixel check above, so they are
                    // replaced with pixel widths on the first pass.
                    cd.Width = new GridLength(width);
                }
            };
        }
    }
}
