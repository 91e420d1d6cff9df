/*
 * Sorts the bound ObservableCollection in place when a DataGrid column header is clicked, in place
 * of the grid's own view sorting.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace TalraNix.Client.WPF.Helpers
{
    /// <summary>
    /// DataGrid 列排序辅助类：切换列的排序方向后，通过反射获取属性值，对 ObservableCollection 原地重新排序
    /// </summary>
    internal static class GridSorter
    {
        public static void Apply<T>(DataGridSortingEventArgs e, ObservableCollection<T> source) where T : class
        {
            var sortPath = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(sortPath)) return;

            // 先设置排序方向（此时 SortDirection 仍是点击前状态）
            var newDir = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            // Each click flips the direction, and a column that was never sorted starts ascending.
            e.Column.SortDirection = newDir;

            // 通过反射获取属性进行排序
            var prop = typeof(T).GetProperty(sortPath);
            // A path that is not a direct property name of T, such as a nested A.B path, returns
            // here without sorting and without marking the event handled.
            if (prop == null) return;

            Func<T, IComparable> keySelector = item =>
            {
                var val = prop.GetValue(item) as IComparable;
                // Null or non-IComparable values sort as null (before other values when ascending).
                return val;
            };

            var sorted = newDir == ListSortDirection.Ascending
                ? source.OrderBy(keySelector).ToList()
                : source.OrderByDescending(keySelector).ToList();

            // Clearing and re-adding keeps the same collection instance, so bindings stay
            // attached; it raises a Reset and then one Add notification per item.
            source.Clear();
            foreach (var item in sorted) source.Add(item);

            // Handled stops the DataGrid from applying its own sort as well.
            e.Handled = true;
        }
    }
}
