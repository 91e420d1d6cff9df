/*
 * Shows a paged log of member point changes fetched from the server, filtered by an optional date
 * range and by either a chosen member id or a free-text member keyword. The search button, the
 * quick-date buttons and ShowMemberHistory reset the pager and reload. The pager calls back into
 * LoadDataAsync on page changes and reads _total for its count. LoadDataAsync refills the shared
 * _rows collection that the grid is bound to, and the export writes whatever page is currently in
 * _rows to a CSV file. Request and parse errors are shown in an error dialog instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;
using System.IO;
using System.Threading.Tasks;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberPointsLogControl : UserControl
    {
        /// <summary>
        /// Maps server change_type codes to display labels; GetChangeTypeName falls back to the raw
        /// code for anything not listed here.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ChangeTypeNames
            = new System.Collections.Generic.Dictionary<string, string>
        {
            { "earn", "消费获得" },
            { "use", "积分抵扣" },
            { "deduct", "余额扣减" },
            { "adjustment", "调整单" },
            { "return_deduct", "退货扣回" }
        };

        /// <summary>
        /// Row count from the last successful load. The pager reads it through the delegate passed
        /// in the constructor, so it is set before Pager.SetTotal is called.
        /// </summary>
        private int _total;

        public MemberPointsLogControl()
        {
            InitializeComponent();
            // The grid stays bound to this one collection instance. LoadDataAsync clears and
            // refills it rather than replacing it, so the binding is never lost.
            DataGrid.ItemsSource = _rows;

            // The page and size arguments are ignored because LoadDataAsync reads Pager.Page and
            // Pager.PageSize itself. The task is discarded, which works because LoadDataAsync
            // catches its own exceptions.
            Pager.Attach(() => _total, (page, size) => { var ignored = LoadDataAsync(); });
            Loaded += MemberPointsLogControl_Loaded;
            // The default filter is today only, and it is in place before the first load from the
            // Loaded handler.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        private async void MemberPointsLogControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private ObservableCollection<LogRow> _rows = new ObservableCollection<LogRow>();

        /// <summary>
        /// Fire-and-forget entry point for callers outside the control; any exception is swallowed.
        /// </summary>
        public async void ReloadData()
        {
            try
            {
                await LoadDataAsync();
            }
            catch
            {
                // 忽略错误
            }
        }
        
        /// <summary>
        /// Clears both dates so the member's history is shown across all dates. If the control has
        /// not loaded yet, the Loaded handler performs the load with these filters.
        /// </summary>
        public void ShowMemberHistory(int memberId, string memberName, string cardNo, string memberCode, string phone = "", double points = 0)
        {
            if (memberId <= 0) return;
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            MfbMember.SetSelectedMember(memberId, memberName, cardNo, memberCode, phone, 0, points, 0);
            Pager.Reset();
            if (IsLoaded) { var ignored = LoadDataAsync(); }
        }

        private async Task LoadDataAsync()
        {
            try
            {
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                var urlList = new List<string>();
                if (!string.IsNullOrEmpty(startDate))
                    urlList.Add($"startDate={startDate}");
                if (!string.IsNullOrEmpty(endDate))
                    urlList.Add($"endDate={endDate}");
                // A selected member id takes priority, and the typed keyword is used only when no
                // member is selected. Only the keyword is escaped, since the dates are produced in
                // a fixed yyyy-MM-dd format.
                if (MfbMember.SelectedMemberId > 0)
                    urlList.Add($"memberId={MfbMember.SelectedMemberId}");
                else
                {
                    string memberKeyword = MfbMember.KeywordText;
                    if (!string.IsNullOrEmpty(memberKeyword))
                        urlList.Add("memberKeyword=" + Uri.EscapeDataString(memberKeyword));
                }
                urlList.Add($"page={Pager.Page}");
                urlList.Add($"size={Pager.PageSize}");

                string url = "/api/member-points-log?" + string.Join("&", urlList);
                string resultText = await ApiHelper.GetAsync(url, 10000);
                
                JObject result = JObject.Parse(resultText);
                
                // A missing or false success flag is treated as a failure. The server's error text
                // is shown, or a fallback message if it sends none.
                if (result["success"] == null || !result["success"].Value<bool>())
                {
                    var errStr = result["error"]?.ToString() ?? "未知错误";
                    ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", new Exception(errStr), null);
                    return;
                }

                // API 返回格式为分页格式：data 包含 rows 和 total
                var dataResult = result["data"];
                // The old rows are cleared only after a successful response, so a failed request
                // leaves the previous page on screen.
                _rows.Clear();
                
                var rowsArray = dataResult?["rows"] as JArray;
                if (rowsArray != null)
                {
                    foreach (var row in rowsArray)
                    {
                        _rows.Add(new LogRow
                        {
                            CreatedAt = row.Value<string>("created_at") ?? "",
                            MemberName = row.Value<string>("member_name") ?? "",
                            MemberCode = row.Value<string>("member_code") ?? "",
                            Before = row.Value<double?>("points_before") ?? 0,
                            Change = row.Value<double?>("change_amount") ?? 0,
                            After = row.Value<double?>("points_after") ?? 0,
                            ChangeType = row.Value<string>("change_type") ?? "",
                            ChangeTypeName = GetChangeTypeName(row.Value<string>("change_type") ?? ""),
                            OrderNo = row.Value<string>("order_no") ?? "",
                            Remark = row.Value<string>("remark") ?? ""
                        });
                    }
                }

                // Reads total as a long and narrows it to an int; a missing data object or total
                // gives 0, and the summary then shows 0.
                _total = (int?)(long?)dataResult?["total"] ?? 0;
                Pager.SetTotal(_total);
                TxtSummary.Text = $"共 {_total} 条";
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex, null);
            }
        }

        /// <summary>
        /// For example, "earn" returns its mapped label, while an unlisted code such as "bonus" is
        /// returned unchanged as "bonus".
        /// </summary>
        private string GetChangeTypeName(string code)
        {
            return ChangeTypeNames.TryGetValue(code, out var name) ? name : code;
        }

        /// <summary>
        /// One grid row. Numeric fields default to 0 when the server omits them, and ChangeTypeName
        /// holds the display label for ChangeType.
        /// </summary>
        public class LogRow
        {
            public string CreatedAt { get; set; }
            public string MemberName { get; set; }
            public string MemberCode { get; set; }
            public double Before { get; set; }
            public double Change { get; set; }
            public double After { get; set; }
            public string ChangeType { get; set; } = "";
            public string ChangeTypeName { get; set; }
            public string OrderNo { get; set; }
            public string Remark { get; set; }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            Pager.Reset();
            // Not awaited; LoadDataAsync reports its own errors, so nothing escapes here.
            LoadDataAsync();
        }

        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            // Button tags select the range: "0" is today, "-1" is yesterday, "-6" is the last
            // seven days including today, and "month" runs from the 1st of the month to today. Any
            // other tag leaves the dates unchanged but still reloads.
            QuickDateHelper.Highlight(sender);
            if (sender is Button btn)
            {
                string tag = btn.Tag?.ToString() ?? "";
                DateTime today = DateTime.Today;

                if (tag == "0")
                {
                    DpStart.SelectedDate = today;
                    DpEnd.SelectedDate = today;
                }
                else if (tag == "-1")
                {
                    var y = today.AddDays(-1);
                    DpStart.SelectedDate = y;
                    DpEnd.SelectedDate = y;
                }
                else if (tag == "-6")
                {
                    DpStart.SelectedDate = today.AddDays(-6);
                    DpEnd.SelectedDate = today;
                }
                else if (tag == "month")
                {
                    DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1);
                    DpEnd.SelectedDate = today;
                }
                Pager.Reset();
                LoadDataAsync();
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Only the rows currently loaded are exported, which is a single page and not the full
            // filtered result.
            if (_rows.Count == 0)
            {
                System.Windows.MessageBox.Show("没有数据可导出", "提示");
                return;
            }

            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV文件|*.csv",
                FileName = $"积分流水_{DateTime.Now:yyyyMMdd}.csv"
            };
            if (sfd.ShowDialog() != true) return;

            var sb = new System.Text.StringBuilder();
            // The header uses the same column order as the per-row line below. Text fields pass
            // through ListColumnSettings.Csv, and numbers use two decimals, so 12.5 is written as
            // 12.50.
            sb.AppendLine("\uFEFF时间,会员,会员编码,变动前积分,变动积分,变动后积分,类型,关联单号,备注");
            foreach (var row in _rows)
                sb.AppendLine($"{ListColumnSettings.Csv(row.CreatedAt)},{ListColumnSettings.Csv(row.MemberName)},{ListColumnSettings.Csv(row.MemberCode)},{row.Before:0.00},{row.Change:0.00},{row.After:0.00},{ListColumnSettings.Csv(row.ChangeTypeName)},{ListColumnSettings.Csv(row.OrderNo)},{ListColumnSettings.Csv(row.Remark)}");

            System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            System.Windows.MessageBox.Show("导出成功！", "提示");
        }

        public void ApplyTheme(bool isDark) { }
    }
}
