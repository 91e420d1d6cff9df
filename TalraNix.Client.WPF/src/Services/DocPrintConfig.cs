/*
 * Keeps per-document print layout settings and stores each document type's set in its own JSON
 * file next to the program. Load builds the factory preset for the requested file name, then
 * overlays whatever keys the JSON holds. For the wholesale and delivery files only, a stored
 * revision below the current one resets the layout to the preset, keeps printer, paper, copies,
 * scale, header and title, and saves at once. Save writes every persisted field back with the
 * current revision. Read, parse and write errors are swallowed, so callers always get an object
 * back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows;
using TalraNix.Client.WPF;
namespace TalraNix.Client.WPF.Services
{
    public class DocPrintConfig
    {
        /// <summary>
        /// Factory presets never change the Show* flags; they change only through Load and Save.
        /// </summary>
        public bool ShowBarcode = true, ShowCategory = true, ShowUnit = true,
            ShowPrice = true, ShowAmount = true, PrintEmptyFields = false;
        public bool PrintCode = true, PrintSpec = true, PrintBarcode = true;
        public bool PrintCategory = true, PrintUnit = true, PrintQuantity = true;
        public bool PrintPrice = true, PrintAmount = true;
        /// <summary>
        /// Empty by default; a columnOrder array in the JSON replaces the whole list rather than
        /// merging into it.
        /// </summary>
        public List<string> ColumnOrder = new List<string>();
        /// <summary>
        /// Keyed by column id such as "no" or "name"; Load and Save both keep only positive widths.
        /// </summary>
        public Dictionary<string, double> ColumnWidths = new Dictionary<string, double>();
        public bool PrintDocumentNo = true, PrintDate = true, PrintParty = true;
        public bool PrintStore = true, PrintOperator = true, PrintRemark = true, PrintExtra = true;
        public bool PrintSignLine = true;
        public string SignLineText = "";
        public bool PrintPrintTime = true;
        public int FontSizeBody = 10, FontSizeHeader = 15, FontSizeTitle = 15;
        public int PageMargin = 14;
        /// <summary>
        /// A value of -1 means that edge follows PageMargin (see MarginEdge); 0 and above is used
        /// as given, capped at 100.
        /// </summary>
        public int PageMarginLeft = -1, PageMarginRight = -1, PageMarginTop = -1, PageMarginBottom = -1;
        /// <summary>
        /// The field can hold any value if set directly, but Load, Save and
        /// CopySharedPrintSettingsTo pass it through NormalizeScale, so stored and copied values
        /// are 50 to 100.
        /// </summary>
        public int PrintScale = 100;
        public string PrinterName = "";
        /// <summary>
        /// Both default to 0, and a missing key also loads as 0.
        /// </summary>
        public double PaperWidthMm = 0, PaperHeightMm = 0;
        public int Copies = 1;
        public string HeaderText = "", TitleText = "";
        public string FooterNoteText = "";
        public bool TwoColHeader = false;
        public bool TotalLabelLeft = false;
        public bool PrintItemRemark = true;
        public Dictionary<string, string> ColumnTitles = new Dictionary<string, string>();
        /// <summary>
        /// Selects both the preset used by CreateFactoryDefault and the file Save writes to.
        /// </summary>
        public string FileName = "wholesale_print_config.json";
        /// <summary>
        /// Pairs each stored file name with the display name of its document type; the names match
        /// the constants below.
        /// </summary>
        public static readonly (string fileName, string displayName)[] AllConfigFiles =
        {
            ("wholesale_print_config.json","批发出库单"),
            ("purchase_print_config.json","采购入库单"),
            ("buyorder_print_config.json","采购订单"),
            ("delivery_print_config.json","配送单"),
            ("customer_settlement_print_config.json","批发收款单"),
        };

        public const string WholesaleConfigFile = "wholesale_print_config.json";
        public const string PurchaseConfigFile = "purchase_print_config.json";
        public const string BuyOrderConfigFile = "buyorder_print_config.json";
        public const string DeliveryConfigFile = "delivery_print_config.json";
        public const string CustomerSettlementConfigFile = "customer_settlement_print_config.json";

        private const string DefaultFooterNoteText = "备注：（1）请在收到货之日起，3个工作日内核对商品数量，收货请确认外包是否完整。\n　　　（2）售后问题请第一时间联系制单人，1个工作日内解决好，谢谢您的支持与理解。\n　　　（3）本销售单（代欠条）视为合同，收货之日起，3个工作日内无异议，视合同生效。";

        /// <summary>
        /// Never written by Save or read by Load, so these stay at their initial values after
        /// loading.
        /// </summary>
        public bool AllowSpec = true;
        public bool AllowPrice = true;
        public bool AllowPriceUi = true;

        /// <summary>
        /// Load sets this from the file, while Save always writes CurrentConfigRevision whatever
        /// this field holds.
        /// </summary>
        public int ConfigRevision = 0;  // 0=旧配置
        /// <summary>
        /// Raising this constant makes the next Load reset any wholesale or delivery file stored
        /// with a lower revision.
        /// </summary>
        public const int CurrentConfigRevision = 3;

        /// <summary>
        /// The result is stamped with the current revision so it is never treated as old.
        /// Wholesale, delivery and customer settlement get specific presets; purchase, buy order
        /// and any other name keep the field initializers.
        /// </summary>
        public static DocPrintConfig CreateFactoryDefault(string fileName)
        {
            var d = new DocPrintConfig { FileName = fileName, ConfigRevision = CurrentConfigRevision };
            if (fileName == WholesaleConfigFile)
            {
                d.PrintCode = false; d.PrintBarcode = false; d.PrintStore = false;
                d.PrintOperator = false; d.PrintSignLine = false; d.PrintPrintTime = false;
                d.PrintItemRemark = true;  // 商品行备注列：开启
                d.TwoColHeader = true;     // 双列表头
                d.TotalLabelLeft = true;  // 合计行：标签在左
                d.ColumnOrder = new List<string> { "no", "category", "name", "spec", "unit", "qty", "price", "amount", "remark" };
                d.ColumnTitles = new Dictionary<string, string>
                {
                    { "category", "类别" }, { "name", "名称" }, { "spec", "型号规格" },
                };
                d.FooterNoteText = DefaultFooterNoteText;
                // With top and bottom left at -1, ResolvePagePadding yields left 0, top 12, right
                // 28, bottom 12.
                d.PageMargin = 12;
                d.PageMarginLeft = 0;
                d.PageMarginRight = 28;
            }
            else if (fileName == DeliveryConfigFile)
            {
                d.PrintCode = false; d.PrintBarcode = false; d.PrintStore = false;
                d.PrintOperator = false; d.PrintSignLine = false; d.PrintPrintTime = false;
                d.PrintItemRemark = true;  // 商品行备注列：开启
                d.TwoColHeader = true;    // 双列表头
                d.TotalLabelLeft = true;  // 合计行：标签在左
                d.ColumnOrder = new List<string> { "no", "category", "name", "spec", "unit", "qty", "price", "amount", "remark" };
                d.ColumnTitles = new Dictionary<string, string>
                {
                    { "category", "类别" }, { "name", "名称" }, { "spec", "型号规格" },
                };
                // The delivery preset sets the same values as the wholesale one.
                d.FooterNoteText = DefaultFooterNoteText;
                d.PageMargin = 12;
                d.PageMarginLeft = 0;
                d.PageMarginRight = 28;
            }
            else if (fileName == CustomerSettlementConfigFile)
            {
                // 批发收款单出厂预设：核销明细简表。
                d.PrintCode = false;           // 商品编码
                d.PrintSpec = false;           // 规格
                d.PrintBarcode = false;        // 条码
                d.PrintUnit = false;           // 单位
                d.PrintQuantity = false;       // 数量
                d.PrintAmount = false;         // 金额
                d.PrintItemRemark = true;      // 商品行备注列：开启
                d.PrintStore = false;          // 门店
                d.PrintOperator = false;       // 经手人
                d.TotalLabelLeft = true;       // 合计行：标签在左
                d.SignLineText = "客户签字：________          收款人签字：________";
                // The settlement slip reuses the name, category and price columns for its own
                // data, relabelled through ColumnTitles below.
                d.ColumnOrder = new List<string> { "no", "name", "category", "price", "remark" };
                d.ColumnTitles = new Dictionary<string, string>
                {
                    { "name", "单号" }, { "category", "类型" }, { "price", "核销金额" },
                };
                // Only the five columns in this preset's ColumnOrder get widths; Load merges
                // stored widths over these entries.
                d.ColumnWidths = new Dictionary<string, double>
                {
                    { "no", 0.5 }, { "name", 2.4 }, { "category", 1.0 },
                    { "price", 1.4 }, { "remark", 1.6 },
                };
            }
            return d;
        }

        private static string PathOf(string fileName)
        {
            // Resolves against the application base directory, not the current working directory,
            // so Save fails silently when that folder cannot be written.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// Clamps to the inclusive range 50 to 100: 30 gives 50, 120 gives 100, 75 stays 75.
        /// </summary>
        public static int NormalizeScale(int v)
        {
            if (v < 50) return 50;
            if (v > 100) return 100;
            return v;
        }

        /// <summary>
        /// The shared margin is clamped to 0..100 first, then used for any edge set to -1. Example:
        /// PageMargin 150, left -1, right 28 gives left 100, right 28, and top and bottom 100.
        /// </summary>
        public Thickness ResolvePagePadding()
        {
            int e = PageMargin;
            if (e < 0) e = 0;
            if (e > 100) e = 100;
            return new Thickness(
                MarginEdge(PageMarginLeft, e),
                MarginEdge(PageMarginTop, e),
                MarginEdge(PageMarginRight, e),
                MarginEdge(PageMarginBottom, e));
        }

        /// <summary>
        /// Only negative values fall back, so 0 is a real zero margin.
        /// </summary>
        private static int MarginEdge(int v, int fallback)
        {
            if (v < 0) return fallback;
            if (v > 100) return 100;
            return v;
        }

        /// <summary>
        /// Copies printer, paper size, copies, font sizes, all margins and the normalized scale.
        /// Column layout, visibility flags and texts are left alone, and target is not saved here.
        /// </summary>
        public void CopySharedPrintSettingsTo(DocPrintConfig target)
        {
            if (target == null) return;

            target.PrinterName = PrinterName;
            target.PaperWidthMm = PaperWidthMm;
            target.PaperHeightMm = PaperHeightMm;
            target.Copies = Copies;
            target.FontSizeBody = FontSizeBody;
            target.FontSizeHeader = FontSizeHeader;
            target.FontSizeTitle = FontSizeTitle;
            target.PageMargin = PageMargin;
            target.PageMarginLeft = PageMarginLeft;
            target.PageMarginRight = PageMarginRight;
            target.PageMarginTop = PageMarginTop;
            target.PageMarginBottom = PageMarginBottom;
            target.PrintScale = NormalizeScale(PrintScale);
        }

        /// <summary>
        /// Missing file: the factory preset is returned unsaved. Unreadable or malformed file: the
        /// exception is swallowed, and d keeps whatever was applied before the failure.
        /// </summary>
        public static DocPrintConfig Load(string fileName)
        {
            var d = CreateFactoryDefault(fileName);
            try
            {
                var path = PathOf(fileName);
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var o = JObject.Parse(json);
                    // A file without configRevision counts as revision 0, so it is treated as old.
                    int oldRev = o["configRevision"]?.Value<int>() ?? 0;
                    // 老配置版本升级：按文件决定要不要重刷
                    // 旧配置重刷为出厂配置，仅保留共享打印设置，保存并返回
                    int curRev = fileName == WholesaleConfigFile ? CurrentConfigRevision
                               : fileName == DeliveryConfigFile ? CurrentConfigRevision
                               : -1;
                    // curRev is -1 for every file except wholesale and delivery, so the other
                    // files are never reset. Example: a wholesale file stored with revision 2 is
                    // reset, while one stored with 3 takes the normal overlay below.
                    if (curRev > 0 && oldRev < curRev)
                    {
                        // Only these seven values survive the reset; font sizes and margins go
                        // back to the preset.
                        d.PrinterName = o["printerName"]?.ToString() ?? "";
                        d.PaperWidthMm = o["paperWidthMm"]?.Value<double>() ?? 0;
                        d.PaperHeightMm = o["paperHeightMm"]?.Value<double>() ?? 0;
                        d.Copies = o["copies"]?.Value<int>() ?? 1;
                        d.PrintScale = NormalizeScale(o["printScale"]?.Value<int>() ?? d.PrintScale);
                        d.HeaderText = o["headerText"]?.ToString() ?? "";
                        d.TitleText = o["titleText"]?.ToString() ?? "";
                        // Writing the file back with the current revision makes the next Load take
                        // the normal path.
                        d.Save();
                        return d;
                    }
                    // Each flag keeps its preset value when its key is absent.
                    d.ShowBarcode = o["showBarcode"]?.Value<bool>() ?? d.ShowBarcode;
                    d.ShowCategory = o["showCategory"]?.Value<bool>() ?? d.ShowCategory;
                    d.ShowUnit = o["showUnit"]?.Value<bool>() ?? d.ShowUnit;
                    d.ShowPrice = o["showPrice"]?.Value<bool>() ?? d.ShowPrice;
                    d.ShowAmount = o["showAmount"]?.Value<bool>() ?? d.ShowAmount;
                    d.PrintCode = o["printCode"]?.Value<bool>() ?? d.PrintCode;
                    d.PrintSpec = o["printSpec"]?.Value<bool>() ?? d.PrintSpec;
                    d.PrintBarcode = o["printBarcode"]?.Value<bool>() ?? d.PrintBarcode;
                    d.PrintCategory = o["printCategory"]?.Value<bool>() ?? d.PrintCategory;
                    d.PrintUnit = o["printUnit"]?.Value<bool>() ?? d.PrintUnit;
                    d.PrintQuantity = o["printQuantity"]?.Value<bool>() ?? d.PrintQuantity;
                    d.PrintPrice = o["printPrice"]?.Value<bool>() ?? d.PrintPrice;
                    d.PrintAmount = o["printAmount"]?.Value<bool>() ?? d.PrintAmount;
                    d.PrintDocumentNo = o["printDocumentNo"]?.Value<bool>() ?? d.PrintDocumentNo;
                    d.PrintDate = o["printDate"]?.Value<bool>() ?? d.PrintDate;
                    d.PrintParty = o["printParty"]?.Value<bool>() ?? d.PrintParty;
                    d.PrintStore = o["printStore"]?.Value<bool>() ?? d.PrintStore;
                    d.PrintOperator = o["printOperator"]?.Value<bool>() ?? d.PrintOperator;
                    d.PrintRemark = o["printRemark"]?.Value<bool>() ?? d.PrintRemark;
                    d.PrintExtra = o["printExtra"]?.Value<bool>() ?? d.PrintExtra;
                    d.PrintEmptyFields = o["printEmptyFields"]?.Value<bool>() ?? d.PrintEmptyFields;
                    d.PrintSignLine = o["printSignLine"]?.Value<bool>() ?? d.PrintSignLine;
                    // Unlike the flags, an absent key gives an empty string rather than the preset
                    // text.
                    d.SignLineText = o["signLineText"]?.ToString() ?? "";
                    d.PrintPrintTime = o["printPrintTime"]?.Value<bool>() ?? d.PrintPrintTime;
                    d.TwoColHeader = o["twoColHeader"]?.Value<bool>() ?? d.TwoColHeader;
                    d.TotalLabelLeft = o["totalLabelLeft"]?.Value<bool>() ?? d.TotalLabelLeft;
                    d.PrintItemRemark = o["printItemRemark"]?.Value<bool>() ?? d.PrintItemRemark;
                    d.FooterNoteText = o["footerNoteText"]?.ToString() ?? d.FooterNoteText;
                    // Stored titles are merged over the preset titles; empty values are skipped,
                    // so those preset titles remain.
                    var titles = o["columnTitles"] as JObject;
                    if (titles != null)
                        foreach (var p in titles.Properties())
                        {
                            var v = p.Value?.ToString() ?? "";
                            if (v.Length > 0) d.ColumnTitles[p.Name] = v;
                        }
                    d.ConfigRevision = o["configRevision"]?.Value<int>() ?? d.ConfigRevision;
                    d.FontSizeBody = o["fontSizeBody"]?.Value<int>() ?? d.FontSizeBody;
                    d.FontSizeHeader = o["fontSizeHeader"]?.Value<int>() ?? d.FontSizeHeader;
                    d.FontSizeTitle = o["fontSizeTitle"]?.Value<int>() ?? d.FontSizeTitle;
                    d.PageMargin = o["pageMargin"]?.Value<int>() ?? d.PageMargin;
                    // An absent edge key becomes -1 (follow PageMargin) rather than the preset's
                    // per-edge value; Save always writes these keys.
                    d.PageMarginLeft = o["pageMarginLeft"]?.Value<int>() ?? -1;
                    d.PageMarginRight = o["pageMarginRight"]?.Value<int>() ?? -1;
                    d.PageMarginTop = o["pageMarginTop"]?.Value<int>() ?? -1;
                    d.PageMarginBottom = o["pageMarginBottom"]?.Value<int>() ?? -1;
                    d.PrintScale = NormalizeScale(o["printScale"]?.Value<int>() ?? d.PrintScale);
                    d.PrinterName = o["printerName"]?.ToString() ?? "";
                    d.PaperWidthMm = o["paperWidthMm"]?.Value<double>() ?? 0;
                    d.PaperHeightMm = o["paperHeightMm"]?.Value<double>() ?? 0;
                    d.Copies = o["copies"]?.Value<int>() ?? 1;
                    d.HeaderText = o["headerText"]?.ToString() ?? "";
                    d.TitleText = o["titleText"]?.ToString() ?? "";
                    var order = o["columnOrder"] as JArray;
                    // An empty array yields an empty order, and blank entries are dropped.
                    if (order != null) d.ColumnOrder = order.Select(x => x?.ToString() ?? "").Where(s => s.Length > 0).ToList();
                    var widths = o["columnWidths"] as JObject;
                    if (widths != null)
                        foreach (var p in widths.Properties())
                        {
                            // A width that cannot be read as a number stays 0 and is skipped,
                            // leaving any preset width for that column unchanged.
                            double w = 0;
                            try { w = p.Value.Value<double>(); } catch { }
                            if (w > 0) d.ColumnWidths[p.Name] = w;
                        }
                }
            }
            catch { }
            // Reached with the preset alone when the file is missing or unreadable.
            return d;
        }

        /// <summary>
        /// Writes every persisted field under the keys Load reads. Nulls in strings and collections
        /// are written as empty values, so a saved file never lacks a key.
        /// </summary>
        public void Save()
        {
            try
            {
                // columnTitles drops whitespace-only titles, and columnWidths drops widths that
                // are not positive. Load therefore never meets values it would skip anyway.
                var o = new JObject
                {
                    ["showBarcode"] = ShowBarcode,
                    ["showCategory"] = ShowCategory,
                    ["showUnit"] = ShowUnit,
                    ["showPrice"] = ShowPrice,
                    ["showAmount"] = ShowAmount,
                    ["printCode"] = PrintCode,
                    ["printSpec"] = PrintSpec,
                    ["printBarcode"] = PrintBarcode,
                    ["printCategory"] = PrintCategory,
                    ["printUnit"] = PrintUnit,
                    ["printQuantity"] = PrintQuantity,
                    ["printPrice"] = PrintPrice,
                    ["printAmount"] = PrintAmount,
                    ["printDocumentNo"] = PrintDocumentNo,
                    ["printDate"] = PrintDate,
                    ["printParty"] = PrintParty,
                    ["printStore"] = PrintStore,
                    ["printOperator"] = PrintOperator,
                    ["printRemark"] = PrintRemark,
                    ["printExtra"] = PrintExtra,
                    ["printEmptyFields"] = PrintEmptyFields,
                    ["printSignLine"] = PrintSignLine,
                    ["signLineText"] = SignLineText ?? "",
                    ["printPrintTime"] = PrintPrintTime,
                    ["twoColHeader"] = TwoColHeader,
                    ["totalLabelLeft"] = TotalLabelLeft,
                    ["printItemRemark"] = PrintItemRemark,
                    ["footerNoteText"] = FooterNoteText ?? "",
                    ["columnTitles"] = new JObject((ColumnTitles ?? new Dictionary<string, string>())
                        .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                        .Select(kv => new JProperty(kv.Key, kv.Value))),
                    ["configRevision"] = CurrentConfigRevision,
                    ["fontSizeBody"] = FontSizeBody,
                    ["fontSizeHeader"] = FontSizeHeader,
                    ["fontSizeTitle"] = FontSizeTitle,
                    ["pageMargin"] = PageMargin,
                    ["pageMarginLeft"] = PageMarginLeft,
                    ["pageMarginRight"] = PageMarginRight,
                    ["pageMarginTop"] = PageMarginTop,
                    ["pageMarginBottom"] = PageMarginBottom,
                    ["printScale"] = NormalizeScale(PrintScale),
                    ["printerName"] = PrinterName ?? "",
                    ["paperWidthMm"] = PaperWidthMm,
                    ["paperHeightMm"] = PaperHeightMm,
                    ["copies"] = Copies,
                    ["headerText"] = HeaderText ?? "",
                    ["titleText"] = TitleText ?? "",
                    ["columnOrder"] = new JArray(ColumnOrder ?? new List<string>()),
                    ["columnWidths"] = new JObject((ColumnWidths ?? new Dictionary<string, double>())
                        .Where(kv => kv.Value > 0)
                        .Select(kv => new JProperty(kv.Key, kv.Value))),
                };
                // Overwrites the whole file; a failed write is swallowed, so the caller gets no
                // sign that nothing was saved.
                File.WriteAllText(PathOf(FileName), o.ToString());
            }
            catch { }
        }
    }
}
