/*
 * Draws a scaled 2D section of one stair flight with its reinforcement sets, plus a switchable 3D
 * view of the same stair. Show stores the flight, the sets whose part names that flight, and the
 * sets of the landing matched at its head, then calls Draw, which resizing the canvas also
 * triggers. Draw fits every point into the canvas and paints, in order, the concrete, the support
 * bars with their reach arrows, the bars and dots, the leader labels and the dimensions. Light
 * dims each set whose role is outside the given set. In 3D mode, redraws go through a 150 ms timer
 * so that rapid changes build one scene.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;

namespace Obtalix.Ui;

/// <summary>ฝากเดี่ยว ชุดเต็ม ชานสองทิศ แผ่นกระดาษ มีรูป 3D หมุนได้</summary>
public sealed class StairRebarPreview
{
    /// <summary>
    /// Brush for the title text.
    /// </summary>
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x4A, 0x61, 0x79));
    /// <summary>
    /// Colour for dimmed sets in both the section and the 3D view.
    /// </summary>
    private static readonly Color Grey = Color.FromRgb(0xC4, 0xCB, 0xD3);
    /// <summary>สีคำอธิบายเหล็กต้น — ใช้เดียวกับแผ่นก่อสร้าง</summary>
    public static Color ColourOf(string role) => role switch
    {
        "main" or "landing-bottom" => SlabRebarPictures.Bottom,
        "landing-cross-bottom" => SlabRebarPictures.Bottom,
        "dist" or "landing-bottom-dist" => SlabRebarPictures.BottomMinor,
        "nosing" => SlabRebarPreview.Extra,
        "step" => RebarPictures.Main,
        "inner" => SlabRebarPreview.Extra,
        "fold-top" or "fold-bottom" => SlabRebarPictures.Bottom,
        "fold-tie" or "fold-link" => RebarPictures.Main,
        "support-foot" or "support-head" => Support,
        _ => role.EndsWith("-dist", StringComparison.Ordinal) ? SlabRebarPictures.TopMinor : SlabRebarPictures.Top,
    };

    /// <summary>
    /// Unknown roles fall through to the raw key, so a new role still shows as readable text;
    /// RoleOf builds on this.
    /// </summary>
    public static string RoleName(string role) => role switch
    {
        "support-foot" => "เหล็กฝากปลายล่าง",
        "support-head" => "เหล็กฝากปลายบน",
        "main" => "เหล็กหลักล่าง",
        "dist" => "เหล็กกระจาย",
        "top-foot" => "เหล็กบนปลายล่าง",
        "top-head" => "เหล็กบนปลายบน",
        "top-foot-dist" or "top-head-dist" => "กระจายบน",
        "nosing" => "เหล็กมุมขั้น",
        "step" => "เหล็กหักตามขั้น",
        "inner" => "เหล็กมุมในลูกนอน",
        "top-full" => "เหล็กบนเต็มช่วง",
        "top-full-dist" => "กระจายบน",
        "landing-bottom" => "ชานพัก ล่าง",
        "landing-bottom-dist" => "ชานพัก ล่างกระจาย",
        "landing-top" => "ชานพัก บน",
        "landing-top-dist" => "ชานพัก บนกระจาย",
        "landing-cross-bottom" => "ชานพัก ล่างไขว้เข้าช่วง",
        "landing-cross-top" => "ชานพัก บนไขว้เข้าช่วง",
        "fold-top" => "เหล็กเสริมหลัก",
        "fold-bottom" => "เหล็กล่างยึดขั้นทุกมุม",
        "fold-tie" => "เหล็กยึดขั้นบันได",
        "fold-link" => "เหล็กปลอกเสริมหลัก",
        _ => role,
    };

    /// <summary>
    /// Shared by ColourOf for both support roles and by Draw for the support annotation brush.
    /// </summary>
    public static readonly Color Support = Color.FromRgb(0xD6, 0x28, 0x28);
    /// <summary>
    /// Stroke for non-support bars that are not dimmed.
    /// </summary>
    private static readonly SolidColorBrush Bar = new(Color.FromRgb(0x1E, 0x4F, 0xD6));
    /// <summary>
    /// Used for concrete outlines, leader lines, arrowheads and label text.
    /// </summary>
    private static readonly SolidColorBrush Line_ = new(Color.FromRgb(0x20, 0x20, 0x20));
    private static readonly SolidColorBrush Fill = new(Color.FromRgb(0xEE, 0xEE, 0xEE));
    private readonly Canvas _section;
    private readonly WrapPanel _legend;
    private readonly TextBlock _title;
    /// <summary>
    /// Null until Show runs; while it is null, Draw clears the canvas and Scene returns null.
    /// </summary>
    private StFlight? _flight;
    /// <summary>
    /// Only sets whose Part is exactly "flight {No}" of the current flight.
    /// </summary>
    private IReadOnlyList<StSet> _sets = [];
    /// <summary>
    /// Sets of the head landing, kept in landing coordinates; Draw and the fallback scene shift
    /// them by (Run, Height).
    /// </summary>
    private IReadOnlyList<StSet> _landing = [];
    /// <summary>
    /// Everything passed to Show, read only by Scene; a null or empty Places selects the
    /// single-flight fallback.
    /// </summary>
    private (IReadOnlyList<StFlight> Flights, IReadOnlyList<StLanding> Landings, IReadOnlyList<StSet> Sets, IReadOnlyList<StPlace>? Places) _all = ([], [], [], null);
    /// <summary>
    /// Null means no highlight; otherwise the roles to keep bright.
    /// </summary>
    private IReadOnlySet<string>? _lit;

    /// <summary>เน้นเฉพาะเหล็กที่ระบุ — ชุดอื่นจาง แบบก่อสร้าง</summary>
    public void Light(IReadOnlySet<string>? roles)
    {
        // && binds tighter than ||, so this returns early when both are null or both hold equal
        // roles; a change between null and non-null always redraws.
        if (_lit == null && roles == null || (_lit != null && roles != null && _lit.SetEquals(roles))) return;
        _lit = roles;
        Draw();
        if (_in3D) Show3D();
    }

    /// <summary>
    /// Always false when no highlight is active.
    /// </summary>
    private bool Dim(StSet s) => _lit != null && !_lit.Contains(s.Role);

    /// <summary>
    /// Restarting the timer on every call means a burst of calls within 150 ms builds only one
    /// scene.
    /// </summary>
    private void Show3D()
    {
        _later.Stop();
        _later.Start();
    }

    private readonly Rebar3DView _view3D = new();
    private readonly System.Windows.Threading.DispatcherTimer _later = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private bool _in3D;

    /// <summary>
    /// Builds the view tree once: title and legend docked at the top, the tab switch at the bottom,
    /// and the two views stacked in the remaining space.
    /// </summary>
    public StairRebarPreview()
    {
        _section = new Canvas { ClipToBounds = true, Background = Brushes.White };
        _legend = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        _title = new TextBlock { FontSize = 12, Foreground = Ink, Margin = new Thickness(2, 0, 2, 6), TextWrapping = TextWrapping.Wrap };
        // Draw depends on ActualWidth and ActualHeight and bails below 40 px, so a resize must
        // redraw.
        _section.SizeChanged += (_, _) => Draw();
        var section = SlabRebarPreview.Zoomable(_section);
        var view3D = _view3D.Element;
        // Hidden at first to match the initial "section" tab.
        view3D.Visibility = Visibility.Collapsed;
        var tabs = new Theme.KitSwitch(
            [
                ("section", (UIElement)new TextBlock { Text = "SECTION", VerticalAlignment = VerticalAlignment.Center }),
                ("3d", new TextBlock { Text = "3D", VerticalAlignment = VerticalAlignment.Center }),
            ],
            "section", k =>
            {
                // The tab switch builds the scene at once instead of going through the timer.
                _in3D = k == "3d";
                section.Visibility = _in3D ? Visibility.Collapsed : Visibility.Visible;
                view3D.Visibility = _in3D ? Visibility.Visible : Visibility.Collapsed;
                if (_in3D) _view3D.Show(Scene());
            }, false);
        // Stopping on Tick makes the timer fire once per restart; if the user left 3D in the
        // meantime, no scene is built.
        _later.Tick += (_, _) => { _later.Stop(); if (_in3D) _view3D.Show(Scene()); };
        tabs.Element.HorizontalAlignment = HorizontalAlignment.Right;
        tabs.Element.Margin = new Thickness(0, 8, 0, 0);
        var panel = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top); panel.Children.Add(_title);
        DockPanel.SetDock(_legend, Dock.Top); panel.Children.Add(_legend);
        DockPanel.SetDock(tabs.Element, Dock.Bottom); panel.Children.Add(tabs.Element);
        // Both views share one grid cell, and the tab handler keeps only one visible.
        panel.Children.Add(new Grid { Children = { section, view3D } });
        Element = panel;
    }

    /// <summary>แบบ 3 มิติ — มุมเหล็ก หัวงอ และเหล็กฝาก</summary>
    private RebarScene? Scene()
    {
        // Without a flight there is nothing to show, and the 3D view receives null.
        if (_flight == null) return null;
        var flight = _flight;
        // Translucent concrete with alpha 46 of 255, so the bars show through.
        var concrete = Color.FromArgb(46, 154, 168, 182);
        var tubes = new List<RebarTube>();
        var prisms = new List<RebarPrism>();
        // Placement path: each flight and each set is put at the world position that the placement
        // data gives for its part and number.
        if (_all.Places != null && _all.Places.Count > 0)
        {
            // รูปสามมิติไปตามที่เอกสาร 2 มิติวางมุม — ชานไว้หัวท้าย วิ่งตามช่วง
            StPlace? placeOf(string part, int no) => _all.Places!.FirstOrDefault(p => p.Part == part && p.No == no);
            // If any flight's top rests on a landing, every flight's concrete is built with the
            // last flag false.
            var taper = _all.Flights.Any(o => o.Top.Support == StSupport.Landing);
            foreach (var flybar in _all.Flights)
            {
                // Flights without a matching placement are skipped, so the scene holds only what
                // could be placed.
                var place = placeOf("flight", flybar.No);
                if (place == null) continue;
                var points = StairRebarPlanner.Concrete(flybar, 700, 120, !taper);
                // The (U, Z) profile is extruded along Y from 0 to the flight width.
                prisms.Add(new RebarPrism([.. points.Select(p => new FrPt(p.U, 0, p.Z))], 0, flybar.Width, concrete, true, place));
            }
            foreach (var item in _all.Sets)
            {
                // A Part beginning with "flight" looks up a flight placement, and any other looks
                // up a landing; both match on the set's No.
                var part = item.Part.StartsWith("flight", StringComparison.Ordinal) ? "flight" : "landing";
                var place = placeOf(part, item.No);
                if (place == null) continue;
                foreach (var bar in StairRebarPlanner.Bars(item, 40))
                    tubes.Add(new RebarTube([.. bar.Select(p => place.World(p.X, p.Y, p.Z))], item.Bar.D, false, Dim(item) ? Grey : ColourOf(item.Role)));
            }
        }
        else
        {
            // Fallback: the `with` copies move the landing paths so that the landing origin sits
            // at the top of the flight, at (Run, Height), leaving _landing unchanged.
            var moved = _landing.Select(s => s with { Path = [.. s.Path.Select(p => new StPt(flight.Run + p.U, flight.Height + p.Z))] });
            foreach (var item in _sets.Concat(moved))
                foreach (var bar in StairRebarPlanner.Bars(item, 60))
                    tubes.Add(new RebarTube(bar, item.Bar.D, false, Dim(item) ? Grey : ColourOf(item.Role)));
            prisms.Add(new RebarPrism([.. StairRebarPlanner.Concrete(flight, 700, 120, true).Select(p => new FrPt(p.U, 0, p.Z))], 0, flight.Width, concrete, true, null));
        }
        // Scene bounds come from every prism corner on both Y faces; tubes do not widen them.
        var pts = new List<FrPt>();
        foreach (var p in prisms)
            foreach (var q in p.Outline) { pts.Add(p.At(q.X, p.Y0, q.Z)); pts.Add(p.At(q.X, p.Y1, q.Z)); }
        // Null when no prism was added, for example when no flight has a placement.
        if (pts.Count == 0) return null;
        var min = new FrPt(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
        var max = new FrPt(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
        return new RebarScene(tubes, [], min, max, prisms);
    }

    public FrameworkElement Element { get; }

    /// <param name="flights">ทุกช่วงตัวที่ต่อกัน — ใช้วาดรูป 3 มิติ</param>
    /// <param name="places">ผังวางรูปจากการคำนวณจริง — มีให้วาดเท่าที่วางลงได้</param>
    public void Show(StFlight flight, IReadOnlyList<StLanding> landings, IReadOnlyList<StSet> sets, StType type, string title,
        IReadOnlyList<StFlight>? flights = null, IReadOnlyList<StPlace>? places = null)
    {
        _flight = flight;
        _all = (flights ?? [flight], landings, sets, places);
        _type = type;
        // Sets of other flights and of landings are excluded here; landings are handled next.
        _sets = sets.Where(s => s.Part == $"flight {flight.No}").ToList();
        // The head landing is the first one whose length is within 2 of the top extent; with no
        // match, no landing sets are drawn.
        var head = flight.Top.Support == StSupport.Landing
            ? landings.FirstOrDefault(l => Math.Abs(l.Length - flight.Top.Extent) < 2) : null;
        _landing = head is null ? [] : [.. sets.Where(s => s.Part == $"landing {head.No}")];
        _title.Text = title;
        _legend.Children.Clear();
        Draw();
        if (_in3D) Show3D();
    }

    /// <summary>
    /// Spreads the set's Count, clamped to 1..80, evenly from the first path point to the last.
    /// Count 5 gives fractions 0, 0.25, 0.5, 0.75 and 1; Count 1 gives only the first point. The
    /// path must not be empty.
    /// </summary>
    private static IEnumerable<StPt> Dots(StSet s)
    {
        var a = s.Path[0];
        var b = s.Path[^1];
        var count = Math.Min(80, Math.Max(1, s.Count));
        for (var i = 0; i < count; i++)
        {
            var f = count == 1 ? 0 : (double)i / (count - 1);
            yield return new StPt(a.U + (b.U - a.U) * f, a.Z + (b.Z - a.Z) * f);
        }
    }

    /// <summary>
    /// Places a filled circle of radius r centred on p.
    /// </summary>
    private static void Dot(Canvas c, Point p, double r, Brush fill)
    {
        var d = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = fill };
        Canvas.SetLeft(d, p.X - r); Canvas.SetTop(d, p.Y - r);
        c.Children.Add(d);
    }

    /// <summary>
    /// Lays out labels with leaders at 60° from horizontal, with 1.7320508 as √3. High leaders run
    /// up and to the left, low ones down and to the right. The sort key stays constant along each
    /// leader direction: for high, moving gap up gives (X − gap/√3) − (Y − gap)/√3 = X − Y/√3. This
    /// orders anchors by the parallel line their leaders would lie on.
    /// </summary>
    private static void Leaders(Canvas c, IReadOnlyList<(StPt, string, string)> labels, Func<StPt, Point> P, bool high)
    {
        var items = labels.Select(l => (l, at: P(l.Item1)))
            .Select(x => (x.l, x.at, key: high ? x.at.X - x.at.Y / 1.7320508 : x.at.X + (c.ActualHeight - x.at.Y) / 1.7320508)).ToList();
        var ordered = high ? items.OrderByDescending(x => x.key) : items.OrderBy(x => x.key);
        var placed = new List<Rect>();
        var lines = new List<(Point, Point)>();
        foreach (var it in ordered)
        {
            var (l, p, _) = it;
            var (_, code, title) = l;
            var y = high ? p.Y - 30 : p.Y + 30;
            // Tries gaps from 30 to 420 px in 6 px steps and keeps the first box that stays 4 px
            // inside the canvas, keeps a 4 px margin from earlier boxes, and whose leader does not
            // cross an earlier leader. If no gap fits, the label stays at 30 px and may overlap.
            for (double gap = 30; gap <= 420; gap += 6)
            {
                var yy = high ? p.Y - gap : p.Y + gap;
                var xx = high ? p.X - gap / 1.7320508 : p.X + gap / 1.7320508;
                Rect box = high ? new(xx - 132, yy - 20, 132, 38) : new(xx, yy - 20, 132, 38);
                (var pa, var pbl) = (p, new Point(xx, yy));
                if (box.Left >= 4 && box.Right <= c.ActualWidth - 4 && box.Top >= 4 && box.Bottom <= c.ActualHeight - 4
                    && !placed.Any(r => r.IntersectsWith(new Rect(box.X - 4, box.Y - 4, box.Width + 8, box.Height + 8)))
                    && !lines.Any(ln => Cross(ln, (pa, pbl)))) { y = yy; break; }
            }
            // The leader end is recomputed from the chosen y so that it stays on the 60° line.
            var gap2 = Math.Abs(p.Y - y);
            var q = new Point(high ? p.X - gap2 / 1.7320508 : p.X + gap2 / 1.7320508, y);
            // Each label reserves 132 × 38 px, with the code above a horizontal rule and the title
            // below it.
            placed.Add(high ? new Rect(q.X - 132, y - 20, 132, 38) : new Rect(q.X, y - 20, 132, 38));
            lines.Add((p, q));
            double lx;
            (lx, var ex) = high ? (q.X - 132, q.X) : (q.X, q.X + 132);
            var lt = new TextBlock { Text = code, FontSize = 12.5, Foreground = Line_ };
            var lc = new TextBlock { Text = title, FontSize = 11.5, Foreground = Line_ };
            Canvas.SetLeft(lt, lx + 2); Canvas.SetTop(lt, y - 19);
            Canvas.SetLeft(lc, lx + 2); Canvas.SetTop(lc, y + 1);
            c.Children.Add(lt); c.Children.Add(lc);
            c.Children.Add(new Line { X1 = lx, X2 = ex, Y1 = y, Y2 = y, Stroke = Line_, StrokeThickness = 0.8 });
            c.Children.Add(new Line { X1 = q.X, Y1 = q.Y, X2 = p.X, Y2 = p.Y, Stroke = Line_, StrokeThickness = 0.8 });
            // The arrowhead sits at the anchor and points from q to p, 8 px long and 3 px to each
            // side; 1e-6 avoids dividing by zero.
            double dx = p.X - q.X, dy = p.Y - q.Y, len = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
            var (ux, uy) = (dx / len, dy / len);
            c.Children.Add(new Polygon { Points = [p, new(p.X - ux * 8 - uy * 3, p.Y - uy * 8 + ux * 3), new(p.X - ux * 8 + uy * 3, p.Y - uy * 8 - ux * 3)], Fill = Line_ });
        }
    }

    /// <summary>
    /// Set by Show; it supplies the foot and head support sets whose reach text Draw prints.
    /// </summary>
    private StType? _type;

    private void Draw()
    {
        _section.Children.Clear();
        // Too small a canvas draws nothing; a later resize calls Draw again.
        if (_flight == null || _section.ActualWidth < 40 || _section.ActualHeight < 40) return;
        var f = _flight;
        var profile = StairRebarPlanner.Outline(f);
        // Head landing sets are shifted by (Run, Height) so that they join the flight's top.
        var all = _sets.Concat(_landing.Select(s => s with { Path = [.. s.Path.Select(p => new StPt(f.Run + p.U, f.Height + p.Z))] })).ToList();
        var pts = profile.ToList();
        // Ground is shown at least 500 model units beyond each end.
        var soilLeft = Math.Max(f.Bottom.Extent, 500);
        var soilRight = Math.Max(f.Top.Extent, 500);
        pts.Add(new(-soilLeft, 0));
        pts.Add(new(f.Run + soilRight, f.Height));
        foreach (var s in all) pts.AddRange(s.Path);
        var umin = pts.Min(p => p.U); var umax = pts.Max(p => p.U);
        // Adds 120 model units below and 60 above for dimensions and labels.
        var zmin = pts.Min(p => p.Z) - 120; var zmax = pts.Max(p => p.Z) + 60;
        // A single scale fits both axes, leaving 48 px of width and 68 px of height for margins.
        // For a 600 × 400 canvas and a 5000 × 2000 extent, k = min(552/5000, 332/2000) = 0.1104;
        // the drawing is then 552 px wide and left = 24.
        var k = Math.Min((_section.ActualWidth - 48) / Math.Max(1, umax - umin), (_section.ActualHeight - 68) / Math.Max(1, zmax - zmin));
        var left = (_section.ActualWidth - (umax - umin) * k) / 2;
        var top = (_section.ActualHeight - (zmax - zmin) * k) / 2;
        Func<double, double> X = u => left + (u - umin) * k;
        // Screen Y is flipped so that larger Z appears higher.
        Func<double, double> Y = z => top + (zmax - z) * k;
        Point P(StPt p) => new(X(p.U), Y(p.Z));

        // คอนกรีตช่วงบันไดกับหัวท้าย ตอนเท่ากัน
        var edge = all.SelectMany(s => s.Path).Select(p => Math.Max(-p.U, p.U - f.Run)).DefaultIfEmpty(0).Max() + 150;
        var foot = StairRebarPlanner.Concrete(f, Math.Max(Math.Max(500, soilLeft), edge), 120, true);
        _section.Children.Add(new Polygon { Points = new PointCollection(foot.Select(p => new Point(X(p.U), Y(p.Z)))),
            Fill = Fill, Stroke = Line_, StrokeThickness = 1.2, StrokeLineJoin = PenLineJoin.Miter });

        // เหล็กฝาก — อย่าให้ดูเป็นเหล็กต้นเอง งอไปยันเนื้อบน ไม่ทะลุ
        var supportBrush = new SolidColorBrush(Support);
        // Support annotations are drawn only after Show has supplied a type.
        if (_type != null)
            foreach (var (set, isFoot, role) in new (StSupportSet set, bool isFoot, string role)[]
                { (_type.FootOf, true, "support-foot"), (_type.HeadOf, false, "support-head") })
            {
                // Only flight sets are searched, so a support role on the landing gets no
                // annotation.
                var s = _sets.FirstOrDefault(x => x.Role == role);
                if (s is null) continue;
                // Candidate segments must span more than 1 in U and have a slope within 0.05 of
                // the flight's. The longest one is taken, ordered left to right; failing that, the
                // path's leftmost and rightmost points are used.
                var dots = s.Path.Zip(s.Path.Skip(1), (p, q) => (p, q)).Where(x => Math.Abs(x.q.U - x.p.U) > 1 && Math.Abs((x.q.Z - x.p.Z) / (x.q.U - x.p.U) - f.Slope) < 0.05);
                var seg = dots.OrderByDescending(x => Math.Abs(x.q.U - x.p.U))
                    .Select(x => ((StPt, StPt)?)(x.p.U < x.q.U ? (x.p, x.q) : (x.q, x.p))).FirstOrDefault()
                    ?? (s.Path.MinBy(p => p.U)!, s.Path.MaxBy(p => p.U)!);
                var (low, high) = seg;
                // Skips a support whose extent in U is under one unit.
                if (high.U - low.U < 1) continue;
                // The dot product of (−Cos·Slope, Cos) and (1, Slope) is zero, so nrm is
                // perpendicular to the slope.
                var nrm = new StPt(-f.Cos * f.Slope, f.Cos);
                StPt From(StPt p)
                {
                    // Takes the vertical gap from p to the line z = Slope·u + 1.8·Rise, times Cos,
                    // and moves p along nrm by that amount. When Cos = 1/√(1+Slope²), the result
                    // lies on that line.
                    var mm = (f.Slope * p.U + f.Rise * 1.8 - p.Z) * f.Cos;
                    return new(p.U + nrm.U * mm, p.Z + nrm.Z * mm);
                }
                var start = P(From(low));
                var end = P(From(high));
                // Thin connectors join each bar end to its offset point on the reach line.
                foreach (var (node, pt) in new[] { (low, start), (high, end) })
                {
                    var np = P(node);
                    _section.Children.Add(new Line { X1 = np.X, Y1 = np.Y, X2 = pt.X, Y2 = pt.Y, Stroke = supportBrush, StrokeThickness = 0.7 });
                }
                _section.Children.Add(new Line { X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y, Stroke = supportBrush, StrokeThickness = 1.2 });
                var dx = end.X - start.X; var dy = end.Y - start.Y; var leg = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
                var cosb = dx / leg; var sinb = dy / leg;
                // Arrowheads at both ends point inward along the reach line, 9 px long and 3.5 px
                // to each side.
                foreach (var (at, sign) in new[] { (start, 1.0), (end, -1.0) })
                    _section.Children.Add(new Polygon { Points = [at, new Point(at.X + sign * cosb * 9 - sinb * 3.5, at.Y + sign * sinb * 9 + cosb * 3.5), new Point(at.X + sign * cosb * 9 + sinb * 3.5, at.Y + sign * sinb * 9 - cosb * 3.5)], Fill = supportBrush });
                var reach = new TextBlock { Text = "L = " + set.ReachWords, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = supportBrush };
                // The reach text is rotated to the screen angle of the reach line.
                reach.RenderTransform = new RotateTransform(Math.Atan2(dy, dx) * 180 / Math.PI);
                Canvas.SetLeft(reach, (start.X + end.X) / 2 - 20); Canvas.SetTop(reach, (start.Y + end.Y) / 2 - 20);
                _section.Children.Add(reach);
            }
        // หน้าตัดบันไดคอนกรีต — เส้นเป้า
        if (f.Bottom.Support == StSupport.Ground)
            _section.Children.Add(new Line { X1 = X(-soilLeft), X2 = X(Math.Min(400, f.Run)), Y1 = Y(-f.Waist / f.Cos - 10), Y2 = Y(-f.Waist / f.Cos - 10),
                Stroke = new SolidColorBrush(Color.FromRgb(0xA0, 0x86, 0x60)), StrokeThickness = 1.2, StrokeDashArray = [5, 3] });

        // Dimmed sets are drawn first so that highlighted bars sit on top of them.
        foreach (var s in all.OrderBy(x => Dim(x) ? 1 : 0))
        {
            var stroke = Dim(s) ? new SolidColorBrush(Grey) : (s.Role.StartsWith("support", StringComparison.Ordinal) ? supportBrush : Bar);
            // Strokes are 1.8 px with no highlight, and otherwise 2.6 px for lit sets and 1.4 px
            // for dimmed ones.
            var weight = _lit == null ? 1.8 : Dim(s) ? 1.4 : 2.6;
            // Across sets are drawn as dots spread along their path instead of as a polyline.
            if (s.Across)
            {
                foreach (var d in Dots(s)) Dot(_section, P(d), Dim(s) ? 2.5 : _lit == null ? 3 : 3.6, stroke);
                continue;
            }
            // The stroke follows the path with hooks added by Hooked.
            _section.Children.Add(new Polyline { Points = new PointCollection(StairRebarPlanner.Hooked(s).Select(P)), Stroke = stroke,
                StrokeThickness = weight, StrokeLineJoin = PenLineJoin.Round });
        }

        // คำอธิบาย ชี้เหล็กต้น การต่อ และฉลากขนาดขั้น
        var kinds = (_lit == null
            ? all.Where(s => !s.Role.EndsWith("-dist", StringComparison.Ordinal) || s.Role == "dist")
                .Where(s => !s.Role.StartsWith("landing-cross", StringComparison.Ordinal)
                    || !all.Any(o => RoleOf(o.Role) == RoleOf(s.Role) && !o.Role.StartsWith("landing-cross", StringComparison.Ordinal)))
            : all.Where(s => !Dim(s)))
            .DistinctBy(s => RoleOf(s.Role)).ToList();
        // With no highlight, "-dist" roles other than "dist" get no label, and a landing-cross set
        // is labelled only when no other set has the same display name. With a highlight, every
        // lit set is labelled. DistinctBy keeps one set per display name. Dense roles get high
        // leaders and the rest get low ones.
        var dense = new List<(StPt, string, string)>(); var sparse = new List<(StPt, string, string)>();
        foreach (var s in kinds)
        {
            // For Across sets the anchor is the middle dot; otherwise it is 55% along the path for
            // "main" and 40% for other roles.
            var anchor = s.Across ? Dots(s).ElementAt(Dots(s).Count() / 2) : Along(s.Path, s.Role == "main" ? 0.55 : 0.4);
            // `is` binds tighter than &&, so corner text applies only to Across sets with these
            // four roles. Other sets show spacing in metres to two decimals, so a spacing of 150
            // prints as 0.15.
            var code = s.Across && s.Role is "nosing" or "inner" or "fold-top" or "fold-bottom" ? $"{s.Bar} ทุกมุม" : FormattableString.Invariant($"{s.Bar} @ {s.Spacing / 1000.0:0.00} ม.");
            var title = RoleOf(s.Role);
            (s.Role is "step" or "nosing" or "inner" || s.Role.StartsWith("top-", StringComparison.Ordinal) || s.Role.StartsWith("landing-top", StringComparison.Ordinal) || s.Role == "landing-cross-bottom" ? dense : sparse).Add((anchor, code, title));
        }
        // The waist label point is 30% along the run, Waist/Cos below the slope line.
        var waist = new StPt(f.Run * 0.3, f.Slope * f.Run * 0.3 - f.Waist / f.Cos);
        // The waist label appears only when nothing is highlighted.
        if (_lit == null) sparse.Add((waist, FormattableString.Invariant($"{f.Waist / 1000.0:0.00} ม."), "ความหนาท้องบันได"));
        Leaders(_section, dense, P, high: true);
        Leaders(_section, sparse, P, high: false);

        // ฉลากขนาดขั้น ดูแปลนก็ได้ขนาดแล้ว
        if (f.Risers > 2)
        {
            var g = f.Going;
            // Step dimensions are placed at the second step, U = Going and Z = 2·Rise, which is
            // why more than two risers are required.
            double ux = g, uy = 2 * f.Rise;
            // The riser dimension is vertical and offset left by 5% of the going.
            SlabRebarPreview.Dimension(_section, X(ux - f.Going * 0.05), Y(uy), X(ux - f.Going * 0.05), Y(uy - f.Rise),
                FormattableString.Invariant($"{f.Rise / 1000.0:0.000} ม."), false, false, X(ux), X(ux), true);
            // The going dimension is horizontal and sits 10 px above the tread.
            SlabRebarPreview.Dimension(_section, X(ux), Y(uy) - 10, X(ux + f.Going), Y(uy) - 10,
                FormattableString.Invariant($"{f.Going / 1000.0:0.00} ม."), true, true, Y(uy), Y(uy), false);
        }
        // The overall run and the riser count go along the bottom of the drawing, at zmin.
        SlabRebarPreview.Dimension(_section, X(0), Y(zmin) + 4, X(f.Run), Y(zmin) + 4,
            $"S = {f.Run / 1000.0:0.00} ม. · {f.Risers} ลูกตั้ง", true, false, null, null, false);
    }

    /// <summary>
    /// Returns the point at a fraction of the polyline's total length. For legs of 300 and 100,
    /// fraction 0.4 gives target 160, which falls in the first leg at 160/300 of its length. A
    /// target past the end clamps to the final point, and a single-point path returns that point.
    /// </summary>
    private static StPt Along(IReadOnlyList<StPt> path, double fraction)
    {
        var leg = path.Zip(path.Skip(1), (a, b) => Math.Sqrt((b.U - a.U) * (b.U - a.U) + (b.Z - a.Z) * (b.Z - a.Z))).ToList();
        var target = leg.Sum() * fraction;
        for (var i = 0; i < leg.Count; i++)
        {
            if (target <= leg[i] || i == leg.Count - 1)
            {
                // A zero-length leg yields its start point instead of dividing by zero.
                var f = leg[i] < 1e-9 ? 0 : Math.Min(1, target / leg[i]);
                return new StPt(path[i].U + (path[i + 1].U - path[i].U) * f, path[i].Z + (path[i + 1].Z - path[i].Z) * f);
            }
            target -= leg[i];
        }
        return path[0];
    }

    /// <summary>เหล็กบนรวมคำเดียว — ส่วนตัวไม่ควรแยกเจ็ดป้าย ไม่มีใครอ่าน</summary>
    internal static string RoleOf(string role) => role.StartsWith("top-", StringComparison.Ordinal) ? "เหล็กบน" :
        (role.StartsWith("landing-cross-", StringComparison.Ordinal) ? RoleName(role == "landing-cross-bottom" ? "landing-bottom" : "landing-top") : RoleName(role));

    /// <summary>เส้นตัดกันจริง — จุดปลายติดกันไม่นับ</summary>
    internal static bool Cross((Point A, Point B) p, (Point A, Point B) q) =>
        Cross2(p.A, p.B, q.A) * Cross2(p.A, p.B, q.B) < 0 && Cross2(q.A, q.B, p.A) * Cross2(q.A, q.B, p.B) < 0;

    /// <summary>
    /// This is the z component of (b−a)×(c−a), whose sign tells which side of line ab point c lies
    /// on. Cross requires strictly opposite signs both ways, so touching or collinear segments do
    /// not count as crossing.
    /// </summary>
    internal static double Cross2(Point a, Point b, Point c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
}
