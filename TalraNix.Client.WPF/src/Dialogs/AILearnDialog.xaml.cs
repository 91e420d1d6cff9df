/*
 * Lets the user pick a product from a searchable list and teach the recognition service that
 * product, while a camera preview is pulled from the same service. A DispatcherTimer is started on
 * Loaded and stopped on Closing, and it fetches a base64 picture every two seconds; the refresh
 * button runs the same refresh. Selecting a list item stores it in _selectedProduct and enables
 * the capture button. Capturing first asks the service to recognize the current frame, then
 * confirms the selected PLU and name, and on success increments that item's LearnCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Dialogs
{
    public partial class AILearnDialog : Window
    {
        private readonly SFAIService _sfAiService;
        /// <summary>
        /// The unfiltered list. Search results are new lists holding the same item objects, so
        /// LearnCount changes show up whichever list is bound.
        /// </summary>
        private readonly List<LearnProductItem> _allProducts;
        private LearnProductItem _selectedProduct;
        private DispatcherTimer _previewTimer;
        /// <summary>
        /// Set only while BtnCapture_Click is running. It blocks a second capture from starting
        /// while the first one's awaits are pending.
        /// </summary>
        private bool _isLearning;

        public AILearnDialog(SFAIService sfAiService, List<LearnProductItem> products)
        {
            InitializeComponent();
            _sfAiService = sfAiService;
            // A null product list becomes an empty one, so binding and search never see null.
            _allProducts = products ?? new List<LearnProductItem>();
            lstProducts.ItemsSource = _allProducts;

            // 摄像头预览定时器
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _previewTimer.Tick += async (s, e) => await RefreshCameraPreview();
            Loaded += AILearnDialog_Loaded;
            Closing += AILearnDialog_Closing;
        }

        private async void AILearnDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The timer's first tick comes after two seconds, so the refresh below fills the
            // preview right away.
            _previewTimer.Start();
            await RefreshCameraPreview();
        }

        private void AILearnDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stopping the timer on Closing keeps ticks from calling the service after the window
            // is gone.
            _previewTimer.Stop();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A blank or whitespace-only keyword restores the full list. Otherwise the match is a
            // case-sensitive substring test on Name, or on Plu when it is set; for example, "12"
            // matches Plu "0012".
            var keyword = txtSearch.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(keyword))
            {
                lstProducts.ItemsSource = _allProducts;
                return;
            }

            lstProducts.ItemsSource = _allProducts.Where(p =>
                p.Name.Contains(keyword) ||
                (p.Plu != null && p.Plu.Contains(keyword))
            ).ToList();
        }

        private void LstProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, which shows the unselected
            // status and disables capture.
            _selectedProduct = lstProducts.SelectedItem as LearnProductItem;
            if (_selectedProduct != null)
            {
                txtStatus.Text = "已选: " + _selectedProduct.Name;
                statusDot.Fill = new SolidColorBrush(Colors.Green);
                btnCapture.IsEnabled = true;
            }
            else
            {
                txtStatus.Text = "未选择商品";
                statusDot.Fill = new SolidColorBrush(Colors.Orange);
                btnCapture.IsEnabled = false;
            }
        }

        private async void BtnCapture_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button together stop double clicks from running two
            // learns.
            if (_selectedProduct == null || _isLearning) return;
            _isLearning = true;
            btnCapture.IsEnabled = false;
            btnCapture.Content = "学习中...";
            txtStatus.Text = "正在学习: " + _selectedProduct.Name + "...";

            // A product without a Plu is confirmed with an empty string.
            try
            {
                // 先对当前画面触发一次识别
                var pic = await _sfAiService.RecognizeAsync(0);

                // 再通过 confirm 提交所选商品完成学习
                var success = await _sfAiService.ConfirmAsync(_selectedProduct.Plu ?? "", _selectedProduct.Name);
                // A false result and a thrown exception both leave LearnCount unchanged; only the
                // status text differs.
                if (success)
                {
                    _selectedProduct.LearnCount++;
                    txtStatus.Text = $"学习成功: {_selectedProduct.Name} (已学{_selectedProduct.LearnCount}次)";
                    txtLearnCount.Text = $"已学习 {_selectedProduct.LearnCount} 次";
                }
                else
                {
                    txtStatus.Text = "学习失败，请重试";
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = "学习异常: " + ex.Message;
            }
            finally
            {
                // Capture is re-enabled only if a product is still selected, since the selection
                // may have changed during the awaits.
                _isLearning = false;
                btnCapture.IsEnabled = _selectedProduct != null;
                btnCapture.Content = "拍照学习";
            }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshCameraPreview();
        }

        private async Task RefreshCameraPreview()
        {
            // Any exception from the service or from decoding, such as malformed base64, is
            // swallowed and leaves the preview as it was.
            try
            {
                var pic = await _sfAiService.GetPictureAsync();
                // A null or empty picture means no camera image, so the placeholder text is shown.
                if (!string.IsNullOrEmpty(pic))
                {
                    var bytes = Convert.FromBase64String(pic);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = new MemoryStream(bytes);
                    // With OnLoad the whole stream is decoded during EndInit. Freeze then lets the
                    // bitmap be used from any thread.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    imgCamera.Dispatcher.Invoke(() =>
                    {
                        imgCamera.Source = bitmap;
                        txtNoCamera.Visibility = Visibility.Collapsed;
                    });
                }
                else
                {
                    imgCamera.Dispatcher.Invoke(() =>
                    {
                        txtNoCamera.Visibility = Visibility.Visible;
                    });
                }
            }
            catch { }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();
    }

    /// <summary>
    /// AI学习商品项
    /// </summary>
    public class LearnProductItem
    {
        public string Plu { get; set; }
        public string Name { get; set; }
        public double Price { get; set; }
        /// <summary>
        /// Two decimals, so a Price of 3.5 shows as ¥3.50.
        /// </summary>
        public string PriceDisplay => $"¥{Price:F2}";
        public int LearnCount { get; set; }
    }
}
