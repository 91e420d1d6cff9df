/*
 * Switches the application between a day palette and a night palette by swapping one merged
 * resource dictionary. It raises ThemeChanged when the dark flag actually changes. The mode and
 * the last manual choice are read from and saved to ConnectionConfig. In auto mode, a one-minute
 * dispatcher timer compares the clock with the night window and applies the other theme when it
 * crosses. Apply edits application resources and so must run on the UI thread.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Themes
{
    /// <summary>
    /// 日 / 夜主题：在应用级资源里切换 Day.xaml / Night.xaml 调色板，
    /// 自动模式按时段（夜间到点）切换，设置存 ConnectionConfig。
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Apply finds the current palette only by the file-name ending, so these paths must keep
        /// ending in Day.xaml and Night.xaml.
        /// </summary>
        private const string DayUri = "/talranix.Client;component/src/Themes/Day.xaml";
        private const string NightUri = "/talranix.Client;component/src/Themes/Night.xaml";
        // 夜间时段：19:00 ~ 次日 07:00
        private const int NightStartHour = 19;
        /// <summary>
        /// With a start later than the end, the window wraps past midnight: 19:00 and 06:59 are
        /// night, and 07:00 is day.
        /// </summary>
        private const int NightEndHour = 7;

        /// <summary>
        /// Created once on the first Apply and never stopped; it ticks on the UI dispatcher.
        /// </summary>
        private static DispatcherTimer _autoTimer;

        /// <summary>主题变化（参数：是否夜间）</summary>
        public static event Action<bool> ThemeChanged;

        /// <summary>自动切换是否开启（ConnectionConfig.AutoTheme）</summary>
        public static bool AutoEnabled => ConnectionConfig.Instance.AutoTheme;

        /// <summary>当前是否夜间主题：自动模式按时段，否则取上次手动选择</summary>
        public static bool IsDark { get; private set; } = AutoEnabled ? IsNightNow() : ConnectionConfig.Instance.DarkTheme;

        private static bool IsNightNow()
        {
            int h = DateTime.Now.Hour;
            return h >= NightStartHour || h < NightEndHour;
        }

        /// <summary>套用主题：替换应用级调色板字典，变化时通知各窗口。</summary>
        public static void Apply(bool isDark)
        {
            // Taken before the assignment so ThemeChanged fires only on a real change.
            bool changed = IsDark != isDark;
            IsDark = isDark;
            // Only manual mode saves the choice, and only when it differs from the stored value;
            // auto mode leaves the saved manual choice alone.
            if (!AutoEnabled && ConnectionConfig.Instance.DarkTheme != isDark)
            {
                ConnectionConfig.Instance.DarkTheme = isDark;
                ConnectionConfig.Instance.Save();
            }

            var app = Application.Current;
            if (app != null)
            {
                var dicts = app.Resources.MergedDictionaries;
                // Only the first dictionary whose source ends in either file name is treated as
                // the palette.
                var old = dicts.FirstOrDefault(d => d.Source != null &&
                    (d.Source.OriginalString.EndsWith("Day.xaml", StringComparison.OrdinalIgnoreCase) ||
                     d.Source.OriginalString.EndsWith("Night.xaml", StringComparison.OrdinalIgnoreCase)));
                string want = isDark ? NightUri : DayUri;
                // Nothing is reloaded when the wanted palette is already merged. Replacing at the
                // same index keeps the merge order, so dictionaries after it still override its
                // keys.
                if (old == null || !string.Equals(old.Source.OriginalString, want, StringComparison.OrdinalIgnoreCase))
                {
                    var dict = new ResourceDictionary { Source = new Uri(want, UriKind.Relative) };
                    if (old != null) dicts[dicts.IndexOf(old)] = dict; else dicts.Add(dict);
                }
            }
            // The timer starts on the first Apply even with auto off. Each tick re-reads
            // AutoEnabled, so toggling auto needs no timer changes.
            EnsureAutoTimer();
            if (changed) ThemeChanged?.Invoke(isDark);
        }

        /// <summary>开关自动切换；开启时立即按当前时段套用（经 ThemeChanged 通知窗口）。</summary>
        public static void SetAuto(bool enabled)
        {
            var cfg = ConnectionConfig.Instance;
            cfg.AutoTheme = enabled;
            // Turning auto off stores the current look as the manual choice, so it survives a
            // restart.
            if (!enabled) cfg.DarkTheme = IsDark;
            cfg.Save();
            // Enabling applies the current time window at once; disabling keeps the current theme.
            if (enabled) Apply(IsNightNow());
        }

        /// <summary>用户手动切换日 / 夜：关闭自动，之后按用户选择。</summary>
        public static void NoteManualToggle()
        {
            // Only turns auto mode off; it does not change the theme itself.
            if (AutoEnabled) SetAuto(false);
        }

        private static void EnsureAutoTimer()
        {
            // Skips when no Application is running, and a later Apply tries again.
            if (_autoTimer != null || Application.Current == null) return;
            _autoTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _autoTimer.Tick += (s, e) =>
            {
                if (AutoEnabled && IsNightNow() != IsDark) Apply(IsNightNow());
            };
            _autoTimer.Start();
        }

        /// <summary>
        /// A missing key, or a resource that is not a SolidColorBrush, gives Transparent, so
        /// ColorOf returns #00FFFFFF for it.
        /// </summary>
        public static SolidColorBrush Brush(string key)
            => (Application.Current?.TryFindResource(key) as SolidColorBrush) ?? Brushes.Transparent;

        public static Color ColorOf(string key) => Brush(key).Color;

        /// <summary>"#RRGGBB"（带透明度时 "#AARRGGBB"）</summary>
        public static string Hex(string key)
        {
            var c = ColorOf(key);
            // Opaque red gives "#FF0000", while the same red at alpha 128 gives "#80FF0000".
            return c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        }
    }
}
