/*
 * Maps every document page key to its label, badge text, colour, family and a factory, so a page
 * is built only when a menu item asks for it. The same code also wraps up saving and closing of
 * editor tabs. DocumentCatalog builds a static list once and indexes it by Key. It answers lookups
 * by key or by family, and gives the parent list menu for a family. DocumentEditHelper finds the
 * hosting MainWindow so it can mark, retitle or close a tab after a save. It also adds a
 * close-and-new button beside an editor's close button once the editor has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 单据分区目录：把所有现用单据+商品页以 Key 编号，点击左侧二级菜单时按需挂载（懒加载）。
    /// </summary>
    public static class DocumentCatalog
    {
        /// <summary>
        /// One catalog entry. All fields are plain public fields set by the object initializers in
        /// All, and Key must be unique across the list.
        /// </summary>
        public sealed class DocDef
        {
            public string Key;
            public string Label;
            public string ShortLabel;     // 例如 "订单"、"入库"，用来生成角标
            public string Color;          // 例如 "#0EA5E9"
            public Family Family;         // 家族，兄弟页一键切换
            /// <summary>
            /// Invoked on each Create call, and each lambda news up a control, so every call
            /// returns a fresh instance rather than a cached one.
            /// </summary>
            public Func<UserControl> Factory;
        }

        // 家族：同家族的单据页之间才显示角标切换导航条
        public enum Family
        {
            PurchaseNormal,
            PurchaseFund,
            DocumentNormal,
            DocumentFund,
            ChainNormal,
            ChainFund,
            WholesaleNormal,
            WholesaleFund,
        }

        /// <summary>
        /// List order matters: ByFamily and Keys return entries in this order. TradePlanControl,
        /// AdvanceManageControl and AdvanceOffsetControl each back two entries, told apart only by
        /// the string passed to their constructor.
        /// </summary>
        public static readonly List<DocDef> All = new List<DocDef>
        {
            // 采购（业务单据蓝 / 资金单据绿）
            new DocDef { Key="buy_order",          Label="采购订单",   ShortLabel="订单", Color="#0EA5E9", Family=Family.PurchaseNormal, Factory=()=>new BuyOrderControl() },
            new DocDef { Key="purchase_order",     Label="采购入库单", ShortLabel="入库", Color="#3B82F6", Family=Family.PurchaseNormal, Factory=()=>new PurchaseOrderControl() },
            new DocDef { Key="purchase_return",    Label="采购退货单", ShortLabel="退货", Color="#EF4444", Family=Family.PurchaseNormal, Factory=()=>new PurchaseReturnControl() },
            new DocDef { Key="purchase_plan",      Label="采购计划",   ShortLabel="计划", Color="#6366F1", Family=Family.PurchaseNormal, Factory=()=>new TradePlanControl("purchase") },
            new DocDef { Key="supplier_payment",   Label="采购付款",   ShortLabel="付款", Color="#10B981", Family=Family.PurchaseFund,   Factory=()=>new SupplierPaymentControl() },
            new DocDef { Key="advance_pay_manage", Label="预付款管理", ShortLabel="预付", Color="#14B8A6", Family=Family.PurchaseFund,   Factory=()=>new AdvanceManageControl("pay") },
            new DocDef { Key="advance_pay_offset", Label="预付冲应付", ShortLabel="冲抵", Color="#0D9488", Family=Family.PurchaseFund,   Factory=()=>new AdvanceOffsetControl("pay") },
            // 单据
            new DocDef { Key="inventory_adjustment", Label="库存调整单", ShortLabel="调整",  Color="#F59E0B", Family=Family.DocumentNormal, Factory=()=>new InventoryAdjustmentControl() },
            new DocDef { Key="damage_order",         Label="报损单",     ShortLabel="报损",  Color="#EF4444", Family=Family.DocumentNormal, Factory=()=>new DamageOrderControl() },
            new DocDef { Key="stocktake_order",      Label="快速盘点单", ShortLabel="盘点",  Color="#10B981", Family=Family.DocumentNormal, Factory=()=>new StocktakeOrderControl() },
            new DocDef { Key="other_finance",        Label="其它收支",   ShortLabel="收支",  Color="#F97316", Family=Family.DocumentFund,   Factory=()=>new OtherFinanceControl() },
            // 连锁门店
            new DocDef { Key="replenish_order", Label="补货单",       ShortLabel="补货",   Color="#0EA5E9", Family=Family.ChainNormal, Factory=()=>new ReplenishOrderControl() },
            new DocDef { Key="replenish_return",Label="补货退货单",   ShortLabel="补退",   Color="#EF4444", Family=Family.ChainNormal, Factory=()=>new ReplenishReturnControl() },
            new DocDef { Key="delivery_order",  Label="配送单",       ShortLabel="配送",   Color="#3B82F6", Family=Family.ChainNormal, Factory=()=>new DeliveryOrderControl() },
            new DocDef { Key="transfer_order",  Label="调拨单",       ShortLabel="调拨",   Color="#8B5CF6", Family=Family.ChainNormal, Factory=()=>new TransferOrderControl() },
            new DocDef { Key="sort_order",      Label="分拣单",       ShortLabel="分拣",   Color="#F97316", Family=Family.ChainNormal, Factory=()=>new SortOrderControl() },
            new DocDef { Key="store_delivery_bill", Label="门店间配送应收", ShortLabel="应收", Color="#0891B2", Family=Family.ChainFund, Factory=()=>new StoreDeliveryBillControl() },
            new DocDef { Key="store_balance_log",   Label="门店余额流水",   ShortLabel="余额", Color="#0D9488", Family=Family.ChainFund, Factory=()=>new StoreBalanceRecordControl() },
            new DocDef { Key="store_settlement_bill",Label="门店结算单",     ShortLabel="结算", Color="#7C3AED", Family=Family.ChainFund, Factory=()=>new StoreSettlementBillControl() },
            // 批发（业务单据橙 / 资金单据绿）
            new DocDef { Key="sale_order",          Label="销售订单",   ShortLabel="订单", Color="#FB923C", Family=Family.WholesaleNormal, Factory=()=>new SaleOrderControl() },
            new DocDef { Key="wholesale_order",     Label="批发出库单", ShortLabel="出库", Color="#F97316", Family=Family.WholesaleNormal, Factory=()=>new WholesaleOrderControl() },
            new DocDef { Key="wholesale_return",    Label="批发退货单", ShortLabel="退货", Color="#EF4444", Family=Family.WholesaleNormal, Factory=()=>new WholesaleReturnControl() },
            new DocDef { Key="wholesale_plan",      Label="批发计划",   ShortLabel="计划", Color="#8B5CF6", Family=Family.WholesaleNormal, Factory=()=>new TradePlanControl("wholesale") },
            new DocDef { Key="wholesale_settlement",Label="批发收款",   ShortLabel="收款", Color="#0D9488", Family=Family.WholesaleFund,   Factory=()=>new WholesaleSettlementControl() },
            new DocDef { Key="advance_receipt_manage", Label="预收款管理", ShortLabel="预收", Color="#14B8A6", Family=Family.WholesaleFund, Factory=()=>new AdvanceManageControl("receipt") },
            new DocDef { Key="advance_receipt_offset", Label="预收冲应收", ShortLabel="冲抵", Color="#0D9488", Family=Family.WholesaleFund, Factory=()=>new AdvanceOffsetControl("receipt") },
        };

        /// <summary>
        /// Built during static initialization from All. A repeated Key would make ToDictionary
        /// throw, and the class would then fail to initialize on first use.
        /// </summary>
        private static readonly Dictionary<string, DocDef> ByKey = All.ToDictionary(d => d.Key);

        /// <summary>
        /// Exact, case-sensitive match with the default string comparer. def is null when the key
        /// is unknown.
        /// </summary>
        public static bool TryGet(string key, out DocDef def) => ByKey.TryGetValue(key, out def);

        /// <summary>按 Key 挂载页面（懒加载）。未知 Key 返回 null。</summary>
        public static UserControl Create(string key)
        {
            // A null key throws ArgumentNullException from the dictionary rather than returning
            // null.
            if (!ByKey.TryGetValue(key, out var d)) return null;
            return d.Factory();
        }

        /// <summary>
        /// Lazily evaluated, so it filters All again each time the result is enumerated.
        /// </summary>
        public static IEnumerable<DocDef> ByFamily(Family family) => All.Where(d => d.Family == family);

        /// <summary>
        /// Example: Keys(Family.PurchaseNormal, Family.PurchaseFund) yields the seven purchase
        /// keys, from buy_order to advance_pay_offset, in list order. Called with no families, it
        /// yields an empty array.
        /// </summary>
        public static string[] Keys(params Family[] families) =>
            All.Where(d => families.Contains(d.Family)).Select(d => d.Key).ToArray();

        /// <summary>单据页所属的列表菜单。</summary>
        public static string ParentNav(Family family)
        {
            switch (family)
            {
                case Family.WholesaleNormal:
                case Family.WholesaleFund:
                    return "wholesale";
                case Family.ChainNormal:
                case Family.ChainFund:
                    return "chain";
                case Family.PurchaseNormal:
                case Family.PurchaseFund:
                    return "purchase";
                default:
                    // DocumentNormal and DocumentFund land here, as would any family added later
                    // without its own case.
                    return "document";
            }
        }
    }

    /// <summary>
    /// 新增/编辑单据页的公共逻辑：
    /// Finish —— 保存收尾：按单据设置决定是否回列表；回列表则关闭本标签，保存成功时再刷新；
    ///   不回列表则留在编辑页，刷新数据并把标题从「新建x/复制x」改为「编辑x」。
    /// AttachCloseAndNew —— 在单据编辑页「关闭不保存」右侧追加「关闭并新增」按钮；
    ///   先触发原关闭按钮（沿用各页自己的关闭逻辑），下一拍若本页确已关闭，再调 reopenNew() 拉起空白新页。
    /// </summary>
    public static class DocumentEditHelper
    {
        /// <summary>
        /// 保存收尾：成功时标记已保存，再按设置留在编辑页或关闭本页。
        /// </summary>
        public static void Finish(System.Windows.FrameworkElement host, string tabKey, string tabTitle,
                                   string docKey, bool success, Action reload)
        {
            // Looks for the MainWindow in three steps: the window holding host, then the
            // application's main window, then any open window of that type. If none is found the
            // method does nothing, not even closing the tab.
            var mw = System.Windows.Window.GetWindow(host) as Views.MainWindow;
            if (mw == null) mw = System.Windows.Application.Current?.MainWindow as Views.MainWindow;
            if (mw == null && System.Windows.Application.Current != null)
                foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                    if (w is Views.MainWindow wm) { mw = wm; break; }
            if (mw == null) return;
            // On success the tab is marked saved before it is either retitled or closed.
            if (success) mw.MarkTabSaved(tabKey);
            // The else branch also runs when success is false: the tab is closed, but MarkTabSaved
            // and reload are both skipped.
            if (success && !Services.DocumentSettings.ShouldReturnToList(docKey))
            {
                // 「保存不跳出」：留在编辑页；有刷新动作就重拉数据，标题从「新建x/复制x」迁到「编辑x」
                if (reload != null) reload();
                // Only the first two characters are swapped, so 新建采购订单 becomes 编辑采购订单. A null or
                // empty title, or one with any other prefix, is kept as it is.
                var newTitle = string.IsNullOrEmpty(tabTitle) ? tabTitle
                    : (tabTitle.StartsWith("新建") || tabTitle.StartsWith("复制") ? "编辑" + tabTitle.Substring(2) : tabTitle);
                mw.SetTabTitle(tabKey, newTitle);
            }
            else
            {
                // 关闭本页；保存成功时再刷新
                mw.CloseCustomTab(tabKey);
                // Here reload runs after CloseCustomTab, whereas in the stay branch it runs before
                // the retitle.
                if (success) reload?.Invoke();
            }
        }

        /// <summary>以保存后的单据编号 int 传参的重载：>0 视为成功。</summary>
        public static void Finish(System.Windows.FrameworkElement host, string tabKey, string tabTitle,
                                   string docKey, int savedId, Action reload) =>
            Finish(host, tabKey, tabTitle, docKey, savedId > 0, reload);

        /// <summary>
        /// Hooks Loaded instead of acting at once, because the close button is found by walking the
        /// visual tree, which is only populated once the editor has loaded.
        /// </summary>
        public static void AttachCloseAndNew(System.Windows.FrameworkElement editor, Action reopenNew)
        {
            if (editor == null || reopenNew == null) return;
            // Loaded can fire again when the editor is re-added to a tree, and this flag stops a
            // second button from being inserted. It stays false while no suitable close button is
            // found, so a later load can retry.
            bool attached = false;
            editor.Loaded += (s, e) =>
            {
                if (attached) return;
                var closeBtn = FindCloseButton(editor);
                if (closeBtn == null) return;
                // Only a close button sitting directly in a Panel is handled; otherwise nothing is
                // added.
                if (!(closeBtn.Parent is System.Windows.Controls.Panel panel)) return;
                attached = true;

                // Copies the close button's style, template, brushes and font so both buttons look
                // alike. The margin leaves an 8-unit gap on the left.
                var newBtn = new System.Windows.Controls.Button
                {
                    Content = "关闭并新增",
                    ToolTip = "关掉本单后立刻新开一张空白单据",
                    Style = closeBtn.Style,
                    Template = closeBtn.Template,
                    Background = closeBtn.Background,
                    Foreground = closeBtn.Foreground,
                    BorderBrush = closeBtn.BorderBrush,
                    BorderThickness = closeBtn.BorderThickness,
                    Padding = closeBtn.Padding,
                    FontSize = closeBtn.FontSize,
                    FontWeight = closeBtn.FontWeight,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    MinWidth = closeBtn.MinWidth,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0),
                };
                // Set on click and cleared by the queued check, so the check acts at most once per
                // click.
                bool pending = false;
                newBtn.Click += (bs, be) =>
                {
                    pending = true;
                    // Raising Click runs the close button's own handlers synchronously, including
                    // any prompt or refusal, before the check below is queued.
                    closeBtn.RaiseEvent(new System.Windows.RoutedEventArgs(
                        System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    // 这条 BeginInvoke 在原关闭按钮的处理之后执行；
                    // 编辑器已从可视树卸下(IsLoaded==false)才认为真的关了。
                    editor.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (!pending) return;
                        pending = false;
                        if (editor.IsLoaded) return; // 没关（保存失败/被拦/脏数据）→ 不开新单
                        // Exceptions from reopenNew are swallowed so they do not escape the
                        // dispatcher callback.
                        try { reopenNew(); } catch { }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                };

                // 把“关闭并新增”按钮插到“关闭不保存”的兄弟位置；在 Grid 中则与关闭按钮一起放进横排 StackPanel，
                // 水平/垂直对齐沿用关闭按钮
                int idx = panel.Children.IndexOf(closeBtn);
                // In a Grid the new button would share the close button's cell and overlap it. So
                // the close button is moved into a horizontal StackPanel that takes its old row,
                // column and child index.
                if (panel is System.Windows.Controls.Grid g)
                {
                    int col = System.Windows.Controls.Grid.GetColumn(closeBtn);
                    int row = System.Windows.Controls.Grid.GetRow(closeBtn);
                    // The close button is removed from the Grid first, because an element can have
                    // only one logical parent and adding it to the StackPanel would otherwise
                    // fail.
                    g.Children.RemoveAt(idx);
                    var sp = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        HorizontalAlignment = closeBtn.HorizontalAlignment,
                        VerticalAlignment = closeBtn.VerticalAlignment,
                    };
                    System.Windows.Controls.Grid.SetColumn(sp, col);
                    System.Windows.Controls.Grid.SetRow(sp, row);
                    // Zeroed so the close button's old margin does not offset the pair inside the
                    // new panel. The new button keeps its own 8-unit left margin.
                    closeBtn.Margin = new System.Windows.Thickness(0);
                    sp.Children.Add(closeBtn);
                    sp.Children.Add(newBtn);
                    g.Children.Insert(idx, sp);
                }
                else if (idx >= 0) panel.Children.Insert(idx + 1, newBtn);
                else panel.Children.Add(newBtn);
            };
        }

        /// <summary>
        /// Depth-first search in visual-tree order that returns the first Button named BtnCancel or
        /// BtnClose, or whose string content starts with 关闭. Buttons that do not match are not
        /// searched inside, and non-string content counts as empty.
        /// </summary>
        private static System.Windows.Controls.Button FindCloseButton(System.Windows.DependencyObject root)
        {
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is System.Windows.Controls.Button b)
                {
                    string name = b.Name ?? "", content = b.Content as string ?? "";
                    if (name == "BtnCancel" || name == "BtnClose" ||
                        content.StartsWith("关闭")) return b;
                }
                else
                {
                    var r = FindCloseButton(child);
                    if (r != null) return r;
                }
            }
            return null;
        }
    }
}
