/*
 * Runs the license activation dialog. On construction it asks the local service for license status
 * and fills in the machine ID, brand, company details, and either the activated panel or the trial
 * panel. The activate button's Tag decides what a click does: "trial" closes the dialog as a
 * success straight away, and anything else posts the entered license key for activation. Activated
 * and DialogResult are set together on every path that closes the dialog, so callers can read
 * either one.
 */
using System;
using System.Windows;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Shared.Config;

namespace TalraNix.Client.WPF.Views
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Becomes true only after a trial entry or a successful activation response, and false
        /// when the close button is used.
        /// </summary>
        public bool Activated { get; private set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 加载品牌资源
            BrandResourceLoader.ApplyToWindow(this);
            // The logo image is replaced only when the loader returns a URI; otherwise the image
            // keeps whatever the XAML gives it.
            var logoUri = BrandResourceLoader.LoadLogoUri();
            if (logoUri != null)
            {
                BrandLogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(logoUri);
            }
        }
        private static readonly HttpClient _http = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };

        public ActivationWindow()
        {
            InitializeComponent();
            try { LoadLicenseInfoAsync(); } catch {}
        }

        private async System.Threading.Tasks.Task LoadLicenseInfoAsync()
        {
            try
            {
                var body = await ApiHelper.GetAsync("/api/license/status", 10000);
                var j = JObject.Parse(body);
                // If the response lacks success=true, no fields are touched and the controls keep
                // their XAML defaults. Parse or connection errors are shown in ErrorText instead.
                if (j["success"]?.Value<bool>() == true)
                {
                    MachineIdBox.Text = j["machine_id"]?.ToString() ?? "";
                    // 品牌名优先取服务返回值，否则使用 OEM 配置中的产品名
                    var brandName = j["brand_name"]?.ToString() ?? OemConfig.Instance.ProductName;
                    BrandTitle.Text = brandName;
                    // The activated flag is checked before isTrial, so an activated response never
                    // shows the trial panel. If neither flag is set, the button content and Tag
                    // are left unchanged.
                    if (j["activated"]?.Value<bool>() == true)
                    {
                        ActivatedInfo.Visibility = Visibility.Visible;
                        ActivatedBrand.Text = "已激活品牌：" + j["brand"]?.ToString();
                        ActivatedSites.Text = "授权站点数：" + (j["station_count"]?.ToString() ?? "1");
                        BtnActivate.Content = "已激活，进入系统";
                    }
                    else if (j["isTrial"]?.Value<bool>() == true)
                    {
                        // A missing trialRemainingDays counts as 0, which sends the trial into the
                        // expired branch below.
                        var remaining = j["trialRemainingDays"] != null ? j["trialRemainingDays"].Value<int>() : 0;
                        var expires = j["trialExpiresAt"]?.ToString() ?? "";
                        TrialInfo.Visibility = Visibility.Visible;
                        TrialRemainingDays.Text = remaining.ToString();
                        TrialExpiresDate.Text = expires;
                        // For example, 3 days left sets Tag to "trial", so a click enters without
                        // a key; 0 days clears Tag, so a click demands a license key.
                        if (remaining > 0)
                        {
                            BtnActivate.Content = "试用期进入系统";
                            BtnActivate.Tag = "trial";
                        }
                        else
                        {
                            BtnActivate.Content = "试用已过期，请激活";
                            BtnActivate.Tag = null;
                        }
                    }
                    CompanyName.Text = j["company_name"]?.ToString() ?? "";
                    CompanyWebsite.Text = j["company_website"]?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                ErrorText.Text = "无法连接服务，请确保收银服务已启动。\n错误：" + ex.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Apart from the trial shortcut, every click runs the key activation path, including when
        /// the button reads as already activated.
        /// </summary>
        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // 进入系统按钮
            if (BtnActivate.Tag?.ToString() == "trial")
            {
                Activated = true;
                DialogResult = true;
                Close();
                return;
            }

            ErrorText.Visibility = Visibility.Collapsed;
            var licenseKey = LicenseKeyBox.Text.Trim();
            if (string.IsNullOrEmpty(licenseKey))
            {
                ErrorText.Text = "请输入注册码";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // Disabling the button stops a second request while one is pending. The finally block
            // always re-enables it and resets its label, even after the window has closed on
            // success.
            BtnActivate.IsEnabled = false;
            BtnActivate.Content = "正在激活...";

            try
            {
                var body = new { licenseKey = licenseKey };
                var resp = await ApiHelper.PostAsync("/api/license/activate", body);
                var result = JObject.Parse(resp);
                if (result["success"]?.Value<bool>() == true)
                {
                    Activated = true;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // The server's message is preferred, then its error field, then a fixed
                    // fallback text.
                    ErrorText.Text = result["message"]?.ToString() ?? result["error"]?.ToString() ?? "激活失败";
                    ErrorText.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ErrorText.Text = "激活请求失败：" + ex.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
            finally
            {
                BtnActivate.IsEnabled = true;
                BtnActivate.Content = "激活";
            }
        }

        private void BtnCopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(MachineIdBox.Text);
                var btn = sender as System.Windows.Controls.Button;
                if (btn != null)
                {
                    var orig = btn.Content;
                    btn.Content = "已复制";
                    // The delay continuation runs off the UI thread, so the original content is
                    // restored through the Dispatcher after 1.5 seconds.
                    System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ =>
                        this.Dispatcher.Invoke(() => btn.Content = orig));
                }
            }
            catch { }
        }

        /// <summary>
        /// Closing reports failure (false) to whoever opened the dialog.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Activated = false;
            DialogResult = false;
            Close();
        }
    }
}
