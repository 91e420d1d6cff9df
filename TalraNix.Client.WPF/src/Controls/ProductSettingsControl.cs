/*
 * Builds, in code, a settings panel for the number of digits in the serial-number part of new
 * product codes, with a live preview of the resulting code. The constructor builds the whole UI at
 * once with 5 digits preselected; each time the control is loaded it fetches the saved value from
 * /api/product-settings and selects the matching item. Changing the combo box updates the preview,
 * and the save button posts the chosen digit count back to the same endpoint. Load failures open
 * the error-report dialog, while save results, good or bad, are shown in a message box.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Views;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    public class ProductSettingsControl : UserControl
    {
        private ComboBox _seqDigitsCombo;
        private TextBlock _previewText;
        private Button _saveButton;

        public ProductSettingsControl()
        {
            BuildUi();
            // WPF can raise Loaded each time the control is put back into the visual tree, so
            // every time it is shown again the server value is reloaded and replaces any unsaved
            // choice.
            Loaded += async (s, e) =>
            {
                await LoadSettingsAsync();
                ApplyTheme(MainWindow.CurrentIsDarkMode);
            };
        }

        private void BuildUi()
        {
            Background = new SolidColorBrush(ThemeManager.ColorOf("CardBg"));
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0) };
            var panel = new StackPanel { Margin = new Thickness(24) };

            // 标题
            panel.Children.Add(new TextBlock
            {
                Text = "商品设置",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextPrimary")),
                Margin = new Thickness(0, 0, 0, 20)
            });

            // 商品编码说明
            var generalBorder = CreateSectionBorder();
            var generalPanel = new StackPanel { Margin = new Thickness(16) };
            generalPanel.Children.Add(new TextBlock
            {
                Text = "商品编码规则",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            });
            generalPanel.Children.Add(new TextBlock
            {
                Text = "类别编码：固定 2 位数字（00-99），同一上级下唯一，在商品类别管理中维护。",
                FontSize = 13,
                Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextSecondary")),
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            });
            generalPanel.Children.Add(new TextBlock
            {
                Text = "商品编码：一级类别编码(2位) + 流水号，同一级类别内从 00001 起自动递增。",
                FontSize = 13,
                Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextSecondary")),
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            });
            generalPanel.Children.Add(new TextBlock
            {
                Text = "商品编码在新增商品时自动生成，创建后不可修改；子分类下的商品使用其一级祖先类别的编码作为前缀。",
                FontSize = 13,
                Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextSecondary")),
                TextWrapping = TextWrapping.Wrap
            });
            generalBorder.Child = generalPanel;
            panel.Children.Add(generalBorder);

            // 流水号位数设置
            var seqBorder = CreateSectionBorder();
            var seqPanel = new StackPanel { Margin = new Thickness(16) };
            seqPanel.Children.Add(new TextBlock
            {
                Text = "流水号位数",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // Each item's Tag holds the digit count as an int, and GetSelectedDigits and
            // LoadSettingsAsync read that Tag, not the displayed text.
            _seqDigitsCombo = new ComboBox
            {
                FontSize = 14,
                Width = 200,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Digit counts 3 through 8 are offered, so index 0 is 3 and index 2 is 5.
            for (int i = 3; i <= 8; i++)
            {
                _seqDigitsCombo.Items.Add(new ComboBoxItem { Content = $"{i} 位", Tag = i });
            }
            // The handler below is attached after this line, so this initial selection does not
            // trigger UpdatePreview; the UpdatePreview call at the end of BuildUi fills the
            // preview instead.
            _seqDigitsCombo.SelectedIndex = 2; // 默认 5 位
            _seqDigitsCombo.SelectionChanged += (s, e) => UpdatePreview();
            seqPanel.Children.Add(_seqDigitsCombo);

            _previewText = new TextBlock
            {
                Text = "",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
                Margin = new Thickness(0, 0, 0, 8)
            };
            seqPanel.Children.Add(_previewText);

            seqPanel.Children.Add(new TextBlock
            {
                Text = "说明：修改位数只影响之后新增的商品，已有商品编码保持不变（新旧编码可共存）。",
                FontSize = 12,
                Foreground = new SolidColorBrush(ThemeManager.ColorOf("TextSecondary")),
                TextWrapping = TextWrapping.Wrap
            });

            seqBorder.Child = seqPanel;
            panel.Children.Add(seqBorder);

            // 保存按鈕
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
            _saveButton = new Button
            {
                Content = "保存设置",
                Width = 120,
                Height = 36,
                FontSize = 14,
                Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            _saveButton.Click += async (s, e) => await SaveSettingsAsync();
            btnPanel.Children.Add(_saveButton);
            panel.Children.Add(btnPanel);

            scroll.Content = panel;
            Content = scroll;

            // Fills the preview for the preselected 5 digits before any server value arrives.
            UpdatePreview();
        }

        /// <summary>
        /// Gives each section its own bordered card with rounded corners, so the general section
        /// and the serial-number section are built the same way.
        /// </summary>
        private Border CreateSectionBorder()
        {
            return new Border
            {
                Background = ThemeManager.Brush("CardBg"),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 16),
                BorderBrush = new SolidColorBrush(ThemeManager.ColorOf("Border")),
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Falls back to 5 when nothing is selected or the selected item has no int Tag.
        /// </summary>
        private int GetSelectedDigits()
        {
            if (_seqDigitsCombo.SelectedItem is ComboBoxItem item && item.Tag is int d) return d;
            return 5;
        }

        private void UpdatePreview()
        {
            // Returns early if the preview text block does not exist yet.
            if (_previewText == null) return;
            int digits = GetSelectedDigits();
            // The "D" format pads with leading zeros to the chosen width: with 5 digits, 1 becomes
            // "00001" and the preview reads "01 + 00001 → 0100001", where 01 is a sample category
            // prefix.
            var seqExample = (1).ToString($"D{digits}");
            _previewText.Text = $"编码预览：01 + {seqExample} → 01{seqExample}";
        }

        private async Task LoadSettingsAsync()
        {
            try
            {
                var response = await ApiHelper.GetAsync("/api/product-settings", 10000);
                var json = JObject.Parse(response);
                if (json["success"]?.Value<bool>() == true)
                {
                    // A missing data object or seqDigits field falls back to 5; a value outside
                    // 3–8 matches no item, so the loop leaves the current selection unchanged.
                    int seqDigits = json["data"]?["seqDigits"]?.Value<int?>() ?? 5;
                    // 选中匹配的 ComboBoxItem
                    for (int i = 0; i < _seqDigitsCombo.Items.Count; i++)
                    {
                        if (_seqDigitsCombo.Items[i] is ComboBoxItem item && item.Tag is int tagVal && tagVal == seqDigits)
                        {
                            _seqDigitsCombo.SelectedIndex = i;
                            break;
                        }
                    }
                    UpdatePreview();
                }
                else
                {
                    // A reply whose success flag is not true is reported through the same dialog
                    // as a thrown error, with the server's error text wrapped in an exception, or
                    // a default message when there is none.
                    ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败",
                        new Exception(json["error"]?.ToString() ?? "未知错误"));
                }
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        private async Task SaveSettingsAsync()
        {
            try
            {
                // The button stays disabled while the request is pending so it cannot be sent
                // twice; the finally block turns it back on after success, failure or an
                // exception.
                _saveButton.IsEnabled = false;
                // The request body carries only the selected digit count, under the name
                // seqDigits.
                var req = new { seqDigits = GetSelectedDigits() };
                var response = await ApiHelper.PostAsync("/api/product-settings", req);
                var json = JObject.Parse(response);
                // Success is judged only by the success flag in the reply; anything else is shown
                // as a save failure, with the server's error text or a default message.
                if (json["success"]?.Value<bool>() == true)
                {
                    ModernMessageBox.Show("商品设置已保存成功", "提示", ModernMessageBox.MsgBoxType.Info, null);
                }
                else
                {
                    ModernMessageBox.Show("保存失败: " + (json["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Info, null);
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("保存失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Info, null);
            }
            finally
            {
                _saveButton.IsEnabled = true;
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
