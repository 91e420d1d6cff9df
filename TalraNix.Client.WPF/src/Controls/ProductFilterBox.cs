/*
 * A product lookup box that searches as the user types. Each edit voids any earlier selection,
 * shows a "searching" hint in an overlay dropdown and restarts a 300 ms debounce timer, whose tick
 * runs the product query. Results are drawn as clickable rows, with columns, font size and row cap
 * taken from the search settings for DocKey. Clicking a row, pressing Enter on a lone result or
 * confirming the picker window all end in SelectProduct. A request counter drops replies overtaken
 * by newer input, and a suppress flag stops code-driven text writes from re-entering the edit
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品联动筛选框：键入关键词即实时检索，下拉列表即点选；由检索设置控制检索方式与显示字段。
    /// </summary>
    public class ProductFilterBox : UserControl
    {
        private TextBox _textBox;
        private Button _btnClear;
        private Button _btnPick;
        private StackPanel _listHost;
        private Border _dropdownBorder;
        private OverlayPopup _popup;
        private DispatcherTimer _debounce;
        /// <summary>
        /// Incremented at the start of every search. A reply is used only while the counter still
        /// equals the value captured when that search began, so slower, older replies are
        /// discarded.
        /// </summary>
        private int _requestSeq;
        /// <summary>
        /// Raised around code-driven writes to the text box so TextBox_TextChanged returns at once
        /// instead of clearing the selection or starting a search.
        /// </summary>
        private bool _suppressTextChanged;
        /// <summary>
        /// Total row width computed by the last successful search. OpenDropdown widens the list to
        /// at least this; it stays 0 until the first search.
        /// </summary>
        private double _listMinWidth;
        /// <summary>已联动选中的商品 id（0 = 未选）。</summary>
        public int SelectedProductId { get; private set; }

        /// <summary>当前框内容（已选商品时就是商品名）。</summary>
        public string KeywordText => _textBox?.Text?.Trim() ?? "";

        /// <summary>
        /// 输入框回车钩子：下拉中没有唯一可选项时触发；无监听时改为按当前内容重新检索。
        /// </summary>
        public event Action EnterPressed;

        /// <summary>
        /// 选中商品、清除或改动文字使已选商品失效时触发。
        /// </summary>
        public event Action SelectionChanged;

        /// <summary>
        /// 框内文字被用户改动时立即触发（在防抖检索之前）。
        /// </summary>
        public event Action KeywordChanged;

        /// <summary>检索设置的文档名（决定检索方式与字段说明）。</summary>
        public string DocKey { get; set; } = "";

        /// <summary>已联动选中的商品名。</summary>
        public string SelectedProductName { get; private set; } = "";

        public ProductFilterBox()
        {
            // BuildUi has to run before the timer handler is attached, because the tick reads
            // _textBox.
            BuildUi();
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The tick stops the timer first, so each pause in typing runs one search, using the
            // trimmed text at the moment the timer fires.
            _debounce.Tick += (s, e) => { _debounce.Stop(); SearchAsync(_textBox.Text.Trim()); };
        }

        public void ApplyTheme(bool isDark)
        {
        }

        #region UI 构建

        /// <summary>
        /// Builds a bordered three-column row: a stretching text box, then auto-sized "more" and
        /// clear buttons. The dropdown is a separate border hosted in an OverlayPopup anchored
        /// below that row. Colours come through resource references, so they follow changes to
        /// those resource keys.
        /// </summary>
        private void BuildUi()
        {
            var border = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
            border.SetResourceReference(Border.BackgroundProperty, "CardBg");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _textBox = new TextBox
            {
                FontSize = 13,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(8, 4, 0, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _textBox.SetResourceReference(Control.ForegroundProperty, "TextRegularBrush");
            _textBox.TextChanged += TextBox_TextChanged;
            _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            // Clicking into the box reopens the list only when rows from an earlier search remain
            // and the text is not blank.
            _textBox.MouseLeftButtonDown += (s, e) =>
            {
                if (_listHost.Children.Count > 0 && _textBox.Text.Trim().Length > 0) OpenDropdown();
            };
            // Closes the popup when the control is unloaded so it is not left open on screen.
            Unloaded += (s, e) => CloseDropdown();
            Grid.SetColumn(_textBox, 0);

            _btnPick = new Button
            {
                Content = "更多",
                Height = 18, FontSize = 11,
                Padding = new Thickness(4, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 2, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "打开商品选择窗口（列与检索方式遵循检索设置）"
            };
            _btnPick.SetResourceReference(Control.ForegroundProperty, "Accent");
            _btnPick.Click += BtnPick_Click;
            Grid.SetColumn(_btnPick, 1);

            // The clear button starts hidden. SelectProduct shows it; edits that void the
            // selection and Clear hide it again.
            _btnClear = new Button
            {
                Content = "×",
                Width = 18, Height = 18,
                FontSize = 12,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Foreground = ThemeManager.Brush("Danger"),
                Visibility = Visibility.Collapsed,
                ToolTip = "清除已选商品"
            };
            _btnClear.Click += (s, e) => Clear();
            Grid.SetColumn(_btnClear, 2);

            grid.Children.Add(_textBox);
            grid.Children.Add(_btnPick);
            grid.Children.Add(_btnClear);
            border.Child = grid;
            Content = border;

            // 下拉列表走覆盖浮层
            _dropdownBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                MaxHeight = 320,
                MinWidth = 280,
                Padding = new Thickness(0, 4, 0, 4)
            };
            _dropdownBorder.SetResourceReference(Border.BackgroundProperty, "CardBg");
            _dropdownBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            _dropdownBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                ShadowDepth = 2, BlurRadius = 10, Opacity = 0.2, Color = Colors.Black
            };
            // The scroller's 310 cap fits inside the border's 320 cap, leaving room for the
            // border's 4 + 4 padding and 1 + 1 thickness.
            var listScroll = new ScrollViewer { MaxHeight = 310, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _listHost = new StackPanel();
            listScroll.Content = _listHost;
            _dropdownBorder.Child = listScroll;

            _popup = new OverlayPopup
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                PlacementTarget = border,
                StaysOpen = false,
                Child = _dropdownBorder
            };
            // The popup is not placed in the grid, so adding it as a logical child is its only
            // link to this control's tree.
            AddLogicalChild(_popup);
        }

        private void OpenDropdown()
        {
            if (_dropdownBorder == null) return;
            // 取 ActualWidth 与列定义总宽 _listMinWidth 的大者，保证至少容下各显示列。
            _dropdownBorder.MinWidth = Math.Max(280, Math.Max(this.ActualWidth, _listMinWidth));
            _popup.IsOpen = true;
        }

        private void CloseDropdown()
        {
            if (_popup != null) _popup.IsOpen = false;
        }

        #endregion
        #region 输入 / 检索 / 选中

        /// <summary>
        /// KeywordChanged fires on every user edit, before the selection is cleared.
        /// SelectionChanged fires only when a product had been selected. Blank text cancels any
        /// pending search and empties the list instead of searching.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextChanged) return;
            KeywordChanged?.Invoke();
            // 用户改了文字 → 视为未选中
            if (SelectedProductId != 0)
            {
                SelectedProductId = 0;
                SelectedProductName = "";
                _btnClear.Visibility = Visibility.Collapsed;
                SelectionChanged?.Invoke();
            }
            if (_textBox.Text.Trim().Length == 0)
            {
                _debounce.Stop();
                CloseDropdown();
                _listHost.Children.Clear();
                return;
            }
            ShowHint("正在检索…");
            OpenDropdown();
            // Stop followed by Start restarts the full 300 ms countdown, so each keystroke
            // postpones the search.
            _debounce.Stop();
            _debounce.Start();
        }

        private void ShowHint(string text)
        {
            _listHost.Children.Clear();
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Margin = new Thickness(10, 8, 10, 8)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            _listHost.Children.Add(tb);
        }

        /// <summary>
        /// Runs as async void, so every failure has to be handled inside this method. The heat
        /// cache is awaited before the query only when the heat column is shown, because FieldText
        /// and BuildItem read that cache for rows whose own heat is zero.
        /// </summary>
        private async void SearchAsync(string keyword)
        {
            int seq = ++_requestSeq;
            var setting = SearchSettings.Get(DocKey);
            try
            {
                if (setting.DisplayFields != null && setting.DisplayFields.Contains("heat"))
                    await ProductHeatCache.EnsureAsync();
                // Asks for page 1 of the keyword matches, with the escaped keyword and a query
                // suffix built from DocKey's settings.
                string res = await ApiHelper.GetAsync("/api/products?keyword=" + Uri.EscapeDataString(keyword) + "&page=1&" + SearchSettings.QuerySuffix(DocKey));
                if (seq != _requestSeq) return; // 已被更新的输入取代

                var token = JToken.Parse(res);
                // Accepts either a bare JSON array or an object holding an array under "data". An
                // object without one yields an empty list and the "no match" hint.
                var json = token as JArray ?? (token["data"] as JArray ?? new JArray());
                _listHost.Children.Clear();

                var fields = setting.DisplayFields != null && setting.DisplayFields.Count > 0
                    ? setting.DisplayFields.ToList()
                    : SearchSettings.DefaultDisplayKeys.ToList();
                double fs = setting.DropdownFontSize > 0 ? setting.DropdownFontSize : 13;
                double scale = fs / 13.0;
                // Example at the default size 13 (scale 1) with only the name column: 12 +
                // round(300 × 1) + 6 = 318. Each column adds its scaled width plus 6.
                double totalW = 12; // 行两侧留白
                foreach (string fk in fields)
                    totalW += Math.Round((fields.Count == 1 && fk == "name" ? 300.0 : SearchSettings.ColumnWidth(fk)) * scale) + 6;
                _listMinWidth = totalW;
                int shown = 0;
                foreach (JObject p in json)
                {
                    // PageSize caps the rows shown, whatever the server returned. With a PageSize
                    // of 0 or less, no row is added and the "no match" hint appears.
                    if (shown >= setting.PageSize) break;
                    shown++;
                    _listHost.Children.Add(BuildItem(p, fields, fs, scale));
                }
                if (shown == 0) ShowHint("没有匹配的商品");
                OpenDropdown();
            }
            catch
            {
                // A failure from a request that has already been overtaken is ignored, so it
                // cannot overwrite newer results or hints.
                if (seq != _requestSeq) return;
                ShowHint("检索失败，请再输入一次");
                OpenDropdown();
            }
        }

        /// <summary>
        /// Turns one display key into cell text. Missing text fields become "", and missing numbers
        /// become 0. Prices use two decimals: 12 gives "12.00". Stock drops trailing zeros: 3.50
        /// gives "3.5" and 2 gives "2". Unknown keys give "".
        /// </summary>
        private static string FieldText(JObject p, string key)
        {
            switch (key)
            {
                case "name": return p.Value<string>("name") ?? "";
                case "spec": return p.Value<string>("spec") ?? "";
                case "productCode":
                {
                    var code = p.Value<string>("productCode") ?? "";
                    // An empty product code falls back to the id, so a row with no code and id 57
                    // shows "57".
                    return code.Length > 0 ? code : (p.Value<int?>("id") ?? 0).ToString();
                }
                case "barcode": return p.Value<string>("barcode") ?? "";
                // Prefers unitName and uses unit only when unitName is absent.
                case "unit": return p.Value<string>("unitName") ?? p.Value<string>("unit") ?? "";
                // Reads price, or retailPrice when price is absent.
                case "price": return (p.Value<double?>("price") ?? p.Value<double?>("retailPrice") ?? 0).ToString("F2");
                case "lastPurchasePrice": return (p.Value<double?>("lastPurchasePrice") ?? 0).ToString("F2");
                case "wholesalePrice": return (p.Value<double?>("wholesalePrice") ?? 0).ToString("F2");
                case "mnemonicCode": return p.Value<string>("mnemonicCode") ?? "";
                case "categoryName": return p.Value<string>("categoryName") ?? "";
                case "stock": return (p.Value<double?>("stock") ?? 0).ToString("0.##");
                case "heat":
                {
                    // Prefers the row's own heat and falls back to the local cache by id. A
                    // missing or non-positive id, or zero heat from both sources, shows a dash.
                    // Example: no heat in the row and 12 in the cache gives the level text
                    // followed by " 12".
                    int hid = p.Value<int?>("id") ?? 0;
                    if (hid <= 0) return "—";
                    int hr = p.Value<int?>("heat") ?? 0;
                    if (hr <= 0) hr = ProductHeatCache.RowsOf(hid);
                    if (hr <= 0) return "—";
                    return ProductHeatLevel.TextOf(ProductHeatLevel.LevelOf(hr)) + " " + hr;
                }
                default: return "";
            }
        }

        /// <summary>
        /// Builds one clickable row. Cell widths follow the same rule as the total in SearchAsync.
        /// Numeric columns are right-aligned, the name is bold in the primary colour, heat is
        /// coloured by its level and all other cells use the secondary colour.
        /// </summary>
        private UIElement BuildItem(JObject p, List<string> fields, double fontSize, double scale)
        {
            int id = p.Value<int?>("id") ?? 0;
            string name = p.Value<string>("name") ?? "";

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 5, 10, 5), Cursor = Cursors.Hand };
            bool first = true;
            foreach (string fk in fields)
            {
                double cw = (fields.Count == 1 && fk == "name" ? 300.0 : SearchSettings.ColumnWidth(fk));
                var cell = new TextBlock
                {
                    Text = FieldText(p, fk),
                    FontSize = fontSize,
                    Width = Math.Round(cw * scale),
                    Margin = new Thickness(first ? 0 : 6, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = SearchSettings.IsNumericColumn(fk) ? TextAlignment.Right : TextAlignment.Left
                };
                if (fk == "name")
                {
                    cell.FontWeight = FontWeights.SemiBold;
                    cell.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                }
                else if (fk == "heat")
                {
                    int hr = p.Value<int?>("heat") ?? 0;
                    if (hr <= 0) hr = ProductHeatCache.RowsOf(id);
                    cell.FontWeight = FontWeights.SemiBold;
                    cell.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ProductHeatLevel.HexOf(ProductHeatLevel.LevelOf(hr))));
                }
                else cell.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                row.Children.Add(cell);
                first = false;
            }
            // With an empty field list, the row falls back to a single plain name cell.
            if (first) row.Children.Add(new TextBlock { Text = name, FontSize = fontSize });

            // TextBox_PreviewKeyDown reads the RowTag on the row's border to select a lone result
            // with Enter.
            var host = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(4), Tag = new RowTag { Id = id, Name = name } };
            host.Child = row;
            host.MouseEnter += (s, e) => host.SetResourceReference(Border.BackgroundProperty, "SubtleBg");
            host.MouseLeave += (s, e) => host.Background = Brushes.Transparent;
            // Each row's handler captures its own id and name, so a click selects exactly that
            // product.
            host.MouseLeftButtonUp += (s, e) => SelectProduct(id, name);
            return host;
        }

        /// <summary>
        /// Closes the dropdown, then opens the picker window modally, owned by the host window and
        /// using the same DocKey. The selection changes only when the dialog returns true with a
        /// product chosen.
        /// </summary>
        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            CloseDropdown();
            var win = new ProductPickerWindow { DocKey = DocKey ?? "" };
            win.Owner = Window.GetWindow(this);
            if (win.ShowDialog() == true && win.SelectedProduct != null)
                SelectProduct(win.SelectedProduct.Id, win.SelectedProduct.Name ?? "");
        }

        /// <summary>
        /// The id and name are set before the text write. The suppress flag keeps that write from
        /// voiding the selection it belongs to. Clearing the rows stops a later click into the box
        /// from reopening stale results.
        /// </summary>
        private void SelectProduct(int id, string name)
        {
            SelectedProductId = id;
            SelectedProductName = name;
            _suppressTextChanged = true;
            _textBox.Text = name;
            // Puts the caret after the last character of the name.
            _textBox.CaretIndex = name.Length;
            _suppressTextChanged = false;
            _btnClear.Visibility = Visibility.Visible;
            CloseDropdown();
            _listHost.Children.Clear();
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Only Return is handled, and it is marked handled so the text box does not process it
        /// further.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // Hint rows are TextBlocks, not Borders carrying a RowTag, so a lone "searching" or
            // "no match" hint is never selected by Enter.
            if (_popup.IsOpen && _listHost.Children.Count == 1 && _listHost.Children[0] is Border b && b.Tag is RowTag tag)
            {
                SelectProduct(tag.Id, tag.Name);
                return;
            }
            // 交给外部回车钩子；没有监听时按当前内容重新检索。
            CloseDropdown();
            // With a subscriber attached, Enter runs only the external hook and no new search is
            // started.
            if (EnterPressed != null) EnterPressed();
            else if (_textBox.Text.Trim().Length > 0) SearchAsync(_textBox.Text.Trim());
        }

        #endregion
        /// <summary>清除已选商品与输入框内容。</summary>
        public void Clear()
        {
            // Mirrors SelectProduct's suppressed write, so KeywordChanged is not raised.
            // SelectionChanged fires even when nothing was selected.
            SelectedProductId = 0;
            SelectedProductName = "";
            _suppressTextChanged = true;
            _textBox.Text = "";
            _suppressTextChanged = false;
            _btnClear.Visibility = Visibility.Collapsed;
            CloseDropdown();
            _listHost.Children.Clear();
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Identifies the product behind a dropdown row, so Enter can select it without reparsing
        /// the search reply.
        /// </summary>
        private sealed class RowTag
        {
            public int Id;
            public string Name;
        }
    }
}
