/*
 * Builds, entirely in code, a settings page for two options that apply only to this machine:
 * starting the client at Windows sign-in, and the rounding mode used at checkout. The constructor
 * builds the controls first and then fills them from SystemParamControl. The _loadingLocal flag
 * keeps that fill from writing auto-start back. The auto-start toggle writes its setting as soon
 * as it changes. The rounding choice is written only when the save button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 零售设置（本机）页面。
    ///
    /// 本页只保留本机项：
    ///   - 开机自动启动
    ///   - 抹零功能（结算时的抹零方式）
    ///
    /// 商品卡片上的库存 / 条码 / 排序三个开关已迁至「零售 → 收银界面 → 商品显示」。
    /// </summary>
    public class RetailConfigControl : UserControl
    {
        private ToggleButton _tglAutoStart;
        private ComboBox _cmbRounding;
        private Button _btnSaveLocal;
        /// <summary>
        /// True only while LoadLocalSettings assigns stored values. TglAutoStart_Changed checks it
        /// so that setting IsChecked from saved state does not call SetAutoStart again.
        /// </summary>
        private bool _loadingLocal;

        public RetailConfigControl()
        {
            // Must come before LoadLocalSettings, which reads _tglAutoStart and _cmbRounding and
            // would hit null fields otherwise.
            InitializeUI();
            LoadLocalSettings();
        }

        #region UI 构建

        private void InitializeUI()
        {
            var mainGrid = new StackPanel { Margin = new Thickness(30) };
            mainGrid.Children.Add(new TextBlock
            {
                Text = "零售设置",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 25)
            });

            var notice = new TextBlock
            {
                Text = "说明：收银台扫描框已升级为统一输入框，扫码枪过机与键盘手动录入共用，不再弹出 F4 检索选择窗口。\n" +
                       "手动录入的检索字段（名称/助记码/条码/商品编码）与模糊/精确方式，请在「零售 → 收银界面 → 检索设置」中按门店/账号配置。",
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                Margin = new Thickness(0, 0, 0, 24),
                TextWrapping = TextWrapping.Wrap
            };
            mainGrid.Children.Add(notice);

            // ==================== 收银台设置块 ====================

            var divider1 = new System.Windows.Controls.Border { Height = 1, Margin = new Thickness(0, 28, 0, 28) };
            // A resource reference looks up the Divider key dynamically, so the line's colour
            // follows a later replacement of that resource.
            divider1.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Divider");
            mainGrid.Children.Add(divider1);

            mainGrid.Children.Add(new TextBlock
            {
                Text = "收银台设置（本机）",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            });
            mainGrid.Children.Add(new TextBlock
            {
                Text = "以下设置仅作用于本台收银机（保存在本机），换一台机器需要重新设置。",
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });

            mainGrid.Children.Add(new TextBlock
            {
                Text = "商品卡片上的「实时显示商品库存 / 显示商品条码 / 商品排序」已统一到「零售 → 收银界面 → 商品显示」，可在那里按全店/门店/账号三档设置；本页只保留本机项。",
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                Margin = new Thickness(24, 0, 0, 14),
                TextWrapping = TextWrapping.Wrap
            });

            // A star column for the label and an auto column for the control push the toggle to
            // the right edge. The rounding row below uses the same layout.
            var autoStartGrid = new Grid { Margin = new Thickness(24, 0, 0, 12) };
            autoStartGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            autoStartGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var autoStartLabel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            autoStartLabel.Children.Add(new TextBlock
            {
                Text = "开机自动启动",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            autoStartLabel.Children.Add(new TextBlock
            {
                Text = "登录 Windows 后自动启动本收银客户端（本机生效）",
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                Margin = new Thickness(0, 2, 0, 0)
            });
            autoStartGrid.Children.Add(autoStartLabel);

            _tglAutoStart = new ToggleButton
            {
                Width = 92,
                Height = 30,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Both events go to one handler, which reads IsChecked itself rather than relying on
            // which event fired.
            _tglAutoStart.Checked += TglAutoStart_Changed;
            _tglAutoStart.Unchecked += TglAutoStart_Changed;
            Grid.SetColumn(_tglAutoStart, 1);
            autoStartGrid.Children.Add(_tglAutoStart);
            mainGrid.Children.Add(autoStartGrid);

            var roundingGrid = new Grid { Margin = new Thickness(24, 0, 0, 10) };
            roundingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            roundingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var roundingLabel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            roundingLabel.Children.Add(new TextBlock
            {
                Text = "抹零功能",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            roundingLabel.Children.Add(new TextBlock
            {
                Text = "结算时的抹零方式",
                FontSize = 12,
                Foreground = ThemeManager.Brush("TextSecondary"),
                Margin = new Thickness(0, 2, 0, 0)
            });
            roundingGrid.Children.Add(roundingLabel);

            _cmbRounding = new ComboBox
            {
                Width = 240,
                Height = 30,
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The Tag string is the value that is compared and saved, and Content is only the
            // visible text. For example, choosing "抹掉元以下的金额" saves "round_down_yuan".
            _cmbRounding.Items.Add(new ComboBoxItem { Tag = "none", Content = "实款实收（默认）" });
            _cmbRounding.Items.Add(new ComboBoxItem { Tag = "round_down_jiao", Content = "抹掉角以下的金额" });
            _cmbRounding.Items.Add(new ComboBoxItem { Tag = "round_down_yuan", Content = "抹掉元以下的金额" });
            _cmbRounding.Items.Add(new ComboBoxItem { Tag = "round_yuan", Content = "元以下的金额四舍五入" });
            _cmbRounding.Items.Add(new ComboBoxItem { Tag = "round_jiao", Content = "角以下的金额四舍五入" });
            _cmbRounding.Items.Add(new ComboBoxItem { Tag = "round_half_yuan", Content = "四舍五入到五角" });
            // The first item ("none") is selected before loading, so the box is never empty even
            // if no stored mode matches.
            _cmbRounding.SelectedIndex = 0;
            Grid.SetColumn(_cmbRounding, 1);
            roundingGrid.Children.Add(_cmbRounding);
            mainGrid.Children.Add(roundingGrid);

            // This colour is fixed rather than taken from ThemeManager, so the button keeps it in
            // every theme.
            _btnSaveLocal = new Button
            {
                Content = "保存收银台设置",
                Height = 36,
                FontSize = 14,
                Padding = new Thickness(20, 0, 20, 0),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6")),
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(24, 6, 0, 0)
            };
            _btnSaveLocal.Click += BtnSaveLocal_Click;
            mainGrid.Children.Add(_btnSaveLocal);

            Content = mainGrid;
        }

        #endregion

        #region 数据加载

        private void LoadLocalSettings()
        {
            // Set before any assignment. The finally block clears it even if EnsureLoaded or a
            // getter throws, so later user clicks still reach SetAutoStart.
            _loadingLocal = true;
            try
            {
                // Called before IsAutoStartEnabled and RoundingMode are read, so both reads come
                // after it.
                SystemParamControl.EnsureLoaded();

                _tglAutoStart.IsChecked = SystemParamControl.IsAutoStartEnabled();
                // Needed even though the handler also sets the label. IsChecked starts false, so
                // if the stored value is also false no Unchecked event fires, and without this
                // line the toggle would show no text.
                _tglAutoStart.Content = _tglAutoStart.IsChecked.GetValueOrDefault() ? "已开启" : "已关闭";

                // Linear search by Tag, where the first match wins. If RoundingMode is null or an
                // unknown string, nothing matches and the selection made in InitializeUI stays.
                foreach (ComboBoxItem item in _cmbRounding.Items)
                {
                    if (item.Tag as string == SystemParamControl.RoundingMode)
                    {
                        _cmbRounding.SelectedItem = item;
                        break;
                    }
                }
                // Falls back to the first item ("none") if the selection is ever empty at this
                // point.
                if (_cmbRounding.SelectedIndex < 0)
                {
                    _cmbRounding.SelectedIndex = 0;
                }
            }
            finally
            {
                _loadingLocal = false;
            }
        }

        private void TglAutoStart_Changed(object sender, RoutedEventArgs e)
        {
            // The label is refreshed before the _loadingLocal check, so it also tracks values set
            // during loading.
            if (_tglAutoStart != null)
            {
                _tglAutoStart.Content = _tglAutoStart.IsChecked.GetValueOrDefault() ? "已开启" : "已关闭";
            }
            if (_loadingLocal)
            {
                // 首次 Load / 程序化回写时不改开机自启
                return;
            }
            try
            {
                // Runs only for user-driven changes. An exception is shown as a warning owned by
                // the window that contains this control.
                SystemParamControl.SetAutoStart(_tglAutoStart.IsChecked.GetValueOrDefault());
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("设置开机自启失败：" + ex.Message, "提示",
                    ModernMessageBox.MsgBoxType.Warning,
                    Window.GetWindow(this));
            }
        }

        #endregion

        #region 收银台本地设置保存

        private void BtnSaveLocal_Click(object sender, RoutedEventArgs e)
        {
            // 显示库存/条码/检索方式 三项由「零售 → 收银界面 → 商品显示/检索设置」页直接保存，
            // 本页只管抹零方式，ShowStock 保持原值。
            bool showStock = SystemParamControl.ShowStock;
            // A missing selection or a non-string Tag falls back to "none".
            string mode = (_cmbRounding.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";

            // SaveSettings reports success as a bool and the reason for failure through the out
            // parameter. These message boxes pass a null owner, unlike the auto-start warning.
            if (SystemParamControl.SaveSettings(showStock, mode, out string error))
            {
                ModernMessageBox.Show("收银台设置已保存（本机）", "提示",
                    ModernMessageBox.MsgBoxType.Success, null);
            }
            else
            {
                ModernMessageBox.Show("保存失败：" + error, "错误",
                    ModernMessageBox.MsgBoxType.Error, null);
            }
        }

        #endregion

        /// <summary>
        /// Has no body, so calling it changes nothing. Colours on this page come from ThemeManager
        /// brushes at build time and from the Divider resource reference.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }
}
