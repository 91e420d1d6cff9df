/*
 * Builds the add/edit product form and opens it as an inline tab in the main window, replacing any
 * earlier one, rather than as a modal dialog. For an existing product it first refreshes status
 * and expiry fields from the server, then builds controls for five tabs (basic, other, expiry,
 * packages, pictures). It wires handlers that call the server for code previews, generated
 * barcodes, PLU codes and new units. On save it validates input, may create a unit, sends the
 * product with POST or PUT, and resends with a force flag after a duplicate-barcode warning. It
 * then writes extra barcodes, packages and pictures against the returned product id and reloads
 * the list. Several locals (closePage, packageSaveFunc, picPanel) are captured by handlers before
 * they are assigned, so they must be set before the page is shown and clicked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : System.Windows.Controls.UserControl
    {
        // ========== 编辑/添加商品页面 ==========
        private async void ShowEditDialog(ProductItem existing = null)
        {
            // 防止重入：极快双击或连点两下"商品管理"时，可能排队两次 ShowEditDialog，
            // 导致连续弹出两个编辑页面（同一 tabKey 重复打开）。这里在方法入口加重入标记，
            // 把重入调用直接丢弃。
            if (_editDialogBusy) return;
            // The flag is set before the first await and cleared in the finally at the end, so
            // early returns and exceptions also release it. It guards only the time spent building
            // the page. Once OpenCustomTab has run, a new call is accepted again and replaces the
            // open tab through CloseCustomTab.
            _editDialogBusy = true;
            try
            {
            bool isEdit = existing != null;
            // Window.GetWindow returns the window that hosts this control. If that window is not a
            // MainWindow, there is nowhere to open the tab, so the method warns and returns. The
            // finally block still clears the reentry flag.
            var mw = Window.GetWindow(this) as MainWindow;
            if (mw == null) { MessageBox.Show("无法打开商品编辑页，请重试", "提示"); return; }
            // Starts as null and is assigned only after the package tab is built near the end. The
            // save handler captures the variable, not its current value, so it sees the later
            // assignment when Save is clicked.
            Func<int, Task> packageSaveFunc = null;

            // 编辑时先查询完整字段（状态、有效期等）
            if (isEdit && existing != null)
            {
                try
                {
                    // Uses the list endpoint filtered by productId with a page size of 1. The loop
                    // below still checks the id, because the response is read as an array. Any
                    // failure (network, parse, missing data) is swallowed, and the form falls back
                    // to the values already on the passed-in item.
                    var detailJson = await ApiHelper.GetAsync($"/api/products?productId={existing.Id}&page=1&pageSize=1");
                    var detailResp = JObject.Parse(detailJson);
                    var detailList = detailResp["data"] as JArray;
                    if (detailList != null)
                    {
                        foreach (var pi in detailList)
                        {
                            if (pi.Value<int>("id") == existing.Id)
                            {
                                // Writes straight onto the caller's ProductItem, so the refreshed
                                // status and expiry values stay on that object even if the user
                                // cancels. Missing fields default to "active" and 0, which the
                                // expiry tab shows as management off with no out-mode chosen.
                                existing.Status = pi.Value<string>("status") ?? "active";
                                existing.ExpiryManage = pi.Value<int?>("expiryManage") ?? 0;
                                existing.ShelfLifeDays = pi.Value<int?>("shelfLifeDays") ?? 0;
                                existing.ExpiryOutMode = pi.Value<int?>("expiryOutMode") ?? 0;
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            // 内联页签（替换当前标签，不用弹窗）
            Action closePage = null;

            // ===== 表单控件 =====
            var inputStyle = CreateInputStyle();
            var comboStyle = CreateComboBoxStyle();
            // The TextChanged handler that regenerates the mnemonic is attached later. Setting
            // Text here therefore keeps the stored mnemonic for an existing product until the name
            // is actually edited.
            var txtName = new TextBox { Text = existing?.Name ?? "", Style = inputStyle };
            var txtMnemonic = new TextBox { Text = existing?.MnemonicCode ?? "", Style = inputStyle };
            var txtBarcode = new TextBox { Text = existing?.Barcode ?? "", Style = inputStyle };  // 商品编码已合并到条码

            // Items are added directly rather than bound. Key 1 is piece pricing and Key 2 is
            // weighed. Key is the selected value that the barcode logic and the save body compare
            // against as an int.
            var cmbPricingType = new ComboBox { Style = comboStyle };
            cmbPricingType.DisplayMemberPath = "Value"; cmbPricingType.SelectedValuePath = "Key";
            cmbPricingType.MaxDropDownHeight = 200;
            TextSearch.SetTextPath(cmbPricingType, "Value");
            cmbPricingType.Items.Add(new ComboItem { Key = 1, Value = "普通（计件）" });
            cmbPricingType.Items.Add(new ComboItem { Key = 2, Value = "称重（计重）" });
            cmbPricingType.DisplayMemberPath = "Value";
            cmbPricingType.SelectedValuePath = "Key";
            // A new product starts as piece pricing (1). If an existing PricingType is neither 1
            // nor 2, SelectedValue matches no item and nothing is selected. On save, the "as int?
            // ?? 1" fallback then sends 1.
            var pricingType = isEdit && existing != null ? existing.PricingType : 1;
            cmbPricingType.SelectedValue = pricingType;

            var cmbCategory = new ComboBox { Style = comboStyle };
            cmbCategory.DisplayMemberPath = "Value"; cmbCategory.SelectedValuePath = "Key";
            cmbCategory.MaxDropDownHeight = 300;  // 下拉显示更多项
            TextSearch.SetTextPath(cmbCategory, "Value");
            var catItems = new List<ComboItem>();
            // Key 0 is the "uncategorised" entry. It is a valid selection for display, but the
            // save handler rejects any category key of 0 or below, so the user must pick a real
            // category before saving.
            catItems.Add(new ComboItem { Key = 0, Value = "未分类" });
            BuildCategoryFlatList(catItems, 0, "");
            cmbCategory.ItemsSource = catItems;
            cmbCategory.DisplayMemberPath = "Value";
            cmbCategory.SelectedValuePath = "Key";
            // Selection is by Key. If an existing CategoryId is not in catItems, nothing is
            // selected here. The page.Loaded handler later falls back to index 0 in that case.
            if (isEdit && existing != null && existing.CategoryId > 0)
                cmbCategory.SelectedValue = existing.CategoryId;
            else
                cmbCategory.SelectedIndex = 0;
            MakeSearchable(cmbCategory, revertOnClose: true);

            // No SelectedValuePath is set, so the selection is the UnitItem object itself. Later
            // code reads SelectedItem as UnitItem to get the unit's Id and Name.
            var cmbUnit = new ComboBox { Style = comboStyle };
            cmbUnit.DisplayMemberPath = "Name";
            cmbUnit.MaxDropDownHeight = 200;  // 下拉框最大高度
            cmbUnit.MinWidth = 130;
            cmbUnit.ToolTip = "从下拉选择已有单位；新增单位请在右侧输入框填写后点\"新增\"按钮";
            TextSearch.SetTextPath(cmbUnit, "Name");
            // The combo is bound to the shared _units collection itself. Units added by the "新增"
            // button are appended to this same collection and then selected as objects from it.
            cmbUnit.ItemsSource = _units;
            if (isEdit && existing != null && existing.UnitId > 0)
            {
                // Matches by Id and stops at the first hit. An existing UnitId of 0, or one not
                // found in _units, leaves the combo unselected. Save then relies on whatever text
                // the user types.
                foreach (var u in _units) { if (u.Id == existing.UnitId) { cmbUnit.SelectedItem = u; break; } }
            }
            MakeSearchable(cmbUnit, revertOnClose: true);

            // Prices are shown with two decimals, for example 12.5 becomes "12.50", and a new
            // product shows "0.00". The save handler parses this text back with decimal.TryParse.
            var txtPrice = new TextBox { Text = isEdit && existing != null ? existing.Price.ToString("F2") : "0.00", Style = inputStyle };
            txtPrice.ToolTip = "如有多家门店，此处填写价格等同于选择所有门店做调价单";
            // 成本价 = 最近进价，编辑界面要显示出来（只读，采购自动更新）
            var txtCostPrice = new TextBox { Text = isEdit && existing != null ? existing.CostPrice.ToString("F2") : "0.00", Style = inputStyle, IsReadOnly = true };
            var txtMemberPrice1 = new TextBox { Text = isEdit && existing != null ? existing.MemberPrice1.ToString("F2") : "0.00", Style = inputStyle };
            var txtMemberPrice2 = new TextBox { Text = isEdit && existing != null ? existing.MemberPrice2.ToString("F2") : "0.00", Style = inputStyle };
            var txtMemberPrice3 = new TextBox { Text = isEdit && existing != null ? existing.MemberPrice3.ToString("F2") : "0.00", Style = inputStyle };
            var txtSpec = new TextBox { Text = isEdit && existing != null ? existing.Spec ?? "" : "", Style = inputStyle };
            var txtManufacturer = new TextBox { Text = isEdit && existing != null ? existing.Manufacturer ?? "" : "", Style = inputStyle };

            // 更多价格（PriceSlotList.Extra），非一级字段，折叠在"更多价格"里
            var extraPriceBoxes = new System.Collections.Generic.Dictionary<string, TextBox>();
            // Each extra price slot gets one box keyed by the slot's Key. A slot missing from
            // existing.ExtraPrices shows 0. The same Key is later used as the JSON field name in
            // the save body, so it acts as both the dictionary key and the request field.
            foreach (var s in PriceSlotList.Extra)
            {
                decimal v = 0;
                if (isEdit && existing != null && existing.ExtraPrices.ContainsKey(s.Key))
                    v = existing.ExtraPrices[s.Key];
                extraPriceBoxes[s.Key] = new TextBox { Text = v.ToString("F2"), Style = inputStyle };
            }

            var txtSort = new TextBox { Text = isEdit && existing != null ? existing.SortOrder.ToString() : "0", Style = inputStyle };

            var cmbBrand = new ComboBox { Style = comboStyle };
            cmbBrand.DisplayMemberPath = "Value"; cmbBrand.SelectedValuePath = "Key";
            cmbBrand.MaxDropDownHeight = 200;
            TextSearch.SetTextPath(cmbBrand, "Value");
            var brandItems = new List<ComboItem>();
            brandItems.Add(new ComboItem { Key = 0, Value = "无品牌" });
            // Brand ids come from SafeGetInt on each JObject, and the names come from "name". The
            // leading Key 0 "no brand" entry is what a new product, or one with BrandId 0, starts
            // on.
            if (_allBrands != null) foreach (JObject bo in _allBrands) brandItems.Add(new ComboItem { Key = ApiHelper.SafeGetInt(bo, "id"), Value = bo.Value<string>("name") });
            cmbBrand.ItemsSource = brandItems;
            cmbBrand.DisplayMemberPath = "Value"; cmbBrand.SelectedValuePath = "Key";
            if (isEdit && existing != null && existing.BrandId > 0) cmbBrand.SelectedValue = existing.BrandId;
            else cmbBrand.SelectedIndex = 0;
            MakeSearchable(cmbBrand, revertOnClose: true);

            var cmbSupplier = new ComboBox { Style = comboStyle };
            cmbSupplier.DisplayMemberPath = "Value"; cmbSupplier.SelectedValuePath = "Key";
            cmbSupplier.MaxDropDownHeight = 200;
            TextSearch.SetTextPath(cmbSupplier, "Value");
            var supplierItems = new List<ComboItem>();
            supplierItems.Add(new ComboItem { Key = 0, Value = "无供应商" });
            // Built like the brand list: entry 0 means no supplier, followed by one entry per item
            // in _allSuppliers. On save, SelectedValue is converted to int, and a null selection
            // sends 0.
            if (_allSuppliers != null) foreach (JObject sp in _allSuppliers) supplierItems.Add(new ComboItem { Key = ApiHelper.SafeGetInt(sp, "id"), Value = sp.Value<string>("name") });
            cmbSupplier.ItemsSource = supplierItems;
            cmbSupplier.DisplayMemberPath = "Value"; cmbSupplier.SelectedValuePath = "Key";
            if (isEdit && existing != null && existing.SupplierId > 0) cmbSupplier.SelectedValue = existing.SupplierId;
            else cmbSupplier.SelectedIndex = 0;
            MakeSearchable(cmbSupplier, revertOnClose: true);

            // Multi-line entry for additional barcodes, one per line. In edit mode it is filled
            // from the server later in this method, with the main barcode left out.
            var txtBarcodes = new TextBox { FontSize = 13, Padding = new System.Windows.Thickness(10, 8, 10, 8), AcceptsReturn = true, Height = 80, VerticalContentAlignment = System.Windows.VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            txtBarcodes.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "InputBorder");

            // 助记码随名称自动拼接，无需手动触发
            txtName.TextChanged += (s, ev) =>
            {
                // Runs on every name change and overwrites the mnemonic box. Any manual mnemonic
                // edit is lost as soon as the name changes again.
                txtMnemonic.Text = GenerateMnemonicCode(txtName.Text.Trim());
            };

            // 计价方式联动：称重 → 主条码只读并自动取 PLU 码；普通 → 可编辑
            Action setBarcodeReadOnly = () => {
                txtBarcode.IsReadOnly = true;
                txtBarcode.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("SubtleBg")));
                txtBarcode.ToolTip = "称重商品的主条码由系统按 PLU 规则生成，不能手改；如需自定义条码，请先把「计价方式」改为普通（计件）";
            };
            Action setBarcodeEditable = () => {
                txtBarcode.IsReadOnly = false;
                txtBarcode.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("InputBg")));
                txtBarcode.ToolTip = "商品主条码，可手动修改；也可点右侧「自」生成13位条码、「重」生成5位PLU码";
            };
            // Sets the initial lock state from the product's pricing type. The SelectionChanged
            // handler is attached after the initial selection was made, so opening a weighed
            // product does not request a new PLU code.
            if (pricingType == 2) setBarcodeReadOnly(); else setBarcodeEditable();
            // Holds only the PLU code fetched by the pricing-type handler below. The "重" button
            // writes its code straight into the box and does not set this variable.
            string autoWeighBarcode = null;   // 记住自动生成的 PLU，切换回 "普通" 时清掉
            cmbPricingType.SelectionChanged += async (s, ev) => {
                // A missing or non-int selection is treated as piece pricing (1).
                var newPt = cmbPricingType.SelectedValue as int? ?? 1;
                if (newPt == 2)
                {
                    // Only an empty barcode or a 5-character one (a previous PLU) is replaced. For
                    // example, "12345" is swapped for a new PLU, while a 13-digit barcode the user
                    // typed is kept when switching to weighed.
                    if (string.IsNullOrEmpty(txtBarcode.Text) || txtBarcode.Text.Length == 5)
                    {
                        try
                        {
                            var json = await ApiHelper.GetAsync("/api/weigh/next-barcode");
                            var result = JObject.Parse(json);
                            if (result.Value<bool>("success"))
                            {
                                autoWeighBarcode = result.Value<string>("barcode");
                                txtBarcode.Text = autoWeighBarcode;
                            }
                        }
                        catch { }
                    }
                    // The box is locked even when the PLU request failed or returned no success.
                    // In that case it keeps whatever text it had.
                    setBarcodeReadOnly();
                }
                else
                {
                    setBarcodeEditable();
                    // The barcode is cleared only if it still equals the code this handler
                    // generated. A PLU from the "重" button, or a user-typed value, survives the
                    // switch back to piece pricing.
                    if (!string.IsNullOrEmpty(autoWeighBarcode) && txtBarcode.Text == autoWeighBarcode)
                        txtBarcode.Text = "";
                    autoWeighBarcode = null;
                }
            };

            // Label, field, label, field layout with fixed 85-unit label columns. The same
            // four-column shape is repeated in the other-info, extra-price and expiry grids, so
            // AddFormFieldPair lines up the same way in each.
            var mainGrid = new Grid { Margin = new System.Windows.Thickness(24, 20, 24, 16) };
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int row = -1;
            // 商品编码右上角 + 条码右侧自/重按钮
            row = 0;
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var lblCode = CreateInlineLabel("商品编码", false);
            Grid.SetRow(lblCode, row); Grid.SetColumn(lblCode, 2);
            mainGrid.Children.Add(lblCode);
            // 商品编码为右上角只读文本（不是输入框）。
            // 新增模式：切换类别时动态查一次新编码用于预览。
            var codeText = new TextBlock {
                Text = isEdit && existing != null ? existing.CodeDisplay : "选择类别后自动生成",
                FontSize = 14,
                Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextPrimary"))),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = isEdit && existing != null ? existing.CodeDisplay : "选择类别后自动生成"
            };
            var codeBox = new Border {
                Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("CardBg"))),
                BorderBrush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("Border"))),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Height = 34,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 0, 5),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = codeText
            };
            Grid.SetRow(codeBox, row); Grid.SetColumn(codeBox, 3);
            mainGrid.Children.Add(codeBox);

            // 类别联动查码：新建模式下切换类别时，动态调一次 next-code 做预览
            cmbCategory.SelectionChanged += async (sCat, eCat) => {
                // Edit mode keeps the stored code display. The Loaded handler that re-selects the
                // category also raises this event, but the early return means no preview request
                // is sent in edit mode.
                if (isEdit) return;  // 编辑模式下不查（编辑用的是已有码）
                int preCatId = 0;
                // The selected Key is read through its string form. The "uncategorised" entry (Key
                // 0), or no selection, resets the preview to the placeholder text.
                if (cmbCategory.SelectedValue != null) int.TryParse(cmbCategory.SelectedValue.ToString(), out preCatId);
                if (preCatId <= 0) {
                    codeText.Text = "选择类别后自动生成";
                    codeText.ToolTip = "选择类别后自动生成";
                    return;
                }
                try {
                    // Preview only: the code shown here is not put into the save body. A failed or
                    // unsuccessful request leaves the previous preview text in place.
                    var json = await ApiHelper.GetAsync($"/api/products/next-code?categoryId={preCatId}");
                    var result = JObject.Parse(json);
                    if (result.Value<bool>("success")) {
                        var c = result.Value<string>("code") ?? "";
                        if (codeText != null) { codeText.Text = c; codeText.ToolTip = c; }
                    }
                } catch { }
            };

            row = 1;
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // 自编码输入框
            var txtSelfCode = new TextBox { Text = isEdit && existing != null ? existing.SelfCode ?? "" : "", Style = inputStyle, ToolTip = "备注用，无实际功能" };
            // Created here but placed on the other-info tab further down. Its checked state is
            // sent as "dayClear" on save.
            var chkDayClear = new System.Windows.Controls.CheckBox { Content = "日清商品", FontSize = 13,
                IsChecked = isEdit && existing != null ? existing.DayClear : false,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextPrimary"))) };
            var lblMainCode = CreateInlineLabel("主条码", false);
            Grid.SetRow(lblMainCode, row); Grid.SetColumn(lblMainCode, 0);
            mainGrid.Children.Add(lblMainCode);
            // 条码输入框右边快捷生成按钮："自"生成 13 位 ean13，"重"生成五位 PLU 码
            var barcodePanel = new DockPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, LastChildFill = true };
            var btnAutoBarcode = new Button { Content = "自", Width = 36, Height = 34, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Cursor = Cursors.Hand, BorderThickness = new Thickness(0), Margin = new Thickness(6,0,0,5),
                ToolTip = "对于没有条码的商品，如有必要，可点击生成以类别为前缀的13位 ean13码" };
            btnAutoBarcode.Template = CreateRoundBtnTemplateTheme(new CornerRadius(6), "Accent", "Accent");
            DockPanel.SetDock(btnAutoBarcode, System.Windows.Controls.Dock.Right);
            barcodePanel.Children.Add(btnAutoBarcode);
            var btnWeighBarcode = new Button { Content = "重", Width = 36, Height = 34, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Cursor = Cursors.Hand, BorderThickness = new Thickness(0), Margin = new Thickness(6,0,0,5),
                ToolTip = "如果此商品要使用条码称，请点击生成五位plu码" };
            btnWeighBarcode.Template = CreateRoundBtnTemplate(new CornerRadius(6), (Color)System.Windows.Media.ColorConverter.ConvertFromString("#14B8A6"), (Color)System.Windows.Media.ColorConverter.ConvertFromString("#0D9488"));
            DockPanel.SetDock(btnWeighBarcode, System.Windows.Controls.Dock.Right);
            // DockPanel lays out children in order, and the first Right-docked child takes the far
            // right edge. Inserting "重" at index 0 puts it rightmost. The barcode box is added
            // last and fills the remaining width because LastChildFill is true.
            barcodePanel.Children.Insert(0, btnWeighBarcode);  // 重置最右 → [barcode][自][重]
            txtBarcode.Margin = new Thickness(0, 0, 0, 5);
            txtBarcode.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            SetupInputControl(txtBarcode);
            barcodePanel.Children.Add(txtBarcode);
            Grid.SetRow(barcodePanel, row); Grid.SetColumn(barcodePanel, 1);
            mainGrid.Children.Add(barcodePanel);

            // 自动生成条码：按当前选中的类别生成 13 位 ean13 码
            btnAutoBarcode.Click += async (s2, e2) => {
                int catId = 0;
                // Generation needs a real category id. Key 0 or no selection stops here with a
                // warning and no request.
                if (cmbCategory.SelectedValue != null) int.TryParse(cmbCategory.SelectedValue.ToString(), out catId);
                if (catId <= 0) {
                    ModernMessageBox.Show("请先选择商品类别，再自动生成条码。", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this));
                    return;
                }
                try {
                    var json = await ApiHelper.GetAsync($"/api/products/auto-code?categoryId={catId}&field=barcode");
                    var result = JObject.Parse(json);
                    // Setting Text from code works even while the box is read-only for a weighed
                    // product. IsReadOnly blocks only typing, so this button can overwrite a PLU
                    // barcode.
                    if (result.Value<bool>("success")) txtBarcode.Text = result.Value<string>("code");
                    else ModernMessageBox.Show(result.Value<string>("error") ?? "生成失败", "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                } catch (Exception ex) { ModernMessageBox.Show("生成失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this)); }
            };

            // 生成PLU码：固定五位
            btnWeighBarcode.Click += async (s3, e3) => {
                try {
                    var json = await ApiHelper.GetAsync("/api/weigh/next-barcode");
                    var result = JObject.Parse(json);
                    // Unlike the pricing-type handler, this does not record the code in
                    // autoWeighBarcode. A PLU made here is therefore not cleared when switching
                    // back to piece pricing.
                    if (result.Value<bool>("success")) txtBarcode.Text = result.Value<string>("barcode");
                    else ModernMessageBox.Show(result.Value<string>("error") ?? "生成失败", "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                } catch (Exception ex) { ModernMessageBox.Show("生成失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this)); }
            };

            row = 2;
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // 商品名称 + 助记码 + 计价方式横向排列
            var lblName = CreateInlineLabel("商品名称", true);
            Grid.SetRow(lblName, row); Grid.SetColumn(lblName, 0);
            mainGrid.Children.Add(lblName);
            // Five columns: the name takes the remaining width, followed by auto-sized columns for
            // the mnemonic label, the mnemonic box (110 wide), the pricing label and the pricing
            // combo (130 wide). The panel spans main-grid columns 1 to 3.
            var namePanel = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            namePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            namePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            namePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            namePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            namePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            txtName.Margin = new Thickness(0, 0, 4, 5); txtName.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            SetupInputControl(txtName);
            namePanel.Children.Add(txtName); Grid.SetColumn(txtName, 0);
            var lblMnemonic = CreateInlineLabel("助记码", false);
            namePanel.Children.Add(lblMnemonic); Grid.SetColumn(lblMnemonic, 1);
            txtMnemonic.Width = 110; txtMnemonic.Margin = new Thickness(0, 0, 4, 5); txtMnemonic.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            SetupInputControl(txtMnemonic);
            namePanel.Children.Add(txtMnemonic); Grid.SetColumn(txtMnemonic, 2);
            var lblPricing = CreateInlineLabel("计价方式", true);
            namePanel.Children.Add(lblPricing); Grid.SetColumn(lblPricing, 3);
            cmbPricingType.Width = 130; cmbPricingType.Margin = new Thickness(0, 0, 0, 5); cmbPricingType.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            SetupInputControl(cmbPricingType);
            namePanel.Children.Add(cmbPricingType); Grid.SetColumn(cmbPricingType, 4);

            Grid.SetRow(namePanel, row); Grid.SetColumn(namePanel, 1); Grid.SetColumnSpan(namePanel, 3);
            mainGrid.Children.Add(namePanel);

            // 商品分类（第 0 行）+ 单位（第 1 行，单位右侧有输入框+新增按钮）
            row = 0;
            var lblCategory = CreateInlineLabel("商品分类", true);
            Grid.SetRow(lblCategory, row); Grid.SetColumn(lblCategory, 0);
            mainGrid.Children.Add(lblCategory);
            cmbCategory.VerticalAlignment = System.Windows.VerticalAlignment.Center; SetupInputControl(cmbCategory);
            cmbCategory.Margin = new Thickness(0, 0, 12, 5);
            Grid.SetRow(cmbCategory, row); Grid.SetColumn(cmbCategory, 1);
            mainGrid.Children.Add(cmbCategory);
            var lblUnit = CreateInlineLabel("单位", true);
            // The unit label is fixed to row 1, column 2, next to the main barcode in row 1. It
            // does not use the row variable, which is 0 at this point.
            Grid.SetRow(lblUnit, 1); Grid.SetColumn(lblUnit, 2);
            mainGrid.Children.Add(lblUnit);
            // 单位面板：左侧下拉 + 右侧输入框 + 新增按钮
            var unitPanel = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            unitPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            unitPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            unitPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(unitPanel, 1); Grid.SetColumn(unitPanel, 3);

            // These assignments replace the MinWidth of 130 and the tooltip set when the combo was
            // created; the later values are the ones in effect.
            cmbUnit.MinWidth = 90; cmbUnit.MinHeight = 34; cmbUnit.FontSize = 13;
            cmbUnit.Margin = new Thickness(0, 0, 6, 0);
            cmbUnit.VerticalAlignment = System.Windows.VerticalAlignment.Center; cmbUnit.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            cmbUnit.ToolTip = "选择已有单位，或在右侧输入新单位名称后点\"新增单位\"";
            unitPanel.Children.Add(cmbUnit); Grid.SetColumn(cmbUnit, 0);

            // 输入框（直接写新单位名称，点旁边的新增按钮新增单位并选中到左侧下拉框）
            var inputBg = ThemeManager.Hex("CardBg");
            var inputFg = ThemeManager.Hex("TextPrimary");
            var inputBorder = ThemeManager.Hex("Border");
            // 空提示叠在 TextBox 上面（用 Grid 包一层对齐区域）
            var txtNewUnit = new TextBox { MinWidth = 120, MinHeight = 34, FontSize = 13, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(6, 4, 6, 4),
                Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(inputBg)),
                Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(inputFg)),
                BorderBrush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(inputBorder))
            };
            txtNewUnit.BorderThickness = new Thickness(1);
            txtNewUnit.Margin = new Thickness(0, 0, 6, 0);
            txtNewUnit.ToolTip = "在此输入新单位名称后点右侧\"新增\"按钮";
            var unitWatermark = new TextBlock { Text = "输入新单位名", Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextSecondary"))), FontSize = 13, Margin = new Thickness(8, 0, 0, 0), IsHitTestVisible = false, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The watermark TextBlock sits in the same grid cell on top of the TextBox.
            // IsHitTestVisible is false, so clicks pass through it to the input.
            var wmGrid = new Grid { MinWidth = 120, MinHeight = 34 };
            wmGrid.Children.Add(txtNewUnit);
            wmGrid.Children.Add(unitWatermark);
            // 输入框获得焦点时隐藏水印
            txtNewUnit.GotFocus += (_, __2) => {
                unitWatermark.Visibility = Visibility.Collapsed;
                // 点击输入框时：下一帧（待 Click 事件完全结束后）全选已有文字 → 用户直接打字覆盖
                txtNewUnit.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() => {
                    if (txtNewUnit.Text.Length > 0) txtNewUnit.SelectAll();
                }));
            };
            // The watermark shows only when the box is empty. Clearing the text after a unit is
            // added raises TextChanged, which brings the watermark back.
            txtNewUnit.LostFocus += (_, __2) => { unitWatermark.Visibility = string.IsNullOrEmpty(txtNewUnit.Text) ? Visibility.Visible : Visibility.Collapsed; };
            txtNewUnit.TextChanged += (_, __2) => { unitWatermark.Visibility = string.IsNullOrEmpty(txtNewUnit.Text) ? Visibility.Visible : Visibility.Collapsed; };
            unitPanel.Children.Add(wmGrid); Grid.SetColumn(wmGrid, 1);

            // 新增按钮（绿色）
            var btnAddUnit = new Button { Content = "新增", MinWidth = 60, MinHeight = 34, FontSize = 12, Padding = new Thickness(8, 0, 8, 0),
                Foreground = Brushes.White, Cursor = Cursors.Hand, BorderThickness = new Thickness(0) };
            btnAddUnit.Template = CreateRoundBtnTemplate(new CornerRadius(6), (Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"), (Color)System.Windows.Media.ColorConverter.ConvertFromString("#059669"), 16);
            btnAddUnit.ToolTip = "将右侧输入框中的单位名称添加为单位，并自动选中到左侧下拉框";
            btnAddUnit.Click += async (s2, e2) => {
                string unitName = txtNewUnit.Text.Trim();
                if (string.IsNullOrEmpty(unitName)) { ModernMessageBox.Show("请先在右侧输入框填写单位名称，再点\"新增\"", "提示", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); return; }
                // The match ignores case, so typing "KG" when "kg" exists selects the existing
                // unit instead of creating a second one. No server call is made in that case.
                var exist = _units.FirstOrDefault(u => string.Equals(u.Name, unitName, StringComparison.OrdinalIgnoreCase));
                if (exist != null) {
                    cmbUnit.SelectedItem = exist;
                    cmbUnit.Text = exist.Name;
                    txtNewUnit.Text = "";
                    return;
                }
                try {
                    // On success the new unit is appended to _units with the returned id, or 0 if
                    // the response has none. Later duplicate checks, and the save handler's
                    // selection test, then see it. Failures leave the input text in place so the
                    // user can retry.
                    var json = await ApiHelper.PostAsync("/api/units", JsonConvert.SerializeObject(new { name = unitName }));
                    var result = JObject.Parse(json);
                    if (result.Value<bool>("success")) {
                        var newId = result.Value<int?>("id") ?? 0;
                        var newUnit = new UnitItem { Id = newId, Name = unitName };
                        _units.Add(newUnit);
                        cmbUnit.SelectedItem = newUnit;
                        cmbUnit.IsDropDownOpen = false;
                        cmbUnit.Focus();
                        txtNewUnit.Text = "";
                    } else {
                        ModernMessageBox.Show(result.Value<string>("error") ?? "添加失败", "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                    }
                } catch (Exception ex) {
                    ModernMessageBox.Show("添加失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                }
            };
            unitPanel.Children.Add(btnAddUnit); Grid.SetColumn(btnAddUnit, 2);

            mainGrid.Children.Add(unitPanel);

            // 行3：价格（"更多价格"单独折叠展示，见下方 extra Expander）
            row = 3; mainGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // Only the retail price sits on the basic tab. Member prices, the cost price and the
            // extra price slots are on the other-info tab.
            AddFormFieldFull(mainGrid, row, "零售价", false, txtPrice);

            // ===== 其它信息（使用列数独立的 Grid，避免影响主表单列宽）=====
            var otherGrid = new Grid { Margin = new System.Windows.Thickness(24, 20, 24, 16) };
            otherGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            otherGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            otherGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            otherGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 其它信息迁移过来的字段
            int r = -1;
            // 提示：显示的价格为默认门店价格
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // The tip colours depend on _isDarkMode at build time. The same pair is reused for the
            // tip box on the expiry tab.
            var priceTipBg = _isDarkMode ? "#334155" : "#FEF3C7";
            var priceTipFg = _isDarkMode ? "#CBD5E1" : "#92400E";
            var priceTipBorder = new System.Windows.Controls.Border { Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(priceTipBg)), CornerRadius = new CornerRadius(4), Padding = new System.Windows.Thickness(10,6,10,6), Margin = new Thickness(0,0,0,8) };
            priceTipBorder.Child = new TextBlock { Text = "显示的价格为默认门店价格，如直接修改价格，相当于对全部门店调价。", FontSize = 13, Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(priceTipFg)), TextWrapping = System.Windows.TextWrapping.Wrap };
            Grid.SetRow(priceTipBorder, r);
            Grid.SetColumnSpan(priceTipBorder, 4);
            otherGrid.Children.Add(priceTipBorder);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // An empty TextBlock fills the right-hand field slot wherever AddFormFieldPair needs a
            // second control but the row has only one field.
            AddFormFieldPair(otherGrid, r, "品牌", false, cmbBrand, "", false, new System.Windows.Controls.TextBlock());
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // The cost box is read-only. Its parsed value is still sent as "costPrice" on save.
            AddFormFieldPair(otherGrid, r, "供应商", false, cmbSupplier, "最近进价", false, txtCostPrice);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var hintFg = ThemeManager.Hex("TextSecondary");
            // Placed in column 3 of its own row, so the hint appears under the read-only cost
            // price box.
            var hint1 = new System.Windows.Controls.TextBlock { Text = "采购自动更新", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hintFg)), Margin = new System.Windows.Thickness(0, 0, 0, 4) };
            Grid.SetRow(hint1, r); Grid.SetColumn(hint1, 3);
            otherGrid.Children.Add(hint1);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            AddFormFieldPair(otherGrid, r, "规格", false, txtSpec, "生产厂家", false, txtManufacturer);
            // The hint text is built before the row counter moves on and is then shown as the
            // full-width "积分" field. It is display text only; nothing on save reads it.
            var hint2 = new System.Windows.Controls.TextBlock { Text = "得积分、用积分按商品、会员等级、门店记在积分矩阵里。新建时补上对应的行，初始是 0。", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hintFg)), Margin = new Thickness(0, 4, 0, 8) };
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            AddFormFieldFull(otherGrid, r, "积分", false, hint2);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            AddFormFieldPair(otherGrid, r, "会员价1", false, txtMemberPrice1, "会员价2", false, txtMemberPrice2);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            AddFormFieldPair(otherGrid, r, "会员价3", false, txtMemberPrice3, "排序", false, txtSort);

            // 非一级价格折叠成一个"更多价格"Expander
            var extraGrid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 4, 0, 4) };
            extraGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(85) });
            extraGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            extraGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(85) });
            extraGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int erow = -1;
            // Set when any extra price box holds a non-zero number, so the expander opens on its
            // own for products that already use an extra price.
            bool extraAnyNonZero = false;
            // 用 PriceSlotList.Extra 生成两两一对的行（复用 AddFormFieldPair，与基础价格区排版一致）
            var extraList = PriceSlotList.Extra;
            // Walks the slots two at a time, one grid row per pair. For example, 5 slots give rows
            // (0,1), (2,3) and (4 with a placeholder), that is 3 rows.
            for (int ei = 0; ei < extraList.Length; ei += 2)
            {
                erow++;
                extraGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                var s1 = extraList[ei];
                decimal v1;
                // Parses the text already formatted with F2, so "0.00" counts as zero and "12.50"
                // marks the section as in use. Text that cannot be parsed is treated as zero here.
                if (decimal.TryParse(extraPriceBoxes[s1.Key].Text, out v1) && v1 != 0) extraAnyNonZero = true;
                if (ei + 1 < extraList.Length)
                {
                    var s2 = extraList[ei + 1];
                    decimal v2;
                    if (decimal.TryParse(extraPriceBoxes[s2.Key].Text, out v2) && v2 != 0) extraAnyNonZero = true;
                    AddFormFieldPair(extraGrid, erow, s1.Name, false, extraPriceBoxes[s1.Key],
                                     s2.Name, false, extraPriceBoxes[s2.Key]);
                }
                else
                {
                    // 奇数个：最后一行只放一个控件，右侧用空 TextBlock 占位
                    AddFormFieldPair(extraGrid, erow, s1.Name, false, extraPriceBoxes[s1.Key],
                                     "", false, new System.Windows.Controls.TextBlock());
                }
            }
            // Starts expanded only when extraAnyNonZero was set. New products, and products with
            // all extra prices at zero, start collapsed.
            var extraExpander = new System.Windows.Controls.Expander {
                Header = "更多价格（批发价、配送价、配送价2/3、会员价4到14）",
                IsExpanded = extraAnyNonZero,
                Margin = new System.Windows.Thickness(0, 4, 0, 8),
                Content = extraGrid
            };
            r++;
            otherGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            System.Windows.Controls.Grid.SetRow(extraExpander, r);
            System.Windows.Controls.Grid.SetColumnSpan(extraExpander, 4);
            otherGrid.Children.Add(extraExpander);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // Label row for the multi-barcode box. The "每行一个条码" hint is placed separately in
            // column 3 of the next row.
            AddFormFieldFull(otherGrid, r, "一品多码", false, txtBarcodes);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var hintBar = new System.Windows.Controls.TextBlock { Text = "每行一个条码", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hintFg)), Margin = new Thickness(0, 0, 0, 4) };
            Grid.SetRow(hintBar, r); Grid.SetColumn(hintBar, 3);
            otherGrid.Children.Add(hintBar);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var cmbStatus = new System.Windows.Controls.ComboBox { Height = 36, FontSize = 14, FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei"),  Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextPrimary"))), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            // Index 0 is active and index 1 is disabled.
            cmbStatus.Items.Add("正常"); cmbStatus.Items.Add("停用");
            var statusVal = isEdit && existing != null ? existing.Status ?? "active" : "active";
            // Only the exact status "disabled" selects index 1. Any other stored value, such as
            // null or an unknown string, shows as active and is sent back as "active" on save.
            cmbStatus.SelectedIndex = statusVal == "disabled" ? 1 : 0;
            AddFormFieldPair(otherGrid, r, "商品状态", false, cmbStatus, "", false, new System.Windows.Controls.TextBlock());
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            AddFormFieldPair(otherGrid, r, "日清", false, chkDayClear, "", false, new System.Windows.Controls.TextBlock());
            // 日清商品提示文字
            var dayClearTip = new System.Windows.Controls.TextBlock { Text = "勾选后可在收银台「更多-日清」一键清零库存", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextSecondary"))), Margin = new Thickness(0,0,0,4) };
            Grid.SetRow(dayClearTip, r); Grid.SetColumn(dayClearTip, 3);
            otherGrid.Children.Add(dayClearTip);
            r++;
            otherGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            AddFormFieldPair(otherGrid, r, "自编码", false, txtSelfCode, "", false, new System.Windows.Controls.TextBlock());
            var selfCodeTip = new System.Windows.Controls.TextBlock { Text = "备注用，无实际功能", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextSecondary"))), Margin = new Thickness(0,0,0,4) };
            Grid.SetRow(selfCodeTip, r); Grid.SetColumn(selfCodeTip, 3);
            otherGrid.Children.Add(selfCodeTip);

            // ===== 有效期页签（独立 Grid）=====
            var expiryGrid = new Grid { Margin = new System.Windows.Thickness(24, 20, 24, 16) };
            expiryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            expiryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            expiryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            expiryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int er = -1;
            er++;
            expiryGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var expiryTipBorder = new System.Windows.Controls.Border { Background = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(priceTipBg)), CornerRadius = new CornerRadius(4), Padding = new System.Windows.Thickness(10,6,10,6), Margin = new Thickness(0,0,0,8) };
            expiryTipBorder.Child = new System.Windows.Controls.TextBlock { Text = "开启有效期管理后：采购入库必须录入有效期（生产日期、有效期填一个即按保质天数自动算另一个，两个字段都会保存）；出库方向单据按下面选定的方式处理效期。", FontSize = 13, Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(priceTipFg)), TextWrapping = System.Windows.TextWrapping.Wrap };
            Grid.SetRow(expiryTipBorder, er);
            Grid.SetColumnSpan(expiryTipBorder, 4);
            expiryGrid.Children.Add(expiryTipBorder);

            // Checked only when ExpiryManage equals 1. Since the initial state is set before the
            // Checked handlers are attached, the one explicit sync call below sets the enabled
            // state.
            var chkExpiryManage = new System.Windows.Controls.CheckBox { Content = "管理有效期（保质期）", FontSize = 14,
                IsChecked = isEdit && existing != null ? existing.ExpiryManage == 1 : false,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextPrimary"))) };
            // A shelf life of 0 shows as an empty box, so an empty box means "not set". Save
            // rejects an empty box only when expiry management is on.
            var txtShelfLifeDays = new TextBox { Text = (isEdit && existing != null && existing.ShelfLifeDays > 0) ? existing.ShelfLifeDays.ToString() : "", Style = inputStyle, Width = 110,
                ToolTip = "保质天数（天）；开启有效期管理后必填" };
            var elPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            elPanel.Children.Add(txtShelfLifeDays);
            elPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = " 天", FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextSecondary"))) });

            // All three radio buttons sit in the same StackPanel with no GroupName, and WPF groups
            // radio buttons by parent, so they are mutually exclusive. Out modes 1, 2 and 3 map to
            // these buttons in order; mode 0 leaves none checked.
            var rbExpManual = new System.Windows.Controls.RadioButton { Content = "出库时必须选择有效期（只有一个效期自动带出，多个必须选择）", FontSize = 13, Margin = new Thickness(0,2,0,2), IsChecked = isEdit && existing != null && existing.ExpiryOutMode == 1,
                Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextPrimary"))) };
            var rbExpOldest = new System.Windows.Controls.RadioButton { Content = "自动最老效期出库（无需选择，自动扣减最早到期的效期）", FontSize = 13, Margin = new Thickness(0,2,0,2), IsChecked = isEdit && existing != null && existing.ExpiryOutMode == 2,
                Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextPrimary"))) };
            var rbExpNone = new System.Windows.Controls.RadioButton { Content = "效期不扣减（只登记效期并提醒，人工核实后删除记录）", FontSize = 13, Margin = new Thickness(0,2,0,2), IsChecked = isEdit && existing != null && existing.ExpiryOutMode == 3,
                Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextPrimary"))) };

            er++;
            expiryGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            AddFormFieldPair(expiryGrid, er, "有效期管理", false, chkExpiryManage, "保质天数", false, elPanel);
            er++;
            expiryGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var expiryModePanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            expiryModePanel.Children.Add(rbExpManual);
            expiryModePanel.Children.Add(rbExpOldest);
            expiryModePanel.Children.Add(rbExpNone);
            AddFormFieldFull(expiryGrid, er, "出库效期方式", false, expiryModePanel);
            er++;
            expiryGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var expiryTip2 = new System.Windows.Controls.TextBlock { Text = "「效期不扣减」是独立的效期登记表：采购录入的效期只用于到期提醒，不参与库存扣减；快到期的记录人工核实后，在「库存-效期登记」删除，删除后系统不再提醒。", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeManager.Hex("TextSecondary"))), Margin = new System.Windows.Thickness(0, 2, 0, 4) };
            Grid.SetRow(expiryTip2, er); Grid.SetColumn(expiryTip2, 1); Grid.SetColumnSpan(expiryTip2, 3);
            expiryGrid.Children.Add(expiryTip2);

            // Turning management off disables the shelf-life box and the mode buttons but keeps
            // their values. The save handler then sends 0 for both fields while the checkbox is
            // off.
            System.Action syncExpiryEnabled = () => {
                bool on = chkExpiryManage.IsChecked.GetValueOrDefault();
                txtShelfLifeDays.IsEnabled = on;
                rbExpManual.IsEnabled = on;
                rbExpOldest.IsEnabled = on;
                rbExpNone.IsEnabled = on;
                // 开启时若一项都没选，默认选"出库时必须选择有效期"
                if (on && !rbExpManual.IsChecked.GetValueOrDefault() && !rbExpOldest.IsChecked.GetValueOrDefault() && !rbExpNone.IsChecked.GetValueOrDefault())
                    rbExpManual.IsChecked = true;
            };
            chkExpiryManage.Checked += (sExp, eExp) => syncExpiryEnabled();
            chkExpiryManage.Unchecked += (sExp, eExp) => syncExpiryEnabled();
            // Applies the enabled state once for the initial checkbox value. If management is on
            // but the stored mode is 0, this also checks the first mode button.
            syncExpiryEnabled();

            // ===== 图片页签 =====
            ProductPicturesPanel picPanel = null;

            // ===== 按钮行（取消 | 保存）=====
            var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(24, 16, 24, 16) };
            var btnCancel = new Button { Width = 100, Height = 38, FontSize = 14, Cursor = Cursors.Hand };
            // A hand-built template: a rounded Border with padding around a centred
            // ContentPresenter. The background is resolved from the theme hex once, when the
            // template is created.
            var cancelTpl = new System.Windows.Controls.ControlTemplate(typeof(Button));
            var cancelBdr = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border)); // Border
            cancelBdr.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
            var cancelBg = ThemeManager.Hex("InfoBg");
            var cancelFg = ThemeManager.Hex("TextPrimary");
            cancelBdr.SetValue(System.Windows.Controls.Border.BackgroundProperty, new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(cancelBg)));
            cancelBdr.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(16, 8, 16, 8));
                var cancelCp = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            cancelCp.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cancelCp.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            cancelBdr.AppendChild(cancelCp);
            cancelTpl.VisualTree = cancelBdr;
            btnCancel.Template = cancelTpl;
            btnCancel.Content = new TextBlock { Text = "取消", Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(cancelFg)), FontWeight = FontWeights.Normal };
            btnCancel.Click += (s, ev) => {
                // Asks for confirmation only when the picture panel reports unsaved changes. Field
                // edits on the other tabs are dropped without a prompt.
                if (picPanel != null && picPanel.IsDirty &&
                    MessageBox.Show("图片改动还没保存，确定放弃吗？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // closePage is assigned near the end of ShowEditDialog, before the page is opened,
                // so it is set by the time Cancel can be clicked.
                if (closePage != null) closePage();
            };
            var btnSave = new Button { Width = 100, Height = 38, FontSize = 14, Margin = new Thickness(0, 0, 12, 0), Cursor = Cursors.Hand };
            var saveTpl = new System.Windows.Controls.ControlTemplate(typeof(Button));
            var saveBdr = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border)); // Border
            saveBdr.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
            saveBdr.SetValue(System.Windows.Controls.Border.BackgroundProperty, new DynamicResourceExtension("Accent"));
            saveBdr.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(16, 8, 16, 8));
            var saveCp = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            saveCp.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            saveCp.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            saveBdr.AppendChild(saveCp);
            saveTpl.VisualTree = saveBdr;
            btnSave.Template = saveTpl;
            var btnSaveText = new TextBlock { Text = "保 存", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold };
            btnSave.Content = btnSaveText;
            // 保存按钮防重复点击
            bool savingGate = false;

            // The order is: validate, parse numbers, take the gate, auto-create the unit if
            // needed, build the body, check the store, send, handle a duplicate barcode, then run
            // the follow-up writes. Every exit after the gate is taken resets the gate, the button
            // and its caption by hand.
            btnSave.Click += async (s, ev) =>
            {
                string name = txtName.Text.Trim();
                if (string.IsNullOrEmpty(name)) { MessageBox.Show("请填写商品名称", "提示"); txtName.Focus(); return; }
                // An empty price passes and is later parsed as 0. Only non-empty text that fails
                // decimal.TryParse is rejected. Member prices, extra prices and the sort order are
                // not checked here; invalid text in them becomes 0.
                if (!string.IsNullOrWhiteSpace(txtPrice.Text) && !decimal.TryParse(txtPrice.Text, out decimal priceValid)) { MessageBox.Show("零售价格式不正确，请填写数字", "提示"); txtPrice.Focus(); return; }
                // 商品分类：必选（"未分类"的 Key 为 0，不允许保存）
                int catIdBeforeSave = cmbCategory.SelectedValue as int? ?? 0;
                if (catIdBeforeSave <= 0) { MessageBox.Show("请选择商品分类", "提示"); cmbCategory.Focus(); return; }
                // 单位：下拉框已选中 或 手动输入新单位都会被采纳（新单位保存前先自动新建）
                int? unitIdValid = (cmbUnit.SelectedItem as UnitItem)?.Id;
                string unitTextValid = (cmbUnit.Text ?? "").Trim();
                // Passes when either a unit with a non-zero Id is selected or the combo has typed
                // text. For example, no selection plus the typed text "盒" passes, and that unit is
                // created later in the handler.
                if ((unitIdValid == null || unitIdValid == 0) && string.IsNullOrEmpty(unitTextValid)) { MessageBox.Show("请选择或输入商品单位", "提示"); cmbUnit.Focus(); return; }

                // Maps the checked button to out mode 1, 2 or 3, and gives 0 when none is checked.
                int expiryModeForSave = rbExpManual.IsChecked.GetValueOrDefault() ? 1 :
                                        rbExpOldest.IsChecked.GetValueOrDefault() ? 2 :
                                        rbExpNone.IsChecked.GetValueOrDefault() ? 3 : 0;
                int expiryDaysForSave = 0;
                if (chkExpiryManage.IsChecked.GetValueOrDefault())
                {
                    // The shelf life must parse as an int greater than 0. For example, "30"
                    // passes, while "0", "-5" and "abc" stop the save with focus on the box.
                    if (!int.TryParse((txtShelfLifeDays.Text ?? "").Trim(), out expiryDaysForSave) || expiryDaysForSave <= 0)
                    { MessageBox.Show("已开启有效期管理，请填写保质天数（大于 0 的整数）", "提示"); txtShelfLifeDays.Focus(); return; }
                    if (expiryModeForSave == 0)
                    { MessageBox.Show("请选择出库效期方式（必须选择一项）", "提示"); return; }
                }

                decimal price = 0, costPrice = 0, memberPrice1 = 0, memberPrice2 = 0, memberPrice3 = 0;
                decimal.TryParse(txtPrice.Text, out price); decimal.TryParse(txtCostPrice.Text, out costPrice);
                decimal.TryParse(txtMemberPrice1.Text, out memberPrice1); decimal.TryParse(txtMemberPrice2.Text, out memberPrice2);
                decimal.TryParse(txtMemberPrice3.Text, out memberPrice3);
                int sortOrder = 0; int.TryParse(txtSort.Text, out sortOrder);

                // The gate is checked after validation, so validation messages never lock the
                // button. It is set before the first await, which makes a second click during the
                // request return here.
                if (savingGate) return;    // 重复点击直接忽略
                savingGate = true;
                btnSave.IsEnabled = false;  // 立即锁住按钮
                btnSaveText.Text = "保存中...";  // 按钮文字改为提示状态

                int selectedCatId = cmbCategory.SelectedValue as int? ?? 0;
                // 单位处理：优先用下拉框选中的；没选中时若手输的名字是新的，先自动创建
                int? unitId = (cmbUnit.SelectedItem as UnitItem)?.Id;
                string unitText = (cmbUnit.Text ?? "").Trim();
                // Empty when the selected unit's name equals the combo text (case ignored),
                // meaning nothing new to create. Otherwise the typed text is used. For example,
                // selected "箱" with text "箱" gives "", and text "盒" with no selection gives "盒".
                string autoCreateUnitName = (cmbUnit.SelectedItem is UnitItem picked && string.Equals(picked.Name, unitText, StringComparison.OrdinalIgnoreCase)) ? "" : unitText;
                if (!string.IsNullOrEmpty(autoCreateUnitName)) {
                    try {
                        // On success the new id replaces unitId and LoadUnits reloads the list.
                        // Any failure is swallowed and unitId keeps the selected unit's id, which
                        // may be null and is then sent as a JSON null.
                        var unitJson = await ApiHelper.PostAsync("/api/units", JsonConvert.SerializeObject(new { name = autoCreateUnitName }));
                        var unitResult = Newtonsoft.Json.Linq.JObject.Parse(unitJson);
                        if (unitResult.Value<bool>("success")) {
                            unitId = ApiHelper.SafeGetInt(unitResult, "id");
                            await LoadUnits();
                        }
                    } catch { }
                }
                var bodyObj = new Newtonsoft.Json.Linq.JObject();
                bodyObj["name"] = name;
                bodyObj["mnemonicCode"] = txtMnemonic.Text.Trim();
                bodyObj["barcode"] = txtBarcode.Text.Trim();
                bodyObj["categoryId"] = selectedCatId;
                // Convert.ToInt32 handles the boxed int Key. No selection sends 0, the same as the
                // "none" entry.
                bodyObj["brandId"] = cmbBrand.SelectedValue != null ? Convert.ToInt32(cmbBrand.SelectedValue) : 0;
                bodyObj["supplierId"] = cmbSupplier.SelectedValue != null ? Convert.ToInt32(cmbSupplier.SelectedValue) : 0;
                bodyObj["unitId"] = unitId;
                bodyObj["price"] = price; bodyObj["costPrice"] = costPrice;
                bodyObj["memberPrice1"] = memberPrice1; bodyObj["memberPrice2"] = memberPrice2; bodyObj["memberPrice3"] = memberPrice3;
                bodyObj["spec"] = txtSpec.Text.Trim(); bodyObj["manufacturer"] = txtManufacturer.Text.Trim();
                // 更多价格（PriceSlotList.Extra）
                foreach (var slot in PriceSlotList.Extra)
                {
                    decimal v = 0;
                    decimal.TryParse(extraPriceBoxes[slot.Key].Text, out v);
                    // Invalid or empty text in an extra price box is sent as 0 under the slot's
                    // Key.
                    bodyObj[slot.Key] = v;
                }
                bodyObj["sortOrder"] = sortOrder;
                // Falls back to piece pricing (1) when the combo has no int selection.
                bodyObj["pricingType"] = cmbPricingType.SelectedValue as int? ?? 1;
                bodyObj["selfCode"] = txtSelfCode.Text.Trim();
                bodyObj["dayClear"] = chkDayClear.IsChecked.GetValueOrDefault();
                bodyObj["expiryManage"] = chkExpiryManage.IsChecked.GetValueOrDefault();
                // The shelf life and out mode are zeroed whenever management is off, so values
                // still in the disabled controls are not sent.
                bodyObj["shelfLifeDays"] = chkExpiryManage.IsChecked.GetValueOrDefault() ? expiryDaysForSave : 0;
                bodyObj["expiryOutMode"] = chkExpiryManage.IsChecked.GetValueOrDefault() ? expiryModeForSave : 0;
                bodyObj["status"] = cmbStatus.SelectedIndex == 1 ? "disabled" : "active";

                // 保存商品价格需要有效的价格门店
                if (SelectedStoreId <= 0) { MessageBox.Show("请先选择价格门店再保存商品价格", "提示"); savingGate = false; btnSave.IsEnabled = true; btnSaveText.Text = "保 存"; return; }
                // The store check just above runs after the unit may already have been created on
                // the server. That early return restores the gate and the button itself, because
                // it skips the later reset paths.
                bodyObj["storeId"] = SelectedStoreId;

                try
                {
                    string respJson;
                    // Edit mode sends PUT to the product's id and add mode sends POST. Both use
                    // ProductSaveTimeoutMs and a compact JSON body.
                    if (isEdit)
                    {
                        respJson = await ApiHelper.PutAsync("/api/products/" + existing.Id, bodyObj.ToString(Newtonsoft.Json.Formatting.None), ProductSaveTimeoutMs);
                    }
                    else
                    {
                        respJson = await ApiHelper.PostAsync("/api/products", bodyObj.ToString(Newtonsoft.Json.Formatting.None), ProductSaveTimeoutMs);
                    }
                    var result = JObject.Parse(respJson);
                    // 条码重复：后端返回 barcode_dup_warn（不是 success），弹确认框让用户决定取消还是继续保存
                    if (!result.Value<bool>("success") && result.Value<string>("code") == "barcode_dup_warn")
                    {
                        // Yes resends the same body with "force": true and replaces result with
                        // the new response. No keeps the warning response, whose success is false,
                        // so the else branch below shows its "message".
                        var r0 = MessageBox.Show(result.Value<string>("message") ?? "条码已存在，是否仍要继续保存？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (r0 == MessageBoxResult.Yes)
                        {
                            bodyObj["force"] = true;
                            if (isEdit) {
                                            respJson = await ApiHelper.PutAsync("/api/products/" + existing.Id, bodyObj.ToString(Newtonsoft.Json.Formatting.None), ProductSaveTimeoutMs);
                            } else {
                                respJson = await ApiHelper.PostAsync("/api/products", bodyObj.ToString(Newtonsoft.Json.Formatting.None), ProductSaveTimeoutMs);
                            }
                            result = Newtonsoft.Json.Linq.JObject.Parse(respJson);
                                    }
                    }
                    if (result.Value<bool>("success"))
                    {
                        // A new product's id comes from the response's "id" via SafeGetInt. The
                        // barcode, package and picture steps below all use this id.
                        int productId = isEdit ? existing.Id : ApiHelper.SafeGetInt(result, "id");

                        // 一品多码（保存后再写）
                        var barcodesList = txtBarcodes.Text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(b => b.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
                        // Lines are split on both '\n' and '\r' with empty entries removed, so
                        // CRLF text gives no blank items. For example, "A\r\n\r\n B " becomes
                        // ["A","B"]. An emptied box sends no request at all.
                        if (barcodesList.Count > 0) {
                            var barcodeBody = new Newtonsoft.Json.Linq.JObject();
                            barcodeBody["barcodes"] = new Newtonsoft.Json.Linq.JArray(barcodesList.ToArray());
                            // A failure here is swallowed, and the product save still counts as
                            // successful.
                            try { await ApiHelper.PostAsync($"/api/products/{productId}/barcodes", barcodeBody.ToString(Newtonsoft.Json.Formatting.None)); }
                            catch { }
                        }

                        // 多包装：保存包装行（适用于编辑/新增两种情况）
                        if (packageSaveFunc != null)
                        {
                            // packageSaveFunc is whatever the package panel's Tag held as a
                            // Func<int, Task>. If it was something else, this step is skipped.
                            // Exceptions are swallowed.
                            try { await packageSaveFunc(productId); } catch { }
                        }
                        // 图片：新增时把新商品 Id 交给图片面板；编辑时有改动才保存
                        if (picPanel != null)
                        {
                            // A new product has no pictures stored yet, so the panel is only
                            // pointed at the new id and name. In edit mode, unsaved picture
                            // changes are saved now.
                            if (!isEdit)
                                picPanel.SetProduct(productId, name);
                            else if (picPanel.IsDirty)
                            {
                                // If the picture save fails, the page stays open with the button
                                // re-enabled. The product itself is already stored, so a retry
                                // sends it again with PUT in edit mode.
                                if (!await picPanel.SaveAsync())
                                {
                                    MessageBox.Show("商品已保存，但图片保存失败，请切到「图片」标签页检查后重试。", "提示");
                                    savingGate = false; btnSave.IsEnabled = true; btnSaveText.Text = "保 存";
                                    return;
                                }
                            }
                        }

                        // 保存后记住要自动选中的商品ID，并标记返回列表时不再重新加载
                        _pendingSelectProductId = productId;
                        // Along with the pending selection id set just above, this tells the list
                        // code to select the saved product and not reload it again when the tab
                        // closes. The reload on the next line keeps the current category and brand
                        // filters.
                        _skipReloadOnReturn = true;
                        await LoadProducts(_selectedCategoryId, _selectedBrandId, null, false);
                        savingGate = false;
                        btnSave.IsEnabled = true;
                        btnSaveText.Text = "保 存";
                        var warning = result.Value<string>("warning");
                        // The server may return a "warning" with a successful save. It is shown
                        // before the tab closes.
                        if (!string.IsNullOrEmpty(warning)) MessageBox.Show(warning, "提示");
                        if (closePage != null) closePage();
                    }
                    else
                    {
                        // Any non-success response, including a declined duplicate-barcode
                        // warning, shows the server's "message" and leaves the page open for
                        // editing.
                        MessageBox.Show(result.Value<string>("message") ?? "保存失败", "提示");
                        savingGate = false; btnSave.IsEnabled = true; btnSaveText.Text = "保 存";
                    }
                }
                catch (Exception ex)
                {
                    // The full exception is appended, with a timestamp, to
                    // data/product_save_error.log under the application base directory. If the
                    // write itself throws, for example because the data directory does not exist,
                    // that error is swallowed so the message box still appears.
                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "product_save_error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n"); } catch { }
                    MessageBox.Show(BuildProductSaveErrorText(ex), "错误");
                    savingGate = false; btnSave.IsEnabled = true; btnSaveText.Text = "保 存";
                }
            };

            // Save is added before Cancel, so in this right-aligned row Save sits to the left of
            // Cancel, with its 12-unit right margin as the gap.
            btnRow.Children.Add(btnSave);
            btnRow.Children.Add(btnCancel);

            // ===== 初始化一品多码（编辑模式，排除主条码）=====
            if (isEdit && existing != null)
            {
                try {
                    // Runs before the page is shown, so the tab appears only after this request
                    // finishes. Entries equal to the main barcode are left out so they are not
                    // listed twice. Items are joined with CRLF, matching the split used on save.
                    var barcodesJson = await ApiHelper.GetAsync($"/api/products/{existing.Id}/barcodes");
                    var bcodesResp = JObject.Parse(barcodesJson);
                    var bcodes = bcodesResp["data"] as JArray ?? new JArray();
                    string mainBc = existing.Barcode ?? "";
                    txtBarcodes.Text = string.Join("\r\n",
                        bcodes.Where(b => b.Value<string>("barcode") != mainBc)
                              .Select(b => b.Value<string>("barcode")));
                } catch { /* 静默失败，编辑不了一品多码也没关系 */ }
            }

            // ===== 壳子（TabControl + 按钮行）=====
            var page = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Margin = new Thickness(10) };
            page.SetResourceReference(Border.BackgroundProperty, "CardBg");
            page.SetResourceReference(Border.BorderBrushProperty, "InputBorder");

            // Row 0 takes the remaining height for the scrolling tab content, and row 1 keeps the
            // button row at the bottom.
            var outerGrid = new Grid();
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 滚动区占满
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto }); // 按钮行固定在底部


            // TabControl
            var tabControl = new System.Windows.Controls.TabControl {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            };
            var tcStyle = new System.Windows.Style(typeof(System.Windows.Controls.TabControl));
                // Tab control and tab item templates come from the class's template builders. The
                // tab item style also sets the font and padding, and follows the TextSecondary
                // resource.
                tcStyle.Setters.Add(new Setter(Control.TemplateProperty, CreateTabControlTemplate()));
                tabControl.Style = tcStyle;
            var tiStyle = new System.Windows.Style(typeof(TabItem));
                tiStyle.Setters.Add(new Setter(Control.TemplateProperty, CreateTabItemTemplate()));
                tiStyle.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
                tiStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
                tiStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 8, 16, 8)));
                tiStyle.Setters.Add(new Setter(Control.ForegroundProperty, new System.Windows.DynamicResourceExtension("TextSecondary")));
            // ===== 基本信息页签 =====
            var tabBasic = new TabItem { Header = "基本信息", Style = tiStyle, IsSelected = true };
            // Each form grid is wrapped in its own ScrollViewer, so long tabs scroll while the
            // button row stays fixed.
            var basicScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = mainGrid };
            tabBasic.Content = basicScroll;
            tabControl.Items.Add(tabBasic);
            var tabOther = new TabItem { Header = "其它信息", Style = tiStyle };
            var otherScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = otherGrid };
            tabOther.Content = otherScroll;
            tabControl.Items.Add(tabOther);

            // 有效期页签
            var tabExpiry = new TabItem { Header = "有效期", Style = tiStyle };
            tabExpiry.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = expiryGrid };
            tabControl.Items.Add(tabExpiry);

            if (isEdit && existing != null)
            {
                // Edit mode passes the existing product to the package panel, and add mode passes
                // null. In both cases, the panel's Tag supplies the save callback that is run with
                // the product id after a successful save.
                var tabPkg = new TabItem { Header = "多包装", Style = tiStyle };
                var pkgPanel = CreatePackagePanel(existing, Window.GetWindow(this));
                tabPkg.Content = pkgPanel;
                tabControl.Items.Add(tabPkg);
                packageSaveFunc = pkgPanel.Tag as Func<int, Task>;
            }
            else
            {
                var tabPkg = new TabItem { Header = "多包装", Style = tiStyle };
                var pkgPanel = CreatePackagePanel(null, Window.GetWindow(this));
                tabPkg.Content = pkgPanel;
                tabControl.Items.Add(tabPkg);
                packageSaveFunc = pkgPanel.Tag as Func<int, Task>;
            }
            // 图片子页签
            var tabPicture = new TabItem { Header = "图片", Style = tiStyle };
            // A new product gets id 0 and an empty name. After a successful save, the save handler
            // calls SetProduct again with the real id.
            picPanel = new ProductPicturesPanel();
            picPanel.SetProduct(isEdit && existing != null ? existing.Id : 0, isEdit && existing != null ? existing.Name : "");
            tabPicture.Content = picPanel;
            tabControl.Items.Add(tabPicture);


            Grid.SetRow(tabControl, 0);
            outerGrid.Children.Add(tabControl);
            Grid.SetRow(btnRow, 1);
            outerGrid.Children.Add(btnRow);

            page.Child = outerGrid;

            // 编辑模式：加载完成后重新选中所属类别/单位/品牌/供应商
            if (isEdit && existing != null)
            {
                // The ids are copied into locals when the page is built, so the Loaded handler
                // re-applies the values the product had when the page opened.
                int echoCatId = existing.CategoryId;
                int echoUnitId = existing.UnitId;
                int echoBrandId = existing.BrandId;
                int echoSupplierId = existing.SupplierId;
                page.Loaded += (sLoaded, eLoaded) => {
                    if (echoCatId > 0) {
                        int catIdx = catItems.FindIndex(c => c.Key == echoCatId);
                        // Setting the index to -1 first forces a real selection change even when
                        // the target index is already current. A category not found in the list
                        // falls back to index 0.
                        cmbCategory.SelectedIndex = -1;
                        cmbCategory.SelectedIndex = catIdx >= 0 ? catIdx : 0;
                    }
                    if (echoUnitId > 0) {
                        for (int _ui = 0; _ui < _units.Count; _ui++) {
                            // Same reset-then-set pattern for the unit, matched by position in
                            // _units. An id that is not found leaves the current selection
                            // unchanged.
                            if (_units[_ui].Id == echoUnitId) { cmbUnit.SelectedIndex = -1; cmbUnit.SelectedIndex = _ui; break; }
                        }
                    }
                    if (echoBrandId > 0) {
                        // Brand and supplier are only re-selected when their id is in the list. An
                        // unknown id keeps whatever the constructor-time selection produced.
                        int bi = brandItems.FindIndex(b => b.Key == echoBrandId);
                        if (bi >= 0) { cmbBrand.SelectedIndex = -1; cmbBrand.SelectedIndex = bi; }
                    }
                    if (echoSupplierId > 0) {
                        int si = supplierItems.FindIndex(sp => sp.Key == echoSupplierId);
                        if (si >= 0) { cmbSupplier.SelectedIndex = -1; cmbSupplier.SelectedIndex = si; }
                    }
                };
            }

            // 打开新页签
            string tabKey = "product_edit_page";
            // The title shows the product name after a colon in edit mode when one exists. Add
            // mode uses a fixed title.
            string tabTitle = isEdit ? "编辑商品" + (existing != null && !string.IsNullOrEmpty(existing.Name)
                ? "：" + existing.Name : "") : "添加商品";
            closePage = () => mw.CloseCustomTab(tabKey);
            // Because every edit page uses the same tab key, closing it first ensures only one
            // product edit page is open. An earlier edit page is dropped without any
            // unsaved-changes prompt.
            mw.CloseCustomTab(tabKey);
            // The page built above becomes the tab's content under the shared key and the computed
            // title.
            mw.OpenCustomTab(tabKey, tabTitle, page, "archive");

            } finally { _editDialogBusy = false; }
        }
    }
}
