/*
 * Edits steel-framing settings for a set of picked host pieces and previews the plan
 * FramingPlanner makes for the selected piece, without reading the model itself. The constructor
 * builds the controls and the module list, hands them to a RebarWorkbench, forwards the bench's
 * events outward, then loads the pieces through SetHosts. Every user edit goes through Set, which
 * stores the settings for the shown piece's kind, raises Changed and calls Draw. Draw places
 * either the canvas (2D plan or cut section) or the 3D view on the stage, then re-plans every
 * piece to refresh the Create button and the status line. One zoom/pan matrix applies to the drawn
 * members and is reset whenever the piece, face, mode or slide position changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Frame builder — the bench. Entry points are thin: a command collects the
/// hosts, hands this window the list, and acts on its events. The window
/// never reads the model, so the plan it draws is the plan that gets built.
/// </summary>
public sealed partial class FramingWindow
{
    // Member colours are the drawing's, in every host, and fixed by hex rather
    // than pulled from the palette: a vertical stud must read as the same blue
    // whichever shell the plugin is wearing — it is data, not chrome.
    public static readonly Color VerticalColour = Color.FromRgb(0x2C, 0x76, 0xCC);
    public static readonly Color HorizontalColour = Color.FromRgb(0x8A, 0x97, 0xA5);
    public static readonly Color FrameColour = Color.FromRgb(0xF2, 0xA3, 0x3A);
    public static readonly Color OpeningColour = Color.FromRgb(0x2E, 0x8B, 0x3E);

    /// <summary>
    /// Owns the window, the module navigation and the settings pages; FillPage is the callback it
    /// uses to fill a module's page, and BuildNav/Fill rebuild them from the current settings.
    /// </summary>
    private readonly RebarWorkbench _bench;
    private readonly ComboBox _hostBox;
    /// <summary>
    /// Holds one entry per FramingHost value, filled in the constructor, so indexing by any kind
    /// finds a value.
    /// </summary>
    private readonly Dictionary<FramingHost, FramingSettings> _settings;
    private readonly Rebar3DView _view3D = new();
    private readonly Canvas _canvas; // the drawing — panel outline, openings, members
    /// <summary>
    /// Captions are added straight to _canvas, outside this layer, so they stay put while the
    /// members zoom and pan.
    /// </summary>
    private readonly Canvas _ink;    // the drawn members, under the canvas's zoom transform
    /// <summary>
    /// Applied to _ink only; panning and zooming compose into this one matrix, and assigning
    /// Identity undoes both at once.
    /// </summary>
    private readonly MatrixTransform _zoom;
    /// <summary>
    /// Last pointer position while a drag is under way, null otherwise; each move pans by the
    /// distance since the previous position.
    /// </summary>
    private Point? _drag;
    private readonly ContentControl _stage;
    private readonly TextBlock _faceText;
    private readonly StackPanel _faceNav;
    /// <summary>
    /// Kept parallel, index for index, to the combo's items, which is how Shown finds the selected
    /// piece.
    /// </summary>
    private IReadOnlyList<FramingView> _hosts = Array.Empty<FramingView>();
    /// <summary>
    /// Compared as a literal in Draw, Draw2D and the resize handler, so it must match the keys of
    /// the mode switch in Preview.
    /// </summary>
    private string _mode = "2d"; // 2d · cut · 3d
    /// <summary>
    /// Prev/next buttons may push this below zero or past the face count; Draw wraps it back into
    /// range before anything reads it.
    /// </summary>
    private int _face;
    // Set by SetHosts around the combo's own update, so the SelectionChanged
    // that update fires is not reported as the user moving to another piece.
    private bool _quiet;
    private readonly IReadOnlyList<FramingSection> _customs;
    /// <summary>
    /// Clamped by DrawCut each time it draws, so the buttons can step it freely.
    /// </summary>
    private double _cutAt; // how far the section view is slid along, in view widths

    public FramingWindow(
        IReadOnlyList<FramingView> hosts,
        IReadOnlyDictionary<FramingHost, FramingSettings> settings,
        IReadOnlyList<FramingSection> customs,
        nint owner)
    {
        _customs = customs;
        // Every enum value gets an entry: the caller's settings where given, otherwise
        // FramingSettings.Default for that kind.
        _settings = Enum.GetValues<FramingHost>().ToDictionary(k => k, k => settings.TryGetValue(k, out var s) ? s : FramingSettings.Default(k));

        // These controls must exist before Preview runs below, because Preview places _faceNav,
        // _faceText and _stage into the preview panel.
        _hostBox = new() { MinWidth = 420, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        _canvas = new() { ClipToBounds = true, Background = System.Windows.Media.Brushes.White, Cursor = Cursors.Hand };
        _ink = new();
        _zoom = new();
        _stage = new();
        _faceText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 6, 0), FontSize = 12 };
        _faceNav = new() { Orientation = Orientation.Horizontal };

        static RebarModule Module(string key, string name, string line, Func<double, UIElement> picture) =>
            new(key, name, line, picture);

        // FillPage sends "joints" and "summary" to their own pages and passes every other key
        // through RoleOf, so the four member keys must match RoleOf's cases.
        var modules = new[]
        {
            Module("vertical", "Vertical (แนวตั้ง)",
                "โครงหลักตั้งฉากกับขอบล่าง — ผนัง: เสาเคร่า · ฝ้า/พื้น/หลังคา: โครงหลัก", s => Picture(FramingRole.Vertical, s)),
            Module("horizontal", "Horizontal (แนวนอน)",
                "โครงซอยขนานขอบล่าง วิ่งระหว่างโครงหลัก (นอกกิ้ง)", s => Picture(FramingRole.Horizontal, s)),
            Module("frame", "Frame (กรอบ)",
                "รางรอบขอบชิ้น อยู่ในขอบ หันด้านเปิดเข้าหาเสา", s => Picture(FramingRole.Frame, s)),
            Module("openings", "Openings (ช่องเปิด)",
                "กรอบรอบประตู หน้าต่าง ช่องเปิด — โครงที่ผ่านช่องเปิดหยุดที่กรอบนี้", s => Picture(FramingRole.Opening, s)),
            Module("joints", "Joints (รอยต่อ)",
                "มุมกรอบ · แนวนอนที่เสา · เสาข้างช่องเปิด (King stud)", JointsPicture),
            Module("summary", "Summary (สรุป)",
                "จำนวนท่อน · ยาวรวม · น้ำหนัก แยกส่วน", SummaryPicture),
        };

        _view3D.Element.MinHeight = 300;
        // Built before the workbench because the workbench constructor takes this panel as an
        // argument.
        var faceControls = Preview();
        _bench = new RebarWorkbench(
            "Framing Structure",
            "โครงผนังเบา · โครงฝ้า · โครงพื้น · โครงหลังคา เป็น Structural Framing หน้าตัดเหล็กจริง (กล่อง · L · C · U)",
            "โครง", "ค่าแยก ผนัง · พื้น · ฝ้า · หลังคา",
            modules, "vertical", FillPage, _hostBox, faceControls,
            "เลือกชิ้น…", "คลิกผนัง พื้น ฝ้า หลังคา เพิ่ม · หรือเลือกชิ้นใน Revit ขณะหน้าต่างเปิด", false, owner, null,
            "ชิ้นที่ดู", "", "บันทึกเป็นมาตรฐาน", "สร้าง");
        _bench.Glass.SetHeaderIcon(RibbonIcons.Draw("FramingStructure"));

        // The window's public events relay the bench's; the handlers are only invoked when
        // something has subscribed.
        _bench.PickMore += () => PickMore?.Invoke();
        _bench.Apply += () => Apply?.Invoke();
        _bench.SaveStandard += () => SaveStandard?.Invoke();
        // IsClosed is set before Closed fires, so a handler that checks it sees the window as
        // closed.
        _bench.Closed += () => { IsClosed = true; Closed?.Invoke(); };
        // Runs both for the user's choice and for SetHosts' own assignment; the pages are rebuilt
        // because their contents depend on the kind of the piece now shown.
        _hostBox.SelectionChanged += (_, _) =>
        {
            // A new panel is a new drawing: first face, zoom and pan reset.
            _face = 0; _zoom.Matrix = System.Windows.Media.Matrix.Identity;
            _bench.BuildNav();
            _bench.Fill();
            Draw();
            // _quiet is true only while SetHosts assigns the combo, so only a real user pick
            // reaches ShownChanged.
            if (!_quiet)
            {
                ShownChanged?.Invoke(ShownKey);
            }
        };
        // Draw2D and DrawCut take their scale and offsets from the canvas's actual size, so a
        // resize redraws them; the 3D view does not use the canvas.
        _canvas.SizeChanged += (_, _) => { if (_mode != "3d") Draw2D(); };
        _ink.RenderTransform = _zoom;
        _canvas.MouseWheel += (_, e) => {
            var at = e.GetPosition(_canvas);
            // One wheel notch reports a Delta of 120, giving a factor of 1.15; one notch back
            // gives 1.15^-1, about 0.87, so equal notches in and out cancel.
            var k = Math.Pow(1.15, e.Delta / 120.0);
            var m = _zoom.Matrix;
            // Scaling about the pointer keeps the point under the cursor fixed while everything
            // else grows or shrinks around it.
            m.ScaleAt(k, k, at.X, at.Y);
            _zoom.Matrix = m;
            // Marking the event handled keeps the wheel from also scrolling an enclosing
            // container.
            e.Handled = true; };
        _canvas.MouseDown += (_, e) => {
            // A double click resets zoom and pan and does not start a drag.
            if (e.ClickCount == 2) { _zoom.Matrix = System.Windows.Media.Matrix.Identity; return; }
            _drag = e.GetPosition(_canvas);
            // Capturing the mouse keeps move and up events coming to the canvas even when the
            // pointer leaves it mid-drag.
            _canvas.CaptureMouse(); };
        _canvas.MouseMove += (_, e) => {
            if (_drag is not { } s) return;
            var now = e.GetPosition(_canvas);
            var m = _zoom.Matrix;
            // Matrix.Translate appends the offset after the existing scale, so the pan follows the
            // pointer in screen pixels at any zoom.
            m.Translate(now.X - s.X, now.Y - s.Y);
            _zoom.Matrix = m;
            _drag = now;
        };
        // Ends the drag and gives the mouse back to the rest of the window.
        _canvas.MouseUp += (_, _) => { _drag = null; _canvas.ReleaseMouseCapture(); };

        // Called last so the combo's SelectionChanged handler and the canvas handlers are already
        // wired when the first piece is selected.
        SetHosts(hosts);
    }

    public bool IsClosed { get; private set; }
    public void Show() => _bench.Glass.Show();
    public void Activate()
    {
        // Activating a minimised window does not restore it, so the state is set back to Normal
        // first.
        if (_bench.Glass.Window.WindowState == WindowState.Minimized)
            _bench.Glass.Window.WindowState = WindowState.Normal;
        _bench.Glass.Window.Activate();
    }
    public void Close() => _bench.Glass.Close();
    public void Hide() => _bench.Glass.Window.Hide();

    public event Action? PickMore;
    public event Action? Apply;
    public event Action? SaveStandard;
    public event Action? Closed;
    /// <summary>Raised on a settings change — fired ONLY by the user's own edit,
    /// never by SetHosts/redraw, so it cannot feedback-loop.</summary>
    public event Action? Changed;
    /// <summary>Raised when the user picks another piece to draw.</summary>
    public event Action<string?>? ShownChanged;

    /// <summary>Live settings — copied into the command on Apply.</summary>
    public IReadOnlyDictionary<FramingHost, FramingSettings> Settings => _settings;

    /// <summary>Kind of the piece being drawn — picks the settings page shown.</summary>
    public FramingHost? Kind => Shown?.Kind;

    /// <summary>Which piece of the set is drawn, by its element id.</summary>
    public string? ShownKey => Shown?.Key;

    /// <summary>
    /// Null when nothing is selected or when the combo's index falls outside _hosts.
    /// </summary>
    private FramingView? Shown => _hostBox.SelectedIndex < 0 || _hostBox.SelectedIndex >= _hosts.Count ? null : _hosts[_hostBox.SelectedIndex];
    /// <summary>
    /// Falls back to the Wall settings when no piece is shown, so the pages can still be built with
    /// an empty selection.
    /// </summary>
    private FramingSettings Current => _settings[Shown?.Kind ?? FramingHost.Wall];

    /// <summary>The selected pieces a frame goes into. <paramref name="show"/>
    /// wins over the current selection — after Pick more, the piece that was
    /// just added is the one to SHOW, not the first row.</summary>
    public void SetHosts(IReadOnlyList<FramingView> hosts, string? show = null)
    {
        // Read before _hosts is replaced, so without show the piece already on screen stays
        // selected if the new list still contains it.
        var key = show ?? Shown?.Key;
        _hosts = hosts;
        // Quiet across the combo's own update (see the flag).
        _quiet = true;
        _hostBox.ItemsSource = hosts.Select(h => h.Name).ToList();
        // FindIndex gives -1 when the key is missing or null, and Math.Max turns that into the
        // first row; an empty list leaves nothing selected, so Shown is null.
        _hostBox.SelectedIndex = hosts.Count == 0 ? -1 : Math.Max(0, hosts.ToList().FindIndex(h => h.Key == key));
        _quiet = false;
        // Repeated here so the view refreshes even when the assignment leaves the selection as it
        // was and no SelectionChanged fires.
        _bench.BuildNav();
        _bench.Fill();
        Draw();
    }

    public void SetStatus(string text, bool problem = false) => _bench.SetStatus(text, problem);

    /// <summary>
    /// Stores the settings under the shown piece's kind, so every piece of that kind takes the
    /// edit; the pages are not rebuilt here, so callers whose change adds or removes controls
    /// refill them.
    /// </summary>
    private void Set(FramingSettings settings)
    {
        _settings[Shown?.Kind ?? FramingHost.Wall] = settings;
        Changed?.Invoke();
        Draw();
    }

    /// <summary>
    /// The with-expression copies the shown kind's settings and replaces only the joint rules.
    /// </summary>
    private void SetJoints(FramingJoints joints) => Set(Current with { Joints = joints });

    /// <summary>
    /// Keys other than the first three fall to Opening, which covers "openings".
    /// </summary>
    private static FramingRole RoleOf(string key) => key switch
    {
        "vertical" => FramingRole.Vertical,
        "horizontal" => FramingRole.Horizontal,
        "frame" => FramingRole.Frame,
        _ => FramingRole.Opening,
    };

    public static string Word(FramingRole role) => role switch
    {
        FramingRole.Vertical => "แนวตั้ง",
        FramingRole.Horizontal => "แนวนอน",
        FramingRole.Frame => "กรอบ",
        _ => "ช่องเปิด",
    };

    private static string KindWord(FramingHost kind) => kind switch
    {
        FramingHost.Wall => "ผนัง",
        FramingHost.Floor => "พื้น",
        FramingHost.Ceiling => "ฝ้า",
        _ => "หลังคา",
    };

    /// <summary>The page of a module: a member class's own, the joints, or the summary.</summary>
    private void FillPage(string key, StackPanel page, int number)
    {
        // A module's key decides its page: two fixed pages, and the member pages for the rest.
        switch (key)
        {
            case "joints": FillJoints(page, number); break;
            case "summary": FillSummary(page, number); break;
            default: FillRole(RoleOf(key), page, number); break;
        }
    }

    /// <summary>
    /// One member class: whether it is laid, at what spacing and from where, and its section —
    /// the shape, a size of that shape, and which way it faces.
    /// </summary>
    private void FillRole(FramingRole role, StackPanel page, int number)
    {
        // Read once, only for the controls' initial values; every callback reads
        // Current.Part(role) again, because this copy would undo any earlier edit made on the same
        // page.
        var part = Current.Part(role);
        // Refill rebuilds the pages, and is asked for only where the value changes which controls
        // the page shows.
        void Put(FramingPart changed, bool refill = false)
        {
            Set(Current.With(role, changed));
            if (refill) _bench.Fill();
        }

        var layout = new StackPanel();
        // Turning a class on or off refills, since the whole page is laid out from the new part.
        layout.Children.Add(RebarForm.Row("ใช้", RebarForm.Tick(part.On, on => Put(Current.Part(role) with { On = on }, true),
            Word(role) + " " + KindWord(Shown?.Kind ?? FramingHost.Wall)), 104));
        // Frames and openings follow the edges, so only the repeating classes have a spacing.
        if (role is FramingRole.Vertical or FramingRole.Horizontal)
        {
            layout.Children.Add(RebarForm.Row("ระยะห่าง", RebarForm.Num(part.SpacingMm, "มม.",
                v => Put(Current.Part(role) with { SpacingMm = v })), 104));
            layout.Children.Add(RebarForm.Row("เริ่มจาก", new KitSwitch(
                new[]
                {
                    ("Edge", (UIElement)new TextBlock { Text = "ขอบ", VerticalAlignment = VerticalAlignment.Center }),
                    ("Centre", new TextBlock { Text = "กึ่งกลาง", VerticalAlignment = VerticalAlignment.Center }),
                    ("End", new TextBlock { Text = "ปลาย", VerticalAlignment = VerticalAlignment.Center }),
                },
                part.Start.ToString(), k => Put(Current.Part(role) with { Start = Enum.Parse<FramingStart>(k) })).Element, 104));
            // Refills because the first-member offset row below exists only when centring is off.
            layout.Children.Add(RebarForm.Row("จัดกึ่งกลาง", RebarForm.Tick(part.Centre,
                on => Put(Current.Part(role) with { Centre = on }, true), "แบ่งเศษเท่ากันสองข้าง"), 104));
            if (!part.Centre)
                layout.Children.Add(RebarForm.Row("ระยะตัวแรก", RebarForm.Num(part.OffsetMm, "มม.",
                    v => Put(Current.Part(role) with { OffsetMm = v }), allowZero: true), 104));
        }
        page.Children.Add(RebarForm.Group($"{number}.1", "การวาง", layout, Picture(role, 64)));

        var section = new StackPanel();
        // Offers Custom plus only those shapes that have at least one standard size.
        var shapes = new KitSwitch(Enum.GetValues<FramingShape>()
                .Where(sh => sh == FramingShape.Custom || FramingProfiles.Standard(sh).Count > 0)
                .Select(sh => (sh.ToString(), (UIElement)new TextBlock { Text = FramingProfiles.Word(sh), VerticalAlignment = VerticalAlignment.Center }))
                .ToList(),
            part.Section.Shape.ToString(),
            k =>
            {
                // A new shape starts at its first standard size.
                var shape = Enum.Parse<FramingShape>(k);
                // A shape without standard sizes (Custom) keeps the current dimensions with only
                // the shape swapped.
                var first = FramingProfiles.Standard(shape).FirstOrDefault() ?? Current.Part(role).Section with { Shape = shape };
                Put(Current.Part(role) with { Section = first }, true);
            }, tiles: true);
        section.Children.Add(RebarForm.Row("รูปตัด", shapes.Element, 104));
        var sizes = FramingProfiles.Standard(part.Section.Shape);
        if (sizes.Count > 0)
        {
            var names = sizes.Select(sz => sz.Name).ToList();
            // Nothing is preselected when the current section's name is not a standard size of
            // this shape.
            var size = Kit.Dropdown(names, names.Contains(part.Section.Name) ? part.Section.Name : null, 250);
            size.SelectionChanged += (_, _) =>
            {
                // The index maps back into sizes because names was built from it in the same
                // order; -1 (no selection) is ignored.
                if (size.SelectedIndex >= 0) Put(Current.Part(role) with { Section = sizes[size.SelectedIndex] });
            };
            section.Children.Add(RebarForm.Row("ขนาด", size, 104));
        }
        section.Children.Add(RebarForm.Row("กลับด้าน", RebarForm.Tick(part.Flip,
            on => Put(Current.Part(role) with { Flip = on }), "หันด้านเปิดไปอีกข้าง"), 104));
        // Weight per metre of the section as it stood when the page was filled.
        section.Children.Add(RebarForm.Note($"{FramingProfiles.KgPerMetre(part.Section):0.00} กก./ม."));
        page.Children.Add(RebarForm.Group($"{number}.2", "หน้าตัด", section, ShapeIcon(part.Section.Shape, 64)));
    }

    /// <remarks>
    /// The questions a detailer answers about where members meet: which
    /// member runs through a frame corner, how horizontals meet the studs,
    /// and whether king studs stand beside openings.
    /// </remarks>
    private void FillJoints(StackPanel page, int number)
    {
        // The joint rules are shared by every member class of the shown kind.
        var join = Current.Join;
        var corners = new StackPanel();
        // The two-way switch maps onto FlatThrough: "flat" sets it true, "steep" sets it false.
        corners.Children.Add(RebarForm.Row("วิ่งทะลุมุม", new KitSwitch(
            new[]
            {
                ("flat", (UIElement)new TextBlock { Text = "แนวนอน (รางบน/ล่าง)", VerticalAlignment = VerticalAlignment.Center }),
                ("steep", new TextBlock { Text = "แนวตั้ง (ข้าง)", VerticalAlignment = VerticalAlignment.Center }),
            },
            join.FlatThrough ? "flat" : "steep",
            k => SetJoints(Current.Join with { FlatThrough = k == "flat" }), tiles: false).Element, 104));
        corners.Children.Add(RebarForm.Note("อีกชิ้นหยุดชนผิวในของชิ้นที่ทะลุ · ใช้กับกรอบรอบขอบและกรอบช่องเปิด (ทับหลัง/ธรณี กับ วงกบข้าง)"));
        page.Children.Add(RebarForm.Group($"{number}.1", "มุมกรอบ", corners));

        var rails = new StackPanel();
        rails.Children.Add(RebarForm.Row("แนวนอนที่เสา", new KitSwitch(
            new[]
            {
                ("auto", (UIElement)new TextBlock { Text = "ตามชั้น (อัตโนมัติ)", VerticalAlignment = VerticalAlignment.Center }),
                ("between", new TextBlock { Text = "ตัดเป็นท่อนระหว่างเสา", VerticalAlignment = VerticalAlignment.Center }),
                ("through", new TextBlock { Text = "วิ่งต่อเนื่อง", VerticalAlignment = VerticalAlignment.Center }),
            },
            join.Rails switch { FramingRails.Between => "between", FramingRails.Through => "through", _ => "auto" },
            k => SetJoints(Current.Join with
            { Rails = k switch { "between" => FramingRails.Between, "through" => FramingRails.Through, _ => FramingRails.Auto } }),
            tiles: false).Element, 104));
        rails.Children.Add(RebarForm.Note("ตามชั้น: อยู่ความลึกเดียวกับแนวตั้ง = ตัดเป็นท่อน (นอกกิ้ง) · อยู่คนละชั้น (Offset) = วิ่งยาวต่อเนื่อง"));
        page.Children.Add(RebarForm.Group($"{number}.2", "แนวนอนที่เสา", rails));

        var opening = new StackPanel();
        // King studs are a single on/off rule for the shown kind.
        opening.Children.Add(RebarForm.Row("King stud", RebarForm.Tick(join.KingStuds,
            on => SetJoints(Current.Join with { KingStuds = on }),
            "เสาเต็มความสูงสองข้างช่องเปิด"), 104));
        opening.Children.Add(RebarForm.Note("เสาแนวตั้งที่ตรงระยะชนเสานี้จะไม่วางซ้ำ"));
        page.Children.Add(RebarForm.Group($"{number}.3", "ข้างช่องเปิด", opening));
    }

    /// <summary>What the whole request costs — members and metres across every
    /// piece, because a frame is rarely one wall.</summary>
    public (int Members, double Metres) All()
    {
        // Plans every face of every piece on each call, with each piece's own kind settings; Draw
        // calls this on every redraw.
        var members = _hosts.Select(Totals).ToList();
        return (members.Sum(t => t.Members), members.Sum(t => t.Metres));
    }

    /// <summary>One piece's tally: members and metres.</summary>
    private (int Members, double Metres) Totals(FramingView? host)
    {
        // A null piece counts as nothing, so callers need not check.
        if (host is null) return (0, 0);
        var members = host.Faces.SelectMany(f => FramingPlanner.Plan(f.Panel, _settings[host.Kind])).ToList();
        // Lengths come in millimetres; for example three members of 2400 give 7200 / 1000 = 7.2
        // metres.
        return (members.Count, members.Sum(m => m.Length) / 1000);
    }

    private FrameworkElement Preview()
    {
        // Switching mode resets zoom and pan, since a zoom fitted to one view means nothing in the
        // next.
        var mode = new KitSwitch(
            new[]
            {
                ("2d", (UIElement)new TextBlock { Text = "2D", VerticalAlignment = VerticalAlignment.Center }),
                ("cut", new TextBlock { Text = "หน้าตัด", VerticalAlignment = VerticalAlignment.Center }),
                ("3d", new TextBlock { Text = "3D", VerticalAlignment = VerticalAlignment.Center }),
            }, _mode,
            k => { _mode = k; _zoom.Matrix = System.Windows.Media.Matrix.Identity; Draw(); }, tiles: false);
        // In the cut view a step slides 0.8 of a view width, so consecutive views overlap by a
        // fifth; otherwise it steps the face, and Draw wraps it.
        var prev = RebarForm.Small("◂", () => { if (_mode == "cut") _cutAt -= 0.8; else _face--; _zoom.Matrix = System.Windows.Media.Matrix.Identity; Draw(); }, false);
        var next = RebarForm.Small("▸", () => { if (_mode == "cut") _cutAt += 0.8; else _face++; _zoom.Matrix = System.Windows.Media.Matrix.Identity; Draw(); }, false);
        _faceNav.Children.Add(prev);
        _faceNav.Children.Add(_faceText);
        _faceNav.Children.Add(next);

        var bar = new DockPanel { Margin = new(0, 0, 0, 8) };
        _faceNav.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        bar.Children.Add(_faceNav);

        var legend = new WrapPanel { Margin = new(0, 8, 0, 0) };
        // One swatch per role, from the same Colour and Word the drawing and pages use.
        foreach (var role in Enum.GetValues<FramingRole>())
        {
            legend.Children.Add(new Border { Width = 14, Height = 4, Background = new SolidColorBrush(Colour(role)), Margin = new(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
            legend.Children.Add(new TextBlock { Text = Word(role), FontSize = 12, Foreground = Kit.Brush("Mute"), Margin = new(0, 0, 14, 0) });
        }
        var viewBar = new DockPanel { Margin = new(0, 8, 0, 0) };
        DockPanel.SetDock(mode.Element, Dock.Right);
        viewBar.Children.Add(mode.Element);
        legend.Margin = new(0);
        legend.VerticalAlignment = VerticalAlignment.Center;
        viewBar.Children.Add(legend);

        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(viewBar, Dock.Bottom);
        panel.Children.Add(bar);
        panel.Children.Add(viewBar);
        // Added last, so the DockPanel gives the stage all the space left between the two bars.
        panel.Children.Add(_stage);
        return panel;
    }

    private void Draw()
    {
        var host = Shown;
        var count = host?.Faces.Count ?? 0;
        // C#'s % keeps the sign of the left side, hence adding count: with 3 faces, -1 becomes
        // ((-1 % 3) + 3) % 3 = 2 and 3 becomes 0.
        _face = count == 0 ? 0 : ((_face % count) + count) % count;
        // Always shown in the cut view to slide along, shown in 2D only when there is more than
        // one face, and hidden in 3D, which draws every face.
        _faceNav.Visibility = _mode == "cut" || (_mode == "2d" && count > 1) ? Visibility.Visible : Visibility.Collapsed;
        _faceText.Text = _mode == "cut" ? "เลื่อน" : $"ผืน {_face + 1}/{count}";
        // The stage shows the 3D view or the canvas; the canvas serves both the plan and the cut
        // view.
        if (_mode == "3d")
        {
            _stage.Content = _view3D.Element;
            _view3D.Show(Scene(host));
        }
        else
        {
            _stage.Content = _canvas;
            Draw2D();
        }
        // Totals cover every selected piece, not just the one drawn.
        var (members, metres) = All();
        _bench.Create.Content = members == 0 ? "สร้าง" : $"สร้างโครง {members:#,0} ท่อน";
        // Create is disabled while the plan has no members.
        _bench.Create.IsEnabled = members > 0;
        _bench.SetStatus(_hosts.Count == 0
            ? "ยังไม่ได้เลือกชิ้น — กด เลือกชิ้น… หรือเลือกชิ้นใน Revit"
            : $"{_hosts.Count} ชิ้น · {members:#,0} ท่อน · {metres:#,0.0} ม. · ชิ้นที่ดูไฮไลต์ในโมเดล · สร้างซ้ำ = แทนโครงเดิม");
    }

    /// <summary>Plan view of the current face with its members, to scale: the
    /// outline, the openings drawn as their own outlines, and each member as a
    /// strip of its width. All in model units — the scaler fits it.</summary>
    private void Draw2D()
    {
        _ink.Children.Clear();
        // _ink is put back as the first child, so captions added after it draw on top.
        _canvas.Children.Clear();
        _canvas.Children.Add(_ink);
        var host = Shown;
        // Before layout the canvas reports a size of zero; below 20 pixels the fitted scale would
        // be tiny or negative, so nothing is drawn.
        if (host is null || host.Faces.Count == 0 || _canvas.ActualWidth < 20 || _canvas.ActualHeight < 20) return;
        if (_mode == "cut") { DrawCut(host); return; }
        var face = host.Faces[_face];
        var s = _settings[host.Kind];
        var points = face.Panel.Outline;
        var (minU, maxU) = (points.Min(p => p.U), points.Max(p => p.U));
        var (minV, maxV) = (points.Min(p => p.V), points.Max(p => p.V));
        // Fits the outline inside a 24-pixel margin on each side; for example a 4000 × 2000 mm
        // panel on an 848 × 448 canvas gives min(800/4000, 400/2000) = 0.2 px/mm, and Max(1, …)
        // keeps a degenerate outline from dividing by zero.
        var scale = Math.Min((_canvas.ActualWidth - 48) / Math.Max(1, maxU - minU), (_canvas.ActualHeight - 48) / Math.Max(1, maxV - minV));
        // Centres the drawing; with the example above ox = (848 − 800) / 2 = 24 and oy = (448 −
        // 400) / 2 = 24.
        var ox = (_canvas.ActualWidth - (maxU - minU) * scale) / 2;
        var oy = (_canvas.ActualHeight - (maxV - minV) * scale) / 2;
        // Screen Y grows downward, so V is measured up from the bottom edge: minV lands at the
        // bottom and maxV at the top.
        Point At(PanelPt p) => new(ox + (p.U - minU) * scale, _canvas.ActualHeight - oy - (p.V - minV) * scale);
        Polygon Shape(IReadOnlyList<PanelPt> pts, Brush fill, Brush stroke) =>
            new() { Points = new(pts.Select(At)), Fill = fill, Stroke = stroke, StrokeThickness = 1 };
        _ink.Children.Add(Shape(points, new SolidColorBrush(Color.FromRgb(0xF1, 0xF4, 0xF8)), new SolidColorBrush(Color.FromRgb(0xB9, 0xC2, 0xCC))));
        // Openings are painted over the outline in white so they read as holes.
        foreach (var opening in face.Panel.Openings)
            _ink.Children.Add(Shape(opening, System.Windows.Media.Brushes.White, new SolidColorBrush(Color.FromRgb(0xB9, 0xC2, 0xCC))));
        foreach (var m in FramingPlanner.Plan(face.Panel, s))
        {
            // Each member as a strip of its width, centred on its line.
            var half = s.Part(m.Role).WidthMm / 2;
            var dx = m.B.U - m.A.U;
            var dy = m.B.V - m.A.V;
            // Floors the length so a zero-length member cannot divide by zero.
            var length = Math.Max(m.Length, 1e-6);
            // (−dy, dx) / length is the unit normal; a member from (0,0) to (1000,0) with a 50 mm
            // width gives half = 25, nu = 0 and nv = 25, so the strip spans V from −25 to 25.
            var nu = -dy / length * half; // perpendicular, in panel space
            var nv = dx / length * half;
            var strip = new[]
            {
                new PanelPt(m.A.U + nu, m.A.V + nv), new(m.B.U + nu, m.B.V + nv),
                new(m.B.U - nu, m.B.V - nv), new(m.A.U - nu, m.A.V - nv),
            };
            var ink = Colour(m.Role);
            // A partly transparent fill lets crossing members show through each other, and the
            // outline is the role colour darkened to 70%.
            _ink.Children.Add(Shape(strip, new SolidColorBrush(Color.FromArgb(0xD0, ink.R, ink.G, ink.B)),
                new SolidColorBrush(Color.FromRgb((byte)(ink.R * 0.7), (byte)(ink.G * 0.7), (byte)(ink.B * 0.7)))));
        }
        // Added to the canvas rather than to _ink, so the caption stays fixed while the drawing is
        // zoomed.
        _canvas.Children.Add(new TextBlock
        {
            Text = $"{KindWord(host.Kind)} · {maxU - minU:#,0} × {maxV - minV:#,0} มม. · แนวตั้ง @{s.Vertical.SpacingMm:0} · แนวนอน @{s.Horizontal.SpacingMm:0}",
            FontSize = 11.5, Foreground = Kit.Brush("Mute"),
        });
    }

    /// <summary>The shape at one section: each member's own outline at the
    /// height it crosses, flipped to the side it opens toward — so whether an
    /// upstand appears above or below a runner is decided here, the way a
    /// detailer checks it, before the member is drawn in the model. The level
    /// is the one of 24 that crosses the most members, nearest the middle on
    /// a tie.</summary>
    private void DrawCut(FramingView host)
    {
        var face = host.Faces[_face];
        var s = _settings[host.Kind];
        var points = face.Panel.Outline;
        var (minU, maxU) = (points.Min(p => p.U), points.Max(p => p.U));
        var (minV, maxV) = (points.Min(p => p.V), points.Max(p => p.V));
        var members = FramingPlanner.Plan(face.Panel, s);

        // Centres of 24 equal bands of the height; for a 2400 mm piece from V = 0 these are 50,
        // 150, … 2350.
        var sections = Enumerable.Range(0, 24).Select(k => minV + (k + 0.5) / 24 * (maxV - minV)).ToList();
        // The list always holds 24 levels, so First always finds one even when no member crosses
        // any of them.
        double level = sections.OrderByDescending(at => members.Count(m => InSpan(m, at))).ThenBy(at => Math.Abs(at - (minV + maxV) / 2)).First();

        var thickness = face.ThicknessMm;
        // The furthest any member reaches from the panel's middle plane, over every role, so
        // offset members still fit the view.
        var reach = Enum.GetValues<FramingRole>().Max(r => s.Part(r).DepthMm / 2 + Math.Abs(s.Part(r).Shift));
        // Twice the larger of half the thickness and that reach, plus 40 mm; a 100 mm panel with a
        // 60 mm reach gives max(50, 60) × 2 + 40 = 160 mm.
        var height = Math.Max(thickness / 2, reach) * 2 + 40;
        // Horizontally at most 1200 mm is fitted, so a long section keeps a readable scale and is
        // slid instead of shrunk.
        var scale = Math.Min((_canvas.ActualHeight - 48) / height, (_canvas.ActualWidth - 48) / Math.Max(1, Math.Min(maxU - minU, 1200)));

        // Slide along the shape — some sections are longer than the view, and a
        // detailer needs them all without zooming out.
        var width = (_canvas.ActualWidth - 48) / scale;
        // How far the shape runs past one view; for a 6000 mm shape and a 1200 mm view it is 4800
        // mm, so _cutAt runs from 0 to 4 view widths.
        var travel = Math.Max(0, maxU - minU - width);
        _cutAt = travel <= 0 ? 0 : Math.Clamp(_cutAt, 0, travel / width);
        var left = minU + _cutAt * width;
        // Shifts the drawing so the left edge of the window onto the shape lands 24 pixels in.
        var ox = 24 - (left - minU) * scale;
        // The panel's middle plane (z = 0) sits at the canvas's vertical middle, with z drawn
        // upward.
        var cy = _canvas.ActualHeight / 2;
        Point At(double u, double z) => new(ox + (u - minU) * scale, cy - z * scale);

        // The panel itself, its thickness across.
        _ink.Children.Add(new Polygon
        {
            Points = new(new[] { At(minU, -thickness / 2), At(maxU, -thickness / 2), At(maxU, thickness / 2), At(minU, thickness / 2) }),
            Fill = new SolidColorBrush(Color.FromRgb(0xF1, 0xF4, 0xF8)),
            Stroke = new SolidColorBrush(Color.FromRgb(0xB9, 0xC2, 0xCC)),
        });
        foreach (var m in members)
        {
            var lo = Math.Min(m.A.V, m.B.V);
            var hi = Math.Max(m.A.V, m.B.V);
            // Skips members whose vertical span misses the level, allowing half a millimetre
            // either side.
            if (level < lo - 0.5 || level > hi + 0.5) continue;
            // Members whose V changes by under 1 mm run along the cut rather than through it, and
            // the interpolation below would divide by almost zero.
            if (Math.Abs(m.B.V - m.A.V) < 1) continue;
            // Linear interpolation along the member; a stud from (100, 0) to (100, 2400) gives u =
            // 100 at any level.
            var u = m.A.U + (m.B.U - m.A.U) * (level - m.A.V) / (m.B.V - m.A.V);
            var part = s.Part(m.Role);
            // The side it opens toward is the part's flip times the member's
            // own open side.
            var openU = (part.Flip ? -1 : 1) * Math.Sign(m.Open.U == 0 ? 1 : m.Open.U);
            var ink = Colour(m.Role);
            // EvenOdd makes inner loops punch holes, which is how a hollow section draws as a
            // ring.
            foreach (var loop in FramingProfiles.Loops(part.Section))
                _ink.Children.Add(new Polygon
                {
                    Points = new(loop.Select(p => At(u + p.Item1 * openU, part.Shift + p.Item2))),
                    Fill = new SolidColorBrush(Color.FromArgb(0xE0, ink.R, ink.G, ink.B)),
                    Stroke = new SolidColorBrush(Color.FromRgb((byte)(ink.R * 0.6), (byte)(ink.G * 0.6), (byte)(ink.B * 0.6))),
                    StrokeThickness = 0.8,
                    FillRule = FillRule.EvenOdd,
                });
        }
        // The level is shown from the bottom edge, and the range is the part of the shape now in
        // view.
        _canvas.Children.Add(new TextBlock
        {
            Text = $"หน้าตัดที่ระดับ {level - minV:#,0} มม. จากขอบล่าง · ความหนา {thickness:0} มม. · ช่วง {left - minU:#,0}–{Math.Min(maxU, left + width) - minU:#,0} จาก {maxU - minU:#,0} มม. (◂ ▸ เลื่อน) · ด้านเปิดตามที่จะวาง",
            FontSize = 11.5, Foreground = Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap,
            Width = Math.Max(100, _canvas.ActualWidth - 8),
        });
    }

    /// <summary>Every face's members as solids in their role colours, boxed by
    /// the faces' outlines.</summary>
    private RebarScene? Scene(FramingView? host)
    {
        // With no piece or no faces there is nothing to show, and the 3D view receives null.
        if (host is null || host.Faces.Count == 0) return null;
        var s = _settings[host.Kind];
        var solids = new List<(FrPt, FrPt, FrPt, Color)>();
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var face in host.Faces)
        {
            foreach (var m in FramingPlanner.Plan(face.Panel, s))
            {
                var part = s.Part(m.Role);
                // Members sit at the panel's mid-thickness moved by the part's shift; face.At
                // turns panel (U, V, depth) into model coordinates.
                var depth = face.ThicknessMm / 2 + part.Shift;
                var flip = part.Flip ? -1 : 1;
                // Carries the open direction from panel axes into model space by combining the
                // face's U and V vectors, negated when the part is flipped.
                var open = new FrPt(
                    (face.U.X * m.Open.U + face.V.X * m.Open.V) * flip,
                    (face.U.Y * m.Open.U + face.V.Y * m.Open.V) * flip,
                    (face.U.Z * m.Open.U + face.V.Z * m.Open.V) * flip);
                // Each tuple FramingProfiles.Solid yields is stored with the role colour.
                foreach (var (a, b, c) in FramingProfiles.Solid(part.Section, face.At(m.A.U, m.A.V, depth), face.At(m.B.U, m.B.V, depth), open, face.N))
                    solids.Add((a, b, c, Colour(m.Role)));
            }
            // The bounds come from the outline corners at a depth of ThicknessMm on every face;
            // the members themselves do not widen them.
            foreach (var corner in face.Panel.Outline.Select(p => face.At(p.U, p.V, face.ThicknessMm)))
            {
                minX = Math.Min(minX, corner.X);
                minY = Math.Min(minY, corner.Y);
                minZ = Math.Min(minZ, corner.Z);
                maxX = Math.Max(maxX, corner.X);
                maxY = Math.Max(maxY, corner.Y);
                maxZ = Math.Max(maxZ, corner.Z);
            }
        }
        // The scene holds only the solids, with no tubes or boxes.
        return new RebarScene(Array.Empty<RebarTube>(), Array.Empty<RebarBox>(),
            new FrPt(minX, minY, minZ), new FrPt(maxX, maxY, maxZ), null, solids, null);
    }

    /// <summary>Whether a drawn level falls along a member's length — with the
    /// ends left out, because a level that only touches a member's corner
    /// dimensions nothing and should not be drawn for it.</summary>
    internal static bool InSpan(FramingMember m, double at) =>
        Math.Abs(m.B.V - m.A.V) > 1 && at > Math.Min(m.A.V, m.B.V) + 1 && at < Math.Max(m.A.V, m.B.V) - 1;

    // ---- page content ----

    private void FillSummary(StackPanel page, int number)
    {
        // First the shown piece alone, then every selected piece together.
        if (Shown is { } host)
            TotalsGroup($"{number}.1", KindWord(host.Kind) + "ที่ดู · " + host.Name, [host]);
        TotalsGroup($"{number}.2", $"ทุกชิ้นที่เลือก ({_hosts.Count} ชิ้น)", _hosts);
        page.Children.Add(RebarForm.Note("น้ำหนักจากคลังหน้าตัด (ขนาดมาตรฐาน) · หน้าตัดตันและ Custom ไม่คิดน้ำหนัก"));

        // One row per role, then a totals row; members are re-planned here for each role.
        void TotalsGroup(string num, string title, IEnumerable<FramingView> hosts)
        {
            var grid = RebarForm.Table(["ส่วน", "หน้าตัด", "ท่อน", "ยาวรวม ม.", "กก./ม.", "น้ำหนัก กก."],
                [90, 230, 60, 90, 70, 100]);
            int n = 1;
            double kgSum = 0, lenSum = 0;
            int countSum = 0;
            foreach (var role in Enum.GetValues<FramingRole>())
            {
                int c = 0;
                double len = 0, kg = 0;
                string shape = "";
                foreach (var h in hosts)
                {
                    var s = _settings[h.Kind];
                    // A class that is off is skipped per piece, so it still counts on pieces of
                    // another kind where it is on.
                    if (!s.Part(role).On) continue;
                    var members = h.Faces.SelectMany(f => FramingPlanner.Plan(f.Panel, s)).Where(m => m.Role == role).ToList();
                    c += members.Count;
                    var metres = members.Sum(m => m.Length) / 1000;
                    len += metres;
                    // Weight is metres times that piece's own section weight, so mixed sections
                    // still add up.
                    kg += metres * FramingProfiles.KgPerMetre(s.Part(role).Section);
                    // Takes the first section name seen, keeps it while every piece agrees, and
                    // otherwise shows a single mixed-sizes label.
                    shape = shape.Length == 0 ? s.Part(role).Section.Name
                        : shape == s.Part(role).Section.Name ? shape : "หลายขนาด";
                }
                RebarForm.Cell(grid, n, 0, new TextBlock { Text = Word(role), Foreground = new SolidColorBrush(Colour(role)), FontWeight = FontWeights.Medium });
                RebarForm.Cell(grid, n, 1, new TextBlock { Text = shape.Length == 0 ? "—" : shape, TextTrimming = TextTrimming.CharacterEllipsis });
                RebarForm.Cell(grid, n, 2, new TextBlock { Text = c.ToString("#,0", CultureInfo.InvariantCulture) });
                RebarForm.Cell(grid, n, 3, new TextBlock { Text = len.ToString("#,0.00", CultureInfo.InvariantCulture) });
                // A length-weighted average weight per metre; with no length there is nothing to
                // divide by, so a dash is shown.
                RebarForm.Cell(grid, n, 4, new TextBlock { Text = len > 0 ? (kg / len).ToString("0.00", CultureInfo.InvariantCulture) : "—" });
                RebarForm.Cell(grid, n, 5, new TextBlock { Text = kg.ToString("#,0.0", CultureInfo.InvariantCulture) });
                kgSum += kg; lenSum += len; countSum += c; n++;
            }
            // The totals row leaves the section and weight-per-metre columns empty.
            RebarForm.Cell(grid, n, 0, new TextBlock { Text = "รวม", FontWeight = FontWeights.Medium });
            RebarForm.Cell(grid, n, 2, new TextBlock { Text = countSum.ToString("#,0", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
            RebarForm.Cell(grid, n, 3, new TextBlock { Text = lenSum.ToString("#,0.00", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
            RebarForm.Cell(grid, n, 5, new TextBlock { Text = kgSum.ToString("#,0.0", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
            page.Children.Add(RebarForm.Group(num, title, grid));
        }
    }

    /// <summary>A member's role as its plan colour — the tab and the drawing
    /// must agree or the legend lies.</summary>
    public static Color Colour(FramingRole role) => role switch
    {
        FramingRole.Vertical => VerticalColour,
        FramingRole.Horizontal => HorizontalColour,
        FramingRole.Frame => FrameColour,
        _ => OpeningColour,
    };

    // ---- drawing ----

    /// <summary>A module card's moving diagram — the part lit in its colour,
    /// the rest of the piece ghosted, so the tab shows what it is editing.</summary>
    private static UIElement Picture(FramingRole? part, double size)
    {
        // The class being edited, or every class when part is null, gets its colour; the others
        // are a translucent grey.
        Brush B(FramingRole role) => new SolidColorBrush(part is null || part == role ? Colour(role) : Color.FromArgb(0x55, 0xA7, 0xB1, 0xBC));
        DrawingGroup g = new();
        // Each line is a stroked path in WPF's path markup, drawn in the role's brush.
        void L(FramingRole role, string data, double w) => g.Children.Add(new System.Windows.Media.GeometryDrawing(null, new Pen(B(role), w), Geometry.Parse(data)));
        g.Children.Add(new System.Windows.Media.GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xF1, 0xF4, 0xF8)), null,
            new RectangleGeometry(new Rect(2, 2, 36, 28)))); // a small wall face
        L(FramingRole.Vertical, "M10 3 V29 M18 3 V12 M18 23 V29 M30 3 V29", 2);
        L(FramingRole.Horizontal, "M3 16 H14 M26 16 H37", 1.6);
        L(FramingRole.Opening, "M14 12 H26 V23 H14 Z", 1.8);
        // The frame is drawn last so it lies over the ends of the other members.
        L(FramingRole.Frame, "M3 3 H37 V29 H3 Z", 2.2);
        // Every diagram is drawn in the same 40 × 32 box, hence the 0.8 height ratio.
        return RebarPictures.Picture(g, size, size * 0.8);
    }

    private static UIElement JointsPicture(double size)
    {
        DrawingGroup g = new();
        // the bottom rail running through the corner, the side rail stopping
        // on it, a stud, and the horizontals cut between them.
        g.Children.Add(new System.Windows.Media.GeometryDrawing(new SolidColorBrush(FrameColour), null,
            Geometry.Parse("M3 24 H37 V29 H3 Z")));
        // The side rail is a lighter shade of the frame colour, so it reads as the piece that
        // stops on the bottom rail.
        g.Children.Add(new System.Windows.Media.GeometryDrawing(new SolidColorBrush(Color.FromArgb(0xC0, FrameColour.R, FrameColour.G, FrameColour.B)), null,
            Geometry.Parse("M3 3 H8 V24 H3 Z")));
        g.Children.Add(new System.Windows.Media.GeometryDrawing(new SolidColorBrush(VerticalColour), null,
            Geometry.Parse("M18 6 H22 V24 H18 Z")));
        g.Children.Add(new System.Windows.Media.GeometryDrawing(new SolidColorBrush(HorizontalColour), null,
            Geometry.Parse("M8 14 H18 V17 H8 Z M22 14 H37 V17 H22 Z")));
        return RebarPictures.Picture(g, size, size * 0.8);
    }

    private static UIElement SummaryPicture(double size)
    {
        DrawingGroup g = new();
        g.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.White,
            new Pen(new SolidColorBrush(Color.FromRgb(0x8A, 0x97, 0xA5)), 1), new RectangleGeometry(new Rect(5, 3, 30, 26), 2, 2)));
        var line = new Pen(new SolidColorBrush(Color.FromRgb(0x8A, 0x97, 0xA5)), 1.2);
        g.Children.Add(new System.Windows.Media.GeometryDrawing(null, line,
            Geometry.Parse("M9 9 H31 M9 14 H31 M9 19 H31 M9 24 H24")));
        g.Children.Add(new System.Windows.Media.GeometryDrawing(new SolidColorBrush(VerticalColour), null,
            new RectangleGeometry(new Rect(26, 21, 6, 5))));
        return RebarPictures.Picture(g, size, size * 0.8);
    }

    /// <summary>A section as a shape tile, drawn filled from its loops.</summary>
    private static UIElement ShapeIcon(FramingShape shape, double size)
    {
        // Sample dimensions for the tile only; Custom is pictured as a thin-walled box, and shapes
        // not listed get a two-dimension section.
        var section = shape switch
        {
            FramingShape.Box => new FramingSection(shape, 40, 30, 6),
            FramingShape.LipChannel => new FramingSection(shape, 40, 26, 5, 9),
            FramingShape.Channel => new FramingSection(shape, 40, 26, 5),
            FramingShape.Custom => new FramingSection(FramingShape.Box, 40, 30, 3),
            _ => new FramingSection(shape, 40, 26),
        };
        return SectionPicture(section, flip: false, size);
    }

    private static UIElement SectionPicture(FramingSection section, bool flip, double size)
    {
        DrawingGroup g = new();
        var loops = FramingProfiles.Loops(section);
        // Fits the larger of the section's two sizes into 30 units; for a 40 × 26 section the
        // scale is 30/40 = 0.75.
        var scale = 30 / Math.Max(section.HMm, section.BMm);
        PathGeometry steel = new() { FillRule = FillRule.EvenOdd };
        foreach (var loop in loops)
        {
            // Centred at (20, 16) with Y flipped to point up; flip mirrors the shape left to
            // right.
            PathFigure f = new()
            {
                IsClosed = true,
                StartPoint = new(20 + loop[0].Item1 * scale * (flip ? -1 : 1), 16 - loop[0].Item2 * scale),
            };
            foreach (var p in loop.Skip(1))
                f.Segments.Add(new LineSegment(new(20 + p.Item1 * scale * (flip ? -1 : 1), 16 - p.Item2 * scale), true));
            steel.Figures.Add(f);
        }
        // EvenOdd again makes the inner loops holes in the fill.
        g.Children.Add(new System.Windows.Media.GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x7D, 0xBB, 0xF3)),
            new Pen(new SolidColorBrush(VerticalColour), 0.6), steel));
        // A transparent frame so every tile keeps the same bounds.
        g.Children.Add(new System.Windows.Media.GeometryDrawing(null,
            new Pen(System.Windows.Media.Brushes.Transparent, 0.1), new RectangleGeometry(new Rect(2, 0, 36, 32))));
        return RebarPictures.Picture(g, size, size * 0.8);
    }
}
