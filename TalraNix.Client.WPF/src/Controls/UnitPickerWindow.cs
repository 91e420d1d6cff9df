/*
 * Asks the user to choose one of a product's units in a modal window built entirely in code, and
 * returns the chosen unit or null. Pick skips the window when there are no units or only one. It
 * fills a wrap panel with one clickable card per unit from BuildBlock. Each card's callback stores
 * its unit in a shared local and closes the dialog as accepted. Every brush comes from a theme
 * resource through SetResourceReference, so the colours follow the active theme.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 销售点击单据行——商品有多种单位时，弹出大图标单位选择。返回所选单位，取消返回 null。
    /// </summary>
    public static class UnitPickerWindow
    {
        /// <summary>
        /// A null or empty list returns null and a single unit is returned at once, so the window
        /// appears only for two or more units.
        /// </summary>
        public static UnitSelection Pick(Window owner, List<UnitSelection> units, string productName)
        {
            // 只有一种单位时不弹窗
            if (units == null || units.Count == 0) return null;
            if (units.Count == 1) return units[0];

            // The width is fixed while the height follows the content up to 460, and the window
            // cannot be resized.
            var dialog = new Window
            {
                Title = "选择销售单位 - " + productName,
                Width = 480,
                SizeToContent = SizeToContent.Height,
                MaxHeight = 460,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.SingleBorderWindow,
            };
            // SetResourceReference acts like a DynamicResource, so a later change to "AppBg"
            // repaints the open dialog.
            dialog.SetResourceReference(Control.BackgroundProperty, "AppBg");

            // This stays null unless a card click assigns it before the dialog closes.
            UnitSelection result = null;
            var panel = new StackPanel { Margin = new Thickness(18) };
            var tip = new TextBlock { Text = "该商品有多种包装单位，请点击选择：", FontSize = 14, Margin = new Thickness(0, 0, 0, 14) };
            tip.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            panel.Children.Add(tip);

            var wrap = new WrapPanel();
            foreach (var u in units)
            {
                var captured = u;
                // Each card's callback records its own unit and closes the dialog with
                // DialogResult true.
                wrap.Children.Add(BuildBlock(u, () =>
                {
                    result = captured;
                    dialog.DialogResult = true;
                    dialog.Close();
                }));
            }
            panel.Children.Add(wrap);

            var cancelBtn = new Button
            {
                Content = "取消",
                Width = 96,
                Height = 34,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = Cursors.Hand,
            };
            cancelBtn.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
            cancelBtn.SetResourceReference(Control.BorderBrushProperty, "Border");
            cancelBtn.SetResourceReference(Control.BackgroundProperty, "CardBg");
            // Cancel sets DialogResult to false, so Pick returns null.
            cancelBtn.Click += (s, e) => { dialog.DialogResult = false; dialog.Close(); };
            panel.Children.Add(cancelBtn);

            dialog.Content = panel;
            // Closing from the title bar also makes ShowDialog return false, so the result is
            // returned only after a card click.
            return dialog.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Builds one fixed-size card whose border highlights on hover and whose click calls
        /// onSelect.
        /// </summary>
        private static Border BuildBlock(UnitSelection u, Action onSelect)
        {
            var block = new Border
            {
                Width = 200,
                Height = 80,
                Margin = new Thickness(0, 0, 14, 14),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
            };
            block.SetResourceReference(Border.BackgroundProperty, "CardBg");
            block.SetResourceReference(Border.BorderBrushProperty, "Border");

            // Only the base unit gets the "basic unit" suffix; package units show their plain
            // name.
            var name = new TextBlock
            {
                Text = u.IsPackage ? u.UnitName : u.UnitName + "（基本单位）",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");

            var sub = new TextBlock { FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            // A package unit shows its conversion and price, e.g. UnitName "box", ConversionRate
            // 12, BaseUnitName "piece", Price 30 gives "1box = 12piece    ¥30.00"; the base unit
            // shows only its price.
            sub.Text = u.IsPackage
                ? $"1{u.UnitName} = {u.ConversionRate:0.##}{u.BaseUnitName}    ¥{u.Price:0.00}"
                : $"¥{u.Price:0.00}";

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
            stack.Children.Add(name);
            stack.Children.Add(sub);
            block.Child = stack;

            // Hovering switches the border to the "Accent" resource, and leaving restores
            // "Border".
            block.MouseEnter += (s, e) => block.SetResourceReference(Border.BorderBrushProperty, "Accent");
            block.MouseLeave += (s, e) => block.SetResourceReference(Border.BorderBrushProperty, "Border");
            // Selection fires when the left button is released over the card.
            block.MouseLeftButtonUp += (s, e) => onSelect();
            return block;
        }
    }
}
