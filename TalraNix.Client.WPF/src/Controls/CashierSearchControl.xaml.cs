/*
 * Loads and saves two cashier search settings for the scope chosen in ScopePicker: which product
 * fields the cashier may search on, and whether matching is fuzzy or exact. On the first Loaded
 * event the picker is configured with the two keys, and then the merged values for the selected
 * scope fill the checkboxes and radio buttons. The form is reloaded whenever the picker's view
 * switches to show it. Saving packs the checked fields into a compact JSON array string and posts
 * it with the mode to /api/peripheral/scoped. It then refreshes the picker's status and resyncs
 * SystemParamControl so the cashier sees the change at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 收银员检索设置：
    ///   cashier_search_fields —— 允许检索的字段；
    ///   cashier_search_mode   —— 检索匹配方式：fuzzy 模糊 / exact 精确（精确匹配）。
    /// 分层分发：保存即推送到所选范围下全部收银机/账号。
    /// </summary>
    public partial class CashierSearchControl : UserControl
    {
        /// <summary>
        /// Set on the first Loaded so that a later Loaded event does not subscribe ViewChanged a
        /// second time or repeat the initial load.
        /// </summary>
        private bool _initialized;

        public CashierSearchControl()
        {
            InitializeComponent();
            Loaded += CashierSearchControl_Loaded;
        }

        private async void CashierSearchControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;

            ScopePicker.SetHint("保存到所选范围后，对该范围内的所有收银机/账号生效；未单独配置的范围自动沿用全店设置。");
            ScopePicker.SetStatusKeys(Keys);
            await ScopePicker.InitializeAsync();
            // A false showForm only collapses the form; the controls keep their last values until
            // the next reload.
            ScopePicker.ViewChanged += async showForm =>
            {
                FormPanel.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
                if (showForm)
                {
                    await LoadLayerAsync();
                    UpdateSaveButtonText();
                }
            };
            // The first load runs even before any ViewChanged, so the form starts filled for the
            // default scope.
            await LoadLayerAsync();
            await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
            UpdateSaveButtonText();
        }

        /// <summary>保存按钮文案。</summary>
        private void UpdateSaveButtonText()
        {
            // Always the same fixed text; it restores the button after the temporary saving text.
            BtnSave.Content = "保存";
        }

        /// <summary>加载所选「范围」的合并值，缺项时取本地值。</summary>
        private async Task LoadLayerAsync()
        {
            try
            {
                // Called first because SearchFields and SearchMode below act as fallbacks when the
                // server's merged object lacks a key.
                SystemParamControl.EnsureLoaded();
                var json = await ApiHelper.GetAsync(
                    $"/api/peripheral/scoped?scope={ScopePicker.SelectedScope}&scopeId={ScopePicker.SelectedScopeId}", 8000);
                var jo = JObject.Parse(json);
                // A response whose success is not true leaves every control as it was.
                if (jo.Value<bool?>("success") != true) return;
                var merged = jo["merged"] as JObject ?? new JObject();
                // A present key is parsed from its stored JSON string; an absent key takes the
                // local field set instead.
                var fields = merged["cashier_search_fields"] != null
                    ? ParseFields(merged.Value<string>("cashier_search_fields"))
                    : new HashSet<string>(SystemParamControl.SearchFields, StringComparer.OrdinalIgnoreCase);
                // An empty set checks all four boxes, so the form never shows nothing searchable.
                if (fields.Count == 0) fields = new HashSet<string>(AllFields, StringComparer.OrdinalIgnoreCase);
                ChkName.IsChecked = fields.Contains("name");
                ChkMnemonic.IsChecked = fields.Contains("mnemonic");
                ChkBarcode.IsChecked = fields.Contains("barcode");
                ChkProductCode.IsChecked = fields.Contains("product_code");
                // Any value other than the exact string "exact" selects fuzzy; the comparison is
                // case-sensitive, so "Exact" shows as fuzzy.
                var mode = merged.Value<string>("cashier_search_mode") ?? SystemParamControl.SearchMode; // < fuzzy | exact >
                var exact = mode == "exact";
                RadioExact.IsChecked = exact;
                RadioFuzzy.IsChecked = !exact;
            }
            catch { /* 网络异常时本地值仍兜底生效 */ }
        }

        /// <summary>解析检索字段 JSON。</summary>
        private static HashSet<string> ParseFields(string json)
        {
            // The set ignores case, but AllFields.Contains below is case-sensitive:
            // '["name","sku"]' yields {name}, while '["Name"]' keeps nothing and falls back to all
            // four.
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(json))
            {
                foreach (var k in AllFields) s.Add(k);
                return s;
            }
            try
            {
                foreach (var t in JArray.Parse(json))
                {
                    var f = t.ToString();
                    if (AllFields.Contains(f)) s.Add(f);
                }
            }
            catch { }
            // Bad JSON, a non-array value, or no known field all end here with every field
            // selected.
            if (s.Count == 0) foreach (var k in AllFields) s.Add(k);
            return s;
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled while the request runs, so a second click cannot post again.
                BtnSave.IsEnabled = false;
                BtnSave.Content = "保存中...";

                var fields = new JArray();
                if (ChkName.IsChecked == true) fields.Add("name");
                if (ChkMnemonic.IsChecked == true) fields.Add("mnemonic");
                if (ChkBarcode.IsChecked == true) fields.Add("barcode");
                if (ChkProductCode.IsChecked == true) fields.Add("product_code");
                // Saving with no box checked stores all four fields, the same rule LoadLayerAsync
                // applies on read.
                if (fields.Count == 0) foreach (var k in AllFields) fields.Add(k);

                // 仅保存检索字段 + 匹配方式
                var body = new JObject
                {
                    ["scope"]   = ScopePicker.SelectedScope,
                    ["scopeId"] = ScopePicker.SelectedScopeId,
                    ["settings"] = new JObject
                    {
                        ["cashier_search_fields"] = fields.ToString(Newtonsoft.Json.Formatting.None),
                        ["cashier_search_mode"]   = RadioExact.IsChecked == true ? "exact" : "fuzzy" // 匹配方式：< fuzzy | exact > 模糊/精确
                    }
                };
                // The field list travels as a string inside settings, for example
                // "[\"name\",\"barcode\"]", which ParseFields reads back on load.
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", body.ToString()));
                // The thrown message prefers the server's error, then its message, then fixed
                // text, and the catch block below shows it.
                if (resp.Value<bool?>("success") != true)
                    throw new Exception(resp.Value<string>("error") ?? resp.Value<string>("message") ?? "服务端未确认");
                // 分发成功：刷新生效来源与范围状态
                await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
                await ScopePicker.RefreshScopeStatusAsync();
                // A failed local sync is ignored; the save is still reported as done.
                try { await SystemParamControl.SyncFromServerAsync(); } catch { } // 立即生效收银台收银员检索字段 / 模式
                ModernMessageBox.Show($"检索设置已保存（{ScopePicker.SelectedLabel}生效）！", "提示",
                    ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("保存失败：" + ex.Message + "\n（分层配置保存在服务端，请检查网络或主收银引擎版本后重试）", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
            finally
            {
                // Runs after both success and failure, so the button is never left disabled.
                BtnSave.IsEnabled = true;
                UpdateSaveButtonText();
            }
        }

        /// <summary>
        /// The keys whose per-scope status the picker shows.
        /// </summary>
        private static readonly string[] Keys = { "cashier_search_fields", "cashier_search_mode" };
        private static readonly string[] AllFields = { "name", "mnemonic", "barcode", "product_code" };

        /// <summary>
        /// Only the mode key is used when asking the picker where the effective value comes from.
        /// </summary>
        private const string MainKey = "cashier_search_mode"; // 生效来源诊断的主键

        /// <summary>
        /// Does nothing; the control has no theme-specific styling.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }
}
