/*
 * Handles product search and barcode entry for the cashier screen, and also answers two payment
 * questions: whether a method opens the cash drawer, and what its display name is. Typing in the
 * top search box filters the local product list at once, then asks the server after a 350 ms
 * pause. A request sequence counter throws away replies that arrive after a newer search. A
 * separate on-screen touch keyword drives a second filter, scoped to the selected category.
 * Pressing Enter tries five steps in order until one succeeds: weighed barcode, local exact
 * barcode, server barcode, package barcode, then the configured search fallback. When the control
 * sits in the main window, a focus watcher keeps returning keyboard focus to the search box.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl : UserControl
    {
        /// <summary>
        /// Decides from the loaded payment method list whether paying with code should open the
        /// cash drawer. Null or empty codes never open it.
        /// </summary>
        private bool MethodOpensDrawer(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            // Scan and mixed payments are looked up under the channel they resolved to, falling
            // back to "lakala" when no channel is set. For example, "mixed" with an empty channel
            // is checked as "lakala".
            if (code == "scan" || code == "mixed")
                code = string.IsNullOrEmpty(_resolvedScanPayChannel) ? "lakala" : _resolvedScanPayChannel;
            var m = _paymentMethods.FirstOrDefault(x => x.Value<string>("code") == code);
            // A configured method uses its openCashDrawer flag; when the flag is missing, only
            // "cash" defaults to 1. A code with no entry in the list opens the drawer only when it
            // is "cash".
            return m != null ? (m.Value<int?>("openCashDrawer") ?? (code == "cash" ? 1 : 0)) == 1 : code == "cash";
        }

        /// <summary>
        /// Uses the configured name when the method exists and has one; otherwise it asks
        /// PaymentMethodNames for the name.
        /// </summary>
        private string GetPayMethodName(string method)
        {
            var pm = _paymentMethods.FirstOrDefault(x => x.Value<string>("code") == method);
            return pm != null ? (pm.Value<string>("name") ?? PaymentMethodNames.GetName(method)) : PaymentMethodNames.GetName(method);
        }

        /// <summary>
        /// Runs on every keystroke, so all server work here is deferred to the debounce timer.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var kw = SearchBox.Text ?? "";
            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(kw) ? Visibility.Visible : Visibility.Collapsed;

            // The placeholder test above uses the raw text, while the stored keyword is trimmed,
            // so a box holding only spaces hides the placeholder but searches for nothing.
            _searchKeyword = kw.Trim();

            // 输入搜索框时清空触屏关键字（避免与触屏检索叠加）
            if (_touchKeyword.Length > 0 && kw.Length > 0)
            {
                _touchKeyword = "";
                UpdateTouchSearchUi();
            }

            // Filters local products right away, so results appear before any server reply.
            RenderProducts(true);

            // The timer is created once and reused. Its Tick stops it first, so each pause sends
            // exactly one server query, for the latest keyword.
            if (_searchDebounceTimer == null)
            {
                _searchDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _searchDebounceTimer.Tick += (s, e2) =>
                {
                    _searchDebounceTimer.Stop();
                    _ = LoadSearchProductsFromServerAsync(_searchKeyword);
                };
            }
            // Stopping and restarting on each change keeps pushing the query 350 ms past the last
            // keystroke.
            _searchDebounceTimer.Stop();
            // Clearing the box starts no query and bumps the sequence, so any reply still in
            // flight fails its sequence check and is dropped.
            if (_searchKeyword.Length > 0)
                _searchDebounceTimer.Start();
            else
                _searchServerSeq++;
        }

        /// <summary>
        /// 输入后按 searchFields 查 store-prices 并并入本地。
        /// </summary>
        private async Task LoadSearchProductsFromServerAsync(string keyword, bool force = false)
        {
            // Returns without a request when the keyword is blank or the client is offline.
            keyword = (keyword ?? "").Trim();
            if (keyword.Length == 0 || OfflineMode.IsOffline) return;
            // Claims a new sequence number before the await, so that only the newest call may
            // apply its result.
            var seq = _searchServerSeq + 1;
            _searchServerSeq = seq;
            try
            {
                SystemParamControl.EnsureLoaded();
                // Field names from the search settings pass through unchanged, except "mnemonic",
                // which the API expects as "mnemonic_code".
                var fields = SystemParamControl.SearchFields
                    .Select(f => f == "mnemonic" ? "mnemonic_code" : f)
                    .ToList();
                // Off-shelf items are included and only the first 60 matches are fetched. Results
                // are merged, never replaced, so products loaded earlier stay.
                var url = $"/api/store-prices?storeId={CurrentSession.StoreId}&productKeyword={Uri.EscapeDataString(keyword)}&searchFields={Uri.EscapeDataString(string.Join(",", fields))}&searchMode={Uri.EscapeDataString(SystemParamControl.SearchMode)}&includeOffShelf=1&page=1&pageSize=60";
                var respStr = await ApiHelper.GetAsync(url, 8000);
                // A later search has started since this one, so its reply is out of date.
                if (seq != _searchServerSeq) return;
                // Unless forced, the reply is also dropped when the box text has changed, even if
                // no newer request was sent.
                if (!force && _searchKeyword != keyword) return;
                var json = JObject.Parse(respStr);
                // A reply without a non-empty data array adds nothing.
                if (!(json["data"] is JArray arr) || arr.Count == 0) return;
                // The merge returns how many rows it added or changed. The list is re-rendered
                // only when that count is above zero and the call was not forced.
                var n = MergeStorePriceRows(arr);
                if (!force && n > 0 && _searchKeyword == keyword)
                    RenderProducts(true);
            }
            catch { }
        }

        /// <summary>全局快捷键（F1 支付等）要求顶栏检索框始终为输入落点。</summary>
        public void FocusSearchBox()
        {
            // Calls both the element Focus and Keyboard.Focus, so the box becomes the logical
            // focus and also receives keystrokes.
            if (SearchBox != null)
            {
                SearchBox.Focus();
                Keyboard.Focus(SearchBox);
            }
        }

        /// <summary>
        /// Only acts when the control is hosted in MainWindow; in any other window, focus is left
        /// where it went.
        /// </summary>
        private void OnSearchBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                if (!(GetParentWindow() is Views.MainWindow)) return;
                // Deferred at Input priority so the focus change finishes first; the restore then
                // sees where focus actually landed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // A captured mouse or a held left button means the user is clicking or
                        // dragging elsewhere, so focus is not taken back.
                        if (Mouse.Captured != null) return;
                        if (Mouse.LeftButton == MouseButtonState.Pressed) return;
                        TryRestoreSearchFocus();
                    }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            catch { }
        }

        /// <summary>
        /// Each check below is a reason to leave focus alone. Any exception is swallowed, so a
        /// failed check simply skips the restore.
        /// </summary>
        private void TryRestoreSearchFocus()
        {
            try
            {
                if (SearchBox == null || SearchBox.IsKeyboardFocused) return;
                var mw = GetParentWindow() as Views.MainWindow;
                // Focus is never pulled back when the main window is inactive or when any other
                // window is visible, such as a dialog.
                if (mw == null || !mw.IsActive) return;
                foreach (Window w in Application.Current.Windows)
                {
                    if (w != mw && w.IsVisible) return;
                }
                // While the checkout or shift panels or their overlays show, focus belongs to
                // their inputs.
                if (CheckoutPanel.Visibility == Visibility.Visible ||
                    ShiftPanel.Visibility == Visibility.Visible ||
                    CheckoutOverlay.Visibility == Visibility.Visible ||
                    ShiftOverlay.Visibility == Visibility.Visible)
                    return;
                // Another text input already holds focus, so the user is typing there.
                if (Keyboard.FocusedElement is TextBoxBase) return;
                FocusSearchBox();
            }
            catch { }
        }

        private void BtnTouchSearch_Click(object sender, RoutedEventArgs e)
        {
            OpenTouchKeyboard();
        }

        private void BtnToggleManualKB_Click(object sender, RoutedEventArgs e)
        {
            OpenTouchKeyboard();
        }

        /// <summary>
        /// When the keyboard is already open it only refreshes the bar and title. It is never
        /// reopened or moved.
        /// </summary>
        private void OpenTouchKeyboard()
        {
            if (_floatingKeyboard.IsOpen)
            {
                UpdateTouchSearchUi();
                return;
            }
            // Refreshed before showing, and again after, because the bar's visibility and the
            // title depend on IsOpen, which becomes true only after ShowAbove.
            UpdateTouchSearchUi();
            _floatingKeyboard.SetTitle(BuildTouchKeyboardTitle());
            _floatingKeyboard.ShowAbove(BtnTouchSearch);
            UpdateTouchSearchUi();
        }

        /// <summary>
        /// Appends each key to the touch keyword and refilters locally; the touch search never
        /// queries the server.
        /// </summary>
        private void OnTouchKeyPressed(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            _touchKeyword += key;
            UpdateTouchSearchUi();
            RenderProducts(true);
        }

        /// <summary>
        /// Removes the last character. An empty keyword does nothing and skips the re-render.
        /// </summary>
        private void OnTouchBackspace()
        {
            if (_touchKeyword.Length == 0) return;
            _touchKeyword = _touchKeyword.Substring(0, _touchKeyword.Length - 1);
            UpdateTouchSearchUi();
            RenderProducts(true);
        }

        /// <summary>
        /// Returns early when the keyword is already empty, so no re-render happens.
        /// </summary>
        private void OnTouchClear()
        {
            if (_touchKeyword.Length == 0) return;
            _touchKeyword = "";
            UpdateTouchSearchUi();
            RenderProducts(true);
        }

        /// <summary>
        /// Enter only hides the keyboard. The keyword is kept, so the filter and the bar stay in
        /// place.
        /// </summary>
        private void OnTouchEnter()
        {
            _floatingKeyboard.Hide();
            RenderProducts(true);
            UpdateTouchSearchUi();
        }

        /// <summary>
        /// Unlike OnTouchClear, this always refreshes and re-renders, even when the keyword was
        /// already empty.
        /// </summary>
        private void BtnClearTouch_Click(object sender, RoutedEventArgs e)
        {
            _touchKeyword = "";
            UpdateTouchSearchUi();
            RenderProducts(true);
        }

        /// <summary>
        /// Builds the scope label from the selected category IDs. An ID missing from the category
        /// list counts as unselected.
        /// </summary>
        private string GetTouchScopeText()
        {
            string topName = null, subName = null;
            if (_selectedTopCategoryId.HasValue)
            {
                var top = _allCategories.FirstOrDefault(c => c.Id == _selectedTopCategoryId.Value);
                if (top != null) topName = top.Name;
            }
            if (_selectedSubCategoryId.HasValue)
            {
                var sub = _allCategories.FirstOrDefault(c => c.Id == _selectedSubCategoryId.Value);
                if (sub != null) subName = sub.Name;
            }
            // With no resolved top category the scope is all products, even when a subcategory is
            // set. For example, top "Drinks" with sub "Tea" gives "Drinks › Tea"; top alone gives
            // "Drinks".
            if (string.IsNullOrEmpty(topName))
                return "全部商品";
            if (!string.IsNullOrEmpty(subName))
                return topName + " › " + subName;
            return topName;
        }

        private string BuildTouchKeyboardTitle()
        {
            var scope = GetTouchScopeText();
            // The keyword part is added only when the touch keyword is non-empty.
            var kw = string.IsNullOrEmpty(_touchKeyword) ? "" : "　输入：" + _touchKeyword;
            return "⌨ 触屏检索　范围：" + scope + kw;
        }

        /// <summary>
        /// Safe to call before the template parts load, because each named element is null-checked.
        /// </summary>
        private void UpdateTouchSearchUi()
        {
            if (TouchSearchBar == null) return;
            var kbOpen = _floatingKeyboard != null && _floatingKeyboard.IsOpen;
            // The bar shows while the keyboard is open or while a touch keyword is still in
            // effect, so a hidden keyboard with an active filter still shows the bar.
            TouchSearchBar.Visibility = kbOpen || !string.IsNullOrEmpty(_touchKeyword)
                ? Visibility.Visible : Visibility.Collapsed;
            if (TxtTouchKeyword != null)
            {
                TxtTouchKeyword.Text = string.IsNullOrEmpty(_touchKeyword)
                    ? "输入商品名称/助记码/条码，边输边查"
                    : "🔍 " + _touchKeyword;
            }
            if (TxtTouchScope != null)
            {
                TxtTouchScope.Text = "检索范围：" + GetTouchScopeText() + "（顶栏搜索框为全局）";
            }
            // The keyboard title is set only while it is open; OpenTouchKeyboard sets it when
            // opening.
            if (kbOpen)
                _floatingKeyboard.SetTitle(BuildTouchKeyboardTitle());
        }

        /// <summary>
        /// 扫码/小键盘条码规范化：
        /// - 去除前后空格、换行、控制字符；
        /// - 将部分扫码枪输出的“全角字符”（如全角 9）转换为半角；
        /// - 便于与后台库中的条码做精确匹配。
        /// </summary>
        private static string NormalizeBarcode(string raw)
        {
            // Null and empty input both give an empty string.
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (var ch0 in raw)
            {
                char ch = ch0;
                // 全角字符 -> 半角（0xFF01..0xFF5E）
                if (ch >= 0xFF01 && ch <= 0xFF5E)
                {
                    // Fullwidth ASCII sits at a fixed offset of 0xFEE0 from its halfwidth form.
                    // For example, U+FF19 minus 0xFEE0 is U+0039, the digit 9.
                    ch = (char)(ch - 0xFEE0);
                }
                else if (ch == '\u3000')
                {
                    // The ideographic space becomes an ordinary space, so the final Trim can strip
                    // it at either end.
                    ch = ' ';
                }
                if (ch == '\r' || ch == '\n' || char.IsControl(ch)) continue;
                sb.Append(ch);
            }
            // Trimming happens after the conversion, so converted leading and trailing spaces are
            // removed too.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Runs only for Enter and tries each lookup in order, returning at the first that adds
        /// something to the cart. Being async void, exceptions inside the awaited steps are caught
        /// step by step.
        /// </summary>
        private async void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marked handled at once, so Enter does not go on to other handlers, even when the
                // keyword turns out empty.
                e.Handled = true;
                var keyword = NormalizeBarcode(SearchBox.Text ?? "");
                if (string.IsNullOrEmpty(keyword)) return;
                // Clearing the box fires TextChanged, which bumps the server sequence and cancels
                // any pending debounced search.
                SearchBox.Text = "";

                // 1. 称重条码处理（先尝试）
                var weighResult = TryParseWeighBarcode(keyword);
                // Parsed weighed barcodes come first. Their PLU is matched against the product
                // Barcode field, not against the full scanned code.
                if (weighResult.HasValue)
                {
                    // 尝试通过 PLU/前缀查找产品
                    var weighProduct = _allProducts.FirstOrDefault(p => p.Barcode == weighResult.Value.plu);
                    // A PLU not found locally is looked up on the server, restricted to on-shelf
                    // items for this store.
                    if (weighProduct == null)
                    {
                        // 从服务器反查该产品
                        try
                        {
                            var mw = GetParentWindow() as Views.MainWindow;
                            // Without a parent MainWindow the connection check is skipped and the
                            // request is still sent.
                            if (!OfflineMode.IsOffline && (mw == null || mw.EnsureServerConnected()))
                            {
                                var url = "/api/products?barcode=" + Uri.EscapeDataString(weighResult.Value.plu) + $"&storeId={CurrentSession.StoreId}&onlyOnShelf=1";
                                var wbStr = await ApiHelper.GetAsync(url, 10000);
                                var wb = JObject.Parse(wbStr);
                                if (wb["success"]?.Value<bool>() == true && wb["data"] is JArray arr && arr.Count > 0)
                                {
                                    var p = arr[0] as JObject;
                                    int wbPid = ApiHelper.SafeGetInt(p, "id");
                                    // The server item may already be loaded under its ID even when
                                    // its barcode did not match the PLU locally. In that case the
                                    // existing item is reused rather than added twice.
                                    weighProduct = _allProducts.FirstOrDefault(x => x.Id == wbPid);
                                    if (weighProduct == null)
                                    {
                                        weighProduct = new ProductItem { Id = wbPid };
                                        weighProduct.Name = p.Value<string>("name") ?? "";
                                        weighProduct.Price = ApiHelper.SafeGetDecimal(p, "price");
                                        weighProduct.CategoryId = ApiHelper.SafeGetInt(p, "categoryId");
                                        weighProduct.Stock = p.Value<decimal?>("stock") ?? 0;
                                        weighProduct.MnemonicCode = p.Value<string>("mnemonicCode") ?? "";
                                        weighProduct.ProductCode = p.Value<string>("productCode") ?? "";
                                        weighProduct.CategoryName = p.Value<string>("categoryName") ?? "";
                                        weighProduct.BrandName = p.Value<string>("brandName") ?? "";
                                        weighProduct.Spec = p.Value<string>("spec") ?? "";
                                        weighProduct.Barcode = p.Value<string>("barcode") ?? "";
                                        weighProduct.Unit = p.Value<string>("unit") ?? "";
                                        weighProduct.PricingType = p.Value<int?>("pricingType") ?? 1;
                                        weighProduct.MemberPrice1 = ApiHelper.SafeGetDecimal(p, "memberPrice1");
                                        weighProduct.MemberPrice2 = ApiHelper.SafeGetDecimal(p, "memberPrice2");
                                        weighProduct.MemberPrice3 = ApiHelper.SafeGetDecimal(p, "memberPrice3");
                                        // 加载配置价
                                        foreach (var (cfg, _, _) in PriceSlotList.Extra)
                                            weighProduct.ExtraPrices[cfg] = p.Value<decimal?>(cfg) ?? 0;
                                        // Added to the shared product list, so later scans of this
                                        // PLU match locally.
                                        _allProducts.Add(weighProduct);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    // Only weighed products take the weight from the barcode. A non-weighed or
                    // unknown PLU falls through, and the full code is then tried as an ordinary
                    // barcode.
                    if (weighProduct != null && weighProduct.PricingType == 2)
                    {
                        AddToCart(weighProduct, weighResult.Value.weightKg, null);
                        return;
                    }
                }

                // 2. 本地精确条码匹配
                var byBarcode = _allProducts.FirstOrDefault(p => p.Barcode == keyword);
                // An exact local match always ends the handler, whether or not an item was added.
                if (byBarcode != null)
                {
                    // Weighed products scanned by plain barcode need a live scale weight above
                    // zero. With none, a message says whether the weight is present but unstable
                    // or absent.
                    if (byBarcode.PricingType == 2)
                    {
                        decimal weight = GetCurrentScaleWeight();
                        if (weight > 0)
                            AddToCart(byBarcode, weight);
                        else
                        {
                            // 检查是否有重量但还不稳定
                            if (Services.ScaleService.IsCreated && Services.ScaleService.Instance.CurrentWeight > 0)
                                ModernMessageBox.Show("重量尚未稳定，请等待秤显示稳定后再扫码", "提示");
                            else
                                ModernMessageBox.Show("请先将商品放到秤上，等待重量稳定后再扫码", "提示");
                        }
                    }
                    else
                    {
                        AddToCart(byBarcode);
                    }
                    return;
                }

                // Offline, the server lookups are skipped and only the search-settings fallback
                // runs.
                if (OfflineMode.IsOffline) { await AddBySearchSettingsAsync(keyword); return; }

                // 3. 服务器条码精确匹配
                try
                {
                    var mw = GetParentWindow() as Views.MainWindow;
                    // A failed connection check in the main window stops the whole handler; steps
                    // 4 and 5 are not tried.
                    if (!OfflineMode.IsOffline && mw != null && !mw.EnsureServerConnected()) return;
                    var url = "/api/products?barcode=" + Uri.EscapeDataString(keyword) + $"&storeId={CurrentSession.StoreId}&onlyOnShelf=1";
                    var bcStr = await ApiHelper.GetAsync(url, 10000);
                    var bcResp = JObject.Parse(bcStr);
                    // A server miss or any exception falls through to the package lookup.
                    if (bcResp["success"]?.Value<bool>() == true && bcResp["data"] is JArray arr && arr.Count > 0)
                    {
                        var p = arr[0] as JObject;
                        int bcProductId = ApiHelper.SafeGetInt(p, "id");
                        var product = _allProducts.FirstOrDefault(x => x.Id == bcProductId);
                        if (product == null)
                        {
                            product = new ProductItem { Id = bcProductId };
                            product.Name = p.Value<string>("name") ?? "";
                            product.Price = ApiHelper.SafeGetDecimal(p, "price");
                            product.CategoryId = ApiHelper.SafeGetInt(p, "categoryId");
                            product.Stock = p.Value<decimal?>("stock") ?? 0;
                            product.MnemonicCode = p.Value<string>("mnemonicCode") ?? "";
                            product.ProductCode = p.Value<string>("productCode") ?? "";
                            product.CategoryName = p.Value<string>("categoryName") ?? "";
                            product.BrandName = p.Value<string>("brandName") ?? "";
                            product.Spec = p.Value<string>("spec") ?? "";
                            product.Barcode = p.Value<string>("barcode") ?? "";
                            product.Unit = p.Value<string>("unit") ?? "";
                            product.PricingType = p.Value<int?>("pricingType") ?? 1;
                            product.MemberPrice1 = ApiHelper.SafeGetDecimal(p, "memberPrice1");
                            product.MemberPrice2 = ApiHelper.SafeGetDecimal(p, "memberPrice2");
                            product.MemberPrice3 = ApiHelper.SafeGetDecimal(p, "memberPrice3");
                            foreach (var (cfg, _, _) in PriceSlotList.Extra)
                                product.ExtraPrices[cfg] = p.Value<decimal?>(cfg) ?? 0;
                            _allProducts.Add(product);
                        }
                        // Same weighed and standard handling as the local match, applied to the
                        // server result.
                        if (product.PricingType == 2)
                        {
                            decimal weight = GetCurrentScaleWeight();
                            if (weight > 0)
                                AddToCart(product, weight);
                            else
                            {
                                if (Services.ScaleService.IsCreated && Services.ScaleService.Instance.CurrentWeight > 0)
                                    ModernMessageBox.Show("重量尚未稳定，请等待秤显示稳定后再扫码", "提示");
                                else
                                    ModernMessageBox.Show("请先将商品放到秤上，等待重量稳定后再扫码", "提示");
                            }
                        }
                        else
                        {
                            AddToCart(product);
                        }
                        return;
                    }
                }
                catch { }

                // 4. 多包装条码（箱/盒/袋 各一条），自动按换算率折算 + 叠加明细
                try
                {
                    var mw = GetParentWindow() as Views.MainWindow;
                    // Like step 3, a failed connection check ends the handler without reaching the
                    // fallback.
                    if (!OfflineMode.IsOffline && mw != null && !mw.EnsureServerConnected()) return;
                    var pkUrl = "/api/packages/lookup?barcode=" + Uri.EscapeDataString(keyword) + $"&storeId={CurrentSession.StoreId}&onlyOnShelf=1";
                    var pkStr = await ApiHelper.GetAsync(pkUrl, 10000);
                    var pk = JObject.Parse(pkStr);
                    if (pk["success"]?.Value<bool>() == true && pk["data"] is JObject pj)
                    {
                        int productId = pj.Value<int>("productId");
                        string unitName = pj.Value<string>("packageUnit") ?? "";
                        decimal unitPrice = pj.Value<decimal?>("packagePrice") ?? 0m;
                        decimal conv = pj.Value<decimal?>("conversionRate") ?? 1m;
                        // Rejected when the price is marked unconfigured, when the conversion rate
                        // is zero or less, when the price is negative, or when the price belongs
                        // to another store. A missing priceStoreId counts as the current store.
                        if (pj.Value<bool?>("priceConfigured") == false
                            || conv <= 0m
                            || unitPrice < 0m
                            || (pj.Value<int?>("priceStoreId") ?? CurrentSession.StoreId) != CurrentSession.StoreId)
                        {
                            ModernMessageBox.Show("该包装未配置当前门店价格，或换算率/价格无效，请在商品档案核对后重试。", "提示", ModernMessageBox.MsgBoxType.Warning);
                            return;
                        }
                        // In refund mode each scan counts as minus one package, so both new lines
                        // and repeats go negative.
                        decimal sign = _isRefundMode ? -1m : 1m;
                        var product = _allProducts.FirstOrDefault(p => p.Id == productId);
                        string baseName = pj.Value<string>("productName") ?? product?.Name ?? "";
                        string display = baseName + (string.IsNullOrWhiteSpace(unitName) ? "" : $"（{unitName}）");
                        // 同条码重复扫码 → 累加数量
                        var existing = _cartItems.FirstOrDefault(c => c.ProductId == productId && c.IsPackage && c.Barcode == keyword);
                        // A repeat scan counts as the same line only when product, package flag
                        // and exact scanned barcode all match. Different package sizes of one
                        // product stay separate.
                        if (existing != null)
                        {
                            existing.Quantity += sign; // 退货模式下 sign=-1，数量递减
                        }
                        else
                        {
                            // Package lines are priced per package at fixed pricing. Fields
                            // missing from the reply are taken from the local product, when one
                            // exists. The name gets the package unit appended.
                            _cartItems.Add(new CartItem
                            {
                                ProductId = productId,
                                CategoryId = pj.Value<int?>("categoryId") ?? product?.CategoryId ?? 0,
                                CategoryName = pj.Value<string>("categoryName") ?? product?.CategoryName,
                                BrandName = pj.Value<string>("brandName") ?? product?.BrandName,
                                Spec = pj.Value<string>("spec") ?? product?.Spec,
                                ProductCode = pj.Value<string>("productCode") ?? product?.ProductCode,
                                MnemonicCode = pj.Value<string>("mnemonicCode") ?? product?.MnemonicCode,
                                Name = display,
                                Barcode = keyword,
                                Unit = unitName,
                                PricingType = 1,
                                OriginalPrice = unitPrice,
                                Price = unitPrice,
                                Quantity = sign,
                                ConversionRate = conv,
                                IsPackage = true
                            });
                        }
                        // Selects the last cart line and redraws the cart. A repeat scan also
                        // moves the selection to the last line, not to the line it updated.
                        _selectedCartIndex = _cartItems.Count - 1;
                        RenderCart();
                        return;
                    }
                }
                catch { }

                // 5. 按搜索设置查找
                await AddBySearchSettingsAsync(keyword);
            }
        }
    }
}
