/*
 * Draws a column's reinforcement from a CrPlan onto WPF canvases: one elevation on the left and
 * three cross-sections on the right, each cut at the height of one tie zone. Show stores the plan
 * and the highlighted set, then redraws every canvas. Each canvas also redraws itself when its
 * size changes, reading the same stored plan. A switch in the header hides the whole 2D grid and
 * shows a Rebar3DView built from the same plan and Bends, and switching back restores the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;

namespace Obtalix.Ui;

/// <summary>
/// The column preview, drawn from the engine: the elevation (longitudinal bars, the ties at the width
/// of their loops, the dowels beside the mains, the tie zones and the lap above the column) and the
/// three cross-sections A-A, B-B, C-C cut through the top, middle and bottom zones.
/// Pixels live here; facts and widths live in the engine.
/// </summary>
public sealed class ColumnRebarPreview
{
    /// <summary>
    /// Cleared and fully redrawn on every Show and every resize, so nothing drawn on it survives a
    /// redraw.
    /// </summary>
    private readonly Canvas _elevation;
    private readonly Canvas[] _sections;
    private readonly TextBlock[] _captions;
    private readonly TextBlock _title;

    /// <summary>
    /// The brushes are frozen once here so the static instances can be shared by every preview and
    /// every redraw.
    /// </summary>
    private static readonly SolidColorBrush Grey = Freeze(new(Color.FromRgb(0x7A, 0x88, 0x96)));
    private static readonly SolidColorBrush Ink = Freeze(new(Color.FromRgb(0x4A, 0x61, 0x79)));
    private static readonly SolidColorBrush Red = Freeze(new(Color.FromRgb(0xD0, 0x45, 0x3A)));
    private static readonly SolidColorBrush Concrete = Freeze(new(Color.FromRgb(0xE7, 0xEC, 0xF2)));
    private static readonly SolidColorBrush Dark = Freeze(new(Color.FromRgb(0x0F, 0x27, 0x40)));

    /// <summary>
    /// The entry order is the order of the section canvases: index 0 is the first row on the right.
    /// The Zone string is matched against CrTieRun.Zone, and CutAt and RunsAt use it to find the
    /// runs.
    /// </summary>
    private static readonly (string Set, string Zone, string Name)[] Cuts =
    {
        ("A", "บน",   "ช่วงบน"),
        ("B", "กลาง", "ช่วงกลาง"),
        ("C", "ล่าง", "ช่วงล่าง")
    };

    public FrameworkElement Element { get; }
    /// <summary>
    /// Read only when the 3D scene is built. Changing it has no effect until the next Show or the
    /// next switch to 3D.
    /// </summary>
    public BmBends? Bends { get; set; }

    /// <summary>
    /// Stays null until the first Show. Each drawing method then draws only its empty state.
    /// </summary>
    private CrPlan? _plan;
    /// <summary>
    /// The set to emphasise. When it is non-null, every other set is drawn washed toward white by
    /// ColourOf.
    /// </summary>
    private CrSet? _lit;

    public ColumnRebarPreview()
    {
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });

        _elevation = NewCanvas();
        // Redrawing on SizeChanged is what gives the first real drawing, because ActualWidth and
        // ActualHeight are still zero when Show runs before layout.
        _elevation.SizeChanged += OnElevationSizeChanged;
        grid.Children.Add(_elevation);

        var right = new StackPanel();
        _title = new TextBlock
        {
            FontSize = 12, Foreground = Dark, Margin = new Thickness(2, 0, 0, 2),
            Text = "กด «เลือกเสา» แล้วคลิกเสาในวิว — รูปด้าน และหนึ่งรูปตัดต่อหนึ่งช่วง ดูว่าปลอกต่างกันอย่างไร"
        };
        right.Children.Add(_title);

        _sections = new Canvas[3];
        _captions = new TextBlock[3];
        for (int i = 0; i < 3; i++)
        {
            var canvas = NewCanvas();
            Grid.SetColumn(canvas, 0);
            var caption = Caption();
            _sections[i] = canvas;
            _captions[i] = caption;
            // The canvas and its caption share one fixed-height grid cell, so the caption text
            // lies over the top-left corner of the figure.
            right.Children.Add(new Grid { Children = { canvas, caption }, Height = 220 });
            // The loop index is copied so that each handler redraws its own section, not the final
            // value of i.
            int at = i;
            canvas.SizeChanged += (_, _) => DrawSection(at);
        }
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // 3D replaces the whole preview in place, and returning restores it.
        var view3D = new Rebar3DView();
        view3D.Visibility = Visibility.Collapsed;
        Grid.SetColumnSpan(view3D, 2);

        var toggle = new Theme.KitSwitch(new[] {
            ("2d", (UIElement)new TextBlock { Text = "2มิติ", VerticalAlignment = VerticalAlignment.Center }),
            ("3d", (UIElement)new TextBlock { Text = "3D", VerticalAlignment = VerticalAlignment.Center }) }, "2d", k =>
        {
            _in3D = k == "3d";
            grid.Visibility = _in3D ? Visibility.Collapsed : Visibility.Visible;
            view3D.Visibility = _in3D ? Visibility.Visible : Visibility.Collapsed;
            // The scene is built from the stored plan, which is only set after Show has run at
            // least once.
            if (_in3D) _view3D.Show(ColumnScene.Of(_plan!, Bends));
        });

        var outer = new Grid();
        outer.Children.Add(grid);
        outer.Children.Add(view3D);
        _view3D = view3D;
        toggle.Element.HorizontalAlignment = HorizontalAlignment.Right;
        toggle.Element.Margin = new Thickness(0, 0, 0, 6);
        Element = new StackPanel { Children = { toggle.Element, outer } };
    }

    private readonly Rebar3DView _view3D;
    private bool _in3D;

    public void Show(CrPlan plan, CrSet? lit, string title)
    {
        // Both are stored before any drawing, because the resize handlers read these fields rather
        // than taking parameters.
        _plan = plan; _lit = lit;
        _title.Text = title;
        DrawElevation();
        for (int i = 0; i < 3; i++) DrawSection(i);
        // The 3D view is rebuilt only while it is visible. Otherwise it is rebuilt when the switch
        // next selects 3D.
        if (_in3D) _view3D.Show(ColumnScene.Of(plan, Bends));
    }

    private void OnElevationSizeChanged(object sender, SizeChangedEventArgs e) => DrawElevation();

    private Color ColourOf(CrSet set)
    {
        // Any set other than Main, Ties or Cross falls through to the dowel colour.
        var source = set switch
        {
            CrSet.Main => ColumnRebarPictures.Main,
            CrSet.Ties => ColumnRebarPictures.Tie,
            CrSet.Cross => ColumnRebarPictures.Cross,
            _ => ColumnRebarPictures.Dowel
        };
        // Each channel is moved 55% of the way toward 255. For example, a channel of 100 becomes
        // 100 + 155 × 0.55 = 185.25, which is cast down to 185.
        if (_lit is not null && _lit != set)
            return Color.FromRgb((byte)(source.R + (255 - source.R) * .55),
                                 (byte)(source.G + (255 - source.G) * .55),
                                 (byte)(source.B + (255 - source.B) * .55));
        return source;
    }

    /// <summary>
    /// Cuts through the middle tie of the zone's first Ties run. For example, Z0 = 100, Spacing =
    /// 150 and Count = 5 give 100 + 150 × 4 / 2 = 400. A run with Count 0 or 1 gives Z0. With no
    /// such run, the first zone key falls back to 5/6 of the height, the third to 1/6, and anything
    /// else to 1/2.
    /// </summary>
    private static double CutAt(CrPlan plan, string zone) =>
        plan.Ties.FirstOrDefault(t => t.Set == CrSet.Ties && t.Zone == zone) is { } run
            ? run.Z0 + run.Spacing * Math.Max(0, run.Count - 1) / 2
            : zone switch
            {
                "บน" => plan.Column.Height * 5 / 6,
                "ล่าง" => plan.Column.Height / 6,
                _ => plan.Column.Height / 2
            };

    /// <summary>
    /// A zone with no runs of its own borrows the runs tagged with the fallback zone string. The
    /// result is the same for every section that lacks its own runs.
    /// </summary>
    private static IEnumerable<CrTieRun> RunsAt(CrPlan plan, string zone) =>
        plan.Ties.Any(t => t.Zone == zone) ? plan.Ties.Where(t => t.Zone == zone)
        : plan.Ties.Where(t => t.Zone == "ตลอด");

    // === the elevation ===
    private void DrawElevation()
    {
        var canvas = _elevation;
        canvas.Children.Clear();
        double width = canvas.ActualWidth, height = canvas.ActualHeight;
        var plan = _plan;
        if (plan is null)
        {
            // The message is drawn before the size check, so it appears even on a canvas too small
            // for a drawing.
            Text(canvas, "ยังไม่ได้เลือกเสา — กด เลือกเสา แล้วคลิกเสาในวิว", new Point(8, 8), Ink, 12.5);
            return;
        }
        if (width < 60 || height < 80) return;

        var column = plan.Column;
        // Heights 0 and the column height are always included, so the scale covers the whole
        // column even when there are no bars, or when dowels reach below it.
        var allZ = plan.Mains.Concat(plan.Dowels).SelectMany(b => b.Points).Select(p => p.Z).Append(0).Append(column.Height).ToList();
        double zLow = allZ.Min(), zHigh = allZ.Max();
        // The scale is the smaller of two fits. The first fits the whole z range into the height
        // less 44 px of margin. The second fits the column width into 34% of the canvas. For
        // example, a height of 500 over a range of 3000 gives 0.152, and a width of 400 with B =
        // 300 gives 0.453, so k is 0.152.
        double k = Math.Min((height - 44) / (zHigh - zLow), width * 0.34 / Math.Max(column.B, 1));
        double cx = width * 0.40;
        // Maps model x and z to pixels. x = 0 sits at 40% of the width, and z = zLow sits 22 px
        // above the bottom edge, with z growing upward.
        Point P(double x, double z) => new(cx + x * k, height - 22 - (z - zLow) * k);

        // the column itself
        var rect = new Rectangle { Width = column.B * k, Height = column.Height * k, Fill = Concrete, Stroke = Grey };
        Canvas.SetLeft(rect, P(-column.B / 2, 0).X);
        Canvas.SetTop(rect, P(0, column.Height).Y);
        canvas.Children.Add(rect);
        Line(canvas, P(-column.B * 1.1, 0), P(column.B * 1.1, 0), Grey, 0.8);
        Line(canvas, P(-column.B * 1.1, column.Height), P(column.B * 1.1, column.Height), Grey, 0.8);

        // ties — each across the width of its loop
        foreach (var run in plan.Ties)
        {
            var xs = run.Loop.Select(p => p.X).ToList();
            // A new brush is created for each run because the colour depends on the current
            // highlight.
            var stroke = new SolidColorBrush(ColourOf(run.Set));
            for (int i = 0; i < run.Count; i++)
            {
                double z = run.Z0 + i * run.Spacing;
                if (run.Set == CrSet.Cross)
                {
                    // seen end-on: a dash across the bar
                    Line(canvas, P(-column.B / 2, z) + new Vector(-5, 0), P(-column.B / 2, z) + new Vector(2, 0), stroke, 2);
                    continue;
                }
                // Each tie line spans the loop's x range. Its thickness is the bar diameter scaled
                // by k, with a minimum of 1.2 px.
                Line(canvas, P(xs.Min(), z), P(xs.Max(), z), stroke, Math.Max(1.2, run.D * k));
            }
        }

        // longitudinal bars: one representative per position, the one that reaches highest
        foreach (var bar in plan.Mains.GroupBy(b => Math.Round(b.Points[0].X)).Select(g => g.OrderByDescending(b => b.Points[^1].Z).First()))
            Poly(canvas, bar.Points.Select(p => P(p.X, p.Z)), new SolidColorBrush(ColourOf(CrSet.Main)), Math.Max(1.6, bar.D * k));

        // the dowels: one representative per position, drawn just beside the mains
        var foot = ColourOf(CrSet.Dowels);
        foreach (var bar in plan.Dowels.GroupBy(b => Math.Round(b.Points[0].X)).Select(g => g.First()))
            Poly(canvas, CrHooks.WithStart(bar).Select(p => P(p.X + bar.D * 1.3, p.Z)), new SolidColorBrush(foot), Math.Max(1.6, bar.D * k));

        // the tie zones: where each zone runs, its count and spacing
        double topX = P(column.B / 2, 0).X + 14;
        // Only the first Ties run of each zone is dimensioned. A zone with two loop runs gets a
        // single label.
        foreach (var run in plan.Ties.Where(t => t.Set == CrSet.Ties).GroupBy(t => t.Zone).Select(g => g.First()))
        {
            var top = P(0, run.Z0);
            var bottom = P(0, run.Z0 + run.Spacing * Math.Max(0, run.Count - 1));
            Line(canvas, new Point(topX, top.Y), new Point(topX, bottom.Y), Red, 1);
            Line(canvas, new Point(topX - 3, top.Y), new Point(topX + 3, top.Y), Red, 1);
            Line(canvas, new Point(topX - 3, bottom.Y), new Point(topX + 3, bottom.Y), Red, 1);
            double mid = (top.Y + bottom.Y) / 2;
            Text(canvas, $"{run.Zone} {run.Count} วง @{run.Spacing:0}", new Point(topX + 6, mid - 15), Ink, 11);
            // The dimension is the span from the first tie to the last, so a run with Count ≤ 1
            // shows 0.
            Text(canvas, $"{run.Spacing * Math.Max(0, run.Count - 1):0}", new Point(topX + 6, mid), Red, 11);
        }
        // the lap above the column: how far the mains go past its top
        double lap = plan.Mains.Select(m => m.Points[^1].Z).DefaultIfEmpty(column.Height).Max();
        // The 1-unit tolerance keeps bars ending at the column top from drawing a zero-length lap.
        if (lap > column.Height + 1)
        {
            double x = P(-column.B / 2, 0).X - 12;
            Line(canvas, new Point(x, P(0, column.Height).Y), new Point(x, P(0, lap).Y), Red, 1);
            Text(canvas, $"ทาบ {lap - column.Height:0}", new Point(Math.Max(2, x - 58), (P(0, column.Height).Y + P(0, lap).Y) / 2 - 8), Red, 11);
        }

        // the three section cut lines
        foreach (var (setName, zone, name) in Cuts)
        {
            // Each cut line is drawn at the same height that its section uses to choose its runs,
            // so the letters match the figures on the right.
            double z = P(0, CutAt(plan, zone)).Y;
            canvas.Children.Add(new Line
            {
                X1 = P(-column.B / 2, 0).X - 22, Y1 = z, X2 = P(column.B / 2, 0).X + 8, Y2 = z,
                Stroke = Dark, StrokeThickness = 1.1, StrokeDashArray = new DoubleCollection { 5, 3 }
            });
            Text(canvas, setName, new Point(P(-column.B / 2, 0).X - 34, z - 9), Dark, 12.5, bold: true);
        }

        Text(canvas, $"รูปด้าน · สูง {column.Height:0}", new Point(6, 2), Ink, 11.5);
    }

    // === one cross-section, cut at its height ===
    private void DrawSection(int index)
    {
        var canvas = _sections[index];
        canvas.Children.Clear();
        var (setName, zone, name) = Cuts[index];
        _captions[index].Text = $"{setName}-{setName}  {name}";
        var plan = _plan;
        if (plan is null) return;
        double width = canvas.ActualWidth, height = canvas.ActualHeight;
        // The caption is set before the early returns, so every section keeps its label even when
        // nothing can be drawn.
        if (width < 40 || height < 40) return;

        var column = plan.Column;
        // The vertical extent is the diameter for a round column and H otherwise. The horizontal
        // extent is always B.
        double xyExtent = column.Shape == CrShape.Round ? column.B : column.H;
        // 36 px of margin, plus 24 px more across the width for the H label on the right. For
        // example, a 300 × 220 canvas with B = 400 and H = 600 gives min(240/400, 184/600) =
        // 0.307.
        double k = Math.Min((width - 36 - 24) / column.B, (height - 36) / xyExtent);
        double cx = (width - 24) / 2;
        Point P(double x, double y) => new(cx + x * k, height / 2 - y * k);

        // the concrete section and, for a rectangle, the core inside the cover
        if (column.Shape == CrShape.Round)
        {
            var circle = new Ellipse { Width = column.B * k, Height = column.B * k, Fill = Concrete, Stroke = Grey };
            Canvas.SetLeft(circle, P(-column.B / 2, 0).X);
            Canvas.SetTop(circle, P(0, column.B / 2).Y);
            canvas.Children.Add(circle);
        }
        else
        {
            var rect = new Rectangle { Width = column.B * k, Height = column.H * k, Fill = Concrete, Stroke = Grey };
            Canvas.SetLeft(rect, P(-column.B / 2, 0).X);
            Canvas.SetTop(rect, P(0, column.H / 2).Y);
            canvas.Children.Add(rect);
            // steel core box
            var core = new Rectangle { Width = Math.Max(1, (column.B - 2 * column.CoverSide) * k), Height = Math.Max(1, (column.H - 2 * column.CoverSide) * k), Stroke = Red, StrokeThickness = 0.8, StrokeDashArray = new DoubleCollection { 3, 2 } };
            Canvas.SetLeft(core, P(-column.B / 2 + column.CoverSide, 0).X);
            Canvas.SetTop(core, P(0, column.H / 2 - column.CoverSide).Y);
            canvas.Children.Add(core);
        }

        // the ties that belong at this height
        foreach (var run in RunsAt(plan, zone))
        {
            var loop = new Polyline
            {
                Stroke = new SolidColorBrush(ColourOf(run.Set)),
                StrokeThickness = Math.Max(1.5, run.D * k),
                StrokeLineJoin = PenLineJoin.Round
            };
            foreach (var p in run.Loop) loop.Points.Add(P(p.X, p.Y));
            // A closed loop repeats its first point, because a Polyline does not close itself.
            if (run.Closed && run.Loop.Count > 0) loop.Points.Add(P(run.Loop[0].X, run.Loop[0].Y));
            canvas.Children.Add(loop);
        }

        // each main bar at its own (x,y), taken where it runs straight up
        foreach (var bar in plan.Mains)
        {
            var pt = bar.Points[0];
            // Uses the start of the first segment that moves less than 1 unit in plan, meaning the
            // first vertical leg. A bar whose every segment moves in plan keeps its first point.
            for (int i = 0; i + 1 < bar.Points.Count; i++)
                if (Math.Abs(bar.Points[i].X - bar.Points[i + 1].X) + Math.Abs(bar.Points[i].Y - bar.Points[i + 1].Y) < 1) { pt = bar.Points[i]; break; }
            // x is the drawn radius: half the scaled diameter, with a minimum of 2.4 px so thin
            // bars stay visible.
            double x = Math.Max(2.4, bar.D * k / 2);
            var barEllipse = new Ellipse { Width = 2 * x, Height = 2 * x, Fill = new SolidColorBrush(ColourOf(CrSet.Main)) };
            var p = P(pt.X, pt.Y);
            Canvas.SetLeft(barEllipse, p.X - x);
            Canvas.SetTop(barEllipse, p.Y - x);
            canvas.Children.Add(barEllipse);
        }

        // dims
        Text(canvas, column.Shape == CrShape.Round ? $"Ø{column.B:0}" : $"{column.B:0}", P(0, (column.Shape == CrShape.Round ? column.B : column.H) / 2) + new Vector(-12, -16), Ink, 10.5);
        if (column.Shape == CrShape.Rect) Text(canvas, $"{column.H:0}", P(column.B / 2, 0) + new Vector(4, -7), Ink, 10.5);

        // the caption line under the figure: spacing and what is special
        var central = RunsAt(plan, zone).FirstOrDefault(t => t.Set == CrSet.Ties);
        if (central is not null)
            Text(canvas, $"@{central.Spacing:0}" +
                (RunsAt(plan, zone).Any(t => t.Set == CrSet.Cross) ? " · ปลอกเพชร" : RunsAt(plan, zone).Count(t => t.Set == CrSet.Ties) > 1 ? " · ปลอกสองวง" : ""),
                new Point(4, height - 16), Ink, 10.5);
    }

    // === small drawing helpers ===
    private static Canvas NewCanvas() => new()
    {
        ClipToBounds = true, Background = System.Windows.Media.Brushes.White, MinHeight = 90
    };

    private static TextBlock Caption() => new()
    {
        FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Dark, Margin = new Thickness(2, 4, 0, 0)
    };

    private static void Line(Canvas canvas, Point a, Point b, Brush brush, double t) =>
        canvas.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = brush, StrokeThickness = t });

    private static void Poly(Canvas canvas, IEnumerable<Point> pts, Brush brush, double t)
    {
        var line = new Polyline { Stroke = brush, StrokeThickness = t, StrokeLineJoin = PenLineJoin.Round };
        foreach (var p in pts) line.Points.Add(p);
        canvas.Children.Add(line);
    }

    private static void Text(Canvas canvas, string text, Point at, Brush brush, double size, bool bold = false)
    {
        var block = new TextBlock { Text = text, FontSize = size, Foreground = brush, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
        Canvas.SetLeft(block, at.X);
        Canvas.SetTop(block, at.Y);
        canvas.Children.Add(block);
    }

    /// <summary>
    /// Returns the same instance after freezing it, so the helper can be used inline in the static
    /// initialisers.
    /// </summary>
    private static SolidColorBrush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }
}
