using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>
    /// Захват экрана через GDI BitBlt с CAPTUREBLT (захватываются и layered-окна);
    /// если не получилось — повтор обычным SRCCOPY.
    /// </summary>
    static class ScreenCapture
    {
        /// <summary>Виртуальный рабочий стол целиком (в логических пикселях Windows).</summary>
        public static Rectangle VirtualScreen { get { return SystemInformation.VirtualScreen; } }

        /// <summary>Копирует указанную область экрана в новое изображение.</summary>
        public static Bitmap Capture(Rectangle r)
        {
            // The bitmap has no alpha channel, so whatever BitBlt leaves in the fourth byte of
            // each pixel is ignored when the image is drawn or saved.
            var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                IntPtr dst = g.GetHdc();
                IntPtr src = Native.GetDC(IntPtr.Zero);
                try
                {
                    bool ok = Native.BitBlt(dst, 0, 0, r.Width, r.Height, src, r.X, r.Y,
                        Native.SRCCOPY | Native.CAPTUREBLT);
                    // CAPTUREBLT also copies layered windows; if that call fails, a plain SRCCOPY
                    // still gives a usable image, just without those windows.
                    if (!ok)
                        Native.BitBlt(dst, 0, 0, r.Width, r.Height, src, r.X, r.Y, Native.SRCCOPY);
                }
                finally
                {
                    // Both device contexts are released in finally, so a failed BitBlt leaks
                    // neither the screen DC nor the HDC taken from the Graphics before it is
                    // disposed.
                    Native.ReleaseDC(IntPtr.Zero, src);
                    g.ReleaseHdc(dst);
                }
            }
            return bmp;
        }

        /// <summary>Все мониторы с масштабом DPI каждого.</summary>
        public static List<MonitorInfo> Monitors()
        {
            var list = new List<MonitorInfo>();
            foreach (Screen s in Screen.AllScreens)
            {
                var b = s.Bounds;
                // DPI scale is sampled at the centre point of each monitor, so each entry gets its
                // own scale, not the primary monitor's.
                list.Add(new MonitorInfo { Bounds = b, Scale = Util.ScaleAt(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2)) });
            }
            return list;
        }

        /// <summary>
        /// Видимые окна на экране в порядке Z (сверху вниз), с прямоугольниками — для «Окно под курсором».
        /// Прямоугольник берём у DWM (DWMWA_EXTENDED_FRAME_BOUNDS) — это геометрия самого окна без тени;
        /// GetWindowRect — запасной вариант.
        /// </summary>
        public static List<Rectangle> VisibleWindows(Rectangle bounds)
        {
            var list = new List<Rectangle>();
            // Windows of this process are compared by process id, so every form of the app is
            // skipped, not just one handle.
            uint myPid = (uint)Process.GetCurrentProcess().Id;
            int rectSize = Marshal.SizeOf(typeof(Native.RECT));

            Native.EnumWindows((h, lp) =>
            {
                try
                {
                    if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return true;

                    uint pid;
                    Native.GetWindowThreadProcessId(h, out pid);
                    if (pid == myPid) return true; // само приложение (превью, крестик области) не засвечиваем

                    int ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
                    if ((ex & 0x20) != 0) return true; // WS_EX_TRANSPARENT — сквозные для мыши оверлеи

                    // полностью прозрачные layered-окна (0 alpha и без цветового ключа) невидимы — пропускаем
                    uint key, flags; byte alpha;
                    if ((ex & Native.WS_EX_LAYERED) != 0 &&
                        Native.GetLayeredWindowAttributes(h, out key, out alpha, out flags) &&
                        (flags & Native.LWA_ALPHA) != 0 && alpha == 0)
                        return true;

                    // скрытые DWM («cloaked») окна: они «видимы», но на экране их нет
                    int cloaked;
                    if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0)
                        return true;

                    string cls = Native.ClassName(h);
                    if (cls == "Progman" || cls == "WorkerW") return true; // рабочий стол как фантом не нужен

                    Rectangle wr;
                    Native.RECT r;
                    // DwmGetWindowAttribute returns 0 on success; rectSize must equal the
                    // marshalled RECT size or the call fails and GetWindowRect is used instead.
                    if (Native.DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out r, rectSize) == 0)
                        wr = r.ToRectangle();
                    else if (Native.GetWindowRect(h, out r))
                        wr = r.ToRectangle();
                    else
                        return true;

                    // Intersect leaves an empty rectangle for a window wholly outside the capture
                    // bounds; the size check below then drops it, along with slivers under 8
                    // pixels.
                    wr.Intersect(bounds);             // несколько мониторов: фрейм — координаты захвата
                    if (wr.Width >= 8 && wr.Height >= 8)
                        list.Add(wr);
                }
                catch { }
                // Returning true keeps EnumWindows going; the catch above means one window that
                // throws only skips that window instead of ending the enumeration.
                return true;
            }, IntPtr.Zero);

            return list;
        }
    }
}
