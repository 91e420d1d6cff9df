/*
 * Edits or views one store price-adjustment order: price-column checkboxes pick which old/new
 * price pairs appear, a grid holds one product per row, and Save posts everything to
 * /api/price-adjustment/save. On Loaded it fetches the permitted stores. For an existing order it
 * then fetches the items, ticks the columns that carry new prices and rebuilds every row. _rows is
 * the model and ItemsPanel holds one Grid per row in the same order, each tagged with its
 * PriceAdjRow; most edits change _rows and then rebuild the panel. Empty rows carry a code box
 * that drives one shared, paged search popup, and picking a product fills the row with its current
 * prices as both old and new values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PriceAdjustmentEditControl : UserControl
    {
        /// <summary>
        /// Invoked with true after the server accepts a save, and with false on Cancel or Esc; the
        /// control does not close itself.
        /// </summary>
        public Action<bool> OnEditDone;
        /// <summary>
        /// View mode hides Save and remove, makes price boxes read-only, and suppresses the
        /// trailing empty row and the code-box search.
        /// </summary>
        private bool _isViewMode = false;
        /// <summary>
        /// Stays false until the first Loaded pass finishes, so checkbox ticks made while an order
        /// loads don't rebuild the header and rows halfway through.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Loaded can fire again when the control is re-added to a visual tree; this flag keeps
        /// stores and the order from loading twice.
        /// </summary>
        private bool _loadedOnce = false;
        /// <summary>
        /// Zero means a new order; a positive id loads that order and locks the store choice.
        /// </summary>
        private int _orderId = 0;
        /// <summary>
        /// May begin with a placeholder entry with Id 0, which Save rejects.
        /// </summary>
        private List<StoreItem> _stores = new List<StoreItem>();
        /// <summary>
        /// Row model in display order: entry i owns the Grid at ItemsPanel.Children[i]. In edit
        /// mode the last entry is normally the empty row awaiting a product.
        /// </summary>
        private List<PriceAdjRow> _rows = new List<PriceAdjRow>();
        /// <summary>
        /// Shared index into ItemsPanel.Children and _rows, set when a row is clicked or its code
        /// box focused; -1 means no selection.
        /// </summary>
        private int _selectedRowIndex = -1;

        // 附加价格复选框（按 PriceSlotList.Extra 建好）+ 收纳它们的收纳面板
        private readonly Dictionary<string, CheckBox> _extraChecks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// LoadOrder expands this when any extra price in the order has a non-zero new value, so
        /// the ticked box is visible.
        /// </summary>
        private Expander _morePrices;

        // 搜索弹层
        private Popup _searchPopup;
        private ListBox _searchListBox;
        private TextBlock _popupHint;       // 唯一的弹层提示（加载/空/失败）
        /// <summary>
        /// Row and code box the popup currently serves; search responses for any other box are
        /// discarded.
        /// </summary>
        private PriceAdjRow _popupTargetRow;
        private TextBox _popupTargetBox;
        // 分页：_popupAllProducts 是当前页从服务端取回的行，_popupPageProducts 是列表显示的那一份
        private readonly List<ProductItem> _popupAllProducts = new List<ProductItem>();
        private readonly List<ProductItem> _popupPageProducts = new List<ProductItem>();
        private string _popupListKeyword;   // 服务端列表当前放着哪组关键字（null=还没拉过）
        /// <summary>
        /// Page count reported by the server, clamped to at least 1.
        /// </summary>
        private int _popupPageCount = 1;
        private int _popupTotal = 0;
        private ProductPagerBar _pagerBar;  // 弹层底部复用共享的分页条
        /// <summary>
        /// Zero-based current page; the request sends page + 1.
        /// </summary>
        private int _popupPageIndex = 0;
        private bool _popupLoading = false; // 翻页/搜索进行中，禁止重入

        /// <summary>
        /// The extra-price checkboxes are built first so _extraChecks is complete before the header
        /// and rows are built on Loaded.
        /// </summary>
        public PriceAdjustmentEditControl(int orderId = 0, bool isViewMode = false)
        {
            InitializeComponent();

            // 配送价沿用现有的 ChkDelivery；
            // 其余附加价格按配置动态生成复选框，收进「更多价格」收纳面板
            var morePanel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Each Extra entry is (slot key, JSON field, display name) and checkboxes are keyed by
            // field. delivery_price reuses the XAML ChkDelivery instead of getting a second box
            // inside the expander.
            foreach (var (slotKey, field, name) in PriceSlotList.Extra)
            {
                if (field == "delivery_price")
                {
                    _extraChecks[field] = ChkDelivery;
                    continue;
                }
                var cb = new CheckBox
                {
                    Content = name,
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 16, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = BrushOf("TextPrimary")
                };
                // Generated boxes rebuild the header and rows on every tick change, but only once
                // _isInitialized is set.
                cb.Checked += ChkPrice_Changed;
                cb.Unchecked += ChkPrice_Changed;
                morePanel.Children.Add(cb);
                _extraChecks[field] = cb;
            }
            _morePrices = new Expander
            {
                Header = "更多价格（批发价、配送价2/3、会员价4到14）",
                IsExpanded = false,
                Margin = new Thickness(12, 0, 0, 0),
                Content = morePanel
            };
            PriceChecks.Children.Add(_morePrices);

            _orderId = orderId;
            _isViewMode = isViewMode;
            // Read-only viewing shows neither Save nor the remove-product button.
            if (_isViewMode)
            {
                BtnSave.Visibility = Visibility.Collapsed;
                BtnRemoveProduct.Visibility = Visibility.Collapsed;
            }
            Loaded += PriceAdjustmentEditControl_Loaded;
            // Preview events tunnel from this control down. So Esc closes the editor without
            // saving before any child box handles the key, unless the search popup is open.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape && !(_searchPopup?.IsOpen ?? false)) OnEditDone?.Invoke(false); };
        }

        private async void PriceAdjustmentEditControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Second and later Loaded events return here without reloading anything.
            if (_loadedOnce) return;
            _loadedOnce = true;

            // The popup must exist before any row is built, because the code-box handlers read
            // _searchPopup.IsOpen.
            InitSearchPopup();

            // Stores load first so LoadOrder can select the order's store, adding it if the
            // permission-filtered list lacks it.
            await LoadStores();

            if (_orderId > 0)
            {
                await LoadOrder();
                // Rows built before later items ticked more price checks are rebuilt to match.
                RebuildAllRows();
            }

            // The header is built once, after loading, from whatever checkbox state the order left
            // behind.
            RebuildHeader();
            // Adds the trailing empty row that new products are typed into.
            if (!_isViewMode) EnsureEmptyRow();

            _isInitialized = true;
        }

        #region 加载

        private async System.Threading.Tasks.Task LoadStores()
        {
            // 门店按账号权限过滤
            try
            {
                // The list comes back filtered by the account's order permissions; entries with an
                // id of zero or less are skipped.
                var json = await ApiHelper.GetAsync("/api/stores?scope=order");
                var stores = StorePermissionHelper.ParseAndFilter(json, "order");
                _stores = new List<StoreItem>();
                foreach (var s in stores)
                {
                    var id = ApiHelper.SafeGetInt(s["id"]);
                    if (id <= 0) continue;
                    _stores.Add(new StoreItem { Id = id, Name = s["name"]?.ToString() ?? "" });
                }
                // A new order with zero or several stores gets a leading Id 0 placeholder; with
                // exactly one store that store is preselected. Example: 3 stores give 4 entries
                // with the placeholder at index 0 selected.
                if (_orderId == 0 && _stores.Count != 1)
                    _stores.Insert(0, new StoreItem { Id = 0, Name = "请选择门店" });

                CmbStore.ItemsSource = null;
                CmbStore.ItemsSource = _stores;
                if (_stores.Count > 0) CmbStore.SelectedIndex = 0;
                // Enabled only for a new order in edit mode with more than one real store; a
                // single store leaves it disabled.
                CmbStore.IsEnabled = !_isViewMode && _orderId == 0 && _stores.Count(s => s.Id > 0) > 1;
            }
            catch (Exception ex)
            {
                // 失败原因写进下拉框的提示里，便于反馈
                CmbStore.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
            }
        }

        // =====================================================================
        //  把商品的附加价格（ExtraPrices，键为 slot key）搬进行里，
        //  行里按 json 字段名存放，旧价与新价都取商品当前价。
        // =====================================================================
        private void CopyExtraPrices(PriceAdjRow row, ProductItem product)
        {
            // Every Extra field gets an entry, 0 when the product is null or lacks that slot, so
            // later lookups by field always find a key.
            decimal delivery = 0;
            foreach (var (slotKey, field, _) in PriceSlotList.Extra)
            {
                decimal v = 0;
                if (product != null) product.ExtraPrices.TryGetValue(slotKey, out v);
                row.OldExtra[field] = v;
                row.NewExtra[field] = v;
                if (field == "delivery_price") delivery = v;
            }
            // 商品带有配送价时自动勾选配送价列
            if (delivery > 0 && ChkDelivery.IsChecked != true)
                ChkDelivery.IsChecked = true;
        }

        private async System.Threading.Tasks.Task LoadOrder()
        {
            try
            {
                // Reads store_id, remark and items from data; with no data object the form is left
                // as it is.
                var json = await ApiHelper.GetAsync("/api/price-adjustment/orders?id=" + _orderId);
                var result = JObject.Parse(json);
                var data = result["data"] as JObject;
                if (data == null) return;

                // 编辑旧单：保证单据的门店出现在列表里
                int orderStoreId = data.Value<int>("store_id");
                // The permission filter may have dropped the order's store; it is inserted so
                // SelectedValue can match it, named from store_name or else from the id.
                if (orderStoreId > 0 && !_stores.Any(x => x.Id == orderStoreId))
                {
                    _stores.Insert(0, new StoreItem
                    {
                        Id = orderStoreId,
                        Name = data.Value<string>("store_name") ?? ("门店 " + orderStoreId)
                    });
                    CmbStore.ItemsSource = null;
                    CmbStore.ItemsSource = _stores;
                }
                CmbStore.SelectedValue = orderStoreId;
                CmbStore.IsEnabled = false;            // 已有调价单不能改门店

                TxtRemark.Text = data.Value<string>("remark") ?? "";
                TxtRemark.IsReadOnly = _isViewMode;

                var items = data["items"] as JArray ?? new JArray();
                // Model and panel are both cleared so loaded items alone fill the grid.
                _rows.Clear();
                ItemsPanel.Children.Clear();

                foreach (var item in items)
                {
                    // Loaded rows are marked as having a product, so they get a static code cell
                    // and a delete button instead of a code box.
                    var row = new PriceAdjRow
                    {
                        ProductId = item.Value<int>("product_id"),
                        ProductCode = item.Value<string>("product_code") ?? "",
                        Barcode = item.Value<string>("barcode") ?? "",
                        ProductName = item.Value<string>("product_name") ?? "",
                        Unit = item.Value<string>("unit") ?? "",
                        OldRetailPrice = item.Value<decimal>("old_retail_price"),
                        NewRetailPrice = item.Value<decimal>("new_retail_price"),
                        OldMemberPrice1 = item.Value<decimal>("old_member_price1"),
                        NewMemberPrice1 = item.Value<decimal>("new_member_price1"),
                        OldMemberPrice2 = item.Value<decimal>("old_member_price2"),
                        NewMemberPrice2 = item.Value<decimal>("new_member_price2"),
                        OldMemberPrice3 = item.Value<decimal>("old_member_price3"),
                        NewMemberPrice3 = item.Value<decimal>("new_member_price3"),
                        OldLastPurchasePrice = item.Value<decimal>("old_last_purchase_price"),
                        NewLastPurchasePrice = item.Value<decimal>("new_last_purchase_price"),
                        HasProduct = true
                    };

                    // 有新价的价格列自动勾选
                    if (row.NewRetailPrice != 0) ChkRetail.IsChecked = true;
                    if (row.NewMemberPrice1 != 0) ChkMP1.IsChecked = true;
                    if (row.NewMemberPrice2 != 0) ChkMP2.IsChecked = true;
                    if (row.NewMemberPrice3 != 0) ChkMP3.IsChecked = true;
                    if (row.NewLastPurchasePrice != 0) ChkPurchase.IsChecked = true;
                    // 附加价格：老单没有该列时按 0
                    foreach (var (slotKey, field, _) in PriceSlotList.Extra)
                    {
                        row.OldExtra[field] = item.Value<decimal?>("old_" + field) ?? 0;
                        row.NewExtra[field] = item.Value<decimal?>("new_" + field) ?? 0;
                        // Only fields with a checkbox can be ticked; while loading, ticks don't
                        // rebuild anything because _isInitialized is still false.
                        if (row.NewExtra[field] != 0 && _extraChecks.ContainsKey(field))
                        {
                            _extraChecks[field].IsChecked = true;
                            _morePrices.IsExpanded = true;
                        }
                    }
                    _rows.Add(row);
                    // AddRowUI appends to the panel in _rows order, keeping index alignment; rows
                    // built here see only the ticks made so far.
                    AddRowUI(row);
                }
            }
            catch (Exception ex)
            {
                // Load errors are shown but leave whatever rows were added before the failure.
                MessageBox.Show("加载调价单失败: " + ex.Message);
            }
        }

        #endregion

        #region 搜索弹层

        private void InitSearchPopup()
        {
            // StaysOpen false closes the popup when the user clicks outside it.
            _searchPopup = new Popup
            {
                Placement = PlacementMode.Bottom,
                IsOpen = false,
                StaysOpen = false,
                PopupAnimation = PopupAnimation.Slide,
                AllowsTransparency = true
            };
            var border = new Border
            {
                Background = TalraNix.Client.WPF.Themes.ThemeManager.Brush("CardBg"),
                BorderBrush = TalraNix.Client.WPF.Themes.ThemeManager.Brush("Border"),
                BorderThickness = new Thickness(1),
                Width = 460
            };
            _searchListBox = new ListBox
            {
                FontSize = 12,
                MaxHeight = 400,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2)
            };
            // 列表项基于全局 ListBoxItem 样式，上下各留 2px 内边距
            var itemStyle = new Style(typeof(ListBoxItem));
            // When no implicit ListBoxItem style is found, the new style stands alone with only
            // the padding setter.
            if (TryFindResource(typeof(ListBoxItem)) is Style baseStyle)
                itemStyle.BasedOn = baseStyle;
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2)));
            _searchListBox.ItemContainerStyle = itemStyle;
            _popupHint = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(10, 8, 10, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextMuted"),
                Visibility = Visibility.Collapsed
            };
            // Layout top to bottom: hint, result list, pager bar; the hint appears while loading,
            // on empty results and on failure.
            var panel = new StackPanel();
            panel.Children.Add(_popupHint);
            panel.Children.Add(_searchListBox);
            _pagerBar = new ProductPagerBar();
            // Pager buttons go through ChangePopupPage, which ignores requests while a search runs
            // or when the target page is out of range.
            _pagerBar.PrevRequested += (s, e) => ChangePopupPage(-1);
            _pagerBar.NextRequested += (s, e) => ChangePopupPage(1);
            panel.Children.Add(_pagerBar);
            // Each result row shows code, barcode, name and mnemonic code, bound by property name
            // on ProductItem, with fixed widths 70, 95 and 150 for the first three.
            var itemTemplate = new FrameworkElementFactory(typeof(StackPanel));
            itemTemplate.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            itemTemplate.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1));

            var codeText = new FrameworkElementFactory(typeof(TextBlock));
            codeText.SetValue(FrameworkElement.WidthProperty, 70.0);
            codeText.SetValue(TextBlock.ForegroundProperty, TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextSecondary"));
            codeText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("CodeDisplay"));
            itemTemplate.AppendChild(codeText);

            var barcodeText = new FrameworkElementFactory(typeof(TextBlock));
            barcodeText.SetValue(FrameworkElement.WidthProperty, 95.0);
            barcodeText.SetValue(TextBlock.ForegroundProperty, TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextPrimary"));
            barcodeText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Barcode"));
            itemTemplate.AppendChild(barcodeText);

            var nameText = new FrameworkElementFactory(typeof(TextBlock));
            nameText.SetValue(FrameworkElement.WidthProperty, 150.0);
            nameText.SetValue(TextBlock.ForegroundProperty, TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextPrimary"));
            nameText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
            itemTemplate.AppendChild(nameText);

            var mnemonicText = new FrameworkElementFactory(typeof(TextBlock));
            mnemonicText.SetValue(TextBlock.FontSizeProperty, 11.0);
            mnemonicText.SetValue(TextBlock.ForegroundProperty, TalraNix.Client.WPF.Themes.ThemeManager.Brush("TextSecondary"));
            mnemonicText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("MnemonicCode"));
            itemTemplate.AppendChild(mnemonicText);

            _searchListBox.ItemTemplate = new DataTemplate { VisualTree = itemTemplate };
            // Enter and double-click in the list both end in ConfirmProductSelection.
            _searchListBox.PreviewKeyDown += SearchList_PreviewKeyDown;
            _searchListBox.MouseDoubleClick += SearchList_MouseDoubleClick;

            border.Child = panel;
            _searchPopup.Child = border;
            TalraNix.Client.WPF.Controls.PopupFlip.EnableFlip(_searchPopup);
        }

        /// <summary>
        /// Handles keys while focus is inside the list: Enter confirms, PageDown (Key.Next) and
        /// PageUp (Key.Prior) turn pages, Esc closes just the popup.
        /// </summary>
        private void SearchList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && _searchListBox.SelectedItem != null)
            {
                ConfirmProductSelection();
                e.Handled = true;
            }
            else if (e.Key == Key.Next || e.Key == Key.Prior)
            {
                ChangePopupPage(e.Key == Key.Next ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _searchPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// A double-click with nothing selected does nothing.
        /// </summary>
        private void SearchList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_searchListBox.SelectedItem != null)
            {
                ConfirmProductSelection();
            }
        }

        /// <summary>
        /// Copies the selected result into _popupTargetRow with each current price as both old and
        /// new value, then rebuilds that row. The popup closes before the duplicate check, so a
        /// rejected duplicate still closes it.
        /// </summary>
        private void ConfirmProductSelection()
        {
            var product = _searchListBox.SelectedItem as ProductItem;
            if (product == null || _popupTargetRow == null) return;

            _searchPopup.IsOpen = false;

            // A duplicate is another row with the same product id; picking again into the same row
            // is allowed.
            var existing = _rows.Any(r => r.ProductId == product.Id && r != _popupTargetRow);
            if (existing)
            {
                MessageBox.Show("该商品已添加");
                return;
            }

            _popupTargetRow.ProductId = product.Id;
            _popupTargetRow.ProductCode = product.ProductCode;
            _popupTargetRow.Barcode = product.Barcode;
            _popupTargetRow.ProductName = product.Name;
            _popupTargetRow.Unit = string.IsNullOrEmpty(product.Unit) ? product.UnitName : product.Unit;
            _popupTargetRow.HasProduct = true;

            _popupTargetRow.OldRetailPrice = product.Price;
            _popupTargetRow.NewRetailPrice = product.Price;
            _popupTargetRow.OldMemberPrice1 = product.MemberPrice1;
            _popupTargetRow.NewMemberPrice1 = product.MemberPrice1;
            _popupTargetRow.OldMemberPrice2 = product.MemberPrice2;
            _popupTargetRow.NewMemberPrice2 = product.MemberPrice2;
            _popupTargetRow.OldMemberPrice3 = product.MemberPrice3;
            _popupTargetRow.NewMemberPrice3 = product.MemberPrice3;
            _popupTargetRow.OldLastPurchasePrice = product.LastPurchasePrice;
            _popupTargetRow.NewLastPurchasePrice = product.LastPurchasePrice;
            // 附加价格（批发价、配送价、会员价4~14）一起搬进行里
            CopyExtraPrices(_popupTargetRow, product);

            // RefreshRowUI replaces the row's Grid: the code box becomes a static code cell and
            // new price boxes are created, which the focus call below uses.
            RefreshRowUI(_popupTargetRow);
            // The filled row was the empty one, so a fresh trailing empty row is appended.
            EnsureEmptyRow();

            // Deferred at Input priority so the rebuilt price box is in the tree before focus
            // moves to it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_popupTargetRow.NewRetailPriceBox != null && !_isViewMode)
                    _popupTargetRow.NewRetailPriceBox.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        #endregion

        #region 行构建

        /// <summary>
        /// Builds one row Grid with four fixed columns (number, code or code box, name, unit), then
        /// price pairs and a delete column from BuildPriceColumns, and appends it to ItemsPanel.
        /// Grid.Tag holds the row so RefreshRowUI and RenumberRows can find it.
        /// </summary>
        private void AddRowUI(PriceAdjRow row)
        {
            var rowGrid = new Grid
            {
                Margin = new Thickness(0, 1, 0, 1),
                Tag = row,
                MinHeight = 30
            };
            // Clicking records the Grid's panel index, which BtnRemoveProduct uses as an index
            // into _rows.
            rowGrid.MouseLeftButtonDown += (s, e) =>
            {
                _selectedRowIndex = ItemsPanel.Children.IndexOf(rowGrid);
                HighlightSelectedRow();
            };

            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

            // Provisional number: IndexOf counts empty rows too, so RenumberRows recomputes it
            // afterwards.
            var numLabel = new TextBlock
            {
                Text = row.HasProduct ? (_rows.IndexOf(row) + 1).ToString() : "*",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(0, 4, 0, 0),
                Foreground = BrushOf(row.HasProduct ? "TextSecondary" : "TextMuted")
            };
            Grid.SetColumn(numLabel, 0);
            rowGrid.Children.Add(numLabel);

            if (row.HasProduct)
            {
                // Shows the product code, or the id when the code is empty; rows with ProductId 0
                // show the barcode instead.
                var codeText = new TextBlock
                {
                    Text = row.ProductId > 0 ? (string.IsNullOrEmpty(row.ProductCode) ? row.ProductId.ToString() : row.ProductCode) : row.Barcode,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(6, 4, 0, 0),
                    Foreground = BrushOf("TextPrimary")
                };
                Grid.SetColumn(codeText, 1);
                rowGrid.Children.Add(codeText);
                // A null BarcodeBox tells BuildPriceColumns this row has four fixed children, not
                // five.
                row.BarcodeBox = null;
            }
            else
            {
                // Empty rows get a DockPanel with the quick-pick button docked right and the code
                // box filling the rest, plus a placeholder drawn over the box.
                var dp = new DockPanel { LastChildFill = true };

                // 行通过 Tag 传给点击事件
                var quickBtn = new Button
                {
                    Content = "更多",
                    FontSize = 12,
                    Width = 40,
                    Height = 24,
                    Padding = new Thickness(0),
                    Margin = new Thickness(2, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = "快速选择商品",
                    Tag = row
                };
                quickBtn.Click += QuickPickBtn_Click;
                DockPanel.SetDock(quickBtn, Dock.Right);
                dp.Children.Add(quickBtn);

                var box = new TextBox
                {
                    Text = "",
                    FontSize = 13,
                    Padding = new Thickness(4, 2, 4, 2),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Background = BrushOf("InputBg"),
                    Foreground = BrushOf("InputFg"),
                    BorderBrush = BrushOf("InputBorder"),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.IBeam,
                    Tag = row
                };
                box.TextChanged += BarcodeBox_TextChanged;
                box.PreviewKeyDown += BarcodeBox_PreviewKeyDown;
                // Keyboard focus opens the search at once; focus from a mouse press leaves opening
                // to the mouse-up handler below.
                box.GotFocus += (s, e) =>
                {
                    _selectedRowIndex = ItemsPanel.Children.IndexOf(rowGrid);
                    HighlightSelectedRow();
                    if (_isViewMode || _searchPopup.IsOpen) return;
                    if (Mouse.LeftButton == MouseButtonState.Pressed) return;
                    OpenSearchForRow(box, row);
                };
                box.PreviewMouseLeftButtonUp += (s, e) =>
                {
                    if (_isViewMode) return;
                    // Deferred so IsFocused reflects the finished click; skips rows already filled
                    // and a popup already open for this row.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (row.HasProduct || !box.IsFocused) return;
                        if (_searchPopup.IsOpen && _popupTargetRow == row) return;
                        OpenSearchForRow(box, row);
                    }));
                };
                dp.Children.Add(box);
                Grid.SetColumn(dp, 1);
                rowGrid.Children.Add(dp);

                row.BarcodeBox = box;

                // Not hit-testable, so clicks fall through to the code box beneath; it shares
                // column 1 with the DockPanel.
                var placeholder = new TextBlock
                {
                    Text = "输入编码/名称/助记码/条码...",
                    FontSize = 12,
                    Foreground = BrushOf("TextMuted"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(6, 0, 0, 0),
                    IsHitTestVisible = false
                };
                // Second TextChanged handler on the same box; BarcodeBox_TextChanged does the
                // searching.
                box.TextChanged += (s, e) =>
                {
                    placeholder.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Hidden;
                };
                Grid.SetColumn(placeholder, 1);
                rowGrid.Children.Add(placeholder);
            }

            var nameText = new TextBlock
            {
                Text = row.ProductName,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = BrushOf(row.HasProduct ? "TextPrimary" : "TextSecondary")
            };
            Grid.SetColumn(nameText, 2);
            rowGrid.Children.Add(nameText);

            var unitText = new TextBlock
            {
                Text = row.Unit,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(0, 4, 0, 0),
                Foreground = BrushOf(row.HasProduct ? "TextPrimary" : "TextSecondary")
            };
            Grid.SetColumn(unitText, 3);
            rowGrid.Children.Add(unitText);

            // Price columns follow the checkbox state at build time, so ticking a column requires
            // rebuilding every row.
            BuildPriceColumns(rowGrid, row);

            ItemsPanel.Children.Add(rowGrid);
        }

        /// <summary>
        /// Adds an old/new pair per ticked price in fixed order (retail, member 1 to 3, purchase,
        /// then Extra in list order), then a 36 px delete column unless in view mode. RebuildHeader
        /// uses the same order and widths, so header and cells line up.
        /// </summary>
        private void BuildPriceColumns(Grid grid, PriceAdjRow row)
        {
            // Keeps the four fixed columns and strips any after them.
            while (grid.ColumnDefinitions.Count > 4)
                grid.ColumnDefinitions.RemoveAt(grid.ColumnDefinitions.Count - 1);
            // Fixed children are number, code text, name, unit (4), or for empty rows number,
            // DockPanel, placeholder, name, unit (5).
            int elementsStart = row.BarcodeBox != null ? 5 : 4;
            while (grid.Children.Count > elementsStart)
                grid.Children.RemoveAt(grid.Children.Count - 1);

            // Pairs start after the fixed four and each advances col by 2. Example: with retail
            // and member price 2 ticked, retail sits in columns 4 and 5 and member price 2 in 6
            // and 7.
            int col = 4;

            // Cleared first so unticked columns leave no old box for navigation or focus to find.
            row.NewRetailPriceBox = null;
            row.NewMemberPrice1Box = null;
            row.NewMemberPrice2Box = null;
            row.NewMemberPrice3Box = null;
            row.NewLastPurchasePriceBox = null;

            if (ChkRetail.IsChecked == true)
            {
                AddPricePair(grid, row.OldRetailPrice, row.NewRetailPrice, col, "NewRetailPrice", row);
                col += 2;
            }

            if (ChkMP1.IsChecked == true)
            {
                AddPricePair(grid, row.OldMemberPrice1, row.NewMemberPrice1, col, "NewMemberPrice1", row);
                col += 2;
            }

            if (ChkMP2.IsChecked == true)
            {
                AddPricePair(grid, row.OldMemberPrice2, row.NewMemberPrice2, col, "NewMemberPrice2", row);
                col += 2;
            }

            if (ChkMP3.IsChecked == true)
            {
                AddPricePair(grid, row.OldMemberPrice3, row.NewMemberPrice3, col, "NewMemberPrice3", row);
                col += 2;
            }

            if (ChkPurchase.IsChecked == true)
            {
                AddPricePair(grid, row.OldLastPurchasePrice, row.NewLastPurchasePrice, col, "NewLastPurchasePrice", row);
                col += 2;
            }

            // 附加价格向右延伸，只在对应复选框里打了勾才出现
            foreach (var (slotKey, field, name) in PriceSlotList.Extra)
            {
                if (!_extraChecks.TryGetValue(field, out var cb) || cb.IsChecked != true) continue;
                // A missing key yields 0, shown as '-' in the old column and an empty new box.
                row.OldExtra.TryGetValue(field, out decimal oldV);
                row.NewExtra.TryGetValue(field, out decimal newV);
                AddPricePair(grid, oldV, newV, col, "extra:" + field, row);
                col += 2;
            }

            if (!_isViewMode)
            {
                var delBtn = new Button
                {
                    Content = "×",
                    FontSize = 14,
                    Width = 28,
                    Height = 24,
                    Tag = row,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = BrushOf("TextSecondary"),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center
                };
                delBtn.Click += BtnDeleteRow_Click;
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                // The delete button lands in the column just added, wherever the pairs ended.
                Grid.SetColumn(delBtn, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(delBtn);
            }
        }

        /// <summary>
        /// field is a row property name or 'extra:' plus a JSON field; it routes value writes and
        /// box registration to the matching member.
        /// </summary>
        private void AddPricePair(Grid grid, decimal oldVal, decimal newVal, int startCol,
            string field, PriceAdjRow row)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

            // Zero or negative old prices show as '-', others with two decimals.
            var oldText = new TextBlock
            {
                Text = oldVal > 0 ? oldVal.ToString("F2") : "-",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 4, 0, 0),
                Foreground = BrushOf("TextSecondary")
            };
            Grid.SetColumn(oldText, startCol);
            grid.Children.Add(oldText);

            // Example: old 12.5 and new 0 show '12.50' and also set the row's new price to 12.5;
            // old 0 and new 0 show an empty box and leave 0.
            var displayPrice = newVal > 0 ? newVal.ToString("F2") : (oldVal > 0 ? oldVal.ToString("F2") : "");
            // 新价为空而旧价有值时，新价沿用旧价，保证显示与保存一致
            if (newVal <= 0 && oldVal > 0)
            {
                switch (field)
                {
                    case "NewRetailPrice": row.NewRetailPrice = oldVal; break;
                    case "NewMemberPrice1": row.NewMemberPrice1 = oldVal; break;
                    case "NewMemberPrice2": row.NewMemberPrice2 = oldVal; break;
                    case "NewMemberPrice3": row.NewMemberPrice3 = oldVal; break;
                    case "NewLastPurchasePrice": row.NewLastPurchasePrice = oldVal; break;
                    // 'extra:' is 6 characters, so Substring(6) yields the JSON field, e.g.
                    // 'extra:delivery_price' becomes 'delivery_price'.
                    default: if (field.StartsWith("extra:")) row.NewExtra[field.Substring(6)] = oldVal; break;
                }
            }

            var txtNew = new TextBox
            {
                Text = displayPrice,
                FontSize = 13,
                Padding = new Thickness(4, 2, 4, 2),
                BorderThickness = new Thickness(0),
                Background = BrushOf("InputBg"),
                Foreground = BrushOf("InputFg"),
                VerticalContentAlignment = VerticalAlignment.Center,
                IsReadOnly = _isViewMode,
                Tag = field
            };
            txtNew.GotFocus += PriceBox_GotFocus;
            txtNew.PreviewKeyDown += PriceBox_PreviewKeyDown;
            // Only text that decimal.TryParse accepts updates the row; other text, including an
            // emptied box, leaves the previous value.
            txtNew.TextChanged += (s, e) =>
            {
                if (decimal.TryParse(txtNew.Text, out decimal v))
                {
                    switch (field)
                    {
                        case "NewRetailPrice": row.NewRetailPrice = v; break;
                        case "NewMemberPrice1": row.NewMemberPrice1 = v; break;
                        case "NewMemberPrice2": row.NewMemberPrice2 = v; break;
                        case "NewMemberPrice3": row.NewMemberPrice3 = v; break;
                        case "NewLastPurchasePrice": row.NewLastPurchasePrice = v; break;
                        default: if (field.StartsWith("extra:")) row.NewExtra[field.Substring(6)] = v; break;
                    }
                }
            };
            // Registering the box on the row lets keyboard navigation and post-pick focus reach
            // it.
            switch (field)
            {
                case "NewRetailPrice": row.NewRetailPriceBox = txtNew; break;
                case "NewMemberPrice1": row.NewMemberPrice1Box = txtNew; break;
                case "NewMemberPrice2": row.NewMemberPrice2Box = txtNew; break;
                case "NewMemberPrice3": row.NewMemberPrice3Box = txtNew; break;
                case "NewLastPurchasePrice": row.NewLastPurchasePriceBox = txtNew; break;
                default: if (field.StartsWith("extra:")) row.NewExtraBoxes[field.Substring(6)] = txtNew; break;
            }
            Grid.SetColumn(txtNew, startCol + 1);
            grid.Children.Add(txtNew);
        }

        #endregion

        #region 编码框搜索（弹层）

        /// <summary>
        /// Typing only re-queries while the popup is open for this row; the task is discarded and
        /// stale responses are dropped inside the search.
        /// </summary>
        private void BarcodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null) return;

            var row = tb.Tag as PriceAdjRow;
            if (row == null || row.HasProduct) return;

            // 弹层已为本行打开时，随输入重新检索
            if (_searchPopup.IsOpen && _popupTargetRow == row)
                _ = SearchProductsForPopupAsync(tb, row, tb.Text.Trim());
        }

        /// <summary>打开搜索弹层：重置上一轮状态，显示检索中提示，并按框里的关键字拉首页列表（空关键字也拉）。</summary>
        private void OpenSearchForRow(TextBox box, PriceAdjRow row)
        {
            if (_isViewMode || row.HasProduct) return;
            _popupTargetBox = box;
            _popupTargetRow = row;
            // A null keyword marks the list as not yet fetched, so Enter re-queries and Tab won't
            // confirm results from another row.
            _popupListKeyword = null;
            _popupAllProducts.Clear(); _popupPageProducts.Clear();
            _popupPageIndex = 0; _popupPageCount = 1; _popupTotal = 0;
            _searchListBox.ItemsSource = null;
            // 下拉字号跟随商品检索设置
            _searchListBox.FontSize = SearchSettings.Get("").DropdownFontSize;
            _pagerBar.Update(0, 1, 0);
            _popupHint.Text = "正在检索…";
            _popupHint.Visibility = Visibility.Visible;
            ShowPopupFor(box);
            _ = SearchProductsForPopupAsync(box, row, box.Text.Trim());
        }

        /// <summary>把弹层挂到指定框并打开（整个弹层一套，只有 PlacementTarget 跟着框走）。</summary>
        private void ShowPopupFor(TextBox box)
        {
            // Closing first when the target changes lets the popup reopen under the new box.
            if (_searchPopup.IsOpen && _searchPopup.PlacementTarget != box)
                _searchPopup.IsOpen = false;
            _searchPopup.PlacementTarget = box;
            if (!_searchPopup.IsOpen)
                _searchPopup.IsOpen = true;
        }

        private async System.Threading.Tasks.Task SearchProductsForPopupAsync(TextBox box, PriceAdjRow row, string keyword, int page = 0)
        {
            // _popupLoading blocks ChangePopupPage from starting another request until this one
            // ends, whether it succeeds or fails.
            _popupLoading = true;
            _pagerBar.SetLoading(true);
            try
            {
                // 检索参数跟随商品检索设置；已选门店时带上门店
                var p = new List<string>();
                // An empty keyword is left out, so the first page of the unfiltered list is
                // requested.
                if (!string.IsNullOrEmpty(keyword)) p.Add("keyword=" + Uri.EscapeDataString(keyword));
                p.Add("page=" + (page + 1));
                p.Add(SearchSettings.QuerySuffix("price_adjustment"));
                // SelectedValue is a positive int only for a real store; the placeholder's 0 adds
                // no store filter.
                if (CmbStore.SelectedValue is int storeId && storeId > 0) p.Add("storeId=" + storeId);

                var json = await ApiHelper.GetAsync("/api/products?" + string.Join("&", p));

                // Drops a response that no longer applies: another box took the popup, the row got
                // a product, or the text changed. Example: typing 'ab' then 'abc' discards the
                // 'ab' response if it arrives after the second keystroke.
                if (box != _popupTargetBox || row.HasProduct || box.Text.Trim() != keyword) return;

                var result = JObject.Parse(json);
                // A missing or sub-1 totalPages becomes 1, and a missing total becomes 0.
                _popupPageCount = result["totalPages"]?.Value<int?>() ?? 1;
                if (_popupPageCount < 1) _popupPageCount = 1;
                _popupTotal = result["total"]?.Value<int?>() ?? 0;
                var products = new List<ProductItem>();
                // When success isn't true, products stays empty and the not-found hint shows
                // unless total is above 0.
                if (result["success"]?.Value<bool>() == true)
                {
                    if (result["data"] is JArray arr)
                    {
                        foreach (var jp in arr)
                        {
                            var product = new ProductItem
                            {
                                Id = ApiHelper.SafeGetInt(jp["id"]),
                                ProductCode = jp["productCode"]?.ToString() ?? "",
                                Name = jp["name"]?.ToString() ?? "",
                                Barcode = jp["barcode"]?.ToString() ?? "",
                                CategoryName = jp["categoryName"]?.ToString() ?? "",
                                Unit = jp["unit"]?.ToString() ?? "",
                                UnitName = jp["unitName"]?.ToString() ?? "",
                                MnemonicCode = jp["mnemonicCode"]?.ToString() ?? "",
                                Price = ApiHelper.SafeGetDecimal(jp["price"]),
                                MemberPrice1 = ApiHelper.SafeGetDecimal(jp["memberPrice1"]),
                                MemberPrice2 = ApiHelper.SafeGetDecimal(jp["memberPrice2"]),
                                MemberPrice3 = ApiHelper.SafeGetDecimal(jp["memberPrice3"]),
                                LastPurchasePrice = ApiHelper.SafeGetDecimal(jp["lastPurchasePrice"])
                            };
                            // Extra prices are stored under their slot keys, the same keys
                            // CopyExtraPrices reads.
                            foreach (var (slotKey, _, _) in PriceSlotList.Extra)
                                product.ExtraPrices[slotKey] = ApiHelper.SafeGetDecimal(jp[slotKey]);
                            products.Add(product);
                        }
                    }
                }

                if (box != _popupTargetBox || row.HasProduct || box.Text.Trim() != keyword) return;

                // Records which query the shown list answers; Enter and Tab compare the box text
                // against it.
                _popupListKeyword = keyword;
                _popupAllProducts.Clear();
                _popupAllProducts.AddRange(products);
                _popupPageIndex = page;
                // Clamps into 0 to pageCount - 1; e.g. page 5 requested while the server reports 3
                // pages stores 2.
                if (_popupPageIndex >= _popupPageCount) _popupPageIndex = _popupPageCount - 1;
                if (_popupPageIndex < 0) _popupPageIndex = 0;

                // A non-zero total keeps the list and pager even when this page returned no rows.
                if (_popupAllProducts.Count > 0 || _popupTotal > 0)
                {
                    RenderPopupPage();
                    _popupHint.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _searchListBox.ItemsSource = null;
                    _pagerBar.Update(0, 1, 0);
                    _popupHint.Text = "未找到匹配商品";
                    _popupHint.Visibility = Visibility.Visible;
                }
                // Reopens the popup if it was closed while the request ran, since the box still
                // owns it.
                ShowPopupFor(box);
            }
            catch
            {
                // Any failure, including a JSON parse error, lands here, and the failure hint
                // replaces the list.
                if (box != _popupTargetBox || row.HasProduct) return;
                _popupAllProducts.Clear();
                _popupPageProducts.Clear();
                _searchListBox.ItemsSource = null;
                _pagerBar.Update(0, 1, 0);
                // 失败后清掉关键字标记，避免按旧结果确认
                _popupListKeyword = null; _popupPageCount = 1; _popupTotal = 0;
                _popupHint.Text = "检索失败，请重试";
                _popupHint.Visibility = Visibility.Visible;
                ShowPopupFor(box);
            }
            finally
            {
                _popupLoading = false;
            }
        }

        /// <summary>把当前页的商品推进列表，更新分页条并选中第一条。</summary>
        private void RenderPopupPage()
        {
            // The server returns one page at a time, so the shown list is a straight copy of
            // _popupAllProducts.
            _popupPageProducts.Clear();
            _popupPageProducts.AddRange(_popupAllProducts);
            // The same list instance is reassigned, so ItemsSource is cleared first to make the
            // ListBox show the new contents.
            _searchListBox.ItemsSource = null;
            _searchListBox.ItemsSource = _popupPageProducts;
            _pagerBar.Update(_popupPageIndex, _popupPageCount, _popupTotal);
            // Preselecting the first row lets Enter and Tab confirm without moving the selection.
            if (_popupPageProducts.Count > 0) _searchListBox.SelectedIndex = 0;
        }

        /// <summary>上一页/下一页（PageUp/Down、分页条）。
        /// 用列表当前对应的关键字拉页，还没拉过时才用框里的文字。</summary>
        private async void ChangePopupPage(int delta)
        {
            if (_popupLoading) return;
            // Out-of-range targets are ignored; e.g. PageUp on page index 0 does nothing.
            int target = _popupPageIndex + delta;
            if (target < 0 || target >= _popupPageCount) return;
            var box = _popupTargetBox;
            var row = _popupTargetRow;
            if (box == null || row == null) return;
            string keyword = _popupListKeyword ?? (box.Text ?? "").Trim();
            await SearchProductsForPopupAsync(box, row, keyword, target);
        }

        /// <summary>选中列表里的指定行并滚到它。</summary>
        private void SelectPopupItem(ProductItem item)
        {
            // Items not in the shown page are ignored, leaving the current selection as it was.
            if (item == null || !_popupPageProducts.Contains(item)) return;
            _searchListBox.SelectedItem = item;
            _searchListBox.ScrollIntoView(item);
        }

        /// <summary>Enter 确认：列表不是按当前关键字查出的就先重查，
        /// 再优先选编码/条码/助记码/ID 完全匹配的商品，否则选当前选中项或第一条。</summary>
        private async System.Threading.Tasks.Task ConfirmByKeywordAsync(TextBox box, PriceAdjRow row, string keyword)
        {
            // Claims the popup for this box and row before any await, so the stale-response checks
            // in the search accept its reply.
            _popupTargetBox = box;
            _popupTargetRow = row;
            if (_popupListKeyword != keyword)
                // 列表不是按 Enter 这一刻的关键字查出的，须重查
                await SearchProductsForPopupAsync(box, row, keyword);
            // The user may have moved on during the await; a different box, a filled row or
            // changed text aborts.
            if (box != _popupTargetBox || row.HasProduct || box.Text.Trim() != keyword) return;
            var all = _popupAllProducts;
            if (all.Count == 0) return;
            // Takes the first result, in list order, whose product code matches exactly
            // (case-sensitive), whose barcode or mnemonic code matches ignoring case, or whose id
            // as text equals the keyword.
            var hit = all.FirstOrDefault(p =>
                (!string.IsNullOrEmpty(p.ProductCode) && p.ProductCode == keyword) ||
                (!string.IsNullOrEmpty(p.Barcode) && p.Barcode.Equals(keyword, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(p.MnemonicCode) && p.MnemonicCode.Equals(keyword, StringComparison.OrdinalIgnoreCase)) ||
                p.Id.ToString() == keyword);
            // Without an exact hit, Enter confirms only while the popup is open, using the current
            // selection or else the first result.
            if (hit == null && !_searchPopup.IsOpen) return;
            SelectPopupItem(hit ?? _searchListBox.SelectedItem as ProductItem ?? all[0]);
            ConfirmProductSelection();
        }

        /// <summary>编码框按键：Enter 确认，弹层打开时 ↑↓ 选行、PageUp/Down 翻页，Esc 收弹层，Tab 确认选中项。</summary>
        private void BarcodeBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null) return;

            // Enter is always handled here; an empty box just closes the popup and a filled row
            // does nothing.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                var typed = tb.Text.Trim();
                var row = tb.Tag as PriceAdjRow;
                if (string.IsNullOrEmpty(typed) || row == null || row.HasProduct)
                {
                    if (string.IsNullOrEmpty(typed))
                        _searchPopup.IsOpen = false;
                    return;
                }
                _ = ConfirmByKeywordAsync(tb, row, typed);
                return;
            }

            // Up and Down move the list selection from the code box without moving focus, stopping
            // at either end.
            if (e.Key == Key.Down && _searchPopup.IsOpen && _searchListBox.Items.Count > 0)
            {
                int idx = _searchListBox.SelectedIndex + 1;
                if (idx < _searchListBox.Items.Count)
                    _searchListBox.SelectedIndex = idx;
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Up && _searchPopup.IsOpen && _searchListBox.Items.Count > 0)
            {
                int idx = _searchListBox.SelectedIndex - 1;
                if (idx >= 0)
                    _searchListBox.SelectedIndex = idx;
                e.Handled = true;
                return;
            }
            // PageUp and PageDown turn pages only while the popup is open.
            if ((e.Key == Key.Next || e.Key == Key.Prior) && _searchPopup.IsOpen)
            {
                ChangePopupPage(e.Key == Key.Next ? 1 : -1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                _searchPopup.IsOpen = false;
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Tab)
            {
                // 框为空：收起弹层，Tab 照常切走
                if (string.IsNullOrWhiteSpace(tb.Text))
                {
                    _searchPopup.IsOpen = false;
                    return;
                }
                // 列表是按框里当前的关键字查出的，才确认选中项；否则 Tab 照常切走
                if (_searchPopup.IsOpen && _searchListBox.SelectedItem != null
                                        && _popupListKeyword == tb.Text.Trim())
                {
                    ConfirmProductSelection();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Opens the multi-select picker filtered by the selected store, then fills the clicked
        /// empty row with the first new product and further empty rows with the rest.
        /// </summary>
        private void QuickPickBtn_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.Tag as PriceAdjRow;
            if (row == null) return;

            var picker = new ProductPickerWindow { AllowMultiSelect = true, DocKey = "price_adjustment" };
            if (CmbStore.SelectedValue is int sid && sid > 0) picker.StoreId = sid;
            picker.Owner = Window.GetWindow(this);
            if (picker.ShowDialog() != true) return;

            // Falls back to SelectedProduct when the picker's list is null or empty.
            var products = picker.SelectedProducts ?? new List<ProductItem>();
            if (products.Count == 0 && picker.SelectedProduct != null)
                products.Add(picker.SelectedProduct);
            if (products.Count == 0) return;

            var targetRow = row;
            var added = 0;
            var addedRows = new List<PriceAdjRow>();
            foreach (var p in products)
            {
                // Products already in the order are skipped and counted in added, which feeds the
                // skipped-items message.
                if (_rows.Any(r => r.HasProduct && r.ProductId == p.Id)) { added++; continue; }
                // After the first fill targetRow is null, so later products go to the trailing row
                // if it is empty, or to a new row from CreateEmptyRow. Example: picking 3 products
                // from the bottom empty row fills it and then creates two more rows.
                if (targetRow == null || targetRow.HasProduct)
                    targetRow = GetNextEmptyRow(targetRow ?? _rows.LastOrDefault()) ?? CreateEmptyRow();
                FillRowWithProduct(targetRow, p);
                addedRows.Add(targetRow);
                targetRow = null;
            }
            // Adds a trailing empty row because the last one was just filled, then numbers the new
            // rows.
            EnsureEmptyRow();
            RenumberRows();
            if (added > 0)
                MessageBox.Show("有 " + added + " 个商品已在调价单里，已跳过");

            // 焦点回到本批最后一行的新零售价，方便继续改价
            var focusRow = addedRows.LastOrDefault();
            if (focusRow != null)
            {
                // Deferred so the rebuilt price box exists before it takes focus.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (focusRow.NewRetailPriceBox != null && !_isViewMode)
                        focusRow.NewRetailPriceBox.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Appends to model and panel together, keeping their indexes aligned.
        /// </summary>
        private PriceAdjRow CreateEmptyRow()
        {
            var newRow = new PriceAdjRow { HasProduct = false };
            _rows.Add(newRow);
            AddRowUI(newRow);
            RenumberRows();
            return newRow;
        }

        /// <summary>
        /// Same copy as ConfirmProductSelection but without duplicate checks or popup handling;
        /// QuickPickBtn_Click checks duplicates before calling.
        /// </summary>
        private void FillRowWithProduct(PriceAdjRow row, ProductItem product)
        {
            row.ProductId = product.Id;
            row.ProductCode = product.ProductCode;
            row.Barcode = product.Barcode;
            row.ProductName = product.Name;
            row.Unit = string.IsNullOrEmpty(product.Unit) ? product.UnitName : product.Unit;
            row.HasProduct = true;

            row.OldRetailPrice = product.Price;
            row.NewRetailPrice = product.Price;
            row.OldMemberPrice1 = product.MemberPrice1;
            row.NewMemberPrice1 = product.MemberPrice1;
            row.OldMemberPrice2 = product.MemberPrice2;
            row.NewMemberPrice2 = product.MemberPrice2;
            row.OldMemberPrice3 = product.MemberPrice3;
            row.NewMemberPrice3 = product.MemberPrice3;
            row.OldLastPurchasePrice = product.LastPurchasePrice;
            row.NewLastPurchasePrice = product.LastPurchasePrice;
            CopyExtraPrices(row, product);

            RefreshRowUI(row);
        }

        private void PriceBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb != null)
            {
                // The first SelectAll covers keyboard focus; a focusing mouse click can move the
                // caret afterwards, so the deferred call selects again.
                tb.SelectAll();
                tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void PriceBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Tab are both consumed, so inside price boxes focus moves only by this
            // method's order.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                e.Handled = true;
                var box = sender as TextBox;
                if (box == null) return;
                // The owning row is found by comparing the box against every registered price box,
                // extra boxes included.
                var row = _rows.FirstOrDefault(r =>
                    r.NewRetailPriceBox == box || r.NewMemberPrice1Box == box ||
                    r.NewMemberPrice2Box == box || r.NewMemberPrice3Box == box ||
                    r.NewLastPurchasePriceBox == box || r.NewExtraBoxes.ContainsValue(box));
                if (row == null) return;

                var visibleBoxes = GetVisiblePriceBoxes(row);
                var idx = visibleBoxes.IndexOf(box);
                // 跳到本行下一个价格框；行尾则跳到下一空行的编码框
                if (idx < visibleBoxes.Count - 1)
                {
                    visibleBoxes[idx + 1].Focus();
                }
                else
                {
                    // From the last visible box, focus goes to the next empty row's code box,
                    // normally the trailing one; with no empty row focus stays put.
                    var nextRow = GetNextEmptyRow(row);
                    if (nextRow != null && nextRow.BarcodeBox != null)
                        nextRow.BarcodeBox.Focus();
                }
            }
        }

        private List<TextBox> GetVisiblePriceBoxes(PriceAdjRow row)
        {
            // Order matches BuildPriceColumns, so index + 1 is the next box to the right.
            var result = new List<TextBox>();
            if (ChkRetail.IsChecked == true && row.NewRetailPriceBox != null) result.Add(row.NewRetailPriceBox);
            if (ChkMP1.IsChecked == true && row.NewMemberPrice1Box != null) result.Add(row.NewMemberPrice1Box);
            if (ChkMP2.IsChecked == true && row.NewMemberPrice2Box != null) result.Add(row.NewMemberPrice2Box);
            if (ChkMP3.IsChecked == true && row.NewMemberPrice3Box != null) result.Add(row.NewMemberPrice3Box);
            if (ChkPurchase.IsChecked == true && row.NewLastPurchasePriceBox != null) result.Add(row.NewLastPurchasePriceBox);
            foreach (var (slotKey, field, name) in PriceSlotList.Extra)
            {
                if (!_extraChecks.TryGetValue(field, out var cb) || cb.IsChecked != true) continue;
                // Extra boxes count only when ticked, since NewExtraBoxes keeps entries from
                // earlier builds.
                if (row.NewExtraBoxes.TryGetValue(field, out var tb)) result.Add(tb);
            }
            return result;
        }

        private PriceAdjRow GetNextEmptyRow(PriceAdjRow currentRow)
        {
            // Searches after currentRow; if currentRow isn't in _rows, IndexOf gives -1 and the
            // search starts at 0.
            for (int i = _rows.IndexOf(currentRow) + 1; i < _rows.Count; i++)
            {
                if (!_rows[i].HasProduct) return _rows[i];
            }
            // When currentRow is itself the empty last row, the loop finds nothing and this
            // returns currentRow.
            var last = _rows.LastOrDefault();
            return (last != null && !last.HasProduct) ? last : null;
        }

        private void RefreshRowUI(PriceAdjRow row)
        {
            // Finds the row's Grid by Tag reference; a row without a Grid is ignored.
            int idx = -1;
            for (int i = 0; i < ItemsPanel.Children.Count; i++)
            {
                var grid = ItemsPanel.Children[i] as Grid;
                if (grid != null && grid.Tag == row)
                {
                    idx = i;
                    break;
                }
            }
            if (idx < 0) return;

            ItemsPanel.Children.RemoveAt(idx);
            AddRowUIAtIndex(row, idx);
            RenumberRows();
        }

        private void AddRowUIAtIndex(PriceAdjRow row, int index)
        {
            // AddRowUI can only append, so the panel is emptied and refilled with the new Grid at
            // index. Example: index 1 with three remaining children re-adds child 0, the new Grid,
            // then children 1 and 2.
            var tempChildren = new List<UIElement>();
            while (ItemsPanel.Children.Count > 0)
            {
                tempChildren.Add(ItemsPanel.Children[0]);
                ItemsPanel.Children.RemoveAt(0);
            }
            for (int i = 0; i < tempChildren.Count; i++)
            {
                if (i == index)
                    AddRowUI(row);
                ItemsPanel.Children.Add(tempChildren[i]);
            }
            // An index at or past the end appends the Grid after all existing children.
            if (index >= tempChildren.Count)
                AddRowUI(row);
        }

        private void EnsureEmptyRow()
        {
            // View mode never gets an empty row.
            if (_isViewMode) return;

            // Adds a trailing empty row when the list has no empty row at all.
            var lastRow = _rows.LastOrDefault(r => !r.HasProduct);
            if (lastRow == null)
            {
                var newRow = new PriceAdjRow { HasProduct = false };
                _rows.Add(newRow);
                AddRowUI(newRow);
                RenumberRows();
            }

            // An empty row before the last position is removed and a fresh empty row appended at
            // the end, then the panel is rebuilt; RebuildAllRows calls this method again.
            if (_rows.Count > 1)
            {
                for (int i = 0; i < _rows.Count - 1; i++)
                {
                    if (!_rows[i].HasProduct)
                    {
                        _rows.RemoveAt(i);
                        var newRow = new PriceAdjRow { HasProduct = false };
                        _rows.Add(newRow);
                        RebuildAllRows();
                        return;
                    }
                }
            }
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.Tag as PriceAdjRow;
            // Only rows with a product can be deleted; the button on the trailing empty row does
            // nothing.
            if (row == null || !row.HasProduct) return;

            _rows.Remove(row);
            RebuildAllRows();
        }

        private void BtnRemoveProduct_Click(object sender, RoutedEventArgs e)
        {
            // Treats the panel index as a _rows index; an empty, missing or out-of-range selection
            // does nothing.
            if (_selectedRowIndex < 0 || _selectedRowIndex >= _rows.Count) return;
            if (!_rows[_selectedRowIndex].HasProduct) return;
            _rows.RemoveAt(_selectedRowIndex);
            RebuildAllRows();
            // The rebuild shifts indexes, so the selection is cleared.
            _selectedRowIndex = -1;
        }

        private void RebuildAllRows()
        {
            // The rebuild discards every row's UI, including the box the popup was attached to, so
            // the popup is closed and its target box forgotten.
            _searchPopup.IsOpen = false; _popupTargetBox = null;
            ItemsPanel.Children.Clear();
            foreach (var row in _rows)
                AddRowUI(row);
            EnsureEmptyRow();
            RenumberRows();
        }

        private void RenumberRows()
        {
            // 空行不占行号：有商品的行从 1 起连排，空行显示 *
            int num = 1;
            foreach (var child in ItemsPanel.Children)
            {
                var grid = child as Grid;
                if (grid == null) continue;
                var row = grid.Tag as PriceAdjRow;
                if (row == null) continue;

                // The number label is the TextBlock placed in column 0.
                var numLabel = grid.Children.OfType<TextBlock>().FirstOrDefault(t => Grid.GetColumn(t) == 0);
                if (numLabel != null)
                    numLabel.Text = row.HasProduct ? num.ToString() : "*";
                if (row.HasProduct) num++;
            }
        }

        private void HighlightSelectedRow()
        {
            // Counts only row Grids, so i lines up with _selectedRowIndex; the selected row gets a
            // translucent blue background at alpha 24 of 255.
            int i = 0;
            foreach (var child in ItemsPanel.Children)
            {
                var grid = child as Grid;
                if (grid != null && grid.Tag is PriceAdjRow)
                {
                    grid.Background = i == _selectedRowIndex
                        ? new SolidColorBrush(Color.FromArgb(24, 0x42, 0xA5, 0xF5))
                        : Brushes.Transparent;
                    i++;
                }
            }
        }

        private void ChkPrice_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores ticks made during the initial load.
            if (!_isInitialized) return;
            RebuildHeader();
            RebuildAllRows();
        }

        private void RebuildHeader()
        {
            // The first four header columns and cells are fixed and kept; the rest is rebuilt in
            // BuildPriceColumns' order so header and row columns align.
            while (HeaderGrid.ColumnDefinitions.Count > 4)
                HeaderGrid.ColumnDefinitions.RemoveAt(HeaderGrid.ColumnDefinitions.Count - 1);
            while (HeaderGrid.Children.Count > 4)
                HeaderGrid.Children.RemoveAt(HeaderGrid.Children.Count - 1);

            int col = 4;
            if (ChkRetail.IsChecked == true)
            {
                AddHeaderCol(col, "原零售价", 100); AddHeaderCol(col + 1, "新零售价", 100);
                col += 2;
            }
            if (ChkMP1.IsChecked == true)
            {
                AddHeaderCol(col, "原会员价1", 100); AddHeaderCol(col + 1, "新会员价1", 100);
                col += 2;
            }
            if (ChkMP2.IsChecked == true)
            {
                AddHeaderCol(col, "原会员价2", 100); AddHeaderCol(col + 1, "新会员价2", 100);
                col += 2;
            }
            if (ChkMP3.IsChecked == true)
            {
                AddHeaderCol(col, "原会员价3", 100); AddHeaderCol(col + 1, "新会员价3", 100);
                col += 2;
            }
            if (ChkPurchase.IsChecked == true)
            {
                AddHeaderCol(col, "原进价", 100); AddHeaderCol(col + 1, "新进价", 100);
                col += 2;
            }

            // 附加价格：列头文字取自 PriceSlotList 的名字（"原批发价"/"新批发价"），
            // 列宽 100 与 BuildPriceColumns 里的单元一一对应
            foreach (var (slotKey, field, name) in PriceSlotList.Extra)
            {
                if (!_extraChecks.TryGetValue(field, out var cb) || cb.IsChecked != true) continue;
                AddHeaderCol(col, "原" + name, 100);
                AddHeaderCol(col + 1, "新" + name, 100);
                col += 2;
            }

            // A blank 36 px column sits over the rows' delete-button column.
            AddHeaderCol(col, "", 36);
        }

        private void AddHeaderCol(int col, string text, double width)
        {
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(6, 4, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = BrushOf("TextSecondary")
            };
            Grid.SetColumn(tb, col);
            HeaderGrid.Children.Add(tb);
        }

        private void ItemScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // While the rows' vertical scrollbar shows, the header gets a right margin of the same
            // width so its columns stay over the row columns; the 0.1 tolerance avoids resetting
            // the margin on every scroll.
            double rightMargin = ItemScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible ? SystemParameters.VerticalScrollBarWidth : 0.0;
            if (Math.Abs(HeaderGrid.Margin.Right - rightMargin) > 0.1)
            {
                HeaderGrid.Margin = new Thickness(0, 0, rightMargin, 2);
            }
        }

        public void ApplyTheme(bool isDark)
        {
            // Brushes are fetched from ThemeManager when elements are created, so rebuilding
            // header and rows picks up the current theme.
            RebuildHeader();
            RebuildAllRows();
        }

        private static SolidColorBrush BrushOf(string key) => TalraNix.Client.WPF.Themes.ThemeManager.Brush(key);

        #endregion

        #region 按钮

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The placeholder or no selection yields 0 and stops the save.
            var storeId = CmbStore.SelectedValue is int v ? v : 0;
            if (storeId <= 0) { MessageBox.Show("请选择调价门店"); return; }

            // Only filled rows with a positive product id are sent; the trailing empty row is
            // skipped.
            var dataRows = _rows.Where(r => r.HasProduct && r.ProductId > 0).ToList();
            if (dataRows.Count == 0) { MessageBox.Show("请添加商品"); return; }

            var itemsArray = new JArray();
            foreach (var r in dataRows)
            {
                itemsArray.Add(new JObject
                {
                    ["product_id"] = r.ProductId,
                    ["barcode"] = r.Barcode,
                    ["product_name"] = r.ProductName,
                    ["unit"] = r.Unit,
                    ["old_retail_price"] = r.OldRetailPrice,
                    ["new_retail_price"] = r.NewRetailPrice,
                    ["old_member_price1"] = r.OldMemberPrice1,
                    ["new_member_price1"] = r.NewMemberPrice1,
                    ["old_member_price2"] = r.OldMemberPrice2,
                    ["new_member_price2"] = r.NewMemberPrice2,
                    ["old_member_price3"] = r.OldMemberPrice3,
                    ["new_member_price3"] = r.NewMemberPrice3,
                    ["old_last_purchase_price"] = r.OldLastPurchasePrice,
                    ["new_last_purchase_price"] = r.NewLastPurchasePrice
                });
                // 附加价格按 PriceSlotList.Extra 的字段一并提交（old_/new_ 前缀）
                var last = (JObject)itemsArray[itemsArray.Count - 1];
                // Each extra field is written as old_<field> and new_<field>, the keys LoadOrder
                // reads back; missing entries are sent as 0.
                foreach (var (slotKey, field, _) in PriceSlotList.Extra)
                {
                    r.OldExtra.TryGetValue(field, out decimal oldV);
                    r.NewExtra.TryGetValue(field, out decimal newV);
                    last["old_" + field] = oldV;
                    last["new_" + field] = newV;
                }
            }

            var postData = new JObject
            {
                ["store_id"] = storeId,
                ["remark"] = TxtRemark.Text,
                ["items"] = itemsArray
            };
            // Only an existing order sends its id with the save.
            if (_orderId > 0) postData["id"] = _orderId;

            try
            {
                var json = await ApiHelper.PostAsync("/api/price-adjustment/save", postData.ToString());
                var result = JObject.Parse(json);
                // On success control returns through OnEditDone(true); otherwise the server's
                // error text or a fallback is shown and the editor stays open.
                if (result.Value<bool>("success"))
                {
                    OnEditDone?.Invoke(true);
                }
                else
                {
                    MessageBox.Show("保存失败: " + (result.Value<string>("error") ?? "未知错误"));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves without saving; the host gets false, the same as pressing Esc.
            OnEditDone?.Invoke(false);
        }

        #endregion
    }
}
