/*
 * Draws the application icon entirely in code at a requested pixel size and turns it into a
 * Windows Icon. Render builds a transparent 32-bit ARGB bitmap: a purple-to-blue gradient tile,
 * four white corner brackets and a centred white dot, all sized as fractions of the size. MakeIcon
 * calls Render, converts the bitmap into an icon handle and returns an independent copy after
 * releasing that handle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace SolleTor
{
    /// <summary>
    /// Иконка приложения, нарисованная кодом: фиолетово-синий скруглённый квадрат с
    /// брендовыми углами видоискателя + точка.
    /// </summary>
    internal static class AppIcon
    {
        public static Bitmap Render(int size)
        {
            Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.Clear(Color.Transparent);
                // Margin around the tile is a fixed half pixel at 20 px and below and 4% of size
                // above that. For example, size 64 gives m = 2.56 and a tile 58.88 px wide.
                float s = size, m = size <= 20 ? 0.5f : s * 0.04f;
                RectangleF tile = new RectangleF(m, m, s - m * 2, s - m * 2);
                using (System.Drawing.Drawing2D.LinearGradientBrush bg = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new PointF(0, 0), new PointF(s, s),
                    Color.FromArgb(0x7C, 0x3A, 0xED), Color.FromArgb(0x25, 0x8B, 0xFF)))
                    Util.FillRound(g, bg, tile, s * 0.22f);
                // Brackets start 22% in from each edge, and small sizes get slightly longer arms.
                // The stroke is held at 1.6 px minimum: at 16 px, 0.085 * 16 = 1.36, so 1.6 is
                // used instead.
                float pad = s * 0.22f, arm = s * (size <= 20 ? 0.2f : 0.19f), sw = Math.Max(1.6f, s * 0.085f);
                using (Pen pen = new Pen(Color.White, sw) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                {
                    // Each DrawLines call below draws one L-shaped corner, running from the end of
                    // one arm, through the corner point, to the end of the other arm.
                    float x0 = pad, y0 = pad, x1 = s - pad, y1 = s - pad;
                    g.DrawLines(pen, new[] { new PointF(x0, y0 + arm), new PointF(x0, y0), new PointF(x0 + arm, y0) });
                    g.DrawLines(pen, new[] { new PointF(x1 - arm, y0), new PointF(x1, y0), new PointF(x1, y0 + arm) });
                    g.DrawLines(pen, new[] { new PointF(x1, y1 - arm), new PointF(x1, y1), new PointF(x1 - arm, y1) });
                    g.DrawLines(pen, new[] { new PointF(x0 + arm, y1), new PointF(x0, y1), new PointF(x0, y1 - arm) });
                    float d = s * (size <= 20 ? 0.22f : 0.2f);
                    using (SolidBrush db = new SolidBrush(Color.White))
                        g.FillEllipse(db, (s - d) / 2, (s - d) / 2, d, d);
                }
            }
            return bmp;
        }

        /// <summary>
        /// The caller owns the returned Icon and disposes it; the intermediate bitmap is disposed
        /// here.
        /// </summary>
        public static Icon MakeIcon(int size)
        {
            using (Bitmap bmp = Render(size))
            {
                IntPtr h = bmp.GetHicon();
                try
                {
                    // Icon.FromHandle does not take ownership of the handle created by GetHicon.
                    // The icon is therefore cloned before the finally block destroys that handle.
                    using (Icon ico = Icon.FromHandle(h))
                        return (Icon)ico.Clone();
                }
                finally { Native.DestroyIcon(h); }
            }
        }
    }
}
