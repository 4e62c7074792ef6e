using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.VicinityMap;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// The VICINITY MAP tool bar: the drawing tools, the landmark picker, the selected item's properties
/// and, in a window of its own, the searchable list of the map's items (select, rename, delete).
/// </summary>
public sealed class MapBar
{
    private readonly Window _window, _listWindow;
    private readonly StackPanel _list;
    private readonly TextBlock _listCount;
    private readonly TextBox _search;
    private readonly List<(MapKind? Kind, ToolButton Button)> _tools = new();
    private readonly System.Windows.Controls.Primitives.Popup _landmarks;
    private readonly StackPanel _context;
    private readonly TextBlock _status;
    private readonly Button _image;
    private readonly PictureTools _picture;
    private readonly Button _undo;
    private readonly List<UIElement> _actions;
    private readonly nint _owner;

    private MapData _map;
    private string? _selected;
    private MapKind? _tool;
    private string? _renaming;
    private Landmark _landmark = Landmark.Fuel;
    private ToolButton _placeButton;
    private bool _drawing, _hasImage, _imageShown, _closing, _closed;

    public Window Window => _window;
    public Window ListWindow => _listWindow;

    public event Action<MapKind?>? ToolChosen;
    public event Action<Landmark>? LandmarkChosen;
    public event Action<string, Landmark>? ChangeLandmark;
    /// <summary>Draw-in-progress commands: "undo-point", "cancel" and "finish".</summary>
    public event Action<string>? PickAction;
    public event Action<string?>? SelectItem;
    public event Action<string, string>? Rename;
    public event Action<string, double>? WidthChanged;
    public event Action<string>? MoveItem, EditPoints, DeleteItem;
    public event Action<string>? PlaceImage;
    public event Action? ImportMap;
    public event Action<int>? ImageTransparency;
    public event Action<bool>? HideImageForNow;
    public event Action? Undo;
    public event Action? Closed;
    public bool IsClosed => _closed;
    public string? NewName { get; private set; }
    public double? NewWidth { get; private set; }
    public Landmark CurrentLandmark => _landmark;

    /// <summary>
    /// The view's scale denominator. A width's edit box is in metres on the ground at this scale.
    /// </summary>
    public int Scale { get; set; }
    /// <summary>
    /// Converts a paper width in millimetres to metres on the ground at the view's scale, for
    /// example 2 mm at 1:5000 gives 2 × 5000 / 1000 = 10 m. It always formats with the invariant
    /// culture, so the decimal point is always "." and up to two decimals show.
    /// </summary>
    private string Metres(double paperMm) => (paperMm * Scale / 1000).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// This is the inverse of Metres, for example 10 m at 1:5000 gives 10 × 1000 / 5000 = 2 mm.
    /// Text that does not parse, and zero or negative metres, give null rather than a width.
    /// </summary>
    private double? PaperMm(string metres) =>
        double.TryParse(metres, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m) && m > 0
            ? m * 1000 / Scale
            : null;
    private string WidthLabel => $"กว้าง (ม.) · 1:{Scale:N0}";

    // The drawing tools: (kind, icon template, label, tip).
    private static readonly (MapKind? Kind, string Template, string Label, string Tip)[] Tools =
    [
        (MapKind.MainRoad,    "MainRoad",   "ถนนหลัก",  "ถนนหลัก"),
        (MapKind.LocalRoad,   "LocalRoad",  "ซอย",      "ถนนย่อย / ซอย"),
        (MapKind.River,       "River",      "แม่น้ำ",   "แม่น้ำ"),
        (MapKind.Project,     "Project",    "โครงการ",  "ที่ตั้งโครงการ"),
        (null,                "Select",     "เลือก/แก้","เลือก / แก้ไข"),
    ];

    public MapBar(string viewName, nint owner)
    {
        _owner = owner;
        _map = new MapData([]);

        // ── the items list: a window of its own, at the right ─────
        _list = new StackPanel();
        _listCount = new TextBlock { FontSize = 11.5, Foreground = Theme.Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center };
        _search = BarKit.Field("", 268);
        _search.ToolTip = "ค้นหารายการ · Esc = ล้าง";
        AutomationProperties.SetName(_search, "ค้นหารายการในแผนที่");
        _search.TextChanged += (_, _) => RenderList();
        _search.KeyDown += OnKey;
        var head = new DockPanel { Margin = new System.Windows.Thickness(4, 0, 4, 6) };
        DockPanel.SetDock(_listCount, Dock.Right);
        head.Children.Add(_listCount);
        head.Children.Add(new TextBlock { Text = "รายการในแผนที่", FontSize = 13.5, FontWeight = FontWeights.Medium });
        var items = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(_search, Dock.Top);
        items.Children.Add(head);
        items.Children.Add(_search);
        items.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new System.Windows.Thickness(0, 6, 0, 0) });
        _listWindow = BarKit.Floating("แผนที่ — รายการ", 300, 600, owner);
        BarKit.RightSide(_listWindow);
        _listWindow.Content = BarKit.Panel(items, _listWindow);
        _listWindow.Closing += OnItemsClosing;

        // ── the bar: tools, the place picker, then the context of the tool or the selection ─────
        _window = BarKit.Floating("แผนที่ โดยสังเขป", 1400, 132, owner);
        BarKit.BottomCentre(_window);

        var center = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var (kind, template, label, tip) in Tools)
        {
            var tool = new ToolButton(MapToolIcons.Get(template), label, tip);
            tool.Button.Click += (_, _) => ToolChosen?.Invoke(kind);
            _tools.Add((kind, tool));
        }
        _placeButton = new ToolButton(MapToolIcons.Get(MapToolIcons.Place), "สถานที่", "สถานที่: เลือกชนิด (ปั๊ม วัด โรงเรียน ...) แล้วคลิกตำแหน่ง");
        _placeButton.Button.Click += OnLandmarks;
        _landmarks = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = _placeButton.Button, Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            StaysOpen = false, AllowsTransparency = true,
        };
        // The place button sits after the line tools, before the project and select tools.
        var buttons = _tools.Select(t => t.Button.Button).ToList();
        buttons.Insert(3, _placeButton.Button);
        foreach (var b in buttons) center.Children.Add(b);
        center.Children.Add(BarKit.Divider());
        _context = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        center.Children.Add(_context);

        var import = new ToolButton(MapToolIcons.Get(MapToolIcons.Import), "นำเข้า", "นำเข้าแผนที่ (OpenStreetMap)", compact: true).Button;
        import.Click += OnImport;
        _image = BarKit.IconButton(BarKit.ImageIcon, "ภาพอ้างอิง");
        _image.Click += OnImage;
        _picture = new PictureTools();
        _picture.Transparency += OnImageTransparency;
        _picture.HideForNow += OnHideImageForNow;
        _undo = BarKit.IconButton(BarKit.UndoIcon, "ย้อนกลับการแก้ล่าสุดของแผนที่");
        _undo.Click += OnUndo;
        var showList = BarKit.IconButton(BarKit.ListIcon, "รายการในแผนที่ (แสดง / ซ่อน)");
        showList.Click += OnToggleMap;
        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Click += OnCloseGrid;

        // The list toggle and close stay usable while busy.
        _actions = [.. buttons, import, _image, .. _picture.Actions, _undo];
        var top = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        top.Children.Add(_picture.Panel);
        foreach (var b in new[] { import, _image, _undo, showList, close }) top.Children.Add(b);

        var bar = new DockPanel();
        DockPanel.SetDock(top, Dock.Right);
        bar.Children.Add(top);
        bar.Children.Add(center);

        _status = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(4, 6, 0, 0) };
        var stacked = new StackPanel();
        stacked.Children.Add(bar);
        stacked.Children.Add(_status);
        _window.Content = BarKit.Panel(stacked, _window);

        _window.Closing += OnClosing;
        _window.Closed += OnClosed;
        _window.ToolTip = viewName;
        Shown.Track(_window);
        SetImage(false, false);
        Render();
    }

    /// <summary>Escape clears the filter before it leaves the search — the dialog-free way out of "no results".</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _search.Text.Length > 0)
        {
            e.Handled = true;
            _search.Clear();
        }
    }

    /// <summary>Closing the map-items window only hides it, unless the whole bar is closing.</summary>
    private void OnItemsClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closing) return;
        // Cancelling the close keeps the window and its position, so toggling it back only needs
        // Show.
        e.Cancel = true;
        _listWindow.Hide();
    }

    /// <summary>
    /// The landmark picker reads the same landmark list as the rest of the map rather than keeping its own.
    /// </summary>
    private void OnLandmarks(object sender, RoutedEventArgs e)
    {
        // The picker is rebuilt on every open, so the highlight follows the landmark chosen most
        // recently.
        RenderLandmarks();
        _landmarks.IsOpen = true;
    }

    private void RenderLandmarks()
    {
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
        foreach (var lm in Landmarks.All)
        {
            var card = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            card.Children.Add(new Image { Source = Theme.LandmarkIcons.Get(lm), Width = 30, Height = 30 });
            card.Children.Add(new TextBlock
            {
                Text = Landmarks.Name(lm), FontSize = 11.5, TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 0),
            });
            // The current landmark's card gets the stronger background.
            var card2 = new Button { Content = card, Template = BarKit.ListRow(), Width = 96, Height = 80, Margin = new System.Windows.Thickness(3), Padding = new System.Windows.Thickness(4), MinHeight = 0, MinWidth = 0, Cursor = Cursors.Hand, Background = lm == _landmark ? Theme.Arctic.Brush("SoftStrong") : Theme.Arctic.Brush("Field") };
            AutomationProperties.SetName(card2, Landmarks.Name(lm));
            var chosen = lm;
            card2.Click += (_, _) =>
            {
                _landmark = chosen;
                _landmarks.IsOpen = false;
                LandmarkChosen?.Invoke(chosen);
            };
            grid.Children.Add(card2);
        }
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "สถานที่ · เลือกชนิดแล้วคลิกตำแหน่ง", FontSize = 12, Foreground = Theme.Arctic.Brush("Muted"),
            Margin = new System.Windows.Thickness(4, 0, 0, 6),
        });
        panel.Children.Add(grid);
        _landmarks.Child = new Border
        {
            Background = Theme.Arctic.Brush("Glass"), BorderBrush = Theme.Arctic.Brush("Hairline"),
            BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(12),
            Padding = new System.Windows.Thickness(10), Margin = new System.Windows.Thickness(0, 0, 0, 8),
            Child = panel,
        };
    }

    private void OnImport(object sender, RoutedEventArgs e) => ImportMap?.Invoke();

    private void OnImage(object sender, RoutedEventArgs e) => OnImage();

    private void OnImage()
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "ภาพ (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png", Title = "เลือกภาพแผนที่อ้างอิง" };
        // Only a confirmed choice raises PlaceImage; cancelling the dialog does nothing.
        if (d.ShowDialog(_window) == true) PlaceImage?.Invoke(d.FileName);
    }

    private void OnImageTransparency(int p) => ImageTransparency?.Invoke(p);

    private void OnHideImageForNow(bool hidden) => HideImageForNow?.Invoke(hidden);

    private void OnToggleMap(object sender, RoutedEventArgs e)
    {
        if (_listWindow.IsVisible) _listWindow.Hide();
        else _listWindow.Show();
    }

    private void OnCloseGrid(object sender, RoutedEventArgs e)
    {
        _window.Close();
    }

    private void OnUndo(object sender, RoutedEventArgs e) => Undo?.Invoke();

    // The sheet can be closed any number of ways besides the close button — Alt+F4, the host window.
    // One gate for all of them: whoever closed it, the host hears about it exactly once.
    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing the list window below runs OnItemsClosing. With _closing already set, that
        // handler lets the close go through instead of hiding the window.
        if (_closing) return;
        _closing = true;
        // The items window closes with the sheet, so it is never left open on its own.
        _listWindow.Close();
        Closed?.Invoke();
    }

    /// <summary>Places the items window at the top right of the work area.</summary>
    public void PlaceListAt(Rect workspacePixels) => BarKit.TopRightOf(_listWindow, workspacePixels, _owner);

    /// <summary>
    /// Once set, Show, Activate and Close on this bar do nothing.
    /// </summary>
    private void OnClosed(object sender, EventArgs e) => _closed = true;

    /// <summary>แสดง shows the sheet and its items together — as far as the user is concerned there is one แผนที่.</summary>
    public void Show() { if (!_closed) { _window.Show(); _listWindow.Show(); } }
    public void Activate() { if (!_closed) { Show(); _window.Activate(); } }
    public void Close() { if (!_closed) _window.Close(); }

    public void SetMap(MapData map, string? selected)
    {
        _map = map;
        // A selection whose id is no longer in the map is dropped here. RenderContext relies on
        // this when it looks the id up with First.
        _selected = selected is not null && map.Items.Any(i => i.Id == selected) ? selected : null;
        Render();
    }

    public void SetTool(MapKind? tool, bool drawing)
    {
        // A width typed for one tool must not carry over to another tool with a different default,
        // so switching tools forgets it.
        if (tool != _tool) NewWidth = null;
        _tool = tool; _drawing = drawing;
        Render();
    }

    /// <summary>Updates the image button's tooltip and the picture tools.</summary>
    public void SetImage(bool has, bool shown, int transparency = 0, bool hiddenForNow = false)
    {
        _hasImage = has; _imageShown = shown;
        _image.ToolTip = has ? "เปลี่ยนภาพอ้างอิง (เลือกไฟล์ JPG / PNG ใหม่)" : "ภาพอ้างอิง: เลือกไฟล์ JPG / PNG มาวางหลังแผนที่";
        _picture.Set(has, transparency, hiddenForNow);
    }

    /// <summary>Disables the actions and the items list while busy.</summary>
    public void SetBusy(bool busy)
    {
        // Every action and the whole items list are disabled together, so nothing can be changed
        // while the host is busy.
        foreach (var b in _actions) b.IsEnabled = !busy;
        _list.IsEnabled = !busy;
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        // A problem status is shown in the danger colour; otherwise it is muted.
        _status.Foreground = Theme.Arctic.Brush(problem ? "Danger" : "Muted");
    }

    /// <summary>
    /// Lights the active tool button, then redraws the context pane and the items list.
    /// </summary>
    private void Render()
    {
        foreach (var (kind, toolButton) in _tools)
            toolButton.SetOn(kind is not null ? kind == _tool : _tool is null && _selected is not null);

        // Marker and exercise share the one place button, so it lights for either.
        _placeButton.SetOn(_tool is MapKind.Place or MapKind.Temple);

        _undo.IsEnabled = true;

        RenderContext();
        RenderList();
    }

    private void RenderContext()
    {
        _context.Children.Clear();
        // First cannot miss as long as _selected only comes from SetMap, which keeps it to ids
        // present in _map.
        var selected = _selected is null ? null : _map.Items.First(i => i.Id == _selected);

        // A tool about to draw: its name, a width where it has one, and the draw-in-progress buttons.
        if (_tool is { } tool)
        {
            var nameBox = BarKit.Field(NewName, 150);
            // NewName is read by the host when the drawing is made, so it tracks the box on every
            // keystroke.
            nameBox.TextChanged += (_, _) => NewName = nameBox.Text;
            // A marker or exercise is named after the landmark it places; other tools use their
            // own base name.
            var baseName = tool is MapKind.Place or MapKind.Temple ? Landmarks.Name(_landmark) : MapDefaults.BaseName(tool);

            var line = tool is MapKind.MainRoad or MapKind.LocalRoad or MapKind.River;
            // A marker or an exercise shows the icon of the landmark it places.
            if (tool is MapKind.Place or MapKind.Temple)
                _context.Children.Add(new Image
                {
                    Source = Theme.LandmarkIcons.Get(_landmark), Width = 26, Height = 26,
                    Margin = new System.Windows.Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                });
            _context.Children.Add(BarKit.Labelled(tool == MapKind.Project ? "ชื่อ" : "ชื่อ" + baseName, nameBox));
            // Only roads and rivers take a width.
            if (line)
            {
                // NewWidth is kept in paper millimetres and is shown here in metres at the current
                // scale.
                var width = BarKit.Field(Metres(NewWidth ?? MapDefaults.WidthMm(tool)), 56);
                width.ToolTip = "ความกว้างจริงบนพื้นที่ (ม.) ตามสเกลของวิว";
                // This follows every keystroke. Text that is unreadable or not positive sets
                // NewWidth to null, so the next render falls back to the tool's default width.
                width.TextChanged += (_, _) => NewWidth = PaperMm(width.Text);
                _context.Children.Add(BarKit.Labelled(WidthLabel, width));
            }
            // Only tools drawn point by point get undo-point, cancel and finish. Project, marker
            // and exercise are placed in one click.
            if (_drawing && tool is not (MapKind.Project or MapKind.Place or MapKind.Temple))
            {
                _context.Children.Add(BarKit.Small("ย้อนจุด", () => PickAction?.Invoke("undo-point")));
                _context.Children.Add(BarKit.Small("ยกเลิกแนว", () => PickAction?.Invoke("cancel")));
                _context.Children.Add(BarKit.Small("จบแนว ✓", () => PickAction?.Invoke("finish"), true));
            }
            return;
        }

        if (selected is null)
        {
            // Empty means nothing is ready until a tool draws or a row is chosen below — it does not
            // need an alignment row or a grid of disabled action buttons saying the same thing again.
            _context.Children.Add(new TextBlock
            {
                Text = "เลือกเครื่องมือ หรือคลิกรายการในแผนที่",
                Foreground = Theme.Arctic.Brush("Muted"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            });
            return;
        }

        var name = BarKit.Field(selected.Name, 150);
        // Picking a different landmark swaps which symbol it draws.
        if (selected.IsSymbol && selected.Kind != MapKind.Project)
        {
            var kinds = new ComboBox { Width = 150, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            foreach (var lm in Landmarks.All)
            {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                row.Children.Add(new Image { Source = Theme.LandmarkIcons.Get(lm), Width = 18, Height = 18, Margin = new System.Windows.Thickness(0, 0, 6, 0) });
                row.Children.Add(new TextBlock { Text = Landmarks.Name(lm), VerticalAlignment = VerticalAlignment.Center });
                kinds.Items.Add(new ComboBoxItem { Content = row, Tag = lm });
            }
            var now = Landmarks.Of(selected);
            // A landmark not in Landmarks.All gives index -1, which leaves the box with no
            // selection.
            kinds.SelectedIndex = Landmarks.All.ToList().IndexOf(now);
            kinds.SelectionChanged += (_, _) =>
            {
                // The handler is attached after the initial SelectedIndex is set. Picking the
                // landmark the item already has raises nothing.
                if (kinds.SelectedItem is ComboBoxItem {Tag: Landmark chosen} && chosen != now) ChangeLandmark?.Invoke(selected.Id, chosen);
            };
            _context.Children.Add(BarKit.Labelled("ชนิด", kinds));
            _context.Children.Add(BarKit.Labelled("ชื่อ", name));
        }
        else
        {
            _context.Children.Add(BarKit.Labelled(KindName(selected.Kind), name));
        }
        _context.Children.Add(BarKit.Small("บันทึกชื่อ", () => Rename?.Invoke(selected.Id, name.Text)));

        // Width only means something for roads and rivers — the same boundary as when drawing.
        if (selected.Kind is MapKind.MainRoad or MapKind.LocalRoad or MapKind.River)
        {
            var width = BarKit.Field(Metres(selected.WidthMm), 56);
            width.ToolTip = "ความกว้างจริงบนพื้นที่ (ม.) ตามสเกลของวิว — Enter หรือคลิกออกเพื่อใช้";
            // Commit on blur or Enter, not per keystroke: mid-typing "3." would set a nonsense width.
            void Commit()
            {
                // Text left as it was shown, or a value within a small tolerance, raises no
                // WidthChanged. That matters on blur, where the shown text is rounded to two decimals.
                if (width.Text != Metres(selected.WidthMm) && PaperMm(width.Text) is { } mm && Math.Abs(mm - selected.WidthMm) > 1e-6)
                    WidthChanged?.Invoke(selected.Id, mm);
            }
            width.LostFocus += (_, _) => Commit();
            width.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
            _context.Children.Add(BarKit.Labelled(WidthLabel, width));
        }
        _context.Children.Add(BarKit.Small("ย้าย", () => MoveItem?.Invoke(selected.Id)));
        // Point editing is offered only for items with more than one point.
        if (selected.Points.Count > 1) _context.Children.Add(BarKit.Small("แก้จุดแนว", () => EditPoints?.Invoke(selected.Id)));
        _context.Children.Add(BarKit.Small("ลบ", () => DeleteItem?.Invoke(selected.Id), false, true));
    }

    /// <summary>
    /// The items list, grouped by kind and filtered by the search text; while searching, groups
    /// with no match are left out.
    /// </summary>
    private void RenderList()
    {
        _list.Children.Clear();
        var shown = MapSearch.Filter(_map.Items, _search.Text);

        // While searching, the count reads as "matches of total".
        _listCount.Text = string.IsNullOrWhiteSpace(_search.Text)
            ? $"{_map.Items.Count} รายการ"
            : $"{shown.Count} จาก {_map.Items.Count} รายการ";

        var groups = new (string Label, MapKind[] Kinds)[]
        {
            ("ถนนหลัก", [MapKind.MainRoad]),
            ("ถนนย่อย", [MapKind.LocalRoad]),
            ("แม่น้ำ · สะพาน", [MapKind.River, MapKind.Bridge]),
            ("สถานที่", [MapKind.Place, MapKind.Temple]),
            ("ที่ตั้งโครงการ", [MapKind.Project]),
        };
        foreach (var (label, kinds) in groups)
        {
            var rows = shown.Where(i => kinds.Contains(i.Kind)).ToList();
            // Without a search, every group shows, even one with zero rows, so the list's layout
            // stays fixed.
            if (!string.IsNullOrWhiteSpace(_search.Text) && rows.Count == 0) continue;

            var head = new DockPanel { Margin = new System.Windows.Thickness(4, 8, 4, 2) };
            var count = new TextBlock { Text = rows.Count.ToString(), FontSize = 11.5, Foreground = Theme.Arctic.Brush("Muted") };
            DockPanel.SetDock(count, Dock.Right);
            head.Children.Add(count);
            head.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = Theme.Arctic.Brush("Muted") });
            _list.Children.Add(head);

            foreach (var item in rows)
            {
                // A row becomes a textbox in place — the label is right there to rename, the way a
                // file manager does it, so the list window never needs a message box to do one rename.
                if (item.Id == _renaming) { _list.Children.Add(RenameRow(item)); continue; }

                var current = item.Id == _selected;
                var row = new Button
                {
                    Content = new TextBlock { Text = item.Name, TextTrimming = TextTrimming.CharacterEllipsis },
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new System.Windows.Thickness(10, 6, 10, 6), Margin = new System.Windows.Thickness(0, 1, 0, 1),
                    Template = BarKit.ListRow(), MinHeight = 0, MinWidth = 0, Height = double.NaN, Background = current ? Theme.Arctic.Brush("Accent") : System.Windows.Media.Brushes.Transparent,
                    Foreground = current ? System.Windows.Media.Brushes.White : Theme.Arctic.Brush("Text"),
                    BorderThickness = new System.Windows.Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5,
                };
                // The id is captured so each row's handlers refer to their own item.
                var id = item.Id;
                row.Click += (_, _) => SelectItem?.Invoke(id);

                var rename = new Button
                {
                    Content = Theme.Icons.Shape("M4 20h4L19 9l-4-4L4 16z M13.5 6.5l4 4", 14, current ? System.Windows.Media.Brushes.White : Theme.Arctic.Brush("Muted"), 1.6),
                    Template = BarKit.ListRow(), Background = System.Windows.Media.Brushes.Transparent, Padding = new System.Windows.Thickness(6), MinHeight = 0, MinWidth = 0, Cursor = Cursors.Hand,
                    ToolTip = "แก้ชื่อ",
                };
                AutomationProperties.SetName(rename, $"แก้ชื่อ {item.Name}");
                // Renaming re-renders only the list; the item is swapped for its rename row on
                // that pass.
                rename.Click += (_, _) => { _renaming = id; RenderList(); };

                var delete = new Button
                {
                    Content = Theme.Icons.Shape("M4 7h16 M9 7V4h6v3 M6 7l1 13h10l1-13 M10 11v6 M14 11v6", 14, current ? System.Windows.Media.Brushes.White : Theme.Arctic.Brush("Danger"), 1.6),
                    Template = BarKit.ListRow(), Background = System.Windows.Media.Brushes.Transparent, Padding = new System.Windows.Thickness(6), MinHeight = 0, MinWidth = 0, Cursor = Cursors.Hand,
                    ToolTip = "ลบออกจากแผนที่",
                };
                AutomationProperties.SetName(delete, $"ลบ {item.Name}");
                delete.Click += (_, _) => DeleteItem?.Invoke(id);

                // The name takes the remaining row width; the two icon buttons keep their own size.
                var rowPanel = new DockPanel { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
                DockPanel.SetDock(delete, Dock.Right);
                DockPanel.SetDock(rename, Dock.Right);
                rowPanel.Children.Add(delete);
                rowPanel.Children.Add(rename);
                // The row's own margin and highlight move to the enclosing Border, so the accent
                // covers the name and both icon buttons as one strip.
                row.Margin = new System.Windows.Thickness(0);
                row.Background = System.Windows.Media.Brushes.Transparent;
                rowPanel.Children.Add(row);
                _list.Children.Add(new Border { Background = current ? Theme.Arctic.Brush("Accent") : System.Windows.Media.Brushes.Transparent, CornerRadius = new System.Windows.CornerRadius(7), Child = rowPanel });
            }
        }
    }

    /// <summary>
    /// An in-place rename row: Enter or the check button saves, Escape cancels.
    /// </summary>
    private System.Windows.UIElement RenameRow(MapItem item)
    {
        var box = new TextBox { Text = item.Name, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Padding = new System.Windows.Thickness(6, 0, 6, 0) };
        AutomationProperties.SetName(box, $"ชื่อใหม่ของ {item.Name}");
        void End(bool keep)
        {
            // The rename state is cleared before re-rendering, so the row turns back into a button
            // whether or not the name is kept.
            _renaming = null;
            // Blank names and names equal to the current one after trimming raise no Rename.
            if (keep && !string.IsNullOrWhiteSpace(box.Text) && box.Text.Trim() != item.Name) Rename?.Invoke(item.Id, box.Text);
            RenderList();
        }
        // Both keys are marked handled so they stop at the box instead of reaching handlers
        // further up.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; End(true); } else if (e.Key == Key.Escape) { e.Handled = true; End(false); } };

        var save = GlassWindow.PrimaryButton("");
        save.Content = Theme.Icons.Shape("M5 12.5l4.5 4.5L19 7.5", 14, System.Windows.Media.Brushes.White, 1.6);
        save.MinWidth = 0; save.Width = 30; save.Height = 28; save.Padding = new System.Windows.Thickness(0); save.Margin = new System.Windows.Thickness(4, 0, 0, 0);
        // The save button must not act as the window's default button. Enter is handled by the box
        // alone.
        save.IsDefault = false;
        AutomationProperties.SetName(save, "บันทึกชื่อ");
        save.Click += (_, _) => End(true);

        // The save button docks right; the textbox fills the rest of the row.
        var panel = new DockPanel { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(save, Dock.Right);
        panel.Children.Add(save);
        panel.Children.Add(box);
        // Focus waits for Loaded because the box is not in the visual tree yet when this row is
        // built.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return panel;
    }

    /// <summary>The tool's tip text for a kind, used as the label of a selected item.</summary>
    private static string KindName(MapKind kind) => Tools.FirstOrDefault(t => t.Kind == kind).Tip ?? "สถานที่";
}
