/*
 * Lists point mall redemption orders one page at a time from the server, filtered by a status
 * choice and an optional keyword. The first Loaded event, a status change after that, the search
 * button, Enter in the keyword box and the prev/next buttons all go through LoadAsync. LoadAsync
 * refills the bound _rows collection, keeps the previous selection by id through
 * FirstOrDefaultById, and records _page and _total, which the paging buttons read. OrderRow holds
 * one grid row with its display text, and StatusOption feeds the status combo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 积分商城 → 兑换订单（读取 /api/mp-admin/point-mall/orders，这里只做展示）。
    /// </summary>
    public partial class PointMallOrdersControl : UserControl
    {
        private const int PageSize = 30;
        /// <summary>
        /// Bound once as the grid's ItemsSource and then cleared and refilled in place, so the grid
        /// follows each reload without being rebound.
        /// </summary>
        private readonly ObservableCollection<OrderRow> _rows = new ObservableCollection<OrderRow>();
        private int _page = 1;
        /// <summary>
        /// Set on the first Loaded; until then, status changes do not trigger a request.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Last total reported by the server; the pager label and BtnNext_Click derive the page
        /// count from it.
        /// </summary>
        private int _total;

        public PointMallOrdersControl()
        {
            InitializeComponent();
            GridOrders.ItemsSource = _rows;
            CboStatus.ItemsSource = new List<StatusOption>
            {
                new StatusOption { Value = -1, Text = "全部状态" },
                new StatusOption { Value = 0, Text = "待核销" },
                new StatusOption { Value = 1, Text = "已核销" },
                new StatusOption { Value = 2, Text = "已取消" }
            };
            CboStatus.SelectedIndex = 0;
            // The handler is attached after the initial selection, so setting SelectedIndex above
            // sends no request.
            CboStatus.SelectionChanged += async (s, e) => { if (_ready) await LoadAsync(1); };
            // Loaded can fire again when the control re-enters the visual tree; _ready limits the
            // automatic load to the first time.
            Loaded += async (s, e) => { if (_ready) return; _ready = true; await LoadAsync(1); };
        }

        private async Task LoadAsync(int page)
        {
            try
            {
                var kw = (TxtKeyword.Text ?? "").Trim();
                // Status -1 means all and is also used when nothing is selected; for example page
                // 2, status 0 and keyword abc give page=2&pageSize=30&status=0&keyword=abc.
                var q = new List<string> { "page=" + page, "pageSize=" + PageSize, "status=" + ((CboStatus.SelectedItem as StatusOption)?.Value ?? -1) };
                if (kw.Length > 0) q.Add("keyword=" + Uri.EscapeDataString(kw));
                var json = await ApiHelper.GetAsync("/api/mp-admin/point-mall/orders?" + string.Join("&", q), 10000);
                var resp = JObject.Parse(json ?? "{}");
                // A missing or false success flag counts as failure, and the current rows, page
                // and pager text are left unchanged.
                if (resp.Value<bool?>("success") != true)
                {
                    MessageBox.Show(resp.Value<string>("error") ?? "订单加载失败", "提示");
                    return;
                }
                // The selected id is read before Clear, because clearing the collection drops the
                // grid selection.
                var sel = (GridOrders.SelectedItem as OrderRow)?.Id ?? 0;
                _rows.Clear();
                // A missing or non-array rows field yields an empty page.
                foreach (var row in (resp["rows"] as JArray) ?? new JArray())
                {
                    _rows.Add(new OrderRow
                    {
                        Id = row.Value<int?>("id") ?? 0,
                        OrderNo = row.Value<string>("orderNo") ?? "",
                        MemberName = row.Value<string>("memberName") ?? "",
                        MemberPhone = row.Value<string>("memberPhone") ?? "",
                        ItemsText = row.Value<string>("itemsText") ?? "",
                        TotalPoints = row.Value<double?>("totalPoints") ?? 0,
                        Status = row.Value<int?>("status") ?? 0,
                        CreatedAt = row.Value<string>("createdAt") ?? ""
                    });
                }
                // An id of 0 means nothing was selected, and no row is reselected.
                var keep = _rows.FirstOrDefaultById(sel);
                if (keep != null) GridOrders.SelectedItem = keep;
                _page = page;
                // Without a total from the server, the count of rows on this page is used.
                _total = resp.Value<int?>("total") ?? _rows.Count;
                // For example, a total of 61 gives ceil(61/30) = 3 pages; a total of 0 still shows
                // 1 page.
                var pages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                LblPager.Text = string.Format("共 {0} 条，第 {1}/{2} 页", _total, _page, pages);
                // The summary appears only on page 1 and is blanked on later pages.
                LblSummary.Text = _page == 1 ? "共 " + _total + " 张兑换单" : "";
            }
            catch (Exception ex)
            {
                // Parse and request exceptions land here; _page, _total and the rows keep their
                // previous values.
                MessageBox.Show("订单加载失败：" + ex.Message, "提示");
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e) { await LoadAsync(1); }

        private async void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) await LoadAsync(1);
        }

        private async void BtnPrev_Click(object sender, RoutedEventArgs e) { if (_page > 1) await LoadAsync(_page - 1); }

        private async void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Same page-count formula as LoadAsync, so Next stops at the last page computed from
            // the latest total.
            var pages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
            if (_page < pages) await LoadAsync(_page + 1);
        }

        public sealed class OrderRow
        {
            public int Id { get; set; }
            public string OrderNo { get; set; }
            public string MemberName { get; set; }
            public string MemberPhone { get; set; }
            public string ItemsText { get; set; }
            public double TotalPoints { get; set; }
            public int Status { get; set; }
            public string CreatedAt { get; set; }
            /// <summary>
            /// Shows at most two decimals: 12.5 becomes "12.5 分" and 10 becomes "10 分".
            /// </summary>
            public string PointsText { get { return TotalPoints.ToString("0.##") + " 分"; } }
            /// <summary>
            /// Any status other than 1 or 2, including the default 0, shows as 待核销.
            /// </summary>
            public string StatusText
            {
                get
                {
                    if (Status == 1) return "已核销";
                    if (Status == 2) return "已取消";
                    return "待核销";
                }
            }
        }

        private sealed class StatusOption
        {
            public int Value { get; set; }
            public string Text { get; set; }
            /// <summary>
            /// Gives the combo its visible text when no display path or template is set.
            /// </summary>
            public override string ToString() { return Text ?? ""; }
        }
    }

    internal static class PointMallOrderRowExtensions
    {
        /// <summary>
        /// Returns the first row with a matching id, or null. Ids of zero or below are treated as
        /// no selection.
        /// </summary>
        public static PointMallOrdersControl.OrderRow FirstOrDefaultById(this IEnumerable<PointMallOrdersControl.OrderRow> rows, int id)
        {
            if (id <= 0) return null;
            foreach (var r in rows) if (r.Id == id) return r;
            return null;
        }
    }
}
