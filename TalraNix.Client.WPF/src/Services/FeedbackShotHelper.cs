/*
 * Captures a visible WPF window from the screen and turns it into a compressed base64 JPEG, and
 * turns base64, bytes or a URL back into a WPF image. A capture runs through CaptureWindowBase64
 * to EncodeToBase64, which downscales so the longer side is at most MaxSide, then to SaveJpeg,
 * which encodes at Quality. The decode helpers return null for empty input. URL loading also
 * returns null on any failure, while FromBase64 lets invalid base64 throw.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using TalraNix.Shared.Config;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>反馈截图工具</summary>
    internal static class FeedbackShotHelper
    {
        /// <summary>
        /// 压缩策略：长边不超过 1280，JPEG 质量 65
        /// </summary>
        private const int MaxSide = 1280;
        /// <summary>
        /// A long is needed for the quality EncoderParameter overload used in SaveJpeg.
        /// </summary>
        private const long Quality = 65L;

        /// <summary>把 Drawing.Bitmap 按长边 1280 等比压缩后转 JPEG 65% base64</summary>
        public static string EncodeToBase64(System.Drawing.Bitmap raw)
        {
            // 等比缩放到长边 ≤1280；已经比 1280 小的不放大
            int maxSide = Math.Max(raw.Width, raw.Height);
            // Images already within the limit are encoded unchanged, never enlarged.
            if (maxSide <= MaxSide)
            {
                return SaveJpeg(raw);
            }

            // Example: 2560×1440 gives scale 0.5 and 1280×720. 1000×3000 gives scale 0.4267 and
            // 426×1280 after truncation.
            double scale = (double)MaxSide / maxSide;
            // Clamping to 1 keeps a very thin image from producing a zero-sized bitmap.
            int newW = Math.Max((int)(raw.Width * scale), 1);
            int newH = Math.Max((int)(raw.Height * scale), 1);
            using (var resized = new System.Drawing.Bitmap(newW, newH))
            {
                using (var g = System.Drawing.Graphics.FromImage(resized))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(raw, 0, 0, newW, newH);
                }
                return SaveJpeg(resized);
            }
        }

        private static string SaveJpeg(System.Drawing.Bitmap bmp)
        {
            // Looks up the GDI+ JPEG encoder by MIME type. If none is found, the image is saved as
            // JPEG with default quality.
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(e => e.MimeType == "image/jpeg");
            using (var ms = new System.IO.MemoryStream())
            {
                if (codec != null)
                {
                    using (var ep = new System.Drawing.Imaging.EncoderParameters(1))
                    {
                        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                            System.Drawing.Imaging.Encoder.Quality, Quality);
                        bmp.Save(ms, codec, ep);
                    }
                }
                else
                {
                    bmp.Save(ms, ImageFormat.Jpeg);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>屏幕截图当前窗口，返回 Base64（已压缩）</summary>
        public static string CaptureWindowBase64(Window win)
        {
            // Returns null for a null or hidden window, since there is nothing on screen to copy.
            if (win == null || !win.IsVisible) return null;
            try
            {
                // DPI 缩放：WPF 为 DIP 单位，截图为物理像素，需按 DPI 换算
                double dpiX = 1.0, dpiY = 1.0;
                var src = PresentationSource.FromVisual(win);
                if (src != null)
                {
                    // The device transform gives the scaling per axis, for example 1.5 at 150%
                    // display scaling.
                    dpiX = src.CompositionTarget.TransformToDevice.M11;
                    dpiY = src.CompositionTarget.TransformToDevice.M22;
                }

                // PointToScreen already returns physical pixels, so only the size needs scaling.
                // Example: 800×600 DIP at 1.5 gives a 1200×900 capture.
                var pos = win.PointToScreen(new System.Windows.Point(0, 0));
                int l = (int)pos.X;
                int t = (int)pos.Y;
                // r and b are used as the bitmap width and height, not as edge coordinates.
                int r = (int)Math.Max(win.ActualWidth * dpiX, 1);
                int b = (int)Math.Max(win.ActualHeight * dpiY, 1);
                using (var bmp = new System.Drawing.Bitmap(r, b))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        // Copies whatever is on screen in that rectangle, so overlapping windows
                        // appear in the capture.
                        g.CopyFromScreen(new System.Drawing.Point(l, t),
                            System.Drawing.Point.Empty,
                            new System.Drawing.Size(r, b));
                    }
                    return EncodeToBase64(bmp);
                }
            }
            catch
            {
                // Any capture or encode failure gives null rather than an exception.
                return null;
            }
        }

        public static BitmapImage FromBase64(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            // Invalid base64 makes Convert.FromBase64String throw FormatException, which is not
            // caught here.
            return FromBytes(Convert.FromBase64String(base64));
        }

        public static BitmapImage FromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            var bi = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bi.BeginInit();
                // OnLoad decodes fully during EndInit, which lets the stream be disposed right
                // after.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
            }
            return bi;
        }

        /// <summary>从 URL 异步拉取图片（相对路径时拼站点根地址）</summary>
        public static async Task<BitmapImage> LoadFromUrlAsync(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                // A relative path is prefixed with the configured website, with its trailing slash
                // trimmed to avoid a double slash. With no website configured, null is returned.
                if (url.StartsWith("/"))
                {
                    var site = OemConfig.Instance?.Website;
                    if (string.IsNullOrEmpty(site)) return null;
                    url = site.TrimEnd('/') + url;
                }
                // Uses a new client per call with a 20-second timeout. Network errors, non-success
                // statuses and undecodable bytes all give null.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    var bytes = await http.GetByteArrayAsync(url);
                    return FromBytes(bytes);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
