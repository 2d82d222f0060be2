/*
 * Shows a frozen capture of the whole virtual screen as a borderless topmost form and lets the
 * user pick a rectangle, mark it up and send the result on. Mouse and keyboard handlers change the
 * shared state: the selection `sel`, the active `tool`, the `drag` mode, the committed `shapes`
 * with their `redo` stack, and the text being typed. A gesture always runs in order: mouse down
 * chooses the drag mode, mouse move applies it, and mouse up commits and resets it. Toolbar
 * buttons and shortcuts go through `Run`, whose image actions build one bitmap with `Compose` and
 * then usually close the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>
    /// Окно выделения: замороженный снимок всего виртуального экрана, затемнённый вне выделения,
    /// две панели у выделения, пометки и действия с готовой картинкой.
    /// Координаты окна совпадают с координатами снимка.
    /// </summary>
    internal sealed class Overlay : Form
    {
        /// <summary>
        /// The drag mode is chosen in `OnMouseDown`, read by `OnMouseMove` and reset to `None` in
        /// `OnMouseUp`.
        /// </summary>
        private enum Drag { None, Select, Move, Resize, Draw }

        /// <summary>
        /// Indexed by the handle number from `Geo.HitHandle`, so it needs eight entries. Keyboard
        /// resizing passes 4 for the bottom-right corner, which gets `SizeNWSE` here.
        /// </summary>
        private static readonly Cursor[] HandleCursors =
            { Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE, Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE };
        /// <summary>
        /// Parallel to `ShareNames`: entry i is the target sent to the upload and `ShareNames[i]`
        /// is its menu label. `ShareMenu` loops over this array's length and indexes both, so the
        /// two arrays must stay the same length.
        /// </summary>
        private static readonly string[] ShareTargets = { "telegram", "whatsapp", "vk", "x", "mail", "link" };
        private static readonly string[] ShareNames = { "Telegram", "WhatsApp", "ВКонтакте", "X", "Почта", "Скопировать ссылку" };

        private readonly IAppHost app;
        /// <summary>
        /// `shot` is the untouched capture; `dim` is a copy darkened once in the constructor, so
        /// painting the outside area is a single image draw. The form disposes both.
        /// </summary>
        private readonly Bitmap shot, dim;
        /// <summary>
        /// Starts at (0,0) with the size of the screen. It is used as the clamping bound for
        /// selections and as the target of "select everything".
        /// </summary>
        private readonly Rectangle all;                 // весь снимок
        /// <summary>
        /// `OnMouseUp` takes the first window that contains the click, so the ordering makes the
        /// topmost window win.
        /// </summary>
        private readonly List<Rectangle> windows;       // окна сверху вниз
        private readonly List<MonitorInfo> monitors;
        /// <summary>
        /// Committed marks in drawing order. `Undo` moves the last one onto `redo`, and `AddShape`
        /// empties `redo`, so a new mark ends any redo chain.
        /// </summary>
        private readonly List<Shape> shapes = new List<Shape>();
        private readonly Stack<Shape> redo = new Stack<Shape>();
        private readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// `selAtDown` keeps the selection as it was at mouse down. Move and resize apply the total
        /// offset from `down` to it rather than adding per-event steps.
        /// </summary>
        private Rectangle sel, selAtDown;
        private Tool tool;
        private Drag drag;
        private Point down, mouse;
        /// <summary>
        /// Handle index under the mouse at mouse down, or -1 when no handle was hit.
        /// </summary>
        private int handle;
        /// <summary>
        /// Set once the cursor gets more than 3 px from `down` on either axis, so a plain click can
        /// be told apart from a drag.
        /// </summary>
        private bool moved;
        private Shape cur;              // пометка, которую сейчас тянут мышью
        private TextShape typing;       // надпись, которую сейчас набирают
        private Bar vbar, hbar;
        private ToolButton hover;

        private Settings St { get { return app.Settings; } }
        /// <summary>
        /// Parsed again from the stored HTML string on every read, so a colour change in settings
        /// shows up immediately.
        /// </summary>
        private Color Ink { get { return ColorTranslator.FromHtml(St.Color); } }
        private bool HasSel { get { return sel.Width > 0 && sel.Height > 0; } }
        /// <summary>
        /// The bars are hidden while a new selection is being dragged and before `LayoutBars` has
        /// created them.
        /// </summary>
        private bool BarsShown { get { return HasSel && drag != Drag.Select && vbar != null; } }
        /// <summary>
        /// The handle hit tolerance is 8 px times the bars' monitor scale, for example 12 px at
        /// 1.5. It stays 8 px until bars exist.
        /// </summary>
        private int Tol { get { return (int)Math.Round(8 * (vbar?.Scale ?? 1f)); } }

        public Overlay(IAppHost app, Bitmap shot, Rectangle screen, List<Rectangle> windows, List<MonitorInfo> monitors)
        {
            this.app = app;
            this.shot = shot;
            all = new Rectangle(Point.Empty, screen.Size);
            // окна и мониторы — в координаты снимка (начало виртуального экрана бывает отрицательным)
            this.windows = windows.Select(w => { w.Offset(-screen.X, -screen.Y); return w; }).ToList();
            this.monitors = monitors.Select(m => { m.Bounds.Offset(-screen.X, -screen.Y); return m; }).ToList();
            // The 110-alpha black fill gives the darkened background in one pass.
            dim = new Bitmap(shot);
            using (Graphics g = Graphics.FromImage(dim))
            using (var br = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
                g.FillRectangle(br, all);
            // The mouse position starts at the current cursor in capture coordinates, so Ctrl+A
            // works before any mouse movement.
            mouse = new Point(Cursor.Position.X - screen.X, Cursor.Position.Y - screen.Y);

            Text = "SolleTor";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // The form covers the whole virtual screen with no border, so client coordinates equal
            // capture coordinates.
            Bounds = screen;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
        }

        public void ForceForeground()
        {
            // TopMost переключаем, чтобы окно поднялось, даже если Windows не отдала ему фокус
            TopMost = false;
            TopMost = true;
            Activate();
            Focus();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ForceForeground();
        }

        /// <summary>
        /// Undone shapes in `redo` are disposed along with the committed ones.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                shot.Dispose();
                dim.Dispose();
                tip.Dispose();
                foreach (Shape s in shapes.Concat(redo)) s.Dispose();
            }
            base.Dispose(disposing);
        }

        //── выделение и панели ──────────────────────────────────────────────────

        private MonitorInfo MonitorOf(Rectangle r)
        {
            // `Geo.MonitorIndex` gets the monitor bounds in list order, so its index points
            // straight back into `monitors`.
            return monitors[Geo.MonitorIndex(monitors.Select(m => m.Bounds).ToList(), r)];
        }

        private void SetSel(Rectangle r)
        {
            sel = r;
            LayoutBars();
            Invalidate();
        }

        /// <summary>
        /// Does nothing without a selection. Both bars are rebuilt only when the selection lands on
        /// a monitor with a different scale; otherwise they are only repositioned.
        /// </summary>
        private void LayoutBars()
        {
            if (!HasSel) return;
            // панели — у выделения, на его мониторе и в масштабе этого монитора
            MonitorInfo m = MonitorOf(sel);
            if (vbar == null || vbar.Scale != m.Scale)
            {
                vbar = new Bar(Bar.ToolItems, true, m.Scale);
                hbar = new Bar(Bar.ActionItems, false, m.Scale);
            }
            // The gap between the bars and the selection is 8 px scaled by the monitor, for
            // example 10 at 1.25.
            var (v, h) = Geo.PlaceBars(sel, vbar.Size, hbar.Size, m.Bounds, (int)Math.Round(8 * m.Scale));
            vbar.Layout(v.Location);
            hbar.Layout(h.Location);
        }

        private ToolButton HitBar(Point p)
        {
            // The vertical bar is checked first. The result is null whenever the bars are hidden.
            return BarsShown ? vbar.Hit(p) ?? hbar.Hit(p) : null;
        }

        // Cmd.Pen..Blur называются так же, как инструменты
        private static Tool ToolOf(Cmd c)
        {
            // A command with no tool of the same name gives `Tool.None`.
            return Enum.TryParse(c.ToString(), out Tool t) ? t : Tool.None;
        }

        //── мышь ────────────────────────────────────────────────────────────────

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            mouse = down = e.Location;
            if (e.Button == MouseButtons.Right)
            {
                // правая кнопка: снять инструмент, а без инструмента — выделять заново
                EndTyping();
                if (tool != Tool.None) { tool = Tool.None; Invalidate(); }
                else SetSel(Rectangle.Empty);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            ToolButton b = HitBar(e.Location);
            if (b != null) { Run(b.Cmd); return; }
            EndTyping();
            selAtDown = sel;
            moved = false;
            // `handle` is -1 when there is no selection, so the next branch decides.
            handle = HasSel ? Geo.HitHandle(sel, e.Location, Tol) : -1;
            if (handle >= 0) drag = Drag.Resize;
            else if (!sel.Contains(e.Location)) { drag = Drag.Select; SetSel(Rectangle.Empty); }
            else if (tool == Tool.None) drag = Drag.Move;
            else if (tool == Tool.Text) typing = new TextShape { At = e.Location, Color = Ink, Width = St.TextSize };
            else { drag = Drag.Draw; cur = NewShape(e.Location); }
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // `dx` and `dy` are measured from `down`, not from the previous event.
            mouse = e.Location;
            int dx = e.X - down.X, dy = e.Y - down.Y;
            if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3) moved = true;
            bool shift = (ModifierKeys & Keys.Shift) != 0;
            switch (drag)
            {
                // The selection is not set until the mouse has moved, so a click does not leave a
                // tiny rectangle; `OnMouseUp` turns the click into a window pick instead.
                case Drag.Select: if (moved) SetSel(Geo.FromPoints(down, e.Location, shift, all)); return;
                case Drag.Move: SetSel(Geo.MoveWithin(selAtDown, dx, dy, all)); return;
                case Drag.Resize: SetSel(Geo.Resize(selAtDown, handle, dx, dy, all)); return;
                case Drag.Draw: Stretch(e.Location, shift); Invalidate(); return;
            }
            // без перетаскивания — курсор и подсказка по тому, что под мышью
            ToolButton b = HitBar(e.Location);
            // The tooltip and repaint happen only when the hovered button changes, not on every
            // move.
            if (b != hover)
            {
                hover = b;
                if (b == null) tip.Hide(this);
                else tip.Show(Icons.Tip(b.Cmd, St), this, b.Bounds.Left, b.Bounds.Bottom + 4, 4000);
                Invalidate();
            }
            // Handles are ignored while the mouse is over a button, so the button keeps the hand
            // cursor.
            int h = HasSel && b == null ? Geo.HitHandle(sel, e.Location, Tol) : -1;
            Cursor = b != null ? Cursors.Hand : h >= 0 ? HandleCursors[h]
                : tool == Tool.None && sel.Contains(e.Location) ? Cursors.SizeAll : Cursors.Cross;
        }

        /// <summary>
        /// A select gesture without movement picks the first window under the mouse; the selection
        /// was cleared at mouse down, so if no window contains the point it stays empty. A draw
        /// gesture commits `cur`, and `AddShape` discards it if it is empty. `LayoutBars` runs
        /// afterwards because the bars were hidden during the drag and `sel` may have been set
        /// directly.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (drag == Drag.Select && !moved)
            {
                // щелчок без перетаскивания — окно под мышью
                foreach (Rectangle w in windows)
                    if (w.Contains(e.Location)) { sel = w; break; }
            }
            else if (drag == Drag.Draw) AddShape(cur);
            drag = Drag.None;
            cur = null;
            LayoutBars();
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // колесо — толщина текущего инструмента (у текста — размер), она же остаётся в настройках
            Tool t = typing != null ? Tool.Text : tool;
            if (t == Tool.None) return;
            var (min, max, step) = Settings.WidthRange(t);
            // One notch adds or subtracts one step, clamped to the tool's range. The new width is
            // saved at once; only the text being typed is changed live, and committed shapes keep
            // their width.
            int w = Util.Clamp(St.GetWidth(t) + Math.Sign(e.Delta) * step, min, max);
            St.SetWidth(t, w);
            app.SaveSettings();
            if (typing != null) { typing.Width = w; Invalidate(); }
        }

        /// <summary>
        /// Called only for drawing tools. The default branch covers the blur tool and any other
        /// tool that reaches it. Colour and width are taken from settings at the moment the shape
        /// starts.
        /// </summary>
        private Shape NewShape(Point p)
        {
            Color c = Ink;
            float w = St.GetWidth(tool);
            switch (tool)
            {
                case Tool.Pen:
                case Tool.Marker:
                    var s = new StrokeShape { Marker = tool == Tool.Marker, Color = c, Width = w };
                    s.Add(p);
                    return s;
                case Tool.Line:
                case Tool.Arrow:
                    return new LineShape { A = p, B = p, Arrow = tool == Tool.Arrow, Color = c, Width = w };
                case Tool.Rect:
                    return new RectShape { R = new RectangleF(p, SizeF.Empty), Color = c, Width = w };
                default:
                    return new BlurShape { R = new RectangleF(p, SizeF.Empty), Color = c, Width = w };
            }
        }

        // Shift: линии и стрелки по 45°, прямоугольники квадратные
        private void Stretch(Point p, bool shift)
        {
            if (cur is StrokeShape s) s.Add(p);
            else if (cur is LineShape l) l.B = shift ? Geo.Snap45(l.A, p) : p;
            else if (cur is RectShape r) r.R = Geo.FromPoints(down, p, shift, sel);
            else if (cur is BlurShape b) b.R = Geo.FromPoints(down, p, shift, sel);
        }

        private void AddShape(Shape s)
        {
            // Empty shapes are disposed instead of stored.
            if (s.IsEmpty) { s.Dispose(); return; }
            shapes.Add(s);
            while (redo.Count > 0) redo.Pop().Dispose();
        }

        /// <summary>
        /// Commits the text being typed through `AddShape`, so the same empty check and redo
        /// clearing apply. Commands that need the text finished call this first.
        /// </summary>
        private void EndTyping()
        {
            if (typing == null) return;
            AddShape(typing);
            typing = null;
            Invalidate();
        }

        //── клавиатура ──────────────────────────────────────────────────────────

        // стрелки, Enter и Esc — сюда, а не в навигацию формы
        protected override bool IsInputKey(Keys keyData) { return true; }

        /// <summary>
        /// While typing, only Backspace, Enter and Escape are handled, and Escape ends the text
        /// instead of closing the form. Ctrl shortcuts skip that branch, so for example Ctrl+Z
        /// first commits the text and then `Undo` removes it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (typing != null && !e.Control)
            {
                // идёт набор надписи: буквы приходят в OnKeyPress
                if (e.KeyCode == Keys.Back && typing.Text.Length > 0) typing.Text = typing.Text.Substring(0, typing.Text.Length - 1);
                else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape) EndTyping();
                Invalidate();
                return;
            }
            // Letter key codes equal their uppercase character codes, so P gives 0, L gives 1 and
            // B gives 6. The tool is then `(Tool)(k + 1)`, which assumes the `Tool` values after
            // `None` follow the order of this string.
            int k = "PLARMTB".IndexOf((char)e.KeyCode);
            int dx = e.KeyCode == Keys.Left ? -1 : e.KeyCode == Keys.Right ? 1 : 0;
            int dy = e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Down ? 1 : 0;
            if (dx != 0 || dy != 0)
            {
                if (!HasSel) return;
                // стрелки двигают выделение (Shift — по 10 px), с Ctrl — тянут правый нижний угол
                int d = e.Shift ? 10 : 1;
                // Shift makes one press move 10 px. Ctrl resizes through handle 4, the
                // bottom-right corner, keeping the top-left fixed.
                SetSel(e.Control ? Geo.Resize(sel, 4, dx * d, dy * d, all) : Geo.MoveWithin(sel, dx * d, dy * d, all));
            }
            else if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.C: Run(Cmd.Copy); break;
                    case Keys.S: Run(Cmd.Save); break;
                    case Keys.D: Run(Cmd.Upload); break;
                    case Keys.P: Run(Cmd.Print); break;
                    case Keys.Z: Run(Cmd.Undo); break;
                    case Keys.Y: Redo(); break;
                    case Keys.A:
                        // монитор под мышью, ещё раз — все мониторы
                        Rectangle m = MonitorOf(new Rectangle(mouse, new Size(1, 1))).Bounds;
                        // The first press selects the monitor under the mouse. If that monitor is
                        // already exactly the selection, the whole capture is selected instead.
                        SetSel(sel == m ? all : m);
                        break;
                }
            }
            else if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.Enter) Run(Cmd.Copy);
            else if (k >= 0 && !e.Alt) SetTool((Tool)(k + 1));   // буквы — в порядке инструментов
        }

        /// <summary>
        /// Control characters are skipped so Backspace and Enter, handled in `OnKeyDown`, are not
        /// appended to the text.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (typing == null || char.IsControl(e.KeyChar)) return;
            typing.Text += e.KeyChar;
            Invalidate();
        }

        //── команды ─────────────────────────────────────────────────────────────

        private void Run(Cmd c)
        {
            // действия со снимком — только когда есть что снимать
            if (c >= Cmd.Upload && c <= Cmd.Save && !HasSel) return;
            Safe(() =>
            {
                switch (c)
                {
                    case Cmd.Color: PickColor(); break;
                    case Cmd.Undo: Undo(); break;
                    case Cmd.Upload: Send(CloudPurpose.Link, null); break;
                    case Cmd.Share: ShareMenu(); break;
                    case Cmd.Search: Send(CloudPurpose.Search, null); break;
                    case Cmd.Print: Print(); break;
                    case Cmd.Copy: Copy(); break;
                    case Cmd.Save: Save(); break;
                    case Cmd.Close: Close(); break;
                    default: SetTool(ToolOf(c)); break;
                }
            });
        }

        /// <summary>
        /// An exception is logged and shown, and the form stays open. Focus is taken back
        /// afterwards so shortcuts keep reaching this form after any dialog.
        /// </summary>
        private void Safe(Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                Log.Error("окно выделения", ex);
                MessageBox.Show(this, "Не получилось:\n" + ex.Message, "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // после диалога клавиши снова должны идти сюда (под Mono фокус сам не возвращается)
            if (!IsDisposed && Visible) { Activate(); Focus(); }
        }

        private void SetTool(Tool t)
        {
            EndTyping();
            tool = t;
            Invalidate();
        }

        /// <summary>
        /// The text being typed is committed first, so it becomes the shape that gets undone.
        /// </summary>
        private void Undo()
        {
            EndTyping();
            if (shapes.Count == 0) return;
            redo.Push(shapes[shapes.Count - 1]);
            shapes.RemoveAt(shapes.Count - 1);
            Invalidate();
        }

        private void Redo()
        {
            // Redo is refused while typing because the pending text is not in `shapes` yet.
            if (typing != null || redo.Count == 0) return;
            shapes.Add(redo.Pop());
            Invalidate();
        }

        private void PickColor()
        {
            using (var d = new ColorDialog { Color = Ink, FullOpen = true })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // `FromArgb(ToArgb())` drops the known-colour name, so `ToHtml` writes the
                // `#RRGGBB` form rather than a name, and alpha is not stored.
                St.Color = ColorTranslator.ToHtml(Color.FromArgb(d.Color.ToArgb()));
            }
            app.SaveSettings();
            Invalidate();
        }

        /// <summary>Готовая картинка: выделенная часть снимка с пометками.</summary>
        private Bitmap Compose()
        {
            EndTyping();
            return Renderer.Compose(shot, sel, shapes);
        }

        private void Copy()
        {
            // The bitmap is disposed right after the clipboard call.
            using (Bitmap img = Compose()) Exporter.ToClipboard(img);
            Close();
        }

        /// <summary>
        /// With the dialog option on, the user picks the file, the format filter is preselected
        /// from settings, and the chosen folder is remembered for next time. Otherwise a unique
        /// name is generated in the save folder. The form closes before the saved notification is
        /// shown.
        /// </summary>
        private void Save()
        {
            string path;
            if (St.AskSavePath)
            {
                using (var dlg = new SaveFileDialog
                {
                    Filter = "PNG|*.png|JPEG|*.jpg",
                    FilterIndex = St.Format == "jpg" ? 2 : 1,
                    FileName = Exporter.BaseName(null) + St.Ext,
                    InitialDirectory = Directory.Exists(St.LastSaveDir) ? St.LastSaveDir : St.SaveFolder,
                })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    path = dlg.FileName;
                }
                St.LastSaveDir = Path.GetDirectoryName(path);
                app.SaveSettings();
            }
            else path = Exporter.UniquePath(St.SaveFolder, Exporter.BaseName(null), St.Ext);
            using (Bitmap img = Compose()) Exporter.Save(img, path, St.JpegQuality);
            Log.Write("скриншот сохранён " + path);
            Close();
            (app as TrayApp)?.NotifySaved(path, "Скриншот сохранён");
        }

        /// <summary>
        /// If cloud setup is declined, the form stays open and nothing is encoded. The PNG bytes
        /// are produced before `Close`, and only those bytes are passed on to the upload.
        /// </summary>
        private void Send(CloudPurpose purpose, string target)
        {
            if (!app.EnsureCloud(this)) return;
            byte[] png;
            using (Bitmap img = Compose()) png = Exporter.EncodePng(img);
            Close();
            app.Upload(png, Exporter.BaseName(null) + ".png", purpose, target);
        }

        /// <summary>
        /// Each item's handler captures its own copy of `t`, so every entry sends its own target.
        /// The menu opens under the Share button of the horizontal bar.
        /// </summary>
        private void ShareMenu()
        {
            var m = new ContextMenuStrip { Font = Theme.Normal, ShowImageMargin = false };
            for (int i = 0; i < ShareTargets.Length; i++)
            {
                string t = ShareTargets[i];
                m.Items.Add(ShareNames[i], null, (_, _) => Safe(() => Send(CloudPurpose.Share, t)));
            }
            Rectangle b = hbar.Find(Cmd.Share).Bounds;
            m.Show(this, new Point(b.Left, b.Bottom));
        }

        /// <summary>
        /// The image is shrunk to fit the page margins but never enlarged. For example, a 2000 px
        /// wide image in a 650 unit wide area gets `sc` = 0.325, while a small image keeps `sc` =
        /// 1. Cancelling the print dialog returns early and leaves the overlay open.
        /// </summary>
        private void Print()
        {
            using (Bitmap img = Compose())
            using (var pd = new PrintDocument { DocumentName = "SolleTor" })
            using (var dlg = new PrintDialog { Document = pd, UseEXDialog = true })
            {
                pd.PrintPage += (_, e) =>
                {
                    // в поля страницы, но не крупнее, чем на экране
                    Rectangle area = e.MarginBounds;
                    float sc = Math.Min(1f, Math.Min(area.Width / (float)img.Width, area.Height / (float)img.Height));
                    e.Graphics.DrawImage(img, area.Left, area.Top, img.Width * sc, img.Height * sc);
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                pd.Print();
            }
            Close();
        }

        //── рисование ───────────────────────────────────────────────────────────

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawImage(dim, all, all, GraphicsUnit.Pixel);
            if (!HasSel) return;
            g.DrawImage(shot, sel, sel, GraphicsUnit.Pixel);
            GraphicsState state = g.Save();
            g.SetClip(sel);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (Shape s in shapes) s.Draw(g, shot);
            cur?.Draw(g, shot);
            if (typing != null)
            {
                typing.Draw(g, shot);
                RectangleF r = typing.Bounds;
                // The caret sits at the left edge when the text is empty and after the last
                // character otherwise.
                float x = typing.Text.Length == 0 ? r.Left : r.Right;
                using (var caret = new Pen(typing.Color, 1)) g.DrawLine(caret, x, r.Top, x, r.Bottom);
            }
            g.Restore(state);
            using (var pen = new Pen(Theme.Accent))
            {
                // Width and height minus one keep the frame inside the selected pixels.
                g.DrawRectangle(pen, sel.X, sel.Y, sel.Width - 1, sel.Height - 1);
                foreach (Point p in Geo.HandlePoints(sel))
                {
                    var hr = new Rectangle(p.X - 3, p.Y - 3, 6, 6);
                    g.FillRectangle(Brushes.White, hr);
                    g.DrawRectangle(pen, hr);
                }
            }
            if (!BarsShown) return;
            DrawBar(g, vbar);
            DrawBar(g, hbar);
        }

        /// <summary>
        /// Fonts are created and disposed on each paint at the bar's own scale. The active tool's
        /// button is shown pressed, which takes precedence over the hover colour.
        /// </summary>
        private void DrawBar(Graphics g, Bar bar)
        {
            float s = bar.Scale;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.Round(g, Theme.Bg, bar.Bounds, 6 * s);
            using (GraphicsPath path = Util.RoundPath(bar.Bounds, 6 * s))
            using (var pen = new Pen(Theme.Border))
                g.DrawPath(pen, path);
            using (var br = new SolidBrush(Theme.Border))
                foreach (Rectangle r in bar.Separators) g.FillRectangle(br, r);
            using (Font glyph = Icons.MakeGlyphFont(16 * s))
            using (var text = new Font("Segoe UI", 15 * s, FontStyle.Bold, GraphicsUnit.Pixel))
                foreach (ToolButton b in bar.Buttons)
                {
                    // выбранный инструмент — нажатая кнопка
                    bool on = tool != Tool.None && ToolOf(b.Cmd) == tool;
                    if (on || b == hover) Theme.Round(g, on ? Theme.Selected : Theme.Hover, b.Bounds, 4 * s);
                    Icons.Draw(g, b.Cmd, b.Bounds, Theme.Text, Ink, s, glyph, text);
                }
        }
    }
}
