/*
 * Turns finished images into output. UniquePath and BaseName build file names. Save picks JPEG,
 * BMP or PNG from the extension and uses EncodePng for PNG bytes. The clipboard methods copy
 * images or text. Renderer builds the image by copying the selected part of the full screenshot
 * and drawing the shapes over it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>Запись готовых картинок: файлы, буфер обмена.</summary>
    internal static class Exporter
    {
        /// <summary>свободное имя в папке: «имя.png», затем «имя (2).png», «имя (3).png»…</summary>
        public static string UniquePath(string folder, string name, string ext)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name + ext);
            // Counting starts at 2, so the first clash gives "name (2).png" and the next gives
            // "name (3).png".
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, name + " (" + i + ")" + ext);
            return path;
        }

        /// <summary>имя снимка по времени; подсказка (например, окно) — в конце</summary>
        public static string BaseName(string hint)
        {
            // The time uses hyphens because Windows does not allow colons in file names.
            string name = "Скриншот " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(hint) ? name : name + " " + hint.Trim();
        }

        /// <summary>формат — по расширению: .jpg/.jpeg с качеством, иначе PNG</summary>
        public static void Save(Bitmap img, string path, int jpegQuality)
        {
            // The extension is compared in lowercase, so ".JPG" is saved as JPEG. Any other
            // extension, or none, is written as PNG.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (ext == ".jpg" || ext == ".jpeg") File.WriteAllBytes(path, PhotoOps.Jpeg(img, jpegQuality));
            else if (ext == ".bmp") img.Save(path, ImageFormat.Bmp);
            else File.WriteAllBytes(path, EncodePng(img));
        }

        public static byte[] EncodePng(Bitmap img)
        {
            using (var ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Png);
                // ToArray copies the encoded bytes out before the stream is disposed.
                return ms.ToArray();
            }
        }

        public static void ToClipboard(Bitmap img)
        {
            // Буфер бывает занят другой программой — несколько попыток.
            Clipboard.SetDataObject(new Bitmap(img), true, 5, 100);
        }

        /// <summary>true — текст в буфере</summary>
        public static bool TextToClipboard(string text)
        {
            // If all five tries fail, the error is logged and the caller gets false instead of an
            // exception.
            try { Clipboard.SetDataObject(text, true, 5, 100); return true; }
            catch (Exception ex) { Log.Error("буфер обмена", ex); return false; }
        }
    }

    /// <summary>Готовый снимок: выделенная часть экрана с пометками поверх.</summary>
    internal static class Renderer
    {
        public static Bitmap Compose(Bitmap shot, Rectangle sel, IEnumerable<Shape> shapes)
        {
            var img = new Bitmap(sel.Width, sel.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(img))
            {
                g.DrawImage(shot, new Rectangle(0, 0, sel.Width, sel.Height), sel, GraphicsUnit.Pixel);
                // Пометки лежат в координатах всего снимка.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Shifting by the selection's corner moves shapes into output space. For example,
                // with a selection at (100, 50), a point at (120, 60) is drawn at (20, 10).
                g.TranslateTransform(-sel.X, -sel.Y);
                foreach (Shape s in shapes) s.Draw(g, shot);
            }
            return img;
        }
    }
}
