/*
 * Drives one admin page for whichever mini-program module the constructor's menu key selects, out
 * of six static definitions that hold each module's labels and editor fields. At load it fetches
 * categories, then vendors, then a page of items from the mp-admin HTTP API. It turns each
 * returned row into a display copy with preformatted text columns and binds those to three grids
 * on separate tabs. Edits, deletes, status toggles and moves are posted back, and the lists they
 * affect are then reloaded. The `_ready` flag keeps the filter combos from starting item loads
 * until that first full load has finished. The selected tab decides which grid, field set and
 * endpoint the shared toolbar buttons act on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 小程序后台六个子模块的统一界面：团购/票务/家政/洗衣/回收/二手集市。
    /// 布局一致——一排筛选与操作按钮，下面按标签页分内容/分类/商家表格，业务差异只放进 MpMeta。
    /// </summary>
    public partial class MpContentControl : UserControl
    {
        /// <summary>
        /// Rows requested per item page; it is sent as `pageSize` and also used to work out the
        /// page count locally, so both sides must agree on it.
        /// </summary>
        private const int PageSize = 30;

        /// <summary>
        /// Built once for the type and shared by every instance, keyed by menu key. Code that works
        /// on a module definition must copy it rather than change it in place, as ResolveFields
        /// does.
        /// </summary>
        private static readonly Dictionary<string, MpMeta> ModuleMetas = BuildMetas();

        /// <summary>
        /// Null only when the menu key is unknown; in that case the constructor stops before any UI
        /// building or loading is wired up.
        /// </summary>
        private readonly MpMeta _meta;
        /// <summary>
        /// Last category rows fetched for this module. They feed the category grid, the category
        /// filter combo, the `categoryId`/`parentId` editor options and the group-buy category
        /// picker.
        /// </summary>
        private List<JObject> _cats = new List<JObject>();
        /// <summary>
        /// Last vendor rows fetched. They stay empty for modules without a vendor label and supply
        /// the `merchantId` editor options.
        /// </summary>
        private List<JObject> _vendors = new List<JObject>();
        /// <summary>
        /// One-based item page. Every filter change resets it to 1, and LoadItemsAsync pulls it
        /// back into range when the total shrinks.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Item total reported by the server on the last successful item load. It is used to
        /// compute the page count.
        /// </summary>
        private int _total;
        /// <summary>
        /// False until the first ReloadAllAsync finishes, and briefly false again while
        /// LoadCatsAsync rebuilds the category combo. Selection handlers check it so that filling
        /// the combos does not start item loads.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set when the first Loaded event runs, so later Loaded events do nothing.
        /// </summary>
        private bool _loaded;

        public MpContentControl(string menuKey)
        {
            // Named parts such as LblTitle only exist after this call, so it has to come before
            // anything below touches them.
            InitializeComponent();

            // A null or unknown key leaves `_meta` null instead of throwing.
            _meta = menuKey != null && ModuleMetas.ContainsKey(menuKey)
                ? ModuleMetas[menuKey] : null;
            if (_meta == null)
            {
                // With no module definition, only the title is shown. No columns, filters or
                // Loaded handler are set up, so the page stays empty.
                LblTitle.Text = "未知的小程序模块";
                return;
            }

            // Has to run before the Loaded handler is attached, because the first load reads the
            // filter combos that it fills.
            BuildMetaUi();

            // 切走再切回来不会重复加载
            Loaded += async (s, e) =>
            {
                // The flag is set before the await, so a second Loaded event that arrives while
                // the first load is still awaiting is skipped as well.
                if (_loaded) return;
                _loaded = true;
                // ReloadAllAsync is the call that finally sets `_ready`; until then the filter
                // combos stay inert.
                await ReloadAllAsync();
            };
        }

        private string OperatorName
        {
            get
            {
                // Sent as `operator` on saves and category creation. The display name is preferred
                // over the login name.
                var name = CurrentSession.DisplayName;
                // A whitespace-only display name counts as missing and falls back to the username.
                if (string.IsNullOrWhiteSpace(name)) name = CurrentSession.Username;
                // Never returns null, so the JSON body always carries a string.
                return name ?? "";
            }
        }

        // ====== 模块定义 ======

        private static MpField StatusField(string label, string onText, string offText)
        {
            // The array lists value then label: "1" pairs with the on text and "0" with the off
            // text. This matches the `status == 1` checks used for toggling and display.
            return MpField.Select("status", label, new[] { "1", onText, "0", offText });
        }

        private static MpField CatStatus()
        {
            // The same enabled/disabled choice is shared by the category definitions of every
            // module and by every vendor definition.
            return MpField.Select("status", "状态", new[] { "1", "启用", "0", "停用" });
        }

        private static List<MpField> VendorBase(params MpField[] extra)
        {
            // Every vendor definition starts with these six fields in this order; module-specific
            // fields come after them.
            var fields = new List<MpField>
            {
                MpField.Text("title", "商家名称"),
                MpField.Text("contact", "联系人"),
                MpField.Text("phone", "电话"),
                MpField.Area("address", "地址"),
                CatStatus(),
                MpField.Text("remark", "备注")
            };
            // Extra fields are appended after the common ones, so they show up later in the
            // editor.
            if (extra != null) fields.AddRange(extra);
            return fields;
        }

        private static Dictionary<string, MpMeta> BuildMetas()
        {
            // Exactly six modules are defined. Any other menu key ends up in the unknown-module
            // branch of the constructor.
            var metas = new Dictionary<string, MpMeta>();

            // 团购商品不是零售商品本身，而是从商品库挑选出来"加入"团购——字段只管团购这一层，
            // 名称/条码/价格都从商品档案读，这里维护不会被写回去。
            metas["mp_shop_products"] = new MpMeta
            {
                Module = "shop",
                Title = "团购商品设置",
                Subtitle = "从零售商品档案把商品挑选进来加入团购；名称、条码、价格仍归商品档案维护，这里只管团购类别、限售份数、售罄标记、展示图与卖点短句。限售份数填 0 表示不限，卖满自动变售罄",
                HasItems = true,
                ItemLabel = "商品",
                CatLabel = "团购类别设置",
                StatusLabel = "正常",
                ItemFields = new List<MpField>
                {
                    MpField.Select("categoryId", "团购类别"),
                    // 限售份数：填 0 = 不限，卖满够份数就自动显示售罄
                    MpField.Number("limitQty", "限售份数", "0 = 不限份数；例如填 100 就是这轮团购只卖 100 份，卖满自动显示售罄"),
                    MpField.Check("soldOutFlag", "手动标记售罄"),
                    new MpField { Key = "pictureUrl", Label = "主图地址", Help = "可在工具栏点「图片」上传本地图片；不填则小程序按分类色块兜底，不会破图", Span = true },
                    MpField.Text("intro", "卖点短句", "展示在团购卡片副标题，最多 200 字"),
                    // 门店提成：客户留空 = 按成交门店自动取该门店绑定的提成客户
                    MpField.Number("commissionRate", "门店提成%", "门店卖出一份拿的提成比例，填 5 就是 5%。客户留空 = 按成交门店自动取该门店绑定的提成客户"),
                    MpField.Text("commissionCustomerNo", "提成客户编号", "门店提成付给谁（提成客户编号）；留空 = 按成交门店自动关联"),
                    // —— 分成组：平台/提货门店/发卡门店/第三方四档；发卡门店档旧系统未启用，填了也不分账。
                    MpField.Number("ptRate", "分成-平台%", "平台（总部）从每份里拿的比例"),
                    MpField.Text("ptCustomerNo", "平台收款账号", "平台档的钱打给谁（拉卡拉/分账账号）；留空 = 该档不算分账"),
                    MpField.Number("thmdRate", "分成-提货门店%", "顾客提货门店拿的比例"),
                    MpField.Text("thmdCustomerNo", "提货门店收款账号", "提货档的钱打给谁；留空 = 自动取提货门店的拉卡拉分账账号"),
                    MpField.Number("fkmdRate", "分成-发卡门店%", "会员发卡门店拿的比例（旧系统未启用，填了也不分账）"),
                    MpField.Text("fkmdCustomerNo", "发卡门店收款账号", "旧系统未启用，留空即可"),
                    MpField.Number("dsfRate", "分成-第三方%", "第三方（供应商/合作方）拿的比例"),
                    MpField.Text("dsfCustomerNo", "第三方收款账号", "第三方档的钱打给谁"),
                    MpField.Number("splitRate", "微信分账%", "微信支付分账比例，配了分账接收方才生效"),
                    MpField.Text("splitCustomerNo", "分账接收方", "微信分账接收方编号（旧系统 P 开头或纯数字）")

                },
                CatFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Select("parentId", "上级分类"),
                    MpField.Sort(),
                    CatStatus(),
                    MpField.Pic()
                }
            };

            // Tickets are the only module with a `merchantId` field. ResolveFields fills its
            // options from the vendor list loaded for this module.
            metas["mp_ticket_products"] = new MpMeta
            {
                Module = "ticket",
                Title = "票务商品",
                Subtitle = "话费/电费充值卡、门票等虚拟商品：面额、售价、核销方式、佣金与商家归属都在这里配",
                HasItems = true,
                ItemLabel = "商品",
                CatLabel = "票务分类",
                VendorLabel = "票务商家",
                StatusLabel = "上架",
                ItemFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Select("categoryId", "分类"),
                    MpField.Select("merchantId", "商家"),
                    MpField.Number("price", "售价"),
                    MpField.Number("faceValue", "面额", "原价，用于划线展示"),
                    StatusField("状态", "上架", "下架"),
                    MpField.Sort(),
                    MpField.Date("validDate", "有效期至"),
                    MpField.Check("isRealName", "需要实名"),
                    MpField.Check("isRequiredExt", "需要附加信息"),
                    MpField.Text("extLabel1", "附加字段1名称"),
                    MpField.Text("extLabel2", "附加字段2名称"),
                    MpField.Number("commissionSj", "佣金-商家"),
                    MpField.Number("commissionStore", "佣金-门店"),
                    MpField.Number("commissionJf", "佣金-积分方", "旧系统 JFCommission：积分兑换这一档的佣金"),
                    MpField.Number("commissionDsf", "佣金-第三方"),
                    MpField.Area("intro", "详情/富文本"),
                    MpField.Text("remark", "备注")
                },
                CatFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Text("pinyin", "拼音码"),
                    MpField.Sort(),
                    CatStatus(),
                    MpField.Text("remark", "备注")
                },
                VendorFields = VendorBase(
                    MpField.Text("pinyin", "拼音码"),
                    MpField.Text("lklSh", "拉卡拉商户号", "分账用的拉卡拉商户号（旧系统 LKL_SH）"),
                    MpField.Text("lklZd", "拉卡拉终端号", "分账用的拉卡拉终端号（旧系统 LKL_ZD）"),
                    MpField.Number("memberId", "绑定会员ID", "商家绑定的会员记录 ID（旧系统 MemberInfoID，0=没绑）"),
                    MpField.Area("hxr", "核销说明"))
            };

            // Home services have both a vendor tab and a tree of categories, because the
            // categories carry `parentId`.
            metas["mp_jzbj_services"] = new MpMeta
            {
                Module = "jzbj",
                Title = "家政服务",
                Subtitle = "保洁/维修等上门服务的价目与派单商家；服务单在「服务订单」里派单与流转",
                HasItems = true,
                ItemLabel = "服务",
                CatLabel = "服务分类",
                VendorLabel = "家政服务商",
                StatusLabel = "上架",
                ItemFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Select("categoryId", "分类"),
                    MpField.Number("price", "价格"),
                    MpField.Number("validDays", "有效天数", "0=不限"),
                    StatusField("状态", "上架", "下架"),
                    MpField.Sort(),
                    MpField.Pic(),
                    MpField.Area("intro", "详情/富文本"),
                    MpField.Text("remark", "备注")
                },
                CatFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Select("parentId", "上级分类"),
                    MpField.Text("pinyin", "拼音码"),
                    MpField.Sort(),
                    CatStatus(),
                    MpField.Pic(),
                    MpField.Area("content", "分类说明")
                },
                VendorFields = VendorBase(
                    MpField.Text("longitude", "经度"),
                    MpField.Text("latitude", "纬度"),
                    MpField.Number("commissionRate", "商家分成%"),
                    MpField.Number("storeCommissionRate", "门店分成%"),
                    MpField.Sort())
            };

            // No vendor label is set, so the vendor tab stays hidden and vendors are never loaded
            // for laundry.
            metas["mp_laundry_services"] = new MpMeta
            {
                Module = "laundry",
                Title = "洗衣价目",
                Subtitle = "洗衣洗护的品类与单价；顾客在小程序按分类选衣服放进洗衣袋下单",
                HasItems = true,
                ItemLabel = "价目",
                CatLabel = "洗衣分类",
                StatusLabel = "上架",
                ItemFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Select("categoryId", "分类"),
                    MpField.Number("price", "单价"),
                    StatusField("状态", "上架", "下架"),
                    MpField.Sort(),
                    MpField.Pic(),
                    MpField.Area("intro", "详情/富文本")
                },
                CatFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Sort(),
                    CatStatus(),
                    MpField.Pic()
                }
            };

            // With `HasItems` false, the items tab is hidden, LoadItemsAsync returns at once, and
            // the page opens on the categories tab.
            metas["mp_recycle_categories"] = new MpMeta
            {
                Module = "recycle",
                Title = "回收品类",
                Subtitle = "废品回收按品类下单（纸箱/塑料/金属等），这里维护小程序能看到的品类与顺序；回收单在「服务订单」里看",
                HasItems = false,
                ItemLabel = "",
                CatLabel = "回收品类",
                VendorLabel = "回收商家",
                StatusLabel = "启用",
                CatFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Text("pinyin", "拼音码"),
                    MpField.Sort(),
                    CatStatus(),
                    MpField.Pic()
                },
                VendorFields = VendorBase(
                    MpField.Text("longitude", "经度"),
                    MpField.Text("latitude", "纬度"),
                    MpField.Number("commissionRate", "分成%"))
            };

            // Posts have no vendor tab. Their toggle sends status 1 or 0, matching the two options
            // of the review-result field.
            metas["mp_secondhand_posts"] = new MpMeta
            {
                Module = "secondhand",
                Title = "二手集市",
                Subtitle = "顾客发布的二手信息：审核通过才在小程序展示；可置顶、下架（软删保留评论）",
                HasItems = true,
                ItemLabel = "帖子",
                CatLabel = "二手分类",
                StatusLabel = "审核",
                ItemFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Select("categoryId", "分类"),
                    MpField.Number("price", "价格"),
                    StatusField("审核结果", "通过（展示）", "待审核（不展示）"),
                    MpField.Check("isTop", "置顶"),
                    MpField.Text("address", "所在地"),
                    MpField.Area("intro", "内容")
                },
                CatFields = new List<MpField>
                {
                    MpField.Text("title", "名称", "展示给顾客的标题"),
                    MpField.Sort(),
                    CatStatus(),
                    MpField.Pic()
                }
            };

            // The dictionary is assigned to a static field, so this runs once per process.
            return metas;
        }

        private void BuildMetaUi()
        {
            // Everything here comes from the static definition, so it runs once per control,
            // before any data exists.
            LblTitle.Text = _meta.Title;
            LblSubtitle.Text = _meta.Subtitle;

            // For a module without items the header is still set, but the tab is collapsed on the
            // next line.
            TabItems.Header = _meta.HasItems ? _meta.ItemLabel + "维护" : "内容";
            TabItems.Visibility = _meta.HasItems ? Visibility.Visible : Visibility.Collapsed;
            TabCats.Header = _meta.CatLabel;
            // The fallback header only matters if the tab is visible, and it is collapsed whenever
            // the vendor label is empty.
            TabVendors.Header = string.IsNullOrEmpty(_meta.VendorLabel) ? "商家" : _meta.VendorLabel;
            TabVendors.Visibility = string.IsNullOrEmpty(_meta.VendorLabel) ? Visibility.Collapsed : Visibility.Visible;
            // Opens on the first visible tab: items if the module has them, otherwise categories.
            Tabs.SelectedItem = _meta.HasItems ? (object)TabItems : TabCats;

            // Combo entries are key/value pairs: the Value is shown, and the Key is what
            // LoadItemsAsync sends as the `status` filter.
            CboStatus.DisplayMemberPath = "Value";
            CboStatus.SelectedValuePath = "Key";
            // An empty key means no `status` parameter is sent at all.
            CboStatus.Items.Add(new KeyValuePair<string, string>("", "全部状态"));
            // Group-buy items get their own labels, because their on/off means normal versus sold
            // out rather than listed versus unlisted.
            if (_meta.Module == "shop")
            {
                // 团购商品没有上下架，筛选只分"正常"和"售罄"
                CboStatus.Items.Add(new KeyValuePair<string, string>("on", "正常"));
                CboStatus.Items.Add(new KeyValuePair<string, string>("off", "售罄"));
            }
            else
            {
                // The labels follow the module's audit setting, but the keys stay "on"/"off"
                // either way.
                CboStatus.Items.Add(new KeyValuePair<string, string>("on", _meta.IsAudit ? "已通过" : "上架"));
                CboStatus.Items.Add(new KeyValuePair<string, string>("off", _meta.IsAudit ? "待审核" : "下架"));
            }
            // For group-buy, selecting index 1 makes the first load show only items that are not
            // sold out. Other modules start with all statuses.
            CboStatus.SelectedIndex = _meta.Module == "shop" ? 1 : 0;

            CboCategory.DisplayMemberPath = "Value";
            CboCategory.SelectedValuePath = "Key";
            // Key "0" stands for all categories. LoadItemsAsync only sends `categoryId` when the
            // parsed key is above zero.
            CboCategory.Items.Add(new KeyValuePair<string, string>("0", "全部分类"));
            CboCategory.SelectedIndex = 0;

            // Columns are built in code, because each module shows a different set of them.
            BuildItemColumns();
            BuildCatColumns();
            BuildVendorColumns();

            // The keyword box is read on every item load, so whatever text it holds also applies
            // when paging.
            TxtKeyword.Text = "";
            TxtKeyword.ToolTip = _meta.Module == "shop" ? "商品名称 / 条码 / 拼音码"
                : _meta.Module == "secondhand" ? "标题 / 发布人 / 手机号"
                : "名称 / 编号";
            // These handlers fire when the combos are filled too. The `_ready` check stops those
            // from loading, and a real change starts again at page 1.
            CboCategory.SelectionChanged += async (s, e) => { if (_ready) { _page = 1; await LoadItemsAsync(); } };
            CboStatus.SelectionChanged += async (s, e) => { if (_ready) { _page = 1; await LoadItemsAsync(); } };
            // Button state depends on the selected row, so each grid's selection change refreshes
            // the toolbar.
            GridItems.SelectionChanged += (s, e) => UpdateButtons();
            GridCats.SelectionChanged += (s, e) => UpdateButtons();
            GridVendors.SelectionChanged += (s, e) => UpdateButtons();

            // The first call runs before any data exists, so the row-dependent buttons start
            // disabled.
            UpdateButtons();
        }

        // ====== 表格列 ======

        private void BuildItemColumns()
        {
            // Each column binds to a key that DecorateItem writes into the row copy. Adding a
            // column here needs the matching key written there.
            var cols = GridItems.Columns;
            cols.Clear();
            cols.Add(MpColumnFactory.Text("title", "名称", 210));
            // Bound to `categoryText`, which DecorateItem fills from `categoryName` or a dash.
            cols.Add(MpColumnFactory.Text("categoryText", _meta.Module == "shop" ? "团购类别" : "分类", 120));
            if (_meta.Module == "shop")
            {
                // 零售状态来自商品档案 — 售罄与否看上面那个"状态"筛选
                cols.Add(MpColumnFactory.Text("productStatusText", "零售状态", 85));
            }
            // The ticket columns match the `merchantText` and `faceValueText` values that only the
            // ticket branch of DecorateItem sets.
            if (_meta.Module == "ticket")
            {
                cols.Add(MpColumnFactory.Text("merchantText", "商家", 130));
                cols.Add(MpColumnFactory.Text("faceValueText", "面额", 80));
            }
            if (_meta.Module == "secondhand")
            {
                cols.Add(MpColumnFactory.Text("publisherText", "发布人", 130));
            }
            // For group-buy, the price comes from the product record, hence the retail-price
            // header.
            cols.Add(MpColumnFactory.Text("priceText", _meta.Module == "shop" ? "零售价" : "价格", 85));
            if (_meta.Module == "shop")
            {
                cols.Add(MpColumnFactory.Text("limitText", "限售份数", 85));
                cols.Add(MpColumnFactory.Text("soldText", "已售份数", 85));
                cols.Add(MpColumnFactory.Text("remainText", "剩余份数", 85));
                cols.Add(MpColumnFactory.Text("groupStatusText", "团购状态", 85));
            }
            else
            {
                // Group-buy rows have no listing status, so this column is only added for the
                // other modules.
                cols.Add(MpColumnFactory.Text("statusText", _meta.IsAudit ? "审核" : "状态", 80));
            }
            if (_meta.Module == "secondhand")
            {
                cols.Add(MpColumnFactory.Text("isTopText", "置顶", 60));
            }
            // Shows `updatedText`, which is trimmed to 16 characters during decoration.
            cols.Add(MpColumnFactory.Text("updatedText", "更新时间", 145));
        }

        private void BuildCatColumns()
        {
            // The keys come from DecorateCategory. `titleText` already carries the indentation
            // that shows tree depth.
            var cols = GridCats.Columns;
            cols.Clear();
            cols.Add(MpColumnFactory.Text("titleText", "分类名称", 260));
            cols.Add(MpColumnFactory.Text("parentText", "上级", 130));
            // Shows `itemCount` from the server row. For recycling the header says it counts
            // orders.
            cols.Add(MpColumnFactory.Text("countText", _meta.Module == "recycle" ? "回收单数" : "内容数", 85));
            cols.Add(MpColumnFactory.Text("sortOrder", "排序", 70));
            cols.Add(MpColumnFactory.Text("statusText", "状态", 75));
        }

        private void BuildVendorColumns()
        {
            // The raw server fields are shown directly, apart from `statusText`, which
            // DecorateStatus adds.
            var cols = GridVendors.Columns;
            cols.Clear();
            cols.Add(MpColumnFactory.Text("title", "商家", 200));
            cols.Add(MpColumnFactory.Text("contact", "联系人", 110));
            cols.Add(MpColumnFactory.Text("phone", "电话", 130));
            cols.Add(MpColumnFactory.Text("address", "地址", 240));
            cols.Add(MpColumnFactory.Text("statusText", "状态", 75));
        }

        // ====== 当前标签页 ======

        private bool OnItemsTab => Tabs.SelectedItem == TabItems && _meta.HasItems;
        /// <summary>
        /// Both tab checks also test the module definition, so a hidden tab never counts as
        /// selected even if the tab control points at it.
        /// </summary>
        private bool OnVendorsTab => Tabs.SelectedItem == TabVendors && !string.IsNullOrEmpty(_meta.VendorLabel);

        private void UpdateButtons()
        {
            // Read once, because several visibility rules below depend on them.
            var onItems = OnItemsTab;
            var onVendors = OnVendorsTab;
            // The keyword, category and status filters only affect items, so they are hidden on
            // the other tabs.
            ItemFilters.Visibility = onItems ? Visibility.Visible : Visibility.Collapsed;

            var reloadOnly = false;
            BtnAdd.Visibility = reloadOnly ? Visibility.Collapsed : Visibility.Visible;
            // On the group-buy items tab, "add" means picking existing products rather than
            // creating a blank record; BtnAdd_Click branches the same way.
            BtnAdd.Content = onItems && _meta.Module == "shop" ? "选进来" : "新增";
            BtnAdd.ToolTip = onItems && _meta.Module == "shop" ? "从零售商品档案多选商品选进来加入团购：没选分类会先让你选或当场新建，商品档案本身不动" : null;
            BtnEdit.Content = "编辑";
            BtnDelete.Content = "删除";

            var onShopItems = onItems && _meta.Module == "shop";
            // The up/down buttons only reorder categories, so they show only when neither the
            // items tab nor the vendors tab is active.
            BtnUp.Visibility = (onItems || onVendors) ? Visibility.Collapsed : Visibility.Visible;
            BtnDown.Visibility = BtnUp.Visibility;
            // 团购商品没有上下架，按钮就藏掉
            BtnToggle.Visibility = onShopItems ? Visibility.Collapsed
                : (onItems ? Visibility.Visible : Visibility.Collapsed);
            // SelectedRow picks the grid by tab, so this is the row the buttons would act on.
            var row = SelectedRow();
            // The toggle caption is only worked out where the button is shown. On other tabs it
            // keeps its last text while collapsed.
            if (onItems && !onShopItems)
            {
                // Any status other than 1, including a missing one, counts as offline. The caption
                // then offers the action that would set status 1.
                var online = row != null && MpAdminUtil.Int(row, "status") == 1;
                // In audit mode the same 0/1 flip reads as approve or send back to review;
                // otherwise it reads as list or unlist.
                BtnToggle.Content = _meta.IsAudit ? (online ? "退回待审" : "通过审核") : (online ? "下架" : "上架");
            }

            // Every row action needs a selection, so with no row they are all disabled whatever
            // tab is shown.
            BtnEdit.IsEnabled = row != null;
            BtnDelete.IsEnabled = row != null;
            BtnToggle.IsEnabled = row != null;
            // Enabled only where the buttons are visible, on the categories tab, matching the
            // visibility rule above.
            BtnUp.IsEnabled = row != null && !onItems && !onVendors;
            BtnDown.IsEnabled = BtnUp.IsEnabled;
            // Picture upload only exists for group-buy items; the `id` it needs is read in
            // BtnImages_Click.
            BtnImages.Visibility = (onItems && _meta.Module == "shop") ? Visibility.Visible : Visibility.Collapsed;
            BtnImages.IsEnabled = row != null;
        }

        private void BtnImages_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same tab-aware lookup as the other buttons. The button is only visible on
            // the group-buy items tab.
            var row = SelectedRow();
            if (row == null) return;
            // The row's `id` is passed to the picture dialog as the product id. A non-positive id
            // means the dialog is not opened.
            var pid = MpAdminUtil.Int(row, "id");
            if (pid <= 0) return;
            // 先试 title 再试 name，避免传一个空串进弹窗
            var name = MpAdminUtil.Text(row, "title");
            // Falls back to `name` only when `title` yields an empty string.
            if (name.Length == 0) name = MpAdminUtil.Text(row, "name");
            // Modal and owned by this control's window. Nothing is reloaded afterwards, because
            // the grid does not show pictures.
            new ProductPictureDialog(pid, name) { Owner = Window.GetWindow(this) }
                .ShowDialog();
        }

        private JObject SelectedRow()
        {
            // Returns the decorated row copy held by MpRow, so callers see the added text fields
            // next to the server fields.
            if (OnItemsTab) return (GridItems.SelectedItem as MpRow)?.Data;
            if (OnVendorsTab) return (GridVendors.SelectedItem as MpRow)?.Data;
            // When neither items nor vendors is active, the categories grid is used, which covers
            // modules without items.
            return (GridCats.SelectedItem as MpRow)?.Data;
        }

        // ====== 数据加载 ======

        private async Task ReloadAllAsync()
        {
            // Categories load first, because rebuilding the category combo can change the item
            // filter. Vendors load before items, and items last, using the final filter.
            await LoadCatsAsync();
            await LoadVendorsAsync();
            await LoadItemsAsync();
            // Only now do the combo handlers and tab changes start reacting.
            _ready = true;
            // Refreshes buttons against the now populated grids.
            UpdateButtons();
        }

        private async Task LoadCatsAsync()
        {
            try
            {
                // The module name is escaped into the query. It comes from the fixed definitions.
                var json = await ApiHelper.GetAsync(
                    "/api/mp-admin/categories?module=" + Uri.EscapeDataString(_meta.Module), 10000);
                var res = JObject.Parse(json);
                // A missing or non-boolean `success` counts as failure, and the error text from
                // the server is shown if present.
                if (!(res.Value<bool?>("success") ?? false))
                {
                    SetHint(res.Value<string>("error") ?? "分类加载失败", true);
                    return;
                }

                // Non-object entries in `rows` are dropped; a missing `rows` gives an empty list.
                _cats = ((res["rows"] as JArray) ?? new JArray()).OfType<JObject>().ToList();

                // Remembered so the same category can be selected again after the combo is cleared
                // and refilled.
                var selected = CboCategory.SelectedValue;
                // The combo handlers stay idle during the rebuild, so it starts no item loads.
                var wasReady = _ready;
                // Clearing and refilling fires SelectionChanged. With `_ready` false those
                // handlers skip their item loads, and the flag is restored afterwards.
                _ready = false;
                CboCategory.Items.Clear();
                CboCategory.Items.Add(new KeyValuePair<string, string>("0", "全部分类"));
                foreach (var c in _cats)
                    CboCategory.Items.Add(new KeyValuePair<string, string>(
                        MpAdminUtil.Text(c, "id"), MpAdminUtil.Text(c, "title")));
                // Choosing "0" needs no restore, because the next line and the fresh "all" entry
                // already cover it.
                if (selected != null && selected.ToString() != "0") CboCategory.SelectedValue = selected;
                // If the remembered key is no longer in the list, the selection falls back to "all
                // categories".
                if (CboCategory.SelectedIndex < 0) CboCategory.SelectedIndex = 0;
                // Restores the earlier value instead of forcing true, so during the first load
                // items still wait for ReloadAllAsync.
                _ready = wasReady;

                // 分类是一棵树（商城分类自引用），在表格里靠标题前的缩进表达层级
                var rows = new List<MpRow>();
                // Rows come out in depth-first order with their depth, so children sit directly
                // under their parent in the grid.
                foreach (var pair in BuildCatTree(_cats))
                    rows.Add(new MpRow(DecorateCategory(pair.Key, pair.Value)));
                GridCats.ItemsSource = rows;
                // Shares the pager label with the items list, so it stays until the next item load
                // replaces it.
                LblPager.Text = "共 " + _cats.Count + " 个分类";
                // If the chosen category is gone (deleted) and the box fell back to all, the items reload
                // under the new filter.
                if (wasReady && !Equals(CboCategory.SelectedValue, selected)) { _page = 1; await LoadItemsAsync(); }
            }
            catch (Exception ex)
            {
                // Failures only set the hint. `_cats` and the grid keep their previous contents.
                SetHint("分类加载失败：" + ex.Message, true);
            }
        }

        private async Task LoadVendorsAsync()
        {
            // Modules without a vendor tab never call the vendors endpoint, and `_vendors` stays
            // as it was.
            if (string.IsNullOrEmpty(_meta.VendorLabel)) return;
            try
            {
                var json = await ApiHelper.GetAsync(
                    "/api/mp-admin/vendors?module=" + Uri.EscapeDataString(_meta.Module), 10000);
                var res = JObject.Parse(json);
                if (!(res.Value<bool?>("success") ?? false))
                {
                    SetHint(res.Value<string>("error") ?? "商家加载失败", true);
                    return;
                }
                // Only object entries are kept, the same way as for categories.
                _vendors = ((res["rows"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
                // Each vendor gets `statusText` added, with the tree layout skipped because
                // vendors are flat.
                var rows = _vendors.Select(v => new MpRow(DecorateStatus(v))).ToList();
                GridVendors.ItemsSource = rows;
            }
            catch (Exception ex)
            {
                // On failure the hint is set and `_vendors` keeps its old rows, so the merchant
                // options stay as they were.
                SetHint("商家加载失败：" + ex.Message, true);
            }
        }

        private async Task LoadItemsAsync()
        {
            // Modules without items return before any request is made or the cursor is changed.
            if (!_meta.HasItems) return;
            try
            {
                // Page and size are always sent. Category, keyword and status are only added when
                // they narrow the list.
                var qs = new List<string>
                {
                    "module=" + Uri.EscapeDataString(_meta.Module),
                    "page=" + _page,
                    "pageSize=" + PageSize
                };
                var catId = 0;
                // A key that does not parse leaves `catId` at 0, so no category filter is sent.
                if (CboCategory.SelectedValue != null) int.TryParse(CboCategory.SelectedValue.ToString(), out catId);
                if (catId > 0) qs.Add("categoryId=" + catId);
                var keyword = (TxtKeyword.Text ?? "").Trim();
                // The keyword is trimmed and escaped; an empty or whitespace-only box sends
                // nothing.
                if (keyword.Length > 0) qs.Add("keyword=" + Uri.EscapeDataString(keyword));
                var status = CboStatus.SelectedValue == null ? "" : CboStatus.SelectedValue.ToString();
                // Status values are the fixed "on"/"off" combo keys, so they are appended without
                // escaping.
                if (!string.IsNullOrEmpty(status)) qs.Add("status=" + status);

                // Set after the query is built, and reset in `finally` on every exit path,
                // including the early return and the re-entry below.
                Cursor = Cursors.Wait;
                var json = await ApiHelper.GetAsync("/api/mp-admin/items?" + string.Join("&", qs), 10000);
                var res = JObject.Parse(json);
                if (!(res.Value<bool?>("success") ?? false))
                {
                    SetHint(res.Value<string>("error") ?? "内容加载失败", true);
                    return;
                }

                // A missing total counts as 0, which still gives one page.
                _total = res.Value<int?>("total") ?? 0;
                var rows = new List<MpRow>();
                foreach (var row in (res["rows"] as JArray) ?? new JArray())
                {
                    // Each row is decorated with display text before binding.
                    if (row is JObject o) rows.Add(new MpRow(DecorateItem(o)));
                }
                GridItems.ItemsSource = rows;

                // Pages are rounded up, with at least one. For example, total 61 gives 61/30 =
                // 2.03, rounded to 3 pages; total 0 gives 1 page.
                var pageCount = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                // Pulls _page back within range, for example after deletions shrink the list, and
                // reloads that page so the grid, pager label and Prev/Next buttons match it.
                if (_page > pageCount)
                {
                    // If the current page is past the end, it moves to the last page and loads
                    // again. That second load finds the page in range and sets the label and
                    // buttons.
                    _page = pageCount;
                    await LoadItemsAsync();
                    return;
                }
                // Pager text, e.g. "共 61 条，第 3/3 页" for the last page of 61 rows.
                LblPager.Text = "共 " + _total + " 条，第 " + _page + "/" + pageCount + " 页";
                // These enabled states are the only upper bound on paging, because BtnNext_Click
                // increments without checking.
                BtnPrev.IsEnabled = _page > 1;
                BtnNext.IsEnabled = _page < pageCount;
                // A successful load clears any earlier error hint.
                SetHint("", false);
            }
            catch (Exception ex)
            {
                // On failure the grid keeps the previous page, while `_page` may already point at
                // the requested one.
                SetHint("内容加载失败：" + ex.Message, true);
            }
            finally
            {
                // Runs after each call returns, including the re-entrant call, which resets the
                // cursor itself as well.
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// 列表可能返回下划线字段（如 retail_price），直接套字段名格式化会拿到空值；
        /// 这里把下划线名转成驼峰，供 Prepare 铺别名。本来就是驼峰的名字原样返回。
        /// </summary>
        private static string ToCamel(string snake)
        {
            // Null, empty, or names without an underscore come back unchanged, so camel-case keys
            // pass through.
            if (string.IsNullOrEmpty(snake) || snake.IndexOf('_') < 0) return snake;
            // Each underscore is dropped and the following character is upper-cased:
            // "retail_price" becomes "retailPrice", "a__b" becomes "aB", and a trailing underscore
            // just disappears.
            var sb = new System.Text.StringBuilder();
            var upper = false;
            foreach (var ch in snake)
            {
                if (ch == '_') { upper = true; continue; }
                // Only the character right after an underscore changes; all others are copied as
                // they are, including existing capitals.
                sb.Append(upper ? char.ToUpperInvariant(ch) : ch);
                upper = false;
            }
            return sb.ToString();
        }

        private static JObject Prepare(JObject row)
        {
            // The server row is deep-cloned, so the aliases and display fields added later do not
            // touch the original object.
            var copy = (JObject)row.DeepClone();
            // Properties are listed from the original row, while writes go to the copy, so adding
            // aliases does not change the collection being iterated.
            foreach (var p in row.Properties().ToList())
            {
                if (p.Name.IndexOf('_') >= 0)
                {
                    var camel = ToCamel(p.Name);
                    // A camel-case key that already exists wins. For example,
                    // {"retail_price":5,"retailPrice":6} keeps 6, while {"retail_price":5} gains
                    // "retailPrice":5.
                    if (copy[camel] == null) copy[camel] = p.Value;
                }
            }
            return copy;
        }

        private JObject DecorateItem(JObject row)
        {
            // Decoration works on the aliased copy, so camel-case lookups below also find
            // snake-case server fields.
            var v = Prepare(row);
            // The price gets two decimals with invariant formatting, e.g. 12.5 becomes "12.50"
            // whatever the UI culture.
            v["priceText"] = MpAdminUtil.Dec(v, "price").ToString("0.00", CultureInfo.InvariantCulture);
            var cat = MpAdminUtil.Text(v, "categoryName");
            // An empty category name shows as a dash instead of a blank cell.
            v["categoryText"] = cat.Length == 0 ? "—" : cat;
            if (_meta.Module == "shop")
            {
                // 零售状态来自商品档案
                v["productStatusText"] = MpAdminUtil.Text(v, "productStatus") == "active" ? "在售" : "停用";
                // 团购只管份数，不管上下架。limitQty=0 表示不限，remainQty 已由后端算好，-1 表示不限
                var limit = MpAdminUtil.Int(v, "limitQty");
                // Server counts are read as integers. A limit of 0 and a remaining count of -1 are
                // the "unlimited" cases tested below.
                var sold = MpAdminUtil.Int(v, "soldQty");
                var remain = MpAdminUtil.Int(v, "remainQty");
                // For example, a limit of 100 shows "100 份" and a limit of 0 shows "不限". A
                // negative limit also shows "不限", because only values above zero are printed.
                v["limitText"] = limit > 0 ? limit.ToString(CultureInfo.InvariantCulture) + " 份" : "不限";
                v["soldText"] = sold.ToString(CultureInfo.InvariantCulture) + " 份";
                // Any negative remaining count, not only -1, is shown as unlimited.
                v["remainText"] = remain < 0 ? "不限" : remain.ToString(CultureInfo.InvariantCulture) + " 份";
                // Sold-out display only reads the server's `soldOut` value. This control does not
                // work it out from the quantities.
                var soldOut = MpAdminUtil.Int(v, "soldOut") == 1;
                v["groupStatusText"] = soldOut ? "售罄" : "正常";
            }
            if (_meta.Module == "ticket")
            {
                v["merchantText"] = MpAdminUtil.Text(v, "merchantName");
                // Face value uses the same two-decimal invariant format as price.
                v["faceValueText"] = MpAdminUtil.Dec(v, "faceValue").ToString("0.00", CultureInfo.InvariantCulture);
            }
            if (_meta.Module == "secondhand")
            {
                // Name and phone are joined with a space and then trimmed, so a missing part
                // leaves no stray space, and both missing gives a dash.
                var author = (MpAdminUtil.Text(v, "memberName") + " " + MpAdminUtil.Text(v, "memberPhone")).Trim();
                v["publisherText"] = author.Length == 0 ? "—" : author;
                // Pinned posts show "是"; other posts leave the cell empty instead of writing "否".
                v["isTopText"] = MpAdminUtil.Int(v, "isTop") == 1 ? "是" : "";
            }
            var updated = MpAdminUtil.Text(v, "updatedAt");
            // Keeps the first 16 characters, so a "yyyy-MM-dd HH:mm:ss" string loses its seconds.
            // Shorter strings are kept whole.
            v["updatedText"] = updated.Length > 16 ? updated.Substring(0, 16) : updated;
            return v;
        }

        private static JObject DecorateCategory(JObject row, int depth = 0)
        {
            // Static, so it can be called for any row; depth comes from BuildCatTree and defaults
            // to a top-level row.
            var v = Prepare(row);
            var parent = MpAdminUtil.Text(v, "parentTitle");
            // A category without a parent title shows a dash in the parent column.
            v["parentText"] = parent.Length == 0 ? "—" : parent;
            v["countText"] = MpAdminUtil.Int(v, "itemCount").ToString(CultureInfo.InvariantCulture);
            // Only status 1 reads as enabled; every other value, including a missing one, reads as
            // disabled.
            v["statusText"] = MpAdminUtil.Int(v, "status") == 1 ? "启用" : "停用";
            var title = MpAdminUtil.Text(v, "title");
            // Four spaces per level plus a branch mark below the top level. For example, depth 2
            // gives eight spaces, then "└ ", then the title.
            v["titleText"] = new string(' ', depth * 4) + (depth > 0 ? "└ " : "") + title;
            return v;
        }

        /// <summary>把平铺的分类列表按 parentId 挂上去，输出深度优先序，供表格缩进显示。</summary>
        private static List<KeyValuePair<JObject, int>> BuildCatTree(List<JObject> cats)
        {
            // Groups categories by their `parentId`, with 0 as the root key. A row that yields no
            // parent id lands at the root as well.
            var byParent = new Dictionary<int, List<JObject>>();
            foreach (var c in cats)
            {
                var pid = MpAdminUtil.Int(c, "parentId");
                if (!byParent.TryGetValue(pid, out var list))
                {
                    list = new List<JObject>();
                    byParent[pid] = list;
                }
                list.Add(c);
            }

            // `seen` holds ids already output, so each id appears once, even with cycles or
            // duplicate ids.
            var output = new List<KeyValuePair<JObject, int>>();
            var seen = new HashSet<int>();
            Action<int, int> walk = null;
            // Recursive depth-first walk. Each child is output at the given depth, then its own
            // children are walked at depth + 1, in server order within each parent.
            walk = (pid, depth) =>
            {
                if (!byParent.TryGetValue(pid, out var list)) return;
                foreach (var c in list)
                {
                    var id = MpAdminUtil.Int(c, "id");
                    if (seen.Contains(id)) continue; // 防环：脏数据也别让它卡死
                    seen.Add(id);
                    output.Add(new KeyValuePair<JObject, int>(c, depth));
                    walk(id, depth + 1);
                }
            };
            // Starts from the root key 0. For example, ids 1 (parent 0), 2 (parent 1) and 3
            // (parent 9, missing) give (1,0), (2,1) and then 3 at depth 0 from the orphan pass.
            walk(0, 0);
            // Rows whose parent chain never reaches 0, including members of a cycle, are added at
            // depth 0 in their original order.
            foreach (var c in cats) // 孤儿节点（父被删了）接在末尾
                if (!seen.Contains(MpAdminUtil.Int(c, "id"))) output.Add(new KeyValuePair<JObject, int>(c, 0));
            return output;
        }

        private static JObject DecorateStatus(JObject row)
        {
            // Vendors only need the alias copy and a status caption, using the same 1 = enabled
            // rule as categories.
            var v = Prepare(row);
            v["statusText"] = MpAdminUtil.Int(v, "status") == 1 ? "启用" : "停用";
            return v;
        }

        // ====== 编辑弹窗 ======

        private List<MpField> ResolveFields(string kind)
        {
            // The kind string picks the field set: "items", "cats", and anything else falls
            // through to vendors.
            var source = kind == "items" ? _meta.ItemFields
                : kind == "cats" ? _meta.CatFields : _meta.VendorFields;
            var fields = new List<MpField>();
            foreach (var f in source)
            {
                // Each field is copied before its options are replaced. The dynamic lists built
                // below go on the copy, and the static module definitions shared by all instances
                // stay unchanged.
                var c = new MpField
                {
                    Key = f.Key,
                    Label = f.Label,
                    Type = f.Type,
                    Help = f.Help,
                    Span = f.Span,
                    Options = new List<KeyValuePair<string, string>>(f.Options)
                };
                // 固定选项以外的可选项现查，免得加新分类还要改这里
                if (c.Key == "categoryId" || c.Key == "parentId" || c.Key == "merchantId")
                {
                    // The fixed options are thrown away and rebuilt from the latest loaded lists,
                    // so a new category or vendor appears without changing the definitions.
                    c.Options = new List<KeyValuePair<string, string>>();
                    // The first option always has key "0": top-level for `parentId`, unassigned
                    // for the other two. OpenEditor uses this as the default on new records.
                    c.Options.Add(c.Key == "parentId" ? new KeyValuePair<string, string>("0", "（一级分类）")
                        : new KeyValuePair<string, string>("0", c.Key == "merchantId" ? "（未指定）" : "（未分类）"));
                    if (c.Key == "merchantId")
                    {
                        // The merchant options come from `_vendors`, so they are only as fresh as
                        // the last vendor load.
                        foreach (var v in _vendors)
                            c.Options.Add(new KeyValuePair<string, string>(MpAdminUtil.Text(v, "id"), MpAdminUtil.Text(v, "title")));
                    }
                    else
                    {
                        // Both category and parent pick from the full category list, with no tree
                        // indentation. A category's own entry is not removed from its parent
                        // choices.
                        foreach (var k in _cats)
                            c.Options.Add(new KeyValuePair<string, string>(MpAdminUtil.Text(k, "id"), MpAdminUtil.Text(k, "title")));
                    }
                }
                fields.Add(c);
            }
            return fields;
        }

        private string KindLabel(string kind)
        {
            // Used to build the editor title. The vendor case can be empty for modules without a
            // vendor tab, though those never reach it.
            if (kind == "items") return _meta.ItemLabel;
            if (kind == "cats") return _meta.CatLabel;
            return _meta.VendorLabel;
        }

        private void OpenEditor(string kind, JObject row)
        {
            // The fields are resolved on each open, so the option lists reflect the current
            // categories and vendors.
            var fields = ResolveFields(kind);
            // Editing works on a clone, so cancelling the dialog leaves the grid row as it was.
            var data = row == null ? new JObject() : (JObject)row.DeepClone();
            if (row == null)
            {
                // 新建时给个合理默认值
                foreach (var f in fields)
                {
                    // Only missing or null keys get defaults: checkboxes 0, selects their first
                    // option key (normally "0"), and everything else an empty string.
                    if (data[f.Key] == null || data[f.Key].Type == JTokenType.Null)
                        data[f.Key] = f.Type == "checkbox" ? (JToken)0 : (f.Type == "select"
                            ? (f.Options.Count > 0 ? (JToken)f.Options[0].Key : (JToken)"0")
                            : (JToken)"");
                }
                // This runs after the defaults loop, so the sort order 99 overrides the empty
                // string that a sort field would have received.
                if (_meta.Module != "shop" && kind == "items")
                {
                    // 非团购内容新建时排序默认 99
                    data["sortOrder"] = 99;
                }
            }

            var title = (row == null ? "新增" : "编辑") + KindLabel(kind);
            // Group-buy items get their own title, because the item label alone would only say
            // "商品".
            if (_meta.Module == "shop" && kind == "items") title = (row == null ? "新增" : "编辑") + "团购商品";
            var dlg = new MpEditWindow(title, fields, data);
            var owner = Window.GetWindow(this);
            // The owner is only set when the control sits in a window, so the dialog can still
            // open without one.
            if (owner != null) dlg.Owner = owner;
            // A cancelled dialog or a null result ends the edit with no request.
            if (dlg.ShowDialog() != true || dlg.Result == null) return;

            // The result is cloned before module and operator are added, so the dialog's own
            // object is left as it is.
            var body = (JObject)dlg.Result.DeepClone();
            body["module"] = _meta.Module;
            body["operator"] = OperatorName;
            if (_meta.Module == "shop" && kind == "items")
            {
                // 团购商品的限售份数按份数走
                body["shopQtyMode"] = 1;
            }
            // The kind picks the save endpoint the same way ResolveFields picks the field set;
            // anything other than items or cats goes to vendors.
            var path = kind == "items" ? "/api/mp-admin/item/save"
                : kind == "cats" ? "/api/mp-admin/category/save" : "/api/mp-admin/vendor/save";
            // Runs without being awaited, so the dialog handler returns at once. SaveAsync catches
            // its own exceptions and shows them as hints.
            _ = SaveAsync(path, body, kind);
        }

        private async Task SaveAsync(string path, JObject body, string kind)
        {
            try
            {
                Cursor = Cursors.Wait;
                // Posted through TryParse, so a response that is not JSON becomes a normal failure
                // hint instead of an exception.
                var json = await ApiHelper.PostAsync(path, body);
                var res = TryParse(json);
                if (!(res.Value<bool?>("success") ?? false))
                {
                    SetHint(res.Value<string>("error") ?? "保存失败", true);
                    return;
                }
                // On success the hint shows the response's `error` text if there is one, otherwise
                // "已保存".
                SetHint(res.Value<string>("error") ?? "已保存", false);
                // Categories and vendors are reloaded after any save. This refreshes the editor
                // option lists and the category item counts.
                await LoadCatsAsync();
                await LoadVendorsAsync();
                // The item list only reloads when an item was saved. Other saves reach the item
                // filter only through the category combo rebuild.
                if (kind == "items") await LoadItemsAsync();
                UpdateButtons();
            }
            catch (Exception ex)
            {
                SetHint("保存失败：" + ex.Message, true);
            }
            finally
            {
                // Always restores the cursor, because reloads can also fail and return early.
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// 团购商品从零售商品档案挑选加入：挑哪些商品在弹窗里定，
        /// 失败也只是这次没加，不会改动商品档案。
        /// </summary>
        private async Task PickShopProductsAsync()
        {
            // A category is settled first. Zero or less means the user cancelled or creation
            // failed, and that call has already set any hint.
            var catId = await EnsurePickCategoryAsync();
            if (catId <= 0) return;

            var win = new ProductPickerWindow { AllowMultiSelect = true, Owner = Window.GetWindow(this), Title = "选进来商品加入团购" };
            if (!win.ShowDialog().GetValueOrDefault()) return;
            // Keeps positive product ids only, each once, so duplicates picked in the dialog are
            // not posted twice.
            var ids = (win.SelectedProducts ?? new List<ProductItem>()).Select(p => p.Id).Distinct().Where(id => id > 0).ToList();
            // Confirming the picker with nothing usable selected ends with a hint and no request.
            if (ids.Count == 0) { SetHint("没有选中商品", true); return; }

            try
            {
                Cursor = Cursors.Wait;
                // The body carries only the target category and the product ids.
                var body = new JObject { ["categoryId"] = catId, ["productIds"] = new JArray(ids) };
                var json = await ApiHelper.PostAsync("/api/mp-admin/shop/assign", body);
                var res = TryParse(json);
                if (!(res.Value<bool?>("success") ?? false))
                {
                    SetHint(res.Value<string>("error") ?? "加入团购失败", true);
                    return;
                }
                // The count shown is the number of ids sent, not a number returned by the server.
                SetHint("已加入团购 " + ids.Count + " 个商品", false);
                // Only items are reloaded; category counts stay as they were until the next
                // category load.
                await LoadItemsAsync();
                UpdateButtons();
            }
            catch (Exception ex)
            {
                SetHint("加入团购失败：" + ex.Message, true);
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// 把挑选的商品加入哪个团购类别。筛选里已选了类别就直接用；
        /// 一个类别都没有时当场弹窗新建一个；否则弹窗让你挑。
        /// </summary>
        private async Task<int> EnsurePickCategoryAsync()
        {
            var win = Window.GetWindow(this);
            var catId = 0;
            // A category already chosen in the filter is used at once. A non-numeric key parses to
            // 0 and falls through to the prompt paths.
            if (CboCategory.SelectedValue != null) int.TryParse(CboCategory.SelectedValue.ToString(), out catId);
            if (catId > 0) return catId;

            // With no categories loaded, the user is asked to create one instead of picking one.
            if (_cats == null || _cats.Count == 0)
            {
                var answers = PromptForm.Show(win, "先建一个团购类别",
                    "团购商品必须先归到一个团购类别（例如“蔬菜”“水果”）。\n现在填个名称，建好后会接着让你挑商品。",
                    new[] { new PromptForm.Field("团购类别名称", "") });
                // A null answer means the prompt was cancelled.
                if (answers == null) return 0;
                // Only the first answer is used. An empty array gives an empty title, which the
                // next line rejects.
                var title = (answers.Length != 0 ? answers[0] : "").Trim();
                if (title.Length == 0) { SetHint("团购类别名称不能为空，商品没地方放", true); return 0; }
                try
                {
                    Cursor = Cursors.Wait;
                    // A top-level, enabled category with sort order 99, matching the defaults
                    // OpenEditor gives new records.
                    var body = new JObject
                    {
                        ["module"] = _meta.Module,
                        ["operator"] = OperatorName,
                        ["title"] = title,
                        ["parentId"] = 0,
                        ["sortOrder"] = 99,
                        ["status"] = 1
                    };
                    var json = await ApiHelper.PostAsync("/api/mp-admin/category/save", body);
                    var res = TryParse(json);
                    if (!(res.Value<bool?>("success") ?? false))
                    {
                        SetHint(res.Value<string>("error") ?? "新建团购类别失败", true);
                        return 0;
                    }
                    // Categories are reloaded before the id is looked up, so the fallback search
                    // below sees the new row.
                    await LoadCatsAsync();
                    var created = res["data"] as JObject;
                    // The new id is taken from the response's `data` object when the server sends
                    // one.
                    catId = created != null ? MpAdminUtil.Int(created, "id") : 0;
                    if (catId <= 0)
                    {
                        // 后端没回传 data 时退回按名称去刷新后的列表里找
                        var hit = _cats?.FirstOrDefault(c => MpAdminUtil.Text(c, "title") == title);
                        catId = hit == null ? 0 : MpAdminUtil.Int(hit, "id");
                    }
                    if (catId <= 0) { SetHint("团购类别已提交但没拿到编号，请点「刷新」后再试", true); return 0; }
                    // Selecting the new category in the filter fires the combo handler. Once the
                    // control is ready, this reloads items for that category from page 1.
                    CboCategory.SelectedValue = catId.ToString(CultureInfo.InvariantCulture);
                    SetHint("已新建团购类别「" + title + "」，继续挑选商品", false);
                    return catId;
                }
                catch (Exception ex)
                {
                    SetHint("新建团购类别失败：" + ex.Message, true);
                    return 0;
                }
                finally
                {
                    Cursor = Cursors.Arrow;
                }
            }

            // Builds picker options from the loaded categories, skipping any whose id reads as
            // empty.
            var opts = new List<KeyValuePair<string, string>>();
            foreach (var c in _cats)
            {
                var id = MpAdminUtil.Text(c, "id");
                var t = MpAdminUtil.Text(c, "title");
                if (!string.IsNullOrEmpty(id))
                {
                    var parent = 0;
                    int.TryParse(MpAdminUtil.Text(c, "parentId"), out parent);
                    // Children get one fixed indent mark, whatever their depth. The grid uses full
                    // tree depth instead.
                    opts.Add(new KeyValuePair<string, string>(id, parent > 0 ? "　└ " + t : t));
                }
            }
            // Happens when every loaded category lacks an id.
            if (opts.Count == 0) { SetHint("团购类别列表为空，请点「刷新」后再试", true); return 0; }
            var dlg = new PickOneDialog("选择团购类别", "把挑选的商品加入哪个团购类别？", opts)
            {
                Owner = win
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return 0;

            var picked = 0;
            // A non-numeric or non-positive key counts as no choice.
            if (!int.TryParse(dlg.SelectedKey, out picked) || picked <= 0) return 0;
            // Like the creation path, this also changes the item filter to the chosen category.
            CboCategory.SelectedValue = dlg.SelectedKey;
            return picked;
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedRow();
            if (row == null) return;
            // The kind follows the visible tab, so the editor gets the field set and endpoint that
            // match the selected grid.
            var kind = OnItemsTab ? "items" : (OnVendorsTab ? "vendors" : "cats");
            OpenEditor(kind, row);
        }

        private static JObject TryParse(string json)
        {
            // Any parse failure becomes success false with a fixed error, so callers can always
            // read `success` and `error` from the result.
            try { return JObject.Parse(json); }
            catch { return new JObject { ["success"] = false, ["error"] = "服务端返回无法解析" }; }
        }

        private async void BtnToggle_Click(object sender, RoutedEventArgs e)
        {
            // Reads the selected row at click time; ToggleAsync does nothing when it is null.
            await ToggleAsync(SelectedRow());
        }

        private async Task ToggleAsync(JObject row)
        {
            if (row == null) return;
            // Group-buy items have no status flip. A hint points to the sold-out checkbox in the
            // editor instead.
            if (_meta.Module == "shop")
            {
                SetHint("团购商品没有上下架，售罄请在「编辑」里勾「手动标记售罄」", true);
                return;
            }
            // Status 1 becomes 0, and any other value, including a missing one, becomes 1.
            var status = MpAdminUtil.Int(row, "status") == 1 ? 0 : 1;
            try
            {
                Cursor = Cursors.Wait;
                var body = new JObject
                {
                    ["module"] = _meta.Module,
                    ["id"] = MpAdminUtil.Int(row, "id"),
                    ["status"] = status
                };
                // The status endpoint is the item one, so this is only meant for the items tab,
                // where the button is visible.
                var json = await ApiHelper.PostAsync("/api/mp-admin/item/status", body);
                var res = TryParse(json);
                if (!(res.Value<bool?>("success") ?? false))
                {
                    SetHint(res.Value<string>("error") ?? "操作失败", true);
                    return;
                }
                // Same 0/1 flip as UpdateButtons, with wording chosen by the audit flag.
                if (_meta.IsAudit)
                    SetHint(status == 1 ? "已通过审核" : "已退回待审", false);
                else
                    SetHint(status == 1 ? "已上架" : "已下架", false);
                // Reloads the current page so the grid row, and through UpdateButtons the toggle
                // caption, show the new status.
                await LoadItemsAsync();
                UpdateButtons();
            }
            catch (Exception ex)
            {
                SetHint("操作失败：" + ex.Message, true);
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedRow();
            if (row == null) return;
            // The kind is picked by tab, just as for editing.
            var kind = OnItemsTab ? "items" : (OnVendorsTab ? "vendors" : "cats");
            await RemoveAsync(kind, row);
        }

        private async Task RemoveAsync(string kind, JObject row)
        {
            // 团购商品走 assign 接口软删——只把它从团购里移出去，商品档案不动
            if (kind == "items" && _meta.Module == "shop")
            {
                // Group-buy items are taken out of the group-buy through the assign endpoint
                // instead of the item delete endpoint, after a confirmation.
                if (MessageBox.Show("确认删除该团购商品？\n删除后不再出现在团购里，零售商品档案不会被删除，之后可以再选进来。",
                        "确认", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                try
                {
                    // remove=true 表示从团购移出
                    var body = new JObject
                    {
                        ["categoryId"] = 0,
                        ["productIds"] = new JArray(MpAdminUtil.Int(row, "id")),
                        ["remove"] = true
                    };
                    // The same endpoint as adding, with category 0 and the remove flag, for the
                    // one product id of this row.
                    var json = await ApiHelper.PostAsync("/api/mp-admin/shop/assign", body);
                    var res = TryParse(json);
                    if (!(res.Value<bool?>("success") ?? false))
                    {
                        SetHint(res.Value<string>("error") ?? "移出失败", true);
                        return;
                    }
                    SetHint("已删除该团购商品（商品档案保留，之后可再选进来）", false);
                    // Only items reload on this path; categories and their counts are left as they
                    // are.
                    await LoadItemsAsync();
                    UpdateButtons();
                }
                catch (Exception ex)
                {
                    SetHint("删除失败：" + ex.Message, true);
                }
                return;
            }

            // The confirmation names the kind being deleted, using the module's labels.
            var label = kind == "items" ? _meta.ItemLabel : (kind == "cats" ? _meta.CatLabel : _meta.VendorLabel);
            if (MessageBox.Show("确认删除该" + label + "？", "确认", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK)
                return;
            try
            {
                // The kind picks the delete endpoint the same way OpenEditor picks the save
                // endpoint.
                var path = kind == "items" ? "/api/mp-admin/item/delete"
                    : kind == "cats" ? "/api/mp-admin/category/delete" : "/api/mp-admin/vendor/delete";
                var body = new JObject
                {
                    ["module"] = _meta.Module,
                    ["id"] = MpAdminUtil.Int(row, "id")
                };
                // Sends only module and id; the server decides what else a delete touches.
                var json = await ApiHelper.PostAsync(path, body);
                var res = TryParse(json);
                if (!(res.Value<bool?>("success") ?? false))
                {
                    SetHint(res.Value<string>("error") ?? "删除失败", true);
                    return;
                }
                SetHint(res.Value<string>("error") ?? "已删除", false);
                // Categories and vendors reload after any delete. Removing a category can also
                // send the item filter back to "all" through LoadCatsAsync.
                await LoadCatsAsync();
                await LoadVendorsAsync();
                if (kind == "items") await LoadItemsAsync();
                UpdateButtons();
            }
            catch (Exception ex)
            {
                SetHint("删除失败：" + ex.Message, true);
            }
        }

        private async void BtnUp_Click(object sender, RoutedEventArgs e)
        {
            // -1 moves the category up; BtnDown_Click sends +1. Both are only shown on the
            // categories tab.
            await MoveCatAsync(SelectedRow(), -1);
        }

        private async void BtnDown_Click(object sender, RoutedEventArgs e)
        {
            await MoveCatAsync(SelectedRow(), 1);
        }

        private async Task MoveCatAsync(JObject row, int dir)
        {
            if (row == null) return;
            try
            {
                // Sends only the direction; the server works out the new order.
                var body = new JObject
                {
                    ["module"] = _meta.Module,
                    ["id"] = MpAdminUtil.Int(row, "id"),
                    ["dir"] = dir
                };
                var json = await ApiHelper.PostAsync("/api/mp-admin/category/move", body);
                var res = TryParse(json);
                if (!(res.Value<bool?>("success") ?? false))
                {
                    SetHint(res.Value<string>("error") ?? "排序失败", true);
                    return;
                }
                // Only categories reload, which brings the tree and sort column in line with the
                // server's new order.
                await LoadCatsAsync();
                UpdateButtons();
            }
            catch (Exception ex)
            {
                SetHint("排序失败：" + ex.Message, true);
            }
        }

        private void SetHint(string text, bool isError)
        {
            // A null message clears the hint.
            LblHint.Text = text ?? "";
            // Errors get a fixed red brush as a local value. Non-errors go back to the theme
            // resource, which replaces that local brush so later theme changes apply.
            if (isError)
                LblHint.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#b91c1c"));
            else
                LblHint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        }

        // ====== 工具条 ======

        private async void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            // A full reload starts items on page 1 and refreshes all three lists in the usual
            // order.
            _page = 1;
            await ReloadAllAsync();
        }

        private async void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            // Applies the current filters from page 1.
            _page = 1;
            await LoadItemsAsync();
        }

        private async void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter starts a search; other keys just edit the text.
            if (e.Key != Key.Return) return;
            _page = 1;
            await LoadItemsAsync();
        }

        private async void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On the group-buy items tab, adding picks existing products instead of opening a
                // blank editor.
                if (OnItemsTab && _meta.Module == "shop")
                {
                    await PickShopProductsAsync();
                    return;
                }
                // Opening the editor with a null row makes it a new record with defaults.
                var kind = OnItemsTab ? "items" : (OnVendorsTab ? "vendors" : "cats");
                OpenEditor(kind, null);
            }
            catch (Exception ex)
            {
                // 留一份落到 data/ui_error.log，免得只剩一句 toast 查起来抓瞎。
                try
                {
                    // Writes to a data folder under the application base directory, creating it
                    // first if needed.
                    var dir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data");
                    Directory.CreateDirectory(dir);
                    var log = Path.Combine(dir, "ui_error.log");
                    // Appends a timestamp and the full exception text in UTF-8. The label is the
                    // same whichever path threw.
                    File.AppendAllText(log,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  团购挑选商品失败\r\n" + ex + "\r\n\r\n",
                        System.Text.Encoding.UTF8);
                }
                catch { }
                // Logging failures are swallowed above, so this message box is still shown.
                Views.ModernMessageBox.Show("打开失败：" + ex.Message, "错误",
                    Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        // ====== 选行 ======

        private void GridItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click edits the row of the grid that was clicked, without checking the tab.
            if (GridItems.SelectedItem is MpRow row) OpenEditor("items", row.Data);
        }

        private void GridCats_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a category opens the category editor with that row.
            if (GridCats.SelectedItem is MpRow row) OpenEditor("cats", row.Data);
        }

        private void GridVendors_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a vendor opens the vendor editor with that row.
            if (GridVendors.SelectedItem is MpRow row) OpenEditor("vendors", row.Data);
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tab changes that happen before the first load finishes, or with no module
            // definition, are ignored.
            if (!_ready || _meta == null) return;
            // Switching tabs changes which row and which buttons apply.
            UpdateButtons();
        }

        // ====== 分页 ======

        private async void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // Stops at page 1, even if the button is somehow still enabled.
            if (_page <= 1) return;
            // The page is changed before loading; LoadItemsAsync reads `_page` for the request.
            _page--;
            await LoadItemsAsync();
        }

        private async void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // There is no upper check here. The button is disabled on the last page, and
            // LoadItemsAsync pulls an out-of-range page back.
            _page++;
            // Loads the next page with the same filters as the previous one.
            await LoadItemsAsync();
        }

        // 主题切换回调；颜色都走 DynamicResource，这里无需处理。
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
