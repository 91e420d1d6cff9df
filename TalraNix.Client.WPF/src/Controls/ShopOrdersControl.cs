/*
 * Drives a WPF panel for shop group-buy orders. It pages order rows from the server into a grid
 * and shows the selected order's item lines and payment splits. It also posts accept, ship,
 * complete, refund and cancel actions for the selected order. Store, date, keyword and status
 * filters become query strings: Reload returns to page 1, then LoadData fetches the list and,
 * after it, a summary line and a pending-count badge. Selecting an order recomputes which action
 * buttons are enabled and calls LoadItems, which uses a request counter so only the newest reply
 * is shown. A second panel lists purchase-limit windows for a store picked in its own combo box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// Shop group-buy orders cockpit. Order/item rows are read through Newtonsoft.Json.Linq.
    /// </summary>
    public partial class ShopOrdersControl : UserControl
    {
        /// <summary>
        /// Rows per list page. It feeds both the query string and the page count; the detail export
        /// swaps it for 500.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// The three collections are bound to their grids once in the constructor, then cleared and
        /// refilled in place so the bindings keep the same instances.
        /// </summary>
        private readonly ObservableCollection<ShopOrderRow> _orders = new ObservableCollection<ShopOrderRow>();
        private readonly ObservableCollection<ShopOrderItemRow> _items = new ObservableCollection<ShopOrderItemRow>();
        private readonly ObservableCollection<BuyLimitWindowRow> _windows = new ObservableCollection<BuyLimitWindowRow>();
        /// <summary>
        /// Set right after InitializeComponent, so that Filter_Changed, WindowFilter_Changed and
        /// LoadData do nothing if they are called before that point.
        /// </summary>
        private bool _controlsReady;
        /// <summary>
        /// 1-based page number. Reload resets it, and Prev/Next move it within 1.._totalPages.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Always at least 1, even when the server reports zero rows.
        /// </summary>
        private int _totalPages = 1;
        private int _total;
        /// <summary>
        /// Incremented by every LoadItems call, so a reply can tell whether a newer selection has
        /// replaced it.
        /// </summary>
        private int _itemsRequest;

        public ShopOrdersControl()
        {
            InitializeComponent();
            _controlsReady = true;
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;
            CboStatus.SelectedIndex = 0;
            GridOrders.ItemsSource = _orders;
            GridItems.ItemsSource = _items;
            GridWindows.ItemsSource = _windows;
            // LoadStores runs without being awaited. The order list itself is first fetched in the
            // Loaded handler below.
            LoadStores();
            // Loaded is raised again each time the control re-enters the visual tree, and each
            // time the list is refetched from page 1.
            Loaded += async (s, e) => await Reload();
        }

        private async void LoadStores()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
                // The prepended entry has Id 0. Every query builder skips storeId when it is 0, so
                // this entry means "no store filter".
                var stores = BuyOrderControl.ReadStores(json, "all", false);
                stores.Insert(0, new IdName { Id = 0, Name = "全部门店" });
                CboStore.ItemsSource = stores;
                CboStore.SelectedIndex = 0;

                // Both combo boxes share one list, with the same Id 0 entry at index 0. The
                // purchase-limit windows are loaded once the stores are in place.
                CboWindowStore.ItemsSource = stores;
                CboWindowStore.SelectedIndex = 0;
                await LoadWindows();
            }
            catch { /* optional filter */ }
        }

        /// <summary>
        /// Returns 0 when nothing is selected, and 0 is read as "all stores".
        /// </summary>
        private int SelectedStoreId()
        {
            var store = CboStore.SelectedItem as IdName;
            return store == null ? 0 : store.Id;
        }

        private string SelectedStatus()
        {
            // Status codes come from each ComboBoxItem's Tag. A missing item or Tag gives "",
            // which adds no status filter.
            var item = CboStatus.SelectedItem as ComboBoxItem;
            return item == null ? "" : (item.Tag as string ?? "");
        }

        /// <summary>Store + date window for the summary query.</summary>
        private string BuildRange()
        {
            // Adds only the store and dates, with no keyword, status or paging, so the summary
            // covers the whole date window whatever the list filters are. It returns "" when
            // nothing is set; with only store 3 chosen it returns "?storeId=3".
            var q = new List<string>();
            int storeId = SelectedStoreId();
            if (storeId > 0) q.Add("storeId=" + storeId);
            if (DpStart.SelectedDate.HasValue) q.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) q.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            return q.Count > 0 ? "?" + string.Join("&", q) : "";
        }

        private string BuildListQuery()
        {
            // Always appends page and pageSize, so the result always starts with "?". With keyword
            // "ab", page 2 and no other filter it gives "?keyword=ab&page=2&pageSize=50".
            var q = new List<string>();
            int storeId = SelectedStoreId();
            if (storeId > 0) q.Add("storeId=" + storeId);
            if (DpStart.SelectedDate.HasValue) q.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if (DpEnd.SelectedDate.HasValue) q.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));
            string keyword = (TxtKeyword.Text ?? "").Trim();
            // The keyword is trimmed and URI-escaped. The status Tag is added as it is.
            if (keyword.Length > 0) q.Add("keyword=" + Uri.EscapeDataString(keyword));
            string status = SelectedStatus();
            if (status.Length > 0) q.Add("status=" + status);
            q.Add("page=" + _page);
            q.Add("pageSize=" + PageSize);
            return "?" + string.Join("&", q);
        }

        private async System.Threading.Tasks.Task Reload()
        {
            // Any filter change starts again from the first page.
            _page = 1;
            await LoadData();
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            if (!_controlsReady) return;
            try
            {
                string json = await ApiHelper.GetAsync("/api/shop-orders" + BuildListQuery(), 10000);
                var data = JObject.Parse(json);
                // When the reply reports failure, the method returns here, so the summary and
                // pending badge are not refreshed. An exception instead falls through to them.
                if (!data.Value<bool>("success"))
                {
                    MessageBox.Show("加载团购订单失败：" + data.Value<string>("error"), "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The rows are cleared only after a successful reply, so a failed load leaves the
                // previous page visible.
                _orders.Clear();
                _total = data.Value<int?>("total") ?? 0;
                // Ceiling of total over 50, at least 1. A total of 120 gives ceil(2.4) = 3 pages,
                // and a total of 0 gives 1.
                _totalPages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                // Clamping happens after the rows for the requested page were fetched. It keeps
                // the label and the next Prev/Next within range.
                if (_page > _totalPages) _page = _totalPages;
                var rows = data["rows"] as JArray ?? new JArray();
                foreach (JToken row in rows)
                    _orders.Add(new ShopOrderRow(row));
                LblPager.Text = string.Format("共 {0} 条　第 {1}/{2} 页　每页 {3} 条", _total, _page, _totalPages, PageSize);
                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < _totalPages;

                // Setting SelectedIndex raises GridOrders_SelectionChanged, which loads the items
                // itself. The else branch covers an empty list, which clears the item panel, or a
                // selection that is still in place.
                if (_orders.Count > 0 && GridOrders.SelectedItem == null)
                    GridOrders.SelectedIndex = 0;
                else
                    await LoadItems();

                // Runs even if nothing got selected, so an empty list disables every action
                // button.
                UpdateActionButtons();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载团购订单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Summary & pending badge are optional reads — never block the list if they fail.
            await LoadSummary();
            await LoadPendingCount();
        }

        private async System.Threading.Tasks.Task LoadSummary()
        {
            try
            {
                // Uses BuildRange, so keyword, status and page do not change these totals.
                var data = JObject.Parse(await ApiHelper.GetAsync("/api/shop-orders/summary" + BuildRange(), 10000));
                // Returns silently when the reply reports failure or "data" is not an object,
                // leaving the previous summary text.
                if (!data.Value<bool>("success") || !(data["data"] is JObject s)) return;
                LblSummary.Text = string.Format("订单 {0} 笔　金额 ¥{1:N2}　储值卡 ¥{2:N2}　积分抵扣 ¥{3:N2}　送出积分 {4:N0}",
                    s.Value<int?>("count") ?? 0, s.Value<decimal?>("amount") ?? 0,
                    s.Value<decimal?>("cardAmount") ?? 0, s.Value<decimal?>("integralAmount") ?? 0,
                    s.Value<decimal?>("getIntegral") ?? 0);
            }
            catch { /* summary is optional */ }
        }

        private async System.Threading.Tasks.Task LoadItems()
        {
            // Each call takes a new request number, and a reply whose number is no longer the
            // latest is ignored.
            int request = ++_itemsRequest;
            // The item list is cleared before the await, so both a stale call and a current call
            // start from an empty list.
            var row = GridOrders.SelectedItem as ShopOrderRow;
            _items.Clear();
            if (row == null)
            {
                LblItems.Text = "商品明细（未选中订单）";
                LblSplit.Text = "";
                return;
            }
            // A provisional header is shown while the fetch runs. ItemCount comes from the order
            // row, and the success branch later replaces it with the real line count.
            LblItems.Text = "商品明细 · " + row.OrderNo + (string.IsNullOrEmpty(row.MemberName) ? "" : "（" + row.MemberName + "）");
            if (row.ItemCount > 0) LblItems.Text += "　共 " + row.ItemCount + " 行";
            try
            {
                // Sends both the numeric id and the escaped order number.
                var data = JObject.Parse(await ApiHelper.GetAsync(
                    "/api/shop-orders/items?id=" + row.Id + "&orderNo=" + Uri.EscapeDataString(row.OrderNo), 10000));
                // For example, selecting order A (request 1) and then B (request 2): when A's
                // reply arrives, _itemsRequest is 2, so it is dropped and cannot overwrite B's
                // lines.
                if (request != _itemsRequest) return;
                if (data.Value<bool>("success"))
                {
                    var rows = data["rows"] as JArray ?? new JArray();
                    foreach (JToken item in rows)
                        _items.Add(new ShopOrderItemRow(item));
                    LblItems.Text = "商品明细 · " + row.OrderNo + "　共 " + _items.Count + " 行";
                    LblSplit.Text = FormatPaymentSplits(data["paymentSplits"] as JObject);
                }
            }
            catch (Exception ex)
            {
                // A stale request that fails is dropped in the same way, so its error text does
                // not replace the newer order's header.
                if (request != _itemsRequest) return;
                LblItems.Text = "商品明细加载失败：" + ex.Message;
                LblSplit.Text = "";
            }
        }

        /// <summary>
        /// Builds the one-line split summary from the "paymentSplits" object of the items reply.
        /// </summary>
        private static string FormatPaymentSplits(JObject splits)
        {
            // With no splits object, the split label is blanked.
            if (splits == null) return "";
            var rows = splits["rows"] as JArray ?? new JArray();
            // An object with no rows gets a fixed explanatory message instead of a total.
            if (rows.Count == 0)
                return "支付分账（拉卡拉）：该单没有分账记录（未分账或未支付成功）";
            var sb = new StringBuilder();
            decimal total = splits.Value<decimal?>("totalAmount") ?? 0m;
            int ok = splits.Value<int?>("successCount") ?? 0;
            bool allOk = splits.Value<bool?>("allSuccess") ?? false;
            sb.Append("支付分账（拉卡拉）：合计 ¥").Append(total.ToString("N2"))
              .Append("　").Append(allOk ? "全部成功" : "成功 " + ok + "/" + rows.Count);
            foreach (var item in rows)
            {
                string receiver = item.Value<string>("receiverNo") ?? "";
                decimal amount = item.Value<decimal?>("amount") ?? 0m;
                string label = item.Value<string>("statusLabel") ?? "";
                string ret = item.Value<string>("retMsg") ?? "";
                // Each split appends receiver, amount, optional status label and optional return
                // message. A missing receiver prints a dash.
                sb.Append("　").Append(receiver.Length > 0 ? receiver : "—").Append(" ¥").Append(amount.ToString("N2"));
                if (label.Length > 0) sb.Append("（").Append(label).Append("）");
                if (ret.Length > 0) sb.Append(ret);
            }
            return sb.ToString();
        }

        private async void GridOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Buttons update right away, before the item fetch finishes.
            UpdateActionButtons();
            await LoadItems();
        }

        private void UpdateActionButtons()
        {
            // The enabled rules depend only on the order's Status code and whether DeliveryType is
            // 1. With no selection the status is -1 and all five buttons are disabled.
            var row = GridOrders.SelectedItem as ShopOrderRow;
            int status = row == null ? -1 : row.Status;
            bool delivery = row != null && row.DeliveryType == 1;
            BtnAccept.IsEnabled = status == 1;
            // Ship needs status 2 and a DeliveryType other than 1.
            BtnShip.IsEnabled = status == 2 && !delivery;
            // For DeliveryType 1, status 2 goes straight to Complete without a ship step; status 7
            // can always complete. For example, status 2 with type 1 enables Complete and Refund
            // but not Ship.
            BtnComplete.IsEnabled = status == 7 || (status == 2 && delivery);
            // Refund is offered for statuses 1, 2, 3, 5 and 7. Cancel is offered only for status
            // 0.
            BtnRefund.IsEnabled = status == 1 || status == 2 || status == 3 || status == 7 || status == 5;
            BtnCancel.IsEnabled = status == 0;
        }

        private async System.Threading.Tasks.Task LoadPendingCount()
        {
            try
            {
                var d = JObject.Parse(await ApiHelper.GetAsync("/api/shop/orders/pending-count", 10000));
                int n = d.Value<int?>("count") ?? 0;
                // The badge is hidden entirely when the count is zero or missing.
                LblPending.Text = n > 0 ? "待接单 " + n + " 单" : "";
                LblPending.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Each wrapper passes the action name that becomes the last path segment of the POST, plus
        /// the label used in error messages.
        /// </summary>
        private async void BtnAccept_Click(object sender, RoutedEventArgs e) { await DoOrderAction("accept", "接单"); }
        private async void BtnComplete_Click(object sender, RoutedEventArgs e) { await DoOrderAction("complete", "完成"); }
        private async void BtnRefund_Click(object sender, RoutedEventArgs e) { await DoOrderAction("refund", "退款"); }
        private async void BtnCancel_Click(object sender, RoutedEventArgs e) { await DoOrderAction("admin-cancel", "取消订单"); }

        private async void BtnShip_Click(object sender, RoutedEventArgs e)
        {
            var row = GridOrders.SelectedItem as ShopOrderRow;
            if (row == null) return;
            // The dialog is pre-filled with the order's existing delivery number and remark.
            string no = row.DeliveryNo, remark = row.DeliveryRemark;
            // Trim removes the joining space when one of the receiver parts is empty.
            string address = (row.ReceiverText + " " + row.ReceiverAddress).Trim();
            string tip = "收货人：" + (address.Length > 0 ? address : "—")
                + "\n配送上门单请填写运单号/骑手电话，或写清楚怎么交付（客户/客服要能查到货到哪了）。";
            // Values come back in field order: index 0 is the number, index 1 is the remark. A
            // null result is treated as cancel.
            var vals = PromptForm.Show(Window.GetWindow(this), "发货 " + row.OrderNo, tip,
                new PromptForm.Field("运单号/骑手", no),
                new PromptForm.Field("发货备注", remark));
            if (vals == null) return;
            no = vals[0].Trim();
            remark = vals[1].Trim();
            // At least one of the two fields must be non-empty before posting.
            if (no.Length == 0 && remark.Length == 0)
            {
                MessageBox.Show("请填写运单号或发货备注后再发货。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Disables the action buttons for the duration of the post. The finally block
            // recomputes them from the current selection.
            BtnAccept.IsEnabled = BtnShip.IsEnabled = BtnComplete.IsEnabled = BtnRefund.IsEnabled = false;
            try
            {
                var body = new { orderNo = row.OrderNo, deliveryNo = no, deliveryRemark = remark };
                var json = await ApiHelper.PostAsync("/api/shop/order/ship", body);
                var d = JObject.Parse(json);
                // A missing "success" counts as failure. The error text prefers "message", then
                // "error".
                if (!(d.Value<bool?>("success") ?? false))
                {
                    MessageBox.Show("发货失败：" + (d.Value<string>("message") ?? d.Value<string>("error") ?? "未知错误"),
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Reloads the current page, keeping _page, so the new status and button rules show
                // up.
                await LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("发货失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { UpdateActionButtons(); }
        }

        private async void BtnExportDetail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var rows = new List<ShopOrderDetailExportRow>();
                int page = 1;
                int total = 0;
                // Fetches at most 400 pages of 500 rows, which is 200,000 lines.
                while (page <= 400)
                {
                    // Reuses the list filters and swaps the paging by text replacement. With _page
                    // 3 on the second loop, "page=3" becomes "page=2" and "pageSize=50" becomes
                    // "pageSize=500".
                    string q = BuildListQuery()
                        .Replace("page=" + _page, "page=" + page)
                        .Replace("pageSize=" + PageSize, "pageSize=500");
                    var data = JObject.Parse(await ApiHelper.GetAsync("/api/shop-orders/detail-export" + q, 10000));
                    if (!(data.Value<bool?>("success") ?? false))
                    {
                        MessageBox.Show("导出失败：" + (data.Value<string>("error") ?? "未知错误"), "导出",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    total = data.Value<int?>("total") ?? 0;
                    var pageRows = data["rows"] as JArray ?? new JArray();
                    foreach (JToken row in pageRows)
                        rows.Add(new ShopOrderDetailExportRow(row));
                    // Stops on a short page or once the total is reached. For a total of 1,200 the
                    // loop reads 500, 500 and then 200 rows.
                    if (pageRows.Count < 500 || rows.Count >= total) break;
                    page++;
                }
                if (rows.Count == 0)
                {
                    MessageBox.Show("没有可导出的商品行。", "导出", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The 17 headers line up by position with the 17 values in each row array below.
                string[] headers = { "单号", "下单时间", "门店", "会员", "会员手机", "状态", "来源", "配送方式",
                    "运单号", "发货时间", "完成时间", "行号", "商品", "单位", "数量", "单价", "行金额" };
                var list = new List<string[]>();
                foreach (var r in rows)
                    list.Add(new[] {
                        r.OrderNo, r.CreatedAt, r.StoreName, r.MemberName, r.MemberPhone, r.StatusText, r.SourceText,
                        r.DeliveryTypeText, r.DeliveryNo, r.ShippedAt, r.CompletedAt, r.LineNo.ToString(),
                        r.ProductName, r.UnitName, r.Quantity.ToString("0.###"), r.Price.ToString("N2"), r.Amount.ToString("N2")
                    });
                TableExportService.ExportRows("团购订单明细", headers, list);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Posts the selected order's number to the path for the given action. Only refund and
        /// admin-cancel ask for confirmation first, and choosing Cancel there sends nothing.
        /// </summary>
        private async System.Threading.Tasks.Task DoOrderAction(string action, string label)
        {
            var row = GridOrders.SelectedItem as ShopOrderRow;
            if (row == null) return;
            if (action == "refund")
            {
                var confirm = MessageBox.Show(
                    "确认对订单 " + row.OrderNo + " 退款？\n将原路退回微信，并回写库存与零售退货单。",
                    "退款确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.OK) return;
            }
            if (action == "admin-cancel")
            {
                var confirm = MessageBox.Show(
                    "确认取消订单 " + row.OrderNo + "？\n取消后不可恢复，团购份数会自动退回。",
                    "取消订单确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.OK) return;
            }

            // BtnShip is left as it was here. The finally block resets every button from the
            // reloaded selection.
            BtnAccept.IsEnabled = BtnComplete.IsEnabled = false;
            BtnRefund.IsEnabled = BtnCancel.IsEnabled = false;
            try
            {
                var data = JObject.Parse(await ApiHelper.PostAsync("/api/shop/order/" + action, new { orderNo = row.OrderNo }));
                // The success and message handling is the same as in the ship handler.
                if (!(data.Value<bool?>("success") ?? false))
                {
                    MessageBox.Show(label + "失败：" + (data.Value<string>("message") ?? data.Value<string>("error") ?? "未知错误"),
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                await LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(label + "失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { UpdateActionButtons(); }
        }

        private void BtnShopSettings_Click(object sender, RoutedEventArgs e)
        {
            // Nothing opens if the hosting window is not a MainWindow.
            var main = Window.GetWindow(this) as MainWindow;
            if (main != null) main.OpenTab("shop_settings", "团购设置", false, "mp_ops");
        }

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the keyword box applies the filter from page 1.
            if (e.Key == Key.Return) Reload();
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skips change events raised before the constructor sets the flag.
            if (!_controlsReady) return;
            Reload();
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e) { Reload(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { Reload(); }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // The guard keeps the page at 1 or above, even though the button is also disabled on
            // the first page.
            if (_page <= 1) return;
            _page--;
            LoadData();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the Prev guard at the upper bound set by the last successful load.
            if (_page >= _totalPages) return;
            _page++;
            LoadData();
        }

        // ---- Toolbar actions ----

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made before the combo box is loaded, so they don't set the date
            // pickers.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            // Fills both date pickers from the chosen index, then reloads from page 1.
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            Reload();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            // The column layout is keyed per grid through TableExportService.GridKey.
            ListColumnSettings.ShowDialog(GridOrders, TableExportService.GridKey(GridOrders), "团购订单");
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exports the grid as currently shown, which is only the loaded page, unlike the
                // detail export.
                TableExportService.ExportGrid(GridOrders);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "导出", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Intentionally empty: this control has no theme-specific styling.
        /// </summary>
        public void ApplyTheme(bool isDark) { }

        // ---- Per-period purchase limits (限购时段) ----

        private void WindowFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Reloads the purchase-limit windows only. The order list is unaffected.
            if (!_controlsReady) return;
            LoadWindows();
        }

        private void BtnWindowRefresh_Click(object sender, RoutedEventArgs e) { LoadWindows(); }

        /// <summary>
        /// Uses its own store selector; Id 0 sends no storeId, so every store's windows are
        /// requested.
        /// </summary>
        private async System.Threading.Tasks.Task LoadWindows()
        {
            try
            {
                int storeId = 0;
                var store = CboWindowStore.SelectedItem as IdName;
                if (store != null) storeId = store.Id;
                string json = await ApiHelper.GetAsync(
                    "/api/shop/buy-limit-windows" + (storeId > 0 ? "?storeId=" + storeId : ""), 10000);
                var data = JObject.Parse(json);
                // The list is cleared before the success check, so a failed reply leaves it empty
                // and the summary shows zero counts.
                _windows.Clear();
                if (data.Value<bool>("success"))
                {
                    var rows = data["rows"] as JArray ?? new JArray();
                    foreach (JToken row in rows)
                        _windows.Add(new BuyLimitWindowRow(row));
                }
                int enabled = 0, auto = 0;
                foreach (var w in _windows)
                {
                    // A window counts as enabled when its Status is 2, and as automatic when
                    // IsAuto is true. A window can be counted in both tallies.
                    if (w.Status == 2) enabled++;
                    if (w.IsAuto) auto++;
                }
                LblWindowSummary.Text = string.Format("时段 {0} 条　已启用 {1}　按时间段自动 {2}", _windows.Count, enabled, auto);
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载限购时段失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
