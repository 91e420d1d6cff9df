/*
 * Hosts the main window's tab workflow plus a code-built change-password dialog. Tabs live in the
 * shared _tabs list; each tab has a Border button in TabBar, and ActivateTab puts exactly one
 * tab's content into ContentArea, restyles every button, passes on the theme, reloads data and
 * syncs the title, data-source bar and nav highlight. CloseTab removes a tab after busy and
 * unsaved checks, then picks what to show next. Theme and reload hooks on hosted content are found
 * by reflection on method names, and any failure there is swallowed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Views
{
    public partial class MainWindow : System.Windows.Window
    {
        // ==================== 修改密码 ====================
        private void ShowChangePasswordDialog()
        {
            // The dialog is modal and owned by this window, so ShowDialog below blocks until
            // DialogResult is set or the window is closed.
            var dlg = new Window
            {
                Title = "修改密码",
                Width = 380,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = Themes.ThemeManager.Brush("CardBg")
            };

            var panel = new StackPanel { Margin = new Thickness(24) };

            var lblOld = new TextBlock { Text = "当前密码", FontSize = 13, Foreground = Themes.ThemeManager.Brush("TextPrimary"), Margin = new Thickness(0, 0, 0, 4) };
            var txtOld = new PasswordBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 12) };

            var lblNew = new TextBlock { Text = "新密码", FontSize = 13, Foreground = Themes.ThemeManager.Brush("TextPrimary"), Margin = new Thickness(0, 0, 0, 4) };
            var txtNew = new PasswordBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 12) };

            var lblConfirm = new TextBlock { Text = "确认新密码", FontSize = 13, Foreground = Themes.ThemeManager.Brush("TextPrimary"), Margin = new Thickness(0, 0, 0, 4) };
            var txtConfirm = new PasswordBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 16) };

            var errMsg = new TextBlock { FontSize = 12, Foreground = Themes.ThemeManager.Brush("Danger"), Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var btnCancel = new Button { Content = "取消", Width = 80, Height = 34, FontSize = 13 };
            var btnOk = new Button { Content = "确认修改", Width = 90, Height = 34, FontSize = 13, Margin = new Thickness(0, 0, 8, 0), Background = Themes.ThemeManager.Brush("Accent"), Foreground = Brushes.White, BorderThickness = new Thickness(0) };

            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);

            panel.Children.Add(lblOld);
            panel.Children.Add(txtOld);
            panel.Children.Add(lblNew);
            panel.Children.Add(txtNew);
            panel.Children.Add(lblConfirm);
            panel.Children.Add(txtConfirm);
            panel.Children.Add(errMsg);
            panel.Children.Add(btnPanel);

            dlg.Content = panel;

            // Setting DialogResult on a window opened with ShowDialog closes it and ends the
            // blocking call.
            btnCancel.Click += (s, e) => dlg.DialogResult = false;

            // Checks run in order and stop at the first failure. For example, old "abc" with new
            // and confirm both "12" passes the empty and match checks but fails the length check
            // (2 < 4). An empty confirm box is caught by the mismatch check, because an empty new
            // password is rejected first.
            btnOk.Click += async (s, e) =>
            {
                var oldPwd = txtOld.Password;
                var newPwd = txtNew.Password;
                var confirmPwd = txtConfirm.Password;

                if (string.IsNullOrEmpty(oldPwd) || string.IsNullOrEmpty(newPwd))
                {
                    errMsg.Text = "密码不能为空";
                    errMsg.Visibility = Visibility.Visible;
                    return;
                }
                if (newPwd != confirmPwd)
                {
                    errMsg.Text = "两次输入的新密码不一致";
                    errMsg.Visibility = Visibility.Visible;
                    return;
                }
                if (newPwd.Length < 4)
                {
                    errMsg.Text = "新密码至少4位";
                    errMsg.Visibility = Visibility.Visible;
                    return;
                }

                // The button stays disabled while the request is in flight so it can't be
                // submitted twice. Both failure paths re-enable it, and success closes the dialog.
                btnOk.IsEnabled = false;
                btnOk.Content = "修改中...";

                try
                {
                    // The user id comes from the session, not from the dialog, so only the
                    // logged-in account's password is sent for change.
                    var body = JsonConvert.SerializeObject(new
                    {
                        userId = CurrentSession.UserId,
                        oldPassword = oldPwd,
                        newPassword = newPwd
                    });
                    var result = Newtonsoft.Json.Linq.JObject.Parse(await Services.ApiHelper.PostAsync("/api/accounts/change-password", body));
                    // Only a JSON true counts as success. A missing "success" field gives null,
                    // which is not equal to true, so it falls into the error branch.
                    if (result["success"]?.Value<bool>() == true)
                    {
                        ModernMessageBox.Show("密码修改成功", "提示", ModernMessageBox.MsgBoxType.Success);
                        dlg.DialogResult = true;
                    }
                    else
                    {
                        // Prefers the server's "message", then "error", then a generic text.
                        errMsg.Text = result["message"]?.Value<string>() ?? result["error"]?.Value<string>() ?? "修改失败";
                        errMsg.Visibility = Visibility.Visible;
                        btnOk.IsEnabled = true;
                        btnOk.Content = "确认修改";
                    }
                }
                catch (Exception ex)
                {
                    errMsg.Text = "网络错误: " + ex.Message;
                    errMsg.Visibility = Visibility.Visible;
                    btnOk.IsEnabled = true;
                    btnOk.Content = "确认修改";
                }
            };

            dlg.ShowDialog();
        }

        // ==================== 子窗口主题统一 ====================
        private void ApplyThemeToContent(FrameworkElement content)
        {
            // A null content is ignored. If the content is already loaded, the theme is applied
            // now; otherwise it is deferred to Loaded, when the visual tree exists to paint.
            if (content == null) return;
            if (content.IsLoaded)
            {
                try
                {
                    // 优先调用子窗口自己的 ApplyTheme(bool)——透传主控选定的明/暗模式
                    var m = content.GetType().GetMethod("ApplyTheme");
                    // A public ApplyTheme method takes priority and is invoked with one bool. A
                    // different signature or an overload makes reflection throw, and the empty
                    // catch hides it, so nothing is painted in that case.
                    if (m != null)
                        m.Invoke(content, new object[] { _isDarkMode });
                    else if (content is Control ctrl)
                        ThemePainter.Paint(ctrl, _isDarkMode); // 退回控件树绘制（原路径）
                }
                catch { }
            }
            else
            {
                // The handler is never removed, so it runs again on every later Loaded of this
                // content. It reads _isDarkMode at that moment, not at subscription time.
                content.Loaded += (s, e) =>
                {
                    try
                    {
                        var m = content.GetType().GetMethod("ApplyTheme");
                        if (m != null) m.Invoke(content, new object[] { _isDarkMode });
                        else if (content is Control c) ThemePainter.Paint(c, _isDarkMode);
                    }
                    catch { }
                };
            }
        }

        // ==================== 标签页核心方法 ====================
        private void ActivateTab(TabInfo tab)
        {
            // Every tab is restyled, so exactly one button shows the active look.
            foreach (var t in _tabs)
                UpdateTabStyle(t, t == tab);

            // 内容必须先挂进视觉树再改标题。若 Title 先刷新，内容区还没加载时
            // 会导致 MainWindow 强制布局，出现标题已切换但页面仍停留在旧标签。
            bool wasLoaded = tab.Content.IsLoaded;
            // ContentArea holds a single child, so the previous tab's content is detached here.
            // wasLoaded must be read before this Add, because it is what tells a first show from a
            // return visit.
            ContentArea.Children.Clear();
            ContentArea.Children.Add(tab.Content);
            ApplyThemeToContent(tab.Content);

            // 已加载过的页面再次显示时刷新数据（典型场景：单据保存成功后返回列表）。
            // 不能只在子页面的 IsVisibleChanged 里刷新：WPF 标签页会先让新页面可见，
            // 再让 MainWindow 的布局把旧标签页隐藏，IsVisibleChanged 可能只看到 False。
            if (wasLoaded
                && tab.Content is UserControl reloadableTab
                && reloadableTab.GetType().GetMethod("ReloadData") is { } reloadMethod)
            {
                // Invoke passes no arguments, so ReloadData must be parameterless. Any other
                // signature, or an exception inside it, is swallowed.
                try { reloadMethod.Invoke(reloadableTab, null); }
                catch { }
            }

            _activeTab = tab;
            TitleText.Text = tab.Title;
            UpdateDataSourceBar(tab.Key, tab.ParentNav);

            // When NavOfTab finds no group, the raw ParentNav is used as the nav key. For example,
            // ParentNav "stocktake" maps to "document", while an unmapped value such as "x" stays
            // "x".
            string targetNav = NavOfTab(tab.ParentNav);
            _activeNav = string.IsNullOrEmpty(targetNav) ? tab.ParentNav : targetNav;
            UpdateNavHighlight();

            // CashierControl 异步加载完成后把焦点送进扫码框（模块获得焦点）
            if (tab.Key == "cashier" && tab.Content is Controls.CashierControl cashierTab)
            {
                // Loaded priority queues the focus call until the dispatcher has processed pending
                // layout and load work.
                Dispatcher.BeginInvoke(new Action(() => cashierTab.FocusSearchBox()),
                    DispatcherPriority.Loaded);
            }
        }
        // 顶栏记叙文（按 TabInfo.Key 查注册表）
        private void UpdateDataSourceBar(string key, string parentNav)
        {
            // Looks up the tab key first and falls back to the parent nav. The bar is collapsed
            // only when both lookups give an empty description.
            var desc = DataSourceRegistry.GetDescription(key);
            if (string.IsNullOrEmpty(desc) && !string.IsNullOrEmpty(parentNav))
                desc = DataSourceRegistry.GetDescription(parentNav);
            if (string.IsNullOrEmpty(desc))
            {
                DataSourceBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                DataSourceText.Text = desc;
                DataSourceBar.Visibility = Visibility.Visible;
            }
        }

        // 子级标签页（key 形如 "in-purchase"）没有对应的 NavMenus 分组，需要从
        // DocumentCatalog 的 ParentNav 推断；旧写死的 "document"/"retail" 硬编码次数
        // 过多，这里集中一处，方便日后再加入库页等非来往单位家族。
        /// <summary>返回 key/原生导航的归属组；没有标签也没有导航来源时返回空串。</summary>
        private static string NavOfTab(string parentNav)
        {
            // Checks run in order: a hub key maps to itself, then a catalog entry maps through its
            // family, then a small fixed table. Anything else yields "", which callers treat as
            // "no group".
            if (string.IsNullOrEmpty(parentNav)) return "";
            if (HubNavKeys.Contains(parentNav)) return parentNav;
            if (DocumentCatalog.TryGet(parentNav, out var def))
                return DocumentCatalog.ParentNav(def.Family);
            // 已原生化的单页没有 Sidebar 分组；返回父级只用于高亮，
            // 章节层级只作为页面自己的局部标题展示。
            return parentNav switch
            {
                "inventory" => "document",
                "stocktake" => "document",
                _ => ""
            };
        }

        private void CloseTab(string key)
        {
            // Unknown keys and pinned tabs are ignored, so pinned tabs can never be closed through
            // this path.
            var tab = _tabs.Find(t => t.Key == key);
            if (tab == null || tab.IsPinned) return;

            // 进行中的单据（保存/核对）不允许直接关闭标签
            if (tab.Content is TalraNix.Client.WPF.Services.IBackendOrderContext busy && !busy.CanClose)
            {
                MessageBox.Show("单据正在保存或核对门店数据，请完成后再关闭");
                return;
            }
            // The unsaved-changes prompt comes only after the busy check. Answering no leaves the
            // tab fully intact.
            if (!ConfirmCloseIfDirty(tab)) return;

            // ParentNav and the index are captured before removal, because the index picks the
            // neighbouring tab once the list shrinks.
            string parentNav = tab.ParentNav;
            int idx = _tabs.IndexOf(tab);

            TabBar.Children.Remove(tab.TabButton);
            _tabs.Remove(tab);

            // 释放后台缓存占用的订单引用，避免标签关闭后仍保留大对象。
            if (tab.Content is TalraNix.Client.WPF.Services.IBackendOrderContext backend)
                backend.Dispose();

            // The replacement is chosen only when the closed tab was the active one. Order of
            // preference: the tab it was opened from, then its nav group's submenu, then a
            // neighbour, then dashboard or cashier.
            if (_activeTab == tab)
            {
                var originTab = !string.IsNullOrEmpty(tab.OpenedFromKey)
                    ? _tabs.Find(t => t.Key == tab.OpenedFromKey)
                    : null;
                string parentGroup = NavOfTab(parentNav);
                if (originTab != null)
                {
                    // 该标签页由某张单据点"查看"/"新建"或流程跳转打开，关闭时返回源（或上级）标签页
                    ActivateTab(originTab);
                }
                else if (!string.IsNullOrEmpty(parentGroup))
                {
                    _activeNav = parentGroup;
                    ShowSubMenu(parentGroup);
                    UpdateNavHighlight();
                }
                else if (_tabs.Count > 0)
                {
                    // This picks the neighbour at the removed index, clamped to the end. With
                    // [A,B,C], closing C (idx 2) leaves count 2, giving min(2,1)=1, which is B.
                    // Closing A (idx 0) gives B, now at position 0.
                    int newIdx = Math.Min(idx, _tabs.Count - 1);
                    ActivateTab(_tabs[newIdx]);
                }
                else
                {
                    // With no tabs left, the first visible entry point is opened, dashboard before
                    // cashier. If neither is visible, the content area keeps whatever it last had.
                    _activeTab = null;
                    if (NavDashboard.Visibility == Visibility.Visible)
                        NavDashboard_Click(null, null);
                    else if (NavCashier.Visibility == Visibility.Visible)
                        NavCashier_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Does nothing when the key is unknown or the tab has no unsaved guard.
        /// </summary>
        public void MarkTabSaved(string key)
        {
            var tab = _tabs.Find(t => t.Key == key);
            tab?.UnsavedGuard?.MarkSaved();
        }

        private bool ConfirmCloseIfDirty(TabInfo tab)
        {
            // Tabs without a guard, or with no changes, close without asking. Comparing the dialog
            // result with == true treats a null result as a refusal.
            if (tab?.UnsavedGuard == null || !tab.UnsavedGuard.HasUnsavedChanges) return true;
            string title = string.IsNullOrEmpty(tab.Title) ? "当前单据" : tab.Title;
            return ModernMessageBox.ShowYesNo(
                $"「{title}」还有未保存的修改，关闭后会丢失。\n\n确定要关闭吗？",
                "未保存的修改",
                ModernMessageBox.MsgBoxType.Warning,
                this) == true;
        }

        private bool ConfirmExitWithUnsavedTabs()
        {
            var dirtyTabs = _tabs.Where(t => t.UnsavedGuard?.HasUnsavedChanges == true).ToList();
            if (dirtyTabs.Count == 0) return true;

            // At most three titles are listed. For example, 5 dirty tabs show the first three
            // joined by "、", followed by " 等 5 张".
            string names = string.Join("、", dirtyTabs.Take(3).Select(t => $"「{t.Title}」"));
            if (dirtyTabs.Count > 3) names += $" 等 {dirtyTabs.Count} 张";
            return ModernMessageBox.ShowYesNo(
                $"{names}还有未保存的修改，退出后会丢失。\n\n确定要退出吗？",
                "未保存的修改",
                ModernMessageBox.MsgBoxType.Warning,
                this) == true;
        }

        private Border CreateTabButton(TabInfo tab)
        {
            var border = new Border
            {
                Background = Themes.ThemeManager.Brush("SubtleBg"),
                CornerRadius = new CornerRadius(6, 6, 0, 0),
                Margin = new Thickness(2, 0, 2, 0)
            };
            // Closable tabs get a smaller right padding because the close button carries its own
            // margin.
            border.Padding = new Thickness(12, 6, tab.IsPinned ? 12 : 4, 6);
            border.Cursor = Cursors.Hand;
            // The key in Tag identifies the tab on this border; the close button below carries the
            // same key for CloseTabBtn_Click.
            border.Tag = tab.Key;

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var text = new TextBlock
            {
                Text = tab.Title,
                FontSize = 13,
                Foreground = Themes.ThemeManager.Brush("TextSecondary"),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(text);

            if (!tab.IsPinned)
            {
                var closeBtn = new Button
                {
                    Content = "✕",
                    FontSize = 11,
                    Foreground = Themes.ThemeManager.Brush("TextMuted"),
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(4, 0, 4, 0),
                    Cursor = Cursors.Hand,
                    Tag = tab.Key,
                    VerticalAlignment = VerticalAlignment.Center
                };
                closeBtn.Click += CloseTabBtn_Click;
                closeBtn.MouseEnter += (s, _) =>
                    ((Button)s).Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                closeBtn.MouseLeave += (s, _) =>
                    ((Button)s).Foreground = Themes.ThemeManager.Brush("TextMuted");
                panel.Children.Add(closeBtn);
            }

            border.Child = panel;

            // A release that originates on the close button is ignored, so clicking ✕ does not
            // also switch to the tab being closed.
            border.MouseLeftButtonUp += (s, e) =>
            {
                if (e.OriginalSource is Button) return;
                SwitchToTab(tab.Key);
            };

            return border;
        }

        private void CloseTabBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                var key = btn.Tag as string;
                if (key != null)
                {
                    CloseTab(key);
                    // Marking the event handled stops the click from routing up to ancestors after
                    // the tab is gone.
                    e.Handled = true;
                }
            }
        }

        private void UpdateTabStyle(TabInfo tab, bool isActive)
        {
            // Tabs whose button has not been created yet are skipped.
            if (tab.TabButton == null) return;

            // 优先读取主题资源（支持明暗主题切换），无法解析时使用明亮主题回退值
            SolidColorBrush GetBrush(string key, string fallbackHex)
            {
                // TryFindResource follows the normal resource lookup, so theme dictionaries are
                // used when present. Otherwise a new brush is built from the hex fallback each
                // call.
                if (TryFindResource(key) is SolidColorBrush cached) return cached;
                return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallbackHex));
            }

            // This relies on the layout built by CreateTabButton, with the title TextBlock as the
            // panel's first child. Any other structure leaves the button unstyled.
            if (!(tab.TabButton.Child is StackPanel panel) || panel.Children.Count == 0) return;
            if (!(panel.Children[0] is TextBlock text)) return;

            // The active tab gets the card background, a 2-pixel accent underline and bold accent
            // text.
            if (isActive)
            {
                tab.TabButton.Background = GetBrush("CardBg", "#FFFFFF");
                tab.TabButton.BorderBrush = GetBrush("Accent", "#4A8BC2");
                tab.TabButton.BorderThickness = new Thickness(0, 0, 0, 2);
                text.FontWeight = System.Windows.FontWeights.Bold;
                text.Foreground = GetBrush("Accent", "#4A8BC2");
            }
            else
            {
                // Inactive tabs drop the underline entirely by using a zero border thickness as
                // well as a transparent brush.
                tab.TabButton.Background = GetBrush("SubtleBg", "#E8E9ED");
                tab.TabButton.BorderBrush = System.Windows.Media.Brushes.Transparent;
                tab.TabButton.BorderThickness = new Thickness(0);
                text.FontWeight = System.Windows.FontWeights.Normal;
                text.Foreground = GetBrush("TextSecondary", "#4B5563");
            }
        }
    }
}
