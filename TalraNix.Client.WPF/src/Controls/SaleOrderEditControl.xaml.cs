/*
 * A WPF control for creating or editing one sale order. It loads stores, wholesale customers and,
 * for an existing id, the order itself from the HTTP API. Product rows are added through a picker
 * dialog and edited in a grid, and the order is then sent as JSON by POST or PUT. The three loads
 * are async void calls started in the constructor and can finish in any order, so the customer and
 * store ids read from the order are kept as pending values and applied both when the lists arrive
 * and when the order arrives. The host learns the outcome through OnEditDone, where true means its
 * list should be refreshed.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    public partial class SaleOrderEditControl : UserControl
    {
        /// <summary>
        /// Greater than zero means an existing order: it selects the PUT request, shows the audit
        /// button and locks the store choice. Zero or less means a new order.
        /// </summary>
        private readonly int _id;
        private readonly bool _readOnly;
        private readonly ObservableCollection<SaleOrderItemRow> _rows = new ObservableCollection<SaleOrderItemRow>();
        private List<IdName> _stores = new List<IdName>();
        /// <summary>
        /// The saved names let a customer or store that is missing from the fetched lists still be
        /// shown under its order's name.
        /// </summary>
        private string _pendingCustomerName = "";
        private string _pendingStoreName = "";
        private bool _isApproved;
        /// <summary>
        /// Set while a save request is in flight, so a second save is ignored and Escape cannot
        /// close the editor meanwhile.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Filled only by LoadData. Whichever of LoadData or the list loaders finishes last uses
        /// these values to make the selection.
        /// </summary>
        private int _pendingCustomerId;
        private int _pendingStoreId;

        /// <summary>返回文档列表：bool=refreshList</summary>
        public Action<bool> OnEditDone;

        public SaleOrderEditControl(int id, bool readOnly = false)
        {
            InitializeComponent();
            _id = id;
            _readOnly = readOnly;
            DgItems.ItemsSource = _rows;
            // Escape closes without asking the host to refresh, unless a save is still running.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && !_saving) OnEditDone?.Invoke(false);
            };
            // These loads are not awaited, so LoadData may finish before or after the customer and
            // store lists.
            LoadStores();
            LoadCustomers();
            // A new order has no data to fetch, so only the empty total is shown.
            if (_id > 0) LoadData(); else UpdateTotal();
            // This runs before any async load completes. LoadData calls it again once the approval
            // status is known.
            ApplyReadOnly();
        }

        private void ApplyReadOnly()
        {
            bool ro = _readOnly || _isApproved;
            PickerCustomer.IsEnabled = !ro;
            // The store can be changed only on a new order and only when there is more than one
            // real store (Id > 0). The placeholder is not counted. Example: [placeholder, A, B]
            // gives 2 real stores, so the box is enabled.
            CmbStore.IsEnabled = !ro && _id <= 0 && _stores.Count(s => s.Id > 0) > 1;
            DpTerm.IsEnabled = !ro;
            TxtRemark.IsReadOnly = ro;
            DgItems.IsReadOnly = ro;
            BtnAddItem.Visibility = ro ? Visibility.Collapsed : Visibility.Visible;
            BtnRemoveItem.Visibility = ro ? Visibility.Collapsed : Visibility.Visible;
            BtnSave.Visibility = ro ? Visibility.Collapsed : Visibility.Visible;
            // Auditing is offered only for a saved order that is neither read-only nor already
            // approved.
            BtnAudit.Visibility = !ro && _id > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void LoadCustomers()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/wholesale-customers", 10000);
                var list = BuyOrderControl.ReadNames(json);
                PickerCustomer.ItemsSource = list;
                // If LoadData has already run, the pending customer is applied here. Otherwise
                // LoadData applies it later.
                if (_pendingCustomerId > 0)
                {
                    var current = PickerCustomer.ItemsSource as List<IdName>;
                    // When the order's customer is not in the fetched list, it is appended under
                    // its saved name so the picker can show it. Without a name it is not added.
                    // The as-cast yields null if the source is not a List<IdName>, and then the
                    // insert is skipped.
                    if (current != null && !current.Any(x => x.Id == _pendingCustomerId)
                        && !string.IsNullOrEmpty(_pendingCustomerName))
                        current.Add(new IdName { Id = _pendingCustomerId, Name = _pendingCustomerName });
                    PickerCustomer.Select(_pendingCustomerId);
                }
            }
            catch { }
        }

        private async void LoadStores()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/stores?scope=order", 10000);
                _stores = BuyOrderControl.ReadStores(json, "order");
                // New orders get a placeholder at the top unless there is exactly one store. With
                // exactly one store, that store sits at index 0 and is selected by default. With
                // none, only the placeholder appears and saving is blocked.
                if (_id <= 0 && _stores.Count != 1) _stores.Insert(0, new IdName { Id = 0, Name = "请选择门店" });
                CmbStore.ItemsSource = _stores;
                ApplyStoreSelection();
                // Recomputed here because ApplyReadOnly ran in the constructor before _stores had
                // been filled.
                CmbStore.IsEnabled = !_readOnly && _id <= 0 && _stores.Count(s => s.Id > 0) > 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载门店失败: " + ex.Message);
            }
        }

        /// <summary>按 _pendingStoreId 选中门店；列表里没有（如历史门店）则临时插入显示。</summary>
        private void ApplyStoreSelection()
        {
            // The list has not loaded yet. LoadStores calls this again once it has.
            if (_stores.Count == 0) return;
            // When there is no pending store, the first entry is selected: the placeholder, or the
            // only store.
            if (_pendingStoreId <= 0) { CmbStore.SelectedIndex = 0; return; }
            var hit = _stores.FirstOrDefault(x => x.Id == _pendingStoreId);
            if (hit == null)
            {
                // A store id that is not in the list is inserted at the top, labelled with its
                // saved name or, failing that, a label built from the id.
                hit = new IdName { Id = _pendingStoreId, Name = string.IsNullOrEmpty(_pendingStoreName) ? "门店 " + _pendingStoreId : _pendingStoreName };
                _stores.Insert(0, hit);
                // List<T> does not notify changes, so the ItemsSource is reset to make the
                // ComboBox re-read the inserted entry.
                CmbStore.ItemsSource = null;
                CmbStore.ItemsSource = _stores;
            }
            CmbStore.SelectedItem = hit;
        }

        private async void LoadData()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/sale/orders?id=" + _id, 10000);
                JObject resp = JObject.Parse(json);
                JObject data = null;
                // The response is an envelope. Data is used only when "success" is true; otherwise
                // the "error" text is shown.
                if (resp["success"] != null && (bool)resp["success"])
                    data = resp["data"] as JObject;
                if (data == null)
                {
                    ModernMessageBox.Show("加载单据失败: " + (resp["error"]?.ToString() ?? "未知错误"), "错误",
                        ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return;
                }
                // An approved order is treated as read-only whatever readOnly was passed in.
                _isApproved = data["status"]?.ToString() == "approved";
                _pendingCustomerId = ApiHelper.SafeGetInt(data["customerId"]);
                _pendingCustomerName = data["customerName"]?.ToString() ?? "";
                _pendingStoreId = ApiHelper.SafeGetInt(data["storeId"]);
                _pendingStoreName = data["storeName"]?.ToString() ?? "";
                TxtDocNo.Text = data["documentNo"]?.ToString() ?? "";
                TxtOperator.Text = data["operatorName"]?.ToString() ?? "";
                TxtRemark.Text = data["remark"]?.ToString() ?? "";
                DateTime td;
                // A missing or unparsable termDate leaves the date picker unchanged.
                if (DateTime.TryParse(data["termDate"]?.ToString() ?? "", out td))
                    DpTerm.SelectedDate = td;
                var custList = PickerCustomer.ItemsSource as List<IdName>;
                // A null or empty customer list means LoadCustomers has not finished. It will
                // select the pending customer itself.
                if (custList != null && custList.Count > 0)
                {
                    if (_pendingCustomerId > 0 && !custList.Any(x => x.Id == _pendingCustomerId)
                        && !string.IsNullOrEmpty(_pendingCustomerName))
                        custList.Add(new IdName { Id = _pendingCustomerId, Name = _pendingCustomerName });
                    PickerCustomer.Select(_pendingCustomerId);
                }
                // 门店列表由 LoadStores 异步加载；若那时单据数据还没到，会回退到 SelectedIndex=0。
                // 这里再选一次，保证单据自带的门店被恢复。
                ApplyStoreSelection();

                JArray items = data["items"] as JArray;
                if (items != null)
                {
                    // The cast throws if an element is not a JSON object, and the outer catch
                    // reports it as a load failure.
                    foreach (JObject it in items)
                    {
                        _rows.Add(new SaleOrderItemRow
                        {
                            ProductId = ApiHelper.SafeGetInt(it["productId"]),
                            ProductName = it["productName"]?.ToString() ?? "",
                            Barcode = it["barcode"]?.ToString() ?? "",
                            Unit = it["unit"]?.ToString() ?? "",
                            Category = it["category"]?.ToString() ?? "",
                            Quantity = (double?)it["quantity"] ?? 0,
                            Price = (double?)it["price"] ?? 0,
                            Remark = it["remark"]?.ToString() ?? ""
                        });
                    }
                }
                UpdateTotal();
                // Re-applied because _isApproved has only just been set.
                ApplyReadOnly();
            }
            catch (Exception ex)
            {
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败：销售订单", ex);
            }
        }

        private void BtnAddItem_Click(object sender, RoutedEventArgs e)
        {
            // When a real store is selected, the picker is given its id.
            var picker = new ProductPickerWindow { AllowMultiSelect = true, DocKey = "sale_order" };
            var store = CmbStore.SelectedItem as IdName;
            if (store != null && store.Id > 0) picker.StoreId = store.Id;
            picker.Owner = Window.GetWindow(this);
            if (picker.ShowDialog() != true) return;
            // Multi-select results are preferred, with a fall back to the single selection. If
            // there are neither, nothing happens.
            var list = picker.SelectedProducts != null && picker.SelectedProducts.Count > 0
                ? picker.SelectedProducts
                : (picker.SelectedProduct != null ? new List<ProductItem> { picker.SelectedProduct } : new List<ProductItem>());
            if (list.Count == 0) return;
            int dup = 0, add = 0;
            foreach (var p in list)
            {
                // Each product can appear only once per order. Example: picking 3 products when 1
                // is already listed gives add=2 and dup=1, plus a warning.
                if (_rows.Any(r => r.ProductId == p.Id)) { dup++; continue; }
                _rows.Add(new SaleOrderItemRow
                {
                    ProductId = p.Id,
                    ProductName = p.Name ?? "",
                    Barcode = p.Barcode ?? "",
                    Unit = string.IsNullOrEmpty(p.Unit) ? p.UnitName ?? "" : p.Unit,
                    Category = p.CategoryName ?? "",
                    Quantity = 1,
                    Price = (double)p.Price
                });
                add++;
            }
            UpdateTotal();
            if (dup > 0)
                ModernMessageBox.Show($"已添加 {add} 个商品；有 {dup} 个已在清单里，已跳过", "提示",
                    ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
        }

        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (DgItems.SelectedItem is SaleOrderItemRow row)
            {
                // Only the single selected row is removed. Nothing happens if no row is selected.
                _rows.Remove(row);
                UpdateTotal();
            }
        }

        private void DgItems_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is written to the row, so the total is
            // recomputed later at Background priority.
            Dispatcher.BeginInvoke(new Action(UpdateTotal), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void UpdateTotal()
        {
            // Example: rows 2×3.5 and 1×10 give 17, shown as 2 products with a total of ¥17.00.
            double amt = _rows.Sum(r => r.Quantity * r.Price);
            LblTotal.Text = $"共 {_rows.Count} 种商品　合计 ¥{amt:N2}";
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: customer, at least one row, every quantity above 0, then a real
            // store. A zero price is accepted.
            if (_saving) return;
            int customerId = PickerCustomer.SelectedId;
            if (customerId <= 0) { ModernMessageBox.Show("请先选择客户", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); return; }
            if (_rows.Count == 0) { ModernMessageBox.Show("请添加商品明细", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); return; }
            foreach (var row in _rows)
            {
                if (row.Quantity <= 0)
                {
                    ModernMessageBox.Show($"商品「{row.ProductName}」数量必须大于 0", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
            }
            var store = CmbStore.SelectedItem as IdName;
            // The placeholder store has Id 0, so it fails this check.
            if (store == null || store.Id <= 0)
            {
                ModernMessageBox.Show("请选择开单门店", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                return;
            }

            var items = new JArray();
            foreach (var row in _rows)
            {
                items.Add(new JObject
                {
                    ["productId"] = row.ProductId,
                    ["productName"] = row.ProductName,
                    ["barcode"] = row.Barcode,
                    ["unit"] = row.Unit,
                    ["category"] = row.Category,
                    ["quantity"] = row.Quantity,
                    ["price"] = row.Price,
                    ["remark"] = row.Remark
                });
            }

            // termDate is sent as yyyy-MM-dd, or as an empty string when no date is picked. The
            // operator comes from the current session.
            var data = new JObject
            {
                ["customerId"] = customerId,
                ["customerName"] = PickerCustomer.SelectedItem?.Name ?? "",
                ["storeId"] = store.Id,
                ["storeName"] = store.Name ?? "",
                ["termDate"] = DpTerm.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                ["remark"] = TxtRemark.Text?.Trim() ?? "",
                ["operatorId"] = CurrentSession.UserId,
                ["operatorName"] = CurrentSession.DisplayName,
                ["items"] = items
            };
            // The id is included only when editing, matching the PUT request below.
            if (_id > 0) data["id"] = _id;

            // Both guards are reset in finally, including after a successful save.
            _saving = true;
            BtnSave.IsEnabled = false;
            try
            {
                string resp = _id > 0
                    ? await ApiHelper.PutAsync("/api/sale/orders", data.ToString(Newtonsoft.Json.Formatting.None))
                    : await ApiHelper.PostAsync("/api/sale/orders", data.ToString(Newtonsoft.Json.Formatting.None));
                JObject resRet = JObject.Parse(resp);
                if (resRet["success"] != null && (bool)resRet["success"])
                {
                    // On success the host is asked to refresh its list. The return still runs the
                    // finally block.
                    OnEditDone?.Invoke(true);
                    return;
                }
                ModernMessageBox.Show("保存失败: " + (resRet["error"]?.ToString() ?? "未知错误"), "错误",
                    ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("保存失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
            finally
            {
                _saving = false;
                BtnSave.IsEnabled = true;
            }
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            // Only a saved order can be audited, and the user must confirm first.
            if (_id <= 0) return;
            if (ModernMessageBox.ShowYesNo("确定审核此销售订单吗？审核后不产生库存，批发出库时可引用该订单。", "确认审核",
                ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)) != true) return;
            try
            {
                // The audit request carries only the order id and the current operator.
                var json = JsonConvert.SerializeObject(new { id = _id, operatorId = CurrentSession.UserId, operatorName = CurrentSession.DisplayName });
                string resp = await ApiHelper.PostAsync("/api/sale/orders/audit", json);
                JObject result = JObject.Parse(resp);
                if (result["success"] != null && (bool)result["success"])
                {
                    ModernMessageBox.Show("审核成功", "成功", ModernMessageBox.MsgBoxType.Success, Window.GetWindow(this));
                    OnEditDone?.Invoke(true);
                    return;
                }
                ModernMessageBox.Show("审核失败: " + (result["error"]?.ToString() ?? "未知错误"), "错误",
                    ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("审核失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            OnEditDone?.Invoke(false);
        }
    }

    /// <summary>
    /// One grid row. Quantity and Price raise change notifications, so the amount column updates
    /// while the user edits.
    /// </summary>
    public class SaleOrderItemRow : System.ComponentModel.INotifyPropertyChanged
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public string Category { get; set; } = "";
        public string Remark { get; set; } = "";

        /// <summary>
        /// A row created without a quantity starts at 1.
        /// </summary>
        private double _quantity = 1;
        public double Quantity
        {
            get => _quantity;
            // Amount has no notification of its own, so each setter also raises AmountText for the
            // grid's amount column.
            set { _quantity = value; OnChanged(nameof(Quantity)); OnChanged(nameof(AmountText)); }
        }

        private double _price;
        public double Price
        {
            get => _price;
            set { _price = value; OnChanged(nameof(Price)); OnChanged(nameof(AmountText)); }
        }

        /// <summary>
        /// Computed on every read and never stored, so it always matches the current quantity and
        /// price.
        /// </summary>
        public double Amount => _quantity * _price;
        public string AmountText => Amount.ToString("N2");

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
