/*
 * Supplies the main window's page content and top-bar behaviour. CreateContent maps a menu key to
 * a new page control, asking DocumentCatalog first and falling back to a large switch. It returns
 * null for keys neither one knows. The sidebar highlight is rebuilt from _activeNav by resetting
 * every button and then marking one. The print and engine toggles push their state into every open
 * CashierControl tab. The announcement handlers and the feedback popup call the cloud API through
 * ApiHelper and fill in named XAML elements, resetting the popup's state on each open before
 * loading the last ticket saved for the current page.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using RetailConfigControl = TalraNix.Client.WPF.Controls.RetailConfigControl;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Utils;

namespace TalraNix.Client.WPF.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a fresh control on every call, so each opened tab gets its own instance and no
        /// page is reused. Keys handled by DocumentCatalog win over any matching case below.
        /// Several keys share one control class and differ only by a mode argument. For example
        /// "receipt_printer", "cash_drawer" and "scale_config" all create PeripheralConfigControl
        /// with "printer", "cashdrawer" or "scale".
        /// </summary>
        private FrameworkElement CreateContent(string key)
        {
            // [任务27] 文档单据页先走通用目录；目录未收录的页面继续走下方 switch。
            UserControl docPage = DocumentCatalog.Create(key);
            // A non-null catalog page ends the lookup here, so the switch only ever sees keys the
            // catalog left out.
            if (docPage != null) return docPage;
            // Unknown keys fall through to default and return null, so callers must handle a
            // missing page.
            switch (key)
            {
                case "dashboard":
                    return new DashboardControl();
                case "cashier":
                    return new CashierControl(_username);
                case "product":
                    return new ProductListControl();
                case "category":
                    return new CategoryManageControl();
                // The help and manual keys are also opened straight from the top-bar buttons
                // further down, with these same keys.
                case "system_help":
                    return new SystemHelpControl();
                case "system_manual":
                    return new SystemManualControl();
                case "brand":
                    return new BrandManageControl();
                case "supplier":
                    return new SupplierManageControl();
                case "supplier_category":
                    return new SupplierCategoryManageControl();
                case "wholesale_category":
                    return new WholesaleCategoryManageControl();
                case "wholesale_customer":
                    return new WholesaleCustomerManageControl();
                case "account":
                    return new AccountManageControl();
                case "store":
                    return new StoreManageControl();
                case "retail_orders":
                    return new OrderListControl();
                case "retail_detail":
                    return new OrderDetailControl();
                case "payment_methods":
                    return new PaymentMethodControl();
                case "retail_settings":
                    return new RetailConfigControl();
                case "cashier_cart":
                    return new CashierCartControl();
                case "cashier_display":
                    return new CashierDisplayControl();
                case "cashier_device":
                    return new CashierDeviceControl();
                case "cashier_search":
                    return new CashierSearchControl();
                case "cashier_member":
                    return new CashierMemberControl();
                case "cashier_topup":
                    return new CashierTopupControl();
                case "recharge_receipt_config":
                    return new RechargeReceiptConfigControl();
                case "peripheral_config":
                    return new PeripheralConfigControl();
                case "receipt_printer":
                    return new PeripheralConfigControl("printer");
                case "cash_drawer":
                    return new PeripheralConfigControl("cashdrawer");
                case "scale_config":
                    return new PeripheralConfigControl("scale");
                case "ai_scale":
                    return new AiScaleConfigControl();
                case "receipt_config":
                    return new ReceiptConfigControl();
                case "weigh_config":
                    return new WeighConfigControl();
                case "scale_upload":
                    return new ScaleUploadControl();
                case "system_params":
                    return new SystemParamControl();
                case "inventory_detail":
                    return new InventoryDetailControl();
                case "cost_detail":
                    return new CostDetailControl();
                case "cost_summary":
                    return new CostSummaryControl();
                case "cost_summary_by_doc":
                    return new CostSummaryByDocControl();
                case "cost_gross_profit_detail":
                    return new CostGrossProfitDetailControl();
                case "cost_gross_profit_summary":
                    return new CostGrossProfitSummaryControl();
                case "cost_adjust":
                    return new CostAdjustControl();
                case "promotion_list":
                    return new PromotionListControl();
                case "promotion_realtime":
                    return new PromotionRealtimeControl();
                case "inventory_summary":
                    return new InventorySummaryControl();
                case "inventory_summary_by_doc":
                    return new InventorySummaryByDocControl();
                case "expiry_report":
                    return new ExpiryReportControl();
                case "expiry_register":
                    return new ExpiryReportControl("register");
                case "expiry_flow":
                    return new ExpiryReportControl("flow");
                case "inventory_query":
                    return new InventoryQueryControl();
                case "price_adjustment":
                    return new PriceAdjustmentControl();
                case "price_history":
                    return new PriceHistoryControl();
                case "current_price":
                    return new CurrentPriceControl();
                case "member_category":
                    return new MemberCategoryControl();
                case "member":
                    return new MemberControl();
                // "member_settings" opens the same MemberCategoryControl as "member_category", not
                // MemberSettingsControl.
                case "member_settings":
                    return new MemberCategoryControl();
                // "miniprogram_settings" uses the default MemberSettingsControl, while
                // "mp_member_settings" passes "member" to it.
                case "miniprogram_settings":
                    return new MemberSettingsControl();
                case "mp_member_settings":
                    return new MemberSettingsControl("member");
                case "mp_point_mall_settings":
                    return new PointMallSettingsControl();
                // The point-mall products and categories pages reuse MpZoneControl with the "jfsc"
                // argument plus a sub-page name, while "mp_zones" uses its default form.
                case "mp_point_mall_products":
                    return new MpZoneControl("jfsc", "products");
                case "mp_point_mall_categories":
                    return new MpZoneControl("jfsc", "categories");
                case "mp_point_mall_orders":
                    return new PointMallOrdersControl();
                case "point_rule_settings":
                    return new PointRuleSettingsControl();
                case "product_point_matrix":
                    return new PointMatrixControl();
                case "point_matrix_log":
                    return new PointMatrixLogControl();
                case "product_settings":
                    return new ProductSettingsControl();
                case "sku_manage":
                    return new SkuManageControl();
                case "product_spec_group":
                    return new ProductSpecGroupControl();
                case "product_combo":
                    return new ProductComboControl();
                case "batch_stocktake":
                    return new BatchStocktakeControl();
                case "replenish_summary":
                    return new ReplenishSummaryControl();
                case "pick_summary":
                    return new SortPickSummaryControl();
                case "member_bill":
                    return new MemberBillControl();
                case "member_login":
                    return new MemberLoginControl();
                case "commission":
                    return new CommissionControl();
                case "shop_orders":
                    return new ShopOrdersControl();
                case "shop_settings":
                    return new ShopSettingsControl();
                case "ticket_orders":
                    return new TicketOrdersControl();
                case "ticket_settings":
                    return new TicketSettingsControl();
                case "shop_order_payment":
                    return new ShopOrderPaymentControl();
                case "mp_ops_dashboard":
                    return new MpOpsOverviewControl();
                // These six keys share MpContentControl, which receives the key itself to pick
                // what it shows.
                case "mp_ticket_products":
                case "mp_shop_products":
                case "mp_jzbj_services":
                case "mp_laundry_services":
                case "mp_secondhand_posts":
                case "mp_recycle_categories":
                    return new MpContentControl(key);
                case "mp_zones":
                    return new MpZoneControl();
                // The service-order keys share MpOrdersControl. Only the jzbj, recycle and laundry
                // variants pass a type string.
                case "mp_service_orders":
                    return new MpOrdersControl();
                case "mp_jzbj_orders":
                    return new MpOrdersControl("jzbj");
                case "mp_recycle_orders":
                    return new MpOrdersControl("recycle");
                case "mp_laundry_orders":
                    return new MpOrdersControl("laundry");
                case "access_control":
                    return new AccessControlControl();
                case "balance_adjustment":
                    return new BalanceAdjustmentControl();
                case "member_recharge_rule":
                    return new MemberRechargeRuleControl();
                case "points_adjustment":
                    return new PointsAdjustmentControl();
                case "member_consumption_flow":
                    return new MemberConsumptionFlowControl();
                case "member_consumption_detail":
                    return new MemberConsumptionDetailControl();
                case "member_points_log":
                    return new MemberPointsLogControl();
                case "member_balance_log":
                    return new MemberBalanceLogControl();
                case "special_balance_settings":
                    return new SpecialBalanceSettingsControl();
                case "special_balance_adjustment":
                    return new SpecialBalanceAdjustmentControl();
                case "special_balance_log":
                    return new SpecialBalanceLogControl();
                case "retail_return":
                    return new RetailReturnControl();
                case "menu_permission":
                    return new MenuPermissionControl();
                case "data_maintenance":
                    return new DataMaintenanceControl();
                case "retail_data_cleanup":
                    return new RetailCleanupControl();
                // The one case that builds its page in code in this file rather than through a
                // control class.
                case "system_setting":
                    return CreateSystemSettingControl();
                case "system_info":
                    return new SystemInfoControl();
                case "cloud_status":
                    return new CloudStatusControl();
                case "express_config":
                    return new ExpressSettingsControl();
                case "yeepay_config":
                    return new YeepayConfigControl();
                case "scanpay_config":
                    return new ScanPayConfigControl();
                case "document_setting":
                    return new DocumentSettingsControl();
                case "doc_search_setting":
                    return new DocSearchSettingsControl();
                case "doc_font_setting":
                    return new DocFontSettingsControl();
                case "retail_report":
                    return new RetailReportControl();
                case "retail_cashier_report":
                    return new RetailCashierReportControl();
                case "purchase_report":
                    return new PurchaseReportControl();
                case "purchase_detail":
                    return new PurchaseDetailControl();
                case "purchase_summary":
                    return new PurchaseSummaryControl();
                case "supplier_bill_query":
                    return new SupplierBillQueryControl();
                case "customer_bill":
                    return new CustomerBillControl();
                case "purchase_analysis":
                    return new PurchaseAnalysisControl();
                case "wholesale_detail":
                    return new WholesaleDetailControl();
                // Both wholesale summary keys open the same hub, which receives whether each of
                // the two sub-menus is visible. The last argument is the starting index: 0 for
                // "wholesale_summary" and 1 for "wholesale_purchase_summary".
                case "wholesale_summary":
                    return new WholesaleSummaryHubControl(
                        IsMenuVisible("wholesale_summary"),
                        IsMenuVisible("wholesale_purchase_summary"),
                        0);
                case "wholesale_purchase_summary":
                    return new WholesaleSummaryHubControl(
                        IsMenuVisible("wholesale_summary"),
                        IsMenuVisible("wholesale_purchase_summary"),
                        1);
                case "wholesale_report":
                    return new WholesaleReportControl();
                case "wholesale_analysis":
                    return new WholesaleAnalysisControl();
                case "payable_ledger":
                    return new PayableLedgerControl();
                case "payable_detail":
                    return new PayableDetailControl();
                case "receivable_ledger":
                    return new ReceivableLedgerControl();
                case "receivable_detail":
                    return new ReceivableDetailControl();
                case "data_import":
                    return new DataImportControl();
                case "retail_payment_report":
                    return new RetailPaymentReportControl();
                case "shift_detail":
                    return new ShiftDetailControl();
                case "shift_summary":
                    return new ShiftSummaryControl();
                case "gross_profit_detail":
                    return new ReferenceGrossProfitDetailControl();
                case "gross_profit_summary":
                    return new ReferenceGrossProfitSummaryControl();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds a read-only information page with a scrollable heading and one wrapped note. It
        /// has no inputs or saved state. The brushes are looked up once through ThemeManager.Brush
        /// when the page is built.
        /// </summary>
        private FrameworkElement CreateSystemSettingControl()
        {
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = ThemeManager.Brush("AppBg")
            };

            StackPanel panel = new StackPanel
            {
                Margin = new Thickness(40, 30, 40, 30)
            };

            panel.Children.Add(new TextBlock
            {
                Text = "系统设置",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeManager.Brush("TextPrimary"),
                Margin = new Thickness(0, 0, 0, 24)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "客户名称与手机号请在服务端启动时设置，"
                    + "或在中转服务面板的「客户」页中修改。",
                FontSize = 13,
                Foreground = ThemeManager.Brush("TextSecondary"),
                TextWrapping = TextWrapping.Wrap
            });

            scroll.Content = panel;
            return scroll;
        }

        /// <summary>
        /// Rebuilds the sidebar highlight from _activeNav. Every button is reset first, so at most
        /// one stays highlighted afterwards.
        /// </summary>
        private void UpdateNavHighlight()
        {
            // 清除所有导航按钮的高亮
            foreach (Button nav in _navButtons)
            {
                // Resetting all buttons, not just the one highlighted last, clears any stale
                // highlight even if _activeNav skipped several modules.
                ResetNavStyle(nav);
            }

            // 高亮当前模块
            Button activeBtn = null;
            // Any _activeNav value not listed here, including null, leaves activeBtn null, so no
            // button ends up highlighted.
            switch (_activeNav)
            {
                case "dashboard": activeBtn = NavDashboard; break;
                case "cashier": activeBtn = NavCashier; break;
                case "retail": activeBtn = NavRetail; break;
                case "mp_ops": activeBtn = NavMpOps; break;
                case "archive": activeBtn = NavArchive; break;
                case "management": activeBtn = NavManagement; break;
                case "document": activeBtn = NavDocument; break;
                case "stock": activeBtn = NavStock; break;
                case "expiry": activeBtn = NavExpiry; break;
                case "price": activeBtn = NavPrice; break;
                case "promotion": activeBtn = NavPromotion; break;
                case "report": activeBtn = NavReport; break;
                case "member": activeBtn = NavMember; break;
                case "purchase": activeBtn = NavPurchase; break;
                case "wholesale": activeBtn = NavWholesale; break;
                case "chain": activeBtn = NavChain; break;
                case "tools": activeBtn = NavTools; break;
            }

            if (activeBtn != null)
            {
                // A resource reference, not a fixed brush, lets the highlight follow a theme
                // change without calling this method again.
                activeBtn.SetResourceReference(Control.BackgroundProperty, "SidebarActive");
                SetNavTextResource(activeBtn, "SidebarActiveText");
            }
        }

        /// <summary>
        /// The background is set as a fixed transparent brush, which replaces any earlier
        /// SidebarActive resource reference on the button. The text goes back to the SidebarText
        /// resource.
        /// </summary>
        private void ResetNavStyle(Button nav)
        {
            nav.Background = Brushes.Transparent;
            SetNavTextResource(nav, "SidebarText");
        }

        /// <summary>
        /// Recolours only the TextBlocks that are direct children of a StackPanel content. Buttons
        /// whose content is not a StackPanel, and TextBlocks nested deeper, are left as they are.
        /// </summary>
        private void SetNavTextResource(Button nav, string resourceKey)
        {
            StackPanel sp = nav.Content as StackPanel;
            if (sp != null)
            {
                foreach (object child in sp.Children)
                {
                    TextBlock tb = child as TextBlock;
                    if (tb != null)
                    {
                        tb.SetResourceReference(TextBlock.ForegroundProperty, resourceKey);
                    }
                }
            }
        }

        /// <summary>
        /// [任务74] 顶栏「打印」开关切换
        /// </summary>
        private void BtnPrintToggle_Changed(object sender, RoutedEventArgs e)
        {
            // The sender is assumed to be a ToggleButton. InitTopBarToggles also calls this
            // directly, passing the button and a null event argument.
            ToggleButton tb = sender as ToggleButton;
            // A null IsChecked (indeterminate) counts as off.
            bool isOn = tb.IsChecked == true;
            tb.Content = isOn ? "打印:开" : "打印:关";
            tb.Background = isOn ? ThemeManager.Brush("SuccessBg") : ThemeManager.Brush("DangerBg");
            tb.Foreground = isOn ? ThemeManager.Brush("Success") : ThemeManager.Brush("Danger");
            // 通知所有收银台实例
            foreach (TabInfo tab in _tabs)
            {
                // Only tabs whose content is a CashierControl are told. Other tabs are skipped.
                CashierControl cc = tab.Content as CashierControl;
                if (cc != null) cc.SetAutoPrint(isOn);
            }
        }

        /// <summary>
        /// [任务74] 顶栏「引擎」开关切换
        /// </summary>
        private void BtnEngineToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Mirrors the print toggle: the same label, colour and broadcast logic, but it calls
            // SetAiEnabled on each cashier tab instead.
            ToggleButton tb = sender as ToggleButton;
            bool isOn = tb.IsChecked == true;
            tb.Content = isOn ? "引擎:开" : "引擎:关";
            tb.Background = isOn ? ThemeManager.Brush("SuccessBg") : ThemeManager.Brush("DangerBg");
            tb.Foreground = isOn ? ThemeManager.Brush("Success") : ThemeManager.Brush("Danger");
            // 通知所有收银台实例
            foreach (TabInfo tab in _tabs)
            {
                CashierControl cc = tab.Content as CashierControl;
                if (cc != null) cc.SetAiEnabled(isOn);
            }
        }

        /// <summary>
        /// [任务74] 初始化顶栏开关状态（登录后调用）
        /// </summary>
        public void InitTopBarToggles(bool autoPrint, bool aiAvailable, bool aiEnabled)
        {
            // Setting IsChecked and then calling the handler directly applies the label, colours
            // and cashier notification whether or not the property change raised an event of its
            // own.
            BtnPrintToggle.IsChecked = autoPrint;
            BtnPrintToggle_Changed(BtnPrintToggle, null);
            // When the engine is unavailable the toggle is hidden and its handler is not run, so
            // aiEnabled is ignored and cashier tabs receive no SetAiEnabled call from here.
            if (aiAvailable)
            {
                BtnEngineToggle.Visibility = Visibility.Visible;
                BtnEngineToggle.IsChecked = aiEnabled;
                BtnEngineToggle_Changed(BtnEngineToggle, null);
            }
            else
            {
                BtnEngineToggle.Visibility = Visibility.Collapsed;
            }
        }

        // [帮助] 顶栏「系统说明」——直接打开内置的「系统说明」标签页
        private void BtnSystemHelp_Click(object sender, RoutedEventArgs e)
        {
            // The fourth argument is the same key that CreateContent resolves to
            // SystemHelpControl.
            OpenTab("system_help", "系统说明", false, "system_help");
        }

        // [帮助] 顶栏「使用手册」——直接打开内置的「操作说明书」标签页
        private void BtnSystemManual_Click(object sender, RoutedEventArgs e)
        {
            // Resolves through CreateContent's "system_manual" case to SystemManualControl.
            OpenTab("system_manual", "操作说明书", false, "system_manual");
        }

        // [任务45] 顶栏「公告」——弹出公告窗
        private void BtnAnnouncement_Click(object sender, RoutedEventArgs e)
        {
            ShowAnnouncementDialog();
        }

        /// <summary>拉取公告列表；有公告则弹出公告窗，否则提示暂无公告。</summary>
        private async void ShowAnnouncementDialog()
        {
            try
            {
                string announcementsResp = await ApiHelper.GetAsync("/api/cloud/announcements", 10000);
                // JObject.Parse throws if the reply is not a JSON object, which lands in the
                // catch. A "data" member that is missing or not an array gives null and is treated
                // as no announcements.
                JArray dataList = JObject.Parse(announcementsResp)["data"] as JArray;

                if (dataList != null && dataList.Count > 0)
                {
                    // Shown modally with this window as owner, so the method returns only after
                    // the dialog closes.
                    AnnouncementDialog dlg = new AnnouncementDialog(dataList) { Owner = this };
                    dlg.ShowDialog();
                    return;
                }

                MessageBox.Show("暂无公告", "公告",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("获取公告失败: " + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 启动公告角标轮询：每 5 分钟刷新一次，启动时先刷新一次。
        /// </summary>
        private async void StartAnnouncementPolling()
        {
            _announcementTimer = new DispatcherTimer();
            _announcementTimer.Interval = TimeSpan.FromMinutes(5);
            _announcementTimer.Tick += async (s, e) => { await RefreshAnnouncementBadge(); };
            _announcementTimer.Start();
            await RefreshAnnouncementBadge();
        }

        /// <summary>
        /// Sets the unread count to zero and then updates the badge from it, so after this call the
        /// badge is collapsed.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAnnouncementBadge()
        {
            _unreadAnnouncementCount = 0;
            UpdateAnnouncementBadge();
        }

        /// <summary>
        /// Shows the badge only for a positive count and caps the label at two characters. For
        /// example, 3 shows "3", 12 shows "9+", and 0 or less collapses the badge.
        /// </summary>
        private void UpdateAnnouncementBadge()
        {
            if (_unreadAnnouncementCount > 0)
            {
                AnnouncementBadge.Visibility = Visibility.Visible;
                AnnouncementBadgeText.Text = _unreadAnnouncementCount > 9 ? "9+" : _unreadAnnouncementCount.ToString();
            }
            else
            {
                AnnouncementBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// [任务63] 打开反馈/建议弹窗：为当前正在看的页面带出上次反馈内容（可修改再提交）。
        /// 同一账号+同一页面地址始终只保留一条，提交会覆盖，页面内容未处理前都能改。
        /// </summary>
        private async void BtnFeedbackFab_Click(object sender, RoutedEventArgs e)
        {
            if (FeedbackFabBreathBegun != null)
            {
                // Removes the button's breathing animation once it has been clicked. This is
                // skipped when the begin action is not present.
                FeedbackFabBreathBegun.Storyboard.Remove(BtnFeedbackFab);
            }
            // The page key is the lookup key sent to the server, so tickets are grouped by user
            // plus this key.
            _feedbackSourceUrl = BuildPagePathKey();         // 页面地址基准：带上当前标签页 Key
            _feedbackSourceTitle = BuildPagePathText();      // 位置说明：当前模块 / 页面 / 标签页
            _lastSavedContent = null;
            _feedbackTicketId = 0;
            _feedbackReplyContent = null;
            _feedbackReplyAt = null;
            // The supplement flags are cleared here and worked out again from the fetched ticket
            // below.
            _feedbackSupplementMode = false;
            _feedbackSupplementSubmitted = false;
            // 重置截图区（去掉上次关反馈弹窗后还残留的缩略图）
            _feedbackShotBase64 = null;
            ImgFeedbackShot.Source = null;
            FeedbackShotPreview.Visibility = Visibility.Collapsed;
            BtnFeedbackShotDel.Visibility = Visibility.Collapsed;
            BtnFeedbackShot.Content = "📷 添加截图";
            // 重置回复区（去掉上次弹窗残留的回复）
            ShowFeedbackReplyPanel(null, null, null);
            TxtFeedbackHint.Text = "把遇到的问题、BUG 或想要的功能写在下面，开发人员会定期查看处理；未处理的这段时间里你可以随时修改。";
            BtnFeedbackPopupSubmit.Content = "提 交";
            TxtFeedbackPopupLocation.Text = string.IsNullOrEmpty(_feedbackSourceTitle)
                ? "📍 位置：未指定"
                : "📍 " + _feedbackSourceTitle;
            TxtFeedbackPopupContent.Text = "";
            SetFeedbackStatus("正在读取上次内容...", null);
            // 未读取完上次内容前不让提交，防止误提交空内容把旧反馈覆盖掉
            BtnFeedbackPopupSubmit.IsEnabled = false;
            FeedbackPopupMask.Visibility = Visibility.Visible;

            // Uses "admin" as the user id when the session has no username, so such lookups all
            // share that id.
            string userId = CurrentSession.Username ?? "admin";
            try
            {
                string resp = await ApiHelper.GetAsync(
                    "/api/cloud/feedback/tickets?user_id=" + Uri.EscapeDataString(userId) +
                    "&page_url=" + Uri.EscapeDataString(_feedbackSourceUrl ?? ""), 10000);
                JArray items = null;
                // A malformed reply is caught here and treated like an empty list, so it falls to
                // the blank-entry branch rather than the outer catch.
                try { items = JObject.Parse(resp)["data"] as JArray; } catch { items = null; }
                // Only the first array element is used as "the last" ticket. If it is not a JSON
                // object, last is null.
                JObject last = (items != null && items.Count > 0) ? items[0] as JObject : null;
                string content = (last != null) ? last.Value<string>("content") : null;
                if (last != null)
                {
                    // A missing or null id gives 0, the same as "no ticket".
                    _feedbackTicketId = last.Value<int?>("id") ?? 0;
                    _feedbackReplyContent = last.Value<string>("reply_content");
                    _feedbackReplyAt = last.Value<string>("reply_at_display");
                    string lastFollowup = last.Value<string>("followup_content");
                    string lastFollowupAt = last.Value<string>("followup_at_display");
                    // Supplement mode needs a non-empty reply plus either no follow-up yet or a
                    // reply time that sorts after the follow-up time. The times are compared as
                    // their display strings with ordinal ordering, which matches time order only
                    // if those strings sort chronologically. Example: a reply with no follow-up
                    // turns the mode on, while a follow-up whose display time sorts after the
                    // reply's turns it off.
                    _feedbackSupplementMode = !string.IsNullOrEmpty(_feedbackReplyContent)
                        && (string.IsNullOrEmpty(lastFollowup)
                            || string.Compare(_feedbackReplyAt ?? "", lastFollowupAt ?? "", StringComparison.Ordinal) > 0);
                    ShowFeedbackReplyPanel(_feedbackReplyContent, _feedbackReplyAt, lastFollowup);
                    // Awaited so the screenshot preview is filled in before the status text and
                    // focus are set.
                    await ShowSavedShot(last.Value<string>("screenshot_url"));
                }
                // Supplement mode wins over filling in content: the text box stays empty for new
                // follow-up text, and _lastSavedContent stays null.
                if (_feedbackSupplementMode)
                {
                    TxtFeedbackHint.Text = "开发人员给你留了一条回复（见上方），请把补充说明写在下面的框里，点「提 交 补 充」发送。";
                    BtnFeedbackPopupSubmit.Content = "提 交 补 充";
                    SetFeedbackStatus("开发人员给你留了回复，请写补充说明", null);
                }
                else if (!string.IsNullOrEmpty(content))
                {
                    // Remembers the loaded text so later code can compare it with what the user
                    // types.
                    _lastSavedContent = content;
                    TxtFeedbackPopupContent.Text = content;
                    SetFeedbackStatus("已带出你在这页上次保存的内容；不改可直接关闭，改完记得点「提 交」重新保存", null);
                }
                else
                {
                    SetFeedbackStatus("写好后点「提交」保存；处理前可随时回来修改", null);
                }
            }
            catch
            {
                SetFeedbackStatus("读取上次内容失败，提交不受影响", null);
            }
            // Reached after success or failure alike, so submit is never left disabled once
            // loading has finished.
            BtnFeedbackPopupSubmit.IsEnabled = true;
            TxtFeedbackPopupContent.Focus();
            // Places the caret after any filled-in content so typing continues at the end.
            TxtFeedbackPopupContent.CaretIndex = TxtFeedbackPopupContent.Text.Length;
        }

        /// <summary>收起反馈弹窗。</summary>
        private void HideFeedbackPopup()
        {
            FeedbackPopupMask.Visibility = Visibility.Collapsed;
        }

        /// <summary>把已保存的截图载入预览区。</summary>
        private async System.Threading.Tasks.Task ShowSavedShot(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            BitmapImage img = await FeedbackShotHelper.LoadFromUrlAsync(url);
            if (img == null) return;
            ImgFeedbackShot.Source = img;
            FeedbackShotPreview.Visibility = Visibility.Visible;
            BtnFeedbackShotDel.Visibility = Visibility.Visible;
            // With a saved shot present, the add button now offers to retake the screenshot
            // instead.
            BtnFeedbackShot.Content = "📷 重新截图";
        }
    }
}
