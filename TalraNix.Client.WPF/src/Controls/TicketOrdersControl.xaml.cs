/*
 * Drives a WPF management panel with four areas: ticket orders, ticket products, commission
 * details and payment details. Each area builds a query string from its own filter controls, GETs
 * JSON through ApiHelper, refills an ObservableCollection bound to a DataGrid, and then fetches a
 * separate summary endpoint for a label. Orders, commissions and payments page on the server with
 * their own page counters. The products list has no paging. The _controlsReady flag suppresses
 * filter-triggered reloads during construction and while category and merchant lookups are
 * rebuilt. On Loaded the areas load one after another, and the selected order can be verified or
 * refunded via POST, after which the current page reloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class TicketOrdersControl : UserControl
    {
        /// <summary>
        /// Shared by all three paged lists. It is sent as pageSize and is also used locally to turn
        /// each returned total into a page count.
        /// </summary>
        private const int PageSize = 50;

        /// <summary>
        /// Each collection is assigned as ItemsSource once, in the constructor, and is later
        /// refreshed only through Clear and Add, so its grid updates through collection change
        /// notifications without being rebound.
        /// </summary>
        private readonly ObservableCollection<TicketOrderRow> _orders = new ObservableCollection<TicketOrderRow>();
        private readonly ObservableCollection<TicketProductRow> _products = new ObservableCollection<TicketProductRow>();
        private readonly ObservableCollection<TicketCategoryRow> _categories = new ObservableCollection<TicketCategoryRow>();
        private readonly ObservableCollection<TicketMerchantRow> _merchants = new ObservableCollection<TicketMerchantRow>();
        private readonly ObservableCollection<TicketCommissionRow> _commissions = new ObservableCollection<TicketCommissionRow>();
        private readonly ObservableCollection<TicketPaymentRow> _payments = new ObservableCollection<TicketPaymentRow>();
        /// <summary>
        /// Order list paging state. Both start at 1, so the pager has a valid range before the
        /// first response.
        /// </summary>
        private int _page = 1;
        private int _totalPages = 1;
        /// <summary>
        /// While false, LoadData, LoadProducts and the guarded filter handlers return at once, so
        /// selection changes made in code do not start requests.
        /// </summary>
        private bool _controlsReady;
        private int _total;
        /// <summary>
        /// Commission paging state, kept apart from the order pager so each list can sit on its own
        /// page.
        /// </summary>
        private int _commPage = 1;
        private int _commTotalPages = 1;
        private int _commTotal;
        /// <summary>
        /// Payment paging state, updated only by LoadPayments and the payment pager buttons.
        /// </summary>
        private int _payPage = 1;
        private int _payTotalPages = 1;
        private int _payTotal;

        public TicketOrdersControl()
        {
            // Any selection events raised while the XAML is being built still see _controlsReady
            // as false, so the guarded handlers ignore them.
            InitializeComponent();
            _controlsReady = true;
            // Clearing both dates means the first requests carry no startDate or endDate.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            CboStatus.SelectedIndex = 0;
            CboShelf.SelectedIndex = 0;
            // Binding happens after the default selections are set, so every grid starts attached
            // to its empty collection.
            GridOrders.ItemsSource = _orders;
            GridProducts.ItemsSource = _products;
            GridCategories.ItemsSource = _categories;
            GridMerchants.ItemsSource = _merchants;
            GridCommissions.ItemsSource = _commissions;
            GridPayments.ItemsSource = _payments;
            // Not awaited. The store list can arrive before or after the first order reload, and
            // until it does SelectedStoreId returns 0, so no storeId filter is sent.
            LoadStores();
            // Each step is awaited, so the requests run one at a time. Products load only after
            // LoadTicketMeta has rebuilt the category and merchant boxes and set _controlsReady
            // back to true.
            Loaded += async (s, e) =>
            {
                await Reload();
                await LoadTicketMeta();
                await LoadProducts();
                await ReloadCommissions();
                await ReloadPayments();
            };
        }

        private async void LoadStores()
        {
            try
            {
                // Any failure here is swallowed, which leaves the store box empty; SelectedStoreId
                // then falls back to 0, meaning all stores.
                string json = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                var rows = BuyOrderControl.ReadStores(json, "view", false);
                // The entry with Id 0 stands for all stores. The query builders only add storeId
                // when the id is above 0.
                rows.Insert(0, new IdName { Id = 0, Name = "全部门店" });
                CboStore.ItemsSource = rows;
                CboStore.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when nothing is selected or the item is not an IdName, so an empty box means
        /// no store filter.
        /// </summary>
        private int SelectedStoreId()
        {
            IdName s = CboStore.SelectedItem as IdName;
            return s == null ? 0 : s.Id;
        }

        /// <summary>
        /// The status value comes from the ComboBoxItem Tag. A missing or non-string Tag gives ""
        /// and no status filter.
        /// </summary>
        private string SelectedStatus()
        {
            var it = CboStatus.SelectedItem as ComboBoxItem;
            return it == null ? "" : (it.Tag as string) ?? "";
        }

        /// <summary>汇总接口用的日期范围（无分页）。</summary>
        private string BuildRange()
        {
            // Only store and date filters go in, so the summary covers every page and ignores
            // keyword and status. It returns "" when no filter is set, which leaves the bare
            // summary path.
            List<string> p = new List<string>();
            int sid = SelectedStoreId();
            if (sid > 0) p.Add("storeId=" + sid);
            if (DpStart.SelectedDate.HasValue) p.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) p.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            return p.Count > 0 ? "?" + string.Join("&", p) : "";
        }

        /// <summary>列表接口用的查询参数（含关键字、状态、分页）。</summary>
        private string BuildListQuery()
        {
            // Example: store 3, keyword "a b", empty status tag and page 1 give
            // "?storeId=3&keyword=a%20b&page=1&pageSize=50". Only the keyword is escaped; the
            // status tag is appended as it stands.
            List<string> p = new List<string>();
            int sid = SelectedStoreId();
            if (sid > 0) p.Add("storeId=" + sid);
            if (DpStart.SelectedDate.HasValue) p.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) p.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            string kw = (TxtKeyword.Text ?? "").Trim();
            if (kw.Length > 0) p.Add("keyword=" + Uri.EscapeDataString(kw));
            string st = SelectedStatus();
            if (st.Length > 0) p.Add("status=" + st);
            p.Add("page=" + _page);
            p.Add("pageSize=" + PageSize);
            return "?" + string.Join("&", p);
        }

        // ==================== 加载 ====================

        private async Task Reload()
        {
            _page = 1;               // 切筛选/搜索/刷新 → 回第 1 页
            await LoadData();
        }

        /// <summary>按当前页码拉取分页列表。</summary>
        private async Task LoadData()
        {
            // This is the one place that honours _controlsReady for orders, so a Reload during
            // LoadTicketMeta fetches nothing.
            if (!_controlsReady) return;
            try
            {
                string json = await ApiHelper.GetAsync("/api/ticket-orders" + BuildListQuery(), 10000);
                JObject r = JObject.Parse(json);
                // The early return also skips LoadSummary, so the summary label keeps its previous
                // text when the server reports failure.
                if (!r.Value<bool>("success"))
                {
                    MessageBox.Show("加载票务订单失败：" + r.Value<string>("error"), "错误",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _orders.Clear();
                _total = r.Value<int?>("total") ?? 0;
                // Example: total 120 gives ceil(2.4) = 3 pages, and total 0 gives Max(1, 0) = 1
                // page, so the label never shows page 1 of 0.
                _totalPages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                // If the total shrank below the current page, the page number is pulled back so
                // the label and Prev/Next match the page count.
                if (_page > _totalPages) _page = _totalPages;
                foreach (JToken jt in (r["rows"] as JArray) ?? new JArray()) _orders.Add(new TicketOrderRow(jt));
                LblPager.Text = string.Format("共 {0} 条　第 {1}/{2} 页　每页 {3} 条", _total, _page, _totalPages, PageSize);
                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < _totalPages;
                // Selecting the first row raises SelectionChanged, which refreshes the detail text
                // and buttons. When no row gets selected, the same two calls are made directly so
                // stale detail and button states are cleared.
                if (_orders.Count > 0 && GridOrders.SelectedItem == null) GridOrders.SelectedIndex = 0;
                else { RefreshDetail(); UpdateActionButtons(); }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载票务订单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Reached after success or after a caught exception, but not after a server failure
            // response.
            await LoadSummary();
        }

        /// <summary>汇总卡：笔数 + 金额（筛选后全量，按日期范围）。</summary>
        private async Task LoadSummary()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/ticket-orders/summary" + BuildRange(), 10000);
                JObject r = JObject.Parse(json);
                // Summary failures are silent. Any error or missing data leaves the last summary
                // text in place.
                if (!r.Value<bool>("success")) return;
                JObject d = r["data"] as JObject;
                if (d == null) return;
                LblSummary.Text = string.Format("订单 {0} 笔　金额 ¥{1:N2}　储值卡 ¥{2:N2}　件数 {3}",
                    d.Value<int?>("count") ?? 0,
                    d.Value<decimal?>("amount") ?? 0m,
                    d.Value<decimal?>("cardAmount") ?? 0m,
                    d.Value<int?>("quantity") ?? 0);
            }
            catch { }
        }

        private void RefreshDetail()
        {
            // Uses the grid's current selection, so it is correct only after _orders has been
            // refilled.
            TicketOrderRow r = GridOrders.SelectedItem as TicketOrderRow;
            TxtDetail.Text = r == null ? "订单详情（未选中订单）" : r.DetailText;
        }

        private void GridOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshDetail();
            UpdateActionButtons();
        }

        private void UpdateActionButtons()
        {
            TicketOrderRow r = GridOrders.SelectedItem as TicketOrderRow;
            // A cancelled order (CancelStatus not 0) disables both actions regardless of its other
            // states.
            bool hasSel = r != null && r.CancelStatus == 0;
            BtnVerify.IsEnabled = hasSel && r.VerifyStatus == 0 && r.Status == 1;  // 已购买/已付款未核销
            BtnRefund.IsEnabled = hasSel && r.Status != 0;                          // 未退款的都可退款
        }

        private static string OperatorName()
        {
            // Falls back to the username when the display name is blank, and to "" if both are
            // null.
            string n = CurrentSession.DisplayName;
            if (string.IsNullOrWhiteSpace(n)) n = CurrentSession.Username;
            return n ?? "";
        }

        private async void BtnVerify_Click(object sender, RoutedEventArgs e)
        {
            TicketOrderRow r = GridOrders.SelectedItem as TicketOrderRow;
            if (r == null) return;
            // The action runs only when the user confirms with OK. Cancel or closing the dialog
            // returns without a request.
            if (MessageBox.Show("确认核销订单 " + r.OrderNo + "？\n核销后订单置为已完成，不能重复核销。", "核销确认",
                                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            await DoTicketAction("verify", "核销", new { orderNo = r.OrderNo, @operator = OperatorName() });
        }

        private async void BtnRefund_Click(object sender, RoutedEventArgs e)
        {
            TicketOrderRow r = GridOrders.SelectedItem as TicketOrderRow;
            if (r == null) return;
            if (MessageBox.Show("确认对订单 " + r.OrderNo + " 退款？\n将标记为已退款；资金请按原渠道（微信/卡余额）线下处理。", "退款确认",
                                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // The refund operator field carries a fixed prefix around the name, unlike verify,
            // which sends the bare operator name.
            await DoTicketAction("refund", "退款", new { orderNo = r.OrderNo, @operator = "后台退款（操作人：" + OperatorName() + "）" });
        }

        private async Task DoTicketAction(string action, string label, object body)
        {
            // Both buttons are disabled while the request is in flight so the same order cannot be
            // submitted twice. The finally block re-enables them from the current selection.
            BtnVerify.IsEnabled = BtnRefund.IsEnabled = false;
            try
            {
                string json = await ApiHelper.PostAsync("/api/ticket-order/" + action, body);
                JObject r = JObject.Parse(json);
                // Comparing with true means a missing or null success field counts as failure. The
                // message shown prefers message, then error, then a fixed text.
                if (r.Value<bool?>("success") != true)
                {
                    MessageBox.Show(label + "失败：" + (r.Value<string>("message") ?? r.Value<string>("error") ?? "未知错误"), "提示",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MessageBox.Show(r.Value<string>("message") ?? (label + "成功"), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                // LoadData keeps _page as it is, so the user stays on the same page and sees the
                // order's new state.
                await LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(label + "失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including after the reload, so the buttons end up reflecting
                // whatever row is selected afterwards.
                UpdateActionButtons();
            }
        }

        // ==================== 筛选 ====================

        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Reload is started without awaiting. Its errors are handled inside LoadData.
            if (e.Key == System.Windows.Input.Key.Return) Reload();
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before or during setup, which would otherwise reset
            // the page and fire extra requests.
            if (!_controlsReady) return;
            Reload();
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e) { Reload(); }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { Reload(); }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // The bounds checks mirror the IsEnabled state set by LoadData, which keeps _page
            // within 1.._totalPages.
            if (_page <= 1) return;
            _page--; LoadData();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_page >= _totalPages) return;
            _page++; LoadData();
        }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised while the combo is still null or not loaded, such as its initial
            // selection, so the pickers are only changed by user picks.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            Reload();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            // The grid and its key are passed together so column settings can be stored per grid.
            TalraNix.Client.WPF.Services.ListColumnSettings.ShowDialog(
                GridOrders, TalraNix.Client.WPF.Services.TableExportService.GridKey(GridOrders), "提货券订单");
        }

        /// <summary>导出当前列表可见列到 CSV。</summary>
        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // Export errors are shown to the user instead of propagating out of the click handler.
            try { TalraNix.Client.WPF.Services.TableExportService.ExportGrid(GridOrders); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async Task LoadTicketMeta()
        {
            // Setting the lookup boxes below would otherwise start guarded reloads. The finally
            // block restores the flag even on failure.
            _controlsReady = false;
            try
            {
                string json = await ApiHelper.GetAsync("/api/ticket-categories", 10000);
                JObject r = JObject.Parse(json);
                _categories.Clear();
                // A failed response still clears the old rows, leaving the grid empty and the
                // combo with only the all-categories entry.
                if (r.Value<bool>("success"))
                    foreach (JToken c in (r["rows"] as JArray) ?? new JArray())
                        _categories.Add(new TicketCategoryRow(c));

                // A separate list holds the Id 0 "all" entry so it appears in the filter box but
                // not in GridCategories. The real rows are the same objects in both.
                var catList = new ObservableCollection<TicketCategoryRow>();
                catList.Add(new TicketCategoryRow { Id = 0, Title = "全部分类" });
                foreach (TicketCategoryRow c in _categories) catList.Add(c);
                CboCategory.ItemsSource = catList;
                CboCategory.SelectedIndex = 0;
                LblCategories.Text = "票务分类（" + _categories.Count + "）";

                // Merchants are requested only after categories finish, so an exception in the
                // category step leaves the merchant list untouched.
                string json2 = await ApiHelper.GetAsync("/api/ticket-merchants", 10000);
                JObject r2 = JObject.Parse(json2);
                _merchants.Clear();
                if (r2.Value<bool>("success"))
                    foreach (JToken m in (r2["rows"] as JArray) ?? new JArray())
                        _merchants.Add(new TicketMerchantRow(m));

                var merList = new ObservableCollection<TicketMerchantRow>();
                merList.Add(new TicketMerchantRow { Id = 0, Title = "全部商家" });
                foreach (TicketMerchantRow m in _merchants) merList.Add(m);
                CboMerchant.ItemsSource = merList;
                CboMerchant.SelectedIndex = 0;
                LblMerchants.Text = "票务商家（" + _merchants.Count + "）";
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载票务分类/商家失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Must run even after an exception; otherwise every guarded load would stay
                // disabled.
                _controlsReady = true;
            }
        }

        private string BuildProductQuery()
        {
            // Entries with Id 0 and an empty shelf tag add nothing. With no filter at all the
            // method returns "", giving the bare products path.
            List<string> p = new List<string>();
            string kw = (TxtProductKeyword.Text ?? "").Trim();
            if (kw.Length > 0) p.Add("keyword=" + Uri.EscapeDataString(kw));
            var cat = CboCategory.SelectedItem as TicketCategoryRow;
            if (cat != null && cat.Id > 0) p.Add("categoryId=" + cat.Id);
            var mer = CboMerchant.SelectedItem as TicketMerchantRow;
            if (mer != null && mer.Id > 0) p.Add("merchantId=" + mer.Id);
            var it = CboShelf.SelectedItem as ComboBoxItem;
            string st = it == null ? "" : (it.Tag as string) ?? "";
            if (st.Length > 0) p.Add("status=" + st);
            return p.Count > 0 ? "?" + string.Join("&", p) : "";
        }

        private async Task LoadProducts()
        {
            // Returns without a request while LoadTicketMeta is rebuilding the lookups. The Loaded
            // sequence calls this again once the flag is back to true.
            if (!_controlsReady) return;
            try
            {
                string json = await ApiHelper.GetAsync("/api/ticket-products" + BuildProductQuery(), 10000);
                JObject r = JObject.Parse(json);
                // The grid is cleared before the success check, so a failed response empties it
                // without a message.
                _products.Clear();
                if (!r.Value<bool>("success")) return;
                foreach (JToken p in (r["rows"] as JArray) ?? new JArray()) _products.Add(new TicketProductRow(p));
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载票务商品失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ProductFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_controlsReady) return;
            LoadProducts();
        }

        private void TxtProductKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return) LoadProducts();
        }

        private void BtnProductFilter_Click(object sender, RoutedEventArgs e) { LoadProducts(); }

        // ==================== 佣金明细 ====================

        private string CommKeyword() { return (TxtCommKeyword.Text ?? "").Trim(); }

        private async Task ReloadCommissions()
        {
            // Starting over at page 1 is needed when the keyword changes, because the old page may
            // no longer exist in the new result set.
            _commPage = 1;
            await LoadCommissions();
        }

        private async Task LoadCommissions()
        {
            try
            {
                // This list does not check _controlsReady. It always sends page and pageSize, so
                // the URL always has a query string.
                List<string> p = new List<string>();
                string kw = CommKeyword();
                if (kw.Length > 0) p.Add("keyword=" + Uri.EscapeDataString(kw));
                p.Add("page=" + _commPage);
                p.Add("pageSize=" + PageSize);
                string json = await ApiHelper.GetAsync("/api/ticket-commissions?" + string.Join("&", p), 10000);
                JObject r = JObject.Parse(json);
                if (!r.Value<bool>("success"))
                {
                    MessageBox.Show("加载佣金明细失败：" + r.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _commissions.Clear();
                _commTotal = r.Value<int?>("total") ?? 0;
                _commTotalPages = Math.Max(1, (int)Math.Ceiling(_commTotal / (double)PageSize));
                if (_commPage > _commTotalPages) _commPage = _commTotalPages;
                foreach (JToken jt in (r["rows"] as JArray) ?? new JArray()) _commissions.Add(new TicketCommissionRow(jt));
                LblCommPager.Text = string.Format("共 {0} 条　第 {1}/{2} 页　每页 {3} 条", _commTotal, _commPage, _commTotalPages, PageSize);
                BtnCommPrev.IsEnabled = _commPage > 1;
                BtnCommNext.IsEnabled = _commPage < _commTotalPages;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载佣金明细失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // As with orders, a server failure response returns early and skips this summary; an
            // exception does not.
            await LoadCommSummary();
        }

        private async Task LoadCommSummary()
        {
            try
            {
                string kw = CommKeyword();
                // Only the keyword filters the commission summary, so it covers all pages of the
                // current search.
                string json = await ApiHelper.GetAsync("/api/ticket-commissions/summary" + (kw.Length > 0 ? "?keyword=" + Uri.EscapeDataString(kw) : ""), 10000);
                JObject r = JObject.Parse(json);
                if (!r.Value<bool>("success")) return;
                JObject d = r["data"] as JObject;
                if (d == null) return;
                LblCommSummary.Text = string.Format("佣金 {0} 笔　合计 ¥{1:N2}　门店佣金 ¥{2:N2}　已结算 ¥{3:N2}",
                    d.Value<int?>("count") ?? 0,
                    d.Value<decimal?>("amount") ?? 0m,
                    d.Value<decimal?>("storeAmount") ?? 0m,
                    d.Value<decimal?>("paidAmount") ?? 0m);
            }
            catch { }
        }

        private void TxtCommKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return) ReloadCommissions();
        }

        private void BtnCommFilter_Click(object sender, RoutedEventArgs e) { ReloadCommissions(); }

        private void BtnCommRefresh_Click(object sender, RoutedEventArgs e) { ReloadCommissions(); }

        private void BtnCommPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_commPage <= 1) return;
            _commPage--; LoadCommissions();
        }

        private void BtnCommNext_Click(object sender, RoutedEventArgs e)
        {
            if (_commPage >= _commTotalPages) return;
            _commPage++; LoadCommissions();
        }
        // 支付明细（票务微信）：筛选 + 汇总 + 后端分页
        private string PayKeyword()
        {
            return (TxtPayKeyword.Text ?? "").Trim();
        }

        /// <summary>
        /// A missing or non-numeric Tag parses to 0, which BuildPayFilter treats as no category
        /// filter.
        /// </summary>
        private int SelectedPayCategory()
        {
            var it = CboPayCategory.SelectedItem as ComboBoxItem;
            string v = it == null ? "" : (it.Tag as string) ?? "";
            int n;
            return int.TryParse(v, out n) ? n : 0;
        }

        /// <summary>从第 1 页重新加载（切筛选/搜索/刷新）。</summary>
        private async Task ReloadPayments()
        {
            _payPage = 1;
            await LoadPayments();
        }

        private string BuildPayFilter()
        {
            List<string> p = new List<string>();
            string kw = PayKeyword();
            if (kw.Length > 0) p.Add("keyword=" + Uri.EscapeDataString(kw));
            int cat = SelectedPayCategory();
            if (cat > 0) p.Add("category=" + cat);
            if (DpPayStart.SelectedDate.HasValue) p.Add("startDate=" + DpPayStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpPayEnd.SelectedDate.HasValue) p.Add("endDate=" + DpPayEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            // Prefixed with "&" because both callers append it to a URL that already has a query.
            // Example: keyword "abc" and category 2 give "&keyword=abc&category=2"; no filters
            // give "".
            return p.Count > 0 ? "&" + string.Join("&", p) : "";
        }

        private async Task LoadPayments()
        {
            try
            {
                // Page and pageSize come first, so the filter string can always be joined with
                // "&".
                string json = await ApiHelper.GetAsync("/api/ticket-payments?page=" + _payPage + "&pageSize=" + PageSize + BuildPayFilter(), 10000);
                JObject r = JObject.Parse(json);
                if (!r.Value<bool>("success"))
                {
                    MessageBox.Show("加载票务支付明细失败：" + r.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _payments.Clear();
                _payTotal = r.Value<int?>("total") ?? 0;
                _payTotalPages = Math.Max(1, (int)Math.Ceiling(_payTotal / (double)PageSize));
                if (_payPage > _payTotalPages) _payPage = _payTotalPages;
                foreach (JToken jt in (r["rows"] as JArray) ?? new JArray()) _payments.Add(new TicketPaymentRow(jt));
                LblPayPager.Text = string.Format("共 {0} 条　第 {1}/{2} 页　每页 {3} 条", _payTotal, _payPage, _payTotalPages, PageSize);
                BtnPayPrev.IsEnabled = _payPage > 1;
                BtnPayNext.IsEnabled = _payPage < _payTotalPages;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载票务支付明细失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            await LoadPaySummary();
        }

        private async Task LoadPaySummary()
        {
            try
            {
                // The fixed x=1 parameter opens the query string, so the "&"-prefixed filter can
                // be appended the same way as in LoadPayments.
                string json = await ApiHelper.GetAsync("/api/ticket-payments/summary?x=1" + BuildPayFilter(), 10000);
                JObject r = JObject.Parse(json);
                if (!r.Value<bool>("success")) return;
                JObject d = r["data"] as JObject;
                if (d == null) return;
                LblPaySummary.Text = string.Format("支付 {0} 笔　微信 ¥{1:N2}　卡余额 ¥{2:N2}　合计 ¥{3:N2}",
                    d.Value<int?>("count") ?? 0,
                    d.Value<decimal?>("wxAmount") ?? 0m,
                    d.Value<decimal?>("cardAmount") ?? 0m,
                    d.Value<decimal?>("totalAmount") ?? 0m);
            }
            catch { }
        }

        private void TxtPayKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return) ReloadPayments();
        }

        private void PayFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Same guard as the order filters, so setup-time selection changes on the payment
            // filters do not reset the page or fetch.
            if (!_controlsReady) return;
            ReloadPayments();
        }

        private void BtnPayFilter_Click(object sender, RoutedEventArgs e) { ReloadPayments(); }

        private void BtnPayRefresh_Click(object sender, RoutedEventArgs e) { ReloadPayments(); }

        private void BtnPayPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_payPage <= 1) return;
            _payPage--; LoadPayments();
        }

        private void BtnPayNext_Click(object sender, RoutedEventArgs e)
        {
            if (_payPage >= _payTotalPages) return;
            _payPage++; LoadPayments();
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
