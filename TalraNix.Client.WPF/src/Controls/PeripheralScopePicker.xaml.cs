/*
 * A WPF user control for choosing which configuration layer peripheral settings apply to: the
 * whole shop, a single store or a single account. It also lists the store and account layers that
 * already hold settings. InitializeAsync loads stores and accounts, optionally narrows them to the
 * current user's own account and permitted stores, then reads per-layer counts for the keys given
 * to SetStatusKeys; both lists and both add buttons are rebuilt from those counts. Tab clicks and
 * list actions update the shared current scope, id and label, and ViewChanged tells the host which
 * kind of view is showing. Deleting a layer posts a removal of every status key, then refreshes
 * counts, raises ConfigurationChanged and re-reads the effective source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 外设配置（秤/小票打印机/支付终端）用户级"配置范围"选择：
    /// Tab「全店/门店/账号」+ 已配置层级列表 + 新增下拉 + 尚未单独配置时的父级参考面板。
    /// 各 Tab 同一时刻只显示该层级的内容（全店显示父级参考，门店/账号只显示已配置层）。
    /// 删除只删该范围这一层配置（严格服务端 remove，不影响父级兜底）；删除成功后经 ConfigurationChanged
    /// 回调刷新生效来源，与新增/保存同分支。选择器自身不碰业务状态。
    /// </summary>
    public partial class PeripheralScopePicker : UserControl
    {
        /// <summary>
        /// Store id/name pairs from the server; under restriction only permitted stores remain, and
        /// CanEditSelectedScope checks ids against this list.
        /// </summary>
        private readonly List<KeyValuePair<int, string>> _stores = new List<KeyValuePair<int, string>>();
        private readonly List<KeyValuePair<int, string>> _users = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// Configured-item counts keyed "scope:scopeId", e.g. "store:5"; replaced whole on each
        /// successful status read, so a failed read keeps the previous counts.
        /// </summary>
        private Dictionary<string, int> _counts = new Dictionary<string, int>();
        /// <summary>
        /// Keys whose layers are counted and removed on delete; while null or empty, no status read
        /// happens and a delete sends an empty remove array.
        /// </summary>
        private string[] _statusKeys;
        /// <summary>
        /// Pane currently shown, used by BackToList_Click; unlike _curScope it changes on switching
        /// to a list tab before any layer is entered.
        /// </summary>
        private string _tab = "global";
        /// <summary>
        /// Id of the selected layer; 0 for the global scope.
        /// </summary>
        private int _curScopeId;
        private string _curScope = "global";
        private string _curLabel = "全店（所有门店、所有账号）";
        /// <summary>
        /// Key whose effective source is shown; while empty, a delete skips the source refresh.
        /// </summary>
        private string _mainKey = "";
        /// <summary>
        /// Set while the constructor checks TabGlobal, so Tab_Checked does not run ShowGlobalView
        /// or raise ViewChanged during construction.
        /// </summary>
        private bool _ignoreTabEvents;
        /// <summary>
        /// True while a delete is in flight; blocks a second delete and is exposed as
        /// IsChangingConfiguration.
        /// </summary>
        private bool _deleting;
        /// <summary>
        /// Callback from the latest ShowPickMenu call; each opening of the popup replaces it.
        /// </summary>
        private Action<PickItem> _pickHandler;

        /// <summary>
        /// Row bound to the store and account lists; the edit and delete handlers read it back from
        /// the clicked element's Tag.
        /// </summary>
        public class LayerRow
        {
            public string Scope { get; set; }
            public int ScopeId { get; set; }
            public string Name { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Any scope other than "store" gets the account prefix; e.g. store "A" with Count 3
            /// gives "门店：A（已配置 3 项）".
            /// </summary>
            public string Label => (Scope == "store" ? "门店：" : "账号：") + Name + "（已配置 " + Count + " 项）";
        }

        /// <summary>
        /// Entry in the pick popup; PickItem_Click reads it from the clicked element's Tag.
        /// </summary>
        public class PickItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public PeripheralScopePicker()
        {
            InitializeComponent();
            _ignoreTabEvents = true;
            TabGlobal.IsChecked = true;
            _ignoreTabEvents = false;
        }

        public void SetHint(string text) { TxtHint.Text = text ?? ""; }
        /// <summary>
        /// Replaces any earlier keys; takes effect on the next status read and the next delete.
        /// </summary>
        public void SetStatusKeys(params string[] keys) { _statusKeys = keys; }

        /// <summary>员工配置外设时收窄到自身账号（和门店权限一样不展示他人账号或他店）。</summary>
        public bool RestrictToCurrentUserScopes { get; set; }

        /// <summary>包含删除等服务端写入；成功后重读本页状态。失败必须抛给本组处理。</summary>
        public event Func<Task> ConfigurationChanged;
        /// <summary>删除写入期起止，调用方据此冻结整个配置入口（关闭不得撤销已确认写入）。</summary>
        public event Action ConfigurationBusyChanged;
        public bool IsChangingConfiguration => _deleting;

        /// <summary>
        /// Without restriction every scope is editable; with it, global needs the admin role and a
        /// store or account id must be in the loaded lists, e.g. a non-admin selecting another
        /// account gets false because _users holds only themselves.
        /// </summary>
        public bool CanEditSelectedScope
        {
            get
            {
                if (!RestrictToCurrentUserScopes) return true;
                if (_curScope == "global") return CurrentSession.Role == "admin";
                if (_curScope == "store")
                    return _stores.Any(s => s.Key == _curScopeId);
                return _curScope == "user" && _users.Any(u => u.Key == _curScopeId);
            }
        }

        /// <summary>
        /// Raised with true when a concrete scope is selected (global or an entered layer) and
        /// false when a store or account list is shown.
        /// </summary>
        public event Action<bool> ViewChanged;

        public string SelectedScope => _curScope;
        public int SelectedScopeId => _curScopeId;
        public string SelectedLabel => _curLabel;

        /// <summary>
        /// Lists are cleared and rebuilt empty first so stale rows vanish during loading; a failed
        /// store or account read is swallowed and leaves that list empty.
        /// </summary>
        public async Task InitializeAsync()
        {
            _stores.Clear();
            _users.Clear();
            _counts.Clear();
            RebuildStoreList();
            RebuildUserList();
            // 门店/账号列表拉取
            try
            {
                var r = JToken.Parse(await ApiHelper.GetAsync("/api/stores", 10000));
                // Accepts either an object with a "data" array or a bare array.
                var arr = r["data"] as JArray ?? r as JArray;
                if (arr != null)
                {
                    foreach (var row in arr)
                    {
                        // Rows without a positive id are skipped; a missing name becomes "#id".
                        int id = row.Value<int?>("id") ?? 0;
                        if (id > 0)
                            _stores.Add(new KeyValuePair<int, string>(id, row.Value<string>("name") ?? ("#" + id)));
                    }
                }
            }
            catch { }
            try
            {
                var r = JToken.Parse(await ApiHelper.GetAsync("/api/accounts?includeAdmin=1", 10000));
                var arr = r["data"] as JArray ?? r as JArray;
                if (arr != null)
                {
                    foreach (var row in arr)
                    {
                        int id = row.Value<int?>("id") ?? 0;
                        if (id > 0)
                        {
                            string name = row.Value<string>("displayName");
                            // Falls back from display name to username, then to "#id".
                            if (string.IsNullOrWhiteSpace(name)) name = row.Value<string>("username") ?? ("#" + id);
                            _users.Add(new KeyValuePair<int, string>(id, name));
                        }
                    }
                }
            }
            catch { }
            // 非管理员账号只见自己本人（账号层级）；门店只列已授权门店
            if (RestrictToCurrentUserScopes && CurrentSession.Role != "admin")
            {
                // A non-admin keeps only their own account, added from the session if the server
                // list lacked it.
                _users.RemoveAll(u => u.Key != CurrentSession.UserId);
                if (!_users.Any(u => u.Key == CurrentSession.UserId))
                    _users.Add(new KeyValuePair<int, string>(CurrentSession.UserId, CurrentSession.DisplayName));
                try
                {
                    var pr = JObject.Parse(await ApiHelper.GetAsync("/api/user-store-permissions?userId=" + CurrentSession.UserId, 10000));
                    // The permission read must report success and carry a data array; anything
                    // else lands in the catch, which clears all stores.
                    if (!(pr.Value<bool?>("success") ?? false) || !(pr["data"] is JArray arr))
                        throw new Exception("门店权限读取失败");
                    var allowed = new HashSet<int>(arr.Values<int>());
                    // An empty permission list falls back to the session's own store.
                    if (allowed.Count == 0) allowed.Add(CurrentSession.StoreId);
                    _stores.RemoveAll(s => !allowed.Contains(s.Key));
                }
                catch
                {
                    // 门店权限读取失败时绝不回退全部门店，提示可见
                    _stores.Clear();
                    TxtSource.Text = "门店权限未确认，请重新读取后再配置门店。";
                }
            }
            // The explicit rebuilds after the status read show the loaded lists even when the
            // status read fails or is skipped, since RefreshScopeStatusAsync rebuilds only on
            // success.
            await RefreshScopeStatusAsync();
            RebuildStoreList();
            RebuildUserList();
        }

        /// <summary>
        /// Keys are joined with commas and escaped as one query value; a response without success
        /// leaves counts and lists unchanged.
        /// </summary>
        public async Task RefreshScopeStatusAsync()
        {
            if (_statusKeys == null || _statusKeys.Length == 0) return;
            try
            {
                var r = JObject.Parse(await ApiHelper.GetAsync("/api/peripheral/scopes-status?keys=" + Uri.EscapeDataString(string.Join(",", _statusKeys)), 8000));
                if (!(r.Value<bool?>("success") ?? false)) return;
                var counts = new Dictionary<string, int>();
                var layers = r["layers"] as JArray;
                if (layers != null)
                {
                    foreach (var l in layers)
                        counts[l.Value<string>("scope") + ":" + (l.Value<int?>("scopeId") ?? 0)] = l.Value<int?>("count") ?? 0;
                }
                _counts = counts;
                RebuildStoreList();
                RebuildUserList();
            }
            catch { }
        }

        /// <summary>
        /// Stores the main key before the request, so later deletes refresh this key even if this
        /// read fails; the query uses the session user and store, not the selected scope.
        /// </summary>
        public async Task RefreshEffectiveSourceAsync(string mainKey)
        {
            _mainKey = mainKey ?? "";
            try
            {
                var r = JObject.Parse(await ApiHelper.GetAsync("/api/peripheral/effective?userId=" + CurrentSession.UserId + "&storeId=" + CurrentSession.StoreId, 8000));
                if (!(r.Value<bool?>("success") ?? false)) return;
                // A missing or empty source name for the main key shows the program-default
                // message.
                var sourceName = r["sourceNames"]?[_mainKey]?.ToString();
                TxtSource.Text = string.IsNullOrEmpty(sourceName)
                    ? "当前生效值来自：默认（未配置，按程序默认值）"
                    : "当前生效值来自：" + sourceName;
            }
            catch { }
        }

        private int GetCount(string scope, int id)
        {
            // An absent key counts as 0, meaning that layer is not configured.
            if (!_counts.TryGetValue(scope + ":" + id, out int c)) return 0;
            return c;
        }

        /// <summary>
        /// Only stores with a count above 0 become rows; the rest are what the add menu offers.
        /// E.g. three stores with two configured give two rows and an enabled add button with one
        /// choice.
        /// </summary>
        private void RebuildStoreList()
        {
            var rows = new List<LayerRow>();
            foreach (var s in _stores)
            {
                int c = GetCount("store", s.Key);
                if (c > 0) rows.Add(new LayerRow { Scope = "store", ScopeId = s.Key, Name = s.Value, Count = c });
            }
            ListStore.ItemsSource = rows;
            TxtStoreEmpty.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            int available = _stores.Count(s => GetCount("store", s.Key) == 0);
            BtnAddStore.IsEnabled = available > 0;
            // The tooltip tells "no stores at all" apart from "every store already configured".
            BtnAddStore.ToolTip = _stores.Count == 0 ? "暂无可配置的门店" : available == 0 ? "所有门店均已单独配置" : null;
        }

        /// <summary>
        /// Same rules as RebuildStoreList, applied to accounts.
        /// </summary>
        private void RebuildUserList()
        {
            var rows = new List<LayerRow>();
            foreach (var u in _users)
            {
                int c = GetCount("user", u.Key);
                if (c > 0) rows.Add(new LayerRow { Scope = "user", ScopeId = u.Key, Name = u.Value, Count = c });
            }
            ListUser.ItemsSource = rows;
            TxtUserEmpty.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            int available = _users.Count(u => GetCount("user", u.Key) == 0);
            BtnAddUser.IsEnabled = available > 0;
            BtnAddUser.ToolTip = _users.Count == 0 ? "暂无可配置的账号" : available == 0 ? "所有账号均已单独配置" : null;
        }

        // === 层级（Tab）切换 =================================================

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            if (_ignoreTabEvents) return;
            // The sender is matched by reference against the three tab buttons.
            if (sender == TabGlobal) ShowGlobalView();
            else if (sender == TabStore) ShowListView("store");
            else if (sender == TabUser) ShowListView("user");
        }

        /// <summary>
        /// Resets the selection to global as well as switching panes.
        /// </summary>
        private void ShowGlobalView()
        {
            _tab = "global";
            _curScope = "global";
            _curScopeId = 0;
            _curLabel = "全店（所有门店、所有账号）";
            PaneGlobal.Visibility = Visibility.Visible;
            PaneStore.Visibility = Visibility.Collapsed;
            PaneUser.Visibility = Visibility.Collapsed;
            ViewChanged?.Invoke(true);
        }

        /// <summary>
        /// Leaves _curScope, _curScopeId and _curLabel as they were, and always returns the pane to
        /// list mode rather than edit mode.
        /// </summary>
        private void ShowListView(string scope)
        {
            _tab = scope;
            PaneGlobal.Visibility = Visibility.Collapsed;
            PaneStore.Visibility = scope == "store" ? Visibility.Visible : Visibility.Collapsed;
            PaneUser.Visibility = scope == "user" ? Visibility.Visible : Visibility.Collapsed;
            if (scope == "store")
            {
                StoreListView.Visibility = Visibility.Visible;
                StoreEditView.Visibility = Visibility.Collapsed;
            }
            else
            {
                UserListView.Visibility = Visibility.Visible;
                UserEditView.Visibility = Visibility.Collapsed;
            }
            ViewChanged?.Invoke(false);
        }

        /// <summary>
        /// Selects the layer and opens its edit view; the name is used only for the label.
        /// </summary>
        private void EnterEdit(string scope, int scopeId, string name)
        {
            _tab = scope;
            _curScope = scope;
            _curScopeId = scopeId;
            _curLabel = (scope == "store" ? "门店：" : "账号：") + name;
            if (scope == "store")
            {
                StoreListView.Visibility = Visibility.Collapsed;
                StoreEditView.Visibility = Visibility.Visible;
                TxtStoreEditing.Text = "正在配置：" + _curLabel;
            }
            else
            {
                UserListView.Visibility = Visibility.Collapsed;
                UserEditView.Visibility = Visibility.Visible;
                TxtUserEditing.Text = "正在配置：" + _curLabel;
            }
            ViewChanged?.Invoke(true);
        }

        // === 页面内操作 ======================================================

        private void BackToList_Click(object sender, RoutedEventArgs e) { ShowListView(_tab); }

        private void EditLayer_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.Tag is LayerRow row)) return;
            EnterEdit(row.Scope, row.ScopeId, row.Name);
        }

        /// <summary>
        /// 删除只动该范围层（scope+scopeId）。删除成功后经 ConfigurationChanged（若已接线）
        /// 并按权威接口刷新生效来源。
        /// </summary>
        private async void DeleteLayer_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks without a LayerRow tag and clicks during a running delete.
            if (!((sender as FrameworkElement)?.Tag is LayerRow row)) return;
            if (_deleting) return;
            string label = (row.Scope == "store" ? "门店：" : "账号：") + row.Name;
            var ok = ModernMessageBox.ShowYesNo(
                "确认删除「" + label + "」在本页的单独配置？\n删除后该" + (row.Scope == "store" ? "门店将重新跟随全店设置。" : "账号将重新跟随其默认门店，再跟随全店设置。"),
                "删除确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            if (ok != true) return;
            // Flag, disable and busy event come before the write so the host freezes first;
            // finally undoes them in the same order on success and failure.
            _deleting = true;
            IsEnabled = false;
            ConfigurationBusyChanged?.Invoke();
            // Tells a failure before the server confirmed from a failure while refreshing, which
            // picks the message prefix.
            bool written = false;
            try
            {
                var remove = new JArray();
                // Only the status keys at this scope and id are removed.
                foreach (var k in (_statusKeys ?? new string[0])) remove.Add(k);
                var body = new JObject { ["scope"] = row.Scope, ["scopeId"] = row.ScopeId, ["remove"] = remove };
                var r = JObject.Parse(await ApiHelper.PostAsync("/api/peripheral/scoped", body.ToString()));
                // The error text comes from "error", then "message", then a fixed fallback.
                if (!(r.Value<bool?>("success") ?? false)) throw new Exception(r.Value<string>("error") ?? r.Value<string>("message") ?? "服务端未确认");
                written = true;
                await RefreshScopeStatusAsync();
                // An exception from a handler reaches the catch and is reported as a refresh
                // failure, since written is already true.
                if (ConfigurationChanged != null) await ConfigurationChanged();
                // 即使调用方没有额外注入 ConfigurationChanged，本次删除也必须立刻看到权威生效来源。
                if (!string.IsNullOrEmpty(_mainKey)) await RefreshEffectiveSourceAsync(_mainKey);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show((written ? "已删除，但刷新失败：" : "删除未确认：") + ex.Message + "\n请重新读取核对服务端状态。", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            }
            finally
            {
                _deleting = false;
                IsEnabled = true;
                ConfigurationBusyChanged?.Invoke();
            }
        }

        /// <summary>
        /// Offers only stores with no configured items; picking one only enters edit mode and
        /// writes nothing.
        /// </summary>
        private void AddStore_Click(object sender, RoutedEventArgs e)
        {
            var avail = _stores.Where(sv => GetCount("store", sv.Key) == 0).ToList();
            ShowPickMenu(BtnAddStore, "门店", avail, sv => EnterEdit("store", sv.Key, sv.Value));
        }

        /// <summary>
        /// Same as AddStore_Click for accounts.
        /// </summary>
        private void AddUser_Click(object sender, RoutedEventArgs e)
        {
            var avail = _users.Where(uv => GetCount("user", uv.Key) == 0).ToList();
            ShowPickMenu(BtnAddUser, "账号", avail, uv => EnterEdit("user", uv.Key, uv.Value));
        }

        private void ShowPickMenu(Button anchor, string unit, List<KeyValuePair<int, string>> items, Action<KeyValuePair<int, string>> onPick)
        {
            // An empty list returns without opening the popup and keeps the previous handler.
            if (items.Count == 0) return;
            TxtPickTitle.Text = "选择" + unit + "（仅列出未单独配置的）";
            // Converts the picked entry back to an id/name pair for the caller's callback.
            _pickHandler = item => onPick(new KeyValuePair<int, string>(item.Id, item.Name));
            PickList.ItemsSource = items.Select(kv => new PickItem { Id = kv.Key, Name = kv.Value }).ToList();
            PickPopup.PlacementTarget = anchor;
            PickPopup.IsOpen = true;
        }

        private void PickItem_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.Tag is PickItem item)) return;
            // The popup closes before the handler runs, so the view switch happens with the popup
            // already closed.
            PickPopup.IsOpen = false;
            _pickHandler?.Invoke(item);
        }
    }
}
