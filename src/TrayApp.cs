/*
 * Runs the app as a tray-resident ApplicationContext that owns the notification icon, its context
 * menu, global hotkeys and a hidden message window through which text commands arrive. Tray
 * clicks, menu items, hotkeys and commands all lead into a few entry points: area capture through
 * an Overlay form, an immediate full-screen save, the library window, the settings window and
 * cloud upload. Uploads run on Task.Run and report back through a hidden invoker control, so
 * progress and result toasts are updated on the UI thread. The live Settings object is shared with
 * the forms, which receive this instance and call back to upload, notify, save settings or suspend
 * hotkeys. Exit tears down windows, hotkeys, the icon and the message window, then ends the
 * message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolleTor
{
    // ------ host and integration: library, app settings, saving, clipboard, sharing ------
    internal sealed class TrayApp : ApplicationContext, ISettingsHost, IAppHost
    {
        /// <summary>
        /// Ids passed to HotkeyManager.Register; RegisterHotkeys binds this one to area capture and
        /// the next one to the full-screen save.
        /// </summary>
        private const int HK_REGION = 1;
        private const int HK_FULL = 2;

        private readonly NotifyIcon tray;
        private readonly MsgWindow msg;
        private readonly HotkeyManager hotkeys;
        /// <summary>
        /// A bare control whose handle exists only so background work and hotkey callbacks can
        /// BeginInvoke back onto the UI thread.
        /// </summary>
        private readonly Control invoker;
        private readonly Icon trayIcon;
        private readonly ToolStripMenuItem miRegion, miFull, miHistory, miCloudFolder;

        private Overlay overlay;
        private SettingsForm settingsForm;
        private LibraryForm library;
        /// <summary>
        /// True from the moment StartCapture accepts a request until its delayed action finishes,
        /// so repeated requests during the delay are dropped.
        /// </summary>
        private bool capturing;

        public Settings Settings { get; }
        public bool Exiting { get; private set; }

        public TrayApp(string startCmd)
        {
            // A settings file that is new is written back at once, so it exists on disk from the
            // first run.
            Settings = Settings.Load(Paths.SettingsFile);
            bool firstRun = Settings.IsNew;
            if (firstRun) SaveSettings();

            invoker = new Control();
            // CreateControl forces the handle to exist now; BeginInvoke on this control is used
            // before any form is shown.
            invoker.CreateControl();
            msg = new MsgWindow(Paths.InstanceName + ".ipc");
            msg.Command += RunCommand;
            // Hotkey actions are posted to the UI thread through the invoker rather than run
            // inside the window message that reported the key.
            hotkeys = new HotkeyManager(msg.Handle, a => invoker.BeginInvoke(a));
            msg.Hotkey += id => hotkeys.OnHotkey(id);

            trayIcon = AppIcon.MakeIcon(SystemInformation.SmallIconSize.Width);
            var cm = new ContextMenuStrip { Font = new Font("Segoe UI", 9f), ShowImageMargin = false };
            var miLibrary = new ToolStripMenuItem("Фотоальбом",
                null, (_, _) => ShowLibrary(null)) { Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            miRegion = new ToolStripMenuItem("Сделать скриншот",
                null, (_, _) => StartCapture(250));
            miFull = new ToolStripMenuItem("Весь экран",
                null, (_, _) => CaptureFullScreen(250));
            miHistory = new ToolStripMenuItem("Последние ссылки");
            miCloudFolder = new ToolStripMenuItem("Мои скриншоты в Облаке",
                null, (_, _) => OpenCloudFolder());
            cm.Items.Add(miLibrary);
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(miRegion);
            cm.Items.Add(miFull);
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(miHistory);
            cm.Items.Add(new ToolStripMenuItem("Открыть папку скриншотов", null, (_, _) => OpenSaveFolder()));
            cm.Items.Add(miCloudFolder);
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(new ToolStripMenuItem("Настройки…", null, (_, _) => ShowSettings(null)));
            cm.Items.Add(new ToolStripMenuItem("О программе", null, (_, _) => ShowSettings("about")));
            cm.Items.Add(new ToolStripMenuItem("Выход", null, (_, _) => Exit()));
            // The menu is rebuilt on every opening, so shortcut labels, cloud visibility and
            // history always reflect the current settings.
            cm.Opening += (_, _) => FillMenu();

            tray = new NotifyIcon { Icon = trayIcon, Text = "SolleTor", ContextMenuStrip = cm, Visible = true };
            tray.MouseClick += (_, e) =>
            {
                // A left click on the tray icon takes the fastest route - straight to the area selection.
                if (e.Button == MouseButtons.Left) StartCapture(200);
            };
            RegisterHotkeys();

            // Autostart and file association are applied only when the app runs from its standard
            // home, not from a custom one.
            if (!Paths.Custom)
            {
                Installer.ApplyAutostart(Settings.Autostart);
                FileAssoc.Register();
            }

            Log.Write("запущена " + App.Version + " (" + (Environment.Is64BitProcess ? "x64" : "x86") +
                      "), команда «" + startCmd + "», дом " + Paths.Home);
            Log.Write("готова");

            // Deferred with BeginInvoke so the start command runs once the message loop is already
            // pumping. A "tray" start stays hidden, showing only the welcome on first run; any
            // other non-empty command is dispatched; an empty one opens the library and, on first
            // run, the welcome.
            invoker.BeginInvoke((Action)(() =>
            {
                if (startCmd == "tray")
                {
                    if (firstRun) Welcome(true);
                    return;
                }
                if (startCmd.Length > 0) RunCommand(startCmd);
                else { ShowLibrary(null); if (firstRun) Welcome(true); }
            }));
        }

        // ------ first run and hotkeys ------

        private void Welcome(bool firstRun)
        {
            // The hint names the area-capture hotkey, or points to the tray icon when that hotkey
            // is empty.
            var hk = Hotkey.Parse(Settings.HotkeyRegion);
            string keys = hk.IsEmpty ? "значок в трее" : hk.Display;
            Toast.Show(
                firstRun ? "SolleTor установлен и работает" : "SolleTor работает",
                "Нажмите " + keys + ", выделите область — и копируйте, сохраняйте или загружайте скриншот. " +
                "Фотоальбом — в меню значка у часов или ярлык «SolleTor».",
                null, false, 9000, null,
                new[] { new ToastAction("Сделать скриншот", () => StartCapture(300), false),
                        new ToastAction("Фотоальбом", () => ShowLibrary(null), false) });
        }

        /// <summary>
        /// Empty when every hotkey registered normally; otherwise names the combinations in
        /// hotkeys.Report that are caught by the manager's own hook.
        /// </summary>
        public string HotkeyWarning
        {
            get
            {
                if (!hotkeys.UsesHook) return "";
                return "Сочетание «" + string.Join("», «", hotkeys.Report) +
                       "» занято другой программой — SolleTor перехватывает его сам. Если клавиша не срабатывает, " +
                       "закройте другую программу для скриншотов или выберите другое сочетание.";
            }
        }

        private void RegisterHotkeys()
        {
            // Everything is unregistered first, so calling this again after a settings change
            // rebinds the same ids instead of adding duplicates.
            hotkeys.UnregisterAll();
            hotkeys.Register(HK_REGION, Hotkey.Parse(Settings.HotkeyRegion), () => StartCapture(0), "область");
            hotkeys.Register(HK_FULL, Hotkey.Parse(Settings.HotkeyFull), () => CaptureFullScreen(0), "весь экран");
            var hk = Hotkey.Parse(Settings.HotkeyRegion);
            // The tray tooltip shows the area-capture combination, for example "SolleTor — "
            // followed by its display text, or the bare name when none is set.
            tray.Text = hk.IsEmpty ? "SolleTor" : "SolleTor — " + hk.Display;
        }

        public void SuspendHotkeys()
        {
            hotkeys.UnregisterAll();
        }

        /// <summary>
        /// Registration reads the current Settings, so a hotkey change saved while suspended takes
        /// effect here.
        /// </summary>
        public void ResumeHotkeys()
        {
            RegisterHotkeys();
        }

        // ------ commands coming through the instance message window ------
        private void RunCommand(string cmd)
        {
            Log.Write("команда: " + cmd);
            // Prefixed commands carry a path after the bar; 7 and 5 are the lengths of "upload|"
            // and "open|". Commands that match nothing below are logged and ignored.
            if (cmd.StartsWith("upload|")) { UploadFile(cmd.Substring(7)); return; }
            if (cmd.StartsWith("open|")) { ShowLibrary(cmd.Substring(5)); return; }
            switch (cmd)
            {
                case "library": ShowLibrary(null); break;
                case "capture": StartCapture(0); break;
                case "fullscreen": CaptureFullScreen(0); break;
                case "settings": ShowSettings(null); break;
                case "exit": Exit(); break;
                case "show": Welcome(false); break;
            }
        }

        // ------ history ------

        private void FillMenu()
        {
            var rh = Hotkey.Parse(Settings.HotkeyRegion);
            var fh = Hotkey.Parse(Settings.HotkeyFull);
            miRegion.ShortcutKeyDisplayString = rh.IsEmpty ? "" : rh.Display;
            miFull.ShortcutKeyDisplayString = fh.IsEmpty ? "" : fh.Display;
            // The cloud folder item appears only while the cloud is connected.
            miCloudFolder.Visible = Settings.CloudConnected;

            miHistory.DropDownItems.Clear();
            var items = History.Load();
            // With no history a single disabled placeholder is shown; the loop below then adds
            // nothing.
            if (items.Count == 0)
                miHistory.DropDownItems.Add(new ToolStripMenuItem("Пока пусто — загрузите скриншот в Облако") { Enabled = false });
            // At most twelve entries are listed, taken in the order History.Load returns them.
            foreach (var (at, url, name) in items.Take(12))
            {
                // Entries from today show only the time, older ones the day and month too; the
                // saved name is preferred, with the URL as fallback.
                string label = (at.Date == DateTime.Today ? at.ToString("HH:mm") : at.ToString("dd.MM HH:mm"))
                             + "   " + (string.IsNullOrEmpty(name) ? url : name);
                miHistory.DropDownItems.Add(new ToolStripMenuItem(label, null, (_, _) =>
                {
                    Exporter.TextToClipboard(url);
                    Notify("Ссылка скопирована", url, 3500, false);
                }) { ToolTipText = "Щёлкните, чтобы скопировать ссылку" });
            }
        }

        // ------ capturing ------

        // The delays give the menu and its fading time to vanish before the screen is shot.
        public void StartCapture(int delayMs)
        {
            // If a selection overlay is already open, it is brought to the front instead of
            // starting a second capture.
            if (overlay != null && !overlay.IsDisposed)
            {
                overlay.ForceForeground();
                return;
            }
            if (capturing) return;
            capturing = true;
            // An open toast is hidden and the delay raised to at least 150 ms so it is not in the
            // shot; a request with delay 0 from a hotkey thus waits 150 ms.
            if (Toast.IsVisibleNow)
            {
                Toast.HideNow();
                delayMs = Math.Max(delayMs, 150);
            }
            Later(delayMs, () =>
            {
                try
                {
                    // Window rectangles and monitors are collected along with the bitmap of the
                    // whole virtual screen and handed to the overlay for the selection.
                    Rectangle screen = ScreenCapture.VirtualScreen;
                    List<Rectangle> windows = ScreenCapture.VisibleWindows(screen);
                    Bitmap shot = ScreenCapture.Capture(screen);
                    List<MonitorInfo> monitors = ScreenCapture.Monitors();
                    overlay = new Overlay(this, shot, screen, windows, monitors);
                    // OnOverlayClosed clears the field, which lets the next capture start.
                    overlay.FormClosed += OnOverlayClosed;
                    overlay.Show();
                    Log.Write("окно выделения открыто " + screen.Width + "×" + screen.Height);
                }
                catch (Exception ex)
                {
                    Log.Error("снимок", ex);
                    Notify("Не удалось сделать скриншот", ex.Message, 6000, true);
                    // On failure the field is reset, so a partly built overlay does not block
                    // later captures.
                    overlay = null;
                }
                finally
                {
                    // Runs on success and on failure alike, so a failed capture never leaves new
                    // requests locked out.
                    capturing = false;
                }
            });
        }

        public void CaptureFullScreen(int delayMs)
        {
            // Skipped while an area selection is open.
            if (overlay != null && !overlay.IsDisposed) return;
            if (Toast.IsVisibleNow)
            {
                Toast.HideNow();
                delayMs = Math.Max(delayMs, 150);
            }
            Later(delayMs, () =>
            {
                try
                {
                    Rectangle screen = ScreenCapture.VirtualScreen;
                    using (Bitmap shot = ScreenCapture.Capture(screen))
                    using (Bitmap img = Renderer.Compose(shot, new Rectangle(0, 0, screen.Width, screen.Height), Array.Empty<Shape>()))
                    {
                        // UniquePath picks a name that does not collide in the save folder; the
                        // file is saved first and then copied to the clipboard.
                        string path = Exporter.UniquePath(Settings.SaveFolder, Exporter.BaseName(null), Settings.Ext);
                        Exporter.Save(img, path, Settings.JpegQuality);
                        Exporter.ToClipboard(img);
                        Log.Write("весь экран сохранён " + path);
                        NotifySaved(path, "Весь экран сохранён и скопирован");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("снимок всего экрана", ex);
                    Notify("Не удалось сохранить снимок", ex.Message, 7000, true);
                }
            });
        }

        /// <summary>
        /// Runs the action at once for zero or negative delays, otherwise once after the delay on
        /// the UI thread.
        /// </summary>
        private void Later(int ms, Action a)
        {
            if (ms <= 0)
            {
                a();
                return;
            }
            var t = new Timer { Interval = ms };
            t.Tick += (_, _) =>
            {
                // The timer is stopped and disposed before the action, so it fires exactly once
                // even if the action throws.
                t.Stop();
                t.Dispose();
                a();
            };
            t.Start();
        }

        // ------ notifications ------

        public void Notify(string title, string text, int ms = 5000, bool error = false)
        {
            // Ordinary messages obey the notification setting; errors are always shown.
            if (!Settings.Notifications && !error) return;
            Toast.Show(title, text, null, error, ms, null, Array.Empty<ToastAction>());
        }

        public void NotifySaved(string path, string title)
        {
            // Unlike Notify, save confirmations are suppressed entirely when notifications are
            // off.
            if (!Settings.Notifications) return;
            // The folder is shortened by Util.FriendlyDir with a limit of 48.
            string text = Path.GetFileName(path) + "\nПапка: " + Util.FriendlyDir(Path.GetDirectoryName(path), 48);
            Toast.Show(title, text, null, false, 7000, () => ShowLibrary(path),
                new[] { new ToastAction("Открыть", () => ShowLibrary(path), false),
                        new ToastAction("Папка", () => Util.ShowInFolder(path), false),
                        new ToastAction("В Облако", () => UploadFile(path), false) });
        }

        // ------ cloud ------

        private void UploadFile(string path)
        {
            // Nothing is read or uploaded until the cloud is connected; if the user cancels the
            // connect dialog, the request is dropped.
            if (!EnsureCloud(null)) return;
            try
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // These formats are uploaded byte for byte under their own name; anything else is
                // decoded and re-encoded as PNG with the extension replaced.
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp")
                {
                    Upload(File.ReadAllBytes(path), Path.GetFileName(path), CloudPurpose.Link, null, null);
                    return;
                }
                byte[] png;
                // A file that is not an image makes Image.FromFile throw, which ends in the error
                // toast below.
                using (Image src = Image.FromFile(path))
                using (var bmp = new Bitmap(src))
                {
                    png = Exporter.EncodePng(bmp);
                }
                Upload(png, Path.GetFileNameWithoutExtension(path) + ".png", CloudPurpose.Link, null, null);
            }
            catch (Exception ex)
            {
                Log.Error("загрузка файла", ex);
                Notify("Не удалось загрузить", ex.Message, 7000, true);
            }
        }

        public bool EnsureCloud(IWin32Window owner)
        {
            // Returns true without any UI when already connected.
            if (Settings.CloudConnected) return true;
            using (var form = new CloudConnectForm(Settings, "Чтобы получить ссылку на скриншот, подключите Облако — это один раз."))
            {
                // With no owner window, the dialog is made topmost so it is not hidden behind
                // other windows.
                if (owner == null) form.TopMost = true;
                bool ok = form.ShowDialog(owner) == DialogResult.OK;
                // Settings are saved only when the user confirms the connection.
                if (ok) SaveSettings();
                return ok;
            }
        }

        public void ShowLibrary(string openPath)
        {
            // Only one library window exists; closing it clears the field so the next call builds
            // a new one.
            if (library == null || library.IsDisposed)
            {
                library = new LibraryForm(this);
                library.FormClosed += (_, _) => library = null;
            }
            bool wasVisible = library.Visible;
            if (!wasVisible) library.Show();
            if (library.WindowState == FormWindowState.Minimized)
                library.WindowState = FormWindowState.Normal;
            library.Activate();
            // When Activate did not bring the window to the foreground, toggling TopMost on and
            // off raises it above other windows without leaving it pinned.
            if (Native.GetForegroundWindow() != library.Handle)
            {
                library.TopMost = true;
                library.TopMost = false;
            }
            // A library that was hidden before this call is told so through the second argument of
            // OpenFile.
            if (!string.IsNullOrEmpty(openPath))
                library.OpenFile(openPath, !wasVisible);
        }

        public void UploadAlbum(List<Photo> photos, string album, int maxSide)
        {
            // Address, token and target folder are read on the UI thread before the worker starts;
            // the worker uses only these copies.
            Settings st = Settings;
            string url = st.CloudUrl;
            string token = st.CloudToken;
            string folder = CloudClient.JoinPath("/Фото", album);
            Toast toast = Toast.ShowProgress("Загрузка альбома в Облако…",
                album + " — " + photos.Count + " " + Util.Plural(photos.Count, "файл", "файла", "файлов"));
            UiTask.Then(Task.Run(() =>
            {
                var client = new CloudClient(url, token);
                int failed = 0;
                for (int i = 0; i < photos.Count; i++)
                {
                    // The loop index is copied so each progress callback posts the photo it
                    // belongs to, not the loop's later value.
                    int index = i;
                    try
                    {
                        var (data, fileName) = PhotoOps.ForUpload(photos[i], maxSide);
                        client.Upload(CloudClient.JoinPath(folder, fileName), data, pr =>
                        {
                            // Overall progress is completed photos plus the current photo's
                            // fraction, divided by the total; half of the third of four photos
                            // gives (2 + 0.5) / 4 = 0.625.
                            invoker.BeginInvoke((Action)(() => toast.SetProgress((index + pr) / photos.Count)));
                        }, "skip");
                    }
                    catch (CloudException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("альбом: " + photos[i].Path, ex);
                        failed++;
                    }
                }
                // The shared folder link and the skipped count are returned together once every
                // photo has been tried.
                return (client.ShareFolder(folder), failed);
            }), invoker, t =>
            {
                // A faulted task ends here, including a rethrown CloudException.
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    Exception ex = t.Exception?.InnerException ?? new Exception("неизвестная ошибка");
                    Log.Error("загрузка альбома", ex);
                    // An unauthorized answer clears the stored token and saves it, so the retry
                    // goes through EnsureCloud again.
                    if (ex is CloudException ce && ce.Unauthorized)
                    {
                        st.CloudToken = "";
                        SaveSettings();
                    }
                    Toast.Show("Альбом не загружен", ex.Message, null, true, 0, null,
                        new[] { new ToastAction("Повторить", () =>
                        {
                            // A retry re-uploads the same photos with the same album name and size
                            // limit.
                            if (EnsureCloud(null)) UploadAlbum(photos, album, maxSide);
                        }, false) });
                    return;
                }
                var (link, failedCount) = t.Result;
                History.Add(link, album);
                Exporter.TextToClipboard(link);
                Log.Write("альбом загружен " + folder + " → " + link);
                Toast.Show("Альбом в Облаке, ссылка скопирована",
                    album + (failedCount > 0 ? " (не загрузилось: " + failedCount + ")" : ""),
                    link, failedCount > 0, 9000, () => Util.Open(link),
                    new[] { new ToastAction("Открыть", () => Util.Open(link), false),
                            new ToastAction("Копировать", () => Exporter.TextToClipboard(link), true) });
            });
        }

        public void Upload(byte[] png, string name, CloudPurpose purpose, string target, string cloudFolder = null)
        {
            Settings st = Settings;
            string url = st.CloudUrl;
            string token = st.CloudToken;
            // An explicit cloud folder wins over the default one from Settings.
            string folder = cloudFolder ?? st.CloudFolder;
            Toast toast = Toast.ShowProgress("Загрузка в Облако…", name);
            UiTask.Then(Task.Run(() =>
                new CloudClient(url, token).UploadAndShare(folder, name, png, p =>
                {
                    invoker.BeginInvoke((Action)(() => toast.SetProgress(p)));
                })), invoker, t =>
            {
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    // A missing inner exception is replaced by a generic one, so UploadFailed
                    // always gets a message to show.
                    UploadFailed(t.Exception?.InnerException ?? new Exception("неизвестная ошибка"),
                                 png, name, purpose, target, cloudFolder);
                    return;
                }
                var result = t.Result;
                // Settings.LinkType "page" picks the second link of the result, any other value
                // the first; history is named after the file name in the third item.
                string link = st.LinkType == "page" ? result.Item2 : result.Item1;
                History.Add(link, Path.GetFileName(result.Item3));
                Log.Write("загружено " + result.Item3 + " → " + link);
                // Search always passes the first link of the result, escaped, to the search
                // service chosen in Settings.
                if (purpose == CloudPurpose.Search)
                {
                    string escaped = Uri.EscapeDataString(result.Item1);
                    Util.Open(st.Search == "yandex"
                        ? "https://yandex.ru/images/search?rpt=imageview&url=" + escaped
                        : "https://lens.google.com/uploadbyurl?url=" + escaped);
                    Toast.Show("Ищем похожие изображения", "Результаты откроются в браузере.", link, false, 5000, null,
                        Array.Empty<ToastAction>());
                    return;
                }
                // A Share with target "link" falls through to the clipboard path below; any other
                // target opens the share URL.
                if (purpose == CloudPurpose.Share && target != "link")
                {
                    Util.Open(ShareUrl(target, link));
                    Toast.Show("Ссылка готова", "Откроется окно отправки.", link, false, 6000, null,
                        new[] { new ToastAction("Копировать", () => Exporter.TextToClipboard(link), true) });
                    return;
                }
                // The clipboard is tried only when link copying is on or the purpose is Share; the
                // title tells whether the copy succeeded.
                bool copied = (st.CopyLink || purpose == CloudPurpose.Share) && Exporter.TextToClipboard(link);
                if (copied) Log.Write("ссылка в буфере обмена");
                Toast.Show(copied ? "Ссылка скопирована" : "Скриншот загружен", "Вставьте её в сообщение через Ctrl+V.",
                    link, false, 9000, () => Util.Open(link),
                    new[] { new ToastAction("Открыть", () => Util.Open(link), false),
                            new ToastAction("Копировать", () => Exporter.TextToClipboard(link), true) });
            });
        }

        private void UploadFailed(Exception ex, byte[] png, string name, CloudPurpose purpose, string target, string cloudFolder)
        {
            Log.Error("загрузка в Облако", ex);
            // An unauthorized error clears and saves the token, as in the album upload.
            if (ex is CloudException ce && ce.Unauthorized)
            {
                Settings.CloudToken = "";
                SaveSettings();
            }
            Toast.Show("Не удалось загрузить", ex.Message, null, true, 0, null,
                new[] { new ToastAction("Повторить", () =>
                        {
                            // The retry re-runs EnsureCloud, then repeats the upload with the same
                            // bytes, name, purpose, target and folder.
                            if (EnsureCloud(null)) Upload(png, name, purpose, target, cloudFolder);
                        }, false),
                        new ToastAction("Сохранить файл", () => SaveBytes(png, name), false) });
        }

        /// <summary>
        /// The link is escaped once and placed in the target's share URL; an unknown target gets
        /// the link itself back.
        /// </summary>
        private static string ShareUrl(string target, string link)
        {
            string escaped = Uri.EscapeDataString(link);
            switch (target)
            {
                case "telegram": return "https://t.me/share/url?url=" + escaped;
                case "whatsapp": return "https://wa.me/?text=" + escaped;
                case "vk": return "https://vk.com/share.php?url=" + escaped;
                case "x": return "https://x.com/intent/tweet?url=" + escaped;
                case "mail": return "mailto:?subject=" + Uri.EscapeDataString("Скриншот") + "&body=" + escaped;
                default: return link;
            }
        }

        // ------ saving and folders ------

        private void SaveBytes(byte[] png, string name)
        {
            try
            {
                // The original name is kept without its extension and saved as .png in the save
                // folder under a non-colliding path.
                string path = Exporter.UniquePath(Settings.SaveFolder, Path.GetFileNameWithoutExtension(name), ".png");
                File.WriteAllBytes(path, png);
                NotifySaved(path, "Скриншот сохранён");
            }
            catch (Exception ex)
            {
                Notify("Не удалось сохранить", ex.Message, 7000, true);
            }
        }

        private void OpenSaveFolder()
        {
            try
            {
                // The folder is created first, so it can be opened even before the first save.
                Directory.CreateDirectory(Settings.SaveFolder);
                Util.Open(Settings.SaveFolder);
            }
            catch (Exception ex)
            {
                Notify("Папка недоступна", ex.Message, 6000, true);
            }
        }

        private void OpenCloudFolder()
        {
            try
            {
                Util.Open(CloudClient.FolderUrl(Settings.CloudUrl, Settings.CloudFolder));
            }
            catch (Exception ex)
            {
                Notify("Облако", ex.Message, 6000, true);
            }
        }

        // ------ settings ------

        public void ShowSettings(string tab)
        {
            // Only one settings window exists; a second request activates it, ignoring the
            // requested tab.
            if (settingsForm != null && !settingsForm.IsDisposed)
            {
                settingsForm.Activate();
                return;
            }
            settingsForm = new SettingsForm(this, tab);
            settingsForm.FormClosed += (_, _) => settingsForm = null;
            settingsForm.Show();
            settingsForm.Activate();
        }

        public void ApplySettings(Settings edited)
        {
            // Color and LastSaveDir keep their live values rather than those from the edited copy.
            edited.Color = Settings.Color;
            edited.LastSaveDir = Settings.LastSaveDir;
            Settings.CopyFrom(edited);
            SaveSettings();
            // Hotkeys and autostart are reapplied at once, so a change needs no restart.
            RegisterHotkeys();
            if (!Paths.Custom) Installer.ApplyAutostart(Settings.Autostart);
            Log.Write("настройки сохранены");
        }

        public void SaveSettings()
        {
            try
            {
                // Save errors are logged and never thrown to the caller.
                Settings.Save(Paths.SettingsFile);
            }
            catch (Exception ex)
            {
                Log.Error("сохранение настроек", ex);
            }
        }

        // ------ shutdown ------

        public void Exit()
        {
            Log.Write("выход");
            // Set before the windows close, so code that checks Exiting during the close can see
            // the app is shutting down.
            Exiting = true;
            try
            {
                // A failure closing the library is logged and does not stop the rest of the
                // shutdown.
                library?.Close();
                library?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("закрытие фотоальбома", ex);
            }
            try
            {
                // Errors while closing the overlay are ignored, so shutdown continues.
                overlay?.Close();
            }
            catch
            {
            }
            Toast.HideNow();
            hotkeys.Dispose();
            // The icon is hidden before disposal so it leaves the tray at once.
            tray.Visible = false;
            tray.Dispose();
            msg.Dispose();
            // Ends this context's message loop, which lets Application.Run return.
            ExitThread();
        }

        private void OnOverlayClosed(object sender, FormClosedEventArgs e)
        {
            // The field is cleared before Dispose, so StartCapture sees no overlay even while the
            // old one is being disposed.
            Overlay closed = overlay;
            overlay = null;
            closed?.Dispose();
        }
    }
}
