/*
 * Controls which DataGrid columns a page shows, in what order, and which go into CSV exports. A
 * column's key is its header text, or failing that its binding path. Columns marked with
 * MarkIgnoreLayout get an empty key and are skipped by every layout step. Layouts come from
 * PageLayoutStore groups named "display", "export" and "print". An older list_columns.json of
 * hidden keys is consulted only when no display group exists. ShowDialog reads the current groups,
 * lets the user edit them in ListColumnDialog, saves them and calls Apply. ExportCsv takes columns
 * from the export group or the visible ones and writes a CSV file.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Services
{
    public static class ListColumnSettings
    {
        private const string ConfigFile = "list_columns.json";

        /// <summary>
        /// A weak table lets a marked column be collected along with its grid. The stored object
        /// only marks presence.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGridColumn, object> IgnoreLayout
            = new System.Runtime.CompilerServices.ConditionalWeakTable<DataGridColumn, object>();
        private static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFile);

        /// <summary>标记为"永远不随布局保存"的列。用于「操作」列等必须常驻的按钮列。
        /// 标记后 KeyOf 返回空串，布局保存、读取、枚举都会跳过它，这一列永远可见。</summary>
        public static void MarkIgnoreLayout(DataGridColumn col)
        {
            if (col == null) return;
            // ConditionalWeakTable.Add throws when the key is already present, so the old entry is
            // removed first and marking the same column twice is harmless.
            IgnoreLayout.Remove(col);
            IgnoreLayout.Add(col, new object());
        }

        private static string KeyOf(DataGridColumn col)
        {
            if (col == null) return "";
            if (IgnoreLayout.TryGetValue(col, out _)) return ""; // 永远不参与布局保存的列
            // Header text wins over the binding. A column headed "金额" and bound to "Amount" has
            // key "金额", while a headerless column bound to "Customer.Name" has key
            // "Customer.Name". Two columns with the same header share one key.
            var header = col.Header?.ToString() ?? "";
            if (!string.IsNullOrEmpty(header)) return header;
            var b = (col as DataGridBoundColumn)?.Binding as Binding;
            return b?.Path?.Path ?? "";
        }

        /// <summary>获取一个表格当前所有可配置的列（用于列设置面板）</summary>
        public static List<string> AllKeys(DataGrid grid)
        {
            var list = new List<string>();
            if (grid == null) return list;
            foreach (DataGridColumn c in grid.Columns)
            {
                var k = KeyOf(c);
                // Keys come out in Columns collection order, with duplicates and empty keys
                // dropped.
                if (!string.IsNullOrEmpty(k) && !list.Contains(k)) list.Add(k);
            }
            return list;
        }

        /// <summary>根据配置设置表格的列显示/隐藏 + 顺序</summary>
        public static void Apply(DataGrid grid, string pageKey)
        {
            if (grid == null || string.IsNullOrEmpty(pageKey)) return;

            var order = PageLayoutStore.GetGroup(pageKey, "display");
            // A stored display list overrides the legacy data even when it is empty. An empty list
            // collapses every keyed column and leaves the order untouched.
            if (order != null)
            {
                // 显示列里没有的一律藏起来，其余留给顺序去摆
                var keep = new HashSet<string>(order);
                foreach (DataGridColumn c in grid.Columns)
                {
                    var k = KeyOf(c);
                    if (string.IsNullOrEmpty(k)) continue;
                    c.Visibility = keep.Contains(k) ? Visibility.Visible : Visibility.Collapsed;
                }
                ApplyOrder(grid, order);
                return;
            }

            // 没有显示列的记录时，还认旧的「只记隐藏列表」
            var hidden = LoadHidden(pageKey);
            // With neither record, columns keep whatever visibility they already have.
            if (hidden.Count == 0) return;

            foreach (DataGridColumn c in grid.Columns)
            {
                var k = KeyOf(c);
                if (!string.IsNullOrEmpty(k))
                    c.Visibility = hidden.Contains(k) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>按记录里的顺序调整列摆放位置。没记过的列排在后面</summary>
        private static void ApplyOrder(DataGrid grid, List<string> order)
        {
            if (order == null || order.Count == 0) return;
            try
            {
                var byKey = new Dictionary<string, DataGridColumn>();
                foreach (DataGridColumn c in grid.Columns)
                {
                    var k = KeyOf(c);
                    if (!string.IsNullOrEmpty(k) && !byKey.ContainsKey(k)) byKey[k] = c;
                }

                // Listed keys come first, in list order. Every remaining column follows in Columns
                // collection order, including unkeyed and marked ones. Example: columns A, B, C
                // with order [C, A] become C, A, B.
                var ordered = new List<DataGridColumn>();
                foreach (var k in order)
                    if (byKey.TryGetValue(k, out var c) && !ordered.Contains(c)) ordered.Add(c);
                foreach (DataGridColumn c in grid.Columns)
                    if (!ordered.Contains(c)) ordered.Add(c);

                // 一边挪位置一边拿 DisplayIndex 去对齐
                for (var i = 0; i < ordered.Count; i++)
                {
                    try { ordered[i].DisplayIndex = i; } catch { }
                }
            }
            catch { }
        }

        /// <summary>打开列设置对话框，并应用到表格</summary>
        public static bool ShowDialog(DataGrid grid, string pageKey, string title)
        {
            if (grid == null || string.IsNullOrEmpty(pageKey)) return false;
            var keys = AllKeys(grid);
            if (keys.Count == 0) return false;

            var curDisplay = PageLayoutStore.GetGroup(pageKey, "display");
            var curExport  = PageLayoutStore.GetGroup(pageKey, "export");
            var curPrint   = PageLayoutStore.GetGroup(pageKey, "print");

            // curDisplay stays null when no record exists at all, and the dialog receives it as
            // null.
            if (curDisplay == null)
            {
                // 只有旧记录的时候，把没被隐藏的列算作「要显示」
                var previouslyHidden = LoadHidden(pageKey);
                if (previouslyHidden.Count > 0)
                {
                    // The legacy record is converted to all current keys except the hidden ones,
                    // in grid order.
                    curDisplay = keys.Where(k => !previouslyHidden.Contains(k)).ToList();
                }
            }

            var dlg = new ListColumnDialog(title, keys, curDisplay, curExport, curPrint)
            {
                Owner = Window.GetWindow(grid)
            };
            // Cancelling or closing the dialog returns false with nothing saved.
            if (dlg.ShowDialog() != true) return false;

            // All three groups are saved together from the dialog's results, then the grid is laid
            // out again from the store.
            PageLayoutStore.SaveAsync(pageKey, dlg.DisplayKeys, dlg.ExportKeys, dlg.PrintKeys);
            Apply(grid, pageKey);
            return true;
        }
        /// <summary>不带页 key 导出当前表格，按可见列导出</summary>
        public static void ExportCsv(DataGrid grid, string baseName)
            => ExportCsv(grid, null, baseName);

        /// <summary>按页 key 导出，只导出「列设置」里勾了导出的列</summary>
        public static void ExportCsv(DataGrid grid, string pageKey, string baseName)
        {
            if (grid == null) return;
            // A null items argument in the next overload means the grid's own rows are exported.
            ExportCsv(grid, pageKey, baseName, null);
        }

        /// <summary>按页 key 导出指定的数据源</summary>
        public static void ExportCsv(DataGrid grid, string pageKey, string baseName, System.Collections.IEnumerable items)
        {
            if (grid == null) return;
            try
            {
                var headers = new List<(DataGridColumn col, string header, string path)>();
                // Values are read by binding path, so only columns with a Binding path can be
                // exported. Template columns and unbound columns are never included.
                foreach (DataGridColumn c in grid.Columns)
                {
                    var b = (c as DataGridBoundColumn)?.Binding as Binding;
                    var path = b?.Path?.Path;
                    if (string.IsNullOrEmpty(path)) continue;
                    var header = c.Header?.ToString() ?? "";
                    headers.Add((c, header, path));
                }

                // 导出列以页面配置为准，顺序也按配置走
                var exportList = string.IsNullOrEmpty(pageKey) ? null : PageLayoutStore.GetGroup(pageKey, "export");
                List<(DataGridColumn col, string header, string path)> cols;
                // With an export group, columns follow its order, keys that match no bound column
                // are dropped, and on-screen visibility does not matter. Without one, visible
                // bound columns are used in Columns collection order.
                if (exportList != null)
                {
                    var byKey = new Dictionary<string, (DataGridColumn col, string header, string path)>();
                    foreach (var h in headers)
                        if (!byKey.ContainsKey(KeyOf(h.col))) byKey[KeyOf(h.col)] = h;
                    cols = new List<(DataGridColumn col, string header, string path)>();
                    foreach (var k in exportList)
                        if (byKey.TryGetValue(k, out var h)) cols.Add(h);
                }
                else
                {
                    cols = headers.Where(h => h.col.Visibility == Visibility.Visible).ToList();
                }

                if (cols.Count == 0)
                {
                    ModernMessageBox.Show("当前没有可导出的列（请在「列设置 → 导出列」里勾选）。", "导出");
                    return;
                }

                var sfd = new SaveFileDialog
                {
                    Filter = "CSV 文件 (*.csv)|*.csv",
                    FileName = $"{(string.IsNullOrEmpty(baseName) ? "列表" : baseName)}_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
                };
                if (sfd.ShowDialog() != true) return;

                var sb = new StringBuilder();
                sb.AppendLine(string.Join(",", cols.Select(c => Csv(c.header))));

                foreach (var item in items ?? grid.Items)
                {
                    // Skips the placeholder row a DataGrid shows for adding new items.
                    if (item == null || item == CollectionView.NewItemPlaceholder) continue;
                    var row = new List<string>();
                    foreach (var c in cols)
                    {
                        var v = GetValue(item, c.path);
                        row.Add(Csv(FormatValue(v)));
                    }
                    sb.AppendLine(string.Join(",", row));
                }

                File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); // 带 BOM，便于 Excel 打开中文
                ModernMessageBox.Show("已导出：" + sfd.FileName, "导出");
            }
            catch (Exception ex)
            {
                // Any error while choosing columns, reading values or writing the file becomes a
                // warning box instead of propagating.
                ModernMessageBox.Show("导出失败：" + ex.Message, "导出", ModernMessageBox.MsgBoxType.Warning);
            }
        }

        public static string Csv(string s)
        {
            s = s ?? "";
            // A field containing a comma, quote, CR or LF is quoted and its inner quotes doubled,
            // so a"b,c becomes "a""b,c". Other fields are written unchanged.
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        private static string FormatValue(object v)
        {
            // Null and DBNull become empty and dates get a fixed layout. Decimal and double values
            // get two decimal places, so 3.456 becomes 3.46, and other types use ToString.
            if (v == null || v == DBNull.Value) return "";
            if (v is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss");
            if (v is decimal dec) return dec.ToString("0.00");
            if (v is double dbl) return dbl.ToString("0.00");
            return v.ToString();
        }

        private static object GetValue(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path)) return null;
            var cur = item;
            // Walks the binding path one dotted segment at a time. A null or missing member
            // anywhere along the way yields null, which exports as an empty cell.
            foreach (var seg in path.Split('.'))
            {
                if (cur == null) return null;
                var s = seg;
                // A segment counts as an indexer only when the whole segment is bracketed with
                // something inside. "[Code]" becomes key "Code", while "Items[Code]" is looked up
                // as a plain property name.
                bool idx = s.Length > 2 && s[0] == '[' && s[s.Length - 1] == ']';
                if (idx) s = s.Substring(1, s.Length - 2);
                // JObject and DataRowView are indexed by the segment name whether or not it was
                // bracketed. A DataRowView column that does not exist gives null instead of
                // throwing.
                if (cur is JObject jo) { cur = jo[s]; continue; }
                if (cur is DataRowView drv)
                {
                    cur = drv.Row.Table.Columns.Contains(s) ? drv[s] : null;
                    continue;
                }
                if (idx)
                {
                    // A bracketed segment on any other object needs a public instance indexer that
                    // takes a single string.
                    var ip = cur.GetType().GetProperty("Item", BindingFlags.Public | BindingFlags.Instance, null, null, new[] { typeof(string) }, null);
                    if (ip == null) return null;
                    cur = ip.GetValue(cur, new object[] { s });
                    continue;
                }
                var p = cur.GetType().GetProperty(s, BindingFlags.Public | BindingFlags.Instance);
                if (p == null) return null;
                cur = p.GetValue(cur);
            }
            return cur;
        }

        /// <summary>
        /// Reads the legacy hidden list: a JSON object in the application folder that maps page
        /// keys to arrays of column keys. A missing file, bad JSON or a missing page gives an empty
        /// set.
        /// </summary>
        private static HashSet<string> LoadHidden(string pageKey)
        {
            var set = new HashSet<string>();
            try
            {
                if (!File.Exists(ConfigPath)) return set;
                var jo = JObject.Parse(File.ReadAllText(ConfigPath, Encoding.UTF8));
                if (jo[pageKey] is JArray arr)
                    foreach (var x in arr) set.Add(x.ToString());
            }
            catch { }
            return set;
        }
    }
}
