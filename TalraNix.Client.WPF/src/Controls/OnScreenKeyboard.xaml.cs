/*
 * A touch keyboard shown in a Popup that reports key presses as events, not by editing an input
 * itself: KeyPressed carries the pressed button's Tag string, and separate events cover backspace,
 * clear, enter and close. Show and ShowAbove recompute the popup width from the screen work area,
 * then anchor the popup below or above the given element. The _shifted flag is shared by
 * Shift_Click, Key_Click and UpdateCase; it switches the case of every single-letter button's Tag
 * and Content and resets after one key press. Closed follows the popup's own Closed event,
 * whatever closed it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 屏幕小键盘控件 - 支持数字/字母/符号输入
    /// </summary>
    public partial class OnScreenKeyboard : UserControl
    {
        /// <summary>
        /// True while the next letter key should be sent in upper case.
        /// </summary>
        private bool _shifted;

        #region TargetElement 依赖属性

        /// <summary>
        /// 键盘作用的目标输入元素。
        /// </summary>
        public static readonly DependencyProperty TargetElementProperty =
            DependencyProperty.Register("TargetElement", typeof(UIElement),
                typeof(OnScreenKeyboard), new PropertyMetadata(null));

        public UIElement TargetElement
        {
            get { return (UIElement)GetValue(TargetElementProperty); }
            set { SetValue(TargetElementProperty, value); }
        }

        #endregion

        #region 事件

        public event Action<string> KeyPressed;
        public event Action BackspacePressed;
        public event Action ClearPressed;
        public event Action CloseRequested;
        public event Action EnterPressed;
        public event Action Closed;

        #endregion

        #region 构造

        public OnScreenKeyboard()
        {
            InitializeComponent();
            // The control itself is the anchor until Show or ShowAbove supplies a target.
            KeyboardPopup.PlacementTarget = this;
            // Raised however the popup closes, so the close button raises both Closed and
            // CloseRequested.
            KeyboardPopup.Closed += delegate { Closed?.Invoke(); };
            // 初始化即贴合工作区宽度
            FitToScreen();
        }

        /// <summary>
        /// 小键盘宽度贴合屏幕工作区：可用宽度 = 工作区宽 − 8，上限 SlimW，不足 320 时取 320。
        /// </summary>
        private void FitToScreen()
        {
            // Example: a 1920 work area gives 1912 and is capped to 880; 600 gives 592; 300 gives
            // 292, below 320, so 320 is used.
            var avail = System.Windows.SystemParameters.WorkArea.Width - 8;
            KeyboardPopup.Width = avail >= 320 ? Math.Min(SlimW, avail) : 320;
        }

        // 小键盘宽度上限（DIU）
        private const double SlimW = 880.0;

        public void SetTitle(string text)
        {
            // A null or empty text restores the default title.
            if (TitleText != null) TitleText.Text = string.IsNullOrEmpty(text) ? "⌨ 屏幕键盘" : text;
        }

        #endregion

        #region 显示/隐藏

        /// <summary>在目标元素下方显示键盘。</summary>
        public void Show(FrameworkElement target)
        {
            // The width is refitted on each show because the work area can change. A null target
            // keeps the previous anchor and placement.
            FitToScreen();
            if (target != null)
            {
                KeyboardPopup.PlacementTarget = target;
                KeyboardPopup.Placement = PlacementMode.Bottom;
            }
            KeyboardPopup.IsOpen = true;
        }

        /// <summary>在目标元素上方显示键盘。</summary>
        public void ShowAbove(FrameworkElement target)
        {
            FitToScreen();
            if (target != null)
            {
                KeyboardPopup.PlacementTarget = target;
                KeyboardPopup.Placement = PlacementMode.Top;
            }
            KeyboardPopup.IsOpen = true;
        }

        public void Hide()
        {
            KeyboardPopup.IsOpen = false;
        }

        public bool IsOpen => KeyboardPopup.IsOpen;

        #endregion

        #region 按键处理

        /// <summary>
        /// Active shift uses a fixed blue with white text; switching off here uses black text,
        /// while the automatic reset in Key_Click uses the theme's TextPrimary brush.
        /// </summary>
        private void Shift_Click(object sender, RoutedEventArgs e)
        {
            _shifted = !_shifted;
            if (sender is Button btn)
            {
                btn.Background = _shifted ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6")) : ThemeManager.Brush("SubtleBg");
                btn.Foreground = _shifted ? Brushes.White : Brushes.Black;
            }
            UpdateCase();
        }

        /// <summary>
        /// 根据 Shift 状态更新所有字母键的大小写
        /// </summary>
        private void UpdateCase()
        {
            foreach (var child in FindVisualChildren<Button>(KeyboardPopup.Child))
            {
                // Only buttons whose Tag is one letter character are changed; updating Tag as well
                // as Content makes Key_Click send the case that is shown.
                if (child.Tag is string tag && tag.Length == 1 && char.IsLetter(tag[0]))
                {
                    string newTag = _shifted ? tag.ToUpper() : tag.ToLower();
                    child.Content = newTag;
                    child.Tag = newTag;
                }
            }
        }

        /// <summary>
        /// Depth-first walk that yields each match before its descendants; a null parent yields
        /// nothing. UpdateCase starts it at the popup's child, because popup content is a separate
        /// visual tree.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;
                foreach (var desc in FindVisualChildren<T>(child)) yield return desc;
            }
        }

        private void Key_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag raise nothing.
            if (sender is Button btn && btn.Tag is string key)
            {
                // The event fires before the shift reset, so the key goes out in its shifted case.
                KeyPressed?.Invoke(key);

                // Shift 单次有效：点击后自动复位
                if (_shifted)
                {
                    _shifted = false;
                    if (ShiftBtn != null)
                    {
                        ShiftBtn.Background = ThemeManager.Brush("SubtleBg");
                        ShiftBtn.Foreground = ThemeManager.Brush("TextPrimary");
                    }
                    UpdateCase();
                }
            }
        }

        private void Backspace_Click(object sender, RoutedEventArgs e)
        {
            BackspacePressed?.Invoke();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            ClearPressed?.Invoke();
        }

        private void Enter_Click(object sender, RoutedEventArgs e)
        {
            EnterPressed?.Invoke();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Hides first, so the popup's Closed event and CloseRequested both fire for this
            // button.
            Hide();
            CloseRequested?.Invoke();
        }

        #endregion

        #region 主题

        public void ApplyTheme(bool isDark)
        {
            // 当主题为全局 DynamicResource 时无需手动调用，此处保留接口兼容
        }

        #endregion
    }
}
