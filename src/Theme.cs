/*
 * Holds the photo album's fixed colours, fonts and display scale, plus small helpers for rounded
 * fills and for settings layout blocks. `Scale` is read once at type initialisation from the
 * monitor at screen point (0,0), which on Windows is the primary monitor. The glyph fonts are
 * multiplied by it directly, while UI fonts are given in points. Dialogs are laid out in 96-DPI
 * pixels between `BeginDialog` and `EndDialog`, which must be called in that order.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>Цвета и шрифты фотоальбома. Размеры в коде — для 96 DPI, умножаются на Scale.</summary>
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(250, 250, 251);
        public static readonly Color Panel = Color.FromArgb(243, 244, 246);
        public static readonly Color Canvas = Color.FromArgb(32, 33, 36);
        public static readonly Color Border = Color.FromArgb(222, 224, 228);
        public static readonly Color Text = Color.FromArgb(31, 31, 31);
        public static readonly Color Muted = Color.FromArgb(110, 116, 125);
        public static readonly Color Accent = Color.FromArgb(0x25, 0x63, 0xEB);
        public static readonly Color Hover = Color.FromArgb(232, 236, 242);
        public static readonly Color Selected = Color.FromArgb(214, 228, 252);
        public static readonly Color Star = Color.FromArgb(0xF5, 0xA5, 0x24);

        /// <summary>
        /// Fixed for the whole run; moving to another monitor does not change it.
        /// </summary>
        public static readonly float Scale = Util.ScaleAt(Point.Empty);

        public static readonly Font Normal = UiFont(9);
        public static readonly Font Small = UiFont(8);
        public static readonly Font Bold = UiFont(9f, FontStyle.Bold);
        public static readonly Font Title = UiFont(11f, FontStyle.Bold);
        public static readonly Font Big = UiFont(16f);
        public static readonly Font Glyph = Icons.MakeGlyphFont(14 * Scale);
        public static readonly Font GlyphBig = Icons.MakeGlyphFont(32 * Scale);

        /// <summary>
        /// Every call creates a new `Font`, and the caller owns it.
        /// </summary>
        public static Font UiFont(float pt, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", pt, style); }

        /// <summary>скруглённый прямоугольник, залитый цветом</summary>
        public static void Round(Graphics g, Color c, Rectangle r, float radius)
        {
            using (var b = new SolidBrush(c)) Util.FillRound(g, b, r, radius);
        }

        /// <summary>диалоги раскладываются в пикселях 96 DPI: до раскладки — без автомасштаба…</summary>
        public static void BeginDialog(Form f)
        {
            // Layout stays suspended until `EndDialog` resumes it.
            f.SuspendLayout();
            f.AutoScaleMode = AutoScaleMode.None;
        }

        /// <summary>…после — один раз под настоящий DPI</summary>
        public static void EndDialog(Form f)
        {
            // Scaling is skipped when the scale is within 0.01 of 1. At 1.25, for example, an 80
            // px button becomes 100 px.
            if (Math.Abs(Scale - 1f) > 0.01f) f.Scale(new SizeF(Scale, Scale));
            f.ResumeLayout(true);
        }
    }

    /// <summary>Кирпичики страниц настроек.</summary>
    internal static class Ui
    {
        public static FlowLayoutPanel Flow(FlowDirection dir)
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = dir, WrapContents = false,
                AutoSize = dir != FlowDirection.TopDown, Padding = new Padding(12),
            };
        }

        public static TableLayoutPanel Grid(int columns)
        {
            return new TableLayoutPanel
            {
                ColumnCount = columns, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(3, 3, 3, 6),
            };
        }

        public static Label Head(string text)
        {
            // Each call makes a new semibold font for the label.
            return new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI Semibold", 10f), Margin = new Padding(3, 12, 3, 4) };
        }

        public static Label Note(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(500, 0),
                ForeColor = Color.FromArgb(0x4A, 0x4F, 0x57), Margin = new Padding(3, 2, 3, 6),
            };
        }
    }
}
