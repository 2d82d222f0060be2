/*
 * Tests of the application's base pieces. They cover Settings round trips, clamping and defaults;
 * Hotkey parsing and text forms; Program.Command's handling of start arguments; Paths and the log
 * file under the separate test home; Russian plural forms; Exporter.UniquePath numbering; and
 * Photo.ThumbKey.
 */
using System;
using System.IO;
using Xunit;

namespace SolleTor.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void SettingsRoundTripKeepsValuesAndProtectsTheToken()
        {
            string file = Path.Combine(TestHome.NewDir("settings"), "settings.ini");
            var s = Settings.Load(file);
            Assert.True(s.IsNew);
            s.CloudToken = "secret-token-42";
            s.Format = "jpg";
            s.TextSize = 30;
            s.HotkeyRegion = "Ctrl+Shift+S";
            s.Save(file);
            // The token must not appear as plain text in the saved file, yet Load returns it
            // intact.
            Assert.DoesNotContain("secret-token-42", File.ReadAllText(file));

            var back = Settings.Load(file);
            Assert.False(back.IsNew);
            Assert.Equal("secret-token-42", back.CloudToken);
            // A format of "jpg" yields the extension ".jpg".
            Assert.Equal(".jpg", back.Ext);
            Assert.Equal(30, back.TextSize);
            Assert.Equal("Ctrl+Shift+S", back.HotkeyRegion);
        }

        [Fact]
        public void SettingsLoadClampsAndFallsBack()
        {
            string file = Path.Combine(TestHome.NewDir("settings"), "settings.ini");
            // Every line is invalid in a different way: an unsupported format, a size too large, a
            // width too small, an unusable folder and a non-numeric quality.
            File.WriteAllLines(file, new[] { "format=gif", "textSize=500", "markerWidth=2", "cloudFolder=nofolder", "jpegQuality=x" });
            var s = Settings.Load(file);
            Assert.Equal("png", s.Format);
            // 500 is pulled down to 120 and markerWidth 2 up to 6; the folder and the quality fall
            // back to their defaults.
            Assert.Equal(120, s.TextSize);
            Assert.Equal(6, s.MarkerWidth);
            Assert.Equal(Settings.DefaultCloudFolder, s.CloudFolder);
            Assert.Equal(92, s.JpegQuality);
        }

        [Fact]
        public void HotkeyTextRoundTripsAndOneArgumentParse()
        {
            // Parsing ignores case and accepts "prtscn" for PrintScreen. ToString gives the
            // canonical text that parses back to an equal value.
            var hk = Hotkey.Parse("ctrl+shift+prtscn");
            Assert.Equal("Ctrl+Shift+PrintScreen", hk.ToString());
            Assert.Equal(hk, Hotkey.Parse(hk.ToString()));
            // Display separates the keys with spaced plus signs and uses the short key name.
            Assert.Equal("Ctrl + Shift + PrtScn", hk.Display);
            // A digit key maps to Keys.D7, not a numpad key.
            Assert.Equal(System.Windows.Forms.Keys.D7, Hotkey.Parse("Alt+7").Key);
            Assert.True(Hotkey.Parse("Ctrl+Shift").IsEmpty);     // одни модификаторы — ошибка, значит пусто
            Assert.True(Hotkey.Parse("").IsEmpty);
        }

        [Fact]
        public void ProgramTurnsArgumentsIntoStartCommands()
        {
            string photo = Path.Combine(TestHome.NewDir("args"), "a b.jpg");
            File.WriteAllText(photo, "x");
            // No arguments give an empty command, and a known command word passes through
            // unchanged.
            Assert.Equal("", Program.Command(new string[0]));
            Assert.Equal("capture", Program.Command(new[] { "capture" }));
            Assert.Equal("upload|/x/y.png", Program.Command(new[] { "upload|/x/y.png" }));
            // A path to an existing file, even one with a space, becomes "open|" plus that path; a
            // missing file gives an empty command.
            Assert.Equal("open|" + photo, Program.Command(new[] { photo }));
            Assert.Equal("", Program.Command(new[] { "/no/such/file.jpg" }));
        }

        [Fact]
        public void SeparateHomeHasItsOwnInstanceAndFiles()
        {
            Assert.True(Paths.Custom);
            // The test home must use a custom instance name different from the default "SolleTor".
            Assert.NotEqual("SolleTor", Paths.InstanceName);
            Assert.Equal(TestHome.Dir, Path.GetDirectoryName(Paths.SettingsFile));
            Assert.StartsWith(TestHome.Dir, Paths.Cache);
            Log.Write("проверка журнала");
            Assert.Contains("проверка журнала", File.ReadAllText(Paths.LogFile));
        }

        [Fact]
        public void RussianPluralForms()
        {
            Assert.Equal("файл", Util.Plural(1, "файл", "файла", "файлов"));
            // 21 ends in 1 and takes the singular like 1, while 12 takes the "many" form even
            // though it ends in 2, because 11–14 are exceptions.
            Assert.Equal("файл", Util.Plural(21, "файл", "файла", "файлов"));
            Assert.Equal("файла", Util.Plural(3, "файл", "файла", "файлов"));
            Assert.Equal("файлов", Util.Plural(12, "файл", "файла", "файлов"));
            Assert.Equal("файлов", Util.Plural(5, "файл", "файла", "файлов"));
        }

        [Fact]
        public void UniquePathNumbersTakenNames()
        {
            string dir = TestHome.NewDir("unique");
            // A free name is returned as is. With a.png and a (2).png taken, numbering continues
            // at (3).
            Assert.Equal(Path.Combine(dir, "a.png"), Exporter.UniquePath(dir, "a", ".png"));
            File.WriteAllText(Path.Combine(dir, "a.png"), "");
            File.WriteAllText(Path.Combine(dir, "a (2).png"), "");
            Assert.Equal(Path.Combine(dir, "a (3).png"), Exporter.UniquePath(dir, "a", ".png"));
        }

        [Fact]
        public void ThumbKeyBeginsWithPathAndFollowsEdits()
        {
            var p = new Photo { Path = "/p/a.jpg", Size = 10, MTime = 5 };
            string before = p.ThumbKey;
            Assert.StartsWith(p.Path + "|", before);
            p.Edits = "rot 90";
            // Changing Edits must change the key, so a thumbnail stored under the old key does not
            // stand for the edited photo.
            Assert.NotEqual(before, p.ThumbKey);
        }
    }
}
