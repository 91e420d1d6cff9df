/*
 * Edits the weight-code prefix that the barcode scale feature uses, on a panel built entirely in
 * code with a two-character text box, a format hint and a save button. The constructor builds the
 * panel and then starts an asynchronous GET of /api/weigh-config, which fills the box and falls
 * back to "22" whenever the reply cannot supply a prefix. Saving checks the trimmed text locally
 * first, then PUTs it as JSON and reports the server's answer in a message box.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    public class WeighConfigControl : UserControl
    {
        private readonly HttpClient _http = new HttpClient();
        private TextBox _txtPrefix;

        public WeighConfigControl()
        {
            // InitializeUI must run first because LoadConfig writes into _txtPrefix. LoadConfig is
            // async void, so the constructor returns before the reply arrives and the box stays
            // empty until then.
            InitializeUI();
            LoadConfig();
        }

        private void InitializeUI()
        {
            var sp = new StackPanel { Margin = new Thickness(30) };

            var title = new TextBlock { Text = "条码秤", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 25) };
            sp.Children.Add(title);

            var row1 = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            var lbl1 = new TextBlock { Text = "重量码识别码（前2位）", FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
            row1.Children.Add(lbl1);
            // MaxLength only limits typed input. Text set from the server in LoadConfig is not cut
            // to two characters.
            _txtPrefix = new TextBox
            {
                Width = 120,
                Height = 32,
                FontSize = 14,
                MaxLength = 2,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            row1.Children.Add(_txtPrefix);
            // The hint describes the 13-digit layout that the check at the till relies on: 2
            // prefix digits, 5 product digits, 5 weight digits and 1 check digit.
            var hint = new TextBlock
            {
                Text = "当收银台扫描到13位条码，且前2位等于此识别码时，系统自动按重量码解析。\n格式：2位识别码 + 5位商品条码 + 5位重量(X.XXX kg) + 1位校验码",
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            row1.Children.Add(hint);
            sp.Children.Add(row1);

            var btnSave = new Button
            {
                Content = "保存配置",
                Width = 120,
                Height = 36,
                FontSize = 14,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6")),
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 15, 0, 0)
            };
            btnSave.Click += BtnSave_Click;
            sp.Children.Add(btnSave);

            Content = sp;
        }

        private async void LoadConfig()
        {
            try
            {
                var r = await ApiHelper.GetAsync("/api/weigh-config", 10000);
                var j = JObject.Parse(r);
                // A missing "success" reads as false, so only an explicit success with a data
                // object takes this branch.
                if (j.Value<bool>("success") && j["data"] != null)
                {
                    // A data object without "prefix" still falls back to "22". A data value that
                    // is not an object throws, and the catch below handles it.
                    _txtPrefix.Text = j["data"].Value<string>("prefix") ?? "22";
                }
                else
                {
                    _txtPrefix.Text = "22";
                }
            }
            catch
            {
                _txtPrefix.Text = "22";
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var prefix = _txtPrefix.Text.Trim();
            // The trimmed text must be exactly two characters that int.TryParse accepts, such as
            // "22". Anything else is rejected before any request is sent.
            if (prefix.Length != 2 || !int.TryParse(prefix, out _))
            {
                MessageBox.Show("识别码必须是2位数字，例如22", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The body is passed to PutAsync as an already-serialized JSON string, for example
                // {"prefix": "22"}.
                var body = new JObject { { "prefix", prefix } }.ToString();
                var resp = await ApiHelper.PutAsync("/api/weigh-config", body);
                var j = JObject.Parse(resp);
                // When the server reports failure without an "error" field, the null concatenates
                // as empty, so the message ends right after the colon.
                if (j.Value<bool>("success"))
                    MessageBox.Show("保存成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("保存失败：" + j.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
