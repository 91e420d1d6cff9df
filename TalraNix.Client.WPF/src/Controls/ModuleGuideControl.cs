using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 模块数据说明页：标题 + 导语 + 若干小节（小节标题 + 逐条说明）。
    /// 由子菜单分组标题旁的「❓」打开（库存块 / 加权平均成本块）。颜色全部挂主题资源，随日夜切换。
    /// </summary>
    public class ModuleGuideControl : UserControl
    {
        /// <summary>
        /// sections, and each section's line array, must be non-null, because both are enumerated
        /// directly. An empty intro adds no element.
        /// </summary>
        public ModuleGuideControl(string title, string intro, List<KeyValuePair<string, string[]>> sections)
        {
            var panel = new StackPanel { Margin = new Thickness(28, 20, 28, 20) };
            panel.Children.Add(MakeText(title, 22, FontWeights.Bold, "TextPrimary", new Thickness(0, 0, 0, 8)));
            if (!string.IsNullOrEmpty(intro))
                panel.Children.Add(MakeText(intro, 13, FontWeights.Normal, "TextSecondary", new Thickness(0, 0, 0, 8)));

            foreach (var section in sections)
            {
                panel.Children.Add(MakeText(section.Key, 16, FontWeights.SemiBold, "Accent", new Thickness(0, 20, 0, 10)));
                foreach (var line in section.Value)
                    panel.Children.Add(MakeText("• " + line, 13, FontWeights.Normal, "TextPrimary", new Thickness(12, 2, 0, 2)));
            }

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = panel
            };
            // The background comes from a resource reference, so it changes with the theme without
            // any work in ApplyTheme.
            scroll.SetResourceReference(BackgroundProperty, "AppBg");
            Content = scroll;
        }

        /// <summary>颜色已按资源键动态引用，主题切换无需另行处理。</summary>
        public void ApplyTheme(bool isDark) { }

        private static TextBlock MakeText(string text, double size, FontWeight weight, string brushKey, Thickness margin)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = weight,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = size + 9,
                Margin = margin
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return tb;
        }
    }
}
