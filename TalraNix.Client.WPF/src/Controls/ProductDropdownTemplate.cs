/*
 * Builds a ListBox item template whose columns follow the display fields that SearchSettings
 * stores for one business key, then widens the surrounding dropdown border to fit them. Each
 * column width comes from SearchSettings and is scaled by the chosen dropdown font size against a
 * 13px base. The summed widths set the border width, which never drops below baseWidth. Each call
 * rebuilds and replaces the template.
 */
namespace TalraNix.Client.WPF.Controls
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using TalraNix.Client.WPF.Services;

    /// <summary>
    /// 「商品选择下拉」整体比例化：按用户设的 DisplayFields
    /// 生成列宽可变、每项水平排列的下拉模板——放多少列、下拉就多宽。
    /// </summary>
    public static class ProductDropdownTemplate
    {
        /// <summary>
        /// docKey：该下拉在 SearchSettings 里用的业务键。
        /// list：要应用模板的 ListBox；baseWidth：内容窄时下拉框的最小宽度（像素）。
        /// 用户改的「文字大小」（SearchSetting.DropdownFontSize）同样生效于此。
        /// </summary>
        public static void Apply(ListBox list, string docKey, double baseWidth = 440)
        {
            // A null list is ignored without error.
            if (list == null) return;
            var field = SearchSettings.Get(docKey);
            // An absent or empty field list falls back to the default keys.
            var show = (field.DisplayFields != null && field.DisplayFields.Count > 0)
                ? field.DisplayFields
                : new List<string>(SearchSettings.DefaultDisplayKeys);
            // A non-positive size counts as unset and uses 13. Example: size 15.6 gives scale 1.2,
            // so a 100px column becomes 120px.
            var fontSize = field.DropdownFontSize > 0 ? field.DropdownFontSize : 13.0;
            // 列宽按文字大小相对 13px 基准缩放
            var scale = fontSize / 13.0;

            double total = 20; // 左右 margin
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            panel.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1));

            foreach (var key in show)
            {
                // 单一列（只显示名称）保留 300，保证旧「只显示商品名」的宽度不变
                double w = (show.Count == 1 && key == "name")
                    ? 300
                    : SearchSettings.ColumnWidth(key);
                // Each column is rounded on its own, so the total grows by whole pixels.
                w = System.Math.Round(w * scale);
                total += w;
                var tb = new FrameworkElementFactory(typeof(TextBlock));
                // The binding path comes from BindPath, so a key is mapped to a property of the
                // item objects rather than used directly.
                tb.SetBinding(TextBlock.TextProperty, new Binding(SearchSettings.BindPath(key)));
                tb.SetValue(FrameworkElement.WidthProperty, w);
                tb.SetValue(TextBlock.FontSizeProperty, fontSize);
                tb.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                if (SearchSettings.IsNumericColumn(key))
                    tb.SetValue(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right);
                // A resource reference follows later changes to the named brush, so a theme swap
                // recolours the text.
                tb.SetResourceReference(TextBlock.ForegroundProperty,
                    key == "name" ? "TextPrimary" : "TextMuted");
                // 热度列加粗并按 HeatBrush 着色
                if (key == "heat")
                {
                    tb.SetValue(TextBlock.FontWeightProperty, System.Windows.FontWeights.SemiBold);
                    // Set after the resource reference, so for the heat column this binding
                    // replaces the themed colour.
                    tb.SetBinding(TextBlock.ForegroundProperty, new Binding("HeatBrush"));
                }
                panel.AppendChild(tb);
            }

            list.ItemTemplate = new DataTemplate { VisualTree = panel };
            // 下拉框本身的文字也跟随 DropdownFontSize
            list.FontSize = fontSize;
            // 下拉边框是包住列表面板的 Border
            if (list.Parent is Panel p && p.Parent is Border bdr)
                bdr.Width = System.Math.Max(baseWidth, total + 40);
        }
    }
}
