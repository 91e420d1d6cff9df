/*
 * Edits which member fields the cashier searches (name, phone, card number, member code) and
 * whether matching is exact or fuzzy, for the scope chosen in ScopePicker. Setup runs once on
 * Loaded, and the form reloads whenever the picker's form view is shown. Loading reads merged
 * settings from /api/peripheral/scoped, using SystemParamControl values as the fallback. Saving
 * posts the field list as a JSON string plus the mode, then refreshes the picker and the local
 * parameters. Both load and save make sure at least one search field is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 收银机-会员设置：检索字段 + 匹配方式，按所选范围从服务端读取并保存。
    /// </summary>
    public partial class CashierMemberControl : UserControl
    {
        private static readonly string[] Keys = { "cashier_member_fields", "cashier_member_mode" };
        /// <summary>
        /// Whitelist of field names: parsing drops anything else, and the full list is the default
        /// whenever no field would remain.
        /// </summary>
        private static readonly string[] AllFields = { "name", "phone", "cardNo", "memberCode" };
        private const string MainKey = "cashier_member_mode";
        private bool _initialized;

        public CashierMemberControl() { InitializeComponent(); Loaded += CashierMemberControl_Loaded; }

        private async void CashierMemberControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Guards against repeated Loaded events so the picker is set up and ViewChanged
            // subscribed only once.
            if (_initialized) return;
            _initialized = true;
            ScopePicker.SetHint("保存到所选范围后，对该范围内的所有收银机/账号生效；未单独配置的范围自动沿用全店设置。");
            ScopePicker.SetStatusKeys(Keys);
            await ScopePicker.InitializeAsync();
            ScopePicker.ViewChanged += async v => {
                FormPanel.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                if (v) { await LoadLayerAsync(); UpdateSaveButtonText(); }
            };
            await LoadLayerAsync();
            await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
            UpdateSaveButtonText();
        }

        private void UpdateSaveButtonText()
        {
            BtnSave.Content = "保存";
        }

        private async System.Threading.Tasks.Task LoadLayerAsync()
        {
            try
            {
                SystemParamControl.EnsureLoaded();
                var body = await ApiHelper.GetAsync("/api/peripheral/scoped?scope=" + ScopePicker.SelectedScope + "&scopeId=" + ScopePicker.SelectedScopeId, 8000);
                var o = JObject.Parse(body); if (!(o.Value<bool?>("success") == true)) return;
                var merged = o["merged"] as JObject ?? new JObject();
                // A present key is parsed with ParseFields; a missing key copies
                // SystemParamControl.MemberFields into a case-insensitive set.
                var fields = merged["cashier_member_fields"] != null ? ParseFields(merged.Value<string>("cashier_member_fields")) : new HashSet<string>(SystemParamControl.MemberFields, StringComparer.OrdinalIgnoreCase);
                // ParseFields never returns an empty set, so this covers an empty fallback list;
                // with nothing configured, all four boxes are ticked.
                if (fields.Count == 0) fields = new HashSet<string>(AllFields, StringComparer.OrdinalIgnoreCase);
                ChkName.IsChecked = fields.Contains("name");
                ChkPhone.IsChecked = fields.Contains("phone");
                ChkCardNo.IsChecked = fields.Contains("cardNo");
                ChkMemberCode.IsChecked = fields.Contains("memberCode");
                string mode = merged.Value<string>(MainKey) ?? SystemParamControl.MemberMode;
                // Only the exact string "exact" selects exact matching; null, "fuzzy" or any
                // unknown value selects fuzzy.
                bool exact = (mode == "exact");
                RadioExact.IsChecked = exact;
                RadioFuzzy.IsChecked = !exact;
            }
            catch { }
        }

        /// <summary>
        /// Returns the whitelisted names found in a JSON array string, defaulting to all four
        /// fields when the input is blank, malformed or has no known name. The whitelist check is
        /// case-sensitive, so ["phone","Phone","email"] gives only phone, while ["email"] gives all
        /// four.
        /// </summary>
        private static HashSet<string> ParseFields(string json)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrWhiteSpace(json)) { foreach (var f in AllFields) set.Add(f); return set; }
            try { foreach (JToken t in JArray.Parse(json)) { string s = t.ToString(); if (AllFields.Contains(s)) set.Add(s); } } catch { }
            if (set.Count == 0) { foreach (var f in AllFields) set.Add(f); }
            return set;
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnSave.IsEnabled = false; BtnSave.Content = "保存中...";
                var fields = new JArray();
                if (ChkName.IsChecked == true) fields.Add("name");
                if (ChkPhone.IsChecked == true) fields.Add("phone");
                if (ChkCardNo.IsChecked == true) fields.Add("cardNo");
                if (ChkMemberCode.IsChecked == true) fields.Add("memberCode");
                // Saving with every box cleared stores all four fields, so the search list is
                // never empty; ticked fields keep the fixed order name, phone, cardNo, memberCode.
                if (fields.Count == 0) { foreach (var f in AllFields) fields.Add(f); }
                var payload = new JObject
                {
                    { "scope", ScopePicker.SelectedScope },
                    { "scopeId", ScopePicker.SelectedScopeId },
                    { "settings", new JObject
                        {
                            { "cashier_member_fields", fields.ToString(Newtonsoft.Json.Formatting.None) },
                            { MainKey, RadioExact.IsChecked == true ? "exact" : "fuzzy" }
                        } }
                };
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", payload.ToString()));
                // Non-success replies become exceptions carrying error, then message, then a fixed
                // text, and are shown in the same warning box as transport failures.
                if (!(resp.Value<bool?>("success") == true))
                    throw new Exception(resp.Value<string>("error") ?? resp.Value<string>("message") ?? "服务端未确认");
                await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
                await ScopePicker.RefreshScopeStatusAsync();
                // A failed local resync is ignored because the server has already accepted the
                // settings.
                try { await SystemParamControl.SyncFromServerAsync(); } catch { }
                ModernMessageBox.Show("会员设置已保存（" + ScopePicker.SelectedLabel + "生效）！", "提示",
                    ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
            }
            catch (Exception ex) { ModernMessageBox.Show("保存失败：" + ex.Message + "\n（分层配置保存在服务端，请检查网络或主收银引擎版本后重试）", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); }
            finally { BtnSave.IsEnabled = true; UpdateSaveButtonText(); }
        }

        public void ApplyTheme(bool isDark) { }
    }
}
