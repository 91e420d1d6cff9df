using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 扫码付款通道设置页（易宝 / 随行付 / 拉卡拉）：所有门店通用一套，再按门店覆盖。
    /// 与「付款方式 → 扫码付款配置」同一套接口 /api/scan-pay/config(s)；
    /// 收银端按 /api/scan-pay/resolve 取生效通道，离线时 ScanPayLocalService 用下载到本机的商户号。
    /// </summary>
    public class ScanPayConfigControl : UserControl
    {
        /// <summary>非空时只配这一个通道（易宝页），通道下拉隐藏。</summary>
        private readonly string _fixedChannel;
        /// <summary>
        /// While true, the selection handlers do nothing. Code that sets the store list, store or
        /// channel selection uses it so those changes don't start another load or copy stale text
        /// box contents into the values that were just loaded.
        /// </summary>
        private bool _loading;

        private readonly ComboBox _cmbScope = new ComboBox { FontSize = 13, Height = 32, Margin = new Thickness(0, 0, 0, 12) };
        private readonly TextBlock _lblStore = Label("门店");
        private readonly ComboBox _cmbStore = new ComboBox { FontSize = 13, Height = 32, Margin = new Thickness(0, 0, 0, 12), DisplayMemberPath = "Name" };
        private readonly TextBlock _statusText = Muted();
        private readonly TextBlock _lblChannel = Label("支付通道");
        private readonly ComboBox _cmbChannel = new ComboBox { FontSize = 13, Height = 32, Margin = new Thickness(0, 0, 0, 12) };
        private readonly TextBlock _lblMerchant = Label("商户号");
        private readonly TextBox _txtMerchantNo = Box();
        private readonly TextBlock _lblDevice = Label("终端号");
        private readonly TextBox _txtDeviceNo = Box();
        private readonly ListBox _overrideList = new ListBox { Height = 110, FontSize = 13, Margin = new Thickness(0, 0, 0, 8), DisplayMemberPath = "Name" };

        // 各通道编辑值各存一份，切换通道时互不覆盖；保存时三家一起回传
        private string _sxfMerchant = "", _sxfOrg = "", _sxfDevice = "";
        private string _yeepayMerchant = "";
        private string _lakalaMerchant = "", _lakalaTerm = "";

        public ScanPayConfigControl() : this(null)
        {
        }

        protected ScanPayConfigControl(string fixedChannel)
        {
            _fixedChannel = fixedChannel;
            BuildUi();
            // The order matters. Stores load first so StoreScopeId can see a selected store; the
            // config for the current scope loads last. WPF raises Loaded again each time the
            // control re-enters the visual tree, so all three reload then.
            Loaded += async (s, e) =>
            {
                await LoadStoresAsync();
                await LoadOverridesAsync();
                await LoadForStoreAsync();
            };
        }

        private void BuildUi()
        {
            this.SetResourceReference(Control.BackgroundProperty, "AppBg");
            var form = new StackPanel { Margin = new Thickness(20), MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left };

            var header = new TextBlock { Text = _fixedChannel == "yeepay" ? "易宝支付" : "扫码支付", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
            header.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            form.Children.Add(header);
            var tip = Muted();
            tip.Text = _fixedChannel == "yeepay"
                ? "配置易宝商户号。保存后该范围（通用或指定门店）的收银扫码付款走易宝；收银端始终显示「扫码付款」。"
                : "不论易宝、随行付还是拉卡拉，收银都显示「扫码付款」。可先配所有门店通用，再按门店覆盖。";
            form.Children.Add(tip);

            form.Children.Add(Label("配置范围"));
            _cmbScope.Items.Add(new ComboBoxItem { Content = "所有门店通用", Tag = 0, IsSelected = true });
            _cmbScope.Items.Add(new ComboBoxItem { Content = "指定门店", Tag = 1 });
            form.Children.Add(_cmbScope);
            _lblStore.Visibility = Visibility.Collapsed;
            _cmbStore.Visibility = Visibility.Collapsed;
            form.Children.Add(_lblStore);
            form.Children.Add(_cmbStore);
            form.Children.Add(_statusText);

            _cmbChannel.Items.Add(new ComboBoxItem { Content = "易宝支付", Tag = "yeepay" });
            _cmbChannel.Items.Add(new ComboBoxItem { Content = "随行付", Tag = "sxf" });
            _cmbChannel.Items.Add(new ComboBoxItem { Content = "拉卡拉", Tag = "lakala" });
            _cmbChannel.SelectedIndex = 0;
            // With a fixed channel, CurrentChannel ignores the channel combo, so hiding it leaves
            // nothing the user could change.
            if (_fixedChannel != null) _lblChannel.Visibility = _cmbChannel.Visibility = Visibility.Collapsed;
            form.Children.Add(_lblChannel);
            form.Children.Add(_cmbChannel);
            form.Children.Add(_lblMerchant);
            form.Children.Add(_txtMerchantNo);
            form.Children.Add(_lblDevice);
            form.Children.Add(_txtDeviceNo);

            form.Children.Add(Label("已按门店覆盖"));
            form.Children.Add(_overrideList);
            var removeBtn = new Button { Content = "删除所选门店覆盖（改回通用）", Height = 28, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 0, 10, 0) };
            form.Children.Add(removeBtn);

            var btnSave = new Button
            {
                Content = "保存", Width = 110, Height = 34, FontSize = 14, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 0),
                Foreground = Brushes.White, BorderThickness = new Thickness(0)
            };
            btnSave.SetResourceReference(Control.BackgroundProperty, "Accent");
            form.Children.Add(btnSave);

            _cmbScope.SelectionChanged += async (s, e) =>
            {
                var store = ScopeIsStore();
                _lblStore.Visibility = _cmbStore.Visibility = store ? Visibility.Visible : Visibility.Collapsed;
                // The store label and combo are shown or hidden even during a load; only the
                // reload is skipped.
                if (!_loading) await LoadForStoreAsync();
            };
            _cmbStore.SelectionChanged += async (s, e) => { if (!_loading) await LoadForStoreAsync(); };
            _cmbChannel.SelectionChanged += (s, e) =>
            {
                if (_loading) return;
                // Save the text of the channel being left before ApplyChannelForm fills the boxes
                // with the new channel's values. Otherwise the unsaved edits would be lost.
                FlushCurrentEdit();
                ApplyChannelForm();
            };
            removeBtn.Click += async (s, e) => await RemoveOverrideAsync();
            btnSave.Click += async (s, e) => await SaveAsync();

            // Sets the merchant labels and device visibility for the default yeepay selection
            // before any data arrives.
            ApplyChannelForm();
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form };
        }

        private bool ScopeIsStore()
        {
            // Tag holds a boxed int, so it is converted rather than compared as an object.
            return _cmbScope.SelectedItem is ComboBoxItem si && Convert.ToInt32(si.Tag) == 1;
        }

        /// <summary>"所有门店通用" 和 "指定门店但没选门店" 都返回 0，保存时区分。</summary>
        private int StoreScopeId()
        {
            if (!ScopeIsStore()) return 0;
            return (_cmbStore.SelectedItem as StoreOption)?.Id ?? 0;
        }

        private string CurrentChannel()
        {
            // Falls back to yeepay when nothing is selected, which matches SelectedIndex 0.
            return _fixedChannel ?? (_cmbChannel.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "yeepay";
        }

        private void FlushCurrentEdit()
        {
            var ch = CurrentChannel();
            // Any channel other than yeepay or lakala is stored as sxf. The device box is never
            // read for yeepay.
            if (ch == "yeepay") _yeepayMerchant = _txtMerchantNo.Text.Trim();
            else if (ch == "lakala") { _lakalaMerchant = _txtMerchantNo.Text.Trim(); _lakalaTerm = _txtDeviceNo.Text.Trim(); }
            else { _sxfMerchant = _txtMerchantNo.Text.Trim(); _sxfDevice = _txtDeviceNo.Text.Trim(); }
        }

        private void ApplyChannelForm()
        {
            var ch = CurrentChannel();
            var hasDevice = ch == "sxf" || ch == "lakala";
            _lblDevice.Visibility = _txtDeviceNo.Visibility = hasDevice ? Visibility.Visible : Visibility.Collapsed;
            if (ch == "yeepay")
            {
                _lblMerchant.Text = "易宝商户号";
                _txtMerchantNo.Text = _yeepayMerchant;
            }
            else if (ch == "lakala")
            {
                _lblMerchant.Text = "拉卡拉商户号";
                _lblDevice.Text = "拉卡拉终端号";
                _txtMerchantNo.Text = _lakalaMerchant;
                _txtDeviceNo.Text = _lakalaTerm;
            }
            else
            {
                _lblMerchant.Text = "随行付商户编号";
                _lblDevice.Text = "随行付终端号";
                _txtMerchantNo.Text = _sxfMerchant;
                _txtDeviceNo.Text = _sxfDevice;
            }
        }

        private async Task LoadStoresAsync()
        {
            var stores = new List<StoreOption>();
            try
            {
                // If the request fails, the store list stays empty. Store scope then yields id 0,
                // and SaveAsync refuses to save.
                var list = StorePermissionHelper.ParseAndFilter(await ApiHelper.GetAsync("/api/stores"), "all", false);
                foreach (var item in list)
                    stores.Add(new StoreOption { Id = ApiHelper.SafeGetInt(item, "id"), Name = item.Value<string>("name") ?? "门店" + ApiHelper.SafeGetInt(item, "id") });
            }
            catch { }
            // Selecting the first store here must not trigger LoadForStoreAsync; the Loaded
            // handler calls it explicitly afterwards.
            _loading = true;
            _cmbStore.ItemsSource = stores;
            if (stores.Count > 0) _cmbStore.SelectedIndex = 0;
            _loading = false;
        }

        private async Task LoadOverridesAsync()
        {
            // Cleared before the request, so a failed request leaves the list empty rather than
            // stale.
            _overrideList.Items.Clear();
            try
            {
                var arr = JObject.Parse(await ApiHelper.GetAsync("/api/scan-pay/configs"))["data"] as JArray ?? new JArray();
                foreach (var o in arr)
                {
                    var sid = o.Value<int?>("storeId") ?? 0;
                    // 只有门店级记录（storeId > 0）才算门店覆盖
                    if (sid <= 0) continue;
                    var ch = o.Value<string>("channel");
                    // Any channel other than yeepay or lakala is labelled as sxf.
                    var chLabel = ch == "yeepay" ? "易宝" : (ch == "lakala" ? "拉卡拉" : "随行付");
                    var storeName = o.Value<string>("storeName") ?? ("门店" + sid);
                    _overrideList.Items.Add(new StoreOption { Id = sid, Name = storeName + "  ·  " + chLabel });
                }
            }
            catch { }
        }

        private async Task LoadForStoreAsync()
        {
            // Stays true across the whole load so the SelectedIndex change below doesn't flush the
            // old text box contents over the freshly loaded fields.
            _loading = true;
            // 0 asks for the all-stores config. Store scope with no store selected also sends 0.
            var storeId = StoreScopeId();
            try
            {
                var data = JObject.Parse(await ApiHelper.GetAsync("/api/scan-pay/config?storeId=" + storeId));
                if (data.Value<bool?>("success") == true)
                {
                    _sxfMerchant = data.Value<string>("sxfMerchantNo") ?? "";
                    // 随行付机构号表单里不显示，原样回传
                    _sxfOrg = data.Value<string>("sxfOrgId") ?? "";
                    _sxfDevice = data.Value<string>("sxfDeviceNo") ?? "";
                    _yeepayMerchant = data.Value<string>("yeepayMerchantNo") ?? "";
                    _lakalaMerchant = data.Value<string>("lakalaMerchantNo") ?? "";
                    _lakalaTerm = data.Value<string>("lakalaTermNo") ?? "";
                    var ch = data.Value<string>("channel") ?? "yeepay";
                    // An unknown or missing channel selects index 0, which is yeepay.
                    _cmbChannel.SelectedIndex = ch == "sxf" ? 1 : (ch == "lakala" ? 2 : 0);
                    var hasOverride = data.Value<bool?>("hasOverride") ?? false;
                    var resolvedFrom = data.Value<string>("resolvedFrom") ?? "";
                    // Only yeepay is used as a fixed channel in this file, so a differing active
                    // channel is named as lakala or sxf.
                    var channelNote = _fixedChannel != null && ch != _fixedChannel
                        ? "（当前收款通道：" + (ch == "lakala" ? "拉卡拉" : "随行付") + "）" : "";
                    if (storeId <= 0) _statusText.Text = "当前编辑：所有门店通用配置。" + channelNote;
                    else if (hasOverride) _statusText.Text = "该门店已有独立配置，保存后只影响此门店。" + channelNote;
                    else _statusText.Text = (resolvedFrom == "global"
                        ? "该门店目前用通用配置，保存后将成为此门店的独立配置。"
                        : "该门店尚无配置，保存后将成为此门店的独立配置。") + channelNote;
                }
                else
                {
                    // Uses the message field, or the error field when message is absent.
                    _statusText.Text = "加载配置失败：" + (data.Value<string>("message") ?? data.Value<string>("error"));
                }
            }
            catch (Exception ex) { _statusText.Text = "加载配置失败：" + ex.Message; }
            // Runs after a failure too, so the labels and device visibility match the selected
            // channel. The fields then keep whatever values they last held.
            ApplyChannelForm();
            _loading = false;
        }

        private async Task RemoveOverrideAsync()
        {
            var sel = _overrideList.SelectedItem as StoreOption;
            if (sel == null) { MessageBox.Show("请先选中一条门店覆盖"); return; }
            try
            {
                // Removes only the store-level record for that store id. The store then resolves
                // to the all-stores config.
                var data = JObject.Parse(await ApiHelper.DeleteAsync("/api/scan-pay/config?storeId=" + sel.Id));
                if (data.Value<bool?>("success") == true)
                {
                    // Reload both so the override list and the status text show the fallback.
                    await LoadOverridesAsync();
                    await LoadForStoreAsync();
                }
                else MessageBox.Show(data.Value<string>("message") ?? "删除失败");
            }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message); }
        }

        private async Task SaveAsync()
        {
            // Copies the visible text boxes into the per-channel fields before they are validated
            // and sent.
            FlushCurrentEdit();
            var ch = CurrentChannel();
            var merchantNo = ch == "yeepay" ? _yeepayMerchant : (ch == "lakala" ? _lakalaMerchant : _sxfMerchant);
            // Only the current channel is validated. The other channels' values are sent as they
            // are, even if empty.
            if (string.IsNullOrEmpty(merchantNo)) { MessageBox.Show("当前通道的商户号不能为空"); return; }
            if (ch == "sxf" && string.IsNullOrEmpty(_sxfDevice)) { MessageBox.Show("随行付请填写终端号"); return; }
            if (ch == "lakala" && string.IsNullOrEmpty(_lakalaTerm)) { MessageBox.Show("拉卡拉请填写终端号"); return; }
            var storeId = StoreScopeId();
            // 指定门店但没选门店时不能悄悄存成通用配置
            if (ScopeIsStore() && storeId <= 0) { MessageBox.Show("请选择门店"); return; }
            try
            {
                // All three channels' values go back together, along with the sxf org id read at
                // load and never shown. This way saving one channel sends the others unchanged.
                var body = new JObject
                {
                    ["storeId"] = storeId,
                    ["channel"] = ch,
                    ["sxfMerchantNo"] = _sxfMerchant,
                    ["sxfOrgId"] = _sxfOrg,
                    ["sxfDeviceNo"] = _sxfDevice,
                    ["yeepayMerchantNo"] = _yeepayMerchant,
                    ["lakalaMerchantNo"] = _lakalaMerchant,
                    ["lakalaTermNo"] = _lakalaTerm
                };
                var result = JObject.Parse(await ApiHelper.PostAsync("/api/scan-pay/config", body.ToString()));
                if (result.Value<bool?>("success") == true)
                {
                    await LoadOverridesAsync();
                    await LoadForStoreAsync();
                    MessageBox.Show(storeId <= 0 ? "所有门店通用配置已保存" : "该门店扫码付款配置已保存", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else MessageBox.Show(result.Value<string>("message") ?? "保存失败");
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
        }

        private static TextBlock Label(string text)
        {
            var tb = new TextBlock { Text = text, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            return tb;
        }

        private static TextBlock Muted()
        {
            var tb = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            return tb;
        }

        private static TextBox Box()
        {
            return new TextBox { FontSize = 13, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 12) };
        }
    }

    /// <summary>易宝支付设置页：扫码支付设置页只配易宝这一通道。</summary>
    public class YeepayConfigControl : ScanPayConfigControl
    {
        public YeepayConfigControl() : base("yeepay")
        {
        }
    }
}
