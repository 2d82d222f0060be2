using System;
using System.Drawing;

namespace SolleTor
{
    /// <summary>
    /// Операции правки над Px (32-битные ARGB). Те, что возвращают Px, делают новый растр,
    /// остальные меняют пиксели на месте. Смысл параметров закреплён: правки заново
    /// применяются из photo-meta.tsv.
    /// </summary>
    internal static class Fx
    {
        // ----- геометрия -----

        /// <summary>Поворот по часовой стрелке на 90, 180 или 270 градусов; прочие углы дают копию.</summary>
        public static Px Rotate(Px p, int deg)
        {
            int d = (deg % 360 + 360) % 360;
            int w = p.W, h = p.H;
            if (d != 90 && d != 180 && d != 270) return p.Clone();
            Px q = d == 180 ? new Px(w, h) : new Px(h, w);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int c = p.D[y * w + x];
                    if (d == 90) q.D[x * h + (h - 1 - y)] = c;
                    else if (d == 180) q.D[(h - 1 - y) * w + (w - 1 - x)] = c;
                    else q.D[(w - 1 - x) * h + y] = c;
                }
            return q;
        }

        /// <summary>Обрезка; x, y, w, h — доли ширины и высоты (0..1). Остаётся хотя бы 1×1.</summary>
        public static Px Crop(Px p, double x, double y, double w, double h)
        {
            int x0 = Util.Clamp((int)Math.Round(x * p.W), 0, p.W - 1);
            int y0 = Util.Clamp((int)Math.Round(y * p.H), 0, p.H - 1);
            int x1 = Util.Clamp((int)Math.Round((x + w) * p.W), x0 + 1, p.W);
            int y1 = Util.Clamp((int)Math.Round((y + h) * p.H), y0 + 1, p.H);
            Px q = new Px(x1 - x0, y1 - y0);
            for (int r = 0; r < q.H; r++) Array.Copy(p.D, (y0 + r) * p.W + x0, q.D, r * q.W, q.W);
            return q;
        }

        /// <summary>
        /// Выравнивание: поворот вокруг центра на deg градусов (плюс — по часовой стрелке) и
        /// обрезка до самого большого прямоугольника тех же пропорций, что целиком внутри.
        /// </summary>
        public static Px Straighten(Px p, double deg)
        {
            if (Math.Abs(deg) < 0.01) return p.Clone();
            double t = deg * Math.PI / 180, cos = Math.Cos(t), sin = Math.Sin(t);
            double ac = Math.Abs(cos), asn = Math.Abs(sin);
            // Углы прямоугольника s·W × s·H должны лечь внутрь повёрнутого W × H
            double s = Math.Min(p.W / (p.W * ac + p.H * asn), p.H / (p.W * asn + p.H * ac));
            Px q = new Px((int)(p.W * s), (int)(p.H * s));
            for (int j = 0; j < q.H; j++)
                for (int i = 0; i < q.W; i++)
                {
                    double u = i + 0.5 - q.W / 2.0, v = j + 0.5 - q.H / 2.0;
                    q.D[j * q.W + i] = Sample(p, u * cos + v * sin + p.W / 2.0 - 0.5, -u * sin + v * cos + p.H / 2.0 - 0.5);
                }
            return q;
        }

        // ----- автоисправление -----

        /// <summary>
        /// Убирает цветовой оттенок: средний цвет 2% самых светлых пикселей делается серым
        /// (каналы только поднимаются, не больше чем в 1.6 раза).
        /// </summary>
        public static void AutoColor(Px p)
        {
            int[] hist = new int[256];
            foreach (int c in p.D) hist[(int)Lum(c)]++;
            int th = 255;
            for (int acc = hist[255]; th > 0 && acc < p.D.Length * 0.02; acc += hist[--th]) { }
            double r = 0, g = 0, b = 0;
            foreach (int c in p.D)
                if ((int)Lum(c) >= th) { r += c >> 16 & 255; g += c >> 8 & 255; b += c & 255; }
            double m = Math.Max(r, Math.Max(g, b));
            if (m <= 0) return;
            Gains(p, Math.Min(1.6, m / Math.Max(1, r)), Math.Min(1.6, m / Math.Max(1, g)), Math.Min(1.6, m / Math.Max(1, b)));
        }

        /// <summary>
        /// Растягивает уровни на 0..255 одинаково для всех каналов; по 0.5% самых тёмных и самых
        /// светлых значений в счёт не идут.
        /// </summary>
        public static void AutoContrast(Px p)
        {
            long[] hist = new long[256];
            foreach (int c in p.D) { hist[c >> 16 & 255]++; hist[c >> 8 & 255]++; hist[c & 255]++; }
            long cut = (long)(p.D.Length * 3 * 0.005);
            int lo = 0, hi = 255;
            for (long acc = hist[0]; lo < 255 && acc <= cut; acc += hist[++lo]) { }
            for (long acc = hist[255]; hi > 0 && acc <= cut; acc += hist[--hi]) { }
            if (hi <= lo) return;
            int[] lut = new int[256];
            for (int i = 0; i < 256; i++) lut[i] = B((i - lo) * 255.0 / (hi - lo));
            Map(p, lut, lut, lut);
        }

        // ----- свет и цвет -----

        /// <summary>
        /// fill 0..1 — осветляет тёмное (светлое почти не трогает), highlights 0..1 — осветляет
        /// светлое, shadows 0..1 — углубляет тени, temperature -1..1 — влево холоднее (синее),
        /// вправо теплее (красный канал ×1.2, синий ×0.8 на краю).
        /// </summary>
        public static void Tune(Px p, double fill, double highlights, double shadows, double temperature)
        {
            double[] gain = { 1 + 0.2 * temperature, 1 + 0.03 * temperature, 1 - 0.2 * temperature };
            int[][] lut = new int[3][];
            for (int k = 0; k < 3; k++)
            {
                lut[k] = new int[256];
                for (int i = 0; i < 256; i++)
                {
                    double v = Math.Min(1, i / 255.0 * gain[k]);
                    v += fill * 4 * v * Math.Pow(1 - v, 4);
                    v = Math.Min(1, v);
                    v *= 1 - shadows * 0.9 * (1 - v) * (1 - v);
                    v *= 1 + highlights * 0.6 * Smooth(0.25, 1, v);
                    lut[k][i] = B(v * 255);
                }
            }
            Map(p, lut[0], lut[1], lut[2]);
        }

        /// <summary>Умножает каналы на r, g, b.</summary>
        public static void Gains(Px p, double r, double g, double b)
        {
            int[] lr = new int[256], lg = new int[256], lb = new int[256];
            for (int i = 0; i < 256; i++) { lr[i] = B(i * r); lg[i] = B(i * g); lb[i] = B(i * b); }
            Map(p, lr, lg, lb);
        }

        /// <summary>Усиления, после которых цвет c станет серым той же средней яркости.</summary>
        public static (double r, double g, double b) NeutralGains(Color c)
        {
            double r = Math.Max(1.0, c.R), g = Math.Max(1.0, c.G), b = Math.Max(1.0, c.B), m = (r + g + b) / 3;
            return (m / r, m / g, m / b);
        }

        /// <summary>В эллипсе, вписанном в рамку x, y, w, h (доли), у явно красных пикселей красный сводится к среднему зелёного и синего.</summary>
        public static void RedEye(Px p, double x, double y, double w, double h)
        {
            double rx = w * p.W / 2, ry = h * p.H / 2, cx = x * p.W + rx, cy = y * p.H + ry;
            if (rx <= 0 || ry <= 0) return;
            int x0 = Math.Max(0, (int)(cx - rx)), x1 = Math.Min(p.W - 1, (int)(cx + rx));
            int y0 = Math.Max(0, (int)(cy - ry)), y1 = Math.Min(p.H - 1, (int)(cy + ry));
            for (int j = y0; j <= y1; j++)
                for (int i = x0; i <= x1; i++)
                {
                    double dx = (i + 0.5 - cx) / rx, dy = (j + 0.5 - cy) / ry;
                    if (dx * dx + dy * dy > 1) continue;
                    int c = p.D[j * p.W + i], r = c >> 16 & 255, g = c >> 8 & 255, b = c & 255, m = (g + b) / 2;
                    if (r > 40 && r > m * 1.4) p.D[j * p.W + i] = c & unchecked((int)0xFF00FFFF) | m << 16;
                }
        }

        // ----- эффекты -----

        /// <summary>Нерезкая маска: пиксель + amount × (пиксель − размытие радиуса 1). amount 0..2.</summary>
        public static Px Sharpen(Px p, double amount)
        {
            Px q = Blur(p, 1);
            for (int i = 0; i < p.D.Length; i++)
            {
                int c = p.D[i], s = q.D[i];
                q.D[i] = Pack(c, (c >> 16 & 255) + amount * ((c >> 16 & 255) - (s >> 16 & 255)),
                    (c >> 8 & 255) + amount * ((c >> 8 & 255) - (s >> 8 & 255)),
                    (c & 255) + amount * ((c & 255) - (s & 255)));
            }
            return q;
        }

        /// <summary>Яркость в тёплый коричневый тон.</summary>
        public static void Sepia(Px p)
        {
            for (int i = 0; i < p.D.Length; i++)
            {
                double l = Lum(p.D[i]);
                p.D[i] = Pack(p.D[i], l * 1.1, l * 0.96, l * 0.76);
            }
        }

        /// <summary>Серый = (r·wr + g·wg + b·wb) / (wr + wg + wb).</summary>
        public static void BlackWhite(Px p, int wr, int wg, int wb)
        {
            int sum = Math.Max(1, wr + wg + wb);
            for (int i = 0; i < p.D.Length; i++)
            {
                int c = p.D[i];
                int l = ((c >> 16 & 255) * wr + (c >> 8 & 255) * wg + (c & 255) * wb) / sum;
                p.D[i] = Pack(c, l, l, l);
            }
        }

        /// <summary>Зерно до ±amount×32 по яркости; шум зависит только от (x, y), так что каждый раз тот же. amount 0..1.</summary>
        public static void Grain(Px p, double amount)
        {
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                {
                    uint h = (uint)(x * 374761393 + y * 668265263);
                    h = (h ^ (h >> 13)) * 1274126177;
                    h ^= h >> 16;
                    double n = amount * 32 * ((h & 0xFFFF) / 32767.5 - 1);
                    int c = p.D[y * p.W + x];
                    p.D[y * p.W + x] = Pack(c, (c >> 16 & 255) + n, (c >> 8 & 255) + n, (c & 255) + n);
                }
        }

        /// <summary>Окраска в цвет rgb (24 бита) с сохранением яркости; amount 0..1 — доля окрашенного.</summary>
        public static void Tint(Px p, int rgb, double amount)
        {
            int tr = rgb >> 16 & 255, tg = rgb >> 8 & 255, tb = rgb & 255;
            double tl = Math.Max(1, (tr * 299 + tg * 587 + tb * 114) / 1000.0);
            for (int i = 0; i < p.D.Length; i++)
            {
                int c = p.D[i];
                double k = Lum(c) / tl;
                p.D[i] = Pack(c, Mix(c >> 16 & 255, tr * k, amount), Mix(c >> 8 & 255, tg * k, amount), Mix(c & 255, tb * k, amount));
            }
        }

        /// <summary>Насыщенность: -1 — серое, 0 — как было, 1 — вдвое ярче цвета.</summary>
        public static void Saturation(Px p, double amount)
        {
            for (int i = 0; i < p.D.Length; i++)
            {
                int c = p.D[i];
                double l = Lum(c);
                p.D[i] = Pack(c, Mix(l, c >> 16 & 255, 1 + amount), Mix(l, c >> 8 & 255, 1 + amount), Mix(l, c & 255, 1 + amount));
            }
        }

        /// <summary>
        /// Мягкий фокус: середина резкая, к краям всё мягче. size 0..1 — размер резкой середины,
        /// amount 0..1 — сила размытия на краях.
        /// </summary>
        public static Px SoftFocus(Px p, double size, double amount)
        {
            Px q = Blur(p, Math.Max(1, (int)Math.Round(Math.Max(p.W, p.H) / 60.0)));
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                {
                    int i = y * p.W + x;
                    double t = amount * Smooth(size, size + 0.4, Dist(p, x, y));
                    q.D[i] = Blend(p.D[i], q.D[i], t);
                }
            return q;
        }

        /// <summary>Свечение: размытая копия накладывается «экраном». size 0..1 — радиус ореола, amount 0..1 — сила.</summary>
        public static Px Glow(Px p, double size, double amount)
        {
            Px q = Blur(p, Math.Max(1, (int)Math.Round(size * Math.Max(p.W, p.H) / 30)));
            for (int i = 0; i < p.D.Length; i++)
            {
                int c = p.D[i], s = q.D[i];
                int r = c >> 16 & 255, g = c >> 8 & 255, b = c & 255;
                q.D[i] = Pack(c, Mix(r, Screen(r, s >> 16 & 255), amount), Mix(g, Screen(g, s >> 8 & 255), amount), Mix(b, Screen(b, s & 255), amount));
            }
            return q;
        }

        /// <summary>
        /// Цвет остаётся в круге вокруг точки (x, y — доли), дальше серое. radius и softness — в
        /// долях короткой стороны: radius — цветной круг, softness — ширина перехода к серому.
        /// </summary>
        public static void FocalBw(Px p, double x, double y, double radius, double softness)
        {
            double cx = x * p.W, cy = y * p.H, m = Math.Min(p.W, p.H);
            for (int j = 0; j < p.H; j++)
                for (int i = 0; i < p.W; i++)
                {
                    double d = Math.Sqrt((i + 0.5 - cx) * (i + 0.5 - cx) + (j + 0.5 - cy) * (j + 0.5 - cy)) / m;
                    double t = d <= radius ? 0 : softness <= 0 ? 1 : Smooth(radius, radius + softness, d);
                    int c = p.D[j * p.W + i];
                    double l = Lum(c);
                    p.D[j * p.W + i] = Pack(c, Mix(c >> 16 & 255, l, t), Mix(c >> 8 & 255, l, t), Mix(c & 255, l, t));
                }
        }

        /// <summary>
        /// Оттенок сверху (как цветной градиентный светофильтр: пиксели умножаются на цвет).
        /// extent 0..1 — доля высоты, где он сходит на нет, amount 0..1 — сила у верхнего края.
        /// </summary>
        public static void GradTint(Px p, int rgb, double extent, double amount)
        {
            double tr = (rgb >> 16 & 255) / 255.0, tg = (rgb >> 8 & 255) / 255.0, tb = (rgb & 255) / 255.0;
            for (int y = 0; y < p.H; y++)
            {
                double a = extent <= 0 ? 0 : amount * Math.Max(0, 1 - (y + 0.5) / (extent * p.H));
                if (a <= 0) continue;
                for (int x = 0; x < p.W; x++)
                {
                    int c = p.D[y * p.W + x];
                    p.D[y * p.W + x] = Pack(c, (c >> 16 & 255) * (1 - a + a * tr), (c >> 8 & 255) * (1 - a + a * tg), (c & 255) * (1 - a + a * tb));
                }
            }
        }

        /// <summary>Виньетка: края темнеют. amount 0..1 — насколько темнеют углы, size 0..1 — размер нетронутой середины.</summary>
        public static void Vignette(Px p, double amount, double size)
        {
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                {
                    double k = 1 - amount * Smooth(size, size + 0.5, Dist(p, x, y));
                    int c = p.D[y * p.W + x];
                    p.D[y * p.W + x] = Pack(c, (c >> 16 & 255) * k, (c >> 8 & 255) * k, (c & 255) * k);
                }
        }

        // ----- общее -----

        // Размытие: два прохода скользящего среднего по строкам и столбцам (края повторяются).
        private static Px Blur(Px p, int r)
        {
            int[] a = (int[])p.D.Clone(), b = new int[a.Length];
            for (int pass = 0; pass < 2; pass++)
            {
                BoxPass(a, b, p.W, p.H, r, true);
                BoxPass(b, a, p.W, p.H, r, false);
            }
            return new Px(p.W, p.H, a);
        }

        private static void BoxPass(int[] s, int[] d, int w, int h, int r, bool rows)
        {
            int n = rows ? w : h, lines = rows ? h : w, step = rows ? 1 : w, div = 2 * r + 1;
            for (int l = 0; l < lines; l++)
            {
                int start = rows ? l * w : l, sr = 0, sg = 0, sb = 0;
                for (int k = -r; k <= r; k++)
                {
                    int c = s[start + Util.Clamp(k, 0, n - 1) * step];
                    sr += c >> 16 & 255; sg += c >> 8 & 255; sb += c & 255;
                }
                for (int i = 0; i < n; i++)
                {
                    d[start + i * step] = s[start + i * step] & unchecked((int)0xFF000000) | sr / div << 16 | sg / div << 8 | sb / div;
                    int add = s[start + Math.Min(n - 1, i + r + 1) * step], rem = s[start + Math.Max(0, i - r) * step];
                    sr += (add >> 16 & 255) - (rem >> 16 & 255);
                    sg += (add >> 8 & 255) - (rem >> 8 & 255);
                    sb += (add & 255) - (rem & 255);
                }
            }
        }

        // Билинейная выборка; за краем берётся крайний пиксель.
        private static int Sample(Px p, double x, double y)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            int xa = Util.Clamp(x0, 0, p.W - 1), xb = Util.Clamp(x0 + 1, 0, p.W - 1), ya = Util.Clamp(y0, 0, p.H - 1), yb = Util.Clamp(y0 + 1, 0, p.H - 1);
            int c00 = p.D[ya * p.W + xa], c10 = p.D[ya * p.W + xb], c01 = p.D[yb * p.W + xa], c11 = p.D[yb * p.W + xb];
            int res = 0;
            for (int sh = 0; sh < 32; sh += 8)
            {
                double top = (c00 >> sh & 255) * (1 - fx) + (c10 >> sh & 255) * fx;
                double bot = (c01 >> sh & 255) * (1 - fx) + (c11 >> sh & 255) * fx;
                res |= B(top * (1 - fy) + bot * fy) << sh;
            }
            return res;
        }

        private static void Map(Px p, int[] lr, int[] lg, int[] lb)
        {
            for (int i = 0; i < p.D.Length; i++)
            {
                int c = p.D[i];
                p.D[i] = c & unchecked((int)0xFF000000) | lr[c >> 16 & 255] << 16 | lg[c >> 8 & 255] << 8 | lb[c & 255];
            }
        }

        // Расстояние от середины кадра: 0 в центре, 1 в углу (эллипс по пропорциям кадра).
        private static double Dist(Px p, int x, int y)
        {
            double dx = (x + 0.5) / p.W * 2 - 1, dy = (y + 0.5) / p.H * 2 - 1;
            return Math.Sqrt((dx * dx + dy * dy) / 2);
        }

        private static int Blend(int a, int b, double t)
        {
            return Pack(a, Mix(a >> 16 & 255, b >> 16 & 255, t), Mix(a >> 8 & 255, b >> 8 & 255, t), Mix(a & 255, b & 255, t));
        }

        // Альфа берётся из c, каналы ограничиваются 0..255.
        private static int Pack(int c, double r, double g, double b)
        {
            return c & unchecked((int)0xFF000000) | B(r) << 16 | B(g) << 8 | B(b);
        }

        private static double Lum(int c) { return ((c >> 16 & 255) * 299 + (c >> 8 & 255) * 587 + (c & 255) * 114) / 1000.0; }
        private static double Mix(double a, double b, double t) { return a + (b - a) * t; }
        private static double Screen(int a, int b) { return 255 - (255 - a) * (255 - b) / 255.0; }
        private static int B(double v) { return v <= 0 ? 0 : v >= 255 ? 255 : (int)(v + 0.5); }
        private static double Lim(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }

        private static double Smooth(double e0, double e1, double x)
        {
            double t = Lim((x - e0) / (e1 - e0), 0, 1);
            return t * t * (3 - 2 * t);
        }
    }
}
