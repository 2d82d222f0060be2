/*
 * Four modal dialogs (export, cloud upload, album folders and import) are built on shared helpers
 * in Dlg that create labels, buttons and folder pickers in one style. Each form calls Dlg.Setup
 * first and Theme.EndDialog last, after all its controls are added. The caller reads the user's
 * choices from public properties once ShowDialog returns OK. ExportForm also writes its choices
 * back into Settings, and only after its folder check passes. ImportForm scans the chosen source
 * on background tasks, uses a version counter to drop stale results, and copies files with a
 * progress bar and cancellation on close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolleTor
{
    // Обычные диалоги
    internal static class Dlg
    {
        /// <summary>
        /// Gives a form the common dialog look: a fixed border, no maximize or minimize box,
        /// centred over its parent, hidden from the taskbar, a client area of w by h, the panel
        /// colour and the app icon; Theme.BeginDialog runs before any of this, and every form here
        /// pairs it with Theme.EndDialog at the end of its constructor.
        /// </summary>
        public static void Setup(Form f, string title, int w, int h)
        {
            Theme.BeginDialog(f);
            f.Text = title;
            f.Font = Theme.Normal;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ShowInTaskbar = false;
            f.ClientSize = new Size(w, h);
            f.BackColor = Theme.Panel;
            f.Icon = AppIcon.MakeIcon(32);
        }

        /// <summary>
        /// With w left at 0 the label sizes itself to one line; with w set, the width is fixed and
        /// the height comes from measuring word-wrapped text within that width (capped at 1000 px),
        /// plus 4 px, so a text wrapping to three 15 px lines gets a height of 49.
        /// </summary>
        public static Label Label(string text, int x, int y, int w = 0, bool bold = false, bool muted = false)
        {
            var l = new Label { Text = text, Location = new Point(x, y), AutoSize = (w == 0),
                                ForeColor = muted ? Theme.Muted : Theme.Text,
                                Font = bold ? Theme.Bold : Theme.Normal };
            if (w > 0)
            {
                l.Width = w;
                l.Height = TextRenderer.MeasureText(
                    text, l.Font, new Size(w, 1000), TextFormatFlags.WordBreak).Height + 4;
            }
            return l;
        }

        /// <summary>
        /// All buttons are 30 px tall; passing OK or Cancel as r makes a click close the dialog
        /// with that result, while the default None leaves closing to the button's own Click
        /// handler.
        /// </summary>
        public static Button Button(string text, int x, int y, int w,
                                    DialogResult r = DialogResult.None)
        {
            return new Button { Text = text, Location = new Point(x, y), Width = w, Height = 30,
                                DialogResult = r, UseVisualStyleBackColor = true };
        }

        public static string PicturesDir
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
        }

        /// <summary>
        /// Returns null when the user cancels; start is preselected only if it exists, otherwise
        /// the dialog opens at its own default.
        /// </summary>
        public static string PickFolder(IWin32Window owner, string start, string description)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = description;
                dlg.ShowNewFolderButton = true;
                if (Directory.Exists(start)) dlg.SelectedPath = start;
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }
    }

    /// <summary>
    /// Collects export size, JPEG quality, target folder and an optional watermark, and stores the
    /// first three in Settings when the user confirms.
    /// </summary>
    internal sealed class ExportForm : Form
    {
        /// <summary>
        /// Parallel to the radio button labels built in the constructor: button i stands for
        /// sizeValues[i] as the long-side limit, and 0 means the original size.
        /// </summary>
        private readonly int[] sizeValues = { 0, 2048, 1600, 1024, 640 };
        private readonly RadioButton[] sizes;
        private readonly NumericUpDown nuQuality =
            new NumericUpDown { Minimum = 30, Maximum = 100, Width = 64 };
        private readonly TextBox tbFolder = new TextBox();
        private readonly TextBox tbWm = new TextBox();
        private readonly CheckBox cbWm = new CheckBox { Text = "Водяной знак:", AutoSize = true };
        private readonly Settings st;

        public string Watermark
        {
            // Null when the box is unchecked or the text is blank after trimming, so callers can
            // treat null as no watermark.
            get { return (cbWm.Checked && tbWm.Text.Trim().Length > 0) ? tbWm.Text.Trim() : null; }
        }

        public ExportForm(Settings st, int count)
        {
            this.st = st;
            // The same word is passed for all three plural forms because it does not change with
            // the count.
            Dlg.Setup(this, "Экспорт — " + count + " " + Util.Plural(count, "фото", "фото", "фото"), 470, 330);

            Controls.Add(Dlg.Label("Размер (по длинной стороне):", 16, 14, 0, true));
            string[] labels = { "Исходный", "2048 пикс.", "1600 пикс.", "1024 пикс.", "640 пикс." };
            sizes = new RadioButton[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                // Three buttons per row, 140 px apart and 26 px between rows: i = 4 lands at x
                // 160, y 66.
                sizes[i] = new RadioButton { Text = labels[i], AutoSize = true,
                                             Location = new Point(20 + (i % 3) * 140, 40 + (i / 3) * 26) };
                sizes[i].Checked = (sizeValues[i] == st.ExportSize);
                Controls.Add(sizes[i]);
            }
            // When the stored ExportSize matches none of the choices (for example 800), the 1600
            // px option is selected instead.
            if (!sizes.Any(r => r.Checked)) sizes[2].Checked = true;

            Controls.Add(Dlg.Label("Качество JPEG:", 16, 104, 0, true));
            nuQuality.Location = new Point(140, 101);
            // Clamping keeps the stored value inside the control's 30–100 range, since
            // NumericUpDown rejects a Value outside Minimum and Maximum.
            nuQuality.Value = Util.Clamp(st.ExportQuality, 30, 100);
            Controls.Add(nuQuality);

            Controls.Add(Dlg.Label("Папка:", 16, 140, 0, true));
            tbFolder.SetBounds(16, 164, 340, 24);
            // An empty setting falls back to an "Экспорт" subfolder of the user's Pictures folder.
            tbFolder.Text = st.ExportFolder.Length > 0 ? st.ExportFolder
                : Path.Combine(Dlg.PicturesDir, "Экспорт");
            Button bBrowse = Dlg.Button("Обзор…", 364, 162, 90);
            bBrowse.Click += (_, __) =>
            {
                string d = Dlg.PickFolder(this, tbFolder.Text, "Куда сохранить фото");
                if (d != null) tbFolder.Text = d;
            };
            Controls.Add(tbFolder); Controls.Add(bBrowse);

            cbWm.Location = new Point(16, 204);
            tbWm.SetBounds(140, 202, 314, 24);
            tbWm.Text = "© " + DateTime.Now.Year;
            Controls.Add(cbWm); Controls.Add(tbWm);

            Controls.Add(Dlg.Label(
                "Сохраняется JPEG с вашими правками; сами фото не меняются.",
                16, 240, 440, false, true));

            // The export button has no DialogResult of its own, so its handler can keep the dialog
            // open when the folder check fails.
            Button bOk = Dlg.Button("Экспортировать", 230, 284, 130);
            Button bCancel = Dlg.Button("Отмена", 368, 284, 86, DialogResult.Cancel);
            bOk.Click += (_, __) =>
            {
                // Creating the folder up front proves the path is usable; on failure the error is
                // shown, the dialog stays open and no setting is changed.
                try { Directory.CreateDirectory(tbFolder.Text.Trim()); }
                catch (Exception ex)
                { MessageBox.Show(this, "Папка недоступна:\n" + ex.Message, "SolleTor"); return; }
                // Settings are written only after the folder exists; the radio group keeps exactly
                // one size checked, and that size's value is stored.
                for (int i = 0; i < sizes.Length; i++) if (sizes[i].Checked) st.ExportSize = sizeValues[i];
                st.ExportQuality = (int)nuQuality.Value;
                st.ExportFolder = tbFolder.Text.Trim();
                DialogResult = DialogResult.OK;
            };
            Controls.Add(bOk); Controls.Add(bCancel);
            AcceptButton = bOk; CancelButton = bCancel;
            Theme.EndDialog(this);
        }
    }

    /// <summary>
    /// Asks for the album name and whether to shrink photos before upload; the caller reads
    /// AlbumName and MaxSide after OK.
    /// </summary>
    internal sealed class UploadForm : Form
    {
        private readonly TextBox tbName = new TextBox();
        private readonly RadioButton rbSmall = new RadioButton
        {
            Text = "Уменьшить до 2048 пикселей — загрузка быстрее",
            AutoSize = true, Checked = true
        };
        private readonly RadioButton rbOrig = new RadioButton { Text = "Исходный размер", AutoSize = true };

        public string AlbumName
        {
            // Each character that is invalid in a file name becomes a split point, and the pieces
            // are joined with "_", so "a/b" becomes "a_b"; the final Trim removes spaces left at
            // the ends.
            get { return string.Join("_", tbName.Text.Trim().Split(Path.GetInvalidFileNameChars())).Trim(); }
        }

        /// <summary>
        /// 0 means upload at the original size, the same meaning 0 has in ExportForm's size values.
        /// </summary>
        public int MaxSide { get { return rbOrig.Checked ? 0 : 2048; } }

        public UploadForm(string name, int count)
        {
            Dlg.Setup(this, "Загрузить в Облако — " + count + " " + Util.Plural(count, "файл", "файла", "файлов"), 470, 250);
            Controls.Add(Dlg.Label("Название альбома (папка в Облаке «Фото»):", 16, 14, 0, true));
            tbName.SetBounds(16, 40, 438, 24);
            tbName.Text = name;
            Controls.Add(tbName);

            rbSmall.Location = new Point(18, 80);
            rbOrig.Location = new Point(18, 106);
            Controls.Add(rbSmall); Controls.Add(rbOrig);

            Controls.Add(Dlg.Label(
                "После загрузки ссылка на альбом скопируется в буфер обмена — её можно "
                + "отправить в мессенджер. По ссылке открывается страница с фото.",
                16, 140, 438, false, true));

            Button bOk = Dlg.Button("Загрузить", 260, 204, 100);
            Button bCancel = Dlg.Button("Отмена", 368, 204, 86, DialogResult.Cancel);
            bOk.Click += (_, __) =>
            {
                // A name that is empty after cleaning keeps the dialog open without any message.
                if (AlbumName.Length == 0) return;
                DialogResult = DialogResult.OK;
            };
            Controls.Add(bOk); Controls.Add(bCancel);
            AcceptButton = bOk; CancelButton = bCancel;
            Theme.EndDialog(this);
        }
    }

    /// <summary>
    /// Edits the list of photo root folders, the list of hidden folders and the video option; the
    /// caller reads them back after OK.
    /// </summary>
    internal sealed class FoldersForm : Form
    {
        private readonly ListBox lbRoots = new ListBox { IntegralHeight = false };
        private readonly ListBox lbExcluded = new ListBox { IntegralHeight = false };
        private readonly CheckBox cbVideos = new CheckBox { Text = "Показывать видео", AutoSize = true };

        /// <summary>
        /// Each read builds a new list from the list box, so changes the caller makes to it do not
        /// reach the form.
        /// </summary>
        public List<string> Roots { get { return lbRoots.Items.Cast<string>().ToList(); } }
        public List<string> Excluded { get { return lbExcluded.Items.Cast<string>().ToList(); } }
        public bool ShowVideos { get { return cbVideos.Checked; } }

        public FoldersForm(List<string> roots, IEnumerable<string> excluded, bool videos)
        {
            Dlg.Setup(this, "Папки фотоальбома", 560, 470);

            Controls.Add(Dlg.Label("Где искать фото (вместе с вложенными папками):", 16, 14, 0, true));
            lbRoots.SetBounds(16, 40, 420, 150);
            lbRoots.Items.AddRange(roots.Cast<object>().ToArray());
            Button bAdd = Dlg.Button("Добавить…", 444, 40, 100);
            Button bRemove = Dlg.Button("Убрать", 444, 76, 100);
            bAdd.Click += (_, __) =>
            {
                string d = Dlg.PickFolder(this, Dlg.PicturesDir, "Папка с фото");
                // A folder already in the list, compared without regard to case, is not added
                // again.
                if (d != null && !lbRoots.Items.Cast<string>().Contains(d, StringComparer.OrdinalIgnoreCase))
                    lbRoots.Items.Add(d);
            };
            bRemove.Click += (_, __) => { if (lbRoots.SelectedIndex >= 0) lbRoots.Items.RemoveAt(lbRoots.SelectedIndex); };
            Controls.AddRange(new Control[] { lbRoots, bAdd, bRemove });

            Controls.Add(Dlg.Label("Скрытые папки (не показываются в альбоме):", 16, 204, 0, true));
            lbExcluded.SetBounds(16, 230, 420, 100);
            // The hidden-folder list can only shrink here; folders are hidden from elsewhere.
            lbExcluded.Items.AddRange(excluded.Cast<object>().ToArray());
            Button bUnex = Dlg.Button("Показывать", 444, 230, 100);
            bUnex.Click += (_, __) =>
            {
                if (lbExcluded.SelectedIndex >= 0) lbExcluded.Items.RemoveAt(lbExcluded.SelectedIndex);
            };
            Controls.AddRange(new Control[] { lbExcluded, bUnex });

            cbVideos.Location = new Point(16, 342);
            cbVideos.Checked = videos;
            Controls.Add(cbVideos);

            Controls.Add(Dlg.Label(
                "Служебные папки программистов (node_modules, build, .git…) и картинки меньше "
                + "160 пикселей (значки) пропускаются сами. Файлы не копируются и не меняются — "
                + "альбом только показывает их.", 16, 370, 528, false, true));

            // Save closes the dialog directly through its DialogResult, with no validation step.
            Button bOk = Dlg.Button("Сохранить", 352, 428, 100, DialogResult.OK);
            Button bCancel = Dlg.Button("Отмена", 458, 428, 86, DialogResult.Cancel);
            Controls.Add(bOk); Controls.Add(bCancel);
            AcceptButton = bOk; CancelButton = bCancel;
            Theme.EndDialog(this);
            // Both list heights are set after Theme.EndDialog, so they end up as 150 and 100
            // multiplied by Theme.Scale, whatever EndDialog did to them.
            lbRoots.Height = (int)(150 * Theme.Scale);
            lbExcluded.Height = (int)(100 * Theme.Scale);
        }
    }

    /// <summary>
    /// Finds new photos and videos on a removable drive or a chosen folder, shows thumbnails of
    /// them and copies them into a destination folder.
    /// </summary>
    internal sealed class ImportForm : Form
    {
        private readonly Library lib;
        private readonly Settings st;
        private readonly ComboBox cbSource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label lFound = new Label { AutoSize = false };
        private readonly FlowLayoutPanel preview = new FlowLayoutPanel
        { AutoScroll = true, BackColor = Theme.Bg };
        private readonly TextBox tbDest = new TextBox();
        private readonly CheckBox cbByDate = new CheckBox
        { Text = "Разложить по папкам с датой съёмки (ГГГГ-ММ-ДД)", AutoSize = true };
        private readonly ProgressBar progress = new ProgressBar { Visible = false };
        private readonly Button bImport;
        /// <summary>
        /// The result of the latest finished scan, and what the import button copies.
        /// </summary>
        private List<string> files = new List<string>();
        /// <summary>
        /// Raised by every scan; a scan's callbacks check it against their own number, so results
        /// from a scan overtaken by a newer one are dropped.
        /// </summary>
        private int scanVersion;
        /// <summary>
        /// Volatile because it is set on the UI thread when the form closes and read by the import
        /// running on a worker thread.
        /// </summary>
        private volatile bool cancel;

        /// <summary>
        /// Set only when an import finishes; stays null if the dialog closes without importing.
        /// </summary>
        public string ImportedFolder { get; private set; }

        public ImportForm(Library lib, Settings st)
        {
            this.lib = lib;
            this.st = st;
            Dlg.Setup(this, "Импорт фото и видео", 620, 520);

            Controls.Add(Dlg.Label("Откуда:", 16, 16, 0, true));
            cbSource.SetBounds(80, 12, 400, 26);
            Button bRefresh = Dlg.Button("Обновить", 490, 11, 112);
            bRefresh.Click += (_, __) => FillSources();
            cbSource.SelectedIndexChanged += (_, __) => SourceChosen();
            Controls.AddRange(new Control[] { cbSource, bRefresh });

            lFound.SetBounds(16, 48, 586, 22);
            lFound.Font = Theme.Bold;
            Controls.Add(lFound);
            preview.SetBounds(16, 74, 586, 210);
            Controls.Add(preview);

            Controls.Add(Dlg.Label("Куда:", 16, 300, 0, true));
            tbDest.SetBounds(80, 297, 400, 24);
            Button bBrowse = Dlg.Button("Обзор…", 490, 295, 112);
            bBrowse.Click += (_, __) =>
            {
                string d = Dlg.PickFolder(this, tbDest.Text, "Куда скопировать фото");
                if (d != null) tbDest.Text = d;
            };
            cbByDate.Location = new Point(80, 332);
            // Ticking the box points the destination at the Pictures root, where dated subfolders
            // are created; unticking restores today's default folder. Either way, any path the
            // user typed is replaced.
            cbByDate.CheckedChanged += (_, __) =>
                tbDest.Text = cbByDate.Checked ? Dlg.PicturesDir : DefaultDest();
            Controls.AddRange(new Control[] { tbDest, bBrowse, cbByDate });

            Controls.Add(Dlg.Label(
                "Файлы копируются, на флешке или карте всё остаётся. Уже импортированные "
                + "(то же имя и размер) пропускаются. Телефон подключайте в режиме "
                + "«Передача файлов» — или пользуйтесь автозагрузкой фото в Облако.",
                16, 362, 586, false, true));

            progress.SetBounds(16, 428, 586, 18);
            Controls.Add(progress);
            bImport = Dlg.Button("Импортировать", 372, 468, 130);
            bImport.Enabled = false;
            bImport.Click += (_, __) => DoImport();
            Button bClose = Dlg.Button("Закрыть", 510, 468, 92, DialogResult.Cancel);
            Controls.Add(bImport); Controls.Add(bClose);
            CancelButton = bClose;

            tbDest.Text = DefaultDest();
            // Closing the form, even mid-import, raises the flag that PhotoOps.Import polls
            // through its cancel callback.
            FormClosing += (_, __) => cancel = true;
            // Drives are listed when the form is shown, so the first scan starts with the dialog
            // already visible.
            Shown += (_, __) => FillSources();
            Theme.EndDialog(this);
        }

        private static string DefaultDest()
        {
            // Today's date in yyyy-MM-dd with the invariant culture, so the folder name is the
            // same whatever the system's regional settings are.
            return Path.Combine(Dlg.PicturesDir, "Импорт " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        private void FillSources()
        {
            // Clearing the items resets the selection, which raises SelectedIndexChanged;
            // SourceChosen ignores it because SelectedItem is then null.
            cbSource.Items.Clear();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Only ready removable and CD drives are offered; a drive whose properties
                    // throw is skipped by the empty catch.
                    if (!d.IsReady) continue;
                    if (d.DriveType != DriveType.Removable && d.DriveType != DriveType.CDRom) continue;
                    string label = string.IsNullOrEmpty(d.VolumeLabel) ? "Съёмный диск" : d.VolumeLabel;
                    cbSource.Items.Add(new Source { Path = d.RootDirectory.FullName,
                                                    Title = d.Name + " — " + label });
                }
                catch { }
            }
            // The entry with a null Path is always last and makes SourceChosen open a folder
            // picker.
            cbSource.Items.Add(new Source { Path = null, Title = "Выбрать папку…" });
            // More than one item means at least one drive was found; selecting it raises
            // SelectedIndexChanged and starts a scan at once.
            if (cbSource.Items.Count > 1) cbSource.SelectedIndex = 0;
            else lFound.Text = "Флешки и карты памяти не найдены — вставьте карту или выберите папку.";
        }

        private void SourceChosen()
        {
            Source s = cbSource.SelectedItem as Source;
            if (s == null) return;
            string path = s.Path;
            if (path == null)
            {
                // Cancelling the picker leaves the previous scan's results and preview in place.
                path = Dlg.PickFolder(this, Dlg.PicturesDir, "Папка, из которой импортировать");
                if (path == null) return;
            }
            Scan(path);
        }

        private void Scan(string path)
        {
            // This scan's number, captured for the check in its callbacks.
            int ver = ++scanVersion;
            lFound.Text = "Ищу фото в " + path + "…";
            bImport.Enabled = false;
            // Controls.Clear only detaches the thumbnails, so each one is disposed first, from a
            // copy of the list since a dispose takes it out, to release its handle (and, through
            // its Disposed handler below, its image).
            foreach (Control c in preview.Controls.Cast<Control>().ToList()) c.Dispose();
            preview.Controls.Clear();
            // Read on the UI thread before the background task starts, so the task does not touch
            // Settings.
            bool videos = st.ShowVideos;
            UiTask.Then(Task.Run(() => PhotoOps.FindImportable(path, lib, videos)), this, t =>
            {
                if (ver != scanVersion || IsDisposed) return;
                files = t.Result;
                // A file that cannot be read counts as 0 bytes; three files totalling 5,767,168
                // bytes are shown as 5.5 МБ.
                long size = files.Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
                lFound.Text = files.Count == 0
                    ? "Новых фото и видео нет."
                    : "Найдено новых: " + files.Count + " " + Util.Plural(files.Count, "файл", "файла", "файлов")
                      + ", " + (size / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " МБ";
                // A rescan during an import (the source list disabled) must not offer a second one.
                bImport.Enabled = files.Count > 0 && cbSource.Enabled;
                // эскизы первых 48 файлов
                foreach (string f in files.Take(48))
                {
                    // Each thumbnail sits in an 86 px box and is requested at 96 px, then scaled
                    // down by Zoom.
                    var pb = new PictureBox
                    { Width = 86, Height = 86, SizeMode = PictureBoxSizeMode.Zoom,
                      Margin = new Padding(3), BackColor = Color.White };
                    preview.Controls.Add(pb);
                    string file = f;
                    UiTask.Then(Task.Run(() => ShellThumb.Get(file, 96)), this, tt =>
                    {
                        // When a newer scan has already disposed the box, the fresh bitmap is
                        // disposed at once; otherwise it is disposed together with the box.
                        if (pb.IsDisposed) { tt.Result?.Dispose(); return; }
                        pb.Image = tt.Result;
                        pb.Disposed += (_, __) => tt.Result?.Dispose();
                    });
                }
            });
        }

        private void DoImport()
        {
            // The same folder check as in ExportForm: if the folder cannot be created, the error
            // is shown and nothing is copied.
            string dest = tbDest.Text.Trim();
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex)
            { MessageBox.Show(this, "Папка недоступна:\n" + ex.Message, "SolleTor"); return; }
            bool byDate = cbByDate.Checked;
            // Copying the list keeps the import and progress.Maximum fixed even if a rescan
            // replaces files while the copy runs.
            List<string> src = files.ToList();
            progress.Maximum = src.Count;
            progress.Value = 0;
            progress.Visible = true;
            bImport.Enabled = false;
            // Disabling the source list blocks picking another source, and Scan reads this state
            // so a later rescan does not re-enable the import button.
            cbSource.Enabled = false;
            UiTask.Then(Task.Run(() => PhotoOps.Import(src, dest, byDate,
                n => BeginInvoke(new Action(() => progress.Value = Math.Min(progress.Maximum, n))),
                () => cancel)), this, t =>
            {
                if (IsDisposed) return;
                // The count of files actually copied; files skipped as already imported, or left
                // after cancelling, lower it, for example "7 из 10".
                int done = t.Result.Count;
                ImportedFolder = dest;
                MessageBox.Show(this, "Скопировано: " + done + " из " + src.Count + ".\n"
                    + "Фото появятся в альбоме через несколько секунд.", "SolleTor",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // ImportedFolder is set before this line, so the caller sees it as soon as
                // ShowDialog returns OK.
                DialogResult = DialogResult.OK;
            });
        }

        /// <summary>
        /// One combo box entry; ToString supplies the text the combo box shows, and a null Path
        /// marks the "choose a folder" entry.
        /// </summary>
        private sealed class Source
        {
            public string Path;
            public string Title;
            public override string ToString() { return Title; }
        }
    }
}
