/*
 * Lists trade plans of one kind, purchase or wholesale, in a query grid and lets the user create,
 * view, edit, audit and delete them. The constructor fixes the plan kind and builds the status and
 * keyword filters, the data columns and a template column of per-row action buttons. FetchAsync
 * runs through the base class Query. It builds a query string from the filters, calls the plans
 * API and maps each returned item to a TradePlanRow, whose Visibility properties decide which row
 * buttons show. Row button clicks go to OnActionClick, which opens the edit window or runs the
 * audit or delete call and then queries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 采购计划/批发计划列表查询：planType + 状态 + 起止日期 + 关键字搜索。
    /// CanEdit/CanAudit/CanDelete 仅按“单据状态=待审核”控制；查看/编辑在计划编辑窗口中进行，审核/删除在列表中直接操作。
    /// </summary>
    public class TradePlanControl : QueryPageControlBase
    {
        /// <summary>
        /// Normalised to exactly "purchase" or "wholesale"; it is sent as the planType query
        /// parameter and passed to the edit window.
        /// </summary>
        private readonly string _planType;   // purchase / wholesale
        private readonly string _title;       // 采购计划 / 批发计划
        private readonly string _partyLabel;  // 供应商 / 客户

        private ComboBox _cmbStatus;
        private TextBox  _txtKeyword;

        /// <summary>
        /// Any planType other than "wholesale", including null, is treated as purchase, both for
        /// the base title and for the fields below.
        /// </summary>
        public TradePlanControl(string planType) : base(planType == "wholesale" ? "批发计划" : "采购计划")
        {
            _planType = planType == "wholesale" ? "wholesale" : "purchase";
            _title = _planType == "purchase" ? "采购计划" : "批发计划";
            _partyLabel = _planType == "purchase" ? "供应商" : "客户";

            var addBtn = MakeButton("+ 新增" + _title, true);
            addBtn.Margin = new Thickness(0, 0, 8, 0);
            addBtn.Click += delegate { OpenEdit(0, false); };
            // Inserts at index 1, so the add button sits after the first existing toolbar child
            // rather than at the end.
            Toolbar.Children.Insert(1, addBtn);

            FilterSlot.Children.Add(MakeLabel("状态:", 12, 4, 4));
            _cmbStatus = new ComboBox { Width = 90, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center };
            _cmbStatus.Items.Add("全部"); _cmbStatus.Items.Add("待审核"); _cmbStatus.Items.Add("已审核");
            _cmbStatus.SelectedIndex = 0;
            // Changing the status filter re-queries immediately.
            _cmbStatus.SelectionChanged += delegate { Query(); };
            FilterSlot.Children.Add(_cmbStatus);

            FilterSlot.Children.Add(MakeLabel("关键字:", 12, 8, 4));
            _txtKeyword = MakeKeywordBox("单号/" + _partyLabel + "/备注", 150);
            FilterSlot.Children.Add(_txtKeyword);

            GridData.Columns.Add(MakeColumn("单号", "DocumentNo", 160, false));
            GridData.Columns.Add(MakeColumn(_partyLabel, "PartyName", 140, false));
            GridData.Columns.Add(MakeColumn("状态", "StatusText", 70, false));
            GridData.Columns.Add(MakeColumn("门店", "StoreName", 110, false));
            GridData.Columns.Add(MakeColumn("计划日期", "PlanDate", 100, false));
            GridData.Columns.Add(MakeColumn("操作人", "OperatorName", 80, false));
            GridData.Columns.Add(MakeColumn("备注", "Remark", 120, false));
            GridData.Columns.Add(MakeColumn("创建时间", "CreatedAt", 130, false));

            // The action column is added last, so the buttons sit to the right of the data
            // columns.
            GridData.Columns.Add(MakeActionColumn());
        }

        /// <summary>
        /// Builds the cell template in code with FrameworkElementFactory; every row gets the same
        /// horizontal panel of four buttons, and each button's visibility and Tag come from
        /// bindings on that row's TradePlanRow.
        /// </summary>
        private DataGridTemplateColumn MakeActionColumn()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);

            // View has no visibility binding, so it shows on every row; the other three bind to
            // CanEdit, CanAudit and CanDelete, which FetchAsync makes Visible only for pending
            // plans.
            AddActionButton(panel, "查看", "view", null);
            AddActionButton(panel, "编辑", "edit", "CanEdit");
            AddActionButton(panel, "审核", "audit", "CanAudit");
            AddActionButton(panel, "删除", "delete", "CanDelete");

            return new DataGridTemplateColumn
            {
                Header = "操作",
                Width = 200,
                CellTemplate = new DataTemplate { VisualTree = panel }
            };
        }

        private void AddActionButton(FrameworkElementFactory panel, string text, string action, string visibilityPath)
        {
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(Button.ContentProperty, text);
            // Binding Tag to the row's Id is how OnActionClick learns which plan was clicked.
            btn.SetValue(FrameworkElement.TagProperty, new System.Windows.Data.Binding("Id"));
            btn.SetValue(Button.PaddingProperty, new Thickness(8, 4, 8, 4));
            btn.SetValue(Button.FontSizeProperty, 12.0);
            // Delete is the last button in the panel, so it alone gets no right margin.
            if (action != "delete") btn.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            if (visibilityPath != null) btn.SetValue(VisibilityProperty, new System.Windows.Data.Binding(visibilityPath));
            // Picks a style key per action; any action other than view, edit or audit falls
            // through to the delete style key.
            string keyName = (action == "view") ? "OpViewBtn" : (action == "edit") ? "OpEditBtn" : (action == "audit") ? "OpAuditBtn" : "OpDeleteBtn";
            var styleObj = ResStyle(keyName);
            if (styleObj != null) btn.SetValue(FrameworkElement.StyleProperty, styleObj);
            btn.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnActionClick));
            panel.AppendChild(btn);
        }

        /// <summary>
        /// Looks the style up in this control's resources first, then in the application's; a null
        /// result means the button keeps its default style.
        /// </summary>
        private Style ResStyle(string key)
        {
            Style s = this.TryFindResource(key) as Style;
            if (s == null && System.Windows.Application.Current != null) s = System.Windows.Application.Current.TryFindResource(key) as Style;
            return s;
        }

        /// <summary>
        /// Resolves the plan id from the button's Tag, then dispatches on the button's displayed
        /// caption rather than on the action code passed to AddActionButton, so the captions
        /// compared here must match those given in MakeActionColumn.
        /// </summary>
        private void OnActionClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            int id;
            // A Tag already boxed as int is unboxed directly; otherwise it is converted, and a
            // missing button or a null Tag ends the click silently.
            if (btn != null && btn.Tag is int) id = (int)btn.Tag;
            else { var b = sender as Button; if (b == null || b.Tag == null) return; id = Convert.ToInt32(b.Tag); }
            string action = (sender as Button)?.Content?.ToString() ?? "";

            if (action == "查看") { OpenEdit(id, true); return; }
            if (action == "编辑") { OpenEdit(id, false); return; }
            // Audit and delete run as fire-and-forget tasks; each catches its own exceptions and
            // reports them in a message box.
            if (action == "审核") { _ = AuditAsync(id); return; }
            if (action == "删除") { _ = DeleteAsync(id); return; }
        }

        /// <summary>
        /// An id of 0 opens the window for a new plan, as the add button does; readOnly is true
        /// only for the view action.
        /// </summary>
        private void OpenEdit(int id, bool readOnly)
        {
            var win = new TradePlanEditWindow(_planType, id, readOnly) { Owner = Window.GetWindow(this) };
            // Only a dialog result of true refreshes the list, so cancelling or closing the window
            // leaves the grid as it was.
            if (win.ShowDialog() == true) Query();
        }

        private async Task AuditAsync(int id)
        {
            // Answering No or closing the box, which gives a null result, both cancel the audit.
            if (!Views.ModernMessageBox.ShowYesNo("确定审核此" + _title + "吗？审核后不产生库存和单据，仅作为计划记录。", "确认审核", Views.ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this), null, null).GetValueOrDefault())
                return;
            try
            {
                // Sends the plan id together with the current session's user id and display name
                // as the auditor.
                var body = JsonConvert.SerializeObject(new { id, auditBy = CurrentSession.UserId, auditorName = CurrentSession.DisplayName });
                string resp = await ApiHelper.PostAsync("/api/trade/plans/audit", body);
                var o = JObject.Parse(resp);
                // A missing success field counts as failure; the server's error text is then
                // shown, or a generic message if there is none.
                if (o["success"] != null && o["success"].Value<bool>())
                    Views.ModernMessageBox.Show("审核成功", "成功", Views.ModernMessageBox.MsgBoxType.Success, Window.GetWindow(this));
                else
                    Views.ModernMessageBox.Show("审核失败: " + (o["error"]?.ToString() ?? "未知错误"), "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                // Refreshes after both success and failure, so the grid reflects the server's
                // current state either way.
                Query();
            }
            catch (Exception ex) { Views.ModernMessageBox.Show("审核失败: " + ex.Message, "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this)); }
        }

        private async Task DeleteAsync(int id)
        {
            if (!Views.ModernMessageBox.ShowYesNo("确定删除此单据吗？", "确认", Views.ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this), null, null).GetValueOrDefault())
                return;
            try
            {
                string resp = await ApiHelper.DeleteAsync("/api/trade/plans?id=" + id, null);
                var o = JObject.Parse(resp);
                // Only a successful delete refreshes the list; a failure leaves the grid unchanged
                // and shows the error.
                if (o["success"] != null && o["success"].Value<bool>()) Query();
                else Views.ModernMessageBox.Show("删除失败: " + (o["error"]?.ToString() ?? "未知错误"), "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
            catch (Exception ex) { Views.ModernMessageBox.Show("删除失败: " + ex.Message, "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this)); }
        }

        /// <summary>
        /// Builds the filter query, loads the rows and updates the summary. Errors from the request
        /// or from parsing go to the error report dialog before SetRows runs, so the existing rows
        /// stay in place.
        /// </summary>
        protected override async Task FetchAsync()
        {
            try
            {
                var qs = new List<string> { "planType=" + _planType };
                // Maps the combo index to the API status: index 1 gives pending, index 2 gives
                // approved, and index 0 (all) sends no status parameter at all.
                string status = _cmbStatus.SelectedIndex == 1 ? "pending" : _cmbStatus.SelectedIndex == 2 ? "approved" : "";
                if (!string.IsNullOrEmpty(status)) qs.Add("status=" + status);
                if (!string.IsNullOrEmpty(StartDateParam)) qs.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam))   qs.Add("endDate=" + EndDateParam);
                string kw = _txtKeyword.Text?.Trim() ?? "";
                // The keyword is URL-escaped; for example, "A&B" is sent as keyword=A%26B, so it
                // cannot split the query string.
                if (!string.IsNullOrEmpty(kw)) qs.Add("keyword=" + Uri.EscapeDataString(kw));

                // With no filters set, the request carries only the plan type, for example
                // /api/trade/plans?planType=purchase.
                string json = await ApiHelper.GetAsync("/api/trade/plans?" + string.Join("&", qs), 10000);
                var rows = new List<TradePlanRow>();
                var obj = JObject.Parse(json);
                // If success is false or data is not an array, rows stays empty and the grid is
                // cleared.
                if (obj["success"] != null && obj["success"].Value<bool>() && obj["data"] is JArray arr)
                {
                    foreach (JObject item in arr)
                    {
                        // Only the exact status "pending" counts as pending; any other value, such
                        // as "approved", shows 已审核 and collapses the edit, audit and delete
                        // buttons.
                        bool pending = (item["status"]?.ToString() == "pending");
                        rows.Add(new TradePlanRow
                        {
                            Id = ApiHelper.SafeGetInt(item["id"], 0),
                            DocumentNo = item["documentNo"]?.ToString() ?? "",
                            PartyName = item["partyName"]?.ToString() ?? "",
                            Status = item["status"]?.ToString() ?? "pending",
                            StatusText = pending ? "待审核" : "已审核",
                            StoreName = item["storeName"]?.ToString() ?? "",
                            PlanDate = item["planDate"]?.ToString() ?? "",
                            OperatorName = item["operatorName"]?.ToString() ?? "",
                            Remark = item["remark"]?.ToString() ?? "",
                            CreatedAt = item["createdAt"]?.ToString() ?? "",
                            CanEdit = pending ? Visibility.Visible : Visibility.Collapsed,
                            CanAudit = pending ? Visibility.Visible : Visibility.Collapsed,
                            CanDelete = pending ? Visibility.Visible : Visibility.Collapsed
                        });
                    }
                }
                SetRows(rows);
                // The summary counts only the rows from this result; for example, 5 rows with 2
                // pending gives 共 5 张 待审核 2 张.
                LblSummary.Text = $"共 {rows.Count} 张　待审核 {rows.Count(x => x.Status == "pending")} 张";
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：" + _title, ex, null); }
        }
    }

    /// <summary>
    /// Row model bound by the grid columns and the action buttons; the three Visibility properties
    /// default to Collapsed, so a row hides edit, audit and delete unless FetchAsync marks it
    /// pending.
    /// </summary>
    public class TradePlanRow
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string PlanDate { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
