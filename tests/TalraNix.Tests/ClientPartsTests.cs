/*
 * Round-trips rows through XlsxIO.WriteSimpleXlsx and ReadFirstSheet, and reads a hand-built zip
 * laid out like a workbook saved by Excel. Each test instance gets its own temp folder, created in
 * the constructor and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using TalraNix.Client.WPF.Utils;
using Xunit;

namespace TalraNix.Tests
{
    // 客户端共用部件中不依赖 WPF 的规则：导入模板用的 .xlsx 读写
    public class ClientPartsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tnx_parts_" + Guid.NewGuid().ToString("N"));

        public ClientPartsTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        // 下载模板再读回：表头与示例行原样回来，中间空格为 ""，行尾空格不补
        [Fact]
        public void WriteSimpleXlsx_ThenReadFirstSheet_GivesRowsBack()
        {
            string path = Path.Combine(_dir, "template.xlsx");
            // The second row holds XML special characters and an empty middle cell, and the third
            // row ends with an empty cell, so both escaping and trimming are checked.
            var rows = new List<List<string>>
            {
                new List<string> { "商品名称", "分类", "售价" },
                new List<string> { "可乐 & <雪碧>", "", "2.50" },
                new List<string> { "矿泉水", "饮料", "" },
            };
            XlsxIO.WriteSimpleXlsx(path, rows, new List<int> { 22, 10, 10 });

            var back = XlsxIO.ReadFirstSheet(path);

            Assert.Equal(3, back.Count);
            Assert.Equal(rows[0], back[0]);
            Assert.Equal(rows[1], back[1]);
            // The trailing empty cell is not returned, so the last row has two entries, while the
            // empty middle cell of row two stays as "".
            Assert.Equal(new List<string> { "矿泉水", "饮料" }, back[2]);
        }

        // 覆盖已有文件（用户再次下载模板到同一路径）
        [Fact]
        public void WriteSimpleXlsx_OverwritesExistingFile()
        {
            string path = Path.Combine(_dir, "again.xlsx");
            // A plain text file at the target path has to be replaced rather than opened as an
            // existing archive.
            File.WriteAllText(path, "not a zip");
            // A null list of column widths is accepted.
            XlsxIO.WriteSimpleXlsx(path, new List<List<string>> { new List<string> { "单位", "箱" } }, null);

            Assert.Equal(new List<string> { "单位", "箱" }, XlsxIO.ReadFirstSheet(path)[0]);
        }

        // Excel 保存的文件：共享字符串、数字、跳过的列和行、工作表不叫 sheet1；
        // 空行补成空列表，rows[i] 就是 Excel 第 i+1 行（导入报错按此报行号）
        [Fact]
        public void ReadFirstSheet_ExcelStyleFile_PlacesCellsByReference()
        {
            string path = Path.Combine(_dir, "excel.xlsx");
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The first sheet listed, 导入, has r:id rId7, and the relationships map rId7 to
                // worksheets/data.xml; the reader has to resolve the sheet through
                // workbook.xml.rels rather than open sheet1.xml.
                Add(z, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets><sheet name=\"导入\" sheetId=\"3\" r:id=\"rId7\"/><sheet name=\"说明\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Add(z, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"x\" Target=\"worksheets/sheet1.xml\"/>" +
                    "<Relationship Id=\"rId7\" Type=\"x\" Target=\"worksheets/data.xml\"/></Relationships>");
                // Shared string 1 is split into two rich-text runs, which the reader joins into
                // one value.
                Add(z, "xl/sharedStrings.xml",
                    "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                    "<si><t>手机号</t></si><si><r><t>调整</t></r><r><t>金额</t></r></si><si><t>王五</t></si></sst>");
                Add(z, "xl/worksheets/sheet1.xml",
                    "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
                    "<row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>说明页</t></is></c></row></sheetData></worksheet>");
                // Row 2 is absent and cells B1, A3 are skipped, so each cell's position has to
                // come from its r reference.
                Add(z, "xl/worksheets/data.xml",
                    "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
                    "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"s\"><v>1</v></c></row>" +
                    "<row r=\"3\"><c r=\"B3\" t=\"s\"><v>2</v></c><c r=\"C3\"><v>-20.5</v></c></row>" +
                    "</sheetData></worksheet>");
            }

            var rows = XlsxIO.ReadFirstSheet(path);

            Assert.Equal(3, rows.Count);
            // C1 lands at index 2, and an empty string fills the B1 slot.
            Assert.Equal(new List<string> { "手机号", "", "调整金额" }, rows[0]);
            // The missing row 2 still takes an index as an empty list.
            Assert.Empty(rows[1]);
            // A numeric cell with no type attribute comes back as its raw value text.
            Assert.Equal(new List<string> { "", "王五", "-20.5" }, rows[2]);
        }

        // 不是 .xlsx（例如改了扩展名的 csv）：抛出，由页面提示「无法读取Excel文件」
        [Fact]
        public void ReadFirstSheet_NotAZip_Throws()
        {
            string path = Path.Combine(_dir, "fake.xlsx");
            File.WriteAllText(path, "手机号,金额\n138,20");
            // Any exception type is accepted; the test only requires that reading fails.
            Assert.ThrowsAny<Exception>(() => XlsxIO.ReadFirstSheet(path));
        }

        private static void Add(ZipArchive z, string name, string content)
        {
            // Entries are written as UTF-8 without a BOM.
            using (var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(content);
        }
    }
}
