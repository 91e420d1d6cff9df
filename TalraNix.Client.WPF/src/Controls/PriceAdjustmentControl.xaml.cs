/*
 * Lists price adjustment orders filtered by status and date range, pages them client-side, and
 * opens, audits or deletes single orders. LoadOrders fetches the whole filtered list into _rows,
 * and the pager shows one slice of it in DgOrders at a time, so reloads and the CSV export both
 * work from _rows. Create, view and edit open a PriceAdjustmentEditControl in a main-window tab
 * whose OnEditDone closes the tab and reloads the list after a save. Audit and delete ask for
 * confirmation, call the server and reload on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PriceAdjustmentControl : UserControl
    {
        /// <summary>
        /// Full result of the last successful load; each reload replaces it rather than appending.
        /// </summary>
        private List<PriceAdjustmentOrderItem> _rows = new List<PriceAdjustmentOrderItem>();
        private PagerBar _pager;

        public PriceAdjustmentControl()
        {
            InitializeComponent();
        }

        private async void PriceAdjustmentControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!DpStart.SelectedDate.HasValue) DpStart.SelectedDate = DateTime.Today;
            if (!DpEnd.SelectedDate.HasValue) DpEnd.SelectedDate = DateTime.Today;
            // Loaded can fire again when the control re-enters the visual tree, so the pager is
            // placed and attached only once, while the list reloads every time.
            if (_pager == null)
            {
                _pager = PagerBar.PlaceUnder(DgOrders);
                _pager.Attach(() => _rows.Count, (page, size) =>
                {
                    // Pages start at 1: page 3 with size 20 skips 40 rows and shows rows 41–60,
                    // and the last page may be shorter.
                    DgOrders.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList();
                });
            }
            await LoadOrders();
        }

        async Task LoadOrders()
        {
            try
            {
                // No selection or an empty tag leaves the status filter out of the query.
                var status = (CmbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
                var startDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var endDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                // Each filter appends name=value&, so with filters the URL ends in a trailing &,
                // and with none it ends in a bare ?.
                var url = "/api/price-adjustment/orders?";
                if (!string.IsNullOrEmpty(status)) url += "status=" + status + "&";
                if (!string.IsNullOrEmpty(startDate)) url += "startDate=" + startDate + "&";
                if (!string.IsNullOrEmpty(endDate)) url += "endDate=" + endDate + "&";

                var response = JObject.Parse(await ApiHelper.GetAsync(url, 10000));
                // A missing or non-array data field is treated as empty, which clears the grid.
                var data = response["data"] as JArray ?? new JArray();

                var rows = new List<PriceAdjustmentOrderItem>();
                foreach (var item in data)
                {
                    rows.Add(new PriceAdjustmentOrderItem
                    {
                        Id = item.Value<int>("id"),
                        OrderNo = item.Value<string>("order_no") ?? "",
                        StoreId = item.Value<int>("store_id"),
                        StoreName = item.Value<string>("store_name") ?? "",
                        Status = item.Value<string>("status") ?? "",
                        StatusText = item.Value<string>("status") == "approved" ? "已审核" : "待审核",
                        Remark = item.Value<string>("remark") ?? "",
                        CreatorName = item.Value<string>("operator_name") ?? item.Value<string>("operator") ?? "",
                        OrderDate = item.Value<string>("created_at") ?? "",
                        ItemCount = item.Value<int>("item_count")
                    });
                }
                // Rows are swapped in only after every item converted; an exception keeps the
                // previous list and just shows a message.
                _rows = rows;
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载调价单失败: " + ex.Message);
            }
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            OpenEditTab(0, false);
        }

        private void CmbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection events raised before the control has loaded; the Loaded handler
            // performs the first load.
            if (IsLoaded) _ = LoadOrders();
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadOrders();
        }

        private void BtnView_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.DataContext as PriceAdjustmentOrderItem;
            if (row == null) return;
            OpenEditTab(row.Id, true);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.DataContext as PriceAdjustmentOrderItem;
            if (row == null) return;
            OpenEditTab(row.Id, false);
        }

        private void OpenEditTab(int id, bool readOnly)
        {
            var mainWin = System.Windows.Window.GetWindow(this) as TalraNix.Client.WPF.Views.MainWindow;
            if (mainWin == null) return;

            // Existing orders get one key per id, while every new order uses the same key.
            string tabKey = id > 0 ? $"price_adj_edit_{id}" : "price_adj_edit_new";
            string tabTitle = id > 0 ? (readOnly ? "查看调价单" : "编辑调价单") : "新建调价单";

            var editor = new PriceAdjustmentEditControl(id, readOnly);
            // On success the tab is marked saved before it is closed and the list is reloaded; on
            // cancel it is only closed.
            editor.OnEditDone += (bool success) =>
            {
                if (success) mainWin.MarkTabSaved(tabKey);
                mainWin.CloseCustomTab(tabKey);
                if (success) _ = LoadOrders();
            };

            if (!readOnly)
            {
                // Only editable tabs get the close-and-new hook, whose callback reopens a blank
                // order through this same method.
                DocumentEditHelper.AttachCloseAndNew(editor, () => OpenEditTab(0, false));
            }

            mainWin.OpenCustomTab(tabKey, tabTitle, editor, "price");
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.DataContext as PriceAdjustmentOrderItem;
            if (row == null) return;

            var result = System.Windows.MessageBox.Show(
                $"确认审核调价单 {row.OrderNo}？审核后将更新商品价格。",
                "确认审核", System.Windows.MessageBoxButton.YesNo);
            // Any answer other than Yes, including closing the box, cancels the audit.
            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                // The id is an int, so concatenation yields valid JSON, e.g. id 42 becomes
                // {"id":42}.
                var json = "{\"id\":" + row.Id + "}";
                var response = JObject.Parse(await ApiHelper.PostAsync("/api/price-adjustment/audit", json));
                if (response.Value<bool>("success"))
                {
                    System.Windows.MessageBox.Show("审核成功");
                    await LoadOrders();
                }
                else
                {
                    System.Windows.MessageBox.Show("审核失败: " + (response.Value<string>("error") ?? "未知错误"));
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("审核失败: " + ex.Message);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.DataContext as PriceAdjustmentOrderItem;
            if (row == null) return;

            var result = System.Windows.MessageBox.Show(
                $"确认删除调价单 {row.OrderNo}？",
                "确认删除", System.Windows.MessageBoxButton.YesNo);
            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                // The id goes in the query string; a failure reply shows only a generic message,
                // without the server's error text.
                var httpResponse = await ApiHelper.DeleteAsync("/api/price-adjustment/orders?id=" + row.Id);
                var response = JObject.Parse(httpResponse);
                if (response.Value<bool>("success"))
                {
                    System.Windows.MessageBox.Show("删除成功");
                    await LoadOrders();
                }
                else
                {
                    System.Windows.MessageBox.Show("删除失败");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("删除失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 应用主题颜色
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // DgOrders holds only the current page slice, so the whole loaded list is put in it
                // for the export and the pager restores the current page afterwards.
                DgOrders.ItemsSource = _rows.ToList();
                TalraNix.Client.WPF.Services.TableExportService.ExportGrid(DgOrders);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("导出失败: " + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs in finally, so a failed export also puts the grid back to the current page
                // slice.
                if (_pager != null) _pager.Refresh();
            }
        }
    }

    /// <summary>
    /// One row of the order list as mapped in LoadOrders; the three Can* flags derive from Status
    /// and are true only when it is exactly pending.
    /// </summary>
    public class PriceAdjustmentOrderItem
    {
        public int Id { get; set; }
        public string OrderNo { get; set; } = "";
        public int StoreId { get; set; }
        public string StoreName { get; set; } = "";
        public string Status { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatorName { get; set; } = "";
        public string OrderDate { get; set; } = "";
        public int ItemCount { get; set; }
        public bool CanAudit => Status == "pending";
        public bool CanEdit => Status == "pending";
        public bool CanDelete => Status == "pending";
    }
}
