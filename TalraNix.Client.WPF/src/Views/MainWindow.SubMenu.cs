/*
 * Builds the second-level navigation page for one top-level section key and shows it in
 * ContentArea. For the matching key, ShowSubMenu fills one card list per group. A card is added
 * only when IsMenuVisible passes for its key, or in a few places for a broader key. Each non-empty
 * list becomes a group through CreateSubMenuGroup on a panel from CreateNavGroupPanel, and
 * WrapNavScroll wraps that panel before it goes into ContentArea. Several sections take their
 * document cards from DocumentCatalog.ByFamily instead of fixed lists. After any branch, every tab
 * in _tabs is restyled with false, _activeTab is cleared and TitleText is set from the key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalraNix.Client.WPF;
using TalraNix.Client.WPF.Controls;

namespace TalraNix.Client.WPF.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// navKey picks one branch by exact, case-sensitive string equality. A key that matches no
        /// branch builds nothing. It still runs the tab reset and title step, so ContentArea stays
        /// empty and the raw key becomes the title. In every branch the last argument to
        /// CreateSubMenuCard is that branch's own navKey, so a card carries the section it was
        /// built under.
        /// </summary>
        private void ShowSubMenu(string navKey)
        {
            // Clearing runs before the branch is chosen, so repeated calls replace the previous
            // page instead of stacking panels. An unknown key also leaves the area empty.
            ContentArea.Children.Clear();
            // Every section hides DataSourceBar, and nothing in this method makes it visible
            // again.
            DataSourceBar.Visibility = Visibility.Collapsed;

            // Groups appear in the order they are added to rg: 流水, 汇总, 交班, 参考, 设置, 收银界面, 外设配置.
            // Cards inside a group keep the order of their Add calls.
            if (navKey == "retail")
            {
                // Grouped + visibility-filtered + scroll-wrapped nav (see CreateNavGroupPanel).
                var rg = CreateNavGroupPanel();

                // The pattern used throughout works like this. Each card is added only if
                // IsMenuVisible passes for its key, and the group is created only when the list is
                // non-empty. A user with none of the three keys therefore sees no 流水 header at
                // all, rather than an empty group.
                var retailSales = new List<Border>();
                if (IsMenuVisible("retail_orders")) retailSales.Add(CreateSubMenuCard("零售主表", "单据", "#10B981", "retail_orders", "retail"));
                if (IsMenuVisible("retail_detail")) retailSales.Add(CreateSubMenuCard("零售明细表", "商品", "#F59E0B", "retail_detail", "retail"));
                if (IsMenuVisible("retail_return")) retailSales.Add(CreateSubMenuCard("退货流水", "退货", "#EF4444", "retail_return", "retail"));
                // The optional third argument to CreateSubMenuGroup is a caption string. Groups
                // called without it, such as 汇总 below, pass only the title and cards.
                if (retailSales.Count > 0) rg.Children.Add(CreateSubMenuGroup("流水", retailSales, "支付失败流水针对扫码付款"));

                // Each report card opens its own key. All three are independent, so any subset
                // from zero to three cards can appear.
                var retailReport = new List<Border>();
                if (IsMenuVisible("retail_report")) retailReport.Add(CreateSubMenuCard("按商品", "商品", "#3B82F6", "retail_report", "retail"));
                if (IsMenuVisible("retail_cashier_report")) retailReport.Add(CreateSubMenuCard("按收银员", "收银员", "#8B5CF6", "retail_cashier_report", "retail"));
                if (IsMenuVisible("retail_payment_report")) retailReport.Add(CreateSubMenuCard("按付款方式", "付款", "#EC4899", "retail_payment_report", "retail"));
                if (retailReport.Count > 0) rg.Children.Add(CreateSubMenuGroup("汇总", retailReport));

                // Shift cards are grouped under 交班 but still pass "retail" as their parent
                // section.
                var shiftCards = new List<Border>();
                if (IsMenuVisible("shift_detail")) shiftCards.Add(CreateSubMenuCard("交班明细", "明细", "#F59E0B", "shift_detail", "retail"));
                if (IsMenuVisible("shift_summary")) shiftCards.Add(CreateSubMenuCard("交班汇总", "汇总", "#8B5CF6", "shift_summary", "retail"));
                if (shiftCards.Count > 0) rg.Children.Add(CreateSubMenuGroup("交班", shiftCards));

                // The same gross_profit_detail and gross_profit_summary keys are built again in
                // the report branch, there with "report" as the parent argument. Which section a
                // card was opened from is carried by that last argument, not by the key.
                var grossCards = new List<Border>();
                if (IsMenuVisible("gross_profit_detail")) grossCards.Add(CreateSubMenuCard("参考明细", "明细", "#10B981", "gross_profit_detail", "retail"));
                if (IsMenuVisible("gross_profit_summary")) grossCards.Add(CreateSubMenuCard("参考汇总", "汇总", "#3B82F6", "gross_profit_summary", "retail"));
                if (grossCards.Count > 0) rg.Children.Add(CreateSubMenuGroup("参考", grossCards));

                // The settings group can hold up to five cards. It shares its caption text with
                // the 收银界面 and 外设配置 groups below.
                var retailSetting = new List<Border>();
                if (IsMenuVisible("payment_methods")) retailSetting.Add(CreateSubMenuCard("付款方式", "付款", "#6366F1", "payment_methods", "retail"));
                if (IsMenuVisible("yeepay_config")) retailSetting.Add(CreateSubMenuCard("易宝支付", "易宝", "#0EA5E9", "yeepay_config", "retail"));
                if (IsMenuVisible("scanpay_config")) retailSetting.Add(CreateSubMenuCard("扫码支付", "扫码", "#14B8A6", "scanpay_config", "retail"));
                if (IsMenuVisible("ai_scale")) retailSetting.Add(CreateSubMenuCard("AI视觉秤", "引擎", "#8B5CF6", "ai_scale", "retail"));
                if (IsMenuVisible("retail_settings")) retailSetting.Add(CreateSubMenuCard("零售设置", "零售", "#0EA5E9", "retail_settings", "retail"));
                if (retailSetting.Count > 0) rg.Children.Add(CreateSubMenuGroup("设置", retailSetting, "生效范围见各页顶部标注"));

                // The cashier screen cards each need their own key; no umbrella key widens this
                // group.
                var cashierCards = new List<Border>();
                if (IsMenuVisible("cashier_display")) cashierCards.Add(CreateSubMenuCard("商品显示", "显示", "#3B82F6", "cashier_display", "retail"));
                if (IsMenuVisible("cashier_device")) cashierCards.Add(CreateSubMenuCard("收银设备", "设备", "#6366F1", "cashier_device", "retail"));
                if (IsMenuVisible("cashier_search")) cashierCards.Add(CreateSubMenuCard("检索设置", "检索", "#10B981", "cashier_search", "retail"));
                if (IsMenuVisible("cashier_member")) cashierCards.Add(CreateSubMenuCard("会员设置", "会员", "#F59E0B", "cashier_member", "retail"));
                if (IsMenuVisible("cashier_cart")) cashierCards.Add(CreateSubMenuCard("购物车设置", "购物车", "#EC4899", "cashier_cart", "retail"));
                if (cashierCards.Count > 0) rg.Children.Add(CreateSubMenuGroup("收银界面", cashierCards, "生效范围见各页顶部标注"));

                // Access to "外设配置" as a whole also shows the printer, scale and cash drawer cards.
                var peripheralAccess = IsMenuVisible("peripheral_config");
                // peripheralAccess is read once and reused for three cards. 小票格式 and 条码秤 still
                // need their own keys. Example: a user with only peripheral_config visible gets
                // three cards in this order: 小票打印机, 计价秤, 钱箱. A user with only receipt_config gets
                // just 小票格式.
                var deviceCards = new List<Border>();
                if (peripheralAccess || IsMenuVisible("receipt_printer")) deviceCards.Add(CreateSubMenuCard("小票打印机", "打印", "#EF4444", "receipt_printer", "retail"));
                if (IsMenuVisible("receipt_config")) deviceCards.Add(CreateSubMenuCard("小票格式", "格式", "#F59E0B", "receipt_config", "retail"));
                if (peripheralAccess || IsMenuVisible("scale_config")) deviceCards.Add(CreateSubMenuCard("计价秤", "计价", "#10B981", "scale_config", "retail"));
                if (IsMenuVisible("weigh_config")) deviceCards.Add(CreateSubMenuCard("条码秤", "条码", "#3B82F6", "weigh_config", "retail"));
                if (peripheralAccess || IsMenuVisible("cash_drawer")) deviceCards.Add(CreateSubMenuCard("钱箱", "钱箱", "#8B5CF6", "cash_drawer", "retail"));
                if (deviceCards.Count > 0) rg.Children.Add(CreateSubMenuGroup("外设配置", deviceCards, "生效范围见各页顶部标注"));

                // The panel is wrapped and added even when no group was added to it, so a user
                // with no retail keys gets an empty scroll area rather than nothing.
                ContentArea.Children.Add(WrapNavScroll(rg));
            }
            else if (navKey == "mp_ops") // 小程序 (store mini-program)
            {
                // Grouped per service module (团购 / 票务 / 家政 / 回收 / 洗衣 / 二手 / 积分商城) + 设置;
                // cards show only for permitted sub-pages (IsMenuVisible).
                var mo = CreateNavGroupPanel();

                // Group order for this section is 团购, 票务/充值, 家政, 回收, 洗衣, 二手与专区, 积分商城, 设置. Every
                // card passes "mp_ops" as its parent.
                var shopCards = new List<Border>();
                if (IsMenuVisible("mp_shop_products")) shopCards.Add(CreateSubMenuCard("团购商品", "商品", "#0EA5E9", "mp_shop_products", "mp_ops"));
                if (IsMenuVisible("shop_orders")) shopCards.Add(CreateSubMenuCard("团购订单", "订单", "#3B82F6", "shop_orders", "mp_ops"));
                if (IsMenuVisible("shop_settings")) shopCards.Add(CreateSubMenuCard("团购设置", "设置", "#8B5CF6", "shop_settings", "mp_ops"));
                if (IsMenuVisible("shop_order_payment")) shopCards.Add(CreateSubMenuCard("团购支付明细", "支付", "#14B8A6", "shop_order_payment", "mp_ops"));
                if (shopCards.Count > 0) mo.Children.Add(CreateSubMenuGroup("团购", shopCards, "团购商品 / 订单 / 设置 / 支付"));

                // As in every group here, the caption passed to CreateSubMenuGroup is fixed text.
                // It does not shrink when some of the listed cards are hidden.
                var ticketCards = new List<Border>();
                if (IsMenuVisible("mp_ticket_products")) ticketCards.Add(CreateSubMenuCard("票务商品", "商品", "#8B5CF6", "mp_ticket_products", "mp_ops"));
                if (IsMenuVisible("ticket_orders")) ticketCards.Add(CreateSubMenuCard("票务订单", "订单", "#A855F7", "ticket_orders", "mp_ops"));
                if (IsMenuVisible("ticket_settings")) ticketCards.Add(CreateSubMenuCard("票务设置", "设置", "#9333EA", "ticket_settings", "mp_ops"));
                if (ticketCards.Count > 0) mo.Children.Add(CreateSubMenuGroup("票务/充值", ticketCards, "票务商品 / 订单 / 设置"));

                // This group has at most two cards, and each needs its own key.
                var jzCards = new List<Border>();
                if (IsMenuVisible("mp_jzbj_services")) jzCards.Add(CreateSubMenuCard("家政服务", "服务", "#10B981", "mp_jzbj_services", "mp_ops"));
                if (IsMenuVisible("mp_jzbj_orders")) jzCards.Add(CreateSubMenuCard("家政订单", "订单", "#059669", "mp_jzbj_orders", "mp_ops"));
                if (jzCards.Count > 0) mo.Children.Add(CreateSubMenuGroup("家政", jzCards, "家政服务与派单"));

                var recycleCards = new List<Border>();
                if (IsMenuVisible("mp_recycle_categories")) recycleCards.Add(CreateSubMenuCard("回收品类", "品类", "#F59E0B", "mp_recycle_categories", "mp_ops"));
                if (IsMenuVisible("mp_recycle_orders")) recycleCards.Add(CreateSubMenuCard("回收订单", "订单", "#D97706", "mp_recycle_orders", "mp_ops"));
                if (recycleCards.Count > 0) mo.Children.Add(CreateSubMenuGroup("回收", recycleCards, "回收品类与上门单"));

                var laundryCards = new List<Border>();
                if (IsMenuVisible("mp_laundry_services")) laundryCards.Add(CreateSubMenuCard("洗衣价目", "价目", "#14B8A6", "mp_laundry_services", "mp_ops"));
                if (IsMenuVisible("mp_laundry_orders")) laundryCards.Add(CreateSubMenuCard("洗衣订单", "订单", "#0D9488", "mp_laundry_orders", "mp_ops"));
                if (laundryCards.Count > 0) mo.Children.Add(CreateSubMenuGroup("洗衣", laundryCards, "洗衣价目与取送单"));

                var otherSvcCards = new List<Border>();
                if (IsMenuVisible("mp_secondhand_posts")) otherSvcCards.Add(CreateSubMenuCard("二手集市", "二手", "#EC4899", "mp_secondhand_posts", "mp_ops"));
                if (IsMenuVisible("mp_zones")) otherSvcCards.Add(CreateSubMenuCard("业务专区", "专区", "#6366F1", "mp_zones", "mp_ops"));
                if (otherSvcCards.Count > 0) mo.Children.Add(CreateSubMenuGroup("二手与专区", otherSvcCards, "二手集市 / 团购爆品 / 积分商城"));

                // The four point-mall cards are independent, and their order here is their display
                // order.
                var pointMallCards = new List<Border>();
                if (IsMenuVisible("mp_point_mall_settings")) pointMallCards.Add(CreateSubMenuCard("积分商城设置", "设置", "#F59E0B", "mp_point_mall_settings", "mp_ops"));
                if (IsMenuVisible("mp_point_mall_products")) pointMallCards.Add(CreateSubMenuCard("积分商品", "商品", "#F97316", "mp_point_mall_products", "mp_ops"));
                if (IsMenuVisible("mp_point_mall_categories")) pointMallCards.Add(CreateSubMenuCard("积分类别", "类别", "#D97706", "mp_point_mall_categories", "mp_ops"));
                if (IsMenuVisible("mp_point_mall_orders")) pointMallCards.Add(CreateSubMenuCard("积分订单", "订单", "#B45309", "mp_point_mall_orders", "mp_ops"));
                if (pointMallCards.Count > 0) mo.Children.Add(CreateSubMenuGroup("积分商城", pointMallCards, "开关与兑换时间段 / 兑换商品与积分 / 类别 / 兑换订单"));

                // mp_ops_dashboard sits in the 设置 group, after the two settings cards.
                var mpSetCards = new List<Border>();
                if (IsMenuVisible("miniprogram_settings")) mpSetCards.Add(CreateSubMenuCard("小程序设置", "设置", "#14B8A6", "miniprogram_settings", "mp_ops"));
                if (IsMenuVisible("mp_member_settings")) mpSetCards.Add(CreateSubMenuCard("小程序会员设置", "会员", "#F59E0B", "mp_member_settings", "mp_ops"));
                if (IsMenuVisible("mp_ops_dashboard")) mpSetCards.Add(CreateSubMenuCard("运营概览", "概览", "#0EA5E9", "mp_ops_dashboard", "mp_ops"));
                if (mpSetCards.Count > 0) mo.Children.Add(CreateSubMenuGroup("设置", mpSetCards, "小程序参数 / 店铺资料 / 会员入会"));

                // Same ending as the retail branch: the panel is wrapped and added whether or not
                // any group was created.
                ContentArea.Children.Add(WrapNavScroll(mo));
            }
            else if (navKey == "archive")
            {
                // This branch builds all four card lists before creating the panel. Display order
                // is fixed by the Children.Add calls on groupPanel below, not by the order the
                // lists are built.
                var productCards = new List<Border>();
                if (IsMenuVisible("category")) productCards.Add(CreateSubMenuCard("商品类别", "类别", "#8B5CF6", "category", "archive"));
                if (IsMenuVisible("brand")) productCards.Add(CreateSubMenuCard("品牌管理", "品牌", "#F59E0B", "brand", "archive"));
                if (IsMenuVisible("product")) productCards.Add(CreateSubMenuCard("商品档案", "商品", "#3B82F6", "product", "archive"));
                if (IsMenuVisible("product_spec_group")) productCards.Add(CreateSubMenuCard("规格组", "规格", "#D33682", "product_spec_group", "archive"));
                if (IsMenuVisible("product_settings")) productCards.Add(CreateSubMenuCard("商品设置", "设置", "#0EA5E9", "product_settings", "archive"));
                if (IsMenuVisible("sku_manage")) productCards.Add(CreateSubMenuCard("SKU管理", "SKU", "#14B8A6", "sku_manage", "archive"));
                if (IsMenuVisible("product_combo")) productCards.Add(CreateSubMenuCard("组合商品", "套餐", "#F97316", "product_combo", "archive"));

                // Supplier category comes before supplier, so the category card leads this group.
                var supplierCards = new List<Border>();
                if (IsMenuVisible("supplier_category")) supplierCards.Add(CreateSubMenuCard("供应商类别", "供类", "#14B8A6", "supplier_category", "archive"));
                if (IsMenuVisible("supplier")) supplierCards.Add(CreateSubMenuCard("供应商档案", "供应商", "#10B981", "supplier", "archive"));

                var wholesaleCards = new List<Border>();
                if (IsMenuVisible("wholesale_category")) wholesaleCards.Add(CreateSubMenuCard("客户类别", "客类", "#F97316", "wholesale_category", "archive"));
                if (IsMenuVisible("wholesale_customer")) wholesaleCards.Add(CreateSubMenuCard("客户档案", "客户", "#EA580C", "wholesale_customer", "archive"));

                // A one-card list. Its group exists only when data_import is visible.
                var importCards = new List<Border>();
                if (IsMenuVisible("data_import")) importCards.Add(CreateSubMenuCard("数据导入", "导入", "#F59E0B", "data_import", "archive"));

                // Order on screen: 商品, 供应商, 客户, 数据导入. Each group is skipped when its list is
                // empty.
                var groupPanel = CreateNavGroupPanel();
                if (productCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("商品", productCards));
                if (supplierCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("供应商", supplierCards));
                if (wholesaleCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("客户", wholesaleCards));
                if (importCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("数据导入", importCards));

                ContentArea.Children.Add(WrapNavScroll(groupPanel));
            }
            else if (navKey == "member")
            {
                // Like archive, the member branch fills the lists first and attaches them to
                // groupPanel afterwards.
                var memberCards = new List<Border>();
                if (IsMenuVisible("member_category")) memberCards.Add(CreateSubMenuCard("会员类别", "会类", "#6366F1", "member_category", "member"));
                if (IsMenuVisible("member")) memberCards.Add(CreateSubMenuCard("会员档案", "会员", "#0EA5E9", "member", "member"));

                var pointRuleCards = new List<Border>();
                if (IsMenuVisible("point_rule_settings")) pointRuleCards.Add(CreateSubMenuCard("积分设置", "设置", "#7C3AED", "point_rule_settings", "member"));
                if (IsMenuVisible("product_point_matrix")) pointRuleCards.Add(CreateSubMenuCard("积分矩阵", "矩阵", "#DB2777", "product_point_matrix", "member"));
                if (IsMenuVisible("point_matrix_log")) pointRuleCards.Add(CreateSubMenuCard("积分规则流水", "流水", "#BE185D", "point_matrix_log", "member"));

                // Point adjustment, balance adjustment and recharge rule share one group even
                // though the first concerns points and the other two balance.
                var pointBalanceCards = new List<Border>();
                if (IsMenuVisible("points_adjustment")) pointBalanceCards.Add(CreateSubMenuCard("积分调整单", "积分", "#EC4899", "points_adjustment", "member"));
                if (IsMenuVisible("balance_adjustment")) pointBalanceCards.Add(CreateSubMenuCard("充值/调整单", "充值", "#F59E0B", "balance_adjustment", "member"));
                if (IsMenuVisible("member_recharge_rule")) pointBalanceCards.Add(CreateSubMenuCard("充值规则", "规则", "#14B8A6", "member_recharge_rule", "member"));

                // The member query group can hold up to six cards, one per key.
                var memberQueryCards = new List<Border>();
                if (IsMenuVisible("member_consumption_flow")) memberQueryCards.Add(CreateSubMenuCard("会员消费流水", "流水", "#10B981", "member_consumption_flow", "member"));
                if (IsMenuVisible("member_consumption_detail")) memberQueryCards.Add(CreateSubMenuCard("会员消费明细", "明细", "#3B82F6", "member_consumption_detail", "member"));
                if (IsMenuVisible("member_points_log")) memberQueryCards.Add(CreateSubMenuCard("积分流水", "积分", "#EC4899", "member_points_log", "member"));
                if (IsMenuVisible("member_balance_log")) memberQueryCards.Add(CreateSubMenuCard("余额流水", "余额", "#F59E0B", "member_balance_log", "member"));
                if (IsMenuVisible("member_bill")) memberQueryCards.Add(CreateSubMenuCard("会员挂账单", "挂账", "#0EA5E9", "member_bill", "member"));
                if (IsMenuVisible("member_login")) memberQueryCards.Add(CreateSubMenuCard("会员登录台", "登录", "#6366F1", "member_login", "member"));

                // 专项余额 (special balance): 设置 / 调整单 / 流水.
                var specialBalanceCards = new List<Border>();
                if (IsMenuVisible("special_balance_settings")) specialBalanceCards.Add(CreateSubMenuCard("余额设置", "设置", "#0D9488", "special_balance_settings", "member"));
                if (IsMenuVisible("special_balance_adjustment")) specialBalanceCards.Add(CreateSubMenuCard("专项余额调整单", "调整", "#0D9488", "special_balance_adjustment", "member"));
                if (IsMenuVisible("special_balance_log")) specialBalanceCards.Add(CreateSubMenuCard("专项余额流水", "流水", "#0D9488", "special_balance_log", "member"));

                // Five groups are attached here in a fixed order. The 收银台设置 group is built and
                // attached after them, so it always comes last.
                var groupPanel = CreateNavGroupPanel();
                if (memberCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("档案", memberCards));
                if (pointRuleCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("积分规则", pointRuleCards));
                if (pointBalanceCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("积分余额", pointBalanceCards));
                if (memberQueryCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("会员查询", memberQueryCards));
                if (specialBalanceCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("专项余额", specialBalanceCards));

                // This list is filled after the other groups are already on the panel. Its Add on
                // groupPanel therefore puts it at the end regardless of which other groups exist.
                var cTopupCards = new List<Border>();
                if (IsMenuVisible("cashier_topup")) cTopupCards.Add(CreateSubMenuCard("充值设置", "充值", "#10B981", "cashier_topup", "member"));
                if (IsMenuVisible("recharge_receipt_config")) cTopupCards.Add(CreateSubMenuCard("充值小票设置", "小票", "#0EA5E9", "recharge_receipt_config", "member"));
                if (cTopupCards.Count > 0) groupPanel.Children.Add(CreateSubMenuGroup("收银台设置", cTopupCards, "账号 > 门店 > 全店 就近生效"));

                ContentArea.Children.Add(WrapNavScroll(groupPanel));
            }
            else if (navKey == "management")
            {
                // Management has three groups: 账号与权限, 设置与配置, 数据维护.
                var mgmt = CreateNavGroupPanel();

                var mgmtAccount = new List<Border>();
                if (IsMenuVisible("account")) mgmtAccount.Add(CreateSubMenuCard("账号管理", "账号", "#10B981", "account", "management"));
                if (IsMenuVisible("menu_permission")) mgmtAccount.Add(CreateSubMenuCard("权限管理", "权限", "#8B5CF6", "menu_permission", "management"));
                if (mgmtAccount.Count > 0) mgmt.Children.Add(CreateSubMenuGroup("账号与权限", mgmtAccount));

                // 设置与配置 holds up to eight cards, each gated by its own key.
                var mgmtSetting = new List<Border>();
                if (IsMenuVisible("system_setting")) mgmtSetting.Add(CreateSubMenuCard("系统设置", "设置", "#6366F1", "system_setting", "management"));
                if (IsMenuVisible("system_info")) mgmtSetting.Add(CreateSubMenuCard("系统信息", "信息", "#0EA5E9", "system_info", "management"));
                if (IsMenuVisible("cloud_status")) mgmtSetting.Add(CreateSubMenuCard("云服务状态", "云", "#14B8A6", "cloud_status", "management"));
                if (IsMenuVisible("document_setting")) mgmtSetting.Add(CreateSubMenuCard("保存设置", "保存", "#B58900", "document_setting", "management"));
                if (IsMenuVisible("doc_search_setting")) mgmtSetting.Add(CreateSubMenuCard("检索设置", "检索", "#0EA5E9", "doc_search_setting", "management"));
                if (IsMenuVisible("doc_font_setting")) mgmtSetting.Add(CreateSubMenuCard("字体设置", "字体", "#8B5CF6", "doc_font_setting", "management"));
                if (IsMenuVisible("express_config")) mgmtSetting.Add(CreateSubMenuCard("快递设置", "快递", "#F97316", "express_config", "management"));
                if (IsMenuVisible("access_control")) mgmtSetting.Add(CreateSubMenuCard("门禁管理", "门禁", "#14B8A6", "access_control", "management"));
                if (mgmtSetting.Count > 0) mgmt.Children.Add(CreateSubMenuGroup("设置与配置", mgmtSetting));

                // Backup/restore/reset database + retail data purge.
                var mgmtData = new List<Border>();
                // The data-maintenance card needs data_maintenance itself.
                if (IsMenuVisible("data_maintenance")) mgmtData.Add(CreateSubMenuCard("数据维护", "数据", "#F59E0B", "data_maintenance", "management"));
                // The deletion card opens retail_data_cleanup and is shown when either key is
                // visible. Example: data_maintenance alone gives both cards. retail_data_cleanup
                // alone gives only 零售数据删除, still under the 数据维护 group title.
                if (IsMenuVisible("data_maintenance") || IsMenuVisible("retail_data_cleanup")) mgmtData.Add(CreateSubMenuCard("零售数据删除", "零售", "#DC322F", "retail_data_cleanup", "management"));
                if (mgmtData.Count > 0) mgmt.Children.Add(CreateSubMenuGroup("数据维护", mgmtData));

                ContentArea.Children.Add(WrapNavScroll(mgmt));
            }
            else if (navKey == "chain")
            {
                // The chain section mixes fixed cards with catalog-driven ones. Groups appear as
                // 门店, 补货, 配送调拨, 资金单据.
                var chainGroup = CreateNavGroupPanel();

                var chainStore = new List<Border>();
                if (IsMenuVisible("store")) chainStore.Add(CreateSubMenuCard("门店管理", "门店", "#3B82F6", "store", "chain"));
                if (IsMenuVisible("commission")) chainStore.Add(CreateSubMenuCard("门店提成", "提成", "#F59E0B", "commission", "chain"));
                if (chainStore.Count > 0) chainGroup.Children.Add(CreateSubMenuGroup("门店", chainStore));

                // ToList takes the ChainNormal family once. The two Where filters below both run
                // over this same list instead of calling ByFamily again.
                var chainNormalDocs = DocumentCatalog.ByFamily(DocumentCatalog.Family.ChainNormal).ToList();
                var replenishCards = new List<Border>();
                // Only the two replenish keys pass this filter, and they keep their catalog order.
                // Label, short label and color come from the catalog entry rather than being
                // written here.
                foreach (var def in chainNormalDocs.Where(x => x.Key == "replenish_order" || x.Key == "replenish_return"))
                {
                    if (IsMenuVisible(def.Key)) replenishCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "chain"));
                }
                // The two fixed summary cards are appended after any catalog replenish cards, so
                // they always come last in the 补货 group.
                if (IsMenuVisible("replenish_summary")) replenishCards.Add(CreateSubMenuCard("补货汇总", "补货汇总", "#0EA5E9", "replenish_summary", "chain"));
                if (IsMenuVisible("pick_summary")) replenishCards.Add(CreateSubMenuCard("拣货汇总", "拣货汇总", "#F59E0B", "pick_summary", "chain"));
                if (replenishCards.Count > 0) chainGroup.Children.Add(CreateSubMenuGroup("补货", replenishCards));

                var distCards = new List<Border>();
                // This filter is the exact complement of the one above, so each visible
                // ChainNormal entry lands in exactly one of the 补货 and 配送调拨 groups.
                foreach (var def in chainNormalDocs.Where(x => x.Key != "replenish_order" && x.Key != "replenish_return"))
                {
                    if (IsMenuVisible(def.Key)) distCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "chain"));
                }
                if (distCards.Count > 0) chainGroup.Children.Add(CreateSubMenuGroup("配送调拨", distCards));

                // Every ChainFund entry is offered. Visibility is still checked per entry key, so
                // the group can end up empty and be skipped.
                var chainFundDocs = DocumentCatalog.ByFamily(DocumentCatalog.Family.ChainFund).ToList();
                var chainFundCards = new List<Border>();
                foreach (var def in chainFundDocs)
                {
                    if (IsMenuVisible(def.Key)) chainFundCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "chain"));
                }
                if (chainFundCards.Count > 0) chainGroup.Children.Add(CreateSubMenuGroup("资金单据", chainFundCards));

                ContentArea.Children.Add(WrapNavScroll(chainGroup));
            }
            else if (navKey == "document")
            {
                // The document section has at most two groups, 单据 and 资金单据.
                var docGroup = CreateNavGroupPanel();

                // DocumentNormal entries appear in catalog order, each gated by its own key.
                var normalDocs = DocumentCatalog.ByFamily(DocumentCatalog.Family.DocumentNormal).ToList();
                var docCards = new List<Border>();
                foreach (var def in normalDocs)
                {
                    if (IsMenuVisible(def.Key)) docCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "document"));
                }
                // batch_stocktake is not a catalog entry here. It is appended after all catalog
                // documents in the same 单据 group.
                if (IsMenuVisible("batch_stocktake")) docCards.Add(CreateSubMenuCard("批量盘点", "批量盘点", "#10B981", "batch_stocktake", "document"));
                if (docCards.Count > 0) docGroup.Children.Add(CreateSubMenuGroup("单据", docCards));

                var fundDocs = DocumentCatalog.ByFamily(DocumentCatalog.Family.DocumentFund).ToList();
                var fundCards = new List<Border>();
                // Same per-entry visibility check as above, written on one line, for the
                // DocumentFund family.
                foreach (var def in fundDocs) { if (IsMenuVisible(def.Key)) fundCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "document")); }
                if (fundCards.Count > 0) docGroup.Children.Add(CreateSubMenuGroup("资金单据", fundCards));

                ContentArea.Children.Add(WrapNavScroll(docGroup));
            }
            else if (navKey == "price")
            {
                // 价格: 调价单 / 历史 / 当前价格查询.
                var priceCards = new List<Border>();
                // The price section has a single group. Its three cards need their own keys and
                // appear in this order.
                if (IsMenuVisible("price_adjustment")) priceCards.Add(CreateSubMenuCard("调价单", "调价", "#8B5CF6", "price_adjustment", "price"));
                if (IsMenuVisible("price_history")) priceCards.Add(CreateSubMenuCard("调价历史", "历史", "#6366F1", "price_history", "price"));
                if (IsMenuVisible("current_price")) priceCards.Add(CreateSubMenuCard("当前价格查询", "价格", "#0EA5E9", "current_price", "price"));
                // The panel is created after the cards. Only the Children.Add order matters for
                // display.
                var priceGroup = CreateNavGroupPanel();
                if (priceCards.Count > 0) priceGroup.Children.Add(CreateSubMenuGroup("价格", priceCards));
                ContentArea.Children.Add(WrapNavScroll(priceGroup));
            }
            else if (navKey == "tools")
            {
                // The tools section offers one card, scale_upload. Without that key the page is an
                // empty wrapped panel.
                var tg = CreateNavGroupPanel();
                var toolsCards = new List<Border>();
                if (IsMenuVisible("scale_upload")) toolsCards.Add(CreateSubMenuCard("传秤工具", "传秤", "#0D9488", "scale_upload", "tools"));
                // The caption states that this tool works locally without changing business data.
                // The code here only shows the text.
                if (toolsCards.Count > 0) tg.Children.Add(CreateSubMenuGroup("工具", toolsCards, "本地操作，不改业务数据"));
                ContentArea.Children.Add(WrapNavScroll(tg));
            }
            else if (navKey == "stock")
            {
                // The stock section has two groups, 库存 and 加权平均成本. These are the only calls in
                // this method that pass a fourth argument to CreateSubMenuGroup.
                var stockGroup = CreateNavGroupPanel();

                var stockQuery = new List<Border>();
                if (IsMenuVisible("inventory_detail")) stockQuery.Add(CreateSubMenuCard("库存明细", "明细", "#F59E0B", "inventory_detail", "stock"));
                if (IsMenuVisible("inventory_query")) stockQuery.Add(CreateSubMenuCard("库存查询", "查询", "#3B82F6", "inventory_query", "stock"));
                if (IsMenuVisible("inventory_summary")) stockQuery.Add(CreateSubMenuCard("库存汇总", "汇总", "#10B981", "inventory_summary", "stock"));
                if (IsMenuVisible("inventory_summary_by_doc")) stockQuery.Add(CreateSubMenuCard("库存报表", "报表", "#8B5CF6", "inventory_summary_by_doc", "stock"));

                // The cost_gross_profit keys used here are distinct from the gross_profit keys in
                // the retail and report branches. Each pair is gated separately.
                var costCards = new List<Border>();
                if (IsMenuVisible("cost_detail")) costCards.Add(CreateSubMenuCard("成本明细", "明细", "#F59E0B", "cost_detail", "stock"));
                if (IsMenuVisible("cost_summary")) costCards.Add(CreateSubMenuCard("成本汇总", "汇总", "#10B981", "cost_summary", "stock"));
                if (IsMenuVisible("cost_summary_by_doc")) costCards.Add(CreateSubMenuCard("成本汇总按单据", "按单据", "#8B5CF6", "cost_summary_by_doc", "stock"));
                if (IsMenuVisible("cost_gross_profit_detail")) costCards.Add(CreateSubMenuCard("零售毛利明细", "毛利", "#F59E0B", "cost_gross_profit_detail", "stock"));
                if (IsMenuVisible("cost_gross_profit_summary")) costCards.Add(CreateSubMenuCard("零售毛利汇总", "毛利", "#8B5CF6", "cost_gross_profit_summary", "stock"));
                if (IsMenuVisible("cost_adjust")) costCards.Add(CreateSubMenuCard("成本调价", "调价", "#EF4444", "cost_adjust", "stock"));

                // An empty caption string is passed so that OnStockGuideClick can be supplied as
                // the fourth argument. The group is still added only when stockQuery is non-empty.
                if (stockQuery.Count > 0) stockGroup.Children.Add(CreateSubMenuGroup("库存", stockQuery, "", OnStockGuideClick));
                // Same shape as the stock group, with OnWeightGuideClick as the handler.
                if (costCards.Count > 0) stockGroup.Children.Add(CreateSubMenuGroup("加权平均成本", costCards, "", OnWeightGuideClick));

                ContentArea.Children.Add(WrapNavScroll(stockGroup));
            }
            else if (navKey == "expiry")
            {
                // 批次效期: modes 1/2 deduct stock by batch, mode 3 only registers expiry dates.
                var eg = CreateNavGroupPanel();
                // The first group covers modes 1 and 2 and holds the report and flow cards. The
                // second, built next, covers mode 3 registration.
                var expiryCards = new List<Border>();
                if (IsMenuVisible("expiry_report")) expiryCards.Add(CreateSubMenuCard("效期库存", "效期", "#EF4444", "expiry_report", "expiry"));
                if (IsMenuVisible("expiry_flow")) expiryCards.Add(CreateSubMenuCard("效期流水", "流水", "#6366F1", "expiry_flow", "expiry"));
                if (expiryCards.Count > 0) eg.Children.Add(CreateSubMenuGroup("模式一 / 模式二", expiryCards, "按批次扣减效期（模式1强制选择 / 模式2自动最老），临近到期红色提醒"));
                var registerCards = new List<Border>();
                // The registration card is the only card for mode 3. Without expiry_register, the
                // 模式三 group is not shown.
                if (IsMenuVisible("expiry_register")) registerCards.Add(CreateSubMenuCard("效期登记", "登记", "#14B8A6", "expiry_register", "expiry"));
                if (registerCards.Count > 0) eg.Children.Add(CreateSubMenuGroup("模式三", registerCards, "只记录到期日、不扣减库存，临近到期红色提醒"));
                ContentArea.Children.Add(WrapNavScroll(eg));
            }
            else if (navKey == "purchase")
            {
                // Purchase groups appear as 单据, 查询, 资金单据, 资金查询. The first and third come from the
                // catalog, the others are fixed cards.
                var purchGroup = CreateNavGroupPanel();

                // PurchaseNormal entries are offered in catalog order, each gated by its own key.
                var purchNormalDocs = DocumentCatalog.ByFamily(DocumentCatalog.Family.PurchaseNormal).ToList();
                var purchDocCards = new List<Border>();
                foreach (var def in purchNormalDocs)
                {
                    if (IsMenuVisible(def.Key)) purchDocCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "purchase"));
                }
                if (purchDocCards.Count > 0) purchGroup.Children.Add(CreateSubMenuGroup("单据", purchDocCards));

                // 普通采购汇总 and 采购汇总 are separate keys with separate cards, purchase_summary and
                // purchase_report.
                var purchSummaryCards = new List<Border>();
                if (IsMenuVisible("purchase_detail")) purchSummaryCards.Add(CreateSubMenuCard("普通采购明细", "明细", "#3B82F6", "purchase_detail", "purchase"));
                if (IsMenuVisible("purchase_summary")) purchSummaryCards.Add(CreateSubMenuCard("普通采购汇总", "汇总", "#8B5CF6", "purchase_summary", "purchase"));
                if (IsMenuVisible("purchase_report")) purchSummaryCards.Add(CreateSubMenuCard("采购汇总", "汇总", "#10B981", "purchase_report", "purchase"));
                if (IsMenuVisible("purchase_analysis")) purchSummaryCards.Add(CreateSubMenuCard("采购分析", "分析", "#F59E0B", "purchase_analysis", "purchase"));
                if (purchSummaryCards.Count > 0) purchGroup.Children.Add(CreateSubMenuGroup("查询", purchSummaryCards));

                // PurchaseFund entries are checked one by one, as for the other catalog families.
                var purchFundDocs = DocumentCatalog.ByFamily(DocumentCatalog.Family.PurchaseFund).ToList();
                var purchFundCards = new List<Border>();
                foreach (var def in purchFundDocs)
                {
                    if (IsMenuVisible(def.Key)) purchFundCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "purchase"));
                }
                if (purchFundCards.Count > 0) purchGroup.Children.Add(CreateSubMenuGroup("资金单据", purchFundCards));

                // These payable query cards are fixed. Each key is checked on its own.
                var purchQueryCards = new List<Border>();
                if (IsMenuVisible("supplier_bill_query")) purchQueryCards.Add(CreateSubMenuCard("供应商应付", "应付", "#0EA5E9", "supplier_bill_query", "purchase"));
                if (IsMenuVisible("payable_ledger")) purchQueryCards.Add(CreateSubMenuCard("应付总账", "总账", "#0891B2", "payable_ledger", "purchase"));
                if (IsMenuVisible("payable_detail")) purchQueryCards.Add(CreateSubMenuCard("应付明细账", "明细", "#6366F1", "payable_detail", "purchase"));
                if (purchQueryCards.Count > 0) purchGroup.Children.Add(CreateSubMenuGroup("资金查询", purchQueryCards));

                ContentArea.Children.Add(WrapNavScroll(purchGroup));
            }
            else if (navKey == "wholesale")
            {
                // Wholesale mirrors purchase: 单据 and 资金单据 come from the catalog, 查询 and 资金查询 are
                // fixed cards.
                var wsGroup = CreateNavGroupPanel();

                // WholesaleNormal entries keep catalog order and catalog labels and colors.
                var wsNormalDocs = DocumentCatalog.ByFamily(DocumentCatalog.Family.WholesaleNormal).ToList();
                var wsDocCards = new List<Border>();
                foreach (var def in wsNormalDocs)
                {
                    if (IsMenuVisible(def.Key)) wsDocCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "wholesale"));
                }
                if (wsDocCards.Count > 0) wsGroup.Children.Add(CreateSubMenuGroup("单据", wsDocCards));

                var wsSummaryCards = new List<Border>();
                // The detail card needs wholesale_detail only.
                if (IsMenuVisible("wholesale_detail")) wsSummaryCards.Add(CreateSubMenuCard("批发明细", "明细", "#3B82F6", "wholesale_detail", "wholesale"));
                // Visible with either wholesale_summary or wholesale_purchase_summary. Without
                // wholesale_summary the card opens wholesale_purchase_summary (hub tab 1).
                if (IsMenuVisible("wholesale_summary") || IsMenuVisible("wholesale_purchase_summary")) wsSummaryCards.Add(CreateSubMenuCard("批发汇总", "汇总", "#8B5CF6", IsMenuVisible("wholesale_summary") ? "wholesale_summary" : "wholesale_purchase_summary", "wholesale"));
                // The store summary card comes after the combined 批发汇总 card and is gated
                // independently of it.
                if (IsMenuVisible("wholesale_report")) wsSummaryCards.Add(CreateSubMenuCard("批发门店汇总", "门店", "#10B981", "wholesale_report", "wholesale"));
                if (IsMenuVisible("wholesale_analysis")) wsSummaryCards.Add(CreateSubMenuCard("批发分析", "分析", "#F59E0B", "wholesale_analysis", "wholesale"));
                if (wsSummaryCards.Count > 0) wsGroup.Children.Add(CreateSubMenuGroup("查询", wsSummaryCards));

                // WholesaleFund entries follow the same per-key check.
                var wsFundDocs = DocumentCatalog.ByFamily(DocumentCatalog.Family.WholesaleFund).ToList();
                var wsFundCards = new List<Border>();
                foreach (var def in wsFundDocs)
                {
                    if (IsMenuVisible(def.Key)) wsFundCards.Add(CreateSubMenuCard(def.Label, def.ShortLabel, def.Color, def.Key, "wholesale"));
                }
                if (wsFundCards.Count > 0) wsGroup.Children.Add(CreateSubMenuGroup("资金单据", wsFundCards));

                // Receivable query cards are fixed, one key each.
                var wsQueryCards = new List<Border>();
                if (IsMenuVisible("customer_bill")) wsQueryCards.Add(CreateSubMenuCard("客户往来账", "应收", "#0891B2", "customer_bill", "wholesale"));
                if (IsMenuVisible("receivable_ledger")) wsQueryCards.Add(CreateSubMenuCard("应收总账", "总账", "#14B8A6", "receivable_ledger", "wholesale"));
                if (IsMenuVisible("receivable_detail")) wsQueryCards.Add(CreateSubMenuCard("应收明细账", "明细", "#6366F1", "receivable_detail", "wholesale"));
                if (wsQueryCards.Count > 0) wsGroup.Children.Add(CreateSubMenuGroup("资金查询", wsQueryCards));

                ContentArea.Children.Add(WrapNavScroll(wsGroup));
            }
            else if (navKey == "promotion")
            {
                // Promotion has one group with up to two cards.
                var proCards = new List<Border>();
                if (IsMenuVisible("promotion_list")) proCards.Add(CreateSubMenuCard("促销单列表", "列表", "#10B981", "promotion_list", "promotion"));
                if (IsMenuVisible("promotion_realtime")) proCards.Add(CreateSubMenuCard("促销实时查询", "实时", "#3B82F6", "promotion_realtime", "promotion"));
                var promGroup = CreateNavGroupPanel();
                if (proCards.Count > 0) promGroup.Children.Add(CreateSubMenuGroup("促销", proCards));
                ContentArea.Children.Add(WrapNavScroll(promGroup));
            }
            else if (navKey == "report")
            {
                // This branch reuses the gross_profit keys from the retail branch but passes
                // "report" as the parent, so the same pages can be opened from either section.
                var repCards = new List<Border>();
                if (IsMenuVisible("gross_profit_detail")) repCards.Add(CreateSubMenuCard("参考明细", "明细", "#10B981", "gross_profit_detail", "report"));
                if (IsMenuVisible("gross_profit_summary")) repCards.Add(CreateSubMenuCard("参考汇总", "汇总", "#3B82F6", "gross_profit_summary", "report"));
                var repGroup = CreateNavGroupPanel();
                if (repCards.Count > 0) repGroup.Children.Add(CreateSubMenuGroup("参考", repCards));
                ContentArea.Children.Add(WrapNavScroll(repGroup));
            }

            // Each tab in _tabs gets UpdateTabStyle with false, and _activeTab is then cleared.
            // This runs for every navKey, including unmatched ones, so no tab stays marked active
            // while a sub-menu is showing.
            foreach (var t in _tabs) UpdateTabStyle(t, false);
            _activeTab = null;

            // The nested conditionals map each handled key to a display title. Examples: "stock"
            // gives 查询 rather than a stock-specific word, "mp_ops" gives 小程序, and an unknown key
            // such as "foo" falls through to show "foo" itself. A new branch above also needs an
            // entry here, or its raw key appears as the title.
            TitleText.Text = navKey == "mp_ops" ? "小程序" : navKey == "retail" ? "零售" : navKey == "archive" ? "档案" : navKey == "member" ? "会员" : navKey == "management" ? "管理" : navKey == "chain" ? "连锁" : navKey == "document" ? "单据" : navKey == "stock" ? "查询" : navKey == "price" ? "价格" : navKey == "purchase" ? "采购" : navKey == "wholesale" ? "批发" : navKey == "report" ? "报表" : navKey == "promotion" ? "促销" : navKey == "expiry" ? "效期" : navKey == "tools" ? "工具" : navKey;
        }
    }
}
