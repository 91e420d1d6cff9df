/*
 * Pager bar for product search results. It shows previous and next buttons around a "page x/y ·
 * total" label, and stays hidden until a result spans more than one page. The bar does no paging
 * itself: button clicks raise PrevRequested or NextRequested. The host then loads that page and
 * calls Update with a zero-based page index, the page count and the total. Update sets the label,
 * the visibility and which buttons are enabled. SetLoading(true) disables both buttons during a
 * request, and only the next Update re-enables them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品搜索结果列表的分页条。
    /// 只有上一页 / 下一页，没有页码按钮。
    /// </summary>
    public class ProductPagerBar : UserControl
    {
        public const int PageSize = 15;

        private readonly Button _btnPrev;
        private readonly Button _btnNext;
        private readonly TextBlock _txtInfo;

        public event EventHandler? PrevRequested;
        public event EventHandler? NextRequested;

        public ProductPagerBar()
        {
            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(6, 2, 6, 4)
            };

            _btnPrev = CreateNavButton("◀");
            _btnPrev.ToolTip = "上一页（PageUp）";
            _btnPrev.Click += (_, _) => PrevRequested?.Invoke(this, EventArgs.Empty);

            _txtInfo = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            // A resource reference, not a fixed brush, so the label's color follows changes to the
            // "TextSecondary" resource.
            _txtInfo.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");

            _btnNext = CreateNavButton("▶");
            _btnNext.ToolTip = "下一页（PageDown）";
            _btnNext.Click += (_, _) => NextRequested?.Invoke(this, EventArgs.Empty);

            bar.Children.Add(_btnPrev);
            bar.Children.Add(_txtInfo);
            bar.Children.Add(_btnNext);

            Content = bar;

            // 初始状态：尚未搜索时整条不可见
            Visibility = Visibility.Collapsed;
        }

        private static Button CreateNavButton(string content)
        {
            // The buttons cannot take focus, so clicking one leaves keyboard focus where it was.
            // Their foreground color is fixed, while their background follows the "InfoBg"
            // resource.
            var button = new Button
            {
                Content = content,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Width = 26,
                Height = 20,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A6CF7")),
                Focusable = false,
                IsTabStop = false
            };
            button.SetResourceReference(Control.BackgroundProperty, "InfoBg");
            return button;
        }

        /// <summary>
        /// 刷新页码显示。只有一页（或没有结果）时整条隐藏。
        /// </summary>
        public void Update(int pageIndex, int pageCount, int total)
        {
            // A page count of 0 or 1 hides the bar and leaves the label and buttons untouched.
            if (pageCount <= 1)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            Visibility = Visibility.Visible;
            // For example, index 0, count 3 and total 42 give "第 1/3 页 · 共 42 条", with previous
            // disabled and next enabled. Index 2 of 3 would disable next instead.
            _txtInfo.Text = $"第 {pageIndex + 1}/{pageCount} 页 · 共 {total} 条";
            _btnPrev.IsEnabled = pageIndex > 0;
            _btnNext.IsEnabled = pageIndex < pageCount - 1;
        }

        /// <summary>请求翻页期间禁用两个按钮，防止重复翻页。</summary>
        public void SetLoading(bool loading)
        {
            // Passing false changes nothing. The buttons stay disabled until Update runs with more
            // than one page; an Update with one page or fewer hides the bar while they stay
            // disabled.
            if (!loading) return; // Update() 会在请求返回后重新设正

            _btnPrev.IsEnabled = false;
            _btnNext.IsEnabled = false;
        }
    }
}
