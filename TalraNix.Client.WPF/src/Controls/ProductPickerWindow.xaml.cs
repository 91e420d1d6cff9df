/*
 * Shows a product search dialog that pages through the /api/products endpoint and returns either
 * one product or a multi-page set of checked products. Loading is started by window load,
 * debounced typing, Enter, the search button and paging keys; all go through LoadProducts, which
 * uses a request counter to drop responses that a newer request or the window closing has made
 * stale. Checked items live in a dictionary keyed by product id, so picks survive page changes and
 * are re-applied to each new page. ConfirmSelection is the single exit that sets the result
 * properties and DialogResult, and it refuses to run while a load is pending or has failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductPickerWindow : Window
    {
        /// <summary>
        /// Items of the page currently shown; replaced wholesale on every load, never appended to.
        /// </summary>
        private List<ProductItem> _allProducts = new List<ProductItem>();
        // 已选商品（多选模式）
        public List<ProductItem> SelectedProducts { get; private set; } = new List<ProductItem>();
        /// <summary>
        /// Multi-select picks keyed by product id, kept across pages and searches. Only the ids
        /// matter across loads: reloaded rows are new objects whose IsSelected is set from this
        /// map.
        /// </summary>
        private readonly Dictionary<int, ProductItem> _picked = new Dictionary<int, ProductItem>();

        /// <summary>弹窗来源容器的文档场景键（启用/停用/排序/显示字段按场景隔离）</summary>
        public string DocKey { get; set; } = "";
        public ProductItem SelectedProduct { get; private set; }

        /// <summary>
        /// Zero-based page index; the server is sent this value plus one.
        /// </summary>
        private int _pageIndex;
        private int _pageCount = 1;
        private int _total;
        /// <summary>
        /// True from the start of a load or debounce until the latest request finishes; the OK
        /// button and the list's key, click and check handlers are blocked while it is set.
        /// </summary>
        private bool _pageLoading;
        private bool _focusListAfterPage;
        /// <summary>
        /// Incremented per load and on every keystroke and close; a response is applied only if its
        /// captured value still equals this, so older responses are dropped.
        /// </summary>
        private int _requestId;
        private bool _closed;
        private bool _loadFailed;
        /// <summary>
        /// Debounce token: each keystroke, explicit search or close bumps it, cancelling any
        /// pending 300 ms typing delay.
        /// </summary>
        private int _searchSeq;

        public bool AllowMultiSelect { get; set; }
        public int StoreId { get; set; }
        public bool RequireStore { get; set; }
        public bool OnlyOnShelf { get; set; }

        public ProductPickerWindow()
        {
            InitializeComponent();
            Loaded += ProductPickerWindow_Loaded;
            LvProducts.SelectionChanged += LvProducts_SelectionChanged;
            // Bumping both counters on close makes any awaiting load or debounce bail out instead
            // of touching a closed window.
            Closed += delegate { _closed = true; _requestId++; _searchSeq++; };
            PagerBar.PrevRequested += delegate { ChangePage(-1); };
            PagerBar.NextRequested += delegate { ChangePage(1); };
        }

        private async void ProductPickerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            MultiTools.Visibility = AllowMultiSelect ? Visibility.Visible : Visibility.Collapsed;
            // 显示字段含热门角标时确保热度缓存
            if (SearchSettings.Get(DocKey).DisplayFields.Contains("heat"))
            {
                // Heat-cache failures are swallowed so the dialog still opens; the column then
                // just shows whatever the cache holds.
                try { await ProductHeatCache.EnsureAsync(30); } catch { }
            }
            // The awaited cache call may outlast the window, so nothing is built or loaded after
            // close.
            if (_closed) return;
            BuildColumns();
            ApplyTheme(MainWindow.CurrentIsDarkMode);
            TxtSearch.Focus();
            await LoadProducts((TxtSearch.Text ?? "").Trim());
        }

        /// <summary>按显示字段生成列；弹窗宽度按列宽合计自适应。</summary>
        private void BuildColumns()
        {
            var s = SearchSettings.Get(DocKey);
            GvProducts.Columns.Clear();

            // 勾选列（仅多选模式，放最左）
            if (AllowMultiSelect)
            {
                // The check column is a fixed 30 wide, which is why the width total below starts
                // at 30 in multi-select mode.
                var selCol = new GridViewColumn { Header = "", Width = 30 };
                var tpl = new DataTemplate();
                var fac = new FrameworkElementFactory(typeof(CheckBox));
                fac.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                fac.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                fac.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
                // Two-way binding with PropertyChanged writes the new check state into IsSelected
                // before ItemCheck_Click runs, so the handler can read it directly.
                fac.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected")
                { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                fac.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(ItemCheck_Click));
                tpl.VisualTree = fac;
                selCol.CellTemplate = tpl;
                GvProducts.Columns.Add(selCol);
            }

            // The name column is always present and is forced to the front when the scene's
            // settings omit it.
            var cols = (s.DisplayFields ?? new List<string>()).ToList();
            if (!cols.Contains("name")) cols.Insert(0, "name");

            double total = AllowMultiSelect ? 30 : 0;
            double fs = s.DropdownFontSize > 0 ? s.DropdownFontSize : 13;
            // Column widths scale with the dropdown font size relative to 13; e.g. font 15 and a
            // base width of 100 gives round(100 × 15 / 13) = 115.
            double k = fs / 13.0;
            foreach (var field in cols)
            {
                string header = SearchSettings.DisplayLabels.ContainsKey(field) ? SearchSettings.DisplayLabels[field] : field;
                double w = Math.Round(SearchSettings.ColumnWidth(field) * k);
                total += w;
                var col = new GridViewColumn { Header = header, Width = w };
                var tpl = new DataTemplate();
                var fac = new FrameworkElementFactory(typeof(TextBlock));
                fac.SetBinding(TextBlock.TextProperty, new Binding(SearchSettings.BindPath(field)));
                fac.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                fac.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
                fac.SetValue(TextBlock.MarginProperty, new Thickness(6, 0, 4, 0));
                fac.SetValue(TextBlock.FontSizeProperty, fs);
                if (SearchSettings.IsNumericColumn(field))
                    fac.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                if (field == "name")
                    fac.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                else if (field == "heat")
                {   // 按热门角标颜色着色
                    fac.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                    fac.SetBinding(TextBlock.ForegroundProperty, new Binding("HeatBrush"));
                }
                else
                    fac.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                tpl.VisualTree = fac;
                col.CellTemplate = tpl;
                GvProducts.Columns.Add(col);
            }

            // 弹窗宽度 = 列宽合计 + 边距，上限不超工作区
            double want = total + 70;
            // The window only grows, never shrinks, and is capped at the work area width minus 80;
            // e.g. columns totalling 900 want 970.
            if (want > Width) Width = Math.Min(want, SystemParameters.WorkArea.Width - 80);
        }

        // ===================== 多选 =====================
        private void ItemCheck_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during a load are ignored because the rows are about to be replaced.
            if (_pageLoading || _closed) return;
            var cb = sender as CheckBox;
            ProductItem item = cb != null ? cb.DataContext as ProductItem : null;
            if (item == null) return;
            // Mirrors the checkbox state into the cross-page pick map.
            if (item.IsSelected) _picked[item.Id] = item; else _picked.Remove(item.Id);
            UpdateSelectionUi();
        }

        private void BtnCheckAll_Click(object sender, RoutedEventArgs e)
        {
            if (_pageLoading || _closed) return;
            // Checks only the rows of the current page; picks on other pages are kept.
            foreach (var p in _allProducts) { p.IsSelected = true; _picked[p.Id] = p; }
            UpdateSelectionUi();
        }

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            // Unlike check-all, this clears picks from every page, not just the visible one.
            foreach (var p in _allProducts) p.IsSelected = false;
            _picked.Clear();
            UpdateSelectionUi();
        }

        private void UpdateSelectionUi()
        {
            if (AllowMultiSelect)
            {
                int n = _picked.Count;
                TxtCount.Text = n > 0 ? $"共{_total}条　已勾选 {n} 项" : $"共{_total}条";
                BtnOk.Content = n > 0 ? $"确定（{n}）" : "确定";
                // OK needs at least one pick in multi-select mode, and a highlighted row in
                // single-select mode.
                BtnOk.IsEnabled = !_pageLoading && !_loadFailed && n > 0;
            }
            else
            {
                TxtCount.Text = $"共{_total}条";
                BtnOk.Content = "确定";
                BtnOk.IsEnabled = !_pageLoading && !_loadFailed && LvProducts.SelectedItem != null;
            }
        }

        private async Task<bool> LoadProducts(string keyword, int page = 0)
        {
            if (_closed) return false;
            // Captures this request's id and the store so the response can be matched against
            // later state.
            int request = ++_requestId;
            int store = StoreId;
            _pageLoading = true;
            _loadFailed = false;
            LvProducts.IsEnabled = false;
            UpdateSelectionUi();
            PagerBar.SetLoading(true);
            try
            {
                // Thrown before any request so the message shows in the empty-tip area via the
                // catch block.
                if (RequireStore && store <= 0) throw new InvalidOperationException("请先选择开单门店");
                // The settings suffix is added for the dialog's scene key; keyword, store and
                // on-shelf filters are appended only when set.
                var parts = new List<string> { "page=" + (page + 1), SearchSettings.QuerySuffix(DocKey) };
                if (!string.IsNullOrEmpty(keyword)) parts.Add("keyword=" + Uri.EscapeDataString(keyword));
                if (store > 0) parts.Add("storeId=" + store);
                if (OnlyOnShelf) parts.Add("onlyOnShelf=1");
                string json = await ApiHelper.GetAsync("/api/products" + (parts.Count > 0 ? "?" + string.Join("&", parts) : ""), 10000);
                // Discarded if the window closed, a newer request started, or the store changed
                // while waiting; the finally block then leaves loading state to the newer request.
                if (_closed || request != _requestId || store != StoreId) return false;
                var resp = JObject.Parse(json);
                if (resp.Value<bool?>("success") != true || !(resp["data"] is JArray))
                    throw new InvalidOperationException(resp.Value<string>("error") ?? "商品加载失败");
                // Page count falls back to 1 when missing or below 1, and the requested page is
                // clamped into range; e.g. page 5 with 3 total pages gives index 2.
                _pageCount = resp["totalPages"]?.Value<int?>() ?? 1;
                _total = resp["total"]?.Value<int?>() ?? 0;
                if (_pageCount < 1) _pageCount = 1;
                _pageIndex = page;
                if (_pageIndex >= _pageCount) _pageIndex = _pageCount - 1;
                if (_pageIndex < 0) _pageIndex = 0;
                // Remembered so paging keeps using the keyword of the last successful load even if
                // the search box text has since changed.
                _lastKeyword = keyword ?? "";
                var list = new List<ProductItem>();
                if (resp["success"]?.Value<bool>() == true && resp["data"] is JArray arr2)
                {
                    foreach (var item in arr2)
                    {
                        var r = new ProductItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"]),
                            ProductCode = item["productCode"]?.ToString() ?? "",
                            Barcode = item["barcode"]?.ToString() ?? "",
                            Name = item["name"]?.ToString() ?? "",
                            CategoryName = item["categoryName"]?.ToString() ?? "",
                            Unit = item["unit"]?.ToString() ?? "",
                            UnitName = item["unitName"]?.ToString() ?? "",
                            MnemonicCode = item["mnemonicCode"]?.ToString() ?? "",
                            Spec = item["spec"]?.ToString() ?? "",
                            Stock = ApiHelper.SafeGetDecimal(item["stock"]),
                            CostPrice = ApiHelper.SafeGetDecimal(item["lastPurchasePrice"]),
                            Price = ApiHelper.SafeGetDecimal(item["price"]),
                            MemberPrice1 = ApiHelper.SafeGetDecimal(item["memberPrice1"]),
                            MemberPrice2 = ApiHelper.SafeGetDecimal(item["memberPrice2"]),
                            MemberPrice3 = ApiHelper.SafeGetDecimal(item["memberPrice3"]),
                            LastPurchasePrice = ApiHelper.SafeGetDecimal(item["lastPurchasePrice"]),
                            WholesalePrice = ApiHelper.SafeGetDecimal(item["wholesalePrice"]),
                            Barcodes = (item["barcodes"] as JArray)?.Select(x => x.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToList() ?? new List<string>(),
                            IsSelected = AllowMultiSelect && _picked.ContainsKey(ApiHelper.SafeGetInt(item["id"])),
                        };
                        // Extra price slots are filled from fields named by each slot's first
                        // tuple item.
                        foreach (var m in PriceSlotList.Extra)
                            r.ExtraPrices[m.Item1] = ApiHelper.SafeGetDecimal(item[m.Item1]);
                        list.Add(r);
                    }
                }
                _allProducts = list;
                // The empty tip shows only when the server reports zero total and no rows came
                // back.
                TxtEmptyTip.Visibility = (_total == 0 && _allProducts.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
                if (TxtEmptyTip.Visibility == Visibility.Visible)
                {
                    TxtEmptyTip.Text = string.IsNullOrEmpty(keyword) ? "暂无可用商品" : "未找到匹配商品";
                    TxtEmptyTip.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
                }
                RenderPage();
                return true;
            }
            catch (Exception ex)
            {
                // A failure from a superseded request is ignored so it cannot overwrite the newer
                // request's results.
                if (_closed || request != _requestId) return false;
                _loadFailed = true;
                _allProducts = new List<ProductItem>();
                _pageIndex = 0;
                _pageCount = 1;
                _total = 0;
                LvProducts.ItemsSource = _allProducts;
                PagerBar.Update(0, 1, 0);
                TxtCount.Text = "加载失败";
                TxtEmptyTip.Text = ex.Message + "；请重新查询";
                TxtEmptyTip.Foreground = ThemeManager.Brush("TextSecondary");
                TxtEmptyTip.Visibility = Visibility.Visible;
                return false;
            }
            finally
            {
                // Only the latest request clears the loading state; a stale one leaves the list
                // disabled for the request that replaced it.
                if (!_closed && request == _requestId)
                {
                    _pageLoading = false;
                    LvProducts.IsEnabled = true;
                    PagerBar.SetLoading(false);
                    UpdateSelectionUi();
                }
            }
        }

        private string _lastKeyword = "";

        private void RenderPage()
        {
            LvProducts.ItemsSource = _allProducts;
            PagerBar.Update(_pageIndex, _pageCount, _total);
            if (_allProducts.Count > 0)
            {
                // 默认选中第一条（单选/多选均选中首行，Enter/双击即可确认首行）
                LvProducts.SelectedIndex = 0;
                // Highlighting the first row lets Enter or double-click confirm it immediately.
                LvProducts.ScrollIntoView(_allProducts[0]);
            }
            if (_focusListAfterPage)
            {
                _focusListAfterPage = false;
                // Set by list-driven paging so keyboard navigation continues in the list on the
                // new page.
                if (_allProducts.Count > 0) FocusFirstRow();
            }
        }

        private async void ChangePage(int delta, bool focusListAfter = false)
        {
            // Paging is ignored mid-load and outside the range 0 to page count minus one.
            if (_pageLoading) return;
            int next = _pageIndex + delta;
            if (next < 0 || next >= _pageCount) return;
            _focusListAfterPage = focusListAfter;
            await LoadProducts(_lastKeyword, next);
        }

        private void FocusFirstRow()
        {
            // Deferred through the dispatcher because row containers are not generated yet right
            // after ItemsSource changes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (LvProducts.ItemContainerGenerator.ContainerFromIndex(0) is ListViewItem li)
                    li.Focus();
            }));
        }

        private void LvProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectionUi();
        }

        private async void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            TxtPlaceholder.Visibility = string.IsNullOrEmpty(TxtSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Bumping _requestId here drops any in-flight response for the old text, and the list
            // is locked until the debounced load runs.
            int seq = ++_searchSeq;
            _requestId++;
            _pageLoading = true;
            LvProducts.IsEnabled = false;
            UpdateSelectionUi();
            await Task.Delay(300);
            // Only the last keystroke within 300 ms proceeds; earlier ones return and leave
            // loading state to it.
            if (_closed || seq != _searchSeq) return;
            await LoadProducts((TxtSearch.Text ?? "").Trim());
        }

        /// <summary>查询按钮：执行一次查询（与回车确认区分开）。</summary>
        private async void BtnSearch_Click(object sender, RoutedEventArgs e) => await DoSearch();

        /// <summary>搜索框回车：按当前关键词查询；若结果恰好唯一则直接返回该商品（条码扫描枪场景）。</summary>
        private async void TxtSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await DoSearch();
            }
            else if (e.Key == Key.Next)  // 下一页
            {
                ChangePage(1);
                e.Handled = true;
            }
            else if (e.Key == Key.Prior)  // 上一页
            {
                ChangePage(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.Down && _allProducts.Count > 0)  // Down 跳到列表
            {
                LvProducts.SelectedIndex = 0;
                LvProducts.Focus();
                e.Handled = true;
            }
        }

        private async Task DoSearch()
        {
            // Cancels a pending typing debounce so it does not reload over this search.
            _searchSeq++;
            // 回车/点击查询：重新按搜索框关键词查询并重置到第一页
            string keyword = (TxtSearch.Text ?? "").Trim();
            // Stops if the load was superseded or failed, or if the box text changed during the
            // await, so the match below uses the results of this keyword.
            if (!await LoadProducts(keyword) || _closed || keyword != (TxtSearch.Text ?? "").Trim()) return;
            if (!string.IsNullOrEmpty(keyword))
            {
                // An exact match is a main barcode, any extra barcode, or a case-insensitive
                // product code equal to the keyword; failing that, a single-row result counts as
                // the match.
                var exact = _allProducts.FirstOrDefault(p =>
                    (!string.IsNullOrEmpty(p.Barcode) && p.Barcode == keyword) ||
                    (p.Barcodes != null && p.Barcodes.Contains(keyword)) ||
                    (!string.IsNullOrEmpty(p.ProductCode) && string.Equals(p.ProductCode, keyword, StringComparison.OrdinalIgnoreCase)));
                if (exact == null && _allProducts.Count == 1) exact = _allProducts[0];
                if (exact != null)
                {
                    // 条码扫描枪：多选模式下直接入选并清空搜索框继续扫描；单选模式下直接确认返回
                    if (AllowMultiSelect)
                    {
                        exact.IsSelected = true;
                        _picked[exact.Id] = exact;
                        UpdateSelectionUi();
                        // Clearing the box raises TextChanged, which reloads the unfiltered list
                        // after the debounce while picks stay in the map.
                        TxtSearch.Clear();
                        TxtSearch.Focus();
                    }
                    else
                    {
                        LvProducts.SelectedItem = exact;
                        ConfirmSelection();
                    }
                    return;
                }
            }
            // In multi-select mode focus returns to the search box so the next scan goes there.
            if (_allProducts.Count > 0) { LvProducts.Focus(); if (AllowMultiSelect) TxtSearch.Focus(); }
        }

        private void LvProducts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_pageLoading || _closed) return;
            // 多选：Space 切换选中行
            if (e.Key == Key.Space && AllowMultiSelect)
            {
                // Space toggles the highlighted row only in multi-select mode; otherwise it falls
                // through to the default key handling.
                if (LvProducts.SelectedItem is ProductItem sp)
                {
                    sp.IsSelected = !sp.IsSelected;
                    if (sp.IsSelected) _picked[sp.Id] = sp; else _picked.Remove(sp.Id);
                    UpdateSelectionUi();
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                ConfirmSelection();
            }
            else if (e.Key == Key.Escape)
            {
                // Setting DialogResult closes the dialog with a false result.
                DialogResult = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Next)
            {
                e.Handled = true;
                ChangePage(1, focusListAfter: true);
            }
            else if (e.Key == Key.Prior)
            {
                e.Handled = true;
                ChangePage(-1, focusListAfter: true);
            }
        }

        private void LvProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_pageLoading || _closed) return;
            // 多选：双击等同勾选
            if (AllowMultiSelect && LvProducts.SelectedItem is ProductItem p)
            {
                // Double-click only checks, never unchecks, and does not close the dialog in
                // multi-select mode.
                p.IsSelected = true; _picked[p.Id] = p;
                UpdateSelectionUi();
                return;
            }
            ConfirmSelection();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) => ConfirmSelection();
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void ConfirmSelection()
        {
            // Also rechecks the store requirement, since StoreId is a public setter that may
            // change after loading.
            if (_closed || _pageLoading || _loadFailed || (RequireStore && StoreId <= 0)) return;
            // 多选模式：以已勾选的为准
            if (AllowMultiSelect)
            {
                var list = _picked.Values.ToList();
                // With nothing checked, the highlighted row is returned so Enter works without
                // ticking a box.
                if (list.Count == 0 && LvProducts.SelectedItem is ProductItem cur) list.Add(cur);
                if (list.Count == 0) return;
                SelectedProducts = list;
                // SelectedProduct is also set in multi-select mode, to the first entry of the
                // list, for callers reading a single result.
                SelectedProduct = list[0];
                DialogResult = true;
                return;
            }
            if (LvProducts.SelectedItem is ProductItem p)
            {
                SelectedProduct = p;
                DialogResult = true;
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
