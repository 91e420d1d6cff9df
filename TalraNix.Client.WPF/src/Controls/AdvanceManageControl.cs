/*
 * Manages advance payments ("pay") or advance receipts ("receipt") in one page, choosing which
 * through the constructor argument. The constructor builds the toolbar button, the status and
 * keyword filters and the grid columns. When the base class queries, FetchAsync turns the filters
 * into a query string, loads the list, maps each JSON object to an AdvanceOrderRow and writes a
 * summary line. Each row's action buttons carry the row Id in Tag, and OnActionClick sends a click
 * to the edit window, to audit or to delete; these refresh the grid afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 预付款/预收款通用管理界面
    /// fundType: "pay" = 预付款（可冲应付），"receipt" = 预收款（可冲应收）
    /// 界面完全一致，通过参数区分两张表
    /// </summary>
    public class AdvanceManageControl : QueryPageControlBase
    {
        /// <summary>
        /// Normalized so that any argument other than "receipt" (null included) becomes "pay"; the
        /// query string, the edit window and the audit message all depend on it.
        /// </summary>
        private readonly string _fundType;
        private readonly string _title;
        private readonly string _partyLabel; // 供应商 / 客户
        private System.Windows.Controls.ComboBox _cmbStatus;
        private System.Windows.Controls.TextBox _txtKeyword;

        /// <summary>
        /// The base title uses the same rule as _fundType, so an argument such as "PAY" or null
        /// still gets the advance-payment title.
        /// </summary>
        public AdvanceManageControl(string fundType)
            : base(fundType == "receipt" ? "预收款管理" : "预付款管理")
        {
            _fundType = fundType == "receipt" ? "receipt" : "pay";
            _title = _fundType == "pay" ? "预付款管理" : "预收款管理";
            _partyLabel = _fundType == "pay" ? "供应商" : "客户";

            // 「新增」按钮 + 状态 + 关键字 工具条
            var btnAdd = MakeButton("+ 新增" + _title, true);
            btnAdd.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            btnAdd.Click += (s, e) => OpenEdit(0, false);
            // Inserting at index 1 puts the button after the first existing toolbar child, so the
            // toolbar must already hold at least one child or Insert throws.
            Toolbar.Children.Insert(1, btnAdd);

            FilterSlot.Children.Add(MakeLabel("状态:", 12, 4, 4));
            _cmbStatus = new System.Windows.Controls.ComboBox
            {
                Width = 90, FontSize = 12, VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            // The item order is part of the query contract: FetchAsync maps index 1 to "pending",
            // index 2 to "approved" and index 0 to no status filter.
            _cmbStatus.Items.Add("全部");
            _cmbStatus.Items.Add("待审核");
            _cmbStatus.Items.Add("已审核");
            // The default index is set before SelectionChanged is subscribed, so building the
            // control does not start a query.
            _cmbStatus.SelectedIndex = 0;
            _cmbStatus.SelectionChanged += (s, e) => Query();
            FilterSlot.Children.Add(_cmbStatus);

            FilterSlot.Children.Add(MakeLabel("关键字:", 12, 8, 4));
            _txtKeyword = MakeKeywordBox("单号/" + _partyLabel + "/备注", 150);
            FilterSlot.Children.Add(_txtKeyword);

            // 表格列
            GridData.Columns.Add(MakeColumn("单号", "DocumentNo", 160));
            GridData.Columns.Add(MakeColumn(_partyLabel, "PartyName", 140));
            GridData.Columns.Add(MakeColumn("门店", "StoreName", 100));
            GridData.Columns.Add(MakeColumn("业务日期", "BizDate", 95));
            // These amount columns bind to the computed text properties of AdvanceOrderRow, not to
            // the raw doubles, so they show two decimals.
            GridData.Columns.Add(MakeColumn("金额", "AmountText", 100, alignRight: true));
            GridData.Columns.Add(MakeColumn("已用金额", "UsedAmountText", 100, alignRight: true));
            GridData.Columns.Add(MakeColumn("可用金额", "AvailableText", 100, alignRight: true));
            GridData.Columns.Add(MakeColumn("付款方式", "PaymentMethodName", 100));
            GridData.Columns.Add(MakeColumn("状态", "StatusText", 70));
            GridData.Columns.Add(MakeColumn("操作人", "OperatorName", 80));
            GridData.Columns.Add(MakeColumn("备注", "Remark", 100));
            GridData.Columns.Add(MakeColumn("创建时间", "CreatedAt", 130));
            GridData.Columns.Add(MakeActionColumn());
        }

        /// <summary>
        /// Builds the cell template in code: a centered horizontal panel with four buttons, where
        /// view is always shown and the others follow the row's CanEdit, CanAudit and CanDelete
        /// values.
        /// </summary>
        private DataGridTemplateColumn MakeActionColumn()
        {
            var tpl = new FrameworkElementFactory(typeof(StackPanel));
            tpl.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            tpl.SetValue(StackPanel.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            AddActionButton(tpl, "查看", "view", null);
            AddActionButton(tpl, "编辑", "edit", "CanEdit");
            AddActionButton(tpl, "审核", "audit", "CanAudit");
            AddActionButton(tpl, "删除", "delete", "CanDelete");
            return new DataGridTemplateColumn { Header = "操作", Width = 200, CellTemplate = new DataTemplate { VisualTree = tpl } };
        }

        /// <summary>
        /// Tag is bound to the row's Id so the shared click handler knows which record was clicked.
        /// A null visibilityPath leaves the button always visible. Every button except delete,
        /// which is appended last, gets a right margin for spacing.
        /// </summary>
        private void AddActionButton(FrameworkElementFactory panel, string text, string action, string visibilityPath)
        {
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(ContentControl.ContentProperty, text);
            btn.SetValue(FrameworkElement.TagProperty, new System.Windows.Data.Binding("Id"));
            btn.SetValue(Control.PaddingProperty, new Thickness(8, 4, 8, 4));
            btn.SetValue(Control.FontSizeProperty, 12d);
            if (action != "delete") btn.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            if (visibilityPath != null) btn.SetValue(UIElement.VisibilityProperty, new System.Windows.Data.Binding(visibilityPath));
            // Any action value other than view, edit or audit falls through to the delete style
            // key.
            string sk = action == "view" ? "OpViewBtn" : action == "edit" ? "OpEditBtn" : action == "audit" ? "OpAuditBtn" : "OpDeleteBtn";
            var bs = ResStyle(sk);
            // If neither lookup finds the key, the button keeps its default style.
            if (bs != null) btn.SetValue(FrameworkElement.StyleProperty, bs);
            // The handler is registered on the factory, so every button the template generates for
            // every row gets it.
            btn.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnActionClick));
            panel.AppendChild(btn);
        }

        /// <summary>控件自身资源优先；取不到回退到应用级资源。</summary>
        private Style ResStyle(string key)
        {
            var s = this.TryFindResource(key) as Style;
            if (s == null && System.Windows.Application.Current != null)
                s = System.Windows.Application.Current.TryFindResource(key) as Style;
            return s;
        }

        /// <summary>
        /// The dispatch uses the button's Content text, so the texts passed to AddActionButton must
        /// match these literals exactly; an unmatched text does nothing.
        /// </summary>
        private void OnActionClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            int id = Convert.ToInt32(btn.Tag);
            string text = btn.Content?.ToString() ?? "";
            if (text == "查看") OpenEdit(id, true);
            else if (text == "编辑") OpenEdit(id, false);
            else if (text == "审核") _ = AuditAsync(id);
            else if (text == "删除") _ = DeleteAsync(id);
        }

        /// <summary>
        /// Id 0 (from the add button) opens the window for a new record; readOnly is true only for
        /// view. The grid is requeried only when the dialog returns true.
        /// </summary>
        private void OpenEdit(int id, bool readOnly)
        {
            var dlg = new AdvanceManageEditWindow(_fundType, id, readOnly)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true) Query();
        }

        private async Task AuditAsync(int id)
        {
            // The confirmation text depends on the fund type; any answer other than Yes returns
            // before a request is sent.
            if (ModernMessageBox.ShowYesNo($"确定审核此{_title}单据吗？审核后该笔预{(_fundType == "pay" ? "付款可用于预付冲应付" : "收款可用于预收冲应收")}。",
                "确认审核", ModernMessageBox.MsgBoxType.Warning, System.Windows.Window.GetWindow(this)) != true) return;
            try
            {
                // The approver's id and display name come from the current session.
                var payload = Newtonsoft.Json.JsonConvert.SerializeObject(new { orderId = id, approvedBy = CurrentSession.UserId, approvedByName = CurrentSession.DisplayName });
                var jsonStr = await ApiHelper.PostAsync("/api/advance/orders/audit", payload);
                var json = Newtonsoft.Json.Linq.JObject.Parse(jsonStr);
                // Only a reply whose "success" is true counts as success; otherwise the "error"
                // field is shown, or a fallback text if it is missing.
                if (json["success"]?.Value<bool>() == true) ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, System.Windows.Window.GetWindow(this));
                else ModernMessageBox.Show("审核失败: " + (json["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, System.Windows.Window.GetWindow(this));
                // The grid is refreshed after both success and failure replies, but not when the
                // request throws.
                Query();
            }
            catch (Exception exc) { ModernMessageBox.Show("审核失败: " + exc.Message, "错误", ModernMessageBox.MsgBoxType.Error, System.Windows.Window.GetWindow(this)); }
        }

        private async Task DeleteAsync(int id)
        {
            if (ModernMessageBox.ShowYesNo("确定删除此单据吗？", "确认", ModernMessageBox.MsgBoxType.Warning, System.Windows.Window.GetWindow(this)) != true) return;
            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(await ApiHelper.DeleteAsync("/api/advance/orders?id=" + id));
                // Unlike audit, the grid is only refreshed after a successful delete.
                if (json["success"]?.Value<bool>() == true) Query();
                else ModernMessageBox.Show("删除失败: " + (json["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, System.Windows.Window.GetWindow(this));
            }
            catch (Exception exc) { ModernMessageBox.Show("删除失败: " + exc.Message, "错误", ModernMessageBox.MsgBoxType.Error, System.Windows.Window.GetWindow(this)); }
        }

        protected override async Task FetchAsync()
        {
            try
            {
                // fundType is always sent, so each instance only lists its own kind of order.
                var qs = new List<string> { "fundType=" + _fundType };
                string status = _cmbStatus.SelectedIndex == 1 ? "pending" : _cmbStatus.SelectedIndex == 2 ? "approved" : "";
                if (!string.IsNullOrEmpty(status)) qs.Add("status=" + status);
                // The date values from the base class are appended without escaping, unlike the
                // keyword.
                if (!string.IsNullOrEmpty(StartDateParam)) qs.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam)) qs.Add("endDate=" + EndDateParam);
                string kw = _txtKeyword.Text?.Trim() ?? "";
                // The keyword is trimmed and escaped, so "A&B" is sent as "A%26B" and cannot split
                // the query string.
                if (!string.IsNullOrEmpty(kw)) qs.Add("keyword=" + Uri.EscapeDataString(kw));

                var d = new List<AdvanceOrderRow>();
                var json = Newtonsoft.Json.Linq.JObject.Parse(await ApiHelper.GetAsync("/api/advance/orders?" + string.Join("&", qs), 10000));
                // If "success" is not true or "data" is not an array, d stays empty, the grid is
                // cleared and the summary shows zero counts.
                if (json["success"]?.Value<bool>() == true)
                {
                    var arr = json["data"] as JArray;
                    if (arr != null)
                    {
                        // Casting each element to JObject means a non-object element throws, and
                        // the catch below reports it.
                        foreach (JObject r in arr)
                        {
                            // Only the exact value "pending" counts as pending. Any other value is
                            // shown as approved and hides the edit, audit and delete buttons.
                            bool pending = r["status"]?.ToString() == "pending";
                            d.Add(new AdvanceOrderRow
                            {
                                Id = ApiHelper.SafeGetInt(r["id"], 0),
                                DocumentNo = r["documentNo"]?.ToString() ?? "",
                                PartyName = r["partyName"]?.ToString() ?? "",
                                StoreName = r["storeName"]?.ToString() ?? "",
                                BizDate = r["bizDate"]?.ToString() ?? "",
                                Amount = r["amount"]?.Value<double>() ?? 0,
                                UsedAmount = r["usedAmount"]?.Value<double>() ?? 0,
                                AvailableAmount = r["availableAmount"]?.Value<double>() ?? 0,
                                PaymentMethodName = r["paymentMethodName"]?.ToString() ?? "",
                                Status = r["status"]?.ToString() ?? "pending",
                                StatusText = pending ? "待审核" : "已审核",
                                OperatorName = r["operatorName"]?.ToString() ?? "",
                                Remark = r["remark"]?.ToString() ?? "",
                                CreatedAt = r["createdAt"]?.ToString() ?? "",
                                CanEdit = pending ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                                CanAudit = pending ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                                CanDelete = pending ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                            });
                        }
                    }
                }
                SetRows(d);
                // Example: two rows with available amounts 100 and 50.5, one of them pending, give
                // a summary of 2 orders, ¥150.50 available and 1 pending.
                LblSummary.Text = $"共 {d.Count} 张　可用合计 ¥{d.Sum(x => x.AvailableAmount):N2}　待审核 {d.Count(x => x.Status == "pending")} 张";
            }
            catch (Exception ex)
            {
                // SetRows is not reached on an exception, so the grid keeps the rows from the
                // previous query while the error report is shown.
                Dialogs.ErrorReportDialog.ShowForError(System.Windows.Window.GetWindow(this), "加载失败：" + _title, ex, null);
            }
        }
    }

    /// <summary>
    /// Each row is filled once per fetch. Because the properties do not raise change notifications,
    /// a later change would not update the grid, and a new query replaces the rows instead.
    /// </summary>
    public class AdvanceOrderRow
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string BizDate { get; set; } = "";
        public double Amount { get; set; }
        public double UsedAmount { get; set; }
        public double AvailableAmount { get; set; }
        /// <summary>
        /// The text properties are computed from the amounts on each read, using the current
        /// culture's N2 format; for example 1234.5 becomes "1,234.50" where the culture groups
        /// digits with commas.
        /// </summary>
        public string AmountText => Amount.ToString("N2");
        public string UsedAmountText => UsedAmount.ToString("N2");
        public string AvailableText => AvailableAmount.ToString("N2");
        public string PaymentMethodName { get; set; } = "";
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        /// <summary>
        /// The three visibility values default to Collapsed, so a row built without setting them
        /// shows only the view button.
        /// </summary>
        public System.Windows.Visibility CanEdit { get; set; } = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CanAudit { get; set; } = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CanDelete { get; set; } = System.Windows.Visibility.Collapsed;
    }
}
