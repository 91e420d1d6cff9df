using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 团购设置里「商品设置」「订单与自提」两块面板（代码建界面）。
    /// 两块都读 /api/shop/config，各自只 POST 自己那几项到 /api/shop/config/save，
    /// 和「营业与配送」互不覆盖。
    /// </summary>
    public class MiniShopSettingsPanels
    {
        // 商品设置
        private readonly CheckBox _chkShowSoldOut = Check("库存为 0 的商品仍然展示（显示「售罄」），不勾则直接隐藏");
        /// <summary>
        /// Both flags are sent as strict booleans, so an indeterminate state is saved as false.
        /// </summary>
        private readonly CheckBox _chkShowStock = Check("商品卡片上显示剩余库存");
        /// <summary>
        /// An empty box counts as 0, meaning no limit, because TryInt accepts blank text.
        /// </summary>
        private readonly TextBox _txtMaxQty = Box();
        private readonly TextBlock _lblProductHint = Hint();

        // 订单与自提
        private readonly TextBlock _lblStore = Hint();
        private readonly CheckBox _chkPickup = Check("允许到店自提");
        private readonly CheckBox _chkDelivery = Check("允许送货上门");
        private readonly CheckBox _chkAutoAccept = Check("付款后自动接单");
        private readonly TextBox _txtAutoComplete = Box();
        private readonly TextBox _txtLat = Box();
        private readonly TextBox _txtLng = Box();
        private readonly TextBlock _lblOrderHint = Hint();

        /// <summary>
        /// Each panel is a ScrollViewer built once in the constructor and never replaced, so hosts
        /// can keep the reference.
        /// </summary>
        public object ProductPanel { get; }
        public object OrderPanel { get; }

        /// <summary>
        /// The inputs are fields rather than locals so LoadAsync, SetShopStore and the save methods
        /// can reach them. Each hint label goes last in its panel, under the inputs it reports on.
        /// </summary>
        public MiniShopSettingsPanels()
        {
            var p = new StackPanel();
            p.Children.Add(_chkShowSoldOut);
            p.Children.Add(_chkShowStock);
            p.Children.Add(Row("每单每个商品限购（件）", _txtMaxQty, "0 = 不限"));
            p.Children.Add(_lblProductHint);
            ProductPanel = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = p };

            var o = new StackPanel();
            o.Children.Add(_lblStore);
            o.Children.Add(_chkPickup);
            o.Children.Add(_chkDelivery);
            o.Children.Add(_chkAutoAccept);
            o.Children.Add(Row("发货后自动完成（小时）", _txtAutoComplete, "0 = 不自动完成"));
            o.Children.Add(Row("配送圆心纬度", _txtLat, "配送范围按这个点算；默认取团购门店坐标"));
            // The empty suffix makes Row add no trailing text. The latitude row's note covers both
            // coordinates.
            o.Children.Add(Row("配送圆心经度", _txtLng, ""));
            o.Children.Add(_lblOrderHint);
            OrderPanel = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = o };
        }

        /// <summary>读团购设置，填两块面板。</summary>
        public async Task LoadAsync()
        {
            // A failed request, a body that is not JSON, or a type conversion that fails all land
            // in the catch. The message then goes into both hints.
            try
            {
                var root = JObject.Parse(await ApiHelper.GetAsync("/api/shop/config"));
                // Success must be literally true, and data must be an object. A missing error text
                // leaves just the prefix.
                if (root.Value<bool?>("success") != true || !(root["data"] is JObject d))
                {
                    _lblProductHint.Text = _lblOrderHint.Text = "读取团购设置失败：" + root.Value<string>("error");
                    return;
                }
                // 没有值时：售罄展示、自提与送货都开，其余关/0
                _chkShowSoldOut.IsChecked = d.Value<bool?>("showSoldOut") ?? true;
                _chkShowStock.IsChecked = d.Value<bool?>("showStock") ?? false;
                // Written with the invariant culture so the text round-trips through TryInt, which
                // parses with the invariant culture too.
                _txtMaxQty.Text = (d.Value<int?>("maxQtyPerOrder") ?? 0).ToString(CultureInfo.InvariantCulture);
                _chkPickup.IsChecked = d.Value<bool?>("pickupEnabled") ?? true;
                _chkDelivery.IsChecked = d.Value<bool?>("deliveryEnabled") ?? true;
                _chkAutoAccept.IsChecked = d.Value<bool?>("autoAccept") ?? false;
                _txtAutoComplete.Text = (d.Value<int?>("autoCompleteHours") ?? 0).ToString(CultureInfo.InvariantCulture);
                // A missing coordinate leaves its box as it is, so a value SetShopStore wrote
                // earlier survives the load. A loaded coordinate always overwrites the box.
                var lat = d.Value<double?>("storeLat");
                var lng = d.Value<double?>("storeLng");
                // "0.######" keeps at most six decimals and drops trailing zeros. For example,
                // 31.2304 gives "31.2304" and 120.0 gives "120".
                if (lat.HasValue) _txtLat.Text = lat.Value.ToString("0.######", CultureInfo.InvariantCulture);
                if (lng.HasValue) _txtLng.Text = lng.Value.ToString("0.######", CultureInfo.InvariantCulture);
                // Clears any earlier read or save error from both panels.
                _lblProductHint.Text = _lblOrderHint.Text = "";
            }
            catch (Exception ex)
            {
                _lblProductHint.Text = _lblOrderHint.Text = "读取团购设置失败：" + ex.Message;
            }
        }

        /// <summary>团购门店变了：订单面板显示门店名，配送圆心没填时用门店坐标。</summary>
        public void SetShopStore(int storeId, string name, double lat, double lng)
        {
            // A store id of 0 or below, or an empty name, shows the default-rule text instead of a
            // name.
            _lblStore.Text = "团购门店：" + (storeId > 0 && !string.IsNullOrEmpty(name) ? name : "按默认规则");
            // Only fills an empty box, so a loaded or typed centre is never replaced. A coordinate
            // of exactly 0 is treated as unset, matching TryCoord, which reads an empty box as 0.
            if (string.IsNullOrWhiteSpace(_txtLat.Text) && lat != 0) _txtLat.Text = lat.ToString("0.######", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(_txtLng.Text) && lng != 0) _txtLng.Text = lng.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Posts only the three product keys, so the order settings on the server are not touched.
        /// Returns false without posting when the limit is invalid.
        /// </summary>
        public async Task<bool> SaveProductAsync()
        {
            // Blank passes as 0. Negative numbers, decimals such as "1.5" and text with thousands
            // separators are rejected.
            if (!TryInt(_txtMaxQty.Text, out var maxQty) || maxQty < 0)
            {
                _lblProductHint.Text = "限购件数请填 0 或正整数";
                return false;
            }
            return await PostAsync(new JObject
            {
                ["showSoldOut"] = _chkShowSoldOut.IsChecked == true,
                ["showStock"] = _chkShowStock.IsChecked == true,
                ["maxQtyPerOrder"] = maxQty
            }, _lblProductHint);
        }

        public async Task<bool> SaveOrderAsync()
        {
            // Same rule as the purchase limit: blank is 0, and only whole numbers of 0 or more
            // pass.
            if (!TryInt(_txtAutoComplete.Text, out var hours) || hours < 0)
            {
                _lblOrderHint.Text = "自动完成小时数请填 0 或正整数";
                return false;
            }
            // A blank coordinate is accepted and sent as 0. A value out of range, such as latitude
            // 91, fails. A comma decimal such as "31,5" fails too, because the invariant culture
            // is used.
            if (!TryCoord(_txtLat.Text, 90, out var lat) || !TryCoord(_txtLng.Text, 180, out var lng))
            {
                _lblOrderHint.Text = "配送圆心经纬度格式不对（纬度 -90~90，经度 -180~180）";
                return false;
            }
            // Checked after the number formats, so a format error is reported first. Nothing is
            // posted while both options are off.
            if (_chkPickup.IsChecked != true && _chkDelivery.IsChecked != true)
            {
                _lblOrderHint.Text = "自提和送货至少开一个，否则顾客没法下单";
                return false;
            }
            // A blank coordinate box is sent as 0 here, not omitted.
            return await PostAsync(new JObject
            {
                ["pickupEnabled"] = _chkPickup.IsChecked == true,
                ["deliveryEnabled"] = _chkDelivery.IsChecked == true,
                ["autoAccept"] = _chkAutoAccept.IsChecked == true,
                ["autoCompleteHours"] = hours,
                ["storeLat"] = lat,
                ["storeLng"] = lng
            }, _lblOrderHint);
        }

        /// <summary>
        /// Shared by both saves. Returns true only when success is true. On failure, the hint
        /// prefers the error text and then the message text. With neither, only the prefix shows.
        /// </summary>
        private static async Task<bool> PostAsync(JObject body, TextBlock hint)
        {
            try
            {
                var r = JObject.Parse(await ApiHelper.PostAsync("/api/shop/config/save", body));
                if (!(r.Value<bool?>("success") ?? false))
                {
                    hint.Text = "保存失败：" + (r.Value<string>("error") ?? r.Value<string>("message"));
                    return false;
                }
                hint.Text = "";
                return true;
            }
            catch (Exception ex)
            {
                hint.Text = "保存失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Null or blank input gives 0 and true. NumberStyles.Integer allows surrounding spaces and
        /// a leading sign, but no decimal point or thousands separator.
        /// </summary>
        private static bool TryInt(string text, out int v)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) { v = 0; return true; }
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>空 = 0（未设置）；否则须在 ±limit 之内。</summary>
        private static bool TryCoord(string text, double limit, out double v)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) { v = 0; return true; }
            // Text such as "NaN" parses but fails both comparisons, so it is rejected like any
            // out-of-range value.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= -limit && v <= limit;
        }

        private static CheckBox Check(string text)
        {
            var cb = new CheckBox { Content = text, FontSize = 13, Margin = new Thickness(0, 0, 0, 10) };
            // A resource reference instead of a fixed brush, so the text colour follows a theme
            // switch.
            cb.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            return cb;
        }

        private static TextBox Box()
        {
            return new TextBox { Width = 160, Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
        }

        private static TextBlock Hint()
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            return tb;
        }

        /// <summary>
        /// The label has a fixed width of 170 so the input boxes line up in one column across rows.
        /// An empty suffix adds no third element.
        /// </summary>
        private static FrameworkElement Row(string label, UIElement input, string suffix)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var lbl = new TextBlock { Text = label, Width = 170, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            row.Children.Add(lbl);
            row.Children.Add(input);
            if (!string.IsNullOrEmpty(suffix))
            {
                var s = new TextBlock { Text = suffix, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), FontSize = 12 };
                s.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
                row.Children.Add(s);
            }
            return row;
        }
    }
}
