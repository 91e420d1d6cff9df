/*
 * Writes and reads minimal .xlsx packages using only System.IO.Compression and LINQ to XML.
 * Writing builds the worksheet XML as a string of inline-string cells. It then zips that with
 * fixed content-types, relationship and workbook parts that name a single sheet. Reading finds the
 * first sheet through the workbook relationships and loads the shared string table if one exists.
 * It then places each cell by its A1-style reference, so list positions line up with sheet rows
 * and columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TalraNix.Client.WPF.Utils
{
    /// <summary>
    /// 最简 .xlsx 读写（导入模板用）：写一个只含文本单元格的工作表；读第一个工作表的全部单元格为文本。
    /// </summary>
    public static class XlsxIO
    {
        /// <summary>
        /// S is the spreadsheet main namespace for workbook and sheet elements, R qualifies the
        /// r:id attribute, and PR is the package relationships namespace.
        /// </summary>
        private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>rows 逐行写入 Sheet1（全部为文本单元格）；colWidths 为各列宽（字符数），可为 null。</summary>
        public static void WriteSimpleXlsx(string path, List<List<string>> rows, List<int> colWidths)
        {
            var sheet = new StringBuilder();
            sheet.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sheet.Append("<worksheet xmlns=\"").Append(S.NamespaceName).Append("\">");
            // A null or empty colWidths writes no cols element; width i applies to column i + 1.
            if (colWidths != null && colWidths.Count > 0)
            {
                sheet.Append("<cols>");
                // InvariantCulture keeps the numbers in plain XML form whatever the UI culture.
                for (int i = 0; i < colWidths.Count; i++)
                    sheet.AppendFormat(CultureInfo.InvariantCulture, "<col min=\"{0}\" max=\"{0}\" width=\"{1}\" customWidth=\"1\"/>", i + 1, colWidths[i]);
                sheet.Append("</cols>");
            }
            sheet.Append("<sheetData>");
            // A null rows writes an empty sheetData.
            for (int r = 0; r < (rows?.Count ?? 0); r++)
            {
                // Every row gets an element with its 1-based number, even when all its cells are
                // empty.
                sheet.AppendFormat(CultureInfo.InvariantCulture, "<row r=\"{0}\">", r + 1);
                var row = rows[r] ?? new List<string>();
                for (int c = 0; c < row.Count; c++)
                {
                    // Null or empty cells are skipped, and reading fills the gap back with "". For
                    // example, ["a", "", "c"] writes only A1 and C1.
                    if (string.IsNullOrEmpty(row[c])) continue;
                    // Inline strings avoid a sharedStrings part, and xml:space="preserve" keeps
                    // leading and trailing spaces. Row 0, column 27 gets the reference "AB1".
                    sheet.Append("<c r=\"").Append(ColumnName(c)).Append(r + 1).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                        .Append(Escape(row[c])).Append("</t></is></c>");
                }
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");

            // ZipArchiveMode.Create cannot open an existing file, so any old file is removed
            // first.
            if (File.Exists(path)) File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The two overrides must match the entry names added below; the defaults cover the
                // .rels and other .xml parts.
                Add(zip, "[Content_Types].xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                    "</Types>");
                // The package root relationship points at the workbook.
                Add(zip, "_rels/.rels",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<Relationships xmlns=\"" + PR.NamespaceName + "\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                    "</Relationships>");
                // The sheet's r:id rId1 resolves through workbook.xml.rels to sheet1.xml, the same
                // chain that FirstSheetPath follows when reading.
                Add(zip, "xl/workbook.xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<workbook xmlns=\"" + S.NamespaceName + "\" xmlns:r=\"" + R.NamespaceName + "\">" +
                    "<sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Add(zip, "xl/_rels/workbook.xml.rels",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<Relationships xmlns=\"" + PR.NamespaceName + "\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                    "</Relationships>");
                Add(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
            }
        }

        /// <summary>
        /// 读第一个工作表：每行一个列表，单元格按列号就位（中间空列为 ""），行尾空格不补；
        /// 行号跳过的空行补成空列表，所以 rows[i] 对应 Excel 第 i+1 行。
        /// </summary>
        public static List<List<string>> ReadFirstSheet(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                var shared = new List<string>();
                // The shared string table is optional. An entry with several text runs has its t
                // elements joined into one string.
                var sst = zip.GetEntry("xl/sharedStrings.xml");
                if (sst != null)
                    foreach (var si in Load(sst).Root.Elements(S + "si"))
                        shared.Add(string.Concat(si.Descendants(S + "t").Select(t => t.Value)));

                // FirstSheetPath always returns a path, so this throws only when no entry exists
                // at that path.
                var sheetEntry = zip.GetEntry(FirstSheetPath(zip)) ?? throw new InvalidDataException("文件中没有工作表");
                var result = new List<List<string>>();
                var data = Load(sheetEntry).Root.Element(S + "sheetData");
                // A sheet without sheetData gives an empty list.
                if (data == null) return result;
                foreach (var row in data.Elements(S + "row"))
                {
                    // r is 1-based; a missing or invalid r appends after the rows read so far.
                    // Rows r=1 and r=4 give empty lists at indexes 1 and 2.
                    int rowIndex = int.TryParse((string)row.Attribute("r"), out int rn) ? rn - 1 : result.Count;
                    while (result.Count < rowIndex) result.Add(new List<string>());
                    var cells = new List<string>();
                    foreach (var c in row.Elements(S + "c"))
                    {
                        string reference = (string)c.Attribute("r");
                        // A cell without a reference goes right after the previous cell.
                        int col = string.IsNullOrEmpty(reference) ? cells.Count : ColumnIndex(reference);
                        while (cells.Count < col) cells.Add("");
                        string type = (string)c.Attribute("t");
                        string text;
                        if (type == "inlineStr") text = string.Concat(c.Descendants(S + "t").Select(t => t.Value));
                        else
                        {
                            // Cells that are not inline strings return their stored v text.
                            // Numbers, booleans and cached formula results come back as that text,
                            // and dates as their stored numbers.
                            text = (string)c.Element(S + "v") ?? "";
                            // A shared-string index out of range becomes "".
                            if (type == "s" && int.TryParse(text, out int si)) text = si >= 0 && si < shared.Count ? shared[si] : "";
                        }
                        // A later cell with a column already filled overwrites that slot.
                        if (col < cells.Count) cells[col] = text; else cells.Add(text);
                    }
                    // A row number seen again, or one lower than rows already read, replaces the
                    // list at that index.
                    if (rowIndex < result.Count) result[rowIndex] = cells; else result.Add(cells);
                }
                return result;
            }
        }

        /// <summary>工作簿第一个 sheet 的部件路径；找不到关系时按惯例取 sheet1.xml。</summary>
        private static string FirstSheetPath(ZipArchive zip)
        {
            const string fallback = "xl/worksheets/sheet1.xml";
            var wb = zip.GetEntry("xl/workbook.xml");
            var rels = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (wb == null || rels == null) return fallback;
            // With no sheets element or no sheet, rid is null, no relationship matches and the
            // fallback path is used.
            var first = Load(wb).Root.Element(S + "sheets")?.Elements(S + "sheet").FirstOrDefault();
            string rid = (string)first?.Attribute(R + "id");
            var target = (string)Load(rels).Root.Elements(PR + "Relationship").FirstOrDefault(x => (string)x.Attribute("Id") == rid)?.Attribute("Target");
            if (string.IsNullOrEmpty(target)) return fallback;
            // A target starting with "/" is a package-root path; any other is relative to xl/. For
            // example, "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
            return target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
        }

        private static XDocument Load(ZipArchiveEntry entry)
        {
            using (var s = entry.Open()) return XDocument.Load(s);
        }

        private static void Add(ZipArchive zip, string name, string content)
        {
            // Writes UTF-8 without BOM, matching the encoding declared in each part's XML header.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(content);
        }

        /// <summary>0 → A，25 → Z，26 → AA。</summary>
        private static string ColumnName(int index)
        {
            string name = "";
            // Uses bijective base 26, with no zero digit. Index 27 gives n = 28: (28 - 1) % 26 = 1
            // gives 'B', then n = 27 / 26 = 1 gives 'A', so the result is "AB".
            for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        /// <summary>"C7" → 2，"AA3" → 26。</summary>
        private static int ColumnIndex(string reference)
        {
            int n = 0;
            foreach (char ch in reference)
            {
                // Stops at the first character that is not an uppercase letter, so the row digits
                // are ignored.
                if (ch < 'A' || ch > 'Z') break;
                // For "AB3": A gives 1, B gives 1 * 26 + 2 = 28, and the method returns 28 - 1 =
                // 27.
                n = n * 26 + (ch - 'A' + 1);
            }
            return n - 1;
        }

        private static string Escape(string s)
        {
            // Only &, < and > are escaped, since quotes need no escaping inside element text.
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '&') sb.Append("&amp;");
                else if (ch == '<') sb.Append("&lt;");
                else if (ch == '>') sb.Append("&gt;");
                // XML 1.0 不允许的控制字符丢弃（制表、换行、回车除外）
                else if (ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r') continue;
                else sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
