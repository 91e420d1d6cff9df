/*
 * Holds the editable state of one delivery or transfer line and converts it in two directions: in
 * from a picked line with FromPick, and out to the JSON items array for saving with BuildItems.
 * Blank placeholder rows are kept in the editor but dropped by BuildItems. DeliveryDetailRow is a
 * separate flat row type for the detail sheet.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>配送单/调拨单行原型：空行=未选商品（ProductId &lt;= 0）。</summary>
    public class DeliveryItemLine
    {
        /// <summary>
        /// Zero or negative means a blank row, which BuildItems, the totals and the batch check all
        /// skip.
        /// </summary>
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string Spec { get; set; } = "";
        public string Unit { get; set; } = "";
        /// <summary>新行在选定单位前按 1 换算。</summary>
        public decimal ConversionRate { get; set; } = 1;
        public bool IsPackage { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>配送价（成本价模式下为出库门店成本单价）</summary>
        public decimal Price { get; set; }
        public string Remark { get; set; } = "";
        /// <summary>来源单号（拣货/提取补货单时带入）</summary>
        public string SourceNo { get; set; } = "";
        public string SourceType { get; set; } = "";
        public int SourceItemId { get; set; }

        // 效期批次
        public int ExpiryManage { get; set; }
        public int ShelfLifeDays { get; set; }
        public int ExpiryOutMode { get; set; }
        public int ExpiryBatchId { get; set; }
        public string ExpiryDate { get; set; } = "";
        /// <summary>
        /// The batch requirement on save applies only when this count is above zero, so a product
        /// with no batches to choose can still be saved.
        /// </summary>
        public int ExpiryOptionsCount { get; set; }

        /// <summary>行金额 = 数量 × 单价</summary>
        public decimal Amount => Quantity * Price;

        /// <summary>拣货行转本单明细行（单价由编辑页按出库门店补齐）。</summary>
        public static DeliveryItemLine FromPick(DeliveryPickLine p)
        {
            // Spec, price and the expiry fields are not carried over, so Price is 0 and
            // ConversionRate is 1 until the edit page reprices the line.
            return new DeliveryItemLine
            {
                ProductId = p.ProductId,
                ProductCode = p.ProductCode ?? "",
                ProductName = p.ProductName ?? "",
                Barcode = p.Barcode ?? "",
                CategoryName = p.CategoryName ?? "",
                Unit = p.Unit ?? "",
                Quantity = p.Quantity,
                SourceNo = p.SourceNo ?? "",
                SourceType = p.SourceType ?? "",
                SourceItemId = p.SourceItemId
            };
        }

        /// <summary>
        /// 保存用明细：只取已选商品且数量 &gt; 0 的行；行号按提交顺序从 1 开始。
        /// </summary>
        public static JArray BuildItems(IEnumerable<DeliveryItemLine> lines)
        {
            var arr = new JArray();
            int no = 0;
            foreach (var l in lines)
            {
                // Line numbers count only kept rows. For example, A (qty 2), a blank row, B (qty
                // 0) and C (qty 1) give A lineNo 1 and C lineNo 2.
                if (l == null || l.ProductId <= 0 || l.Quantity <= 0) continue;
                no++;
                arr.Add(new JObject
                {
                    ["lineNo"] = no,
                    ["productId"] = l.ProductId,
                    ["productCode"] = l.ProductCode ?? "",
                    ["productName"] = l.ProductName ?? "",
                    ["barcode"] = l.Barcode ?? "",
                    ["category"] = l.CategoryName ?? "",
                    ["spec"] = l.Spec ?? "",
                    ["unit"] = l.Unit ?? "",
                    ["conversionRate"] = l.ConversionRate,
                    ["isPackage"] = l.IsPackage,
                    ["quantity"] = l.Quantity,
                    ["deliveryPrice"] = l.Price,
                    ["amount"] = l.Amount,
                    ["remark"] = l.Remark ?? "",
                    ["sourceNo"] = l.SourceNo ?? "",
                    ["sourceType"] = l.SourceType ?? "",
                    ["sourceItemId"] = l.SourceItemId,
                    ["expiryBatchId"] = l.ExpiryBatchId,
                    ["expiryDate"] = l.ExpiryDate ?? ""
                });
            }
            return arr;
        }
    }

    /// <summary>配送明细表（按单按行平铺）的一行，见 DeliveryOrderControl.ShowDetailSheet。</summary>
    public class DeliveryDetailRow
    {
        /// <summary>
        /// A flat read-only row, with the order fields repeated on each product line and amounts as
        /// double.
        /// </summary>
        public string OrderNo { get; set; } = "";
        public string OutStoreName { get; set; } = "";
        public string InStoreName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string StatusText { get; set; } = "";
        public int LineNo { get; set; }
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Unit { get; set; } = "";
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double CostPrice { get; set; }
        public double Amount { get; set; }
    }
}
