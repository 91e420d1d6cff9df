/*
 * Edits one sort order inside a WPF card. On load it fetches the sorting stores and, when an id is
 * given, the saved order with its lines and allocations, and only then arms the selection-changed
 * handlers. The user lists source documents of the chosen type, ticks some and extracts their
 * items into the line grid; in sort mode per-store allocation needs are gathered as well. Saving
 * sends the whole order in one request, after which saved lines can be picked one at a time and
 * the order audited. The line, allocation and source-number collections are cleared together
 * whenever the mode or source type changes or the user clears the lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 分拣单编辑。主单（分拣方式 / 来源类型 / 分拣仓 / 备注）和明细都在这一张卡片里。
    /// 已审核的单子只读，可继续登记拣货。
    /// </summary>
    public partial class SortOrderEditControl : UserControl
    {
        /// <summary>
        /// Server id of the order; zero or less means a new order. It decides whether the order is
        /// loaded, whether save uses PUT or POST, and whether audit is allowed.
        /// </summary>
        private readonly int _id;
        private readonly bool _readOnly;
        /// <summary>
        /// Stays false until the Loaded handler finishes, so the selection-changed handlers ignore
        /// the combo changes that LoadOrderAsync makes while restoring a saved order and do not
        /// wipe the lines just loaded.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// True once the order is known to exist on the server, either loaded or saved here;
        /// close-and-new reports it through OnEditDone.
        /// </summary>
        private bool _saved;

        /// <summary>
        /// Lines bound to GridItems. Extraction adds quantity to an existing row with the same
        /// product and target store instead of adding a second row.
        /// </summary>
        private readonly ObservableCollection<SortItemLine> _items = new ObservableCollection<SortItemLine>();
        /// <summary>
        /// Per-store allocation needs, collected only in sort mode and sent on save only in that
        /// mode.
        /// </summary>
        private readonly ObservableCollection<SortAllocationLine> _allocations = new ObservableCollection<SortAllocationLine>();
        /// <summary>
        /// Source documents bound to GridSources; a row's Checked flag marks it for extraction.
        /// </summary>
        private readonly ObservableCollection<SortSourceRow> _sources = new ObservableCollection<SortSourceRow>();
        /// <summary>
        /// Numbers of source documents already extracted into this order. It stops the same
        /// document from being extracted twice, is sent as sourceNos, and must be non-empty before
        /// saving.
        /// </summary>
        private readonly HashSet<string> _sourceNos = new HashSet<string>();
        /// <summary>关闭回调的参数表示「这里面保存过数据」</summary>
        public Action<bool> OnEditDone;

        /// <summary>
        /// An id of 0 opens a blank new order; all server loading is deferred to the Loaded event.
        /// </summary>
        public SortOrderEditControl(int id = 0, bool readOnly = false)
        {
            InitializeComponent();
            _id = id;
            _readOnly = readOnly;
            GridItems.ItemsSource = _items;
            GridSources.ItemsSource = _sources;
            Loaded += SortOrderEditControl_Loaded;
        }

        /// <summary>
        /// Falls back to "pick" when nothing is selected or the item has no Tag; the rest of the
        /// control only tests for "sort".
        /// </summary>
        private string SortType => (CmbSortType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "pick";
        /// <summary>
        /// Falls back to "delivery"; "replenish" is the other value the control tests for.
        /// </summary>
        private string SourceType => (CmbSourceType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "delivery";

        #region 加载 / 还原

        /// <summary>
        /// Stores are loaded before the order so ApplyOutStore can usually find the saved store in
        /// the list, and _ready is set last so the combo selections made during restore do not
        /// trigger clearing.
        /// </summary>
        private async void SortOrderEditControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadStoresAsync();
            if (_id > 0) await LoadOrderAsync();
            ApplyMode();
            UpdateSummary();
            _ready = true;
        }

        private async System.Threading.Tasks.Task LoadStoresAsync()
        {
            try
            {
                // Any failure here, including a bad response, leaves the store combo empty without
                // a message, because the catch swallows it.
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/stores?scope=order"));
                if (resp.Value<bool?>("success") != true) return;
                var data = resp["data"] as JArray;
                if (data == null) return;

                var list = new List<SortStoreOption>();
                foreach (var s in data)
                {
                    var id = ApiHelper.SafeGetInt(s["id"], 0);
                    // Stores without a positive id are left out.
                    if (id <= 0) continue;
                    list.Add(new SortStoreOption { Id = id, Name = s.Value<string>("name") ?? "" });
                }
                CmbOutStore.ItemsSource = list;
                // With exactly one store it is preselected; with several the user has to choose.
                if (list.Count == 1)
                    CmbOutStore.SelectedIndex = 0;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadOrderAsync()
        {
            try
            {
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/sort/orders?id=" + _id));
                if (resp.Value<bool?>("success") != true)
                {
                    MessageBox.Show("加载分拣单失败：" + (resp.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Without a data object the form stays blank and _saved stays false.
                if (!(resp["data"] is JObject o)) return;

                SelectCombo(CmbSortType, o.Value<string>("sort_type") ?? "pick");
                SelectCombo(CmbSourceType, o.Value<string>("source_type") ?? "delivery");
                TxtRemark.Text = o.Value<string>("remark") ?? "";
                // If the saved store is missing from the loaded list, ApplyOutStore appends it so
                // it can still be shown and selected.
                ApplyOutStore(ApiHelper.SafeGetInt(o["out_store_id"], 0), o.Value<string>("out_store_name") ?? "");

                // The server keeps the numbers as one comma-separated string; "D01,D02" becomes
                // D01 and D02.
                foreach (var no in (o.Value<string>("source_nos") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    _sourceNos.Add(no.Trim());

                // Loaded lines keep their server Id, which BtnPick_Click requires; lines added by
                // extraction here get no Id.
                _items.Clear();
                if (resp["items"] is JArray items)
                    foreach (var ii in items)
                        _items.Add(new SortItemLine
                        {
                            Id = ApiHelper.SafeGetInt(ii["id"], 0),
                            ProductId = ApiHelper.SafeGetInt(ii["product_id"], 0),
                            ProductCode = ii.Value<string>("product_code") ?? "",
                            ProductName = ii.Value<string>("product_name") ?? "",
                            Barcode = ii.Value<string>("barcode") ?? "",
                            Category = ii.Value<string>("category") ?? "",
                            Unit = ii.Value<string>("unit") ?? "",
                            Quantity = ii.Value<double?>("quantity") ?? 0,
                            PickedQty = ii.Value<double?>("picked_qty") ?? 0,
                            Price = ii.Value<double?>("price") ?? 0,
                            Amount = ii.Value<double?>("amount") ?? 0,
                            TargetStoreId = ApiHelper.SafeGetInt(ii["target_store_id"], 0),
                            TargetStoreName = ii.Value<string>("target_store_name") ?? "",
                            TargetNo = ii.Value<string>("target_no") ?? "",
                            SourceNo = ii.Value<string>("source_no") ?? "",
                            SourceItemId = ApiHelper.SafeGetInt(ii["source_item_id"], 0),
                            PickerName = ii.Value<string>("picker_name") ?? ""
                        });

                _allocations.Clear();
                if (resp["allocations"] is JArray allocs)
                    foreach (var a in allocs)
                        _allocations.Add(new SortAllocationLine
                        {
                            ProductId = ApiHelper.SafeGetInt(a["product_id"], 0),
                            ProductName = a.Value<string>("product_name") ?? "",
                            TargetStoreId = ApiHelper.SafeGetInt(a["target_store_id"], 0),
                            TargetStoreName = a.Value<string>("target_store_name") ?? "",
                            TargetNo = a.Value<string>("target_no") ?? "",
                            NeedQty = a.Value<double?>("need_qty") ?? 0,
                            AllocQty = a.Value<double?>("alloc_qty") ?? 0
                        });

                // Any status other than "approved", including a missing one, is treated as still
                // editable.
                var approved = (o.Value<string>("status") ?? "pending") == "approved";
                _saved = true;
                LblTitle.Text = (approved ? "查看" : "编辑") + "分拣单 " + o.Value<string>("order_no");
                // Any pick_status other than "allocated" or "picked", including null, is shown as
                // still picking.
                LblState.Text = string.Format("单号 {0}　拣货状态 {1}　制单人 {2}　审核人 {3}",
                    o.Value<string>("order_no") ?? "",
                    o.Value<string>("pick_status") == "allocated" ? "已分播" :
                    o.Value<string>("pick_status") == "picked" ? "已拣完" : "拣货中",
                    o.Value<string>("operator_name") ?? "", o.Value<string>("auditor_name") ?? "");

                // 已保存的单子不能再改分拣方式和来源类型；已审核的只能登记拣货
                CmbSortType.IsEnabled = false;
                CmbSourceType.IsEnabled = false;
                // An approved order cannot take new sources, and its save and audit buttons are
                // hidden, but registering picks stays available.
                BtnToggleSource.IsEnabled = !approved;
                BtnSave.Visibility = approved ? Visibility.Collapsed : Visibility.Visible;
                BtnAuditNow.Visibility = approved ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载分拣单失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Selects the first item whose Tag text equals tag; with no match the current selection is
        /// left unchanged.
        /// </summary>
        private static void SelectCombo(ComboBox cmb, string tag)
        {
            foreach (var item in cmb.Items)
                if (item is ComboBoxItem ci && (ci.Tag?.ToString() ?? "") == tag) { cmb.SelectedItem = ci; return; }
        }

        /// <summary>
        /// Selects the order's store in the combo, appending it first when the store list does not
        /// contain it or failed to load; an empty name is replaced by one built from the id. Ids of
        /// zero or less leave the combo untouched.
        /// </summary>
        private void ApplyOutStore(int outStoreId, string outStoreName)
        {
            if (outStoreId <= 0) return;
            var list = CmbOutStore.ItemsSource as List<SortStoreOption>;
            if (list == null) { list = new List<SortStoreOption>(); CmbOutStore.ItemsSource = list; }
            if (list.FirstOrDefault(o => o.Id == outStoreId) == null)
            {
                if (list is IList<SortStoreOption> il)
                    il.Add(new SortStoreOption { Id = outStoreId, Name = string.IsNullOrEmpty(outStoreName) ? "分拣仓#" + outStoreId : outStoreName });
                else
                {
                    list = new List<SortStoreOption> { new SortStoreOption { Id = outStoreId, Name = outStoreName } };
                    CmbOutStore.ItemsSource = list;
                }
            }
            CmbOutStore.SelectedItem = list.FirstOrDefault(o => o.Id == outStoreId);
        }

        /// <summary>
        /// Only the hint text changes here: "sort" shows the sow-style hint and any other value the
        /// pick-style hint.
        /// </summary>
        private void ApplyMode()
        {
            LblModeHint.Text = SortType == "sort"
                ? "播种式：先按商品把总量拣出来（一行 = 一个商品），拣完后点列表页的「分播」，系统按各门店需求把已拣数量分配到门店。"
                : "摘果式：一行 = 一个目标门店 × 一个商品，拿着单到货架按门店逐个拣，拣完即已分到该门店，不用再分播。";
        }

        /// <summary>
        /// Changing the mode drops all lines, allocations and recorded source numbers; the listed
        /// sources stay, so they can be extracted again under the new mode.
        /// </summary>
        private void CmbSortType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            ApplyMode();
            _items.Clear();
            _allocations.Clear();
            _sourceNos.Clear();
            UpdateSummary();
        }

        /// <summary>
        /// Changing the source type also empties the source list, which held documents of the other
        /// type, and reloads it at once if the panel is open.
        /// </summary>
        private void CmbSourceType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            _sources.Clear();
            _items.Clear();
            _allocations.Clear();
            _sourceNos.Clear();
            UpdateSummary();
            if (PanelSource.Visibility == Visibility.Visible) LoadSourcesAsync();
        }

        #endregion

        #region 来源单据

        private void BtnToggleSource_Click(object sender, RoutedEventArgs e)
        {
            // Ignored for a saved order whose button was disabled because it is approved.
            if (_saved && !BtnToggleSource.IsEnabled) return;
            PanelSource.Visibility = PanelSource.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            // Sources load automatically only when the panel opens with an empty list; later
            // refreshes come from the keyword box or the load button.
            if (PanelSource.Visibility == Visibility.Visible && _sources.Count == 0) LoadSourcesAsync();
        }

        private void TxtSourceKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) LoadSourcesAsync(); }
        private void BtnLoadSources_Click(object sender, RoutedEventArgs e) { LoadSourcesAsync(); }

        /// <summary>
        /// Asks for pick sources of the current type, adding the trimmed, URL-escaped keyword when
        /// one is given. The list and every Checked flag are replaced only on a successful
        /// response; a failed one keeps the old rows.
        /// </summary>
        private async System.Threading.Tasks.Task LoadSourcesAsync()
        {
            try
            {
                var qs = new List<string> { "sourceType=" + SourceType };
                var kw = TxtSourceKeyword.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(kw)) qs.Add("keyword=" + Uri.EscapeDataString(kw));
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/sort/pick-sources?" + string.Join("&", qs)));
                if (resp.Value<bool?>("success") != true)
                {
                    MessageBox.Show("获取可分拣来源单据失败：" + (resp.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _sources.Clear();
                if (resp["data"] is JArray data)
                    foreach (var s in data)
                        _sources.Add(new SortSourceRow
                        {
                            SourceId = ApiHelper.SafeGetInt(s["sourceId"], 0),
                            SourceNo = s.Value<string>("sourceNo") ?? "",
                            TargetStoreId = ApiHelper.SafeGetInt(s["targetStoreId"], 0),
                            TargetStoreName = s.Value<string>("targetStoreName") ?? "",
                            ItemCount = ApiHelper.SafeGetInt(s["itemCount"], 0),
                            TotalQty = s.Value<double?>("totalQty") ?? 0,
                            SentQty = s.Value<double?>("sentQty") ?? 0,
                            RemainQty = s.Value<double?>("remainQty") ?? 0,
                            CreatedAt = s.Value<string>("createdAt") ?? "",
                            Remark = s.Value<string>("remark") ?? ""
                        });
                // The count is of rows actually added, so a response without a data array reports
                // 0.
                LblSourceHint.Text = string.Format("共 {0} 张可分拣来源单据（{1}）", _sources.Count, SourceTypeText);
            }
            catch (Exception ex)
            {
                MessageBox.Show("获取可分拣来源单据失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string SourceTypeText => SourceType == "replenish" ? "已审核未发完的补货单" : "待发货的配送单";

        /// <summary>
        /// Sends one request per ticked document and merges its items in turn. A failed response
        /// shows a message and moves on to the next document; an exception ends the run, and
        /// documents merged before it stay merged and recorded.
        /// </summary>
        private async System.Threading.Tasks.Task ExtractSelectedAsync()
        {
            var picked = _sources.Where(s => s.Checked).ToList();
            if (picked.Count == 0) { MessageBox.Show("请先勾选来源单据"); return; }
            // Captured once so every document in this run uses the same mode and source type.
            var sortType = SortType;
            var sourceType = SourceType;
            try
            {
                int added = 0, merged = 0;
                foreach (var s in picked)
                {
                    // A row with a blank number is skipped and never counts toward the save check
                    // on source numbers. A source already recorded in this order is skipped too.
                    if (string.IsNullOrEmpty(s.SourceNo) || _sourceNos.Contains(s.SourceNo)) continue;
                    // Only the source number is escaped; the two type values come from the combo
                    // tags and are inserted as they are.
                    var resp = JObject.Parse(await ApiHelper.GetAsync(
                        "/api/sort/pick-source-items?sourceType=" + sourceType + "&sourceNo=" + Uri.EscapeDataString(s.SourceNo) + "&sortType=" + sortType));
                    if (resp.Value<bool?>("success") != true)
                    {
                        MessageBox.Show("提取 " + s.SourceNo + " 失败：" + (resp.Value<string>("error") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        continue;
                    }
                    if (!(resp["data"] is JObject o)) continue;

                    if (o["items"] is JArray items)
                        foreach (var ii in items)
                        {
                            var pid = ApiHelper.SafeGetInt(ii["productId"], 0);
                            var tid = ApiHelper.SafeGetInt(ii["targetStoreId"], 0);
                            var qty = ii.Value<double?>("quantity") ?? 0;
                            // Merge key is the product plus target store. For example, two
                            // deliveries each with 5 of product 7 for store 3 give one row with
                            // Quantity 10; on a merge the Amount grows by qty times the row's
                            // price, rounded to 2 decimals.
                            var exist = _items.FirstOrDefault(x => x.ProductId == pid && x.TargetStoreId == tid);
                            if (exist == null)
                            {
                                _items.Add(new SortItemLine
                                {
                                    ProductId = pid,
                                    ProductCode = ii.Value<string>("productCode") ?? "",
                                    ProductName = ii.Value<string>("productName") ?? "",
                                    Barcode = ii.Value<string>("barcode") ?? "",
                                    Category = ii.Value<string>("category") ?? "",
                                    Unit = ii.Value<string>("unit") ?? "",
                                    Quantity = qty,
                                    Price = ii.Value<double?>("price") ?? 0,
                                    TargetStoreId = tid,
                                    TargetStoreName = ii.Value<string>("targetStoreName") ?? "",
                                    TargetNo = ii.Value<string>("targetNo") ?? "",
                                    SourceNo = ii.Value<string>("sourceNo") ?? s.SourceNo
                                });
                                // Counts new rows only; merges are counted separately for the
                                // completion message.
                                added++;
                            }
                            else { exist.Quantity += qty; exist.Amount = Math.Round(exist.Amount + qty * exist.Price, 2); exist.RaiseChanged(); merged++; }
                        }

                    // Allocations are gathered only in sort mode, and needs for the same product
                    // and store are summed the same way items are.
                    if (sortType == "sort" && o["allocations"] is JArray allocs)
                        foreach (var a in allocs)
                        {
                            var pid = ApiHelper.SafeGetInt(a["productId"], 0);
                            var tid = ApiHelper.SafeGetInt(a["targetStoreId"], 0);
                            var need = a.Value<double?>("needQty") ?? 0;
                            var exist = _allocations.FirstOrDefault(x => x.ProductId == pid && x.TargetStoreId == tid);
                            if (exist == null)
                                _allocations.Add(new SortAllocationLine
                                {
                                    ProductId = pid,
                                    ProductName = a.Value<string>("productName") ?? "",
                                    TargetStoreId = tid,
                                    TargetStoreName = a.Value<string>("targetStoreName") ?? "",
                                    TargetNo = a.Value<string>("targetNo") ?? "",
                                    NeedQty = need
                                });
                            else { exist.NeedQty += need; exist.RaiseChanged(); }
                        }

                    // Recorded only after a successful response with data, so a document that
                    // failed stays ticked and can be extracted again.
                    _sourceNos.Add(s.SourceNo);
                    s.Checked = false;
                }
                // Runs even when every ticked document was skipped, and the message then reports
                // zero new and zero merged rows.
                UpdateSummary();
                MessageBox.Show(string.Format("提取完成：新增 {0} 行，累加 {1} 行。请核对明细后保存。", added, merged), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("提取失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 明细

        private void BtnExtractSelected_Click(object sender, RoutedEventArgs e) { ExtractSelectedAsync(); }
        private void BtnClearItems_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) return;
            if (MessageBox.Show("确定清空当前拣货明细？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Clearing the source numbers as well lets the same documents be extracted again.
            _items.Clear();
            _allocations.Clear();
            _sourceNos.Clear();
            UpdateSummary();
        }

        /// <summary>
        /// Totals use Quantity times Price, not the stored Amount, and the amount to pick is
        /// clamped at zero: 10 needed and 12 picked shows 0. Quantities print with up to four
        /// decimals, so 2.50 shows as 2.5.
        /// </summary>
        private void UpdateSummary()
        {
            var qty = _items.Sum(x => x.Quantity);
            var picked = _items.Sum(x => x.PickedQty);
            var amt = _items.Sum(x => x.Quantity * x.Price);
            LblQtySummary.Text = string.Format("明细 {0} 行　应拣 {1}　已拣 {2}　待拣 {3}　金额 ¥{4}",
                _items.Count, qty.ToString("0.####", CultureInfo.InvariantCulture), picked.ToString("0.####", CultureInfo.InvariantCulture),
                Math.Max(0, qty - picked).ToString("0.####", CultureInfo.InvariantCulture), amt.ToString("N2", CultureInfo.InvariantCulture))
                + (SortType == "sort" ? string.Format("　分播需求 {0} 条", _allocations.Count) : "");
        }

        /// <summary>
        /// Enter in the quantity box takes the same path as the pick button.
        /// </summary>
        private void TxtPickQty_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) BtnPick_Click(sender, e); }

        /// <summary>为选中明细登记本次拣货数量，并按服务器返回更新已拣数量。</summary>
        private async void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            if (!(GridItems.SelectedItem is SortItemLine line)) { MessageBox.Show("请先在明细里选中要登记的一行"); return; }
            // Picks are registered against the server line id, so only lines that came from a
            // saved order qualify.
            if (line.Id <= 0) { MessageBox.Show("明细还没保存，请先点「保 存」再登记拣货"); return; }
            // Parsed with the invariant culture and NumberStyles.Any, so the decimal mark is "."
            // and a comma is read as a group separator.
            if (!double.TryParse((TxtPickQty.Text ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double qty) || qty <= 0)
            {
                MessageBox.Show("请在「本次拣货」里输入大于 0 的数量"); return;
            }
            try
            {
                // The server receives this pick's quantity as an increment for the line, with the
                // current user as picker.
                var body = JsonConvert.SerializeObject(new { id = _id, itemId = line.Id, qty, picker = CurrentSession.DisplayName });
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/sort/pick", body));
                if (resp.Value<bool?>("success") != true)
                {
                    MessageBox.Show("登记拣货失败：" + (resp.Value<string>("error") ?? resp.Value<string>("message") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var d = resp["data"] as JObject;
                if (d != null)
                {
                    // The server's running picked total replaces the local value; when it is
                    // absent the old value is kept.
                    line.PickedQty = d.Value<double?>("itemPickedQty") ?? line.PickedQty;
                    line.PickerName = CurrentSession.DisplayName;
                    line.RaiseChanged();
                }
                TxtPickQty.Text = "";
                UpdateSummary();
                // Whole-order remainder and status come from the response; with no data the label
                // shows 0 and an empty status.
                LblState.Text = "已登记拣货 " + qty.ToString("0.####", CultureInfo.InvariantCulture)
                    + "　整单待拣 " + (d == null ? 0 : d.Value<double?>("remainQty") ?? 0).ToString("0.####", CultureInfo.InvariantCulture)
                    + "　状态 " + (d == null ? "" : d.Value<string>("pickStatus") == "picked" ? "已拣完" : "拣货中");
            }
            catch (Exception ex)
            {
                MessageBox.Show("登记拣货失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 保存 / 审核

        /// <summary>
        /// 0 when no store is selected, which blocks saving.
        /// </summary>
        private int OutStoreId => (CmbOutStore.SelectedItem as SortStoreOption)?.Id ?? 0;
        private string OutStoreName => (CmbOutStore.SelectedItem as SortStoreOption)?.Name ?? "";

        /// <summary>
        /// Line Id and picked quantity are not sent; only the planned line data goes to the server.
        /// </summary>
        private JObject ToItemJson(SortItemLine l) => new JObject
        {
            ["productId"] = l.ProductId, ["productCode"] = l.ProductCode, ["productName"] = l.ProductName,
            ["barcode"] = l.Barcode, ["category"] = l.Category, ["unit"] = l.Unit, ["quantity"] = l.Quantity,
            ["price"] = l.Price, ["targetStoreId"] = l.TargetStoreId, ["targetStoreName"] = l.TargetStoreName,
            ["targetNo"] = l.TargetNo, ["sourceNo"] = l.SourceNo, ["sourceItemId"] = l.SourceItemId
        };

        private JObject ToAllocationJson(SortAllocationLine a) => new JObject
        {
            ["productId"] = a.ProductId, ["productName"] = a.ProductName, ["targetStoreId"] = a.TargetStoreId,
            ["targetStoreName"] = a.TargetStoreName, ["targetNo"] = a.TargetNo, ["needQty"] = a.NeedQty
        };

        /// <summary>
        /// Checks run in order: lines present, at least one source recorded, then a sorting store
        /// selected.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) { MessageBox.Show("请先提取来源单据生成拣货明细"); return; }
            if (_sourceNos.Count == 0) { MessageBox.Show("请先勾选并提取至少一张来源单据"); return; }
            if (OutStoreId <= 0) { MessageBox.Show("请选择分拣仓（做分拣的门店 / 仓库）"); return; }
            try
            {
                var its = new JArray();
                foreach (var l in _items) its.Add(ToItemJson(l));
                var allocs = new JArray();
                // In pick mode an empty allocations array is sent.
                if (SortType == "sort")
                    foreach (var a in _allocations) allocs.Add(ToAllocationJson(a));
                var body = new JObject
                {
                    ["sortType"] = SortType, ["sourceType"] = SourceType,
                    ["sourceNos"] = new JArray(_sourceNos.Select(x => (JToken)x)),
                    ["remark"] = TxtRemark.Text ?? "",
                    ["operatorId"] = CurrentSession.UserId, ["operatorName"] = CurrentSession.DisplayName,
                    ["outStoreId"] = OutStoreId, ["outStoreName"] = OutStoreName,
                    ["items"] = its, ["allocations"] = allocs
                }.ToString(Formatting.None);

                string resp;
                // An existing order is replaced with PUT on its id; a new one is created with
                // POST.
                if (_id > 0)
                    resp = await ApiHelper.PutAsync("/api/sort/orders/" + _id, body);
                else
                    resp = await ApiHelper.PostAsync("/api/sort/orders", body);
                var ro = JObject.Parse(resp);
                // Only on success is the parent told that data was saved; on failure the message
                // shows the server's error, then its message, then a generic text.
                if (ro.Value<bool?>("success") == true)
                {
                    _saved = true;
                    MessageBox.Show("保存成功。可逐行「登记拣货」，拣完后在列表页「分播」（仅播种式）。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    OnEditDone?.Invoke(true);
                }
                else
                    MessageBox.Show("保存失败：" + (ro.Value<string>("error") ?? ro.Value<string>("message") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Auditing needs a server id and a confirmation; the auditor is the current user's display
        /// name, and success notifies the parent as a save does.
        /// </summary>
        private async void BtnAuditNow_Click(object sender, RoutedEventArgs e)
        {
            if (_id <= 0) { MessageBox.Show("请先保存后再审核"); return; }
            if (MessageBox.Show("确定审核这张分拣单？审核后明细不可修改，仍可继续登记拣货。", "确认审核", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var body = JsonConvert.SerializeObject(new { auditor = CurrentSession.DisplayName });
                var resp = JObject.Parse(await ApiHelper.PostAsync(string.Format("/api/sort/orders/{0}/audit", _id), body));
                if (resp.Value<bool?>("success") == true)
                {
                    MessageBox.Show("审核成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    OnEditDone?.Invoke(true);
                }
                else
                    MessageBox.Show("审核失败：" + (resp.Value<string>("error") ?? resp.Value<string>("message") ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("审核失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region 关闭
        /// <summary>
        /// Plain close always reports false, while close-and-new reports whether the order was
        /// loaded or saved here.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => OnEditDone?.Invoke(false);
        private void BtnCloseAndNew_Click(object sender, RoutedEventArgs e) => OnEditDone?.Invoke(_saved);
        #endregion
    }
}
