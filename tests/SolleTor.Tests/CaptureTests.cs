/*
 * Tests that drive TrayApp on the real desktop. One checks a fullscreen capture against a red
 * borderless window shown on screen; the other checks that the settings dialog saves on Enter and
 * discards on Escape, judged by Paths.SettingsFile. Private members are reached by reflection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SolleTor.Tests
{
    public class CaptureTests
    {
        [Fact]
        public void FullscreenCommandSavesTheRealScreen()
        {
            string shots = TestHome.NewDir("shots");
            var st = Settings.Load(Paths.SettingsFile);
            st.SaveFolder = shots;
            st.Save(Paths.SettingsFile);
            // Пока идёт цикл сообщений этого потока, на экране стоит красное окно.
            var red = new Form { BackColor = Color.Red, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(40, 60, 200, 150), ShowInTaskbar = false };
            red.Show();
            var app = new TrayApp("tray");
            // The condition is always false, so this simply runs the message loop for 1500 ms,
            // giving the red window and the tray app time to appear.
            TestHome.Pump(() => false, 1500);
            typeof(TrayApp).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { "fullscreen" });
            TestHome.Pump(() => Directory.GetFiles(shots).Length > 0, 15000);
            red.Close();
            app.Exit();
            string png = Directory.GetFiles(shots).Single();
            Assert.EndsWith(".png", png);
            using (var b = new Bitmap(png))
            {
                Assert.Equal(SystemInformation.VirtualScreen.Size, b.Size);
                // (140, 135) lies inside the red window, which spans x 40–240 and y 60–210, while
                // (300, 300) lies outside it. Both checks rely on image coordinates matching
                // screen coordinates.
                Assert.Equal(Color.Red.ToArgb(), b.GetPixel(140, 135).ToArgb());
                Assert.NotEqual(Color.Red.ToArgb(), b.GetPixel(300, 300).ToArgb());
            }
        }

        [Fact]
        public void SettingsEscClosesWithoutSavingEnterSaves()
        {
            var app = new TrayApp("tray");
            var key = typeof(SettingsForm).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<Keys, Settings> press = k =>
            {
                app.ShowSettings(null);
                var f = Application.OpenForms.OfType<SettingsForm>().Single();
                var jpg = (RadioButton)typeof(SettingsForm).GetField("rbJpg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                // Toggling the JPG choice leaves the form with an unsaved change whatever the
                // current format is.
                jpg.Checked = !jpg.Checked;
                key.Invoke(f, new object[] { k });
                TestHome.Pump(() => f.IsDisposed, 3000);
                Assert.True(f.IsDisposed);
                return Settings.Load(Paths.SettingsFile);
            };
            byte[] before = File.ReadAllBytes(Paths.SettingsFile);
            press(Keys.Escape);
            // Escape must leave the settings file byte-for-byte unchanged.
            Assert.Equal(before, File.ReadAllBytes(Paths.SettingsFile));
            // After Enter the format read back from the file must differ from app.Settings.Format.
            Assert.NotEqual(app.Settings.Format, press(Keys.Enter).Format);
            app.Exit();
            // The original file is written back so later tests see the same settings.
            File.WriteAllBytes(Paths.SettingsFile, before);
        }
    }
}
