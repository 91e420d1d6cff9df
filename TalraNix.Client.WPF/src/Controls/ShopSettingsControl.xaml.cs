/*
 * Loads and saves the group-buy shop settings page, which has five sections: business and
 * delivery, the mini-program payment merchant, the product and order panels, and the revenue-split
 * tab. On first load it fetches, in sequence, the store list, the payment config, the shop config,
 * the product/order panels and the split config. Filling the shop config form also triggers a
 * product-count statistic for the selected store. Each section has its own save button and
 * request, and a save reloads the state that section shows. The last shop config received is held
 * in _cfg, so the store coordinates can be handed to the panels whenever the selected store
 * changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ShopSettingsControl : UserControl
    {
        #region 字段

        /// <summary>
        /// Gate for CboStore_SelectionChanged. It stays false until the constructor has wired
        /// everything, and LoadConfig clears it again while it writes the form.
        /// </summary>
        private bool _ready;
        private bool _loadedOnce;          // Loaded 只做一次

        /// <summary>拉下来的 shopConfig 原对象（保存时整体回传，以免丢字段）。</summary>
        private JObject _cfg = new JObject();

        /// <summary>商品设置 / 订单设置面板。</summary>
        private readonly MiniShopSettingsPanels _panels = new MiniShopSettingsPanels();

        /// <summary>分账 Tab 的门店分账比例编辑行。</summary>
        private readonly ObservableCollection<ShopSplitStoreRow> _splitStoreRows = new ObservableCollection<ShopSplitStoreRow>();

        #endregion

        public ShopSettingsControl()
        {
            InitializeComponent();

            // 商品设置 / 订单设置两块面板都是代码里 new 出来的，
            // 直接替换宿主 ContentControl 的 Content。
            ProductHost.Content = _panels.ProductPanel;
            OrderHost.Content = _panels.OrderPanel;
            InitSplitTab();

            _ready = true;

            // WPF can raise Loaded more than once, for example when the control is taken out of
            // the visual tree and put back. The _loadedOnce flag keeps the full reload to the
            // first time only.
            Loaded += async (s, e) =>
            {
                if (_loadedOnce) return;
                _loadedOnce = true;
                await LoadAll();
            };
        }

        #region 加载

        /// <summary>
        /// 依次读门店列表、支付设置、营业设置、商品/订单面板和分账设置。
        /// </summary>
        private async Task LoadAll()
        {
            // LoadStores has to finish before LoadConfig, because LoadConfig selects a store in
            // CboStore and reads the selected item's name, and that only works once ItemsSource
            // holds the list. The loaders in this class catch their own exceptions, so a failure
            // in one does not stop the ones after it.
            await LoadStores();
            await LoadPayConfig();
            await LoadConfig();
            await _panels.LoadAsync();
            await LoadSplitConfig();
        }

        /// <summary>
        /// 分账 Tab：门店分账比例编辑行绑到表格。
        /// </summary>
        private void InitSplitTab()
        {
            GridSplitStores.ItemsSource = _splitStoreRows;
        }

        private async Task LoadSplitConfig()
        {
            try
            {
                var cfgStr = await ApiHelper.GetAsync("/api/shop/split-config");
                var cfgRoot = JObject.Parse(cfgStr);
                // Counts as a failure when success is missing or not true, or when data is not an
                // object. The store rows are cleared only further down, so on this path they keep
                // whatever they held before.
                if (!(cfgRoot.Value<bool?>("success") ?? false) || !(cfgRoot["data"] is JObject cfg))
                {
                    LblSplitState.Text = "读取分账设置失败：" + cfgRoot.Value<string>("error");
                    LblSplitMain.Text = "未读取到主商户配置";
                    return;
                }

                // 主商户（只读展示）
                var main = cfg["mainMerchant"] as JObject ?? new JObject();
                // Missing fields become empty strings, so a config without a main merchant shows
                // the hint to fill it in. channelName falls back to the Lakala label when absent.
                var mainMerchantNo = (main.Value<string>("merchantNo") ?? "").Trim();
                var mainTermNo = (main.Value<string>("termNo") ?? "").Trim();
                LblSplitMain.Text = mainMerchantNo.Length == 0
                    ? "主商户（收款方）：未配置 —— 到「营业与配送 → 小程序支付商户号」里填"
                    : $"主商户（收款方）：{mainMerchantNo} / 终端 {mainTermNo}（{main.Value<string>("channelName") ?? "拉卡拉"}）";

                // 平台
                var platform = cfg["platform"] as JObject ?? new JObject();
                TxtSplitPlatformNo.Text = platform.Value<string>("receiverNo") ?? "";
                // Rates are shown with the "0.##" format: 12.50 becomes "12.5", 30 becomes "30",
                // and a missing rate becomes "0".
                TxtSplitPlatformRate.Text = (platform.Value<decimal?>("rate") ?? 0).ToString("0.##");

                // 门店
                _splitStoreRows.Clear();
                if (cfg["stores"] is JArray arr)
                {
                    foreach (var token in arr)
                    {
                        // Entries that are not objects are skipped, and a missing storeId becomes
                        // 0.
                        if (!(token is JObject o)) continue;
                        _splitStoreRows.Add(new ShopSplitStoreRow
                        {
                            StoreId = o.Value<int?>("storeId") ?? 0,
                            StoreName = o.Value<string>("storeName") ?? "",
                            ReceiverNo = o.Value<string>("receiverNo") ?? "",
                            RateText = (o.Value<decimal?>("rate") ?? 0).ToString("0.##"),
                            Remark = o.Value<string>("remark") ?? ""
                        });
                    }
                }

                // A store counts as configured only with a non-blank receiver code and a rate
                // above 0. Rows ("A", 10), ("", 5) and ("B", 0) give a count of 1.
                int enabledCount = 0;
                foreach (var r in _splitStoreRows)
                    if (!string.IsNullOrWhiteSpace(r.ReceiverNo) && ParseDouble(r.RateText) > 0) enabledCount++;
                LblSplitState.Text = _splitStoreRows.Count == 0
                    ? "没有可用门店，请先在「门店管理」里建门店"
                    : $"共 {_splitStoreRows.Count} 家门店，已配置分账 {enabledCount} 家";
                // Res returns null when the resource key cannot be found.
                LblSplitState.Foreground = Res("TextSecondary");
            }
            catch (Exception ex)
            {
                LblSplitState.Text = "读取分账设置失败：" + ex.Message;
            }
        }

        private async void BtnSaveSplit_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the save runs, so a second click cannot start an
            // overlapping request. The finally block turns it back on for every path, the
            // validation returns included.
            BtnSaveSplit.IsEnabled = false;
            LblSplitState.Text = "正在保存…";
            LblSplitState.Foreground = Res("TextSecondary");
            try
            {
                // 把编辑着的单元格先提交掉，不然 Binding 还没落到行对象就取，保存的是旧值
                GridSplitStores.CommitEdit(DataGridEditingUnit.Row, true);

                var platformNo = (TxtSplitPlatformNo.Text ?? "").Trim();
                // Text that does not parse counts as 0. A platform rate field holding "abc" is
                // therefore treated as no platform share and passes the range check.
                var platformRate = ParseDouble(TxtSplitPlatformRate.Text);
                if (platformRate < 0 || platformRate > 99)
                {
                    LblSplitState.Text = "平台比例需在 0~99 之间";
                    LblSplitState.Foreground = Brushes.DarkOrange;
                    return;
                }
                // A positive rate needs a receiver code. A code with rate 0 is accepted.
                if (platformNo.Length == 0 && platformRate > 0)
                {
                    LblSplitState.Text = "平台填了比例但没填分账接收方编码";
                    LblSplitState.Foreground = Brushes.DarkOrange;
                    return;
                }

                // Rows are checked one by one while the array is built. The first invalid row ends
                // the save before anything is posted.
                var storeArr = new JArray();
                foreach (var row in _splitStoreRows)
                {
                    var rateVal = ParseDouble(row.RateText);
                    var no = (row.ReceiverNo ?? "").Trim();
                    if (rateVal < 0 || rateVal > 99)
                    {
                        LblSplitState.Text = $"门店「{row.StoreName}」比例需在 0~99 之间";
                        LblSplitState.Foreground = Brushes.DarkOrange;
                        return;
                    }
                    if (no.Length == 0 && rateVal > 0)
                    {
                        LblSplitState.Text = $"门店「{row.StoreName}」填了比例但没填接收方编码";
                        LblSplitState.Foreground = Brushes.DarkOrange;
                        return;
                    }
                    // 平台比例 + 门店比例之和不能超过 99。
                    if (platformRate + rateVal > 99)
                    {
                        LblSplitState.Text = $"平台 {platformRate}% + 门店「{row.StoreName}」{rateVal}% 超过 99%，请调低比例";
                        LblSplitState.Foreground = Brushes.DarkOrange;
                        return;
                    }
                    storeArr.Add(new JObject
                    {
                        ["storeId"] = row.StoreId,
                        ["receiverNo"] = no,
                        ["rate"] = rateVal,
                        ["remark"] = row.Remark ?? ""
                    });
                }

                // Only the platform and per-store values are posted. The main merchant is
                // display-only on this tab.
                var saveStr = await ApiHelper.PostAsync("/api/shop/split-config/save", new JObject
                {
                    ["platformReceiverNo"] = platformNo,
                    ["platformRate"] = platformRate,
                    ["stores"] = storeArr
                });
                var saveRoot = JObject.Parse(saveStr);
                if (!(saveRoot.Value<bool?>("success") ?? false))
                {
                    // The error text comes from "error", or from "message" when "error" is absent.
                    LblSplitState.Text = "保存失败：" + (saveRoot.Value<string>("error") ?? saveRoot.Value<string>("message"));
                    LblSplitState.Foreground = Brushes.DarkOrange;
                    return;
                }
                // The config is reloaded before the success text is written. LoadSplitConfig puts
                // its own store summary into LblSplitState, and that would otherwise replace the
                // message.
                await LoadSplitConfig();
                LblSplitState.Text = "团购分账设置已保存：之后新支付的团购订单按这套规则分账";
                LblSplitState.Foreground = Res("Success");
            }
            catch (Exception ex)
            {
                LblSplitState.Text = "保存失败：" + ex.Message;
                LblSplitState.Foreground = Brushes.DarkOrange;
            }
            finally
            {
                BtnSaveSplit.IsEnabled = true;
            }
        }

        /// <summary>
        /// 支付商户号（小程序支付）。
        /// </summary>
        private async Task LoadPayConfig()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/mp-pay-config?purpose=shop");
                var r = JObject.Parse(json);
                // Only an explicit success:false counts as a failure here. A response without the
                // field is read as the config, with its fields at the root rather than under data.
                if (r.Value<bool?>("success") == false)
                {
                    LblPayState.Text = "无权限读取：" + r.Value<string>("error");
                    return;
                }

                SelectPayChannel(r.Value<string>("channel"));
                TxtPayMerchant.Text = r.Value<string>("merchantNo") ?? "";
                TxtPayTerm.Text = r.Value<string>("termNo") ?? "";
                var configured = r.Value<bool?>("configured") ?? false;
                LblPayState.Text = configured
                    ? "已配置（团购订单走这个商户号）"
                    : "未配置（回退门店扫码付款）";
                // The configured flag sets both the text and the color. Res may give null, which
                // leaves the label without a foreground.
                LblPayState.Foreground = configured ? Res("Success") : Res("TextMuted");
            }
            catch (Exception ex)
            {
                LblPayState.Text = "读取失败：" + ex.Message;
            }
        }

        private string PayChannelValue()
        {
            // With no selection, or a Tag that is not a string, the value is "lakala". That is the
            // same default SelectPayChannel uses for a blank stored channel, so a blank channel is
            // saved back as "lakala".
            var it = CboPayChannel.SelectedItem as ComboBoxItem;
            return (it?.Tag as string) ?? "lakala";
        }

        private void SelectPayChannel(string channel)
        {
            // Tags are matched case-insensitively after trimming, so a stored "LAKALA" selects the
            // item tagged "lakala". When nothing matches, the first item is selected.
            var want = string.IsNullOrWhiteSpace(channel) ? "lakala" : channel.Trim();
            foreach (var o in CboPayChannel.Items)
            {
                var it = o as ComboBoxItem;
                if (it != null && string.Equals(it.Tag as string, want, StringComparison.OrdinalIgnoreCase))
                {
                    CboPayChannel.SelectedItem = it;
                    return;
                }
            }
            CboPayChannel.SelectedIndex = 0;
        }

        /// <summary>门店备选（复用 Controls/BuyOrderControl 的 ReadStores，它是 static）。</summary>
        private async Task LoadStores()
        {
            try
            {
                // The static ReadStores on BuyOrderControl parses the /api/stores response into a
                // list of IdName entries.
                var stores = BuyOrderControl.ReadStores(await ApiHelper.GetAsync("/api/stores"));
                // 0 = 按默认规则：拉卡拉店 → 默认门店
                stores.Insert(0, new IdName { Id = 0, Name = "按默认规则（拉卡拉店 → 默认门店）" });
                CboStore.ItemsSource = stores;
            }
            catch (Exception ex)
            {
                // On failure the store list is left unset and a message box is shown. LoadAll
                // still goes on with the remaining loads.
                MessageBox.Show("加载门店列表失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 读团购设置（shopConfig）并填到营业与配送表单。
        /// </summary>
        private async Task LoadConfig()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/shop/config");
                var root = JObject.Parse(json);
                // Stricter than the payment load: success must be exactly true, and data must be
                // an object.
                if (root.Value<bool?>("success") != true || !(root["data"] is JObject data))
                {
                    MessageBox.Show("读取团购设置失败：" + root.Value<string>("error"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // _cfg is replaced by the server's object. Its storeLat/storeLng are what later
                // store changes and saves pass to the panels.
                _cfg = data;

                // With _ready false, selecting the store below does not run
                // CboStore_SelectionChanged. That avoids a second SetShopStore/LoadStat, which
                // this method runs itself once the form is filled.
                _ready = false;
                // enabled:false selects index 1, while true or missing selects index 0. Saving
                // maps index 0 back to true.
                CboEnabled.SelectedIndex = (data.Value<bool?>("enabled") == false) ? 1 : 0;
                CboStore.SelectedValue = (int)(data.Value<long?>("storeId") ?? 0);   // 0 或不在表里 → 按默认规则
                TxtMinMember.Text = (data.Value<decimal?>("minAmountMember") ?? 0).ToString("0.##");
                TxtMinNonmember.Text = (data.Value<decimal?>("minAmountNonmember") ?? 0).ToString("0.##");
                TxtDeliveryFee.Text = (data.Value<decimal?>("deliveryFee") ?? 0).ToString("0.##");
                TxtExtraFee.Text = (data.Value<decimal?>("nonmemberExtraFee") ?? 0).ToString("0.##");
                TxtRangeKm.Text = (data.Value<decimal?>("rangeKm") ?? 0).ToString("0.##");
                // A missing payTimeoutMin shows 15. That is the same default the save uses for an
                // unparseable timeout field.
                TxtPayTimeout.Text = (data.Value<int?>("payTimeoutMin") ?? 15).ToString();
                TxtNotice.Text = data.Value<string>("notice") ?? "";
                _ready = true;

                // The store id and name come from the combo after the selection above. The
                // coordinates come from the data just loaded.
                _panels.SetShopStore(CboStore.SelectedValue as int? ?? 0,
                    (CboStore.SelectedItem as IdName)?.Name ?? "",
                    data.Value<double?>("storeLat") ?? 0,
                    data.Value<double?>("storeLng") ?? 0);
                await LoadStat();
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取团购设置失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>统计「团购门店」的可售商品数（轻量：stat=1 只计数）。</summary>
        private async Task LoadStat()
        {
            // The store id is 0 when nothing is selected or the selected value is not an int, and
            // 0 is the pseudo-entry for the default rule.
            var storeId = CboStore.SelectedValue as int? ?? 0;
            LblStat.Text = "正在统计该门店商品…";
            try
            {
                // stat=1 asks only for the counts total and inStock, not for the product list.
                var json = await ApiHelper.GetAsync("/api/shop/products?stat=1&storeId=" + storeId);
                var root = JObject.Parse(json);
                if (root.Value<bool?>("success") != true || !(root["data"] is JObject data))
                {
                    LblStat.Text = "商品统计失败：" + root.Value<string>("error");
                    return;
                }
                var total = data.Value<int?>("total") ?? 0;
                var inStock = data.Value<int?>("inStock") ?? 0;
                LblStat.Text = total > 0
                    ? $"该门店可售商品 {total} 个，其中有正库存 {inStock} 个；库存为 0 的商品顾客看到「售罄」。"
                    : "当前团购门店没有可售商品：请换一个实际经营的门店（商品价格与库存都按门店取）。";
                // A total of 0 is shown in orange as a warning, because prices and stock are taken
                // per store.
                LblStat.Foreground = total > 0 ? Res("TextSecondary") : Brushes.DarkOrange;
            }
            catch (Exception ex)
            {
                LblStat.Text = "商品统计失败：" + ex.Message;
            }
        }

        private async void CboStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Besides the _ready gate, the IsLoaded check ignores selection changes that arrive
            // before the control is on screen.
            if (!_ready || !IsLoaded) return;
            // 切门店：更新面板里的门店并重新统计；坐标仍用已保存的配置。
            _panels.SetShopStore(CboStore.SelectedValue as int? ?? 0,
                (CboStore.SelectedItem as IdName)?.Name ?? "",
                _cfg.Value<double?>("storeLat") ?? 0,
                _cfg.Value<double?>("storeLng") ?? 0);
            await LoadStat();
        }

        #endregion

        #region 保存

        /// <summary>
        /// 只 POST 营业与配送自己这几项, 不回传 _cfg 整对象——其它分区
        /// （商品设置 / 订单设置）有自己的保存按钮, 两边互不覆盖。
        /// </summary>
        private async void BtnSaveGeneral_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the split save: the button is disabled during the request and turned
            // back on in finally.
            BtnSaveGeneral.IsEnabled = false;
            LblGeneralState.Text = "正在保存…";
            LblGeneralState.Foreground = Res("TextSecondary");
            try
            {
                // Numeric fields go through ParseDouble, so empty or invalid text saves as 0. The
                // timeout is truncated: "20.7" saves as 20, and "" saves as 15.
                var body = new JObject
                {
                    ["enabled"] = CboEnabled.SelectedIndex == 0,
                    ["storeId"] = (CboStore.SelectedValue as int?) ?? 0,
                    ["minAmountMember"] = ParseDouble(TxtMinMember.Text),
                    ["minAmountNonmember"] = ParseDouble(TxtMinNonmember.Text),
                    ["deliveryFee"] = ParseDouble(TxtDeliveryFee.Text),
                    ["nonmemberExtraFee"] = ParseDouble(TxtExtraFee.Text),
                    ["rangeKm"] = ParseDouble(TxtRangeKm.Text),
                    ["payTimeoutMin"] = (int)ParseDouble(TxtPayTimeout.Text, 15),
                    ["notice"] = TxtNotice.Text ?? ""
                };
                var str = await ApiHelper.PostAsync("/api/shop/config/save", body);
                var r = JObject.Parse(str);
                if (!(r.Value<bool?>("success") ?? false))
                {
                    LblGeneralState.Text = "保存失败：" + (r.Value<string>("error") ?? r.Value<string>("message"));
                    LblGeneralState.Foreground = Brushes.DarkOrange;
                    return;
                }
                // When the response carries data, it becomes the new _cfg. Otherwise the previous
                // _cfg stays, and its coordinates are what the panels receive.
                if (r["data"] is JObject data) _cfg = data;
                _panels.SetShopStore(CboStore.SelectedValue as int? ?? 0,
                    (CboStore.SelectedItem as IdName)?.Name ?? "",
                    _cfg.Value<double?>("storeLat") ?? 0,
                    _cfg.Value<double?>("storeLng") ?? 0);
                LblGeneralState.Text = "营业与配送已保存（商品/订单设置未改动）";
                LblGeneralState.Foreground = Res("Success");
                // The statistic is refreshed because the saved store may differ from the one last
                // counted.
                await LoadStat();
            }
            catch (Exception ex)
            {
                LblGeneralState.Text = "保存失败：" + ex.Message;
                LblGeneralState.Foreground = Brushes.DarkOrange;
            }
            finally
            {
                BtnSaveGeneral.IsEnabled = true;
            }
        }

        /// <summary>走独立的 /api/mp-pay-config, 不混进团购 shopConfig。</summary>
        private async void BtnSavePay_Click(object sender, RoutedEventArgs e)
        {
            BtnSavePay.IsEnabled = false;
            LblPayState.Text = "正在保存…";
            LblPayState.Foreground = Res("TextSecondary");
            try
            {
                var body = new JObject
                {
                    ["purpose"] = "shop",
                    ["channel"] = PayChannelValue(),
                    ["merchantNo"] = (TxtPayMerchant.Text ?? "").Trim(),
                    ["termNo"] = (TxtPayTerm.Text ?? "").Trim(),
                };
                var str = await ApiHelper.PostAsync("/api/mp-pay-config", body);
                var r = JObject.Parse(str);
                if (!(r.Value<bool?>("success") ?? false))
                {
                    LblPayState.Text = "保存失败：" + (r.Value<string>("error") ?? r.Value<string>("message"));
                    LblPayState.Foreground = Brushes.DarkOrange;
                    return;
                }
                LblPayState.Text = "支付商户号已保存";
                LblPayState.Foreground = Res("Success");
                // The reload rewrites LblPayState with the configured or unconfigured text,
                // replacing the saved message set just above.
                await LoadPayConfig();
            }
            catch (Exception ex)
            {
                LblPayState.Text = "保存失败：" + ex.Message;
                LblPayState.Foreground = Brushes.DarkOrange;
            }
            finally
            {
                BtnSavePay.IsEnabled = true;
            }
        }

        /// <summary>商品设置单独保存（和营业与配送分开，互不回传覆盖）。</summary>
        private async void BtnSaveProduct_Click(object sender, RoutedEventArgs e)
        {
            BtnSaveProduct.IsEnabled = false;
            LblProductState.Text = "正在保存…";
            LblProductState.Foreground = Res("TextSecondary");
            try
            {
                // The panel's boolean result alone decides the label text and color.
                var ok = await _panels.SaveProductAsync();
                LblProductState.Text = ok ? "商品设置已保存，小程序下拉刷新即生效" : "商品设置未保存（见提示）";
                LblProductState.Foreground = ok ? Res("Success") : Brushes.DarkOrange;
            }
            finally
            {
                BtnSaveProduct.IsEnabled = true;
            }
        }

        /// <summary>订单设置单独保存（和营业与配送分开）。</summary>
        private async void BtnSaveOrder_Click(object sender, RoutedEventArgs e)
        {
            BtnSaveOrder.IsEnabled = false;
            LblOrderState.Text = "正在保存…";
            LblOrderState.Foreground = Res("TextSecondary");
            try
            {
                var ok = await _panels.SaveOrderAsync();
                LblOrderState.Text = ok ? "订单与自提已保存（含配送圆心）" : "订单与自提未保存（见提示）";
                LblOrderState.Foreground = ok ? Res("Success") : Brushes.DarkOrange;
            }
            finally
            {
                BtnSaveOrder.IsEnabled = true;
            }
        }

        private Brush Res(string key)
        {
            // FindResource throws when the key is missing. The catch turns that into null, so
            // callers end up setting Foreground to null.
            try { return (Brush)FindResource(key); }
            catch { return null; }
        }

        private static double ParseDouble(string text, double def = 0)
        {
            double v;
            // The input is trimmed and parsed with the current culture. For example, " 12.5 "
            // gives 12.5, while null, "" or "abc" give def.
            return double.TryParse((text ?? "").Trim(), out v) ? v : def;
        }

        #endregion
    }
}
