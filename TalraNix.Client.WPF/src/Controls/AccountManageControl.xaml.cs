/*
 * Lists staff accounts from the server, filters them by store and keyword, and opens an add or
 * edit form for an account as a tab in the main window. On load, stores are fetched before
 * accounts. Each account load ends by re-running the filter, which reads the store filter's
 * current selection. The form is built entirely in code: fields, one view and one order checkbox
 * per store, and a button bar. Its handlers call the accounts API, then the store-permission API,
 * then close the tab and reload the list. _stores feeds the store filter, each form's store combo
 * and the permission checkboxes, so a form opened before stores load offers no store to pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Views;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    public partial class AccountManageControl : UserControl
    {
        /// <summary>
        /// Full, unfiltered result of the last account load. ApplyAccountFilter builds the
        /// displayed subset from it, so the filter can change without another request.
        /// </summary>
        private List<AccountItem> _accounts = new List<AccountItem>();
        /// <summary>
        /// Stores after StorePermissionHelper.ParseAndFilter, without the "all stores" entry. This
        /// same list instance is set as ItemsSource of every edit form's store combo and drives its
        /// checkbox panels.
        /// </summary>
        private List<StoreOption> _stores = new List<StoreOption>();

        public AccountManageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// LoadStoresAsync swallows its own exceptions, so in practice this dialog reports failures
        /// from the account request or from parsing the accounts.
        /// </summary>
        private async void AccountManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try { await LoadStoresAsync(); await LoadAccountsAsync(); }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex, null);
            }
        }

        /// <summary>
        /// Public refresh entry point. Both steps swallow every error, so a failed reload silently
        /// leaves the previous data on screen. Because it is async void, callers cannot await
        /// completion.
        /// </summary>
        public async void ReloadData()
        {
            try { await LoadStoresAsync(); } catch { }
            try { await LoadAccountsAsync(); } catch { }
        }

        private async Task LoadStoresAsync()
        {
            try
            {
                // If the request or the parsing throws, the catch below runs before the Clear, so
                // the previous store list stays intact.
                var arr = StorePermissionHelper.ParseAndFilter(await ApiHelper.GetAsync("/api/stores"));
                _stores.Clear();
                foreach (var s in arr)
                    _stores.Add(new StoreOption { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                if (FilterStore != null)
                {
                    // Remembers the current filter choice so a reload does not reset it. Example:
                    // filter on store 5, reload returns stores 3 and 7, so the list becomes [0, 3,
                    // 7], nothing matches 5, and the selection falls back to the "all stores"
                    // entry.
                    int keep = (FilterStore.SelectedItem as StoreOption)?.Id ?? 0;
                    // Id 0 is the "all stores" sentinel. ApplyAccountFilter treats storeId 0 as no
                    // store restriction.
                    var list = new List<StoreOption> { new StoreOption { Id = 0, Name = "全部门店" } };
                    list.AddRange(_stores);
                    FilterStore.ItemsSource = list;
                    FilterStore.SelectedItem = list.FirstOrDefault(o => o.Id == keep) ?? list[0];
                }
            }
            catch { }
        }

        /// <summary>
        /// There is no catch here, so network or JSON errors reach the caller. A response without a
        /// "data" array yields an empty account list rather than an error.
        /// </summary>
        private async Task LoadAccountsAsync()
        {
            var json = await ApiHelper.GetAsync("/api/accounts");
            var jo = JObject.Parse(json);
            var data = jo["data"] as JArray ?? new JArray();
            _accounts.Clear();
            foreach (var t in data)
            {
                // Each field accepts the camelCase key first and then the snake_case one. Missing
                // values default to role "cashier", status "active" and store 0, which the store
                // filter never matches unless "all stores" is chosen.
                _accounts.Add(new AccountItem
                {
                    Id = ApiHelper.SafeGetInt(t, "id"),
                    Code = t.Value<string>("code") ?? "",
                    Username = t.Value<string>("username") ?? "",
                    DisplayName = t.Value<string>("displayName") ?? t.Value<string>("display_name") ?? "",
                    Role = t.Value<string>("role") ?? "cashier",
                    Status = t.Value<string>("status") ?? "active",
                    StoreId = t.Value<int?>("defaultStoreId") ?? t.Value<int?>("default_store_id") ?? 0,
                    StoreName = t.Value<string>("storeName") ?? t.Value<string>("store_name") ?? "",
                });
            }
            ApplyAccountFilter();
        }

        /// <summary>
        /// Returns early while the named XAML elements do not exist yet, which can happen if a
        /// change event fires during InitializeComponent.
        /// </summary>
        private void ApplyAccountFilter()
        {
            if (AccountItems == null) return;
            int storeId = (FilterStore?.SelectedItem as StoreOption)?.Id ?? 0;
            // The keyword is trimmed and lowercased once. An empty keyword disables text matching.
            string kw = FilterKeyword != null ? (FilterKeyword.Text ?? "").Trim().ToLowerInvariant() : "";

            var list = _accounts.Where(a =>
            {
                // An account passes only if it matches both the store and the keyword. Example:
                // keyword "li" with store 0 keeps username "Lily" and code "LI01", but drops an
                // account whose three fields all lack "li".
                if (storeId != 0 && a.StoreId != storeId) return false;
                if (kw.Length > 0 &&
                    !(a.Username ?? "").ToLowerInvariant().Contains(kw) &&
                    !(a.DisplayName ?? "").ToLowerInvariant().Contains(kw) &&
                    !(a.Code ?? "").ToLowerInvariant().Contains(kw)) return false;
                return true;
            }).ToList();

            // A fresh list is assigned on every filter run. Nulling the source first detaches the
            // old list before the new one is set.
            AccountItems.ItemsSource = null;
            AccountItems.ItemsSource = list;
        }

        private void FilterStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyAccountFilter();
        }

        private void FilterKeyword_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder text is visible only while the keyword box is empty.
            if (FilterPlaceholder != null)
                FilterPlaceholder.Visibility = string.IsNullOrEmpty(FilterKeyword.Text) ? Visibility.Visible : Visibility.Collapsed;
            ApplyAccountFilter();
        }

        private void AccountRow_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AccountItem a)
                ShowEditDialog(a);
        }

        private void BtnEdit_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AccountItem a)
                ShowEditDialog(a);
            // Marks the event handled so ancestors handling the same routed mouse event, such as a
            // clickable row, do not open the form a second time.
            e.Handled = true;
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog(null);
        }

        /// <summary>
        /// A null account means "create new". The form works only when the host window is
        /// MainWindow, otherwise nothing happens. tabKey is per account id, with one shared key for
        /// new accounts, and the same key is used to close the tab after save, cancel or delete.
        /// </summary>
        private async void ShowEditDialog(AccountItem account)
        {
            var mainWin = Window.GetWindow(this) as Views.MainWindow;
            if (mainWin == null) return;

            bool isNew = account == null;
            string tabKey = isNew ? "account_edit_new" : "account_edit_" + account.Id;
            string title = isNew ? "新增账号" : "编辑账号";

            var panel = new StackPanel { Margin = new Thickness(16) };

            // 编码只读展示（账号编码由系统按账号级自动生成；老账号无编码时提示待补发）
            var codeText = isNew ? "（保存后自动生成）"
                : (account.Code.Length == 0 ? "（待补发）" : account.Code);
            var codeBox = new TextBox
            {
                Text = codeText,
                IsReadOnly = true,
                FontSize = 13,
                Width = 160,
                Padding = new Thickness(8, 5, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            codeBox.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            codeBox.SetResourceReference(Control.ForegroundProperty, "TextMuted");
            codeBox.SetResourceReference(Control.BorderBrushProperty, "Border");
            panel.Children.Add(CreateFieldRow("编码", codeBox));

            // The username is editable only for new accounts. The update request for an existing
            // account does not send a username, so making this box editable alone would not rename
            // anything.
            var usernameBox = new TextBox
            {
                Text = isNew ? "" : account.Username,
                IsReadOnly = !isNew,
                FontSize = 13,
                Width = 180,
                Padding = new Thickness(8, 5, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            if (isNew)
            {
                usernameBox.SetResourceReference(Control.BackgroundProperty, "InputBg");
                usernameBox.SetResourceReference(Control.ForegroundProperty, "InputFg");
                usernameBox.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            }
            else
            {
                usernameBox.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
                usernameBox.SetResourceReference(Control.ForegroundProperty, "TextMuted");
                usernameBox.SetResourceReference(Control.BorderBrushProperty, "Border");
            }
            panel.Children.Add(CreateFieldRow("用户名", usernameBox));

            var displayBox = new TextBox
            {
                Text = isNew ? "" : account.DisplayName,
                FontSize = 13,
                Width = 180,
                Padding = new Thickness(8, 5, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            displayBox.SetResourceReference(Control.BackgroundProperty, "InputBg");
            displayBox.SetResourceReference(Control.ForegroundProperty, "InputFg");
            displayBox.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            panel.Children.Add(CreateFieldRow("姓名", displayBox));

            var passwordBox = new PasswordBox
            {
                FontSize = 13,
                Width = 180,
                Padding = new Thickness(8, 5, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            passwordBox.SetResourceReference(Control.BackgroundProperty, "InputBg");
            passwordBox.SetResourceReference(Control.ForegroundProperty, "InputFg");
            passwordBox.SetResourceReference(Control.BorderBrushProperty, "InputBorder");

            // passRow is the StackPanel returned by CreateFieldRow, so the hint can be appended
            // under the password box.
            var passRow = CreateFieldRow("密码", passwordBox);
            var passHint = new TextBlock
            {
                Text = isNew ? "新账号必须设置密码" : "留空则不修改密码",
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
            };
            passHint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            passRow.Children.Add(passHint);
            panel.Children.Add(passRow);

            var storeBox = new ComboBox
            {
                Width = 180,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Left,
                DisplayMemberPath = "Name",
            };
            storeBox.ItemsSource = _stores;
            // New accounts preselect the first store. An existing account whose store is missing
            // from _stores gets no selection, and saving is then refused until one is picked.
            if (isNew)
            {
                if (_stores.Count > 0) storeBox.SelectedIndex = 0;
            }
            else if (account.StoreId > 0)
            {
                foreach (var s in _stores)
                    if (s.Id == account.StoreId) { storeBox.SelectedItem = s; break; }
            }
            panel.Children.Add(CreateFieldRow("所属门店", storeBox));

            // 门店权限：可查看 / 可开单（每个门店一个复选框）；列表由新建/编辑接口同时加载与保存。
            // 初始选中：新账号=自己的所属门店；编辑=该账号原有权限。
            int selStoreId = (storeBox.SelectedItem as StoreOption)?.Id ?? 0;
            // Each checkbox's Tag is its store id, read back by ApplyPermChecks and
            // SaveStorePermissionsAsync. For a new account, only the initially selected store
            // starts checked in both panels, and later changes in storeBox do not update them. For
            // an edit, all boxes start unchecked until LoadStorePermissionsAsync fills them.
            var viewPanel = new WrapPanel { MaxWidth = 520 };
            var orderPanel = new WrapPanel { MaxWidth = 520 };
            foreach (var s in _stores)
            {
                viewPanel.Children.Add(new CheckBox
                {
                    Content = s.Name, Tag = s.Id, FontSize = 13,
                    Margin = new Thickness(0, 2, 16, 2),
                    IsChecked = isNew && s.Id == selStoreId,
                });
                orderPanel.Children.Add(new CheckBox
                {
                    Content = s.Name, Tag = s.Id, FontSize = 13,
                    Margin = new Thickness(0, 2, 16, 2),
                    IsChecked = isNew && s.Id == selStoreId,
                });
            }
            var viewRow = CreateFieldRow("可查看门店", viewPanel);
            viewRow.Children.Add(CreatePermHint("勾选该账号在列表、报表、库存等页面能查看数据的门店；全部不勾选时仅能看所属门店；管理员账号不受限制"));
            var orderRow = CreateFieldRow("可开单门店", orderPanel);
            orderRow.Children.Add(CreatePermHint("勾选该账号新建/编辑单据时可选的门店；全部不勾选时仅能在所属门店开单；管理员账号不受限制"));
            panel.Children.Add(viewRow);
            panel.Children.Add(orderRow);
            // This is not awaited. Existing permissions fill in when the request returns. If it
            // fails, both panels are disabled and the save leaves the stored permissions alone.
            if (!isNew) _ = LoadStorePermissionsAsync(account.Id, viewPanel, orderPanel);

            var statusBox = new ComboBox { Width = 120, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Left };
            // Tag holds the status value sent to the API, and the Content is only the label.
            statusBox.Items.Add(new ComboBoxItem { Content = "启用", Tag = "active" });
            statusBox.Items.Add(new ComboBoxItem { Content = "停用", Tag = "disabled" });
            statusBox.SelectedIndex = isNew ? 0 : (account.Status == "disabled" ? 1 : 0);
            panel.Children.Add(CreateFieldRow("状态", statusBox));

            // 底部按钮栏（取消 / 保存，编辑时多一个删除）
            var btnBar = new DockPanel { Margin = new Thickness(16, 0, 16, 16), LastChildFill = false };
            var rightPanel = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(rightPanel, Dock.Right);
            btnBar.Children.Add(rightPanel);

            if (!isNew)
            {
                var btnDelete = new Button
                {
                    Content = "删除",
                    Width = 80, Height = 34, FontSize = 13,
                    Style = (Style)FindResource("DangerButton"),
                };
                // Deletion asks for confirmation first. On success the tab closes and the list
                // reloads, with reload errors ignored. On failure the tab stays open and shows the
                // message.
                btnDelete.Click += async (s, ev) =>
                {
                    if (ModernMessageBox.ShowYesNo("确定删除账号「" + (account.DisplayName.Length > 0 ? account.DisplayName : account.Username) + "」吗？\n该账号的菜单权限会一并清除。", "确认删除", ModernMessageBox.MsgBoxType.Warning, mainWin) != true) return;
                    try
                    {
                        await ApiHelper.DeleteAsync("/api/accounts/" + account.Id);
                        mainWin.CloseCustomTab(tabKey);
                        try { await LoadAccountsAsync(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        ModernMessageBox.Show("删除失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
                    }
                };
                DockPanel.SetDock(btnDelete, Dock.Left);
                btnBar.Children.Add(btnDelete);
            }

            var btnCancel = new Button
            {
                Content = "取消",
                Width = 80, Height = 34, FontSize = 13,
            };
            btnCancel.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            btnCancel.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
            btnCancel.SetResourceReference(Control.BorderBrushProperty, "Border");
            btnCancel.Click += (s, ev) => { mainWin.CloseCustomTab(tabKey); };

            var btnSave = new Button
            {
                Content = "保存",
                Width = 90, Height = 34, FontSize = 13,
                Margin = new Thickness(0, 0, 10, 0),
                Style = (Style)FindResource("PrimaryButton"),
            };
            // Captured by the save handler. saving blocks re-entry from repeated clicks while
            // requests are pending. It is reset only on failure, because success closes the tab.
            bool saving = false;
            bool addedNew = false;
            btnSave.Click += async (s, ev) =>
            {
                if (saving) return;
                var username = usernameBox.Text.Trim();
                var displayName = displayBox.Text.Trim();
                var password = passwordBox.Password;
                var status = ((ComboBoxItem)statusBox.SelectedItem).Tag?.ToString() ?? "active";
                var store = storeBox.SelectedItem as StoreOption;
                int storeId = store?.Id ?? 0;
                // Username and password are required only for new accounts. A store is required
                // for both, since saving sends defaultStoreId = storeId.
                if (isNew && string.IsNullOrEmpty(username)) { ModernMessageBox.Show("请输入用户名", "提示", ModernMessageBox.MsgBoxType.Warning); usernameBox.Focus(); return; }
                if (isNew && string.IsNullOrEmpty(password)) { ModernMessageBox.Show("新账号必须设置密码", "提示", ModernMessageBox.MsgBoxType.Warning); passwordBox.Focus(); return; }
                if (storeId <= 0) { ModernMessageBox.Show("请选择所属门店，所有单据都需要关联门店", "提示", ModernMessageBox.MsgBoxType.Warning); return; }

                saving = true; btnSave.IsEnabled = false;
                try
                {
                    int savedId = 0;
                    if (isNew)
                    {
                        // New accounts are always created with role "cashier". The id comes from
                        // the response, and if it cannot be read savedId stays 0, so the store
                        // permissions are not saved.
                        var resp = await ApiHelper.PostAsync("/api/accounts", new { username, displayName, password, role = "cashier", status, defaultStoreId = storeId });
                        try { savedId = JObject.Parse(resp)["id"]?.Value<int>() ?? 0; } catch { }
                        addedNew = true;
                    }
                    else
                    {
                        // An empty password skips the password endpoint. These are two separate
                        // requests, so if the second throws, a password change already sent still
                        // stands.
                        if (!string.IsNullOrEmpty(password))
                            await ApiHelper.PutAsync("/api/accounts/" + account.Id + "/password", new { password });
                        // The existing role is sent back unchanged, so this form never changes a
                        // role.
                        await ApiHelper.PutAsync("/api/accounts/" + account.Id, new { displayName, role = account.Role, status, defaultStoreId = storeId });
                        savedId = account.Id;
                    }
                    // Permissions are saved only with a known id and enabled panels. The panels
                    // are disabled after a failed permission load, which keeps unchecked boxes
                    // from overwriting permissions that were never read. A failure here is
                    // reported but does not undo the account save.
                    if (savedId > 0 && viewPanel.IsEnabled)
                    {
                        try
                        {
                            await SaveStorePermissionsAsync(savedId, viewPanel, orderPanel);
                        }
                        catch (Exception ex)
                        {
                            ModernMessageBox.Show("账号已保存，但门店权限保存失败：" + ex.Message + "\n可重新打开该账号再保存一次。", "提示", ModernMessageBox.MsgBoxType.Warning);
                        }
                    }
                    // From here the save counts as successful, so saving stays true and the button
                    // stays disabled while the tab closes.
                    mainWin.CloseCustomTab(tabKey);
                    try { await LoadAccountsAsync(); } catch { }
                    if (addedNew)
                        ModernMessageBox.Show("账号添加成功！\n新账号默认没有菜单权限，请到「管理-权限管理」中为该账号配置菜单权限。", "提示", ModernMessageBox.MsgBoxType.Info);
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("保存失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
                    // Re-enables saving so the user can correct the input and try again in the
                    // same tab.
                    saving = false; btnSave.IsEnabled = true;
                }
            };

            rightPanel.Children.Add(btnSave);
            rightPanel.Children.Add(btnCancel);

            // The button bar is added first and docked to the bottom, so the field panel, as the
            // last child, fills the remaining space.
            var outer = new DockPanel();
            DockPanel.SetDock(btnBar, Dock.Bottom);
            outer.Children.Add(btnBar);
            outer.Children.Add(panel);

            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4),
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Border");
            card.Child = outer;

            mainWin.OpenCustomTab(tabKey, title, card, "management");
        }

        // 权限复选框下方的灰色提示文字
        private static TextBlock CreatePermHint(string text)
        {
            // The fixed width makes the long hint wrap instead of stretching the form.
            var tb = new TextBlock { Text = text, FontSize = 11, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, Width = 360 };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            return tb;
        }

        // 编辑账号时回显该账号已有的门店权限（优先用 detail 接口；不可用时回退到列表接口）
        private static async Task LoadStorePermissionsAsync(int userId, WrapPanel viewPanel, WrapPanel orderPanel)
        {
            // The detail endpoint returns separate view and order id arrays. It is used only when
            // it reports success with a data object. Otherwise the list endpoint's single array is
            // applied to both panels.
            try
            {
                var resp = await ApiHelper.GetAsync("/api/user-store-permissions/detail?userId=" + userId);
                var r = JObject.Parse(resp);
                if (r["success"]?.Value<bool>() == true && r["data"] is JObject d)
                {
                    ApplyPermChecks(viewPanel, d["viewStoreIds"] as JArray);
                    ApplyPermChecks(orderPanel, d["orderStoreIds"] as JArray);
                    return;
                }
                var list = JObject.Parse(await ApiHelper.GetAsync("/api/user-store-permissions?userId=" + userId))["data"] as JArray;
                ApplyPermChecks(viewPanel, list);
                ApplyPermChecks(orderPanel, list);
            }
            catch (Exception ex)
            {
                // Disabling the panels is the signal the save handler checks (viewPanel.IsEnabled)
                // to leave stored permissions untouched.
                viewPanel.IsEnabled = orderPanel.IsEnabled = false;
                ModernMessageBox.Show("门店权限读取失败：" + ex.Message + "\n本次保存不会修改该账号的门店权限。", "提示", ModernMessageBox.MsgBoxType.Warning);
            }
        }

        /// <summary>
        /// A null array unchecks every box. Ids with no matching checkbox are ignored. Example: ids
        /// [2, 5] with stores 1, 2 and 3 checks only store 2.
        /// </summary>
        private static void ApplyPermChecks(WrapPanel panel, JArray ids)
        {
            var set = new HashSet<int>();
            // Every box is overwritten, so checks made before the load completes are replaced by
            // the server's values.
            foreach (var id in ids ?? new JArray()) set.Add(id.Value<int>());
            foreach (CheckBox cb in panel.Children)
                cb.IsChecked = set.Contains((int)cb.Tag);
        }

        /// <summary>
        /// Gathers the ids of checked boxes and sends both lists in one request. Empty lists are
        /// sent as they are, and the form's hints describe that as "own store only".
        /// </summary>
        private static async Task SaveStorePermissionsAsync(int userId, WrapPanel viewPanel, WrapPanel orderPanel)
        {
            var view = new List<int>(); foreach (CheckBox cb in viewPanel.Children) if (cb.IsChecked == true) view.Add((int)cb.Tag);
            var order = new List<int>(); foreach (CheckBox cb in orderPanel.Children) if (cb.IsChecked == true) order.Add((int)cb.Tag);
            await ApiHelper.PostAsync("/api/user-store-permissions",
                new { userId, viewStoreIds = view, orderStoreIds = order });
        }

        /// <summary>
        /// Puts the label above the control with bottom spacing. It returns the row so callers can
        /// append hint text under the control.
        /// </summary>
        private StackPanel CreateFieldRow(string label, UIElement control)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            var lbl = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            row.Children.Add(lbl);
            row.Children.Add(control);
            return row;
        }

        /// <summary>
        /// Colors in this control come from SetResourceReference, which follows changes to the
        /// referenced resources. This method does nothing with isDark.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
