/*
 * Loads a summary from /api/mp-admin/overview and rebuilds one card per returned module, showing
 * its name, content count, today's figures and pending count. Each card has a checkbox that posts
 * the module's on/off state to /api/mp-admin/modules/save. If that save fails, the checkbox is put
 * back to its previous value. Loading runs when the control loads and again from the refresh
 * button. Card colors come from a fixed per-module accent map plus dynamic theme resources.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls {
    /// <summary>
    /// 小程序运营 —— 数据概览。
    /// 一屏总览小程序各业务的健康度：模块卡片读取汇总接口 /api/mp-admin/overview。
    /// </summary>
    public partial class MpOpsOverviewControl : UserControl {
        /// <summary>
        /// Set only while a failed save puts the checkbox back, so the Checked/Unchecked event
        /// raised by that revert returns at once instead of posting the opposite value.
        /// </summary>
        private bool _suppressToggle;

        // 各模块统一的主题色
        private static readonly Dictionary<string, string> ModuleColors = new Dictionary<string, string> {
            {"shop",      "#0EA5E9"},
            {"ticket",    "#8B5CF6"},
            {"jzbj",      "#10B981"},
            {"recycle",   "#F59E0B"},
            {"laundry",   "#14B8A6"},
            {"secondhand","#EC4899"},
            {"pointmall", "#F97316"},
        };

        public MpOpsOverviewControl() {
            InitializeComponent();
            // Runs every time Loaded fires, and each run replaces the cards.
            Loaded += async (s, e) => await LoadAsync();
        }

        private async Task LoadAsync() {
            try {
                var response = await ApiHelper.GetAsync("/api/mp-admin/overview", 10000);
                var result = JObject.Parse(response);
                if (!result.Value<bool>("success")) {
                    MessageBox.Show("加载小程序运营概览失败：" + result.Value<string>("error"), "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // A missing data or modules node yields an empty panel rather than an error.
                var data = result["data"] as JObject ?? new JObject();

                // Cleared first so a refresh replaces the cards instead of appending duplicates.
                CardHost.Children.Clear();
                foreach (var m in data["modules"] as JArray ?? new JArray())
                    CardHost.Children.Add(BuildCard(m));
                LblGenerated.Text = "统计时间 " + data.Value<string>("generatedAt");
            } catch (Exception ex) {
                MessageBox.Show("加载小程序运营概览失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>构建一张模块卡片。</summary>
        private FrameworkElement BuildCard(JToken m) {
            var module = m.Value<string>("module") ?? "";
            // Module keys not in the map, including the empty fallback, get the shop blue.
            var accent = ModuleColors.ContainsKey(module) ? ModuleColors[module] : "#0EA5E9";
            // A missing enabled field counts as online.
            var enabled = m.Value<bool?>("enabled") ?? true;

            // The 0.55 dimming must match what SaveSwitchAsync applies after a successful save.
            var card = new Border {
                Width = 300,
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(0, 3, 0, 0),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent)),
                Opacity = enabled ? 1.0 : 0.55
            };
            // A resource reference rather than a fixed brush, so a theme swap recolors the card
            // without rebuilding it.
            card.SetResourceReference(Border.BackgroundProperty, "RowAlt");

            var root = new StackPanel();

            // 标题行：左侧模块名 + 上线开关 + 主数据计数
            var titleRow = new Grid();
            // The star column takes the spare width, pushing the toggle and count to the right
            // edge; the title stays in column 0 by default.
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock {
                Text = m.Value<string>("moduleName") ?? module,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");

            // For example, contentLabel "商品" with contentCount 12 gives "商品 12". A missing label
            // leaves just " 12", and a missing count shows 0.
            var countText = new TextBlock {
                Text = m.Value<string>("contentLabel") + " " + (m.Value<int?>("contentCount") ?? 0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(8, 0, 0, 0)
            };
            countText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");

            var toggle = new CheckBox {
                Content = enabled ? "已上线" : "已停用",
                IsChecked = enabled,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "关闭后小程序首页不再显示该模块入口",
            };
            // Each card's handlers capture their own module, toggle and card. They also fire when
            // a failed save puts the checkbox back, which is why SaveSwitchAsync checks
            // _suppressToggle.
            toggle.Checked += async (s, e) => await SaveSwitchAsync(module, true, toggle, card);
            toggle.Unchecked += async (s, e) => await SaveSwitchAsync(module, false, toggle, card);
            Grid.SetColumn(toggle, 1);
            Grid.SetColumn(countText, 2);
            titleRow.Children.Add(titleText);
            titleRow.Children.Add(toggle);
            titleRow.Children.Add(countText);
            root.Children.Add(titleRow);

            // 今日/待处理统计行
            var statsRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            statsRow.Children.Add(BuildStat("今日单量", (m.Value<int?>("todayCount") ?? 0).ToString(), null));
            var todayAmount = m.Value<decimal?>("todayAmount") ?? 0m;
            // For secondhand, this slot repeats todayCount under a posting label instead of an
            // amount. Otherwise todayAmount 1234.5 shows as "¥1234.50".
            statsRow.Children.Add(BuildStat(module == "secondhand" ? "今日发布" : "今日金额",
                module == "secondhand" ? (m.Value<int?>("todayCount") ?? 0).ToString() : "¥" + todayAmount.ToString("0.00"), null));
            var pending = m.Value<int?>("pendingCount") ?? 0;
            // Any pending item turns the value red; zero keeps the theme text color.
            statsRow.Children.Add(BuildStat("待处理", pending.ToString(), pending > 0 ? "#b91c1c" : null));
            root.Children.Add(statsRow);

            card.Child = root;
            return card;
        }

        /// <summary>
        /// A non-empty tone is parsed as a fixed color string. Null or empty uses the TextPrimary
        /// theme resource.
        /// </summary>
        private static FrameworkElement BuildStat(string label, string value, string tone) {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 26, 0) };
            var l = new TextBlock { Text = label, FontSize = 12 };
            l.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            var v = new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.Bold };
            if (!string.IsNullOrEmpty(tone))
                v.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tone));
            else
                v.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            panel.Children.Add(l);
            panel.Children.Add(v);
            return panel;
        }

        /// <summary>
        /// Posts the new state, then on success updates the label and opacity. On a server failure
        /// or exception it shows a message and sets the checkbox back to its previous value.
        /// </summary>
        private async Task SaveSwitchAsync(string module, bool enabled, CheckBox toggle, Border card) {
            if (_suppressToggle) return;
            // Disabled for the duration of the request so the user cannot toggle again before it
            // finishes; the finally block re-enables it.
            toggle.IsEnabled = false;
            try {
                var payload = new JObject { ["module"] = module, ["enabled"] = enabled };
                var resp = await ApiHelper.PostAsync("/api/mp-admin/modules/save", payload.ToString(Newtonsoft.Json.Formatting.None));
                var result = JObject.Parse(resp);
                // A missing success field is treated as failure.
                if (!(result.Value<bool?>("success") ?? false)) {
                    MessageBox.Show("保存模块开关失败：" + result.Value<string>("error"), "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    // Setting IsChecked raises the opposite event. That re-entrant call returns at
                    // the guard before any await, so the flag can be cleared right after.
                    _suppressToggle = true;
                    try { toggle.IsChecked = !enabled; }
                    finally { _suppressToggle = false; }
                    return;
                }
                // Label and opacity change only after the server accepts the change.
                toggle.Content = enabled ? "已上线" : "已停用";
                card.Opacity = enabled ? 1.0 : 0.55;
            } catch (Exception ex) {
                MessageBox.Show("保存模块开关失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                _suppressToggle = true;
                try { toggle.IsChecked = !enabled; }
                finally { _suppressToggle = false; }
            } finally {
                toggle.IsEnabled = true;
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) {
            // Not awaited; LoadAsync handles its own exceptions.
            _ = LoadAsync();
        }

        /// <summary>配合壳主题切换刷新（颜色均走动态资源）。</summary>
        public void ApplyTheme(bool isDark) {
        }
    }
}
