/*
 * Edits one damage order. An existing order's header and item rows are loaded from the backend,
 * the user edits a list of DamageRowControl rows, and the order is saved with PUT for an existing
 * id or POST for a new one; a separate call audits a saved order. The _rows list and
 * PnlRows.Children are kept in the same order, so an index in one is valid in the other. Rows call
 * back through the parent and row-host interfaces to add, insert, move and delete rows and to page
 * through products. Once the order is read-only or approved, every row-editing method returns
 * early, and the host learns the outcome only through OnEditDone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class DamageEditControl : UserControl, IDamageEditParent, IRowEditHost, IStoreScopedEditor
    {
        /// <summary>
        /// Zero or less means a new order, which disables auditing; after the first successful POST
        /// it takes the id returned by the server.
        /// </summary>
        private int _orderId;
        /// <summary>
        /// LoadData can switch this from false to true when the loaded order is approved; nothing
        /// switches it back.
        /// </summary>
        private bool _isReadOnly;
        /// <summary>
        /// Reports 0 until the store selector is assigned in the constructor.
        /// </summary>
        public int StoreId { get { return _stores == null ? 0 : _stores.StoreId; } }
        public int StoreRevision { get { return _stores == null ? 0 : _stores.Revision; } }
        /// <summary>
        /// Raised with true after a successful save or audit, and with false on cancel.
        /// </summary>
        public event Action<bool> OnEditDone;
        /// <summary>
        /// Stays empty for a new order; for a loaded order it defaults to "pending" when the server
        /// sends no status.
        /// </summary>
        private string _status = "";
        private readonly BackendOrderStoreSelector _stores;
        /// <summary>
        /// Every add, insert, move, delete and reload updates this list and PnlRows.Children
        /// together, so the two never drift apart.
        /// </summary>
        private List<DamageRowControl> _rows = new List<DamageRowControl>();

        /// <summary>
        /// A positive orderId loads that order; otherwise the document number is built from the
        /// current time to the second and one empty row is added unless read-only.
        /// </summary>
        public DamageEditControl(int orderId = 0, bool isReadOnly = false)
        {
            InitializeComponent();
            _orderId = orderId; _isReadOnly = isReadOnly;
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);
            DocFontSettings.HookHeader(this, HeaderBar, "damage_order");
            TxtDocumentNo.Text = "BS" + DateTime.Now.ToString("yyyyMMddHHmmss");
            TxtStatus.Text = "待审核";
            TxtOperatorName.Text = CurrentSession.DisplayName;
            // The selector is told whether the order already exists and is given a live check on
            // whether any rows are present.
            _stores = new BackendOrderStoreSelector(CmbStore, orderId > 0, () => _rows.Count > 0, null, null);
            _stores.SetEnabled(!isReadOnly);
            // The store list loads asynchronously on Loaded, so it may finish before or after
            // LoadData calls SetOriginal.
            Loaded += async (s, e) => await _stores.LoadAsync();
            if (orderId > 0) LoadData(); else if (!_isReadOnly) AddNewRow();
        }

        /// <summary>
        /// async void with nothing awaiting it, so errors are caught and shown here; an empty reply
        /// or a false success flag returns quietly and leaves the constructor's defaults in place.
        /// </summary>
        private async void LoadData()
        {
            try {
                string resp = await ApiHelper.GetAsync("/api/damage/orders?id=" + _orderId, 10000); if (string.IsNullOrEmpty(resp)) return;
                JObject json = JObject.Parse(resp); if (!(json["success"]?.Value<bool>() ?? false)) return;
                JObject data = json["data"] as JObject;
                if (data != null)
                {
                    TxtDocumentNo.Text = data["documentNo"]?.ToString() ?? "";
                    _status = data["status"]?.ToString() ?? "pending";
                    // Pending and approved map to display labels, and any other status passes
                    // through unchanged before being combined with the document number.
                    TxtStatus.Text = DocStateHelper.ComposeStatus(_status == "pending" ? "待审核" : _status == "approved" ? "已审核" : _status, TxtDocumentNo.Text);
                    CmbDamageType.Text = data["damageType"]?.ToString() ?? "";
                    TxtRemark.Text = data["remark"]?.ToString() ?? "";
                    TxtOperatorName.Text = data["operatorName"]?.ToString() ?? "";
                    int storeId = ApiHelper.SafeGetInt(data["storeId"], 0);
                    // A store id of 0 or less leaves the selector without an original store.
                    if (storeId > 0) _stores.SetOriginal(storeId, data["storeName"]?.ToString() ?? "");
                }
                JArray items = json["items"] as JArray;
                if (items != null)
                {
                    // Both collections are cleared together; a reply without an items array keeps
                    // the existing rows.
                    PnlRows.Children.Clear(); _rows.Clear();
                    foreach (var item in items)
                    {
                        var row = new DamageRowControl(this) { DocKey = "damage_order" };
                        row.SetProductInfo(ApiHelper.SafeGetInt(item["productId"], 0), item["barcode"]?.ToString() ?? "", item["productName"]?.ToString() ?? "", item["unit"]?.ToString() ?? "", item["productCode"]?.ToString() ?? "");
                        row.SetCostPrice(item["costPrice"]?.ToString() ?? ""); row.SetQuantity(item["quantity"]?.ToString() ?? ""); row.SetRemark(item["remark"]?.ToString() ?? "");
                        PnlRows.Children.Add(row); _rows.Add(row);
                    }
                }
                // 详情无有效期字段，有效期由批次回显
                if (_orderId > 0) _ = LoadExpiryEchoAsync();
                // Approved orders are forced read-only, which also turns every row-edit method
                // below into a no-op; pending orders show the audit button, and any other status
                // leaves its visibility unchanged.
                if (_isReadOnly || _status == "approved")
                {
                    _isReadOnly = true; CmbDamageType.IsReadOnly = true; TxtRemark.IsReadOnly = true;
                    BtnSave.Visibility = Visibility.Collapsed; BtnAudit.Visibility = Visibility.Collapsed;
                    foreach (var r in _rows) r.SetReadOnly();
                }
                else if (_status == "pending") BtnAudit.Visibility = Visibility.Visible;
            } catch (Exception ex) { MessageBox.Show("加载报损单失败: " + ex.Message); }
        }

        // 回显按同一商品的出现顺序，依次对应各行
        private async Task LoadExpiryEchoAsync()
        {
            // Echoes are queued per product id in server order. For example, two rows of product 7
            // and two echoes for product 7 give the first row the first echo and the second row
            // the second. Rows without a product, or with no echo left, are untouched. Any error,
            // including a non-JSON reply, is swallowed.
            try {
                string r = await ApiHelper.GetAsync("/api/expiry/out-items?docType=damage&docId=" + _orderId, 10000);
                JArray eos = (JObject.Parse(r)["data"] as JArray) ?? new JArray();
                var byProd = new Dictionary<int, Queue<JToken>>();
                foreach (JToken eo in eos) { int pid = ApiHelper.SafeGetInt(eo["productId"], 0); if (!byProd.ContainsKey(pid)) byProd[pid] = new Queue<JToken>(); byProd[pid].Enqueue(eo); }
                foreach (var row in _rows)
                {
                    Queue<JToken> q;
                    if (row.ProductId <= 0 || !byProd.TryGetValue(row.ProductId, out q) || q.Count == 0) continue;
                    JToken eo = q.Dequeue();
                    row.SetExpiryInfo(eo.Value<int?>("expiryManage") ?? 0, eo.Value<int?>("shelfLifeDays") ?? 0, eo.Value<int?>("expiryOutMode") ?? 0, eo.Value<int?>("expiryBatchId") ?? 0, eo["expiryDate"]?.ToString() ?? "");
                }
            } catch { }
        }

        /// <summary>
        /// Called when a row finishes input. On the last row with a product it appends a row; on an
        /// earlier row it focuses the next row's barcode; on a last row without a product it does
        /// nothing.
        /// </summary>
        public void AddNewRowIfNeeded(DamageRowControl currentRow)
        {
            if (_isReadOnly) return;
            int index = _rows.IndexOf(currentRow); if (index == _rows.Count - 1 && currentRow.ProductId > 0) AddNewRow(); else if (index < _rows.Count - 1) _rows[index+1].FocusBarcode();
        }
        /// <summary>
        /// Appends to the end of both collections without changing focus.
        /// </summary>
        public void AddNewRow() {
            if (_isReadOnly) return;
            var row = new DamageRowControl(this) { DocKey = "damage_order" }; PnlRows.Children.Add(row); _rows.Add(row);
        }
        /// <summary>
        /// At least one row is always kept, so deleting the only row does nothing.
        /// </summary>
        public void DeleteRow(DamageRowControl row) { if (_isReadOnly || _rows.Count <= 1) return; _rows.Remove(row); PnlRows.Children.Remove(row); }

        /// <summary>
        /// Inserts a blank row directly below the given one and focuses it; an element that is not
        /// a tracked DamageRowControl is ignored.
        /// </summary>
        public void InsertRowAfter(FrameworkElement row)
        {
            if (_isReadOnly) return;
            var cur = row as DamageRowControl; int index = cur == null ? -1 : _rows.IndexOf(cur); if (index < 0) return;
            var nr = new DamageRowControl(this) { DocKey = "damage_order" };
            PnlRows.Children.Insert(index + 1, nr); _rows.Insert(index + 1, nr); nr.FocusBarcode();
        }
        /// <summary>
        /// With index 2 and offset +1, removal shifts the former index-3 row to 2, and inserting at
        /// 3 places the moved row just after it; targets past either end are ignored.
        /// </summary>
        public void MoveRow(FrameworkElement row, int offset)
        {
            if (_isReadOnly) return;
            var cur = row as DamageRowControl; if (cur == null) return; int index = _rows.IndexOf(cur), target = index + offset;
            if (index < 0 || target < 0 || target >= _rows.Count) return;
            _rows.RemoveAt(index); _rows.Insert(target, cur); PnlRows.Children.Remove(cur); PnlRows.Children.Insert(target, cur);
            cur.FocusBarcode();
        }

        /// <summary>
        /// The page index is zero-based here and sent as page+1. A missing totalPages becomes 1 and
        /// a missing total becomes 0. A reply without success still passes its page counts with an
        /// empty list, and any exception yields an empty single page.
        /// </summary>
        public async void LoadDefaultProducts(DamageRowControl rowCtrl, int page)
        {
            try {
                JObject json = JObject.Parse(await ApiHelper.GetAsync("/api/products?page=" + (page + 1) + "&" + SearchSettings.QuerySuffix("damage_order"), 10000));
                int totalPages = json["totalPages"]?.Value<int?>() ?? 1, total = json["total"]?.Value<int?>() ?? 0; var products = new List<ProductItem>();
                if ((json["success"]?.Value<bool>() ?? false) && json["data"] is JArray data) foreach (JToken item in data) products.Add(new ProductItem { Id = ApiHelper.SafeGetInt(item["id"], 0), ProductCode = item["productCode"]?.ToString() ?? "", Barcode = item["barcode"]?.ToString() ?? "", Name = item["name"]?.ToString() ?? "", CategoryName = item["categoryName"]?.ToString() ?? "", Unit = item["unit"]?.ToString() ?? "", UnitName = item["unitName"]?.ToString() ?? "", MnemonicCode = item["mnemonicCode"]?.ToString() ?? "", CostPrice = ApiHelper.SafeGetDecimal(item["costPrice"], 0m), ExpiryManage = item.Value<int?>("expiryManage") ?? 0, ShelfLifeDays = item.Value<int?>("shelfLifeDays") ?? 0, ExpiryOutMode = item.Value<int?>("expiryOutMode") ?? 0 });
                rowCtrl.SetProductPage(products, page, totalPages, total);
            } catch { rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0); }
        }

        /// <summary>
        /// Only rows with a product are sent; blank rows are dropped from the payload.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e) {
            try {
                var items = new List<Dictionary<string, object>>(); foreach (var row in _rows) if (row.ProductId > 0) items.Add(new Dictionary<string, object> { { "productId", row.ProductId }, { "productName", row.ProductName }, { "barcode", row.Barcode }, { "unit", row.Unit }, { "quantity", row.Quantity }, { "costPrice", row.CostPrice }, { "remark", row.Remark }, { "conversionRate", row.ConversionRate }, { "isPackage", row.IsPackage }, { "expiryBatchId", row.ExpiryBatchId }, { "expiryDate", row.ExpiryDate ?? "" } });
                if (items.Count == 0) { MessageBox.Show("请至少添加一个商品"); return; }
                // 手动选择效期且有多个效期但未选择时拦截
                var noExp = _rows.FirstOrDefault(r => r.ProductId > 0 && r.ExpiryManage == 1 && r.ExpiryOutMode == 1 && r.ExpiryBatchId <= 0 && r.ExpiryOptionsCount > 1);
                if (noExp != null) { MessageBox.Show("商品「" + noExp.ProductName + "」有多个有效期，请选择本次出库的效期"); return; }
                // The store check runs after item validation, so item errors are reported first;
                // the selector's own error text takes precedence over the generic prompt.
                if (!_stores.CanOrder) { MessageBox.Show(_stores.Error != "" ? _stores.Error : "请选择报损门店"); return; }
                var data = new Dictionary<string, object> { { "documentNo", TxtDocumentNo.Text }, { "damageType", CmbDamageType.Text }, { "remark", TxtRemark.Text }, { "operatorId", CurrentSession.UserId }, { "operatorName", CurrentSession.DisplayName }, { "storeId", _stores.StoreId }, { "storeName", _stores.StoreName }, { "items", items } };
                // Both the PUT and the POST reply are checked; on failure the editor stays open.
                string resp;
                // An existing order adds its id to the payload and is updated with PUT; a new one
                // is created with POST.
                if (_orderId > 0) { data["id"] = _orderId; resp = await ApiHelper.PutAsync("/api/damage/orders", data); }
                else resp = await ApiHelper.PostAsync("/api/damage/orders", data);
                // A reply whose success flag is not true shows the error and keeps the editor
                // open. For a new order the returned data.id is stored, or 0 if it is absent. An
                // empty reply skips these checks.
                if (!string.IsNullOrEmpty(resp)) { JObject json = JObject.Parse(resp); if (!(json["success"]?.Value<bool>() ?? false)) { MessageBox.Show("保存失败: " + (json["error"]?.ToString() ?? "未知错误")); return; } if (_orderId <= 0) _orderId = ApiHelper.SafeGetInt(json["data"]?["id"], 0); }
                OnEditDone?.Invoke(true);
            } catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message); }
        }
        /// <summary>
        /// Needs a saved order and a Yes from the user. An empty reply counts as success, while a
        /// reply whose success flag is not true reports failure and keeps the editor open.
        /// </summary>
        private async void BtnAudit_Click(object sender, RoutedEventArgs e) {
            if (_orderId <= 0) return;
            if (MessageBox.Show("确认审核此报损单？审核后库存将扣减。", "审核确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            try { string resp = await ApiHelper.PostAsync("/api/damage/orders/audit", new Dictionary<string, object> { { "id", _orderId }, { "auditorId", CurrentSession.UserId }, { "auditorName", CurrentSession.DisplayName } }); if (!string.IsNullOrEmpty(resp) && !(JObject.Parse(resp)["success"]?.Value<bool>() ?? false)) { MessageBox.Show("审核失败"); return; } MessageBox.Show("审核成功"); OnEditDone?.Invoke(true); } catch (Exception ex) { MessageBox.Show("审核失败: " + ex.Message); }
        }
        /// <summary>
        /// Closes without saving by reporting false to the host.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { OnEditDone?.Invoke(false); }
        public void ApplyTheme(bool isDark) { }
    }
}
