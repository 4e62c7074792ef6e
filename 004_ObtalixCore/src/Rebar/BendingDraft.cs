using System.Globalization;

namespace Obtalix.Core.Rebar;

// The bar-bending schedule drawing for a solved reinforcement cage.
//
// On the left, an isometric view of the cage in its concrete, a lettered
// bubble on a ring round it for every bar set.  On the right, a table with
// each set's mark, its bending detail drawn flat, a small 3D view with the
// set picked out, its size, quantity, cut length and weight, and a total.
// Labels are in Thai.
public static class BendingDraft
{
    // Drawing constants, millimetres on paper.
    public const double AssemblyWidth = 120, HeadHeight = 8, RowHeight = 32,
        BubbleRadius = 3.2, LeastLeg = 5, LeastSegment = 0.3, Tolerance = 0.12;
    private const double TableLeft = 128, TextOff = 2.6, Round = 1.2;

    // Most bars drawn in the assembly view and in each small 3D view.
    public const int MostBars = 400, MostMiniBars = 60;

    // The table's seven columns, title and width.
    public static readonly IReadOnlyList<(string Title, double MM)> Columns =
    [("CODE", 14), ("BENDING DETAIL (mm.)", 72), ("3D", 36),
     ("Bar Diameter", 28), ("Qty/Unit", 22), ("Bar Length (mm.)", 34),
     ("Weight (kg)", 26)];

    // Render palette - (0..255) RGB, set n -> colour n, wrapping round.
    public static readonly IReadOnlyList<(byte R, byte G, byte B)> Colours =
    [(200, 60, 66), (31, 93, 168), (11, 122, 59), (214, 120, 0),
     (120, 72, 160), (0, 128, 140), (150, 90, 40), (196, 60, 140)];

    /// <summary>
    /// Sets past the eighth reuse colours, so set 8 gets set 0's red.
    /// </summary>
    public static (byte R, byte G, byte B) Colour(int set) => Colours[set % Colours.Count];

    // Bubble marks: A, B, ..., Z, AA .. (bijective base-26).
    public static string Mark(int i) => i < 26 ? ((char)('A' + i)).ToString() : Mark(i / 26 - 1) + Mark(i % 26);

    // A set's bending detail, drawn flat into a box.
    public static (List<Line> Lines, List<Text> Texts) Picture(Set s, int set, (double, double, double, double) box)
    {
        var lines = new List<Line>();
        var texts = new List<Text>();
        Flat(lines, texts, s, set, box);
        return (lines, texts);
    }

    // A bar's corners laid flat in its bending plane, the longest leg along
    // x, shifted so the lowest corner sits at zero.
    public static IReadOnlyList<(double X, double Y)> Unfold(IReadOnlyList<Pt> corners, Pt normal)
    {
        var legs = new List<(Pt Dir, double Len)>();
        for (int i = 1; i < corners.Count; i++)
        {
            var d = Sub(corners[i], corners[i - 1]);
            var l = Len(d);
            // Legs of 0.5 or less are dropped, so repeated corners add no zero-length leg.
            if (l > 0.5) legs.Add((Scale(d, 1 / l), l));
        }
        if (legs.Count == 0) return [];
        var longest = legs.MaxBy(l => l.Len);
        var x = longest.Dir;
        Pt up;
        // The plane normal is used only when it is non-zero and square to the longest leg.
        // Otherwise it is taken from the first leg that is clearly not parallel, and Z is used for
        // a straight bar.
        if (normal is not null && Len(normal) > 1e-9 && Math.Abs(Dot(Norm(normal), x)) < 0.01) up = Norm(normal);
        else up = legs.Select(l => Cross(x, l.Dir)).FirstOrDefault(v => Len(v) > 0.1) is { } c ? Norm(c) : new Pt(0, 0, 1);
        var y = Norm(Cross(up, x));
        var pts = Walk(y);
        // As in Flat, the shape is mirrored so that its bulk sits on or above the start of the
        // longest leg.
        if (pts.Average(p => p.Y) < pts[legs.IndexOf(longest)].Y - 1e-9) pts = Walk(Scale(y, -1));
        double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
        return pts.Select(p => (p.X - minX, p.Y - minY)).ToList();

        List<(double X, double Y)> Walk(Pt across)
        {
            var o = new List<(double X, double Y)> { (0, 0) };
            foreach (var (dir, len) in legs) o.Add((o[^1].X + Dot(dir, x) * len, o[^1].Y + Dot(dir, across) * len));
            return o;
        }
    }

    // Diameter class: 10 up to 10.5, 12 up to 12.5, 14 above.
    public static int Weight(double diameter) => diameter <= 10.5 ? 10 : diameter <= 12.5 ? 12 : 14;

    // A set's weight: 0.00617 d² kg per metre, times cut length and count.
    public static double Kg(Set s) => 0.00617 * s.Diameter * s.Diameter * s.Length / 1000 * s.Count;

    // A bar drawn flat - legs turned into its bending plane, the longest leg
    // along the box's width, every leg at least LeastLeg long, shrunk until
    // it fits the box and centred in it.  Hooks at the ends are named above
    // the box; every other leg carries its true length.
    static void Flat(List<Line> lines, List<Text> texts, Set s, int set, (double, double, double, double) box)
    {
        var legs = new List<(Pt Dir, double Len)>();
        for (int i = 1; i < s.Legs.Count; i++)
        {
            var d = Sub(s.Legs[i], s.Legs[i - 1]);
            var l = Len(d);
            // Legs of 0.5 or less are dropped, so repeated corners add no zero-length leg.
            if (l > 0.5) legs.Add((Scale(d, 1 / l), l));
        }
        // With no legs, nothing is drawn.
        if (legs.Count == 0) return;
        var longest = legs.MaxBy(l => l.Len);
        var x = longest.Dir;
        // The set's normal is used only when it is square to the longest leg. Otherwise the plane
        // comes from the first leg that is clearly not parallel, and a straight bar falls back to
        // Z.
        var up = s.Normal is { } n && Len(n) > 1e-9 && Math.Abs(Dot(Norm(n), x)) < 0.01
            ? Norm(n)
            : legs.Select(l => Cross(x, l.Dir)).FirstOrDefault(v => Len(v) > 0.1) is { } c ? Norm(c) : new Pt(0, 0, 1);
        var yv = Norm(Cross(up, x));

        // The scale starts so that the longest leg fills the box's width.
        var slope = box.Item3 / longest.Len;
        var corners = Walk(slope, yv);
        // When the corners' mean Y lies below the start of the longest leg, the shape is mirrored
        // so that its bulk sits on or above that leg, and every bar reads the same way up.
        if (corners.Average(p => p.Y) < corners[legs.IndexOf(longest)].Y - 1e-9)
        { yv = Scale(yv, -1); corners = Walk(slope, yv); }
        // Every leg is drawn at least LeastLeg long, so shrinking cannot always make the shape
        // fit. The loop stops after six passes, and each pass takes a further 2% off.
        for (int i = 0; i < 6; i++)
        {
            var width = corners.Max(p => p.X) - corners.Min(p => p.X);
            var height = corners.Max(p => p.Y) - corners.Min(p => p.Y);
            var scale = Math.Min(box.Item3 / Math.Max(width, 1e-6), box.Item4 / Math.Max(height, 1e-6));
            if (scale >= 1) break;
            slope *= scale * 0.98;
            corners = Walk(slope, yv);
        }
        var minX = corners.Min(p => p.X); var maxX = corners.Max(p => p.X);
        var minY = corners.Min(p => p.Y); var maxY = corners.Max(p => p.Y);

        double ox = box.Item1 + (box.Item3 - (maxX - minX)) / 2 - minX,
               oy = box.Item2 - (box.Item4 - (maxY - minY)) / 2 - maxY;
        var pts = (from p in corners select (X: p.X + ox, Y: p.Y + oy)).ToList();
        Polyline(lines, Rounded(pts), Pen.Shape, set);
        var cx = pts.Average(p => p.X); var cy = pts.Average(p => p.Y);

        // Hooks: an end bend of 120° or more, rounded to 45°.
        var hooks = new[] { (End: 0, Angle: Hook(0, 1)), (End: legs.Count - 1, Angle: Hook(legs.Count - 1, legs.Count - 2)) }
            .Where(h => h.Angle != null).DistinctBy(h => h.End).ToList();
        if (hooks.Count > 0)
            texts.Add(new(box.Item1 - 10, box.Item2 - box.Item4 - 6,
                "ขอ " + string.Join(" · ", hooks.Select(h => $"{h.Angle}°").Distinct())
                + (hooks.Count > 1 && hooks.Select(h => h.Angle).Distinct().Count() == 1 ? " ทั้งสองปลาย" : ""), Align.Left));

        // Every other leg's length, set off to the outside of the shape.
        for (int i = 0; i < legs.Count; i++)
        {
            // Hook legs are named in the heading, so they carry no length.
            if (hooks.Any(h => h.End == i)) continue;
            var (a, b) = (pts[i], pts[i + 1]);
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            double px = -dy / len, py = dx / len;
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double outward = px * (mx - cx) + py * (my - cy);
            // The normal is turned away from the shape's centroid. When the leg runs through the
            // centroid, the normal is turned upward instead.
            if (outward < -1e-9 || Math.Abs(outward) <= 1e-9 && py < 0) (px, py) = (-px, -py);
            texts.Add(new(mx + px * TextOff, my + py * TextOff,
                Math.Round(legs[i].Len).ToString("0", CultureInfo.InvariantCulture),
                Math.Abs(px) > 0.7 ? (px > 0 ? Align.Left : Align.Right) : Align.Centre));
        }

        List<(double X, double Y)> Walk(double k, Pt across)
        {
            var o = new List<(double X, double Y)> { (0, 0) };
            foreach (var (dir, len) in legs)
            {
                var step = Math.Max(LeastLeg, len * k);
                o.Add((o[^1].X + Dot(dir, x) * step, o[^1].Y + Dot(dir, across) * step));
            }
            return o;
        }

        int? Hook(int end, int next)
        {
            if (legs.Count < 2) return null;
            var angle = Math.Acos(Math.Clamp(Dot(legs[end].Dir, legs[next].Dir), -1, 1)) * 180 / Math.PI;
            return angle >= 120 ? (int)(Math.Round(angle / 45) * 45) : null;
        }
    }

    static List<(double X, double Y)> Rounded(List<(double X, double Y)> q)
    {
        if (q.Count < 3) return q;
        var o = new List<(double, double)> { q[0] };
        for (int i = 1; i < q.Count - 1; i++)
        {
            var (a, b, c) = (q[i - 1], q[i], q[i + 1]);
            double da = Dist(a, b), db = Dist(b, c);
            double ux = (a.X - b.X) / da, uy = (a.Y - b.Y) / da;
            double vx = (c.X - b.X) / db, vy = (c.Y - b.Y) / db;
            double ang = Math.Acos(Math.Clamp(ux * vx + uy * vy, -1, 1));
            // A straight-through or fully reversed corner has no fillet, so it stays sharp.
            if (ang < 1e-3 || Math.PI - ang < 1e-3) { o.Add(b); continue; }
            double rr = Round, to = rr / Math.Tan(ang / 2);
            // A fillet takes at most a third of either leg, so that the fillets at both ends of a
            // leg never overlap. The radius shrinks with it.
            double max = Math.Min(da, db) / 3;
            if (to > max) { to = max; rr = to * Math.Tan(ang / 2); }
            var p1 = (b.X + ux * to, b.Y + uy * to);
            var p2 = (b.X + vx * to, b.Y + vy * to);
            double dxv = ux + vx, dyv = uy + vy;
            double len = Math.Sqrt(dxv * dxv + dyv * dyv);
            // The arc centre lies on the corner's bisector, at a distance of r / sin(half-angle)
            // from the corner.
            var centre = (b.X + dxv / len * (rr / Math.Sin(ang / 2)), b.Y + dyv / len * (rr / Math.Sin(ang / 2)));
            double a0 = Math.Atan2(p1.Item2 - centre.Item2, p1.Item1 - centre.Item1);
            double a2 = Math.Atan2(p2.Item2 - centre.Item2, p2.Item1 - centre.Item1) - a0;
            while (a2 > Math.PI) a2 -= 2 * Math.PI;
            while (a2 < -Math.PI) a2 += 2 * Math.PI;
            const int steps = 4;
            for (int k = 0; k <= steps; k++)
            {
                double th = a0 + a2 * k / steps;
                o.Add((centre.Item1 + rr * Math.Cos(th), centre.Item2 + rr * Math.Sin(th)));
            }
        }
        o.Add(q[^1]);
        return o;
    }

    static double Dist((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    static void Polyline(List<Line> lines, IEnumerable<(double X, double Y)> points, Pen pen, int set = -1)
    {
        // Shape outlines are not thinned, so the fillet points survive.
        var p = pen == Pen.Shape ? points.ToList() : Thin(points.ToList(), Tolerance);
        if (p.Count < 2) return;
        var at = p[0];
        int first = lines.Count;
        for (int i = 1; i < p.Count; i++)
        {
            var to = p[i];
            // Steps shorter than LeastSegment are merged into the next one.
            if (Dist(to, at) >= LeastSegment) { lines.Add(new(at.X, at.Y, to.X, to.Y, pen, set)); at = to; }
            else if (i == p.Count - 1 && lines.Count > first)
            {
                // A short final step stretches the last stroke, so the line still ends on the true
                // end point.
                lines[^1] = lines[^1] with { X2 = to.X, Y2 = to.Y };
                at = to;
            }
        }
    }

    // Douglas-Peucker thinning - keeps only the points that stray more than
    // the tolerance from the line between the points kept around them.
    public static List<(double X, double Y)> Thin(List<(double X, double Y)> pts, double tolerance)
    {
        if (pts.Count < 3) return pts;
        var keep = new bool[pts.Count];
        keep[0] = keep[^1] = true;
        var work = new Stack<(int, int)>();
        work.Push((0, pts.Count - 1));
        while (work.Count > 0)
        {
            var (a, b) = work.Pop();
            double worst = 0; int at = -1;
            for (int i = a + 1; i < b; i++)
            {
                double d = Off(pts[i], pts[a], pts[b]);
                if (d > worst) { worst = d; at = i; }
            }
            // at stays -1 when the span has no interior point.
            if (at < 0 || worst <= tolerance) continue;
            keep[at] = true;
            work.Push((a, at));
            work.Push((at, b));
        }
        return pts.Where((_, i) => keep[i]).ToList();
    }

    static double Off((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, d2 = dx * dx + dy * dy;
        // When a and b coincide, the distance to a is used.
        if (d2 < 1e-12) return Dist(p, a);
        double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d2, 0, 1);
        return Dist(p, (a.X + t * dx, a.Y + t * dy));
    }

    // Pushes angles apart until neighbours round the circle are at least
    // `gap` apart, keeping their cyclic order.
    static List<double> Spread(List<double> wanted, double gap)
    {
        int n = wanted.Count;
        if (n < 2) return wanted;
        // The gap is capped at an even share of the circle, so that n angles can always fit.
        gap = Math.Min(gap, 2 * Math.PI / n);
        var order = Enumerable.Range(0, n).OrderBy(i => wanted[i]).ToList();
        var w = order.Select(i => wanted[i]).ToList();
        // After 50 passes some neighbours may still be closer than gap.
        for (int pass = 0; pass < 50; pass++)
        {
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // The last and first angles are neighbours across the wrap, so 2π is added to
                // their difference.
                double d = w[j] - w[i]; if (j == 0) d += 2 * Math.PI;
                if (d >= gap - 1e-9) continue;
                double push = (gap - d) / 2;
                w[i] -= push; w[j] += push;
                changed = true;
            }
            if (!changed) break;
        }
        var o = new double[n];
        // The results are written back in the callers' original order.
        for (int k = 0; k < n; k++) o[order[k]] = w[k];
        return [.. o];
    }

    // Isometric projection of a point onto the paper.
    static (double X, double Y) Iso(Pt p) => ((p.X - p.Y) * 0.8660254, p.Z - (p.X + p.Y) * 0.5);

    // The points' extent scaled and centred to fit a box.
    static Func<(double, double), (double, double)> Fit(List<(double X, double Y)> pts, (double, double, double, double) box)
    {
        if (pts.Count == 0) return p => p;
        double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
        double kk = Math.Min(box.Item3 / Math.Max(maxX - minX, 1e-6), box.Item4 / Math.Max(maxY - minY, 1e-6));
        double ox2 = box.Item1 + (box.Item3 - (maxX - minX) * kk) / 2, oy2 = box.Item2 - (box.Item4 - (maxY - minY) * kk) / 2;
        // The largest Y maps to the box's top, Item2, and smaller Y values fall below it.
        return p => (ox2 + (p.Item1 - minX) * kk, oy2 - (maxY - p.Item2) * kk);
    }

    static Line Seg((double X, double Y) a, (double X, double Y) b, Pen pen) => new(a.X, a.Y, b.X, b.Y, pen);

    static Pt Sub(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    static Pt Scale(Pt a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    static double Dot(Pt a, Pt b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    static Pt Cross(Pt a, Pt b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    static double Len(Pt a) => Math.Sqrt(Dot(a, a));
    static Pt Norm(Pt a) => Scale(a, 1 / Len(a));

    public sealed record Pt(double X, double Y, double Z);

    // A table row's mark and its top-left corner.
    public sealed record Row(string Mark, double X, double Y);

    // One bar set: size label, diameter, count, cut length, name, the bent
    // shape's corners, its plane's normal and every bar's path in place.
    public sealed record Set(string Size, double Diameter, int Count, double Length, string Name,
        IReadOnlyList<Pt> Legs, Pt Normal, IReadOnlyList<IReadOnlyList<Pt>> Bars);

    // Set is the bar set a stroke belongs to, or -1 for none.
    public sealed record Line(double X1, double Y1, double X2, double Y2, Pen Pen, int Set = -1);

    public sealed record Text(double X, double Y, string Words, Align Align = Align.Centre, bool Bold = false);

    public sealed record Bubble(double X, double Y, string Mark, int Set);

    public sealed record Fill(double X, double Y, double W, double H);

    public enum Pen { Shape, Mini, Assembly, Faint, Concrete, Thin }
    public enum Align { Left, Centre, Right }

    // The picture, strokes named rather than coloured so one source draws
    // the screen, the print and the PNG alike.
    public sealed record Drawing(IReadOnlyList<Line> Lines, IReadOnlyList<Text> Texts, IReadOnlyList<Bubble> Bubbles,
        IReadOnlyList<Fill> Fills, IReadOnlyList<Row> Rows);

    // Bars to draw - beyond `most` bars in all sets together only every
    // step-th bar of each set is kept, its last bar always.
    public static IReadOnlyList<IReadOnlyList<IReadOnlyList<Pt>>> Shown(IReadOnlyList<Set> sets, int most = MostBars)
    {
        if (sets.Sum(s => s.Bars.Count) <= most) return sets.Select(s => s.Bars).ToList();
        // For example, 1000 bars with most = 400 give a step of 3. Each set also keeps its last
        // bar, so the total can run a little over most.
        int step = (int)Math.Ceiling(sets.Sum(s => s.Bars.Count) / (double)most);
        return sets.Select(s => (IReadOnlyList<IReadOnlyList<Pt>>)s.Bars.Where((_, i) => i % step == 0 || i == s.Bars.Count - 1).ToList()).ToList();
    }

    // The whole sheet: the cage in its concrete, a bubble per set on a ring
    // with a leader to its middle bar, and the schedule table beside it.
    public static Drawing Draw(IReadOnlyList<Set> sets, IReadOnlyList<(Pt A, Pt B)> concrete)
    {
        var shown = Shown(sets, MostBars);
        var lines = new List<Line>();
        var texts = new List<Text>();
        var bubbles = new List<Bubble>();
        var fills = new List<Fill>();
        var rows = new List<Row>();
        // An empty schedule still yields a Drawing, with every list empty.
        if (sets.Count == 0) return new(lines, texts, bubbles, fills, rows);

        const double half = AssemblyWidth / 2, margin = 12.4;
        var view = (margin, -margin, AssemblyWidth - 2 * margin, AssemblyWidth - 2 * margin);
        // One fit covers both the bars and the concrete, so the two line up.
        var place = Fit(shown.SelectMany(s => s.SelectMany(b => b))
            .Concat(concrete.SelectMany(c => new[] { c.A, c.B })).Select(Iso).ToList(), view);
        foreach (var (a, b) in concrete) lines.Add(Seg(place(Iso(a)), place(Iso(b)), Pen.Concrete));
        for (int s = 0; s < sets.Count; s++)
            foreach (var bar in shown[s])
                Polyline(lines, bar.Select(p => place(Iso(p))), Pen.Assembly, s);

        var centre = (X: half, Y: -half);
        double ring = half - BubbleRadius - 1;
        var targets = sets.Select(s =>
        {
            // Each leader aims at the middle point of the set's middle bar. A set with no bars
            // uses its bent shape instead.
            var bar = s.Bars.Count > 0 ? s.Bars[s.Bars.Count / 2] : s.Legs;
            return place(Iso(bar[bar.Count / 2]));
        }).ToList();
        var angles = Spread(targets.Select(t => Math.Atan2(t.Item2 - centre.Y, t.Item1 - centre.X)).ToList(),
            2 * Math.Asin(Math.Min(1, 3.5 / ring)));
        for (int s = 0; s < sets.Count; s++)
        {
            double bx = centre.X + ring * Math.Cos(angles[s]), by = centre.Y + ring * Math.Sin(angles[s]);
            double dx = targets[s].Item1 - bx, dy = targets[s].Item2 - by, d = Math.Sqrt(dx * dx + dy * dy);
            // The leader starts at the bubble's edge and is skipped when the target lies inside or
            // almost inside the bubble.
            if (d > 3.5)
                lines.Add(new(bx + dx / d * BubbleRadius, by + dy / d * BubbleRadius, targets[s].Item1, targets[s].Item2, Pen.Thin));
            bubbles.Add(new(bx, by, Mark(s), s));
            texts.Add(new(bx, by, Mark(s), Align.Centre, true));
        }
        texts.Add(new(half, -123, "3D ประกอบ"));

        double width = Columns.Sum(c => c.MM);
        var left = new List<double>();
        double at = TableLeft;
        foreach (var (_, mm) in Columns) { left.Add(at); at += mm; }
        fills.Add(new(TableLeft, 0, width, HeadHeight));
        for (int c = 0; c < Columns.Count; c++)
            texts.Add(new(left[c] + Columns[c].MM / 2, -4, Columns[c].Title, Align.Centre, true));

        var mini = Shown(sets, MostMiniBars);
        var miniPts = mini.SelectMany(t => t.SelectMany(b => b)).Select(Iso).ToList();
        for (int s = 0; s < sets.Count; s++)
        {
            var set = sets[s];
            // Row s starts HeadHeight plus s·RowHeight below the table's top at y = 0.
            double top = -HeadHeight - s * RowHeight;
            rows.Add(new(Mark(s), TableLeft, top));
            double row = top - 16;
            bubbles.Add(new(left[0] + Columns[0].MM / 2, row, Mark(s), s));
            texts.Add(new(left[0] + Columns[0].MM / 2, row, Mark(s), Align.Centre, true));
            Flat(lines, texts, set, s, (left[1] + 12, top - 5, Columns[1].MM - 24, 19));
            // Every mini view is fitted to the same points from all sets, so each row frames the
            // cage identically and only the highlight moves.
            var small = Fit(miniPts, (left[2] + 3, top - 3, Columns[2].MM - 6, 26));
            for (int o = 0; o < sets.Count; o++)
                foreach (var bar in mini[o])
                    Polyline(lines, bar.Select(p => small(Iso(p))), o == s ? Pen.Mini : Pen.Faint, o == s ? s : -1);
            texts.Add(new(left[3] + Columns[3].MM / 2, row, set.Size));
            texts.Add(new(left[4] + Columns[4].MM / 2, row, set.Count.ToString(CultureInfo.InvariantCulture)));
            texts.Add(new(left[5] + Columns[5].MM / 2, row, Math.Round(set.Length).ToString("#,0", CultureInfo.InvariantCulture)));
            texts.Add(new(left[6] + Columns[6].MM / 2, row, Kg(set).ToString("0.00", CultureInfo.InvariantCulture)));
        }

        // The total row sits directly under the last set's row.
        double foot = -HeadHeight - sets.Count * RowHeight;
        fills.Add(new(TableLeft, foot, width, HeadHeight));
        texts.Add(new(left[5] + Columns[5].MM - 2, foot - 4, "รวม", Align.Right, true));
        texts.Add(new(left[6] + Columns[6].MM / 2, foot - 4,
            sets.Sum(Kg).ToString("0.00", CultureInfo.InvariantCulture) + " kg.", Align.Centre, true));
        double bottom = foot - HeadHeight;
        lines.Add(new(TableLeft, 0, TableLeft + width, 0, Pen.Thin));
        for (int r = 0; r <= sets.Count; r++)
            lines.Add(new(TableLeft, -HeadHeight - r * RowHeight, TableLeft + width, -HeadHeight - r * RowHeight, Pen.Thin));
        lines.Add(new(TableLeft, bottom, TableLeft + width, bottom, Pen.Thin));
        foreach (var x in left.Append(TableLeft + width))
            lines.Add(new(x, 0, x, x == TableLeft || x == TableLeft + width ? bottom : foot, Pen.Thin));
        return new(lines, texts, bubbles, fills, rows);
    }
}
