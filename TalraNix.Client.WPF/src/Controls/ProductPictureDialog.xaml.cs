/*
 * Window hosting the product pictures panel for one product: the constructor puts the product name
 * in the title and passes the id and name to the panel to load.
 */
using System.Windows;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品图片维护窗口：把 ProductPicturesPanel 放进一个独立 Window。
    /// </summary>
    public partial class ProductPictureDialog : Window
    {
        public ProductPictureDialog(int productId, string productName)
        {
            InitializeComponent();

            Title = "商品图片 · " + productName;
            Panel.SetProduct(productId, productName);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
