/*
 * Draws one beam's reinforcement plan into WPF canvases: a long elevation above three
 * cross-sections, with a switch that swaps the plan for a 3-D view in the same frame. Show stores
 * the plan, the highlighted set and the title, then redraws the elevation and each section. Resize
 * handlers redraw each canvas again, because every drawing is scaled from the canvas's current
 * ActualWidth and ActualHeight. Cuts supplies the three stations used both for the elevation's cut
 * marks and for the section captions. ColourOf pales each set except the highlighted one. The 3-D
 * scene is rebuilt only while 3-D mode is on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using WpfColor = System.Windows.Media.Color;
using Line = System.Windows.Shapes.Line;

namespace Obtalix.Ui;

/// <summary>
/// Rebar plan for one beam: an elevation (long section) and a cross-section through
/// each cut.
/// </summary>
public sealed partial class BeamRebarPreview
{
    /// <summary>
    /// Frozen brushes cannot be modified, so these static instances can be shared by every preview.
    /// </summary>
    private static readonly SolidColorBrush Grey = Freeze(new(WpfColor.FromRgb(122, 136, 150)));
    private static readonly SolidColorBrush Ink = Freeze(new(WpfColor.FromRgb(74, 97, 121)));
    private static readonly SolidColorBrush Red = Freeze(new(WpfColor.FromRgb(208, 69, 58)));
    private static readonly SolidColorBrush Concrete = Freeze(new(WpfColor.FromRgb(231, 236, 242)));
    private static readonly SolidColorBrush Column = Freeze(new(WpfColor.FromRgb(213, 222, 232)));
    private static readonly SolidColorBrush Dark = Freeze(new(WpfColor.FromRgb(15, 39, 64)));

    /// <summary>
    /// Section canvases and captions are indexed 0..2 in the same order as the stations from Cuts
    /// (A, B, C).
    /// </summary>
    private readonly Canvas _elevation = NewCanvas();
    private readonly Canvas[] _sections = Enumerable.Range(0, 3).Select(_ => NewCanvas()).ToArray();
    private readonly TextBlock[] _captions = Enumerable.Range(0, 3).Select(_ => Caption()).ToArray();
    private readonly TextBlock _title = new()
    {
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = Ink,
        Margin = new(0, 0, 0, 4),
    };
    /// <summary>
    /// Stays null until Show is called; the drawing methods then show a placeholder or clear the
    /// captions.
    /// </summary>
    private BmPlan? _plan;

    /// <summary>The bend dimensions in effect, for the hook shapes and the 3-D view.</summary>
    public BmBends Bends { get; set; }

    /// <summary>
    /// Null means nothing is highlighted, so every set keeps its full colour.
    /// </summary>
    private BmSet? _lit;
    private readonly Rebar3DView _view3D;
    /// <summary>
    /// Set by ShowRange; Show rebuilds the 3-D scene only while this is true.
    /// </summary>
    private bool _in3D;

    public FrameworkElement Element { get; }

    public void Show(BmPlan plan, BmSet? lit, string title)
    {
        // The fields are assigned before any drawing, because both draw methods read them rather
        // than taking parameters.
        _plan = plan;
        _lit = lit;
        _title.Text = title;
        DrawElevation();
        // Each section returns early if Cuts yields fewer stations than its index.
        for (var i = 0; i < 3; i++) DrawSection(i);
        if (_in3D) _view3D.Show(BeamScene.Of(plan, Bends));
    }

    /// <summary>The shop drawing shows the reinforcement set being drilled down; the rest stay pale, not hidden.</summary>
    private Color ColourOf(BmSet set)
    {
        // Any set not listed here, such as plain ties, falls through to the tie colour.
        var full = set switch
        {
            BmSet.Top or BmSet.Bottom => BeamRebarPictures.Main,
            BmSet.TopExtra or BmSet.BottomExtra => BeamRebarPictures.Extra,
            BmSet.SpecialTies => BeamRebarPictures.Special,
            _ => BeamRebarPictures.Tie,
        };
        // Lighting Top also lights Bottom, and lighting TopExtra also lights BottomExtra; the
        // reverse does not hold, so lighting Bottom lights only Bottom.
        var lit = _lit is null || _lit == set
            || (_lit == BmSet.Top && set == BmSet.Bottom)
            || (_lit == BmSet.TopExtra && set == BmSet.BottomExtra);
        // Unlit sets are blended 55% toward white, channel by channel: a red value of 100 becomes
        // 100 + 155 × 0.55 = 185.25, which the cast truncates to 185.
        return lit ? full
            : Color.FromRgb((byte)(full.R + (255 - full.R) * 0.55), (byte)(full.G + (255 - full.G) * 0.55), (byte)(full.B + (255 - full.B) * 0.55));
    }

    /// <summary>
    /// Three cut stations: the first end, mid-span, the second end. Each end cuts through the middle
    /// of the first span's end tie run, and each end is named by what it sits over.
    /// </summary>
    private static (string Label, string Column, double X)[] Cuts(BmPlan plan)
    {
        var spans = plan.Line.Spans;
        // With no spans there are no stations, so every section returns before drawing.
        if (spans.Count == 0) return Array.Empty<(string, string, double)>();
        var (x0, x1) = spans[0];
        var left = plan.Ties.FirstOrDefault(t => t.Span == 0 && t.Zone == "ปลายซ้าย");
        // Middle of the run is X0 + Spacing × (Count − 1) / 2; for X0 = 100, Spacing = 100, Count
        // = 5 that is 300. A run of 0 or 1 ties gives X0. Without a matching run, the cut falls
        // 150 inside the span's start.
        var a = left is not null ? left.X0 + left.Spacing * Math.Max(0, left.Count - 1) / 2
            : x0 + 150;
        var right = plan.Ties.FirstOrDefault(t => t.Span == 0 && t.Zone == "ปลายขวา");
        var c = right is not null ? right.X0 + right.Spacing * Math.Max(0, right.Count - 1) / 2
            : x1 - 150;
        // A support narrower than 1 counts as no support and gets the cantilever label; otherwise
        // the label depends on whether the support is a beam or a column.
        string At(BmSupport su, string column) => su.Width >= 1 ? su.OnBeam ? "หัวคานรองรับ" : column : "ปลายยื่น";
        var sup = plan.Line.Supports;
        // Station B is mid-span of the first span. Station C uses the first span's far end and
        // sup[1], so with several spans it sits at the first interior support.
        return [("A", At(sup[0], "หัวเสาริม"), a), ("B", "กลางช่วง", (x0 + x1) / 2), ("C", At(sup[1], spans.Count > 1 ? "หัวเสาใน" : "หัวเสาริมขวา"), c)];
    }

    // ----------------------------------------------------------------------- elevation

    private void DrawElevation()
    {
        var canvas = _elevation;
        // Cleared first so each redraw replaces the previous drawing instead of stacking on it.
        canvas.Children.Clear();
        var w = canvas.ActualWidth;
        var hPx = canvas.ActualHeight;
        var plan = _plan;
        if (plan is null)
        {
            Text(canvas, "ยังไม่ได้เลือกคาน — กด เลือกคาน แล้วคลิกคานในวิว", new(8, 8), Ink, 12.5);
            return;
        }
        // The canvas is left empty, not half drawn, when it is too small.
        if (w < 80 || hPx < 60) return;

        var line = plan.Line;

        // Bars that run past the beam's start into the beam behind it widen the view to the left,
        // 150 beyond them.
        var leftmost = plan.Bars.SelectMany(b => b.Points).Select(p => p.X).DefaultIfEmpty(line.Start).Min();
        // The view widens only when bars reach more than 1 unit left of the beam's start.
        var x0 = leftmost < line.Start - 1 ? leftmost - 150 : line.Start;
        // Horizontal pixels per unit, keeping 18 px of margin on each side; a 1036 px canvas over
        // 0..10000 gives 0.1.
        var kx = (w - 36) / Math.Max(1, line.End - x0);
        // Lowest bar Z; DefaultIfEmpty makes it 0 when there are no bars.
        var depth = plan.Bars.SelectMany(b => b.Points).Select(p => p.Z).DefaultIfEmpty().Min();
        // Vertical scale fits the larger of 3.2 beam depths or the room bars need below the beam,
        // capped at 4 × kx. For H = 500, hPx = 240, depth = 50: max(1600, 600) = 1600, so 200 /
        // 1600 = 0.125, under the 0.4 cap when kx = 0.1.
        var kz = Math.Min((hPx - 40) / Math.Max(1, Math.Max(line.H * 3.2, 2 * (line.H / 2 - depth) + line.H * 0.4)), kx * 4);
        // Puts z = 0 at H × kz / 2 below the canvas middle, so the beam's depth is centred
        // vertically.
        var baseY = hPx / 2 + line.H * kz / 2;

        // Canvas Y grows downward, so z is subtracted from the baseline.
        Point Ob(double x, double z) => new(18 + (x - x0) * kx, baseY - z * kz);
        Point OP(BmPt p) => Ob(p.X, p.Z);

        var sup = line.Supports;
        // Supports are drawn before the concrete so the beam covers them. Beam supports reach a
        // quarter depth below; columns reach 0.6 depth above and at least 60 below the lowest bar.
        foreach (var s in sup.Where(s => s.Width > 1))
            if (s.OnBeam) Rect(canvas, Ob(s.From, line.H), Ob(s.To, -line.H * 0.25), Column, Grey);
            else Rect(canvas, Ob(s.From, line.H + line.H * 0.6), Ob(s.To, Math.Min(-line.H * 0.6, depth - 60)), Column, Grey);
        Rect(canvas, Ob(line.Start, line.H), Ob(line.End, 0), Concrete, Grey);
        if (leftmost < line.Start - 1)
        {
            // A translucent fill marks the neighbouring beam that the bars run into.
            var other = new SolidColorBrush(Color.FromArgb(70, 201, 210, 220));
            Rect(canvas, Ob(leftmost - 150, line.H), Ob(line.Start, 0), other, Grey);
            Text(canvas, "คานด้านใน", Ob(leftmost - 150, line.H) + new Vector(4, 2), Grey, 10.5);
        }
        // Supports are drawn again over the concrete so they stay visible inside the beam's depth.
        foreach (var s in sup.Where(s => s.Width > 1))
            Rect(canvas, Ob(s.From, line.H), Ob(s.To, 0), Column, Grey);

        // Every tie run: one stroke per tie, across the height of its loop.
        foreach (var run in plan.Ties)
        {
            // Each tie is one vertical stroke at X0 + k × Spacing, spanning its loop's lowest to
            // highest Z.
            var c = new SolidColorBrush(ColourOf(BmSet.Ties));
            for (var k = 0; k < run.Count; k++)
            {
                var x = run.X0 + k * run.Spacing;
                Line(canvas, Ob(x, run.Loop.Min(p => p.Z)), Ob(x, run.Loop.Max(p => p.Z)), c, 1.0);
            }
        }

        // Each tie zone's extent, dimensioned once at mid-depth with its key.
        foreach (var run in plan.Ties.Where(r => r.Set == BmSet.Ties && r.Count > 0)
            .GroupBy(r => (r.Span, r.Zone)).Select(g => g.First()))
        {
            // The zone's far edge is the position of its last tie; grouping by span and zone
            // dimensions each zone once, and extents under 6 px are skipped.
            var extent = run.X0 + run.Spacing * Math.Max(0, run.Count - 1);
            var p0 = Ob(run.X0, line.H / 2);
            var p1 = Ob(Math.Max(extent, run.X0 + 1), line.H / 2);
            if (p1.X - p0.X >= 6) DimKit.Draw(canvas, p0, p1, new(0, 0), run.Key, WpfColor.FromRgb(184, 98, 16));
        }

        // Bars that share a set, a rounded top Z and rounded end X values coincide in elevation,
        // so only the first of each group is drawn.
        foreach (var grp in plan.Bars
            .GroupBy(b => (b.Set, z: Math.Round(b.Points.Max(p => p.Z)), x0: Math.Round(b.Points[0].X), x1: Math.Round(b.Points[^1].X)))
            .Select(g => g.First()))
        {
            Poly(canvas, BmHooks.Shape(grp, new BmPt((line.Start + line.End) / 2, 0, line.H / 2), Bends).Select(OP), new SolidColorBrush(ColourOf(grp.Set)),
                grp.Set is BmSet.TopExtra or BmSet.BottomExtra ? 2.2 : 2);
        }

        // Where consecutive main bars of one layer lap, the overlap is marked and its length written once.
        var lapDone = new List<Point>();
        // Each group is one layer of main bars: same set, rounded Y, and rounded outer Z (highest
        // for top bars via negation, lowest for bottom bars); the bars are then ordered by start
        // X.
        foreach (var grp in plan.Bars.Where(b => b.Set is BmSet.Top or BmSet.Bottom)
            .GroupBy(b => (b.Set, y: Math.Round(b.Points[0].Y), z: Math.Round(b.Points.Min(p => b.Set == BmSet.Top ? -p.Z : p.Z)))))
        {
            var bars = grp.OrderBy(b => b.Points.Min(p => p.X)).ToList();
            for (var k = 0; k + 1 < bars.Count; k++)
            {
                if (!bars[k].LapsNext) continue;
                // The lap runs from the next bar's start to this bar's end; if they do not
                // overlap, nothing is marked.
                var r0 = bars[k + 1].Points.Min(p => p.X);
                var r1 = bars[k].Points.Max(p => p.X);
                if (r1 <= r0) continue;
                // The mark sits on the layer's outer face: the top of top bars, the bottom of
                // bottom bars.
                var zMark = grp.Key.Set == BmSet.Top ? bars[k].Points.Max(p => p.Z) : bars[k].Points.Min(p => p.Z);
                var a = Ob(r0, zMark);
                var b = Ob(r1, zMark);
                canvas.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = new SolidColorBrush(Color.FromArgb(150, 208, 69, 58)), StrokeThickness = 6 });
                var anchor = new Point((a.X + b.X) / 2 - 22, grp.Key.Set == BmSet.Top ? a.Y - 20 : a.Y + 5);
                // A label within 52 × 14 px of an earlier one is skipped, but the overlap stroke
                // above is still drawn.
                if (lapDone.Any(l => Math.Abs(l.X - anchor.X) < 52 && Math.Abs(l.Y - anchor.Y) < 14)) continue;
                lapDone.Add(anchor);
                Text(canvas, $"ทาบ {r1 - r0:0}", anchor, Red, 10.5, true);
            }
        }

        // Exactly one end of this beam has no real support: the main bar's embedment Ld is dimensioned,
        // down its hook where the bar bends there, else from the real support's centre to the bar's end.
        var sups = plan.Line.Supports;
        // Inequality of the two tests is an exclusive or: exactly one end has a width under 1.
        if (sups.Count == 2 && sups[0].Width < 1 != sups[1].Width < 1)
        {
            var main = plan.Bars.FirstOrDefault(b => b.Set == BmSet.Top);
            if (main is not null)
            {
                // Picks whichever support is real.
                var onBeam = sups[0].Width < 1 ? sups[1] : sups[0];
                var centre = (onBeam.From + onBeam.To) / 2;
                var end = main.Points[0];
                var hook = main.Points[1];
                var brush = new SolidColorBrush(WpfColor.FromRgb(208, 69, 58));
                // The first two points are taken as the bar end and the next bend; a vertical gap
                // over 1 means a hook, dimensioned on the outside of the free end.
                if (Math.Abs(end.Z - hook.Z) > 1)
                {
                    var h = Math.Abs(hook.Z - end.Z);
                    DimKit.Draw(canvas, Ob(end.X, hook.Z), Ob(end.X, end.Z), new(sups[0].Width < 1 ? -14 : 14, 0),
                        $"Ld = {h:0}", brush.Color);
                }
                else
                    DimKit.Draw(canvas, Ob(centre, line.H), Ob(end.X, line.H), new(0, -22),
                        $"Ld = {Math.Abs(centre - end.X):0}", brush.Color);
            }
        }

        // Support centres and span marks beneath.
        sup = line.Supports;
        // Support k's centre, the midpoint of its From and To.
        double P(int k) => (sup[k].From + sup[k].To) / 2;

        for (var i = 0; i < sup.Count; i++)
        {
            // Only real supports get a dash-dot centre line.
            if (sup[i].Width < 1) continue;
            var top = Ob(P(i), line.H + line.H * 0.95);
            var bot = Ob(P(i), -line.H * 1.05);
            canvas.Children.Add(new Line { X1 = top.X, Y1 = top.Y, X2 = bot.X, Y2 = bot.Y, Stroke = Grey, StrokeThickness = 0.8, StrokeDashArray = [8, 3, 2, 3] });
        }

        // The label for a bar end near support j: the span it lies in, as a multiple of the end's
        // distance from that support's centre (L/3 = 1500).
        string Tied(double end, int j, bool top)
        {
            // The end lies in span j − 1 if it is left of support j, else span j; ends outside any
            // span return an empty label.
            var s = end < P(j) ? j - 1 : j;
            if (s < 0 || s >= sup.Count - 1) return "";
            // A top bar over an interior support is measured against the longer of its two spans.
            var a = s;
            // Worked case: centres 0, 4500, 9000, top end at 6000, j = 1 gives s = 1; equal spans
            // pick the right one (>=), so span = 4500, from = 1500, ratio = 3, and the label reads
            // L2/3 = 1500.
            if (top && j > 0 && j < sup.Count - 1) a = P(j + 1) - P(j) >= P(j) - P(j - 1) ? j : j - 1;
            var span = P(a + 1) - P(a);
            var from = Math.Abs(end - P(j));
            var ratio = span / Math.Max(1, from);
            var tied = sup.Count > 2 ? $"L{a + 1}" : "L";
            return $"{tied}/{ratio:0.#} = {from:0}";
        }

        // Dimensions each extra-bar end to its nearest real support along one row.
        void Row(BmSet set, double y)
        {
            var done = new HashSet<long>();
            foreach (var end in plan.Bars.Where(b => b.Set == set)
                .SelectMany(b => new[] { b.Points.Min(p => p.X), b.Points.Max(p => p.X) }))
            {
                // Ends within three side covers of either beam end are not dimensioned.
                if (end <= line.Start + line.CoverSide * 3 || end >= line.End - line.CoverSide * 3) continue;
                var near = Enumerable.Range(0, sup.Count).Where(k => sup[k].Width > 1)
                    .OrderBy(k => Math.Abs(P(k) - end)).FirstOrDefault();
                // Ends are deduplicated by rounded X, so bars sharing an end are labelled once.
                if (done.Add((long)Math.Round(end)))
                    Dim(canvas, Ob(P(near), 0).X, Ob(end, 0).X, y, Tied(end, near, set == BmSet.TopExtra), Red);
            }
        }
        // Span lengths between support centres are divided by 1000 and printed to two decimals:
        // 4500 gives 4.50.
        for (var i = 0; i < sup.Count - 1; i++)
            Dim(canvas, Ob(P(i), 0).X, Ob(P(i + 1), 0).X, Ob(0, -line.H * 0.85).Y, $"L{i + 1} = {(P(i + 1) - P(i)) / 1000:0.00} ม.", Ink);
        // Top extra ends sit above the beam and bottom extra ends below it; only top rows use the
        // interior longer-span rule.
        Row(BmSet.TopExtra, Ob(0, line.H + line.H * 0.3).Y);
        Row(BmSet.BottomExtra, Ob(0, -line.H * 0.4).Y);

        // Cut stations.
        foreach (var (label, col, x) in Cuts(plan))
        {
            // Each cut is a dashed line from above the beam to just below it, with its letter at
            // the top.
            var top = Ob(x, line.H + line.H * 0.6);
            var bot = Ob(x, -line.H * 0.2);
            canvas.Children.Add(new Line { X1 = top.X, Y1 = top.Y, X2 = bot.X, Y2 = bot.Y, Stroke = Dark, StrokeThickness = 1.1, StrokeDashArray = [5, 3] });
            Text(canvas, label, top + new Vector(-5, -16), Dark, 12.5, true);
        }

        // Header gives width × height and the span count.
        Text(canvas, $"รูปด้าน · คาน {line.B:0}×{line.H:0} · {line.Spans.Count} ช่วง", new(6, 2), Ink, 11.5);
    }

    // ----------------------------------------------------------------------- sections

    private void DrawSection(int index)
    {
        var canvas = _sections[index];
        canvas.Children.Clear();
        var plan = _plan;
        // Without a plan the caption is cleared and the canvas stays empty.
        if (plan is null) { _captions[index].Text = ""; return; }

        var cuts = Cuts(plan);
        if (index >= cuts.Length) return;
        var (label, name, x) = cuts[index];
        _captions[index].Text = $"{label}-{label}  {name}";

        var w = canvas.ActualWidth;
        var hPx = canvas.ActualHeight;
        if (w < 40 || hPx < 40) return;

        var line = plan.Line;
        // One uniform scale fits width B in w − 52 px and height H in hPx − 32 px, whichever is
        // smaller.
        var k = Math.Min((w - 32 - 20) / line.B, (hPx - 32) / line.H);
        // The centre is shifted to leave 20 px free on the right.
        var cx = (w - 20) / 2;

        // Y is mirrored (cx − y × k) and z grows upward, centred on hPx / 2.
        Point Op(double y, double z) => new(cx - y * k, hPx / 2 + (line.H / 2 - z) * k);

        Rect(canvas, Op(line.B / 2, line.H), Op(-line.B / 2, 0), Concrete, Grey);

        // The tie zone at the cut, or else the nearest one; every run of that zone is drawn.
        var near = plan.Ties.Where(t => t.Set == BmSet.Ties).FirstOrDefault(t => x >= t.X0 - 1 && x <= t.X0 + t.Spacing * Math.Max(0, t.Count - 1) + 1)
            ?? plan.Ties.Where(t => t.Set == BmSet.Ties).OrderBy(t => Math.Abs(t.X0 - x)).FirstOrDefault();
        // Runs of any set that share the chosen span and zone are drawn, so extra ties in that
        // zone appear too.
        foreach (var t in plan.Ties.Where(t => near is not null && t.Span == near.Span && t.Zone == near.Zone))
        {
            // Closed loops are drawn as polygons and open ones as polylines; both expose a Points
            // collection.
            Shape shape = t.Closed ? new Polygon() : new Polyline();
            var pts = t.Closed ? ((Polygon)shape).Points : ((Polyline)shape).Points;
            foreach (var p in t.Loop) pts.Add(Op(p.Y, p.Z));
            shape.Stroke = new SolidColorBrush(ColourOf(t.Set));
            // Stroke follows the tie diameter at scale, but never thinner than 1.5 px.
            shape.StrokeThickness = Math.Max(1.5, t.D * k);
            canvas.Children.Add(shape);
        }
        foreach (var bar in plan.Bars)
        {
            var pts = bar.Points;
            var minX = pts.Min(p => p.X);
            var maxX = pts.Max(p => p.X);
            // Only bars whose X range covers the cut, within 1 unit, are shown.
            if (x < minX - 1 || x > maxX + 1) continue;
            // A bar shows as a dot at its outermost point: the highest for top bars, the lowest for bottom bars.
            var at = pts.OrderByDescending(p => bar.Set is BmSet.Top or BmSet.TopExtra ? p.Z : -p.Z).First();
            // Dot radius is the scaled half-diameter, at least 2.2 px so thin bars stay visible.
            var r = Math.Max(2.2, bar.D * k / 2);
            var dot = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = new SolidColorBrush(ColourOf(bar.Set)) };
            var pos = Op(at.Y, at.Z);
            Canvas.SetLeft(dot, pos.X - r);
            Canvas.SetTop(dot, pos.Y - r);
            canvas.Children.Add(dot);
        }

        // Width is written above the top face; height is written beside the right face, because Op
        // mirrors negative Y to the right.
        Text(canvas, $"{line.B:0}", Op(0, line.H) + new Vector(-10, -16), Ink, 10.5);
        Text(canvas, $"{line.H:0}", Op(-line.B / 2, line.H / 2) + new Vector(4, -7), Ink, 10.5);
    }

    // ----------------------------------------------------------------------- plumbing

    private static void Dim(Canvas canvas, double x0, double x1, double y, string text, Brush brush)
    {
        // Dimensions shorter than 2 px are skipped; the brush must be a SolidColorBrush for the
        // cast.
        if (Math.Abs(x1 - x0) < 2) return;
        DimKit.Draw(canvas, new(x0, y), new(x1, y), new(0, 0), text, ((SolidColorBrush)brush).Color);
    }

    /// <summary>
    /// ClipToBounds stops shapes that fall outside a small canvas from spilling over neighbouring
    /// cells.
    /// </summary>
    private static Canvas NewCanvas() => new() { ClipToBounds = true, Background = Brushes.White, MinHeight = 90 };

    private static TextBlock Caption() => new()
    {
        FontSize = 12,
        FontWeight = FontWeights.Medium,
        Foreground = Dark,
        Margin = new(2, 0, 0, 2),
    };

    private static void Rect(Canvas canvas, Point a, Point b, Brush fill, Brush edge)
    {
        // Size and position come from absolute differences and minimums, so any two opposite
        // corners work in either order.
        var r = new Rectangle
        {
            Width = Math.Abs(b.X - a.X),
            Height = Math.Abs(b.Y - a.Y),
            Fill = fill,
            Stroke = edge,
            StrokeThickness = 0.8,
        };
        Canvas.SetLeft(r, Math.Min(a.X, b.X));
        Canvas.SetTop(r, Math.Min(a.Y, b.Y));
        canvas.Children.Add(r);
    }

    private static void Line(Canvas canvas, Point a, Point b, Brush brush, double t)
    {
        canvas.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = brush, StrokeThickness = t });
    }

    private static void Poly(Canvas canvas, IEnumerable<Point> pts, Brush brush, double t)
    {
        // Round joins keep hook bends from showing sharp mitre spikes.
        var poly = new Polyline { Stroke = brush, StrokeThickness = t, StrokeLineJoin = PenLineJoin.Round };
        foreach (var p in pts) poly.Points.Add(p);
        canvas.Children.Add(poly);
    }

    private static void Text(Canvas canvas, string text, Point at, Brush brush, double size, bool bold = false)
    {
        // The point is the text's top-left corner.
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };
        Canvas.SetLeft(t, at.X);
        Canvas.SetTop(t, at.Y);
        canvas.Children.Add(t);
    }

    private static SolidColorBrush Freeze(SolidColorBrush b)
    {
        // Returns the same instance so it can be used inline in static initialisers.
        b.Freeze();
        return b;
    }
}

/// <summary>Switches between the plan and the live 3-D model in the same frame.</summary>
public sealed partial class BeamRebarPreview
{
    /// <summary>The 2-D plan: the elevation over the three cross-sections.</summary>
    private readonly Grid _body = new();

    /// <summary>
    /// The title, a 2D/3D switch, and the plan with the 3-D view in its place when chosen; each
    /// drawing is drawn again when its canvas changes size.
    /// </summary>
    public BeamRebarPreview()
    {
        // The elevation takes three fifths of the height and the sections row two fifths.
        _body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        _body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        _elevation.SizeChanged += OnElevationSizeChanged;
        _body.Children.Add(_elevation);
        var sections = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(sections, 1);
        for (var i = 0; i < 3; i++)
        {
            sections.ColumnDefinitions.Add(new ColumnDefinition());
            // Canvas and caption share one grid cell, so the caption overlays the canvas.
            var cell = new Grid { Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0), Children = { _sections[i], _captions[i] } };
            Grid.SetColumn(cell, i);
            sections.Children.Add(cell);
            // The index is copied so each handler redraws its own section.
            var at = i;
            _sections[i].SizeChanged += (_, _) => DrawSection(at);
        }
        _body.Children.Add(sections);

        // Starts collapsed to match the switch's initial "2d" key.
        _view3D = new Rebar3DView { Visibility = Visibility.Collapsed };
        // ShowRange is called with the chosen key whenever the switch changes.
        var modes = new Theme.KitSwitch(new[] {
            ("2d", (UIElement)new TextBlock { Text = "2D", VerticalAlignment = VerticalAlignment.Center }),
            ("3d", (UIElement)new TextBlock { Text = "3D", VerticalAlignment = VerticalAlignment.Center }) }, "2d", ShowRange);
        modes.Element.HorizontalAlignment = HorizontalAlignment.Right;
        modes.Element.Margin = new Thickness(0, 0, 0, 6);
        var top = new DockPanel();
        // The switch is added first and docked right, so the title fills the remaining width.
        DockPanel.SetDock(modes.Element, Dock.Right);
        top.Children.Add(modes.Element);
        top.Children.Add(_title);
        // The plan and the 3-D view share one cell; ShowRange toggles which one is visible.
        var frame = new Grid { MinHeight = 420, Children = { _body, _view3D } };
        var panel = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        panel.Children.Add(frame);
        Element = panel;
    }

    private void ShowRange(string key)
    {
        // The flag is set before the scene is built, so later calls to Show keep the 3-D view
        // current.
        _in3D = key == "3d";
        _body.Visibility = _in3D ? Visibility.Collapsed : Visibility.Visible;
        _view3D.Visibility = _in3D ? Visibility.Visible : Visibility.Collapsed;
        // Rebuilds the scene from the current plan and bend dimensions each time 3-D is selected.
        if (_in3D) _view3D.Show(BeamScene.Of(_plan!, Bends));
    }

    private void OnElevationSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Redraws with the new ActualWidth and ActualHeight; the elevation's scale depends on
        // them.
        DrawElevation();
    }
}
