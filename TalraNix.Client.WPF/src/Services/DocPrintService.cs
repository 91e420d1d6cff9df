/*
 * Turns a document model and a print configuration into a WPF FlowDocument and prints it, and also
 * supplies the page sizes, printer names and column metadata that a print designer uses.
 * BuildDocument stacks the header text, title, header fields, an item table whose columns come
 * from BuildColumns, and then the tail, footer, signature and print-time paragraphs. BuildColumns,
 * IsColEnabled, GetColWidth and NormalizeOrder all read the shared AllColumns table, so a column
 * key must exist there to be ordered, sized or printed. Print picks a queue and ticket, sizes the
 * page from the ticket's imageable area, builds the document, may wrap its paginator in
 * ScaledDocumentPaginator, and submits it once per copy. Failures in printer lookup and in the
 * store-name request are swallowed and replaced with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using System.Windows.Controls;
using TalraNix.Client.WPF.Helpers;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>单据打印服务：按 <see cref="DocPrintModel"/> + <see cref="DocPrintConfig"/> 生成单据文档并打印。</summary>
    public static class DocPrintService
    {
        /// <summary>
        /// Used by BuildDocument only when neither the model's SignLine nor the config's
        /// SignLineText has non-blank text.
        /// </summary>
        private const string DefaultSignLine = "制单人：________          审核人：________          客户签收：________";

        /// <summary>
        /// Set on the document and set again on each table-cell paragraph built by MakeCell and
        /// AddTwoColHeader.
        /// </summary>
        private static readonly FontFamily PrintFont = new FontFamily("宋体");

        /// <summary>获取经营方（门店）名称；失败时返回空串。</summary>
        public static async Task<string> GetMerchantNameAsync()
        {
            // Any failure is swallowed and yields the empty string, including a network error or a
            // response that is not valid JSON. Callers therefore get "" both for a failure and for
            // a missing store name.
            try
            {
                // The second argument, 10000, is passed to ApiHelper.GetAsync unchanged. The
                // response must parse as a JSON object that carries a boolean success flag and a
                // data object.
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/system/store-profile", 10000));
                // A missing or false success value falls through to the empty-string return. When
                // success is true but data.storeName is absent, the null-coalescing also gives "".
                if (resp["success"]?.Value<bool>() == true)
                    return resp["data"]?["storeName"]?.ToString() ?? "";
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>标题（仅标题，可含 TitlePrefix）。</summary>
        public static string ResolveTitle(DocPrintModel model, DocPrintConfig cfg)
        {
            // Precedence is the trimmed cfg.TitleText, then "TitlePrefix - Title", then Title
            // alone. For example, prefix " A " with title "B" gives "A - B". A null model still
            // yields the default label, and a null cfg skips the TitleText check.
            var t = string.IsNullOrWhiteSpace(model?.Title) ? "单据" : model.Title;
            if (cfg != null && !string.IsNullOrWhiteSpace(cfg.TitleText))
                return cfg.TitleText.Trim();
            if (!string.IsNullOrWhiteSpace(model?.TitlePrefix))
                return model.TitlePrefix.Trim() + " - " + t;
            return t;
        }

        /// <summary>构建单据 FlowDocument。</summary>
        public static FlowDocument BuildDocument(DocPrintModel model, DocPrintConfig cfg)
        {
            // Font sizes are clamped before use: a body size of 4 becomes 6 and 35 becomes 30,
            // while header and title sizes may go up to 40. cfg must be non-null here, unlike in
            // ResolveTitle.
            int fsBody = Clamp(cfg.FontSizeBody, 6, 30);
            int fsHeader = Clamp(cfg.FontSizeHeader, 6, 40);
            int fsTitle = Clamp(cfg.FontSizeTitle, 6, 40);

            // Setting ColumnWidth to infinity keeps the FlowDocument in one column that spans the
            // page width. The page padding comes from the config.
            var doc = new FlowDocument
            {
                FontFamily = PrintFont,
                FontSize = fsBody,
                PagePadding = cfg.ResolvePagePadding(),
                ColumnWidth = double.PositiveInfinity,
                IsOptimalParagraphEnabled = false,
            };

            // ── 抬头文本
            if (!string.IsNullOrWhiteSpace(cfg.HeaderText))
            {
                doc.Blocks.Add(new Paragraph(new Run(cfg.HeaderText.Trim()))
                {
                    FontSize = fsHeader,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 2),
                });
            }
            // ── 标题
            var title = ResolveTitle(model, cfg);
            doc.Blocks.Add(new Paragraph(new Run(title))
            {
                FontSize = fsTitle, FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6),
            });

            // ── 表头信息（单号/日期/单位/店面/制单人/备注）按 DocPrintConfig 逐项独立开关
            if (cfg.TwoColHeader)
            {
                // 双列样式：往来单位/联系方式/备注在左列，单号/日期在右列
                AddTwoColHeader(doc, model, cfg, fsBody);
            }
            else
            {
                // With PrintEmptyFields on, enabled fields print their label even when the value
                // is empty. Party and store are the exception: they also need a non-empty label,
                // so an unlabeled empty value is never printed. The document number prints
                // whenever its switch is on, regardless of this flag.
                bool pe = cfg.PrintEmptyFields;
                var leftParts = new List<string>();
                var rightParts = new List<string>();
                // The document number, date and party go into the first line. Store, operator,
                // remark and the extra line go into a second line below it.
                if (cfg.PrintDocumentNo) leftParts.Add("单号：" + model.DocumentNo);
                if (cfg.PrintDate && (!string.IsNullOrEmpty(model.Date) || pe))
                    leftParts.Add((string.IsNullOrEmpty(model.DateLabel) ? "日期" : model.DateLabel) + "：" + model.Date);
                // Example: PartyLabel "Customer" with an empty PartyName and PrintEmptyFields on
                // gives "Customer：". With no label, the part is skipped even when PrintEmptyFields
                // is on.
                if (cfg.PrintParty && (!string.IsNullOrEmpty(model.PartyName) || (pe && !string.IsNullOrEmpty(model.PartyLabel))))
                    leftParts.Add((string.IsNullOrEmpty(model.PartyLabel) ? "" : model.PartyLabel + "：") + model.PartyName);
                if (cfg.PrintStore && (!string.IsNullOrEmpty(model.StoreName) || (pe && !string.IsNullOrEmpty(model.StoreLabel))))
                    rightParts.Add((string.IsNullOrEmpty(model.StoreLabel) ? "" : model.StoreLabel + "：") + model.StoreName);
                if (cfg.PrintOperator && (!string.IsNullOrEmpty(model.OperatorName) || pe))
                    rightParts.Add("制单人：" + model.OperatorName);
                if (cfg.PrintRemark && (!string.IsNullOrEmpty(model.Remark) || pe))
                    rightParts.Add("备注：" + model.Remark);
                // PrintEmptyFields never forces the extra line; it prints only when it is enabled
                // and non-empty.
                if (cfg.PrintExtra && !string.IsNullOrEmpty(model.ExtraLine))
                    rightParts.Add(model.ExtraLine);
                // Parts are joined with four spaces into one left-aligned paragraph per line. A
                // line with no parts adds no paragraph, and only the second line gets a 4-unit
                // bottom margin before the table.
                if (leftParts.Count > 0)
                    doc.Blocks.Add(MakeHeaderParagraph(string.Join("    ", leftParts), fsBody, 0));
                if (rightParts.Count > 0)
                    doc.Blocks.Add(MakeHeaderParagraph(string.Join("    ", rightParts), fsBody, 4));
            }

            // ── 商品表：边框线 + 表头行 + 数据行 + 合计行
            var cols = BuildColumns(cfg);
            // cols fixes the table's column widths as well as each cell's value and alignment, so
            // the header, data and total rows all follow the same list. CellSpacing 0 makes
            // neighbouring cell borders touch.
            var table = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0),
            };
            // Each column's Star weight becomes a proportional width. For example, weights 0.5,
            // 2.8 and 0.8 give about 12%, 68% and 20% of the table width.
            foreach (var col in cols)
                table.Columns.Add(new TableColumn { Width = new GridLength(col.Star, GridUnitType.Star) });

            // 表头行组
            var headerGroup = new TableRowGroup();
            // The header row sits in its own row group, shaded light grey, with bold titles that
            // use each column's alignment.
            var headerRow = new TableRow { Background = Brushes.WhiteSmoke };
            foreach (var col in cols)
                headerRow.Cells.Add(MakeCell(col.Title, fsBody, FontWeights.Bold, col.Align));
            headerGroup.Rows.Add(headerRow);
            table.RowGroups.Add(headerGroup);

            // 数据行（每组最多 100 行）
            TableRowGroup curGroup = null;
            // idx counts items from 1 and is passed to each column's GetValue, which is how the
            // serial-number column gets its value.
            int curRows = 0;
            int idx = 0;
            foreach (var item in model.Items)
            {
                idx++;
                // A new row group starts at the first item and after every 100 rows, so 250 items
                // give groups of 100, 100 and 50. With no items, no data group is added and only
                // the header and total groups remain.
                if (curGroup == null || curRows >= 100)
                {
                    curGroup = new TableRowGroup();
                    table.RowGroups.Add(curGroup);
                    curRows = 0;
                }
                var row = new TableRow();
                foreach (var col in cols)
                    row.Cells.Add(MakeCell(col.GetValue(item, idx), fsBody, FontWeights.Normal, col.Align));
                curGroup.Rows.Add(row);
                curRows++;
            }

            // 合计行
            var totalGroup = new TableRowGroup();
            // sb is used only by the split total layout; the other branch builds its own text from
            // the same two conditions.
            var sb = new System.Text.StringBuilder();
            if (cfg.PrintQuantity)
                sb.Append("数量：").Append(FormatQty(model.TotalQty));
            // The amount total needs AllowPrice, plus PrintPrice or PrintAmount.
            if (cfg.AllowPrice && (cfg.PrintPrice || cfg.PrintAmount))
                sb.Append(sb.Length > 0 ? "    " : "").Append("金额：").Append(FormatMoney(model.TotalAmount));
            // In the split layout, the label spans the columns before the quantity column and the
            // figures span the rest. Example with columns no, name, qty, price, amount: qty is at
            // index 2, so the label spans 2 columns and the values span 3. Without qty, 5 columns
            // give a label span of 3 and a value span of 2.
            if (cfg.TotalLabelLeft && cols.Count >= 2)
            {
                // 合计标签占左侧列，合计数值占右侧列；
                // 若开启了数量则以其左边缘为分界，否则默认倒数两列起。
                int qtyIdx = cols.FindIndex(c => c.Key == "qty");
                // qtyIdx is used only when it is above 0, because a quantity column at index 0
                // would leave no label columns. Math.Max keeps at least one label column when the
                // fallback would give zero, as it does with two columns.
                int labelCols = qtyIdx > 0 ? qtyIdx : Math.Max(1, cols.Count - 2);
                // Keeps at least one column for the value cell.
                if (labelCols >= cols.Count) labelCols = cols.Count - 1;
                int valueCols = cols.Count - labelCols;
                var tr = new TableRow();
                tr.Cells.Add(MakeCell("合计", fsBody + 1, FontWeights.Bold, TextAlignment.Left, labelCols));
                tr.Cells.Add(MakeCell(sb.ToString(), fsBody + 1, FontWeights.Bold, TextAlignment.Right, valueCols));
                totalGroup.Rows.Add(tr);
            }
            else
            {
                // In the single-cell layout, one right-aligned bold cell spans every column.
                // TrimEnd removes the spaces left after the quantity part when the amount is
                // omitted.
                var totalText = "合计：";
                if (cfg.PrintQuantity)
                    totalText += "数量 " + FormatQty(model.TotalQty) + "    ";
                if (cfg.AllowPrice && (cfg.PrintPrice || cfg.PrintAmount))
                    totalText += "金额 " + FormatMoney(model.TotalAmount);
                totalGroup.Rows.Add(new TableRow
                {
                    Cells = { MakeCell(totalText.TrimEnd(), fsBody + 1, FontWeights.Bold, TextAlignment.Right, cols.Count) }
                });
            }
            table.RowGroups.Add(totalGroup);

            // The table goes after the header blocks and before the tail, footer, signature and
            // print-time paragraphs, which fixes their order on the page.
            doc.Blocks.Add(table);

            // ── 额外文本行（供调用方在表格下方追加自定义文本）
            if (model.TailLines != null)
            {
                // Blank tail lines are skipped and the rest are trimmed. The first printed line
                // gets a 14-unit top gap and later ones get 7, so a skipped blank never takes the
                // larger gap.
                bool first = true;
                foreach (var line in model.TailLines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    doc.Blocks.Add(new Paragraph(new Run(line.Trim()))
                    {
                        FontSize = fsBody,
                        Margin = new Thickness(0, first ? 14 : 7, 0, 0),
                    });
                    first = false;
                }
            }

            // 页脚须知（自定义，\n 拆段；空行跳过）
            if (!string.IsNullOrWhiteSpace(cfg.FooterNoteText))
            {
                // Line endings are normalised first so that CRLF, lone CR and LF all split alike.
                // For example, "a\r\n\r\nb" yields "a", "", "b", and the empty entry is skipped.
                // Only trailing whitespace is trimmed, so leading indentation stays.
                var lines = cfg.FooterNoteText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                // first marks the first printed note line, which gets a 12-unit gap instead of 6.
                bool first = true;
                foreach (var t in lines)
                {
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    doc.Blocks.Add(new Paragraph(new Run(t.TrimEnd()))
                    {
                        FontSize = fsBody,
                        Margin = new Thickness(0, first ? 12 : 6, 0, 0),
                    });
                    first = false;
                }
            }

            // ── 签名行
            if (cfg.PrintSignLine)
            {
                // The signature text comes from the model's SignLine, then cfg.SignLineText, then
                // DefaultSignLine. The chosen text is not trimmed.
                var line = !string.IsNullOrWhiteSpace(model.SignLine)
                    ? model.SignLine
                    : (!string.IsNullOrWhiteSpace(cfg.SignLineText) ? cfg.SignLineText : DefaultSignLine);
                doc.Blocks.Add(new Paragraph(new Run(line))
                {
                    FontSize = fsBody,
                    Margin = new Thickness(0, 14, 0, 0),
                });
            }

            // ── 底部打印时间（按设置）
            if (cfg.PrintPrintTime)
            {
                // The timestamp is taken when BuildDocument runs, so each call produces its own
                // time.
                doc.Blocks.Add(new Paragraph(new Run("打印时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm")))
                {
                    // The print time is two units smaller than the body text but never below 6, so
                    // a body size of 7 gives 6.
                    FontSize = Math.Max(6, fsBody - 2),
                    Foreground = Brushes.Gray,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }

            return doc;
        }

        /// <summary>表头文本段落（左对齐），供单号/日期等行复用。</summary>
        private static Paragraph MakeHeaderParagraph(string text, double fontSize, double bottomMargin)
        {
            // Used only by the single-line header layout. The caller passes the bottom margin: 0
            // for the first line and 4 for the second.
            return new Paragraph(new Run(text))
            {
                FontSize = fontSize,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 0, 0, bottomMargin),
            };
        }

        /// <summary>双列表头布局：往来单位/联系方式/备注在左宽列，单号/日期在右窄列。</summary>
        private static void AddTwoColHeader(FlowDocument doc, DocPrintModel model, DocPrintConfig cfg, double fsBody)
        {
            // A two-column table weighted 6.5 to 3.5, so the left column gets 65% of the width.
            // Its cells are built here rather than with MakeCell, so they carry no borders.
            var t = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 0, 0, 8),
            };
            t.Columns.Add(new TableColumn { Width = new GridLength(6.5, GridUnitType.Star) });
            t.Columns.Add(new TableColumn { Width = new GridLength(3.5, GridUnitType.Star) });

            // 左列内容（行对应）
            string left0 = (string.IsNullOrEmpty(model.PartyLabel) ? "" : model.PartyLabel + "：") + model.PartyName;
            // The phone line always has a label, with a default when PartyPhoneLabel is empty. It
            // is therefore never empty and prints whenever PrintParty is on, even without a phone
            // number.
            string left1 = (string.IsNullOrEmpty(model.PartyPhoneLabel) ? "联系方式" : model.PartyPhoneLabel) + "：" + model.PartyPhone;
            // The remark appears only when it has non-blank text, or as a bare label when
            // PrintEmptyFields is on. No other field in this layout looks at PrintEmptyFields.
            string left2 = string.IsNullOrWhiteSpace(model.Remark) ? "" : "备注：" + model.Remark;
            if (cfg.PrintEmptyFields && left2.Length == 0) left2 = "备注：";

            string right0 = "单号：" + model.DocumentNo;
            string right1 = (string.IsNullOrEmpty(model.DateLabel) ? "日期" : model.DateLabel) + "：" + model.Date;

            // Each inner array is one row of left and right text. A switched-off field becomes "",
            // which leaves a blank cell rather than moving other fields.
            string[][] rows = new[]
            {
                new[] { cfg.PrintParty ? left0 : "", "" },
                new[] { cfg.PrintParty ? left1 : "", cfg.PrintDocumentNo ? right0 : "" },
                new[] { cfg.PrintRemark ? left2 : "", cfg.PrintDate ? right1 : "" },
            };

            var grp = new TableRowGroup();
            foreach (var r in rows)
            {
                // A row is dropped only when both sides are empty. For example, with PrintParty
                // off the first row is dropped, but the second still prints the document number on
                // the right.
                if (string.IsNullOrEmpty(r[0]) && string.IsNullOrEmpty(r[1]))
                    continue; // 左右皆空的行直接忽略
                var row = new TableRow();
                for (int i = 0; i < 2; i++)
                {
                    var para = new Paragraph(new Run(r[i] ?? ""))
                    {
                        FontFamily = PrintFont,
                        FontSize = fsBody,
                        Margin = new Thickness(0, 1.5, 0, 1.5),
                    };
                    // The right padding of 6 keeps left-column text from running into the right
                    // column.
                    row.Cells.Add(new TableCell(para) { Padding = new Thickness(0, 0, 6, 0) });
                }
                grp.Rows.Add(row);
            }
            t.RowGroups.Add(grp);
            doc.Blocks.Add(t);
        }

        /// <summary>将 <c>yyyy-MM-dd</c> / 日期时间字符串格式化为中文日期（YYYY年M月D日）；解析失败原样返回。</summary>
        public static string FormatCnDate(string s)
        {
            // Null or whitespace input is returned unchanged, except that null becomes "".
            if (string.IsNullOrWhiteSpace(s))
                return s ?? "";
            s = s.Trim();
            // Only the first 10 characters are parsed, so a "yyyy-MM-dd HH:mm" string is reduced
            // to its date part. Month and day are written without leading zeros. TryParse uses the
            // current culture, and text it cannot parse comes back trimmed but otherwise
            // unchanged.
            if (DateTime.TryParse(s.Length >= 10 ? s.Substring(0, 10) : s, out var d))
                return d.Year + "年" + d.Month + "月" + d.Day + "日";
            return s;
        }

        private static int Clamp(int v, int min, int max)
        {
            // Returns min for values below it, max for values above it, and v otherwise; min must
            // not exceed max.
            return v < min ? min : (v > max ? max : v);
        }

        /// <summary>完整列定义集（键→标题/默认宽/对齐/取值），顺序无关，用于设计器与打印构建。</summary>
        public static IReadOnlyList<DocColumnDef> GetColumnDefs() => AllColumns;

        /// <summary>当前配置下某列是否参与打印（子级条件 + 开关）。</summary>
        public static bool IsColEnabled(DocPrintConfig cfg, string key)
        {
            // Unknown keys are never printed. The master switches are checked before AlwaysPrint,
            // so "price" with AllowPrice off returns false even when PrintPrice is on.
            var def = AllColumns.FirstOrDefault(c => c.Key == key);
            if (def == null) return false;
            if (def.RequireSpec && !cfg.AllowSpec) return false;
            if (def.RequirePrice && !cfg.AllowPrice) return false;
            if (def.AlwaysPrint) return true;
            // "no" and "name" are AlwaysPrint and return before this switch is reached.
            switch (key)
            {
                case "code":    return cfg.PrintCode;
                case "spec":    return cfg.PrintSpec;
                case "barcode": return cfg.PrintBarcode;
                case "category":return cfg.PrintCategory;
                case "unit":    return cfg.PrintUnit;
                case "qty":     return cfg.PrintQuantity;
                case "price":   return cfg.PrintPrice;
                case "amount":  return cfg.PrintAmount;
                case "remark":  return cfg.PrintItemRemark;
                default:        return true;
            }
        }

        /// <summary>某列当前实际宽度（* 权重）：有自定义则用自定义，否则回退默认列宽。</summary>
        public static double GetColWidth(DocPrintConfig cfg, string key)
        {
            // Unknown keys fall back to weight 1. A custom weight is used only when it is present
            // and positive: ColumnWidths["qty"] = 0 keeps the default 0.8, while 1.2 replaces it.
            // A null cfg or dictionary uses the default.
            var def = AllColumns.FirstOrDefault(c => c.Key == key);
            double defDefault = def != null ? def.DefaultStar : 1;
            double v;
            return cfg != null && cfg.ColumnWidths != null && cfg.ColumnWidths.TryGetValue(key, out v) && v > 0
                ? v : defDefault;
        }

        /// <summary>用户顺序归一化：保留已知键并去重，再补齐未列出的键。</summary>
        public static List<string> NormalizeOrder(IEnumerable<string> order)
        {
            // The result holds every AllColumns key exactly once. User keys come first in their
            // order, trimmed, with blanks, duplicates and unknown keys dropped; missing keys
            // follow in table order. Example: [" qty", "name", "qty", "x"] gives qty, name, then
            // no, code, spec, barcode, category, unit, price, amount, remark.
            var result = new List<string>();
            var seen = new HashSet<string>();
            if (order != null)
                foreach (var raw in order)
                {
                    var k = (raw ?? "").Trim();
                    if (k.Length == 0 || seen.Contains(k)) continue;
                    if (!AllColumns.Any(c => c.Key == k)) continue;
                    result.Add(k); seen.Add(k);
                }
            foreach (var c in AllColumns)
                if (!seen.Contains(c.Key)) result.Add(c.Key);
            return result;
        }

        private static List<PrintCol> BuildColumns(DocPrintConfig cfg)
        {
            // 按用户配置顺序构建输出列
            var list = new List<PrintCol>();
            // Because the order is normalised first, each known key is visited once, so a
            // duplicated key in ColumnOrder cannot produce two columns.
            var order = NormalizeOrder(cfg.ColumnOrder);
            foreach (var key in order)
            {
                var def = AllColumns.FirstOrDefault(c => c.Key == key);
                // Columns that IsColEnabled switches off are skipped, and a blank custom title
                // keeps the default title.
                if (def == null || !IsColEnabled(cfg, key)) continue;
                string title = def.Title;
                string customTitle;
                if (cfg.ColumnTitles != null && cfg.ColumnTitles.TryGetValue(key, out customTitle) && !string.IsNullOrWhiteSpace(customTitle))
                    title = customTitle;
                list.Add(new PrintCol
                {
                    Key = key,
                    Title = title,
                    Star = GetColWidth(cfg, key),
                    Align = def.Align,
                    GetValue = def.GetValue,
                });
            }
            // If no column survives, every defined column is printed with default titles and
            // weights, whatever the switches say.
            if (list.Count == 0)
            {
                // 顺序内无可输出列（全关），回退完整默认列表
                foreach (var c in AllColumns)
                    list.Add(new PrintCol { Key = c.Key, Title = c.Title, Star = c.DefaultStar, Align = c.Align, GetValue = c.GetValue });
            }

            // 列权重总和小于默认列宽总和时，把差额补给备注列（无则商品名称列，再无则第一列）
            double defSum = 0;
            // Weights are compared only with the defaults of the columns actually in the list, so
            // hidden columns do not count.
            double sum = 0;
            foreach (var c in list)
            {
                var def = AllColumns.FirstOrDefault(d => d.Key == c.Key);
                if (def != null)
                {
                    defSum += def.DefaultStar;
                    sum += c.Star;
                }
            }
            // When custom weights make the total smaller, the shortfall goes to one column:
            // remark, else name, else the first column. Example: no 0.5, name set to 2.0 and qty
            // 0.8 total 3.3 against 4.1, so name gets 0.8 back and ends at 2.8. A larger total is
            // left as it is, and the 0.0001 tolerance ignores floating-point residue.
            double remain = defSum - sum;
            if (remain > 0.0001)
            {
                var widen = list.FirstOrDefault(c => c.Key == "remark")
                    ?? list.FirstOrDefault(c => c.Key == "name")
                    ?? list[0];
                widen.Star += remain;
            }
            return list;
        }

        private static TableCell MakeCell(string text, double fontSize, FontWeight weight, TextAlignment align, int columnSpan = 1)
        {
            // Null text prints as an empty cell. Every table cell gets a 1-unit black border on
            // all sides and small padding, and columnSpan lets the total row cover several
            // columns.
            var para = new Paragraph(new Run(text ?? ""))
            {
                FontFamily = PrintFont,
                FontSize = fontSize,
                FontWeight = weight,
                TextAlignment = align,
                Margin = new Thickness(0),
            };
            var cell = new TableCell(para)
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(2, 1.5, 2, 1.5),
            };
            cell.ColumnSpan = columnSpan;
            return cell;
        }

        private static string FormatQty(double v)
        {
            // Whole numbers print without decimals and others with up to two: 3.0 gives "3", 2.5
            // gives "2.5" and 1.234 gives "1.23".
            return v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.##");
        }

        private static string FormatMoney(double v)
        {
            // Prints up to two decimals with no trailing zeros: 10 gives "10", 12.5 gives "12.5"
            // and 3.456 gives "3.46".
            return v.ToString("0.##");
        }

        /// <summary>
        /// 打印单据。
        /// 若配置了「指定打印机」，直接使用该打印队列，不弹出对话框（获取失败则退到系统对话框）；否则弹出系统打印对话框。
        /// 份数 Copies 来自 DocPrintConfig（1~20）。
        /// </summary>
        public static bool Print(DocPrintModel model, DocPrintConfig cfg)
        {
            // One PrintDialog holds the queue and ticket for the whole job, whether they come from
            // the configured printer or from the dialog.
            var pd = new PrintDialog();

            // 优先使用用户在配置里选定的打印机
            if (!string.IsNullOrWhiteSpace(cfg.PrinterName))
            {
                // When the named queue is found, no dialog is shown and the queue's default ticket
                // is used. If the lookup throws, the system dialog is shown instead, and a cancel
                // or a second exception returns false.
                try
                {
                    var server = new System.Printing.LocalPrintServer();
                    var queue = server.GetPrintQueue(cfg.PrinterName);
                    if (queue != null)
                    {
                        pd.PrintQueue = queue;
                        pd.PrintTicket = queue.DefaultPrintTicket;
                    }
                }
                catch (Exception) { try { if (pd.ShowDialog() != true) return false; } catch (Exception) { return false; } }
            }
            else
            {
                // Without a configured printer, cancelling the dialog returns false before
                // anything is built.
                if (pd.ShowDialog() != true) return false;
            }

            // 纸张尺寸：把目标纸张（宽×高 mm）写入 PrintTicket
            if (cfg.PaperWidthMm > 0 && cfg.PaperHeightMm > 0)
            {
                try
                {
                    // The paper size is written into the ticket before the imageable area is read,
                    // so the capability query below reflects the configured paper. For example, 80
                    // by 200 mm becomes about 302.4 by 755.9 units. A failure here is ignored and
                    // the ticket keeps its previous size.
                    if (pd.PrintTicket != null)
                        pd.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(cfg.PaperWidthMm * MmToPoint, cfg.PaperHeightMm * MmToPoint);
                }
                catch (Exception) { }
            }

            // ── 页面尺寸：优先取「当前打印队列 PrintTicket 下的实际可打印区」，
            //    其次退到纸张尺寸；都不可用时再退到 PrintDialog.PrintableAreaWidth/Height。
            Size? tkSize = TryGetImageableSize(pd.PrintQueue, pd.PrintTicket);
            // The page size is chosen in this order: the imageable area for the current queue and
            // ticket, then the configured paper size, then the dialog's printable area.
            double pageW, pageH;
            if (tkSize.HasValue) { pageW = tkSize.Value.Width; pageH = tkSize.Value.Height; }
            else if (cfg.PaperWidthMm > 0 && cfg.PaperHeightMm > 0)
            { pageW = cfg.PaperWidthMm * MmToPoint; pageH = cfg.PaperHeightMm * MmToPoint; }
            else
            { pageW = pd.PrintableAreaWidth; pageH = pd.PrintableAreaHeight; }

            // The document is built only after the page size is known. Setting PageSize on the
            // paginator makes pagination use that size.
            var paginator = ((IDocumentPaginatorSource)BuildDocument(model, cfg)).DocumentPaginator;
            paginator.PageSize = new Size(pageW, pageH);
            // 整体打印缩放：小于 100% 时把内容作为逻辑页再整体系数缩小，实现「紧凑打印」。
            int scalePct = DocPrintConfig.NormalizeScale(cfg.PrintScale);
            // Scales below 100 wrap the paginator so that each page's visual is shrunk by
            // scalePct/100; for example, 80 gives 0.8. Scales of 100 and above print unscaled.
            DocumentPaginator active = (scalePct < 100)
                ? new ScaledDocumentPaginator(paginator, new Size(pageW, pageH), scalePct / 100.0)
                : paginator;
            // Copies are clamped to the range 1 to 20, so 0 prints once and 25 prints 20 times.
            // Each copy is a separate PrintDocument call with the same job name: the title plus
            // the document number.
            int copies = Math.Max(1, Math.Min(20, cfg.Copies));
            string printName = (string.IsNullOrWhiteSpace(model.Title) ? "单据" : model.Title) + " " + model.DocumentNo;
            for (int i = 0; i < copies; i++)
                pd.PrintDocument(active, printName);
            // False is returned only on a cancelled or failed dialog; otherwise the method returns
            // true after the jobs are submitted.
            return true;
        }

        /// <summary>预览用页面尺寸：优先读指定（或默认）打印机 PrintTicket 的可打印区，失败退纸张尺寸，再退 PrintableArea，最后用固定尺寸。</summary>
        public static Size GetPreviewPageSize(DocPrintConfig cfg = null)
        {
            // Printer-access failures inside this block are swallowed, and the method moves on to
            // the next fallback.
            try
            {
                var server = new System.Printing.LocalPrintServer();
                // With no configured printer name, the machine's default queue is used.
                var queue = (cfg != null && !string.IsNullOrWhiteSpace(cfg.PrinterName))
                    ? server.GetPrintQueue(cfg.PrinterName)
                    : System.Printing.LocalPrintServer.GetDefaultPrintQueue();
                if (queue != null)
                {
                    System.Printing.PrintTicket tk = null;
                    try { tk = queue.DefaultPrintTicket; } catch (Exception) { }
                    // The configured paper size is set on the ticket before the imageable area is
                    // read, as Print does, so preview and print ask the driver about the same
                    // paper.
                    if (tk != null && cfg != null && cfg.PaperWidthMm > 0 && cfg.PaperHeightMm > 0)
                    {
                        try { tk.PageMediaSize = new System.Printing.PageMediaSize(cfg.PaperWidthMm * MmToPoint, cfg.PaperHeightMm * MmToPoint); }
                        catch (Exception) { }
                    }
                    Size? sz = TryGetImageableSize(queue, tk);
                    if (sz.HasValue) return sz.Value;
                }
            }
            catch (Exception) { }
            // The same millimetre conversion as Print's second fallback.
            if (cfg != null && cfg.PaperWidthMm > 0 && cfg.PaperHeightMm > 0)
                return new Size(cfg.PaperWidthMm * MmToPoint, cfg.PaperHeightMm * MmToPoint);
            try
            {
                var pd = new PrintDialog();
                // The 200-unit minimum rejects very small printable areas. If both checks fail,
                // the fixed 1020 by 700 size is used.
                if (pd.PrintableAreaWidth > 200 && pd.PrintableAreaHeight > 200)
                    return new Size(pd.PrintableAreaWidth, pd.PrintableAreaHeight);
            }
            catch (Exception) { }
            return new Size(1020, 700);
        }

        /// <summary>
        /// 用 System.Printing 按给定打印队列/PrintTicket 取「实际可打印区域」尺寸（device-independent units = 1/96 inch）。
        /// null 表示不可用/无效。
        /// </summary>
        private static Size? TryGetImageableSize(System.Printing.PrintQueue queue, System.Printing.PrintTicket ticket)
        {
            // Returns null rather than throwing when the queue is null, the capability query
            // fails, or the area is missing, infinite, not wider than 200 or not taller than 100.
            // When a ticket is given, the capabilities reflect its settings, such as the paper
            // size the callers set.
            if (queue == null) return null;
            try
            {
                System.Printing.PrintCapabilities caps = ticket != null ? queue.GetPrintCapabilities(ticket) : queue.GetPrintCapabilities();
                System.Printing.PageImageableArea area = caps != null ? caps.PageImageableArea : null;
                if (area != null && area.ExtentWidth > 200 && area.ExtentHeight > 100
                    && !double.IsInfinity(area.ExtentWidth) && !double.IsInfinity(area.ExtentHeight))
                    return new Size(area.ExtentWidth, area.ExtentHeight);
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// 枚举本机可用打印机队列名称。
        /// 优先用 LocalPrintServer 的本地及连接打印队列；
        /// 失败或为空时退到 PrinterSettings.InstalledPrinters。
        /// </summary>
        public static List<string> EnumeratePrinters()
        {
            // Local and connected queues are listed from the print server. The System.Drawing
            // installed-printers list is consulted only when that gives no names, whether from an
            // error or an empty result. Blank names are skipped, and an empty list is returned if
            // both sources fail.
            var names = new List<string>();
            try
            {
                var server = new System.Printing.LocalPrintServer();
                var queues = server.GetPrintQueues(new System.Printing.EnumeratedPrintQueueTypes[]
                {
                    System.Printing.EnumeratedPrintQueueTypes.Local,
                    System.Printing.EnumeratedPrintQueueTypes.Connections
                });
                foreach (var q in queues)
                {
                    if (!string.IsNullOrWhiteSpace(q.Name)) names.Add(q.Name);
                }
            }
            catch (Exception) { }
            if (names.Count == 0)
            {
                try
                {
                    foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                        if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
                catch (Exception) { }
            }
            return names;
        }

        // ── 可视化打印设计器：可选列定义（键 / 标题 / 默认占比 / 对齐 / 取值） ──
        public class DocColumnDef
        {
            /// <summary>
            /// The key links ColumnOrder, ColumnWidths, ColumnTitles and the switch in
            /// IsColEnabled.
            /// </summary>
            public string Key;          // 配置键
            public string Title;        // 默认表头
            public double DefaultStar;  // 默认列宽权重
            /// <summary>
            /// Makes IsColEnabled return true without checking any per-column switch, once the
            /// Require checks pass.
            /// </summary>
            public bool AlwaysPrint;    // 固定打印，设计器不可隐藏
            public bool RequireSpec;    // 需「开启规格参与」
            public bool RequirePrice;   // 需「开启单价参与」
            public TextAlignment Align;
            /// <summary>
            /// Receives the item and its 1-based position in the item list.
            /// </summary>
            public Func<DocPrintItem, int, string> GetValue;
        }

        /// <summary>
        /// The array order is the default column order, which NormalizeOrder uses when it appends
        /// keys missing from the user's order. The default weights sum to 13.1, and amount is
        /// computed as quantity times price.
        /// </summary>
        private static readonly DocColumnDef[] AllColumns = new DocColumnDef[]
        {
            new DocColumnDef { Key = "no",       Title = "序号",   DefaultStar = 0.5, AlwaysPrint = true, Align = TextAlignment.Center, GetValue = (i, n) => n.ToString() },
            new DocColumnDef { Key = "code",     Title = "编码",   DefaultStar = 1.1,                    Align = TextAlignment.Left,   GetValue = (i, n) => i.Code },
            new DocColumnDef { Key = "name",     Title = "商品名称", DefaultStar = 2.8, AlwaysPrint = true, Align = TextAlignment.Left,   GetValue = (i, n) => i.Name },
            new DocColumnDef { Key = "spec",     Title = "规格",   DefaultStar = 1.5, RequireSpec = true,           Align = TextAlignment.Left,   GetValue = (i, n) => i.Spec },
            new DocColumnDef { Key = "barcode",  Title = "条码",   DefaultStar = 1.5,                                Align = TextAlignment.Left,   GetValue = (i, n) => i.Barcode },
            new DocColumnDef { Key = "category", Title = "分类",   DefaultStar = 1.0,                                Align = TextAlignment.Left,   GetValue = (i, n) => i.Category },
            new DocColumnDef { Key = "unit",     Title = "单位",   DefaultStar = 0.6,                                Align = TextAlignment.Center, GetValue = (i, n) => i.Unit },
            new DocColumnDef { Key = "qty",      Title = "数量",   DefaultStar = 0.8,                                Align = TextAlignment.Right,  GetValue = (i, n) => FormatQty(i.Quantity) },
            new DocColumnDef { Key = "price",    Title = "单价",   DefaultStar = 0.9, RequirePrice = true,           Align = TextAlignment.Right, GetValue = (i, n) => FormatMoney(i.Price) },
            new DocColumnDef { Key = "amount",   Title = "金额",   DefaultStar = 1.1, RequirePrice = true,           Align = TextAlignment.Right,  GetValue = (i, n) => FormatMoney(i.Quantity * i.Price) },
            new DocColumnDef { Key = "remark",   Title = "备注",   DefaultStar = 1.3,                                Align = TextAlignment.Left,   GetValue = (i, n) => i.Remark },
        };

        /// <summary>毫米转 WPF 设备无关单位（1/96 inch）：96 / 25.4。</summary>
        private const double MmToPoint = 96.0 / 25.4;

        /// <summary>按比例整体缩小每页内容的分页器（配合打印缩放使用）。</summary>
        private sealed class ScaledDocumentPaginator : DocumentPaginator
        {
            /// <summary>
            /// _inner does the real pagination; this class only scales its page visuals.
            /// </summary>
            private readonly DocumentPaginator _inner;
            private readonly double _scale;
            private Size _pageSize;
            /// <summary>
            /// pageSize is the size reported for each returned page, and scale is a factor such as
            /// 0.8.
            /// </summary>
            public ScaledDocumentPaginator(DocumentPaginator inner, Size pageSize, double scale)
            { _inner = inner; _pageSize = pageSize; _scale = scale; }
            public override DocumentPage GetPage(int pageNumber)
            {
                // Each call gets the inner page and puts its visual in a new ContainerVisual with
                // a uniform ScaleTransform, so the content keeps its layout and shrinks toward the
                // top-left corner. Null or missing pages are passed through unchanged.
                DocumentPage dp = _inner.GetPage(pageNumber);
                if (dp == null || dp == DocumentPage.Missing) return dp;
                var cv = new ContainerVisual();
                cv.Transform = new ScaleTransform(_scale, _scale);
                cv.Children.Add(dp.Visual);
                // The bleed box and the content box both cover the full page rectangle.
                var rc = new Rect(new Point(0, 0), _pageSize);
                return new DocumentPage(cv, _pageSize, rc, rc);
            }
            public override bool IsPageCountValid { get { return _inner.IsPageCountValid; } }
            /// <summary>
            /// The page count comes from the inner paginator, so scaling does not change how many
            /// pages print.
            /// </summary>
            public override int PageCount { get { return _inner.PageCount; } }
            /// <summary>
            /// Setting the size updates both this wrapper and the inner paginator, so both report
            /// and lay out with the same size.
            /// </summary>
            public override Size PageSize { get { return _pageSize; } set { _pageSize = value; _inner.PageSize = value; } }
            public override IDocumentPaginatorSource Source { get { return _inner.Source; } }
        }

        /// <summary>打印输出列（已应用自定义标题与宽度）。</summary>
        private class PrintCol
        {
            /// <summary>
            /// BuildColumns creates these fresh for each document and may raise Star in its
            /// shortfall step, which leaves the shared AllColumns definitions untouched.
            /// </summary>
            public string Key;
            public string Title;
            public double Star;
            public TextAlignment Align;
            public Func<DocPrintItem, int, string> GetValue;
        }
    }
}
