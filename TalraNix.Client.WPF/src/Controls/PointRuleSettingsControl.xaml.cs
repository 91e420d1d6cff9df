/*
 * Reads point-rule settings from the server when the control loads, shows the earn and use modes
 * as radio buttons and their unified values as text, and writes them back on save. LoadAsync fills
 * the controls from a GET response. Save_Click checks the two numeric boxes with TryNum, turns the
 * checked radio buttons back into mode strings and sends everything in a PUT. Load errors go to
 * TxtState and save errors to a message box.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>积分规则设置。</summary>
    public partial class PointRuleSettingsControl : UserControl
    {
        public PointRuleSettingsControl()
        {
            InitializeComponent();
            // The handler is attached in the constructor with no guard, so every Loaded event
            // fetches the settings again.
            Loaded += async (s, e) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                var raw = await ApiHelper.GetAsync("/api/point-rule-settings", 10000);
                var res = JObject.Parse(raw);
                // A missing or false success field counts as failure; the server's error text, or
                // a default message, goes to TxtState and the controls keep their earlier values.
                if (!(res["success"]?.Value<bool>() ?? false))
                {
                    TxtState.Text = res["error"]?.ToString() ?? "读取失败";
                    return;
                }

                var earnMode = res["earnMode"]?.ToString();
                var useMode = res["useMode"]?.ToString();

                RbEarnUnified.IsChecked = earnMode == "unified";
                RbEarnAmount.IsChecked = earnMode == "amount";
                // Any earn mode other than the two known strings, including a missing one, selects
                // the matrix button, so exactly one earn button is checked; use mode follows the
                // same rule.
                RbEarnMatrix.IsChecked = earnMode != "unified" && earnMode != "amount";
                RbUseUnified.IsChecked = useMode == "unified";
                RbUseMatrix.IsChecked = useMode != "unified";

                TxtEarnUnified.Text = FormatNum(res["earnUnified"]);
                TxtUseUnified.Text = FormatNum(res["useUnified"]);
                TxtState.Text = "";
            }
            catch (Exception ex)
            {
                TxtState.Text = ex.Message;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Both boxes must parse before any request is sent.
            if (!TryNum(TxtEarnUnified.Text, out var earnUnified) ||
                !TryNum(TxtUseUnified.Text, out var useUnified))
            {
                MessageBox.Show("统一值要是数字", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // These mode strings match the ones LoadAsync reads; when neither of the other
                // earn buttons is checked, the earn mode is sent as "matrix".
                var req = new JObject
                {
                    ["earnMode"] = RbEarnUnified.IsChecked == true ? "unified" :
                                    RbEarnAmount.IsChecked == true ? "amount" : "matrix",
                    ["earnUnified"] = earnUnified,
                    ["useMode"] = RbUseUnified.IsChecked == true ? "unified" : "matrix",
                    ["useUnified"] = useUnified
                };
                var res = JObject.Parse(await ApiHelper.PutAsync("/api/point-rule-settings", req));
                if (res["success"]?.Value<bool>() ?? false)
                    TxtState.Text = "已保存";
                else
                    MessageBox.Show(res["error"]?.ToString() ?? "保存失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string FormatNum(JToken token)
        {
            if (token == null) return "0";
            // A missing value shows as "0"; present values are written in the current culture,
            // which is the culture TryNum tries first.
            return token.Value<double>().ToString(CultureInfo.CurrentCulture);
        }

        private static bool TryNum(string text, out double value)
        {
            text = (text ?? "").Trim();
            // Blank input is accepted as 0 rather than rejected.
            if (text.Length == 0) { value = 0; return true; }
            // The current culture is tried first and the invariant culture second, so "1.5" still
            // parses as 1.5 under a culture whose decimal separator is a comma.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }
    }
}
