/*
 * Shows one notification window at a time in the bottom-right corner of the working area on the
 * screen under the cursor, without taking focus from the active window. Show and ShowProgress fill
 * the single shared instance with new content, lay it out again and start its timer; a later call
 * replaces the content of the visible toast instead of opening a second one. Relayout derives
 * every rectangle from the DPI scale, and OnPaint, HitTest and the mouse handlers all read those
 * same rectangles. A 250 ms timer closes the toast once its timeout has elapsed and the mouse is
 * outside it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>
    /// A button on a toast: its label, the callback to run, and whether the toast stays open after
    /// the click.
    /// </summary>
    internal sealed class ToastAction
    {
        public readonly string Text;
        public readonly Action Run;
        public readonly bool KeepOpen;
        public ToastAction(string text, Action run, bool keepOpen = false) { Text = text; Run = run; KeepOpen = keepOpen; }
    }

    // Уведомление, не забирающее фокус: белый прямоугольник без рамки
    internal sealed class Toast : Form
    {
        /// <summary>
        /// The one live toast; Show reuses it while it exists and is not disposed.
        /// </summary>
        private static Toast current;
        private string title = "", text = "", link;
        private bool error;
        /// <summary>
        /// Negative means no progress bar; 0 to 1 is the filled share of the bar.
        /// </summary>
        private double progress = -1;
        private Action bodyClick;
        private ToastAction[] actions = Array.Empty<ToastAction>();
        private int timeoutMs;
        private DateTime shownAt;
        private readonly Timer timer;
        private Font fTitle, fText, fLink, fBtn;
        private float s = 1f;
        private Rectangle rIcon, rTitle, rText, rLink, rClose, rBar;
        private readonly System.Collections.Generic.List<Rectangle> rButtons = new System.Collections.Generic.List<Rectangle>();
        private Bitmap icon;
        /// <summary>
        /// -100 means nothing is under the mouse.
        /// </summary>
        private int hover = -100; // -1 закрыть, -2 ссылка, -3 тело, 0 и больше — действие по индексу
        private bool mouseInside;

        private static readonly Color Accent = Color.FromArgb(26, 115, 232);

        private Toast()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            DoubleBuffered = true;
            Text = "SolleTor";
            timer = new Timer { Interval = 250 };
            // A timeout of 0 disables closing by time, as ShowProgress uses; the mouse over the
            // toast also holds it open.
            timer.Tick += (sender, args) =>
            {
                if (timeoutMs > 0 && !mouseInside && (DateTime.Now - shownAt).TotalMilliseconds > timeoutMs) Close();
            };
        }

        /// <summary>
        /// With CreateParams and WndProc below, this keeps focus with the window the user is
        /// working in, both when shown and when clicked.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000088; // WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW: системная тень
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x21) // WM_MOUSEACTIVATE — нажатие не забирает фокус
            {
                m.Result = (IntPtr)3; // MA_NOACTIVATE
                return;
            }
            base.WndProc(ref m);
        }

        public static bool IsVisibleNow { get => current != null && !current.IsDisposed && current.Visible; }
        /// <summary>
        /// Closes the toast if one is open and forgets it in any case, so the next Show creates a
        /// new form.
        /// </summary>
        public static void HideNow() { if (current != null && !current.IsDisposed) current.Close(); current = null; }

        /// <summary>
        /// Fills the shared instance with new content and restarts its timeout from now; null title
        /// and text become empty, and null actions become none.
        /// </summary>
        public static Toast Show(string title, string text, string link = null, bool error = false, int timeoutMs = 7000, Action click = null, params ToastAction[] actions)
        {
            if (current == null || current.IsDisposed)
            {
                current = new Toast();
                // The handler clears current only if it still points to the closed form, so a
                // newer toast is not forgotten.
                current.FormClosed += (s, _) => { if (ReferenceEquals(current, s)) current = null; };
            }
            var t = current;
            t.title = title ?? "";
            t.text = text ?? "";
            t.link = link;
            t.error = error;
            // Resetting progress here means a toast reused by a plain Show loses its bar, and
            // SetProgress on it does nothing.
            t.progress = -1;
            t.timeoutMs = timeoutMs;
            t.bodyClick = click;
            t.actions = actions ?? Array.Empty<ToastAction>();
            t.shownAt = DateTime.Now;
            // Relayout runs before Show, so the form appears with its final size and place.
            t.Relayout();
            if (!t.Visible) t.Show();
            t.Invalidate();
            t.timer.Start();
            return t;
        }

        /// <summary>
        /// A progress toast has no timeout, so it stays until closed, replaced or hidden.
        /// </summary>
        public static Toast ShowProgress(string title, string text)
        {
            // Show has already laid out without a bar; setting progress to 0 and laying out again
            // adds the bar and makes the form taller.
            var t = Show(title, text, null, false, 0, null);
            t.progress = 0;
            t.Relayout();
            t.Invalidate();
            return t;
        }

        /// <summary>
        /// Ignored once disposed or when the toast has no bar; the value is clamped to 0 to 1, and
        /// only the bar area is repainted.
        /// </summary>
        public void SetProgress(double p)
        {
            if (IsDisposed || progress < 0) return;
            progress = Math.Max(0, Math.Min(1, p));
            Invalidate(rBar);
        }

        /// <summary>
        /// Scales a layout value by the current DPI factor and rounds it to whole pixels.
        /// </summary>
        private int S(float v) => (int)Math.Round(v * s);

        private void Relayout()
        {
            // The screen and scale are taken where the cursor is now, so each Show can move the
            // toast to another monitor.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            float ns = Util.ScaleAt(new Point(area.Right - 10, area.Bottom - 10));
            // Fonts and the icon are rebuilt only on the first layout or when the scale changes by
            // more than 0.01.
            if (fTitle == null || Math.Abs(ns - s) > 0.01f)
            {
                s = ns;
                fTitle?.Dispose(); fText?.Dispose(); fLink?.Dispose(); fBtn?.Dispose();
                fTitle = new Font("Segoe UI Semibold", 14.5f * s, GraphicsUnit.Pixel);
                fText = new Font("Segoe UI", 13f * s, GraphicsUnit.Pixel);
                fLink = new Font("Segoe UI", 13f * s, GraphicsUnit.Pixel);
                fBtn = new Font("Segoe UI Semibold", 13f * s, GraphicsUnit.Pixel);
                icon?.Dispose();
                icon = AppIcon.Render(S(22));
            }
            int w = S(380), pad = S(16), gap = S(12);
            int innerLeft = pad + S(22) + gap;
            int innerW = w - innerLeft - pad;
            int y = pad;
            rIcon = new Rectangle(pad, pad, S(22), S(22));
            // The close box sits at the top right of the form.
            rClose = new Rectangle(w - pad - S(16) + S(4), S(10), S(20), S(20));

            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            // The title width is reduced by S(18) so long titles wrap before reaching the close
            // box.
            int titleH = TextRenderer.MeasureText(title, fTitle, new Size(innerW - S(18), 1000), flags).Height;
            rTitle = new Rectangle(innerLeft, y - S(1), innerW - S(18), titleH);
            // The title row is at least as tall as the icon, so the text starts below the icon
            // even for a short title.
            y += Math.Max(titleH, S(22)) + S(4);

            if (text.Length > 0)
            {
                int textH = TextRenderer.MeasureText(text, fText, new Size(innerW, 1000), flags).Height;
                rText = new Rectangle(innerLeft, y, innerW, textH);
                y += textH + S(4);
            }
            else rText = Rectangle.Empty;

            if (!string.IsNullOrEmpty(link))
            {
                // The link always takes one line, measured on a sample string; OnPaint cuts it
                // with an ellipsis.
                int linkH = TextRenderer.MeasureText("Wy", fLink).Height;
                rLink = new Rectangle(innerLeft, y, innerW, linkH);
                y += linkH + S(4);
            }
            else rLink = Rectangle.Empty;

            if (progress >= 0)
            {
                y += S(6);
                // The bar is at least 3 pixels high even at small scales.
                rBar = new Rectangle(innerLeft, y, innerW, Math.Max(3, S(4)));
                y += rBar.Height + S(6);
            }
            else rBar = Rectangle.Empty;

            rButtons.Clear();
            if (actions.Length > 0)
            {
                y += S(8);
                int right = w - pad + S(6), bh = S(30);
                // Buttons are placed from the right edge leftward, starting with the last action,
                // and each is inserted at index 0, so rButtons[i] matches actions[i].
                for (int i = actions.Length - 1; i >= 0; i--)
                {
                    int bw = TextRenderer.MeasureText(actions[i].Text, fBtn).Width + S(20);
                    right -= bw;
                    rButtons.Insert(0, new Rectangle(right, y, bw, bh));
                    right -= S(4);
                }
                y += bh;
            }
            int h = y + pad;
            int margin = S(14);
            // The form's height follows from the content measured above, and it sits S(14) inside
            // the working area's bottom-right corner.
            Bounds = new Rectangle(area.Right - w - margin, area.Bottom - h - margin, w, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Color.White);
            using (var pen = new Pen(Color.FromArgb(213, 217, 224)))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            // A full-height stripe on the left edge, red for errors and accent blue otherwise.
            using (var accent = new SolidBrush(error ? Color.FromArgb(217, 48, 37) : Accent))
                g.FillRectangle(accent, 0, 0, Math.Max(3, S(3)), Height);

            if (icon != null) g.DrawImage(icon, rIcon);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            TextRenderer.DrawText(g, title, fTitle, rTitle, error ? Color.FromArgb(179, 38, 30) : Color.FromArgb(31, 31, 31), flags);
            if (!rText.IsEmpty) TextRenderer.DrawText(g, text, fText, rText, Color.FromArgb(74, 79, 87), flags);
            // An underlined copy of the link font is made only while the link is hovered; using
            // disposes it after drawing and ignores the null.
            if (!rLink.IsEmpty)
                using (var f = hover == -2 ? new Font(fLink, FontStyle.Underline) : null)
                    TextRenderer.DrawText(g, link, f ?? fLink, rLink, Accent, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

            if (!rBar.IsEmpty)
            {
                using (var track = new SolidBrush(Color.FromArgb(230, 233, 238))) g.FillRectangle(track, rBar);
                using (var fill = new SolidBrush(Accent)) g.FillRectangle(fill, rBar.X, rBar.Y, (int)(rBar.Width * progress), rBar.Height);
            }

            for (int i = 0; i < rButtons.Count; i++)
            {
                var r = rButtons[i];
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var fill = new SolidBrush(hover == i ? Color.FromArgb(227, 237, 253) : Color.FromArgb(241, 245, 252)))
                    Util.FillRound(g, fill, r, S(5));
                g.SmoothingMode = SmoothingMode.None;
                TextRenderer.DrawText(g, actions[i].Text, fBtn, r, Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }

            using (var pen = new Pen(hover == -1 ? Color.FromArgb(48, 48, 48) : Color.FromArgb(154, 159, 166), Math.Max(1.2f, 1.4f * s)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int m = S(5);
                g.DrawLine(pen, rClose.Left + m, rClose.Top + m, rClose.Right - m, rClose.Bottom - m);
                g.DrawLine(pen, rClose.Right - m, rClose.Top + m, rClose.Left + m, rClose.Bottom - m);
            }
        }

        /// <summary>
        /// The close box is tested first, then buttons, then the link; any other point counts as
        /// the body.
        /// </summary>
        private int HitTest(Point p)
        {
            if (rClose.Contains(p)) return -1;
            for (int i = 0; i < rButtons.Count; i++) if (rButtons[i].Contains(p)) return i;
            if (!rLink.IsEmpty && rLink.Contains(p)) return -2;
            return -3; // тело — нажатие закрывает и вызывает click
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            mouseInside = true;
            int h = HitTest(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
            // The hand cursor shows over the close box, link and buttons, and over the body only
            // when a body click is set.
            Cursor = h == -3 && bodyClick == null ? Cursors.Default : Cursors.Hand;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            mouseInside = false;
            // Moves shownAt back so that about 2.5 seconds remain once the mouse leaves: with a
            // 7000 ms timeout it becomes now minus 4500 ms; a timeout under 2500 restarts the full
            // timeout.
            shownAt = DateTime.Now.AddMilliseconds(-Math.Max(0, timeoutMs - 2500));
            hover = -100;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            int h = HitTest(e.Location);
            try
            {
                if (h == -1) { Close(); }
                else if (h == -2) { Util.Open(link); }
                else if (h >= 0)
                {
                    var a = actions[h];
                    // The toast closes before the action runs unless KeepOpen is set; exceptions
                    // from any handler are logged and not rethrown.
                    if (!a.KeepOpen) Close();
                    a.Run?.Invoke();
                }
                else if (bodyClick != null) { Close(); bodyClick(); }
            }
            catch (Exception ex) { Log.Error("уведомление", ex); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                fTitle?.Dispose(); fText?.Dispose(); fLink?.Dispose(); fBtn?.Dispose();
                icon?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
