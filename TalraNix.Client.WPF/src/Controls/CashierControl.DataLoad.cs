/*
 * Loads the cashier screen's reference data and builds its category and payment-method buttons. In
 * online mode it reads from API endpoints, and in offline mode from OfflineStore and the locally
 * loaded scan-pay config. Payment-method flags go into three dictionaries keyed by method code
 * (enabled, auto-max, highlight), which IsPayMethodEnabled, IsAutoMaxPay and
 * IsPayMethodHighlighted then read. The member-only buttons depend on the member fields as they
 * are when LoadPaymentMethods runs. Category selection rebuilds the button highlights and the
 * subcategory bar, re-renders products, and then asks for that category's products. Most network
 * and parse failures are swallowed, so the earlier state or default values stay in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Threading.Tasks;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfColors = System.Windows.Media.Colors;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl : UserControl
    {
        // ==================== 支付方式 ====================
        private async Task LoadPaymentMethods()
        {
            // Any exception escaping the steps below ends the method silently at the empty catch.
            // The screen is then left with whatever buttons and flags were built up to that point.
            try
            {
                // The flag dictionaries are emptied before reloading so codes from an earlier load
                // do not linger. A code missing from _payMethodEnabled counts as enabled, not
                // disabled.
                _payMethodEnabled.Clear();
                _payMethodAutoMax.Clear();
                _payMethodHighlight.Clear();

                if (OfflineMode.IsOffline)
                {
                    // Offline rows carry only a status, so a missing status means enabled, and
                    // auto-max and highlight are forced off for every offline code.
                    _paymentMethods = OfflineStore.GetPaymentMethods()
                        .Select(x => (JToken)x).ToList();
                    foreach (JToken pm in _paymentMethods)
                    {
                        var code = pm.Value<string>("code") ?? "";
                        if (!string.IsNullOrEmpty(code))
                        {
                            _payMethodEnabled[code] = (pm.Value<int?>("status") ?? 1) != 0;
                            _payMethodAutoMax[code] = false;
                            _payMethodHighlight[code] = false;
                        }
                    }
                }
                else
                {
                    await PaymentMethodNames.RefreshAsync();
                    try
                    {
                        // The balance-pay discount has its own try and a 10-second timeout, so a
                        // failure here does not stop the payment list from loading. When success
                        // is not true, the previous mode and value stay as they were.
                        var bal = JObject.Parse(await ApiHelper.GetAsync("/api/member/balance-pay-discount", 10000));
                        if (bal.Value<bool?>("success") == true)
                        {
                            var bd = bal["data"] as JObject;
                            if (bd != null)
                            {
                                // A missing mode falls back to "none" and a missing value to 0.
                                _balanceDiscountMode = bd.Value<string>("mode") ?? "none";
                                _balanceDiscountValue = bd.Value<double?>("value") ?? 0;
                            }
                        }
                    }
                    catch { }
                    // Invalid JSON here throws into the outer catch. By then the flag dictionaries
                    // are already cleared, but the panel still shows the old buttons. A missing or
                    // non-array data field just gives an empty list.
                    var jwt = JObject.Parse(await ApiHelper.GetAsync($"/api/payment-methods?storeId={CurrentSession.StoreId}&userId={CurrentSession.UserId}", 10000));
                    var arr = jwt["data"] as JArray ?? new JArray();
                    _paymentMethods = arr.ToList();
                    foreach (JToken pm in _paymentMethods)
                    {
                        var code = pm.Value<string>("code") ?? "";
                        if (string.IsNullOrEmpty(code)) continue;
                        // An explicit enabled boolean wins, and otherwise a nonzero status means
                        // enabled. For example, {"status":0} is disabled,
                        // {"enabled":true,"status":0} is enabled, and a row with neither field is
                        // enabled.
                        _payMethodEnabled[code] = pm.Value<bool?>("enabled")
                            ?? ((pm.Value<int?>("status") ?? 1) != 0);
                        _payMethodAutoMax[code] = pm.Value<bool?>("autoMax") ?? false;
                        _payMethodHighlight[code] = pm.Value<bool?>("highlight") ?? false;
                    }
                    try
                    {
                        // The effective peripheral settings set the special_balance flags and
                        // override any special_balance row from the list above. A missing enabled
                        // key leaves it on, because of FlagValue's true fallback.
                        var pj = JObject.Parse(await ApiHelper.GetAsync($"/api/peripheral/effective?userId={CurrentSession.UserId}&storeId={CurrentSession.StoreId}"));
                        var pd = pj["data"] as JObject;
                        if (pd != null)
                        {
                            _payMethodEnabled["special_balance"] = FlagValue(pd["pm_special_balance_enabled"], true);
                            _payMethodAutoMax["special_balance"] = FlagValue(pd["pm_special_balance_auto_max"]);
                            _payMethodHighlight["special_balance"] = FlagValue(pd["pm_special_balance_highlight"]);
                        }
                    }
                    catch { }
                }
                // The synthetic "scan" code is enabled if any of the three channel codes is
                // enabled, and highlighted if any is highlighted. For example, if yeepay is
                // disabled and sxf is enabled, scan is enabled.
                bool scanAny = false, scanHl = false;
                foreach (var pc in new[] { "yeepay", "sxf", "lakala" })
                {
                    if (_payMethodEnabled.TryGetValue(pc, out var en) && en) scanAny = true;
                    if (_payMethodHighlight.TryGetValue(pc, out var hl2) && hl2) scanHl = true;
                }
                _payMethodEnabled["scan"] = scanAny;
                _payMethodHighlight["scan"] = scanHl;

                // The panel is rebuilt from scratch on each load.
                PayMethodPanel.Children.Clear();
                bool first = true;
                var scanAdded = false;
                // This records the codes rendered from the main list so the stored-value balance
                // block further down can avoid adding a second "balance" button.
                var addedPayCodes = new System.Collections.Generic.HashSet<string>();

                foreach (JToken pm in _paymentMethods)
                {
                    var name = pm.Value<string>("name") ?? "";
                    var code = pm.Value<string>("code") ?? "";
                    if (code == "points") continue; // 积分抵扣是特殊按钮，不在此列表渲染

                    // Codes that OfflineMode blocks offline are left out only while offline.
                    if (OfflineMode.IsOffline && OfflineMode.IsPayMethodBlockedOffline(code)) continue;

                    // Every scan-channel code collapses into one "扫码付款" button with code "scan".
                    // The first matching row creates it and later ones are skipped. The check uses
                    // the combined scan flag rather than that row's own channel flag.
                    if (PaymentMethodNames.IsScanPayCode(code))
                    {
                        if (scanAdded || !IsPayMethodEnabled("scan")) continue;
                        scanAdded = true;
                        name = "扫码付款";
                        code = "scan";
                    }
                    else if (!IsPayMethodEnabled(code))
                        continue;

                    // The button Tag holds the method code, so PayMethod_Click and the balance
                    // lookup below can tell the buttons apart.
                    var btn = new Button
                    {
                        Content = BuildPayMethodButtonContent(code, name, first),
                        Tag = code,
                        Width = 160, Height = 56,
                        Margin = new Thickness(5, 0, 5, 12),
                        Cursor = Cursors.Hand
                    };
                    btn.Template = CreateCheckoutBtnTemplate();
                    btn.Click += PayMethod_Click;
                    btn.ToolTip = GetPayMethodToolTip(code, name);
                    // The first rendered button becomes the selected method and takes the accent
                    // look. A highlight flag is not applied to it.
                    if (first)
                    {
                        _selectedPayMethod = code;
                        btn.Background = ThemeBrush("Accent");
                        btn.Foreground = WpfBrushes.White;
                        btn.Tag = code;
                        first = false;
                    }
                    else if (IsPayMethodHighlighted(code))
                    {
                        ApplyPayMethodHighlightLook(btn);
                    }
                    else
                    {
                        btn.Background = ThemeBrush("CardBg");
                        btn.Foreground = ThemeBrush("TextPrimary");
                        btn.BorderBrush = ThemeBrush("Border");
                        btn.BorderThickness = new Thickness(1);
                    }
                    // The code recorded here is "scan" for the merged scan button, not the channel
                    // code.
                    addedPayCodes.Add(code);
                    PayMethodPanel.Children.Add(btn);
                }

                // 获取扫码付款配置（未解析到渠道时默认易宝）
                try
                {
                    // Offline, the channel comes from the locally loaded scan-pay config. If
                    // nothing loads, the channel falls back to "yeepay" and configured is false.
                    if (OfflineMode.IsOffline)
                    {
                        var loaded = OfflineSyncService.LoadScanPayConfigIntoLocalService();
                        _resolvedScanPayChannel = loaded
                            ? ScanPayLocalService.Channel
                            : "yeepay";
                        _scanPayConfigured = loaded;
                    }
                    else
                    {
                        var resolveResp = JObject.Parse(await ApiHelper.GetAsync(
                            $"/api/scan-pay/resolve?storeId={CurrentSession.StoreId}", 10000));
                        // When success is false, or the request throws, the previously resolved
                        // channel and configured flag are kept.
                        if (resolveResp.Value<bool>("success"))
                        {
                            _resolvedScanPayChannel = resolveResp.Value<string>("channel") ?? "yeepay";
                            _scanPayConfigured = resolveResp.Value<bool>("configured");
                            ScanPayLocalService.ApplyResolve(resolveResp);
                        }
                    }
                }
                catch { }
                // _yeepayConfigured takes the combined scan-pay flag even when the resolved
                // channel is not yeepay.
                _yeepayConfigured = _scanPayConfigured; // 向后兼容

                // 积分抵扣按钮（仅会员有积分且未禁用时）
                if (!OfflineMode.IsOffline && _memberId != null && _memberPoints > 0 && _memberPointsToYuan > 0
                    && IsPayMethodEnabled("points"))
                {
                    // The maximum deduction is points divided by the points-per-yuan rate. For
                    // example, 500 points at 100 per yuan gives ￥5.00. The rate > 0 check above
                    // prevents division by zero.
                    var pointsBalance = _memberPoints / _memberPointsToYuan;
                    // The member-only buttons are added after the main list. They are never the
                    // first button, so none of them is preselected.
                    var pointsBtn = new Button
                    {
                        Content = BuildPayMethodButtonContent("points", "积分抵扣", false),
                        Tag = "points",
                        Width = 160, Height = 56,
                        Margin = new Thickness(5, 0, 5, 12),
                        Cursor = Cursors.Hand,
                        Background = ThemeBrush("CardBg"),
                        Foreground = ThemeBrush("TextPrimary"),
                        BorderBrush = ThemeBrush("Border"),
                        BorderThickness = new Thickness(1)
                    };
                    pointsBtn.Template = CreateCheckoutBtnTemplate();
                    pointsBtn.Click += PayMethod_Click;
                    pointsBtn.ToolTip = $"可用{_memberPoints:F0}积分，最多抵扣￥{pointsBalance:F2}";
                    if (IsPayMethodHighlighted("points"))
                        ApplyPayMethodHighlightLook(pointsBtn);
                    PayMethodPanel.Children.Add(pointsBtn);
                }

                // 专项余额按钮（仅会员有专项余额且未禁用时）
                if (!OfflineMode.IsOffline && _memberId != null && _memberSpecialBalance > 0 && IsPayMethodEnabled("special_balance"))
                {
                    // The special-balance button shows only for a member with a positive special
                    // balance, and only when the special_balance flag is not off.
                    var sbBtn = new Button
                    {
                        Content = BuildPayMethodButtonContent("special_balance", "专项余额", false),
                        Tag = "special_balance",
                        Width = 160, Height = 56,
                        Margin = new Thickness(5, 0, 5, 12),
                        Cursor = Cursors.Hand,
                        Background = ThemeBrush("CardBg"),
                        Foreground = ThemeBrush("TextPrimary"),
                        BorderBrush = ThemeBrush("Border"),
                        BorderThickness = new Thickness(1)
                    };
                    sbBtn.Template = CreateCheckoutBtnTemplate();
                    sbBtn.Click += PayMethod_Click;
                    sbBtn.ToolTip = $"专项余额：￥{_memberSpecialBalance:F2}（仅限购买指定类别商品）";
                    if (IsPayMethodHighlighted("special_balance"))
                        ApplyPayMethodHighlightLook(sbBtn);
                    PayMethodPanel.Children.Add(sbBtn);
                }

                // 储值余额按钮（会员有余额且未禁用时，作为特殊按钮；若后台已启用则在主列表去重）
                if (!OfflineMode.IsOffline && _memberId != null && _memberBalance > 0 && IsPayMethodEnabled("balance"))
                {
                    // If the main list already rendered a "balance" button, only its tooltip is
                    // updated, so the member's balance shows without adding a second button.
                    if (addedPayCodes.Contains("balance"))
                    {
                        // The existing button is found by its string Tag. The loop stops at the
                        // first match.
                        foreach (var child in PayMethodPanel.Children)
                        {
                            if (child is Button tb && tb.Tag as string == "balance")
                            {
                                tb.ToolTip = $"储值余额：￥{_memberBalance:F2}（余额需足够支付整单）";
                                break;
                            }
                        }
                    }
                    else
                    {
                        var balBtn = new Button
                        {
                            Content = BuildPayMethodButtonContent("balance", "储值余额", false),
                            Tag = "balance",
                            Width = 160, Height = 56,
                            Margin = new Thickness(5, 0, 5, 12),
                            Cursor = Cursors.Hand,
                            Background = ThemeBrush("CardBg"),
                            Foreground = ThemeBrush("TextPrimary"),
                            BorderBrush = ThemeBrush("Border"),
                            BorderThickness = new Thickness(1)
                        };
                        balBtn.Template = CreateCheckoutBtnTemplate();
                        balBtn.Click += PayMethod_Click;
                        balBtn.ToolTip = $"储值余额：￥{_memberBalance:F2}（余额需足够支付整单）";
                        if (IsPayMethodHighlighted("balance"))
                            ApplyPayMethodHighlightLook(balBtn);
                        PayMethodPanel.Children.Add(balBtn);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns a loosely typed setting into a bool. Only "1" or "true" (in any case) give true,
        /// so "0", "yes" or "2" give false. Null, a JSON null or an empty string give the fallback.
        /// A JSON boolean true prints as "True" and so also counts as true.
        /// </summary>
        private static bool FlagValue(JToken? token, bool fallback = false)
        {
            if (token == null || token.Type == JTokenType.Null) return fallback;
            var s = token.ToString();
            if (s.Length == 0) return fallback;
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null or empty code, or a code with no entry, counts as enabled. Only an explicit false
        /// turns a method off.
        /// </summary>
        private bool IsPayMethodEnabled(string? code)
        {
            if (string.IsNullOrEmpty(code)) return true;
            return !_payMethodEnabled.TryGetValue(code, out var on) || on;
        }

        /// <summary>
        /// Unlike IsPayMethodEnabled, a missing code here means false.
        /// </summary>
        private bool IsAutoMaxPay(string? code)
            => !string.IsNullOrEmpty(code) && _payMethodAutoMax.TryGetValue(code, out var v) && v;

        private bool IsPayMethodHighlighted(string? code)
            => !string.IsNullOrEmpty(code) && _payMethodHighlight.TryGetValue(code, out var v) && v;

        /// <summary>
        /// The highlight look uses a 2-pixel border, against 1 pixel for normal buttons, plus the
        /// highlight brushes.
        /// </summary>
        private void ApplyPayMethodHighlightLook(Button btn)
        {
            btn.Background = PayMethodHighlightBg;
            btn.Foreground = PayMethodHighlightFg;
            btn.BorderBrush = PayMethodHighlightBorder;
            btn.BorderThickness = new Thickness(2);
        }

        // ==================== 专项余额类别设置 ====================
        private async Task LoadSpecialBalanceSettingsAsync()
        {
            // Any failure, including a bad response, resets the category set to empty and marks
            // special balance as not configured.
            try
            {
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/special-balance-settings"));
                HashSet<int> ids = new HashSet<int>();
                if (resp.Value<bool>("success"))
                {
                    var data = resp["data"] as JObject;
                    if (data != null)
                    {
                        var arr = data["categoryIds"] as JArray;
                        // Only integer tokens are taken, so a string such as "5" is ignored, and
                        // duplicate ids collapse in the set.
                        if (arr != null)
                            foreach (var id in arr)
                                if (id.Type == JTokenType.Integer) ids.Add(id.Value<int>());
                    }
                }
                _specialBalanceCategoryIds = ids;
                // Special balance counts as configured only when at least one category id was
                // read.
                _specialBalanceConfigured = ids.Count > 0;
            }
            catch { _specialBalanceCategoryIds = new HashSet<int>(); _specialBalanceConfigured = false; }
        }

        /// <summary>
        /// Returns false with "未配置" when no categories are configured. Otherwise it returns false
        /// with the name of the first cart item whose category is outside the set. An empty cart
        /// with a configured set returns true.
        /// </summary>
        private bool IsCartAllowedForSpecialBalance(out string badProductName)
        {
            badProductName = "";
            if (!_specialBalanceConfigured) { badProductName = "未配置"; return false; }
            foreach (var item in _cartItems)
            {
                if (!_specialBalanceCategoryIds.Contains(item.CategoryId))
                {
                    badProductName = item.Name;
                    return false;
                }
            }
            return true;
        }

        /// <summary>离线兜底：用当前门店专属价覆盖商品零售价（套餐除外）。</summary>
        private static void ApplyOfflineStorePrices(JArray? prodArr, int storeId)
        {
            // Nothing changes for a null or empty array, for a storeId of 0 or less, or when the
            // store has no price entries.
            if (prodArr == null || prodArr.Count == 0 || storeId <= 0) return;
            try
            {
                var map = OfflineStore.GetStorePriceMap(storeId);
                if (map.Count == 0) return;
                foreach (var pt in prodArr)
                {
                    if (!(pt is JObject p)) continue;
                    if (ApiHelper.SafeGetInt(p, "package_id") > 0) continue;
                    // The snake_case product_id is tried first, and camelCase productId only when
                    // the first gives 0 or less.
                    var pid = ApiHelper.SafeGetInt(p, "product_id");
                    if (pid <= 0) pid = ApiHelper.SafeGetInt(p, "productId");
                    if (pid <= 0 || !map.TryGetValue(pid, out var rp)) continue;
                    // Both retail_price and price are overwritten in place on the JObject. For
                    // example, a product with id 12 and a map entry 12→9.9 ends with both fields
                    // at 9.9.
                    p["retail_price"] = rp;
                    p["price"] = rp;
                }
            }
            catch { }
        }

        /// <summary>
        /// Categories and products must load before rendering, and failures there reach the outer
        /// catch and show in DiagInfo. The weigh prefix and scale steps are each capped at 3
        /// seconds of waiting.
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                bool isOffline = OfflineMode.IsOffline;
                JArray catArr, prodArr;
                if (isOffline)
                {
                    // Offline rows are wrapped in fresh JArrays so the same merge path as the
                    // online data can be used, and store-specific prices are applied first.
                    catArr = new JArray(OfflineStore.GetCategories().Select(x => (JToken)x).ToArray());
                    prodArr = new JArray(OfflineStore.GetProducts().Select(x => (JToken)x).ToArray());
                    ApplyOfflineStorePrices(prodArr, CurrentSession.StoreId);
                }
                else
                {
                    // Categories use a 10-second timeout and products a 15-second one. Invalid
                    // JSON from either goes to the outer catch.
                    var catResp = JObject.Parse(await ApiHelper.GetAsync("/api/categories", 10000));
                    catArr = catResp["data"] as JArray ?? new JArray();
                    // 获取门店在售商品（第1页，最多500条）
                    var prodResp = JObject.Parse(await ApiHelper.GetAsync($"/api/store-prices?storeId={CurrentSession.StoreId}&page=1&pageSize=500", 15000));
                    prodArr = prodResp["data"] as JArray ?? new JArray();
                }

                // A ParentId of null or 0 marks a top-level category, as RenderTopCategories uses
                // it.
                _allCategories.Clear();
                foreach (JToken c in catArr)
                    _allCategories.Add(new CategoryNode
                    {
                        Id = ApiHelper.SafeGetInt(c, "id"),
                        Name = c.Value<string>("name") ?? "",
                        ParentId = c.Value<int?>("parentId")
                    });

                try
                {
                    if (!isOffline)
                    {
                        // The heat cache is filled only online, and its failure does not stop
                        // loading.
                        await ProductHeatCache.EnsureAsync(30);
                    }
                }
                catch { }

                // Products are cleared and then refilled by MergeStorePriceRows from the rows
                // fetched above.
                _allProducts.Clear();
                MergeStorePriceRows(prodArr);

                // Rendering the top bar and then selecting null leaves "全部" active and starts the
                // first product render.
                RenderTopCategories();
                SelectTopCategory(null);

                if (!isOffline)
                {
                    // Spec groups are loaded only online.
                    await LoadSpecGroupsAsync();
                }

                // 加载称重条码配置
                try
                {
                    // Offline, the throw jumps straight to the empty catch, so the existing prefix
                    // stays unchanged.
                    if (isOffline) throw new Exception("离线模式跳过称重配置");
                    var weighTask = ApiHelper.GetAsync(
                        $"/api/weigh-config?storeId={CurrentSession.StoreId}",
                        10000);
                    // The request may run up to 10 seconds, but only 3 are waited. On timeout the
                    // prefix is left as it was and the request keeps running unobserved.
                    if (await Task.WhenAny(weighTask, Task.Delay(3000)) == weighTask)
                    {
                        var wcResp = JObject.Parse(await weighTask);
                        // The top-level "prefix" is preferred, then data.weighBarcodePrefix, then
                        // data.prefix (the key the weigh-config page saves and reads). An
                        // empty value never clears an existing prefix.
                        var weighPrefix = wcResp.Value<string>("prefix");
                        if (string.IsNullOrEmpty(weighPrefix))
                            weighPrefix = wcResp["data"]?.Value<string>("weighBarcodePrefix") ?? wcResp["data"]?.Value<string>("prefix");
                        if (!string.IsNullOrEmpty(weighPrefix))
                            _weighBarcodePrefix = weighPrefix;
                    }
                }
                catch {}

                // 电子秤初始化不阻塞商品加载（3s 超时）
                try
                {
                    // Scale setup gets at most 3 seconds. If it is slower, loading goes on while
                    // it keeps running, and its later outcome is not observed here.
                    var scaleTask = InitScaleAsync();
                    await Task.WhenAny(scaleTask, Task.Delay(3000));
                }
                catch {}
            }
            catch (Exception ex)
            {
                try
                {
                    // Only failures that escape the inner handlers reach this point, such as a
                    // failed category or product fetch. The message is shown in the DiagInfo text
                    // block, found by name.
                    var diag = this.FindName("DiagInfo") as TextBlock;
                    if (diag != null) { diag.Text = "加载异常: " + ex.Message; diag.Visibility = Visibility.Visible; }
                }
                catch { }
            }
        }

        /// <summary>
        /// The "全部" button has no Tag. SelectTopCategory relies on this to tell it apart from the
        /// category buttons, whose Tag is an int.
        /// </summary>
        private void RenderTopCategories()
        {
            TopCategoryPanel.Children.Clear();
            // System parameters are loaded before the hidden category ids are read.
            SystemParamControl.EnsureLoaded();
            var hidden = GetEffectiveHiddenCategoryIds();

            var allBtn = CreateCategoryButton("全部", _selectedTopCategoryId == null, true);
            allBtn.Click += (s, e) => SelectTopCategory(null);
            TopCategoryPanel.Children.Add(allBtn);

            // Top-level categories whose id is in the hidden set are left out.
            foreach (var cat in _allCategories.Where(c => c.ParentId == null || c.ParentId == 0))
            {
                if (hidden.Contains(cat.Id)) continue;
                var btn = CreateCategoryButton(cat.Name, _selectedTopCategoryId == cat.Id, true);
                btn.Tag = cat.Id;
                // The lambda uses the cat of its own iteration, so each button selects its own
                // category.
                btn.Click += (s, e) => SelectTopCategory(cat.Id);
                TopCategoryPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Clears any search text and resets the subcategory, then restyles the top bar, rebuilds
        /// the subcategory bar, re-renders products and asks for that category's products.
        /// </summary>
        private void SelectTopCategory(int? categoryId)
        {
            if (SearchBox != null && !string.IsNullOrEmpty(SearchBox.Text)) SearchBox.Text = "";
            _selectedTopCategoryId = categoryId;
            _selectedSubCategoryId = null;

            // 更新一级分类按钮高亮
            foreach (var child in TopCategoryPanel.Children)
            {
                if (child is Button btn)
                {
                    // The active button is the Tag-less "全部" when categoryId is null, or otherwise
                    // the button whose int Tag equals categoryId.
                    bool isActive = categoryId == null && btn.Tag == null
                        || categoryId != null && btn.Tag is int tid && tid == categoryId;
                    // The active button is filled blue with bold white text and no border.
                    // Inactive buttons get a 1.5-pixel blue border on the card background.
                    btn.Background = isActive ? new WpfSolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6")) : ThemeBrush("CardBg");
                    btn.Foreground = isActive ? WpfBrushes.White : new WpfSolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"));
                    btn.BorderBrush = new WpfSolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"));
                    btn.BorderThickness = new Thickness(isActive ? 0 : 1.5);
                    btn.FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal;
                }
            }

            // 加载下级分类
            SubCategoryPanel.Children.Clear();
            // The subcategory bar is filled only when a top category is chosen and it has at least
            // one visible child. Otherwise it stays empty.
            if (categoryId != null)
            {
                var hidden = GetEffectiveHiddenCategoryIds();
                var subs = _allCategories.Where(c => c.ParentId == categoryId && !hidden.Contains(c.Id)).ToList();
                if (subs.Count > 0)
                {
                    // The subcategory "全部" starts active because _selectedSubCategoryId was just
                    // set to null, and like the top-level one it has no Tag.
                    var allBtn = CreateCategoryButton("全部", _selectedSubCategoryId == null, false);
                    allBtn.Click += (s, e) => SelectSubCategory(null);
                    SubCategoryPanel.Children.Add(allBtn);

                    foreach (var cat in subs)
                    {
                        var btn = CreateCategoryButton(cat.Name, false, false);
                        btn.Tag = cat.Id;
                        btn.Click += (s, e) => SelectSubCategory(cat.Id);
                        SubCategoryPanel.Children.Add(btn);
                    }
                }
            }

            // Products are re-rendered from the data already held, and then
            // LoadCategoryProductsAsync is called without awaiting.
            UpdateTouchSearchUi();
            RenderProducts();
            LoadCategoryProductsAsync(categoryId);
        }

        /// <summary>
        /// Keeps the top category, clears the search text, and restyles only the subcategory
        /// buttons, using purple in place of blue.
        /// </summary>
        private void SelectSubCategory(int? categoryId)
        {
            if (SearchBox != null && !string.IsNullOrEmpty(SearchBox.Text)) SearchBox.Text = "";
            _selectedSubCategoryId = categoryId;

            // 更新下级分类按钮高亮
            foreach (var child in SubCategoryPanel.Children)
            {
                if (child is Button btn)
                {
                    // The match rule is the same as the top bar's: a null id selects the Tag-less
                    // "全部", and otherwise the int Tag must equal the id.
                    bool isActive = categoryId == null && btn.Tag == null
                        || categoryId != null && btn.Tag is int tid && tid == categoryId;
                    btn.Background = isActive ? new WpfSolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED")) : ThemeBrush("CardBg");
                    btn.Foreground = isActive ? WpfBrushes.White : new WpfSolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED"));
                    btn.BorderBrush = new WpfSolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED"));
                    btn.BorderThickness = new Thickness(isActive ? 0 : 1.5);
                    btn.FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal;
                }
            }

            UpdateTouchSearchUi();
            RenderProducts();
            // Both the current top category and the chosen subcategory are passed in, with null
            // meaning all subcategories of that top category.
            LoadCategoryProductsAsync(_selectedTopCategoryId, categoryId);
        }
    }
}
