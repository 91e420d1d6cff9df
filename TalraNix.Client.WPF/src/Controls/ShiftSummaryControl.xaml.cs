/*
 * Shows a filterable list of shift handovers fetched from the server, with a modal detail window
 * for any one of them. The constructor binds the grid to the shared _shifts collection and presets
 * a 30-day date range. On Loaded, the store and operator combo boxes are filled first, and then
 * the handovers are queried using those selections and the chosen dates. Each query clears and
 * refills _shifts and recomputes the totals line. A double-click opens a window built in code,
 * whose payment lines come from parsing the row's PaymentSummary JSON text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ShiftSummaryControl : UserControl
    {
        /// <summary>
        /// Bound once to ShiftGrid in the constructor and refilled in place by LoadShiftsAsync, so
        /// the grid updates without being rebound.
        /// </summary>
        private ObservableCollection<ShiftRow> _shifts = new ObservableCollection<ShiftRow>();

        public ShiftSummaryControl()
        {
            InitializeComponent();
            ShiftGrid.ItemsSource = _shifts;

            // The default window runs from today minus 30 days through today, and these dates feed
            // the first query on Loaded.
            DpStart.SelectedDate = DateTime.Today.AddDays(-30);
            DpEnd.SelectedDate = DateTime.Today;
        }

        private async void ShiftSummaryControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Filters must load first because LoadShiftsAsync reads the CbStore and CbAccount
            // selections; both are set to index 0 (all) there, so the first query is not narrowed
            // by store or operator.
            await LoadFilterDataAsync();
            await LoadShiftsAsync();
        }

        /// <summary>
        /// Public refresh entry, declared async void. Each load is wrapped on its own so that a
        /// failure in one still lets the other run. It then reads the hosting MainWindow's private
        /// _isDarkMode field by reflection and passes it to ApplyTheme. If the host is not a
        /// MainWindow or the field is absent, the theme step is skipped.
        /// </summary>
        public async void ReloadData()
        {
            try { await LoadFilterDataAsync(); } catch { }
            try { await LoadShiftsAsync(); } catch { }
            var win = Window.GetWindow(this) as Views.MainWindow;
            if (win != null)
            {
                var field = win.GetType().GetField("_isDarkMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null)
                {
                    bool val = (bool)field.GetValue(win);
                    ApplyTheme(val);
                }
            }
        }

        /// <summary>
        /// Rebuilds both filter combo boxes from the server. Items are anonymous objects with Id
        /// and Name, which is why LoadShiftsAsync reads Id via reflection. Any exception is
        /// swallowed, so the combos keep whatever state they had reached.
        /// </summary>
        private async Task LoadFilterDataAsync()
        {
            try
            {
                // 加载门店
                var json = await ApiHelper.GetAsync("/api/stores?scope=view");
                var data = JObject.Parse(json);
                // A missing or non-array data field leaves CbStore untouched.
                var dataArr = data["data"] as JArray;
                if (dataArr != null)
                {
                    CbStore.Items.Clear();
                    CbStore.Items.Add(new { Id = 0, Name = "全部门店" });
                    // Rows come from StorePermissionHelper.ParseAndFilter on the raw JSON with the
                    // view scope, not from dataArr itself; dataArr only decides whether the list
                    // is rebuilt.
                    foreach (var s in StorePermissionHelper.ParseAndFilter(json, "view"))
                    {
                        CbStore.Items.Add(new { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" });
                    }
                    // Index 0 is the all-stores entry with Id 0, which LoadShiftsAsync treats as
                    // no store filter. The combo stays enabled only with more than two items; a
                    // single real store gives Count 2 and disables it.
                    CbStore.SelectedIndex = 0;
                    // 非多门店时禁用
                    CbStore.IsEnabled = CbStore.Items.Count > 2;
                }

                // 加载操作员
                var acctJson = await ApiHelper.GetAsync("/api/accounts");
                var acctData = JObject.Parse(acctJson);
                var acctArr = acctData["data"] as JArray;
                if (acctArr != null)
                {
                    CbAccount.Items.Clear();
                    CbAccount.Items.Add(new { Id = 0, Name = "全部操作员" });
                    foreach (var a in acctArr)
                    {
                        // The display name falls back from real_name to username to an empty
                        // string.
                        CbAccount.Items.Add(new { Id = ApiHelper.SafeGetInt(a, "id"), Name = a.Value<string>("real_name") ?? a.Value<string>("username") ?? "" });
                    }
                    CbAccount.SelectedIndex = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Quick-range buttons carry a day count as a string Tag, and the chosen button is
        /// highlighted before the dates change.
        /// </summary>
        private void BtnQuickDate_Click(object sender, RoutedEventArgs e)
        {
            Controls.QuickDateHelper.Highlight(sender);
            if (sender is Button btn && btn.Tag is string days)
            {
                // Tag "0" sets both dates to today. Any other Tag only moves the end date to today
                // and leaves the start date as it was.
                if (days == "0")
                {
                    DpStart.SelectedDate = DateTime.Today;
                    DpEnd.SelectedDate = DateTime.Today;
                }
                else
                {
                    DpEnd.SelectedDate = DateTime.Today;
                }
                // Not awaited; LoadShiftsAsync catches its own exceptions and reports them through
                // ErrorReportDialog.
                LoadShiftsAsync();
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            LoadShiftsAsync();
        }

        /// <summary>
        /// Queries handovers for the selected dates and filters, repopulates _shifts and writes
        /// running totals into TxtSummary. Payment method names are refreshed first, so grid and
        /// detail labels resolve codes against the current list.
        /// </summary>
        private async Task LoadShiftsAsync()
        {
            try
            {
                await PaymentMethodNames.RefreshAsync();
                // An unset date picker sends an empty parameter rather than leaving it out.
                var start = DpStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                var end = DpEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
                int storeId = 0;
                // Only indexes above 0 add a filter, since index 0 is the all entry. The Id is
                // read by reflection because the items are anonymous types.
                if (CbStore.SelectedIndex > 0 && CbStore.SelectedItem != null)
                {
                    var prop = CbStore.SelectedItem.GetType().GetProperty("Id");
                    if (prop != null) storeId = Convert.ToInt32(prop.GetValue(CbStore.SelectedItem));
                }
                int accountId = 0;
                if (CbAccount.SelectedIndex > 0 && CbAccount.SelectedItem != null)
                {
                    var prop = CbAccount.SelectedItem.GetType().GetProperty("Id");
                    if (prop != null) accountId = Convert.ToInt32(prop.GetValue(CbAccount.SelectedItem));
                }

                var url = $"/api/shift/handovers?startDate={Uri.EscapeDataString(start)}&endDate={Uri.EscapeDataString(end)}";
                // Ids of 0 are left off the URL; for example, store 3 with all operators appends
                // only &storeId=3.
                if (storeId > 0) url += $"&storeId={storeId}";
                if (accountId > 0) url += $"&accountId={accountId}";

                var json = await ApiHelper.GetAsync(url);
                var data = JObject.Parse(json);
                var dataArr = data["data"] as JArray;

                // Clearing happens only after the request and parse succeed, so a failed request
                // keeps the previous rows on screen.
                _shifts.Clear();
                int totalOrders = 0;
                // Only orders, sales, actual and recharge are totalled; discount and rounding
                // appear only in the detail window.
                double totalAmount = 0, totalActual = 0, totalRecharge = 0;

                if (dataArr != null && dataArr.Count > 0)
                {
                    foreach (var item in dataArr)
                    {
                        // Missing numeric fields default to 0 and missing strings to empty.
                        // PaymentSummary is kept as raw JSON text and parsed later by ShowDetail
                        // and PaymentSummaryDisplay.
                        var row = new ShiftRow
                        {
                            Id = ApiHelper.SafeGetInt(item, "id"),
                            AccountId = ApiHelper.SafeGetInt(item, "accountId"),
                            AccountName = item.Value<string>("accountName") ?? "",
                            StoreId = ApiHelper.SafeGetInt(item, "storeId"),
                            StoreName = item.Value<string>("storeName") ?? "",
                            StartTime = item.Value<string>("startTime") ?? "",
                            EndTime = item.Value<string>("endTime") ?? "",
                            TotalOrders = ApiHelper.SafeGetInt(item, "totalOrders"),
                            TotalAmount = item.Value<double?>("totalAmount") ?? 0,
                            TotalDiscount = item.Value<double?>("totalDiscount") ?? 0,
                            TotalRounding = item.Value<double?>("totalRounding") ?? 0,
                            TotalActual = item.Value<double?>("totalActual") ?? 0,
                            RechargeCount = ApiHelper.SafeGetInt(item, "rechargeCount"),
                            RechargeAmount = item.Value<double?>("rechargeAmount") ?? 0,
                            PaymentSummary = item.Value<string>("paymentSummary") ?? ""
                        };
                        _shifts.Add(row);
                        totalOrders += row.TotalOrders;
                        totalAmount += row.TotalAmount;
                        totalActual += row.TotalActual;
                        totalRecharge += row.RechargeAmount;
                    }
                }
                else
                {
                    // An empty or missing data array shows an information box and leaves the grid
                    // empty, while the summary still shows zero totals.
                    MessageBox.Show("暂无交班记录，请先在收银台进行交班操作", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // Example: two shifts with 10 and 5 orders and actual amounts of 100.5 and 20 give
                // 15 orders and ¥120.50 actual; all amounts are formatted to two decimals.
                TxtSummary.Text = $"共 {_shifts.Count} 次交班，总笔数 {totalOrders}，总销售 ¥{totalAmount:F2}，总实收 ¥{totalActual:F2}，总充值 ¥{totalRecharge:F2}";
            }
            catch (Exception ex) { Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex); }
        }

        private void ShiftGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts on the current selection, so nothing opens when no row is selected.
            if (ShiftGrid.SelectedItem is ShiftRow row)
            {
                ShowDetail(row);
            }
        }

        /// <summary>
        /// Builds a modal detail window entirely in code. Empty or malformed PaymentSummary text
        /// yields no payment lines instead of an exception.
        /// </summary>
        private void ShowDetail(ShiftRow row)
        {
            JArray payments;
            try { payments = string.IsNullOrEmpty(row.PaymentSummary) ? new JArray() : JArray.Parse(row.PaymentSummary); }
            catch { payments = new JArray(); }

            // Owned by and centered on the host window. The height follows the content, so the
            // number of payment lines sets the window size.
            var win = new Window
            {
                Title = "交班详情",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow
            };

            var panel = new StackPanel { Margin = new Thickness(20) };

            // 标题
            panel.Children.Add(new TextBlock
            {
                Text = "交班详情",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // 基本信息
            panel.Children.Add(CreateInfoRow("门店", row.StoreName));
            panel.Children.Add(CreateInfoRow("操作员", row.AccountName));
            panel.Children.Add(CreateInfoRow("交班时间", $"{row.StartTime} ~ {row.EndTime}"));
            panel.Children.Add(new Border { Height = 1, Background = ThemeManager.Brush("Border"), Margin = new Thickness(0, 8, 0, 8) });
            panel.Children.Add(CreateInfoRow("销售笔数", row.TotalOrders.ToString()));
            panel.Children.Add(CreateInfoRow("销售总额", $"¥{row.TotalAmount:F2}"));
            panel.Children.Add(CreateInfoRow("优惠金额", $"¥{row.TotalDiscount:F2}"));
            panel.Children.Add(CreateInfoRow("抹零金额", $"¥{row.TotalRounding:F2}"));
            // Actual amount is the only line passed bold, which gives it bold text and a fixed
            // highlight color.
            panel.Children.Add(CreateInfoRow("实收金额", $"¥{row.TotalActual:F2}", true));
            // The recharge line appears only when either the count or the amount is above zero.
            if (row.RechargeCount > 0 || row.RechargeAmount > 0)
            {
                panel.Children.Add(CreateInfoRow("充值金额", $"{row.RechargeCount}笔  ¥{row.RechargeAmount:F2}"));
            }

            // 分隔线
            panel.Children.Add(new Border { Height = 1, Background = ThemeManager.Brush("Border"), Margin = new Thickness(0, 8, 0, 8) });

            // 付款方式汇总
            panel.Children.Add(new TextBlock
            {
                Text = "付款方式汇总",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Each element is read for payMethod, orderCount and actualAmount; missing values show
            // as an empty name, 0 and ¥0.00.
            foreach (var p in payments)
            {
                var method = p.Value<string>("payMethod") ?? "";
                var cnt = p.Value<int?>("orderCount") ?? 0;
                var amt = p.Value<double?>("actualAmount") ?? 0;
                panel.Children.Add(CreateInfoRow(
                    GetPayMethodName(method),
                    $"{cnt}笔  ¥{amt:F2}"));
            }

            // 关闭按钮
            var closeBtn = new Button
            {
                Content = "关闭",
                Width = 120,
                Height = 36,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new System.Windows.Media.SolidColorBrush(ThemeManager.ColorOf("CardBg")),
                BorderThickness = new Thickness(0)
            };
            closeBtn.Click += (s, ev) => win.Close();
            panel.Children.Add(closeBtn);

            win.Content = panel;
            // ShowDialog blocks until the close button or the window chrome closes the window.
            win.ShowDialog();
        }

        /// <summary>
        /// The label docks left and the value docks right inside a DockPanel. When bold is set, the
        /// value uses bold text and a fixed color instead of the theme's TextPrimary color.
        /// </summary>
        private DockPanel CreateInfoRow(string label, string value, bool bold = false)
        {
            var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(ThemeManager.ColorOf("TextSecondary")),
                VerticalAlignment = VerticalAlignment.Center
            });

            var valueText = new TextBlock
            {
                Text = value,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            if (bold)
            {
                valueText.FontWeight = FontWeights.Bold;
                valueText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x35));
            }
            else
            {
                valueText.Foreground = new System.Windows.Media.SolidColorBrush(ThemeManager.ColorOf("TextPrimary"));
            }

            DockPanel.SetDock(valueText, Dock.Right);
            panel.Children.Add(valueText);
            return panel;
        }

        /// <summary>
        /// Static so that the nested ShiftRow class can call it from PaymentSummaryDisplay.
        /// </summary>
        private static string GetPayMethodName(string method)
        {
            return PaymentMethodNames.GetName(method);
        }

        public void ApplyTheme(bool isDark)
        {
        }

        /// <summary>
        /// One grid row, filled from a single handover JSON object by LoadShiftsAsync.
        /// </summary>
        public class ShiftRow
        {
            public int Id { get; set; }
            public int AccountId { get; set; }
            public string AccountName { get; set; } = "";
            public int StoreId { get; set; }
            public string StoreName { get; set; } = "";
            public string StartTime { get; set; } = "";
            public string EndTime { get; set; } = "";
            public int TotalOrders { get; set; }
            public double TotalAmount { get; set; }
            public double TotalDiscount { get; set; }
            public double TotalRounding { get; set; }
            public double TotalActual { get; set; }
            public int RechargeCount { get; set; }
            public double RechargeAmount { get; set; }
            public string PaymentSummary { get; set; } = "";

            /// <summary>
            /// Grid text for the payments. For example, two entries become "name:¥50.00 |
            /// name:¥20.00". Text that does not parse as a JSON array is shown unchanged.
            /// </summary>
            public string PaymentSummaryDisplay
            {
                get
                {
                    if (string.IsNullOrEmpty(PaymentSummary)) return "";
                    try
                    {
                        var arr = JArray.Parse(PaymentSummary);
                        var parts = new List<string>();
                        foreach (var item in arr)
                        {
                            var method = item.Value<string>("payMethod") ?? "";
                            var actual = item.Value<double?>("actualAmount") ?? 0;
                            parts.Add($"{GetPayMethodName(method)}:¥{actual:F2}");
                        }
                        return string.Join(" | ", parts);
                    }
                    catch { return PaymentSummary; }
                }
            }
        }
    }
}
