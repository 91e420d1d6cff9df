using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 往来结算单列表（采购付款 / 批发收款共用）：状态 + 日期 + 关键字；
    /// 新增/查看/编辑在 BillSettleEditWindow 中进行，审核/删除在列表中直接操作。
    /// kind = supplier_payment（/api/supplier-payments）/ wholesale_settlement（/api/customer-settlements）。
    /// </summary>
    public abstract class SettlementListControl : QueryPageControlBase
    {
        private readonly string _kind;
        private readonly string _apiBase;
        private readonly string _title;
        private readonly ComboBox _cmbStatus;
        private readonly TextBox _txtKeyword;

        /// <summary>
        /// Any kind other than "wholesale_settlement" is treated as supplier_payment, both here and
        /// in the title passed to the base.
        /// </summary>
        protected SettlementListControl(string kind)
            : base(kind == "wholesale_settlement" ? "批发收款" : "采购付款")
        {
            _kind = kind == "wholesale_settlement" ? "wholesale_settlement" : "supplier_payment";
            bool supplier = _kind == "supplier_payment";
            _apiBase = supplier ? "/api/supplier-payments" : "/api/customer-settlements";
            _title = supplier ? "采购付款" : "批发收款";
            string partyLabel = supplier ? "供应商" : "客户";

            var btnAdd = MakeButton("+ 新增" + _title + "单", true);
            btnAdd.Margin = new Thickness(0, 0, 8, 0);
            btnAdd.Click += (s, e) => OpenEdit(0, false);
            // Index 1 places the button after the first child already in Toolbar. Insert throws if
            // the toolbar is empty at this point.
            Toolbar.Children.Insert(1, btnAdd);
            if (!supplier)
            {
                // 批发收款单打印版式（DocPrintConfig.CustomerSettlementConfigFile 预设）
                var btnPrintCfg = MakeButton("打印设置");
                btnPrintCfg.Margin = new Thickness(0, 0, 8, 0);
                btnPrintCfg.Click += (s, e) => new DocPrintSettingsDialog(DocPrintConfig.Load(DocPrintConfig.CustomerSettlementConfigFile), "批发收款单") { Owner = Window.GetWindow(this) }.ShowDialog();
                // Index 2 lands directly after the add button inserted above.
                Toolbar.Children.Insert(2, btnPrintCfg);
            }

            FilterSlot.Children.Add(MakeLabel("状态:", 12, 4, 4));
            _cmbStatus = new ComboBox { Width = 90, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center };
            _cmbStatus.Items.Add("全部"); _cmbStatus.Items.Add("待审核"); _cmbStatus.Items.Add("已审核");
            // The index is set before the handler is attached, so building the control does not
            // fire a query.
            _cmbStatus.SelectedIndex = 0;
            // Every status change queries immediately.
            _cmbStatus.SelectionChanged += (s, e) => Query();
            FilterSlot.Children.Add(_cmbStatus);
            FilterSlot.Children.Add(MakeLabel("关键字:", 12, 8, 4));
            _txtKeyword = MakeKeywordBox("单号/" + partyLabel + "/备注", 150);
            FilterSlot.Children.Add(_txtKeyword);

            // Binding paths must match SettlementListRow property names. The amount column binds
            // to the preformatted TotalAmountText.
            GridData.Columns.Add(MakeColumn("单号", "DocumentNo", 160));
            GridData.Columns.Add(MakeColumn(partyLabel, "PartyName", 140));
            GridData.Columns.Add(MakeColumn("门店", "StoreName", 100));
            GridData.Columns.Add(MakeColumn("业务日期", "BizDate", 95));
            GridData.Columns.Add(MakeColumn(supplier ? "付款金额" : "收款金额", "TotalAmountText", 110, true));
            GridData.Columns.Add(MakeColumn(supplier ? "付款账户" : "收款账户", "PaymentMethodName", 100));
            GridData.Columns.Add(MakeColumn("状态", "StatusText", 70));
            GridData.Columns.Add(MakeColumn("备注", "Remark", 120));
            GridData.Columns.Add(MakeColumn("操作人", "OperatorName", 80));
            GridData.Columns.Add(MakeColumn("创建时间", "CreatedAt", 130));
            GridData.Columns.Add(MakeActionColumn());
        }

        private DataGridTemplateColumn MakeActionColumn()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            AddActionButton(panel, "查看", "view", null);
            // The print button borrows the "view" style only. Clicks are dispatched by button
            // text, not by this action string.
            if (_kind == "wholesale_settlement") AddActionButton(panel, "打印", "view", null);
            AddActionButton(panel, "编辑", "edit", "CanEdit");
            AddActionButton(panel, "审核", "audit", "CanAudit");
            AddActionButton(panel, "删除", "delete", "CanDelete");
            // The extra print button is why the wholesale column is 50 wider.
            return new DataGridTemplateColumn { Header = "操作", Width = _kind == "wholesale_settlement" ? 250 : 200, CellTemplate = new DataTemplate { VisualTree = panel } };
        }

        private void AddActionButton(FrameworkElementFactory panel, string text, string action, string visibilityPath)
        {
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(ContentProperty, text);
            // Each button carries its row's Id in Tag, and OnActionClick reads it back.
            btn.SetValue(TagProperty, new System.Windows.Data.Binding("Id"));
            btn.SetValue(PaddingProperty, new Thickness(8, 4, 8, 4));
            btn.SetValue(FontSizeProperty, 12.0);
            if (action != "delete") btn.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            // Edit, audit and delete follow the row's CanEdit, CanAudit and CanDelete. View and
            // print have no path and are always shown.
            if (visibilityPath != null) btn.SetValue(VisibilityProperty, new System.Windows.Data.Binding(visibilityPath));
            // Any action other than view, edit or audit gets the delete style.
            string styleKey = action == "view" ? "OpViewBtn" : action == "edit" ? "OpEditBtn" : action == "audit" ? "OpAuditBtn" : "OpDeleteBtn";
            // If no style is found, the button keeps its default look.
            var style = ResStyle(styleKey); if (style != null) btn.SetValue(StyleProperty, style);
            btn.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnActionClick));
            panel.AppendChild(btn);
        }

        /// <summary>
        /// Looks in this control's resource scope first, then the application's, and returns null
        /// if neither holds a Style under the key.
        /// </summary>
        private Style ResStyle(string key)
        {
            var s = TryFindResource(key) as Style;
            if (s == null && Application.Current != null) s = Application.Current.TryFindResource(key) as Style;
            return s;
        }

        /// <summary>
        /// Dispatch is by the button's Content text, so these strings must stay identical to the
        /// labels passed to AddActionButton.
        /// </summary>
        private void OnActionClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button; if (btn == null || btn.Tag == null) return;
            int id = Convert.ToInt32(btn.Tag); string txt = btn.Content?.ToString() ?? "";
            // The async actions are started without being awaited. Each one catches its own
            // exceptions.
            if (txt == "查看") OpenEdit(id, true);
            else if (txt == "打印") _ = PrintAsync(id);
            else if (txt == "编辑") OpenEdit(id, false);
            else if (txt == "审核") _ = AuditAsync(id);
            else if (txt == "删除") _ = DeleteAsync(id);
        }

        /// <summary>
        /// Id 0 opens a new document. The list is refreshed only when the window returns true.
        /// </summary>
        private void OpenEdit(int id, bool readOnly)
        {
            var win = new BillSettleEditWindow(_kind, id, readOnly) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true) Query();
        }

        /// <summary>批发收款单打印：每条核销明细一行（单号 / 类型 / 核销金额 / 备注）。</summary>
        private async Task PrintAsync(int id)
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.GetAsync(_apiBase + "?id=" + id, 10000));
                // Printing needs success true and an object under "data". Otherwise the server's
                // "error" text, or a generic message, is shown.
                if (obj.Value<bool?>("success") != true || !(obj["data"] is JObject doc))
                {
                    ModernMessageBox.Show("加载单据失败: " + (obj["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return;
                }
                string merchant = await DocPrintService.GetMerchantNameAsync();
                // The date falls back from bizDate to createdAt, and the party name from partyName
                // to customerName.
                var model = new DocPrintModel
                {
                    Title = _title + "单",
                    TitlePrefix = merchant ?? "",
                    DocumentNo = doc.Value<string>("documentNo") ?? "",
                    Date = DocPrintService.FormatCnDate(doc.Value<string>("bizDate") ?? doc.Value<string>("createdAt") ?? ""),
                    DateLabel = "单据日期",
                    PartyLabel = "客户",
                    PartyName = doc.Value<string>("partyName") ?? doc.Value<string>("customerName") ?? "",
                    StoreLabel = "门店",
                    StoreName = doc.Value<string>("storeName") ?? "",
                    OperatorName = doc.Value<string>("operatorName") ?? "",
                    Remark = doc.Value<string>("remark") ?? "",
                    ExtraLine = "收款账户：" + (doc.Value<string>("paymentMethodName") ?? "")
                };
                // Line items come from "items" at the top level of the response, beside "data"
                // rather than inside it. Numbering starts at 1.
                int line = 0;
                // Each write-off becomes one line, with the quantity fixed at 1 and the write-off
                // amount as the price.
                foreach (var it in obj["items"] as JArray ?? new JArray())
                    model.Items.Add(new DocPrintItem
                    {
                        LineNo = ++line,
                        Name = it.Value<string>("sourceNo") ?? "",
                        Category = it.Value<string>("typeText") ?? "",
                        Quantity = 1,
                        Price = it.Value<double?>("amount") ?? 0,
                        Remark = it.Value<string>("remark") ?? ""
                    });
                // A document with no write-off lines is not previewed.
                if (model.Items.Count == 0)
                {
                    ModernMessageBox.Show("该单据没有核销明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                // The layout is loaded fresh on every print rather than kept in this control.
                var config = DocPrintConfig.Load(DocPrintConfig.CustomerSettlementConfigFile);
                new PrintPreviewWindow(model, config) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "打印失败", ex); }
        }

        private async Task AuditAsync(int id)
        {
            // Only an explicit Yes (true) goes ahead.
            if (ModernMessageBox.ShowYesNo("确定审核此" + _title + "单吗？审核后将核销所选账单。", "确认审核", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            try
            {
                // The body is serialized here, and the auditor's id and name are taken from
                // CurrentSession.
                var result = JObject.Parse(await ApiHelper.PostAsync(_apiBase + "/audit",
                    JsonConvert.SerializeObject(new { id, auditUserId = CurrentSession.UserId, auditUserName = CurrentSession.DisplayName })));
                if (result["success"]?.Value<bool>() == true)
                    ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, Window.GetWindow(this));
                else
                    ModernMessageBox.Show("审核失败: " + (result["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                // The list is refreshed after a success or a server-reported failure, but not
                // after an exception.
                Query();
            }
            catch (Exception ex) { ModernMessageBox.Show("审核失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this)); }
        }

        private async Task DeleteAsync(int id)
        {
            if (ModernMessageBox.ShowYesNo("确定删除此单据吗？", "确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            try
            {
                // The id goes in the query string. The list is refreshed only on success, and no
                // success message is shown.
                var result = JObject.Parse(await ApiHelper.DeleteAsync(_apiBase + "?id=" + id));
                if (result["success"]?.Value<bool>() == true) Query();
                else ModernMessageBox.Show("删除失败: " + (result["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
            catch (Exception ex) { ModernMessageBox.Show("删除失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this)); }
        }

        protected override async Task FetchAsync()
        {
            try
            {
                var parms = new List<string>();
                // Indexes follow the order the items were added in the constructor: 0 "全部" sends
                // no status filter, 1 is pending and 2 is approved.
                string status = _cmbStatus.SelectedIndex == 1 ? "pending" : _cmbStatus.SelectedIndex == 2 ? "approved" : "";
                if (!string.IsNullOrEmpty(status)) parms.Add("status=" + status);
                if (!string.IsNullOrEmpty(StartDateParam)) parms.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam)) parms.Add("endDate=" + EndDateParam);
                string keyword = _txtKeyword.Text?.Trim() ?? "";
                // Only the keyword is escaped. The date parameters are appended exactly as the
                // base class supplies them.
                if (!string.IsNullOrEmpty(keyword)) parms.Add("keyword=" + Uri.EscapeDataString(keyword));
                var json = await ApiHelper.GetAsync(_apiBase + (parms.Count > 0 ? "?" + string.Join("&", parms) : ""));
                var list = new List<SettlementListRow>();
                var result = JObject.Parse(json);
                // Anything other than success true with a "data" array leaves the list empty, so
                // the grid clears and the summary reads zero.
                if (result["success"]?.Value<bool>() == true && result["data"] is JArray data)
                    foreach (JObject item in data)
                    {
                        string s = item.Value<string>("status");
                        // Only an exact "pending" shows 待审核 and enables edit, audit and delete.
                        // Any other status is shown as audited.
                        bool pending = s == "pending";
                        list.Add(new SettlementListRow
                        {
                            Id = ApiHelper.SafeGetInt(item["id"]),
                            DocumentNo = item.Value<string>("documentNo") ?? "",
                            PartyName = item.Value<string>("partyName") ?? item.Value<string>("supplierName") ?? item.Value<string>("customerName") ?? "",
                            StoreName = item.Value<string>("storeName") ?? "",
                            BizDate = item.Value<string>("bizDate") ?? "",
                            TotalAmount = item.Value<double?>("totalAmount") ?? 0,
                            PaymentMethodName = item.Value<string>("paymentMethodName") ?? "",
                            Status = s ?? "pending",
                            StatusText = pending ? "待审核" : "已审核",
                            Remark = item.Value<string>("remark") ?? "",
                            OperatorName = item.Value<string>("operatorName") ?? "",
                            CreatedAt = item.Value<string>("createdAt") ?? "",
                            CanEdit = pending ? Visibility.Visible : Visibility.Collapsed,
                            CanAudit = pending ? Visibility.Visible : Visibility.Collapsed,
                            CanDelete = pending ? Visibility.Visible : Visibility.Collapsed,
                        });
                    }
                SetRows(list);
                LblSummary.Text = $"共 {list.Count} 张　合计 ¥{list.Sum(x => x.TotalAmount):N2}　待审核 {list.Count(x => x.Status == "pending")} 张";
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：" + _title, ex); }
        }
    }

    /// <summary>采购付款（supplier_payments + 核销明细）：按供应商付款并核销应付账单。</summary>
    public class SupplierPaymentControl : SettlementListControl
    {
        /// <summary>
        /// All behaviour comes from the base class, and only the kind is fixed here.
        /// </summary>
        public SupplierPaymentControl() : base("supplier_payment") { }
    }

    /// <summary>列表行</summary>
    public class SettlementListRow
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string BizDate { get; set; } = "";
        public double TotalAmount { get; set; }
        /// <summary>
        /// N2 follows the current culture. For example, 1234.5 gives "1,234.50" under a culture
        /// that groups with commas.
        /// </summary>
        public string TotalAmountText => TotalAmount.ToString("N2");
        public string PaymentMethodName { get; set; } = "";
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string Remark { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        /// <summary>
        /// Actions stay hidden unless the loader sets these.
        /// </summary>
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
