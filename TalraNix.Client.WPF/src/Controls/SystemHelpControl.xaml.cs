/*
 * Builds an in-app help page entirely in code, with no content defined in markup. Navigation
 * buttons carry a section key in their Tag. NavClick passes that key to ShowSection, which empties
 * ContentArea and calls one Build method. Each Build method composes its page by calling the Add
 * helpers in sequence, and every helper appends to ContentArea, so call order is exactly
 * top-to-bottom display order. Most brushes are bound by resource key through
 * SetResourceReference, so they follow the active resource dictionary; module card titles use
 * fixed hex colors instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Controls
{
    public partial class SystemHelpControl : UserControl
    {
        /// <summary>
        /// Holds the key most recently passed to ShowSection, including keys that match no case in
        /// its switch.
        /// </summary>
        private string _currentSection = "overview";

        public SystemHelpControl()
        {
            // Must run before ShowSection, because ShowSection and every helper write into
            // ContentArea, which only exists once the markup has been loaded.
            InitializeComponent();
            // Renders the overview page at construction, so the control never starts out blank.
            ShowSection("overview");
        }

        /// <summary>
        /// The body is empty. Brushes set with SetResourceReference re-resolve by themselves when
        /// the referenced resources change, but module card titles keep the fixed color parsed from
        /// their hex string.
        /// </summary>
        public void ApplyTheme(bool isDark) { }

        private void NavClick(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag is a string navigates. Any other sender, or a Tag of another
            // type, is ignored without error.
            if (sender is Button btn && btn.Tag is string section)
            {
                ShowSection(section);
            }
        }

        private void ShowSection(string section)
        {
            // Stored before the switch runs, so an unrecognised key is still recorded.
            _currentSection = section;
            // Clearing first makes each navigation replace the page instead of appending to it.
            // With an unknown key nothing is rebuilt, and the area stays empty because the switch
            // has no default branch.
            ContentArea.Children.Clear();

            // Keys are compared as exact, case-sensitive literals. A button Tag of "Overview" or
            // "Flow" would therefore match nothing and leave the page empty.
            switch (section)
            {
                case "overview":
                    BuildOverview();
                    break;
                case "modules":
                    BuildModules();
                    break;
                case "flow":
                    BuildFlow();
                    break;
                case "archive":
                    BuildArchive();
                    break;
                case "report":
                    BuildReport();
                    break;
            }
        }

        // ========================
        // 系统概述
        // ========================
        private void BuildOverview()
        {
            // The page layout is title, intro, then two headings, each followed by its bullet
            // list, in the order these calls are made.
            AddTitle("系统概述");
            AddIntro("本系统是一套面向零售门店的进销存+收银一体化管理系统，覆盖从商品建档、采购入库、零售收银到报表分析的完整业务流程。");

            AddSectionTitle("核心能力");
            AddBulletList(new[]
            {
                "商品档案管理：建立完整的商品档案体系（名称、条码、类别、价格等）",
                "采购与供应链：采购入库、采购退货，自动计算加权平均成本",
                "零售收银：支持扫码录入、会员消费、多种支付方式，实时扣减库存",
                "单据管理：调拨、配送、盘点、报损等出入库单据，支持审核流程",
                "库存管理：实时库存汇总与明细，低库存预警",
                "报表分析：成本明细/汇总、零售毛利、库存报表，数据驱动经营决策",
                "会员管理：会员档案、积分、消费记录，支持微信小程序对接"
            });

            AddSectionTitle("系统特色");
            AddBulletList(new[]
            {
                "多包装单位：支持箱/盒/个等多级包装单位换算，采购按箱、零售按个自动换算",
                "数据实时同步：每笔业务操作实时更新库存和成本，报表数据与业务单据完全一致",
                "权限精细控制：按菜单、按操作（查看/编辑/审核/删除）精细授权，支持多门店数据隔离"
            });
        }

        // ========================
        // 功能模块
        // ========================
        private void BuildModules()
        {
            AddTitle("功能模块");
            // The intro text states ten top-level modules, and exactly ten cards follow. Adding or
            // removing a card means editing this sentence by hand as well.
            AddIntro("系统左侧菜单共分为 10 个一级模块，每个模块包含若干子功能。下面逐一说明各模块的用途和包含的功能。");

            // The second argument is parsed by ColorConverter when the card is built. It must be a
            // string that converter accepts, such as "#3B82F6", or construction of this page
            // throws.
            AddModuleCard("🏠 首页（工作台）", "#3B82F6",
                "登录后默认显示的页面，聚合展示今日经营数据。",
                new[]
                {
                    "今日订单数、实收金额、优惠金额、客单价、售出件数、退货统计",
                    "会员数据：总会员、今日新增、会员消费金额",
                    "库存概况：在售商品",
                    "销量 TOP10：今日销售额最高的 10 个商品",
                    "最近订单：今日最近 10 笔订单明细",
                    "付款方式分布：各支付方式的笔数和金额"
                });

            AddModuleCard("💰 收银台", "#F59E0B",
                "零售收银的核心界面，支持扫码录入、会员消费、多种支付方式。",
                new[]
                {
                    "扫码或手动输入商品条码快速添加商品",
                    "支持多包装单位换算（箱/盒/个等）",
                    "会员消费：输入手机号或刷卡识别会员，自动享受会员价",
                    "支持现金、微信、支付宝、银行卡等多种支付方式",
                    "支持退货操作（在零售主表中发起）"
                });

            AddModuleCard("📁 档案", "#10B981",
                "管理所有基础档案数据，是业务操作的基础。",
                new[]
                {
                    "商品档案：新建/编辑商品，设置价格、条码、类别、品牌等",
                    "供应商档案：管理供应商信息，采购单据关联供应商",
                    "会员档案：会员信息、积分、消费记录",
                    "商品类别：建立商品分类树，方便筛选和统计"
                });

            AddModuleCard("📦 采购", "#8B5CF6",
                "管理采购相关业务，包括采购入库和采购退货。",
                new[]
                {
                    "采购入库单：录入采购商品、数量、成本价，审核后增加库存",
                    "采购退货单：退回供应商的商品，审核后扣减库存",
                    "自动计算加权平均成本，影响后续成本报表"
                });

            AddModuleCard("📋 单据", "#6366F1",
                "管理各类出入库单据，覆盖门店内部和门店间的货物流转。",
                new[]
                {
                    "调拨单：门店间商品调拨，调出门店减库存，调入门店加库存",
                    "配送单：总部向门店配送商品，类似调拨但有配送方向",
                    "盘点单：录入实际库存数量，系统自动生成盘盈/盘亏",
                    "报损单：记录损坏商品，审核后扣减库存"
                });

            AddModuleCard("🔍 查询", "#14B8A6",
                "查看库存和商品的各类查询报表。",
                new[]
                {
                    "库存汇总：按商品汇总当前库存数量和成本",
                    "库存明细：每笔库存变动的详细记录（哪笔单据引起）",
                    "成本查询：查看商品的成本明细和汇总"
                });

            AddModuleCard("💲 价格", "#F97316",
                "管理商品价格和调价。",
                new[]
                {
                    "调价单：批量调整商品零售价，支持按类别/品牌筛选",
                    "价格历史：查看商品价格变动记录",
                    "会员价设置：为会员设置专属价格或折扣"
                });

            AddModuleCard("📊 报表", "#EC4899",
                "各类经营报表，辅助经营决策。",
                new[]
                {
                    "成本明细：按商品汇总期初、收入、发出、期末成本",
                    "成本汇总：按时间段汇总成本数据",
                    "零售毛利：计算零售收入与成本的差额（毛利）",
                    "零售报表：按日/月汇总零售数据"
                });

            AddModuleCard("👤 会员", "#06B6D4",
                "管理会员相关信息。",
                new[]
                {
                    "会员列表：查看所有会员信息、积分余额、累计消费",
                    "会员类别：配置会员等级、积分规则、会员价策略（含自定义字段名称、默认会员类别）",
                    "小程序设置：小程序类型、注册方式、Logo、联系电话等参数",
                    "微信小程序对接：会员可通过小程序查看积分和消费记录"
                });

            AddModuleCard("⚙ 管理", "#64748B",
                "系统管理功能，包括账号、门店、权限等。",
                new[]
                {
                    "门店管理：管理连锁门店信息",
                    "账号管理：创建和管理操作员账号",
                    "权限管理：按角色分配菜单和操作权限",
                    "系统设置：系统参数配置",
                    "门禁管理：门店门禁设备管理",
                    "数据维护：清除业务数据等"
                });
        }

        // ========================
        // 数据流向
        // ========================
        private void BuildFlow()
        {
            // Each flow section is a heading followed by a numbered step list, with the single tip
            // placed after all four lists.
            AddTitle("数据流向");
            AddIntro("理解数据流向有助于排查问题和理解报表数据的来源。下面说明各业务操作如何影响库存和成本数据。");

            AddSectionTitle("一、采购入库的数据流");
            // AddFlowSteps numbers its steps starting from 1 on every call, so each of the four
            // lists restarts at 1 instead of continuing the count.
            AddFlowSteps(new[]
            {
                "录入采购入库单 → 填写商品、数量、成本价",
                "审核通过 → 库存增加（库存明细表写入一条'入库'记录）",
                "同时 → 成本明细更新（按加权平均法重新计算商品成本）",
                "结果 → 库存汇总数量增加，成本单价可能变化"
            });

            AddSectionTitle("二、零售收银的数据流");
            AddFlowSteps(new[]
            {
                "收银台录入商品 → 生成零售订单（写入 orders 表）",
                "收款完成 → 库存扣减（库存明细表写入一条'零售发出'记录）",
                "同时 → 成本明细更新（按发出成本计算零售成本）",
                "结果 → 库存减少，零售报表收入增加，毛利 = 收入 - 成本"
            });

            AddSectionTitle("三、调拨/配送的数据流");
            AddFlowSteps(new[]
            {
                "录入调拨单 → 选择调出门店和调入门店",
                "审核通过 → 调出门店库存减少，调入门店库存增加",
                "库存明细表 → 分别写入两条记录（一出一入）",
                "结果 → 全公司库存不变，但各门店库存发生变化"
            });

            AddSectionTitle("四、盘点的数据流");
            AddFlowSteps(new[]
            {
                "录入盘点单 → 输入各商品的实际库存数量",
                "审核通过 → 系统对比账面数量与实际数量",
                "盘盈 → 库存增加（相当于入库）",
                "盘亏 → 库存减少（相当于发出）",
                "结果 → 库存明细写入盘盈/盘亏记录，成本相应调整"
            });

            // AddTip wraps this text in a tinted, rounded Border, so it reads as a callout
            // separate from the numbered steps above.
            AddTip("核心原则：每一笔业务操作都会在库存明细表中留下记录，报表数据全部从这些记录汇总计算而来。因此，如果发现报表数据不对，可以追溯到具体的单据。");
        }

        // ========================
        // 档案体系
        // ========================
        private void BuildArchive()
        {
            AddTitle("档案体系");
            AddIntro("档案是所有业务操作的基础数据。理解档案体系有助于正确使用采购、零售、报表等功能。");

            // The ordinal prefixes in these headings are typed into the strings, not computed, so
            // reordering sections means renumbering the text by hand.
            AddSectionTitle("一、商品类别");
            AddBulletList(new[]
            {
                "树形结构，支持多级分类（如'饮料'→'碳酸饮料'→'可乐'）",
                "每个商品必须属于一个类别",
                "可用于筛选商品、统计各类别销售数据"
            });

            AddSectionTitle("二、商品档案");
            AddBulletList(new[]
            {
                "记录商品基本信息：名称、条码、类别、品牌、零售价、成本价、状态",
                "每个商品有唯一条码（或手动输入）",
                "状态包括'在售'和'停售'，停售商品不出现在录入界面"
            });

            AddSectionTitle("三、供应商");
            AddBulletList(new[]
            {
                "记录供应商基本信息：名称、联系方式、结算方式",
                "采购入库单必须关联供应商",
                "供应商可按类别分组管理"
            });

            AddSectionTitle("四、会员");
            AddBulletList(new[]
            {
                "记录会员信息：姓名、手机号、积分余额、累计消费",
                "会员可享受会员价、积分兑换等优惠",
                "支持微信小程序注册和查询",
                "会员消费记录可在会员档案中查看"
            });
        }

        // ========================
        // 报表体系
        // ========================
        private void BuildReport()
        {
            // The page ends with a three-column comparison table, built as a Grid after the bullet
            // sections.
            AddTitle("报表体系");
            AddIntro("报表数据全部从业务单据和库存明细汇总计算而来，理解报表的计算逻辑有助于正确使用和分析数据。");

            AddSectionTitle("一、库存报表");
            AddBulletList(new[]
            {
                "库存汇总：按商品汇总当前库存数量",
                "库存明细：每笔库存变动的详细记录，可追溯到具体单据",
                "库存预警：低库存和零库存商品列表"
            });

            AddSectionTitle("二、成本报表");
            AddBulletList(new[]
            {
                "成本明细：按商品汇总期初库存、本期收入（采购）、本期发出（零售/调拨）、期末库存",
                "成本计算采用加权平均法：每次采购入库后重新计算平均成本",
                "成本汇总：按时间段汇总所有商品的成本数据"
            });

            AddSectionTitle("三、零售报表");
            AddBulletList(new[]
            {
                "零售主表：每笔零售订单的详细记录",
                "零售汇总：按日/月汇总零售收入、订单数、客单价",
                "零售毛利：零售收入 - 零售成本 = 毛利",
                "交班汇总：按收银员和班次汇总收款数据"
            });

            AddSectionTitle("四、报表数据来源对照");

            // 数据来源表格
            var grid = new Grid();
            // The three star-sized columns split the available width equally, one third each.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Five auto-height rows are defined: row 0 for headers and rows 1 to 4 for the
            // AddGridRow calls below. WPF places a child whose row index is past the last defined
            // row into the last row, so adding a fifth data row without raising this count would
            // overlap row 4.
            for (int i = 0; i < 5; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Headers always go into row 0; the second argument selects the column.
            AddGridHeader(grid, 0, "报表");
            AddGridHeader(grid, 1, "数据来源");
            AddGridHeader(grid, 2, "计算逻辑");

            AddGridRow(grid, 1, "库存汇总", "库存明细表", "按商品汇总最新库存数量");
            AddGridRow(grid, 2, "成本明细", "库存明细 + 采购单", "加权平均法计算成本");
            AddGridRow(grid, 3, "零售毛利", "零售订单 + 成本明细", "收入 - 发出成本 = 毛利");
            AddGridRow(grid, 4, "交班汇总", "零售订单", "按班次汇总收款和订单数");

            // The grid is added to ContentArea only after all its cells are in place, so it
            // appears below the last bullet list.
            ContentArea.Children.Add(grid);
        }

        // ========================
        // UI 构建辅助方法
        // ========================
        private void AddTitle(string text)
        {
            // The 8-unit bottom margin keeps the title close to the intro that every Build method
            // adds right after it.
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The foreground is looked up by the key "TextPrimary" at runtime rather than copied
            // once, so it updates if that resource is replaced.
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            ContentArea.Children.Add(tb);
        }

        private void AddIntro(string text)
        {
            // LineHeight 22 on 13-point text gives wrapped paragraphs extra line spacing. The
            // 20-unit bottom margin separates the intro from the first heading.
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                Margin = new Thickness(0, 0, 0, 20)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            ContentArea.Children.Add(tb);
        }

        private void AddSectionTitle(string text)
        {
            // WPF margins do not collapse. An intro's 20-unit bottom margin plus this 20-unit top
            // margin therefore leaves a 40-unit gap above the first heading.
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 20, 0, 10)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            ContentArea.Children.Add(tb);
        }

        private void AddBulletList(string[] items)
        {
            // One TextBlock is added per item, with the bullet character prepended and a 12-unit
            // left indent. An empty array adds nothing.
            foreach (var item in items)
            {
                var tb = new TextBlock
                {
                    Text = "• " + item,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 22,
                    Margin = new Thickness(12, 2, 0, 2)
                };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                ContentArea.Children.Add(tb);
            }
        }

        private void AddFlowSteps(string[] steps)
        {
            for (int i = 0; i < steps.Length; i++)
            {
                // Each step is a horizontal StackPanel holding a number box followed by the step
                // text.
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 4, 0, 4) };

                // Shows i + 1, so the step at index 0 is labelled 1. The fixed 22-by-22 box
                // centres the digit and keeps every step's text starting at the same horizontal
                // offset.
                var numTb = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Width = 22,
                    Height = 22,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                numTb.SetResourceReference(TextBlock.ForegroundProperty, "Accent");

                var stepTb = new TextBlock
                {
                    Text = steps[i],
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 22,
                    VerticalAlignment = VerticalAlignment.Center
                };
                stepTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");

                sp.Children.Add(numTb);
                sp.Children.Add(stepTb);
                ContentArea.Children.Add(sp);
            }
        }

        private void AddTip(string text)
        {
            // The Border supplies the rounded "InfoBg" background and padding; the tip text
            // becomes its single child.
            var border = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 16, 0, 0)
            };
            border.SetResourceReference(Border.BackgroundProperty, "InfoBg");

            var tb = new TextBlock
            {
                Text = "💡 " + text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            border.Child = tb;
            ContentArea.Children.Add(border);
        }

        private void AddModuleCard(string title, string color, string desc, string[] features)
        {
            // Each card is a one-unit-bordered, rounded Border whose background and border brushes
            // come from the "CardBg" and "Border" resource keys.
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 0, 0, 16),
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Border");

            var sp = new StackPanel();
            // The title brush is created from the parsed color string, not bound to a resource, so
            // it stays the same color under any theme.
            var titleTb = new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color))
            };
            sp.Children.Add(titleTb);

            var descTb = new TextBlock
            {
                Text = desc,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                Margin = new Thickness(0, 0, 0, 8)
            };
            descTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            sp.Children.Add(descTb);

            // Feature lines are indented by the two leading spaces in their text, not by a margin,
            // and use smaller, secondary-colored type than the description.
            foreach (var f in features)
            {
                var tb = new TextBlock
                {
                    Text = "  • " + f,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 20,
                    Margin = new Thickness(0, 1, 0, 1)
                };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                sp.Children.Add(tb);
            }

            card.Child = sp;
            ContentArea.Children.Add(card);
        }

        /// <summary>
        /// Places a header cell in row 0 of the given column, with muted semibold text and a 6-unit
        /// gap below it.
        /// </summary>
        private void AddGridHeader(Grid grid, int col, string text)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            Grid.SetColumn(tb, col);
            Grid.SetRow(tb, 0);
            grid.Children.Add(tb);
        }

        /// <summary>
        /// Fills one row: c1, c2 and c3 go to columns 0, 1 and 2. The row must already be defined
        /// on the grid.
        /// </summary>
        private void AddGridRow(Grid grid, int row, string c1, string c2, string c3)
        {
            var t1 = CreateGridCell(c1);
            Grid.SetColumn(t1, 0); Grid.SetRow(t1, row);
            grid.Children.Add(t1);

            var t2 = CreateGridCell(c2);
            Grid.SetColumn(t2, 1); Grid.SetRow(t2, row);
            grid.Children.Add(t2);

            var t3 = CreateGridCell(c3);
            Grid.SetColumn(t3, 2); Grid.SetRow(t3, row);
            grid.Children.Add(t3);
        }

        /// <summary>
        /// The 8-unit right margin keeps text in neighbouring columns apart, and wrapping lets long
        /// entries grow their auto-height row instead of being clipped.
        /// </summary>
        private TextBlock CreateGridCell(string text)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 8, 4)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            return tb;
        }
    }
}
