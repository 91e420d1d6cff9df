/*
 * Lists advance-offset documents for one fund type, either prepayments set against payables or
 * advance receipts set against receivables, and drives their view, edit, audit and delete actions.
 * The constructor normalises the fund type, then adds the add button, the status and keyword
 * filters and the grid columns. A refresh through Query reaches the FetchAsync override, which
 * turns the filters into a query string, parses the JSON reply into AdvanceOffsetRow objects and
 * passes them to SetRows. Each row's buttons carry the record Id in Tag. OnActionClick routes a
 * click either to the edit window or to the audit or delete API call, and each of these refreshes
 * the list when it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using System.Windows;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>通用"预收预付冲销"主页：一个类同时服务预付冲应付 / 预收冲应收</summary>
    public class AdvanceOffsetControl : QueryPageControlBase
    {
        /// <summary>
        /// Always either "pay" or "receipt". It is sent as the fundType query parameter and passed
        /// to the edit window, so both screens work on the same side of the ledger.
        /// </summary>
        private readonly string _fundType;  // pay / receipt
        private readonly string _title;      // 预付冲应付 / 预收冲应收
        private readonly string _partyLabel; // 供应商 / 客户

        /// <summary>
        /// The filter controls are read by FetchAsync on every refresh.
        /// </summary>
        private ComboBox _cmbStatus;
        private TextBox _txtKeyword;

        /// <summary>
        /// Any value other than exactly "receipt", such as "Receipt" or null, is treated as "pay".
        /// The base title uses the same mapping.
        /// </summary>
        public AdvanceOffsetControl(string fundType) : base(fundType == "receipt" ? "预收冲应收" : "预付冲应付")
        {
            _fundType = fundType == "receipt" ? "receipt" : "pay";
            _title = _fundType == "pay" ? "预付冲应付" : "预收冲应收";
            _partyLabel = _fundType == "pay" ? "供应商" : "客户";

            // 顶栏新增按钮
            var btnAdd = MakeButton("+ 新增" + _title + "单", true);
            btnAdd.Margin = new Thickness(0, 0, 8, 0);
            btnAdd.Click += (s, e) => OpenEdit(0, false);
            // Index 1 places the button just after the toolbar's first child, so the toolbar must
            // already hold at least one child.
            Toolbar.Children.Insert(1, btnAdd);

            // 筛选条件
            FilterSlot.Children.Add(MakeLabel("状态:", 12, 4, 4));
            _cmbStatus = new ComboBox { Width = 90, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center };
            _cmbStatus.Items.Add("全部"); _cmbStatus.Items.Add("待审核"); _cmbStatus.Items.Add("已审核");
            // The selection is set before the SelectionChanged handler is attached, so building
            // the page does not start a query.
            _cmbStatus.SelectedIndex = 0;
            _cmbStatus.SelectionChanged += (s, e) => Query();
            FilterSlot.Children.Add(_cmbStatus);
            FilterSlot.Children.Add(MakeLabel("关键字:", 12, 8, 4));
            _txtKeyword = MakeKeywordBox("单号/" + _partyLabel + "/备注", 150);
            FilterSlot.Children.Add(_txtKeyword);

            // 数据列
            GridData.Columns.Add(MakeColumn("单号", "DocumentNo", 160));
            GridData.Columns.Add(MakeColumn(_partyLabel, "PartyName", 140));
            GridData.Columns.Add(MakeColumn("门店", "StoreName", 100));
            GridData.Columns.Add(MakeColumn("业务日期", "BizDate", 95));
            GridData.Columns.Add(MakeColumn("冲销金额", "TotalAmountText", 110, true));
            GridData.Columns.Add(MakeColumn("状态", "StatusText", 70));
            GridData.Columns.Add(MakeColumn("备注", "Remark", 120));
            GridData.Columns.Add(MakeColumn("操作人", "OperatorName", 80));
            GridData.Columns.Add(MakeColumn("创建时间", "CreatedAt", 130));
            GridData.Columns.Add(MakeActionColumn());
        }

        /// <summary>
        /// The column's cell template builds a fresh four-button panel for each row. The visibility
        /// of the edit, audit and delete buttons is bound to the row's CanEdit, CanAudit and
        /// CanDelete properties.
        /// </summary>
        private DataGridTemplateColumn MakeActionColumn()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            AddActionButton(panel, "查看", "view", null);
            AddActionButton(panel, "编辑", "edit", "CanEdit");
            AddActionButton(panel, "审核", "audit", "CanAudit");
            AddActionButton(panel, "删除", "delete", "CanDelete");
            return new DataGridTemplateColumn { Header = "操作", Width = 200, CellTemplate = new DataTemplate { VisualTree = panel } };
        }

        private void AddActionButton(FrameworkElementFactory panel, string text, string action, string visibilityPath)
        {
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(ContentProperty, text);
            // Tag is bound to the row's Id, which OnActionClick reads back to learn which record
            // was clicked.
            btn.SetValue(TagProperty, new System.Windows.Data.Binding("Id"));
            btn.SetValue(PaddingProperty, new Thickness(8, 4, 8, 4));
            btn.SetValue(FontSizeProperty, 12.0);
            // Delete is the last button in the panel, so only it gets no right-hand gap.
            if (action != "delete") btn.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            // A null path leaves the button always visible, as with the view button.
            if (visibilityPath != null) btn.SetValue(VisibilityProperty, new System.Windows.Data.Binding(visibilityPath));
            // Any action other than view, edit or audit gets the delete style.
            string styleKey = action == "view" ? "OpViewBtn" : action == "edit" ? "OpEditBtn" : action == "audit" ? "OpAuditBtn" : "OpDeleteBtn";
            var style = ResStyle(styleKey); if (style != null) btn.SetValue(StyleProperty, style);
            btn.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnActionClick));
            panel.AppendChild(btn);
        }

        /// <summary>
        /// The control's own resource scope is searched first, then the application resources. If
        /// the style is found in neither, the method returns null and the button keeps its default
        /// look.
        /// </summary>
        private Style ResStyle(string key)
        {
            var s = TryFindResource(key) as Style;
            if (s == null && Application.Current != null) s = Application.Current.TryFindResource(key) as Style;
            return s;
        }

        private void OnActionClick(object sender, RoutedEventArgs e)
        {
            // Dispatch compares the button's Content with the exact labels set in
            // MakeActionColumn, so changing one label without changing the other breaks the
            // action.
            var btn = sender as Button; if (btn == null || btn.Tag == null) return;
            int id = Convert.ToInt32(btn.Tag); string txt = btn.Content?.ToString() ?? "";
            if (txt == "查看") OpenEdit(id, true);
            else if (txt == "编辑") OpenEdit(id, false);
            else if (txt == "审核") AuditAsync(id);
            else if (txt == "删除") DeleteAsync(id);
        }

        private void OpenEdit(int id, bool readOnly)
        {
            var win = new AdvanceOffsetEditWindow(_fundType, id, readOnly) { Owner = Window.GetWindow(this) };
            // The list is refreshed only when the edit window closes with a true dialog result.
            if (win.ShowDialog() == true) Query();
        }

        private async System.Threading.Tasks.Task AuditAsync(int id)
        {
            // Any answer other than Yes cancels the audit before a request is sent.
            if (ModernMessageBox.ShowYesNo("确定审核此" + _title + "单吗？审核后将继续核销账单并将预" + (_fundType == "pay" ? "付款" : "收款") + "按先入先出扣减。",
                "确认审核", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            try
            {
                var result = JObject.Parse(await ApiHelper.PostAsync("/api/advance/offsets/audit",
                    JsonConvert.SerializeObject(new { id = id, auditUserId = CurrentSession.UserId, auditUserName = CurrentSession.DisplayName })));
                // A missing success field counts as failure, and the server's error text is shown
                // when one is present.
                if (result["success"]?.Value<bool>() == true)
                    ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, Window.GetWindow(this));
                else
                    ModernMessageBox.Show("审核失败: " + (result["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                // The list refreshes after both server success and server-reported failure, but
                // not after an exception.
                Query();
            }
            catch (Exception ex) { ModernMessageBox.Show("审核失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this)); }
        }

        private async System.Threading.Tasks.Task DeleteAsync(int id)
        {
            if (ModernMessageBox.ShowYesNo("确定删除此单据吗？", "确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            try
            {
                var result = JObject.Parse(await ApiHelper.DeleteAsync("/api/advance/offsets?id=" + id.ToString()));
                // Unlike audit, delete refreshes the list only on success.
                if (result["success"]?.Value<bool>() == true) Query();
                else ModernMessageBox.Show("删除失败: " + (result["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
            catch (Exception ex) { ModernMessageBox.Show("删除失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this)); }
        }

        protected override async System.Threading.Tasks.Task FetchAsync()
        {
            try
            {
                var parms = new List<string> { "fundType=" + _fundType };
                // Index 1 maps to "pending" and index 2 to "approved". Index 0 ("all") sends no
                // status parameter.
                string status = _cmbStatus.SelectedIndex == 1 ? "pending" : _cmbStatus.SelectedIndex == 2 ? "approved" : "";
                if (!string.IsNullOrEmpty(status)) parms.Add("status=" + status);
                if (!string.IsNullOrEmpty(StartDateParam)) parms.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam)) parms.Add("endDate=" + EndDateParam);
                string keyword = _txtKeyword.Text?.Trim() ?? "";
                // Only the free-text keyword is URL-escaped, so a keyword such as "A&B" is sent as
                // "A%26B" and cannot split the query string.
                if (!string.IsNullOrEmpty(keyword)) parms.Add("keyword=" + Uri.EscapeDataString(keyword));
                // For example, pay, pending and the keyword "x" produce
                // "/api/advance/offsets?fundType=pay&status=pending&keyword=x".
                var json = await ApiHelper.GetAsync("/api/advance/offsets?" + string.Join("&", parms));
                var list = new List<AdvanceOffsetRow>();
                var result = JObject.Parse(json);
                if (result["success"]?.Value<bool>() == true)
                {
                    var data = result["data"] as JArray;
                    if (data != null)
                        foreach (JObject item in data)
                        {
                            string s = item["status"]?.ToString();
                            // Any status other than "pending" is shown as 已审核, and that row's
                            // edit, audit and delete buttons are collapsed.
                            bool pending = s == "pending";
                            list.Add(new AdvanceOffsetRow
                            {
                                Id = ApiHelper.SafeGetInt(item["id"]),
                                DocumentNo = item["documentNo"]?.ToString() ?? "",
                                PartyName = item["partyName"]?.ToString() ?? "",
                                StoreName = item["storeName"]?.ToString() ?? "",
                                BizDate = item["bizDate"]?.ToString() ?? "",
                                TotalAmount = item["totalAmount"]?.Value<double>() ?? 0,
                                Status = s ?? "pending",
                                StatusText = pending ? "待审核" : "已审核",
                                Remark = item["remark"]?.ToString() ?? "",
                                OperatorName = item["operatorName"]?.ToString() ?? "",
                                CreatedAt = item["createdAt"]?.ToString() ?? "",
                                CanEdit = pending ? Visibility.Visible : Visibility.Collapsed,
                                CanAudit = pending ? Visibility.Visible : Visibility.Collapsed,
                                CanDelete = pending ? Visibility.Visible : Visibility.Collapsed,
                            });
                        }
                }
                // When success is not true the list stays empty, so the grid is cleared rather
                // than left showing stale rows.
                SetRows(list);
                // For example, two rows of 100 and 50.5, one of them pending, give the text 共 2 张,
                // 冲销合计 ¥150.50 and 待审核 1 张.
                LblSummary.Text = $"共 {list.Count} 张　冲销合计 ¥{list.Sum(x => x.TotalAmount):N2}　待审核 {list.Count(x => x.Status == "pending")} 张";
            }
            catch (Exception ex)
            {
                // On an exception the error dialog is shown and the grid and summary keep their
                // previous contents.
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：" + _title, ex);
            }
        }
    }

    /// <summary>
    /// Each row of the grid is bound to one of these objects, and the grid columns and the action
    /// buttons bind to its properties by name.
    /// </summary>
    public class AdvanceOffsetRow
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string BizDate { get; set; } = "";
        public double TotalAmount { get; set; }
        /// <summary>
        /// Formatted with the current culture, so 1234.5 shows as "1,234.50" under en-US. This is
        /// why the amount column binds to this property instead of TotalAmount.
        /// </summary>
        public string TotalAmountText { get { return TotalAmount.ToString("N2"); } }
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string Remark { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        /// <summary>
        /// Buttons stay collapsed unless FetchAsync finds the row pending.
        /// </summary>
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
