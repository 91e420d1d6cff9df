/*
 * Holds the data for printing one document. DocPrintModel carries header and footer text as plain
 * public fields plus a list of DocPrintItem lines, and it works out its totals from that list each
 * time they are read. Nothing here formats or prints.
 */
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;
using TalraNix.Shared.Models;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 单据打印数据模型 — 出库单/税票/采购单等共用
    /// </summary>
    public class DocPrintModel
    {
        /// <summary>
        /// String fields start as empty strings rather than null, and a few label fields start with
        /// default text.
        /// </summary>
        public string Title = "";                    // 标题（如"门店出库单"、"进销存税务票"，纯文本）
        public string TitlePrefix = "";              // 标题前缀（用于红字/蓝字等，可富文本）
        public string DocumentNo = "";               // 单据号
        public string Date = "";                     // 开单日期
        public string DateLabel = "日期";             // 日期行标签（"开单日期"/"打票日期"/"日期"）
        public string PartyLabel = "";               // 往来单位标签（"往来单位"/"往来方"/"客户"）
        public string PartyName = "";                // 往来单位名称
        public string PartyPhone = "";               // 门店联系电话
        public string PartyPhoneLabel = "联系方式";   // 电话行标签
        public string PartyAddress = "";             // 门店地址（可选）
        public string StoreLabel = "门店";            // 门店行标签（"门店"/"供货门店"）
        public string StoreName = "";
        public string OperatorName = "";             // 经办人
        public string Remark = "";                   // 备注
        public string ExtraLine = "";                // 额外行（出入库原因等）
        public string SignLine = "";                 // 落款（如"回执联（签收后退回）"）
        /// <summary>
        /// Both lists start empty, so lines can be added without first creating the list.
        /// </summary>
        public List<string> TailLines = new List<string>();       // 尾部自定义说明（如税票说明/声明）
        public List<DocPrintItem> Items = new List<DocPrintItem>();

        /// <summary>
        /// Recomputed on every read; an empty Items list gives 0.
        /// </summary>
        public double TotalQty => Items.Sum(i => i.Quantity);
        public double TotalAmount => Items.Sum(i => i.Quantity * i.Price);
    }

    /// <summary>
    /// 单据打印明细行 — 可选字段(Code/Name/Spec等)为空时不显示
    /// </summary>
    public class DocPrintItem
    {
        /// <summary>
        /// Not assigned or validated by these classes.
        /// </summary>
        public int LineNo;
        public string Code = "";       // 商品编码
        public string Name = "";       // 商品名称
        public string Spec = "";       // 商品规格
        public string Barcode = "";    // 商品条码
        public string Category = "";   // 规范品名/商品种类
        public string Unit = "";       // 单位
        public double Quantity;        // 数量
        public double Price;           // 单价/售价
        public string Remark = "";     // 备注
    }
}
