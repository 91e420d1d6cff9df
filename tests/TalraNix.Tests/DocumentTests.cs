/*
 * Tests the detail-line rules behind the purchase, wholesale, chain and document edit pages, using
 * plain classes from the Controls and Dialogs namespaces. The rules covered are building the item
 * list to save, computing line amounts, and spreading a payment across open bills, then validating
 * it. Each test builds lines in memory, calls the static builder, allocator or validator, and
 * checks the returned items, leftover amount or error text.
 */
using System.Collections.Generic;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Dialogs;
using Xunit;

namespace TalraNix.Tests
{
    // 采购 / 批发 / 连锁 / 单据模块编辑页的明细规则（只用不依赖 WPF 界面的类，Mono 下可加载）
    public class DocumentTests
    {
        // CH6/CH7 配送单·调拨单：拣货行带来源单进明细；保存只提交有商品且数量 > 0 的行，行号连续，金额 = 数量 × 单价
        [Fact]
        public void DeliveryLines_FromPick_BuildItems_SkipsBlankAndZeroRows()
        {
            // FromPick copies the source type, source number and source item id from the pick
            // line, so they reach the saved item.
            var picked = DeliveryItemLine.FromPick(new DeliveryPickLine
            {
                SourceType = "replenish", SourceNo = "RP001", SourceItemId = 7,
                ProductId = 3, ProductCode = "P3", ProductName = "苹果", Unit = "箱", Quantity = 2.5m
            });
            // Price is set after FromPick; 2.5 × 12 gives the expected amount of 30.
            picked.Price = 12m;
            var lines = new List<DeliveryItemLine>
            {
                new DeliveryItemLine(),                                              // 末尾空行
                picked,
                new DeliveryItemLine { ProductId = 4, Quantity = 0, Price = 9m },    // 数量 0 不提交
                new DeliveryItemLine { ProductId = 5, Quantity = 3, Price = 1.5m },
            };

            // Of the four lines, only the picked one and product 5 qualify. The blank line without
            // a product and the zero-quantity line are dropped.
            var items = DeliveryItemLine.BuildItems(lines);

            Assert.Equal(2, items.Count);
            // Line numbers are assigned after filtering, so the kept lines become 1 and 2 even
            // though they sat in the second and fourth positions.
            Assert.Equal(1, (int)items[0]["lineNo"]);
            Assert.Equal("RP001", (string)items[0]["sourceNo"]);
            Assert.Equal(7, (int)items[0]["sourceItemId"]);
            Assert.Equal(30m, (decimal)items[0]["amount"]);
            Assert.Equal(2, (int)items[1]["lineNo"]);
            // 3 × 1.5 = 4.5.
            Assert.Equal(4.5m, (decimal)items[1]["amount"]);
        }

        // P4/W5 采购计划·批发计划：金额 = 数量 × 单价（四舍五入两位），保存跳过未选商品和数量 ≤ 0 的行
        [Fact]
        public void TradePlanLines_Amount_AndBuildItems()
        {
            var a = new TradePlanLine { ProductId = 1, Quantity = 3, Price = 2.335m };
            // 3 × 2.335 = 7.005. It becomes 7.01, so a midpoint rounds up here and not to the even
            // 7.00.
            Assert.Equal(7.01m, a.Amount);   // 7.005 四舍五入
            a.Quantity = 4;
            // Amount follows Quantity: 4 × 2.335 = 9.34.
            Assert.Equal(9.34m, a.Amount);

            // The row with quantity 0 and the row with ProductId 0 are both skipped, which leaves
            // only a.
            var items = TradePlanLine.BuildItems(new[]
            {
                a,
                new TradePlanLine { ProductId = 2, Quantity = 0, Price = 5 },
                new TradePlanLine { ProductId = 0, Quantity = 1, Price = 5 },
            });
            Assert.Single(items);
            Assert.Equal(9.34m, (decimal)items[0]["amount"]);
        }

        // P5/W6 采购付款·批发收款、P6/W7 预付冲应付·预收冲应收：金额按账单先后分配，每笔不超过未结
        [Fact]
        public void SettleBills_Allocate_FillsOldestFirst_ReturnsLeftover()
        {
            // Row A starts with ThisAmount 5. The results below show that Allocate overwrites
            // existing amounts and does not add to them.
            var rows = new List<SettleBillRow>
            {
                new SettleBillRow { SourceNo = "A", Remain = 100m, ThisAmount = 5m },
                new SettleBillRow { SourceNo = "B", Remain = 0m },
                new SettleBillRow { SourceNo = "C", Remain = 50m },
            };

            // 120 is spread from the first row on: A takes its full 100, B has nothing open and
            // gets 0, and C takes the remaining 20, leaving 0.
            Assert.Equal(0m, SettleBillRow.Allocate(rows, 120m));
            Assert.Equal(new[] { 100m, 0m, 20m }, new[] { rows[0].ThisAmount, rows[1].ThisAmount, rows[2].ThisAmount });

            // The second call starts over: 180 fills A with 100 and C with 50, and returns the 30
            // that no bill can absorb.
            Assert.Equal(30m, SettleBillRow.Allocate(rows, 180m));
            Assert.Equal(50m, rows[2].ThisAmount);
        }

        // 核销金额校验：不得超未结、不得为负、合计须 > 0；冲销时合计不得超过可用预付/预收
        [Fact]
        public void SettleBills_Validate_RejectsOverRemainNegativeEmptyAndOverLimit()
        {
            var ok = new SettleBillRow { SourceNo = "A", Remain = 100m, ThisAmount = 60m };
            // Without a limit argument, only the per-row rules and the positive total are checked.
            Assert.Null(SettleBillRow.Validate(new[] { ok }));
            // An available amount of 50 rejects a total of 60, while 60 is accepted, so the limit
            // is inclusive.
            Assert.Contains("超过可用金额", SettleBillRow.Validate(new[] { ok }, 50m));
            Assert.Null(SettleBillRow.Validate(new[] { ok }, 60m));

            Assert.Contains("不能超过未结金额", SettleBillRow.Validate(new[] { new SettleBillRow { SourceNo = "B", Remain = 10m, ThisAmount = 11m } }));
            Assert.Contains("不能为负数", SettleBillRow.Validate(new[] { new SettleBillRow { SourceNo = "C", Remain = 10m, ThisAmount = -1m } }));
            // A row whose ThisAmount is left at its default makes the total zero, and Validate
            // returns exactly this message.
            Assert.Equal("请填写本次核销金额", SettleBillRow.Validate(new[] { new SettleBillRow { SourceNo = "D", Remain = 10m } }));
        }

        // 退货账单未结为负（同往来账的符号规则）：分配时整笔计入与销售相抵，校验不因负的未结拦下
        [Fact]
        public void SettleBills_ReturnBill_NetsAgainstSales()
        {
            // R1 is a return bill, marked by its negative remain.
            var rows = new List<SettleBillRow>
            {
                new SettleBillRow { SourceNo = "S1", Remain = 100m },
                new SettleBillRow { SourceNo = "R1", Remain = -30m },
            };

            // Counting R1's −30 in full frees 30 more, so 70 covers S1's 100 exactly and nothing
            // is left over.
            Assert.Equal(0m, SettleBillRow.Allocate(rows, 70m));
            Assert.Equal(new[] { 100m, -30m }, new[] { rows[0].ThisAmount, rows[1].ThisAmount });
            // A ThisAmount of −30 passes here because it equals the negative remain; the same sign
            // was rejected when the remain was 10.
            Assert.Null(SettleBillRow.Validate(rows));
        }
    }
}
