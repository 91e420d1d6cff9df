/*
 * A WPF control that shows member login data on two tabs: one row per member as a summary, and
 * individual login records. Each tab is fetched from the API one page at a time, using a query
 * string built from its filter controls and page counter. Each load parses the JSON reply, checks
 * its success flag and refills an observable collection bound to a grid. It then recomputes the
 * page count, clamps the current page and updates the info label and Prev/Next buttons.
 * Double-clicking a summary row narrows the detail tab to that member and switches to it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberLoginControl : UserControl
    {
        /// <summary>
        /// Sent as pageSize in both queries and also used to derive page counts, so the client and
        /// server agree on page boundaries.
        /// </summary>
        private const int PageSize = 100;

        /// <summary>
        /// Both collections are bound as ItemsSource in the constructor and are only cleared and
        /// refilled afterwards, so the grids follow without being rebound.
        /// </summary>
        private readonly ObservableCollection<MemberLoginSummaryRow> _summary = new ObservableCollection<MemberLoginSummaryRow>();
        private readonly ObservableCollection<MemberLoginLogRow> _logs = new ObservableCollection<MemberLoginLogRow>();

        // 会员登录汇总：分页
        private int _summaryPage = 1;
        /// <summary>
        /// Set after each successful summary load. The page count never drops below 1, so page 1 is
        /// always valid even when nothing matched.
        /// </summary>
        private int _summaryTotal;
        private int _summaryTotalPages = 1;

        // 登录明细：分页 + 会员筛选（从汇总双击某会员带入）
        private int _logPage = 1;
        private int _logTotal;
        private int _logTotalPages = 1;
        /// <summary>
        /// Zero means no member filter. A positive value adds memberId to the detail query. It is
        /// set by double-clicking a summary row and reset by LogAll_Click.
        /// </summary>
        private int _detailMemberId;
        /// <summary>
        /// Shown in the detail info line only while _detailMemberId is positive.
        /// </summary>
        private string _detailMemberLabel = "";

        /// <summary>
        /// WPF can raise Loaded again when the control is re-added to the visual tree, so this flag
        /// limits the initial fetch to once.
        /// </summary>
        private bool _loaded;

        public MemberLoginControl()
        {
            InitializeComponent();
            // With all pickers cleared, the first queries carry no date bounds.
            DpSummaryStart.SelectedDate = null;
            DpSummaryEnd.SelectedDate = null;
            DpLogStart.SelectedDate = null;
            DpLogEnd.SelectedDate = null;
            GridSummary.ItemsSource = _summary;
            GridLogs.ItemsSource = _logs;

            // 首次显示再加载，避免构造阶段发请求
            this.Loaded += async (s, e) =>
            {
                if (_loaded) return;
                _loaded = true;
                // The summary is awaited before the logs, so the two first requests run one after
                // the other rather than together.
                await LoadSummary();
                await LoadLogs();
            };
        }

        // ── 通用：构建日期区间查询串 ───────────────────────────
        private string BuildRange(DatePicker start, DatePicker end)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Yields "&startDate=…&endDate=…" in yyyy-MM-dd form for whichever pickers have a
            // value, or an empty string when neither does, so the result can be appended to a
            // query that already has parameters.
            if (start.SelectedDate.HasValue) parts.Add("startDate=" + start.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (end.SelectedDate.HasValue) parts.Add("endDate=" + end.SelectedDate.Value.ToString("yyyy-MM-dd"));
            return parts.Count > 0 ? "&" + string.Join("&", parts) : "";
        }

        private string BuildSummaryQuery()
        {
            var parts = new System.Collections.Generic.List<string>();
            // The keyword is trimmed and omitted when blank. It is escaped so characters such as
            // spaces or "&" do not break the query string.
            var kw = (TxtSummaryKeyword.Text ?? "").Trim();
            if (kw.Length > 0) parts.Add("keyword=" + Uri.EscapeDataString(kw));
            if (DpSummaryStart.SelectedDate.HasValue) parts.Add("startDate=" + DpSummaryStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpSummaryEnd.SelectedDate.HasValue) parts.Add("endDate=" + DpSummaryEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            // Page and pageSize are always added, so the query always starts with "?" and is never
            // empty.
            parts.Add("page=" + _summaryPage);
            parts.Add("pageSize=" + PageSize);
            return "?" + string.Join("&", parts);
        }

        // ── 会员登录汇总 ─────────────────────────────────────
        private async Task LoadSummary()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/member-login-logs" + BuildSummaryQuery(), 10000);
                var result = JObject.Parse(json);
                // On a false success flag the server's error is shown and the method returns. The
                // previous rows, totals and buttons are left as they were.
                if (!result.Value<bool>("success"))
                {
                    MessageBox.Show("加载会员登录汇总失败：" + result.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                _summary.Clear();
                // A missing total counts as 0.
                _summaryTotal = result.Value<int?>("total") ?? 0;
                // Ceiling division, e.g. total 0 gives 1 page, total 100 gives 1 page, total 201
                // gives 3 pages.
                _summaryTotalPages = Math.Max(1, (int)Math.Ceiling(_summaryTotal / (double)PageSize));
                // If a narrower filter shrinks the result, e.g. page 5 of now 2 pages, the counter
                // drops to 2. The label and later Prev/Next requests then stay in range. The rows
                // already received are not re-fetched.
                if (_summaryPage > _summaryTotalPages) _summaryPage = _summaryTotalPages;

                // If "rows" is missing or not an array, the grid stays empty after the Clear
                // above.
                var rows = result["rows"] as JArray;
                if (rows != null)
                    foreach (var t in rows) _summary.Add(new MemberLoginSummaryRow(t));

                LblSummaryInfo.Text = $"共 {_summaryTotal} 位会员有登录记录 · 第 {_summaryPage}/{_summaryTotalPages} 页 · 每页 {PageSize} 人；双击行看该会员每次登录";
                // Button states mirror the guards in the Prev/Next handlers.
                BtnSummaryPrev.IsEnabled = _summaryPage > 1;
                BtnSummaryNext.IsEnabled = _summaryPage < _summaryTotalPages;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载会员登录汇总失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Filtering returns to page 1, because the old page number may not exist in the new result
        /// set.
        /// </summary>
        private async void SummaryFilter_Click(object sender, RoutedEventArgs e) { _summaryPage = 1; await LoadSummary(); }
        /// <summary>
        /// Refresh reloads the current page with the current filters.
        /// </summary>
        private async void SummaryRefresh_Click(object sender, RoutedEventArgs e) => await LoadSummary();
        /// <summary>
        /// Enter in the keyword box acts like Filter. The load is started without awaiting it.
        /// LoadSummary catches its own exceptions, so none escape the discarded task.
        /// </summary>
        private void SummaryKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { _summaryPage = 1; _ = LoadSummary(); } }
        private async void SummaryPrev_Click(object sender, RoutedEventArgs e)
        {
            // Also guards against clicks that arrive before the button state is updated.
            if (_summaryPage <= 1) return;
            _summaryPage--;
            await LoadSummary();
        }
        private async void SummaryNext_Click(object sender, RoutedEventArgs e)
        {
            if (_summaryPage >= _summaryTotalPages) return;
            _summaryPage++;
            await LoadSummary();
        }
        private void SummaryExport_Click(object sender, RoutedEventArgs e)
        {
            // Export works on the rows currently in the grid, which is only the loaded page.
            // Failures are reported rather than thrown.
            try { TableExportService.ExportGrid(GridSummary); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void GridSummary_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no summary row selected does nothing.
            if (!(GridSummary.SelectedItem is MemberLoginSummaryRow row)) return;
            _detailMemberId = row.MemberId;
            _detailMemberLabel = row.MemberText;
            // Keyword and dates are cleared and the page reset, so the detail view opens on this
            // member's records alone.
            TxtLogKeyword.Text = "";
            DpLogStart.SelectedDate = null;
            DpLogEnd.SelectedDate = null;
            _logPage = 1;
            // Tab index 1 is the detail tab that GridLogs lives on.
            Tabs.SelectedIndex = 1;
            await LoadLogs();
        }

        // ── 登录明细 ─────────────────────────────────────────
        private string BuildLogQuery()
        {
            var parts = new System.Collections.Generic.List<string>();
            // The member filter is included only when a member was picked from the summary.
            if (_detailMemberId > 0) parts.Add("memberId=" + _detailMemberId);
            var kw = (TxtLogKeyword.Text ?? "").Trim();
            if (kw.Length > 0) parts.Add("keyword=" + Uri.EscapeDataString(kw));
            if (DpLogStart.SelectedDate.HasValue) parts.Add("startDate=" + DpLogStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpLogEnd.SelectedDate.HasValue) parts.Add("endDate=" + DpLogEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            parts.Add("page=" + _logPage);
            parts.Add("pageSize=" + PageSize);
            return "?" + string.Join("&", parts);
        }

        private async Task LoadLogs()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/member-login-logs/detail" + BuildLogQuery(), 10000);
                var result = JObject.Parse(json);
                if (!result.Value<bool>("success"))
                {
                    MessageBox.Show("加载登录明细失败：" + result.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                _logs.Clear();
                _logTotal = result.Value<int?>("total") ?? 0;
                _logTotalPages = Math.Max(1, (int)Math.Ceiling(_logTotal / (double)PageSize));
                if (_logPage > _logTotalPages) _logPage = _logTotalPages;

                var rows = result["rows"] as JArray;
                if (rows != null)
                    foreach (var t in rows) _logs.Add(new MemberLoginLogRow(t));

                // The scope text tells the user whether the list is narrowed to one member or
                // covers all members.
                string scope = _detailMemberId > 0 ? "会员：" + _detailMemberLabel : "全部会员";
                LblLogInfo.Text = $"{scope}　共 {_logTotal} 条登录记录 · 第 {_logPage}/{_logTotalPages} 页 · 每页 {PageSize} 条";
                BtnLogPrev.IsEnabled = _logPage > 1;
                BtnLogNext.IsEnabled = _logPage < _logTotalPages;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载登录明细失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void LogFilter_Click(object sender, RoutedEventArgs e) { _logPage = 1; await LoadLogs(); }
        private async void LogRefresh_Click(object sender, RoutedEventArgs e) => await LoadLogs();
        /// <summary>
        /// Same pattern as SummaryKeyword_KeyDown: a fire-and-forget load that handles its own
        /// errors.
        /// </summary>
        private void LogKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { _logPage = 1; _ = LoadLogs(); } }
        private async void LogAll_Click(object sender, RoutedEventArgs e)
        {
            // Only the member filter is dropped. Keyword and date pickers keep their values for
            // the reload.
            _detailMemberId = 0;
            _detailMemberLabel = "";
            _logPage = 1;
            await LoadLogs();
        }
        private async void LogPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_logPage <= 1) return;
            _logPage--;
            await LoadLogs();
        }
        private async void LogNext_Click(object sender, RoutedEventArgs e)
        {
            if (_logPage >= _logTotalPages) return;
            _logPage++;
            await LoadLogs();
        }
        private void LogExport_Click(object sender, RoutedEventArgs e)
        {
            try { TableExportService.ExportGrid(GridLogs); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// A summary grid row built from one JSON element. Missing strings become empty. The ints go
    /// through ApiHelper.SafeGetInt with 0 as the second argument.
    /// </summary>
    public class MemberLoginSummaryRow
    {
        public MemberLoginSummaryRow() { }

        public MemberLoginSummaryRow(JToken o)
        {
            MemberId = ApiHelper.SafeGetInt(o["memberId"], 0);
            MemberCode = o["memberCode"]?.ToString() ?? "";
            MemberName = o["memberName"]?.ToString() ?? "";
            LoginCount = ApiHelper.SafeGetInt(o["loginCount"], 0);
            FirstLogin = o["firstLogin"]?.ToString() ?? "";
            LastLogin = o["lastLogin"]?.ToString() ?? "";
        }

        public int MemberId { get; set; }
        public string MemberCode { get; set; }
        public string MemberName { get; set; }
        public int LoginCount { get; set; }
        public string FirstLogin { get; set; }
        public string LastLogin { get; set; }
        /// <summary>
        /// The display label, e.g. code "C7" and name "Guest" give "C7 Guest". An empty code gives
        /// the name alone.
        /// </summary>
        public string MemberText => string.IsNullOrEmpty(MemberCode) ? MemberName : MemberCode + " " + MemberName;
    }

    /// <summary>
    /// A detail grid row built from one JSON login record. Every field is kept as a string, and
    /// missing ones become empty.
    /// </summary>
    public class MemberLoginLogRow
    {
        public MemberLoginLogRow() { }

        public MemberLoginLogRow(JToken o)
        {
            MemberCode = o["memberCode"]?.ToString() ?? "";
            MemberName = o["memberName"]?.ToString() ?? "";
            DeskId = o["deskId"]?.ToString() ?? "";
            OpenId = o["openId"]?.ToString() ?? "";
            CreatedAt = o["createdAt"]?.ToString() ?? "";
        }

        public string MemberCode { get; set; }
        public string MemberName { get; set; }
        public string DeskId { get; set; }
        public string OpenId { get; set; }
        public string CreatedAt { get; set; }
        /// <summary>
        /// Same label rule as MemberLoginSummaryRow.MemberText, so both grids show members the same
        /// way.
        /// </summary>
        public string MemberText => string.IsNullOrEmpty(MemberCode) ? MemberName : MemberCode + " " + MemberName;
    }
}
