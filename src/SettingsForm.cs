/*
 * Shows a tabbed settings window and edits a working copy of the host's settings. The constructor
 * takes that copy from `app.Settings.Clone()` and builds the four pages. `LoadValues` then fills
 * the controls from the copy. Connecting or disconnecting the cloud changes the copy at once and
 * redraws the status through `ShowCloudState`. `Apply` first checks for a hotkey clash and a
 * usable folder, then writes the controls back into the copy and hands it to the host with
 * `ApplySettings`. Only after that does it start any queued cloud logouts in the background and
 * close the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>
    /// Settings like Lightshot's, as one window with tabs: General, Hotkeys, Cloud, About.
    /// On OK the settings are applied to the app right away.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Host that provides the current settings, the hotkey warning text and the hotkey suspend
        /// and resume handlers, and that receives the edited settings in `Apply`.
        /// </summary>
        private readonly ISettingsHost app;
        /// <summary>
        /// Working copy the whole form edits: controls, the connect dialog and the disconnect
        /// button all write here, and only `Apply` passes it to the host.
        /// </summary>
        private readonly Settings st;

        /// <summary>
        /// Fills whatever space the bottom button panel leaves; see the order in which both are
        /// added to `Controls`.
        /// </summary>
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

        // General
        private readonly CheckBox cbAutostart = new CheckBox { Text = "Запускать вместе с Windows", AutoSize = true };
        private readonly CheckBox cbNotify = new CheckBox { Text = "Показывать уведомления", AutoSize = true };
        private readonly CheckBox cbAsk = new CheckBox { Text = "Спрашивать, куда сохранить (иначе — сразу в папку)", AutoSize = true };
        private readonly TextBox tbFolder = new TextBox { Width = 300 };
        private readonly RadioButton rbPng = new RadioButton { Text = "PNG (без потерь)", AutoSize = true };
        private readonly RadioButton rbJpg = new RadioButton { Text = "JPG", AutoSize = true };
        /// <summary>
        /// Range 30–100; `LoadValues` clamps the stored quality into the same range, because
        /// `NumericUpDown.Value` throws when given a value outside `Minimum`..`Maximum`.
        /// </summary>
        private readonly NumericUpDown nuQuality = new NumericUpDown { Minimum = 30, Maximum = 100, Width = 60 };

        // Hotkeys
        private readonly HotkeyBox hkRegion = new HotkeyBox { Width = 220 };
        private readonly HotkeyBox hkFull = new HotkeyBox { Width = 220 };
        /// <summary>
        /// Shows `app.HotkeyWarning`; a maximum width with height 0 makes the auto-sized label wrap
        /// at 470 px and grow downward.
        /// </summary>
        private readonly Label lbHkWarn = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(0x9A, 0x5B, 0x00),
            MaximumSize = new Size(470, 0),
        };

        // Cloud
        private readonly Label lbCloud = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            Font = new Font("Segoe UI Semibold", 9.5f),
        };

        /// <summary>
        /// Text is set by `ShowCloudState` and changes with the connection state, so it is not set
        /// here.
        /// </summary>
        private readonly Button btConnect = new Button { AutoSize = true, Padding = new Padding(8, 1, 8, 1) };
        private readonly Button btDisconnect = new Button { Text = "Отключить", AutoSize = true };
        private readonly TextBox tbCloudFolder = new TextBox { Width = 200 };
        private readonly RadioButton rbDirect = new RadioButton { Text = "прямая ссылка на картинку (открывается сразу)", AutoSize = true };
        private readonly RadioButton rbPage = new RadioButton { Text = "страница Облака (с кнопкой «Скачать»)", AutoSize = true };
        private readonly CheckBox cbCopyLink = new CheckBox { Text = "Копировать ссылку в буфер после загрузки", AutoSize = true };
        private readonly RadioButton rbGoogle = new RadioButton { Text = "Google Объектив", AutoSize = true };
        private readonly RadioButton rbYandex = new RadioButton { Text = "Яндекс Картинки", AutoSize = true };
        // Logouts of the tokens disconnected in this session; Apply runs them, Cancel drops them.
        private Action logout;

        /// <summary>
        /// When set before the form is shown, `ShowWithoutActivation` returns true and the window
        /// appears without taking focus.
        /// </summary>
        internal bool NoActivate;
        protected override bool ShowWithoutActivation { get { return NoActivate; } }

        /// <summary>
        /// Exposes the tab control so callers can switch or inspect the page after construction.
        /// </summary>
        public TabControl Tabs { get { return this.tabs; } }

        /// <summary>
        /// The `tab` argument picks the starting page: "hotkeys", "cloud" or "about"; any other
        /// value, null included, leaves General selected.
        /// </summary>
        public SettingsForm(ISettingsHost app, string tab)
        {
            this.app = app;
            this.st = app.Settings.Clone();

            Theme.BeginDialog(this);

            Text = "Настройки — SolleTor";
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 520);
            Icon = AppIcon.MakeIcon(32);

            tabs.TabPages.Add(PageGeneral());
            tabs.TabPages.Add(PageHotkeys());
            tabs.TabPages.Add(PageCloud());
            tabs.TabPages.Add(PageAbout());

            // Indices follow the order the pages are added above: "cloud" maps to 2, the third
            // page added, so reordering pages means updating these numbers.
            if (tab == "cloud") tabs.SelectedIndex = 2;
            else if (tab == "about") tabs.SelectedIndex = 3;
            else if (tab == "hotkeys") tabs.SelectedIndex = 1;

            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(8),
            };

            // Save has no `DialogResult`, so a click only runs `Apply`, which may refuse and keep
            // the form open when validation fails.
            var ok = new Button
            {
                Text = "Сохранить", AutoSize = true,
                Padding = new Padding(10, 1, 10, 1),
            };
            var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) => Apply();
            // The form is shown modeless, where a DialogResult alone does not close it, so Cancel
            // (and Esc through CancelButton) closes it itself, applying nothing.
            cancel.Click += (_, _) => Close();

            // With right-to-left flow the first control added sits at the right edge, so Cancel
            // ends up rightmost and Save to its left.
            bottom.Controls.Add(cancel);
            bottom.Controls.Add(ok);
            // Docking is laid out from the last control added backwards, so the bottom panel
            // claims its strip first and the fill-docked tabs take the rest; swapping these two
            // adds would let the tabs cover the buttons.
            Controls.Add(this.tabs);
            Controls.Add(bottom);

            // Enter triggers Save, which goes through the same validation in `Apply`.
            AcceptButton = ok;
            CancelButton = cancel;

            LoadValues();
            Theme.EndDialog(this);
        }

        /// <summary>
        /// Wraps a page's content in a tab page; content deriving from `ScrollableControl` gets
        /// `AutoScroll`, so it shows scroll bars instead of being clipped when it is taller than
        /// the tab.
        /// </summary>
        private TabPage Page(string title, Control content)
        {
            var p = new TabPage(title) { UseVisualStyleBackColor = true };
            if (content is ScrollableControl sc) sc.AutoScroll = true;
            p.Controls.Add(content);
            return p;
        }

        private TabPage PageGeneral()
        {
            var p = Ui.Flow(FlowDirection.TopDown);

            p.Controls.Add(cbAutostart);
            p.Controls.Add(Ui.Note("Программа работает в трее (у часов) и ждёт клавишу PrtScn."));
            p.Controls.Add(cbNotify);

            p.Controls.Add(Ui.Head("Просмотр фото"));
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            // Disabled while `Paths.Custom` is true, the same condition that disables the
            // autostart checkbox in `LoadValues`.
            var btOpenAssoc = new Button { Text = "Открывать все фото в SolleTor…", AutoSize = true, Padding = new Padding(8, 1, 8, 1), Enabled = !Paths.Custom };
            var lbDefault = new Label { AutoSize = true, Margin = new Padding(6, 7, 3, 3) };
            // Shows the check mark text only while `FileAssoc` reports `.jpg` as defaulting to
            // this program, and an empty label otherwise.
            void refreshAssoc()
            {
                lbDefault.Text = FileAssoc.IsDefault(".jpg") ? "✓ сейчас JPG открываются в SolleTor" : "";
            }
            btOpenAssoc.Click += (_, _) => { FileAssoc.OpenDefaultsUi(); };
            // Rerun on every activation, so after the user returns from the Windows default-apps
            // screen the label reflects the choice made there.
            Activated += (_, _) => refreshAssoc();
            refreshAssoc();
            row.Controls.Add(btOpenAssoc);
            row.Controls.Add(lbDefault);
            p.Controls.Add(row);
            p.Controls.Add(Ui.Note("В открывшихся настройках Windows выберите SolleTor в пункте «Просмотр фотографий». Потом двойной щелчок по фото откроет его здесь, как в Picasa."));

            p.Controls.Add(Ui.Head("Сохранение"));
            var pathRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var bt = new Button { Text = "Обзор…", AutoSize = true };
            // The browser starts at the folder currently typed; if the dialog is cancelled the
            // text box is left unchanged.
            bt.Click += (_, _) =>
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "Папка для скриншотов",
                    SelectedPath = tbFolder.Text,
                    ShowNewFolderButton = true,
                };
                if (dlg.ShowDialog(this) == DialogResult.OK) tbFolder.Text = dlg.SelectedPath;
            };
            var bo = new Button { Text = "Открыть", AutoSize = true };
            // The folder is created first so a path that does not exist yet can still be opened;
            // any failure, such as an empty or invalid path, is shown in a message box instead of
            // escaping the click handler.
            bo.Click += (_, _) =>
            {
                try
                {
                    System.IO.Directory.CreateDirectory(tbFolder.Text);
                    Util.Open(tbFolder.Text);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "SolleTor"); }
            };
            pathRow.Controls.Add(tbFolder);
            pathRow.Controls.Add(bt);
            pathRow.Controls.Add(bo);
            p.Controls.Add(new Label { Text = "Папка для скриншотов:", AutoSize = true });
            p.Controls.Add(pathRow);

            p.Controls.Add(cbAsk);

            var fmtRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
            fmtRow.Controls.Add(new Label { Text = "Формат:", AutoSize = true, Margin = new Padding(3, 6, 6, 3) });
            fmtRow.Controls.Add(rbPng);
            fmtRow.Controls.Add(rbJpg);
            fmtRow.Controls.Add(new Label { Text = "качество", AutoSize = true, Margin = new Padding(6, 6, 3, 3) });
            fmtRow.Controls.Add(nuQuality);
            p.Controls.Add(fmtRow);

            // Only fires on changes; `LoadValues` sets the initial enabled state from the loaded
            // format.
            rbJpg.CheckedChanged += (_, _) => nuQuality.Enabled = rbJpg.Checked;

            return Page("Основные", p);
        }

        private TabPage PageHotkeys()
        {
            var p = Ui.Flow(FlowDirection.TopDown);

            var grid = Ui.Grid(2);
            grid.Controls.Add(new Label { Text = "Выделить область:", AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(hkRegion);
            grid.Controls.Add(new Label { Text = "Весь экран сразу:", AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(hkFull);
            p.Controls.Add(grid);
            p.Controls.Add(Ui.Note("Щёлкните поле и нажмите сочетание. Backspace — отключить.\n«Весь экран сразу» сохраняет снимок всех мониторов в папку и копирует его в буфер."));
            p.Controls.Add(lbHkWarn);

            p.Controls.Add(Ui.Head("В окне выделения"));
            var keys = Ui.Grid(2);
            keys.Margin = new Padding(3, 0, 3, 6);
            // Each row is a key and its description; the loop below adds them as two labels per
            // row, key first, in this order.
            var rows = new[,]
            {
                { "Ctrl+C, Enter", "копировать и закрыть" },
                { "Ctrl+S", "сохранить" },
                { "Ctrl+D", "загрузить в Облако, ссылка — в буфер" },
                { "Ctrl+P", "печать" },
                { "Ctrl+Z, Ctrl+Y", "отменить, вернуть" },
                { "Ctrl+A", "весь монитор (ещё раз — все мониторы)" },
                { "Клик по окну", "выделить это окно" },
                { "P L A R M T B", "карандаш, линия, стрелка, прямоугольник, маркер, текст, размытие" },
                { "Колесо мыши", "толщина линии или размер текста" },
                { "Shift", "ровные линии (45°) и квадраты" },
                { "Стрелки", "сдвинуть выделение (с Shift — на 10 px, с Ctrl — размер)" },
                { "Правая кнопка", "снять инструмент или выделить заново" },
                { "Esc", "закрыть" },
            };
            // `GetLength(0)` is the number of rows, 13 here, each adding two labels.
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                keys.Controls.Add(new Label
                {
                    Text = rows[i, 0], AutoSize = true,
                    Font = new Font("Segoe UI Semibold", 8.5f),
                    Margin = new Padding(0, 1, 10, 1),
                });
                keys.Controls.Add(new Label
                {
                    Text = rows[i, 1], AutoSize = true,
                    ForeColor = Color.FromArgb(0x4A, 0x4F, 0x57),
                    MaximumSize = new Size(330, 0),
                    Margin = new Padding(0, 1, 0, 1),
                });
            }
            p.Controls.Add(keys);
            // While either hotkey box has focus the app's global hotkeys are suspended, so
            // pressing the current combination is captured by the box instead of firing the app's
            // action; leaving the box resumes them.
            hkRegion.FocusIn += app.SuspendHotkeys;
            hkFull.FocusIn += app.SuspendHotkeys;
            hkRegion.FocusOut += app.ResumeHotkeys;
            hkFull.FocusOut += app.ResumeHotkeys;

            return Page("Клавиши", p);
        }

        private TabPage PageCloud()
        {
            var p = Ui.Flow(FlowDirection.TopDown);

            p.Controls.Add(lbCloud);

            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 4) };
            row.Controls.Add(btConnect);
            row.Controls.Add(btDisconnect);
            var bo = new Button { Text = "Открыть Облако", AutoSize = true };
            bo.Click += (_, _) =>
            {
                // Uses the URL held in the working copy, which may already differ from the host's
                // if the user reconnected in this session, and the folder text exactly as typed,
                // not the normalized form `Apply` stores.
                try { Util.Open(CloudClient.FolderUrl(st.CloudUrl, tbCloudFolder.Text)); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "SolleTor"); }
            };
            row.Controls.Add(bo);
            p.Controls.Add(row);

            btConnect.Click += (_, _) =>
            {
                // The dialog receives the working copy, so a connection made here reaches the host
                // only through `Apply`.
                using var dlg = new CloudConnectForm(st, null);
                dlg.TopMost = false;
                dlg.ShowDialog(this);
                // CloudConnectForm меняет только st этой формы — показываем итог до Apply,
                // иначе статус рисуется по старым значениям (подключиться пришлось бы дважды).
                ShowCloudState();
            };
            // `logout` is a multicast delegate, so each disconnect appends one call. Example:
            // connect with token A and disconnect (A queued), then reconnect with token B and
            // disconnect again (B queued); `Apply` runs both in that order.
            btDisconnect.Click += (_, _) =>
            {
                // The URL and token are copied before st is cleared, because the logout runs later
                // and needs the old values. The status is redrawn at once, without waiting for the
                // logout.
                var token = st.CloudToken;
                var url = st.CloudUrl;
                st.CloudToken = "";
                st.CloudUser = "";
                // The app keeps using the token until Apply, so it is logged out only there, and
                // Cancel leaves it valid.
                logout += () => new CloudClient(url, token).Logout();
                ShowCloudState();
            };

            // The folder typed here is normalized only in `Apply`.
            var cloudRow = Ui.Grid(2);
            cloudRow.Controls.Add(new Label { Text = "Папка в Облаке:", AutoSize = true, Anchor = AnchorStyles.Left });
            cloudRow.Controls.Add(tbCloudFolder);
            p.Controls.Add(cloudRow);

            p.Controls.Add(Ui.Head("Какую ссылку давать"));
            var linkCol = Ui.Flow(FlowDirection.TopDown);
            linkCol.Padding = new Padding(0);
            linkCol.Controls.Add(rbDirect);
            linkCol.Controls.Add(rbPage);
            p.Controls.Add(linkCol);
            p.Controls.Add(cbCopyLink);

            p.Controls.Add(Ui.Head("«Найти похожие» ищет в"));
            var searchRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            searchRow.Controls.Add(rbGoogle);
            searchRow.Controls.Add(rbYandex);
            p.Controls.Add(searchRow);
            p.Controls.Add(Ui.Note("Для поиска картинка загружается в Облако, и поисковик получает на неё ссылку."));

            return Page("Облако", p);
        }

        private TabPage PageAbout()
        {
            var p = Ui.Flow(FlowDirection.TopDown);

            var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            var logo = new PictureBox
            {
                Image = AppIcon.Render(48),
                SizeMode = PictureBoxSizeMode.AutoSize,
                Margin = new Padding(3, 3, 12, 3),
            };
            var title = new Label
            {
                Text = "SolleTor " + App.Version,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 14f),
                Margin = new Padding(3, 12, 3, 3),
            };
            head.Controls.Add(logo);
            head.Controls.Add(title);
            p.Controls.Add(head);

            p.Controls.Add(Ui.Note("Скриншоты как в Lightshot: PrtScn → выделите область → пометки → копировать, сохранить, загрузить в Облако со ссылкой, поделиться, найти похожие, напечатать.\n\nФотоальбом как в Picasa: папки и альбомы, звёзды, поиск, просмотр и слайд-шоу, правка (обрезка, выравнивание, красные глаза, «Мне повезёт», свет и цвет, эффекты), коллаж, экспорт, дубликаты, импорт, загрузка альбомов в Облако.\n\nЧасть экосистемы Northwind Suite."));

            var link = new LinkLabel { Text = "Папка настроек и журнала", AutoSize = true };
            // Opens the settings and log folder given by `Paths.Home`.
            link.LinkClicked += (_, _) => Util.Open(Paths.Home);
            p.Controls.Add(link);

            var site = new LinkLabel { Text = "vendor.example", AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            site.LinkClicked += (_, _) => Util.Open("https://vendor.example");
            p.Controls.Add(site);

            return Page("О программе", p);
        }

        /// <summary>
        /// Copies the working copy into the controls. Format, link type and search are
        /// string-compared, so any value other than "jpg", "page" or "yandex" selects PNG, direct
        /// link or the first search option respectively.
        /// </summary>
        private void LoadValues()
        {
            cbAutostart.Checked = st.Autostart;
            // Autostart can't be changed while `Paths.Custom` is true, though the stored value is
            // still shown.
            cbAutostart.Enabled = !Paths.Custom;
            cbNotify.Checked = st.Notifications;
            cbAsk.Checked = st.AskSavePath;
            tbFolder.Text = st.SaveFolder;
            rbPng.Checked = st.Format != "jpg";
            rbJpg.Checked = st.Format == "jpg";
            // Example: a stored quality of 10 shows as 30, and `Apply` then saves 30.
            nuQuality.Value = Util.Clamp(st.JpegQuality, 30, 100);
            nuQuality.Enabled = rbJpg.Checked;

            hkRegion.Value = Hotkey.Parse(st.HotkeyRegion, default);
            hkFull.Value = Hotkey.Parse(st.HotkeyFull, default);
            lbHkWarn.Text = app.HotkeyWarning;

            tbCloudFolder.Text = st.CloudFolder;
            rbDirect.Checked = st.LinkType != "page";
            rbPage.Checked = st.LinkType == "page";
            cbCopyLink.Checked = st.CopyLink;
            rbGoogle.Checked = st.Search != "yandex";
            rbYandex.Checked = st.Search == "yandex";

            ShowCloudState();
        }

        /// <summary>
        /// Redraws the cloud status, the connect button text and the disconnect button's visibility
        /// purely from the working copy; it is called on load and after each connect or disconnect.
        /// </summary>
        private void ShowCloudState()
        {
            if (st.CloudConnected)
            {
                // The user part is added only when non-empty; with no user the text is the prefix
                // followed directly by the URL.
                lbCloud.Text = "Подключено: " + (string.IsNullOrEmpty(st.CloudUser) ? "" : st.CloudUser + " — ") + st.CloudUrl;
                lbCloud.ForeColor = Color.FromArgb(0x13, 0x73, 0x33);
                btConnect.Text = "Подключить заново";
                btDisconnect.Visible = true;
            }
            else
            {
                lbCloud.Text = "Облако не подключено — скриншоты нельзя загрузить по ссылке.";
                lbCloud.ForeColor = Color.FromArgb(0x9A, 0x5B, 0x00);
                btConnect.Text = "Подключить Облако…";
                btDisconnect.Visible = false;
            }
        }

        private void Apply()
        {
            // A clash counts only for a non-empty combination: both boxes empty (both actions off)
            // are equal but allowed.
            if (hkRegion.Value.Equals(hkFull.Value) && !hkRegion.Value.IsEmpty)
            {
                MessageBox.Show(this, "У двух действий одинаковое сочетание клавиш.", "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An empty folder is turned into a thrown `IOException`, so it reaches the same
            // warning as a `CreateDirectory` failure; either way `Apply` returns before touching
            // the working copy and the form stays open.
            var folder = tbFolder.Text.Trim();
            try
            {
                if (folder.Length == 0) throw new System.IO.IOException("Укажите папку");
                System.IO.Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Папка для скриншотов недоступна:" + "\n" + ex.Message,
                    "SolleTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Reached only after both checks pass, so a refused Save leaves the working copy
            // without the control values.
            st.Autostart = cbAutostart.Checked;
            st.Notifications = cbNotify.Checked;
            st.AskSavePath = cbAsk.Checked;
            st.SaveFolder = folder;
            st.Format = rbJpg.Checked ? "jpg" : "png";
            st.JpegQuality = (int)nuQuality.Value;
            st.HotkeyRegion = hkRegion.Value.ToString();
            st.HotkeyFull = hkFull.Value.ToString();

            // Normalizes the cloud folder: backslashes become slashes, empty or "/" gives
            // `Settings.DefaultCloudFolder`, anything else gets a single leading slash with outer
            // slashes removed. Example: " \Shots\Work\ " trims to "\Shots\Work\", becomes
            // "/Shots/Work/", and is stored as "/Shots/Work".
            var cf = tbCloudFolder.Text.Trim().Replace('\\', '/');
            st.CloudFolder = cf.Length == 0 || cf == "/" ? Settings.DefaultCloudFolder : "/" + cf.Trim('/');
            st.LinkType = rbPage.Checked ? "page" : "direct";
            st.CopyLink = cbCopyLink.Checked;
            st.Search = rbYandex.Checked ? "yandex" : "google";

            // The host receives the new settings before the queued logouts start, and the logouts
            // run on the thread pool without the form waiting for them.
            app.ApplySettings(st);
            if (logout != null) System.Threading.Tasks.Task.Run(logout);
            // `OK` is set for callers that read `DialogResult`; `Close` is called explicitly
            // because the form may be shown modeless.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
