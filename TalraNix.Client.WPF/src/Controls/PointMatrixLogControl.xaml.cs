/*
 * Shows the history of point matrix edits, with filters and client-side paging. On Loaded the
 * control defaults both dates to today if unset, creates its pager once, refills the store and
 * category dropdowns, and runs a search. SearchAsync builds the query from the keyword, filters
 * and dates, turns each reply row into a LogRow of display strings, and stores the whole list in
 * _rows. The pager then slices _rows into pages for the grid. Errors from loading or searching
 * surface in a message box from the Loaded handler or from Search_Click.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 积分矩阵操作记录。
    /// </summary>
    public partial class PointMatrixLogControl : UserControl
    {
        /// <summary>
        /// Holds every row of the last successful search; the grid only ever shows one page sliced
        /// from it.
        /// </summary>
        private List<LogRow> _rows = new List<LogRow>();
        /// <summary>
        /// Created on the first Loaded and then kept, so later Loaded events do not add a second
        /// pager.
        /// </summary>
        private PagerBar _pager;

        public PointMatrixLogControl()
        {
            InitializeComponent();
            Loaded += async (s, e) =>
            {
                try
                {
                    // Only unset dates get the default, so dates picked earlier survive a return
                    // to this control.
                    if (!DpFrom.SelectedDate.HasValue) DpFrom.SelectedDate = DateTime.Today;
                    if (!DpTo.SelectedDate.HasValue) DpTo.SelectedDate = DateTime.Today;
                    if (_pager == null)
                    {
                        _pager = PagerBar.PlaceUnder(Grid);
                        // The count lambda and the page loader read _rows when called, so they see
                        // whatever list SearchAsync assigns later. Pages are 1-based: page 2 with
                        // size 50 skips 50 rows and shows the next 50.
                        _pager.Attach(() => _rows.Count, (page, size) =>
                            Grid.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList());
                    }
                    // Filters load first because SearchAsync reads the selected store and
                    // category; after the rebuild both are back on the Id 0 entry.
                    await LoadFiltersAsync();
                    await SearchAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
        }

        private async System.Threading.Tasks.Task LoadFiltersAsync()
        {
            // 每次 Loaded（切回本标签）都会重填下拉，先清空，避免「全部」和门店/类别重复叠加。
            CmbStore.Items.Clear();
            CmbCategory.Items.Clear();
            CmbStore.Items.Add(new IdName(0, "全部"));
            CmbCategory.Items.Add(new IdName(0, "全部"));
            CmbStore.SelectedIndex = 0;
            CmbCategory.SelectedIndex = 0;

            // Stores pass through StorePermissionHelper.ParseAndFilter before being listed.
            // Nothing here is caught locally, so a failure reaches the Loaded handler's catch and
            // the search is skipped.
            foreach (JToken s in StorePermissionHelper.ParseAndFilter(await ApiHelper.GetAsync("/api/stores?scope=view", 10000), "all", false))
            {
                CmbStore.Items.Add(new IdName(s["id"] != null ? s["id"].Value<int>() : 0,
                    s["name"] != null ? s["name"].ToString() : ""));
            }

            // Accepts a bare array or an object carrying a data array; any other shape leaves only
            // the Id 0 entry.
            JToken catDoc = JToken.Parse(await ApiHelper.GetAsync("/api/member-categories", 10000));
            JArray cats = catDoc as JArray;
            JObject catObj = catDoc as JObject;
            if (cats == null && catObj != null)
            {
                JArray data = catObj["data"] as JArray;
                if (data != null) { cats = data; }
            }

            if (cats != null)
            {
                foreach (JToken c in cats)
                {
                    CmbCategory.Items.Add(new IdName(c["id"] != null ? c["id"].Value<int>() : 0,
                        c["name"] != null ? c["name"].ToString() : ""));
                }
            }
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Search errors are caught here; SearchAsync itself only handles a reply that
                // reports failure.
                await SearchAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async System.Threading.Tasks.Task SearchAsync()
        {
            int storeId = CmbStore.SelectedItem is IdName s ? s.Id : 0;
            int catId = CmbCategory.SelectedItem is IdName c ? c.Id : 0;

            // The keyword is always sent, trimmed and URL-escaped, even when empty. Store and
            // category are added only for Ids above 0.
            string url = "/api/point-matrix-log?keyword=" + Uri.EscapeDataString((TxtKeyword.Text ?? "").Trim());
            if (storeId > 0) { url = url + "&storeId=" + storeId; }
            if (catId > 0) { url = url + "&memberCategoryId=" + catId; }
            // Dates are sent in yyyy-MM-dd form, with zero-padded month and day.
            if (DpFrom.SelectedDate.HasValue) { url = url + "&dateFrom=" + DpFrom.SelectedDate.Value.ToString("yyyy-MM-dd"); }
            if (DpTo.SelectedDate.HasValue) { url = url + "&dateTo=" + DpTo.SelectedDate.Value.ToString("yyyy-MM-dd"); }

            JObject doc = JObject.Parse(await ApiHelper.GetAsync(url, 60000));
            // On a failed reply, _rows and the page on screen are left unchanged.
            if (doc["success"] == null || !doc["success"].Value<bool>())
            {
                MessageBox.Show(doc["error"] != null ? doc["error"].ToString() : "查询失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            List<LogRow> rows = new List<LogRow>();
            JArray arr = doc["rows"] as JArray;
            if (arr != null)
            {
                foreach (JToken item in arr)
                {
                    rows.Add(new LogRow
                    {
                        DocumentNo = item["documentNo"] != null ? item["documentNo"].ToString() : "",
                        CreatedAt = item["createdAt"] != null ? item["createdAt"].ToString() : "",
                        OperatorName = item["operatorName"] != null ? item["operatorName"].ToString() : "",
                        ProductName = item["productName"] != null ? item["productName"].ToString() : "",
                        StoreName = item["storeName"] != null ? item["storeName"].ToString() : "",
                        CategoryName = item["categoryName"] != null ? item["categoryName"].ToString() : "",
                        OldEarn = Format(item["oldEarn"]),
                        NewEarn = Format(item["newEarn"]),
                        OldUse = Format(item["oldUse"]),
                        NewUse = Format(item["newUse"])
                    });
                }
            }

            // The new list is assigned only after every row is built, so a value Format cannot
            // convert leaves the previous results in place.
            _rows = rows;
            if (_pager != null)
            {
                // Reset and Refresh run after _rows is swapped, so the pager works from the new
                // count.
                _pager.Reset();
                _pager.Refresh();
            }
        }

        private static string Format(JToken token)
        {
            // A missing or null value shows as an empty cell rather than 0.
            if (token == null || token.Type == JTokenType.Null) { return ""; }
            return token.Value<double>().ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// ToString returns Name, which the combo boxes display for each item.
        /// </summary>
        private class IdName
        {
            public IdName(int id, string name) { Id = id; Name = name; }
            public int Id { get; private set; }
            public string Name { get; private set; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Every field is a preformatted string, so the grid shows values exactly as SearchAsync
        /// built them.
        /// </summary>
        private class LogRow
        {
            public string DocumentNo { get; set; }
            public string CreatedAt { get; set; }
            public string OperatorName { get; set; }
            public string ProductName { get; set; }
            public string StoreName { get; set; }
            public string CategoryName { get; set; }
            public string OldEarn { get; set; }
            public string NewEarn { get; set; }
            public string OldUse { get; set; }
            public string NewUse { get; set; }
        }
    }
}
