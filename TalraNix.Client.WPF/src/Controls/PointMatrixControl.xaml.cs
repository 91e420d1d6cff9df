/*
 * Lets the user look up per-product point settings and edit them one cell at a time. On each
 * Loaded, LoadFiltersAsync rebuilds the store and member-category dropdowns from the API.
 * Search_Click sends the keyword and any chosen filters, turns the reply's rows into MatrixRow
 * objects held in _rows, and binds them to the grid. Selecting a row copies its earn and use
 * values into two text boxes. Save_Click parses those boxes with TryNum, PUTs one
 * product/category/store key, then writes the new numbers back onto the same row object.
 * Batch_Click opens a dialog and reruns the search when the dialog reports a save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品积分精控屏（一张表看和改）。
    /// </summary>
    public partial class PointMatrixControl : UserControl
    {
        /// <summary>
        /// Backs the grid. It is replaced with a new list on each successful search, and Save_Click
        /// edits rows in it in place.
        /// </summary>
        private List<MatrixRow> _rows = new List<MatrixRow>();

        public PointMatrixControl()
        {
            InitializeComponent();
            // Loaded can fire again when the control is shown again, so the filter lists are
            // rebuilt each time; the handler itself is registered once, here in the constructor.
            Loaded += async (s, e) => await LoadFiltersAsync();
        }

        private async System.Threading.Tasks.Task LoadFiltersAsync()
        {
            // 每次 Loaded（切回本标签）都会重填下拉，先清空，避免「全部」和门店/类别重复叠加。
            CmbStore.Items.Clear();
            CmbCategory.Items.Clear();
            // Id 0 is the no-filter choice: Search_Click leaves out storeId or memberCategoryId
            // when the selected Id is not above 0.
            CmbStore.Items.Add(new IdName(0, "全部"));
            CmbCategory.Items.Add(new IdName(0, "全部"));
            CmbStore.SelectedIndex = 0;
            CmbCategory.SelectedIndex = 0;

            try
            {
                // The store reply is read as an object whose data array lists the stores; a
                // missing or non-array data adds no stores.
                JObject storeDoc = JObject.Parse(await ApiHelper.GetAsync("/api/stores?scope=view", 10000));
                JArray stores = storeDoc["data"] as JArray;
                if (stores != null)
                {
                    foreach (JToken s in stores)
                    {
                        CmbStore.Items.Add(new IdName(s["id"] != null ? s["id"].Value<int>() : 0,
                            s["name"] != null ? s["name"].ToString() : ""));
                    }
                }

                // Categories may come back as a bare array or as an object with a data array. Both
                // are accepted, and any other shape leaves only the Id 0 entry.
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
            catch (Exception ex)
            {
                // Errors show in the hint line instead of a dialog; entries added before the
                // failure stay in the lists.
                TxtHint.Text = ex.Message;
            }
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            string keyword = (TxtKeyword.Text ?? "").Trim();
            if (keyword.Length == 0)
            {
                MessageBox.Show("先填商品名称、条码或编码", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A null or non-IdName selection counts as Id 0, so no filter. Example: keyword "abc",
            // store 3 and category 0 give /api/product-point-matrix?keyword=abc&storeId=3.
            int storeId = CmbStore.SelectedItem is IdName s ? s.Id : 0;
            int catId = CmbCategory.SelectedItem is IdName c ? c.Id : 0;

            try
            {
                string url = "/api/product-point-matrix?keyword=" + Uri.EscapeDataString(keyword);
                if (storeId > 0) { url = url + "&storeId=" + storeId; }
                if (catId > 0) { url = url + "&memberCategoryId=" + catId; }

                JObject doc = JObject.Parse(await ApiHelper.GetAsync(url, 60000));
                // A missing success field counts as failure; the grid and _rows then keep the
                // previous results.
                if (doc["success"] == null || !doc["success"].Value<bool>())
                {
                    MessageBox.Show(doc["error"] != null ? doc["error"].ToString() : "查询失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _rows = new List<MatrixRow>();
                JArray rows = doc["rows"] as JArray;
                if (rows != null)
                {
                    foreach (JToken row in rows)
                    {
                        _rows.Add(MatrixRow.From(row));
                    }
                }

                // Clearing ItemsSource first makes the grid drop its old view before binding the
                // new list.
                Grid.ItemsSource = null;
                Grid.ItemsSource = _rows;
                // When the reply flags truncated, a fixed message replaces the row count. TxtState
                // is cleared so an old save message does not linger over new results.
                TxtHint.Text = (doc["truncated"] != null && doc["truncated"].Value<bool>() ? "只显示前 300 行" : _rows.Count + " 行");
                TxtState.Text = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Batch_Click(object sender, RoutedEventArgs e)
        {
            // Owner ties the dialog to this control's window. ShowDialog returns null or false
            // when the dialog is closed without a save.
            PointMatrixBatchWindow w = new PointMatrixBatchWindow { Owner = Window.GetWindow(this) };
            bool saved = w.ShowDialog() == true;
            // 改完之后刷一次当前筛选，画面就是最新的
            if (saved && !string.IsNullOrWhiteSpace(TxtKeyword.Text))
            {
                // Calling the click handler directly reuses its keyword check, filters and error
                // handling. The blank-keyword guard above avoids its prompt when no search has
                // been made.
                Search_Click(sender, e);
            }
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MatrixRow row = Grid.SelectedItem as MatrixRow;
            if (row == null)
            {
                TxtPick.Text = "先选中一行";
                return;
            }

            // Save_Click reads these boxes, not the row, so whatever is typed here after selecting
            // is what gets sent.
            TxtPick.Text = row.ProductName + " / " + row.StoreName + " / " + row.CategoryName;
            TxtEarn.Text = row.EarnText;
            TxtUse.Text = row.UseText;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            MatrixRow row = Grid.SelectedItem as MatrixRow;
            if (row == null)
            {
                MessageBox.Show("先选中一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            double earn;
            double use;
            // Both boxes must parse; an empty box counts as 0 through TryNum.
            if (!TryNum(TxtEarn.Text, out earn) || !TryNum(TxtUse.Text, out use))
            {
                MessageBox.Show("得积分、用积分要是数字", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                JObject body = new JObject();
                // 只打这一格的键
                body["productId"] = row.ProductId;
                body["memberCategoryId"] = row.MemberCategoryId;
                body["storeId"] = row.StoreId;
                // Values go into the body as JSON numbers, whatever culture was used to parse
                // them.
                body["earnPoints"] = earn;
                body["usePoints"] = use;
                // Falls back from display name to username, then to an empty string.
                body["operatorName"] = (CurrentSession.DisplayName ?? CurrentSession.Username ?? "");

                JObject doc = JObject.Parse(await ApiHelper.PutAsync("/api/product-point-matrix", body));
                if (doc["success"] == null || !doc["success"].Value<bool>())
                {
                    MessageBox.Show(doc["error"] != null ? doc["error"].ToString() : "保存失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 改到行上，表就是最新的
                row.Earn = earn;
                row.Use = use;
                // MatrixRow raises no change notifications, so the grid must be refreshed before
                // it shows the new Earn and Use.
                Grid.Items.Refresh();
                string number = doc["documentNo"] != null ? doc["documentNo"].ToString() : "";
                // A successful reply with an empty or missing documentNo is shown as "no change";
                // otherwise the document number is shown.
                TxtState.Text = string.IsNullOrEmpty(number) ? "数值没有变化" : ("已保存，单据 " + number);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Empty or whitespace input yields 0 and true. The current culture is tried first and the
        /// invariant culture only if that fails. The first try uses NumberStyles.Float, so a dot is
        /// never read as a group separator ("1.5" is not 15); the fallback also accepts group
        /// separators and currency symbols.
        /// </summary>
        private static bool TryNum(string text, out double value)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) { value = 0; return true; }
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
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
        /// One grid row: the three ids form the key Save_Click sends, the names are for display,
        /// and Earn and Use are the editable values.
        /// </summary>
        private class MatrixRow
        {
            public int ProductId { get; set; }
            public int MemberCategoryId { get; set; }
            public int StoreId { get; set; }
            public string ProductName { get; set; }
            public string Barcode { get; set; }
            public string StoreName { get; set; }
            public string CategoryName { get; set; }
            public double Earn { get; set; }
            public double Use { get; set; }

            /// <summary>
            /// Formats with the current culture, the same culture TryNum tries first, so text shown
            /// in the boxes parses back. With a comma-decimal culture, 1.5 shows as "1,5" and reads
            /// back as 1.5.
            /// </summary>
            public string EarnText { get { return Earn.ToString(CultureInfo.CurrentCulture); } }
            public string UseText { get { return Use.ToString(CultureInfo.CurrentCulture); } }

            /// <summary>
            /// Missing fields and null points become 0 or an empty string. A value that cannot convert
            /// throws, and Search_Click's catch reports it.
            /// </summary>
            public static MatrixRow From(JToken item)
            {
                return new MatrixRow
                {
                    ProductId = item["productId"] != null ? item["productId"].Value<int>() : 0,
                    MemberCategoryId = item["memberCategoryId"] != null ? item["memberCategoryId"].Value<int>() : 0,
                    StoreId = item["storeId"] != null ? item["storeId"].Value<int>() : 0,
                    ProductName = item["productName"] != null ? item["productName"].ToString() : "",
                    Barcode = item["barcode"] != null ? item["barcode"].ToString() : "",
                    StoreName = item["storeName"] != null ? item["storeName"].ToString() : "",
                    CategoryName = item["categoryName"] != null ? item["categoryName"].ToString() : "",
                    Earn = item["earnPoints"] != null && item["earnPoints"].Type != JTokenType.Null ? item["earnPoints"].Value<double>() : 0,
                    Use = item["usePoints"] != null && item["usePoints"].Type != JTokenType.Null ? item["usePoints"].Value<double>() : 0
                };
            }
        }
    }
}
