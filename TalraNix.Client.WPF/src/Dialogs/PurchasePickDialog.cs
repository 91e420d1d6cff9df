/*
 * Shows a paged, searchable list of purchase receipt lines that can still be picked, and hands the
 * checked lines back to the caller with the quantities the user entered. LoadPage builds the query
 * from the scope combo box and the search box, fetches one page from /api/purchase/pickable-items
 * and turns each item into a PickRow. It commits the page number only when the request succeeds.
 * Every load takes a new token from _requestId, and its result, its error and its busy reset apply
 * only if that token is still current and the window is open. Checking or editing a row raises
 * PropertyChanged, which keeps the confirm button's count and enabled state up to date. On
 * confirm, each checked row's quantity is validated and copied into PickedLines, along with the
 * distinct source document numbers, and then DialogResult ends the dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 配送拣货：选择可提取的采购入库单明细加入单据（只读取入库明细，不反写采购单）。
    /// 入库日期/供应商/单号/入库门店/商品/单位/分类/可配送数量列 + 搜索/上一页/下一页，
    /// 全部请求并发只生效最后一次（requestId 令牌）。
    /// </summary>
    public partial class PurchasePickDialog : Window
    {
        private const int PageSize = 15;                  // 配送拣货弹窗约定每页 15 条

        private readonly int _storeId;
        private readonly string _storeName;
        private readonly bool _forReplenish;              // 由「补货」弹窗发起
        /// <summary>
        /// Base text for the confirm button; UpdateConfirmState appends the checked-row count to
        /// it.
        /// </summary>
        private readonly string _confirmPrefix;
        private readonly ObservableCollection<PickRow> _rows = new ObservableCollection<PickRow>();

        private int _page = 1;
        private int _total;
        private int _requestId;                           // 异步请求令牌：只有最后一次请求的结果会被采用
        /// <summary>
        /// True while a load is in flight; LoadPage refuses to start another one, and the confirm
        /// button stays disabled until this is cleared.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set once the window closes; any pending load then drops its result instead of touching
        /// the controls.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Makes the replenish fallback to all stores happen at most once, until the user searches
        /// again.
        /// </summary>
        private bool _appliedScopeFallback;

        /// <summary>已选拣货行（调用方用它生成配送单明细）</summary>
        public List<DeliveryPickLine> PickedLines { get; } = new List<DeliveryPickLine>();
        /// <summary>第一张被选明细的采购单号</summary>
        public string PickedDocumentNo { get; private set; } = "";
        /// <summary>本次实际被选中的全部采购单号</summary>
        public List<string> PickedDocumentNos { get; } = new List<string>();

        /// <param name="purpose">
        /// 发起场景。"delivery"（默认）= 配送拣货；"replenish" = 补货引用采购入库。
        /// 弹窗可选本次数量并如实回传。
        /// </param>
        public PurchasePickDialog(int storeId, string storeName, string purpose = "delivery")
        {
            InitializeComponent();
            _storeId = storeId;
            _storeName = storeName ?? "";
            // Any purpose other than "replenish" is treated as delivery picking.
            _forReplenish = purpose == "replenish";
            _confirmPrefix = _forReplenish ? "引用到补货单" : "提取到配送单";
            // 确认按钮文案随场景变化，避免打开补货引用时还显示"提取到配送单"
            BtnConfirm.Content = _confirmPrefix;
            if (_forReplenish)
            {
                Title = "引用采购入库单";
                LblHint.Text = "勾选要引用的明细并确认本次数量（默认=可提取数量，引用后该行剩余数量会相应扣减）。";
            }

            // 门店范围标签
            LblStore.Text = (_forReplenish ? "要货门店：" : "入库门店：") + (string.IsNullOrEmpty(_storeName) ? "全部" : _storeName);
            // This selection raises SelectionChanged before the window is loaded, which the
            // handler ignores, so the first fetch comes only from OnLoaded.
            CmbScope.SelectedIndex = 0;

            GridItems.ItemsSource = _rows;

            Loaded += OnLoaded;
            // Bumping the token on close makes any request still awaiting its response stale.
            Closed += (s, e) => { _closed = true; _requestId++; };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyTheme(MainWindow.CurrentIsDarkMode);
            LoadPage(1);
        }

        /// <summary>本次拉取是否为「全部获准门店」模式</summary>
        private bool AllStores
        {
            get
            {
                return (CmbScope.SelectedItem as ComboBoxItem)?.Tag as string == "all";
            }
        }

        /// <summary>拉取当前页；页码只在请求成功后才提交，切页失败保留原页码可重试</summary>
        private async void LoadPage(int page)
        {
            // A call made while a load is running is ignored rather than queued; page 0, which
            // Prev produces on page 1, is raised to 1.
            if (_closed || _loading) return;
            if (page < 1) page = 1;
            // Each load takes a fresh token; later checks compare it with _requestId to tell
            // whether a newer load or the close handler has superseded this one.
            int request = ++_requestId;
            _loading = true;
            SetBusy(true);
            SetStatus("正在加载…", false);

            // Store id 0 means all permitted stores, and the storeId parameter is then left out of
            // the query.
            int scopeStore = AllStores ? 0 : _storeId;
            string keyword = (TxtSearch.Text ?? "").Trim();
            try
            {
                string url = "/api/purchase/pickable-items?page=" + page + "&pageSize=" + PageSize
                             + (scopeStore > 0 ? "&storeId=" + scopeStore : "")
                             + (keyword.Length > 0 ? "&keyword=" + Uri.EscapeDataString(keyword) : "");
                string json = await ApiHelper.GetAsync(url, 20000);

                if (_closed || request != _requestId) return; // 期间发起了新请求/已关闭，丢弃旧结果
                JObject obj = JObject.Parse(json);
                // A missing or false success flag counts as failure; the message comes from error,
                // then message, then a fixed text, and the catch block shows it.
                if (!(obj["success"]?.Value<bool>() ?? false))
                {
                    throw new InvalidOperationException(obj["error"]?.ToString() ?? obj["message"]?.ToString() ?? "读取失败");
                }

                // total is the server's count across all pages and drives the pager; data holds
                // only this page.
                int total = ApiHelper.SafeGetInt(obj["total"], 0);
                var rows = new List<PickRow>();
                if (obj["data"] is JArray arr)
                {
                    foreach (var it in arr)
                    {
                        rows.Add(PickRow.From(it));
                    }
                }

                // 补货引用若当前门店没有采购入库，门店模式会空白，
                // 自动切到「全部获准门店」再拉一次
                if (_forReplenish && !_appliedScopeFallback && !AllStores && scopeStore > 0 && total == 0 && keyword.Length == 0)
                {
                    _appliedScopeFallback = true;
                    // _loading is cleared first so that the scope change below can start a new
                    // load.
                    _loading = false;
                    CmbScope.SelectedIndex = 1; // 切到「全部获准门店」，触发重新拉取
                    SetStatus("要货门店没有可引用的入库明细，已切换为「全部获准门店」", false);
                    // If the selection change has already started a load, this call returns at the
                    // _loading guard; either way this request is now stale, so its finally block
                    // leaves the new load's busy state alone.
                    LoadPage(1);
                    return;
                }

                // Page and total are committed only here, after success, so a failed page change
                // leaves _page on the last good page.
                _total = total;
                _page = page;
                // Replacing the rows discards checks made on the previous page, so a selection
                // only ever covers the page on screen.
                _rows.Clear();
                foreach (var r in rows)
                {
                    // Wiring each new row to OnRowChanged lets checking it or editing its quantity
                    // refresh the confirm button.
                    r.PropertyChanged += OnRowChanged;
                    _rows.Add(r);
                }
                UpdatePager();
                UpdateConfirmState();

                string scope = AllStores ? "（全部获准门店）" : "";
                LblCount.Text = string.Format("共 {0} 行可引用{1}", _total, scope);
                SetStatus(_total == 0
                    ? (keyword.Length > 0 ? "没有匹配的入库明细，可换个关键词或切换范围" : "没有可引用的入库明细")
                    : "", false);
            }
            catch (Exception ex)
            {
                // A failure from a superseded request, or one arriving after close, is dropped
                // silently, like a stale success.
                if (_closed || request != _requestId) return;
                // On failure the grid and total are emptied and Retry is shown; _page keeps its
                // value.
                _rows.Clear();
                _total = 0;
                UpdatePager();
                UpdateConfirmState();
                LblCount.Text = "";
                SetStatus("加载失败：" + ex.Message + "；请点「重试」", true);
                BtnRetry.Visibility = Visibility.Visible;
            }
            finally
            {
                // Only the current request may clear the busy state; a stale one would otherwise
                // re-enable the controls while a newer load is still running.
                if (!_closed && request == _requestId)
                {
                    _loading = false;
                    SetBusy(false);
                    UpdateConfirmState();
                }
            }
        }

        private void SetBusy(bool busy)
        {
            TxtSearch.IsEnabled = !busy;
            CmbScope.IsEnabled = !busy;
            BtnSearch.IsEnabled = !busy;
            BtnSelectAll.IsEnabled = !busy;
            BtnClearSel.IsEnabled = !busy;
            // During a load these checks still see _page and _total from the last successful page.
            BtnPrev.IsEnabled = !busy && _page > 1;
            BtnNext.IsEnabled = !busy && _page < TotalPages;
            if (busy)
            {
                BtnRetry.Visibility = Visibility.Collapsed;
            }
        }

        private int TotalPages
        {
            // Rounds up: 31 rows at 15 per page give (31 + 14) / 15 = 3 pages; with no rows it
            // reports 1, so _page is never clamped below 1.
            get { return _total > 0 ? (_total + PageSize - 1) / PageSize : 1; }
        }

        private void UpdatePager()
        {
            int totalPages = TotalPages;
            // Clamps _page if the total shrank; for example, page 4 with a new total of 20 becomes
            // page 2.
            if (_page > totalPages) _page = totalPages;
            // With no rows the label reads 0/0 instead of 1/1.
            LblPage.Text = string.Format("每页 {0} 条 · 第 {1}/{2} 页", PageSize, _total == 0 ? 0 : _page, _total == 0 ? 0 : totalPages);
            BtnPrev.IsEnabled = !_loading && _page > 1;
            BtnNext.IsEnabled = !_loading && _page < totalPages;
        }

        private void SetStatus(string text, bool isError)
        {
            LblStatus.Text = text ?? "";
            // Danger and TextSecondary are looked up as brush resources, and FindResource throws
            // if either is missing.
            LblStatus.Foreground = isError
                ? (Brush)FindResource("Danger")
                : (Brush)FindResource("TextSecondary");
        }

        private void OnRowChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateConfirmState();
        }

        private void UpdateConfirmState()
        {
            // Counts only the checked rows on the current page; three checked rows make the button
            // read the prefix plus （3 行）.
            int count = _rows.Count(r => r.IsChecked);
            BtnConfirm.Content = count > 0 ? _confirmPrefix + "（" + count + " 行）" : _confirmPrefix;
            BtnConfirm.IsEnabled = !_loading && count > 0;
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag lets a new search fall back to all stores again if it comes back
            // empty.
            _appliedScopeFallback = false;
            LoadPage(1);
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Reloads _page, which is the last page that loaded, not the page that a failed Prev
            // or Next tried to reach.
            LoadPage(_page);
        }

        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter starts a search, and marking the key handled stops it from going on to
            // other handlers.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            _appliedScopeFallback = false;
            LoadPage(1);
        }

        private void CmbScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change made before the window loads, or while a load is running, does not start a
            // fetch.
            if (!IsLoaded || _loading) return;
            LoadPage(1);
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            LoadPage(_page - 1);
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            LoadPage(_page + 1);
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _rows)
            {
                // 全选不把可提取数量为 0 的行选进去
                if (r.RemainQty <= 0) continue;
                r.IsChecked = true;
            }
            UpdateConfirmState();
        }

        private void BtnClearSel_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _rows) r.IsChecked = false;
            UpdateConfirmState();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Confirming is refused while a load could still replace the rows.
            if (_loading) return;
            // 先把 DataGrid 里还在编辑中的「本次数量」单元格提交到行对象，
            // 否则用户改完数字顺手点「确认」拿到的还是旧值（DataGrid 只在失焦时才提交）
            GridItems.CommitEdit(DataGridEditingUnit.Cell, true);
            GridItems.CommitEdit(DataGridEditingUnit.Row, true);
            var picked = _rows.Where(r => r.IsChecked).ToList();
            if (picked.Count == 0)
            {
                MessageBox.Show("请勾选要引用的明细", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // PickedLines is rebuilt from scratch on each confirm attempt.
            PickedLines.Clear();
            // 本次数量必须是正数且不超过可提取数量
            foreach (var r in picked)
            {
                // The quantity is parsed as a decimal in the current culture; empty text, text
                // that does not parse, zero or a negative number stops the confirm with a message
                // that names the row.
                if (!decimal.TryParse((r.PickQtyText ?? "").Trim(), out var qty) || qty <= 0)
                {
                    MessageBox.Show("「" + r.ProductName + "」的本次数量必须大于 0", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // RemainQty is a double and is converted to decimal for this comparison; a
                // remaining 7.5 allows 7.5 but rejects 7.6.
                if (qty > (decimal)r.RemainQty)
                {
                    MessageBox.Show(string.Format("「{0}」本次数量不能超过可提取数量 {1:0.####}", r.ProductName, r.RemainQty), "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // Each line keeps the receipt's document number and item id as its source, and
                // carries the entered quantity rather than RemainQty.
                PickedLines.Add(new DeliveryPickLine
                {
                    SourceNo = r.DocumentNo,
                    SourceType = "purchase",
                    SourceItemId = r.ItemId,
                    ProductId = r.ProductId,
                    ProductCode = r.ProductCode,
                    ProductName = r.ProductName,
                    Barcode = r.Barcode,
                    CategoryName = r.CategoryName,
                    Unit = r.Unit,
                    Quantity = qty
                });
            }
            if (PickedLines.Count == 0) return;
            PickedDocumentNos.Clear();
            // Each non-empty source document number is added once, so several lines from the same
            // receipt add it a single time.
            foreach (var no in PickedLines.Select(l => l.SourceNo).Where(s => !string.IsNullOrEmpty(s)).Distinct())
            {
                PickedDocumentNos.Add(no);
            }
            // Holds the first of these numbers, or empty text when no line carried one.
            PickedDocumentNo = PickedDocumentNos.FirstOrDefault() ?? "";
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>配送拣货列表行（对应 /api/purchase/pickable-items 返回的 data 项）</summary>
        private class PickRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Holds one receipt line from the server; only IsChecked and PickQtyText raise change
            /// notifications, and every other value is fixed when From builds the row.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            public int OrderId { get; set; }
            public int ItemId { get; set; }
            public int ProductId { get; set; }
            public string DocumentNo { get; set; } = "";
            public string SupplierName { get; set; } = "";
            public string StoreName { get; set; } = "";
            public string CreatedAt { get; set; } = "";
            public string ProductCode { get; set; } = "";
            public string ProductName { get; set; } = "";
            public string Barcode { get; set; } = "";
            public string Unit { get; set; } = "";
            public string CategoryName { get; set; } = "";
            public double Quantity { get; set; }
            public double DeliveredQty { get; set; }
            public double RemainQty { get; set; }
            /// <summary>
            /// The display texts show up to four decimals and drop trailing zeros, so 7.50 shows as
            /// 7.5 and 3.0 as 3.
            /// </summary>
            public string QuantityText { get { return Quantity.ToString("0.####"); } }
            public string DeliveredText { get { return DeliveredQty.ToString("0.####"); } }
            public string RemainText { get { return RemainQty.ToString("0.####"); } }

            private bool _checked;
            public bool IsChecked
            {
                get { return _checked; }
                set
                {
                    // An unchanged value raises no event, so the initializer's IsChecked = false
                    // fires nothing.
                    if (_checked == value) return;
                    _checked = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
                }
            }

            private string _pickQtyText = "0";
            /// <summary>本次数量（可编辑）</summary>
            public string PickQtyText
            {
                get { return _pickQtyText; }
                set
                {
                    if (_pickQtyText == value) return;
                    // Null is stored as empty text, which confirm then rejects because it does not
                    // parse.
                    _pickQtyText = value ?? "";
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("PickQtyText"));
                }
            }

            public static PickRow From(JToken it)
            {
                double qty = ApiHelper.SafeGetDouble(it["quantity"], 0);
                // A remainQty that is present is used as sent; otherwise quantity 10 with
                // deliveredQty 3 gives 7, and with deliveredQty 12 gives 0 instead of -2.
                double deliv = ApiHelper.SafeGetDouble(it["deliveredQty"], 0);
                // 没带 remainQty 字段时退化成 quantity - deliveredQty
                double remain = it["remainQty"] != null
                    ? ApiHelper.SafeGetDouble(it["remainQty"], 0)
                    : Math.Max(0, qty - deliv);
                // orderId falls back to id, the category field fills CategoryName, and each string
                // field becomes empty text when it is absent or null.
                return new PickRow
                {
                    OrderId = ApiHelper.SafeGetInt(it["orderId"] ?? it["id"], 0),
                    ItemId = ApiHelper.SafeGetInt(it["itemId"], 0),
                    DocumentNo = it.Value<string>("documentNo") ?? "",
                    SupplierName = it.Value<string>("supplierName") ?? "",
                    StoreName = it.Value<string>("storeName") ?? "",
                    CreatedAt = it.Value<string>("createdAt") ?? "",
                    ProductId = ApiHelper.SafeGetInt(it["productId"], 0),
                    ProductCode = it.Value<string>("productCode") ?? "",
                    ProductName = it.Value<string>("productName") ?? "",
                    Barcode = it.Value<string>("barcode") ?? "",
                    Unit = it.Value<string>("unit") ?? "",
                    CategoryName = it.Value<string>("category") ?? "",
                    Quantity = qty,
                    DeliveredQty = deliv,
                    RemainQty = remain,
                    IsChecked = false,
                    // 默认本次数量 = 全部剩余；用户可改小
                    PickQtyText = remain > 0 ? remain.ToString("0.####") : "0"
                };
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
