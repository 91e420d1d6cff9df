/*
 * Lets the user pick a date range, a category and products, preview how many retail orders match
 * on the server, and then delete them either softly or permanently; it also shows and can purge
 * the soft-deleted archive. Loading fills the category list and the archive summary once. Preview
 * and execute both send the same filter body from BuildFilterBody, and execute always runs a fresh
 * preview first, which stores the counts in _lastOrderCount and _lastItemCount for the
 * confirmation text. Each destructive action goes through a yes/no dialog and then AskPassword,
 * whose only accepted input is today's date, before the POST is sent; successes are prepended to
 * the on-screen log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class RetailCleanupControl : UserControl
    {
        /// <summary>
        /// Loaded can fire again when the control is re-added to a visual tree, so this flag keeps
        /// categories and the archive from loading more than once.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set by the latest preview (and zeroed by reset); execute reads these for its zero check
        /// and confirmation text.
        /// </summary>
        private int _lastOrderCount;
        private int _lastItemCount;

        public RetailCleanupControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Any change in the product picker, including removals from a chip's × button, redraws
            // the chip row.
            PickerProduct.SelectionChanged += OnProductSelectionChanged; 
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;
            await LoadCategoriesAsync();
            await RefreshArchiveAsync();
        }

        /// <summary>主题切换时由父窗口调用：同步商品多选控件的样式。</summary>
        public void ApplyTheme(bool isDark)
        {
            // Errors from the picker's theming are swallowed so a theme switch never fails because
            // of this control.
            try { PickerProduct.ApplyTheme(isDark); } catch { }
        }

        /// <summary>
        /// Resolves the brush once at call time, so text coloured this way keeps its colour until
        /// the next call; chips use SetResourceReference instead, which follows theme changes.
        /// Falls back to gray when the key is missing or is not a SolidColorBrush.
        /// </summary>
        private static SolidColorBrush ThemeBrush(string key)
        {
            try
            {
                if (Application.Current != null && Application.Current.TryFindResource(key) is SolidColorBrush b)
                    return b;
            }
            catch { }
            return Brushes.Gray;
        }

        // ===================== 数据加载 =====================

        private async Task LoadCategoriesAsync()
        {
            // The "all categories" entry with Id 0 is added before the request, so even if the
            // call fails the combo has one item and SelectedIndex 0 is valid.
            var options = new List<CategoryOption> { new CategoryOption { Id = 0, Display = "全部类别" } };
            try
            {
                var resp = await ApiHelper.GetAsync("/api/categories");
                var data = JObject.Parse(resp)["data"] as JArray;
                if (data != null)
                {
                    // Flattens the JSON into id/name/parent triples so the recursive walk below
                    // can filter by parent id.
                    var nodes = data.OfType<JObject>().Select(o => new
                    {
                        Id = ApiHelper.SafeGetInt(o, "id"),
                        Name = o["name"]?.ToString() ?? "",
                        Parent = ApiHelper.SafeGetInt(o, "parentId")
                    }).ToList();

                    // Depth-first walk from parent 0: each child is listed right under its parent
                    // and indented two spaces per level plus "└ " below the root, e.g. a
                    // grandchild gets four spaces then "└ Name".
                    void Add(int parentId, int depth)
                    {
                        foreach (var n in nodes.Where(x => x.Parent == parentId))
                        {
                            options.Add(new CategoryOption
                            {
                                Id = n.Id,
                                Display = new string(' ', depth * 2) + (depth > 0 ? "└ " : "") + n.Name
                            });
                            Add(n.Id, depth + 1);
                        }
                    }
                    // Only nodes reachable from parent 0 are placed here; the loop after this
                    // appends the rest without indentation.
                    Add(0, 0);
                    // 兜底：有些库里父子关系没理顺，剩下的挂到末尾，保证所有类别都能选到
                    foreach (var n in nodes)
                        if (!options.Any(x => x.Id == n.Id))
                            options.Add(new CategoryOption { Id = n.Id, Display = n.Name });
                }
            }
            catch { }
            // Assigned after the catch, so a failure part-way still shows whatever options were
            // built up to that point.
            CbCategory.ItemsSource = options;
            CbCategory.SelectedIndex = 0;
        }

        private async Task RefreshArchiveAsync()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/data-maintenance/retail-archive");
                var json = JObject.Parse(resp);
                // A missing or false "success" is treated as a failure, the same check every
                // response in this control uses.
                if (!(json.Value<bool?>("success") ?? false))
                {
                    TxtArchive.Text = "读取失败";
                    return;
                }
                var orderCount = ApiHelper.SafeGetInt(json, "orderCount");
                var itemCount = ApiHelper.SafeGetInt(json, "itemCount");
                var batchCount = ApiHelper.SafeGetInt(json, "batchCount");
                var minDate = json["minDate"]?.ToString() ?? "";
                var maxDate = json["maxDate"]?.ToString() ?? "";
                // The purge button follows the archive count: enabled only when there is at least
                // one soft-deleted order; the failure paths leave its state as it was.
                BtnClearArchive.IsEnabled = orderCount > 0;
                if (orderCount <= 0)
                {
                    TxtArchive.Text = "暂无数据";
                    return;
                }
                TxtArchive.Text = $"{orderCount} 张单、{itemCount} 行明细（{batchCount} 次清理）" +
                    (minDate == "" ? "" : $"，软删除时间 {minDate} ~ {maxDate}");
            }
            catch
            {
                TxtArchive.Text = "读取失败";
            }
        }

        // ===================== 筛选 =====================

        private void CbQuick_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can run while the XAML is still being built, before the date pickers
            // exist, so it bails out until all three controls are assigned.
            if (DpFrom == null || DpTo == null || CbQuick == null) return;
            // Reads the quick-range tag from the selected item; no item or no tag falls to "all",
            // which clears both dates.
            var tag = (CbQuick.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
            var today = DateTime.Today;
            switch (tag)
            {
                case "today":
                    DpFrom.SelectedDate = today;
                    DpTo.SelectedDate = today;
                    break;
                case "month":
                    DpFrom.SelectedDate = new DateTime(today.Year, today.Month, 1);
                    DpTo.SelectedDate = today;
                    break;
                case "lastMonth":
                    var thisMonth = new DateTime(today.Year, today.Month, 1);
                    // Last month runs from the 1st of the previous month to the day before this
                    // month's 1st, which is its last day whether it has 28 or 31 days.
                    DpFrom.SelectedDate = thisMonth.AddMonths(-1);
                    DpTo.SelectedDate = thisMonth.AddDays(-1);
                    break;
                case "year":
                    DpFrom.SelectedDate = new DateTime(today.Year, 1, 1);
                    DpTo.SelectedDate = today;
                    break;
                default:
                    DpFrom.SelectedDate = null;
                    DpTo.SelectedDate = null;
                    break;
            }
        }

        /// <summary>
        /// Unset dates are sent as empty strings and category 0 means no category limit; the
        /// product list is empty when nothing is picked.
        /// </summary>
        private JObject BuildFilterBody()
        {
            var productIds = new JArray();
            foreach (var id in PickerProduct.SelectedIds) productIds.Add(id);
            return new JObject
            {
                ["from"] = DpFrom.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                ["to"] = DpTo.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                ["categoryId"] = (CbCategory.SelectedItem as CategoryOption)?.Id ?? 0,
                ["productIds"] = productIds
            };
        }

        /// <summary>
        /// Mirrors BuildFilterBody: true if either date, a real category (Id above 0) or any
        /// product is set; false means the request covers every retail order.
        /// </summary>
        private bool HasAnyFilter()
        {
            if (DpFrom.SelectedDate.HasValue || DpTo.SelectedDate.HasValue) return true;
            if (((CbCategory.SelectedItem as CategoryOption)?.Id ?? 0) > 0) return true;
            if (PickerProduct.SelectedCount > 0) return true;
            return false;
        }

        private void OnProductSelectionChanged()
        {
            RenderChips();
        }

        /// <summary>把选好的商品名显示成可移除的小标签。</summary>
        private void RenderChips()
        {
            if (ChipHost == null) return;
            // Rebuilt from scratch on each change, so chips always match the picker's current
            // selection.
            ChipHost.Children.Clear();
            var ids = PickerProduct.SelectedIds;
            var names = PickerProduct.SelectedNames;
            for (int i = 0; i < ids.Count; i++)
            {
                // Copied into a per-iteration local so each chip's click handler removes its own
                // product; names[i] is paired with ids[i] by index.
                var id = ids[i];
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10, 3, 6, 3),
                    Margin = new Thickness(0, 0, 6, 6)
                };
                // Resource references keep chip colours in step with theme switches.
                chip.SetResourceReference(Border.BackgroundProperty, "SubtleBg");

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var txt = new TextBlock
                {
                    Text = names[i],
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                txt.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                Grid.SetColumn(txt, 0);

                var remove = new Button
                {
                    Content = "×",
                    FontSize = 12,
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    ToolTip = "去掉这个商品"
                };
                remove.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
                remove.Click += (s, e) => { PickerProduct.Remove(id); };
                Grid.SetColumn(remove, 1);

                grid.Children.Add(txt);
                grid.Children.Add(remove);
                chip.Child = grid;
                ChipHost.Children.Add(chip);
            }
        }

        private async Task<bool> RunPreviewAsync()
        {
            // Both buttons are disabled for the request and re-enabled in finally, so a preview
            // cannot overlap another preview or an execute.
            BtnPreview.IsEnabled = false;
            BtnExecute.IsEnabled = false;
            try
            {
                var resp = await ApiHelper.PostAsync("/api/data-maintenance/retail-cleanup/preview", BuildFilterBody());
                var json = JObject.Parse(resp);
                if (!(json.Value<bool?>("success") ?? false))
                {
                    ModernMessageBox.Show("预览失败：" + (json.Value<string>("error") ?? "未知错误"), "错误",
                        ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return false;
                }
                // Stored on the instance so BtnExecute_Click can use the counts after this
                // returns.
                _lastOrderCount = ApiHelper.SafeGetInt(json, "orderCount");
                _lastItemCount = ApiHelper.SafeGetInt(json, "itemCount");
                var amount = json.Value<decimal?>("amount") ?? 0;
                var minDate = json["minDate"]?.ToString() ?? "";
                var maxDate = json["maxDate"]?.ToString() ?? "";
                // Zero matches is still a successful preview (returns true); the text turns
                // secondary instead of the danger colour used for a non-empty hit.
                if (_lastOrderCount <= 0)
                {
                    TxtPreview.Text = "当前条件下没有匹配的零售单据。";
                    TxtPreview.Foreground = ThemeBrush("TextSecondary");
                }
                else
                {
                    TxtPreview.Text = $"命中 {_lastOrderCount} 张单、{_lastItemCount} 行明细，金额合计 ¥{amount:N2}" +
                        (minDate == "" ? "" : $"\n单据时间：{minDate} ~ {maxDate}");
                    TxtPreview.Foreground = ThemeBrush("Danger");
                }
                return true;
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("预览失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                return false;
            }
            finally
            {
                BtnPreview.IsEnabled = true;
                BtnExecute.IsEnabled = true;
            }
        }

        private async void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            await RunPreviewAsync();
        }

        private async void BtnExecute_Click(object sender, RoutedEventArgs e)
        {
            // 先预览一遍，确保界面上的数字是最新、已知的
            if (!await RunPreviewAsync()) return;
            if (_lastOrderCount <= 0)
            {
                ModernMessageBox.Show("当前条件下没有可删除的零售单据。", "提示",
                    ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
                return;
            }

            // The delete mode is read once here so the confirmation wording and the softDelete
            // flag sent below always agree.
            var soft = RbSoft.IsChecked == true;
            // When HasAnyFilter is false the message warns that every retail order will be
            // processed.
            var confirm = ModernMessageBox.ShowYesNo(
                (HasAnyFilter() ? "按当前选择的范围" : "⚠ 当前没有设置任何范围，将处理【全部】零售单据") +
                $"\n\n将删除：{_lastOrderCount} 张单、{_lastItemCount} 行明细" +
                $"\n删除方式：{(soft ? "程序中删除（软件里查不到，数据仍保留在数据库）" : "库中也同时删除（不可恢复）")}" +
                "\n\n注意：只清理零售单据；退货单、会员流水、交班记录、库存不受影响。",
                "确认删除", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            if (confirm != true) return;

            // 危险操作再加一道：必须输入当日年月日
            if (!AskPassword("请输入密码以确认删除零售数据")) return;

            BtnExecute.IsEnabled = false;
            try
            {
                // The body is rebuilt from the current controls, with softDelete added on top of
                // the same filter fields the preview used.
                var body = BuildFilterBody();
                body["softDelete"] = soft;
                // Passes 120000 as the third argument for this request, unlike the preview call.
                var resp = await ApiHelper.PostAsync("/api/data-maintenance/retail-cleanup/execute", body, 120000);
                var json = JObject.Parse(resp);
                if (!(json.Value<bool?>("success") ?? false))
                {
                    ModernMessageBox.Show("删除失败：" + (json.Value<string>("error") ?? "未知错误"), "错误",
                        ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return;
                }
                var cleanedOrders = ApiHelper.SafeGetInt(json, "orderCount");
                var cleanedItems = ApiHelper.SafeGetInt(json, "itemCount");
                var what = $"已删除 {cleanedOrders} 张单、{cleanedItems} 行明细（{(soft ? "程序中删除，可在下方查看" : "库中也已删除")}）";
                ModernMessageBox.Show(what, "完成", ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
                // The log line records the counts returned by the server, not the preview counts,
                // plus a readable summary of the filter.
                AppendLog($"[零售数据删除] {DateTime.Now:HH:mm:ss} - {what}，条件：{DescribeFilter()}");
                // 零售单据变了，通知列表重载
                ProductListControl.DataReloaded?.Invoke();
                TxtPreview.Text = "点「预览匹配」看看当前范围会删掉多少单";
                TxtPreview.Foreground = ThemeBrush("TextSecondary");
                // Soft deletes add to the archive, so its summary is reloaded after every
                // successful execute.
                await RefreshArchiveAsync();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("删除失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
            finally
            {
                BtnExecute.IsEnabled = true;
            }
        }

        private async void BtnClearArchive_Click(object sender, RoutedEventArgs e)
        {
            // Purging sends an empty body: it applies to all soft-deleted data regardless of the
            // filters on screen.
            var confirm = ModernMessageBox.ShowYesNo(
                "彻底清除已软删除的数据？\n清除后就彻底找不回来了。", "确认清除",
                ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
            if (confirm != true) return;
            if (!AskPassword("请输入密码以确认清除")) return;
            try
            {
                var resp = await ApiHelper.PostAsync("/api/data-maintenance/retail-archive/clear", new JObject());
                var json = JObject.Parse(resp);
                if (!(json.Value<bool?>("success") ?? false))
                {
                    ModernMessageBox.Show("清除失败：" + (json.Value<string>("error") ?? "未知错误"), "错误",
                        ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    return;
                }
                var cleared = ApiHelper.SafeGetInt(json, "orderCount");
                AppendLog($"[彻底清除] {DateTime.Now:HH:mm:ss} - 已清除 {cleared} 张已软删除的单据");
                ModernMessageBox.Show($"已彻底清除（{cleared} 张单）。", "完成", ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
                await RefreshArchiveAsync();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("清除失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Changing the quick-range index can run CbQuick_SelectionChanged and set dates from
            // item 0's tag; the dates are cleared explicitly afterwards so the result does not
            // depend on that tag.
            CbQuick.SelectedIndex = 0;
            DpFrom.SelectedDate = null;
            DpTo.SelectedDate = null;
            // The count check covers the case where categories have not been loaded yet.
            if (CbCategory.Items.Count > 0) CbCategory.SelectedIndex = 0;
            PickerProduct.Clear();
            _lastOrderCount = 0;
            _lastItemCount = 0;
            TxtPreview.Text = "点「预览匹配」看看当前范围会删掉多少单";
            TxtPreview.Foreground = ThemeBrush("TextSecondary");
        }

        /// <summary>
        /// Builds the filter summary for the log, e.g. "起始 不限，截止 不限，类别 全部，商品 …".
        /// </summary>
        private string DescribeFilter()
        {
            var parts = new List<string>();
            parts.Add(DpFrom.SelectedDate.HasValue ? $"起始 {DpFrom.SelectedDate.Value:yyyy-MM-dd}" : "起始 不限");
            parts.Add(DpTo.SelectedDate.HasValue ? $"截止 {DpTo.SelectedDate.Value:yyyy-MM-dd}" : "截止 不限");
            var cat = CbCategory.SelectedItem as CategoryOption;
            // Trim removes the tree indentation spaces from the display text; category 0 or no
            // selection is shown as all.
            parts.Add($"类别 {(cat == null || cat.Id == 0 ? "全部" : cat.Display.Trim())}");
            if (PickerProduct.SelectedCount == 0)
                parts.Add("商品 全部");
            else
            {
                var names = new List<string>(PickerProduct.SelectedNames);
                // Only the first five product names are listed; with seven picked the text is five
                // names followed by " 等 7 个".
                var show = string.Join("、", names.Take(5));
                if (names.Count > 5) show += $" 等 {names.Count} 个";
                parts.Add($"商品 {show}");
            }
            return string.Join("，", parts);
        }

        // ===================== 操作记录 / 密码 =====================

        private void AppendLog(string message)
        {
            // Newest entries go on top; the placeholder text is replaced by the first real entry
            // instead of kept below it.
            TxtLog.Text = TxtLog.Text == "暂无操作记录" ? message : message + "\n" + TxtLog.Text;
        }

        private bool VerifyPassword(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            // Several spellings of today's date are accepted: eight plain digits, dash, slash or
            // dot separators, or Chinese year/month/day markers, some with unpadded month and day.
            string[] formats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-M-d", "yyyy/M/d", "yyyy.MM.dd", "yyyy年MM月dd日", "yyyy年M月d日" };
            if (DateTime.TryParseExact(input.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                return date.Date == DateTime.Now.Date;
            return false;
        }

        private bool AskPassword(string prompt)
        {
            var owner = Window.GetWindow(this);
            // Borderless and transparent so the rounded Border set as Content below is the visible
            // frame; Owner is required for CenterOwner placement and keeps the dialog above the
            // main window.
            var dlg = new Window
            {
                Title = "密码验证",
                Width = 360,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Owner = owner
            };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = prompt,
                FontSize = 13,
                Foreground = ThemeBrush("TextPrimary"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            var box = new PasswordBox
            {
                FontSize = 14,
                Height = 34,
                Padding = new Thickness(8, 6, 8, 6)
            };
            panel.Children.Add(box);
            panel.Children.Add(new TextBlock
            {
                Text = "密码＝当前年月日（如 20261019）",
                FontSize = 11,
                Foreground = ThemeBrush("TextMuted"),
                Margin = new Thickness(0, 6, 0, 0)
            });
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            var ok = new Button { Content = "确定", Width = 90, Height = 32, FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 8, 0) };
            // Setting DialogResult closes the modal dialog and becomes the return value of
            // ShowDialog.
            ok.Click += (s, e) => { dlg.DialogResult = true; };
            var cancel = new Button { Content = "取消", Width = 90, Height = 32, FontSize = 13 };
            cancel.Click += (s, e) => { dlg.DialogResult = false; };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            dlg.Content = new Border
            {
                Background = ThemeBrush("CardBg"),
                BorderBrush = ThemeBrush("Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = panel
            };
            box.Focus();
            // Cancel or closing the dialog returns false without checking the password or showing
            // an error.
            if (dlg.ShowDialog() != true) return false;
            // The password is read only after the dialog has closed, and a wrong one shows an
            // error and blocks the action.
            if (!VerifyPassword(box.Password))
            {
                ModernMessageBox.Show("密码错误，无法执行！\n（密码为当前年月日）", "错误", ModernMessageBox.MsgBoxType.Error, owner);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Item type for the category combo: Id 0 stands for all categories, and Display carries
        /// the tree indentation built in LoadCategoriesAsync.
        /// </summary>
        private sealed class CategoryOption
        {
            public int Id { get; set; }
            public string Display { get; set; } = "";
        }
    }
}
