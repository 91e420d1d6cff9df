/*
 * Drives the product grid's column picker, the filter buttons and CSV export. `_columnItems` is
 * the shared state: its list order is the display order, and each item's `OriginalIndex` points
 * into `ProductGrid.Columns`. The picker is built lazily on first open. Every checkbox toggle or
 * up/down move goes through `ApplyColumnVisibilityAndOrder`, which pushes visibility, order and
 * width to the grid and then saves the list as indented JSON. Filter actions reset paging and
 * reload products, while export fetches all matching products from the API and writes them to a
 * user-chosen CSV file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : UserControl
    {
        /// <summary>列配置弹窗的列数据</summary>
        private class ColumnItem
        {
            /// <summary>
            /// Position of this column in ProductGrid.Columns, which stays fixed while the item
            /// moves around inside _columnItems.
            /// </summary>
            public int OriginalIndex { get; set; }
            public string Header { get; set; }
            public bool IsVisible { get; set; }
            public bool IsStar { get; set; }
            /// <summary>
            /// StarValue applies only when IsStar is set; otherwise Width holds the fixed pixel
            /// width, and a Width of 0 means no width is restored.
            /// </summary>
            public double StarValue { get; set; }
            public double Width { get; set; }
            public override string ToString() => Header;
        }

        /// <summary>持久化列配置</summary>
        private class SavedColumnConfig
        {
            /// <summary>
            /// SaveColumnConfig always writes 5 here.
            /// </summary>
            public int Version { get; set; }
            public List<SavedColumnItem> Columns { get; set; }
        }

        /// <summary>
        /// Holds no column index, so in the file a column is identified only by its Header and its
        /// place in the list.
        /// </summary>
        private class SavedColumnItem
        {
            public string Header { get; set; }
            public bool IsVisible { get; set; }
            public bool IsStar { get; set; }
            public double StarValue { get; set; }
            public double Width { get; set; }
        }

        /// <summary>保存当前列配置到文件</summary>
        private void SaveColumnConfig()
        {
            // Any failure, such as an unwritable path or a serialization error, is swallowed so
            // saving never interrupts the UI.
            try
            {
                // 写回最新宽度到 _columnItems（用户可能拖拽过列宽）
                foreach (var ci in _columnItems)
                {
                    // Items whose index is past the grid's column count are skipped and keep their
                    // stored sizing.
                    if (ci.OriginalIndex < ProductGrid.Columns.Count)
                    {
                        var col = ProductGrid.Columns[ci.OriginalIndex];
                        if (col.Width.IsStar)
                        {
                            ci.IsStar = true;
                            // A star width of 0 is stored as 1.0, so a 0* column comes back as 1*.
                            ci.StarValue = col.Width.Value > 0 ? col.Width.Value : 1.0;
                            // Width is zeroed for star columns so the restore step never treats
                            // them as fixed-width.
                            ci.Width = 0;
                        }
                        else
                        {
                            ci.IsStar = false;
                            ci.Width = col.Width.Value;
                        }
                    }
                }

                // Columns are written in _columnItems order, so the file records display order as
                // well as visibility.
                var config = new SavedColumnConfig
                {
                    Version = 5,
                    Columns = _columnItems.Select(c => new SavedColumnItem
                    {
                        Header = c.Header,
                        IsVisible = c.IsVisible,
                        IsStar = c.IsStar,
                        StarValue = c.StarValue,
                        Width = c.Width
                    }).ToList()
                };
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);
                // Overwrites any existing file at ColumnConfigPath.
                File.WriteAllText(ColumnConfigPath, json);
            }
            catch { /* 保存失败不影响正常使用 */ }
        }

        /// <summary>刷新列配置弹窗列表</summary>
        private void RefreshColumnPickerList()
        {
            // The list is rebuilt from scratch on each call, which also clears the current
            // selection.
            ColumnPickerList.Items.Clear();
            foreach (var item in _columnItems)
            {
                // 每项是一个 DockPanel：左侧 CheckBox + 标题文本
                var panel = new DockPanel { Tag = item, Margin = new Thickness(0, 1, 0, 1) };
                // IsChecked is set in the initializer before the handlers are attached, so
                // building the list does not fire ColumnCheckBox_Changed.
                var cb = new CheckBox
                {
                    IsChecked = item.IsVisible,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = item
                };
                // Both events share one handler, which reads the new state from IsChecked.
                cb.Checked += ColumnCheckBox_Changed;
                cb.Unchecked += ColumnCheckBox_Changed;
                var tb = new TextBlock
                {
                    Text = item.Header,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 0),
                    FontSize = 12
                };
                panel.Children.Add(cb);
                panel.Children.Add(tb);

                // One entry is added per item in the same order, so ColumnPickerList.SelectedIndex
                // equals the item's index in _columnItems.
                ColumnPickerList.Items.Add(panel);
            }
        }

        /// <summary>列配置弹窗的勾选框改变事件 — 实时切换显隐</summary>
        private void ColumnCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            var item = cb?.Tag as ColumnItem;
            if (item == null) return;
            // A null IsChecked (indeterminate) counts as hidden.
            item.IsVisible = cb.IsChecked == true;
            ApplyColumnVisibilityAndOrder();
        }

        /// <summary>根据 _columnItems 实时设置列的可见性和显示顺序</summary>
        private void ApplyColumnVisibilityAndOrder()
        {
            // 设置每列的可见性和 DisplayIndex
            // 可见列按 _columnItems 顺序排在前面（0..visibleCount-1），隐藏列排后面
            for (int i = 0; i < _columnItems.Count; i++)
            {
                var ci = _columnItems[i];
                var col = ProductGrid.Columns[ci.OriginalIndex];
                col.Visibility = ci.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                // This first pass lays out every column, hidden ones included, in list order.
                col.DisplayIndex = i;
                // 恢复列宽
                if (ci.IsStar)
                {
                    // Star columns get their saved weight back, falling back to 1* when the weight
                    // is 0 or negative.
                    col.Width = new DataGridLength(ci.StarValue > 0 ? ci.StarValue : 1.0, DataGridLengthUnitType.Star);
                }
                else if (ci.Width > 0)
                {
                    // A fixed width of 0 leaves the column's current width untouched.
                    col.Width = new DataGridLength(ci.Width);
                }
            }

            // 将隐藏列移动到末尾（在可见列之后）
            int visibleCount = _columnItems.Count(c => c.IsVisible);
            for (int i = 0; i < _columnItems.Count; i++)
            {
                var ci = _columnItems[i];
                if (!ci.IsVisible)
                {
                    var col = ProductGrid.Columns[ci.OriginalIndex];
                    col.DisplayIndex = visibleCount;
                    visibleCount++;
                }
            }

            // Every toggle and reorder is saved immediately.
            SaveColumnConfig();
        }

        /// <summary>显示/隐藏列配置下拉弹窗</summary>
        private void BtnColumnPicker_Click(object sender, RoutedEventArgs e)
        {
            // The picker data is created the first time the button is pressed.
            if (_columnItems == null) InitColumnPicker();
            ColumnPickerPopup.IsOpen = !ColumnPickerPopup.IsOpen;
        }

        /// <summary>上移选中列（↑箭头）</summary>
        private void BtnColUp_Click(object sender, RoutedEventArgs e)
        {
            int idx = ColumnPickerList.SelectedIndex;
            // Returns when the top row is selected (0) or nothing is selected (-1).
            if (idx <= 0) return;

            var tmp = _columnItems[idx];
            _columnItems[idx] = _columnItems[idx - 1];
            _columnItems[idx - 1] = tmp;

            // The rebuild drops the selection, so it is restored on the moved row, which allows
            // repeated clicks to keep moving it.
            RefreshColumnPickerList();
            ColumnPickerList.SelectedIndex = idx - 1;

            ApplyColumnVisibilityAndOrder();
        }

        /// <summary>下移选中列（↓箭头）</summary>
        private void BtnColDown_Click(object sender, RoutedEventArgs e)
        {
            int idx = ColumnPickerList.SelectedIndex;
            // Returns when nothing is selected or the last row is selected, because neither can
            // move down.
            if (idx < 0 || idx >= _columnItems.Count - 1) return;

            var tmp = _columnItems[idx];
            _columnItems[idx] = _columnItems[idx + 1];
            _columnItems[idx + 1] = tmp;

            RefreshColumnPickerList();
            ColumnPickerList.SelectedIndex = idx + 1;

            ApplyColumnVisibilityAndOrder();
        }

        /// <summary>按表头名查找 DataGrid 列</summary>
        private DataGridColumn FindColumnByHeader(string header)
        {
            foreach (var col in ProductGrid.Columns)
                if (col.Header?.ToString() == header) return col;
            return null;
        }

        #region 筛选逻辑

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            // Starts again from page 1, keeping the currently selected category.
            _page = 1;
            LoadProducts(_selectedCategoryId);
        }

        private void BtnResetFilter_Click(object sender, RoutedEventArgs e)
        {
            // Each filter combo goes back to its first entry, and the text filters are emptied.
            PfbProduct.Clear(); FilterCategory.SelectedIndex = 0; FilterBrand.SelectedIndex = 0;
            FilterSupplier.SelectedIndex = 0; FilterMultiBarcode.SelectedIndex = 0;
            FilterPriceFrom.Text = ""; FilterPriceTo.Text = "";
            _page = 1;
            // Unlike the filter button, this reloads without passing _selectedCategoryId.
            LoadProducts();
        }

        /// <summary>递归收集某分类 ID 的所有子孙分类 ID</summary>
        private void CollectSubCategoryIds(int parentId, HashSet<int> ids)
        {
            foreach (var c in _allCategories)
            {
                if (ApiHelper.SafeGetInt(c, "parentId") == parentId)
                {
                    int cid = ApiHelper.SafeGetInt(c, "id");
                    // HashSet.Add returns false for an ID that has already been collected, so that
                    // branch is not walked again; this also stops the recursion if parentId links
                    // form a loop.
                    if (ids.Add(cid)) CollectSubCategoryIds(cid, ids);
                }
            }
        }

        /// <summary>
        /// Same effect as BtnFilter_Click, for callers outside a click handler.
        /// </summary>
        private void ApplyFilters()
        {
            _page = 1;
            LoadProducts(_selectedCategoryId);
        }
        private async void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var exportUrl = "/api/products";
                // Uses the same query builder as the list view, with includeStatus set, so the
                // export follows the current filters.
                var exportParams = BuildProductQueryParams(includeStatus: true);
                if (exportParams.Count > 0) exportUrl += "?" + string.Join("&", exportParams);

                var json = await ApiHelper.GetAsync(exportUrl, 10000);
                var data = JObject.Parse(json);
                // A missing or non-array "data" field is treated as no products.
                var products = data["data"] as JArray ?? new JArray();
                if (products.Count == 0)
                { MessageBox.Show("暂无数据可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

                var items = new List<ProductItem>();
                foreach (var p in products)
                    items.Add(ParseProductItem(p));

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV文件 (*.csv)|*.csv",
                    FileName = $"商品档案_{DateTime.Now:yyyyMMddHHmmss}.csv"
                };
                if (sfd.ShowDialog() == true)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.Append('\uFEFF');
                    sb.AppendLine("商品名称,主条码,辅助条码,助记码,分类,品牌,供应商,单位,售价,批发价,配送价,成本价,最后进价,会员价1,会员价2,会员价3,计价方式,排序");
                    foreach (var item in items)
                    {
                        // Multiple barcodes are joined with ';' so they stay in one CSV cell.
                        string barcodes = item.Barcodes != null && item.Barcodes.Count > 0 ? string.Join(";", item.Barcodes) : "";
                        // PricingType 2 is exported as weighed (称重), and every other value as
                        // per-piece (计件).
                        string pricing = item.PricingType == 2 ? "称重" : "计件";
                        // Text fields pass through CsvEscape, and numbers are formatted to two
                        // decimals without quotes. A missing wholesale or delivery price is
                        // written as 0.00.
                        sb.AppendLine(string.Join(",",
                            CsvEscape(item.Name), CsvEscape(item.Barcode), CsvEscape(barcodes),
                            CsvEscape(item.MnemonicCode), CsvEscape(item.CategoryName), CsvEscape(item.BrandName),
                            CsvEscape(item.SupplierName), CsvEscape(item.UnitName),
                            item.Price.ToString("F2"),
                            (item.ExtraPrices.ContainsKey("wholesalePrice") ? item.ExtraPrices["wholesalePrice"] : 0).ToString("F2"),
                            (item.ExtraPrices.ContainsKey("deliveryPrice") ? item.ExtraPrices["deliveryPrice"] : 0).ToString("F2"),
                            item.CostPrice.ToString("F2"), item.LastPurchasePrice.ToString("F2"),
                            item.MemberPrice1.ToString("F2"), item.MemberPrice2.ToString("F2"), item.MemberPrice3.ToString("F2"),
                            CsvEscape(pricing), item.SortOrder.ToString()));
                    }
                    // Writes only after the user confirms the dialog; cancelling exits silently
                    // without a message.
                    System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    MessageBox.Show($"导出成功！共导出 {items.Count} 条商品", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            { MessageBox.Show($"导出失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private string CsvEscape(string value)
        {
            // Null or empty input becomes an empty quoted field ("").
            if (string.IsNullOrEmpty(value)) return "\"\"";
            // Quotes are doubled before wrapping, so a"b,c becomes "a""b,c".
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            // Values without special characters are still quoted, so every text cell in the export
            // is quoted.
            return "\"" + value + "\"";
        }

        #endregion
    }
}
