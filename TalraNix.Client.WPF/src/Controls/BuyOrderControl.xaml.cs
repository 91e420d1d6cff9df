/*
 * Hosts the purchase order list: it builds a filtered query from the status, store, keyword and
 * date controls, loads the orders from the backend into `_list`, and shows them one page at a time
 * through a pager. Every filter change, refresh and successful write goes back through `LoadList`,
 * which numbers each request so that only the latest response fills the grid. Row buttons open
 * edit or view tabs in the main window, run audit and delete calls, and build a print model from a
 * detail request. The static helpers turn backend JSON into id/name lists, and the payment helpers
 * drop member-only and non-finance payment methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class BuyOrderControl : UserControl
    {
        /// <summary>
        /// Holds every order from the last load. DgList only ever gets a page-sized slice of it
        /// from the pager callback, except during CSV export.
        /// </summary>
        private ObservableCollection<BuyOrderListItem> _list = new ObservableCollection<BuyOrderListItem>();
        private PagerBar _pager;
        private BackendStoreFilter _storeFilter;
        /// <summary>
        /// Incremented by each `LoadList` call. An awaited response is used only if this still
        /// equals the id it captured, so late results from earlier queries are dropped.
        /// </summary>
        private int _listRequestId;
        /// <summary>
        /// Set right after `InitializeComponent`, so a selection-changed event raised while the
        /// XAML loads calls `LoadList` before the controls and `_storeFilter` exist and returns
        /// early.
        /// </summary>
        private bool _controlsReady;

        public BuyOrderControl()
        {
            InitializeComponent();
            _controlsReady = true;

            // Both pickers start empty, so the first load sends no startDate or endDate.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            _pager = PagerBar.PlaceUnder(DgList);
            // The first lambda gives the pager the total row count. The second renders one page:
            // page 2 with size 20 skips 20 rows and takes 20, which shows orders 21 to 40.
            _pager.Attach(() => _list.Count, (page, size) =>
            {
                DgList.ItemsSource = _list.Skip((page - 1) * size).Take(size).ToList();
            });
            // `LoadList` is passed as the store filter's callback. The filter must exist before
            // the first load, because `LoadList` returns while `_storeFilter` is null.
            _storeFilter = new BackendStoreFilter(CmbStore, LoadList);
            LoadList();
        }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised before the combo box is loaded, so its initial XAML
            // selection does not apply dates or start a load.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            LoadList();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            ListColumnSettings.ShowDialog(DgList, TableExportService.GridKey(DgList), "采购订单");
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // DgList holds only the current page slice, so the whole loaded list is put in it
            // for the export and the pager restores the current page afterwards.
            try { DgList.ItemsSource = _list.ToList(); TableExportService.ExportGrid(DgList); }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _pager?.Refresh(); }
        }

        private async void LoadList()
        {
            // Calls made during construction, before the controls and store filter are ready, do
            // nothing.
            if (!_controlsReady || _storeFilter == null)
                return;

            int requestId = ++_listRequestId;
            // The old rows are cleared and the grid is disabled before awaiting, so stale data
            // cannot be clicked while the new query runs.
            _list.Clear();
            _pager?.Refresh();
            DgList.IsEnabled = false;
            try
            {
                await _storeFilter.EnsureLoadedAsync();
                // Checked after every await, because another filter change may have started a
                // newer request in the meantime.
                if (requestId != _listRequestId) return;

                string status = GetSelectedStatus();
                // The status parameter is always sent. With "All" selected it is empty, giving
                // "status=" with no value.
                string url = "/api/buy/orders?status=" + status;
                int storeId = _storeFilter.StoreId;
                if (storeId > 0) url += "&storeId=" + storeId;
                string keyword = TxtKeyword.Text?.Trim() ?? "";
                // The keyword is trimmed and escaped, and it is left out when blank.
                if (!string.IsNullOrEmpty(keyword)) url += "&keyword=" + Uri.EscapeDataString(keyword);
                if (DpStart.SelectedDate.HasValue) url += "&startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd");
                if (DpEnd.SelectedDate.HasValue) url += "&endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd");

                // The second argument is passed as 10000. Its meaning is defined by `ApiHelper`.
                var result = await ApiHelper.GetAsync(url, 10000);
                if (requestId != _listRequestId) return;

                JObject root = JObject.Parse(result);
                // A missing or false "success" throws, using the server's "error" text or a
                // default message. The catch below reports it through `ErrorReportDialog` unless
                // the request is stale.
                if (!(root.Value<bool?>("success") ?? false))
                    throw new InvalidOperationException(root.Value<string>("error") ?? "加载失败，请重试");
                _list.Clear();
                if (root["success"]?.Value<bool>() == true)
                {
                    var orders = root["data"] as JArray;
                    if (orders != null)
                    {
                        foreach (var order in orders)
                        {
                            // StatusText reads approved only for the exact status "approved", and
                            // anything else shows as pending. The edit, audit and delete buttons
                            // are visible only when the server status is exactly "pending". A row
                            // with no status still gets Status "pending", but all three buttons
                            // stay collapsed.
                            _list.Add(new BuyOrderListItem
                            {
                                Id = ApiHelper.SafeGetInt(order["id"]),
                                DocumentNo = order["documentNo"]?.ToString() ?? "",
                                SupplierName = order["supplierName"]?.ToString() ?? "",
                                Status = order["status"]?.ToString() ?? "pending",
                                StatusText = order["status"]?.ToString() == "approved" ? "已审核" : "待审核",
                                StoreName = order["storeName"]?.ToString() ?? "",
                                TermDate = order["termDate"]?.ToString() ?? "",
                                OperatorName = order["operatorName"]?.ToString() ?? "",
                                Remark = order["remark"]?.ToString() ?? "",
                                CreatedAt = order["createdAt"]?.ToString() ?? "",
                                CanEdit = order["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                CanAudit = order["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                CanDelete = order["status"]?.ToString() == "pending" ? Visibility.Visible : Visibility.Collapsed
                            });
                        }
                    }
                }
                // Once the list is filled, the pager is reset and refreshed, so the grid shows a
                // slice of the new results instead of the page rendered while the list was empty.
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                // Errors from a superseded request are swallowed. The newer request will show its
                // own result.
                if (requestId != _listRequestId) return;
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败（可点击查询或刷新重试）", ex);
            }
            finally
            {
                // Only the latest request re-enables the grid. A superseded request must not
                // re-enable it while the newer one is still loading.
                if (requestId == _listRequestId)
                    DgList.IsEnabled = true;
            }
        }

        private string GetSelectedStatus()
        {
            // Index 0 and any unexpected index mean no status filter. Index 1 maps to "pending"
            // and index 2 to "approved".
            switch (CmbStatusFilter.SelectedIndex)
            {
                case 1: return "pending";
                case 2: return "approved";
                case 0:
                default: return "";
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog(0, false);
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                // The button Tag carries the order id. Status is taken from the loaded list, and
                // an id not found there defaults to "pending", which opens the order editable.
                int id = Convert.ToInt32(btn.Tag);
                string status = "pending";
                foreach (var item in _list)
                {
                    if (item.Id == id) { status = item.Status; break; }
                }
                ShowEditDialog(id, status == "approved");
            }
        }

        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            int id = Convert.ToInt32(btn.Tag);
            // May be null if the list has been reloaded since the row was shown. The model then
            // falls back to empty header fields, and the detail response fills what it can.
            var listItem = _list.FirstOrDefault(x => x.Id == id);
            btn.IsEnabled = false;
            try
            {
                // A single-order detail request by id. Its data and items override or supplement
                // the list-row values below.
                string json = await ApiHelper.GetAsync("/api/buy/orders?id=" + id, 10000);
                JObject root = JObject.Parse(json);
                if (root["success"]?.Value<bool>() != true)
                {
                    ModernMessageBox.Show("加载单据失败: " + (root["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return;
                }

                var model = new DocPrintModel
                {
                    Title = "采购订单",
                    PartyLabel = "供应商",
                    StoreLabel = "门店",
                    PartyName = listItem?.SupplierName ?? "",
                    StoreName = listItem?.StoreName ?? "",
                    OperatorName = listItem?.OperatorName ?? "",
                    Remark = listItem?.Remark ?? "",
                    SignLine = "制单人：________          审核人：________          供应商确认：________"
                };
                // Keeps only the first ten characters of a timestamp such as yyyy-MM-ddTHH:mm:ss,
                // which is the date part. Strings shorter than ten leave Date unset.
                if (listItem != null && listItem.CreatedAt.Length >= 10) model.Date = listItem.CreatedAt.Substring(0, 10);
                if (listItem != null && !string.IsNullOrEmpty(listItem.TermDate)) model.ExtraLine = "到期日：" + listItem.TermDate;

                var order = root["data"] as JObject;
                if (order != null)
                {
                    model.DocumentNo = order["documentNo"]?.ToString() ?? "";
                    // A remark missing from the detail keeps the remark from the list row.
                    model.Remark = order["remark"]?.ToString() ?? model.Remark;
                    string createdAt = order["createdAt"]?.ToString() ?? "";
                    if (createdAt.Length >= 10) model.Date = createdAt.Substring(0, 10);
                    string termDate = order["termDate"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(termDate)) model.ExtraLine = "到期日：" + termDate;
                }

                int seq = 0;
                // Line items are accepted either at the top level under "items" or nested inside
                // "data". Each gets a 1-based line number from `seq`.
                var items = root["items"] as JArray ?? (root["data"] as JObject)?["items"] as JArray;
                if (items != null)
                {
                    foreach (var it in items)
                    {
                        seq++;
                        model.Items.Add(new DocPrintItem
                        {
                            LineNo = seq,
                            Code = it["productCode"]?.ToString() ?? "",
                            Name = it["productName"]?.ToString() ?? "",
                            Spec = it["spec"]?.ToString() ?? "",
                            Barcode = it["barcode"]?.ToString() ?? "",
                            Category = it["category"]?.ToString() ?? "",
                            Unit = it["unit"]?.ToString() ?? "",
                            Quantity = it["quantity"]?.Value<double>() ?? 0,
                            Price = it["price"]?.Value<double>() ?? 0
                        });
                    }
                }

                // An order with no lines shows a warning, and no preview opens.
                if (model.Items.Count == 0)
                {
                    ModernMessageBox.Show("该单据没有商品明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }

                // Reads the same config file name that `BtnPrintSettings_Click` opens, so both
                // work from the same print layout settings.
                var cfg = DocPrintConfig.Load("buyorder_print_config.json");
                var preview = new PrintPreviewWindow(model, cfg) { Owner = Window.GetWindow(this) };
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "打印失败", ex);
            }
            finally
            {
                // The button was disabled during the request to block repeated prints. It is
                // re-enabled on every path, including the early returns.
                btn.IsEnabled = true;
            }
        }

        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            var cfg = DocPrintConfig.Load("buyorder_print_config.json");
            var dlg = new DocPrintSettingsDialog(cfg, "采购订单") { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        private void DgList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = DgList.SelectedItem as BuyOrderListItem;
            // Double-clicking opens read-only only for approved orders. Any other status opens the
            // editor.
            if (item != null) ShowEditDialog(item.Id, item.Status == "approved");
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                ShowEditDialog(id, false);
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                // A null dialog result counts as No.
                if (!(ModernMessageBox.ShowYesNo("确定审核此采购订单吗？审核后不产生库存和成本，采购入库时可引用该订单。",
                    "确认审核", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) ?? false))
                    return;
                try
                {
                    // The server receives the current session's user id and display name as the
                    // approver.
                    var body = new { id, userId = CurrentSession.UserId, approver = CurrentSession.DisplayName };
                    var result = await ApiHelper.PostAsync("/api/buy/orders/audit", JsonConvert.SerializeObject(body));
                    var root = JObject.Parse(result);
                    if (root["success"]?.Value<bool>() == true)
                    {
                        ModernMessageBox.Show("审核成功", "成功",
                            ModernMessageBox.MsgBoxType.Success, Window.GetWindow(this));
                        // The list is reloaded after both a success and a server-reported failure,
                        // so row statuses match the server. A thrown exception shows a message
                        // without reloading.
                        LoadList();
                    }
                    else
                    {
                        ModernMessageBox.Show("审核失败: " + (root["error"]?.ToString() ?? "未知错误"),
                            "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                        LoadList();
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("审核失败: " + ex.Message,
                        "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                }
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                int id = Convert.ToInt32(btn.Tag);
                if (!(ModernMessageBox.ShowYesNo("确定删除此单据吗？", "确认",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) ?? false))
                    return;
                try
                {
                    // Only a successful delete reloads the list. A failure leaves the grid as it
                    // was and shows the server's error.
                    var result = await ApiHelper.DeleteAsync("/api/buy/orders?id=" + id);
                    var root = JObject.Parse(result);
                    if (root["success"]?.Value<bool>() == true)
                    {
                        LoadList();
                    }
                    else
                    {
                        ModernMessageBox.Show("删除失败: " + (root["error"]?.ToString() ?? "未知错误"),
                            "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("删除失败: " + ex.Message,
                        "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                }
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadList();
        }

        private void CmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadList();
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            LoadList();
        }

        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                LoadList();
            }
        }

        private void ShowEditDialog(int id, bool readOnly)
        {
            // Edits open as tabs in MainWindow. If the control is hosted elsewhere, nothing opens.
            var main = Window.GetWindow(this) as Views.MainWindow;
            if (main == null) return;
            // Each existing order has its own tab key, and all new orders share
            // "buy_order_edit_new".
            string tabKey = id > 0 ? $"buy_order_edit_{id}" : "buy_order_edit_new";
            string title = (id > 0
                ? (readOnly ? "查看" : "编辑")
                : "新建") + "采购订单";
            var ctrl = new BuyOrderEditControl(id, readOnly);
            // When the editor reports it is done, `DocumentEditHelper.Finish` receives `LoadList`
            // as its callback, together with the success flag.
            ctrl.OnEditDone += (success) =>
                DocumentEditHelper.Finish(this, tabKey, title, "buy_order", success, LoadList);
            // Only editable tabs get the close-and-new hook, which opens a blank new-order tab (id
            // 0, editable).
            if (!readOnly)
                DocumentEditHelper.AttachCloseAndNew(ctrl, () => ShowEditDialog(0, false));
            main.OpenCustomTab(tabKey, title, ctrl, "purchase");
        }

        public void ApplyTheme(bool isDark) { }

        /// <summary>
        /// A missing or non-array "data" gives an empty list. A missing name becomes "".
        /// </summary>
        public static List<IdName> ReadNames(string json)
        {
            var list = new List<IdName>();
            foreach (var token in JObject.Parse(json)["data"] as JArray ?? new JArray())
                list.Add(new IdName { Id = token.Value<int>("id"), Name = token.Value<string>("name") ?? "" });
            return list;
        }

        /// <summary>
        /// Codes are compared case-insensitively, so "Points" matches "points". Any method with one
        /// of these codes is dropped from back-office payment lists.
        /// </summary>
        private static readonly HashSet<string> MemberOnlyPayMethodCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "points", "balance", "special_balance", "coupon"
        };
        /// <summary>伪支付方式（会员端常用的"会员/积分/抹零"等）：只给会员用的，不能当现金/银行/微信付。</summary>
        private static readonly HashSet<string> PseudoPayMethodCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "000", "001", "002", "ZGZ003"
        };
        /// <summary>
        /// Matches by substring on the name: member (会员), points (积分), rounding (抹零), on-account
        /// (挂账), coupon (券) or stored value (储值). Null or empty names never match.
        /// </summary>
        private static bool IsPseudoPayName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.Contains("会员") || name.Contains("积分") || name.Contains("抹零")
                || name.Contains("挂账") || name.Contains("券") || name.Contains("储值");
        }

        /// <summary>财务类(现金/银行/扫码收款)付款账户：
        /// 用于采购付款/挂账登记，必须只可入账到财务账户。</summary>
        public static bool IsFinancePayMethod(string code, string name)
        {
            // Spaces are removed anywhere in the name, so "银行 卡" becomes "银行卡". A name left empty
            // is never a finance method.
            string n = (name ?? "").Replace(" ", "").Trim();
            if (n.Length == 0) return false;

            // 支付通道/线上收款码不能参与现金、银行、微信账户入账。
            if (n.Contains("线上") || n.Contains("收款码") || n.Contains("扫码") ||
                n.Contains("二维码") || n.Contains("聚合") || n.Contains("通道"))
                return false;
            if (n.Contains("现金") || n.Contains("银行") || n.Contains("微信"))
                return true;
            // A name with none of the keywords counts only when its code is exactly "cash".
            return code == "cash";
        }

        /// <summary>读后台支付方式列表（code+name），<paramref name="financeOnly"/> 时只留采购能用的账户。</summary>
        public static List<IdName> ReadBackOfficePayMethods(string json, bool financeOnly = false,
            bool honorEnabled = false)
        {
            var list = new List<IdName>();
            // Tracks whether a scan-pay entry has been added. All scan codes collapse into one
            // "扫码付款" entry that keeps the id of the first one met.
            bool scanAdded = false;
            foreach (var token in JObject.Parse(json)["data"] as JArray ?? new JArray())
            {
                string c = token.Value<string>("code") ?? "";
                string nm = token.Value<string>("name") ?? "";
                if (honorEnabled)
                {
                    // An explicit "enabled" flag wins. Otherwise a nonzero "status" means on, and
                    // a token with neither field counts as enabled. For example, {status: 0} is
                    // skipped, and so is {enabled: false, status: 1}.
                    bool on = token.Value<bool?>("enabled") ?? (token.Value<int?>("status") ?? 1) != 0;
                    if (!on) continue;
                }
                // 只给会员用的 / 伪支付方式（会员/积分/抹零/挂账/券）：
                // 是会员余额抵扣/积分抵扣/抹零/挂账，会员端专用，不能当现金/银行/微信账户付
                if (MemberOnlyPayMethodCodes.Contains(c) || PseudoPayMethodCodes.Contains(c) || IsPseudoPayName(nm)) continue;

                // With `financeOnly`, a method named with 扫码 or 收款码 is rejected here, before it
                // can reach the scan-merge branch.
                if (financeOnly && !IsFinancePayMethod(c, nm)) continue;

                if (PaymentMethodNames.IsScanPayCode(c) || c == "scan")
                {
                    if (scanAdded) continue;
                    scanAdded = true;
                    list.Add(new IdName { Id = token.Value<int>("id"), Name = "扫码付款" });
                }
                else
                {
                    list.Add(new IdName { Id = token.Value<int>("id"), Name = nm });
                }
            }
            return list;
        }

        public static List<IdName> ReadStores(string json, string mode = "all", bool excludeDisabled = false)
        {
            var list = new List<IdName>();
            // Store filtering by mode and disabled state is left entirely to
            // `StorePermissionHelper`. This method only projects id and name, with a missing name
            // becoming "".
            foreach (var token in StorePermissionHelper.ParseAndFilter(json, mode, excludeDisabled))
                list.Add(new IdName { Id = token.Value<int>("id"), Name = token.Value<string>("name") ?? "" });
            return list;
        }
    }
    /// <summary>
    /// One grid row per order. The three action flags are Visibility values rather than bools and
    /// default to Collapsed, so a row built without setting them shows no edit, audit or delete
    /// button.
    /// </summary>
    public class BuyOrderListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string SupplierName { get; set; } = "";
        /// <summary>
        /// Defaults to "pending". `BtnView_Click` and the double-click handler treat anything other
        /// than "approved" as editable.
        /// </summary>
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string TermDate { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        /// <summary>
        /// Kept as the server's raw string. Printing uses its first ten characters as the document
        /// date.
        /// </summary>
        public string CreatedAt { get; set; } = "";
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
