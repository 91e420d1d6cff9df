/*
 * Loads a DocPrintConfig into the dialog's controls, lets the user edit it, and writes the values
 * back into the same object. The constructor fills every dropdown before LoadToControls runs,
 * because loading selects items by value. The paper width/height boxes, the preset dropdown and
 * the orientation radios keep each other in step, and the _paperUiReady flag stops the code's own
 * radio updates from swapping the size back. The print-column rows live in _colRows, and that
 * list's order is what gets saved as ColumnOrder. OK collects everything and saves the current
 * file; apply-to-others collects only the shared part and copies it into every other config file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalraNix.Client.WPF.Services;
using static TalraNix.Client.WPF.Services.DocPrintService;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 单据打印/列设置对话框。
    /// 上半区（打印机 / 纸张 / 份数 / 字号 / 页边距 / 打印缩放）是跨单据共享项 ——
    /// 下方「应用到其他单据」会把它们同步到本机所有单据类型；下半区（打印列 / 表头字段 /
    /// 界面列）仅作用于当前单据类型。
    /// </summary>
    public partial class DocPrintSettingsDialog : Window
    {
        /// <summary>纸张预设：名称 → 宽/高 mm（均为常见取纸方向，横向由「方向」开关自动换算）。</summary>
        private static readonly (string Name, double W, double H)[] PaperPresets =
        {
            ("打印机默认", 0, 0),
            ("A4 (210×297)", 210, 297),
            ("A4 横向 (297×210)", 297, 210),
            ("A5 (148×210)", 148, 210),
            ("A5 横向 (210×148)", 210, 148),
            ("B5 (176×250)", 176, 250),
            ("针打 241×140 (241mm 连续纸半页)", 241, 140),
            ("针打 241×93 (241mm 连续纸三等分)", 241, 93),
            ("自定义", -1, -1),
        };

        /// <summary>页头/页脚字号下拉（pt）。</summary>
        private static readonly int[] FontSizes = { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28 };

        /// <summary>打印机下拉首项：不绑定具体物理机（每次打印弹窗选）。</summary>
        private const string PrinterDefaultOption = "（每次打印时选择）";

        /// <summary>
        /// The config being edited; when the caller passes one, that same instance is changed and
        /// saved.
        /// </summary>
        private readonly DocPrintConfig _cfg;
        /// <summary>
        /// Stays false (the default) until SyncOrientationRadios first finishes, so any radio
        /// Checked events raised while the window is built or while code sets the radios are
        /// ignored by Orientation_Checked.
        /// </summary>
        private bool _paperUiReady;

        public DocPrintSettingsDialog(DocPrintConfig cfg, string docTitle)
        {
            InitializeComponent();
            // A null config falls back to loading the wholesale file.
            _cfg = cfg ?? DocPrintConfig.Load("wholesale_print_config.json");
            string title = string.IsNullOrWhiteSpace(docTitle) ? "单据" : docTitle;
            Title = title + " 打印/列设置";
            TxtHeaderTitle.Text = title + " 打印 / 界面列设置";

            // 打印机 / 纸张下拉初始化
            InitPrinterList();
            // The presets must be in the list before LoadToControls selects one by index.
            InitPaperList();

            // 份数下拉 1～10
            for (int i = 1; i <= 10; i++) CmbCopies.Items.Add(i);

            // 字号 / 缩放下拉
            foreach (int fs in FontSizes)
            {
                // The three font dropdowns hold the same boxed ints, so LoadToControls can select
                // an item by its value.
                CmbFontBody.Items.Add(fs);
                CmbFontHeader.Items.Add(fs);
                CmbFontTitle.Items.Add(fs);
            }
            // Scale is read back from CmbScale.Text, not SelectedItem, so a typed value outside
            // this list is still accepted if it parses to 50–100.
            foreach (int pct in new[] { 100, 95, 90, 85, 80, 75 })
                CmbScale.Items.Add(pct + "%");

            // Must run after every list above is filled, since it selects existing items.
            LoadToControls();

            PreviewKeyDown += (s, e) =>
            {
                // Escape closes the dialog with a false result, the same as Cancel.
                if (e.Key == Key.Escape) DialogResult = false;
            };
        }

        #region 初始化 & 加载

        private void InitPrinterList()
        {
            // The list is rebuilt from scratch each time, with the "choose at print time" sentinel
            // always first; an enumeration failure leaves only the sentinel.
            CmbPrinter.Items.Clear();
            CmbPrinter.Items.Add(PrinterDefaultOption);
            List<string> printers;
            try { printers = DocPrintService.EnumeratePrinters(); }
            catch { printers = new List<string>(); }
            foreach (string p in printers) CmbPrinter.Items.Add(p);
        }

        private void InitPaperList()
        {
            CmbPaper.Items.Clear();
            foreach (var p in PaperPresets) CmbPaper.Items.Add(p.Name);
        }

        private void LoadToControls()
        {
            // 打印机
            if (string.IsNullOrWhiteSpace(_cfg.PrinterName))
            {
                // An empty or blank saved name maps to the sentinel entry.
                CmbPrinter.SelectedItem = PrinterDefaultOption;
            }
            else
            {
                // A saved printer that is not installed gets a marked extra entry so it stays
                // visible. For example, a saved name "P1" shows as "P1  [未找到]", and
                // CollectSharedToCfg turns that marked entry back into an empty name.
                if (!CmbPrinter.Items.Contains(_cfg.PrinterName))
                    CmbPrinter.Items.Add(_cfg.PrinterName + "  [未找到]");
                CmbPrinter.SelectedItem = CmbPrinter.Items.Contains(_cfg.PrinterName)
                    ? _cfg.PrinterName
                    : _cfg.PrinterName + "  [未找到]";
            }

            // 纸张
            SelectPaperBySize(_cfg.PaperWidthMm, _cfg.PaperHeightMm);
            // Non-positive sizes (printer default) show as "0". These texts overwrite whatever the
            // preset selection handler just filled in, so the saved size wins.
            TxtPaperW.Text = _cfg.PaperWidthMm > 0
                ? _cfg.PaperWidthMm.ToString("0.##", CultureInfo.InvariantCulture) : "0";
            TxtPaperH.Text = _cfg.PaperHeightMm > 0
                ? _cfg.PaperHeightMm.ToString("0.##", CultureInfo.InvariantCulture) : "0";
            // Must follow the text assignments, because the radios are derived from the boxes'
            // text.
            SyncOrientationRadios();

            // 份数
            CmbCopies.SelectedItem = Math.Max(1, Math.Min(10, _cfg.Copies));

            // 界面列勾选
            ChkShowBarcode.IsChecked = _cfg.ShowBarcode;
            ChkShowCategory.IsChecked = _cfg.ShowCategory;
            ChkShowUnit.IsChecked = _cfg.ShowUnit;
            ChkShowPrice.IsChecked = _cfg.ShowPrice;
            ChkShowAmount.IsChecked = _cfg.ShowAmount;
            // When the price UI is not allowed, the price and amount checkboxes are hidden;
            // BtnOk_Click also forces both flags to false in that case.
            if (!_cfg.AllowPriceUi)
            {
                ChkShowPrice.Visibility = Visibility.Collapsed;
                ChkShowAmount.Visibility = Visibility.Collapsed;
            }

            // 打印列统一行编辑区
            BuildColRows();

            // 页头 / 页尾字段
            ChkPrintDocumentNo.IsChecked = _cfg.PrintDocumentNo;
            ChkPrintDate.IsChecked = _cfg.PrintDate;
            ChkPrintParty.IsChecked = _cfg.PrintParty;
            ChkPrintStore.IsChecked = _cfg.PrintStore;
            ChkPrintOperator.IsChecked = _cfg.PrintOperator;
            ChkPrintRemark.IsChecked = _cfg.PrintRemark;
            ChkPrintExtra.IsChecked = _cfg.PrintExtra;
            ChkPrintEmptyFields.IsChecked = _cfg.PrintEmptyFields;
            TxtHeader.Text = _cfg.HeaderText ?? "";
            TxtDocTitle.Text = _cfg.TitleText ?? "";
            ChkPrintSignLine.IsChecked = _cfg.PrintSignLine;
            TxtSignLine.Text = _cfg.SignLineText ?? "";
            TxtSignLine.IsEnabled = _cfg.PrintSignLine;
            ChkPrintPrintTime.IsChecked = _cfg.PrintPrintTime;
            TxtFooterNote.Text = _cfg.FooterNoteText ?? "";

            // 字号 / 边距 / 缩放
            CmbFontBody.SelectedItem = NearestFontSize(_cfg.FontSizeBody);
            CmbFontHeader.SelectedItem = NearestFontSize(_cfg.FontSizeHeader);
            CmbFontTitle.SelectedItem = NearestFontSize(_cfg.FontSizeTitle);
            // The overall margin is clamped to 0–100 and used for any edge stored as -1. For
            // example, PageMargin 150 with PageMarginLeft -1 shows 100 on the left.
            int baseline = Math.Max(0, Math.Min(100, _cfg.PageMargin));
            TxtMarginLeft.Text = MarginDisplay(_cfg.PageMarginLeft, baseline).ToString();
            TxtMarginRight.Text = MarginDisplay(_cfg.PageMarginRight, baseline).ToString();
            TxtMarginTop.Text = MarginDisplay(_cfg.PageMarginTop, baseline).ToString();
            TxtMarginBottom.Text = MarginDisplay(_cfg.PageMarginBottom, baseline).ToString();
            CmbScale.Text = DocPrintConfig.NormalizeScale(_cfg.PrintScale) + "%";
        }

        /// <summary>用纸张宽高反推下拉预设并选中；无效尺寸归到「打印机默认」，匹配不到则归到「自定义」。</summary>
        private void SelectPaperBySize(double w, double h)
        {
            // Either dimension being zero or negative means printer default (index 0).
            if (w <= 0 || h <= 0)
            {
                CmbPaper.SelectedIndex = 0; // 打印机默认
                return;
            }
            // The loop skips index 0 (printer default) and the last entry (custom), because
            // neither holds a real size.
            for (int i = 1; i < PaperPresets.Length - 1; i++)
            {
                var p = PaperPresets[i];
                // A 0.5 mm tolerance absorbs rounding. For example, 210.3×297 selects A4, and
                // 297×210 selects the landscape A4 entry.
                if (Math.Abs(p.W - w) < 0.5 && Math.Abs(p.H - h) < 0.5)
                {
                    CmbPaper.SelectedIndex = i;
                    return;
                }
            }
            // Any valid size that matches no preset falls to "custom".
            CmbPaper.SelectedIndex = PaperPresets.Length - 1; // 自定义
        }

        /// <summary>
        /// Ties keep the earlier, smaller size because only a strictly smaller difference replaces
        /// the best. For example, 13 is 1 away from both 12 and 14, and 12 wins.
        /// </summary>
        private static int NearestFontSize(int v)
        {
            int best = FontSizes[0];
            int bestDiff = Math.Abs(best - v);
            foreach (int fs in FontSizes)
            {
                int diff = Math.Abs(fs - v);
                if (diff < bestDiff) { bestDiff = diff; best = fs; }
            }
            return best;
        }

        private void BtnRefreshPrinters_Click(object sender, RoutedEventArgs e)
        {
            // The current selection is kept if the rebuilt list still contains it. A "[未找到]" entry
            // is never in the rebuilt list, so it falls back to the sentinel.
            string current = CmbPrinter.SelectedItem as string;
            InitPrinterList();
            if (!string.IsNullOrEmpty(current) && CmbPrinter.Items.Contains(current))
                CmbPrinter.SelectedItem = current;
            else
                CmbPrinter.SelectedItem = PrinterDefaultOption;
        }
        #endregion

        #region 纸张联动

        /// <summary>选中纸张预设 → 自动填宽高（自定义不改）。</summary>
        private void CmbPaper_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is -1 while the list is cleared or nothing is selected.
            if (CmbPaper.SelectedIndex < 0) return;
            var p = PaperPresets[CmbPaper.SelectedIndex];
            // For the custom entry (-1 size), the user's typed width and height are left as they
            // are.
            if (p.W == -1) return; // 自定义：保留用户手填值
            TxtPaperW.Text = p.W.ToString("0.##", CultureInfo.InvariantCulture);
            TxtPaperH.Text = p.H.ToString("0.##", CultureInfo.InvariantCulture);
            SyncOrientationRadios();
        }

        /// <summary>宽高 → 方向开关的显示态（高>宽 = 纵向，否则横向）。</summary>
        private void SyncOrientationRadios()
        {
            // The guard is cleared for the duration so Orientation_Checked ignores the Checked
            // events raised here; finally restores it even if parsing throws.
            _paperUiReady = false;
            try
            {
                double w = ParseDouble(TxtPaperW.Text), h = ParseDouble(TxtPaperH.Text);
                bool valid = w > 0 && h > 0;
                // A square sheet counts as landscape. For example, 210×210 is valid but h > w is
                // false.
                bool portrait = valid && h > w;
                // An invalid size shows portrait by default with landscape unchecked.
                RdoPortrait.IsChecked = valid ? portrait : true;
                RdoLandscape.IsChecked = valid && !portrait;
            }
            finally
            {
                _paperUiReady = true;
            }
        }

        /// <summary>
        /// 方向开关变化：用户主动选了另一方向（且当前宽高已有效）就交换宽高。
        /// 代码回填宽高引起的 Checked 事件必须忽略（_paperUiReady 守卫），否则会反复交换。
        /// </summary>
        private void Orientation_Checked(object sender, RoutedEventArgs e)
        {
            if (!_paperUiReady) return;
            var rb = sender as RadioButton;
            // Only reacts to the radio that just became checked.
            if (rb == null || rb.IsChecked != true) return;
            double w = ParseDouble(TxtPaperW.Text), h = ParseDouble(TxtPaperH.Text);
            if (w <= 0 || h <= 0) return;
            bool wantPortrait = rb == RdoPortrait;
            bool isPortrait = h > w;
            // Nothing is swapped when the sizes already match the chosen orientation. For example,
            // choosing landscape with 210×297 gives 297×210, while choosing portrait with 210×297
            // does nothing.
            if (wantPortrait == isPortrait) return;
            TxtPaperW.Text = h.ToString("0.##", CultureInfo.InvariantCulture);
            TxtPaperH.Text = w.ToString("0.##", CultureInfo.InvariantCulture);
            // The changed preset selection fires CmbPaper_SelectionChanged, which refills the same
            // swapped values and re-syncs the radios under the guard.
            SelectPaperBySize(h, w); // 交换后重新反推预设
        }
        #endregion

        #region 页边距显示换算

        /// <summary>
        /// 边距配置值 → 显示用数值（存量 -1 继承整体边距 PageMargin）。
        /// 与 DocPrintConfig.GetMargins 的口径一致，写回时显式存值，使四边独立可调。
        /// </summary>
        private static int MarginDisplay(int edge, int baseline)
        {
            // A negative edge (inherit) shows the baseline; any other value is capped at 100.
            if (edge < 0) return baseline;
            return Math.Min(edge, 100);
        }
        #endregion

        private void ChkPrintSignLine_Changed(object sender, RoutedEventArgs e)
        {
            // The null check is needed because this handler can run during InitializeComponent,
            // before TxtSignLine is assigned.
            if (TxtSignLine != null)
                TxtSignLine.IsEnabled = ChkPrintSignLine.IsChecked == true;
        }

        #region 确定（当前单据保存）

        /// <summary>
        /// 把共享区控件的值写进 cfg；输入不合法时返回错误文案，成功返回 null。
        /// </summary>
        private string CollectSharedToCfg()
        {
            // The sentinel, a missing selection, or a "[未找到]" entry are all stored as an empty
            // name.
            string pn = CmbPrinter.SelectedItem as string;
            // Fields are written in order, so when a later check returns an error, earlier fields
            // such as the printer name are already changed in _cfg.
            _cfg.PrinterName = (pn == null || pn == PrinterDefaultOption || pn.EndsWith("[未找到]"))
                ? "" : pn;

            double pw = ParseDouble(TxtPaperW.Text), ph = ParseDouble(TxtPaperH.Text);
            if (pw < 0) pw = 0;
            if (ph < 0) ph = 0;
            // If either side is non-positive, both become 0 (printer default). For example, 0×297
            // becomes 0×0, while 20×297 fails the width check.
            if (pw <= 0 || ph <= 0)
            {
                pw = 0;
                ph = 0;
            }
            if (pw > 0 && (pw < 30 || pw > 1000))
                return "纸张宽度需在 30 ~ 1000 mm 之间";
            if (ph > 0 && (ph < 30 || ph > 1000))
                return "纸张高度需在 30 ~ 1000 mm 之间";
            _cfg.PaperWidthMm = pw;
            _cfg.PaperHeightMm = ph;
            // With no selection, the fallbacks are 1 copy and font sizes 10, 15 and 15.
            _cfg.Copies = CmbCopies.SelectedItem is int c1 ? c1 : 1;

            _cfg.FontSizeBody = CmbFontBody.SelectedItem is int fb ? fb : 10;
            _cfg.FontSizeHeader = CmbFontHeader.SelectedItem is int fh ? fh : 15;
            _cfg.FontSizeTitle = CmbFontTitle.SelectedItem is int ft ? ft : 15;

            // Margin text is parsed as a double and truncated, so 12.9 is stored as 12.
            int ml = (int)ParseDouble(TxtMarginLeft.Text), mr = (int)ParseDouble(TxtMarginRight.Text);
            int mt = (int)ParseDouble(TxtMarginTop.Text), mb = (int)ParseDouble(TxtMarginBottom.Text);
            if (ml < 0) ml = 0;
            if (mr < 0) mr = 0;
            if (mt < 0) mt = 0;
            if (mb < 0) mb = 0;
            if (ml > 100 || mr > 100 || mt > 100 || mb > 100) return "页边距需在 0 ~ 100 点之间";
            _cfg.PageMarginLeft = ml;
            _cfg.PageMarginRight = mr;
            _cfg.PageMarginTop = mt;
            _cfg.PageMarginBottom = mb;
            // The left margin is stored as the overall baseline, because all four edges are
            // written explicitly and are non-negative.
            _cfg.PageMargin = ml; // 仅作规整后的基准；解析时各边 ≥0 均独立生效

            // A return of -1 means the text was unparsable or outside 50–100.
            int scale = ParseScalePercent(CmbScale.Text);
            if (scale < 0) return "打印缩放需为 50 ~ 100 的整数（%）";
            _cfg.PrintScale = scale;
            return null;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // 共享区 → 内存 cfg
            string sharedError = CollectSharedToCfg();
            if (sharedError != null) { ShowWarn(sharedError); return; }

            // 界面列勾选
            _cfg.ShowBarcode = ChkShowBarcode.IsChecked == true;
            _cfg.ShowCategory = ChkShowCategory.IsChecked == true;
            _cfg.ShowUnit = ChkShowUnit.IsChecked == true;
            // Price and amount stay shown only if both AllowPrice and AllowPriceUi are true and
            // the box is checked.
            _cfg.ShowPrice = _cfg.AllowPrice && _cfg.AllowPriceUi && ChkShowPrice.IsChecked == true;
            _cfg.ShowAmount = _cfg.AllowPrice && _cfg.AllowPriceUi && ChkShowAmount.IsChecked == true;

            // 打印列顺序 + 列宽 + 打印勾选
            _cfg.ColumnOrder = _colRows.Select(r => r.Key).ToList();
            _cfg.ColumnWidths = new Dictionary<string, double>();
            foreach (var r in _colRows)
            {
                double w = ParseDouble(r.TxtWidth.Text);
                // A width that is empty, non-positive or above 50 reverts to the column's default.
                if (w <= 0 || w > 50) w = r.DefaultStar;
                _cfg.ColumnWidths[r.Key] = w;
                bool b = r.Chk.IsChecked == true;
                // Keys not listed in this switch (for example always-printed columns) only get
                // their order and width saved.
                switch (r.Key)
                {
                    case "code": _cfg.PrintCode = b; break;
                    case "spec": _cfg.PrintSpec = b; break;
                    case "barcode": _cfg.PrintBarcode = b; break;
                    case "category": _cfg.PrintCategory = b; break;
                    case "unit": _cfg.PrintUnit = b; break;
                    case "qty": _cfg.PrintQuantity = b; break;
                    case "price": _cfg.PrintPrice = b; break;
                    case "amount": _cfg.PrintAmount = b; break;
                    case "remark": _cfg.PrintItemRemark = b; break;
                }
            }

            // 头部 / 尾部字段
            _cfg.PrintDocumentNo = ChkPrintDocumentNo.IsChecked == true;
            _cfg.PrintDate = ChkPrintDate.IsChecked == true;
            _cfg.PrintParty = ChkPrintParty.IsChecked == true;
            _cfg.PrintStore = ChkPrintStore.IsChecked == true;
            _cfg.PrintOperator = ChkPrintOperator.IsChecked == true;
            _cfg.PrintRemark = ChkPrintRemark.IsChecked == true;
            _cfg.PrintExtra = ChkPrintExtra.IsChecked == true;
            _cfg.PrintEmptyFields = ChkPrintEmptyFields.IsChecked == true;
            _cfg.HeaderText = (TxtHeader.Text ?? "").Trim();
            _cfg.TitleText = (TxtDocTitle.Text ?? "").Trim();
            _cfg.PrintSignLine = ChkPrintSignLine.IsChecked == true;
            // The sign-line text is cleared whenever the sign line is turned off.
            _cfg.SignLineText = _cfg.PrintSignLine ? (TxtSignLine.Text ?? "").Trim() : "";
            _cfg.PrintPrintTime = ChkPrintPrintTime.IsChecked == true;
            _cfg.FooterNoteText = (TxtFooterNote.Text ?? "").Trim();

            // Saves before setting DialogResult, which closes the dialog; an exception from Save
            // leaves the dialog open.
            _cfg.Save();
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ShowWarn(string msg)
            => MessageBox.Show(this, msg, "输入不合法", MessageBoxButton.OK, MessageBoxImage.Warning);
        #endregion

        #region 应用到其他单据

        /// <summary>
        /// 把共享区（打印机/纸张/份数/字号/边距/缩放）应用到本机其它所有单据类型的配置文件。
        /// 只覆盖共享区字段（由 DocPrintConfig.CopySharedPrintSettingsTo 维护），不动各单据
        /// 自己的打印列/表头字段/表尾条款/界面列。
        /// </summary>
        private void BtnApplyToOthers_Click(object sender, RoutedEventArgs e)
        {
            // The shared fields are written into _cfg in memory here; the current file itself is
            // saved only by OK.
            string sharedError = CollectSharedToCfg();
            if (sharedError != null) { ShowWarn(sharedError); return; }

            // Every known config file except the current one, matched by file name.
            var others = DocPrintConfig.AllConfigFiles.Where(x => x.fileName != _cfg.FileName).ToList();
            if (others.Count == 0) { ShowWarn("本机没有其它单据的打印配置。"); return; }

            string names = string.Join("、", others.Select(x => x.displayName));
            if (MessageBox.Show(this,
                    "将把当前「打印机 / 纸张方向与尺寸 / 份数 / 字号 / 页边距 / 打印缩放」应用到：\n\n" + names
                    + "\n\n各单据自己的打印列、表头字段、表尾条款不受影响。是否继续？",
                    "应用到其他单据", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            int ok = 0;
            var failed = new List<string>();
            // Each file is loaded, patched and saved on its own, so one failure is recorded and
            // the loop moves on to the rest.
            foreach (var x in others)
            {
                try
                {
                    var target = DocPrintConfig.Load(x.fileName);
                    _cfg.CopySharedPrintSettingsTo(target);
                    target.Save();
                    ok++;
                }
                catch
                {
                    failed.Add(x.displayName);
                }
            }
            MessageBox.Show(this,
                "已应用到 " + ok + " 类单据：" + names + "。\n"
                + "其它已打开的开单页面重新打开后生效。"
                + (failed.Count > 0 ? "\n失败：" + string.Join("、", failed) : ""),
                "应用到其他单据", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        #endregion

        #region 统一列编辑：每行 [√打印][列名][宽][↑][↓]

        /// <summary>
        /// One editor row per print column. Root is the row's grid, which is re-added on reorder,
        /// and the arrow buttons carry the row in Tag so their handlers can find it.
        /// </summary>
        private class ColRowView
        {
            public string Key;
            public double DefaultStar;
            public CheckBox Chk;
            public TextBox TxtWidth;
            public Button BtnUp, BtnDown;
            public FrameworkElement Root;
        }

        /// <summary>
        /// The list order is the print order saved as ColumnOrder.
        /// </summary>
        private readonly List<ColRowView> _colRows = new List<ColRowView>();

        /// <summary>
        /// 按打印顺序全量重建统一行编辑区：打印勾选/列宽/顺序由这里一处维护。
        /// 顺序只有一套 _cfg.ColumnOrder（打印顺序）。
        /// </summary>
        private void BuildColRows()
        {
            PanelColRows.Children.Clear();
            _colRows.Clear();
            // The saved order is normalised first, and each key is then looked up in the column
            // definitions.
            var order = DocPrintService.NormalizeOrder(_cfg.ColumnOrder);
            foreach (string key in order)
            {
                var def = DocPrintService.GetColumnDefs().FirstOrDefault(d => d.Key == key);
                // Unknown keys are skipped, as are columns whose spec or price permission is off.
                if (def == null) continue;
                if (def.RequireSpec && !_cfg.AllowSpec) continue;
                if (def.RequirePrice && !_cfg.AllowPrice) continue;

                var row = new ColRowView { Key = key, DefaultStar = def.DefaultStar };
                row.Chk = new CheckBox
                {
                    IsChecked = def.AlwaysPrint || DocPrintService.IsColEnabled(_cfg, key),
                    IsEnabled = !def.AlwaysPrint,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var lbl = new TextBlock
                {
                    Text = def.Title + (def.AlwaysPrint ? "（必打）" : ""),
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 0)
                };
                // A resource reference, so the foreground follows the current theme's
                // "TextPrimary" brush.
                lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                row.TxtWidth = new TextBox
                {
                    Text = DocPrintService.GetColWidth(_cfg, key).ToString("0.##",
                        System.Globalization.CultureInfo.InvariantCulture),
                    Width = 64,
                    Margin = new Thickness(0, 1, 0, 1),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontSize = 13,
                    ToolTip = "相对宽度：数值越大该列占越宽（比例自动归一化，不用管总和）"
                };
                row.TxtWidth.SetResourceReference(FrameworkElement.StyleProperty, "InputBoxStyle");
                row.BtnUp = new Button { Content = "↑", Width = 30, Margin = new Thickness(2, 1, 2, 1), Tag = row, ToolTip = "上移（打印时往左移）" };
                row.BtnDown = new Button { Content = "↓", Width = 30, Margin = new Thickness(2, 1, 2, 1), Tag = row, ToolTip = "下移（打印时往右移）" };
                row.BtnUp.SetResourceReference(FrameworkElement.StyleProperty, "GhostBtnStyle");
                row.BtnDown.SetResourceReference(FrameworkElement.StyleProperty, "GhostBtnStyle");
                row.BtnUp.Click += BtnColUp_Click;
                row.BtnDown.Click += BtnColDown_Click;

                var arrows = new StackPanel { Orientation = Orientation.Horizontal };
                arrows.Children.Add(row.BtnUp);
                arrows.Children.Add(row.BtnDown);
                var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                Grid.SetColumn(row.Chk, 0);
                Grid.SetColumn(lbl, 1);
                Grid.SetColumn(row.TxtWidth, 2);
                Grid.SetColumn(arrows, 3);
                g.Children.Add(row.Chk);
                g.Children.Add(lbl);
                g.Children.Add(row.TxtWidth);
                g.Children.Add(arrows);
                row.Root = g;

                _colRows.Add(row);
                PanelColRows.Children.Add(g);
            }
            // Sets the arrow enable state for the new first and last rows.
            UpdateColRowButtons();
        }

        private void UpdateColRowButtons()
        {
            for (int i = 0; i < _colRows.Count; i++)
            {
                // The first row cannot move up and the last row cannot move down.
                _colRows[i].BtnUp.IsEnabled = i > 0;
                _colRows[i].BtnDown.IsEnabled = i < _colRows.Count - 1;
            }
        }

        private void BtnColUp_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.Tag as ColRowView;
            if (row == null) return;
            // The row is moved by remove and re-insert, for example from index 3 to index 2, then
            // the panel is redrawn.
            int i = _colRows.IndexOf(row);
            if (i <= 0) return;
            _colRows.RemoveAt(i);
            _colRows.Insert(i - 1, row);
            RedrawColRowOrder();
        }

        private void BtnColDown_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.Tag as ColRowView;
            if (row == null) return;
            int i = _colRows.IndexOf(row);
            // IndexOf returns -1 for a row no longer in the list; both that and the last row are
            // ignored.
            if (i < 0 || i >= _colRows.Count - 1) return;
            _colRows.RemoveAt(i);
            _colRows.Insert(i + 1, row);
            RedrawColRowOrder();
        }

        private void RedrawColRowOrder()
        {
            // The existing row grids are re-added rather than rebuilt, so typed widths and
            // checkbox states survive a reorder.
            PanelColRows.Children.Clear();
            foreach (var r in _colRows) PanelColRows.Children.Add(r.Root);
            UpdateColRowButtons();
        }

        /// <summary>恢复默认顺序与默认宽度（只动当前对话框中这份，确定后才落地）。</summary>
        private void BtnResetColLayout_Click(object sender, RoutedEventArgs e)
        {
            // 恢复到当前单据的出厂默认顺序。
            var defOrder = DocPrintService.NormalizeOrder(
                DocPrintConfig.CreateFactoryDefault(_cfg.FileName).ColumnOrder);
            // Rows are ordered by their position in the factory-default order, and a key absent
            // there gets IndexOf -1 and sorts first. Widths are reset, but checkboxes are not.
            _colRows.Sort((a, b) => defOrder.IndexOf(a.Key).CompareTo(defOrder.IndexOf(b.Key)));
            foreach (var r in _colRows)
                r.TxtWidth.Text = r.DefaultStar.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            RedrawColRowOrder();
        }
        #endregion

        #region 解析小工具

        private static double ParseDouble(string s)
        {
            double v;
            // Blank input reads as 0. Parsing uses the invariant culture first, then the current
            // culture, and anything unparsable also gives 0.
            if (string.IsNullOrWhiteSpace(s)) return 0;
            if (double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            if (double.TryParse(s.Trim(), out v)) return v;
            return 0;
        }

        /// <summary>解析缩放百分比（允许带 %；空白为 100；非法或不在 50 ~ 100 之间返回 -1）。</summary>
        private static int ParseScalePercent(string s)
        {
            // Blank means 100. One trailing half- or full-width percent sign is stripped, so "85%"
            // gives 85 and "120" gives -1.
            if (string.IsNullOrWhiteSpace(s)) return 100;
            int v;
            if (!int.TryParse(s.Trim().TrimEnd('%', '％').Trim(), out v)) return -1;
            if (v < 50 || v > 100) return -1;
            return v;
        }
        #endregion
    }
}
