/*
 * Describes the effects tab's tiles and draws them. EffectSpec pairs an edit kind with its slider
 * ranges, an optional default colour and a flag for a point on the photo. Its delegate turns
 * slider values, colour and point into an EditOp, and All holds the specs in tile order.
 * EffectTile shows a preview bitmap it owns and the effect title, highlights under the mouse and
 * leaves clicks to the Control Click event.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>
    /// Эффект вкладки «Эффекты»: заголовок, ползунки (название, мин., макс., по умолчанию), цвет
    /// и точка на фото. Build собирает из них шаг правки в том виде, в каком его читает
    /// Edits.ApplyOne.
    /// </summary>
    internal sealed class EffectSpec
    {
        /// <summary>
        /// Edit kind: the key into Edits.Titles and the same string each builder in All passes as
        /// the first EditOp argument.
        /// </summary>
        public readonly string Kind;
        /// <summary>
        /// One entry per slider. The builder reads v by the same index, so this order is the order
        /// of the numbers in the built step.
        /// </summary>
        public readonly (string Title, double Min, double Max, double Def)[] Params;
        // Цвет по умолчанию (24 бита RGB) или -1, если эффект цвета не берёт
        public readonly int DefColor;
        // Эффект берёт точку на фото
        public readonly bool Focal;
        /// <summary>
        /// Takes slider values, colour and photo point; each spec's builder ignores the inputs it
        /// does not use.
        /// </summary>
        private readonly Func<double[], int, PointF, EditOp> build;

        private EffectSpec(string kind, (string, double, double, double)[] prm, int defColor, bool focal, Func<double[], int, PointF, EditOp> build)
        {
            Kind = kind;
            Params = prm;
            DefColor = defColor;
            Focal = focal;
            this.build = build;
        }

        public string Title { get { return Edits.Titles[Kind]; } }

        /// <summary>
        /// True when there is something to adjust. Sepia, bw and warm have no sliders, no colour
        /// and no point, so they are the only specs where this is false.
        /// </summary>
        public bool HasParams { get { return Params.Length > 0 || DefColor >= 0 || Focal; } }

        public EditOp Default()
        {
            // Every slider at its default, the default colour (−1 for effects whose builders take
            // no colour) and the point (0.5, 0.5).
            return Build(Params.Select(p => p.Def).ToArray(), DefColor, new PointF(0.5f, 0.5f));
        }

        public EditOp Build(double[] v, int color, PointF focal)
        {
            return build(v, color, focal);
        }

        // Порядок — порядок плиток на вкладке
        public static readonly EffectSpec[] All =
        {
            new EffectSpec("sharpen", new[] { ("Сила", 0.0, 2.0, 0.8) }, -1, false, (v, c, f) => new EditOp("sharpen", v[0])),
            new EffectSpec("sepia", new (string, double, double, double)[0], -1, false, (v, c, f) => new EditOp("sepia")),
            new EffectSpec("bw", new (string, double, double, double)[0], -1, false, (v, c, f) => new EditOp("bw")),
            new EffectSpec("warm", new (string, double, double, double)[0], -1, false, (v, c, f) => new EditOp("warm")),
            new EffectSpec("grain", new[] { ("Сила", 0.0, 1.0, 0.3) }, -1, false, (v, c, f) => new EditOp("grain", v[0])),
            new EffectSpec("tint", new[] { ("Сила", 0.0, 1.0, 0.5) }, 0x4A7FC0, false, (v, c, f) => new EditOp("tint", c, v[0])),
            new EffectSpec("sat", new[] { ("Насыщенность", -1.0, 1.0, 0.4) }, -1, false, (v, c, f) => new EditOp("sat", v[0])),
            new EffectSpec("soft", new[] { ("Размер резкой середины", 0.0, 1.0, 0.3), ("Сила", 0.0, 1.0, 0.8) }, -1, false, (v, c, f) => new EditOp("soft", v[0], v[1])),
            new EffectSpec("glow", new[] { ("Размер", 0.0, 1.0, 0.4), ("Сила", 0.0, 1.0, 0.5) }, -1, false, (v, c, f) => new EditOp("glow", v[0], v[1])),
            new EffectSpec("bwfilter", new[] { ("Сила фильтра", 0.0, 1.0, 0.7) }, 0xFF8C00, false, (v, c, f) => new EditOp("bwfilter", FilterWeights(c, v[0]))),
            new EffectSpec("focalbw", new[] { ("Размер", 0.0, 1.0, 0.3), ("Мягкость края", 0.0, 1.0, 0.2) }, -1, true, (v, c, f) => new EditOp("focalbw", f.X, f.Y, v[0], v[1])),
            new EffectSpec("gradtint", new[] { ("Докуда", 0.0, 1.0, 0.5), ("Сила", 0.0, 1.0, 0.6) }, 0x3060D0, false, (v, c, f) => new EditOp("gradtint", c, v[0], v[1])),
            new EffectSpec("vignette", new[] { ("Сила", 0.0, 1.0, 0.6), ("Размер середины", 0.0, 1.0, 0.5) }, -1, false, (v, c, f) => new EditOp("vignette", v[0], v[1]))
        };

        /// <summary>
        /// Веса Ч/Б со светофильтром цвета color: обычные веса яркости (76, 150, 29), каждый
        /// умножен на (1 − s + s·канал/255); наибольший доводится до 255. Упаковка по байту:
        /// (r &lt;&lt; 16) | (g &lt;&lt; 8) | b.
        /// </summary>
        private static int FilterWeights(int color, double s)
        {
            // Worked example with colour 0xFF8C00 and s = 0.7: r = 76·(0.3 + 0.7·255/255) = 76, g
            // = 150·(0.3 + 0.7·140/255) ≈ 102.6, b = 29·0.3 = 8.7.
            double r = 76 * (1 - s + s * (color >> 16 & 255) / 255.0);
            double g = 150 * (1 - s + s * (color >> 8 & 255) / 255.0);
            double b = 29 * (1 - s + s * (color & 255) / 255.0);
            // Factor that lifts the largest weight to 255; in the example it is 255/102.6 ≈ 2.48.
            // The 1e-6 floor keeps the division finite when s = 1 and the colour is black, which
            // makes all three weights zero.
            double k = 255 / Math.Max(1e-6, Math.Max(r, Math.Max(g, b)));
            // Each weight is rounded and held in 1…255, so no channel drops out; the example
            // yields 189, 255 and 22.
            int W(double x) { return Math.Max(1, Math.Min(255, (int)Math.Round(x * k))); }
            return W(r) << 16 | W(g) << 8 | W(b);
        }
    }

    /// <summary>Плитка эффекта: миниатюра фото с этим эффектом и название под ней; по щелчку — Click.</summary>
    internal sealed class EffectTile : Control
    {
        private readonly EffectSpec spec;
        /// <summary>
        /// Owned by the tile through Preview; while null, a grey rounded placeholder is drawn
        /// instead.
        /// </summary>
        private Bitmap preview;
        private bool hover;

        public EffectTile(EffectSpec spec)
        {
            this.spec = spec;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Panel;
            Cursor = Cursors.Hand;
            Margin = new Padding(0, 0, (int)(6 * Theme.Scale), (int)(6 * Theme.Scale));
        }

        /// <summary>Плитка владеет картинкой: прежняя освобождается при замене и при null.</summary>
        public Bitmap Preview
        {
            get { return preview; }
            set
            {
                // Reassigning the current bitmap must not dispose it, since it would still be
                // drawn as the preview.
                if (preview == value) return;
                if (preview != null) preview.Dispose();
                preview = value;
                Invalidate();
            }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            float sc = Theme.Scale;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (hover) Theme.Round(g, Theme.Hover, new Rectangle(0, 0, Width - 1, Height - 1), 6 * sc);
            int pad = (int)(6 * sc), textH = (int)(20 * sc);
            // Picture area: the tile minus padding on every side and a strip textH high at the
            // bottom for the title.
            Rectangle box = new Rectangle(pad, pad, Width - 2 * pad, Height - 2 * pad - textH);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            if (preview != null && box.Width > 0 && box.Height > 0)
            {
                // Миниатюра вписывается в рамку с сохранением пропорций
                float k = Math.Min((float)box.Width / preview.Width, (float)box.Height / preview.Height);
                // Example: a 100×70 box and a 200×100 preview give k = min(0.5, 0.7) = 0.5, so the
                // image is drawn at 100×50, 10 pixels below the box top.
                int w = (int)(preview.Width * k), h = (int)(preview.Height * k);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                g.DrawImage(preview, new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h));
            }
            else
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Theme.Round(g, Color.FromArgb(238, 240, 243), box, 6 * sc);
            }
            // Title on one centred line, cut with an ellipsis when wider than the tile; NoPrefix
            // keeps an ampersand from being treated as a mnemonic.
            TextRenderer.DrawText(g, spec.Title, Theme.Small, new Rectangle(0, Height - pad - textH, Width, textH), Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            // Assigning null through Preview disposes the bitmap the tile owns.
            if (disposing) Preview = null;
            base.Dispose(disposing);
        }
    }
}
