/*
 * Shows a date-filtered list of member purchase lines fetched from the server, with store,
 * category, brand and member filters, paging, a total and CSV export. On load, the filter combo
 * boxes are filled first, then the list is queried using their selections. LoadDataAsync builds
 * the query string from the current filter values and refills the shared _rows collection. The
 * pager slices that same collection for display, and export writes all of it, not just the visible
 * page. The reset and quick-date buttons only change the filters, so the search button must be
 * clicked to reload.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberConsumptionDetailControl : UserControl
    {
        /// <summary>
        /// Holds every row from the last successful query. The grid usually shows only a page-sized
        /// slice of it, while the summary and the export use the whole collection.
        /// </summary>
        private ObservableCollection<DetailRow> _rows = new ObservableCollection<DetailRow>();

        public MemberConsumptionDetailControl()
        {
            InitializeComponent();
            DataGrid.ItemsSource = _rows;

            // 绑定分页器
            Pager.Attach(
                () => _rows.Count,
                (page, size) =>
                {
                    // Pages are counted from 1, so page 3 with size 20 skips 40 rows and shows
                    // rows 41 to 60. The grid gets a new list each time, so it does not follow
                    // later changes to _rows until the pager redraws.
                    DataGrid.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList();
                });

            Loaded += MemberConsumptionDetailControl_Loaded;

            // 默认今日
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
        }

        private async void MemberConsumptionDetailControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Filters are loaded first so each combo box already has index 0 selected when
            // LoadDataAsync reads it. Loaded can fire again if the control is re-added to the
            // visual tree, which repeats both steps and resets the filters.
            await LoadFilterDataAsync();
            await LoadDataAsync();
        }

        private async Task LoadFilterDataAsync()
        {
            try
            {
                // 门店
                var storeJson = await ApiHelper.GetAsync("/api/stores?scope=view");
                // The store list is only rebuilt when the response has a data array. The entries
                // come from StorePermissionHelper.ParseAndFilter with the "view" scope, not
                // directly from that array.
                if (JObject.Parse(storeJson)["data"] is JArray)
                {
                    CbStore.Items.Clear();
                    // The leading "all" entry has Id 0, which LoadDataAsync treats as "no filter".
                    CbStore.Items.Add(new { Id = 0, Name = "全部门店" });
                    foreach (var s in StorePermissionHelper.ParseAndFilter(storeJson, "view")) CbStore.Items.Add(new { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                    CbStore.SelectedIndex = 0;

                    // The box is enabled only when there are at least two real stores besides the
                    // "all" entry. With a single store, the user cannot change the selection.
                    CbStore.IsEnabled = CbStore.Items.Count > 2;
                }

                // 分类
                var catJson = await ApiHelper.GetAsync("/api/categories");
                var catArr = JObject.Parse(catJson)["data"] as JArray;
                if (catArr != null)
                {
                    CbCategory.Items.Clear();
                    CbCategory.Items.Add(new { Id = 0, Name = "全部分类" });
                    foreach (var c in catArr) CbCategory.Items.Add(new { Id = ApiHelper.SafeGetInt(c, "id"), Name = c.Value<string>("name") ?? "" });
                    CbCategory.SelectedIndex = 0;
                }

                // 品牌
                var brandJson = await ApiHelper.GetAsync("/api/brands");
                var brandArr = JObject.Parse(brandJson)["data"] as JArray;
                if (brandArr != null)
                {
                    CbBrand.Items.Clear();
                    CbBrand.Items.Add(new { Id = 0, Name = "全部品牌" });
                    foreach (var b in brandArr) CbBrand.Items.Add(new { Id = ApiHelper.SafeGetInt(b, "id"), Name = b.Value<string>("name") ?? "" });
                    CbBrand.SelectedIndex = 0;
                }
            }
            catch { }
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // Dates go to the server as yyyy-MM-dd. An empty picker adds no date parameter at
                // all.
                string startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                string endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                // 构建查询参数
                var queryParts = new List<string>();
                if (!string.IsNullOrEmpty(startDate)) queryParts.Add($"startDate={startDate}");
                if (!string.IsNullOrEmpty(endDate)) queryParts.Add($"endDate={endDate}");

                int sid = 0;
                var storeObj = CbStore.SelectedItem;
                if (storeObj != null)
                {
                    // The combo items are anonymous objects, so Id is read through reflection. A
                    // selected Id of 0 (the "all" entry) leaves storeId out of the query.
                    var pi = storeObj.GetType().GetProperty("Id");
                    if (pi != null) sid = (int)pi.GetValue(storeObj);
                }
                if (sid > 0) queryParts.Add($"storeId={sid}");

                int cid = 0;
                var catObj = CbCategory.SelectedItem;
                if (catObj != null)
                {
                    var pi = catObj.GetType().GetProperty("Id");
                    if (pi != null) cid = (int)pi.GetValue(catObj);
                }
                if (cid > 0) queryParts.Add($"categoryId={cid}");

                int brId = 0;
                var brObj = CbBrand.SelectedItem;
                if (brObj != null)
                {
                    var pi = brObj.GetType().GetProperty("Id");
                    if (pi != null) brId = (int)pi.GetValue(brObj);
                }
                if (brId > 0) queryParts.Add($"brandId={brId}");

                // 会员筛选
                if (MfbMember.SelectedMemberId > 0)
                    queryParts.Add($"memberId={MfbMember.SelectedMemberId}");
                else
                {
                    // A chosen member id takes precedence, and the typed keyword is sent only when
                    // no member is selected. The keyword is URL-escaped because it is free text,
                    // whereas the other values are dates or integers.
                    string keyword = MfbMember.KeywordText;
                    if (!string.IsNullOrEmpty(keyword))
                        queryParts.Add("memberKeyword=" + Uri.EscapeDataString(keyword));
                }

                string url = "/api/member-consumption-detail";
                if (queryParts.Count > 0) url += "?" + string.Join("&", queryParts);

                string json = await ApiHelper.GetAsync(url);
                var data = JObject.Parse(json)["data"] as JArray;
                // A response without a data array returns here, leaving the previous rows and
                // summary on screen.
                if (data == null) return;

                _rows.Clear();
                double total = 0;
                foreach (var d in data)
                {
                    var row = new DetailRow
                    {
                        Id = ApiHelper.SafeGetInt(d, "id"),
                        OrderNo = d.Value<string>("orderNo") ?? "",
                        MemberName = d.Value<string>("memberName") ?? "",
                        ProductName = d.Value<string>("productName") ?? "",
                        BrandName = d.Value<string>("brandName") ?? "",
                        Quantity = d.Value<double?>("quantity") ?? 0,
                        Price = d.Value<double?>("price") ?? 0,
                        Subtotal = d.Value<double?>("subtotal") ?? 0,
                        CreatedAt = d.Value<string>("createdAt") ?? ""
                    };
                    _rows.Add(row);
                    // The total adds up the server's subtotal field rather than multiplying
                    // quantity by price.
                    total += row.Subtotal;
                }

                TxtSummary.Text = $"共 {_rows.Count} 条  |  总小计: ¥{total:0.00}";
                // Refresh is called after _rows is filled so the pager picks up the new count and
                // shows the first slice.
                Pager.Refresh();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        /// <summary>
        /// The pager is reset before reloading so a new result set starts on the first page.
        /// </summary>
        private void BtnSearch_Click(object sender, RoutedEventArgs e) { Pager.Reset(); LoadDataAsync(); }

        /// <summary>
        /// Puts every filter back to today and "all" without reloading the list.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            CbStore.SelectedIndex = 0;
            CbCategory.SelectedIndex = 0;
            CbBrand.SelectedIndex = 0;
            MfbMember.Clear();
        }

        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            QuickDateHelper.Highlight(sender);
            var btn = sender as Button;
            if (btn == null) return;
            // The button Tag chooses the range. "0" means today only and "-1" means yesterday
            // only. "-6" covers seven days ending today, so the 15th gives the 9th to the 15th.
            // "month" runs from the 1st to today. Any other tag leaves the dates unchanged.
            string offset = btn.Tag?.ToString() ?? "";
            var today = DateTime.Today;
            if (offset == "0") { DpStart.SelectedDate = today; DpEnd.SelectedDate = today; }
            else if (offset == "-1") { DpStart.SelectedDate = today.AddDays(-1); DpEnd.SelectedDate = today.AddDays(-1); }
            else if (offset == "-6") { DpStart.SelectedDate = today.AddDays(-6); DpEnd.SelectedDate = today; }
            else if (offset == "month") { DpStart.SelectedDate = new DateTime(today.Year, today.Month, 1); DpEnd.SelectedDate = today; }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Export reads the full result set, so rows on other pages are included too.
            if (_rows.Count == 0) { MessageBox.Show("没有数据可导出", "提示"); return; }
            var dlg = new SaveFileDialog { Filter = "CSV文件|*.csv", FileName = $"会员消费明细_{DateTime.Now:yyyyMMdd}.csv" };
            if (dlg.ShowDialog() != true) return;

            var sb = new System.Text.StringBuilder();
            // The header line begins with a byte-order mark character.
            sb.AppendLine("\uFEFF订单号,会员,商品,品牌,数量,单价,小计,时间");
            // Text fields are passed through ListColumnSettings.Csv, while numbers are written
            // directly. Quantity uses its default format, and price and subtotal use two decimals.
            foreach (var r in _rows)
                sb.AppendLine($"{ListColumnSettings.Csv(r.OrderNo)},{ListColumnSettings.Csv(r.MemberName)},{ListColumnSettings.Csv(r.ProductName)},{ListColumnSettings.Csv(r.BrandName)},{r.Quantity},{r.Price:0.00},{r.Subtotal:0.00},{ListColumnSettings.Csv(r.CreatedAt)}");
            try
            {
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "导出失败", ex);
                // If writing fails, the method returns here so the success message is not shown.
                return;
            }
            MessageBox.Show("导出成功！", "提示");
        }

        public void ApplyTheme(bool isDark) { }

        /// <summary>
        /// A plain holder for one purchase line, filled in LoadDataAsync. Missing JSON values
        /// become empty strings or 0. CreatedAt is kept as the server's text rather than parsed.
        /// </summary>
        public class DetailRow
        {
            public int Id { get; set; }
            public string OrderNo { get; set; }
            public string MemberName { get; set; }
            public string ProductName { get; set; }
            public string BrandName { get; set; }
            public double Quantity { get; set; }
            public double Price { get; set; }
            public double Subtotal { get; set; }
            public string CreatedAt { get; set; }
        }
    }
}
