/*
 * Gives the data-source button a readable description of the database tables behind a page, and of
 * the kind of query or calculation it runs, looked up by view key. The whole table is one static
 * dictionary, filled by a collection initializer when the class is first used. Each key must be
 * unique: a repeated key makes Add throw, the type initializer fails, and every lookup breaks with
 * it. GetDescription is the only way in. It tries the key as given, then the part before the first
 * "_edit", and otherwise returns an empty string. The dictionary uses the default comparer, so
 * keys match ordinally and case-sensitively.
 */
using System;
using System.Collections.Generic;
namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 页面数据来源注册表
    ///
    /// 按钮【数据来源】用这张表把页面对应的数据库表/计算逻辑展示给用户看。
    ///
    /// 设计：集中维护一张 视图Key → 数据来源描述 的字典，按钮点击时查表展示。
    /// 新增/调整页面只改这一个文件的表即可。
    ///
    /// 匹配规则：
    ///   1. 用 ViewKey 精确匹配（如 "product" → "products（商品表）"）
    ///   2. 带 "_edit" 后缀的变体自动剥后缀匹配（"product_edit" → 剥掉 "_edit" 后命中 "product"）
    ///   3. 没命中返回空串
    /// </summary>
    public static class DataSourceRegistry
    {
        /// <summary>视图 Key → 数据来源描述。</summary>
        private static readonly Dictionary<string, string> Map =
            new Dictionary<string, string>()
        {
            // 销售管理 第1栏 工作台
            {"dashboard",                "orders（订单表）+ products（商品表）+ members（会员表） · 汇总计算"},


            // 销售管理 第2栏 收银+批发
            {"cashier",                  "products（商品表）+ product_store_prices（门店价格表）+ categories（类别表） · 关联查询"},

            // 商品资料
            {"product",                  "products（商品表） · 直接展示"},
            {"category",                 "categories（类别表） · 直接展示"},
            {"brand",                    "brands（品牌表） · 直接展示"},
            {"supplier",                 "suppliers（供应商表） · 直接展示"},
            {"product_settings",         "system_settings（系统设置表） · 直接展示"},
            {"sku_manage",               "product_store_shelf（商品上架状态表）+ products（商品表）+ stores（门店表） · 关联查询"},
            {"product_spec_group",       "product_spec_groups（规格组表）+ products（商品表，按 spec_group_id 归组） · 关联查询"},
            {"product_combo",            "product_combos（组合商品/套餐组成表）+ products（商品表） · 关联查询"},

            // 团购与票务
            {"shop_orders",              "shop_orders（团购订单表）+ shop_order_items（团购订单明细表）+ stores（门店表） · 关联查询"},
            {"shop_order_payment",       "shop_order_payments（团购支付明细表） · 只读展示（旧系统 bs_MemberShopOrderPaymentRecord 导入）"},
            {"ticket_orders",            "ticket_orders（票务订单表）+ ticket_products（票务商品表）+ ticket_categories / ticket_merchants（分类与商家） · 关联查询"},
            {"ticket_settings",          "system_settings（系统设置表：mp_pay_ticket_*） · 直接展示"},

            // 销售管理 第3栏 门店零售
            {"retail_orders",            "orders（订单表）+ order_items（订单明细表） · 直接展示"},
            {"retail_detail",            "orders（订单表）+ order_items（订单明细表） · 关联查询"},
            {"retail_return",            "orders（订单表 order_type='retail_return'）+ order_items（订单明细表） · 关联查询"},
            {"retail_report",            "orders（订单表）+ order_items（订单明细表） · 汇总计算"},
            {"retail_cashier_report",    "orders（订单表） · 汇总计算"},
            {"retail_payment_report",    "orders（订单表） · 汇总计算"},
            {"shift_detail",             "shift_handovers（交接班表） · 直接展示"},
            {"shift_summary",            "shift_handovers（交接班表） · 汇总计算"},

            // 销售管理 第4栏 门店外设
            {"payment_methods",          "system_settings（系统设置表） · 直接展示"},
            {"peripheral_config",        "peripheral_settings（外设设置表） · 直接展示"},
            {"receipt_config",           "system_settings（系统设置表） · 直接展示"},
            {"weigh_config",             "system_settings（系统设置表） · 直接展示"},
            {"system_params",            "system_settings（系统设置表） · 直接展示"},

            // 采购管理 第1栏 订单入库
            {"purchase_order",           "purchase_orders（采购入库单表）+ purchase_order_items（采购入库单明细表） · 直接展示"},
            {"purchase_return",          "purchase_return_orders（采购退货单表）+ purchase_return_items（采购退货单明细表） · 直接展示"},
            {"purchase_report",          "purchase_orders（采购入库单表）+ purchase_order_items（采购入库单明细表） · 汇总计算"},
            {"purchase_detail",          "purchase_orders（采购入库单表）+ purchase_order_items（采购入库单明细表） · 直接展示"},
            {"purchase_summary",         "purchase_orders（采购入库单表）+ purchase_order_items（采购入库单明细表） · 汇总计算"},
            {"supplier_bill_query",      "supplier_bills（供应商应付表）+ suppliers（供应商表）+ stores（门店表） · 关联查询"},
            // 采购管理 第2栏 计划采购
            {"buy_order",                "buy_orders（采购订单表）+ buy_order_items（采购订单明细表） · 直接展示"},
            {"purchase_plan",            "trade_plans（计划表 plan_type='purchase'）+ trade_plan_items（计划明细表） · 直接展示"},
            {"purchase_analysis",        "purchase_orders（采购入库单表）+ purchase_order_items（采购入库单明细表）+ products（商品表） · 汇总计算"},
            // 采购管理 第3栏 预收预付
            {"advance_pay_manage",       "advance_orders（预收预付款表 fund_type='pay'） · 直接展示"},
            {"advance_pay_offset",       "advance_offsets（冲销单表 fund_type='pay'）+ advance_offset_items（冲销明细表）+ supplier_bills（供应商应付表） · 汇总计算"},
            // 采购管理 第4栏 往来账
            {"payable_ledger",           "supplier_bills（供应商应付表）+ supplier_payments（供应商付款表）+ advance_offsets（预付冲应付表） · 汇总计算"},
            {"payable_detail",           "supplier_bills（供应商应付表）+ supplier_payments（供应商付款表）+ advance_offsets（预付冲应付表） · 明细查询"},

            // 库存管理 第1栏 库存单据
            {"inventory_adjustment",     "inventory_adjustments（库存调整单表）+ inventory_adjustment_items（库存调整单明细表） · 直接展示"},
            {"damage_order",             "damage_orders（报损单表）+ damage_order_items（报损单明细表） · 直接展示"},
            {"stocktake_order",          "stocktake_orders（盘点单表）+ stocktake_order_items（盘点单明细表） · 直接展示"},
            {"batch_stocktake",          "batch_stocktake_orders（批量盘点单表）+ batch_stocktake_items（批量盘点明细表）+ stores（门店表） · 关联查询"},
            {"replenish_order",          "replenish_orders（补货单表）+ replenish_order_items（补货单明细表） · 直接展示"},
            {"delivery_order",           "delivery_orders（配送单表）+ delivery_order_items（配送单明细表） · 直接展示"},
            // 门店间配送往来：应收余额 + 应收流水（历史留档）
            {"store_delivery_bill",      "store_delivery_bills（门店间配送应收表）+ store_delivery_bill_flows（应收流水表） · 只读展示（历史留档）"},
            // 门店余额流水 + 门店结算单 只读查询（留档）
            {"store_balance_log",        "store_balance_records（门店余额流水表） · 只读展示（旧系统 bs_StoreBalanceRecord 导入）"},
            {"store_settlement_bill",    "store_settlement_bills（门店结算单表） · 只读展示（旧系统 bs_StoreInfoBills 导入）"},
            {"transfer_order",           "transfer_orders（调拨单表）+ transfer_order_items（调拨单明细表） · 直接展示"},

            // 库存管理 第2栏 批发销售
            {"sale_order",               "sale_orders（销售订单表）+ sale_order_items（销售订单明细表） · 直接展示"},
            {"wholesale_plan",           "trade_plans（计划表 plan_type='wholesale'）+ trade_plan_items（计划明细表） · 直接展示"},
            {"wholesale_detail",         "wholesale_orders（批发出库单表）+ wholesale_order_items（批发出库单明细表）+ products（商品表） · 明细查询"},
            {"wholesale_summary",        "wholesale_orders（批发出库单表）+ wholesale_order_items（批发出库单明细表） · 汇总计算"},
            {"wholesale_purchase_summary","wholesale_orders（批发出库单表）+ wholesale_order_items（批发出库单明细表）+ wholesale_customers（批发客户表）+ products（商品表） · 明细 + 按商品汇总"},
            {"wholesale_analysis",       "wholesale_orders（批发出库单表）+ wholesale_order_items（批发出库单明细表） · 汇总计算（含成本毛利）"},
            {"wholesale_report",         "wholesale_orders（批发出库单表） · 汇总计算"},
            {"advance_receipt_manage",   "advance_orders（预收预付款表 fund_type='receipt'） · 直接展示"},
            {"advance_receipt_offset",   "advance_offsets（冲销单表 fund_type='receipt'）+ advance_offset_items（冲销明细表）+ customer_bills（客户往来账表） · 汇总计算"},

            // 库存管理 第3栏 批发结算
            {"wholesale_settlement",     "customer_settlements（客户收款单表）+ customer_settlement_items（核销明细表）+ customer_settlement_methods（收款方式表） · 关联查询"},
            {"customer_bill",            "customer_bills（客户往来账表，销售/退货）+ wholesale_customers（批发客户表） · 关联查询"},

            // 库存管理 第4栏 应收往来
            {"receivable_ledger",        "customer_bills（客户往来账表）+ customer_settlements（客户收款单表）+ advance_offsets（预收冲应收表） · 汇总计算"},
            {"receivable_detail",        "customer_bills（客户往来账表）+ customer_settlements（客户收款单表）+ advance_offsets（预收冲应收表） · 明细查询"},

            // 库存管理 第5栏 库存查询
            {"inventory_query",          "inventory_details（库存明细表，取每商品每门店最后一条）+ products（商品表） · 关联查询"},
            {"inventory_detail",         "inventory_details（库存明细表） · 明细查询"},
            {"inventory_summary",        "inventory_details（库存明细表）+ products（商品表） · 汇总计算"},
            {"inventory_summary_by_doc", "inventory_details（库存明细表） · 汇总计算"},
            // 效期管理

            {"expiry_report",            "expiry_batches（效期批次库存表，模式1/2 扣减） · 关联查询"},
            {"expiry_register",          "expiry_registrations（效期登记表，模式3 只记录不扣减） · 关联查询"},
            {"expiry_flow",              "expiry_batch_flows（批次变动流水，每次入库/出库扣减的记录，只读） · 明细查询"},
            {"price_adjustment",         "product_store_prices（门店价格表）+ price_adjustment_history（价格调整历史表） · 直接展示"},
            {"price_history",            "price_adjustment_history（价格调整历史表） · 明细查询"},
            {"current_price",            "product_store_prices（门店价格表）+ products（商品表） · 关联查询"},
            {"cost_detail",              "cost_details（成本明细表） · 明细查询"},
            {"cost_summary",             "cost_details（成本明细表） · 汇总计算"},
            {"cost_summary_by_doc",      "cost_details（成本明细表） · 汇总计算"},
            {"cost_gross_profit_detail", "cost_details（成本明细表）+ orders（订单表） · 汇总计算"},
            {"cost_gross_profit_summary","cost_details（成本明细表）+ orders（订单表） · 汇总计算"},

            // 会员促销 第1栏 促销管理
            {"promotion_list",           "promotions（促销表） · 直接展示"},
            {"promotion_realtime",       "promotions（促销表）+ products（商品表） · 关联查询"},

            // 会员促销 第2栏 会员管理
            {"member_category",          "member_categories（会员类别表） · 直接展示"},
            {"member",                   "members（会员表） · 直接展示"},
            {"balance_adjustment",       "member_balance_log（会员余额日志表）+ members（会员表） · 直接展示"},
            {"member_recharge_rule",     "member_recharge_rules（会员充值规则表） · 直接展示"},
            {"points_adjustment",        "member_points_log（会员积分日志表）+ members（会员表） · 直接展示"},

            // 会员促销 第3栏 会员查询
            {"member_consumption_flow",   "orders（订单表）+ members（会员表） · 关联查询"},
            {"member_consumption_detail", "order_items（订单明细表）+ orders（订单表） · 关联查询"},
            {"member_points_log",         "member_points_log（会员积分流水表）+ members（会员表） · 关联显示"},
            {"member_balance_log",        "member_balance_log（会员余额流水表）+ members（会员表） · 关联显示"},

            // 系统设置 第1栏 权限管理
            {"account",                  "users（用户表） · 直接展示"},
            {"store",                    "stores（门店表） · 直接展示"},
            {"menu_permission",          "user_menu_permissions（菜单权限表） · 直接展示"},
            {"access_control",           "access_doors（门禁表） · 直接展示"},

            // 系统设置 第2栏 系统设置
            {"data_maintenance",         "多张业务数据表 · 数据维护操作"},
            {"system_setting",           "system_settings（系统设置表） · 直接展示"},

            // 系统设置 第3栏 重算成本
            {"gross_profit_detail",      "cost_details（成本明细表）+ orders（订单表） · 汇总计算"},
            {"gross_profit_summary",     "cost_details（成本明细表）+ orders（订单表） · 汇总计算"},
        };

        /// <summary>
        /// 查数据来源。命中返回说明文字；不命中返回空串。
        /// </summary>
        public static string GetDescription(string key)
        {
            // Null or empty keys return the empty string at once. Without this guard, a null key
            // would reach TryGetValue, which throws ArgumentNullException for null, and
            // key.IndexOf would throw NullReferenceException. Callers can therefore pass whatever
            // view key they hold, including none, and always get a non-null string back.
            // Whitespace-only keys are not caught here. They miss both lookups below and fall
            // through to the empty result, since no key in Map is blank or padded.
            if (string.IsNullOrEmpty(key)) return "";
            // The exact, case-sensitive lookup comes first, so a key that is itself in Map is
            // never trimmed. For example, "purchase_order" returns its description directly.
            // "Purchase_Order" misses here because the default string comparer is ordinal, then
            // misses the trimmed lookup too, and ends with the empty string. A new page needs an
            // entry whose key is spelled exactly like the view key the caller passes.
            if (Map.TryGetValue(key, out var direct)) return direct;

            // 变体兜底：如 "product_edit" 按 "product" 对待
            int idx = key.IndexOf("_edit", StringComparison.Ordinal);
            // The fallback cuts the key at the first occurrence of "_edit" and looks up everything
            // before it, so any text after the match is dropped as well, not only a trailing
            // suffix. Traced: "product_edit" gives idx 7, and Substring(0, 7) is "product", which
            // hits. "product_editor" also gives "product", and "sku_manage_edit" gives
            // "sku_manage". The idx > 0 test skips keys that begin with "_edit", where a cut at 0
            // would leave an empty prefix. Only one cut is tried, and the lookup is ordinal as
            // above.
            if (idx > 0 && Map.TryGetValue(key.Substring(0, idx), out var basePart))
                return basePart;

            // Every miss ends here with an empty string rather than null, so callers can test the
            // result with string.IsNullOrEmpty or show it without a null check. A key mapped to a
            // blank description would look the same as a miss, though every entry in Map has text.
            return "";
        }
    }
}
