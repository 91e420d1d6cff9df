/*
 * Shows the back-office retail order list. It loads the store and account filters, then queries
 * /api/orders with the date, store, account, pay-status and member filters. Each JSON order
 * becomes an OrderRow in _orders, and Pager feeds page slices of that collection to OrderGrid.
 * After each load it adds one grid column per payment method present in the data and rebuilds a
 * totals bar under the grid; the bar follows the grid's horizontal scroll and is rebuilt only when
 * column widths or the data version change. Row actions open a receipt preview with reprint, a
 * whole-order return dialog, or a manual verify dialog that PUTs the pay status, and a mode switch
 * hands the view over to PointPanel for points-redemption orders.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TalraNix.Client.WPF.Converters;
using TalraNix.Client.WPF.Helpers;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class OrderListControl : UserControl
    {
        /// <summary>
        /// Timeout in milliseconds passed to ApiHelper.GetAsync for the order list and order-item
        /// queries; the store and account lookups in LoadFilterDataAsync call GetAsync without it.
        /// </summary>
        private const int OrderQueryTimeoutMs = 30000;
        /// <summary>
        /// Stays false until the first Loaded pass has loaded filters and orders, so CbQuick
        /// selection changes raised during XAML initialisation do not change dates or start a
        /// second load.
        /// </summary>
        private bool _quickReady;
        /// <summary>
        /// Full result set of the last load; the grid only ever receives page slices of it, while
        /// sorting, the totals bar and CSV export all work over the whole collection, not the
        /// visible page.
        /// </summary>
        private ObservableCollection<OrderRow> _orders = new ObservableCollection<OrderRow>();
        /// <summary>当前明细展示的订单模式："retail"零售 / "point"积分兑换。切换时幂等重渲染。</summary>
        private string _orderMode = "retail";
        /// <summary>
        /// Dynamic per-payment-method columns created by RebuildPayMethodColumns, kept so the next
        /// rebuild can remove exactly these columns and leave the XAML-defined ones alone.
        /// </summary>
        private readonly List<DataGridColumn> _payColumns = new List<DataGridColumn>();
        /// <summary> 下方合计行的版本号：数据被赋值/更新时 +1，避免闲置时仍每秒重建合计行。 </summary>
        private int _sumDataVersion;
        /// <summary>
        /// The ScrollViewer inside OrderGrid's template; its HorizontalOffset drives the totals bar
        /// shift once HookSumScroll has found it.
        /// </summary>
        private ScrollViewer _sumScroll;
        /// <summary>
        /// Visible column widths joined as "w|w|...|" at the last totals rebuild; LoadOrdersAsync
        /// resets it to "" so the next SyncSumBar call cannot match it.
        /// </summary>
        private string _sumWidthSig = "";
        /// <summary>
        /// Data version the totals bar was last built for; starting at -1 keeps it different from
        /// _sumDataVersion (0 before any load), so the first usable layout pass always builds the
        /// bar.
        /// </summary>
        private int _sumBuiltVersion = -1;
        /// <summary>
        /// Set once the scroll and LayoutUpdated handlers are attached, so repeated SyncSumBar
        /// calls do not subscribe them again.
        /// </summary>
        private bool _sumHooked;

        public OrderListControl()
        {
            // InitializeComponent must run first because every following line touches named XAML
            // elements.
            InitializeComponent();
            // Initial source is the live collection; it is replaced by a copied page slice as soon
            // as Pager calls back.
            OrderGrid.ItemsSource = _orders;
            // Pager gets a count callback and a page callback; pages are 1-based, so page 3 with
            // size 20 skips 40 rows and takes 20. ToList makes a copy, so later changes to _orders
            // appear only after Pager.Refresh re-slices.
            Pager.Attach(() => _orders.Count, (page, size) =>
                OrderGrid.ItemsSource = _orders.Skip((page - 1) * size).Take(size).ToList());
            // Data loading is deferred to Loaded so the visual tree and Window.GetWindow(this) are
            // available when dialogs and scroll hooks need them.
            Loaded += OrderListControl_Loaded;
            // Both pickers default to today, so the first load lists only today's orders.
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        /// <summary>
        /// Filters load before orders so CbStore and CbAccount already hold their "all" entries (Id
        /// 0) when LoadOrdersAsync reads them; quick-range handling is switched on only after both
        /// finish.
        /// </summary>
        private async void OrderListControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadFilterDataAsync();
            await LoadOrdersAsync();
            _quickReady = true;
        }

        /// <summary>主窗口复用一个控件实例，菜单被再次点开不会触发 Loaded —这里由主窗口保证重点开时重载。</summary>
        public async void ReloadData()
        {
            // Errors from either load are swallowed here. In point mode only PointPanel is
            // reactivated and the retail list is not reloaded.
            try { await LoadFilterDataAsync(); } catch { }
            if (_orderMode == "point") { PointPanel.Activate(); return; }
            try { await LoadOrdersAsync(); } catch { }
        }

        // ---------------- 订单模式切换 ----------------

        private void BtnModeRetail_Click(object sender, RoutedEventArgs e) => SwitchOrderMode("retail");
        /// <summary>
        /// Both buttons route through SwitchOrderMode, which keeps visibility, button styles and
        /// the hint text consistent.
        /// </summary>
        private void BtnModePoint_Click(object sender, RoutedEventArgs e) => SwitchOrderMode("point");

        /// <summary>
        /// Any mode other than "point" (compared case-insensitively) is treated as retail, so
        /// _orderMode only ever holds "retail" or "point".
        /// </summary>
        private void SwitchOrderMode(string mode)
        {
            bool point = string.Equals(mode, "point", StringComparison.OrdinalIgnoreCase);
            // Compared before _orderMode is overwritten so the method knows whether this call
            // actually changed the mode.
            bool changed = _orderMode != (point ? "point" : "retail");
            _orderMode = point ? "point" : "retail";

            // The retail filter bar and card are hidden together and PointPanel takes their place.
            RetailFilterBar.Visibility = point ? Visibility.Collapsed : Visibility.Visible;
            RetailCard.Visibility = point ? Visibility.Collapsed : Visibility.Visible;
            PointPanel.Visibility = point ? Visibility.Visible : Visibility.Collapsed;

            // Styles come from application resources; FindResource throws if a key is missing,
            // which would stop the switch part-way.
            BtnModeRetail.Style = (Style)FindResource(point ? "SecondaryButton" : "PrimaryButton");
            BtnModePoint.Style = (Style)FindResource(point ? "PrimaryButton" : "SecondaryButton");
            LblModeHint.Text = point
                ? "积分兑换单：在扫码框里扫顾客核销码即核销并自动打印小票，已核销的票可补打"
                : "零售主表：双击一行看明细，可补打小票 / 退款";

            // Point mode reactivates PointPanel on every click. Retail reloads only on a real
            // change, so clicking the active retail button again just reapplies styles without a
            // request.
            if (point)
                PointPanel.Activate();
            else if (changed)
                _ = LoadOrdersAsync();
        }

        /// <summary>
        /// Both lookups share one try block with an empty catch, so a failed store request also
        /// skips the account list and leaves both combos as they were.
        /// </summary>
        private async Task LoadFilterDataAsync()
        {
            try
            {
                // 门店下拉只列出当前账号由门店权限授权的门店
                string storesJson = await ApiHelper.GetAsync("/api/stores?scope=view");
                // The combo is rebuilt only when the response has a "data" array, but its entries
                // come from StorePermissionHelper.ParseAndFilter on the raw JSON rather than from
                // that array directly.
                var storesObj = JObject.Parse(storesJson);
                if (storesObj["data"] is JArray stores)
                {
                    CbStore.Items.Clear();
                    // Entries are anonymous objects; Id 0 is the "all stores" choice, which
                    // LoadOrdersAsync reads back by reflection and treats as no store filter.
                    CbStore.Items.Add(new { Id = 0, Name = "全部门店" });
                    foreach (var s in StorePermissionHelper.ParseAndFilter(storesJson, "view"))
                        CbStore.Items.Add(new { Id = ApiHelper.SafeGetInt(s, "id", 0), Name = s.Value<string>("name") ?? "" });
                    // Selecting index 0 resets the store filter to "all" on every reload of the
                    // filter data.
                    CbStore.SelectedIndex = 0;
                    // 只有一家已授权门店就锁死，避免选出空结果（后端也会强制过滤）
                    CbStore.IsEnabled = CbStore.Items.Count > 2;
                }

                // Accounts are listed without the permission filter used for stores.
                string accountsJson = await ApiHelper.GetAsync("/api/accounts");
                var accountsObj = JObject.Parse(accountsJson);
                if (accountsObj["data"] is JArray accounts)
                {
                    CbAccount.Items.Clear();
                    CbAccount.Items.Add(new { Id = 0, Name = "全部账号" });
                    foreach (var a in accounts)
                    {
                        // Display name falls back from real_name to username to an empty string.
                        string name = a.Value<string>("real_name") ?? a.Value<string>("username") ?? "";
                        CbAccount.Items.Add(new { Id = ApiHelper.SafeGetInt(a, "id", 0), Name = name });
                    }
                    // As with stores, reloading filters resets the account choice to "all".
                    CbAccount.SelectedIndex = 0;
                }
            }
            catch { }
        }

        private void CbQuick_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored until the first load completes, so the initial selection set in XAML does
            // not trigger a second query.
            if (!_quickReady) return;
            var item = CbQuick.SelectedItem as ComboBoxItem;
            if (item == null) return;
            // A quick-range item without a Tag is treated as "0", meaning today only.
            ApplyQuickRange(item.Tag?.ToString() ?? "0");
        }

        /// <summary>
        /// Tags are "week", "month", "lastmonth" or an integer day offset added to today. Each
        /// branch sets the dates, returns to page 1 and starts a reload without awaiting it.
        /// </summary>
        private void ApplyQuickRange(string tag)
        {
            if (tag == "week")
            {
                // 本周整周：周一至今（最常用的统计视角，不再是「今天」的重复）
                var dow = DateTime.Today.DayOfWeek;
                // Maps the weekday to days since Monday: Wednesday (3) gives 2, Monday gives 0,
                // and Sunday (0 in DayOfWeek) gives 6, so the week always starts on Monday.
                int back = dow == DayOfWeek.Sunday ? 6 : (int)dow - 1;
                DpStart.SelectedDate = DateTime.Today.AddDays(-back);
            }
            else if (tag == "month")
            {
                // 本月整月：当月 1 日至今
                DpStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            }
            else if (tag == "lastmonth")
            {
                // Example: on 15 March, first is 1 March and prevMonthEnd is the last day of
                // February (28 or 29), so the range covers the whole of February.
                var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var prevMonthEnd = first.AddDays(-1);
                DpStart.SelectedDate = new DateTime(prevMonthEnd.Year, prevMonthEnd.Month, 1);
                DpEnd.SelectedDate = prevMonthEnd;
                Pager.Reset();
                _ = LoadOrdersAsync();
                // Returns early so the shared tail below does not overwrite the end date with
                // today.
                return;
            }
            else
            {
                // The offset is added to today, so "-6" starts six days back and "0" starts today;
                // int.Parse throws on a non-numeric tag.
                int days = int.Parse(tag);
                DpStart.SelectedDate = DateTime.Today.AddDays(days);
            }
            // Every branch except "lastmonth" ends the range at today.
            DpEnd.SelectedDate = DateTime.Today;
            Pager.Reset();
            _ = LoadOrdersAsync();
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Resets to page 1 before loading so a new filter never lands on a page beyond the new
            // result count.
            Pager.Reset();
            _ = LoadOrdersAsync();
        }

        private void OrderGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the grid's selected item, which comes from the current page slice and is the
            // same OrderRow instance held in _orders.
            if (OrderGrid.SelectedItem is OrderRow row)
                ShowDetailPopup(row);
        }

        private void BtnViewDetail_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag carries the order Id; the first row in the full collection with that
            // Id is opened.
            if (sender is Button btn && btn.Tag is int orderId)
            {
                foreach (var item in _orders)
                {
                    if (item.Id == orderId)
                    {
                        ShowDetailPopup(item);
                        break;
                    }
                }
            }
        }

        // 弹出订单明细小票弹窗
        private async void ShowDetailPopup(OrderRow orderRow)
        {
            try
            {
                // Item lines are fetched with the backoffice scope and the longer timeout. If
                // "data" is not an array, the method returns without showing any popup or error.
                var itemsJson = await ApiHelper.GetAsync($"/api/orders/{orderRow.Id}/items?scope=backoffice", OrderQueryTimeoutMs);
                var itemsObj = JObject.Parse(itemsJson);
                if (!(itemsObj["data"] is JArray itemsArr)) return;

                // 规范化明细 + 计算真实小计之和（避免后端 subtotal 缺失时小计一列显示 0）
                var items = new List<SaleReceiptItem>();
                decimal itemsTotal = 0;
                foreach (var it in itemsArr)
                {
                    decimal qty = ApiHelper.SafeGetDecimal(it, "quantity", 0);
                    decimal price = ApiHelper.SafeGetDecimal(it, "price", 0);
                    decimal sub = ApiHelper.SafeGetDecimal(it, "subtotal", 0);
                    // A missing or zero subtotal is rebuilt from quantity times price, e.g.
                    // quantity 2 at 3.50 gives 7.00, so the column and the item total are not left
                    // at zero.
                    if (sub == 0) sub = qty * price;
                    itemsTotal += sub;
                    // An original price of zero or below falls back to the selling price, so the
                    // receipt shows no markdown for such lines.
                    decimal orig = ApiHelper.SafeGetDecimal(it, "originalPrice", 0);
                    items.Add(new SaleReceiptItem
                    {
                        Name = it.Value<string>("productName") ?? "",
                        Barcode = it.Value<string>("barcode") ?? "",
                        ProductCode = it.Value<string>("productCode") ?? "",
                        Category = it.Value<string>("categoryName") ?? "",
                        Unit = it.Value<string>("unit") ?? "",
                        Qty = qty,
                        Price = price,
                        OriginalPrice = orig > 0 ? orig : price,
                        DiscountAmount = ApiHelper.SafeGetDecimal(it, "discountAmount", 0),
                        Subtotal = sub
                    });
                }

                // 渲染店内小票：与收银端「打印/重打小票」同一套模板（小票设置里的样式：是否打印条码、底部提示、单据顶部/底部文字、每行最大品项数）
                var saleSettings = await ReceiptSettings.LoadSaleAsync();
                // itemsTotal is only used when the order's own SubtotalAmount is not positive (see
                // BuildReceiptData).
                var receiptData = BuildReceiptData(orderRow, items, itemsTotal);
                // Receipt text arrives as ready-made lines, so the preview shows the same layout
                // as the printed receipt built from the same settings and data.
                var lines = ReceiptSettings.BuildSaleLines(saleSettings, receiptData);

                // 渲染纯等宽小票风格UI (模拟58mm小票)
                var receiptContent = new StackPanel();
                // Consolas is listed first for fixed-width columns, with Microsoft YaHei as the
                // fallback for Chinese characters.
                var monoFont = new FontFamily("Consolas, Microsoft YaHei");
                // One TextBlock per receipt line with NoWrap, so a line longer than the paper
                // width is clipped instead of breaking the receipt's column layout.
                foreach (var line in lines)
                {
                    receiptContent.Children.Add(new TextBlock
                    {
                        Text = string.IsNullOrEmpty(line) ? " " : line,
                        FontSize = 12.5,
                        FontFamily = monoFont,
                        Foreground = Brushes.Black,
                        TextWrapping = TextWrapping.NoWrap,
                        Margin = new Thickness(0, 0, 0, 1)
                    });
                }

                // 小票模拟框主体
                var receiptPaper = new Border
                {
                    Child = receiptContent,
                    Width = 360,
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(24, 28, 24, 28),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 22, 0, 22),
                    Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 3, Opacity = 0.35, Color = Colors.Black }
                };

                // Vertical scrolling only, capped at 560 pixels, so long receipts scroll inside
                // the window instead of growing it past the screen.
                var paperScroll = new ScrollViewer
                {
                    Content = receiptPaper,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    MaxHeight = 560
                };

                // The title grid hosts both the title text and the right-aligned close button in
                // its single cell.
                var titleBar = new Grid
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B2A4A")),
                    Height = 52
                };
                var titleText = new TextBlock
                {
                    Text = (orderRow.IsReturnOrder ? "退货小票 - " : "结账小票 - ") + orderRow.OrderNo,
                    FontSize = 17,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(20, 0, 0, 0)
                };
                titleBar.Children.Add(titleText);

                var closeBTitle = new Button
                {
                    Content = "关闭",
                    FontSize = 14,
                    Foreground = Brushes.White,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(20, 8, 20, 8),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                titleBar.Children.Add(closeBTitle);

                // 把标题栏 Grid 放进根 Grid 对应位置（第0行）
                Grid.SetRow(titleBar, 0);

                // Three auto-height rows hold the title bar, the receipt area and the button bar;
                // together with SizeToContent.Height the window height follows the content.
                var rootGrid = new Grid();
                rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // 标题栏
                rootGrid.Children.Add(titleBar);

                // 窗口内容区
                var contentArea = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B2A4A")),
                    Child = paperScroll
                };
                Grid.SetRow(contentArea, 1);
                rootGrid.Children.Add(contentArea);

                // 底部操作栏
                var buttonBar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 18),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B2A4A"))
                };

                var reprintBtn = new Button
                {
                    Content = "补打小票",
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(46, 14, 46, 14),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 16, 14, 0)
                };
                buttonBar.Children.Add(reprintBtn);

                var closeBottomBtn = new Button
                {
                    Content = "关  闭",
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2E4A7A")),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(60, 14, 60, 14),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 16, 0, 0)
                };
                buttonBar.Children.Add(closeBottomBtn);

                var buttonArea = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B2A4A")),
                    Child = buttonBar
                };
                Grid.SetRow(buttonArea, 2);
                rootGrid.Children.Add(buttonArea);

                // The window has no system title bar (WindowStyle.None with AllowsTransparency),
                // so the two buttons wired below are its in-window close controls; Owner centres
                // it on the host window.
                var win = new Window
                {
                    Title = "结账小票",
                    Content = rootGrid,
                    Width = 460,
                    SizeToContent = SizeToContent.Height,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Window.GetWindow(this),
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B2A4A")),
                    BorderBrush = ThemeManager.Brush("Border"),
                    BorderThickness = new Thickness(1)
                };

                // Both close buttons close the same window instance captured here.
                closeBTitle.Click += (s, args) => win.Close();
                closeBottomBtn.Click += (s, args) => win.Close();

                // 补打小票 按钮事件
                reprintBtn.Click += async (s, args) => await ReprintReceiptAsync(orderRow, items, win);

                // Blocks until the popup closes; any failure before this point, including fetch,
                // parse or receipt building, is caught below and shown as a load error.
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // The catch covers the whole popup build, so a failure in any step shows this
                // message and no receipt window.
                MessageBox.Show($"加载明细失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 主动重打指定订单的店内小票（使用当前的打印设置）
        private async Task ReprintReceiptAsync(OrderRow orderRow, List<SaleReceiptItem> items, Window owner)
        {
            // Reads the effective peripheral configuration; when it is null every setting falls
            // back to its default, and mode "none" leads to the warning below.
            try
            {
                var peripheral = await PeripheralConfigControl.LoadEffectivePeripheralAsync();
                string printerMode = peripheral?.Value<string>("printer_mode") ?? "none";
                string portType = peripheral?.Value<string>("printer_port_type") ?? "COM";
                string portName = peripheral?.Value<string>("printer_port_name") ?? "COM1";
                string driverName = peripheral?.Value<string>("printer_driver_name") ?? "";
                // A missing or non-numeric baud rate falls back to 9600.
                int baudRate = int.TryParse(peripheral?.Value<string>("printer_baud_rate"), out var baud) ? baud : 9600;

                // Only "port" and "driver" modes can print; any other value, including the default
                // "none", shows a warning and returns without printing.
                if (printerMode != "port" && printerMode != "driver")
                {
                    ModernMessageBox.Show("本机没有配置小票打印机，无法补打。\n请先到「外设配置」里选择打印机。",
                        "提示", ModernMessageBox.MsgBoxType.Warning, owner);
                    return;
                }

                // 重打使用本机当前生效的外设配置里的小票设置（店内小票模板/样式）
                var saleSettings = ReceiptSettings.ResolveSale(peripheral);
                // The item total is summed from the normalised Subtotal values, which already
                // include the quantity-times-price fallback, so it matches the preview's
                // itemsTotal.
                var data = BuildReceiptData(orderRow, items, items.Sum(x => x.Subtotal));
                var lines = ReceiptSettings.BuildSaleLines(saleSettings, data);
                // Number of copies is taken from the resolved sale settings and drives the print
                // loop below.
                int copies = ReceiptSettings.Copies(saleSettings);

                // Printing runs on a thread-pool thread so serial-port or driver I/O does not
                // freeze the UI. The printer object is created there and sends the same lines once
                // per copy, and exceptions come back through the await into the catch below.
                await Task.Run(() =>
                {
                    var printer = new EscPosPrinter(printerMode, portType, portName, baudRate, driverName);
                    for (int i = 0; i < copies; i++) printer.PrintReceipt(lines);
                });

                // The success message is shown once the print loop returns; with copies at zero or
                // below nothing is sent but this message still appears.
                ModernMessageBox.Show("补打完成。", "提示", ModernMessageBox.MsgBoxType.Info, owner);
            }
            catch (Exception ex)
            {
                // Any failure while loading the configuration, building the lines or printing ends
                // up here.
                ModernMessageBox.Show($"补打失败：{ex.Message}\n请检查打印机是否开机、纸张和连接是否正常。",
                    "打印失败", ModernMessageBox.MsgBoxType.Warning, owner);
            }
        }

        // 由订单 + 明细组装「店内小票」打印数据
        private static SaleReceiptData BuildReceiptData(OrderRow orderRow, List<SaleReceiptItem> items, decimal itemsTotal)
        {
            // Example: an order subtotal of 0 falls back to the item total, e.g. 100. With
            // promotion 10, PayableAmount 85 and rounding 0.4, payable is 85.4 and discount is 100
            // - 10 - 85.4 = 4.6.
            decimal subtotal = orderRow.SubtotalAmount > 0 ? orderRow.SubtotalAmount : itemsTotal;
            // OrderRow keeps promotion and rounding as double, so they are converted to decimal
            // before the arithmetic.
            decimal promotion = (decimal)orderRow.OrderPromotionAmount;
            decimal roundAmt = (decimal)orderRow.RoundingAmount;
            decimal receivable = orderRow.PayableAmount;      // 实付/应收（优惠+改价后）
            decimal payable = receivable + roundAmt;          // 抹零前应付
            decimal discount = subtotal - promotion - payable;
            // Clamped so that promotion plus payable exceeding the subtotal never prints a
            // negative discount.
            if (discount < 0) discount = 0;

            string saleTime = orderRow.CreatedAt ?? "";
            // A parseable creation time is reformatted to a fixed pattern; anything else is
            // printed as received.
            if (DateTime.TryParse(saleTime, out var sd)) saleTime = sd.ToString("yyyy-MM-dd HH:mm:ss");

            var data = new SaleReceiptData
            {
                IsReturn = orderRow.IsReturnOrder,
                OrderNo = orderRow.OrderNo ?? "",
                Time = saleTime,
                StoreName = orderRow.StoreName ?? "",
                Cashier = !string.IsNullOrWhiteSpace(orderRow.AccountName) ? orderRow.AccountName : (orderRow.SalespersonName ?? ""),
                Salesperson = orderRow.SalespersonName ?? "",
                MemberName = orderRow.MemberName ?? "",
                MemberPhone = orderRow.MemberPhone ?? "",
                MemberCode = string.IsNullOrEmpty(orderRow.MemberCardNo) ? (orderRow.MemberCode ?? "") : orderRow.MemberCardNo,
                // 会员余额（含赠送余额）：与收银端一致——账户类付款打印结账后余额
                MemberBalance = orderRow.MemberId > 0 ? (decimal)orderRow.MemberBalance : 0,
                StatusText = orderRow.PayStatusDisplay ?? "",
                Remark = orderRow.Remark ?? "",
                TransactionNo = orderRow.TransactionNo ?? "",
                PayChannel = orderRow.PayChannel ?? "",
                OrderTypeText = orderRow.IsReturnOrder ? "退货" : "销售",
                PayMethodName = orderRow.PayMethodName ?? "",
                Subtotal = subtotal,
                Discount = discount,
                Promotion = promotion,
                Rounding = roundAmt,
                Receivable = receivable,
                Received = (decimal)orderRow.ReceivedAmount,
                Change = (decimal)orderRow.ChangeAmount,
                PointsEarned = (decimal)orderRow.PointsEarned,
                PointsUsed = (decimal)orderRow.PointsUsed,
                DiscountRate = orderRow.OrderDiscountRate,
                HasCashReceived = orderRow.HasCashReceived,
                Items = items ?? new List<SaleReceiptItem>()
            };
            // Payment lines follow the dictionary's enumeration order, each code mapped to its
            // display name through PaymentMethodNames.
            foreach (var kv in orderRow.PayAmounts)
                data.PayEntries.Add(new KeyValuePair<string, decimal>(PaymentMethodNames.GetName(kv.Key), (decimal)kv.Value));
            return data;
        }

        /// <summary>
        /// The button Tag carries the OrderRow itself.
        /// </summary>
        private void BtnRefundOrder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is OrderRow row)
                ShowRefundOrderDialog(row);
        }

        private async void ShowRefundOrderDialog(OrderRow orderRow)
        {
            // Rows with StoreId 0 (no store in the response) skip the store check below; all other
            // rows must belong to the logged-in store.
            if (orderRow == null) return;

            // 退货权限已按门店：只能在原单所属门店办理整单退货（与退货控件的安全校验口径一致）
            if (orderRow.StoreId > 0 && orderRow.StoreId != CurrentSession.StoreId)
            {
                // Shows both the order's store and the session store so the operator can see why
                // the return is refused.
                ModernMessageBox.Show(
                    $"该单是「{orderRow.StoreName}」开的单，整单退货只能在原单所属门店办理。\n" +
                    $"当前登录门店：{CurrentSession.StoreName}（门店 {CurrentSession.StoreId}）。\n" +
                    "请到原门店的收银客户端上操作。",
                    "不能退货", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }

            try
            {
                // 整单自动全退：退货弹窗会自动回填该单所有行品项+支付方式，一键直接确认
                await RetailReturnControl.ShowFullReturnDialogAsync(orderRow.OrderNo, Window.GetWindow(this));
                // The list reloads after the return dialog's task completes, whatever was chosen
                // inside it, so returned amounts and badges are refreshed.
                await LoadOrdersAsync();
            }
            catch (Exception ex)
            {
                // Errors from opening the dialog or from the reload both show this message.
                ModernMessageBox.Show($"打开退款窗口失败：{ex.Message}", "错误",
                    ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        // ---------------- 付款设置 · 手工核销 ----------------

        /// <summary>手工核销入口：支付失败/待支付订单确认钱到账后，标记为已支付（payStatus=success + 扫码流水号）。</summary>
        private void BtnVerifyOrder_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag carries the OrderRow itself, as for refunds.
            if (sender is Button btn && btn.Tag is OrderRow row)
                ShowVerifyOrderDialog(row);
        }

        /// <summary>核销弹窗：输入第三方交易流水号确认后，调用 pay-status 标记为成功。</summary>
        private async void ShowVerifyOrderDialog(OrderRow orderRow)
        {
            // A null row opens nothing.
            if (orderRow == null) return;

            // Fixed-size modal dialog owned by the host window; content is built in code below.
            var dialog = new Window
            {
                Title = "核销",
                Width = 460,
                Height = 380,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                Background = ThemeManager.Brush("CardBg")
            };

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = $"订单号：{orderRow.OrderNo}",
                FontSize = 15,
                Foreground = ThemeManager.Brush("TextPrimary"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            // The amount line shows PayAmount with two decimals and a fixed "payment failed"
            // label.
            panel.Children.Add(new TextBlock
            {
                Text = $"金额：￥{orderRow.PayAmount:F2}（支付失败）",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                Margin = new Thickness(0, 0, 0, 14)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "请输入交易流水号（核对到账后核销，订单将标记为已支付）：",
                FontSize = 13,
                Foreground = ThemeManager.Brush("TextSecondary"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // The transaction number typed here is sent as yeepayOrderNo in the request body.
            var txtTno = new TextBox
            {
                FontSize = 14,
                Height = 34,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 8, 0)
            };
            panel.Children.Add(txtTno);

            // Shared status line for validation, failure and success messages; hidden until first
            // used.
            var statusText = new TextBlock
            {
                Text = "",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(statusText);

            var btnRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var btnCancel = new Button
            {
                Content = "取消", FontSize = 15,
                Padding = new Thickness(24, 10, 24, 10)
            };
            var btnConfirm = new Button
            {
                Content = "确认核销", FontSize = 15,
                Padding = new Thickness(24, 10, 24, 10),
                Margin = new Thickness(8, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                Foreground = System.Windows.Media.Brushes.White
            };
            // Confirm is added before cancel, so it sits on the left of the right-aligned button
            // row.
            btnRow.Children.Add(btnConfirm);
            btnRow.Children.Add(btnCancel);
            panel.Children.Add(btnRow);
            dialog.Content = panel;

            // Captured by the confirm handler; after a successful request it turns the confirm
            // button into a "done" button instead of sending again.
            bool verified = false;

            // Cancel only closes; it does not reload the list.
            btnCancel.Click += (s2, args2) => dialog.Close();

            btnConfirm.Click += async (s2, args2) =>
            {
                try
                {
                    // Second click after success closes the dialog and reloads the list without
                    // awaiting; this is the only path in the dialog that triggers a reload.
                    if (verified) { dialog.Close(); _ = LoadOrdersAsync(); return; }

                    string voucherNo = txtTno.Text.Trim();
                    // A blank or whitespace-only number is rejected locally without a request.
                    if (string.IsNullOrEmpty(voucherNo))
                    {
                        statusText.Text = "请先输入交易流水号";
                        statusText.Visibility = Visibility.Visible;
                        return;
                    }

                    // Disabled while the request runs so repeated clicks cannot send a second PUT.
                    btnConfirm.IsEnabled = false;
                    btnConfirm.Content = "处理中...";

                    var reqBody = new JObject
                    {
                        ["payStatus"] = "success",
                        ["yeepayOrderNo"] = voucherNo
                    };
                    // The order number is URL-escaped because it is placed in the path; the body
                    // sets payStatus to "success" with the entered number.
                    string json = await ApiHelper.PutAsync(
                        "/api/orders/" + Uri.EscapeDataString(orderRow.OrderNo) + "/pay-status",
                        reqBody.ToString());
                    // A non-JSON response throws here and is reported by the catch below.
                    var result = JObject.Parse(json);

                    // Success is read from the response's "success" flag; a missing flag reads as
                    // false and goes to the failure branch.
                    if (result.Value<bool>("success"))
                    {
                        // The button becomes "done" and stays enabled so the next click takes the
                        // close-and-reload path.
                        verified = true;
                        statusText.Text = "核销成功，订单已标记为已支付";
                        statusText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                        statusText.Visibility = Visibility.Visible;
                        btnConfirm.Content = "完成";
                        btnConfirm.IsEnabled = true;
                    }
                    else
                    {
                        // Uses the response's "error" text when present, otherwise a generic
                        // message; the button returns to its original label so the operator can
                        // retry.
                        statusText.Text = "核销失败：" + (result.Value<string>("error") ?? "未知错误");
                        statusText.Visibility = Visibility.Visible;
                        btnConfirm.Content = "确认核销";
                        btnConfirm.IsEnabled = true;
                    }
                }
                catch (Exception ex)
                {
                    // Network or parse errors restore the button the same way, so another attempt
                    // is possible.
                    statusText.Text = "核销异常：" + ex.Message;
                    statusText.Visibility = Visibility.Visible;
                    btnConfirm.Content = "确认核销";
                    btnConfirm.IsEnabled = true;
                }
            };

            // Modal; returns when the dialog is closed by any means.
            dialog.ShowDialog();
        }

        /// <summary>加载零售订单主表（/api/orders 支持服务端搜索/筛选/分页，与会员管理同源）。</summary>
        private async Task LoadOrdersAsync()
        {
            // The whole load runs in one try; a failure shows a message and leaves the previous
            // rows in place.
            try
            {
                // Payment method names are refreshed first because each row and each dynamic
                // column header resolves names through PaymentMethodNames.
                await PaymentMethodNames.RefreshAsync();
                // Dates are sent as yyyy-MM-dd; a cleared picker omits that bound from the query.
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string url = "/api/orders";
                var qs = new List<string>();
                // scope=backoffice is always added, so the query string is never empty and the
                // check further down always appends it.
                qs.Add("scope=backoffice");
                if (!string.IsNullOrEmpty(startDate)) qs.Add($"startDate={startDate}");
                if (!string.IsNullOrEmpty(endDate)) qs.Add($"endDate={endDate}");

                object store = CbStore.SelectedItem;
                // Combo items are anonymous objects, so Id is read by reflection; a missing
                // property or null selection gives 0, which adds no store filter.
                int storeId = store != null ? (int?)store.GetType().GetProperty("Id")?.GetValue(store) ?? 0 : 0;
                if (storeId > 0) qs.Add($"storeId={storeId}");

                object account = CbAccount.SelectedItem;
                // The account filter follows the same rule: Id 0 or no selection means all
                // accounts.
                int accountId = account != null ? (int?)account.GetType().GetProperty("Id")?.GetValue(account) ?? 0 : 0;
                if (accountId > 0) qs.Add($"accountId={accountId}");

                object payItem = CbPayStatus.SelectedItem;
                if (payItem != null)
                {
                    // The pay-status item's Tag is read by reflection; an empty or missing tag
                    // means all statuses.
                    string tag = payItem.GetType().GetProperty("Tag")?.GetValue(payItem) as string;
                    if (!string.IsNullOrEmpty(tag)) qs.Add($"payStatus={tag}");
                }

                // A selected member id takes precedence; only without one is the typed keyword
                // sent, URL-escaped.
                if (MfbMember.SelectedMemberId > 0) qs.Add($"memberId={MfbMember.SelectedMemberId}");
                else
                {
                    string keyword = MfbMember.KeywordText;
                    if (!string.IsNullOrEmpty(keyword)) qs.Add($"memberKeyword={Uri.EscapeDataString(keyword)}");
                }

                if (qs.Count > 0) url += "?" + string.Join("&", qs);

                var json = await ApiHelper.GetAsync(url, OrderQueryTimeoutMs);
                var obj = JObject.Parse(json);
                // A response without a "data" array returns before clearing, so the previous rows
                // stay on screen.
                if (!(obj["data"] is JArray orders)) return;

                _orders.Clear();
                foreach (var order in orders)
                {
                    int id = ApiHelper.SafeGetInt(order, "id", 0);
                    string orderNo = order.Value<string>("orderNo");
                    // Orders without an order number use their numeric id as the number, so later
                    // lookups and titles never get an empty value.
                    if (string.IsNullOrEmpty(orderNo)) orderNo = id.ToString();

                    var row = new OrderRow
                    {
                        Id = id,
                        OrderNo = orderNo
                    };
                    // Each field accepts both snake_case and camelCase keys, first match wins,
                    // with a fixed default store name when neither is present.
                    row.StoreName = order.Value<string>("store_name") ?? order.Value<string>("storeName") ?? "默认门店";
                    row.StoreId = order.Value<int?>("storeId") ?? order.Value<int?>("store_id") ?? 0;
                    row.AccountName = order.Value<string>("account_name") ?? order.Value<string>("accountName")
                                      ?? order.Value<string>("operator") ?? "";
                    row.SalespersonName = order.Value<string>("salespersonName") ?? order.Value<string>("salesperson_name") ?? "";
                    row.MemberName = order.Value<string>("memberName") ?? "";
                    row.MemberId = order.Value<int?>("memberId") ?? 0;
                    row.MemberPhone = order.Value<string>("memberPhone") ?? "";
                    row.MemberCardNo = order.Value<string>("memberCardNo") ?? "";
                    row.MemberCode = order.Value<string>("memberCode") ?? "";
                    row.MemberBalance = order.Value<double?>("memberBalance") ?? 0;
                    // An empty or missing source counts as "windows".
                    row.Source = !string.IsNullOrEmpty(order.Value<string>("source")) ? order.Value<string>("source") : "windows";

                    // 金额费用字段优先用后端返回的独立字段（与零售收银单一致）
                    row.SubtotalAmount = order["subtotalAmount"] != null
                        ? ApiHelper.SafeGetDecimal(order, "subtotalAmount")
                        : ApiHelper.SafeGetDecimal(order, "totalAmount");
                    // 100 means no order-level discount; see HasOrderDiscount.
                    row.OrderDiscountRate = order.Value<double?>("orderDiscountRate") ?? 100.0;
                    // Promotion is orderPriceAmount minus orderAdjustDiscount, floored at zero: 12
                    // - 5 gives 7, while 3 - 5 gives 0.
                    row.OrderPromotionAmount = Math.Max(
                        0,
                        (order.Value<double?>("orderPriceAmount") ?? 0)
                        - (order.Value<double?>("orderAdjustDiscount") ?? 0));
                    // The price-change column is filled from orderAdjustDiscount.
                    row.OrderPriceAmount = order.Value<double?>("orderAdjustDiscount") ?? 0;
                    // 应收：优先用 receivableAmount；odr_order 表没这列时由后端用 actualAmount 兜底，这里再兜一层
                    row.ReceivableAmount = order["receivableAmount"] != null
                        ? ApiHelper.SafeGetDecimal(order, "receivableAmount")
                        : ApiHelper.SafeGetDecimal(order, "actualAmount");
                    row.RoundingAmount = order.Value<double?>("roundingAmount") ?? 0;
                    // Pay amount uses the same actualAmount fallback; PayableAmount later prefers
                    // this value whenever it is non-zero.
                    row.PayAmount = order["payAmount"] != null
                        ? ApiHelper.SafeGetDecimal(order, "payAmount")
                        : ApiHelper.SafeGetDecimal(order, "actualAmount");
                    row.ReceivedAmount = order.Value<double?>("receivedAmount") ?? 0;
                    row.ChangeAmount = order.Value<double?>("changeAmount") ?? 0;
                    row.TotalQuantity = ApiHelper.SafeGetDouble(order, "totalQuantity", 0);
                    row.CreatedAt = order.Value<string>("createdAt") ?? "";
                    row.Remark = order.Value<string>("orderRemark") ?? "";
                    row.TransactionNo = order.Value<string>("transactionNo") ?? "";
                    row.PayChannel = order.Value<string>("payChannel") ?? "";
                    row.PointsEarned = order.Value<double?>("pointsEarned") ?? 0;
                    row.PointsUsed = order.Value<double?>("pointsUsed") ?? 0;
                    // A missing pay status is treated as "success".
                    row.PayStatus = order.Value<string>("payStatus") ?? "success";
                    row.OrderType = order.Value<string>("orderType") ?? "retail";
                    row.RefOrderId = order.Value<int?>("refOrderId") ?? 0;
                    row.RefundLabel = order.Value<string>("refundLabel") ?? "";
                    row.HasReturn = (order.Value<int?>("hasReturn") ?? 0) != 0;
                    row.ReturnedAmount = order.Value<double?>("returnedAmount") ?? 0;
                    row.CanRefund = order.Value<bool?>("canRefund") ?? false;
                    row.YeepayOrderNo = order.Value<string>("yeepayOrderNo") ?? "";
                    // The order-level pay method code is normalised the same way as payment
                    // entries, so both use the same PayAmounts keys.
                    row.PayMethodCode = PaymentMethodNames.NormalizeScanPayCode(order.Value<string>("payMethod") ?? "");
                    row.PayMethodName = PaymentMethodNames.GetName(row.PayMethodCode);
                    // When the order carries payment entries they define PayAmounts; otherwise the
                    // single order-level method is used below.
                    var paymentsToken = order["payments"] as JArray;
                    if (paymentsToken != null && paymentsToken.Count > 0)
                    {
                        // 主附式 odr_payment：用明细填充各付款方式金额
                        foreach (var p in paymentsToken)
                        {
                            string code = PaymentMethodNames.NormalizeScanPayCode(p.Value<string>("code") ?? "");
                            double amt = p.Value<double?>("amount") ?? 0;
                            if (string.IsNullOrEmpty(code) || Math.Abs(amt) < 0.005) continue;
                            // Amounts are summed per normalised code, e.g. two cash entries of 30
                            // and 20 give cash = 50. Entries with an empty code or an amount under
                            // 0.005 in magnitude are skipped.
                            row.PayAmounts[code] = row.PayAmounts.TryGetValue(code, out var old) ? old + amt : amt;
                        }
                    }
                    else if (!string.IsNullOrEmpty(row.PayMethodCode))
                    {
                        // 没有支付明细（零售落库分类调用）：用订单上的付款方式 + 实付金额兜底
                        double fallback = (double)row.PayAmount;
                        // Fallback entry: the whole PayAmount goes to the order's method, unless
                        // it is effectively zero.
                        if (Math.Abs(fallback) > 0.005) row.PayAmounts[row.PayMethodCode] = fallback;
                    }
                    // The server flag wins; without it any cash entry in PayAmounts counts as cash
                    // received, which decides whether received and change are totalled.
                    row.HasCashReceived = order.Value<bool?>("hasCashReceived") ?? row.PayAmounts.ContainsKey("cash");

                    _orders.Add(row);
                }

                // Bumping the version and clearing the width signature forces the totals bar to
                // rebuild even if column widths are unchanged.
                _sumDataVersion++;
                _sumWidthSig = "";
                // Re-slices the current page from the new data.
                Pager.Refresh();
                // Pay columns are rebuilt before SyncSumBar so the totals bar sees them; new
                // columns may not have widths yet, in which case a later LayoutUpdated pass builds
                // the bar.
                RebuildPayMethodColumns();
                SyncSumBar();
                // Fresh data arrives in server order, so stale sort arrows are cleared.
                foreach (var col in OrderGrid.Columns) col.SortDirection = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载订单失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 按订单中实际出现过的付款方式，动态生成付款列（插在「付款」列之前）。
        /// 订单里没有的付款方式不会出现列，界面上不留空白。
        /// </summary>
        private void RebuildPayMethodColumns()
        {
            // Only the dynamic columns are removed; the fixed XAML columns stay in place.
            foreach (var col in _payColumns) OrderGrid.Columns.Remove(col);
            _payColumns.Clear();

            // Collects codes with a non-negligible amount in first-seen order, without duplicates.
            var present = new List<string>();
            foreach (var r in _orders)
                foreach (var kv in r.PayAmounts)
                    if (Math.Abs(kv.Value) >= 0.005 && !present.Contains(kv.Key))
                        present.Add(kv.Key);
            // With no payment amounts at all, no dynamic columns are added.
            if (present.Count == 0) return;

            // Known codes are ordered by their place in this list and unknown codes follow in
            // ordinal order, e.g. {wechat, gift, cash, card} becomes cash, wechat, card, gift.
            string[] priority = { "cash", "scan", "balance", "points", "alipay", "wechat" };
            present.Sort((a, b) =>
            {
                int ia = Array.IndexOf(priority, a); if (ia < 0) ia = priority.Length;
                int ib = Array.IndexOf(priority, b); if (ib < 0) ib = priority.Length;
                return ia != ib ? ia.CompareTo(ib) : string.CompareOrdinal(a, b);
            });

            // Columns go directly before the anchor column; without the anchor nothing is
            // inserted, although the old columns have already been removed.
            int insertAt = OrderGrid.Columns.IndexOf(ColPayAmountAnchor);
            if (insertAt < 0) return;
            foreach (var code in present)
            {
                // SortMemberPath "pay:<code>" is decoded by GetSortValue. The binding passes the
                // whole PayAmounts dictionary with the code as converter parameter, and
                // RebuildSumBar later recognises these columns by that string parameter.
                var col = new DataGridTextColumn
                {
                    Header = PaymentMethodNames.GetName(code),
                    Width = 100,
                    SortMemberPath = "pay:" + code,
                    ElementStyle = (Style)FindResource("RightCell"),
                    Binding = new Binding("PayAmounts")
                    {
                        Converter = PayAmountConverter.Instance,
                        ConverterParameter = code
                    }
                };
                // Incrementing insertAt keeps the sorted order left to right, all before the
                // anchor.
                OrderGrid.Columns.Insert(insertAt++, col);
                _payColumns.Add(col);
            }
        }

        /// <summary> 零售主表排序：用每行数据的实际值排序（列绑定的是 Amount 显示串，不能直接按它字符串排）。 </summary>
        private void OrderGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Columns without a SortMemberPath cannot be sorted; the event is marked handled so
            // the grid does nothing.
            string sortProp = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(sortProp)) { e.Handled = true; return; }

            // Unsorted or descending becomes ascending, and ascending becomes descending.
            ListSortDirection dir = e.Column.SortDirection != ListSortDirection.Ascending
                ? ListSortDirection.Ascending : ListSortDirection.Descending;

            // Sorts the whole collection by typed values from GetSortValue, not just the visible
            // page, so the sort holds across pages.
            var sorted = dir == ListSortDirection.Ascending
                ? _orders.OrderBy(r => GetSortValue(r, sortProp)).ToList()
                : _orders.OrderByDescending(r => GetSortValue(r, sortProp)).ToList();
            // Contents are replaced in place so the same collection instance stays attached to
            // Pager.
            _orders.Clear();
            foreach (var r in sorted) _orders.Add(r);
            // 表格显示的是分页切片副本，排序后按当前页重取切片，否则表格不变
            Pager.Refresh();
            // 换数据源会清掉各列的排序箭头，所以在刷新之后再设
            e.Column.SortDirection = dir;
            foreach (var c in OrderGrid.Columns)
                if (c != e.Column) c.SortDirection = null;
            // Handled stops the grid's own sort, which would only reorder the current page copy
            // and compare display strings.
            e.Handled = true;
        }

        private static IComparable GetSortValue(OrderRow r, string prop)
        {
            // Text columns sort as strings with null read as empty; amount and rate columns return
            // their numeric value so they sort numerically.
            switch (prop)
            {
                case "OrderNo": return r.OrderNo ?? "";
                case "CreatedAt": return r.CreatedAt ?? "";
                case "TypeBadgeText": return r.TypeBadgeText ?? "";
                case "StoreName": return r.StoreName ?? "";
                case "AccountName": return r.AccountName ?? "";
                case "SalespersonName": return r.SalespersonName ?? "";
                // Source sorts by its badge text rather than the raw code, matching what the
                // column shows.
                case "Source": return BadgePalette.GetText(r.Source) ?? "";
                case "MemberName": return r.MemberName ?? "";
                case "SubtotalAmount": return r.SubtotalAmount;
                case "OrderDiscountRate": return r.OrderDiscountRate;
                case "OrderPromotionAmount": return r.OrderPromotionAmount;
                case "OrderPriceAmount": return r.OrderPriceAmount;
                case "ReceivableAmount": return r.ReceivableAmount;
                case "ReceivableBeforeRound": return r.ReceivableBeforeRound;
                case "RoundingAmount": return r.RoundingAmount;
                case "PayAmount": return r.PayAmount;
                case "PayableAmount": return r.PayableAmount;
                case "ReceivedAmount": return r.ReceivedAmount;
                case "ChangeAmount": return r.ChangeAmount;
                case "PayStatus": return r.PayStatus ?? "";
            }
            // Dynamic pay columns: an order without that method sorts as 0.0.
            if (prop.StartsWith("pay:", StringComparison.Ordinal))
            {
                return r.PayAmounts.TryGetValue(prop.Substring(4), out var v) ? v : 0.0;
            }
            // Unknown sort paths return the same value for every row, so the stable sort leaves
            // the order unchanged.
            return "";
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty list shows a message instead of a file dialog.
                if (_orders.Count == 0) { MessageBox.Show("暂无数据可导出"); return; }
                // The suggested file name carries today's date in yyyyMMdd form.
                var dialog = new SaveFileDialog
                {
                    Filter = "CSV文件|*.csv",
                    FileName = $"零售主表_{DateTime.Now:yyyyMMdd}"
                };
                // Cancelling the save dialog exits without writing.
                if (dialog.ShowDialog() != true) return;

                var sb = new StringBuilder();
                // Header order must match the fields in the per-row line below; the dynamic
                // per-method columns are not exported, and the pay summary column carries those
                // amounts instead.
                sb.AppendLine("时间,订单号,类型,门店,操作员,营业员,来源,会员,合计,折扣,优惠,改价,应收,抹零,应付,实收,找零,付款方式,支付状态");
                foreach (var o in _orders)
                {
                    // Exports every loaded order in the current sort order, not just the visible
                    // page. Text fields go through ListColumnSettings.Csv, amounts use two
                    // decimals, and optional amounts, like the discount rate, use
                    // PriceAdjustDisplayHelper formatting.
                    sb.AppendLine($"{ListColumnSettings.Csv(o.CreatedAt)},{ListColumnSettings.Csv(o.OrderNo)},{ListColumnSettings.Csv(o.TypeBadgeText)},{ListColumnSettings.Csv(o.StoreName)},{ListColumnSettings.Csv(o.AccountName)},{ListColumnSettings.Csv(o.SalespersonName)},{ListColumnSettings.Csv(BadgePalette.GetText(o.Source))},{ListColumnSettings.Csv(o.MemberName)},{o.SubtotalAmount:F2},{PriceAdjustDisplayHelper.FormatDiscountRate(o.OrderDiscountRate)},{PriceAdjustDisplayHelper.FormatOptionalAmount(o.OrderPromotionAmount)},{PriceAdjustDisplayHelper.FormatOptionalAmount(o.OrderPriceAmount)},{o.ReceivableBeforeRound:F2},{PriceAdjustDisplayHelper.FormatOptionalAmount(o.RoundingAmount)},{o.PayableAmount:F2},{o.ReceivedAmount:F2},{o.ChangeAmount:F2},{ListColumnSettings.Csv(o.PaySummary)},{ListColumnSettings.Csv(o.PayStatusDisplay)}");
                }
                // The file is written as UTF-8 with a leading U+FEFF character added to the text.
                System.IO.File.WriteAllText(dialog.FileName, "\uFEFF" + sb.ToString(), Encoding.UTF8);
                MessageBox.Show("导出成功！");
            }
            catch (Exception ex) { MessageBox.Show($"导出失败: {ex.Message}"); }
        }

        /// <summary>明细行 Grid：选择框 | 商品 | 原数量 | 已退 | 可退 | 退货数量 | 金额。</summary>
        private static Grid NewRefundRowGrid() => new Grid
        {
            Margin = new Thickness(0, 3, 0, 3),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(30) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(64) },
                new ColumnDefinition { Width = new GridLength(64) },
                new ColumnDefinition { Width = new GridLength(64) },
                new ColumnDefinition { Width = new GridLength(88) },
                new ColumnDefinition { Width = new GridLength(84) }
            }
        };

        /// <summary>
        /// Places an element in a refund-row grid column and centres it vertically; right-aligned
        /// TextBlocks also align their text, not just their box.
        /// </summary>
        private static void AddRefundCell(Grid g, UIElement el, int col, bool rightAligned)
        {
            // Elements that are not FrameworkElements only get their column set.
            if (el is FrameworkElement fe)
            {
                fe.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                if (rightAligned)
                {
                    fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                    if (el is TextBlock tb) tb.TextAlignment = TextAlignment.Right;
                }
                else
                {
                    fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                }
            }
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        private static double ParseRefundQty(string s)
        {
            double v = 0;
            // On parse failure TryParse sets v to 0, so invalid input reads as a zero quantity;
            // parsing uses the current culture.
            double.TryParse(s, out v);
            return v;
        }

        /// <summary>数量展示：整数不带小数点，小数最多保留三位。</summary>
        private static string FmtRefundQty(double q)
            => q == Math.Floor(q) ? ((long)q).ToString() : q.ToString("0.###");

        /// <summary>
        /// Blue for success, red for errors, and the status line is made visible either way.
        /// </summary>
        private static void ShowRefundStatus(TextBlock statusText, string msg, bool ok)
        {
            statusText.Text = msg;
            statusText.Foreground = new SolidColorBrush(ok
                ? Color.FromRgb(59, 130, 246) : Color.FromRgb(239, 68, 68));
            statusText.Visibility = Visibility.Visible;
        }

        public void ApplyTheme(bool isDark)
        {
            // 主题由 ThemeManager 统一重绘 DynamicResource 绑定项
        }

        // ================= 下方合计行（对齐钉钉截图） =================

        /// <summary> 找到 DataGrid 内部的 ScrollViewer（它的 HorizontalOffset 才是表头横滚偏移）。 </summary>
        private void HookSumScroll()
        {
            // Runs once. If the grid template has not produced its ScrollViewer yet, the method
            // returns without marking itself hooked, so a later SyncSumBar call retries.
            if (_sumHooked || OrderGrid == null) return;
            _sumScroll = FindScrollViewer(OrderGrid);
            if (_sumScroll == null) return;
            _sumHooked = true;
            // Shifts the totals row left by the grid's horizontal offset, e.g. an offset of 120
            // sets X to -120, so sum cells stay under their columns while scrolling.
            _sumScroll.ScrollChanged += (s, e) =>
            {
                if (e.HorizontalChange != 0 || e.ExtentWidthChange != 0)
                    SumShift.X = -_sumScroll.HorizontalOffset;
            };
            // Every grid layout pass calls SyncSumBar; the width signature check there keeps most
            // of these calls to a cheap comparison.
            OrderGrid.LayoutUpdated += (s, e) => SyncSumBar();
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found, checking each child before
        /// descending into it.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject parent)
        {
            if (parent == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer sv) return sv;
                var found = FindScrollViewer(child);
                if (found != null) return found;
            }
            return null;
        }

        // 数据刷新后调用（LoadOrdersAsync 末尾），此处惰性同步布局/滚动钩子
        private void SyncSumBar()
        {
            // Guards against calls before the named XAML elements exist.
            if (OrderGrid == null || SumRow == null) return;
            HookSumScroll();
            // 列宽签名：所有可见列宽；签名和数据都一样时跳过重建（LayoutUpdated 每帧都会触发这里）
            var sb = new System.Text.StringBuilder();
            bool any = false;
            foreach (var col in OrderGrid.Columns)
            {
                if (col.Visibility != Visibility.Visible) continue;
                // Widths are truncated to whole pixels, so sub-pixel layout changes do not trigger
                // a rebuild.
                int w = (int)col.ActualWidth;
                if (w > 0) any = true;
                sb.Append(w).Append('|');
            }
            // When every visible column still has zero width, nothing is recorded, so a later
            // layout pass tries again.
            if (!any) return; // 无宽度（如刚刷新数据时）跳过
            // Example: visible widths 120, 80 and 100 give "120|80|100|"; hiding, resizing or
            // adding a column changes the string.
            string sig = sb.ToString();
            // Rebuilds only when widths or data changed since the last build.
            if (sig == _sumWidthSig && _sumBuiltVersion == _sumDataVersion) return;
            _sumWidthSig = sig;
            _sumBuiltVersion = _sumDataVersion;
            RebuildSumBar();
        }

        /// <summary>
        /// Totals cover all loaded orders, not the current page, and are laid out as one cell per
        /// visible column so they line up with the grid.
        /// </summary>
        private void RebuildSumBar()
        {
            // 各数值列求和（数据集 _orders）
            decimal sumSubtotal = 0, sumPromo = 0, sumAdjust = 0, sumReceivable = 0,
                    sumRounding = 0, sumPayable = 0, sumReceived = 0, sumChange = 0;
            var sumPay = new Dictionary<string, decimal>();
            foreach (var r in _orders)
            {
                sumSubtotal += r.SubtotalAmount;
                sumPromo += (decimal)r.OrderPromotionAmount;
                sumAdjust += (decimal)r.OrderPriceAmount;
                // The receivable total uses ReceivableBeforeRound, the same value the export
                // writes for the receivable column.
                sumReceivable += r.ReceivableBeforeRound;
                sumRounding += (decimal)r.RoundingAmount;
                sumPayable += r.PayableAmount;
                // Received and change are only added for orders with cash received, so non-cash
                // orders do not add their received and change values to these totals.
                if (r.HasCashReceived) { sumReceived += (decimal)r.ReceivedAmount; sumChange += (decimal)r.ChangeAmount; }
                foreach (var kv in r.PayAmounts)
                {
                    if (!sumPay.ContainsKey(kv.Key)) sumPay[kv.Key] = 0;
                    sumPay[kv.Key] += (decimal)kv.Value;
                }
            }

            // The bar is rebuilt from scratch in current column order, so reordered or hidden
            // columns stay aligned.
            SumRow.Children.Clear();
            foreach (var col in OrderGrid.Columns)
            {
                if (col.Visibility != Visibility.Visible) continue;
                // Columns are matched by header text, so renaming a header in XAML stops its total
                // from being shown.
                string header = col.Header?.ToString() ?? "";
                string text = "";
                bool right = true;

                if (header == "会员")
                {
                    // The member column is used as the label cell for the row.
                    text = "合计"; right = true;
                }
                else if (header == "合计") text = "¥" + sumSubtotal.ToString("F2");
                else if (header == "优惠") text = "¥" + sumPromo.ToString("F2");
                else if (header == "改价") text = "¥" + sumAdjust.ToString("F2");
                else if (header == "应收") text = "¥" + sumReceivable.ToString("F2");
                else if (header == "抹零") text = "¥" + sumRounding.ToString("F2");
                else if (header == "应付") text = "¥" + sumPayable.ToString("F2");
                else if (header == "实收") text = "¥" + sumReceived.ToString("F2");
                else if (header == "找零") text = "¥" + sumChange.ToString("F2");
                else if (col is DataGridTextColumn tc && tc.Binding is Binding b && b.ConverterParameter is string code)
                {
                    // Any text column whose binding has a string converter parameter, as the
                    // dynamic pay columns do, shows the summed amount for that code, or 0.00 if no
                    // order used it.
                    text = "¥" + (sumPay.TryGetValue(code, out var v) ? v : 0m).ToString("F2"); // 各付款方式
                }
                else right = false;

                // Cell width copies the column's current ActualWidth, which is why width changes
                // must trigger a rebuild.
                var tb = new TextBlock
                {
                    Width = col.ActualWidth,
                    Text = text,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Padding = new Thickness(6, 0, 6, 0),
                    TextAlignment = right ? TextAlignment.Right : TextAlignment.Center
                };
                // A resource reference rather than a fixed brush, so theme switches recolour the
                // totals without a rebuild.
                tb.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                SumRow.Children.Add(tb);
            }
        }

        /// <summary>
        /// One retail order as listed in the grid, filled by LoadOrdersAsync. Amounts mix decimal
        /// and double, and computed properties are evaluated on every read rather than stored.
        /// </summary>
        public class OrderRow
        {
            public int Id { get; set; }
            public string OrderNo { get; set; }
            public string StoreName { get; set; }
            public int StoreId { get; set; }
            public string AccountName { get; set; }
            public string SalespersonName { get; set; }
            public string MemberName { get; set; }
            public int MemberId { get; set; }
            public double MemberBalance { get; set; }
            /// <summary>
            /// Membership is inferred from a non-empty member name, not from MemberId.
            /// </summary>
            public bool IsMember => !string.IsNullOrEmpty(MemberName);
            public decimal SubtotalAmount { get; set; }
            /// <summary>
            /// True only for rates strictly between 0 and 100, e.g. 88 is a discount, while 100 or
            /// 0 is not.
            /// </summary>
            public bool HasOrderDiscount => OrderDiscountRate > 0 && OrderDiscountRate < 100;
            public double OrderPromotionAmount { get; set; }
            public double OrderPriceAmount { get; set; }
            public decimal ReceivableAmount { get; set; }
            public double RoundingAmount { get; set; }
            public decimal PayAmount { get; set; }
            /// <summary>应付：有实付金额时用实付，否则用应收。</summary>
            public decimal PayableAmount => PayAmount != 0 ? PayAmount : ReceivableAmount;
            /// <summary>抹零前应收。</summary>
            public decimal ReceivableBeforeRound => PayableAmount + (decimal)RoundingAmount;
            /// <summary>
            /// Received and change are shown and totalled only when HasCashReceived is true.
            /// </summary>
            public double ReceivedAmount { get; set; }
            public double ChangeAmount { get; set; }
            public bool HasCashReceived { get; set; }
            public double TotalQuantity { get; set; }
            public string CreatedAt { get; set; }
            public double PointsEarned { get; set; }
            public double PointsUsed { get; set; }
            public string PayStatus { get; set; }

            /// <summary>
            /// Known status codes map to Chinese labels; any other value, including null, is
            /// returned unchanged.
            /// </summary>
            public string PayStatusDisplay
            {
                get
                {
                    switch (PayStatus)
                    {
                        case "success": return "已支付";
                        case "failed": return "支付失败";
                        case "pending": return "待支付";
                        case "refunded": return "已退款";
                        default: return PayStatus;
                    }
                }
            }

            public int RefOrderId { get; set; }
            public string RefundLabel { get; set; }
            public bool HasReturn { get; set; }
            public double ReturnedAmount { get; set; }

            /// <summary>
            /// A row counts as a return either by its order type or by an order number starting
            /// with "RET", case-insensitively.
            /// </summary>
            public bool IsReturnOrder =>
                string.Equals(OrderType, "retail_return", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(OrderNo) && OrderNo.StartsWith("RET", StringComparison.OrdinalIgnoreCase));

            /// <summary>
            /// A badge appears for return orders and for originals that have a linked return.
            /// </summary>
            public bool HasTypeBadge => IsReturnOrder || HasReturn;

            public string TypeBadgeCode
            {
                get
                {
                    if (IsReturnOrder) return "retail_return";
                    return HasReturn ? "has_return" : "";
                }
            }

            /// <summary>
            /// Return orders show the server's refund label when present, otherwise "by order" when
            /// linked to an original and "manual" when not; originals with returns show "has
            /// return", and all others show nothing.
            /// </summary>
            public string TypeBadgeText
            {
                get
                {
                    if (IsReturnOrder)
                    {
                        if (!string.IsNullOrEmpty(RefundLabel)) return RefundLabel;
                        return RefOrderId > 0 ? "按单退" : "手动";
                    }
                    return HasReturn ? "有退货" : "";
                }
            }

            /// <summary>
            /// Tooltip text uses the same three cases as the badge text.
            /// </summary>
            public string TypeBadgeTip
            {
                get
                {
                    if (IsReturnOrder) return RefOrderId > 0 ? "按原单退货" : "手工退货单";
                    return HasReturn ? "该订单存在关联退货单" : "";
                }
            }

            public bool CanRefund { get; set; }
            public string YeepayOrderNo { get; set; }
            public string PayMethodCode { get; set; }
            public string PayMethodName { get; set; }

            /// <summary>
            /// Joins "name:amount" pairs with semicolons in dictionary order, e.g. two methods give
            /// "name:50.00;name:20.00"; used for the CSV pay column.
            /// </summary>
            public string PaySummary
            {
                get
                {
                    if (PayAmounts.Count == 0) return "";
                    var parts = new List<string>();
                    foreach (var kv in PayAmounts)
                        parts.Add(PaymentMethodNames.GetName(kv.Key) + ":" + kv.Value.ToString("F2"));
                    return string.Join(";", parts);
                }
            }

            public string MemberPhone { get; set; } = "";
            public string MemberCardNo { get; set; } = "";
            public string MemberCode { get; set; } = "";
            public string Source { get; set; } = "windows";
            public double OrderDiscountRate { get; set; } = 100.0;
            public string Remark { get; set; } = "";
            public string TransactionNo { get; set; } = "";
            public string PayChannel { get; set; } = "";
            public string OrderType { get; set; } = "retail";
            /// <summary>
            /// Keyed by normalised payment code; only the getter is public, so the dictionary is
            /// filled in place and never replaced.
            /// </summary>
            public Dictionary<string, double> PayAmounts { get; } = new Dictionary<string, double>();
        }

        /// <summary>
        /// One line of a partial refund: product quantities and prices, plus the CheckBox and
        /// quantity TextBox that represent it on screen.
        /// </summary>
        private class RefundLineUi
        {
            public int ProductId;
            public double OrigQty;
            public double ReturnedQty;
            /// <summary>
            /// Quantity still returnable for the line, alongside the original and already-returned
            /// quantities.
            /// </summary>
            public double AvailQty;
            public double LineSubtotal;
            public double Price;
            public double OriginalPrice;
            public bool IsPackage;
            public CheckBox Chk;
            public TextBox TxtQty;
            public string ProductName = "";
            /// <summary>
            /// Defaults mean no line discount (100) and a one-to-one unit conversion (1.0) unless
            /// set otherwise.
            /// </summary>
            public double DiscountRate = 100.0;
            public double ConversionRate = 1.0;
            public string Unit = "";
        }
    }
}
