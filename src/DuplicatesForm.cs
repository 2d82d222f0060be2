/*
 * Two dialogs and a small data holder. DuplicatesForm copies the library's photos and hands them
 * to PhotoOps.FindDuplicates on a worker task. Progress reaches the bar through BeginInvoke, and a
 * cancellation token lets a newer scan or closing the form drop the result. Each returned group is
 * laid out as thumbnails with checkboxes, and the checked photos go to the host's DeletePhotos
 * before the list is rebuilt. CollageForm renders the chosen photos to bitmaps off the UI thread.
 * It redraws a 0.3-scale preview after every setting change and writes a full-scale JPEG on save.
 * GridGroup holds a titled list of photos with a source object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolleTor;

/// <summary>
/// Поиск дубликатов и похожих фото в открытой библиотеке. Каждая группа показывается
/// рядом; первая копия в группе не отмечена, остальные по умолчанию отмечены — «Удалить»
/// отправляет их в корзину. Открыть фото можно, нажав на его превью.
/// </summary>
internal sealed class DuplicatesForm : Form
{
    private readonly Library lib;
    private readonly LibraryForm host;
    private readonly Button bDelete;
    private readonly Button bAgain;
    private readonly Panel list = new() { AutoScroll = true, BackColor = Theme.Bg };
    private readonly Label lStatus = new() { AutoSize = false };
    private readonly Label lMarked = new() { AutoSize = false };
    private readonly ProgressBar bar = new();
    private readonly CheckBox cbSimilar = new() { Text = "Искать и похожие (уменьшенные копии, серии снимков)", AutoSize = true, Checked = true };
    /// <summary>
    /// Pairs each checkbox with its photo; it is the only source for the marked count and for
    /// deletion, and is rebuilt on every scan.
    /// </summary>
    private readonly List<(CheckBox Box, Photo Photo)> boxes = [];
    /// <summary>
    /// Token source of the scan in progress; replaced by each Start and cancelled when the form
    /// closes.
    /// </summary>
    private CancellationTokenSource? cts;

    public DuplicatesForm(Library lib, ThumbCache thumbs, LibraryForm host)
    {
        this.lib = lib;
        this.host = host;
        Dlg.Setup(this, "Дубликаты фото", 760, 600);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(600, 400);

        lStatus.SetBounds(16, 12, 520, 22);
        lStatus.Font = Theme.Bold;
        bar.SetBounds(16, 38, 520, 14);
        cbSimilar.Location = new Point(16, 58);
        bAgain = Dlg.Button("Искать заново", 600, 14, 144, DialogResult.None);
        bAgain.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        bAgain.Click += (_, _) => Start();

        list.SetBounds(16, 86, 728, 456);
        list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lMarked.SetBounds(16, 556, 360, 24);
        lMarked.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        bDelete = Dlg.Button("Удалить отмеченные в корзину", 410, 552, 240, DialogResult.None);
        bDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        bDelete.Click += (_, _) => DeleteMarked();
        var bClose = Dlg.Button("Закрыть", 656, 552, 88, DialogResult.Cancel);
        bClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

        Controls.AddRange([lStatus, bar, cbSimilar, bAgain, list, lMarked, bDelete, bClose]);
        CancelButton = bClose;
        // The first scan starts once the form is visible; the rescan button calls the same Start.
        Shown += (_, _) => Start();
        // Cancelling here lets the worker stop, and the token check in the continuation ignores a
        // result that arrives after closing.
        FormClosing += (_, _) => cts?.Cancel();
        Theme.EndDialog(this);
    }

    private void Start()
    {
        // A previous scan is cancelled first, so that if it finishes later its continuation sees
        // the cancelled token and shows nothing.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        var token = cts.Token;
        // Removing controls from the panel does not dispose them, so thumbnails and boxes are
        // disposed explicitly before clearing, from a copy of the list, since each dispose takes
        // its control out of the panel; boxes must be emptied too, or deleted photos would stay
        // marked.
        foreach (Control c in list.Controls.Cast<Control>().ToList()) c.Dispose();
        list.Controls.Clear();
        boxes.Clear();
        lStatus.Text = "Сравниваю фото…";
        bar.Value = 0;
        bDelete.Enabled = false;

        // The photo list and the checkbox state are read here on the UI thread, so the worker task
        // uses a fixed copy and touches no controls.
        var photos = lib.Photos.Values.ToList();
        bool similar = cbSimilar.Checked;
        UiTask.Then(Task.Run(() => PhotoOps.FindDuplicates(photos, similar, p =>
        {
            // The callback runs on the worker thread, so the bar is set through BeginInvoke; p is
            // used as a fraction, e.g. 0.42 sets the bar to 42.
            BeginInvoke(() => bar.Value = (int)(p * 100));
        }, () => token.IsCancellationRequested)), this, t =>
        {
            // Skips the result when the form was closed or this scan was superseded by a newer
            // Start.
            if (IsDisposed || token.IsCancellationRequested) return;
            ShowGroups(t.Result);
        });
    }

    private void ShowGroups(List<List<Photo>> groups)
    {
        bar.Value = 100;
        lStatus.Text = groups.Count == 0 ? "Дубликатов не найдено."
            : $"Групп: {groups.Count}. Отмечены лишние копии — лучшая (самая крупная) не отмечена.";
        int y = 8;
        // Layout is suspended while dozens of controls are added and resumed once at the end.
        list.SuspendLayout();
        foreach (var group in groups)
        {
            // The heading depends only on byte sizes: sizes 2 MB and 2 MB give the identical-files
            // title, while 2 MB and 0.5 MB give the similar-photos title.
            var head = Dlg.Label(group.Select(p => p.Size).Distinct().Count() == 1
                ? "Одинаковые файлы" : "Похожие фото", 8, y, bold: true);
            list.Controls.Add(head);
            y += 26;
            int x = 8;
            for (int i = 0; i < group.Count; i++)
            {
                var p = group[i];
                var pb = new PictureBox
                {
                    Location = new Point(x, y), Size = new Size(150, 112),
                    SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                    Cursor = Cursors.Hand,
                };
                pb.Click += (_, _) => host.OpenFile(p.Path, false);
                // Only the first photo of each group starts unchecked, so deleting with defaults
                // keeps exactly one copy per group.
                var box = new CheckBox
                {
                    Location = new Point(x, y + 116), Width = 160,
                    Text = p.Name, Checked = i > 0, AutoEllipsis = true,
                };
                box.CheckedChanged += (_, _) => UpdateMarked();
                // Shows dimensions only when the width is known, then the size in MB with one
                // decimal and a dot (3145728 bytes gives "3.0"), then the last segment of the
                // photo's folder.
                var info = Dlg.Label((p.W > 0 ? $"{p.W}×{p.H}, " : "")
                    + (p.Size / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)
                    + $" МБ\n{Path.GetFileName(p.Dir)}", x, y + 140, 160, false, true);
                list.Controls.AddRange([pb, box, info]);
                boxes.Add((box, p));
                // Thumbnails load in the background; if the result arrives after a rescan has
                // disposed this box, the bitmap is freed instead of being assigned. A picture box
                // does not dispose its image, so an assigned one goes with the box (rescan, close).
                UiTask.Then(Task.Run(() => ThumbCache.Make(p, 160)), this, tt =>
                {
                    if (pb.IsDisposed) { tt.Result?.Dispose(); return; }
                    pb.Image = tt.Result;
                    pb.Disposed += (_, _) => tt.Result?.Dispose();
                });
                x += 172;
                // Tiles are 172 px apart; with a client width of 710, tiles sit at x 8, 180, 352
                // and 524, and the next x of 696 overflows, so the row wraps. No wrap happens
                // after the last tile, because the group step below already moves down.
                if (x + 160 > list.ClientSize.Width && i < group.Count - 1)
                {
                    x = 8;
                    y += 190;
                }
            }
            // Moves past the last row of tiles plus room for the next group's heading.
            y += 196;
        }
        list.ResumeLayout();
        // Sets the marked count from the default checks, which also enables the delete button when
        // any copy is marked.
        UpdateMarked();
    }

    private void UpdateMarked()
    {
        // Counts checked boxes and sums their sizes; "0.#" prints 1572864 bytes as "1.5" and
        // 1048576 as "1".
        var sel = boxes.Where(b => b.Box.Checked).ToList();
        lMarked.Text = $"Отмечено: {sel.Count} ("
            + (sel.Sum(b => b.Photo.Size) / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " МБ)";
        bDelete.Enabled = sel.Count > 0;
    }

    private void DeleteMarked()
    {
        // The marked photos are collected before the host deletes them; Start then rebuilds the
        // list from the library's current photos.
        var del = boxes.Where(b => b.Box.Checked).Select(b => b.Photo).ToList();
        host.DeletePhotos(del);
        Start();
    }
}

/// <summary>
/// Коллаж из выбранных фото: сетка, мозаика или «стопка фото». Предпросмотр перерисовывается
/// сразу; «Перемешать» даёт другой порядок (и раскладку стопки); сохраняется как JPEG-файл в
/// папку коллажей. Исходные фото не меняются — коллаж рендерится заново из оригиналов.
/// </summary>
internal sealed class CollageForm : Form
{
    /// <summary>
    /// Full-resolution canvas sizes; the order matches the combo box items, so SelectedIndex picks
    /// the entry directly.
    /// </summary>
    private static readonly (string Name, int W, int H)[] Formats =
    [
        ("Экран 16:9 (3840×2160)", 3840, 2160),
        ("Экран 16:10 (2560×1600)", 2560, 1600),
        ("4:3 (3200×2400)", 3200, 2400),
        ("Квадрат (3000×3000)", 3000, 3000),
        ("A4 альбомный", 3508, 2480),
        ("A4 книжный", 2480, 3508),
    ];
    private readonly List<Photo> photos;
    private readonly Settings st;
    /// <summary>
    /// Bitmaps rendered from the photos, owned by this form and freed in Dispose; their order is
    /// the order passed to the collage.
    /// </summary>
    private readonly List<Bitmap> imgs = [];
    private readonly PictureBox preview = new() { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg };
    private readonly RadioButton rbGrid = new() { Text = "Сетка", AutoSize = true, Checked = true };
    private readonly RadioButton rbMosaic = new() { Text = "Мозаика", AutoSize = true };
    private readonly RadioButton rbPile = new() { Text = "Стопка фото", AutoSize = true };
    private readonly ComboBox cbFormat = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TrackBar tbSpacing = new() { Minimum = 0, Maximum = 60, Value = 16, TickStyle = TickStyle.None };
    private readonly Label lStatus = new() { AutoSize = false };
    private readonly Button bSave;
    private Color background = Color.White;
    /// <summary>
    /// Passed to PhotoOps.Collage with every render; the shuffle button replaces it.
    /// </summary>
    private int seed = Environment.TickCount;
    private readonly Random rnd = new();
    public string? SavedPath { get; private set; }

    public CollageForm(List<Photo> photos, Settings st)
    {
        this.photos = photos;
        this.st = st;
        Dlg.Setup(this, $"Коллаж — {photos.Count} фото", 900, 560);
        int x = 16;
        Controls.Add(Dlg.Label("Вид:", x, 14, bold: true));
        rbGrid.Location = new Point(x, 38); rbMosaic.Location = new Point(x, 62); rbPile.Location = new Point(x, 86);
        Controls.AddRange([rbGrid, rbMosaic, rbPile]);
        Controls.Add(Dlg.Label("Размер:", x, 124, bold: true));
        cbFormat.SetBounds(x, 146, 210, 26);
        cbFormat.Items.AddRange(Formats.Select(f => (object)f.Name).ToArray());
        cbFormat.SelectedIndex = 0;
        Controls.Add(cbFormat);
        Controls.Add(Dlg.Label("Отступы:", x, 186, bold: true));
        tbSpacing.SetBounds(x, 206, 210, 30);
        Controls.Add(tbSpacing);
        Controls.Add(Dlg.Label("Фон:", x, 246, bold: true));
        var bWhite = Dlg.Button("Белый", x, 268, 68, DialogResult.None);
        var bBlack = Dlg.Button("Чёрный", x + 71, 268, 70, DialogResult.None);
        var bColor = Dlg.Button("Цвет…", x + 144, 268, 66, DialogResult.None);
        bWhite.Click += (_, _) => { background = Color.White; Render(); };
        bBlack.Click += (_, _) => { background = Color.FromArgb(22, 22, 24); Render(); };
        bColor.Click += (_, _) =>
        {
            using var dlg = new ColorDialog { Color = background, FullOpen = true };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            background = dlg.Color;
            Render();
        };
        Controls.AddRange([bWhite, bBlack, bColor]);
        var bShuffle = Dlg.Button("Перемешать", x, 316, 210, DialogResult.None);
        bShuffle.Click += (_, _) =>
        {
            // Shuffle draws a new seed, then swaps each position i with a random j in 0..i, so
            // every order of the loaded images is possible.
            seed = rnd.Next();
            for (int i = imgs.Count - 1; i > 0; i--)      // перестановка фото меняет и сетку, и стопку
            { int j = rnd.Next(i + 1); (imgs[i], imgs[j]) = (imgs[j], imgs[i]); }
            Render();
        };
        Controls.Add(bShuffle);
        lStatus.SetBounds(x, 360, 210, 120);
        lStatus.ForeColor = Theme.Muted;
        Controls.Add(lStatus);

        preview.SetBounds(244, 14, 640, 480);
        Controls.Add(preview);
        bSave = Dlg.Button("Сохранить коллаж", 640, 510, 150, DialogResult.None);
        bSave.Enabled = false;
        bSave.Click += (_, _) => Save();
        var bCancel = Dlg.Button("Отмена", 798, 510, 86, DialogResult.Cancel);
        Controls.Add(bSave);
        Controls.Add(bCancel);
        CancelButton = bCancel;

        foreach (var rb in new[] { rbGrid, rbMosaic, rbPile })
            rb.CheckedChanged += (_, _) => { if (rb.Checked) Render(); };
        cbFormat.SelectedIndexChanged += (_, _) => Render();
        tbSpacing.ValueChanged += (_, _) => Render();
        Shown += (_, _) => LoadImages();
        Theme.EndDialog(this);
    }

    private void LoadImages()
    {
        lStatus.Text = "Загружаю фото…";
        // The list is copied on the UI thread before the worker starts rendering.
        var list = photos.ToList();
        UiTask.Then(Task.Run(() =>
        {
            var loaded = new List<Bitmap>();
            foreach (var p in list)
            {
                // A photo that fails to render is logged and skipped, so imgs can hold fewer
                // bitmaps than photos; the status line shows the real count.
                try { loaded.Add(PhotoOps.Render(p, 1400)); }
                catch (Exception ex) { Log.Error("коллаж " + p.Path, ex); }
            }
            return loaded;
        }), this, t =>
        {
            // When the form closed during loading, nothing else owns the bitmaps, so they are
            // freed here.
            if (IsDisposed) { foreach (var b in t.Result) b.Dispose(); return; }
            imgs.AddRange(t.Result);
            lStatus.Text = $"Фото: {imgs.Count}.\nПеремешать — другой порядок (и раскладка стопки).";
            bSave.Enabled = imgs.Count > 0;
            Render();
        });
    }

    private PhotoOps.CollageKind Kind => rbMosaic.Checked ? PhotoOps.CollageKind.Mosaic
        : rbPile.Checked ? PhotoOps.CollageKind.Pile : PhotoOps.CollageKind.Grid;

    /// <summary>Рисует коллаж в шкале <paramref name="scale"/> (0.3 — предпросмотр, 1 — сохранение).</summary>
    private Bitmap Make(double scale)
    {
        // Math.Max maps an unselected index of -1 to the first format.
        var (_, fw, fh) = Formats[Math.Max(0, cbFormat.SelectedIndex)];
        int w = (int)(fw * scale), h = (int)(fh * scale);
        // слайдер — доля ширины холста (0…6 %)
        int spacing = (int)(tbSpacing.Value * fw / 1000.0 * scale);
        return PhotoOps.Collage(imgs, Kind, w, h, spacing, background, seed);
    }

    private void Render()
    {
        // Until the images are loaded there is nothing to draw, so early setting changes do
        // nothing.
        if (imgs.Count == 0) return;
        // The new bitmap is assigned before the old one is disposed, so the picture box never
        // holds a freed image.
        var old = preview.Image;
        preview.Image = Make(0.3);
        old?.Dispose();
    }

    private void Save()
    {
        // An empty setting falls back to a collage subfolder under the Pictures directory.
        string folder = st.CollageFolder.Length > 0 ? st.CollageFolder : Path.Combine(Dlg.PicturesDir, "Коллажи");
        try
        {
            UseWaitCursor = true;
            // The full-scale collage exists only until its bytes are written.
            using var coll = Make(1.0);
            string path = Exporter.UniquePath(folder, "Коллаж " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture), ".jpg");
            File.WriteAllBytes(path, PhotoOps.Jpeg(coll, 92));
            SavedPath = path;
            // Setting DialogResult closes the modal form; the caller reads SavedPath to find the
            // file. On failure the message box shows and the form stays open.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { MessageBox.Show(this, "Не удалось сохранить:\n" + ex.Message, "SolleTor"); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// A picture box does not free its image, so the preview bitmap and the loaded images are
    /// disposed here with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            preview.Image?.Dispose();
            foreach (var b in imgs) b.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Title and Sub start as empty strings and Items as an empty list, so a new group has no null
/// title or list.
/// </summary>
internal sealed class GridGroup
{
    public object? Source;
    public string Title = "", Sub = "";
    public List<Photo> Items = [];
}
