/*
 * Tests of the Fx pixel operations and the Edits chain on Px images, whose D array holds packed
 * ARGB ints row by row. Argb packs an opaque colour, and R, G and B unpack channels for the
 * checks. The tests cover rotation and crop by shares, straightening, grey-balancing gains and
 * auto colour, weighted black and white, red-eye inside an ellipse, auto contrast, tuning, every
 * EffectSpec surviving a round trip through text, and a parsed chain rendered through a Bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SolleTor;
using Xunit;

namespace SolleTor.Tests
{
    public class FxTests
    {
        /// <summary>
        /// unchecked is needed because 0xFF000000 is above int.MaxValue. Shifts bind tighter than
        /// |, so each channel lands in its own byte.
        /// </summary>
        private static int Argb(int r, int g, int b) { return unchecked((int)0xFF000000) | r << 16 | g << 8 | b; }
        /// <summary>
        /// Shift binds tighter than &amp;, so this reads (c &gt;&gt; 16) &amp; 255.
        /// </summary>
        private static int R(int c) { return c >> 16 & 255; }
        private static int G(int c) { return c >> 8 & 255; }
        private static int B(int c) { return c & 255; }

        private static Px Fill(int w, int h, int c)
        {
            Px p = new Px(w, h);
            for (int i = 0; i < p.D.Length; i++) p.D[i] = c;
            return p;
        }

        [Fact]
        public void Rotate_turns_clockwise_and_crop_cuts_by_shares()
        {
            // 3×2: значения 0..5 по строкам
            Px p = new Px(3, 2, new[] { 0, 1, 2, 3, 4, 5 });
            Px r90 = Fx.Rotate(p, 90);
            Assert.Equal((2, 3), (r90.W, r90.H));
            // Rows [0 1 2] and [3 4 5] turned clockwise become a 2×3 image with rows [3 0], [4 1]
            // and [5 2].
            Assert.Equal(new[] { 3, 0, 4, 1, 5, 2 }, r90.D);
            Assert.Equal(new[] { 5, 4, 3, 2, 1, 0 }, Fx.Rotate(p, 180).D);
            // Turning 270° reads the right column downward first, giving rows [2 5], [1 4] and [0
            // 3].
            Assert.Equal(new[] { 2, 5, 1, 4, 0, 3 }, Fx.Rotate(p, 270).D);

            // The arguments are x, y, width and height as shares: on 4×2 this keeps x from 2 and y
            // from 1, size 2×1, that is pixels 6 and 7.
            Px c = Fx.Crop(new Px(4, 2, new[] { 0, 1, 2, 3, 4, 5, 6, 7 }), 0.5, 0.5, 0.5, 0.5);
            Assert.Equal((2, 1), (c.W, c.H));
            Assert.Equal(new[] { 6, 7 }, c.D);
        }

        [Fact]
        public void Straighten_keeps_the_aspect_and_cuts_inside_the_photo()
        {
            // A uniform colour is turned by 10°. A result smaller than 300×200 with a ratio of 1.5
            // and no other colour shows the crop stays inside the rotated picture.
            Px s = Fx.Straighten(Fill(300, 200, Argb(10, 200, 30)), 10);
            Assert.True(s.W < 300 && s.H < 200);
            Assert.InRange((double)s.W / s.H, 1.49, 1.51);
            // Ни одного пикселя из-за края кадра
            Assert.All(s.D, c => Assert.Equal(Argb(10, 200, 30), c));
        }

        [Fact]
        public void Neutral_gains_and_auto_color_make_the_grey_grey()
        {
            int tinted = Argb(150, 165, 200);
            (double r, double g, double b) = Fx.NeutralGains(Color.FromArgb(tinted));
            Px p = Fill(4, 4, tinted);
            Fx.Gains(p, r, g, b);
            Assert.InRange(R(p.D[0]) - B(p.D[0]), -1, 1);
            Assert.InRange(G(p.D[0]) - B(p.D[0]), -1, 1);

            // Светлое пятно с синим оттенком на тёмном зелёном фоне: пятно становится серым
            Px scene = Fill(10, 10, Argb(30, 90, 40));
            // The first 20 pixels are the top two rows of the 10-wide image, a tinted patch the
            // auto colour must turn grey.
            for (int i = 0; i < 20; i++) scene.D[i] = tinted;
            Fx.AutoColor(scene);
            Assert.InRange(R(scene.D[0]) - B(scene.D[0]), -1, 1);
            Assert.InRange(G(scene.D[0]) - B(scene.D[0]), -1, 1);
        }

        [Fact]
        public void Black_white_uses_the_weights()
        {
            Px p = Fill(1, 1, Argb(200, 100, 50));
            Fx.BlackWhite(p, 299, 587, 114);
            // 200·299 + 100·587 + 50·114 = 124200, and divided by the weight sum of 1000 this
            // gives 124.
            Assert.Equal(Argb(124, 124, 124), p.D[0]);
            // Фильтр по красному каналу: вес (255, 1, 1) — серый почти равен красному
            p = Fill(1, 1, Argb(200, 100, 50));
            Fx.BlackWhite(p, 255, 1, 1);
            // 200·255 + 100 + 50 = 51150, and divided by the weight sum of 257 this gives 199.
            Assert.Equal(199, R(p.D[0]));
        }

        [Fact]
        public void Red_eye_fixes_red_inside_the_ellipse_only()
        {
            int red = Argb(220, 30, 40);
            Px p = Fill(10, 10, red);
            // The box spans 0.2–0.8 of 10 pixels, that is 2–8. The centre's red drops to 35, the
            // average of its green 30 and blue 40.
            Fx.RedEye(p, 0.2, 0.2, 0.6, 0.6);
            Assert.Equal(Argb(35, 30, 40), p.D[5 * 10 + 5]);
            // Углы рамки вне эллипса и всё снаружи рамки не тронуты
            Assert.Equal(red, p.D[2 * 10 + 2]);
            Assert.Equal(red, p.D[0]);
            Assert.Equal(red, p.D[9 * 10 + 9]);
        }

        [Fact]
        public void Auto_contrast_stretches_past_a_few_extreme_pixels()
        {
            Px p = new Px(1000, 1);
            // The ramp runs from 80 to 170, with a black and a white pixel at the ends that the
            // stretch must look past.
            for (int i = 0; i < 1000; i++) { int v = 80 + i * 90 / 999; p.D[i] = Argb(v, v, v); }
            p.D[0] = Argb(0, 0, 0);
            p.D[999] = Argb(255, 255, 255);
            Fx.AutoContrast(p);
            // Pixel 10 is still 80 and pixel 990 about 169, so they map to near 0 and near 255
            // only if the two extreme pixels are ignored.
            Assert.InRange(R(p.D[10]), 0, 6);
            Assert.InRange(R(p.D[990]), 249, 255);
        }

        [Fact]
        public void Tune_fill_lifts_darks_only_and_temperature_warms()
        {
            Px p = new Px(2, 1, new[] { Argb(40, 40, 40), Argb(255, 255, 255) });
            // The first argument lifts a dark 40 above 80 but leaves white as it is.
            Fx.Tune(p, 1, 0, 0, 0);
            Assert.True(R(p.D[0]) > 80);
            Assert.Equal(Argb(255, 255, 255), p.D[1]);

            p = Fill(1, 1, Argb(128, 128, 128));
            Fx.Tune(p, 0, 0, 1, 0);
            Assert.True(R(p.D[0]) < 110);

            p = Fill(1, 1, Argb(128, 128, 128));
            Fx.Tune(p, 0, 0, 0, 1);
            // The fourth argument warms mid grey: red rises above 140 while blue falls below 116.
            Assert.True(R(p.D[0]) > 140 && B(p.D[0]) < 116);
        }

        [Fact]
        public void Every_effect_spec_builds_an_op_that_edits_apply_reads_back_the_same_every_time()
        {
            Px src = new Px(24, 16);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 24; x++) src.D[y * 24 + x] = Argb(40 + x * 8, 60 + y * 10, 200 - x * 6);

            Assert.Equal(13, EffectSpec.All.Length);
            foreach (EffectSpec s in EffectSpec.All)
            {
                // Each spec's default is written as text and parsed back into exactly one op of
                // the same kind.
                EditOp op = Edits.Parse(s.Default().ToString()).Single();
                Assert.Equal(s.Kind, op.Kind);
                Px a = Edits.Apply(src, new List<EditOp> { op });
                Assert.NotEqual(src.D, a.D);
                // Зерно и прочее — одинаковы при каждом показе
                Assert.Equal(a.D, Edits.Apply(src, new List<EditOp> { s.Default() }).D);
            }

            // Ч/Б с красным фильтром: синее темнеет сильнее, чем в обычном Ч/Б
            EffectSpec filter = EffectSpec.All.Single(s => s.Kind == "bwfilter");
            Px blue = Fill(1, 1, Argb(40, 60, 220));
            int plain = R(Edits.Apply(blue, new List<EditOp> { new EditOp("bw") }).D[0]);
            int red = R(Edits.Apply(blue, new List<EditOp> { filter.Build(new[] { 1.0 }, 0xFF0000, PointF.Empty) }).D[0]);
            // For a blue pixel a red filter must give a grey at least 10 below plain black and
            // white.
            Assert.True(red < plain - 10);

            // Ч/Б с фокусом: цвет остаётся у выбранной точки, вдали серое
            EffectSpec focal = EffectSpec.All.Single(s => s.Kind == "focalbw");
            Px f = Edits.Apply(src, new List<EditOp> { focal.Build(new[] { 0.2, 0.1 }, -1, new PointF(0.1f, 0.1f)) });
            // The focus at (0.1, 0.1) of 24×16 falls near pixel (2, 1), while (23, 15) is the far
            // corner.
            int near = f.D[1 * 24 + 2], far = f.D[15 * 24 + 23];
            Assert.NotEqual(R(near), B(near));
            Assert.True(R(far) == G(far) && G(far) == B(far));
        }

        [Fact]
        public void An_edit_chain_from_text_is_rendered_in_order()
        {
            Px p = new Px(4, 2);
            for (int i = 0; i < 8; i++) p.D[i] = Argb(i * 30, 100, 200);
            using (Bitmap src = p.ToBitmap())
            using (Bitmap r = Edits.Apply(src, Edits.Parse("rot:90;crop:0,0,0.5,1;sepia")))
            {
                // Turning 4×2 by 90° gives 2×4, and cropping to the left half leaves 1×4.
                Assert.Equal(new Size(1, 4), r.Size);
                // После поворота левый столбец — нижняя строка исходника (пиксели 4..7), затем сепия
                Px q = Px.From(r);
                // The surviving column is the original bottom row, read from top to bottom as
                // pixels 4 to 7.
                Px want = new Px(1, 4, new[] { p.D[4], p.D[5], p.D[6], p.D[7] });
                Fx.Sepia(want);
                Assert.Equal(want.D, q.D);
            }
        }
    }
}
