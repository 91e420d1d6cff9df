/*
 * Edits the recharge gift rules (a threshold paired with a gift amount) and the discount applied
 * when members pay from their balance. LoadAsync fetches the settings, rebuilds the rule rows as
 * grids created in code, and sets the mode and value while _loading suppresses preview refreshes
 * from change events. BtnSave_Click validates every row and the discount, posts the whole set,
 * then reloads from the server. Status and errors are shown in StatusText rather than in dialogs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberRechargeRuleControl : UserControl
    {
        /// <summary>
        /// True while LoadAsync fills the controls, so DiscountSetting_Changed skips the
        /// intermediate events and the preview is computed once at the end. It is reset in finally
        /// even when loading fails.
        /// </summary>
        private bool _loading;

        public MemberRechargeRuleControl()
        {
            InitializeComponent();
        }

        private async void MemberRechargeRuleControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                _loading = true;
                var result = JObject.Parse(await ApiHelper.GetAsync("/api/member/recharge-rules", 10000));
                // A missing success flag counts as failure, and the message field is preferred
                // over the error field.
                if (!(result.Value<bool?>("success") ?? false))
                {
                    StatusText.Text = "加载失败：" + (result.Value<string>("message") ?? result.Value<string>("error") ?? "");
                    return;
                }

                // A missing data object or rules array yields an empty rule list rather than an
                // exception.
                var data = result["data"] as JObject ?? new JObject();
                RuleRowsPanel.Children.Clear();
                foreach (var r in data["rules"] as JArray ?? new JArray())
                    AddRuleRow(r.Value<double?>("threshold") ?? 0, r.Value<double?>("giftAmount") ?? 0);

                // Any unrecognised mode falls back to none.
                SelectMode(data.Value<string>("balanceDiscountMode") ?? "none");
                TxtDiscountValue.Text = data.Value<string>("balanceDiscountValue") ?? "0";
                UpdateEmptyHint();
                UpdatePreview();
                StatusText.Text = "";
            }
            catch (Exception ex)
            {
                StatusText.Text = "加载失败：" + ex.Message;
            }
            finally
            {
                _loading = false;
            }
        }

        private void BtnAddRule_Click(object sender, RoutedEventArgs e)
        {
            AddRuleRow(0, 0);
            UpdateEmptyHint();
        }

        /// <summary>
        /// Each row's children are ordered as threshold box, gift box, then delete button, and
        /// BtnSave_Click reads the boxes by index 0 and 1, so this order must be kept. Zero values
        /// show an empty box, which is why a newly added row starts blank.
        /// </summary>
        private void AddRuleRow(double threshold, double gift)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var thresholdBox = new TextBox
            {
                Height = 34, Width = 150, FontSize = 14,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = threshold > 0 ? threshold.ToString("0.##") : "",
                ToolTip = "充值金额达到这个数就送"
            };
            var giftBox = new TextBox
            {
                Height = 34, Width = 150, FontSize = 14,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = gift > 0 ? gift.ToString("0.##") : "",
                ToolTip = "达到门槛送多少余额"
            };
            var del = new Button
            {
                Content = "删除", Height = 30, Padding = new Thickness(12, 0, 12, 0), FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            del.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            del.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            // The handler captures this row's grid, so each button removes only its own row and
            // then refreshes the empty hint.
            del.Click += (s, ev) => { RuleRowsPanel.Children.Remove(row); UpdateEmptyHint(); };

            Grid.SetColumn(thresholdBox, 0);
            Grid.SetColumn(giftBox, 1);
            Grid.SetColumn(del, 2);
            row.Children.Add(thresholdBox);
            row.Children.Add(giftBox);
            row.Children.Add(del);

            RuleRowsPanel.Children.Add(row);
        }

        private void UpdateEmptyHint()
        {
            EmptyRuleText.Visibility = RuleRowsPanel.Children.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Index 0 is none, 1 is percent and 2 is fixed. The combo box items must be in this order,
        /// because CurrentMode reads the selected item's Tag back.
        /// </summary>
        private void SelectMode(string mode)
        {
            int index = 0; // none
            if (string.Equals(mode, "percent", StringComparison.OrdinalIgnoreCase)) index = 1;
            else if (string.Equals(mode, "fixed", StringComparison.OrdinalIgnoreCase)) index = 2;
            CmbDiscountMode.SelectedIndex = index;
        }

        private string CurrentMode()
        {
            // No selection or a missing Tag reads as none.
            return (CmbDiscountMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "none";
        }

        private void DiscountSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            string mode = CurrentMode();
            // Text that cannot be parsed leaves value at 0, which leads to the hint message below.
            double.TryParse((TxtDiscountValue.Text ?? "").Trim(), out double value);

            if (mode == "percent")
            {
                DiscountUnitText.Text = "折（95 表示 95 折）";
                TxtDiscountValue.IsEnabled = true;
                // For example, 95 gives pay = 95.00 and a saving of 5.00 on the ¥100 example.
                if (value > 0 && value < 100)
                {
                    double pay = 100 * value / 100;
                    DiscountPreviewText.Text = $"示例：会员用余额付 ¥100.00 → 实扣 ¥{pay:0.00}，优惠 ¥{100 - pay:0.00}（优惠方式记为「余额消费{value:0.##}折」）";
                }
                else
                {
                    DiscountPreviewText.Text = "请填写 1-100 之间的折数，例如 95 表示 95 折。";
                }
            }
            else if (mode == "fixed")
            {
                DiscountUnitText.Text = "元/单";
                TxtDiscountValue.IsEnabled = true;
                if (value > 0)
                {
                    // For example, a value of 5 gives a 5.00 discount and a 95.00 charge. A value
                    // of 150 is capped so the charge shows 0.00 rather than a negative amount.
                    DiscountPreviewText.Text = $"示例：会员用余额付 ¥100.00 → 优惠 ¥{value:0.00}，实扣 ¥{Math.Max(0, 100 - value):0.00}（优惠方式记为「余额消费每单减{value:0.##}元」）";
                }
                else
                {
                    DiscountPreviewText.Text = "请填写每单优惠金额，例如 5 表示每单减 5 元。";
                }
            }
            else
            {
                DiscountUnitText.Text = "";
                // In none mode the value box is disabled, and BtnSave_Click sends 0 regardless of
                // its text.
                TxtDiscountValue.IsEnabled = false;
                DiscountPreviewText.Text = "余额消费不打折：会员用余额付款按原价扣。";
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 校验并收集
            var rules = new JArray();
            // Rows are processed in panel order, and children that are not grids are skipped. A
            // row with both boxes empty is ignored, while the first row with an invalid value
            // stops the save with a message, so nothing is posted.
            foreach (var child in RuleRowsPanel.Children)
            {
                if (!(child is Grid row) || row.Children.Count < 2) continue;
                string th = (row.Children[0] as TextBox)?.Text?.Trim() ?? "";
                string gf = (row.Children[1] as TextBox)?.Text?.Trim() ?? "";
                if (th.Length == 0 && gf.Length == 0) continue; // 空行跳过
                if (!double.TryParse(th, out var threshold) || threshold <= 0)
                {
                    StatusText.Text = "充值门槛要填大于 0 的金额"; return;
                }
                if (!double.TryParse(gf, out var gift) || gift <= 0)
                {
                    StatusText.Text = "赠送金额要填大于 0 的金额"; return;
                }
                // Every saved rule is sent with enabled set to 1.
                rules.Add(new JObject { ["threshold"] = threshold, ["giftAmount"] = gift, ["enabled"] = 1 });
            }

            string mode = CurrentMode();
            double.TryParse((TxtDiscountValue.Text ?? "").Trim(), out double discountValue);
            // Percent must lie in (0, 100], so 95 is accepted while 0 and 120 are rejected.
            // Unparsable text counts as 0 and is rejected in both percent and fixed modes.
            if (mode == "percent" && (discountValue <= 0 || discountValue > 100))
            {
                StatusText.Text = "按比例优惠要填 1-100 之间（95 表示 95 折）"; return;
            }
            if (mode == "fixed" && discountValue <= 0)
            {
                StatusText.Text = "按固定值优惠要填大于 0 的金额"; return;
            }
            if (mode == "none") discountValue = 0;

            try
            {
                // The button is disabled while the request runs to block repeat clicks, and the
                // finally block re-enables it even on failure.
                BtnSave.IsEnabled = false;
                var body = new JObject
                {
                    ["rules"] = rules,
                    ["balanceDiscountMode"] = mode,
                    ["balanceDiscountValue"] = discountValue
                };
                string resp = await ApiHelper.PostAsync("/api/member/recharge-rules", body.ToString(Formatting.None));
                var result = JObject.Parse(resp);
                if (!(result.Value<bool?>("success") ?? false))
                {
                    StatusText.Text = "保存失败：" + (result.Value<string>("message") ?? result.Value<string>("error") ?? "");
                    return;
                }
                // Reloads so the screen shows the stored state. The saved message is written
                // afterwards because a successful LoadAsync clears StatusText.
                await LoadAsync();
                StatusText.Text = "已保存 " + DateTime.Now.ToString("HH:mm:ss");
            }
            catch (Exception ex)
            {
                StatusText.Text = "保存失败：" + ex.Message;
            }
            finally
            {
                BtnSave.IsEnabled = true;
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
