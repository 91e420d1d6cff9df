/*
 * Lets the user choose which cart display fields (price, product info, points) apply at a
 * configuration scope picked in a scope picker, and previews the choice on fixed sample items.
 * Loading goes Loaded, then Reload, then picker initialisation, then LoadLayer, which GETs the
 * scoped settings and ticks the checkboxes from the merged value. Save POSTs the checked keys, or
 * null to drop the layer, then reloads. Every load, view change, unload and save shares the
 * _loadId counter, and async results carrying an older id are discarded. Busy flags feed
 * UpdateActions, which enables or disables the controls.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Shared.Retail;
using TalraNix.Client.WPF.Views;
namespace TalraNix.Client.WPF.Controls {
public class CashierCartControl : UserControl {
    /// <summary>
    /// Generation counter: loads, view changes and unloads increment it, and each async path
    /// captures its value so it can tell when a newer operation has replaced it.
    /// </summary>
    private int _loadId;
    /// <summary>
    /// _ready means the layer was read and the checkboxes filled; _layerRead only means the server
    /// confirmed the read; _initialized means the scope picker finished initialising for this load.
    /// </summary>
    private bool _ready, _initialized, _saving, _reloading, _layerRead;
    /// <summary>
    /// Recomputes every enabled state. Editing needs edit rights and a visible view, but Reload
    /// only needs the control loaded and idle. During a save, b is false, so the picker is disabled
    /// too.
    /// </summary>
    private void UpdateActions() {
        bool v = IsLoaded && _viewActive && _scope.CanEditSelectedScope;
        bool b = !_saving && !_reloading && !_scope.IsChangingConfiguration;
        _save.IsEnabled = _ready && b && v; _reset.IsEnabled = _layerRead && b && v;
        _reload.IsEnabled = IsLoaded && b; _scope.IsEnabled = b;
        foreach (var c in _checks.Values) c.IsEnabled = _ready && b && v;
    }
    private readonly PeripheralScopePicker _scope = new PeripheralScopePicker();
    private readonly StackPanel _form = new StackPanel();
    private readonly StackPanel _preview = new StackPanel();
    private readonly Dictionary<string, CheckBox> _checks = new Dictionary<string, CheckBox>();
    private readonly Button _save = new Button { Content = "保存", MinWidth = 90, Margin = new Thickness(0, 12, 8, 0) };
    private readonly Button _reset = new Button { Content = "恢复继承", Margin = new Thickness(0, 12, 8, 0) };
    private readonly TextBlock _note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private bool _viewActive = true;
    private readonly Button _reload = new Button { Content = "重新读取", Margin = new Thickness(0, 12, 8, 0) };
    public CashierCartControl() {
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = "购物车设置", FontSize = 22, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(_scope); panel.Children.Add(_note); panel.Children.Add(_form);
        _form.Children.Add(new TextBlock { Text = "价格组全不选时保留原来的价格行。空商品字段自动略过；积分以服务端确认为准，不影响实际收款。", TextWrapping = TextWrapping.Wrap });
        string[] titles = { "价格与优惠", "商品信息", "积分" };
        // Half-open index ranges into CartDisplay.Labels and Keys: indices 0–5 form the first
        // group, 6–14 the second and 15–16 the third, so 17 entries are used.
        int[][] groups = { new[] { 0, 6 }, new[] { 6, 15 }, new[] { 15, 17 } };
        for (int g = 0; g < 3; g++) {
            _form.Children.Add(new TextBlock { Text = titles[g], FontSize = 16, Margin = new Thickness(0, 14, 0, 8) });
            var wp = new WrapPanel(); _form.Children.Add(wp);
            for (int i = groups[g][0]; i < groups[g][1]; i++) {
                var cb = new CheckBox { Content = CartDisplay.Labels[i], Margin = new Thickness(0, 4, 20, 8) };
                _checks[CartDisplay.Keys[i]] = cb;
                // Any toggle rebuilds the whole preview from the current checkbox set.
                cb.Checked += (s, e) => Preview(); cb.Unchecked += (s, e) => Preview();
                wp.Children.Add(cb);
            }
        }
        _form.Children.Add(new TextBlock { Text = "固定样例预览（含包装、小数数量及不积分提示）", Margin = new Thickness(0, 12, 0, 8) });
        _form.Children.Add(_preview);
        var actions = new WrapPanel(); actions.Children.Add(_save); actions.Children.Add(_reset); _form.Children.Add(actions);
        panel.Children.Add(_reload);
        _reload.Click += async (s, e) => await Reload();
        _scope.RestrictToCurrentUserScopes = true;
        _scope.ConfigurationChanged += async () => await SystemParamControl.SyncFromServerAsync();
        // A busy picker blocks saving and reloading, so button states are re-evaluated whenever
        // that changes.
        _scope.ConfigurationBusyChanged += UpdateActions;
        _save.Click += async (s, e) => await Save(false);
        _reset.Click += async (s, e) => await Save(true);
        _scope.SetStatusKeys(new[] { "cashier_cart_fields" });
        _scope.SetHint("账号 > 门店 > 全局。管理员可配置全部范围；普通账号可配置本人和已授权门店。未选择积分字段时保留旧版整单积分开关。");
        // Switching view invalidates any pending load. A new load starts only when no save or
        // reload is running, because those paths reload on their own.
        _scope.ViewChanged += async visible => {
            _viewActive = visible; _loadId++; _ready = _layerRead = false; UpdateActions();
            _form.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible && !_saving && !_reloading) await LoadLayer();
        };
        // _initialized is cleared on Unloaded, so showing the control again triggers a full
        // Reload.
        Loaded += async (s, e) => { if (!_initialized) await Reload(); };
        Unloaded += (s, e) => { _loadId++; _ready = _layerRead = false; _initialized = false; UpdateActions(); };
        Preview(); UpdateActions();
    }
    private async Task Reload() {
        if (_saving || _reloading || _scope.IsChangingConfiguration || !IsLoaded) return;
        _reloading = true; _ready = _layerRead = false; _initialized = false; int id = ++_loadId; UpdateActions(); _note.Text = "读取中…";
        try {
            await _scope.InitializeAsync();
            // An unload or a newer load during initialisation bumps _loadId, so this run stops
            // without touching state.
            if (id != _loadId || !IsLoaded) return;
            _initialized = true;
            if (_viewActive) await LoadLayer();
            // LoadLayer catches its own errors, so the effective source is refreshed even when the
            // layer read failed.
            if (IsLoaded) await _scope.RefreshEffectiveSourceAsync("cashier_cart_fields");
        } catch (Exception ex) {
            if (id == _loadId) _note.Text = "读取失败：" + ex.Message + "，请重新读取。";
        } finally {
            _reloading = false; UpdateActions();
            // If this run was replaced before initialising and the control is still loaded, it
            // retries. After a successful LoadLayer the id differs too, but _initialized is true,
            // so no retry happens.
            if (!_initialized && IsLoaded && id != _loadId) await Reload();
        }
    }
    /// <summary>
    /// Only boxes that are explicitly checked count; unchecked and indeterminate ones are left out.
    /// </summary>
    private HashSet<string> Fields() { return new HashSet<string>(_checks.Where(p => p.Value.IsChecked == true).Select(p => p.Key)); }
    private void Preview() {
        _preview.Children.Clear();
        foreach (var item in CartDisplay.Samples()) {
            var lines = CartDisplay.Build(item, Fields());
            _preview.Children.Add(new TextBlock {
                Text = item.Name + " ×" + item.Quantity + "\n" + lines.Price + (lines.Info.Length > 0 ? "\n" + lines.Info : "") + (lines.Points.Length > 0 ? "\n" + lines.Points : ""),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12)
            });
        }
    }
    private async Task LoadLayer() {
        // Takes a fresh id, which makes results from any earlier load stale.
        int id = ++_loadId; _ready = _layerRead = false; UpdateActions(); _note.Text = "读取中…";
        try {
            var r = JObject.Parse(await ApiHelper.GetAsync("/api/peripheral/scoped?scope=" + _scope.SelectedScope + "&scopeId=" + _scope.SelectedScopeId, 10000));
            if (id != _loadId || !IsLoaded) return;
            // The result counts only with success true and a merged object; otherwise the server's
            // error text, or a fallback, becomes the exception message.
            if (r.Value<bool?>("success") != true || !(r["merged"] is JObject)) throw new Exception(r.Value<string>("error") ?? "读取未确认");
            // Set before parsing so that reset stays available if parsing fails; the catch message
            // then suggests reset.
            _layerRead = true;
            // A missing value is read as an empty list, so every box ends up unchecked.
            var f = CartDisplay.Parse(r["merged"].Value<string>("cashier_cart_fields") ?? "[]", true);
            foreach (var p in _checks) p.Value.IsChecked = f.Contains(p.Key);
            var source = r["sourceNames"]?.Value<string>("cashier_cart_fields") ?? "程序默认";
            _note.Text = "本层显示值来自：" + source + (_scope.SelectedScope == "user" ? "（继承账号默认门店；实际收银继承当前门店）" : "");
            _ready = true; UpdateActions();
        } catch (Exception ex) {
            if (id == _loadId) _note.Text = "读取失败：" + ex.Message + (_layerRead ? "。可恢复继承，或升级客户端后重新读取。" : "。请重新读取后重试。");
        } finally { if (id == _loadId) UpdateActions(); }
    }
    private async Task Save(bool reset) {
        // Reset needs only a confirmed read, but a save needs the checkboxes loaded as well.
        if ((reset ? !_layerRead : !_ready) || _saving || _reloading || _scope.IsChangingConfiguration || !IsLoaded || !_viewActive || !_scope.CanEditSelectedScope) return;
        if (reset && ModernMessageBox.ShowYesNo("确认删除本层购物车配置并恢复继承？", "确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
        // Scope values are captured before any await so the write targets the scope shown at click
        // time.
        string scope = _scope.SelectedScope; int scopeId = _scope.SelectedScopeId; int id = _loadId;
        // written separates a failed server write from a failed refresh afterwards.
        _saving = true; UpdateActions(); _scope.IsEnabled = false; bool written = false;
        try {
            // Reset sends null for the field; a save sends the checked keys as a normalised JSON
            // array string.
            var body = new JObject { ["scope"] = scope, ["scopeId"] = scopeId, ["settings"] = new JObject { ["cashier_cart_fields"] = reset ? JValue.CreateNull() : new JValue(CartDisplay.Normalize(new JArray(Fields()).ToString())) } };
            var r = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", body.ToString()));
            if (r.Value<bool?>("success") != true) throw new Exception(r.Value<string>("error") ?? "保存未确认");
            written = true;
            await SystemParamControl.SyncFromServerAsync(); await _scope.RefreshScopeStatusAsync(); await _scope.RefreshEffectiveSourceAsync("cashier_cart_fields");
            // LoadLayer increments _loadId itself; the saved mark is appended only if the reread
            // succeeded.
            if (id == _loadId) { await LoadLayer(); _note.Text = _ready ? _note.Text + "；已保存" : "服务端已保存，但回读失败，请重新读取核对。"; }
        } catch (Exception ex) {
            if (id == _loadId) { _ready = _layerRead = false; _note.Text = (written ? "已保存，但刷新失败：" : "保存未确认：") + ex.Message + "，请重新读取核对。"; }
        } finally { _saving = false; UpdateActions(); if (!_initialized && IsLoaded) await Reload(); }
    }
    public void ApplyTheme(bool isDark) { }
}
}
