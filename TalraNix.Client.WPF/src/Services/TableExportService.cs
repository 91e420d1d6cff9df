/*
 * Adds shared behaviour to every DataGrid once Register hooks the class-level Loaded event: a
 * row-number column, restored column widths, column settings, a context menu, width saving after
 * drags, and Ctrl+E export. Each grid is identified by a key "ContainerType.GridName", where the
 * container is the nearest UserControl or Window above the grid. Widths live in a lazily loaded
 * dictionary keyed by grid key and then column header, and are written to table_layouts.json
 * beside the executable after each change. Whole-grid export goes through ListColumnSettings.
 * ExportRows writes caller-prepared rows as CSV.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>统一的「调整列宽 + 导出CSV」服务（挂全局 DataGrid.Loaded）。
    /// 列宽保存在客户端 table_layouts.json，按「窗口类型.DataGrid名」为 key。
    /// </summary>
    public static class TableExportService
    {
        /// <summary>
        /// Guards only the first load of _layouts from disk.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Makes Register run its work once; later calls return immediately.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Restoring widths and applying column settings happen once per grid instance, so a
        /// reload does not undo the user's changes. A new grid sharing the key gets both again.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGrid, string> _seenGrids = new ConditionalWeakTable<DataGrid, string>();
        /// <summary>
        /// Null until LoadLayouts runs. SaveLayouts serialises this field as a whole, so every
        /// grid's widths are rewritten together.
        /// </summary>
        private static Dictionary<string, Dictionary<string, double>> _layouts;

        /// <summary>客户端列宽文件 table_layouts.json。</summary>
        private static string LayoutPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "table_layouts.json");

        /// <summary>程序启动时调用一次：注册后续创建的所有 DataGrid 的 Loaded 行为</summary>
        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            // 先用本地缓存
            try { TalraNix.Client.WPF.Services.PageLayoutStore.LoadCache(); } catch { }
            // 再异步与服务端同步
            try { TalraNix.Client.WPF.Services.PageLayoutStore.SyncAsync(); } catch { }
            // Passing true for handledEventsToo means the handler still runs when Loaded was
            // already marked handled. Exceptions are swallowed so one failing grid does not break
            // the window that is loading.
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) =>
            {
                try { AttachGrid(s as DataGrid); } catch { }
            }), true);
        }

        private static void AttachGrid(DataGrid grid)
        {
            if (grid == null) return;
            // The key is computed before the row-number column is inserted and is captured by the
            // menu and drag handlers below.
            var key = GetGridKey(grid);
            // 行号作固定首列
            try { EnsureRowNumberColumn(grid); } catch { }
            if (!_seenGrids.TryGetValue(grid, out _))
            {
                _seenGrids.Add(grid, key);
                RestoreWidths(grid, key);
                try { ListColumnSettings.Apply(grid, key); } catch { }
            }
            // 右键菜单
            if (grid.ContextMenu == null)
            {
                // The menu is built only when the grid has no context menu of its own. A grid with
                // its own menu keeps it and gets no settings, export or reset entries, though
                // Ctrl+E still works.
                var setItem = new MenuItem { Header = "列设置（显示列 / 导出列 / 打印列）" };
                setItem.Click += (s, e) => { try { ListColumnSettings.ShowDialog(grid, key, "列设置 - " + key); } catch { } };

                var exportItem = new MenuItem { Header = "导出 CSV（当前列表）" };
                exportItem.Click += (s, e) =>
                {
                    try { ExportGrid(grid); }
                    catch (Exception ex) { ModernMessageBox.Show("导出失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
                };

                var resetItem = new MenuItem { Header = "恢复默认列宽" };
                resetItem.Click += (s, e) => { try { ResetWidths(grid, key); } catch { } };

                var menu = new ContextMenu();
                menu.Items.Add(setItem);
                menu.Items.Add(exportItem);
                menu.Items.Add(resetItem);
                grid.ContextMenu = menu;
            }
            // 列宽拖拽结束即保存
            grid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((s, e) =>
            {
                // Fires for any Thumb drag inside the grid, column-header grippers included, and
                // then saves the current actual widths. handledEventsToo is true because the
                // header has usually handled the event already.
                try { SaveWidths(grid, key); } catch { }
            }), true);
            // Ctrl+E 导出
            grid.InputBindings.Add(new KeyBinding(new RelayCommand(() =>
            {
                try { ExportGrid(grid); }
                catch (Exception ex) { ModernMessageBox.Show("导出失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
            }), Key.E, ModifierKeys.Control));
        }

        public static string GridKey(DataGrid grid) => GetGridKey(grid);

        /// <summary>在第一列插入「序号」（按行自动编号、灰色、不可排序/拖宽）。</summary>
        private static void EnsureRowNumberColumn(DataGrid grid)
        {
            // Grids with fewer than three columns get no number column. The header check stops a
            // repeated Loaded event from inserting a second one.
            if (grid == null || grid.Columns.Count < 3) return;
            var first = grid.Columns[0];
            var firstHeader = first?.Header?.ToString();
            if (firstHeader == "序号") return;
            var numCol = new DataGridTemplateColumn
            {
                Header = "序号",
                Width = 48,
                IsReadOnly = true,
                CanUserSort = false,
                CanUserResize = false
            };
            var tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            tb.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            tb.SetValue(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            // The number is the row item's position in the grid's Items plus one, passed through
            // RowIndexConverter.
            var mb = new MultiBinding { Converter = new RowIndexConverter() };
            mb.Bindings.Add(new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1), Path = new PropertyPath("Item") });
            mb.Bindings.Add(new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1), Path = new PropertyPath("Items") });
            tb.SetBinding(TextBlock.TextProperty, mb);
            numCol.CellTemplate = new DataTemplate { VisualTree = tb };
            grid.AlternationCount = 100000;
            grid.Columns.Insert(0, numCol);
        }

        private sealed class RowIndexConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                if (values == null || values.Length < 2) return string.Empty;
                // values[1] may be an ItemCollection or an ItemsControl. A null item or collection
                // gives an empty cell.
                var itemsControl = values[1] as ItemCollection ?? (values[1] as ItemsControl)?.Items;
                if (itemsControl == null || values[0] == null) return string.Empty;
                // The item at index 2 shows "3", and an item not found shows nothing. IndexOf
                // returns the first match, so the same object listed twice shows the same number
                // on both rows.
                var idx = itemsControl.IndexOf(values[0]);
                return idx >= 0 ? (idx + 1).ToString() : string.Empty;
            }
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        // ---------- key ----------
        private static string GetGridKey(DataGrid grid)
        {
            // Walks the visual parent when the node is a Visual and the logical parent otherwise.
            // The first UserControl or Window found wins, so a grid named OrderGrid inside a
            // UserControl OrderView gets "OrderView.OrderGrid". The fallbacks mean unnamed grids
            // in containers of the same type share one key and one layout.
            string winType = null;
            try
            {
                DependencyObject cur = grid;
                while (cur != null && winType == null)
                {
                    if (cur is UserControl){winType = cur.GetType().Name; break; }
                    if (cur is Window){winType = cur.GetType().Name; break; }
                    cur = cur is System.Windows.Media.Visual ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur);
                }
            }
            catch { }
            if (string.IsNullOrEmpty(winType)) winType = "Window";
            var grd = string.IsNullOrEmpty(grid.Name) ? "DataGrid" : grid.Name;
            return winType + "." + grd;
        }

        // ---------- 列宽保存/恢复 ----------
        private static Dictionary<string, Dictionary<string, double>> LoadLayouts()
        {
            // The unlocked read returns the cached dictionary; the lock stops two threads from
            // loading the file at once. A missing, unreadable or invalid file yields empty
            // layouts.
            if (_layouts != null) return _layouts;
            lock (_lock)
            {
                if (_layouts != null) return _layouts;
                try
                {
                    if (File.Exists(LayoutPath))
                        _layouts = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(LayoutPath, Encoding.UTF8)) ?? new Dictionary<string, Dictionary<string, double>>();
                    else
                        _layouts = new Dictionary<string, Dictionary<string, double>>();
                }
                catch { _layouts = new Dictionary<string, Dictionary<string, double>>(); }
                return _layouts;
            }
        }

        private static void RestoreWidths(DataGrid grid, string key)
        {
            // Columns are matched by header text. Columns without a header, and saved widths below
            // 20, are left alone.
            if (!LoadLayouts().TryGetValue(key, out var widths) || widths == null || widths.Count == 0) return;
            foreach (var col in grid.Columns)
            {
                var name = HeaderText(col);
                if (string.IsNullOrEmpty(name)) continue;
                if (widths.TryGetValue(name, out var w) && w >= 20)
                    col.Width = new DataGridLength(w);
            }
        }
        /// <summary>恢复默认列宽：清除该表格保存的宽度，并让所有列回到自动宽度。</summary>
        private static void ResetWidths(DataGrid grid, string key)
        {
            var layouts = LoadLayouts();
            // The file is rewritten only when this grid had a saved entry.
            if (layouts.Remove(key)) SaveLayouts();
            // 触发布局更新，让自动宽度重新计算并生效
            grid.UpdateLayout();
            foreach (var col in grid.Columns)
            {
                // Every template column is skipped, not just the row-number column.
                if (col is DataGridTemplateColumn) continue;   // 序号列保持固定
                col.Width = DataGridLength.Auto;
            }
        }

        private static void SaveWidths(DataGrid grid, string key)
        {
            var widths = new Dictionary<string, double>();
            foreach (var col in grid.Columns)
            {
                var name = HeaderText(col);
                if (string.IsNullOrEmpty(name)) continue;
                // ActualWidth is rounded to one decimal, so 123.46 is stored as 123.5. Widths
                // below 20, such as 0 for a collapsed column, are skipped. If no column qualifies,
                // the earlier saved entry stays unchanged.
                var w = col.ActualWidth;
                if (w >= 20) widths[name] = Math.Round(w, 1);
            }
            if (widths.Count == 0) return;
            LoadLayouts()[key] = widths;
            SaveLayouts();
        }

        private static void SaveLayouts()
        {
            // Write errors are ignored; the widths then persist only in memory for this session.
            try { File.WriteAllText(LayoutPath, JsonConvert.SerializeObject(_layouts, Formatting.Indented), Encoding.UTF8); }
            catch { }
        }

        private static string HeaderText(DataGridColumn col)
        {
            try { return col.Header?.ToString() ?? ""; }
            catch { return ""; }
        }

        // ---------- 导出 ----------
        public static void ExportGrid(DataGrid grid)
        {
            if (grid == null) return;
            // Rows come from ItemsSource, not from Items. A grid filled through Items with no
            // ItemsSource counts as empty. The list only decides whether there is anything to
            // export; ListColumnSettings produces the file.
            List<object> rows = grid.ItemsSource switch
            {
                IEnumerable en => en.Cast<object>().ToList(),
                _ => new List<object>()
            };
            if (rows.Count == 0) { ModernMessageBox.Show("暂无数据可导出", "提示", ModernMessageBox.MsgBoxType.Info); return; }
            var def = "列表_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            try
            {
                var win = Window.GetWindow(grid);
                // The default name uses the window type with "Control" and "Window" removed, so
                // OrderListWindow gives "OrderList_" plus the timestamp. This uses the hosting
                // Window, which can differ from the container used in the grid key.
                if (win != null) def = win.GetType().Name.Replace("Control", "").Replace("Window", "") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }
            catch { }
            // 统一走「列设置」的导出
            ListColumnSettings.ExportCsv(grid, GetGridKey(grid), def);
        }

        /// <summary>按指定列导出（已准备好的行）</summary>
        public static void ExportRows(string defaultFileName, string[] headers, IEnumerable<string[]> rows)
        {
            var sfd = new SaveFileDialog { Filter = "CSV文件|*.csv", FileName = defaultFileName + ".csv" };
            // A cancelled dialog returns without writing anything or showing a message.
            if (sfd.ShowDialog() != true) return;
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", headers.Select(Escape)));
            foreach (var r in rows) sb.AppendLine(string.Join(",", r.Select(Escape)));
            // Write errors propagate to the caller, and the success message is shown only after
            // the write.
            File.WriteAllText(sfd.FileName, "\uFEFF" + sb.ToString(), Encoding.UTF8);
            ModernMessageBox.Show("导出成功！\n" + sfd.FileName, "提示", ModernMessageBox.MsgBoxType.Success);
        }

        /// <summary>
        /// Text and checkbox columns are read through their Binding path, and combo columns through
        /// SelectedValueBinding. Booleans become 是 or 否. Other column types, non-Binding bindings
        /// and any exception give an empty string.
        /// </summary>
        private static string GetCellText(DataGridColumn col, object item)
        {
            try
            {
                if (col is DataGridTextColumn tc && tc.Binding is Binding b1 && b1.Path != null)
                    return ResolvePath(item, b1.Path.Path)?.ToString() ?? "";
                if (col is DataGridCheckBoxColumn cc && cc.Binding is Binding b2 && b2.Path != null)
                {
                    var v = ResolvePath(item, b2.Path.Path);
                    return v is bool bb ? (bb ? "是" : "否") : (v?.ToString() ?? "");
                }
                if (col is DataGridComboBoxColumn gc && gc.SelectedValueBinding is Binding b3 && b3.Path != null)
                    return ResolvePath(item, b3.Path.Path)?.ToString() ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Follows a dotted path through public instance properties, so "Customer.Name" reads
        /// Customer and then Name. A missing property, or a null partway along, yields null.
        /// Segments such as "Lines[0]" find no property and also yield null.
        /// </summary>
        private static object ResolvePath(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path)) return null;
            object cur = item;
            foreach (var seg in path.Split('.'))
            {
                if (cur == null) return null;
                var pi = cur.GetType().GetProperty(seg, BindingFlags.Public | BindingFlags.Instance);
                if (pi == null) return null;
                cur = pi.GetValue(cur);
            }
            return cur;
        }

        /// <summary>
        /// Fields containing a comma, quote, CR or LF are wrapped in quotes with inner quotes
        /// doubled, so a"b becomes "a""b". Null becomes an empty field.
        /// </summary>
        private static string Escape(string s)
        {
            s = s ?? "";
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n") || s.Contains("\r"))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// Always executable and never raises CanExecuteChanged, so the Ctrl+E binding is never
        /// disabled.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _action;
            public RelayCommand(Action action) { _action = action; }
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => _action();
        }
    }
}
