/*
 * Builds a two-phase window body that composes a new PDF from existing ones without writing to the
 * sources. The pick phase shows the stored export history grouped by project. It lets the user add
 * history entries, or dropped and picked outside PDFs, to the ordered `_chosen` list, and it
 * proposes an output name. The organise phase builds a `PdfSet` from that list, edits its page
 * tiles (rotate, cut, restore, sort, drag to reorder) and writes the kept pages to a folder the
 * user picks. Page counts and thumbnails are cached across both phases. `_onFiles` is non-null
 * only while the pick phase is showing, and it gates every drop and click-to-pick handler.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Obtalix.Core.Export;
using Obtalix.Pdf;
using Obtalix.Ui.Theme;
using Microsoft.Win32;
using Cursors = System.Windows.Input.Cursors;
using DragDropEffects = System.Windows.DragDropEffects;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Color = System.Windows.Media.Color;
using Application = System.Windows.Application;

namespace Obtalix.Ui;

/// <summary>
/// PDF management: the history of every file this app has exported, any
/// PDF dragged in from Explorer, and "combine into a new set". Two phases
/// in one card — first pick/reorder the sources, then organise the page
/// tiles and write the re-composed PDF to a folder the user chooses.
/// Source files are never written to.
/// </summary>
internal sealed class PdfSetView
{
    /// <summary>
    /// The window's mode name is the same constant this view uses as its title.
    /// </summary>
    public static string ModeName => Title;

    private const string Title = "ประวัติ & รวมชุด";
    private readonly GlassWindow _glass;
    private readonly nint _owner;

    /// <summary>
    /// Reloaded from the store in `Show`, then replaced by the value returned from each
    /// `PdfHistoryStore.Update` call, so later lookups see the store's latest state.
    /// </summary>
    private PdfHistory _history = PdfHistory.Empty;

    /// <summary>Chosen sources, in composition order.</summary>
    private readonly List<PdfHistoryEntry> _chosen = new();
    /// <summary>
    /// Page counts keyed by history entry id. They are filled lazily by `PageCount` and eagerly by
    /// `AddOutside`. An entry's count is dropped when its file is relocated, so it is read again
    /// from the new path.
    /// </summary>
    private readonly Dictionary<string, int> _pageCounts = new();
    /// <summary>
    /// Rendered thumbnails keyed by source path and zero-based page index, so rebuilding the tiles
    /// on every organise refresh reuses renders that have already finished.
    /// </summary>
    private readonly Dictionary<(string path, int page), BitmapSource> _thumbnails = new();
    /// <summary>
    /// Output name box, held as a field so the typed name survives switching between the two phases
    /// and can be filled in by `Choose` and the pick-phase `Refresh`.
    /// </summary>
    private readonly TextBox _name = new() { Text = "" };
    /// <summary>
    /// The set being organised. It is reused when the organise phase is entered again with the same
    /// sources; `_setKey` holds the id:path signature it was built from.
    /// </summary>
    private PdfSet? _set;
    private string _setKey = "";

    /// <summary>The pick phase's drop handler; null once organising starts.</summary>
    private Action<IReadOnlyList<string>>? _onFiles;

    /// <summary>
    /// Keeps the window host that shows the phases and the native owner handle used to parent the
    /// result message windows.
    /// </summary>
    public PdfSetView(GlassWindow glass, nint owner)
    {
        _glass = glass;
        _owner = owner;
    }

    public void Show()
    {
        _history = PdfHistoryStore.Load();
        // Drops chosen entries whose id the reloaded history no longer has, so the pick phase only
        // offers sources that are still registered.
        _chosen.RemoveAll(entry => _history.Entries.All(e => e.Id != entry.Id));
        ShowPick();
    }

    /// <summary>
    /// Clearing the handler switches off both dropping and the click-to-pick strip once the view is
    /// left.
    /// </summary>
    public void Leave() => _onFiles = null;

    // ------------------------------------------------------------ Pick

    private void ShowPick()
    {
        _glass.SetSubtitle("PDF ที่ส่งออกจากเครื่องนี้ทุกโปรเจกต์ · เลือกไฟล์มาเรียงเป็นชุดใหม่ · ไม่เขียนทับไฟล์เดิม");

        var search = new TextBox
        {
            Margin = new(0, 0, 0, 8),
            ToolTip = "ค้นหา ชื่อไฟล์ / โปรเจกต์ / ไฟล์ .rvt",
        };
        var rows = new StackPanel();
        var chosenRows = new StackPanel();
        // `total` carries the chosen-set summary; `note` doubles as the footer area where
        // `Parts.Problem` reports validation and drop errors.
        var total = GlassWindow.Note("");
        var note = GlassWindow.Note("ถังขยะ = เอาออกจากประวัติเท่านั้น ไฟล์จริงยังอยู่ · ชุดใหม่เข้าประวัติด้วย");

        // Rebuilds both columns from scratch. It first lists the history groups filtered by the
        // search text, with `File.Exists` passed in so missing files can be flagged. It then
        // numbers the chosen rows in composition order. Every row handler receives this `Refresh`,
        // so any add, remove, move or relocate redraws the whole phase.
        void Refresh()
        {
            rows.Children.Clear();
            var groups = _history.Groups(File.Exists, search.Text);
            if (groups.Count == 0)
            {
                // The empty message tells "no history at all" apart from "nothing matched the
                // search".
                rows.Children.Add(GlassWindow.Note(_history.Entries.Count == 0
                    ? "ยังไม่มีประวัติ — ส่งออก PDF จากโหมด \"ส่งออกจากชีต\" ก่อน แล้วไฟล์จะมาอยู่ที่นี่"
                    : "ไม่พบไฟล์ที่ตรงกับคำค้น"));
            }

            foreach (var group in groups)
            {
                // The first group heading gets no top margin; later ones get 10 to separate
                // groups, judged by whether `rows` already holds children.
                rows.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(group.ProjectName) ? "(ไม่มีชื่อโปรเจกต์)" : group.ProjectName,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    FontSize = 13,
                    Margin = new(4, rows.Children.Count == 0 ? 0 : 10, 0, 4),
                });
                foreach (var row in group.Rows)
                    rows.Children.Add(HistoryRow(row, Refresh));
            }

            chosenRows.Children.Clear();
            for (var i = 0; i < _chosen.Count; i++)
                chosenRows.Children.Add(ChosenRow(i, Refresh));
            if (_chosen.Count == 0)
                chosenRows.Children.Add(GlassWindow.Note("กด ＋ ที่ไฟล์ทางซ้าย (หรือดับเบิลคลิก) · ไฟล์จากที่อื่นลากมาวางในช่องนี้"));

            // Page totals come from the cached `PageCount`, and sizes from `SizeOf`, which counts
            // missing files as 0. For example, sources of 3 and 5 pages report two files and 8
            // pages.
            total.Text = _chosen.Count == 0
                ? ""
                : $"{_chosen.Count} ไฟล์ · รวม {_chosen.Sum(PageCount)} หน้า · {FileSizeText.Of(_chosen.Sum(SizeOf))}";
            // When sources exist but the name box holds nothing usable per
            // `ExportNaming.IsUsable`, a default name built from the first source and the current
            // time is put back.
            if (_chosen.Count > 0 && !ExportNaming.IsUsable(_name.Text))
                _name.Text = PdfSet.DefaultName(_chosen[0], DateTime.Now);
        }

        search.TextChanged += (_, _) => Refresh();
        // Both drops and the click-to-pick dialog route through this handler. Outside files are
        // registered and chosen, any unreadable ones are reported in the footer note, and then
        // both lists redraw.
        _onFiles = files =>
        {
            var problem = AddOutside(files);
            if (problem is not null)
                Parts.Problem(note, problem);
            Refresh();
        };

        // In a `DockPanel` the last child fills the remaining space, so the title and search are
        // docked top and added first, and the scrolling history card is added last.
        var left = new DockPanel();
        var leftTitle = GlassWindow.Label("ประวัติ (จัดกลุ่มตามโปรเจกต์)");
        DockPanel.SetDock(leftTitle, Dock.Top);
        DockPanel.SetDock(search, Dock.Top);
        left.Children.Add(leftTitle);
        left.Children.Add(search);
        left.Children.Add(Parts.Card(new ScrollViewer
        {
            Content = rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }));

        var chosenPanel = new StackPanel();
        chosenPanel.Children.Add(total);
        chosenPanel.Children.Add(Parts.Gap(12));
        chosenPanel.Children.Add(Parts.Field("ชื่อไฟล์ชุดใหม่ (แก้ได้)", _name));

        // The name panel is docked to the bottom before the drop zone is added, so the drop zone
        // takes whatever height is left.
        var right = new DockPanel();
        var rightTitle = GlassWindow.Label("ชุดใหม่ (เรียงไฟล์)");
        DockPanel.SetDock(rightTitle, Dock.Top);
        DockPanel.SetDock(chosenPanel, Dock.Bottom);
        chosenPanel.Margin = new(0, 10, 0, 0);
        right.Children.Add(rightTitle);
        right.Children.Add(chosenPanel);
        right.Children.Add(DropZone(new ScrollViewer
        {
            Content = chosenRows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }));

        _glass.Body = Parts.Columns(left, right, 1.15, 1);

        var next = GlassWindow.PrimaryButton("ถัดไป: Organize ›");
        // The checks run in order: at least one source is chosen, every chosen file still exists
        // (the first missing one is named), then the name is usable. Only the first failing check
        // is shown, and the organise phase opens only when all of them pass.
        next.Click += (_, _) =>
        {
            string? problem = null;
            if (_chosen.Count == 0) problem = "ยังไม่ได้เลือกไฟล์ — กด ＋ ที่ไฟล์ทางซ้ายอย่างน้อยหนึ่งไฟล์";
            else if (_chosen.FirstOrDefault(e => !File.Exists(e.Path)) is { } missing)
                problem = $"ไม่พบไฟล์ {missing.FileName} — เอาออกจากชุด หรือกด หาไฟล์… ที่แถวนั้น";
            else if (!ExportNaming.IsUsable(_name.Text)) problem = "ชื่อไฟล์ว่างอยู่ — ใส่ชื่อก่อน";
            if (problem is not null)
            {
                Parts.Problem(note, problem);
                return;
            }

            ShowOrganize();
        };
        _glass.SetFooter(note, next);

        Refresh();
    }

    /// <summary>
    /// A row of the history list: file name over source file, page count and
    /// export date; add-to-set and remove-from-history on the right.
    /// A missing file offers "find it" instead, so the link can be repaired.
    /// </summary>
    private FrameworkElement HistoryRow(PdfHistoryRow row, Action refresh)
    {
        var entry = row.Entry;
        // A missing file greys out both text lines and swaps the add button for a file finder.
        var nameBrush = row.Missing ? Arctic.Brush("Disabled") : Kit.Brush("Ink");

        var name = new TextBlock
        {
            Text = entry.FileName,
            Foreground = nameBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = entry.Path,
        };
        var details = new TextBlock
        {
            Text = $"{entry.SourceFile} · {entry.PageLabels.Count} หน้า · {entry.ExportedAt.ToString("d MMM yyyy HH:mm", ThaiDates)}",
            FontSize = 11,
            Foreground = row.Missing ? Arctic.Brush("Disabled") : Kit.Brush("Mute"),
        };
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(row.Missing
            ? Kit.Across(name, Kit.Gap(6), Kit.Tag("ไม่พบไฟล์", TagKind.Plain))
            : name);
        info.Children.Add(details);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (row.Missing)
        {
            var find = Kit.Secondary("หาไฟล์…");
            // The dialog starts in the recorded folder when that folder still exists. On success
            // the entry is relocated in the store, and a chosen copy is replaced with the updated
            // entry so the set uses the new path. The cached page count is removed so it is
            // counted again from the new file.
            find.Click += (_, _) =>
            {
                var picker = new OpenFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf",
                    Title = "หาไฟล์ " + entry.FileName,
                    FileName = entry.FileName,
                };
                var folder = Path.GetDirectoryName(entry.Path);
                if (folder is not null && Directory.Exists(folder))
                    picker.InitialDirectory = folder;
                if (picker.ShowDialog(_glass.Window) != true)
                    return;

                _history = PdfHistoryStore.Update(old => old.Relocate(entry.Id, picker.FileName));
                var chosenIndex = _chosen.FindIndex(e => e.Id == entry.Id);
                if (chosenIndex >= 0)
                    _chosen[chosenIndex] = _history.Entries.First(e => e.Id == entry.Id);
                _pageCounts.Remove(entry.Id);
                refresh();
            };
            actions.Children.Add(find);
        }
        else
        {
            var add = Kit.Icon("＋", "ใส่ในชุดใหม่");
            // The add button is disabled for an entry that is already chosen, so each history
            // entry appears in the new set at most once.
            add.IsEnabled = _chosen.All(e => e.Id != entry.Id);
            add.Click += (_, _) =>
            {
                Choose(entry);
                refresh();
            };
            actions.Children.Add(add);
        }
        var remove = Kit.Delete("เอาออกจากประวัติ (ไม่ลบไฟล์จริง)");
        remove.Margin = new(8, 0, 0, 0);
        remove.Click += (_, _) =>
        {
            // Removal updates the stored history and also drops the entry from the chosen set; the
            // PDF on disk is left alone.
            _history = PdfHistoryStore.Update(old => old.Remove(entry.Id));
            _chosen.RemoveAll(e => e.Id == entry.Id);
            refresh();
        };
        actions.Children.Add(remove);

        // A transparent background, unlike a null one, makes the whole row hit-testable, so a
        // double-click over blank space still registers.
        var line = new DockPanel { Margin = new(4, 3, 4, 3), Background = Brushes.Transparent };
        // Docking order puts the actions at the far right, the size column to their left, and lets
        // the file info fill the rest.
        DockPanel.SetDock(actions, Dock.Right);
        line.Children.Add(actions);
        var size = SizeColumn(row.Missing ? "" : SizeText(entry));
        DockPanel.SetDock(size, Dock.Right);
        line.Children.Add(size);
        line.Children.Add(info);
        if (!row.Missing)
            line.MouseLeftButtonDown += (_, e) =>
            {
                // A double-click repeats the already-chosen check itself, because the add button's
                // disabled state does not guard this path.
                if (e.ClickCount == 2 && _chosen.All(c => c.Id != entry.Id))
                {
                    Choose(entry);
                    refresh();
                }
            };

        return line;
    }

    /// <summary>
    /// Chosen source with move up / move down / remove controls.
    /// </summary>
    private FrameworkElement ChosenRow(int index, Action refresh)
    {
        // Each button acts on the index captured when this row was drawn. The refresh that follows
        // redraws every row with fresh indices, so a stale index is never used for a second
        // change.
        var entry = _chosen[index];

        Button Move(string glyph, string tip, bool enabled, Action act)
        {
            var button = Kit.Icon(glyph, tip);
            button.IsEnabled = enabled;
            button.Click += (_, _) =>
            {
                act();
                refresh();
            };
            return button;
        }

        // Up is disabled on the first row and down on the last, so `Swap` always gets two valid
        // neighbours; moving row 2 up swaps positions 2 and 1.
        var actions = Kit.Across(
            Move("↑", "เลื่อนขึ้น", index > 0, () => Swap(index, index - 1)),
            Move("↓", "เลื่อนลง", index < _chosen.Count - 1, () => Swap(index, index + 1)),
            Move("✕", "เอาออกจากชุดใหม่", true, () => _chosen.RemoveAt(index)));
        actions.VerticalAlignment = VerticalAlignment.Center;

        var info = Kit.Across(
            new TextBlock { Text = $"{index + 1}", Width = 22, Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = entry.FileName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = entry.Path },
            Kit.Gap(8),
            new TextBlock { Text = $"{PageCount(entry)} หน้า", FontSize = 11, Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center });

        var row = new DockPanel { Margin = new(4, 2, 4, 2) };
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        var size = SizeColumn(SizeText(entry));
        DockPanel.SetDock(size, Dock.Right);
        row.Children.Add(size);
        row.Children.Add(info);
        return row;
    }

    /// <summary>Fixed-width size column shared by the history and chosen rows.</summary>
    private static TextBlock SizeColumn(string text) => new()
    {
        Text = text,
        Width = 64,
        FontSize = 11,
        Foreground = Kit.Brush("Mute"),
        TextAlignment = TextAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(8, 0, 12, 0),
    };

    private static long SizeOf(PdfHistoryEntry entry)
    {
        // Any missing or unreadable file counts as 0 bytes, so the summary total just skips it
        // instead of failing.
        try { return File.Exists(entry.Path) ? new FileInfo(entry.Path).Length : 0; }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Missing files get a blank size cell rather than "0".
    /// </summary>
    private static string SizeText(PdfHistoryEntry entry) => File.Exists(entry.Path)
            ? FileSizeText.Of(SizeOf(entry))
            : "";

    /// <summary>
    /// Registers PDFs this app never exported and chooses them. Unreadable
    /// ones (wrong password, corrupt) are skipped and listed rather than
    /// failing the whole drop.
    /// </summary>
    private string? AddOutside(IEnumerable<string> paths)
    {
        var failed = new List<string>();
        // Paths are de-duplicated ignoring case. A path already in history, also matched ignoring
        // case, reuses that entry instead of being registered again.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var known = _history.Entries.FirstOrDefault(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
            if (known is null)
            {
                int count;
                // Counting pages also checks that the file opens. A throw records only the file
                // name as a failure and moves on, so one bad file does not stop the rest of the
                // drop.
                try { count = PdfPages.Count(path); }
                catch (Exception) { failed.Add(Path.GetFileName(path)); continue; }

                // The new entry gets a fresh id, and its page count is cached at once so
                // `PageCount` need not reopen the file.
                known = PdfHistory.Outside(PdfHistoryStore.NewId(), path, count, DateTime.Now);
                _pageCounts[known.Id] = count;
                var added = known;
                _history = PdfHistoryStore.Update(h => h.Add(added));
            }

            // A file already in the set is not added twice, so dropping it again has no effect
            // beyond the refresh.
            if (_chosen.All(e => e.Id != known.Id))
                Choose(known);
        }
        // Returns null when every file opened; otherwise one message with the failure count and
        // the names joined by commas, for example 2 and "a.pdf, b.pdf".
        return failed.Count == 0 ? null : $"เปิดไม่ได้ {failed.Count} ไฟล์ (อาจมีรหัสผ่านหรือไฟล์เสีย): {string.Join(", ", failed)}";
    }

    /// <summary>
    /// Card that accepts PDFs dropped from Explorer, with a click-to-pick
    /// strip under its content and a dashed edge shown while an acceptable
    /// drag is over it.
    /// </summary>
    private FrameworkElement DropZone(UIElement content)
    {
        // The dashed edge is layered over the card in the returned grid and is not hit-testable,
        // so drag events still reach the card underneath it.
        var edge = new System.Windows.Shapes.Rectangle
        {
            Stroke = Kit.Brush("Main"),
            StrokeThickness = 2,
            StrokeDashArray = new() { 4, 3 },
            RadiusX = 12,
            RadiusY = 12,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };

        var hint = new Border
        {
            Height = 40,
            Margin = new(4, 6, 4, 2),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Opacity = 0.55,
            ToolTip = "ลากไฟล์ PDF จาก Explorer มาวาง หรือคลิกเพื่อเลือกไฟล์",
            Child = new Grid
            {
                Children =
                {
                    new System.Windows.Shapes.Rectangle
                    {
                        Stroke = Kit.Brush("Mute"),
                        StrokeThickness = 1,
                        StrokeDashArray = new() { 4, 3 },
                        RadiusX = 6,
                        RadiusY = 6,
                    },
                    new TextBlock
                    {
                        Text = "＋  ลากไฟล์ PDF มาวาง",
                        Foreground = Kit.Brush("Mute"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        hint.MouseEnter += (_, _) => hint.Opacity = 1;
        hint.MouseLeave += (_, _) => hint.Opacity = 0.55;
        // The picker opens only while the pick phase is active, and its files go through the same
        // `_onFiles` handler as a drop.
        hint.MouseLeftButtonUp += (_, _) =>
        {
            var picker = new OpenFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                Multiselect = true,
                Title = "เพิ่มไฟล์ PDF เข้าชุดใหม่",
            };
            if (_onFiles is not null && picker.ShowDialog(_glass.Window) == true)
                _onFiles(picker.FileNames);
        };

        var column = new DockPanel();
        DockPanel.SetDock(hint, Dock.Bottom);
        column.Children.Add(hint);
        column.Children.Add(content);

        var card = Parts.Card(column);
        card.AllowDrop = true;

        // A copy effect and the dashed edge are shown only when the pick phase is active and the
        // data holds at least one existing `.pdf` file. Marking the event handled keeps the effect
        // set here.
        void Accept(DragEventArgs e)
        {
            var accepted = _onFiles is not null && PdfFiles(e.Data).Count > 0;
            e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
            edge.Visibility = accepted ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        card.DragEnter += (_, e) => Accept(e);
        card.DragOver += (_, e) => Accept(e);
        // `DragLeave` also fires when the pointer crosses onto a child element, so the edge is
        // hidden only when the pointer has actually left the card's bounds.
        card.DragLeave += (_, e) =>
        {
            var point = e.GetPosition(card);
            if (point.X < 0 || point.Y < 0 || point.X >= card.ActualWidth || point.Y >= card.ActualHeight)
                edge.Visibility = Visibility.Collapsed;
        };
        card.Drop += (_, e) =>
        {
            edge.Visibility = Visibility.Collapsed;
            if (_onFiles is not null && PdfFiles(e.Data) is { Count: > 0 } files)
                _onFiles(files);
            e.Handled = true;
        };

        return new Grid { Children = { card, edge } };
    }

    /// <summary>
    /// Keeps only dropped paths that end in `.pdf` (any case) and exist as files. Data with no
    /// file-drop list yields an empty list, which the callers treat as "nothing acceptable".
    /// </summary>
    private static List<string> PdfFiles(System.Windows.IDataObject data) =>
        data.GetData(DataFormats.FileDrop) is string[] files
            ? files.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(f)).ToList()
            : new();

    private void Choose(PdfHistoryEntry entry)
    {
        // Only the first chosen source sets the default name; later additions keep whatever name
        // is already in the box.
        _chosen.Add(entry);
        if (_chosen.Count == 1)
            _name.Text = PdfSet.DefaultName(entry, DateTime.Now);
    }

    /// <summary>
    /// Tuple assignment exchanges the two positions in place.
    /// </summary>
    private void Swap(int a, int b) => (_chosen[a], _chosen[b]) = (_chosen[b], _chosen[a]);

    private int PageCount(PdfHistoryEntry entry)
    {
        // A cached count is returned first. Otherwise the file is counted, falling back to the
        // recorded label count when the file is missing or counting throws. Either result is
        // cached, so each entry is worked out once until it is evicted.
        if (_pageCounts.TryGetValue(entry.Id, out var cached))
            return cached;
        try { cached = File.Exists(entry.Path) ? PdfPages.Count(entry.Path) : entry.PageLabels.Count; }
        catch (Exception) { cached = entry.PageLabels.Count; }
        return _pageCounts[entry.Id] = cached;
    }

    // ------------------------------------------------------------ Organize

    private static readonly Color[] SourceColors =
    {
        Color.FromRgb(0x4A, 0x6F, 0xA5),
        Color.FromRgb(0x3F, 0x8A, 0x6B),
        Color.FromRgb(0xB0, 0x7A, 0x2A),
        Color.FromRgb(0x8A, 0x5A, 0xA8),
        Color.FromRgb(0xB8, 0x55, 0x55),
        Color.FromRgb(0x4A, 0x94, 0xA5),
    };

    private void ShowOrganize()
    {
        // Entering this phase turns off the pick-phase drop and click-to-pick handling.
        _onFiles = null;

        // Keep edits made on a previous visit to this phase — but a source
        // added or reordered in the pick phase invalidates them, because the
        // set is rebuilt from the pick-phase list.
        var key = string.Join("|", _chosen.Select(e => e.Id + ":" + e.Path));
        // The signature joins each source as id:path with "|", so relocating a chosen file also
        // changes it and forces the set to be rebuilt.
        if (_set is null || key != _setKey)
        {
            // Each source is paired with its page count, so the set knows how many page tiles to
            // create per file.
            _set = new PdfSet(_chosen.Select(e => (e, PageCount(e))));
            _setKey = key;
        }
        // A local copy gives the closures below a non-null set.
        var set = _set;
        // Colours are assigned by source position and cycle through the six entries: the seventh
        // source (index 6) takes the same colour as the first.
        var colors = _chosen
            .Select((e, i) => (e.Id, SourceColors[i % SourceColors.Length]))
            .ToDictionary(x => x.Id, x => x.Item2);

        var list = new ListBox
        {
            SelectionMode = SelectionMode.Extended,
            AllowDrop = true,
            Background = Brushes.Transparent,
            BorderThickness = new(0),
        };
        // Disabling horizontal scrolling together with a `WrapPanel` items panel makes the tiles
        // wrap into rows as wide as the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        list.ItemsPanel = new(new System.Windows.FrameworkElementFactory(typeof(WrapPanel)));

        var summary = GlassWindow.Note("");
        var note = GlassWindow.Note("ลากภาพย่อเพื่อเรียง · เลือกหลายหน้าด้วย Ctrl / Shift");
        int gap = -1; // insertion point while dragging: 0 .. Items.Count

        // Rebuilds every tile. `Tag` stores the page's index in `set.Pages`, which `picked`,
        // `TrackGap` and the drag handlers use to map items back to pages. Only pages that are not
        // removed get sheet numbers: kept, removed, kept tiles show 1, a dash, then 2.
        void Refresh(IEnumerable<int>? select = null)
        {
            list.Items.Clear();
            var sheet = 0;
            for (var i = 0; i < set.Pages.Count; i++)
            {
                var page = set.Pages[i];
                list.Items.Add(new ListBoxItem
                {
                    Content = Tile(page, page.Removed ? null : ++sheet, colors.GetValueOrDefault(page.SourceId, SourceColors[0])),
                    Tag = i,
                    Padding = new(3),
                });
            }
            // Re-selects the given indices after the rebuild, ignoring any that fall outside the
            // current item count.
            foreach (var selected in select ?? Array.Empty<int>())
                if (selected >= 0 && selected < list.Items.Count)
                    list.SelectedItems.Add(list.Items[selected]);

            // The cut count is the difference between all pages and the kept pages.
            var removed = set.Pages.Count - set.Kept.Count;
            summary.Text = $"{set.Kept.Count} หน้า จาก {_chosen.Count} ไฟล์" + (removed > 0 ? $" · ตัดออก {removed} หน้า" : "");
        }

        // Returns the selected page indices in ascending order, whatever order they were clicked
        // in.
        var picked = () => list.SelectedItems.Cast<ListBoxItem>().Select(item => (int)item.Tag).OrderBy(i => i).ToList();

        // After the action, the same indices are selected again so a second rotate acts on the
        // same tiles. Tools that need no selection, such as the sheet-number sort, clear the
        // selection instead.
        Button Tool(string text, Action<List<int>> act, bool needsSelection = true)
        {
            var button = Kit.Secondary(text);
            button.Margin = new(0, 0, 6, 0);
            button.Click += (_, _) =>
            {
                var chosen = picked();
                if (needsSelection && chosen.Count == 0)
                {
                    Parts.Problem(note, "เลือกหน้าก่อน — คลิกภาพย่อ (Ctrl / Shift เลือกหลายหน้า)");
                    return;
                }
                act(chosen);
                Refresh(needsSelection ? chosen : null);
            };
            return button;
        }

        var tools = Kit.Across(
            Tool("↶ หมุนซ้าย", chosen => set.Rotate(chosen, -90)),
            Tool("↷ หมุนขวา", chosen => set.Rotate(chosen, 90)),
            Tool("ตัดหน้าที่เลือก", chosen => set.Remove(chosen)),
            Tool("คืนหน้าที่ตัด", chosen => set.Restore(chosen)),
            Tool("เรียงตามเลขชีต", _ => set.SortBySheetNumber(), needsSelection: false));
        tools.Margin = new(0, 0, 0, 8);

        // Insertion-line overlay, drawn above the ListBox and placed at the
        // edge of the tile under the pointer.
        var insertLine = new System.Windows.Shapes.Rectangle
        {
            Width = 4,
            RadiusX = 2,
            RadiusY = 2,
            Fill = Kit.Brush("Main"),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        var overlay = new Canvas { IsHitTestVisible = false, Children = { insertLine } };

        void HideLine()
        {
            gap = -1;
            insertLine.Visibility = Visibility.Collapsed;
        }

        // Picks the tile under the pointer, else the last tile whose top is at or above the
        // pointer, else the last tile. The drop counts as "after" when the pointer is on the
        // tile's right half or below it. For example, the right half of the tile tagged 4 gives
        // gap 5. The 4-wide line is then centred on that tile's right edge and reaches 6 beyond
        // its top and bottom.
        void TrackGap(DragEventArgs e)
        {
            var point = e.GetPosition(list);
            // Hit-test by list position so the drop point still counts
            // when a gap between tiles is under the cursor.
            var items = list.Items.Cast<ListBoxItem>().ToList();
            var item = ItemAt(e.OriginalSource)
                ?? items.LastOrDefault(i => i.TranslatePoint(new(), list).Y <= point.Y)
                ?? items.LastOrDefault();
            if (item is null)
            {
                HideLine();
                return;
            }

            var origin = item.TranslatePoint(new(), overlay);
            var point2 = e.GetPosition(item);
            var after = point2.X > item.ActualWidth / 2 || point2.Y > item.ActualHeight;
            gap = (int)item.Tag + (after ? 1 : 0);

            Canvas.SetLeft(insertLine, origin.X + (after ? item.ActualWidth : 0) - 2);
            Canvas.SetTop(insertLine, origin.Y - 6);
            insertLine.Height = item.ActualHeight + 12;
            insertLine.Visibility = Visibility.Visible;
        }

        int dragged = -1;
        System.Windows.Point? start = null;
        // Records where the press happened and which page tile it hit; -1 means the press missed
        // every tile, so no drag can start.
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(list);
            dragged = ItemAt(e.OriginalSource) is { } item ? (int)item.Tag : -1;
        };
        list.PreviewMouseMove += (_, e) =>
        {
            // A drag starts only once the pointer has moved the system's minimum drag distance
            // with the button still held.
            if (e.LeftButton != MouseButtonState.Pressed || start is not { } origin || dragged < 0)
                return;
            var moved = e.GetPosition(list) - origin;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var index = dragged;
            // `start` is cleared before dragging, so one press cannot start a second drag.
            // `DoDragDrop` blocks until the drop ends, and then the insertion line is hidden.
            start = null;
            System.Windows.DragDrop.DoDragDrop(list, index, DragDropEffects.Move);
            HideLine();
        };
        list.PreviewDragOver += (_, e) =>
        {
            // Only drags carrying an int page index get a move effect; anything else, such as
            // files from Explorer, shows none.
            e.Effects = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
            TrackGap(e);
        };
        // Like the drop zone, the line is hidden only when the pointer is truly outside the list,
        // not merely over a child element.
        list.DragLeave += (_, e) =>
        {
            var point = e.GetPosition(list);
            if (point.X < 0 || point.Y < 0 || point.X >= list.ActualWidth || point.Y >= list.ActualHeight)
                HideLine();
        };
        list.Drop += (_, e) =>
        {
            // The gap is read before `HideLine` resets it to -1. A drop without a tracked gap or
            // an int payload is ignored.
            var target = gap;
            HideLine();
            if (e.Data.GetData(typeof(int)) is not int from || target < 0)
                return;
            set.MoveToGap(from, target);
            // The reselected index assumes removing the page first shifts later positions down by
            // one. Moving from 2 to gap 5 selects 4; moving from 5 to gap 2 selects 2.
            Refresh(new[] { target > from ? target - 1 : target });
        };

        // The overlay shares the list's grid cell and is added after it, so it draws on top.
        // `TrackGap` places the line in overlay coordinates via `TranslatePoint`.
        var surface = new Grid { Children = { list, overlay } };

        var column = new DockPanel();
        var head = Kit.Across(
            new TextBlock { Text = "② Organize", FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center },
            Kit.Gap(12),
            summary);
        head.Margin = new(0, 0, 0, 8);
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(tools, Dock.Top);
        column.Children.Add(head);
        column.Children.Add(tools);
        column.Children.Add(Parts.Card(surface));

        _glass.Body = column;
        // The subtitle shows the sanitised name the output will be based on.
        _glass.SetSubtitle("จัดหน้าชุดใหม่ · " + ExportNaming.Sanitize(_name.Text) + ".pdf");

        var back = GlassWindow.SecondaryButton("‹ ย้อน");
        // Going back keeps `_set`, so page edits survive a round trip when the sources stay the
        // same.
        back.Click += (_, _) => ShowPick();
        var write = GlassWindow.PrimaryButton("ส่งออกชุดใหม่…");
        write.Click += (_, _) =>
        {
            // The set must keep at least one page before a file can be written.
            if (set.Kept.Count == 0)
            {
                Parts.Problem(note, "ตัดออกหมดทุกหน้าแล้ว — คืนหน้าที่ตัดอย่างน้อยหนึ่งหน้า");
                return;
            }
            Write(set);
        };
        _glass.SetFooter(note, back, write);

        Refresh();
    }

    /// <summary>
    /// Walks up the visual (or logical) tree from an event source to the
    /// list item that contains it; null when there is none.
    /// </summary>
    private static ListBoxItem? ItemAt(object source)
    {
        var node = source as System.Windows.DependencyObject;
        // Visuals and 3D visuals are walked through the visual tree; other nodes, such as text
        // content elements, which are not visuals, are walked through the logical tree.
        while (node is not null && node is not ListBoxItem)
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : System.Windows.LogicalTreeHelper.GetParent(node);
        return node as ListBoxItem;
    }

    private FrameworkElement Tile(PdfSetPage page, int? number, Color sourceColor)
    {
        // A `LayoutTransform` rather than a render transform rotates the image, so layout follows
        // the rotated shape inside the fixed-size frame.
        var image = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            LayoutTransform = new System.Windows.Media.RotateTransform(page.Rotation),
        };
        var border = new Border
        {
            Width = 150,
            Height = 106,
            Background = Brushes.White,
            Child = image,
        };
        LoadThumbnail(page, image);

        var labels = new StackPanel { Margin = new(4, 4, 4, 2) };
        labels.Children.Add(Kit.Across(
            new TextBlock
            {
                Text = number?.ToString() ?? "–",
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 12,
                Foreground = Kit.Brush("ChosenText"),
                Margin = new(0, 0, 6, 0),
            },
            new TextBlock { Text = page.Label, FontWeight = System.Windows.FontWeights.Medium, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis }));
        labels.Children.Add(new TextBlock
        {
            Text = page.Removed ? "ตัดออก" : $"{Path.GetFileNameWithoutExtension(page.SourcePath)} หน้า {page.PageIndex + 1}",
            FontSize = 10.5,
            Foreground = Kit.Brush("Mute"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var stack = new StackPanel();
        stack.Children.Add(border);
        stack.Children.Add(labels);

        // The thick top border carries the source colour, and cut tiles are faded to 0.35 opacity.
        return new Border
        {
            Width = 152,
            BorderBrush = new System.Windows.Media.SolidColorBrush(sourceColor),
            BorderThickness = new(1, 3, 1, 1),
            CornerRadius = new(4),
            Background = Brushes.White,
            Opacity = page.Removed ? 0.35 : 1,
            Child = stack,
            ToolTip = page.SourcePath,
        };
    }

    private void LoadThumbnail(PdfSetPage page, Image image)
    {
        // A cache hit is shown at once; otherwise the page is rendered on a pool thread at a 0.13
        // scale with a 1-based page number.
        var key = (page.SourcePath, page.PageIndex);
        if (_thumbnails.TryGetValue(key, out var cached))
        {
            image.Source = cached;
            return;
        }

        // Rendering a PDF page off the UI thread keeps organising smooth —
        // a combined set can run to hundreds of pages.
        Task.Run(() =>
        {
            try { return PdfPages.Render(page.SourcePath, page.PageIndex + 1, 0.13); }
            catch (Exception) { return null; }
        }).ContinueWith(task =>
        {
            // A failed render returns null and leaves the tile blank. The continuation runs on the
            // captured UI context, which lets it set the image and update the cache from the UI
            // thread.
            if (task.Result is not BitmapSource bitmap)
                return;
            _thumbnails[key] = bitmap;
            image.Source = bitmap;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void Write(PdfSet set)
    {
        var picker = new OpenFolderDialog { Title = "เลือกโฟลเดอร์ที่จะเก็บชุดใหม่" };
        // The folder dialog starts in the first source's folder. `_chosen` is non-empty here
        // because the organise phase opens only after the pick checks pass.
        var folder0 = Path.GetDirectoryName(_chosen[0].Path);
        if (folder0 is not null && Directory.Exists(folder0))
            picker.InitialDirectory = folder0;
        if (picker.ShowDialog(_glass.Window) != true)
            return;

        var folder = picker.FolderName;
        // The name is sanitised, then `ExportNaming.Free` gets the folder's existing file names so
        // it can choose a name not yet taken there.
        var name = ExportNaming.Free(ExportNaming.Sanitize(_name.Text), ".pdf", Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>());
        var path = Path.Combine(folder, name);

        try
        {
            // The wait cursor is reset before the failure message is shown, so it is not left
            // spinning over the dialog; `finally` resets it on success too.
            Mouse.OverrideCursor = Cursors.Wait;
            // Kept pages are passed in their organised order as source path, zero-based page index
            // and rotation.
            PdfMerge.Compose(set.Kept.Select(p => (p.SourcePath, p.PageIndex, p.Rotation)), path);
        }
        catch (Exception problem)
        {
            Mouse.OverrideCursor = null;
            MessageWindow.Show(_owner, MessageKind.Failed, "Combine PDF",
                "รวมชุดไม่สำเร็จ", null, new[] { "• " + name + ": " + problem.Message },
                new[] { "โฟลเดอร์: " + folder }, Array.Empty<string>());
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // The combined file is added to history so later pick lists offer it, and the window
        // closes before the result message appears.
        _history = PdfHistoryStore.Update(h => h.Add(set.ToEntry(PdfHistoryStore.NewId(), path, DateTime.Now)));
        _glass.Close();

        var button = MessageWindow.Show(_owner, MessageKind.Success, "Combine PDF",
            $"รวมชุดแล้ว {set.Kept.Count} หน้า จาก {_chosen.Count} ไฟล์",
            null, null, new[] { "ไฟล์: " + name, "โฟลเดอร์: " + folder }, "ปิด", "เปิดโฟลเดอร์", "เปิดไฟล์");
        // The returned caption picks the follow-up action. Explorer's `/select` switch opens the
        // folder with the file highlighted, and shell-executing the path opens it in the default
        // PDF viewer.
        if (button == "เปิดโฟลเดอร์")
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        else if (button == "เปิดไฟล์")
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private static System.Globalization.CultureInfo ThaiGregorian()
    {
        // Cultures from `GetCultureInfo` are read-only, so a clone is needed before the calendar
        // can be changed. Swapping in the Gregorian calendar stops years being shown in the Thai
        // Buddhist era, which is that culture's default.
        var thai = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.GetCultureInfo("th-TH").Clone();
        thai.DateTimeFormat.Calendar = new System.Globalization.GregorianCalendar();
        return thai;
    }

    /// <summary>
    /// Built once and shared by every history row's date text.
    /// </summary>
    private static readonly System.Globalization.CultureInfo ThaiDates = ThaiGregorian();
}
