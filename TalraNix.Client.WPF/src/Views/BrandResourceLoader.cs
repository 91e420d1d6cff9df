/*
 * Loads brand images from the paths OemConfig reports and hands them to WPF, either as a file Uri
 * or as a decoded image. Images are read fully into memory and the stream is closed at once. The
 * sharing flags let another writer replace or delete the file while it is open. A missing file
 * gives null, and ApplyToWindow then leaves the window's current icon.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalraNix.Shared.Config;

namespace TalraNix.Client.WPF.Views
{
    /// <summary>
    /// 从安装目录 brand\ 读取 logo.png / app.ico 给窗口使用（BrandVisualSync 负责落盘与更新）。
    /// 读入内存后即释放文件，品牌同步可随时覆盖。
    /// </summary>
    public static class BrandResourceLoader
    {
        /// <summary>brand\logo.png 的地址；文件不存在时为 null。</summary>
        public static Uri LoadLogoUri()
        {
            var path = OemConfig.GetRuntimeLogoPath();
            return File.Exists(path) ? new Uri(path, UriKind.Absolute) : null;
        }

        /// <summary>brand\logo.png；文件不存在时为 null。</summary>
        public static ImageSource LoadLogo() => LoadImage(OemConfig.GetRuntimeLogoPath());

        /// <summary>窗口图标取 brand\app.ico。</summary>
        public static void ApplyToWindow(Window w)
        {
            if (w == null) return;
            var icon = LoadImage(OemConfig.GetRuntimeAppIconPath());
            if (icon != null) w.Icon = icon;
        }

        private static ImageSource LoadImage(string path)
        {
            if (!File.Exists(path)) return null;
            var bmp = new BitmapImage();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                bmp.BeginInit();
                // OnLoad forces decoding inside EndInit, while the stream is still open. Without
                // it the bitmap would try to read later from the stream the using block has
                // already disposed.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = fs;
                bmp.EndInit();
            }
            // A frozen image is read-only and can be used from any thread.
            bmp.Freeze();
            return bmp;
        }
    }
}
