/*
 * Shows an in-app help manual inside a WPF user control, rebuilding the content area for one
 * section at a time. A section key, either from a navigation button's Tag or the default
 * "Dashboard", goes to ShowSection. ShowSection records the key, moves the highlight to the button
 * named "BtnNav_" plus that key, and replaces ContentHost.Content with a freshly built StackPanel.
 * Colors are read from the private color properties only while elements are being created. A theme
 * change therefore has to rebuild the current section (ApplyTheme does this), because existing
 * elements are never recolored in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Controls
{
    public partial class SystemManualControl : UserControl
    {
        /// <summary>
        /// The navigation button currently highlighted. It is remembered so its local Background
        /// can be cleared when another section is shown, and it stays null until a button matching
        /// a section key has been found.
        /// </summary>
        private Button _activeNavBtn;
        /// <summary>
        /// Defaults to false, so the light-theme literals in TitleColor and TipFgColor are used
        /// until ApplyTheme(true) is called.
        /// </summary>
        private bool _isDark;

        /// <summary>主题切换时刷新按钮与正文颜色</summary>
        public void ApplyTheme(bool isDark)
        {
            // The flag must be stored before rebuilding, because the color properties read _isDark
            // only while ShowSection creates the new elements.
            _isDark = isDark;
            // Re-renders whatever section is current; before any click this is "Dashboard" thanks
            // to the field initializer, so a call that arrives before Loaded still has a valid
            // key.
            ShowSection(_currentSection);
        }

        // ──色值──
        private string TitleColor            { get { return _isDark ? "#5B9BD5" : "#3B82F6"; } }
        /// <summary>
        /// Evaluated again on every element creation, so each rebuild picks up whatever
        /// ThemeManager returns at that moment.
        /// </summary>
        private string IntroColor            { get { return TalraNix.Client.WPF.Themes.ThemeManager.Hex("TextSecondary"); } }
        /// <summary>
        /// SubTitleColor and BodyColor read the same key, but they are separate properties, so
        /// headings and body text can be given different colors without touching the Create
        /// methods.
        /// </summary>
        private string SubTitleColor         { get { return TalraNix.Client.WPF.Themes.ThemeManager.Hex("TextPrimary"); } }
        private string BodyColor             { get { return TalraNix.Client.WPF.Themes.ThemeManager.Hex("TextPrimary"); } }
        /// <summary>
        /// Background of the tip box built by CreateTip; TipFgColor supplies the matching text
        /// color on top of it.
        /// </summary>
        private string TipBgColor            { get { return TalraNix.Client.WPF.Themes.ThemeManager.Hex("InfoBg"); } }
        private string TipFgColor            { get { return _isDark ? "#5B9BD5" : "#1E40AF"; } }

        public SystemManualControl()
        {
            // Must run first so that ContentHost and the BtnNav_ buttons exist before FindName or
            // ContentHost are used.
            InitializeComponent();
            // WPF raises Loaded every time the control enters a visual tree, so re-adding the
            // control resets it to the Dashboard section rather than keeping the last one viewed.
            this.Loaded += delegate { ShowSection("Dashboard"); };
        }

        /// <summary>
        /// Holds the key ApplyTheme re-renders; it starts at "Dashboard" so that key is valid even
        /// before Loaded or any click.
        /// </summary>
        private string _currentSection = "Dashboard";

        /// <summary>
        /// Navigation click handler: the clicked button's Tag carries the section key, for example
        /// Tag "Cashier" leads to ShowSection("Cashier").
        /// </summary>
        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // Senders that are not Buttons are ignored silently, leaving the current section
            // unchanged.
            if (btn == null) return;
            var section = btn.Tag as string;
            // A missing or non-string Tag is also ignored, so nothing is cleared or rebuilt.
            if (section == null) return;
            ShowSection(section);
        }

        /// <summary>
        /// The single path that changes the visible section: it records the key, moves the
        /// highlight and swaps the content, in that order.
        /// </summary>
        private void ShowSection(string section)
        {
            // Recorded before anything else so a later ApplyTheme rebuilds this section even if no
            // button matches it.
            _currentSection = section;
            // 高亮当前导航按钮
            if (_activeNavBtn != null)
                _activeNavBtn.ClearValue(Control.BackgroundProperty);
            // Looks the button up by naming convention in the control's name scope, e.g. "Archive"
            // becomes "BtnNav_Archive". If no such button exists, the old highlight is already
            // cleared and nothing new is highlighted.
            var btn = FindName("BtnNav_" + section) as Button;
            if (btn != null)
            {
                // Alpha 30 of 255 (about 12% opacity) over 0x3B82F6, the same blue as the light
                // TitleColor. This highlight is fixed and does not change with the theme.
                btn.Background = new SolidColorBrush(Color.FromArgb(30, 0x3B, 0x82, 0xF6));
                _activeNavBtn = btn;
            }
            // 填充内容
            ContentHost.Content = BuildSectionContent(section);
        }

        // ============================================================
        // 按 section 动态构建内容
        // ============================================================
        private UIElement BuildSectionContent(string section)
        {
            // Children are stacked vertically in the order they are added, so the sequence of Add
            // calls below is exactly the on-screen order.
            var panel = new StackPanel();

            // Keys are case-sensitive literals; an unknown key matches no case and returns the
            // empty panel, leaving the content area blank.
            switch (section)
            {
                // Each case follows the same pattern: a title with icon, an intro, then subtitled
                // groups of bullets or steps, and optionally a tip at the end.
                case "Dashboard":
                    panel.Children.Add(CreateTitle("首页看板", "🏠"));
                    panel.Children.Add(CreateIntro("首页看板是系统的入口页面，展示今日经营核心数据，帮助您快速了解业务状况。"));
                    panel.Children.Add(CreateSubTitle("功能说明"));
                    panel.Children.Add(CreateBullet("今日订单数：显示今天完成的订单总数"));
                    panel.Children.Add(CreateBullet("今日实收：显示今天的实际收款金额（扣除退款）"));
                    panel.Children.Add(CreateBullet("今日优惠：显示今天使用的优惠金额"));
                    panel.Children.Add(CreateBullet("待处理事项：显示需要处理的待办事项数量"));
                    panel.Children.Add(CreateSubTitle("操作方法"));
                    panel.Children.Add(CreateStep("进入系统后默认显示首页，无需点击菜单。"));
                    panel.Children.Add(CreateStep("数据自动刷新，无需手动操作。"));
                    panel.Children.Add(CreateStep("点击各数据卡片可跳转至对应的详情页面。"));
                    break;

                case "Cashier":
                    panel.Children.Add(CreateTitle("收银台", "💰"));
                    panel.Children.Add(CreateIntro("收银台是零售收银的核心功能，支持扫码录入、会员识别、多方式支付、打印小票。"));
                    panel.Children.Add(CreateSubTitle("功能说明"));
                    panel.Children.Add(CreateBullet("支持条码扫描枪快速录入商品"));
                    panel.Children.Add(CreateBullet("支持手动输入编码或助记码查找商品"));
                    panel.Children.Add(CreateBullet("支持会员识别（手机号/扫码）"));
                    panel.Children.Add(CreateBullet("支持多种支付方式（现金/微信/支付宝/银行卡等）"));
                    panel.Children.Add(CreateBullet("支持多件商品混合购买"));
                    panel.Children.Add(CreateSubTitle("操作步骤"));
                    panel.Children.Add(CreateStep("点击左侧【收银台】进入收银界面。"));
                    panel.Children.Add(CreateStep("在编码框输入或扫码商品条码，商品自动加入购物清单。"));
                    panel.Children.Add(CreateStep("输入会员手机号或扫码识别会员（可选）。"));
                    panel.Children.Add(CreateStep("点击【结算】按钮，选择支付方式。"));
                    panel.Children.Add(CreateStep("确认收款金额后点击【确认收款】。"));
                    panel.Children.Add(CreateStep("自动打印小票，完成交易。"));
                    // The tip is the last child, so its 12-pixel top margin separates it from the
                    // final step above.
                    panel.Children.Add(CreateTip("快捷键：F1=结算，F2=清空，F3=会员，Esc=取消"));
                    break;

                case "Retail":
                    panel.Children.Add(CreateTitle("零售模块", "🛒"));
                    panel.Children.Add(CreateIntro("零售模块提供零售业务的查询与统计功能，包括流水查询、汇总报表、交班管理、参考毛利。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    // CreateBulletItem is used where an entry has a name plus a description; plain
                    // CreateBullet is used for single-sentence points.
                    panel.Children.Add(CreateBulletItem("零售主表", "查看每笔订单的支付状态、金额、时间等详细信息。"));
                    panel.Children.Add(CreateBulletItem("零售明细表", "查看每个商品的销售明细，包括销售数量、金额、时间。"));
                    panel.Children.Add(CreateBulletItem("退货流水", "查看零售退货记录，了解退货原因和金额。"));
                    panel.Children.Add(CreateBulletItem("按商品汇总", "统计各商品的销售数量与金额，支持导出Excel。"));
                    panel.Children.Add(CreateBulletItem("按收银员汇总", "统计各收银员的业绩，支持按日期筛选。"));
                    panel.Children.Add(CreateBulletItem("交班明细/汇总", "查看交班记录与汇总数据，核对班次收入。"));
                    panel.Children.Add(CreateSubTitle("操作方法"));
                    panel.Children.Add(CreateStep("点击左侧【零售】展开子菜单。"));
                    panel.Children.Add(CreateStep("选择需要查看的报表类型。"));
                    panel.Children.Add(CreateStep("设置日期范围、门店等筛选条件。"));
                    panel.Children.Add(CreateStep("点击【查询】按钮，数据自动加载。"));
                    panel.Children.Add(CreateStep("可点击【导出】将数据导出为Excel文件。"));
                    break;

                case "Archive":
                    panel.Children.Add(CreateTitle("档案模块", "📁"));
                    panel.Children.Add(CreateIntro("档案模块管理商品、供应商、类别、品牌等基础档案数据，是系统数据的基础。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    panel.Children.Add(CreateBulletItem("商品类别", "管理商品分类，支持多级分类树形结构。"));
                    panel.Children.Add(CreateBulletItem("品牌管理", "管理商品品牌，可在商品档案中关联。"));
                    panel.Children.Add(CreateBulletItem("商品档案", "核心档案，维护商品信息（名称、条码、价格、类别等）。"));
                    panel.Children.Add(CreateBulletItem("供应商类别/档案", "管理供应商分类与详细信息。"));
                    panel.Children.Add(CreateSubTitle("新建商品操作步骤"));
                    panel.Children.Add(CreateStep("进入【商品档案】，点击【新建】按钮。"));
                    panel.Children.Add(CreateStep("填写商品名称、条码（必须）、编码、类别、品牌。"));
                    panel.Children.Add(CreateStep("设置单位、成本价、售价。"));
                    panel.Children.Add(CreateStep("点击【保存】完成新建。"));
                    panel.Children.Add(CreateTip("商品条码是唯一的，不能重复。"));
                    break;

                case "Purchase":
                    panel.Children.Add(CreateTitle("采购模块", "📦"));
                    panel.Children.Add(CreateIntro("采购模块管理采购入库、采购退货业务。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    panel.Children.Add(CreateBulletItem("采购入库", "逐行录入商品和数量。"));
                    panel.Children.Add(CreateBulletItem("采购退货", "采购退货处理，减少库存并冲减成本。"));
                    panel.Children.Add(CreateSubTitle("采购入库操作步骤"));
                    panel.Children.Add(CreateStep("点击【采购入库】进入录入界面。"));
                    panel.Children.Add(CreateStep("选择供应商（必须），未选择时系统会提示。"));
                    panel.Children.Add(CreateStep("在录入行输入商品条码或从下拉选择商品。"));
                    panel.Children.Add(CreateStep("输入数量、单价（默认取商品档案成本价）。"));
                    panel.Children.Add(CreateStep("继续添加商品或点击【保存】。"));
                    panel.Children.Add(CreateStep("保存后单据为【待审核】状态，需审核后才会更新库存和成本。"));
                    break;

                case "Document":
                    panel.Children.Add(CreateTitle("单据模块", "📋"));
                    panel.Children.Add(CreateIntro("单据模块管理调拨、配送、报损、盘点等库存变动业务。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    panel.Children.Add(CreateBulletItem("调拨单", "门店间商品调拨，需选择出店和入店。"));
                    panel.Children.Add(CreateBulletItem("配送单", "总部向门店配送商品，需选择配送门店。"));
                    panel.Children.Add(CreateBulletItem("报损单", "商品报损处理，减少库存。"));
                    panel.Children.Add(CreateBulletItem("盘点单", "库存盘点，生成盘盈盘亏记录。"));
                    panel.Children.Add(CreateSubTitle("通用操作步骤"));
                    panel.Children.Add(CreateStep("选择对应单据类型进入。"));
                    panel.Children.Add(CreateStep("选择出店/入店（调拨/配送需要）。"));
                    panel.Children.Add(CreateStep("录入商品信息（条码/数量/单价）。"));
                    panel.Children.Add(CreateStep("点击【保存】保存单据。"));
                    panel.Children.Add(CreateStep("单据审核后才会更新库存。"));
                    break;

                case "Stock":
                    panel.Children.Add(CreateTitle("查询模块", "🔍"));
                    panel.Children.Add(CreateIntro("查询模块提供库存、成本相关数据的查询功能。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    panel.Children.Add(CreateBulletItem("库存汇总（按商品）", "按商品汇总当前库存数量，支持按分类/品牌筛选。"));
                    panel.Children.Add(CreateBulletItem("库存明细", "查看每笔库存变动明细，按时间排序。"));
                    panel.Children.Add(CreateBulletItem("库存按单据汇总", "按单据类型统计库存变动。"));
                    panel.Children.Add(CreateBulletItem("加权平均成本", "查看各商品的加权平均成本。"));
                    panel.Children.Add(CreateSubTitle("操作方法"));
                    panel.Children.Add(CreateStep("选择查询类型。"));
                    panel.Children.Add(CreateStep("设置日期范围、门店、分类等筛选条件。"));
                    panel.Children.Add(CreateStep("点击【查询】按钮加载数据。"));
                    panel.Children.Add(CreateStep("可点击【导出】导出数据为Excel。"));
                    break;

                case "Price":
                    panel.Children.Add(CreateTitle("价格模块", "💲"));
                    panel.Children.Add(CreateIntro("价格模块管理商品价格，查看价格历史。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    panel.Children.Add(CreateBulletItem("价格调整单", "批量调整商品价格，支持按分类/品牌筛选。"));
                    panel.Children.Add(CreateBulletItem("当前价格", "查看商品当前售价，支持搜索。"));
                    panel.Children.Add(CreateBulletItem("价格历史", "查看商品价格变动历史记录。"));
                    panel.Children.Add(CreateSubTitle("价格调整操作步骤"));
                    panel.Children.Add(CreateStep("进入【价格调整单】。"));
                    panel.Children.Add(CreateStep("选择要调整的商品（可按分类/品牌筛选）。"));
                    panel.Children.Add(CreateStep("输入新价格或调整幅度。"));
                    panel.Children.Add(CreateStep("点击【保存】生效。"));
                    break;

                case "Report":
                    panel.Children.Add(CreateTitle("报表模块", "📊"));
                    panel.Children.Add(CreateIntro("报表模块提供成本、毛利相关报表。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    panel.Children.Add(CreateBulletItem("成本明细", "查看每笔业务对成本的影响。"));
                    panel.Children.Add(CreateBulletItem("成本汇总（按商品）", "按商品汇总成本数据（期初/收入/发出/期末）。"));
                    panel.Children.Add(CreateBulletItem("成本按单据汇总", "按单据类型统计成本变动。"));
                    panel.Children.Add(CreateBulletItem("参考毛利明细", "查看每笔零售的发出成本与销售金额。"));
                    panel.Children.Add(CreateBulletItem("参考毛利汇总", "按商品汇总毛利（销售金额-发出成本）。"));
                    panel.Children.Add(CreateSubTitle("数据说明"));
                    panel.Children.Add(CreateBullet("成本数据来源于单据审核后写入的 cost_details 表。"));
                    panel.Children.Add(CreateBullet("毛利 = 销售金额 - 发出成本（按加权平均法计算）。"));
                    panel.Children.Add(CreateBullet("报表支持按日期范围、门店、分类筛选。"));
                    break;

                case "Member":
                    panel.Children.Add(CreateTitle("会员模块", "👤"));
                    panel.Children.Add(CreateIntro("会员模块管理会员档案、积分、余额、消费记录。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    panel.Children.Add(CreateBulletItem("会员类别", "管理会员分类（如普通会员、VIP会员等）。"));
                    panel.Children.Add(CreateBulletItem("会员档案", "维护会员信息（姓名、手机、积分、余额）。"));
                    panel.Children.Add(CreateBulletItem("积分调整单", "调整会员积分（增加或扣减）。"));
                    panel.Children.Add(CreateBulletItem("充值/余额调整单", "会员充值记录的明细列表（收银台「会员充值」与手工新增调整单都在这里，正数=充值、负数=扣减）。"));
                    panel.Children.Add(CreateBulletItem("消费流水/明细", "查看会员消费记录。"));
                    panel.Children.Add(CreateSubTitle("新建会员操作步骤"));
                    panel.Children.Add(CreateStep("进入【会员档案】，点击【新建】。"));
                    panel.Children.Add(CreateStep("填写会员姓名、手机号（必须）。"));
                    panel.Children.Add(CreateStep("选择会员类别。"));
                    panel.Children.Add(CreateStep("设置初始积分、余额（可选）。"));
                    panel.Children.Add(CreateStep("点击【保存】完成新建。"));
                    break;

                case "Management":
                    panel.Children.Add(CreateTitle("管理模块", "⚙️"));
                    panel.Children.Add(CreateIntro("管理模块提供系统管理功能，包括门店、账号、权限、参数配置。"));
                    panel.Children.Add(CreateSubTitle("子菜单说明"));
                    panel.Children.Add(CreateBulletItem("门店管理", "维护门店信息（名称、地址、联系方式）。"));
                    panel.Children.Add(CreateBulletItem("账号管理", "管理系统用户账号（用户名、密码、状态）。"));
                    panel.Children.Add(CreateBulletItem("权限配置", "配置各账号的菜单权限（可访问的功能）。"));
                    panel.Children.Add(CreateBulletItem("系统参数", "配置系统运行参数（如打印设置、小数位数）。"));
                    panel.Children.Add(CreateBulletItem("数据维护", "数据库维护操作（备份、恢复等）。"));
                    panel.Children.Add(CreateSubTitle("注意事项"));
                    panel.Children.Add(CreateBullet("管理模块的操作需要管理员权限。"));
                    panel.Children.Add(CreateBullet("修改系统参数前请确认了解其影响。"));
                    panel.Children.Add(CreateBullet("数据维护操作前建议先备份数据库。"));
                    break;
            }

            // Always returns a StackPanel, possibly empty, so ContentHost.Content is never set to
            // null by ShowSection.
            return panel;
        }

        /// <summary>
        /// Prefixes the icon with a space, e.g. ("收银台", "💰") gives "💰 收银台". The brush is created
        /// from TitleColor at call time, which is why a theme change needs a rebuild.
        /// </summary>
        private TextBlock CreateTitle(string title, string icon)
        {
            return new TextBlock
            {
                Text = icon + " " + title,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(TitleColor)),
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// Wraps long text; the 16-pixel bottom margin, together with the subtitle's 16-pixel top
        /// margin, gives a wider gap before the first group.
        /// </summary>
        private TextBlock CreateIntro(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(IntroColor)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            };
        }

        /// <summary>
        /// Sets no TextWrapping, so a subtitle stays on one line; the top margin visually separates
        /// consecutive groups within one section.
        /// </summary>
        private TextBlock CreateSubTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(SubTitleColor)),
                Margin = new Thickness(0, 16, 0, 8)
            };
        }

        /// <summary>
        /// Adds "• " itself, so callers pass only the sentence. The left indent of 8 aligns bullets
        /// with steps and bullet items.
        /// </summary>
        private TextBlock CreateBullet(string text)
        {
            return new TextBlock
            {
                Text = "• " + text,
                FontSize = 13,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(BodyColor)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 2, 0, 2)
            };
        }

        /// <summary>
        /// Builds three Runs inside a single TextBlock so name and description wrap as one
        /// paragraph, e.g. "• 调拨单 — 门店间商品调拨…". Here the bullet is bold, the name semibold and the "
        /// — " plus description regular.
        /// </summary>
        private TextBlock CreateBulletItem(string title, string desc)
        {
            return new TextBlock
            {
                FontSize = 13,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(BodyColor)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 4, 0, 4),
                Inlines =
                {
                    new System.Windows.Documents.Run("• ") { FontWeight = FontWeights.Bold },
                    new System.Windows.Documents.Run(title) { FontWeight = FontWeights.SemiBold },
                    new System.Windows.Documents.Run(" — " + desc)
                }
            };
        }

        /// <summary>
        /// Adds no number or prefix; the text appears exactly as given, with the same indent as
        /// bullets and slightly tighter vertical spacing than bullet items.
        /// </summary>
        private TextBlock CreateStep(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(BodyColor)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 3, 0, 3)
            };
        }

        /// <summary>
        /// Wraps the text in a Border to get a rounded, padded background block. Both the
        /// background and the foreground colors are read at call time from TipBgColor and
        /// TipFgColor, and the text is prefixed with "💡 提示：".
        /// </summary>
        private Border CreateTip(string text)
        {
            return new Border
            {
                Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(TipBgColor)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 12, 0, 0),
                Child = new TextBlock
                {
                    Text = "💡 提示：" + text,
                    FontSize = 12,
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(TipFgColor)),
                    TextWrapping = TextWrapping.Wrap,
                }
            };
        }
    }
}
