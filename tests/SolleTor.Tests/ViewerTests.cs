/*
 * Tests the crop frame and zoom maths of PhotoCanvas, plus a full run of the library viewer
 * through TrayApp. The canvas tests call its mouse handlers by reflection and compare rectangles
 * within 1e-3. CropNorm gives the crop as fractions of the picture, and ImageRect gives the
 * picture's rectangle on screen. The last test writes two JPEGs, points the settings at their
 * folder, opens one through TrayApp's private RunCommand and pumps messages until rendering ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SolleTor.Tests
{
    public class ViewerTests
    {
        private static void Mouse(Control c, string what, int x, int y, int delta = 0)
        {
            // A nonzero delta is sent as a wheel event with no button; anything else counts as the
            // left button.
            typeof(Control).GetMethod("OnMouse" + what, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(delta != 0 ? MouseButtons.None : MouseButtons.Left, 1, x, y, delta) });
        }

        private static void Drag(Control c, int x0, int y0, int x1, int y1)
        {
            Mouse(c, "Down", x0, y0);
            Mouse(c, "Move", x1, y1);
            Mouse(c, "Up", x1, y1);
        }

        private static void Near(RectangleF want, RectangleF got)
        {
            Assert.True(Math.Abs(want.X - got.X) < 1e-3 && Math.Abs(want.Y - got.Y) < 1e-3 && Math.Abs(want.Width - got.Width) < 1e-3 && Math.Abs(want.Height - got.Height) < 1e-3, "ждали " + want + ", вышло " + got);
        }

        [Fact]
        public void CropFrameKeepsItsAspectInsideThePictureAndSurvivesAResize()
        {
            using (var bmp = new Bitmap(800, 400))
            using (var c = new PhotoCanvas { Size = new Size(400, 300) })
            {
                // по размеру: 0,5 экранного пикселя на пиксель, картинка в (0, 50, 400, 200)
                c.SetImage(bmp, 1, true);
                c.Tool = CanvasTool.Crop;
                c.CropAspect = 1;
                c.ResetCrop();
                // On a 2:1 picture, a square of full height is 400 px, half the width, centred at
                // 0.25.
                Near(new RectangleF(0.25f, 0, 0.5f, 1), c.CropNorm);
                c.CropAspect = 4;                                             // шире картинки — рамка во всю ширину
                c.ResetCrop();
                // At aspect 4 the frame takes the full 800 width and is 200 high, half the height,
                // centred at 0.25.
                Near(new RectangleF(0, 0.25f, 1, 0.5f), c.CropNorm);

                // правый нижний угол рамки 1:1 тянется к середине, потом за край картинки
                c.CropAspect = 1;
                c.ResetCrop();
                // Screen point (300, 250) is the square's lower right corner. Dragging it to (200,
                // 150), the picture's centre, leaves a 200x200 square: 0.25 of the width and 0.5
                // of the height.
                Drag(c, 300, 250, 200, 150);
                Near(new RectangleF(0.25f, 0, 0.25f, 0.5f), c.CropNorm);
                // Dragging past the picture is held back to the largest square that fits.
                Drag(c, 200, 150, 500, 400);
                Near(new RectangleF(0.25f, 0, 0.5f, 1), c.CropNorm);

                // свободная рамка: левая сторона, затем перенос; после смены размера холста рамка та же
                c.CropAspect = 0;
                c.ResetCrop();
                // The free frame starts as the whole picture; dragging its left side from screen x
                // 0 to 100 moves the edge to 0.25.
                Drag(c, 0, 150, 100, 150);
                Near(new RectangleF(0.25f, 0, 0.75f, 1), c.CropNorm);
                c.Size = new Size(1000, 700);
                Near(new RectangleF(0.25f, 0, 0.75f, 1), c.CropNorm);
                RectangleF r = c.ImageRect;
                // The frame is grabbed inside and moved left by 0.4 of the width; X 0.25 - 0.4
                // stops at 0, and the width stays 0.75.
                Drag(c, (int)(r.X + r.Width * 0.6f), (int)(r.Y + r.Height / 2), (int)(r.X + r.Width * 0.2f), (int)(r.Y + r.Height / 2));
                Near(new RectangleF(0, 0, 0.75f, 1), c.CropNorm);
            }
        }

        [Fact]
        public void ZoomKeepsThePointUnderThePointerAndSurvivesTheSharperCopy()
        {
            using (var quick = new Bitmap(100, 50))
            using (var sharp = new Bitmap(800, 400))
            using (var c = new PhotoCanvas { Size = new Size(400, 300) })
            {
                int changed = 0;
                c.ZoomChanged += () => changed++;
                // быстрая копия: 8 пикселей оригинала (800 × 400) в пикселе
                c.SetImage(quick, 8, true);
                Assert.Equal(0.5, c.ViewScale, 6);
                Near(new RectangleF(0, 50, 400, 200), c.ImageRect);

                // колесо у (100, 100): пиксель оригинала 200 остаётся под указателем по горизонтали
                Mouse(c, "Wheel", 100, 100, 120);
                Assert.Equal(0.625, c.ViewScale, 6);
                Assert.Equal(100, c.ImageRect.X + 200 * 0.625, 3);
                Assert.Equal(150, c.ImageRect.Y + c.ImageRect.Height / 2, 3);

                c.ZoomTo(2);
                RectangleF at2 = c.ImageRect;
                Assert.Equal(1600, at2.Width, 3);
                // полная копия с тем же оригиналом не сдвигает вид
                c.SetImage(sharp, 1, false);
                Assert.Equal(2, c.ViewScale, 6);
                Near(at2, c.ImageRect);

                // In this setup the scale stops at 8 above and at 0.5, the fit scale, below.
                c.ZoomTo(100);
                Assert.Equal(8, c.ViewScale, 6);
                c.ZoomTo(0.01);
                Assert.Equal(0.5, c.ViewScale, 6);
                c.ZoomTo(2);
                c.ResetZoom();
                Near(new RectangleF(0, 50, 400, 200), c.ImageRect);
                // The count matches the wheel, the four ZoomTo calls and ResetZoom.
                Assert.Equal(6, changed);
            }
        }

        [Fact]
        public void OpenCommandShowsThePhotoEnterAppliesASquareCropEscClosesTheWindow()
        {
            string dir = TestHome.NewDir("viewer");
            string a = Path.Combine(dir, "a.jpg");
            using (var bmp = new Bitmap(1200, 800))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
                bmp.Save(a, ImageFormat.Jpeg);
                bmp.Save(Path.Combine(dir, "b.jpg"), ImageFormat.Jpeg);
            }
            // The settings are written before TrayApp is created; Paths lands in the test home
            // through SOLLETOR_HOME.
            var st = Settings.Load(Paths.SettingsFile);
            st.PhotoRoots = dir;
            st.Save(Paths.SettingsFile);
            var app = new TrayApp("tray");
            try
            {
                typeof(TrayApp).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { "open|" + a });
                var form = Application.OpenForms.OfType<LibraryForm>().Single();
                ViewerPanel v = form.Viewer;
                // Loading finishes through the message loop, so the test pumps messages for up to
                // 15 seconds.
                TestHome.Pump(() => v.Current != null && !v.Rendering, 15000);
                Assert.Equal(a, v.Current.Path);
                Assert.Equal(2, v.Count);

                v.StartCrop();
                v.Canvas.CropAspect = 1;
                v.Canvas.ResetCrop();
                Assert.True(Key(v, Keys.Enter));
                TestHome.Pump(() => !v.Rendering, 15000);
                EditOp crop = Edits.Parse(v.Current.Edits).Single();
                Assert.Equal("crop", crop.Kind);
                // A square crop of the 1200x800 picture is 800/1200 = 0.6667 wide, with x = (1 -
                // 0.6667) / 2 = 0.1667.
                Assert.Equal(new[] { 0.1667, 0, 0.6667, 1 }, crop.P.Select(x => Math.Round(x, 4)));
                RectangleF r = v.Canvas.ImageRect;
                Assert.Equal(r.Width, r.Height, 0);

                Key(v, Keys.Escape);
                // Escape hides the library form.
                Assert.False(form.Visible);
            }
            finally { app.Exit(); }
        }

        private static bool Key(Control c, Keys k)
        {
            // ProcessCmdKey takes a ref Message and the key; a default Message is enough here.
            object[] args = { new Message(), k };
            return (bool)c.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, args);
        }
    }
}
