/*
 * Provides a window for creating, editing or viewing an inventory adjustment document, where each
 * product line pairs an AdjustmentItemLine with an AdjustmentRowControl. The list _items and the
 * SpRows panel are kept in parallel, so index i in one always refers to the row at index i in the
 * other, and every add, insert, move or delete updates both. Row controls call back into the
 * window through the host interfaces to search products, move focus, refresh the quantity total
 * and add or remove rows. The constructor sets up the read-only state and a blank row, then starts
 * an asynchronous load when an id is given. Saving collects only the lines that have a product and
 * sends a PUT for an existing document or a POST for a new one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class AdjustmentEditWindow : Window, IAdjustmentEditParent, IRowEditHost
    {
        /// <summary>
        /// Document id passed in by the caller; a value of zero or less means a new document, which
        /// decides both whether data is loaded and whether saving uses PUT or POST.
        /// </summary>
        private int _id;
        private bool _readOnly;
        /// <summary>
        /// Data behind each row, in the same order as SpRows.Children; the index-based lookups
        /// throughout depend on that order matching.
        /// </summary>
        private List<AdjustmentItemLine> _items = new List<AdjustmentItemLine>();

        public AdjustmentEditWindow(int id, bool readOnly = false)
        {
            InitializeComponent();
            // Keeps the window 60 pixels shorter than the primary screen so it stays on the screen
            // however many rows are added.
            MaxHeight = SystemParameters.PrimaryScreenHeight - 60;
            _id = id;
            _readOnly = readOnly;
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);

            if (_readOnly)
            {
                Title = "查看库存调整单";
                CmbDirection.IsEnabled = false;
                TxtRemark.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
            }

            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");

            // An editable window starts with one blank row to type into; LoadData later replaces
            // it when the server returns line items.
            if (!_readOnly) AddNewRow();
            // LoadData is async void, so the constructor returns before the server answers and the
            // window opens showing the defaults set above.
            if (id > 0) LoadData();

            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { DialogResult = false; Close(); }
            };
        }

        #region 行管理

        /// <summary>
        /// Appends a line (a new blank one when none is given) to both _items and the panel, in
        /// that order, so the two stay index-aligned.
        /// </summary>
        private AdjustmentRowControl AddNewRow(AdjustmentItemLine line = null)
        {
            if (line == null) line = new AdjustmentItemLine();
            _items.Add(line);

            var rowCtrl = new AdjustmentRowControl();
            rowCtrl.DocKey = "inventory_adjustment";
            rowCtrl.Bind(line, this);
            if (_readOnly) rowCtrl.SetReadOnly();
            SpRows.Children.Add(rowCtrl);
            rowCtrl.ApplyTheme(MainWindow.CurrentIsDarkMode);
            // Renumbers every line so LineNo stays 1-based and continuous after the append.
            RefreshLineNos();
            return rowCtrl;
        }

        private void RemoveRow(AdjustmentItemLine line)
        {
            // The row is found by its line object rather than by a stored index, because earlier
            // inserts and moves shift positions.
            var idx = _items.IndexOf(line);
            if (idx < 0) return;
            // At least one row must remain, so removing the only row is silently ignored.
            if (_items.Count <= 1) return;
            _items.RemoveAt(idx);
            SpRows.Children.RemoveAt(idx);
            RefreshLineNos();
            UpdateTotal();
            // Focus is moved after the removal has been processed, to the row that took the
            // removed row's place, or to the new last row when the last row was removed. For
            // example, removing index 2 of 3 rows leaves 2 rows, so Math.Min(2, 1) focuses index
            // 1.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var newIdx = Math.Min(idx, _items.Count - 1);
                if (newIdx >= 0 && newIdx < SpRows.Children.Count)
                    if (SpRows.Children[newIdx] is AdjustmentRowControl rc) rc.FocusBarcode();
            }));
        }

        private void RefreshLineNos()
        {
            for (int i = 0; i < _items.Count; i++)
                _items[i].LineNo = i + 1;
        }

        public void UpdateTotal()
        {
            // Only lines with a chosen product count toward the total, so blank or unresolved rows
            // add nothing even if they have a quantity.
            double total = _items.Where(i => i.ProductId > 0).Sum(i => i.Quantity);
            // The "0.####" format drops trailing zeros and keeps up to four decimals: 2 plus 3.5
            // shows as "5.5", and 1.23456 shows as "1.2346".
            TxtTotalQty.Text = total.ToString("0.####");
        }

        public void DeleteRow(AdjustmentRowControl rowCtrl)
        {
            // The position comes from the panel, not from _items, because the caller passes the
            // control; the bounds check keeps it usable as an index into _items.
            int idx = SpRows.Children.IndexOf(rowCtrl);
            if (idx < 0 || idx >= _items.Count) return;
            // Unlike RemoveRow, which ignores this case, a delete request from a row warns the
            // user that one row must remain.
            if (_items.Count <= 1) { MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            RemoveRow(_items[idx]);
        }

        /// <summary>
        /// Puts a blank line directly below the given row and moves focus to its barcode box; the
        /// insert goes into both lists at idx + 1 so they stay aligned.
        /// </summary>
        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            if (idx < 0 || idx >= _items.Count) return;

            var newLine = new AdjustmentItemLine();
            _items.Insert(idx + 1, newLine);
            var newRowCtrl = new AdjustmentRowControl();
            newRowCtrl.DocKey = "inventory_adjustment";
            newRowCtrl.Bind(newLine, this);
            SpRows.Children.Insert(idx + 1, newRowCtrl);
            RefreshLineNos();
            // Besides updating LineNo on the data, this also writes the numbers straight into each
            // row's line-number text.
            RefreshRowNoTexts();
            UpdateTotal();
            Dispatcher.BeginInvoke(new Action(() => newRowCtrl.FocusBarcode()));
        }

        /// <summary>
        /// An offset of -1 moves the row up one place and +1 moves it down; a target outside 0 to
        /// Count - 1 leaves everything unchanged.
        /// </summary>
        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            int newIdx = idx + offset;
            if (idx < 0 || newIdx < 0 || newIdx >= SpRows.Children.Count || idx >= _items.Count) return;
            // The line and its control are taken out and put back at the same indices, so both
            // lists are reordered the same way.
            var line = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(newIdx, line);
            SpRows.Children.RemoveAt(idx);
            SpRows.Children.Insert(newIdx, row);
            RefreshLineNos();
            RefreshRowNoTexts();
        }

        /// <summary>
        /// Finds each row's TxtLineNo text block by name and sets it to the row's 1-based position;
        /// rows without that element are skipped.
        /// </summary>
        private void RefreshRowNoTexts()
        {
            for (int i = 0; i < SpRows.Children.Count; i++)
                if (SpRows.Children[i] is AdjustmentRowControl rc)
                    if (rc.FindName("TxtLineNo") is TextBlock t) t.Text = (i + 1).ToString();
        }

        #endregion

        #region 加载数据

        private async void LoadData()
        {
            try
            {
                // Waits at most 10000 for the response; a timeout or parse error ends in the catch
                // block below.
                var json = await ApiHelper.GetAsync("/api/inventory/adjustments?id=" + _id, 10000);
                var root = JObject.Parse(json);
                // When the response does not report success, nothing is changed and no message is
                // shown.
                if (root["success"]?.Value<bool>() == true)
                {
                    var doc = root["data"] as JObject;
                    if (doc != null)
                    {
                        TxtDocNo.Text = doc["documentNo"]?.ToString() ?? "";
                        // The server value "out" selects the second direction entry; any other
                        // value, or a missing one, selects the first.
                        CmbDirection.SelectedIndex = doc["direction"]?.ToString() == "out" ? 1 : 0;
                        TxtRemark.Text = doc["remark"]?.ToString() ?? "";
                        var dt = doc["createdAt"]?.ToString();
                        // Only the first ten characters of createdAt are kept, which gives the
                        // yyyy-MM-dd part of an ISO-style timestamp; shorter values leave today's
                        // date in place.
                        if (!string.IsNullOrEmpty(dt) && dt.Length >= 10) TxtDate.Text = dt.Substring(0, 10);
                    }

                    var items = root["items"] as JArray;
                    if (items != null)
                    {
                        // The blank row the constructor added is removed here so the loaded lines
                        // start at row 1; both collections are cleared together to stay aligned.
                        SpRows.Children.Clear();
                        _items.Clear();
                        foreach (var item in items)
                        {
                            AddNewRow(new AdjustmentItemLine
                            {
                                ProductId = ApiHelper.SafeGetInt(item["productId"], 0),
                                ProductCode = item["productCode"]?.ToString() ?? "",
                                ProductName = item["productName"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                Unit = item["unit"]?.ToString() ?? "",
                                Quantity = ApiHelper.SafeGetDouble(item["quantity"], 0),
                                Remark = item["remark"]?.ToString() ?? ""
                            });
                        }
                        UpdateTotal();
                        // An editable document gets a trailing blank row after the loaded lines
                        // for entering the next product.
                        if (!_readOnly) AddNewRow();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(GetWindow(this), "加载失败", ex);
            }
        }

        #endregion

        #region 商品查询

        /// <summary>
        /// The row's page index starts at 0 while the API's starts at 1, so page + 1 is sent; the
        /// same page value is passed back to the row unchanged.
        /// </summary>
        public async void SearchProductsForRow(AdjustmentItemLine line, string keyword, int page)
        {
            try
            {
                string url = "/api/products?";
                if (!string.IsNullOrEmpty(keyword)) url += "keyword=" + Uri.EscapeDataString(keyword) + "&";
                url += "page=" + (page + 1) + "&" + SearchSettings.QuerySuffix("inventory_adjustment");
                var json = await ApiHelper.GetAsync(url, 10000);
                var root = JObject.Parse(json);
                int totalPages = root["totalPages"]?.Value<int?>() ?? 1;
                int total = root["total"]?.Value<int?>() ?? 0;

                // The row is looked up again after the await, because rows may have been moved or
                // deleted while the request was running.
                int idx = _items.IndexOf(line);
                if (idx < 0 || idx >= SpRows.Children.Count) return;
                var rowCtrl = SpRows.Children[idx] as AdjustmentRowControl;
                if (rowCtrl == null) return;
                // A response is dropped when the row's code box no longer holds the searched
                // keyword (trimmed, case-insensitive), so a slow reply to an earlier keystroke
                // cannot replace results for newer text.
                if (!string.Equals((rowCtrl.TxtCode?.Text ?? "").Trim(), (keyword ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return;

                var filtered = new List<ProductItem>();
                if (root["success"]?.Value<bool>() == true)
                {
                    var data = root["data"] as JArray;
                    if (data != null) foreach (var item in data)
                        filtered.Add(new ProductItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"], 0),
                            ProductCode = item["productCode"]?.ToString() ?? "",
                            Barcode = item["barcode"]?.ToString() ?? "",
                            Name = item["name"]?.ToString() ?? "",
                            CategoryName = item["categoryName"]?.ToString() ?? "",
                            Unit = item["unit"]?.ToString() ?? "",
                            UnitName = item["unitName"]?.ToString() ?? "",
                            MnemonicCode = item["mnemonicCode"]?.ToString() ?? "",
                            Spec = item["spec"]?.ToString() ?? ""
                        });
                }
                rowCtrl.SetProductPage(filtered, page, totalPages, total);
            }
            catch
            {
                int idx = _items.IndexOf(line);
                if (idx >= 0 && idx < SpRows.Children.Count)
                    if (SpRows.Children[idx] is AdjustmentRowControl rowCtrl)
                        rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0);
            }
        }

        /// <summary>
        /// Loads an unfiltered product page for a row whose code box is empty, using the same
        /// 0-to-1 page shift as SearchProductsForRow.
        /// </summary>
        public async void LoadDefaultProductsForRow(AdjustmentRowControl rowCtrl, int page)
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/products?page=" + (page + 1) + "&" + SearchSettings.QuerySuffix("inventory_adjustment"), 10000);
                var root = JObject.Parse(json);
                int totalPages = root["totalPages"]?.Value<int?>() ?? 1;
                int total = root["total"]?.Value<int?>() ?? 0;
                var filtered = new List<ProductItem>();
                if (root["success"]?.Value<bool>() == true)
                {
                    var data = root["data"] as JArray;
                    if (data != null) foreach (var item in data)
                        filtered.Add(new ProductItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"], 0),
                            ProductCode = item["productCode"]?.ToString() ?? "",
                            Barcode = item["barcode"]?.ToString() ?? "",
                            Name = item["name"]?.ToString() ?? "",
                            CategoryName = item["categoryName"]?.ToString() ?? "",
                            Unit = item["unit"]?.ToString() ?? "",
                            UnitName = item["unitName"]?.ToString() ?? "",
                            MnemonicCode = item["mnemonicCode"]?.ToString() ?? "",
                            Spec = item["spec"]?.ToString() ?? ""
                        });
                }
                // If the user typed something while the request was running, this default list
                // would be out of date, so it is dropped.
                if (!string.IsNullOrEmpty(rowCtrl.TxtCode?.Text?.Trim())) return;
                rowCtrl.SetProductPage(filtered, page, totalPages, total);
            }
            catch
            {
                rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0);
            }
        }

        #endregion

        #region 回车跳转

        /// <summary>
        /// Called when a row has been filled in; adds a blank row only when the filled line is the
        /// last one and has a product, so there is always an empty row at the end to type into.
        /// </summary>
        public void OnLineFilled(AdjustmentItemLine line)
        {
            UpdateTotal();
            if (!_readOnly && line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1)
                AddNewRow();
        }

        /// <summary>
        /// Enter in the quantity box moves focus to the remark box of the same row after the
        /// current input event is done.
        /// </summary>
        public void OnEnterFromQuantity(AdjustmentItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            if (SpRows.Children[idx] is AdjustmentRowControl rowCtrl)
                Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusRemark()));
        }

        /// <summary>
        /// Enter in the remark box moves focus to the next row's barcode box; on the last row
        /// nothing moves.
        /// </summary>
        public void OnEnterFromRemark(AdjustmentItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            int nextIdx = idx + 1;
            if (nextIdx < SpRows.Children.Count)
            {
                if (SpRows.Children[nextIdx] is AdjustmentRowControl nextRowCtrl)
                    Dispatcher.BeginInvoke(new Action(() => nextRowCtrl.FocusBarcode()));
            }
        }

        public void FocusQuantityOf(AdjustmentItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx >= 0 && idx < SpRows.Children.Count)
                if (SpRows.Children[idx] is AdjustmentRowControl rowCtrl)
                    Dispatcher.BeginInvoke(new Action(() => rowCtrl.FocusQuantity()));
        }

        #endregion

        #region 保存

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Clearing keyboard focus first makes a text box that is still being edited give up
            // its value before the rows are read.
            Keyboard.ClearFocus();
            foreach (var ch in SpRows.Children)
                if (ch is AdjustmentRowControl rowCtrl) rowCtrl.SyncToLine();
            var products = _items.Where(i => i.ProductId > 0).ToList();
            if (products.Count == 0) { MessageBox.Show("请添加商品明细"); return; }
            // The button stays disabled while the request runs so a second click cannot send the
            // document twice; finally enables it again on every path.
            BtnSave.IsEnabled = false;

            try
            {
                // Selection index 1 means "out"; any other selection, including none, is sent as
                // "in".
                string direction = CmbDirection.SelectedIndex == 1 ? "out" : "in";
                var items = new JArray();
                foreach (var l in products)
                    items.Add(new JObject
                    {
                        ["productId"] = l.ProductId,
                        ["productName"] = l.ProductName,
                        ["quantity"] = l.Quantity,
                        ["barcode"] = l.Barcode ?? "",
                        ["unit"] = l.Unit ?? "",
                        ["remark"] = l.Remark ?? "",
                        ["conversionRate"] = l.ConversionRate,
                        ["isPackage"] = l.IsPackage
                    });

                string resp;
                if (_id > 0)
                {
                    // An update sends the id but no document number or creator, so those keep the
                    // values stored on the server.
                    resp = await ApiHelper.PutAsync("/api/inventory/adjustments", JsonConvert.SerializeObject(new
                    {
                        id = _id, direction = direction,
                        remark = TxtRemark.Text, items = items
                    }));
                }
                else
                {
                    // A new document number is "ADJ" followed by the local time to the second, in
                    // yyyyMMddHHmmss format.
                    string docNo = "ADJ" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    resp = await ApiHelper.PostAsync("/api/inventory/adjustments", JsonConvert.SerializeObject(new
                    {
                        documentNo = docNo, direction = direction,
                        remark = TxtRemark.Text,
                        createdBy = CurrentSession.UserId, createdByName = CurrentSession.DisplayName,
                        storeId = CurrentSession.StoreId, storeName = CurrentSession.StoreName,
                        items = items
                    }));
                }

                var root = JObject.Parse(resp);
                if (root["success"]?.Value<bool>() == true)
                { DialogResult = true; Close(); }
                else MessageBox.Show("保存失败: " + (root["error"]?.ToString() ?? "未知错误"));
            }
            catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message); }
            finally { BtnSave.IsEnabled = true; }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        #endregion

        /// <summary>
        /// The body is empty, so the Loaded handler's call and theme calls from elsewhere leave
        /// this window unchanged.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// One row's data; each setter raises PropertyChanged every time it is assigned, even when the
    /// value is unchanged, so bound row controls refresh on every write.
    /// </summary>
    public class AdjustmentItemLine : INotifyPropertyChanged
    {
        private int _lineNo;
        public int LineNo
        {
            get => _lineNo;
            set { _lineNo = value; OnPropertyChanged(nameof(LineNo)); }
        }
        private int _productId;
        public int ProductId
        {
            get => _productId;
            set { _productId = value; OnPropertyChanged(nameof(ProductId)); }
        }
        private string _productCode = "";
        public string ProductCode
        {
            get => _productCode;
            set { _productCode = value; OnPropertyChanged(nameof(ProductCode)); }
        }
        private string _productName = "";
        public string ProductName
        {
            get => _productName;
            set { _productName = value; OnPropertyChanged(nameof(ProductName)); }
        }
        private string _barcode = "";
        public string Barcode
        {
            get => _barcode;
            set { _barcode = value; OnPropertyChanged(nameof(Barcode)); }
        }
        private string _categoryName = "";
        public string CategoryName
        {
            get => _categoryName;
            set { _categoryName = value; OnPropertyChanged(nameof(CategoryName)); }
        }
        private string _unit = "";
        public string Unit
        {
            get => _unit;
            set { _unit = value; OnPropertyChanged(nameof(Unit)); }
        }
        private double _quantity;
        public double Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(nameof(Quantity)); }
        }
        private string _remark = "";
        public string Remark
        {
            get => _remark;
            set { _remark = value; OnPropertyChanged(nameof(Remark)); }
        }
        private string _searchKey = "";
        public string SearchKey
        {
            get => _searchKey;
            set { _searchKey = value; OnPropertyChanged(nameof(SearchKey)); }
        }
        /// <summary>
        /// Defaults to 1 and is sent with each saved item together with IsPackage.
        /// </summary>
        private decimal _conversionRate = 1;
        public decimal ConversionRate
        {
            get => _conversionRate;
            set { _conversionRate = value; OnPropertyChanged(nameof(ConversionRate)); }
        }
        private bool _isPackage;
        public bool IsPackage
        {
            get => _isPackage;
            set { _isPackage = value; OnPropertyChanged(nameof(IsPackage)); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
