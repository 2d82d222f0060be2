/*
 * Keeps an in-memory catalogue of photo and video files found under the configured root folders,
 * along with the user's stars, captions, tags, edit marks and albums, and persists all of it in
 * three tab-separated files. Open loads the cache, user data and albums, then starts file-system
 * watchers and a first rescan. Watcher events funnel into a debounced timer that calls Rescan.
 * Rescan snapshots the known photos and runs Scan on a background thread, and the result is posted
 * back to the UI thread into ScanDone. ScanDone merges it into Photos, parks vanished files that
 * carry user data in orphanMeta, and reattaches that data when the file returns or shows up
 * elsewhere. User edits go through ScheduleSave, a second debounced timer, and Dispose writes
 * everything one last time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SolleTor
{
    /*
       Фотоальбом.

       Что хранится где
       ----------------
       library.tsv      кэш сканирования: путь, размер, время, снимок. Перескан трогает только
                        новые и изменённые файлы. Глобальный, живёт между запусками.
       photo-meta.tsv   звёзды, подписи, теги, отметки правки, размер и время снимка —
                        пишется атомарно, через tmp+replace.
       albums.tsv       альбомы в этом же порядке.

       Сканирование
       ------------
       Один фоновый поток обходит все выбранные корни по очереди. Папки, отмеченные
       как исключения, не обходятся. Время подхватывается из EXIF, а без него — время
       последней записи файла. Файлы, совпавшие с уже известными по размеру и времени,
       не перечитываются; у новых и изменённых заголовок читается заново.
    */
    internal sealed class Library : IDisposable
    {
        /// <summary>
        /// Any watcher event whose full path contains this name, at any position and ignoring case,
        /// is dropped before a rescan is scheduled.
        /// </summary>
        public const string OriginalsDir = ".solletor-originals";
        /// <summary>
        /// Smallest allowed longer side in pixels: a picture whose width and height are both below
        /// 160 is left out of the scan result; videos are never measured, so this filter does not
        /// apply to them.
        /// </summary>
        public const int MinSide = 160;

        /// <summary>
        /// Source of the '|'-joined root and exclusion lists, the video switch and the screenshot
        /// folder; SetRoots writes the lists back into it.
        /// </summary>
        private readonly Settings st;
        /// <summary>
        /// The background scan hands its progress text and its result back through this poster
        /// instead of touching Photos or raising events itself.
        /// </summary>
        private readonly UiPost ui = new UiPost();
        /// <summary>
        /// Files currently on disk, keyed by full path ignoring case; a changed file keeps its
        /// existing Photo object (see ScanDone), so references held elsewhere stay valid.
        /// </summary>
        public readonly Dictionary<string, Photo> Photos =
            new Dictionary<string, Photo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced wholesale by RebuildFolders rather than edited in place.
        /// </summary>
        public List<PhotoFolder> Folders = new List<PhotoFolder>();
        /// <summary>
        /// Albums store member paths, not Photo objects, so a member shows up only while Photos has
        /// that path (see AlbumPhotos).
        /// </summary>
        public readonly List<Album> Albums = new List<Album>();
        /// <summary>файлы, которых сейчас на диске нет: их звёзды, альбомы, данные ждут возврата или переноса</summary>
        private readonly Dictionary<string, Photo> orphanMeta = new Dictionary<string, Photo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One watcher per root folder that exists; recreated whenever the roots change.
        /// </summary>
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        /// <summary>
        /// Raised after loading, after each scan that produced a result, and after every album or
        /// user-data change.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Carries throttled counts during a scan and the final summary from ScanDone.
        /// </summary>
        public event Action<string> Progress;
        /// <summary>
        /// Summary of file and folder counts, set by ScanDone; stays empty until the first scan
        /// that returns a result.
        /// </summary>
        public string StatusText { get; private set; } = "";
        public bool Scanning { get { return scanning; } }

        /// <summary>
        /// Only stores the settings; nothing is loaded, watched or scanned until Open.
        /// </summary>
        public Library(Settings st) { this.st = st; }

        /// <summary>
        /// The scan cache sits under the cache folder while user data and albums sit under the home
        /// folder; losing the cache only costs a full rescan.
        /// </summary>
        public static string CacheFile { get { return Path.Combine(Paths.Cache, "library.tsv"); } }
        public static string MetaFile { get { return Path.Combine(Paths.Home, "photo-meta.tsv"); } }
        public static string AlbumsFile { get { return Path.Combine(Paths.Home, "albums.tsv"); } }

        /// <summary>обычные места: «Изображения», «Загрузки», «Видео»</summary>
        public static List<string> DefaultRoots()
        {
            // Downloads is built from the profile path because Environment.SpecialFolder has no
            // value for it; existence is not checked here, since Scan and StartWatchers skip
            // missing folders.
            return new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            };
        }

        /// <summary>корни в том порядке, в каком их задал пользователь, без повторов</summary>
        public List<string> Roots
        {
            get
            {
                // Entries are trimmed, blanks dropped and duplicates removed ignoring case,
                // keeping the first occurrence, e.g. 'C:\A| c:\a |D:\B' gives C:\A and D:\B;
                // recomputed from settings on every read.
                return st.PhotoRoots.Split('|')
                    .Where(s => s.Trim().Length > 0)
                    .Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
        public HashSet<string> Excluded
        {
            get
            {
                // Unlike Roots, trailing backslashes are trimmed, so 'D:\Old\' and 'D:\Old'
                // exclude the same folder; Scan trims each directory the same way before the
                // lookup.
                return new HashSet<string>(st.PhotoExclude.Split('|')
                    .Where(s => s.Trim().Length > 0).Select(s => s.Trim().TrimEnd('\\')),
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        // ----------------------- сканирование

        public void Open()
        {
            // Order matters: the cache fills Photos first so LoadMeta can attach user data to
            // known paths and park the rest in orphanMeta; folders are built and Changed fires
            // before any scan, so the cached state can be shown at once.
            foreach (Photo p in LoadCache()) Photos[p.Path] = p;
            LoadMeta();
            LoadAlbums();
            RebuildFolders();
            Changed?.Invoke();
            // The timers are created only here, so ScheduleRescan and ScheduleSave do nothing
            // before Open.
            rescanTimer = new System.Windows.Forms.Timer { Interval = 1500 };
            // Each timer stops itself on tick and is restarted by every request, so a burst of
            // changes yields one rescan 1.5 s after the last one.
            rescanTimer.Tick += delegate { rescanTimer.Stop(); Rescan(); };
            // Данные пользователя (звёзды, альбомы, подписи) пишутся не на каждое изменение,
            // а с задержкой; при закрытии пишется всё.
            saveTimer = new System.Windows.Forms.Timer { Interval = 1200 };
            saveTimer.Tick += delegate { saveTimer.Stop(); SaveUserData(); };
            // Watchers start before the first scan, so a change made during it ends up in
            // rescanPending and triggers one more pass.
            StartWatchers();
            Rescan();
        }

        private void StartWatchers()
        {
            // Old watchers are disposed first, so a second call from SetRoots leaves no
            // duplicates.
            foreach (FileSystemWatcher w in watchers) w.Dispose();
            watchers.Clear();
            foreach (string root in Roots)
            {
                if (!Directory.Exists(root)) continue;
                try
                {
                    // The 64 KB buffer makes overflows rarer but cannot rule them out; an overflow
                    // arrives as Error and is handled with a full rescan.
                    var w = new FileSystemWatcher(root)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                     | NotifyFilters.Size | NotifyFilters.LastWrite,
                        InternalBufferSize = 64 * 1024,
                    };
                    // Every kind of change collapses into the same path filter and a debounced
                    // full rescan; which file changed is not used beyond that filter.
                    FileSystemEventHandler h = (s, e) => OnFsEvent(e.FullPath);
                    w.Created += h; w.Deleted += h; w.Changed += h;
                    // Renamed has its own handler type, hence the separate lambda; only the new
                    // path is checked.
                    w.Renamed += (s, e) => OnFsEvent(e.FullPath);
                    w.Error += (s, e) => ScheduleRescan();   // переполнение — просто скан целиком
                    w.EnableRaisingEvents = true;
                    watchers.Add(w);
                }
                catch (Exception ex) { Log.Error("слежение за " + root, ex); }
            }
        }

        private void OnFsEvent(string path)
        {
            // A substring match, so files at any depth inside such a folder are ignored too.
            if (path.IndexOf(OriginalsDir, StringComparison.OrdinalIgnoreCase) >= 0) return;
            if (path.EndsWith(".solletor-tmp", StringComparison.OrdinalIgnoreCase)) return;
            ScheduleRescan();
        }

        public void ScheduleRescan()
        {
            // Watcher events are raised off the UI thread while the WinForms timer belongs to it,
            // hence the post; the disposed and null checks run on the UI thread as well.
            ui.Post(() =>
            {
                if (disposed || rescanTimer == null) return;
                rescanTimer.Stop(); rescanTimer.Start();
            });
        }

        public void Rescan()
        {
            // Only one scan runs at a time: a request during a scan just sets rescanPending, and
            // ScanDone starts one more scan afterwards, so many requests collapse into one.
            if (disposed) return;
            if (scanning) { rescanPending = true; return; }
            scanning = true;
            // Roots, exclusions, a snapshot of known files and the video flag are captured on the
            // calling thread, so the worker never reads Photos or settings while they change.
            List<string> roots = Roots;
            HashSet<string> excluded = Excluded;
            // Photos is already keyed by path ignoring case, so ToDictionary here meets no
            // duplicate keys.
            var known = Photos.Values.ToDictionary(p => p.Path, p => (p.Size, p.MTime, p),
                StringComparer.OrdinalIgnoreCase);
            bool videos = st.ShowVideos;
            var th = new Thread(() =>
            {
                // If Scan throws, found stays null and ScanDone keeps the current Photos, only
                // clearing the scanning flag.
                Dictionary<string, Photo> found = null;
                try { found = Scan(roots, excluded, known, videos); }
                catch (Exception ex) { Log.Error("сканирование фото", ex); }
                // Posted even after a failure, so the scanning flag gets reset and a pending
                // rescan can still start.
                ui.Post(() => ScanDone(found));
            })
            { IsBackground = true, Name = "Сканирование фото", Priority = ThreadPriority.BelowNormal };
            th.Start();
        }

        /// <summary>Обходит все корни по очереди в фоновом потоке. Уже знакомый файл
        /// (тот же размер и отметка записи) берётся из прежних данных без чтения.</summary>
        private Dictionary<string, Photo> Scan(List<string> roots, HashSet<string> excluded,
            Dictionary<string, (long Size, long MTime, Photo p)> known, bool videos)
        {
            var found = new Dictionary<string, Photo>(StringComparer.OrdinalIgnoreCase);
            int read = 0, seen = 0;
            DateTime progT = DateTime.MinValue;
            foreach (string root in roots)
            {
                if (!Directory.Exists(root)) continue;
                // An explicit stack gives a depth-first walk without recursion; depth counts
                // levels below the root.
                var dirs = new Stack<(string path, int depth)>();
                dirs.Push((root, 0));
                while (dirs.Count > 0)
                {
                    // On disposal the walk returns the partial result at once, without writing the
                    // cache.
                    if (disposed) return found;
                    (string dir, int depth) = dirs.Pop();
                    // A root itself can be excluded, because the check runs on every popped
                    // directory, the root included.
                    if (excluded.Contains(dir.TrimEnd('\\'))) continue;
                    string[] files = Array.Empty<string>(), subdirs = Array.Empty<string>();
                    try
                    {
                        files = Directory.GetFiles(dir);
                        // A directory at depth 14 still has its files read, but its subfolders are
                        // not listed, so nothing more than 14 levels below a root is visited.
                        subdirs = depth < 14 ? Directory.GetDirectories(dir) : Array.Empty<string>();
                    }
                    catch { continue; }       // нет доступа к папке — пропускаем
                    foreach (string sub in subdirs)
                    {
                        string name = Path.GetFileName(sub);
                        if (name.StartsWith(".") || name.StartsWith("$") || SkipDirs.Contains(name)) continue;
                        try
                        {
                            FileAttributes a = File.GetAttributes(sub);
                            // Hidden, system and reparse-point folders are skipped; skipping
                            // junctions and links also keeps the walk out of link cycles.
                            if (0 != (a & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint))) continue;
                        }
                        catch { continue; }
                        dirs.Push((sub, depth + 1));
                    }
                    foreach (string file in files)
                    {
                        // A file is tested as a photo first; the video test runs only for
                        // non-photos and only when videos are enabled.
                        bool photo = ImageIO.IsPhoto(file);
                        bool video = !photo && videos && ImageIO.IsVideo(file);
                        if (!photo && !video) continue;
                        // seen counts candidates by type before the hidden, empty and size
                        // filters, so it can exceed the final count.
                        seen++;
                        FileInfo fi;
                        try
                        {
                            fi = new FileInfo(file);
                            if (0 != (fi.Attributes & FileAttributes.Hidden)) continue;
                            if (fi.Length == 0) continue;
                        }
                        catch { continue; }
                        long ticks = fi.LastWriteTimeUtc.Ticks;
                        // Fast path: same path, same length and same UTC write ticks reuse the old
                        // Photo object itself, so ScanDone recognises it by reference and copies
                        // nothing.
                        if (known.TryGetValue(file, out var old) && old.Size == fi.Length && old.MTime == ticks)
                        { found[file] = old.p; continue; }
                        // Taken starts as the local write time; for photos it is replaced by the
                        // EXIF time when ReadInfo returns one, while videos keep the write time.
                        var ph = new Photo
                        {
                            Path = file, Dir = dir, Name = fi.Name, Size = fi.Length,
                            MTime = ticks, Video = video, Taken = fi.LastWriteTime,
                        };
                        if (photo)
                        {
                            try
                            {
                                PhotoInfo im = ImageIO.ReadInfo(file);
                                // continue inside the try skips the file entirely, so an
                                // undersized image is absent from found and drops out of Photos.
                                if (Math.Max(im.W, im.H) < MinSide) continue;
                                ph.W = im.W; ph.H = im.H; ph.Orient = im.Orientation;
                                ph.Camera = im.Camera; ph.Lat = im.Lat; ph.Lon = im.Lon;
                                if (im.Taken != null) ph.Taken = im.Taken.Value;
                            }
                            catch { continue; }          // не картинка, хоть и под картиночным именем
                            // read counts only headers that were read and passed the size filter.
                            read++;
                        }
                        found[file] = ph;
                        // Прогресс — не чаще ~3 раза в секунду: на больших папках иначе
                        // ленту заваливали бы тысячи обновлений в секунду.
                        if ((DateTime.Now - progT).TotalMilliseconds > 300)
                        {
                            progT = DateTime.Now;
                            // msg is captured per post, so each callback shows the count from the
                            // moment it was posted.
                            string msg = "Поиск фото… найдено " + found.Count;
                            ui.Post(() => Progress?.Invoke(msg));
                        }
                    }
                }
            }
            // Кэш — для следующего запуска.
            SaveCache(found.Values);
            Log.Write("фото: просмотрено " + seen + ", прочитано заново " + read + ", в альбоме " + found.Count);
            return found;
        }

        private void ScanDone(Dictionary<string, Photo> found)
        {
            // Runs on the UI thread; the flag is cleared before anything else, even when disposed
            // or when the scan failed.
            scanning = false;
            if (disposed) return;
            if (found != null)
            {
                // Album membership counts as user data, so a file that is only in an album is also
                // kept in orphanMeta and can be relinked later.
                var inAlbums = new HashSet<string>(Albums.SelectMany(a => a.Paths), StringComparer.OrdinalIgnoreCase);
                // ToList copies the values because Photos is modified inside the loop; vanished
                // files without user data or an album are dropped silently.
                foreach (Photo p in Photos.Values.ToList())
                    if (!found.ContainsKey(p.Path))
                    {
                        if (p.HasUserData || inAlbums.Contains(p.Path)) orphanMeta[p.Path] = p;
                        Photos.Remove(p.Path);
                    }
                foreach (Photo scanned in found.Values)
                {
                    if (Photos.TryGetValue(scanned.Path, out Photo old))
                    {
                        // The same object means the fast path reused it; a different object means
                        // the file changed, so the fresh scan fields are copied into the existing
                        // object and its user data and outside references survive.
                        if (!ReferenceEquals(old, scanned)) CopyScan(scanned, old);
                    }
                    else
                    {
                        // Новый файл: вернулся на то же место — берём его данные, иначе ищем перенос
                        Photo back;
                        // A file back at the exact same path takes its parked data; otherwise
                        // Relink looks for a moved one.
                        if (orphanMeta.TryGetValue(scanned.Path, out back)) { CopyUser(back, scanned); orphanMeta.Remove(scanned.Path); }
                        else Relink(scanned);
                        Photos[scanned.Path] = scanned;
                    }
                }
                RebuildFolders();
                StatusText = Photos.Count + " " + Util.Plural(Photos.Count, "файл", "файла", "файлов")
                           + " в " + Folders.Count + " " + Util.Plural(Folders.Count, "папке", "папках", "папках");
                Progress?.Invoke(StatusText);
                Changed?.Invoke();
                // Saving is scheduled because orphanMeta and album paths may have changed during
                // the merge.
                ScheduleSave();
            }
            // A rescan requested during this scan starts now, even if this one failed.
            if (rescanPending) { rescanPending = false; Rescan(); }
        }

        private static void CopyScan(Photo from, Photo to)
        {
            // Path and the user fields are left as they are; Path equals the new one except
            // perhaps for letter case, since both came from the same case-insensitive key.
            to.Size = from.Size; to.MTime = from.MTime; to.Taken = from.Taken;
            to.W = from.W; to.H = from.H; to.Orient = from.Orient;
            to.Camera = from.Camera; to.Lat = from.Lat; to.Lon = from.Lon;
            to.Video = from.Video; to.Name = from.Name; to.Dir = from.Dir;
        }

        private static void CopyUser(Photo from, Photo to)
        {
            // Size is not copied, and album membership is by path, so it is handled separately in
            // Relink.
            to.Star = from.Star; to.Caption = from.Caption; to.Tags = from.Tags; to.Edits = from.Edits;
        }

        /// <summary>файл перенесли — по пути данных не нашлось; если среди пропавших есть файл
        /// с тем же именем и размером, это почти наверняка перенос, и его данные не теряются</summary>
        private void Relink(Photo p)
        {
            // The first orphan in dictionary order with equal size and an equal name ignoring case
            // wins, e.g. a 2 048 000-byte IMG_0001.JPG that vanished from D:\A and appeared in
            // D:\B. Orphans loaded from photo-meta.tsv carry the stored size and a name taken from
            // the path, so they can match too.
            string match = null;
            foreach (KeyValuePair<string, Photo> o in orphanMeta)
            {
                if (o.Value.Size == p.Size && string.Equals(o.Value.Name, p.Name, StringComparison.OrdinalIgnoreCase))
                { match = o.Key; break; }
            }
            if (match == null) return;
            CopyUser(orphanMeta[match], p);
            orphanMeta.Remove(match);
            // Album entries holding the old path are rewritten to the new one, so album membership
            // follows the moved file.
            foreach (Album a in Albums)
                for (int i = 0; i < a.Paths.Count; i++)
                    if (string.Equals(a.Paths[i], match, StringComparison.OrdinalIgnoreCase))
                        a.Paths[i] = p.Path;
            Log.Write("фото: данные перенесены " + match + " → " + p.Path);
        }

        /// <summary>папки — по последнему снимку, новые сверху; внутри папки — по времени,
        /// затем по имени</summary>
        public void RebuildFolders()
        {
            // Groups by the directory string ignoring case; First and Last are a folder's earliest
            // and latest Taken. GroupBy never yields an empty group, so Items[0] always exists.
            Folders = Photos.Values.GroupBy(p => p.Dir, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // For a drive root such as 'D:\', trimming leaves 'D:', whose file name is
                    // empty, so the full key is used as the name instead.
                    PhotoFolder f = new PhotoFolder { Path = g.Key, Name = Path.GetFileName(g.Key.TrimEnd('\\')) };
                    if (f.Name.Length == 0) f.Name = g.Key;
                    f.Items.AddRange(g.OrderBy(p => p.Taken).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase));
                    f.First = f.Items[0].Taken; f.Last = f.Items[f.Items.Count - 1].Taken;
                    return f;
                })
                .OrderByDescending(f => f.Last).ToList();
        }

        /// <summary>
        /// Follows folder order and then in-folder order, not the order of Photos; it is empty
        /// until RebuildFolders has run.
        /// </summary>
        public IEnumerable<Photo> All { get { return Folders.SelectMany(f => f.Items); } }
        public IEnumerable<Photo> Starred { get { return All.Where(p => p.Star); } }

        /// <summary>
        /// Keeps album order and skips paths that are not in Photos right now, such as moved files
        /// not yet relinked; the album itself keeps those paths.
        /// </summary>
        public List<Photo> AlbumPhotos(Album a)
        {
            var list = new List<Photo>();
            foreach (string path in a.Paths)
                if (Photos.TryGetValue(path, out Photo p)) list.Add(p);
            return list;
        }

        /// <summary>
        /// A linear search over Folders; returns null when the photo's directory has no folder,
        /// e.g. before RebuildFolders.
        /// </summary>
        public PhotoFolder FolderOf(Photo p)
        {
            return Folders.FirstOrDefault(f => string.Equals(f.Path, p.Dir, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>место для сохранения снимков экрана — папка из настроек</summary>
        public string ScreenshotsDir { get { return st.SaveFolder; } }

        // ----------------------- поиск и данные пользователя

        public static bool Matches(Photo p, string[] words)
        {
            // An empty query matches everything. Every word must appear as a substring of one
            // lower-cased text built from the name, folder, caption, tags, camera, the date as
            // dd.MM.yyyy, the Russian month and year, and 'видео' for videos, so '03.2024' matches
            // a photo taken on 15.03.2024. Comparison is ordinal, so the words must already be
            // lower-case, as Words returns them.
            if (words.Length == 0) return true;
            string blob = (p.Name + " " + Path.GetFileName(p.Dir) + " " + p.Caption + " " + p.Tags + " "
                         + p.Camera + " " + p.Taken.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " "
                         + p.Taken.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("ru-RU"))
                         + (p.Video ? " видео" : "")).ToLowerInvariant();
            foreach (string w in words)
                if (blob.IndexOf(w, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        public static string[] Words(string q)
        {
            // Null gives an empty array; splits on spaces, commas and semicolons, e.g. 'Море,
            // 2023' gives 'море' and '2023'.
            return (q ?? "").ToLowerInvariant().Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Touch(Photo p)
        {
            // Only schedules the delayed save and raises Changed, so the caller sets the photo's
            // fields beforehand.
            ScheduleSave();
            Changed?.Invoke();
        }

        public void ScheduleSave()
        {
            // Does nothing before Open; otherwise it restarts the 1.2 s timer, so a burst of edits
            // produces one write.
            if (saveTimer == null) return;
            saveTimer.Stop(); saveTimer.Start();
        }

        public Album CreateAlbum(string name)
        {
            // The Id is the first 10 hex digits of a new GUID; Created is in UTC ticks.
            Album a = new Album { Id = Guid.NewGuid().ToString("N").Substring(0, 10), Name = name.Trim(), Created = DateTime.UtcNow.Ticks };
            Albums.Add(a);
            ScheduleSave(); Changed?.Invoke();
            return a;
        }

        public void AddToAlbum(Album a, IEnumerable<Photo> photos)
        {
            // Appends only paths not yet present, compared ignoring case, and keeps the existing
            // order.
            foreach (Photo p in photos)
                if (!a.Paths.Contains(p.Path, StringComparer.OrdinalIgnoreCase)) a.Paths.Add(p.Path);
            ScheduleSave(); Changed?.Invoke();
        }

        public void RemoveFromAlbum(Album a, IEnumerable<Photo> photos)
        {
            var set = new HashSet<string>(photos.Select(p => p.Path), StringComparer.OrdinalIgnoreCase);
            a.Paths.RemoveAll(set.Contains);
            ScheduleSave(); Changed?.Invoke();
        }

        public void DeleteAlbum(Album a)
        {
            // Removes only the album; the photos and their user data stay.
            Albums.Remove(a); ScheduleSave(); Changed?.Invoke();
        }

        public void Forget(Photo p)
        {
            // Removes the file from the catalogue and from every album, not from disk; if the file
            // is still there, the next scan finds it again as a new file without its old data.
            Photos.Remove(p.Path);
            foreach (Album a in Albums) a.Paths.RemoveAll(x => string.Equals(x, p.Path, StringComparison.OrdinalIgnoreCase));
            RebuildFolders();
            ScheduleSave(); Changed?.Invoke();
        }

        public void Refresh(Photo p)
        {
            // Rereads size, write time and dimensions for one file; Taken, camera and location are
            // not updated. On failure the old values stay and the cache is still rewritten.
            try
            {
                FileInfo fi = new FileInfo(p.Path);
                PhotoInfo im = ImageIO.ReadInfo(p.Path);
                p.Size = fi.Length; p.MTime = fi.LastWriteTimeUtc.Ticks;
                p.W = im.W; p.H = im.H; p.Orient = im.Orientation;
            }
            catch (Exception ex) { Log.Error("перечитать " + p.Path, ex); }
            // The whole cache is written from the UI thread; CacheLock serialises this with a
            // background scan's write.
            SaveCache(Photos.Values.ToList());
            ScheduleSave(); Changed?.Invoke();
        }

        public void SetRoots(IEnumerable<string> roots, IEnumerable<string> excluded)
        {
            // Корни сохраняются в том порядке, в каком их ввёл пользователь.
            st.PhotoRoots = string.Join("|", roots);
            // Watchers are rebuilt and a rescan is requested; a scan already in progress finishes
            // with the old roots and then runs again.
            st.PhotoExclude = string.Join("|", excluded);
            StartWatchers();
            Rescan();
        }

        // ----------------------- хранение в TSV

        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n"); }
        /// <summary>
        /// Reverses Esc: backslash-t gives a tab, backslash-n a newline, and any other escaped
        /// character stays as is, so a doubled backslash gives one; a lone trailing backslash is
        /// kept. Esc drops carriage returns, so CR LF in a caption comes back as a bare LF.
        /// </summary>
        private static string Unesc(string s)
        {
            // With no backslash there is nothing to undo, so the input is returned without
            // copying.
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    b.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
                }
                else b.Append(c);
            }
            return b.ToString();
        }
        /// <summary>
        /// NaN is written as an empty field and PD reads an empty field back as NaN, so a missing
        /// location survives the round trip; "R" keeps the exact double value.
        /// </summary>
        private static string D(double v) { return double.IsNaN(v) ? "" : v.ToString("R", CultureInfo.InvariantCulture); }
        private static double PD(string s) { double r; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : double.NaN; }
        /// <summary>
        /// Unparsable text gives 0, e.g. a damaged Taken field becomes DateTime ticks 0, the date
        /// 01.01.0001.
        /// </summary>
        private static long PL(string s) { long r; return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : 0; }

        /// <summary>
        /// Writes the whole file to a '.tmp' sibling and then swaps it in with File.Replace, or
        /// File.Move on the first save, so a crash mid-write leaves the previous file whole; the
        /// encoding is UTF-8 without a BOM.
        /// </summary>
        private static void WriteAtomic(string file, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string t = file + ".tmp";
            File.WriteAllLines(t, lines, new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(t, file, null);   // без бэкапа .bak: файлы перезаписываются часто
            else File.Move(t, file);
        }

        /// <summary>
        /// A header line, then eleven tab-separated fields per photo in the order LoadCache reads
        /// them: path, size, write ticks, taken ticks, width, height, orientation, camera,
        /// latitude, longitude and the video flag. Errors are only logged; being static, it can be
        /// called from the worker.
        /// </summary>
        private static void SaveCache(ICollection<Photo> photos)
        {
            try
            {
                var lines = new List<string>(photos.Count + 1) { "#solletor-library 1" };
                foreach (Photo p in photos)
                    lines.Add(string.Join("\t",
                        Esc(p.Path), p.Size.ToString(CultureInfo.InvariantCulture), p.MTime.ToString(CultureInfo.InvariantCulture),
                        p.Taken.Ticks.ToString(CultureInfo.InvariantCulture),
                        p.W.ToString(CultureInfo.InvariantCulture), p.H.ToString(CultureInfo.InvariantCulture), p.Orient.ToString(CultureInfo.InvariantCulture),
                        Esc(p.Camera), D(p.Lat), D(p.Lon), p.Video ? "1" : "0"));
                lock (CacheLock) WriteAtomic(CacheFile, lines);
            }
            catch (Exception ex) { Log.Error("кэш фотоальбома", ex); }
        }

        /// <summary>
        /// Lines with fewer than 11 fields are skipped; Dir and Name are rebuilt from the path. An
        /// exception stops reading and returns the photos parsed up to that point.
        /// </summary>
        private static List<Photo> LoadCache()
        {
            var res = new List<Photo>();
            try
            {
                if (!File.Exists(CacheFile)) return res;
                foreach (string line in File.ReadAllLines(CacheFile, Encoding.UTF8))
                {
                    if (line.StartsWith("#")) continue;
                    string[] f = line.Split('\t');
                    if (f.Length < 11) continue;
                    string path = Unesc(f[0]);
                    res.Add(new Photo
                    {
                        Path = path, Dir = Path.GetDirectoryName(path), Name = Path.GetFileName(path),
                        Size = PL(f[1]), MTime = PL(f[2]), Taken = new DateTime(PL(f[3])),
                        W = (int)PL(f[4]), H = (int)PL(f[5]), Orient = (int)PL(f[6]),
                        Camera = Unesc(f[7]), Lat = PD(f[8]), Lon = PD(f[9]), Video = f[10] == "1",
                    });
                }
            }
            catch (Exception ex) { Log.Error("чтение кэша фотоальбома", ex); }
            return res;
        }

        /// <summary>
        /// Needs Photos filled first: entries for known paths update the live Photo, and the rest
        /// become orphans holding user fields, size and name, which is what Relink compares.
        /// </summary>
        private void LoadMeta()
        {
            try
            {
                if (!File.Exists(MetaFile)) return;
                foreach (string line in File.ReadAllLines(MetaFile, Encoding.UTF8))
                {
                    if (line.StartsWith("#")) continue;
                    string[] f = line.Split('\t');
                    if (f.Length < 7) continue;
                    var meta = new Photo
                    {
                        Path = Unesc(f[0]), Star = f[1] == "1", Caption = Unesc(f[2]), Tags = Unesc(f[3]), Edits = Unesc(f[4]),
                        Size = PL(f[5]),
                    };
                    meta.Name = Path.GetFileName(meta.Path);
                    if (Photos.TryGetValue(meta.Path, out Photo p)) CopyUser(meta, p);
                    else orphanMeta[meta.Path] = meta;
                }
            }
            catch (Exception ex) { Log.Error("чтение данных фото", ex); }
        }

        /// <summary>
        /// Clears first, so a reload replaces rather than appends; the fourth field is the
        /// '|'-joined path list with empty entries dropped, and the paths are not checked against
        /// Photos.
        /// </summary>
        private void LoadAlbums()
        {
            Albums.Clear();
            try
            {
                if (!File.Exists(AlbumsFile)) return;
                foreach (string line in File.ReadAllLines(AlbumsFile, Encoding.UTF8))
                {
                    if (line.StartsWith("#")) continue;
                    string[] f = line.Split('\t');
                    if (f.Length < 4) continue;
                    var a = new Album { Id = f[0], Name = Unesc(f[1]), Created = PL(f[2]) };
                    a.Paths.AddRange(f[3].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                    Albums.Add(a);
                }
            }
            catch (Exception ex) { Log.Error("чтение альбомов", ex); }
        }

        /// <summary>
        /// Writes only entries that have user data, taken from Photos and at most 5000 orphans, so
        /// the data of files that are away survives restarts. The meta file is written before the
        /// albums file, and an exception in the first skips the second.
        /// </summary>
        public void SaveUserData()
        {
            try
            {
                var m = new List<string> { "#solletor-photo-meta 1" };
                foreach (Photo p in Photos.Values.Concat(orphanMeta.Values.Take(5000)))
                    if (p.HasUserData)
                        m.Add(string.Join("\t", Esc(p.Path), p.Star ? "1" : "0", Esc(p.Caption), Esc(p.Tags), Esc(p.Edits),
                            p.Size.ToString(CultureInfo.InvariantCulture), p.Taken.Ticks.ToString(CultureInfo.InvariantCulture)));
                WriteAtomic(MetaFile, m);
                var a = new List<string> { "#solletor-albums 1" };
                foreach (Album x in Albums)
                    a.Add(string.Join("\t", x.Id, Esc(x.Name), x.Created.ToString(CultureInfo.InvariantCulture), string.Join("|", x.Paths)));
                WriteAtomic(AlbumsFile, a);
            }
            catch (Exception ex) { Log.Error("сохранение данных фото", ex); }
        }

        /// <summary>
        /// scanning is true from Rescan until ScanDone; rescanPending records a request made in
        /// between.
        /// </summary>
        private volatile bool scanning, rescanPending;
        private System.Windows.Forms.Timer rescanTimer, saveTimer;
        /// <summary>
        /// Checked by the scan loop, the posted callbacks and Rescan, so nothing new starts after
        /// Dispose.
        /// </summary>
        private bool disposed;

        public void Dispose()
        {
            // The save timer is stopped and the data written before disposed is set; a second call
            // returns at once.
            if (disposed) return;
            saveTimer?.Stop();
            SaveUserData();   // последняя правка в окне не теряется
            disposed = true;
            foreach (FileSystemWatcher w in watchers) w.Dispose();
            watchers.Clear();
            rescanTimer?.Dispose(); saveTimer?.Dispose(); ui.Dispose();
        }

        /// <summary>
        /// Folder names skipped by name at any depth, ignoring case, in addition to names starting
        /// with '.' or '$'.
        /// </summary>
        private static readonly HashSet<string> SkipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", "build", "dist", "bin", "obj", "out", "target", "packages", "vendor",
            "bower_components", "__pycache__", "venv", "site-packages", "AppData", "Program Files",
            "Program Files (x86)", "Windows", "$RECYCLE.BIN", "System Volume Information", "ProgramData",
        };

        /// <summary>
        /// Static and shared by every instance, so writes made by SaveCache from the worker thread
        /// and from the UI thread never overlap.
        /// </summary>
        private static readonly object CacheLock = new object();
    }
}
