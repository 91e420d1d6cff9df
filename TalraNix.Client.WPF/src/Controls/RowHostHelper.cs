/*
 * Static helpers for the row-editing controls: finding the enclosing IRowEditHost from an event
 * source, moving rows within a StackPanel, select-all-on-click and +/- stepping for text boxes,
 * and formatting quantities as strings. The docKey overloads read per-document decimal settings
 * from DocFontSettings and fall back to at most four decimals when a document has none. The
 * methods keep no state of their own and can be called in any order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 行宿主辅助：依据 UI 树向上查找 IRowEditHost（用于按钮事件找到所属的编辑控件）。
    /// </summary>
    public static class RowHostHelper
    {
        /// <summary>从起点向上遍历 VisualTree 查找第一个实现 IRowEditHost 的祖先（含起点本身）。未找到返回 null。</summary>
        public static IRowEditHost FindHost(DependencyObject start)
        {
            // A null start returns null at once; otherwise each step moves to the visual parent,
            // so the search ends at the visual root when nothing on the way implements
            // IRowEditHost.
            for (DependencyObject d = start; d != null; d = VisualTreeHelper.GetParent(d))
            {
                var host = d as IRowEditHost;
                if (host != null) return host;
            }
            return null;
        }

        /// <summary>
        /// 把 panel 中的 child 与相邻的 child 互换（offset=-1 上移、offset=1 下移）。
        /// 成功返回 true。
        /// </summary>
        public static bool MoveChild(StackPanel panel, UIElement child, int offset)
        {
            if (panel == null || child == null) return false;
            int idx = panel.Children.IndexOf(child);
            int target = idx + offset;
            // A child that is not in the panel gives idx -1; any offset is accepted while the
            // target stays in range, e.g. idx 2 with offset -1 gives target 1.
            if (idx < 0 || target < 0 || target >= panel.Children.Count) return false;
            panel.Children.RemoveAt(idx);
            // Inserting at target after the removal puts the child exactly there in both
            // directions: idx 1 with offset 1 is removed and then inserted at 2, so the element
            // that was at 2 slides to 1.
            panel.Children.Insert(target, child);
            return true;
        }

        /// <summary>
        /// 鼠标按下时选中 TextBox 全部文本：
        ///   - 若 TextBox 尚未获得键盘焦点（IsKeyboardFocusWithin == false），先让其聚焦；
        ///   - Focus() + SelectAll()。
        /// 供各新建/编辑行模板绑定：PreviewMouseLeftButtonDown="SelectAllOnMouseDown"。
        /// </summary>
        public static void SelectAllOnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null || tb.IsReadOnly) return;
            if (!tb.IsKeyboardFocusWithin)
            {
                // 对于非聚焦态：让框聚焦并选中全部
                tb.Focus();
            }
            tb.SelectAll();
            // Marking the event handled keeps the TextBox from handling the click itself, which
            // would place the caret and drop the selection; a click in an already focused box
            // therefore also selects all.
            e.Handled = true;
        }

        /// <summary>把原始 double 值格式化为显示字符串。<=0 返回空串。</summary>
        public static string FormatQty(double v)
        {
            if (v <= 0) return "";
            // Rounding to four places first removes tiny float noise: 2.50004 shows as 2.5, and
            // 3.00001 becomes 3 and shows as 3.
            v = Math.Round(v, 4);
            return v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.####");
        }

        /// <summary>按单据字号设置中的「件/数」小数位格式化为显示字符串（docKey 见 DocFontSettings）。</summary>
        public static string FormatQty(double v, string docKey)
        {
            // 该单据无字号设置时沿用全局默认（最多四位小数）
            if (Services.DocFontSettings.Get(docKey) == null) return FormatQty(v);
            return v <= 0 ? "" : Services.DocFontSettings.FormatQty(docKey, v);
        }

        /// <summary>按「件/数」小数位取数值（用于参与行清算，使显示值与参与清算值一致）。</summary>
        public static string FormatQtyValue(double v, string docKey)
        {
            var s = Services.DocFontSettings.Get(docKey);
            int d = s == null ? 4 : s.QtyDecimals;
            // Unlike FormatQty this keeps zero and negative values; with 2 decimals 1.236 gives
            // 1.24, and with 0 decimals Math.Round rounds halves to even, so 2.5 gives 2.
            return d > 0 ? v.ToString("0." + new string('#', d)) : Math.Round(v).ToString("0");
        }

        public static string FormatQty(decimal v, string docKey) { return FormatQty((double)v, docKey); }
        public static string FormatQtyValue(decimal v, string docKey) { return FormatQtyValue((double)v, docKey); }

        /// <summary>
        /// 数量输入框的 +/- 快捷键：
        ///   按 "+"（主键盘或小键盘）-> 当前值 +step；按 "-" -> 当前值 -step（<0 截为 0）。
        ///   返回 true 表示本次按键已被处理（调用方可 e.Handled = r）。
        /// 约定：仅在无修饰键（Ctrl/Shift/Alt）时生效；框可编辑才触发。
        /// </summary>
        public static bool HandlePlusMinus(TextBox tb, KeyEventArgs e, decimal step)
        {
            bool plus = e.Key == Key.OemPlus || e.Key == Key.Add;
            bool minus = e.Key == Key.OemMinus || e.Key == Key.Subtract;
            if (!plus && !minus) return false;
            // Any held Ctrl, Shift or Alt cancels the shortcut; the key test runs first, so other
            // keys return false without reading the box.
            if (Keyboard.Modifiers != ModifierKeys.None) return false;
            if (tb == null || tb.IsReadOnly) return false;
            decimal cur;
            // Empty text, or text that is not a decimal in the current culture, counts as 0.
            if (!decimal.TryParse((tb.Text ?? "").Trim(), out cur)) cur = 0;
            cur = plus ? cur + step : cur - step;
            if (cur < 0) cur = 0;
            // A fractional step always writes two decimals (1.5 plus 0.5 gives 2.00), otherwise up
            // to four are kept (3 plus 1 gives 4); because of the clamp, 0.3 minus 1 gives 0.
            tb.Text = cur.ToString(step < 1 ? "F2" : "0.####");
            tb.CaretIndex = tb.Text.Length;
            return true;
        }
    }
}
