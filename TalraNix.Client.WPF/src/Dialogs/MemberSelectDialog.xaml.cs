// MemberSelectDialog.xaml.cs
// 选择会员弹窗 — 根据当前会员配置"搜索范围/匹配方式"搜索
// - 点「搜索」或回车 → 按搜索范围/匹配方式搜索，命中多条可选
// - 刷卡器输入 → Card Reader Mode（默认开）：后台静默执行精确+部分卡号匹配（不跟随配置），
//   精确命中直接带出原会员、0 条提示"无此会员"；多条列出。不改动会员搜索配置
// - 光标始终自动锁定在当前焦点输入框，窗口内任意字符键可被搜索框接收

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;
using WpfDataGrid = System.Windows.Controls.DataGrid;

namespace TalraNix.Client.WPF.Dialogs
{
    public partial class MemberSelectDialog : Window
    {
        /// <summary>
        /// Applied after fetching in both the keyword search and the card search, so the grid and
        /// the count text never show more than 15 rows; the card path trims only after its
        /// exact-match check.
        /// </summary>
        private const int SearchLimit = 15; // 关键词搜索只保留前 15 条，避免刷屏

        // 引导提示（会员列表为空时展示；搜索出结果后隐藏）
        private const string InitialGuideText =
            "刷会员卡或输入卡号（支持部分卡号），回车直接带出会员\n" +
            "或输入 姓名 / 手机号 / 编码 点「搜索」查找；找不到可点「+ 新增会员」建档";

        /// <summary>
        /// Backing list for the grid. RenderList and ShowLoadFailure replace it wholesale. Its
        /// count decides whether the guide text may return and whether arrow keys do anything.
        /// </summary>
        private List<MemberSelectItem> _members = new List<MemberSelectItem>();
        /// <summary>
        /// The member handed back through the Selected* properties. It is set by row selection, an
        /// exact card hit or a newly created member, and cleared whenever the list is emptied.
        /// </summary>
        private MemberSelectItem _selected;
        /// <summary>
        /// Each keyword search takes the next number, and a response is applied only if its number
        /// is still the latest. A slow earlier request that finishes after a later one is therefore
        /// dropped. The card search does not use this counter.
        /// </summary>
        private int _searchSeq = 0;       // 搜索序号（防止旧请求覆盖新结果）
        private bool _cardSearching = false;  // 正在按卡号搜索（防重复触发）
        /// <summary>
        /// Set only when a card search lists partial hits. Any edit to the card box clears it, so
        /// the next Enter searches again instead of confirming a stale row. While set, Up/Down move
        /// rows even though the card box has focus.
        /// </summary>
        private bool _cardPendingConfirm = false; // 卡号搜索命中多条：再按回车带出选中项
        /// <summary>
        /// Decides what Enter in the search box means: true confirms the highlighted row, false
        /// reruns the search. Arrow keys and grid clicks set it; typing and the Search button clear
        /// it.
        /// </summary>
        private bool _lastNavWasArrow = false; // 记录上一次操作是否为箭头移动列表
        private bool _failureReported = false; // 加载失败只上报一次日志，避免重复刷屏

        /// <summary>
        /// Read by the caller after the dialog closes with true. The per-field properties below
        /// fall back to 0 or an empty string when nothing is selected.
        /// </summary>
        public MemberSelectItem SelectedMember => _selected;
        public int SelectedMemberId => _selected?.Id ?? 0;
        public string SelectedMemberName => _selected?.Name ?? "";
        public string SelectedMemberCode => _selected?.CardNo ?? "";
        public string SelectedPhone => _selected?.Phone ?? "";
        public double SelectedPoints => _selected?.Points ?? 0;
        public double SelectedBalance => _selected?.Balance ?? 0;
        public double SelectedSpecialBalance => _selected?.SpecialBalance ?? 0;

        public MemberSelectDialog()
        {
            InitializeComponent();
            ShowEmptyHint(InitialGuideText);

            SearchBox.TextChanged += SearchBox_TextChanged;
            // Placeholders are shown here because the TextChanged handlers only update them on a
            // later edit.
            SearchPlaceholder.Visibility = Visibility.Visible;

            CardBox.TextChanged += CardBox_TextChanged;
            CardPlaceholder.Visibility = Visibility.Visible;

            Loaded += (s, e) =>
            {
                Activate();          // 确保不是"按了键才有输入能力"
                FocusCard(false);    // 光标默认落在卡号框（Card Reader Mode）
            };
            Closing += (s, e) =>
            {
                Topmost = false;
            };
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Typing invalidates an earlier arrow move, so the next Enter searches with the new
            // text instead of confirming the old row.
            _lastNavWasArrow = false;
            RestoreGuideIfPristine();
        }

        private void CardBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CardPlaceholder.Visibility = string.IsNullOrEmpty(CardBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // After a multi-hit card result, editing the number means the listed rows may no
            // longer match, so Enter must search again.
            _cardPendingConfirm = false;
            RestoreGuideIfPristine();
        }

        /// <summary>
        /// Restores the guide only in the untouched state: no rows listed and both boxes empty.
        /// Example: after a search that found nothing, clearing the search box brings the guide
        /// back; while results are listed it stays hidden.
        /// </summary>
        private void RestoreGuideIfPristine()
        {
            if (_members.Count > 0) return;
            if (!string.IsNullOrEmpty(SearchBox.Text) || !string.IsNullOrEmpty(CardBox.Text)) return;
            TxtCount.Text = "";
            ShowEmptyHint(InitialGuideText);
        }

        /// <summary>
        /// 取会员列表。cardOnly=true 只按卡号模糊匹配；unrestricted=true 不带搜索范围；
        /// 否则按会员配置的搜索范围/匹配方式。离线时在本地快照中按同样规则过滤。
        /// </summary>
        private async Task<List<MemberSelectItem>> FetchMembersAsync(string keyword, bool cardOnly = false, bool unrestricted = false)
        {
            // An empty field list means no field restriction. cardOnly searches cardNo fuzzily,
            // unrestricted sends the keyword alone, and otherwise the configured fields and mode
            // are used.
            string fields = "";
            string mode = "fuzzy";
            if (cardOnly) fields = "cardNo";
            else if (!unrestricted)
            {
                SystemParamControl.EnsureLoaded();
                fields = string.Join(",", SystemParamControl.MemberFields);
                mode = SystemParamControl.MemberMode;
            }

            // Offline, the local snapshot is filtered in memory with the same field and mode
            // rules, and there is no timeout or retry path.
            if (OfflineMode.IsOffline)
            {
                var all = OfflineStore.GetMembers();
                // With an empty keyword the whole snapshot is returned; the caller trims it to
                // SearchLimit.
                if (!string.IsNullOrEmpty(keyword))
                {
                    string kw = keyword.Trim();
                    // With no field restriction, offline matching falls back to name, phone,
                    // cardNo and memberCode.
                    string[] fieldList = string.IsNullOrEmpty(fields)
                        ? new[] { "name", "phone", "cardNo", "memberCode" }
                        : fields.Split(',');
                    // Any mode value other than "exact" is treated as fuzzy.
                    bool exact = mode == "exact";
                    // A member is kept when at least one listed field matches. For example, in
                    // fuzzy mode the keyword "138" keeps a member whose phone contains "138" even
                    // if the name does not.
                    all = all.FindAll(m => fieldList.Any(f => MatchMemberField(m.Value<string>(f), kw, exact)));
                }
                List<MemberSelectItem> offline = new List<MemberSelectItem>();
                foreach (JObject m in all) offline.Add(MapOfflineMember(m));
                return offline;
            }
            // With an empty keyword the request is the bare path. Field and mode parameters are
            // added only when both a keyword and a field list exist.
            string url = "/api/members";
            if (!string.IsNullOrEmpty(keyword))
            {
                url += "?keyword=" + Uri.EscapeDataString(keyword);
                if (!string.IsNullOrEmpty(fields))
                    url += "&memberFields=" + Uri.EscapeDataString(fields) + "&memberMode=" + Uri.EscapeDataString(mode);
            }
            // 中转模式放宽超时，并对刚发出即出现的连接类失败做一次无感重试
            int timeoutMs = ConnectionConfig.Instance.RelayEnabled ? 26000 : 30000;
            // Timing starts before the first attempt, so a retry happens only when a connection
            // failure arrives within 5 seconds. A failure after a longer wait goes straight to the
            // caller.
            Stopwatch sw = Stopwatch.StartNew();
            try { return await QueryMembersAsync(url, timeoutMs); }
            catch (Exception ex) when (IsConnectFailure(ex) && sw.ElapsedMilliseconds < 5000)
            {
                await Task.Delay(500); // 瞬间断链，给中转链路重连留一点缓冲
                // The second attempt is not guarded, so its exception reaches the caller's catch
                // in LoadMembersAsync or SearchByCardAsync.
                return await QueryMembersAsync(url, timeoutMs);
            }
        }

        /// <summary>发一次会员查询并把响应解析成会员列表。</summary>
        private static async Task<List<MemberSelectItem>> QueryMembersAsync(string url, int timeoutMs)
        {
            // ParseMemberArray throws on success=false. That message is not a connection failure,
            // so FetchMembersAsync does not retry it.
            JArray data = ParseMemberArray(await ApiHelper.GetAsync(url, timeoutMs));
            List<MemberSelectItem> result = new List<MemberSelectItem>();
            foreach (JObject m in data) result.Add(MapMember(m));
            return result;
        }

        /// <summary>ApiHelper 把失败统一包装成这两种消息前缀。</summary>
        private static bool IsConnectFailure(Exception ex)
        {
            // Failures are recognised by message text only, so a timeout or parse error without
            // these phrases is never retried.
            string msg = ex?.Message ?? "";
            return msg.Contains("无法连接服务器") || msg.Contains("网络请求失败");
        }

        /// <summary>单个字段匹配：exact=true 忽略大小写全等，否则忽略大小写包含。</summary>
        private static bool MatchMemberField(string value, string keyword, bool exact)
        {
            // Null or empty field values never match, even for an empty keyword.
            if (string.IsNullOrEmpty(value)) return false;
            // Example: value "13800001234" and keyword "0000" give index 3, a match. In exact mode
            // the same pair fails because the strings differ.
            if (!exact) return value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
            return string.Equals(value, keyword, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 卡号搜索：后台静默执行（精确+部分卡号），不跟随会员搜索配置。
        /// 精确命中 → 直接带出原会员；0 条/多条 → 界面提示，不改动会员搜索配置。
        /// </summary>
        private async Task SearchByCardAsync()
        {
            // Trimmed so surrounding spaces cannot defeat the exact comparison below.
            string kw = (CardBox.Text ?? "").Trim();
            // Enter on an empty card box only puts the caret back; no request is made.
            if (string.IsNullOrEmpty(kw)) { FocusCard(false); return; }
            // A second Enter while a lookup is running is ignored, not queued.
            if (_cardSearching) return;
            _cardSearching = true;
            try
            {
                // 全局库的卡号在 cardNo 字段；直接按 cardNo 精确/部分匹配
                var cards = (await FetchMembersAsync(kw, cardOnly: true))
                    .Where(m => !string.IsNullOrEmpty(m.CardNo) && m.CardNo.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                // Compares the trimmed card number ignoring case. Keyword "A1001" matches a stored
                // "a1001 " and closes the dialog at once, even if "A10010" also contains the
                // keyword.
                var exact = cards.FirstOrDefault(m => string.Equals(m.CardNo.Trim(), kw, StringComparison.OrdinalIgnoreCase));
                // Setting DialogResult closes the modal dialog. The return skips rendering the
                // list.
                if (exact != null) { _selected = exact; DialogResult = true; return; }

                // Trimming comes after the exact check, so an exact card beyond the fifteenth hit
                // is still found.
                if (cards.Count > SearchLimit) cards = cards.Take(SearchLimit).ToList();
                if (cards.Count > 0)
                {
                    _cardPendingConfirm = true; // 多条命中：选中第 1 条，光标留在卡号框，再按回车带出
                    RenderList(cards, "卡号含「" + kw + "」共 " + cards.Count + " 条 · 再按回车带出选中项", null, true);
                }
                else
                {
                    // With no hits, Enter in the card box must start a new search rather than
                    // confirm.
                    _cardPendingConfirm = false;
                    RenderList(new List<MemberSelectItem>(), "未找到卡号含「" + kw + "」的会员",
                        "未找到卡号包含「" + kw + "」的会员\n可按 姓名 / 手机号 / 编码 在左侧搜索，或点「+ 新增会员」建档", true);
                }
            }
            catch (Exception ex)
            {
                // Keeps the caret in the card box, so the next Enter retries the card search.
                ShowLoadFailure(ex, kw, keepCardFocus: true);
            }
            finally
            {
                // Released in finally so a failed lookup cannot block later ones.
                _cardSearching = false;
            }
        }

        /// <summary>
        /// 将 API 响应解析成会员数组。
        /// 响应为对象时：success 明确为 false 则抛出 error，否则取 data 数组；
        /// 响应本身为数组时原样返回。
        /// </summary>
        private static JArray ParseMemberArray(string json)
        {
            // Invalid JSON throws here and reaches the callers' failure display.
            JToken root = JToken.Parse(json);
            if (root is JObject wrapper)
            {
                // Only an explicit boolean false counts as failure; a missing or non-boolean
                // success is accepted. The message falls back to "查询失败".
                if (wrapper["success"]?.Type == JTokenType.Boolean && !wrapper.Value<bool>("success"))
                    throw new Exception(wrapper.Value<string>("error") ?? "查询失败");
                // A missing or non-array data becomes an empty list, shown as no match.
                return wrapper["data"] as JArray ?? new JArray();
            }
            // Any other root, such as a string or number, also yields an empty list.
            return root as JArray ?? new JArray();
        }

        /// <summary>
        /// Missing numeric fields default to 0, except discountRate, which defaults to 100 as in
        /// the offline mapping.
        /// </summary>
        private static MemberSelectItem MapMember(JObject m) => new MemberSelectItem
        {
            Id = ApiHelper.SafeGetInt(m, "id"),
            Name = m.Value<string>("name") ?? "",
            Phone = m.Value<string>("phone") ?? "",
            CardNo = m.Value<string>("cardNo") ?? "",
            MemberCode = m.Value<string>("memberCode") ?? "",
            CategoryId = m.Value<int?>("categoryId") ?? 0,
            CategoryName = m.Value<string>("categoryName") ?? "",
            Points = m.Value<double?>("points") ?? 0,
            Balance = m.Value<double?>("balance") ?? 0,
            SpecialBalance = m.Value<double?>("specialBalance") ?? 0,
            DiscountRate = m.Value<double?>("discountRate") ?? 100,
            PointsPerYuan = m.Value<double?>("pointsPerYuan") ?? 0.0,
            PointsToYuan = m.Value<double?>("pointsToYuan") ?? 0.0,
            HasMemberPrice = m.Value<bool?>("hasMemberPrice") ?? false,
            MemberPriceLevel = m.Value<int?>("memberPriceLevel") ?? 0
        };

        /// <summary>
        /// 离线会员行 → UI 对象。积分/余额/专项余额与返点两项取 0；
        /// 折扣缺省时取 100（=原价），避免把商品价乘成 0 元。
        /// </summary>
        private static MemberSelectItem MapOfflineMember(JObject m) => new MemberSelectItem
        {
            Id = ApiHelper.SafeGetInt(m, "id"),
            Name = m.Value<string>("name") ?? "",
            Phone = m.Value<string>("phone") ?? "",
            CardNo = m.Value<string>("cardNo") ?? "",
            MemberCode = m.Value<string>("memberCode") ?? "",
            CategoryId = m.Value<int?>("categoryId") ?? 0,
            CategoryName = m.Value<string>("categoryName") ?? "",
            Points = 0,
            Balance = 0,
            SpecialBalance = 0,
            DiscountRate = m.Value<double?>("discountRate") ?? 100,
            PointsPerYuan = 0,
            PointsToYuan = 0,
            HasMemberPrice = m.Value<bool?>("hasMemberPrice") ?? false,
            MemberPriceLevel = m.Value<int?>("memberPriceLevel") ?? 0
        };

        /// <summary>
        /// This is async void, so errors are caught inside and callers cannot await it; the
        /// sequence check handles overlap instead.
        /// </summary>
        private async void LoadMembersAsync(string keyword)
        {
            // Incremented before awaiting, so a later call invalidates this one at once.
            int seq = ++_searchSeq;

            try
            {
                var list = await FetchMembersAsync(keyword);
                // A stale result is dropped without touching the grid, the focus or the pending
                // card state.
                if (seq != _searchSeq) return; // 已被新请求取代

                // A keyword result replaces any card list, so Enter in the card box must search
                // again.
                _cardPendingConfirm = false;
                if (list.Count > SearchLimit) list = list.Take(SearchLimit).ToList();

                // Example: 20 matches are trimmed to 15, giving "共 15 条（最多 15 条）". The text shows
                // the trimmed count, not the total found.
                string count = list.Count == 0 ? "无匹配" : $"共 {list.Count} 条（最多 {SearchLimit} 条）";
                // An empty keyword with no rows means the member list itself is empty. A non-empty
                // keyword gets a hint that names it.
                string emptyHint = list.Count == 0
                    ? (string.IsNullOrEmpty(keyword) ? "暂无会员数据，可点「+ 新增会员」建档" : $"未找到与「{keyword}」匹配的会员\n换个关键词试试，或点「+ 新增会员」建档")
                    : null;

                RenderList(list, count, emptyHint, false);
            }
            catch (Exception ex)
            {
                // A superseded request's failure is ignored too, so it cannot wipe a newer result.
                if (seq != _searchSeq) return;
                ShowLoadFailure(ex, keyword, keepCardFocus: false);
            }
        }

        /// <summary>
        /// 会员数据查询出错时展示（仅 UI）：清空列表+不可确认+不改动配置；上报一次日志；按上下文聚焦搜索框/卡号框。
        /// </summary>
        private void ShowLoadFailure(Exception ex, string keyword, bool keepCardFocus)
        {
            _cardPendingConfirm = false;
            // All confirm paths are cleared, so a row from an earlier search cannot be returned
            // after a failure.
            _members = new List<MemberSelectItem>();
            MemberGrid.ItemsSource = null;
            _selected = null;
            BtnConfirm.IsEnabled = false;
            TxtCount.Text = "加载失败";
            ShowEmptyHint("会员数据加载失败：" + (ex?.Message ?? "未知错误")
                + (string.IsNullOrEmpty(keyword) ? "" : "\n当前关键词：「" + keyword + "」")
                + "\n再按一次回车或点「搜索」重试；持续失败请联系开发人员（本次已自动上报）");
            if (keepCardFocus) FocusCard(false); else FocusSearch(false);

            // The flag lives for the whole dialog, so only the first failure is reported. Later
            // failures still update the screen.
            if (_failureReported) return;
            _failureReported = true;
            ErrorReportDialog.ReportSilently("选择会员 > 加载失败", "member_select", ex,
                (string.IsNullOrEmpty(keyword) ? "无关键词（会员列表加载）" : "关键词：" + keyword)
                + "；连接模式：" + (ConnectionConfig.Instance.RelayEnabled ? "中转" : "直连"));
        }

        private void SelectRow(int index)
        {
            // Out-of-range indexes are ignored, which also covers an empty list.
            if (index < 0 || index >= _members.Count) return;
            MemberGrid.SelectedIndex = index;
            var item = _members[index];
            MemberGrid.ScrollIntoView(item);
            _selected = item;
            BtnConfirm.IsEnabled = true;
        }

        /// <summary>把任一来源拿到的会员列表装入表格（选中首行、必要时收起空态提示）。keepCardFocus=true 时光标保持在卡号框（卡号查询使用）。</summary>
        private void RenderList(List<MemberSelectItem> list, string countText, string emptyHintText, bool keepCardFocus)
        {
            _members = list;
            // 先置空再赋值，强制表格完整重建行
            MemberGrid.ItemsSource = null;
            MemberGrid.ItemsSource = _members;
            TxtCount.Text = countText;
            // The first row is selected automatically, so Enter or Confirm works without touching
            // the grid.
            if (_members.Count > 0) { HideEmptyHint(); SelectRow(0); }
            else
            {
                _selected = null; BtnConfirm.IsEnabled = false;
                if (emptyHintText != null) ShowEmptyHint(emptyHintText);
            }
            // Card lookups keep the caret in the card box; keyword searches return it to the
            // search box.
            if (keepCardFocus) FocusCard(false); else FocusSearch(false);
        }

        private void ShowEmptyHint(string text)
        {
            EmptyHint.Text = text;
            EmptyHint.Visibility = Visibility.Visible;
        }

        private void HideEmptyHint()
        {
            EmptyHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sets both logical and keyboard focus, and puts the caret at the end so typing appends.
        /// </summary>
        private void FocusSearch(bool selectAll)
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            if (selectAll) SearchBox.SelectAll();
            else SearchBox.CaretIndex = (SearchBox.Text ?? "").Length;
        }

        private void FocusCard(bool selectAll)
        {
            CardBox.Focus();
            Keyboard.Focus(CardBox);
            if (selectAll) CardBox.SelectAll();
            else CardBox.CaretIndex = (CardBox.Text ?? "").Length;
        }

        /// <summary>带出当前选中的会员并关闭弹窗。</summary>
        private void ConfirmSelection()
        {
            // Keeps Enter or Confirm with no selection from closing the dialog with an empty
            // result.
            if (_selected == null) return;
            DialogResult = true;
        }

        /// <summary>
        /// Runs before the text boxes and grid see the key, so it can claim Esc, arrows and Enter
        /// for the whole window.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            if (e.Key == Key.Escape)
            {
                // The first Esc in a non-empty card box only clears it. A second Esc, or Esc
                // elsewhere, cancels the dialog.
                if (CardBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CardBox.Text))
                { CardBox.Text = ""; e.Handled = true; return; }
                DialogResult = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // In the card box, arrows move rows only while a multi-hit card result awaits
                // confirmation; otherwise the text box keeps the key.
                if (CardBox.IsKeyboardFocusWithin && !_cardPendingConfirm) return;
                if (_members.Count == 0) return;
                _lastNavWasArrow = true;
                int idx = MemberGrid.SelectedIndex;
                // The index is clamped with no wrap. With 5 rows, Down at 4 stays at 4, Up at 0
                // stays at 0, and Down with no selection (−1) goes to 0.
                if (e.Key == Key.Down)
                    idx = idx < 0 ? 0 : Math.Min(idx + 1, _members.Count - 1);
                else
                    idx = idx <= 0 ? 0 : idx - 1;
                SelectRow(idx);
                // 箭头只切换选中行，光标留在当前输入框
                if (CardBox.IsKeyboardFocusWithin) FocusCard(false); else FocusSearch(false);
                e.Handled = true;
            }
            else if (e.Key == Key.Return || e.Key == Key.Return)
            {
                // 按钮（搜索/确定…）有自己的 Click → 由按钮处理；其余回车在此处理并吃掉
                if (Keyboard.FocusedElement is Button) return;
                // Marked handled before branching, so Enter never reaches the text box or the
                // grid.
                e.Handled = true;
                if (CardBox.IsKeyboardFocusWithin)
                {
                    // SearchByCardAsync is started without awaiting; its own try/catch handles
                    // errors.
                    if (_cardPendingConfirm && _selected != null) ConfirmSelection();
                    else SearchByCardAsync();
                }
                else
                {
                    // 如果刚刚用方向键移动了选中行，回车则选中当前行
                    if (_lastNavWasArrow && _selected != null) ConfirmSelection();
                    else LoadMembersAsync((SearchBox.Text ?? "").Trim());
                }
            }
            // 焦点不在输入框时按下字符键，把焦点收回搜索框
            else if (!SearchBox.IsKeyboardFocusWithin && !CardBox.IsKeyboardFocusWithin && IsTypingKey(e.Key)
                && (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) == 0)
            {
                _lastNavWasArrow = false;
                // Backspace, Delete, Space, letters and digits pressed while the grid has focus
                // pull focus back to the search box.
                FocusSearch(false);
            }
        }

        /// <summary>
        /// Characters typed while focus is elsewhere, such as on the grid, are inserted into the
        /// search box by hand, replacing any selection, so the first character is not lost while
        /// focus moves.
        /// </summary>
        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text)) return;
            if (CardBox.IsKeyboardFocusWithin) return;
            _lastNavWasArrow = false;
            if (SearchBox.IsKeyboardFocusWithin) return;
            if (Keyboard.FocusedElement is Button) return; // 按钮含空格/回车的 TextInput 仍由键盘触发
            FocusSearch(false);
            // Example: text "abc", caret 1, selection length 1 and input "x" give "axc" with the
            // caret at 2.
            int caret = SearchBox.SelectionStart;
            int len = SearchBox.SelectionLength;
            string t = SearchBox.Text ?? "";
            // These clamps keep Remove within the text if the selection reports odd values.
            if (caret < 0) caret = t.Length;
            if (caret + len > t.Length) len = Math.Max(0, t.Length - caret);
            SearchBox.Text = t.Remove(caret, len).Insert(caret, e.Text);
            SearchBox.CaretIndex = caret + e.Text.Length;
            e.Handled = true;
        }

        /// <summary>
        /// Punctuation is not listed, so it does not move focus here, though PreviewTextInput still
        /// redirects its characters.
        /// </summary>
        private static bool IsTypingKey(Key key)
        {
            if (key == Key.Back || key == Key.Delete || key == Key.Space) return true;
            if (key >= Key.A && key <= Key.Z) return true;                  // A-Z
            if (key >= Key.D0 && key <= Key.D9) return true;                // 0-9
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return true;      // 小键盘 0-9
            return false;
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            _lastNavWasArrow = false;
            LoadMembersAsync((SearchBox.Text ?? "").Trim());
        }

        private void MemberGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A grid click counts like an arrow move, so Enter in the search box then confirms the
            // clicked row.
            _lastNavWasArrow = true;
        }

        private void MemberGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps _selected and the confirm button in step with mouse or keyboard selection in
            // the grid.
            _selected = MemberGrid.SelectedItem as MemberSelectItem;
            BtnConfirm.IsEnabled = _selected != null;
        }

        // 行内充值：直接打开会员充值弹窗
        private void RowRecharge_Click(object sender, RoutedEventArgs e)
        {
            // The member comes from the icon's Tag, not the selected row, so recharging does not
            // change the selection.
            MemberSelectItem member = (sender as FrameworkElement)?.Tag as MemberSelectItem;
            if (member == null) return;
            e.Handled = true; // 图标在 DataGrid 行内，阻止冒泡误触选行/双击确认收银
            if (!SystemParamControl.AllowTopup)
            {
                ModernMessageBox.Show("前台不允许充值：请先到「会员 → 收银台设置 → 充值设置」开启。", "提示",
                    ModernMessageBox.MsgBoxType.Warning, this);
                return;
            }
            // Passes the card number, or the member code when the card number is empty.
            MemberRechargeDialog dlg = new MemberRechargeDialog(this, member.Id, member.Name,
                !string.IsNullOrEmpty(member.CardNo) ? member.CardNo : member.MemberCode, member.Phone, member.Balance);
            // Only a positive new balance is written back. The grid is refreshed so the row shows
            // it.
            if (dlg.ShowDialog() == true && dlg.NewBalance > 0)
            {
                member.Balance = dlg.NewBalance;
                MemberGrid.Items.Refresh();
            }
        }

        private void MemberGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_selected != null)
            {
                DialogResult = true;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        // 弹出"新增会员"弹窗；建档后按卡号（无卡号按姓名）刷新并选中新会员，作为结果带出
        private async void BtnAddMember_Click(object sender, RoutedEventArgs e)
        {
            // Checked before the add dialog opens, since the refresh below needs the server.
            if (OfflineMode.IsOffline)
            {
                MessageBox.Show("离线时不能新增会员，请先连上服务端。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dlg = new MemberAddDialog { Owner = this };
            // Cancelling or an invalid id leaves this dialog open with its current state.
            if (dlg.ShowDialog() != true || dlg.CreatedMember == null || dlg.CreatedMember.Id <= 0)
                return;

            // Preset to the returned member so a failed refresh still closes with it.
            _selected = dlg.CreatedMember;
            // 拉取该会员最新行（含积分/余额）
            try
            {
                // Searches by card number, or by name when there is none. unrestricted keeps
                // configured field limits from hiding the new member.
                string kw = string.IsNullOrEmpty(dlg.CreatedMember.CardNo) ? dlg.CreatedMember.Name : dlg.CreatedMember.CardNo;
                var list = await FetchMembersAsync(kw ?? "", unrestricted: true);
                foreach (var item in list)
                {
                    // Matched by Id because a name search can return several members.
                    if (item.Id == dlg.CreatedMember.Id) { _selected = item; break; }
                }
            }
            catch { /* 刷新失败不影响已建档结果，直接用建档返回数据 */ }

            // Closes after every successful creation, with the refreshed row if one was found.
            DialogResult = true;
        }
    }
}
