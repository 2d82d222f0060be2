// Замена для классов System.Windows.Media.Imaging из WPF (PresentationCore), которых нет в Mono:
// BitmapDecoder, BitmapFrame, BitmapImage, FormatConvertedBitmap, BitmapSource и их перечисления.
// Только то, что зовёт src/ImageIO.cs; картинку декодирует System.Drawing (под Mono — libgdiplus).
// Как и в WPF, поворот из EXIF здесь не применяется: пиксели отдаются как лежат в файле.
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using GdiPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions
    {
        None = 0,
        DelayCreation = 2,
        IgnoreColorProfile = 4
    }

    public enum BitmapCacheOption
    {
        OnLoad = 1,
        None = 2
    }

    // В ImageIO палитра всегда null: Bgra32 без палитры.
    public sealed class BitmapPalette
    {
        private BitmapPalette() { }
    }

    public abstract class BitmapSource
    {
        public abstract int PixelWidth { get; }
        public abstract int PixelHeight { get; }

        // Пишет строки BGRA (PixelWidth*4 байт) в buffer через каждые stride байт.
        internal abstract void WriteBgra(IntPtr buffer, int stride);

        // Int32Rect здесь бывает только Empty, то есть весь снимок.
        public void CopyPixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
        {
            WriteBgra(buffer, stride);
        }
    }

    public sealed class BitmapDecoder
    {
        private BitmapDecoder() { }

        // Только первый кадр: ImageIO читает Frames[0].
        public ReadOnlyCollection<BitmapFrame> Frames { get; private set; }

        // Поток читается до конца сразу, так что после Create его можно закрыть при любом cacheOption.
        public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
        {
            if (bitmapStream == null) throw new ArgumentNullException(nameof(bitmapStream));
            byte[] file = Gdi.ReadAll(bitmapStream);
            int w, h;
            using (Bitmap b = Gdi.Decode(file)) { w = b.Width; h = b.Height; }
            BitmapFrame frame = new BitmapFrame(file, w, h, BitmapMetadata.Read(file));
            return new BitmapDecoder { Frames = new ReadOnlyCollection<BitmapFrame>(new[] { frame }) };
        }
    }

    public sealed class BitmapFrame : BitmapSource
    {
        // Держим байты файла, а не растр: декодированный Bitmap — неуправляемая память, которую
        // сборщик мусора не видит; пиксели декодируются заново, когда их просят.
        private readonly byte[] file;
        private readonly int w, h;

        internal BitmapFrame(byte[] file, int w, int h, BitmapMetadata metadata)
        {
            this.file = file; this.w = w; this.h = h; Metadata = metadata;
        }

        public override int PixelWidth => w;
        public override int PixelHeight => h;

        // null, если в файле нет EXIF.
        public BitmapMetadata Metadata { get; }

        internal override void WriteBgra(IntPtr buffer, int stride)
        {
            using (Bitmap b = Gdi.Decode(file)) Gdi.CopyRows(b, buffer, stride);
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        private byte[] bgra;
        private int w, h;

        public Stream StreamSource { get; set; }
        public BitmapCacheOption CacheOption { get; set; }
        public BitmapCreateOptions CreateOptions { get; set; }
        // Задан один размер — второй следует пропорции; оба 0 — исходный размер.
        public int DecodePixelWidth { get; set; }
        public int DecodePixelHeight { get; set; }

        public override int PixelWidth => w;
        public override int PixelHeight => h;

        public void BeginInit() { }

        // Декодирует сразу (как CacheOption.OnLoad): поток после EndInit не нужен.
        public void EndInit()
        {
            using (Bitmap src = Gdi.Decode(Gdi.ReadAll(StreamSource)))
            {
                w = src.Width; h = src.Height;
                if (DecodePixelWidth > 0) { h = Math.Max(1, (int)Math.Round((double)src.Height * DecodePixelWidth / src.Width)); w = DecodePixelWidth; }
                else if (DecodePixelHeight > 0) { w = Math.Max(1, (int)Math.Round((double)src.Width * DecodePixelHeight / src.Height)); h = DecodePixelHeight; }

                bgra = new byte[w * 4 * h];
                GCHandle pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
                try
                {
                    if (w == src.Width && h == src.Height) Gdi.CopyRows(src, pin.AddrOfPinnedObject(), w * 4);
                    else
                        using (Bitmap small = Gdi.Scale(src, w, h)) Gdi.CopyRows(small, pin.AddrOfPinnedObject(), w * 4);
                }
                finally { pin.Free(); }
            }
        }

        // В WPF Freeze отвязывает объект от потока-владельца; здесь привязки к потоку нет,
        // а пиксели после EndInit и так не меняются.
        public void Freeze() { }

        internal override void WriteBgra(IntPtr buffer, int stride)
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(bgra, y * w * 4, buffer + y * stride, w * 4);
        }
    }

    public sealed class FormatConvertedBitmap : BitmapSource
    {
        private readonly BitmapSource source;

        // Из форматов есть только Bgra32; палитра и порог прозрачности ему не нужны.
        public FormatConvertedBitmap(BitmapSource source, PixelFormat destinationFormat, BitmapPalette destinationPalette, double alphaThreshold)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (destinationFormat.Name != PixelFormats.Bgra32.Name) throw new NotSupportedException("Только Bgra32.");
            this.source = source;
        }

        public override int PixelWidth => source.PixelWidth;
        public override int PixelHeight => source.PixelHeight;

        internal override void WriteBgra(IntPtr buffer, int stride) { source.WriteBgra(buffer, stride); }
    }

    internal static class Gdi
    {
        public static byte[] ReadAll(Stream s)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // Нераспознанный или битый файл — NotSupportedException, как у декодеров WPF. Mono на
        // нераспознанном файле отдаёт Bitmap без картинки, и сбой виден только при чтении размера.
        public static Bitmap Decode(byte[] file)
        {
            Bitmap b = null;
            try
            {
                b = new Bitmap(new MemoryStream(file));
                if (b.Width <= 0 || b.Height <= 0) throw new ArgumentException("Пустая картинка.");
                return b;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is ExternalException || ex is OutOfMemoryException)
            {
                b?.Dispose();
                throw new NotSupportedException("Не удалось декодировать картинку.", ex);
            }
        }

        // LockBits в Format32bppArgb сам переводит любой формат в байты B, G, R, A.
        public static void CopyRows(Bitmap b, IntPtr buffer, int stride)
        {
            int row = b.Width * 4;
            byte[] line = new byte[row];
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, GdiPixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < b.Height; y++)
                {
                    Marshal.Copy(d.Scan0 + y * d.Stride, line, 0, row);
                    Marshal.Copy(line, 0, buffer + y * stride, row);
                }
            }
            finally { b.UnlockBits(d); }
        }

        // Прямоугольники в пикселях — DPI файла не влияет; TileFlipXY не даёт тёмной каймы по краям.
        public static Bitmap Scale(Bitmap src, int w, int h)
        {
            Bitmap dst = new Bitmap(w, h, GdiPixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dst))
            using (ImageAttributes ia = new ImageAttributes())
            {
                ia.SetWrapMode(WrapMode.TileFlipXY);
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
            }
            return dst;
        }
    }
}
