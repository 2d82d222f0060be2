/*
 * A scrolling WinForms control that shows photo groups as a header row followed by rows of
 * fixed-size square cells. It paints only the rows that meet the viewport, and it asks the
 * thumbnail cache for images only for those cells. SetGroups flattens the groups into flat and
 * drops stale selection. Relayout then rebuilds rows (sorted by Y) and pos (photo to row, column
 * and flat index), which hit tests, painting, scrolling and key moves all read. Content
 * coordinates are client coordinates plus the scrollbar value. Mouse clicks, the rubber band and
 * keys change Selected, focus and anchor and raise SelectionChanged. Header links recorded during
 * paint turn clicks into group actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>Виртуализованная плитка миниатюр с группами. Рисует и запрашивает миниатюры только для видимых ячеек.</summary>
    internal sealed class ThumbGrid : Control
    {
        /// <summary>
        /// Thumbnail source: Get returns an image or null while it is pending, and its Ready event
        /// only triggers a repaint.
        /// </summary>
        private readonly ThumbCache thumbs;
        private readonly VScrollBar vbar = new VScrollBar();

        private List<GridGroup> groups = new();
        /// <summary>
        /// Y is the row top in content coordinates, without scroll. Header rows have H = HeaderH
        /// and Count 0. Photo rows cover Count items of G.Items starting at Start.
        /// </summary>
        private struct Row { public int Y, H, Start, Count; public GridGroup G; public bool Header; }
        /// <summary>
        /// Built in ascending Y order, which the binary search in FirstRowAt relies on.
        /// </summary>
        private readonly List<Row> rows = new();
        private readonly List<Photo> flat = new();
        /// <summary>
        /// idx is the photo's position in flat; row and col locate its cell. Rebuilt by every
        /// Relayout.
        /// </summary>
        private readonly Dictionary<Photo, (int row, int col, int idx)> pos = new();
        /// <summary>
        /// Hit rectangles in client coordinates, filled by DrawHeader on each paint, so clicks only
        /// reach links of headers drawn in the last paint.
        /// </summary>
        private readonly List<(Rectangle r, GridGroup g, string action)> links = new();
        private static readonly Font EmptyFont = Theme.UiFont(10.5f);

        /// <summary>
        /// focus is the keyboard cursor; anchor is the fixed end of Shift ranges and stays put
        /// while Shift extends from it.
        /// </summary>
        private Photo focus;
        private Photo anchor;
        private Photo hover;
        /// <summary>
        /// Rubber-band rectangle kept in content coordinates; OnPaint shifts it by ScrollY before
        /// drawing.
        /// </summary>
        private Rectangle band;
        private bool banding;

        public readonly HashSet<Photo> Selected = new();
        public event Action SelectionChanged;
        public event Action<Photo> Open;
        public event Action<Point> MenuRequested;
        public event Action<GridGroup, string> GroupAction;
        public event Action DeleteRequested;
        public event Action StarRequested;

        /// <summary>
        /// Logical, unscaled cell size; cols is recomputed by Relayout.
        /// </summary>
        private int cellLogical = 150, cols = 1;
        /// <summary>
        /// Pixel size of a cell, for example 150 at Theme.Scale 1.5 gives 225.
        /// </summary>
        private int Cell => (int)(cellLogical * Theme.Scale);
        private int Gap => (int)(10 * Theme.Scale);
        private int Pad => (int)(16 * Theme.Scale);
        private int HeaderH => (int)(52 * Theme.Scale);
        private int ScrollY => vbar.Value;

        /// <summary>
        /// The value goes through Util.Clamp with bounds 80 and 260, then relayout. The focused
        /// photo is saved first and scrolled back into view, because the row positions change.
        /// </summary>
        public int CellSize { get => cellLogical; set { var keep = focus; cellLogical = Util.Clamp(value, 80, 260); Relayout(); if (keep != null) EnsureVisible(keep); } }
        private string empty = "";
        public string EmptyText { get => empty; set { empty = value ?? ""; Invalidate(); } }
        public IReadOnlyList<Photo> Items => flat;
        public IReadOnlyList<GridGroup> Groups => groups;
        public Photo FocusPhoto => focus;
        /// <summary>
        /// Returns the selection in grid order (flat), not in the hash set's order.
        /// </summary>
        public List<Photo> SelectedInOrder() => flat.Where(Selected.Contains).ToList();

        public ThumbGrid(ThumbCache thumbs)
        {
            this.thumbs = thumbs;
            // Double buffering and AllPaintingInWmPaint avoid flicker during full repaints.
            // Selectable lets the control take keyboard focus.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            BackColor = Theme.Panel;
            vbar.Dock = DockStyle.Right;
            // Both events invalidate, because ScrollTo and SetGroups set Value directly without
            // raising Scroll.
            vbar.Scroll += (_, _) => Invalidate();
            vbar.ValueChanged += (_, _) => Invalidate();
            Controls.Add(vbar);
            // The ready photo is ignored; the whole control repaints and visible cells fetch
            // again.
            thumbs.Ready += _ => Invalidate();
        }

        /// <summary>keepScroll — сохранить позицию прокрутки.</summary>
        public void SetGroups(List<GridGroup> g, bool keepScroll)
        {
            // The old scroll value is read before Relayout, which may clamp vbar.Value.
            var y = keepScroll ? vbar.Value : 0;
            groups = g ?? new();
            flat.Clear();
            foreach (var grp in groups) flat.AddRange(grp.Items);
            var alive = new HashSet<Photo>(flat);
            var was = Selected.Count;
            // Drops selected photos no longer in any group; SelectionChanged fires only if that
            // changed the count.
            Selected.RemoveWhere(p => !alive.Contains(p));
            if (focus != null && !alive.Contains(focus)) focus = null;
            if (anchor != null && !alive.Contains(anchor)) anchor = null;
            Relayout();
            // Restores scroll but not past the highest value a scrollbar can reach, Maximum -
            // LargeChange + 1.
            vbar.Value = Math.Min(y, Math.Max(0, vbar.Maximum - vbar.LargeChange + 1));
            Invalidate();
            if (was != Selected.Count) SelectionChanged?.Invoke();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

        private void Relayout()
        {
            rows.Clear(); pos.Clear();
            // Width without the docked scrollbar, which keeps its width even when disabled.
            var usable = Math.Max(1, ClientSize.Width - vbar.Width);
            // n cells need n*Cell + (n-1)*Gap <= usable - 2*Pad, so n = (usable - 2*Pad + Gap) /
            // (Cell + Gap). For usable 1000, Pad 16, Gap 10 and Cell 150: 978 / 160 = 6 columns.
            // At least one column even if too narrow.
            cols = Math.Max(1, (usable - 2 * Pad + Gap) / (Cell + Gap));
            var y = (int)(6 * Theme.Scale);
            var idx = 0;
            foreach (var g in groups)
            {
                // Every group gets a header row, even an empty one, so its title and links still
                // draw.
                rows.Add(new Row { Y = y, H = HeaderH, G = g, Header = true });
                y += HeaderH;
                for (var i = 0; i < g.Items.Count; i += cols)
                {
                    var n = Math.Min(cols, g.Items.Count - i);
                    // Row height includes the gap below the cell; the last row of a group may hold
                    // fewer than cols items.
                    rows.Add(new Row { Y = y, H = Cell + Gap, G = g, Start = i, Count = n });
                    var ri = rows.Count - 1;
                    // idx counts across groups in the same order SetGroups filled flat, so it
                    // equals the photo's index in flat.
                    for (var c = 0; c < n; c++) pos[g.Items[i + c]] = (ri, c, idx++);
                    y += Cell + Gap;
                }
                y += (int)(8 * Theme.Scale);
            }
            // Total content height, used as the scrollbar Maximum.
            total = y + Pad;
            vbar.Minimum = 0;
            // LargeChange equals the viewport height, so the thumb is proportional and Value can
            // reach total - height + 1.
            vbar.LargeChange = Math.Max(1, ClientSize.Height);
            vbar.SmallChange = Math.Max(1, (Cell + Gap) / 3);
            vbar.Maximum = Math.Max(0, total);
            // Disabled when all content fits. The next line pulls the value back if content shrank
            // below the current scroll.
            vbar.Enabled = total > ClientSize.Height;
            if (vbar.Value > Math.Max(0, total - ClientSize.Height)) vbar.Value = Math.Max(0, total - ClientSize.Height);
            Invalidate();
        }
        private int total;

        /// <summary>Прямоугольник ячейки фото в клиентских координатах; null, если фото нет в сетке.</summary>
        public Rectangle? ClientRectOf(Photo p)
        {
            if (!pos.TryGetValue(p, out var v)) return null;
            // Applies the current scroll, so the rectangle may lie outside the client area.
            return CellRect(v.row, v.col);
        }

        private Rectangle CellRect(int rowIndex, int col)
        {
            var r = rows[rowIndex];
            return new Rectangle(Pad + col * (Cell + Gap), r.Y - ScrollY, Cell, Cell);
        }

        /// <summary>
        /// Binary search for the last row whose top is at or above contentY. For row tops 6, 58,
        /// 218 and contentY 100 it returns 1. It returns 0 for points above the first row or for an
        /// empty list, so callers check Count first.
        /// </summary>
        private int FirstRowAt(int contentY)
        {
            var lo = 0;
            var hi = rows.Count - 1;
            var res = 0;
            while (lo <= hi)
            {
                var mid = (lo + hi) / 2;
                if (rows[mid].Y <= contentY) { res = mid; lo = mid + 1; } else hi = mid - 1;
            }
            return res;
        }

        private Photo PhotoAt(Point p)
        {
            // FirstRowAt would index an empty list otherwise.
            if (rows.Count == 0) return null;
            var cy = p.Y + ScrollY;
            var ri = FirstRowAt(cy);
            var r = rows[ri];
            // Headers and the gap strip under a cell are not photos.
            if (r.Header || cy > r.Y + Cell) return null;
            var col = (p.X - Pad) / (Cell + Gap);
            // Rejects columns past a short last row and points in the horizontal gap. The p.X <
            // Pad test is needed because C# division truncates toward zero: with Pad 16, X = 10
            // gives (10 - 16) / 160 = 0, which would be column 0.
            if (col < 0 || col >= r.Count || p.X < Pad || (p.X - Pad) % (Cell + Gap) > Cell) return null;
            return r.G.Items[r.Start + col];
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // Rebuilt by DrawHeader below for the headers that are actually visible.
            links.Clear();
            // ни одного фото — подсказка; заголовок пустой группы (альбом, избранное) остаётся над ней
            if (flat.Count == 0)
            {
                // Hint centered in the upper part of the view. Painting continues when rows exist,
                // so headers of empty groups appear.
                TextRenderer.DrawText(g, empty, EmptyFont, new Rectangle(0, 0, ClientSize.Width - vbar.Width, ClientSize.Height / 2 + (int)(40 * Theme.Scale)), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                if (rows.Count == 0) return;
            }
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            var y0 = ScrollY;
            var y1 = ScrollY + ClientSize.Height;
            var width = ClientSize.Width - vbar.Width;
            // Starts at the row at the top edge and stops at the first row that starts below the
            // bottom edge.
            for (var ri = FirstRowAt(y0); ri < rows.Count; ri++)
            {
                var r = rows[ri];
                if (r.Y > y1) break;
                if (r.Y + r.H < y0) continue;
                if (r.Header)
                {
                    DrawHeader(g, r, width);
                    continue;
                }
                for (var c = 0; c < r.Count; c++)
                {
                    var p = r.G.Items[r.Start + c];
                    DrawCell(g, p, CellRect(ri, c));
                }
            }
            if (banding)
            {
                // Copied so the stored content-coordinate band is not shifted.
                var b = band;
                b.Offset(0, -ScrollY);
                using var fill = new SolidBrush(Color.FromArgb(40, Theme.Accent));
                using var pen = new Pen(Theme.Accent);
                g.FillRectangle(fill, b);
                g.DrawRectangle(pen, b);
            }
        }

        private void DrawHeader(Graphics g, Row r, int width)
        {
            var y = r.Y - ScrollY;
            var tRect = new Rectangle(Pad, y + (int)(10 * Theme.Scale), width - 2 * Pad, (int)(22 * Theme.Scale));
            // ссылки справа
            var right = width - Pad;
            // Places links right to left, moving the right edge left after each one, and records
            // each hit area. The cloud link is skipped for empty groups, so the other links shift
            // right.
            void Link(string id, string txt)
            {
                if (id == "cloud" && (r.G.Items.Count == 0)) return;
                var sz = TextRenderer.MeasureText(txt, Theme.Small);
                var lr = new Rectangle(right - sz.Width, y + (int)(14 * Theme.Scale), sz.Width, sz.Height);
                TextRenderer.DrawText(g, txt, Theme.Small, lr, Theme.Accent, TextFormatFlags.NoPadding);
                links.Add((lr, r.G, id));
                right -= sz.Width + (int)(16 * Theme.Scale);
            }
            Link("cloud", "В Облако");
            Link("slideshow", "Слайд-шоу");
            Link("select", "Выбрать все");
            // The title is clipped to end left of the leftmost link, with at least 10 pixels of
            // width.
            TextRenderer.DrawText(g, r.G.Title, Theme.Title, new Rectangle(tRect.X, tRect.Y, Math.Max(10, right - tRect.X - (int)(10 * Theme.Scale)), tRect.Height), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, r.G.Sub, Theme.Small, new Rectangle(Pad, y + (int)(32 * Theme.Scale), width - 2 * Pad, (int)(18 * Theme.Scale)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            using var pen = new Pen(Theme.Border);
            g.DrawLine(pen, Pad, y + r.H - 2, width - Pad, y + r.H - 2);
        }

        private void DrawCell(Graphics g, Photo p, Rectangle c)
        {
            var sel = Selected.Contains(p);
            var hot = p == hover;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Selection, or failing that hover, draws a rounded background 4 logical pixels larger
            // than the cell, before the thumbnail.
            if (sel) Theme.Round(g, Theme.Selected, Rectangle.Inflate(c, (int)(4 * Theme.Scale), (int)(4 * Theme.Scale)), 8 * Theme.Scale);
            else if (hot) Theme.Round(g, Theme.Hover, Rectangle.Inflate(c, (int)(4 * Theme.Scale), (int)(4 * Theme.Scale)), 8 * Theme.Scale);
            // Null while loading; the cache's Ready event repaints later.
            var img = thumbs.Get(p, Cell);
            g.SmoothingMode = SmoothingMode.None;
            if (img != null)
            {
                // Fit-inside scale, for example 300x200 into 150x150: s = 0.5 gives 150x100,
                // centered 25 pixels down.
                var s = Math.Min((float)c.Width / img.Width, (float)c.Height / img.Height);
                var w = (int)(img.Width * s);
                var h = (int)(img.Height * s);
                var r = new Rectangle(c.X + (c.Width - w) / 2, c.Y + (c.Height - h) / 2, w, h);
                // тёмная каёмка для белых фото на светлом фоне
                using var shade = new SolidBrush(Color.FromArgb(28, 0, 0, 0));
                // Soft shadow offset by 1 and 2 pixels under the image.
                g.FillRectangle(shade, r.X + 1, r.Y + 2, r.Width, r.Height);
                // Draws unscaled when the thumbnail already matches, which skips resampling.
                if (w == img.Width && h == img.Height) g.DrawImageUnscaled(img, r.X, r.Y); else g.DrawImage(img, r);
                using (var bd = new Pen(Color.FromArgb(40, 0, 0, 0))) g.DrawRectangle(bd, r.X, r.Y, r.Width - 1, r.Height - 1);
                if (p.Video) DrawBadge(g, r, Glyphs.Play);
                if (p.Star) DrawStar(g, new Point(r.Left + (int)(4 * Theme.Scale), r.Bottom - (int)(22 * Theme.Scale)));
                if (p.HasEdits) DrawBadgeCorner(g, r, Glyphs.Edit);
            }
            else
            {
                // Placeholder: blank while pending; after Failed, a video or picture glyph plus
                // the file name.
                var r = Rectangle.Inflate(c, -(int)(10 * Theme.Scale), -(int)(20 * Theme.Scale));
                Theme.Round(g, Color.FromArgb(238, 240, 243), r, 6 * Theme.Scale);
                var failed = thumbs.Failed(p, Cell);
                TextRenderer.DrawText(g, failed ? (p.Video ? Glyphs.Video : Glyphs.Picture) : "", Theme.GlyphBig, r, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                if (failed) TextRenderer.DrawText(g, p.Name, Theme.Small, new Rectangle(r.X, r.Bottom - (int)(20 * Theme.Scale), r.Width, (int)(18 * Theme.Scale)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter);
            }
            // Focus outline only while the control itself has keyboard focus.
            if (p == focus && Focused)
                using (var pen = new Pen(Theme.Accent, Math.Max(1, Theme.Scale))) { pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot; g.DrawRectangle(pen, Rectangle.Inflate(c, (int)(3 * Theme.Scale), (int)(3 * Theme.Scale))); }
        }

        private void DrawStar(Graphics g, Point at)
        {
            var size = (int)(20 * Theme.Scale);
            var r = new Rectangle(at.X, at.Y, size, size);
            // Dark copy offset by one pixel under the star acts as a shadow.
            TextRenderer.DrawText(g, Glyphs.StarFill, Theme.Glyph, new Rectangle(r.X + 1, r.Y + 1, r.Width, r.Height), Color.FromArgb(120, 0, 0, 0), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Glyphs.StarFill, Theme.Glyph, r, Theme.Star, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private void DrawBadge(Graphics g, Rectangle inside, string glyph)
        {
            var s = (int)(34 * Theme.Scale);
            // Round badge centered on the image.
            var r = new Rectangle(inside.X + (inside.Width - s) / 2, inside.Y + (inside.Height - s) / 2, s, s);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var bg = new SolidBrush(Color.FromArgb(150, 0, 0, 0));
            g.FillEllipse(bg, r);
            g.SmoothingMode = SmoothingMode.None;
            TextRenderer.DrawText(g, glyph, Theme.Glyph, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private void DrawBadgeCorner(Graphics g, Rectangle inside, string glyph)
        {
            var s = (int)(20 * Theme.Scale);
            // Small badge in the bottom-right corner, inset 4 logical pixels.
            var r = new Rectangle(inside.Right - s - (int)(4 * Theme.Scale), inside.Bottom - s - (int)(4 * Theme.Scale), s, s);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var bg = new SolidBrush(Color.FromArgb(170, 255, 255, 255));
            g.FillEllipse(bg, r);
            g.SmoothingMode = SmoothingMode.None;
            TextRenderer.DrawText(g, glyph, Theme.Small, r, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // ---------- ввод ----------

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Ctrl+wheel zooms by 16 logical pixels per event in the wheel's direction, whatever
            // the delta size.
            if ((ModifierKeys & Keys.Control) != 0)
            {
                CellSize += Math.Sign(e.Delta) * 16;
                return;
            }
            // Scroll step in integer math: with Cell 150 and Gap 10, 160 * 2 / 3 * 2 = 212 pixels.
            ScrollTo(vbar.Value - Math.Sign(e.Delta) * (Cell + Gap) * 2 / 3 * 2);
        }

        private void ScrollTo(int y)
        {
            // Highest value reachable on a scrollbar with this LargeChange.
            var max = Math.Max(0, vbar.Maximum - vbar.LargeChange + 1);
            vbar.Value = Util.Clamp(y, 0, max);
            Invalidate();
        }

        public void EnsureVisible(Photo p)
        {
            // Vertical only. A row whose top is less than half a header below the view top scrolls
            // to leave a header's height above it. A row past the bottom scrolls until its cell
            // and gap end at the bottom edge.
            if (!pos.TryGetValue(p, out var v)) return;
            var r = rows[v.row];
            if (r.Y < ScrollY + HeaderH / 2) ScrollTo(r.Y - HeaderH);
            else if (r.Y + Cell > ScrollY + ClientSize.Height) ScrollTo(r.Y + Cell + Gap - ClientSize.Height);
        }

        public void ScrollToGroup(GridGroup g)
        {
            // Scrolls to the group's header row, 4 logical pixels above it.
            var ri = rows.FindIndex(r => r.Header && r.G == g);
            if (ri >= 0) ScrollTo(rows[ri].Y - (int)(4 * Theme.Scale));
        }

        private bool downOnPhoto;
        private bool dragStarted;
        private Point downAt;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so arrow keys reach OnKeyDown.
            Focus();
            // ссылки в шапках групп
            foreach (var l in links)
                if (l.r.Contains(e.Location) && e.Button == MouseButtons.Left)
                {
                    // Links are checked first, against rectangles from the last paint. Select is
                    // handled here and the others go to GroupAction.
                    if (l.action == "select") SelectGroup(l.g);
                    else GroupAction?.Invoke(l.g, l.action);
                    return;
                }
            var p = PhotoAt(e.Location);
            downAt = e.Location;
            downOnPhoto = p != null;
            dragStarted = false;
            if (e.Button == MouseButtons.Right)
            {
                // Right-click on an unselected photo selects only it; on a selected photo it keeps
                // the selection for the menu.
                if (p != null && !Selected.Contains(p)) SelectOnly(p);
                MenuRequested?.Invoke(e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (p == null)
            {
                // Press on empty space starts a rubber band. Without Ctrl the selection is cleared
                // first, and bandBase keeps what the band adds to.
                if ((ModifierKeys & Keys.Control) == 0) Selected.Clear();
                bandBase = new HashSet<Photo>(Selected);
                banding = true;
                // Start point in content coordinates, so the band stays anchored while auto-scroll
                // moves.
                bandStart = new Point(e.X, e.Y + ScrollY);
                band = new Rectangle(bandStart, Size.Empty);
                SelectionChanged?.Invoke();
                Invalidate();
                return;
            }
            // Double-click opens; the first click of the pair already set the selection.
            if (e.Clicks >= 2) { Open?.Invoke(p); return; }
            var mods = ModifierKeys;
            // Shift selects the flat-index range between anchor and this photo and leaves the
            // anchor unchanged. Ctrl+Shift adds the range to the existing selection.
            if ((mods & Keys.Shift) != 0 && anchor != null && pos.ContainsKey(anchor))
            {
                var a = pos[anchor].idx;
                var b = pos[p].idx;
                if ((mods & Keys.Control) == 0) Selected.Clear();
                for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++) Selected.Add(flat[i]);
                focus = p;
            }
            else if ((mods & Keys.Control) != 0)
            {
                // Ctrl toggles the photo and moves both focus and anchor to it.
                if (!Selected.Remove(p)) Selected.Add(p);
                focus = anchor = p;
            }
            else if (!Selected.Contains(p)) SelectOnly(p, false);
            else focus = anchor = p;
            SelectionChanged?.Invoke();
            Invalidate();
        }
        private HashSet<Photo> bandBase;
        private Point bandStart;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (banding && e.Button == MouseButtons.Left)
            {
                UpdateBand(e.Location);
                // у края — бежим с прокруткой
                if (e.Y > ClientSize.Height) ScrollTo(ScrollY + (int)(20 * Theme.Scale));
                else if (e.Y < 0) ScrollTo(ScrollY - (int)(20 * Theme.Scale));
                return;
            }
            // The drag starts once per press, after the system drag threshold is exceeded.
            if (downOnPhoto && e.Button == MouseButtons.Left && !dragStarted
                && (Math.Abs(e.X - downAt.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - downAt.Y) > SystemInformation.DragSize.Height))
            {
                dragStarted = true;
                // Paths in grid order; DoDragDrop returns when the drag ends.
                var files = SelectedInOrder().Select(x => x.Path).ToArray();
                if (files.Length > 0)
                {
                    var data = new DataObject(DataFormats.FileDrop, files);
                    DoDragDrop(data, DragDropEffects.Copy);
                }
                return;
            }
            var p = PhotoAt(e.Location);
            var onLink = links.Any(l => l.r.Contains(e.Location));
            Cursor = onLink ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered photo changes.
            if (p != hover) { hover = p; Invalidate(); }
        }

        private void UpdateBand(Point mouse)
        {
            var my = mouse.Y + ScrollY;
            var rect = Rectangle.FromLTRB(Math.Min(bandStart.X, mouse.X), Math.Min(bandStart.Y, my), Math.Max(bandStart.X, mouse.X), Math.Max(bandStart.Y, my));
            band = rect;
            // The selection is rebuilt as base plus intersecting cells on every move, so shrinking
            // the band deselects again. It checks every photo in pos, not just visible ones.
            Selected.Clear();
            Selected.UnionWith(bandBase);
            foreach (var kv in pos)
            {
                var r = CellRect(kv.Value.row, kv.Value.col);
                // CellRect applies scroll; adding ScrollY back gives content coordinates to match
                // the band.
                r.Offset(0, ScrollY);
                if (r.IntersectsWith(rect)) Selected.Add(kv.Key);
            }
            SelectionChanged?.Invoke();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (banding)
            {
                // The selection made by the band stays; only the rectangle disappears.
                banding = false;
                Invalidate();
            }
            downOnPhoto = false;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover != null) { hover = null; Invalidate(); }
        }

        private void SelectOnly(Photo p, bool notify = true)
        {
            Selected.Clear();
            Selected.Add(p);
            focus = anchor = p;
            // Callers that pass false raise SelectionChanged and repaint themselves.
            if (notify) { SelectionChanged?.Invoke(); Invalidate(); }
        }

        public void Select(Photo p)
        {
            if (p == null) return;
            SelectOnly(p);
            EnsureVisible(p);
        }

        public void SelectAll()
        {
            Selected.Clear();
            Selected.UnionWith(flat);
            SelectionChanged?.Invoke();
            Invalidate();
        }

        private void SelectGroup(GridGroup g)
        {
            // Ctrl adds the group to the selection; the group's first photo becomes focus and
            // anchor.
            if ((ModifierKeys & Keys.Control) == 0) Selected.Clear();
            Selected.UnionWith(g.Items);
            if (g.Items.Count > 0) { focus = anchor = g.Items[0]; }
            SelectionChanged?.Invoke();
            Invalidate();
        }

        protected override bool IsInputKey(Keys k)
        {
            // These keys are claimed as input so they reach OnKeyDown instead of moving focus
            // between controls.
            var c = k & Keys.KeyCode;
            if (c == Keys.Left || c == Keys.Right || c == Keys.Up || c == Keys.Down
                || c == Keys.Home || c == Keys.End || c == Keys.PageUp || c == Keys.PageDown || c == Keys.Enter) return true;
            return base.IsInputKey(k);
        }

        /// <summary>
        /// Moves |delta| photo rows up or down, skipping headers and stopping at either end. It
        /// keeps the column, clamped to a shorter row: column 4 moving into a two-item row lands on
        /// column 1. It returns a flat index, or 0 when there is no current photo.
        /// </summary>
        private int Vertical(int cur, int delta)
        {
            if (cur < 0) return 0;
            var col = pos[flat[cur]].col;
            var ri = pos[flat[cur]].row;
            var step = Math.Abs(delta);
            var dir = Math.Sign(delta);
            while (step > 0)
            {
                var n = ri + dir;
                while (n >= 0 && n < rows.Count && rows[n].Header) n += dir;
                if (n < 0 || n >= rows.Count) break;
                ri = n;
                step--;
            }
            var r = rows[ri];
            if (r.Header) return cur;
            var c = Math.Min(col, r.Count - 1);
            return pos[r.G.Items[r.Start + c]].idx;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (flat.Count == 0) return;
            // Every key below is ignored while the grid is empty.
            if (e.Control && e.KeyCode == Keys.A) { SelectAll(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Enter && focus != null) { Open?.Invoke(focus); return; }
            if (e.KeyCode == Keys.Delete) { DeleteRequested?.Invoke(); return; }
            // Ctrl+8 or numpad Multiply asks for a star toggle.
            if ((e.Control && (e.KeyCode == Keys.D8 || e.KeyCode == Keys.NumPad8)) || e.KeyCode == Keys.Multiply) { StarRequested?.Invoke(); return; }
            // -1 means no focus, or a focus photo that is no longer laid out.
            var cur = focus != null && pos.ContainsKey(focus) ? pos[focus].idx : -1;
            var next = cur;
            switch (e.KeyCode)
            {
                // Left and Right step through flat, so they wrap across rows and groups.
                case Keys.Left: next = cur - 1; break;
                case Keys.Right: next = cur + 1; break;
                case Keys.Home: next = 0; break;
                case Keys.End: next = flat.Count - 1; break;
                case Keys.Up: next = Vertical(cur, -1); break;
                case Keys.Down: next = Vertical(cur, +1); break;
                // A page is as many rows as fully fit in the viewport; skipped headers do not
                // count.
                case Keys.PageUp: next = Vertical(cur, -Math.Max(1, ClientSize.Height / (Cell + Gap))); break;
                case Keys.PageDown: next = Vertical(cur, +Math.Max(1, ClientSize.Height / (Cell + Gap))); break;
                default: return;
            }
            // With no focus, any navigation key lands on the first photo.
            if (cur < 0) next = 0;
            next = Util.Clamp(next, 0, flat.Count - 1);
            var p = flat[next];
            // Shift replaces the selection with the range from the anchor and keeps the anchor in
            // place.
            if (e.Shift && anchor != null && pos.ContainsKey(anchor))
            {
                var a = pos[anchor].idx;
                Selected.Clear();
                for (var i = Math.Min(a, next); i <= Math.Max(a, next); i++) Selected.Add(flat[i]);
                focus = p;
            }
            else SelectOnly(p, false);
            EnsureVisible(p);
            SelectionChanged?.Invoke();
            Invalidate();
            e.Handled = true;
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Recomputes the layout from the client size the control has once its window handle
            // exists.
            Relayout();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Losing mouse capture without a mouse-up still ends the rubber band.
            if (!Capture) banding = false;
        }
    }
}
