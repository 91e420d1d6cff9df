/*
 * Implements the main window's feedback popup, the title-bar actions, the update check and the
 * sidebar footer. A screenshot of the window can be attached to feedback as base64 in
 * _feedbackShotBase64 and is sent with a new report. Submission has two modes: in supplement mode
 * a follow-up goes to an existing _feedbackTicketId; otherwise a new report is posted and its
 * trimmed text kept in _lastSavedContent. TextChanged compares against that text to switch the
 * button between submit and close, and _feedbackSubmitting blocks overlapping submits.
 * BuildPagePathKey and BuildPagePathText describe the active page, and the footer's version text
 * opens a link on five quick clicks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Views
{
    public partial class MainWindow : Window
    {
        // ── 截图 ─────────────────────────────
        private async void CaptureFeedbackShot()
        {
            // The mask is hidden before the capture and shown again on both success and failure,
            // so the screenshot holds only the window behind it.
            try
            {
                var win = this;
                FeedbackPopupMask.Visibility = Visibility.Collapsed;
                // An empty Invoke at Render priority lets pending layout and render work run, so
                // the collapsed mask is drawn away before the delay.
                Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
                // The 180 ms pause gives the screen time to show the updated frame; CopyFromScreen
                // reads actual screen pixels, so without it the mask may still appear.
                await System.Threading.Tasks.Task.Delay(180);

                // The DPI factors default to 1.0 when the window has no presentation source, as
                // when it is not yet shown.
                double dpiX = 1.0, dpiY = 1.0;
                var pres = PresentationSource.FromVisual(win);
                if (pres != null)
                {
                    // M11 and M22 are the device-pixel scales. At 144 DPI both are 1.5, so a 1200
                    // x 800 window becomes 1800 x 1200 pixels.
                    dpiX = pres.CompositionTarget.TransformToDevice.M11;
                    dpiY = pres.CompositionTarget.TransformToDevice.M22;
                }
                // PointToScreen already returns device pixels, so only the width and height are
                // scaled by the DPI factors.
                var winPt = win.PointToScreen(new Point(0, 0));
                int x = (int)winPt.X, y = (int)winPt.Y;
                // Math.Max keeps each size at least 1, because a Bitmap cannot be created with
                // zero width or height.
                int w = (int)Math.Max(win.ActualWidth * dpiX, 1);
                int h = (int)Math.Max(win.ActualHeight * dpiY, 1);

                // shot is set inside the worker lambda and read only after the await, once the
                // task has finished.
                string shot = null;
                // Copying and encoding run on a thread-pool thread; only plain numbers cross into
                // it, no WPF objects.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var bmp = new System.Drawing.Bitmap(w, h))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.CopyFromScreen(new System.Drawing.Point(x, y), System.Drawing.Point.Empty, new System.Drawing.Size(w, h));
                        }
                        // The string is encoded before the using block ends, while the bitmap is
                        // still valid.
                        shot = FeedbackShotHelper.EncodeToBase64(bmp);
                    }
                });

                _feedbackShotBase64 = shot;
                FeedbackPopupMask.Visibility = Visibility.Visible;
                // The preview is decoded back from the stored string, so it shows exactly what
                // will be sent.
                ImgFeedbackShot.Source = FeedbackShotHelper.FromBase64(_feedbackShotBase64);
                FeedbackShotPreview.Visibility = Visibility.Visible;
                BtnFeedbackShotDel.Visibility = Visibility.Visible;
                BtnFeedbackShot.Content = "📷 重新截图";
                // The size estimate treats four base64 characters as three bytes. For 40000
                // characters: 40000*3/4 = 30000 bytes, and 30000/1024 = 29 KB with integer
                // division.
                SetFeedbackStatus($"已附加截图（约 {_feedbackShotBase64.Length * 3 / 4 / 1024} KB），会随反馈一起提交", null);
            }
            catch (Exception ex)
            {
                FeedbackPopupMask.Visibility = Visibility.Visible;
                SetFeedbackStatus("截图失败：" + ex.Message, FeedbackDangerColor());
            }
        }

        /// <summary>
        /// CaptureFeedbackShot is async void and catches its own exceptions, so nothing reaches
        /// this handler.
        /// </summary>
        private void BtnFeedbackShot_Click(object sender, RoutedEventArgs e) => CaptureFeedbackShot();

        /// <summary>
        /// Clearing _feedbackShotBase64 means the next new report is sent with an empty screenshot
        /// field.
        /// </summary>
        private void BtnFeedbackShotDel_Click(object sender, RoutedEventArgs e)
        {
            _feedbackShotBase64 = null;
            ImgFeedbackShot.Source = null;
            FeedbackShotPreview.Visibility = Visibility.Collapsed;
            BtnFeedbackShotDel.Visibility = Visibility.Collapsed;
            BtnFeedbackShot.Content = "📷 添加截图";
        }

        // ── 弹窗 ─────────────────────────────
        private void FeedbackPopupMask_MouseDown(object sender, MouseButtonEventArgs e) => HideFeedbackPopup();
        /// <summary>
        /// Marks the press handled so it stops bubbling up. If the card sits inside the mask, the
        /// mask's handler would otherwise close the popup on a click inside the card.
        /// </summary>
        private void FeedbackPopupCard_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
        private void BtnFeedbackPopupClose_Click(object sender, RoutedEventArgs e) => HideFeedbackPopup();

        /// <summary>
        /// Handles both submit modes. In each, the button is disabled and _feedbackSubmitting is
        /// set for the network call, then both are reset once the call has succeeded, failed or
        /// thrown.
        /// </summary>
        private async void BtnFeedbackPopupSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Drops repeat clicks while a request is in flight, so one click cannot create two
            // tickets or follow-ups.
            if (_feedbackSubmitting) return;
            string content = TxtFeedbackPopupContent.Text.Trim();

            // 补充模式
            if (_feedbackSupplementMode)
            {
                // After a follow-up is accepted, the button reads close and another press only
                // hides the popup.
                if (_feedbackSupplementSubmitted) { HideFeedbackPopup(); return; }
                if (string.IsNullOrEmpty(content)) { SetFeedbackStatus("请先写补充说明", FeedbackDangerColor()); return; }
                _feedbackSubmitting = true;
                BtnFeedbackPopupSubmit.IsEnabled = false;
                SetFeedbackStatus("正在提交...", null);
                try
                {
                    // A missing username is sent as "admin", the same default the new-ticket
                    // branch uses.
                    string userId = CurrentSession.Username ?? "admin";
                    var resp = await ApiHelper.PostAsync("/api/cloud/feedback/followup", new { ticket_id = _feedbackTicketId, content, user_id = userId });
                    // A null response and a missing or false success field both fall to the
                    // failure branch. Text that is not JSON makes Parse throw, which the catch
                    // reports.
                    var json = resp != null ? JObject.Parse(resp) : null;
                    if (json != null && json.Value<bool>("success"))
                    {
                        // The flag must be set before ShowFeedbackReplyPanel, which keeps the
                        // panel visible only when there is a reply or this flag is set.
                        _feedbackSupplementSubmitted = true;
                        // Shows the earlier reply with the just-sent follow-up under it, then
                        // clears the box for the next text.
                        ShowFeedbackReplyPanel(_feedbackReplyContent, _feedbackReplyAt, content);
                        TxtFeedbackHint.Text = "把遇到的问题、BUG 或想要的功能写在下面，开发人员会定期查看处理；未处理的这段时间里你可以随时修改。";
                        TxtFeedbackPopupContent.Text = "";
                        BtnFeedbackPopupSubmit.Content = "关 闭";
                        SetFeedbackStatus("已提交补充，开发人员会继续处理，可以放心关闭", FeedbackSuccessColor());
                    }
                    else
                    {
                        // ?? binds tighter than ?:, so a null response reads "无响应" and a response
                        // without an error field reads "未知错误".
                        SetFeedbackStatus("提交失败：" + (json == null ? "无响应" : json.Value<string>("error") ?? "未知错误"), FeedbackDangerColor());
                    }
                }
                catch (Exception ex)
                {
                    SetFeedbackStatus("提交失败：" + ex.Message, FeedbackDangerColor());
                }
                BtnFeedbackPopupSubmit.IsEnabled = true;
                _feedbackSubmitting = false;
                return;
            }

            // 新建模式
            if (_lastSavedContent != null && content == _lastSavedContent) { HideFeedbackPopup(); return; }
            // The unchanged-content check runs before the empty check. Once saved, an identical
            // press closes the popup; empty text is rejected either way.
            if (string.IsNullOrEmpty(content)) { SetFeedbackStatus("请先输入反馈内容", FeedbackDangerColor()); return; }

            _feedbackSubmitting = true;
            BtnFeedbackPopupSubmit.IsEnabled = false;
            // The status shows the same size estimate as after capture when a screenshot is
            // attached.
            SetFeedbackStatus(_feedbackShotBase64 != null ? $"正在提交（含截图约 {_feedbackShotBase64.Length * 3 / 4 / 1024} KB），请稍候..." : "正在提交...", null);
            try
            {
                string uid = CurrentSession.Username ?? "admin";
                // The display name falls back to a fixed label for "admin" and to the user id for
                // anyone else. With DisplayName empty and uid "u01", user_name is "u01".
                string uname = string.IsNullOrEmpty(CurrentSession.DisplayName) ? (uid == "admin" ? "管理员" : uid) : CurrentSession.DisplayName;
                var body = new Dictionary<string, object>
                {
                    ["content"] = content,
                    ["user_id"] = uid,
                    ["user_name"] = uname,
                    ["store_name"] = CurrentSession.StoreName ?? "",
                    ["contact_info"] = CurrentSession.StorePhone ?? "",
                    ["page_url"] = _feedbackSourceUrl ?? "",
                    ["page_title"] = _feedbackSourceTitle ?? "",
                    ["screenshot"] = _feedbackShotBase64 ?? ""
                };
                // The third argument is 60000 here, well above the 3000 the logout call passes,
                // because the body may carry a base64 screenshot.
                var resp = await ApiHelper.PostAsync("/api/cloud/feedback/ticket", body, 60000);
                var json = resp != null ? JObject.Parse(resp) : null;
                if (json != null && json.Value<bool>("success"))
                {
                    // Saving the trimmed text lets TextChanged and the next press tell whether the
                    // box still matches what the server holds.
                    _lastSavedContent = content;
                    BtnFeedbackPopupSubmit.Content = "关 闭";
                    SetFeedbackStatus("已保存成功，可以放心关闭；处理前随时可以回来修改", FeedbackSuccessColor());
                }
                else
                {
                    SetFeedbackStatus("提交失败：" + (json == null ? "无响应" : json.Value<string>("error") ?? "未知错误"), FeedbackDangerColor());
                }
            }
            catch (Exception ex)
            {
                SetFeedbackStatus("提交失败：" + ex.Message, FeedbackDangerColor());
            }
            // This reset also runs after a failure, so the user can edit and retry.
            BtnFeedbackPopupSubmit.IsEnabled = true;
            _feedbackSubmitting = false;
        }

        /// <summary>
        /// The panel is shown or hidden here. replyAt is shown as given, with a prefix, and the
        /// follow-up line appears only for non-empty followup.
        /// </summary>
        private void ShowFeedbackReplyPanel(string reply, string replyAt, string followup)
        {
            // The panel stays hidden only when there is no reply and no accepted follow-up in this
            // popup.
            if (string.IsNullOrEmpty(reply) && !_feedbackSupplementSubmitted)
            {
                FeedbackReplyPanel.Visibility = Visibility.Collapsed;
                return;
            }
            FeedbackReplyPanel.Visibility = Visibility.Visible;
            RunFeedbackReply.Text = reply ?? "";
            TxtFeedbackReplyTime.Text = string.IsNullOrEmpty(replyAt) ? "" : "回复于 " + replyAt;
            TxtFeedbackReplyTime.Visibility = string.IsNullOrEmpty(replyAt) ? Visibility.Collapsed : Visibility.Visible;
            if (!string.IsNullOrEmpty(followup))
            {
                RunFeedbackFollowup.Text = followup;
                TxtFeedbackFollowup.Visibility = Visibility.Visible;
            }
            else
            {
                TxtFeedbackFollowup.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Passing null for color selects the neutral colour.
        /// </summary>
        private void SetFeedbackStatus(string text, System.Windows.Media.SolidColorBrush color)
        {
            TxtFeedbackPopupStatus.Text = text;
            // A null color falls back to the theme's TextMuted brush. If that resource is missing
            // or not a SolidColorBrush, a fixed grey is used.
            TxtFeedbackPopupStatus.Foreground = color
                ?? TryFindResource("TextMuted") as System.Windows.Media.SolidColorBrush
                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x80));
        }

        /// <summary>
        /// A new brush is created on each call, so callers never share one mutable instance.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush FeedbackSuccessColor() =>
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A));
        private static System.Windows.Media.SolidColorBrush FeedbackDangerColor() =>
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));

        /// <summary>
        /// Keeps the button label and status in step with the text, but only after a save or while
        /// writing a follow-up.
        /// </summary>
        private void TxtFeedbackPopupContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_feedbackSupplementMode)
            {
                // Once a follow-up is accepted, typing changes neither the status nor the button.
                if (_feedbackSupplementSubmitted) return;
                if (!string.IsNullOrWhiteSpace(TxtFeedbackPopupContent.Text))
                    SetFeedbackStatus("写好后点「提 交 补 充」发送给开发人员", null);
                return;
            }
            // Before the first successful save there is nothing to compare against, so the label
            // stays as it is.
            if (_lastSavedContent == null) return;
            // The text is trimmed the same way as on submit, so only leading or trailing spaces
            // still count as unchanged.
            if (TxtFeedbackPopupContent.Text.Trim() == _lastSavedContent)
            {
                BtnFeedbackPopupSubmit.Content = "关 闭";
                SetFeedbackStatus("已保存成功，可以放心关闭；处理前随时可以回来修改", FeedbackSuccessColor());
            }
            else
            {
                BtnFeedbackPopupSubmit.Content = "提 交";
                SetFeedbackStatus("内容已改动，点「提 交」重新保存", null);
            }
        }

        // ── 反馈页面标识 ─────────────────────
        public string CurrentPageKeyForError() => BuildPagePathKey();
        /// <summary>
        /// Both public methods give the current page's key and readable title, built the same way
        /// as for the feedback page fields.
        /// </summary>
        public string CurrentPageTitleForError() => BuildPagePathText();

        private string BuildPagePathKey()
        {
            // With no active tab the key is just the active nav key, or empty when that is null.
            if (_activeTab == null) return (_activeNav) ?? string.Empty;
            string nav = _activeTab.ParentNav ?? string.Empty;
            string key = _activeTab.Key ?? string.Empty;
            // For ParentNav "stock" and Key "batch" the key is "stock/batch"; with no parent nav
            // it is just "batch".
            return string.IsNullOrEmpty(nav) ? key : nav + "/" + key;
        }

        /// <summary>
        /// For ParentNav "stock" and Title "库存" the result is "查询 &gt; 库存". With no tab it is the
        /// nav's display name alone.
        /// </summary>
        private string BuildPagePathText()
        {
            if (_activeTab == null)
            {
                string t = NavDisplayName(_activeNav);
                return string.IsNullOrEmpty(t) ? string.Empty : t;
            }
            string nav = NavDisplayName(_activeTab.ParentNav);
            string title = _activeTab.Title ?? string.Empty;
            // The nav name is dropped when it is empty or equal to the tab title, so a page never
            // reads "首页 > 首页".
            if (string.IsNullOrEmpty(nav) || nav == title) return title;
            return nav + " > " + title;
        }

        /// <summary>
        /// Maps the known nav keys to display names; any other key is returned unchanged and null
        /// becomes empty.
        /// </summary>
        private static string NavDisplayName(string navKey)
        {
            switch (navKey)
            {
                case "dashboard": return "首页";
                case "cashier": return "收银台";
                case "retail": return "零售";
                case "archive": return "档案";
                case "management": return "管理";
                case "document": return "单据";
                case "stock": return "查询";
                case "expiry": return "效期";
                case "price": return "价格";
                case "promotion": return "促销";
                case "report": return "报表";
                case "member": return "会员";
                case "purchase": return "采购";
                case "wholesale": return "批发";
                default: return navKey ?? string.Empty;
            }
        }

        // ── 窗口控制 ─────────────────────────
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Logs out only after the user confirms. The logout post gets 3000 as its third argument.
        /// </summary>
        private async void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (ModernMessageBox.ShowYesNo("确定要退出登录吗？", "退出确认", ModernMessageBox.MsgBoxType.Warning, this, null, null) == true)
            {
                // Whatever the server does, the app returns to login. A failed call only changes
                // the message: "服务端不在线" when the error text contains "无法连接服务器", otherwise one
                // saying the server did not respond.
                try { await ApiHelper.PostAsync("/api/auth/logout", new { user_id = CurrentSession.UserId, session_id = CurrentSession.SessionId }, 3000); }
                catch (Exception ex) { ModernMessageBox.Show(ex.Message?.Contains("无法连接服务器") == true ? "服务端不在线，已退出登录" : "退出登录时服务端没有响应，已退出登录", "提示", ModernMessageBox.MsgBoxType.Warning, this); }
                (Application.Current as App)?.ReturnToLogin();
            }
        }

        /// <summary>
        /// DragMove is called only while the left button is down, so other buttons do not start a
        /// window drag.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

        // ── 版本更新检查 ─────────────────────
        private async void CheckForUpdateAsync()
        {
            // This background check only reveals the badge. Errors and a null result are ignored,
            // so the window opens even when the check fails.
            try
            {
                var svc = new UpdateService();
                // Each check uses a new UpdateService on the production channel with an empty
                // second argument; the badge handler repeats this call.
                var result = await svc.CheckUpdateAsync(UpdateChannel.Production, "");
                if (result != null && result.HasUpdate) UpdateBadge.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>
        /// Checking again on click shows the current state, even after the badge appeared.
        /// </summary>
        private async void UpdateBadge_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled keeps it from reaching parent handlers, such as the title
            // bar's drag.
            e.Handled = true;
            try
            {
                var svc = new UpdateService();
                var result = await svc.CheckUpdateAsync(UpdateChannel.Production, "");
                // When no update is found, including after a check error, the detail text is shown
                // followed by a note that the version is current.
                if (result.HasUpdate)
                {
                    var dlg = new UpdateNoticeWindow(result, null) { Owner = this };
                    if (dlg.ShowDialog() == true)
                    {
                        // The progress window opens only if the notice dialog returns true. An
                        // exception while creating it is shown in a dialog instead of reaching the
                        // outer catch.
                        try { new UpdateProgressWindow(result.DownloadUrl, result.RemoteVersion, result.UpdateDescription, result.FileSize) { Owner = this }.ShowDialog(); }
                        catch (Exception ex)
                        {
                            new ModalDialog("升级失败",
                                new TextBlock { Text = "升级窗口创建失败：" + ex.Message, TextWrapping = TextWrapping.Wrap, FontSize = 14 },
                                new (string, Action<ModalDialog>, System.Windows.Media.Brush)[] { ("确定", w => w.Close(), System.Windows.Media.Brushes.Gray) }).ShowDialog();
                        }
                    }
                }
                else
                {
                    var d = BuildUpdateCheckDetail(result);
                    new ModalDialog("检查更新",
                        new TextBlock { Text = d + "\n\n当前已是最新版本", TextWrapping = TextWrapping.Wrap, FontSize = 14 },
                        new (string, Action<ModalDialog>, System.Windows.Media.Brush)[] { ("确定", w => w.Close(), System.Windows.Media.Brushes.Gray) }).ShowDialog();
                }
            }
            catch (Exception ex)
            {
                new ModalDialog("检查更新",
                    new TextBlock { Text = "检查更新失败：" + ex.Message, TextWrapping = TextWrapping.Wrap, FontSize = 14 },
                    new (string, Action<ModalDialog>, System.Windows.Media.Brush)[] { ("确定", w => w.Close(), System.Windows.Media.Brushes.Gray) }).ShowDialog();
            }
        }

        /// <summary>
        /// Builds a multi-line report of channel, current and remote version and version-file URL.
        /// The download URL is added only when present, and a check error replaces the update
        /// verdict line.
        /// </summary>
        private string BuildUpdateCheckDetail(UpdateCheckResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("【升级检测详情】");
            sb.AppendLine("路由来源：正式通道");
            sb.AppendLine("通道：" + (result.Channel ?? "未知"));
            sb.AppendLine("当前版本：" + (result.CurrentVersion ?? "-"));
            sb.AppendLine("远程版本：" + (result.RemoteVersion ?? "-"));
            sb.AppendLine("版本文件：" + (result.VersionUrl ?? "-"));
            if (!string.IsNullOrEmpty(result.DownloadUrl)) sb.AppendLine("下载地址：" + result.DownloadUrl);
            if (!string.IsNullOrEmpty(result.CheckError)) sb.AppendLine("检测结果：异常 - " + result.CheckError);
            else sb.AppendLine("检测结果：" + (result.HasUpdate ? "发现新版本" : "已是最新版本"));
            // TrimEnd removes the newline left by the last AppendLine, so the caller's "\n\n"
            // gives exactly one blank line.
            return sb.ToString().TrimEnd();
        }

        // ── 版本号文本点击 ──────────────────
        private void VersionText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Counts clicks; a gap of more than 2 seconds resets the count. Clicks at 0, 1, 2.5, 4
            // and 5.5 s have gaps of at most 1.5 s, so the fifth triggers.
            var now = DateTime.Now;
            if ((now - _lastVersionClick).TotalSeconds > 2) _versionClickCount = 0;
            _versionClickCount++;
            _lastVersionClick = now;
            // The count is reset right after the trigger, so the next action again needs five
            // quick clicks.
            if (_versionClickCount < 5) return;
            _versionClickCount = 0;
            try
            {
                string cid = CurrentSession.CustomerId ?? "";
                var slugChars = new System.Text.StringBuilder();
                // Only letters and digits of the lower-cased customer id are kept: "AB-12 x"
                // becomes "ab12x". char.IsLetterOrDigit also keeps non-ASCII letters.
                foreach (char c in cid.ToLowerInvariant()) if (char.IsLetterOrDigit(c)) slugChars.Append(c);
                // An empty or all-symbol id becomes "unknown", so the path is never empty.
                string slug = slugChars.Length > 0 ? slugChars.ToString() : "unknown";
                string url = (ApiHelper.GetBaseUrl() ?? "").TrimEnd('/');
                // With no base URL nothing is opened, rather than starting a bare relative path.
                if (string.IsNullOrEmpty(url)) return;
                // UseShellExecute lets the system open the URL with its default handler. Any error
                // is ignored.
                Process.Start(new ProcessStartInfo(url + "/" + slug + "sql") { UseShellExecute = true });
            }
            catch { }
        }

        // ── 底栏迁移到侧边栏 ────────────────
        private void BuildFooterToSidebar()
        {
            try
            {
                // Builds the footer only when the sidebar border's child is a Grid; otherwise it
                // returns with no footer.
                var sidebarGrid = SidebarBorder?.Child as Grid;
                if (sidebarGrid == null) return;

                // 确保有 Auto 行
                bool hasAutoRow = false;
                // An auto-height row is added only if none exists. The footer always goes in the
                // last row, whichever row that is.
                foreach (var rd in sidebarGrid.RowDefinitions)
                    if (rd.Height.IsAuto) { hasAutoRow = true; break; }
                if (!hasAutoRow)
                    sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                int footerRow = sidebarGrid.RowDefinitions.Count - 1;

                // 从主题资源取颜色
                System.Windows.Media.Brush sidebarMuted = null, sidebarAccent = null;
                // Theme brushes are used when found, with Gray and SteelBlue as fallbacks, so the
                // footer is still drawn without a theme.
                var tSide = TryFindResource("SidebarText") as System.Windows.Media.Brush;
                if (tSide != null) sidebarMuted = tSide;
                if (sidebarMuted == null) sidebarMuted = System.Windows.Media.Brushes.Gray;
                var tAccent = TryFindResource("Accent") as System.Windows.Media.Brush;
                if (tAccent != null) sidebarAccent = tAccent;
                if (sidebarAccent == null) sidebarAccent = System.Windows.Media.Brushes.SteelBlue;

                var margin = new Thickness(0, 4, 0, 4);

                // The container bottom-aligns in its row and stacks three auto-height rows:
                // customer, id, version.
                var container = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Bottom, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 8, 0, 8) };
                for (int r = 0; r < 3; r++)
                    container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // addRow sets the row index before adding the text, so each one lands in its own
                // row.
                Action<int, System.Windows.Controls.TextBlock> addRow = (r, tb) =>
                {
                    Grid.SetRow(tb, r);
                    container.Children.Add(tb);
                };

                // All three texts share width 84 with ellipsis trimming and no wrapping, so long
                // values stay on one line. Each starts as "—" and is kept in a field for later
                // updates.
                _footerCustomerText = new System.Windows.Controls.TextBlock
                {
                    Text = "—",
                    FontSize = 10,
                    Foreground = sidebarAccent,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    TextWrapping = System.Windows.TextWrapping.NoWrap,
                    Width = 84,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = margin
                };
                addRow(0, _footerCustomerText);

                _footerIdText = new System.Windows.Controls.TextBlock
                {
                    Text = "—",
                    FontSize = 10,
                    Foreground = sidebarMuted,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    TextWrapping = System.Windows.TextWrapping.NoWrap,
                    Width = 84,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = margin
                };
                addRow(1, _footerIdText);

                _footerVersionText = new System.Windows.Controls.TextBlock
                {
                    Text = "—",
                    FontSize = 10,
                    Foreground = sidebarAccent,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    TextWrapping = System.Windows.TextWrapping.NoWrap,
                    Width = 84,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "点击查看版本信息",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = margin
                };
                // Clicks on the version text go to the five-click handler above.
                _footerVersionText.MouseLeftButtonUp += VersionText_MouseLeftButtonUp;
                addRow(2, _footerVersionText);

                // Any exception during construction is swallowed, so a missing footer does not
                // stop the window from loading.
                Grid.SetRow(container, footerRow);
                sidebarGrid.Children.Add(container);
            }
            catch (Exception) { }
        }
    }
}
