/*
 * Shows shift handover records from the server, filtered by date range, store and operator, with
 * client-side paging and a modal detail window built in code. On load it fills the store and
 * operator combo boxes first, then queries handovers. Each query rebuilds _shifts, and the pager's
 * callback slices that list into ShiftGrid. Combo box entries are anonymous objects, so their Id
 * is read back by reflection. Double-clicking a row or pressing its detail button opens a window
 * for that ShiftRow and parses its payment summary JSON only then.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Controls

{
    public partial class ShiftDetailControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created under ShiftGrid in the constructor; ShiftGrid.ItemsSource is only set through
        /// the callback attached to it.
        /// </summary>
        private PagerBar _pager;
         /// <summary>
         /// Holds the whole result of the last query; the grid shows one page of it at a time.
         /// </summary>
         private ObservableCollection<ShiftRow> _shifts = new ObservableCollection<ShiftRow>();

        public ShiftDetailControl()
        {
            InitializeComponent();
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;

            // Pages are 1-based: page 3 with size 20 skips 40 rows and shows rows 41 to 60. ToList
            // gives the grid a fixed page instead of a live query over _shifts.
            _pager = PagerBar.PlaceUnder(ShiftGrid);
            _pager.Attach(() => _shifts.Count,
                (page, size) => {
                    ShiftGrid.ItemsSource = _shifts.Skip((page - 1) * size).Take(size).ToList();
                });
        }

        /// <summary>
        /// Filters load before shifts because LoadShiftsAsync reads the combo box selections. If
        /// the filter load fails, both indexes stay at -1, which counts as no filter.
        /// </summary>
        private async void ShiftDetailControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadFilterDataAsync();
            await LoadShiftsAsync();

            // Read dark mode from MainWindow
            var mw = System.Windows.Window.GetWindow(this) as Views.MainWindow;
            if (mw != null)
            {
                // The private field is looked up by name; if MainWindow has no such field, no
                // theme is applied and no error is raised.
                var field = mw.GetType().GetField("_isDarkMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null) ApplyTheme((bool)field.GetValue(mw));
            }
        }

        private async System.Threading.Tasks.Task LoadFilterDataAsync()
        {
            // Any failure in either request is swallowed, so the combo boxes keep whatever items
            // they had.
            try
            {
                var sJson = await ApiHelper.GetAsync("/api/stores?scope=view");
                var sObj = Newtonsoft.Json.Linq.JObject.Parse(sJson);
                if (sObj["data"] is Newtonsoft.Json.Linq.JArray)
                {
                    CbStore.Items.Clear();
                    // Index 0 is a placeholder with Id 0, which LoadShiftsAsync reads as "no store
                    // filter".
                    CbStore.Items.Add(new { Id = 0, Name = "全部门店" });
                    // The rows added come from StorePermissionHelper filtering the raw JSON for
                    // the "view" scope, not from sObj directly.
                    var filtered = StorePermissionHelper.ParseAndFilter(sJson, "view");
                    foreach (var s in filtered.Cast<Newtonsoft.Json.Linq.JToken>())
                    {
                        CbStore.Items.Add(new { Id = ApiHelper.SafeGetInt(s,"id"), Name = s.Value<string>("name") ?? "" });
                    }
                    CbStore.SelectedIndex = 0;
                    // Enabled only when there are at least two real stores besides the
                    // placeholder. With one store the box stays locked on the placeholder, and
                    // queries send no storeId.
                    CbStore.IsEnabled = CbStore.Items.Count > 2;
                }
                var aJson = await ApiHelper.GetAsync("/api/accounts");
                var aData = Newtonsoft.Json.Linq.JObject.Parse(aJson)["data"] as Newtonsoft.Json.Linq.JArray;
                if (aData != null)
                {
                    CbAccount.Items.Clear();
                    // As with stores, index 0 with Id 0 means no operator filter. Each name falls
                    // back from real_name to username to an empty string.
                    CbAccount.Items.Add(new { Id = 0, DisplayName = "全部操作员" });
                    foreach (var a in aData)
                        CbAccount.Items.Add(new { Id = ApiHelper.SafeGetInt(a,"id"),
                            DisplayName = a.Value<string>("real_name") ?? a.Value<string>("username") ?? "" });
                    CbAccount.SelectedIndex = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Tag "0" moves the start date to today. Any other tag only sets the end date to today and
        /// keeps the current start date.
        /// </summary>
        private void BtnQuickDate_Click(object sender, RoutedEventArgs e) { QuickDateHelper.Highlight(sender);
            if (sender is Button btn && btn.Tag is string tag)
            {
                if (tag == "0") DpStart.SelectedDate = DateTime.Today;
                DpEnd.SelectedDate = DateTime.Today;
                // Fire-and-forget is used here because LoadShiftsAsync reports its own errors.
                _ = LoadShiftsAsync();
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e) { _ = LoadShiftsAsync(); }

        private async System.Threading.Tasks.Task LoadShiftsAsync()
        {
            try
            {
                // Dates go out as yyyy-MM-dd; a cleared picker sends an empty parameter.
                var start = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var end = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var storeId = 0;
                // Index 0 is the placeholder, so only a later item adds a filter. Reflection is
                // needed because the items are anonymous types with an Id property.
                if (CbStore.SelectedIndex > 0 && CbStore.SelectedItem != null)
                {
                    var p = CbStore.SelectedItem.GetType().GetProperty("Id");
                    if (p != null) storeId = Convert.ToInt32(p.GetValue(CbStore.SelectedItem));
                }
                var accountId = 0;
                if (CbAccount.SelectedIndex > 0 && CbAccount.SelectedItem != null)
                {
                    var p = CbAccount.SelectedItem.GetType().GetProperty("Id");
                    if (p != null) accountId = Convert.ToInt32(p.GetValue(CbAccount.SelectedItem));
                }

                // For example, store 5 and no operator gives
                // /api/shift/handovers?startDate=2024-01-01&endDate=2024-01-31&storeId=5.
                var url = $"/api/shift/handovers?startDate={Uri.EscapeDataString(start)}&endDate={Uri.EscapeDataString(end)}";
                if (storeId > 0) url += $"&storeId={storeId}";
                if (accountId > 0) url += $"&accountId={accountId}";

                var json = await ApiHelper.GetAsync(url);
                var data = JObject.Parse(json)["data"] as JArray;

                // The list is cleared before the result is checked, so an empty or missing data
                // array leaves the grid empty and shows the information message.
                _shifts.Clear();
                if (data != null && data.Count > 0)
                {
                    foreach (var t in data)
                    {
                        _shifts.Add(new ShiftRow
                        {
                            Id = ApiHelper.SafeGetInt(t,"id"),
                            AccountId = ApiHelper.SafeGetInt(t,"accountId"),
                            AccountName = t.Value<string>("accountName") ?? "",
                            StoreId = ApiHelper.SafeGetInt(t,"storeId"),
                            StoreName = t.Value<string>("storeName") ?? "",
                            StartTime = t.Value<string>("startTime") ?? "",
                            EndTime = t.Value<string>("endTime") ?? "",
                            TotalOrders = ApiHelper.SafeGetInt(t,"totalOrders"),
                            TotalAmount = t.Value<double?>("totalAmount") ?? 0,
                            TotalDiscount = t.Value<double?>("totalDiscount") ?? 0,
                            TotalRounding = t.Value<double?>("totalRounding") ?? 0,
                            TotalActual = t.Value<double?>("totalActual") ?? 0,
                            RechargeCount = ApiHelper.SafeGetInt(t,"rechargeCount"),
                            RechargeAmount = t.Value<double?>("rechargeAmount") ?? 0,
                            PaymentSummary = t.Value<string>("paymentSummary") ?? "",
                        });
                    }
                    
                }
                else
                {
            MessageBox.Show("暂无交班记录，请先在收银台进行交班操作", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
                // Runs after _shifts is rebuilt, whether or not rows came back, so the pager works
                // from the new count.
                _pager?.Reset();
                    _pager?.Refresh();
            }
            catch (Exception ex)
            {
            // Request, parse and conversion errors all land here and go to the error report
            // dialog, owned by the host window.
            Dialogs.ErrorReportDialog.ShowForError(System.Windows.Window.GetWindow(this), "加载失败", ex);
            }
        }

        private void ShiftGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ShiftGrid.SelectedItem is ShiftRow row)
                ShowDetail(row);
        }

        private void BtnViewDetail_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the row Id. It is looked up in the full _shifts list, not
            // just the current page; if there is no match, nothing happens.
            if (sender is Button btn && btn.Tag is int id)
            {
                var row = _shifts.FirstOrDefault(s => s.Id == id);
                if (row != null) ShowDetail(row);
            }
        }

        private void ShowDetail(ShiftRow row)
        {
            JArray paySummary;
            // An empty or malformed summary becomes an empty array, so the payment section shows
            // only its heading.
            try { paySummary = string.IsNullOrEmpty(row.PaymentSummary) ? new JArray() : JArray.Parse(row.PaymentSummary); }
            catch { paySummary = new JArray(); }

            // The window is owned by the host window and shown with ShowDialog, so the control
            // waits until it is closed.
            var win = new System.Windows.Window
            {
                Title = "交班明细",
                Width = 480,
                SizeToContent = System.Windows.SizeToContent.Height,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Window.GetWindow(this),
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStyle = System.Windows.WindowStyle.ToolWindow
            };

            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };

            // Title
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "交班明细", FontSize = 18, FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0,0,0,16)
            });

            // Info rows
            panel.Children.Add(CreateInfoRow("门店", row.StoreName));
            panel.Children.Add(CreateInfoRow("操作员", row.AccountName));
            panel.Children.Add(CreateInfoRow("交班时间", row.StartTime + " ~ " + row.EndTime));
            // A thin theme-coloured separator between the header info and the sales totals.
            panel.Children.Add(new Border { Height = 1, Background = ThemeManager.Brush("Border"), Margin = new System.Windows.Thickness(0,8,0,8) });
            panel.Children.Add(CreateInfoRow("销售笔数", row.TotalOrders.ToString()));
            panel.Children.Add(CreateInfoRow("销售总额", "¥" + row.TotalAmount.ToString("F2")));
            panel.Children.Add(CreateInfoRow("优惠金额", "¥" + row.TotalDiscount.ToString("F2")));
            panel.Children.Add(CreateInfoRow("抹零金额", "¥" + row.TotalRounding.ToString("F2")));
            // Only the actual amount row passes bold, which gets the fixed highlight colour.
            panel.Children.Add(CreateInfoRow("实收金额", "¥" + row.TotalActual.ToString("F2"), true));

            // The recharge row appears only when the count or the amount is positive.
            if (row.RechargeCount > 0 || row.RechargeAmount > 0)
                panel.Children.Add(CreateInfoRow("充值金额", string.Format("{0}笔  ¥{1:F2}", row.RechargeCount, row.RechargeAmount)));

            // Payment summary
            panel.Children.Add(new Border { Height = 1, Background = ThemeManager.Brush("Border"), Margin = new System.Windows.Thickness(0,8,0,8) });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "付款方式汇总", FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0,0,0,8)
            });

            // Each entry is read for payMethod, orderCount and actualAmount; missing values become
            // "" or 0. For example, 3 orders totalling 125.5 shows as "3笔  ¥125.50".
            foreach (var p in paySummary)
            {
                var method = p.Value<string>("payMethod") ?? "";
                var cnt = p.Value<int?>("orderCount") ?? 0;
                var amt = p.Value<double?>("actualAmount") ?? 0;
                panel.Children.Add(CreateInfoRow(GetPayMethodName(method), string.Format("{0}笔  ¥{1:F2}", cnt, amt)));
            }

            // Close button
            var btn = new System.Windows.Controls.Button { Content = "关闭", Width = 120, Height = 36, Margin = new System.Windows.Thickness(0,16,0,0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Background = new System.Windows.Media.SolidColorBrush(ThemeManager.ColorOf("CardBg")), BorderThickness = new System.Windows.Thickness(0) };
            btn.Click += (s, ev) => win.Close();
            panel.Children.Add(btn);

            win.Content = panel;
            win.ShowDialog();
        }

        /// <summary>
        /// The label keeps the default left dock and the value is docked right and right-aligned,
        /// so values line up along the right edge.
        /// </summary>
        private System.Windows.Controls.DockPanel CreateInfoRow(string label, string value, bool bold = false)
        {
            var dp = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0,2,0,2) };
            dp.Children.Add(new System.Windows.Controls.TextBlock { Text = label, FontSize = 13, Foreground = new System.Windows.Media.SolidColorBrush(ThemeManager.ColorOf("TextSecondary")), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var val = new System.Windows.Controls.TextBlock { Text = value, FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The bold value uses a fixed RGB colour, not a theme key, so it looks the same in
            // every theme; normal values use TextPrimary.
            if (bold) { val.FontWeight = System.Windows.FontWeights.Bold; val.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x35)); }
            else { val.Foreground = new System.Windows.Media.SolidColorBrush(ThemeManager.ColorOf("TextPrimary")); }
            System.Windows.Controls.DockPanel.SetDock(val, System.Windows.Controls.Dock.Right);
            dp.Children.Add(val);
            return dp;
        }

        private static string GetPayMethodName(string method)
        {
            // The mapping from method codes to display names lives entirely in PaymentMethodNames.
            return Services.PaymentMethodNames.GetName(method);
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>
        /// One handover row from the API. PaymentSummary keeps the raw JSON array text and is
        /// parsed only when the detail window opens; strings default to empty so the display code
        /// never gets null.
        /// </summary>
        public class ShiftRow
        {
            public int Id { get; set; }
            public int AccountId { get; set; }
            public int StoreId { get; set; }
            public int TotalOrders { get; set; }
            public double TotalAmount { get; set; }
            public double TotalDiscount { get; set; }
            public double TotalRounding { get; set; }
            public double TotalActual { get; set; }
            public int RechargeCount { get; set; }
            public double RechargeAmount { get; set; }
            public string AccountName { get; set; } = "";
            public string StoreName { get; set; } = "";
            public string StartTime { get; set; } = "";
            public string EndTime { get; set; } = "";
            public string PaymentSummary { get; set; } = "";
        }
    }
}
