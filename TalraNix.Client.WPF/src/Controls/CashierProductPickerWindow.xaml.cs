/*
 * Shows a modal product search for the cashier and hands back one chosen product. On load it
 * fetches the store's retail search settings with a three-second wait cap, then searches at once
 * if an initial keyword was given. Each search replaces the result list and selects the first row.
 * A barcode-like keyword with exactly one sellable match closes the dialog straight away. Stock is
 * then filled in by a second, deferred request. Two sequence counters and a closing flag let late
 * replies from either request be dropped. Arrow keys, mouse clicks, typing and Enter share the
 * `_lastNavWasArrow` flag, which decides whether Enter accepts the selected row or runs a new
 * search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>沉浸式极速找货：只弹搜索结果，方向键切换，回车带出行。</summary>
    public partial class CashierProductPickerWindow : Window
    {
        /// <summary>
        /// Page size sent to the search endpoint, so the server returns at most this many rows; it
        /// is also shown in the result count text.
        /// </summary>
        private const int MaxResults = 30;
        /// <summary>
        /// Caps how many distinct product ids go into one stock query; rows beyond this keep the
        /// placeholder stock of 0.
        /// </summary>
        private const int OnhandMax = 20;

        /// <summary>用户最后一次交互是否来自方向键/鼠标（非打字），回车时优先直接带出当前行。</summary>
        private bool _lastNavWasArrow;
        private readonly List<ProductItem> _products = new List<ProductItem>();
        /// <summary>
        /// Incremented at the start of each search; a reply whose captured value no longer matches
        /// is ignored, so only the newest search updates the list.
        /// </summary>
        private int _searchSeq;
        /// <summary>
        /// Same stale-reply guard as `_searchSeq`, but for stock refills.
        /// </summary>
        private int _onhandSeq;
        private bool _closing;
        /// <summary>
        /// Loaded once from retail settings; when left empty, the matching query parameter is left
        /// out of the search URL.
        /// </summary>
        private string _retailSearchFields = "";
        private string _retailSearchMode = "";

        /// <summary>打开时自动带出并开始检索的关键词，例如 maxnum、001。</summary>
        public string InitialKeyword { get; set; }

        /// <summary>检索库存实例 ID（未设置时用当前会话门店）。</summary>
        public int StoreId { get; set; }

        /// <summary>对话框 DialogResult=true 时有值；由单列表选中行填充。</summary>
        public ProductItem SelectedProduct { get; private set; }

        public CashierProductPickerWindow()
        {
            InitializeComponent();
            Loaded += CashierProductPickerWindow_Loaded;
            // Bumping both counters makes any request still in flight see a mismatched sequence
            // and return without touching controls of a closing window.
            Closing += (s, e) =>
            {
                _closing = true;
                _onhandSeq++;
                _searchSeq++;
            };
        }

        private async void CashierProductPickerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyTheme(MainWindow.CurrentIsDarkMode);

            // 极速找货只认本店「检索方式」，不读商品档案的启用开关
            try
            {
                // The settings request is raced against a three-second delay; if it loses, the
                // settings are simply not used and searching goes on without them.
                var retailTask = ApiHelper.GetAsync("/api/retail/settings", 10000);
                if (await Task.WhenAny(retailTask, Task.Delay(3000)) == retailTask)
                {
                    // A missing or non-object `data` leaves both search settings empty; any parse
                    // or network error is swallowed by the empty catch below.
                    var o = JObject.Parse(await retailTask)["data"] as JObject;
                    if (o != null)
                    {
                        _retailSearchFields = o.Value<string>("searchFields") ?? "";
                        _retailSearchMode = o.Value<string>("searchMode") ?? "";
                    }
                }
            }
            catch { }

            var kw = (InitialKeyword ?? "").Trim();
            if (!string.IsNullOrEmpty(kw))
            {
                TxtSearch.Text = kw;
                // The window opens already searching; focus handling is left to
                // `LoadProductsAsync`.
                await LoadProductsAsync(kw);
            }
            else
            {
                FocusSearch();
                TxtCount.Text = "输入名称、助记码、编码或条码后回车检索";
            }
        }

        /// <summary>
        /// Accepts only strings of at least 6 characters made solely of ASCII letters and digits,
        /// e.g. "690123" is true, while "12 3456" (space) and "可乐" are false.
        /// </summary>
        private static bool LooksLikeBarcode(string kw)
        {
            if (string.IsNullOrWhiteSpace(kw) || kw.Length < 6) return false;
            foreach (var c in kw)
            {
                if (!char.IsDigit(c) && !(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z')) return false;
            }
            return true;
        }

        /// <summary>检索商品列表。</summary>
        private async Task LoadProductsAsync(string keyword)
        {
            var kw = (keyword ?? "").Trim();
            if (string.IsNullOrEmpty(kw))
            {
                _products.Clear();
                LvProducts.ItemsSource = null;
                TxtCount.Text = "输入名称、助记码、编码或条码后回车检索";
                BtnOk.IsEnabled = false;
                FocusSearch();
                return;
            }

            // Captures this search's number so the result can be checked against `_searchSeq`
            // after the await.
            var seq = ++_searchSeq;
            TxtCount.Text = "检索中…";

            try
            {
                // A positive `StoreId` overrides the session's store.
                var storeId = StoreId > 0 ? StoreId : CurrentSession.StoreId;
                var url = "/api/store-prices?storeId=" + storeId +
                          "&page=1&pageSize=" + MaxResults +
                          "&productKeyword=" + Uri.EscapeDataString(kw) +
                          // 极速找货：允许搜到已下架的商品，用于提示「不能销售」
                          "&includeOffShelf=1";
                if (!string.IsNullOrEmpty(_retailSearchFields))
                    url += "&searchFields=" + Uri.EscapeDataString(_retailSearchFields);
                if (!string.IsNullOrEmpty(_retailSearchMode))
                    url += "&searchMode=" + Uri.EscapeDataString(_retailSearchMode);
                var json = await ApiHelper.GetAsync(url, 15000);
                // Drops the reply if a newer search started or the window is closing.
                if (seq != _searchSeq || _closing) return;

                var jo = JObject.Parse(json);
                var arr = jo["data"] as JArray;
                var mapped = new List<ProductItem>();

                // `seen` removes duplicate product ids. Plain rows are taken first and package
                // rows only afterwards, so when one product id appears both ways the plain row
                // wins and the results list plain products before packages.
                var seen = new HashSet<int>();
                var pkgRows = new List<JObject>();
                if (arr != null)
                {
                    foreach (var t in arr)
                    {
                        if (!(t is JObject r)) continue;
                        var pid = ApiHelper.SafeGetInt(r, "product_id", 0);
                        if (pid <= 0) continue;
                        if (r.Value<int?>("is_package") == 1)
                        {
                            pkgRows.Add(r);
                            continue;
                        }
                        if (!seen.Add(pid)) continue;
                        mapped.Add(MapRow(r, false));
                    }

                    foreach (var r in pkgRows)
                    {
                        var pid = ApiHelper.SafeGetInt(r, "product_id", 0);
                        if (pid <= 0 || seen.Contains(pid)) continue;
                        seen.Add(pid);
                        mapped.Add(MapRow(r, true));
                    }
                }

                // Shortcut for scanners: one sellable match for a barcode-shaped keyword is
                // accepted without showing the list. An off-shelf single match instead falls
                // through so the row appears and Enter shows the warning.
                if (LooksLikeBarcode(kw) && mapped.Count == 1 && !mapped[0].IsOffShelf)
                {
                    // 关键词是条码且仅精确匹配到一条 → 自动选中，立刻带出
                    LvProducts.ItemsSource = null;
                    LvProducts.ItemsSource = mapped;
                    LvProducts.SelectedIndex = 0;
                    SelectedProduct = mapped[0];
                    // Setting `DialogResult` closes the modal window; `_products` is deliberately
                    // left as it was.
                    DialogResult = true;
                    return;
                }

                _products.Clear();
                _products.AddRange(mapped);

                // Clearing `ItemsSource` first forces the list to rebind even though the same list
                // instance is assigned again.
                LvProducts.ItemsSource = null;
                LvProducts.ItemsSource = _products;

                if (_products.Count > 0)
                {
                    TxtCount.Text = "共 " + _products.Count + " 条（最多 " + MaxResults + " 条）· 方向键选行，回车带出";
                    // 找货/条码：先出商品、价格，库存随后补查，不阻断带出。
                    SelectRow(0, keepSearchFocus: true);
                    ScheduleFillOnhand();
                }
                else
                {
                    TxtCount.Text = "未找到与「" + kw + "」匹配的商品，换个关键词试试";
                    BtnOk.IsEnabled = false;
                    FocusSearch();
                }
            }
            catch
            {
                // Errors from stale or closing searches are ignored just like their successful
                // replies.
                if (seq != _searchSeq || _closing) return;
                _products.Clear();
                LvProducts.ItemsSource = null;
                LvProducts.ItemsSource = _products;
                TxtCount.Text = "检索失败，请重试";
                BtnOk.IsEnabled = false;
                FocusSearch();
            }
        }

        /// <summary>
        /// Turns one search row into a `ProductItem`; package rows get the unit appended to the
        /// name, e.g. "Cola" with unit "box" becomes "Cola（box）". Stock starts at 0 and is filled
        /// later. `pricingType` is read in camelCase first, then snake_case, defaulting to 1. A
        /// missing `on_shelf` counts as on shelf.
        /// </summary>
        private static ProductItem MapRow(JObject r, bool isPackage)
        {
            var name = r.Value<string>("name") ?? "";
            var unit = r.Value<string>("unit") ?? "";
            if (isPackage && !string.IsNullOrEmpty(unit))
                name = name + "（" + unit + "）";
            var x = new ProductItem
            {
                Id = ApiHelper.SafeGetInt(r, "product_id", 0),
                Name = name,
                Barcode = r.Value<string>("barcode") ?? "",
                Unit = unit,
                Price = ApiHelper.SafeGetDecimal(r, "retail_price", 0),
                Stock = 0m,
                MnemonicCode = r.Value<string>("mnemonic_code") ?? "",
                ProductCode = r.Value<string>("product_code") ?? "",
                CategoryName = r.Value<string>("category_name") ?? "",
                BrandName = r.Value<string>("brand_name") ?? "",
                Spec = r.Value<string>("spec") ?? "",
                CategoryId = ApiHelper.SafeGetInt(r, "category_id", 0),
                PricingType = r.Value<int?>("pricingType") ?? r.Value<int?>("pricing_type") ?? 1,
                MemberPrice1 = r.Value<decimal?>("memberPrice1") ?? 0,
                MemberPrice2 = r.Value<decimal?>("memberPrice2") ?? 0,
                MemberPrice3 = r.Value<decimal?>("memberPrice3") ?? 0,
                // 极速找货要搜到下架商品，这里一并带出，列表里用「不能销售」显示
                IsOffShelf = (r.Value<int?>("on_shelf") ?? 1) == 0,
            };
            // Each extra price slot is copied by its key name, defaulting to 0 when the row lacks
            // it.
            foreach (var p in PriceSlotList.Extra) x.ExtraPrices[p.Item1] = r.Value<decimal?>(p.Item1) ?? 0;
            return x;
        }

        /// <summary>等结果渲染出来、把输入焦点交还给搜索框之后再补查库存（找货不阻塞、不抢焦点；放进后台线程池
        /// 会让 FocusSearch 落到错误线程上，打出来「所属线程无权访问该对象」）。</summary>
        private void ScheduleFillOnhand()
        {
            // Background priority runs the refill on the UI thread after pending rendering and
            // input work, which is why focus calls inside it are allowed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_closing) _ = FillOnhandAsync();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>异步批量查库存写入列表（不阻塞检索与条码模式，失败则保持占位）。</summary>
        private async Task FillOnhandAsync()
        {
            if (_closing) return;
            if (_products.Count == 0) return;

            // Captured so a refill overtaken by a newer one, or by closing, is discarded.
            var seq = ++_onhandSeq;
            var storeId = StoreId > 0 ? StoreId : CurrentSession.StoreId;
            if (storeId <= 0) return;
            var ids = new List<int>();
            foreach (var p in _products)
                if (p.Id > 0) ids.Add(p.Id);
            // Keeps the first 20 distinct ids in list order.
            ids = ids.Distinct().Take(OnhandMax).ToList();
            if (ids.Count == 0) return;

            var map = new Dictionary<int, decimal>();
            try
            {
                var json = await ApiHelper.GetAsync("/api/store-prices/stock?storeId=" + storeId + "&ids=" + string.Join(",", ids), 12000);
                if (_closing || seq != _onhandSeq) return;
                var jo = JObject.Parse(json);
                if (jo["data"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        var pid = ApiHelper.SafeGetInt(item, "productId", 0);
                        // Rows without a positive `productId` are skipped; a null stock becomes 0.
                        if (pid > 0) map[pid] = item.Value<decimal?>("stock") ?? 0m;
                    }
                }
            }
            catch { }

            // When the request failed or returned nothing, the list is left untouched with its
            // placeholder stock.
            if (_closing || seq != _onhandSeq || map.Count == 0) return;

            // Remembers the selected product by id so the selection survives the rebind below.
            var selId = (LvProducts.SelectedItem as ProductItem)?.Id ?? 0;
            foreach (var p in _products)
                if (map.TryGetValue(p.Id, out var s)) p.Stock = s;

            LvProducts.ItemsSource = null;
            LvProducts.ItemsSource = _products;
            // Restores the row with the same id, falling back to the first row; e.g. if id 42 was
            // at index 3 it stays selected at index 3.
            var idx = _products.FindIndex(p => p.Id == selId);
            if (idx < 0) idx = 0;
            LvProducts.SelectedIndex = idx;
            LvProducts.ScrollIntoView(_products[idx]);
            BtnOk.IsEnabled = true;
            // 库存回填期间用户可能已经又打了字，把焦点还给搜索框。
            FocusSearch();
        }

        private void SelectRow(int index, bool keepSearchFocus)
        {
            // Out-of-range indexes are ignored, including any index when the list is empty.
            if (index < 0 || index >= _products.Count) return;
            LvProducts.SelectedIndex = index;
            LvProducts.ScrollIntoView(_products[index]);
            BtnOk.IsEnabled = true;
            if (keepSearchFocus) FocusSearch();
        }

        private void FocusSearch()
        {
            // Calls both the element focus and the keyboard focus so the search box really
            // receives keystrokes.
            TxtSearch.Focus();
            Keyboard.Focus(TxtSearch);
        }

        private void ConfirmSelection()
        {
            // Used by double-click and the OK button; does nothing when no row is selected.
            if (!(LvProducts.SelectedItem is ProductItem item)) return;
            TryAccept(item);
        }

        /// <summary>
        /// Returns false for null or off-shelf items. For off-shelf items it shows a warning and
        /// keeps the window open; otherwise it stores the item and closes the dialog with success.
        /// </summary>
        private bool TryAccept(ProductItem item)
        {
            if (item == null) return false;

            // 下架商品：不能带到购物车销售，给个明确提示，留在找货窗口继续搜（别让收银员以为搜不到了）
            if (item.IsOffShelf)
            {
                ModernMessageBox.Show(
                    "「" + item.Name + "」在本店已下架，不能销售。\n\n" +
                    "如需继续销售，请到「档案 → SKU管理」中把它在本店重新上架。",
                    "提示", ModernMessageBox.MsgBoxType.Warning);
                return false;
            }

            SelectedProduct = item;
            DialogResult = true;
            return true;
        }

        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            TxtPlaceholder.Visibility = string.IsNullOrEmpty(TxtSearch.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            // Any edit, including text pushed in by `Window_PreviewTextInput`, makes the next
            // Enter run a search instead of accepting a row.
            _lastNavWasArrow = false;
        }

        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                if (_products.Count == 0) return;
                _lastNavWasArrow = true;
                var cur = LvProducts.SelectedIndex;
                int next;
                if (e.Key == Key.Down)
                    next = cur < 0 ? 0 : Math.Min(cur + 1, _products.Count - 1);
                else
                    next = cur <= 0 ? 0 : cur - 1;
                SelectRow(next, keepSearchFocus: true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                // When a button has focus, Enter is left unhandled so that button acts on it.
                if (!(Keyboard.FocusedElement is System.Windows.Controls.Button))
                {
                    e.Handled = true;
                    // 方向键选中列表行后回车：带出当前商品；否则回车=检索
                    if (_lastNavWasArrow
                        && LvProducts.SelectedItem is ProductItem sel)
                    {
                        TryAccept(sel);
                        return;
                    }
                    await LoadProductsAsync((TxtSearch.Text ?? "").Trim());
                }
            }
        }

        /// <summary>条码枪/快捷键焦点不在搜索框时，仍把输入打进搜索框（生产形态）。</summary>
        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 有文本的可打印输入：直接灌进搜索框（生产形态——找货/扫码时光标不在搜索框也能打出来）
            if (string.IsNullOrEmpty(e.Text)) return;
            // Input already going to the search box is left to the text box itself.
            if (TxtSearch.IsKeyboardFocusWithin) return;
            if (Keyboard.FocusedElement is System.Windows.Controls.Button) return;

            _lastNavWasArrow = false;
            FocusSearch();
            // Replaces the current selection at the caret with the typed text, clamping first: for
            // text "abc" with selection start 1 and length 5, the length becomes 2, giving "a"
            // plus the input.
            var pos = TxtSearch.SelectionStart;
            var sel = TxtSearch.SelectionLength;
            var text = TxtSearch.Text ?? "";
            if (pos < 0) pos = text.Length;
            if (pos + sel > text.Length) sel = Math.Max(0, text.Length - pos);
            TxtSearch.Text = text.Remove(pos, sel).Insert(pos, e.Text);
            TxtSearch.CaretIndex = pos + e.Text.Length;
            e.Handled = true;
        }

        /// <summary>
        /// A click on the list counts as navigation, so a following Enter accepts the clicked row.
        /// </summary>
        private void LvProducts_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _lastNavWasArrow = true;
        }

        private void LvProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ConfirmSelection();

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            _lastNavWasArrow = false;
            // Started without awaiting; `LoadProductsAsync` handles its own errors and stale
            // replies.
            _ = LoadProductsAsync((TxtSearch.Text ?? "").Trim());
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) => ConfirmSelection();

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        public void ApplyTheme(bool isDark) { }
    }
}
