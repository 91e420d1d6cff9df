/*
 * Builds the "today" dashboard entirely in code: four summary cards, a per-payment-method list and
 * a status line. ReloadData fetches today's retail rows by payment method, sums them into the
 * cards and merges rows that share a method name into the list. A _loading flag prevents
 * overlapping loads. The Loaded handler only triggers the first load, and later refreshes come
 * from the button or from the caller. Colours are bound through resource keys, so the theme hook
 * has nothing to do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 首页（工作台）：登录后默认的固定标签页，展示今日经营核心数据。
    /// 数据取自零售「按付款方式」汇总（/api/reports/retail/paymethod，日期=今天、全部门店、全部收银员）：
    /// 今日订单数、今日实收、今日优惠、今日退货，以及各付款方式的笔数与金额。
    /// 点数据卡片跳到「按付款方式」报表；每次切回本页自动刷新。
    /// </summary>
    public class DashboardControl : UserControl
    {
        /// <summary>
        /// Value text blocks are created inside BuildCard and handed back through out parameters,
        /// which lets them stay readonly.
        /// </summary>
        private readonly TextBlock _dateText;
        private readonly TextBlock _statusText;
        private readonly TextBlock _orderCountText;
        private readonly TextBlock _actualText;
        private readonly TextBlock _discountText;
        private readonly TextBlock _returnText;
        private readonly StackPanel _payMethodPanel;
        /// <summary>
        /// Set for the whole of ReloadData and cleared in finally, including on the early return
        /// for an unsuccessful reply.
        /// </summary>
        private bool _loading;

        public DashboardControl()
        {
            var root = new StackPanel { Margin = new Thickness(28, 20, 28, 20) };

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            var btnRefresh = new Button
            {
                Content = "刷新",
                Padding = new Thickness(16, 4, 16, 4),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            btnRefresh.Click += (s, e) => ReloadData();
            DockPanel.SetDock(btnRefresh, Dock.Right);
            header.Children.Add(btnRefresh);
            var title = new TextBlock { Text = "今日经营概况", FontSize = 22, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            // Resource references re-resolve when the theme dictionary changes, which is why
            // ApplyTheme is empty.
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            header.Children.Add(title);
            _dateText = new TextBlock { FontSize = 13, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            _dateText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            header.Children.Add(_dateText);
            root.Children.Add(header);

            var cards = new WrapPanel { Orientation = Orientation.Horizontal };
            cards.Children.Add(BuildCard("今日订单数", "#3B82F6", out _orderCountText));
            cards.Children.Add(BuildCard("今日实收", "#10B981", out _actualText));
            cards.Children.Add(BuildCard("今日优惠", "#F59E0B", out _discountText));
            cards.Children.Add(BuildCard("今日退货", "#EF4444", out _returnText));
            root.Children.Add(cards);

            var payTitle = new TextBlock { Text = "付款方式分布", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 10) };
            payTitle.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            root.Children.Add(payTitle);
            _payMethodPanel = new StackPanel();
            root.Children.Add(_payMethodPanel);

            _statusText = new TextBlock { FontSize = 12, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            root.Children.Add(_statusText);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = root
            };
            scroll.SetResourceReference(BackgroundProperty, "AppBg");
            Content = scroll;

            // Loaded fires each time the page re-enters the visual tree, but an empty status text
            // means no load has started yet, so only the first one triggers a fetch.
            Loaded += (s, e) => { if (!_loading && _statusText.Text.Length == 0) ReloadData(); };
        }

        /// <summary>颜色已按资源键动态引用，主题切换无需另行处理。</summary>
        public void ApplyTheme(bool isDark) { }

        /// <summary>重新拉取今日数据（刷新按钮，或切回首页标签时由主窗口调用）。</summary>
        public async void ReloadData()
        {
            // A second click while a request is running is ignored, not queued.
            if (_loading) return;
            _loading = true;
            // The same local date is used as both start and end, so the report covers exactly one
            // day.
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            _dateText.Text = today;
            _statusText.Text = "正在读取今日数据...";
            try
            {
                // Names are refreshed first so that PayMethodLabel can map codes for rows without
                // a display name.
                await PaymentMethodNames.RefreshAsync();
                string url = "/api/reports/retail/paymethod?startDate=" + today + "&endDate=" + today + "&storeId=0&cashierId=0";
                var result = JObject.Parse(await ApiHelper.GetAsync(url, 10000));
                // A missing or non-true success flag counts as failure; the cards keep their
                // previous values.
                if (result["success"]?.Value<bool>() != true)
                {
                    _statusText.Text = "读取今日数据失败：" + (result["message"]?.Value<string>() ?? "未知错误");
                    return;
                }
                // If data is missing or not an array, the cards show zeros and the empty-list
                // message.
                var data = result["data"] as JArray ?? new JArray();

                int orderCount = 0, returnCount = 0;
                decimal actual = 0, discount = 0, returnAmount = 0;
                // 同一付款方式跨门店/收银员合并：名称 → (笔数, 金额)，保持首次出现的顺序
                var byMethod = new List<KeyValuePair<string, decimal[]>>();
                foreach (var item in data)
                {
                    int cnt = item["orderCount"]?.Value<int>() ?? 0;
                    // Uses actualAmount, then falls back to amount, then to 0.
                    decimal amt = item["actualAmount"]?.Value<decimal>() ?? item["amount"]?.Value<decimal>() ?? 0;
                    orderCount += cnt;
                    returnCount += item["returnCount"]?.Value<int>() ?? 0;
                    actual += amt;
                    discount += item["discountAmount"]?.Value<decimal>() ?? 0;
                    returnAmount += item["returnAmount"]?.Value<decimal>() ?? 0;

                    // An empty payMethodName falls back to a label derived from the payMethod
                    // code.
                    string name = item["payMethodName"]?.ToString();
                    if (string.IsNullOrEmpty(name)) name = PayMethodLabel(item["payMethod"]?.ToString() ?? "");
                    // Linear search keeps the first-seen order. The decimal[] is shared through
                    // the pair, so the in-place += updates the stored totals. For example, rows
                    // with 3 orders ¥30 and 2 orders ¥20 under one name become 5 orders ¥50.
                    int idx = byMethod.FindIndex(p => p.Key == name);
                    if (idx < 0) byMethod.Add(new KeyValuePair<string, decimal[]>(name, new decimal[] { cnt, amt }));
                    else { byMethod[idx].Value[0] += cnt; byMethod[idx].Value[1] += amt; }
                }

                _orderCountText.Text = orderCount.ToString();
                _actualText.Text = "¥" + actual.ToString("F2");
                _discountText.Text = "¥" + discount.ToString("F2");
                // Returns show both the count and the amount, for example "2 笔 / ¥15.00".
                _returnText.Text = returnCount + " 笔 / ¥" + returnAmount.ToString("F2");

                _payMethodPanel.Children.Clear();
                foreach (var p in byMethod)
                    _payMethodPanel.Children.Add(BuildPayRow(p.Key, (int)p.Value[0], p.Value[1]));
                // Shown when the day has no rows at all.
                if (byMethod.Count == 0)
                {
                    var empty = new TextBlock { Text = "今日暂无零售数据", FontSize = 13 };
                    empty.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
                    _payMethodPanel.Children.Add(empty);
                }
                _statusText.Text = "更新于 " + DateTime.Now.ToString("HH:mm:ss") + "；点数据卡片查看「按付款方式」汇总";
            }
            catch (Exception ex)
            {
                // Also catches malformed JSON and request failures; the cards keep whatever they
                // showed before.
                _statusText.Text = "读取今日数据失败：" + ex.Message;
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Builds one clickable card. The border uses the given colour and the fill uses the same
        /// colour at alpha 30 out of 255. The value shows "—" until the first load completes.
        /// </summary>
        private Border BuildCard(string label, string colorHex, out TextBlock valueText)
        {
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
            var card = new Border
            {
                Width = 200,
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 12, 12),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1.5),
                BorderBrush = new System.Windows.Media.SolidColorBrush(color),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, color.R, color.G, color.B)),
                Cursor = Cursors.Hand,
                ToolTip = "查看「按付款方式」汇总"
            };
            var panel = new StackPanel();
            var labelText = new TextBlock { Text = label, FontSize = 13 };
            labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            panel.Children.Add(labelText);
            valueText = new TextBlock
            {
                Text = "—",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = new System.Windows.Media.SolidColorBrush(color)
            };
            panel.Children.Add(valueText);
            card.Child = panel;
            // Every card opens the same report tab.
            card.MouseLeftButtonUp += (s, e) =>
                Views.MainWindow.Current?.OpenTab("retail_payment_report", "按付款方式", false, "retail");
            return card;
        }

        /// <summary>
        /// Three fixed columns of 200, 120 and 160 fit inside the 560 maximum width. The name is
        /// left-aligned and the count and amount are right-aligned so the figures line up.
        /// </summary>
        private static Grid BuildPayRow(string name, int count, decimal amount)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            var cells = new[] { name, count + " 笔", "¥" + amount.ToString("F2") };
            for (int i = 0; i < cells.Length; i++)
            {
                var tb = new TextBlock { Text = cells[i], FontSize = 13, TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Right };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                Grid.SetColumn(tb, i);
                row.Children.Add(tb);
            }
            return row;
        }

        /// <summary>服务端未给名称时按编码取付款方式名称；空编码记为「其他」，中文名原样显示。</summary>
        private static string PayMethodLabel(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "其他";
            // Any character above 127 means the value is already a display name, so only plain
            // ASCII codes are looked up.
            if (raw.Any(ch => ch > 127)) return raw;
            return PaymentMethodNames.GetName(raw);
        }
    }
}
