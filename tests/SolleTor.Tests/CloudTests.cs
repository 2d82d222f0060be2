/*
 * Tests of CloudClient against a CloudServer that CloudFixture starts on a free loopback port with
 * an empty temporary data folder. Through IClassFixture, xUnit shares one fixture and server
 * across all tests in the class and disposes it at the end. Client() signs in afresh for each
 * test. The tests cover upload with share links, name conflicts, rejected tokens and passwords, an
 * unreachable server, folder share pages, the settings Disconnect button, and the path and URL
 * helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using SolleTor.CloudStandIn;
using Xunit;

namespace SolleTor.Tests
{
    // Облачная стойка (stubs/cloud) на свободном порту 127.0.0.1 и пустой папке данных.
    public sealed class CloudFixture : IDisposable
    {
        public readonly string Url;
        /// <summary>
        /// The GUID in "N" form (32 hex digits, no dashes) gives each fixture its own data folder.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "solletor-cloud-" + Guid.NewGuid().ToString("N"));
        private readonly CloudServer server;

        public CloudFixture()
        {
            // Port 0 makes the system pick a free port. The probe is stopped at once so that the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new CloudServer(port, "ivan", "secret", data);
            server.Start();
            Url = server.BaseUrl;
        }

        public void Dispose()
        {
            server.Dispose();
            // Errors while deleting the data folder are ignored so that Dispose never throws.
            try { Directory.Delete(data, true); } catch { }
        }
    }

    public class CloudTests : IClassFixture<CloudFixture>
    {
        private readonly string url;

        public CloudTests(CloudFixture f)
        {
            url = f.Url;
        }

        private CloudClient Client()
        {
            return new CloudClient(url, CloudClient.SignIn(url, "ivan", "secret").token);
        }

        private static byte[] Bytes(int n, int seed)
        {
            var b = new byte[n];
            // A fixed seed yields the same bytes on every call, so Bytes(10, 3) at the later check
            // equals what was uploaded earlier.
            new Random(seed).NextBytes(b);
            return b;
        }

        [Fact]
        public void UploadAndShare_GivesLinksToTheSameBytes()
        {
            byte[] png = Bytes(200000, 1);
            double last = -1;
            // The callback records each progress value; the last one reported must be exactly 1.0.
            var r = Client().UploadAndShare("/Скриншоты", "снимок.png", png, p => last = p);
            // Item3 is the cloud path, Item1 a link to the raw bytes and Item2 a page containing
            // an img tag.
            Assert.Equal("/Скриншоты/снимок.png", r.Item3);
            Assert.Equal(1.0, last);
            using (var wc = new WebClient())
            {
                Assert.Equal(png, wc.DownloadData(r.Item1));
                Assert.Contains("<img", Encoding.UTF8.GetString(wc.DownloadData(r.Item2)));
            }
        }

        [Fact]
        public void NameConflict_RenameGivesFreeName_SkipKeepsFile()
        {
            CloudClient c = Client();
            Assert.Equal("/Конфликт/a.png", c.UploadAndShare("/Конфликт", "a.png", Bytes(10, 2), null).Item3);
            // The folder has a trailing slash here, yet it counts as the same folder. The taken
            // name gets " (2)" before the extension.
            var second = c.UploadAndShare("/Конфликт/", "a.png", Bytes(10, 3), null);
            Assert.Equal("/Конфликт/a (2).png", second.Item3);

            // Uploading over the existing path with "skip" must leave the file alone: the link
            // still returns the seed-3 bytes.
            c.Upload("/Конфликт/a (2).png", Bytes(10, 4), null, "skip");
            using (var wc = new WebClient())
                Assert.Equal(Bytes(10, 3), wc.DownloadData(second.Item1));
        }

        [Fact]
        public void UnknownTokenAndWrongPassword_AreUnauthorized()
        {
            CloudClient c = Client();
            c.Logout();
            // After Logout the same token must be rejected as unauthorized.
            Assert.True(Assert.Throws<CloudException>(() => c.ShareFolder("/x")).Unauthorized);
            Assert.True(Assert.Throws<CloudException>(() => CloudClient.SignIn(url, "ivan", "wrong")).Unauthorized);
        }

        [Fact]
        public void ServerDown_IsCloudExceptionNotUnauthorized()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Nothing listens on the probed port once the probe is stopped. The connection failure
            // must surface as a CloudException that is not marked unauthorized.
            var ex = Assert.Throws<CloudException>(() =>
                new CloudClient("http://127.0.0.1:" + port, "t").UploadAndShare("/x", "a.png", Bytes(5, 6), null));
            Assert.False(ex.Unauthorized);
        }

        [Fact]
        public void ShareFolder_PageListsTheFolderPictures()
        {
            CloudClient c = Client();
            string folder = CloudClient.JoinPath("/Фото", "Поездка");
            c.Upload(CloudClient.JoinPath(folder, "1.jpg"), Bytes(100, 7), null, "skip");
            c.Upload(CloudClient.JoinPath(folder, "2.jpg"), Bytes(100, 8), null, "skip");
            string page;
            using (var wc = new WebClient())
                page = Encoding.UTF8.GetString(wc.DownloadData(c.ShareFolder(folder)));
            // The page must contain links ending in each file name followed by a closing quote.
            Assert.Contains("/1.jpg\"", page);
            Assert.Contains("/2.jpg\"", page);
        }

        // «Отключить» в настройках: отмена оставляет токен рабочим, «Сохранить» выходит из Облака.
        [Fact]
        public void SettingsDisconnectLogsOutOnlyWhenSaved()
        {
            var app = new TrayApp("tray");
            byte[] before = File.ReadAllBytes(Paths.SettingsFile);
            string token = CloudClient.SignIn(url, "ivan", "secret").token;
            app.Settings.CloudUrl = url;
            app.Settings.CloudToken = token;
            // Opens settings on the cloud page, clicks Disconnect, then sends Escape or Enter and
            // runs the message loop for 500 ms.
            Action<Keys> disconnect = k =>
            {
                app.ShowSettings("cloud");
                var f = Application.OpenForms.OfType<SettingsForm>().Single();
                ((Button)typeof(SettingsForm).GetField("btDisconnect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).PerformClick();
                typeof(SettingsForm).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { k });
                TestHome.Pump(() => false, 500);
            };
            disconnect(Keys.Escape);
            // After Escape the token is kept in settings and the server still accepts it for an
            // upload.
            Assert.Equal(token, app.Settings.CloudToken);
            new CloudClient(url, token).Upload("/Настройки/a.png", Bytes(10, 9), null, "skip");
            disconnect(Keys.Enter);
            Assert.False(app.Settings.CloudConnected);
            // After Enter the app reports not connected, and the server now rejects the old token.
            Assert.True(Assert.Throws<CloudException>(() => new CloudClient(url, token).ShareFolder("/Настройки")).Unauthorized);
            app.Exit();
            // The settings file is restored for later tests.
            File.WriteAllBytes(Paths.SettingsFile, before);
        }

        [Fact]
        public void JoinPathAndFolderUrl()
        {
            // JoinPath collapses repeated slashes at the joint and makes the result start with a
            // single slash.
            Assert.Equal("/Фото/Альбом", CloudClient.JoinPath("/Фото/", "/Альбом"));
            Assert.Equal("/a/b.png", CloudClient.JoinPath("a//", "b.png"));
            // FolderUrl trims slashes and percent-encodes each segment as UTF-8, so Ф becomes
            // %D0%A4 and a space becomes %20. A base without a scheme throws CloudException.
            Assert.Equal("http://127.0.0.1:5/files/%D0%A4/a%20b", CloudClient.FolderUrl("http://127.0.0.1:5/", "Ф/a b/"));
            Assert.Throws<CloudException>(() => CloudClient.FolderUrl("cloud", "/x"));
        }
    }
}
