/*
 * Draws a wall's reinforcement in WPF as either a 2D canvas or a 3D view, with a two-way switch
 * choosing which one shows. The canvas holds an elevation with its openings and a section through
 * the thickness beside it. Show stores the wall and plan and redraws the canvas; when 3D is
 * showing, it also restarts a 150 ms timer so that a burst of updates rebuilds the 3D scene once.
 * Both views take their bars from All, which merges per-area bars and explicit sets into (role,
 * diameter, path) triples. Lit decides which roles keep their colour and which go grey. The 3D
 * camera is refitted only after the wall's dimensions change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// The elevation of a wall and its bars, with a section through the
/// thickness beside it, switchable to a 3D view.
/// </summary>
public sealed class WallRebarPreview
{
    private static readonly SolidColorBrush Ink = new(Color.FromRgb(74, 97, 121));
    private static readonly Color Grey = Color.FromRgb(196, 203, 211);               // dimmed roles

    private readonly Canvas _canvas;
    private readonly WrapPanel _legend;
    private readonly TextBlock _title;
    private WlWall? _wall;
    private WlPlan? _plan;
    private readonly Rebar3DView _view3D;
    /// <summary>
    /// _fit asks the next 3D display to call Fit; Show sets it on a size change and the switch
    /// clears it once used.
    /// </summary>
    private bool _in3D, _fit = true;

    /// <summary>The roles to show in colour — the rest go to grey
    /// while it's set; null for all.</summary>
    public IReadOnlySet<string>? Lit { get; set; }
    /// <summary>
    /// A one-shot debounce: each tick stops the timer before rebuilding the scene.
    /// </summary>
    private readonly DispatcherTimer _later = new() { Interval = System.TimeSpan.FromMilliseconds(150) };

    public WallRebarPreview()
    {
        _canvas = new Canvas { ClipToBounds = true, Background = Brushes.White };
        // The scale depends on ActualWidth and ActualHeight, so every resize needs a full redraw.
        _canvas.SizeChanged += (_, _) => Draw();
        _legend = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };             // a name per colour
        _title = new TextBlock { FontSize = 12, Foreground = Ink, Margin = new Thickness(2, 0, 2, 6),
            TextWrapping = TextWrapping.Wrap };
        // flat, not the bare canvas, is what the switch hides and shows and what sits in the
        // layout grid.
        var flat = SlabRebarPreview.Zoomable(_canvas);

        // the 3D view, shown in place of the 2D one
        _view3D = new Rebar3DView();
        var view3D = _view3D.Element;
        view3D.Visibility = Visibility.Collapsed;
        var modes = new KitSwitch(new[] {
            ("2d", (UIElement)new TextBlock { Text = "2D", VerticalAlignment = VerticalAlignment.Center }),
            ("3d", (UIElement)new TextBlock { Text = "3D", VerticalAlignment = VerticalAlignment.Center }) }, "2d", k =>
        {
            // The scene is rebuilt on each switch to 3D because Show only redraws the 2D canvas at
            // once.
            _in3D = k == "3d";
            flat.Visibility = _in3D ? Visibility.Collapsed : Visibility.Visible;
            view3D.Visibility = _in3D ? Visibility.Visible : Visibility.Collapsed;
            if (_in3D)
            {
                _view3D.Show(Scene());
                if (_fit) { _view3D.Fit(); _fit = false; }
            }
        });
        // Fires only while 3D is showing; a tick that comes after switching back to 2D does
        // nothing.
        _later.Tick += (_, _) => { _later.Stop(); if (_in3D) _view3D.Show(Scene()); };
        modes.Element.HorizontalAlignment = HorizontalAlignment.Right;
        modes.Element.Margin = new Thickness(0, 8, 0, 0);

        // The legend takes its colours from WallRebarPictures.Of, the same source the bars use, so
        // the swatches match the drawing.
        foreach (var (w, label) in new[] {
            ("vertical", "แนวตั้ง"), ("horizontal", "แนวนอน"),
            ("edge", "ขอบช่องเปิด"), ("diagonal", "กันร้าว 45°"),
            ("opening-u", "U ช่องเปิด"), ("wall-u", "U ขอบผนัง")
        })
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 2) };
            item.Children.Add(new Border {
                Width = 14, Height = 3, Background = new SolidColorBrush(WallRebarPictures.Of(w)),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            item.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = Ink });
            _legend.Children.Add(item);
        }

        var panel = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top);  panel.Children.Add(_title);
        DockPanel.SetDock(_legend, Dock.Top); panel.Children.Add(_legend);
        DockPanel.SetDock(modes.Element, Dock.Bottom); panel.Children.Add(modes.Element);
        // Both views share one grid cell, and only one is visible at a time.
        panel.Children.Add(new Grid { Children = { flat, view3D } });
        Element = panel;
    }

    public FrameworkElement Element { get; }

    public void Show(WlWall wall, WlPlan plan, string title)
    {
        // The |= keeps a fit that is still pending from an earlier size change while 2D was
        // showing; the first wall always forces one.
        _fit |= _wall == null || _wall.Length != wall.Length || _wall.Height != wall.Height
            || _wall.Thickness != wall.Thickness;
        _wall = wall;
        _plan = plan;
        _title.Text = title;
        Draw();
        // Stop then Start resets the 150 ms interval, so calls closer together than that yield a
        // single rebuild.
        if (_in3D) { _later.Stop(); _later.Start(); }
    }

    /// <summary>
    /// With Lit null, nothing is dimmed.
    /// </summary>
    private bool Dim(string role) => Lit != null && !Lit.Contains(role);

    /// <summary>The role a layer's bars are drawn with — vertical or horizontal,
    /// by whether the layer is a major one and the area's major direction.</summary>
    private static string WayOf(WlArea a, string layer) =>
        layer.EndsWith("major", System.StringComparison.Ordinal) == a.MajorVertical
            ? "vertical" : "horizontal";

    /// <summary>
    /// Yields nothing until both a wall and a plan have been shown. Area bars get their role from
    /// WayOf, while sets carry their own role.
    /// </summary>
    private IEnumerable<(string role, double d, IReadOnlyList<FrPt> path)> All()
    {
        if (_wall is { } w && _plan is { } p)
        {
            foreach (var a in p.Areas)
                foreach (var bar in WallRebarPlanner.Bars(w, a))
                    yield return (WayOf(a, bar.Layer), bar.Bar.D, bar.Path);
            foreach (var s in p.Sets)
                foreach (var path in WallRebarPlanner.Bars(s))
                    yield return (s.Role, s.Bar.D, path);
        }
    }

    // ---- 2D ------------------------------------------------------------

    /// <summary>The elevation, the section A-A beside it, and the bars on both.</summary>
    private void Draw()
    {
        _canvas.Children.Clear();
        if (_wall is not { } w || _plan == null) return;
        double W = _canvas.ActualWidth, H = _canvas.ActualHeight;
        // Below 20 px the canvas is left empty rather than drawn at a degenerate scale.
        if (W < 20 || H < 20) return;

        // The gap between elevation and section is at least 300, or twice the thickness if that is
        // larger.
        double gap = System.Math.Max(300, w.Thickness * 2);
        // k is pixels per wall unit, the smaller of the horizontal and vertical fits. For example,
        // with W=848, Length=5000, gap=400 and Thickness=200, the width gives 800/5800 ≈ 0.138.
        // With H=564 and Height=3000, the height gives 500/3000 ≈ 0.167. So k ≈ 0.138.
        double k = System.Math.Min((W - 48) / (w.Length + gap + w.Thickness + 200), (H - 48 - 16) / w.Height);
        // oy is the wall's base in pixels; heights are subtracted because canvas Y grows downward.
        double ox = 24, oy = 24 + w.Height * k, sx = ox + (w.Length + gap) * k;
        // E maps elevation coordinates (along, up) and S maps section coordinates (through the
        // thickness, up), with both sharing the same baseline.
        System.Windows.Point E(double u, double v) => new(ox + u * k, oy - v * k);
        System.Windows.Point S(double y, double v) => new(sx + y * k, oy - v * k);

        var fill = new SolidColorBrush(Color.FromRgb(241, 243, 245));
        Rect(E(0, w.Height), E(w.Length, 0), fill, Ink, 1);
        foreach (var o in w.Openings) Rect(E(o.U0, o.V1), E(o.U1, o.V0), Brushes.White, Ink, 1);

        Rect(S(0, w.Height), S(w.Thickness, 0), fill, Ink, 1);
        { var at = S(w.Thickness / 2, 0); at.Y = oy + 4; Label("A-A", at, center: true); }

        // ------------------------------------------------------ the bars
        double cut = Enumerable.Range(0, 41)
            .Select(i => w.Length / 2 + ((i % 2 == 0) ? 1 : -1) * (i + 1) / 2 * w.Length / 40)
            .FirstOrDefault(u => u > 0 && u < w.Length
                && w.Openings.All(o => u < o.U0 - 150 || u > o.U1 + 150), w.Length / 2);

        // dimmed roles first, the grid under the rest
        foreach (var (role, d, path) in All()
            .OrderBy(x => Dim(x.role) ? 0 : 1)
            .ThenBy(x => x.role == "vertical" || x.role == "horizontal" ? 0 : 1))
        {
            // The ordering paints dimmed bars first and grid bars before the others, so lit and
            // special bars stay on top.
            var colour = Dim(role) ? Grey : WallRebarPictures.Of(role);
            bool grid = role == "vertical" || role == "horizontal";
            // the far face's grid stays out of the elevation while any area has an IntMajor
            if (!grid || path[0].Y < w.Thickness / 2 || _plan.Areas.All(a => a.IntMajor == null))
                Poly(path.Select(p => E(p.X, p.Z)), colour, grid ? (Lit != null && !Dim(role) ? 1.6 : 0.8) : 1.8);

            // cut is the section line. Candidates step out from mid-length by Length/40,
            // alternating: L/2, L/2−L/40, L/2+L/40, L/2−2L/40, and so on. The first one inside the
            // wall and more than 150 clear of every opening wins; otherwise mid-length is used.
            double u0 = path.Min(p => p.X), u1 = path.Max(p => p.X);
            // Bars lying in the cut plane, within 1 unit, are drawn full length on the section.
            if (path.All(p => System.Math.Abs(p.X - cut) < 1))
                Poly(path.Select(p => S(p.Y, p.Z)), colour, grid ? 1.2 : 1.8);
            else
            {
                // A straight level bar crossing the cut shows in section as a dot 1.5× its scaled
                // diameter, at least 2 px; continue skips the U-bar check.
                if (u0 <= cut && u1 >= cut && path.Count == 2 && System.Math.Abs(path[0].Z - path[1].Z) < 1)
                { Dot(S(path[0].Y, path[0].Z), colour, System.Math.Max(2, d * k * 1.5)); continue; }
                // U bars lying in a plane of constant X appear on the section only within 120 of
                // the cut.
                if ((role == "wall-u" || role == "opening-u") && path.All(p => System.Math.Abs(p.X - path[0].X) < 1))
                    if (System.Math.Abs(path[0].X - cut) < 120)
                        Poly(path.Select(p => S(p.Y, p.Z)), colour, 1.6);
            }
        }

        { var at = E(w.Length / 2, 0); at.Y = oy + 4; Label($"{w.Length / 1000:0.00} ม.", at, center: true); }
        { var at = E(0, w.Height / 2); at.X = ox - 22; Label($"{w.Height / 1000:0.00}", at); }
        { var at = S(w.Thickness / 2, w.Height); at.Y = oy - w.Height * k - 16; Label($"{w.Thickness:0}", at, center: true); }
    }

    private void Rect(System.Windows.Point a, System.Windows.Point b, Brush fill, Brush stroke, double width)
    {
        // Taking the absolute size and the minimum corner lets the caller pass either diagonal
        // pair.
        var shape = new Rectangle { Width = System.Math.Abs(b.X - a.X), Height = System.Math.Abs(b.Y - a.Y), Fill = fill, Stroke = stroke, StrokeThickness = width };
        Canvas.SetLeft(shape, System.Math.Min(a.X, b.X));
        Canvas.SetTop(shape, System.Math.Min(a.Y, b.Y));
        _canvas.Children.Add(shape);
    }

    private void Poly(IEnumerable<System.Windows.Point> points, Color colour, double width)
    {
        _canvas.Children.Add(new Polyline
        {
            Points = new PointCollection(points),
            Stroke = new SolidColorBrush(colour), StrokeThickness = width,
            StrokeLineJoin = PenLineJoin.Round
        });
    }

    private void Dot(System.Windows.Point at, Color colour, double size)
    {
        var dot = new Ellipse { Width = size, Height = size, Fill = new SolidColorBrush(colour) };
        // Offsetting by half the size centres the dot on the point.
        Canvas.SetLeft(dot, at.X - size / 2); Canvas.SetTop(dot, at.Y - size / 2);
        _canvas.Children.Add(dot);
    }

    private void Label(string text, System.Windows.Point at, bool center = false)
    {
        var label = new TextBlock { Text = text, FontSize = 11, Foreground = Ink };
        // Measuring with unlimited space gives the natural width needed for centring before the
        // label is placed.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(label, center ? at.X - label.DesiredSize.Width / 2 : at.X);
        Canvas.SetTop(label, at.Y);
        _canvas.Children.Add(label);
    }

    // ---- 3D ------------------------------------------------------------

    /// <summary>The wall's bars and concrete as a 3D scene; null without a wall.</summary>
    private RebarScene? Scene()
    {
        // With no wall the scene is null; the bars need a plan as well, so All yields none without
        // one.
        if (_wall is not { } w) return null;
        // An alpha of 46 makes the concrete translucent so the bars inside stay visible.
        var concrete = Color.FromArgb(46, 154, 168, 182);
        // Diameters below 8 are raised to 8 so thin bars remain visible as tubes.
        var tubes = All().Select(b => new RebarTube(b.path, System.Math.Max(b.d, 8), false,
            Dim(b.role) ? Grey : WallRebarPictures.Of(b.role))).ToList();
        // Each piece tuple gives opposite corners along the length and height; every box spans the
        // full thickness from 0 to Thickness.
        var boxes = WallRebarPlanner.Pieces(w).Select(p => new RebarBox(
            new FrPt(p.Item1, 0, p.Item2), new FrPt(p.Item3, w.Thickness, p.Item4), concrete, true)).ToList();
        // The scene bounds are the wall's full box, from the origin to length × thickness ×
        // height.
        return new RebarScene(tubes, boxes, new FrPt(0, 0, 0), new FrPt(w.Length, w.Thickness, w.Height),
            null, null, null);
    }

    /// <summary>The wall's bars as colour-keyed 3D tubes.</summary>
    public static IEnumerable<RebarTube> Tubes(WlWall wall, WlPlan plan)
    {
        // Unlike Scene, these tubes ignore Lit and keep true diameters with no minimum; it is
        // static, so no instance state is needed.
        foreach (var a in plan.Areas)
            foreach (var bar in WallRebarPlanner.Bars(wall, a))
                yield return new RebarTube(bar.Path, bar.Bar.D, false, WallRebarPictures.Of(WayOf(a, bar.Layer)));
        foreach (var s in plan.Sets)
            foreach (var path in WallRebarPlanner.Bars(s))
                yield return new RebarTube(path, s.Bar.D, false, WallRebarPictures.Of(s.Role));
    }
}
