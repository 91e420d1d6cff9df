/*
 * A modal picker lists approved purchase orders from a JSON array, lets the user search the server
 * again by keyword, and opens a read-only detail window for any row. On confirm it returns the
 * chosen order's id through SelectedOrderId with DialogResult true. The constructor builds the
 * whole layout in code and fills the grid from the JArray it is given. DoSearch and ViewBtn_Click
 * each await ApiHelper.GetAsync and share the _requestId counter and the _searching, _viewing and
 * _closed flags, so a reply that arrives after the window closes is dropped. CanSelect guards
 * confirm, double-click and view, and UpdateControls copies its result onto the controls after
 * every state change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    public class SourceOrderSelectWindow : Window
    {
        /// <summary>
        /// Its IsEnabled follows CanSelect, so rows cannot be picked while a request is running or
        /// while the search text differs from the shown results.
        /// </summary>
        private readonly DataGrid _dg;
        /// <summary>
        /// One list is reused for every result set: ApplyOrders clears and refills it in place
        /// instead of creating a new one.
        /// </summary>
        private List<SourceOrderItem> _items;
        private readonly TextBlock _lblInfo;
        private readonly TextBox _txtSearch;
        private readonly Button _btnSearch;
        /// <summary>
        /// Sent as the limit query parameter on every search; the constructor replaces zero or a
        /// negative value with 300.
        /// </summary>
        private readonly int _limit;
        /// <summary>
        /// When positive, every search adds a supplierId filter; 0 means no supplier filter.
        /// </summary>
        private readonly int _supplierId;
        private readonly Button _btnConfirm;
        /// <summary>
        /// True while DoSearch awaits the server; it blocks a second search and a detail view.
        /// </summary>
        private bool _searching;
        /// <summary>
        /// True while a detail request is pending and while its detail dialog is open.
        /// </summary>
        private bool _viewing;
        private bool _closed;
        /// <summary>
        /// Set when the last search failed; it keeps selection disabled until a later search
        /// succeeds.
        /// </summary>
        private bool _loadFailed;
        /// <summary>
        /// Incremented by each search, each detail view and by closing the window. Each async call
        /// captures the new value and touches the UI only if it still matches. Example: a search
        /// captures 5, the window closes and the counter becomes 6, so the late reply is ignored.
        /// </summary>
        private int _requestId;
        /// <summary>
        /// The trimmed keyword that produced the rows now shown. It starts empty because the
        /// initial orders count as an unfiltered result, so selection is allowed only while the
        /// search box is also empty.
        /// </summary>
        private string _resultKeyword = "";

        /// <summary>
        /// Stays 0 unless a row with a positive Id is confirmed.
        /// </summary>
        public int SelectedOrderId { get; private set; }

        /// <summary>
        /// total is the server's full count, used only for the truncation hint. limit and
        /// supplierId are kept for later searches and are not applied to the initial orders.
        /// </summary>
        public SourceOrderSelectWindow(JArray orders, int total = 0, int limit = 0,
            int supplierId = 0)
        {
            this.Title = "选择采购入库单";
            this.Width = 760;
            this.Height = 440;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ResizeMode = ResizeMode.NoResize;
            this._limit = limit > 0 ? limit : 300;
            this._supplierId = supplierId;

            var root = new DockPanel { Margin = new Thickness(10) };

            // 搜索栏（服务端搜索，避免"只过滤本地已加载的N条"的问题）
            var topBar = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(topBar, Dock.Top);
            _txtSearch = new TextBox {
                Width = 220, FontSize = 13, Padding = new Thickness(6, 3, 6, 3),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "输入单号 / 供应商 / 备注关键字"
            };
            _btnSearch = new Button {
                Content = "搜索", Width = 64, Height = 28,
                Margin = new Thickness(6, 0, 10, 0), FontSize = 13,
                Cursor = Cursors.Hand
            };
            _btnSearch.Click += (s, e) => DoSearch();
            // Enter runs the same search as the button, and is marked handled so it goes no
            // further.
            _txtSearch.KeyDown += (s, e) => { if (e.Key == Key.Return) { DoSearch(); e.Handled = true; } };
            _lblInfo = new TextBlock {
                FontSize = 12, Foreground = ThemeManager.Brush("TextSecondary"),
                VerticalAlignment = VerticalAlignment.Center
            };
            topBar.Children.Add(_txtSearch);
            topBar.Children.Add(_btnSearch);
            topBar.Children.Add(_lblInfo);
            root.Children.Add(topBar);

            _dg = new DataGrid {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                FontSize = 13,
                SelectionMode = DataGridSelectionMode.Single,
                EnableRowVirtualization = true
            };

            _dg.Columns.Add(new DataGridTextColumn
            {
                Header = "门店", Binding = new System.Windows.Data.Binding("StoreName"),
                Width = 100
            });
            _dg.Columns.Add(new DataGridTextColumn
            {
                Header = "单号", Binding = new System.Windows.Data.Binding("DocumentNo"),
                Width = 150
            });
            _dg.Columns.Add(new DataGridTextColumn
            {
                Header = "供应商", Binding = new System.Windows.Data.Binding("SupplierName"),
                Width = 140
            });
            _dg.Columns.Add(new DataGridTextColumn
            {
                Header = "操作人", Binding = new System.Windows.Data.Binding("OperatorName"),
                Width = 80
            });
            _dg.Columns.Add(new DataGridTextColumn
            {
                Header = "创建时间", Binding = new System.Windows.Data.Binding("CreatedAt"),
                Width = 140
            });

            // 查看详情按钮列
            var viewCol = new DataGridTemplateColumn
            {
                Header = "操作", Width = 60
            };
            // The button is built as a cell template, so every row gets its own "查看" button whose
            // DataContext is that row's SourceOrderItem; ViewBtn_Click reads the order from there.
            var btnFactory = new FrameworkElementFactory(typeof(Button));
            btnFactory.SetValue(Button.ContentProperty, "查看");
            btnFactory.SetValue(Control.FontSizeProperty, 12.0);
            btnFactory.SetValue(Control.PaddingProperty, new Thickness(6, 1, 6, 1));
            btnFactory.SetValue(Control.CursorProperty, Cursors.Hand);
            btnFactory.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            btnFactory.SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x4A, 0x6C, 0xF7)));
            btnFactory.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            btnFactory.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(ViewBtn_Click));
            viewCol.CellTemplate = new DataTemplate { VisualTree = btnFactory };
            _dg.Columns.Add(viewCol);

            // The list must exist before ApplyOrders runs, because ApplyOrders clears it and
            // writes to _lblInfo, which is already created above.
            _items = new List<SourceOrderItem>();
            this.ApplyOrders(orders, total);

            // 底部按钮
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(panel, Dock.Bottom);

            var btnCancel = new Button
            {
                Content = "取消", Width = 80, Height = 32, FontSize = 14,
                Cursor = Cursors.Hand
            };
            btnCancel.Click += (s, e) => {
                this.DialogResult = false;
                this.Close();
            };

            _btnConfirm = new Button
            {
                Content = "确定", Width = 80, Height = 32, FontSize = 14,
                Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand,
                Background = new SolidColorBrush(Color.FromRgb(0x4A, 0x6C, 0xF7)),
                Foreground = Brushes.White
            };
            _btnConfirm.Click += (s, e) => {
                // The handlers check CanSelect themselves as well as relying on the disabled
                // controls, so a stale or unfinished result is never returned.
                if (!this.CanSelect)
                    return;
                var sel = _dg.SelectedItem as SourceOrderItem;
                // Rows without a positive Id cannot be returned; the user gets a prompt instead.
                if (sel != null && sel.Id > 0)
                {
                    this.SelectedOrderId = sel.Id;
                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    System.Windows.MessageBox.Show("请先选择一条采购入库单", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            };

            panel.Children.Add(_btnConfirm);
            panel.Children.Add(btnCancel);
            root.Children.Add(panel);

            // Double-click confirms in the same way as the confirm button, but does nothing
            // silently when no valid row is selected.
            _dg.MouseDoubleClick += (s, e) => {
                if (!this.CanSelect)
                    return;
                var row = _dg.SelectedItem as SourceOrderItem;
                if (row != null && row.Id > 0)
                {
                    this.SelectedOrderId = row.Id;
                    this.DialogResult = true;
                    this.Close();
                }
            };

            // The grid is added last so the DockPanel's last-child fill gives it all the space
            // left between the top and bottom bars.
            root.Children.Add(_dg);
            this.Content = root;
            // Closing bumps the request counter so any pending search or view finishes without
            // touching this window's controls.
            Closed += (s, e) => {
                _closed = true;
                _requestId++;
            };
            // Editing the keyword changes CanSelect, because the box no longer matches
            // _resultKeyword. Selection is therefore re-checked on every keystroke until the user
            // searches again.
            _txtSearch.TextChanged += (s, e) => UpdateControls();
            this.UpdateControls();
        }

        // 服务端结果与搜索框是否一致：只有一致才能按"搜索结果"引用，避免编辑搜索词后选中旧过滤结果
        private bool CanSelect => !this._closed && !this._searching && !this._viewing && !this._loadFailed &&
            string.Equals(this._resultKeyword, (_txtSearch.Text ?? "").Trim(), StringComparison.Ordinal);

        /// <summary>
        /// The grid and confirm button follow CanSelect. The search box and button are disabled
        /// only while a search or view is in flight, so after a failure or an edit the user can
        /// still search.
        /// </summary>
        private void UpdateControls()
        {
            if (this._closed)
                return;
            bool ready = this.CanSelect;
            _dg.IsEnabled = _btnConfirm.IsEnabled = ready;
            _btnSearch.IsEnabled = _txtSearch.IsEnabled = !_searching && !_viewing;
        }

        // 更换数据源并刷新满/截断提示
        private void ApplyOrders(JArray orders, int total)
        {
            // A null array leaves the list empty, and the label then shows the not-found message.
            _items.Clear();
            if (orders != null)
                foreach (JToken o in orders)
                    _items.Add(new SourceOrderItem {
                        Id = ApiHelper.SafeGetInt(o["id"]),
                        DocumentNo = o["documentNo"]?.ToString() ?? "",
                        SupplierName = o["supplierName"]?.ToString() ?? "",
                        StoreName = o["storeName"]?.ToString() ?? "",
                        OperatorName = o["operatorName"]?.ToString() ?? "",
                        CreatedAt = o["createdAt"]?.ToString() ?? ""
                    });
            // Because the same List instance is reused and List raises no change notifications,
            // ItemsSource is reset to null first to force the grid to rebuild its rows.
            _dg.ItemsSource = null;
            _dg.ItemsSource = _items;
            // The hint is chosen by count. Example: total 500 with 300 rows loaded gives "共 500
            // 张，当前显示最近 300 张…". A total of 0, or one no larger than the row count, shows the row
            // count instead.
            if (_items.Count == 0)
                _lblInfo.Text = "未找到匹配的采购入库单";
            else if (total > _items.Count)
                _lblInfo.Text = "共 " + total + " 张，当前显示最近 " + _items.Count + " 张；可用单号/供应商搜索更早的单据";
            else
                _lblInfo.Text = "共 " + _items.Count + " 张；选中后点「确定」或双击行引用";
        }

        /// <summary>
        /// async void because it is called from UI events. It returns at once if the window is
        /// closed or another request is running.
        /// </summary>
        private async void DoSearch()
        {
            if (this._closed || this._searching || this._viewing)
                return;
            _searching = true;
            // Neither this method nor ViewBtn_Click can start while the other is running, so the
            // only thing that can outdate this request id is closing the window.
            int request = ++_requestId;
            this.UpdateControls();
            // The original cursor and button content are saved so the finally block can restore
            // them.
            Cursor oldCursor = this.Cursor;
            object oldContent = _btnSearch.Content;
            _btnSearch.Content = "搜索中";
            this.Cursor = Cursors.Wait;
            try
            {
                // Example: limit 300, supplier 12, keyword "A 1" gives
                // "/api/purchase/orders?status=approved&limit=300&supplierId=12&keyword=A%201".
                string url = "/api/purchase/orders?status=approved&limit=" + _limit;
                if (_supplierId > 0)
                    url += "&supplierId=" + _supplierId;
                var kw = (_txtSearch.Text ?? "").Trim();
                if (kw.Length > 0)
                    url += "&keyword=" + Uri.EscapeDataString(kw);
                string resp = await ApiHelper.GetAsync(url, 30000);
                // Parsing happens before the staleness check, so a malformed reply throws into the
                // catch, which ignores it if the request is no longer current.
                var resultObj = JObject.Parse(resp);
                var data = resultObj["data"] as JArray;
                if (this._closed || request != _requestId)
                    return;
                // The reply is accepted only when success is literally true and data is an array.
                // Otherwise the server's error text, or a default message, becomes the exception
                // handled below.
                if (resultObj.Value<bool?>("success") != true || data == null)
                    throw new InvalidOperationException(resultObj.Value<string>("error") ?? "采购单查询失败");
                // ApplyOrders compares this total with the rows received; data.Count is passed as
                // the second argument when reading the total field.
                int serverTotal = ApiHelper.SafeGetInt(resultObj["total"], data.Count);
                ApplyOrders(data, serverTotal);
                // The keyword is recorded only after a successful load. Selection then reopens
                // only while the box still holds the text that produced these rows.
                _resultKeyword = kw;
                _loadFailed = false;
            }
            catch (Exception ex)
            {
                // On failure the old rows are cleared so they cannot be selected under the new
                // keyword. The error message overwrites the label that ApplyOrders has just set.
                if (!_closed && request == _requestId)
                {
                    _loadFailed = true;
                    ApplyOrders(new JArray(), 0);
                    _lblInfo.Text = "查询失败：" + ex.Message + "；请重新搜索";
                }
            }
            finally
            {
                // Restoring state is skipped once the window has closed, since its controls are no
                // longer in use.
                if (!_closed && request == _requestId)
                {
                    this._searching = false;
                    _btnSearch.Content = oldContent;
                    this.Cursor = oldCursor;
                    this.UpdateControls();
                }
            }
        }

        /// <summary>
        /// Handles the per-row view button. It loads one order by id and shows it in a
        /// SourceOrderDetailWindow owned by this window.
        /// </summary>
        private async void ViewBtn_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not bubble further up to the grid.
            e.Handled = true;
            // Viewing is allowed only under the same conditions as selecting, and only for a
            // button whose row is a SourceOrderItem with a positive Id.
            if (!this.CanSelect || !(sender is Button btn) || !(btn.DataContext is SourceOrderItem item) || item.Id <= 0)
                return;
            this._viewing = true;
            int request = ++_requestId;
            this.UpdateControls();
            try
            {
                string resp = await ApiHelper.GetAsync("/api/purchase/orders?id=" + item.Id, 10000);
                if (this._closed || request != _requestId)
                    return;
                var result = JObject.Parse(resp);
                // The reply must have success true, a data object and an items array, which is the
                // shape SourceOrderDetailWindow reads.
                if (result.Value<bool?>("success") != true || !(result["data"] is JObject) || !(result["items"] is JArray))
                    throw new InvalidOperationException(result.Value<string>("error") ?? "加载采购单详情失败");
                var detailWin = new SourceOrderDetailWindow(item.DocumentNo, result) {
                    Owner = this
                };
                // ShowDialog blocks until the detail window closes, and _viewing stays true until
                // then, so the picker's controls stay disabled meanwhile.
                detailWin.ShowDialog();
            }
            catch (Exception ex) {
                // Errors are shown only while the request is current, so nothing pops up after
                // this window has closed.
                if (!this._closed && request == _requestId)
                    Dialogs.ErrorReportDialog.ShowForError(this, "加载失败", ex, null);
            }
            finally
            {
                if (!this._closed && request == _requestId)
                {
                    this._viewing = false;
                    this.UpdateControls();
                }
            }
        }
    }

    /// <summary>
    /// Read-only dialog built from one detail response: header text comes from the "data" object
    /// and line rows from the "items" array. A missing part leaves that area empty.
    /// </summary>
    public class SourceOrderDetailWindow : Window
    {
        public SourceOrderDetailWindow(string docNo, JObject data)
        {
            this.Title = "采购入库单详情 - " + docNo;
            this.Width = 600; this.Height = 450;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ResizeMode = ResizeMode.NoResize;

            var panel = new DockPanel { Margin = new Thickness(10) };

            var header = data["data"] as JObject;
            var topPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(topPanel, Dock.Top);
            // Without a header object only the line grid is shown.
            if (header != null)
            {
                topPanel.Children.Add(new TextBlock {
                    Text = $"单号: {header["documentNo"]?.ToString() ?? ""}   供应商: {header["supplierName"]?.ToString() ?? ""}   门店: {header["storeName"]?.ToString() ?? ""}   操作人: {header["operatorName"]?.ToString() ?? ""}",
                    FontSize = 13, Margin = new Thickness(0, 0, 0, 4)
                });
                var remark = header["remark"]?.ToString() ?? "";
                // The remark line is added only when the remark is non-empty.
                if (!string.IsNullOrEmpty(remark))
                    topPanel.Children.Add(new TextBlock {
                        Text = "备注: " + remark, FontSize = 12,
                        Foreground = ThemeManager.Brush("TextSecondary")
                    });
            }
            panel.Children.Add(topPanel);

            var dg = new DataGrid {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                FontSize = 13,
                SelectionMode = DataGridSelectionMode.Single
            };

            dg.Columns.Add(new DataGridTextColumn {
                Header = "条码", Binding = new System.Windows.Data.Binding("Barcode"), Width = 120
            });
            dg.Columns.Add(new DataGridTextColumn {
                Header = "商品名称", Binding = new System.Windows.Data.Binding("ProductName"), Width = 160
            });
            dg.Columns.Add(new DataGridTextColumn {
                Header = "分类", Binding = new System.Windows.Data.Binding("Category"), Width = 80
            });
            dg.Columns.Add(new DataGridTextColumn {
                Header = "单位", Binding = new System.Windows.Data.Binding("Unit"), Width = 50
            });
            dg.Columns.Add(new DataGridTextColumn {
                Header = "数量", Binding = new System.Windows.Data.Binding("Quantity"), Width = 60
            });
            dg.Columns.Add(new DataGridTextColumn {
                Header = "单价", Binding = new System.Windows.Data.Binding("CostPrice"), Width = 70
            });
            dg.Columns.Add(new DataGridTextColumn {
                Header = "金额", Binding = new System.Windows.Data.Binding("Amount"), Width = 80
            });

            var items = new List<SourceOrderDetailItem>();
            var arr = data["items"] as JArray;
            if (arr != null)
                foreach (JToken item in arr) {
                    // Quantity is read through ApiHelper.SafeGetDouble, while costPrice is
                    // converted directly and falls back to 0 only when the key is absent. Amount
                    // is computed from the unrounded values. Example: quantity 3 and cost 2.5 give
                    // CostPrice "2.50" and Amount "7.50".
                    double qty = ApiHelper.SafeGetDouble(item["quantity"]);
                    double cost = item["costPrice"]?.Value<double>() ?? 0;
                    items.Add(new SourceOrderDetailItem {
                        Barcode = item["barcode"]?.ToString() ?? "",
                        ProductName = item["productName"]?.ToString() ?? "",
                        Category = item["category"]?.ToString() ?? "",
                        Unit = item["unit"]?.ToString() ?? "",
                        Quantity = qty,
                        CostPrice = cost.ToString("F2"),
                        Amount = (qty * cost).ToString("F2")
                    });
                }
            dg.ItemsSource = items;

            panel.Children.Add(dg);

            var closeBtn = new Button
            {
                Content = "关闭", Padding = new Thickness(20, 6, 20, 6), FontSize = 13,
                Background = new SolidColorBrush(Color.FromRgb(0x95, 0xA5, 0xA6)),
                Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            closeBtn.Click += (s, e) => this.Close();
            var btnPanel = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            btnPanel.Children.Add(closeBtn);
            DockPanel.SetDock(btnPanel, Dock.Bottom);
            panel.Children.Add(btnPanel);

            this.Content = panel;
        }
    }

    /// <summary>
    /// Row model for the picker grid; the property names must match the column binding paths.
    /// </summary>
    public class SourceOrderItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>
    /// Row model for the detail grid. CostPrice and Amount hold preformatted two-decimal strings,
    /// while Quantity stays a double and displays with default formatting.
    /// </summary>
    public class SourceOrderDetailItem
    {
        public string Barcode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Category { get; set; } = "";
        public string Unit { get; set; } = "";
        public double Quantity { get; set; }
        public string CostPrice { get; set; } = "";
        public string Amount { get; set; } = "";
    }
}
