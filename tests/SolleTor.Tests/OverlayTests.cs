/*
 * Tests Renderer.Compose and the capture Overlay. Compose cuts a rectangle out of the shot and
 * draws shapes given in shot coordinates, shifted by the cut's corner. The Overlay is driven
 * without showing a window, by invoking Control's protected On* handlers through reflection and
 * reading its private sel field. A fake host records settings saves and the last upload, so the
 * tests can check what would leave the overlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SolleTor;
using Xunit;

namespace SolleTor.Tests
{
    public class OverlayTests
    {
        /// <summary>
        /// Only SaveSettings and Upload record anything here; EnsureCloud always answers true, so
        /// an upload goes straight through.
        /// </summary>
        private sealed class Host : IAppHost
        {
            public Settings Settings { get; } = new Settings();
            public bool Exiting => false;
            public int Saves;
            /// <summary>
            /// This stays at its default, with null data, until Upload is called; the Ctrl+D test
            /// relies on that to see that nothing was sent.
            /// </summary>
            public (byte[] data, string name, CloudPurpose purpose, string target) Uploaded;
            public void ShowSettings(string tab) { }
            public void SaveSettings() { Saves++; }
            public bool EnsureCloud(IWin32Window owner) { return true; }
            public void Upload(byte[] data, string name, CloudPurpose purpose, string target, string cloudFolder = null) { Uploaded = (data, name, purpose, target); }
            public void UploadAlbum(List<Photo> photos, string album, int maxSide) { }
            public void Notify(string title, string text, int ms = 5000, bool error = false) { }
            public void StartCapture(int delayMs) { }
        }

        // снимок: слева синий, справа зелёный — чтобы видеть, какая часть попала в картинку
        private static Bitmap Shot(int w, int h)
        {
            var b = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.Blue);
                // Using w - w / 2 for the width makes the green half reach the right edge even
                // when w is odd.
                g.FillRectangle(Brushes.Lime, w / 2, 0, w - w / 2, h);
            }
            return b;
        }

        private static void Send(Overlay o, string handler, EventArgs e)
        {
            // The lookup is on Control, where the handler is declared; Invoke dispatches
            // virtually, so Overlay's override runs.
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { e });
        }

        private static void Drag(Overlay o, int x1, int y1, int x2, int y2)
        {
            Send(o, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
            // The drag has a single move straight to the end point, so the handlers see only the
            // start and end positions.
            Send(o, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x2, y2, 0));
            Send(o, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
        }

        private static void Key(Overlay o, Keys k) { Send(o, "OnKeyDown", new KeyEventArgs(k)); }

        private static Rectangle Sel(Overlay o)
        {
            // This reads the field by its name "sel"; if that field is renamed, GetField returns
            // null and the cast fails.
            return (Rectangle)typeof(Overlay).GetField("sel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// A loose red test, because line edges may be blended with what lies beneath.
        /// </summary>
        private static bool Reddish(Color c) { return c.R > 150 && c.G < 100 && c.B < 100; }

        [Fact]
        public void ComposeCutsTheSelectionAndDrawsMarksWhereTheyLie()
        {
            using (Bitmap shot = Shot(200, 100))
            {
                var rect = new RectShape { R = new RectangleF(60, 30, 40, 30), Color = Color.Red, Width = 4 };
                var line = new LineShape { A = new PointF(120, 80), B = new PointF(160, 80), Color = Color.Yellow, Width = 6 };
                // Cutting at (50, 20) maps shot point (60, 45) to (10, 25) on the frame's left
                // side, and the line at (140, 80) to (90, 60). Pixel (110, 10) maps to (160, 30),
                // in the green half, and (30, 25) maps to (80, 45), blue inside the frame.
                using (Bitmap img = Renderer.Compose(shot, new Rectangle(50, 20, 120, 70), new Shape[] { rect, line }))
                {
                    Assert.Equal(new Size(120, 70), img.Size);
                    Assert.True(Reddish(img.GetPixel(10, 25)));                     // левая сторона рамки (60, 45)
                    Assert.Equal(Color.Blue.ToArgb(), img.GetPixel(30, 25).ToArgb()); // внутри рамки — снимок
                    Assert.Equal(Color.Yellow.ToArgb(), img.GetPixel(90, 60).ToArgb()); // линия (140, 80)
                    Assert.Equal(Color.Lime.ToArgb(), img.GetPixel(110, 10).ToArgb());
                }
            }
        }

        [Fact]
        public void BlurFillsEachBlockWithTheAverageOfTheSourceUnderIt()
        {
            using (var shot = new Bitmap(40, 20))
            {
                // первый квадрат — полосы чёрный/белый, второй — красный, дальше снова полосы
                for (int y = 0; y < 20; y++)
                    for (int x = 0; x < 40; x++)
                        shot.SetPixel(x, y, x >= 10 && x < 20 ? Color.Red : x % 2 == 0 ? Color.Black : Color.White);
                // The blur covers shot area 0..20 in blocks of Width 10. In the first block each
                // row is half black and half white, an average of 127.5, which the test expects as
                // 127.
                var blur = new BlurShape { R = new RectangleF(0, 0, 20, 20), Width = 10 };
                using (Bitmap img = Renderer.Compose(shot, new Rectangle(2, 2, 30, 16), new Shape[] { blur }))
                {
                    Color gray = img.GetPixel(0, 0);                                // (2, 2)
                    Assert.True(gray.R == 127 && gray.G == 127 && gray.B == 127, gray.ToString());
                    Assert.Equal(gray, img.GetPixel(7, 7));                         // (9, 9) — тот же квадрат
                    // Output x 8 is shot x 10, already the red block. So the blocks are laid out
                    // from the blur's own corner in shot coordinates, not from the cut's corner at
                    // 2.
                    Assert.Equal(Color.Red.ToArgb(), img.GetPixel(8, 0).ToArgb());  // (10, 2) — свой квадрат
                    // Shot x 21 lies outside the blur area, and since it is odd it is a white
                    // stripe.
                    Assert.Equal(Color.White.ToArgb(), img.GetPixel(19, 0).ToArgb()); // (21, 2) — вне размытия
                }
            }
        }

        [Fact]
        public void TextDrawsInItsColourInsideItsBounds()
        {
            var text = new TextShape { At = new PointF(10, 10), Text = "ЖЖ", Color = Color.Red, Width = 30 };
            using (var shot = new Bitmap(160, 80))
            {
                using (Graphics g = Graphics.FromImage(shot)) g.Clear(Color.White);
                using (Bitmap img = Renderer.Compose(shot, new Rectangle(0, 0, 160, 80), new Shape[] { text }))
                {
                    // Rectangle.Ceiling rounds X, Y, Width and Height up to integers.
                    Rectangle b = Rectangle.Ceiling(text.Bounds);
                    int inside = 0, outside = 0;
                    for (int y = 0; y < 80; y++)
                        for (int x = 0; x < 160; x++)
                            if (Reddish(img.GetPixel(x, y))) { if (b.Contains(x, y)) inside++; else outside++; }
                    // More than 50 red pixels must fall inside, and none outside, so Bounds must
                    // cover every pixel the glyphs touch.
                    Assert.True(inside > 50, "inside " + inside);
                    Assert.Equal(0, outside);
                }
            }
            // Text made only of spaces counts as empty.
            Assert.True(new TextShape { Text = "  " }.IsEmpty);
        }

        [Fact]
        public void SelectionByDragWindowClickCtrlAArrowsAndRightClick()
        {
            var host = new Host();
            // виртуальный экран не с нуля: окна и мониторы приходят в экранных координатах
            var windows = new List<Rectangle> { new Rectangle(150, 100, 100, 80) };
            var monitors = new List<MonitorInfo>
            {
                new MonitorInfo { Bounds = new Rectangle(100, 50, 200, 300), Scale = 1 },
                new MonitorInfo { Bounds = new Rectangle(300, 50, 200, 300), Scale = 1 },
            };
            using (var o = new Overlay(host, Shot(400, 300), new Rectangle(100, 50, 400, 300), windows, monitors))
            {
                Send(o, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));   // пусто — без вреда
                Assert.Equal(Rectangle.Empty, Sel(o));

                // Dragging up and to the left still gives a positive rectangle, (10, 10, 50, 30).
                Drag(o, 60, 40, 10, 10);
                Assert.Equal(new Rectangle(10, 10, 50, 30), Sel(o));
                Send(o, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));   // без инструмента — заново
                Assert.Equal(Rectangle.Empty, Sel(o));

                // A drag that does not move is a click: (70, 70) is screen point (170, 120),
                // inside the window, so the window becomes the selection.
                Drag(o, 70, 70, 70, 70);                                     // щелчок — окно под мышью
                Assert.Equal(new Rectangle(50, 50, 100, 80), Sel(o));
                // Going by the result, Shift+Right moves the selection 10 pixels right and
                // Ctrl+Down grows its height by 1.
                Key(o, Keys.Right | Keys.Shift);
                Key(o, Keys.Down | Keys.Control);
                Assert.Equal(new Rectangle(60, 50, 100, 81), Sel(o));

                // A move with no button only records the pointer: (250, 100) is screen point (350,
                // 150), on the second monitor.
                Send(o, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 250, 100, 0));
                Key(o, Keys.A | Keys.Control);
                Assert.Equal(new Rectangle(200, 0, 200, 300), Sel(o));       // монитор под мышью
                // A second Ctrl+A widens the selection to the union of all monitors.
                Key(o, Keys.A | Keys.Control);
                Assert.Equal(new Rectangle(0, 0, 400, 300), Sel(o));         // все мониторы
            }
        }

        [Fact]
        public void SaveWritesTheSelectionWithMarksAfterUndoRedo()
        {
            var host = new Host();
            // With AskSavePath off, Ctrl+S writes into SaveFolder without asking for a path.
            host.Settings.AskSavePath = false;
            host.Settings.SaveFolder = TestHome.NewDir("overlay-shots");
            host.Settings.Color = "#FF0000";
            var mon = new List<MonitorInfo> { new MonitorInfo { Bounds = new Rectangle(0, 0, 400, 300), Scale = 1 } };
            var o = new Overlay(host, Shot(400, 300), new Rectangle(0, 0, 400, 300), new List<Rectangle>(), mon);
            // Selects shot area (150, 50, 100, 100).
            Drag(o, 150, 50, 250, 150);
            Key(o, Keys.R);
            // One wheel notch with the rectangle tool changes the frame width, which is kept in
            // host.Settings.
            Send(o, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
            Assert.Equal(4, host.Settings.RectWidth);
            Drag(o, 160, 60, 190, 90);
            Drag(o, 210, 110, 240, 140);
            // Two undos remove both frames, then one redo brings back only the first.
            Key(o, Keys.Z | Keys.Control);
            Key(o, Keys.Z | Keys.Control);
            Key(o, Keys.Y | Keys.Control);                                    // вернулась только первая рамка
            Key(o, Keys.S | Keys.Control);

            string[] files = Directory.GetFiles(host.Settings.SaveFolder, "*.png");
            Assert.Single(files);
            using (var img = new Bitmap(files[0]))
            {
                // The file holds the 100x100 selection. Pixel (10, 25) is shot point (160, 75), on
                // the first frame's left edge. Pixel (60, 75) is shot point (210, 125), where the
                // undone second frame would have been.
                Assert.Equal(new Size(100, 100), img.Size);
                Assert.True(Reddish(img.GetPixel(10, 25)));                   // первая рамка (160, 75)
                Assert.Equal(Color.Blue.ToArgb(), img.GetPixel(40, 75).ToArgb());  // слева от середины снимка
                Assert.Equal(Color.Lime.ToArgb(), img.GetPixel(60, 75).ToArgb());  // вторая рамка отменена
            }
        }

        [Fact]
        public void CtrlDUploadsThePictureForALink()
        {
            var host = new Host();
            var mon = new List<MonitorInfo> { new MonitorInfo { Bounds = new Rectangle(0, 0, 200, 100), Scale = 1 } };
            var o = new Overlay(host, Shot(200, 100), new Rectangle(0, 0, 200, 100), new List<Rectangle>(), mon);
            // With no selection, Ctrl+D leaves Uploaded.data null.
            Key(o, Keys.D | Keys.Control);                                   // без выделения — ничего
            Assert.Null(host.Uploaded.data);
            Drag(o, 80, 20, 120, 50);
            Key(o, Keys.D | Keys.Control);
            Assert.Equal(CloudPurpose.Link, host.Uploaded.purpose);
            Assert.Null(host.Uploaded.target);
            Assert.EndsWith(".png", host.Uploaded.name);
            // The uploaded bytes decode to the 40x30 selection.
            using (var img = new Bitmap(new MemoryStream(host.Uploaded.data)))
                Assert.Equal(new Size(40, 30), img.Size);
        }
    }
}
