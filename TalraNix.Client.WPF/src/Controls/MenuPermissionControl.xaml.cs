/*
 * Manages which menus and in-menu operations each non-admin account may see. Loading fetches the
 * account list and the saved permission groups. Picking an account fetches its permission rows and
 * rebuilds a checkbox tree of module, group, menu item and operation from
 * MenuPermissionTree.Modules. Keys look like "menuKey", "menuKey:opKey" or "menuKey:__none".
 * Checkbox handlers keep menu and operation boxes in step and recompute the three-state group and
 * module boxes, using _suppressCheckEvents so changes made in code don't set off the handlers
 * again. Saving collects the checked keys and posts them for the selected user, or stores them as
 * a named permission group that can later be applied to another account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MenuPermissionControl : UserControl
    {
        /// <summary>
        /// Id of the account being edited. It is -1 until a button is clicked, and BtnSave_Click
        /// does nothing while it is 0 or below.
        /// </summary>
        private int _selectedUserId = -1;
        /// <summary>
        /// Permission keys the server reports as visible for the selected account: menu keys plus
        /// "menu:op" and "menu:__none" entries. It is refilled on each LoadPermissionsAsync.
        /// </summary>
        private HashSet<string> _currentPermissions = new HashSet<string>();
        private bool _isAdmin;
        /// <summary>
        /// Role string per account id, filled by LoadAccountsAsync. AccountBtn_Click reads it to
        /// decide _isAdmin before permissions are loaded.
        /// </summary>
        private Dictionary<int, string> _userRoles = new Dictionary<int, string>();
        /// <summary>
        /// Unfiltered accounts from the last load. RebuildAccountList filters this list on every
        /// keystroke without asking the server again.
        /// </summary>
        private readonly List<AccountRow> _accountRows = new List<AccountRow>();
        /// <summary>
        /// Button currently drawn with the selected theme, so ApplyTheme can repaint it. It is
        /// reset whenever the list is rebuilt.
        /// </summary>
        private Button _selectedAccountBtn;

        /// <summary>
        /// Display label for each menu key.
        /// </summary>
        private static readonly Dictionary<string, string> MenuLabels = new Dictionary<string, string>
        {
            {"dashboard","首页"},{"cashier","收银台"},
            {"product","商品档案"},{"category","商品类别"},{"brand","品牌管理"},
            {"supplier_category","供应商类别"},{"supplier","供应商档案"},{"product_settings","商品设置"},{"sku_manage","SKU管理"},{"product_combo","组合商品"},{"product_spec_group","规格组"},
            {"member_category","会员类别"},{"member","会员档案"},
            {"miniprogram_settings","小程序设置"},{"mp_member_settings","小程序会员设置"},
            {"point_rule_settings","积分设置"},{"product_point_matrix","积分矩阵"},{"point_matrix_log","积分规则流水"},
            {"balance_adjustment","充值/调整单"},{"points_adjustment","积分调整单"},
            {"member_consumption_flow","会员消费流水"},{"member_consumption_detail","会员消费明细"},
            {"member_points_log","积分流水"},{"member_balance_log","余额流水"},{"member_bill","会员挂账单"},
            {"member_login","会员登录台"},
            {"special_balance_settings","专项余额设置"},{"special_balance_adjustment","专项余额调整单"},{"special_balance_log","专项余额流水"},
            {"account","账号管理"},{"store","门店管理"},{"menu_permission","权限管理"},
            {"data_maintenance","数据维护"},{"retail_data_cleanup","零售数据删除"},{"system_setting","系统设置"},
            {"document_setting","保存设置"},{"doc_search_setting","检索设置"},{"doc_font_setting","字体设置"},{"access_control","门禁管理"},
            {"buy_order","采购订单"},{"purchase_order","采购入库单"},{"purchase_plan","采购计划"},
            {"purchase_return","采购退货单"},{"supplier_payment","采购付款"},{"advance_pay_manage","预付款管理"},{"advance_pay_offset","预付冲应付"},
            {"purchase_report","采购汇总"},{"purchase_analysis","采购分析"},{"supplier_bill_query","供应商应付"},{"payable_ledger","应付总账"},{"payable_detail","应付明细账"},
            {"inventory_adjustment","库存调整单"},{"damage_order","报损单"},{"stocktake_order","快速盘点单"},{"batch_stocktake","批量盘点"},
            {"replenish_order","补货单"},{"replenish_return","补货退货单"},{"delivery_order","配送单"},{"transfer_order","调拨单"},{"sort_order","分拣单"},{"replenish_summary","补货汇总"},{"pick_summary","拣货汇总"},
            {"other_finance","其它收支"},{"commission","门店提成"},{"store_delivery_bill","门店间配送应收"},{"store_balance_log","门店余额流水"},{"store_settlement_bill","门店结算单"},
            {"price_adjustment","调价单"},{"price_history","调价历史"},{"current_price","当前价格查询"},
            {"retail_orders","零售主表"},{"retail_detail","零售明细表"},{"retail_return","零售退货"},
            {"shift","交班对账"},{"shop_orders","团购订单"},{"shop_settings","团购设置"},{"ticket_orders","票务/充值"},{"ticket_settings","票务设置"},
            {"shop_order_payment","团购支付明细"},
            {"mp_ops_dashboard","运营概览"},{"mp_service_orders","服务订单"},
            {"mp_shop_products","团购商品设置"},{"mp_ticket_products","票务商品"},{"mp_ticket_settings","票务设置（小程序后台）"},
            {"mp_jzbj_services","家政服务"},{"mp_recycle_categories","回收品类"},{"mp_laundry_services","洗衣价目"},
            {"mp_secondhand_posts","二手集市"},{"mp_zones","业务专区"},
            {"mp_point_mall_settings","积分商城设置"},{"mp_point_mall_products","积分商品"},
            {"mp_point_mall_categories","积分类别"},{"mp_point_mall_orders","积分订单"},
            {"mp_jzbj_orders","家政订单"},{"mp_recycle_orders","回收订单"},{"mp_laundry_orders","洗衣订单"},
            {"retail_report","零售商品汇总"},{"retail_cashier_report","零售收银员汇总"},{"retail_payment_report","零售付款方式汇总"},
            {"shift_detail","交班明细"},{"shift_summary","交班汇总"},
            {"gross_profit_detail","参考毛利明细"},{"gross_profit_summary","参考毛利汇总"},
            {"payment_methods","付款方式"},{"retail_settings","零售设置"},
            {"cashier_cart","购物车设置"},{"cashier_display","商品显示"},{"cashier_device","收银设备"},
            {"cashier_search","检索设置"},{"cashier_member","会员设置"},
            {"cashier_topup","充值设置"},{"recharge_receipt_config","充值小票设置"},
            {"inventory_query","库存查询"},{"inventory_detail","库存明细"},{"inventory_summary","库存汇总"},
            {"inventory_summary_by_doc","库存报表"},
            {"expiry_report","效期库存"},{"expiry_register","效期登记"},{"expiry_flow","效期流水"},
            {"peripheral_config","外设配置"},{"ai_scale","AI视觉秤"},{"receipt_config","小票格式"},{"weigh_config","称重配置"},{"receipt_printer","小票打印机"},
            {"scale_config","计价秤"},{"cash_drawer","钱箱"},{"scale_upload","传秤工具"},
            {"cost_detail","成本明细"},{"cost_summary","成本汇总"},{"cost_summary_by_doc","成本汇总按单据"},
            {"cost_gross_profit_detail","成本毛利明细"},{"cost_gross_profit_summary","零售毛利汇总"},
            {"cost_adjust","成本调价"},
            {"promotion_list","促销单列表"},{"promotion_realtime","促销实时查询"},
            {"data_import","数据导入"},
            {"purchase_detail","普通采购明细"},{"purchase_summary","普通采购汇总"},
            {"sale_order","销售订单"},{"wholesale_order","批发出库单"},{"wholesale_plan","批发计划"},
            {"wholesale_return","批发退货单"},{"wholesale_detail","批发明细"},{"wholesale_summary","批发汇总"},
            {"wholesale_purchase_summary","批发汇总-客户商品明细"},
            {"wholesale_report","批发门店汇总"},{"wholesale_analysis","批发分析"},{"wholesale_settlement","批发收款"},
            {"advance_receipt_manage","预收款管理"},{"advance_receipt_offset","预收冲应收"},
            {"customer_bill","客户往来账"},{"receivable_ledger","应收总账"},{"receivable_detail","应收明细账"}
        };

        /// <summary>
        /// Named groupings of menu keys, each listing the keys that belong together under one
        /// heading.
        /// </summary>
        private static readonly Dictionary<string, List<string>> MenuGroups = new Dictionary<string, List<string>>
        {
            { "首页", new List<string>{"dashboard"} },
            { "收银", new List<string>{"cashier"} },
            { "档案-商品", new List<string>{"category","brand","product","product_combo","product_settings","sku_manage","product_spec_group"} },
            { "档案-供应商", new List<string>{"supplier_category","supplier"} },
            { "档案-数据导入", new List<string>{"data_import"} },
            { "会员-档案", new List<string>{"member_category","member"} },
            { "会员-积分规则", new List<string>{"point_rule_settings","product_point_matrix","point_matrix_log"} },
            { "会员-调整", new List<string>{"balance_adjustment","points_adjustment"} },
            { "会员-查询", new List<string>{"member_consumption_flow","member_consumption_detail","member_points_log","member_balance_log","member_bill","member_login"} },
            { "会员-专项余额", new List<string>{"special_balance_settings","special_balance_adjustment","special_balance_log"} },
            { "会员-收银台设置", new List<string>{"cashier_topup","recharge_receipt_config"} },
            { "管理-账号与权限", new List<string>{"account","menu_permission"} },
            { "管理-设置与配置", new List<string>{"system_setting","document_setting","doc_search_setting","doc_font_setting","access_control"} },
            { "管理-数据维护", new List<string>{"data_maintenance","retail_data_cleanup"} },
            { "采购-单据", new List<string>{"buy_order","purchase_order","purchase_return","purchase_plan"} },
            { "采购-查询", new List<string>{"purchase_detail","purchase_summary","purchase_report","purchase_analysis"} },
            { "采购-资金单据", new List<string>{"supplier_payment","advance_pay_manage","advance_pay_offset"} },
            { "采购-资金查询", new List<string>{"supplier_bill_query","payable_ledger","payable_detail"} },
            { "批发-单据", new List<string>{"sale_order","wholesale_order","wholesale_return","wholesale_plan"} },
            { "批发-查询", new List<string>{"wholesale_detail","wholesale_summary","wholesale_purchase_summary","wholesale_report","wholesale_analysis"} },
            { "批发-资金单据", new List<string>{"wholesale_settlement","advance_receipt_manage","advance_receipt_offset"} },
            { "批发-资金查询", new List<string>{"customer_bill","receivable_ledger","receivable_detail"} },
            { "连锁-门店", new List<string>{"store","commission"} },
            { "连锁-补货", new List<string>{"replenish_order","replenish_return","replenish_summary","pick_summary"} },
            { "连锁-配送调拨", new List<string>{"delivery_order","transfer_order","sort_order"} },
            { "连锁-资金单据", new List<string>{"store_delivery_bill","store_balance_log","store_settlement_bill"} },
            { "单据-单据", new List<string>{"inventory_adjustment","damage_order","stocktake_order","batch_stocktake"} },
            { "单据-资金单据", new List<string>{"other_finance"} },
            { "价格", new List<string>{"price_adjustment","price_history","current_price"} },
            { "零售-流水", new List<string>{"retail_orders","retail_detail","retail_return"} },
            { "小程序-团购", new List<string>{"mp_shop_products","shop_orders","shop_settings","shop_order_payment"} },
            { "小程序-票务", new List<string>{"mp_ticket_products","ticket_settings","mp_ticket_settings","ticket_orders"} },
            { "小程序-家政", new List<string>{"mp_jzbj_services","mp_jzbj_orders"} },
            { "小程序-回收", new List<string>{"mp_recycle_categories","mp_recycle_orders"} },
            { "小程序-洗衣", new List<string>{"mp_laundry_services","mp_laundry_orders"} },
            { "小程序-二手与专区", new List<string>{"mp_secondhand_posts","mp_zones"} },
            { "小程序-积分商城", new List<string>{"mp_point_mall_settings","mp_point_mall_products","mp_point_mall_categories","mp_point_mall_orders"} },
            { "小程序-设置", new List<string>{"miniprogram_settings","mp_member_settings","mp_ops_dashboard"} },
            { "零售-汇总", new List<string>{"retail_report","retail_cashier_report","retail_payment_report"} },
            { "零售-交班", new List<string>{"shift_detail","shift_summary"} },
            { "零售-参考", new List<string>{"gross_profit_detail","gross_profit_summary"} },
            { "零售-设置", new List<string>{"payment_methods","ai_scale","retail_settings"} },
            { "零售-收银界面", new List<string>{"cashier_display","cashier_device","cashier_search","cashier_member","cashier_cart"} },
            { "零售-外设配置", new List<string>{"peripheral_config","receipt_printer","receipt_config","scale_config","weigh_config","cash_drawer"} },
            { "库存-普通", new List<string>{"inventory_detail","inventory_query","inventory_summary","inventory_summary_by_doc"} },
            { "效期-模式一二", new List<string>{"expiry_report","expiry_flow"} },
            { "效期-模式三", new List<string>{"expiry_register"} },
            { "库存-加权平均成本", new List<string>{"cost_detail","cost_summary","cost_summary_by_doc","cost_gross_profit_detail","cost_gross_profit_summary","cost_adjust"} },
            { "促销", new List<string>{"promotion_list","promotion_realtime"} },
            { "工具", new List<string>{"scale_upload"} }
        };

        /// <summary>
        /// A group's three-state checkbox paired with the menu items it covers, so a group click
        /// can set all of them and UpdateGroupStates can count them.
        /// </summary>
        private sealed class GroupCheck { public CheckBox Box; public List<MenuPermissionTree.MenuItem> Items; }
        /// <summary>
        /// A module's three-state checkbox with its groups; its state is derived from all items in
        /// those groups.
        /// </summary>
        private sealed class ModuleCheck { public CheckBox Box; public List<GroupCheck> Groups; }
        /// <summary>
        /// Menu key to that item's checkbox, rebuilt by BuildPermissionPanel. CollectCheckedKeys
        /// and UpdateGroupStates only see items present here.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _menuChecks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Menu key to a map of operation key to operation checkbox. An item without operations
        /// still gets an empty map, so lookups by menu key always succeed for built items.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, CheckBox>> _opChecks = new Dictionary<string, Dictionary<string, CheckBox>>();
        private readonly List<GroupCheck> _groupChecks = new List<GroupCheck>();
        private readonly List<ModuleCheck> _moduleChecks = new List<ModuleCheck>();

        /// <summary>
        /// One row of the account list as parsed from /api/accounts. Missing fields become 0 or the
        /// empty string.
        /// </summary>
        private sealed class AccountRow
        {
            public int Id;
            public string Username;
            public string DisplayName;
            public string StoreName;
        }

        /// <summary>
        /// A saved permission group as returned by /api/permission-groups. MenuKeys holds the keys
        /// as a single comma-separated string.
        /// </summary>
        private sealed class PermGroup
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string MenuKeys { get; set; }
        }

        /// <summary>
        /// The Loaded handler awaits the account load before the group load, so the two requests
        /// run one after the other. WPF raises Loaded again whenever the control re-enters the
        /// visual tree, which reloads both lists.
        /// </summary>
        public MenuPermissionControl()
        {
            InitializeComponent();
            Loaded += async (s, e) => { await LoadAccountsAsync(); await LoadGroupsAsync(); };
        }

        /// <summary>
        /// Replaces _accountRows with the server's list and redraws the buttons. If the response
        /// lacks success or data, the list ends up empty but is still redrawn. Any exception shows
        /// an error box, and the previous buttons stay on screen.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAccountsAsync()
        {
            try
            {
                var result = JObject.Parse(await ApiHelper.GetAsync("/api/accounts"));
                _accountRows.Clear();
                // Both checks must pass: success must be literally true and data must be an array.
                // Otherwise no rows are added.
                if (result["success"]?.Value<bool>() == true && result["data"] is JArray data)
                {
                    foreach (var acc in data)
                    {
                        int id = acc["id"]?.Value<int>() ?? 0;
                        string username = acc["username"]?.Value<string>() ?? "";
                        string displayName = acc["displayName"]?.Value<string>() ?? "";
                        string storeName = acc["storeName"]?.Value<string>() ?? "";
                        // Accounts named "admin" are left out of the list entirely, so they can
                        // never be selected here.
                        if (username == "admin") continue;
                        // Role is recorded per id and overwritten on reload. An account without an
                        // id lands under key 0.
                        _userRoles[id] = acc["role"]?.Value<string>() ?? "";
                        _accountRows.Add(new AccountRow { Id = id, Username = username, DisplayName = displayName, StoreName = storeName });
                    }
                }
                RebuildAccountList();
            }
            catch (Exception ex) { MessageBox.Show("加载账号列表失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Recreates every account button from _accountRows, keeping only rows whose username,
        /// display name or store name contains the search text, ignoring case. For example, "ab"
        /// matches username "LAB01". The current selection is re-highlighted if it survives the
        /// filter.
        /// </summary>
        private void RebuildAccountList()
        {
            AccountList.Children.Clear();
            _selectedAccountBtn = null;
            // AccountSearch can still be null if this runs before the XAML fields are connected,
            // so that case is treated as an empty filter.
            string keyword = (AccountSearch != null ? AccountSearch.Text : "").Trim().ToLowerInvariant();

            foreach (var acc in _accountRows)
            {
                if (keyword.Length > 0 &&
                    !acc.Username.ToLowerInvariant().Contains(keyword) &&
                    !(acc.DisplayName ?? "").ToLowerInvariant().Contains(keyword) &&
                    !(acc.StoreName ?? "").ToLowerInvariant().Contains(keyword))
                    continue;

                var btn = new Button
                {
                    Content = BuildAccountBtnContent(acc),
                    Tag = acc.Id,
                    Height = 50,
                    Margin = new Thickness(4, 2, 4, 2),
                    FontSize = 14,
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand
                };
                ApplyAccountBtnNormalTheme(btn);

                if (acc.Id == _selectedUserId)
                {
                    ApplyAccountBtnSelectedTheme(btn);
                    _selectedAccountBtn = btn;
                }

                btn.Click += AccountBtn_Click;
                AccountList.Children.Add(btn);
            }
        }

        /// <summary>
        /// Button content has two lines: the username, followed by the display name when there is
        /// one, and then the store name in smaller, dimmer text. Both lines trim with an ellipsis
        /// when too long.
        /// </summary>
        private static StackPanel BuildAccountBtnContent(AccountRow acc)
        {
            var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var line1 = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            line1.Text = string.IsNullOrEmpty(acc.DisplayName) ? acc.Username : acc.Username + "  " + acc.DisplayName;
            sp.Children.Add(line1);
            var line2 = new TextBlock { FontSize = 11, Opacity = 0.75, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            line2.Text = acc.StoreName ?? "";
            sp.Children.Add(line2);
            return sp;
        }

        /// <summary>
        /// Shows the placeholder only while the box is empty, then refilters the list on every
        /// change.
        /// </summary>
        private void AccountSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (AccountSearchPlaceholder != null)
                AccountSearchPlaceholder.Visibility = string.IsNullOrEmpty(AccountSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            RebuildAccountList();
        }

        /// <summary>
        /// Highlights the clicked button, resets all others, records the selected id, and works out
        /// admin status before loading permissions. LoadPermissionsAsync and
        /// ApplyLoadedPermissionState depend on _isAdmin already matching the new account.
        /// </summary>
        private async void AccountBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;

            // Every button is first reset to the normal theme, because the previously selected one
            // may no longer be tracked after a rebuild.
            foreach (object child in AccountList.Children)
            {
                var other = child as Button;
                if (other != null) ApplyAccountBtnNormalTheme(other);
            }
            ApplyAccountBtnSelectedTheme(btn);
            _selectedAccountBtn = btn;

            _selectedUserId = Convert.ToInt32(btn.Tag);

            var acc = _accountRows.FirstOrDefault(x => x.Id == _selectedUserId);
            // Header text is "username displayName", or just the username when there is no display
            // name. It is empty if the id is not in the list.
            string displayName = acc == null ? "" : (string.IsNullOrEmpty(acc.DisplayName) ? acc.Username : acc.Username + " " + acc.DisplayName);

            // An account is treated as admin only when its stored role is exactly "admin". Unknown
            // ids count as non-admin.
            _isAdmin = _userRoles.ContainsKey(_selectedUserId) && _userRoles[_selectedUserId] == "admin";
            SelectedUserText.Text = "当前设置：" + displayName;
            SelectedRoleText.Text = _isAdmin ? "管理员拥有全部权限（只读）" : "勾选该账号可以查看的二级菜单";

            await LoadPermissionsAsync(_selectedUserId);
        }

        /// <summary>
        /// SetResourceReference binds to the named theme resources dynamically, so these brushes
        /// follow a theme switch without being set again.
        /// </summary>
        private void ApplyAccountBtnNormalTheme(Button b)
        {
            b.SetResourceReference(Button.BackgroundProperty, "CardBg");
            b.SetResourceReference(Button.ForegroundProperty, "TextPrimary");
            b.SetResourceReference(Button.BorderBrushProperty, "Border");
        }

        /// <summary>
        /// Background and border track the "Accent" resource. The foreground is a fixed white
        /// brush, so ApplyTheme must reapply this theme on the selected button.
        /// </summary>
        private void ApplyAccountBtnSelectedTheme(Button b)
        {
            b.SetResourceReference(Button.BackgroundProperty, "Accent");
            b.Foreground = System.Windows.Media.Brushes.White;
            b.SetResourceReference(Button.BorderBrushProperty, "Accent");
        }

        /// <summary>
        /// Fetches the account's permission rows into _currentPermissions, rebuilds the checkbox
        /// tree from them, and shows the save and group controls only for non-admins. On any
        /// failure the tree and every checkbox map are emptied and those controls hidden, so
        /// nothing stale can be saved.
        /// </summary>
        private async System.Threading.Tasks.Task LoadPermissionsAsync(int userId)
        {
            try
            {
                var result = JObject.Parse(await ApiHelper.GetAsync($"/api/user-menu-permissions?userId={userId}"));
                _currentPermissions.Clear();
                if (result["success"]?.Value<bool>() == true && result["data"] is JArray data)
                {
                    SelectedRoleText.Text = "勾选该账号可以查看的二级菜单";
                    foreach (var item in data)
                    {
                        if (item is JObject obj)
                        {
                            string menuKey = obj["menu_key"]?.Value<string>() ?? "";
                            // A row without a "visible" field counts as visible. Only rows whose
                            // value converts to 1 are kept; for example, visible 0 leaves the key
                            // out.
                            int visible = obj["visible"] != null ? Convert.ToInt32(obj["visible"]) : 1;
                            if (!string.IsNullOrEmpty(menuKey) && visible == 1) _currentPermissions.Add(menuKey);
                        }
                    }
                }

                // The whole tree is rebuilt for each account rather than only re-checked, so every
                // checkbox map is refilled from scratch.
                BuildPermissionPanel();

                if (_isAdmin) { BtnSave.Visibility = Visibility.Collapsed; BtnPanel.Visibility = Visibility.Collapsed; GroupPanel.Visibility = Visibility.Collapsed; }
                else { BtnSave.Visibility = Visibility.Visible; BtnPanel.Visibility = Visibility.Visible; GroupPanel.Visibility = Visibility.Visible; }
            }
            catch (Exception ex)
            {
                PermissionPanel.Children.Clear();
                _menuChecks.Clear();
                _opChecks.Clear();
                _groupChecks.Clear();
                _moduleChecks.Clear();
                BtnSave.Visibility = Visibility.Collapsed; BtnPanel.Visibility = Visibility.Collapsed; GroupPanel.Visibility = Visibility.Collapsed;
                MessageBox.Show("加载权限失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds one collapsible card per module. Each card holds a three-state module box,
        /// three-state group boxes, and a row per menu item with its operation boxes. Along the way
        /// it registers every box in the lookup maps, then applies the loaded permissions and
        /// derives the group and module states. The last two steps must run after the loop, because
        /// they look boxes up in the maps.
        /// </summary>
        private void BuildPermissionPanel()
        {
            // Clears the old UI and all lookup maps together, so no handler or collector can reach
            // checkboxes from a previous account.
            PermissionPanel.Children.Clear();
            _menuChecks.Clear();
            _opChecks.Clear();
            _groupChecks.Clear();
            _moduleChecks.Clear();

            foreach (var module in MenuPermissionTree.Modules)
            {
                var card = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 10), BorderThickness = new Thickness(1) };
                card.SetResourceReference(Border.BackgroundProperty, "SubtleBg");
                card.SetResourceReference(Border.BorderBrushProperty, "Border");

                var outer = new StackPanel();
                var body = new StackPanel { Margin = new Thickness(22, 2, 0, 0), Visibility = Visibility.Visible };
                var arrow = new TextBlock { Text = "▾", Width = 16, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                arrow.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                var moduleChk = new CheckBox { IsThreeState = true, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                moduleChk.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                moduleChk.Content = module.Label;

                var header = new StackPanel { Orientation = Orientation.Horizontal, Cursor = Cursors.Hand };
                header.Children.Add(arrow);
                header.Children.Add(moduleChk);
                // Clicking the header toggles the body between shown and collapsed and flips the
                // arrow. Clicks on the module checkbox itself are ignored, so ticking it doesn't
                // also fold the card.
                header.MouseLeftButtonUp += (s, e) =>
                {
                    if (IsInsideCheckBox(e.OriginalSource)) return;
                    bool show = body.Visibility != Visibility.Visible;
                    body.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    arrow.Text = show ? "▾" : "▸";
                };
                outer.Children.Add(header);
                outer.Children.Add(body);

                var moduleGroups = new List<GroupCheck>();

                foreach (var group in module.Groups)
                {
                    var groupChk = new CheckBox { IsThreeState = true, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 8, 0, 2) };
                    groupChk.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                    groupChk.Content = group.Label;
                    var gBody = new StackPanel { Margin = new Thickness(18, 0, 0, 4) };
                    // gc is captured by the group's click handler below, so each handler sets only
                    // its own group's items.
                    var gc = new GroupCheck { Box = groupChk, Items = group.Items };

                    foreach (var item in group.Items)
                    {
                        var rowWrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };

                        var chk = new CheckBox { Content = item.Label, Tag = item.Key, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 10, 2) };
                        chk.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                        var opDict = new Dictionary<string, CheckBox>();

                        rowWrap.Children.Add(chk);
                        foreach (var op in item.Ops)
                        {
                            // The operation tag is "menuKey:opKey". OpCheckChanged splits it at
                            // the first colon to find the parent menu.
                            var opChk = new CheckBox { Content = op.Label, Tag = item.Key + ":" + op.Key, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 8, 2), Opacity = 0.92 };
                            opChk.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
                            opChk.Checked += OpCheckChanged;
                            opChk.Unchecked += OpCheckChanged;
                            opDict[op.Key] = opChk;
                            rowWrap.Children.Add(opChk);
                        }
                        chk.Checked += MenuCheckChanged;
                        chk.Unchecked += MenuCheckChanged;
                        _menuChecks[item.Key] = chk;
                        _opChecks[item.Key] = opDict;
                        gBody.Children.Add(rowWrap);
                    }

                    // Click fires only on user interaction, unlike Checked. The group box's own
                    // value is overwritten right after by UpdateGroupStates, which recomputes it
                    // from the items.
                    groupChk.Click += (s, e) =>
                    {
                        if (_suppressCheckEvents) return;
                        bool on = groupChk.IsChecked.HasValue;
                        SetMenuStates(gc.Items, on);
                        UpdateGroupStates();
                    };

                    body.Children.Add(groupChk);
                    body.Children.Add(gBody);

                    moduleGroups.Add(gc);
                    _groupChecks.Add(gc);
                }

                // Applies the same on/off to every group in this module, then lets
                // UpdateGroupStates reset the module and group boxes from the item states.
                moduleChk.Click += (s, e) =>
                {
                    if (_suppressCheckEvents) return;
                    bool on = moduleChk.IsChecked.HasValue;
                    foreach (var og in moduleGroups) SetMenuStates(og.Items, on);
                    UpdateGroupStates();
                };

                // Groups are registered both per module here and in the flat _groupChecks list, so
                // UpdateGroupStates can evaluate each level.
                _moduleChecks.Add(new ModuleCheck { Box = moduleChk, Groups = moduleGroups });
                card.Child = outer;
                PermissionPanel.Children.Add(card);
            }

            // Initial states are set while events are suppressed inside
            // ApplyLoadedPermissionState. UpdateGroupStates must follow, because the group and
            // module boxes are not set there.
            ApplyLoadedPermissionState();
            UpdateGroupStates();
        }

        /// 将已保存的权限状态应用到菜单与按钮复选框
        private void ApplyLoadedPermissionState()
        {
            // Suppression stops MenuCheckChanged from copying each menu's state onto its
            // operations, which would overwrite the per-operation states loaded below.
            _suppressCheckEvents = true;
            List<MenuPermissionTree.MenuItem> allItems = new List<MenuPermissionTree.MenuItem>();
            foreach (var module in MenuPermissionTree.Modules)
                foreach (var group in module.Groups)
                    foreach (var item in group.Items) allItems.Add(item);

            foreach (var item in allItems)
            {
                if (!_menuChecks.ContainsKey(item.Key)) continue;

                // For admins every box is checked and disabled. For others a menu is on exactly
                // when its bare key was loaded.
                bool menuOn = _isAdmin || _currentPermissions.Contains(item.Key);
                _menuChecks[item.Key].IsEnabled = !_isAdmin;
                _menuChecks[item.Key].IsChecked = menuOn;

                var opDict = _opChecks[item.Key];

                // Items without operations only need the menu box set.
                if (item.Ops.Count == 0) continue;

                bool isExplicitNone = _currentPermissions.Contains(item.Key + ":__none");
                // "Operation rows exist" means the loaded keys mention this menu with __none or
                // with at least one of its operation keys.
                bool hasOpRows = isExplicitNone || item.Ops.Any(o => _currentPermissions.Contains(item.Key + ":" + o.Key));
                foreach (var op in item.Ops)
                {
                    var opChk = opDict[op.Key];
                    opChk.IsEnabled = !_isAdmin;
                    // When the menu is off, every operation is off. With no operation rows, all
                    // operations default to on. Otherwise only listed operations are on, and
                    // __none turns them all off. For example, with ops a and b and keys {m, m:a},
                    // a is checked and b is not; with keys {m} only, both are checked.
                    bool opOn = _isAdmin ||
                        (menuOn && (hasOpRows
                            ? (!isExplicitNone) && _currentPermissions.Contains(item.Key + ":" + op.Key)
                            : true));
                    opChk.IsChecked = opOn;
                }
            }
            _suppressCheckEvents = false;
        }

        /// <summary>
        /// Turning a menu on or off sets all of its operations to the same state. Suppression stops
        /// each operation change from re-entering OpCheckChanged. Group and module boxes are then
        /// recomputed.
        /// </summary>
        private void MenuCheckChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressCheckEvents) return;
            var chk = sender as CheckBox;
            if (chk == null || chk.Tag == null) return;
            string menuKey = chk.Tag.ToString();
            bool on = chk.IsChecked == true;
            Dictionary<string, CheckBox> opDict;
            if (_opChecks.TryGetValue(menuKey, out opDict))
            {
                _suppressCheckEvents = true;
                foreach (var second in opDict.Values)
                    second.IsChecked = on;
                _suppressCheckEvents = false;
            }
            UpdateGroupStates();
        }

        /// <summary>
        /// Checking an operation forces its menu on, since an operation means nothing without its
        /// menu. Unchecking an operation leaves the menu as it is.
        /// </summary>
        private void OpCheckChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressCheckEvents) return;
            var chk = sender as CheckBox;
            if (chk == null || chk.Tag == null) return;
            string tag = chk.Tag.ToString();
            int sep = tag.IndexOf(':');
            // A tag with no colon, or with one at position 0, has no usable menu key and is
            // ignored.
            if (sep <= 0) return;
            string menuKey = tag.Substring(0, sep);
            if (chk.IsChecked == true)
            {
                CheckBox menuChk;
                if (_menuChecks.TryGetValue(menuKey, out menuChk) && menuChk.IsChecked != true)
                {
                    // The menu is turned on with events suppressed. Otherwise MenuCheckChanged
                    // would fire and check every other operation of the menu as well.
                    _suppressCheckEvents = true;
                    menuChk.IsChecked = true;
                    _suppressCheckEvents = false;
                }
            }
            UpdateGroupStates();
        }

        /// <summary>
        /// Sets each given item's menu box and all of its operation boxes to one value, with events
        /// suppressed throughout. Callers must call UpdateGroupStates afterwards, since group boxes
        /// aren't touched here.
        /// </summary>
        private void SetMenuStates(List<MenuPermissionTree.MenuItem> items, bool on)
        {
            _suppressCheckEvents = true;
            foreach (var item in items)
            {
                CheckBox menuChk;
                if (_menuChecks.TryGetValue(item.Key, out menuChk)) menuChk.IsChecked = on;
                Dictionary<string, CheckBox> opDict;
                if (_opChecks.TryGetValue(item.Key, out opDict))
                    foreach (CheckBox opChk in opDict.Values) opChk.IsChecked = on;
            }
            _suppressCheckEvents = false;
        }

        /// <summary>
        /// Derives each group and module box from its menu boxes only; operation boxes don't count.
        /// All checked gives true, none gives false, and a mix gives null (indeterminate); for
        /// example, 2 of 3 checked gives null. A group with no built items shows false.
        /// </summary>
        private void UpdateGroupStates()
        {
            _suppressCheckEvents = true;
            foreach (var gc in _groupChecks)
            {
                int total = 0, on = 0;
                foreach (var item in gc.Items)
                {
                    CheckBox chk;
                    if (!_menuChecks.TryGetValue(item.Key, out chk)) continue;
                    total++;
                    if (chk.IsChecked == true) on++;
                }
                gc.Box.IsChecked = total == 0 ? false : (on == total ? (bool?)true : (on == 0 ? false : (bool?)null));
            }
            foreach (var mc in _moduleChecks)
            {
                int total = 0, on = 0;
                foreach (var og in mc.Groups)
                {
                    foreach (var item in og.Items)
                    {
                        CheckBox chk;
                        if (!_menuChecks.TryGetValue(item.Key, out chk)) continue;
                        total++;
                        if (chk.IsChecked == true) on++;
                    }
                }
                mc.Box.IsChecked = total == 0 ? false : (on == total ? (bool?)true : (on == 0 ? false : (bool?)null));
            }
            _suppressCheckEvents = false;
        }

        /// <summary>
        /// While true, the checkbox handlers return at once. Every code path that sets boxes in
        /// bulk turns it on first and off afterwards.
        /// </summary>
        private bool _suppressCheckEvents;

        /// <summary>
        /// Walks up the visual tree from the clicked element. It returns true if any ancestor, or
        /// the element itself, is a CheckBox, which covers clicks on the box's inner glyph or text.
        /// </summary>
        private static bool IsInsideCheckBox(object source)
        {
            var current = source as System.Windows.DependencyObject;
            while (current != null)
            {
                if (current is CheckBox) return true;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Posts {userId, menuKeys} built from the current checkboxes and reports the server's
        /// success or error text. Nothing happens when no account has been selected.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedUserId <= 0) return;
            var keys = CollectCheckedKeys();

            try
            {
                var reqBody = new JObject { ["userId"] = _selectedUserId, ["menuKeys"] = keys };
                var result = JObject.Parse(await ApiHelper.PostAsync("/api/user-menu-permissions", reqBody.ToString()));
                if (result["success"]?.Value<bool>() == true)
                    MessageBox.Show("权限设置已保存", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("保存失败：" + (result["error"]?.Value<string>() ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex) { MessageBox.Show("保存权限失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Builds the key list sent to the server. Each checked menu is added by key. For menus
        /// with operations, each checked operation is added as "menu:op", or "menu:__none" when
        /// none are checked, so that a missing operation list can be told apart from "no
        /// operations". Example: menu m with ops a and b, only a checked, gives ["m", "m:a"].
        /// Unchecked menus add nothing, even if some of their operation boxes are still checked.
        /// </summary>
        private JArray CollectCheckedKeys()
        {
            var keys = new JArray();
            foreach (var kv in _menuChecks)
            {
                if (kv.Value.IsChecked != true) continue;
                string menuKey = kv.Key;
                keys.Add(menuKey);
                Dictionary<string, CheckBox> opDict;
                if (_opChecks.TryGetValue(menuKey, out opDict) && opDict.Count > 0)
                {
                    var checkedOps = opDict.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList();
                    if (checkedOps.Count == 0)
                    {
                        keys.Add(menuKey + ":__none");
                    }
                    else
                    {
                        foreach (string opKey in checkedOps)
                            keys.Add(menuKey + ":" + opKey);
                    }
                }
            }
            return keys;
        }

        // --- 权限组 ---
        private async System.Threading.Tasks.Task LoadGroupsAsync()
        {
            try
            {
                var result = JObject.Parse(await ApiHelper.GetAsync("/api/permission-groups"));
                // The previous selection is read before ItemsSource is replaced, because replacing
                // it changes SelectedItem.
                var keep = (GroupCombo.SelectedItem as PermGroup)?.Id ?? 0;
                var list = new List<PermGroup>();
                if (result["success"]?.Value<bool>() == true && result["data"] is JArray data)
                {
                    foreach (var g in data)
                        list.Add(new PermGroup { Id = g["id"]?.Value<int>() ?? 0, Name = g["name"]?.Value<string>() ?? "", MenuKeys = g["menuKeys"]?.Value<string>() ?? "" });
                }
                GroupCombo.ItemsSource = list;
                GroupCombo.SelectedItem = list.FirstOrDefault(g => g.Id == keep) ?? (list.Count > 0 ? list[0] : null);
            }
            catch { }
        }

        /// <summary>
        /// Applies the chosen group's comma-separated keys to the checkboxes only; nothing reaches
        /// the server until the save button is pressed. Empty segments from stray commas are
        /// dropped.
        /// </summary>
        private void BtnApplyGroup_Click(object sender, RoutedEventArgs e)
        {
            var g = GroupCombo.SelectedItem as PermGroup;
            if (g == null) { MessageBox.Show("请先在下拉框选择一个权限组", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var keys = new HashSet<string>((g.MenuKeys ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            ApplyKeyset(keys);
            MessageBox.Show("已应用权限组「" + g.Name + "」，点「保存权限设置」生效", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Like ApplyLoadedPermissionState, but for a group's key set and without admin handling.
        /// Here any operation row for a menu also turns the menu on, even if the bare menu key is
        /// missing. Example: keys {m:a} check m and a and leave b unchecked. Keys {m:__none} check
        /// m with every operation off.
        /// </summary>
        private void ApplyKeyset(HashSet<string> keys)
        {
            _suppressCheckEvents = true;
            List<MenuPermissionTree.MenuItem> allItems = new List<MenuPermissionTree.MenuItem>();
            foreach (var module in MenuPermissionTree.Modules)
                foreach (var group in module.Groups)
                    foreach (var item in group.Items) allItems.Add(item);

            foreach (var item in allItems)
            {
                // Items whose boxes weren't built are skipped, so group keys for unknown menus are
                // ignored.
                if (!_menuChecks.ContainsKey(item.Key)) continue;
                bool menuOn = keys.Contains(item.Key);
                var opDict = _opChecks[item.Key];

                bool isExplicitNone = keys.Contains(item.Key + ":__none");
                bool hasOpRows = isExplicitNone || item.Ops.Any(o => keys.Contains(item.Key + ":" + o.Key));
                if (hasOpRows) menuOn = true;

                _menuChecks[item.Key].IsChecked = menuOn;

                foreach (var op in item.Ops)
                {
                    // Operations are on only if the menu is on and __none is absent. Then either
                    // the operation is listed, or no operation rows exist, in which case all
                    // operations default to on.
                    var opOn = menuOn && !isExplicitNone && (hasOpRows ? keys.Contains(item.Key + ":" + op.Key) : true);
                    opDict[op.Key].IsChecked = opOn;
                }
            }
            _suppressCheckEvents = false;
            // Runs after suppression is lifted; it handles its own suppression while resetting the
            // group and module boxes.
            UpdateGroupStates();
        }

        /// <summary>
        /// Saves the current checkbox state under a new, non-blank name. The key list is sent as a
        /// JSON array. On success the name box is cleared, the list reloaded, and the new group
        /// selected by the id in the response.
        /// </summary>
        private async void BtnSaveAsGroup_Click(object sender, RoutedEventArgs e)
        {
            string name = (GroupNameBox.Text ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("请输入新组名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                GroupNameBox.Focus();
                return;
            }
            try
            {
                var body = new JObject { ["name"] = name, ["menuKeys"] = CollectCheckedKeys() };
                var obj = JObject.Parse(await ApiHelper.PostAsync("/api/permission-groups", body.ToString()));
                if (obj["success"]?.Value<bool>() == true)
                {
                    GroupNameBox.Text = "";
                    // The reload first restores the old selection; the new id from the response
                    // then overrides it when it is positive and found.
                    await LoadGroupsAsync();
                    int newId = obj["data"]?["id"]?.Value<int>() ?? 0;
                    var combo = GroupCombo.ItemsSource as List<PermGroup>;
                    if (newId > 0 && combo != null) GroupCombo.SelectedItem = combo.FirstOrDefault(g => g.Id == newId);
                    MessageBox.Show("权限组「" + name + "」已保存", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show("保存失败：" + (obj["error"]?.Value<string>() ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex) { MessageBox.Show("保存权限组失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Deletes the selected group after a Yes confirmation, then reloads. The deleted id is no
        /// longer present, so the reload falls back to the first group.
        /// </summary>
        private async void BtnDeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            var g = GroupCombo.SelectedItem as PermGroup;
            if (g == null) return;
            if (MessageBox.Show("确定删除权限组「" + g.Name + "」吗？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                var result = JObject.Parse(await ApiHelper.DeleteAsync("/api/permission-groups/" + g.Id));
                if (result["success"]?.Value<bool>() == true)
                {
                    await LoadGroupsAsync();
                    MessageBox.Show("已删除权限组「" + g.Name + "」", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show("删除失败：" + (result["error"]?.Value<string>() ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex) { MessageBox.Show("删除权限组失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Shows the placeholder only while the group name box is empty.
        /// </summary>
        private void GroupNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (GroupNamePlaceholder != null)
                GroupNamePlaceholder.Visibility = string.IsNullOrEmpty(GroupNameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Checks every menu and operation across all modules, then recomputes the group and module
        /// boxes once at the end.
        /// </summary>
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var module in MenuPermissionTree.Modules)
                foreach (var group in module.Groups)
                    SetMenuStates(group.Items, true);
            UpdateGroupStates();
        }

        /// <summary>
        /// Flips each built menu box and sets all of its operations to the menu's new state. Any
        /// earlier per-operation choices are therefore replaced: a menu that turns on gets all of
        /// its operations, and one that turns off loses them all.
        /// </summary>
        private void BtnInvert_Click(object sender, RoutedEventArgs e)
        {
            foreach (var module in MenuPermissionTree.Modules)
                foreach (var group in module.Groups)
                    foreach (var item in group.Items)
                    {
                        CheckBox menuChk;
                        if (!_menuChecks.TryGetValue(item.Key, out menuChk)) continue;
                        bool on = menuChk.IsChecked != true;
                        _suppressCheckEvents = true;
                        menuChk.IsChecked = on;
                        Dictionary<string, CheckBox> opDict;
                        if (_opChecks.TryGetValue(item.Key, out opDict))
                            foreach (CheckBox opChk in opDict.Values) opChk.IsChecked = on;
                        _suppressCheckEvents = false;
                    }
            UpdateGroupStates();
        }

        /// <summary>
        /// Normal account buttons follow theme resources on their own. Only the selected button
        /// needs reapplying, because of its fixed white foreground.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
            if (_selectedAccountBtn != null) ApplyAccountBtnSelectedTheme(_selectedAccountBtn);
        }
    }
}
