/*
 * Builds and shows a modal WPF dialog, entirely in code, that lists every SKU of one spec group
 * and returns the SKU the user confirms, or null. Each row's ListBoxItem keeps its SKU in Tag. The
 * local PickNow function reads the selected row's Tag back, stores the SKU in a captured variable
 * and closes the dialog with DialogResult true. The OK button, double-click and Enter all go
 * through PickNow, while Cancel and Escape set DialogResult false. Pick returns the stored SKU
 * only when ShowDialog reports true, so any other way of closing yields null.
 */
using System.Windows;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 一条商品（规格 SKU 里的一条）。商品可以有多条，每条独立记价格/条码。
    /// </summary>
    public class SpecSkuInfo
    {
        public int Id { get; set; }
        /// <summary>规格名，例如"2L"。多规格商品用它区分入口。</summary>
        public string Name { get; set; }
        public string Barcode { get; set; }
        /// <summary>规格值描述，显示在条码后面。</summary>
        public string SpecValues { get; set; }
        public decimal Price { get; set; }
        public int ShowSingle { get; set; }
    }

    /// <summary>一组规格：页面上露出来的"一个商品"对应这一组，底下挂多条SKU。</summary>
    public class SpecGroupInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>取各条 SKU 中大于 0 的最低价，让卡片能先露最便宜一条。</summary>
        public decimal MinPrice
        {
            get
            {
                // Zero means both "no price found yet" and "no price at all", so the first
                // positive price is always taken and later ones only if they are lower. For
                // example, prices 0, 12.50 and 8.00 give 0, then 12.50, then 8.00. Null SKUs are
                // skipped, and when no price is positive the result stays 0.
                decimal m = 0;
                foreach (var s in Skus)
                    if (s != null && s.Price > 0 && (m == 0 || s.Price < m)) m = s.Price;
                return m;
            }
        }
        public System.Collections.Generic.List<SpecSkuInfo> Skus { get; set; } = new System.Collections.Generic.List<SpecSkuInfo>();
    }

    /// <summary>
    /// 多规格商品选择弹窗：选中其中一条规格后返回，调用方按这条规格加购。
    /// 选择在父窗体模态执行，不需要留存状态。
    /// </summary>
    public static class SpecPickerWindow
    {
        /// <summary>
        /// Runs the modal dialog on the calling thread and blocks until it closes. defaultProductId
        /// is compared with each SKU's Id to choose the row that is selected when the dialog opens.
        /// </summary>
        public static SpecSkuInfo Pick(Window owner, SpecGroupInfo group, int defaultProductId = 0)
        {
            // With no group or no SKUs there is nothing to choose, so null is returned before any
            // window is created, which is the same value a cancel gives.
            if (group == null || group.Skus == null || group.Skus.Count == 0) return null;

            // Height follows the content up to 560, while the list itself is capped at 380 and
            // scrolls beyond that, so a long SKU list does not push the buttons out of the window.
            var dialog = new Window
            {
                Title = "选择商品 - " + group.Name,
                Width = 520,
                SizeToContent = SizeToContent.Height,
                MaxHeight = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                Background = Themes.ThemeManager.Brush("CardBg"),
            };

            var root = new System.Windows.Controls.DockPanel { Margin = new Thickness(20, 16, 20, 16) };

            var header = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            header.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = group.Name,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = Themes.ThemeManager.Brush("TextPrimary"),
            });
            header.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "点一条商品加入购物车；库存、成本、毛利都按选中的这条单独记账。",
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Themes.ThemeManager.Brush("TextSecondary"),
            });
            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            root.Children.Add(header);

            var actions = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(actions);

            var list = new System.Windows.Controls.ListBox
            {
                BorderThickness = new Thickness(1),
                MaxHeight = 380,
                FontSize = 14,
            };
            // Resource references keep following the named resources if those resources are later
            // replaced, unlike the brushes assigned from ThemeManager.Brush elsewhere in this
            // method.
            list.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Border");
            list.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CardBg");
            list.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextPrimary");

            SpecSkuInfo preSel = null;
            foreach (var sku in group.Skus)
            {
                // 每条规格一行：左边规格名 + 副标题，右边价格
                var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 2, 0, 2) };
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

                var left = new System.Windows.Controls.StackPanel();
                left.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = sku.Name ?? "",
                    FontSize = 14,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Themes.ThemeManager.Brush("TextPrimary"),
                });
                // The secondary line appears only when a barcode exists, and spec values are
                // appended only to that line; barcode 690 with values 2L shows as 条码 690  ·  2L. A
                // SKU that has spec values but no barcode shows its name alone.
                if (!string.IsNullOrEmpty(sku.Barcode))
                {
                    left.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "条码 " + sku.Barcode + (string.IsNullOrEmpty(sku.SpecValues) ? "" : "  ·  " + sku.SpecValues),
                        FontSize = 11,
                        Foreground = Themes.ThemeManager.Brush("TextMuted"),
                    });
                }
                System.Windows.Controls.Grid.SetColumn(left, 0);
                grid.Children.Add(left);

                // A zero or negative price leaves the price column empty instead of showing ¥0.00.
                var right = new System.Windows.Controls.TextBlock
                {
                    Text = sku.Price > 0 ? "¥" + sku.Price.ToString("0.00") : "",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 2, 0),
                    Foreground = Themes.ThemeManager.Brush("Danger"),
                };
                System.Windows.Controls.Grid.SetColumn(right, 1);
                grid.Children.Add(right);

                // Tag holds the SKU so that the preselection loop and PickNow can recover it from
                // the selected row.
                var item = new System.Windows.Controls.ListBoxItem
                {
                    Content = grid,
                    Tag = sku,
                    Padding = new Thickness(10, 6, 10, 6),
                };
                list.Items.Add(item);
                // With the default of 0, a SKU whose Id is 0 is also preselected. When several
                // SKUs share the Id, the last one is remembered, and the loop below selects the
                // first row carrying that Id.
                if (sku.Id == defaultProductId)
                {
                    preSel = sku;
                }
            }

            // 预选与默认商品 ID 相同的那条规格
            if (preSel != null)
            {
                // Selection happens only after all rows exist, by finding the row whose tagged SKU
                // has the remembered Id.
                foreach (System.Windows.Controls.ListBoxItem item in list.Items)
                {
                    if (item.Tag is SpecSkuInfo s && s.Id == preSel.Id)
                    {
                        list.SelectedItem = item;
                        break;
                    }
                }
            }

            // The list is added after the header and the action bar so that, as the DockPanel's
            // last child, it fills the space between them.
            root.Children.Add(list);

            dialog.Content = root;
            SpecSkuInfo picked = null;

            // No selected row, or a row without a SKU tag, leaves the dialog open. Otherwise,
            // setting DialogResult true closes the dialog and makes ShowDialog return true.
            void PickNow()
            {
                var item = list.SelectedItem as System.Windows.Controls.ListBoxItem;
                if (item == null) return;
                var sku = item.Tag as SpecSkuInfo;
                if (sku == null) return;
                picked = sku;
                dialog.DialogResult = true;
            }

            var okBtn = new System.Windows.Controls.Button
            {
                Content = "加入购物车",
                Width = 110,
                Height = 34,
                FontSize = 13.5,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = Themes.ThemeManager.Brush("Accent"),
            };
            okBtn.Click += (s, e) => PickNow();

            var cancelBtn = new System.Windows.Controls.Button
            {
                Content = "取消",
                Width = 84,
                Height = 34,
                FontSize = 13.5,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            cancelBtn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "SubtleBg");
            cancelBtn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextPrimary");
            cancelBtn.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Border");
            cancelBtn.Click += (s, e) => { dialog.DialogResult = false; };

            actions.Children.Add(okBtn);
            actions.Children.Add(cancelBtn);

            // 双击列表项也算选中这条规格（和按Enter一个效果）
            list.MouseDoubleClick += (s, e) => PickNow();
            // These keys act only while the list has keyboard focus, and marking them handled
            // keeps Enter and Escape from being processed further once the dialog is closing.
            list.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return) { PickNow(); e.Handled = true; }
                else if (e.Key == System.Windows.Input.Key.Escape) { dialog.DialogResult = false; e.Handled = true; }
            };

            // If nothing was preselected, the first row is selected so that Enter or the OK button
            // works at once, and the list takes focus so its key handler receives keys.
            dialog.Loaded += (s, e) =>
            {
                if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
                list.Focus();
            };

            var ok = dialog.ShowDialog();
            // Closing from the title bar leaves DialogResult unset, so ShowDialog returns false
            // and null is returned even if a row was selected.
            return ok == true ? picked : null;
        }
    }
}
