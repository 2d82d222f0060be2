/*
 * Holds a 32-bit ARGB bitmap as a row-major int array, with pixel (x,y) at D[y*W+x], and copies it
 * to and from GDI+ bitmaps through LockBits. PhotoInfo carries a picture's size and metadata
 * without any pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SolleTor
{
    // Растр 32 bpp ARGB как массив int: O(1) доступ, никакого GetPixel.
    internal sealed class Px
    {
        public readonly int W, H;
        public readonly int[] D;

        /// <summary>
        /// Sizes below 1 become 1, so the array is never empty; the second constructor takes w, h
        /// and d as given.
        /// </summary>
        public Px(int w, int h) { W = Math.Max(1, w); H = Math.Max(1, h); D = new int[W * H]; }
        public Px(int w, int h, int[] d) { W = w; H = h; D = d; }

        public Px Clone() { return new Px(W, H, (int[])D.Clone()); }

        public static Px From(Bitmap b)
        {
            var p = new Px(b.Width, b.Height);
            // Requesting Format32bppArgb makes GDI+ convert other formats while locking.
            var bd = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < p.H; y++)
                    Marshal.Copy(bd.Scan0 + y * bd.Stride, p.D, y * p.W, p.W);
            }
            finally { b.UnlockBits(bd); }
            return p;
        }

        public Bitmap ToBitmap()
        {
            var b = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            var bd = b.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < H; y++)
                    Marshal.Copy(D, y * W, bd.Scan0 + y * bd.Stride, W);
            }
            finally { b.UnlockBits(bd); }
            return b;
        }
    }

    // Показатели снимка (без тяжёлого растра).
    internal sealed class PhotoInfo
    {
        public int W, H;
        public DateTime? Taken;
        public int Orientation = 1;
        public string Camera = "";
        /// <summary>
        /// Coordinates start as NaN, and the text fields start as empty strings until they are set.
        /// </summary>
        public double Lat = double.NaN, Lon = double.NaN;
        public string Exposure = "", Aperture = "", Iso = "", Focal = "";
    }
}
