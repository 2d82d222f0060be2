using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolleTor
{
    sealed class LibraryForm : Form
    {
        readonly IAppHost app;
        readonly Settings st;
        public readonly Library Lib;
        readonly ThumbCache thumbs;
        readonly ThumbGrid grid;
        readonly NavList nav = new NavList();
        readonly Panel topBar = new Panel();
        readonly Panel bottomBar = new Panel();
        readonly Panel body = new Panel();
        readonly TextBox search = new TextBox();
        readonly Label lStatus = new Label(), lSel = new Label();
        readonly FlatSlider sSize = new FlatSlider();
        readonly FlowLayoutPanel selButtons = new FlowLayoutPanel();
        /// <summary>
        /// Debounces search: each keystroke restarts the timer, and the grid regroups only after a
        /// 300 ms pause.
        /// </summary>
        readonly Timer searchTimer = new Timer { Interval = 300 };
        ViewerPanel viewer;
        FlatButton bStarFilter;
        readonly List<FlatButton> toolButtons = new List<FlatButton>();
        /// <summary>
        /// Holds "all", "star", "video", an Album or a PhotoFolder. "newalbum" is never kept here.
        /// Regroup's default branch serves both "all" and a PhotoFolder: it lists every folder and
        /// only scrolls to the selected one.
        /// </summary>
        object navTag = "all";
        bool dirty, starOnly, shownOnce, hintShown;
        bool compact;
        FlowLayoutPanel toolsPanel;
        Photo returnTo;
        internal bool NoActivate;
        protected override bool ShowWithoutActivation => NoActivate;
        bool viewOnly;

        public ThumbGrid Grid => grid;
        public NavList Nav => nav;
        public ViewerPanel Viewer => viewer;

        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
        public static void SetCue(TextBox tb, string text)
        {
            // wParam 1 keeps the cue banner visible even while the box has focus. This needs the
            // handle, so it runs from OnHandleCreated.
            SendMessage(tb.Handle, 0x1501, (IntPtr)1, text);   // EM_SETCUEBANNER
        }

        public LibraryForm(IAppHost app)
        {
            this.app = app;
            st = app.Settings;
            Text = "SolleTor — фотоальбом";
            Icon = AppIcon.MakeIcon(32);
            Font = Theme.Normal;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            RestoreSavedBounds();
            thumbs = new ThumbCache(360, 3);
            grid = new ThumbGrid(thumbs) { Dock = DockStyle.Fill, CellSize = st.ThumbSize };
            Lib = new Library(st);

            BuildLayout();
            Lib.Changed += OnLibraryChanged;
            Lib.Progress += t => lStatus.Text = t;
            grid.SelectionChanged += UpdateSelectionBar;
            grid.Open += p => OpenViewer(grid.Items.ToList(), p);
            grid.MenuRequested += pt => GridMenu().Show(grid, pt);
            grid.GroupAction += GroupAction;
            grid.DeleteRequested += () => DeletePhotos(grid.SelectedInOrder());
            grid.StarRequested += () => StarSelected();
            nav.SelectedChanged += NavSelected;
            nav.MenuRequested += NavMenu;
            searchTimer.Tick += (_, _) => { searchTimer.Stop(); Regroup(false); };
        }

        float Sc => Theme.Scale;
        /// <summary>
        /// Scales a design size by Theme.Scale and rounds it. At scale 1.5, S(56) is 84.
        /// </summary>
        int S(float v) => (int)Math.Round(v * Sc);

        void RestoreSavedBounds()
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Default placement as fractions of the primary working area. For a 1920×1040 area
            // this gives x 160, y 74, width 1600, height 891.
            Rectangle b = new Rectangle(wa.X + wa.Width / 12, wa.Y + wa.Height / 14,
                wa.Width * 5 / 6, wa.Height * 6 / 7);
            var parts = st.LibraryBounds.Split(',');
            // Expected format is "x,y,w,h,m". Only the first four fields must parse as integers.
            // The maximized flag is applied even when the rectangle itself is rejected below.
            if (parts.Length >= 5 && parts.Take(4).All(x => int.TryParse(x, out _)))
            {
                var saved = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                // A saved rectangle is used only if it overlaps some screen's working area and is
                // larger than 400×300. This keeps the window from reopening off-screen or tiny.
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved)) && saved.Width > 400 && saved.Height > 300) b = saved;
                if (parts[4] == "1") WindowState = FormWindowState.Maximized;
            }
            Bounds = b;
        }

        void BuildLayout()
        {
            // ----- верхняя полоса -----
            topBar.Dock = DockStyle.Top;
            topBar.Height = S(56);
            topBar.BackColor = Theme.Panel;

            var pic = new PictureBox { Image = AppIcon.Render(S(28)), SizeMode = PictureBoxSizeMode.CenterImage, Width = S(40), Height = S(56), Dock = DockStyle.Left };
            var title = new Label { Text = "SolleTor", Font = Theme.Big, AutoSize = false, Width = S(118), Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft };

            var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(S(4), S(11), 0, 0) };
            var bImport = new FlatButton(Glyphs.Import, "Импорт", "Скопировать фото с флешки, карты памяти или из папки");
            var bShot = new FlatButton(Glyphs.Screenshot, "Скриншот", "Сделать скриншот (PrtScn)");
            var bShow = new FlatButton(Glyphs.Play, "Слайд-шоу", "Показать текущие фото во весь экран");
            var bCollage = new FlatButton(Glyphs.Collage, "Коллаж", "Коллаж из выбранных фото");
            var bDup = new FlatButton(Glyphs.Duplicate, "Дубликаты", "Найти одинаковые и почти одинаковые фото");
            var bFolders = new FlatButton(Glyphs.Folder, "Папки", "Какие папки смотреть (диспетчер папок)");
            var bSettings = new FlatButton(Glyphs.Settings, "", "Настройки программы");
            bImport.Click += (_, _) => ShowImport();
            bShot.Click += (_, _) => TakeScreenshot();
            bShow.Click += (_, _) => Slideshow(grid.SelectedInOrder().Count > 1 ? grid.SelectedInOrder() : grid.Items.ToList(), 0, true);
            bCollage.Click += (_, _) => ShowCollage(grid.SelectedInOrder());
            bDup.Click += (_, _) => ShowDuplicates();
            bFolders.Click += (_, _) => ShowFolders();
            bSettings.Click += (_, _) => app.ShowSettings(null);
            tools.Controls.AddRange(new Control[] { bImport, bShot, bShow, bCollage, bDup, bFolders });
            toolButtons.AddRange(new[] { bImport, bShot, bShow, bCollage, bDup, bFolders });
            // Tag keeps the full caption so compact mode can blank Caption and restore it later.
            // bSettings is not in toolButtons and always stays icon-only.
            foreach (var b in toolButtons) b.Tag = b.Caption;
            toolsPanel = tools;

            var rightTop = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, S(12), S(12), 0) };
            bStarFilter = new FlatButton(Glyphs.Star, "", "Показывать только фото со звездой");
            bStarFilter.Click += (_, _) => { starOnly = !starOnly; bStarFilter.Checked = starOnly; bStarFilter.Glyph = starOnly ? Glyphs.StarFill : Glyphs.Star; bStarFilter.GlyphColor = starOnly ? Theme.Star : null; Regroup(false); };
            var searchHost = new Panel { Width = S(260), Height = S(32), BackColor = Theme.Bg, Padding = new Padding(S(10), S(7), S(8), 0), Margin = new Padding(S(6), 0, 0, 0) };
            search.BorderStyle = BorderStyle.None;
            search.BackColor = Theme.Bg;
            search.Dock = DockStyle.Fill;
            search.Font = Theme.UiFont(10);
            search.TextChanged += (_, _) => { searchTimer.Stop(); searchTimer.Start(); };
            searchHost.Controls.Add(search);
            rightTop.Controls.Add(bSettings);
            rightTop.Controls.Add(bStarFilter);
            rightTop.Controls.Add(searchHost);
            var line1 = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };
            // Docked controls are laid out in reverse order of adding, so the last one added
            // claims its edge first. Here line1 takes the bottom, pic the far left, title next to
            // it, rightTop the right, and tools fills what remains. Changing the Add order changes
            // the layout.
            topBar.Controls.Add(tools);
            topBar.Controls.Add(rightTop);
            topBar.Controls.Add(title);
            topBar.Controls.Add(pic);
            topBar.Controls.Add(line1);

            // ----- нижняя полоса (выбор и отдача) -----
            bottomBar.Dock = DockStyle.Bottom;
            bottomBar.Height = S(52);
            bottomBar.BackColor = Theme.Panel;
            var line2 = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
            lSel.AutoSize = false; lSel.Width = S(150); lSel.Dock = DockStyle.Left; lSel.TextAlign = ContentAlignment.MiddleLeft;
            lSel.Padding = new Padding(S(14), 0, 0, 0); lSel.Font = Theme.Bold;
            selButtons.Dock = DockStyle.Fill; selButtons.WrapContents = false; selButtons.Padding = new Padding(0, S(10), 0, 0);
            var bStar = new FlatButton(Glyphs.Star, "", "Звезда — в избранное (Ctrl+8)");
            var bLeft = new FlatButton(Glyphs.RotateLeft, "", "Повернуть влево") { MirrorGlyph = true };
            var bRight = new FlatButton(Glyphs.RotateRight, "", "Повернуть вправо");
            var bAlbum = new FlatButton(Glyphs.Album, "В альбом", "Добавить в альбом");
            var bExport = new FlatButton(Glyphs.Export, "Экспорт", "Сохранить копии (размер, качество, водяной знак)");
            var bPrint = new FlatButton(Glyphs.Print, "", "Печать");
            var bCol = new FlatButton(Glyphs.Collage, "", "Коллаж из выбранных");
            var bDel = new FlatButton(Glyphs.Delete, "", "Удалить в корзину (Delete)");
            var bCloud = new FlatButton(Glyphs.Cloud, "В Облако", "Загрузить в Облако и получить ссылку") { Accent = true };
            bStar.Click += (_, _) => StarSelected();
            bLeft.Click += (_, _) => RotateSelected(270);
            bRight.Click += (_, _) => RotateSelected(90);
            bAlbum.Click += (_, _) => AddToAlbumMenu(grid.SelectedInOrder(), bAlbum);
            bExport.Click += (_, _) => ExportPhotos(grid.SelectedInOrder());
            bPrint.Click += (_, _) => PrintPhotos(grid.SelectedInOrder());
            bCol.Click += (_, _) => ShowCollage(grid.SelectedInOrder());
            bDel.Click += (_, _) => DeletePhotos(grid.SelectedInOrder());
            bCloud.Click += (_, _) => UploadPhotos(grid.SelectedInOrder());
            selButtons.Controls.AddRange(new Control[] { bStar, bLeft, bRight, bAlbum, bExport, bPrint, bCol, bDel, bCloud });
            var rightBottom = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, S(12), S(12), 0) };
            lStatus.AutoSize = false; lStatus.Width = S(240); lStatus.Height = S(26);
            lStatus.TextAlign = ContentAlignment.MiddleRight; lStatus.ForeColor = Theme.Muted; lStatus.Font = Theme.Small;
            lStatus.AutoEllipsis = true;
            sSize.Minimum = 80; sSize.Maximum = 260; sSize.Value = st.ThumbSize; sSize.Width = S(130);
            sSize.ValueChanged += () => { grid.CellSize = (int)sSize.Value; st.ThumbSize = grid.CellSize; };
            rightBottom.Controls.Add(lStatus);
            rightBottom.Controls.Add(sSize);
            bottomBar.Controls.Add(selButtons);
            bottomBar.Controls.Add(rightBottom);
            bottomBar.Controls.Add(lSel);
            bottomBar.Controls.Add(line2);

            // ----- тело: боковая панель + таблица -----
            body.Dock = DockStyle.Fill;
            nav.Dock = DockStyle.Left;
            nav.Width = S(240);
            var vline = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Border };
            body.Controls.Add(grid);
            body.Controls.Add(vline);
            body.Controls.Add(nav);

            // Same docking rule: topBar is added last so it spans the full width at the top,
            // bottomBar comes next, and body fills the rest. In body, nav is added after grid for
            // the same reason, so nav is leftmost and the vertical line sits between it and the
            // grid.
            Controls.Add(body);
            Controls.Add(bottomBar);
            Controls.Add(topBar);
            UpdateSelectionBar();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (toolsPanel == null || toolButtons.Count == 0) return;
            // Width needed to show every caption: measured text width plus a fixed S(48) per
            // button. Below that the buttons switch to glyphs only.
            int need = toolButtons.Sum(b => TextRenderer.MeasureText((string)b.Tag, b.Font).Width + S(48));
            bool c = toolsPanel.ClientSize.Width < need;
            // Captions are rewritten only when the compact state actually flips, not on every
            // resize.
            if (c == compact) return;
            compact = c;
            foreach (var b in toolButtons)
            {
                b.Caption = compact ? "" : (string)b.Tag;
                // An icon-only button with no tooltip gets its caption as the tooltip, so it still
                // identifies itself.
                if (compact && string.IsNullOrEmpty(b.Tip)) b.Tip = (string)b.Tag;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SetCue(search, "Поиск: имя, подпись, метка, дата…");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (shownOnce) return;
            shownOnce = true;
            OnResize(EventArgs.Empty);   // размер окна задан до раскладки: узкая полоса инструментов — сразу значками
            grid.EmptyText = "Ищу фото…";
            // The library opens only after the first show, so the window appears before scanning
            // starts. EmptyText is set first so the grid does not claim there are no photos.
            Lib.Open();
        }

        // ------------- библиотека -------------
        void OnLibraryChanged()
        {
            // смотрите фото в лайтбоксе — перестраивать таблицу сейчас нельзя: всё снова прыгнет
            if (viewer != null && viewer.Visible) { dirty = true; RebuildNav(); return; }
            RebuildNav();
            Regroup(true);
        }
        public void MarkDirty() => dirty = true;

        void RebuildNav()
        {
            var items = new List<NavItem>();
            int total = Lib.Photos.Count, inStar = Lib.Photos.Values.Count(p => p.Star), inVideo = Lib.Photos.Values.Count(p => p.Video);
            items.Add(new NavItem { Text = "Фото", Header = true });
            items.Add(new NavItem { Text = "Все фото", Count = total.ToString(), Glyph = Glyphs.Picture, Tag = "all" });
            items.Add(new NavItem { Text = "Избранное", Count = inStar > 0 ? inStar.ToString() : "", Glyph = Glyphs.StarFill, Tag = "star" });
            // The screenshots folder is matched by path ignoring case and a trailing backslash.
            var shots = Lib.Folders.FirstOrDefault(f => string.Equals(f.Path.TrimEnd('\\'), Lib.ScreenshotsDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            if (shots != null) items.Add(new NavItem { Text = "Скриншоты", Count = shots.Items.Count.ToString(), Glyph = Glyphs.Screenshot, Tag = shots });
            if (inVideo > 0) items.Add(new NavItem { Text = "Видео", Count = inVideo.ToString(), Glyph = Glyphs.Video, Tag = "video" });
            items.Add(new NavItem { Text = "Альбомы", Header = true });
            foreach (var a in Lib.Albums.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
                items.Add(new NavItem { Text = a.Name, Count = Lib.AlbumPhotos(a).Count.ToString(), Glyph = Glyphs.Album, Tag = a });
            items.Add(new NavItem { Text = "Новый альбом…", Glyph = Glyphs.Add, Tag = "newalbum" });
            // Folders are grouped under headers by the year of Last, newest year first.
            foreach (var yg in Lib.Folders.GroupBy(f => f.Last.Year).OrderByDescending(g => g.Key))
            {
                items.Add(new NavItem { Text = "Папки · " + yg.Key, Header = true });
                foreach (var f in yg) items.Add(new NavItem { Text = f.Name, Count = f.Items.Count.ToString(), Glyph = Glyphs.Folder, Tag = f });
            }
            // Rebuilding yields new NavItems, so the highlight is restored by matching tags with
            // SameTag rather than by reference.
            nav.SetItems(items, i => SameTag(i.Tag, navTag));
            // If nothing matched the previous tag, this falls back to items[1], the "Все фото"
            // entry. items[0] is always the "Фото" header.
            if (nav.Selected == null) nav.Select(items[1], false);
        }

        /// <summary>
        /// Folders match by path (case-insensitive) and albums by Id, so a selection survives when
        /// those objects are replaced by new instances. Strings such as "all" or "star" compare by
        /// value.
        /// </summary>
        static bool SameTag(object a, object b)
        {
            if (a is PhotoFolder fa && b is PhotoFolder fb) return string.Equals(fa.Path, fb.Path, StringComparison.OrdinalIgnoreCase);
            if (a is Album aa && b is Album ab) return aa.Id == ab.Id;
            return Equals(a, b);
        }

        string Sub(IReadOnlyList<Photo> items, string path)
        {
            // An empty list shows only the path, or an empty string when there is no path.
            if (items.Count == 0) return path ?? "";
            var first = items.Min(p => p.Taken); var last = items.Max(p => p.Taken);
            // One day shows a single date. Within one year the first date omits the year. Across
            // years only months and years are shown. Empty parts are dropped from the joined line.
            string period = first.Date == last.Date ? first.ToString("d MMMM yyyy", Ru)
                : first.Year == last.Year ? first.ToString("d MMMM", Ru) + " — " + last.ToString("d MMMM yyyy", Ru)
                : first.ToString("MMMM yyyy", Ru) + " — " + last.ToString("MMMM yyyy", Ru);
            int vids = items.Count(p => p.Video);
            string counts = items.Count + " " + Util.Plural(items.Count, "файл", "файла", "файлов") + (vids > 0 ? ", видео: " + vids : "");
            return string.Join("   ·   ", new[] { counts, period, path }.Where(s => !string.IsNullOrEmpty(s)));
        }

        void Regroup(bool keepScroll)
        {
            dirty = false;
            var words = Library.Words(search.Text);
            var groups = new List<GridGroup>();
            GridGroup scrollTo = null;
            switch (navTag)
            {
                case string s when s == "star":
                    {
                        var items = Lib.Starred.Where(p => (!starOnly || p.Star) && Library.Matches(p, words)).OrderByDescending(p => p.Taken).ToList();
                        groups.Add(new GridGroup { Title = "Избранное", Sub = Sub(items, "фото со звездой"), Items = items });
                        break;
                    }
                case string s when s == "video":
                    {
                        var items = Lib.All.Where(p => p.Video && (!starOnly || p.Star) && Library.Matches(p, words)).OrderByDescending(p => p.Taken).ToList();
                        groups.Add(new GridGroup { Title = "Видео", Sub = Sub(items, null), Items = items });
                        break;
                    }
                case Album album:
                    {
                        // Album photos keep the album's own order and are not sorted by date.
                        var items = Lib.AlbumPhotos(album).Where(p => (!starOnly || p.Star) && Library.Matches(p, words)).ToList();
                        groups.Add(new GridGroup { Title = album.Name, Sub = Sub(items, "альбом"), Items = items, Source = album });
                        break;
                    }
                default:
                    foreach (var f in Lib.Folders)
                    {
                        var items = f.Items.Where(p => (!starOnly || p.Star) && Library.Matches(p, words)).ToList();
                        // Folders with no matching photos are left out instead of showing empty
                        // groups.
                        if (items.Count == 0) continue;
                        var g = new GridGroup { Title = f.Name, Sub = Sub(items, f.Path), Items = items, Source = f };
                        groups.Add(g);
                        if (navTag is PhotoFolder sel && string.Equals(sel.Path, f.Path, StringComparison.OrdinalIgnoreCase)) scrollTo = g;
                    }
                    break;
            }

            // Checked in order: the "searching" text appears only while the first scan has found
            // nothing. A search or star filter with no hits takes precedence over view-specific
            // hints.
            grid.EmptyText = Lib.Scanning && Lib.Photos.Count == 0 ? "Ищу фото…"
                : words.Length > 0 || starOnly ? "Ничего не нашлось"
                : navTag is Album ? "В альбоме пока пусто.\nВыберите фото и нажмите «В альбом»."
                : navTag as string == "star" ? "Отметьте лучшие фото звездой (Ctrl+8) — они соберутся здесь."
                : "Фото не найдены.\nНажмите «Папки», чтобы выбрать, где искать, или «Импорт», чтобы скопировать с флешки.";
            // When a folder is being scrolled to, the current scroll position is not kept, because
            // ScrollToGroup moves it anyway.
            grid.SetGroups(groups, keepScroll && scrollTo == null);
            if (scrollTo != null) grid.ScrollToGroup(scrollTo);
            // returnTo is set by CloseViewer. It is consumed only after the groups are rebuilt, so
            // the photo last seen in the viewer is selected in the new grid.
            if (returnTo != null) { grid.Select(returnTo); returnTo = null; }
            UpdateSelectionBar();
        }

        void NavSelected(NavItem item)
        {
            // "Новый альбом…" is an action, not a view. On cancel, RebuildNav moves the highlight
            // back to the previous tag. On success, the current grid selection is put into the new
            // album, which then becomes the view.
            if (item.Tag as string == "newalbum")
            {
                var name = Ask.Text(this, "Новый альбом", "Название альбома:", "Альбом " + DateTime.Now.ToString("d MMMM", Ru));
                if (name != null)
                {
                    var a = Lib.CreateAlbum(name);
                    var sel = grid.SelectedInOrder();
                    if (sel.Count > 0) Lib.AddToAlbum(a, sel);
                    navTag = a;
                    RebuildNav();
                }
                else RebuildNav();
                Regroup(false);
                return;
            }
            navTag = item.Tag;
            // Choosing another view closes the lightbox, so the rebuilt grid is visible.
            if (viewer != null && viewer.Visible) CloseViewer();
            Regroup(false);
        }

        void NavMenu(NavItem item, Point pt)
        {
            var m = new ContextMenuStrip { Font = Theme.Normal, ShowImageMargin = false };
            // An item's click may still run after Closed, so the menu is disposed after it.
            m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));
            switch (item.Tag)
            {
                case Album al:
                    m.Items.Add("Слайд-шоу", null, (_, _) => Slideshow(Lib.AlbumPhotos(al), 0, true));
                    m.Items.Add("Загрузить альбом в Облако…", null, (_, _) => UploadPhotos(Lib.AlbumPhotos(al), al.Name));
                    m.Items.Add("Переименовать…", null, (_, _) => {
                        var name = Ask.Text(this, "Переименовать альбом", "Новое название:", al.Name);
                        if (name == null) return;
                        al.Name = name; Lib.ScheduleSave(); RebuildNav(); Regroup(true);
                    });
                    m.Items.Add("Удалить альбом (фото останутся)", null, (_, _) => {
                        if (!Ask.Yes(this, "Удалить альбом «" + al.Name + "»? Сами фото останутся на месте.")) return;
                        Lib.DeleteAlbum(al); navTag = "all"; RebuildNav(); Regroup(false);
                    });
                    break;
                case PhotoFolder fo:
                    m.Items.Add("Слайд-шоу", null, (_, _) => Slideshow(fo.Items, 0, true));
                    m.Items.Add("Открыть в Проводнике", null, (_, _) => Util.Open(fo.Path));
                    m.Items.Add("Загрузить папку в Облако…", null, (_, _) => UploadPhotos(fo.Items, fo.Name));
                    m.Items.Add(new ToolStripSeparator());
                    m.Items.Add("Не показывать эту папку", null, (_, _) => {
                        // The folder is stored without a trailing backslash, then the roots are
                        // reapplied with the enlarged exclusion list and settings are saved.
                        var exc = Lib.Excluded; exc.Add(fo.Path.TrimEnd('\\'));
                        Lib.SetRoots(Lib.Roots, exc);
                        app.SaveSettings();
                    });
                    break;
                default: return;
            }
            m.Show(nav, pt);
        }

        void UpdateSelectionBar()
        {
            int n = grid.Selected.Count;
            lSel.Text = n == 0 ? "Не выбрано" : "Выбрано: " + n;
            foreach (Control c in selButtons.Controls) c.Enabled = n > 0;
        }

        void GroupAction(GridGroup g, string action)
        {
            switch (action)
            {
                case "slideshow": Slideshow(g.Items, 0, true); break;
                case "cloud": UploadPhotos(g.Items, g.Title); break;
            }
        }

        // ------------- контекстные меню -------------
        ContextMenuStrip GridMenu()
        {
            // The selection is captured when the menu opens, so the items act on it even if the
            // grid selection changes later. With nothing selected the menu is empty.
            var sel = grid.SelectedInOrder();
            var m = new ContextMenuStrip { Font = Theme.Normal, ShowImageMargin = false };
            m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));
            if (sel.Count == 0) return m;
            var first = sel[0];
            m.Items.Add(new ToolStripMenuItem("Открыть", null, (_, _) => OpenViewer(grid.Items.ToList(), first)) { Font = Theme.Bold });
            m.Items.Add("Слайд-шоу отсюда", null, (_, _) => Slideshow(grid.Items.ToList(), grid.Items.ToList().IndexOf(first), true));
            m.Items.Add(new ToolStripSeparator());
            // The label follows the same rule as StarSelected: remove only when every selected
            // photo has a star.
            m.Items.Add(sel.All(p => p.Star) ? "Убрать звезду" : "Поставить звезду", null, (_, _) => StarSelected());
            m.Items.Add("Повернуть вправо", null, (_, _) => RotateSelected(90));
            m.Items.Add("Повернуть влево", null, (_, _) => RotateSelected(270));
            m.Items.Add("Мне повезёт (автоисправление)", null, (_, _) => LuckySelected());
            var add = new ToolStripMenuItem("Добавить в альбом");
            FillAlbumItems(add.DropDownItems, sel);
            m.Items.Add(add);
            if (navTag is Album cur) m.Items.Add("Убрать из альбома", null, (_, _) => { Lib.RemoveFromAlbum(cur, sel); RebuildNav(); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Загрузить в Облако…", null, (_, _) => UploadPhotos(sel));
            m.Items.Add("Экспорт…", null, (_, _) => ExportPhotos(sel));
            m.Items.Add("Коллаж…", null, (_, _) => ShowCollage(sel));
            m.Items.Add("Печать…", null, (_, _) => PrintPhotos(sel));
            // Clipboard image and wallpaper need exactly one still image.
            if (sel.Count == 1 && !first.Video)
            {
                m.Items.Add("Копировать в буфер обмена", null, (_, _) => CopyToClipboard(first));
                m.Items.Add("Сделать обоями рабочего стола", null, (_, _) => SetWallpaper(first));
            }
            m.Items.Add("Показать в папке", null, (_, _) => Util.ShowInFolder(first.Path));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Удалить (в корзину)", null, (_, _) => DeletePhotos(sel));
            return m;
        }

        void FillAlbumItems(ToolStripItemCollection items, List<Photo> photos)
        {
            foreach (var a in Lib.Albums.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                items.Add(a.Name, null, (_, _) => {
                    Lib.AddToAlbum(a, photos);
                    Notify("Добавлено в альбом «" + a.Name + "»", photos.Count + " " + Util.Plural(photos.Count, "фото", "фото", "фото"));
                });
            }
            // The separator appears only when at least one album is listed above "Новый альбом…".
            if (Lib.Albums.Count > 0) items.Add(new ToolStripSeparator());
            items.Add("Новый альбом…", null, (_, _) => {
                var name = Ask.Text(this, "Новый альбом", "Название альбома:", "Альбом " + DateTime.Now.ToString("d MMMM", Ru));
                if (name == null) return;
                var a = Lib.CreateAlbum(name);
                Lib.AddToAlbum(a, photos);
                Notify("Создан альбом «" + name + "»", photos.Count + " " + Util.Plural(photos.Count, "фото", "фото", "фото"));
            });
        }

        public void AddToAlbumMenu(List<Photo> photos, Control anchor)
        {
            if (photos.Count == 0) return;
            var m = new ContextMenuStrip { Font = Theme.Normal, ShowImageMargin = false };
            m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));
            FillAlbumItems(m.Items, photos);
            m.Show(anchor, new Point(0, anchor.Height));
        }

        void StarSelected()
        {
            var sel = grid.SelectedInOrder(); if (sel.Count == 0) return;
            // Toggles as a group: if every selected photo has a star, all are cleared; otherwise
            // all are starred.
            bool star = !sel.All(p => p.Star);
            foreach (var p in sel) p.Star = star;
            Lib.Touch(sel[0]);
        }

        void RotateSelected(int deg)
        {
            foreach (var p in grid.SelectedInOrder().Where(p => !p.Video))
            {
                var ops = Edits.Parse(p.Edits);
                if (ops.Count > 0 && ops[ops.Count - 1].Kind == "rot")
                {
                    int v = (int)ops[ops.Count - 1][0];
                    // Merges with a trailing rotation instead of stacking ops, keeping the angle
                    // in 0..359. For example, 90 then 90 gives 180, and 270 then 90 gives 360,
                    // which becomes 0 and removes the op. The +360 keeps the result non-negative
                    // if a stored angle is negative. Only the last op is merged; earlier rotations
                    // stay where they are.
                    v = ((v + deg) % 360 + 360) % 360;
                    if (v == 0) ops.RemoveAt(ops.Count - 1); else ops[ops.Count - 1].P = new[] { (double)v };
                }
                else ops.Add(new EditOp("rot", deg));
                p.Edits = Edits.Serialize(ops);
                thumbs.Invalidate(p);
            }
            Lib.ScheduleSave();
            grid.Invalidate();
        }

        void LuckySelected()
        {
            foreach (var p in grid.SelectedInOrder().Where(p => !p.Video))
            {
                var ops = Edits.Parse(p.Edits);
                // Unlike rotation, this appends a new op on every use.
                ops.Add(new EditOp("lucky"));
                p.Edits = Edits.Serialize(ops);
                thumbs.Invalidate(p);
            }
            Lib.ScheduleSave(); grid.Invalidate();
        }

        public void DeletePhotos(List<Photo> photos)
        {
            if (photos.Count == 0) return;
            string q = photos.Count == 1 ? "«" + photos[0].Name + "»" : photos.Count + " " + Util.Plural(photos.Count, "файл", "файла", "файлов");
            if (!Ask.Yes(this, "Удалить " + q + " в корзину Windows?\nВосстановить можно из корзины.")) return;
            int done = 0;
            foreach (var p in photos)
            {
                // Each file is handled on its own, so one failure shows a message and does not
                // stop the rest. Only successful deletions are forgotten, removed from the viewer
                // and counted.
                try { PhotoOps.ToRecycleBin(p.Path); Lib.Forget(p); viewer?.RemovePhoto(p); done++; }
                catch (Exception x) { Log.Error("удалить " + p.Path, x); MessageBox.Show(this, "Не удалось удалить " + p.Name + ":\n" + x.Message, "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            if (done > 0) Notify("Удалено в корзину", done + " " + Util.Plural(done, "файл", "файла", "файлов"));
        }

        public void CopyToClipboard(Photo p)
        {
            // Videos go to the clipboard as a file drop. Only photos are rendered to a bitmap.
            if (p.Video) { Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { p.Path }); return; }
            try { using (var bmp = PhotoOps.Render(p, 4096)) { Exporter.ToClipboard(bmp); Notify("Скопировано в буфер обмена", p.Name); } }
            catch (Exception x) { MessageBox.Show(this, x.Message, "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        public void SetWallpaper(Photo p)
        {
            try { PhotoOps.SetWallpaper(p); Notify("Обои рабочего стола изменены", p.Name); }
            catch (Exception x) { MessageBox.Show(this, "Не удалось поставить обои:\n" + x.Message, "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        public void PrintPhotos(List<Photo> photos)
        {
            var list = photos.Where(p => !p.Video).ToList();
            if (list.Count == 0) return;
            try
            {
                using (var pd = new System.Drawing.Printing.PrintDocument { DocumentName = "SolleTor" })
                {
                    int i = 0;
                    pd.PrintPage += (_, e) =>
                    {
                        using (var bmp = PhotoOps.Render(list[i], 4000))
                        {
                            var area = e.MarginBounds;
                            // Fits the picture inside the margins and keeps its aspect ratio, then
                            // centres it. For a 650×900 area and a 4000×3000 image, the scale is
                            // 0.1625, giving 650×487.5 drawn 206.25 below the top margin.
                            float sc = Math.Min(area.Width / (float)bmp.Width, area.Height / (float)bmp.Height);
                            float w = bmp.Width * sc, h = bmp.Height * sc;
                            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            e.Graphics.DrawImage(bmp, area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
                            // i is shared across PrintPage calls, so each page takes the next
                            // photo. Printing stops after the last one.
                            e.HasMorePages = ++i < list.Count;
                        }
                    };
                    using (var dlg = new PrintDialog { Document = pd, UseEXDialog = true })
                        if (dlg.ShowDialog(this) == DialogResult.OK) pd.Print();
                }
            }
            catch (Exception x) { MessageBox.Show(this, "Печать не удалась:\n" + x.Message, "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        public void ExportPhotos(List<Photo> photos)
        {
            var list = photos.Where(p => !p.Video).ToList();
            if (list.Count == 0) return;
            using (var form = new ExportForm(st, list.Count))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                app.SaveSettings();
                // The export options are read from st after the dialog and copied into locals, so
                // the background loop uses this run's values.
                string folder = st.ExportFolder;
                int size = st.ExportSize, q = st.ExportQuality;
                string wm = form.Watermark;
                var toast = Toast.ShowProgress("Экспорт фото…", list.Count + " " + Util.Plural(list.Count, "файл", "файла", "файлов"));
                UiTask.Then(Task.Run(() =>
                {
                    var done = new List<string>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        // A failed file is logged and skipped, and the loop carries on. The final
                        // toast reports done against total and shows as an error when any file
                        // failed.
                        try { done.Add(PhotoOps.Export(list[i], folder, size, q, wm)); }
                        catch (Exception x) { Log.Error("экспорт " + list[i].Path, x); }
                        double pr = (i + 1) / (double)list.Count;
                        // Progress is posted to the UI thread, because the toast must not be
                        // touched from the worker.
                        BeginInvoke(new Action(() => toast.SetProgress(pr)));
                    }
                    return done;
                }), this, t =>
                {
                    var done = t.Result;
                    Toast.Show("Экспорт готов", done.Count + " из " + list.Count + " — " + Util.FriendlyDir(folder, 48), null, done.Count < list.Count, 8000, () => Util.Open(folder), new ToastAction("Открыть папку", () => Util.Open(folder))); 
                });
            }
        }

        public void UploadPhotos(List<Photo> photos, string suggestedName = null)
        {
            var list = photos.ToList();
            if (list.Count == 0) return;
            if (!app.EnsureCloud(this)) return;
            if (list.Count == 1)
            {
                var p = list[0];
                // A single photo is prepared off the UI thread and then uploaded for a link.
                // Several photos go through UploadForm for an album name and size limit.
                UiTask.Then(Task.Run(() => PhotoOps.ForUpload(p, 0)), this, t =>
                {
                    if (t.Exception != null) { Notify("Не удалось подготовить файл", t.Exception.InnerException?.Message ?? "", true); return; }
                    app.Upload(t.Result.data, t.Result.name, CloudPurpose.Link, null, "/Фото");
                });
            }
            else
            {
                using (var form = new UploadForm(suggestedName ?? ("Фото " + DateTime.Now.ToString("d MMMM yyyy", Ru)), list.Count))
                {
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    app.UploadAlbum(list, form.AlbumName, form.MaxSide);
                }
            }
        }

        public void Notify(string title, string text, bool error = false)
        {
            app.Notify(title, text, 4000, error);
        }

        // ------------- скриншот и лайтбокс -------------
        void TakeScreenshot()
        {
            // The window is restored from minimized and then hidden, so it is not left in the
            // taskbar state during capture.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Hide();
            app.StartCapture(350);
        }

        public void OpenViewer(List<Photo> list, Photo p)
        {
            if (p == null || list.Count == 0) return;
            if (viewer == null)
            {
                // The viewer is created on first use and reused afterwards. While it is visible,
                // all three bars are hidden.
                viewer = new ViewerPanel(this, Lib, thumbs, st) { Visible = false };
                Controls.Add(viewer);
            }
            body.Visible = false; bottomBar.Visible = false; topBar.Visible = false;
            viewer.Visible = true;
            viewer.BringToFront();
            // If p is not in list, the viewer starts at the first photo.
            viewer.ShowPhotos(list, Math.Max(0, list.IndexOf(p)));
        }

        /// <summary>
        /// In view-only mode Escape closes the form, and OnFormClosing turns a user close into
        /// hiding to the tray.
        /// </summary>
        public void EscapeViewer() { if (viewOnly) { viewOnly = false; Close(); } else CloseViewer(); }

        public void CloseViewer()
        {
            viewOnly = false;
            if (viewer == null || !viewer.Visible) return;
            returnTo = viewer.Current;
            viewer.Release();
            viewer.Visible = false;
            topBar.Visible = bottomBar.Visible = body.Visible = true;
            // If library changes arrived while the viewer was open, the deferred rebuild runs now,
            // and Regroup selects returnTo itself. Otherwise returnTo is selected and cleared
            // here.
            if (dirty) { RebuildNav(); Regroup(true); }
            else if (returnTo != null) { grid.Select(returnTo); returnTo = null; }
            grid.Invalidate();
            grid.Focus();
        }

        public void Slideshow(List<Photo> list, int start, bool play)
        {
            var photos = list.Where(p => !p.Video).ToList();
            if (photos.Count == 0) return;
            // start indexes the unfiltered list and is mapped into the filtered one. For [photo A,
            // video V, photo B] with start 2, the slideshow begins at B (index 1). A start
            // pointing at a video, or out of range, falls back to 0.
            int i = start >= 0 && start < list.Count ? Math.Max(0, photos.IndexOf(list[start])) : 0;
            var f = new SlideshowForm(photos, i, play, st, thumbs);
            f.FormClosed += (_, _) => {
                app.SaveSettings();
                if (viewer != null && viewer.Visible && f.LastPhoto != null) viewer.GoTo(f.LastPhoto);
            };
            f.Show(this);
        }

        public void OpenFile(string path, bool viewOnly = false)
        {
            if (!File.Exists(path)) return;
            OpenFileCore(path);
            // viewOnly is set only if the viewer really opened. Escape then closes the form
            // instead of returning to the grid.
            this.viewOnly = viewOnly && viewer != null && viewer.Visible;
        }

        void OpenFileCore(string path)
        {
            if (Lib.Photos.TryGetValue(path, out var p))
            {
                var folder = Lib.FolderOf(p);
                // A photo with no known folder is shown alone.
                var list = folder?.Items ?? new List<Photo>{p};
                OpenViewer(list, p);
                return;
            }
            // For a file the library does not know, a temporary list is built from its directory
            // sorted by name. Only the target file's metadata is read, and the others take Taken
            // from their write time. If listing fails, the target is never found and nothing
            // opens.
            string dir = Path.GetDirectoryName(path);
            var fake = new List<Photo>();
            try
            {
                foreach (var f in Directory.GetFiles(dir).Where(ImageIO.IsPhoto).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var fi = new FileInfo(f);
                    var ph = new Photo { Path = f, Dir = dir, Name = fi.Name, Size = fi.Length, MTime = fi.LastWriteTimeUtc.Ticks, Taken = fi.LastWriteTime };
                    if (string.Equals(f, path, StringComparison.OrdinalIgnoreCase))
                        try { var info = ImageIO.ReadInfo(f); ph.W = info.W; ph.H = info.H; if (info.Taken.HasValue) ph.Taken = info.Taken.Value; } catch { }
                    fake.Add(ph);
                }
            }
            catch (Exception x) { Log.Error("открыть папку " + dir, x); }
            var target = fake.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
            if (target != null) OpenViewer(fake, target);
        }

        // ------------- инструменты -------------
        void ShowImport()
        {
            using (var f = new ImportForm(Lib, st))
            {
                if (f.ShowDialog(this) == DialogResult.OK && f.ImportedFolder != null)
                {
                    // The root is compared with a trailing backslash appended, so "D:\Фото2" does
                    // not count as inside "D:\Фото". A folder already under a root only needs a
                    // rescan; any other folder becomes a new root.
                    if (!Lib.Roots.Any(r => f.ImportedFolder.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                    {
                        var roots = Lib.Roots; roots.Add(f.ImportedFolder);
                        Lib.SetRoots(roots, Lib.Excluded);
                        app.SaveSettings();
                    }
                    else Lib.Rescan();
                }
            }
        }

        void ShowFolders()
        {
            using (var f = new FoldersForm(Lib.Roots, Lib.Excluded, st.ShowVideos))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                st.ShowVideos = f.ShowVideos;
                Lib.SetRoots(f.Roots, f.Excluded);
                app.SaveSettings();
            }
        }

        void ShowDuplicates()
        {
            using (var f = new DuplicatesForm(Lib, thumbs, this))
                f.ShowDialog(this);
        }

        void ShowCollage(List<Photo> photos)
        {
            var list = photos.Where(p => !p.Video).ToList();
            // A collage needs at least two still images, and at most the first 60 are passed on.
            if (list.Count < 2) { MessageBox.Show(this, "Выберите для коллажа хотя бы два фото (Ctrl+щелчок по фото).", "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var f = new CollageForm(list.Take(60).ToList(), st))
            {
                if (f.ShowDialog(this) == DialogResult.OK && f.SavedPath != null)
                {
                    app.SaveSettings();
                    Notify("Коллаж сохранён", Path.GetFileName(f.SavedPath));
                    // The saved collage may not be in the library yet. OpenFile then falls back to
                    // listing its directory.
                    Lib.ScheduleRescan();
                    OpenFile(f.SavedPath);
                }
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // These shortcuts apply only while the grid is shown. The viewer handles its own keys.
            if (viewer == null || !viewer.Visible)
            {
                switch (keyData)
                {
                    case Keys.Control | Keys.F: search.Focus(); search.SelectAll(); return true;
                    case Keys.F5: Lib.Rescan(); return true;
                    // Escape is consumed only to clear a non-empty search. Otherwise it passes on
                    // to the base handler.
                    case Keys.Escape: if (search.Focused && search.Text.Length > 0) { search.Text = ""; grid.Focus(); return true; } break;
                    case Keys.F11: Slideshow(grid.Items.ToList(), 0, true); return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Bounds are saved on every close attempt, including ones that only hide the window.
            SaveBounds();
            if (!app.Exiting && e.CloseReason == CloseReason.UserClosing)
            {
                // A user close does not end the program unless the app is exiting. The window is
                // hidden, the thumbnails are dropped to free memory, and the tray hint is shown
                // once per form instance.
                e.Cancel = true;
                if (viewer != null && viewer.Visible) CloseViewer();
                Hide();
                thumbs.Clear();
                if (!hintShown) { hintShown = true; app.Notify("SolleTor работает в трее", "PrtScn — скриншот. Фотоальбом — в меню значка у часов.", 5000); }
                return;
            }
            base.OnFormClosing(e);
        }

        void SaveBounds()
        {
            // RestoreBounds is stored when the window is maximized or minimized, so the normal
            // size is remembered. The fields follow the format RestoreSavedBounds parses.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            st.LibraryBounds = b.X + "," + b.Y + "," + b.Width + "," + b.Height + "," + (WindowState == FormWindowState.Maximized ? "1" : "0");
            app.SaveSettings();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { Lib.Dispose(); thumbs.Dispose(); searchTimer.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
