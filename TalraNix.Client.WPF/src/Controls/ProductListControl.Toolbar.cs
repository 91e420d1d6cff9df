/*
 * Handles the product list's toolbar and row buttons. The paging buttons and the page-size box
 * change the shared _page and _pageSize state, then reload the list through LoadProducts for the
 * selected category. The product buttons open the edit or picture dialogs, or delete a product
 * over the API. Deletion first asks for confirmation, then reads the JSON reply's "success" flag
 * to choose between reloading the list and showing the server's message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : System.Windows.Controls.UserControl
    {
        // ── 分页 ──
        private void BtnPagePrev_Click(object sender, RoutedEventArgs e)
        {
            // Stops at page 1 so _page never drops below it; the reload then uses the decremented
            // _page.
            if (_page <= 1) return;
            _page--;
            LoadProducts(_selectedCategoryId);
        }

        private void BtnPageNext_Click(object sender, RoutedEventArgs e)
        {
            // Guards against going past _totalPages; with _page 1 and _totalPages 1 the click does
            // nothing.
            if (_page >= _totalPages) return;
            _page++;
            LoadProducts(_selectedCategoryId);
        }

        private void BtnPageLast_Click(object sender, RoutedEventArgs e)
        {
            if (_page >= _totalPages) return;
            // Jumps straight to the last page, for example from page 2 of 7 to page 7, with a
            // single reload.
            _page = _totalPages;
            LoadProducts(_selectedCategoryId);
        }

        private void CmbPageSize_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            // Ignores selection changes until _initialized is true.
            if (!_initialized) return;
            if (CmbPageSize.SelectedItem is ComboBoxItem item)
            {
                int ps;
                // The page size comes from the item's Tag; a Tag that is missing, non-numeric,
                // zero or negative, or equal to the current size causes no reload.
                if (int.TryParse(item.Tag?.ToString(), out ps) && ps > 0 && ps != _pageSize)
                {
                    _pageSize = ps;
                    // Resets to page 1 because the old page number may be beyond the last page
                    // under the new size.
                    _page = 1;
                    LoadProducts(_selectedCategoryId);
                }
            }
        }

        // ── 商品操作 ──
        private void BtnAddProduct_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog();
        }

        private void BtnPictures_Click(object sender, RoutedEventArgs e)
        {
            var item = ProductGrid.SelectedItem as ProductItem;
            if (item == null) { MessageBox.Show("请先在列表里选中一个商品。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dlg = new ProductPictureDialog(item.Id, item.Name) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        private void BtnEditProduct_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The row's button carries its ProductItem as DataContext, so no grid selection is
            // needed.
            var item = btn != null ? btn.DataContext as ProductItem : null;
            if (item != null) ShowEditDialog(item);
        }

        private async void BtnDeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var item = btn != null ? btn.DataContext as ProductItem : null;
            if (item == null) return;

            var result = MessageBox.Show(
                "确定删除商品「" + item.Name + "」？",
                "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // A reply that is not valid JSON makes Parse throw, which the catch below reports.
                string resp = await ApiHelper.DeleteAsync("/api/products/" + item.Id);
                var json = JObject.Parse(resp);
                if (json.Value<bool>("success"))
                {
                    // Reloads with both the category and brand filters kept.
                    await LoadProducts(_selectedCategoryId, _selectedBrandId);
                }
                else
                {
                    // Falls back to a generic failure text when the reply has no message.
                    MessageBox.Show(json.Value<string>("message") ?? "删除失败",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
