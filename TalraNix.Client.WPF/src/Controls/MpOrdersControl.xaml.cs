/*
 * Shows and handles mini-program orders for five modules: group-buy, tickets, home services,
 * recycling and laundry. The constructor picks the starting module. The Loaded handler runs
 * ChangeModuleAsync once, which rebuilds the status list and grid columns, loads vendors, then
 * fetches a page from /api/mp-admin/orders. Page loads, select-all, CSV export and detail export
 * all send the same filter query built by BuildFilterQuery from the keyword, status and date
 * controls. Ticked order numbers are kept in one case-insensitive set that outlives page changes.
 * The detail, refund and batch-ship dialogs each post to the server and then reload the current
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Services;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>小程序订单统一处理：团购 / 票务 / 家政 / 回收 / 洗衣。</summary>
    public partial class MpOrdersControl : UserControl
    {
        /// <summary>
        /// Rows per page requested by LoadAsync, which also divides the total by it to get the page
        /// count; 61 orders give ceil(61/30) = 3 pages.
        /// </summary>
        private const int PageSize = 30;
        /// <summary>
        /// Built once for the type, in tab order. CurrentModule returns Modules[0..4] by position,
        /// so the list order must match the tabs.
        /// </summary>
        private static readonly List<MpOrderModule> Modules = BuildModules();

        /// <summary>
        /// Module on screen. Its Key goes into every query, the detail and status calls and the
        /// column layout. It is replaced only by ChangeModuleAsync.
        /// </summary>
        private MpOrderModule _def;
        /// <summary>
        /// Vendors for the current module, handed to the action window. LoadVendorsAsync replaces
        /// this with an empty list before each request, so a failed request leaves it empty rather
        /// than holding the previous module's vendors.
        /// </summary>
        private List<JObject> _vendors = new List<JObject>();
        /// <summary>
        /// 1-based page number. LoadAsync lowers it to the last page once the total is known.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Total from the last successful page load. The pager text and the select-all button label
        /// read it.
        /// </summary>
        private int _total;
        /// <summary>
        /// Stays false while ChangeModuleAsync resets and refills the status combo. The combo
        /// handler checks it, so those changes don't start extra loads before the module is ready.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree. This flag keeps the
        /// initial module load to the first time only.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Order numbers ticked across pages. LoadAsync re-ticks rows whose order_no is in the set,
        /// so selections survive paging and filtering. Batch ship and select-all use the whole set,
        /// not just the visible page.
        /// </summary>
        private readonly HashSet<string> _selectedNos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Header checkbox column. It is recreated by every BuildColumns and kept here so its
        /// tri-state can be updated.
        /// </summary>
        private DataGridColumn _checkAllCol;

        /// <summary>
        /// Parameterless form, with no locked module: all tabs show and the first module starts.
        /// </summary>
        public MpOrdersControl()
            : this(null)
        {
        }

        /// <summary>lockedModuleKey：仅显示该模块（页面"订单"页用，不显示顶部标签）。</summary>
        public MpOrdersControl(string lockedModuleKey)
        {
            // Named controls only exist after InitializeComponent, so it must run before anything
            // below.
            InitializeComponent();
            // Sets an automation id on the grid. Any failure is swallowed so construction still
            // completes.
            try { System.Windows.Automation.AutomationProperties.SetAutomationId(GridOrders, "GridOrders"); } catch { }
            // An empty or unknown key gives null. In that case the first module (shop) is used and
            // the tabs stay visible.
            var locked = string.IsNullOrEmpty(lockedModuleKey)
                ? null
                : Modules.FirstOrDefault(m => m.Key == lockedModuleKey);
            _def = locked ?? Modules[0];
            // Tabs are hidden only when a known module was locked, so the user cannot switch away
            // from it.
            if (locked != null) Tabs.Visibility = Visibility.Collapsed;
            // Wires the keyword and status handlers before any data is loaded.
            BuildMetaUi();
            // The first request waits until the control is loaded. Tabs_SelectionChanged ignores
            // changes before that point.
            Loaded += async (_, __) =>
            {
                if (_loaded) return;
                _loaded = true;
                await ChangeModuleAsync(_def, resetFilter: true);
            };
        }

        /// <summary>
        /// Selects the tab for a module key. A null module or an unknown key selects the shop tab.
        /// </summary>
        private void SelectModuleTab(MpOrderModule def)
        {
            var key = def == null ? "shop" : def.Key;
            Tabs.SelectedItem = key == "ticket" ? TabTicket
                : key == "jzbj" ? TabJzbj
                : key == "recycle" ? TabRecycle
                : key == "laundry" ? TabLaundry
                : TabShop;
        }

        /// <summary>
        /// Operator name sent with status and refund posts: the session display name, then the
        /// username if that is blank, then an empty string if both are null.
        /// </summary>
        private string OperatorName
        {
            get
            {
                var n = CurrentSession.DisplayName;
                if (string.IsNullOrWhiteSpace(n)) n = CurrentSession.Username;
                return n ?? "";
            }
        }

        /// <summary>
        /// Five module definitions. Only jzbj and recycle set VendorLabel, so only those two load
        /// vendors. Only ticket sets Verify.
        /// </summary>
        private static List<MpOrderModule> BuildModules()
        {
            return new List<MpOrderModule>
            {
                new MpOrderModule
                {
                    // Each module has its own status codes and labels. The code is the value sent
                    // as status= when filtering, e.g. "7" for shop but "10" for recycle.
                    Key = "shop", Label = "团购",
                    StatusOptions = Statuses("0", "待付款", "1", "待接单", "2", "待发货", "7", "配送中", "3", "已完成", "4", "异常单", "5", "退款中", "6", "已退款", "50", "已取消")
                },
                new MpOrderModule
                {
                    Key = "ticket", Label = "票务", Verify = true,
                    StatusOptions = Statuses("0", "待付款", "1", "待使用", "2", "已使用", "3", "退款中", "4", "已取消")
                },
                new MpOrderModule
                {
                    Key = "jzbj", Label = "家政", VendorLabel = "服务商",
                    StatusOptions = Statuses("0", "待接单", "1", "待上门", "2", "服务中", "3", "已完成", "4", "已取消")
                },
                new MpOrderModule
                {
                    Key = "recycle", Label = "回收", VendorLabel = "回收商",
                    StatusOptions = Statuses("0", "待上门", "10", "已接单", "20", "已到达", "40", "已完成", "50", "已取消")
                },
                new MpOrderModule
                {
                    Key = "laundry", Label = "洗衣",
                    StatusOptions = Statuses("0", "待取件", "10", "洗护中", "90", "待取回", "100", "已完成", "-1", "已取消")
                }
            };
        }

        /// <summary>
        /// Turns alternating code/label arguments into pairs. The loop needs i+1 &lt; Length, so an
        /// odd trailing argument is dropped: ("0","A","1") yields one pair.
        /// </summary>
        private static List<KeyValuePair<string, string>> Statuses(params string[] pairs)
        {
            var list = new List<KeyValuePair<string, string>>();
            // Steps by two, taking pairs[i] as the key (status code) and pairs[i+1] as the label.
            for (var i = 0; i + 1 < pairs.Length; i += 2) list.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            return list;
        }

        /// <summary>
        /// Sets up the status combo and event wiring once, in the constructor.
        /// </summary>
        private void BuildMetaUi()
        {
            // Items are code/label pairs. The combo shows the label, and SelectedValue returns the
            // code that BuildFilterQuery sends.
            CboStatus.DisplayMemberPath = "Value";
            CboStatus.SelectedValuePath = "Key";

            // This runs before the control is loaded, so the resulting Tabs_SelectionChanged
            // returns at its IsLoaded check and no module change starts.
            SelectModuleTab(_def);

            // Pressing Enter in the keyword box reloads from page 1 with the current filters.
            TxtKeyword.KeyDown += async (_, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Return) return;
                _page = 1;
                await LoadAsync();
            };
            // A status change reloads from page 1, but only once _ready is true.
            CboStatus.SelectionChanged += async (_, __) =>
            {
                if (!_ready) return;
                _page = 1;
                await LoadAsync();
            };
        }

        /// <summary>
        /// Maps a module key to its tab. Any other key maps to the shop tab.
        /// </summary>
        private TabItem TabOf(string module)
        {
            switch (module)
            {
                case "ticket": return TabTicket;
                case "jzbj": return TabJzbj;
                case "recycle": return TabRecycle;
                case "laundry": return TabLaundry;
                default: return TabShop;
            }
        }

        /// <summary>
        /// Reverse of the tab mapping, by list position. No selection or an unrecognised tab counts
        /// as shop.
        /// </summary>
        private MpOrderModule CurrentModule()
        {
            var tab = Tabs.SelectedItem as TabItem;
            if (tab == TabTicket) return Modules[1];
            if (tab == TabJzbj) return Modules[2];
            if (tab == TabRecycle) return Modules[3];
            if (tab == TabLaundry) return Modules[4];
            return Modules[0];
        }

        /// <summary>
        /// Refills the status list for _def and tries to keep the previous code. If the new module
        /// has no such code (e.g. "-1" from laundry when switching to shop), the selected index
        /// falls below zero and is reset to 0, which means all statuses.
        /// </summary>
        private void ApplyModuleUi()
        {
            var prev = CboStatus.SelectedValue;
            CboStatus.Items.Clear();
            // The first entry has an empty code. BuildFilterQuery skips status when the value is
            // empty, so this entry means no status filter.
            CboStatus.Items.Add(new KeyValuePair<string, string>("", "全部状态"));
            foreach (var kv in _def.StatusOptions) CboStatus.Items.Add(kv);
            if (prev != null) CboStatus.SelectedValue = prev;
            if (CboStatus.SelectedIndex < 0) CboStatus.SelectedIndex = 0;
            // Columns depend on the module, so they are rebuilt each time the status list is.
            BuildColumns();
        }

        /// <summary>
        /// Lays out the grid for _def: shared columns first, then module-specific ones, then the
        /// order time. The bound field names are the *Text keys that Decorate adds to each row.
        /// </summary>
        private void BuildColumns()
        {
            var cols = GridOrders.Columns;
            cols.Clear();
            // The header checkbox calls OnHeaderSelectAll. The column is kept in _checkAllCol for
            // later state updates.
            _checkAllCol = MpColumnFactory.CheckAll("选", 34, OnHeaderSelectAll);
            cols.Add(_checkAllCol);
            cols.Add(MpColumnFactory.ActionButton("详情", 56, "详情", DetailCell_Click));
            cols.Add(MpColumnFactory.Text("order_no", "单号", 150));
            // The same title field is labelled as the shipping store for shop and as content for
            // the other modules.
            cols.Add(MpColumnFactory.Text("title", _def.Key == "shop" ? "出货门店" : "内容", 150));
            cols.Add(MpColumnFactory.Text("memberText", "会员 / 联系人", 165));
            cols.Add(MpColumnFactory.Text("amountText", "金额", 80));
            cols.Add(MpColumnFactory.Text("statusText", "状态", 85));
            // Shop orders get the refund, delivery, card, split and payment columns, plus a
            // per-row refund button.
            if (_def.Key == "shop")
            {
                cols.Add(MpColumnFactory.Text("refundedText", "已退", 70));
                cols.Add(MpColumnFactory.Text("deliveryTypeText", "方式", 55));
                cols.Add(MpColumnFactory.Text("pickupStoreText", "自提门店", 150));
                cols.Add(MpColumnFactory.Text("cardText", "会员卡号", 100));
                cols.Add(MpColumnFactory.Text("discountText", "优惠", 70));
                cols.Add(MpColumnFactory.Text("cardAmountText", "余额付", 70));
                cols.Add(MpColumnFactory.Text("commissionText", "提成", 70));
                cols.Add(MpColumnFactory.Text("itemCountText", "件数", 55));
                cols.Add(MpColumnFactory.Text("receiverText", "收货人/地址", 190));
                cols.Add(MpColumnFactory.Text("splitText", "分账状态", 80));
                cols.Add(MpColumnFactory.Text("tradeNoText", "支付平台单号", 140));
                cols.Add(MpColumnFactory.Text("splitAtText", "分账时间", 140));
                cols.Add(MpColumnFactory.ActionButton("退款", 56, "退款", RefundCell_Click));
            }
            // Modules with dispatch or appointments show the vendor and appointment time.
            // vendorText reads a placeholder when no vendor is assigned.
            if (_def.Key == "jzbj" || _def.Key == "recycle" || _def.Key == "laundry")
            {
                cols.Add(MpColumnFactory.Text("vendorText", "服务商", 120));
                cols.Add(MpColumnFactory.Text("appointText", "预约", 130));
            }
            // Only tickets show the verification code column.
            if (_def.Key == "ticket")
            {
                cols.Add(MpColumnFactory.Text("verifyText", "券码", 110));
            }
            cols.Add(MpColumnFactory.Text("createdText", "下单时间", 140));
            // Applies saved column settings for this grid's key after the columns are rebuilt.
            // Errors are ignored, so the default layout stays.
            try { Services.ListColumnSettings.Apply(GridOrders, Services.TableExportService.GridKey(GridOrders)); } catch { }
        }

        /// <summary>
        /// Switches module. Order matters: mark not ready, optionally clear filters, rebuild the
        /// status list and columns, load vendors, then mark ready and load page 1.
        /// </summary>
        private async System.Threading.Tasks.Task ChangeModuleAsync(MpOrderModule def, bool resetFilter)
        {
            _def = def;
            _page = 1;
            // Must be set before the filter controls change. The status combo handler checks it,
            // so the reset doesn't start its own load.
            _ready = false;
            if (resetFilter)
            {
                // Changing these fires their handlers, but with _ready false no load starts until
                // the end of this method.
                CboStatus.SelectedIndex = 0;
                TxtKeyword.Text = "";
                DpStart.SelectedDate = null;
                DpEnd.SelectedDate = null;
            }
            ApplyModuleUi();
            // Vendors are awaited before the page loads, so the action window gets the new
            // module's list.
            await LoadVendorsAsync();
            _ready = true;
            await LoadAsync();
        }

        /// <summary>
        /// Fetches vendors for the current module, with a 10000 timeout. Modules without a
        /// VendorLabel, failed responses and exceptions all leave an empty list.
        /// </summary>
        private async System.Threading.Tasks.Task LoadVendorsAsync()
        {
            _vendors = new List<JObject>();
            if (string.IsNullOrEmpty(_def.VendorLabel)) return;
            try
            {
                var json = await ApiHelper.GetAsync("/api/mp-admin/vendors?module=" + Uri.EscapeDataString(_def.Key), 10000);
                var o = JObject.Parse(json);
                // A missing or non-true success flag keeps the empty list. A missing rows field
                // also gives an empty list.
                if ((bool?)o["success"] == true)
                    _vendors = ((o["rows"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            }
            catch { }
        }

        /// <summary>
        /// Loads the current page with the current filters. On success it replaces the grid rows,
        /// re-ticks saved selections and updates the pager. On a failed response or an exception
        /// the old rows stay and a red hint shows. The wait cursor is always restored.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                // Paging parameters are added after the shared filter list so the filters match
                // select-all and export.
                var q = BuildFilterQuery();
                q.Add("page=" + _page);
                q.Add("pageSize=" + PageSize);
                Cursor = System.Windows.Input.Cursors.Wait;
                var json = await ApiHelper.GetAsync("/api/mp-admin/orders?" + string.Join("&", q), 10000);
                var obj = JObject.Parse(json);
                if ((bool?)obj["success"] != true)
                {
                    SetHint((string)obj["error"] ?? "订单加载失败", true);
                    return;
                }
                // A missing total counts as 0, which still gives one page below.
                _total = (int?)obj["total"] ?? 0;
                var rows = new List<MpRow>();
                foreach (var r in ((obj["rows"] as JArray) ?? new JArray()).OfType<JObject>())
                {
                    // Each server row is decorated with display strings and wrapped. The selection
                    // callback is attached before the saved tick is restored.
                    var row = new MpRow(Decorate(r));
                    row.SelectionChanged = OnRowSelectionChanged;
                    // Matching uses the set's case-insensitive comparer, so "ab1" and "AB1" count
                    // as the same order.
                    if (_selectedNos.Contains(MpAdminUtil.Text(row.Data, "order_no"))) row.IsSelected = true;
                    rows.Add(row);
                }
                // Assigns a new list rather than editing the old one, so the grid rebinds to the
                // new page.
                GridOrders.ItemsSource = rows;
                // Math.Max keeps at least one page: a total of 0 shows "第 1/1 页". A total of 65
                // gives ceil(65/30) = 3 pages.
                var pages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                // If filtering shrank the result, the page number is lowered to the last page so
                // the label and buttons stay in range.
                if (_page > pages) _page = pages;
                LblPager.Text = "共 " + _total + " 条，第 " + _page + "/" + pages + " 页";
                // Prev is enabled only past page 1, and Next only before the last page.
                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < pages;
                UpdateSelectButtons();
                SetHint("", false);
            }
            catch (Exception ex)
            {
                SetHint("订单加载失败：" + ex.Message, true);
            }
            finally
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Copies the row with DeepClone and adds the *_Text display fields to the copy. The
        /// caller's object is left unchanged.
        /// </summary>
        private static JObject Decorate(JObject row)
        {
            var o = (JObject)row.DeepClone();
            // Name and phone are joined and trimmed, so either part alone gives no stray space.
            var member = (MpAdminUtil.Text(o, "member_name") + " " + MpAdminUtil.Text(o, "member_phone")).Trim();
            var contact = (MpAdminUtil.Text(o, "contact_name") + " " + MpAdminUtil.Text(o, "contact_phone")).Trim();
            // Prefers the member, then the contact, else a dash. A differing contact is appended:
            // member "A" with contact "B 1" gives "A / B 1".
            var who = member.Length > 0 ? member : (contact.Length > 0 ? contact : "—");
            if (contact.Length > 0 && contact != member) who = who + " / " + contact;
            o["memberText"] = who;
            // Money is always two decimals in invariant culture: 12.5 becomes "12.50", and a
            // missing amount is handled by MpAdminUtil.Dec.
            o["amountText"] = MpAdminUtil.Dec(o, "amount").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            var vendor = MpAdminUtil.Text(o, "vendor_name");
            // An empty vendor name shows as not dispatched. The appointment and verification
            // fields show a dash when empty.
            o["vendorText"] = vendor.Length == 0 ? "未派单" : vendor;
            var app = MpAdminUtil.Text(o, "appoint_at");
            o["appointText"] = app.Length == 0 ? "—" : app;
            var created = MpAdminUtil.Text(o, "created_at");
            o["createdText"] = created;
            var vc = MpAdminUtil.Text(o, "verify_code");
            o["verifyText"] = vc.Length == 0 ? "—" : vc;

            // delivery_type 1 means pickup. Any other value, including a missing one (read as 0),
            // means delivery.
            o["deliveryTypeText"] = (o.Value<int?>("delivery_type") ?? 0) == 1 ? "自提" : "送货";
            o["pickupStoreText"] = MpAdminUtil.Text(o, "pickup_store_name");
            o["cardText"] = MpAdminUtil.Text(o, "member_card_no");
            o["discountText"] = MpAdminUtil.Dec(o, "discount_amount").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            o["cardAmountText"] = MpAdminUtil.Dec(o, "card_amount").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            o["commissionText"] = MpAdminUtil.Dec(o, "commission_amount").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // A missing itemCount shows as "0 件".
            o["itemCountText"] = (o.Value<int?>("itemCount") ?? 0) + " 件";
            // Receiver text joins contact name, phone and address. It falls back to a dash only
            // when all three are empty.
            var recv = (MpAdminUtil.Text(o, "contact_name") + " " + MpAdminUtil.Text(o, "contact_phone") + " " + MpAdminUtil.Text(o, "address")).Trim();
            o["receiverText"] = recv.Length == 0 ? "—" : recv;
            o["splitText"] = MpAdminUtil.Text(o, "split_status");
            o["tradeNoText"] = MpAdminUtil.Text(o, "pay_trade_no");
            o["splitAtText"] = MpAdminUtil.Text(o, "split_at");
            o["refundedText"] = MpAdminUtil.Dec(o, "refunded_amount").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            return o;
        }

        /// <summary>
        /// Row tick callback that keeps _selectedNos in step with the grid. Rows without an
        /// order_no are never tracked.
        /// </summary>
        private void OnRowSelectionChanged(MpRow row, bool isSelected)
        {
            var no = MpAdminUtil.Text(row.Data, "order_no");
            if (no.Length == 0) return;
            if (isSelected) _selectedNos.Add(no);
            else _selectedNos.Remove(no);
            UpdateSelectButtons();
        }

        /// <summary>
        /// The header checkbox affects only the rows on the current page, iterated over a snapshot
        /// list.
        /// </summary>
        private void OnHeaderSelectAll(bool select)
        {
            var source = GridOrders.ItemsSource as IEnumerable<MpRow>;
            if (source == null) return;
            foreach (var row in source.ToList()) row.IsSelected = select;
            UpdateSelectButtons();
        }

        /// <summary>
        /// Sets the header checkbox from the visible rows: none ticked is false, all ticked is
        /// true, some ticked is indeterminate (null). With 30 rows and 12 ticked it is null. An
        /// empty page counts as none.
        /// </summary>
        private void UpdateHeaderCheckState()
        {
            if (_checkAllCol == null) return;
            var rows = (GridOrders.ItemsSource as IEnumerable<MpRow>)?.ToList() ?? new List<MpRow>();
            var selected = rows.Count(r => r.IsSelected);
            bool? state = selected == 0 ? (bool?)false : (selected == rows.Count ? (bool?)true : null);
            MpColumnFactory.SetHeaderCheckState(_checkAllCol, state);
        }

        /// <summary>
        /// Refreshes the clear button with the cross-page selection count and the select-all label
        /// with the last total, then syncs the header checkbox.
        /// </summary>
        private void UpdateSelectButtons()
        {
            var selected = _selectedNos.Count;
            if (BtnClearSelect != null) BtnClearSelect.Content = selected > 0 ? "清空选择（" + selected + "）" : "清空选择";
            if (BtnSelectAll != null) BtnSelectAll.Content = "全选全部（共 " + _total + " 单）";
            UpdateHeaderCheckState();
        }

        /// <summary>
        /// Toggles the visible page: if every row is already ticked it unticks them all, otherwise
        /// it ticks them all. An empty page only shows a hint.
        /// </summary>
        private void BtnSelectAllPage_Click(object sender, RoutedEventArgs e)
        {
            var rows = (GridOrders.ItemsSource as IEnumerable<MpRow>)?.ToList();
            if (rows == null) return;
            if (rows.Count == 0)
            {
                SetHint("当前页没有订单", true);
                return;
            }
            // All() on a non-empty list decides the direction, so a partly ticked page becomes
            // fully ticked.
            var allSelected = rows.All(r => r.IsSelected);
            foreach (var row in rows) row.IsSelected = !allSelected;
            SetHint(allSelected ? "已取消本页选择" : "已选中本页 " + rows.Count + " 单", false);
        }

        /// <summary>
        /// Asks the server for every order number matching the current filters, without paging. It
        /// replaces the selection with that list and re-ticks the visible rows to match.
        /// </summary>
        private async void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                SetHint("正在读取全部单号…", false);
                var q = BuildFilterQuery();
                var obj = JObject.Parse(await ApiHelper.GetAsync("/api/mp-admin/orders/order-nos?" + string.Join("&", q), 10000));
                if ((bool?)obj["success"] != true)
                {
                    SetHint((string)obj["error"] ?? "读取全部单号失败", true);
                    return;
                }
                // Numbers are trimmed and blanks dropped before they enter the set.
                var nos = ((obj["orderNos"] as JArray) ?? new JArray()).Select(x => x.ToString().Trim()).Where(x => x.Length > 0).ToList();
                if (nos.Count == 0)
                {
                    SetHint("当前筛选条件下没有订单", true);
                    return;
                }
                // Replaces rather than merges, so earlier ticks outside the filter are dropped.
                _selectedNos.Clear();
                foreach (var no in nos) _selectedNos.Add(no);
                var rows = GridOrders.ItemsSource as IEnumerable<MpRow>;
                if (rows != null)
                    foreach (var row in rows) row.IsSelected = _selectedNos.Contains(MpAdminUtil.Text(row.Data, "order_no"));
                UpdateSelectButtons();
                // The server's truncated flag means the list was capped. The hint then asks the
                // user to narrow the date range.
                var truncated = (bool?)obj["truncated"] == true;
                SetHint(truncated
                    ? "已选中前 " + nos.Count + " 单（超过上限，请用日期缩小范围）"
                    : "已选中全部 " + nos.Count + " 单", false);
            }
            catch (Exception ex)
            {
                SetHint("读取全部单号失败：" + ex.Message, true);
            }
            finally
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Empties the cross-page set and unticks every visible row.
        /// </summary>
        private void BtnClearSelect_Click(object sender, RoutedEventArgs e)
        {
            _selectedNos.Clear();
            var rows = GridOrders.ItemsSource as IEnumerable<MpRow>;
            if (rows != null) foreach (var row in rows.ToList()) row.IsSelected = false;
            UpdateSelectButtons();
            SetHint("已清空选择", false);
        }

        /// <summary>
        /// Fetches the full order, opens the action dialog with the module, order data and vendor
        /// list, then acts on the result. Cancel does nothing. A shipped result just reloads. Any
        /// other confirmed result posts a status change.
        /// </summary>
        private async System.Threading.Tasks.Task OpenDetailAsync(JObject row)
        {
            if (row == null) return;
            var orderNo = MpAdminUtil.Text(row, "order_no");
            if (orderNo.Length == 0) return;
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                // Both module and order number are URL-escaped, since order numbers come from
                // server data.
                var json = await ApiHelper.GetAsync("/api/mp-admin/order?module=" + Uri.EscapeDataString(_def.Key) + "&orderNo=" + Uri.EscapeDataString(orderNo), 10000);
                var obj = JObject.Parse(json);
                if ((bool?)obj["success"] != true || obj["data"] == null)
                {
                    SetHint((string)obj["error"] ?? "订单详情加载失败", true);
                    return;
                }
                var win = new MpOrderActionWindow(_def, (JObject)obj["data"], _vendors);
                var owner = Window.GetWindow(this);
                if (owner != null) win.Owner = owner;
                // Only an explicit true result continues. Closing or cancelling the dialog returns
                // without any request.
                if (win.ShowDialog() != true) return;

                if (win.Shipped)
                {
                    SetHint("订单 " + orderNo + " 已发货", false);
                    await LoadAsync();
                    return;
                }

                // The status post carries the dialog's target status, vendor, note and verify flag
                // (sent as 1 or 0), plus the operator name.
                var body = new JObject
                {
                    ["module"] = _def.Key,
                    ["orderNo"] = orderNo,
                    ["status"] = win.TargetStatus,
                    ["vendorId"] = win.VendorId,
                    ["note"] = win.Note,
                    ["verify"] = win.DoVerify ? 1 : 0,
                    ["operator"] = OperatorName
                };
                var resJson = await ApiHelper.PostAsync("/api/mp-admin/order/status", body);
                var res = JObject.Parse(resJson);
                if ((bool?)res["success"] != true)
                {
                    SetHint((string)res["error"] ?? "操作失败", true);
                    return;
                }
                SetHint("订单 " + orderNo + " 状态已更新", false);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                SetHint("订单处理失败：" + ex.Message, true);
            }
            finally
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// The clicked button's DataContext is the row's MpRow. Anything else is ignored.
        /// </summary>
        private async void DetailCell_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var row = btn == null ? null : btn.DataContext as MpRow;
            if (row != null) await OpenDetailAsync(row.Data);
        }

        /// <summary>
        /// Shop status codes that allow a refund: 1, 2, 3, 5 and 7 (in the shop list: 待接单, 待发货,
        /// 已完成, 退款中, 配送中). Codes 0, 4, 6 and 50 are refused.
        /// </summary>
        private static bool RefundableStatus(int status)
        {
            return status == 1 || status == 2 || status == 3 || status == 5 || status == 7;
        }

        private async void RefundCell_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var row = btn == null ? null : btn.DataContext as MpRow;
            if (row != null) await OpenRefundAsync(row.Data);
        }

        /// <summary>
        /// Checks module, row, order number and refundable status before any request. It then loads
        /// the shop order detail, shows the refund dialog and posts the chosen refund. The result
        /// hint shows the total, channel and balance amounts.
        /// </summary>
        private async System.Threading.Tasks.Task OpenRefundAsync(JObject row)
        {
            if (_def.Key != "shop")
            {
                SetHint("只有团购订单支持退款", true);
                return;
            }
            if (row == null) return;
            var orderNo = MpAdminUtil.Text(row, "order_no");
            if (orderNo.Length == 0) return;
            // Reads the raw status field of the row as an int, not the displayed text.
            if (!RefundableStatus(MpAdminUtil.Int(row, "status")))
            {
                SetHint("当前状态（" + MpAdminUtil.Text(row, "statusText") + "）不能退款", true);
                return;
            }
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                SetHint("正在加载订单明细…", false);
                var json = await ApiHelper.GetAsync("/api/mp-admin/order?module=shop&orderNo=" + Uri.EscapeDataString(orderNo), 10000);
                var obj = JObject.Parse(json);
                if ((bool?)obj["success"] != true || obj["data"] == null)
                {
                    SetHint((string)obj["error"] ?? "订单详情加载失败", true);
                    return;
                }
                var win = new MpRefundWindow((JObject)obj["data"]);
                var owner = Window.GetWindow(this);
                if (owner != null) win.Owner = owner;
                // Cancelling the refund dialog ends here with no request.
                if (win.ShowDialog() != true) return;

                var body = new JObject
                {
                    ["module"] = "shop",
                    ["orderNo"] = orderNo,
                    ["mode"] = win.RefundMode,
                    ["reason"] = win.Reason,
                    ["operator"] = OperatorName
                };
                // Item-mode refunds must list at least one item. This is checked after the dialog
                // closes, and an empty list stops before posting.
                if (win.RefundMode == "items")
                {
                    body["items"] = win.RefundItems;
                    var count = (win.RefundItems ?? new JArray()).Count;
                    if (count == 0)
                    {
                        SetHint("请在明细行里填写要退的件数", true);
                        return;
                    }
                }

                // Set again before the post, because the dialog ran in between.
                Cursor = System.Windows.Input.Cursors.Wait;
                SetHint("正在提交退款…", false);
                var resJson = await ApiHelper.PostAsync("/api/mp-admin/order/refund", body);
                var res = JObject.Parse(resJson);
                if ((bool?)res["success"] != true)
                {
                    SetHint((string)res["error"] ?? "退款失败", true);
                    return;
                }
                // Amounts may be nested under data or sit at the top level. A missing value shows
                // as 0.00.
                var data = res["data"] as JObject ?? res;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                SetHint("退款成功：" + ((double?)data["amount"] ?? 0).ToString("0.00", inv)
                    + " 元（渠道原路退 " + ((double?)data["channelAmount"] ?? 0).ToString("0.00", inv)
                    + "，退回余额 " + ((double?)data["balanceAmount"] ?? 0).ToString("0.00", inv) + "）", false);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                SetHint("退款失败：" + ex.Message, true);
            }
            finally
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Ships every selected order across all pages, not just the visible ones, for shop only.
        /// The delivery number and remark come from a dialog that is told how many orders are
        /// selected.
        /// </summary>
        private async void BtnBatchShip_Click(object sender, RoutedEventArgs e)
        {
            if (_def.Key != "shop")
            {
                SetHint("只有团购订单可以批量发货", true);
                return;
            }
            var nos = _selectedNos.ToList();
            if (nos.Count == 0)
            {
                SetHint("请先勾选要发货的订单", true);
                return;
            }
            var win = new ShipBatchWindow(nos.Count) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() != true) return;

            var body = new JObject
            {
                ["module"] = "shop",
                ["orderNos"] = new JArray(nos),
                ["deliveryNo"] = win.DeliveryNo,
                ["deliveryRemark"] = win.Remark
            };
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                var json = await ApiHelper.PostAsync("/api/mp-admin/order/ship/batch", body);
                var obj = JObject.Parse(json);
                if ((bool?)obj["success"] != true)
                {
                    SetHint((string)obj["error"] ?? "批量发货失败", true);
                    return;
                }
                var data = obj["data"] as JObject ?? obj;
                var shipped = (int?)data["shipped"] ?? 0;
                var skipped = (data["skipped"] as JArray) ?? new JArray();
                // Lists at most three skipped orders with their reasons. The hint shows as an
                // error only when nothing shipped: 7 shipped with 3 skipped shows in normal color.
                if (skipped.Count > 0)
                {
                    var reasons = string.Join("；", skipped.OfType<JObject>().Take(3).Select(x => MpAdminUtil.Text(x, "orderNo") + " " + MpAdminUtil.Text(x, "reason")));
                    SetHint("已发货 " + shipped + " 单，跳过 " + skipped.Count + " 单：" + reasons, skipped.Count > 0 && shipped == 0);
                }
                else
                {
                    SetHint("已发货 " + shipped + " 单", false);
                }
                // After a successful call the selection is cleared, even when some orders were
                // skipped, then the page reloads.
                _selectedNos.Clear();
                var rows = GridOrders.ItemsSource as IEnumerable<MpRow>;
                if (rows != null) foreach (var row in rows.ToList()) row.IsSelected = false;
                UpdateSelectButtons();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                SetHint("批量发货失败：" + ex.Message, true);
            }
            finally
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Opens the column settings dialog for this grid's key.
        /// </summary>
        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            Services.ListColumnSettings.ShowDialog(GridOrders, Services.TableExportService.GridKey(GridOrders), "服务订单");
        }

        /// <summary>
        /// Exports up to 50000 rows matching the current filters, not just the visible page. It
        /// uses the export columns from the column settings.
        /// </summary>
        private async void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var key = Services.TableExportService.GridKey(GridOrders);
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                SetHint("正在导出全部单据…", false);
                var all = await LoadAllRowsAsync(50000);
                if (all.Count == 0) { SetHint("没有可导出的订单", true); return; }
                Services.ListColumnSettings.ExportCsv(GridOrders, key, "服务订单_" + _def.Key, all);
                SetHint("已导出 " + all.Count + " 条（按「列设置 → 导出列」）", false);
            }
            catch (Exception ex)
            {
                SetHint("导出失败：" + ex.Message, true);
            }
            finally
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Shared filter query: module is always sent. The keyword is trimmed and URL-escaped. The
        /// status code is sent only when not empty. Dates use yyyy-MM-dd. Example: shop, keyword "a
        /// b", status 2 gives module=shop, keyword=a%20b, status=2.
        /// </summary>
        private List<string> BuildFilterQuery()
        {
            var q = new List<string> { "module=" + _def.Key };
            var keyword = (TxtKeyword.Text ?? "").Trim();
            if (keyword.Length > 0) q.Add("keyword=" + Uri.EscapeDataString(keyword));
            var status = CboStatus.SelectedValue == null ? "" : CboStatus.SelectedValue.ToString();
            if (!string.IsNullOrEmpty(status)) q.Add("status=" + status);
            if (DpStart.SelectedDate.HasValue) q.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) q.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            return q;
        }

        /// <summary>
        /// Fetches pages of 200 until an empty page comes back, until the collected rows reach the
        /// server total, or until the limit is hit. With 50000 that is at most (50000+199)/200 =
        /// 250 requests. A failed response throws, so the caller shows the error.
        /// </summary>
        private async System.Threading.Tasks.Task<List<MpRow>> LoadAllRowsAsync(int maxRows)
        {
            var all = new List<JObject>();
            const int pageSize = 200;
            var maxPages = (maxRows + pageSize - 1) / pageSize;
            var pageNo = 1;
            while (pageNo <= maxPages && all.Count < maxRows)
            {
                var q = BuildFilterQuery();
                q.Add("page=" + pageNo);
                q.Add("pageSize=" + pageSize);
                var json = await ApiHelper.GetAsync("/api/mp-admin/orders?" + string.Join("&", q), 10000);
                var obj = JObject.Parse(json);
                if ((bool?)obj["success"] != true) throw new Exception((string)obj["error"] ?? "订单加载失败");
                var page = ((obj["rows"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
                if (page.Count == 0) break;
                all.AddRange(page);
                var total = (int?)obj["total"] ?? 0;
                if (all.Count >= total) break;
                pageNo++;
            }
            // Take trims any overshoot from the last page. The rows are decorated but get no
            // selection callback.
            return all.Take(maxRows).Select(r => new MpRow(Decorate(r))).ToList();
        }

        /// <summary>
        /// Asks the server for a CSV that includes item lines, using the same filters. The csv
        /// field may be top-level or under data. The file is written as UTF-8 with a byte-order
        /// mark.
        /// </summary>
        private async void BtnExportDetail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var q = BuildFilterQuery();
                q.Add("withItems=1");
                Cursor = System.Windows.Input.Cursors.Wait;
                var json = await ApiHelper.GetAsync("/api/mp-admin/orders/export?" + string.Join("&", q), 10000);
                var obj = JObject.Parse(json);
                if ((bool?)obj["success"] != true) { SetHint((string)obj["error"] ?? "导出失败", true); return; }
                // An empty result from either location counts as nothing to export.
                var csv = (string)obj["csv"] ?? (obj["data"] as JObject)?.Value<string>("csv") ?? "";
                if (csv.Length == 0) { SetHint("没有可导出的订单", true); return; }
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV 文件|*.csv",
                    FileName = "服务订单含明细_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv"
                };
                if (dlg.ShowDialog() != true) return;
                System.IO.File.WriteAllText(dlg.FileName, csv, new System.Text.UTF8Encoding(true));
                SetHint("已导出到 " + dlg.FileName, false);
            }
            catch (Exception ex)
            {
                SetHint("导出失败：" + ex.Message, true);
            }
            finally { Cursor = System.Windows.Input.Cursors.Arrow; }
        }


        /// <summary>
        /// Builds a read-only grid of item lines for other windows to embed. Its bindings use
        /// indexer paths on the row objects, keyed by the *Text fields set below.
        /// </summary>
        internal static DataGrid BuildItemsGrid(JArray items)
        {
            var g = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                SelectionMode = DataGridSelectionMode.Single,
                MaxHeight = 220,
                FontSize = 12,
                RowHeight = 28
            };
            g.Columns.Add(new DataGridTextColumn { Header = "商品", Width = new DataGridLength(1, DataGridLengthUnitType.Star), Binding = new System.Windows.Data.Binding("[productNameText]") });
            g.Columns.Add(new DataGridTextColumn { Header = "数量", Width = new DataGridLength(70), Binding = new System.Windows.Data.Binding("[qtyText]") });
            g.Columns.Add(new DataGridTextColumn { Header = "单价", Width = new DataGridLength(80), Binding = new System.Windows.Data.Binding("[priceText]") });
            g.Columns.Add(new DataGridTextColumn { Header = "金额", Width = new DataGridLength(90), Binding = new System.Windows.Data.Binding("[amountText]") });
            var rows = new List<MpRow>();
            foreach (var it in items.OfType<JObject>())
            {
                // Quantity falls back from quantity to qty to 0. Subtotal falls back from amount
                // to subtotal to price × qty, so price 2.5 and qty 4 with no amount gives "10.00".
                var qty = it.Value<double?>("quantity") ?? it.Value<double?>("qty") ?? 0;
                var price = it.Value<double?>("price") ?? 0;
                var subtotal = it.Value<double?>("amount") ?? it.Value<double?>("subtotal") ?? (price * qty);
                var name = MpAdminUtil.Text(it, "productName");
                if (name.Length == 0) name = MpAdminUtil.Text(it, "name");
                var unit = MpAdminUtil.Text(it, "unit");
                var o = new JObject
                {
                    ["productNameText"] = name,
                    ["qtyText"] = qty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + (unit.Length > 0 ? " " + unit : ""),
                    ["priceText"] = price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    ["amountText"] = subtotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                };
                rows.Add(new MpRow(o));
            }
            g.ItemsSource = rows;
            return g;
        }

        /// <summary>
        /// Sets the status line. Errors use the Danger brush as a fixed value. Normal text uses a
        /// resource reference to TextSecondary, so it follows resource changes. A null text clears
        /// the line.
        /// </summary>
        private void SetHint(string text, bool isError)
        {
            LblHint.Text = text ?? "";
            if (isError) LblHint.Foreground = Themes.ThemeManager.Brush("Danger");
            else LblHint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        }

        /// <summary>
        /// Tab switches before load are ignored, as are switches to the current module. A real
        /// switch always resets the filters.
        /// </summary>
        private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            var def = CurrentModule();
            if (def == null || (_def != null && def.Key == _def.Key)) return;
            await ChangeModuleAsync(def, resetFilter: true);
        }

        private async void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            _page = 1;
            await LoadAsync();
        }

        private async void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            TxtKeyword.Text = "";
            if (CboStatus.Items.Count > 0) CboStatus.SelectedIndex = 0;
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            _page = 1;
            await LoadAsync();
        }

        /// <summary>
        /// Refresh reloads the vendor list as well as the page, starting from page 1.
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            _page = 1;
            await LoadVendorsAsync();
            await LoadAsync();
        }

        /// <summary>
        /// Stays on page 1 rather than going below it.
        /// </summary>
        private async void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_page <= 1) return;
            _page--;
            await LoadAsync();
        }

        private async void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            _page++;
            await LoadAsync();
        }

        private async void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return) return;
            _page = 1;
            await LoadAsync();
        }

        /// <summary>
        /// Uses the grid's selected item, so the double-clicked row opens the same detail flow as
        /// the row's detail button.
        /// </summary>
        private async void GridOrders_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var row = GridOrders.SelectedItem as MpRow;
            if (row != null) await OpenDetailAsync(row.Data);
        }

        /// <summary>
        /// Does no work. The hint color already follows resources through SetHint.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
