/*
 * Shows the stores loaded from the server in a list, filters that list in memory by a keyword, and
 * opens an editor for each store as a tab in the main window. LoadStoresAsync refills _stores, and
 * ApplyStoreFilter rebuilds the visible list from it, so a reload keeps the current keyword. The
 * editor is built entirely in code. Its info tab saves through POST or PUT, then closes the tab
 * and reloads the list. Existing stores also get a mini-program QR code tab and a per-store device
 * configuration tab. The configuration tab uses ChoiceGroup toggle rows and a DevState holder: it
 * sets defaults first, lets an async read overwrite them, and saves "inherit" choices as empty
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class StoreManageControl : UserControl
    {
        /// <summary>
        /// Holds the full, unfiltered result of the last successful load. Only LoadStoresAsync
        /// writes it. ApplyStoreFilter reads it on every keystroke, so filtering never goes back to
        /// the server.
        /// </summary>
        private List<StoreItem> _stores = new List<StoreItem>();

        public StoreManageControl()
        {
            InitializeComponent();
        }

        #region 数据加载

        /// <summary>
        /// First load when the control appears. A failure here is shown in a message box, while
        /// ReloadData discards the same kind of failure.
        /// </summary>
        private async void StoreManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try { await LoadStoresAsync(); }
            catch (Exception ex) { ModernMessageBox.Show("加载门店失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
        }

        /// <summary>
        /// Entry point for other code that wants a refresh. It is async void, so callers cannot
        /// await it, and any exception is discarded, leaving whatever list was shown before.
        /// </summary>
        public async void ReloadData()
        {
            try { await LoadStoresAsync(); } catch { }
        }

        private async System.Threading.Tasks.Task LoadStoresAsync()
        {
            // The response must be a JSON object. Parse throws for anything else, and the caller's
            // catch handles that.
            string body = await ApiHelper.GetAsync("/api/stores");
            var json = JObject.Parse(body);
            // A missing or non-array "data" becomes an empty array, so the loop adds nothing and
            // the view ends up empty instead of throwing.
            var data = json["data"] as JArray ?? new JArray();
            // Clear runs only after the request and parse have both succeeded, so a network or
            // parse failure leaves the previous list intact.
            _stores.Clear();
            // Each element is cast to JObject. A non-object element throws here, which ends the
            // loop before ApplyStoreFilter runs and leaves _stores only partly refilled.
            foreach (JObject item in data)
            {
                // Missing string fields become "" so later code can call Code.Length or
                // WarehouseName.Length without null checks. Status defaults to "active" and
                // DeliveryPriceMode to "delivery", which are the same options the editor
                // preselects when a value is unrecognised.
                _stores.Add(new StoreItem
                {
                    Id = ApiHelper.SafeGetInt(item, "id"),
                    Code = item.Value<string>("code") ?? "",
                    Name = item.Value<string>("name") ?? "",
                    Phone = item.Value<string>("phone") ?? "",
                    Address = item.Value<string>("address") ?? "",
                    Status = item.Value<string>("status") ?? "active",
                    DeliveryPriceMode = item.Value<string>("deliveryPriceMode") ?? "delivery",
                    Latitude = item.Value<string>("latitude") ?? "",
                    Longitude = item.Value<string>("longitude") ?? "",
                    Region = item.Value<string>("region") ?? "",
                    WarehouseId = ApiHelper.SafeGetInt(item, "warehouse_id"),
                    WarehouseName = item.Value<string>("warehouse_name") ?? "",
                });
            }
            // Re-applies the current keyword, so a reload triggered by a save or cleanup keeps the
            // user's filter.
            ApplyStoreFilter();
        }

        #endregion

        #region 筛选

        /// <summary>
        /// The null checks on the named XAML elements cover calls that arrive before those elements
        /// are assigned, such as a TextChanged raised while the control is still being initialised.
        /// </summary>
        private void ApplyStoreFilter()
        {
            if (StoreItems == null) return;
            // The keyword is trimmed and lower-cased with the invariant culture. For example, "
            // ABC " becomes "abc", which matches a name "Abc Store" or a code "abc01". A missing
            // FilterKeyword counts as no keyword.
            string kw = FilterKeyword != null ? (FilterKeyword.Text ?? "").Trim().ToLowerInvariant() : "";
            // An empty keyword keeps every store. Otherwise a store is kept when any one of name,
            // code, phone, address or region contains the keyword as a substring, with null fields
            // treated as "". The result is copied into a new list each time.
            var data = new System.Collections.Generic.List<StoreItem>(_stores.Where(s => kw.Length == 0 || (s.Name ?? "").ToLowerInvariant().Contains(kw) || (s.Code ?? "").ToLowerInvariant().Contains(kw) || (s.Phone ?? "").ToLowerInvariant().Contains(kw) || (s.Address ?? "").ToLowerInvariant().Contains(kw) || (s.Region ?? "").ToLowerInvariant().Contains(kw)));
            // Detaching the old source before assigning the new list makes the items control
            // rebuild its rows from scratch.
            StoreItems.ItemsSource = null;
            StoreItems.ItemsSource = data;
        }

        private void FilterKeyword_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder checks the raw text, not the trimmed keyword. So a box holding only
            // spaces hides the placeholder while the filter still treats it as empty and shows
            // every store.
            if (FilterPlaceholder != null)
                FilterPlaceholder.Visibility = string.IsNullOrEmpty(FilterKeyword.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Filters on every keystroke against the cached _stores; no request is made.
            ApplyStoreFilter();
        }

        #endregion

        #region 编辑对话框（Tab容器：门店信息 + 小程序码）

        /// <summary>
        /// The row's Tag carries its StoreItem. Any sender or Tag of another type is ignored, so no
        /// editor opens.
        /// </summary>
        private void StoreRow_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                var store = fe.Tag as StoreItem;
                if (store != null) ShowEditDialog(store);
            }
        }

        /// <summary>
        /// Marking the event handled stops this mouse event from bubbling on to a containing
        /// element's handler for the same routed event, so one click opens one editor.
        /// </summary>
        private void BtnEdit_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                var store = fe.Tag as StoreItem;
                if (store != null) ShowEditDialog(store);
            }
            e.Handled = true;
        }

        /// <summary>
        /// A null store is the signal for "create new" throughout ShowEditDialog.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e) => ShowEditDialog(null);

        /// <summary>
        /// Builds the editor tab by hand and hands it to the main window under tabKey. If the
        /// control is not hosted in MainWindow, nothing opens.
        /// </summary>
        private async void ShowEditDialog(StoreItem store)
        {
            var mainWin = Window.GetWindow(this) as TalraNix.Client.WPF.Views.MainWindow;
            if (mainWin == null) return;
            bool isNew = store == null;
            // All new-store editors share the key "store_edit_new", while existing stores get a
            // per-id key, such as "store_edit_42" for Id 42. Cancel and a successful save both
            // close the tab by this same key.
            string tabKey = isNew ? "store_edit_new" : "store_edit_" + store.Id;
            string pageTitle = isNew ? "新增门店" : "编辑门店";

            var tabContainer = new TabControl
            {
                Margin = new Thickness(0),
                BorderThickness = new Thickness(0),
            };
            tabContainer.SetResourceReference(TabControl.BackgroundProperty, "CardBg");

            // ========== Tab 1：门店信息 ==========
            var infoPanel = new StackPanel { Margin = new Thickness(16) };

            // The code is never editable here. A new store shows a "generated after save" text,
            // and an existing store with an empty code shows a pending text. This relies on Code
            // never being null, which LoadStoresAsync guarantees.
            string storeCode = isNew ? "（保存后自动生成）" : (store.Code.Length == 0 ? "（待补发）" : store.Code);
            var tbCode = new TextBox { Text = storeCode, IsReadOnly = true, FontSize = 13, Width = 180, Padding = new Thickness(8, 5, 8, 5), HorizontalAlignment = HorizontalAlignment.Left };
            tbCode.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            tbCode.SetResourceReference(Control.ForegroundProperty, "TextMuted");
            tbCode.SetResourceReference(Control.BorderBrushProperty, "Border");
            infoPanel.Children.Add(CreateFieldRow("编码", tbCode));

            // The name is the only field validated on save. Phone, address and region may be left
            // empty.
            var nameBox = new TextBox { Text = isNew ? "" : store.Name, FontSize = 13, Width = 220, Padding = new Thickness(8, 5, 8, 5), HorizontalAlignment = HorizontalAlignment.Left };
            nameBox.SetResourceReference(Control.BackgroundProperty, "InputBg");
            nameBox.SetResourceReference(Control.ForegroundProperty, "InputFg");
            nameBox.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            infoPanel.Children.Add(CreateFieldRow("门店名称", nameBox));

            var phoneBox = new TextBox { Text = isNew ? "" : store.Phone, FontSize = 13, Width = 180, Padding = new Thickness(8, 5, 8, 5), HorizontalAlignment = HorizontalAlignment.Left };
            phoneBox.SetResourceReference(Control.BackgroundProperty, "InputBg");
            phoneBox.SetResourceReference(Control.ForegroundProperty, "InputFg");
            phoneBox.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            infoPanel.Children.Add(CreateFieldRow("电话", phoneBox));

            var addressBox = new TextBox
            {
                Text = isNew ? "" : store.Address,
                FontSize = 13,
                Width = 260,
                Padding = new Thickness(8, 5, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = false,
                MinHeight = 30,
            };
            addressBox.SetResourceReference(Control.BackgroundProperty, "InputBg");
            addressBox.SetResourceReference(Control.ForegroundProperty, "InputFg");
            addressBox.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            infoPanel.Children.Add(CreateFieldRow("地址", addressBox));

            // Region is free text. As the tooltip says, an empty value means the store has no area
            // assigned, and it is saved trimmed like the other fields.
            var regionBox = new TextBox
            {
                Text = isNew ? "" : (store.Region ?? ""),
                FontSize = 13, Width = 180, Padding = new Thickness(8, 5, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "门店所属区域/片区，如“城东片区”“华东区”。留空表示未划分。",
            };
            regionBox.SetResourceReference(Control.BackgroundProperty, "InputBg");
            regionBox.SetResourceReference(Control.ForegroundProperty, "InputFg");
            regionBox.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            infoPanel.Children.Add(CreateFieldRow("区域", regionBox));

            // These locals hold the coordinates as strings. Both the map-picker lambda and the
            // save lambda capture them, so a pick made in the dialog is what gets saved, with no
            // separate field.
            string lat = isNew ? "" : (store.Latitude ?? ""), lng = isNew ? "" : (store.Longitude ?? "");
            var locText = new TextBlock
            {
                Text = string.IsNullOrEmpty(lat) || string.IsNullOrEmpty(lng) ? "未设置" : lat + ", " + lng,
                FontSize = 13, VerticalAlignment = VerticalAlignment.Center, MinWidth = 170
            };
            locText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            var pickBtn = new Button
            {
                Content = "地图选点…", Width = 100, Height = 30, FontSize = 13,
                Margin = new Thickness(8, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand
            };
            pickBtn.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            pickBtn.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            pickBtn.SetResourceReference(Control.BorderBrushProperty, "Border");
            pickBtn.Click += (s, ev) =>
            {
                // Unset or unparsable coordinates reach the picker as 0. Parsing uses the
                // invariant culture, so a value like "31.230400" reads the same on any system
                // locale.
                double curLat = 0, curLng = 0;
                double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out curLat);
                double.TryParse(lng, NumberStyles.Float, CultureInfo.InvariantCulture, out curLng);
                // The picker is modal and owned by the host window, so the editor stays blocked
                // until the user confirms or cancels.
                var picker = new ShopMapPickerWindow(curLat, curLng, 3, isNew ? "新门店位置" : "门店位置 · " + store.Name)
                { Owner = Window.GetWindow(this) };
                // Coordinates change only when the picker returns true. Cancelling keeps the
                // previous lat/lng, including empty ones.
                if (picker.ShowDialog() == true)
                {
                    // Stored with exactly six decimals and a dot separator. For example, 31.2304
                    // becomes "31.230400" whatever the system locale.
                    lat = picker.PickedLat.ToString("0.000000", CultureInfo.InvariantCulture);
                    lng = picker.PickedLng.ToString("0.000000", CultureInfo.InvariantCulture);
                    locText.Text = lat + ", " + lng;
                }
            };
            var coordRow = new StackPanel { Orientation = Orientation.Horizontal };
            coordRow.Children.Add(locText);
            coordRow.Children.Add(pickBtn);
            infoPanel.Children.Add(CreateFieldRow("坐标", coordRow));

            var statusBox = new ComboBox { Width = 120, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Left };
            statusBox.Items.Add(new ComboBoxItem { Content = "启用", Tag = "active" });
            statusBox.Items.Add(new ComboBoxItem { Content = "停用", Tag = "disabled" });
            // Any status other than "disabled" selects the first item. So an unexpected value such
            // as "paused" shows as active and would be saved back as "active".
            statusBox.SelectedIndex = isNew || store.Status != "disabled" ? 0 : 1;
            infoPanel.Children.Add(CreateFieldRow("状态", statusBox));

            var priceModeBox = new ComboBox { Width = 160, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Left };
            priceModeBox.Items.Add(new ComboBoxItem { Content = "配送价", Tag = "delivery" });
            priceModeBox.Items.Add(new ComboBoxItem { Content = "成本价", Tag = "cost" });
            // The same rule applies here: only an exact "cost" selects the cost-price item. Any
            // other value, including an empty one, shows and saves as "delivery".
            priceModeBox.SelectedIndex = isNew || store.DeliveryPriceMode != "cost" ? 0 : 1;
            infoPanel.Children.Add(CreateFieldRow("配送取价模式", priceModeBox));

            var priceModeHint = new TextBlock
            {
                Text = "配送价：按出库门店商品档案里的配送价开单，开单时可改价；审核后入库门店按单据价进成本，出库门店按成本结转、差额计为出库门店利润。\n" +
                       "成本价：取出库门店成本明细的上一行成本单价，开单时不可改价；审核后入库门店按同一成本平移，出库门店不产生利润。\n" +
                       "说明：模式配置在收货（入库）门店上；之前已在用的门店默认按配送价。",
                FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 520,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            priceModeHint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            infoPanel.Children.Add(priceModeHint);

            // The warehouse line is display only. Nothing from it goes into the save payload.
            var tbWh = new TextBlock
            {
                Text = isNew ? "保存门店后自动生成默认仓库" : (store.WarehouseId > 0 ? $"{(store.WarehouseName.Length > 0 ? "仓库: " + store.WarehouseName : "")}（保存门店后自动生成）" : "保存门店后自动生成"),
                FontSize = 12, TextWrapping = TextWrapping.Wrap
            };
            tbWh.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            infoPanel.Children.Add(CreateFieldRow("默认仓库", tbWh));

            var tabInfo = new TabItem { Header = "门店信息", Content = infoPanel };
            tabContainer.Items.Add(tabInfo);

            // ========== Tab 2：小程序码 & 门店配置（仅编辑模式） ==========
            QrTabState qrState = null;
            // The QR code and device configuration tabs both need store.Id on the server, so a
            // store that has not been saved yet gets only the info tab.
            if (!isNew)
            {
                // Building the QR tab also starts a background lookup for an already generated
                // code.
                qrState = BuildQrTabContent(store);
                var tabQr = new TabItem { Header = "小程序码", Content = qrState.Panel };
                tabContainer.Items.Add(tabQr);

                var tabDevice = new TabItem { Header = "门店配置", Content = BuildDeviceConfigPanel(store) };
                tabContainer.Items.Add(tabDevice);
            }

            // ========== 底部按钮 ==========
            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(16, 0, 16, 16)
            };

            var btnCancel = new Button { Content = "取消", Width = 80, Height = 34, FontSize = 13 };
            btnCancel.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            btnCancel.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
            btnCancel.SetResourceReference(Control.BorderBrushProperty, "Border");
            // Cancel closes the tab without saving, and edits are simply discarded.
            btnCancel.Click += (s2, ev2) => mainWin.CloseCustomTab(tabKey);

            var btnSave = new Button { Content = "保存", Width = 90, Height = 34, FontSize = 13, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("PrimaryButton") };
            // The saving flag and the disabled button keep a second click from sending a duplicate
            // request while one is running. Both are reset only on failure, because success closes
            // the tab.
            bool saving = false;
            btnSave.Click += async (s2, ev2) =>
            {
                if (saving) return;
                // Reading .Text directly is fine because a TextBox's Text is not null by default.
                // A name of only spaces trims to empty and is rejected.
                string name = nameBox.Text.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    ModernMessageBox.Show("请输入门店名称", "提示", ModernMessageBox.MsgBoxType.Warning);
                    nameBox.Focus();
                    return;
                }
                string phone = phoneBox.Text.Trim(), address = addressBox.Text.Trim(), regionNew = regionBox.Text.Trim();
                // The casts rely on SelectedIndex having been set when the combos were built, so
                // SelectedItem is always a ComboBoxItem here.
                string status = ((ComboBoxItem)statusBox.SelectedItem).Tag?.ToString() ?? "active";
                string priceMode = ((ComboBoxItem)priceModeBox.SelectedItem).Tag?.ToString() ?? "delivery";
                saving = true;
                btnSave.IsEnabled = false;
                try
                {
                    // Coordinates come from the captured locals and may be empty strings when
                    // never set. Region is sent trimmed, so clearing the box sends "".
                    var payload = new { name, phone, address, region = regionNew, status, deliveryPriceMode = priceMode, latitude = lat ?? "", longitude = lng ?? "" };
                    // A new store is POSTed to the collection. An existing store is PUT to its own
                    // id, such as /api/stores/42.
                    if (isNew)
                        await ApiHelper.PostAsync("/api/stores", payload);
                    else
                        await ApiHelper.PutAsync("/api/stores/" + store.Id, payload);
                    // The tab closes before the list reloads. A reload failure is swallowed, so
                    // the save still counts as done.
                    mainWin.CloseCustomTab(tabKey);
                    try { await LoadStoresAsync(); } catch { }
                }
                catch (Exception ex)
                {
                    // Only a failed save re-enables the button, so the user can correct the input
                    // and try again in the same tab.
                    ModernMessageBox.Show("保存失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
                    saving = false;
                    btnSave.IsEnabled = true;
                }
            };

            buttonsPanel.Children.Add(btnSave);
            buttonsPanel.Children.Add(btnCancel);

            // The button strip is docked to the bottom and added first. The tab control, added
            // last, fills the remaining space because a DockPanel's last child fills by default.
            var outerPanel = new DockPanel();
            DockPanel.SetDock(buttonsPanel, Dock.Bottom);
            outerPanel.Children.Add(buttonsPanel);
            outerPanel.Children.Add(tabContainer);

            // 外层 Border
            var content = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(4) };
            content.SetResourceReference(Border.BackgroundProperty, "CardBg");
            content.SetResourceReference(Border.BorderBrushProperty, "Border");
            content.Child = outerPanel;

            // The finished content is handed to the main window as a custom tab under tabKey, with
            // the page title chosen above.
            mainWin.OpenCustomTab(tabKey, pageTitle, content, "management");
        }

        /// <summary>
        /// Stacks a small label above the given control, with 12 units of space below each row,
        /// giving the info tab a single column of fields.
        /// </summary>
        private StackPanel CreateFieldRow(string label, UIElement control)
        {
            var p = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            var lbl = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            p.Children.Add(lbl);
            p.Children.Add(control);
            return p;
        }

        #endregion

        #region 小程序码（Tab 内容）

        /// <summary>
        /// Shared state for one store's QR tab. The generate, cached-load, show and download paths
        /// all read and write the same instance. QrBytes stays null until a valid image arrives,
        /// and QrFormat picks the download extension.
        /// </summary>
        private class QrTabState
        {
            public StackPanel Panel;
            public CheckBox ChkTrial;
            public Image QrImage;
            public TextBlock Placeholder;
            public Button BtnDownload;
            public byte[] QrBytes;
            public string QrFormat = "png";
        }

        /// <summary>
        /// Builds the QR tab and wires its buttons through closures over the same store and st. It
        /// ends by starting the cached lookup, so an existing code can appear without a click.
        /// </summary>
        private QrTabState BuildQrTabContent(StoreItem store)
        {
            var st = new QrTabState();
            st.Panel = new StackPanel { Margin = new Thickness(16) };

            var desc = new TextBlock
            {
                Text = "为该门店生成会员小程序码，顾客扫码后进入会员页面。可选择正式版或体验版。",
                FontSize = 12, Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap
            };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            st.Panel.Children.Add(desc);

            st.ChkTrial = new CheckBox
            {
                Content = "生成体验版（测试阶段勾选，正式发布后取消）",
                FontSize = 12, Margin = new Thickness(0, 0, 0, 12), IsChecked = false
            };
            st.ChkTrial.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
            st.Panel.Children.Add(st.ChkTrial);

            st.Placeholder = new TextBlock
            {
                Text = "点击下方按钮生成该门店的小程序码",
                FontSize = 12, Margin = new Thickness(0, 4, 0, 8)
            };
            st.Placeholder.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            st.Panel.Children.Add(st.Placeholder);

            st.QrImage = new Image
            {
                Width = 220, Height = 220, Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed
            };
            st.Panel.Children.Add(st.QrImage);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };

            var btnGen = new Button
            {
                Content = "生成小程序码",
                Padding = new Thickness(16, 7, 16, 7), FontSize = 13,
                Margin = new Thickness(0, 0, 10, 0),
                Style = (Style)FindResource("PrimaryButton")
            };
            // The async lambda awaits GenQrCodeAsync, whose own try/catch turns request failures
            // into message boxes.
            btnGen.Click += async (s, ev) => await GenQrCodeAsync(store, st, btnGen);
            btnRow.Children.Add(btnGen);

            st.BtnDownload = new Button
            {
                Content = "下载",
                Padding = new Thickness(16, 7, 16, 7), FontSize = 13,
                Visibility = Visibility.Collapsed
            };
            st.BtnDownload.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
            st.BtnDownload.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
            st.BtnDownload.SetResourceReference(Control.BorderBrushProperty, "Border");
            // Download uses whatever bytes the last successful generate or cached load stored in
            // st.
            st.BtnDownload.Click += (s, ev) => DownloadQrCode(store, st);
            btnRow.Children.Add(st.BtnDownload);

            st.Panel.Children.Add(btnRow);

            var hint = new TextBlock
            {
                Text = "生成尺寸 1280x1280 像素，适合印刷使用",
                FontSize = 11, Margin = new Thickness(0, 4, 0, 0)
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            st.Panel.Children.Add(hint);

            // Called last, so every control that ShowQrImage touches already exists. It is async
            // void and returns at once, so the image may appear after the tab is shown.
            LoadCachedQrCode(store, st);
            return st;
        }

        /// <summary>
        /// The checkbox maps to "trial" when ticked and "release" otherwise. The cached lookup runs
        /// while the box is still unticked, so it always asks for the release code.
        /// </summary>
        private string GetEnvVersion(QrTabState st)
        {
            return (st.ChkTrial != null && st.ChkTrial.IsChecked == true) ? "trial" : "release";
        }

        private async System.Threading.Tasks.Task GenQrCodeAsync(StoreItem store, QrTabState st, Button btnGen)
        {
            // The button is disabled for the whole request, and the finally block restores its
            // text and state even on the early returns below.
            btnGen.Content = "生成中...";
            btnGen.IsEnabled = false;
            try
            {
                // A customer id from the current session is required. Without one, no request is
                // made.
                string custId = CurrentSession.CustomerId;
                if (string.IsNullOrEmpty(custId))
                {
                    ModernMessageBox.Show("无法获取商户ID，请重新登录", "错误", ModernMessageBox.MsgBoxType.Error);
                    return;
                }

                string envVer = GetEnvVersion(st);
                byte[] bytes = await ApiHelper.GetBytesAsync(
                    "/api/miniprogram/qrcode?customer_id=" + custId + "&store_id=" + store.Id + "&env_version=" + envVer, 15000);

                // A null or empty reply is treated as failure, and any previously shown image is
                // kept.
                if (bytes == null || bytes.Length == 0)
                {
                    ModernMessageBox.Show("生成失败：服务器返回空数据", "错误", ModernMessageBox.MsgBoxType.Error);
                    return;
                }

                // Error replies arrive as JSON, so a first byte of '{' marks an error. The "error"
                // field is shown when the text parses, and the whole text otherwise.
                if (bytes[0] == (byte)'{')
                {
                    string text = Encoding.UTF8.GetString(bytes);
                    string errMsg = text;
                    try { errMsg = JObject.Parse(text).Value<string>("error") ?? text; } catch { }
                    ModernMessageBox.Show("生成失败：" + errMsg, "错误", ModernMessageBox.MsgBoxType.Error);
                    return;
                }

                // The reply must start with a known image signature: 0x89 'P' 'N' 'G' for PNG, or
                // FF D8 FF for JPEG. Anything else is rejected before it reaches BitmapImage.
                bool isPng = bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
                bool isJpg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
                if (!isPng && !isJpg)
                {
                    ModernMessageBox.Show("生成失败：服务器返回了无效的图片数据", "错误", ModernMessageBox.MsgBoxType.Error);
                    return;
                }

                // Bytes are kept only after validation, and JPEG takes precedence when choosing
                // the extension for a later download.
                st.QrBytes = bytes;
                st.QrFormat = isJpg ? "jpg" : "png";
                ShowQrImage(st, bytes);
                string typeLabel = envVer == "trial" ? "体验版" : "正式版";
                ModernMessageBox.Show(store.Name + " 的小程序码(" + typeLabel + ")生成成功", "成功", ModernMessageBox.MsgBoxType.Info);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("生成失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
            finally
            {
                btnGen.Content = "生成小程序码";
                btnGen.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same endpoint as generation, with check_only=1 added. Every failure, empty reply, JSON
        /// reply or non-image reply returns silently and leaves the placeholder visible.
        /// </summary>
        private async void LoadCachedQrCode(StoreItem store, QrTabState st)
        {
            try
            {
                string custId = CurrentSession.CustomerId;
                if (string.IsNullOrEmpty(custId)) return;

                string envVer = GetEnvVersion(st);
                byte[] bytes = await ApiHelper.GetBytesAsync(
                    "/api/miniprogram/qrcode?customer_id=" + custId + "&store_id=" + store.Id + "&env_version=" + envVer + "&check_only=1", 15000);
                if (bytes == null || bytes.Length == 0) return;
                if (bytes[0] == (byte)'{') return;
                bool isPng = bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
                bool isJpg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
                if (!isPng && !isJpg) return;

                st.QrBytes = bytes;
                st.QrFormat = isJpg ? "jpg" : "png";
                ShowQrImage(st, bytes);
            }
            catch { }
        }

        private void ShowQrImage(QrTabState st, byte[] bytes)
        {
            // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream at the end
            // of the using block does not affect the image.
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                // Freezing makes the bitmap immutable, so it can be assigned as a Source without
                // further change tracking.
                bmp.Freeze();
            }
            // Showing the image also reveals the download button and hides the placeholder. This
            // is the only place those three visibilities change.
            st.QrImage.Source = bmp;
            st.QrImage.Visibility = Visibility.Visible;
            st.BtnDownload.Visibility = Visibility.Visible;
            st.Placeholder.Visibility = Visibility.Collapsed;
        }

        private void DownloadQrCode(StoreItem store, QrTabState st)
        {
            // Nothing happens before a valid image has been stored. The download button is hidden
            // until then anyway.
            if (st.QrBytes == null) return;
            try
            {
                bool isJpg = st.QrFormat == "jpg";
                // Every invalid file-name character splits the name and is replaced by "_". For
                // example, "A/B:C" becomes "A_B_C".
                string safeName = string.Join("_", store.Name.Split(Path.GetInvalidFileNameChars()));
                string ext = isJpg ? ".jpg" : ".png";
                // The extension and the dialog filter both follow QrFormat, so a JPEG reply is
                // saved as .jpg.
                string fileName = safeName + "_小程序码" + ext;
                var dlg = new SaveFileDialog
                {
                    FileName = fileName,
                    Filter = isJpg ? "JPEG 图片|*.jpg|所有文件|*.*" : "PNG 图片|*.png|所有文件|*.*",
                    DefaultExt = ext,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                if (dlg.ShowDialog() == true)
                {
                    // The stored bytes are written exactly as received, replacing any file the
                    // user chose in the dialog.
                    File.WriteAllBytes(dlg.FileName, st.QrBytes);
                    ModernMessageBox.Show("已保存到：" + dlg.FileName, "成功", ModernMessageBox.MsgBoxType.Info);
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("下载失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
        }

        #endregion

        #region 门店配置（每店独立的外设和支付通道）

        #region 复选式开关
        /// <summary>
        /// Built once when the type initialises and shared by every toggle button in the device
        /// configuration tab.
        /// </summary>
        private static readonly System.Windows.Controls.ControlTemplate DeviceChoiceTemplate = BuildChoiceTemplate();

        /// <summary>
        /// The template is a rounded Border whose background, border brush, thickness and padding
        /// are bound to the button, with its content centred. It has no triggers, so the checked
        /// look comes entirely from the brushes that ChoiceGroup.Set assigns.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate BuildChoiceTemplate()
        {
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(6));
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);
            return new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton)) { VisualTree = border };
        }

        /// <summary>
        /// A single-select row of toggle buttons keyed by their Tag strings. Value holds the
        /// selected tag, and Changed lets DevState react to each selection.
        /// </summary>
        private sealed class ChoiceGroup
        {
            public readonly System.Collections.Generic.List<System.Windows.Controls.Primitives.ToggleButton> Buttons
                = new System.Collections.Generic.List<System.Windows.Controls.Primitives.ToggleButton>();
            public string Value = "";

            public System.Action Changed;

            /// <summary>
            /// Checks only the button whose Tag equals the value, and null becomes "". An unknown
            /// value, such as "5" for the copies row, leaves no button checked but is still stored
            /// in Value and saved back. Changed fires on every call, even when the value is
            /// unchanged.
            /// </summary>
            public void Set(string value)
            {
                Value = value ?? "";
                foreach (var b in Buttons)
                {
                    bool on = (b.Tag as string) == Value;
                    b.IsChecked = on;
                    if (on)
                    {
                        b.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
                        b.SetResourceReference(Control.BorderBrushProperty, "PrimaryBrush");
                        // Setting Foreground locally replaces any resource reference. The else
                        // branch sets the reference again, so a button that was selected and then
                        // deselected returns to the theme colour.
                        b.Foreground = System.Windows.Media.Brushes.White;
                    }
                    else
                    {
                        b.SetResourceReference(Control.BackgroundProperty, "CardBg");
                        b.SetResourceReference(Control.BorderBrushProperty, "Border");
                        b.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                    }
                }
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Arguments come in tag/label pairs. For example, ("1","Print","0","Skip") gives two
        /// buttons tagged "1" and "0". A trailing unpaired string is ignored by the i + 1 bound.
        /// </summary>
        private static ChoiceGroup AddChoices(System.Windows.Controls.Panel parent, params string[] tagThenLabel)
        {
            var group = new ChoiceGroup();
            var wrap = new System.Windows.Controls.WrapPanel();
            for (int i = 0; i + 1 < tagThenLabel.Length; i += 2)
            {
                var b = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Content = tagThenLabel[i + 1],
                    Tag = tagThenLabel[i],
                    MinHeight = 32, MinWidth = 88,
                    Padding = new System.Windows.Thickness(12, 0, 12, 0),
                    Margin = new System.Windows.Thickness(0, 0, 8, 8),
                    FontSize = 13,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new System.Windows.Thickness(1),
                    Template = DeviceChoiceTemplate,
                };
                // The tag is copied into a per-iteration local because a for-loop variable
                // captured by the lambda would hold its final value by the time any click runs.
                string tag = tagThenLabel[i];
                // Handling the preview event stops the ToggleButton from toggling itself. So
                // clicking the selected button keeps it selected, and the group controls all
                // checking through Set.
                b.PreviewMouseLeftButtonDown += (s, e) => { group.Set(tag); e.Handled = true; };
                group.Buttons.Add(b);
                wrap.Children.Add(b);
            }
            // The WrapPanel becomes the buttons' Parent, which ApplyPrintVisibility later uses to
            // hide the whole port-type row.
            parent.Children.Add(wrap);
            return group;
        }
        #endregion
        #region 辅助方法

        /// <summary>
        /// Wraps a section body in a rounded, bordered card with a bold title. The device tab has
        /// six of these.
        /// </summary>
        private static System.Windows.Controls.Border DeviceCard(string title, System.Windows.UIElement body)
        {
            var t = new System.Windows.Controls.TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(0, 0, 0, 10),
            };
            t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimary");
            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(t);
            stack.Children.Add(body);
            var card = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(12),
                Padding = new System.Windows.Thickness(16, 14, 16, 8),
                Margin = new System.Windows.Thickness(0, 0, 0, 12),
                Child = stack,
            };
            card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Border");
            card.BorderThickness = new System.Windows.Thickness(1);
            return card;
        }

        /// <summary>
        /// A small secondary-colour label placed above a choice row.
        /// </summary>
        private static System.Windows.Controls.TextBlock DeviceCaption(string text)
        {
            var t = new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 13,
                Margin = new System.Windows.Thickness(0, 2, 0, 4),
            };
            t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
            return t;
        }

        /// <summary>
        /// Wrapped, muted explanatory text. It is also used for the notes that the visibility
        /// methods show and hide.
        /// </summary>
        private static System.Windows.Controls.TextBlock DeviceNote(string text)
        {
            var t = new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
            };
            t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMuted");
            return t;
        }

        /// <summary>
        /// Standard 240-wide input used for merchant numbers and receipt text. The weigh-code box
        /// narrows it afterwards.
        /// </summary>
        private static System.Windows.Controls.TextBox DeviceBox()
        {
            var box = new System.Windows.Controls.TextBox
            {
                FontSize = 13,
                Height = 32,
                Width = 240,
                Padding = new System.Windows.Thickness(8, 0, 8, 0),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            };
            box.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "InputBg");
            box.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "InputFg");
            box.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "InputBorder");
            return box;
        }

        /// <summary>
        /// Non-editable, so users can pick only listed items. SelectCombo can still add a saved
        /// value that is not in the list.
        /// </summary>
        private static System.Windows.Controls.ComboBox DeviceCombo()
        {
            var combo = new System.Windows.Controls.ComboBox
            {
                FontSize = 13,
                Height = 32,
                Width = 240,
                IsEditable = false,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            };
            return combo;
        }

        /// <summary>
        /// Puts a fixed 72-wide label before the editor so the editors line up vertically across
        /// rows.
        /// </summary>
        private static System.Windows.UIElement DeviceRow(string label, System.Windows.FrameworkElement editor)
        {
            var row = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
            };
            var l = new System.Windows.Controls.TextBlock
            {
                Text = label,
                Width = 72,
                FontSize = 13,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            l.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
            row.Children.Add(l);
            row.Children.Add(editor);
            return row;
        }

        /// <summary>
        /// Clears the list and then adds prefix1 through prefix-count. For example, ("COM", 16)
        /// gives COM1 to COM16. Clearing also drops any value SelectCombo appended earlier.
        /// </summary>
        private static void FillNumberedPorts(System.Windows.Controls.ComboBox box, string prefix, int count)
        {
            box.Items.Clear();
            for (int i = 1; i <= count; i++) box.Items.Add(prefix + i);
        }

        // 已保存的值没在下拉里时补进去，门店配置可能填着 COM9 这种
        // 这台机器上不存在的端口，别把它冲掉。
        private static void SelectCombo(System.Windows.Controls.ComboBox box, string value)
        {
            // An empty value selects the first item. An empty list, such as printerName on a
            // machine with no printers, is left with no selection, so ComboValue returns "".
            if (string.IsNullOrEmpty(value))
            {
                if (box.Items.Count > 0) box.SelectedIndex = 0;
                return;
            }
            // ComboBoxItem entries match by Tag or Content, and plain string entries match by
            // equality. For example, "dahua_acs" matches the scaleModel item whose Tag is that
            // string.
            for (int i = 0; i < box.Items.Count; i++)
            {
                var item = box.Items[i];
                var cbi = item as System.Windows.Controls.ComboBoxItem;
                if (cbi != null && (Equals(cbi.Tag, value) || Equals(cbi.Content, value)))
                {
                    box.SelectedIndex = i;
                    return;
                }
                if (item as string == value)
                {
                    box.SelectedIndex = i;
                    return;
                }
            }
            // A value not in the list is appended as a plain string and selected. For example,
            // "COM20" is added after COM16, and ComboValue then returns "COM20".
            box.Items.Add(value);
            box.SelectedIndex = box.Items.Count - 1;
        }

        /// <summary>
        /// Returns the selected item's Tag, then its Content, then the item itself when it is a
        /// plain string. It returns "" when nothing usable is selected.
        /// </summary>
        private static string ComboValue(System.Windows.Controls.ComboBox box)
        {
            var cbi = box.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (cbi != null) return (cbi.Tag as string) ?? (cbi.Content as string) ?? "";
            return box.SelectedItem as string ?? "";
        }

        // "inherit" 是「跟全局走」的标记，JSON 里存空串。
        private static string OrEmpty(string value, string inheritToken)
        {
            // Maps the inherit token to "" and passes every other value through, with null also
            // giving "". For example, OrEmpty("inherit","inherit") gives "", and
            // OrEmpty("port","inherit") gives "port".
            return value == inheritToken ? "" : value ?? "";
        }

        /// <summary>
        /// The reverse of OrEmpty when loading: an empty or missing server value becomes the
        /// fallback, usually "inherit", so the choice rows round-trip.
        /// </summary>
        private static string ValOrDefault(string raw, string fallback)
            => string.IsNullOrEmpty(raw) ? fallback : raw;

        /// <summary>
        /// Holds every control of one store's device configuration tab. The visibility methods and
        /// the save and load code all reach the controls through this one instance.
        /// </summary>
        private sealed class DevState
        {
            public StoreItem store;

            public ChoiceGroup pay;
            public System.Windows.Controls.TextBlock payNote;
            public System.Windows.Controls.StackPanel lakalaPanel;
            public System.Windows.Controls.StackPanel yeepayPanel;
            public System.Windows.Controls.StackPanel sxfPanel;

            public ChoiceGroup portType;
            public System.Windows.Controls.ComboBox portName;
            public ChoiceGroup printMode;
            // 端口类型是 LPT 时换成 LPT1-3
            public void RefillPorts(string keep)
            {
                // LPT gives three ports and COM gives sixteen, and then keep is selected. Passing
                // "" selects the first entry, so switching type resets the port to LPT1 or COM1.
                if (portType.Value == "LPT") StoreManageControl.FillNumberedPorts(portName, "LPT", 3);
                else StoreManageControl.FillNumberedPorts(portName, "COM", 16);
                StoreManageControl.SelectCombo(portName, keep);
            }
            public System.Windows.Controls.TextBlock printNote;
            public System.Windows.UIElement portNameRow, baudRow, driverRow;

            public ChoiceGroup scaleOn;
            public System.Windows.Controls.TextBlock scaleNote;
            public System.Windows.UIElement scalePortRow, scaleModelRow, scaleBaudRow;

            public System.Windows.Controls.ComboBox baud, printerName;
            public System.Windows.Controls.TextBox shopName, subTitle, footer1, footer2;
            public ChoiceGroup autoPrint, copies, paper, drawer;
            public System.Windows.Controls.ComboBox scalePort, scaleModel, scaleBaud;
            public System.Windows.Controls.TextBox weigh;
            public System.Windows.Controls.TextBox lakalaNo, lakalaTerm, yeepayNo, sxfNo, sxfOrg, sxfDevice;
            public System.Windows.Controls.Button btn;

            /// <summary>
            /// Shows the inherit note or the panel for the chosen channel. Text in hidden panels is
            /// kept and is still sent on save.
            /// </summary>
            public void ApplyVisibility()
            {
                payNote.Visibility = pay.Value == "inherit" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                lakalaPanel.Visibility = pay.Value == "lakala" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                yeepayPanel.Visibility = pay.Value == "yeepay" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                sxfPanel.Visibility = pay.Value == "sxf" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }

            /// <summary>
            /// Port rows appear only in "port" mode, the baud row only for a COM port, and the
            /// printer row only in "driver" mode. The "inherit" and "none" modes hide all of them.
            /// </summary>
            public void ApplyPrintVisibility()
            {
                bool port = printMode.Value == "port";
                bool driver = printMode.Value == "driver";
                printNote.Visibility = printMode.Value == "inherit" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // 类型选项在 portType 的 WrapPanel 父级上，跟随 port 模式显隐
                if (portType.Buttons.Count > 0)
                {
                    // The first button's parent is the WrapPanel that AddChoices created, so
                    // hiding it hides the whole COM/LPT choice.
                    var panel = portType.Buttons[0].Parent as System.Windows.UIElement;
                    if (panel != null) panel.Visibility = port ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                portNameRow.Visibility = port ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                baudRow.Visibility = (port && portType.Value == "COM") ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                driverRow.Visibility = driver ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }

            /// <summary>
            /// The port, model and baud rows show only when the scale is explicitly on ("1"). "0"
            /// and "inherit" hide them, and only "inherit" shows the note.
            /// </summary>
            public void ApplyScaleVisibility()
            {
                bool on = scaleOn.Value == "1";
                scaleNote.Visibility = scaleOn.Value == "inherit" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                scalePortRow.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                scaleModelRow.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                scaleBaudRow.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        #endregion

        /// <summary>
        /// Builds, wires and fills the device configuration tab, then starts the async read and
        /// returns the page immediately. Controls show defaults until the server reply overwrites
        /// them.
        /// </summary>
        private System.Windows.UIElement BuildDeviceConfigPanel(StoreItem store)
        {
            var st = new DevState { store = store };

            // 支付
            var payPanel = new System.Windows.Controls.StackPanel();
            // The tags "inherit", "lakala", "yeepay" and "sxf" are the values that the visibility
            // rules, validation and save payload compare against.
            st.pay = AddChoices(payPanel, "inherit", "沿用全局", "lakala", "拉卡拉", "yeepay", "易宝", "sxf", "随行付");
            st.payNote = DeviceNote("本门店跟全局扫码支付走，不单独设商户号。");
            payPanel.Children.Add(st.payNote);
            st.lakalaNo = DeviceBox();
            st.lakalaTerm = DeviceBox();
            st.yeepayNo = DeviceBox();
            st.sxfNo = DeviceBox();
            st.sxfOrg = DeviceBox();
            st.sxfDevice = DeviceBox();
            st.lakalaPanel = new System.Windows.Controls.StackPanel();
            st.lakalaPanel.Children.Add(DeviceRow("商户号", st.lakalaNo));
            st.lakalaPanel.Children.Add(DeviceRow("终端号", st.lakalaTerm));
            st.yeepayPanel = new System.Windows.Controls.StackPanel();
            st.yeepayPanel.Children.Add(DeviceRow("商户号", st.yeepayNo));
            st.sxfPanel = new System.Windows.Controls.StackPanel();
            st.sxfPanel.Children.Add(DeviceRow("商户号", st.sxfNo));
            st.sxfPanel.Children.Add(DeviceRow("机构号", st.sxfOrg));
            st.sxfPanel.Children.Add(DeviceRow("终端号", st.sxfDevice));
            payPanel.Children.Add(st.lakalaPanel);
            payPanel.Children.Add(st.yeepayPanel);
            payPanel.Children.Add(st.sxfPanel);

            // 小票打印机
            var printPanel = new System.Windows.Controls.StackPanel();
            // Print mode tags are "inherit", "none", "port" and "driver". Saving sends "" for
            // inherit.
            st.printMode = AddChoices(printPanel, "inherit", "沿用零售", "none", "不启用", "port", "端口打印", "driver", "驱动打印");
            st.printNote = DeviceNote("未单独指定时，用零售外设里的打印机。");
            printPanel.Children.Add(st.printNote);
            // Only the "COM" and "LPT" tags exist. Changing the choice refills the port list
            // through RefillPorts.
            st.portType = AddChoices(printPanel, "COM", "COM 串口", "LPT", "LPT 并口");
            st.portName = DeviceCombo();
            st.portNameRow = DeviceRow("端口", st.portName);
            st.baud = DeviceCombo();
            // Fixed printer baud choices stored as plain strings, which SelectCombo and ComboValue
            // handle directly.
            foreach (string v in new[] { "9600", "19200", "38400", "57600", "115200" })
                st.baud.Items.Add(v);
            st.baudRow = DeviceRow("波特率", st.baud);
            st.printerName = DeviceCombo();
            try
            {
                // Lists the printers installed on this machine. Any failure leaves the list empty,
                // and the save check then asks for a printer in driver mode.
                foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                    st.printerName.Items.Add(name);
            }
            catch { }
            st.driverRow = DeviceRow("打印机", st.printerName);
            printPanel.Children.Add(st.portNameRow);
            printPanel.Children.Add(st.baudRow);
            printPanel.Children.Add(st.driverRow);

            // 小票内容
            var contentPanel = new System.Windows.Controls.StackPanel();
            st.shopName = DeviceBox();
            st.subTitle = DeviceBox();
            st.footer1 = DeviceBox();
            st.footer2 = DeviceBox();
            contentPanel.Children.Add(DeviceNote("文字留空、下面选「沿用」，都继续用零售里的小票格式。"));
            contentPanel.Children.Add(DeviceRow("店名", st.shopName));
            contentPanel.Children.Add(DeviceRow("副标题", st.subTitle));
            contentPanel.Children.Add(DeviceRow("底部1", st.footer1));
            contentPanel.Children.Add(DeviceRow("底部2", st.footer2));
            contentPanel.Children.Add(DeviceCaption("自动打印"));
            // Receipt options use "1"/"0" or numeric tags, with "inherit" saved as "".
            st.autoPrint = AddChoices(contentPanel, "inherit", "沿用", "1", "打印", "0", "不打印");
            contentPanel.Children.Add(DeviceCaption("打印份数"));
            st.copies = AddChoices(contentPanel, "inherit", "沿用", "1", "1 份", "2", "2 份", "3", "3 份");
            contentPanel.Children.Add(DeviceCaption("纸宽"));
            st.paper = AddChoices(contentPanel, "inherit", "沿用", "58", "58mm", "80", "80mm");

            // 钱箱
            var drawerPanel = new System.Windows.Controls.StackPanel();
            st.drawer = AddChoices(drawerPanel, "inherit", "沿用零售", "1", "收银完成弹出", "0", "不弹出");
            drawerPanel.Children.Add(DeviceNote("钱箱接在打印机的钱箱口上，指令从打印机端口发出。"));

            // 电子秤
            var scalePanel = new System.Windows.Controls.StackPanel();
            st.scaleOn = AddChoices(scalePanel, "inherit", "沿用零售", "1", "开启", "0", "关闭");
            st.scaleNote = DeviceNote("未单独指定时，用零售外设里的电子秤。");
            scalePanel.Children.Add(st.scaleNote);
            st.scalePort = DeviceCombo();
            // The scale port always lists COM1 to COM16. It does not follow the printer port type.
            FillNumberedPorts(st.scalePort, "COM", 16);
            st.scaleModel = DeviceCombo();
            // The Tag is the value saved and loaded, and the Content is only the display text.
            st.scaleModel.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "顶尖 OS2", Tag = "dingjian_os2" });
            st.scaleModel.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "大华 ACS 计价秤", Tag = "dahua_acs" });
            st.scaleModel.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "大华 TCS 台秤", Tag = "dahua_tcs" });
            st.scaleBaud = DeviceCombo();
            foreach (string v in new[] { "9600", "19200", "38400", "4800", "2400" })
                st.scaleBaud.Items.Add(v);
            st.scalePortRow = DeviceRow("端口", st.scalePort);
            st.scaleModelRow = DeviceRow("型号", st.scaleModel);
            st.scaleBaudRow = DeviceRow("波特率", st.scaleBaud);
            scalePanel.Children.Add(st.scalePortRow);
            scalePanel.Children.Add(st.scaleModelRow);
            scalePanel.Children.Add(st.scaleBaudRow);

            // 称重条码
            var wPanel = new System.Windows.Controls.StackPanel();
            st.weigh = DeviceBox();
            // MaxLength 2 limits typing only. The digit check happens on save.
            st.weigh.MaxLength = 2;
            st.weigh.Width = 80;
            wPanel.Children.Add(DeviceNote("称重条码开头的 2 位识别码。留空则用零售里的称重配置。"));
            wPanel.Children.Add(DeviceRow("识别码", st.weigh));

            // The handlers are wired after every control exists and before the default Set calls
            // below. So the first Sets already run the visibility logic, and none of the rows they
            // touch is still null.
            st.pay.Changed = st.ApplyVisibility;
            st.printMode.Changed = st.ApplyPrintVisibility;
            // Changing the port type resets the port name to the first entry and then reapplies
            // print visibility, so the baud row follows COM versus LPT.
            st.portType.Changed = () => { st.RefillPorts(""); st.ApplyPrintVisibility(); };
            st.scaleOn.Changed = st.ApplyScaleVisibility;
            // 两栏并排：左栏支付 + 打印 + 小票内容，右栏钱箱 + 秤 + 称重条码
            var leftCol = new System.Windows.Controls.StackPanel();
            leftCol.Children.Add(DeviceCard("扫码支付", payPanel));
            leftCol.Children.Add(DeviceCard("小票打印机", printPanel));
            leftCol.Children.Add(DeviceCard("小票内容", contentPanel));
            var rightCol = new System.Windows.Controls.StackPanel();
            rightCol.Children.Add(DeviceCard("钱箱", drawerPanel));
            rightCol.Children.Add(DeviceCard("电子秤", scalePanel));
            rightCol.Children.Add(DeviceCard("称重条码", wPanel));
            // Two star-sized columns of at least 360 each, with a 14-wide spacer column between
            // them. The right column goes in index 2.
            var columns = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(16, 12, 16, 0) };
            columns.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinWidth = 360 });
            columns.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(14) });
            columns.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinWidth = 360 });
            var columnsNote = DeviceNote("只对「" + st.store.Name + "」生效。选「沿用」的项继续用零售里的配置；本页配的项，收银机本机没单独配过时用它；外设配置页配过的项以本机为准。");
            columnsNote.Margin = new System.Windows.Thickness(16, 12, 16, 0);
            System.Windows.Controls.Grid.SetColumn(leftCol, 0);
            System.Windows.Controls.Grid.SetColumn(rightCol, 2);
            columns.Children.Add(leftCol);
            columns.Children.Add(rightCol);
            var bodyPanel = new System.Windows.Controls.StackPanel();
            bodyPanel.Children.Add(columnsNote);
            bodyPanel.Children.Add(columns);

            // 先设默认值，读回来再覆盖
            st.pay.Set("inherit");
            st.printMode.Set("inherit");
            // This first Set triggers RefillPorts(""), which fills COM1 to COM16 and selects COM1.
            // Until then the port-name list is empty.
            st.portType.Set("COM");
            st.drawer.Set("inherit");
            st.scaleOn.Set("inherit");
            st.autoPrint.Set("inherit");
            st.copies.Set("inherit");
            st.paper.Set("inherit");
            // These defaults match the plain string items. scaleModel matches by Tag.
            SelectCombo(st.baud, "9600");
            SelectCombo(st.scaleBaud, "9600");
            SelectCombo(st.scalePort, "COM1");
            SelectCombo(st.scaleModel, "dingjian_os2");

            st.btn = new System.Windows.Controls.Button
            {
                Content = "保存配置",
                Width = 120, Height = 34,
                Margin = new System.Windows.Thickness(16, 4, 16, 16),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Style = (Style)FindResource("PrimaryButton"),
            };
            // The finally block also runs after the validation returns inside the try, so the
            // button is always enabled again when the handler ends.
            st.btn.Click += async (s, ev) =>
            {
                try
                {
                    // The weigh code is either empty or exactly two ASCII digits. "21" passes,
                    // while "2", "2a" and "２１" in full-width digits are rejected.
                    string weigh = st.weigh.Text.Trim();
                    if (weigh.Length > 0 && (weigh.Length != 2 || weigh[0] < '0' || weigh[0] > '9' || weigh[1] < '0' || weigh[1] > '9'))
                    {
                        ModernMessageBox.Show("称重识别码是 2 位数字，不用就留空。", "提示", ModernMessageBox.MsgBoxType.Warning);
                        return;
                    }
                    // Merchant fields are required only for the selected channel. Lakala needs
                    // both its number and its terminal, while yeepay and sxf need only the
                    // merchant number.
                    if (st.pay.Value == "lakala" && (st.lakalaNo.Text.Trim().Length == 0 || st.lakalaTerm.Text.Trim().Length == 0))
                    { ModernMessageBox.Show("拉卡拉要填商户号和终端号。", "提示", ModernMessageBox.MsgBoxType.Warning); return; }
                    if (st.pay.Value == "yeepay" && st.yeepayNo.Text.Trim().Length == 0)
                    { ModernMessageBox.Show("易宝要填商户号。", "提示", ModernMessageBox.MsgBoxType.Warning); return; }
                    if (st.pay.Value == "sxf" && st.sxfNo.Text.Trim().Length == 0)
                    { ModernMessageBox.Show("随行付要填商户号。", "提示", ModernMessageBox.MsgBoxType.Warning); return; }
                    // Driver mode needs a printer name. A name loaded from the server passes even
                    // when it is not installed here, because SelectCombo appended it.
                    if (st.printMode.Value == "driver" && StoreManageControl.ComboValue(st.printerName).Length == 0)
                    { ModernMessageBox.Show("驱动打印要选一台打印机。这台电脑上没有打印机时，到收银机上选。", "提示", ModernMessageBox.MsgBoxType.Warning); return; }
                    st.btn.IsEnabled = false;
                    bool port = st.printMode.Value == "port";
                    bool driver = st.printMode.Value == "driver";
                    bool scaleOn = st.scaleOn.Value == "1";
                    // Port fields are blanked unless the mode is "port", baud is sent only for a
                    // COM port, and scale details only when the scale is "1". For example, driver
                    // mode with printer "X" sends printer_mode "driver", empty port fields, and
                    // printer_driver_name "X". For scan pay, inherit sends useStore false with
                    // channel "yeepay", and all merchant boxes are sent whatever the channel.
                    var body = new Newtonsoft.Json.Linq.JObject
                    {
                        ["weighPrefix"] = weigh,
                        ["peripheral"] = new Newtonsoft.Json.Linq.JObject
                        {
                            ["printer_mode"] = StoreManageControl.OrEmpty(st.printMode.Value, "inherit"),
                            ["printer_port_type"] = port ? st.portType.Value : "",
                            ["printer_port_name"] = port ? StoreManageControl.ComboValue(st.portName) : "",
                            ["printer_baud_rate"] = (port && st.portType.Value == "COM") ? StoreManageControl.ComboValue(st.baud) : "",
                            ["printer_driver_name"] = driver ? StoreManageControl.ComboValue(st.printerName) : "",
                            ["cash_drawer_enabled"] = StoreManageControl.OrEmpty(st.drawer.Value, "inherit"),
                            ["scale_enabled"] = StoreManageControl.OrEmpty(st.scaleOn.Value, "inherit"),
                            ["scale_port"] = scaleOn ? StoreManageControl.ComboValue(st.scalePort) : "",
                            ["scale_baud_rate"] = scaleOn ? StoreManageControl.ComboValue(st.scaleBaud) : "",
                            ["scale_model"] = scaleOn ? StoreManageControl.ComboValue(st.scaleModel) : "",
                            ["receipt_shop_name"] = st.shopName.Text.Trim(),
                            ["receipt_sub_title"] = st.subTitle.Text.Trim(),
                            ["receipt_footer1"] = st.footer1.Text.Trim(),
                            ["receipt_footer2"] = st.footer2.Text.Trim(),
                            ["receipt_auto_print"] = StoreManageControl.OrEmpty(st.autoPrint.Value, "inherit"),
                            ["receipt_print_copies"] = StoreManageControl.OrEmpty(st.copies.Value, "inherit"),
                            ["receipt_paper_width"] = StoreManageControl.OrEmpty(st.paper.Value, "inherit"),
                        },
                        ["scanPay"] = new Newtonsoft.Json.Linq.JObject
                        {
                            ["useStore"] = st.pay.Value != "inherit",
                            ["channel"] = st.pay.Value == "inherit" ? "yeepay" : st.pay.Value,
                            ["lakalaMerchantNo"] = st.lakalaNo.Text.Trim(),
                            ["lakalaTermNo"] = st.lakalaTerm.Text.Trim(),
                            ["yeepayMerchantNo"] = st.yeepayNo.Text.Trim(),
                            ["sxfMerchantNo"] = st.sxfNo.Text.Trim(),
                            ["sxfOrgId"] = st.sxfOrg.Text.Trim(),
                            ["sxfDeviceNo"] = st.sxfDevice.Text.Trim(),
                        },
                    };
                    // The JObject is sent as its JSON text. Success is read only from a true
                    // "success" field; anything else shows the "error" text or a generic failure.
                    string body2 = await ApiHelper.PutAsync("/api/stores/" + store.Id + "/device-config", body.ToString());
                    var rj2 = Newtonsoft.Json.Linq.JObject.Parse(body2);
                    if (rj2["success"]?.Value<bool?>() == true)
                        ModernMessageBox.Show("门店配置已保存。收银时按「账号 > 门店 > 全店」就近覆盖：已单独配置的账号按账号配置优先，其余账号按此门店配置生效。", "成功", ModernMessageBox.MsgBoxType.Info);
                    else ModernMessageBox.Show(rj2["error"]?.Value<string>() ?? "保存失败", "错误", ModernMessageBox.MsgBoxType.Error);
                }
                catch (Exception ex) { ModernMessageBox.Show("保存失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
                finally { st.btn.IsEnabled = true; }
            };
            // Local async void reader that runs once per tab. A reply without success true returns
            // silently, leaving the defaults set above in place.
            async void LoadData()
            {
                try
                {
                    string body = await ApiHelper.GetAsync("/api/stores/" + store.Id + "/device-config");
                    var json = Newtonsoft.Json.Linq.JObject.Parse(body);
                    if (json["success"]?.Value<bool?>() != true) return;
                    var p = json["peripheral"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
                    // Missing keys read as "", which ValOrDefault and the fallbacks below turn
                    // back into defaults.
                    string Str(string k) => p[k]?.Value<string>() ?? "";
                    string portKind = Str("printer_port_type");
                    // Any type other than "LPT" is shown as COM. This comes before selecting the
                    // port name, because Set refills and clears the port list.
                    st.portType.Set(portKind == "LPT" ? "LPT" : "COM");
                    SelectCombo(st.portName, Str("printer_port_name"));
                    // An empty stored baud falls back to "9600". An unusual stored value is
                    // appended by SelectCombo rather than lost.
                    SelectCombo(st.baud, string.IsNullOrEmpty(Str("printer_baud_rate")) ? "9600" : Str("printer_baud_rate"));
                    SelectCombo(st.printerName, Str("printer_driver_name"));
                    // Print mode is applied after the port fields, so its visibility pass sees the
                    // final port type and rows.
                    st.printMode.Set(ValOrDefault(Str("printer_mode"), "inherit"));
                    st.shopName.Text = Str("receipt_shop_name");
                    st.subTitle.Text = Str("receipt_sub_title");
                    st.footer1.Text = Str("receipt_footer1");
                    st.footer2.Text = Str("receipt_footer2");
                    st.autoPrint.Set(ValOrDefault(Str("receipt_auto_print"), "inherit"));
                    st.copies.Set(ValOrDefault(Str("receipt_print_copies"), "inherit"));
                    st.paper.Set(ValOrDefault(Str("receipt_paper_width"), "inherit"));
                    st.drawer.Set(ValOrDefault(Str("cash_drawer_enabled"), "inherit"));
                    // Scale state is set before its combos are filled, and an empty port, model or
                    // baud falls back to COM1, dingjian_os2 and 9600.
                    st.scaleOn.Set(ValOrDefault(Str("scale_enabled"), "inherit"));
                    SelectCombo(st.scalePort, string.IsNullOrEmpty(Str("scale_port")) ? "COM1" : Str("scale_port"));
                    SelectCombo(st.scaleModel, string.IsNullOrEmpty(Str("scale_model")) ? "dingjian_os2" : Str("scale_model"));
                    SelectCombo(st.scaleBaud, string.IsNullOrEmpty(Str("scale_baud_rate")) ? "9600" : Str("scale_baud_rate"));
                    st.weigh.Text = json["weighPrefix"]?.Value<string>() ?? "";
                    var sp = json["scanPay"] as Newtonsoft.Json.Linq.JObject;
                    // A store-specific channel is shown only when hasRow is 1, and a missing
                    // channel then defaults to "lakala". Otherwise the row shows inherit, but the
                    // merchant boxes are still filled whenever scanPay exists.
                    if (sp != null && sp["hasRow"]?.Value<int?>() == 1)
                        st.pay.Set(sp["channel"]?.Value<string>() ?? "lakala"); else st.pay.Set("inherit");
                    if (sp != null)
                    {
                        st.lakalaNo.Text = sp["lakalaMerchantNo"]?.Value<string>() ?? "";
                        st.lakalaTerm.Text = sp["lakalaTermNo"]?.Value<string>() ?? "";
                        st.yeepayNo.Text = sp["yeepayMerchantNo"]?.Value<string>() ?? "";
                        st.sxfNo.Text = sp["sxfMerchantNo"]?.Value<string>() ?? "";
                        st.sxfOrg.Text = sp["sxfOrgId"]?.Value<string>() ?? "";
                        st.sxfDevice.Text = sp["sxfDeviceNo"]?.Value<string>() ?? "";
                    }
                }
                catch (Exception ex) { ModernMessageBox.Show("读取门店配置失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
            }
            // Starts the read without awaiting it. The page is returned and displayed at once, and
            // the controls update when the reply arrives.
            LoadData();
            // The save button is docked at the bottom and the scroll viewer fills the rest. With
            // horizontal scrolling disabled, the two columns share the available width.
            var page = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(st.btn, System.Windows.Controls.Dock.Bottom);
            page.Children.Add(st.btn);
            page.Children.Add(new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Content = bodyPanel,
            });
            return page;
        }

        #endregion

        #region 清理重复门店

        private async void BtnCleanDup_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation text says duplicates by name are removed, keeping the lowest id,
            // and their related warehouses are deleted too. Nothing is sent unless the user
            // answers yes.
            var confirm = ModernMessageBox.ShowYesNo(
                "将自动清理名称重复的门店，保留ID最小的一条，其余重复记录及关联仓库将被删除。\n\n确认执行？",
                "清理重复门店", ModernMessageBox.MsgBoxType.Warning);
            if (confirm != true) return;
            try
            {
                // An empty object is posted. The reply's "success" decides the outcome, and
                // "deleted" gives the count, defaulting to 0 when absent.
                var body = await ApiHelper.PostAsync("/api/stores/clean-duplicates", new { });
                var rj = Newtonsoft.Json.Linq.JObject.Parse(body);
                if (rj["success"]?.Value<bool?>() == true)
                {
                    int deleted = rj["deleted"]?.Value<int?>() ?? 0;
                    ModernMessageBox.Show("已清理 " + deleted + " 条重复门店", "成功", ModernMessageBox.MsgBoxType.Info);
                    // The list reloads only after a reported success, so a failure leaves the
                    // current view unchanged.
                    await LoadStoresAsync();
                }
                else
                {
                    ModernMessageBox.Show("清理失败：" + (rj["error"]?.Value<string>() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error);
                }
            }
            catch (Exception ex) { ModernMessageBox.Show("清理失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
        }

        #endregion

        public void ApplyTheme(bool isDark) { }
    }
}
