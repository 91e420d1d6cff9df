/*
 * Shows a modal product picker that downloads the product list once when the window loads, keeps
 * it in memory, and filters it locally as the user types or presses search. Loaded applies the
 * theme, awaits the download, and only then calls FilterProducts with an empty keyword, so the
 * grid first shows the full list. Double-click and the confirm button both pick the highlighted
 * row through SelectCurrent, which stores it in SelectedProduct and closes with DialogResult true;
 * cancel closes with false. The caller reads SelectedProduct only after a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductSelectWindow : Window
    {
        public ProductSelectItem SelectedProduct { get; private set; }
        /// <summary>
        /// Master list that every filter reads from; it starts empty, so filtering before the
        /// download finishes shows nothing.
        /// </summary>
        private List<ProductSelectItem> _allProducts = new List<ProductSelectItem>();

        public ProductSelectWindow()
        {
            InitializeComponent();
            this.Loaded += ProductSelectWindow_Loaded;
            TxtSearch.TextChanged += TxtSearch_TextChanged;
        }

        /// <summary>
        /// The handler is async void, so an exception escaping it would not reach a caller;
        /// LoadAllProducts catches its own errors for that reason.
        /// </summary>
        private async void ProductSelectWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyTheme(MainWindow.CurrentIsDarkMode);
            await LoadAllProducts();
            FilterProducts("");
        }

        private async Task LoadAllProducts()
        {
            try
            {
                var response = await ApiHelper.GetAsync("/api/products", 10000);
                var json = JObject.Parse(response);
                // A missing or non-array "data" field gives an empty list instead of an exception.
                var arr = json["data"] as JArray ?? new JArray();
                // The list is replaced before the loop, so if converting one item throws, the
                // items added before it stay in _allProducts after the message box.
                _allProducts = new List<ProductSelectItem>();
                foreach (var item in arr)
                {
                    _allProducts.Add(new ProductSelectItem
                    {
                        Id = item.Value<int>("id"),
                        Barcode = item.Value<string>("barcode") ?? "",
                        Name = item.Value<string>("name") ?? "",
                        MnemonicCode = item.Value<string>("mnemonicCode") ?? "",
                        Unit = item.Value<string>("unit") ?? "",
                        Price = item.Value<decimal>("price")
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载商品失败: " + ex.Message);
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterProducts(TxtSearch.Text.Trim());
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            FilterProducts(TxtSearch.Text.Trim());
        }

        private void FilterProducts(string keyword)
        {
            // An empty keyword binds the master list itself rather than a copy.
            if (string.IsNullOrEmpty(keyword))
            {
                DgProducts.ItemsSource = _allProducts;
                return;
            }
            // The keyword is lowercased once and compared with lowercased names and mnemonic
            // codes, so "Cola" matches the name "Coca Cola"; barcodes are not lowercased before
            // the comparison.
            string kw = keyword.ToLower();
            var filtered = _allProducts.Where(p =>
                (p.Name ?? "").ToLower().Contains(kw) ||
                (p.Barcode ?? "").Contains(kw) ||
                (p.MnemonicCode ?? "").ToLower().Contains(kw)
            ).ToList();
            DgProducts.ItemsSource = filtered;
        }

        private void DgProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrent();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            SelectCurrent();
        }

        /// <summary>
        /// With no row highlighted, a prompt is shown and the window stays open.
        /// </summary>
        private void SelectCurrent()
        {
            var selected = DgProducts.SelectedItem as ProductSelectItem;
            if (selected != null)
            {
                SelectedProduct = selected;
                // Setting DialogResult on a window opened with ShowDialog ends the dialog and
                // hands true back to the caller.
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

    /// <summary>
    /// Row model bound to the product grid and returned to the caller; string properties default to
    /// empty rather than null.
    /// </summary>
    public class ProductSelectItem
    {
        public int Id { get; set; }
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        public string MnemonicCode { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal Price { get; set; }
        public decimal MemberPrice1 { get; set; }
        public decimal MemberPrice2 { get; set; }
        public decimal MemberPrice3 { get; set; }
    }
}
