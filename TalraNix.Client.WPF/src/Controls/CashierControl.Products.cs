/*
 * Loads the cashier's product catalogue from the store-prices endpoint, merges it into the shared
 * _allProducts list, and draws it as pages of clickable product cards. RenderProducts filters that
 * list by hidden categories, weigh-only scope, and either the search keyword or the category and
 * touch filters. It then sorts the result, collapses multi-spec SKUs into group cards, and hands
 * it to RenderProductPage, which draws the current page and starts filling in stock.
 * LoadCategoryProductsAsync and LoadSpecGroupsAsync change the data from the network and re-render
 * afterwards. A sequence counter drops category responses that a newer request has replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Shared.Models;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CashierControl : UserControl
    {
        #region 分类 / 商品加载

        /// <summary>将 store-prices 行合并到 _allProducts（已有则更新，没有则新增）</summary>
        private int MergeStorePriceRows(JArray rows)
        {
            // Returns how many products were newly added; updated products are not counted. Null
            // or empty input adds nothing.
            if (rows == null || rows.Count == 0) return 0;
            int added = 0;
            foreach (var r in rows)
            {
                // Package rows are skipped, so packages never enter _allProducts through this
                // merge.
                if (r.Value<int?>("is_package") == 1) continue;
                int pid = ApiHelper.SafeGetInt(r, "product_id", 0);
                // Id is the merge key, so rows with a missing or non-positive product_id are
                // dropped.
                if (pid <= 0) continue;

                // This is a linear search per row, so merging 500 rows into 5,000 loaded products
                // can take up to 2.5 million comparisons.
                var existing = _allProducts.FirstOrDefault(x => x.Id == pid);
                if (existing != null)
                {
                    // An update refreshes price, code, category and brand names, spec, member
                    // prices, shelf state and extra price slots. It leaves Name, CategoryId,
                    // Stock, barcode, unit, mnemonic and pricing type unchanged.
                    existing.Price = ApiHelper.SafeGetDecimal(r, "retail_price");
                    // Unlike the other text fields, which are blanked when the row lacks them, the
                    // product code falls back to the current code before falling back to empty.
                    existing.ProductCode = r.Value<string>("product_code") ?? existing.ProductCode ?? "";
                    existing.CategoryName = r.Value<string>("category_name") ?? "";
                    existing.BrandName = r.Value<string>("brand_name") ?? "";
                    existing.Spec = r.Value<string>("spec") ?? "";
                    existing.MemberPrice1 = r.Value<decimal?>("memberPrice1") ?? 0;
                    existing.MemberPrice2 = r.Value<decimal?>("memberPrice2") ?? 0;
                    existing.MemberPrice3 = r.Value<decimal?>("memberPrice3") ?? 0;
                    // A missing on_shelf counts as on shelf; only an explicit 0 marks the product
                    // as off shelf.
                    existing.IsOffShelf = (r.Value<int?>("on_shelf") ?? 1) == 0;
                    // Each extra price slot is read from the row under its own key and defaults to
                    // 0 when absent.
                    foreach (var slot in PriceSlotList.Extra)
                        existing.ExtraPrices[slot.Key] = r.Value<decimal?>(slot.Key) ?? 0;
                }
                else
                {
                    // New products take PricingType from the camelCase key, then the snake_case
                    // key, and default to 1 when both are absent.
                    var p = new ProductItem
                    {
                        Id = pid,
                        Name = r.Value<string>("name") ?? "",
                        Price = ApiHelper.SafeGetDecimal(r, "retail_price"),
                        CategoryId = ApiHelper.SafeGetInt(r, "category_id"),
                        Stock = r.Value<decimal?>("stock") ?? 0,
                        MnemonicCode = r.Value<string>("mnemonic_code") ?? "",
                        ProductCode = r.Value<string>("product_code") ?? "",
                        CategoryName = r.Value<string>("category_name") ?? "",
                        BrandName = r.Value<string>("brand_name") ?? "",
                        Spec = r.Value<string>("spec") ?? "",
                        Barcode = r.Value<string>("barcode") ?? "",
                        Unit = r.Value<string>("unit") ?? "",
                        PricingType = r.Value<int?>("pricingType")
                            ?? r.Value<int?>("pricing_type")
                            ?? 1,
                        MemberPrice1 = r.Value<decimal?>("memberPrice1") ?? 0,
                        MemberPrice2 = r.Value<decimal?>("memberPrice2") ?? 0,
                        MemberPrice3 = r.Value<decimal?>("memberPrice3") ?? 0,
                        IsOffShelf = (r.Value<int?>("on_shelf") ?? 1) == 0
                    };
                    foreach (var slot in PriceSlotList.Extra)
                        p.ExtraPrices[slot.Key] = r.Value<decimal?>(slot.Key) ?? 0;
                    _allProducts.Add(p);
                    // Only this branch counts, so a page that only updates existing products does
                    // not trigger a re-render.
                    added++;
                }
            }
            return added;
        }

        /// <summary>
        /// 按分类请求联网门店价格（categoryIds 含子类 / 二级分类），合并后刷新当前列表
        /// </summary>
        private async Task LoadCategoryProductsAsync(int? topId, int? subId = null)
        {
            // Offline mode fetches nothing and leaves the current list as it is.
            if (OfflineMode.IsOffline) return;

            // The sub category wins over the top category when both are given.
            int? root = subId ?? topId;
            // With no category selected, the unfiltered load is skipped once 500 or more products
            // are loaded. For example, 600 products return here, while 300 products fetch one
            // page.
            if (!root.HasValue && _allProducts.Count >= 500) return;

            // Each call bumps _categoryLoadSeq. A call whose seq no longer matches after an await
            // stops, so only the latest request merges and renders.
            var seq = ++_categoryLoadSeq;
            try
            {
                // Holds the chosen category plus all its descendants. It stays empty with no
                // category, so the request has no categoryIds filter.
                var ids = new List<int>();
                if (root.HasValue)
                {
                    ids.Add(root.Value);
                    ids.AddRange(GetDescendantCategoryIds(root.Value));
                }

                int totalAdded = 0;
                // At most five pages of 500 rows are fetched, so one call reads up to 2,500 rows.
                for (int page = 1; page <= 5; page++)
                {
                    var url = $"/api/store-prices?storeId={CurrentSession.StoreId}&page={page}&pageSize=500";
                    if (ids.Count > 0)
                        url += "&categoryIds=" + string.Join(",", ids);

                    var respStr = await ApiHelper.GetAsync(url, 20000);
                    // The check runs right after the network await and before parsing, so a stale
                    // response never touches _allProducts.
                    if (seq != _categoryLoadSeq) return;

                    var resp = JObject.Parse(respStr);
                    var rows = resp["data"] as JArray;
                    // A missing or empty data array ends paging.
                    if (rows == null || rows.Count == 0) break;

                    totalAdded += MergeStorePriceRows(rows);
                    var total = resp.Value<int?>("total") ?? 0;
                    // Unfiltered loads stop after the first page. Category loads continue until
                    // page × 500 reaches total: a total of 1,200 fetches pages 1–3, and a missing
                    // total counts as 0 and stops after page 1.
                    if (!root.HasValue || page * 500 >= total) break;
                }

                // resetPage is false, so the cashier stays on the current page, which
                // RenderProductPage clamps if it no longer exists.
                if (seq == _categoryLoadSeq && totalAdded > 0)
                    RenderProducts(false);
            }
            catch { }
        }

        /// <summary>
        /// Builds one category tab button. Top and sub levels differ in height, font size and
        /// accent color. Selected buttons get a filled accent background, white text, no border and
        /// bold weight; unselected ones get the card background, accent text and a 1.5 border.
        /// FindResource throws if RoundedButton cannot be resolved.
        /// </summary>
        private Button CreateCategoryButton(string text, bool isSelected, bool isTop)
        {
            var btn = new Button
            {
                Content = text,
                Height = isTop ? 34 : 30,
                FontSize = isTop ? 14 : 13,
                Margin = new Thickness(4, 2, 4, 2),
                Padding = new Thickness(16, 0, 16, 0),
                Cursor = Cursors.Hand,
                Style = (Style)FindResource("RoundedButton")
            };
            // Both branches set the same properties and differ only in the accent color.
            if (isTop)
            {
                btn.Background = isSelected ? new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6")) : ThemeBrush("CardBg");
                btn.Foreground = isSelected ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"));
                btn.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"));
                btn.BorderThickness = isSelected ? new Thickness(0) : new Thickness(1.5);
                btn.FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal;
            }
            else
            {
                btn.Background = isSelected ? new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED")) : ThemeBrush("CardBg");
                btn.Foreground = isSelected ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED"));
                btn.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED"));
                btn.BorderThickness = isSelected ? new Thickness(0) : new Thickness(1.5);
                btn.FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal;
            }
            return btn;
        }

        /// <summary>
        /// Rebuilds _filteredProducts from _allProducts and redraws. Passing false keeps the
        /// current page number, which RenderProductPage later clamps into range.
        /// </summary>
        private void RenderProducts(bool resetPage = true)
        {
            ProductPanel.Children.Clear();
            SystemParamControl.EnsureLoaded();
            var hiddenIds = GetEffectiveHiddenCategoryIds();

            // Hidden categories and their descendants are excluded in every mode, including
            // keyword search.
            IEnumerable<ProductItem> list = _allProducts.Where(p => !hiddenIds.Contains(p.CategoryId));
            // The weigh_only scope keeps only products with PricingType 2.
            if (SystemParamControl.ProductScope == "weigh_only")
                list = list.Where(p => p.PricingType == 2);
            // A search keyword bypasses the category and touch filters and also keeps off-shelf
            // products. Without one, off-shelf products are hidden and the category filters apply.
            if (!string.IsNullOrWhiteSpace(_searchKeyword))
                list = list.Where(p => MatchProductBySearchSettings(p, _searchKeyword));
            else
            {
                list = list.Where(p => !p.IsOffShelf);
                if (_selectedTopCategoryId.HasValue)
                {
                    // The top and sub filters stack as an intersection, and each one accepts the
                    // category itself or any of its descendants.
                    var descendantIds = GetDescendantCategoryIds(_selectedTopCategoryId.Value);
                    descendantIds.Add(_selectedTopCategoryId.Value);
                    list = list.Where(p => descendantIds.Contains(p.CategoryId));
                }
                if (_selectedSubCategoryId.HasValue)
                {
                    var subDescendantIds = GetDescendantCategoryIds(_selectedSubCategoryId.Value);
                    subDescendantIds.Add(_selectedSubCategoryId.Value);
                    list = list.Where(p => subDescendantIds.Contains(p.CategoryId));
                }
                // The touch keyword narrows the category selection further, using the same field
                // and mode rules as search.
                if (!string.IsNullOrWhiteSpace(_touchKeyword))
                    list = list.Where(p => MatchProductBySearchSettings(p, _touchKeyword));
            }
            // Either keyword forces heat ordering in SortProductsForCashier.
            bool isSearching = !string.IsNullOrWhiteSpace(_searchKeyword) || !string.IsNullOrWhiteSpace(_touchKeyword);
            _filteredProducts = SortProductsForCashier(list.ToList(), isSearching);
            // Collapsing runs after sorting, so each group card appears at the sorted position of
            // its first member.
            _filteredProducts = CollapseSpecGroupCards(_filteredProducts);
            if (resetPage) _productPage = 1;

            // 先渲染商品卡片，不等待库存联网请求
            RenderProductPage();
        }

        /// <summary>加载商品规格分组（多规格 SKU 卡片折叠）</summary>
        private async Task LoadSpecGroupsAsync()
        {
            try
            {
                // The response's data array lists groups, and each group carries its own skus
                // array.
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/product-spec-groups/pos", 10000));
                var data = resp["data"] as JArray;
                var groups = new List<SpecGroupInfo>();
                if (data != null)
                {
                    foreach (var g in data)
                    {
                        var gInfo = new SpecGroupInfo
                        {
                            Id = g.Value<int?>("id") ?? 0,
                            Name = g.Value<string>("name") ?? ""
                        };
                        var skus = g["skus"] as JArray;
                        if (skus != null)
                        {
                            foreach (var s in skus)
                            {
                                gInfo.Skus.Add(new SpecSkuInfo
                                {
                                    Id = s.Value<int?>("id") ?? 0,
                                    Name = s.Value<string>("name") ?? "",
                                    Barcode = s.Value<string>("barcode") ?? "",
                                    SpecValues = s.Value<string>("specValues") ?? "",
                                    Price = s.Value<decimal?>("price") ?? 0,
                                    ShowSingle = s.Value<int?>("showSingle") ?? 0
                                });
                            }
                        }
                        // Only groups with a positive id and at least one SKU are kept.
                        if (gInfo.Id > 0 && gInfo.Skus.Count > 0)
                            groups.Add(gInfo);
                    }
                }
                // Replaces the previous group list wholesale; the catch below resets it to empty
                // on any failure.
                _specGroups = groups;

                // 回填到商品列表，方便搜索/筛选时判断
                var skuToGroup = new Dictionary<int, int>();
                // The maps are keyed by SKU id, which is matched against ProductItem.Id. A SKU
                // listed in two groups ends up with the later group.
                var skuToValues = new Dictionary<int, string>();
                var skuShowSingles = new Dictionary<int, bool>();
                foreach (var g in _specGroups)
                    foreach (var s in g.Skus)
                    {
                        skuToGroup[s.Id] = g.Id;
                        skuToValues[s.Id] = s.SpecValues ?? "";
                        skuShowSingles[s.Id] = s.ShowSingle == 1;
                    }
                // Only products whose id is a loaded SKU are updated; every other product keeps
                // its current spec fields.
                foreach (var p in _allProducts)
                    if (skuToGroup.TryGetValue(p.Id, out int gid))
                    {
                        p.SpecGroupId = gid;
                        p.SpecValues = skuToValues.TryGetValue(p.Id, out string sv) ? sv : "";
                        // SpecShowSingle is true only when the SKU's showSingle was exactly 1.
                        p.SpecShowSingle = skuShowSingles.TryGetValue(p.Id, out bool ss) && ss;
                    }

                // 规格分组加载后重新渲染（规格卡片替代子品列表）
                if (skuToGroup.Count > 0)
                    RenderProducts(true);
            }
            catch { _specGroups = new List<SpecGroupInfo>(); }
        }

        /// <summary>
        /// 把 SKU 子商品折叠为「规格分组卡片」。
        /// 按结果集首次出现顺序折叠（服务端已按 sort_order 返回，可保留搜索匹配度顺序）。
        /// showSingle=1 的 SKU 保留独立卡片显示。
        /// </summary>
        private List<ProductItem> CollapseSpecGroupCards(List<ProductItem> list)
        {
            // Null or empty input is returned as the same instance.
            if (list == null || list.Count == 0) return list;
            var result = new List<ProductItem>(list.Count + _specGroups.Count);
            var rendered = new HashSet<int>();
            foreach (var p in list)
            {
                // Products outside any group pass through unchanged.
                if (p.SpecGroupId <= 0)
                {
                    result.Add(p);
                    continue;
                }
                var group = _specGroups.FirstOrDefault(g => g.Id == p.SpecGroupId);
                // The product points to a group that is no longer loaded. Its SpecGroupId is reset
                // to 0 on the shared object, and it shows as a normal card.
                if (group == null)
                {
                    p.SpecGroupId = 0;
                    result.Add(p);
                    continue;
                }
                // HashSet.Add is true only the first time, so each group yields one card. For
                // example, SKUs 11 and 12 of group 3 produce a single card with Id -3 at SKU 11's
                // position.
                if (rendered.Add(group.Id))
                {
                    var card = new ProductItem
                    {
                        Id = -group.Id,           // 负数占位 ID，避免与真商品冲突
                        Name = group.Name,
                        Price = group.MinPrice,
                        SpecGroupId = group.Id,
                        IsSpecGroupCard = true
                    };
                    card.SetSpecCard(group.Name, group.MinPrice);
                    result.Add(card);
                }
                // SKUs marked showSingle keep their own card next to the group card; the others
                // are reachable only through the group card.
                if (p.SpecShowSingle) result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// 按品项后台「搜索键」顺序排序（mnemonic / code / stock / heat / sales / ProductOrder）；
        /// 有关键词时固定 heat；结果按 SortOrder → Id 稳定。
        /// </summary>
        private static List<ProductItem> SortProductsForCashier(List<ProductItem> list, bool searching)
        {
            // Searching always sorts by heat, whatever ProductOrder is set to.
            string order = searching ? "heat" : SystemParamControl.ProductOrder;

            // Text keys sort ascending and ignore case; stock, heat and sales sort descending. Any
            // other value yields null.
            IOrderedEnumerable<ProductItem> sorted = order switch
            {
                "code" => list.OrderBy(p => p.ProductCode ?? "", StringComparer.OrdinalIgnoreCase),
                "mnemonic" => list.OrderBy(p => p.MnemonicCode ?? "", StringComparer.OrdinalIgnoreCase),
                "stock" => list.OrderByDescending(p => p.Stock),
                "heat" => list.OrderByDescending(p => p.Heat),
                "sales" => list.OrderByDescending(p => p.Sales30),
                _ => null
            };

            // An unrecognised order returns the incoming list as is, without SortOrder or Id
            // tie-breaking.
            if (sorted == null) return list;
            // Ties fall back to SortOrder, then Id, so equal keys keep a deterministic order.
            return sorted.ThenBy(p => p.SortOrder).ThenBy(p => p.Id).ToList();
        }

        /// <summary>按品项后台设置的搜索范围与匹配方式匹配关键词</summary>
        private bool MatchProductBySearchSettings(ProductItem p, string keyword)
        {
            SystemParamControl.EnsureLoaded();
            var fields = SystemParamControl.SearchFields;
            bool exact = SystemParamControl.SearchMode == "exact";
            // The keyword is lowercased and split on spaces. Every token must hit at least one
            // enabled field, so "cola 330" can match a name containing cola and a barcode
            // containing 330.
            string[] tokens = (keyword ?? "").ToLowerInvariant()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank or all-space keyword matches nothing.
            if (tokens.Length == 0) return false;

            foreach (var token in tokens)
            {
                bool hit =
                    (fields.Contains("name") && HitKeyword(p.Name, token, exact)) ||
                    (fields.Contains("mnemonic") && HitKeyword(p.MnemonicCode, token, exact)) ||
                    (fields.Contains("barcode") && HitKeyword(p.Barcode, token, exact)) ||
                    (fields.Contains("product_code") && HitKeyword(p.ProductCode, token, exact));
                if (!hit) return false;
            }
            return true;
        }

        /// <summary>
        /// An empty field never matches. Exact mode compares the whole field, contains mode looks
        /// for a substring, and both ignore case.
        /// </summary>
        private static bool HitKeyword(string value, string token, bool exact)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return exact
                ? string.Equals(value, token, StringComparison.OrdinalIgnoreCase)
                : value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>POS 隐藏的分类，连同其全部子类</summary>
        private HashSet<int> GetEffectiveHiddenCategoryIds()
        {
            // The result is the union of each hidden id and all of its descendants.
            var ids = new HashSet<int>();
            foreach (var id in SystemParamControl.HiddenCategoryIds)
            {
                ids.Add(id);
                foreach (var d in GetDescendantCategoryIds(id)) ids.Add(d);
            }
            return ids;
        }

        /// <summary>遍历全部已加载商品，按搜索范围 + 匹配方式 + POS 隐藏分类过滤</summary>
        private List<ProductItem> MatchProductsByKeyword(string keyword)
        {
            // Applies the same filters as the search branch of RenderProducts, so off-shelf
            // products are included, but it does no sorting or group collapsing.
            SystemParamControl.EnsureLoaded();
            var hiddenIds = GetEffectiveHiddenCategoryIds();
            return _allProducts.Where(p => !hiddenIds.Contains(p.CategoryId))
                .Where(p => SystemParamControl.ProductScope != "weigh_only" || p.PricingType == 2)
                .Where(p => MatchProductBySearchSettings(p, keyword))
                .ToList();
        }

        private void RenderProductPage()
        {
            ProductPanel.Children.Clear();
            var list = _filteredProducts;
            int totalProductCount = list.Count;
            // Pages round up: 45 products at a page size of 20 give 3 pages. An empty list counts
            // as one page, so the indicator reads 1/1.
            int totalPages = totalProductCount == 0 ? 1 : (int)Math.Ceiling(totalProductCount / (double)_productPageSize);
            // The page is clamped into 1..totalPages because filters or a kept page number can
            // point past the end.
            if (_productPage > totalPages) _productPage = totalPages;
            if (_productPage < 1) _productPage = 1;
            var pageItems = list.Skip((_productPage - 1) * _productPageSize).Take(_productPageSize).ToList();

                SystemParamControl.EnsureLoaded();
                var stockTargets = new List<TextBlock>();
                var bg = ThemeBrush("CashierProductCardBgBrush");
                var border = ThemeBrush("CashierProductCardBorderBrush");
                var textBrush = ThemeBrush("CashierProductTextBrush");
                foreach (var p in pageItems)
                {
                    // Tag carries the product so ProductCard_MouseUp can tell which item was
                    // clicked.
                    var card = new Border
                    {
                        Width = 115, Height = 95, Margin = new Thickness(4),
                        Background = bg,
                        CornerRadius = new CornerRadius(10), BorderBrush = border,
                        BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                        Tag = p
                    };
                    // Row 0 holds the name and row 1 fills the remaining height; a third row is
                    // added only when stock is shown.
                    var grid = new Grid { Margin = new Thickness(4, 4, 4, 4), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    // 第三行（库存/标价）按需在下方动态追加，不预留为 Auto

                    var nameTb = new TextBlock
                    {
                        Text = p.CardName, FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Foreground = textBrush, TextWrapping = TextWrapping.Wrap,
                        MaxHeight = 36, TextAlignment = TextAlignment.Center, LineHeight = 16,
                        VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 2, 2, 0)
                    };
                    Grid.SetRow(nameTb, 0);
                    grid.Children.Add(nameTb);

                    // Off-shelf products only reach here through search, because the non-search
                    // filter removes them.
                    if (p.IsOffShelf)
                    {
                        nameTb.Foreground = ThemeBrush("TextSecondary");
                        nameTb.Inlines.Add(new System.Windows.Documents.Run(" (下架)") { FontSize = 10, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 239, 68, 68)) });
                    }

                    // The barcode sits at the top of row 1, above the stock and price lines at the
                    // bottom.
                    if (SystemParamControl.ShowBarcode && !string.IsNullOrEmpty(p.Barcode))
                    {
                        var barcodeTb = new TextBlock
                        {
                            Text = p.Barcode, FontSize = 9, Foreground = ThemeBrush("TextSecondary"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Top, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 2, 2, 0)
                        };
                        Grid.SetRow(barcodeTb, 1);
                        grid.Children.Add(barcodeTb);
                    }

                    // 库存行：按参数开关显示
                    if (SystemParamControl.ShowStock && !p.IsSpecGroupCard)
                    {
                        // This placeholder goes at the bottom of row 1. It is tagged with its
                        // product and collected so FillVisibleStockAsync can fill it after
                        // loading.
                        var stockPlaceholder = new TextBlock
                        {
                            Text = "库存", FontSize = 10, Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("AppBg"),
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                            Margin = new Thickness(0, 4, 0, 2),
                            Tag = p
                        };
                        Grid.SetRow(stockPlaceholder, 1);
                        grid.Children.Add(stockPlaceholder);
                        stockTargets.Add(stockPlaceholder);
                    }
                    var priceTb = new TextBlock
                    {
                        Text = p.CardPriceText,
                        FontSize = 14, FontWeight = FontWeights.Bold,
                        Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EA580C")),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 0, 4)
                    };
                    // Group cards never get a stock line, so their price goes to row 1; other
                    // cards use row 2 when stock is shown.
                    int priceRow = SystemParamControl.ShowStock && !p.IsSpecGroupCard ? 2 : 1;
                    // 动态补足所需行数
                    if (SystemParamControl.ShowStock && grid.RowDefinitions.Count < 3)
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(priceTb, priceRow);
                    grid.Children.Add(priceTb);

                    card.Child = grid;
                    // Every card, group cards included, uses the same click handler.
                    card.MouseLeftButtonUp += ProductCard_MouseUp;
                    ProductPanel.Children.Add(card);
                }

                // The page indicator reads current/total, and the prev/next buttons are disabled
                // and dimmed at either end.
                ProductPageInfo.Text = $"{_productPage}/{totalPages}";
                BtnProductPrevPage.IsEnabled = _productPage > 1;
                BtnProductNextPage.IsEnabled = _productPage < totalPages;
                BtnProductPrevPage.Opacity = _productPage > 1 ? 1.0 : 0.4;
                BtnProductNextPage.Opacity = _productPage < totalPages ? 1.0 : 0.4;

            // Stock is requested only when there are placeholders and the app is online. The call
            // is not awaited, so the cards appear before stock arrives.
            if (stockTargets.Count > 0 && !OfflineMode.IsOffline)
                FillVisibleStockAsync(stockTargets);
        }

        #endregion
    }
}
