/*
 * Lists special balance adjustment documents from the server in a paged grid and lets the user
 * audit, delete, create and bulk-import them. LoadData rebuilds the private _rows list from the
 * filter controls. The PagerBar created once in the Loaded handler then slices that list into the
 * grid through the callback given to Attach, so each action that changes server data ends by
 * calling LoadData again. Two import paths feed the same batch endpoint: a fixed seven-column
 * template read by cell position, and a statement-style sheet whose header row and columns are
 * found by keyword. The custom field name is fetched once at load and reused in the template,
 * prompts and error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Utils;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class SpecialBalanceAdjustmentControl : UserControl
    {
        /// <summary>
        /// Full result of the latest successful query; the grid only shows a slice of it, taken by
        /// the pager callback, so replacing this list and refreshing the pager is how new data
        /// reaches the screen.
        /// </summary>
        private List<SpecialAdjustmentItem> _rows = new List<SpecialAdjustmentItem>();
        /// <summary>
        /// Set on the first Loaded event so setup runs once even if the control is unloaded and
        /// loaded again; FilterStatus_SelectionChanged also uses it to ignore selection changes
        /// that happen before setup.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Created in the Loaded handler and null until then, which is why LoadData checks it
        /// before refreshing.
        /// </summary>
        private PagerBar _pager;

        /// <summary>当前系统自定义字段名称（如"员工编码"），用于导入模板与匹配文案</summary>
        private string _customFieldName = "自定义字段";

        // 批量导入列顺序（与模板一致）
        private const int ColMemberCode = 0;
        /// <summary>
        /// These indexes are zero-based and read through Col, so a row that ends before an index
        /// simply yields an empty string for that field.
        /// </summary>
        private const int ColName = 1;
        private const int ColPhone = 2;
        private const int ColCardNo = 3;
        private const int ColCustomField = 4;
        private const int ColAmount = 5;
        private const int ColRemark = 6;

        public SpecialBalanceAdjustmentControl()
        {
            InitializeComponent();
        }

        private async void SpecialBalanceAdjustmentControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded)
            {
                _isLoaded = true;
                // The custom field name is loaded first so it is ready before any template, prompt
                // or import message uses it.
                await LoadCustomFieldNameAsync();
                // Attach receives a count function and a page-render callback that both read _rows
                // when called, so LoadData can reassign the list without attaching again.
                _pager = PagerBar.PlaceUnder(AdjustmentGrid);
                _pager.Attach(
                    () => _rows.Count,
                    (page, size) =>
                    {
                        // Pages are treated as 1-based: page 2 with size 20 skips 20 rows and
                        // takes rows 21 to 40; ToList gives the grid its own list for that page.
                        AdjustmentGrid.ItemsSource = _rows
                            .Skip((page - 1) * size).Take(size).ToList();
                    });
                // Runs only after the pager exists, so the Reset and Refresh in the first load
                // reach it.
                await LoadData();
            }
        }

        /// <summary>
        /// Public entry point for reloading from outside; because it is async void, the empty catch
        /// keeps an exception escaping LoadData from being rethrown on the dispatcher.
        /// </summary>
        public async void ReloadData()
        {
            try
            {
                await LoadData();
            }
            catch { }
        }

        /// <summary>
        /// Builds the query from the current filters, fetches the list and maps each JSON item into
        /// a SpecialAdjustmentItem, using empty strings or zero for missing fields. When the
        /// response lacks success=true nothing changes and no message is shown; request or parse
        /// errors go to a message box.
        /// </summary>
        private async Task LoadData()
        {
            try
            {
                string status = "";
                // A selected item without a Tag means no status filter, so the parameter is left
                // out.
                if (FilterStatus?.SelectedItem is ComboBoxItem statusItem && statusItem.Tag != null)
                {
                    status = statusItem.Tag.ToString();
                }

                string keyword = SearchBox?.Text ?? "";
                // Each present filter appends its own pair followed by '&'; e.g. status pending
                // and keyword "a b" give ...?status=pending&keyword=a%20b&. Only the keyword is
                // escaped, and dates are written as yyyy-MM-dd.
                string url = $"/api/special-balance-adjustments?";
                if (!string.IsNullOrEmpty(status))
                    url += $"status={status}&";
                if (!string.IsNullOrEmpty(keyword))
                    url += $"keyword={Uri.EscapeDataString(keyword)}&";
                if (StartDate?.SelectedDate != null)
                    url += $"startDate={StartDate.SelectedDate.Value:yyyy-MM-dd}&";
                if (EndDate?.SelectedDate != null)
                    url += $"endDate={EndDate.SelectedDate.Value:yyyy-MM-dd}";

                var response = await ApiHelper.GetAsync(url);
                var data = JObject.Parse(response);
                if (data["success"]?.Value<bool>() == true)
                {
                    var items = data["data"] as JArray;
                    var list = new List<SpecialAdjustmentItem>();

                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            // Any status other than "pending" is shown as audited, and only
                            // pending rows get visible audit and delete buttons.
                            var status2 = item["status"]?.ToString() ?? "";
                            list.Add(new SpecialAdjustmentItem
                            {
                                id = item["id"]?.Value<int>() ?? 0,
                                document_no = item["document_no"]?.ToString() ?? "",
                                status = status2,
                                statusText = status2 == "pending" ? "待审核" : "已审核",
                                member_id = item["member_id"]?.Value<int>() ?? 0,
                                member_name = item["member_name"]?.ToString() ?? "",
                                member_code = item["member_code"]?.ToString() ?? "",
                                card_no = item["card_no"]?.ToString() ?? "",
                                phone = item["phone"]?.ToString() ?? "",
                                category_name = item["category_name"]?.ToString() ?? "",
                                gender = item["gender"]?.ToString() ?? "",
                                adjustment_amount = item["adjustment_amount"]?.Value<double>() ?? 0,
                                remark = item["remark"]?.ToString() ?? "",
                                operator_name = item["operator_name"]?.ToString() ?? "",
                                auditor_name = item["auditor_name"]?.ToString() ?? "",
                                created_at = item["created_at"]?.ToString() ?? "",
                                auditVisibility = status2 == "pending" ? Visibility.Visible : Visibility.Collapsed,
                                deleteVisibility = status2 == "pending" ? Visibility.Visible : Visibility.Collapsed
                            });
                        }
                    }

                    // 仅当本控件实例的表格仍存在时更新
                    if (AdjustmentGrid != null)
                    {
                        _rows = list;
                    }
                    // Reset and Refresh run only after _rows holds the new list, so the pager's
                    // count and page callback see the new data.
                    if (_pager != null)
                    {
                        _pager.Reset();
                        _pager.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载数据失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            await LoadData();
        }

        private async void FilterStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML sets the initial selection, before Loaded;
            // this check keeps those early events from fetching.
            if (_isLoaded)
            {
                await LoadData();
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            OpenEditTab();
        }

        /// <summary>
        /// Opens the creation form as a custom tab of the hosting MainWindow under the fixed key
        /// "special_bal_edit_new"; nothing happens when the control is not hosted in a MainWindow.
        /// </summary>
        private void OpenEditTab()
        {
            var mainWin = Window.GetWindow(this) as MainWindow;
            if (mainWin == null)
                return;

            var editControl = new SpecialBalanceAdjustmentEditControl();
            // When the form reports done, the tab is marked saved on success, then closed whether
            // or not it succeeded, and the list reloads only on success. The reload is not
            // awaited; LoadData reports its own errors.
            editControl.OnEditDone += (success) =>
            {
                if (success)
                {
                    mainWin.MarkTabSaved("special_bal_edit_new");
                }
                mainWin.CloseCustomTab("special_bal_edit_new");
                if (success)
                {
                    _ = LoadData();
                }
            };
            mainWin.OpenCustomTab("special_bal_edit_new", "新增专项余额调整单", editControl, parentNav: "member");
        }

        private async void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            // Audit buttons carry their row's SpecialAdjustmentItem in Tag; any other sender or
            // Tag is ignored.
            if (!(sender is Button btn))
                return;
            if (!(btn.Tag is SpecialAdjustmentItem item))
                return;

            var result = MessageBox.Show(
                $"确定要审核单据 [{item.document_no}] 吗？\n\n会员：{item.member_name}\n调整金额：{item.adjustment_amount:N2} 元",
                "确认审核",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // The audit request records the logged-in user as auditor; on success the list
                // reloads, which hides this row's audit and delete buttons once the server reports
                // it as no longer pending.
                var body = new
                {
                    auditorUserId = CurrentSession.UserId,
                    auditorName = CurrentSession.DisplayName
                };
                var response = await ApiHelper.PostAsync($"/api/special-balance-adjustments/{item.id}/audit", body);
                var json = JObject.Parse(response);
                if (json["success"]?.Value<bool>() == true)
                {
                    MessageBox.Show("审核成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadData();
                }
                else
                {
                    MessageBox.Show("审核失败：" + json["error"]?.ToString(), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("审核失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Same Tag contract as BtnAudit_Click; deletion asks with a warning icon and reloads
            // the list only on success.
            if (!(sender is Button btn))
                return;
            if (!(btn.Tag is SpecialAdjustmentItem item))
                return;

            var result = MessageBox.Show(
                "确定要删除单据 [" + item.document_no + "] 吗？\n\n会员：" + item.member_name,
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                var response = await ApiHelper.DeleteAsync($"/api/special-balance-adjustments/{item.id}");
                var json = JObject.Parse(response);
                if (json["success"]?.Value<bool>() == true)
                {
                    MessageBox.Show("删除成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadData();
                }
                else
                {
                    MessageBox.Show("删除失败：" + json["error"]?.ToString(), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 读取系统设置中的自定义字段名称（默认"自定义字段"）
        /// </summary>
        private async Task LoadCustomFieldNameAsync()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/member-settings");
                var obj = JObject.Parse(resp);
                var name = obj["data"]?["custom_field_name"]?.ToString() ?? "";
                // A missing setting, a blank name or any failure leaves the default label, so
                // _customFieldName is never empty; surrounding whitespace is trimmed.
                _customFieldName = string.IsNullOrWhiteSpace(name) ? "自定义字段" : name.Trim();
            }
            catch
            {
                _customFieldName = "自定义字段";
            }
        }

        /// <summary>下载批量导入模板</summary>
        private void BtnDownloadTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel文件 (*.xlsx)|*.xlsx",
                    FileName = "专项余额调整单导入模板.xlsx"
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                // The header order must match the Col* constants because BtnImport_Click reads
                // cells by position, not by header text; only the fifth header changes with
                // _customFieldName.
                var headers = new List<string> { "会员编码", "姓名", "手机号", "卡号", _customFieldName, "调整金额", "备注" };
                var data = new List<List<string>> { headers };
                // Three sample rows show matching by member code, by phone, and by card plus
                // custom field, with positive and negative amounts; the custom field sample value
                // depends on whether a custom name has been configured.
                data.Add(new List<string> { "HY00001", "张三", "", "", "", "100.00", "示例：正数增加" });
                data.Add(new List<string> { "", "李四", "13800138000", "", "", "-50.00", "示例：负数减少" });
                data.Add(new List<string> { "", "王五", "", "88880001", _customFieldName == "自定义字段" ? "A001" : "1001", "20.00", "示例：按自定义字段匹配" });
                // One width per column, in the same order as the headers.
                var widths = new List<int> { 14, 12, 16, 14, 16, 12, 24 };
                XlsxIO.WriteSimpleXlsx(saveFileDialog.FileName, data, widths);

                MessageBox.Show(
                    "模板已生成。\n\n填写说明：\n1.「会员编码」「手机号」「卡号」「" + _customFieldName + "」至少填一项，用于定位会员；同时填多项时按此顺序优先匹配。\n2.「姓名」仅作参考，不参与匹配。\n3.「调整金额」必填，正数增加、负数减少，不能为 0。\n4. 导入的单据为待审核状态，需逐单审核后生效。",
                    "下载成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("下载模板失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>选择填好的 XLSX 文件并批量导入（生成待审核单据）</summary>
        private async void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // Reads the first sheet, validates each data row locally, sends all valid rows in one
            // batch request and reports both local and server errors.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Excel文件 (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog() != true)
                return;

            List<List<string>> rows;
            try
            {
                rows = XlsxIO.ReadFirstSheet(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法读取 Excel 文件：" + ex.Message + "\n请使用本页面下载的模板填写。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Fewer than two rows means at most a header, so there is nothing to import.
            if (rows == null || rows.Count < 2)
            {
                MessageBox.Show("表格中没有可导入的数据（至少要有 1 行记录，第 1 行是表头）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var payload = new List<object>();
            var localErrors = new List<string>();
            // Row 0 is the header; rowNo = i + 1 turns the zero-based index into the spreadsheet's
            // row number, e.g. i = 1 becomes row 2, and that number is sent with the row as rowNo.
            for (int i = 1; i < rows.Count; i++)
            {
                var row = rows[i];
                // Blank lines, including rows where every cell is whitespace, are skipped silently
                // and not counted as errors.
                if (row == null || row.Count == 0 || row.TrueForAll(string.IsNullOrWhiteSpace))
                    continue;

                int rowNo = i + 1;
                string memberCode = Col(row, ColMemberCode);
                string phone = Col(row, ColPhone);
                string cardNo = Col(row, ColCardNo);
                string customField = Col(row, ColCustomField);
                string amountStr = Col(row, ColAmount);
                string remark = Col(row, ColRemark);

                // Checks run in order and the first failure skips the row: no identifier at all,
                // then an amount that doesn't parse, then an amount within 0.000001 of zero.
                if (string.IsNullOrWhiteSpace(memberCode) && string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(cardNo) && string.IsNullOrWhiteSpace(customField))
                {
                    localErrors.Add($"第 {rowNo} 行：会员编码/手机号/卡号/{_customFieldName} 至少填一项");
                    continue;
                }
                // double.TryParse uses the current culture, so "-50.00" parses to -50 while text
                // such as "abc" or an empty cell is reported with its raw value.
                if (!double.TryParse(amountStr, out double amount))
                {
                    localErrors.Add($"第 {rowNo} 行：调整金额“{amountStr}”不是有效数字");
                    continue;
                }
                if (Math.Abs(amount) < 0.000001)
                {
                    localErrors.Add($"第 {rowNo} 行：调整金额不能为 0");
                    continue;
                }

                // The property names of this anonymous object become the JSON field names of each
                // row; identifiers are sent as strings, empty when not filled.
                payload.Add(new
                {
                    rowNo,
                    memberCode,
                    phone,
                    cardNo,
                    customField,
                    amount,
                    remark
                });
            }

            // If every row failed locally, the server is not called and at most the first 10
            // errors are listed.
            if (payload.Count == 0)
            {
                MessageBox.Show("没有可导入的有效数据。\n" + string.Join("\n", localErrors.Take(10)), "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var body = new
                {
                    operatorUserId = CurrentSession.UserId,
                    operatorName = CurrentSession.DisplayName,
                    rows = payload
                };
                var response = await ApiHelper.PostAsync("/api/special-balance-adjustments/batch", body, 120000);
                var json = JObject.Parse(response);
                // A response without success=true stops here without reloading the list.
                if (json["success"]?.Value<bool>() != true)
                {
                    MessageBox.Show("导入失败：" + (json["error"]?.ToString() ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                int successCount = json["successCount"]?.Value<int>() ?? 0;
                int failCount = json["failCount"]?.Value<int>() ?? 0;
                var msg = new StringBuilder();
                // The fail total adds local errors to the server's failCount; e.g. 3 successes, 2
                // server failures and 9 local errors show 3 succeeded and 11 failed.
                msg.AppendLine($"成功 {successCount} 条，失败 {failCount + localErrors.Count} 条。");
                if (localErrors.Count > 0)
                {
                    msg.AppendLine().AppendLine("本地校验未通过：")
                        .AppendLine(string.Join("\n", localErrors.Take(10)));
                }
                if (json["errors"] is JArray serverErrors && serverErrors.Count > 0)
                {
                    msg.AppendLine().AppendLine("服务端校验未通过：");
                    foreach (var err in serverErrors.Take(10))
                        msg.AppendLine($"第 {err["row"]} 行：{err["message"]}");
                }
                // Each error list is cut to 10 entries; the note is added when the combined count
                // exceeds 10, e.g. 3 + 2 + 9 = 14 in the example above. The icon is a warning
                // whenever anything failed.
                if (successCount + failCount + localErrors.Count > 10)
                    msg.AppendLine().AppendLine("（仅显示前 10 条，请按提示修正后重新导入）");

                MessageBox.Show(msg.ToString(), "导入完成", MessageBoxButton.OK,
                    failCount + localErrors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                // Reloads after any completed batch, including a partly failed one.
                await LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 导入"防暑降温核算表"格式的 Excel：
        /// 按【员工编号】(=会员编码) 关联会员档案，生成每人一张待审核专项余额调整单。
        /// 「合计」为 0 的行跳过，不建单。
        /// </summary>
        private async void BtnImportSheet_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Excel文件 (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog() != true)
                return;

            List<List<string>> rows;
            try
            {
                rows = XlsxIO.ReadFirstSheet(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法读取 Excel 文件：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // TryParseStatementSheet returns false only when the sheet is empty or no header row
            // is found; per-row problems come back in localErrors and skippedZero instead.
            if (!TryParseStatementSheet(rows, out var payload, out var localErrors, out var skippedZero,
                out var totalRows, out var totalAmount, out var formatError))
            {
                MessageBox.Show(formatError, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Zero-amount and unparsable rows never reach payload, so a sheet whose rows are all
            // zero also ends here.
            if (payload.Count == 0)
            {
                MessageBox.Show("没有可导入的有效数据。\n" + string.Join("\n", localErrors.Take(10)),
                    "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirmMsg = new StringBuilder();
            // The confirmation shows totals before anything is sent: totalRows counts every row
            // with a 员工编号 value, including skipped and failed ones, while totalAmount sums only
            // the rows in payload.
            confirmMsg.AppendLine($"共解析 {totalRows} 行，有效 {payload.Count} 行，金额合计 {totalAmount:N2} 元。");
            if (skippedZero.Count > 0)
                confirmMsg.AppendLine($"金额为 0 跳过 {skippedZero.Count} 行：{string.Join("、", skippedZero.Take(10))}。");
            if (localErrors.Count > 0)
                confirmMsg.AppendLine($"无法解析 {localErrors.Count} 行（将跳过）：\n{string.Join("\n", localErrors.Take(5))}");
            confirmMsg.AppendLine().Append($"将按「员工编号」匹配会员（{_customFieldName}），生成 {payload.Count} 张待审核调整单，是否继续？");

            if (MessageBox.Show(confirmMsg.ToString(), "确认导入", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;

            try
            {
                var body = new
                {
                    operatorUserId = CurrentSession.UserId,
                    operatorName = CurrentSession.DisplayName,
                    rows = payload
                };
                // Same batch endpoint as the template import, but each row carries only rowNo,
                // memberCode, amount and remark, so matching relies on the member code alone.
                var response = await ApiHelper.PostAsync("/api/special-balance-adjustments/batch", body, 120000);
                var json = JObject.Parse(response);
                if (json["success"]?.Value<bool>() != true)
                {
                    MessageBox.Show("导入失败：" + (json["error"]?.ToString() ?? "未知错误"), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                int successCount = json["successCount"]?.Value<int>() ?? 0;
                int failCount = json["failCount"]?.Value<int>() ?? 0;
                var msg = new StringBuilder();
                // Unlike the template import, local errors are left out of this count because they
                // were already listed in the confirmation.
                msg.AppendLine($"成功 {successCount} 条，失败 {failCount} 条。");
                if (json["errors"] is JArray serverErrors && serverErrors.Count > 0)
                {
                    msg.AppendLine().AppendLine("服务端校验未通过：");
                    foreach (var err in serverErrors.Take(10))
                        msg.AppendLine($"第 {err["row"]} 行：{err["message"]}");
                }
                if (skippedZero.Count > 0)
                    msg.AppendLine().AppendLine($"另有 {skippedZero.Count} 行金额为 0 已跳过，未建单。");

                MessageBox.Show(msg.ToString(), "导入完成", MessageBoxButton.OK,
                    failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                await LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------------
        //  核算表格式导入：解析 + 助手
        // ------------------------------------------------------------------

        /// <summary>表头归一化：去换行/空格/NBSP 后 trim，便于模糊匹配列头。</summary>
        private static string NormHeader(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Removes CR, LF, ordinary spaces and non-breaking spaces anywhere in the text, so a
            // header typed as "合 计" with a line break still normalizes to "合计"; Trim then drops
            // other edge whitespace such as tabs.
            return s.Replace("\r", "").Replace("\n", "").Replace(" ", "").Replace("\u00A0", "").Trim();
        }

        /// <summary>在表头行里查找同时包含所有 keywords 的列下标（已归一化匹配），未找到返回 -1。</summary>
        private static int FindSheetCol(List<string> header, params string[] keywords)
        {
            if (header == null) return -1;
            // Returns the first column whose normalized header contains every keyword as a
            // substring; empty headers are skipped. E.g. keywords "7.01-7.14" and "天数" match a
            // header written over two lines as "7.01-7.14\n天数". Because matching is by substring,
            // a shorter keyword can also hit a longer header.
            for (int i = 0; i < header.Count; i++)
            {
                var h = NormHeader(header[i]);
                if (h.Length == 0) continue;
                bool all = true;
                foreach (var k in keywords)
                { if (!h.Contains(k)) { all = false; break; } }
                if (all) return i;
            }
            return -1;
        }

        /// <summary>读单元格数值，列不存在或无法解析时返回 false。</summary>
        private static bool TrySheetNum(List<string> row, int col, out double v)
        {
            v = 0;
            // A negative col means the column was not found; an index past the row's end reads as
            // "" through Col and fails to parse, so both give false with v = 0.
            if (col < 0) return false;
            return double.TryParse(Col(row, col), out v);
        }

        /// <summary>数值格式化：整数不带小数，否则最多保留两位，用于备注拼接。</summary>
        private static string FmtSheetNum(double v)
        {
            // Invariant culture with "0.##" gives "15" for 15, "12.5" for 12.5 and "3.46" for
            // 3.456, always with a dot separator whatever the machine's culture.
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 解析"防暑降温核算表"格式的表格。
        /// 行定位：在前 10 行内查找同时含【员工编号】(=会员编码) 与【合计】的表头行；找不到则返回格式不识别。
        /// 合计无法解析的行记入 localErrors，合计为 0 的行记入 skippedZero，其余行都建单（金额可为负扣减）。
        /// 各时段标准/天数/额度列齐全且可解析时，备注写出明细，否则只写合计。
        /// </summary>
        private static bool TryParseStatementSheet(
            List<List<string>> rows,
            out List<object> payload,
            out List<string> localErrors,
            out List<string> skippedZero,
            out int totalRows,
            out double totalAmount,
            out string formatError)
        {
            payload = new List<object>();
            localErrors = new List<string>();
            skippedZero = new List<string>();
            totalRows = 0;
            totalAmount = 0;
            formatError = null;

            // All out parameters are set first, so callers get empty lists and zero totals even
            // when false is returned.
            if (rows == null || rows.Count == 0)
            { formatError = "表格为空。"; return false; }

            // 识别表头行：员工编号（会员编码）+ 合计；定位不到视为非核算表
            int headerIdx = -1;
            // Only the first 10 rows are searched and both keywords must sit in the same row,
            // which allows title rows above the header.
            for (int i = 0; i < Math.Min(rows.Count, 10); i++)
            {
                if (rows[i] == null) continue;
                if (FindSheetCol(rows[i], "员工编号") >= 0 && FindSheetCol(rows[i], "合计") >= 0)
                { headerIdx = i; break; }
            }
            if (headerIdx < 0)
            {
                formatError = "未识别到核算表格式：前 10 行内需包含「员工编号」和「合计」列头。\n" +
                              "如为专项余额调整单导入模板，请使用「批量导入」按钮。";
                return false;
            }

            var header = rows[headerIdx];
            // Columns are resolved once from the header row; name, 区分 and the detail columns may
            // be -1, which Col and TrySheetNum treat as empty or unparsable.
            int colCode = FindSheetCol(header, "员工编号");
            int colName = FindSheetCol(header, "姓名");
            int colRegion = FindSheetCol(header, "区分");
            int colTotal = FindSheetCol(header, "合计");

            int colNonStd = FindSheetCol(header, "非伏天标准");
            int colD1Days = FindSheetCol(header, "7.01-7.14", "天数");
            int colD1Amt = FindSheetCol(header, "7.01-7.14", "额度");
            int colD2Days = FindSheetCol(header, "8.24-8.31", "天数");
            int colD2Amt = FindSheetCol(header, "8.24-8.31", "额度");
            int colFuDays = FindSheetCol(header, "7.15-8.23", "天数");
            int colFuAmt = FindSheetCol(header, "7.15-8.23", "额度");
            int colDogStd = -1;
            // Any header containing 非伏天标准 also contains 伏天标准, so FindSheetCol cannot tell them
            // apart; this loop takes the first header with 伏天标准 that does not contain 非伏天.
            for (int c = 0; c < header.Count; c++)
            {
                var hh = NormHeader(header[c]);
                if (hh.Contains("伏天标准") && !hh.Contains("非伏天")) { colDogStd = c; break; }
            }

            // template3 is true only when all eight detail columns were found; even then each row
            // must parse every one of them to get the detailed remark.
            bool template3 = colNonStd >= 0 && colD1Days >= 0 && colD1Amt >= 0 &&
                             colD2Days >= 0 && colD2Amt >= 0 && colDogStd >= 0 &&
                             colFuDays >= 0 && colFuAmt >= 0;

            // Rows with an empty 员工编号 cell are ignored entirely and not counted, which also skips
            // blank lines and footer text in other columns; rowNo = i + 1 is the spreadsheet row
            // number.
            for (int i = headerIdx + 1; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null) continue;
                var code = Col(row, colCode);
                if (string.IsNullOrWhiteSpace(code)) continue;
                totalRows++;
                int rowNo = i + 1;

                string amtStr = Col(row, colTotal);
                // A total that doesn't parse is recorded with its raw text and the row is not
                // sent, but it still counts in totalRows.
                if (!double.TryParse(amtStr, out double amt))
                { localErrors.Add($"第 {rowNo} 行：合计“{amtStr}”不是有效数字"); continue; }

                var name = Col(row, colName);
                // Totals within 0.000001 of zero are listed as code(name), or just the code when
                // the name is empty, and not sent; negative totals pass through as deductions.
                if (Math.Abs(amt) < 0.000001)
                { skippedZero.Add(string.IsNullOrEmpty(name) ? code : $"{code}({name})"); continue; }

                string remark;
                // The && chain stops at the first column that fails to parse and falls back to the
                // short remark. The amounts written are copied from the sheet, not computed, and
                // nonStd is used for both the 7.01-7.14 and 8.24-8.31 parts; e.g. nonStd 10, d1d
                // 14 and d1a 140 give "7.01-7.14 10元×14天=140元；".
                if (template3 &&
                    TrySheetNum(row, colNonStd, out double nonStd) &&
                    TrySheetNum(row, colD1Days, out double d1d) &&
                    TrySheetNum(row, colD1Amt, out double d1a) &&
                    TrySheetNum(row, colD2Days, out double d2d) &&
                    TrySheetNum(row, colD2Amt, out double d2a) &&
                    TrySheetNum(row, colDogStd, out double dogStd) &&
                    TrySheetNum(row, colFuDays, out double fuDays) &&
                    TrySheetNum(row, colFuAmt, out double fuAmt))
                {
                    string region = Col(row, colRegion);
                    // The 区分 value, when present, is wrapped in full-width parentheses after the
                    // prefix.
                    string regionPart = string.IsNullOrEmpty(region) ? "" : "（" + region + "）";
                    remark = "防暑饮料充值" + regionPart + "：" +
                        "7.01-7.14 " + FmtSheetNum(nonStd) + "元×" + FmtSheetNum(d1d) + "天=" + FmtSheetNum(d1a) + "元；" +
                        "8.24-8.31 " + FmtSheetNum(nonStd) + "元×" + FmtSheetNum(d2d) + "天=" + FmtSheetNum(d2a) + "元；" +
                        "伏天7.15-8.23 " + FmtSheetNum(dogStd) + "元×" + FmtSheetNum(fuDays) + "天=" + FmtSheetNum(fuAmt) + "元；" +
                        "合计" + FmtSheetNum(amt) + "元";
                }
                else
                {
                    remark = "防暑饮料充值：合计" + FmtSheetNum(amt) + "元";
                }

                // Only the member code is sent as the identifier, and totalAmount grows only for
                // rows added here.
                payload.Add(new { rowNo, memberCode = code, amount = amt, remark });
                totalAmount += amt;
            }

            return true;
        }

        private static string Col(List<string> row, int index)
        {
            // Never returns null: a missing row, an out-of-range or negative index and a null cell
            // all give "", and values are trimmed, so callers can test the result with
            // IsNullOrWhiteSpace or TryParse directly.
            if (row == null || index < 0 || index >= row.Count) return "";
            return (row[index] ?? "").Trim();
        }

        public void ApplyTheme(bool isDark) { }
    }
}
