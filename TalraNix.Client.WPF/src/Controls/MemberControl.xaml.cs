/*
 * Shows a server-paged member list with filter controls, and exports, edits, suspends, deletes or
 * unbinds members. On load, the custom-field label, category options and store options are fetched
 * first, then the first page of members. BuildMemberQueryPars turns the current filter controls
 * into query parameters. Both the list view and the export use those parameters against the same
 * paging endpoint, so an export matches what the list is filtered to. After each successful load,
 * the paging fields _page, _pageSize and _total are updated, and UpdatePager derives the page
 * count and the prev/next button states from them. Editing opens a tab on the main window and
 * reloads the current page when the edit reports success.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberControl : UserControl
    {
        // 会员编辑页的类别下拉选项（进菜单时预加载，打开编辑页不再等网络）
        private List<MemberCategoryOption> _categoryOptions = new List<MemberCategoryOption>();
        // 会员档案「自定义字段」列标题（进菜单时从会员设置加载，与会员编辑页对应字段同名）
        private string _customFieldName = "自定义字段";
        /// <summary>
        /// Current page, 1-based. It is taken from the server's echoed page after each successful
        /// load, and UpdatePager may pull it back to the last page.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Rows per page. It is sent with every list request and changed only through PageSizeCombo
        /// or a successful load.
        /// </summary>
        private int _pageSize = 50;
        /// <summary>
        /// Page count derived by UpdatePager. BtnNextPage_Click uses it to decide whether a next
        /// page exists.
        /// </summary>
        private int _totalPages = 1;
        /// <summary>
        /// Total matching rows as reported by the server. It stays 0 until a load succeeds, and
        /// PageSizeCombo_SelectionChanged relies on that.
        /// </summary>
        private int _total;
        public MemberControl()
        {
            InitializeComponent();
        }

        private async void BtnUnbindMini_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the row's MemberItem. Rows that are not bound to the mini
            // program are ignored even if the button is somehow clicked.
            if (!(sender is Button btn) || !(btn.Tag is MemberItem m) || !m.IsMiniBound) return;
            if (MessageBox.Show($"确认解除会员「{m.Name}」的小程序微信绑定？\n解绑立即生效，会员资料及余额不变。", "确认解绑",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Disabling the button for the duration of the request keeps a second click from
            // sending another unbind.
            btn.IsEnabled = false;
            try
            {
                // The member's stored mini-program openid is sent along with the id in the request
                // body.
                var res = JObject.Parse(await ApiHelper.PostAsync($"/api/members/{m.Id}/unbind-mini-program", new { mini_openid = m.MiniOpenid }));
                // Anything other than an explicit success of true counts as failure, including a
                // response with no success field at all. The server's error text is reused as the
                // message.
                if (res.Value<bool?>("success") != true)
                    throw new Exception(res.Value<string>("error") ?? "解绑失败");
                // Reloading the current page refreshes the bind column from the server, leaving
                // the current filters and page unchanged.
                await LoadMembersAsync(_page, _pageSize);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("解绑失败：" + ex.Message, "提示", ModernMessageBox.MsgBoxType.Info);
            }
            finally { btn.IsEnabled = m.IsMiniBound; }
        }

        /// <summary>
        /// Column visibility is recalculated on every size change of the grid, not just once at
        /// load.
        /// </summary>
        private void MemberGrid_SizeChanged(object sender, SizeChangedEventArgs e)
            => ApplyMemberColumns(e.NewSize.Width);

        // 按表格宽度分级显示次要列：宽屏多显示，窄屏隐藏，避免右侧操作列被挤出。
        private void ApplyMemberColumns(double w)
        {
            // There are three width thresholds, each revealing more columns. At width 1300, the
            // 1500 group is collapsed while the 1250 and 1050 groups are shown. At 1000, all three
            // groups are collapsed. The null checks and the empty catch let this run safely before
            // the named columns exist.
            try
            {
                Visibility open = w >= 1500 ? Visibility.Visible : Visibility.Collapsed;
                if (ColOpenid != null) ColOpenid.Visibility = open;
                if (ColIdCard != null) ColIdCard.Visibility = open;
                if (ColIdName != null) ColIdName.Visibility = open;

                Visibility gA = w >= 1250 ? Visibility.Visible : Visibility.Collapsed;
                if (ColCategory != null) ColCategory.Visibility = gA;
                if (ColCardStore != null) ColCardStore.Visibility = gA;
                if (CustomFieldColumn != null) CustomFieldColumn.Visibility = gA;
                if (ColGender != null) ColGender.Visibility = gA;

                Visibility gB = w >= 1050 ? Visibility.Visible : Visibility.Collapsed;
                if (ColCardNo != null) ColCardNo.Visibility = gB;
                if (ColMiniBind != null) ColMiniBind.Visibility = gB;
                if (ColSpecialBalance != null) ColSpecialBalance.Visibility = gB;
                if (ColTotalSpent != null) ColTotalSpent.Visibility = gB;
            }
            catch { }
        }

        private async void MemberControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Before layout completes, the grid's ActualWidth can still be 0, so the control's own
            // width is used as a fallback. If neither is positive, columns are left as declared
            // until the first SizeChanged.
            double gw = MemberGrid.ActualWidth > 0 ? MemberGrid.ActualWidth : ActualWidth;
            if (!double.IsNaN(gw) && gw > 0) ApplyMemberColumns(gw);
            // The loads run one after another and each is awaited. The category and store combos
            // therefore already hold their "all" entries when the member query reads them, so no
            // stray filter ids go out. Each loader catches its own errors, so a failure in one
            // does not stop the next.
            await LoadCustomFieldNameAsync();
            await LoadCategoriesAsync();
            await LoadStoresAsync();
            await LoadMembersAsync(1, _pageSize);
        }

        // 进菜单即在后台预加载，打开会员编辑页时直接拿到类别列表。
        public async void ReloadData()
        {
            // The method is async void, so callers cannot await it or see failures. Each step is
            // wrapped separately, so one failing step never skips the following ones. The list is
            // always reloaded from page 1.
            try { await LoadCustomFieldNameAsync(); } catch { }
            try { await LoadCategoriesAsync(); } catch { }
            try { await LoadStoresAsync(); } catch { }
            try { await LoadMembersAsync(1, _pageSize); } catch { }
        }

        // 会员档案需与「会员设置」里的字段命名一致：此处标题对应 custom_field_name。
        // 取不到时保留「自定义字段」。
        private async System.Threading.Tasks.Task LoadCustomFieldNameAsync()
        {
            // The label is read from data.custom_field_name in the member-settings response. A
            // missing, null or whitespace-only value, or any request or parse error, falls back to
            // the default label.
            try
            {
                string json = await ApiHelper.GetAsync("/api/member-settings");
                var obj = JObject.Parse(json);
                string name = obj["data"]?["custom_field_name"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(name)) name = "自定义字段";
                _customFieldName = name.Trim();
            }
            catch
            {
                _customFieldName = "自定义字段";
            }
            // The column header is set after the try/catch, so it is updated on the fallback path
            // as well.
            if (CustomFieldColumn != null) CustomFieldColumn.Header = _customFieldName;
        }

        /// <summary>
        /// The endpoint is expected to return a bare JSON array. Anything else throws during
        /// parsing, the error is swallowed, and the previous options and ComboBox contents are
        /// kept.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            try
            {
                string json = await ApiHelper.GetAsync("/api/member-categories");
                var arr = JArray.Parse(json);
                // The same list instance is cleared and refilled rather than replaced. It is the
                // object OpenMemberDialog hands to MemberEditControl.
                _categoryOptions.Clear();
                // Id 0 is the "all" entry. BuildMemberQueryPars omits categoryId when the selected
                // value is 0, so this entry means no category filter.
                _categoryOptions.Add(new MemberCategoryOption { Id = 0, Name = "全部" });
                foreach (JObject item in arr)
                {
                    _categoryOptions.Add(new MemberCategoryOption
                    {
                        Id = ApiHelper.SafeGetInt(item, "id"),
                        Code = item.Value<string>("code") ?? "",
                        Name = item.Value<string>("name") ?? ""
                    });
                }
                // 重新赋值 ItemsSource 迫使 ComboBox 刷新，否则会出现必须切换页面才能加载项的 bug
                FilterCategory.ItemsSource = null;
                FilterCategory.ItemsSource = _categoryOptions;
                // Selecting index 0 after every reload resets any category filter the user had
                // chosen.
                FilterCategory.SelectedIndex = 0;
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadStoresAsync()
        {
            try
            {
                // Store entries pass through StorePermissionHelper.ParseAndFilter before becoming
                // options. Id 0 again stands for "all stores" and is not sent as a filter.
                string storesJson = await ApiHelper.GetAsync("/api/stores");
                var opts = new List<MemberStoreOption> { new MemberStoreOption { Id = 0, Name = "全部门店" } };
                foreach (JObject store in StorePermissionHelper.ParseAndFilter(storesJson, "all", false))
                {
                    opts.Add(new MemberStoreOption
                    {
                        Id = ApiHelper.SafeGetInt(store, "id"),
                        Name = store.Value<string>("name") ?? ""
                    });
                }
                // The previous selection is captured before ItemsSource is reset, because clearing
                // the source loses it.
                int sel = FilterStore.SelectedValue as int? ?? 0;
                FilterStore.ItemsSource = null;
                FilterStore.ItemsSource = opts;
                FilterStore.SelectedValue = sel;
                // If the previously chosen store is no longer in the new list, SelectedValue
                // matches nothing and the index is -1. The selection then falls back to "all
                // stores". For example, store 7 was selected and the reloaded list lacks 7, so
                // index 0 is selected.
                if (FilterStore.SelectedIndex < 0) FilterStore.SelectedIndex = 0;
            }
            catch { }
        }

        private List<string> BuildMemberQueryPars(int page, int pageSize)
        {
            // The method reads the live state of every filter control, so it must run on the UI
            // thread, which is the case for both callers.
            string keyword = FilterKeyword.Text.Trim();
            int categoryId = FilterCategory.SelectedValue as int? ?? 0;
            string gender = (FilterGender.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            string startDate = FilterStartDate.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            string endDate = FilterEndDate.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            string lastUsedStart = FilterLastUsedStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            string lastUsedEnd = FilterLastUsedEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            int storeId = FilterStore.SelectedValue as int? ?? 0;
            bool includeSuspended = ChkIncludeSuspended.IsChecked == true;

            // Page and pageSize are always sent, and each filter is added only when it is set.
            // Keyword and gender are URL-escaped; ids and yyyy-MM-dd dates need no escaping. For
            // example, page 1, size 50, keyword "a b" and category 3 give
            // page=1&pageSize=50&keyword=a%20b&categoryId=3.
            var pars = new List<string> { "page=" + page, "pageSize=" + pageSize };
            if (!string.IsNullOrEmpty(keyword)) pars.Add("keyword=" + Uri.EscapeDataString(keyword));
            if (categoryId > 0) pars.Add("categoryId=" + categoryId);
            if (!string.IsNullOrEmpty(gender)) pars.Add("gender=" + Uri.EscapeDataString(gender));
            if (!string.IsNullOrEmpty(startDate)) pars.Add("startDate=" + startDate);
            if (!string.IsNullOrEmpty(endDate)) pars.Add("endDate=" + endDate);
            if (!string.IsNullOrEmpty(lastUsedStart)) pars.Add("lastUsedStart=" + lastUsedStart);
            if (!string.IsNullOrEmpty(lastUsedEnd)) pars.Add("lastUsedEnd=" + lastUsedEnd);
            if (storeId > 0) pars.Add("storeId=" + storeId);
            if (includeSuspended) pars.Add("includeSuspended=1");  // 含停用会员：默认只列正常会员
            return pars;
        }

        // 会员档案全量导出表列名
        private static readonly string[] MemberExportHeaders = new[]
        {
            "序号","所属门店","开卡门店","卡号","会员编码","姓名","手机","性别","类别","状态",
            "余额","专项余额","积分","累计获得积分","累计消费","折扣率",
            "卡面号","开卡日期","到期日期","最后使用","注册时间","微信绑定",
            "证件号","证件姓名","拼音","生日","地址","门牌号","紧急联系人","紧急联系电话","紧急联系人关系",
            "同伴姓名","同伴电话","发卡人","服务人员","讲师","推荐人","结婚纪念日","备注","自定义字段"
        };

        // 导出 = 按当前筛选条件分页拉全量（上限 400 页 × 500 行 = 20 万行），与档案列表同口径。
        private bool _exporting;
        /// <summary>
        /// At most this many pages are requested per export. Together with MemberExportPageSize
        /// this bounds memory use, because every row is held in the rows list until the file is
        /// written.
        /// </summary>
        private const int MemberExportMaxPages = 400;
        private const int MemberExportPageSize = 500;
        /// <summary>
        /// Re-entry is blocked twice, by the _exporting flag and by disabling the button. Both are
        /// restored in finally, which also runs on the early return for an empty result.
        /// </summary>
        private async void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_exporting) return;
            _exporting = true;
            string oldText = BtnExport.Content?.ToString() ?? "导出会员档案";
            BtnExport.IsEnabled = false;
            try
            {
                var rows = new List<string[]>();
                int totalDb = 0;
                bool truncated = false;
                for (int page = 1; page <= MemberExportMaxPages; page++)
                {
                    // The progress text shows rows fetched so far against the total reported by
                    // the previous page. That total is 0 before the first response arrives.
                    BtnExport.Content = "导出中… " + rows.Count + "/" + totalDb;
                    var pars = BuildMemberQueryPars(page, MemberExportPageSize);
                    var res = JObject.Parse(await ApiHelper.GetAsync("/api/members/page?" + string.Join("&", pars), 25000));
                    // Unlike the unbind handler, only an explicit success of false is treated as
                    // failure here. A response lacking the field is accepted.
                    if (res.Value<bool?>("success") == false)
                        throw new Exception(res.Value<string>("error") ?? "导出失败");
                    // The total is re-read on every page, so the stop check below always uses the
                    // server's latest count.
                    totalDb = res.Value<int?>("total") ?? 0;
                    var data = res["data"] as JArray ?? new JArray();
                    foreach (JObject m in data)
                        rows.Add(MemberExportRowOf(m, rows.Count + 1));
                    // The loop stops on a short page or once the fetched rows reach the total.
                    // With a total of 1200, pages return 500, 500 and then 200, and 200 is below
                    // 500, so the loop stops. With a total of exactly 1000, the loop stops after
                    // page 2 without requesting an empty third page.
                    if (data.Count < MemberExportPageSize || rows.Count >= totalDb)
                        break;
                    // The truncated flag is set only when the last allowed page was full and the
                    // total was still not reached. Reaching the total exactly on page 400 breaks
                    // out first and does not set it.
                    if (page == MemberExportMaxPages)
                        truncated = true;
                }
                // An empty result still lets the user export a header-only table. Declining
                // returns, and the finally block restores the button.
                if (rows.Count == 0)
                {
                    if (ModernMessageBox.ShowYesNo("当前筛选条件下没有会员可导出，是否导出一张只有表头的空表？",
                        "提示", ModernMessageBox.MsgBoxType.Warning) != true) return;
                }
                // The file name carries a local timestamp down to the second, so repeated exports
                // get distinct names unless they start within the same second.
                TalraNix.Client.WPF.Services.TableExportService.ExportRows(
                    "会员档案_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), MemberExportHeaders, rows);
                if (truncated)
                    ModernMessageBox.Show("会员数量超过 20 万行，本次只导出前 20 万行。建议缩小筛选条件（按门店/类别/日期）后再导。",
                        "提示", ModernMessageBox.MsgBoxType.Info);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("导出失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error);
            }
            finally
            {
                BtnExport.IsEnabled = true;
                BtnExport.Content = oldText;
                _exporting = false;
            }
        }

        /// <summary>
        /// The returned array is positional. Its 40 entries line up one-to-one with the 40
        /// MemberExportHeaders, so adding or moving a column means changing both in the same order.
        /// Status exports as suspended only for the exact value "suspended"; anything else,
        /// including a missing value, exports as normal. Points use pointsBalance whenever that key
        /// exists, even if its value is null (which gives "0"), and otherwise use points.
        /// </summary>
        private static string[] MemberExportRowOf(JObject m, int no)
        {
            string mini = JStr(m, "miniOpenid", "mini_openid");
            return new[]
            {
                no.ToString(),
                JStr(m, "storeName", "store_name"), JStr(m, "cardStoreName"),
                JTextNum(m, "cardNo", "card_no"), JTextNum(m, "memberCode", "member_code"),
                JStr(m, "name"), JTextNum(m, "phone"), JStr(m, "gender"),
                JStr(m, "categoryName", "category_name"), JStr(m, "status") == "suspended" ? "已停用" : "正常",
                JNum2(m, "balance"), JNum2(m, "specialBalance"), JNum0(m, m["pointsBalance"] != null ? "pointsBalance" : "points"),
                JNum0(m, "totalPointsEarned"), JNum2(m, "totalSpent"), JNum2(m, "discountRate"),
                JTextNum(m, "card_face_no", "cardFaceNo"), JDt(m, "card_created_at", "cardCreatedAt"),
                JDt(m, "card_expire_date", "cardExpireDate"), JDt(m, "card_last_used_at", "cardLastUsedAt"),
                JDt(m, "createdAt", "created_at"), string.IsNullOrWhiteSpace(mini) ? "未绑定" : "已绑定",
                JTextNum(m, "idCard", "id_card"), JStr(m, "idName", "id_name"), JStr(m, "pinyin"),
                JStr(m, "birthday"), JStr(m, "address"), JStr(m, "houseNumber", "house_number"),
                JStr(m, "emergencyContact", "emergency_contact"), JTextNum(m, "emergencyPhone", "emergency_phone"), JStr(m, "emergencyRelation", "emergency_relation"),
                JStr(m, "partnerName", "partner_name"), JTextNum(m, "partnerPhone", "partner_phone"),
                JStr(m, "cardIssuer", "card_issuer"), JStr(m, "serviceWorker", "service_worker"), JStr(m, "lecturer"),
                JStr(m, "referrerId", "referrer_id"), JStr(m, "weddingDay", "wedding_day"),
                JStr(m, "remark"), JStr(m, "customField", "custom_field")
            };
        }

        // 档案字段能在驼峰/下划线两种取法间兜底
        private static string JStr(Newtonsoft.Json.Linq.JToken m, params string[] keys)
        {
            // Keys are tried in the order given, and the first value that is present, not JSON
            // null and not empty wins. For example, storeName "" and store_name "X" give "X". If
            // no key has a value, the result is the empty string.
            foreach (string k in keys)
            {
                var t = m[k];
                if (t != null && t.Type != JTokenType.Null && t.ToString() != "") return t.ToString();
            }
            return "";
        }

        /// <summary>
        /// Value&lt;string&gt; turns a numeric token into text, which is then parsed back. A
        /// missing key or non-numeric text yields "0.00". Output always uses a dot and two
        /// decimals, so 12.5 becomes "12.50".
        /// </summary>
        private static string JNum2(Newtonsoft.Json.Linq.JToken m, string key)
        {
            double v;
            return double.TryParse(m.Value<string>(key), out v) ? v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "0.00";
        }

        /// <summary>
        /// Math.Round uses round-half-to-even by default, so 2.5 exports as "2" and 3.5 as "4". A
        /// missing or unparsable value exports as "0".
        /// </summary>
        private static string JNum0(Newtonsoft.Json.Linq.JToken m, string key)
        {
            double v;
            return double.TryParse(m.Value<string>(key), out v) ? Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "0";
        }

        /// <summary>
        /// Every 'T' is replaced with a space, and the text is cut to 19 characters. For an ISO
        /// timestamp this leaves the date and time to the second, dropping fractions and any zone
        /// suffix. Shorter values such as a bare date pass through unchanged.
        /// </summary>
        private static string JDt(Newtonsoft.Json.Linq.JToken m, params string[] keys)
        {
            string s = JStr(m, keys);
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace('T', ' ');
            return s.Length > 19 ? s.Substring(0, 19) : s;
        }

        // 证件号/卡号/手机是纯数字文本：全为 ASCII 数字且达 11 位或带前导 0 时，前置一个 \t，让 WPS/Excel 按原样显示
        private static string JTextNum(Newtonsoft.Json.Linq.JToken m, params string[] keys)
        {
            // Values containing any non-digit, such as "12-34", are returned as-is. Among
            // all-digit values, "12345678901" (11 digits) and "0123" (leading zero) get the tab
            // prefix, while "12345" and a lone "0" do not.
            string s = JStr(m, keys);
            if (s.Length == 0) return s;
            for (int i = 0; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return s;
            return s.Length >= 11 || (s[0] == '0' && s.Length > 1) ? "\t" + s : s;
        }

        // ──────────────────── 会员列表（服务端分页） ────────────────────
        private async System.Threading.Tasks.Task LoadMembersAsync(int page, int pageSize)
        {
            // Each call builds its query from the current filters and the requested page. Errors
            // of any kind are caught here, so fire-and-forget callers such as the edit callback
            // cannot raise unobserved exceptions.
            try
            {
                var pars = BuildMemberQueryPars(page, pageSize);
                string json = await ApiHelper.GetAsync("/api/members/page?" + string.Join("&", pars), 25000);
                var result = JObject.Parse(json);
                // As in the export, only an explicit success of false aborts the load, and the
                // server's error text becomes the exception message.
                if (result.Value<bool?>("success") == false)
                    throw new Exception(result.Value<string>("error") ?? "加载失败");
                int total = result.Value<int?>("total") ?? 0;
                // The page number echoed by the server is preferred over the requested one, so a
                // page the server adjusts is reflected in the pager.
                int respPage = result.Value<int?>("page") ?? page;
                var data = result["data"] as JArray ?? new JArray();
                var list = new List<MemberItem>();
                foreach (JObject m in data)
                {
                    // A missing status is treated as active, so only the exact value "suspended"
                    // marks a row as suspended.
                    bool isSusp = (m.Value<string>("status") ?? "active") == "suspended";
                    list.Add(new MemberItem
                    {
                        Id = ApiHelper.SafeGetInt(m, "id"),
                        MemberCode = m.Value<string>("memberCode") ?? "",
                        CategoryCode = m.Value<string>("categoryCode") ?? "",
                        CategoryName = m.Value<string>("categoryName") ?? "",
                        CategoryId = ApiHelper.SafeGetInt(m, "categoryId"),
                        Name = m.Value<string>("name") ?? "",
                        IdCard = m.Value<string>("idCard") ?? "",
                        IdName = m.Value<string>("idName") ?? "",
                        Pinyin = m.Value<string>("pinyin") ?? "",
                        Birthday = m.Value<string>("birthday") ?? "",
                        Remark = m.Value<string>("remark") ?? "",
                        CardIssuer = m.Value<string>("cardIssuer") ?? "",
                        CardStoreId = ApiHelper.SafeGetInt(m, "cardStoreId"),
                        CardStoreName = m.Value<string>("cardStoreName") ?? "",
                        CardSenderId = m.Value<string>("cardSenderId") ?? "",
                        ServiceWorker = m.Value<string>("serviceWorker") ?? "",
                        WeddingDay = m.Value<string>("weddingDay") ?? "",
                        ReferrerId = m.Value<string>("referrerId") ?? "",
                        ReferrerName = m.Value<string>("referrerName") ?? "",
                        Lecturer = m.Value<string>("lecturer") ?? "",
                        EmergencyContact = m.Value<string>("emergencyContact") ?? "",
                        EmergencyPhone = m.Value<string>("emergencyPhone") ?? "",
                        EmergencyRelation = m.Value<string>("emergencyRelation") ?? "",
                        PartnerName = m.Value<string>("partnerName") ?? "",
                        PartnerPhone = m.Value<string>("partnerPhone") ?? "",
                        Address = m.Value<string>("address") ?? "",
                        HouseNumber = m.Value<string>("houseNumber") ?? "",
                        Phone = m.Value<string>("phone") ?? "",
                        CardNo = m.Value<string>("cardNo") ?? m.Value<string>("card_no") ?? "",
                        Gender = m.Value<string>("gender") ?? "",
                        CardFaceNo = m.Value<string>("card_face_no") ?? "",
                        MpOpenid = m.Value<string>("mp_openid") ?? "",
                        MiniOpenid = m.Value<string>("mini_openid") ?? "",
                        Unid = m.Value<string>("unid") ?? "",
                        CardExpireDate = m.Value<string>("card_expire_date") ?? "",
                        CardCreatedAt = m.Value<string>("card_created_at") ?? "",
                        CardLastUsedAt = m.Value<string>("card_last_used_at") ?? "",
                        Balance = m.Value<double?>("balance") ?? 0,
                        SpecialBalance = m.Value<double?>("specialBalance") ?? 0,
                        Points = m.Value<double?>("points_balance") ?? m.Value<double?>("points") ?? 0,
                        TotalSpent = m.Value<double?>("total_spent") ?? m.Value<double?>("totalSpent") ?? 0,
                        CustomField = m.Value<string>("customField") ?? m.Value<string>("custom_field") ?? "",
                        StoreId = m.Value<string>("storeId") ?? "",
                        StoreName = m.Value<string>("storeName") ?? "",
                        IsSuspended = isSusp,
                        Status = isSusp ? "已停用" : "正常"
                    });
                }

                // Paging state is committed only after the whole response has been mapped. A
                // failed load leaves the previous page, size, total and grid contents untouched.
                _page = respPage;
                _pageSize = pageSize;
                _total = total;

                // ItemsSource is cleared before the new list is assigned, so the grid rebinds even
                // when the list holds the same values.
                MemberGrid.ItemsSource = null;
                MemberGrid.ItemsSource = list;
                UpdatePager();
            }
            catch (Exception ex)
            {
                // Load errors are reported through ErrorReportDialog, owned by the hosting window.
                Dialogs.ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        private void UpdatePager()
        {
            // The page count is the ceiling of total divided by page size. A total of 101 at 50
            // per page gives (101 + 49) / 50 = 3 pages, while a total of 0 gives 0, which is
            // raised to 1.
            int tp = _pageSize > 0 ? (_total + _pageSize - 1) / _pageSize : 1;
            if (tp < 1) tp = 1;
            _totalPages = tp;
            // If the server reports fewer rows than the current page assumes, the page number is
            // pulled back to the last page for display and button state. No new load is triggered.
            if (_page > tp) _page = tp;
            PageInfoText.Text = string.Format("共 {0} 条，第 {1}/{2} 页", _total, _page, tp);
            if (BtnPrevPage != null) BtnPrevPage.IsEnabled = _page > 1;
            if (BtnNextPage != null) BtnNextPage.IsEnabled = _page < tp;
        }

        private async void BtnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            // Guarding on _page keeps a stray click from requesting page 0.
            if (_page > 1) await LoadMembersAsync(_page - 1, _pageSize);
        }

        private async void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            // The bound comes from _totalPages, which reflects the last successful load.
            if (_page < _totalPages) await LoadMembersAsync(_page + 1, _pageSize);
        }

        private async void PageSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised before the control has loaded are ignored. Otherwise the
            // initial selection would start an extra load before the filter options exist.
            if (!IsLoaded) return;
            if (_total <= 0) return;  // 数据尚未从服务器加载完成，跳过防止用默认值重置
            // The size is read from the item's Tag. An item without a numeric Tag is ignored, and
            // a valid size restarts paging at page 1.
            if (PageSizeCombo.SelectedItem is ComboBoxItem item
                && int.TryParse(item.Tag?.ToString(), out int size))
            {
                _pageSize = size;
                _page = 1;
                await LoadMembersAsync(_page, _pageSize);
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the editor in create mode.
            OpenMemberDialog(null);
        }

        private void MemberGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a double-click with a selected member row opens the editor. Clicks on empty
            // grid space select nothing and are ignored.
            if (MemberGrid.SelectedItem is MemberItem m)
                OpenMemberDialog(m);
        }

        private void PointsCell_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked element's DataContext is the row's MemberItem, which is how the cell
            // knows which member to show.
            if (!(sender is FrameworkElement fe) || !(fe.DataContext is MemberItem m)) return;
            var mainWin = Window.GetWindow(this) as MainWindow;
            if (mainWin == null) return;
            // 打开「积分流水」页并定位到该会员的积分明细
            mainWin.OpenTab("member_points_log", "积分流水", false, "member");
            // The points-log tab is opened first so that it exists when it is looked up. Name,
            // card, code, phone and current points are passed along so the log can show the member
            // without another lookup.
            mainWin.FindTabContent<MemberPointsLogControl>("member_points_log")?.ShowMemberHistory(m.Id, m.Name, m.CardNo, m.MemberCode, m.Phone, m.Points);
            // Marking the event handled keeps the click from also reaching parent elements such as
            // the grid row.
            e.Handled = true;
        }

        private void BtnEditItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            if (btn.Tag is MemberItem m)
                OpenMemberDialog(m);
        }

        private async void BtnDeleteItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            if (!(btn.Tag is MemberItem m)) return;
            // Deletion requires a Yes in a standard message box. Any other answer, including
            // closing the box, cancels.
            if (MessageBox.Show($"确定删除会员 {m.Name}？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // The current page is reloaded only after the delete call returns, so the grid
                // reflects the server's state.
                await ApiHelper.DeleteAsync($"/api/members/{m.Id}");
                await LoadMembersAsync(_page, _pageSize);
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnToggleStatusItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            if (!(btn.Tag is MemberItem m)) return;
            // Reactivating a suspended member happens without confirmation, while suspending asks
            // first. Both paths send a fixed JSON status body and then reload the current page.
            if (m.IsSuspended)
            {
                try { await ApiHelper.PostAsync($"/api/members/{m.Id}/status", "{\"status\":\"active\"}"); await LoadMembersAsync(_page, _pageSize); }
                catch (Exception ex) { MessageBox.Show("启用失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            else
            {
                var res = MessageBox.Show($"确定停用会员 {m.Name}？\n停用后收银台及开单时无法选择该会员（档案中勾选「含停用会员」可重新启用）。",
                    "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res != MessageBoxResult.Yes) return;
                try { await ApiHelper.PostAsync($"/api/members/{m.Id}/status", "{\"status\":\"suspended\"}"); await LoadMembersAsync(_page, _pageSize); }
                catch (Exception ex) { MessageBox.Show("停用失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        private void OpenMemberDialog(MemberItem member)
        {
            var mainWin = Window.GetWindow(this) as MainWindow;
            if (mainWin == null) return;

            bool isEdit = member != null;
            // Each existing member gets its own tab key by id, while all new-member editors share
            // a single key.
            string tabKey = isEdit ? $"member_edit_{member.Id}" : "member_edit_new";
            string title = isEdit ? "编辑会员" : "新增会员";

            // The shared category list, including its "all" entry with Id 0, and the current
            // custom-field label are handed to the editor.
            var editCtrl = new MemberEditControl(member, _categoryOptions, _customFieldName);
            editCtrl.OnEditDone += (success) =>
            {
                if (success)
                {
                    // The tab is marked saved before it is closed, so closing after a successful
                    // save does not trigger the unsaved-changes prompt.
                    mainWin.MarkTabSaved(tabKey);  // 让切标签时不再弹「未保存的修改」
                }
                mainWin.CloseCustomTab(tabKey);
                if (success)
                {
                    // The reload is started without awaiting it. LoadMembersAsync catches its own
                    // errors, so nothing escapes from this callback.
                    _ = LoadMembersAsync(_page, _pageSize);
                }
            };

            mainWin.OpenCustomTab(tabKey, title, editCtrl, "member");
        }

        private void FilterKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Pressing Enter in the keyword box runs the same search as the button, starting from
            // page 1.
            if (e.Key == System.Windows.Input.Key.Return) BtnSearch_Click(sender, e);
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // A new search always starts at page 1, because the old page number may not exist
            // under the new filters.
            _page = 1;
            await LoadMembersAsync(_page, _pageSize);
        }

        private async void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Resetting the filter controls does not load anything by itself. A single reload with
            // cleared filters runs once every control has been reset.
            FilterKeyword.Text = "";
            FilterCategory.SelectedIndex = 0;
            FilterGender.SelectedIndex = 0;
            FilterStore.SelectedIndex = 0;
            ChkIncludeSuspended.IsChecked = false;
            FilterStartDate.SelectedDate = null;
            FilterEndDate.SelectedDate = null;
            FilterLastUsedStart.SelectedDate = null;
            FilterLastUsedEnd.SelectedDate = null;
            _page = 1;
            await LoadMembersAsync(_page, _pageSize);
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
