/*
 * Builds a two-step import screen entirely in code and runs three import flows behind its buttons:
 * base data from Excel, and products from either the Excel template or a legacy CSV. The base-data
 * flow groups rows by type and posts each group to its own endpoint in a fixed order. The product
 * flows read the file and fetch the current products plus category, brand, supplier and unit
 * name-to-id maps through ApiHelper. They validate every row on the client, and post all products
 * in one request only if no row failed and the user confirms. Nothing is cached between runs, so
 * each import re-reads server data. Base data must exist first, because product rows are resolved
 * against it by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class DataImportControl : UserControl
    {
        /// <summary>
        /// BuildUi adds its elements to MainPanel, so InitializeComponent has to run first for that
        /// element to exist.
        /// </summary>
        public DataImportControl()
        {
            InitializeComponent();
            BuildUi();
        }

        public void ApplyTheme(bool isDark) { }

        /// <summary>
        /// The order of the Children.Add calls is the vertical order on screen.
        /// SetResourceReference binds colours as dynamic resources, so they follow later resource
        /// changes. FindResource throws if the PrimaryButton or SecondaryButton style cannot be
        /// found.
        /// </summary>
        private void BuildUi()
        {
            // Both steps reuse the same pattern: a heading, a tinted border holding bullet tips,
            // then a horizontal row of buttons.
            var title = new TextBlock { Text = "数据导入", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            MainPanel.Children.Add(title);

            // ---------------- 第一步：基础档案 ----------------
            var baseLabel = new TextBlock { Text = "第一步：导入基础档案", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
            baseLabel.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            MainPanel.Children.Add(baseLabel);

            var baseInfo = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12) };
            baseInfo.SetResourceReference(Border.BackgroundProperty, "SubtleBg");
            var baseInfoPanel = new StackPanel();
            // These tips describe rules that the server-side base-data import applies, such as
            // generated codes and skipping duplicate names. The client only checks that type and
            // name are present and that the type is known.
            foreach (var tip in new[] { "模板三列：类型、名称、编码。类型可选：类别 / 品牌 / 供应商类别 / 供应商 / 单位",
                "编码为选填：不填则系统自动生成；填了则按所填编码使用（编码冲突会报错，不会覆盖）", "名称重复的自动跳过（不报错），同一文件内名称重复会提示",
                "建议按顺序填写：类别 → 品牌 → 供应商类别 → 供应商 → 单位" })
            {
                var t = new TextBlock { Text = "• " + tip, FontSize = 13, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
                t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                baseInfoPanel.Children.Add(t);
            }
            baseInfo.Child = baseInfoPanel;
            MainPanel.Children.Add(baseInfo);

            var basePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            var btnBaseTemplate = new Button { Content = "下载基础档案模板", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(20, 8, 20, 8), Margin = new Thickness(0, 0, 12, 0) };
            // Any exception from the dialog or from writing the template is caught here and shown
            // as 下载模板失败, so a failed download does not leave the handler.
            btnBaseTemplate.Click += (s, ev) =>
            {
                try
                {
                    var sfd = new SaveFileDialog { Filter = "Excel文件 (*.xlsx)|*.xlsx", FileName = "基础档案导入模板.xlsx" };
                    // ShowDialog returns bool?, so comparing with true treats both a cancelled
                    // dialog and null as no selection.
                    if (sfd.ShowDialog() == true)
                    {
                        DownloadBaseDataTemplate(sfd.FileName);
                        MessageBox.Show("模板下载成功！\n按顺序填写：类别/品牌/供应商类别/供应商/单位。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (System.Exception ex) { MessageBox.Show("下载模板失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            basePanel.Children.Add(btnBaseTemplate);
            var btnBaseImport = new Button { Content = "选择文件并导入基础档案", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(20, 8, 20, 8) };
            // The handler is an async lambda with nothing above it to catch errors.
            // DoImportBaseData wraps its own body in a try/catch, so its failures end in a message
            // box instead.
            btnBaseImport.Click += async (s, ev) =>
            {
                var ofd = new OpenFileDialog { Filter = "Excel文件 (*.xlsx)|*.xlsx" };
                if (ofd.ShowDialog() != true) return;
                await DoImportBaseData(ofd.FileName);
            };
            basePanel.Children.Add(btnBaseImport);
            MainPanel.Children.Add(basePanel);

            // 分隔线
            var divider = new Border { Height = 1, Margin = new Thickness(0, 8, 0, 20) };
            divider.SetResourceReference(Border.BackgroundProperty, "Divider");
            MainPanel.Children.Add(divider);

            // ---------------- 第二步：商品档案 ----------------
            var productLabel = new TextBlock { Text = "第二步：导入商品档案", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
            productLabel.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            MainPanel.Children.Add(productLabel);

            var infoBorder = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12) };
            infoBorder.SetResourceReference(Border.BackgroundProperty, "SubtleBg");
            var infoPanel = new StackPanel();
            foreach (var tip in new[] { "请先完成第一步，确保类别/品牌/供应商/单位已导入", "每个商品一行，商品名称与主条码不可重复",
                "分类、品牌、供应商、单位填名称自动匹配，不存在会报错提示先建", "商品编码系统自动生成，模板无需填写",
                "校验发现任何错误则一条都不导入，按错误提示修改后重新导入" })
            {
                var t = new TextBlock { Text = "• " + tip, FontSize = 13, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
                t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                infoPanel.Children.Add(t);
            }
            infoBorder.Child = infoPanel;
            MainPanel.Children.Add(infoBorder);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };

            var btnTemplate = new Button { Content = "下载商品导入模板", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(20, 8, 20, 8), Margin = new Thickness(0, 0, 12, 0) };
            // Writes the 18-column multi-package Excel template through DownloadExcelTemplate and
            // reports errors the same way as the base-data template button.
            btnTemplate.Click += (s, ev) =>
            {
                try
                {
                    var sfd = new SaveFileDialog { Filter = "Excel文件 (*.xlsx)|*.xlsx", FileName = "商品导入模板.xlsx" };
                    if (sfd.ShowDialog() == true)
                    {
                        DownloadExcelTemplate(sfd.FileName);
                        MessageBox.Show("模板下载成功！\n每个商品一行，商品名称与主条码不可重复。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (System.Exception ex) { MessageBox.Show("下载模板失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            btnPanel.Children.Add(btnTemplate);

            var btnCsvTemplate = new Button { Content = "旧版CSV模板", Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 12, 0) };
            // Writes the legacy CSV template directly, without XlsxIO.
            btnCsvTemplate.Click += (s, ev) =>
            {
                try
                {
                    var sfd = new SaveFileDialog { Filter = "CSV文件 (*.csv)|*.csv", FileName = "商品导入模板.csv" };
                    if (sfd.ShowDialog() == true)
                    {
                        // The leading U+FEFF is a byte order mark. DoImport recognises the EF BB
                        // BF bytes when choosing the encoding and strips one leading U+FEFF after
                        // decoding.
                        var sb = new StringBuilder(); sb.Append('\uFEFF');
                        sb.AppendLine("商品名称,主条码,辅助条码,分类,品牌,供应商,单位,售价,成本价,最后进价,会员价1,会员价2,会员价3,计价方式");
                        // The sample row has exactly as many quoted fields as the header (14), in
                        // the same order, so it parses cleanly with ParseCsvLine.
                        sb.AppendLine("\"示例商品\",\"6901234567890\",\"\",\"食品\",\"品牌A\",\"供应商A\",\"个\",\"10.00\",\"5.00\",\"6.00\",\"8.00\",\"9.00\",\"7.00\",\"计件\"");
                        File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                        MessageBox.Show("模板下载成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (System.Exception ex) { MessageBox.Show("下载模板失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            btnPanel.Children.Add(btnCsvTemplate);

            var btnImport = new Button { Content = "选择文件并导入商品", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(20, 8, 20, 8) };
            // The extension check ignores case, so .XLSX also goes to the Excel path. Every other
            // file, including one picked with the first combined filter, is treated as CSV.
            btnImport.Click += async (s, ev) =>
            {
                var ofd = new OpenFileDialog { Filter = "Excel或CSV (*.xlsx;*.csv)|*.xlsx;*.csv|Excel文件 (*.xlsx)|*.xlsx|CSV文件 (*.csv)|*.csv" };
                if (ofd.ShowDialog() != true) return;
                // DoImport is given the chosen path, so it skips its own file dialog.
                if (ofd.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                    await DoImportExcel(ofd.FileName);
                else
                    await DoImport(ofd.FileName);
            };
            btnPanel.Children.Add(btnImport);
            MainPanel.Children.Add(btnPanel);

            // Placed last, under both steps.
            var tip2 = new TextBlock { Text = "导入成功后，请到「档案」对应页面查看导入结果。", FontSize = 12, TextWrapping = TextWrapping.Wrap };
            tip2.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            MainPanel.Children.Add(tip2);
        }

        // ================================================================
        // 读取已有商品（用于校验重复名称/条码）
        // ================================================================
        private async Task LoadExistingProductsAsync(HashSet<string> names, HashSet<string> barcodes)
        {
            try
            {
                // Reads the data array of the product list. If data is missing or not an array, an
                // empty array is used and both sets stay unchanged. The sets are filled in place,
                // so case-insensitivity comes from the comparer the caller created them with.
                var productArr = JObject.Parse(await ApiHelper.GetAsync("/api/products", 10000))["data"] as JArray ?? new JArray();
                foreach (var p in productArr)
                {
                    // A product without a name adds an empty string. That entry never matters,
                    // because empty product names are rejected before the existing-name check.
                    names.Add(p.Value<string>("name") ?? "");
                    var bc = p.Value<string>("barcode") ?? "";
                    // Both the single barcode field and every entry of the barcodes array go into
                    // one set, so main and secondary barcodes are checked against each other in a
                    // single lookup.
                    if (!string.IsNullOrEmpty(bc)) barcodes.Add(bc);
                    var bcArr = p["barcodes"] as JArray;
                    // Each array token is converted with ToString, and empty values are skipped.
                    if (bcArr != null) foreach (var token in bcArr) { var val = token.ToString(); if (!string.IsNullOrEmpty(val)) barcodes.Add(val); }
                }
            }
            catch { }
        }

        // ================================================================
        // CSV 导入
        // ================================================================
        private async Task DoImport(string presetFile = null)
        {
            try
            {
                string filePath;
                if (!string.IsNullOrEmpty(presetFile)) { filePath = presetFile; }
                else { var ofd = new OpenFileDialog { Filter = "CSV文件 (*.csv)|*.csv" }; if (ofd.ShowDialog() != true) return; filePath = ofd.FileName; }
                var fileBytes = File.ReadAllBytes(filePath);
                Encoding enc;
                // Encoding is chosen from a byte order mark first: EF BB BF is UTF-8, FF FE is
                // UTF-16 little-endian, FE FF is UTF-16 big-endian. Without a mark, the bytes are
                // decoded as UTF-8 as a test. If that produces the replacement character U+FFFD,
                // the bytes were not valid UTF-8, and GBK is used instead.
                if (fileBytes.Length >= 3 && fileBytes[0] == 0xEF && fileBytes[1] == 0xBB && fileBytes[2] == 0xBF) enc = Encoding.UTF8;
                else if (fileBytes.Length >= 2 && fileBytes[0] == 0xFF && fileBytes[1] == 0xFE) enc = Encoding.Unicode;
                else if (fileBytes.Length >= 2 && fileBytes[0] == 0xFE && fileBytes[1] == 0xFF) enc = Encoding.BigEndianUnicode;
                else if (Encoding.UTF8.GetString(fileBytes).Contains('�')) enc = Encoding.GetEncoding("GBK");
                else enc = Encoding.UTF8;
                var content = enc.GetString(fileBytes);
                // Encoding.GetString keeps a byte order mark as a U+FEFF character, so it is
                // removed here; otherwise the first header name would not match 商品名称.
                if (content.Length > 0 && content[0] == '\uFEFF') content = content.Substring(1);
                // "\r\n" is listed first, so a Windows line break splits once instead of leaving
                // an empty line between rows. Splitting happens before quote parsing, so every
                // physical line is read as one record.
                var lines = content.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).ToList();
                // Only the line count is checked. A file with a header and a trailing newline
                // gives two lines, the second empty, and passes here. It then fails later with
                // 没有有效数据行 once the empty line is skipped.
                if (lines.Count < 2) { MessageBox.Show("CSV文件为空或只有表头", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var headerRow = ParseCsvLine(lines[0]);
                var colMap = new Dictionary<string, int>();
                // Header names are trimmed and matched case-sensitively. If a name repeats, the
                // first column with it wins.
                for (int c = 0; c < headerRow.Count; c++) { var colName = headerRow[c].Trim(); if (!colMap.ContainsKey(colName)) colMap[colName] = c; }
                // 主条码 and the optional price columns are not required here. A missing optional
                // column reads as an empty string for every row.
                foreach (var req in new[] { "商品名称", "售价", "分类", "品牌", "供应商", "单位" })
                    if (!colMap.ContainsKey(req)) { MessageBox.Show("CSV缺少必须的列：" + req + "\n请使用正确的导入模板", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Duplicate checks ignore case, so "ABC" and "abc" count as the same name or
                // barcode.
                var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var existingBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The lookups run one after another. If one fails, it yields an empty set or
                // dictionary rather than an exception. An empty category map, for example, makes
                // every row fail with 分类…不存在.
                await LoadExistingProductsAsync(existingNames, existingBarcodes);
                var categories = await GetNameDict("/api/categories");
                var brands = await GetNameDict("/api/brands");
                var suppliers = await GetNameDict("/api/suppliers");
                var units = await GetNameDict("/api/units");
                var errors = new List<string>();
                var validProducts = new List<JObject>();
                // These two sets hold names and barcodes from rows already accepted in this file,
                // which is how duplicates inside the file are detected.
                var importedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var importedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Starts at 1 to skip the header.
                for (int dataIdx = 1; dataIdx < lines.Count; dataIdx++)
                {
                    var line = lines[dataIdx].Trim();
                    // Blank lines are skipped, but they still count toward the reported row
                    // numbers.
                    if (string.IsNullOrEmpty(line)) continue;
                    var cols = ParseCsvLine(line);
                    // The first data line (index 1) is reported as 第2行, matching the row number a
                    // spreadsheet shows when the header is row 1.
                    int rowNum = dataIdx + 1;
                    // Reads a trimmed cell by header name. It returns an empty string when the
                    // column is absent or the line has fewer fields than that column's index.
                    string GC(string colName) { return colMap.ContainsKey(colName) && colMap[colName] < cols.Count ? cols[colMap[colName]].Trim() : ""; }
                    var name = GC("商品名称"); var barcode = GC("主条码"); var subBarcode = GC("辅助条码");
                    var category = GC("分类"); var brand = GC("品牌"); var supplier = GC("供应商"); var unit = GC("单位");
                    var price = GC("售价"); var costPrice = GC("成本价");
                    var lastPrice = GC("最后进价"); var vip1 = GC("会员价1"); var vip2 = GC("会员价2"); var vip3 = GC("会员价3");
                    var pricingTypeStr = GC("计价方式");
                    // Each check ends with continue, so a row reports only its first problem.
                    // Checks run in this order: required fields, price, duplicate name, duplicate
                    // barcode, secondary barcodes, then lookup of the base data.
                    if (string.IsNullOrEmpty(name)) { errors.Add(string.Format("第{0}行：商品名称为空", rowNum)); continue; }
                    // The price is parsed with the current culture and must be greater than zero.
                    // For example, "0" or "abc" fails, while "10.00" gives priceVal 10.
                    if (string.IsNullOrEmpty(price) || !double.TryParse(price, out var priceVal) || priceVal <= 0) { errors.Add(string.Format("第{0}行：售价为空或格式错误", rowNum)); continue; }
                    if (string.IsNullOrEmpty(category)) { errors.Add(string.Format("第{0}行：分类为空", rowNum)); continue; }
                    if (string.IsNullOrEmpty(brand)) { errors.Add(string.Format("第{0}行：品牌为空", rowNum)); continue; }
                    if (string.IsNullOrEmpty(supplier)) { errors.Add(string.Format("第{0}行：供应商为空", rowNum)); continue; }
                    if (string.IsNullOrEmpty(unit)) { errors.Add(string.Format("第{0}行：单位为空", rowNum)); continue; }
                    if (existingNames.Contains(name)) { errors.Add(string.Format("第{0}行：商品名称\"{1}\"已存在", rowNum, name)); continue; }
                    if (importedNames.Contains(name)) { errors.Add(string.Format("第{0}行：商品名称\"{1}\"在导入数据中重复", rowNum, name)); continue; }
                    // The main barcode is optional in CSV. Only a non-empty one is checked for
                    // duplicates.
                    if (!string.IsNullOrEmpty(barcode))
                    {
                        if (existingBarcodes.Contains(barcode)) { errors.Add(string.Format("第{0}行：条码\"{1}\"已存在", rowNum, barcode)); continue; }
                        if (importedBarcodes.Contains(barcode)) { errors.Add(string.Format("第{0}行：条码\"{1}\"在导入数据中重复", rowNum, barcode)); continue; }
                    }
                    var parsedSubBarcodes = new List<string>();
                    bool subError = false;
                    if (!string.IsNullOrEmpty(subBarcode))
                    {
                        // Secondary barcodes are separated by semicolons, and empty pieces such as
                        // a trailing ";" are ignored. The first conflicting one stops the row:
                        // subError is set, and the row is skipped after the inner loop ends.
                        foreach (var bc in subBarcode.Split(';')) { var trimmed = bc.Trim(); if (string.IsNullOrEmpty(trimmed)) continue;
                            if (existingBarcodes.Contains(trimmed)) { errors.Add(string.Format("第{0}行：辅助条码\"{1}\"已存在", rowNum, trimmed)); subError = true; break; }
                            if (importedBarcodes.Contains(trimmed)) { errors.Add(string.Format("第{0}行：辅助条码\"{1}\"在导入数据中重复", rowNum, trimmed)); subError = true; break; }
                            parsedSubBarcodes.Add(trimmed);
                        }
                    }
                    if (subError) continue;
                    // Names are looked up case-insensitively, because GetNameDict builds its
                    // dictionaries that way. Each name is turned into the matching server id.
                    if (!categories.ContainsKey(category)) { errors.Add(string.Format("第{0}行：分类\"{1}\"不存在，请先新建", rowNum, category)); continue; }
                    if (!brands.ContainsKey(brand)) { errors.Add(string.Format("第{0}行：品牌\"{1}\"不存在，请先新建", rowNum, brand)); continue; }
                    if (!suppliers.ContainsKey(supplier)) { errors.Add(string.Format("第{0}行：供应商\"{1}\"不存在，请先新建", rowNum, supplier)); continue; }
                    if (!units.ContainsKey(unit)) { errors.Add(string.Format("第{0}行：单位\"{1}\"不存在，请先新建", rowNum, unit)); continue; }
                    // Optional prices default to zero. TryParse sets its output to 0 on failure,
                    // so an empty or malformed 成本价 is sent as 0 without an error.
                    double cost = 0, lp = 0, v1 = 0, v2 = 0, v3 = 0;
                    double.TryParse(costPrice, out cost); double.TryParse(lastPrice, out lp);
                    double.TryParse(vip1, out v1); double.TryParse(vip2, out v2); double.TryParse(vip3, out v3);
                    // Only the exact text 称重 gives pricing type 2. Anything else, including an
                    // empty cell, gives 1.
                    int pricingType = (pricingTypeStr == "称重") ? 2 : 1;
                    var product = new JObject
                    {
                        ["name"] = name, ["barcode"] = barcode ?? "",
                        ["categoryId"] = categories[category], ["brandId"] = brands[brand], ["supplierId"] = suppliers[supplier], ["unitId"] = units[unit],
                        ["price"] = priceVal, ["costPrice"] = cost, ["lastPurchasePrice"] = lp, ["memberPrice1"] = v1, ["memberPrice2"] = v2, ["memberPrice3"] = v3,
                        ["pricingType"] = pricingType, ["barcodes"] = new JArray(parsedSubBarcodes.ToArray())
                    };
                    // Name and barcodes are recorded only after the row passes every check, so a
                    // rejected row cannot cause duplicate errors on later rows.
                    validProducts.Add(product);
                    importedNames.Add(name);
                    if (!string.IsNullOrEmpty(barcode)) importedBarcodes.Add(barcode);
                    foreach (var bc in parsedSubBarcodes) importedBarcodes.Add(bc);
                }
                // All-or-nothing: any row error aborts the whole import before any request is
                // sent. At most 30 errors are listed. With 45 errors, the first 30 are shown,
                // followed by 共45个错误.
                if (errors.Count > 0)
                {
                    var errMsg = "导入校验失败，发现以下问题：\n\n" + string.Join("\n", errors.Take(30));
                    if (errors.Count > 30) errMsg += string.Format("\n... 共{0}个错误", errors.Count);
                    MessageBox.Show(errMsg, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (validProducts.Count == 0) { MessageBox.Show("CSV中没有有效数据行", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Nothing is posted unless the user answers Yes.
                if (MessageBox.Show(string.Format("校验通过！共 {0} 条商品可以导入。\n\n是否确认导入？", validProducts.Count), "确认导入", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // All validated products go in one request. The imported count is read from the
                // response, not taken from validProducts.Count.
                var payload = new JObject { ["products"] = new JArray(validProducts.ToArray()) };
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/products/import", payload, 30000));
                if (resp.Value<bool>("success"))
                {
                    int imported = resp.Value<int>("imported");
                    MessageBox.Show(string.Format("导入成功！共导入 {0} 条商品", imported), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else { MessageBox.Show(resp.Value<string>("message") ?? resp.Value<string>("error") ?? "导入失败", "导入失败", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("导入失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ================================================================
        // Excel多包装模板（导出：表头 + 普通商品示例 + 多包装商品示例）
        // ================================================================
        private static readonly string[] ExcelTemplateHeaders = new[]
        {
            "商品名称", "分类", "品牌", "供应商", "单位", "主条码",
            "辅助条码", "售价", "成本价", "最后进价",
            "会员价1", "会员价2", "会员价3", "计价方式",
            "包装单位", "包装换算率", "包装条码", "包装价"
        };
        /// <summary>
        /// The first row is the header, followed by two sample rows. The widths list has one entry
        /// for each of the 18 headers, in the same order.
        /// </summary>
        private void DownloadExcelTemplate(string filePath)
        {
            var rows = new List<List<string>> { new List<string>(ExcelTemplateHeaders) };
            // 普通商品（无包装）
            rows.Add(new List<string> { "示例普通商品", "食品", "品牌A", "供应商A", "个", "6901234567890", "", "10.00", "5.00", "6.00", "8", "9", "7", "计件", "", "", "", "" });
            // 多包装商品
            rows.Add(new List<string> { "示例多包装矿泉水", "食品", "品牌A", "供应商A", "瓶", "6909876543210", "", "2.00", "", "", "", "", "", "计件", "箱", "12", "16909876543210", "20" });
            var widths = new List<int> { 22, 10, 10, 12, 8, 18, 16, 10, 10, 10, 9, 9, 9, 10, 10, 12, 16, 10 };
            // Rows and widths are passed in matching column order, so the samples line up with
            // ExcelTemplateHeaders.
            TalraNix.Client.WPF.Utils.XlsxIO.WriteSimpleXlsx(filePath, rows, widths);
        }

        // ================================================================
        // Excel导入（多包装模板）
        // ================================================================
        private async Task DoImportExcel(string filePath)
        {
            try
            {
                List<List<string>> sheet;
                // A read failure gets its own message, which points the user to the downloaded
                // template. Later errors fall through to the outer catch.
                try { sheet = TalraNix.Client.WPF.Utils.XlsxIO.ReadFirstSheet(filePath); }
                catch (System.Exception ex)
                {
                    MessageBox.Show("无法读取Excel文件：" + ex.Message + "\n请使用系统下载的模板，勿修改表头。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (sheet == null || sheet.Count < 2) { MessageBox.Show("Excel为空或只有表头", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

                // 表头索引
                var colMap = new Dictionary<string, int>();
                // Blank header cells are skipped. If a name repeats, the first column with it
                // wins, and names are matched case-sensitively.
                for (int c = 0; c < sheet[0].Count; c++)
                {
                    var col = (sheet[0][c] ?? "").Trim();
                    if (col == "") continue;
                    if (!colMap.ContainsKey(col)) colMap[col] = c;
                }
                // Unlike the CSV path, 主条码 is required both as a column and, later, as a value on
                // each row.
                foreach (var req in new[] { "商品名称", "分类", "品牌", "供应商", "单位", "主条码", "售价" })
                {
                    if (!colMap.ContainsKey(req))
                    { MessageBox.Show("Excel缺少必须的列：" + req + "\n请使用系统下载的导入模板，勿修改表头", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                }

                // ---- 按"商品名称"分组（保持出现顺序） ----
                var groupOrder = new List<string>();
                // Rows are grouped by product name, ignoring case, with groupOrder keeping the
                // order of first appearance. Each entry pairs the one-based sheet row number with
                // the row's cells.
                var groups = new Dictionary<string, List<KeyValuePair<int, List<string>>>>(StringComparer.OrdinalIgnoreCase);
                for (int r = 1; r < sheet.Count; r++)
                {
                    var row = sheet[r];
                    // A row whose cells are all empty or whitespace is skipped, but it still
                    // counts toward later row numbers.
                    if (row.All(c => string.IsNullOrWhiteSpace(c))) continue;
                    var name = GetCell(row, colMap, "商品名称");
                    // An empty name stops the whole import at once, unlike other errors, which are
                    // collected and shown together.
                    if (string.IsNullOrEmpty(name)) { MessageBox.Show(string.Format("第{0}行：商品名称为空", r + 1), "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    if (!groups.ContainsKey(name)) { groups[name] = new List<KeyValuePair<int, List<string>>>(); groupOrder.Add(name); }
                    groups[name].Add(new KeyValuePair<int, List<string>>(r + 1, row));
                }
                if (groupOrder.Count == 0) { MessageBox.Show("Excel中没有有效数据行", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

                // 校验基础档案 + 查重
                var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var existingBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await LoadExistingProductsAsync(existingNames, existingBarcodes);
                var categories = await GetNameDict("/api/categories");
                var brands = await GetNameDict("/api/brands");
                var suppliers = await GetNameDict("/api/suppliers");
                var units = await GetNameDict("/api/units");

                var errors = new List<string>();
                var validProducts = new List<JObject>();
                var importedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var importedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var gName in groupOrder)
                {
                    var groupRows = groups[gName];
                    var firstRow = groupRows[0];
                    var first = firstRow.Value;
                    int firstNo = firstRow.Key;
                    // A product may have only one row. If rows 2, 5 and 7 share a name, one error
                    // is reported at the first of them: 第2行 …出现 3 行. The group is then skipped.
                    if (groupRows.Count > 1)
                    { errors.Add(string.Format("第{0}行：商品\"{1}\"出现 {2} 行，商品名称不可重复（每个商品一行）", firstNo, gName, groupRows.Count)); continue; }

                    // S reads a trimmed cell through GetCell using this sheet's column map.
                    string S(List<string> row, string col) { return GetCell(row, colMap, col); }
                    var productName = S(first, "商品名称");
                    var category = S(first, "分类");
                    var brand = S(first, "品牌");
                    var supplier = S(first, "供应商");
                    var unit = S(first, "单位");
                    var barcode = S(first, "主条码");
                    var priceStr = S(first, "售价");
                    int pricingType = (S(first, "计价方式") == "称重") ? 2 : 1;

                    if (string.IsNullOrEmpty(productName)) { errors.Add(string.Format("第{0}行：商品名称为空", firstNo)); continue; }
                    // Checks run in this order: required values, price, name duplicates,
                    // main-barcode duplicates, then lookup of the base data. Each failure skips
                    // the product.
                    if (string.IsNullOrEmpty(barcode)) { errors.Add(string.Format("第{0}行：主条码为空", firstNo)); continue; }
                    if (string.IsNullOrEmpty(priceStr) || !double.TryParse(priceStr, out var priceVal) || priceVal <= 0) { errors.Add(string.Format("第{0}行：售价为空或格式错误", firstNo)); continue; }
                    if (string.IsNullOrEmpty(category)) { errors.Add(string.Format("第{0}行：分类为空", firstNo)); continue; }
                    if (string.IsNullOrEmpty(brand)) { errors.Add(string.Format("第{0}行：品牌为空", firstNo)); continue; }
                    if (string.IsNullOrEmpty(supplier)) { errors.Add(string.Format("第{0}行：供应商为空", firstNo)); continue; }
                    if (string.IsNullOrEmpty(unit)) { errors.Add(string.Format("第{0}行：单位为空", firstNo)); continue; }
                    if (existingNames.Contains(productName)) { errors.Add(string.Format("第{0}行：商品名称\"{1}\"已存在", firstNo, productName)); continue; }
                    if (importedNames.Contains(productName)) { errors.Add(string.Format("第{0}行：商品名称\"{1}\"在导入数据中重复", firstNo, productName)); continue; }
                    if (existingBarcodes.Contains(barcode)) { errors.Add(string.Format("第{0}行：主条码\"{1}\"已存在", firstNo, barcode)); continue; }
                    if (importedBarcodes.Contains(barcode)) { errors.Add(string.Format("第{0}行：主条码\"{1}\"在导入数据中重复", firstNo, barcode)); continue; }
                    if (!categories.ContainsKey(category)) { errors.Add(string.Format("第{0}行：分类\"{1}\"不存在，请先新建", firstNo, category)); continue; }
                    if (!brands.ContainsKey(brand)) { errors.Add(string.Format("第{0}行：品牌\"{1}\"不存在，请先新建", firstNo, brand)); continue; }
                    if (!suppliers.ContainsKey(supplier)) { errors.Add(string.Format("第{0}行：供应商\"{1}\"不存在，请先新建", firstNo, supplier)); continue; }
                    if (!units.ContainsKey(unit)) { errors.Add(string.Format("第{0}行：单位\"{1}\"不存在，请先新建", firstNo, unit)); continue; }

                    // 同一商品多行的主条码/售价必须一致
                    bool rowError = false;
                    foreach (var rw in groupRows.Skip(1))
                    {
                        var rowNo = rw.Key; var rowCells = rw.Value;
                        if (S(rowCells, "主条码") != barcode)
                        { errors.Add(string.Format("第{0}行：同一商品的行主条码不一致", rowNo)); rowError = true; }
                        if (!double.TryParse(S(rowCells, "售价"), out var rp) || Math.Abs(rp - priceVal) > 0.0001)
                        { errors.Add(string.Format("第{0}行：同一商品的行售价不一致", rowNo)); rowError = true; }
                    }
                    if (rowError) continue;

                    // 辅助条码（来自第一行）
                    var parsedSubBarcodes = new List<string>();
                    // Secondary barcodes come from the product's first row and are separated by
                    // semicolons. A barcode already on the server and one used by an earlier
                    // product both give the same 已存在 message.
                    var subStr = S(first, "辅助条码");
                    if (!string.IsNullOrEmpty(subStr))
                    {
                        foreach (var bc in subStr.Split(';'))
                        {
                            var trimmed = bc.Trim(); if (string.IsNullOrEmpty(trimmed)) continue;
                            if (existingBarcodes.Contains(trimmed) || importedBarcodes.Contains(trimmed))
                            { errors.Add(string.Format("第{0}行：辅助条码\"{1}\"已存在", firstNo, trimmed)); rowError = true; break; }
                            parsedSubBarcodes.Add(trimmed);
                        }
                        // This continue sits outside the inner loop, so it skips to the next
                        // product.
                        if (rowError) continue;
                    }

                    // 多包装明细（同商品名下的包装单位行）
                    JObject packageJson = null;
                    // The first row in the group with a filled 包装单位 becomes the package, and break
                    // stops after it. Without such a row, packageJson stays null.
                    foreach (var rw in groupRows)
                    {
                        var rowNo = rw.Key; var rowCells = rw.Value;
                        var pkgUnit = S(rowCells, "包装单位");
                        if (!string.IsNullOrEmpty(pkgUnit))
                        {
                            // The package unit must exist in the unit archive but is sent by name,
                            // not id.
                            if (!units.ContainsKey(pkgUnit)) { errors.Add(string.Format("第{0}行：包装单位\"{1}\"不存在，请先在单位档案中新建", rowNo, pkgUnit)); rowError = true; break; }
                            var rateStr = S(rowCells, "包装换算率");
                            var pkgPriceStr = S(rowCells, "包装价");
                            var pkgBarcode = S(rowCells, "包装条码");
                            // The conversion rate must parse to a number above zero. In the
                            // template's sample row, "12" gives pkgRate 12.
                            if (!double.TryParse(rateStr, out var pkgRate) || pkgRate <= 0) { errors.Add(string.Format("第{0}行：包装换算率必须大于0", rowNo)); rowError = true; break; }
                            double pkgPrice = 0;
                            // An empty package price is allowed and becomes 0; only a filled value
                            // that fails to parse is an error.
                            if (!string.IsNullOrEmpty(pkgPriceStr) && !double.TryParse(pkgPriceStr, out pkgPrice)) { errors.Add(string.Format("第{0}行：包装价格式错误", rowNo)); rowError = true; break; }
                            if (!string.IsNullOrEmpty(pkgBarcode))
                            {
                                if (existingBarcodes.Contains(pkgBarcode) || importedBarcodes.Contains(pkgBarcode))
                                { errors.Add(string.Format("第{0}行：包装条码\"{1}\"已存在", rowNo, pkgBarcode)); rowError = true; break; }
                                // The package barcode is recorded before the product is added. No
                                // check after this point rejects the product, so it is not undone.
                                importedBarcodes.Add(pkgBarcode);
                            }
                            packageJson = new JObject { ["unit"] = pkgUnit, ["rate"] = pkgRate, ["barcode"] = pkgBarcode ?? "", ["price"] = pkgPrice };
                            break;
                        }
                    }
                    if (rowError) continue;

                    // Optional prices default to zero on an empty or unparsable cell, as in the
                    // CSV path.
                    double cost = 0, lp = 0, v1 = 0, v2 = 0, v3 = 0;
                    double.TryParse(S(first, "成本价"), out cost); double.TryParse(S(first, "最后进价"), out lp);
                    double.TryParse(S(first, "会员价1"), out v1); double.TryParse(S(first, "会员价2"), out v2); double.TryParse(S(first, "会员价3"), out v3);

                    // row carries the product's sheet row number alongside its fields. package
                    // becomes a JSON null when no package row was found.
                    var product = new JObject
                    {
                        ["row"] = firstNo,
                        ["name"] = productName, ["barcode"] = barcode,
                        ["price"] = priceVal,
                        ["categoryId"] = categories[category], ["brandId"] = brands[brand], ["supplierId"] = suppliers[supplier], ["unitId"] = units[unit],
                        ["costPrice"] = cost, ["lastPurchasePrice"] = lp, ["memberPrice1"] = v1, ["memberPrice2"] = v2, ["memberPrice3"] = v3,
                        ["pricingType"] = pricingType,
                        ["barcodes"] = new JArray(parsedSubBarcodes.ToArray()),
                        ["package"] = packageJson  // may be null
                    };
                    validProducts.Add(product);
                    importedNames.Add(productName);
                    // The main barcode is always non-empty here, so it is recorded
                    // unconditionally.
                    importedBarcodes.Add(barcode);
                    foreach (var bcc in parsedSubBarcodes) importedBarcodes.Add(bcc);
                }

                if (errors.Count > 0)
                {
                    var errMsg = "导入校验失败，发现以下问题：\n\n" + string.Join("\n", errors.Take(30));
                    if (errors.Count > 30) errMsg += string.Format("\n... 共{0}个错误", errors.Count);
                    MessageBox.Show(errMsg, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return;
                }
                if (validProducts.Count == 0) { MessageBox.Show("没有可导入的数据", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (MessageBox.Show(string.Format("校验通过！共 {0} 个商品可以导入。\n\n是否确认导入？", validProducts.Count), "确认导入", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

                // 调用 import-full 端点
                var dataObj = new JObject { ["products"] = new JArray(validProducts.ToArray()) };
                // Products with packages go to the import-full endpoint, not the CSV endpoint,
                // with 60000 as the second argument instead of 30000.
                var respData = JObject.Parse(await ApiHelper.PostAsync("/api/products/import-full", dataObj, 60000));
                if (respData.Value<bool>("success"))
                {
                    int imported = respData.Value<int>("imported");
                    var msg = respData.Value<string>("message") ?? "";
                    MessageBox.Show(string.Format("导入成功！共导入 {0} 个商品", imported) + (string.IsNullOrEmpty(msg) ? "" : "\n" + msg), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // If the server returns an errors array, up to 30 of its entries are listed,
                    // with the total count when there are more. Otherwise the message, then error,
                    // then a fixed text is shown.
                    var errArr = respData["errors"] as JArray;
                    if (errArr != null && errArr.Count > 0)
                    {
                        var svrErr = "服务端校验失败：\n\n" + string.Join("\n", errArr.Select(x => x.ToString()).Take(30));
                        if (errArr.Count > 30) svrErr += string.Format("\n... 共{0}个错误", errArr.Count);
                        MessageBox.Show(svrErr, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    MessageBox.Show(respData.Value<string>("message") ?? respData.Value<string>("error") ?? "导入失败", "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("导入失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns an empty string when the column is not mapped or the row is shorter than the
        /// column index. A null cell also becomes empty, and values are trimmed.
        /// </summary>
        private static string GetCell(List<string> cells, Dictionary<string, int> colMap, string colName)
        {
            if (colMap.ContainsKey(colName) && colMap[colName] < cells.Count)
                return (cells[colMap[colName]] ?? "").Trim();
            return "";
        }

        // ================================================================
        // 获取名称→ID字典的辅助方法
        // ================================================================
        private async Task<Dictionary<string, int>> GetNameDict(string apiPath)
        {
            // Names are matched ignoring case, so 品牌a in a file finds 品牌A on the server.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var resp = JObject.Parse(await ApiHelper.GetAsync(apiPath, 10000));
                // A response without success true leaves the dictionary empty, and so does any
                // exception caught below. Callers then see every name as missing, not as an error.
                if (resp.Value<bool>("success"))
                {
                    var dataArr = resp["data"] as JArray;
                    if (dataArr != null)
                    {
                        foreach (var item in dataArr)
                        {
                            var itemName = item.Value<string>("name") ?? "";
                            var itemId = ApiHelper.SafeGetInt(item, "id", 0);
                            // Items with an empty name or an id of 0 or less are skipped; 0 is
                            // also the default passed to SafeGetInt. For a repeated name, the
                            // first id is kept.
                            if (!string.IsNullOrEmpty(itemName) && itemId > 0 && !result.ContainsKey(itemName)) result[itemName] = itemId;
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        // ================================================================
        // CSV 行解析（支持引号包裹的字段）
        // ================================================================
        private List<string> ParseCsvLine(string line)
        {
            // An empty line yields an empty list. Callers then read every column as an empty
            // string.
            var result = new List<string>();
            if (string.IsNullOrEmpty(line)) return result;
            int pos = 0;
            while (pos < line.Length)
            {
                // A field starting with a quote runs to the next lone quote. Inside it, a doubled
                // quote stands for one quote character, and commas are kept. For example, "a
                // ""b""",c gives a "b" and c.
                if (line[pos] == '"')
                {
                    pos++;
                    var sb = new StringBuilder();
                    while (pos < line.Length)
                    {
                        if (line[pos] == '"')
                        {
                            if (pos + 1 < line.Length && line[pos + 1] == '"') { sb.Append('"'); pos += 2; }
                            else { pos++; break; }
                        }
                        else { sb.Append(line[pos]); pos++; }
                    }
                    result.Add(sb.ToString());
                    // Characters after a closing quote that are not a comma are read as a new
                    // unquoted field. For example, "ab"c,d gives ab, c and d.
                    if (pos < line.Length && line[pos] == ',') pos++;
                }
                else
                {
                    int start = pos;
                    while (pos < line.Length && line[pos] != ',') pos++;
                    // Unquoted fields are taken as they are; callers trim them. When a line ends
                    // with a comma, the loop stops at the end, so no final empty field is added.
                    result.Add(line.Substring(start, pos - start));
                    if (pos < line.Length && line[pos] == ',') pos++;
                }
            }
            return result;
        }

        // ================================================================
        // 基础档案 Excel (类别/品牌/供应商类别/供应商/单位)
        // ================================================================
        private static readonly string[] BaseDataHeaders = new[] { "类型", "名称", "编码" };
        private void DownloadBaseDataTemplate(string filePath)
        {
            // The samples show every supported type, with 编码 filled for some rows and left empty
            // for others, since the code column is optional.
            var rows = new List<List<string>> { new List<string>(BaseDataHeaders) };
            rows.Add(new List<string> { "类别", "饮料", "01" });
            rows.Add(new List<string> { "类别", "食品", "02" });
            rows.Add(new List<string> { "品牌", "农夫山泉", "" });
            rows.Add(new List<string> { "品牌", "可口可乐", "" });
            rows.Add(new List<string> { "供应商类别", "酒水", "A" });
            rows.Add(new List<string> { "供应商类别", "食品", "B" });
            rows.Add(new List<string> { "供应商", "农夫山泉经销商", "" });
            rows.Add(new List<string> { "供应商", "可口可乐代理", "" });
            rows.Add(new List<string> { "单位", "箱", "" });
            rows.Add(new List<string> { "单位", "瓶", "" });
            var widths = new List<int> { 12, 20, 10 };
            TalraNix.Client.WPF.Utils.XlsxIO.WriteSimpleXlsx(filePath, rows, widths);
        }
        private async Task DoImportBaseData(string filePath)
        {
            try
            {
                List<List<string>> sheet;
                try { sheet = TalraNix.Client.WPF.Utils.XlsxIO.ReadFirstSheet(filePath); }
                catch (System.Exception ex) { MessageBox.Show("无法读取Excel文件：" + ex.Message + "\n请使用系统下载的模板。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Only the row count is checked here. A sheet with just a header gets this
                // message.
                if (sheet.Count < 2) { MessageBox.Show("文件中没有数据行，请检查模板填写。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Unlike the product imports, header names here are matched ignoring case. Blank
                // header cells are skipped, and the first of any repeated name wins.
                var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var hdr = sheet[0];
                for (int i = 0; i < hdr.Count; i++)
                {
                    var col = (hdr[i] ?? "").Trim();
                    if (col == "") continue;
                    if (!colMap.ContainsKey(col)) colMap[col] = i;
                }
                // 编码 is optional; when the column is absent, every code is sent as an empty
                // string.
                foreach (var req in new[] { "类型", "名称" })
                {
                    if (!colMap.ContainsKey(req))
                    { MessageBox.Show("Excel缺少必须的列：" + req + "\n请使用系统下载的模板", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                }
                string GC(List<string> cells, string colName) { return colMap.ContainsKey(colName) && colMap[colName] < cells.Count ? (cells[colMap[colName]] ?? "").Trim() : ""; }
                // type→接口名
                var typeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { { "类别","categories"},{"分类","categories"},{"商品类别","categories"},{"品牌","brands"},
                  { "供应商类别","supplier_categories"},{"供应商","suppliers"},{"单位","units"} };
                // Items are grouped by endpoint key, and within each type they keep their file
                // order.
                var groups = new Dictionary<string, List<JObject>>();
                var errors = new List<string>();
                for (int r = 1; r < sheet.Count; r++)
                {
                    var row = sheet[r];
                    if (row.All(c => string.IsNullOrWhiteSpace(c))) continue;
                    var typeIn = GC(row, "类型").Trim();
                    var nameIn = GC(row, "名称").Trim();
                    var codeIn = colMap.ContainsKey("编码") ? GC(row, "编码").Trim() : "";
                    if (string.IsNullOrEmpty(typeIn)) { errors.Add(string.Format("第{0}行：类型为空", r + 1)); continue; }
                    if (string.IsNullOrEmpty(nameIn)) { errors.Add(string.Format("第{0}行：名称为空", r + 1)); continue; }
                    // An unknown type is collected as an error; the message lists the allowed
                    // values.
                    if (!typeMap.TryGetValue(typeIn, out var key)) { errors.Add(string.Format("第{0}行：未知类型【{1}】，可选：类别/品牌/供应商类别/供应商/单位", r + 1, typeIn)); continue; }
                    if (!groups.ContainsKey(key)) groups[key] = new List<JObject>();
                    groups[key].Add(new JObject { ["name"] = nameIn, ["code"] = codeIn });
                }
                // Any row error aborts before any request is sent. As in the product imports, at
                // most 30 errors are listed, followed by the total when there are more.
                if (errors.Count > 0)
                {
                    var errMsg = "文件校验失败：\n\n" + string.Join("\n", errors.Take(30));
                    if (errors.Count > 30) errMsg += string.Format("\n... 共{0}个错误", errors.Count);
                    MessageBox.Show(errMsg, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (groups.Count == 0) { MessageBox.Show("文件中没有有效数据", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

                // Groups are sent in this fixed order, whatever order the rows had in the file:
                // categories, brands, supplier categories, suppliers, then units. Types with no
                // rows are skipped.
                var keys = new[] { "categories", "brands", "supplier_categories", "suppliers", "units" };
                var typeNames = new Dictionary<string, string>
                { { "categories","类别"},{"brands","品牌"},{"supplier_categories","供应商类别"},{"suppliers","供应商"},{"units","单位"} };
                var resultMsg = new StringBuilder();
                bool hasError = false;
                foreach (var key in keys)
                {
                    if (!groups.ContainsKey(key)) continue;
                    var items = groups[key];
                    var typeName = typeNames[key];
                    // Each type has its own try/catch, so a failed request or parse is recorded
                    // and the remaining types are still sent. Nothing sent earlier is undone here.
                    try
                    {
                        var resp = JObject.Parse(await ApiHelper.PostAsync("/api/base-data/import/" + key,
                            new JObject { ["items"] = new JArray(items.ToArray()) }, 30000));
                        if (resp.Value<bool>("success"))
                        {
                            var imported = resp.Value<int>("imported");
                            var skipped = resp.Value<int>("skipped");
                            // The imported and skipped counts come from the server; skipped is
                            // mentioned only when greater than zero.
                            resultMsg.AppendLine(string.Format("✅ {0}：导入 {1} 条", typeName, imported) + (skipped > 0 ? string.Format("，跳过 {0} 条（已存在）", skipped) : ""));
                        }
                        else
                        {
                            var err = resp.Value<string>("message") ?? "导入失败";
                            resultMsg.AppendLine("❌ " + typeName + "：" + err);
                            hasError = true;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        resultMsg.AppendLine("❌ " + typeName + "：请求失败 - " + ex.Message);
                        hasError = true;
                    }
                }
                // One summary lists a line for each type sent. Title and icon switch to a warning
                // if any type failed.
                MessageBox.Show(resultMsg.ToString(), hasError ? "部分导入失败" : "导入完成",
                    MessageBoxButton.OK, hasError ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // Catches errors outside the per-type requests, such as a null sheet returned by
                // the reader.
                MessageBox.Show("导入失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
