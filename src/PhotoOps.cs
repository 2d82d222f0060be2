/*
 * Static helpers for photo files: rendering with stored edits, saving edits over the file with a
 * hidden backup and reverting to it, JPEG export and upload encoding, setting the desktop
 * wallpaper, sending files to the recycle bin, finding exact and visually similar duplicates,
 * importing from a card, and laying out collages. Render is the shared entry point: it loads
 * through ImageIO and applies Edits, and Export, ForUpload and SetWallpaper all build on it.
 * SaveEdits and Revert agree on the backup location only through BackupPath. FindDuplicates chains
 * FileHash for byte-identical groups with DHash and Hamming on thumbnails for similar ones.
 * Collage chooses GridCells, MosaicCells or DrawPile and crops through DrawCover.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SolleTor {
    // =====================================================================
    //  Правки, вотермарка, обои, дубликаты, коллаж
    // =====================================================================
    internal static class PhotoOps {

        /// <summary>
        /// SetLastError lets SetWallpaper read the Win32 error code through
        /// Marshal.GetLastWin32Error when the call returns false.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SystemParametersInfo(int action, int param, string vparam, int winIni);

        // ----- правки -----
        public static string BackupPath(string path) =>
            Path.Combine(Path.GetDirectoryName(path), Library.OriginalsDir, Path.GetFileName(path));

        /// <summary>
        /// The backup lives in the Library.OriginalsDir subfolder beside the photo under the same
        /// file name, so a backup exists only after SaveEdits has run at least once for this path.
        /// </summary>
        public static bool HasBackup(string path) => File.Exists(BackupPath(path));

        /// <summary>
        /// When the photo has no edits, the loaded bitmap itself is returned. Otherwise Edits.Apply
        /// builds the result and the finally disposes the loaded bitmap, so in both cases the
        /// caller owns and must dispose what comes back. Export passes the default 0 for maxSide.
        /// </summary>
        public static Bitmap Render(Photo p, int maxSide = 0) {
            Bitmap b = ImageIO.Load(p.Path, maxSide);
            if (!p.HasEdits) return b;
            try { return Edits.Apply(b, Edits.Parse(p.Edits)); }
            finally { b.Dispose(); }
        }

        /// <summary>
        /// Overwrites the file at path with the edited pixels at JPEG quality 95.
        /// </summary>
        public static void SaveEdits(string path, IList<EditOp> ops) {
            string backup = BackupPath(path);
            string dir = Path.GetDirectoryName(backup);
            // The hidden attribute is set only when the folder is created here; an existing folder
            // keeps its attributes.
            if (!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir).Attributes |= FileAttributes.Hidden;
            }
            // The backup is made only once, so it always holds the first original for Revert.
            if (!File.Exists(backup)) File.Copy(path, backup);
            // Edits are applied to the current file, not to the backup: the viewer clears the
            // stored edits once they are saved, so new ones build on what is in the file. The
            // backup is passed to the saver as the source of metadata.
            using (Bitmap src = ImageIO.Load(path)) {
                // The new bitmap from Apply is saved over the original path while src is still
                // open, and both are disposed afterwards.
                using (Bitmap dst = Edits.Apply(src, ops)) {
                    ImageIO.SaveWithMetadata(dst, path, backup, 95);
                }
            }
        }

        /// <summary>
        /// Puts the first original back over the edited file and removes the backup, so a second
        /// Revert throws until SaveEdits makes a new backup.
        /// </summary>
        public static void Revert(string path) {
            string backup = BackupPath(path);
            // With no backup there is nothing to restore, and the caller receives the backup path
            // in the exception.
            if (!File.Exists(backup)) throw new FileNotFoundException("Исходного файла нет", backup);
            File.Copy(backup, path, true);
            File.Delete(backup);
            string dir = Path.GetDirectoryName(backup);
            try {
                // Errors while removing the emptied originals folder are swallowed, so a restore
                // that succeeded is not reported as failed.
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            } catch { }
        }

        // ----- экспорт -----
        public static string Export(Photo p, string folder, int maxSide, int quality, string watermark) {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            // Renders at full size with edits first, then shrinks. The watermark goes on the
            // shrunk copy, so its size follows the output dimensions.
            using (Bitmap raw = Render(p)) {
                using (Bitmap img = Resize(raw, maxSide)) {
                    if (!string.IsNullOrWhiteSpace(watermark)) Watermark(img, watermark);
                    string name = Path.GetFileNameWithoutExtension(p.Name);
                    // The output always gets a .jpg extension, whatever the source format.
                    string path = Exporter.UniquePath(folder, name, ".jpg");
                    // EXIF and other metadata are taken from the source only when it is a JPEG;
                    // other formats export without a metadata source.
                    ImageIO.SaveWithMetadata(img, path, ImageIO.IsJpeg(p.Path) ? p.Path : null, quality);
                    return path;
                }
            }
        }

        /// <summary>
        /// Only shrinks: k is capped at 1, and maxSide 0 or below keeps the size. For example,
        /// 4000x3000 with maxSide 1600 gives k = 0.4 and a 1600x1200 result. Each side is at least
        /// 1 pixel.
        /// </summary>
        public static Bitmap Resize(Bitmap src, int maxSide) {
            double k = maxSide > 0 ? Math.Min(1, (double)maxSide / Math.Max(src.Width, src.Height)) : 1;
            int w = Math.Max(1, (int)Math.Round(src.Width * k));
            int h = Math.Max(1, (int)Math.Round(src.Height * k));
            // A fresh 24-bit bitmap cleared to white, so any transparent areas come out white and
            // the result has no alpha channel.
            var dst = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            dst.SetResolution(96, 96);
            using (var g = Graphics.FromImage(dst)) {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                using (var ia = new ImageAttributes()) {
                    // The TileFlipXY wrap mode keeps the bicubic filter from sampling outside the
                    // source edges, which would otherwise blend a dark fringe into the border
                    // pixels.
                    ia.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
                }
            }
            return dst;
        }

        /// <summary>
        /// Draws the text in place on img near the bottom-right corner, with a translucent dark
        /// shadow under semi-opaque white.
        /// </summary>
        public static void Watermark(Bitmap img, string text) {
            using (Graphics g = Graphics.FromImage(img)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Font height is the shorter side divided by 28, with a floor of 12 px. For
                // 1600x1200 that is 1200/28, about 42.9 px.
                float size = Math.Max(12, Math.Min(img.Width, img.Height) / 28f);
                using (var font = new Font("Segoe UI Semibold", size, GraphicsUnit.Pixel)) {
                    SizeF sz = g.MeasureString(text, font);
                    float margin = size * 0.8f;
                    // The right margin is 0.8 of the font size and the bottom margin is 0.48 of
                    // it, measured from the text's bounding box.
                    var pt = new PointF(img.Width - sz.Width - margin, img.Height - sz.Height - margin * 0.6f);
                    // The shadow is drawn first and offset by size/14 down and right, so the white
                    // text sits on top of it.
                    using (var shade = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                        g.DrawString(text, font, shade, pt.X + size / 14, pt.Y + size / 14);
                    using (var brush = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                        g.DrawString(text, font, brush, pt);
                }
            }
        }

        /// <summary>
        /// Encodes to JPEG in memory and returns the bytes. Quality is clamped to 30..100 before it
        /// reaches the encoder.
        /// </summary>
        public static byte[] Jpeg(Bitmap img, int quality) {
            using (var ms = new MemoryStream()) {
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var prm = new EncoderParameters(1)) {
                    prm.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,
                                                        (long)Util.Clamp(quality, 30, 100));
                    // Bitmaps that are not already 24-bit are converted to a temporary copy, which
                    // the finally disposes. A 24-bit input is saved directly and left to the
                    // caller.
                    Bitmap copy = img.PixelFormat == PixelFormat.Format24bppRgb ? null : ImageIO.To24(img);
                    try   { (copy ?? img).Save(ms, codec, prm); return ms.ToArray(); }
                    finally { copy?.Dispose(); }
                }
            }
        }

        public static (byte[] data, string name) ForUpload(Photo p, int maxSide) {
            // Sends the file's original bytes and name untouched when there are no edits and
            // either no size limit is set, the photo already fits within maxSide, or it is a
            // video.
            if (!p.HasEdits && (maxSide <= 0 || Math.Max(p.W, p.H) <= maxSide || p.Video))
                return (File.ReadAllBytes(p.Path), p.Name);
            // Otherwise the photo is rendered at maxSide with edits and re-encoded at quality 90
            // under the same base name with .jpg.
            using (Bitmap b = Render(p, maxSide))
                return (Jpeg(b, 90), Path.GetFileNameWithoutExtension(p.Name) + ".jpg");
        }

        // ----- обои -----
        public static string SetWallpaper(Photo p) {
            // One fixed cache file, so each call overwrites the previous wallpaper image.
            string cache = Path.Combine(Paths.Cache, "wallpaper.jpg");
            Directory.CreateDirectory(Paths.Cache);
            // Capped at 3840 on the long side, then flattened to 24 bits before it is saved as
            // JPEG.
            using (Bitmap b = Render(p, 3840)) {
                Bitmap flat = ImageIO.To24(b);
                try   { flat.Save(cache, ImageFormat.Jpeg); }
                finally { flat.Dispose(); }
            }
            // Asks Windows to set the desktop wallpaper from the cached file. A false return
            // becomes an IOException that carries the Win32 error code.
            if (!SystemParametersInfo(20, 0, cache, 0x03))
                throw new IOException("Windows не приняла обои (код " + Marshal.GetLastWin32Error() + ")");
            // Returns the cache path, which must stay in place because Windows reads the wallpaper
            // from that file.
            return cache;
        }

        // ----- удаление -----
        public static void ToRecycleBin(string path) {
            // Moves the file to the recycle bin rather than deleting it permanently; dialogs
            // appear only on errors.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }

        // ----- дубликаты -----
        public static string FileHash(string path) {
            // SHA-1 over the whole content, returned as uppercase hex with the dashes removed. The
            // sharing flags let the file be hashed while other processes have it open for writing
            // or deleting; the buffer is 64 KB.
            using (var sha = SHA1.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        /// <summary>
        /// Difference hash: the image is squeezed to 9x8, so aspect ratio is ignored, and each of
        /// the 8 rows yields 8 bits by comparing horizontal neighbours.
        /// </summary>
        public static ulong DHash(Bitmap b) {
            using (var small = new Bitmap(9, 8, PixelFormat.Format24bppRgb)) {
                using (var g = Graphics.FromImage(small)) {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(b, new Rectangle(0, 0, 9, 8), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel);
                }
                // px.D holds the 72 pixels row by row, 9 per row, with red, green and blue in the
                // low three bytes, as the shifts below read them.
                var px = Px.From(small);
                ulong h = 0; int i = 0;
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++) {
                        int a = px.D[y * 9 + x], c = px.D[y * 9 + x + 1];
                        // Brightness is approximated as 3R + 6G + B, which avoids floating point.
                        int la = ((a >> 16 & 0xff) * 3 + (a >> 8 & 0xff) * 6 + (a & 0xff));
                        int lc = ((c >> 16 & 0xff) * 3 + (c >> 8 & 0xff) * 6 + (c & 0xff));
                        // Bit i is set when the left pixel is brighter than its right neighbour; i
                        // runs 0..63 in row order.
                        if (la > lc) h |= 1UL << i;
                        i++;
                    }
                return h;
            }
        }

        /// <summary>
        /// Counts differing bits by clearing the lowest set bit once per loop. For example, 1011
        /// XOR 0001 = 1010, which takes two passes, giving 2.
        /// </summary>
        public static int Hamming(ulong a, ulong b) {
            ulong x = a ^ b; int d = 0;
            while (x != 0) { x &= x - 1; d++; }
            return d;
        }

        /// <summary>
        /// Videos are excluded. First, files of equal byte size are hashed into exact groups; then,
        /// if similar is set, one representative per exact group plus every remaining photo is
        /// compared by DHash. Cancelling at any point returns only the exact groups found so far.
        /// </summary>
        public static List<List<Photo>> FindDuplicates(IList<Photo> photos, bool similar,
                                                       Action<double> progress, Func<bool> cancelled) {
            var items = photos.Where(p => !p.Video).ToList();
            var exact = new List<List<Photo>>();
            var inExact = new Dictionary<Photo, int>();
            // Only sizes shared by two or more files are hashed, since a file with a unique size
            // cannot have a byte-identical twin.
            foreach (var g in items.GroupBy(p => p.Size).Where(g => g.Count() > 1)) {
                var byHash = new Dictionary<string, List<Photo>>();
                foreach (Photo p in g) {
                    if (cancelled?.Invoke() == true) return exact;
                    try {
                        string h = FileHash(p.Path);
                        if (!byHash.TryGetValue(h, out var l)) byHash[h] = l = new List<Photo>();
                        l.Add(p);
                    } catch { }
                }
                foreach (var l in byHash.Values.Where(l => l.Count > 1)) {
                    // Each exact group is ordered by Taken date, then by path, so its first photo
                    // is the earliest. That photo is the one that represents the group later.
                    var group = l.OrderBy(p => p.Taken).ThenBy(p => p.Path, StringComparer.OrdinalIgnoreCase).ToList();
                    // inExact maps each photo to the index of its exact group, used below to
                    // expand merged groups.
                    foreach (Photo p in group) inExact[p] = exact.Count;
                    exact.Add(group);
                }
            }
            // The exact phase counts as 40% of the progress when the similar phase follows.
            progress?.Invoke(similar ? 0.4 : 1);
            if (!similar) return exact;

            // Keeps photos outside any exact group plus the first photo of each exact group, so
            // every exact group is thumbnailed and hashed once.
            var pool = items.Where(p => !inExact.ContainsKey(p) || exact[inExact[p]][0] == p).ToList();
            var hashes = new List<(Photo p, ulong h)>();
            for (int i = 0; i < pool.Count; i++) {
                if (cancelled?.Invoke() == true) return exact;
                if (i % 10 == 0) progress?.Invoke(0.4 + 0.55 * i / Math.Max(1, pool.Count));
                try {
                    // Photos whose thumbnail is null or fails to build are left out of the similar
                    // comparison.
                    using (Bitmap t = ThumbCache.Make(pool[i], 64)) if (t != null) hashes.Add((pool[i], DHash(t)));
                } catch { }
            }
            var res = new List<List<Photo>>();
            var used = new HashSet<int>();
            var taken = new bool[hashes.Count];
            for (int i = 0; i < hashes.Count; i++) {
                if (taken[i]) continue;
                List<Photo> group = null;
                for (int j = i + 1; j < hashes.Count; j++) {
                    // Greedy clustering around hashes[i]: each later unclaimed hash within 4
                    // differing bits joins i's group. Matching is against i only, so two members
                    // need not be within 4 bits of each other.
                    if (taken[j] || Hamming(hashes[i].h, hashes[j].h) > 4) continue;
                    Photo a = hashes[i].p, b = hashes[j].p;
                    // The aspect test applies only when both widths are known (above 0). For
                    // example, 4000x3000 and 1600x1200 both give 1.333 and pass, while 3000x4000
                    // gives 0.75 and is rejected.
                    if (a.W > 0 && b.W > 0 && Math.Abs((double)a.W / a.H - (double)b.W / b.H) > 0.03) continue;
                    group ??= new List<Photo> { a };
                    group.Add(b);
                    taken[j] = true;
                }
                if (group == null) continue;
                var all = new List<Photo>();
                foreach (Photo p in group) {
                    // A member that represents an exact group brings its whole exact group along,
                    // and that group is marked used so it is not listed again on its own.
                    if (inExact.TryGetValue(p, out int idx)) {
                        all.AddRange(exact[idx]);
                        used.Add(idx);
                    } else all.Add(p);
                }
                // Largest pixel count comes first, then the earliest, so the top entry is the
                // best-resolution copy.
                res.Add(all.OrderByDescending(p => (long)p.W * p.H).ThenBy(p => p.Taken).ToList());
            }
            // Exact groups not absorbed into a similar group go to the front. Because each is
            // inserted at index 0, they end up in reverse order: with unused groups 0 and 2, the
            // list starts with group 2, then group 0.
            for (int i = 0; i < exact.Count; i++) if (!used.Contains(i)) res.Insert(0, exact[i]);
            progress?.Invoke(1);
            return res;
        }

        // ----- импорт с карты -----
        public static List<string> FindImportable(string source, Library lib, bool videos) {
            // A file counts as already imported when the library has a photo with the same
            // lowercased name and the same byte size; a null library means nothing is skipped.
            var have = new HashSet<string>(lib?.Photos.Values.Select(p => p.Name.ToLowerInvariant() + "|" + p.Size)
                                                           ?? Enumerable.Empty<string>());
            var result = new List<string>();
            var stack = new Stack<string>();
            stack.Push(source);
            // Depth-first walk with an explicit stack; folders that cannot be listed are skipped
            // silently.
            while (stack.Count > 0) {
                string dir = stack.Pop();
                string[] files, subs;
                try { files = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
                catch { continue; }
                foreach (string s in subs) {
                    string n = Path.GetFileName(s);
                    // Skips folders whose names start with "." or "$", and the System Volume
                    // Information folder.
                    if (n.StartsWith(".") || n.StartsWith("$") ||
                        n.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                    stack.Push(s);
                }
                foreach (string f in files) {
                    if (!(ImageIO.IsPhoto(f) || (videos && ImageIO.IsVideo(f)))) continue;
                    try {
                        var fi = new FileInfo(f);
                        if (have.Contains(fi.Name.ToLowerInvariant() + "|" + fi.Length)) continue;
                        result.Add(f);
                    } catch { }
                }
            }
            // The returned list is ordered by full path, ignoring case.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Copies each file into dest, or into a yyyy-MM-dd subfolder when byDate is set, and
        /// returns the paths that were written. A failure on one file is logged and the loop
        /// continues.
        /// </summary>
        public static List<string> Import(IList<string> files, string dest, bool byDate,
                                          Action<int> progress, Func<bool> cancelled) {
            var done = new List<string>();
            for (int i = 0; i < files.Count; i++) {
                if (cancelled?.Invoke() == true) break;
                string src = files[i];
                try {
                    string folder = dest;
                    if (byDate) {
                        // The file's last-write time is the fallback date; photos override it with
                        // their Taken value when ReadInfo provides one.
                        DateTime dt = File.GetLastWriteTime(src);
                        if (ImageIO.IsPhoto(src))
                            try {
                                PhotoInfo info = ImageIO.ReadInfo(src);
                                if (info.Taken.HasValue) dt = info.Taken.Value;
                            } catch { }
                        folder = Path.Combine(dest, dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    }
                    Directory.CreateDirectory(folder);
                    string to = Exporter.UniquePath(folder, Path.GetFileNameWithoutExtension(src), Path.GetExtension(src));
                    File.Copy(src, to);
                    // The copy keeps the source's last-write time.
                    File.SetLastWriteTime(to, File.GetLastWriteTime(src));
                    done.Add(to);
                } catch (Exception ex) {
                    Log.Error("импорт " + src, ex);
                }
                // Progress reports the number of files processed so far, counting failed ones as
                // well.
                progress?.Invoke(i + 1);
            }
            return done;
        }

        // ----- коллаж -----
        public enum CollageKind { Grid, Mosaic, Pile }

        /// <summary>
        /// Returns a width x height 24-bit canvas filled with the background colour. An empty list
        /// returns just that canvas.
        /// </summary>
        public static Bitmap Collage(IList<Bitmap> imgs, CollageKind kind, int width, int height,
                                     int spacing, Color background, int seed) {
            var result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            result.SetResolution(96, 96);
            using (var g = Graphics.FromImage(result)) {
                g.Clear(background);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (imgs.Count == 0) return result;
                switch (kind) {
                case CollageKind.Grid:
                    // Zip pairs each image with the cell at the same index, and GridCells returns
                    // exactly one cell per image.
                    foreach (var (img, r) in imgs.Zip(GridCells(imgs.Count, width, height, spacing), (a, b) => (a, b)))
                        DrawCover(g, img, r);
                    break;
                case CollageKind.Mosaic:
                    foreach (var (img, r) in imgs.Zip(
                        MosaicCells(imgs.Select(i => (double)i.Width / i.Height).ToList(), width, height, spacing),
                        (a, b) => (a, b)))
                        DrawCover(g, img, r);
                    break;
                case CollageKind.Pile:
                    // The seed drives the random placement, so the same seed and inputs repeat the
                    // same pile.
                    DrawPile(g, imgs, width, height, seed);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Tries every column count from 1 to n and scores the resulting cell shape:
        /// |log(cellW/cellH)| is 0 for square cells, and each empty slot adds 0.15. For n = 5 on
        /// 1000x1000 with no spacing, 2 and 3 columns both score about 0.555; the strict &lt; keeps
        /// 2.
        /// </summary>
        public static List<Rectangle> GridCells(int n, int width, int height, int spacing) {
            int cols = 1; double best = double.MaxValue;
            for (int c = 1; c <= n; c++) {
                int rw = (n + c - 1) / c;
                double cellW = (double)(width - spacing * (c + 1)) / c;
                double cellH = (double)(height - spacing * (rw + 1)) / rw;
                // Layouts where spacing leaves no room are skipped. If none fit, cols stays 1.
                if (cellW <= 0 || cellH <= 0) continue;
                double score = Math.Abs(Math.Log(cellW / cellH)) + (rw * c - n) * 0.15;
                if (score < best) { best = score; cols = c; }
            }
            int rows = (n + cols - 1) / cols;
            var list = new List<Rectangle>();
            double cw = (double)(width - spacing * (cols + 1)) / cols;
            double ch = (double)(height - spacing * (rows + 1)) / rows;
            for (int i = 0; i < n; i++) {
                int row = i / cols, col = i % cols;
                int inRow = Math.Min(cols, n - row * cols);
                // Centres a short last row by shifting it half the width of its missing cells.
                // With 2 columns and 5 images, the last image moves 250 px right.
                double extra = (cols - inRow) * (cw + spacing) / 2.0;
                int x = (int)Math.Round(spacing + extra + col * (cw + spacing));
                int y = (int)Math.Round(spacing + row * (ch + spacing));
                // Cell sizes are truncated, so a few pixels may be left unused at the right and
                // bottom edges.
                list.Add(new Rectangle(x, y, (int)cw, (int)ch));
            }
            return list;
        }

        // ----- мозаика -----
        public static List<Rectangle> MosaicCells(IList<double> aspects, int width, int height, int spacing) {
            int n = aspects.Count;
            double total = aspects.Sum();
            // Estimates the row count as sqrt(total aspect x height / width), at least 1 and at
            // most n. Six 1.5-aspect images on 1200x800 give sqrt(6), about 2.45, so 2 rows.
            int rows = Math.Max(1, (int)Math.Round(Math.Sqrt(total * height / width)));
            rows = Math.Min(rows, n);

            var groups = new List<List<int>>();
            int k = 0;
            for (int r = 0; r < rows && k < n; r++) {
                int left = rows - r;
                var grp = new List<int>();
                // The last row takes every image that is left.
                if (left == 1) { for (; k < n; k++) grp.Add(k); groups.Add(grp); break; }
                double target = 0;
                for (int i = k; i < n; i++) target += aspects[i];
                target /= left;
                double acc = 0;
                // Images are added while that brings the row's sum closer to this row's share of
                // the remaining total, with at least one image per row and enough left over for
                // the rows after it. In the example, the target is 4.5, so the first row takes
                // three images (sum 4.5).
                while (k < n && n - k > left - 1) {
                    double next = acc + aspects[k];
                    if (grp.Count > 0 && Math.Abs(next - target) > Math.Abs(acc - target)) break;
                    grp.Add(k++); acc = next;
                }
                groups.Add(grp);
            }
            // This is each row's height if it spanned the full usable width. Dividing the
            // available height by their sum gives the scale factor rowHeight; in the example both
            // rows come out 400 px high with 400 px cells.
            var rowAspects = groups.Select(r => (width - spacing * (r.Count + 1)) /
                                                r.Sum(i => aspects[i])).ToList();
            double rowHeight = (height - spacing * (groups.Count + 1)) / rowAspects.Sum();
            var cells = new Rectangle[n];
            double y = spacing;
            for (int r = 0; r < groups.Count; r++) {
                double rh = rowAspects[r] * rowHeight;
                double x = spacing;
                double usable = width - spacing * (groups[r].Count + 1);
                double sum = groups[r].Sum(i => aspects[i]);
                foreach (int i in groups[r]) {
                    double w = usable * aspects[i] / sum;
                    cells[i] = new Rectangle((int)Math.Round(x), (int)Math.Round(y),
                                             (int)Math.Round(w), (int)Math.Round(rh));
                    x += w + spacing;
                }
                y += rh + spacing;
            }
            return cells.ToList();
        }

        /// <summary>
        /// Cover fit: the scale is the larger of the two ratios, so the image fills the cell, and a
        /// centred source region is cropped. A 400x300 image in a 200x200 cell gives k of about
        /// 0.667 and a 300x300 source starting at x = 50.
        /// </summary>
        static void DrawCover(Graphics g, Bitmap img, Rectangle r) {
            if (r.Width <= 0 || r.Height <= 0) return;
            double k = Math.Max((double)r.Width / img.Width, (double)r.Height / img.Height);
            double sw = r.Width / k, sh = r.Height / k;
            var src = new RectangleF((float)((img.Width - sw) / 2), (float)((img.Height - sh) / 2),
                                     (float)sw, (float)sh);
            g.DrawImage(img, r, src, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Scatters polaroid-style prints: each print's longer side is baseSize, it gets a white
        /// border and a soft shadow, and it is placed near a grid position with random jitter and
        /// tilt. Later images are drawn on top of earlier ones.
        /// </summary>
        static void DrawPile(Graphics g, IList<Bitmap> imgs, int width, int height, int seed) {
            var rnd = new Random(seed);
            int n = imgs.Count;
            // baseSize is the square root of the area per image, shrunk to 0.72 for three or fewer
            // images and enlarged to 1.05 otherwise so the prints overlap. It never exceeds 75% of
            // the shorter side.
            double baseSize = Math.Sqrt((double)width * height / Math.Max(1, n)) * (n <= 3 ? 0.72 : 1.05);
            baseSize = Math.Min(baseSize, Math.Min(width, height) * 0.75);
            int gridCols = Math.Max(1, (int)Math.Round(Math.Sqrt((double)n * width / height)));
            int gridRows = (n + gridCols - 1) / gridCols;
            for (int i = 0; i < n; i++) {
                Bitmap img = imgs[i];
                double k = baseSize / Math.Max(img.Width, img.Height);
                float w = (float)(img.Width * k), h = (float)(img.Height * k);
                float border = (float)Math.Max(4, baseSize * 0.035);
                int col = i % gridCols, row = i / gridCols;
                // The centre is moved by up to a quarter of a grid cell in each direction, and the
                // tilt ranges from -12 to +12 degrees.
                float cx = (float)((col + 0.5) * width / gridCols + (rnd.NextDouble() - 0.5) * width / gridCols * 0.5);
                float cy = (float)((row + 0.5) * height / gridRows + (rnd.NextDouble() - 0.5) * height / gridRows * 0.5);
                float angle = (float)((rnd.NextDouble() - 0.5) * 24);
                // The graphics state is saved and restored around each print, so translations and
                // rotations do not build up from one image to the next.
                var state = g.Save();
                g.TranslateTransform(cx, cy);
                g.RotateTransform(angle);
                var photoRect = new RectangleF(-w / 2 - border, -h / 2 - border, w + 2 * border, h + 2 * border);
                // Six translucent offset copies stack into a shadow that darkens toward the print.
                for (int d = 6; d >= 1; d--)
                    using (var shadow = new SolidBrush(Color.FromArgb(10, 0, 0, 0)))
                        g.FillRectangle(shadow, photoRect.X + d * 1.5f, photoRect.Y + d * 2f,
                                        photoRect.Width, photoRect.Height);
                g.FillRectangle(Brushes.White, photoRect);
                g.DrawImage(img, new RectangleF(-w / 2, -h / 2, w, h));
                g.Restore(state);
            }
        }
    }
}
