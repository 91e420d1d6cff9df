/*
 * Collects an error's message, stack trace, page context and an optional window screenshot, and
 * files them as a feedback ticket through the cloud feedback endpoint. ShowForError captures the
 * owner window first and then opens the dialog modally; if the dialog cannot be created or shown,
 * it falls back to a MessageBox with the same error text. ReportSilently builds the same content
 * without a screenshot and posts it in the background with no UI. Inside the dialog the screenshot
 * can be retaken or removed, and the submit button turns into a close button after one successful
 * post. Both paths share BuildContentStatic and the page_url prefix that marks these tickets as
 * client errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 报错反馈弹窗：捕获异常时弹出，门店人员可在弹窗里把「错误提示 + 界面截图」
    /// 一次性提交为反馈工单，无需另外截图。
    /// ShowForError 是统一入口：弹窗自身打开失败时兜底退回 MessageBox，绝不吞错误。
    /// </summary>
    public partial class ErrorReportDialog : Window
    {
        /// <summary>报错反馈的页面标识前缀（后台按前缀归类，区别于人工截图反馈）。</summary>
        private const string ErrorPageUrlPrefix = "client_error:";

        private readonly string _errTitle;
        private readonly string _errMessage;   // 给人看的一句话
        private readonly string _errDetail;    // 完整异常堆栈（技术详情，提交时一并发）
        private readonly string _pageKey;
        private readonly string _pageTitle;
        /// <summary>
        /// The screenshot currently attached, as base64, or null or empty when there is none.
        /// Retaking replaces it, deleting clears it, and submit sends whatever is here.
        /// </summary>
        private string _shotBase64;
        /// <summary>
        /// True only while a post is in progress; it blocks overlapping submit clicks.
        /// </summary>
        private bool _submitting;
        /// <summary>
        /// Set after a successful post, so the next click on the submit button just closes the
        /// dialog.
        /// </summary>
        private bool _submitted;

        /// <summary>统一错误入口：先截当前界面，再弹报错反馈窗（弹窗失败退回 MessageBox）。</summary>
        public static void ShowForError(Window owner, string title, Exception ex, string extraHint = null)
        {
            string shot = null;
            // A capture failure is ignored, and the dialog then opens without a screenshot.
            try { shot = FeedbackShotHelper.CaptureWindowBase64(owner); } catch { }

            try
            {
                // The screenshot is taken before this dialog exists, so it shows the owner window
                // as it was when the error happened.
                var dlg = new ErrorReportDialog(owner, title, ex, extraHint, shot);
                dlg.ShowDialog();
            }
            catch (Exception shotEx)
            {
                // 反馈弹窗自身打开失败：退回原来的报错弹窗，绝不能吞掉错误
                MessageBox.Show(
                    (string.IsNullOrEmpty(title) ? "操作失败" : title) + "：" + (ex?.Message ?? "未知错误")
                        + (string.IsNullOrEmpty(extraHint) ? "" : "\n" + extraHint)
                        + "\n\n（反馈对话框打开失败：" + shotEx.Message + "）",
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>静默上报（无界面能力的地方用，不弹框）。</summary>
        public static void ReportSilently(string pageTitle, string pageKey, Exception ex, string note = null)
        {
            // A null exception means there is nothing to report.
            if (ex == null) return;
            try
            {
                var errMessage = (string.IsNullOrEmpty(pageTitle) ? "操作失败" : pageTitle) + "：" + ex.Message;
                var content = BuildContentStatic(errMessage, pageTitle, pageKey, note, ex.ToString());
                var body = new Dictionary<string, object>
                {
                    ["content"] = content,
                    ["user_id"] = CurrentSession.Username ?? "admin",
                    ["user_name"] = string.IsNullOrEmpty(CurrentSession.DisplayName) ? (string.IsNullOrEmpty(CurrentSession.Username) ? "管理员" : CurrentSession.Username) : CurrentSession.DisplayName,
                    ["store_name"] = CurrentSession.StoreName ?? "",
                    ["contact_info"] = CurrentSession.StorePhone ?? "",
                    ["page_url"] = ErrorPageUrlPrefix + (pageKey ?? "silent"),
                    ["page_title"] = string.IsNullOrEmpty(pageTitle) ? "客户端报错" : pageTitle + "（客户端报错）",
                    ["screenshot"] = ""
                };
                // Fire-and-forget: the caller returns at once, and any failure of the post is
                // swallowed inside the task.
                _ = Task.Run(async () =>
                {
                    try { await ApiHelper.PostAsync("/api/cloud/feedback/ticket", body, 60000); } catch { }
                });
            }
            catch { /* 兜底绝不抛 */ }
        }

        private ErrorReportDialog(Window owner, string title, Exception ex, string extraHint, string shotBase64)
        {
            InitializeComponent();

            // owner 可能已关闭 → try/catch 兜底不依赖 owner 存活
            try { if (owner != null && owner.IsVisible) Owner = owner; } catch { }

            _errTitle = string.IsNullOrEmpty(title) ? "操作失败" : title;
            _errMessage = _errTitle + "：" + (ex?.Message ?? "未知错误") + (string.IsNullOrEmpty(extraHint) ? "" : "\n" + extraHint);
            _errDetail = ex?.ToString() ?? "";

            // 上下文：当前页面（供报告标注）
            var main = owner as MainWindow;
            // Page context is available only when the owner is MainWindow; otherwise both values
            // stay empty and the content omits the page line.
            _pageKey = main?.CurrentPageKeyForError() ?? "";
            _pageTitle = main?.CurrentPageTitleForError() ?? "";

            TxtErrTitle.Text = _errTitle;
            TxtErrMessage.Text = _errMessage;
            _shotBase64 = shotBase64;
            if (!string.IsNullOrEmpty(_shotBase64))
            {
                ImgShot.Source = FeedbackShotHelper.FromBase64(_shotBase64);
                ShotPreview.Visibility = Visibility.Visible;
                BtnShotDel.Visibility = Visibility.Visible;
                BtnShot.Content = "📷 重新截图";
                TxtShotHint.Text = "已自动附上出错时的界面截图";
            }
            else
            {
                TxtShotHint.Text = "未能自动截图，可点「添加截图」补一张（选填）";
            }

            TxtStatus.Text = "点「提交反馈给开发人员」即可，错误信息和界面截图会自动发给开发人员，不用另外截图";
        }

        /// <summary>重新截图：隐藏本窗后截父窗口，恢复本窗并替换截图。</summary>
        private void BtnShot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var target = Owner ?? Window.GetWindow(this);
                // Hides this dialog so it does not appear in the capture of the target window.
                Hide();
                // A short pause lets the hidden dialog leave the screen before capture. It blocks
                // the UI thread for that time.
                System.Threading.Thread.Sleep(120);
                var b64 = FeedbackShotHelper.CaptureWindowBase64(target);
                Show();
                // An empty capture keeps the previous screenshot unchanged.
                if (string.IsNullOrEmpty(b64)) { TxtShotHint.Text = "重新截图失败，将使用原截图"; return; }
                _shotBase64 = b64;
                ImgShot.Source = FeedbackShotHelper.FromBase64(_shotBase64);
                ShotPreview.Visibility = Visibility.Visible;
                BtnShotDel.Visibility = Visibility.Visible;
                // Base64 uses 4 characters per 3 bytes, so the size is estimated with integer
                // math. For example, 136534 characters give 409602 / 4 = 102400 bytes, which is
                // 100 KB.
                TxtShotHint.Text = "已重新截图（约 " + (_shotBase64.Length * 3 / 4 / 1024) + " KB）";
            }
            catch { if (!IsVisible) Show(); TxtShotHint.Text = "重新截图失败"; }
        }

        private void BtnShotDel_Click(object sender, RoutedEventArgs e)
        {
            _shotBase64 = null;
            ImgShot.Source = null;
            ShotPreview.Visibility = Visibility.Collapsed;
            BtnShotDel.Visibility = Visibility.Collapsed;
            TxtShotHint.Text = "已删除截图，提交时不含截图";
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a post is running. After a success, the same button closes
            // the dialog.
            if (_submitting) return;
            if (_submitted) { Close(); return; }
            _submitting = true;
            BtnSubmit.IsEnabled = false;
            // Uses the theme's TextMuted brush when that resource exists, otherwise a fixed
            // fallback color.
            TxtStatus.Foreground = TryFindResource("TextMuted") as Brush ?? new SolidColorBrush(Color.FromRgb(107, 114, 128));
            TxtStatus.Text = _shotBase64 != null ? "正在提交（含截图约 " + (_shotBase64.Length * 3 / 4 / 1024) + " KB），请稍候..." : "正在提交...";

            try
            {
                var userId = CurrentSession.Username ?? "admin";
                // Uses the display name first, otherwise the user id, with "admin" mapped to the
                // administrator label.
                var userName = string.IsNullOrEmpty(CurrentSession.DisplayName) ? (userId == "admin" ? "管理员" : userId) : CurrentSession.DisplayName;
                var body = new Dictionary<string, object>
                {
                    ["content"] = BuildContent(),
                    ["user_id"] = userId,
                    ["user_name"] = userName,
                    ["store_name"] = CurrentSession.StoreName ?? "",
                    ["contact_info"] = CurrentSession.StorePhone ?? "",
                    ["page_url"] = ErrorPageUrlPrefix + _pageKey,
                    ["page_title"] = string.IsNullOrEmpty(_pageTitle) ? "客户端报错" : _pageTitle + "（客户端报错）",
                    ["screenshot"] = _shotBase64 ?? ""
                };
                var json = await ApiHelper.PostAsync("/api/cloud/feedback/ticket", body, 60000);
                // A null response is treated as failure and reported as "no response".
                var r = json != null ? JObject.Parse(json) : null;
                if (r != null && r.Value<bool>("success"))
                {
                    // After success, the screenshot buttons and the note box are locked, so what
                    // is shown matches what was sent.
                    _submitted = true;
                    BtnSubmit.Content = "关 闭";
                    BtnShot.IsEnabled = false;
                    BtnShotDel.IsEnabled = false;
                    TxtUserNote.IsReadOnly = true;
                    TxtStatus.Foreground = SuccessColor();
                    TxtStatus.Text = "已提交给开发人员，我们会尽快处理，可以放心关闭";
                }
                else
                {
                    TxtStatus.Foreground = DangerColor();
                    TxtStatus.Text = "提交失败：" + (r == null ? "无响应" : (r.Value<string>("error") ?? "未知错误")) + "（内容已保留，可再点一次重试）";
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Foreground = DangerColor();
                TxtStatus.Text = "提交失败：" + ex.Message + "（内容已保留，可再点一次重试）";
            }
            // Runs after both success and failure, so a failed submit can be retried with the same
            // content.
            BtnSubmit.IsEnabled = true;
            _submitting = false;
        }

        /// <summary>
        /// 组装反馈内容：给人看的报错信息 + 页面、客户端版本、时间、操作场景和截断后的技术信息。
        /// </summary>
        private string BuildContent()
        {
            return BuildContentStatic(_errMessage, _pageTitle, _pageKey,
                TxtUserNote.Text.Trim(), _errDetail);
        }

        /// <summary>
        /// Builds a plain-text ticket body in this order: header with message, optional page line,
        /// client version, local time, optional user note, and the technical detail cut to its
        /// first 1500 characters. For example, a 2000-character stack trace becomes 1500 characters
        /// followed by an ellipsis.
        /// </summary>
        private static string BuildContentStatic(string errMessage, string pageTitle, string pageKey, string note, string detail)
        {
            var sb = new StringBuilder();
            sb.Append("【客户端报错】").Append(errMessage);
            if (!string.IsNullOrEmpty(pageTitle))
                sb.Append("\n页面：").Append(pageTitle).Append(string.IsNullOrEmpty(pageKey) ? "" : "（" + pageKey + "）");
            sb.Append("\n客户端版本：").Append(ClientVersionText());
            sb.Append("\n时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            if (!string.IsNullOrEmpty(note)) sb.Append("\n操作场景：").Append(note);
            if (!string.IsNullOrEmpty(detail))
            {
                var tech = detail.Length > 1500 ? detail.Substring(0, 1500) + "…" : detail;
                sb.Append("\n--- 技术信息 ---\n").Append(tech);
            }
            return sb.ToString();
        }

        /// <summary>客户端版本（程序集版本，构建自动盖）。</summary>
        private static string ClientVersionText()
        {
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (v == null) return "0";
                return v.Revision > 0 ? $"{v.Major:D4}.{v.Minor:D2}.{v.Build:D2}.{v.Revision}" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "0"; }
        }

        /// <summary>
        /// Each call creates a new brush instead of sharing one instance.
        /// </summary>
        private static SolidColorBrush SuccessColor() => new SolidColorBrush(Color.FromRgb(22, 163, 74));
        private static SolidColorBrush DangerColor() => new SolidColorBrush(Color.FromRgb(220, 38, 38));
    }
}
