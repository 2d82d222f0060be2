using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SolleTor
{
    /// <summary>
    /// Все настройки программы. Хранятся в обычном текстовом файле «ключ=значение»,
    /// который можно открыть и поправить руками.
    /// </summary>
    sealed class Settings
    {
        /// <summary>
        /// Passing the default through Parse and ToString stores it in the same canonical form a
        /// saved file would hold.
        /// </summary>
        public string HotkeyRegion = Hotkey.Parse("PrintScreen", default(Hotkey)).ToString();
        public string HotkeyFull = Hotkey.Parse("Shift+PrintScreen", default(Hotkey)).ToString();
        public bool Autostart = true;
        public bool Notifications = true;            // уведомлять ли после съёмки
        public bool AskSavePath = true;              // спрашивать папку каждый раз
        public string SaveFolder = DefaultSaveFolder;
        public string LastSaveDir = "";              // последняя папка сохранения — запоминается

        public string Format = "png";                // png | jpg
        public int JpegQuality = 92;

        public const string DefaultCloudUrl = "https://cloud.dalvovo.example";
        public const string DefaultCloudFolder = "/Скриншоты";

        public string CloudUrl = DefaultCloudUrl;
        public string CloudToken = "";
        public string CloudUser = "";
        public string CloudFolder = DefaultCloudFolder;

        public string LinkType = "direct";           // direct (прямой URL файла) | page (страница папки)
        public bool CopyLink = true;
        public string Search = "google";             // google | yandex — для «поиска по картинке»

        //── редактор снимка ──────────────────────────────────────────────────────
        public string Color = "#FF2B2B";
        /// <summary>
        /// Defaults must lie within WidthRange for each tool, or Normalize will change them on the
        /// first load of an existing file.
        /// </summary>
        public int PenWidth = 3, LineWidth = 3, ArrowWidth = 4, RectWidth = 3, MarkerWidth = 18, TextSize = 24, BlurBlock = 10;

        //── фото-библиотека ─────────────────────────────────────────────────────
        /// <summary>Папки с фото; разделитель — «|».</summary>
        public string PhotoRoots = string.Join("|", Library.DefaultRoots());
        public string PhotoExclude = "";
        public bool ShowVideos = true;               // показывать ли и видеофайлы
        public int ThumbSize = 150, SlideSeconds = 4;
        public int ExportSize = 1600, ExportQuality = 88;
        public string ExportFolder = "", CollageFolder = "";
        public string LibraryBounds = "";            // x,y,w,h окна библиотеки

        /// <summary>true, если файла настроек ещё не было.</summary>
        [NonSerialized]
        public bool IsNew;

        /// <summary>Стандартная папка сохранения — «Изображения\Screenshots», а не корень «Изображения».</summary>
        public static string DefaultSaveFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots"); }
        }

        public bool CloudConnected { get { return !string.IsNullOrEmpty(CloudToken); } }
        public string Ext { get { return Format == "jpg" ? ".jpg" : ".png"; } }

        /// <summary>Текущая толщина для инструмента (в настройках каждый имеет свою).</summary>
        public int GetWidth(Tool t)
        {
            switch (t)
            {
                case Tool.Pen: return PenWidth;
                case Tool.Line: return LineWidth;
                case Tool.Arrow: return ArrowWidth;
                case Tool.Rect: return RectWidth;
                case Tool.Marker: return MarkerWidth;
                case Tool.Text: return TextSize;
                case Tool.Blur: return BlurBlock;
                default: return 3;
            }
        }

        public void SetWidth(Tool t, int v)
        {
            switch (t)
            {
                case Tool.Pen: PenWidth = v; break;
                case Tool.Line: LineWidth = v; break;
                case Tool.Arrow: ArrowWidth = v; break;
                case Tool.Rect: RectWidth = v; break;
                case Tool.Marker: MarkerWidth = v; break;
                case Tool.Text: TextSize = v; break;
                case Tool.Blur: BlurBlock = v; break;
            }
        }

        /// <summary>
        /// Only the first two items, minimum and maximum, are used by Normalize.
        /// </summary>
        public static (int, int, int) WidthRange(Tool t)
        {
            if (t == Tool.Text) return (10, 120, 2);
            if (t == Tool.Marker) return (6, 60, 2);
            if (t == Tool.Blur) return (4, 40, 2);
            return (1, 40, 1);
        }

        /// <summary>Копия настроек на момент открытия окна настроек — чтобы кнопка «Отмена» могла всё откатить.</summary>
        public Settings Clone() { return (Settings)MemberwiseClone(); }

        public void CopyFrom(Settings o)
        {
            // Every public instance field is copied by reflection, so a newly added field is
            // included automatically unless marked NonSerialized.
            foreach (var f in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (!f.IsNotSerialized) f.SetValue(this, f.GetValue(o));
        }

        public static Settings Load(string file)
        {
            var s = new Settings();
            // With no file the defaults are returned without Normalize, so they must already be
            // valid.
            if (!File.Exists(file)) { s.IsNew = true; return s; }

            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                // Only the first '=' splits the line, so values such as URLs may contain '=';
                // lines with no key or starting with '#' are skipped.
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.StartsWith("#")) continue;
                string k = line.Substring(0, eq).Trim();
                // The value is not trimmed here; each case in Set trims it itself.
                string v = line.Substring(eq + 1);
                // A failing line is logged and the rest of the file still loads.
                try { s.Set(k, v); } catch (Exception ex) { Log.Error("настройка " + k, ex); }
            }
            s.Normalize();
            return s;
        }

        private void Set(string k, string v)
        {
            // An unparsable number keeps the current value instead of zero.
            int I(int def)
            {
                int x;
                return int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out x) ? x : def;
            }
            // Anything other than "1" or "true" (any case) reads as false, including typos.
            bool B() { string t = v.Trim(); return t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase); }

            // Unknown keys fall through the switch and are ignored, so stale keys in the file do
            // no harm.
            switch (k)
            {
                case "hotkeyRegion": HotkeyRegion = v.Trim(); break;
                case "hotkeyFull": HotkeyFull = v.Trim(); break;
                case "autostart": Autostart = B(); break;
                case "notifications": Notifications = B(); break;
                case "askSavePath": AskSavePath = B(); break;
                case "saveFolder": SaveFolder = v.Trim(); break;
                case "lastSaveDir": LastSaveDir = v.Trim(); break;
                case "format": Format = v.Trim(); break;
                case "jpegQuality": JpegQuality = I(JpegQuality); break;
                case "cloudUrl": CloudUrl = v.Trim(); break;
                // The token is decrypted on load and kept as plain text in memory; Save encrypts
                // it again.
                case "cloudToken": CloudToken = Unprotect(v.Trim()); break;
                case "cloudUser": CloudUser = v.Trim(); break;
                case "cloudFolder": CloudFolder = v.Trim(); break;
                case "linkType": LinkType = v.Trim(); break;
                case "copyLink": CopyLink = B(); break;
                case "search": Search = v.Trim(); break;
                case "color": Color = v.Trim(); break;
                case "penWidth": PenWidth = I(PenWidth); break;
                case "lineWidth": LineWidth = I(LineWidth); break;
                case "arrowWidth": ArrowWidth = I(ArrowWidth); break;
                case "rectWidth": RectWidth = I(RectWidth); break;
                case "markerWidth": MarkerWidth = I(MarkerWidth); break;
                case "textSize": TextSize = I(TextSize); break;
                case "blurBlock": BlurBlock = I(BlurBlock); break;
                case "photoRoots": PhotoRoots = v.Trim(); break;
                case "photoExclude": PhotoExclude = v.Trim(); break;
                case "showVideos": ShowVideos = B(); break;
                case "thumbSize": ThumbSize = I(ThumbSize); break;
                case "slideSeconds": SlideSeconds = I(SlideSeconds); break;
                case "exportSize": ExportSize = I(ExportSize); break;
                case "exportQuality": ExportQuality = I(ExportQuality); break;
                case "exportFolder": ExportFolder = v.Trim(); break;
                case "collageFolder": CollageFolder = v.Trim(); break;
                case "libraryBounds": LibraryBounds = v.Trim(); break;
            }
        }

        private void Normalize()
        {
            // Unknown values fall back to the default choice rather than failing the load.
            if (Format != "jpg") Format = "png";
            if (LinkType != "page") LinkType = "direct";
            if (Search != "yandex") Search = "google";
            JpegQuality = Util.Clamp(JpegQuality, 30, 100);
            ThumbSize = Util.Clamp(ThumbSize, 80, 260);
            SlideSeconds = Util.Clamp(SlideSeconds, 1, 60);
            ExportSize = Util.Clamp(ExportSize, 0, 20000);
            ExportQuality = Util.Clamp(ExportQuality, 30, 100);
            if (string.IsNullOrWhiteSpace(SaveFolder)) SaveFolder = DefaultSaveFolder;
            if (string.IsNullOrWhiteSpace(CloudUrl)) CloudUrl = DefaultCloudUrl;
            // The cloud folder must be an absolute path starting with "/"; anything else is
            // replaced by the default.
            if (string.IsNullOrWhiteSpace(CloudFolder) || !CloudFolder.StartsWith("/")) CloudFolder = DefaultCloudFolder;
            // Tool.None has no width of its own and is skipped.
            foreach (Tool t in Enum.GetValues(typeof(Tool)))
                if (t != Tool.None)
                {
                    var r = WidthRange(t);
                    // Out-of-range values are clamped, e.g. textSize=200 becomes 120 and
                    // markerWidth=2 becomes 6.
                    SetWidth(t, Util.Clamp(GetWidth(t), r.Item1, r.Item2));
                }
        }

        public void Save(string file)
        {
            string B(bool b) { return b ? "1" : "0"; }
            string I(int n) { return n.ToString(CultureInfo.InvariantCulture); }

            var lines = new System.Collections.Generic.List<string>
            {
                "# SolleTor " + App.Version,
                "hotkeyRegion=" + HotkeyRegion,
                "hotkeyFull=" + HotkeyFull,
                "autostart=" + B(Autostart),
                "notifications=" + B(Notifications),
                "askSavePath=" + B(AskSavePath),
                "saveFolder=" + SaveFolder,
                "lastSaveDir=" + LastSaveDir,
                "format=" + Format,
                "jpegQuality=" + I(JpegQuality),
                "cloudUrl=" + CloudUrl,
                "cloudToken=" + Protect(CloudToken),
                "cloudUser=" + CloudUser,
                "cloudFolder=" + CloudFolder,
                "linkType=" + LinkType,
                "copyLink=" + B(CopyLink),
                "search=" + Search,
                "color=" + Color,
                "penWidth=" + I(PenWidth),
                "lineWidth=" + I(LineWidth),
                "arrowWidth=" + I(ArrowWidth),
                "rectWidth=" + I(RectWidth),
                "markerWidth=" + I(MarkerWidth),
                "textSize=" + I(TextSize),
                "blurBlock=" + I(BlurBlock),
                "photoRoots=" + PhotoRoots,
                "photoExclude=" + PhotoExclude,
                "showVideos=" + B(ShowVideos),
                "thumbSize=" + I(ThumbSize),
                "slideSeconds=" + I(SlideSeconds),
                "exportSize=" + I(ExportSize),
                "exportQuality=" + I(ExportQuality),
                "exportFolder=" + ExportFolder,
                "collageFolder=" + CollageFolder,
                "libraryBounds=" + LibraryBounds,
            };

            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // сначала пишем во временный файл и заменяем целиком — не оставляем настройки наполовину записанными
            string tmp = file + ".tmp";
            // UTF-8 without BOM; Load reads UTF-8 either way.
            File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save moves the temp file
            // instead.
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
            IsNew = false;
        }

        //── токен Облака шифруем привязкой к текущей учётной записи Windows ──

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SolleTor.cloud.v1");

        private static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            // CurrentUser scope with fixed entropy: the token decrypts only under the same Windows
            // user, so a copied file yields no token on another account.
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(cipher);
        }

        private static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            // A value without the prefix is taken as plain text, which lets a token be pasted into
            // the file by hand.
            if (!stored.StartsWith("dpapi:"))
                return stored; // хранилось в открытом виде — оставляем как есть, зашифруется при сохранении
            try
            {
                // Substring(6) skips the six-character "dpapi:" prefix before Base64 decoding.
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(6)), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                Log.Error("расшифровка ключа Облака", ex);
                // On failure the token becomes empty, so CloudConnected reports the cloud as
                // disconnected instead of the load failing.
                return "";
            }
        }
    }
}
