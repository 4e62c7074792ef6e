using Clipper2Lib;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>
/// Pure 2D geometry for the vicinity map: road centre lines inflated and unioned into solid outlines
/// for fill + outline, the centripetal Catmull-Rom smooth that turns polylines into curves, the clip
/// to the frame (Clipper2), plus road banks and bridge rails.
/// </summary>
public static class MapGeometry
{
    /// <summary>
    /// The shortest edge a cleaned loop keeps (see <see cref="Clean"/>): shorter edges left behind by
    /// Clipper's intersections are dropped.
    /// </summary>
    public const double MinEdgeMm = 0.8;

    /// <summary>
    /// Caps how far a mitred corner may reach, as a multiple of the offset, before Clipper squares
    /// it off.
    /// </summary>
    private const double MiterLimit = 2.0;
    /// <summary>
    /// Clipper2 rounds coordinates to this many decimals, so points closer than 0.001mm merge.
    /// </summary>
    private const int Decimals = 3; // 0.001mm

    /// <summary>The road centre lines unioned into outlines: each line inflated to its width with mitred joins and
    /// butt ends (a closed ring stays a closed outline), then unioned (Clipper2) so several pieces of one road
    /// merge into a single outline and overlaps are not counted twice. Loops with no edge of at least
    /// <see cref="MinEdgeMm"/> are dropped. Lines with fewer than two distinct points or no width are skipped.</summary>
    public static IReadOnlyList<IReadOnlyList<Pt>> RoadLoops(IEnumerable<(IReadOnlyList<Pt> Points, double widthMm)> roads)
    {
        var inputs = new PathsD();
        foreach (var (points, width) in roads)
        {
            var distinct = Distinct(points);
            if (distinct.Count < 2 || width <= 0) continue;

            // a line whose last point returns to its first (at least 4 points) is treated as a closed ring
            bool ring = distinct.Count >= 4 && Near(distinct[0], distinct[^1]);
            // Clipper inflates a closed path without repeating the first point, so the duplicate
            // closing point is removed.
            if (ring) distinct.RemoveAt(distinct.Count - 1);

            var line = new PathD(distinct.Select(p => new PointD(p.X, p.Y)));
            // Offset by half the width on each side, so the outline is the full road width;
            // arcTolerance 0 leaves Clipper's default.
            inputs.AddRange(Clipper.InflatePaths(new PathsD { line }, width / 2, JoinType.Miter,
                ring ? EndType.Joined : EndType.Butt, miterLimit: MiterLimit, precision: Decimals, arcTolerance: 0));
        }

        // NonZero lets overlapping inflated pieces merge into one region instead of cancelling
        // where they cross.
        var united = Clipper.Union(inputs, new PathsD(), FillRule.NonZero, Decimals);
        var loops = new List<IReadOnlyList<Pt>>();
        loops.AddRange(united.Select(path => (IReadOnlyList<Pt>)Clean(
            new List<Pt>(path.Select(p => new Pt(p.x, p.y))), MinEdgeMm))
            .Where(l => l.Count > 0));
        return loops;
    }

    /// <summary>The centripetal Catmull-Rom curve through <paramref name="points"/>, each segment subdivided so no
    /// sub-segment is longer than <paramref name="step"/>. A line whose ends meet is smoothed as a closed ring;
    /// an open line is extended at both ends by mirrored control points. Fewer than three distinct points are
    /// returned as they are.</summary>
    public static IReadOnlyList<Pt> Smooth(IReadOnlyList<Pt> points, double step)
    {
        var pts = Distinct(points);
        if (pts.Count < 3) return pts;
        bool ring = pts.Count >= 4 && Near(pts[0], pts[^1]);
        if (ring) pts.RemoveAt(pts.Count - 1);
        int n = pts.Count;
        // On a ring the index wraps both ways, so At(-1) is the last point; an open line gets
        // mirrored control points past either end.
        Pt At(int i) =>
            ring ? pts[((i % n) + n) % n]
            : i < 0 ? Mirror(pts[0], pts[1]) : i >= n ? Mirror(pts[n - 1], pts[n - 2]) : pts[i];

        var result = new List<Pt> { pts[0] };
        // A ring has one more segment than an open line, the one closing from the last point back
        // to the first.
        int segments = ring ? n : n - 1;
        for (int i = 0; i < segments; i++)
        {
            var p0 = At(i - 1);
            var p1 = At(i);
            var p2 = At(i + 1);
            var p3 = At(i + 2);
            // Example: a chord of 2.5 with step 1 gives 3 subdivisions; a step longer than the
            // chord still gives 1.
            int subdivisions = Math.Max(1, (int)Math.Ceiling(Distance(p1, p2) / step));
            for (int n0 = 1; n0 < subdivisions; n0++)
                result.Add(CatmullRom(p0, p1, p2, p3, (double)n0 / subdivisions));
            // The closing segment ends exactly on the start point, so the ring closes without
            // rounding drift.
            result.Add(ring && i == segments - 1 ? pts[0] : p2);
        }
        return result;
    }

    /// <summary>The end point reflected away from its neighbour — a virtual control point past the line's end.</summary>
    private static Pt Mirror(Pt end, Pt next) => new(2 * end.X - next.X, 2 * end.Y - next.Y);

    /// <summary>The point at fraction <paramref name="u"/> of the centripetal Catmull-Rom segment from p1 to p2 in
    /// Barry-Goldman's recursive form: knots grow with the square root of the control-chord length so short
    /// segments cannot produce cusps. Knot spacing is clamped to at least <c>1e-9</c> so coincident control
    /// points never divide by zero.</summary>
    private static Pt CatmullRom(Pt p0, Pt p1, Pt p2, Pt p3, double u)
    {
        // The square root of the chord length is what makes the parametrisation centripetal; the
        // floor keeps every later Lerp denominator non-zero.
        double Knot(Pt a, Pt b) => Math.Max(Math.Sqrt(Distance(a, b)), 1e-9);
        static Pt Lerp(Pt a, Pt b, double ta, double tb, double t) =>
            new(((tb - t) * a.X + (t - ta) * b.X) / (tb - ta),
                ((tb - t) * a.Y + (t - ta) * b.Y) / (tb - ta));

        double t0 = 0, t1 = t0 + Knot(p0, p1), t2 = t1 + Knot(p1, p2), t3 = t2 + Knot(p2, p3);
        // Maps u in [0,1] onto the middle knot interval, so u=0 gives p1 and u=1 gives p2.
        double t = t1 + (t2 - t1) * u;
        var a1 = Lerp(p0, p1, t0, t1, t);
        var a2 = Lerp(p1, p2, t1, t2, t);
        var a3 = Lerp(p2, p3, t2, t3, t);
        var b1 = Lerp(a1, a2, t0, t2, t);
        var b2 = Lerp(a2, a3, t1, t3, t);
        return Lerp(b1, b2, t1, t2, t);
    }

    /// <summary>The loops intersected with the rectangular frame from <paramref name="min"/> to <paramref name="max"/>
    /// (Clipper2, non-zero fill), cleaned of edges shorter than <see cref="MinEdgeMm"/>; loops that vanish are dropped.</summary>
    public static IReadOnlyList<IReadOnlyList<Pt>> ClipLoops(
        IReadOnlyList<IReadOnlyList<Pt>> loops, Pt min, Pt max)
    {
        var subjects = new PathsD(loops.Select(l => new PathD(l.Select(p => new PointD(p.X, p.Y)))));
        var frame = new PathsD { new PathD(new[] { new PointD(min.X, min.Y), new PointD(max.X, min.Y), new PointD(max.X, max.Y), new PointD(min.X, max.Y) }) };
        var clipped = Clipper.Intersect(subjects, frame, FillRule.NonZero, Decimals);

        var result = new List<IReadOnlyList<Pt>>();
        result.AddRange(clipped.Select(path => (IReadOnlyList<Pt>)Clean(
            new List<Pt>(path.Select(p => new Pt(p.x, p.y))), MinEdgeMm))
            .Where(l => l.Count > 0));
        return result;
    }

    /// <summary>Drops vertices closer than <paramref name="minEdge"/> to the previous kept one (and the
    /// ring's last to its first) — Clipper's intersection points that slightly over/undercross
    /// would otherwise survive as tiny edges; loops left with fewer than three vertices come out empty.</summary>
    public static IReadOnlyList<Pt> Clean(IReadOnlyList<Pt> loop, double minEdge)
    {
        var kept = new List<Pt>();
        foreach (var p in loop)
            if (kept.Count == 0 || Distance(kept[^1], p) >= minEdge) kept.Add(p);
        while (kept.Count > 1 && Distance(kept[^1], kept[0]) < minEdge) kept.RemoveAt(kept.Count - 1);
        return kept.Count < 3 ? new List<Pt>() : kept;
    }

    /// <summary>Signed shoelace area of a loop.</summary>
    public static double Area(IReadOnlyList<Pt> loop)
    {
        double sum = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % loop.Count];
            // Positive for counter-clockwise loops in a y-up frame.
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    /// <summary>The two offset curves of a centre line at half of <paramref name="width"/> on either side. Per-vertex
    /// normal = the normalised sum of the two adjacent chords' left normals (the miter bend); the miter is clamped to
    /// 4× the half-width at sharp turns. Null when the centre line has fewer than 2 distinct points.</summary>
    public static (IReadOnlyList<Pt> Left, IReadOnlyList<Pt> Right)? Banks(IReadOnlyList<Pt> centre, double width)
    {
        var pts = Distinct(centre);
        if (pts.Count < 2) return null;
        double halfWidth = width / 2.0;
        var left = new List<Pt>();
        var right = new List<Pt>();
        for (int i = 0; i < pts.Count; i++)
        {
            // The first vertex has no incoming chord, so it uses its outgoing chord, and the last
            // vertex reuses its incoming one.
            var incoming = i > 0 ? LeftNormal(pts[i - 1], pts[i]) : LeftNormal(pts[i], pts[i + 1]);
            var outgoing = i < pts.Count - 1 ? LeftNormal(pts[i], pts[i + 1]) : incoming;
            double nx = incoming.X + outgoing.X, ny = incoming.Y + outgoing.Y;
            double nl = Math.Sqrt(nx * nx + ny * ny);
            double ux, uy;
            // Opposite normals cancel at a full reversal, so the incoming normal is used as the
            // direction.
            if (nl < 1e-9) { (ux, uy) = incoming; } else { (ux, uy) = (nx / nl, ny / nl); }
            // The offset grows as 1/cos of the half bend; the 0.25 floor caps it at four times the
            // half-width.
            double miter = halfWidth / Math.Max(ux * incoming.X + uy * incoming.Y, 0.25);
            left.Add(new Pt(pts[i].X + ux * miter, pts[i].Y + uy * miter));
            right.Add(new Pt(pts[i].X - ux * miter, pts[i].Y - uy * miter));
        }
        return (left, right);
    }

    /// <summary>The two rails of a bridge deck over the span <paramref name="a"/>→<paramref name="b"/>. Each rail is
    /// offset perpendicular by <paramref name="roadWidth"/>/2+<paramref name="gap"/>, with both ends flared outwards
    /// by <paramref name="flare"/> at 45°. Empty when the span is shorter than <paramref name="minLength"/>.</summary>
    public static IReadOnlyList<IReadOnlyList<Pt>> BridgeRails(Pt a, Pt b, double roadWidth,
        double gap, double flare, double minLength)
    {
        double length = Distance(a, b);
        if (length < minLength) return Array.Empty<IReadOnlyList<Pt>>();
        double ux = (b.X - a.X) / length, uy = (b.Y - a.Y) / length;
        var n = LeftNormal(a, b);
        // Dividing by √2 splits the flare into equal along and across parts, giving the 45° slant.
        double off = roadWidth / 2 + gap, f = flare / Math.Sqrt(2);
        IReadOnlyList<Pt> Rail(int side) => new[]
        {
            new Pt(a.X - ux * f + n.X * side * (off + f), a.Y - uy * f + n.Y * side * (off + f)),
            new Pt(a.X + n.X * side * off, a.Y + n.Y * side * off),
            new Pt(b.X + n.X * side * off, b.Y + n.Y * side * off),
            new Pt(b.X + ux * f + n.X * side * (off + f), b.Y + uy * f + n.Y * side * (off + f)),
        };
        // Side 1 is the rail to the left of a→b and side -1 the rail to the right.
        return new[] { Rail(1), Rail(-1) };
    }

    public static double Distance(Pt a, Pt b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Distance from a point to the nearest point of a polyline.</summary>
    internal static double DistanceToLine(Pt p, IReadOnlyList<Pt> line) => Distance(p, NearestOnLine(p, line));

    /// <summary>Closest point on a polyline — what a dashed tether connects to.</summary>
    public static Pt NearestOnLine(Pt p, IReadOnlyList<Pt> line)
    {
        if (line.Count == 1) return line[0];
        var best = line[0];
        for (int i = 1; i < line.Count; i++)
        {
            var a = line[i - 1];
            double dx = line[i].X - a.X, dy = line[i].Y - a.Y;
            double len = dx * dx + dy * dy;
            // Projection onto the segment, clamped to its ends; a zero-length segment uses its
            // start point.
            double t = len == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len, 0, 1);
            var candidate = new Pt(a.X + t * dx, a.Y + t * dy);
            // Strict less-than keeps the earliest of equally near points.
            if (Distance(p, candidate) < Distance(p, best)) best = candidate;
        }
        return best;
    }

    /// <summary>
    /// The 1e-6 tolerance treats points as identical well below the 0.001mm rounding Clipper uses.
    /// </summary>
    private static bool Near(Pt a, Pt b) => Distance(a, b) < 1e-6;

    private static List<Pt> Distinct(IReadOnlyList<Pt> points)
    {
        var kept = new List<Pt>();
        foreach (var p in points)
            if (kept.Count == 0 || !Near(kept[^1], p)) kept.Add(p);
        return kept;
    }

    private static Pt LeftNormal(Pt a, Pt b)
    {
        double len = Distance(a, b);
        // Rotates the unit direction 90° counter-clockwise. Callers must pass distinct points,
        // since len is not checked.
        return new Pt(-(b.Y - a.Y) / len, (b.X - a.X) / len);
    }
}
