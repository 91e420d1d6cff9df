/*
 * A WPF dialog for creating, editing, viewing and auditing a single damage order against the
 * /api/damage/orders endpoints. The constructor fills header defaults, then either loads an
 * existing order or starts a new one with one blank row. Line items are DamageRowControl instances
 * held in both _rows and PnlRows, and the window acts as their IDamageEditParent for adding rows,
 * deleting rows and paging products. Saving sends only the rows that have a product, using PUT
 * when the order has an id and POST when it does not. Auditing posts the id and closes the dialog.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class DamageEditWindow : Window, IDamageEditParent
    {
        /// <summary>
        /// Zero means a new, unsaved order and a positive value means a server record; a successful
        /// POST replaces it with the returned id.
        /// </summary>
        private int _orderId;
        /// <summary>
        /// Set by the caller and forced to true by LoadData for approved orders; every row-editing
        /// method returns early while it is set.
        /// </summary>
        private bool _isReadOnly;
        private string _status = "";
        /// <summary>
        /// Kept in the same order as PnlRows.Children, so an index here also locates the row on
        /// screen and finds the next row.
        /// </summary>
        private List<DamageRowControl> _rows = new List<DamageRowControl>();

        public DamageEditWindow(int orderId = 0, bool isReadOnly = false)
        {
            InitializeComponent();
            // Caps the dialog 60 pixels below the primary screen height so it cannot grow taller
            // than the screen.
            MaxHeight = System.Windows.SystemParameters.PrimaryScreenHeight - 60; _orderId = orderId;
            _isReadOnly = isReadOnly;
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);

            // Default number is "BS" followed by year, month, day, hour, minute and second digits;
            // LoadData overwrites it for an existing order.
            TxtDocumentNo.Text = "BS" + DateTime.Now.ToString("yyyyMMddHHmmss");
            TxtStatus.Text = "待审核";
            TxtOperatorName.Text = CurrentSession.DisplayName;
            TxtStoreName.Text = CurrentSession.StoreName;

            // LoadData is async void, so the constructor returns before the server replies and
            // these header defaults stay visible until then.
            if (orderId > 0)
            {
                LoadData();
            }
            else
            {
                // A new order opened read-only gets no rows at all.
                if (!_isReadOnly)
                    AddNewRow();
            }
        }

        private async void LoadData()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/damage/orders?id=" + _orderId);
                if (string.IsNullOrEmpty(resp)) return;

                var json = JObject.Parse(resp);
                // A missing or false success flag leaves the defaults in place and shows no
                // message.
                if (json["success"] == null || !json["success"].Value<bool>()) return;

                var data = json["data"] as JObject;
                if (data != null)
                {
                    TxtDocumentNo.Text = data["documentNo"]?.ToString() ?? "";
                    _status = data["status"]?.ToString() ?? "pending";
                    // Only "pending" and "approved" get display labels; any other status is shown
                    // as the raw server string.
                    TxtStatus.Text = _status == "pending" ? "待审核" : _status == "approved" ? "已审核" : _status;
                    CmbDamageType.Text = data["damageType"]?.ToString() ?? "";
                    TxtRemark.Text = data["remark"]?.ToString() ?? "";
                    TxtOperatorName.Text = data["operatorName"]?.ToString() ?? "";
                    TxtStoreName.Text = data["storeName"]?.ToString() ?? "";
                }

                // Line items are read from the top level of the response, beside "data" rather
                // than inside it.
                var itemsArray = json["items"] as JArray;
                if (itemsArray != null)
                {
                    // Both collections are cleared together so indexes in _rows keep matching the
                    // panel.
                    PnlRows.Children.Clear();
                    _rows.Clear();

                    foreach (var item in itemsArray)
                    {
                        // The DocKey matches the key that LoadDefaultProducts passes to
                        // SearchSettings.QuerySuffix.
                        var row = new DamageRowControl(this) { DocKey = "damage_order" };
                        row.SetProductInfo(
                            ApiHelper.SafeGetInt(item["productId"]),
                            item["barcode"]?.ToString() ?? "",
                            item["productName"]?.ToString() ?? "",
                            item["unit"]?.ToString() ?? "",
                            item["productCode"]?.ToString() ?? ""
                        );
                        row.SetCostPrice(item["costPrice"]?.ToString() ?? "");
                        row.SetQuantity(item["quantity"]?.ToString() ?? "");
                        row.SetRemark(item["remark"]?.ToString() ?? "");
                        PnlRows.Children.Add(row);
                        _rows.Add(row);
                    }
                }

                // An approved order is locked even if the caller opened it as editable, and
                // setting _isReadOnly here also blocks later row additions and deletions.
                if (_isReadOnly || _status == "approved")
                {
                    _isReadOnly = true;
                    CmbDamageType.IsReadOnly = true;
                    TxtRemark.IsReadOnly = true;
                    BtnSave.Visibility = Visibility.Collapsed;
                    BtnAudit.Visibility = Visibility.Collapsed;
                    foreach (var row in _rows) row.SetReadOnly();
                }
                else if (_status == "pending")
                {
                    // The audit button is only shown for pending orders that are editable.
                    BtnAudit.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载报损单失败: " + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        #region IDamageEditParent

        /// <summary>
        /// Called from a row: the last row appends a blank row only once it has a product, and any
        /// earlier row moves focus to the next row's barcode box, so the last row with no product
        /// does nothing.
        /// </summary>
        public void AddNewRowIfNeeded(DamageRowControl currentRow)
        {
            if (_isReadOnly) return;
            var idx = _rows.IndexOf(currentRow);
            if (idx == _rows.Count - 1 && currentRow.ProductId > 0)
                AddNewRow();
            else if (idx < _rows.Count - 1)
                _rows[idx + 1].FocusBarcode();
        }

        public void AddNewRow()
        {
            if (_isReadOnly) return;
            var row = new DamageRowControl(this) { DocKey = "damage_order" };
            PnlRows.Children.Add(row);
            _rows.Add(row);
        }

        public void DeleteRow(DamageRowControl row)
        {
            // At least one row always remains, so the user always has an entry row.
            if (_isReadOnly || _rows.Count <= 1) return;
            _rows.Remove(row);
            PnlRows.Children.Remove(row);
        }

        public async void LoadDefaultProducts(DamageRowControl rowCtrl, int page)
        {
            // Any failure, including an unparsable response, still answers the row with an empty
            // page, one total page and zero items, so the row is never left waiting.
            try
            {
                // The page argument is zero-based and the server's is one-based: page 0 requests
                // page=1.
                var productResp = await ApiHelper.GetAsync("/api/products?page=" + (page+1) + "&" + SearchSettings.QuerySuffix("damage_order")); var json = JObject.Parse(productResp);
                int totalPages = json["totalPages"]?.Value<int?>() ?? 1;
                int total = json["total"]?.Value<int?>() ?? 0;
                var list = new List<ProductItem>();
                // When success is not true the list stays empty, but the totals read above are
                // still passed on.
                if (json["success"]?.Value<bool>() == true)
                {
                    var arr = json["data"] as JArray;
                    if (arr != null) list = arr.Select(p => new ProductItem
                    {
                        Id = ApiHelper.SafeGetInt(p["id"]),
                        ProductCode = p["productCode"]?.ToString() ?? "",
                        Barcode = p["barcode"]?.ToString() ?? "",
                        Name = p["name"]?.ToString() ?? "",
                        CategoryName = p["categoryName"]?.ToString() ?? "",
                        Unit = p["unit"]?.ToString() ?? "",
                        UnitName = p["unitName"]?.ToString() ?? "",
                        MnemonicCode = p["mnemonicCode"]?.ToString() ?? "",
                        CostPrice = ApiHelper.SafeGetDecimal(p["costPrice"])
                    }).ToList();
                }
                rowCtrl.SetProductPage(list, page, totalPages, total);
            }
            catch { rowCtrl.SetProductPage(new List<ProductItem>(), page, 1, 0); }
        }

        #endregion

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rows without a product, such as the trailing blank row, are left out of the
                // request.
                var items = new List<Dictionary<string, object>>();
                foreach (var row in _rows)
                {
                    if (row.ProductId > 0)
                        items.Add(new Dictionary<string, object>
                        {
                            { "productId", row.ProductId },
                            { "productName", row.ProductName },
                            { "barcode", row.Barcode },
                            { "unit", row.Unit },
                            { "quantity", row.Quantity },
                            { "costPrice", row.CostPrice },
                            { "remark", row.Remark },
                            { "conversionRate", row.ConversionRate },
                            { "isPackage", row.IsPackage }
                        });
                }
                if (items.Count == 0)
                { MessageBox.Show("请至少添加一个商品"); return; }

                var data = new Dictionary<string, object>
                {
                    { "documentNo", TxtDocumentNo.Text },
                    { "damageType", CmbDamageType.Text },
                    { "remark", TxtRemark.Text },
                    { "operatorId", CurrentSession.UserId },
                    { "operatorName", CurrentSession.DisplayName },
                    { "storeId", CurrentSession.StoreId },
                    { "storeName", CurrentSession.StoreName },
                    { "items", items }
                };

                string resp;
                // An existing order is updated with PUT and must carry its id; a new order is
                // created with POST.
                if (_orderId > 0)
                {
                    data["id"] = _orderId;
                    resp = await ApiHelper.PutAsync("/api/damage/orders", data);
                }
                else
                {
                    resp = await ApiHelper.PostAsync("/api/damage/orders", data);
                }
                // An empty response is treated as success and the dialog still closes.
                if (!string.IsNullOrEmpty(resp))
                {
                    var json = JObject.Parse(resp);
                    // Only an explicit false counts as failure; a missing success field is
                    // accepted.
                    if (json["success"]?.Value<bool>() == false)
                    { MessageBox.Show("保存失败: " + (json["error"]?.ToString() ?? "")); return; }
                    if (_orderId <= 0) _orderId = ApiHelper.SafeGetInt(json["data"]?["id"]);
                }
                // Setting DialogResult closes the modal dialog and reports true to the caller.
                this.DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message); }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            // Auditing needs a saved order id; for an unsaved order the click does nothing.
            if (_orderId <= 0) return;
            var res = MessageBox.Show("确认审核此报损单？审核后库存将扣减。", "审核确认", MessageBoxButton.YesNo);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                var resp = await ApiHelper.PostAsync("/api/damage/orders/audit", new Dictionary<string, object>
                {
                    { "id", _orderId },
                    { "auditorId", CurrentSession.UserId },
                    { "auditorName", CurrentSession.DisplayName }
                });
                // As in saving, an empty response or a missing success field is treated as a
                // successful audit.
                if (!string.IsNullOrEmpty(resp))
                {
                    var json = JObject.Parse(resp);
                    if (json["success"]?.Value<bool>() == false)
                    { MessageBox.Show("审核失败: " + (json["error"]?.ToString() ?? "")); return; }
                }
                MessageBox.Show("审核成功");
                this.DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show("审核失败: " + ex.Message); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        public void ApplyTheme(bool isDark)
        {
        }
	}
}
