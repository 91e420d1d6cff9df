/*
 * Provides a styled modal replacement for MessageBox. The static Show and ShowYesNo methods each
 * build a fresh dialog, set its title, message and icon, and attach an owner. They then block in
 * ShowDialog until a button handler sets DialogResult and closes the window. Rounded corners come
 * from a clip that is rebuilt whenever the border's size changes. ShowYesNo also shows the cancel
 * button, applies any custom captions, and reorders the buttons.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Views
{
    public partial class ModernMessageBox : Window
    {
        /// <summary>
        /// ApplyIcon maps each value to a glyph and colour. Info, and any value not listed, falls
        /// through to the default blue "ℹ".
        /// </summary>
        public enum MsgBoxType { Success, Error, Warning, Info }

        /// <summary>
        /// Private, so dialogs can only be created through Show and ShowYesNo.
        /// </summary>
        private ModernMessageBox()
        {
            InitializeComponent();
            // The clip is built after load and again on every resize, so the rounded corners
            // follow the border's actual size.
            Loaded += (s, e) => UpdateClip();
            rootBorder.SizeChanged += (s, e) => UpdateClip();
        }

        private void UpdateClip()
        {
            // Before layout the size is zero, and a clip built then would hide all content, so it
            // is skipped.
            if (rootBorder.ActualWidth > 0 && rootBorder.ActualHeight > 0)
            {
                // Corner radius is 10. For example, a 400×200 border gets a 400×200 rectangle with
                // 10-unit rounded corners, which cuts off any child drawn past the curve.
                rootBorder.Clip = new System.Windows.Media.RectangleGeometry(
                    new Rect(0, 0, rootBorder.ActualWidth, rootBorder.ActualHeight), 10, 10);
            }
        }

        // 按钮处理
        private void Ok_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
        /// <summary>
        /// The close button does not set DialogResult, so closing through it makes ShowDialog
        /// return null rather than false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        // 拖动
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click starts a drag. DragMove is valid only while the left button is
            // held, which this handler guarantees.
            if (e.ClickCount == 1)
                DragMove();
        }

        // 关闭按钮
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        // ========== 静态调用方法（替代 MessageBox.Show）==========
        public static bool? Show(string message, string title = "提示",
            MsgBoxType type = MsgBoxType.Info, Window owner = null)
        {
            var box = new ModernMessageBox();
            box.Title = title;
            box.txtMessage.Text = message;

            // 设置图标和颜色
            ApplyIcon(box, type);

            // 设置所有者（居中于父窗口）
            if (owner == null) owner = Application.Current?.MainWindow;
            // WPF throws if Owner is set to a window that has not yet been shown, so an unloaded
            // owner is ignored and the dialog opens without one.
            if (owner != null && owner.IsLoaded)
                box.Owner = owner;

            box.ShowDialog();
            // Returns true for Ok, false for Cancel, and null if the window was closed any other
            // way.
            return box.DialogResult;
        }

        public static bool? ShowYesNo(string message, string title = "确认",
            MsgBoxType type = MsgBoxType.Warning, Window owner = null,
            string okText = null, string cancelText = null)
        {
            var box = new ModernMessageBox();
            box.Title = title;
            box.txtMessage.Text = message;
            box.btnCancel.Visibility = Visibility.Visible;
            // A null or empty caption keeps the button's existing content.
            if (!string.IsNullOrEmpty(okText)) box.btnOk.Content = okText;
            if (!string.IsNullOrEmpty(cancelText)) box.btnCancel.Content = cancelText;
            // 按钮顺序：左边 Ok，右边 Cancel
            box.btnPanel.Children.Remove(box.btnOk);
            // Removing and re-inserting at index 0 puts Ok first, whatever order the panel started
            // in.
            box.btnPanel.Children.Insert(0, box.btnOk);
            // Only Ok carries a right margin, since it now sits to the left of Cancel.
            box.btnOk.Margin = new Thickness(0, 0, 10, 0);  // 与右侧按钮留出间距
            box.btnCancel.Margin = new Thickness(0);

            ApplyIcon(box, type);

            if (owner == null) owner = Application.Current?.MainWindow;
            if (owner != null && owner.IsLoaded)
                box.Owner = owner;

            box.ShowDialog();
            return box.DialogResult;
        }

        private static void ApplyIcon(ModernMessageBox box, MsgBoxType type)
        {
            // Each branch sets both the glyph and a matching solid brush parsed from a hex colour.
            switch (type)
            {
                case MsgBoxType.Success:
                    box.txtIcon.Text = "✓";
                    box.txtIcon.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#10B981"));
                    break;
                case MsgBoxType.Error:
                    box.txtIcon.Text = "✕";
                    box.txtIcon.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#EF4444"));
                    break;
                case MsgBoxType.Warning:
                    box.txtIcon.Text = "⚠";
                    box.txtIcon.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#F59E0B"));
                    break;
                default:
                    box.txtIcon.Text = "ℹ";
                    box.txtIcon.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#3B82F6"));
                    break;
            }
        }
    }
}
