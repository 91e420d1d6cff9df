/*
 * Lets the user tick one or more replenishment orders that are awaiting delivery and turns their
 * item lines into delivery lines. The order list is fetched once when the window is built,
 * optionally narrowed to one receiving store, and kept in _all. A search box filters the visible
 * subset without losing ticks. Each row's IsChecked notification keeps the confirm button in step.
 * On confirm, every ticked order's items are fetched in turn and PickedLines and PickedOrderNos
 * are filled for the caller. The dialog closes with DialogResult true only when at least one
 * usable line came back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 补货单提取弹窗：多选可提取的补货单，
    /// 把补货单明细提取为配送单要发的商品。
    /// </summary>
    public partial class ReplenishPickDialog : Window
    {
        /// <summary>
        /// IsChecked raises PropertyChanged only when its value actually changes; the other
        /// properties are set once at load and raise nothing.
        /// </summary>
        private class Row : INotifyPropertyChanged
        {
            public int Id { get; set; }
            public string OrderNo { get; set; }
            public string StoreName { get; set; }
            public int ItemCount { get; set; }
            public double TotalQuantity { get; set; }
            public string AuditDate { get; set; }
            public string Remark { get; set; }
            public string ItemCountText => ItemCount + " 种";
            /// <summary>
            /// Shows up to four decimals with trailing zeros dropped: 12.5 shows as "12.5" and 3
            /// shows as "3".
            /// </summary>
            public string TotalQuantityText => TotalQuantity.ToString("0.####");
            private bool _checked;
            public bool IsChecked
            {
                get => _checked;
                set { if (_checked != value) { _checked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        private readonly int _inStoreId;
        private readonly List<Row> _all = new List<Row>();
        /// <summary>
        /// Both lists are filled only by BtnConfirm_Click, for the caller to read after the dialog
        /// returns true.
        /// </summary>
        public List<DeliveryPickLine> PickedLines { get; } = new List<DeliveryPickLine>();
        public List<string> PickedOrderNos { get; } = new List<string>();

        /// <summary>
        /// 构造多选提取弹窗
        /// </summary>
        /// <param name="inStoreId">入库门店ID（为0表示不限入库门店）</param>
        /// <param name="inStoreName">入库门店名称</param>
        public ReplenishPickDialog(int inStoreId, string inStoreName)
        {
            InitializeComponent();
            _inStoreId = inStoreId;
            LblStore.Text = "入库门店：" + (string.IsNullOrEmpty(inStoreName) ? "全部" : inStoreName);
            // ApplyTheme runs once the window has loaded, receiving the main window's current
            // dark-mode flag.
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);
            // Loading starts from the constructor without being awaited.
            LoadData();
        }

        /// <summary>
        /// 加载可提取补货单
        /// </summary>
        private async void LoadData()
        {
            // The confirm button stays disabled until a row is ticked.
            BtnConfirm.IsEnabled = false;
            try
            {
                // A store id of 5 appends "?inStoreId=5"; an id of 0 or less sends no filter and
                // lists orders for every store.
                var json = await ApiHelper.GetAsync($"/api/replenish/pending-for-delivery{(_inStoreId > 0 ? "?inStoreId=" + _inStoreId : "")}");
                var res = Newtonsoft.Json.Linq.JObject.Parse(json);
                _all.Clear();
                // Unless success is true and data is an array, _all stays empty and the grid shows
                // zero orders, with no message.
                if (res["success"]?.Value<bool>() == true && res["data"] is Newtonsoft.Json.Linq.JArray arr)
                {
                    foreach (var o in arr)
                    {
                        var row = new Row
                        {
                            Id = ApiHelper.SafeGetInt(o["id"]),
                            OrderNo = o["orderNo"]?.ToString() ?? "",
                            StoreName = o["storeName"]?.ToString() ?? "",
                            ItemCount = ApiHelper.SafeGetInt(o["itemCount"]),
                            TotalQuantity = o["totalQuantity"]?.Value<double?>() ?? 0,
                            AuditDate = o["auditDate"]?.ToString() ?? "",
                            Remark = o["remark"]?.ToString() ?? ""
                        };
                        // Every tick or untick re-counts the selection, whether it came from the
                        // grid or from the select-all box.
                        row.PropertyChanged += (s, e) => UpdateConfirmState();
                        _all.Add(row);
                    }
                }
                RefreshList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载可提取补货单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 按关键字刷新列表（保留已勾选状态）
        /// </summary>
        private void RefreshList()
        {
            string kw = (TxtSearch.Text ?? "").Trim();
            // The keyword is matched as a case-insensitive substring of the order number, store
            // name or remark; an empty keyword shows _all itself.
            var filtered = string.IsNullOrEmpty(kw)
                ? _all
                : _all.Where(r => r.OrderNo.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                    || r.StoreName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                    || r.Remark.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Clearing ItemsSource first forces the grid to rebind even when the same list
            // instance is assigned again.
            GridOrders.ItemsSource = null;
            GridOrders.ItemsSource = filtered;
            LblCount.Text = $"共 {filtered.Count} 张可提取";
            // The header box reflects only the visible rows: it is ticked when every shown row is
            // ticked, and unticked when nothing matches.
            ChkAll.IsChecked = filtered.Count > 0 && filtered.All(r => r.IsChecked);
            UpdateConfirmState();
        }

        /// <summary>
        /// 搜索文本变化
        /// </summary>
        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefreshList();
        }

        /// <summary>
        /// 全选/全不选
        /// </summary>
        private void ChkAll_Click(object sender, RoutedEventArgs e)
        {
            bool on = ChkAll.IsChecked == true;
            // Only the rows currently shown are changed; ticked rows hidden by the search keep
            // their state.
            foreach (var row in GridOrders.ItemsSource as List<Row> ?? new List<Row>())
                row.IsChecked = on;
            UpdateConfirmState();
        }

        /// <summary>
        /// 刷新确认按钮状态与文案
        /// </summary>
        private void UpdateConfirmState()
        {
            // The count runs over _all, not the filtered view, so ticked orders hidden by the
            // search still count and will be extracted.
            int c = _all.Count(r => r.IsChecked);
            BtnConfirm.Content = c > 0 ? $"提取到配送单（{c} 张）" : "提取到配送单";
            BtnConfirm.IsEnabled = c > 0;
        }

        /// <summary>
        /// 确认提取：逐张拉取明细（优先取剩余可发数量 remainQty），生成配送明细行
        /// </summary>
        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            var sel = _all.Where(r => r.IsChecked).ToList();
            if (sel.Count == 0) return;
            BtnConfirm.IsEnabled = false;
            BtnConfirm.Content = "正在提取...";
            try
            {
                var lines = new List<DeliveryPickLine>();
                foreach (var row in sel)
                {
                    // Orders are fetched one after another. A failure on any of them throws and
                    // aborts the whole extraction, and PickedLines stays empty because lines is
                    // only copied at the end.
                    var json = await ApiHelper.GetAsync($"/api/replenish/orders?id={row.Id}");
                    var dj = Newtonsoft.Json.Linq.JObject.Parse(json);
                    if (dj["success"]?.Value<bool>() != true || !(dj["items"] is Newtonsoft.Json.Linq.JArray items))
                        throw new InvalidOperationException($"补货单 {row.OrderNo} 明细加载失败");
                    foreach (var it in items)
                    {
                        // Quantity prefers remainQty, then quantity, then 0. An item with quantity
                        // 10, sentQty 4 and remainQty 6 is picked as 6, and one without remainQty
                        // is picked as 10. NeedQty and SentQty carry the raw figures.
                        lines.Add(new DeliveryPickLine
                        {
                            SourceNo = row.OrderNo,
                            SourceItemId = ApiHelper.SafeGetInt(it["id"]),
                            SourceType = "replenish",
                            ProductId = ApiHelper.SafeGetInt(it["productId"]),
                            ProductCode = it["productCode"]?.ToString() ?? "",
                            ProductName = it["productName"]?.ToString() ?? "",
                            Barcode = it["barcode"]?.ToString() ?? "",
                            CategoryName = it["category"]?.ToString() ?? "",
                            Unit = it["unit"]?.ToString() ?? "",
                            Quantity = (decimal)(it["remainQty"]?.Value<double?>() ?? it["quantity"]?.Value<double>() ?? 0),
                            NeedQty = (decimal)(it["quantity"]?.Value<double>() ?? 0),
                            SentQty = (decimal)(it["sentQty"]?.Value<double>() ?? 0)
                        });
                    }
                    // The order number is recorded even if all of its lines are filtered out
                    // below.
                    PickedOrderNos.Add(row.OrderNo);
                }
                // Lines without a product id, or with nothing left to send, are dropped.
                PickedLines.AddRange(lines.Where(l => l.ProductId > 0 && l.Quantity > 0));
                if (PickedLines.Count == 0)
                {
                    MessageBox.Show("选中的补货单没有可提取的商品明细", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BtnConfirm.Content = "提取到配送单";
                    UpdateConfirmState();
                    return;
                }
                // Setting DialogResult closes the dialog and returns true to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("提取失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // Restores the button caption and enabled state from the current ticks, so the
                // user can retry.
                BtnConfirm.Content = "提取到配送单";
                UpdateConfirmState();
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes with false; the picked lists stay as they are.
            DialogResult = false;
        }

        /// <summary>
        /// 应用主题
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
