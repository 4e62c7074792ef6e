/*
 * Shows one selectable row per detail sheet, with a tick and a layout dropdown, beside a picture
 * of the chosen sheet, and turns clicks into events for the host. The host should call SetLibrary
 * before SetRows, since SetRows reads the library for each row's layout names and default.
 * Choosing a row clears the picture and raises ShownChanged; the host then answers with SetPicture
 * for that key. On update, the host reads Chosen and Rescale, then calls Untick with the keys it
 * drew.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// รายการแบบขยาย: every detail sheet in the model, one row each — its state against the bars,
/// the layout to draw it with, a tick for the next update — and the picture of the sheet chosen.
/// The window holds no model; the host reads, draws and answers its events.
/// </summary>
public sealed class DetailListWindow
{
    private readonly GlassWindow _glass;
    private readonly StackPanel _list = new();
    private readonly Image _picture = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly TextBlock _pictureNote = GlassWindow.Note(string.Empty);
    private readonly TextBlock _status = GlassWindow.Note(string.Empty);
    private readonly CheckBox _rescale = Kit.Check("ปรับสเกลให้พอดีกระดาษ");
    /// <summary>
    /// Keyed by row key, holding each row with the controls built for it; SetRows rebuilds every
    /// entry, so earlier control references go stale.
    /// </summary>
    private readonly Dictionary<string, (DlListRow Row, CheckBox Tick, ComboBox Layout, Border Line)> _rows = new();
    /// <summary>
    /// Empty until SetLibrary is called, so rows built before then get no layout names and no
    /// library default.
    /// </summary>
    private IReadOnlyDictionary<DlWork, (IReadOnlyList<string> Names, string Default)> _library =
        new Dictionary<DlWork, (IReadOnlyList<string> Names, string Default)>();
    private bool _closed;

    public DetailListWindow(nint owner)
    {
        _glass = new GlassWindow("รายการแบบขยาย", "แบบขยายทุกแผ่นในไฟล์ — ดูว่าแผ่นไหนเหล็กเปลี่ยน ติ๊กแล้วอัปเดตทีเดียว",
            "M4 3h16v18H4z M8 7h8 M8 11h8 M8 15h5", 1180, 720, owner);

        // Two equal star columns: the list with the rescale box on the left, the picture with its
        // note on the right.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new DockPanel { Margin = new Thickness(0, 0, 10, 0) };
        DockPanel.SetDock(_rescale, Dock.Bottom);
        _rescale.Margin = new Thickness(0, 6, 0, 0);
        left.Children.Add(_rescale);
        left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var right = new DockPanel();
        DockPanel.SetDock(_pictureNote, Dock.Bottom);
        right.Children.Add(_pictureNote);
        right.Children.Add(new Border { BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1), Child = _picture });
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        _glass.Body = grid;

        _rescale.ToolTip = "เมื่ออัปเดตแผ่นที่ไม่มี Layout ของตัวเอง ให้ปรับสเกลวิวให้พอดีกระดาษ";
        var zoom = GlassWindow.SecondaryButton("ซูมไปต้นแบบ");
        zoom.Click += (_, _) => Zoom?.Invoke();
        var open = GlassWindow.SecondaryButton("เปิดแผ่น");
        // Does nothing until a row is shown.
        open.Click += (_, _) => { if (Shown is { } key) OpenSheet?.Invoke(key); };
        var update = GlassWindow.PrimaryButton("อัปเดตที่ติ๊ก");
        update.Click += (_, _) => Update?.Invoke();
        _glass.SetFooter(_status, [zoom, open, update]);

        // Closed is raised while the window is still closing; the flag below is set only once it
        // has closed.
        Window.Closing += (_, _) => Closed?.Invoke();
        // A closed WPF window cannot be shown again, so Show, Activate and Close check this flag
        // and do nothing afterwards.
        Window.Closed += (_, _) => _closed = true;
    }

    private Window Window => _glass.Window;

    public bool IsClosed => _closed;

    /// <summary>The key of the row whose sheet is shown, or null before one is chosen.</summary>
    public string? Shown { get; private set; }

    /// <summary>Whether an update without a layout of its own fits the scale to the paper.</summary>
    public bool Rescale => _rescale.IsChecked == true;

    /// <summary>The ticked rows, each with the layout chosen for it (null: none).</summary>
    public IReadOnlyList<(DlListRow Row, string? Layout)> Chosen =>
        _rows.Values.Where(r => r.Tick.IsChecked == true).Select(r => (r.Row, r.Layout.SelectedItem as string)).ToList();

    public event Action<string?>? ShownChanged;
    public event Action? Update, Zoom, Closed;
    public event Action<string>? OpenSheet;

    public void Show() { if (!_closed) Window.Show(); }

    public void Activate()
    {
        if (_closed) return;
        if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
        Window.Activate();
    }

    public void Close() { if (!_closed) Window.Close(); }

    public void SetStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = Arctic.Brush(error ? "Danger" : "Muted");
    }

    /// <summary>The layouts each work can be drawn with, and its default.</summary>
    public void SetLibrary(IReadOnlyDictionary<DlWork, (IReadOnlyList<string> Names, string Default)> library) => _library = library;

    /// <summary>The rows, read again; ticks and layouts chosen stay with their rows.</summary>
    public void SetRows(IReadOnlyList<DlListRow> rows)
    {
        // Ticks and layout choices are snapshotted by key before the controls are thrown away, so
        // a reread keeps what the user set on rows that remain.
        var kept = _rows.ToDictionary(r => r.Key, r => (r.Value.Tick.IsChecked == true, r.Value.Layout.SelectedItem as string));
        _rows.Clear();
        _list.Children.Clear();
        foreach (var row in rows)
        {
            var names = _library.TryGetValue(row.Work, out var layouts) ? layouts.Names : Array.Empty<string>();
            // A new row starts ticked only if its status calls for that and it can be updated; its
            // layout is the row's own, else the library default for its work.
            var was = kept.TryGetValue(row.Key, out var k) ? k : (FdList.TickedAtStart(row.Status) && row.CanUpdate, row.Layout ?? layouts.Default);
            var tick = Kit.Check(string.Empty, was.Item1);
            tick.IsEnabled = row.CanUpdate;
            tick.VerticalAlignment = VerticalAlignment.Center;
            // A remembered or default layout that is not among the work's names falls back to no
            // selection.
            var layout = Kit.Dropdown(names, names.Contains(was.Item2) ? was.Item2 : null, 130);
            // The dropdown is collapsed for works not drawn by layout.
            layout.Visibility = DetailList.ByLayout.Contains(row.Work) ? Visibility.Visible : Visibility.Collapsed;
            var words = new StackPanel { Margin = new Thickness(6, 0, 6, 0) };
            words.Children.Add(new TextBlock { Text = $"{row.Sheet} · {DetailLayout.WorkName(row.Work)} {row.Name}", FontWeight = FontWeights.Medium });
            words.Children.Add(new TextBlock { Text = row.Sub, FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextTrimming = TextTrimming.CharacterEllipsis });
            words.Children.Add(new TextBlock
            {
                Text = FdList.StatusText(row.Status, row.StandIn) + (row.Scale > 0 ? $" · 1:{row.Scale}" : string.Empty),
                FontSize = 11.5,
                Foreground = Arctic.Brush(row.Status == FdStatus.UpToDate ? "Muted" : "Danger"),
                ToolTip = row.Changes.Count > 0 ? string.Join("\n", row.Changes) : null,
            });
            var dock = new DockPanel();
            DockPanel.SetDock(tick, Dock.Left);
            DockPanel.SetDock(layout, Dock.Right);
            dock.Children.Add(tick);
            dock.Children.Add(layout);
            dock.Children.Add(words);
            var line = new Border { Padding = new Thickness(6), CornerRadius = new CornerRadius(6), Child = dock };
            var key = row.Key;
            line.MouseLeftButtonUp += (_, _) => Choose(key);
            // A double click also fires the first handler, but Choose returns early when that row
            // is already shown, so only OpenSheet acts then.
            line.MouseLeftButtonUp += (_, e) => { if (e.ClickCount == 2) OpenSheet?.Invoke(key); };
            _rows[key] = (row, tick, layout, line);
            _list.Children.Add(line);
        }
        // If the shown row is gone, the first row is chosen, or none when the list is empty;
        // otherwise only the highlight is redrawn, because the row borders are new.
        if (Shown is null || !_rows.ContainsKey(Shown)) Choose(rows.FirstOrDefault()?.Key);
        else Paint();
    }

    /// <summary>The picture of the row's sheet, or a note while there is none.</summary>
    public void SetPicture(string key, string? file, string note)
    {
        // A picture that arrives for a row no longer shown is dropped, so a slow answer cannot
        // replace the current one.
        if (key != Shown) return;
        _pictureNote.Text = note;
        // The note is kept even when there is no file, so it explains the empty picture.
        if (file is null) { _picture.Source = null; return; }
        // The file is read whole and let go, so the next picture can take its place.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(Path.GetFullPath(file));
        image.EndInit();
        image.Freeze();
        _picture.Source = image;
    }

    /// <summary>Takes the tick off rows an update has drawn.</summary>
    public void Untick(IEnumerable<string> keys)
    {
        foreach (var key in keys)
            if (_rows.TryGetValue(key, out var row)) row.Tick.IsChecked = false;
    }

    private void Choose(string? key)
    {
        // Choosing the shown row again raises no event.
        if (key == Shown) return;
        Shown = key;
        // The old picture is cleared at once so it does not sit beside the new row until
        // SetPicture answers.
        _picture.Source = null;
        Paint();
        ShownChanged?.Invoke(key);
    }

    private void Paint()
    {
        // Only the shown row gets the accent background; all others are reset to none.
        foreach (var (key, row) in _rows)
            row.Line.Background = key == Shown ? Arctic.Brush("AccentSoft") : null;
    }
}
