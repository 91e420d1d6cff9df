/*
 * Edits the cashier product-display settings for whichever scope ScopePicker has selected: stock
 * and barcode visibility, weighed-only or all products, hidden categories, and product order. On
 * first load it initializes the picker and reads the merged settings for that scope from
 * /api/peripheral/scoped to fill the form. For any key the response lacks, it uses the
 * SystemParamControl value. Showing the picker's form view reloads the form. Saving posts all five
 * keys as strings to the same endpoint, then refreshes the picker's status and the local
 * SystemParamControl copy.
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
    /// 收银机商品显示设置：按所选范围从服务端读取并保存。
    /// </summary>
    public partial class CashierDisplayControl : UserControl
    {
        /// <summary>
        /// Setting keys handed to ScopePicker for its per-scope status; the same five keys are
        /// written back on save.
        /// </summary>
        private static readonly string[] Keys = { "cashier_show_stock", "cashier_show_barcode", "cashier_product_scope", "cashier_category_hidden", "cashier_product_order" };
        /// <summary>
        /// Key whose effective source ScopePicker is asked to show after the first load and after
        /// each save.
        /// </summary>
        private const string MainKey = "cashier_show_stock";
        private bool _initialized;

        public CashierDisplayControl() { InitializeComponent(); Loaded += CashierDisplayControl_Loaded; }

        private async void CashierDisplayControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree; the flag
            // keeps setup and the ViewChanged subscription to one run, so the handler is never
            // attached twice.
            if (_initialized) return;
            _initialized = true;
            ScopePicker.SetHint("保存到所选范围后，对该范围内的所有收银机/账号生效；未单独配置的范围自动沿用全店设置。");
            ScopePicker.SetStatusKeys(Keys);
            // Awaited before the first load because LoadLayerAsync builds its query from the
            // picker's SelectedScope and SelectedScopeId.
            await ScopePicker.InitializeAsync();
            ScopePicker.ViewChanged += async v => {
                // A false view flag hides the form and skips the reload; a true one refills the
                // form for the newly selected scope.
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
            // Any failure (network, bad JSON, tree load) is swallowed, and a reply without success
            // true returns early; either way the controls keep the values they already showed.
            try
            {
                SystemParamControl.EnsureLoaded();
                var body = await ApiHelper.GetAsync("/api/peripheral/scoped?scope=" + ScopePicker.SelectedScope + "&scopeId=" + ScopePicker.SelectedScopeId, 8000);
                var o = JObject.Parse(body); if (!(o.Value<bool?>("success") == true)) return;
                // A missing or non-object merged field becomes an empty object, so every key below
                // falls back to SystemParamControl.
                var merged = o["merged"] as JObject ?? new JObject();

                // A present key counts as on only when its value is exactly "1"; "0" or any other
                // string turns the toggle off rather than falling back.
                ToggleShowStock.IsChecked = merged[MainKey] != null ? merged.Value<string>(MainKey) == "1" : SystemParamControl.ShowStock;
                ToggleShowBarcode.IsChecked = merged["cashier_show_barcode"] != null ? merged.Value<string>("cashier_show_barcode") == "1" : SystemParamControl.ShowBarcode;
                string scope = merged.Value<string>("cashier_product_scope") ?? SystemParamControl.ProductScope;
                // Only "weigh_only" selects the weighed-products radio; every other value,
                // including unknown ones, selects All.
                RadioScopeWeigh.IsChecked = (scope == "weigh_only");
                RadioScopeAll.IsChecked = (scope != "weigh_only");
                // A present but empty or unparsable hidden list yields no hidden categories, not
                // the SystemParamControl list.
                IEnumerable<int> hidden = merged["cashier_category_hidden"] != null ? ParseIds(merged.Value<string>("cashier_category_hidden")) : SystemParamControl.HiddenCategoryIds;
                SelectProductOrder(merged.Value<string>("cashier_product_order") ?? SystemParamControl.ProductOrder);
                await CatTree.LoadAsync(hidden);
            }
            catch { }
        }

        /// <summary>
        /// Matches the order against each ComboBoxItem's Tag as a string. Null or empty becomes
        /// "default", and an order that matches no item selects the first entry.
        /// </summary>
        private void SelectProductOrder(string order)
        {
            if (String.IsNullOrEmpty(order)) order = "default";
            foreach (var obj in CmbProductOrder.Items)
            {
                var item = obj as ComboBoxItem;
                if (item != null && (item.Tag?.ToString() ?? "") == order)
                { CmbProductOrder.SelectedItem = item; return; }
            }
            CmbProductOrder.SelectedIndex = 0;
        }

        private static IEnumerable<int> ParseIds(string json)
        {
            var list = new List<int>();
            if (!String.IsNullOrWhiteSpace(json))
            {
                // Tokens that are not integers are skipped, so [3,"x",7] gives 3 and 7; text that
                // is not a JSON array yields an empty list.
                try { foreach (JToken t in JArray.Parse(json)) { int id; if (Int32.TryParse(t.ToString(), out id)) list.Add(id); } } catch { }
            }
            return list;
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnSave.IsEnabled = false; BtnSave.Content = "保存中...";
                var hidden = new JArray();
                // Ids are sorted ascending and stored as a compact JSON string, so hidden ids 7
                // and 3 are saved as "[3,7]".
                foreach (int id in CatTree.GetHiddenIds().OrderBy(x => x)) hidden.Add(id);
                var payload = new JObject
                {
                    { "scope", ScopePicker.SelectedScope },
                    { "scopeId", ScopePicker.SelectedScopeId },
                    { "settings", new JObject
                        {
                            { MainKey, ToggleShowStock.IsChecked == true ? "1" : "0" },
                            { "cashier_show_barcode", ToggleShowBarcode.IsChecked == true ? "1" : "0" },
                            { "cashier_product_scope", RadioScopeWeigh.IsChecked == true ? "weigh_only" : "all" },
                            { "cashier_category_hidden", hidden.ToString(Newtonsoft.Json.Formatting.None) },
                            { "cashier_product_order", (CmbProductOrder.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "default" }
                        } }
                };
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", payload.ToString()));
                // A reply without success true becomes an exception carrying the server's error,
                // then message, then a fixed text, so it reaches the same warning box as network
                // failures.
                if (!(resp.Value<bool?>("success") == true))
                    throw new Exception(resp.Value<string>("error") ?? resp.Value<string>("message") ?? "服务端未确认");
                await ScopePicker.RefreshEffectiveSourceAsync(MainKey);
                await ScopePicker.RefreshScopeStatusAsync();
                // A failed local resync is ignored so the user still sees the save as successful,
                // since the server has already accepted it.
                try { await SystemParamControl.SyncFromServerAsync(); } catch { }
                ModernMessageBox.Show("商品显示设置已保存（" + ScopePicker.SelectedLabel + "生效）！", "提示",
                    ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
            }
            catch (Exception ex) { ModernMessageBox.Show("保存失败：" + ex.Message + "\n（分层配置保存在服务端，请检查网络或主收银引擎版本后重试）", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); }
            finally { BtnSave.IsEnabled = true; UpdateSaveButtonText(); }
        }

        public void ApplyTheme(bool isDark) { }
    }
}
