/*
 * Turns a left-click on the SortAsc or SortDesc element inside a column header template into a
 * call to a delegate stored on the grid, in place of the DataGrid's own click sort. Setting Hook
 * to true on a header subscribes its arrows at once and again on every Loaded. A click then walks
 * up the visual tree to the header and its DataGrid, checks that the column allows sorting, and
 * passes the column and direction to RequestSort.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Helpers;

/// <summary>
/// 把「点列头上的排序三角」这一下捕获出来，变成一次排序请求，
/// 交给网格上注入的 RequestSort 委托处理。
/// 列头样式上挂 Hook 后，该列头的升序/降序箭头即带此钩子。
/// 网格未注入 RequestSort 时不处理点击。
/// </summary>
internal static class ColumnHeaderSort
{
    /// <summary>
    /// Stored on the DataGrid, not on the header; with no metadata its default is null, which
    /// ApplyFromArrow treats as no handler.
    /// </summary>
    public static readonly DependencyProperty RequestSortProperty =
        DependencyProperty.RegisterAttached(
            "RequestSort", typeof(System.Action<DataGridColumn, ListSortDirection>),
            typeof(ColumnHeaderSort));

    /// <summary>网格级委托：收口业务层提供的「写入排序记录 + 重绘」闭包，避免在列头上直接注入具体窗口。</summary>
    public static void SetRequestSort(DataGrid grid, System.Action<DataGridColumn, ListSortDirection>? value)
        => grid.SetValue(RequestSortProperty, value);

    public static System.Action<DataGridColumn, ListSortDirection>? GetRequestSort(DataGrid grid)
        => (System.Action<DataGridColumn, ListSortDirection>?)grid.GetValue(RequestSortProperty);

    /// <summary>
    /// Defaults to false; only a change to true does any work, so clearing it leaves handlers
    /// already attached.
    /// </summary>
    public static readonly DependencyProperty HookProperty =
        DependencyProperty.RegisterAttached("Hook", typeof(bool), typeof(ColumnHeaderSort),
            new PropertyMetadata(false, OnHookChanged));

    public static void SetHook(DependencyObject d, bool value) => d.SetValue(HookProperty, value);
    public static bool GetHook(DependencyObject d) => (bool)d.GetValue(HookProperty);

    private static void OnHookChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGridColumnHeader header || !(bool)e.NewValue) return;

        header.Loaded -= Header_Loaded;     // 模板被重新套用时会再触发一次 Loaded
        header.Loaded += Header_Loaded;
        // A header that is already loaded gets no new Loaded event, so its arrows are hooked right
        // away.
        if (header.IsLoaded) HookArrows(header);
    }

    private static void Header_Loaded(object? sender, RoutedEventArgs e)
        => HookArrows((DataGridColumnHeader)sender!);

    /// <summary>只订模板里 SortAsc / SortDesc 这两个小箭头的点击。</summary>
    private static void HookArrows(DataGridColumnHeader header)
    {
        // Forces the template to build so FindName can see its named parts; a template lacking
        // either name just skips that arrow.
        header.ApplyTemplate();
        if (header.Template.FindName("SortAsc", header) is UIElement asc)
        {
            // Removing first keeps a single subscription per arrow, even though this runs on each
            // Loaded.
            asc.MouseLeftButtonDown -= Asc_MouseLeftButtonDown;
            asc.MouseLeftButtonDown += Asc_MouseLeftButtonDown;
        }
        if (header.Template.FindName("SortDesc", header) is UIElement desc)
        {
            desc.MouseLeftButtonDown -= Desc_MouseLeftButtonDown;
            desc.MouseLeftButtonDown += Desc_MouseLeftButtonDown;
        }
    }

    private static void Asc_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        => ApplyFromArrow(sender as DependencyObject, ListSortDirection.Ascending, e);

    private static void Desc_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        => ApplyFromArrow(sender as DependencyObject, ListSortDirection.Descending, e);

    /// <summary>
    /// 顺着可视树从箭头往上走，摸到哪个列头就是哪个列，再找所在网格的排序委托。
    /// </summary>
    private static void ApplyFromArrow(DependencyObject? start, ListSortDirection dir, MouseButtonEventArgs e)
    {
        var header = FindParent<DataGridColumnHeader>(start);
        // Without a column, or with sorting turned off for it, the click is left unhandled.
        if (header?.Column == null || !header.Column.CanUserSort) return;

        var grid = FindParent<DataGrid>(header);
        var request = grid != null ? GetRequestSort(grid) : null;
        if (request == null) return;

        // Marking the press handled stops it reaching the header as an ordinary click, so only the
        // delegate sorts.
        e.Handled = true;
        // 数据经过 CollectionViewSource 换壳（搜索/分页等），网格自带 SortDescriptions 的引用未必是实际在用的那个。
        request(header.Column, dir);
    }

    /// <summary>沿可视树向上查找指定类型的祖先。</summary>
    private static T? FindParent<T>(DependencyObject? start) where T : DependencyObject
    {
        // Checks start itself first, then each visual parent; a null start or no match returns
        // null.
        for (var cur = start; cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is T hit) return hit;
        return null;
    }
}
