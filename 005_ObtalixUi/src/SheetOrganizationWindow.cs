/*
 * Shows the file's Print Sets in a dropdown and, for the chosen set, a board of sheet rows drawn
 * from a SheetBoard. The window saves nothing itself: it raises events (set picked, new, renamed,
 * deleted, sheet opened, save, closed) and the host answers through SetSets, Load, SetThumbnail
 * and SetStatus. Each tick, move, sort or click-select changes the board or selection and then
 * repaints every row from scratch. _filling keeps SetSets from echoing a SetPicked event, and
 * _closed turns Show, Activate and Close into no-ops once the window is gone.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Obtalix.Core.Sheets;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Sheet Organization (จัดลำดับชีต): the file's Print Sets, and the board of sheets of the one
/// chosen — thumbnails in print order, each ticked in or out, moved up and down, or sorted by
/// number — saved back as the set, renumbered in the same step when asked.
/// </summary>
public sealed class SheetOrganizationWindow
{
    private readonly GlassWindow _glass;
    /// <summary>
    /// Starts with no items; SetSets supplies the names.
    /// </summary>
    private readonly ComboBox _sets = Kit.Dropdown(Array.Empty<string>(), null, 240);
    private readonly TextBox _setName = Kit.Field("", 200);
    private readonly StackPanel _board = new();
    private readonly CheckBox _renumber = Kit.Check("เรียงเลขแผ่นใหม่ตามลำดับ");
    private readonly CheckBox _print = Kit.Check("พิมพ์ต่อทันที");
    private readonly TextBlock _status = GlassWindow.Note(string.Empty);
    /// <summary>
    /// Thumbnail paths keyed by sheet id; kept across Load, so a board loaded later shows pictures
    /// already made.
    /// </summary>
    private readonly Dictionary<string, string> _thumbnails = new();
    private SheetBoard? _sheets;
    /// <summary>
    /// Index into _sheets.Sheets of the highlighted row; -1 means none, which Move ignores.
    /// </summary>
    private int _chosen = -1;
    /// <summary>
    /// _filling is true only while SetSets swaps the items, so the resulting SelectionChanged is
    /// not reported as a user pick.
    /// </summary>
    private bool _filling, _closed;

    public SheetOrganizationWindow(nint owner)
    {
        _glass = new GlassWindow("Sheet Organization", "จัดลำดับชีตใน Print Set — ติ๊กแผ่นที่จะพิมพ์ เรียงลำดับ แล้วบันทึก Set",
            "M4 4h7v7H4z M13 4h7v7h-7z M4 13h7v7H4z M13 13h7v7h-7z", 1100, 760, owner);

        _sets.SelectionChanged += (_, _) =>
        {
            // The event carries the set name; the host is expected to answer with Load for that
            // set's board.
            if (!_filling && _sets.SelectedItem is string set) SetPicked?.Invoke(set);
        };
        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(Kit.Inline("Print Set", _sets, 70));
        _setName.ToolTip = "ชื่อสำหรับ Set ใหม่ หรือชื่อใหม่ของ Set นี้";
        _setName.Margin = new Thickness(12, 0, 4, 0);
        top.Children.Add(_setName);
        // Named returns null and writes an error status when the name field is blank, so New and
        // Rename then raise nothing.
        foreach (var (text, act) in new (string, Action)[]
                 {
                     ("Set ใหม่", () => { if (Named() is { } name) NewSetNamed?.Invoke(name); }),
                     ("เปลี่ยนชื่อ", () => { if (Named() is { } name && _sets.SelectedItem is string old) Renamed?.Invoke(old, name); }),
                     ("ลบ Set", () => { if (_sets.SelectedItem is string set) DeleteSet?.Invoke(set); }),
                     ("เรียงตามเลข", () => { _sheets?.SortByNumber(); Paint(); }),
                     ("▲", () => Move(-1)),
                     ("▼", () => Move(+1)),
                 })
            top.Children.Add(BarKit.Small(text, act));
        foreach (var check in new[] { _renumber, _print })
        {
            check.Margin = new Thickness(12, 0, 0, 0);
            check.VerticalAlignment = VerticalAlignment.Center;
            top.Children.Add(check);
        }

        var body = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        body.Children.Add(top);
        body.Children.Add(new ScrollViewer { Content = _board, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _glass.Body = body;

        var save = GlassWindow.PrimaryButton("บันทึก Set");
        save.Click += (_, _) =>
        {
            // Saving needs both a chosen set and a loaded board.
            if (_sets.SelectedItem is not string set || _sheets is null) { SetStatus("เลือกหรือสร้าง Print Set ก่อน", error: true); return; }
            // Sends the ids of the ticked sheets in board order, with the renumber and print-after
            // flags.
            Save?.Invoke(set, _sheets.Included.Select(s => s.Id).ToList(), _renumber.IsChecked == true, _print.IsChecked == true);
        };
        _glass.SetFooter(_status, [save]);

        // Closing raises Closed for the host; Closed then marks the window so later calls do
        // nothing.
        Window.Closing += (_, _) => Closed?.Invoke();
        Window.Closed += (_, _) => _closed = true;
    }

    private Window Window => _glass.Window;

    public event Action<string>? SetPicked, NewSetNamed, DeleteSet, OpenSheet;
    public event Action<string, string>? Renamed;
    public event Action<string, IReadOnlyList<string>, bool, bool>? Save;
    public event Action? Closed;

    public void Show() { if (!_closed) Window.Show(); }

    public void Activate()
    {
        if (_closed) return;
        if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
        Window.Activate();
    }

    public void Close() { if (!_closed) Window.Close(); }

    public void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.Foreground = Arctic.Brush(error ? "Danger" : "Muted");
    }

    /// <summary>The file's sets, with <paramref name="current"/> chosen.</summary>
    public void SetSets(IReadOnlyList<string> names, string? current)
    {
        _filling = true;
        _sets.ItemsSource = names.ToList();
        // A null or unlisted current leaves the dropdown with no selection.
        _sets.SelectedItem = current;
        _filling = false;
    }

    /// <summary>The board of the chosen set.</summary>
    public void Load(SheetBoard board)
    {
        _sheets = board;
        // The old index means nothing on a new board, so the selection is cleared.
        _chosen = -1;
        Paint();
    }

    /// <summary>A sheet's picture, made or kept; shown at once when the sheet is on the board.</summary>
    public void SetThumbnail(string id, string path)
    {
        // A later path for the same id replaces the earlier one; the repaint happens even when
        // that sheet is not on the board.
        _thumbnails[id] = path;
        Paint();
    }

    private string? Named()
    {
        var name = _setName.Text.Trim();
        if (name.Length > 0) return name;
        SetStatus("พิมพ์ชื่อ Set ในช่องก่อน", error: true);
        return null;
    }

    private void Move(int by)
    {
        if (_sheets is null || _chosen < 0) return;
        var to = _chosen + by;
        // Stops at either end. For example, with _chosen = 2, ▲ gives to = 1 and gap 1, ▼ gives to
        // = 3 and gap 4, past sheet 3.
        if (to < 0 || to >= _sheets.Sheets.Count) return;
        // A gap is the slot before an index, so moving down lands past the next sheet.
        _sheets.MoveToGap([_chosen], by < 0 ? to : to + 1);
        _chosen = to;
        Paint();
    }

    private void Paint()
    {
        // Every row is rebuilt, so the highlight, tick state and text colour always follow the
        // board.
        _board.Children.Clear();
        if (_sheets is null) return;
        for (var index = 0; index < _sheets.Sheets.Count; index++)
        {
            var sheet = _sheets.Sheets[index];
            // A per-row copy of the index, so each handler below refers to its own row rather than
            // the loop's final value.
            var at = index;
            var include = Kit.Check(string.Empty, sheet.Included);
            include.VerticalAlignment = VerticalAlignment.Center;
            // Repaints so the row's text turns muted or normal with the tick.
            include.Click += (_, _) => { _sheets.Include([at], include.IsChecked == true); Paint(); };
            var picture = new Image { Width = 96, Height = 68, Margin = new Thickness(6, 0, 8, 0) };
            // A path that is unknown or whose file is gone leaves the picture empty.
            if (_thumbnails.TryGetValue(sheet.Id, out var path) && File.Exists(path))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image at EndInit; 192 px is twice the 96 px shown, and
                // freezing makes the bitmap read-only.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.GetFullPath(path));
                image.DecodePixelWidth = 192;
                image.EndInit();
                image.Freeze();
                picture.Source = image;
            }
            var words = new TextBlock
            {
                Text = $"{sheet.Number} · {sheet.Name}", VerticalAlignment = VerticalAlignment.Center,
                Foreground = Arctic.Brush(sheet.Included ? "Text" : "Muted"),
            };
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(include);
            line.Children.Add(picture);
            line.Children.Add(words);
            var row = new Border
            {
                Padding = new Thickness(4), CornerRadius = new CornerRadius(6), Child = line,
                Background = at == _chosen ? Arctic.Brush("AccentSoft") : null,
                ToolTip = "คลิก = เลือก (▲▼ เพื่อเลื่อน) · ดับเบิลคลิก = เปิดชีต",
            };
            row.MouseLeftButtonUp += (_, e) =>
            {
                if (e.ClickCount == 2) { OpenSheet?.Invoke(sheet.Id); return; }
                // A single click only moves the highlight; the arrows then act on this row.
                _chosen = at;
                Paint();
            };
            _board.Children.Add(row);
        }
    }
}
