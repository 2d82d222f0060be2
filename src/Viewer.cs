/*
 * Lays out a toolbar of square command buttons and thin separators in a row or a column, scaled
 * for DPI. Layout must run before Hit or Find, since both read the Buttons list it fills, and it
 * must run again after a move, because button bounds are absolute.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SolleTor
{
    internal sealed class ToolButton
    {
        public Cmd Cmd;
        public Rectangle Bounds;
    }

    // Панель инструментов: группа рисования и группа действий со снимком
    internal sealed class Bar
    {
        /// <summary>
        /// Sep entries become separators and take no button.
        /// </summary>
        public static readonly Cmd[] ToolItems = { Cmd.Pen, Cmd.Line, Cmd.Arrow, Cmd.Rect, Cmd.Marker, Cmd.Text, Cmd.Blur, Cmd.Sep, Cmd.Color, Cmd.Sep, Cmd.Undo };
        public static readonly Cmd[] ActionItems = { Cmd.Upload, Cmd.Share, Cmd.Search, Cmd.Print, Cmd.Sep, Cmd.Copy, Cmd.Save, Cmd.Sep, Cmd.Close };

        public readonly Cmd[] Items;
        public readonly bool Vertical;
        public readonly float Scale;
        public Rectangle Bounds;
        public readonly List<ToolButton> Buttons = new List<ToolButton>();
        public readonly List<Rectangle> Separators = new List<Rectangle>();

        public Bar(Cmd[] items, bool vertical, float scale) { Items = items; Vertical = vertical; Scale = scale; }
        /// <summary>
        /// Button side, padding and separator spacing at a scale of 1 are 32, 4 and 9 pixels,
        /// rounded after scaling.
        /// </summary>
        public int Btn => (int)Math.Round(32 * Scale);
        public int Pad => (int)Math.Round(4 * Scale);
        public int SepSpace => (int)Math.Round(9 * Scale);

        /// <summary>
        /// The main length sums every item plus padding at both ends: ToolItems at scale 1 has 9
        /// buttons and 2 separators, giving 288 + 18 + 8 = 314 by a cross size of 40.
        /// </summary>
        public Size Size
        {
            get
            {
                int main = 0;
                foreach (var c in Items) main += c == Cmd.Sep ? SepSpace : Btn;
                int cross = Btn + Pad * 2;
                return Vertical ? new Size(cross, main + Pad * 2) : new Size(main + Pad * 2, cross);
            }
        }

        public void Layout(Point origin)
        {
            Buttons.Clear();
            Separators.Clear();
            Bounds = new Rectangle(origin, Size);
            int pos = Vertical ? origin.Y + Pad : origin.X + Pad;
            int thin = Math.Max(1, (int)Math.Round(Scale));
            foreach (var c in Items)
            {
                if (c == Cmd.Sep)
                {
                    // Each separator is a line of at least one pixel in the middle of its gap,
                    // inset by a fifth of a button at both ends.
                    int m = pos + SepSpace / 2;
                    Separators.Add(Vertical ? new Rectangle(origin.X + Pad + Btn / 5, m, Btn - 2 * (Btn / 5), thin)
                                            : new Rectangle(m, origin.Y + Pad + Btn / 5, thin, Btn - 2 * (Btn / 5)));
                    pos += SepSpace;
                }
                else
                {
                    var b = Vertical ? new Rectangle(origin.X + Pad, pos, Btn, Btn) : new Rectangle(pos, origin.Y + Pad, Btn, Btn);
                    Buttons.Add(new ToolButton { Cmd = c, Bounds = b });
                    pos += Btn;
                }
            }
        }

        /// <summary>
        /// A point outside the bar returns null at once; a point on a separator or the padding also
        /// returns null.
        /// </summary>
        public ToolButton Hit(Point p)
        {
            if (!Bounds.Contains(p)) return null;
            foreach (var b in Buttons) if (b.Bounds.Contains(p)) return b;
            return null;
        }

        /// <summary>
        /// Returns the first button for the command, or null if it is absent or Layout has not run.
        /// </summary>
        public ToolButton Find(Cmd c)
        {
            foreach (var b in Buttons) if (b.Cmd == c) return b;
            return null;
        }
    }
}
