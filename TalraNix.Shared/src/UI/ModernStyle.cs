/*
 * Central palette, fonts and factory methods for WinForms screens, with a light and a dark color
 * set chosen by the static IsDarkMode flag. Theme-dependent colors are computed properties, so
 * each read reflects the current flag; Accent, Danger, Success and Warning are the same in both
 * modes. StyleForm and the Create methods read colors at the moment they run. After ToggleTheme,
 * existing controls keep their old colors until ApplyTheme walks the control tree and recolors
 * them by type and Tag.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalraNix.Shared.UI
{
    public static class ModernStyle
    {
        /// <summary>
        /// A public mutable field shared by every caller. Setting it directly has the same effect
        /// as ToggleTheme.
        /// </summary>
        public static bool IsDarkMode = false;

        private static readonly Color DayPrimary = Color.FromArgb(27, 42, 74);
        private static readonly Color DayPrimaryHover = Color.FromArgb(40, 58, 100);
        private static readonly Color DayBackground = Color.FromArgb(232, 236, 241);
        private static readonly Color DayCardBg = Color.FromArgb(242, 244, 247);
        private static readonly Color DaySidebarBg = Color.FromArgb(27, 42, 74);
        private static readonly Color DaySidebarText = Color.FromArgb(160, 170, 190);
        private static readonly Color DaySidebarActive = Color.White;
        private static readonly Color DayTextPrimary = Color.FromArgb(30, 34, 42);
        private static readonly Color DayTextSecondary = Color.FromArgb(100, 105, 118);
        private static readonly Color DayBorder = Color.FromArgb(225, 230, 238);
        private static readonly Color DayProgressBarBg = Color.FromArgb(235, 237, 242);

        private static readonly Color DarkPrimary = Color.FromArgb(45, 55, 82);
        private static readonly Color DarkPrimaryHover = Color.FromArgb(60, 72, 105);
        private static readonly Color DarkBackground = Color.FromArgb(22, 25, 33);
        private static readonly Color DarkCardBg = Color.FromArgb(32, 36, 46);
        private static readonly Color DarkSidebarBg = Color.FromArgb(18, 20, 28);
        private static readonly Color DarkSidebarText = Color.FromArgb(130, 140, 160);
        private static readonly Color DarkSidebarActive = Color.FromArgb(235, 238, 245);
        private static readonly Color DarkTextPrimary = Color.FromArgb(230, 233, 240);
        private static readonly Color DarkTextSecondary = Color.FromArgb(150, 158, 175);
        private static readonly Color DarkBorder = Color.FromArgb(50, 55, 68);
        private static readonly Color DarkProgressBarBg = Color.FromArgb(40, 44, 55);

        public static Color Primary => IsDarkMode ? DarkPrimary : DayPrimary;
        public static Color PrimaryHover => IsDarkMode ? DarkPrimaryHover : DayPrimaryHover;
        public static Color Accent => Color.FromArgb(255, 107, 53);
        public static Color AccentHover => Color.FromArgb(230, 90, 35);
        public static Color Danger => Color.FromArgb(220, 53, 69);
        public static Color DangerHover => Color.FromArgb(190, 40, 55);
        public static Color Success => Color.FromArgb(40, 167, 69);
        public static Color Warning => Color.FromArgb(255, 159, 67);
        public static Color Background => IsDarkMode ? DarkBackground : DayBackground;
        public static Color CardBg => IsDarkMode ? DarkCardBg : DayCardBg;

        public static Color SidebarBg => IsDarkMode ? DarkSidebarBg : DaySidebarBg;
        public static Color SidebarText => IsDarkMode ? DarkSidebarText : DaySidebarText;
        public static Color SidebarActive => IsDarkMode ? DarkSidebarActive : DaySidebarActive;
        public static Color TextPrimary => IsDarkMode ? DarkTextPrimary : DayTextPrimary;
        public static Color TextSecondary => IsDarkMode ? DarkTextSecondary : DayTextSecondary;
        public static Color Border => IsDarkMode ? DarkBorder : DayBorder;
        public static Color ProgressBarBg => IsDarkMode ? DarkProgressBarBg : DayProgressBarBg;

        public static readonly string FontFamily = "Microsoft YaHei";
        /// <summary>
        /// Each font is created once when the class initializes, and every control given one shares
        /// that same instance.
        /// </summary>
        public static System.Drawing.Font FontTitle = new System.Drawing.Font(FontFamily, 16f, System.Drawing.FontStyle.Bold);
        public static System.Drawing.Font FontSubtitle = new System.Drawing.Font(FontFamily, 11f, System.Drawing.FontStyle.Regular);
        public static System.Drawing.Font FontBody = new System.Drawing.Font(FontFamily, 9.5f, System.Drawing.FontStyle.Regular);
        public static System.Drawing.Font FontSmall = new System.Drawing.Font(FontFamily, 8.5f, System.Drawing.FontStyle.Regular);
        public static System.Drawing.Font FontButton = new System.Drawing.Font(FontFamily, 10f, System.Drawing.FontStyle.Regular);

        /// <summary>
        /// An alias for CardBg, so it follows the theme in the same way.
        /// </summary>
        public static Color BgCard => CardBg;
        public static Color BgInput => IsDarkMode ? Color.FromArgb(40, 44, 55) : Color.FromArgb(255, 255, 255);
        public static Color TextOnAccent => Color.White;

        public static void StyleForm(Form form, string title = null)
        {
            // A null title leaves the form caption empty.
            form.Text = title;
            form.BackColor = Background;
            // A fixed border and no maximize box stop the user from resizing the form.
            form.FormBorderStyle = FormBorderStyle.FixedSingle;
            form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Font = FontBody;
        }

        public static Button CreateButton(string text, Color bgColor, int width = 140, int height = 38)
        {
            var btn = new Button
            {
                Text = text,
                BackColor = bgColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = bgColor == Primary ? PrimaryHover : bgColor == Danger ? DangerHover : ControlPaint.Light(bgColor) },
                Font = FontButton,
                Size = new Size(width, height),
                Cursor = Cursors.Hand
            };
            return btn;
        }

        public static Panel CreateCard(int x, int y, int width, int height)
        {
            var card = new Panel
            {
                BackColor = CardBg,
                Location = new Point(x, y),
                Size = new Size(width, height),
                BorderStyle = BorderStyle.None,
                Padding = new Padding(20)
            };
            return card;
        }

        public static Label CreateLabel(string text, Font font, Color foreColor)
        {
            return new Label
            {
                Text = text,
                Font = font,
                ForeColor = foreColor,
                AutoSize = true,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// A 0 to 100 range that starts empty; the height defaults to 8 pixels.
        /// </summary>
        public static ProgressBar CreateProgressBar(int x, int y, int width, int height = 8)
        {
            return new ProgressBar
            {
                Location = new Point(x, y),
                Size = new Size(width, height),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };
        }

        /// <summary>
        /// This only flips the flag. Call ApplyTheme on each open form afterwards so existing
        /// controls pick up the new colors.
        /// </summary>
        public static void ToggleTheme()
        {
            IsDarkMode = !IsDarkMode;
        }

        /// <summary>
        /// Recurses depth-first into every nested container. The parent itself is not recolored,
        /// only its descendants.
        /// </summary>
        public static void ApplyTheme(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                ApplyThemeToControl(c);
                if (c.HasChildren) ApplyTheme(c);
            }
        }

        private static void ApplyThemeToControl(Control c)
        {
            string tag = c.Tag as string;
            // A "NoTheme" tag opts this control out, but ApplyTheme still visits its children.
            if (tag == "NoTheme") return;

            if (c is Panel)
            {
                // Panels tagged "Card" or "SectionCard" get the card color. Any other
                // non-transparent panel gets the page background.
                if (tag == "Card") { c.BackColor = CardBg; return; }
                if (tag == "SectionCard") { c.BackColor = CardBg; return; }
                if (c.BackColor != Color.Transparent) c.BackColor = Background;
            }
            else if (c is Label lbl)
            {
                // Labels keep a transparent or status-colored background (Success, Danger or
                // Warning); any other background becomes CardBg.
                if (lbl.BackColor != Color.Transparent && lbl.BackColor != Success && lbl.BackColor != Danger && lbl.BackColor != Warning)
                    lbl.BackColor = CardBg;
                // Status and Accent text colors are kept, and every other label text color becomes
                // TextPrimary.
                if (lbl.ForeColor != Success && lbl.ForeColor != Danger && lbl.ForeColor != Warning)
                {
                    if (lbl.ForeColor == Accent) { }
                    else lbl.ForeColor = TextPrimary;
                }
            }
            else if (c is Button btn)
            {
                // Only buttons tagged Primary, Accent or Danger are recolored. Untagged buttons,
                // including those from CreateButton, keep their colors.
                if (tag == "Primary") { btn.BackColor = Primary; btn.ForeColor = Color.White; return; }
                if (tag == "Accent") { btn.BackColor = Accent; btn.ForeColor = Color.White; return; }
                if (tag == "Danger") { btn.BackColor = Danger; btn.ForeColor = Color.White; return; }
            }
            else if (c is TextBox tb)
            {
                // Text boxes always get a themed background, TextPrimary text and a single-line
                // border, whatever colors they had before.
                tb.BackColor = IsDarkMode ? Color.FromArgb(45, 49, 60) : Color.White;
                tb.ForeColor = TextPrimary;
                tb.BorderStyle = BorderStyle.FixedSingle;
            }
            else if (c is GroupBox gb)
            {
                gb.BackColor = Background;
                gb.ForeColor = TextPrimary;
            }
            else if (c is TabControl tc)
            {
                tc.BackColor = Background;
            }
            else if (c is TabPage tp)
            {
                tp.BackColor = Background;
                tp.ForeColor = TextPrimary;
            }
        }

        /// <summary>
        /// Fills the panel's whole client rectangle with an anti-aliased ellipse in fillColor. It
        /// expects the PaintEventArgs from this panel's own Paint event so the graphics and the
        /// rectangle match.
        /// </summary>
        public static void DrawRoundRect(Panel panel, PaintEventArgs e, Color fillColor)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The brush is disposed right after the fill.
            using (var brush = new SolidBrush(fillColor))
            {
                var rect = panel.ClientRectangle;
                g.FillEllipse(brush, rect);
            }
        }

        /// <summary>
        /// Returns an 8×8 label with no text and a solid color, placed at (x, y).
        /// </summary>
        public static Label CreateStatusDot(Color color, int x, int y)
        {
            return new Label
            {
                BackColor = color,
                Size = new Size(8, 8),
                Location = new Point(x, y),
                BorderStyle = BorderStyle.None
            };
        }
    }
}
