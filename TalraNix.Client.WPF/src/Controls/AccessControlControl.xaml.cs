/*
 * A WPF control builds its whole layout in code to manage door access controllers. It fetches
 * stores and doors from the backend, draws one card per door and offers dialogs to add a door and
 * to fetch a door's QR image. When the control loads it calls LoadDataAsync, which fills _stores
 * and _doors and then calls RenderDoorList. Adding or deleting a door calls LoadDataAsync again
 * once the server replies with success. Each card button keeps its own argument in Tag, and every
 * backend reply is read as JSON with a "success" flag and an optional "error" text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class AccessControlControl : UserControl
    {
        /// <summary>
        /// Looks up a theme resource by key and casts it, so every key passed here must resolve to
        /// a SolidColorBrush or the cast throws.
        /// </summary>
        private SolidColorBrush ThemeBrush(string key)
        {
            return (SolidColorBrush)(FindResource(key) ?? System.Windows.Application.Current.FindResource(key));
        }

        /// <summary>
        /// Filled by LoadDataAsync and read only by ShowAddDoorDialog for the store picker; it
        /// starts empty, so opening the dialog before a load offers no stores and confirm is
        /// refused.
        /// </summary>
        private List<JObject> _stores = new List<JObject>();
        /// <summary>
        /// Door records exactly as the doors endpoint returns them; cards read id, door_name,
        /// store_name, controller_sn and created_at, and the QR dialog also reads store_id.
        /// </summary>
        private List<JObject> _doors = new List<JObject>();
        /// <summary>
        /// Container whose children are thrown away and rebuilt on every RenderDoorList call.
        /// </summary>
        private StackPanel _doorListPanel;
        /// <summary>
        /// Shared by the empty-list placeholder and the load-error message; RenderDoorList shows or
        /// hides it.
        /// </summary>
        private TextBlock _statusText;

        public AccessControlControl()
        {
            BuildUi();
            // Loaded can fire again whenever the control re-enters the visual tree, and each time
            // it refetches both lists.
            Loaded += async (s, e) => { await LoadDataAsync(); };
        }

        private void BuildUi()
        {
            // Brushes are assigned once as values, not as dynamic resource references, so elements
            // built here keep the colours in force at construction time.
            Background = ThemeBrush("AppBg");

            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0) };
            var panel = new StackPanel { Margin = new Thickness(24) };

            // 页面标题 + 添加按钮
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            header.Children.Add(new TextBlock
            {
                Text = "门禁管理", FontSize = 20, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ThemeBrush("TextPrimary"), Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            var addBtn = new Button
            {
                Content = "+ 添加门禁", Height = 30, FontSize = 13,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 158, 255)),
                Foreground = System.Windows.Media.Brushes.White,
                Padding = new Thickness(12, 0, 12, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The dialog reads _stores, so it only lists stores from the most recent successful
            // load.
            addBtn.Click += (s, e) => ShowAddDoorDialog();
            header.Children.Add(addBtn);
            panel.Children.Add(header);

            panel.Children.Add(new TextBlock
            {
                Text = "对接微耕1001CloudServer门禁控制器，闸机贴小程序码 → 顾客扫码 → 自动开门",
                FontSize = 13, Foreground = ThemeBrush("TextSecondary"),
                Margin = new Thickness(0, 4, 0, 20)
            });

            // Door cards go above the status text, which therefore sits below the list or stands
            // in for it when there are no doors.
            _doorListPanel = new StackPanel();
            panel.Children.Add(_doorListPanel);

            _statusText = new TextBlock
            {
                FontSize = 14, Foreground = ThemeBrush("TextSecondary"),
                Margin = new Thickness(0, 40, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Text = "暂无门禁记录，请点击\"添加门禁\""
            };
            panel.Children.Add(_statusText);

            sv.Content = panel;
            // Places the scroll viewer as the control's single content.
            AddChild(sv);
        }

        /// <summary>
        /// Returns a new card frame on each call, because a WPF element can belong to only one
        /// parent and each door needs its own.
        /// </summary>
        private Border CreateSectionBorder()
        {
            return new Border
            {
                Background = ThemeBrush("CardBg"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { ShadowDepth = 0, BlurRadius = 8, Opacity = 0.08, Color = System.Windows.Media.Colors.Black }
            };
        }

        /// <summary>
        /// Fetches stores, then doors, one after the other. A null reply leaves that list as it
        /// was, and the list is still rendered afterwards. Any exception skips rendering and puts
        /// the message in the status text.
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                // 加载门店
                var storeJson = await ApiHelper.GetAsync("/api/stores", 10000);
                if (storeJson != null)
                {
                    // Parsing throws on a non-JSON reply, which sends control to the catch below
                    // with _stores possibly updated and _doors not.
                    var resp = JObject.Parse(storeJson);
                    _stores = new List<JObject>();
                    // The store array is taken from "stores", or from "data" when "stores" is
                    // absent or not an array; if neither is an array the store list ends up empty.
                    var arr = resp["stores"] as JArray ?? resp["data"] as JArray;
                    // The JObject cast throws if an element is not an object, which also lands in
                    // the catch.
                    if (arr != null) foreach (var item in arr) _stores.Add((JObject)item);
                }

                var doorJson = await ApiHelper.GetAsync("/api/access-control/doors", 10000);
                if (doorJson != null)
                {
                    var resp = JObject.Parse(doorJson);
                    // A fresh list per successful reply, so records from an earlier load never
                    // pile up.
                    _doors = new List<JObject>();
                    var arr = resp["doors"] as JArray;
                    if (arr != null) foreach (var item in arr) _doors.Add((JObject)item);
                }
                // Runs even when both replies were null, redrawing from whatever the lists already
                // held.
                RenderDoorList();
            }
            catch (Exception ex)
            {
                // Cards drawn earlier stay on screen; only the status line changes to the error.
                _statusText.Text = "加载失败: " + ex.Message;
                _statusText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Rebuilds every card from _doors. An empty or null list shows the status text instead,
        /// and otherwise the status text is collapsed.
        /// </summary>
        private void RenderDoorList()
        {
            _doorListPanel.Children.Clear();
            if (_doors == null || _doors.Count == 0)
            {
                _statusText.Visibility = Visibility.Visible;
                return;
            }
            _statusText.Visibility = Visibility.Collapsed;

            foreach (var d in _doors)
            {
                var sec = CreateSectionBorder();
                var outerGrid = new Grid();
                outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The star column takes the remaining width for the text, and the auto column
                // keeps the buttons at their natural size against the right edge.
                outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // 左侧信息
                var infoPanel = new StackPanel();
                var nameRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // A missing door name falls back to a placeholder label, and a missing store name
                // shows as blank.
                nameRow.Children.Add(new TextBlock { Text = d.Value<string>("door_name") ?? "未命名门", FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = ThemeBrush("TextPrimary"), Margin = new Thickness(0, 0, 12, 0) });
                nameRow.Children.Add(new TextBlock { Text = d.Value<string>("store_name") ?? "", FontSize = 13, Foreground = ThemeBrush("TextSecondary"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                infoPanel.Children.Add(nameRow);
                // A null controller_sn concatenates as empty, leaving just the "SN: " prefix.
                infoPanel.Children.Add(new TextBlock { Text = "SN: " + d.Value<string>("controller_sn"), FontSize = 13, Foreground = ThemeBrush("TextSecondary"), Margin = new Thickness(0, 4, 0, 0) });
                // The door number is always shown as 1, matching the door_no of 1 sent when a door
                // is added.
                infoPanel.Children.Add(new TextBlock { Text = "1号门 | 创建时间: " + d.Value<string>("created_at"), FontSize = 12, Foreground = ThemeBrush("TextMuted"), Margin = new Thickness(0, 2, 0, 0) });
                Grid.SetColumn(infoPanel, 0);
                outerGrid.Children.Add(infoPanel);

                // 右侧按钮
                var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // The id and SN are copied into each button's Tag, and the click handlers read
                // them back from the sender.
                int doorId = d.Value<int>("id");
                string sn = d.Value<string>("controller_sn") ?? "";

                // 测试按钮
                var testBtn = new Button
                {
                    Content = "测试", Width = 60, Height = 28, FontSize = 12,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(103, 194, 58)),
                    Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 0, 6, 0),
                    Tag = sn
                };
                // Testing works from the SN text, while opening and deleting work from the numeric
                // id.
                testBtn.Click += async (s, e) => { await TestConnectionAsync(((Button)s).Tag?.ToString() ?? ""); };
                btnPanel.Children.Add(testBtn);

                // 开门按钮
                var openBtn = new Button
                {
                    Content = "开门", Width = 60, Height = 28, FontSize = 12,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 108, 108)),
                    Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 0, 6, 0),
                    Tag = doorId
                };
                // Tag holds a boxed int here, so Convert.ToInt32 only unboxes it.
                openBtn.Click += async (s, e) => { await RemoteOpenAsync(Convert.ToInt32(((Button)s).Tag)); };
                btnPanel.Children.Add(openBtn);

                // 生成二维码按钮
                var qrBtn = new Button
                {
                    Content = "二维码", Width = 70, Height = 28, FontSize = 12,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 158, 255)),
                    Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 0, 6, 0),
                    Tag = d
                };
                // The whole door record is passed so the QR dialog can read its name, store and
                // SN.
                qrBtn.Click += async (s, e) => { await GenerateDoorQrAsync((JObject)((Button)s).Tag); };
                btnPanel.Children.Add(qrBtn);

                // 删除按钮
                var delBtn = new Button
                {
                    Content = "删除", Width = 60, Height = 28, FontSize = 12,
                    Background = ThemeBrush("SubtleBg"), Foreground = ThemeBrush("TextSecondary"),
                    Tag = doorId
                };
                delBtn.Click += async (s, e) => { await DeleteDoorAsync(Convert.ToInt32(((Button)s).Tag)); };
                btnPanel.Children.Add(delBtn);

                Grid.SetColumn(btnPanel, 1);
                outerGrid.Children.Add(btnPanel);

                sec.Child = outerGrid;
                // Cards appear in the same order as the server's array.
                _doorListPanel.Children.Add(sec);
            }
        }

        /// <summary>
        /// Opens a modal dialog owned by the window that holds this control. Confirm checks the
        /// input, posts the new door, closes the dialog on success and reloads the list. Cancel
        /// just closes it.
        /// </summary>
        private void ShowAddDoorDialog()
        {
            var dlg = new Window
            {
                Title = "添加门禁", Width = 420, Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(24) };

            panel.Children.Add(new TextBlock { Text = "门店:", FontSize = 14, Margin = new Thickness(0, 0, 0, 4) });
            var storeCombo = new ComboBox { Width = 340, Height = 32, FontSize = 14, Margin = new Thickness(0, 0, 0, 16), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            foreach (var s in _stores)
            {
                string name = s.Value<string>("name") ?? "";
                int sid = s.Value<int>("id");
                // The store id travels in the item's Tag and is converted back on confirm.
                storeCombo.Items.Add(new ComboBoxItem { Content = name, Tag = sid });
            }
            // The first store is preselected; with no stores nothing is selected and confirm shows
            // a warning.
            if (storeCombo.Items.Count > 0) storeCombo.SelectedIndex = 0;
            panel.Children.Add(storeCombo);

            panel.Children.Add(new TextBlock { Text = "门名称:", FontSize = 14, Margin = new Thickness(0, 0, 0, 4) });
            var doorNameBox = new TextBox { Width = 340, Height = 32, FontSize = 14, Padding = new Thickness(8, 4, 8, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(doorNameBox);

            panel.Children.Add(new TextBlock { Text = "控制器序列号 (SN):", FontSize = 14, Margin = new Thickness(0, 8, 0, 4) });
            var snBox = new TextBox { Width = 340, Height = 32, FontSize = 14, Padding = new Thickness(8, 4, 8, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(snBox);

            panel.Children.Add(new TextBlock
            {
                Text = "序列号印在门禁控制器背面，添加后可在列表中测试通信",
                FontSize = 12, Foreground = ThemeBrush("TextMuted"), Margin = new Thickness(0, 8, 0, 16)
            });

            // 按钮行
            var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var cancelBtn = new Button { Content = "取消", Width = 80, Height = 32, FontSize = 14 };
            // Setting DialogResult on a window opened with ShowDialog closes it.
            cancelBtn.Click += (s, e) => dlg.DialogResult = false;
            var confirmBtn = new Button { Content = "确定", Width = 80, Height = 32, FontSize = 14, Margin = new Thickness(0, 0, 12, 0), Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 158, 255)), Foreground = System.Windows.Media.Brushes.White };
            btnRow.Children.Add(confirmBtn);
            btnRow.Children.Add(cancelBtn);
            panel.Children.Add(btnRow);

            dlg.Content = panel;

            // A store and a non-blank SN are required, but an empty door name is sent as is.
            confirmBtn.Click += async (s, e) =>
            {
                var selectedStore = storeCombo.SelectedItem as ComboBoxItem;
                if (selectedStore == null) { ModernMessageBox.Show("请选择门店", "提示", ModernMessageBox.MsgBoxType.Warning); return; }
                int storeId = Convert.ToInt32(selectedStore.Tag);
                string doorName = doorNameBox.Text.Trim();
                string sn = snBox.Text.Trim();
                if (string.IsNullOrEmpty(sn)) { ModernMessageBox.Show("请输入控制器序列号", "提示", ModernMessageBox.MsgBoxType.Warning); return; }

                try
                {
                    // Disabled while the request is pending so repeated clicks can't post the same
                    // door twice; finally turns it back on whatever the outcome.
                    confirmBtn.IsEnabled = false;
                    // door_no is fixed at 1; the SN goes as the trimmed text, not as a number.
                    var body = new JObject { ["store_id"] = storeId, ["door_name"] = doorName, ["controller_sn"] = sn, ["door_no"] = 1 };
                    var resp = await ApiHelper.PostAsync("/api/access-control/doors", body);
                    // A null reply shows nothing and leaves the dialog open for another try.
                    if (resp != null)
                    {
                        var result = JObject.Parse(resp);
                        if (result.Value<bool?>("success") == true)
                        {
                            // The dialog closes before the reload, and the reload runs on in the
                            // closed dialog's handler.
                            dlg.DialogResult = true;
                            await LoadDataAsync();
                        }
                        else ModernMessageBox.Show("添加失败: " + (result.Value<string>("error") ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error);
                    }
                }
                catch (Exception ex) { ModernMessageBox.Show("添加异常: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
                finally { confirmBtn.IsEnabled = true; }
            };

            // Blocks here until the dialog closes, while its button handlers run in the dialog's
            // own message loop.
            dlg.ShowDialog();
        }

        /// <summary>
        /// Checks that the SN parses as a 64-bit integer and sends it as a JSON number. For example
        /// "223000123" goes as 223000123, while "ABC123" is stopped here and never reaches the
        /// server.
        /// </summary>
        private async Task TestConnectionAsync(string sn)
        {
            if (string.IsNullOrEmpty(sn)) { ModernMessageBox.Show("控制器序列号为空", "提示", ModernMessageBox.MsgBoxType.Warning); return; }
            try
            {
                long snInt;
                if (!long.TryParse(sn, out snInt)) { ModernMessageBox.Show("控制器序列号格式不正确", "提示", ModernMessageBox.MsgBoxType.Warning); return; }
                var body = new JObject { ["controller_sn"] = snInt };
                var resp = await ApiHelper.PostAsync("/api/access-control/test-connection", body);
                // A null reply gives no feedback at all.
                if (resp != null)
                {
                    var result = JObject.Parse(resp);
                    // Only an explicit true counts as success; a missing or false flag shows the
                    // server's error or a default text.
                    if (result.Value<bool?>("success") == true)
                        ModernMessageBox.Show("控制器连接成功", "测试连接", ModernMessageBox.MsgBoxType.Success);
                    else
                        ModernMessageBox.Show("连接失败: " + (result.Value<string>("error") ?? "通信不上"), "测试连接", ModernMessageBox.MsgBoxType.Warning);
                }
            }
            catch (Exception ex) { ModernMessageBox.Show("测试异常: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
        }

        /// <summary>
        /// Sends only the door id, so picking the controller and door number is left to the server.
        /// </summary>
        private async Task RemoteOpenAsync(int doorId)
        {
            try
            {
                // Nothing here asks the user to confirm, so one click sends the open request at
                // once.
                var body = new JObject { ["door_id"] = doorId };
                var resp = await ApiHelper.PostAsync("/api/access-control/remote-open", body);
                if (resp != null)
                {
                    var result = JObject.Parse(resp);
                    if (result.Value<bool?>("success") == true)
                        ModernMessageBox.Show("1号门已远程开门", "开门成功", ModernMessageBox.MsgBoxType.Success);
                    else
                        ModernMessageBox.Show("开门失败: " + (result.Value<string>("error") ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error);
                }
            }
            catch (Exception ex) { ModernMessageBox.Show("开门异常: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
        }

        /// <summary>
        /// Anything other than an explicit yes aborts. After the delete call succeeds the list is
        /// reloaded from the server, not edited locally.
        /// </summary>
        private async Task DeleteDoorAsync(int doorId)
        {
            if (ModernMessageBox.ShowYesNo("确认要删除这条门禁记录吗？", "删除确认", ModernMessageBox.MsgBoxType.Warning) != true) return;
            try
            {
                var resp = await ApiHelper.DeleteAsync($"/api/access-control/doors/{doorId}");
                if (resp != null)
                {
                    var result = JObject.Parse(resp);
                    // A failure leaves the list unchanged and shows the server's error text.
                    if (result.Value<bool?>("success") == true) { await LoadDataAsync(); }
                    else ModernMessageBox.Show("删除失败: " + (result.Value<string>("error") ?? "未知错误"), "错误", ModernMessageBox.MsgBoxType.Error);
                }
            }
            catch (Exception ex) { ModernMessageBox.Show("删除异常: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
        }

        /// <summary>
        /// Opens a modal dialog that fetches the door's QR image. It first requests the release
        /// version and lets the user pick the trial version and fetch again. The image shown can be
        /// saved as PNG. An empty SN stops everything before the dialog opens.
        /// </summary>
        private async Task GenerateDoorQrAsync(JObject door)
        {
            try
            {
                int storeId = door.Value<int>("store_id");
                // The door name feeds the dialog title, the heading and the suggested file name,
                // with a fallback when it is missing.
                string doorName = door.Value<string>("door_name") ?? "门禁";
                string controllerSn = door.Value<string>("controller_sn") ?? "";
                if (string.IsNullOrEmpty(controllerSn)) { ModernMessageBox.Show("控制器序列号为空，无法生成二维码", "提示", ModernMessageBox.MsgBoxType.Warning); return; }

                var qrDlg = new Window
                {
                    Title = doorName + " - 门禁小程序码", Width = 420, Height = 560,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = System.Windows.Window.GetWindow(this),
                    ResizeMode = ResizeMode.NoResize
                };

                var panel = new StackPanel { Margin = new Thickness(24), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                panel.Children.Add(new TextBlock { Text = doorName, FontSize = 16, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
                panel.Children.Add(new TextBlock { Text = "门店: " + door.Value<string>("store_name"), FontSize = 13, Foreground = new SolidColorBrush(Themes.ThemeManager.ColorOf("TextSecondary")), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });

                var chkTrial = new CheckBox
                {
                    Content = "生成体验版（测试阶段勾选，正式发布后取消）",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Themes.ThemeManager.ColorOf("TextSecondary")),
                    Margin = new Thickness(0, 0, 0, 12),
                    IsChecked = false
                };
                panel.Children.Add(chkTrial);

                var img = new System.Windows.Controls.Image { Width = 260, Height = 260, Stretch = Stretch.Uniform };
                panel.Children.Add(img);

                var verLabel = new TextBlock
                {
                    FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 8)
                };
                panel.Children.Add(verLabel);

                var loadingText = new TextBlock { Text = "正在生成...", FontSize = 13, Foreground = new SolidColorBrush(Themes.ThemeManager.ColorOf("TextSecondary")), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                panel.Children.Add(loadingText);

                // Asks the backend for raw image bytes, with the SN and version put straight into
                // the query string.
                Func<string, Task<byte[]>> generateQr = async (envVersion) =>
                {
                    return await ApiHelper.GetBytesAsync($"/api/access-control/generate-door-qr?controller_sn={controllerSn}&env_version={envVersion}", 15000);
                };

                Action<byte[], string> updateImage = (bytes, envVersion) =>
                {
                    // Accepts only bytes that start with the PNG (0x89 0x50) or JPEG (0xFF 0xD8)
                    // signature. A JSON error body starting with '{' (0x7B) is rejected here,
                    // leaving the loading text visible and the old image state unchanged.
                    if (bytes == null || bytes.Length <= 4) return;
                    bool isPng = bytes[0] == 0x89 && bytes[1] == 0x50;
                    bool isJpg = bytes[0] == 0xFF && bytes[1] == 0xD8;
                    if (!isPng && !isJpg) return;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = new System.IO.MemoryStream(bytes);
                    // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not
                    // read again later; Freeze makes the bitmap read-only.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    img.Source = bmp;
                    img.Visibility = Visibility.Visible;
                    loadingText.Visibility = Visibility.Collapsed;

                    // Any version other than "trial" is labelled as the release version.
                    string verText = envVersion == "trial" ? "体验版" : "正式版";
                    verLabel.Text = $"当前显示：{verText}";
                    verLabel.Foreground = envVersion == "trial"
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 138, 0))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
                };

                qrDlg.Content = panel;

                // The first fetch always asks for release, whatever the checkbox shows.
                qrDlg.Loaded += async (s, e) =>
                {
                    var bytes = await generateQr("release");
                    updateImage(bytes, "release");
                };

                var regenBtn = new Button
                {
                    Content = "切换版本并重新生成", Width = 160, Height = 32, FontSize = 13,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 158, 255)),
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                regenBtn.Click += async (s2, e2) =>
                {
                    // The version is taken from the checkbox at click time.
                    string envVersion = chkTrial.IsChecked == true ? "trial" : "release";
                    loadingText.Text = "正在生成...";
                    loadingText.Visibility = Visibility.Visible;
                    // The old image is hidden while the new one loads; if the new bytes are
                    // rejected it stays hidden.
                    img.Visibility = Visibility.Collapsed;
                    var bytes = await generateQr(envVersion);
                    updateImage(bytes, envVersion);
                };
                panel.Children.Add(regenBtn);

                var saveBtn = new Button
                {
                    Content = "保存到文件", Width = 120, Height = 32, FontSize = 13,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 158, 255)),
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                saveBtn.Click += (s2, e2) =>
                {
                    // Does nothing until an image has loaded at least once.
                    if (img.Source == null) return;
                    var dlgSave = new Microsoft.Win32.SaveFileDialog
                    {
                        FileName = $"{doorName}_门禁码.png",
                        Filter = "PNG图片|*.png",
                        DefaultExt = ".png"
                    };
                    if (dlgSave.ShowDialog() == true)
                    {
                        var bmp = (BitmapImage)img.Source;
                        var encoder = new PngBitmapEncoder();
                        // The shown bitmap is re-encoded as PNG, so a JPEG from the server is
                        // saved as PNG too.
                        encoder.Frames.Add(BitmapFrame.Create(bmp));
                        // FileMode.Create overwrites a file that already exists at the chosen
                        // path.
                        using (var fs = new System.IO.FileStream(dlgSave.FileName, System.IO.FileMode.Create))
                            encoder.Save(fs);
                        ModernMessageBox.Show("已保存到: " + dlgSave.FileName, "成功", ModernMessageBox.MsgBoxType.Success);
                    }
                };
                panel.Children.Add(saveBtn);

                // Blocks until the QR dialog closes; both image fetches run from event handlers
                // inside it.
                qrDlg.ShowDialog();
            }
            catch (Exception ex) { ModernMessageBox.Show("生成二维码异常: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error); }
        }

        public void ApplyTheme(bool isDark) { }
    }
}
