/*
 * Shows expiry records in one of three modes fixed at construction: "stock", "register" or "flow",
 * with any other value treated as "stock". On the first Loaded event it fills the store box and
 * fetches up to MaxRows rows from /api/expiry/report into _all, and the pager slices that list
 * locally through ShowPage. After each load it shows a summary line, fetched from the server or,
 * in flow mode, counted locally. In stock mode rows can be voided and in register mode deleted;
 * both post the row id and reload on success. The _loading flag drops report requests that arrive
 * while one is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 效期表：复用同一控件，不同「子tab」通过选项卡参数切换查询与操作范围。
    /// </summary>
    public partial class ExpiryReportControl : UserControl
    {
        /// <summary>
        /// Gives the control the parameterless constructor that XAML instantiation needs, and
        /// defaults it to the stock tab.
        /// </summary>
        public ExpiryReportControl() : this("stock") { }

        /// <summary>
        /// Every row of the last successful report; it is the only source the pager and ShowPage
        /// read from.
        /// </summary>
        private readonly List<ExpiryRowItem> _all = new List<ExpiryRowItem>();
        /// <summary>
        /// Sent as pageSize on a single page-1 request, so the server never returns more rows than
        /// this.
        /// </summary>
        private const int MaxRows = 500;
        private bool _loading;

        /// <summary>效期表的「子tab」：stock=库存批次 / register=自由登记 / flow=批次流水。</summary>
        private readonly string _tab;
        /// <summary>
        /// Total reported by the server, which can exceed _all.Count when more than MaxRows rows
        /// match; only the flow summary uses it.
        /// </summary>
        private int _totalCount;

        public ExpiryReportControl(string tab)
        {
            InitializeComponent();
            // Normalises the mode so later string comparisons need to handle only the three known
            // values.
            _tab = tab == "register" || tab == "flow" ? tab : "stock";
            // The hint text depends only on the mode, so it is set once here and never changes.
            TxtHint.Text = _tab == "flow"
                ? "每一次入库(+)与出库扣减(-)的批次变动记录，只读"
                : (_tab == "register"
                    ? "只记录有这种效期的货、不扣减库存（模式3），临近到期红色提醒，人工核实后删除即不再提醒"
                    : "会按出库方式扣减的效期批次（模式1强制选择 / 模式2自动最老），临近到期红色提醒，核实后作废不再参与出库扣减");
            // Must run after InitializeComponent, because it toggles columns and buttons that the
            // XAML creates.
            ApplyTab();

            // 首次进入 Tab 时 Loaded 才加载一次，之后不再自动刷新。
            Loaded += ExpiryReportControl_Loaded;
            // The pager gets the row count and a page callback; all paging happens in memory over
            // _all, with no further server calls.
            Pager.Attach(() => _all.Count, (page, size) => ShowPage(page, size));
        }

        private void ExpiryReportControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again whenever the control re-enters the visual tree, and a filled
            // store box marks the data as already loaded. If LoadStores failed and left the box
            // empty, the next Loaded tries again.
            if (CmbStore.Items.Count > 0) return;
            // LoadStores is not awaited, so LoadReport may run before the box is filled;
            // SelectedStoreId then gives 0, the same Tag as the all-stores entry.
            LoadStores();
            LoadReport();
        }

        private async void LoadStores()
        {
            try
            {
                string response = await ApiHelper.GetAsync("/api/stores?scope=view");
                if (string.IsNullOrEmpty(response)) return;
                var data = JObject.Parse(response);
                // Any failure leaves the box untouched; exceptions are swallowed below.
                if ((data["success"]?.Value<bool>() ?? false) == false) return;

                CmbStore.Items.Clear();
                // Tag 0 stands for all stores and matches the fallback value of SelectedStoreId.
                CmbStore.Items.Add(new ComboBoxItem { Content = "所有门店", Tag = 0 });
                foreach (var item in StorePermissionHelper.ParseAndFilter(response, "view"))
                    CmbStore.Items.Add(new ComboBoxItem
                    {
                        Content = item["name"]?.Value<string>() ?? "",
                        Tag = item["id"]?.Value<int>() ?? 0
                    });

                CmbStore.SelectedIndex = 0;
                // The box stays disabled unless there are at least two real stores besides the
                // all-stores entry.
                CmbStore.IsEnabled = CmbStore.Items.Count > 2;
            }
            catch { }
        }

        /// <summary>
        /// Tag holds a boxed int, so as int? unboxes it; with no selection, or a non-int Tag, the
        /// result is 0.
        /// </summary>
        private int SelectedStoreId
            => (CmbStore.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;

        private async void LoadReport()
        {
            // A second query while one is in flight is dropped, not queued.
            if (_loading) return;
            _loading = true;
            try
            {
                string tab = _tab;
                string keyword = (TxtKeyword.Text ?? "").Trim();
                // The warning filter is forced to 0 in flow mode, and the keyword is URL-escaped.
                // For example, storeId 3 with "stock" gives
                // ...storeId=3&tab=stock&page=1&pageSize=500&onlyWarning=...
                string url = "/api/expiry/report?storeId=" + SelectedStoreId
                             + "&tab=" + tab
                             + "&page=1&pageSize=" + MaxRows
                             + "&onlyWarning=" + ((tab != "flow" && (ChkOnlyWarning.IsChecked ?? false)) ? "1" : "0")
                             + "&keyword=" + Uri.EscapeDataString(keyword);

                // An empty or malformed response makes Parse throw, which the catch below reports.
                var data = JObject.Parse(await ApiHelper.GetAsync(url));
                if ((data["success"]?.Value<bool>() ?? false) == false)
                {
                    // Prefers "message", then "error", then a generic text; the rows already shown
                    // are kept.
                    MessageBox.Show(data["message"]?.ToString() ?? data["error"]?.ToString() ?? "效期数据加载失败");
                    return;
                }

                // The list is cleared only after a successful response, so a failed query leaves
                // the previous rows on screen.
                _all.Clear();
                _totalCount = data["total"]?.Value<int>() ?? 0;
                if (data["data"] is JArray rows)
                    foreach (var row in rows)
                    {
                        string docType = row["documentType"]?.ToString() ?? "";
                        // Missing fields default to empty or zero. In CreatedAt, the T separator
                        // of an ISO timestamp is replaced by a space for display.
                        _all.Add(new ExpiryRowItem
                        {
                            Id = ApiHelper.SafeGetInt(row["id"]),
                            StoreName = row["storeName"]?.ToString() ?? "",
                            ProductName = row["productName"]?.ToString() ?? "",
                            ProductionDate = row["productionDate"]?.ToString() ?? "",
                            ExpiryDateText = row["expiryDate"]?.ToString() ?? "",
                            Quantity = row["quantity"]?.Value<double>() ?? 0,
                            RemainDays = row["remainDays"]?.Value<int>() ?? 0,
                            Warning = row["warning"]?.Value<bool>() ?? false,
                            SourceNo = row["sourceNo"]?.ToString() ?? "",
                            CreatedAt = (row["createdAt"]?.ToString() ?? "").Replace("T", " ").Trim(),
                            // 批次流水 Tab：本次变动与单据信息
                            ChangeQuantity = row["changeQuantity"]?.Value<double>() ?? 0,
                            DocumentType = docType,
                            DocumentTypeText = BadgePalette.GetText(docType),
                            DocumentNo = row["documentNo"]?.ToString() ?? "",
                            OperatorName = row["operatorName"]?.ToString() ?? ""
                        });
                    }

                // Runs after _all is rebuilt, because the pager reads the count and calls ShowPage
                // through the delegates given in the constructor.
                Pager.Reset();
                Pager.Refresh();
                // Not awaited; the summary updates on its own and its errors are ignored.
                LoadSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show("效期数据加载失败: " + ex.Message);
            }
            finally
            {
                // Runs on every exit path, including the early return after a failure message, so
                // later queries are not blocked.
                _loading = false;
            }
        }

        private async void LoadSummary()
        {
            if (_tab == "flow")
            {
                // 批次流水 Tab：汇总即记录总数，仅作提示
                TxtSummary.Text = "共 " + (_totalCount > 0 ? _totalCount : _all.Count) + " 条批次流水（入库 + / 出库 -，只读）";
                TxtSummary.Foreground = (Brush)FindResource("TextSecondary");
                return;
            }
            try
            {
                var data = JObject.Parse(await ApiHelper.GetAsync("/api/expiry/summary?storeId=" + SelectedStoreId));
                if ((data["success"]?.Value<bool>() ?? false) == false || !(data["data"] is JObject s))
                {
                    TxtSummary.Text = "";
                    return;
                }
                bool isRegister = _tab == "register";
                // Register mode reads the register* counters and stock mode the batch* ones; a
                // missing key counts as 0.
                int count = isRegister ? (s.Value<int?>("registerCount") ?? 0) : (s.Value<int?>("batchCount") ?? 0);
                int warning = isRegister ? (s.Value<int?>("registerWarning") ?? 0) : (s.Value<int?>("batchWarning") ?? 0);
                TxtSummary.Text = "共 " + count + " 条，其中 " + warning + " 条即将到期或已过期"
                                  + (warning > 0 ? "（请尽快核实处理）" : "");
                // Any warning turns the text red; with none it uses the TextSecondary resource.
                TxtSummary.Foreground = warning > 0 ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : (Brush)FindResource("TextSecondary");
            }
            catch { }
        }

        private void ShowPage(int page, int size)
        {
            // Clamps bad input: page 0 becomes 1 and size 0 becomes 20. For example, page 3 with
            // size 20 skips 40 rows and shows rows 41 to 60.
            int pageNo = page < 1 ? 1 : page;
            int pageSize = size < 1 ? 20 : size;
            // ToList takes a snapshot, so the grid does not hold a deferred query over _all while
            // _all is being rebuilt.
            Grid.ItemsSource = _all.Skip((pageNo - 1) * pageSize).Take(pageSize).ToList();
        }

        /// <summary>按子tab切换列显示与操作范围（同一控件承载三个子tab，避免三份重复代码）。</summary>
        private void ApplyTab()
        {
            // Flow mode swaps the batch columns for the change and document columns; the other two
            // modes share one layout.
            bool flow = _tab == "flow";
            bool isRegister = _tab == "register";
            var normal = flow ? Visibility.Collapsed : Visibility.Visible;
            var flowOnly = flow ? Visibility.Visible : Visibility.Collapsed;

            ColProdDate.Visibility = normal;
            ColExpiryDate.Visibility = normal;
            ColQuantity.Visibility = normal;
            ColRemain.Visibility = normal;
            ColSource.Visibility = normal;
            ColCreated.Visibility = normal;
            ColChange.Visibility = flowOnly;
            ColDocType.Visibility = flowOnly;
            ColDocNo.Visibility = flowOnly;
            ColOperator.Visibility = flowOnly;
            ColFlowTime.Visibility = flowOnly;

            // Voiding applies only to stock batches and deleting only to register entries; flow
            // mode has neither.
            BtnVoid.Visibility = _tab == "stock" ? Visibility.Visible : Visibility.Collapsed;
            BtnDelete.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
            ChkOnlyWarning.IsEnabled = !flow;
        }

        private void BtnQuery_Click(object sender, RoutedEventArgs e) => LoadReport();

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the query, and marking it handled stops further processing of the key.
            if (e.Key == Key.Return) { LoadReport(); e.Handled = true; }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            TxtKeyword.Text = "";
            ChkOnlyWarning.IsChecked = false;
            // Index 0 is the all-stores entry; the guard skips selection before LoadStores has
            // filled the box.
            if (CmbStore.Items.Count > 0) CmbStore.SelectedIndex = 0;
            LoadReport();
        }

        private async void BtnVoid_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the single selected grid row, and the row id is what the server receives.
            if (!(Grid.SelectedItem is ExpiryRowItem row))
            {
                MessageBox.Show("请先在列表里选中一行");
                return;
            }
            if (MessageBox.Show("确认作废商品「" + row.ProductName + "」" + row.ExpiryDateText + " 的批次库存？作废后不再参与出库扣减。",
                    "确认作废", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            try
            {
                // On success the whole report is reloaded, which also refreshes the summary
                // counts.
                var data = JObject.Parse(await ApiHelper.PostAsync("/api/expiry/batch/void", new { id = row.Id }));
                if (data["success"]?.Value<bool>() ?? false)
                {
                    MessageBox.Show("已作废 1 条批次库存");
                    LoadReport();
                }
                else
                {
                    MessageBox.Show(data["message"]?.ToString() ?? "作废失败");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("作废失败: " + ex.Message);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(Grid.SelectedItem is ExpiryRowItem row))
            {
                MessageBox.Show("请先在列表里选中一行");
                return;
            }
            // Falls back to a generic phrase when the row has no expiry date text.
            string date = string.IsNullOrEmpty(row.ExpiryDateText) ? "该条效期" : row.ExpiryDateText + " 的效期";
            if (MessageBox.Show("确认已人工核实商品「" + row.ProductName + "」" + date + "？删除后系统不再提醒此效期。",
                    "确认核实", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            try
            {
                var data = JObject.Parse(await ApiHelper.PostAsync("/api/expiry/register/delete", new { id = row.Id }));
                if (data["success"]?.Value<bool>() ?? false)
                {
                    MessageBox.Show("已删除 1 条效期登记（系统不再提醒）");
                    LoadReport();
                }
                else
                {
                    MessageBox.Show(data["message"]?.ToString() ?? "删除失败");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Row model bound to the grid; the *Text properties are computed from the raw values, so
        /// they always match them.
        /// </summary>
        public class ExpiryRowItem
        {
            public int Id { get; set; }
            public string StoreName { get; set; } = "";
            public string ProductName { get; set; } = "";
            public string ProductionDate { get; set; } = "";
            public string ExpiryDateText { get; set; } = "";
            public double Quantity { get; set; }
            /// <summary>
            /// Zero or negative shows a dash; 2.5 shows "2.5" and 3 shows "3".
            /// </summary>
            public string QuantityText => Quantity > 0 ? Quantity.ToString("0.##") : "—";
            public int RemainDays { get; set; }
            /// <summary>
            /// Negative values mean already expired: -3 shows "已过期 3 天", and 0 shows "剩 0 天".
            /// </summary>
            public string RemainDaysText => RemainDays < 0 ? "已过期 " + (-RemainDays) + " 天" : "剩 " + RemainDays + " 天";
            public bool Warning { get; set; }
            public string SourceNo { get; set; } = "";
            public string CreatedAt { get; set; } = "";

            // 批次流水子tab：本次变动与单据信息
            /// <summary>本次变动数量（+ 入库 / - 出库）。</summary>
            public double ChangeQuantity { get; set; }
            /// <summary>本次变动数量（带显式正负号）。</summary>
            public string ChangeQuantityText => ChangeQuantity > 0 ? "+" + ChangeQuantity.ToString("0.##") : ChangeQuantity.ToString("0.##");
            /// <summary>是否出库流水。</summary>
            public bool IsNegativeChange => ChangeQuantity < 0;
            /// <summary>单据类型代码。</summary>
            public string DocumentType { get; set; } = "";
            /// <summary>单据类型名称，取自 BadgePalette.GetText(code)。</summary>
            public string DocumentTypeText { get; set; } = "";
            /// <summary>单据编号。</summary>
            public string DocumentNo { get; set; } = "";
            /// <summary>操作员名。</summary>
            public string OperatorName { get; set; } = "";
        }
    }
}
