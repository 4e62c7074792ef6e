/*
 * Edits the detail layout for one kind of work: a sheet sized by a title block, onto which each
 * content kind can be placed once as a block. The user moves and resizes blocks on the canvas and
 * edits them in the props row, then saves the layout to the folder library, optionally as the
 * default for that work. All edits replace the immutable `_layout` record through `with` and then
 * redraw. `Draw` rebuilds the canvas from `_layout` and recomputes the pixel-per-mm factor `_k`,
 * which `Drag` and `DropKind` then use. Sheet coordinates are millimetres with Y pointing up,
 * while canvas Y points down, so every conversion flips Y.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แก้ Layout แบบขยาย — ลากกล่องบนแผ่นให้พอดีกระดาษ → บันทึกลงคลังออฟฟิศ ใช้ได้ทุกโปรเจกต์
/// </summary>
public sealed class DetailLayoutWindow
{
    /// <summary>
    /// Block colour is picked by the kind's position in `DetailLayout.Kinds` modulo the array
    /// length, so with 7 entries the kind at index 8 uses entry 1. Draw adds alpha 0xD8 on top of
    /// these RGB values.
    /// </summary>
    static readonly System.Windows.Media.Color[] Colours =
    [
        System.Windows.Media.Color.FromRgb(0xDB, 0xE8, 0xFB),
        System.Windows.Media.Color.FromRgb(0xFD, 0xE0, 0xE0),
        System.Windows.Media.Color.FromRgb(0xFD, 0xE0, 0xE0),
        System.Windows.Media.Color.FromRgb(0xFD, 0xE0, 0xE0),
        System.Windows.Media.Color.FromRgb(0xDF, 0xF3, 0xE6),
        System.Windows.Media.Color.FromRgb(0xFD, 0xF1, 0xD3),
        System.Windows.Media.Color.FromRgb(0xEC, 0xE4, 0xFB),
    ];
    /// <summary>
    /// Shared accent for group titles, the selected block's border, the resize handles and the row
    /// of the layout currently open.
    /// </summary>
    static readonly System.Windows.Media.Brush Accent
        = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0xA6));

    /// <summary>
    /// Host window that supplies the chrome; its body and footer are filled in the constructor.
    /// </summary>
    readonly GlassWindow _glass;
    /// <summary>
    /// Title block keys offered in the sheet dropdown.
    /// </summary>
    readonly IReadOnlyList<string> _titleBlocks;
    /// <summary>
    /// Resolves a title block key to its size and lines; it returns null when the key cannot be
    /// read, and every caller handles that case.
    /// </summary>
    readonly Func<string, DlTitleBlock?> _shape;
    /// <summary>
    /// Library folder handed to every DetailLayout load, save, delete and default call.
    /// </summary>
    readonly string _folder;
    readonly Canvas _canvas = new() { ClipToBounds = true };   // แผ่น = ขอบเขต — อะไรล้นถูกตัดภาพ
    readonly Border _sheetHost = new()
    {
        Background = System.Windows.Media.Brushes.White,
        BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDE, 0xE8)),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
    };
    readonly ContentControl _left = new();
    readonly ContentControl _props = new();
    readonly TextBlock _info = new() { Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
    readonly TextBlock _status = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
    /// <summary>
    /// One TextBox shared by every name popup. A WPF element can have only one parent, so AskName
    /// detaches it from the previous popup's row before the next popup adds it again.
    /// </summary>
    readonly TextBox _name = Kit.Field("", 220);
    readonly ContentControl _tabs = new();
    /// <summary>
    /// Pairs of (template name, view type) from the host; DlViewTemplateRow filters them per block
    /// kind.
    /// </summary>
    readonly IReadOnlyList<(string Template, string ViewType)> _viewTemplates;

    /// <summary>
    /// Always replaced whole, never mutated. The `null!` holds only until the constructor assigns
    /// it.
    /// </summary>
    DlLayout _layout = null!;
    /// <summary>
    /// Null when `_shape` cannot read the current key; then Area() is null and Draw draws no
    /// title-block lines.
    /// </summary>
    DlTitleBlock? _tb;
    /// <summary>
    /// The selection is keyed by Kind rather than by block, which works because AddKind refuses a
    /// second block of the same kind.
    /// </summary>
    string? _picked;
    /// <summary>
    /// Only filters the sheet dropdown. Toggling it does not rotate or resize the sheet; it is
    /// re-derived from the sheet size whenever a layout is loaded.
    /// </summary>
    bool _landscape = true;
    /// <summary>
    /// Keeps the "custom" grid tab selected even after a typed value happens to equal a preset.
    /// </summary>
    bool _customGrid;
    /// <summary>
    /// Pixels per millimetre, set by Draw. It stays 1 until the canvas first has a real size, and
    /// Drag and DropKind divide by it.
    /// </summary>
    double _k = 1;

    public DetailLayoutWindow(IReadOnlyList<string> titleBlocks, Func<string, DlTitleBlock?> shape,
        string folder, DlWork start, nint owner,
        IReadOnlyList<(string Template, string ViewType)>? viewTemplates = null)
    {
        // When no list is passed, every kind that has view types shows the "no template in this
        // file" hint.
        _viewTemplates = viewTemplates ?? [];
        _titleBlocks = titleBlocks; _shape = shape; _folder = folder;
        _glass = new GlassWindow(
            "ตั้งค่า Layout แบบขยาย",
            "จัดช่องแบบขยายให้พอดีกระดาษ · เก็บในคลังออฟฟิศ ใช้ได้ทุกโปรเจกต์",
            "M3 8h18v12H3z M5 4h14v4 M9 13h6", 1360, 860, owner);
        // A minimum size keeps the 300 px left column and the sheet both usable.
        _glass.Window.MinWidth = 1100; _glass.Window.MinHeight = 640;

        // The same three steps as SwitchWork and Open, in the same order: layout, then its title
        // block shape, then orientation derived from the sheet (equal sides count as landscape).
        _layout = DefaultOrNew(start);
        _tb = _shape(_layout.TitleBlock);
        _landscape = _layout.SheetW >= _layout.SheetH;

        var leftScroll = new ScrollViewer { Content = _left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Width = 300,
            Padding = new Thickness(0, 0, 8, 0) };

        var tools = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var bulk = new StackPanel { Orientation = Orientation.Horizontal };
        var auto = GlassWindow.SecondaryButton("จัดอัตโนมัติ");
        auto.ToolTip = "จัดทุกกล่องของงานนี้ตามเทมเพลตมาตรฐาน";
        auto.Click += (_, _) => ApplyTemplate("standard");
        var clear = GlassWindow.SecondaryButton("ล้าง");
        clear.Margin = new Thickness(6, 0, 0, 0);
        // Clearing empties the blocks but keeps sheet, grid and name. BuildLeft runs so the kind
        // rows become draggable again.
        clear.Click += (_, _) => { _layout = _layout with { Blocks = [] }; _picked = null; Draw(); BuildLeft(); };
        bulk.Children.Add(auto);
        bulk.Children.Add(clear);
        // `_info` is docked right and added before `bulk`, so the buttons take the remaining
        // width.
        DockPanel.SetDock(_info, Dock.Right);
        tools.Children.Add(_info);
        tools.Children.Add(bulk);

        var rightSide = new DockPanel { Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(tools, Dock.Top);
        rightSide.Children.Add(tools);
        // `_props` is docked bottom before `_sheetHost` is added, so the sheet, as the last child,
        // fills the space left between toolbar and props.
        DockPanel.SetDock(_props, Dock.Bottom);
        rightSide.Children.Add(_props);
        _sheetHost.Child = _canvas;
        rightSide.Children.Add(_sheetHost);

        // `_k` and the sheet offsets depend on the canvas's actual size, so every resize redraws.
        // Before the first layout pass the size is 0 and Draw returns early.
        _canvas.SizeChanged += (_, _) => Draw();
        _canvas.AllowDrop = true;
        _canvas.Drop += DropKind;
        // Only a press whose source is the canvas itself deselects. Block presses are marked
        // handled in Drag, and lines are not hit-testable, so clicks on lines reach here as canvas
        // clicks.
        _canvas.MouseLeftButtonDown += (_, e) => { if (ReferenceEquals(e.OriginalSource, _canvas)) { _picked = null; Draw(); } };

        var split = new DockPanel();
        DockPanel.SetDock(leftScroll, Dock.Left);
        split.Children.Add(leftScroll);
        split.Children.Add(rightSide);

        var body = new DockPanel();
        DockPanel.SetDock(_tabs, Dock.Top);
        _tabs.Margin = new Thickness(0, 0, 0, 10);
        body.Children.Add(_tabs);
        body.Children.Add(split);
        _glass.Body = body;

        // Both footer buttons open the same name popup; `asDefault` only decides whether Save also
        // calls SetDefault.
        var save = GlassWindow.SecondaryButton("บันทึก");
        save.Click += (_, _) => AskName(save, asDefault: false);
        var useIt = GlassWindow.PrimaryButton("ใช้เป็นค่าตั้งต้น");
        useIt.Click += (_, _) => AskName(useIt, asDefault: true);
        // Kept so Build can relabel the button with the current work's name.
        UseButton = useIt;
        _name.Text = _layout.Name;
        AutomationProperties.SetName(_name, "ชื่อ Layout");
        _glass.SetFooter(_status, save, useIt);

        // Fills tabs, left panel, canvas and info once every field and handler above is in place.
        Build();
    }

    public System.Windows.Window Window => _glass.Window;
    public void Show() => _glass.Show();

    System.Windows.Controls.Button UseButton { get; }

    /// <summary>งานไหนไม่มีของตัวเอง → **โชว์แบบมาตรฐาน** ให้เห็นรูปเลย — เปิดมาแล้วว่าง คือคนคิดว่าระบบไม่มีให้</summary>
    DlLayout DefaultOrNew(DlWork work)
    {
        // A stored default for this work wins.
        var existing = DetailLayout.DefaultOf(_folder, work);
        if (existing is not null) return existing;

        // Otherwise the new layout uses the first key containing "A3", then the first key, then an
        // empty key; for ["A1 frame", "A3 frame"] it picks "A3 frame".
        var firstSheet = _titleBlocks.FirstOrDefault(t => t.Contains("A3", StringComparison.Ordinal))
            ?? _titleBlocks.FirstOrDefault() ?? "";
        // An unreadable or empty key gives a null shape; the sheet then falls back to 420 × 297
        // and the area to null.
        var tb = _shape(firstSheet);
        return DetailLayout.New(work, DetailLayout.WorkName(work) + " มาตรฐาน", firstSheet,
            tb?.W ?? 420, tb?.H ?? 297, 10, tb is null ? null : DetailLayout.Area(tb.W, tb.H, tb.Lines));
    }

    /// <summary>
    /// Replaces the layout outright with the new work's default or a fresh standard one; edits to
    /// the previous layout are not kept.
    /// </summary>
    void SwitchWork(DlWork work)
    {
        _layout = DefaultOrNew(work);
        _tb = _shape(_layout.TitleBlock);
        _landscape = _layout.SheetW >= _layout.SheetH;
        _name.Text = _layout.Name;
        _picked = null;
        Build();
    }

    void SetTitleBlock(string key)
    {
        // An unreadable key only reports status; layout and `_tb` stay as they were.
        var tb = _shape(key);
        if (tb is null) { SetStatus($"อ่าน Title Block {key} ไม่ได้", true); return; }

        // บล็อกที่เกินขนาดใหม่ → หดและเลื่อนให้อยู่ในกระดาษ
        var blocks = _layout.Blocks.Select(b => b with
        {
            X = Math.Min(b.X, Math.Max(0, tb.W - b.W)),
            Y = Math.Min(b.Y, Math.Max(0, tb.H - b.H)),
            W = Math.Min(b.W, tb.W), H = Math.Min(b.H, tb.H),
        }).ToList();

        // `_landscape` is not recomputed here, so the dropdown keeps its current filter.
        _tb = tb;
        _layout = _layout with { TitleBlock = key, SheetW = tb.W, SheetH = tb.H, Blocks = blocks };
        // The left panel is not rebuilt, so the dropdown keeps the key the user just picked.
        Draw(); DrawInfo();
    }

    /// <summary>
    /// Usable area derived from the current title block; it is null when no shape is loaded.
    /// </summary>
    DetailLayout.DlArea? Area() => _tb is null ? null : DetailLayout.Area(_tb.W, _tb.H, _tb.Lines);

    void ApplyTemplate(string key)
    {
        // Replaces every block with the template for the current work and sheet, run through
        // OnGrid with the current grid and area. Any blocks placed by hand are lost.
        _layout = _layout with
        {
            Blocks = DetailLayout.OnGrid(DetailLayout.Template(_layout.Work, key, _layout.SheetW, _layout.SheetH, Area()),
                _layout.Grid, _layout.SheetW, _layout.SheetH, Area()),
        };
        // The selection is dropped because the picked kind may not be in the template. BuildLeft
        // refreshes which kinds show as placed.
        _picked = null; Draw(); BuildLeft();
    }

    // ----- รูปหน้าตา -----

    void Build()
    {
        // One tab per DlWork value. The tab key is the enum name, parsed back with Enum.Parse when
        // the user switches.
        _tabs.Content = new KitSwitch(
            Enum.GetValues<DlWork>().Select(w => (w.ToString(),
                (UIElement)new TextBlock { Text = DetailLayout.WorkName(w), VerticalAlignment = VerticalAlignment.Center })).ToList(),
            _layout.Work.ToString(), k => SwitchWork(Enum.Parse<DlWork>(k)), tiles: false).Element;

        // The label names the work whose default the button would set.
        UseButton.Content = "ใช้เป็นค่าตั้งต้นของงาน" + DetailLayout.WorkName(_layout.Work);
        BuildLeft();
        Draw();
        DrawInfo();
    }

    /// <summary>
    /// Rebuilds the whole left column from `_layout` every call. It runs after any change that
    /// alters the placed kinds, the saved list, the orientation or the grid tab.
    /// </summary>
    void BuildLeft()
    {
        var stack = new StackPanel();

        // 1) กระดาษ + แนว
        {
            var g = new StackPanel();
            // Keeps only keys whose sheet orientation matches `_landscape`; unreadable keys (null
            // shape) are kept in both orientations.
            var sheets = _titleBlocks
                .Where(k => { var t = _shape(k); return t is null || (t.W >= t.H) == _landscape; })
                .ToList();
            // The current key is always listed first if the filter dropped it, so the dropdown can
            // still show the sheet in use.
            if (!sheets.Contains(_layout.TitleBlock)) sheets.Insert(0, _layout.TitleBlock);
            var box = Kit.Dropdown(sheets, _layout.TitleBlock, width: 270);
            AutomationProperties.SetName(box, "Title Block");
            box.SelectionChanged += (_, _) =>
            {
                // Skips the case where the selected key is already current, so an unchanged
                // selection never reruns SetTitleBlock.
                if (box.SelectedItem is string k && k != _layout.TitleBlock) SetTitleBlock(k);
            };
            g.Children.Add(box);

            var orient = new KitSwitch(
                [("land", (UIElement)new TextBlock { Text = "แนวนอน", VerticalAlignment = VerticalAlignment.Center }),
                 ("port", (UIElement)new TextBlock { Text = "แนวตั้ง", VerticalAlignment = VerticalAlignment.Center })],
                _landscape ? "land" : "port", k => { _landscape = k == "land"; BuildLeft(); }, tiles: false).Element;
            orient.Margin = new Thickness(0, 6, 0, 0);
            g.Children.Add(orient);
            stack.Children.Add(Group("1 กระดาษ · Title Block", g));
        }

        // 2) กริด
        {
            var g = new StackPanel { Orientation = Orientation.Horizontal };
            // True when the custom tab was chosen or the grid matches no preset, for example a
            // saved layout whose grid is not in GridSteps.
            var fixedStep = _customGrid || !DetailLayout.GridSteps.Contains(_layout.Grid);
            var grid = new KitSwitch(
                DetailLayout.GridSteps.Select(s => (DetailLayout.GridText(s), (UIElement)new TextBlock { Text = DetailLayout.GridText(s), VerticalAlignment = VerticalAlignment.Center }))
                    .Concat([("set", (UIElement)new TextBlock { Text = "กำหนดเอง", VerticalAlignment = VerticalAlignment.Center })]).ToList(),
                fixedStep ? "set" : DetailLayout.GridText(_layout.Grid),
                k =>
                {
                    _customGrid = k == "set";
                    // Preset keys are the GridText strings themselves and are parsed back with the
                    // invariant culture. Choosing "set" leaves the grid unchanged until a value is
                    // typed.
                    if (k != "set") { _layout = _layout with { Grid = double.Parse(k, System.Globalization.CultureInfo.InvariantCulture) }; Draw(); }
                    BuildLeft();
                }, tiles: false).Element;
            g.Children.Add(grid);
            // Enabled only in custom mode. A value is committed on focus loss; zero, negative or
            // unparsable text is ignored and left in the box.
            var custom = Kit.Field(DetailLayout.GridText(_layout.Grid), 52);
            custom.Margin = new Thickness(6, 0, 4, 0);
            custom.IsEnabled = fixedStep;
            AutomationProperties.SetName(custom, "กริด มม.");
            custom.LostFocus += (_, _) =>
            {
                if (double.TryParse(custom.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0)
                { _layout = _layout with { Grid = v }; Draw(); }
            };
            g.Children.Add(custom);
            g.Children.Add(new TextBlock { Text = "มม.", VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(Group("2 กริด", g));
        }

        // 3) เทมเพลต + ของที่บันทึกไว้
        {
            var g = new StackPanel();

            g.Children.Add(SubHead("ชุดมาตรฐาน"));
            // การ์ด **เป็นรูป** — ชื่ออย่างเดียวดูไม่ออกว่าคืออะไร
            var tiles = new WrapPanel();
            // Each tile is a thumbnail of the template as it would sit on a 420 × 297 sheet.
            // Clicking it applies the template to the real sheet.
            foreach (var (Template, Name) in DetailLayout.Templates)
            {
                var tile = new Border
                {
                    Width = 64, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(4),
                    CornerRadius = new CornerRadius(4), Cursor = Cursors.Hand,
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDE, 0xE8)),
                    BorderThickness = new Thickness(1),
                    ToolTip = "จัดกล่องแบบ" + Name,
                };
                var inside = new StackPanel();
                inside.Children.Add(TemplatePicture(Template));
                inside.Children.Add(new TextBlock { Text = Name, FontSize = 10.5, TextAlignment = TextAlignment.Center,
                                                    TextWrapping = TextWrapping.Wrap });
                tile.Child = inside;
                var key = Template;
                tile.MouseLeftButtonUp += (_, _) => ApplyTemplate(key);
                tiles.Children.Add(tile);
            }
            g.Children.Add(tiles);

            g.Children.Add(SubHead("ของผู้ใช้"));
            // Reads the library from disk on every rebuild and shows only the layouts of the
            // current work.
            var mine = DetailLayout.Load(_folder).Where(l => l.Work == _layout.Work).ToList();
            // The default is stored as a name, so the star marks every saved layout of this work
            // that has that name.
            var def = DetailLayout.Defaults(_folder).TryGetValue(_layout.Work, out var d) ? d : null;
            if (mine.Count == 0)
                g.Children.Add(new TextBlock { Text = "ยังไม่มี — ตั้งชื่อแล้วกดบันทึก", Foreground = Kit.Brush("Mute"), FontSize = 11.5 });
            foreach (var saved in mine)
                g.Children.Add(SavedRow(saved, isDefault: saved.Name == def));

            stack.Children.Add(Group("3 เทมเพลต", g));
        }

        // 4) กล่อง
        {
            var g = new StackPanel();
            // Placement is checked per kind via `_layout.Of`. Placed rows are faded and get no
            // handlers; unplaced rows are both a drag source and a click-to-add button.
            var kinds = DetailLayout.Kinds(_layout.Work);
            for (int i = 0; i < kinds.Count; i++)
            {
                var kind = kinds[i];
                var placed = _layout.Of(kind.Key) is not null;
                var row = new Border
                {
                    Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(6, 4, 6, 4),
                    CornerRadius = new CornerRadius(4), Cursor = placed ? Cursors.Arrow : Cursors.SizeAll,
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDE, 0xE8)),
                    BorderThickness = new Thickness(1), Opacity = placed ? 0.55 : 1,
                    ToolTip = placed ? "อยู่บนแผ่นแล้ว" : "ลากลงแผ่น หรือคลิกเพื่อวางตามเทมเพลต",
                };
                var inside = new DockPanel();
                var dot = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Colours[i % Colours.Length]), Margin = new Thickness(0, 0, 6, 0) };
                DockPanel.SetDock(dot, Dock.Left);
                inside.Children.Add(dot);
                var mark = new TextBlock { Text = placed ? "✓" : "+", Foreground = Kit.Brush("Mute") };
                DockPanel.SetDock(mark, Dock.Right);
                inside.Children.Add(mark);
                inside.Children.Add(new TextBlock { Text = kind.Name, TextTrimming = TextTrimming.CharacterEllipsis });
                row.Child = inside;

                if (!placed)
                {
                    var key = kind.Key;
                    row.MouseMove += (_, e) =>
                    {
                        // A drag starts on any move with the left button down. The payload is the
                        // kind key as a string, which DropKind reads back.
                        if (e.LeftButton == MouseButtonState.Pressed)
                            DragDrop.DoDragDrop(row, key, System.Windows.DragDropEffects.Copy);
                    };
                    // A plain click adds the kind at its template position rather than at the
                    // pointer.
                    row.MouseLeftButtonUp += (_, _) => AddKind(key, null);
                }
                g.Children.Add(row);
            }
            stack.Children.Add(Group("4 กล่องเนื้อหา (ลากลงแผ่น)", g));
        }

        _left.Content = stack;
    }

    /// <summary>
    /// Titled, bordered card used for each of the four numbered sections.
    /// </summary>
    static FrameworkElement Group(string title, UIElement content)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium, Foreground = Accent, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(content);
        var border = new Border { Child = panel, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(4) };
        border.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDE, 0xE8));
        border.BorderThickness = new Thickness(1);
        return border;
    }

    /// <summary>เทมเพลตเป็น<b>รูป</b> — ชื่ออย่างเดียวดูไม่ออกว่ามันคืออะไร
    ///  ใช้ Picture ตัวเดียวกับรูปย่อของที่บันทึกไว้</summary>
    FrameworkElement TemplatePicture(string key)
    {
        // Thumbnails always use a 420 × 297 sheet with no area, so they show a template's shape
        // regardless of the sheet in use.
        var blocks = DetailLayout.Template(_layout.Work, key, 420, 297, null);
        return Picture(blocks, 420, 297, 54, 36);
    }

    /// <summary>
    /// Scales millimetres to pixels separately on each axis and flips Y through each block's Top.
    /// For block X 210, W 105 on a 420 sheet drawn 54 px wide, the rectangle sits at 27 px and is
    /// 105/420 × 54 − 1 = 12.5 px wide; the −1 leaves a gap between neighbours, with 1 px as the
    /// minimum.
    /// </summary>
    FrameworkElement Picture(IReadOnlyList<DlBlock> blocks, double w, double h, double pw, double ph)
    {
        var c = new Canvas { Width = pw, Height = ph, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xF7, 0xFB)),
                             Margin = new Thickness(0, 0, 0, 3) };
        var kindList = DetailLayout.Kinds(_layout.Work).Select(k => k.Key).ToList();
        foreach (var b in blocks)
        {
            var rect = new Rectangle { Width = Math.Max(1, b.W / w * pw - 1), Height = Math.Max(1, b.H / h * ph - 1),
                Fill = new SolidColorBrush(Colours[Math.Max(0, kindList.IndexOf(b.Kind)) % Colours.Length]) };
            Canvas.SetLeft(rect, b.X / w * pw);
            Canvas.SetTop(rect, (h - b.Top) / h * ph);       // มุมบน — แกน Revit ขึ้น
            c.Children.Add(rect);
        }
        if (blocks.Count == 0)   // การ์ด "ล้างทั้งหมด" — กรอบประ = ว่าง
            c.Children.Add(new Rectangle { Width = pw, Height = ph, Stroke = System.Windows.Media.Brushes.LightGray,
                StrokeDashArray = [3, 2] });
        return c;
    }

    static TextBlock SubHead(string text)
        => new() { Text = text, FontSize = 11.5, Foreground = Kit.Brush("Mute"), Margin = new Thickness(0, 2, 0, 4) };

    /// <summary>ของที่บันทึกไว้ในคลัง — **รูป** + ชื่อ (ไม่มีรูป ดูไม่ออกว่าอันไหนคืออะไร) + กากบาทลบชุดที่ทำ/ชื่อผิด</summary>
    FrameworkElement SavedRow(DlLayout saved, bool isDefault)
    {
        // The open layout is recognised by name only.
        var current = saved.Name == _layout.Name;
        var row = new Border
        {
            // กดได้ "ทั้งแถว" — รูป+ชื่อ
            Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(4), CornerRadius = new CornerRadius(4),
            Cursor = Cursors.Hand, ToolTip = "เปิด " + saved.Name + " · " + saved.TitleBlock,
        };
        row.BorderBrush = current ? Accent : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDE, 0xE8));
        row.BorderThickness = new Thickness(current ? 2 : 1);
        var inside = new DockPanel();
        // Thumbnail height keeps the sheet's aspect: 420 × 297 gives round(48 × 297 / 420) = 34
        // px. Max(1, …) guards against a zero width.
        var thumb = Picture(saved.Blocks, saved.SheetW, saved.SheetH, 48, Math.Round(48 * saved.SheetH / Math.Max(1, saved.SheetW)));
        thumb.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(thumb, Dock.Left);
        inside.Children.Add(thumb);

        var remove = Kit.Delete("ลบ " + saved.Name + " ออกจากคลัง");
        remove.VerticalAlignment = VerticalAlignment.Center;
        remove.Click += (_, e) =>
        {
            // Besides marking the click handled, the row's handler checks IsInside so a press on
            // this button never opens the layout.
            e.Handled = true;
            // Deleting the layout that is open leaves it loaded in the editor; only the library
            // file is removed.
            try { DetailLayout.Delete(_folder, saved); SetStatus($"ลบ {saved.Name} แล้ว", false); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            { SetStatus($"ลบไม่ได้: {ex.Message}", true); }
            // Runs after success and failure alike, so the list always reflects the folder.
            BuildLeft();
        };
        DockPanel.SetDock(remove, Dock.Right);
        inside.Children.Add(remove);
        inside.Children.Add(new TextBlock { Text = (isDefault ? "★ " : "") + saved.Name, VerticalAlignment = VerticalAlignment.Center,
                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                            FontWeight = current ? FontWeights.Medium : FontWeights.Normal });
        row.Child = inside;
        // ยกเว้นมือจับลบ — กดโดน → เปิดของนี้
        row.MouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is not DependencyObject o || !IsInside(o, remove)) Open(saved);
        };
        return row;
    }

    /// <summary>
    /// Walks up from the hit element until it reaches `parent` or the root. It uses the visual
    /// parent for Visual and Visual3D elements and the logical parent otherwise, for example a text
    /// Run inside a TextBlock.
    /// </summary>
    static bool IsInside(DependencyObject o, DependencyObject parent)
    {
        for (DependencyObject? cur = o; cur is not null;
            cur = cur is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
            if (ReferenceEquals(cur, parent)) return true;
        return false;
    }

    void Open(DlLayout chosen)
    {
        // Loads the saved layout as it is; the edits it replaces are not kept.
        _layout = chosen;
        _tb = _shape(chosen.TitleBlock);
        _landscape = chosen.SheetW >= chosen.SheetH;
        _name.Text = chosen.Name;
        _picked = null;
        Build();
    }

    /// <summary>
    /// One-line summary of the sheet key, its size rounded to whole millimetres, and the grid.
    /// </summary>
    void DrawInfo()
        => _info.Text = $"{_layout.TitleBlock} · {_layout.SheetW:0} × {_layout.SheetH:0} มม. · กริด {DetailLayout.GridText(_layout.Grid)} มม.";

    // ----- แบบ -----

    public event Action<DlLayout, bool>? Saved;

    /// <summary>
    /// Rebuilds the sheet canvas from `_layout`. Every call first passes the blocks through OnGrid
    /// (without the area) and stores the result, so a redraw can itself change block positions.
    /// </summary>
    void Draw()
    {
        _canvas.Children.Clear();
        _layout = _layout with { Blocks = DetailLayout.OnGrid(_layout.Blocks, _layout.Grid, _layout.SheetW, _layout.SheetH) };
        var H = _layout.SheetH;
        var W = _layout.SheetW;
        var cw = _canvas.ActualWidth;
        var ch = _canvas.ActualHeight;
        // The block update above still applies when the canvas is too small or the sheet size is
        // invalid; only the drawing is skipped.
        if (cw < 10 || ch < 10 || W <= 0 || H <= 0) return;
        // Fits the sheet with a 12 px margin on each side. A 1000 × 700 canvas and a 420 × 297
        // sheet give min(976/420, 676/297) ≈ 2.276, which centres the sheet at about ox 22 and oy
        // 12.
        _k = Math.Min((cw - 24) / W, (ch - 24) / H);
        double ox = (cw - W * _k) / 2, oy = (ch - H * _k) / 2;

        // Converts sheet mm to canvas px with Y flipped: y = H lands on the sheet's top edge oy,
        // and y = 0 lands at oy + H × _k.
        Point P(double x, double y) => new(ox + x * _k, oy + (H - y) * _k);

        var gridBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xF2, 0xF6));
        // Grid lines are drawn only when they fall at least 4 px apart: 10 mm at 2.276 gives 22.8
        // px and is drawn, 1 mm gives 2.3 px and is skipped. The 1e-6 slack keeps the last line at
        // W or H despite float accumulation.
        if (_layout.Grid * _k >= 4)
        {
            for (double x = 0; x <= W + 1e-6; x += _layout.Grid) Line(P(x, 0), P(x, H), gridBrush, 1);
            for (double y = 0; y <= H + 1e-6; y += _layout.Grid) Line(P(0, y), P(W, y), gridBrush, 1);
        }
        var border = new Rectangle { Width = W * _k, Height = H * _k,
            Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8C, 0x99, 0xA8)), StrokeThickness = 1 };
        Canvas.SetLeft(border, ox); Canvas.SetTop(border, oy);
        _canvas.Children.Add(border);

        var line = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x17, 0x23, 0x34));
        foreach (var (x1, y1, x2, y2) in _tb?.Lines ?? [])
            Line(P(x1, y1), P(x2, y2), line, 1);            // แกน Revit ชี้ขึ้น → กลับแกนใน canvas

        var kinds = DetailLayout.Kinds(_layout.Work);
        // Ordering by a bool puts false first, so the picked block is drawn last and sits on top;
        // the stable sort keeps the others in their list order.
        foreach (var b in _layout.Blocks.OrderBy(x => x.Kind == _picked))
        {
            // An unknown kind gives −1, which falls back to colour 0 and shows as "00" in the
            // label.
            int idx = kinds.ToList().FindIndex(k => k.Key == b.Kind);
            var kind = DetailLayout.KindOf(_layout.Work, b.Kind);
            bool on = b.Kind == _picked;
            // The second label line shows the first and last scale step when there are several,
            // e.g. steps [25, 40, 100] on a 120 × 80 block give "1:25 → 1:100 · 120 × 80 มม.";
            // with no steps only the size is shown.
            var steps = DetailLayout.StepsOf(_layout.Work, b);
            var rect = new Border
            {
                Width = Math.Max(4, b.W * _k), Height = Math.Max(4, b.H * _k),
                CornerRadius = new CornerRadius(3), Cursor = Cursors.SizeAll,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xD8, Colours[Math.Max(0, idx) % Colours.Length].R,
                    Colours[Math.Max(0, idx) % Colours.Length].G, Colours[Math.Max(0, idx) % Colours.Length].B)),
                BorderBrush = Accent,
                BorderThickness = new Thickness(on ? 2 : 1),
                Padding = new Thickness(6, 4, 6, 4),
            };
            var inside = new StackPanel();
            inside.Children.Add(new TextBlock { Text = $"{idx + 1:00} {kind.Name}", FontWeight = FontWeights.Medium, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            inside.Children.Add(new TextBlock
            {
                Text = $"{(steps.Count > 0 ? $"1:{steps[0]}{(steps.Count > 1 ? $" → 1:{steps[^1]}" : "")} · " : "")}{b.W:0} × {b.H:0} มม.",
                FontSize = 11, Foreground = Kit.Brush("Mute"),
            });
            rect.Child = inside;
            // Unselected blocks get a translucent version of the accent colour.
            if (!on) rect.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0x1B, 0x5E, 0xA6));

            // The canvas position comes from X and Top, the upper edge in sheet coordinates,
            // because Canvas.SetTop measures downward.
            var c = P(b.X, b.Top);
            Canvas.SetLeft(rect, c.X); Canvas.SetTop(rect, c.Y);
            _canvas.Children.Add(rect);
            // The block body moves the whole block. Each redraw attaches fresh handlers that
            // capture this block value.
            Drag(rect, b, Corner.None);

            // มือจับยืดเมื่อเลือก — มุมซ้ายบนกับขวาล่าง
            if (on)
                foreach (var (hx, hy, corner) in new[] { (c.X, c.Y, Corner.TopLeft),
                                                         (c.X + b.W * _k, c.Y + b.H * _k, Corner.BottomRight) })
                {
                    // Resize dots are 10 px squares centred on the corner through the −5 offsets.
                    var dot = new Border { Width = 10, Height = 10, Background = Accent, CornerRadius = new CornerRadius(2),
                                           Cursor = Cursors.SizeNWSE, ToolTip = "ลากเพื่อยืด" };
                    Canvas.SetLeft(dot, hx - 5); Canvas.SetTop(dot, hy - 5);
                    _canvas.Children.Add(dot);
                    Drag(dot, b, corner);
                }
        }
        // Runs last so the props fields show the values after OnGrid.
        DrawProps();
    }

    /// <summary>
    /// Lines ignore hit testing so presses pass through to blocks or to the canvas deselect
    /// handler.
    /// </summary>
    void Line(Point a, Point b, System.Windows.Media.Brush brush, double t)
    {
        var l = new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = brush, StrokeThickness = t,
                           IsHitTestVisible = false };
        _canvas.Children.Add(l);
    }

    /// <summary>
    /// Which part of a block a drag handle controls: the body (None) or one of the two resize
    /// corners.
    /// </summary>
    enum Corner { None, TopLeft, BottomRight }

    /// <summary>ลากทั้งกล่อง หรือลากมุม (= ยืด ติดกริดตลอด)</summary>
    void Drag(FrameworkElement handle, DlBlock block, Corner corner)
    {
        // Per-handle drag state. `from` is null whenever no drag is in progress.
        Point? from = null;
        double left0 = 0, top0 = 0;
        bool resize = corner != Corner.None;
        handle.MouseLeftButtonDown += (_, e) =>
        {
            // A press selects the block, remembers the pointer and the handle's canvas position,
            // and captures the mouse. It is marked handled so the canvas deselect handler does not
            // fire.
            _picked = block.Kind; from = e.GetPosition(_canvas); left0 = Canvas.GetLeft(handle); top0 = Canvas.GetTop(handle); handle.CaptureMouse(); e.Handled = true;
            // Moves show the props row at once; resizes get it on their first move.
            if (!resize) DrawProps();
        };
        handle.MouseMove += (_, e) =>
        {
            if (from is null || e.LeftButton != MouseButtonState.Pressed) return;
            var now = e.GetPosition(_canvas);
            // The total pointer offset from the press is turned into millimetres, with Y negated
            // for the flipped axis: 23 px right and 46 px up at _k 2.3 give dx 10 and dy 20.
            double dx = (now.X - from.Value.X) / _k, dy = -(now.Y - from.Value.Y) / _k;
            var gr = _layout.Grid;
            DlBlock next;
            // Each step starts from the captured start block plus the total offset, so rounding
            // does not accumulate across moves.
            if (corner == Corner.BottomRight)
            {                                                 // ซ้ายบนยึด · ไม่แคบ/เตี้ยกว่ากริดอันเดียว
                // The top-left corner stays fixed. The right edge cannot come closer than one grid
                // step to X, so with X 20 and grid 10 a far-left drag stops at W 10; the bottom
                // likewise stays at least one step below Top.
                var w = Math.Max(DetailLayout.Snap(block.Right + dx, gr), block.X + gr);
                var bottom = Math.Min(DetailLayout.Snap(block.Y + dy, gr), block.Top - gr);
                next = block with { Y = bottom, W = w - block.X, H = block.Top - bottom };
            }
            else if (corner == Corner.TopLeft)
            {                                                 // ขวาล่างยึด
                // The bottom-right corner stays fixed. X stays at least one grid step left of
                // Right and Top at least one step above Y, and Y itself is unchanged.
                var x = Math.Min(DetailLayout.Snap(block.X + dx, gr), block.Right - gr);
                var h = Math.Max(DetailLayout.Snap(block.Top + dy, gr), block.Y + gr);
                next = block with { X = x, W = block.Right - x, H = h - block.Y };
            }
            else next = block with { X = DetailLayout.Snap(block.X + dx, gr), Y = DetailLayout.Snap(block.Y + dy, gr) };
            // Writes the block into `_layout` on every move; only the dragged handle is
            // repositioned until release.
            Put(next);
            // Only this handle is moved while dragging, so it keeps the mouse capture; the canvas
            // is rebuilt once the button is released.
            Canvas.SetLeft(handle, left0 + (corner == Corner.BottomRight ? next.Right - block.Right : next.X - block.X) * _k);
            Canvas.SetTop(handle, top0 + (corner == Corner.BottomRight ? block.Y - next.Y : block.Top - next.Top) * _k);
            // Rebuilds the props row so its numbers follow the drag live.
            DrawProps();
        };
        // Release ends the drag and redraws, which reapplies OnGrid and recreates every handle for
        // the new geometry. A simple click also redraws, which is what shows the new selection.
        handle.MouseLeftButtonUp += (_, _) => { from = null; handle.ReleaseMouseCapture(); Draw(); };
    }

    /// <summary>
    /// Swaps in the block with the same Kind. If that kind is not on the sheet, the list is
    /// unchanged.
    /// </summary>
    void Put(DlBlock block)
        => _layout = _layout with { Blocks = _layout.Blocks.Select(b => b.Kind == block.Kind ? block : b).ToList() };

    void DropKind(object sender, DragEventArgs e)
    {
        // Only string payloads are accepted, which is what the kind rows send.
        if (e.Data.GetData(typeof(string)) is not string key) return;
        var p = e.GetPosition(_canvas);
        double cw = _canvas.ActualWidth, ch = _canvas.ActualHeight;
        // Uses the same centring formula as Draw with the current `_k`, so the result matches what
        // is on screen.
        double ox = (cw - _layout.SheetW * _k) / 2, oy = (ch - _layout.SheetH * _k) / 2;
        // วางใต้เมาส์ — สเกล/กว้าง/สูง คนตั้งทีหลัง
        AddKind(key, new Point((p.X - ox) / _k, _layout.SheetH - (p.Y - oy) / _k));
    }

    /// <summary>วางกล่องบนแผ่น — ไม่ระบุที่ = ตามเทมเพลต</summary>
    void AddKind(string key, Point? at)
    {
        if (_layout.Of(key) is not null) return;
        // The block's size comes from the grid-fitted standard template for this kind. A kind
        // missing from that template gets 100 × 60 at 15, 15.
        var template = DetailLayout.OnGrid(DetailLayout.Template(_layout.Work, "standard", _layout.SheetW, _layout.SheetH, Area()), _layout.Grid,
            _layout.SheetW, _layout.SheetH, Area()).FirstOrDefault(b => b.Kind == key)
            ?? new DlBlock(key, 15, 15, 100, 60, 0);
        // At a drop point the block's top-left goes under the pointer, so Y is the point minus the
        // height. Both axes are clamped to keep the block on the sheet: on a 420 mm sheet, a 100
        // mm block dropped at X 400 ends at X 320.
        var block = at is { } p
            ? template with { X = Math.Clamp(DetailLayout.Snap(p.X, _layout.Grid), 0, Math.Max(0, _layout.SheetW - template.W)),
                              Y = Math.Clamp(DetailLayout.Snap(p.Y - template.H, _layout.Grid), 0, Math.Max(0, _layout.SheetH - template.H)) }
            : template;
        _layout = _layout with { Blocks = _layout.Blocks.Concat([block]).ToList() };
        _picked = key;
        // BuildLeft marks the kind's row as placed.
        Draw(); BuildLeft();
    }

    /// <summary>
    /// Rebuilds the selected block's edit row on every call, including during drags.
    /// </summary>
    void DrawProps()
    {
        // Shows the hint instead when nothing is selected or the picked kind is no longer on the
        // sheet.
        if (_picked is null || _layout.Of(_picked) is not { } b)
        { _props.Content = new TextBlock { Text = "คลิกกล่องเพื่อแก้ตำแหน่ง ขนาด สเกล · ลากกล่องย้าย · ลากมุมซ้ายบน/ขวาล่างยืด (ติดกริด · เลยขอบกระดาษได้)",
                                            Foreground = Kit.Brush("Mute"), Margin = new Thickness(0, 8, 0, 0) }; return; }

        var kind = DetailLayout.KindOf(_layout.Work, b.Kind);
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(new TextBlock { Text = kind.Name, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });

        // Each field commits on focus loss. It re-reads the block by kind first, because the
        // captured `b` can be stale after a drag, and unparsable text is simply ignored.
        void Num(string label, double value, Func<DlBlock, double, DlBlock> set)
        {
            row.Children.Add(new TextBlock { Text = label, Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            // Shows at most one decimal, e.g. 12.25 shows as "12.3".
            var f = Kit.Field(value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), 58);
            f.Margin = new Thickness(0, 0, 10, 0);
            AutomationProperties.SetName(f, kind.Name + " " + label);
            f.LostFocus += (_, _) =>
            {
                if (double.TryParse(f.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
                    && _layout.Of(b.Kind) is { } cur) { Put(set(cur, v)); Draw(); }
            };
            row.Children.Add(f);
        }
        Num("X", b.X, (x, v) => x with { X = v });
        Num("Y", b.Y, (x, v) => x with { Y = v });
        // Width and height have a 5 mm floor; X and Y are taken as typed.
        Num("กว้าง", b.W, (x, v) => x with { W = Math.Max(5, v) });
        Num("สูง", b.H, (x, v) => x with { H = Math.Max(5, v) });
        row.Children.Add(new TextBlock { Text = "มม.", Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });

        // The scale steps field appears only for kinds whose KindOf entry has a positive Scale.
        if (kind.Scale > 0)
        {
            row.Children.Add(new TextBlock { Text = "ขั้นสเกล 1:", Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            var steps = Kit.Field(DetailLayout.StepsText(DetailLayout.StepsOf(_layout.Work, b)), 150);
            steps.ToolTip = "เริ่มที่สเกลแรก ถ้าวางแล้วล้นกล่องเลื่อนไปสเกลถัดไป — เช่น 25, 40, 50, 75, 100";
            steps.Margin = new Thickness(0, 0, 12, 0);
            AutomationProperties.SetName(steps, kind.Name + " ขั้นสเกล");
            steps.LostFocus += (_, _) =>
            {
                var parsed = DetailLayout.ParseSteps(steps.Text);
                // An empty parse result is ignored. Otherwise the first step also becomes the
                // block's Scale.
                if (parsed.Count > 0 && _layout.Of(b.Kind) is { } cur) { Put(cur with { Steps = parsed, Scale = parsed[0] }); Draw(); }
            };
            row.Children.Add(steps);
        }

        var remove = Kit.Delete("เอากล่องนี้ออกจากแผ่น");
        // Removing the block clears the selection and rebuilds the left panel so the kind can be
        // added again.
        remove.Click += (_, _) => { _layout = _layout with { Blocks = _layout.Blocks.Where(x => x.Kind != b.Kind).ToList() }; _picked = null; Draw(); BuildLeft(); };
        row.Children.Add(remove);

        // View Template — แถวแยกใต้แถวค่าตัวเลข
        var vtRow = DlViewTemplateRow(b, kind);
        // The view template row appears below the numbers only for kinds that have view types.
        _props.Content = vtRow is null ? row : new StackPanel { Children = { row, vtRow } };
    }

    /// <summary>View Template ของวิวที่กล่องนี้ *ไปวาง* — กรองตาม<b>ชนิดวิว</b>จาก `DetailLayout.ViewTypesOf`</summary>
    FrameworkElement? DlViewTemplateRow(DlBlock b, DlKind kind)
    {
        // Kinds with no view types get no row at all.
        var types = DetailLayout.ViewTypesOf(b.Kind);
        if (types.Count == 0) return null;   // ชนิดนี้ไม่มีวิว ไม่ต้องเปลืองแถว

        // Distinct template names in this file whose view type matches the kind, sorted by the
        // current culture.
        var inFile = _viewTemplates.Where(t => types.Contains(t.ViewType)).Select(t => t.Template)
            .Distinct().OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        var pinned = b.ViewTemplate;
        // A pinned name not found in this file is listed as an extra entry with a suffix, so the
        // stored choice stays visible.
        var missing = pinned is not null && !inFile.Contains(pinned) ? pinned + " (ไม่มีในไฟล์นี้)" : null;

        var items = new List<string> { "(ไม่ใช้ View Template)" };
        if (missing is not null) items.Add(missing);
        items.AddRange(inFile);

        var box = new ComboBox { ItemsSource = items, Width = 320, Height = 30,
                                 VerticalContentAlignment = VerticalAlignment.Center };
        // The initial selection is set before SelectionChanged is hooked, so opening the row never
        // writes to the block.
        box.SelectedItem = pinned is null ? "(ไม่ใช้ View Template)" : (missing ?? pinned);
        AutomationProperties.SetName(box, kind.Name + " View Template");
        box.ToolTip = inFile.Count == 0
            ? "ไฟล์นี้ยังไม่มี View Template ของวิวชนิดนี้"
            : "วิวของกล่องนี้ใช้ View Template นี้ตอนวาดแบบขยาย (เก็บเป็นชื่อ — ไฟล์ที่ไม่มีชื่อนี้จะข้ามไป)";
        box.SelectionChanged += (_, _) =>
        {
            // Picking the missing entry changes nothing, so the stored name survives in files that
            // lack it.
            if (box.SelectedItem is not string name || name == missing) return;
            if (_layout.Of(b.Kind) is not { } cur) return;
            // The "no view template" entry stores null. Nothing on the canvas shows this, so there
            // is no redraw.
            Put(cur with { ViewTemplate = name == "(ไม่ใช้ View Template)" ? null : name });
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(new TextBlock { Text = "View Template", Foreground = Kit.Brush("Mute"),
                                         VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        row.Children.Add(box);
        if (inFile.Count == 0)
            row.Children.Add(new TextBlock { Text = "ไฟล์นี้ยังไม่มี template ของวิวชนิดนี้", Foreground = Kit.Brush("Mute"),
                                             FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                                             Margin = new Thickness(8, 0, 0, 0) });
        return row;
    }

    /// <summary>
    /// Opens a popup above the clicked button holding the shared name field and an OK button,
    /// prefilled with the current name.
    /// </summary>
    void AskName(System.Windows.Controls.Button anchor, bool asDefault)
    {
        _name.Text = _layout.Name;
        var ok = GlassWindow.PrimaryButton(asDefault ? "บันทึก · ★ ค่าตั้งต้น" : "บันทึก");
        ok.Margin = new Thickness(8, 0, 0, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_name);
        row.Children.Add(ok);

        var container = new StackPanel();
        container.Children.Add(new TextBlock { Text = "ชื่อ Layout", Foreground = Kit.Brush("Mute"), FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });
        container.Children.Add(row);

        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            StaysOpen = false,
            AllowsTransparency = true,
            VerticalOffset = -6,
            Child = new Border
            {
                Child = container, Padding = new Thickness(12),
                Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(4),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDE, 0xE8)), BorderThickness = new Thickness(1),
            },
        };

        void Confirm()
        {
            // An empty trimmed name only reports status and leaves the popup open.
            var name = _name.Text.Trim();
            if (name.Length == 0) { SetStatus("ตั้งชื่อ Layout ก่อนบันทึก", problem: true); return; }
            popup.IsOpen = false;
            // ปล่อย _name ออกจาก row — ครั้งหน้าจะได้ใส่ใน popup ใหม่ได้
            row.Children.Clear();
            _layout = _layout with { Name = name };
            Save(asDefault);
        }
        // Enter confirms and Escape closes; both are marked handled so the key goes no further.
        void OnKey(object _, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { e.Handled = true; Confirm(); }
            else if (e.Key == Key.Escape) { e.Handled = true; popup.IsOpen = false; }
        }
        ok.Click += (_, _) => Confirm();
        _name.KeyDown += OnKey;
        // Closing by any route (confirm, Escape or a click outside, since StaysOpen is false)
        // unhooks the key handler and frees `_name`, so handlers do not pile up across popups.
        popup.Closed += (_, _) => { _name.KeyDown -= OnKey; row.Children.Clear(); };
        popup.IsOpen = true;
        // Focus and selection are applied after the popup opens so the name can be retyped
        // straight away.
        _name.Focus(); _name.SelectAll();
    }

    /// <summary>
    /// Writes the layout to the library and, for the default button, also records its name as the
    /// work's default.
    /// </summary>
    void Save(bool asDefault)
    {
        // The same guard as Confirm, repeated here for any other caller.
        if (string.IsNullOrWhiteSpace(_layout.Name)) { SetStatus("ตั้งชื่อ Layout ก่อนบันทึก", problem: true); return; }
        try
        {
            DetailLayout.Save(_folder, _layout);
            // If Save succeeds but SetDefault fails, the layout stays saved, the error is shown,
            // and Saved is not raised.
            if (asDefault) DetailLayout.SetDefault(_folder, _layout.Work, _layout.Name);
            SetStatus(asDefault ? $"บันทึกแล้ว · ★ ค่าตั้งต้นของงาน{DetailLayout.WorkName(_layout.Work)}" : "บันทึกแล้ว", false);
            // Listeners receive the saved layout and whether it was set as default.
            Saved?.Invoke(_layout, asDefault);
            // Only IO and access errors are caught; any other exception propagates to the caller.
            BuildLeft();                                        // ★ เปลี่ยนที่แถว
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { SetStatus($"บันทึกไม่ได้: {ex.Message}", problem: true); }
    }

    /// <summary>
    /// Status text in the footer: danger colour for problems, muted colour otherwise.
    /// </summary>
    void SetStatus(string text, bool problem)
    {
        _status.Text = text;
        _status.Foreground = problem ? Kit.Brush("DangerText") : Kit.Brush("Mute");
    }
}
