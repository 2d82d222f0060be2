/*
 * Paints toolbar button icons and supplies their tooltips. Whether Segoe MDL2 Assets is installed
 * is checked once, and MakeGlyphFont and Glyph switch between that icon font and Segoe UI with
 * plain characters. Draw renders Line, Arrow, Rect, Text, Blur and Color as shapes scaled by s,
 * draws Upload as a glyph with a drawn arrow on top, and sends other commands to DrawGlyph. Tip
 * returns tooltip text; for Upload and Search the text depends on the Settings passed in.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SolleTor
{
    /// <summary>
    /// Иконки тулбара. Иконочный шрифт Segoe MDL2 (встроен в Windows) — векторные
    /// символы редактора. Если шрифта нет (очень старый Windows) — вместо него рисуются
    /// простые векторные фигуры. Ни один путь файлов не затрагивает.
    /// </summary>
    internal static class Icons
    {
        /// <summary>
        /// This is evaluated once, when the class is first used, and every later call reuses the
        /// result.
        /// </summary>
        private static readonly bool HasMdl2 = CheckFont("Segoe MDL2 Assets");

        private static bool CheckFont(string name)
        {
            // Constructing a FontFamily for a font that is not installed throws, so catching the
            // exception serves as the absence test.
            try { using (new FontFamily(name)) { return true; } } catch { return false; }
        }

        public static Font MakeGlyphFont(float px)
        {
            // The fallback is bold Segoe UI at 80% of the requested pixel size; for example, 20 px
            // becomes 16 px.
            if (!HasMdl2) return new Font("Segoe UI", px * 0.8f, FontStyle.Bold, GraphicsUnit.Pixel);
            return new Font("Segoe MDL2 Assets", px, GraphicsUnit.Pixel);
        }

        private static string Glyph(Cmd c)
        {
            // Without the icon font, commands map to ordinary Unicode symbols or letters. Commands
            // not listed get an empty string, which DrawGlyph skips.
            if (!HasMdl2)
            {
                switch (c)
                {
                    case Cmd.Pen: return "✎"; case Cmd.Marker: return "M"; case Cmd.Undo: return "↶";
                    case Cmd.Upload: return "☁"; case Cmd.Share: return "⇪"; case Cmd.Search: return "?";
                    case Cmd.Print: return "P"; case Cmd.Copy: return "C"; case Cmd.Save: return "S";
                    case Cmd.Close: return "✕"; default: return "";
                }
            }
            switch (c)
            {
                case Cmd.Pen: return Glyphs.Edit;
                case Cmd.Marker: return "\uE7E6";
                case Cmd.Undo: return Glyphs.Undo;
                case Cmd.Upload: return Glyphs.Cloud;
                case Cmd.Share: return Glyphs.Share;
                case Cmd.Search: return Glyphs.Search;
                case Cmd.Print: return Glyphs.Print;
                case Cmd.Copy: return Glyphs.Copy;
                case Cmd.Save: return Glyphs.Save;
                case Cmd.Close: return Glyphs.Close;
                default: return "";
            }
        }

        public static void Draw(Graphics g, Cmd c, Rectangle cell, Color fg, Color swatch, float s, Font glyphFont, Font textFont)
        {
            // The state is restored at the end, so the smoothing and text-rendering settings
            // changed here do not carry over to the caller's later painting.
            GraphicsState prev = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            float cx = cell.Left + cell.Width / 2f;
            float cy = cell.Top + cell.Height / 2f;
            // r is the layout unit for the drawn shapes: 8 px at s = 1 and 12 px at s = 1.5. Each
            // shape is positioned as fractions of r around the cell centre.
            float r = 8f * s;
            // The stroke scales with s but never drops below 1.4 px. The Line, Arrow and Rect
            // shapes use this pen, and fill is used for the arrowhead, the text and the solid
            // squares.
            using (Pen pen = new Pen(fg, Math.Max(1.4f, 1.7f * s)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush fill = new SolidBrush(fg))
            {
                switch (c)
                {
                    case Cmd.Line:
                        g.DrawLine(pen, cx - r * 0.85f, cy + r * 0.85f, cx + r * 0.85f, cy - r * 0.85f);
                        break;
                    case Cmd.Arrow:
                        {
                            PointF a = new PointF(cx - r * 0.85f, cy + r * 0.85f);
                            PointF b = new PointF(cx + r * 0.85f, cy - r * 0.85f);
                            // The shaft stops 0.35r back from the tip along the diagonal, a point
                            // that lies inside the filled triangular head drawn next.
                            g.DrawLine(pen, a, new PointF(b.X - r * 0.35f, b.Y + r * 0.35f));
                            g.FillPolygon(fill, new[] { b, new PointF(b.X - r * 0.95f, b.Y + r * 0.15f), new PointF(b.X - r * 0.15f, b.Y + r * 0.95f) });
                            break;
                        }
                    case Cmd.Rect:
                        g.DrawRectangle(pen, cx - r * 0.9f, cy - r * 0.7f, r * 1.8f, r * 1.4f);
                        break;
                    case Cmd.Text:
                        using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString("T", textFont, fill, new RectangleF(cell.X, cell.Y + 1, cell.Width, cell.Height), sf);
                        break;
                    case Cmd.Blur:
                        {
                            // Draws a 3×3 checkerboard 1.86r wide, centred on the cell. Squares
                            // where xx + yy is even use the solid brush; the others use fg at
                            // alpha 80.
                            float square = r * 0.62f;
                            using (SolidBrush sb = new SolidBrush(Color.FromArgb(80, fg)))
                                for (int yy = 0; yy < 3; yy++)
                                    for (int xx = 0; xx < 3; xx++)
                                        g.FillRectangle((xx + yy) % 2 == 0 ? fill : sb, cx - square * 1.5f + xx * square, cy - square * 1.5f + yy * square, square, square);
                            break;
                        }
                    case Cmd.Color:
                        {
                            float rr = r * 0.95f;
                            // Shows the current swatch colour as a filled circle of radius 0.95r.
                            // It is outlined by a translucent black ring at least 1 px wide.
                            using (SolidBrush sb = new SolidBrush(swatch))
                                g.FillEllipse(sb, cx - rr, cy - rr, rr * 2, rr * 2);
                            using (Pen ring = new Pen(Color.FromArgb(90, 0, 0, 0), Math.Max(1f, s)))
                                g.DrawEllipse(ring, cx - rr, cy - rr, rr * 2, rr * 2);
                            break;
                        }
                    case Cmd.Upload:
                        // Значок «Облако»
                        DrawGlyph(g, Glyph(c), glyphFont, fill, cell);
                        // An upward arrow is drawn over the cloud glyph. The shaft runs from 0.45r
                        // below centre to 0.12r above it, and the head arms reach 0.32r to each
                        // side and 0.3r down.
                        using (Pen arrow = new Pen(fg, Math.Max(1.3f, 1.5f * s)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        {
                            float by = cy + r * 0.45f, ay = cy - r * 0.12f;
                            g.DrawLine(arrow, cx, by, cx, ay);
                            g.DrawLines(arrow, new[] { new PointF(cx - r * 0.32f, ay + r * 0.3f), new PointF(cx, ay), new PointF(cx + r * 0.32f, ay + r * 0.3f) });
                        }
                        break;
                    default:
                        DrawGlyph(g, Glyph(c), glyphFont, fill, cell);
                        break;
                }
            }
            g.Restore(prev);
        }

        private static void DrawGlyph(Graphics g, string ch, Font f, Brush b, Rectangle cell)
        {
            // An empty glyph string draws nothing; this is how commands without a glyph are
            // skipped.
            if (ch.Length == 0) return;
            // GenericTypographic drops the default padding around the string, and both alignments
            // are then centred within the cell.
            using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(ch, f, b, new RectangleF(cell.X, cell.Y, cell.Width, cell.Height), sf);
        }

        public static string Tip(Cmd c, Settings st)
        {
            switch (c)
            {
                case Cmd.Pen: return "Карандаш  (P)";
                case Cmd.Line: return "Линия  (L)";
                case Cmd.Arrow: return "Стрелка  (A)";
                case Cmd.Rect: return "Прямоугольник  (R)";
                case Cmd.Marker: return "Маркер  (M)";
                case Cmd.Text: return "Текст  (T)";
                case Cmd.Blur: return "Размытие — скрыть данные  (B)";
                case Cmd.Color: return "Цвет";
                case Cmd.Undo: return "Отменить  (Ctrl+Z)";
                // Upload wording depends on whether the cloud is connected. For Search, only the
                // exact value "yandex" selects Yandex, and any other value, including null, shows
                // Google.
                case Cmd.Upload: return st.CloudConnected ? "Загрузить в Облако и скопировать ссылку  (Ctrl+D)" : "Загрузить в Облако  (Ctrl+D) — нужно подключить";
                case Cmd.Share: return "Поделиться ссылкой";
                case Cmd.Search: return st.Search == "yandex" ? "Найти похожие в Яндекс Картинках" : "Найти похожие в Google";
                case Cmd.Print: return "Печать  (Ctrl+P)";
                case Cmd.Copy: return "Копировать  (Ctrl+C)";
                case Cmd.Save: return "Сохранить  (Ctrl+S)";
                case Cmd.Close: return "Закрыть  (Esc)";
                default: return "";
            }
        }
    }
}
