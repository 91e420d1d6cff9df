/*
 * Shows delivery orders from the server in a paged grid, filtered by status, outbound store,
 * inbound store, keyword and date range, and sends each row action to a view or edit tab, audit,
 * delete, receive, print or a line-level detail sheet. The constructor builds the pager over the
 * in-memory _orders collection and starts filling the store pickers, and the Loaded event runs the
 * first LoadOrders. LoadOrders rebuilds the query string from the filter controls, refills _orders
 * and tells the pager to redraw, and the pager then slices _orders into GridOrders. Filter
 * changes, the refresh and filter buttons, and successful edit, audit, delete or receive all call
 * LoadOrders again. The detail sheet and printing fetch their own data and do not touch _orders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class DeliveryOrderControl : UserControl
    {
        /// <summary>
        /// Pager placed under GridOrders; it pages through _orders through the two callbacks given
        /// in the constructor, so GridOrders only ever holds one page.
        /// </summary>
        private PagerBar _pager;

        /// <summary>
        /// Stays false while InitializeComponent runs, so selection events raised as the XAML sets
        /// its first values return before LoadOrders reads controls that may not exist yet.
        /// </summary>
        private bool _controlsReady;

        private string ApiBase()
        {
            return ApiHelper.GetBaseUrl();
        }

        /// <summary>
        /// Full result of the last load, across all pages; the pager count, the page slices and the
        /// CSV export all read from it.
        /// </summary>
        public ObservableCollection<DeliveryOrderRow> _orders = new ObservableCollection<DeliveryOrderRow>();

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // 构造函数，初始化控件事件
        public DeliveryOrderControl()
        {
            InitializeComponent();
            _controlsReady = true;
            // Both pickers start empty, so the first load sends no startDate or endDate and is not
            // bounded by date.
            DpStart.SelectedDate = null;
            DpEnd.SelectedDate = null;

            // Page numbers are 1-based: page 3 with size 20 skips 40 rows and shows rows 41 to 60.
            // ToList hands the grid a copy of that slice, so it changes only on the next Refresh.
            _pager = PagerBar.PlaceUnder(GridOrders);
            _pager.Attach(
                () => _orders.Count,
                (page, size) => GridOrders.ItemsSource = _orders.Skip((page - 1) * size).Take(size).ToList());

            // 加载出库/入库门店（门店选择器）
            LoadStores();
            // The first load runs on Loaded, not in the constructor. Loaded can fire again if the
            // control is put back into a visual tree, and each time it reloads the list.
            Loaded += async (s, e) => await LoadOrders();
        }

        /// <summary>
        /// Both pickers get the same store list, each headed by an entry with Id 0 that stands for
        /// all stores. LoadOrders and the detail sheet send no store parameter for that entry. The
        /// method is async void, so its errors are handled here and not passed to the caller.
        /// </summary>
        private async void LoadStores()
        {
            try
            {
                var response = await ApiHelper.GetAsync("/api/stores?scope=view");
                var outList = new ObservableCollection<StoreItem>();
                var inList = new ObservableCollection<StoreItem>();
                outList.Add(new StoreItem { Id = 0, Name = "全部" });
                inList.Add(new StoreItem { Id = 0, Name = "全部" });
                var stores = StorePermissionHelper.ParseAndFilter(response, "view");
                foreach (var s in stores)
                {
                    // A missing or unreadable id falls back to 0 and is dropped by the next check,
                    // so no real store can share the Id 0 of the all-stores entry.
                    int id = ApiHelper.SafeGetInt(s["id"], 0);
                    if (id <= 0) continue;
                    string name = s["name"]?.ToString() ?? "";
                    outList.Add(new StoreItem { Id = id, Name = name });
                    inList.Add(new StoreItem { Id = id, Name = name });
                }
                CmbOutStore.ItemsSource = outList;
                CmbInStore.ItemsSource = inList;
                CmbOutStore.SelectedIndex = 0;
                CmbInStore.SelectedIndex = 0;
                // A picker is only enabled when it holds at least one real store besides the
                // all-stores entry.
                CmbOutStore.IsEnabled = outList.Count > 1;
                CmbInStore.IsEnabled = inList.Count > 1;
            }
            catch (Exception ex)
            {
                // If loading fails, the pickers stay without items and the error text shows as a
                // tooltip on both. LoadOrders then finds no selected StoreItem and sends no store
                // filter.
                CmbOutStore.ToolTip = "门店加载失败：" + ex.Message + "（重新打开页面可重试）";
                CmbInStore.ToolTip = CmbOutStore.ToolTip;
            }
        }

        private void StoreFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made before Loaded are skipped because the Loaded handler runs the first
            // load itself.
            if (!_controlsReady || !IsLoaded) return;
            // Fire-and-forget is enough here because LoadOrders catches and shows its own
            // exceptions.
            _ = LoadOrders();
        }

        // 加载数据
        private async Task LoadOrders()
        {
            // Handlers such as CbStatus_SelectionChanged have no guard of their own and rely on
            // this check while InitializeComponent runs.
            if (!_controlsReady) return;
            try
            {
                var statusTag = (CbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                var queryParams = new List<string>();
                // A status item whose Tag is "all", or that has no Tag, adds no status parameter.
                if (statusTag != null && statusTag != "all") queryParams.Add("status=" + statusTag);

                var outStore = CmbOutStore.SelectedItem as StoreItem;
                var inStore = CmbInStore.SelectedItem as StoreItem;
                // Id 0 is the all-stores entry, so only a real store adds outStoreId or inStoreId.
                if (outStore != null && outStore.Id > 0) queryParams.Add("outStoreId=" + outStore.Id);
                if (inStore != null && inStore.Id > 0) queryParams.Add("inStoreId=" + inStore.Id);

                var kw = TxtKeyword.Text?.Trim() ?? "";
                // The keyword is escaped so that characters such as & or spaces cannot break the
                // query. For example, A&B is sent as A%26B.
                if (!string.IsNullOrEmpty(kw)) queryParams.Add("keyword=" + Uri.EscapeDataString(kw));
                // Dates go out as yyyy-MM-dd with no time part, for example startDate=2024-03-01.
                if (DpStart.SelectedDate.HasValue) queryParams.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
                if (DpEnd.SelectedDate.HasValue) queryParams.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));

                // With status pending and outbound store 5 the URL is
                // /api/delivery/orders?status=pending&outStoreId=5. With no filters it is the bare
                // path with no question mark.
                var url = "/api/delivery/orders" + (queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "");
                var response = await ApiHelper.GetAsync(url);
                var result = JObject.Parse(response);
                // A missing success field reads as false, so such a response takes the error
                // branch below.
                if (result.Value<bool>("success"))
                {
                    // _orders is only cleared once a parsed response has arrived. A network or
                    // parse exception goes to the catch block with the previous rows still in
                    // place and the pager not refreshed.
                    _orders.Clear();
                    // If the response has no data array, the loop throws inside the try. The catch
                    // block reports it, and _orders has already been cleared.
                    var dataArr = (JArray)result["data"];
                    foreach (JObject o in dataArr)
                    {
                        // Missing numeric fields map to 0, a missing status maps to pending, and a
                        // null receive_status maps to 0.
                        _orders.Add(new DeliveryOrderRow
                        {
                            Id = o.Value<int>("id"),
                            DocumentNo = o.Value<string>("document_no") ?? "",
                            OutStoreId = o.Value<int>("out_store_id"),
                            OutStoreName = o.Value<string>("out_store_name") ?? "",
                            InStoreId = o.Value<int>("in_store_id"),
                            InStoreName = o.Value<string>("in_store_name") ?? "",
                            Status = o.Value<string>("status") ?? "pending",
                            OperatorName = o.Value<string>("operator_name") ?? "",
                            CreatedAt = o.Value<string>("created_at") ?? "",
                            Remark = o.Value<string>("remark") ?? "",
                            ItemCount = o.Value<int>("item_count"),
                            TotalQuantity = o.Value<double>("total_quantity"),
                            ReceiveStatus = o.Value<int?>("receive_status") ?? 0
                        });
                    }
                }
                else
                {
                    _orders.Clear();
                    string msg = result["error"]?.ToString() ?? "未知错误";
                    MessageBox.Show("加载配送单失败：" + msg, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Runs after both branches, so the grid is redrawn through the page callback from
                // whatever _orders now holds, including an empty list after a failure response.
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                // Reached for network, parse and mapping errors. Unless the failure came after the
                // clear above, the grid keeps the page it showed before.
                MessageBox.Show("加载配送单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadOrders();
        }

        private void CbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _ = LoadOrders(); // 下拉变化时自动刷新，无需确认
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadOrders();
        }

        private void CmbQuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised while the combo box is being created or before it has loaded, so
            // applying the XAML's first selection does not change the dates or start a load.
            if (CmbQuickDate == null || !CmbQuickDate.IsLoaded) return;
            // Sets DpStart and DpEnd from the chosen quick-date index, and the load that follows
            // reads those pickers.
            QuickDateHelper.Apply(CmbQuickDate.SelectedIndex, DpStart, DpEnd);
            _ = LoadOrders();
        }

        private void BtnColSettings_Click(object sender, RoutedEventArgs e)
        {
            // Column layout is stored under the key that TableExportService derives from this
            // grid.
            ListColumnSettings.ShowDialog(GridOrders, TableExportService.GridKey(GridOrders), "配送单");
        }

        /// <summary>
        /// The button stays disabled while the sheet loads so repeated clicks cannot start requests
        /// that overlap. The finally block turns it back on even if the load fails.
        /// </summary>
        private async void BtnDetailSheet_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (btn != null) btn.IsEnabled = false;
            try { await LoadAndShowDetailSheet(); }
            finally { if (btn != null) btn.IsEnabled = true; }
        }

        /// <summary>
        /// Builds the same filter parameters as LoadOrders, plus export=1, which is always present,
        /// so the URL always has a query string. The response is read as order lines, not order
        /// headers. A filter added to one of the two methods must also be added to the other, or
        /// the sheet and the list will disagree.
        /// </summary>
        private async Task LoadAndShowDetailSheet()
        {
            try
            {
                var queryParams = new List<string> { "export=1" };
                var statusTag = (CbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                if (statusTag != null && statusTag != "all") queryParams.Add("status=" + statusTag);
                var outStore = CmbOutStore.SelectedItem as StoreItem;
                var inStore = CmbInStore.SelectedItem as StoreItem;
                if (outStore != null && outStore.Id > 0) queryParams.Add("outStoreId=" + outStore.Id);
                if (inStore != null && inStore.Id > 0) queryParams.Add("inStoreId=" + inStore.Id);
                var kw = TxtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(kw)) queryParams.Add("keyword=" + Uri.EscapeDataString(kw));
                if (DpStart.SelectedDate.HasValue) queryParams.Add("startDate=" + DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"));
                if (DpEnd.SelectedDate.HasValue) queryParams.Add("endDate=" + DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"));

                var url = "/api/delivery/orders?" + string.Join("&", queryParams);
                var response = await ApiHelper.GetAsync(url);
                var result = JObject.Parse(response);
                // A missing success field counts as failure here too, and the server's error text,
                // if any, is shown.
                if (result["success"] == null || !(bool)result["success"])
                {
                    MessageBox.Show("加载配送明细失败：" + (result["error"]?.ToString() ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var rows = new List<DeliveryDetailRow>();
                // A response without a data array is treated as empty and leads to the no-details
                // warning below.
                foreach (JObject o in result["data"] as JArray ?? new JArray())
                {
                    rows.Add(new DeliveryDetailRow
                    {
                        OrderNo = o.Value<string>("order_no") ?? "",
                        OutStoreName = o.Value<string>("out_store_name") ?? "",
                        InStoreName = o.Value<string>("in_store_name") ?? "",
                        CreatedAt = o.Value<string>("created_at") ?? "",
                        StatusText = (o.Value<string>("status") == "approved") ? "已审核" : "待审核",
                        LineNo = o.Value<int?>("line_no") ?? 0,
                        ProductCode = o.Value<string>("product_code") ?? "",
                        ProductName = o.Value<string>("product_name") ?? "",
                        Unit = o.Value<string>("unit") ?? "",
                        Quantity = o.Value<double?>("quantity") ?? 0,
                        Price = o.Value<double?>("price") ?? 0,
                        CostPrice = o.Value<double?>("cost_price") ?? 0,
                        Amount = o.Value<double?>("amount") ?? 0
                    });
                }
                // An empty result gives a warning and opens no window.
                if (rows.Count == 0)
                {
                    ModernMessageBox.Show("当前筛选条件下没有配送明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                ShowDetailSheet(rows);
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "配送明细表加载失败", ex);
            }
        }

        /// <summary>
        /// Builds a modal window in code: a read-only grid of order lines, a header with an export
        /// button and the totals, and a close button at the bottom.
        /// </summary>
        private void ShowDetailSheet(List<DeliveryDetailRow> rows)
        {
            var grid = new System.Windows.Controls.DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                ItemsSource = rows,
                RowHeight = 30
            };
            grid.Columns.Add(new DataGridTextColumn { Header = "出库门店",
                Binding = new System.Windows.Data.Binding("OutStoreName"), Width = new DataGridLength(110) });
            grid.Columns.Add(new DataGridTextColumn { Header = "入库门店",
                Binding = new System.Windows.Data.Binding("InStoreName"), Width = new DataGridLength(110) });
            grid.Columns.Add(new DataGridTextColumn { Header = "单号",
                Binding = new System.Windows.Data.Binding("OrderNo"), Width = new DataGridLength(120) });
            grid.Columns.Add(new DataGridTextColumn { Header = "单据时间",
                Binding = new System.Windows.Data.Binding("CreatedAt"), Width = new DataGridLength(135) });
            grid.Columns.Add(new DataGridTextColumn { Header = "状态",
                Binding = new System.Windows.Data.Binding("StatusText"), Width = new DataGridLength(65) });
            grid.Columns.Add(new DataGridTextColumn { Header = "行",
                Binding = new System.Windows.Data.Binding("LineNo"), Width = new DataGridLength(45) });
            grid.Columns.Add(new DataGridTextColumn { Header = "商品编码",
                Binding = new System.Windows.Data.Binding("ProductCode"), Width = new DataGridLength(100) });
            grid.Columns.Add(new DataGridTextColumn { Header = "商品名称",
                Binding = new System.Windows.Data.Binding("ProductName"), Width = new DataGridLength(200) });
            grid.Columns.Add(new DataGridTextColumn { Header = "单位",
                Binding = new System.Windows.Data.Binding("Unit"), Width = new DataGridLength(55) });
            // The format 0.### drops trailing zeros, so 2.5000 shows as 2.5 and 3 shows as 3. The
            // N2 columns below show two decimals with group separators, for example 1234.5 as
            // 1,234.50 in the current culture.
            grid.Columns.Add(new DataGridTextColumn { Header = "数量",
                Binding = new System.Windows.Data.Binding("Quantity") { StringFormat = "{0:0.###}" },
                Width = new DataGridLength(75) });
            grid.Columns.Add(new DataGridTextColumn { Header = "单价",
                Binding = new System.Windows.Data.Binding("Price") { StringFormat = "{0:N2}" },
                Width = new DataGridLength(80) });
            grid.Columns.Add(new DataGridTextColumn { Header = "成本价",
                Binding = new System.Windows.Data.Binding("CostPrice") { StringFormat = "{0:N2}" },
                Width = new DataGridLength(80) });
            grid.Columns.Add(new DataGridTextColumn { Header = "金额",
                Binding = new System.Windows.Data.Binding("Amount") { StringFormat = "{0:N2}" },
                Width = new DataGridLength(90) });
            // Totals cover every returned line. For example, lines with quantities 2 and 1.5 and
            // amounts 10 and 4.25 give a quantity total of 3.5 and an amount total of ¥14.25.
            double totalQty = rows.Sum(r => r.Quantity);
            double totalAmt = rows.Sum(r => r.Amount);
            var footer = new TextBlock
            {
                Text = string.Format("共 {0} 行，数量合计 {1:0.###}，金额合计 ¥{2:N2}", rows.Count, totalQty, totalAmt),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                Margin = new Thickness(12, 0, 0, 0)
            };
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 8) };
            var exportBtn = new System.Windows.Controls.Button
            {
                Content = "导出 CSV",
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Export errors are caught inside the handler, so a failed export shows a message and
            // leaves the sheet open.
            exportBtn.Click += delegate
            {
                try { TableExportService.ExportGrid(grid); }
                catch (Exception ex) { MessageBox.Show("导出失败：" + ex.Message); }
            };
            var closeBtn = new System.Windows.Controls.Button { Content = "关闭", Padding = new Thickness(14, 6, 14, 6) };
            header.Children.Add(exportBtn);
            header.Children.Add(footer);
            var dock = new DockPanel();
            var bottom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(12, 8, 12, 12) };
            bottom.Children.Add(closeBtn);
            // The docked header and bottom bar are added before the grid. As the last child, the
            // grid fills the space left between them.
            DockPanel.SetDock(bottom, Dock.Bottom);
            DockPanel.SetDock(header, Dock.Top);
            dock.Children.Add(header);
            dock.Children.Add(bottom);
            dock.Children.Add(grid);
            // The owner is the window that holds this control, so the sheet opens centred over it.
            var win = new Window
            {
                Title = "配送明细表", Width = 1180, Height = 660,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this)
            };
            // The window is painted for the current light or dark setting before it is shown.
            ThemePainter.Paint(win, TalraNix.Client.WPF.Themes.ThemeManager.IsDark);
            closeBtn.Click += delegate { win.Close(); };
            win.Content = dock;
            // ShowDialog blocks until the sheet is closed.
            win.ShowDialog();
        }

        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the keyword box runs the search without the filter button.
            if (e.Key == System.Windows.Input.Key.Return)
                _ = LoadOrders();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Id 0 opens an empty order for creation.
            ShowEditDialog(0);
        }

        private void GridOrders_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking opens the selected order read-only, and does nothing when no
            // DeliveryOrderRow is selected.
            if (GridOrders.SelectedItem is DeliveryOrderRow row)
            {
                ShowEditDialog(row.Id, readOnly: true);
            }
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            // The row buttons carry their DeliveryOrderRow in Tag. A button whose Tag holds
            // anything else does nothing.
            if ((sender as System.Windows.Controls.Button)?.Tag is DeliveryOrderRow row)
            {
                ShowEditDialog(row.Id, readOnly: true);
            }
        }

        /// <summary>
        /// Fetches one order by id, builds a print model from the list row and then overrides
        /// fields with the server's copy: document number, remark when present, and date when
        /// present. The button is disabled for the whole call, and the finally block re-enables it
        /// even after the early returns.
        /// </summary>
        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (btn == null) return;
            if (!(btn.Tag is DeliveryOrderRow row)) return;
            btn.IsEnabled = false;
            try
            {
                var response = await ApiHelper.GetAsync("/api/delivery/orders?id=" + row.Id);
                JObject obj = JObject.Parse(response);
                // A missing success field counts as failure, and the preview is not opened.
                if (!((bool?)obj["success"] ?? false))
                {
                    ModernMessageBox.Show("加载单据失败: " + (obj["error"]?.ToString() ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return;
                }
                string merchant = await DocPrintService.GetMerchantNameAsync();
                var model = new DocPrintModel
                {
                    Title = "配送单",
                    TitlePrefix = !string.IsNullOrEmpty(merchant) ? merchant : (row.OutStoreName ?? ""),
                    DateLabel = "单据日期",
                    PartyLabel = "购货单位",
                    PartyName = row.InStoreName ?? "",
                    PartyPhoneLabel = "联系方式",
                    StoreLabel = "出库门店",
                    StoreName = row.OutStoreName ?? "",
                    OperatorName = row.OperatorName ?? "",
                    Remark = row.Remark ?? "",
                    ExtraLine = string.IsNullOrEmpty(row.OutStoreName) ? "" : "出库门店：" + row.OutStoreName
                };
                // The list row's date is used first, then replaced below by the server's createdAt
                // when that field is not empty.
                if (!string.IsNullOrEmpty(row.CreatedAt))
                    model.Date = DocPrintService.FormatCnDate(row.CreatedAt);
                // For a single id the order is read as an object with camelCase keys under data,
                // and its lines under items.
                JObject main = obj["data"] as JObject;
                if (main != null)
                {
                    model.DocumentNo = main["documentNo"]?.ToString() ?? "";
                    model.Remark = main["remark"]?.ToString() ?? model.Remark;
                    string created = main["createdAt"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(created))
                        model.Date = DocPrintService.FormatCnDate(created);
                }
                // Tail lines are added after OperatorName is set, so the salesperson line holds
                // the row's operator.
                model.TailLines.Add("销售员：" + model.OperatorName);
                model.TailLines.Add("地址：");
                int line = 0;
                JArray items = obj["items"] as JArray;
                if (items != null)
                {
                    foreach (JToken it in items)
                    {
                        // Line numbers are counted here from 1 in server order, and any line
                        // number the server sends is ignored.
                        line++;
                        model.Items.Add(new DocPrintItem
                        {
                            LineNo = line,
                            Code = it["productCode"]?.ToString() ?? "",
                            Name = it["productName"]?.ToString() ?? "",
                            Spec = it["spec"]?.ToString() ?? "",
                            Barcode = it["barcode"]?.ToString() ?? "",
                            Category = it["category"]?.ToString() ?? "",
                            Unit = it["unit"]?.ToString() ?? "",
                            Quantity = (double?)it["quantity"] ?? 0,
                            Price = (double?)it["deliveryPrice"] ?? 0
                        });
                    }
                }
                // An order with no lines gives a warning, and no preview opens.
                if (model.Items.Count == 0)
                {
                    ModernMessageBox.Show("该单据没有商品明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                // Printing and the settings dialog load the same file name, so they share one
                // print configuration.
                var config = DocPrintConfig.Load("delivery_print_config.json");
                var win = new PrintPreviewWindow(model, config) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "打印失败", ex);
            }
            finally { btn.IsEnabled = true; }
        }

        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            var cfg = DocPrintConfig.Load("delivery_print_config.json");
            var win = new DocPrintSettingsDialog(cfg, "配送单") { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as System.Windows.Controls.Button)?.Tag is DeliveryOrderRow row)
            {
                ShowEditDialog(row.Id);
            }
        }

        /// <summary>
        /// Opens the order as a tab in MainWindow. If the control is not inside a MainWindow,
        /// nothing happens. Each id gets its own tab key, and every new order uses the same key.
        /// When editing is done, the list reloads through the callback given to
        /// DocumentEditHelper.Finish.
        /// </summary>
        private void ShowEditDialog(int id, bool readOnly = false)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow == null) return;

            string tabKey = id > 0 ? $"delivery_order_edit_{id}" : "delivery_order_edit_new";
            string title = (id > 0 ? (readOnly ? "查看" : "编辑") : "新建") + "配送单";
            var editCtrl = new DeliveryTransferEditControl("delivery", id, readOnly);
            editCtrl.OnEditDone += (success) =>
            {
                DocumentEditHelper.Finish(this, tabKey, title, "delivery_order", success, () =>
                {
                    _ = LoadOrders();
                });
            };
            // 非查看模式下支持关闭后立即新建
            if (!readOnly)
                DocumentEditHelper.AttachCloseAndNew(editCtrl, () => ShowEditDialog(0));
            mainWindow.OpenCustomTab(tabKey, title, editCtrl, "delivery_order");
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            // Needs the row in the button's Tag; without it no confirmation is shown.
            var row = (sender as System.Windows.Controls.Button)?.Tag as DeliveryOrderRow;
            if (row == null) return;
            var confirm = MessageBox.Show($"确定审核配送单 {row.DocumentNo}？审核后不可撤销。",
                "确认审核", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                // The payload carries the current session's user id and display name along with
                // the document number. The order id goes in the URL.
                var payload = new { UserId = CurrentSession.UserId, OperatorName = CurrentSession.DisplayName,
                    DocumentNo = row.DocumentNo };
                var content = JsonConvert.SerializeObject(payload);
                var response = await ApiHelper.PostAsync($"/api/delivery/orders/{row.Id}/audit", content);
                var result = JObject.Parse(response);
                if (result.Value<bool>("success"))
                {
                    MessageBox.Show("审核成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadOrders();
                }
                else
                {
                    // Failure text is read from message here, while the load methods read error.
                    MessageBox.Show("审核失败：" + (result["message"]?.ToString() ?? "未知错误"),
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("审核失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes by id, and reloads the list only if the server
        /// reports success.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as System.Windows.Controls.Button)?.Tag as DeliveryOrderRow;
            if (row == null) return;
            var confirm = MessageBox.Show($"确定删除配送单 {row.DocumentNo}？",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                var response = await ApiHelper.DeleteAsync($"/api/delivery/orders/{row.Id}");
                var result = JObject.Parse(response);
                if (result.Value<bool>("success"))
                {
                    MessageBox.Show("删除成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadOrders();
                }
                else
                {
                    MessageBox.Show("删除失败：" + (result["message"]?.ToString() ?? "未知错误"),
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the receive dialog for the row's order and reloads the list only when the dialog
        /// closes with a true result.
        /// </summary>
        private void BtnReceive_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as System.Windows.Controls.Button)?.Tag as DeliveryOrderRow;
            if (row == null) return;
            var dialog = new TalraNix.Client.WPF.Dialogs.DeliveryReceiveDialog(row.Id)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
            {
                _ = LoadOrders();
            }
        }

        public void ApplyTheme(bool isDark) { }

        /// <summary>
        /// Setting ItemsSource to null and back makes the grid rebuild its rows from the same
        /// source. The source is kept only when the grid already has one.
        /// </summary>
        private void UpdateGridTheme(bool isDark)
        {
            if (GridOrders.ItemsSource != null)
            {
                var source = GridOrders.ItemsSource;
                GridOrders.ItemsSource = null;
                GridOrders.ItemsSource = source;
            }
        }

        /// <summary>
        /// ToList gives the grid every loaded row, so with 57 rows the export holds all 57, not
        /// only the page on screen. If the export throws, a message is shown and the finally block
        /// still redraws the page.
        /// </summary>
        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // GridOrders holds only the current page slice, so the whole filtered result is put in
            // it for the export and the pager restores the current page afterwards.
            try { GridOrders.ItemsSource = _orders.ToList(); TableExportService.ExportGrid(GridOrders); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { if (_pager != null) _pager.Refresh(); }
        }
    }
}
