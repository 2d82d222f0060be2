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
            Exception error = null;
            var t = new Thread(() =>
            {
                try
                {
                    var red = new Form { BackColor = Color.Red, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(40, 60, 200, 150), ShowInTaskbar = false };
                    red.Show();
                    var app = new TrayApp("tray");
                    var sw = Stopwatch.StartNew();
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    bool asked = false;
                    timer.Tick += (_, _) =>
                    {
                        if (!asked && sw.ElapsedMilliseconds > 1500)
                        {
                            asked = true;
                            typeof(TrayApp).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { "fullscreen" });
                        }
                        if (Directory.GetFiles(shots).Length > 0 || sw.ElapsedMilliseconds > 20000) { timer.Stop(); red.Close(); app.Exit(); }
                    };
                    timer.Start();
                    Application.Run(app);
                }
                catch (Exception ex) { error = ex; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(40000));
            Assert.Null(error);
            string png = Directory.GetFiles(shots).Single();
            Assert.EndsWith(".png", png);
            using (var b = new Bitmap(png))
            {
                Assert.Equal(SystemInformation.VirtualScreen.Size, b.Size);
                Assert.Equal(Color.Red.ToArgb(), b.GetPixel(140, 135).ToArgb());
                Assert.NotEqual(Color.Red.ToArgb(), b.GetPixel(300, 300).ToArgb());
            }
        }
    }
}
