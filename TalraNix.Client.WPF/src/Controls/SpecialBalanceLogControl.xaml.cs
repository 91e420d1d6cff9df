/*
 * Paged, filterable list of special-balance change records with CSV export. Each load builds a
 * query from the date pickers, the member box and the pager, calls the log endpoint, and refills a
 * single observable collection that stays bound to the grid. The search button, the quick-date
 * buttons and the pager all reload; search and quick dates first reset the pager. The returned
 * total feeds both the pager and the summary text. Export writes only the rows currently loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls;

public partial class SpecialBalanceLogControl : UserControl
{
    /// <summary>
    /// Total row count from the last successful load; the pager reads it through the getter passed
    /// to Attach.
    /// </summary>
    private int _total;
    /// <summary>
    /// The same collection instance stays bound as ItemsSource; loads clear and refill it instead
    /// of replacing it.
    /// </summary>
    private ObservableCollection<LogRow> _rows = new ObservableCollection<LogRow>();

    public SpecialBalanceLogControl()
    {
        InitializeComponent();
        DataGrid.ItemsSource = _rows;

        // 分页控件绑定
        Pager.Attach(() => _total, (page, size) => LoadDataAsync());

        // Both dates default to today before Loaded fires, so the first load shows only today's
        // records.
        this.Loaded += SpecialBalanceLogControl_Loaded;
        DpStart.SelectedDate = DateTime.Today;
        DpEnd.SelectedDate = DateTime.Today;
    }

    private async void SpecialBalanceLogControl_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    public async void ReloadData()
    {
        // Errors are swallowed so the async void caller cannot crash; LoadDataAsync already
        // reports its own failures.
        try { await LoadDataAsync(); } catch { }
    }

    private async Task LoadDataAsync()
    {
        try
        {
            // A cleared date picker yields an empty string, and that bound is then left out of the
            // query.
            var startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            var endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

            var paramsList = new List<string>();
            if (!string.IsNullOrEmpty(startDate)) paramsList.Add($"startDate={startDate}");
            if (!string.IsNullOrEmpty(endDate)) paramsList.Add($"endDate={endDate}");
            // A selected member id takes precedence; the typed keyword is sent, URL-escaped, only
            // when no member is selected.
            if (MfbMember.SelectedMemberId > 0)
                paramsList.Add($"memberId={MfbMember.SelectedMemberId}");
            else
            {
                var kw = MfbMember.KeywordText;
                if (!string.IsNullOrEmpty(kw)) paramsList.Add($"memberKeyword={Uri.EscapeDataString(kw)}");
            }
            paramsList.Add($"page={Pager.Page}");
            paramsList.Add($"size={Pager.PageSize}");
            var url = $"/api/member-special-balance-log?{string.Join("&", paramsList)}";

            var respJson = await ApiHelper.GetAsync(url, 10000);
            var resp = JObject.Parse(respJson);
            // On failure the method returns before Clear, so the grid keeps the previous results.
            if (resp["success"]?.Value<bool>() != true)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", new Exception(resp["error"]?.ToString() ?? "未知错误"));
                return;
            }
            var data = resp["data"];
            _rows.Clear();
            var rows = data?["rows"] as JArray;
            if (rows != null)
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
                        Remark = r.Value<string>("remark") ?? ""
                    });
                }
            }
            // The total is read as a long and narrowed to int; a missing value gives 0 and "共 0
            // 条".
            _total = (int)(data?.Value<long?>("total") ?? 0);
            Pager.SetTotal(_total);
            TxtSummary.Text = $"共 {_total} 条";
        }
        catch (Exception ex)
        {
            ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
        }
    }

    private static readonly Dictionary<string, string> ChangeTypeNames = new()
    {
        ["deduct"] = "余额扣减",
        ["adjustment"] = "调整单"
    };

    private string GetChangeTypeName(string code)
    {
        // Unknown codes are shown as-is, e.g. "refund" stays "refund".
        return ChangeTypeNames.TryGetValue(code, out var n) ? n : code;
    }

    private void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        Pager.Reset();
        // Not awaited; LoadDataAsync handles its own exceptions.
        LoadDataAsync();
    }

    private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
    {
        QuickDateHelper.Highlight(sender);
        if (sender is not Button btn) return;
        var tag = btn.Tag?.ToString() ?? "";
        var now = DateTime.Today;
        // Tag "0" selects today, "-1" yesterday only, "-6" the last seven days including today,
        // and "month" the first of this month through today. Any other tag leaves the dates alone
        // but still reloads.
        if (tag == "0") { DpStart.SelectedDate = now; DpEnd.SelectedDate = now; }
        else if (tag == "-1") { DpStart.SelectedDate = now.AddDays(-1); DpEnd.SelectedDate = now.AddDays(-1); }
        else if (tag == "-6") { DpStart.SelectedDate = now.AddDays(-6); DpEnd.SelectedDate = now; }
        else if (tag == "month") { DpStart.SelectedDate = new DateTime(now.Year, now.Month, 1); DpEnd.SelectedDate = now; }
        Pager.Reset();
        LoadDataAsync();
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // The check covers only the loaded page, so an empty current page blocks export even when
        // other pages have data.
        if (_rows.Count == 0)
        {
            MessageBox.Show("没有数据可导出", "提示");
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV文件|*.csv",
            FileName = $"专项余额流水_{DateTime.Now:yyyyMMdd}.csv"
        };
        if (dialog.ShowDialog() != true) return;
        var sb = new StringBuilder();
        sb.AppendLine("\uFEFF时间,会员,会员编码,变动前专项余额,变动专项余额,变动后专项余额,类型,关联单号,备注");
        foreach (var r in _rows)
        {
            // Text fields pass through ListColumnSettings.Csv, while the amounts are written with
            // two decimals, e.g. -12.5 becomes -12.50.
            sb.AppendLine($"{ListColumnSettings.Csv(r.CreatedAt)},{ListColumnSettings.Csv(r.MemberName)},{ListColumnSettings.Csv(r.MemberCode)},{r.Before:0.00},{r.Change:0.00},{r.After:0.00},{ListColumnSettings.Csv(r.ChangeTypeName)},{ListColumnSettings.Csv(r.OrderNo)},{ListColumnSettings.Csv(r.Remark)}");
        }
        try
        {
            System.IO.File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            ErrorReportDialog.ShowForError(Window.GetWindow(this), "导出失败", ex);
            return;
        }
        MessageBox.Show("导出成功！", "提示");
    }

    public void ApplyTheme(bool isDark)
    {
    }

    /// <summary>
    /// ChangeType keeps the raw server code, while ChangeTypeName holds the display text used in
    /// the grid and the export.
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
