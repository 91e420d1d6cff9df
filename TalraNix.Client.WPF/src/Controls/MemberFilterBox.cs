/*
 * Provides a member search box: after the user stops typing for 300 ms it queries the member page
 * endpoint with the trimmed keyword and lists up to 15 hits in a popup below the box. Clicking a
 * row, pressing Enter while exactly one row is shown, or calling SetSelectedMember does three
 * things: it copies that member's fields into the Selected properties, writes a display text into
 * the box, and raises SelectionChanged. Code that writes the text sets _suppressTextChanged so the
 * write does not reset the selection, while any user edit clears the selection again. A request
 * counter lets only the latest search replace the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 会员筛选控件：输入任意关键词(姓名/卡号/手机号)弹出候选列表，选中后暴露所选会员 Id。
    /// 用于收银页会员筛选等需要"一次盲搜 → 多维度匹配 → 选中"的场景。
    /// </summary>
    public class MemberFilterBox : UserControl
    {
        private TextBox _textBox;
        private Button _btnClear;
        private Popup _popup;
        /// <summary>
        /// Holds one Border per hit; each Border's Tag carries its MemberHit, which the Enter
        /// handler reads back.
        /// </summary>
        private StackPanel _listHost;
        private Border _popupBorder;
        /// <summary>
        /// Restarted on every keystroke, so a search starts only after 300 ms without typing.
        /// </summary>
        private DispatcherTimer _debounce;
        /// <summary>
        /// Incremented at the start of every search; a response is applied only if the counter
        /// still equals the value captured when that search began.
        /// </summary>
        private int _requestSeq;
        /// <summary>
        /// True only while this control assigns _textBox.Text itself, so TextBox_TextChanged
        /// ignores that change instead of treating it as user input.
        /// </summary>
        private bool _suppressTextChanged;

        /// <summary>已选会员 Id；0 表示未指定</summary>
        public int SelectedMemberId { get; private set; }
        /// <summary>已选会员姓名</summary>
        public string SelectedMemberName { get; private set; } = "";
        /// <summary>已选会员卡号</summary>
        public string SelectedMemberCardNo { get; private set; } = "";
        /// <summary>已选会员编号</summary>
        public string SelectedMemberCode { get; private set; } = "";
        /// <summary>已选会员手机号(供收银台整单一致性校验,避免家人卡混刷)</summary>
        public string SelectedPhone { get; private set; } = "";
        /// <summary>已选会员余额</summary>
        public double SelectedBalance { get; private set; }
        /// <summary>已选会员积分</summary>
        public double SelectedPoints { get; private set; }
        /// <summary>已选会员专用余额</summary>
        public double SelectedSpecialBalance { get; private set; }
        /// <summary>当前输入框文本(供占位匹配提示用)</summary>
        public string KeywordText { get { return _textBox?.Text?.Trim() ?? ""; } }

        /// <summary>选中会员后触发</summary>
        public event Action SelectionChanged;

        public MemberFilterBox()
        {
            BuildUi();
            // The Tick handler stops the timer before searching, so each run of typing produces a
            // single search rather than one every 300 ms.
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _debounce.Tick += (s, e) => { _debounce.Stop(); SearchAsync(_textBox.Text.Trim()); };
        }

        /// <summary>主题适配：深浅色依赖 DynamicResource，无需重绘；保留接口供沉浸页调用</summary>
        public void ApplyTheme(bool isDark)
        {
            // 颜色均以 SetResourceReference 绑定主题资源,主题切换时自动重评估;
            // 无需手动重绘,此处留空以保持调用兼容。
        }

        /// <summary>
        /// Builds a rounded border holding the text box and the clear button in one Grid cell, plus
        /// a popup anchored below that border that contains a scrollable list.
        /// </summary>
        private void BuildUi()
        {
            Border root = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
            root.SetResourceReference(Border.BackgroundProperty, "CardBg");
            root.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            Grid grid = new Grid();

            // Right padding of 24 keeps typed text clear of the 20-wide clear button, which sits
            // at the right edge of the same grid cell.
            _textBox = new TextBox
            {
                FontSize = 13,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(8, 4, 24, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _textBox.SetResourceReference(TextBox.ForegroundProperty, "TextRegularBrush");
            _textBox.TextChanged += TextBox_TextChanged;
            _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            _textBox.MouseLeftButtonDown += delegate
            {
                // Reopens an existing result list on click, for example after StaysOpen = false
                // closed it when the user clicked elsewhere; nothing opens if there are no rows or
                // the text is blank.
                if (_listHost.Children.Count > 0 && _textBox.Text.Trim().Length > 0) _popup.IsOpen = true;
            };

            _btnClear = new Button
            {
                Content = "×", Width = 20, Height = 20, FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Foreground = ThemeManager.Brush("Danger"),
                Visibility = Visibility.Collapsed, ToolTip = "清除已选会员"
            };
            // Clear resets every Selected value and the text, and raises SelectionChanged.
            _btnClear.Click += delegate { Clear(); };

            grid.Children.Add(_textBox);
            grid.Children.Add(_btnClear);
            root.Child = grid;
            Content = root;

            _popup = new Popup
            {
                Placement = PlacementMode.Bottom,
                PlacementTarget = root,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Slide
            };
            // MinWidth 430 fits a full row: columns 70 + 95 + 100 + 100 = 365, plus three 6-px
            // gaps and 10 + 10 row margin, gives 403.
            _popupBorder = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                MaxHeight = 320, MinWidth = 430,
                Padding = new Thickness(0, 4, 0, 4)
            };
            _popupBorder.SetResourceReference(Border.BackgroundProperty, "CardBg");
            _popupBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            _popupBorder.Effect = new DropShadowEffect { ShadowDepth = 2, BlurRadius = 10, Opacity = 0.2, Color = Colors.Black };

            // 310 is the border's MaxHeight 320 minus 4 + 4 padding and 1 + 1 border thickness, so
            // the list scrolls instead of being clipped.
            ScrollViewer scroll = new ScrollViewer { MaxHeight = 310, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _listHost = new StackPanel();
            scroll.Content = _listHost;
            _popupBorder.Child = scroll;
            _popup.Child = _popupBorder;

            // Popup 是独立窗口（不是此控件的可视子元素），需 AddLogicalChild 让其继承
            // 控件的 DataContext + 主题资源解析。
            AddLogicalChild(_popup);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text written by SelectMember, SetSelectedMember or Clear stops here, so it neither
            // drops the selection nor starts a search.
            if (_suppressTextChanged) return;

            // 用户编辑文本意味着不再是已选会员，清除已选状态
            if (SelectedMemberId != 0)
            {
                SelectedMemberId = 0;
                SelectedMemberName = "";
                SelectedMemberCardNo = "";
                SelectedMemberCode = "";
                SelectedPhone = "";
                SelectedBalance = 0;
                SelectedPoints = 0;
                SelectedSpecialBalance = 0;
                _btnClear.Visibility = Visibility.Collapsed;
                if (SelectionChanged != null) SelectionChanged();
            }

            // Blank or whitespace-only text cancels a pending search and hides and empties the
            // list, so no request is sent for an empty keyword.
            if (_textBox.Text.Trim().Length == 0)
            {
                _debounce.Stop();
                _popup.IsOpen = false;
                _listHost.Children.Clear();
                return;
            }
            // Stop followed by Start restarts the full interval; typing "abc" quickly sends one
            // request for "abc" rather than three.
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>
        /// Fetches page 1 with a page size of 15, rebuilds the list from the response, and opens
        /// the popup only if at least one row was added. Exceptions from the request or from
        /// parsing are caught and discarded.
        /// </summary>
        private async void SearchAsync(string keyword)
        {
            // The counter is captured before the await so the check after it can tell whether a
            // newer search has started in the meantime.
            int seq = ++_requestSeq;
            try
            {
                // EscapeDataString keeps characters such as spaces or & in the keyword from
                // breaking the query string.
                string url = "/api/members/page?keyword=" + Uri.EscapeDataString(keyword) + "&page=1&pageSize=15";
                string result = await ApiHelper.GetAsync(url, 10000);
                // 期间如果又发起了新请求(seq 已递增)，丢弃本次结果，防止旧请求 resolve 晚覆盖新列表
                if (seq != _requestSeq) return;

                JToken root = JToken.Parse(result);
                // Accepts either a bare JSON array or an object whose data property is an array;
                // an object without such an array yields no rows and a closed popup.
                JArray arr = root as JArray ?? (root["data"] as JArray) ?? new JArray();

                _listHost.Children.Clear();
                int count = 0;
                foreach (JObject item in arr)
                {
                    // Caps the list at 15 rows even if the response holds more entries than the
                    // requested page size.
                    if (count >= 15) break;
                    count++;
                    // Missing or null fields become 0 or empty strings; a hit without an id gets
                    // Id 0, the value the Selected properties use for "no member".
                    MemberHit hit = new MemberHit
                    {
                        Id = item.Value<int?>("id") ?? 0,
                        Name = item.Value<string>("name") ?? "",
                        Phone = item.Value<string>("phone") ?? "",
                        CardNo = item.Value<string>("cardNo") ?? "",
                        MemberCode = item.Value<string>("memberCode") ?? "",
                        Balance = item.Value<double?>("balance") ?? 0,
                        Points = item.Value<double?>("points") ?? 0,
                        SpecialBalance = item.Value<double?>("specialBalance") ?? 0
                    };
                    _listHost.Children.Add(BuildItem(hit));
                }
                // Closes the popup when the search found nothing, so an old list is never left
                // showing.
                _popup.IsOpen = count > 0;
            }
            catch { }
        }

        /// <summary>
        /// Snapshot of one search result row; SelectMember copies its fields into the public
        /// Selected properties.
        /// </summary>
        private sealed class MemberHit
        {
            public int Id;
            public string Name = "";
            public string Phone = "";
            public string CardNo = "";
            public string MemberCode = "";
            public double Balance;
            public double Points;
            public double SpecialBalance;
        }

        /// <summary>
        /// Builds one clickable row with four fixed-width, ellipsis-trimmed columns: code, card
        /// number, name and phone. Every column is always added, even when its value is empty, so
        /// the columns line up from row to row.
        /// </summary>
        private UIElement BuildItem(MemberHit hit)
        {
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 6, 10, 6),
                Cursor = Cursors.Hand
            };

            // 定长列:编号 70 / 卡号 95 / 姓名 100 / 手机 100,
            // 四列全部输出总是有列宽,避免可变 Margin 让最短的列被压成几像素只剩省略号
            TextBlock code = new TextBlock
            {
                Text = hit.MemberCode, FontSize = 12,
                Width = 70,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            code.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            TextBlock cardNo = new TextBlock
            {
                Text = hit.CardNo, FontSize = 12,
                Width = 95,
                Margin = new Thickness(6, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            cardNo.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            TextBlock name = new TextBlock
            {
                Text = hit.Name, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Width = 100,
                Margin = new Thickness(6, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            TextBlock phone = new TextBlock
            {
                Text = hit.Phone, FontSize = 12, Width = 100,
                Margin = new Thickness(6, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            phone.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

            row.Children.Add(code);
            row.Children.Add(cardNo);
            row.Children.Add(name);
            row.Children.Add(phone);

            Border host = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Tag = hit,
                Child = row
            };
            // Hover uses a resource reference so the highlight follows theme changes; leaving
            // restores transparency.
            host.MouseEnter += delegate { host.SetResourceReference(Border.BackgroundProperty, "SubtleBg"); };
            host.MouseLeave += delegate { host.Background = Brushes.Transparent; };
            // Selection happens when the left button is released over the row.
            host.MouseLeftButtonUp += delegate { SelectMember(hit); };

            return host;
        }

        /// <summary>
        /// Copies the hit into the Selected properties, shows it in the box, closes and empties the
        /// list, then raises SelectionChanged.
        /// </summary>
        private void SelectMember(MemberHit hit)
        {
            SelectedMemberId = hit.Id;
            SelectedMemberName = hit.Name;
            SelectedMemberCardNo = hit.CardNo;
            SelectedMemberCode = hit.MemberCode;
            SelectedPhone = hit.Phone;
            SelectedBalance = hit.Balance;
            SelectedPoints = hit.Points;
            SelectedSpecialBalance = hit.SpecialBalance;

            // 输入框显示优先级：姓名 > 卡号 > 编号（用户看着最顺眼的）
            string display = !string.IsNullOrEmpty(hit.Name) ? hit.Name
                           : !string.IsNullOrEmpty(hit.CardNo) ? hit.CardNo
                           : hit.MemberCode;
            // Without suppression this assignment would run TextBox_TextChanged, which would
            // immediately clear the selection just made and queue a new search.
            _suppressTextChanged = true;
            _textBox.Text = display;
            // Puts the caret after the inserted text so further typing appends to it.
            _textBox.CaretIndex = display.Length;
            _suppressTextChanged = false;
            _btnClear.Visibility = Visibility.Visible;

            _popup.IsOpen = false;
            // Emptying the list also keeps the click handler on the text box from reopening stale
            // results.
            _listHost.Children.Clear();

            if (SelectionChanged != null) SelectionChanged();
        }

        /// <summary>
        /// PreviewKeyDown sees Enter before the TextBox does, and every Enter is marked handled.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // 列表只有 1 条时回车直选，否则回车就触发下拉/搜索
                if (_popup.IsOpen && _listHost.Children.Count == 1)
                {
                    // The rows are Borders built by BuildItem, so the cast and the Tag give back
                    // that row's MemberHit.
                    var only = _listHost.Children[0] as Border;
                    var hit = only?.Tag as MemberHit;
                    if (hit != null)
                    {
                        SelectMember(hit);
                        return;
                    }
                }
                // Otherwise Enter searches at once instead of waiting for the debounce timer.
                if (_textBox.Text.Trim().Length > 0)
                {
                    SearchAsync(_textBox.Text.Trim());
                }
            }
        }

        /// <summary>由外部(如收银台扫码匹配)把已选会员写回输入框与状态,
        /// 避免后续 SelectedMemberName/SelectedPhone 等读取时字段为空。
        /// 设置完成后触发 SelectionChanged，让订阅方按最新 SelectedXxx 重新校验。</summary>
        public void SetSelectedMember(int id, string name, string cardNo, string code,
            string phone = "", double balance = 0, double points = 0, double specialBalance = 0)
        {
            // Ids of zero or below are ignored, leaving the current selection and text untouched.
            if (id <= 0) return;
            SelectedMemberId = id;
            SelectedMemberName = name ?? "";
            SelectedMemberCardNo = cardNo ?? "";
            SelectedMemberCode = code ?? "";
            SelectedPhone = phone ?? "";
            SelectedBalance = balance;
            SelectedPoints = points;
            SelectedSpecialBalance = specialBalance;

            // Uses the same name, then card number, then code priority as SelectMember.
            string display = !string.IsNullOrEmpty(SelectedMemberName)
                ? SelectedMemberName
                : !string.IsNullOrEmpty(SelectedMemberCardNo)
                    ? SelectedMemberCardNo
                    : SelectedMemberCode;
            _suppressTextChanged = true;
            _textBox.Text = display;
            _textBox.CaretIndex = display.Length;
            _suppressTextChanged = false;
            _btnClear.Visibility = Visibility.Visible;
            _popup.IsOpen = false;
            _listHost.Children.Clear();

            // 推送一次 SelectionChanged,确保页面订阅方跟随新的 Selected 字段;
            // TextChanged 处理因 _suppressTextChanged 被屏蔽，必须手动通知。
            if (SelectionChanged != null) SelectionChanged();
        }

        /// <summary>
        /// Resets every Selected value, empties the box, and hides the clear button and popup; it
        /// raises SelectionChanged even if nothing was selected.
        /// </summary>
        public void Clear()
        {
            SelectedMemberId = 0;
            SelectedMemberName = "";
            SelectedMemberCardNo = "";
            SelectedMemberCode = "";
            SelectedPhone = "";
            SelectedBalance = 0;
            SelectedPoints = 0;
            SelectedSpecialBalance = 0;
            // Suppression keeps TextBox_TextChanged from also raising SelectionChanged, so
            // subscribers are notified exactly once, below.
            _suppressTextChanged = true;
            _textBox.Text = "";
            _suppressTextChanged = false;
            _btnClear.Visibility = Visibility.Collapsed;
            _popup.IsOpen = false;
            _listHost.Children.Clear();

            if (SelectionChanged != null) SelectionChanged();
        }
    }
}
