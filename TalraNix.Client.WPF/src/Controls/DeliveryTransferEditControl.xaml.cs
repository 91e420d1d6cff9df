/*
 * Edits one delivery or transfer document whose lines are kept in _items and shown as
 * DeliveryRowControl children of SpRows, always in the same order. On the first Loaded event it
 * loads the store lists and then, for an existing id, the document. The _pending store fields let
 * the saved stores be selected even when they are outside the user's list. The out store and the
 * in store's price mode drive repricing through RepriceAsync, but only after _ready is set. Row
 * hosts call back through the IRowEditHost methods to delete, insert, move and fill lines, and
 * saving validates, serialises with BuildItems, and then POSTs or PUTs.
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
    /// 配送单 / 调拨单编辑页（kind = delivery / transfer）。
    /// 行用 DeliveryRowControl；出库门店决定商品价格/单位/效期批次，入库门店的「配送取价模式」决定单价取配送价还是成本价。
    /// 配送单可从采购入库拣货、提取补货单生成明细。
    /// </summary>
    public partial class DeliveryTransferEditControl : UserControl, IRowEditHost
    {
        private readonly string _kind;      // delivery / transfer
        private readonly string _docKey;    // delivery_order / transfer_order
        private readonly string _apiBase;   // /api/delivery/orders / /api/transfer/orders
        private readonly string _title;     // 配送单 / 调拨单
        /// <summary>
        /// Zero for a new document. It is filled from the response after the first save, so later
        /// saves use PUT.
        /// </summary>
        private int _id;
        /// <summary>
        /// Can switch to true after loading an approved document.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// Set only after stores and data have loaded, so the selection changes made while loading
        /// do not reprice the prices stored in the document.
        /// </summary>
        private bool _ready;

        /// <summary>
        /// Kept index-for-index with SpRows.Children; every add, insert, delete and move updates
        /// both.
        /// </summary>
        private readonly List<DeliveryItemLine> _items = new List<DeliveryItemLine>();
        /// <summary>入库门店 id → 配送取价模式（delivery / cost）</summary>
        private readonly Dictionary<int, string> _priceModes = new Dictionary<int, string>();
        /// <summary>
        /// Follows the selected in store: "cost" or "delivery".
        /// </summary>
        private string _priceMode = "delivery";
        /// <summary>
        /// Stores read from a loaded document. They stay at 0 for a new one, so ApplyPendingStores
        /// does nothing in that case.
        /// </summary>
        private int _pendingOutStoreId, _pendingInStoreId;
        private string _pendingOutStoreName = "", _pendingInStoreName = "";

        /// <summary>
        /// Raised with true after a successful save and false on cancel.
        /// </summary>
        public event Action<bool> OnEditDone;

        /// <summary>
        /// 0 when no out store is selected; RepriceAsync and both pick buttons stop in that case.
        /// </summary>
        public int OutStoreId => (CmbOutStore.SelectedItem as IdName)?.Id ?? 0;
        private string OutStoreName => (CmbOutStore.SelectedItem as IdName)?.Name ?? "";
        private int InStoreId => (CmbInStore.SelectedItem as IdName)?.Id ?? 0;
        private string InStoreName => (CmbInStore.SelectedItem as IdName)?.Name ?? "";

        public DeliveryTransferEditControl(string kind, int id, bool readOnly)
        {
            InitializeComponent();
            // Any kind other than "transfer" is a delivery order.
            _kind = kind == "transfer" ? "transfer" : "delivery";
            _docKey = _kind + "_order";
            _apiBase = "/api/" + _kind + "/orders";
            _title = _kind == "transfer" ? "调拨单" : "配送单";
            _id = id;
            _readOnly = readOnly;
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);
            DocFontSettings.HookHeader(this, HeaderBar, _docKey);

            TxtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            // 调拨单没有拣货/提取来源
            if (_kind == "transfer")
            {
                BtnPickPurchase.Visibility = Visibility.Collapsed;
                BtnPickReplenish.Visibility = Visibility.Collapsed;
            }
            // A new editable document starts with one blank row; for an existing one,
            // LoadDataAsync clears that row and rebuilds the list.
            ApplyReadOnly();
            if (!_readOnly) AddNewRow();

            bool started = false;
            Loaded += async (s, e) =>
            {
                // Loaded fires again whenever the tab re-enters the visual tree; load only once.
                if (started) return;
                started = true;
                // Stores load first so the lists exist when LoadDataAsync selects the document's
                // stores.
                await LoadStoresAsync();
                if (_id > 0) await LoadDataAsync();
                _ready = true;
            };
        }

        private void ApplyReadOnly()
        {
            CmbOutStore.IsEnabled = !_readOnly;
            CmbInStore.IsEnabled = !_readOnly;
            TxtRemark.IsReadOnly = _readOnly;
            BtnSave.Visibility = _readOnly ? Visibility.Collapsed : Visibility.Visible;
            if (_readOnly)
            {
                BtnPickPurchase.Visibility = Visibility.Collapsed;
                BtnPickReplenish.Visibility = Visibility.Collapsed;
            }
        }

        // ==================== 门店 ====================

        private async Task LoadStoresAsync()
        {
            try
            {
                // 出库门店：本人可开单门店；入库门店：可查看的全部门店（带配送取价模式）
                var outList = BuyOrderControl.ReadStores(await ApiHelper.GetAsync("/api/stores?scope=order"), "order");
                // The in-store list is built here rather than through ReadStores so each store's
                // deliveryPriceMode can be recorded. Ids of 0 or below are skipped, and a missing
                // mode counts as delivery.
                var inTokens = StorePermissionHelper.ParseAndFilter(await ApiHelper.GetAsync("/api/stores?scope=view"), "view");
                var inList = new List<IdName>();
                foreach (var t in inTokens)
                {
                    int sid = ApiHelper.SafeGetInt(t["id"], 0);
                    if (sid <= 0) continue;
                    inList.Add(new IdName { Id = sid, Name = t.Value<string>("name") ?? "" });
                    _priceModes[sid] = t.Value<string>("deliveryPriceMode") ?? "delivery";
                }
                CmbOutStore.ItemsSource = outList;
                CmbInStore.ItemsSource = inList;
                // 新单：只有一家可开单门店时直接选中
                if (_id <= 0 && outList.Count == 1) CmbOutStore.SelectedIndex = 0;
                // For a new document the pending ids are 0, so this does nothing; for an existing
                // one the real call comes from LoadDataAsync.
                ApplyPendingStores();
            }
            catch (Exception ex)
            {
                // On failure both combos stay empty, so saving will stop at the store checks.
                CmbOutStore.ToolTip = "门店加载失败：" + ex.Message;
                CmbInStore.ToolTip = CmbOutStore.ToolTip;
            }
        }

        /// <summary>已有单据的门店不在可选范围内时补一项，保证能显示原单门店。</summary>
        private void ApplyPendingStores()
        {
            SelectStore(CmbOutStore, _pendingOutStoreId, _pendingOutStoreName);
            SelectStore(CmbInStore, _pendingInStoreId, _pendingInStoreName);
        }

        private static void SelectStore(ComboBox cmb, int id, string name)
        {
            // Works only when the combo is bound to a List<IdName>; id 0 or below leaves the
            // selection alone.
            if (id <= 0 || !(cmb.ItemsSource is List<IdName> list)) return;
            var hit = list.FirstOrDefault(x => x.Id == id);
            if (hit == null)
            {
                // A store missing from the list is added at the top under its saved name, or "门店 "
                // plus its id if the name is empty.
                hit = new IdName { Id = id, Name = string.IsNullOrEmpty(name) ? "门店 " + id : name };
                list.Insert(0, hit);
                // List<T> raises no change notifications, so the source is reset to make the combo
                // show the inserted item.
                cmb.ItemsSource = null;
                cmb.ItemsSource = list;
            }
            cmb.SelectedItem = hit;
        }

        private async void CmbOutStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 出库门店变化：各行重拉多单位；成本价模式下按新门店成本重新取价
            foreach (var row in Rows) _ = row.ReloadUnitsAsync();
            // Only cost mode reprices when the out store changes.
            if (_ready && _priceMode == "cost") await RepriceAsync(_items.Where(l => l.ProductId > 0).ToList());
        }

        private async void CmbInStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int sid = InStoreId;
            // Only a stored mode of exactly "cost" selects cost pricing; no in store, an unknown
            // store or any other value falls back to delivery.
            string mode = sid > 0 && _priceModes.TryGetValue(sid, out var m) && m == "cost" ? "cost" : "delivery";
            bool changed = mode != _priceMode;
            _priceMode = mode;
            TxtPriceHeader.Text = mode == "cost" ? "成本价" : "配送价";
            foreach (var row in Rows) row.PriceMode = mode;
            // 读取已有单据时保留单据价；开单时切换取价模式后重新取价
            if (_ready && changed && !_readOnly) await RepriceAsync(_items.Where(l => l.ProductId > 0).ToList());
        }

        /// <summary>按出库门店与取价模式为各行取单价（与行内商品搜索用同一接口）。</summary>
        private async Task RepriceAsync(List<DeliveryItemLine> lines)
        {
            int storeId = OutStoreId;
            // With no out store nothing is repriced, and the totals are not recomputed either.
            if (storeId <= 0) return;
            foreach (var line in lines)
            {
                try
                {
                    // Searches by product code, or by barcode when the code is empty, and then
                    // matches the exact product id in the first page of results; a product not on
                    // that page keeps its old price.
                    string key = string.IsNullOrEmpty(line.ProductCode) ? line.Barcode : line.ProductCode;
                    string url = "/api/products?keyword=" + Uri.EscapeDataString(key ?? "") + "&storeId=" + storeId
                        + (_priceMode == "cost" ? "&priceMode=cost" : "") + "&page=1";
                    var resp = JObject.Parse(await ApiHelper.GetAsync(url, 10000));
                    var hit = (resp["data"] as JArray)?.FirstOrDefault(p => ApiHelper.SafeGetInt(p["id"], 0) == line.ProductId);
                    if (hit == null) continue;
                    // 包装单位按换算率折算
                    decimal price = (decimal)(hit["deliveryPrice"]?.Value<double?>() ?? 0) * (line.ConversionRate > 0 ? line.ConversionRate : 1);
                    var row = Rows.FirstOrDefault(r => ReferenceEquals(r.Line, line));
                    // Going through the row also updates the displayed price; a line with no row
                    // is updated directly.
                    if (row != null) row.RefreshPrice(price); else line.Price = price;
                }
                catch { }
            }
            UpdateTotal();
        }

        // ==================== 行 ====================

        private IEnumerable<DeliveryRowControl> Rows => SpRows.Children.OfType<DeliveryRowControl>();

        private DeliveryRowControl AddNewRow(DeliveryItemLine line = null)
        {
            if (line == null) line = new DeliveryItemLine();
            _items.Add(line);
            var row = NewRow(line);
            SpRows.Children.Add(row);
            RefreshRowNoTexts();
            return row;
        }

        private DeliveryRowControl NewRow(DeliveryItemLine line)
        {
            // StoreProvider reads the out store on each call, so rows always see the current
            // selection.
            var row = new DeliveryRowControl { DocKey = _docKey, StoreProvider = () => OutStoreId };
            row.PriceMode = _priceMode;
            row.SetLine(line, _readOnly);
            return row;
        }

        /// <summary>_items 与 SpRows.Children 下标一一对应。</summary>
        private void RefreshRowNoTexts()
        {
            // Numbers the rows 1, 2, 3 and so on by their position in the panel; run this after
            // every structural change.
            for (int i = 0; i < SpRows.Children.Count; i++)
                if (SpRows.Children[i] is DeliveryRowControl rc && rc.FindName("TxtLineNo") is TextBlock tb)
                    tb.Text = (i + 1).ToString();
        }

        public void DeleteLine(DeliveryItemLine line)
        {
            if (_readOnly) return;
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            // The last row cannot be deleted, so the editor always has at least one row.
            if (_items.Count <= 1)
            {
                MessageBox.Show("至少保留一行", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _items.RemoveAt(idx);
            SpRows.Children.RemoveAt(idx);
            RefreshRowNoTexts();
            UpdateTotal();
            // Focus is deferred until the panel has updated, then goes to the row now at the
            // deleted index, or to the last row.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                int fi = Math.Min(idx, SpRows.Children.Count - 1);
                if (fi >= 0 && SpRows.Children[fi] is DeliveryRowControl rc) rc.FocusBarcode();
            }));
        }

        public void InsertRowAfter(FrameworkElement row)
        {
            if (_readOnly) return;
            int idx = SpRows.Children.IndexOf(row);
            // The row must already be tracked in _items, or nothing is inserted.
            if (idx < 0 || idx >= _items.Count) return;
            var line = new DeliveryItemLine();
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
            // A move that would go past either end is ignored, so moving the first row up does
            // nothing.
            if (idx < 0 || idx >= _items.Count || to < 0 || to >= SpRows.Children.Count) return;
            var line = _items[idx];
            _items.RemoveAt(idx);
            _items.Insert(to, line);
            // _items has already been reordered above, so the panel move keeps both in step.
            RowHostHelper.MoveChild(SpRows, (UIElement)row, offset);
            RefreshRowNoTexts();
        }

        public void UpdateTotal()
        {
            // Blank rows are excluded. Quantity shows up to four decimals, and the amount uses N2,
            // with group separators and two decimals.
            var valid = _items.Where(l => l.ProductId > 0).ToList();
            TxtTotalQty.Text = valid.Sum(l => l.Quantity).ToString("0.####");
            TxtTotalAmount.Text = valid.Sum(l => l.Amount).ToString("N2");
        }

        public void OnLineFilled(DeliveryItemLine line)
        {
            UpdateTotal();
            // 只有填满最后一行才补一个空行
            if (!_readOnly && line.ProductId > 0 && _items.IndexOf(line) == _items.Count - 1) AddNewRow();
        }

        public void OnEnterFromQuantity(DeliveryItemLine line)
        {
            int idx = _items.IndexOf(line);
            if (idx < 0) return;
            // Enter in the quantity of the last filled row adds a blank row, then focus moves to
            // the next row's barcode.
            if (idx == _items.Count - 1 && !_readOnly && line.ProductId > 0) AddNewRow();
            if (idx + 1 < SpRows.Children.Count && SpRows.Children[idx + 1] is DeliveryRowControl next)
                Dispatcher.BeginInvoke(new Action(() => next.FocusBarcode()));
        }

        /// <summary>拣货结果接入：去掉末尾空行，追加拣货行后再补空行，并按出库门店取价。</summary>
        private async void AppendPicked(IEnumerable<DeliveryPickLine> picked)
        {
            var added = new List<DeliveryItemLine>();
            // Trailing blank rows are removed first so the picked lines follow the filled lines
            // directly.
            while (_items.Count > 0 && _items[_items.Count - 1].ProductId <= 0)
            {
                _items.RemoveAt(_items.Count - 1);
                SpRows.Children.RemoveAt(SpRows.Children.Count - 1);
            }
            foreach (var p in picked)
            {
                // Picked lines without a product or with a quantity of 0 or below are skipped.
                if (p.ProductId <= 0 || p.Quantity <= 0) continue;
                var line = DeliveryItemLine.FromPick(p);
                AddNewRow(line);
                added.Add(line);
            }
            AddNewRow();
            UpdateTotal();
            // Only the newly added lines are repriced; existing lines keep their prices.
            await RepriceAsync(added);
        }

        private void BtnPickPurchase_Click(object sender, RoutedEventArgs e)
        {
            if (OutStoreId <= 0) { MessageBox.Show("请先选择出库门店", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }
            var dlg = new PurchasePickDialog(OutStoreId, OutStoreName) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) AppendPicked(dlg.PickedLines);
        }

        private void BtnPickReplenish_Click(object sender, RoutedEventArgs e)
        {
            if (OutStoreId <= 0) { MessageBox.Show("请先选择出库门店", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }
            // This check also requires an out store, while the replenish dialog is opened with the
            // in store.
            var dlg = new ReplenishPickDialog(InStoreId, InStoreName) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) AppendPicked(dlg.PickedLines);
        }

        // ==================== 读取 ====================

        private async Task LoadDataAsync()
        {
            try
            {
                var resp = JObject.Parse(await ApiHelper.GetAsync(_apiBase + "?id=" + _id, 10000));
                if (resp.Value<bool?>("success") != true)
                {
                    MessageBox.Show("加载" + _title + "失败：" + (resp.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (resp["data"] is JObject d)
                {
                    // Accepts either documentNo or document_no.
                    TxtDocNo.Text = d.Value<string>("documentNo") ?? d.Value<string>("document_no") ?? "";
                    string created = d.Value<string>("createdAt") ?? "";
                    // Keeps the first ten characters of createdAt as the date and leaves today's
                    // date if the value is shorter.
                    if (created.Length >= 10) TxtDate.Text = created.Substring(0, 10);
                    TxtRemark.Text = d.Value<string>("remark") ?? "";
                    _pendingOutStoreId = ApiHelper.SafeGetInt(d["outStoreId"], 0);
                    _pendingOutStoreName = d.Value<string>("outStoreName") ?? "";
                    _pendingInStoreId = ApiHelper.SafeGetInt(d["inStoreId"], 0);
                    _pendingInStoreName = d.Value<string>("inStoreName") ?? "";
                    // Selecting the in store here sets _priceMode and the price header, and
                    // because _ready is still false the stored prices are kept.
                    ApplyPendingStores();
                    // 已审核单据只能查看
                    if ((d.Value<string>("status") ?? "") == "approved" && !_readOnly)
                    {
                        _readOnly = true;
                        ApplyReadOnly();
                    }
                }
                if (resp["items"] is JArray items)
                {
                    // Replaces the blank row added in the constructor.
                    _items.Clear();
                    SpRows.Children.Clear();
                    foreach (var it in items)
                    {
                        AddNewRow(new DeliveryItemLine
                        {
                            ProductId = ApiHelper.SafeGetInt(it["productId"], 0),
                            ProductCode = it.Value<string>("productCode") ?? "",
                            ProductName = it.Value<string>("productName") ?? "",
                            Barcode = it.Value<string>("barcode") ?? "",
                            CategoryName = it.Value<string>("category") ?? "",
                            Spec = it.Value<string>("spec") ?? "",
                            Unit = it.Value<string>("unit") ?? "",
                            ConversionRate = (decimal)(it.Value<double?>("conversionRate") ?? 1),
                            IsPackage = it.Value<bool?>("isPackage") ?? false,
                            Quantity = (decimal)(it.Value<double?>("quantity") ?? 0),
                            Price = (decimal)(it.Value<double?>("deliveryPrice") ?? it.Value<double?>("price") ?? 0),
                            Remark = it.Value<string>("remark") ?? "",
                            SourceNo = it.Value<string>("sourceNo") ?? "",
                            SourceType = it.Value<string>("sourceType") ?? "",
                            SourceItemId = ApiHelper.SafeGetInt(it["sourceItemId"], 0),
                            ExpiryManage = ApiHelper.SafeGetInt(it["expiryManage"], 0),
                            ShelfLifeDays = ApiHelper.SafeGetInt(it["shelfLifeDays"], 0),
                            ExpiryOutMode = ApiHelper.SafeGetInt(it["expiryOutMode"], 0),
                            ExpiryBatchId = ApiHelper.SafeGetInt(it["expiryBatchId"], 0),
                            ExpiryDate = it.Value<string>("expiryDate") ?? ""
                        });
                    }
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
            // Takes focus off the current editor before every row copies its on-screen values into
            // its line.
            System.Windows.Input.Keyboard.ClearFocus();
            foreach (var row in Rows) row.SyncToLine();
            var items = DeliveryItemLine.BuildItems(_items);
            // Checks run in order: items, out store, in store, then different stores; the first
            // failure stops the save.
            if (items.Count == 0) { MessageBox.Show("请添加商品明细（数量须大于 0）"); return; }
            if (OutStoreId <= 0) { MessageBox.Show("请选择出库门店"); return; }
            if (InStoreId <= 0) { MessageBox.Show("请选择入库门店"); return; }
            if (OutStoreId == InStoreId) { MessageBox.Show("出库门店与入库门店不能相同"); return; }
            // 先进先出批次必须选定
            var noBatch = _items.FirstOrDefault(l => l.ProductId > 0 && l.Quantity > 0 && l.ExpiryManage == 1
                && l.ExpiryOutMode == 1 && l.ExpiryOptionsCount > 0 && l.ExpiryBatchId <= 0);
            if (noBatch != null) { MessageBox.Show("「" + noBatch.ProductName + "」请选择效期批次"); return; }

            // Disabled to block double submits, and re-enabled in finally whatever the outcome.
            BtnSave.IsEnabled = false;
            try
            {
                // Collects each distinct source number once from the filled lines, for the body's
                // sourceNos.
                var sourceNos = _items.Where(l => l.ProductId > 0 && !string.IsNullOrEmpty(l.SourceNo))
                    .Select(l => l.SourceNo).Distinct().ToList();
                var body = new JObject
                {
                    ["outStoreId"] = OutStoreId, ["outStoreName"] = OutStoreName,
                    ["inStoreId"] = InStoreId, ["inStoreName"] = InStoreName,
                    ["priceMode"] = _priceMode,
                    ["remark"] = TxtRemark.Text ?? "",
                    ["sourceNos"] = new JArray(sourceNos),
                    ["userId"] = CurrentSession.UserId,
                    ["operatorName"] = CurrentSession.DisplayName,
                    ["items"] = items
                }.ToString(Formatting.None);
                // An existing id updates through PUT on /id, while a new document is created with
                // POST.
                string json = _id > 0
                    ? await ApiHelper.PutAsync(_apiBase + "/" + _id, body)
                    : await ApiHelper.PostAsync(_apiBase, body);
                var r = JObject.Parse(json);
                // A new document takes its id from the reply before OnEditDone is raised.
                if (r.Value<bool?>("success") == true) { if (_id <= 0) _id = ApiHelper.SafeGetInt(r["id"], 0); OnEditDone?.Invoke(true); }
                else MessageBox.Show("保存失败：" + (r.Value<string>("error") ?? r.Value<string>("message") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { BtnSave.IsEnabled = true; }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => OnEditDone?.Invoke(false);

        /// <summary>
        /// Colours come from resources, so there is nothing to switch here.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }
}
