/*
 * Tests of the photo library and the album features built on it. The features covered are scanning
 * a folder of generated JPEGs, albums and stars kept across two Library sessions, word search,
 * import from a card folder, duplicate grouping, the duplicates window's disposal of tiles and
 * thumbnails, and two small navigation controls. Images are drawn on the fly by Jpeg into
 * directories from TestHome.NewDir. Library-based tests go through Open, which runs the message
 * queue until the background scan has finished with at least one photo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SolleTor.Tests
{
    public class AlbumTests
    {
        // JPEG с диагональным градиентом и кругом; flip — зеркальный, другой рисунок
        private static string Jpeg(string dir, string name, int w, int h, bool flip = false)
        {
            string p = Path.Combine(dir, name);
            using (var b = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(b))
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, w, h), Color.Navy, Color.Yellow, flip ? 135f : 45f))
                {
                    // The gradient angle and the circle's position both depend on flip. The
                    // flipped picture is therefore different content of the same size, and the
                    // duplicate test expects it to stay out of every group.
                    g.FillRectangle(br, 0, 0, w, h);
                    // For 400×300 the circle's box starts at x = 50 (w/8), or x = 200 (w/2) when
                    // flipped, with y = 75 and a size of 133×150.
                    g.FillEllipse(Brushes.White, flip ? w / 2 : w / 8, h / 4, w / 3, h / 2);
                }
                b.Save(p, ImageFormat.Jpeg);
            }
            return p;
        }

        private static Settings NewSettings(string root)
        {
            // Settings come from a settings.ini in its own directory rather than
            // Paths.SettingsFile. The capture and cloud tests save and restore that shared file,
            // so these settings stay apart from it.
            var st = Settings.Load(Path.Combine(TestHome.NewDir("album-settings"), "settings.ini"));
            st.PhotoRoots = root;
            return st;
        }

        // как в окне: Open, затем сканирование в фоне и ответ через очередь окна
        private static Library Open(Settings st)
        {
            var lib = new Library(st);
            lib.Open();
            // Both conditions are needed: the wait ends only on a finished scan that produced
            // photos, with 15000 as the limit.
            TestHome.Pump(() => !lib.Scanning && lib.Photos.Count > 0, 15000);
            return lib;
        }

        [Fact]
        public void AlbumAndStarSurviveRestart()
        {
            string root = TestHome.NewDir("album-root");
            Jpeg(root, "a.jpg", 400, 300);
            Jpeg(root, "b.jpg", 400, 300, true);
            Settings st = NewSettings(root);
            using (Library lib = Open(st))
            {
                Assert.Equal(2, lib.Photos.Count);
                // The name is padded with spaces, and the second session looks it up without them,
                // so the stored album name is expected to be trimmed.
                Album a = lib.CreateAlbum("  Отпуск на даче  ");
                lib.AddToAlbum(a, lib.All.Where(p => p.Name == "a.jpg"));
                // a.jpg is added a second time here. The expected album list is a.jpg then b.jpg,
                // each once, so re-adding a photo must not duplicate it or move it.
                lib.AddToAlbum(a, lib.All);
                // The star is set through the property alone, with no save call, yet the second
                // session must list b.jpg as starred.
                lib.All.Single(p => p.Name == "b.jpg").Star = true;
            }
            using (Library lib = Open(st))
            {
                Album a = lib.Albums.Single(x => x.Name == "Отпуск на даче");
                Assert.Equal(new[] { "a.jpg", "b.jpg" }, lib.AlbumPhotos(a).Select(p => p.Name));
                Assert.Equal(new[] { "b.jpg" }, lib.Starred.Select(p => p.Name));
            }
        }

        [Fact]
        public void SearchNeedsEveryWordInNameFolderCaptionTagsOrDate()
        {
            var p = new Photo { Name = "IMG_0042.jpg", Dir = Path.Combine("photos", "Дача"), Caption = "Закат над рекой", Tags = "семья", Taken = new DateTime(2023, 3, 10) };
            // Words splits on commas, semicolons and spaces, and matching ignores case.
            // "10.03.2023" must match the Taken date written as day.month.year.
            Assert.True(Library.Matches(p, Library.Words("ЗАКАТ, семья; 10.03.2023")));
            // A month name in Russian, the folder name in lower case and the file name in lower
            // case must all match.
            Assert.True(Library.Matches(p, Library.Words("март дача img_0042")));
            // One word that fits nothing ("2024") makes the whole search fail, so every word has
            // to match some field.
            Assert.False(Library.Matches(p, Library.Words("закат 2024")));
        }

        [Fact]
        public void ImportSkipsSameNameAndSizeAndSortsByDate()
        {
            string card = TestHome.NewDir("album-card"), dest = TestHome.NewDir("album-import");
            string have = Jpeg(card, "IMG_0001.jpg", 300, 200);
            string fresh = Jpeg(card, "IMG_0002.jpg", 300, 200, true);
            // The file's last-write time decides the dated subfolder in the expected import path.
            File.SetLastWriteTime(fresh, new DateTime(2025, 5, 4, 10, 0, 0));
            var lib = new Library(NewSettings(dest));
            // This library photo has IMG_0001's size, its name in different case and a different
            // path. FindImportable must still treat IMG_0001 as already present, so the match is
            // on name ignoring case plus size.
            lib.Photos["elsewhere"] = new Photo { Path = "elsewhere", Name = "img_0001.JPG", Size = new FileInfo(have).Length };

            List<string> found = PhotoOps.FindImportable(card, lib, false);
            Assert.Equal(new[] { fresh }, found);
            List<string> done = PhotoOps.Import(found, dest, true, null, null);
            Assert.Equal(new[] { Path.Combine(dest, "2025-05-04", "IMG_0002.jpg") }, done);
            // The imported file is byte-for-byte the card file.
            Assert.Equal(File.ReadAllBytes(fresh), File.ReadAllBytes(done[0]));
        }

        [Fact]
        public void DuplicatesGroupExactAndShrunkCopiesLargestFirst()
        {
            string dir = TestHome.NewDir("album-dups");
            string orig = Jpeg(dir, "sea.jpg", 800, 600);
            File.Copy(orig, Path.Combine(dir, "sea-copy.jpg"));
            using (var b = new Bitmap(orig))
            using (var small = new Bitmap(b, 400, 300)) small.Save(Path.Combine(dir, "sea-small.jpg"), ImageFormat.Jpeg);
            Jpeg(dir, "other.jpg", 800, 600, true);
            var photos = Directory.GetFiles(dir).Select(f =>
            {
                var info = ImageIO.ReadInfo(f);
                return new Photo { Path = f, Dir = dir, Name = Path.GetFileName(f), Size = new FileInfo(f).Length, W = info.W, H = info.H };
            }).ToList();

            List<List<Photo>> groups = PhotoOps.FindDuplicates(photos, true, null, null);
            List<Photo> g = Assert.Single(groups);
            // The two full-size files are exact copies, so their order inside the group is not
            // fixed and they are sorted before comparing. The 400×300 copy must come last.
            Assert.Equal(new[] { "sea-copy.jpg", "sea.jpg" }, g.Take(2).Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("sea-small.jpg", g[2].Name);
            // With false the shrunk copy drops out, and the group holds only the byte-identical
            // pair, in this order.
            Assert.Equal(new[] { "sea-copy.jpg", "sea.jpg" }, Assert.Single(PhotoOps.FindDuplicates(photos, false, null, null)).Select(p => p.Name));
        }

        // окно дубликатов: «Искать заново» и закрытие освобождают каждую плитку и её миниатюру
        [Fact]
        public void DuplicatesFormRescanAndCloseDisposeEveryTileAndThumbnail()
        {
            string root = TestHome.NewDir("album-dupform");
            // b.jpg is an exact copy of a.jpg, giving one group of two.
            File.Copy(Jpeg(root, "a.jpg", 400, 300), Path.Combine(root, "b.jpg"));
            using (Library lib = Open(NewSettings(root)))
            {
                var f = new DuplicatesForm(lib, null, null);
                // The panel and the rescan button are private fields, read by reflection.
                Func<string, object> field = n => typeof(DuplicatesForm).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                var list = (Panel)field("list");
                Func<Image[]> thumbs = () =>
                {
                    // The wait ends only when both PictureBoxes exist and each has its thumbnail
                    // loaded.
                    TestHome.Pump(() => list.Controls.OfType<PictureBox>().Count() == 2 && list.Controls.OfType<PictureBox>().All(pb => pb.Image != null), 15000);
                    return list.Controls.OfType<PictureBox>().Select(pb => pb.Image).ToArray();
                };
                f.Show();
                Image[] first = thumbs();
                Control[] tiles = list.Controls.Cast<Control>().ToArray();
                // The panel holds seven controls for this one two-photo group. They are all
                // captured so that the rescan check can look at the old ones.
                Assert.Equal(7, tiles.Length);
                ((Button)field("bAgain")).PerformClick();
                // After the rescan every control from the first build must be disposed.
                Assert.All(tiles, c => Assert.True(c.IsDisposed));
                Image[] second = thumbs();
                f.Dispose();
                // A disposed GDI+ Image throws ArgumentException when Width is read. That
                // exception is how the test proves every thumbnail from both builds was freed once
                // the form is disposed.
                Assert.All(first.Concat(second), i => Assert.Throws<ArgumentException>(() => i.Width));
            }
        }

        [Fact]
        public void SliderKeepsValueInItsRangeAndTellsOnlyChanges()
        {
            var s = new FlatSlider { Minimum = 80, Maximum = 260 };
            int changed = 0;
            s.ValueChanged += () => changed++;
            // 500 is above Maximum and is clamped to 260, which counts as the first change.
            s.Value = 500;
            Assert.Equal(260, s.Value);
            // Setting the value it already holds must raise nothing.
            s.Value = 260;
            // -3 is clamped to 80, the second change, which makes changed equal 2.
            s.Value = -3;
            Assert.Equal(80, s.Value);
            Assert.Equal(2, changed);
        }

        [Fact]
        public void NavListNeverSelectsAHeader()
        {
            var nav = new NavList();
            var head = new NavItem { Text = "Альбомы", Header = true, Tag = "all" };
            var item = new NavItem { Text = "Все фото", Tag = "all" };
            NavItem raised = null;
            nav.SelectedChanged += i => raised = i;
            // The header and the item share the tag "all", so the predicate matches both, yet the
            // item is selected: headers are skipped.
            nav.SetItems(new List<NavItem> { head, item }, i => Equals(i.Tag, "all"));
            Assert.Same(item, nav.Selected);
            nav.Select(head, true);
            // Selecting a header directly leaves the selection as it was, and raised stays null,
            // so no SelectedChanged fires, not even from SetItems.
            Assert.Same(item, nav.Selected);
            Assert.Null(raised);
            nav.SetItems(new List<NavItem> { head }, i => true);
            // With only a header in the list there is nothing selectable, so Selected is null.
            Assert.Null(nav.Selected);
        }
    }
}
