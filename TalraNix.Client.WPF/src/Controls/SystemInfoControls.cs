/*
 * Builds two read-only WPF status pages entirely in code, sharing a small static factory of themed
 * controls. Each page stacks a title, a hint and a wrap panel of stat cards inside a scroll
 * viewer. The factory returns each card's value TextBlock, so the page keeps it as a field and
 * fills it in later. When the page loads, and on a button click for the cloud page, it fetches
 * JSON through ApiHelper, parses it with Json.NET and writes each field into its card. Exceptions
 * are caught and shown as text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// Colours are bound with SetResourceReference rather than assigned, so each element picks up
    /// TextPrimary, CardBg and similar keys from the resource dictionaries in scope and follows a
    /// later swap of those resources.
    /// </summary>
    internal static class SettingsUi
    {
        public static TextBlock Title(string text)
        {
            var t = new TextBlock { Text = text, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            return t;
        }

        public static TextBlock Hint(string text)
        {
            var t = new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            return t;
        }

        /// <summary>
        /// Adds a bordered card with a caption and a value line to the given panel and returns only
        /// the value TextBlock, which shows a dash until the caller replaces it. The right and
        /// bottom margins space cards apart when a WrapPanel flows them into rows.
        /// </summary>
        public static TextBlock AddStatCard(Panel panel, string label, double width = 210)
        {
            var card = new Border
            {
                Width = width,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 12, 12)
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Border");

            var stack = new StackPanel();
            var cap = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
            cap.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            var val = new TextBlock { Text = "—", FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            val.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            stack.Children.Add(cap);
            stack.Children.Add(val);
            card.Child = stack;
            panel.Children.Add(card);
            return val;
        }

        /// <summary>
        /// Appends a captioned TextBox to the panel. A null or empty toolTip leaves ToolTip unset.
        /// </summary>
        public static TextBox AddField(Panel panel, string label, string toolTip = null)
        {
            var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            var cap = new TextBlock { Text = label, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) };
            cap.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            var box = new TextBox { FontSize = 14, Padding = new Thickness(6, 4, 6, 4), MinWidth = 340, HorizontalAlignment = HorizontalAlignment.Left };
            box.SetResourceReference(TextBox.BackgroundProperty, "InputBg");
            box.SetResourceReference(TextBox.ForegroundProperty, "TextPrimary");
            box.SetResourceReference(TextBox.BorderBrushProperty, "Border");
            if (!string.IsNullOrEmpty(toolTip)) box.ToolTip = toolTip;
            wrap.Children.Add(cap);
            wrap.Children.Add(box);
            panel.Children.Add(wrap);
            return box;
        }

        public static Button PrimaryButton(string text)
        {
            var btn = new Button
            {
                Content = text,
                FontSize = 14,
                Padding = new Thickness(18, 6, 18, 6),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand
            };
            btn.SetResourceReference(Button.BackgroundProperty, "Accent");
            // The foreground is a fixed white brush, while the background follows the Accent
            // resource.
            btn.Foreground = Brushes.White;
            return btn;
        }

        public static TextBlock StatusLine()
        {
            var t = new TextBlock { FontSize = 13, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            return t;
        }
    }

    /// <summary>
    /// 系统信息：连接的服务端版本、商户与门店（元数据，只读）
    /// </summary>
    public class SystemInfoControl : UserControl
    {
        /// <summary>
        /// Value lines of the four cards, kept so LoadAsync can write into them after the request
        /// completes.
        /// </summary>
        private readonly TextBlock _version;
        private readonly TextBlock _customer;
        private readonly TextBlock _merchant;
        private readonly TextBlock _store;

        public SystemInfoControl()
        {
            this.SetResourceReference(Control.BackgroundProperty, "AppBg");
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var stack = new StackPanel { Margin = new Thickness(24) };
            stack.Children.Add(SettingsUi.Title("系统信息"));
            stack.Children.Add(SettingsUi.Hint("当前连接的服务端版本与商户信息（只读）。如与预期不符，请检查客户端配置里连接的服务端地址。"));

            var cards = new WrapPanel();
            _version = SettingsUi.AddStatCard(cards, "服务端版本", 210);
            _customer = SettingsUi.AddStatCard(cards, "商户号", 210);
            _merchant = SettingsUi.AddStatCard(cards, "商户名称", 210);
            _store = SettingsUi.AddStatCard(cards, "默认门店", 210);
            stack.Children.Add(cards);

            scroll.Content = stack;
            this.Content = scroll;

            // Loaded can fire again when the control is re-attached to a visual tree, so the
            // request repeats each time the page is shown.
            this.Loaded += async (s, e) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/system/info", 10000);
                var jo = JObject.Parse(json);
                // A key holding JSON null gives an empty string from ToString, and a missing key
                // gives null through the null-conditional operator. Or turns both into the dash
                // placeholder.
                _version.Text = Or(jo["version"]?.ToString());
                _customer.Text = Or(jo["customer_id"]?.ToString());
                _merchant.Text = Or(jo["merchantName"]?.ToString());
                _store.Text = Or(jo["storeName"]?.ToString());
            }
            catch (Exception ex)
            {
                // On any failure, whether from the request or from parsing, only the first two
                // cards change: the version card shows a failure label and the merchant-number
                // card shows the exception message. The other cards keep what they showed before.
                _version.Text = "读取失败";
                _customer.Text = ex.Message;
            }
        }

        /// <summary>
        /// Maps null, empty or whitespace-only text to the dash placeholder used by the cards.
        /// </summary>
        private static string Or(string v) => string.IsNullOrWhiteSpace(v) ? "—" : v;
    }

    /// <summary>
    /// 云服务状态：门店→管理中心心跳连接状态（连接正常后，管理中心可远程看备份、版本、公告）
    /// </summary>
    public class CloudStatusControl : UserControl
    {
        private readonly TextBlock _enabled;
        private readonly TextBlock _heartbeat;
        private readonly TextBlock _customer;
        private readonly TextBlock _machine;
        private readonly TextBlock _publicIp;
        private readonly TextBlock _location;
        private readonly TextBlock _lastError;
        /// <summary>
        /// Footer line for the loading notice, the refresh time or the error message.
        /// </summary>
        private readonly TextBlock _status;

        public CloudStatusControl()
        {
            this.SetResourceReference(Control.BackgroundProperty, "AppBg");
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var stack = new StackPanel { Margin = new Thickness(24) };
            stack.Children.Add(SettingsUi.Title("云服务状态"));
            stack.Children.Add(SettingsUi.Hint("门店向管理中心上报的心跳状态：连接正常时管理中心可远程查看备用数据、版本与公告。"));

            var cards = new WrapPanel();
            _enabled = SettingsUi.AddStatCard(cards, "云服务开关", 210);
            _heartbeat = SettingsUi.AddStatCard(cards, "心跳状态", 210);
            _customer = SettingsUi.AddStatCard(cards, "商户号", 210);
            _machine = SettingsUi.AddStatCard(cards, "机器名", 210);
            _publicIp = SettingsUi.AddStatCard(cards, "公网 IP", 210);
            _location = SettingsUi.AddStatCard(cards, "IP 归属地", 210);
            _lastError = SettingsUi.AddStatCard(cards, "最近错误", 430);
            stack.Children.Add(cards);

            var btnRefresh = SettingsUi.PrimaryButton("刷新");
            btnRefresh.Margin = new Thickness(0, 4, 0, 0);
            // The manual refresh runs the same loader as the Loaded handler.
            btnRefresh.Click += async (s, e) => await LoadAsync();
            stack.Children.Add(btnRefresh);

            _status = SettingsUi.StatusLine();
            stack.Children.Add(_status);

            scroll.Content = stack;
            this.Content = scroll;

            this.Loaded += async (s, e) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            _status.Text = "读取中…";
            try
            {
                var json = await ApiHelper.GetAsync("/api/cloud/status", 10000);
                var resp = JObject.Parse(json);
                // Accepts three response shapes. If data is a nested object, it is used directly.
                // If data is a string, it is parsed as JSON, so {"data":"{\"enabled\":true}"}
                // yields an object with enabled set to true. Otherwise the root object itself is
                // read.
                JObject data = resp["data"] as JObject;
                if (data == null && resp["data"] != null && resp["data"].Type == JTokenType.String)
                {
                    // A string that is not a JSON object makes this parse throw; it is swallowed
                    // here, so the fallback to the root object applies.
                    try { data = JObject.Parse(resp["data"].ToString()); } catch { data = null; }
                }
                if (data == null)
                    data = resp;

                // Missing keys make the indexer return null, so each card falls back to its
                // placeholder instead of throwing.
                _enabled.Text = ToBoolText(data["enabled"], "已开启", "未开启");
                _heartbeat.Text = ToBoolText(data["last_success"], "正常", "异常");
                _customer.Text = data["customer_id"]?.ToString() ?? "—";
                _machine.Text = data["machine_name"]?.ToString() ?? "—";
                _publicIp.Text = data["public_ip"]?.ToString() ?? "—";
                _location.Text = data["ip_location"]?.ToString() ?? "—";
                // An absent last_error shows the "none" label rather than a dash.
                _lastError.Text = data["last_error"]?.ToString() ?? "无";

                // The timestamp is written only after every card has been filled. A failure
                // anywhere above replaces the status text with the error message instead.
                _status.Text = "刷新时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception ex)
            {
                _status.Text = "读取云服务状态失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Turns a JSON token into one of two labels. Null or JSON null gives a dash. A value
        /// Json.NET can convert to bool picks yes or no, so the string "false" gives no. Anything
        /// else, such as "unknown", makes the conversion throw and is shown as its raw text.
        /// </summary>
        private static string ToBoolText(JToken token, string yes, string no)
        {
            if (token == null || token.Type == JTokenType.Null) return "—";
            bool b;
            try { b = token.Value<bool>(); } catch { return token.ToString(); }
            return b ? yes : no;
        }
    }
}
