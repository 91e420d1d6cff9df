/*
 * Edits three cashier settings for the scope chosen in ScopePicker: rounding mode, showing cart
 * points, and forbidding negative stock. On the first Load it sets up the picker and fills the
 * form from the server's merged settings for that scope. It reloads each time the picker switches
 * back to the form. Any key missing from the merged result falls back to the local
 * SystemParamControl value. Saving posts all three keys together, then refreshes the picker's
 * source and status display and resyncs local parameters.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>收银设备——分层配置（全店 / 收银机 / 账号）。
    /// 对所选范围独立配置收银相关开关。</summary>
    public partial class CashierDeviceControl : UserControl
    {
        // 主配置键（用于显示当前有效配置来源）
        private const string MainKey = "rounding_mode";
        /// <summary>
        /// These keys are handed to ScopePicker.SetStatusKeys. They match the keys read in
        /// LoadLayerAsync and written in BtnSave_Click.
        /// </summary>
        private static readonly string[] Keys =
        {
            "rounding_mode",
            "show_cart_points",
            "forbid_negative_stock"
        };
        // 可选的抹零方式
        private static readonly string[] RoundingModes =
            { "none", "round_down_jiao", "round_down_yuan", "round_yuan", "round_jiao", "round_half_yuan" };
        /// <summary>
        /// WPF can raise Loaded more than once, for example when the control is re-added to the
        /// visual tree. This flag keeps picker setup and the ViewChanged subscription from
        /// repeating.
        /// </summary>
        private bool _initialized;

        public CashierDeviceControl()
        {
            InitializeComponent();
            Loaded += CashierDeviceControl_Loaded;
        }

        private async void CashierDeviceControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;

            ScopePicker.SetHint("保存到所选范围后，对该范围内的所有收银机/账号生效；未单独配置的范围自动沿用全店设置。");
            ScopePicker.SetStatusKeys(Keys);
            await ScopePicker.InitializeAsync();
            // When the form becomes visible again, the fields are reloaded for the newly selected
            // scope. Otherwise the form is just collapsed.
            ScopePicker.ViewChanged += async showForm =>
            {
                FormPanel.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
                if (showForm) { await LoadLayerAsync(); UpdateSaveButtonText(); }
            };

            await LoadLayerAsync();
            await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
            UpdateSaveButtonText();
        }

        private void UpdateSaveButtonText()
        {
            BtnSave.Content = "保存";
        }

        /// <summary>加载当前所选层的合并配置</summary>
        private async Task LoadLayerAsync()
        {
            try
            {
                // Called first because the fallback values below read SystemParamControl
                // properties.
                SystemParamControl.EnsureLoaded();
                string json = await ApiHelper.GetAsync(
                    "/api/peripheral/scoped?scope=" + ScopePicker.SelectedScope + "&scopeId=" + ScopePicker.SelectedScopeId, 8000);
                JObject resp = JObject.Parse(json);
                // On an unsuccessful response the controls keep whatever they showed before, and
                // no error is reported. Exceptions are also swallowed by the catch below.
                if (!(resp.Value<bool?>("success") ?? false)) return;

                JObject merged = resp["merged"] as JObject ?? new JObject();
                // 该层未配置时沿用本机参数
                string rm = merged.Value<string>(MainKey) ?? SystemParamControl.RoundingMode;
                // A stored mode that is not in RoundingModes becomes "none". If no combo item
                // carries the resulting tag, the first item is selected.
                if (!Array.Exists(RoundingModes, x => x == rm)) rm = "none";
                foreach (ComboBoxItem c in CmbRoundingMode.Items)
                    if ((c.Tag as string) == rm) { CmbRoundingMode.SelectedItem = c; break; }
                if (CmbRoundingMode.SelectedIndex < 0) CmbRoundingMode.SelectedIndex = 0;

                // Only the string "1" counts as on, so "0" or "true" both give off. If the key is
                // absent, the local setting is used.
                ToggleShowCartPoints.IsChecked = merged["show_cart_points"] != null
                    ? merged.Value<string>("show_cart_points") == "1"
                    : SystemParamControl.ShowCartPoints;
                ToggleNoNegativeStock.IsChecked = merged["forbid_negative_stock"] != null
                    ? merged.Value<string>("forbid_negative_stock") == "1"
                    : SystemParamControl.NoNegativeStock;
            }
            catch { }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnSave.IsEnabled = false;
                BtnSave.Content = "保存中...";

                // With no item selected, "none" is saved.
                string rounding = (CmbRoundingMode.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";
                // All three keys are always sent, so saving writes every setting for the scope
                // even if only one was changed.
                JObject put = new JObject
                {
                    ["scope"] = ScopePicker.SelectedScope,
                    ["scopeId"] = ScopePicker.SelectedScopeId,
                    ["settings"] = new JObject
                    {
                        [MainKey] = rounding,
                        ["show_cart_points"] = ToggleShowCartPoints.IsChecked == true ? "1" : "0",
                        ["forbid_negative_stock"] = ToggleNoNegativeStock.IsChecked == true ? "1" : "0"
                    }
                };
                JObject resp = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", put.ToString()));
                // A missing or false "success" throws with "error", then "message", then a generic
                // text. The catch below shows it as a warning.
                if (!(resp.Value<bool?>("success") ?? false))
                    throw new Exception(resp.Value<string>("error") ?? resp.Value<string>("message") ?? "服务端未确认");

                // 保存后刷新当前有效配置及各范围状态
                await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
                await ScopePicker.RefreshScopeStatusAsync();
                // A failed local sync is ignored, so the save is still reported as successful.
                try { await SystemParamControl.SyncFromServerAsync(); } catch { }
                ModernMessageBox.Show("收银设备设置已保存（" + ScopePicker.SelectedLabel + "生效）！", "提示",
                    ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("保存失败：" + ex.Message + "\n（分层配置保存在服务端，请检查网络或主收银引擎版本后重试）", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
            finally
            {
                // Runs on both the success and the failure path, restoring the button after the
                // "保存中..." state.
                BtnSave.IsEnabled = true;
                UpdateSaveButtonText();
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
