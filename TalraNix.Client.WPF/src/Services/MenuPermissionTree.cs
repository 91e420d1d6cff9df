/*
 * Builds and serves the client's permission menu tree. The static tables MenuLabels and GroupDefs
 * are turned into three levels: modules (sidebar headings), permission groups, and menu items,
 * each item carrying its button set. The tree is built lazily on the first call to Modules, OpsFor
 * or AllMenuKeys, through EnsureBuilt, and the result is cached in two static fields that all
 * later calls share. LabelOf reads MenuLabels directly and never triggers the build. A menu key
 * appears in the tree only if it is listed in a GroupDefs row and also has an entry in MenuLabels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 权限后台菜单树（客户端共享）。
    ///
    /// 设计：
    ///   · 第一层 Module 只是客户端把菜单贴到侧栏的分组，不进任何编码。
    ///   · 第二层级 = 权限分组。按钮名在权限分组内部唯一，不带模块前缀。
    ///     有些分组（如「首页」「收银」「档案-数据导入」）只含一个菜单。
    ///   · 每个菜单挂一条按钮集（MenuItem.Ops），按钮从属于菜单。
    ///   · 菜单 key 不拼模块前缀（如 product_settings）。
    /// </summary>
    public static class MenuPermissionTree
    {
        /// <summary>
        /// One button under a menu. Key is the short operation key ("add", "edit", "delete",
        /// "audit", "export") and Label is the Chinese text shown for it.
        /// </summary>
        public sealed class OpDef
        {
            public string Key;
            public string Label;
        }

        /// <summary>
        /// Third-level leaf node. EnsureBuilt sets Key to the MenuLabels key and Label to its
        /// looked-up display name.
        /// </summary>
        public sealed class MenuItem
        {
            public string Key;
            public string Label;
            /// <summary>
            /// The empty default list is replaced in EnsureBuilt by the list OpsOf returns. For
            /// Query, Edit, Archive and Document that is the shared static list, so every item with
            /// the same OpSet points at the same List instance.
            /// </summary>
            public List<OpDef> Ops = new List<OpDef>();
        }

        /// <summary>
        /// Second-level node. EnsureBuilt creates one per GroupDefs row and uses the row's Label
        /// for both Key and Label, so a group has no separate code.
        /// </summary>
        public sealed class Group
        {
            public string Key;
            public string Label;            // 权限分组名
            /// <summary>
            /// Items keep the order of the row's Keys array. Keys missing from MenuLabels are
            /// skipped, so the list can end up shorter than Keys, or even empty.
            /// </summary>
            public List<MenuItem> Items = new List<MenuItem>();
        }

        /// <summary>
        /// Top-level sidebar heading. EnsureBuilt uses the GroupDef.Module string for both Key and
        /// Label, so two rows with the same module string share one Module.
        /// </summary>
        public sealed class Module
        {
            public string Key;
            public string Label;
            public List<Group> Groups = new List<Group>();
        }

        /// <summary>
        /// One row of the static definition table. EnsureBuilt turns it into a single Group and
        /// attaches it to the Module named by the row's Module field.
        /// </summary>
        private sealed class GroupDef
        {
            public string Label;            // 权限分组名（显示名）
            /// <summary>
            /// Matched with == against existing module labels, which is ordinal and case-sensitive.
            /// Rows need not be adjacent to merge. For example, the "库存-加权平均成本" row comes after the
            /// two "效期" rows but still joins the earlier "单据与库存" module. That module therefore ends
            /// up with 单据-单据, 单据-资金单据, 库存-普通, 库存-加权平均成本, and "效期" becomes a separate module after
            /// it.
            /// </summary>
            public string Module;           // 所属模块名（客户端分组）
            /// <summary>
            /// Selects which button list OpsOf hands to every menu in this row. All menus of one
            /// group always get the same buttons.
            /// </summary>
            public OpSet Ops;
            /// <summary>
            /// Menu keys that must match MenuLabels keys exactly (case-sensitive TryGetValue) to
            /// make it into the tree.
            /// </summary>
            public string[] Keys;           // 按钮归属菜单 key
        }

        /// <summary>
        /// None falls through to OpsOf's default branch, which returns an empty list. The 首页 and 收银
        /// rows use it, so dashboard and cashier have no buttons.
        /// </summary>
        private enum OpSet { None, Query, Edit, Archive, Document }

        // ── 按钮集 ──────────────────────────────────────────────
        public static readonly List<OpDef> AddOp = new List<OpDef>
        {
            new OpDef { Key = "add", Label = "新增" }
        };

        /// <summary>
        /// Button set for OpSet.Edit: a single "edit" button. Settings-style groups such as 零售-设置
        /// and 管理-设置与配置 use it.
        /// </summary>
        public static readonly List<OpDef> EditOp = new List<OpDef>
        {
            new OpDef { Key = "edit", Label = "修改" }
        };

        /// <summary>
        /// Button set for OpSet.Query: report and ledger groups get only "export".
        /// </summary>
        public static readonly List<OpDef> QueryOps = new List<OpDef>
        {
            new OpDef { Key = "export", Label = "导出" }
        };

        /// <summary>
        /// Button set for OpSet.Archive: add, edit, delete and export, four buttons in that order.
        /// </summary>
        public static readonly List<OpDef> ArchiveOps = new List<OpDef>
        {
            new OpDef { Key = "add", Label = "新增" },
            new OpDef { Key = "edit", Label = "修改" },
            new OpDef { Key = "delete", Label = "删除" },
            new OpDef { Key = "export", Label = "导出" }
        };

        /// <summary>
        /// Button set for OpSet.Document: the Archive buttons plus "audit", inserted before
        /// "export", five in total.
        /// </summary>
        public static readonly List<OpDef> DocumentOps = new List<OpDef>
        {
            new OpDef { Key = "add", Label = "新增" },
            new OpDef { Key = "edit", Label = "修改" },
            new OpDef { Key = "delete", Label = "删除" },
            new OpDef { Key = "audit", Label = "审核" },
            new OpDef { Key = "export", Label = "导出" }
        };

        // ── 菜单标签 ────────────────
        private static readonly Dictionary<string, string> MenuLabels = new Dictionary<string, string>
        {
            { "dashboard", "首页" },
            { "cashier", "收银台" },
            { "product", "商品档案" },
            { "category", "商品类别" },
            { "brand", "品牌管理" },
            { "supplier_category", "供应商类别" },
            { "supplier", "供应商档案" },
            { "wholesale_category", "客户类别" },
            { "wholesale_customer", "客户档案" },
            { "product_settings", "商品设置" },
            { "sku_manage", "SKU管理" },
            { "product_combo", "组合商品" },
            { "product_spec_group", "规格组" },
            { "member_category", "会员类别" },
            { "member", "会员档案" },
            { "miniprogram_settings", "小程序设置" },
            { "mp_member_settings", "小程序会员设置" },
            { "point_rule_settings", "积分设置" },
            { "product_point_matrix", "积分矩阵" },
            { "point_matrix_log", "积分规则流水" },
            { "balance_adjustment", "充值/调整单" },
            { "points_adjustment", "积分调整单" },
            { "member_consumption_flow", "会员消费流水" },
            { "member_consumption_detail", "会员消费明细" },
            { "member_points_log", "积分流水" },
            { "member_balance_log", "余额流水" },
            { "member_bill", "会员挂账单" },
            { "member_login", "会员登录台" },
            { "special_balance_settings", "专项余额设置" },
            { "special_balance_adjustment", "专项余额调整单" },
            { "special_balance_log", "专项余额流水" },
            { "account", "账号管理" },
            { "store", "门店管理" },
            { "menu_permission", "权限管理" },
            { "data_maintenance", "数据维护" },
            { "retail_data_cleanup", "零售数据删除" },
            { "system_setting", "系统设置" },
            { "system_info", "系统信息" },
            { "cloud_status", "云服务状态" },
            { "express_config", "快递设置" },
            { "document_setting", "保存设置" },
            { "doc_search_setting", "检索设置" },
            { "doc_font_setting", "字体设置" },
            { "access_control", "门禁管理" },
            // 采购
            { "buy_order", "采购订单" },
            { "purchase_order", "采购入库单" },
            { "purchase_plan", "采购计划" },
            { "purchase_return", "采购退货单" },
            { "supplier_payment", "采购付款" },
            { "advance_pay_manage", "预付款管理" },
            { "advance_pay_offset", "预付冲应付" },
            { "purchase_report", "采购汇总" },
            { "purchase_analysis", "采购分析" },
            { "supplier_bill_query", "供应商应付" },
            { "payable_ledger", "应付总账" },
            { "payable_detail", "应付明细账" },
            // 单据（新）— 库存单据 / 补货配送 / 其它收支 / 门店提成
            { "inventory_adjustment", "库存调整单" },
            { "damage_order", "报损单" },
            { "stocktake_order", "快速盘点单" },
            { "batch_stocktake", "批量盘点" },
            { "replenish_order", "补货单" },
            { "replenish_return", "补货退货单" },
            { "delivery_order", "配送单" },
            { "transfer_order", "调拨单" },
            { "sort_order", "分拣单" },
            { "replenish_summary", "补货汇总" },
            { "pick_summary", "拣货汇总" },
            { "other_finance", "其它收支" },
            { "commission", "门店提成" },
            { "store_delivery_bill", "门店间配送应收" },
            { "store_balance_log", "门店余额流水" },
            { "store_settlement_bill", "门店结算单" },
            // 价格与促销（新）
            { "price_adjustment", "调价单" },
            { "price_history", "调价历史" },
            { "current_price", "当前价格查询" },
            // 零售流水
            { "retail_orders", "零售主表" },
            { "retail_detail", "零售明细表" },
            { "retail_return", "零售退货" },
            { "shift", "交班对账" },
            // 团购商城
            { "shop_orders", "团购订单" },
            { "shop_settings", "团购设置" },
            // 票务/充值
            { "ticket_orders", "票务/充值" },
            { "ticket_settings", "票务设置" },
            { "mp_shop_products", "团购商品设置" },
            { "mp_ticket_products", "票务商品" },
            { "mp_ticket_settings", "票务设置（小程序后台）" },
            { "shop_order_payment", "团购支付明细" },
            { "mp_ops_dashboard", "运营概览" },
            { "mp_service_orders", "服务订单" },
            // 小服务市场
            { "mp_jzbj_services", "家政服务" },
            { "mp_recycle_categories", "回收品类" },
            { "mp_laundry_services", "洗衣价目" },
            { "mp_secondhand_posts", "二手集市" },
            { "mp_zones", "业务专区" },
            { "mp_point_mall_settings", "积分商城设置" },
            { "mp_point_mall_products", "积分商品" },
            { "mp_point_mall_categories", "积分类别" },
            { "mp_point_mall_orders", "积分订单" },
            // 服务订单
            { "mp_jzbj_orders", "家政订单" },
            { "mp_recycle_orders", "回收订单" },
            { "mp_laundry_orders", "洗衣订单" },
            { "retail_report", "零售商品汇总" },
            { "retail_cashier_report", "零售收银员汇总" },
            { "retail_payment_report", "零售付款方式汇总" },
            { "shift_detail", "交班明细" },
            { "shift_summary", "交班汇总" },
            { "gross_profit_detail", "参考毛利明细" },
            { "gross_profit_summary", "参考毛利汇总" },
            // 零售设置
            { "payment_methods", "付款方式" },
            { "yeepay_config", "易宝支付" },
            { "scanpay_config", "扫码支付" },
            { "retail_settings", "零售设置" },
            { "cashier_cart", "购物车设置" },
            { "cashier_display", "商品显示" },
            { "cashier_device", "收银设备" },
            { "cashier_search", "检索设置" },
            { "cashier_member", "会员设置" },
            { "cashier_topup", "充值设置" },
            { "recharge_receipt_config", "充值小票设置" },
            // 库存查询 / 报表 / 效期
            { "inventory_query", "库存查询" },
            { "inventory_detail", "库存明细" },
            { "inventory_summary", "库存汇总" },
            { "inventory_summary_by_doc", "库存报表" },
            { "expiry_report", "效期库存" },
            { "expiry_register", "效期登记" },
            { "expiry_flow", "效期流水" },
            // 外设配置
            { "peripheral_config", "外设配置" },
            // AI视觉秤（归入『零售-设置』）
            { "ai_scale", "AI视觉秤" },
            { "receipt_config", "小票格式" },
            { "weigh_config", "称重配置" },
            { "receipt_printer", "小票打印机" },
            { "scale_config", "计价秤" },
            { "cash_drawer", "钱箱" },
            { "scale_upload", "传秤工具" },
            // 加权平均成本 — 成本明细 / 成本汇总 / 成本汇总按单据 / 成本毛利 / 成本调价
            { "cost_detail", "成本明细" },
            { "cost_summary", "成本汇总" },
            { "cost_summary_by_doc", "成本汇总按单据" },
            { "cost_gross_profit_detail", "成本毛利明细" },
            { "cost_gross_profit_summary", "零售毛利汇总" },
            { "cost_adjust", "成本调价" },
            { "promotion_list", "促销单列表" },
            { "promotion_realtime", "促销实时查询" },
            { "data_import", "数据导入" },
            // 普通采购 — 归入『采购-查询』组
            { "purchase_detail", "普通采购明细" },
            { "purchase_summary", "普通采购汇总" },
            { "sale_order", "销售订单" },
            { "wholesale_order", "批发出库单" },
            { "wholesale_plan", "批发计划" },
            { "wholesale_return", "批发退货单" },
            { "wholesale_detail", "批发明细" },
            { "wholesale_summary", "批发汇总" },
            { "wholesale_purchase_summary", "批发汇总-客户商品明细" },
            { "wholesale_report", "批发门店汇总" },
            { "wholesale_analysis", "批发分析" },
            { "wholesale_settlement", "批发收款" },
            { "advance_receipt_manage", "预收款管理" },
            { "advance_receipt_offset", "预收冲应收" },
            { "customer_bill", "客户往来账" },
            { "receivable_ledger", "应收总账" },
            { "receivable_detail", "应收明细账" }
        };

        // ── 权限分组树 ──
        // 每个权限分组 = 三级节点（权限分组名 + 附属菜单 + 菜单按钮）
        private static readonly GroupDef[] GroupDefs =
        {
            // ───────── 首页 ─────────
            new GroupDef { Module = "首页/收银", Label = "首页", Ops = OpSet.None,
                Keys = new[] { "dashboard" } },
            new GroupDef { Module = "首页/收银", Label = "收银", Ops = OpSet.None,
                Keys = new[] { "cashier" } },

            // ───────── 商品与档案 ─────────
            new GroupDef { Module = "商品与档案", Label = "档案-商品", Ops = OpSet.Archive,
                Keys = new[] { "category", "brand", "product", "product_combo", "product_settings", "sku_manage", "product_spec_group" } },
            new GroupDef { Module = "商品与档案", Label = "档案-供应商", Ops = OpSet.Archive,
                Keys = new[] { "supplier_category", "supplier" } },
            new GroupDef { Module = "商品与档案", Label = "档案-客户", Ops = OpSet.Archive,
                Keys = new[] { "wholesale_category", "wholesale_customer" } },
            new GroupDef { Module = "商品与档案", Label = "档案-数据导入", Ops = OpSet.Edit,
                Keys = new[] { "data_import" } },

            // ───────── 会员 ─────────
            new GroupDef { Module = "会员", Label = "会员-档案", Ops = OpSet.Archive,
                Keys = new[] { "member_category", "member" } },
            new GroupDef { Module = "会员", Label = "会员-积分规则", Ops = OpSet.Edit,
                Keys = new[] { "point_rule_settings", "product_point_matrix", "point_matrix_log" } },
            new GroupDef { Module = "会员", Label = "会员-调整", Ops = OpSet.Archive,
                Keys = new[] { "balance_adjustment", "points_adjustment" } },
            new GroupDef { Module = "会员", Label = "会员-查询",  Ops = OpSet.Query,
                Keys = new[] { "member_consumption_flow", "member_consumption_detail", "member_points_log", "member_balance_log", "member_bill", "member_login" } },
            new GroupDef { Module = "会员", Label = "会员-专项余额", Ops = OpSet.Edit,
                Keys = new[] { "special_balance_settings", "special_balance_adjustment", "special_balance_log" } },
            new GroupDef { Module = "会员", Label = "会员-收银台设置", Ops = OpSet.Edit,
                Keys = new[] { "cashier_topup", "recharge_receipt_config" } },

            // ───────── 采购 ─────────
            new GroupDef { Module = "采购", Label = "采购-单据",       Ops = OpSet.Document,
                Keys = new[] { "buy_order", "purchase_order", "purchase_return", "purchase_plan" } },
            new GroupDef { Module = "采购", Label = "采购-查询",       Ops = OpSet.Query,
                Keys = new[] { "purchase_detail", "purchase_summary", "purchase_report", "purchase_analysis" } },
            new GroupDef { Module = "采购", Label = "采购-资金单据",   Ops = OpSet.Document,
                Keys = new[] { "supplier_payment", "advance_pay_manage", "advance_pay_offset" } },
            new GroupDef { Module = "采购", Label = "采购-资金查询",   Ops = OpSet.Query,
                Keys = new[] { "supplier_bill_query", "payable_ledger", "payable_detail" } },

            // ───────── 批发 ─────────
            new GroupDef { Module = "批发", Label = "批发-单据",       Ops = OpSet.Document,
                Keys = new[] { "sale_order", "wholesale_order", "wholesale_return", "wholesale_plan" } },
            new GroupDef { Module = "批发", Label = "批发-查询",       Ops = OpSet.Query,
                Keys = new[] { "wholesale_detail", "wholesale_summary", "wholesale_purchase_summary", "wholesale_report", "wholesale_analysis" } },
            new GroupDef { Module = "批发", Label = "批发-资金单据",   Ops = OpSet.Document,
                Keys = new[] { "wholesale_settlement", "advance_receipt_manage", "advance_receipt_offset" } },
            new GroupDef { Module = "批发", Label = "批发-资金查询",   Ops = OpSet.Query,
                Keys = new[] { "customer_bill", "receivable_ledger", "receivable_detail" } },

            // ───────── 连锁 ─────────
            new GroupDef { Module = "连锁", Label = "连锁-门店",       Ops = OpSet.Archive,
                Keys = new[] { "store", "commission" } },
            new GroupDef { Module = "连锁", Label = "连锁-补货",       Ops = OpSet.Document,
                Keys = new[] { "replenish_order", "replenish_return", "replenish_summary", "pick_summary" } },
            new GroupDef { Module = "连锁", Label = "连锁-配送调拨",   Ops = OpSet.Document,
                Keys = new[] { "delivery_order", "transfer_order", "sort_order" } },
            new GroupDef { Module = "连锁", Label = "连锁-资金单据",   Ops = OpSet.Document,
                Keys = new[] { "store_delivery_bill", "store_balance_log", "store_settlement_bill" } },

            // ───────── 单据与库存 ─────────
            new GroupDef { Module = "单据与库存", Label = "单据-单据",   Ops = OpSet.Document,
                Keys = new[] { "inventory_adjustment", "damage_order", "stocktake_order", "batch_stocktake" } },
            new GroupDef { Module = "单据与库存", Label = "单据-资金单据",   Ops = OpSet.Document,
                Keys = new[] { "other_finance" } },
            new GroupDef { Module = "单据与库存", Label = "库存-普通",   Ops = OpSet.Query,
                Keys = new[] { "inventory_detail", "inventory_query", "inventory_summary", "inventory_summary_by_doc" } },
            new GroupDef { Module = "效期", Label = "效期-模式一二",   Ops = OpSet.Archive,
                Keys = new[] { "expiry_report", "expiry_flow" } },
            new GroupDef { Module = "效期", Label = "效期-模式三",     Ops = OpSet.Archive,
                Keys = new[] { "expiry_register" } },
            new GroupDef { Module = "单据与库存", Label = "库存-加权平均成本", Ops = OpSet.Query,
                Keys = new[] { "cost_detail", "cost_summary", "cost_summary_by_doc", "cost_gross_profit_detail", "cost_gross_profit_summary", "cost_adjust" } },

            // ───────── 价格与促销 ─────────
            new GroupDef { Module = "价格与促销", Label = "价格",     Ops = OpSet.Archive,
                Keys = new[] { "price_adjustment", "price_history", "current_price" } },
            new GroupDef { Module = "价格与促销", Label = "促销",     Ops = OpSet.Archive,
                Keys = new[] { "promotion_list", "promotion_realtime" } },

            // ───────── 零售 ─────────
            new GroupDef { Module = "零售", Label = "零售-流水",       Ops = OpSet.Query,
                Keys = new[] { "retail_orders", "retail_detail", "retail_return" } },
            new GroupDef { Module = "零售", Label = "零售-汇总",       Ops = OpSet.Query,
                Keys = new[] { "retail_report", "retail_cashier_report", "retail_payment_report" } },
            new GroupDef { Module = "零售", Label = "零售-交班",       Ops = OpSet.Query,
                Keys = new[] { "shift_detail", "shift_summary" } },
            new GroupDef { Module = "零售", Label = "零售-参考",       Ops = OpSet.Query,
                Keys = new[] { "gross_profit_detail", "gross_profit_summary" } },
            new GroupDef { Module = "零售", Label = "零售-设置",       Ops = OpSet.Edit,
                Keys = new[] { "payment_methods", "yeepay_config", "scanpay_config","ai_scale", "retail_settings" } },
            new GroupDef { Module = "零售", Label = "零售-收银界面",   Ops = OpSet.Edit,
                Keys = new[] { "cashier_display", "cashier_device", "cashier_search", "cashier_member","cashier_cart" } },
             new GroupDef { Module = "零售", Label = "零售-外设配置",   Ops = OpSet.Edit,
			 	Keys = new[] {"peripheral_config","receipt_printer", "receipt_config", "scale_config", "weigh_config", "cash_drawer"} },

            // ───────── 小程序 ─────────
            new GroupDef { Module = "小程序", Label = "小程序-团购",   Ops = OpSet.Archive,
                Keys = new[] { "mp_shop_products", "shop_orders", "shop_settings", "shop_order_payment" } },
            new GroupDef { Module = "小程序", Label = "小程序-票务",   Ops = OpSet.Archive,
                Keys = new[] { "mp_ticket_products", "ticket_settings", "mp_ticket_settings", "ticket_orders" } },
            new GroupDef { Module = "小程序", Label = "小程序-家政",   Ops = OpSet.Archive,
                Keys = new[] { "mp_jzbj_services", "mp_jzbj_orders" } },
            new GroupDef { Module = "小程序", Label = "小程序-回收",   Ops = OpSet.Archive,
                Keys = new[] { "mp_recycle_categories", "mp_recycle_orders" } },
            new GroupDef { Module = "小程序", Label = "小程序-洗衣",   Ops = OpSet.Archive,
                Keys = new[] { "mp_laundry_services", "mp_laundry_orders" } },
            new GroupDef { Module = "小程序", Label = "小程序-二手与专区", Ops = OpSet.Archive,
                Keys = new[] { "mp_secondhand_posts", "mp_zones" } },
            new GroupDef { Module = "小程序", Label = "小程序-积分商城",   Ops = OpSet.Archive,
                Keys = new[] { "mp_point_mall_settings", "mp_point_mall_products", "mp_point_mall_categories", "mp_point_mall_orders" } },
            new GroupDef { Module = "小程序", Label = "小程序-设置",   Ops = OpSet.Edit,
                Keys = new[] { "miniprogram_settings", "mp_member_settings", "mp_ops_dashboard" } },

            // ───────── 管理与工具 ─────────
            new GroupDef { Module = "管理与工具", Label = "管理-账号与权限", Ops = OpSet.Archive,
                Keys = new[] { "account", "menu_permission" } },
            new GroupDef { Module = "管理与工具", Label = "管理-设置与配置", Ops = OpSet.Edit,
                Keys = new[] { "system_setting", "system_info", "cloud_status", "document_setting", "doc_search_setting", "doc_font_setting", "express_config", "access_control" } },
            new GroupDef { Module = "管理与工具", Label = "管理-数据维护",   Ops = OpSet.Document,
                Keys = new[] { "data_maintenance", "retail_data_cleanup" } },
            new GroupDef { Module = "管理与工具", Label = "工具",   Ops = OpSet.Edit,
                Keys = new[] { "scale_upload" } },
        };

        /// <summary>
        /// Null until EnsureBuilt finishes. Its null check is the only gate deciding whether the
        /// tree still has to be built.
        /// </summary>
        private static List<Module> _modules;
        /// <summary>
        /// Maps menu key to its button list, built with StringComparer.OrdinalIgnoreCase, so OpsFor
        /// and lookups ignore case. Only keys that passed the MenuLabels check are present.
        /// </summary>
        private static Dictionary<string, List<OpDef>> _opsByMenu;

        /// <summary>
        /// Entry point for rendering the whole tree. The returned list is the cached instance
        /// itself, not a copy, so every caller sees the same objects.
        /// </summary>
        public static List<Module> Modules
        {
            get
            {
                // Forces the one-time build on first access. Later calls return immediately
                // because _modules is already set.
                EnsureBuilt();
                return _modules;
            }
        }

        /// <summary>
        /// Maps a menu key to its display name without building the tree. Any key in MenuLabels
        /// resolves, even one no GroupDefs row uses.
        /// </summary>
        public static string LabelOf(string menuKey)
        {
            // Filled by TryGetValue only when the key exists. It is unused on the fallback path.
            string label;
            // An unknown key comes back unchanged and null comes back as null. The lookup is
            // case-sensitive, unlike OpsFor: LabelOf("Product") returns "Product", while
            // OpsFor("Product") returns the Archive buttons of "product".
            return menuKey != null && MenuLabels.TryGetValue(menuKey, out label)
                ? label : menuKey;
        }

        /// <summary>
        /// Returns the buttons for one menu using the case-insensitive map. A null or unknown key
        /// gets a fresh empty list, so callers never receive null.
        /// </summary>
        public static List<OpDef> OpsFor(string menuKey)
        {
            // Needed because _opsByMenu stays null until the build runs.
            EnsureBuilt();
            // Filled by TryGetValue only when the key is present in _opsByMenu.
            List<OpDef> ops;
            // A found key returns the stored list. For the four non-empty OpSets that is the
            // shared static list also held by every other menu of that set. For dashboard and
            // cashier it is the empty list created during the build.
            return menuKey != null && _opsByMenu.TryGetValue(menuKey, out ops)
                ? ops : new List<OpDef>();
        }

        /// <summary>全部菜单 key（顺序稳定）。</summary>
        public static string[] AllMenuKeys()
        {
            // The key list comes from _opsByMenu, so the tree must exist first.
            EnsureBuilt();
            // Copies the keys into a new array on each call. Keys skipped for lacking a label are
            // absent, and a key listed in two GroupDefs rows would appear once.
            return _opsByMenu.Keys.ToArray();
        }

        /// <summary>
        /// Translates a row's OpSet into an actual button list. It is called once per labelled menu
        /// key during the build.
        /// </summary>
        private static List<OpDef> OpsOf(OpSet set)
        {
            // Each non-None case returns a static list by reference rather than a copy.
            switch (set)
            {
                // Query → QueryOps (export only).
                case OpSet.Query: return QueryOps;
                // Edit → EditOp (edit only).
                case OpSet.Edit: return EditOp;
                // Archive → ArchiveOps (4 buttons).
                case OpSet.Archive: return ArchiveOps;
                // Document → DocumentOps (5 buttons, including audit).
                case OpSet.Document: return DocumentOps;
                // Covers OpSet.None and any unlisted value. A new empty list is made per call, so
                // menus with no buttons do not share a list.
                default: return new List<OpDef>();
            }
        }

        /// <summary>
        /// Builds the whole tree from GroupDefs in one pass. It fills local variables first and
        /// publishes them to the static fields only at the end.
        /// </summary>
        private static void EnsureBuilt()
        {
            // Any completed build makes this return at once, so GroupDefs is walked only by the
            // first caller that reaches this point with _modules still null.
            if (_modules != null) return;
            // Module order follows the first appearance of each module name in GroupDefs: 首页/收银,
            // then 商品与档案, then 会员, and so on.
            var modules = new List<Module>();
            // Case-insensitive, so "Product" and "product" would collide in this map. MenuLabels
            // lookups in the loop below stay case-sensitive.
            var opsByMenu = new Dictionary<string, List<OpDef>>(StringComparer.OrdinalIgnoreCase);

            // Rows are handled in declaration order, which fixes both the group order inside each
            // module and the order of first insertion into opsByMenu.
            foreach (var def in GroupDefs)
            {
                // Linear search over modules built so far. Comparing Label to def.Module is what
                // merges non-adjacent rows with the same module name.
                var module = modules.FirstOrDefault(m => m.Label == def.Module);
                // First row for this module name, so a new Module is created and appended at the
                // end of the list.
                if (module == null)
                {
                    module = new Module { Key = def.Module, Label = def.Module };
                    modules.Add(module);
                }
                // A new Group for every row, even if another row has the same Label. Two rows with
                // one Label would give two separate groups.
                var group = new Group { Key = def.Label, Label = def.Label };
                // Walks the row's keys in array order. That order becomes the menu order shown
                // inside the group.
                foreach (var k in def.Keys)
                {
                    // Filled with the display name when the key exists in MenuLabels.
                    string label;
                    // Keys without a MenuLabels entry are dropped silently. They get no MenuItem
                    // and no opsByMenu entry, so OpsFor returns empty for them.
                    if (MenuLabels.TryGetValue(k, out label))
                    {
                        // Every item in the row gets the same button list from OpsOf. For example,
                        // all seven keys of 档案-商品 share ArchiveOps.
                        var item = new MenuItem { Key = k, Label = label, Ops = OpsOf(def.Ops) };
                        group.Items.Add(item);
                        // The indexer, unlike Add, does not throw on a repeated key. If a key
                        // appeared in two rows, the later row's buttons would win in opsByMenu,
                        // while both groups would still show the item.
                        opsByMenu[k] = item.Ops;
                    }
                }
                // The group is attached even when none of its keys were labelled, which leaves an
                // empty Group in the module.
                module.Groups.Add(group);
            }

            // _opsByMenu is assigned before _modules because _modules is the value checked at the
            // top. Once _modules is non-null, the map is already in place for the same thread.
            _opsByMenu = opsByMenu;
            // Publishing _modules marks the build as done, and later calls skip straight to the
            // cached tree.
            _modules = modules;
        }
    }
}
