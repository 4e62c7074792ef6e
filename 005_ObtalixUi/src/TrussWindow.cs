/*
 * Holds a modeless truss editor: a page-by-page settings form (standards, type, geometry, members,
 * nodes, summary) beside a live preview drawn as an elevation, cross-section, plan or 3D scene.
 * Every edit goes through Set, which replaces the immutable TrussSpec in _spec, raises Changed for
 * the host, optionally rebuilds the current page through the workbench, and redraws. The host
 * feeds supports in through SetSource; Follow then refits the span to the first generated frame.
 * The host also feeds saved standards in through SetStandards and listens for PickMore, Apply,
 * SaveStandard, DeleteStandard and Closed. Nothing is created here; the Create button only shows
 * how many trusses the current layout would make.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;
using Obtalix.Core.Truss;
using Obtalix.Ui.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>Pick a truss shape, set its members' sections, check it, place. Nothing in Revit until Create.</summary>
public sealed class TrussWindow
{
    /// <summary>One colour per role everywhere — the settings legend and the model use these.</summary>
    public static readonly Color TopColour = Color.FromRgb(67, 163, 224);

    /// <summary>
    /// Bottom chord colour, used by the legend, the role texts, the 2D drawings and the 3D tubes
    /// through Colour.
    /// </summary>
    public static readonly Color BottomColour = Color.FromRgb(46, 155, 72);

    /// <summary>
    /// Vertical web colour; NavPicture also uses it for the web strokes of the module icons.
    /// </summary>
    public static readonly Color VerticalColour = Color.FromRgb(224, 123, 18);

    /// <summary>
    /// Diagonal web colour, and the default for any role not matched in Colour; SectionPicture and
    /// DrawSection use it for the face lines between chords.
    /// </summary>
    public static readonly Color DiagonalColour = Color.FromRgb(167, 177, 188);

    /// <summary>The section shapes offered on the Members page.</summary>
    internal static readonly FramingShape[] Shapes =
    [
        FramingShape.Box, FramingShape.Round, FramingShape.Angle, FramingShape.Channel, FramingShape.HBeam, FramingShape.IBeam,
        FramingShape.Custom
    ];

    /// <summary>
    /// The shared form shell: it owns the window, the navigation, the status line and the Create
    /// button, and calls FillPage to build whichever page is shown.
    /// </summary>
    private readonly RebarWorkbench _bench;

    /// <summary>
    /// Standards dropdown. Item 0 is a fixed "current settings" entry, so item i maps to
    /// _standards[i - 1].
    /// </summary>
    private readonly ComboBox _standardBox;

    /// <summary>
    /// 3D view that is swapped into _stage when the mode is "3d"; it is given a fresh scene on
    /// every Draw.
    /// </summary>
    private readonly Rebar3DView _view3D;

    /// <summary>
    /// Fixed-size 2D surface. Only _ink inside it is zoomed and panned, so captions added straight
    /// to _canvas stay put.
    /// </summary>
    private readonly Canvas _canvas;

    /// <summary>Drawn inside a zoom/pan matrix — wheel zooms, drag pans, double-click = Fit.</summary>
    private readonly Canvas _ink;

    /// <summary>
    /// Shared zoom/pan matrix. Wheel and +/- multiply into it, drag translates it, and Fit,
    /// double-click, a mode change or new supports reset it to identity.
    /// </summary>
    private readonly System.Windows.Media.MatrixTransform _zoom;

    /// <summary>
    /// Holds either _canvas or the 3D element, depending on _mode.
    /// </summary>
    private readonly ContentControl _stage;

    /// <summary>
    /// Preview heading: the type name plus, for non-fixed types, the panel count, refreshed by
    /// Draw.
    /// </summary>
    private readonly TextBlock _title;

    /// <summary>
    /// Tag beside the title that says whether the preview sits on picked supports or is a sample;
    /// it turns amber when it is a sample.
    /// </summary>
    private readonly TextBlock _sample;

    /// <summary>Saved standards — each keeps every setting but the supports.</summary>
    private List<(string Name, TrussSpec Spec)> _standards;

    /// <summary>
    /// Framing sections offered when a member's shape is Custom; an empty list makes FillMembers
    /// refuse the Custom switch.
    /// </summary>
    private readonly IReadOnlyList<FramingSection> _customs;

    /// <summary>All you edit — a Revit pick replaces only the span.</summary>
    private TrussSpec _spec;

    /// <summary>
    /// Supports picked by the host. When it is null, Frames is empty and the drawings fall back to
    /// a single sample frame.
    /// </summary>
    private TrussSource? _source;

    /// <summary>elevation · section · plan · 3d.</summary>
    private string _mode = "elevation";

    /// <summary>
    /// Kept so Draw can move the view switch to _mode when the mode changes from elsewhere, such as
    /// a node click or the View method.
    /// </summary>
    private KitSwitch? _modeSwitch;

    /// <summary>Node highlighted in the elevation — set by clicking a row on the Nodes page.</summary>
    private string? _node;

    /// <summary>
    /// Name of the standard being edited, or empty. Empty means AutoName supplies the save name,
    /// and the dropdown falls back to item 0.
    /// </summary>
    private string _name = "";

    /// <summary>
    /// Last mouse position while a drag is under way; it is null when no button is held, so
    /// MouseMove does nothing.
    /// </summary>
    private Point? _drag;

    /// <summary>
    /// Set while the dropdown is refilled or moved by code, so its SelectionChanged handler does
    /// not load a standard.
    /// </summary>
    private bool _quiet;

    /// <summary>
    /// Builds every control before the workbench, because the workbench constructor is handed
    /// _standardBox and the Preview tree. It then wires the events, fills the standards list,
    /// builds the navigation and the first page, and draws once.
    /// </summary>
    public TrussWindow(
        TrussSpec spec,
        IReadOnlyList<(string Name, TrussSpec Spec)> standards,
        IReadOnlyList<FramingSection> customs,
        nint owner)
    {
        // The starting spec is taken as given; span fitting only happens once supports arrive
        // through SetSource.
        _spec = spec;
        // Copied into a list so FindIndex and indexing work, and so later SetStandards calls can
        // replace it wholesale.
        _standards = standards.ToList();
        _customs = customs;

        _standardBox = new ComboBox { MinWidth = 380, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        _view3D = new Rebar3DView();
        _canvas = new Canvas { ClipToBounds = true, Background = Brushes.White };
        _ink = new Canvas();
        _zoom = new MatrixTransform();
        _stage = new ContentControl();
        _title = new TextBlock { FontSize = 15, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
        _sample = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        // Each module pairs a key that FillPage switches on with a title, a one-line description
        // and its nav icon from NavPicture.
        var modules = new[]
        {
            Module("standard", "Standard (แบบมาตรฐาน)",
                "Saved settings — open · save · delete; trusses already made stay as they are",
                (Func<double, UIElement?>)(s => NavPicture("standard", s))),
            Module("type", "Truss Type (รูปแบบโครง)", "Pick the web pattern — 13 shapes", (Func<double, UIElement?>)(s => NavPicture("type", s))),
            Module("geometry", "Geometry (ขนาดและระยะช่อง)", "Span, rise, apex and panels", (Func<double, UIElement?>)(s => NavPicture("geometry", s))),
            Module("members", "Members (หน้าตัดสมาชิก)", "Top chord · bottom chord · vertical · diagonal sections from the section catalog",
                (Func<double, UIElement?>)(s => NavPicture("members", s))),
            Module("nodes", "Nodes & Connections (จุดและรอยต่อ)", "Nodes and the members meeting there · web end cuts (no plates yet)",
                (Func<double, UIElement?>)(s => NavPicture("nodes", s))),
            Module("summary", "Summary (สรุปผล)", "Members, lengths and weight before creating", (Func<double, UIElement?>)(s => NavPicture("summary", s)))
        };

        // Gives the 3D view a usable height before it is ever placed in the stage.
        _view3D.Element.MinHeight = 260;
        // "geometry" is passed as the module key, among the strings the workbench receives; the
        // page builder it calls back is FillPage.
        _bench = new RebarWorkbench("Truss Builder", "Steel trusses — pick a shape · set the members · check before creating", "Truss Builder", "Steel truss",
            modules, "geometry", FillPage, _standardBox, Preview(), "Pick supports",
            "Pick support A then B (column · beam · wall) where the truss sits · or draw a line",
            false, owner, null, "Standard", "", "Save as standard", "Create");
        _bench.Glass.SetHeaderIcon(RibbonIcons.Draw("TrussBuilder"));

        // Workbench buttons are forwarded as this window's own events, so the host subscribes here
        // only.
        _bench.PickMore += () => PickMore?.Invoke();
        _bench.Apply += () => Apply?.Invoke();
        // A blank name box saves under AutoName; a typed name is trimmed. A name that is already
        // saved is overwritten by the host, as the SaveStandard event notes.
        _bench.SaveStandard += () =>
        {
            var saving = string.IsNullOrWhiteSpace(_name) ? AutoName(_spec) : _name.Trim();
            SaveStandard?.Invoke(saving);
        };
        // IsClosed is set before Closed fires, so a handler that checks it already sees true.
        _bench.Closed += () =>
        {
            IsClosed = true;
            Closed?.Invoke();
        };
        // Runs with _quiet set, so the initial selection does not count as opening a standard.
        FillStandards();
        // Loading a standard replaces the whole spec, then Follow refits the span to any picked
        // supports, because a standard stores no supports. Set with refill rebuilds the page, and
        // the status reports the load.
        _standardBox.SelectionChanged += (_, _) =>
        {
            // Skips code-driven changes, item 0 (the current settings entry) and any index past
            // the list. For example, with two standards, indexes 1 and 2 pass and map to
            // _standards[0] and _standards[1].
            if (_quiet || _standardBox.SelectedIndex < 1 || _standardBox.SelectedIndex > _standards.Count) return;
            var (name, s) = _standards[_standardBox.SelectedIndex - 1];
            _name = name;
            _spec = s;
            Follow();
            Set(_spec, refill: true);
            SetStatus("Standard \"" + name + "\" opened");
        };

        // The 2D layout scale depends on the canvas size, so a resize redraws it; the 3D view is
        // left alone.
        _canvas.SizeChanged += (_, _) =>
        {
            if (_mode != "3d") Draw2D();
        };

        // Wheel zooms, drag pans, double-click resets.
        _ink.RenderTransform = _zoom;
        // Zooms about the cursor. One wheel notch (Delta 120) scales by 1.15 and a notch back by
        // 1/1.15, about 0.87, so the point under the pointer stays fixed.
        _canvas.MouseWheel += (_, e) =>
        {
            var at = e.GetPosition(_canvas);
            var f = Math.Pow(1.15, e.Delta / 120.0);
            var m = _zoom.Matrix;
            m.ScaleAt(f, f, at.X, at.Y);
            _zoom.Matrix = m;
            e.Handled = true;
        };
        // A double-click resets the view and does not start a drag. Otherwise the press point is
        // recorded and the mouse is captured, so the drag keeps tracking outside the canvas.
        _canvas.MouseDown += (_, e) =>
        {
            if (e.ClickCount == 2)
            {
                _zoom.Matrix = Matrix.Identity;
                return;
            }

            _drag = e.GetPosition(_canvas);
            _canvas.CaptureMouse();
        };
        // Each move translates by the delta since the last move, then stores the new point, so the
        // pan follows the pointer without drifting.
        _canvas.MouseMove += (_, e) =>
        {
            if (_drag is not { } from) return;
            var to = e.GetPosition(_canvas);
            var m = _zoom.Matrix;
            m.Translate(to.X - from.X, to.Y - from.Y);
            _zoom.Matrix = m;
            _drag = to;
        };
        // Ends the drag and frees the capture taken on MouseDown.
        _canvas.MouseUp += (_, _) =>
        {
            _drag = null;
            _canvas.ReleaseMouseCapture();
        };

        // BuildNav and Fill must run after _bench exists; Draw then sets the title, the preview,
        // the status and the Create label.
        _bench.BuildNav();
        _bench.Fill();
        Draw();
    }

    /// <summary>
    /// Lets the host tell a closed window from a hidden one before reusing it.
    /// </summary>
    public bool IsClosed { get; private set; }

    /// <summary>
    /// Shows the window through the workbench shell.
    /// </summary>
    public void Show() => _bench.Glass.Show();

    /// <summary>
    /// Hides the window without closing it, so its state is kept for a later Show.
    /// </summary>
    public void Hide() => _bench.Glass.Window.Hide();

    /// <summary>
    /// Restores a minimized window before activating it, because activating a minimized window
    /// leaves it minimized.
    /// </summary>
    public void Activate()
    {
        if (_bench.Glass.Window.WindowState == WindowState.Minimized)
            _bench.Glass.Window.WindowState = WindowState.Normal;
        _bench.Glass.Window.Activate();
    }

    /// <summary>
    /// Closes through the shell, whose Closed event then sets IsClosed and raises Closed.
    /// </summary>
    public void Close() => _bench.Glass.Close();

    /// <summary>
    /// The underlying WPF window, for the host to use as a dialog owner.
    /// </summary>
    public Window Window => _bench.Glass.Window;

    /// <summary>
    /// Switches the workbench to the module with this key.
    /// </summary>
    public void Go(string module) => _bench.Go(module);

    /// <summary>Elevation · Section · Plan · 3D — the one switch for how the layout is drawn.</summary>
    public void View(string mode)
    {
        // Any of "elevation", "section", "plan" or "3d"; Draw2D treats any other value as an
        // elevation.
        _mode = mode;
        Draw();
    }

    /// <summary>
    /// Raised by the workbench's pick button and the Pick supports buttons on the Geometry page;
    /// the host is expected to answer with SetSource.
    /// </summary>
    public event Action? PickMore;

    /// <summary>
    /// Raised by the workbench's apply action, which is forwarded unchanged.
    /// </summary>
    public event Action? Apply;

    /// <summary>The name to save these settings under — overwrites one of the same name.</summary>
    public event Action<string>? SaveStandard;

    /// <summary>
    /// Carries the name of the standard whose Delete button was pressed; the list is only updated
    /// when the host calls SetStandards.
    /// </summary>
    public event Action<string>? DeleteStandard;

    /// <summary>
    /// Raised once the shell window has closed, after IsClosed is true.
    /// </summary>
    public event Action? Closed;

    /// <summary>Any change — the host draws the real trusses so you see the result of every edit at once.</summary>
    public event Action? Changed;

    /// <summary>
    /// The current immutable settings; edits replace this object rather than changing it.
    /// </summary>
    public TrussSpec Spec => _spec;

    /// <summary>
    /// The supports last given by SetSource, or null.
    /// </summary>
    public TrussSource? Source => _source;

    /// <summary>The trusses the current layout builds on the current supports — one each for a stacked set.</summary>
    public IReadOnlyList<TrussFrame> Frames => _source is { } s ? TrussLayout.Frames(_spec, s) : [];

    /// <summary>
    /// Status text for the workbench; problem marks it as an error.
    /// </summary>
    public void SetStatus(string text, bool problem = false) => _bench.SetStatus(text, problem);

    /// <summary>Supports changed in Revit — the span edit box now shows what was picked.</summary>
    public void SetSource(TrussSource? source)
    {
        // Follow must run before the page refill, so the span box shows the refitted value.
        _source = source;
        // Follow returns text only when the span moved by half a millimetre or more; that text is
        // then placed before the normal status.
        var followed = Follow();
        // Fit is restored so the new picks are shown whole.
        _zoom.Matrix = Matrix.Identity; // the old supports' zoom/pan must not show the new picks off-screen
        _bench.Fill();
        Draw();
        // Changed is raised even when the span stayed the same, because the supports themselves
        // moved.
        Changed?.Invoke();
        if (followed != null) SetStatus(followed + " · " + Status());
    }

    /// <summary>When supports are picked, the span follows them.</summary>
    private string? Follow()
    {
        // Frames is recomputed from _spec and _source on each access, so it is read once here.
        var frames = Frames;
        // Needs at least one frame whose Geometry is set; otherwise there is nothing to follow and
        // the spec is left alone.
        if (frames is not [var first, ..] || first.Geometry is not { } fit) return null;
        // Differences under 0.5 mm are ignored, so rounding noise from the picks does not rewrite
        // the spec or report a change.
        if (Math.Abs(fit.SpanMm - _spec.Geometry.SpanMm) < 0.5) return null;
        // The message is built from the old spec before it is replaced, so it can quote both the
        // old and the new span between supports.
        var changed =
            $"Span between supports changed from {_spec.Geometry.BetweenSupportsMm:#,0} to {fit.BetweenSupportsMm:#,0} mm to fit the supports picked";
        // Only Geometry is swapped for the fitted one; sections, cuts and cross settings are kept.
        _spec = _spec with { Geometry = fit };
        return changed;
    }

    /// <summary>From the plugin — the standards saved in this machine's database.</summary>
    public void SetStandards(IReadOnlyList<(string Name, TrussSpec Spec)> standards, string? show)
    {
        // A non-null show makes that standard the current name, so the dropdown and the list mark
        // it, such as a name just saved.
        _standards = standards.ToList();
        if (show != null) _name = show;
        FillStandards();
        _bench.Fill();
    }

    /// <summary>
    /// Rebuilds the dropdown items and selects the entry matching _name, without triggering a load.
    /// </summary>
    private void FillStandards()
    {
        _quiet = true;
        // Item 0 is the "current settings" entry; the saved names follow in list order.
        _standardBox.ItemsSource = new[] { "— Current settings —" }.Concat(_standards.Select(s => s.Name)).ToList();
        var i = _standards.FindIndex(s => s.Name == _name);
        // FindIndex gives -1 when nothing matches, so the selection falls back to item 0. For
        // example, with standards A and B and _name "B", index 1 becomes selection 2.
        _standardBox.SelectedIndex = i + 1;
        _quiet = false;
    }

    /// <summary>
    /// The single funnel for edits. Changed fires first, so the host's model follows each change;
    /// refill rebuilds the page only when its controls depend on the new value, so a number box
    /// being typed in is not rebuilt under the cursor.
    /// </summary>
    private void Set(TrussSpec spec, bool refill = false)
    {
        _spec = spec;
        Changed?.Invoke();
        if (refill) _bench.Fill();
        Draw();
    }

    // ---------------------------------------------------------------- pages ----

    private void FillPage(string key, StackPanel page, int number)
    {
        // Any key other than the five listed, including "summary", gets the summary page.
        switch (key)
        {
            case "standard": FillStandard(page, number); break;
            case "type": FillType(page, number); break;
            case "geometry": FillGeometry(page, number); break;
            case "members": FillMembers(page, number); break;
            case "nodes": FillNodes(page, number); break;
            default: FillSummary(page, number); break;
        }
    }

    /// <summary>
    /// Only KingPost needs a space; every other type shows its enum name.
    /// </summary>
    public static string TypeName(TrussType t) =>
        t switch { TrussType.KingPost => "King Post", _ => t.ToString() };

    // ---- shared wording — the settings window, the overview picture and the 3D legend all read from ONE place ----

    /// <summary>One short line on what each truss type is.</summary>
    public static string TypeThai(TrussType t) => t switch
    {
        TrussType.Howe => "Diagonals rising to the apex",
        TrussType.Pratt => "Diagonals falling to the apex",
        TrussType.Warren => "Alternating diagonals, no verticals, parallel chords",
        TrussType.Fink => "W webs — fixed panels",
        TrussType.Scissors => "Bottom chord raised in the middle",
        TrussType.Bowstring => "Curved top chord",
        TrussType.KingPost => "Centre post + two struts",
        TrussType.Gable => "Verticals only",
        TrussType.Hip => "Flat top",
        TrussType.Arch => "Both chords arched, parallel",
        TrussType.Parallel => "Gable with parallel chords, constant depth",
        TrussType.Flat => "Level parallel chords, constant depth",
        _ => "Single slope"
    };

    /// <summary>The name a new standard gets while none is typed.</summary>
    public static string AutoName(TrussSpec s) =>
        $"{TypeName(s.Geometry.Type)} {s.Geometry.SpanMm / 1000:0.00} m / rise {TrussTopology.Resolve(s.Geometry).RiseMm / 1000:0.00} m";

    /// <summary>The standards — saved by name per machine, each with what it was set to.</summary>
    private void FillStandard(StackPanel page, int number)
    {
        // The Name box starts with the typed name or the automatic one. Typing updates _name on
        // every keystroke, and the save handler reads it.
        var current = new StackPanel();
        var name = Kit.Field(string.IsNullOrWhiteSpace(_name) ? AutoName(_spec) : _name, 340);
        name.TextChanged += (_, _) => _name = name.Text;
        current.Children.Add(RebarForm.Row("Name", name, 104));
        current.Children.Add(RebarForm.Note(
            "Save as standard (bottom right) keeps every setting but the supports · the same name overwrites · for every project on this computer"));
        page.Children.Add(RebarForm.Group(number + ".1", "Save settings", current));

        // One row per saved standard — Open loads it into the settings.
        var list = new StackPanel();
        // An empty list shows a note instead of rows.
        if (_standards.Count == 0)
            list.Children.Add(RebarForm.Note("No standards saved yet"));
        // One row per standard: Delete docked right, Open docked left of it, and the summary text
        // filling what is left.
        foreach (var (name2, s) in _standards)
        {
            // Delete goes on the right, away from Open.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var remove = Kit.Delete("Delete standard \"" + name2 + "\"");
            // A per-row copy of the name, so each button's lambda keeps its own standard.
            var which = name2;
            remove.Click += (_, _) => DeleteStandard?.Invoke(which);
            DockPanel.SetDock(remove, Dock.Right);
            // Open only drives the dropdown; the dropdown's SelectionChanged handler does the
            // loading.
            var open = RebarForm.Small("Open", () =>
            {
                // Moves off the row quietly first, so opening the standard already selected
                // still reloads it.
                _quiet = true;
                _standardBox.SelectedIndex = 0;
                _quiet = false;
                // This second change is not quiet, so it triggers the load. A name missing from
                // the list gives index 0, which the handler ignores.
                _standardBox.SelectedIndex = _standards.FindIndex(x => x.Name == which) + 1;
            }, false);
            DockPanel.SetDock(open, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(open);
            row.Children.Add(new TextBlock
            {
                Text = name2 + "  ·  " + TypeName(s.Geometry.Type) + " · " + s.Geometry.SpanMm.ToString("#,0") + " × " +
                       TrussTopology.Resolve(s.Geometry).RiseMm.ToString("#,0") + " · " + Panels(s.Geometry) + " panels",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = name2 == _name ? FontWeights.Medium : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            list.Children.Add(row);
        }

        page.Children.Add(RebarForm.Group(number + ".2", "Saved standards", list));
    }

    /// <summary>
    /// Fixed-panel types show "fixed". Otherwise an explicit width list wins over InnerPanels; for
    /// example, five own widths show "5" whatever Panels says.
    /// </summary>
    private static string Panels(TrussGeometry g) =>
        TrussTopology.FixedPanels(g.Type) ? "fixed" : (g.SpacingsMm?.Count ?? g.InnerPanels).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One clickable tile per truss type, the current one outlined in the accent colour.
    /// </summary>
    private void FillType(StackPanel page, int number)
    {
        var grid = new WrapPanel();
        foreach (var t in Enum.GetValues<TrussType>())
        {
            // The tile for the type in use gets a thicker accent border and a tinted background.
            var picked = t == _spec.Geometry.Type;
            // A bigger picture, with the name and what it means.
            var box = new StackPanel { Width = 150 };
            box.Children.Add(TypePicture(t, 136, 54));
            box.Children.Add(new TextBlock { Text = TypeName(t), FontWeight = FontWeights.Medium, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) });
            box.Children.Add(new TextBlock
            {
                Text = TypeThai(t), FontSize = 11,
                Foreground = Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap
            });
            // Tile look: a 2 px accent border and tinted background when picked, a 1 px line
            // border on white otherwise.
            var cell = new Border
            {
                Child = box, Padding = new Thickness(7), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand, BorderThickness = new Thickness(picked ? 2 : 1),
                BorderBrush = picked ? new SolidColorBrush(RebarForm.Accent) : Kit.Brush("Line"),
                Background = picked ? new SolidColorBrush(Color.FromRgb(238, 244, 251)) : Brushes.White
            };
            // Names the tile for screen readers and UI automation, since it is a Border and not a
            // button.
            System.Windows.Automation.AutomationProperties.SetName(cell, TypeName(t));
            var which = t;
            // Changing the type always clears ApexStation, because a node index from one shape
            // need not exist on another.
            cell.MouseLeftButtonUp += (_, _) =>
            {
                var g = _spec.Geometry with { Type = which, ApexStation = null };
                // Arch drops own widths. If neither end has a wing, it adds 600 mm at each end and
                // widens the overall span to match; for example, 12,000 between supports becomes
                // SpanMm 13,200.
                if (which == TrussType.Arch)
                {
                    // A bowstring is a bridge-style arch — it has no fixed layout, and it needs room past each support.
                    g = g with { SpacingsMm = null };
                    if (g.OverhangAMm <= 0 && g.OverhangBMm <= 0)
                        g = g with { OverhangAMm = 600, OverhangBMm = 600, SpanMm = g.BetweenSupportsMm + 1200 };
                }

                // Only on entering Flat from another type: the rise becomes a 600 mm depth and the
                // slope is cleared. Re-picking Flat keeps the current depth.
                if (which == TrussType.Flat && _spec.Geometry.Type != TrussType.Flat)
                    g = g with { RiseMm = 600, SlopeDeg = 0 };
                // Refill is needed because the Geometry page's controls depend on the type.
                Set(_spec with { Geometry = g }, refill: true);
            };
            grid.Children.Add(cell);
        }

        page.Children.Add(RebarForm.Group(number + ".1", "Truss shape", grid));
        page.Children.Add(RebarForm.Note("Drawn from the same layout Revit is made from · every piece separate Structural Framing (chords run on along a slope, one piece per web)"));
    }

    /// <summary>
    /// Builds four groups — section, shape, main sizes, overhangs and panels — from a snapshot of
    /// the geometry; every handler reads _spec afresh, so it acts on the latest values.
    /// </summary>
    private void FillGeometry(StackPanel page, int number)
    {
        // g and cross are snapshots used only for the starting control values, never for the
        // edits.
        var g = _spec.Geometry;
        var cross = _spec.Section3;

        // Geometry edit helper: refill defaults to false so number boxes keep focus, and callers
        // pass true when the page's layout must change.
        void Redo(TrussGeometry n, bool refill = false) { Set(_spec with { Geometry = n }, refill); }

        // Section edits always refill, because the shape decides which rows exist.
        void RedoCross(TrussCross c) => Set(_spec with { Cross = c }, refill: true);

        // ---- SECTION — one plane, or a triangle / rectangle of chords ----
        // Every choice is a visible switch; nothing is typed to find it out.
        var crossBox = new StackPanel();
        var pics = new WrapPanel();
        // The three section shapes, each with a label and a short caption for its tile.
        var sections = new (TrussShape Shape, string En, string Thai)[]
        {
            (TrussShape.Simple, "Simple", "one plane"),
            (TrussShape.Triangle, "Triangle", "3 chords"),
            (TrussShape.Rectangle, "Rectangle", "4 chords")
        };
        // One tile per section shape, drawn by SectionPicture with the current top-chord choice.
        foreach (var (shape, en, thai) in sections)
        {
            // Outlines the tile for the section shape in use.
            var picked = cross.Shape == shape;
            var box = new StackPanel { Width = 84 };
            box.Children.Add(SectionPicture(shape, cross.TopTwo, 46));
            box.Children.Add(new TextBlock { Text = en, FontWeight = FontWeights.Medium, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            box.Children.Add(new TextBlock { Text = thai, FontSize = 10.5, Foreground = Kit.Brush("Mute"), HorizontalAlignment = HorizontalAlignment.Center });
            // Tile look: a 2 px accent border and tinted background when picked, a 1 px line
            // border on white otherwise.
            var cell = new Border
            {
                Child = box, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 6), CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand, BorderThickness = new Thickness(picked ? 2 : 1),
                BorderBrush = picked ? new SolidColorBrush(RebarForm.Accent) : Kit.Brush("Line"),
                Background = picked ? new SolidColorBrush(Color.FromRgb(238, 244, 251)) : Brushes.White
            };
            // Accessible name for the tile, since it is a Border rather than a button.
            System.Windows.Automation.AutomationProperties.SetName(cell, en);
            // A per-iteration copy of the shape for the click lambda.
            var which = shape;
            cell.MouseLeftButtonUp += (_, _) => RedoCross(_spec.Section3 with { Shape = which });
            pics.Children.Add(cell);
        }

        // The tile row goes into the group before any shape-specific rows.
        crossBox.Children.Add(pics);

        // Top chords — one tube or two side by side.
        if (cross.Shape == TrussShape.Triangle)
        {
            // The two-or-one top chord choice applies only to Triangle; the other shapes fix the
            // chord count.
            var topRow = new KitSwitch(
                [
                    ("two", new TextBlock { Text = "2 on top", VerticalAlignment = VerticalAlignment.Center }),
                    ("one", new TextBlock { Text = "1 on top", VerticalAlignment = VerticalAlignment.Center })
                ],
                cross.TopTwo ? "two" : "one", k => RedoCross(_spec.Section3 with { TopTwo = k == "two" }), false);
            // The switch is shown only for Triangle.
            crossBox.Children.Add(RebarForm.Row("Top chords", topRow.Element));
        }

        // How wide the section is — only for shapes with more than one plane. "Equal sides" sets it from the depth.
        if (cross.Shape != TrussShape.Simple)
        {
            // The mid-span depth between chord centrelines, from a fresh topology build; it is 400
            // if the geometry has issues.
            var deep = Depth(_spec);
            // Triangle uses the equilateral side 2·depth/√3 and Rectangle uses a square; for
            // example, depth 1,200 gives W 1,386 or 1,200.
            var equal = RebarForm.Small("Equal sides", () => RedoCross(_spec.Section3 with
            {
                WidthMm = Math.Round(cross.Shape == TrussShape.Triangle ? deep * 2 / Math.Sqrt(3) : deep)
            }), false);
            // Zero or negative widths are ignored. No refill, so typing keeps focus.
            var sides = RebarForm.Num(cross.WidthMm, "mm", v =>
            {
                if (v > 0) Set(_spec with { Cross = _spec.Section3 with { WidthMm = v } });
            }, 110, false);
            // The width box and the Equal sides button share one row.
            crossBox.Children.Add(RebarForm.Row("Width W", RebarForm.Line(sides, equal)));

            // The side faces are always the shape chosen in 02. The level faces between paired chords can carry
            // a web of their own; end frames are the rungs closing the level faces.
            var lacing = new KitSwitch(
                [
                    ("zig", new TextBlock { Text = "Zigzag", VerticalAlignment = VerticalAlignment.Center }),
                    ("ladder", new TextBlock { Text = "Ladder", VerticalAlignment = VerticalAlignment.Center }),
                    ("x", new TextBlock { Text = "Cross X", VerticalAlignment = VerticalAlignment.Center })
                ],
                cross.Lacing == TrussLacing.Ladder ? "ladder" : cross.Lacing == TrussLacing.Cross ? "x" : "zig",
                k => RedoCross(_spec.Section3 with { Lacing = k == "ladder" ? TrussLacing.Ladder : k == "x" ? TrussLacing.Cross : TrussLacing.Zigzag }),
                false);
            // The lacing switch maps the three keys onto TrussLacing; any unmatched key becomes
            // Zigzag.
            crossBox.Children.Add(RebarForm.Row("Level-face web", lacing.Element));
            // Choice between rungs closing the level faces or none, mapped onto EndFrames.
            var frames = new KitSwitch(
                [
                    ("on", new TextBlock { Text = "Yes", VerticalAlignment = VerticalAlignment.Center }),
                    ("off", new TextBlock { Text = "None", VerticalAlignment = VerticalAlignment.Center })
                ],
                cross.EndFrames ? "on" : "off", k => RedoCross(_spec.Section3 with { EndFrames = k == "on" }), false);
            // End frames row, shown only for shapes with more than one plane.
            crossBox.Children.Add(RebarForm.Row("End frames", frames.Element));
            // Explains how the side faces, level faces and end frames relate, pointing at the
            // SECTION view.
            crossBox.Children.Add(RebarForm.Note("The shape (02) is each side face · the level faces between paired chords get the web chosen · end frames = rungs closing the level faces · see the SECTION tab"));
        }

        // The section group is numbered .0, so it sits before the .1 shape group.
        page.Children.Add(RebarForm.Group(number + ".0", "Section", crossBox));

        // The shape group: the type line, any type-specific inputs, and a picture of the current
        // geometry.
        var dim = new StackPanel();
        // The type is shown read-only here; it is changed on the Type page.
        dim.Children.Add(RebarForm.Row("Shape", RebarForm.Value(TypeName(g.Type) + " — " + TypeThai(g.Type) + "  (change in 02)")));

        // The apex node, for shapes that have one — picked from the real nodes of the shape.
        var stations = TrussTopology.Stations(g);
        // The apex picker needs a shape with an apex, at least two interior nodes, and a geometry
        // without issues, because Apex and Stations are read only from a valid layout.
        if (TrussTopology.HasApex(g.Type) && stations.Count > 3 && TrussTopology.Check(g).Count == 0)
        {
            // The apex node index in the station list, used to preselect the dropdown.
            var apex = TrussTopology.Apex(g, stations);
            // Lists the interior stations 1 to Count−2; the end stations are excluded. A station
            // within 0.5 mm of mid-span is marked as the middle.
            var items = Enumerable.Range(1, stations.Count - 2).Select(i =>
                $"Node {i} · {stations[i]:#,0} mm" + (Math.Abs(stations[i] - g.SpanMm / 2) < 0.5 ? " (middle)" : "")).ToList();
            // Item i−1 stands for station i, so the apex station maps to item apex−1.
            var box = Kit.Dropdown(items, items[apex - 1], 260);
            box.SelectionChanged += (_, _) =>
            {
                // Maps back from item index to station by adding one; a refill is needed, because
                // the picture and the rise rows depend on the apex.
                if (box.SelectedIndex >= 0) Redo(_spec.Geometry with { ApexStation = box.SelectedIndex + 1 }, refill: true);
            };
            // The apex dropdown's row in the shape group.
            dim.Children.Add(RebarForm.Row("Apex", box));
        }

        // Arch and Parallel take a depth instead of an apex; the box starts from the depth the
        // topology computes.
        if (g.Type is TrussType.Arch or TrussType.Parallel)
            dim.Children.Add(RebarForm.Row("Depth", RebarForm.Num(TrussTopology.TrussDepth(g), "mm", v => Redo(_spec.Geometry with { DepthMm = v }), 110, false)));
        else if (g.Type is TrussType.Fink or TrussType.Bowstring or TrussType.KingPost or TrussType.Hip)
            dim.Children.Add(RebarForm.Row("Apex", RebarForm.Value("Middle (this shape is always symmetric)")));

        // Which way the diagonals lean between level chords: inward, outward, or all one way.
        if (g.Type == TrussType.Flat)
        {
            var lean = new KitSwitch(
                [
                    ("in", new TextBlock { Text = "In", VerticalAlignment = VerticalAlignment.Center }),
                    ("out", new TextBlock { Text = "Out", VerticalAlignment = VerticalAlignment.Center }),
                    ("one", new TextBlock { Text = "One way", VerticalAlignment = VerticalAlignment.Center })
                ],
                g.Lean == FlatLean.Out ? "out" : g.Lean == FlatLean.OneWay ? "one" : "in",
                k => Redo(_spec.Geometry with { Lean = k == "out" ? FlatLean.Out : k == "one" ? FlatLean.OneWay : FlatLean.In }, refill: true),
                false);
            dim.Children.Add(RebarForm.Row("Web lean", lean.Element));
        }

        // Scissors show the stored bottom rise or, while it is unset, 45% of the rise; for
        // example, a rise of 2,400 shows 1,080 until edited.
        if (g.Type == TrussType.Scissors)
            dim.Children.Add(RebarForm.Row("Bottom chord rise", RebarForm.Num(g.BottomRiseMm > 0 ? g.BottomRiseMm : Math.Round(0.45 * g.RiseMm), "mm",
                v => Redo(_spec.Geometry with { BottomRiseMm = v }), 110, false)));

        // Hip shows the stored flat length or, while it is unset, 40% of the span; for example, a
        // span of 12,000 shows 4,800.
        if (g.Type == TrussType.Hip)
            dim.Children.Add(RebarForm.Row("Flat top length", RebarForm.Num(g.FlatMm > 0 ? g.FlatMm : Math.Round(0.4 * g.SpanMm), "mm",
                v => Redo(_spec.Geometry with { FlatMm = v }), 110, false)));

        // The picture uses g when it is valid; TypePicture falls back to a typical geometry
        // otherwise.
        dim.Children.Add(TypePicture(g.Type, 320, 90, g));
        // The shape group is numbered .1.
        page.Children.Add(RebarForm.Group(number + ".1", "Shape", dim));

        // The span, rise and slope group.
        var span = new StackPanel();
        // Whether the span comes from picked supports or is typed in.
        var sourced = _source != null;

        // Pick supports sits beside the span: once supports are picked, the span comes from them.
        var pick = RebarForm.Small("Pick supports", () =>
            PickMore?.Invoke(), !sourced);

        // With supports the span is read-only and follows them; without, the typed value goes
        // through TrussLayout.Supported, which rebuilds the geometry from a between-supports
        // length.
        span.Children.Add(RebarForm.Row("Span", sourced
            ? RebarForm.Line(RebarForm.Value($"{g.BetweenSupportsMm:#,0} mm between supports"), pick)
            : RebarForm.Line(RebarForm.Num(g.BetweenSupportsMm, "mm", v => Redo(TrussLayout.Supported(_spec.Geometry, v)), 110, false), pick)));
        // Shows which supports the span came from, under the span row.
        if (sourced) span.Children.Add(RebarForm.Note(_source!.Name));
        // The overall length appears only when either end has an overhang, since otherwise it
        // equals the span.
        if (g.OverhangAMm > 0 || g.OverhangBMm > 0)
            span.Children.Add(RebarForm.Row("Overall", RebarForm.Value($"{g.SpanMm:#,0} mm (with overhangs)")));

        // Resolved geometry, used for a rise derived from a slope angle.
        var done = TrussTopology.Resolve(g);
        // The label changes by type: Mono measures the high end, and Flat calls its rise a depth.
        var riseLabel = g.Type == TrussType.Mono ? "High-end rise" : g.Type == TrussType.Flat ? "Depth" : "Rise";
        // The horizontal run from the start to the high point: the full span for Mono, the first
        // hip break for a valid Hip, the apex station for other valid apex types, and half the
        // span otherwise.
        var runToHigh = g.Type == TrussType.Mono ? g.SpanMm : g.Type == TrussType.Hip && TrussTopology.Check(g).Count == 0
                ? stations[TrussTopology.HipBreaks(g, stations).Item1] :
            TrussTopology.HasApex(g.Type) && TrussTopology.Check(g).Count == 0 ? stations[TrussTopology.Apex(g, stations)] : g.SpanMm / 2;
        // The slope implied by the resolved rise over that run; for example, a rise of 2,400 over
        // a 6,000 run gives about 21.8°.
        var angle = Math.Atan2(done.RiseMm, runToHigh) * 180 / Math.PI; // what a Slope of zero comes out as

        // Warren, Pratt, bowstring and level-chord trusses are set by their rise only.
        if (g.Type is TrussType.Warren or TrussType.Bowstring or TrussType.Arch or TrussType.Flat)
        {
            // These types take a rise only; setting it also clears any stored slope, so the rise
            // is what counts.
            span.Children.Add(RebarForm.Row(riseLabel, RebarForm.Num(g.RiseMm, "mm", v => Redo(_spec.Geometry with { RiseMm = v, SlopeDeg = 0 }), 110, false)));
        }
        else
        {
            // A positive slope means the angle drives the rise; zero means the rise is entered
            // directly.
            var byangle = g.SlopeDeg > 0;
            // Switching modes converts the current value, so the shape does not jump.
            span.Children.Add(RebarForm.Row("Slope by", new KitSwitch(
                [
                    ("angle", new TextBlock { Text = "Angle", VerticalAlignment = VerticalAlignment.Center }),
                    ("rise", new TextBlock { Text = "Rise", VerticalAlignment = VerticalAlignment.Center })
                ],
                byangle ? "angle" : "rise",
                k =>
                {
                    TrussGeometry m;
                    if (k == "angle")
                    {
                        // Snaps to the nearest half degree, so the rise barely moves; for example,
                        // 21.8° becomes 22.0°.
                        m = _spec.Geometry with { SlopeDeg = Math.Round(angle * 2) / 2 }; // half degree — keeps the rise you were at
                    }
                    else
                    {
                        // angle → its rise at this span
                        m = _spec.Geometry with { RiseMm = Math.Round(TrussTopology.Resolve(_spec.Geometry).RiseMm), SlopeDeg = 0 };
                    }

                    // A refill is needed because the rows under the switch swap between a slope
                    // box and a rise box.
                    Redo(m, refill: true);
                }, false).Element));
            // In angle mode the slope is editable and the rise is shown read-only from the
            // resolved geometry.
            if (byangle)
            {
                span.Children.Add(RebarForm.Row("Slope", RebarForm.Num(g.SlopeDeg, "°",
                    v =>
                    {
                        // Angles of 89° and over are ignored.
                        if (v < 89) Redo(_spec.Geometry with { SlopeDeg = v });
                    }, 110, false)));
                // The rise row is read-only here because the angle drives it.
                span.Children.Add(RebarForm.Row(riseLabel, RebarForm.Value($"{done.RiseMm:#,0} mm (from the angle)")));
            }
            else
            {
                // In rise mode the rise is typed and the slope is shown read-only, worked out from
                // the rise.
                span.Children.Add(RebarForm.Row(riseLabel, RebarForm.Num(g.RiseMm, "mm", v => Redo(_spec.Geometry with { RiseMm = v }), 110, false)));
                span.Children.Add(RebarForm.Row("Slope", RebarForm.Value($"{angle:0.0}° (from the rise)")));
            }
        }

        page.Children.Add(RebarForm.Group(number + ".2", "Main sizes", span));

        // The overhang group, one row per end.
        var hang = new StackPanel();
        // The A and B rows share this code; side picks which overhang each handler changes.
        foreach (var side in new[] { "A", "B" })
        {
            // Starting value from the snapshot; it decides whether the switch shows Yes and
            // whether a number box follows.
            var current = side == "A" ? g.OverhangAMm : g.OverhangBMm;
            // Turning an overhang on gives one panel's width (or 600 on an Arch); turning it off
            // gives 0.
            var toggled = new KitSwitch(
                [
                    ("none", new TextBlock { Text = "None", VerticalAlignment = VerticalAlignment.Center }),
                    ("some", new TextBlock { Text = "Yes", VerticalAlignment = VerticalAlignment.Center })
                ],
                current > 0 ? "some" : "none", k =>
                {
                    // On: a bowstring's wing is 600; every other truss's overhang is one panel. Off: none.
                    var v = k == "some" ? (_spec.Geometry.Type == TrussType.Arch ? 600.0 : PanelMm()) : 0;
                    if (side == "A") SetOverhangs(v, _spec.Geometry.OverhangBMm);
                    else SetOverhangs(_spec.Geometry.OverhangAMm, v);
                }, false);
            // The row holds the switch, plus a number box when an overhang is already set.
            var rows = new List<UIElement> { toggled.Element };
            // The number box exists only when the overhang is positive, which is why SetOverhangs
            // refills when the count of overhung ends changes.
            if (current > 0)
                rows.Add(RebarForm.Num(current, "mm", v =>
                {
                    if (side == "A") SetOverhangs(v, _spec.Geometry.OverhangBMm);
                    else SetOverhangs(_spec.Geometry.OverhangAMm, v);
                }, 110, false));
            // A is labelled as the start and B as the end.
            hang.Children.Add(RebarForm.Row(side == "A" ? "A start" : "B end", RebarForm.Line(rows.ToArray())));
        }

        // The note depends on the type: Arch wings run out past the supports, while other
        // overhangs are a panel of their own.
        hang.Children.Add(RebarForm.Note(g.Type == TrussType.Arch
            ? "The bottom arc ends on the support, then runs out level · the top arc runs on to the tip · the tip plumb — measured level from the support · A = the first support picked"
            : "Past the support — an overhang is a panel of its own, the support at a node · A = the first support picked"));

        // The group title says wings for Arch and overhangs for every other type.
        page.Children.Add(RebarForm.Group(number + ".3", g.Type == TrussType.Arch ? "Wings past the supports" : "Overhangs past the supports", hang));

        // The panel layout group.
        var panels = new StackPanel();
        // Fixed-panel types get only a note, because their nodes scale with the span.
        if (TrussTopology.FixedPanels(g.Type))
        {
            panels.Children.Add(RebarForm.Note(TypeName(g.Type) + " has fixed panels — its nodes scale with the span"));
        }
        else
        {
            // The current panel mode: own widths when a non-empty list is stored, max when
            // MaxPanelMm is positive, and equal otherwise.
            var how = g.SpacingsMm is { Count: > 0 } ? "own" : g.MaxPanelMm > 0 ? "max" : "equal";
            (string, UIElement)[] own = g.Type == TrussType.Arch
                ? []
                : [("own", new TextBlock { Text = "Own widths", VerticalAlignment = VerticalAlignment.Center })];
            // Arch does not get the own widths option; equal and max are always offered.
            panels.Children.Add(RebarForm.Row("Panels by", new KitSwitch(
                [
                    ("equal", new TextBlock { Text = "Equal count", VerticalAlignment = VerticalAlignment.Center }),
                    ("max", new TextBlock { Text = "Max spacing", VerticalAlignment = VerticalAlignment.Center }),
                    .. own
                ],
                how,
                k =>
                {
                    // Each mode starts from values that reproduce the present layout, so switching
                    // mode alone does not move the nodes.
                    var geo = _spec.Geometry;
                    // The current inner panel count that the max and equal options start from.
                    var inner = geo.InnerPanels;
                    TrussGeometry m;
                    switch (k)
                    {
                        // Own widths: a switch that copies the current station gaps.
                        case "own":
                            // Start from what the panel lines already are, so the field has real numbers to edit.
                            m = geo with
                            {
                                SpacingsMm = TrussTopology.Stations(geo).Zip(TrussTopology.Stations(geo).Skip(1),
                                    (x0, x1) => Math.Round(x1 - x0, 1)).ToList(),
                                MaxPanelMm = 0
                            };
                            // The own widths case is done.
                            break;
                        // Max spacing: a switch that starts from the current panel width rounded
                        // up.
                        case "max":
                            // A span-derived start the engineer can tighten: equal panels, none wider than this.
                            m = geo with
                            {
                                SpacingsMm = null,
                                MaxPanelMm = Math.Ceiling(geo.BetweenSupportsMm / inner / 100.0) * 100,
                                ApexStation = null
                            };
                            // The max spacing case is done.
                            break;
                        // Equal count, the default branch.
                        default:
                            // Equal against the number on screen, so turning on equal never renumbers the panels.
                            m = geo with { SpacingsMm = null, MaxPanelMm = 0, Panels = inner, ApexStation = null };
                            // The equal count case is done.
                            break;
                    }

                    // A refill is needed because each mode shows different rows below.
                    Redo(m, refill: true);
                }, false).Element));

            // Panel width is a consequence, not an input.
            var width = $"{g.BetweenSupportsMm / g.InnerPanels:#,0.#} mm" +
                        (g.OverhangAMm > 0 || g.OverhangBMm > 0 ? " (between supports · overhangs apart)" : "");
            // Equal mode shows a preset switch and a free count box side by side.
            if (how == "equal")
            {
                // A menu of the practical counts with the exact number beside it — the menu picks, the number edits.
                var menu = new List<(string, UIElement)>();
                // The presets 4 to 12. A count that is not among them leaves no preset chosen,
                // while the exact box still shows it.
                menu.AddRange(new[] { 4, 6, 8, 10, 12 }.Select(n => (n.ToString(CultureInfo.InvariantCulture), (UIElement)new TextBlock
                {
                    Text = n.ToString(CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center
                })));
                // The key string is parsed back into the count; ApexStation is cleared because
                // node indexes shift.
                var count = new KitSwitch(menu.ToArray(), g.Panels.ToString(CultureInfo.InvariantCulture),
                    k => Redo(_spec.Geometry with { Panels = int.Parse(k, CultureInfo.InvariantCulture), ApexStation = null }, refill: true), false);
                // Only whole numbers from 2 to 60 are accepted; other input is ignored and the
                // stored count stays.
                var exact = RebarForm.Num(g.Panels, "panels", v =>
                {
                    if (v >= 2 && v <= 60 && Math.Abs(v - Math.Round(v)) < 1e-9)
                        Redo(_spec.Geometry with { Panels = (int)v, ApexStation = null });
                }, 90, false);
                // The preset switch, the word "or" and the exact box share one row.
                panels.Children.Add(RebarForm.Row("Panels", RebarForm.Line(count.Element, RebarForm.Word("or"), exact)));
                // The derived panel width is shown read-only under the count.
                panels.Children.Add(RebarForm.Row("Panel width", RebarForm.Value(width)));
            }
            else if (how == "max")
            {
                // Max mode: the width limit is editable and the resulting count and width are
                // read-only.
                panels.Children.Add(RebarForm.Row("At most", RebarForm.Num(g.MaxPanelMm, "mm", v =>
                    Redo(_spec.Geometry with { MaxPanelMm = v, ApexStation = null }), 110, false)));
                // The resulting count and width, read-only.
                panels.Children.Add(RebarForm.Row("Gives",
                    RebarForm.Value($"{g.InnerPanels} panels @ {width}")));
                // Notes that panels are equal and capped at the limit, and that a new span gives a
                // new count.
                panels.Children.Add(RebarForm.Note(
                    "Equal panels between the supports, none wider than this · shapes with a middle apex round to an even count · a new span = a new count"));
            }
            else
            {
                // Own mode: the widths are shown comma-separated; the list exists here because own
                // mode needs a non-empty SpacingsMm.
                var text = Kit.Field(string.Join(", ", g.SpacingsMm!.Select(s => s.ToString("0.#", CultureInfo.InvariantCulture))), 420);
                var sum = RebarForm.Note("");
                // Marks the total as valid when it is within 1 mm of the overall SpanMm and every
                // width is positive. An unparsable entry arrives as NaN, which fails both tests.
                void Check(IReadOnlyList<double> list)
                {
                    var total = list.Sum();
                    // Checked against the overall span, overhangs included.
                    var ok = Math.Abs(total - _spec.Geometry.SpanMm) <= 1 && list.All(v => v > 0);
                    sum.Text = $"{list.Count} panels · {total:#,0.#} mm of the {_spec.Geometry.SpanMm:#,0.#} span" + (ok ? " ✓" : " — must equal the span");
                    sum.Foreground = ok ? Kit.Brush("Mute") : Kit.Brush("DangerText");
                }

                // Validates the stored list once, so the note is filled when the page opens.
                Check(g.SpacingsMm!);
                // Commas, spaces and semicolons all separate entries; empty pieces are dropped.
                text.TextChanged += (_, _) =>
                {
                    var parts = text.Text.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries);
                    var list = new List<double>();
                    foreach (var p in parts)
                        list.Add(double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN);
                    Check(list);
                    // Any list of two or more entries is stored, whether or not it passes the
                    // check; the preview and Create then rely on TrussTopology.Check.
                    if (list.Count >= 2)
                        Redo(_spec.Geometry with { SpacingsMm = list, ApexStation = null });
                };
                // The widths box and its running total go in the panels group.
                panels.Children.Add(RebarForm.Row("Panel widths", text));
                panels.Children.Add(sum);
            }
        }

        // The panels group is numbered .4.
        page.Children.Add(RebarForm.Group(number + ".4", "Panels", panels));

        // Ends the method; the local functions below are reached only through calls.
        return;

        // Sets both overhangs at once, keeps the span between supports by adding them to the
        // overall length, and clears own widths and the apex because the node set changes.
        void SetOverhangs(double a, double b)
        {
            var geo = _spec.Geometry;
            // Counts how many ends had an overhang before the change.
            var before = (geo.OverhangAMm > 0 ? 1 : 0) + (geo.OverhangBMm > 0 ? 1 : 0);
            // Counts how many ends have one after it.
            var after = (a > 0 ? 1 : 0) + (b > 0 ? 1 : 0);
            // A refill only when an end gains or loses its overhang, since only then does a number
            // box appear or vanish; editing a length keeps focus.
            Redo(geo with { OverhangAMm = a, OverhangBMm = b, SpanMm = geo.BetweenSupportsMm + a + b, SpacingsMm = null, ApexStation = null }, before != after);
        }

        // A newly-extended end is one panel — the span between supports ÷ panels, rounded to the mm.
        double PanelMm() => Math.Round(_spec.Geometry.BetweenSupportsMm / _spec.Geometry.InnerPanels);
    }

    /// <summary>
    /// One group per member role, numbered in enum order, each with a shape switch, a size
    /// dropdown, an optional flip and a weight note.
    /// </summary>
    private void FillMembers(StackPanel page, int number)
    {
        // The running sub-number for the member groups.
        var n = 1;
        // One group per role, in enum order.
        foreach (var role in Enum.GetValues<TrussRole>())
        {
            // The section and options this role uses now.
            var part = _spec.Part(role);

            // The controls for one role's group.
            var body = new StackPanel();

            // The shape of this member's cross-section: a closed tube, a channel, a rail, or custom.
            var shapeSwitch = new KitSwitch(Shapes.Select(sh => (sh.ToString(), ShapeIcon(sh))).ToList(),
                part.Section.Shape.ToString(), k =>
                {
                    // Custom draws from the sections loaded in the file, while the other shapes
                    // use the built-in catalogue of that shape.
                    var shape = Enum.Parse<FramingShape>(k);
                    var list = shape == FramingShape.Custom ? _customs : FramingProfiles.Standard(shape);
                    // Keeps the depth close: the first section at least as deep as the current
                    // one, capped at 75 mm, with 0.1 mm slack, or else the first section. For
                    // example, a current depth of 100 looks for the first at 74.9 or more.
                    var pick = list.FirstOrDefault(s => s.HMm >= Math.Min(_spec.Part(role).Section.HMm, 75) - 0.1) ?? list.FirstOrDefault();
                    if (pick != null)
                    {
                        Choose(pick);
                        return;
                    }

                    // With no section to pick, the page is rebuilt from the unchanged spec, so the
                    // switch goes back to the old shape, and an error status explains why.
                    _bench.Fill();
                    SetStatus("This file has no Structural Framing to use as Custom — load a framing family first", true);
                }, false);
            // Narrows the cards of this switch so all seven shape icons fit on one row.
            foreach (var card in shapeSwitch.Panel.Children.OfType<Border>())
                card.Padding = new Thickness(7, 0, 7, 0);
            // The shape switch row for this role.
            body.Children.Add(RebarForm.Row("Shape", shapeSwitch.Element));

            // Whether the role uses a framing family from the file instead of a catalogue size.
            var custom = part.Section.Shape == FramingShape.Custom;
            // The sizes offered in the dropdown: file sections for Custom, the catalogue for that
            // shape otherwise.
            var choices = custom ? _customs : FramingProfiles.Standard(part.Section.Shape);

            // The dropdown lists names only and preselects the current one; picks are looked up
            // back in choices by name.
            var box = Kit.Dropdown(choices.Select(c => c.Name).ToList(), part.Section.Name, 250);
            box.SelectionChanged += (_, _) =>
            {
                // Returns early when the name matches the stored one, which is the case when the
                // dropdown is refilled by code.
                if (box.SelectedItem is not string name || name == _spec.Part(role).Section.Name) return;
                // Looks the picked name up in the offered sections and applies it.
                if (choices.FirstOrDefault(c => c.Name == name) is { } pick) Choose(pick);
            };
            // The row is labelled Family Framing for Custom and Size otherwise.
            body.Children.Add(RebarForm.Row(custom ? "Family Framing" : "Size", box));

            // The flip switch is offered for the open sections; it sets Flip, which Scene also
            // uses to reverse the member's out direction.
            if (part.Section.Shape is FramingShape.Angle or FramingShape.Channel or FramingShape.Channel)
                body.Children.Add(RebarForm.Row("Open side", new KitSwitch(
                    [
                        ("auto", new TextBlock { Text = "Front", VerticalAlignment = VerticalAlignment.Center }),
                        ("flip", new TextBlock { Text = "⇄ Back", VerticalAlignment = VerticalAlignment.Center })
                    ],
                    part.Flip ? "flip" : "auto",
                    key => Set(_spec.With(role, _spec.Part(role) with { Flip = key == "flip" })), false).Element));
            // Weight per metre from the catalogue, shown in the note for catalogue sections.
            var kg = FramingProfiles.KgPerMetre(part.Section);
            // Custom sections carry no weight, so the note says so instead of showing kg/m.
            body.Children.Add(RebarForm.Note(custom
                ? $"Structural Framing of this file · {part.Section.BMm:0.#} × {part.Section.HMm:0.#} mm · no weight"
                : $"{part.Section.HMm:0.#} mm deep in the truss plane · {part.Section.BMm:0.#} mm wide · {kg:0.00} kg/m"));

            // The group number is the page number, a dot and the role index; for example, page 4
            // gives 4.1 to 4.4.
            page.Children.Add(RebarForm.Group(number + "." + n++, RoleName(role).En, body,
                RolePicture(role, 90), null, RoleName(role).Thai));
            // Skips past the local function to the next role.
            continue;

            // Sets the chosen profile for this role, matched to the section catalogue.
            void Choose(FramingSection pick)
            {
                // Stores the catalogue match of the pick, not the pick itself, and refills so the
                // dropdown list follows the new shape.
                Set(_spec.With(role, _spec.Part(role) with { Section = FramingProfiles.Match(pick) }), refill: true);
            }
        }

        // Reminds that all pieces of a role share one section.
        page.Children.Add(RebarForm.Note("Every piece of a part shares its section · change single pieces later by their Revit type (plain Structural Framing)"));
    }

    /// <summary>The cross-section of a profile as a simple icon.</summary>
    internal static UIElement ShapeIcon(FramingShape shape)
    {
        // English and Thai captions for the tooltip; Custom is the fallback for any other shape.
        var (name, thai) = shape switch
        {
            FramingShape.Box => ("Box", "เหล็กกล่อง"),
            FramingShape.Round => ("Round", "ท่อกลม"),
            FramingShape.Angle => ("Angle", "เหล็กฉาก"),
            FramingShape.Channel => ("C Channel", "เหล็กตัวซี"),
            FramingShape.HBeam => ("H Beam", "เหล็กเอช"),
            FramingShape.IBeam => ("I Beam", "เหล็กไอ"),
            _ => ("Custom", "Structural Framing ในไฟล์")
        };
        // The visual drawn inside the icon.
        FrameworkElement visual;
        // Custom is drawn as a dashed square with a plus, instead of a real profile.
        if (shape == FramingShape.Custom)
        {
            visual = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M1,1 H15 V15 H1 Z M5,8 H11 M8,5 V11"),
                Width = 16,
                Height = 16,
                StrokeThickness = 1.4,
                StrokeDashArray = [2, 1.5],
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            // Sample sections sized only for the icon, since the Path stretches them to 16 px.
            // Angle, Channel and IBeam get their own proportions; the rest share a 40×40 sample.
            var s = shape == FramingShape.Angle
                ? new FramingSection(shape, 40, 40, 7, 0, null)
                : shape == FramingShape.Channel ? new FramingSection(shape, 40, 24, 5, 9, null) :
                shape == FramingShape.IBeam ? new FramingSection(shape, 40, 24, 6, 0, null) :
                new FramingSection(shape, 40, 40, 6, 0, null);
            // Even-odd filling turns an inner loop, such as a tube's bore, into a hole.
            var geometry = new PathGeometry { FillRule = FillRule.EvenOdd };
            // Each outline loop becomes one closed figure.
            foreach (var loop in FramingProfiles.Loops(s))
            {
                // y is negated because profile coordinates point up and the screen's point down.
                var figure = new PathFigure { IsClosed = true, StartPoint = new Point(loop[0].Item1, -loop[0].Item2) };
                // Adds the remaining points of the loop as straight segments.
                foreach (var p in loop.Skip(1))
                    figure.Segments.Add(new LineSegment(new Point(p.Item1, -p.Item2), true));
                // Adds the closed loop to the geometry.
                geometry.Figures.Add(figure);
            }

            // The profile is stretched uniformly into a 16 px icon.
            visual = new System.Windows.Shapes.Path
            {
                Data = geometry, Stretch = Stretch.Uniform, Width = 16, Height = 16, StrokeThickness = 1.4,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // The tooltip shows the English name and then the Thai one, lighter and smaller.
        var tip = new TextBlock();
        tip.Inlines.Add(new Run(name));
        tip.Inlines.Add(new Run("  " + thai) { FontSize = 11, FontWeight = FontWeights.Light, Foreground = Kit.Brush("Mute") });
        // The transparent background makes the whole padded area catch the mouse and show the
        // tooltip.
        var wrap = new Border
        {
            Child = visual, Background = Brushes.Transparent, Padding = new Thickness(2, 3, 2, 3), ToolTip = tip
        };
        // The English name is the accessible name.
        System.Windows.Automation.AutomationProperties.SetName(wrap, name);
        return wrap;
    }

    /// <summary>Each role's English name and its Thai name.</summary>
    public static (string En, string Thai) RoleName(TrussRole role) => role switch
    {
        TrussRole.TopChord => ("Top Chord", "คอร์ดบน"),
        TrussRole.BottomChord => ("Bottom Chord", "คอร์ดล่าง"),
        TrussRole.Vertical => ("Vertical Web", "เหล็กแนวตั้ง"),
        _ => ("Diagonal Web", "เหล็กทแยง")
    };

    /// <summary>
    /// Runs for the legend and labels: the English name at size, then the Thai 1.5 pt smaller in
    /// muted light type.
    /// </summary>
    public static TextBlock RoleText(TrussRole role, double size = 12.5, Brush? ink = null)
    {
        // The name on the left, the meaning after it — no parentheses:
        // English the larger name, the Thai the smaller one beside it.
        var (english, thai) = RoleName(role);
        // The text block that holds both runs.
        var text = new TextBlock { FontSize = size };
        // The ink colour, or the theme ink when none is given.
        text.Foreground = ink ?? Kit.Brush("Ink");
        // Centres the text on its row.
        text.VerticalAlignment = VerticalAlignment.Center;
        // The English name at full size.
        text.Inlines.Add(new Run(english));
        // The Thai name, smaller, lighter and muted, after a space.
        text.Inlines.Add(new Run(" " + thai) { FontSize = size - 1.5, FontWeight = FontWeights.Light, Foreground = Kit.Brush("Mute") });
        // Returns the finished text.
        return text;
    }

    /// <summary>&quot;Top Chord (คอร์ดบน)&quot; — the English name, a space, the Thai in brackets.</summary>
    public static string RoleWord(TrussRole role) => $"{RoleName(role).En} ({RoleName(role).Thai})";

    /// <summary>The colour for each role — top, bottom, vertical, diagonal.</summary>
    public static System.Windows.Media.Color Colour(TrussRole role) => role switch
    {
        TrussRole.TopChord => TopColour,
        TrussRole.BottomChord => BottomColour,
        TrussRole.Vertical => VerticalColour,
        _ => DiagonalColour
    };

    /// <summary>
    /// Two groups: how web ends are cut, and a table of every node of the first truss with the
    /// members meeting it.
    /// </summary>
    private void FillNodes(StackPanel page, int number)
    {
        // ---- END CUTS — where the members meet, made in Revit ----
        var cuts = new StackPanel();
        // The cut mode switch; refill is needed because the gap row appears only when webs are not
        // coped to the chords.
        cuts.Children.Add(RebarForm.Row("Web ends", new KitSwitch(
            [
                ("chord", new TextBlock { Text = "Coped to the chords", VerticalAlignment = VerticalAlignment.Center }),
                ("gap", new TextBlock { Text = "Fixed gap from the node", VerticalAlignment = VerticalAlignment.Center })
            ],
            _spec.CutToChord ? "chord" : "gap", k => Set(_spec with { CutToChord = k == "chord" }, refill: true), false).Element));
        // The gap box is shown only in gap mode.
        if (!_spec.CutToChord)
            cuts.Children.Add(RebarForm.Row("Gap", RebarForm.Num(_spec.GapMm, "mm", v => Set(_spec with { GapMm = v }), 110, true)));

        // The note explains the chosen cut mode.
        cuts.Children.Add(RebarForm.Note(_spec.CutToChord
            ? "Webs run to the node and are coped by Revit to the chords' real faces (a pipe saddle-cut) · chords joined by Revit at the apex and ends · axes end at the nodes"
            : "Axes still end at the nodes · the steel shortened by Revit's Start/End Extension · chords joined by Revit"));
        // The cut group is numbered .1.
        page.Children.Add(RebarForm.Group(number + ".1", "End cuts", cuts));

        // ---- every node with the members meeting there ----
        var model = Models()[0];
        // The table columns are node, x, y and members meeting, with their widths.
        var table = RebarForm.Table(["Node", "x mm", "y mm", "Members meeting"], [60, 80, 70, 300]);
        // Data rows start at 1, so row 0 holds the headers.
        var row = 1;
        // Rows run left to right, and bottom to top at the same x.
        foreach (var n in model.Nodes.OrderBy(n => n.X).ThenBy(n => n.Y))
        {
            // Every member that starts or ends at this node, by id.
            var meeting = model.Members.Where(m => m.A == n.Id || m.B == n.Id).Select(m => m.Id).ToList();
            // The highlighted node is bold and orange; the others are accent-coloured links.
            var label = new TextBlock
            {
                Text = n.Id, FontWeight = n.Id == _node ? FontWeights.Bold : FontWeights.Medium,
                Foreground = n.Id == _node ? new SolidColorBrush(Color.FromRgb(224, 123, 18)) : new SolidColorBrush(RebarForm.Accent),
                Cursor = Cursors.Hand, TextDecorations = TextDecorations.Underline
            };
            // A per-row copy of the node id for the click lambda.
            var which = n.Id;
            // Toggles the highlight, forces the elevation view where it is drawn, and refills so
            // the bold row follows.
            label.MouseLeftButtonUp += (_, _) =>
            {
                // Clicking the same node again clears the highlight; the elevation shows it.
                _node = _node == which ? null : which;
                _mode = "elevation";
                _bench.Fill();
                Draw();
            };
            // Fills the four cells of this node's row.
            RebarForm.Cell(table, row, 0, label);
            // The x coordinate, in whole millimetres.
            RebarForm.Cell(table, row, 1, new TextBlock { Text = n.X.ToString("#,0", CultureInfo.InvariantCulture) });
            // The y coordinate, in whole millimetres.
            RebarForm.Cell(table, row, 2, new TextBlock { Text = n.Y.ToString("#,0", CultureInfo.InvariantCulture) });
            // The count comes first, so it stays readable when the id list is cut off.
            RebarForm.Cell(table, row, 3, new TextBlock { Text = $"{meeting.Count} · {string.Join(" ", meeting)}", TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300 });
            // Moves on to the next table row.
            row++;
        }

        // The heading carries the node and member counts.
        page.Children.Add(RebarForm.Group(number + ".2", $"Nodes ({model.Nodes.Count} nodes · {model.Members.Count} members)", table));
        // Notes the click highlight and that nodes are axis points only.
        page.Children.Add(RebarForm.Note("Click a node = highlighted in ELEVATION · nodes are where the axes meet, no plates or bolts yet (next round) · not a strength check"));
    }

    /// <summary>
    /// A settings summary and a quantity table. Without supports, both are worked out on a single
    /// sample frame.
    /// </summary>
    private void FillSummary(StackPanel page, int number)
    {
        // The geometry snapshot the summary quotes.
        var g = _spec.Geometry;
        // Falls back to one sample frame, so the quantities are never empty.
        var frames = Frames.Count > 0 ? Frames : TrussLayout.Frames(_spec, null);
        // Node and member models per frame; only the first is quoted below.
        var models = TrussLayout.Models(_spec, frames);
        // Every placed piece across all frames.
        var pieces = TrussLayout.World(_spec, frames);
        var box = new StackPanel();
        // The summary line: type, span, resolved rise, any stored slope, and the panels.
        box.Children.Add(RebarForm.Row("Truss", RebarForm.Value(
            $"{TypeName(g.Type)} · span {g.BetweenSupportsMm:#,0} · rise {TrussTopology.Resolve(g).RiseMm:#,0} mm" +
            (g.SlopeDeg > 0 ? $" ({g.SlopeDeg:0.#}°)" : "") + $" · {Panels(g)} panels")));
        // The support row names the picks, or says one sample truss is counted.
        box.Children.Add(RebarForm.Row("Support", RebarForm.Value(_source == null ? "None picked (1 sample truss counted)" : _source.Name)));
        // Shows both overhangs and the overall length, or "None".
        box.Children.Add(RebarForm.Row("Overhangs", RebarForm.Value(
            g.OverhangAMm > 0 || g.OverhangBMm > 0 ? $"A {g.OverhangAMm:#,0} · B {g.OverhangBMm:#,0} mm · overall {g.SpanMm:#,0} mm" : "None")));
        // The section in use.
        var cross = _spec.Section3;
        // The section is described by its shape, and for the paired shapes by its width and
        // level-face web.
        var sectionOf = cross.Shape switch
        {
            TrussShape.Triangle =>
                $"Triangle · {(cross.TopTwo ? "2 on top" : "1 on top")} · width {cross.WidthMm:#,0} mm · level faces {LacingWord(cross.Lacing)}",
            TrussShape.Rectangle => $"Rectangle · width {cross.WidthMm:#,0} mm · level faces {LacingWord(cross.Lacing)}",
            _ => "Simple (one plane)"
        };
        // The section row.
        box.Children.Add(RebarForm.Row("Section", RebarForm.Value(sectionOf)));
        // The piece count per truss is the total split evenly over the frames; Max(1, …) guards
        // the division.
        box.Children.Add(RebarForm.Row("Nodes / members", RebarForm.Value(
            $"{models[0].Nodes.Count} nodes · {models[0].Members.Count} members · {pieces.Count / Math.Max(1, frames.Count)} Revit pieces a truss")));
        // States how the truss sits on the supports.
        box.Children.Add(RebarForm.Row("Seating", RebarForm.Value("The steel's underside on the supports' top face")));
        // The end cut mode, or the gap in millimetres.
        box.Children.Add(RebarForm.Row("Member ends", RebarForm.Value(_spec.CutToChord ? "Coped to the chords · chords joined" : $"{_spec.GapMm:0} mm back from the node")));
        // Notes that connections are node positions only.
        box.Children.Add(RebarForm.Row("Connections", RebarForm.Value("Node positions only — no plates yet")));
        // The settings group is numbered .1.
        page.Children.Add(RebarForm.Group(number + ".1", "Settings", box));

        // ---- quantities ----
        var q = TrussQuantities.Of(_spec, frames);
        // The table columns with their widths.
        var table = RebarForm.Table(["Part", "Section", "Pcs", "Axis m", "Cut m", "kg/m", "Weight kg"], [98, 150, 34, 56, 62, 48, 74]);
        // Data rows start at 1 below the headers.
        var row = 1;
        // One row per quantity line.
        foreach (var line in q)
        {
            // The part name is coloured with the role colour, and the Thai name is in the tooltip.
            RebarForm.Cell(table, row, 0, new TextBlock
            {
                Text = RoleName(line.Role).En, Foreground = new SolidColorBrush(Colour(line.Role)), FontWeight = FontWeights.Medium, ToolTip = RoleName(line.Role).Thai
            });
            // The section name, cut off if too long.
            RebarForm.Cell(table, row, 1, new TextBlock { Text = line.Section, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 146 });
            // The piece count.
            RebarForm.Cell(table, row, 2, new TextBlock { Text = line.Pieces.ToString("#,0", CultureInfo.InvariantCulture) });
            // The axis length in metres.
            RebarForm.Cell(table, row, 3, new TextBlock { Text = line.AxisM.ToString("#,0.00", CultureInfo.InvariantCulture) });
            // The cut length in metres.
            RebarForm.Cell(table, row, 4, new TextBlock { Text = line.CutM.ToString("#,0.00", CultureInfo.InvariantCulture) });
            // A line without kg/m shows a dash and "no data", not a zero.
            RebarForm.Cell(table, row, 5, new TextBlock { Text = line.KgPerM > 0 ? line.KgPerM.ToString("0.00", CultureInfo.InvariantCulture) : "—" });
            // Weight only when the line has kg/m.
            RebarForm.Cell(table, row, 6, new TextBlock { Text = line.KgPerM > 0 ? line.Kg.ToString("#,0.0", CultureInfo.InvariantCulture) : "no data" });
            // Moves on to the next table row.
            row++;
        }

        // Totals row
        RebarForm.Cell(table, row, 0, new TextBlock { Text = "Total", FontWeight = FontWeights.Medium });
        // The total piece count.
        RebarForm.Cell(table, row, 2, new TextBlock { Text = q.Sum(x => x.Pieces).ToString("#,0", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
        // The total axis length.
        RebarForm.Cell(table, row, 3, new TextBlock { Text = q.Sum(x => x.AxisM).ToString("#,0.00", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
        // The total cut length.
        RebarForm.Cell(table, row, 4, new TextBlock { Text = q.Sum(x => x.CutM).ToString("#,0.00", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
        // "(partly)" marks the total weight when any line has no kg/m, since those lines add
        // nothing to it.
        RebarForm.Cell(table, row, 6, new TextBlock { Text = q.Sum(x => x.Kg).ToString("#,0.0", CultureInfo.InvariantCulture) + (q.Any(x => x.KgPerM <= 0) ? " (partly)" : ""), FontWeight = FontWeights.Medium });

        // The quantity group is numbered .2.
        page.Children.Add(RebarForm.Group(number + ".2", "Members, lengths, weight", table));
        // Notes what axis and cut mean and where the weights come from.
        page.Children.Add(RebarForm.Note("Axis = node to node · cut = the steel stopped at the chords' faces (bevels not counted) · weight from the section catalog · checks the shape only, not a strength design"));
    }

    // ------------------------------------------------------------ preview ----

    private IReadOnlyList<TrussModel> Models()
    {
        // Uses the picked frames when there are any, otherwise one sample frame; callers read only
        // the first model.
        var frames = Frames.Count > 0 ? Frames : TrussLayout.Frames(_spec, null);
        return TrussLayout.Models(_spec, frames);
    }

    /// <summary>
    /// Builds the status text: geometry issues first, then the sample notice, then totals for the
    /// picked supports.
    /// </summary>
    private string Status()
    {
        // Any geometry issue takes over the status with its messages.
        var issues = TrussTopology.Check(_spec.Geometry);
        // The issue messages, joined by dots.
        if (issues.Count > 0) return string.Join(" · ", issues.Select(i => i.Message));
        // The frames on the picked supports.
        var frames = Frames;
        // With no frames the status tells the user to pick supports.
        if (frames.Count == 0) return "No supports picked — showing a sample truss · press Pick supports";
        // Every placed piece across those frames.
        var world = TrussLayout.World(_spec, frames);
        // _source is non-null here, because Frames is empty whenever it is null.
        return $"{frames.Count} truss(es) · {world.Count:#,0} pieces · {TrussQuantities.Of(_spec, frames).Sum(q => q.AxisM):#,0.0} m · {_source!.Name}";
    }

    /// <summary>
    /// The preview column: zoom buttons and title on top, the view switch and colour legend at the
    /// bottom, and the stage filling the middle.
    /// </summary>
    private FrameworkElement Preview()
    {
        // Elevation · Section · Plan · 3D — the same layout, drawn four ways.
        var switcher = new KitSwitch(
            [
                ("elevation", new TextBlock { Text = "ELEVATION", VerticalAlignment = VerticalAlignment.Center }),
                ("section", new TextBlock { Text = "SECTION", VerticalAlignment = VerticalAlignment.Center }),
                ("plan", new TextBlock { Text = "PLAN", VerticalAlignment = VerticalAlignment.Center }),
                ("3d", new TextBlock { Text = "3D", VerticalAlignment = VerticalAlignment.Center })
            ],
            _mode, k =>
            {
                // A mode change resets the zoom, since each view has its own scale.
                _mode = k;
                _zoom.Matrix = Matrix.Identity;
                Draw();
            }, false);
        // Kept so Draw can sync the switch to _mode.
        _modeSwitch = switcher;

        // Zoom controls above the drawing: + / − and Fit, so the drawing can be framed without
        // discovering the wheel-zoom / drag-pan by trial.
        var zoom = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // − and + zoom by 0.8 and 1.25 about the canvas centre, and the two undo each other
        // exactly.
        var minus = RebarForm.Small("−", () => ZoomBy(0.8), false);
        var plus = RebarForm.Small("+", () => ZoomBy(1.25), false);
        // Fit resets the 2D matrix; the 3D view is redrawn to fit itself.
        var fit = RebarForm.Small("Fit", () =>
        {
            _zoom.Matrix = Matrix.Identity;
            // The 3D camera fits itself when drawn — redrawing it is the whole fit.
            if (_mode == "3d") Draw();
        }, false);
        // The zoom buttons side by side.
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        // Adds the plus, minus and Fit buttons in that order.
        controls.Children.Add(plus);
        controls.Children.Add(minus);
        controls.Children.Add(fit);
        // The buttons dock right, and the title and sample tag take the rest of the strip.
        DockPanel.SetDock(controls, Dock.Right);
        zoom.Children.Add(controls);
        // The title and the sample tag side by side.
        zoom.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { _title, _sample }
        });

        // One coloured swatch and name per role.
        var legend = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // One legend item per role, in enum order.
        foreach (var role in Enum.GetValues<TrussRole>())
        {
            // The swatch and name for one role.
            var one = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 2) };
            // A short bar in the role colour.
            one.Children.Add(new Border
            {
                Width = 16, Height = 4, Background = new SolidColorBrush(Colour(role)),
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(2)
            });
            // The role name in muted text.
            one.Children.Add(RoleText(role, 12, Kit.Brush("Mute")));
            // Adds the item to the legend.
            legend.Children.Add(one);
        }

        // The view switch on the right, the colour legend beside it.
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The view switch docks right, and the legend takes the rest of the strip.
        DockPanel.SetDock(switcher.Element, Dock.Right);
        row.Children.Add(switcher.Element);
        row.Children.Add(legend);

        // The outer panel that stacks the strips around the stage.
        var top = new DockPanel();
        // The zoom strip goes on top and the view strip at the bottom.
        DockPanel.SetDock(zoom, Dock.Top);
        DockPanel.SetDock(row, Dock.Bottom);
        // Adds the two strips before the stage.
        top.Children.Add(zoom);
        top.Children.Add(row);
        // The last child of a DockPanel fills the space left over.
        top.Children.Add(_stage); // last, so it fills what's left
        // Returns the finished preview column.
        return top;
    }

    /// <summary>Narrower or wider on screen — from the drawing's centre.</summary>
    private void ZoomBy(double f)
    {
        // Scales the shared matrix about the canvas centre.
        var m = _zoom.Matrix;
        m.ScaleAt(f, f, _canvas.ActualWidth / 2, _canvas.ActualHeight / 2);
        _zoom.Matrix = m;
    }

    /// <summary>
    /// The full refresh: the view switch, the title and sample tag, the stage content, the Create
    /// label and enabled state, and the status.
    /// </summary>
    private void Draw()
    {
        // The geometry snapshot the title reads.
        var g = _spec.Geometry;
        // Keeps the view switch in step with _mode.
        _modeSwitch?.Choose(_mode);
        // Own widths count by list length; otherwise InnerPanels is used, as in Panels.
        _title.Text = "Preview — " + TypeName(g.Type) + (TrussTopology.FixedPanels(g.Type) ? "" : $" · {(g.SpacingsMm?.Count ?? g.InnerPanels)} panels");
        // Whether supports are picked.
        var sourced = _source != null;
        // The sample tag says which case applies.
        _sample.Text = sourced ? "· on the supports picked" : "· sample (no supports picked)";
        // The sample tag is amber while no supports are picked, to flag a sample.
        _sample.Foreground = sourced ? Kit.Brush("Mute") : new SolidColorBrush(Color.FromRgb(178, 107, 0));

        // 3D puts the 3D element on the stage and hands it a new scene.
        if (_mode == "3d")
        {
            // The 3D element replaces the canvas on the stage.
            _stage.Content = _view3D.Element;
            // A null scene clears the 3D view.
            _view3D.Show(Scene());
        }
        else
        {
            // The canvas goes on the stage for the 2D views.
            _stage.Content = _canvas;
            // Draws whichever 2D view _mode selects.
            Draw2D();
        }

        // Create shows how many trusses will be made — greyed out while the settings are broken.
        var issues = TrussTopology.Check(_spec.Geometry);
        // Broken settings count as zero trusses, and so does a sample with no supports.
        var count = issues.Count == 0 ? Frames.Count : 0;
        // Create shows the number of trusses when there are any.
        _bench.Create.Content = count == 0 ? "Create" : $"Create {count:#,0}";
        // Create is enabled only when at least one truss would be made.
        _bench.Create.IsEnabled = count > 0;
        // Issues mark the status as a problem.
        _bench.SetStatus(Status(), issues.Count > 0);
    }

    /// <summary>
    /// Clears both layers and re-adds _ink to the canvas before drawing the chosen view into it.
    /// </summary>
    private void Draw2D()
    {
        // Empties the canvas.
        _canvas.Children.Clear();
        // Empties the zoomed layer.
        _ink.Children.Clear();
        // _ink must be re-added each time, because the canvas was just cleared.
        _canvas.Children.Add(_ink);
        // Below 40 px in either direction, the canvas is too small to lay out; the margins alone
        // would make the scale negative.
        if (_canvas.ActualWidth < 40 || _canvas.ActualHeight < 40) return;

        // The plan view.
        if (_mode == "plan")
        {
            DrawPlan();
            return;
        }

        // The section view.
        if (_mode == "section")
        {
            DrawSection();
            return;
        }

        // Anything else draws the elevation.
        DrawElevation();
    }

    // ---- 2D drawing — screen points inside _ink's zoom matrix ----

    private static Brush B(Color c) => new SolidColorBrush(c);

    /// <summary>
    /// Adds a round-capped line in screen points to the zoomed layer, dashed when a pattern is
    /// given.
    /// </summary>
    private void Line(Point a, Point b, Brush brush, double width, DoubleCollection? dash = null)
    {
        // Both ends of the line get round caps.
        _ink.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = brush, StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeDashArray = dash
        });
    }

    /// <summary>
    /// Measures the text so it can be centred on at.X, and puts its bottom edge at at.Y, so callers
    /// pass a baseline-like point.
    /// </summary>
    private void Text(string text, Point at, double size = 11, bool centre = true, Brush? brush = null)
    {
        // The text block, in theme ink unless a brush is given.
        var t = new TextBlock { Text = text, FontSize = size, Foreground = brush ?? Kit.Brush("Ink") };
        // Measured with no size limit, so DesiredSize is the natural size.
        t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Centred on at.X unless centre is false.
        Canvas.SetLeft(t, at.X - (centre ? t.DesiredSize.Width / 2 : 0));
        // The bottom edge sits at at.Y.
        Canvas.SetTop(t, at.Y - t.DesiredSize.Height);
        // Adds the text to the zoomed layer.
        _ink.Children.Add(t);
    }

    /// <summary>
    /// Adds a filled rectangle with a 1 px outline at a screen rectangle.
    /// </summary>
    private void Box(Rect r, Brush fill, Brush stroke)
    {
        // The rectangle shape with its fill and stroke.
        var rect = new System.Windows.Shapes.Rectangle { Width = r.Width, Height = r.Height, Fill = fill, Stroke = stroke, StrokeThickness = 1 };
        // Placed at the rectangle's top-left corner.
        Canvas.SetLeft(rect, r.X);
        Canvas.SetTop(rect, r.Y);
        // Adds it to the zoomed layer.
        _ink.Children.Add(rect);
    }

    /// <summary>An oblique tick — a dimension's end.</summary>
    private void Tick(Point p) => Line(new Point(p.X - 4, p.Y + 4), new Point(p.X + 4, p.Y - 4), Kit.Brush("Ink"), 1.2);

    /// <summary>A small open dot — a dimension's middle node.</summary>
    private void Dot(Point p)
    {
        // A 5 px dot centred on p, by offsetting 2.5 px each way.
        var e = new System.Windows.Shapes.Ellipse { Width = 5, Height = 5, Fill = Brushes.White, Stroke = Kit.Brush("Ink"), StrokeThickness = 1 };
        Canvas.SetLeft(e, p.X - 2.5);
        Canvas.SetTop(e, p.Y - 2.5);
        _ink.Children.Add(e);
    }

    /// <summary>The truss from the side — supports, members, nodes and dimensions.</summary>
    private void DrawElevation()
    {
        // Draws the first model only; if it reports issues, their messages are shown instead of a
        // drawing.
        var model = Models()[0]; // the form sketch is one truss, whatever count the real pick creates
        // A model with issues draws nothing but its messages.
        if (model.Issues.Count > 0)
        {
            // The messages are left-aligned near the top in the danger colour.
            Text("Fix the settings first: " + string.Join(" · ", model.Issues.Select(i => i.Message)), new Point(16, 30), 12.5, centre: false,
                brush: Kit.Brush("DangerText"));
            // Stops before any drawing.
            return;
        }

        // The first model's own geometry.
        var g = model.Geometry;
        // The canvas width and height that the scale is fitted into.
        var w = _canvas.ActualWidth;
        var h = _canvas.ActualHeight;
        // One scale for both directions, fitted within margins of 40 px left, 64 px right for the
        // rise dimension, 30 px top and 100 px bottom for the span dimensions. Max(1, …) guards a
        // zero height.
        var k = Math.Min((w - 40 - 64) / g.SpanMm, (h - 30 - 100) / Math.Max(1, model.Nodes.Max(n => n.Y)));
        // Scale first, then centre the whole thing in the space left.
        var ox = 40 + (w - 40 - 64 - g.SpanMm * k) / 2;
        // Puts y = 0 where the truss sits centred vertically. For example, w 800, h 500, span
        // 12,000 and height 2,400 give k ≈ 0.058, ox 40 and oy ≈ 284.6.
        var oy = 30 + model.Nodes.Max(n => n.Y) * k + (h - 30 - 100 - model.Nodes.Max(n => n.Y) * k) / 2;
        // Model to screen, flipping y so the model's upward direction is up on screen.
        Point P(double x, double y) => new(ox + x * k, oy - y * k);

        // The current module key; node labels are drawn only on the Nodes page.
        var mark = _bench.Module;

        // Supports — the picked point each side, and the pad that rests there
        var orange = Color.FromRgb(224, 123, 18);
        // The support positions along the span.
        var (supportA, supportB) = TrussBearing.Supports(g);
        // One pad per support, labelled A or B.
        foreach (var (x, side) in new[] { (supportA, "A"), (supportB, "B") })
        {
            // A support with no bearing found on the model is skipped.
            if (TrussBearing.At(model, _spec, x) is not { } bear) continue;
            // The pad spans 150 mm each side of the support point and is never narrower than 10 px
            // each side.
            var pad = Math.Max(10, 150 * k);
            // The pad's top edge sits at the first bearing value minus the second.
            var at = P(x, bear.Item1 - bear.Item2);
            // A translucent orange pad with an orange outline.
            Box(new Rect(at.X - pad, at.Y, pad * 2, 20), new SolidColorBrush(Color.FromArgb(64, orange.R, orange.G, orange.B)), B(orange));
            // The support label sits under the pad.
            Text("Support " + side, new Point(at.X, at.Y + 33), 10, brush: B(orange));
        }

        // Members, webs first so the chords are drawn over them.
        foreach (var role in new[] { TrussRole.Vertical, TrussRole.Diagonal, TrussRole.BottomChord, TrussRole.TopChord })
        {
            // Each piece is drawn at its cut length; a bowstring arc is drawn as its separate runs.
            foreach (var p in TrussTopology.Pieces(model).Where(p => p.Role == role).SelectMany(p => p.Arc
                         ? p.Members.Select(id => model.Members.First(m => m.Id == id)).Select(m =>
                             new TrussPiece(m.Id, m.Role, model.Node(m.A).X, model.Node(m.A).Y, model.Node(m.B).X, model.Node(m.B).Y, [m.Id],
                                 null, null, null, null))
                         : [p]))
            {
                // Setbacks from each end, so each bar is drawn at cut length, not node to node.
                var (li, lo) = _spec.Cuts(model, p); // what the steel stops short at each end
                // The piece length, kept above zero so the division below is finite.
                var lu = Math.Max(p.Length, 1e-9);
                // ex and ey form the unit direction from end A to end B.
                var ex = (p.Bx - p.Ax) / lu;
                var ey = (p.By - p.Ay) / lu;
                // Half the member depth in model units, never less than 1.2 px on screen, so thin
                // webs stay visible at any zoom.
                var hw = Math.Max(1.2 / k, _spec.Part(role).Section.HMm / 2); // its own tube, on screen as on the ground
                // The perpendicular offset (−ey, ex) scaled to half the depth.
                var nx = -ey * hw;
                var ny = ex * hw;
                // The ends after the setbacks.
                var ax = p.Ax + ex * li;
                var ay = p.Ay + ey * li;
                var bx = p.Bx - ex * lo;
                var by = p.By - ey * lo;
                // A piece touching the highlighted node is drawn orange instead of in its role
                // colour.
                var ink = _node != null && p.Members.Any(id =>
                {
                    // Finds the member to test its end nodes against the highlight.
                    var m = model.Members.First(x => x.Id == id);
                    return m.A == _node || m.B == _node;
                })
                    ? orange
                    : Colour(role);
                // Draws the bar as a quad; its outline is the fill colour darkened to 70%.
                _ink.Children.Add(new System.Windows.Shapes.Polygon
                {
                    Points =
                    [
                        P(ax + nx, ay + ny), P(bx + nx, by + ny), P(bx - nx, by - ny),
                        P(ax - nx, ay - ny)
                    ],
                    Fill = B(ink), Stroke = B(Color.FromRgb((byte)(ink.R * 0.7), (byte)(ink.G * 0.7), (byte)(ink.B * 0.7))),
                    StrokeThickness = 0.6
                });
            }
        }

        // Nodes
        foreach (var n in model.Nodes)
        {
            // The clicked node gets a larger orange dot.
            var highlighted = n.Id == _node; // the node clicked on the Nodes page
            // The dot radius in pixels.
            var r = highlighted ? 6.0 : 3.6;
            // Highlighted dots are larger, thicker and orange-filled; the others are white with
            // ink outlines.
            var e = new System.Windows.Shapes.Ellipse
            {
                Width = r * 2, Height = r * 2,
                StrokeThickness = highlighted ? 2 : 1.2,
                Fill = highlighted ? B(Color.FromRgb(255, 226, 184)) : Brushes.White,
                Stroke = highlighted ? B(orange) : Kit.Brush("Ink")
            };
            // Centres the dot on the node.
            Canvas.SetLeft(e, P(n.X, n.Y).X - r);
            Canvas.SetTop(e, P(n.X, n.Y).Y - r);
            // Adds the dot to the zoomed layer.
            _ink.Children.Add(e);
            // Node ids that start with 'B' are labelled below the node, and the rest above.
            if (mark == "nodes") // the node numbers are worth reading only once you're on the Nodes page
                Text(n.Id, new Point(P(n.X, n.Y).X, P(n.X, n.Y).Y + (n.Id.StartsWith('B') ? 19 : -7)), 10, brush: Kit.Brush("Mute"));
        }

        // Dimensions — the panels along the bottom, the span outside them, the rise at the right
        var nodeXs = model.Nodes
            .Where(n => Math.Abs(n.Y - model.Nodes.Where(o => Math.Abs(o.X - n.X) < 1e-6).Min(o => o.Y)) < 1e-6)
            .Select(n => n.X).Distinct().OrderBy(x => x).ToList();
        // The panel dimension line sits 50 px below y = 0, and the overall one 26 px lower.
        var dy = oy + 50;
        var dim2 = dy + 26;
        // The muted brush for the dashed leaders.
        var leader = Kit.Brush("Mute");
        // The panel dimension line across the span.
        Line(new Point(P(0, 0).X, dy), new Point(P(g.SpanMm, 0).X, dy), Kit.Brush("Ink"), 0.8);
        // For each station: a dashed leader, a tick at the ends or a dot in the middle, and the
        // gap to the next station.
        for (var i = 0; i < nodeXs.Count; i++)
        {
            // The station's screen x.
            var x = P(nodeXs[i], 0).X;
            // A dashed leader from below the truss to past the overall line.
            Line(new Point(x, oy + 8), new Point(x, dim2 + 4), leader, 0.5, new DoubleCollection { 3, 3 });
            if (i == 0 || i == nodeXs.Count - 1)
                Tick(new Point(x, dy)); // the two ends have a plotter tick; the middle ones only a dot
            else
                Dot(new Point(x, dy));
            // A gap's number is written only when it is wider than 26 px on screen, so labels do
            // not overlap.
            if (i + 1 < nodeXs.Count && (nodeXs[i + 1] - nodeXs[i]) * k > 26)
                Text((nodeXs[i + 1] - nodeXs[i]).ToString("#,0", CultureInfo.InvariantCulture), new Point((x + P(nodeXs[i + 1], 0).X) / 2, dy - 3), 10);
        }

        // The overall span line with ticks at both ends and the span written in the middle.
        Line(new Point(P(0, 0).X, dim2), new Point(P(g.SpanMm, 0).X, dim2), Kit.Brush("Ink"), 0.8);
        // Ticks at both ends of the overall line.
        Tick(new Point(P(0, 0).X, dim2));
        Tick(new Point(P(g.SpanMm, 0).X, dim2));
        // The span value in the middle of the overall line.
        Text(g.SpanMm.ToString("#,0", CultureInfo.InvariantCulture), new Point((P(0, 0).X + P(g.SpanMm, 0).X) / 2, dim2 - 3), 11.5);

        // The highest node sets the rise dimension, measured from y = 0.
        var ridge = model.Nodes.OrderByDescending(n => n.Y).First();
        // The rise dimension stands 26 px right of the span's end.
        var dx = P(g.SpanMm, 0).X + 26;
        // A dashed leader from the ridge out to the rise dimension.
        Line(new Point(P(ridge.X, ridge.Y).X + 8, P(0, ridge.Y).Y), new Point(dx + 4, P(0, ridge.Y).Y), leader, 0.5, new DoubleCollection { 3, 3 });
        // The rise line from y = 0 to the ridge, with ticks at both ends.
        Line(new Point(dx, P(0, 0).Y), new Point(dx, P(0, ridge.Y).Y), Kit.Brush("Ink"), 0.8);
        // The ticks at both ends of the rise line.
        Tick(new Point(dx, P(0, 0).Y));
        Tick(new Point(dx, P(0, ridge.Y).Y));
        // The rise value, turned to read upward along the line.
        var rise = new TextBlock
        {
            Text = ridge.Y.ToString("#,0", CultureInfo.InvariantCulture), FontSize = 11.5, Foreground = Kit.Brush("Ink"),
            LayoutTransform = new RotateTransform(-90)
        };
        // Placed beside the rise line, at mid-height.
        Canvas.SetLeft(rise, dx - 18);
        Canvas.SetTop(rise, (P(0, 0).Y + P(0, ridge.Y).Y) / 2 - 16);
        // Added to the zoomed layer.
        _ink.Children.Add(rise);

        // The hint goes on the canvas itself, not on _ink, so it stays fixed in the corner while
        // the drawing zooms.
        _canvas.Children.Add(new TextBlock
        {
            Text = "ELEVATION · wheel = zoom · drag = pan · double-click = Fit", FontSize = 11,
            Foreground = Kit.Brush("Mute"), Margin = new Thickness(4, 2, 0, 0)
        });
    }

    /// <summary>From above — every chord line, top and bottom, and the supports.</summary>
    private void DrawPlan()
    {
        // Draws the first frame, or the sample frame when no supports are picked.
        var frames = Frames.Count > 0 ? Frames : TrussLayout.Frames(_spec, null);
        // The frame drawn; only the first one is shown.
        var f = frames[0];
        // The frame's own geometry if it has one, else the spec's.
        var g = f.Geometry ?? _spec.Geometry;
        // The support positions along the span.
        var (sa, sb) = TrussBearing.Supports(g);
        // The frame's two ends at y = 0, and the two support points.
        var a = f.At(0, 0);
        var b = f.At(f.SpanMm, 0);
        var sa2 = f.At(sa, 0);
        var sb2 = f.At(sb, 0);
        // The bounding box spans only the two ends of the frame.
        var pts = new[] { a, b };
        // The box edges in plan.
        var x0 = pts.Min(p => p.X);
        var x1 = pts.Max(p => p.X);
        var y0 = pts.Min(p => p.Y);
        var y1 = pts.Max(p => p.Y);
        // The canvas width and height.
        var w = _canvas.ActualWidth;
        var h = _canvas.ActualHeight;
        // Fits with 60 px margins each side. Max(1, …) keeps the scale finite when the frame runs
        // exactly along one axis and the box has no depth.
        var k = Math.Min((w - 120) / Math.Max(1, x1 - x0), (h - 120) / Math.Max(1, y1 - y0));
        // ox and oy centre the box on the canvas.
        var ox = (w - (x1 - x0) * k) / 2;
        var oy = (h - (y1 - y0) * k) / 2;
        // Plan to screen, with y flipped so it points up on screen.
        Point P(FrPt p) => new(ox + (p.X - x0) * k, h - oy - (p.Y - y0) * k);

        // Offsets across the truss for each top and bottom chord line of the section.
        var (topLines, bottomLines) = _spec.Section3.Lines();
        // Bottom chord lines not already under a top line are drawn dashed, so they show beside
        // the top ones.
        foreach (var z in bottomLines.Where(z => !topLines.Contains(z)))
        {
            // The ends of that bottom line.
            var p0 = P(f.At(0, 0, z));
            var p1 = P(f.At(f.SpanMm, 0, z));
            // A dashed bottom chord line.
            Line(p0, p1, B(Colour(TrussRole.BottomChord)), 2.5, [4, 3]);
        }

        // Top chord lines are drawn solid and heavier, over the bottom ones.
        foreach (var z in topLines)
            Line(P(f.At(0, 0, z)), P(f.At(f.SpanMm, 0, z)), B(TopColour), 4);

        // Orange for the supports.
        var orange = Color.FromRgb(224, 123, 18);
        // A 16 px square per support, labelled A or B.
        foreach (var (p, label) in new[] { (sa2, "A"), (sb2, "B") })
        {
            // The square, translucent orange with an orange outline.
            var r = new System.Windows.Shapes.Rectangle
            {
                Width = 16, Height = 16, Stroke = B(orange), Fill = new SolidColorBrush(Color.FromArgb(64, orange.R, orange.G, orange.B)),
                StrokeThickness = 1.4
            };
            // Centred on the support point.
            Canvas.SetLeft(r, P(p).X - 8);
            Canvas.SetTop(r, P(p).Y - 8);
            // Adds it to the zoomed layer.
            _ink.Children.Add(r);
            // The label sits under the square.
            Text("Support " + label, new Point(P(p).X, P(p).Y + 26), 10.5, brush: B(orange));
        }

        // The caption stays fixed on the canvas and names the span and the supports.
        _canvas.Children.Add(new TextBlock
        {
            Text = _source == null ? "PLAN — sample (no supports picked)" : $"PLAN — span {g.BetweenSupportsMm:#,0} mm between supports · {_source.Name}",
            FontSize = 11, Foreground = Kit.Brush("Mute"), Margin = new Thickness(4, 2, 0, 0)
        });
    }

    /// <summary>
    /// Names the level-face web for the summary; any unmatched value reads Zigzag.
    /// </summary>
    private static string LacingWord(TrussLacing l) => l switch
    {
        TrussLacing.Ladder => "Ladder",
        TrussLacing.Cross => "Cross X",
        _ => "Zigzag"
    };

    /// <summary>Where a chord's face sits at x (by interpolating its two nodes).</summary>
    private static double? ChordAt(TrussModel model, TrussRole role, double x)
    {
        // Skips a member that does not cover x, or has no length along x.
        foreach (var m in model.Members.Where(m => m.Role == role))
        {
            // The two ends of the member.
            var a = model.Node(m.A);
            var b = model.Node(m.B);
            // Orders the ends by x, so the range test and the interpolation work whichever way the
            // member was defined.
            if (a.X > b.X) (a, b) = (b, a);
            // Skips members that do not reach x within 1e-6, or that have no length along x.
            if (x < a.X - 1e-6 || x > b.X + 1e-6 || b.X - a.X < 1e-6) continue;
            // The first member that covers x gives the answer; for example, ends (0, 0) and
            // (6,000, 2,400) at x 3,000 give 1,200.
            return a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
        }

        // Null when no member of that role covers x.
        return null;
    }

    /// <summary>How deep the truss is at mid-span — the drop from the top chord's centreline to the bottom one's.</summary>
    private static double Depth(TrussSpec spec)
    {
        // Builds the plain topology from the geometry alone.
        var m = TrussTopology.Build(spec.Geometry);
        // A broken geometry gives 400 mm, so Equal sides still has a number to use.
        if (m.Issues.Count > 0) return 400;
        // Measured at mid-span.
        var mid = spec.Geometry.SpanMm / 2;

        // A missing chord counts as 0, and the result is at least 1 mm, so the width worked out
        // from it stays positive.
        var d = Math.Max(1, ChordAt(m, TrussRole.TopChord, mid).GetValueOrDefault() - ChordAt(m, TrussRole.BottomChord, mid).GetValueOrDefault());

        // Returns the depth.
        return d;
    }

    /// <summary>The cross-section at mid-span, to scale.</summary>
    private void DrawSection()
    {
        // Nothing is drawn for a model with issues; the elevation is the one that explains them.
        var model = Models()[0]; // the section is the same for every truss in the run
        // Stops when the model has issues.
        if (model.Issues.Count > 0) return;
        // The section settings.
        var cross = _spec.Section3;
        // Mid-span of the first model.
        var mid = model.Geometry.SpanMm / 2;
        // Chord heights at mid-span; a missing chord counts as 0.
        var topY = ChordAt(model, TrussRole.TopChord, mid).GetValueOrDefault();
        var botY = ChordAt(model, TrussRole.BottomChord, mid).GetValueOrDefault();

        // The tubes at their real sizes and stations.
        var (topLines, bottomLines) = cross.Lines();
        // The top and bottom chord sections.
        var topSec = _spec.Top.Section;
        var botSec = _spec.Bottom.Section;

        // The half width drawn: half of W (none for Simple) plus the wider chord.
        double half = Math.Max(cross.Shape == TrussShape.Simple ? 0 : cross.WidthMm / 2, 0) + Math.Max(topSec.BMm, botSec.BMm);
        // The canvas width and height.
        var w = _canvas.ActualWidth;
        var h = _canvas.ActualHeight;
        // The height drawn: the centreline depth plus the deeper chord.
        var depth = (topY - botY) + Math.Max(topSec.HMm, botSec.HMm);
        // At least 200 mm across, so a narrow Simple section is not blown up.
        var reach = Math.Max(2 * half, 200);
        // One scale fitted within 80 px side margins and 70 px top and bottom margins.
        var k = Math.Min((w - 160) / reach, (h - 140) / Math.Max(1, depth));
        // Puts the bottom chord below centre by half the depth, so the two chord rows straddle the
        // middle.
        var oy = h / 2 + (topY - botY) * k / 2; // vertical centre of the tubes
        // The horizontal origin is the canvas centre.
        var ox = w / 2;
        // x across the truss, z measured up from the bottom chord.
        Point P(double x, double z) => new(ox + x * k, oy - (z - botY) * k);

        // Draws one chord at true size (at least 8 px): an ellipse for Round sections and a
        // rectangle for the rest.
        void Chord(double x, double z, FramingSection s, TrussRole role)
        {
            // The chord's centre on screen.
            var c = P(x, z);
            // Width and height in pixels, never under 8.
            var a = Math.Max(8, s.BMm * k);
            var b = Math.Max(8, s.HMm * k);
            // Round sections draw as an ellipse, and every other shape as a rectangle.
            System.Windows.Shapes.Shape shape = s.Shape == FramingShape.Round
                ? new System.Windows.Shapes.Ellipse()
                : new System.Windows.Shapes.Rectangle();
            // Size, fill, outline and centring on the chord's point.
            shape.Width = a;
            shape.Height = b;
            shape.Fill = B(Colour(role));
            shape.Stroke = Kit.Brush("Ink");
            shape.StrokeThickness = 1;
            Canvas.SetLeft(shape, c.X - a / 2);
            Canvas.SetTop(shape, c.Y - b / 2);
            // Adds the chord to the zoomed layer.
            _ink.Children.Add(shape);
        }

        // The side faces, from each top chord to its bottom chord.
        var faceBrush = B(Colour(TrussRole.Diagonal));
        // Each face joins a top chord offset to a bottom chord offset.
        foreach (var (x, z) in cross.Faces())
            Line(P(x, topY), P(z, botY), faceBrush, 2.4);

        // The level faces between paired chords, dashed — only where the section carries them.
        if (cross.Flats().Contains(TrussRole.TopChord) && topLines.Count > 1)
            Line(P(topLines[0], topY), P(topLines[1], topY), faceBrush, 2.4, [5, 3]);
        // The same check for the bottom pair.
        if (cross.Flats().Contains(TrussRole.BottomChord) && bottomLines.Count > 1)
            Line(P(bottomLines[0], botY), P(bottomLines[1], botY), faceBrush, 2.4, [5, 3]);

        // Every chord tube, at its true size and true station.
        foreach (var x in bottomLines)
            Chord(x, botY, botSec, TrussRole.BottomChord);
        // The top chords, drawn last.
        foreach (var x in topLines)
            Chord(x, topY, topSec, TrussRole.TopChord);

        // Dimensions — the width across the paired chords, the depth at the side
        var ink = Kit.Brush("Ink");
        // The W dimension uses the top pair when there is one, else the bottom pair; with neither
        // it is skipped.
        var (lot, loz) = topLines.Count > 1
            ? (topLines, topY)
            : bottomLines.Count > 1 ? (bottomLines, botY) : ((IReadOnlyList<double>?)null, 0.0);
        // Only when a pair was found.
        if (lot is not null)
        {
            // Clear of the chords: above the top pair, or below the bottom pair.
            var dim = (loz == topY ? P(0, topY).Y - Math.Max(topSec.HMm * k, 8) / 2 : P(0, botY).Y + Math.Max(botSec.HMm * k, 8) / 2)
                + (loz == topY ? -26 : 34);
            // The width line with ticks at both chords.
            Line(new Point(P(lot[0], 0).X, dim), new Point(P(lot[1], 0).X, dim), ink, 0.8);
            // Ticks at both ends of the width line.
            Tick(new Point(P(lot[0], 0).X, dim));
            Tick(new Point(P(lot[1], 0).X, dim));
            // Labelled with the stored W, centred over the section.
            Text($"W {cross.WidthMm:#,0}",
                new Point(ox, dim - 3), 11.5);
        }

        // The depth dimension stands 34 px right of the widest part.
        var depthDim = P(half, 0).X + 34;
        // The depth line from the bottom chord to the top chord, with ticks.
        Line(new Point(depthDim, P(0, botY).Y), new Point(depthDim, P(0, topY).Y), ink, 0.8);
        // Ticks at both ends of the depth line.
        Tick(new Point(depthDim, P(0, botY).Y));
        Tick(new Point(depthDim, P(0, topY).Y));
        // The centreline depth at mid-span.
        Text($"{topY - botY:#,0}", new Point(depthDim + 22, (P(0, botY).Y + P(0, topY).Y) / 2 + 7), 11.5);

        // How many of each chord the section holds.
        var made = $"Top Chord ×{topLines.Count} · Bottom Chord ×{bottomLines.Count}";
        // The caption is fixed on the canvas.
        _canvas.Children.Add(new TextBlock
        {
            Text = "SECTION — at mid-span, to scale · " + made, FontSize = 11, Foreground = Kit.Brush("Mute"),
            Margin = new Thickness(4, 2, 0, 0)
        });
    }

    // ---- the section icon the settings window's picker uses ----

    /// <summary>The section shape as a small picture — chords as circles, the faces between them as lines.</summary>
    public static UIElement SectionPicture(TrussShape kind, bool topTwo, double size)
    {
        // Draws into a drawing group that RebarPictures turns into a picture.
        var group = new DrawingGroup();
        // The pen width grows with the icon size.
        var pen = new Pen(new SolidColorBrush(Colour(TrussRole.Diagonal)), size / 18) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

        // The chords' positions as the icon's own corners.
        var (x0, x1, z0, z1) = (size * 0.2, size * 0.8, size * 0.2, size * 0.8);
        // The icon's middle, for the lone chord positions.
        var mid = size * 0.5;

        // One plane: a single web line. Triangle: two on top and one below, or one on top and two below.
        // Rectangle: four corners.
        Point[] lines = kind switch
        {
            TrussShape.Triangle => topTwo
                ? [new Point(x0, z0), new Point(x1, z0), new Point(mid, z1)]
                : [new Point(mid, z0), new Point(x0, z1), new Point(x1, z1)],
            TrussShape.Rectangle => [new Point(x0, z0), new Point(x1, z0), new Point(x1, z1), new Point(x0, z1)],
            _ => [new Point(mid, z0), new Point(mid, z1)]
        };
        // Joins each point to the next and closes the loop: three lines for a triangle, four for a
        // rectangle. With only two points, the break after the first line stops a second line
        // drawn back over it.
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines.Length == 2 && i == 1) break;
            // A face line in the diagonal colour.
            group.Children.Add(new GeometryDrawing(null, pen, new LineGeometry(lines[i], lines[(i + 1) % lines.Length])));
        }

        // Chords are drawn as white circles over the lines.
        foreach (var c in lines)
            group.Children.Add(new GeometryDrawing(Brushes.White, new Pen(Kit.Brush("Ink"), size / 34),
                new EllipseGeometry(c, size / 11, size / 11)));
        // A transparent frame at full size keeps the picture's bounds fixed, so each icon lines up
        // however its strokes fall.
        group.Children.Add(new GeometryDrawing(null, new Pen(Brushes.Transparent, 0.1), new RectangleGeometry(new Rect(0, 0, size, size))));
        // Turns the drawing into a picture of the given size.
        return RebarPictures.Picture(group, size, size);
    }

    /// <summary>The 3D scene of every truss the layout makes.</summary>
    private RebarScene? Scene()
    {
        // Uses the picked frames, or one sample frame.
        var frames = Frames;
        // Falls back to the sample frame when nothing is picked.
        if (frames.Count == 0) frames = TrussLayout.Frames(_spec, null);
        // A layout the builder rejects clears the model rather than leaving the last good truss standing.
        if (TrussTopology.Check(_spec.Geometry).Count > 0) return null;
        // Every piece of every frame, placed in world coordinates.
        var world = TrussLayout.World(_spec, frames);

        // Every truss placed in world coordinates, then tubed — each piece's section along its own axis.
        var tubes = new List<(FrPt A, FrPt B, FrPt Across, Color Ink)>();
        // Min and max start at the opposite extremes, so the first point sets both.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        // Each placed piece gives its solid runs and widens the bounding box.
        foreach (var w in world)
        {
            // The part settings for this piece's role.
            var s = _spec.Part(w.Piece.Role);
            // Flip reverses the out direction, which turns open sections like channels the other
            // way round.
            var across = s.Flip ? new FrPt(-w.Out.X, -w.Out.Y, -w.Out.Z) : w.Out;
            // Each run of the piece gets its own solid.
            foreach (var (ra, rb) in w.Runs)
            {
                // The across direction comes from the piece when it has no Path; otherwise it is
                // worked out per run from the run's ends and the out direction.
                foreach (var (pa, pb, pc) in FramingProfiles.Solid(s.Section, ra, rb, across, w.Path is null ? w.Across : TrussWorldPiece.AcrossOf(ra, rb, w.Out)))
                {
                    // Every solid element is coloured by role.
                    tubes.Add((pa, pb, pc, Colour(w.Piece.Role)));
                }
            }

            // The bounding box from each piece's two ends.
            foreach (var p in new[] { w.A, w.B })
            {
                // Widens the box to take in the point.
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
                maxZ = Math.Max(maxZ, p.Z);
            }
        }

        // Hands the tubes and the box to the 3D view.
        return new RebarScene([], [], new FrPt(minX, minY, minZ), new FrPt(maxX, maxY, maxZ), null, tubes, null);
    }

    /// <summary>The little truss picture at the top of the settings window and on the Types tiles.</summary>
    public static UIElement TypePicture(TrussType type, double width, double height, TrussGeometry? geometry = null)
    {
        // The truss being edited when it is valid, otherwise a typical one of this type.
        var g = geometry is { } real && TrussTopology.Check(real).Count == 0
            ? real
            : (type == TrussType.Arch
                ? new TrussGeometry(type, 13200, 2400, 10, null, null, 0, 0, 600, 600, 0, 0, 0, FlatLean.In) // the wings a bowstring keeps
                : type == TrussType.Flat
                    ? new TrussGeometry(type, 12000, 1500, 8, null, null, 0, 0, 0, 0, 0, 0, 0, FlatLean.In) // level chords at this depth
                    : new TrussGeometry(type, 12000, 2400, type == TrussType.Warren ? 7 : type == TrussType.Hip ? 10 : type == TrussType.Mono ? 6 : 8, null, null, 0, 0, 0, 0, 0, 0, 0, FlatLean.In));
        // Uses the geometry passed in when it checks valid, else a typical one: Arch 13,200 with
        // 600 mm wings, Flat 12,000 by 1,500, and others 12,000 by 2,400 with 7, 10, 6 or 8 panels
        // by type.
        var model = TrussTopology.Build(g);
        // The drawing group for the picture.
        var group = new DrawingGroup();

        // A 4 px pad on every side.
        var pad = 4.0;
        // The drawing height is at least 1, so the scale stays finite.
        var drawH = Math.Max(1, model.Nodes.Max(n => n.Y));
        // One scale fitted to both directions inside the pad.
        var k = Math.Min((width - pad * 2) / g.SpanMm, (height - pad * 2) / drawH);
        // The vertical origin centres the truss in the height left over.
        var oy = height - pad - (height - pad * 2 - drawH * k) / 2;
        // The horizontal origin centres the span.
        var ox = (width - g.SpanMm * k) / 2;

        // Node to picture point, with y flipped.
        Point P(TrussNode n) => new(ox + n.X * k, oy - n.Y * k);

        // Every member in its role's own colour, webs first.
        foreach (var role in new[] { TrussRole.Vertical, TrussRole.Diagonal, TrussRole.BottomChord, TrussRole.TopChord })
        {
            // Each member of this role, drawn node to node.
            foreach (var m in model.Members.Where(m => m.Role == role))
            {
                // Chords drawn heavier than webs.
                var bold = role is TrussRole.TopChord or TrussRole.BottomChord;
                // Stroke width scales with the picture width, with floors of 1.6 for chords and 1
                // for webs.
                var pen = new Pen(new SolidColorBrush(Colour(role)), bold ? System.Math.Max(1.6, width / 70) : System.Math.Max(1, width / 120))
                    { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                // One straight line per member.
                group.Children.Add(new GeometryDrawing(null, pen, new LineGeometry(P(model.Node(m.A)), P(model.Node(m.B)))));
            }
        }

        // The transparent frame fixes the picture's bounds at width by height.
        group.Children.Add(new GeometryDrawing(null, new Pen(Brushes.Transparent, 0.1), new RectangleGeometry(new Rect(0, 0, width, height))));
        // Turns the drawing into a picture.
        return RebarPictures.Picture(group, width, height);
    }

    /// <summary>The member icon for one role — that role in its colour and heavier, the rest greyed.</summary>
    private static UIElement RolePicture(TrussRole role, double size)
    {
        // The shown role is drawn 2.6 wide and the others 1.4; chords add 0.6 on top.
        double mark(TrussRole on, TrussRole c) => on == c ? 2.6 : 1.4;

        // The drawing group for the icon.
        var group = new DrawingGroup();
        // Each part is drawn in its colour when it is the shown role, and in a faint grey
        // otherwise.
        void L(TrussRole t, string data, double w) => group.Children.Add(new GeometryDrawing(null,
            new Pen(new SolidColorBrush(t == role ? Colour(t) : Color.FromArgb(80, 0xA7, 0xB1, 0xBC)), w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            Geometry.Parse(data)));
        // The sketch is on a 40-wide grid: verticals, diagonals, then the two chords, so the
        // chords draw last.
        L(TrussRole.Vertical, "M12 22 V16 M20 22 V10 M28 22 V16", mark(role, TrussRole.Vertical));
        L(TrussRole.Diagonal, "M12 16 L20 22 M28 16 L20 22", mark(role, TrussRole.Diagonal));
        L(TrussRole.BottomChord, "M4 22 H36", mark(role, TrussRole.BottomChord) + 0.6);
        L(TrussRole.TopChord, "M4 22 L20 10 L36 22", mark(role, TrussRole.TopChord) + 0.6);
        // The icon is 0.62 of its width in height.
        return RebarPictures.Picture(group, size, size * 0.62);
    }

    /// <summary>The nav icon for one module.</summary>
    internal static UIElement NavPicture(string key, double size)
    {
        // The drawing group for the nav icon.
        var group = new DrawingGroup();
        // A dark outline pen, a top chord pen and a web pen shared by the icons.
        var dark = new Pen(new SolidColorBrush(Color.FromRgb(0x34, 0x41, 0x4E)), 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        var top = new Pen(new SolidColorBrush(TopColour), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        var web = new Pen(new SolidColorBrush(VerticalColour), 1.4) { StartLineCap = PenLineCap.Round };

        // Adds one path, filled when a brush is given.
        void Path(Pen pen, string data, Brush? fill = null) => group.Children.Add(new GeometryDrawing(fill, pen, Geometry.Parse(data)));

        // Each key draws its own sketch on a 40×32 grid, and any other key gets the checklist
        // sketch.
        switch (key)
        {
            case "standard":
                Path(dark, "M10 3 H26 L30 7 V29 H10 Z", Brushes.White);
                Path(dark, "M14 12 H26 M14 17 H26 M14 22 H22");
                group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xF2, 0xA3, 0x3A)), null, new RectangleGeometry(new Rect(24, 24, 6, 5))));
                break;
            case "type":
                Path(web, "M14 22 V15 M20 22 V10 M26 22 V15 M14 15 L20 22 M26 15 L20 22");
                Path(new Pen(new SolidColorBrush(BottomColour), 2), "M4 22 H36");
                Path(top, "M4 22 L20 9 L36 22");
                break;
            case "geometry":
                Path(dark, "M5 16 H35 M5 10 V22 M35 10 V22 M10 12 L5 16 L10 20 M30 12 L35 16 L30 20");
                break;
            case "members":
                Path(dark, "M10 6 H30 M10 26 H30");
                group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x34, 0x41, 0x4E)), null,
                    Geometry.Parse("M9 5 H31 V8 H21.5 V24 H31 V27 H9 V24 H18.5 V8 H9 Z")));
                break;
            case "nodes":
                Path(dark, "M20 6 L7 26 H33 Z");
                foreach (var (x, y) in (ReadOnlySpan<(double, double)>)[(20, 6), (7, 26), (33, 26)])
                    group.Children.Add(new GeometryDrawing(Brushes.White, dark, new EllipseGeometry(new Point(x, y), 3, 3)));
                break;
            case "placement":
                Path(new Pen(new SolidColorBrush(Color.FromRgb(0x8A, 0x97, 0xA5)), 1), "M6 4 V28 M14 4 V28 M22 4 V28 M30 4 V28 M4 10 H34 M4 22 H34");
                Path(top, "M6 10 H30 M6 22 H30");
                break;
            default:
                Path(dark, "M9 3 H31 V29 H9 Z", Brushes.White);
                Path(new Pen(new SolidColorBrush(Color.FromRgb(0x2E, 0x9B, 0x48)), 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, "M13 17 L18 22 L27 11");
                break;
        }
        // The transparent 40×32 frame keeps every nav icon the same size.
        group.Children.Add(new GeometryDrawing(null, new Pen(Brushes.Transparent, 0.1), new RectangleGeometry(new Rect(0, 0, 40, 32))));
        // The icon is 0.8 of its width in height.
        return RebarPictures.Picture(group, size, size * 0.8);
    }

    /// <summary>
    /// Wraps the four values into a RebarModule for the workbench.
    /// </summary>
    private static RebarModule Module(string key, string name, string line, System.Func<double, UIElement?> picture) =>
        new(key, name, line, picture);
}
