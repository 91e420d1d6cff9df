/*
 * Edits a replenish order, or a replenish return when built through the protected constructor with
 * isReturn = true. That flag fixes the document key, the API base path and the labels. On the
 * first Loaded event the store list is loaded, then an existing document, and only then is _ready
 * set. Line data lives in _items and row controls in SpRows.Children, kept in the same order, so
 * every add, insert, delete and move changes both lists at the same index. The chosen store's
 * price mode picks delivery or cost prices and triggers repricing. Saving copies row edits into
 * lines, sends the valid lines by POST or PUT, and reports the outcome through OnEditDone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 补货单编辑页（ReplenishReturnEditControl 继承本类做补货退货单）。
    /// 行用 ReplenishRowControl；门店的「配送取价模式」决定单价取配送价还是成本价；
    /// 补货单可引用采购入库单（PurchaseOrderPickDialog）生成明细。
    /// </summary>
    public partial class ReplenishOrderEditControl : UserControl, IRowEditHost
    {
        private readonly bool _isReturn;
        private readonly string _docKey;   // replenish_order / replenish_return
        private readonly string _apiBase;  // /api/replenish/orders / /api/replenish/returns
        private readonly string _title;    // 补货单 / 补货退货单
        /// <summary>
        /// A value of 0 or less means a new document. After the first successful POST it is
        /// replaced by the id the server returns.
        /// </summary>
        private int _id;
        private bool _readOnly;
        /// <summary>
        /// Stays false until the stores and the document have loaded, so the store selection made
        /// while loading does not reprice the stored lines.
        /// </summary>
        private bool _ready;

        /// <summary>
        /// Index i here always matches child i of SpRows, and every row operation relies on that
        /// alignment.
        /// </summary>
        private readonly List<ReplenishItemLine> _items = new List<ReplenishItemLine>();
        /// <summary>
        /// Maps store id to its deliveryPriceMode, filled by LoadStoresAsync. Stores missing from
        /// the map are treated as "delivery".
        /// </summary>
        private readonly Dictionary<int, string> _priceModes = new Dictionary<int, string>();
        private string _priceMode = "delivery";
        /// <summary>
        /// The document's own store, remembered so it can be selected whether the store list or the
        /// document data is ready first. Both loaders call ApplyPendingStore.
        /// </summary>
        private int _pendingStoreId;
        private string _pendingStoreName = "";

        public event Action<bool> OnEditDone;

        /// <summary>
        /// 0 when no store is selected, and every store-dependent step checks for that.
        /// </summary>
        private int StoreId => (CmbStore.SelectedItem as IdName)?.Id ?? 0;
        private string StoreName => (CmbStore.SelectedItem as IdName)?.Name ?? "";

        public ReplenishOrderEditControl(int id, bool readOnly) : this(false, id, readOnly) { }

        protected ReplenishOrderEditControl(bool isReturn, int id, bool readOnly)
        {
            InitializeComponent();
            _isReturn = isReturn;
            _docKey = isReturn ? "replenish_return" : "replenish_order";
            _apiBase = isReturn ? "/api/replenish/returns" : "/api/replenish/orders";
            _title = isReturn ? "补货退货单" : "补货单";
            _id = id;
            _readOnly = readOnly;
            // WPF raises Loaded again each time the control is re-attached, so the theme is
            // re-applied on every attach.
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);
            DocFontSettings.HookHeader(this, HeaderBar, _docKey);

            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            if (isReturn)
            {
                LblStore.Text = "退货门店：";
                PnlSourceNo.Visibility = Visibility.Visible;
                BtnPickPurchase.Visibility = Visibility.Collapsed;
            }
            ApplyReadOnly();
            // A new editable document starts with one blank row. LoadDataAsync later clears it
            // when it loads an existing document.
            if (!_readOnly) AddNewRow();

            // The flag makes the load run only on the first Loaded, even though the handler stays
            // attached.
            bool started = false;
            Loaded += async (s, e) =>
            {
                if (started) return;
                started = true;
                await LoadStoresAsync();
                if (_id > 0) await LoadDataAsync();
                _ready = true;
            };
        }

        private void ApplyReadOnly()
        {
            // 已有单据的门店不可更换
            CmbStore.IsEnabled = !_readOnly && _id <= 0;
            TxtRemark.IsReadOnly = _readOnly;
            TxtSourceNo.IsReadOnly = _readOnly;
            BtnSave.Visibility = _readOnly ? Visibility.Collapsed : Visibility.Visible;
            if (_readOnly) BtnPickPurchase.Visibility = Visibility.Collapsed;
        }

        // ==================== 门店 ====================

        private async Task LoadStoresAsync()
        {
            try
            {
                var list = new List<IdName>();
                foreach (var t in StorePermissionHelper.ParseAndFilter(await ApiHelper.GetAsync("/api/stores?scope=order"), "order"))
                {
                    int sid = ApiHelper.SafeGetInt(t["id"], 0);
                    // Entries without a positive id are dropped, both from the combo and from
                    // _priceModes.
                    if (sid <= 0) continue;
                    list.Add(new IdName { Id = sid, Name = t.Value<string>("name") ?? "" });
                    _priceModes[sid] = t.Value<string>("deliveryPriceMode") ?? "delivery";
                }
                CmbStore.ItemsSource = list;
                // Auto-selects only for a new document that has exactly one permitted store.
                if (_id <= 0 && list.Count == 1) CmbStore.SelectedIndex = 0;
                ApplyPendingStore();
            }
            catch (Exception ex) { CmbStore.ToolTip = "门店加载失败：" + ex.Message; }
        }

        private void ApplyPendingStore()
        {
            // Does nothing until there is both a pending store id and a loaded list.
            if (_pendingStoreId <= 0 || !(CmbStore.ItemsSource is List<IdName> list)) return;
            var hit = list.FirstOrDefault(x => x.Id == _pendingStoreId);
            // If the document's store is not in the permitted list, a placeholder is put at the
            // top so the store still shows. For example, id 7 with no name shows as "门店 7".
            // ItemsSource is reset because List raises no change events.
            if (hit == null)
            {
                hit = new IdName { Id = _pendingStoreId, Name = string.IsNullOrEmpty(_pendingStoreName) ? "门店 " + _pendingStoreId : _pendingStoreName };
                list.Insert(0, hit);
                CmbStore.ItemsSource = null;
                CmbStore.ItemsSource = list;
            }
            CmbStore.SelectedItem = hit;
        }

        private async void CmbStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int sid = StoreId;
            // Only an exact "cost" gives cost mode. "delivery", a missing entry or no store
            // (StoreId 0) all give "delivery".
            _priceMode = sid > 0 && _priceModes.TryGetValue(sid, out var m) && m == "cost" ? "cost" : "delivery";
            TxtPriceHeader.Text = _priceMode == "cost" ? "成本价" : "配送价";
            // Rows switch mode before repricing, so the new prices are shown in the right mode.
            foreach (var row in Rows) row.SetPriceMode(_priceMode);
            // 开单时换门店：按新门店重新取价
            if (_ready && !_readOnly) await RepriceAsync(_items.Where(l => l.ProductId > 0).ToList());
        }

        /// <summary>按门店与取价模式取单价（行内商品搜索同一接口，deliveryPrice 字段）。</summary>
        private async Task RepriceAsync(List<ReplenishItemLine> lines)
        {
            // With no store selected, the existing prices are kept.
            int storeId = StoreId;
            if (storeId <= 0) return;
            foreach (var line in lines)
            {
                try
                {
                    // Searches by product code, falling back to the barcode when the code is
                    // empty.
                    string key = string.IsNullOrEmpty(line.ProductCode) ? line.Barcode : line.ProductCode;
                    string url = "/api/products?keyword=" + Uri.EscapeDataString(key ?? "") + "&storeId=" + storeId
                        + (_priceMode == "cost" ? "&priceMode=cost" : "") + "&page=1";
                    var resp = JObject.Parse(await ApiHelper.GetAsync(url, 10000));
                    // Only page 1 is searched, and the match must be by product id. If there is no
                    // match, the line keeps its price.
                    var hit = (resp["data"] as JArray)?.FirstOrDefault(p => ApiHelper.SafeGetInt(p["id"], 0) == line.ProductId);
                    if (hit == null) continue;
                    // deliveryPrice is per base unit, so it is scaled by the package conversion
                    // rate, with a rate of 0 or less treated as 1. For example, 2.5 × 12 = 30.
                    decimal price = (decimal)(hit["deliveryPrice"]?.Value<double?>() ?? 0) * (line.ConversionRate > 0 ? line.ConversionRate : 1);
                    var row = Rows.FirstOrDefault(r => ReferenceEquals(r.Line, line));
                    // Goes through the row control when one exists, so the visible price updates.
                    // Otherwise only the line is changed.
                    if (row != null) row.RefreshPrice(price); else line.Price = price;
                }
                catch { }
            }
            UpdateTotal();
        }

        // ==================== 行 ====================

        private IEnumerable<ReplenishRowControl> Rows => SpRows.Children.OfType<ReplenishRowControl>();

        private ReplenishRowControl AddNewRow(ReplenishItemLine line = null)
        {
            if (line == null) line = new ReplenishItemLine();
            _items.Add(line);
            // Appended to both lists in the same order, which keeps the indexes aligned.
            var row = NewRow(line);
            SpRows.Children.Add(row);
            RefreshRowNoTexts();
            return row;
        }

        private ReplenishRowControl NewRow(ReplenishItemLine line)
        {
            // StoreProvider reads StoreId at call time, so rows always see the store currently
            // selected.
            var row = new ReplenishRowControl { DocKey = _docKey, StoreProvider = () => StoreId };
            row.SetPriceMode(_priceMode);
            row.SetLine(line, _readOnly);
            return row;
        }

        private void RefreshRowNoTexts()
        {
            // Numbering is 1-based and recomputed from the visual order after every change.
            for (int i = 0; i < SpRows.Children.Count; i++)
                if (SpRows.Children[i] is ReplenishRowControl rc && rc.FindName("TxtLineNo") is TextBlock tb)
                    tb.Text = (i + 1).ToString();
        }

        public void DeleteLine(ReplenishItemLine line)
        {
            if (_readOnly) return;
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            // The last remaining row cannot be deleted.
            if (_items.Count <= 1)
            {
                MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _items.RemoveAt(idx);
            SpRows.Children.RemoveAt(idx);
            RefreshRowNoTexts();
            UpdateTotal();
            // Focus is deferred until the removal has been processed. It goes to the row now at
            // the same index, or to the last row. For example, deleting index 3 of 4 leaves 3 rows
            // and focuses index 2.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                int fi = Math.Min(idx, SpRows.Children.Count - 1);
                if (fi >= 0 && SpRows.Children[fi] is ReplenishRowControl rc) rc.FocusBarcode();
            }));
        }

        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            // Refuses a row that is not in SpRows or has no matching line, so the two lists cannot
            // drift apart.
            if (idx < 0 || idx >= _items.Count) return;
            var line = new ReplenishItemLine();
            _items.Insert(idx + 1, line);
            var newRow = NewRow(line);
            SpRows.Children.Insert(idx + 1, newRow);
            RefreshRowNoTexts();
            Dispatcher.BeginInvoke(new Action(() => newRow.FocusBarcode()));
        }

        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            int to = idx + offset;
            // Out-of-range targets are ignored. For example, moving the first row by −1 gives to =
            // −1, which returns.
            if (idx < 0 || idx >= _items.Count || to < 0 || to >= SpRows.Children.Count) return;
            var line = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(to, line);
            // The visual child is moved by the same offset, keeping it aligned with _items.
            RowHostHelper.MoveChild(SpRows, (UIElement)row, offset);
            RefreshRowNoTexts();
        }

        public void UpdateTotal()
        {
            // Lines without a product are left out. The quantity shows up to four decimals and the
            // amount uses two.
            var valid = _items.Where(l => l.ProductId > 0).ToList();
            TxtTotalQty.Text = valid.Sum(l => l.Quantity).ToString("0.####");
            TxtTotalAmount.Text = valid.Sum(l => l.Quantity * l.Price).ToString("N2");
        }

        public async void OnLineFilled(ReplenishItemLine line)
        {
            // Filling the last line adds a fresh blank row, so there is always an empty row at the
            // end.
            if (!_readOnly && line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1) AddNewRow();
            // 选定商品后按门店取价
            await RepriceAsync(new List<ReplenishItemLine> { line });
        }

        public void OnEnterFromQuantity(ReplenishItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            // Pressing Enter on the last filled line adds a row. Focus then moves to the next row
            // if one exists.
            if (idx == _items.Count - 1 && !_readOnly && line.ProductId > 0) AddNewRow();
            if (idx + 1 < SpRows.Children.Count && SpRows.Children[idx + 1] is ReplenishRowControl next)
                Dispatcher.BeginInvoke(new Action(() => next.FocusBarcode()));
        }

        private async void BtnPickPurchase_Click(object sender, RoutedEventArgs e)
        {
            // Picking a purchase order needs a store, because the dialog is scoped to it.
            if (StoreId <= 0) { MessageBox.Show("请先选择要货门店", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }
            var dlg = new PurchaseOrderPickDialog(StoreId, StoreName) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // Trailing blank lines are removed from both lists, so the picked lines follow the
            // last real line.
            while (_items.Count > 0 && _items[_items.Count - 1].ProductId <= 0)
            {
                _items.RemoveAt(_items.Count - 1);
                SpRows.Children.RemoveAt(SpRows.Children.Count - 1);
            }
            var added = new List<ReplenishItemLine>();
            foreach (var p in dlg.PickedLines)
            {
                // Picked lines with no product or a quantity of 0 or less are skipped.
                if (p.ProductId <= 0 || p.Quantity <= 0) continue;
                var line = new ReplenishItemLine
                {
                    ProductId = p.ProductId, ProductCode = p.ProductCode ?? "", ProductName = p.ProductName ?? "",
                    Barcode = p.Barcode ?? "", CategoryName = p.CategoryName ?? "", Unit = p.Unit ?? "",
                    Quantity = p.Quantity, SourceNo = p.SourceNo ?? "", SourceItemId = p.SourceItemId
                };
                AddNewRow(line);
                added.Add(line);
            }
            // A blank row is added back at the end. Only the lines just added are repriced, and
            // their quantities are kept.
            AddNewRow();
            await RepriceAsync(added);
        }

        // ==================== 读取 ====================

        private static string Str(JToken o, string camel, string snake) => o.Value<string>(camel) ?? o.Value<string>(snake) ?? "";
        private static int Int(JToken o, string camel, string snake) => ApiHelper.SafeGetInt(o[camel] ?? o[snake], 0);
        private static decimal Dec(JToken o, string camel, string snake) => (decimal)(o.Value<double?>(camel) ?? o.Value<double?>(snake) ?? 0);

        private async Task LoadDataAsync()
        {
            try
            {
                // The document is fetched by query string (?id=), not by path.
                var resp = JObject.Parse(await ApiHelper.GetAsync(_apiBase + "?id=" + _id, 10000));
                if (resp.Value<bool?>("success") != true)
                {
                    MessageBox.Show("加载" + _title + "失败：" + (resp.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (resp["data"] is JObject d)
                {
                    TxtDocNo.Text = Str(d, "orderNo", "order_no");
                    string created = Str(d, "createdAt", "created_at");
                    // Keeps the first 10 characters, the yyyy-MM-dd part of the timestamp. Shorter
                    // values leave today's date.
                    if (created.Length >= 10) TxtDate.Text = created.Substring(0, 10);
                    TxtRemark.Text = Str(d, "remark", "remark");
                    TxtSourceNo.Text = Str(d, "repairOrderNo", "repair_order_no");
                    _pendingStoreId = Int(d, "storeId", "store_id");
                    _pendingStoreName = Str(d, "storeName", "store_name");
                    ApplyPendingStore();
                    // 已审核单据只能查看
                    if (Int(d, "auditStatus", "audit_status") == 1 && !_readOnly)
                    {
                        _readOnly = true;
                        ApplyReadOnly();
                    }
                }
                if (resp["items"] is JArray items)
                {
                    // Replaces every row, including the constructor's blank row, with the stored
                    // lines.
                    _items.Clear();
                    SpRows.Children.Clear();
                    foreach (var it in items)
                    {
                        AddNewRow(new ReplenishItemLine
                        {
                            ProductId = Int(it, "productId", "product_id"),
                            ProductCode = Str(it, "productCode", "product_code"),
                            ProductName = Str(it, "productName", "product_name"),
                            Barcode = Str(it, "barcode", "barcode"),
                            CategoryName = Str(it, "category", "category"),
                            Spec = Str(it, "spec", "spec"),
                            Unit = Str(it, "unit", "unit"),
                            ConversionRate = it["conversionRate"] != null || it["conversion_rate"] != null ? Dec(it, "conversionRate", "conversion_rate") : 1,
                            IsPackage = (it.Value<bool?>("isPackage") ?? it.Value<bool?>("is_package")) == true,
                            Quantity = Dec(it, "quantity", "quantity"),
                            Price = Dec(it, "price", "price"),
                            SourceNo = Str(it, "sourceNo", "source_no"),
                            SourceItemId = Int(it, "sourceItemId", "source_item_id")
                        });
                    }
                    // Editable documents get a blank row at the end, but an audited document
                    // switched to read-only above does not.
                    if (!_readOnly) AddNewRow();
                    UpdateTotal();
                }
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载" + _title + "失败", ex);
            }
        }

        // ==================== 保存 / 关闭 ====================

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Clearing focus makes any focused box commit its text before the rows are read.
            System.Windows.Input.Keyboard.ClearFocus();
            // Copies each row's current UI values into its line, which is what gets saved.
            foreach (var row in Rows) row.SyncToLine();
            // Only lines with a product and a quantity above 0 are saved. Blank and zero rows are
            // dropped.
            var valid = _items.Where(l => l.ProductId > 0 && l.Quantity > 0).ToList();
            if (valid.Count == 0) { MessageBox.Show("请添加商品明细（数量须大于 0）"); return; }
            if (StoreId <= 0) { MessageBox.Show(_isReturn ? "请选择退货门店" : "请选择要货门店"); return; }

            var items = new JArray();
            foreach (var l in valid)
                items.Add(new JObject
                {
                    ["productId"] = l.ProductId, ["productCode"] = l.ProductCode, ["productName"] = l.ProductName,
                    ["barcode"] = l.Barcode, ["category"] = l.CategoryName, ["spec"] = l.Spec, ["unit"] = l.Unit,
                    ["conversionRate"] = l.ConversionRate, ["isPackage"] = l.IsPackage,
                    ["quantity"] = l.Quantity, ["price"] = l.Price, ["amount"] = l.Quantity * l.Price,
                    ["sourceNo"] = l.SourceNo, ["sourceItemId"] = l.SourceItemId
                });
            var body = new JObject
            {
                ["storeId"] = StoreId, ["storeName"] = StoreName,
                ["priceMode"] = _priceMode,
                ["remark"] = TxtRemark.Text ?? "",
                ["userId"] = CurrentSession.UserId, ["createdBy"] = CurrentSession.DisplayName,
                ["items"] = items
            };
            // Only returns send the source order number.
            if (_isReturn) body["repairOrderNo"] = (TxtSourceNo.Text ?? "").Trim();

            // Save stays disabled while the request runs, so a second click cannot send another
            // request. finally turns it back on.
            BtnSave.IsEnabled = false;
            try
            {
                string payload = body.ToString(Formatting.None);
                string json = _id > 0
                    ? await ApiHelper.PutAsync(_apiBase + "/" + _id, payload)
                    : await ApiHelper.PostAsync(_apiBase, payload);
                var r = JObject.Parse(json);
                // A new document takes its id from the response. OnEditDone(true) is raised only
                // when success is true.
                if (r.Value<bool?>("success") == true) { if (_id <= 0) _id = ApiHelper.SafeGetInt(r["id"], 0); OnEditDone?.Invoke(true); }
                else MessageBox.Show("保存失败：" + (r.Value<string>("error") ?? r.Value<string>("message") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { BtnSave.IsEnabled = true; }
        }

        /// <summary>
        /// Cancelling only raises OnEditDone(false) and saves nothing.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => OnEditDone?.Invoke(false);

        public void ApplyTheme(bool isDark) { }
    }
}
