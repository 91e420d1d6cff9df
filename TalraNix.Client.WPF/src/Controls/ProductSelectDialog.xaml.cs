/*
 * Modal picker that lists at most ten products from the server and returns the chosen one through
 * SelectedProduct, with DialogResult true. Typing waits 300 ms before searching. One shared
 * sequence counter serves both that wait and the request, so any result overtaken by a later
 * keystroke is dropped.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// Row type for the grid, filled from the fields of the product list response.
    /// </summary>
    public class ProductSimpleItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public double Price { get; set; }
    }

    public partial class ProductSelectDialog : Window
    {
        public ProductSimpleItem SelectedProduct { get; private set; }
        private ObservableCollection<ProductSimpleItem> _filtered = new ObservableCollection<ProductSimpleItem>();

        public ProductSelectDialog()
        {
            InitializeComponent();
            DgProducts.ItemsSource = _filtered;
            LoadProducts();
            Loaded += (s, e) => ApplyTheme(MainWindow.CurrentIsDarkMode);
        }

        // 序号过滤：每次触发检索自增，仅处理最新请求的回包，过期的丢弃。
        private int _searchSeq;

        /// <summary>
        /// Requests page 1 with a page size of 10; the keyword is URL-escaped, and an empty keyword
        /// lists without a filter. Not awaited by callers, so errors are shown from here.
        /// </summary>
        private async void LoadProducts(string keyword = "")
        {
            int seq = ++_searchSeq;
            try
            {
                string url = "/api/products?page=1&pageSize=10";
                if (!string.IsNullOrEmpty(keyword))
                {
                    url += "&keyword=" + Uri.EscapeDataString(keyword);
                }
                string response = await ApiHelper.GetAsync(url);
                if (seq != _searchSeq) return; // 已被更新的检索覆盖，丢弃过期结果

                var json = Newtonsoft.Json.Linq.JObject.Parse(response);
                // Clears only after the response is accepted. If success is not true or "data" is
                // not an array, the grid ends up empty.
                _filtered.Clear();
                if (json["success"]?.Value<bool>() == true)
                {
                    var data = json["data"] as Newtonsoft.Json.Linq.JArray;
                    if (data != null)
                    {
                        foreach (var item in data)
                        {
                            _filtered.Add(new ProductSimpleItem
                            {
                                Id = ApiHelper.SafeGetInt(item["id"]),
                                Name = item["name"]?.ToString() ?? "",
                                Barcode = item["barcode"]?.ToString() ?? "",
                                Price = item["price"]?.Value<double>() ?? 0
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (seq == _searchSeq)
                {
                    MessageBox.Show("加载商品失败: " + ex.Message);
                }
            }
        }

        private async void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string keyword = TxtSearch.Text.Trim();
            // Each keystroke takes a new number. For example, typing "a" then "b" quickly: "a"
            // gets 1 and "b" gets 2. After 300 ms the first sees a mismatch and exits, and the
            // second calls LoadProducts, which takes 3.
            int seq = ++_searchSeq;
            await Task.Delay(300);
            if (seq != _searchSeq) return; // 等候期间又发起了新检索，丢弃本次
            LoadProducts(keyword);
        }

        private void DgProducts_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ConfirmSelection();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void ConfirmSelection()
        {
            // Without a selection, a message is shown and the dialog stays open.
            var selected = DgProducts.SelectedItem as ProductSimpleItem;
            if (selected != null)
            {
                SelectedProduct = selected;
                // Setting DialogResult is how a caller of ShowDialog receives true.
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("请先选择一个商品");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public void ApplyTheme(bool isDark)
        {
        }
    }
}
