/*
 * Three WPF screens for promotions and purchasing. Each one fetches JSON through ApiHelper and
 * turns the data array into row objects that a DataGrid binds to. The promotion list builds its
 * query from a status combo and a keyword box. It opens an edit form in a MainWindow tab, and that
 * form's completion callback closes the tab and reloads the list; its disable and delete buttons
 * send PUT or DELETE requests and then reload. The realtime view lists products in currently
 * active promotions. Purchase analysis plugs into QueryPageControlBase, adds store, supplier and
 * keyword filters to the base date range, and sums the per-product totals the server returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    // ============================================================
    // 促销单列表
    // ============================================================

    public partial class PromotionListControl : UserControl
    {
        /// <summary>
        /// One collection instance is bound once as ItemsSource. Each reload clears and refills it
        /// instead of replacing it, so the grid's binding stays intact.
        /// </summary>
        private ObservableCollection<PromotionRow> _rows = new ObservableCollection<PromotionRow>();

        public PromotionListControl()
        {
            InitializeComponent();
            DataGrid.ItemsSource = _rows;
            // Loading waits for Loaded rather than running in the constructor. Loaded can fire
            // again if the control is re-attached to a visual tree, and each time it does the list
            // is fetched again.
            Loaded += async (s, e) => await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // The status filter is the Tag of the selected ComboBoxItem. No selection or a
                // null Tag gives an empty string, and then no status parameter is sent.
                var status = (CbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
                var keyword = TxtKeyword.Text.Trim();
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(status)) parts.Add("status=" + status);
                // Only the keyword is URL-escaped. For example, status "active" and keyword "a b"
                // produce "/api/promotions?status=active&keyword=a%20b".
                if (!string.IsNullOrEmpty(keyword)) parts.Add("keyword=" + Uri.EscapeDataString(keyword));
                string url = "/api/promotions";
                if (parts.Count > 0) url += "?" + string.Join("&", parts);

                var resp = await ApiHelper.GetAsync(url);
                var jo = JObject.Parse(resp);
                var data = jo["data"] as JArray;
                // A response without a data array returns before Clear, so the previous rows and
                // summary stay on screen.
                if (data == null) return;

                _rows.Clear();
                foreach (var item in data)
                {
                    // Missing fields get display defaults: type "discount", discount rate 100, max
                    // times 1, a 00:00 to 23:59 time window, the all-members category label and
                    // status "active".
                    _rows.Add(new PromotionRow
                    {
                        Id = ApiHelper.SafeGetInt(item, "id", 0),
                        Name = item.Value<string>("name") ?? "",
                        PromoType = item.Value<string>("promoType") ?? "discount",
                        DiscountRate = item.Value<double?>("discountRate") ?? 100,
                        SpecialPrice = item.Value<double?>("specialPrice") ?? 0,
                        ThresholdQty = item.Value<double?>("thresholdQty") ?? 0,
                        ReduceAmount = item.Value<double?>("reduceAmount") ?? 0,
                        MaxTimes = item.Value<int?>("maxTimes") ?? 1,
                        PickCount = item.Value<double?>("pickCount") ?? 0,
                        PickPrice = item.Value<double?>("pickPrice") ?? 0,
                        StartDate = item.Value<string>("startDate") ?? "",
                        EndDate = item.Value<string>("endDate") ?? "",
                        StartTime = item.Value<string>("startTime") ?? "00:00",
                        EndTime = item.Value<string>("endTime") ?? "23:59",
                        Weekdays = item.Value<string>("weekdays") ?? "",
                        ItemCount = ApiHelper.SafeGetInt(item, "itemCount", 0),
                        MemberCategoryName = item.Value<string>("memberCategoryName") ?? "所有会员",
                        Status = item.Value<string>("status") ?? "active"
                    });
                }
                TxtSummary.Text = $"共 {_rows.Count} 张促销单";
            }
            catch (Exception ex)
            {
                // Errors from the request, parsing or row building go to the error report dialog,
                // which is owned by the containing window.
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e) => LoadDataAsync();

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            OpenEditTab(0);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag holds the promotion id. Convert.ToInt32 turns it into the
            // int that selects the promotion.
            int id = Convert.ToInt32((sender as Button).Tag);
            OpenEditTab(id);
        }

        /// <summary>
        /// An id of 0 means a new promotion. The tab key is derived from the id: id 12 gives
        /// "promo_edit_12" and 0 gives "promo_edit_new", so opening the same promotion again reuses
        /// the same key. Nothing happens if the control is not hosted in a MainWindow.
        /// </summary>
        private void OpenEditTab(int id)
        {
            var mainWin = Window.GetWindow(this) as Views.MainWindow;
            if (mainWin == null) return;

            string tabKey = id > 0 ? $"promo_edit_{id}" : "promo_edit_new";
            string title = id > 0 ? "编辑促销活动" : "新建促销活动";

            var editCtrl = new PromotionFormControl(id);
            editCtrl.OnEditDone += (success) =>
            {
                // On success the tab is marked saved, then closed, then the list reloads. When the
                // form reports false, the tab is closed without being marked and the list is left
                // as it is.
                if (success) mainWin.MarkTabSaved(tabKey);
                mainWin.CloseCustomTab(tabKey);
                if (success) LoadDataAsync();
            };
            mainWin.OpenCustomTab(tabKey, title, editCtrl, "promotion");
        }

        private async void BtnDisable_Click(object sender, RoutedEventArgs e)
        {
            int id = Convert.ToInt32((sender as Button).Tag);
            // Only an explicit Yes continues. Closing the box or choosing No returns without any
            // request.
            if (MessageBox.Show("确定要停用此促销单吗？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            try
            {
                // The PUT body carries only the status field, set to "disabled". The list is then
                // reloaded so the row shows its new status and loses its disable button.
                var payload = new JObject { ["status"] = "disabled" };
                await ApiHelper.PutAsync($"/api/promotions/{id}", payload.ToString());
                LoadDataAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("操作失败：" + ex.Message, "错误");
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            int id = Convert.ToInt32((sender as Button).Tag);
            if (MessageBox.Show("确定要删除此促销单吗？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            try
            {
                // After a successful DELETE the list is reloaded. A failure is reported in a plain
                // message box and the rows are not touched.
                await ApiHelper.DeleteAsync($"/api/promotions/{id}");
                LoadDataAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误");
            }
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>
        /// Row model for the promotion list. It holds the server values plus read-only properties
        /// that compute display text each time they are read. Rows are rebuilt on every reload, not
        /// updated in place.
        /// </summary>
        public class PromotionRow
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string PromoType { get; set; }
            public string PromoTypeName
            {
                get
                {
                    // Known type codes map to display names. An unknown code is shown as its raw
                    // value.
                    switch (PromoType)
                    {
                        case "discount": return "折扣";
                        case "price": return "特价";
                        case "full_reduction": return "满减";
                        case "optional": return "任选";
                        default: return PromoType;
                    }
                }
            }
            public string PromoValue
            {
                get
                {
                    // DiscountRate is printed as stored, so 85 gives "85折". A special price of 9.9
                    // gives "¥9.90". A full reduction with threshold 3 and amount 5.5 gives
                    // "满3减5.5". An optional promotion with price 10 for 3 items gives "10元3件".
                    if (PromoType == "discount") return $"{DiscountRate}折";
                    if (PromoType == "price") return $"¥{SpecialPrice:F2}";
                    if (PromoType == "full_reduction") return $"满{ThresholdQty:0.##}减{ReduceAmount:0.##}";
                    if (PromoType == "optional") return $"{PickPrice:0.##}元{PickCount:0.##}件";
                    return "";
                }
            }
            public string StartDate { get; set; }
            public string EndDate { get; set; }
            /// <summary>
            /// With the load defaults this reads "00:00 ~ 23:59".
            /// </summary>
            public string TimeRange { get { return StartTime + " ~ " + EndTime; } }
            public string Weekdays { get; set; }
            public int ItemCount { get; set; }
            public string MemberCategoryName { get; set; }
            public string Status { get; set; }
            public string StatusName
            {
                get
                {
                    // Any status other than active or expired, including disabled and unknown
                    // values, gets the stopped label.
                    switch (Status)
                    {
                        case "active": return "生效中";
                        case "expired": return "已过期";
                        default: return "已停用";
                    }
                }
            }
            /// <summary>
            /// Visible only for active rows, so a bound element such as the disable button
            /// collapses for expired or stopped promotions.
            /// </summary>
            public Visibility CanDisable { get { return Status == "active" ? Visibility.Visible : Visibility.Collapsed; } }

            public double DiscountRate { get; set; }
            public double SpecialPrice { get; set; }
            public double ThresholdQty { get; set; }
            public double ReduceAmount { get; set; }
            public int MaxTimes { get; set; }
            public double PickCount { get; set; }
            public double PickPrice { get; set; }
            public string StartTime { get; set; }
            public string EndTime { get; set; }
        }
    }

    // ============================================================
    // 实时促销商品
    // ============================================================

    public partial class PromotionRealtimeControl : UserControl
    {
        /// <summary>
        /// This is a different nested PromotionRow type from the list's. Each row here is one
        /// product inside an active promotion.
        /// </summary>
        private ObservableCollection<PromotionRow> _rows = new ObservableCollection<PromotionRow>();

        public PromotionRealtimeControl()
        {
            InitializeComponent();
            DataGrid.ItemsSource = _rows;
            Loaded += async (s, e) => await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // The timestamp is set before the request, so it updates even when the request
                // fails.
                TxtTime.Text = $"查询时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}";

                var resp = await ApiHelper.GetAsync("/api/promotions/active");
                var jo = JObject.Parse(resp);
                var data = jo["data"] as JArray;
                if (data == null) return;

                _rows.Clear();
                foreach (var item in data)
                {
                    _rows.Add(new PromotionRow
                    {
                        PromotionId = ApiHelper.SafeGetInt(item, "promotionId", 0),
                        PromotionName = item.Value<string>("promotionName") ?? "",
                        ProductName = item.Value<string>("productName") ?? "",
                        Barcode = item.Value<string>("barcode") ?? "",
                        PromoType = item.Value<string>("promoType") ?? "discount",
                        OriginalPrice = item.Value<double?>("originalPrice") ?? 0,
                        PromoPrice = item.Value<double?>("promoPrice") ?? 0,
                        DiscountRate = item.Value<double?>("discountRate") ?? 100,
                        MemberCategoryName = item.Value<string>("memberCategoryName") ?? "所有会员",
                        StartDate = item.Value<string>("startDate") ?? "",
                        EndDate = item.Value<string>("endDate") ?? "",
                        StartTime = item.Value<string>("startTime") ?? "",
                        EndTime = item.Value<string>("endTime") ?? "",
                        Weekdays = item.Value<string>("weekdays") ?? ""
                    });
                }

                // Promotions are counted by distinct PromotionId. For example, rows from
                // promotions 1, 1 and 2 give 2 promotions and 3 products.
                int promoCount = _rows.Select(r => r.PromotionId).Distinct().Count();
                TxtSummary.Text = $"当前有 {promoCount} 个促销活动，共 {_rows.Count} 个商品正在促销";
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadDataAsync();

        public void ApplyTheme(bool isDark) { }

        public class PromotionRow
        {
            public int PromotionId { get; set; }
            public string PromotionName { get; set; }
            public string ProductName { get; set; }
            public string Barcode { get; set; }
            public string PromoType { get; set; }
            public string PromoTypeName
            {
                get
                {
                    // Every type other than "discount" is labelled as special price.
                    if (PromoType == "discount") return "折扣";
                    return "特价";
                }
            }
            public double OriginalPrice { get; set; }
            public double PromoPrice { get; set; }
            public double DiscountRate { get; set; }
            public string DiscountText
            {
                get
                {
                    if (PromoType != "discount") return "-";
                    // DiscountRate is treated as a percentage and shown on a ten-point scale. 85
                    // becomes "8.5折", 90 becomes "9折" because "0.#" drops a zero decimal, and 100
                    // becomes "10折".
                    return (DiscountRate / 10).ToString("0.#") + "折";
                }
            }
            public string MemberCategoryName { get; set; }
            public string StartDate { get; set; }
            public string EndDate { get; set; }
            public string StartTime { get; set; }
            public string EndTime { get; set; }
            public string TimeRange { get { return StartTime + " ~ " + EndTime; } }
            public string Weekdays { get; set; }
            public string WeekdaysText
            {
                get
                {
                    // An empty value means every day. Otherwise it is a comma list of 1 to 7, with
                    // 7 mapped to Sunday.
                    if (string.IsNullOrEmpty(Weekdays)) return "每天";
                    var parts = Weekdays.Split(',');
                    // Exactly seven entries also count as every day. Entries are counted as split,
                    // not checked for duplicates.
                    if (parts.Length == 7) return "每天";
                    var names = new List<string>();
                    foreach (var p in parts)
                    {
                        // Entries are trimmed before matching, and anything outside 1 to 7 is
                        // skipped. For example, "1, 3,5" gives "周一/三/五".
                        switch (p.Trim())
                        {
                            case "1": names.Add("一"); break;
                            case "2": names.Add("二"); break;
                            case "3": names.Add("三"); break;
                            case "4": names.Add("四"); break;
                            case "5": names.Add("五"); break;
                            case "6": names.Add("六"); break;
                            case "7": names.Add("日"); break;
                        }
                    }
                    return "周" + string.Join("/", names);
                }
            }
        }
    }

    // ============================================================
    // 采购分析
    // ============================================================

    public class PurchaseAnalysisControl : QueryPageControlBase
    {
        private readonly ComboBox _cmbStore;
        private readonly TextBox _txtKeyword;
        /// <summary>
        /// The supplier picker is built directly with a fixed width and margins, while the store
        /// and keyword controls come from base-class factory helpers.
        /// </summary>
        private readonly SupplierPickerBox _pickerSupplier = new SupplierPickerBox
        {
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };

        public PurchaseAnalysisControl() : base("采购分析")
        {
            _cmbStore = MakeStoreCombo(includeAll: true);
            _txtKeyword = MakeKeywordBox("商品名称 / 条码 / 编码 / 助记码", 150);

            // Each filter is added to the base's FilterSlot as a label followed by its control, in
            // display order.
            FilterSlot.Children.Add(MakeLabel("门店:"));
            FilterSlot.Children.Add(_cmbStore);
            FilterSlot.Children.Add(MakeLabel("供应商:"));
            FilterSlot.Children.Add(_pickerSupplier);
            FilterSlot.Children.Add(MakeLabel("商品:"));
            FilterSlot.Children.Add(_txtKeyword);

            // Choosing a supplier re-queries at once. Store and keyword changes are not wired to
            // Query here.
            _pickerSupplier.SelectionChanged += (s, e) => Query();

            // The binding paths match PurchaseAnalysisRow properties. The numeric columns bind to
            // its preformatted Text properties, not to the raw numbers.
            GridData.Columns.Add(MakeColumn("商品名称", "ProductName", 200, false));
            GridData.Columns.Add(MakeColumn("条码",     "Barcode",     120, false));
            GridData.Columns.Add(MakeColumn("类别",     "CategoryName",100, false));
            GridData.Columns.Add(MakeColumn("品牌",     "BrandName",   90,  false));
            GridData.Columns.Add(MakeColumn("单位",     "Unit",        60,  false));
            GridData.Columns.Add(MakeColumn("采购单数", "OrderCountText", 80));
            GridData.Columns.Add(MakeColumn("数量",     "TotalQuantityText", 90));
            GridData.Columns.Add(MakeColumn("金额",     "TotalAmountText",  100));
            GridData.Columns.Add(MakeColumn("均价",     "AvgPriceText",   90));

            // Started from the constructor without awaiting, so suppliers fill in later while the
            // page is already usable.
            LoadSuppliers();
        }

        private async void LoadSuppliers()
        {
            // BuyOrderControl.ReadNames turns the supplier response into the picker's items. Any
            // failure is swallowed and leaves the picker without items.
            try { _pickerSupplier.ItemsSource = BuyOrderControl.ReadNames(await ApiHelper.GetAsync("/api/suppliers")); } catch { }
        }

        /// <summary>
        /// The query starts from the base's date parameters and adds the filters. A store id of 0
        /// (the all-stores entry) and a supplier id of 0 are left out. For example, store 3, no
        /// supplier and keyword "milk" give
        /// "?startDate=…&amp;endDate=…&amp;storeId=3&amp;keyword=milk".
        /// </summary>
        protected override async Task FetchAsync()
        {
            try
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(StartDateParam)) parts.Add("startDate=" + StartDateParam);
                if (!string.IsNullOrEmpty(EndDateParam))   parts.Add("endDate=" + EndDateParam);
                int storeId = SelectedIdOf(_cmbStore);
                if (storeId > 0) parts.Add("storeId=" + storeId);
                int supplierId = _pickerSupplier.SelectedId;
                if (supplierId > 0) parts.Add("supplierId=" + supplierId);
                var kw = _txtKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(kw)) parts.Add("keyword=" + Uri.EscapeDataString(kw));

                var resp = await ApiHelper.GetAsync("/api/reports/purchase/analysis" + (parts.Count > 0 ? "?" + string.Join("&", parts) : ""));
                var rows = new List<PurchaseAnalysisRow>();
                var jo = JObject.Parse(resp);
                // When success is false or data is missing, rows stays empty. SetRows still runs,
                // so the grid is cleared and the summary shows zeros.
                if (jo.Value<bool>("success"))
                {
                    var data = jo["data"] as JArray;
                    if (data != null)
                    {
                        // Each element of the array is cast to JObject. Missing numbers become 0
                        // and missing text becomes an empty string.
                        foreach (JObject row in data)
                        {
                            rows.Add(new PurchaseAnalysisRow
                            {
                                ProductName    = row.Value<string>("productName") ?? "",
                                Barcode        = row.Value<string>("barcode") ?? "",
                                CategoryName   = row.Value<string>("categoryName") ?? "",
                                BrandName      = row.Value<string>("brandName") ?? "",
                                Unit           = row.Value<string>("unit") ?? "",
                                OrderCount     = row.Value<int?>("orderCount") ?? 0,
                                TotalQuantity  = row.Value<double?>("totalQuantity") ?? 0,
                                TotalAmount    = row.Value<double?>("totalAmount") ?? 0,
                                AvgPrice       = row.Value<double?>("avgPrice") ?? 0
                            });
                        }
                    }
                }
                SetRows(rows);
                // The totals are summed on the client from the returned rows. For example,
                // quantities 1.5 and 2 show "3.50", and order counts 2 and 3 show 5.
                LblSummary.Text = string.Format("共 {0} 个商品　数量 {1:N2}　金额 ¥{2:N2}　单数 {3}",
                    rows.Count, rows.Sum(x => x.TotalQuantity), rows.Sum(x => x.TotalAmount), rows.Sum(x => x.OrderCount));
            }
            catch (Exception ex)
            {
                TalraNix.Client.WPF.Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：采购分析", ex);
            }
        }
    }

    /// <summary>采购分析行（每个商品聚合）</summary>
    public class PurchaseAnalysisRow
    {
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string CategoryName { get; set; }
        public string BrandName { get; set; }
        public string Unit { get; set; }
        public int OrderCount { get; set; }
        public double TotalQuantity { get; set; }
        public double TotalAmount { get; set; }
        public double AvgPrice { get; set; }
        /// <summary>
        /// The Text properties format with N2 in the current culture. For example, 1234.5 gives
        /// "1,234.50" under a culture that uses comma grouping, while OrderCount is shown as a
        /// plain integer.
        /// </summary>
        public string OrderCountText { get { return OrderCount.ToString(); } }
        public string TotalQuantityText { get { return TotalQuantity.ToString("N2"); } }
        public string TotalAmountText { get { return TotalAmount.ToString("N2"); } }
        public string AvgPriceText { get { return AvgPrice.ToString("N2"); } }
    }
}
