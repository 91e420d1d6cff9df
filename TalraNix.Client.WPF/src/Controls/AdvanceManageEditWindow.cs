/*
 * A WPF dialog, built in code, for creating, editing or viewing one advance document, either a
 * "pay" (supplier) or a "receipt" (wholesale customer) document. The constructor builds the form
 * and then starts separate async loads for stores, parties, payment methods and, when id > 0, the
 * document itself. None of these loads is awaited, so they can finish in any order. LoadData
 * stores the saved ids in the _pending* fields so a list that arrives later can still select them,
 * and LoadData also selects them itself in any list that has already arrived. Save sends the form
 * as JSON and Audit approves a saved document; on success either one closes the dialog with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>门店预付款 / 预收款编辑窗（fundType = pay / receipt）。</summary>
    public class AdvanceManageEditWindow : Window
    {
        private readonly string _fundType;
        private readonly string _title;
        private readonly string _partyLabel;
        private readonly int _id;
        private readonly bool _readOnly;

        /// <summary>
        /// Set from the loaded document's status. Together with _readOnly it locks every input in
        /// ApplyReadOnly.
        /// </summary>
        private bool _isApproved;
        /// <summary>
        /// True while a save request is in flight. It blocks a second Save and stops Escape from
        /// closing the window mid-request.
        /// </summary>
        private bool _saving;

        /// <summary>
        /// Ids (and names below) taken from the loaded document and kept until the matching list is
        /// loaded. Zero means nothing to select.
        /// </summary>
        private int _pendingPartyId, _pendingStoreId, _pendingPaymentId;
        private string _pendingPartyName = "", _pendingStoreName = "";
        /// <summary>
        /// Backing list for the store combo. Besides the loaded stores, it can hold a placeholder
        /// with Id 0 or an entry added for the document's store when that store is missing from the
        /// list.
        /// </summary>
        private List<IdName> _stores = new List<IdName>();

        /// <summary>
        /// Only one of the two pickers is ever created, chosen by fund type. The other stays null,
        /// and later code tells the mode apart by these null checks.
        /// </summary>
        private SupplierPickerBox _supPicker;
        private WholesaleCustomerPickerBox _custPicker;
        private ComboBox _cmbStore;
        private DatePicker _dpBizDate;
        private TextBox _txtAmount;
        private ComboBox _cmbPayment;
        private TextBox _txtRemark;
        private TextBlock _lblDocNo, _lblOperator;
        private Button _btnSave, _btnAudit;

        public AdvanceManageEditWindow(string fundType, int id, bool readOnly)
        {
            // Any value other than "receipt" (null included) is treated as "pay".
            _fundType = fundType == "receipt" ? "receipt" : "pay";
            _title = _fundType == "pay" ? "预付款管理" : "预收款管理";
            _partyLabel = _fundType == "pay" ? "供应商" : "客户";
            _id = id;
            _readOnly = readOnly;

            // For example, id 5 with readOnly false and fund type receipt gives the title
            // "编辑预收款管理".
            Title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + _title;
            Width = 720; Height = 420; MinWidth = 640; MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "AppBg");
            PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape && !_saving) Close(); };

            // BuildUi must run first because every loader below writes into the controls it
            // creates. Each async loader runs synchronously up to its first await and then
            // returns, so the calls after it do not wait for its data.
            BuildUi();
            LoadStores();
            LoadParties();
            LoadPaymentMethods();
            if (_id > 0) LoadData();
            // This first pass runs while _stores is still empty, so the store combo starts
            // disabled until LoadStores applies the rules again.
            ApplyReadOnly();
        }

        /// <summary>
        /// Lays out a two-row body. The top card holds a 3×4 grid of label/field pairs; the bottom
        /// card holds the document number and operator labels on the left and the action buttons on
        /// the right.
        /// </summary>
        private void BuildUi()
        {
            var body = new Grid { Margin = new Thickness(16) };
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var card = new Border { Padding = new Thickness(16, 14, 16, 8), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(8) };
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Border");
            card.BorderThickness = new Thickness(1);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Each row holds two pairs, placed in the columns label, field, label, field.
            for (int i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(Put(MakeLabel(_partyLabel + ":", true), 0, 0));
            FrameworkElement partyEl;
            if (_fundType == "pay")
            {
                _supPicker = new SupplierPickerBox { Width = 240, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 8) };
                partyEl = _supPicker;
            }
            else
            {
                _custPicker = new WholesaleCustomerPickerBox { Width = 240, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 8) };
                partyEl = _custPicker;
            }
            grid.Children.Add(Put(partyEl, 0, 1));

            grid.Children.Add(Put(MakeLabel("门店:", true), 0, 2));
            _cmbStore = new ComboBox { Width = 170, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 0, 8) };
            grid.Children.Add(Put(_cmbStore, 0, 3));

            grid.Children.Add(Put(MakeLabel("业务日期:", true), 1, 0));
            _dpBizDate = new DatePicker { Width = 170, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 8) };
            // Defaults to today. LoadData overwrites it only when the stored bizDate parses as a
            // date.
            _dpBizDate.SelectedDate = DateTime.Today;
            grid.Children.Add(Put(_dpBizDate, 1, 1));

            grid.Children.Add(Put(MakeLabel("金额:", true), 1, 2));
            _txtAmount = new TextBox { Width = 170, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 8) };
            _txtAmount.SetResourceReference(Control.BackgroundProperty, "InputBg");
            _txtAmount.SetResourceReference(Control.ForegroundProperty, "InputFg");
            _txtAmount.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            grid.Children.Add(Put(_txtAmount, 1, 3));

            grid.Children.Add(Put(MakeLabel("付款方式:", true), 2, 0));
            _cmbPayment = new ComboBox { Width = 170, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 12, 8) };
            grid.Children.Add(Put(_cmbPayment, 2, 1));

            grid.Children.Add(Put(MakeLabel("备注:", true), 2, 2));
            _txtRemark = new TextBox { Width = 170, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 8) };
            _txtRemark.SetResourceReference(Control.BackgroundProperty, "InputBg");
            _txtRemark.SetResourceReference(Control.ForegroundProperty, "InputFg");
            _txtRemark.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            grid.Children.Add(Put(_txtRemark, 2, 3));

            card.Child = grid;
            Grid.SetRow(card, 0);
            body.Children.Add(card);

            var footer = new Border { Padding = new Thickness(16, 10, 16, 10), CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Top };
            footer.SetResourceReference(Border.BackgroundProperty, "CardBg");
            footer.SetResourceReference(Border.BorderBrushProperty, "Border");
            footer.BorderThickness = new Thickness(1);
            var line = new DockPanel();

            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            // The buttons are docked right and added first, so the info panel added last fills the
            // space that remains.
            DockPanel.SetDock(btns, Dock.Right);
            _btnSave = MakeButton("保存", "OpFilterBtn");
            _btnSave.Padding = new Thickness(20, 8, 20, 8);
            _btnSave.Click += (s, e) => Save();
            btns.Children.Add(_btnSave);

            // Whether this button is shown is decided entirely by ApplyReadOnly.
            _btnAudit = MakeButton("审核", "OpAuditBtn");
            _btnAudit.Padding = new Thickness(20, 8, 20, 8);
            _btnAudit.Margin = new Thickness(8, 0, 0, 0);
            _btnAudit.Click += (s, e) => Audit();
            btns.Children.Add(_btnAudit);

            var btnClose = MakeButton("关闭", "OpRefreshBtn");
            btnClose.Padding = new Thickness(20, 8, 20, 8);
            btnClose.Margin = new Thickness(8, 0, 0, 0);
            btnClose.Click += (s, e) => Close();
            btns.Children.Add(btnClose);
            line.Children.Add(btns);

            var info = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            _lblDocNo = new TextBlock { FontSize = 13, Margin = new Thickness(0, 0, 0, 4) };
            _lblDocNo.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            info.Children.Add(_lblDocNo);
            _lblOperator = new TextBlock { FontSize = 13 };
            _lblOperator.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            info.Children.Add(_lblOperator);
            line.Children.Add(info);

            footer.Child = line;
            Grid.SetRow(footer, 1);
            body.Children.Add(footer);

            Content = body;
        }

        /// <summary>
        /// Fills the store combo from the order-scope store list, then reapplies the store
        /// selection and the enabled rules.
        /// </summary>
        private async void LoadStores()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=order");
                _stores = BuyOrderControl.ReadStores(json, "order");
                // For a new document with zero or several stores, a placeholder with Id 0 goes
                // first so the user must choose one; with 3 stores the combo shows 4 entries. With
                // exactly one store, no placeholder is added and that store is preselected.
                if (_id <= 0 && _stores.Count != 1) _stores.Insert(0, new IdName { Id = 0, Name = "请选择门店" });
                // Setting ItemsSource to null first makes the combo drop its old items before it
                // binds the new list.
                _cmbStore.ItemsSource = null;
                _cmbStore.ItemsSource = _stores;
                ApplyStoreSelection();
                // Needed again because whether the store combo is enabled depends on how many real
                // stores were loaded.
                ApplyReadOnly();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("加载门店失败：" + ex.Message, "提示", ModernMessageBox.MsgBoxType.Warning, this);
            }
        }

        /// <summary>
        /// Called from both LoadStores and LoadData. Whichever of them runs last finds both the
        /// list and the pending id in place. If the list is still empty, it returns and leaves the
        /// choice to the later call.
        /// </summary>
        private void ApplyStoreSelection()
        {
            if (_stores.Count == 0) return;
            // A new document with no saved store takes index 0, which is the placeholder or the
            // single store.
            if (_id <= 0 && _pendingStoreId <= 0) { _cmbStore.SelectedIndex = 0; return; }
            int wantId = _pendingStoreId;
            var store = wantId > 0 ? _stores.FirstOrDefault(x => x.Id == wantId) : null;
            // The saved store is missing from the loaded list, so an entry is built from the saved
            // name, or "门店 <id>" when there is no name, and put first. A later call then finds
            // this entry, so it is not added twice.
            if (store == null && _pendingStoreId > 0)
            {
                store = new IdName { Id = _pendingStoreId, Name = string.IsNullOrEmpty(_pendingStoreName) ? "门店 " + _pendingStoreId : _pendingStoreName };
                _stores.Insert(0, store);
                _cmbStore.ItemsSource = null;
                _cmbStore.ItemsSource = _stores;
            }
            if (store != null) _cmbStore.SelectedItem = store; else _cmbStore.SelectedIndex = 0;
        }

        /// <summary>
        /// Loads suppliers or wholesale customers by fund type into whichever picker exists. Load
        /// failures are swallowed, which leaves the picker empty with no message.
        /// </summary>
        private async void LoadParties()
        {
            try
            {
                var json = await ApiHelper.GetAsync(_fundType == "pay" ? "/api/suppliers" : "/api/wholesale-customers");
                var list = BuyOrderControl.ReadNames(json);
                if (_supPicker != null)
                {
                    _supPicker.ItemsSource = list;
                    if (_pendingPartyId > 0)
                    {
                        // Reading the list back through ItemsSource lets the saved party be
                        // appended when the server list lacks it. If ItemsSource is not a
                        // List<IdName>, the cast gives null and nothing is appended. A party with
                        // no saved name is also never appended.
                        var items = _supPicker.ItemsSource as List<IdName>;
                        if (items != null && !items.Any(x => x.Id == _pendingPartyId) && !string.IsNullOrEmpty(_pendingPartyName))
                            items.Add(new IdName { Id = _pendingPartyId, Name = _pendingPartyName });
                        _supPicker.Select(_pendingPartyId);
                    }
                }
                else if (_custPicker != null)
                {
                    _custPicker.ItemsSource = list;
                    if (_pendingPartyId > 0)
                    {
                        var items = _custPicker.ItemsSource as List<IdName>;
                        if (items != null && !items.Any(x => x.Id == _pendingPartyId) && !string.IsNullOrEmpty(_pendingPartyName))
                            items.Add(new IdName { Id = _pendingPartyId, Name = _pendingPartyName });
                        _custPicker.Select(_pendingPartyId);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the payment combo and selects the saved method only if LoadData has already set
        /// its id. Otherwise LoadData selects it later.
        /// </summary>
        private async void LoadPaymentMethods()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/payment-methods");
                var list = BuyOrderControl.ReadBackOfficePayMethods(json);
                _cmbPayment.ItemsSource = list;
                if (_pendingPaymentId > 0)
                {
                    var pm = list.FirstOrDefault(x => x.Id == _pendingPaymentId);
                    if (pm != null) _cmbPayment.SelectedItem = pm;
                }
            }
            catch { }
        }

        /// <summary>
        /// Expects a response shaped as success/data/error. A missing or false success, or a data
        /// value that is not an object, is reported and the form stays unfilled.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/advance/orders?id=" + _id);
                var jsonResp = JObject.Parse(json);
                if (jsonResp["success"]?.Value<bool>() != true || !(jsonResp["data"] is JObject doc))
                {
                    ModernMessageBox.Show("加载单据失败: " + (jsonResp["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, this);
                    return;
                }
                // Only the exact status "approved" makes the form read-only.
                _isApproved = doc["status"]?.ToString() == "approved";
                _pendingPartyId = ApiHelper.SafeGetInt(doc["partyId"]);
                _pendingPartyName = doc["partyName"]?.ToString() ?? "";
                _pendingStoreId = ApiHelper.SafeGetInt(doc["storeId"]);
                _pendingStoreName = doc["storeName"]?.ToString() ?? "";
                _pendingPaymentId = ApiHelper.SafeGetInt(doc["paymentMethodId"]);

                _lblDocNo.Text = "单号: " + doc["documentNo"]?.ToString();
                double amtDef = doc["amount"]?.Value<double>() ?? 0;
                double usedDef = doc["usedAmount"]?.Value<double>() ?? 0;
                _lblOperator.Text = $"操作人: {doc["operatorName"]?.ToString() ?? ""}　金额 ¥{amtDef:N2}　已用 ¥{usedDef:N2}";
                // A zero or missing amount leaves the box empty, so Save will ask for an amount.
                _txtAmount.Text = amtDef > 0 ? amtDef.ToString("N2") : "";
                _txtRemark.Text = doc["remark"]?.ToString() ?? "";
                if (DateTime.TryParse(doc["bizDate"]?.ToString() ?? "", out var bd)) _dpBizDate.SelectedDate = bd;

                // Selection here covers only lists that are already loaded and non-empty. When a
                // list arrives later, its loader uses the pending ids instead.
                if (_supPicker != null)
                {
                    var ls = _supPicker.ItemsSource as List<IdName>;
                    if (ls != null && ls.Count > 0)
                    {
                        if (_pendingPartyId > 0 && !ls.Any(x => x.Id == _pendingPartyId) && !string.IsNullOrEmpty(_pendingPartyName))
                            ls.Add(new IdName { Id = _pendingPartyId, Name = _pendingPartyName });
                        _supPicker.Select(_pendingPartyId);
                    }
                }
                if (_custPicker != null)
                {
                    var ls = _custPicker.ItemsSource as List<IdName>;
                    if (ls != null && ls.Count > 0)
                    {
                        if (_pendingPartyId > 0 && !ls.Any(x => x.Id == _pendingPartyId) && !string.IsNullOrEmpty(_pendingPartyName))
                            ls.Add(new IdName { Id = _pendingPartyId, Name = _pendingPartyName });
                        _custPicker.Select(_pendingPartyId);
                    }
                }
                ApplyStoreSelection();
                var pms = _cmbPayment.ItemsSource as List<IdName>;
                if (pms != null && pms.Count > 0)
                {
                    var cur = pms.FirstOrDefault(x => x.Id == _pendingPaymentId);
                    if (cur != null) _cmbPayment.SelectedItem = cur;
                }
                // Runs again because _isApproved may have just become true.
                ApplyReadOnly();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(this, "加载失败：" + _title, ex);
            }
        }

        /// <summary>
        /// Recomputes every control's enabled state from _readOnly, _isApproved, _id and the store
        /// list. It is called after each load that can change one of those.
        /// </summary>
        private void ApplyReadOnly()
        {
            bool ro = _readOnly || _isApproved;
            if (_supPicker != null) _supPicker.IsEnabled = !ro;
            if (_custPicker != null) _custPicker.IsEnabled = !ro;
            // The store is fixed once a document exists. For a new one, the combo is enabled only
            // with two or more real stores, and the Id 0 placeholder is not counted.
            _cmbStore.IsEnabled = !ro && _id <= 0 && _stores.Count(s => s.Id > 0) > 1;
            _dpBizDate.IsEnabled = !ro;
            _txtAmount.IsReadOnly = ro;
            _cmbPayment.IsEnabled = !ro;
            _txtRemark.IsReadOnly = ro;
            _btnSave.Visibility = ro ? Visibility.Collapsed : Visibility.Visible;
            // Audit is offered only for a saved document that is still editable.
            _btnAudit.Visibility = (!ro && _id > 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Validates in order: party, then amount, then store. It sends a PUT for an existing id
        /// and a POST otherwise. The payment method is optional and goes out as 0 with an empty
        /// name when none is chosen.
        /// </summary>
        private async void Save()
        {
            if (_saving) return;
            // Takes the supplier picker's id when that picker exists, otherwise the customer
            // picker's, otherwise 0.
            int partyId = _supPicker?.SelectedId ?? _custPicker?.SelectedId ?? 0;
            string partyName = (_supPicker != null) ? (_supPicker.SelectedItem?.Name ?? "") : (_custPicker?.SelectedItem?.Name ?? "");
            if (partyId <= 0) { ModernMessageBox.Show("请先选择" + _partyLabel, "提示", ModernMessageBox.MsgBoxType.Warning, this); return; }
            // Blank, unparsable or tiny amounts are rejected. For example, "0.0005" fails the >
            // 0.001 test.
            if (!double.TryParse(_txtAmount.Text?.Trim(), out var amount) || amount <= 0.001) { ModernMessageBox.Show("请输入大于 0 的金额", "提示", ModernMessageBox.MsgBoxType.Warning, this); return; }
            var store = _cmbStore.SelectedItem as IdName;
            // The Id 0 placeholder counts as no store chosen.
            if (store == null || store.Id <= 0) { ModernMessageBox.Show("请选择门店", "提示", ModernMessageBox.MsgBoxType.Warning, this); return; }
            var pm = _cmbPayment.SelectedItem as IdName;
            var obj = new JObject
            {
                ["fundType"] = _fundType, ["partyId"] = partyId, ["partyName"] = partyName,
                ["storeId"] = store.Id, ["storeName"] = (store?.Name ?? CurrentSession.StoreName ?? ""),
                ["bizDate"] = _dpBizDate.SelectedDate?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd"),
                ["amount"] = amount, ["paymentMethodId"] = pm?.Id ?? 0, ["paymentMethodName"] = pm?.Name ?? "",
                ["remark"] = _txtRemark.Text?.Trim() ?? "",
                ["operatorId"] = CurrentSession.UserId, ["operatorName"] = CurrentSession.DisplayName
            };
            // Only an update carries the id. It matches the PUT branch below.
            if (_id > 0) obj["id"] = _id;
            // Set before the request and cleared in finally, so the button is re-enabled after a
            // failure or an exception. On success the window has already closed.
            _saving = true; _btnSave.IsEnabled = false;
            try
            {
                string json;
                if (_id > 0) json = await ApiHelper.PutAsync("/api/advance/orders", obj.ToString(Newtonsoft.Json.Formatting.None));
                else json = await ApiHelper.PostAsync("/api/advance/orders", obj.ToString(Newtonsoft.Json.Formatting.None));
                var r = JObject.Parse(json);
                // A true DialogResult tells the caller of ShowDialog that the document changed.
                if (r["success"]?.Value<bool>() == true) { DialogResult = true; Close(); return; }
                ModernMessageBox.Show("保存失败: " + (r["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
            catch (Exception ex) { ModernMessageBox.Show("保存失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this); }
            finally { _saving = false; _btnSave.IsEnabled = true; }
        }

        /// <summary>
        /// Works only on a saved document, and only after the user confirms. It posts the id with
        /// the current user's id and name, and on success shows a message and closes with
        /// DialogResult true.
        /// </summary>
        private async void Audit()
        {
            if (_id <= 0) return;
            // The confirmation text names the offset the approved advance will allow: paying down
            // payables for "pay", receivables for "receipt".
            if (ModernMessageBox.ShowYesNo("确定审核此" + _title + "单据吗？审核后该笔预" + (_fundType == "pay" ? "付款可用于预付冲应付" : "收款可用于预收冲应收") + "。", "确认审核", ModernMessageBox.MsgBoxType.Warning, this) != true) return;
            try
            {
                var body = JsonConvert.SerializeObject(new { id = _id, userId = CurrentSession.UserId, userName = CurrentSession.DisplayName });
                var json = await ApiHelper.PostAsync("/api/advance/orders/audit", body);
                var r = JObject.Parse(json);
                if (r["success"]?.Value<bool>() == true)
                {
                    ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, this);
                    DialogResult = true; Close();
                }
                else ModernMessageBox.Show("审核失败: " + (r["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
            catch (Exception ex) { ModernMessageBox.Show("审核失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this); }
        }

        /// <summary>
        /// Sets the grid row and column and returns the element, so it can be added inline.
        /// </summary>
        private static FrameworkElement Put(FrameworkElement el, int row, int col) { Grid.SetRow(el, row); Grid.SetColumn(el, col); return el; }
        /// <summary>
        /// The bold flag only picks the TextPrimary brush instead of TextSecondary; it does not
        /// change the font weight.
        /// </summary>
        private static TextBlock MakeLabel(string text, bool bold)
        {
            var t = new TextBlock { Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 8) };
            t.SetResourceReference(TextBlock.ForegroundProperty, bold ? "TextPrimary" : "TextSecondary");
            return t;
        }
        /// <summary>
        /// Looks up the style in the window's resources first, then in the application's. If
        /// neither is found, the button keeps its default style with the padding set here.
        /// </summary>
        private Button MakeButton(string text, string styleKey)
        {
            var b = new Button { Content = text, FontSize = 13, Padding = new Thickness(12, 6, 12, 6), Cursor = System.Windows.Input.Cursors.Hand };
            if (TryFindResource(styleKey) is Style s) b.Style = s;
            else if (Application.Current != null && Application.Current.TryFindResource(styleKey) is Style s2) b.Style = s2;
            return b;
        }
    }
}
