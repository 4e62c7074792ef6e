/*
 * Runs a WPF designer for steel lattice columns on a shared RebarWorkbench, whose five nav pages
 * all edit one immutable TrussColumnSpec record. Every edit goes through Set, which stores the new
 * record, raises Changed and redraws; some edits also rebuild the pages. The host supplies picked
 * locations through SetSites and saved standards through SetStandards. The window in turn raises
 * PickMore, Apply, SaveStandard, DeleteStandard and Closed for the host to act on. The preview
 * draws an elevation, section or plan on a zoomable canvas, or a 3D scene, all through
 * TrussColumnLayout. When nothing is picked, a sample column at 0,0 is drawn and counted instead.
 * Level names in the spec are turned into elevations through the level list given at construction.
 */
namespace Obtalix.Ui;

using System.Globalization;
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;
using Obtalix.Core.Truss;
using Obtalix.Ui.Rebar;
using Obtalix.Ui.Theme;

/// <summary>
/// Truss designer for columns — same single window, same nav panel, two-column grid, and
/// Create rules as <see cref="TrussWindow"/>. One place per picked column: its X,Y,
/// existing Z, and the location's rotation; the plan shows them all.
/// </summary>
public sealed class TrussColumnWindow
{
    /// <summary>
    /// Marks the leg stretches outside the end rungs, both in the elevation and in the Height nav
    /// picture.
    /// </summary>
    private static readonly Color Orange = Color.FromRgb(224, 123, 18);
    /// <summary>
    /// Owns the window, nav, pages, status line and Create button; it calls FillPage to build each
    /// page.
    /// </summary>
    private readonly RebarWorkbench _bench;
    private readonly ComboBox _standardBox;
    private readonly Rebar3DView _view3D = new();
    /// <summary>
    /// _canvas hosts the 2D preview, and _ink is a child canvas that takes every drawn shape and
    /// carries the zoom transform. Zoom and pan move the drawing, while captions added straight to
    /// _canvas stay put.
    /// </summary>
    private readonly Canvas _canvas = new() { ClipToBounds = true, Background = Brushes.White }, _ink = new();
    private readonly MatrixTransform _zoom = new();
    private readonly ContentControl _stage = new();
    private readonly TextBlock _title = new() { FontSize = 15, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _sample = new()
    {
        FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
    };
    /// <summary>
    /// Structural framing sections from the host file, offered when a member's shape is Custom.
    /// </summary>
    private readonly IReadOnlyList<FramingSection> _customs;
    /// <summary>
    /// Level names with elevations, in the host's order. WithLevels relies on that order, using the
    /// first entry as the fallback base and the first one above the base as the fallback top.
    /// </summary>
    private readonly IReadOnlyList<(string Name, double Z)> _levels;
    /// <summary>
    /// Combo box index is this list's index plus one, because row 0 of the box is the "current
    /// settings" entry.
    /// </summary>
    private List<(string Name, TrussColumnSpec Spec)> _standards;
    private TrussColumnSpec _spec;
    /// <summary>
    /// Starts empty, and emptiness is what switches every view, total and count to the sample
    /// column.
    /// </summary>
    private IReadOnlyList<TrussColumnSite> _sites = Array.Empty<TrussColumnSite>();
    /// <summary>
    /// Host-supplied text on how the locations were picked; shown in the summary, status and plan
    /// caption.
    /// </summary>
    private string _way = "";
    /// <summary>
    /// One of "elevation", "section", "plan" or "3d"; in 2D any value other than plan or section
    /// draws the elevation.
    /// </summary>
    private string _mode = "elevation";
    /// <summary>
    /// Created inside Preview(), which runs while the workbench is being constructed; Draw reaches
    /// it with ?. for that reason.
    /// </summary>
    private KitSwitch? _modeSwitch;
    /// <summary>
    /// Name of the current standard; when blank, AutoName supplies the name used for saving and for
    /// the name field.
    /// </summary>
    private string _name = "";
    /// <summary>
    /// Last mouse point while panning; null when no button is held on the canvas.
    /// </summary>
    private Point? _drag;
    /// <summary>
    /// While true, the standard combo's SelectionChanged handler ignores index changes made by this
    /// code.
    /// </summary>
    private bool _quiet;

    /// <summary>
    /// Order matters here. _levels must be set before WithLevels reads it, and Preview() builds
    /// _modeSwitch and _stage as an argument before the workbench exists. FillStandards runs before
    /// the SelectionChanged handler is attached. The final BuildNav, Fill and Draw run once
    /// everything is wired.
    /// </summary>
    public TrussColumnWindow(
        TrussColumnSpec spec,
        IReadOnlyList<(string Name, TrussColumnSpec Spec)> standards,
        IReadOnlyList<FramingSection> customs,
        IReadOnlyList<(string Name, double Z)> levels,
        IntPtr owner)
    {
        _levels = levels;
        // Snaps the incoming spec's base and top level names onto levels that exist in this file.
        _spec = WithLevels(spec);
        _standards = standards.ToList();
        _customs = customs;
        _standardBox = new ComboBox { MinWidth = 380, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };

        static RebarModule Module(string key, string name, string line, Func<double, UIElement> picture) =>
            new(key, name, line, picture);

        // Each key here is what FillPage receives; "section" is passed below as the page the
        // workbench opens on.
        RebarModule[] modules =
        {
            Module("standard", "Standard (แบบมาตรฐาน)", "Saved settings — open · save · delete; columns already made stay as they are", s => TrussWindow.NavPicture("standard", s)),
            Module("section", "Section (รูปตัดเสา)", "2 · 3 · 4 legs · width × depth · rotation · web pattern and panels", s => SectionPicture(TrussShape.Rectangle, s)),
            Module("height", "Height (ความสูงและระยะยื่นขา)", "Base/top level + offsets · legs running past the end rungs", HeightPicture),
            Module("members", "Members (หน้าตัดสมาชิก)", "Leg · rung · brace sections from the section catalog", s => TrussWindow.NavPicture("members", s)),
            Module("summary", "Summary (สรุปผล)", "Members, lengths and weight before creating", s => TrussWindow.NavPicture("summary", s)),
        };
        _view3D.Element.MinHeight = 260;
        _bench = new RebarWorkbench("Truss Column", "Steel lattice columns — section · height · members · check before creating",
            "Truss Column", "Steel lattice column", modules, "section", FillPage, _standardBox, Preview(), "Pick locations", "Click points in plan, or pick existing columns (their location and height)", false, owner);
        _bench.Glass.SetHeaderIcon(RibbonIcons.Draw("TrussColumn"));
        _bench.PickMore += () => PickMore?.Invoke();
        _bench.Apply += () => Apply?.Invoke();
        // Hands the host the trimmed typed name, or AutoName when the field is blank.
        _bench.SaveStandard += () => SaveStandard?.Invoke(string.IsNullOrWhiteSpace(_name) ? AutoName(_spec) : _name.Trim());
        // IsClosed is set before Closed fires, so a handler that checks it already sees true.
        _bench.Closed += () => { IsClosed = true; Closed?.Invoke(); };
        FillStandards();
        _standardBox.SelectionChanged += (_, _) =>
        {
            // Row 0 ("current settings") loads nothing; the range check also covers -1 while the
            // list is empty or being replaced.
            if (_quiet || _standardBox.SelectedIndex < 1 || _standardBox.SelectedIndex > _standards.Count)
            {
                return;
            }

            var (name, standard) = _standards[_standardBox.SelectedIndex - 1];
            _name = name;
            // Passes through WithLevels, so a standard saved against levels this file lacks falls
            // back to this file's levels. Refill rebuilds every page from the loaded values.
            Set(WithLevels(standard), true);
            SetStatus("Standard \"" + name + "\" opened");
        };
        // Only the 2D views depend on the canvas size; the 3D view is not hosted on this canvas.
        _canvas.SizeChanged += (_, _) =>
        {
            if (_mode != "3d")
            {
                Draw2D();
            }
        };

        // Scroll zooms around the cursor; double-click fits; drag pans.
        _ink.RenderTransform = _zoom;
        _canvas.MouseWheel += (_, e) =>
        {
            var at = e.GetPosition(_canvas);
            // One wheel notch (delta 120) scales by 1.15. Two notches up (240) give 1.15² ≈ 1.32,
            // and one notch down gives 1/1.15 ≈ 0.87.
            var factor = Math.Pow(1.15, e.Delta / 120.0);
            var m = _zoom.Matrix;
            // ScaleAt keeps the point under the cursor fixed while everything else grows or
            // shrinks around it.
            m.ScaleAt(factor, factor, at.X, at.Y);
            _zoom.Matrix = m;
            e.Handled = true;
        };
        _canvas.MouseDown += (_, e) =>
        {
            // A double-click returns before capturing the mouse, so the fit does not also start a
            // pan.
            if (e.ClickCount == 2)
            {
                _zoom.Matrix = Matrix.Identity;
                return;
            }

            _drag = e.GetPosition(_canvas);
            // Capturing keeps MouseMove and MouseUp coming even when the pointer leaves the canvas
            // mid-drag.
            _canvas.CaptureMouse();
        };
        _canvas.MouseMove += (_, e) =>
        {
            if (_drag is not { } from)
            {
                return;
            }

            var now = e.GetPosition(_canvas);
            var m = _zoom.Matrix;
            // Translate is applied after the existing scale, so the pan moves by screen pixels
            // whatever the zoom is.
            m.Translate(now.X - from.X, now.Y - from.Y);
            _zoom.Matrix = m;
            // Storing the new point makes each move add only the distance since the previous
            // event.
            _drag = now;
        };
        _canvas.MouseUp += (_, _) => { _drag = null; _canvas.ReleaseMouseCapture(); };
        // Draw runs last because it needs the mode switch and the stage built by Preview().
        _bench.BuildNav();
        _bench.Fill();
        Draw();
    }

    public bool IsClosed { get; private set; }

    public void Show() => _bench.Glass.Show();

    public void Hide() => _bench.Glass.Window.Hide();

    public void Activate()
    {
        // A minimized window is restored first, since activating it alone leaves it minimized.
        if (_bench.Glass.Window.WindowState == WindowState.Minimized)
        {
            _bench.Glass.Window.WindowState = WindowState.Normal;
        }

        _bench.Glass.Window.Activate();
    }

    public void Close() => _bench.Glass.Close();

    public System.Windows.Window Window => _bench.Glass.Window;

    public void Go(string module) => _bench.Go(module);

    /// <summary>
    /// Unlike the mode switch in the preview, this keeps the current zoom; Draw updates the switch
    /// to match.
    /// </summary>
    public void View(string mode)
    {
        _mode = mode;
        Draw();
    }

    public event Action? PickMore;

    public event Action? Apply;

    public event Action<string>? SaveStandard;

    public event Action<string>? DeleteStandard;

    public event Action? Closed;

    /// <summary>Fired when a setting changes — the dialog keeps the host in step.</summary>
    public event Action? Changed;

    public TrussColumnSpec Spec => _spec;

    public IReadOnlyList<TrussColumnSite> Sites => _sites;

    /// <summary>Picked columns with their elevations filled in; empty until some are picked.</summary>
    public IReadOnlyList<TrussColumnPlace> Places =>
        _sites.Select(s => TrussColumnLayout.Place(_spec, s, LevelZ)).ToList();

    public void SetStatus(string text, bool problem = false) => _bench.SetStatus(text, problem);

    /// <summary>The host picked (or refreshed) columns — redraw everything.</summary>
    public void SetSites(IReadOnlyList<TrussColumnSite> sites, string way)
    {
        // Zoom is reset because the plan extent changes with the sites, and pages are refilled
        // because summary and height texts depend on them.
        _sites = sites;
        _way = way;
        _zoom.Matrix = Matrix.Identity;
        _bench.Fill();
        Draw();
        Changed?.Invoke();
    }

    public void SetStandards(IReadOnlyList<(string Name, TrussColumnSpec Spec)> standards, string? show)
    {
        _standards = standards.ToList();
        // A null show keeps the current name, and FillStandards then reselects that name if it is
        // still in the list, or row 0 if it is not.
        if (show is not null)
        {
            _name = show;
        }

        FillStandards();
        _bench.Fill();
    }

    /// <summary>Shape and leg count in words.</summary>
    public static string ShapeWord(TrussShape s) => s switch
    {
        TrussShape.Triangle => "Triangle 3 legs",
        TrussShape.Rectangle => "Rectangle 4 legs",
        _ => "Simple 2 legs",
    };

    /// <summary>
    /// Example: Rectangle, width 400 and depth 300 gives "Truss Column Rectangle 400x300". Simple
    /// with width 600 gives "Truss Column Simple 600", with no depth.
    /// </summary>
    public static string AutoName(TrussColumnSpec s) =>
        $"Truss Column {s.Shape} {s.WidthMm:0}" + (s.Shape == TrussShape.Simple ? "" : $"x{s.DepthMm:0}");

    private double? LevelZ(string name)
    {
        // A missing name yields the default tuple whose Name is null, and that is the not-found
        // signal below; with duplicate names the first one wins.
        var level = _levels.FirstOrDefault(l => l.Name == name);
        return level.Name is null ? null : level.Z;
    }

    /// <summary>
    /// Example with levels L1 at 0, L2 at 3000, L3 at 6000, base "X" and top "L1". Base falls back
    /// to L1 (first in the list), so lowZ is 0. L1 is not above 0, so the top becomes the first
    /// listed level more than 1 above, L2. If no level is higher, top equals base.
    /// </summary>
    private TrussColumnSpec WithLevels(TrussColumnSpec spec)
    {
        // With no levels in the file the names are left unchanged, since there is nothing to snap
        // to.
        if (_levels.Count == 0)
        {
            return spec;
        }

        var low = _levels.Any(l => l.Name == spec.BaseLevel) ? spec.BaseLevel : _levels[0].Name;
        var lowZ = _levels.First(l => l.Name == low).Z;
        // First in list order, not the nearest level above, is taken when the named top is missing
        // or not higher than the base.
        var high = (_levels.Any(l => l.Name == spec.TopLevel) && LevelZ(spec.TopLevel) > lowZ)
            ? spec.TopLevel
            : (_levels.FirstOrDefault(l => l.Z > lowZ + 1).Name ?? low);
        return spec with { BaseLevel = low, TopLevel = high };
    }

    private void FillStandards()
    {
        // Setting ItemsSource and SelectedIndex would otherwise fire the handler and reload a
        // standard over the current settings.
        _quiet = true;
        _standardBox.ItemsSource = new[] { "— Current settings —" }
            .Concat(_standards.Select(s => s.Name))
            .ToList();
        // FindIndex returns -1 for an unknown name, which plus one selects row 0.
        _standardBox.SelectedIndex = _standards.FindIndex(s => s.Name == _name) + 1;
        _quiet = false;
    }

    /// <summary>
    /// Changed fires before drawing, so the host sees the new spec even if drawing stops early.
    /// Refill rebuilds the open pages, which is used where other fields or notes depend on the
    /// change. Most typed number fields skip it.
    /// </summary>
    private void Set(TrussColumnSpec spec, bool refill = false)
    {
        _spec = spec;
        Changed?.Invoke();
        if (refill)
        {
            _bench.Fill();
        }

        Draw();
    }

    /// <summary>
    /// Any key other than the first four, including "summary", builds the summary page.
    /// </summary>
    private void FillPage(string key, StackPanel page, int number)
    {
        switch (key)
        {
            case "standard":
                FillStandard(page, number);
                break;
            case "section":
                FillSection(page, number);
                break;
            case "height":
                FillHeight(page, number);
                break;
            case "members":
                FillMembers(page, number);
                break;
            default:
                FillSummary(page, number);
                break;
        }
    }

    private void FillStandard(StackPanel page, int number)
    {
        var save = new StackPanel();
        // Seeds the field with the standard's name, or AutoName of the current spec when no name
        // is set.
        var name = Kit.Field(string.IsNullOrWhiteSpace(_name) ? AutoName(_spec) : _name, 340);
        // Only records the text: nothing is redrawn and the combo box is not touched until the
        // host saves and sends back SetStandards.
        name.TextChanged += (_, _) => _name = name.Text;
        save.Children.Add(RebarForm.Row("Name", name));
        save.Children.Add(RebarForm.Note("Save as standard (bottom right) keeps every setting but the locations · the same name overwrites · for every project on this computer"));
        page.Children.Add(RebarForm.Group(number + ".1", "Save settings", save, null, null, "บันทึกชุดตั้งค่า"));
        var list = new StackPanel();
        if (_standards.Count == 0)
        {
            list.Children.Add(RebarForm.Note("No standards saved yet"));
        }

        foreach (var (sName, sSpec) in _standards)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var del = Kit.Delete("Delete standard \"" + sName + "\"");
            var which = sName;
            // Only asks the host; this list changes when the host calls SetStandards with the new
            // list.
            del.Click += (_, _) => DeleteStandard?.Invoke(which);
            DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(del);
            var open = RebarForm.Small("Open", () =>
            {
                // Moves off the row quietly first, so opening the standard already selected
                // still reloads it.
                _quiet = true;
                _standardBox.SelectedIndex = 0;
                _quiet = false;
                // This assignment raises SelectionChanged with _quiet off, and that handler loads
                // the spec, sets _name and reports the status.
                _standardBox.SelectedIndex = _standards.FindIndex(x => x.Name == which) + 1;
            });
            DockPanel.SetDock(open, Dock.Right);
            row.Children.Add(open);
            row.Children.Add(new TextBlock
            {
                Text = sName + "  ·  " + ShapeWord(sSpec.Shape) + " · " + $"{sSpec.WidthMm:#,0} × {sSpec.DepthMm:#,0}" + " · " + WebWord(sSpec),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            list.Children.Add(row);
        }

        page.Children.Add(RebarForm.Group(number + ".2", "Saved standards", list, null, null, "มาตรฐานที่บันทึกไว้"));
    }

    private static string LacingWord(TrussLacing l) => l switch
    {
        TrussLacing.Ladder => "Ladder",
        TrussLacing.Cross => "Cross",
        _ => "Zigzag",
    };

    private static string WebWord(TrussColumnSpec s)
    {
        var zig = LacingWord(s.Lacing);
        // Example: Cross lacing with SteppedCross gives "Cross + Stepped+Cross"; Step None adds
        // nothing.
        var extra = s.Step == TrussStep.Stepped ? " + Stepped" : s.Step == TrussStep.SteppedCross ? " + Stepped+Cross" : "";
        return zig + extra;
    }

    private static TextBlock Words(string english, string thai)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Inlines.Add(new System.Windows.Documents.Run(english));
        // The second run is smaller and lighter and appears only when a non-empty thai text is
        // given.
        if (thai.Length > 0)
        {
            text.Inlines.Add(new System.Windows.Documents.Run(" " + thai) { FontSize = 11, FontWeight = FontWeights.Light });
        }

        return text;
    }

    private void FillSection(StackPanel page, int number)
    {
        // A snapshot used to lay out the page; the handlers read _spec instead, so they always
        // build on the latest values.
        var s = _spec;

        // shape swatches first, then the sizes and the rotation
        var shapes = new StackPanel();
        var row = new WrapPanel();

        // one swatch per shape: picture, name, legs, accent ring on the chosen one
        void Swatch(TrussShape k, string name, string legs)
        {
            // The chosen shape gets a 2 px accent border and a tinted background; the others get a
            // 1 px line border.
            var on = s.Shape == k;
            var cell = new StackPanel { Width = 84 };
            cell.Children.Add(SectionPicture(k, 46));
            cell.Children.Add(new TextBlock
            {
                Text = name, FontWeight = FontWeights.Medium, FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0),
            });
            cell.Children.Add(new TextBlock
            {
                Text = legs, FontSize = 10.5, Foreground = Kit.Brush("Mute"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            var box = new Border
            {
                Child = cell, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 6),
                CornerRadius = new CornerRadius(4), Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(on ? 2 : 1),
                BorderBrush = on ? new SolidColorBrush(RebarForm.Accent) : Kit.Brush("Line"),
                Background = on ? new SolidColorBrush(Color.FromRgb(238, 244, 251)) : Brushes.White,
            };
            System.Windows.Automation.AutomationProperties.SetName(box, name);
            // Refill is needed because the size rows differ between Simple (one spacing field) and
            // the other shapes (width × depth).
            box.MouseLeftButtonUp += (_, _) => Set(_spec with { Shape = k }, true);
            row.Children.Add(box);
        }

        Swatch(TrussShape.Simple, "Simple", "2 legs");
        Swatch(TrussShape.Triangle, "Triangle", "3 legs");
        Swatch(TrussShape.Rectangle, "Rectangle", "4 legs");
        shapes.Children.Add(row);
        // For a Triangle, depth becomes the height of an equilateral triangle: width 400 gives 400
        // × √3 / 2 ≈ 346.4, rounded to 346. For a Rectangle, depth becomes the width; the button
        // is only placed for these two shapes.
        var equal = RebarForm.Small("Equal sides", () =>
            Set(_spec with { DepthMm = Math.Round(_spec.Shape == TrussShape.Triangle ? _spec.WidthMm * Math.Sqrt(3) / 2 : _spec.WidthMm) }, true));
        if (s.Shape == TrussShape.Simple)
        {
            shapes.Children.Add(RebarForm.Row("Leg spacing", RebarForm.Num(s.WidthMm, "mm", v =>
            {
                // Zero or negative spacings are ignored, so the spec keeps its last positive
                // width.
                if (v > 0)
                {
                    Set(_spec with { WidthMm = v });
                }
            })));
        }
        else
        {
            shapes.Children.Add(RebarForm.Row("Width × depth", RebarForm.Line(
                RebarForm.Num(s.WidthMm, "mm", v => { if (v > 0) Set(_spec with { WidthMm = v }); }, 96),
                new TextBlock { Text = "×", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) },
                RebarForm.Num(s.DepthMm, "mm", v => { if (v > 0) Set(_spec with { DepthMm = v }); }, 96),
                equal)));
        }

        shapes.Children.Add(RebarForm.Row("Rotation", RebarForm.Num(s.AngleDeg, "°", v => Set(_spec with { AngleDeg = v }), 110, true)));
        shapes.Children.Add(RebarForm.Note("At existing columns: each takes its column's location, levels and rotation (the column is kept) · width along the rotation, depth square to it"));
        page.Children.Add(RebarForm.Group(number + ".1", "Section", shapes, null, null, "รูปตัด"));

        // web alike on every face — crossed panels only for the 4-leg column
        var web = new StackPanel();
        // Each web switch writes both fields and restores the other from this snapshot. Both
        // switches refill the page, so the snapshot matches _spec whenever the other switch is
        // next used.
        var step = s.Step;
        var lacing = s.Lacing;

        web.Children.Add(RebarForm.Row("Diagonal Web", new KitSwitch(new[]
        {
            ("zig", (UIElement)Words("Zigzag", "")),
            ("x", (UIElement)Words("Cross", "")),
        }, lacing == TrussLacing.Cross ? "x" : "zig",
            v => Set(_spec with { Lacing = v == "x" ? TrussLacing.Cross : TrussLacing.Zigzag, Step = step }, true)).Element, 120));
        web.Children.Add(RebarForm.Row("Stepped Web", new KitSwitch(new[]
        {
            ("none", (UIElement)Words("None", "")),
            ("step", (UIElement)Words("Stepped", "")),
            ("cross", (UIElement)Words("Stepped+Cross", "")),
        }, step switch { TrussStep.Stepped => "step", TrussStep.SteppedCross => "cross", _ => "none" },
            v => Set(_spec with { Step = v == "step" ? TrussStep.Stepped : v == "cross" ? TrussStep.SteppedCross : TrussStep.None, Lacing = lacing }, true)).Element, 120));
        // Chooses whether the panel rows below ask for a maximum spacing or a fixed panel count;
        // refill swaps that row.
        web.Children.Add(RebarForm.Row("Panels", new KitSwitch(
            new[] { ("max", (UIElement)new TextBlock { Text = "Max spacing", VerticalAlignment = VerticalAlignment.Center }),
                    ("equal", (UIElement)new TextBlock { Text = "Equal count", VerticalAlignment = VerticalAlignment.Center }) },
            s.ByMax ? "max" : "equal", v => Set(_spec with { ByMax = v == "max" }, true)).Element));
        web.Children.Add(s.ByMax
            ? RebarForm.Row("Max spacing", RebarForm.Num(s.MaxPanelMm, "mm", v => { if (v > 0) Set(_spec with { MaxPanelMm = v }); }))
            : RebarForm.Row("Panel count", RebarForm.Num(s.Panels, "panels", v => { if (v >= 1) Set(_spec with { Panels = (int)Math.Round(v) }); })));
        var eg = Sample().Height;
        // Stations are the heights of the web nodes for the sample column's height; n stations
        // make n-1 panels.
        var stations = TrussColumnLayout.Stations(s, eg);
        // At least two stations are needed to read a spacing. For example, stations at 300, 1700
        // and 3100 read "2 panels × 1,400 mm".
        if (stations.Count > 1)
        {
            web.Children.Add(RebarForm.Note($"Column {eg:#,0} mm tall → {stations.Count - 1} panels × {stations[1] - stations[0]:#,0.#} mm · the same pattern on every face"));
        }

        page.Children.Add(RebarForm.Group(number + ".2", "Web pattern (every face alike)", web, null, null, "ลาย Web"));
        page.Children.Add(RebarForm.Note("None = rungs only closing the top and bottom · Stepped = a rung at every panel · Stepped+Cross = plus a level X corner to corner at every panel (4 legs only)"));
    }

    private void FillHeight(StackPanel page, int number)
    {
        var s = _spec;
        var card = new StackPanel();
        // Without levels no dropdowns are built, so base and top cannot be changed from this page.
        if (_levels.Count == 0)
        {
            card.Children.Add(RebarForm.Note("This file has no levels"));
        }
        else
        {
            var names = _levels.Select(l => l.Name).ToList();
            var low = Kit.Dropdown(names, s.BaseLevel);
            low.SelectionChanged += (_, _) =>
            {
                // Skips the event when the value is unchanged, such as when the dropdown is first
                // filled with the current level.
                if (low.SelectedItem is string v && v != _spec.BaseLevel)
                {
                    Set(_spec with { BaseLevel = v }, true);
                }
            };
            var high = Kit.Dropdown(names, s.TopLevel);
            high.SelectionChanged += (_, _) =>
            {
                if (high.SelectedItem is string v && v != _spec.TopLevel)
                {
                    Set(_spec with { TopLevel = v }, true);
                }
            };
            card.Children.Add(RebarForm.Row("Base level", RebarForm.Line(low, RebarForm.Num(s.BaseOffsetMm, "mm", v => Set(_spec with { BaseOffsetMm = v }, true), 96, true))));
            card.Children.Add(RebarForm.Row("Top level", RebarForm.Line(high, RebarForm.Num(s.TopOffsetMm, "mm", v => Set(_spec with { TopOffsetMm = v }, true), 96, true))));
            // Shows the sample's height, which is the first picked column's. The suffix warns that
            // picked existing columns (those with a TopZ) each keep their own height.
            card.Children.Add(RebarForm.Row("Height", RebarForm.Value(Sample().Height.ToString("#,0") + " mm" + (_sites.Any(x => x.TopZ is not null) ? " (at existing columns: each its own)" : ""))));
        }

        page.Children.Add(RebarForm.Group(number + ".1", "Levels", card, null, null, "ระดับ"));

        var legs = new StackPanel();
        // Both offsets refill the pages, so the panel note on the section page and the summary
        // follow the new lacing extent.
        legs.Children.Add(RebarForm.Row("Leg offset top", RebarForm.Num(s.LegTopMm, "mm", v => Set(_spec with { LegTopMm = v }, true), 110, true)));
        legs.Children.Add(RebarForm.Row("Leg offset bottom", RebarForm.Num(s.LegBottomMm, "mm", v => Set(_spec with { LegBottomMm = v }, true), 110, true)));
        legs.Children.Add(RebarForm.Note("The legs run the full height · the lacing starts this far above the base and stops this far under the top (orange in ELEVATION)"));
        page.Children.Add(RebarForm.Group(number + ".2", "Leg offsets (top / bottom)", legs, null, null, "ระยะยื่นขา"));
    }

    private void FillMembers(StackPanel page, int number)
    {
        var part = 0;
        // Leg is stored under the TopChord role; PartName and the preview legend map TopChord back
        // to "Leg".
        foreach (var (role, title, thai) in new[]
        {
            (TrussRole.TopChord, "Leg", "ขาเสา"),
            (TrussRole.Vertical, "Rung", "ตัวยึดขวาง"),
            (TrussRole.Diagonal, "Brace", "ตัวยึดทแยง"),
        })
        {
            // Reads _spec on every call, so handlers always see the member as it is now, not as it
            // was when the card was built.
            TrussSection Current() => _spec.Part(role);
            // Match turns the catalogue or file section into the spec's section, and only the
            // Section part of that role's entry is replaced.
            void Reload(FramingSection sec) =>
                Set(_spec.With(role, Current() with { Section = FramingProfiles.Match(sec) }), true);
            var card = new StackPanel();
            var shapeSwitch = new KitSwitch(TrussWindow.Shapes.Select(sh =>
                (sh.ToString(), TrussWindow.ShapeIcon(sh))).ToList(), Current().Section.Shape.ToString(), v =>
            {
                // Picks the first section no shorter than the current height capped at 75, minus
                // 0.1 of slack. A 100 mm leg looks for the first size of at least 74.9 mm, and a
                // 50 mm leg for at least 49.9 mm. Otherwise it takes the first entry.
                var shape = Enum.Parse<FramingShape>(v);
                var list = shape == FramingShape.Custom ? _customs : FramingProfiles.Standard(shape);
                var first = list.FirstOrDefault(x => x.HMm >= Math.Min(Current().Section.HMm, 75) - 0.1) ?? list.FirstOrDefault();
                if (first is not null)
                {
                    Reload(first);
                    return;
                }

                // An empty list, which happens for Custom when the file has no framing, changes
                // nothing. Rebuilding the page puts the switch back on the current shape before
                // the problem is reported.
                _bench.Fill();
                SetStatus("This file has no Structural Framing to use as Custom — load a framing family first", true);
            });
            // smaller than the framing dialogs — this panel holds three parts
            foreach (var tab in shapeSwitch.Panel.Children.OfType<Border>())
            {
                tab.Padding = new Thickness(7, 0, 7, 0);
            }

            card.Children.Add(RebarForm.Row("Shape", shapeSwitch.Element, 104));
            var custom = Current().Section.Shape == FramingShape.Custom;
            // Custom lists the file's framing types; every other shape lists the catalogue sizes
            // for that shape.
            var choices = custom ? _customs : FramingProfiles.Standard(Current().Section.Shape);
            var box = Kit.Dropdown(choices.Select(c => c.Name).ToList(), Current().Section.Name, 250);
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedItem is not string n || n == Current().Section.Name)
                {
                    return;
                }

                // Looked up by name in the same list the dropdown was filled from, taking the
                // first match.
                var picked = choices.FirstOrDefault(c => c.Name == n);
                if (picked is not null)
                {
                    Reload(picked);
                }
            };

            card.Children.Add(RebarForm.Row(custom ? "Framing type" : "Size", box, 104));
            var kg = FramingProfiles.KgPerMetre(Current().Section);
            card.Children.Add(RebarForm.Note(custom
                ? $"Structural Framing of this file · {Current().Section.BMm:0.#} × {Current().Section.HMm:0.#} mm"
                : $"{Current().Section.BMm:0.#} × {Current().Section.HMm:0.#} mm · {kg:0.00} kg/m"));
            // The pre-increment numbers the three cards .1, .2 and .3 under this page's number.
            page.Children.Add(RebarForm.Group(number + "." + ++part, title, card, null, null, thai));
        }

        page.Children.Add(RebarForm.Note("Every piece is Structural Framing · rungs and braces coped to the legs · braces coped to the rungs at a shared node"));
    }

    private void FillSummary(StackPanel page, int number)
    {
        var s = _spec;
        // Shown() gives the picked columns, or one sample column when none are picked. The totals
        // below are therefore for one sample column until locations exist.
        var places = Shown();
        var card = new StackPanel();
        card.Children.Add(RebarForm.Row("Section", RebarForm.Value(ShapeWord(s.Shape) + " · " + $"{s.WidthMm:#,0}"
            + (s.Shape == TrussShape.Simple ? "" : $" × {s.DepthMm:#,0}") + $" mm · rotation {s.AngleDeg:0.#}° · {WebWord(s)}")));
        card.Children.Add(RebarForm.Row("Locations", RebarForm.Value(_sites.Count == 0
            ? "None picked (1 sample column counted)"
            : _sites.Count + " column(s) · " + _way)));
        if (_sites.Any(x => x.TopZ is not null))
        {
            card.Children.Add(RebarForm.Row("Existing", RebarForm.Value($"{_sites.Count(x => x.TopZ is not null)} column(s): location, height, rotation taken · columns kept")));
        }

        // Lists up to four different heights. For example, places of 3000, 3000 and 3500 read
        // "3,000 · 3,500 mm".
        card.Children.Add(RebarForm.Row("Height", RebarForm.Value(places.Count == 0 ? "—" : string.Join(" · ",
            places.Select(p => p.Height).Distinct().Take(4).Select(h => $"{h:#,0}")) + " mm")));
        card.Children.Add(RebarForm.Row("Leg offsets", RebarForm.Value($"top {s.LegTopMm:#,0} · bottom {s.LegBottomMm:#,0} mm")));
        page.Children.Add(RebarForm.Group(number + ".1", "Settings", card, null, null, "ค่าที่ตั้ง"));

        var quantities = TrussColumnLayout.Quantities(s, places);
        var table = RebarForm.Table(new[] { "Part", "Section", "Pcs", "Axis m", "Cut m", "kg/m", "Weight kg" }, new double[] { 98, 150, 34, 56, 62, 48, 74 });
        // Data starts at row 1; row 0 holds the header names given to Table.
        var row = 1;
        foreach (var q in quantities)
        {
            RebarForm.Cell(table, row, 0, new TextBlock
            {
                Text = PartName(q.Role), Foreground = new SolidColorBrush(TrussWindow.Colour(q.Role)), FontWeight = FontWeights.Medium,
            });
            RebarForm.Cell(table, row, 1, new TextBlock { Text = q.Section, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 146 });
            RebarForm.Cell(table, row, 2, new TextBlock { Text = q.Pieces.ToString("#,0", CultureInfo.InvariantCulture) });
            RebarForm.Cell(table, row, 3, new TextBlock { Text = q.AxisM.ToString("#,0.00", CultureInfo.InvariantCulture) });
            RebarForm.Cell(table, row, 4, new TextBlock { Text = q.CutM.ToString("#,0.00", CultureInfo.InvariantCulture) });
            // A zero weight per metre means the section has no catalogue weight, so a dash and "no
            // data" are shown instead of numbers.
            RebarForm.Cell(table, row, 5, new TextBlock { Text = q.KgPerM > 0 ? q.KgPerM.ToString("0.00", CultureInfo.InvariantCulture) : "—" });
            RebarForm.Cell(table, row, 6, new TextBlock { Text = q.KgPerM > 0 ? q.Kg.ToString("#,0.0", CultureInfo.InvariantCulture) : "no data" });
            row++;
        }

        // The total row leaves the Section and kg/m columns empty, since those cannot be summed.
        RebarForm.Cell(table, row, 0, new TextBlock { Text = "Total", FontWeight = FontWeights.Medium });
        RebarForm.Cell(table, row, 2, new TextBlock { Text = quantities.Sum(q => q.Pieces).ToString("#,0", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
        RebarForm.Cell(table, row, 3, new TextBlock { Text = quantities.Sum(q => q.AxisM).ToString("#,0.00", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
        RebarForm.Cell(table, row, 4, new TextBlock { Text = quantities.Sum(q => q.CutM).ToString("#,0.00", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
        RebarForm.Cell(table, row, 6, new TextBlock { Text = quantities.Sum(q => q.Kg).ToString("#,0.0", CultureInfo.InvariantCulture), FontWeight = FontWeights.Medium });
        page.Children.Add(RebarForm.Group(number + ".2", "Members, lengths, weight", table, null, null, "สมาชิก ความยาว น้ำหนัก"));
        page.Children.Add(RebarForm.Note("Axis = node to node · cut = stopped at the legs' faces · weight from the section catalog · checks the shape only, not a strength design"));
    }

    /// <summary>
    /// Any role ordered before Vertical in the enum, TopChord included, reads as a leg; any role
    /// after Vertical reads as a brace.
    /// </summary>
    public static string PartName(TrussRole role) => role switch
    {
        < TrussRole.Vertical => "Leg",
        TrussRole.Vertical => "Rung",
        _ => "Brace",
    };

    /// <summary>
    /// Picked columns win. Otherwise a site named "Sample" at 0,0 is placed under the current spec
    /// and levels.
    /// </summary>
    private TrussColumnPlace Sample() =>
        _sites.Count > 0
            ? Places[0]
            : TrussColumnLayout.Place(_spec, new TrussColumnSite("Sample", 0, 0), LevelZ);

    /// <summary>Shown picture — picked columns, or one sample column until some are picked.</summary>
    private IReadOnlyList<TrussColumnPlace> Shown() =>
        _sites.Count > 0 ? Places : new[] { Sample() };

    private string Status()
    {
        // Spec problems are checked at the sample height and take priority over every other
        // message.
        var trouble = TrussColumnLayout.Check(_spec, Sample().Height);
        if (trouble.Count > 0)
        {
            return string.Join(" · ", trouble.Select(i => i.Message));
        }

        if (_sites.Count == 0)
        {
            return "No locations picked — showing a sample column · press Pick locations";
        }

        // Example: "3 column(s) · 120 pieces · 54.0 m · " followed by the host's pick description.
        var quantities = TrussColumnLayout.Quantities(_spec, Places);
        return $"{_sites.Count} column(s) · {quantities.Sum(q => q.Pieces):#,0} pieces · {quantities.Sum(q => q.AxisM):#,0.0} m · {_way}";
    }

    // Preview

    private FrameworkElement Preview()
    {
        // Choosing a view resets the zoom, since a pan or scale from one view would not fit
        // another.
        _modeSwitch = new KitSwitch(new[]
        {
            ("elevation", (UIElement)new TextBlock { Text = "ELEVATION", VerticalAlignment = VerticalAlignment.Center }),
            ("section", (UIElement)new TextBlock { Text = "SECTION", VerticalAlignment = VerticalAlignment.Center }),
            ("plan", (UIElement)new TextBlock { Text = "PLAN", VerticalAlignment = VerticalAlignment.Center }),
            ("3d", (UIElement)new TextBlock { Text = "3D", VerticalAlignment = VerticalAlignment.Center }),
        }, _mode, k => { _mode = k; _zoom.Matrix = Matrix.Identity; Draw(); });
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        // 1.25 × 0.8 = 1, so one press of each returns to the same scale; both zoom about the
        // canvas centre.
        bar.Children.Add(RebarForm.Small("+", () => ZoomBy(1.25)));
        bar.Children.Add(RebarForm.Small("−", () => ZoomBy(0.8)));
        // In 2D resetting the matrix is enough, because _ink carries it; the 3D view ignores this
        // matrix, so its scene is rebuilt.
        bar.Children.Add(RebarForm.Small("Fit", () => { _zoom.Matrix = Matrix.Identity; if (_mode == "3d") Draw(); }));
        DockPanel.SetDock(bar, Dock.Right);
        header.Children.Add(bar);
        header.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { _title, _sample },
        });
        var legend = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var (h, t) in new[] { (TrussRole.TopChord, "Leg"), (TrussRole.Vertical, "Rung"), (TrussRole.Diagonal, "Brace") })
        {
            var tag = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 2) };
            tag.Children.Add(new Border
            {
                Width = 16, Height = 4, Background = new SolidColorBrush(TrussWindow.Colour(h)),
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(2),
            });
            tag.Children.Add(new TextBlock { Text = t, FontSize = 12, Foreground = Kit.Brush("Mute") });
            legend.Children.Add(tag);
        }

        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(_modeSwitch.Element, Dock.Right);
        foot.Children.Add(_modeSwitch.Element);
        foot.Children.Add(legend);
        var stack = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        stack.Children.Add(header);
        stack.Children.Add(foot);
        // Added last, so the stage fills whatever space the docked header and footer leave.
        stack.Children.Add(_stage);
        return stack;
    }

    private void ZoomBy(double f)
    {
        var m = _zoom.Matrix;
        // Uses the canvas centre because these buttons have no cursor position to zoom around.
        m.ScaleAt(f, f, _canvas.ActualWidth / 2, _canvas.ActualHeight / 2);
        _zoom.Matrix = m;
    }

    private void Draw()
    {
        // Keeps the switch in step when the mode was changed from outside, through View.
        _modeSwitch?.Choose(_mode);
        _title.Text = "Preview — " + ShapeWord(_spec.Shape);
        var on = _sites.Count > 0;
        _sample.Text = on ? $"· {_sites.Count} picked" : "· sample (no locations picked)";
        // A warm amber marks that the preview shows a sample rather than picked columns.
        _sample.Foreground = on ? Kit.Brush("Mute") : new SolidColorBrush(Color.FromRgb(178, 107, 0));
        if (_mode == "3d")
        {
            _stage.Content = _view3D.Element;
            _view3D.Show(Scene());
        }
        else
        {
            _stage.Content = _canvas;
            Draw2D();
        }

        // Create counts the columns that will build — the chosen ones, not just the sample
        var sample = TrussColumnLayout.Check(_spec, Sample().Height);
        // Spec problems at the sample height disable Create entirely. Otherwise each picked place
        // is checked at its own height, so five picks with one too short give "Create 4". With
        // nothing picked Places is empty, the count is 0 and Create stays disabled.
        var will = sample.Count == 0 ? Places.Count(p => TrussColumnLayout.Check(_spec, p.Height).Count == 0) : 0;
        _bench.Create.Content = will == 0 ? "Create" : $"Create {will:#,0}";
        _bench.Create.IsEnabled = will > 0;
        // The status is flagged as a problem only when the spec itself fails the check.
        _bench.SetStatus(Status(), sample.Count > 0);
    }

    private void Draw2D()
    {
        // _ink is cleared and re-added, so old shapes and captions placed on _canvas never pile up
        // between redraws.
        _canvas.Children.Clear();
        _ink.Children.Clear();
        _canvas.Children.Add(_ink);
        // Before layout, or when squeezed, the canvas is too small to draw; SizeChanged calls back
        // once it grows.
        if (_canvas.ActualWidth < 40 || _canvas.ActualHeight < 40)
        {
            return;
        }

        if (_mode == "plan")
        {
            DrawPlan();
        }
        else if (_mode == "section")
        {
            DrawSection();
        }
        else
        {
            DrawElevation();
        }
    }

    private static Brush B(Color c) => new SolidColorBrush(c);

    /// <summary>
    /// Adds to _ink, so every line drawn this way follows zoom and pan.
    /// </summary>
    private void Line(Point a, Point b, Brush brush, double width, DoubleCollection? dash = null) =>
        _ink.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = brush, StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeDashArray = dash,
        });

    private void Text(string text, Point at, double size = 11, bool centre = true, Brush? brush = null)
    {
        var t = new TextBlock { Text = text, FontSize = size, Foreground = brush ?? Kit.Brush("Ink") };
        // Measuring first gives the size used to place it. The given point is the text's bottom
        // edge, either centred on it or left-aligned at it.
        t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(t, at.X - (centre ? t.DesiredSize.Width / 2 : 0));
        Canvas.SetTop(t, at.Y - t.DesiredSize.Height);
        _ink.Children.Add(t);
    }

    /// <summary>
    /// Draws an 8 px slanted tick through the point, used to end dimension lines.
    /// </summary>
    private void Tick(Point p) => Line(new Point(p.X - 4, p.Y + 4), new Point(p.X + 4, p.Y - 4), Kit.Brush("Ink"), 1.2);

    /// <summary>
    /// Added to _canvas rather than _ink, so the caption stays at the top left whatever the zoom or
    /// pan.
    /// </summary>
    private void Caption(string text) => _canvas.Children.Add(new TextBlock
    {
        Text = text, FontSize = 11, Foreground = Kit.Brush("Mute"), Margin = new Thickness(4, 2, 0, 0),
    });

    // Elevation — the width face of the sample column, to scale.
    private void DrawElevation()
    {
        // Draws the sample column, which is the first picked one when any are picked.
        var place = Sample();
        var trouble = TrussColumnLayout.Check(_spec, place.Height);
        if (trouble.Count > 0)
        {
            Text("Fix the settings first: " + string.Join(" · ", trouble.Select(i => i.Message)),
                new Point(16, 30), 12.5, false, Kit.Brush("DangerText"));
            return;
        }

        // (ux, uy) is the unit direction of the width at the column's rotation. Along projects a
        // plan point onto it relative to the column centre, giving the horizontal drawing
        // coordinate.
        var a = place.AngleDeg * Math.PI / 180.0;
        var (ux, uy) = (Math.Cos(a), Math.Sin(a));
        double Along(FrPt p) => (p.X - place.X) * ux + (p.Y - place.Y) * uy;
        // World gives the pieces in model space; each piece has end points A and B and an outward
        // direction Out used to pick a face.
        var world = TrussColumnLayout.World(_spec,
            new[] { place });
        // Horizontal room needed, with at least 400 mm. Example: width 300 gives 500, and width
        // 100 gives 400.
        var span = Math.Max(_spec.WidthMm, 200) + 200;
        // Pixels per millimetre, keeping 220 px across for level labels and dimensions and 80 px
        // up and down. Example: an 800 × 600 canvas, span 500 and height 3000 give min(1.16,
        // 0.173), so 0.173.
        var k = Math.Min((_canvas.ActualWidth - 220) / span, (_canvas.ActualHeight - 80) / place.Height);
        var cx = _canvas.ActualWidth / 2;
        // The base sits 40 px above the canvas bottom, and P turns height above the base into
        // upward distance.
        var oy = _canvas.ActualHeight - 40;
        Point P(double u, double z) => new(cx + u * k, oy - (z - place.BaseZ) * k);

        // (vx, vy) is square to the width axis in plan; the filter below keeps pieces whose Out
        // has a dot product with its negative above 0.5.
        var (vx, vy) = (-Math.Sin(a), Math.Cos(a));
        // Legs are always drawn, and a two-leg column has a single face, so all its pieces pass
        // too.
        foreach (var p in world.Where(p => p.Piece.Role == TrussRole.TopChord || _spec.Shape == TrussShape.Simple
                     ? true
                     // rungs and braces only on the face turned to the viewer
                     : (p.Out.X * -vx + p.Out.Y * -vy) > 0.5)
                     .OrderBy(p => p.Piece.Role == TrussRole.TopChord ? 1 : 0))
        {
            // Stroke width is the section height to scale, with 1.2 px as the smallest.
            var w = Math.Max(1.2, _spec.Part(p.Piece.Role).Section.HMm * k);
            Line(P(Along(p.A), p.A.Z), P(Along(p.B), p.B.Z), B(TrussWindow.Colour(p.Piece.Role)), w);
        }

        // legs highlighted past the end rungs (offset zones)
        var outer = _spec.WidthMm / 2;
        // Stations run from the first to the last web node measured from the base. The stretches
        // below the first and above the last are the leg offsets.
        var stations = TrussColumnLayout.Stations(_spec, place.Height);
        foreach (var side in new[] { -outer, outer })
        {
            Line(P(side, place.BaseZ), P(side, place.BaseZ + stations[0]),
                B(Orange), Math.Max(3, _spec.LegPart.Section.HMm * k));
            Line(P(side, place.BaseZ + stations[^1]), P(side, place.TopZ),
                B(Orange), Math.Max(3, _spec.LegPart.Section.HMm * k));
        }

        // level lines along the base/top
        var mute = Kit.Brush("Mute");
        foreach (var (z, label) in new[] { (place.BaseZ, "Base"), (place.TopZ, "Top") })
        {
            // Dashed level lines reach 60 px past each leg, and their labels start just beyond the
            // right end.
            var l1 = new Point(P(-outer, z).X - 60, P(0, z).Y);
            var l2 = new Point(P(outer, z).X + 60, P(0, z).Y);
            Line(l1, l2, mute, 0.6, new DoubleCollection { 4, 3 });
            Text(label, new Point(P(outer, z).X + 64, P(0, z).Y + 7), 10.5, false, mute);
        }

        // The first dimension column is 46 px right of the right leg; the overall height goes in a
        // second column 46 px further out.
        var rx = P(outer, 0).X + 46;

        void Dimension(double z0, double z1, Brush ink)
        {
            Line(new Point(rx, P(0, z0).Y), new Point(rx, P(0, z1).Y), ink, 0.8);
            Tick(new Point(rx, P(0, z0).Y));
            Tick(new Point(rx, P(0, z1).Y));
            // The number is dropped when the dimension is 14 px or shorter, where it would overlap
            // the ticks.
            if (Math.Abs(z1 - z0) * k > 14)
            {
                Text($"{z1 - z0:#,0}", new Point(rx + 6, (P(0, z0).Y + P(0, z1).Y) / 2 + 7), 10.5, false, ink);
            }
        }

        Dimension(place.BaseZ, place.BaseZ + stations[0], B(Orange));
        Dimension(place.BaseZ + stations[^1], place.TopZ, B(Orange));
        rx += 46;
        Dimension(place.BaseZ, place.TopZ, Kit.Brush("Ink"));
        Caption($"ELEVATION — width face · {place.Height:#,0} mm tall · {stations.Count - 1} panels · orange = legs past the end rungs");
    }

    // Sample section — one rotated section, to scale; the angle is shown
    private void DrawSection()
    {
        var legs = TrussColumnLayout.Legs(_spec);
        // Span is the larger of width and depth, width alone for two legs, plus two leg section
        // heights. The same span on both axes keeps the fit square under any rotation.
        double span = Math.Max(_spec.WidthMm, _spec.Shape == TrussShape.Simple ? 0 : _spec.DepthMm) + _spec.LegPart.Section.HMm * 2;
        var k = Math.Min((_canvas.ActualWidth - 180) / span, (_canvas.ActualHeight - 140) / span);
        var cx = _canvas.ActualWidth / 2;
        var cy = _canvas.ActualHeight / 2;
        var a = _spec.AngleDeg * Math.PI / 180.0;
        // Rotates each section point by the spec angle counter-clockwise, then flips y so positive
        // y points up on screen.
        Point P(double x, double y) => new(cx + (x * Math.Cos(a) - y * Math.Sin(a)) * k, cy - (x * Math.Sin(a) + y * Math.Cos(a)) * k);
        // Faces gives pairs of leg indices, one pair per face; each face is drawn as a line in the
        // brace colour.
        foreach (var (i, j) in TrussColumnLayout.Faces(_spec))
        {
            Line(P(legs[i].X, legs[i].Y), P(legs[j].X, legs[j].Y), B(TrussWindow.Colour(TrussRole.Diagonal)), 2.4);
        }

        // The dashed plan X is drawn only for SteppedCross with four legs, joining opposite
        // corners 0–2 and 1–3.
        if (_spec.Step == TrussStep.SteppedCross && legs.Count == 4)
        {
            foreach (var (i, j) in new[] { (0, 2), (1, 3) }) // the two crossed X diagonals
            {
                Line(P(legs[i].X, legs[i].Y), P(legs[j].X, legs[j].Y), B(TrussWindow.Colour(TrussRole.Vertical)), 2, new DoubleCollection { 5, 3 });
            }
        }

        foreach (var (x, y) in legs)
        {
            var at = P(x, y);
            // Leg size is drawn to scale with an 8 px minimum, as a circle for Round sections and
            // a square otherwise.
            var d = Math.Max(8, _spec.LegPart.Section.HMm * k);
            var dot = _spec.LegPart.Section.Shape == FramingShape.Round
                ? (System.Windows.Shapes.Shape)new System.Windows.Shapes.Ellipse()
                : new System.Windows.Shapes.Rectangle();
            dot.Width = d;
            dot.Height = d;
            dot.Fill = B(TrussWindow.Colour(TrussRole.TopChord));
            dot.Stroke = Kit.Brush("Ink");
            Canvas.SetLeft(dot, at.X - d / 2);
            Canvas.SetTop(dot, at.Y - d / 2);
            _ink.Children.Add(dot);
        }

        Caption($"SECTION — {ShapeWord(_spec.Shape)} · width {_spec.WidthMm:#,0}" + (_spec.Shape == TrussShape.Simple ? "" : $" × depth {_spec.DepthMm:#,0}") + $" mm · rotation {_spec.AngleDeg:0.#}° · to scale");
    }

    private void DrawPlan()
    {
        var places = Shown();
        var legs = TrussColumnLayout.Legs(_spec);
        double minX = 0;
        double maxX = 0;
        double minY = 0;
        double maxY = 0;
        // Each column's leg offsets are rotated by that column's own angle and moved to its X,Y,
        // and every leg remembers its column.
        var dots = places.SelectMany(p => legs.Select(l =>
        {
            var a = p.AngleDeg * Math.PI / 180.0;
            return new Point(
                p.X + l.X * Math.Cos(a) - l.Y * Math.Sin(a),
                p.Y + l.X * Math.Sin(a) + l.Y * Math.Cos(a));
        }).Select(q => (place: p, at: q))).ToList();
        // Adds 500 mm of margin around all legs so the outermost columns and their labels are not
        // on the edge.
        minX = dots.Min(d => d.at.X) - 500;
        maxX = dots.Max(d => d.at.X) + 500;
        minY = dots.Min(d => d.at.Y) - 500;
        maxY = dots.Max(d => d.at.Y) + 500;
        // One scale for both axes keeps plan shapes true, with 40 px kept clear on every side.
        var scale = Math.Min((_canvas.ActualWidth - 80) / (maxX - minX), (_canvas.ActualHeight - 80) / (maxY - minY));
        var ox = (_canvas.ActualWidth - (maxX - minX) * scale) / 2;
        var oy = (_canvas.ActualHeight - (maxY - minY) * scale) / 2;
        // Flips y so plan north points up on screen.
        Point At(Point p) => new(ox + (p.X - minX) * scale, _canvas.ActualHeight - oy - (p.Y - minY) * scale);
        // Grouping by place keeps each column's corners in leg order, so the Faces indices apply
        // to them.
        foreach (var group in dots.GroupBy(d => d.place))
        {
            var corners = group.Select(d => At(d.at)).ToList();
            foreach (var (i, j) in TrussColumnLayout.Faces(_spec))
            {
                Line(corners[i], corners[j], B(TrussWindow.Colour(TrussRole.Diagonal)), 1.6);
            }

            foreach (var c in corners)
            {
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 7, Height = 7, Fill = B(TrussWindow.Colour(TrussRole.TopChord)),
                };
                Canvas.SetLeft(dot, c.X - 3.5);
                Canvas.SetTop(dot, c.Y - 3.5);
                _ink.Children.Add(dot);
            }

            // The name is placed a little below the column centre, with its bottom edge 26 px
            // under it.
            var label = At(new Point(group.Key.X, group.Key.Y));
            Text(group.Key.Name, new Point(label.X, label.Y + 26), 10.5, true, Kit.Brush("Mute"));
        }

        Caption(_sites.Count == 0 ? "PLAN — sample (no locations picked)" : $"PLAN — {_sites.Count} column(s) · {_way}");
    }

    // 3-D

    private RebarScene? Scene()
    {
        var places = Shown();
        var tubes = new List<(FrPt A, FrPt B, FrPt Out, Color Colour)>();
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double minZ = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        double maxZ = double.MinValue;
        // Each piece becomes one or more solid segments, shaped by its role's section, its cut
        // ends, its outward direction and its Across vector.
        foreach (var piece in TrussColumnLayout.World(_spec, places))
        {
            foreach (var (pa, pb, po) in FramingProfiles.Solid(_spec.Part(piece.Piece.Role).Section, piece.CutA, piece.CutB, piece.Out, piece.Across))
            {
                tubes.Add((pa, pb, po, TrussWindow.Colour(piece.Piece.Role)));
            }

            // The bounds come from the axis end points A and B only, not from the cut ends or the
            // section thickness.
            foreach (var p in new[] { piece.A, piece.B })
            {
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
        }

        // An empty tube list gives null instead of a scene.
        return tubes.Count == 0 ? null : new RebarScene(Array.Empty<RebarTube>(), Array.Empty<RebarBox>(),
            new FrPt(minX, minY, minZ), new FrPt(maxX, maxY, maxZ), null, tubes, null);
    }

    /// <summary>Cross-section picture — simple · triangle · rectangle.</summary>
    public static UIElement SectionPicture(TrussShape kind, double size)
    {
        var g = new DrawingGroup();
        var pen = new Pen(new SolidColorBrush(TrussWindow.Colour(TrussRole.Diagonal)), size / 18)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // Corners sit on a square from 20% to 80% of the picture size, with the two-leg shape on
        // the middle line.
        var (left, right) = (size * 0.2, size * 0.8);
        var (top, bottom) = (size * 0.2, size * 0.8);
        var mid = size * 0.5;
        var corners = kind switch
        {
            TrussShape.Triangle => new[] { new Point(left, bottom), new Point(right, bottom), new Point(mid, top) },
            TrussShape.Rectangle => new[] { new Point(left, top), new Point(right, top), new Point(right, bottom), new Point(left, bottom) },
            _ => new[] { new Point(left, mid), new Point(right, mid) },
        };
        for (var i = 0; i < corners.Length; i++)
        {
            // For two legs only the single segment between them is drawn; without this the loop
            // would draw it again back the other way.
            if (corners.Length == 2 && i == 1)
            {
                break;
            }

            g.Children.Add(new GeometryDrawing(null, pen,
                new LineGeometry(corners[i], corners[(i + 1) % corners.Length])));
        }

        foreach (var c in corners)
        {
            g.Children.Add(new GeometryDrawing(Brushes.White, new Pen(Kit.Brush("Ink"), size / 34),
                new EllipseGeometry(c, size / 11, size / 11)));
        }

        // The invisible full-size rectangle makes the drawing's bounds the whole square, so the
        // picture keeps its size and centring.
        g.Children.Add(new GeometryDrawing(null, new Pen(Brushes.Transparent, 0.1),
            new RectangleGeometry(new Rect(0, 0, size, size))));
        return RebarPictures.Picture(g, size, size);
    }

    private static UIElement HeightPicture(double size)
    {
        Pen P(Color c, double w) => new(new SolidColorBrush(c), w)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var g = new DrawingGroup();
        // The two legs are at 32% and 68% across.
        var (a, b) = (size * 0.32, size * 0.68);
        // The legs run from 22% to 78% down.
        g.Children.Add(new GeometryDrawing(null, P(TrussWindow.Colour(TrussRole.TopChord), size / 14),
            Geometry.Parse(FormattableString.Invariant($"M{a},{size * 0.22} V{size * 0.78} M{b},{size * 0.22} V{size * 0.78}"))));
        // The lacing runs from a top rung down through a zigzag to a bottom rung, all between the
        // two legs.
        g.Children.Add(new GeometryDrawing(null, P(TrussWindow.Colour(TrussRole.Diagonal), size / 26),
            Geometry.Parse(FormattableString.Invariant($"M{a},{size * 0.22} H{b} L{a},{size * 0.41} L{b},{size * 0.59} L{a},{size * 0.78} H{b}"))));
        // The orange stubs are the legs carried on past the end rungs, from 8% to 22% and from 78%
        // to 92%.
        g.Children.Add(new GeometryDrawing(null, P(Orange, size / 14),
            Geometry.Parse(FormattableString.Invariant($"M{a},{size * 0.08} V{size * 0.22} M{b},{size * 0.08} V{size * 0.22} M{a},{size * 0.78} V{size * 0.92} M{b},{size * 0.78} V{size * 0.92}"))));
        // Fixes the picture's bounds to the full square, like the section picture.
        g.Children.Add(new GeometryDrawing(null, new Pen(Brushes.Transparent, 0.1),
            new RectangleGeometry(new Rect(0, 0, size, size))));
        return RebarPictures.Picture(g, size, size);
    }
}
