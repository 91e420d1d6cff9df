/*
 * Implements the product list's filter handling, batch selection and editing, round button
 * templates, and saving and restoring of the grid's column layout. The filter combo boxes reset
 * paging and call LoadProducts. Select mode lets row clicks toggle each ProductItem's IsSelected
 * flag, which drives the row colours, the toolbar count and the batch dialog. The batch dialog
 * hands the captured selection to a single status request or to one category update per product,
 * then leaves select mode and reloads. Column state goes into ColumnItem records in
 * InitColumnPicker, is merged with the JSON file at ColumnConfigPath, and is saved again by a
 * repeating timer.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : UserControl
    {
        /// <summary>
        /// Builds a lowercase search code from a product name: ASCII letters are lowercased, digits
        /// kept, CJK ideographs replaced by a pinyin initial, and everything else such as spaces or
        /// punctuation dropped. For example, "Cola 330ml" gives "cola330ml". A null or empty name
        /// gives an empty string.
        /// </summary>
        private static string GenerateMnemonicCode(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder();
            foreach (var c in name)
            {
                if (c >= 'a' && c <= 'z') sb.Append(c);
                else if (c >= 'A' && c <= 'Z') sb.Append(char.ToLower(c));
                else if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= '\u4E00' && c <= '\u9FFF') { sb.Append(GetPinyinInitial(c)); }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the lowercased first letter of the first listed pinyin reading, using the
        /// PinYinConverter ChineseChar lookup. Characters outside the CJK range, characters with no
        /// reading and any exception from the lookup all give '?', so callers always receive a
        /// character.
        /// </summary>
        private static char GetPinyinInitial(char c)
        {
            if (c < '\u4E00' || c > '\u9FFF') return '?';
            try
            {
                var cc = new Microsoft.International.Converters.PinYinConverter.ChineseChar(c);
                if (cc.PinyinCount > 0)
                {
                    // Pinyins[0] takes the first reading only; other readings of a character with
                    // several are ignored.
                    var p = cc.Pinyins[0];
                    if (!string.IsNullOrEmpty(p)) return char.ToLowerInvariant(p[0]);
                }
                return '?';
            }
            catch
            {
                return '?';
            }
        }

        /// <summary>
        /// Rebuilds the category filter from _allCategories with the "全部类别" entry at index 0, and
        /// tries to keep the user's current choice.
        /// </summary>
        private void LoadFilterCategories()
        {
            int prevIndex = FilterCategory.SelectedIndex;
            string prevName = FilterCategory.SelectedItem as string;

            // Setting ItemsSource and SelectedIndex raises SelectionChanged. The flag makes the
            // filter handlers skip those events, so the rebuild does not start a product reload.
            // The finally block clears the flag even if the rebuild throws.
            _suppressFilterReload = true;
            try
            {
                var names = new List<string> { "全部类别" };
                foreach (var cat in _allCategories)
                {
                    // A category without a name is still listed as an empty string, so list
                    // positions stay in step with _allCategories.
                    string name = cat.Value<string>("name") ?? "";

                    names.Add(name);
                }
                FilterCategory.ItemsSource = names;
                // A named choice is looked up again by text, because its position may have moved.
                // For example, if "饮料" was at index 3 and is now at 2, index 2 is chosen. If it
                // was removed, IndexOf gives -1 and the range check falls back to 0. When nothing
                // was selected before, prevIndex is -1 and also becomes 0.
                var newIndex = prevName != null && prevName != "全部类别" ? names.IndexOf(prevName) : prevIndex;
                FilterCategory.SelectedIndex = newIndex >= 0 && newIndex < names.Count ? newIndex : 0;
                MakeSearchable(FilterCategory, true);
            }
            finally
            {
                _suppressFilterReload = false;
            }
        }

        private void FilterCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Events raised before initialization, or while LoadFilterCategories is filling the
            // list, are ignored.
            if (!_initialized || _suppressFilterReload) return;
            // Any filter change goes back to the first page, because the old page number may be
            // past the end of the new result set.
            _page = 1;
            _ = LoadProducts();
        }

        private void FilterBrand_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized || _suppressFilterReload) return;
            _page = 1;
            // Unlike the category handler, this passes _selectedCategoryId, so the current
            // category is kept while the brand filter changes.
            _ = LoadProducts(_selectedCategoryId);
        }

        private void FilterSupplier_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized || _suppressFilterReload) return;
            _page = 1;
            _ = LoadProducts(_selectedCategoryId);
        }

        private void FilterMultiBarcode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized || _suppressFilterReload) return;
            _page = 1;
            _ = LoadProducts(_selectedCategoryId);
        }

        private void FilterStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized || _suppressFilterReload) return;
            var item = FilterStatus.SelectedItem as ComboBoxItem;
            // The status value comes from the selected ComboBoxItem's Tag. If there is no item or
            // the tag is not a string, "active" is used.
            _selectedStatus = item?.Tag as string ?? "active";
            _page = 1;
            _ = LoadProducts(_selectedCategoryId);
        }

        private void ProductGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ProductGrid.SelectedItem is ProductItem row)
                ShowEditDialog(row);
        }

        /// <summary>向上找指定类型的视觉父元素</summary>
        private static T FindVisualParent<T>(System.Windows.DependencyObject child) where T : System.Windows.DependencyObject
        {
            // The search starts at the parent, so the child itself is never returned, even when it
            // is already of type T. It returns null if no ancestor of type T exists.
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        private void BtnCancelSelect_Click(object sender, RoutedEventArgs e)
        {
            ExitSelectMode();
        }

        /// <summary>
        /// Leaves batch select mode: clears the flags on the items in _products, clears the grid
        /// selection, restores the normal row colours, hides the batch toolbar and puts the grid
        /// back into single-row selection.
        /// </summary>
        private void ExitSelectMode()
        {
            _isSelectMode = false;
            foreach (var item in _products) item.IsSelected = false;
            ProductGrid.UnselectAll();
            RefreshBatchRowColors();
            BtnBatchAction.Visibility = System.Windows.Visibility.Collapsed;
            BtnCancelSelect.Visibility = System.Windows.Visibility.Collapsed;
            BatchSelectedCount.Visibility = System.Windows.Visibility.Collapsed;
            ProductGrid.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single;
        }

        /// <summary>批量多选：刷新行背景色（选中行变浅蓝，未选中行交替色）</summary>
        private void RefreshBatchRowColors()
        {
            for (int i = 0; i < _products.Count; i++)
            {
                if (ProductGrid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow row)
                {
                    // Selected rows get the theme's RowSelected brush. The rest alternate: even
                    // indexes get RowBg and odd indexes get RowAlt, so index 0 is RowBg and index
                    // 1 is RowAlt.
                    row.Background = _products[i].IsSelected ? ThemeManager.Brush("RowSelected")
                        : i % 2 == 0 ? ThemeManager.Brush("RowBg")
                        : ThemeManager.Brush("RowAlt");
                }
            }
        }

        /// <summary>批量多选：点击行切换选中</summary>
        private void ProductGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isSelectMode) return;
            // The clicked element may be deep inside a cell template, so the handler climbs the
            // visual tree to its DataGridRow. Clicks on headers or on empty grid space find no row
            // and are ignored.
            if (e.OriginalSource is not System.Windows.DependencyObject origSrc) return;
            var row = FindVisualParent<DataGridRow>(origSrc);
            if (row == null) return;
            if (row.Item is ProductItem item)
            {
                // Each click toggles the item, so clicking a selected row again deselects it.
                // After that the colours and the toolbar count are refreshed.
                item.IsSelected = !item.IsSelected;
                RefreshBatchRowColors();
                UpdateBatchToolbar();
            }
        }

        private void UpdateBatchToolbar()
        {
            // The count covers _allProducts, not just the visible _products, so selected items
            // that are no longer in _products still count. For example, with 2 selected here and 1
            // selected elsewhere, the label reads 已选 3 项.
            int count = _allProducts.Count(p => p.IsSelected);
            // With nothing selected, both the count and the batch button are hidden. The cancel
            // button is not changed here.
            if (count > 0)
            {
                BatchSelectedCount.Text = $"已选 {count} 项";
                BatchSelectedCount.Visibility = System.Windows.Visibility.Visible;
                BtnBatchAction.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                BatchSelectedCount.Visibility = System.Windows.Visibility.Collapsed;
                BtnBatchAction.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Select all and deselect all act only on the items in _products. Flags on other
            // entries of _allProducts stay as they are.
            foreach (var item in _products) item.IsSelected = true;
            RefreshBatchRowColors();
            UpdateBatchToolbar();
        }

        private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _products) item.IsSelected = false;
            RefreshBatchRowColors();
            UpdateBatchToolbar();
        }

        private void BtnBatchAction_Click(object sender, RoutedEventArgs e)
        {
            // The selection is taken once, here. The list is passed to whichever action is chosen,
            // so later clicks on the grid do not change what that action works on.
            var selected = _allProducts.Where(p => p.IsSelected).ToList();
            if (selected.Count == 0)
            {
                ModernMessageBox.Show("请先选择要操作的商品", "提示", ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
                return;
            }
            var stack = new StackPanel { Width = 300 };
            stack.Children.Add(new TextBlock { Text = $"已选择 {selected.Count} 个商品", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = ThemeManager.Brush("TextPrimary"), Margin = new System.Windows.Thickness(0, 0, 0, 16) });

            var btnStop = new System.Windows.Controls.Button { Content = "批量停用", Width = 260, Height = 42, FontSize = 14, FontWeight = FontWeights.Bold, Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444")), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new System.Windows.Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            // The template draws the button's own border brush, so the button's Background setting
            // above is not what is shown on screen.
            btnStop.Template = CreateRoundBtnTemplate(new System.Windows.CornerRadius(8), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444"), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));

            var btnStart = new System.Windows.Controls.Button { Content = "批量启用", Width = 260, Height = 42, FontSize = 14, FontWeight = FontWeights.Bold, Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981")), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new System.Windows.Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            btnStart.Template = CreateRoundBtnTemplate(new System.Windows.CornerRadius(8), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#059669"));

            var btnCat = new System.Windows.Controls.Button { Content = "修改分类", Width = 260, Height = 42, FontSize = 14, FontWeight = FontWeights.Bold, Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6")), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new System.Windows.Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            btnCat.Template = CreateRoundBtnTemplate(new System.Windows.CornerRadius(8), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2563EB"));

            stack.Children.Add(btnStop);
            stack.Children.Add(btnStart);
            stack.Children.Add(btnCat);

            var dlg = new ModalDialog("批量操作", stack);
            dlg.Owner = System.Windows.Window.GetWindow(this);
            // 清空 DataGrid 的选中状态，避免之前的删除按钮残留
            ProductGrid.UnselectAll();
            // Setting DialogResult closes the modal dialog, and the chosen action then runs with
            // the list captured above. Each action asks for its own confirmation or input.
            btnStop.Click += (s, ev) => { dlg.DialogResult = true; DoBatchStatus(selected, "disabled"); };
            btnStart.Click += (s, ev) => { dlg.DialogResult = true; DoBatchStatus(selected, "active"); };
            btnCat.Click += (s, ev) => { dlg.DialogResult = true; DoBatchChangeCategory(selected); };
            // 确保获得焦点，防止鼠标 hover 滚动穿透到底层 DataGrid
            dlg.Loaded += (s2, e2) => { dlg.Activate(); dlg.Focus(); };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Changes the status of every selected product with one PUT to /api/products/batch-status,
        /// sending the ids and the status string. A declined or closed confirmation, where
        /// GetValueOrDefault turns null into false, returns without sending anything.
        /// </summary>
        private async void DoBatchStatus(List<ProductItem> selected, string status)
        {
            if (!ModernMessageBox.ShowYesNo($"确定要对 {selected.Count} 个商品执行{(status == "disabled" ? "停用" : "启用")}操作吗？", "确认", ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)).GetValueOrDefault()) return;
            try
            {
                var ids = selected.Select(p => p.Id).ToList();
                var req = new { ids, status };
                await ApiHelper.PutAsync("/api/products/batch-status", req);
                // The local items are updated only after the request succeeds. If the request
                // throws, the catch shows the error, and the status and select mode stay as they
                // were.
                foreach (var p in selected) p.Status = status;
                ModernMessageBox.Show($"已{(status == "disabled" ? "停用" : "启用")} {selected.Count} 个商品", "成功", ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
                // Select mode is left before the reload, so the reloaded rows are not shown with
                // old selection colours.
                ExitSelectMode();
                await LoadProducts(_selectedCategoryId);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("操作失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Opens a dialog to pick one category and sends one PUT per selected product. The combo
        /// box shows category names; because of SelectedValuePath, its SelectedValue is the
        /// category id read with ApiHelper.SafeGetInt.
        /// </summary>
        private void DoBatchChangeCategory(List<ProductItem> selected)
        {
            var stack = new StackPanel { Width = 300 };
            stack.Children.Add(new TextBlock { Text = $"为 {selected.Count} 个商品选择新分类", FontSize = 14, Foreground = ThemeManager.Brush("TextPrimary"), Margin = new System.Windows.Thickness(0, 0, 0, 12) });

            var cmbCat = new System.Windows.Controls.ComboBox { Width = 260, FontSize = 14, Height = 36, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
            var cats = new List<CategoryNode>();
            foreach (var c in _allCategories)
            {
                cats.Add(new CategoryNode { Id = ApiHelper.SafeGetInt(c, "id"), Name = c.Value<string>("name") ?? "" });
            }
            cmbCat.ItemsSource = cats;
            // The first category is preselected, so the confirm button has a value at once. With
            // no categories the combo box stays empty, and the click handler returns early.
            if (cats.Count > 0) cmbCat.SelectedIndex = 0;
            stack.Children.Add(cmbCat);

            var btnOk = new System.Windows.Controls.Button { Content = "确认修改", Width = 260, Height = 42, FontSize = 14, FontWeight = FontWeights.Bold, Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6")), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new System.Windows.Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            btnOk.Template = CreateRoundBtnTemplate(new System.Windows.CornerRadius(8), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6"), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2563EB"));
            btnOk.Click += async (s, ev) =>
            {
                if (cmbCat.SelectedValue == null) return;
                int catId = Convert.ToInt32(cmbCat.SelectedValue);
                try
                {
                    // The requests run one after another and each one is awaited. If one fails,
                    // the loop stops, products already sent keep their new category, the error is
                    // shown and the dialog stays open.
                    foreach (var p in selected)
                    {
                        // The product fields the list holds are sent with each request, not
                        // only category_id. Min stock is not in the list, so it is not sent and
                        // keeps its stored value, as in the product editor.
                        var req = new { name = p.Name, category_id = catId, price = (double)p.Price, sort_order = p.SortOrder, barcode = p.Barcode, unit = p.Unit, brand_id = p.BrandId, supplier_id = p.SupplierId, pricing_type = p.PricingType };
                        await ApiHelper.PutAsync($"/api/products/{p.Id}", req);
                    }
                    // The button sits inside the modal dialog, so its window is that dialog. It is
                    // closed here, before the success message is shown.
                    Window.GetWindow(btnOk)?.Close();
                    ModernMessageBox.Show($"已修改 {selected.Count} 个商品的分类", "成功", ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
                    ExitSelectMode();
                    await LoadProducts(_selectedCategoryId);
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show("操作失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
                }
            };
            stack.Children.Add(btnOk);

            var dlg = new ModalDialog("修改分类", stack);
            dlg.Owner = System.Windows.Window.GetWindow(this);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Builds a Button template from a Border with fixed brushes, a corner radius and
        /// horizontal padding only, and a ContentPresenter centred inside it. The template defines
        /// no triggers, so hover and pressed states look the same as the normal state.
        /// </summary>
        private System.Windows.Controls.ControlTemplate CreateRoundBtnTemplate(System.Windows.CornerRadius radius, System.Windows.Media.Color bgColor, System.Windows.Media.Color borderColor, double hPadding = 16)
        {
            var tmpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, radius);
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(bgColor));
            border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(borderColor));
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(0));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(hPadding, 0, hPadding, 0));
            var presenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            presenter.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            tmpl.VisualTree = border;
            return tmpl;
        }
        /// <summary>
        /// The same template as CreateRoundBtnTemplate, but the background and border brushes are
        /// set by resource key through DynamicResourceExtension instead of fixed colours. The
        /// button then uses whatever brush the key resolves to, including after a theme's resources
        /// are replaced.
        /// </summary>
        private System.Windows.Controls.ControlTemplate CreateRoundBtnTemplateTheme(System.Windows.CornerRadius radius, string bgKey, string borderKey, double hPadding = 16)
        {
            var tmpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, radius);
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.DynamicResourceExtension(bgKey));
            border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.DynamicResourceExtension(borderKey));
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(0));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(hPadding, 0, hPadding, 0));
            var presenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            presenter.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            tmpl.VisualTree = border;
            return tmpl;
        }

        /// <summary>
        /// Saves the column layout as soon as a header drag finishes. The timer in
        /// StartColumnWidthWatch also saves on its own schedule.
        /// </summary>
        private void ProductGrid_ColumnHeaderDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SaveColumnConfig();
        }



        /// <summary>启动每 3 秒检查列宽变化的定时器（DragCompleted 事件在长按拖拽后可能不触发）</summary>
        private void StartColumnWidthWatch()
        {
            // The early return means only one timer is ever created, however often this is called.
            if (_columnWidthSaveTimer != null) return;
            {
                // The first tick fires after 2 seconds and later ticks every 3 seconds, on a
                // thread-pool thread. The save is therefore posted to the UI Dispatcher, because
                // grid columns may only be read on the UI thread.
                _columnWidthSaveTimer = new System.Threading.Timer(_ =>
                {
                    try
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // This check skips the save while the column list or the grid does not
                            // exist yet, such as before InitColumnPicker has run.
                            if (_columnItems != null && ProductGrid != null)
                                SaveColumnConfig();
                        }));
                    }
                    catch { }
                }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
            }
        }
        private void BtnSearch_Click(object sender, RoutedEventArgs e) => ApplyFilters();

        /// <summary>列配置的本地文件路径（用户应用数据目录，失败时回退到程序目录）</summary>
        private static string ColumnConfigPath
        {
            get
            {
                try
                {
                    // The folder under the roaming ApplicationData folder is created on first use.
                    // The getter runs on every access, so the existence check is repeated each
                    // time.
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "talranix");
                    if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                    return System.IO.Path.Combine(dir, "product_columns.json");
                }
                catch
                {
                    // If the folder cannot be found or created, the file is read and written next
                    // to the executable instead.
                    return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "product_columns.json");
                }
            }
        }

        /// <summary>记录各列的显示状态、宽度与原始顺序，并加载已保存的列配置</summary>
        private void InitColumnPicker()
        {
            // Records the column layout from the grid's declared columns before any saved settings
            // are applied. A star width keeps its factor in StarValue with Width 0; a fixed width
            // keeps its pixels in Width with StarValue 0.
            _columnItems = new List<ColumnItem>();
            for (int i = 0; i < ProductGrid.Columns.Count; i++)
            {
                var col = ProductGrid.Columns[i];
                _columnItems.Add(new ColumnItem
                {
                    Header = col.Header?.ToString() ?? "",
                    IsVisible = col.Visibility == Visibility.Visible,
                    IsStar = col.Width.IsStar,
                    StarValue = col.Width.IsStar ? col.Width.Value : 0,
                    Width = col.Width.IsStar ? 0 : col.Width.Value,
                    OriginalIndex = i
                });
            }

            // Loading must come after _columnItems is filled, because saved entries are matched to
            // these items by header text.
            LoadColumnConfig();
            RefreshColumnPickerList();
        }

        /// <summary>从本地文件加载列配置（兼容旧版仅含显示状态的格式）</summary>
        private void LoadColumnConfig()
        {
            try
            {
                // With no saved file, the declared layout stays and nothing is applied to the
                // grid.
                if (!System.IO.File.Exists(ColumnConfigPath)) return;

                var json = System.IO.File.ReadAllText(ColumnConfigPath);
                SavedColumnConfig resultCfg = null;
                // A parse failure leaves resultCfg null, which sends control into the older-format
                // branch below instead of throwing.
                try { resultCfg = JsonConvert.DeserializeObject<SavedColumnConfig>(json); } catch { }

                // Only a version 5 object with at least one column restores order and width. Any
                // other content restores visibility at most.
                if (resultCfg == null || resultCfg.Version != 5 || resultCfg.Columns == null || resultCfg.Columns.Count == 0)
                {
                    List<SavedColumnItem> savedVisibility = null;
                    // The older format is a bare JSON array of header and visibility pairs. If the
                    // text is an object, this parse fails and savedVisibility stays null.
                    try { savedVisibility = JsonConvert.DeserializeObject<List<SavedColumnItem>>(json); } catch { }

                    if (savedVisibility != null)
                    {
                        foreach (var col in _columnItems)
                        {
                            var saved = savedVisibility.FirstOrDefault(s => s.Header == col.Header);
                            if (saved != null) col.IsVisible = saved.IsVisible;
                        }
                    }
                    else if (resultCfg?.Columns != null)
                    {
                        foreach (var col in _columnItems)
                        {
                            var saved = resultCfg.Columns.FirstOrDefault(s => s.Header == col.Header);
                            if (saved != null) col.IsVisible = saved.IsVisible;
                        }
                    }
                    // Order is unchanged on this path, so this applies the visibility flags
                    // together with the declared column order.
                    ApplyColumnVisibilityAndOrder();
                    return;
                }

                var newOrder = new List<ColumnItem>();
                // The saved entries set the new column order. Saved headers that match no current
                // column are dropped.
                foreach (var sc in resultCfg.Columns)
                {
                    var item = _columnItems.FirstOrDefault(c => c.Header == sc.Header);
                    if (item != null)
                    {
                        item.IsVisible = sc.IsVisible;
                        // 支持 version 4 及更高的宽度持久化
                        if (resultCfg.Version >= 4)
                        {
                            if (sc.IsStar)
                            {
                                item.IsStar = true;
                                // A star width saved as 0 or less is read as 1*, so the column
                                // cannot end up with a zero star width.
                                item.StarValue = sc.StarValue > 0 ? sc.StarValue : 1;
                                item.Width = 0;
                            }
                            else if (sc.Width > 0)
                            {
                                item.IsStar = false;
                                item.Width = sc.Width;
                            }
                        }
                        newOrder.Add(item);
                    }
                }
                foreach (var c in _columnItems.ToList())
                {
                    if (!newOrder.Any(n => n.Header == c.Header))
                    {
                        // Columns not in the file are put back near their declared place: before
                        // the first kept column whose declared index is higher. For example, with
                        // saved order [C(2), A(0)] and a missing column B(1), the first item with
                        // an index above 1 is C at position 0, which gives [B, C, A]. If there is
                        // no such column, the missing one goes at the end.
                        int ins = newOrder.FindIndex(n => n.OriginalIndex > c.OriginalIndex);
                        if (ins < 0) ins = newOrder.Count;
                        newOrder.Insert(ins, c);
                    }
                }
                _columnItems = newOrder;
                ApplyColumnVisibilityAndOrder();
            }
            catch { }
        }


    }
}
