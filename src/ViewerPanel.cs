/*
 * Shows one photo at a time from a list and lets the user edit it without touching the file. The
 * edit list (ops) is kept as a serialized string on the Photo and re-applied on a background task
 * to a downsized pixel copy whenever it changes. Go resets all per-photo state, shows a cached
 * thumbnail at once, then loads the base pixels. A version counter lets every async callback drop
 * results that belong to a photo no longer shown. Tools temporarily replace the sidebar pages and
 * may hold an uncommitted op in temp that is drawn on top of ops until applied or cancelled, while
 * a shared syncing flag stops mirrored controls from re-firing each other's handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>Просмотр и правка фото: полоска миниатюр, холст, вкладки «Основное/Настройка/Эффекты/Сведения».</summary>
    internal sealed class ViewerPanel : UserControl
    {
        /// <summary>
        /// The owning form is used for closing the viewer, the slideshow, export, upload, deletion,
        /// the menu actions and MarkDirty, which flags the library grid for redraw.
        /// </summary>
        private readonly LibraryForm host;
        private readonly Library lib;
        private readonly ThumbCache thumbs;
        private readonly Settings st;

        private readonly Panel top = new Panel();
        private readonly Panel side = new Panel();
        private readonly Panel center = new Panel();
        private readonly PhotoCanvas canvas = new PhotoCanvas();
        private readonly Filmstrip strip;
        private readonly TextBox captionBox = new TextBox();
        private readonly Panel pageHost = new Panel();
        private readonly FlowLayoutPanel tabBar = new FlowLayoutPanel();
        private readonly FlowLayoutPanel bottomBar = new FlowLayoutPanel();
        private readonly FlowLayoutPanel toolPanel = new FlowLayoutPanel();
        /// <summary>
        /// Four sidebar pages in tab order: 0 is «Основное», 1 is «Настройка», 2 is «Эффекты» and 3
        /// is «Сведения». The field page holds the index of the visible one, so that EndTool can
        /// restore it.
        /// </summary>
        private readonly FlowLayoutPanel[] pages = new FlowLayoutPanel[4];
        private readonly FlatButton[] tabButtons = new FlatButton[4];
        private FlatButton bBack, bPrev, bNext, bRotL, bRotR, bStar, bShow, bSave, bRevert, bExport, bCloud, bMore;
        private FlatButton bUndo, bRedo, bReset;
        private readonly Label lTitle = new Label(), lInfo = new Label();
        // «Основное»: только то, что нужно всегда и обычному человеку
        private readonly FlatSlider sFillBasic = new FlatSlider();
        // Бегунки тонирования (хранятся в ops — меняются только при явном движении ползунка)
        private readonly FlatSlider sFill = new FlatSlider(), sHigh = new FlatSlider(), sShadow = new FlatSlider(), sTemp = new FlatSlider();
        // Вкладка «Сведения»
        private Label infoName, infoDate, infoSize, infoCamera, infoShot, infoPath;
        private LinkLabel infoMap, infoFolder;
        private TextBox infoCaption, infoTags;
        private CheckBox infoStar;
        // Вкладка «Эффекты»
        private readonly List<EffectTile> tiles = new List<EffectTile>();

        /// <summary>
        /// The same list object the caller passed in, not a copy. RemovePhoto removes items from it
        /// directly, and the filmstrip and slideshow receive this same reference.
        /// </summary>
        private List<Photo> list = new List<Photo>();
        /// <summary>
        /// index is -1 when nothing is selected, which also stops Go's early return from firing.
        /// version is incremented by Go and Release. Each async job captures it and throws its
        /// result away if it no longer matches.
        /// </summary>
        private int index = -1, version;
        private int page;
        private Photo cur;
        /// <summary>
        /// basePx is the downsized pixel copy that every ordinary render starts from. hiPx is a
        /// larger copy, loaded at up to 7000 pixels, and it is kept for the current photo so that
        /// later full-size renders skip the disk read.
        /// </summary>
        private Px basePx, hiPx;
        /// <summary>
        /// These bitmaps are owned and disposed by this panel. shown is the latest normal render,
        /// hiShown is the full-size render, and placeholder is a clone of the thumbnail shown until
        /// the first render arrives.
        /// </summary>
        private Bitmap shown, hiShown, placeholder;
        /// <summary>
        /// Ratio of the photo's stored width to the width of basePx, passed to the canvas so that
        /// different resolutions display at the same size. It is 1 when the width is unknown.
        /// </summary>
        private double baseScale = 1;
        private List<EditOp> ops = new List<EditOp>();
        /// <summary>
        /// Each entry is a whole serialized op list rather than a single change, so undo and redo
        /// simply replace ops with a parsed snapshot.
        /// </summary>
        private readonly Stack<string> undo = new Stack<string>(), redo = new Stack<string>();
        private EditOp temp;                 // инструмент, ещё не зафиксированный (выравнивание, эффект)
        /// <summary>
        /// busy marks a render in flight. again and againReset record that another render, and
        /// possibly a view reset, was requested meanwhile. syncing is set while the code itself
        /// writes to controls, so their change handlers ignore those writes. hiBusy guards the
        /// full-size render.
        /// </summary>
        private bool busy, again, againReset, syncing, hiBusy;
        /// <summary>
        /// Both timers stop themselves in their Tick handler, so each Start produces one delayed
        /// call. hiTimer runs the full-size render after zooming, and fxTimer refreshes the effect
        /// thumbnails.
        /// </summary>
        private readonly Timer hiTimer = new Timer { Interval = 450 };
        private readonly Timer fxTimer = new Timer { Interval = 300 };
        /// <summary>
        /// Null means no tool is open. The canvas callbacks compare it with their own tool name and
        /// ignore events from any other mode.
        /// </summary>
        private string toolKind;             // crop / straight / redeye / pick / fx
        /// <summary>
        /// State of the open parametric effect: its spec, the current slider values, a colour kept
        /// as 0xRRGGBB without alpha, and a focal point that starts at (0.5, 0.5). Every change
        /// rebuilds temp from all four.
        /// </summary>
        private EffectSpec fxSpec;
        private double[] fxVals;
        private int fxColor;
        private PointF fxFocal;

        public Photo Current { get { return cur; } }
        public int Count { get { return list.Count; } }

        internal PhotoCanvas Canvas { get { return canvas; } }
        internal FlowLayoutPanel ToolPanel { get { return toolPanel; } }
        /// <summary>
        /// Serializes only the committed ops. An open tool's temp op is not included.
        /// </summary>
        internal string OpsText => Edits.Serialize(ops);
        /// <summary>
        /// True while a render is running or before the base pixels of the current photo have
        /// loaded.
        /// </summary>
        internal bool Rendering { get { return busy || basePx == null; } }
        /// <summary>
        /// Diagnostic text with the header labels' text, bounds, visibility and parent bounds. The
        /// nullable cast lets a missing parent print as empty instead of failing.
        /// </summary>
        internal string HeaderDebug { get { return "«" + lInfo.Text + "» " + lInfo.Bounds + " видна=" + lInfo.Visible + " родитель=" + (lInfo.Parent == null ? (Rectangle?)null : lInfo.Parent.Bounds) + " заголовок=" + lTitle.Bounds; } }

        public ViewerPanel(LibraryForm host, Library lib, ThumbCache thumbs, Settings st)
        {
            this.host = host;
            this.lib = lib;
            this.thumbs = thumbs;
            this.st = st;

            // The filmstrip is created here rather than in a field initializer because it needs
            // the thumbnail cache from the constructor arguments.
            strip = new Filmstrip(thumbs);

            Dock = DockStyle.Fill;
            BackColor = Theme.Bg;
            Font = Theme.Normal;
            BuildLayout();

            // The timers are wired after BuildLayout so that all the controls their handlers touch
            // already exist.
            hiTimer.Tick += delegate { hiTimer.Stop(); RenderHiRes(); };
            fxTimer.Tick += delegate { fxTimer.Stop(); UpdateEffectPreviews(); };
        }

        private float Sc { get { return Theme.Scale; } }
        /// <summary>
        /// Converts a design size to device pixels at the theme scale. For example, at scale 1.5,
        /// S(296) gives 444.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * Sc); }

        private void BuildLayout()
        {
            center.Dock = DockStyle.Fill;
            center.BackColor = Theme.Canvas;
            canvas.Dock = DockStyle.Fill;

            // Подпись — прямо под фото
            Panel capBar = new Panel { Dock = DockStyle.Bottom, Height = S(40), BackColor = Theme.Canvas, Padding = new Padding(S(80), S(6), S(80), S(6)) };
            captionBox.Dock = DockStyle.Fill;
            captionBox.BorderStyle = BorderStyle.None;
            captionBox.BackColor = Color.FromArgb(46, 48, 53);
            captionBox.ForeColor = Color.FromArgb(232, 234, 237);
            captionBox.Font = Theme.UiFont(10f, FontStyle.Regular);
            captionBox.TextAlign = HorizontalAlignment.Center;
            // captionBox and infoCaption mirror each other. The user's edit is stored through
            // CaptionEdited, then the other box is updated with syncing set, so that its own
            // TextChanged handler does not store the text again or echo it back.
            captionBox.TextChanged += delegate { if (!syncing) { CaptionEdited(captionBox.Text); syncing = true; infoCaption.Text = captionBox.Text; syncing = false; } };
            capBar.Controls.Add(captionBox);
            captionBox.HandleCreated += delegate { LibraryForm.SetCue(captionBox, "Добавьте подпись к фото…"); };

            strip.Dock = DockStyle.Bottom;
            strip.Height = S(84);
            // The filmstrip reports an index into the same list, so it goes straight to Go.
            strip.Picked += i => Go(i);

            // Порядок в Dock: холст добавлен первым, поэтому занимает место над подписью и полоской
            center.Controls.Add(canvas);
            center.Controls.Add(capBar);
            center.Controls.Add(strip);

            canvas.RedEyeAdded += RedEyeAdded;
            canvas.Picked += NeutralPicked;
            canvas.FocalPicked += FocalPicked;
            canvas.ZoomChanged += delegate
            {
                // The full-size render is only scheduled when the zoom times baseScale passes
                // 1.15. For example, baseScale 3 at ViewScale 0.5 gives 1.5, which starts the
                // timer, while ViewScale 0.3 gives 0.9, which does not.
                if (canvas.ViewScale * baseScale > 1.15 && cur != null && !cur.Video) hiTimer.Start();
            };
            // Videos are never decoded here. A click on the canvas opens the file in the system's
            // default program.
            canvas.VideoClicked += delegate { if (cur != null) Util.Open(cur.Path); };

            // Боковая панель
            side.Dock = DockStyle.Left;
            side.Width = S(296);
            side.BackColor = Theme.Panel;

            tabBar.Dock = DockStyle.Top;
            tabBar.Height = S(44);
            tabBar.Padding = new Padding(S(8), S(6), S(4), 0);
            tabBar.WrapContents = false;
            string[] titles = { "Основное", "Настройка", "Эффекты", "Сведения" };
            // Splits the sidebar width, less the bar's padding, evenly among the four tabs. At
            // scale 1 this is (296 − 8 − 6) / 4 = 70 pixels each, with integer division dropping
            // the remainder.
            int tabW = (S(296) - S(8) - S(6)) / 4;
            for (int i = 0; i < 4; i++)
            {
                int k = i;
                tabButtons[i] = new FlatButton("", titles[i]) { Font = Theme.Small, Margin = new Padding(0), FixedWidth = tabW };
                tabButtons[i].AutoSizeNow();
                // k is a per-iteration copy. Capturing the for-loop variable i directly would
                // leave every handler seeing its final value, 4.
                tabButtons[i].Click += delegate { ShowPage(k); };
                tabBar.Controls.Add(tabButtons[i]);
                // The pages are created here but stay empty until BuildBasic, BuildTune,
                // BuildEffects and BuildInfo fill them.
                pages[i] = NewPage();
            }

            // Панель у самого низа боковой: история правок и кнопки для всех вкладок сразу
            bottomBar.Dock = DockStyle.Bottom;
            bottomBar.Height = S(48);
            bottomBar.WrapContents = false;
            bottomBar.Padding = new Padding(S(8), S(6), S(8), S(6));
            bUndo = new FlatButton(Glyphs.Undo, "Отменить", "Отменить правку (Ctrl+Z)");
            bRedo = new FlatButton(Glyphs.Redo, "", "Вернуть (Ctrl+Y)");
            bReset = new FlatButton("", "Сбросить всё", "Убрать все правки этого фото");
            bUndo.Click += delegate { Undo(); };
            bRedo.Click += delegate { Redo(); };
            bReset.Click += delegate { ResetAll(); };
            bottomBar.Controls.AddRange(new Control[] { bUndo, bRedo, bReset });

            // Страницы и панель инструмента лежат в одном месте
            pageHost.Dock = DockStyle.Fill;
            // All four pages and toolPanel fill the same area of pageHost. Visibility decides
            // which one shows: ShowPage shows one page, and OpenTool hides them all and shows
            // toolPanel.
            foreach (Control c in pages) pageHost.Controls.Add(c);
            toolPanel.Dock = DockStyle.Fill;
            toolPanel.FlowDirection = FlowDirection.TopDown;
            toolPanel.WrapContents = false;
            toolPanel.AutoScroll = true;
            toolPanel.Padding = new Padding(S(14), S(10), S(10), S(10));
            toolPanel.Visible = false;
            pageHost.Controls.Add(toolPanel);

            Panel div = new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Border };
            // Порядок в Dock: страницы добавлены первыми и занимают место между вкладками и нижней панелью
            side.Controls.Add(pageHost);
            side.Controls.Add(bottomBar);
            side.Controls.Add(tabBar);
            side.Controls.Add(div);

            // These builders must run after the pages exist and after ContentWidth can be
            // computed, because they size their controls from it.
            BuildBasic();
            BuildTune();
            BuildEffects();
            BuildInfo();

            // Верх
            top.Dock = DockStyle.Top;
            top.Height = S(52);
            top.BackColor = Theme.Panel;
            FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = new Padding(S(8), S(9), 0, 0) };
            bBack = new FlatButton(Glyphs.Back, "Библиотека", "Вернуться к фотоальбому (Esc)");
            bPrev = new FlatButton(Glyphs.Prev, "", "Предыдущее (←)");
            bNext = new FlatButton(Glyphs.Next, "", "Следующее (→)");
            bBack.Click += delegate { host.CloseViewer(); };
            bPrev.Click += delegate { Go(index - 1); };
            bNext.Click += delegate { Go(index + 1); };
            // A fixed-width box for the two header lines, so that long names are cut with an
            // ellipsis instead of pushing the other buttons aside.
            Panel tb = new Panel { Width = S(330), Height = S(38), Margin = new Padding(S(10), 0, 0, 0) };
            lTitle.Font = Theme.Bold; lTitle.AutoEllipsis = true;
            lTitle.SetBounds(0, 0, S(330), S(19));
            lInfo.Font = Theme.Small; lInfo.ForeColor = Theme.Muted; lInfo.AutoEllipsis = true;
            lInfo.SetBounds(0, S(19), S(330), S(17));
            tb.Controls.Add(lTitle); tb.Controls.Add(lInfo);
            nav.Controls.AddRange(new Control[] { bBack, bPrev, bNext, tb });

            FlowLayoutPanel acts = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, S(9), S(8), 0) };
            bRotL = new FlatButton(Glyphs.RotateLeft, "", "Повернуть влево (Ctrl+Shift+R)") { MirrorGlyph = true };
            bRotR = new FlatButton(Glyphs.RotateRight, "", "Повернуть вправо (Ctrl+R)");
            bStar = new FlatButton(Glyphs.Star, "", "Звезда — в избранное (Ctrl+8)");
            bShow = new FlatButton(Glyphs.Fullscreen, "Просмотр", "Во весь экран, слайд-шоу (F11)");
            bSave = new FlatButton(Glyphs.Save, "Сохранить", "Записать правки в файл (оригинал сохранится) — Ctrl+S");
            bRevert = new FlatButton(Glyphs.Undo, "Исходный", "Вернуть исходный файл");
            bExport = new FlatButton(Glyphs.Export, "Экспорт", "Сохранить копию (размер, качество, водяной знак)");
            bCloud = new FlatButton(Glyphs.Cloud, "В Облако", "Загрузить в Облако и скопировать ссылку") { Accent = true };
            bMore = new FlatButton(Glyphs.More, "", "Ещё");
            bRotL.Click += delegate { Rotate(270); };
            bRotR.Click += delegate { Rotate(90); };
            bStar.Click += delegate { ToggleStar(); };
            bShow.Click += delegate { host.Slideshow(list, index, false); };
            bSave.Click += delegate { SaveToFile(); };
            bRevert.Click += delegate { RevertFile(); };
            bExport.Click += delegate { host.ExportPhotos(new List<Photo> { cur }); };
            bCloud.Click += delegate { host.UploadPhotos(new List<Photo> { cur }, null); };
            bMore.Click += delegate { ShowMoreMenu(); };
            // Only the horizontal margins are set, so the buttons sit close together in the action
            // row.
            foreach (FlatButton b in new[] { bCloud, bExport, bRevert, bSave, bShow, bStar, bRotR, bRotL, bMore })
            {
                b.Margin = new Padding(S(2), 0, S(2), 0);
            }
            acts.Controls.AddRange(new Control[] { bRotL, bRotR, bStar, bShow, bSave, bRevert, bExport, bCloud, bMore });

            Panel bot = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };
            top.Controls.Add(nav);
            top.Controls.Add(acts);
            top.Controls.Add(bot);

            // Controls added later are docked first, so the top bar takes the top edge, the
            // sidebar takes the left edge of what remains, and center fills the rest.
            Controls.Add(center);
            Controls.Add(side);
            Controls.Add(top);

            // Shows the first tab. EndTool inside ShowPage returns at once because no tool is open
            // yet.
            ShowPage(0);
        }

        private FlowLayoutPanel NewPage()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(S(14), S(10), S(10), S(10)), Visible = false, BackColor = Theme.Panel
            };
        }

        /// <summary>
        /// Usable width inside a page: the sidebar width less the page padding, a vertical scroll
        /// bar and 2 pixels. With a 17-pixel scroll bar at scale 1 it is 296 − 14 − 10 − 17 − 2 =
        /// 253.
        /// </summary>
        private int ContentWidth { get { return S(296) - S(14) - S(10) - SystemInformation.VerticalScrollBarWidth - 2; } }

        private FlatButton ToolButton(string glyph, string text, string tip, Action click)
        {
            // Sidebar buttons are left-aligned and all share ContentWidth, so they line up as a
            // single column.
            FlatButton b = new FlatButton(glyph, text, tip) { LeftAlign = true, FixedWidth = ContentWidth, Margin = new Padding(0, 1, 0, 1) };
            b.AutoSizeNow();
            b.Height = S(36);
            b.Click += delegate { click(); };
            return b;
        }

        private Label Caption(string text, bool head = false)
        {
            // A maximum width with height 0 makes the auto-sized label wrap at ContentWidth
            // instead of growing wider.
            return new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(ContentWidth, 0),
                ForeColor = head ? Theme.Text : Theme.Muted, Font = head ? Theme.Bold : Theme.Small,
                Margin = new Padding(0, head ? S(12) : S(4), 0, S(2))
            };
        }

        /// <summary>
        /// Changes the given slider in place and returns it. This lets the field sliders be sized
        /// and added to a page in one expression.
        /// </summary>
        private FlatSlider Slider(FlatSlider s, double min, double max)
        {
            s.Minimum = min; s.Maximum = max;
            s.Width = ContentWidth; s.Height = S(28);
            s.Margin = new Padding(0, 0, 0, S(4));
            return s;
        }

        // ===== «Основное»: обрезка, автоисправление, свет =====

        private void BuildBasic()
        {
            FlowLayoutPanel p = pages[0];
            p.Controls.Add(ToolButton(Glyphs.Crop, "Обрезать", "Выделите нужную часть фото", () => StartCrop()));
            p.Controls.Add(ToolButton(Glyphs.RotateRight, "Выровнять", "Исправить заваленный горизонт", () => StartStraighten()));
            p.Controls.Add(ToolButton("\uE890", "Красные глаза", "Обведите глаза рамкой", () => StartRedEye()));
            // These automatic edits go through AddOp, which does nothing until the base pixels
            // have loaded and does nothing for videos.
            p.Controls.Add(ToolButton("\uE945", "Мне повезёт", "Автоматически: цвет и контраст", () => AddOp(new EditOp("lucky"))));
            p.Controls.Add(ToolButton("\uE706", "Автоконтраст", "Растянуть яркость", () => AddOp(new EditOp("autocontrast"))));
            p.Controls.Add(ToolButton("\uE790", "Автоцвет", "Убрать цветовой оттенок", () => AddOp(new EditOp("autocolor"))));

            p.Controls.Add(Caption("Заполняющий свет", true));
            // Дублирует «Заполняющий свет» вкладки «Настройка»; значения синхронизированы
            p.Controls.Add(Slider(sFillBasic, 0, 1));
            // Undo is pushed once when a drag starts, not on every value change, so a whole drag
            // becomes one undo step.
            sFillBasic.DragStarted += PushUndo;
            sFillBasic.ValueChanged += delegate
            {
                if (syncing) return;
                // Copies the value to the «Настройка» slider with syncing set, so that slider's
                // handler does not echo it back. TuneChanged then builds the op from sFill, which
                // now holds the same value.
                syncing = true; sFill.Value = sFillBasic.Value; syncing = false;
                TuneChanged();
            };
            p.Controls.Add(Caption("Осветляет тени, не трогая светлые места. Все правки можно отменить; файл не меняется, пока вы не нажмёте «Сохранить».", false));
        }

        // ===== «Настройка»: свет целиком и баланс белого =====

        private void BuildTune()
        {
            FlowLayoutPanel p = pages[1];
            p.Controls.Add(Caption("Заполняющий свет", true));
            p.Controls.Add(Slider(sFill, 0, 1));
            p.Controls.Add(Caption("Светлые участки", true));
            p.Controls.Add(Slider(sHigh, 0, 1));
            p.Controls.Add(Caption("Тени", true));
            p.Controls.Add(Slider(sShadow, 0, 1));
            p.Controls.Add(Caption("Цветовая температура", true));
            p.Controls.Add(Slider(sTemp, -1, 1));
            p.Controls.Add(Caption("Левее — холоднее (синее), правее — теплее.", false));

            // Under current C# rules each foreach iteration has its own s, so every handler
            // compares against its own slider.
            foreach (FlatSlider s in new[] { sFill, sHigh, sShadow, sTemp })
            {
                s.DragStarted += PushUndo;
                s.ValueChanged += delegate
                {
                    if (syncing) return;
                    if (s == sFill) { syncing = true; sFillBasic.Value = sFill.Value; syncing = false; }
                    TuneChanged();
                };
            }
            p.Controls.Add(ToolButton("\uE790", "Нейтральный цвет", "Щёлкните на фото по тому, что должно быть серым или белым", () => StartPick()));
            p.Controls.Add(ToolButton(Glyphs.Undo, "Сбросить свет и цвет", "Вернуть ползунки в ноль", () =>
            {
                PushUndo();
                // Removes both the slider op and any neutral-colour op in one undo step, then puts
                // the sliders back to zero.
                ops.RemoveAll(o => o.Kind == "tune" || o.Kind == "wb");
                Commit(); SyncSliders(); Rerender();
            }));
        }

        // ===== «Эффекты»: готовая панель из миниатюр =====

        private void BuildEffects()
        {
            FlowLayoutPanel p = pages[2];
            // Unlike the other pages, the effects page flows left to right and wraps, which lays
            // the tiles out in two columns.
            p.FlowDirection = FlowDirection.LeftToRight;
            p.WrapContents = true;
            // Two tiles plus margins fit in ContentWidth. For example, (253 − 12) / 2 = 120 pixels
            // per tile.
            int w = (ContentWidth - S(12)) / 2;
            foreach (EffectSpec spec in EffectSpec.All)
            {
                EffectTile t = new EffectTile(spec) { Width = w, Height = S(108) };
                // spec is the foreach variable, so each tile opens its own effect.
                t.Click += delegate { StartEffect(spec); };
                tiles.Add(t);
                p.Controls.Add(t);
            }
        }

        // ===== «Сведения»: имя, дата, размер, подпись, метки, избранное =====

        private void BuildInfo()
        {
            FlowLayoutPanel p = pages[3];
            infoName = Caption("", true);
            infoDate = Caption("");
            infoSize = Caption("");
            infoCamera = Caption("");
            infoShot = Caption("");
            infoPath = Caption("");
            infoFolder = new LinkLabel { Text = "Показать в папке", AutoSize = true, Margin = new Padding(0, S(2), 0, S(2)) };
            infoFolder.LinkClicked += delegate { if (cur != null) Util.ShowInFolder(cur.Path); };
            infoMap = new LinkLabel { Text = "Где снято — открыть на карте", AutoSize = true, Margin = new Padding(0, S(2), 0, S(2)) };
            // Builds a map link with the longitude first (format argument 1) and then the latitude
            // (argument 0), using up to six decimals in the invariant culture and zoom level 16.
            infoMap.LinkClicked += delegate { if (cur != null && cur.HasGps) Util.Open(string.Format(System.Globalization.CultureInfo.InvariantCulture, "https://yandex.ru/maps/?pt={1:0.######},{0:0.######}&z=16&l=map", cur.Lat, cur.Lon)); };
            infoStar = new CheckBox { Text = "Звезда (избранное)", AutoSize = true, Margin = new Padding(0, S(10), 0, S(4)) };
            // Changes coming from ToggleStar or UpdateInfo are skipped through syncing. A user
            // click updates the photo, tells the library and refreshes the header star.
            infoStar.CheckedChanged += delegate { if (!syncing && cur != null) { cur.Star = infoStar.Checked; lib.Touch(cur); UpdateHeader(); } };
            infoCaption = new TextBox { Multiline = true, Width = ContentWidth, Height = S(64), ScrollBars = ScrollBars.Vertical };
            infoCaption.TextChanged += delegate { if (!syncing) { CaptionEdited(infoCaption.Text); syncing = true; captionBox.Text = infoCaption.Text; syncing = false; } };
            infoTags = new TextBox { Width = ContentWidth };
            // Tags are stored trimmed on every keystroke, and the library save is scheduled each
            // time.
            infoTags.TextChanged += delegate { if (!syncing && cur != null) { cur.Tags = infoTags.Text.Trim(); lib.ScheduleSave(); } };
            p.Controls.AddRange(new Control[] { infoName, infoDate, infoSize, infoCamera, infoShot, infoPath, infoFolder, infoMap,
                infoStar, Caption("Подпись", true), infoCaption, Caption("Метки (через запятую) — по ним работает поиск", true), infoTags });
        }

        // ===== страницы =====

        internal void ShowPage(int i)
        {
            // Switching tabs always closes an open tool and drops its unapplied op.
            EndTool(false);
            page = i;
            for (int k = 0; k < 4; k++)
            {
                pages[k].Visible = (k == i);
                tabButtons[k].Checked = (k == i);
            }
            // Opening the effects tab schedules fresh effect thumbnails from the currently shown
            // render.
            if (i == 2) fxTimer.Start();
        }

        // ===== просмотр =====

        public void ShowPhotos(List<Photo> photos, int start)
        {
            // The caller's list is kept by reference. The filmstrip receives it before Go runs, so
            // strip.SetCurrent inside Go refers to the new items.
            list = photos;
            strip.SetItems(list, start);
            // Resetting index guarantees that Go does not return early, even when start equals the
            // previous index.
            index = -1;
            Go(start);
            canvas.Focus();
        }

        public void Go(int i)
        {
            // An empty list closes the viewer instead of showing nothing. RemovePhoto relies on
            // this after deleting the last photo.
            if (list.Count == 0) { host.CloseViewer(); return; }
            // Out-of-range requests are clamped. For example, Go(index + 1) on the last photo
            // clamps back to index and then returns early, so nothing reloads.
            i = Util.Clamp(i, 0, list.Count - 1);
            if (i == index && cur != null) return;
            EndTool(false);
            index = i;
            cur = list[i];
            // Bumping version makes every load, render or info read still running for the previous
            // photo throw its result away.
            version++;
            // Edits, temp and the undo history are per photo and are rebuilt from the stored
            // serialized string on each visit.
            ops = Edits.Parse(cur.Edits);
            temp = null;
            undo.Clear(); redo.Clear();
            basePx = null; hiPx = null;
            hiTimer.Stop();
            // The old bitmaps are kept until the canvas has been given its new image, so it never
            // paints from a bitmap that has already been disposed.
            Bitmap old = shown, oldHi = hiShown, oldPh = placeholder;
            shown = hiShown = null;
            placeholder = null;

            // Сначала показываем миниатюру — и новое фото видно мгновенно, без пустоты на полэкрана
            Bitmap ph = thumbs.Get(cur, 288);
            if (ph != null)
            {
                // A clone is stored because the thumbnail cache owns the bitmap it returned, and
                // this panel later disposes the placeholder.
                placeholder = (Bitmap)ph.Clone();
                // The scale maps the thumbnail up to the photo's stored size. For example, a
                // 4000-pixel-wide photo with a 288-pixel-wide thumbnail gives about 13.9.
                double natW = cur.W > 0 ? cur.W : placeholder.Width;
                canvas.SetImage(placeholder, natW / placeholder.Width, true);
            }
            else canvas.SetImage(null, 1, true);
            if (old != null) old.Dispose();
            if (oldHi != null) oldHi.Dispose();
            if (oldPh != null) oldPh.Dispose();

            canvas.Video = cur.Video;
            canvas.Message = cur.Video ? "" : "Загрузка…";
            syncing = true;
            captionBox.Text = cur.Caption;
            syncing = false;
            strip.SetCurrent(i);
            SyncSliders();
            UpdateHeader();
            UpdateInfo();
            // For videos, the sidebar pages, the undo bar and the tabs are disabled, and no pixels
            // are loaded.
            foreach (Control c in new Control[] { pageHost, bottomBar, tabBar }) c.Enabled = !cur.Video;

            if (cur.Video)
            {
                canvas.Message = "Видео: щёлкните, чтобы открыть в проигрывателе";
                return;
            }
            LoadBase(version);
        }

        private void LoadBase(int ver)
        {
            Photo p = cur;
            // The load size follows the canvas size, within 1400 to 2400 pixels. A 1920 × 1080
            // canvas gives 1920, an 800 × 600 canvas gives 1400, and a 3000-pixel canvas gives
            // 2400.
            int max = Math.Min(2400, Math.Max(1400, Math.Max(canvas.Width, canvas.Height)));
            UiTask.Then(Task.Run(() =>
            {
                // Runs off the UI thread. The decoded bitmap is disposed once its pixels have been
                // copied into a Px.
                using (Bitmap src = ImageIO.Load(p.Path, max)) return Px.From(src);
            }), this, t =>
            {
                if (ver != version || IsDisposed) return; // пока читали, выбрали другое фото
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    // A failed task wraps the real error, so the inner exception is logged and
                    // shown. "?" stands in when there is none.
                    Exception ex = t.Exception != null ? t.Exception.InnerException : null;
                    Log.Error("открыть " + p.Path, ex ?? new Exception("?"));
                    canvas.Message = "Не удалось открыть: " + (ex != null ? ex.Message : null);
                    canvas.Invalidate();
                    return;
                }
                basePx = t.Result;
                // For example, a 6000-pixel-wide photo loaded at 2000 pixels gives a baseScale of
                // 3.
                baseScale = p.W > 0 ? p.W / (double)basePx.W : 1;
                canvas.Message = "";
                // The first render after loading also resets the view, fitting the photo to the
                // canvas.
                Rerender(true);
            });
        }

        private List<EditOp> CurrentOps()
        {
            // Background renders get copies of the ops, so the UI can keep changing ops and temp
            // while a render is running.
            List<EditOp> res = new List<EditOp>(ops.Select(o => o.Copy()));
            if (temp != null) res.Add(temp.Copy());
            return res;
        }

        private void Rerender(bool resetView = false)
        {
            if (basePx == null) return;
            // Overlapping requests collapse into one follow-up render. Three slider moves during a
            // render cause a single rerun with the latest ops, and a reset is remembered if any of
            // the requests asked for one.
            if (busy) { again = true; againReset |= resetView; return; }
            busy = true;
            List<EditOp> opsNow = CurrentOps();
            // The source pixels and the version are captured now, so a photo change during the
            // render is detected afterwards.
            Px src = basePx; int ver = version;
            UiTask.Then(Task.Run(() => Edits.Apply(src, opsNow).ToBitmap()), this, t =>
            {
                // busy is cleared even for stale or failed results, so the queued follow-up render
                // can still start.
                busy = false;
                if (IsDisposed) return;
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    if (ver == version)
                    {
                        Bitmap old = shown;
                        shown = t.Result;
                        canvas.SetImage(shown, baseScale, resetView);
                        if (old != null) old.Dispose();
                        // Once a real render is on screen, the thumbnail placeholder is no longer
                        // needed. Any full-size render is dropped because it reflects older ops.
                        if (placeholder != null) { placeholder.Dispose(); placeholder = null; }
                        if (hiShown != null) { hiShown.Dispose(); hiShown = null; }  // полный размер пересчитается по таймеру
                        // The same zoom threshold as in the ZoomChanged handler, so a re-render
                        // while zoomed in also leads to a fresh full-size image.
                        if (canvas.ViewScale * baseScale > 1.15) hiTimer.Start();
                        if (page == 2) fxTimer.Start();
                    }
                    else t.Result.Dispose();
                }
                else if (t.Exception != null) Log.Error("правка фото", t.Exception);
                // The follow-up render uses the ops as they are at this moment, not as they were
                // when it was requested.
                if (again)
                {
                    bool r = againReset;
                    again = againReset = false;
                    Rerender(r);
                }
            });
        }

        /// <summary>Полный размер — только когда фото приближено: набор ops тот же, что и на холсте,
        /// отличается только входное разрешение, так что совпадают и края обрезки, и поворот.</summary>
        private void RenderHiRes()
        {
            // Skipped when the base copy is already within 2% of the photo's width, so a larger
            // load would add almost no detail. It is also skipped while another full-size render
            // is running.
            if (cur == null || cur.Video || hiBusy || baseScale <= 1.02) return;
            hiBusy = true;
            // The cached full-size pixels are reused if present, so the 7000-pixel decode happens
            // at most once per visit to a photo.
            int ver = version; Photo p = cur; List<EditOp> opsNow = CurrentOps(); Px have = hiPx;
            UiTask.Then(Task.Run(() =>
            {
                if (have == null)
                {
                    using (Bitmap src = ImageIO.Load(p.Path, 7000)) have = Px.From(src);
                }
                // The pixel copy is returned together with the bitmap so the UI thread can cache
                // it in hiPx.
                return (have, Edits.Apply(have, opsNow).ToBitmap());
            }), this, t =>
            {
                hiBusy = false;
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    Log.Error("полный размер " + p.Path, t.Exception?.InnerException ?? new Exception("?"));
                    return;
                }
                (Px px, Bitmap bmp) = t.Result;
                // The ops are compared as serialized strings. If they changed during the render,
                // the bitmap is wrong and is dropped, but the pixels are still cached when the
                // photo is the same.
                if (ver != version || IsDisposed || Edits.Serialize(opsNow) != Edits.Serialize(CurrentOps()))
                {
                    bmp.Dispose();
                    if (ver == version) hiPx = px;
                    return;
                }
                hiPx = px;
                Bitmap old = hiShown;
                hiShown = bmp;
                // The scale is computed from the full-size pixel width. For example, a 6000-pixel
                // photo loaded at 6000 pixels gives 1, and the view is not reset.
                canvas.SetImage(hiShown, p.W > 0 ? p.W / (double)px.W : 1, false);
                if (old != null) old.Dispose();
            });
        }

        /// <summary>Миниатюры эффектов: каждый эффект с настройками по умолчанию применяется
        /// к уменьшенной копии показанного фото.</summary>
        private void UpdateEffectPreviews()
        {
            // Only runs while the effects tab is open and a render exists. It reads from shown on
            // the UI thread before any background work starts.
            if (shown == null || page != 2) return;
            Bitmap src = shown;
            // Shrinks so that the longer side becomes 132 pixels. For example, a 1600 × 1200
            // render becomes 132 × 99, with each side kept at least 1 pixel.
            double f = 132.0 / Math.Max(src.Width, src.Height);
            Px small;
            using (Bitmap bm = new Bitmap(Math.Max(1, (int)(src.Width * f)), Math.Max(1, (int)(src.Height * f))))
            {
                using (Graphics g = Graphics.FromImage(bm))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    g.DrawImage(src, new Rectangle(0, 0, bm.Width, bm.Height));
                }
                small = Px.From(bm);
            }
            int ver = version;
            // Each effect is applied with its default settings to the small copy. The tiles were
            // built by iterating EffectSpec.All, so index i pairs each preview with its own tile.
            UiTask.Then(Task.Run(() => EffectSpec.All.Select(s => Edits.Apply(small, new List<EditOp> { s.Default() }).ToBitmap()).ToList()), this, t =>
            {
                if (t.Status != TaskStatus.RanToCompletion) return;
                if (ver != version || IsDisposed)
                {
                    // Previews rendered for a photo that is no longer shown are disposed instead
                    // of being assigned.
                    foreach (Bitmap b in t.Result) b.Dispose();
                    return;
                }
                for (int i = 0; i < tiles.Count; i++) tiles[i].Preview = t.Result[i];
            });
        }

        // ===== вывод в интерфейс =====

        private void UpdateHeader()
        {
            if (cur == null) return;
            lTitle.Text = cur.Name;
            // The date uses Russian month names, and the header line is built from its parts:
            // date, size, position and edit marker.
            List<string> parts = new List<string> { cur.Taken.ToString("d MMMM yyyy, HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) };
            if (cur.W > 0) parts.Add(cur.W + " × " + cur.H);
            parts.Add((index + 1) + " из " + list.Count);
            // Marks photos that have committed edits. temp is not counted.
            if (ops.Count > 0) parts.Add("есть правки");
            lInfo.Text = string.Join("  ·  ", parts);
            bStar.Glyph = cur.Star ? Glyphs.StarFill : Glyphs.Star;
            bStar.GlyphColor = cur.Star ? Theme.Star : null;
            bStar.Invalidate();
            // Saving is offered only when there are committed edits.
            bSave.Enabled = ops.Count > 0 && !cur.Video;
            // «Исходный» appears only when a backup of the original exists next to the file.
            bRevert.Visible = PhotoOps.HasBackup(cur.Path);
            bPrev.Enabled = index > 0;
            bNext.Enabled = index < list.Count - 1;
            // The undo and redo buttons follow their stacks, so this method runs after every push
            // or pop.
            bUndo.Enabled = undo.Count > 0;
            bRedo.Enabled = redo.Count > 0;
            bReset.Enabled = ops.Count > 0;
            bRotL.Enabled = bRotR.Enabled = bExport.Enabled = !cur.Video;
        }

        private void UpdateInfo()
        {
            if (cur == null) return;
            // syncing is held for all the writes below, so filling the fields does not write back
            // to the photo or the library.
            syncing = true;
            infoName.Text = cur.Name;
            infoDate.Text = "Снято: " + cur.Taken.ToString("d MMMM yyyy, HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
            // The byte count is shown in mebibytes with one decimal. For example, 3,670,016 bytes
            // shows as "3.5 МБ".
            infoSize.Text = (cur.W > 0 ? cur.W + " × " + cur.H + " пикс., " : "") + (cur.Size / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " МБ";
            infoCamera.Text = cur.Camera.Length > 0 ? "Камера: " + cur.Camera : "";
            infoShot.Text = "";
            infoCamera.Visible = infoCamera.Text.Length > 0;
            // The shooting details start hidden and are filled in only after the background
            // metadata read returns.
            infoShot.Visible = false;
            infoPath.Text = cur.Dir;
            infoMap.Visible = cur.HasGps;
            infoStar.Checked = cur.Star;
            infoCaption.Text = cur.Caption;
            infoTags.Text = cur.Tags;
            syncing = false;

            if (cur.Video) return;
            Photo p = cur;
            UiTask.Then(Task.Run(() => ImageIO.ReadInfo(p.Path)), this, t =>
            {
                // The result is dropped if the user has moved to another photo, compared by
                // reference, or if the panel was disposed.
                if (t.Status != TaskStatus.RanToCompletion || ReferenceEquals(p, cur) == false || IsDisposed) return;
                PhotoInfo i = t.Result;
                // Only the non-empty values among exposure, aperture, ISO and focal length are
                // joined.
                infoShot.Text = string.Join("   ", new[] { i.Exposure, i.Aperture, i.Iso, i.Focal }.Where(s => s.Length > 0));
                infoShot.Visible = infoShot.Text.Length > 0;
            });
        }

        private void SyncSliders()
        {
            syncing = true;
            EditOp tune = ops.FirstOrDefault(o => o.Kind == "tune");
            // The values of the tune op map in order to fill light, highlights, shadows and colour
            // temperature. With no tune op, all four sliders go to 0.
            sFillBasic.Value = sFill.Value = tune != null ? tune[0] : 0;
            sHigh.Value = tune != null ? tune[1] : 0;
            sShadow.Value = tune != null ? tune[2] : 0;
            sTemp.Value = tune != null ? tune[3] : 0;
            syncing = false;
        }

        private void CaptionEdited(string text)
        {
            // Programmatic writes made with syncing set, and calls with no photo open, are
            // ignored.
            if (syncing || cur == null) return;
            // The caption is stored trimmed, then a library save is scheduled and the grid is
            // marked for redraw.
            cur.Caption = text.Trim();
            lib.ScheduleSave();
            host.MarkDirty();
        }

        // ===== правки =====

        private void PushUndo() { undo.Push(Edits.Serialize(ops)); redo.Clear(); UpdateHeader(); }

        /// <summary>Сохраняет правки в базу, сбрасывает миниатюру фото и помечает сетку к перерисовке.</summary>
        private void Commit()
        {
            // Writes ops, not temp, to the photo. An unapplied tool op therefore never reaches the
            // database or the thumbnail.
            if (cur == null) return;
            cur.Edits = Edits.Serialize(ops);
            lib.ScheduleSave();
            thumbs.Invalidate(cur);
            strip.Invalidate();     // полоска сама попросит новую миниатюру
            host.MarkDirty();
            UpdateHeader();
        }

        internal void AddOp(EditOp op)
        {
            // Ignored until the base pixels have loaded, so edits cannot be added while the photo
            // is still opening.
            if (cur == null || cur.Video || basePx == null) return;
            // Closes any open tool first. The tools that call AddOp have already closed theirs, so
            // here it returns at once.
            EndTool(false);
            PushUndo();
            ops.Add(op);
            Commit();
            // Rotating and cropping change the image's shape, so the view is reset to fit it.
            // Other ops keep the current zoom and pan.
            Rerender(op.Kind == "rot" || op.Kind == "crop");
        }

        internal void Rotate(int deg)
        {
            if (cur == null || cur.Video) return;
            // A rotation directly after another rotation is merged into that op instead of adding
            // a second one.
            if (ops.Count > 0 && ops[ops.Count - 1].Kind == "rot")
            {
                PushUndo();
                EditOp r = ops[ops.Count - 1];
                // The normalised sum stays within 0 to 359. For example, 270 + 90 gives 0 and the
                // op is removed, while 90 + 90 gives 180.
                int d = (((int)r[0] + deg) % 360 + 360) % 360;
                if (d == 0) ops.RemoveAt(ops.Count - 1);
                else r.P = new double[] { d };
                Commit();
                Rerender(true);
            }
            else AddOp(new EditOp("rot", deg));
        }

        private void TuneChanged()
        {
            // Slider moves before the photo has loaded are ignored. SyncSliders will put them back
            // when the photo loads.
            if (cur == null || basePx == null) return;
            EditOp tune = ops.FirstOrDefault(o => o.Kind == "tune");
            double[] v = { sFill.Value, sHigh.Value, sShadow.Value, sTemp.Value };
            // Values under 0.005 in magnitude count as zero, so a slider dragged back near its
            // start removes the op.
            bool zero = v.All(x => Math.Abs(x) < 0.005);
            // Only one tune op is kept. It is added on the first non-zero value, removed when all
            // four sliders are back to zero, and otherwise updated in place.
            if (tune == null && !zero) ops.Add(tune = new EditOp("tune", v));
            else if (tune != null && zero) ops.Remove(tune);
            else if (tune != null) tune.P = v;
            Commit();
            Rerender();
        }

        internal void Undo()
        {
            // Undo is ignored while its stack is empty. An open tool is closed before the ops are
            // replaced.
            if (undo.Count == 0) return;
            EndTool(false);
            // The current state goes onto the other stack before the snapshot is restored, so redo
            // can return to it.
            redo.Push(Edits.Serialize(ops));
            ops = Edits.Parse(undo.Pop());
            // Commit stores the restored ops, SyncSliders moves the sliders to the restored tune
            // values, and the view is reset because the restored ops may change the image's shape.
            Commit(); SyncSliders(); Rerender(true);
        }

        internal void Redo()
        {
            if (redo.Count == 0) return;
            EndTool(false);
            undo.Push(Edits.Serialize(ops));
            ops = Edits.Parse(redo.Pop());
            Commit(); SyncSliders(); Rerender(true);
        }

        private void ResetAll()
        {
            // Does nothing when there are no committed edits, so an empty reset never adds an undo
            // step.
            if (ops.Count == 0) return;
            EndTool(false); PushUndo(); ops.Clear();
            Commit(); SyncSliders(); Rerender(true);
        }

        private void ToggleStar()
        {
            if (cur == null) return;
            // The star is stored through the library at once. It is not part of ops and is not
            // undoable.
            cur.Star = !cur.Star;
            lib.Touch(cur);
            UpdateHeader();
            // The info-tab checkbox is updated with syncing set, so its handler does not store the
            // toggle a second time.
            syncing = true; infoStar.Checked = cur.Star; syncing = false;
        }

        // ===== инструменты (панель на месте вкладки) =====

        private void OpenTool(string kind, string title, string hint)
        {
            // Closes any tool that is already open, dropping its unapplied op, before the panel is
            // rebuilt.
            EndTool(false);
            toolKind = kind;
            // The previous tool's controls are cleared and the new title and hint are added inside
            // one layout pass.
            toolPanel.SuspendLayout();
            toolPanel.Controls.Clear();
            toolPanel.Controls.Add(new Label { Text = title, AutoSize = true, Font = Theme.Title, Margin = new Padding(0, 0, 0, S(4)) });
            if (!string.IsNullOrEmpty(hint)) toolPanel.Controls.Add(Caption(hint));
            toolPanel.ResumeLayout();
            foreach (FlowLayoutPanel f in pages) f.Visible = false;
            toolPanel.Visible = true;
            tabBar.Enabled = false;   // вкладки заняты самим инструментом
        }

        private void ToolButtons(string applyText, Action apply)
        {
            // Action row at the bottom of the tool panel.
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, S(14), 0, 0) };
            if (apply != null)
            {
                FlatButton ok = new FlatButton(Glyphs.Check, applyText) { Accent = true };
                ok.Click += delegate { apply(); };
                row.Controls.Add(ok);
            }
            // Without an apply action, the only button reads «Готово». Edits from such tools are
            // already committed as they happen.
            FlatButton cancel = new FlatButton("", apply != null ? "Отмена" : "Готово");
            cancel.Click += delegate { EndTool(false); };
            row.Controls.Add(cancel);
            toolPanel.Controls.Add(row);
        }

        private void EndTool(bool keepTemp)
        {
            // Does nothing when no tool is open, which makes it safe to call at the start of most
            // actions.
            if (toolKind == null) return;
            toolKind = null;
            canvas.Tool = CanvasTool.None;
            canvas.Cursor = Cursors.Default;
            // The canvas must be re-rendered only if an unapplied op was being previewed. Dropping
            // it without a render would leave its effect on screen.
            bool had = temp != null;
            if (!keepTemp) temp = null;
            toolPanel.Visible = false;
            tabBar.Enabled = true;
            // Returns to the tab that was open before the tool started.
            pages[page].Visible = true;
            canvas.Invalidate();
            if (had) Rerender();    // убрать с фото непринятую правку инструмента
        }

        internal void StartCrop()
        {
            if (basePx == null) return;
            OpenTool("crop", "Обрезка", "Потяните рамку или её углы. Enter — применить, Esc — отмена.");

            (string, double)[] toggles = {
                ("Свободно", 0), ("1 : 1", 1), ("4 : 3", 4.0 / 3), ("3 : 2", 1.5), ("16 : 9", 16.0 / 9),
                ("Как экран", System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / (double)System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height)
            };
            // Row of aspect-ratio toggle buttons. They wrap within the content width.
            FlowLayoutPanel g = new FlowLayoutPanel { Width = ContentWidth, AutoSize = true, WrapContents = true, Margin = new Padding(0, S(6), 0, 0) };
            List<FlatButton> buttons = new List<FlatButton>();
            CheckBox portrait = new CheckBox { Text = "Вертикально", AutoSize = true, Margin = new Padding(0, S(8), 0, 0) };
            // The selected ratio as width ÷ height. 0 means free cropping.
            double chosen = 0;
            // With «Вертикально» checked, a ratio is inverted. For example, 4 : 3 becomes 0.75.
            // Free stays 0. The crop frame is then reset to the new shape.
            Action apply = () => { canvas.CropAspect = chosen > 0 && portrait.Checked ? 1 / chosen : chosen; canvas.ResetCrop(); };
            foreach ((string text, double a) in toggles)
            {
                // «Свободно» starts checked, matching the free aspect set on the canvas below.
                FlatButton f = new FlatButton("", text) { Font = Theme.Small, Checked = a == 0 };
                f.Click += delegate { foreach (FlatButton b in buttons) b.Checked = (b == f); chosen = a; apply(); };
                buttons.Add(f);
                g.Controls.Add(f);
            }
            portrait.CheckedChanged += delegate { apply(); };
            toolPanel.Controls.Add(g);
            toolPanel.Controls.Add(portrait);

            ToolButtons("Применить", ApplyCrop);
            canvas.Tool = CanvasTool.Crop;
            // Every crop session starts free and with a reset frame, whatever was chosen the
            // previous time.
            canvas.CropAspect = 0;
            canvas.ResetCrop();
            canvas.Focus();
        }

        internal void ApplyCrop()
        {
            // The frame is read before EndTool, while the canvas is still in crop mode. The
            // rectangle is normalised, from 0 to 1 of the width and height.
            RectangleF n = canvas.CropNorm;
            EndTool(false);
            if (n.Width >= 0.998f && n.Height >= 0.998f) return;   // рамка не тронута — пустая операция ни к чему
            // Stored in normalised coordinates, so the same op crops alike at any resolution, both
            // on the base copy and on the full-size copy.
            AddOp(new EditOp("crop", n.X, n.Y, n.Width, n.Height));
        }

        internal void StartStraighten()
        {
            if (basePx == null) return;
            OpenTool("straight", "Выравнивание", "Двигайте ползунок, пока линии на фото не станут параллельны сетке.");
            // The angle is kept in temp, so it is previewed on the canvas without being committed.
            temp = new EditOp("straight", 0);
            FlatSlider sl = Slider(new FlatSlider(), -15, 15);
            Label val = Caption("0°");
            sl.ValueChanged += delegate
            {
                // The angle is rounded to 0.1°, and the render shows it at once through temp.
                temp.P = new[] { Math.Round(sl.Value, 1) };
                val.Text = temp.P[0].ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + "°";
                Rerender();
            };
            toolPanel.Controls.Add(sl);
            toolPanel.Controls.Add(val);
            // temp is taken first and then cleared, so EndTool neither drops it nor re-renders.
            // AddOp commits it afterwards. Angles that round to 0.0 are not added.
            ToolButtons("Применить", delegate { EditOp t = temp; temp = null; EndTool(false); if (t != null && Math.Abs(t[0]) >= 0.05) AddOp(t); });
            canvas.Tool = CanvasTool.Straighten;
            canvas.Invalidate();
        }

        /// <summary>Исправление красных глаз: каждая обведённая рамка сразу добавляется как правка.</summary>
        internal void StartRedEye()
        {
            if (basePx == null) return;
            OpenTool("redeye", "Красные глаза", "Обведите рамкой каждый красный глаз — цвет исправится сразу. Ошиблись — «Отменить».");
            // Each box drawn on the canvas is committed as soon as it is drawn, so this tool only
            // needs a «Готово» button.
            ToolButtons(null, null);
            canvas.Tool = CanvasTool.RedEye;
        }

        internal void RedEyeAdded(RectangleF r)
        {
            // Boxes drawn while another tool is active are ignored.
            if (toolKind != "redeye") return;
            // Each box becomes its own op with its own undo step, so «Отменить» removes only the
            // last eye.
            PushUndo();
            ops.Add(new EditOp("redeye", r.X, r.Y, r.Width, r.Height));
            Commit();
            Rerender();
        }

        internal void StartPick()
        {
            if (basePx == null) return;
            OpenTool("pick", "Нейтральный цвет", "Щёлкните на фото по месту, которое должно быть серым или белым (стена, лист бумаги, облако).");
            ToolButtons(null, null);
            canvas.Tool = CanvasTool.Pick;
        }

        internal void NeutralPicked(Color c)
        {
            // Clicks are ignored unless the neutral-colour tool is open.
            if (toolKind != "pick") return;
            (double rw, double gw, double bw) = Fx.NeutralGains(c);
            // The tool is closed first. AddOp then adds the white-balance gains as an ordinary
            // undoable op.
            EndTool(false);
            AddOp(new EditOp("wb", rw, gw, bw));
        }

        internal void StartEffect(EffectSpec spec)
        {
            if (basePx == null) return;
            // Effects without settings are committed straight away, with no tool panel.
            if (!spec.HasParams)
            {
                AddOp(spec.Default());
                return;
            }
            OpenTool("fx", spec.Title, spec.Focal ? "Щёлкните на фото, чтобы выбрать, что останется цветным." : null);
            fxSpec = spec;
            // The sliders start at each parameter's default, and temp is built at once so the
            // effect is visible as soon as the panel opens.
            fxVals = spec.Params.Select(p => p.Def).ToArray();
            fxColor = spec.DefColor;
            fxFocal = new PointF(0.5f, 0.5f);
            temp = spec.Build(fxVals, fxColor, fxFocal);
            for (int i = 0; i < spec.Params.Length; i++)
            {
                // k is a per-iteration copy, so each slider writes to its own entry in fxVals.
                int k = i;
                (string title, double min, double max, double def) = spec.Params[i];
                toolPanel.Controls.Add(Caption(title, true));
                FlatSlider s = Slider(new FlatSlider(), min, max);
                // The slider is set to its default before its handler is attached, so this write
                // does not trigger a rebuild.
                s.Value = def;
                s.ValueChanged += delegate { fxVals[k] = s.Value; temp = fxSpec.Build(fxVals, fxColor, fxFocal); Rerender(); };
                toolPanel.Controls.Add(s);
            }
            // A negative default colour means the effect has no colour setting, so the colour
            // picker is not added.
            if (spec.DefColor >= 0)
            {
                toolPanel.Controls.Add(Caption("Цвет", true));
                FlatButton sw = new FlatButton("", "Выбрать цвет…");
                // Значок кнопки показывает выбранный цвет
                sw.Glyph = "■";
                // The colour is stored without alpha, so full opacity is added before drawing the
                // swatch.
                void SetSwatch() { sw.GlyphColor = Color.FromArgb(fxColor | unchecked((int)0xFF000000)); }
                SetSwatch();
                sw.Click += delegate
                {
                    using (ColorDialog d = new ColorDialog { Color = Color.FromArgb(fxColor | unchecked((int)0xFF000000)), FullOpen = true })
                    {
                        if (d.ShowDialog(this) != DialogResult.OK) return;
                        // Alpha is stripped, so fxColor always holds only the RGB bits.
                        fxColor = d.Color.ToArgb() & 0xFFFFFF;
                        SetSwatch(); sw.Invalidate();
                        temp = fxSpec.Build(fxVals, fxColor, fxFocal);
                        Rerender();
                    }
                };
                toolPanel.Controls.Add(sw);
            }
            // Only effects that use a focal point switch the canvas into focal-picking mode.
            if (spec.Focal) canvas.Tool = CanvasTool.Focal;
            ToolButtons("Применить", delegate { EditOp t = temp; temp = null; EndTool(false); if (t != null) AddOp(t); });
            // Renders the default preview straight away.
            Rerender();
        }

        private void FocalPicked(PointF p)
        {
            // Only accepted while an effect that uses a focal point is open.
            if (toolKind != "fx" || fxSpec == null || !fxSpec.Focal) return;
            fxFocal = p;
            temp = fxSpec.Build(fxVals, fxColor, fxFocal);
            Rerender();
        }

        // ===== файл на диске =====

        private void SaveToFile()
        {
            if (cur == null || ops.Count == 0) return;
            // Whether a backup already exists changes the confirmation message.
            bool first = !PhotoOps.HasBackup(cur.Path);
            if (!Ask.Yes(FindForm(), "Записать правки в файл «" + cur.Name + "»?\n\n" + (first
                ? "Исходный файл сохранится в скрытой папке .solletor-originals рядом с фото — его можно будет вернуть кнопкой «Исходный»."
                : "Исходный файл уже сохранён ранее — его можно вернуть кнопкой «Исходный»."))) return;
            Photo p = cur;
            // The ops are copied, so the save on the background thread cannot see later changes
            // made in the UI.
            List<EditOp> opsNow = ops.Select(o => o.Copy()).ToList();
            canvas.Message = "Сохранение…";
            canvas.Invalidate();
            // The whole panel is disabled until the save finishes, so the ops cannot change or the
            // photo switch halfway through.
            Enabled = false;
            UiTask.Then(Task.Run(() => PhotoOps.SaveEdits(p.Path, opsNow)), this, t =>
            {
                Enabled = true;
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    // The edits are now baked into the file itself, so the stored op list is
                    // cleared and the thumbnail and library entry are refreshed.
                    p.Edits = ""; thumbs.Invalidate(p); lib.Refresh(p);
                    host.Notify("Правки сохранены в файл", p.Name, false);
                }
                else
                {
                    Exception ex = t.Exception != null ? t.Exception.InnerException : null;
                    Log.Error("сохранить правки " + p.Path, ex ?? new Exception("?"));
                    MessageBox.Show(FindForm(), "Не удалось сохранить:\n" + (ex != null ? ex.Message : null), "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // If the saved photo is still the one shown, it is reloaded from disk, which also
                // clears ops and the undo history.
                if (ReferenceEquals(p, cur)) Reload();
            });
        }

        private void RevertFile()
        {
            // Does nothing unless a backup exists for this file.
            if (cur == null || !PhotoOps.HasBackup(cur.Path)) return;
            if (!Ask.Yes(FindForm(), "Вернуть исходный файл «" + cur.Name + "»? Сохранённые правки пропадут.")) return;
            Photo p = cur;
            UiTask.Then(Task.Run(() => PhotoOps.Revert(p.Path)), this, t =>
            {
                // On success, the stored edits are cleared along with the file, so no op from the
                // edited version remains.
                if (t.Status == TaskStatus.RanToCompletion) { p.Edits = ""; thumbs.Invalidate(p); lib.Refresh(p); }
                else MessageBox.Show(FindForm(), t.Exception?.InnerException?.Message, "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (ReferenceEquals(p, cur)) Reload();
            });
        }

        private void Reload()
        {
            // Clearing cur and index makes Go reload the same position instead of returning early.
            int i = index;
            index = -1;
            cur = null;
            Go(i);
        }

        private void ShowMoreMenu()
        {
            if (cur == null) return;
            ContextMenuStrip m = new ContextMenuStrip { Font = Theme.Normal, ShowImageMargin = false };
            // Disposal is posted to the message queue instead of running inside the Closed
            // handler, so the menu is not disposed while its own event is still running.
            m.Closed += delegate { BeginInvoke(new Action(m.Dispose)); };
            // The photo is captured when the menu opens, so each item acts on that photo even if
            // the view moves on.
            Photo p = cur;
            m.Items.Add("Копировать в буфер обмена", null, delegate { host.CopyToClipboard(p); });
            m.Items.Add("Печать…", null, delegate { host.PrintPhotos(new List<Photo> { p }); });
            m.Items.Add("Сделать обоями рабочего стола", null, delegate { host.SetWallpaper(p); });
            m.Items.Add("Добавить в альбом…", null, delegate { host.AddToAlbumMenu(new List<Photo> { p }, bMore); });
            m.Items.Add("Открыть в другой программе", null, delegate { Util.Open(p.Path); });
            m.Items.Add("Показать в папке", null, delegate { Util.ShowInFolder(p.Path); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Удалить (в корзину)", null, delegate { host.DeletePhotos(new List<Photo> { p }); });
            // The menu opens just below the «Ещё» button.
            m.Show(bMore, new Point(0, bMore.Height));
        }

        public void GoTo(Photo p)
        {
            // Photos not in the current list are ignored.
            int i = list.IndexOf(p);
            if (i >= 0) Go(i);
        }

        public void RemovePhoto(Photo p)
        {
            int i = list.IndexOf(p);
            if (i < 0) return;
            list.RemoveAt(i);
            // If the shown photo was removed, the filmstrip moves to the photo that took its slot,
            // or to the new last one. Otherwise it keeps the current photo at its new position.
            strip.SetItems(list, ReferenceEquals(p, cur) ? Math.Min(i, list.Count - 1) : list.IndexOf(cur));
            // Removing the shown photo reloads at the same slot, and an empty list closes the
            // viewer through Go. Removing an earlier photo moves index down by one, so it still
            // points at cur.
            if (ReferenceEquals(p, cur)) { index = -1; cur = null; Go(Math.Min(i, list.Count - 1)); }
            else if (i < index) index--;
        }

        // ===== горячие клавиши =====

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Keys pass through unchanged while the panel is hidden or empty.
            if (!Visible || cur == null) return base.ProcessCmdKey(ref msg, keyData);
            // While a text box has focus, keys used for editing text are left to it. Ctrl+S, F11,
            // Escape and the star and rotate shortcuts still work.
            bool inText = ActiveControlDeep() is TextBoxBase;
            switch (keyData)
            {
                case Keys.Escape:
                    // Escape closes the open tool first. Only when no tool is open does it leave
                    // the viewer.
                    if (toolKind != null) EndTool(false); else host.EscapeViewer();
                    return true;
                case Keys.Enter:
                    // Enter only applies a crop. In any other case it falls through to the default
                    // handling.
                    if (toolKind != "crop") break;
                    ApplyCrop();
                    return true;
                case Keys.Left: case Keys.PageUp: if (inText) break; Go(index - 1); return true;
                case Keys.Right: case Keys.PageDown: case Keys.Space: if (inText) break; Go(index + 1); return true;
                case Keys.Home: if (inText) break; Go(0); return true;
                case Keys.End: if (inText) break; Go(list.Count - 1); return true;
                case Keys.Control | Keys.Z: if (inText) break; Undo(); return true;
                case Keys.Control | Keys.Y: if (inText) break; Redo(); return true;
                case Keys.Control | Keys.S: SaveToFile(); return true;
                case Keys.F11: host.Slideshow(list, index, false); return true;
                case Keys.Delete: if (inText) break; host.DeletePhotos(new List<Photo> { cur }); return true;
                case Keys.Control | Keys.D8: ToggleStar(); return true;
                case Keys.Control | Keys.R: Rotate(90); return true;
                case Keys.Control | Keys.Shift | Keys.R: Rotate(270); return true;
                case Keys.Control | Keys.C: if (inText) break; host.CopyToClipboard(cur); return true;
                // Each step zooms by a factor of 1.25. For example, 1.0 → 1.25 → 1.5625, and one
                // minus step goes back from 1.25 to 1.0.
                case Keys.Oemplus: case Keys.Add: if (inText) break; canvas.ZoomTo(canvas.ViewScale * 1.25); return true;
                case Keys.OemMinus: case Keys.Subtract: if (inText) break; canvas.ZoomTo(canvas.ViewScale / 1.25); return true;
                case Keys.D0: if (inText) break; canvas.ResetZoom(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private Control ActiveControlDeep()
        {
            // Follows the active control down through nested containers, so a focused text box
            // inside a user control is still found.
            Control c = FindForm() != null ? FindForm().ActiveControl : null;
            while (c is ContainerControl && ((ContainerControl)c).ActiveControl != null) c = ((ContainerControl)c).ActiveControl;
            return c;
        }

        protected override void Dispose(bool disposing)
        {
            // The pixel buffers and bitmaps are released before the timers and the base control
            // are disposed.
            if (disposing) { Release(); hiTimer.Dispose(); fxTimer.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>Освобождает самые тяжёлые объекты: картинки и пиксели открытого фото.</summary>
        public void Release()
        {
            // Any open tool is closed, and version is increased so running loads and renders
            // discard their results instead of setting images.
            EndTool(false);
            version++;
            hiTimer.Stop(); fxTimer.Stop();
            // The canvas lets go of its image before the bitmaps are disposed, so it never paints
            // a disposed image.
            canvas.SetImage(null, 1, true);
            if (shown != null) shown.Dispose();
            if (hiShown != null) hiShown.Dispose();
            if (placeholder != null) placeholder.Dispose();
            shown = hiShown = placeholder = null;
            basePx = hiPx = null;
            // Clears the effect thumbnails along with the pixels and bitmaps.
            foreach (EffectTile t in tiles) t.Preview = null;
            cur = null; index = -1;
        }
    }
}
