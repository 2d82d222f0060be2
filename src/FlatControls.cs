/*
 * Owner-drawn controls in the app's flat style, sized and coloured through Theme and Theme.Scale.
 * FlatButton sizes itself to its glyph and caption and paints hover, pressed, checked and accent
 * states. FlatSlider maps a double between Minimum and Maximum to a thumb position and back.
 * NavList lays out NavItem rows under section headers, scrolls with its own scrollbar, and reports
 * selection and right-click menu requests through events. Each redraws through Invalidate and
 * paints everything itself in OnPaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>Плоская кнопка фотоальбома: значок иконочного шрифта и подпись, подсветка под мышью.</summary>
    internal sealed class FlatButton : Control
    {
        /// <summary>
        /// One ToolTip instance shared by every FlatButton.
        /// </summary>
        private static readonly ToolTip Tips = new ToolTip { InitialDelay = 600, ShowAlways = true };

        private string glyph, caption, tip;
        private bool accent, isChecked, mirror, leftAlign, hot, down;
        private Color? glyphColor;

        public FlatButton(string glyph, string caption, string tip = null)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            this.glyph = glyph ?? "";
            this.caption = caption ?? "";
            Font = Theme.Normal;
            Cursor = Cursors.Hand;
            Margin = new Padding(S(2), 0, S(2), 0);
            Height = S(32);
            Tip = tip;
            AutoSizeNow();
        }

        /// <summary>
        /// Scales design pixels to screen pixels: at Theme.Scale 1.5, S(20) = 30.
        /// </summary>
        private static int S(float v) => (int)Math.Round(v * Theme.Scale);

        public bool Accent { get => accent; set { accent = value; Invalidate(); } }
        public bool Checked { get => isChecked; set { isChecked = value; Invalidate(); } }
        public bool MirrorGlyph { get => mirror; set { mirror = value; Invalidate(); } }
        public bool LeftAlign { get => leftAlign; set { leftAlign = value; Invalidate(); } }
        public Color? GlyphColor { get => glyphColor; set { glyphColor = value; Invalidate(); } }
        /// <summary>0 — ширина по содержимому</summary>
        public int FixedWidth { get; set; }

        // значок или подпись могут появиться и исчезнуть — ширина следует за ними
        public string Glyph { get => glyph; set { glyph = value ?? ""; AutoSizeNow(); Invalidate(); } }
        public string Caption { get => caption; set { caption = value ?? ""; AutoSizeNow(); Invalidate(); } }

        public string Tip
        {
            get => tip;
            // An empty tip is passed as null, which removes this button's tooltip.
            set { tip = value; Tips.SetToolTip(this, string.IsNullOrEmpty(value) ? null : value); }
        }

        // с подписью кнопка занимает подпись + 48 (поля внутри и снаружи): так её считает LibraryForm.OnResize
        private int Pad => S(caption.Length > 0 ? 10 : 6);
        private int GlyphW => glyph.Length > 0 ? S(20) : 0;
        private int Gap => glyph.Length > 0 && caption.Length > 0 ? S(4) : 0;
        /// <summary>
        /// Caption width measured without padding in the current Font; the glyph column has a fixed
        /// width whatever the glyph is.
        /// </summary>
        private int TextW => caption.Length > 0 ? TextRenderer.MeasureText(caption, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width : 0;

        public void AutoSizeNow()
        {
            // Example at scale 1 with a glyph and a 60-pixel caption: 2·10 + 20 + 4 + 60 = 104. A
            // glyph alone gives 2·6 + 20 = 32, and the Math.Max keeps the width at least the
            // height. Setting FixedWidth does not resize by itself; it applies on the next call
            // here.
            Width = FixedWidth > 0 ? FixedWidth : Math.Max(Height, Pad * 2 + GlyphW + Gap + TextW);
        }

        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); AutoSizeNow(); }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
        /// <summary>
        /// Leaving also clears the pressed state, so a press dragged off the button stops looking
        /// pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = down = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
        /// <summary>
        /// Disabling drops hover and press, so the button does not keep a highlight when enabled
        /// again.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); if (!Enabled) hot = down = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Cleared with the parent's colour so the corners outside the rounded shape match what
            // is behind the button.
            g.Clear(Parent?.BackColor ?? Theme.Panel);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var box = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fore = Enabled ? Theme.Text : Color.FromArgb(170, 174, 180);
            // Fill priority: accent first, then pressed, then checked (darker when hovered), then
            // hover. A plain button in none of these states gets no fill.
            if (accent)
            {
                // залитая акцентом: под мышью темнее, выключенная — бледнее
                var c = !Enabled ? Color.FromArgb(150, 180, 240) : down ? Color.FromArgb(0x1D, 0x4E, 0xD8) : hot ? Color.FromArgb(0x1E, 0x56, 0xE0) : Theme.Accent;
                Theme.Round(g, c, box, 6 * Theme.Scale);
                fore = Color.White;
            }
            else if (down) Theme.Round(g, Theme.Selected, box, 6 * Theme.Scale);
            else if (isChecked) Theme.Round(g, hot ? Theme.Selected : Color.FromArgb(224, 233, 250), box, 6 * Theme.Scale);
            else if (hot) Theme.Round(g, Theme.Hover, box, 6 * Theme.Scale);
            // Checked plain buttons also get a half-transparent accent outline.
            if (isChecked && !accent)
                using (var pen = new Pen(Color.FromArgb(120, Theme.Accent))) { g.DrawPath(pen, Util.RoundPath(box, 6 * Theme.Scale)); }
            g.SmoothingMode = SmoothingMode.None;

            int content = GlyphW + Gap + TextW;
            // Content is centred unless LeftAlign, which starts it at the inner padding. Math.Max
            // stops it starting left of zero when it is wider than the button.
            int x = leftAlign ? Pad : Math.Max(0, (Width - content) / 2);
            if (glyph.Length > 0)
            {
                var gr = new Rectangle(x, 0, GlyphW, Height);
                // Disabled buttons ignore GlyphColor and use the grey text colour.
                var gc = !Enabled ? fore : glyphColor ?? fore;
                if (mirror)
                {
                    // «повернуть влево» — тот же значок, отражённый по горизонтали
                    var keep = g.Transform;
                    // Translating and then scaling by −1 maps x to 2·Left + Width − x, which flips
                    // the glyph box onto itself: with Left 10 and Width 20, x = 10 goes to 30 and
                    // x = 30 to 10.
                    g.TranslateTransform(gr.Left * 2 + gr.Width, 0);
                    g.ScaleTransform(-1, 1);
                    // Graphics.DrawString is used here because TextRenderer draws through GDI and
                    // does not follow the Graphics transform.
                    using (var b = new SolidBrush(gc))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(glyph, Theme.Glyph, b, gr, sf);
                    // The saved transform is restored so the caption is not drawn mirrored.
                    g.Transform = keep;
                }
                else TextRenderer.DrawText(g, glyph, Theme.Glyph, gr, gc, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                x += GlyphW + Gap;
            }
            if (caption.Length > 0)
            {
                // The caption fills the remaining width, keeps the right padding only when
                // left-aligned, and ends with an ellipsis when it does not fit.
                var tr = new Rectangle(x, 0, Math.Max(1, Width - x - (leftAlign ? Pad : 0)), Height);
                TextRenderer.DrawText(g, caption, Font, tr, fore, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
        }
    }

    /// <summary>Плоский ползунок: дорожка, закрашенная до бегунка, и круглый бегунок.</summary>
    internal sealed class FlatSlider : Control
    {
        /// <summary>
        /// Range defaults to 0…1 and Value starts at 0.
        /// </summary>
        private double min, max = 1, value;
        private bool hot, dragging;

        /// <summary>при любом изменении Value, и от мыши, и из кода</summary>
        public event Action ValueChanged;
        /// <summary>пользователь взял бегунок — до того, как значение сдвинется</summary>
        public event Action DragStarted;

        public FlatSlider()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            Height = (int)(28 * Theme.Scale);
            Cursor = Cursors.Hand;
        }

        public double Minimum { get => min; set { min = value; Invalidate(); } }
        public double Maximum { get => max; set { max = value; Invalidate(); } }

        public double Value
        {
            get => value;
            set
            {
                // вне диапазона не бывает
                double v = Math.Max(min, Math.Min(max, value));
                // Equal values return early, so ValueChanged fires only on a real change, whether
                // it comes from the mouse or from code.
                if (v == this.value) return;
                this.value = v;
                Invalidate();
                ValueChanged?.Invoke();
            }
        }

        /// <summary>
        /// Thumb radius. The track is inset by it at both ends, so the whole thumb stays visible at
        /// the extremes.
        /// </summary>
        private int R => (int)(8 * Theme.Scale);

        private int ThumbX
        {
            get
            {
                // Fraction of the range, mapped onto the inset track. Example at scale 1 with
                // Width 116, range −1…1 and Value 0: R = 8, track 100, t = 0.5, so the thumb
                // centre is at 58. An empty or inverted range puts the thumb at the start.
                double t = max > min ? (value - min) / (max - min) : 0;
                return R + (int)Math.Round(t * Math.Max(0, Width - 2 * R));
            }
        }

        /// <summary>
        /// Inverse of ThumbX: the clamped fraction of the track under x becomes a value. It goes
        /// through Value, so range clamping and ValueChanged apply.
        /// </summary>
        private void SetFromX(int x)
        {
            int w = Width - 2 * R;
            // With no track width there is no position to map, so the click is ignored.
            if (w <= 0) return;
            double t = Math.Max(0, Math.Min(1, (x - R) / (double)w));
            Value = min + t * (max - min);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            dragging = true;
            // Raised before the first SetFromX, so a listener still sees the value from before the
            // drag.
            DragStarted?.Invoke();
            SetFromX(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging) SetFromX(e.X);
        }

        /// <summary>
        /// Releasing ends the drag; mouse movement without a press never changes the value.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent?.BackColor ?? Theme.Panel);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cy = Height / 2, th = Math.Max(2, (int)(4 * Theme.Scale)), x = ThumbX;
            Theme.Round(g, Theme.Border, new Rectangle(R, cy - th / 2, Math.Max(1, Width - 2 * R), th), th / 2f);
            // закрашено от начала дорожки, а у дорожки через ноль (−1…1) — от нуля до бегунка
            int from = min < 0 && max > 0 ? R + (int)Math.Round(-min / (max - min) * Math.Max(0, Width - 2 * R)) : R;
            // The fill runs from the track start, or from the zero point when the range spans
            // zero, to the thumb on either side. In the example above both are at 58, so nothing
            // is filled.
            if (x != from) Theme.Round(g, Enabled ? Theme.Accent : Theme.Muted, new Rectangle(Math.Min(from, x), cy - th / 2, Math.Abs(x - from), th), th / 2f);
            var knob = new Rectangle(x - R, cy - R, 2 * R, 2 * R);
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, knob);
            using (var pen = new Pen(Enabled ? Theme.Accent : Theme.Muted, Math.Max(1.5f, 2 * Theme.Scale))) g.DrawEllipse(pen, Rectangle.Inflate(knob, -1, -1));
            // Inner accent dot while hovered or dragged.
            if (hot || dragging)
                using (var b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, Rectangle.Inflate(knob, -R / 2 - 1, -R / 2 - 1));
        }
    }

    /// <summary>Строка боковой панели альбома. Header — заголовок раздела, его не выбрать.</summary>
    internal sealed class NavItem
    {
        public string Text, Count, Glyph;
        public object Tag;
        public bool Header;
    }

    /// <summary>Боковой список альбома: разделы, строки со значком и числом, прокрутка.</summary>
    internal sealed class NavList : Control
    {
        /// <summary>
        /// Docked right and shown only when the rows are taller than the control.
        /// </summary>
        private readonly VScrollBar vbar = new VScrollBar { Visible = false };
        private List<NavItem> items = new();
        /// <summary>
        /// Row bounds in content coordinates, one per item at the same index. Width stays 0 because
        /// the width is taken from the control when painting.
        /// </summary>
        private readonly List<Rectangle> rects = new();
        private NavItem selected, hover;
        /// <summary>
        /// Content height: all rows plus 8 scaled pixels above and below.
        /// </summary>
        private int total;

        public NavItem Selected => selected;
        public event Action<NavItem> SelectedChanged;
        public event Action<NavItem, Point> MenuRequested;

        public NavList()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Bg;
            vbar.Dock = DockStyle.Right;
            vbar.ValueChanged += (_, _) => Invalidate();
            Controls.Add(vbar);
        }

        private static int S(float v) => (int)Math.Round(v * Theme.Scale);
        /// <summary>
        /// A hidden scrollbar means no scrolling, whatever value it still holds.
        /// </summary>
        private int ScrollY => vbar.Visible ? vbar.Value : 0;

        /// <summary>новый список; выбранной становится первая строка (не заголовок), которую признал isSelected</summary>
        public void SetItems(List<NavItem> list, Func<NavItem, bool> isSelected)
        {
            items = list ?? new();
            // Selection can end up null when no row matches. No SelectedChanged is raised here.
            selected = items.FirstOrDefault(i => !i.Header && isSelected(i));
            // Hover is cleared because it may still refer to an item from the old list.
            hover = null;
            Relayout();
        }

        public void Select(NavItem item, bool raise)
        {
            // Null, headers and items outside the current list are ignored, and the selection
            // stays as it was.
            if (item == null || item.Header || !items.Contains(item)) return;
            selected = item;
            EnsureVisible(item);
            Invalidate();
            if (raise) SelectedChanged?.Invoke(item);
        }

        private void Relayout()
        {
            rects.Clear();
            int y = S(8);
            for (int i = 0; i < items.Count; i++)
            {
                // перед каждым разделом, кроме первого, — отступ
                if (items[i].Header && i > 0) y += S(10);
                // Headers are 30 and rows 34 scaled pixels tall.
                int h = items[i].Header ? S(30) : S(34);
                rects.Add(new Rectangle(S(8), y, 0, h));
                y += h;
            }
            total = y + S(8);
            vbar.Minimum = 0;
            // Maximum is the content height and LargeChange the visible height, so the highest
            // value the scrollbar reaches is total − height + 1.
            vbar.Maximum = Math.Max(0, total);
            vbar.LargeChange = Math.Max(1, ClientSize.Height);
            vbar.SmallChange = S(34);
            vbar.Visible = total > ClientSize.Height;
            // After a resize or a shorter list, the position is pulled back so the view does not
            // scroll past the last row.
            if (vbar.Value > Math.Max(0, total - ClientSize.Height)) vbar.Value = Math.Max(0, total - ClientSize.Height);
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

        private void ScrollTo(int y)
        {
            if (!vbar.Visible) return;
            // Clamped to the range the scrollbar can reach.
            vbar.Value = Util.Clamp(y, 0, Math.Max(0, vbar.Maximum - vbar.LargeChange + 1));
        }

        private void EnsureVisible(NavItem item)
        {
            int i = items.IndexOf(item);
            if (i < 0 || i >= rects.Count) return;
            var r = rects[i];
            // Scrolls only as far as needed to show the row, with an 8 scaled pixel margin above
            // or below it.
            if (r.Top < ScrollY) ScrollTo(r.Top - S(8));
            else if (r.Bottom > ScrollY + ClientSize.Height) ScrollTo(r.Bottom + S(8) - ClientSize.Height);
        }

        private NavItem ItemAt(Point p)
        {
            int y = p.Y + ScrollY;
            // Hit test in content coordinates. A header under the point counts as no item, so
            // headers never hover, select or open a menu.
            for (int i = 0; i < rects.Count; i++)
                if (y >= rects[i].Top && y < rects[i].Bottom) return items[i].Header ? null : items[i];
            return null;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Three rows per wheel event, using only the direction; the size of Delta is ignored.
            ScrollTo(ScrollY - Math.Sign(e.Delta) * S(34) * 3);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var h = ItemAt(e.Location);
            if (h == hover) return;
            hover = h;
            Cursor = h != null ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = null; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var it = ItemAt(e.Location);
            if (it == null) return;
            // A left click selects the row and raises SelectedChanged. A right click asks for a
            // menu at the point in control coordinates and leaves the selection unchanged.
            if (e.Button == MouseButtons.Left) Select(it, true);
            else if (e.Button == MouseButtons.Right) MenuRequested?.Invoke(it, e.Location);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // Drawable width excludes the scrollbar when it is shown.
            int width = ClientSize.Width - (vbar.Visible ? vbar.Width : 0);
            for (int i = 0; i < items.Count && i < rects.Count; i++)
            {
                var it = items[i];
                var r = new Rectangle(S(8), rects[i].Y - ScrollY, width - S(16), rects[i].Height);
                // Rows run in increasing y, so rows above the view are skipped and the loop stops
                // at the first row below it.
                if (r.Bottom < 0) continue;
                if (r.Top > ClientSize.Height) break;
                if (it.Header)
                {
                    TextRenderer.DrawText(g, it.Text, Theme.Bold, new Rectangle(r.X + S(8), r.Y, r.Width - S(8), r.Height - S(4)), Theme.Muted,
                        TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    continue;
                }
                bool sel = it == selected;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (sel) Theme.Round(g, Theme.Selected, r, 6 * Theme.Scale);
                else if (it == hover) Theme.Round(g, Theme.Hover, r, 6 * Theme.Scale);
                g.SmoothingMode = SmoothingMode.None;
                int x = r.X + S(8);
                if (!string.IsNullOrEmpty(it.Glyph))
                    TextRenderer.DrawText(g, it.Glyph, Theme.Glyph, new Rectangle(x, r.Y, S(22), r.Height), sel ? Theme.Accent : Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                x += S(30);
                int cw = 0;
                if (!string.IsNullOrEmpty(it.Count))
                {
                    // The count is right-aligned 10 pixels from the edge; cw then reserves its
                    // width plus a gap so the title ends before it.
                    cw = TextRenderer.MeasureText(it.Count, Theme.Small, Size.Empty, TextFormatFlags.NoPadding).Width;
                    TextRenderer.DrawText(g, it.Count, Theme.Small, new Rectangle(r.Right - S(10) - cw, r.Y, cw, r.Height), Theme.Muted,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    cw += S(8);
                }
                // The selected row's title is bold. The title fills the space between the glyph
                // column and the count and is cut with an ellipsis.
                TextRenderer.DrawText(g, it.Text, sel ? Theme.Bold : Theme.Normal, new Rectangle(x, r.Y, Math.Max(1, r.Right - S(10) - cw - x), r.Height), Theme.Text,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }
    }
}
