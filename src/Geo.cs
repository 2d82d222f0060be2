/*
 * Pure rectangle and point math for a selection box and its toolbars, with no UI calls.
 * HandlePoints lays out eight handles indexed clockwise from the top-left. The same indices drive
 * Resize and come back from HitHandle, so all three must agree on the numbering. FromPoints,
 * MoveWithin and Resize each keep their result inside a bounds rectangle, while Snap45 and Bounds
 * work on float points. MonitorIndex picks the screen for a selection, and PlaceBars positions two
 * toolbars around the selection on that screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SolleTor
{
    // Чистая геометрия выделения — без UI.
    internal static class Geo
    {
        // 8 ручек: 0 TL, 1 T, 2 TR, 3 R, 4 BR, 5 B, 6 BL, 7 L
        public static Point[] HandlePoints(Rectangle r)
        {
            // Midpoints use integer division, so on an odd width or height the middle handles sit
            // half a pixel left of or above the true centre.
            int mx = r.Left + r.Width / 2, my = r.Top + r.Height / 2;
            return new[]
            {
                new Point(r.Left,  r.Top   ),
                new Point(mx,      r.Top   ),
                new Point(r.Right, r.Top   ),
                new Point(r.Right, my      ),
                new Point(r.Right, r.Bottom),
                new Point(mx,      r.Bottom),
                new Point(r.Left,  r.Bottom),
                new Point(r.Left,  my      ),
            };
        }

        public static Rectangle FromPoints(Point a, Point b, bool square, Rectangle bounds)
        {
            // Signed deltas from the anchor a keep the drag direction, so a drag up or left gives
            // a negative w or h.
            int w = b.X - a.X, h = b.Y - a.Y;
            if (square)
            {
                // Square mode uses the longer side for both axes and keeps each sign: a=(10,10)
                // and b=(0,15) give w=-10 and h=5, then m=10, w=-10 and h=10, so the box spans x
                // 0..10 and y 10..20.
                int m = Math.Max(Math.Abs(w), Math.Abs(h));
                w = w < 0 ? -m : m;
                h = h < 0 ? -m : m;
            }
            var r = Rectangle.FromLTRB(
                Math.Min(a.X, a.X + w), Math.Min(a.Y, a.Y + h),
                Math.Max(a.X, a.X + w), Math.Max(a.Y, a.Y + h));
            // Clipping to bounds can cut the square on one side only, so near an edge the result
            // need not be square, and a drag entirely outside gives an empty rectangle.
            return Rectangle.Intersect(r, bounds);
        }

        public static Rectangle MoveWithin(Rectangle r, int dx, int dy, Rectangle bounds)
        {
            // The upper limit is the far bound minus the box size, which keeps the whole box
            // inside; Math.Max stops that limit from falling below the near edge when the box is
            // larger than bounds.
            int x = Util.Clamp(r.X + dx, bounds.Left, Math.Max(bounds.Left, bounds.Right - r.Width));
            int y = Util.Clamp(r.Y + dy, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - r.Height));
            // The size is capped to bounds, so an oversized box is shrunk rather than pushed
            // outside.
            return new Rectangle(x, y, Math.Min(r.Width, bounds.Width), Math.Min(r.Height, bounds.Height));
        }

        public static Rectangle Resize(Rectangle r, int h, int dx, int dy, Rectangle bounds)
        {
            int l = r.Left, t = r.Top, ri = r.Right, b = r.Bottom;
            // Corner handles move two edges and side handles one; any other value of h leaves all
            // edges as they are, and only normalization and clipping apply.
            switch (h)
            {
                case 0: l += dx; t += dy; break;
                case 1:          t += dy; break;
                case 2: ri += dx; t += dy; break;
                case 3: ri += dx;          break;
                case 4: ri += dx; b += dy; break;
                case 5:          b += dy; break;
                case 6: l += dx; b += dy; break;
                case 7: l += dx;          break;
            }
            // Min/max normalization lets an edge dragged past its opposite flip the box instead of
            // giving a negative size: r=(10,10,20,20) with handle 3 and dx=-30 puts the right edge
            // at 0, which gives x 0..10.
            var res = Rectangle.FromLTRB(Math.Min(l, ri), Math.Min(t, b), Math.Max(l, ri), Math.Max(t, b));
            res = Rectangle.Intersect(res, bounds);
            // Clipping to bounds can leave a zero size, so each side is forced back to at least 1.
            if (res.Width < 1) res.Width = 1;
            if (res.Height < 1) res.Height = 1;
            return res;
        }

        // Hit-test по 8 ручкам и кромкам выделения. -1 — мимо.
        public static int HitHandle(Rectangle r, Point p, int tol)
        {
            var hp = HandlePoints(r);
            // На сверхтонком выделении уголки смыкаются по обеим осям сразу:
            // тогда ручки стороны не ловим и сужаем угловую тень.
            bool thinH = r.Width  < tol * 4;
            bool thinV = r.Height < tol * 4;
            // With tol=8, a box narrower or shorter than 32 pixels counts as thin; a 12×100 box
            // then gets tolCorner = max(2, min(8, 12/4)) = 3.
            int tolCorner = (thinH || thinV) ? Math.Max(2, Math.Min(tol, Math.Min(r.Width, r.Height) / 4)) : tol;
            // Corners are tested before sides and edges, so where the zones overlap the corner
            // wins.
            for (int i = 0; i < 8; i += 2) // углы
                if (Math.Abs(p.X - hp[i].X) <= tolCorner && Math.Abs(p.Y - hp[i].Y) <= tolCorner)
                    return i;
            for (int i = 1; i < 8; i += 2) // стороны (на вырожденном направлении пропускаем)
            {
                // Top and bottom middles are skipped when the width is small, and left and right
                // middles when the height is small.
                if (((i == 1 || i == 5) && thinH) || ((i == 3 || i == 7) && thinV)) continue;
                if (Math.Abs(p.X - hp[i].X) <= tol && Math.Abs(p.Y - hp[i].Y) <= tol)
                    return i;
            }
            // Edge strips are half the handle tolerance but at least 2 pixels wide, and they reach
            // e past the corners along each edge.
            int e = Math.Max(2, tol / 2);
            bool withinY = p.Y >= r.Top - e && p.Y <= r.Bottom + e;
            bool withinX = p.X >= r.Left - e && p.X <= r.Right + e;
            // Left is tested before right and top before bottom, so on a box no wider than 2e the
            // left or top edge wins.
            if (!thinV && withinY && Math.Abs(p.X - r.Left) <= e) return 7;
            if (!thinV && withinY && Math.Abs(p.X - r.Right) <= e) return 3;
            if (!thinH && withinX && Math.Abs(p.Y - r.Top) <= e) return 1;
            if (!thinH && withinX && Math.Abs(p.Y - r.Bottom) <= e) return 5;
            return -1;
        }

        // Угол с шагом 45° от начала — для линии/стрелки/указателя с Shift.
        public static PointF Snap45(PointF a, PointF b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Below one pixel of length the angle is unstable, so b is returned unchanged.
            if (len < 1) return b;
            // The angle is rounded to the nearest multiple of π/4 while the length is kept: from
            // (0,0) to (10,3) the angle of about 0.29 rad rounds to 0, which gives (10.44, 0).
            double ang = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            return new PointF((float)(a.X + Math.Cos(ang) * len), (float)(a.Y + Math.Sin(ang) * len));
        }

        public static RectangleF Bounds(IEnumerable<PointF> pts, float pad)
        {
            // The extremes start inverted so the first point sets all four; an empty sequence
            // leaves x0 > x1, and the check below then returns RectangleF.Empty.
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var p in pts)
            {
                if (p.X < x0) x0 = p.X; if (p.Y < y0) y0 = p.Y;
                if (p.X > x1) x1 = p.X; if (p.Y > y1) y1 = p.Y;
            }
            if (x0 > x1) return RectangleF.Empty;
            // pad is added on every side.
            return RectangleF.FromLTRB(x0 - pad, y0 - pad, x1 + pad, y1 + pad);
        }

        // Индекс монитора, в котором основная часть выделения r.
        public static int MonitorIndex(IList<Rectangle> monitors, Rectangle r)
        {
            int best = 0; long bestArea = -1;
            for (int i = 0; i < monitors.Count; i++)
            {
                var inter = Rectangle.Intersect(monitors[i], r);
                // The area is computed in long so large rectangles cannot overflow int; because
                // the test is strict, a tie keeps the earlier monitor.
                long area = (long)inter.Width * inter.Height;
                if (area > bestArea) { bestArea = area; best = i; }
            }
            // With an empty list both loops are skipped and index 0 is returned.
            if (bestArea > 0) return best;
            // Выделение целиком вне всех мониторов: ближайший к центру выделения.
            var c = new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
            double bd = double.MaxValue;
            for (int i = 0; i < monitors.Count; i++)
            {
                var m = monitors[i];
                // The distance along an axis is zero where the centre lies within the monitor's
                // span; the squared distance is enough for comparing.
                double dx = Math.Max(0, Math.Max(m.Left - c.X, c.X - m.Right));
                double dy = Math.Max(0, Math.Max(m.Top - c.Y, c.Y - m.Bottom));
                double d = dx * dx + dy * dy;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        // Панели вне выделения, где на мониторе хватает места; фолбэк — поверх
        // выделения. Возвращает прямоугольники.
        public static (Rectangle vbar, Rectangle hbar) PlaceBars(
            Rectangle sel, Size vs, Size hs, Rectangle mon, int gap)
        {
            // Вертикальная панель — справа от выделения, иначе слева, иначе поверх.
            int vx; bool fallback = false;
            // The right side is preferred, then the left; the fallback puts the bar inside the
            // selection at its right edge.
            if (sel.Right + gap + vs.Width <= mon.Right) vx = sel.Right + gap;
            else if (sel.Left - gap - vs.Width >= mon.Left) vx = sel.Left - gap - vs.Width;
            else { vx = sel.Right - gap - vs.Width; fallback = true; } // фолбэк: внутри выделения у правой кромки
            vx = Util.Clamp(vx, mon.Left, mon.Right - vs.Width);
            // На фолбэке панель поднимаем над нижней кромкой выделения на зазор.
            int vy = fallback ? sel.Bottom - gap - vs.Height : sel.Bottom - vs.Height;
            vy = Util.Clamp(vy, mon.Top, mon.Bottom - vs.Height);
            var v = new Rectangle(vx, vy, vs.Width, vs.Height);

            int hy;
            // The horizontal bar goes below, then above, then inside just over the selection's
            // bottom edge.
            if (sel.Bottom + gap + hs.Height <= mon.Bottom) hy = sel.Bottom + gap;
            else if (sel.Top - gap - hs.Height >= mon.Top) hy = sel.Top - gap - hs.Height;
            else hy = sel.Bottom - gap - hs.Height;
            hy = Util.Clamp(hy, mon.Top, mon.Bottom - hs.Height);
            // The bar is right-aligned with the selection, as far as the monitor allows.
            int hx = Util.Clamp(sel.Right - hs.Width, mon.Left, mon.Right - hs.Width);
            var h = new Rectangle(hx, hy, hs.Width, hs.Height);

            // The search below runs only when the two bars collide.
            if (!v.IntersectsWith(h)) return (v, h);

            // Конфликт панелей: перебираем расклады и выбираем
            // с наименьшим перекрытием вертикальной панели
            int[] xs = { hx, v.Left - gap - hs.Width, v.Right + gap, sel.Left };
            // Six rows by four columns give 24 candidates, tried row by row: the first one that
            // clears the padded vertical bar is returned at once, otherwise the one with the least
            // overlap is kept.
            int[] ys = { hy, sel.Bottom + gap, sel.Top - gap - hs.Height,
                sel.Bottom - gap - hs.Height, v.Bottom + gap, v.Top - gap - hs.Height };
            var best = h; long bestArea = long.MaxValue;
            foreach (int by in ys)
                foreach (int bx in xs)
                {
                    var c = new Rectangle(Util.Clamp(bx, mon.Left, mon.Right - hs.Width),
                        Util.Clamp(by, mon.Top, mon.Bottom - hs.Height), hs.Width, hs.Height);
                    // Лёгкий зазор вокруг вертикальной панели
                    var overlap = Rectangle.Intersect(c, Util.Inflate(v, gap / 2));
                    long a = (long)overlap.Width * overlap.Height;
                    if (a == 0) return (v, c);
                    if (a < bestArea) { bestArea = a; best = c; }
                }
            // Свободного расклада нет: вертикальную панель ставим над горизонтальной
            v.Y = Util.Clamp(best.Top - gap - vs.Height, mon.Top, mon.Bottom - vs.Height);
            return (v, best);
        }
    }
}
