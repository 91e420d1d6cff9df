/*
 * Builds an announcement window entirely in code from a JSON array. Each array element that is a
 * JSON object becomes one card, and the cards are stacked in a vertically scrolling list above a
 * close button. The constructor lays out the window and calls BuildItem once per announcement. All
 * colours are looked up by resource key (AppBg, CardBg, Border, TextPrimary, TextMuted,
 * TextSecondary) with SetResourceReference, so the window follows whichever theme dictionary
 * supplies those keys, including one swapped in while it is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Views
{
    /// <summary>
    /// 公告窗：顶栏「公告」按钮拉取 /api/cloud/announcements 后，把公告列表逐条展示（标题、发布时间、正文）。
    /// </summary>
    public class AnnouncementDialog : Window
    {
        public AnnouncementDialog(JArray announcements)
        {
            Title = "公告";
            Width = 560;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = false;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
            SetResourceReference(BackgroundProperty, "AppBg");

            var root = new Grid { Margin = new Thickness(16) };
            // Row 0 takes all the height left over and row 1 only what the button needs, so a long
            // list scrolls inside row 0 instead of pushing the close button out of view.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var list = new StackPanel();
            // Elements that are not objects, such as plain strings or nulls, are skipped without
            // notice. An empty array gives a window with only the close button, and a null
            // argument throws here.
            foreach (var token in announcements)
            {
                var item = token as JObject;
                if (item == null) continue;
                list.Children.Add(BuildItem(item));
            }
            // Horizontal scrolling is disabled so the list is held to the viewport width, which is
            // what makes the wrapping TextBlocks in each card wrap instead of widening.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = list
            };
            root.Children.Add(scroll);

            // IsCancel lets the Esc key click this button, so Esc also reaches the Close handler
            // below.
            var btnClose = new Button
            {
                Content = "关 闭",
                MinWidth = 96,
                Height = 34,
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = Cursors.Hand,
                IsCancel = true
            };
            btnClose.Click += (s, e) => Close();
            Grid.SetRow(btnClose, 1);
            root.Children.Add(btnClose);

            Content = root;
        }

        /// <summary>
        /// Missing title or content become empty text rather than null. The time line is added only
        /// when created_at is present and non-empty, so a card without a time has no blank row.
        /// created_at is shown exactly as received and is not parsed or reformatted.
        /// </summary>
        private static Border BuildItem(JObject item)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Border");

            var panel = new StackPanel();
            var title = new TextBlock
            {
                Text = item.Value<string>("title") ?? "",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            panel.Children.Add(title);

            string time = item.Value<string>("created_at");
            if (!string.IsNullOrEmpty(time))
            {
                var timeText = new TextBlock { Text = time, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
                timeText.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
                panel.Children.Add(timeText);
            }

            var content = new TextBlock
            {
                Text = item.Value<string>("content") ?? "",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21,
                Margin = new Thickness(0, 8, 0, 0)
            };
            content.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            panel.Children.Add(content);

            card.Child = panel;
            return card;
        }
    }
}
