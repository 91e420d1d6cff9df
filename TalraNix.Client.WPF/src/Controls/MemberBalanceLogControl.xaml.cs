/*
 * Shows a member balance change log, paged on the server and filtered by date range and member.
 * Every load builds a query from the date pickers, the member picker and the pager's current page
 * and size. It then replaces _rows with that single page and stores the server's total count in
 * _total, which the pager reads. Search and the quick-date buttons reset the pager before loading,
 * and export writes only the rows of the current page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberBalanceLogControl : UserControl
    {
        /// <summary>
        /// Holds only the page currently fetched from the server, while _total is the count across
        /// all pages.
        /// </summary>
        private ObservableCollection<LogRow> _rows = new();
        private int _total;

        /// <summary>
        /// Maps change_type codes to their display labels; codes not listed here are shown as they
        /// are.
        /// </summary>
        private static readonly Dictionary<string, string> ChangeTypeNames = new()
        {
            { "earn", "消费获得" },
            { "use", "积分抵扣" },
            { "deduct", "余额扣减" },
            { "adjustment", "调整单" },
            { "return_deduct", "退货扣回" },
        };

        public MemberBalanceLogControl()
        {
            InitializeComponent();
            DataGrid.ItemsSource = _rows;
            // The pager's count comes from _total. Any page change triggers a new server request,
            // and its task is discarded because LoadDataAsync reports its own errors.
            Pager.Attach(() => _total, (page, size) => _ = LoadDataAsync());
            Loaded += MemberBalanceLogControl_Loaded;
            // Both pickers default to today, which is set before Loaded fires, so the first load
            // asks for today's log only.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        private async void MemberBalanceLogControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// Public entry for reloading from outside the control; any exception is swallowed.
        /// </summary>
        public async void ReloadData()
        {
            try { await LoadDataAsync(); } catch { }
        }

        private async System.Threading.Tasks.Task LoadDataAsync()
        {
            try
            {
                var start = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var end = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var query = new List<string>();
                if (!string.IsNullOrEmpty(start)) query.Add($"startDate={start}");
                if (!string.IsNullOrEmpty(end)) query.Add($"endDate={end}");
                // A chosen member id takes priority over the typed keyword, which is URL-escaped.
                if (MfbMember.SelectedMemberId > 0) query.Add($"memberId={MfbMember.SelectedMemberId}");
                else { var kw = MfbMember.KeywordText; if (!string.IsNullOrEmpty(kw)) query.Add($"memberKeyword={Uri.EscapeDataString(kw)}"); }
                query.Add($"page={Pager.Page}");
                query.Add($"size={Pager.PageSize}");

                var json = JObject.Parse(await ApiHelper.GetAsync("/api/member-balance-log?" + string.Join("&", query)));
                // Only an explicit true in success counts. Otherwise the server's error text, or
                // "未知错误" when there is none, is shown and the old rows stay, because this returns
                // before _rows is cleared.
                if (json["success"]?.Value<bool>() != true)
                {
                    ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", new Exception(json["error"]?.ToString() ?? "未知错误"));
                    return;
                }

                var data = json["data"];
                _rows.Clear();

                // If data has no rows array, the grid is left empty, but the total is still read.
                if (data?["rows"] is JArray rows)
                {
                    foreach (var r in rows)
                    {
                        _rows.Add(new LogRow
                        {
                            CreatedAt = r.Value<string>("created_at") ?? "",
                            MemberName = r.Value<string>("member_name") ?? "",
                            MemberCode = r.Value<string>("member_code") ?? "",
                            Before = r.Value<double?>("balance_before") ?? 0,
                            Change = r.Value<double?>("change_amount") ?? 0,
                            After = r.Value<double?>("balance_after") ?? 0,
                            ChangeType = r.Value<string>("change_type") ?? "",
                            ChangeTypeName = GetChangeTypeName(r.Value<string>("change_type") ?? ""),
                            OrderNo = r.Value<string>("order_no") ?? "",
                            Remark = r.Value<string>("remark") ?? "",
                        });
                    }
                }

                // The total is read as a long and cast to int for the pager; if it is missing, it
                // becomes 0.
                _total = (int)(data?.Value<long?>("total") ?? 0);
                Pager.SetTotal(_total);
                TxtSummary.Text = $"共 {_total} 条";
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        /// <summary>
        /// For example, "earn" returns "消费获得", while an unknown code such as "refund" returns
        /// "refund".
        /// </summary>
        private string GetChangeTypeName(string code)
        {
            return ChangeTypeNames.TryGetValue(code, out var name) ? name : code;
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // The pager is reset before loading so that the new filters are sent with the page the
            // pager holds after reset.
            Pager.Reset();
            _ = LoadDataAsync();
        }

        /// <summary>
        /// The button Tag picks the range: "0" is today, "-1" is yesterday only, "-6" is the last
        /// seven days including today, and "month" is month-to-date. Any other Tag keeps the dates
        /// as they are but still reloads.
        /// </summary>
        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            if (sender is not Button btn) return;
            var tag = btn.Tag?.ToString() ?? "";
            var today = DateTime.Today;
            if (tag == "0")
            {
                DpStart.SelectedDate = today;
                DpEnd.SelectedDate = today;
            }
            else if (tag == "-1")
            {
                DpStart.SelectedDate = today.AddDays(-1);
                DpEnd.SelectedDate = today.AddDays(-1);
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
            _ = LoadDataAsync();
        }

        /// <summary>
        /// Exports only the rows of the current page that is loaded, not the full server result.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
            {
                MessageBox.Show("没有数据可导出", "提示");
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "CSV文件|*.csv",
                FileName = $"余额流水_{DateTime.Now:yyyyMMdd}.csv"
            };
            if (dlg.ShowDialog() != true) return;

            var sb = new StringBuilder();
            // The BOM and the header are written as one line. Text fields go through
            // ListColumnSettings.Csv, while amounts are written with two decimals.
            sb.AppendLine("\uFEFF时间,会员,会员编码,变动前余额,变动余额,变动后余额,类型,关联单号,备注");
            foreach (var r in _rows)
            {
                sb.AppendLine($"{ListColumnSettings.Csv(r.CreatedAt)},{ListColumnSettings.Csv(r.MemberName)},{ListColumnSettings.Csv(r.MemberCode)},{r.Before:0.00},{r.Change:0.00},{r.After:0.00},{ListColumnSettings.Csv(r.ChangeTypeName)},{ListColumnSettings.Csv(r.OrderNo)},{ListColumnSettings.Csv(r.Remark)}");
            }
            // Only the file write is guarded; on failure the error dialog is shown and the success
            // message is skipped.
            try
            {
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "导出失败", ex);
                return;
            }
            MessageBox.Show("导出成功！", "提示");
        }

        public void ApplyTheme(bool isDark) { }


        /// <summary>
        /// Grid row for one balance change. ChangeType keeps the raw code next to its display name,
        /// ChangeTypeName.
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
    }
}
