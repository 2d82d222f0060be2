// Замена для System.Windows.Media.Imaging.BitmapMetadata из WPF (PresentationCore), которой нет в Mono.
// Только то, что зовёт src/ImageIO.cs: ContainsQuery/GetQuery по путям WIC вида "/app1/ifd/{ushort=274}",
// "/app1/ifd/exif/{ushort=36867}", "/app1/ifd/gps/{ushort=2}" (у TIFF — "/ifd/...").
// EXIF читается из самого файла: TIFF-структура из сегмента APP1 "Exif" у JPEG или весь файл у TIFF.
// PropertyItems из libgdiplus не годятся: при чтении из потока они часто пусты, а значения в них
// лежат в порядке байтов файла, который оттуда не узнать.
// Типы значений — как у WIC: SHORT -> ushort, LONG -> uint, ASCII -> string, RATIONAL -> ulong
// (числитель в младших 32 битах, знаменатель в старших), SRATIONAL -> long; несколько значений — массив.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace System.Windows.Media.Imaging
{
    public sealed class BitmapMetadata
    {
        // Путь к IFD0: "/app1/ifd" у JPEG, "/ifd" у TIFF.
        private readonly string root;
        // Каталоги: "" — IFD0, "/exif", "/gps"; в каждом — тег и значение.
        private readonly Dictionary<string, Dictionary<ushort, object>> dirs;

        private BitmapMetadata(string root, Dictionary<string, Dictionary<ushort, object>> dirs)
        {
            this.root = root; this.dirs = dirs;
        }

        public bool ContainsQuery(string query)
        {
            object v;
            return Find(query, out v);
        }

        public object GetQuery(string query)
        {
            object v;
            return Find(query, out v) ? v : null;
        }

        private bool Find(string query, out object value)
        {
            value = null;
            if (!query.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)) return false;
            string rest = query.Substring(root.Length);
            int cut = rest.LastIndexOf('/');
            string dir = rest.Substring(0, cut).ToLowerInvariant();
            string leaf = rest.Substring(cut + 1);
            ushort tag;
            if (!leaf.StartsWith("{ushort=", StringComparison.OrdinalIgnoreCase) || !leaf.EndsWith("}")
                || !ushort.TryParse(leaf.Substring(8, leaf.Length - 9), NumberStyles.None, CultureInfo.InvariantCulture, out tag))
                return false;
            Dictionary<ushort, object> tags;
            return dirs.TryGetValue(dir, out tags) && tags.TryGetValue(tag, out value);
        }

        // null, если EXIF в файле нет или он не читается.
        internal static BitmapMetadata Read(byte[] f)
        {
            int start = -1, len = 0;
            string root;
            if (f.Length >= 4 && f[0] == 0xFF && f[1] == 0xD8)
            {
                root = "/app1/ifd";
                // Сегменты до начала данных снимка (SOS): FF, маркер, длина big-endian с самими 2 байтами длины.
                int p = 2;
                while (p + 4 <= f.Length && f[p] == 0xFF)
                {
                    byte m = f[p + 1];
                    if (m == 0xFF) { p++; continue; }
                    if (m == 0xDA || m == 0xD9) break;
                    int n = (f[p + 2] << 8) | f[p + 3];
                    if (n < 2 || p + 2 + n > f.Length) break;
                    if (m == 0xE1 && n >= 8 && Encoding.ASCII.GetString(f, p + 4, 6) == "Exif\0\0")
                    {
                        start = p + 10; len = n - 8;
                        break;
                    }
                    p += 2 + n;
                }
            }
            else
            {
                root = "/ifd";
                start = 0; len = f.Length;
            }
            if (start < 0 || len < 8) return null;

            Tiff t = new Tiff(f, start, len);
            if (!t.Header()) return null;
            var dirs = new Dictionary<string, Dictionary<ushort, object>>();
            var ifd0 = t.Ifd(t.U32(4));
            if (ifd0.Count == 0) return null;
            dirs[""] = ifd0;
            object at;
            if (ifd0.TryGetValue(0x8769, out at) && at is uint) dirs["/exif"] = t.Ifd((uint)at);
            if (ifd0.TryGetValue(0x8825, out at) && at is uint) dirs["/gps"] = t.Ifd((uint)at);
            return new BitmapMetadata(root, dirs);
        }

        // Чтение TIFF-структуры: заголовок "II" (little-endian) или "MM" (big-endian), 42, смещение IFD0;
        // смещения считаются от начала заголовка.
        private sealed class Tiff
        {
            private readonly byte[] d;
            private readonly int s, len;
            private bool le;

            public Tiff(byte[] d, int start, int len) { this.d = d; s = start; this.len = len; }

            public bool Header()
            {
                if (d[s] == 'I' && d[s + 1] == 'I') le = true;
                else if (d[s] == 'M' && d[s + 1] == 'M') le = false;
                else return false;
                return U16(2) == 42;
            }

            private bool In(long o, long n) { return o >= 0 && n >= 0 && o + n <= len; }

            public ushort U16(long o)
            {
                int i = s + (int)o;
                return le ? (ushort)(d[i] | d[i + 1] << 8) : (ushort)(d[i] << 8 | d[i + 1]);
            }

            public uint U32(long o)
            {
                int i = s + (int)o;
                return le ? (uint)(d[i] | d[i + 1] << 8 | d[i + 2] << 16 | d[i + 3] << 24)
                    : (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);
            }

            // Типы TIFF, которые читает ImageIO: 2 ASCII, 3 SHORT, 4 LONG, 5 RATIONAL, 10 SRATIONAL.
            // Остальные пропускаются.
            private static int Size(int type)
            {
                switch (type)
                {
                    case 2: return 1;
                    case 3: return 2;
                    case 4: return 4;
                    case 5: case 10: return 8;
                    default: return 0;
                }
            }

            // Записи по 12 байт: тег, тип, число значений, значения (до 4 байт) или их смещение.
            // Записи с неизвестным типом или смещением за пределы блока пропускаются.
            public Dictionary<ushort, object> Ifd(uint off)
            {
                var tags = new Dictionary<ushort, object>();
                if (!In(off, 2)) return tags;
                int n = U16(off);
                for (int i = 0; i < n; i++)
                {
                    long e = off + 2 + 12L * i;
                    if (!In(e, 12)) break;
                    ushort tag = U16(e);
                    int type = U16(e + 2);
                    uint count = U32(e + 4);
                    long bytes = (long)Size(type) * count;
                    if (bytes == 0 || bytes > len) continue;
                    long at = bytes <= 4 ? e + 8 : U32(e + 8);
                    if (!In(at, bytes)) continue;
                    tags[tag] = Value(type, (int)count, at);
                }
                return tags;
            }

            private object Value(int type, int count, long at)
            {
                switch (type)
                {
                    case 2:
                        {
                            int n = 0;
                            while (n < count && d[s + at + n] != 0) n++;
                            return Encoding.UTF8.GetString(d, s + (int)at, n);
                        }
                    case 3: return Arr(count, i => U16(at + 2 * i));
                    case 4: return Arr(count, i => U32(at + 4 * i));
                    case 5: return Arr(count, i => U32(at + 8 * i) | (ulong)U32(at + 8 * i + 4) << 32);
                    default: /* 10 SRATIONAL */ return Arr(count, i => (long)U32(at + 8 * i) | (long)U32(at + 8 * i + 4) << 32);
                }
            }

            // Одно значение — само значение, несколько — массив.
            private static object Arr<T>(int count, Func<int, T> at)
            {
                if (count == 1) return at(0);
                return Enumerable.Range(0, count).Select(at).ToArray();
            }
        }
    }
}
