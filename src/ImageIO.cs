/*
 * Sorts files into photos and videos by extension, decodes photos with WPF decoders into upright
 * GDI+ bitmaps, reads EXIF fields into PhotoInfo, and saves bitmaps with EXIF carried over.
 * Loading and reading share Open, which lets other processes keep using the file. Both take
 * orientation from OrientationOf: Load turns the pixels with it, and ReadInfo swaps the reported
 * size to match. Metadata lookups go through Query and Tag, which try each tag under two root
 * paths and swallow lookup errors. Saving writes a temp file beside the target and then replaces
 * or renames it. CopyExif adds the source's tags only to JPEG output and resets orientation.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace SolleTor
{
    internal static class ImageIO
    {
        /// <summary>
        /// Lower-case extensions with the dot. IsPhoto and IsVideo lower-case the input before the
        /// lookup, so "IMG.JPG" matches.
        /// </summary>
        public static readonly string[] PhotoExt =
        {
            ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif"
        };

        public static readonly string[] VideoExt =
        {
            ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".3gp", ".webm", ".mpg", ".mpeg", ".mts"
        };

        public static bool IsPhoto(string path)
        {
            return Array.IndexOf(PhotoExt, Path.GetExtension(path).ToLowerInvariant()) >= 0;
        }

        public static bool IsVideo(string path)
        {
            return Array.IndexOf(VideoExt, Path.GetExtension(path).ToLowerInvariant()) >= 0;
        }

        public static bool IsJpeg(string path)
        {
            string x = Path.GetExtension(path).ToLowerInvariant();
            return x == ".jpg" || x == ".jpeg" || x == ".jpe" || x == ".jfif";
        }

        // ---- loading ---------------------------------------------------------

        private static FileStream Open(string path)
        {
            // Read-only access with ReadWrite and Delete sharing, so other programs can keep the
            // file open, rewrite it or delete it while it is read; 64 KB buffer.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
        }

        /// <summary>
        /// Decode a picture with its EXIF orientation applied.
        /// maxSide > 0 decodes the image already shrunken to that long side.
        /// </summary>
        public static Bitmap Load(string path, int maxSide = 0)
        {
            using (FileStream fs = Open(path))
            {
                // DelayCreation with no cache reads headers and metadata without decoding pixels,
                // so size and orientation are known before choosing how to decode.
                BitmapFrame frame = BitmapDecoder.Create(fs,
                    BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None).Frames[0];
                int orientation = OrientationOf(frame.Metadata as BitmapMetadata);

                int pw = frame.PixelWidth, ph = frame.PixelHeight;
                BitmapSource src = frame;
                // Frame sizes are taken before orientation, but the long side is the same either
                // way. Example: 4000×3000 with maxSide 1000 sets DecodePixelWidth to 1000, and the
                // decoder keeps the aspect ratio to give 1000×750. A picture already within
                // maxSide uses the full frame.
                if (maxSide > 0 && Math.Max(pw, ph) > maxSide)
                {
                    // Reading the metadata moved the stream, so it is rewound for the second
                    // decoder.
                    fs.Position = 0;
                    BitmapImage thumb = new BitmapImage();
                    thumb.BeginInit();
                    thumb.StreamSource = fs;
                    // OnLoad decodes everything during EndInit, which is needed because the stream
                    // closes when the using block ends. Freeze makes the result read-only.
                    thumb.CacheOption = BitmapCacheOption.OnLoad;
                    thumb.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    if (pw >= ph) thumb.DecodePixelWidth = maxSide;
                    else thumb.DecodePixelHeight = maxSide;
                    thumb.EndInit();
                    thumb.Freeze();
                    src = thumb;
                }

                Bitmap bmp = ToGdi(src);
                // Orientation is applied last, on the GDI+ bitmap, so the returned pixels are
                // already upright.
                ApplyOrientation(bmp, orientation);
                return bmp;
            }
        }

        public static Bitmap ToGdi(BitmapSource src)
        {
            // Any decoded format is converted to Bgra32, whose byte order matches Format32bppArgb
            // in memory, so pixels can be copied straight into the locked bits.
            FormatConvertedBitmap conv = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = conv.PixelWidth, h = conv.PixelHeight;
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Int32Rect.Empty copies the whole image. The buffer size is stride × height of
                // the locked GDI+ data, and the source is written with that same stride.
                conv.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Stride * h, data.Stride);
            }
            finally
            {
                // Unlocking in finally keeps the bitmap usable even if the copy throws.
                bmp.UnlockBits(data);
            }
            return bmp;
        }

        public static void ApplyOrientation(Bitmap b, int o)
        {
            // Values 2-8 rotate and/or mirror b in place; 1, missing and unknown values leave it
            // as it is. Cases 5-8 include a quarter turn and swap width and height.
            switch (o)
            {
                case 2: b.RotateFlip(RotateFlipType.RotateNoneFlipX); break;
                case 3: b.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                case 4: b.RotateFlip(RotateFlipType.Rotate180FlipX); break;
                case 5: b.RotateFlip(RotateFlipType.Rotate90FlipX); break;
                case 6: b.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                case 7: b.RotateFlip(RotateFlipType.Rotate270FlipX); break;
                case 8: b.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
            }
        }

        // ---- metadata --------------------------------------------------------

        private static object Query(BitmapMetadata md, params string[] queries)
        {
            // Each query string is tried in order and the first one present wins. An exception
            // from a query is swallowed so the next form is still tried; null means none matched.
            if (md == null) return null;
            foreach (string q in queries)
            {
                try
                {
                    if (md.ContainsQuery(q)) return md.GetQuery(q);
                }
                catch
                {
                }
            }
            return null;
        }

        private static string[] Tag(string ifdPath)
        {
            // Each tag is looked up under two roots, the app1 path first and the bare ifd path
            // second, so one call covers both metadata layouts.
            return new string[] { "/app1/ifd" + ifdPath, "/ifd" + ifdPath };
        }

        private static int OrientationOf(BitmapMetadata md)
        {
            object v = Query(md, Tag("/{ushort=274}"));
            // Missing or non-numeric values count as 1, the value ApplyOrientation leaves
            // untouched.
            try { return v == null ? 1 : Convert.ToInt32(v); }
            catch { return 1; }
        }

        private static double Rational(object v)
        {
            // A ulong holds an unsigned rational with the numerator in the low 32 bits and the
            // denominator in the high 32 bits: (2 << 32) | 1 gives 1/2 = 0.5. A zero denominator
            // yields NaN.
            if (v is ulong)
            {
                ulong u = (ulong)v;
                double den = u >> 32;
                return den == 0 ? double.NaN : (u & 0xFFFFFFFFUL) / den;
            }
            if (v is long)
            {
                long u = (long)v;
                // Signed variant: each half is read as a 32-bit int, so a negative numerator or
                // denominator keeps its sign.
                double den = (int)(u >> 32);
                return den == 0 ? double.NaN : (int)(u & 0xFFFFFFFFL) / den;
            }
            // Other types go through Convert. Null converts to 0, which callers drop with their >
            // 0 checks, and values that cannot be converted give NaN.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return double.NaN; }
        }

        private static double Gps(object v, object reference)
        {
            ulong[] a = v as ulong[];
            if (a == null || a.Length < 3) return double.NaN;
            // Degrees, minutes and seconds: 55, 45 and 36 give 55 + 0.75 + 0.01 = 55.76. A NaN in
            // any part makes the sum NaN, which is returned as it is.
            double d = Rational(a[0]) + Rational(a[1]) / 60.0 + Rational(a[2]) / 3600.0;
            if (double.IsNaN(d)) return double.NaN;
            // A reference of S or W, in any case and with surrounding spaces, makes the value
            // negative; any other or missing reference keeps it positive.
            string r = (reference as string ?? "").Trim().ToUpperInvariant();
            if (r == "S" || r == "W") d = -d;
            return d;
        }

        /// <summary>
        /// Tried in this order by TryParseExact.
        /// </summary>
        private static readonly string[] DateFormats =
        {
            "yyyy:MM:dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy:MM:dd HH:mm", "yyyy:MM:dd"
        };

        public static PhotoInfo ReadInfo(string path)
        {
            PhotoInfo info = new PhotoInfo();
            using (FileStream fs = Open(path))
            {
                BitmapFrame frame = BitmapDecoder.Create(fs,
                    BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None).Frames[0];
                BitmapMetadata md = null;
                // Reading metadata can throw. The failure leaves md null, and the result then
                // holds only the size and an orientation of 1.
                try { md = frame.Metadata as BitmapMetadata; }
                catch
                {
                }

                info.Orientation = OrientationOf(md);
                // Orientations 5-8 include a quarter turn, so W and H are swapped to give the size
                // of the upright picture that Load returns.
                bool turned = info.Orientation >= 5 && info.Orientation <= 8;
                info.W = turned ? frame.PixelHeight : frame.PixelWidth;
                info.H = turned ? frame.PixelWidth : frame.PixelHeight;
                if (md == null) return info;

                // Three date tags are tried in a fixed order, and the first one present is used.
                object raw = Query(md, Tag("/exif/{ushort=36867}")) ?? Query(md, Tag("/exif/{ushort=36868}")) ?? Query(md, Tag("/{ushort=306}"));
                string dt = raw as string;
                if (dt != null)
                {
                    DateTime t;
                    // Trailing NUL padding is stripped before parsing. A date in 1970 or earlier,
                    // or one that fits none of DateFormats, leaves Taken unset.
                    if (DateTime.TryParseExact(dt.Trim().TrimEnd('\0'), DateFormats,
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out t) && t.Year > 1970)
                        info.Taken = t;
                }

                string make = (Query(md, Tag("/{ushort=271}")) as string ?? "").Trim().TrimEnd('\0');
                string model = (Query(md, Tag("/{ushort=272}")) as string ?? "").Trim().TrimEnd('\0');
                // Avoids repeating the maker when the model already starts with it: make "Xy" and
                // model "Xy 100" give "Xy 100", while "Xy" and "Z5" give "Xy Z5". An empty make
                // gives the model alone.
                info.Camera = model.StartsWith(make, StringComparison.OrdinalIgnoreCase) || make.Length == 0
                    ? model : (make + " " + model).Trim();

                info.Lat = Gps(Query(md, Tag("/gps/{ushort=2}")), Query(md, Tag("/gps/{ushort=1}")));
                info.Lon = Gps(Query(md, Tag("/gps/{ushort=4}")), Query(md, Tag("/gps/{ushort=3}")));

                double exp = Rational(Query(md, Tag("/exif/{ushort=33434}")));
                // Times of one second or more are shown in seconds with one decimal, e.g. "2.5 с".
                // Shorter ones are shown as a rounded reciprocal, so 0.004 becomes "1/250 с". NaN
                // and zero fail the check and leave Exposure unset.
                if (exp > 0)
                    info.Exposure = exp >= 1
                        ? exp.ToString("0.#", CultureInfo.InvariantCulture) + " с"
                        : "1/" + Math.Round(1 / exp) + " с";

                double f = Rational(Query(md, Tag("/exif/{ushort=33437}")));
                if (f > 0) info.Aperture = "f/" + f.ToString("0.#", CultureInfo.InvariantCulture);

                object iso = Query(md, Tag("/exif/{ushort=34855}"));
                if (iso != null)
                {
                    try
                    {
                        // The value may arrive as an array, in which case its first entry is used;
                        // a conversion error leaves Iso unset.
                        int isoSpeed = iso is ushort[] ? ((ushort[])iso)[0] : Convert.ToInt32(iso);
                        if (isoSpeed > 0) info.Iso = "ISO " + isoSpeed;
                    }
                    catch
                    {
                    }
                }

                double fl = Rational(Query(md, Tag("/exif/{ushort=37386}")));
                if (fl > 0) info.Focal = fl.ToString("0.#", CultureInfo.InvariantCulture) + " мм";
            }

            return info;
        }

        // ---- saving ----------------------------------------------------------

        /// Save and carry the EXIF metadata of `metadataSource` over to the new picture.
        public static void SaveWithMetadata(Bitmap img, string path, string metadataSource, int jpegQuality = 95)
        {
            // Writing to a side file first means that an encode that throws leaves any existing
            // file at path as it was.
            string tmpPath = path + ".solletor-tmp";

            if (IsJpeg(path))
            {
                // The JPEG encoder gets a 24-bit copy: a 24-bit image is cloned, and anything else
                // is flattened onto white by To24. The property items added by CopyExif therefore
                // land on the copy, not on the caller's img, and the using block disposes the
                // copy.
                using (Bitmap target = img.PixelFormat == PixelFormat.Format24bppRgb ? (Bitmap)img.Clone() : To24(img))
                {
                    CopyExif(metadataSource, target);
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (EncoderParameters ep = new EncoderParameters(1))
                    {
                        // Quality is clamped to 30-100: 0 becomes 30 and 120 becomes 100.
                        ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)Util.Clamp(jpegQuality, 30, 100));
                        target.Save(tmpPath, jpeg, ep);
                    }
                }
            }
            else
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Only .bmp, .gif, .tif and .tiff get their own format; every other extension,
                // e.g. .png or .webp, is written as PNG data. No metadata is copied on this
                // branch.
                ImageFormat fmt = ext == ".bmp" ? ImageFormat.Bmp
                    : (ext == ".gif" ? ImageFormat.Gif : (ext == ".tif" || ext == ".tiff" ? ImageFormat.Tiff : ImageFormat.Png));
                img.Save(tmpPath, fmt);
            }

            // File.Replace moves the temp file into place over an existing target; a new target is
            // simply renamed from the temp file.
            if (File.Exists(path))
                File.Replace(tmpPath, path, null); // keeps the original creation time
            else
                File.Move(tmpPath, path);
        }

        public static Bitmap To24(Bitmap src, System.Drawing.Color? background = null)
        {
            Bitmap dst = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
            // Fixed at 96 dpi, and the source rectangle is given in pixels, so DrawImage copies
            // pixel for pixel instead of rescaling by the source's resolution.
            dst.SetResolution(96f, 96f);
            using (Graphics g = Graphics.FromImage(dst))
            {
                // Transparent and semi-transparent pixels are blended over this background, white
                // by default, because 24-bit output has no alpha.
                g.Clear(background ?? System.Drawing.Color.White);
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel);
            }

            return dst;
        }

        private static void CopyExif(string source, Bitmap target)
        {
            // A null or absent source means the new file simply gets no copied metadata.
            if (source == null || !File.Exists(source)) return;
            try
            {
                // Both flags are false: no embedded colour management and no validation of the
                // image data, because only the property items are read.
                using (FileStream fs = Open(source))
                using (Image src = Image.FromStream(fs, false, false))
                    foreach (PropertyItem pi in src.PropertyItems)
                    {
                        // thumbnail and canvas-size tags describe the source picture and would lie on a cropped one
                        if (pi.Id == 0x501B || pi.Id == 0x5013 || pi.Id == 0x5014 // thumbnail data / width / height
                            || pi.Id == 0x0201 || pi.Id == 0x0202                 // JPEG thumbnail offset / length
                            || pi.Id == 0xA002 || pi.Id == 0xA003)                // canvas W / H
                            continue;
                        if (pi.Id == 0x0112)
                        {
                            // Load returns pixels already turned upright, so orientation is reset
                            // to 1 to keep viewers from turning them a second time.
                            pi.Value = new byte[] { 1, 0 }; // orientation: normal
                            pi.Len = 2;
                        }

                        try
                        {
                            // A single rejected item is skipped so the rest are still copied.
                            target.SetPropertyItem(pi);
                        }
                        catch
                        {
                        }
                    }
            }
            catch (Exception ex)
            {
                // Failure to read the source is logged, and the save goes on without metadata.
                Log.Error("EXIF " + source, ex);
            }
        }
    }
}
