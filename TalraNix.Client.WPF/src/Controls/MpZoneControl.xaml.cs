/*
 * Manages a mini-program's zones, each zone's categories, and the products placed in a zone, using
 * the mp-admin HTTP endpoints through ApiHelper. Data flows from zone to category to item. Loading
 * zones selects one in CboZone, and that selection change reloads the zone's categories and then
 * page 1 of its items; each category load also rebuilds the category filter on the items tab.
 * Every save or delete posts a JObject, checks the reply's "success" flag, shows its "error" text
 * on failure, and reloads the lists whose counts may have changed. The _ready flag holds back
 * selection-driven reloads until the first Loaded event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 小程序「专区」管理（团购爆品 / 积分商城 / 康养专区）。
    /// 两种用法：
    ///   · MpZoneControl() —— 综合页：上面一排专区切换按钮，下面是当前专区的 分类/商品；
    ///   · MpZoneControl(code, tab) —— 固定专区页：左侧菜单里点进去就是那个专区本身，不再能切走。
    /// 口径：专区 → 分类 → 商品。三个专区共用这一套，小程序按「专区代号」取数。
    /// </summary>
    public partial class MpZoneControl : UserControl
    {
        /// <summary>
        /// Bound collections that are cleared and refilled in place, so the ItemsSource bindings
        /// set once in the constructor stay valid for the control's whole life.
        /// </summary>
        private readonly ObservableCollection<ZoneRow> _zones = new ObservableCollection<ZoneRow>();
        private readonly ObservableCollection<CatRow> _cats = new ObservableCollection<CatRow>();
        private readonly ObservableCollection<ItemRow> _items = new ObservableCollection<ItemRow>();
        /// <summary>
        /// Trimmed zone code. When it is non-empty, the control runs in fixed-zone mode: the zone
        /// bar is hidden and LoadZonesAsync picks the zone by this code rather than by id.
        /// </summary>
        private readonly string _fixedZoneCode;
        /// <summary>
        /// In fixed-zone mode, only the exact value "categories" keeps the category tab. Any other
        /// value, including empty, keeps the products tab.
        /// </summary>
        private readonly string _onlyTab;
        /// <summary>
        /// Set at the start of the first Loaded run. It stops later Loaded events from loading
        /// again, and it makes CboZone_SelectionChanged skip reloads that happen before then.
        /// </summary>
        private bool _ready;

        // 两个固定入口：拍平成独立的菜单项，就不再出现「积分商品 ｜ 积分类别」这种二级标签页。
        // onlyTab 为空（「爆品团购」主菜单）= 三个专区都能切；
        // onlyTab = products / categories = 直达积分商城的「积分商品 / 积分类别」。
        public MpZoneControl() : this(null, null) { }

        /// <summary>
        /// A null code and tab give the full page with all zones switchable. A non-empty code locks
        /// the control to that zone.
        /// </summary>
        public MpZoneControl(string fixedZoneCode, string onlyTab)
        {
            // Nulls become empty strings, so the Length and equality checks below never see null.
            _fixedZoneCode = (fixedZoneCode ?? "").Trim();
            _onlyTab = (onlyTab ?? "").Trim();
            InitializeComponent();
            // The bindings come after InitializeComponent because the named elements only exist
            // once it has run.
            CboZone.ItemsSource = _zones;
            GridCats.ItemsSource = _cats;
            GridItems.ItemsSource = _items;

            // Fixed mode is applied before any data arrives, so the hidden bar and the single tab
            // are already in place when the first load selects a zone.
            if (_fixedZoneCode.Length > 0)
                ApplyFixedZoneMode();

            // A WPF element can raise Loaded more than once, for example when it is re-added to
            // the tree, so the flag limits loading to the first time.
            Loaded += async (s, e) =>
            {
                if (_ready) return;
                _ready = true;
                await LoadZonesAsync();
            };
        }

        /// <summary>
        /// 固定专区模式：左侧菜单直接点进去就是那个专区，隐藏专区切换/新增/删除，
        /// 标题和提示文字换成面向这个专区的。
        /// </summary>
        private void ApplyFixedZoneMode()
        {
            ZoneBar.Visibility = Visibility.Collapsed;
            // Only an exact "categories" match selects category mode; anything else falls through
            // to product mode.
            bool cats = _onlyTab == "categories";
            TitleText.Text = cats ? "积分类别" : "积分商品";
            TitleHint.Text = cats
                ? "积分商城的类别：新增后小程序按这里的顺序横排展示；商品要换类别在「积分商品」里改"
                : "从小程序积分商城兑换的商品：加进来后填「兑换积分」，小程序按积分显示价格";
            // The price column header is switched to the points wording in both fixed modes.
            ColPrice.Header = "兑换积分";
            // The kept tab is selected before the other one is removed, so the selection already
            // sits on the remaining tab when the removal happens.
            Tabs.SelectedItem = cats ? TabCats : TabProducts;
            Tabs.Items.Remove(cats ? (object)TabProducts : TabCats);
        }

        #region 专区

        /// <summary>当前专区（下拉里选中的那个）。</summary>
        private ZoneRow CurrentZone { get { return CboZone.SelectedItem as ZoneRow; } }

        /// <summary>
        /// keepId is the zone id to reselect after reload. When it is 0, the current selection's id
        /// is used instead.
        /// </summary>
        private async Task LoadZonesAsync(int keepId = 0)
        {
            try
            {
                // A null response becomes "{}", which has no success flag. It then takes the
                // failure branch instead of throwing in Parse.
                var obj = JObject.Parse(await ApiHelper.GetAsync("/api/mp-admin/zones", 10000) ?? "{}");
                // A nullable compare treats a missing flag, a null flag and false alike, as
                // failure.
                if (obj.Value<bool?>("success") != true)
                {
                    MessageBox.Show(obj.Value<string>("error") ?? "专区加载失败", "提示");
                    return;
                }

                // The wanted id is captured before Clear, because clearing the bound collection
                // can drop CboZone's selection. Example: keepId 0 with zone 5 selected gives want
                // = 5.
                int want = keepId > 0 ? keepId : (CurrentZone != null ? CurrentZone.Id : 0);
                _zones.Clear();
                // If "rows" is missing or is not an array, the list comes out empty. Missing
                // Status and ShowHome default to 1 (enabled, shown), and the other numbers default
                // to 0.
                foreach (var t in (obj["rows"] as JArray) ?? new JArray())
                {
                    _zones.Add(new ZoneRow
                    {
                        Id = t.Value<int?>("id") ?? 0,
                        Code = t.Value<string>("code") ?? "",
                        Name = t.Value<string>("name") ?? "",
                        Subtitle = t.Value<string>("subtitle") ?? "",
                        Icon = t.Value<string>("icon") ?? "",
                        Color = t.Value<string>("color") ?? "",
                        ShowPrice = t.Value<int?>("showPrice") ?? 0,
                        SortOrder = t.Value<int?>("sortOrder") ?? 0,
                        Status = t.Value<int?>("status") ?? 1,
                        ShowHome = t.Value<int?>("showHome") ?? 1,
                        CatCount = t.Value<int?>("catCount") ?? 0,
                        ItemCount = t.Value<int?>("itemCount") ?? 0,
                    });
                }

                // With no zones, no selection change will fire to clear the lower lists, so they
                // are emptied here directly.
                if (_zones.Count == 0)
                {
                    LblZoneInfo.Text = "还没有专区，点「新增专区」建第一个";
                    _cats.Clear();
                    _items.Clear();
                    return;
                }

                ZoneRow pick;
                // Fixed mode matches the zone code case-insensitively. If nothing matches, it
                // takes the first zone.
                if (_fixedZoneCode.Length > 0)
                {
                    // 固定专区：按专区代号找，找不到退到第一个（应该不会，seed 的数据都在）
                    pick = _zones.FirstOrDefault(z => string.Equals(z.Code, _fixedZoneCode, StringComparison.OrdinalIgnoreCase)) ?? _zones[0];
                }
                else
                {
                    // If the wanted id is gone, for example after that zone was deleted, the first
                    // zone is taken.
                    pick = _zones.FirstOrDefault(z => z.Id == want) ?? _zones[0];
                }
                // Setting the selection raises CboZone_SelectionChanged when it differs from the
                // current one. Once _ready is set, that handler reloads categories and items.
                CboZone.SelectedItem = pick;
                // Refreshes the info line from the freshly loaded row, which carries the new
                // category and item counts.
                UpdateZoneInfo();
            }
            catch (Exception ex) { MessageBox.Show("专区加载失败：" + ex.Message, "提示"); }
        }

        /// <summary>
        /// Fills the summary label from the selected zone's counts and flags, and sets the two
        /// toggle buttons' captions. It shows an empty label when nothing is selected.
        /// </summary>
        private void UpdateZoneInfo()
        {
            var z = CurrentZone;
            if (z == null) { LblZoneInfo.Text = ""; return; }
            // Example: CatCount 3, ItemCount 12, ShowPrice 1, Status 1, ShowHome 0 reads as 3
            // categories, 12 items, priced in points, enabled, hidden from home.
            LblZoneInfo.Text = string.Format("分类 {0} 个 · 商品 {1} 个 · {2} · {3} · 首页{4}",
                z.CatCount, z.ItemCount,
                z.ShowPrice == 1 ? "按积分" : "按金额",
                z.Status == 1 ? "启用" : "停用",
                z.ShowHome == 1 ? "展示" : "隐藏");
            // Each toggle caption names the opposite of the current state, so a click flips that
            // flag.
            if (BtnZoneHomeToggle != null)
                BtnZoneHomeToggle.Content = z.ShowHome == 1 ? "隐藏首页" : "显示首页";
            if (BtnZoneStatusToggle != null)
                BtnZoneStatusToggle.Content = z.Status == 1 ? "停用专区" : "启用专区";
        }

        /// <summary>
        /// The label updates on every selection change, but data reloads only after the first
        /// Loaded.
        /// </summary>
        private void CboZone_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateZoneInfo();
            if (!_ready) return;
            // The handler does not wait for the reload; each load method catches and shows its own
            // errors.
            ReloadBothAsync();
        }

        /// <summary>
        /// Categories load first, because LoadCatsAsync rebuilds CboCategory. Items are then
        /// queried with a category id that belongs to the current zone, or with 0 (all).
        /// </summary>
        private async Task ReloadBothAsync()
        {
            await LoadCatsAsync();
            await LoadItemsAsync(1);
        }

        /// <summary>
        /// Passing null puts EditZone into create mode.
        /// </summary>
        private void BtnZoneAdd_Click(object sender, RoutedEventArgs e) { EditZone(null); }

        private void BtnZoneEdit_Click(object sender, RoutedEventArgs e)
        {
            var z = CurrentZone;
            if (z == null) { MessageBox.Show("请先选择专区", "提示"); return; }
            EditZone(z);
        }

        /// <summary>
        /// Builds the zone form, pre-fills it from z when editing, and after OK posts every field
        /// to the zone save endpoint. A null z means create, which sends id 0.
        /// </summary>
        private void EditZone(ZoneRow z)
        {
            var fields = new List<MpZoneEditDialog.Field>
            {
                new MpZoneEditDialog.Field { Key = "name", Label = "专区名称" },
                new MpZoneEditDialog.Field { Key = "code", Label = "专区代号", Help = "小程序按这个代号取数（tgbp / jfsc / ky），建好后别改" },
                new MpZoneEditDialog.Field { Key = "subtitle", Label = "副标题" },
                new MpZoneEditDialog.Field { Key = "icon", Label = "图标地址", Help = "图片 URL，留空用色块+首字" },
                new MpZoneEditDialog.Field { Key = "color", Label = "主色", Help = "如 #0EA5E9" },
                // 这个最关键：团购爆品 = 金额（顾客付钱，团长抽成）；积分商城 = 积分兑换。
                // 同一份商品表，差别只在列表展示「￥价格」还是「X 积分」。
                new MpZoneEditDialog.Field { Key = "showPrice", Label = "计价方式", Type = "select",
                    Help = "金额 = 顾客付钱买（康养、团购爆品这类）；积分 = 积分兑换（只有积分商城用）",
                    Options = new[] { "金额（元）", "积分" }, OptionValues = new[] { "0", "1" } },
                new MpZoneEditDialog.Field { Key = "sortOrder", Label = "排序", Type = "number" },
                new MpZoneEditDialog.Field { Key = "status", Label = "状态", Type = "select",
                    Help = "停用后顾客彻底看不到，但分类和商品全保留，随时可再启用（≠删除）",
                    Options = new[] { "启用", "停用" }, OptionValues = new[] { "1", "0" } },
                new MpZoneEditDialog.Field { Key = "showHome", Label = "首页展示", Type = "select",
                    Help = "只在链接里可达 = 首页不放入口，专区本身仍可打开",
                    Options = new[] { "展示入口", "只在链接里可达" }, OptionValues = new[] { "1", "0" } },
            };

            // For a new zone, init stays empty and the dialog shows its own starting values.
            var init = new Dictionary<string, string>();
            if (z != null)
            {
                init["id"] = z.Id.ToString();
                init["name"] = z.Name;
                init["code"] = z.Code;
                init["subtitle"] = z.Subtitle;
                init["icon"] = z.Icon;
                init["color"] = z.Color;
                // Flags are passed as strings, so the select fields can match them against their
                // OptionValues "0" and "1".
                init["showPrice"] = z.ShowPrice.ToString();
                init["sortOrder"] = z.SortOrder.ToString();
                init["status"] = z.Status.ToString();
                init["showHome"] = z.ShowHome.ToString();
            }

            var dlg = new MpZoneEditDialog(z == null ? "新增专区" : "编辑专区",
                "专区代号是小程序取数的键，建好后不建议改；停用后顾客看不到入口。", fields, init);
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() != true) return;

            // A key missing from dlg.Values gives "" for text fields. ToInt turns a missing or
            // non-integer number field into 0.
            var body = new JObject
            {
                ["id"] = z == null ? 0 : z.Id,
                ["name"] = dlg.Values.ContainsKey("name") ? dlg.Values["name"] : "",
                ["code"] = dlg.Values.ContainsKey("code") ? dlg.Values["code"] : "",
                ["subtitle"] = dlg.Values.ContainsKey("subtitle") ? dlg.Values["subtitle"] : "",
                ["icon"] = dlg.Values.ContainsKey("icon") ? dlg.Values["icon"] : "",
                ["color"] = dlg.Values.ContainsKey("color") ? dlg.Values["color"] : "",
                ["showPrice"] = ToInt(dlg.Values, "showPrice"),
                ["sortOrder"] = ToInt(dlg.Values, "sortOrder"),
                ["status"] = ToInt(dlg.Values, "status"),
                ["showHome"] = ToInt(dlg.Values, "showHome"),
            };
            // The edited zone's id is passed as a fallback for reselection. SaveZoneAsync prefers
            // the id in the server reply, which is how a newly created zone gets selected.
            SaveZoneAsync(body, z == null ? 0 : z.Id);
        }

        private void BtnZoneHomeToggle_Click(object sender, RoutedEventArgs e)
        {
            var z = CurrentZone;
            if (z == null) { MessageBox.Show("请先选择专区", "提示"); return; }
            // The whole current row is resent with only showHome changed: 1 becomes 0, and any
            // other value becomes 1.
            var body = new JObject
            {
                ["id"] = z.Id, ["name"] = z.Name, ["code"] = z.Code, ["subtitle"] = z.Subtitle,
                ["icon"] = z.Icon, ["color"] = z.Color, ["showPrice"] = z.ShowPrice,
                ["sortOrder"] = z.SortOrder, ["status"] = z.Status,
                ["showHome"] = z.ShowHome == 1 ? 0 : 1,
            };
            SaveZoneAsync(body, z.Id);
        }

        /// <summary>
        /// 启用 / 停用专区。停用 = 顾客在小程序彻底看不到这个专区，专区里的分类和商品一件不丢，
        /// 随时可以再启用 —— 所以这里不走「删除」，删除是另一回事（会连分类带商品一起没）。
        /// </summary>
        private void BtnZoneStatusToggle_Click(object sender, RoutedEventArgs e)
        {
            var z = CurrentZone;
            if (z == null) { MessageBox.Show("请先选择专区", "提示"); return; }
            // Any status other than 1 counts as disabled, so the click enables. Only disabling
            // asks for confirmation.
            var enabling = z.Status != 1;
            if (!enabling && MessageBox.Show(
                string.Format("停用后顾客在小程序看不到「{0}」的入口，专区里的分类和商品都会保留，随时可以再启用。\n确认停用？", z.Name),
                "停用专区", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            // The whole row is resent, with only status replaced by 1 or 0.
            var body = new JObject
            {
                ["id"] = z.Id, ["name"] = z.Name, ["code"] = z.Code, ["subtitle"] = z.Subtitle,
                ["icon"] = z.Icon, ["color"] = z.Color, ["showPrice"] = z.ShowPrice,
                ["sortOrder"] = z.SortOrder, ["status"] = enabling ? 1 : 0, ["showHome"] = z.ShowHome,
            };
            SaveZoneAsync(body, z.Id);
        }

        private async Task SaveZoneAsync(JObject body, int keepId)
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.PostAsync("/api/mp-admin/zone/save", body.ToString()) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "保存失败", "提示"); return; }
                // A reply without "id" falls back to keepId. For an edit, that keeps the same zone
                // selected.
                int id = obj.Value<int?>("id") ?? keepId;
                // The zone list is reloaded before categories and items, so the lower lists are
                // fetched for the zone that ends up selected.
                await LoadZonesAsync(id);
                await ReloadBothAsync();
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "提示"); }
        }

        private void BtnZoneDelete_Click(object sender, RoutedEventArgs e)
        {
            var z = CurrentZone;
            if (z == null) { MessageBox.Show("请先选择专区", "提示"); return; }
            if (MessageBox.Show(string.Format("确认删除专区「{0}」？该专区的分类和商品归属会一起删（商品档案不受影响）。", z.Name),
                "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Deletion only runs after an explicit Yes; closing the box counts as No.
            DeleteZoneAsync(z.Id);
        }

        private async Task DeleteZoneAsync(int id)
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.PostAsync("/api/mp-admin/zone/delete",
                    new JObject { ["id"] = id }.ToString()) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "删除失败", "提示"); return; }
                // No keepId is passed, so LoadZonesAsync looks for the still-selected deleted id,
                // does not find it, and falls back to the first zone.
                await LoadZonesAsync();
                await ReloadBothAsync();
            }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "提示"); }
        }

        #endregion

        #region 分类

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so grids and combo boxes inside the tabs
        /// also raise it here. The sender check keeps only the TabControl's own changes.
        /// </summary>
        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || !ReferenceEquals(sender, Tabs)) return;
            // Index 1 is the second tab; switching to it refreshes the category grid.
            if (Tabs.SelectedIndex == 1) LoadCatsAsync();
        }

        private void BtnCatReload_Click(object sender, RoutedEventArgs e) { LoadCatsAsync(); }

        /// <summary>
        /// Replaces _cats with the selected zone's categories, keeps the previously selected
        /// category if its id still exists, and rebuilds the items-tab category filter.
        /// </summary>
        private async Task LoadCatsAsync()
        {
            var z = CurrentZone;
            // With no zone selected, the grid is cleared and no request is made.
            if (z == null) { _cats.Clear(); return; }
            try
            {
                var obj = JObject.Parse(await ApiHelper.GetAsync("/api/mp-admin/zone-categories?zoneId=" + z.Id, 10000) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "分类加载失败", "提示"); return; }
                // The selected id is read before Clear empties the grid and loses the selection.
                int keep = (GridCats.SelectedItem as CatRow) != null ? (GridCats.SelectedItem as CatRow).Id : 0;
                _cats.Clear();
                foreach (var t in (obj["rows"] as JArray) ?? new JArray())
                {
                    _cats.Add(new CatRow
                    {
                        Id = t.Value<int?>("id") ?? 0,
                        ZoneId = t.Value<int?>("zoneId") ?? 0,
                        Title = t.Value<string>("title") ?? "",
                        PictureUrl = t.Value<string>("pictureUrl") ?? "",
                        SortOrder = t.Value<int?>("sortOrder") ?? 0,
                        Status = t.Value<int?>("status") ?? 1,
                        ItemCount = t.Value<int?>("itemCount") ?? 0,
                    });
                }
                var pick = _cats.FirstOrDefault(c => c.Id == keep);
                if (pick != null) GridCats.SelectedItem = pick;
                // Called on every successful load, so the items filter always lists the current
                // zone's categories.
                RefreshCategoryFilter();
            }
            catch (Exception ex) { MessageBox.Show("分类加载失败：" + ex.Message, "提示"); }
        }

        /// <summary>商品页的「分类」下拉跟着当前专区的分类走。</summary>
        private void RefreshCategoryFilter()
        {
            // The filter's current id is kept, so it survives a rebuild when that category still
            // exists.
            int keep = (CboCategory.SelectedItem as CatOption) != null ? (CboCategory.SelectedItem as CatOption).Id : 0;
            // Id 0 is the "all categories" entry. LoadItemsAsync omits categoryId from its query
            // for it.
            var opts = new List<CatOption> { new CatOption { Id = 0, Title = "全部分类" } };
            opts.AddRange(_cats.Select(c => new CatOption { Id = c.Id, Title = c.Title }));
            // A new list replaces ItemsSource each time, so the old selection object no longer
            // exists; the match is made by id.
            CboCategory.ItemsSource = opts;
            // Falls back to "all" when the kept category is missing, for example after switching
            // to another zone.
            CboCategory.SelectedItem = opts.FirstOrDefault(o => o.Id == keep) ?? opts[0];
        }

        private void BtnCatAdd_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentZone == null) { MessageBox.Show("请先选择专区", "提示"); return; }
            EditCat(null);
        }

        private void BtnCatEdit_Click(object sender, RoutedEventArgs e)
        {
            var c = GridCats.SelectedItem as CatRow;
            if (c == null) { MessageBox.Show("请先选择分类", "提示"); return; }
            EditCat(c);
        }

        private void GridCats_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var c = GridCats.SelectedItem as CatRow;
            if (c != null) EditCat(c);
        }

        /// <summary>
        /// A null c means a new category. The zone id comes from the current zone, not from the
        /// row.
        /// </summary>
        private void EditCat(CatRow c)
        {
            var fields = new List<MpZoneEditDialog.Field>
            {
                new MpZoneEditDialog.Field { Key = "title", Label = "分类名称" },
                new MpZoneEditDialog.Field { Key = "pictureUrl", Label = "展示图地址" },
                new MpZoneEditDialog.Field { Key = "sortOrder", Label = "排序", Type = "number", Help = "数字小的排前面" },
                new MpZoneEditDialog.Field { Key = "status", Label = "状态", Type = "select",
                    Options = new[] { "启用", "停用" }, OptionValues = new[] { "1", "0" } },
            };
            // A new category starts with sort 0 and status 1 (enabled).
            var init = new Dictionary<string, string>
            {
                ["title"] = c == null ? "" : c.Title,
                ["pictureUrl"] = c == null ? "" : c.PictureUrl,
                ["sortOrder"] = (c == null ? 0 : c.SortOrder).ToString(),
                ["status"] = (c == null ? 1 : c.Status).ToString(),
            };
            var dlg = new MpZoneEditDialog(c == null ? "新增分类" : "编辑分类", "", fields, init);
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() != true) return;
            var body = new JObject
            {
                ["id"] = c == null ? 0 : c.Id,
                ["zoneId"] = CurrentZone == null ? 0 : CurrentZone.Id,
                ["title"] = dlg.Values.ContainsKey("title") ? dlg.Values["title"] : "",
                ["pictureUrl"] = dlg.Values.ContainsKey("pictureUrl") ? dlg.Values["pictureUrl"] : "",
                ["sortOrder"] = ToInt(dlg.Values, "sortOrder"),
                ["status"] = ToInt(dlg.Values, "status"),
            };
            SaveCatAsync(body);
        }

        /// <summary>
        /// After saving, it reloads categories, then the zones keeping the current id so the zone's
        /// category count refreshes, then the current item page, whose rows carry category titles.
        /// </summary>
        private async Task SaveCatAsync(JObject body)
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.PostAsync("/api/mp-admin/zone-category/save", body.ToString()) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "保存失败", "提示"); return; }
                await LoadCatsAsync();
                // Reloading zones reselects the same zone. If its selection event fires, it starts
                // another category and item reload.
                await LoadZonesAsync(CurrentZone == null ? 0 : CurrentZone.Id);  // 分类数变了，专区卡片要刷
                await LoadItemsAsync(_page);
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "提示"); }
        }

        private void BtnCatDelete_Click(object sender, RoutedEventArgs e)
        {
            var c = GridCats.SelectedItem as CatRow;
            if (c == null) { MessageBox.Show("请先选择分类", "提示"); return; }
            if (MessageBox.Show(string.Format("确认删除分类「{0}」？", c.Title), "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            DeleteCatAsync(c.Id);
        }

        /// <summary>
        /// After deleting, it reloads categories and then zones, so the zone's category count
        /// updates.
        /// </summary>
        private async Task DeleteCatAsync(int id)
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.PostAsync("/api/mp-admin/zone-category/delete",
                    new JObject { ["id"] = id }.ToString()) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "删除失败", "提示"); return; }
                await LoadCatsAsync();
                await LoadZonesAsync(CurrentZone == null ? 0 : CurrentZone.Id);
            }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "提示"); }
        }

        private void BtnCatUp_Click(object sender, RoutedEventArgs e) { MoveCat(-1); }
        private void BtnCatDown_Click(object sender, RoutedEventArgs e) { MoveCat(1); }

        /// <summary>
        /// Swaps the selected category's sort value with its neighbour in display order. A dir of
        /// -1 moves up and 1 moves down.
        /// </summary>
        private void MoveCat(int dir)
        {
            var c = GridCats.SelectedItem as CatRow;
            if (c == null) { MessageBox.Show("请先选择分类", "提示"); return; }
            int idx = _cats.IndexOf(c) + dir;
            // At the top or bottom edge the move does nothing.
            if (idx < 0 || idx >= _cats.Count) return;
            var other = _cats[idx];
            int a = c.SortOrder, b = other.SortOrder;
            // Different values are swapped: a=3, b=5 gives newA=5, newB=3. Equal values get pushed
            // apart in the move direction: a=b=4 moving down (dir 1) gives newA=5, newB=3, and
            // moving up gives newA=3, newB=5.
            int newA = b == a ? a + dir : b, newB = a == b ? a - dir : a;
            MoveCatAsync(c, newA, other, newB);
        }

        /// <summary>
        /// Saves the moved row first and then its neighbour, each as a full category record
        /// carrying the new sort value, and then reloads.
        /// </summary>
        private async Task MoveCatAsync(CatRow c, int newA, CatRow o, int newB)
        {
            try
            {
                int zoneId = CurrentZone == null ? 0 : CurrentZone.Id;
                await ApiHelper.PostAsync("/api/mp-admin/zone-category/save", new JObject
                {
                    ["id"] = c.Id, ["zoneId"] = zoneId, ["title"] = c.Title, ["pictureUrl"] = c.PictureUrl,
                    ["sortOrder"] = newA, ["status"] = c.Status
                }.ToString());
                await ApiHelper.PostAsync("/api/mp-admin/zone-category/save", new JObject
                {
                    ["id"] = o.Id, ["zoneId"] = zoneId, ["title"] = o.Title, ["pictureUrl"] = o.PictureUrl,
                    ["sortOrder"] = newB, ["status"] = o.Status
                }.ToString());
                await LoadCatsAsync();
                // The moved row is selected by id, so repeated clicks keep moving the same
                // category.
                GridCats.SelectedItem = _cats.FirstOrDefault(x => x.Id == c.Id);
            }
            catch (Exception ex) { MessageBox.Show("排序失败：" + ex.Message, "提示"); }
        }

        #endregion

        #region 专区商品

        /// <summary>
        /// Items per page, sent as pageSize and used for the last-page math.
        /// </summary>
        private const int PageSize = 30;
        /// <summary>
        /// 1-based page last loaded successfully. Reloads after a save or delete reuse it to stay
        /// on the same page.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Total matching items reported by the server, used to stop Next at the last page.
        /// </summary>
        private int _total;

        private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return) LoadItemsAsync(1);
        }

        private void BtnItemSearch_Click(object sender, RoutedEventArgs e) { LoadItemsAsync(1); }
        private void BtnPrev_Click(object sender, RoutedEventArgs e) { if (_page > 1) LoadItemsAsync(_page - 1); }
        /// <summary>
        /// The last page is ceil(total / 30) with a minimum of 1. Example: 61 gives 3, and 0 gives
        /// 1, so Next does nothing on an empty list.
        /// </summary>
        private void BtnNext_Click(object sender, RoutedEventArgs e) { int last = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize)); if (_page < last) LoadItemsAsync(_page + 1); }

        /// <summary>
        /// Fetches one page of the current zone's items, filtered by the selected category and the
        /// keyword. The row selection is kept by id and the pager text is updated.
        /// </summary>
        private async Task LoadItemsAsync(int page = 1)
        {
            var z = CurrentZone;
            if (z == null) { _items.Clear(); LblPager.Text = ""; return; }
            try
            {
                // Category id 0 ("all") or no selection means no category filter.
                int categoryId = (CboCategory.SelectedItem as CatOption) != null ? (CboCategory.SelectedItem as CatOption).Id : 0;
                string kw = (TxtKeyword.Text ?? "").Trim();
                var q = new List<string>
                {
                    "zoneId=" + z.Id,
                    "page=" + page,
                    "pageSize=" + PageSize,
                };
                if (categoryId > 0) q.Add("categoryId=" + categoryId);
                // The keyword is escaped so spaces, ampersands and non-ASCII text survive in the
                // query string.
                if (kw.Length > 0) q.Add("keyword=" + Uri.EscapeDataString(kw));

                var obj = JObject.Parse(await ApiHelper.GetAsync("/api/mp-admin/zone-items?" + string.Join("&", q), 10000) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "商品加载失败", "提示"); return; }

                // The selected item's id is read before Clear empties the grid.
                int keep = (GridItems.SelectedItem as ItemRow) != null ? (GridItems.SelectedItem as ItemRow).Id : 0;
                _items.Clear();
                foreach (var t in (obj["rows"] as JArray) ?? new JArray())
                {
                    _items.Add(new ItemRow
                    {
                        Id = t.Value<int?>("id") ?? 0,
                        ZoneId = t.Value<int?>("zoneId") ?? 0,
                        CategoryId = t.Value<int?>("categoryId") ?? 0,
                        CategoryTitle = t.Value<string>("categoryTitle") ?? "",
                        ProductId = t.Value<int?>("productId") ?? 0,
                        Name = t.Value<string>("name") ?? "",
                        Barcode = t.Value<string>("barcode") ?? "",
                        Price = t.Value<double?>("price") ?? 0,
                        Integral = t.Value<double?>("integral") ?? 0,
                        RetailPrice = t.Value<double?>("retailPrice") ?? 0,
                        Recommend = t.Value<int?>("recommend") ?? 0,
                        SortOrder = t.Value<int?>("sortOrder") ?? 0,
                        Status = t.Value<int?>("status") ?? 1,
                    });
                }
                var pick = _items.FirstOrDefault(x => x.Id == keep);
                if (pick != null) GridItems.SelectedItem = pick;

                // The page and total are stored only after a successful reply, so a failed load
                // leaves paging unchanged.
                _page = page;
                // If there is no "total", the row count is used, which gives a single page.
                _total = obj.Value<int?>("total") ?? _items.Count;
                int last = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                LblPager.Text = string.Format("共 {0} 条，第 {1}/{2} 页", _total, _page, last);
            }
            catch (Exception ex) { MessageBox.Show("商品加载失败：" + ex.Message, "提示"); }
        }

        /// <summary>双击 = 编辑。</summary>
        private void GridItems_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var it = GridItems.SelectedItem as ItemRow;
            if (it != null) EditItem(it);
        }

        private void BtnItemEdit_Click(object sender, RoutedEventArgs e)
        {
            var it = GridItems.SelectedItem as ItemRow;
            if (it == null) { MessageBox.Show("请先选择商品", "提示"); return; }
            EditItem(it);
        }

        /// <summary>
        /// Builds the form for a zone item from the current zone's pricing mode. Points zones get
        /// only a points field; money zones get a price field and an optional points field. The
        /// chosen values are posted to the item save endpoint.
        /// </summary>
        private void EditItem(ItemRow it)
        {
            bool byPoints = (CurrentZone == null ? 0 : CurrentZone.ShowPrice) == 1;
            // The first option, "uncategorized", has value 0. The rest follow _cats order with
            // their ids.
            var cats = new List<string> { "（未分类）" };
            var catVals = new List<string> { "0" };
            cats.AddRange(_cats.Select(c => c.Title));
            catVals.AddRange(_cats.Select(c => c.Id.ToString()));

            var fields = new List<MpZoneEditDialog.Field>
            {
                new MpZoneEditDialog.Field { Key = "categoryId", Label = "分类", Type = "select",
                    Options = cats.ToArray(), OptionValues = catVals.ToArray() },
            };
            if (byPoints)
                fields.Add(new MpZoneEditDialog.Field { Key = "integral", Label = "积分价", Type = "number",
                    Help = "兑换所需积分；填 0 表示按普通商品售卖" });
            else
            {
                fields.Add(new MpZoneEditDialog.Field { Key = "price", Label = "专区价（元）", Type = "number",
                    Help = "留 0 表示按商品零售价" });
                fields.Add(new MpZoneEditDialog.Field { Key = "integral", Label = "积分价（可选）", Type = "number",
                    Help = "填了且专区价是 0 时，列表按积分展示" });
            }
            fields.Add(new MpZoneEditDialog.Field { Key = "recommend", Label = "推荐", Type = "select",
                Options = new[] { "否", "是" }, OptionValues = new[] { "0", "1" } });
            fields.Add(new MpZoneEditDialog.Field { Key = "sortOrder", Label = "排序", Type = "number" });
            fields.Add(new MpZoneEditDialog.Field { Key = "status", Label = "状态", Type = "select",
                Options = new[] { "上架", "下架" }, OptionValues = new[] { "1", "0" } });

            // Numbers are written with the invariant culture, matching the invariant parse after
            // the dialog closes.
            var init = new Dictionary<string, string>
            {
                ["categoryId"] = it.CategoryId.ToString(),
                ["price"] = it.Price.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["integral"] = it.Integral.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["recommend"] = it.Recommend.ToString(),
                ["sortOrder"] = it.SortOrder.ToString(),
                ["status"] = it.Status.ToString(),
            };
            var dlg = new MpZoneEditDialog("编辑专区商品 - " + it.Name,
                "商品名称、条码、零售价仍归商品档案维护。", fields, init);
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() != true) return;
            double price, integral;
            // A missing key is read as "0". A failed parse leaves 0 in the out variable.
            double.TryParse(dlg.Values.ContainsKey("price") ? dlg.Values["price"] : "0",
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out price);
            double.TryParse(dlg.Values.ContainsKey("integral") ? dlg.Values["integral"] : "0",
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out integral);
            var body = new JObject
            {
                ["id"] = it.Id,
                ["zoneId"] = it.ZoneId,
                ["categoryId"] = ToInt(dlg.Values, "categoryId"),
                ["price"] = price,
                ["integral"] = integral,
                ["recommend"] = ToInt(dlg.Values, "recommend"),
                ["sortOrder"] = ToInt(dlg.Values, "sortOrder"),
                ["status"] = ToInt(dlg.Values, "status")
            };
            SaveItemAsync(body);
        }

        /// <summary>
        /// After saving, it reloads the current item page, then categories, whose per-category item
        /// counts may have changed.
        /// </summary>
        private async Task SaveItemAsync(JObject body)
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.PostAsync("/api/mp-admin/zone-item/save", body.ToString()) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "保存失败", "提示"); return; }
                await LoadItemsAsync(_page);
                await LoadCatsAsync();   // 分类里的商品数变了
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "提示"); }
        }

        private void BtnItemRemove_Click(object sender, RoutedEventArgs e)
        {
            var it = GridItems.SelectedItem as ItemRow;
            if (it == null) { MessageBox.Show("请先选择商品", "提示"); return; }
            if (MessageBox.Show(string.Format("确认把「{0}」移出本专区？（商品档案不受影响）", it.Name),
                "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Removal deletes the zone-item record by its own Id, not by ProductId.
            RemoveItemAsync(it.Id);
        }

        /// <summary>
        /// After removal, it reloads the current page and then categories, so item counts refresh.
        /// </summary>
        private async Task RemoveItemAsync(int id)
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.PostAsync("/api/mp-admin/zone-item/delete",
                    new JObject { ["id"] = id }.ToString()) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "移除失败", "提示"); return; }
                await LoadItemsAsync(_page);
                await LoadCatsAsync();
            }
            catch (Exception ex) { MessageBox.Show("移除失败：" + ex.Message, "提示"); }
        }

        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            var z = CurrentZone;
            if (z == null) { MessageBox.Show("请先选择专区", "提示"); return; }
            // The exclusion list holds ProductId values from _items, which is the loaded page.
            var dlg = new MpZonePickDialog();
            // 已经在本专区里的商品不再显示可选（唯一键也会挡，这里先滤掉才直观）
            dlg.ExcludeIds(_items.Select(x => x.ProductId).ToList());
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() != true) return;

            int categoryId = (CboCategory.SelectedItem as CatOption) != null ? (CboCategory.SelectedItem as CatOption).Id : 0;
            if (categoryId <= 0 && _cats.Count > 0) categoryId = _cats[0].Id;   // 没选分类就放进第一个分类
            var body = new JObject
            {
                ["zoneId"] = z.Id,
                ["categoryId"] = categoryId,
                ["productIds"] = new JArray(dlg.PickedIds.Cast<object>().ToArray()),
            };
            BatchAddAsync(body, dlg.PickedIds.Count);
        }

        private async Task BatchAddAsync(JObject body, int count)
        {
            try
            {
                var obj = JObject.Parse(await ApiHelper.PostAsync("/api/mp-admin/zone-item/batch", body.ToString()) ?? "{}");
                if (obj.Value<bool?>("success") != true)
                { MessageBox.Show(obj.Value<string>("error") ?? "加入失败", "提示"); return; }
                // If the reply has no "added" count, the picked count is assumed. A count of 0 is
                // reported as all picked products already being in the zone.
                int added = obj.Value<int?>("added") ?? count;
                MessageBox.Show(added > 0 ? string.Format("已加入 {0} 个商品", added) : "所选商品都已在专区里", "提示");
                // Items go back to page 1, then categories and zones reload so every count
                // reflects the additions.
                await LoadItemsAsync(1);
                await LoadCatsAsync();
                await LoadZonesAsync(CurrentZone == null ? 0 : CurrentZone.Id);
            }
            catch (Exception ex) { MessageBox.Show("加入失败：" + ex.Message, "提示"); }
        }

        #endregion

        /// <summary>
        /// Reads an integer from the dialog values. A null dictionary, a missing key or a
        /// non-integer string gives 0. Example: "12" gives 12, and "1.5" gives 0.
        /// </summary>
        private static int ToInt(IDictionary<string, string> values, string key)
        {
            string s;
            if (values == null || !values.TryGetValue(key, out s)) return 0;
            int v; return int.TryParse(s, out v) ? v : 0;
        }

        #region 行模型
        /// <summary>
        /// Zone row. ToString returns Name, so the zone ComboBox shows the name.
        /// </summary>
        public sealed class ZoneRow
        {
            public int Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public string Subtitle { get; set; }
            public string Icon { get; set; }
            public string Color { get; set; }
            /// <summary>
            /// 1 means priced in points; any other value means priced in money, as UpdateZoneInfo
            /// and EditItem read it.
            /// </summary>
            public int ShowPrice { get; set; }
            public int SortOrder { get; set; }
            /// <summary>
            /// 1 means enabled and 1 for ShowHome means shown on home. The toggle handlers flip
            /// these between 1 and 0.
            /// </summary>
            public int Status { get; set; }
            public int ShowHome { get; set; }
            public int CatCount { get; set; }
            public int ItemCount { get; set; }
            public override string ToString() { return Name ?? ""; }
        }

        /// <summary>
        /// Category row shown in GridCats. StatusText turns Status 1 into enabled and any other
        /// value into disabled.
        /// </summary>
        public sealed class CatRow
        {
            public int Id { get; set; }
            public int ZoneId { get; set; }
            public string Title { get; set; }
            public string PictureUrl { get; set; }
            public int SortOrder { get; set; }
            public int Status { get; set; }
            public int ItemCount { get; set; }
            public string StatusText { get { return Status == 1 ? "启用" : "停用"; } }
        }

        /// <summary>
        /// Zone item row. Id is the zone-item record used for save and remove, and ProductId is the
        /// product it points to, used to exclude already added products in the pick dialog.
        /// </summary>
        public sealed class ItemRow
        {
            public int Id { get; set; }
            public int ZoneId { get; set; }
            public int CategoryId { get; set; }
            public string CategoryTitle { get; set; }
            public int ProductId { get; set; }
            public string Name { get; set; }
            public string Barcode { get; set; }
            public double Price { get; set; }
            public double Integral { get; set; }
            public double RetailPrice { get; set; }
            public int Recommend { get; set; }
            public int SortOrder { get; set; }
            public int Status { get; set; }

            /// <summary>
            /// 列表里显示的价格：专区里填了就是那个价（按金额 / 按积分由专区的计价方式定，
            /// 积分专区多数只填 Integral、Price 留 0），两个都没填才退回零售价。
            /// </summary>
            public string PriceText
            {
                get
                {
                    // Points win only when Price is not positive. Examples: Integral 200, Price 0
                    // gives "200 分"; Price 19.9 gives "19.90" whatever Integral is; both 0 with
                    // RetailPrice 25 gives the retail label with "25.00".
                    if (Integral > 0 && Price <= 0) return Integral.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " 分";
                    if (Price > 0) return Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                    return "零售 " + RetailPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Not-recommended rows show an empty cell rather than a "no".
            /// </summary>
            public string RecommendText { get { return Recommend == 1 ? "是" : ""; } }
            public string StatusText { get { return Status == 1 ? "上架" : "下架"; } }
        }

        /// <summary>
        /// Entry in the items-tab category filter. Id 0 stands for all categories, and ToString
        /// supplies the displayed title.
        /// </summary>
        private sealed class CatOption
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public override string ToString() { return Title ?? ""; }
        }
        #endregion
    }
}
