/*
 * Lists the payment methods the checkout uses and edits them at one of three layers (global,
 * store, account) chosen in ScopePicker. LoadMethods combines the effective method list with the
 * scoped settings overlay, folds all scan-pay channel rows into a single row, adds a virtual
 * special-balance row, and then lets ApplyLayerVisibility decide which row buttons each layer
 * shows. The toggle handlers go through ApplyToggleAsync and SaveToggleAsync. At the global layer
 * these write the payment-method endpoints, and at other layers they write scoped setting keys
 * through SaveScopedKeysAsync; either way the list is reloaded afterwards. _scope and _scopeId are
 * refreshed on every LoadMethods, and every save path reads them, so writes target the layer that
 * was last loaded. Adding a method and configuring scan-pay merchant data per store happen in
 * separate tabs opened on the hosting MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PaymentMethodControl : UserControl
    {
        /// <summary>
        /// Resolves a themed brush by resource key, trying this control's resource lookup first and
        /// then the application's; the resource must be a SolidColorBrush for the cast to succeed.
        /// </summary>
        private SolidColorBrush ThemeBrush(string key)
            => (SolidColorBrush)(FindResource(key) ?? Application.Current.FindResource(key));
        /// <summary>
        /// Bound to MethodGrid once in the constructor; LoadMethods clears and refills this same
        /// instance so the binding never has to be reset.
        /// </summary>
        private readonly ObservableCollection<PaymentMethodItem> _methods = new ObservableCollection<PaymentMethodItem>();
        /// <summary>
        /// Loaded can fire again whenever the control re-enters the visual tree; this flag makes
        /// the picker setup and the ViewChanged subscription happen once, while later Loaded events
        /// only reload the list.
        /// </summary>
        private bool _pickerReady;
        /// <summary>
        /// 三层配置（全局/门店/账号）全部读 /api/payment-methods，
        /// 与收银实际生效一致。
        /// </summary>
        private string _scope = "global";
        /// <summary>
        /// Stays 0 at the global layer; a store or account id is appended to queries only when it
        /// is greater than 0.
        /// </summary>
        private int _scopeId = 0;

        public PaymentMethodControl()
        {
            InitializeComponent();
            // The grid is bound to the collection before any data arrives, so rows appear as
            // LoadMethods adds them.
            MethodGrid.ItemsSource = _methods;
        }

        private async void PaymentMethodControl_Loaded(object sender, RoutedEventArgs e)
        {
            // On a repeat Loaded only the list is refreshed; any exception is swallowed here
            // because LoadMethods already reports its own failures in a message box.
            if (_pickerReady)
            {
                try { await LoadMethods(); } catch { }
                return;
            }
            _pickerReady = true;
            // The hint explains that checkout visibility, default max amount and highlight can be
            // set per layer and that stores or accounts without their own setting inherit the
            // store-wide value.
            ScopePicker.SetHint("「收银显示」「默认最大额」「高亮」支持按 全局 / 门店 / 账号 分级设置；未单独配置的门店/账号自动沿用全店设置。");
            // The key list tells the picker which scoped settings to count when it shows which
            // layers have their own configuration.
            ScopePicker.SetStatusKeys(PayMethodScopeKeys);
            // Initialization must finish before LoadMethods reads SelectedScope and
            // SelectedScopeId, otherwise the first load would fall back to the global layer.
            await ScopePicker.InitializeAsync();
            // When the picker switches between its summary view and the form, the grid and tip
            // follow showForm, and the add button appears only for the global layer; the list is
            // reloaded only when the form becomes visible so that the new layer's values are
            // shown.
            ScopePicker.ViewChanged += async showForm =>
            {
                TipText.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
                MethodGrid.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
                BtnAddMethod.Visibility = showForm && ScopePicker.SelectedScope == "global" ? Visibility.Visible : Visibility.Collapsed;
                if (showForm) await LoadMethods();
            };
            await LoadMethods();
        }

        /// <summary>外部调用后刷新付款方式列表</summary>
        public async void ReloadData()
        {
            // async void so outside callers can fire and forget; failures are swallowed because
            // LoadMethods shows its own error dialog.
            try { await LoadMethods(); } catch { }
        }

        private async Task LoadMethods()
        {
            // Captures the picker's layer at load time; the save and restore methods later send
            // these fields, not the picker's live values.
            _scope = ScopePicker?.SelectedScope ?? "global";
            _scopeId = ScopePicker?.SelectedScopeId ?? 0;

            try
            {
                // 收银实际生效的付款方式清单
                string methodsQuery = "/api/payment-methods";
                // Example: scope "store" with id 5 gives "/api/payment-methods?storeId=5"; the
                // global layer, or an id of 0, sends no parameter and gets the store-wide list.
                if (_scope == "store" && _scopeId > 0)
                    methodsQuery += "?storeId=" + _scopeId;
                else if (_scope == "user" && _scopeId > 0)
                    methodsQuery += "?userId=" + _scopeId;
                var methodsResp = await ApiHelper.GetAsync(methodsQuery);
                var methodsData = Newtonsoft.Json.Linq.JObject.Parse(methodsResp);
                // A response without a "data" array yields an empty list, so only the virtual
                // special-balance row is shown.
                var arr = methodsData["data"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();

                // The scoped layer supplies "merged" values with their "sources" for the
                // special-balance row and "data" for the scan highlight; if it fails it comes back
                // as an empty object and those values fall back to their defaults.
                var scopedLayer = await LoadScopedLayerAsync();
                var merged = scopedLayer["merged"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
                var mergedSources = scopedLayer["sources"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();

                // The list is rebuilt from scratch each time, so row objects from an earlier load
                // are discarded and any reference kept by a button handler becomes stale after a
                // reload.
                _methods.Clear();
                // scanItem is the single merged scan-pay row; the first scan channel creates it
                // and later channels fold into it.
                bool scanAdded = false;
                PaymentMethodItem scanItem = null;

                foreach (Newtonsoft.Json.Linq.JToken m in arr)
                {
                    string code = m.Value<string>("code") ?? "";
                    // An explicit boolean "enabled" wins; otherwise a numeric "status" is used
                    // with 0 meaning off, and a row with neither counts as enabled. Example:
                    // {"status":0} gives false.
                    bool enabled = m.Value<bool?>("enabled") ?? (m.Value<int?>("status") ?? 1) != 0;
                    // Only an exact 1 opens the drawer; a missing value or any other number means
                    // no drawer.
                    bool cash = (m.Value<int?>("openCashDrawer") ?? 0) == 1;
                    bool autoMax = m.Value<bool?>("autoMax") ?? false;
                    bool highlight = m.Value<bool?>("highlight") ?? false;
                    // The *From fields name the layer that supplied each value; "default" means no
                    // layer set it, which ApplyLayerVisibility treats as not configured here.
                    string enabledFrom = m.Value<string>("enabledFrom") ?? "default";
                    string autoMaxFrom = m.Value<string>("autoMaxFrom") ?? "default";
                    string highlightFrom = m.Value<string>("highlightFrom") ?? "default";
                    // Points are granted unless the server sends 0 explicitly.
                    bool give = (m.Value<int?>("givePoints") ?? 1) != 0;
                    bool isDefault = (m.Value<int?>("isDefault") ?? 0) != 0;

                    if (PaymentMethodNames.IsScanPayCode(code))
                    {
                        // 收银只出一个「扫码付款」：按锚点分组 → 任一通道开着即开，
                        // 高亮 = 任一开启。
                        int sid = ApiHelper.SafeGetInt(m, "id");
                        // The first scan channel seen becomes the anchor whose id is used for
                        // single-record writes such as the cash drawer, auto max and setting the
                        // default.
                        if (!scanAdded)
                        {
                            // Id stays 0 so ApplyLayerVisibility hides the move buttons for this
                            // row; the real record ids are tracked in ScanPayIds.
                            scanItem = new PaymentMethodItem
                            {
                                Id = 0,
                                Name = "扫码付款",
                                Code = "scan",
                                IsSystem = true,
                                IsScanPay = true,
                                Enabled = enabled,
                                AutoMax = autoMax,
                                Highlight = highlight,
                                EnabledFrom = enabledFrom,
                                AutoMaxFrom = autoMaxFrom,
                                HighlightFrom = highlightFrom,
                                OpenCashDrawer = cash,
                                ScanPayAnchorId = ApiHelper.SafeGetInt(m, "id"),
                                GivePoints = give,
                                IsDefault = isDefault,
                                SortOrder = m.Value<int?>("sortOrder") ?? 0
                            };
                            scanItem.ScanPayIds.Add(sid);
                            _methods.Add(scanItem);
                            scanAdded = true;
                        }
                        else if (scanItem != null)
                        {
                            // Later channels are OR-merged for enabled, auto max, highlight,
                            // drawer and default. Example: channel A disabled and channel B
                            // enabled gives an enabled row.
                            scanItem.ScanPayIds.Add(sid);
                            if (enabled) scanItem.Enabled = true;
                            if (autoMax) scanItem.AutoMax = true;
                            if (highlight) scanItem.Highlight = true;
                            if (cash) scanItem.OpenCashDrawer = true;
                            // Give-points is AND-merged instead: one channel with points off turns
                            // the merged row off.
                            if (!give) scanItem.GivePoints = false;
                            if (isDefault) scanItem.IsDefault = true;
                            // If any field of this channel came from the current layer,
                            // HighlightFrom is marked with the layer, so hasDown in
                            // ApplyLayerVisibility sees the scan row as configured here.
                            if (enabledFrom == _scope || highlightFrom == _scope || autoMaxFrom == _scope) scanItem.HighlightFrom = _scope;
                        }
                        // Scan channels never get rows of their own; they are represented only by
                        // the merged row.
                        continue;
                    }

                    // A non-scan method maps one record to one row, with its real record id, so it
                    // can be moved, deleted and toggled by id.
                    _methods.Add(new PaymentMethodItem
                    {
                        Id = ApiHelper.SafeGetInt(m, "id"),
                        Name = m.Value<string>("name") ?? "",
                        Code = code,
                        IsSystem = m.Value<bool>("isSystem"),
                        Enabled = enabled,
                        AutoMax = autoMax,
                        Highlight = highlight,
                        EnabledFrom = enabledFrom,
                        AutoMaxFrom = autoMaxFrom,
                        HighlightFrom = highlightFrom,
                        OpenCashDrawer = cash,
                        GivePoints = give,
                        IsDefault = isDefault,
                        SortOrder = m.Value<int?>("sortOrder") ?? 0
                    });
                }

                // 扫码付款高亮单独注入（全局+门店可设）
                var full = scopedLayer["data"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
                // The scoped "pm_scan_highlight" value, when present, replaces the OR-merged
                // highlight, and the row is marked as set at the current layer.
                if (scanItem != null && full["pm_scan_highlight"] != null)
                {
                    scanItem.Highlight = FlagOf(full["pm_scan_highlight"], scanItem.Highlight);
                    scanItem.HighlightFrom = _scope;
                }

                // 专项余额虚拟行（带三层生效标签）
                var special = new PaymentMethodItem
                {
                    Id = 0,
                    Name = "专项余额",
                    Code = "special_balance",
                    IsSystem = true,
                    Enabled = FlagOf(merged["pm_special_balance_enabled"], true),
                    AutoMax = FlagOf(merged["pm_special_balance_auto_max"], false),
                    Highlight = FlagOf(merged["pm_special_balance_highlight"], false),
                    EnabledFrom = SourceOf(mergedSources, "pm_special_balance_enabled"),
                    AutoMaxFrom = SourceOf(mergedSources, "pm_special_balance_auto_max"),
                    HighlightFrom = SourceOf(mergedSources, "pm_special_balance_highlight")
                };
                // The copy to a List is made only so FindIndex can be used; the index still refers
                // to positions in _methods.
                int pointsIdx = _methods.ToList<PaymentMethodItem>().FindIndex(x => x.Code == "points");
                if (pointsIdx >= 0)
                {
                    // The special-balance row sits right after the points row when one exists;
                    // otherwise it goes to the end of the list.
                    _methods.Insert(pointsIdx + 1, special);
                }
                else
                {
                    _methods.Add(special);
                }

                // Visibility has to be applied after the full list is built, because it depends on
                // each row's Id and *From values and on the captured _scope.
                ApplyLayerVisibility();
            }
            catch (Exception ex)
            {
                // Any parse or network failure leaves whatever rows were already added before the
                // exception and reports the message.
                MessageBox.Show("加载付款方式失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task<Newtonsoft.Json.Linq.JObject> LoadScopedLayerAsync()
        {
            try
            {
                // Example: store 5 gives "/api/peripheral/scoped?scope=store&scopeId=5"; the
                // global layer omits scopeId.
                string query = "/api/peripheral/scoped?scope=" + _scope + (_scope == "global" ? "" : "&scopeId=" + _scopeId);
                var resp = await ApiHelper.GetAsync(query);
                return Newtonsoft.Json.Linq.JObject.Parse(resp);
            }
            catch { return new Newtonsoft.Json.Linq.JObject(); }
        }

        /// <summary>
        /// Reads a setting that may be stored as a string, number or boolean. Example: "1", "true"
        /// or "TRUE" give true; "0" or "yes" give false; null, a JSON null or an empty string give
        /// the fallback.
        /// </summary>
        private static bool FlagOf(Newtonsoft.Json.Linq.JToken token, bool fallback)
        {
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            string s = token.ToString();
            if (s.Length == 0) return fallback;
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A key missing from sources returns "default", which matches the value LoadMethods uses
        /// for method rows that report no source.
        /// </summary>
        private static string SourceOf(Newtonsoft.Json.Linq.JObject sources, string key)
        {
            var tok = sources[key];
            return tok?.ToString() ?? "default";
        }

        /// <summary>
        /// 按当前层切换行内操作：全局层显示排序、开钱箱、赠分、默认与添加；
        /// 门店/账号层隐藏这些操作，只显示来源标签（本层已配 / 继承全店）和「恢复继承」按钮。
        /// </summary>
        private void ApplyLayerVisibility()
        {
            // Runs after every load, so the add button follows the loaded layer even when the
            // picker's ViewChanged handler set it differently.
            bool isGlobal = _scope == "global";
            BtnAddMethod.Visibility = isGlobal ? Visibility.Visible : Visibility.Collapsed;
            foreach (PaymentMethodItem m in _methods)
            {
                // Move buttons require a real record id, so they stay hidden for the merged scan
                // row and the virtual special-balance row, which both have Id 0.
                m.ShowMove = (isGlobal && m.Id > 0) ? Visibility.Visible : Visibility.Collapsed;
                m.ShowDrawer = isGlobal ? Visibility.Visible : Visibility.Collapsed;
                // Points and default can be edited for real records and for the scan row, which
                // writes through its channel ids; the special-balance row cannot.
                bool canEditPoints = m.Id > 0 || m.IsScanPay;
                m.ShowGivePoints = (isGlobal && canEditPoints) ? Visibility.Visible : Visibility.Collapsed;
                m.ShowDefault = (isGlobal && canEditPoints) ? Visibility.Visible : Visibility.Collapsed;
                m.ShowGlobalToggle = (isGlobal && !m.IsMemberChannel) ? Visibility.Visible : Visibility.Collapsed;
                // hasDown is true when at least one of the row's values came from the current
                // store or account layer rather than from being inherited.
                bool hasDown = !isGlobal && (m.EnabledFrom == _scope || m.AutoMaxFrom == _scope || m.HighlightFrom == _scope);
                // Below the global layer, member-channel rows and the scan row always show a
                // source label; other rows show one only when this layer has its own value.
                if (!isGlobal && (m.IsMemberChannel || m.IsScanPay || hasDown))
                {
                    m.ShowSourceLabel = Visibility.Visible;
                    m.SourceLabel = hasDown
                        ? (_scope == "store" ? "本店已配" : "本账号已配")
                        : "继承全店";
                    // Restoring inheritance is offered only where this layer has its own value,
                    // because otherwise there is nothing to remove.
                    m.CanRestore = hasDown ? Visibility.Visible : Visibility.Collapsed;
                    continue;
                }
                // Rows that fall through here show neither a label nor a restore button.
                m.ShowSourceLabel = Visibility.Collapsed;
                m.CanRestore = Visibility.Collapsed;
            }
        }

        // 添加付款方式
        private void BtnAddMethod_Click(object sender, RoutedEventArgs e)
        {
            // The form opens as a tab of MainWindow; when hosted elsewhere the click does nothing.
            MainWindow mainWin = Window.GetWindow(this) as MainWindow;
            if (mainWin == null) return;

            var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Left };

            panel.Children.Add(new TextBlock { Text = "名称", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 0, 0, 4) });
            var txtName = new TextBox { FontSize = 14, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(txtName);

            panel.Children.Add(new TextBlock { Text = "排序", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 0, 0, 4) });
            // The suggested sort order is 10 above the current highest. Example: highest 30 gives
            // 40; an empty list gives 10.
            var txtSort = new TextBox { Text = ((_methods.Count > 0 ? _methods.Max(m => m.SortOrder) : 0) + 10).ToString(), FontSize = 14, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 16) };
            panel.Children.Add(txtSort);

            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

            var btnCancel = new Button
            {
                Content = "取消", Width = 90, Height = 40, FontSize = 14,
                Background = ThemeBrush("SubtleBg"), Foreground = ThemeBrush("TextPrimary"), BorderThickness = new Thickness(0)
            };
            // Cancel closes the tab by the same key that OpenCustomTab uses below.
            btnCancel.Click += (s, ev) => mainWin.CloseCustomTab("payment_method_add");

            var btnSave = new Button
            {
                Content = "保存", Width = 90, Height = 40, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 12, 0), Background = ThemeBrush("Accent"), Foreground = Brushes.White, BorderThickness = new Thickness(0)
            };
            btnSave.Click += async (s, ev) =>
            {
                // A blank or whitespace-only name is rejected before any request is sent.
                string name = txtName.Text.Trim();
                int sortOrder = 0;
                // Non-numeric input leaves sortOrder at 0 instead of blocking the save.
                int.TryParse(txtSort.Text, out sortOrder);
                if (string.IsNullOrEmpty(name)) { MessageBox.Show("名称不能为空"); return; }

                try
                {
                    var body = new Newtonsoft.Json.Linq.JObject { ["name"] = name, ["sortOrder"] = sortOrder };
                    var resp = await ApiHelper.PostAsync("/api/payment-methods", body.ToString());
                    var data = Newtonsoft.Json.Linq.JObject.Parse(resp);
                    if (data.Value<bool>("success"))
                    {
                        // The list is reloaded and the shared name cache refreshed before the tab
                        // closes, so the new method appears here and at checkout.
                        await LoadMethods();
                        await PaymentMethodNames.RefreshAsync();
                        mainWin.CloseCustomTab("payment_method_add");
                    }
                    else
                    {
                        MessageBox.Show(data.Value<string>("message") ?? "添加失败");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("添加失败：" + ex.Message);
                }
            };

            // Save is added first so it sits left of Cancel in the right-aligned row.
            btns.Children.Add(btnSave);
            btns.Children.Add(btnCancel);
            panel.Children.Add(btns);

            var card = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 520, Child = panel
            };
            // Resource references, not fixed brushes, so the card follows theme switches while it
            // is open.
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Border");
            mainWin.OpenCustomTab("payment_method_add", "添加付款方式", card, "retail");
        }

        // 扫码付款通道配置（收银端始终统一显示「扫码付款」，不论背后是哪家通道）
        private async void BtnConfigScanPay_Click(object sender, RoutedEventArgs e)
        {
            // async void wrapper for a click event; the dialog method handles its own errors.
            await ShowScanPayConfigDialogAsync();
        }

        private async System.Threading.Tasks.Task ShowScanPayConfigDialogAsync()
        {
            // 门店可选
            bool loading = false;
            // loading blocks re-entry while a store's config is being fetched; a scope or store
            // change during that time sets reloadPending and is replayed once the fetch ends.
            bool reloadPending = false;
            // If the store fetch fails the list stays empty, and then the specific-store scope
            // cannot pass the store check on save.
            var stores = new List<StoreOption>();
            try
            {
                var resp = await ApiHelper.GetAsync("/api/stores");
                var list = StorePermissionHelper.ParseAndFilter(resp, "all", false);
                foreach (var item in list)
                    stores.Add(new StoreOption { Id = ApiHelper.SafeGetInt(item, "id"), Name = item.Value<string>("name") ?? "门店" + ApiHelper.SafeGetInt(item, "id") });
            }
            catch { }

            // The host window is checked after the stores request, so that request also runs when
            // there is no MainWindow.
            MainWindow mainWin = Window.GetWindow(this) as MainWindow;
            if (mainWin == null) return;

            var panel = new DockPanel { Margin = new Thickness(24) };

            var header = new TextBlock { Text = "扫码付款", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = ThemeBrush("TextPrimary"), Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);

            var tip = new TextBlock { Text = "不论易宝、随行付还是拉卡拉，收银都显示「扫码付款」。可先配所有门店通用，再按门店覆盖。", FontSize = 13, Foreground = ThemeBrush("TextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(tip, Dock.Top);
            panel.Children.Add(tip);

            // Right-aligned action buttons pinned at the bottom, kept out of the
            // scrollable area so they never overlap the override list.
            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(btns, Dock.Bottom);

            var formPanel = new StackPanel();
            // Only the form scrolls; the buttons are docked outside it.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = formPanel };

            // 配置范围：全局 / 指定门店
            formPanel.Children.Add(new TextBlock { Text = "配置范围", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 0, 0, 4) });
            var cmbScope = new ComboBox { FontSize = 13, Margin = new Thickness(0, 0, 0, 12), Height = 32 };
            // Tag 0 means all stores and Tag 1 means one specific store; GetStoreScopeId and the
            // save check read these tags.
            cmbScope.Items.Add(new ComboBoxItem { Content = "所有门店通用", Tag = 0, IsSelected = true });
            cmbScope.Items.Add(new ComboBoxItem { Content = "指定门店", Tag = 1 });
            formPanel.Children.Add(cmbScope);

            var lblStore = new TextBlock { Text = "门店", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed };
            var cmbStore = new ComboBox { FontSize = 13, Margin = new Thickness(0, 0, 0, 12), Height = 32, ItemsSource = stores, DisplayMemberPath = "Name", Visibility = Visibility.Collapsed };
            // The first store is preselected so choosing the specific-store scope already has a
            // target.
            if (stores.Count > 0) cmbStore.SelectedIndex = 0;
            formPanel.Children.Add(lblStore);
            formPanel.Children.Add(cmbStore);

            var statusText = new TextBlock { FontSize = 13, Foreground = ThemeBrush("TextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            formPanel.Children.Add(statusText);

            formPanel.Children.Add(new TextBlock { Text = "支付通道", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 0, 0, 4) });
            var cmbChannel = new ComboBox { FontSize = 13, Margin = new Thickness(0, 0, 0, 12), Height = 32 };
            cmbChannel.Items.Add(new ComboBoxItem { Content = "易宝支付", Tag = "yeepay" });
            cmbChannel.Items.Add(new ComboBoxItem { Content = "随行付", Tag = "sxf" });
            cmbChannel.Items.Add(new ComboBoxItem { Content = "拉卡拉", Tag = "lakala" });
            cmbChannel.SelectedIndex = 0;
            formPanel.Children.Add(cmbChannel);

            var lblMerchant = new TextBlock { Text = "商户号", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 0, 0, 4) };
            formPanel.Children.Add(lblMerchant);
            var txtMerchantNo = new TextBox { FontSize = 13, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 12) };
            formPanel.Children.Add(txtMerchantNo);

            // Terminal fields start hidden; ApplyChannelForm shows them for the two channels that
            // need a terminal number.
            var lblDevice = new TextBlock { Text = "终端号", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed };
            var txtDeviceNo = new TextBox { FontSize = 13, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            formPanel.Children.Add(lblDevice);
            formPanel.Children.Add(txtDeviceNo);

            formPanel.Children.Add(new TextBlock { Text = "已按门店覆盖", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 4, 0, 4) });
            var overrideList = new ListBox { Height = 90, FontSize = 13, Margin = new Thickness(0, 0, 0, 8) };
            formPanel.Children.Add(overrideList);

            var removeBtn = new Button
            {
                Content = "删除所选门店覆盖（改回通用）", Height = 28, FontSize = 13,
                Background = ThemeBrush("SubtleBg"), Foreground = ThemeBrush("TextPrimary"), BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 0, 10, 0)
            };
            formPanel.Children.Add(removeBtn);

            // 各通道编辑态各存一份，切换通道时互不覆盖；
            // 当前通道始终由 cmbChannel 决定（初始 yeepay）
            string sxfMerchant = "", sxfOrg = "", sxfDevice = "";
            // Each channel keeps its own cache of merchant and terminal values. sxfOrg has no
            // input box: it is filled by LoadForStoreAsync and sent back unchanged on save.
            string yeepayMerchant = "";
            string lakalaMerchant = "", lakalaTerm = "";

            // Returns 0 when the all-stores scope is chosen or no store is selected, so such
            // requests target the shared config.
            int GetStoreScopeId()
            {
                if (!(cmbScope.SelectedItem is ComboBoxItem si) || Convert.ToInt32(si.Tag) == 0) return 0;
                return (cmbStore.SelectedItem as StoreOption)?.Id ?? 0;
            }

            // With nothing selected this falls back to the first channel tag.
            string GetCurrentChannel() => (cmbChannel.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "yeepay";

            // Copies the text boxes into the cache of whichever channel GetCurrentChannel reports
            // when called; for the channel without a terminal number, the terminal box is not
            // read.
            void FlushCurrentEdit()
            {
                string ch = GetCurrentChannel();
                if (ch == "yeepay") yeepayMerchant = txtMerchantNo.Text.Trim();
                else if (ch == "lakala") { lakalaMerchant = txtMerchantNo.Text.Trim(); lakalaTerm = txtDeviceNo.Text.Trim(); }
                else { sxfMerchant = txtMerchantNo.Text.Trim(); sxfDevice = txtDeviceNo.Text.Trim(); }
            }

            // Shows or hides the terminal fields for the current channel and fills the boxes and
            // labels from that channel's cache, overwriting whatever text was in them.
            void ApplyChannelForm()
            {
                string ch = GetCurrentChannel();
                // Only the second and third channel tags need a terminal number.
                bool hasDevice = ch == "sxf" || ch == "lakala";
                lblDevice.Visibility = hasDevice ? Visibility.Visible : Visibility.Collapsed;
                txtDeviceNo.Visibility = hasDevice ? Visibility.Visible : Visibility.Collapsed;
                if (ch == "yeepay")
                {
                    lblMerchant.Text = "易宝商户号";
                    txtMerchantNo.Text = yeepayMerchant;
                }
                else if (ch == "lakala")
                {
                    lblMerchant.Text = "拉卡拉商户号";
                    lblDevice.Text = "拉卡拉终端号";
                    txtMerchantNo.Text = lakalaMerchant;
                    txtDeviceNo.Text = lakalaTerm;
                }
                else
                {
                    lblMerchant.Text = "随行付商户编号";
                    lblDevice.Text = "随行付终端号";
                    txtMerchantNo.Text = sxfMerchant;
                    txtDeviceNo.Text = sxfDevice;
                }
            }

            // 拉取「按门店覆盖」清单
            async Task LoadOverridesAsync()
            {
                // The list is cleared before the request, so a failed fetch leaves it empty
                // instead of stale.
                overrideList.Items.Clear();
                try
                {
                    var resp = await ApiHelper.GetAsync("/api/scan-pay/configs");
                    var arr = Newtonsoft.Json.Linq.JObject.Parse(resp)["data"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                    foreach (var o in arr)
                    {
                        // Records without a storeId count as 0 and are skipped with the shared
                        // default.
                        int sid = o.Value<int?>("storeId") ?? 0;
                        // 只有门店级记录（storeId > 0）才算「门店覆盖」；全局默认记录 storeId == 0 不列入
                        if (sid <= 0) continue;
                        string ch = o.Value<string>("channel");
                        // Any tag other than the first or third channel gets the label of the
                        // remaining channel.
                        string chLabel = ch == "yeepay" ? "易宝" : (ch == "lakala" ? "拉卡拉" : "随行付");
                        string storeName = o.Value<string>("storeName") ?? ("门店" + sid);
                        // Id holds the store id, which removeBtn sends to the delete endpoint;
                        // Name joins the store name and channel label for display.
                        overrideList.Items.Add(new StoreOption { Id = sid, Name = storeName + "  ·  " + chLabel });
                    }
                }
                catch (Exception) { }
            }

            // Loads the config for the current scope into the per-channel caches, selects that
            // config's channel and explains in statusText what a save will affect.
            async Task LoadForStoreAsync()
            {
                // Set before the first await so selection handlers that fire during the load queue
                // a reload instead of starting a second one.
                loading = true;
                int storeId = GetStoreScopeId();
                try
                {
                    // storeId 0 asks for the all-stores config.
                    var resp = await ApiHelper.GetAsync("/api/scan-pay/config?storeId=" + storeId);
                    var data = Newtonsoft.Json.Linq.JObject.Parse(resp);
                    // A response with success false leaves the caches as they were, but the form
                    // is still refilled from them further down.
                    if (data.Value<bool>("success"))
                    {
                        sxfMerchant = data.Value<string>("sxfMerchantNo") ?? "";
                        sxfOrg = data.Value<string>("sxfOrgId") ?? "";
                        sxfDevice = data.Value<string>("sxfDeviceNo") ?? "";
                        yeepayMerchant = data.Value<string>("yeepayMerchantNo") ?? "";
                        lakalaMerchant = data.Value<string>("lakalaMerchantNo") ?? "";
                        lakalaTerm = data.Value<string>("lakalaTermNo") ?? "";
                        string ch = data.Value<string>("channel") ?? "yeepay";
                        // 按当前编辑门店的真实通道激活下拉，编辑所见即所配
                        int sel = ch == "sxf" ? 1 : (ch == "lakala" ? 2 : 0);
                        // Changing the channel here triggers cmbChannel.SelectionChanged, which
                        // returns early because loading is still true, so the freshly loaded
                        // caches are not overwritten by old text.
                        cmbChannel.SelectedIndex = sel;
                        bool hasOverrideForStore = data.Value<bool?>("hasOverride") ?? false;
                        string resolvedFrom = data.Value<string>("resolvedFrom") ?? "";
                        // Three cases: the shared config itself, a store with its own override, or
                        // a store that inherits the shared config or has none; saving in either of
                        // the last two creates a store-specific record.
                        if (storeId <= 0)
                        {
                            statusText.Text = "当前编辑：所有门店通用配置。";
                        }
                        else if (hasOverrideForStore)
                        {
                            statusText.Text = "该门店已有独立配置，保存后只影响此门店。";
                        }
                        else
                        {
                            statusText.Text = resolvedFrom == "global"
                                ? "该门店目前用通用配置，保存后将成为此门店的独立配置。"
                                : "该门店尚无配置，保存后将成为此门店的独立配置。";
                        }
                    }
                }
                catch (Exception ex) { statusText.Text = "加载配置失败：" + ex.Message; }
                // Runs after success, failure or an exception, so the visible boxes always match
                // the current channel and caches.
                ApplyChannelForm();
                loading = false;
                // A single pending flag replays the latest selection once; changes that arrive
                // during the replayed load set it again.
                if (reloadPending)
                {
                    reloadPending = false;
                    await LoadForStoreAsync();
                }
            }

            cmbScope.SelectionChanged += async (s, ev) =>
            {
                // The store picker appears only for Tag 1; switching the scope always reloads,
                // because the target config changes.
                int si = cmbScope.SelectedItem is ComboBoxItem item ? Convert.ToInt32(item.Tag) : 0;
                lblStore.Visibility = si == 1 ? Visibility.Visible : Visibility.Collapsed;
                cmbStore.Visibility = si == 1 ? Visibility.Visible : Visibility.Collapsed;
                if (loading) reloadPending = true; else await LoadForStoreAsync();
            };
            // A store change reloads the form, or queues a reload while one is running.
            cmbStore.SelectionChanged += async (s, ev) => { if (loading) reloadPending = true; else await LoadForStoreAsync(); };

            // 切换通道：先把编辑框里的内容暂存到当前通道，再反选另一通道的暂存值
            cmbChannel.SelectionChanged += (s, ev) =>
            {
                // Ignored during LoadForStoreAsync, which sets the channel itself and refills the
                // form afterwards.
                if (loading) return;
                FlushCurrentEdit();
                ApplyChannelForm();
            };

            removeBtn.Click += async (s, ev) =>
            {
                // Acts on the highlighted entry of the override list, not on the store picked in
                // the form.
                var sel = overrideList.SelectedItem as StoreOption;
                if (sel == null) { MessageBox.Show("请先选中一条门店覆盖"); return; }
                try
                {
                    // Deletes the store-level record by store id; afterwards that store falls back
                    // to the shared config.
                    var resp = await ApiHelper.DeleteAsync("/api/scan-pay/config?storeId=" + sel.Id);
                    var data = Newtonsoft.Json.Linq.JObject.Parse(resp);
                    if (data.Value<bool>("success"))
                    {
                        // 删除门店级覆盖后刷新覆盖清单
                        await LoadOverridesAsync();
                        // 同时重载当前编辑区
                        await LoadForStoreAsync();
                    }
                    else MessageBox.Show(data.Value<string>("message") ?? "删除失败");
                }
                catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message); }
            };

            // 操作按钮
            var btnCancel = new Button
            {
                Content = "取消", Width = 90, Height = 28, FontSize = 13,
                Background = ThemeBrush("SubtleBg"), Foreground = ThemeBrush("TextPrimary"), BorderThickness = new Thickness(0)
            };
            btnCancel.Click += (s, ev) => mainWin.CloseCustomTab("scan_pay_config");

            var btnSave = new Button
            {
                Content = "保存", Width = 90, Height = 28, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 12, 0), Background = ThemeBrush("Accent"), Foreground = Brushes.White, BorderThickness = new Thickness(0)
            };
            btnSave.Click += async (s, ev) =>
            {
                // Flushed first so text typed since the last channel switch reaches the caches
                // that the checks and body read.
                FlushCurrentEdit();
                string ch = GetCurrentChannel();
                // Only the active channel's merchant number is required; the other channels'
                // cached values are sent as they are.
                string merchantNo = ch == "yeepay" ? yeepayMerchant
                    : (ch == "lakala" ? lakalaMerchant : sxfMerchant);
                if (string.IsNullOrEmpty(merchantNo))
                {
                    MessageBox.Show("当前通道的商户号不能为空"); return;
                }
                // The two terminal-number channels also need a terminal value before saving.
                if (ch == "sxf" && string.IsNullOrEmpty(sxfDevice))
                {
                    MessageBox.Show("随行付请填写终端号"); return;
                }
                if (ch == "lakala" && string.IsNullOrEmpty(lakalaTerm))
                {
                    MessageBox.Show("拉卡拉请填写终端号"); return;
                }
                // storeId is 0 for all stores, which the success message also uses to pick its
                // wording.
                int storeId = GetStoreScopeId();
                int scopeVal = cmbScope.SelectedItem is ComboBoxItem si3 ? Convert.ToInt32(si3.Tag) : 0;
                // 指定门店但没选门店时，GetStoreScopeId 会静默退回全局（0），
                // 导致用户以为保存的是门店配置实则是全局。这里显式拦截。
                if (scopeVal == 1 && storeId <= 0)
                {
                    MessageBox.Show("请选择门店"); return;
                }
                // The body carries every channel's cached fields together with the selected
                // channel tag, so saving does not clear the values of inactive channels.
                try
                {
                    var body = new Newtonsoft.Json.Linq.JObject
                    {
                        ["storeId"] = storeId,
                        ["channel"] = ch,
                        ["sxfMerchantNo"] = sxfMerchant,
                        ["sxfOrgId"] = sxfOrg,
                        ["sxfDeviceNo"] = sxfDevice,
                        ["yeepayMerchantNo"] = yeepayMerchant,
                        ["lakalaMerchantNo"] = lakalaMerchant,
                        ["lakalaTermNo"] = lakalaTerm
                    };
                    var resp = await ApiHelper.PostAsync("/api/scan-pay/config", body.ToString());
                    var result = Newtonsoft.Json.Linq.JObject.Parse(resp);
                    if (result.Value<bool>("success"))
                    {
                        // Only the override list is refreshed after saving; the edit area keeps
                        // what was just saved.
                        await LoadOverridesAsync();
                        MessageBox.Show(storeId <= 0 ? "所有门店通用配置已保存" : "该门店扫码付款配置已保存", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else MessageBox.Show(result.Value<string>("message") ?? "保存失败");
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
            };

            // Save is added before Cancel so it appears on the left.
            btns.Children.Add(btnSave);
            btns.Children.Add(btnCancel);

            // Buttons are added before the scroll viewer: with DockPanel's default last-child
            // fill, the scroll viewer takes the space left after the top and bottom docked
            // elements.
            panel.Children.Add(btns);
            panel.Children.Add(scroll);

            var card = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 640, Child = panel
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Border");
            // The tab is shown first and its data loads afterwards, so the form is visible while
            // requests are running.
            mainWin.OpenCustomTab("scan_pay_config", "扫码付款配置", card, "retail");

            // Overrides load before the config; LoadForStoreAsync then fills the caches and
            // selects the channel.
            await LoadOverridesAsync();
            await LoadForStoreAsync();
        }

        // 切换开钱箱
        private async void BtnToggleDrawer_Click(object sender, RoutedEventArgs e)
        {
            // The row item comes from the button's DataContext, so the handler needs a row bound
            // by the grid.
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null) return;
            // The scan row has Id 0, so its drawer flag is written on the anchor channel record.
            int id = item.IsScanPay ? item.ScanPayAnchorId : item.Id;
            if (id <= 0) { MessageBox.Show("无法定位付款方式记录，请刷新后重试"); return; }
            try
            {
                // Sends the opposite of the displayed state as 0 or 1, then reloads on success so
                // the row shows the stored value.
                var body = new Newtonsoft.Json.Linq.JObject { ["openCashDrawer"] = item.OpenCashDrawer ? 0 : 1 };
                var resp = await ApiHelper.PutAsync("/api/payment-methods/" + id + "/cash-drawer", body.ToString());
                var data = Newtonsoft.Json.Linq.JObject.Parse(resp);
                if (data.Value<bool>("success")) await LoadMethods();
                else MessageBox.Show(data.Value<string>("message") ?? "操作失败");
            }
            catch (Exception ex) { MessageBox.Show("操作失败：" + ex.Message); }
        }

        // 切换「赠送积分」
        private async void BtnToggleGivePoints_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null) return;
            // The target is computed once, so every channel of the scan row receives the same
            // value.
            bool target = !item.GivePoints;
            // 单行：直接按 Id 切换；扫码付款：所有通道记录一起改
            var ids = !item.IsScanPay ? new List<int> { item.Id } : item.ScanPayIds;
            // Non-positive ids cannot be addressed; a list with none usable is rejected before any
            // request.
            if (ids.Count == 0 || ids.All(x => x <= 0))
            {
                MessageBox.Show("无法定位付款方式记录，请刷新后重试");
                return;
            }
            try
            {
                // Requests go out one at a time; the first failure throws, and writes that already
                // succeeded are not undone.
                foreach (var pid in ids.Where(x => x > 0))
                {
                    var body = new Newtonsoft.Json.Linq.JObject { ["givePoints"] = target };
                    var resp = await ApiHelper.PutAsync("/api/payment-methods/" + pid + "/give-points", body.ToString());
                    var rd = Newtonsoft.Json.Linq.JObject.Parse(resp);
                    if (!rd.Value<bool?>("success").GetValueOrDefault())
                        throw new Exception(rd.Value<string>("message") ?? "保存失败");
                }
                // Reload and cache refresh run only after all writes succeed.
                await LoadMethods();
                await PaymentMethodNames.RefreshAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // 切换「默认付款方式」
        private async void BtnSetDefault_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null) return;
            // Clicking the current default sends 0, which asks the server to clear the default;
            // otherwise the row's id, or the anchor id for scan pay, is sent. Math.Max turns a
            // negative id into 0.
            int target = item.IsDefault ? 0 : (item.IsScanPay ? item.ScanPayAnchorId : item.Id);
            try
            {
                var resp = await ApiHelper.PutAsync("/api/payment-methods/" + Math.Max(0, target) + "/default", new Newtonsoft.Json.Linq.JObject().ToString());
                var rd = Newtonsoft.Json.Linq.JObject.Parse(resp);
                if (!rd.Value<bool?>("success").GetValueOrDefault())
                    throw new Exception(rd.Value<string>("message") ?? "保存失败");
                await LoadMethods();
                await PaymentMethodNames.RefreshAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // 收银显示开关（支持三层分级）
        private async void BtnToggleStatus_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null) return;
            // The field names "enabled", "auto_max" and "highlight" serve both as suffixes of
            // scoped setting keys and as selectors in SaveToggleAsync's global branch.
            await ApplyToggleAsync(item, "enabled", !item.Enabled);
        }

        private async void BtnToggleAutoMax_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null) return;
            // Flips auto max for the row at the current layer.
            await ApplyToggleAsync(item, "auto_max", !item.AutoMax);
        }

        // 高亮开关
        private async void BtnToggleHighlight_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null) return;
            // Flips highlight at the current layer; at the global layer the scan row has its own
            // endpoint.
            await ApplyToggleAsync(item, "highlight", !item.Highlight);
        }

        // 全局层收银显示开关
        private async void BtnToggleGlobalStatus_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null) return;
            // Does the same as BtnToggleStatus_Click: flips enabled at whichever layer is loaded.
            await ApplyToggleAsync(item, "enabled", !item.Enabled);
        }

        /// <summary>
        /// 三层开关统一保存：全局层写付款方式接口；门店/账号层只写该层覆盖补丁；
        /// 写完立刻重拉，确保「已配」标记与已落库值一致。
        /// </summary>
        private async Task ApplyToggleAsync(PaymentMethodItem item, string field, bool value)
        {
            // A false result shows a warning and skips the reload, so the row keeps showing its
            // old value.
            try
            {
                bool ok = await SaveToggleAsync(item, field, value);
                if (!ok)
                {
                    MessageBox.Show("保存失败，请检查网络后重试。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                await LoadMethods();
                // After the reload the picker recounts which layers have their own values, so its
                // status follows the change.
                await ScopePicker.RefreshScopeStatusAsync();
                // 全局「收银显示」变了整张付款方式清单 → 收银端缓存必须同步
                if (_scope == "global" && field == "enabled")
                    await PaymentMethodNames.RefreshAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Routes one toggle to the endpoint for the row type and the loaded layer and returns the
        /// server's success flag; a missing flag counts as failure.
        /// </summary>
        private async Task<bool> SaveToggleAsync(PaymentMethodItem item, string field, bool value)
        {
            // 专项余额：虚拟行 → pm_special_balance_* 开关
            if (item.Code == "special_balance")
            {
                // Example: field "auto_max" set to true gives {"pm_special_balance_auto_max":"1"}.
                // This row is written as a scoped key at every layer, including global.
                var specialSettings = new Newtonsoft.Json.Linq.JObject
                {
                    ["pm_special_balance_" + field] = value ? "1" : "0"
                };
                return await SaveScopedKeysAsync(specialSettings, null);
            }

            if (_scope == "global")
            {
                // 全局层：沿用原写库 API
                if (field == "highlight")
                {
                    // The scan row's highlight has one shared endpoint; other rows post to their
                    // own record.
                    var highlightBody = new Newtonsoft.Json.Linq.JObject { ["highlight"] = value };
                    var highlightPath = item.IsScanPay
                        ? "/api/payment-methods/scan-highlight"
                        : "/api/payment-methods/" + item.Id + "/highlight";
                    var hl = await ApiHelper.PostAsync(highlightPath, highlightBody.ToString());
                    return Newtonsoft.Json.Linq.JObject.Parse(hl).Value<bool?>("success") ?? false;
                }
                // For scan pay, the anchor record is written for auto-max and for turning status
                // on; turning status off writes every channel record.
                int sid = item.IsScanPay ? item.ScanPayAnchorId : item.Id;
                // Without an addressable record nothing is sent and the toggle reports failure.
                if (sid <= 0) return false;
                if (field == "enabled")
                {
                    var body = new Newtonsoft.Json.Linq.JObject { ["status"] = value ? 1 : 0 };
                    // Turning scan pay off writes every channel id; turning it on, like any other
                    // row, writes a single id.
                    var statusIds = (item.IsScanPay && !value) ? item.ScanPayIds.Where(x => x > 0).ToList() : new List<int> { sid };
                    foreach (int pid in statusIds)
                    {
                        var r = await ApiHelper.PutAsync("/api/payment-methods/" + pid + "/status", body.ToString());
                        // Stops at the first failed write; records already changed are left as
                        // they are.
                        if (!(Newtonsoft.Json.Linq.JObject.Parse(r).Value<bool?>("success") ?? false)) return false;
                    }
                    return true;
                }
                // Every other global field is treated as auto max and written to the single id.
                var abody = new Newtonsoft.Json.Linq.JObject { ["autoMax"] = value };
                var a = await ApiHelper.PostAsync("/api/payment-methods/" + sid + "/auto-max", abody.ToString());
                return Newtonsoft.Json.Linq.JObject.Parse(a).Value<bool?>("success") ?? false;
            }

            // 门店/账号层：只写 pm_<code>_<field>（扫码付款只写 pm_scan_highlight）
            string key = item.IsScanPay
                ? ("pm_scan_highlight")
                : ("pm_" + item.Code + "_" + field);
            // Values are stored as "1" or "0". Example: code "balance", field "enabled", value
            // false gives {"pm_balance_enabled":"0"} for the loaded store or account.
            var settings = new Newtonsoft.Json.Linq.JObject { [key] = value ? "1" : "0" };
            return await SaveScopedKeysAsync(settings, null);
        }

        /// <summary>恢复继承：清掉该付款方式在当前层的覆盖补丁（多项一起清）</summary>
        private async void BtnRestoreInherit_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            // The global layer has nothing to inherit from, so restoring is ignored there.
            if (item == null || _scope == "global") return;
            var ret = MessageBox.Show("确认让「" + item.Name + "」在" + (_scope == "store" ? "本门店" : "本账号") + "恢复继承全店设置？",
                "恢复继承", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ret != MessageBoxResult.Yes) return;
            try
            {
                // Removes all three per-method keys at once, so a row goes back to full
                // inheritance even if only one field was overridden; the scan row has only its
                // highlight key.
                var remove = new Newtonsoft.Json.Linq.JArray();
                if (item.Code == "special_balance")
                {
                    remove.Add("pm_special_balance_enabled");
                    remove.Add("pm_special_balance_auto_max");
                    remove.Add("pm_special_balance_highlight");
                }
                else if (item.IsScanPay)
                {
                    remove.Add("pm_scan_highlight");
                }
                else
                {
                    remove.Add("pm_" + item.Code + "_enabled");
                    remove.Add("pm_" + item.Code + "_auto_max");
                    remove.Add("pm_" + item.Code + "_highlight");
                }
                // Empty settings plus a remove list delete keys without writing new values.
                var emptySettings = new Newtonsoft.Json.Linq.JObject();
                bool ok = await SaveScopedKeysAsync(emptySettings, remove);
                // A false result is raised as an exception so the catch shows the warning and the
                // list is not reloaded.
                if (!ok) throw new Exception("服务端未确认");
                await LoadMethods();
                await ScopePicker.RefreshScopeStatusAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("恢复继承失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>写本层分级配置 / 删除本层覆盖补丁</summary>
        private async Task<bool> SaveScopedKeysAsync(Newtonsoft.Json.Linq.JObject settings, Newtonsoft.Json.Linq.JArray remove)
        {
            // Example at store 5: {"scope":"store","scopeId":5,"settings":{...}}; at the global
            // layer scopeId is 0.
            var body = new Newtonsoft.Json.Linq.JObject { ["scope"] = _scope, ["scopeId"] = _scopeId, ["settings"] = settings };
            // The "remove" member is sent only when there are keys to delete.
            if (remove != null) body["remove"] = remove;
            var resp = await ApiHelper.PostAsync("/api/peripheral/scoped", body.ToString());
            return Newtonsoft.Json.Linq.JObject.Parse(resp).Value<bool?>("success") ?? false;
        }

        // 删除自定义付款方式
        private async void BtnDeleteMethod_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null) return;
            // System rows and the scan row are refused before any confirmation; the virtual
            // special-balance row is marked as system, so it is refused here too.
            if (item.IsSystem || item.IsScanPay)
            {
                MessageBox.Show("系统付款方式不能删除", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var ret = MessageBox.Show("确定删除付款方式「" + item.Name + "」？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ret != MessageBoxResult.Yes) return;
            try
            {
                // Deletion is by record id; on success the shared name cache is refreshed so
                // checkout drops the method.
                var resp = await ApiHelper.DeleteAsync("/api/payment-methods/" + item.Id);
                var data = Newtonsoft.Json.Linq.JObject.Parse(resp);
                if (data.Value<bool>("success"))
                {
                    await LoadMethods();
                    await PaymentMethodNames.RefreshAsync();
                }
                else MessageBox.Show(data.Value<string>("message") ?? "删除失败");
            }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message); }
        }

        // 上移（仅全局层）
        private async void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null || _scope != "global") return;
            // The move uses the row's position in the currently shown list.
            int idx = _methods.IndexOf(item);
            if (idx <= 0) return;
            // Rows whose EffectiveMoveIds hold no positive id are stepped over, so a move lands
            // next to the nearest row that can be ordered; if none exists above, nothing happens.
            int to = idx - 1;
            while (to >= 0 && !_methods[to].EffectiveMoveIds.Any(x => x > 0)) to--;
            if (to < 0) return;
            await MoveMethodAsync(idx, to);
        }

        // 下移（仅全局层）
        private async void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as PaymentMethodItem;
            if (item == null || _scope != "global") return;
            int idx = _methods.IndexOf(item);
            // The last row cannot move down.
            if (idx < 0 || idx >= _methods.Count - 1) return;
            // Searches downward the same way, stepping over rows with no positive move ids.
            int to = idx + 1;
            while (to < _methods.Count && !_methods[to].EffectiveMoveIds.Any(x => x > 0)) to++;
            if (to >= _methods.Count) return;
            await MoveMethodAsync(idx, to);
        }

        /// <summary>本地调整顺序后把全部记录 Id 按新顺序提交；失败时重拉恢复</summary>
        private async Task MoveMethodAsync(int from, int to)
        {
            try
            {
                // Reordering locally first makes the ids list below follow the new order.
                var moved = _methods[from];
                _methods.RemoveAt(from);
                _methods.Insert(to, moved);
                // All positive ids are flattened in display order. Example: rows [A:3] [scan:7,9]
                // [B:5] moved as B before scan give [3,5,7,9].
                var ids = new List<int>();
                foreach (PaymentMethodItem m in _methods)
                {
                    foreach (int id in m.EffectiveMoveIds)
                    {
                        if (id > 0) ids.Add(id);
                    }
                }
                var body = new Newtonsoft.Json.Linq.JObject { ["ids"] = new Newtonsoft.Json.Linq.JArray(ids) };
                var resp = await ApiHelper.PostAsync("/api/payment-methods/reorder", body.ToString());
                var rd = Newtonsoft.Json.Linq.JObject.Parse(resp);
                // A missing success flag counts as failure; the message, or else the error field,
                // is raised.
                if (!rd.Value<bool?>("success").GetValueOrDefault())
                    throw new Exception(rd.Value<string>("message") ?? rd.Value<string>("error") ?? "排序失败");
                await LoadMethods();
                await PaymentMethodNames.RefreshAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("调整排序失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                // On any failure the list is reloaded from the server to drop the local reorder; a
                // second failure is swallowed.
                try { await LoadMethods(); } catch { }
            }
        }

        // 付款方式分级设置（/api/peripheral/scoped）支持的 key 清单 —— 驱动范围选择器的状态统计
        private static readonly string[] PayMethodScopeKeys = new[]
        {
            "pm_points_enabled","pm_points_auto_max","pm_points_highlight",
            "pm_balance_enabled","pm_balance_auto_max","pm_balance_highlight",
            "pm_special_balance_enabled","pm_special_balance_auto_max","pm_special_balance_highlight",
            "pm_scan_highlight"
        };

        // 主题应用
        public void ApplyTheme(bool isDark) { }
    }
}
