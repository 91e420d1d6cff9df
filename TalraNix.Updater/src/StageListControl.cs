/*
 * Shows the update stages as a fixed list of rows, each with a status dot, the stage name on the
 * left and a small detail text on the right, all drawn by hand with GDI+. The control keeps the
 * same UpdateStage objects it is given, so when the caller changes a stage's State or Detail and
 * then calls RefreshSafe, the next paint shows the change. RefreshSafe may be called from any
 * thread. OnPaint lays the rows out at fixed 30-pixel steps and hands each row's dot to DrawDot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TalraNix.Shared.UI;

namespace TalraNix.Updater
{
    /// <summary>更新阶段状态</summary>
    public enum StageState { Pending, Active, Done, Failed, Skipped }

    /// <summary>单个更新阶段数据</summary>
    public class UpdateStage
    {
        public string Name { get; set; }
        public StageState State { get; set; }
        public string Detail { get; set; } = "等待中";
        public UpdateStage(string name) { Name = name; }
    }

    /// <summary>
    /// 纯 GDI+ 绘制的步骤列表（圆点 + 文本）
    /// </summary>
    public class StageListControl : Control
    {
        private readonly List<UpdateStage> _stages = new List<UpdateStage>();
        private const int RowHeight = 30;
        private const int DotDiameter = 16;

        /// <summary>
        /// User painting, painting only in WM_PAINT and double buffering together keep repaints
        /// from flickering, and ResizeRedraw repaints the whole control on resize. The height is
        /// fixed once from the row count: 5 stages give 5 × 30 = 150 pixels, and stages added to
        /// the source later are not picked up.
        /// </summary>
        public StageListControl(IEnumerable<UpdateStage> stages)
        {
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            _stages.AddRange(stages);
            Height = _stages.Count * RowHeight;
            BackColor = ModernStyle.CardBg;
        }

        public int RowCount => _stages.Count;

        /// <summary>
        /// Repaints from any thread: off the UI thread the Invalidate is queued with BeginInvoke.
        /// Any exception, for example when the control has no handle or is disposed, is swallowed,
        /// so a late call does nothing.
        /// </summary>
        public void RefreshSafe()
        {
            try
            {
                if (InvokeRequired) BeginInvoke((Action)Invalidate);
                else Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// Fonts and formats are created per paint and disposed at its end. Any exception during
        /// painting is swallowed, leaving the rows unpainted for that pass.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                using (var fontNormal = new Font(ModernStyle.FontFamily, 10f))
                using (var fontBold = new Font(ModernStyle.FontFamily, 10f, FontStyle.Bold))
                using (var fontSmall = new Font(ModernStyle.FontFamily, 8.5f))
                using (var rightFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                using (var leftFormat = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
                {
                    for (int i = 0; i < _stages.Count; i++)
                    {
                        var s = _stages[i];
                        int y = i * RowHeight;
                        // The dot is centred vertically in its row: (30 − 16) / 2 = 7, so row 2 (i
                        // = 2) puts the dot at x 2, y 67.
                        var dotRect = new Rectangle(2, y + (RowHeight - DotDiameter) / 2, DotDiameter, DotDiameter);

                        DrawDot(g, dotRect, s.State);

                        Color textColor;
                        Font font;
                        // Pending and Skipped rows share the same grey normal text, and Failed
                        // rows are bold in the danger colour.
                        switch (s.State)
                        {
                            case StageState.Active: textColor = ModernStyle.TextPrimary; font = fontBold; break;
                            case StageState.Done: textColor = ModernStyle.TextPrimary; font = fontNormal; break;
                            case StageState.Failed: textColor = ModernStyle.Danger; font = fontBold; break;
                            case StageState.Skipped: textColor = ModernStyle.TextSecondary; font = fontNormal; break;
                            default: textColor = ModernStyle.TextSecondary; font = fontNormal; break;
                        }

                        // With the form's width of 372, the name area runs from x 26 and is 372 −
                        // 16 − 110 = 246 wide, ending at 272, where the right-aligned detail area
                        // (x 272, width 96) begins.
                        var textRect = new RectangleF(26, y, Width - DotDiameter - 110, RowHeight);
                        using (var brush = new SolidBrush(textColor))
                            g.DrawString(s.Name, font, brush, textRect, leftFormat);

                        // 右侧小字状态详情
                        Color detailColor = s.State == StageState.Failed ? ModernStyle.Danger
                            : s.State == StageState.Active ? ModernStyle.TextPrimary
                            : s.State == StageState.Done ? ModernStyle.Success
                            : ModernStyle.TextSecondary;
                        var detailRect = new RectangleF(Width - 100, y, 96, RowHeight);
                        using (var brush = new SolidBrush(detailColor))
                            g.DrawString(s.Detail ?? "", fontSmall, brush, detailRect, rightFormat);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws the status dot inside rect; worked numbers below use a row-0 rect at (2, 7, 16,
        /// 16).
        /// </summary>
        private static void DrawDot(Graphics g, Rectangle rect, StageState state)
        {
            switch (state)
            {
                case StageState.Active:
                    using (var brush = new SolidBrush(ModernStyle.Primary))
                        g.FillEllipse(brush, rect);
                    // A 6×6 white centre: (2 + 8 − 3, 7 + 8 − 3) gives (7, 12).
                    var innerRect = new Rectangle(rect.X + rect.Width / 2 - 3, rect.Y + rect.Height / 2 - 3, 6, 6);
                    using (var brush = new SolidBrush(Color.White))
                        g.FillEllipse(brush, innerRect);
                    break;
                case StageState.Done:
                    using (var brush = new SolidBrush(ModernStyle.Success))
                        g.FillEllipse(brush, rect);
                    // 对勾
                    using (var pen = new Pen(Color.White, 2f))
                    {
                        // The tick runs through (6, 15), (9, 18) and (14, 12) for the row-0 rect.
                        var p1 = new Point(rect.X + 4, rect.Y + rect.Height / 2);
                        var p2 = new Point(rect.X + 7, rect.Y + rect.Height / 2 + 3);
                        var p3 = new Point(rect.X + rect.Width - 4, rect.Y + 5);
                        g.DrawLines(pen, new[] { p1, p2, p3 });
                    }
                    break;
                case StageState.Failed:
                    using (var brush = new SolidBrush(ModernStyle.Danger))
                        g.FillEllipse(brush, rect);
                    // 感叹号
                    using (var pen = new Pen(Color.White, 2f))
                    {
                        int cx = rect.X + rect.Width / 2;
                        g.DrawLine(pen, cx, rect.Y + 4, cx, rect.Y + rect.Height / 2 - 1);
                        // The bar runs from y 11 to 14; this second call starts and ends at the
                        // same point, y 19, below it.
                        g.DrawLine(pen, cx, rect.Y + rect.Height - 4, cx, rect.Y + rect.Height - 4);
                    }
                    break;
                case StageState.Skipped:
                    // Skipped uses the same outline as Pending but at alpha 120, so it looks
                    // fainter.
                    using (var pen = new Pen(Color.FromArgb(120, ModernStyle.Border), 1.5f))
                        g.DrawEllipse(pen, rect);
                    break;
                default: // Pending
                    using (var pen = new Pen(ModernStyle.Border, 1.5f))
                        g.DrawEllipse(pen, rect);
                    break;
            }
        }
    }
}
