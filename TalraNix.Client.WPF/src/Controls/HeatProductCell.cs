/*
 * Shows a product name as a horizontal row: a text label, or a borderless read-only TextBox when
 * Selectable is set, followed, when enabled, by a colored badge based on ProductHeatCache row
 * counts. All three dependency properties send their changes to Rebuild, which discards and
 * recreates the children, so the visuals follow the current property values. On Loaded the cell
 * subscribes to ProductHeatCache.Changed, and the first cell to find the cache unloaded starts the
 * load. Unloaded removes the subscription. When the cache reports a change, the badge is filled in
 * by rebuilding on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品名单元格（DataGridTemplateColumn 承载）。
    /// - 名字文本垂直居中：StackPanel.Orientation=Horizontal + VerticalAlignment=Center
    /// - 动销徽章：ProductHeatCache 就绪且该名近 30 天有明细行时显示
    /// </summary>
    public class HeatProductCell : StackPanel
    {
        /// <summary>
        /// Defaults to an empty string, which Rebuild renders as an empty cell.
        /// </summary>
        public static readonly DependencyProperty ProductNameProperty =
            DependencyProperty.Register("ProductName", typeof(string), typeof(HeatProductCell),
                new PropertyMetadata("", OnProductNameChanged));

        /// <summary>
        /// ShowBadge and Selectable share the name's change callback because both change which
        /// children Rebuild creates.
        /// </summary>
        public static readonly DependencyProperty ShowBadgeProperty =
            DependencyProperty.Register("ShowBadge", typeof(bool), typeof(HeatProductCell),
                new PropertyMetadata(true, OnProductNameChanged));

        public static readonly DependencyProperty SelectableProperty =
            DependencyProperty.Register("Selectable", typeof(bool), typeof(HeatProductCell),
                new PropertyMetadata(false, OnProductNameChanged));

        // 缓存懒加载只触发一次
        private static int _ensureRequested;

        public HeatProductCell()
        {
            Orientation = Orientation.Horizontal;
            VerticalAlignment = VerticalAlignment.Center;
            // Subscribing to the static cache event in Loaded and dropping it in Unloaded keeps
            // that static event from holding cells that have left the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public string ProductName
        {
            get { return (string)GetValue(ProductNameProperty); }
            set { SetValue(ProductNameProperty, value); }
        }

        /// <summary>是否显示动销徽章</summary>
        public bool ShowBadge
        {
            get { return (bool)GetValue(ShowBadgeProperty); }
            set { SetValue(ShowBadgeProperty, value); }
        }

        /// <summary>商品名可鼠标选中复制</summary>
        public bool Selectable
        {
            get { return (bool)GetValue(SelectableProperty); }
            set { SetValue(SelectableProperty, value); }
        }

        private static void OnProductNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as HeatProductCell)?.Rebuild();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding leaves exactly one handler even if Loaded fires more than
            // once for the same cell.
            ProductHeatCache.Changed -= OnHeatChanged;
            ProductHeatCache.Changed += OnHeatChanged;
            // Interlocked.Exchange returns the previous value, so only the first caller across all
            // cells sees 0 and starts the 30-day load. Later cells skip it, even while the load is
            // still running, and get their badge through Changed.
            if (!ProductHeatCache.IsLoaded && System.Threading.Interlocked.Exchange(ref _ensureRequested, 1) == 0)
            {
                ProductHeatCache.EnsureAsync(30, false);
            }
            // Rebuild runs even when the cache isn't ready, so the name shows at once and the
            // badge is added later by OnHeatChanged.
            Rebuild();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ProductHeatCache.Changed -= OnHeatChanged;
        }

        private void OnHeatChanged()
        {
            // 缓存异步就绪后回填徽章（懒加载不阻塞单据页）
            if (!Dispatcher.CheckAccess())
            {
                // Changed may be raised off the UI thread; BeginInvoke queues Rebuild on this
                // cell's dispatcher without blocking the thread that raised the event.
                Dispatcher.BeginInvoke(new Action(Rebuild));
                return;
            }
            Rebuild();
        }

        private void Rebuild()
        {
            // Children are always cleared first, so a null, empty or whitespace-only name leaves
            // the cell blank instead of showing stale content.
            Children.Clear();
            string name = (ProductName ?? "").Trim();
            if (name.Length == 0) return;

            TextBlock label = new TextBlock
            {
                Text = name,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // A resource reference rather than a fixed brush lets a change to the TextPrimary
            // resource recolor existing cells without a rebuild.
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            UIElement content = label;
            if (Selectable)
            {
                // 只读、无边框、透明背景，外观与普通文本一致
                TextBox box = new TextBox
                {
                    Text = name,
                    IsReadOnly = true,
                    IsReadOnlyCaretVisible = false,
                    BorderThickness = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    TextWrapping = TextWrapping.NoWrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                box.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                content = box;
            }
            Children.Add(content);

            // With badges off or the cache not yet loaded, only the name is shown.
            if (!ShowBadge || !ProductHeatCache.IsLoaded) return;
            int rows = ProductHeatCache.RowsOfName(name);
            // A name with no rows, or a non-positive count, gets no badge.
            if (rows <= 0) return;

            // The row count chooses a level, and the level supplies both the badge text and its
            // hex background color. For example, rows = 12 gives a tooltip of 近30天库存明细 12 行
            // followed by that level's text in parentheses.
            string level = ProductHeatLevel.LevelOf(rows);
            string badgeText = ProductHeatLevel.TextOf(level);
            Border badge = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        ProductHeatLevel.HexOf(level))),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "近30天库存明细 " + rows + " 行（" + badgeText + "）",
                Child = new TextBlock
                {
                    Text = badgeText,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Children.Add(badge);
        }
    }
}
