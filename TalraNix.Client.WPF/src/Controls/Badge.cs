/*
 * Shows a short colored pill label for a code string. Code picks both the color resources and the
 * default label, while a non-empty Text replaces only the label. A Code change makes ApplyCode
 * rebind the background and foreground resource references through BadgePalette.ToKeyBase and then
 * refresh the label. A Text change only refreshes the label.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 通用药丸徽章。传入 Code，显示名与配色由 Badge* 资源提供。
    /// Text 非空时覆盖 Code 对应的显示名。
    ///
    /// 圆角 9px / 字重 600。
    /// </summary>
    public class Badge : Border
    {
        public static readonly DependencyProperty CodeProperty =
            DependencyProperty.Register("Code", typeof(string), typeof(Badge),
                new PropertyMetadata("", OnCodeChanged));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(Badge),
                new PropertyMetadata("", OnTextChanged));

        public string Code
        {
            get { return (string)GetValue(CodeProperty); }
            set { SetValue(CodeProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// The single TextBlock child created in the constructor; ApplyCode and ApplyText both
        /// write to it, so it must exist before either runs.
        /// </summary>
        private readonly TextBlock _tb;

        public Badge()
        {
            CornerRadius = new CornerRadius(9);
            Padding = new Thickness(8, 2, 8, 2);
            // 垂直居中 + 水平居中，防止被网格撑拉
            VerticalAlignment = VerticalAlignment.Center;
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            SnapsToDevicePixels = true;

            _tb = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Child = _tb;

            // Default property values do not raise OnCodeChanged, so this call is what gives a
            // badge with no Code set its Default colors and an empty label.
            ApplyCode();
        }

        private static void OnCodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Badge)d).ApplyCode();
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Badge)d).ApplyText();
        }

        private void ApplyCode()
        {
            var baseKey = BadgePalette.ToKeyBase(Code);

            // These are dynamic resource references, not one-time lookups, so the colors follow
            // later resource changes. For Code "purchase_return" the keys are
            // BadgePurchaseReturnBg and BadgePurchaseReturnFg.
            SetResourceReference(BackgroundProperty, "Badge" + baseKey + "Bg");
            _tb.SetResourceReference(TextBlock.ForegroundProperty, "Badge" + baseKey + "Fg");

            ApplyText();
        }

        private void ApplyText()
        {
            // With Text empty, Code "transfer_out" shows the display name stored for "transfer".
            _tb.Text = !string.IsNullOrEmpty(Text) ? Text : BadgePalette.GetText(Code);
        }
    }
}
