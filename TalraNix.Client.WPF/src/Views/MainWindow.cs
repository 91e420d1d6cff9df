/*
 * Builds the main window's navigation UI in code and sends card clicks into the window's tab
 * strip. CreateSubMenuCard makes a clickable card that calls OpenTab. That card may then be
 * wrapped with a NEW badge or a help button. CreateSubMenuGroup stacks such cards under a titled
 * block, and WrapNavScroll puts content in a viewport that scrolls only vertically. OpenTab and
 * OpenCustomTab share the _tabs list, keyed by tab key: an existing key is switched to, and
 * otherwise a TabInfo with a tab button is registered and activated. The module guide pages and
 * the top-nav NEW badges are built here as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;
using MessageBox = System.Windows.MessageBox;

namespace TalraNix.Client.WPF.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call returns a new centered vertical panel, so one instance is never placed under two
    /// parents.
    /// </summary>
    private StackPanel CreateNavGroupPanel()
    {
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0)
        };
    }

    /// <summary>
    /// 给子菜单内容面板包一层视口：装不下时纵向滚动，绝不横向拖动。
    /// </summary>
    private ScrollViewer WrapNavScroll(FrameworkElement content)
    {
        // With horizontal scrolling disabled, the content is measured against the viewport width,
        // so a WrapPanel inside wraps instead of growing sideways.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = content
        };
        // 监听视口与内容的尺寸变化。
        scroll.SizeChanged += (_, __) => SetNavScrollWidth();
        // Size changes on both the viewport and the content re-run the clamp, so resizing the
        // window or adding cards keeps MaxWidth in step.
        content.SizeChanged += (_, __) => SetNavScrollWidth();
        // Before the first layout pass ViewportWidth is still 0, so this immediate call usually
        // does nothing and the SizeChanged handlers do the real work.
        SetNavScrollWidth();
        return scroll;

        // 内容宽度不超过视口宽度：卡片在视口内折行，只留纵向滚动。
        void SetNavScrollWidth()
        {
            // A zero viewport (not yet measured) is skipped, so the content is never clamped to
            // MaxWidth 0, which would collapse it.
            if (scroll.ViewportWidth > 0) content.MaxWidth = scroll.ViewportWidth;
        }
    }

    /// <summary>
    /// 子菜单分块：标题 + 全宽分割线 + 该块的卡片网格（WrapPanel）。
    /// 用 Border → StackPanel → (标题独立一行的 StackPanel | Border 细线 | WrapPanel) 纵排；
    /// 每个块带上、下外边距，使一个模块的菜单明确隔成一块（与其他模块分开）。
    /// </summary>
    private Border CreateSubMenuGroup(string groupTitle, List<Border> cards, string subtitle = "", MouseButtonEventHandler onGuideClick = null)
    {
        // 按主题取色
        var titleBrush = _isDarkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8CC")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3D3935"));
        // The brushes are fixed SolidColorBrush values chosen from _isDarkMode when the block is
        // built, so a block built before a theme switch keeps its old colours until it is rebuilt.
        var subtitleBrush = _isDarkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8E9094")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A7670"));
        var dividerBrush = _isDarkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3C3E40")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2DED5"));

        var groupBorder = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 2, 0, 6),
            Margin = new Thickness(0, 0, 0, 10)  // 不同块之间始终留空隙（明显分组感）
        };
        var blockStack = new StackPanel();

        // 标题独立一行，细线独立一行。
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
        titleRow.Children.Add(new TextBlock
        {
            Text = groupTitle,
            FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = titleBrush
        });
        // The subtitle is added in full-width parentheses only when it is non-null and non-empty.
        if (!string.IsNullOrEmpty(subtitle))
        {
            titleRow.Children.Add(new TextBlock
            {
                Text = $"（{subtitle}）",
                FontSize = 11,
                Foreground = subtitleBrush,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(6, 0, 0, 2)
            });
        }
        // The guide icon appears only when a handler is passed in. It uses MouseLeftButtonUp
        // because a TextBlock has no Click event.
        if (onGuideClick != null)
        {
            var guideIcon = new TextBlock
            {
                Text = "❓", FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = Cursors.Hand,
                ToolTip = "点击查看该模块的数据说明"
            };
            guideIcon.MouseLeftButtonUp += onGuideClick;
            titleRow.Children.Add(guideIcon);
        }
        blockStack.Children.Add(titleRow);

        // 标题下的分割线独立一行（全宽）
        blockStack.Children.Add(new Border
        {
            Height = 1,
            Background = dividerBrush,
            Margin = new Thickness(0, 2, 0, 6)
        });

        var wrap = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // These setters overwrite whatever the card factory set. Width NaN makes each card size to
        // its text, MinWidth 88 and MinHeight 34 keep short labels uniform, and the right and
        // bottom margins of 8 form the gaps between wrapped cards. When a card is a wrapper Border
        // from WrapWithNewBadge or CreateSubMenuCardWithHelp, these values land on the wrapper,
        // not on the inner AccessibleCard.
        foreach (var c in cards)
        {
            c.Width = double.NaN;
            c.MinWidth = 88;
            c.Padding = new Thickness(10, 0, 10, 0);
            c.Margin = new Thickness(0, 0, 8, 8);
            c.MinHeight = 34;
            c.HorizontalAlignment = HorizontalAlignment.Left; // 左对齐，避免不足一行时被拉伸
            wrap.Children.Add(c);
        }
        blockStack.Children.Add(wrap);

        groupBorder.Child = blockStack;
        return groupBorder;
    }

    /// <summary>
    /// 创建与顶部按钮完全一致样式的子菜单卡片。
    /// 卡片切换到该 tab 时，父级导航 tab 会高亮。
    /// </summary>
    private Border CreateSubMenuCard(string title, string iconText, string colorHex,
                                     string tabKey, string parentNav,
                                     string? themeKey = null)
    {
        // A themeKey resource found as a SolidColorBrush takes priority. Otherwise colorHex is
        // parsed, and it must be a string ColorConverter accepts.
        Color borderColor;
        // 优先用 XAML 样式资源，避免主题切换后主色残留为旧色
        if (themeKey != null && TryFindResource(themeKey) is SolidColorBrush themeBrush0)
            borderColor = themeBrush0.Color;
        else
            borderColor = (Color)ColorConverter.ConvertFromString(colorHex);
        // The background is the border colour at alpha 30 of 255, about 12% opacity. For example,
        // a border colour of pure red (255,0,0) gives a background of ARGB(30,255,0,0).
        var lightBg = Color.FromArgb(30, borderColor.R, borderColor.G, borderColor.B);

        // AccessibleCard gets the OpenTab call as a callback. The closure captures tabKey, title
        // and parentNav, so each card opens its own tab and passes its parent nav key through,
        // never pinned.
        var border = new AccessibleCard(() => OpenTab(tabKey, title, false, parentNav))
        {
            Background = new SolidColorBrush(lightBg),
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(borderColor),
            BorderThickness = new Thickness(1.5),
            Cursor = Cursors.Hand,
            AutomationName = title
        };
        // The automation id is the tab key, so UI automation can find a card by the same key
        // OpenTab uses.
        System.Windows.Automation.AutomationProperties.SetAutomationId(border, tabKey);

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(new TextBlock
        {
            Text = iconText,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(borderColor),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The title wraps at 82 units of width, which is why cards can grow taller than MinHeight.
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(borderColor),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 82
        });

        border.Child = panel;

        // hover 效果（与主 Nav 按钮一致）
        border.MouseEnter += (s, e) =>
        {
            border.Background = new SolidColorBrush(borderColor);
            if (border.Child is StackPanel sp)
                foreach (var child in sp.Children)
                    if (child is TextBlock tb) tb.Foreground = Brushes.White;
        };
        border.MouseLeave += (s, e) =>
        {
            border.Background = new SolidColorBrush(lightBg);
            if (border.Child is StackPanel sp)
                foreach (var child in sp.Children)
                    if (child is TextBlock tb) tb.Foreground = new SolidColorBrush(borderColor);
        };

        // Only tab keys that NewFeatureRegistry reports as new get the badge wrapper; all other
        // cards are returned bare.
        if (!TalraNix.Client.WPF.Services.NewFeatureRegistry.IsNew(tabKey))
            return border;
        return WrapWithNewBadge(border);
    }

    /// <summary>给导航按钮挂叠加 NEW 角标（橙色小圈、右上角）。
    /// 对 Button 改 Template 会打断 Click 的路由事件传播，
    /// 所以只动 Content，不碰 Template，Click 事件照常冒泡到 Button.Click。</summary>
    private void ApplyNavNewBadges()
    {
        // Each top-level nav button gets a badge when any feature under its group key is new. Any
        // exception is swallowed, so badges added before the failure stay and the remaining
        // buttons are left unbadged.
        try
        {
            var Archive = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("archive");
            if(Archive) AddNavNewBadge(NavArchive);
            var retail = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("retail");
            if (retail) AddNavNewBadge(NavRetail);
            var mp_ops = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("mp_ops");
            if (mp_ops) AddNavNewBadge(NavMpOps);
            var purchase = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("purchase");
            if (purchase) AddNavNewBadge(NavPurchase);
            var wholesale = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("wholesale");
            if (wholesale) AddNavNewBadge(NavWholesale);
            var document = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("document");
            if (document) AddNavNewBadge(NavDocument);
            var stock = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("stock");
            if (stock) AddNavNewBadge(NavStock);
            var price = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("price");
            if (price) AddNavNewBadge(NavPrice);
            var promotion = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("promotion");
            if (promotion) AddNavNewBadge(NavPromotion);
            var member = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("member");
            if (member) AddNavNewBadge(NavMember);
            var report = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("report");
            if (report) AddNavNewBadge(NavReport);
            var management = TalraNix.Client.WPF.Services.NewFeatureRegistry.AnyNewUnder("management");
            if (management) AddNavNewBadge(NavManagement);
        }
        catch
        {
        }
    }

    /// <summary>仅作视觉覆盖：把原 Content（图标 + 文字 StackPanel）放进一个 Grid，叠加橙色 NEW 小圈；
    /// 因为只动 Content 不动 Template，Click 路由事件照常抵达 Button.Click。</summary>
    private void AddNavNewBadge(System.Windows.Controls.Button nav)
    {
        // A null button (for example, one not yet created) is ignored.
        if (nav == null) return;
        // Content that is not a UIElement, such as a plain string, becomes null here and is not
        // carried into the Grid, so only the badge remains.
        var original = nav.Content as System.Windows.UIElement;
        nav.Content = null; // 先从按钮上摘下原内容（解除逻辑父级），才能放进 Grid
        var grid = new System.Windows.Controls.Grid();
        if (original != null) grid.Children.Add(original);
        // The badge does not take hit tests, so a press on it reaches the original content and the
        // button's Click still fires.
        grid.Children.Add(new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEA, 0x58, 0x0C)),
            CornerRadius = new System.Windows.CornerRadius(7),
            Padding = new System.Windows.Thickness(4, 0, 4, 1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new System.Windows.Thickness(0, 3, 3, 0),
            IsHitTestVisible = false,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "NEW",
                FontSize = 9,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White
            }
        });
        nav.Content = grid;
    }

    /// <summary>在卡片右上角叠加一个橙色「NEW」角标（IsHitTestVisible=false，不挡住卡片的点击）。
    /// 角标放 Grid 子元素而非卡片本身的 Child，保持 AccessibleCard 的 Click 冒泡与无障碍逻辑不变。</summary>
    private Border WrapWithNewBadge(Border card)
    {
        // The card goes in first and the badge second, so in the shared Grid cell the badge draws
        // on top.
        var grid = new Grid();
        grid.Children.Add(card);
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xEA, 0x58, 0x0C)), // 橙色徽标（浅/深色模式都醒目，不依赖 DynamicResource）
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(4, 0, 4, 1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            IsHitTestVisible = false,
            ToolTip = "新功能",
            Child = new TextBlock
            {
                Text = "NEW",
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            }
        };
        grid.Children.Add(badge);
        // The outer Border repeats the card's corner radius of 10 and clips, so the badge and card
        // stay inside the wrapper's bounds.
        return new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true
        };
    }

    /// <summary>创建带右上角「❗」帮助按钮的子菜单卡片。
    /// 点「❗」打开该页专属的帮助页；点卡片仍打开该页本身 —— 帮助按钮的 Click 与鼠标抬起事件
    /// 自吞路由事件，不会传到卡片。</summary>
    private Border CreateSubMenuCardWithHelp(string title, string iconText, string colorHex,
                                              string tabKey, string parentNav, string helpTabKey, string helpTooltip)
    {
        // No themeKey is passed, so a help card always takes its colour from colorHex.
        var card = CreateSubMenuCard(title, iconText, colorHex, tabKey, parentNav);
        var cell = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        cell.Children.Add(card);
        var helpBtn = new Button
        {
            Content = "❗",
            FontSize = 12,
            Width = 22, Height = 22,
            Margin = new Thickness(0, 4, 4, 0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = helpTooltip,
            Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0)),
            Cursor = Cursors.Hand
        };
        // The click is marked handled so it does not bubble to ancestor elements. The help tab
        // uses the card's parentNav and the card title plus a help suffix as its title.
        helpBtn.Click += (s, e) =>
        {
            e.Handled = true;
            OpenTab(helpTabKey, title + "帮助", false, parentNav);
        };
        // Mouse-up is also marked handled, so that event stops at the help button and does not
        // bubble further up.
        helpBtn.MouseLeftButtonUp += (s, e) => e.Handled = true;
        cell.Children.Add(helpBtn);

        return new Border
        {
            Child = cell,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true
        };
    }

    /// <summary>库存块（库存查询 / 库存明细 / 库存汇总 / 库存报表）的数据说明页。库存与成本是两张独立账本
    /// （库存变动记录 vs 成本流水），分开说明。</summary>
    private void OnStockGuideClick(object? sender, MouseButtonEventArgs e)
    {
        // A new guide control is built on every click. If a guide_stock tab is already open,
        // OpenCustomTab switches to it, because the key does not end in _new, and the control
        // built here is not used.
        OpenCustomTab("guide_stock", "库存数据说明", BuildStockGuide(), "stock");
    }

    /// <summary>加权平均成本块（成本明细 / 成本汇总 / 成本汇总按单据 / 成本毛利明细）的数据说明页。</summary>
    private void OnWeightGuideClick(object? sender, MouseButtonEventArgs e)
    {
        // Both guides are registered under the "stock" parent nav.
        OpenCustomTab("guide_weight", "加权平均成本数据说明", BuildWeightGuide(), "stock");
    }

    private ModuleGuideControl BuildStockGuide()
    {
        // Each pair is a section heading with its paragraph lines. The list order is the order in
        // which ModuleGuideControl receives the sections.
        var sections = new List<KeyValuePair<string, string[]>>
        {
            new("数据怎么来", new[] {
                "库存数据来自库存变动台账（inventory_details 表）。",
                "任何单据（采购、调拨、配送、零售、盘点、调整等）审核通过时，系统会为涉及的每个商品写入一条库存变动记录，包含：变动数量、变动前库存、变动后库存、单号、操作人。",
                "任何单据审核通过时都会写入这张表（按商品合计数量）。",
            }),
            new("各页面怎么算", new[] {
                "库存查询：当前库存快照，即全部变动叠加后的实时库存。",
                "库存明细：逐条展示每一次变动记录，含变动数量、变动前/后库存、单号、操作人。",
                "库存汇总：按商品汇总所选时间段内的变动加/减数量，并给出期初/期末库存。",
                "库存报表（按单据类型）：按单据类型把每个商品的变动数量拆到不同列（采购入库、调拨、配送、零售、盘盈盘亏、调整等），只统计数量，不统计金额。",
            }),
            new("怎么展示", new[] {
                "库存页只展示数量，以及门店价格档案里的最后进价/售价（价格档案，不是加权成本）。",
                "加权成本、加权金额（平均成本价、期末金额）一律不在库存块出现，需要看金额请使用「加权平均成本」块。",
                "支持按时间、门店、分类、品牌、商品筛选，并可导出 CSV。",
            }),
        };
        // Arguments are the guide title, a one-line summary, and the sections.
        return new ModuleGuideControl(
            "库存模块 · 数据说明",
            "本块包含库存查询 / 库存明细 / 库存汇总 / 库存报表四个页面，回答“每个商品现在有多少、怎么变来的”。",
            sections);
    }

    private ModuleGuideControl BuildWeightGuide()
    {
        // Same shape as the stock guide: heading-to-lines pairs in display order.
        var sections = new List<KeyValuePair<string, string[]>>
        {
            new("数据怎么来", new[] {
                "本块数据来自成本明细表（cost_details）。",
                "单据审核/结账时，系统按商品写入一条记录，包含：期初数量/金额、收入数量/单价/金额、发出数量/单价/金额、期末数量/金额。",
                "成本为 0 也会写入，保证流水完整可追溯。",
            }),
            new("加权平均成本怎么算", new[] {
                "加权平均成本价 =（期初金额 + 收入金额）÷（期初数量 + 收入数量）。",
                "期初即上一条流水的期末；期末数量 = 期初数量 + 收入数量 − 发出数量，期末金额同理按金额计算。",
            }),
            new("各页面怎么算", new[] {
                "成本明细：逐条展示成本流水，每条写入记录一行。",
                "成本汇总：按商品汇总所选时间段内的收入/发出，并给出期初/期末。",
                "成本汇总按单据：按单据类型拆列统计数量与金额。",
                "成本毛利明细/汇总：取零售出库流水得发出成本，取收银销售额，毛利 = 销售额 − 发出成本。",
            }),
            new("怎么展示", new[] {
                "本块所有金额与成本价都是加权口径（加权平均成本、期末金额），不混入最后进价、售价等其他价格。",
                "金额单位为元，数量单位为商品基本单位；支持按时间、门店、分类、品牌、商品筛选，并可导出 CSV。",
            }),
        };
        // Arguments are the guide title, the summary, and the sections.
        return new ModuleGuideControl(
            "加权平均成本模块 · 数据说明",
            "本块包含成本明细 / 成本汇总 / 成本汇总按单据 / 成本毛利明细 / 零售毛利汇总五个页面，回答“商品成本多少、赚了多少”。",
            sections);
    }

    /// <summary>
    /// Checks run in a fixed order: install mode, then menu visibility, then an existing tab, and
    /// only then content creation. A key blocked by install mode never reaches the permission
    /// message.
    /// </summary>
    public void OpenTab(string key, string title, bool isPinned, string? parentNav)
    {
        // 当前安装方式不含该菜单（纯收银 / 纯后台 / 完整）→ 直接拦截
        if (!ClientInstallMode.Allows(key))
        {
            // The wording depends only on IsCashierOnly: a cashier-only install gets the first
            // text, and any other blocked install gets the back-office text.
            MessageBox.Show(ClientInstallMode.IsCashierOnly ? "这台电脑按纯收银安装，只有收银台。" : "这台电脑按纯后台安装，不含收银台。", "安装方式",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // 检查菜单可见性权限（已在后台配置为隐藏的菜单点击拒绝打开）
        if (!IsMenuVisible(key))
        {
            // 离线时给友好提示
            if (OfflineMode.IsOffline
                && key != "cashier"            // 收银台是核心，离线必须可用
                && key != "dashboard")         // 仪表盘是默认首页，离线也要可用
            {
                // A hidden key other than cashier or dashboard shows the offline tip while
                // offline. A hidden cashier or dashboard falls through to the permission warning
                // below.
                ShowOfflineBlockedTip(title);
                return;
            }
            MessageBox.Show($"您没有【{title}】的访问权限！", "权限不足",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // 已存在则切换
        if (_tabs.Find(t => t.Key == key) != null)
        {
            // A key is open at most once. On a repeat call, the new title, isPinned and parentNav
            // are ignored.
            SwitchToTab(key);
            return;
        }
        var view = CreateContent(key);
        // A null view opens nothing, and no message is shown here.
        if (view == null)
        {
            return;
        }
        // The operation guard is applied to the view before the tab is registered, so the view is
        // already guarded when it first appears.
        MenuOperationGuard.Apply(view, key);
        // OpenedFromKey records the tab that was active when this one opened, or null when none
        // was.
        var tab = new TabInfo
        {
            Key = key,
            Title = title,
            Content = view,
            IsPinned = isPinned,
            ParentNav = parentNav,
            OpenedFromKey = _activeTab?.Key
        };
        // The unsaved-changes guard is stored on the tab. OpenCustomTab's _new replacement later
        // reads it.
        tab.UnsavedGuard = UnsavedChangesTracker.Attach(view);
        // The button is built from the tab and stored back on it, then added to TabBar and _tabs
        // before activation, so ActivateTab can find both.
        var tabBtn = CreateTabButton(tab);
        tab.TabButton = tabBtn;
        TabBar.Children.Add(tabBtn);
        _tabs.Add(tab);
        ActivateTab(tab);
    }

    public void OpenCustomTab(string key, string title, FrameworkElement content, string? parentNav)
    {
        // Any exception during lookup, close or creation is shown in a message box and not
        // rethrown.
        try
        {
            var existing = _tabs.Find(t => t.Key == key);
            if (existing != null)
            {
                // A key ending in _new (ordinal, case-sensitive) is replaced only when its tab has
                // an unsaved guard reporting no changes and, if it is an IBackendOrderContext,
                // CanClose is true. For example, an open "x_new" tab with edits falls to the else
                // branch: the new content is disposed and the old tab is shown. A null guard also
                // goes to the else branch.
                if (key.EndsWith("_new", StringComparison.Ordinal)
                    && (existing.UnsavedGuard != null && !existing.UnsavedGuard.HasUnsavedChanges)
                    && (existing.Content is not IBackendOrderContext oldContext || oldContext.CanClose))
                {
                    CloseTab(key);
                    // If the key is still in _tabs after CloseTab, the close was refused.
                    if (_tabs.Any(t => t.Key == key))
                    {
                        // 旧标签未能关闭 → 释放新建的内容，保留旧标签。
                        (content as IBackendOrderContext)?.Dispose();
                        return;
                    }
                }
                else
                {
                    (content as IBackendOrderContext)?.Dispose();
                    // The existing tab is kept, and the unused new content is disposed when it is
                    // an IBackendOrderContext.
                    SwitchToTab(key);
                    return;
                }
            }
            // Custom tabs are never pinned.
            var tab = new TabInfo
            {
                Key = key,
                Title = title,
                Content = content,
                IsPinned = false,
                ParentNav = parentNav,
                OpenedFromKey = _activeTab?.Key
            };
            tab.UnsavedGuard = UnsavedChangesTracker.Attach(content);
            var tabBtn = CreateTabButton(tab);
            tab.TabButton = tabBtn;
            TabBar.Children.Add(tabBtn);
            _tabs.Add(tab);
            ActivateTab(tab);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"打开标签页失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 关闭指定 key 的标签页；当标签不存在时静默忽略。
    /// 业务窗口（Dialog）通常在保存成功后调用此方法自动释放资源。
    /// </summary>
    public void CloseCustomTab(string key)
    {
        // This only delegates to CloseTab, so a missing key behaves however CloseTab handles it.
        CloseTab(key);
    }

    /// <summary>按 key 取回当前打开的标签页的内容视图；标签不存在或内容类型不匹配时返回 null。</summary>
    public T? FindTabContent<T>(string key) where T : System.Windows.FrameworkElement
    {
        var tab = _tabs.Find(t => t.Key == key);
        // This returns null when no tab has the key or when its content is not a T.
        return tab?.Content as T;
    }

    /// <summary>更新指定 key 标签页按钮上的标题文本，用于让页面在异步加载完成后给标签页贴上更准确的业务名称。</summary>
    public void SetTabTitle(string key, string title)
    {
        var tab = _tabs.Find(t => t.Key == key);
        // A missing tab or an unchanged title returns early, so repeated calls with the same title
        // do not touch the UI.
        if (tab == null || tab.Title == title) return;
        tab.Title = title;
        // Only the first TextBlock directly inside the button's Panel child is updated. If the
        // button's Child is not a Panel, only tab.Title changes.
        if (tab.TabButton?.Child is Panel panel)
        {
            foreach (var child in panel.Children)
            {
                if (child is TextBlock tb)
                {
                    tb.Text = title;
                    break;
                }
            }
        }
    }

    private void SwitchToTab(string key)
    {
        var tab = _tabs.Find(t => t.Key == key);
        // An unknown key is ignored silently.
        if (tab != null) ActivateTab(tab);
    }
}
