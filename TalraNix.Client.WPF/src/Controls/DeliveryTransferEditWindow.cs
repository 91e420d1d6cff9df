/*
 * Hosts a DeliveryTransferEditControl in a centred, theme-painted window and turns the control's
 * edit-done signal into the window's DialogResult and its closing.
 */
using System;
using System.Windows;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 配送单 / 调拨单编辑窗：窗口形式承载 DeliveryTransferEditControl（kind = delivery / transfer）。
    /// 保存成功 DialogResult = true；关闭不保存 = false。
    /// </summary>
    public class DeliveryTransferEditWindow : Window
    {
        private readonly DeliveryTransferEditControl _editor;

        public DeliveryTransferEditWindow(string kind, int id, bool readOnly)
        {
            // The title is built from id, readOnly and kind. For example, id 5 with readOnly false
            // and kind "transfer" gives 编辑调拨单. Any id ≤ 0 gives 新建… whatever readOnly is, and
            // every kind other than "transfer" is labelled 配送单.
            Title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + (kind == "transfer" ? "调拨单" : "配送单");
            Width = 1280; Height = 720; MinWidth = 960; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "AppBg");
            _editor = new DeliveryTransferEditControl(kind, id, readOnly);
            _editor.OnEditDone += success =>
            {
                // DialogResult can only be set on a window shown with ShowDialog.
                try { DialogResult = success; } catch (InvalidOperationException) { }
                // Close also runs when the DialogResult assignment threw and was ignored, so a
                // modeless window still closes.
                Close();
            };
            Content = _editor;
            // The theme is read once, when the window loads.
            Loaded += (s, e) => ThemePainter.Paint(this, Themes.ThemeManager.IsDark);
        }

        /// <summary>行删除（行控件找不到宿主编辑控件时回退到窗口）。</summary>
        public void DeleteLine(DeliveryItemLine line) => _editor.DeleteLine(line);
    }
}
