/*
 * Edits two cashier member top-up switches per scope: whether top-up is allowed at all, and
 * whether the store's own members may top up. Each switch is a combo box whose items carry Tag "0"
 * or "1". The load and save flow matches the search settings control: configure ScopePicker on the
 * first Loaded, fill the combos from the server's merged values, fall back to SystemParamControl
 * flags, and post both values to /api/peripheral/scoped.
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
    /// <summary>
    /// 收银台设置：
    ///   cashier_allow_topup       —— 允许收银台会员充值；
    ///   cashier_topup_own_merchant —— 允许本店会员充值。
    /// 按收银机/账号分层（见 PeripheralScopePicker 说明）。
    /// </summary>
    public partial class CashierTopupControl : UserControl
    {
        /// <summary>
        /// Keeps repeated Loaded events from adding the ViewChanged handler again.
        /// </summary>
        private bool _initialized;

        public CashierTopupControl()
        {
            InitializeComponent();
            Loaded += CashierTopupControl_Loaded;
        }

        private async void CashierTopupControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;

            ScopePicker.SetHint("保存到所选范围后，对该范围内的所有收银机/账号生效；未单独配置的范围自动沿用全店设置。");
            ScopePicker.SetStatusKeys(Keys);
            await ScopePicker.InitializeAsync();
            ScopePicker.ViewChanged += async showForm =>
            {
                FormPanel.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
                // This handler does not touch the button text; only a save changes it.
                if (showForm) await LoadLayerAsync();
            };
            await LoadLayerAsync();
            await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
        }

        /// <summary>加载所选「范围」的合并值，缺项时取本地值。</summary>
        private async Task LoadLayerAsync()
        {
            try
            {
                // Must run before AllowTopup and AllowTopupOwnMerchant are read as fallbacks.
                SystemParamControl.EnsureLoaded();
                var json = await ApiHelper.GetAsync(
                    $"/api/peripheral/scoped?scope={ScopePicker.SelectedScope}&scopeId={ScopePicker.SelectedScopeId}", 8000);
                var jo = JObject.Parse(json);
                // If the server does not confirm success, the combos keep whatever they showed
                // before.
                if (jo.Value<bool?>("success") != true) return;
                var merged = jo["merged"] as JObject ?? new JObject();
                // The server value is used as a string when the key exists; otherwise the local
                // bool becomes "1" or "0".
                var allowTopup = merged[MainKey] != null
                    ? merged.Value<string>(MainKey) : (SystemParamControl.AllowTopup ? "1" : "0");
                // Only "0" means off; null, "1", "true" or any other text selects the "1" item.
                SelectValue(CmbAllowTopup, allowTopup == "0" ? "0" : "1");
                var own = merged[OwnMerchantKey] != null
                    ? merged.Value<string>(OwnMerchantKey) : (SystemParamControl.AllowTopupOwnMerchant ? "1" : "0");
                SelectValue(CmbOwnMerchant, own == "0" ? "0" : "1");
            }
            catch { /* 网络异常时本地值仍兜底生效 */ }
        }

        /// <summary>
        /// Also the key passed to the picker for its effective-source check after load and save.
        /// </summary>
        private const string MainKey = "cashier_allow_topup";
        private const string OwnMerchantKey = "cashier_topup_own_merchant";

        /// <summary>按 Tag 值选中下拉。</summary>
        private static void SelectValue(ComboBox cmb, string value)
        {
            // Returns at the first item whose Tag equals the value.
            foreach (ComboBoxItem it in cmb.Items)
                if (it.Tag as string == value) { cmb.SelectedItem = it; return; }
            // With no matching Tag, the first item is selected, whichever value it carries.
            cmb.SelectedIndex = 0;
        }

        /// <summary>所选下拉值（'0'/'1'）。</summary>
        private static string SelectedValue(ComboBox cmb)
            => ((cmb.SelectedItem as ComboBoxItem)?.Tag as string) == "0" ? "0" : "1";

        /// <summary>
        /// Both switches are always sent together, so saving writes the pair to the chosen scope.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled during the request, so one click produces one post.
                BtnSave.IsEnabled = false;
                BtnSave.Content = "保存中...";
                var body = new JObject
                {
                    ["scope"]   = ScopePicker.SelectedScope,
                    ["scopeId"] = ScopePicker.SelectedScopeId,
                    ["settings"] = new JObject
                    {
                        [MainKey]        = SelectedValue(CmbAllowTopup),
                        [OwnMerchantKey] = SelectedValue(CmbOwnMerchant)
                    }
                };
                // SelectedValue sends "1" for any selection that is not Tag "0", including no
                // selection.
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", body.ToString()));
                // A missing or false success becomes an exception, and the catch block shows it as
                // a warning.
                if (resp.Value<bool?>("success") != true)
                    throw new Exception(resp.Value<string>("error") ?? resp.Value<string>("message") ?? "服务端未确认");
                // Refreshed only after the server has confirmed the save.
                await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
                await ScopePicker.RefreshScopeStatusAsync();
                // A failed sync is swallowed; the saved values are still on the server.
                try { await SystemParamControl.SyncFromServerAsync(); } catch { } // 立即生效收银台会员充值开关
                ModernMessageBox.Show($"收银台设置已保存（{ScopePicker.SelectedLabel}生效）！", "提示",
                    ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("保存失败：" + ex.Message + "\n（分层配置保存在服务端，请检查网络或主收银引擎版本后重试）", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
            finally
            {
                BtnSave.IsEnabled = true;
                // Reset to the idle text directly, after success or failure alike.
                BtnSave.Content = "保存";
            }
        }

        /// <summary>
        /// Same strings as the two constants; the picker shows their per-scope status.
        /// </summary>
        private static readonly string[] Keys = { "cashier_allow_topup", "cashier_topup_own_merchant" };

        /// <summary>
        /// Does nothing for either theme.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }
}
