/*
 * Recolors a control and everything declared inside it. It walks the visual tree and sets brushes
 * looked up by key from application resources, choosing the keys by element type. Paint sets the
 * root background, then PaintChildren recurses; each element matches at most one branch of the
 * type chain. A key missing from resources leaves that property untouched. Most values are set as
 * fixed brush instances, so they follow a theme change only when Paint runs again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Services;

/// <summary>
/// 代码层兜底换肤：遍历已加载的可视树，把容器与输入控件的画刷改为当前主题资源。
/// </summary>
public static class ThemePainter
{
    /// <summary>
    /// Yields null when there is no application, the key is absent, or the resource is not a
    /// SolidColorBrush.
    /// </summary>
    private static SolidColorBrush? B(string key) => Application.Current?.TryFindResource(key) as SolidColorBrush;

    public static void Paint(Control control, bool isDark)
    {
        if (control is null) return;
        var bg = B("AppBg");
        if (bg != null) control.Background = bg;
        PaintChildren(control, isDark);
    }

    private static void PaintChildren(DependencyObject parent, bool isDark)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            // The continue below also skips the element's whole subtree, while parts generated by
            // a UserControl or Window template are still painted.
            var child = VisualTreeHelper.GetChild(parent, i);
            // 跳过模板内部元素，只处理控件自身声明的内容
            if (child is FrameworkElement fe && (
                fe.TemplatedParent is not null &&
                fe.TemplatedParent is not UserControl &&
                fe.TemplatedParent is not Window)) continue;

            if (child is Border border)
            {
                // Only a Border without a local Background gets CardBg, as a dynamic reference;
                // that reference is itself a local value, so later passes leave it alone.
                if (border.ReadLocalValue(Border.BackgroundProperty) == DependencyProperty.UnsetValue) border.SetResourceReference(Border.BackgroundProperty, "CardBg");
                // Gradient or other non-solid border brushes are kept.
                if (border.BorderBrush is SolidColorBrush) SetIf(border, Border.BorderBrushProperty, "Border");
            }
            else if (child is DataGrid dg)
            {
                // Local values set here take precedence over style setters on the grid.
                SetIf(dg, Control.BackgroundProperty, "AppBg");
                SetIf(dg, Control.ForegroundProperty, "TextPrimary");
                SetIf(dg, DataGrid.RowBackgroundProperty, "RowBg");
                SetIf(dg, DataGrid.AlternatingRowBackgroundProperty, "RowAlt");
                SetIf(dg, DataGrid.HorizontalGridLinesBrushProperty, "GridLines");
                SetIf(dg, Control.BorderBrushProperty, "Border");
            }
            else if (child is TextBox tb)
            {
                SetIf(tb, Control.BackgroundProperty, "InputBg");
                SetIf(tb, Control.ForegroundProperty, "InputFg");
                SetIf(tb, Control.BorderBrushProperty, "InputBorder");
            }
            else if (child is ComboBox cb)
            {
                SetIf(cb, Control.BackgroundProperty, "InputBg");
                SetIf(cb, Control.ForegroundProperty, "InputFg");
            }
            else if (child is DatePicker dp)
            {
                SetIf(dp, Control.BackgroundProperty, "InputBg");
                SetIf(dp, Control.ForegroundProperty, "InputFg");
                SetIf(dp, Control.BorderBrushProperty, "InputBorder");
            }
            else if (child is Label lb)
            {
                SetIf(lb, Control.ForegroundProperty, "TextSecondary");
            }
            else if (child is CheckBox ck)
            {
                SetIf(ck, Control.ForegroundProperty, "TextPrimary");
            }
            else if (child is RadioButton rad)
            {
                SetIf(rad, Control.ForegroundProperty, "TextPrimary");
            }
            else if (child is PasswordBox pb)
            {
                SetIf(pb, Control.BackgroundProperty, "InputBg");
                SetIf(pb, Control.ForegroundProperty, "InputFg");
                SetIf(pb, Control.BorderBrushProperty, "InputBorder");
            }
            else if (child is TextBlock tx)
            {
                // Text with its own local Foreground is kept; after a first paint the color is
                // local, so later passes skip it too.
                if (tx.ReadLocalValue(TextBlock.ForegroundProperty) == DependencyProperty.UnsetValue) SetIf(tx, TextBlock.ForegroundProperty, "TextSecondary");
            }
            else if (child is ScrollViewer sv)
            {
                SetIf(sv, Control.BackgroundProperty, "AppBg");
            }
            // Recursion runs for matched and unmatched children alike.
            PaintChildren(child, isDark);
        }
    }

    private static void SetIf(DependencyObject obj, DependencyProperty prop, string brushKey)
    {
        var b = B(brushKey);
        // Sets the brush instance found now as a local value, not a resource reference.
        if (b != null) obj.SetValue(prop, b);
    }
}
