/*
 * Keeps a bounded, most-recently-used cache of photo thumbnails keyed by photo and rounded size,
 * and builds missing ones on background worker threads. Get answers at once from the cache, or
 * with a cached thumbnail of another size, and queues the exact size it lacks. Workers take
 * requests from the front of the queue, build them with Make outside the lock, then store the
 * result or mark a failure and raise Ready through ui.Post. The shared dictionaries, lists and
 * queue are all guarded by sync, which also serves as the monitor that wakes idle workers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;

namespace SolleTor
{
    // Миниатюры строятся в фоновых потоках, вне UI
    internal sealed class ThumbCache : IDisposable
    {
        /// <summary>
        /// Most bitmaps kept in lru and map; a worker evicts from the tail once the count goes past
        /// it.
        /// </summary>
        private readonly int capacity;
        private volatile bool stop;
        /// <summary>
        /// Rounds a requested pixel size up to a multiple of 32, with 64 as the floor, so nearby
        /// sizes share one entry: 100 becomes 128, and 10 becomes 64.
        /// </summary>
        public static int Bucket(int px) { return Math.Max(64, ((px + 31) / 32) * 32); }
        /// <summary>
        /// Raised through ui.Post after every processed request, whether it succeeded or failed, so
        /// listeners can ask Get or Failed again.
        /// </summary>
        public event Action<Photo> Ready;

        /// <summary>
        /// Each map value is the node inside lru, so a hit can move its entry to the front, and an
        /// eviction can drop it from the map, without searching.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<(string key, Bitmap bmp)>> map = new Dictionary<string, LinkedListNode<(string, Bitmap)>>();
        private readonly LinkedList<(string key, Bitmap bmp)> lru = new LinkedList<(string, Bitmap)>();
        /// <summary>
        /// Pending requests with the newest at the front; queued maps each key to its node so a
        /// repeated request is moved rather than added again.
        /// </summary>
        private readonly LinkedList<Req> queue = new LinkedList<Req>();
        private readonly Dictionary<string, LinkedListNode<Req>> queued = new Dictionary<string, LinkedListNode<Req>>();
        /// <summary>
        /// Keys whose build returned null or threw; Get does not queue them again until Invalidate
        /// or Clear removes them.
        /// </summary>
        private readonly HashSet<string> failed = new HashSet<string>();
        private readonly object sync = new object();
        /// <summary>
        /// Evicted and cleared bitmaps, and Ready, are handed to ui.Post instead of being disposed
        /// or raised on the worker thread.
        /// </summary>
        private readonly UiPost ui = new UiPost();
        private readonly List<Thread> workers = new List<Thread>();

        /// <summary>
        /// Starts the worker threads at once; they are background threads, so they do not keep the
        /// process alive.
        /// </summary>
        public ThumbCache(int capacity = 360, int threads = 3)
        {
            this.capacity = capacity;
            for (int i = 0; i < threads; i++)
            {
                var t = new Thread(Work) { IsBackground = true, Name = "Миниатюры " + i, Priority = ThreadPriority.BelowNormal };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                workers.Add(t);
            }
        }

        // Ключ включает ключ миниатюры снимка и размер корзины
        private static string KeyOf(Photo p, int size) { return p.ThumbKey + "|" + size; }

        /// <summary>
        /// Returns the exact bucket size on a hit, otherwise any cached size of the same photo,
        /// otherwise null; the caller learns of new results through Ready.
        /// </summary>
        public Bitmap Get(Photo p, int size)
        {
            size = Bucket(size);
            var key = KeyOf(p, size);
            lock (sync)
            {
                // A hit moves the node to the front of lru, so this key is the last one evicted.
                if (map.TryGetValue(key, out var node))
                {
                    lru.Remove(node);
                    lru.AddFirst(node);
                    return node.Value.bmp;
                }
                // The exact size is queued even when another size is returned below, so the
                // sharper bitmap comes later.
                if (!failed.Contains(key))
                    Enqueue(p, key, size);
                // The scan covers bucket sizes 64 to 1024 and returns the first other size found,
                // which is the smallest cached one, not the nearest.
                for (int s = 64; s <= 1024; s += 32)
                    if (s != size && map.TryGetValue(KeyOf(p, s), out var other))
                        return other.Value.bmp;
                return null;
            }
        }

        public bool Failed(Photo p, int size)
        {
            lock (sync) return failed.Contains(KeyOf(p, Bucket(size)));
        }

        /// <summary>
        /// Must be called with sync held, because it changes the queue and calls Monitor.PulseAll.
        /// </summary>
        private void Enqueue(Photo p, string key, int size)
        {
            if (queued.TryGetValue(key, out var node))
            {
                queue.Remove(node);
                queue.AddFirst(node);
                return;
            }
            queued[key] = queue.AddFirst(new Req { Photo = p, Key = key, Size = size });
            // Past 1500 pending requests the oldest ones at the tail are dropped; a later Get
            // queues them again.
            while (queue.Count > 1500)
            {
                var last = queue.Last;
                queue.RemoveLast();
                queued.Remove(last.Value.Key);
            }
            // Wakes every worker that is waiting in Monitor.Wait.
            Monitor.PulseAll(sync);
        }

        // Сбрасывает все готовые и неудачные миниатюры снимка
        public void Invalidate(Photo p)
        {
            lock (sync)
            {
                // Removes cached bitmaps and failure marks whose key starts with the photo's Path
                // and a bar.
                var prefix = p.Path + "|";
                foreach (var key in new List<string>(map.Keys))
                    if (key.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        var node = map[key];
                        lru.Remove(node);
                        map.Remove(key);
                        node.Value.bmp.Dispose();
                    }
                failed.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Each pass takes one request under the lock, builds it without the lock, and takes the
        /// lock again to store the result.
        /// </summary>
        private void Work()
        {
            while (!stop)
            {
                Req req;
                lock (sync)
                {
                    while (queue.Count == 0 && !stop) Monitor.Wait(sync, 1000);
                    // Dispose sets stop and pulses, so a waiting worker returns here; the
                    // one-second wait timeout also rechecks the flag.
                    if (stop) return;
                    req = queue.First.Value;
                    queue.RemoveFirst();
                    queued.Remove(req.Key);
                    // The request is dropped if the bitmap was already cached; continue leaves the
                    // lock and starts the next pass.
                    if (map.ContainsKey(req.Key)) continue;
                }
                Bitmap bmp = null;
                // An exception is logged and treated like a null result, so the key is recorded as
                // failed.
                try { bmp = Make(req.Photo, req.Size, req.Key); }
                catch (Exception ex) { Log.Error("миниатюра " + req.Photo.Path, ex); }
                lock (sync)
                {
                    // The key can already be cached if a Get queued it again while this build was
                    // running and another worker finished first, so the extra bitmap is disposed.
                    if (bmp == null) { failed.Add(req.Key); }
                    else if (!map.ContainsKey(req.Key))
                    {
                        map[req.Key] = lru.AddFirst((req.Key, bmp));
                        while (lru.Count > capacity)
                        {
                            var last = lru.Last;
                            lru.RemoveLast();
                            map.Remove(last.Value.key);
                            var old = last.Value.bmp;
                            // The evicted bitmap may already have been returned by Get, so its
                            // disposal is posted rather than done here.
                            ui.Post(() => old.Dispose());
                        }
                    }
                    else bmp.Dispose();
                }
                var photo = req.Photo;
                // Ready carries the photo, not the size or the bitmap.
                ui.Post(() => Ready?.Invoke(photo));
            }
        }

        // Сначала миниатюра оболочки Windows, для не-видео затем собственная загрузка
        public static Bitmap Make(Photo p, int size, string expectKey = null)
        {
            // При кадрировании берём исходную миниатюру побольше, после правки приводим к размеру показа
            int want = p.HasEdits && p.Edits.Contains("crop") ? Math.Min(1024, size * 5 / 2) : size;
            var src = ShellThumb.Get(p.Path, want);
            // Video items rely only on the shell thumbnail; a failed own load yields null just
            // like a missing shell thumbnail.
            if (src == null && !p.Video)
            {
                try { src = ImageIO.Load(p.Path, want); }
                catch { src = null; }
            }
            if (src == null) return null;
            // Edits apply only to non-video items. The unedited source is disposed once it has
            // been replaced, or when the edits fail.
            if (!p.Video && p.HasEdits)
            {
                Bitmap edited;
                try { edited = Edits.Apply(src, Edits.Parse(p.Edits)); }
                finally { src.Dispose(); }
                src = edited;
            }
            // The scale never exceeds 1, so small sources are not enlarged: a 1600 by 1200 source
            // at size 256 gives s 0.16 and a 256 by 192 result.
            double s = Math.Min(1.0, size / (double)Math.Max(src.Width, src.Height));
            // A source already within size and in 24-bit RGB is returned as it is; any other
            // format is redrawn into 24-bit RGB.
            if (s >= 0.999 && src.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb) return src;
            int w = Math.Max(1, (int)Math.Round(src.Width * s));
            int h = Math.Max(1, (int)Math.Round(src.Height * s));
            var dst = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dst))
            {
                // White fill first, so transparent areas of the source end up white in the result.
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel);
            }
            src.Dispose();
            return dst;
        }

        public void Clear()
        {
            lock (sync)
            {
                // Cached bitmaps are disposed through ui.Post; queued requests and failure marks
                // are dropped too.
                foreach (var (_, bmp) in lru) ui.Post(() => bmp.Dispose());
                lru.Clear(); map.Clear(); queue.Clear(); queued.Clear(); failed.Clear();
            }
        }

        public void Dispose()
        {
            // Workers stop at their next check of stop; a build in progress still finishes its
            // pass.
            stop = true;
            lock (sync) Monitor.PulseAll(sync);
            lock (sync)
            {
                // Unlike Clear, bitmaps are disposed here directly rather than posted.
                foreach (var (_, bmp) in lru) bmp.Dispose();
                lru.Clear(); map.Clear();
            }
        }

        private sealed class Req { public Photo Photo; public string Key; public int Size; }
    }
}
