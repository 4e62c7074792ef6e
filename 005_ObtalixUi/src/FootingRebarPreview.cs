/*
 * Draws a footing cap and its rebar sets three ways: as a plan, as a section cut along the pile
 * row nearest the outline's mean Y, and as a 3D scene. Show stores the cap and sets, rebuilds the
 * legend and calls Redraw. Redraw repaints both canvases and, while the 3D tab is active, restarts
 * a 150 ms timer so the scene is rebuilt once after changes settle. Light sets which role keys are
 * emphasised, and every drawer greys out sets whose key falls outside that set. The canvases also
 * repaint on their own size changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Obtalix.Core.Rebar;

namespace Obtalix.Ui;

/// <summary>
/// Plan, cut-section and 3D pictures of a rebar-designed footing. Each set is a
/// polyline in its role's colour (hooked where the detail calls for it); piles sit dashed under the slab in plan and section.
/// </summary>
public sealed class FootingRebarPreview
{
    private static readonly SolidColorBrush Ink = new(Color.FromRgb(74, 97, 121)), Edge = new(Color.FromRgb(32, 32, 32)),
        Fill = new(Color.FromRgb(238, 238, 238)), PileFill = new(Color.FromRgb(223, 230, 238)), PileEdge = new(Color.FromRgb(122, 136, 150));
    private static readonly Color Grey = Color.FromRgb(196, 203, 211);
    public FrameworkElement Element { get; }
    private readonly Canvas _plan, _section;
    private readonly WrapPanel _legend;
    private readonly TextBlock _title;
    private readonly Rebar.Rebar3DView _view3D;
    /// <summary>
    /// Debounces 3D rebuilds: each Redraw while in 3D mode restarts it, and its tick rebuilds the
    /// scene once.
    /// </summary>
    private readonly DispatcherTimer _later;
    private FoCap? _cap;
    private IReadOnlyList<FoSet> _sets = Array.Empty<FoSet>();
    private IReadOnlySet<string>? _lit;
    /// <summary>
    /// Holds the key of the visible tab ("plan", "section" or "3d"). The timer and Redraw check it
    /// so the 3D scene is only rebuilt while it is on screen.
    /// </summary>
    private string _mode = "plan";

    /// <summary>Emphasise the given roles and dim the rest. null clears.</summary>
    public void Light(IReadOnlySet<string>? roles)
    {
        // Skips the repaint when nothing changes: both values are null, or the two sets hold the
        // same members (compared by content, so a new set with equal roles also returns).
        if (_lit is null && roles is null || _lit is not null && roles is not null && _lit.SetEquals(roles)) return;
        _lit = roles;
        Redraw();
    }

    public FootingRebarPreview()
    {
        _plan = new Canvas { ClipToBounds = true, Background = Brushes.White };
        _section = new Canvas { ClipToBounds = true, Background = Brushes.White };
        _legend = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        _title = new TextBlock { FontSize = 12, Foreground = Ink, Margin = new Thickness(2, 0, 2, 6), TextWrapping = TextWrapping.Wrap };
        _view3D = new Rebar.Rebar3DView();
        _later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // Repainting on size change is needed because ActualWidth and ActualHeight are zero before
        // layout, and both drawers bail out below 60 px.
        _plan.SizeChanged += (_, _) => DrawPlan();
        _section.SizeChanged += (_, _) => DrawSection();

        var plan = SlabRebarPreview.Zoomable(_plan);
        var section = SlabRebarPreview.Zoomable(_section);
        var view3D = _view3D.Element;
        // Only the plan starts visible, matching the "plan" key the switch starts on.
        section.Visibility = view3D.Visibility = Visibility.Collapsed;
        var tab = new Obtalix.Ui.Theme.KitSwitch(new (string, UIElement)[]
        {
            ("plan", new TextBlock { Text = "PLAN", VerticalAlignment = VerticalAlignment.Center }),
            ("section", new TextBlock { Text = "SECTION", VerticalAlignment = VerticalAlignment.Center }),
            ("3d", new TextBlock { Text = "3D", VerticalAlignment = VerticalAlignment.Center }),
        }, "plan", k =>
        {
            _mode = k;
            plan.Visibility = k == "plan" ? Visibility.Visible : Visibility.Collapsed;
            section.Visibility = k == "section" ? Visibility.Visible : Visibility.Collapsed;
            view3D.Visibility = k == "3d" ? Visibility.Visible : Visibility.Collapsed;
            // The scene is built on entering the tab, because the timer only runs in 3D mode, so
            // changes made on other tabs would otherwise be missing.
            if (k == "3d") _view3D.Show(Scene());
        });
        // The tick stops itself first so it fires once per burst. It re-checks the mode because
        // the user may have left the tab within the 150 ms.
        _later.Tick += (_, _) => { _later.Stop(); if (_mode == "3d") _view3D.Show(Scene()); };
        tab.Element.HorizontalAlignment = HorizontalAlignment.Right;
        tab.Element.Margin = new Thickness(0, 8, 0, 0);

        var box = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top); box.Children.Add(_title);
        DockPanel.SetDock(_legend, Dock.Top); box.Children.Add(_legend);
        DockPanel.SetDock(tab.Element, Dock.Bottom); box.Children.Add(tab.Element);
        // The three views share one Grid cell, and their Visibility decides which one is seen.
        box.Children.Add(new Grid { Children = { plan, section, view3D } });
        Element = box;
    }

    public void Show(FoCap cap, IReadOnlyList<FoSet> sets, string title)
    {
        _cap = cap;
        _sets = sets;
        _title.Text = title;
        _legend.Children.Clear();
        // Adds one legend row per key. DistinctBy keeps the first role seen for each key, so that
        // role's colour and name stand for the family; for example "bottom-x" and "bottom-y" give
        // a single "bottom" row. Bottom and top keys get fixed labels, and other keys take the
        // planner's role name.
        foreach (var (key, role) in sets.Select(s => (Key(s.Role), s.Role)).DistinctBy(x => x.Item1))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 2) };
            row.Children.Add(new Border { Width = 16, Height = 3, CornerRadius = new CornerRadius(1), Background = new SolidColorBrush(ColourOf(role)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
            row.Children.Add(new TextBlock
            {
                Text = key switch { "bottom" => "เหล็กล่าง", "top" => "เหล็กบน", _ => FootingRebarPlanner.RoleName(role) },
                FontSize = 11.5,
                Foreground = Ink,
            });
            _legend.Children.Add(row);
        }
        Redraw();
    }

    private void Redraw()
    {
        DrawPlan();
        DrawSection();
        if (_mode == "3d")
        { _later.Stop(); _later.Start(); }   // rebuild the 3D view once the changes stop
    }

    /// <summary>A set's plan colour set covers the XX/YY families as one; the rings and fans keep their own.</summary>
    public static string Key(string role)
    {
        // Only the first space-separated word counts, so "top-y 2" maps to "top". Heads not
        // listed, such as "ring" or "band", pass through as their own key.
        var head = role.Split(' ')[0];
        return head switch
        {
            "bottom" or "bottom-x" or "bottom-y" => "bottom",
            "top" or "top-x" or "top-y" => "top",
            "mid" or "mid-x" or "mid-y" => "mid",
            "head" or "head-x" or "head-y" => "head",
            "vert" or "vert-s" or "vert-l" or "vert-c" => "vert",
            _ => head,
        };
    }

    /// <summary>
    /// Colours go by key: band and fan share the bottom colour, and any unknown key falls back to
    /// the top colour.
    /// </summary>
    public static Color ColourOf(string role) => Key(role) switch
    {
        "bottom" or "band" or "fan" => SlabRebarPictures.Bottom,
        "top" => SlabRebarPictures.Top,
        "ring" => Color.FromRgb(46, 158, 91),
        "mid" => Color.FromRgb(232, 119, 46),
        "head" => Color.FromRgb(142, 91, 208),
        "vert" => Color.FromRgb(200, 48, 47),
        _ => SlabRebarPictures.Top,
    };

    /// <summary>
    /// A set is dimmed only while a lit set exists and does not contain the set's key, so null dims
    /// nothing.
    /// </summary>
    private bool Dim(FoSet s) => _lit is not null && !_lit.Contains(Key(s.Role));
    private Brush BrushOf(FoSet s) => new SolidColorBrush(Dim(s) ? Grey : ColourOf(s.Role));

    private void DrawPlan()
    {
        _plan.Children.Clear();
        var c = _cap;
        // The view draws nothing until the canvas is at least 60 px each way, because the 60 px
        // margin would otherwise leave a negative scale.
        if (c is null || _plan.ActualWidth < 60 || _plan.ActualHeight < 60) return;
        var x0 = c.Outline.Min(p => p.X); var x1 = c.Outline.Max(p => p.X);
        var y0 = c.Outline.Min(p => p.Y); var y1 = c.Outline.Max(p => p.Y);
        // k is pixels per model unit, fitting the outline's bounding box with 30 px spare on each
        // side. Math.Max(1, …) guards a zero-width outline. Example: a 460×360 canvas and a
        // 2000×1000 outline give k = min(400/2000, 300/1000) = 0.2.
        var k = Math.Min((_plan.ActualWidth - 60) / Math.Max(1, x1 - x0), (_plan.ActualHeight - 60) / Math.Max(1, y1 - y0));
        var left = (_plan.ActualWidth - (x1 - x0) * k) / 2; var top = (_plan.ActualHeight - (y1 - y0) * k) / 2;
        // Y is flipped because canvas Y grows downward, so the outline's largest y lands at the
        // top edge.
        Point P(double x, double y) => new(left + (x - x0) * k, top + (y1 - y) * k);
        _plan.Children.Add(new Polygon { Points = new PointCollection(c.Outline.Select(p => P(p.X, p.Y))), Fill = Fill, Stroke = Edge, StrokeThickness = 1.2 });
        foreach (var p in c.Piles)
        {
            var r = p.Diameter / 2 * k;
            var e = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = PileFill, Stroke = PileEdge, StrokeDashArray = new DoubleCollection { 4, 2 } };
            Canvas.SetLeft(e, P(p.X, p.Y).X - r); Canvas.SetTop(e, P(p.X, p.Y).Y - r);
            _plan.Children.Add(e);
        }
        // the ring sits in every pile's plan: one picture is enough
        foreach (var s in _sets.OrderBy(s => Dim(s) ? 0 : 1).ThenBy(s => s.Bars.Count > 0 ? s.Bars[0].Min(p => p.Z) : 0))
        {
            // Sets are visited dimmed first, then by the lowest Z of their first bar, so lit sets
            // and higher layers paint over the rest.
            var b = BrushOf(s);
            // Rings and lit sets draw at 2.0 px, and other sets at 1.3.
            var thick = Key(s.Role) == "ring" ? 2.0 : _lit is not null && !Dim(s) ? 2.0 : 1.3;
            foreach (var bar in Key(s.Role) == "ring" ? s.Bars.Take(1) : s.Bars)
            {
                var legs = FootingRebarPlanner.WithHooks(s, bar);
                var pts = new List<Point>();
                // Consecutive points closer than 0.01 px are dropped, so repeated hook points do
                // not make zero-length segments. Bars left with fewer than two points are skipped.
                foreach (var p in legs.Select(q => P(q.X, q.Y))) if (pts.Count == 0 || (p - pts[^1]).Length > 0.01) pts.Add(p);
                if (pts.Count < 2) continue;
                // A closed set without a start hook is drawn as a Polygon that returns to its
                // start. Hooked closed sets stay open polylines so the hook ends show.
                if (s.Closed && s.HookStart <= 0)
                    _plan.Children.Add(new Polygon { Points = new PointCollection(pts), Stroke = b, StrokeThickness = thick });
                else
                    _plan.Children.Add(new Polyline { Points = new PointCollection(pts), Stroke = b, StrokeThickness = thick });
            }
        }
    }

    private void DrawSection()
    {
        _section.Children.Clear();
        var c = _cap;
        if (c is null || _section.ActualWidth < 60 || _section.ActualHeight < 60) return;
        var middle = c.Outline.Average(p => p.Y);
        // The cut runs through the pile whose Y is nearest the mean of the outline vertices.
        // Without piles, it runs through that mean.
        var cut = c.Piles.Count > 0 ? c.Piles.OrderBy(p => Math.Abs(p.Y - middle)).First().Y : middle;
        var stations = Across(c.Outline, cut);
        // No section is drawn when the cut line crosses the outline fewer than twice.
        if (stations is null) return;
        var (x0, x1) = stations.Value;
        // The view extends below the slab bottom at z = 0: 500 units with piles to show their
        // stubs, and 120 otherwise. It spans up to the slab Thickness.
        var pad = c.Piles.Count > 0 ? 500 : 120;
        var y0 = -pad; var y1 = c.Thickness;
        var k = Math.Min((_section.ActualWidth - 60) / Math.Max(1, x1 - x0), (_section.ActualHeight - 60) / Math.Max(1, y1 - y0));
        var left = (_section.ActualWidth - (x1 - x0) * k) / 2; var top = (_section.ActualHeight - (y1 - y0) * k) / 2;
        Point P(double x, double z) => new(left + (x - x0) * k, top + (y1 - z) * k);
        // The 1-unit tolerance keeps piles whose circle just touches the cut.
        foreach (var p in c.Piles.Where(p => Math.Abs(p.Y - cut) < p.Diameter / 2 + 1)) // piles that face the cut plane
        {
            // Each pile rectangle runs from its embed level down to the bottom of the view.
            var a = P(p.X - p.Diameter / 2, p.Embed); var b = P(p.X + p.Diameter / 2, -pad);
            var r = new Rectangle { Width = b.X - a.X, Height = b.Y - a.Y, Fill = PileFill, Stroke = PileEdge, StrokeDashArray = new DoubleCollection { 4, 2 } };
            Canvas.SetLeft(r, a.X); Canvas.SetTop(r, a.Y);
            _section.Children.Add(r);
        }
        var slab = new Rectangle { Width = (x1 - x0) * k, Height = c.Thickness * k, Fill = Fill, Stroke = Edge, StrokeThickness = 1.2 };
        Canvas.SetLeft(slab, P(x0, 0).X); Canvas.SetTop(slab, P(x0, c.Thickness).Y);
        _section.Children.Add(slab);
        foreach (var s in _sets.OrderBy(s => Dim(s) ? 0 : 1))
        {
            var b = BrushOf(s); var firm = _lit is not null && !Dim(s);
            // Picks the open-set bar that runs along the cut: every point lies within 0.5 of its
            // first point's Y. Among these, it takes the one nearest the cut.
            var along = s.Bars.Where(b => !s.Closed && b.All(p => Math.Abs(p.Y - b[0].Y) < 0.5)).OrderBy(b => Math.Abs(b[0].Y - cut)).FirstOrDefault();
            // The along bar is drawn only within max(200, 20·D) of the cut; for example, a D of 16
            // gives 320.
            if (along is not null && Math.Abs(along[0].Y - cut) < Math.Max(200, s.Bar.D * 20))
                _section.Children.Add(new Polyline { Points = new PointCollection(FootingRebarPlanner.WithHooks(s, along).Select(p => P(p.X, p.Z))), Stroke = b, StrokeThickness = firm ? 2.6 : 1.8, StrokeLineJoin = PenLineJoin.Round });
            foreach (var bar in s.Bars)
            {
                var n = bar.Count;
                // Closed bars also test the wrap-around segment from the last point back to the
                // first.
                for (var i = 0; i < (s.Closed ? n : n - 1); i++)
                {
                    var a = bar[i];
                    var d = bar[(i + 1) % n];
                    // Skips segments that do not straddle the cut or run parallel to it. A segment
                    // ending exactly on the cut gives a product of 0, so it still counts.
                    if ((a.Y - cut) * (d.Y - cut) > 0 || Math.Abs(d.Y - a.Y) < 1e-6) continue;
                    // Linear interpolation along the segment. For example, a.Y = 0, d.Y = 400 and
                    // cut = 100 give t = 0.25.
                    var t = (cut - a.Y) / (d.Y - a.Y);
                    var cross = P(a.X + (d.X - a.X) * t, a.Z + (d.Z - a.Z) * t);
                    // Dots keep at least 2.2 px radius so thin bars stay visible at small scales.
                    var r = Math.Max(2.2, s.Bar.D / 2 * k);
                    var dot = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = b };
                    Canvas.SetLeft(dot, cross.X - r); Canvas.SetTop(dot, cross.Y - r);
                    _section.Children.Add(dot);
                }
            }
        }
    }

    /// <summary>Outline stations where it crosses plan line y; null for a cut that misses it.</summary>
    private static (double Lo, double Hi)? Across(IReadOnlyList<FoXY> o, double y)
    {
        var xs = new List<double>();
        for (var i = 0; i < o.Count; i++)
        {
            var a = o[i]; var b = o[(i + 1) % o.Count];
            if ((a.Y - y) * (b.Y - y) > 0 || Math.Abs(b.Y - a.Y) < 1e-9) continue;
            xs.Add(a.X + (b.X - a.X) * (y - a.Y) / (b.Y - a.Y));
        }
        // For a concave outline, the min and max span the outer crossings and bridge any gap
        // between them.
        return xs.Count < 2 ? null : (xs.Min(), xs.Max());
    }

    /// <summary>The cap for the 3D: a slab prism, piles and the sets' legs.</summary>
    private Rebar.RebarScene? Scene()
    {
        var c = _cap;
        if (c is null) return null;
        var slab = new List<Rebar.RebarPrism>
        {
            new(c.Outline.Select(p => new FrPt(p.X, p.Y, 0)).ToList(), 0, c.Thickness, Color.FromArgb(46, 154, 168, 182), true),
        };
        foreach (var pile in c.Piles)
        {
            // Each pile is approximated by a 12-sided ring in 30° steps.
            var ring = Enumerable.Range(0, 12).Select(i => new FrPt(
                pile.X + pile.Diameter / 2 * Math.Cos(i * Math.PI / 6), pile.Y + pile.Diameter / 2 * Math.Sin(i * Math.PI / 6), 0)).ToList();
            // Each pile prism runs from -600 up to its embed level.
            slab.Add(new Rebar.RebarPrism(ring, -600, pile.Embed, Color.FromArgb(40, 122, 136, 150)));
        }
        var tubes = new List<Rebar.RebarTube>();
        foreach (var s in _sets)
            foreach (var bar in s.Bars)
                tubes.Add(new Rebar.RebarTube(s.Closed && s.HookStart <= 0
                    ? bar.Concat(new[] { bar[0] }).ToArray() : FootingRebarPlanner.WithHooks(s, bar), s.Bar.D, false,
                    Dim(s) ? Grey : ColourOf(s.Role)));
        var xs = c.Outline.Select(p => p.X).ToList(); var ys = c.Outline.Select(p => p.Y).ToList();
        // The scene bounds are the outline's box, reaching down to -600 when piles exist and to 0
        // otherwise.
        return new Rebar.RebarScene(tubes, Array.Empty<Rebar.RebarBox>(),
            new FrPt(xs.Min(), ys.Min(), c.Piles.Count > 0 ? -600 : 0), new FrPt(xs.Max(), ys.Max(), c.Thickness), slab);
    }
}
