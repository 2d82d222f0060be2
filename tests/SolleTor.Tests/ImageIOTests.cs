/*
 * Builds JPEGs in a temporary folder and tags them with exiftool. It then checks three things:
 * ReadInfo reports the upright size, date, camera, signed GPS and formatted shot settings; Load
 * shrinks and rotates the picture; and a file that is not an image throws. xUnit makes a new
 * instance for each test, so each test gets its own folder, and Dispose removes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace SolleTor.Tests
{
    public class ImageIOTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix keeps runs from sharing a folder; format "N" gives 32 hex digits without
        /// dashes.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "solletor-imageio-" + Guid.NewGuid().ToString("N"));

        public ImageIOTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        // JPEG 400x300 как лежит в файле: верхняя половина белая, нижняя чёрная; EXIF пишет exiftool
        // (Debian: libimage-exiftool-perl).
        private string Jpeg(string name, string exif)
        {
            string p = Path.Combine(dir, name);
            using (Bitmap b = new Bitmap(400, 300))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.Black);
                    g.FillRectangle(Brushes.White, 0, 0, 400, 150);
                }
                b.Save(p, ImageFormat.Jpeg);
            }
            // The path is quoted, but exif is passed as it is, so callers quote any tag value that
            // holds spaces. -overwrite_original leaves no backup copy beside the file.
            var psi = new ProcessStartInfo("exiftool", "-q -overwrite_original " + exif + " \"" + p + "\"") { UseShellExecute = false };
            using (Process pr = Process.Start(psi))
            {
                pr.WaitForExit();
                // A failed tag write stops the test here instead of showing up as a confusing
                // mismatch later.
                Assert.Equal(0, pr.ExitCode);
            }
            return p;
        }

        [Fact]
        public void ReadInfoGivesTurnedSizeDateCameraShotAndSignedGps()
        {
            string p = Jpeg("a.jpg", "-Orientation#=6 \"-DateTimeOriginal=2021:07:15 14:30:00\" -Make=Canon \"-Model=Canon EOS 80D\""
                + " -GPSLatitude=33.5 -GPSLatitudeRef=S -GPSLongitude=70.25 -GPSLongitudeRef=W"
                + " -ExposureTime=1/250 -FNumber=5.6 -ISO=400 -FocalLength=35");
            PhotoInfo i = ImageIO.ReadInfo(p);
            Assert.Equal(6, i.Orientation);
            // Orientation 6 turns the stored 400x300 picture a quarter turn, so the reported size
            // swaps to 300 wide and 400 high.
            Assert.Equal(300, i.W);
            Assert.Equal(400, i.H);
            Assert.Equal(new DateTime(2021, 7, 15, 14, 30, 0), i.Taken);
            Assert.Equal("Canon EOS 80D", i.Camera);
            // The S and W refs make both coordinates negative; the third argument compares to 6
            // decimal places.
            Assert.Equal(-33.5, i.Lat, 6);
            Assert.Equal(-70.25, i.Lon, 6);
            Assert.Equal("1/250 с", i.Exposure);
            Assert.Equal("f/5.6", i.Aperture);
            Assert.Equal("ISO 400", i.Iso);
            Assert.Equal("35 мм", i.Focal);
        }

        [Fact]
        public void LoadShrinksKeepingAspectAndTurnsUpright()
        {
            string p = Jpeg("b.jpg", "-Orientation#=6");
            using (Bitmap b = ImageIO.Load(p, 100))
            {
                // The upright size is 300x400, and its long side of 400 shrinks to 100, a factor
                // of 0.25, which gives 75x100.
                Assert.Equal(75, b.Width);
                Assert.Equal(100, b.Height);
                // Поворот на 90° по часовой: верх файла (белый) уходит вправо.
                Assert.True(b.GetPixel(70, 50).R > 200);
                Assert.True(b.GetPixel(4, 50).R < 50);
            }
        }

        [Fact]
        public void ReadInfoThrowsOnFileThatIsNoPicture()
        {
            string p = Path.Combine(dir, "x.jpg");
            File.WriteAllText(p, "not a picture");
            // ThrowsAny passes for any exception type, derived ones included.
            Assert.ThrowsAny<Exception>(() => ImageIO.ReadInfo(p));
        }
    }
}
