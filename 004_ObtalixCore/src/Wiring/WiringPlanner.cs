namespace Obtalix.Core.Wiring;

/// <summary>
/// Plans the wire from a group of devices home to one destination, as the candidates the bar
/// offers: the devices are chained nearest first, from the one farthest from home, and each leg is
/// drawn in the chosen shape — square corners (across first, or up first), chamfered corners, or
/// arcs (bowing one way or the other). A straight run that crosses an existing line hops over it;
/// a run passing a device it does not serve is told as a conflict. The fewest conflicts, hops and
/// millimetres come first.
/// </summary>
public static class WiringPlanner
{
    public static IReadOnlyList<WiringRoute> Routes(IReadOnlyList<Pt> sources, Pt destination, WiringOptions options)
    {
        if (sources.Count == 0) return [];
        var stops = Chain(sources, destination);
        var candidates = options.Shape == WiringShape.Arc
            ? new[] { ("โค้งซ้าย", Legs(stops, options, across: true, side: 1)), ("โค้งขวา", Legs(stops, options, across: true, side: -1)) }
            : new[] { ("แนวนอนก่อน", Legs(stops, options, across: true, side: 1)), ("แนวตั้งก่อน", Legs(stops, options, across: false, side: 1)) };
        return candidates
            .Select(c => Route(c.Item1, c.Item2, stops, options))
            .DistinctBy(r => string.Join(";", r.Pieces.Select(p => $"{p.Start}{p.End}")))
            .OrderBy(r => r.Conflicts.Count).ThenBy(r => r.Hops).ThenBy(r => r.LengthMm)
            .Select((r, i) => r with { Number = i + 1 })
            .ToList();
    }

    /// <summary>The stops in wiring order: nearest next from the device farthest from home, then home.</summary>
    private static List<Pt> Chain(IReadOnlyList<Pt> sources, Pt destination)
    {
        var left = sources.ToList();
        var at = left.OrderByDescending(p => Distance(p, destination)).First();
        var chain = new List<Pt>();
        while (true)
        {
            chain.Add(at);
            left.Remove(at);
            if (left.Count == 0) break;
            var here = at;
            at = left.OrderBy(p => Distance(p, here)).First();
        }
        chain.Add(destination);
        return chain;
    }

    /// <summary>Each leg between stops in the chosen shape, before any hop.</summary>
    private static (List<WiringPiece> Pieces, int Bends) Legs(List<Pt> stops, WiringOptions options, bool across, int side)
    {
        var pieces = new List<WiringPiece>();
        var bends = 0;
        for (var i = 0; i + 1 < stops.Count; i++)
        {
            var (a, b) = (stops[i], stops[i + 1]);
            if (options.Shape == WiringShape.Arc)
            {
                pieces.Add(Bow(a, b, options.ArcDegrees, side));
                continue;
            }
            // A leg that already runs straight needs no corner.
            if (Math.Abs(a.X - b.X) < 1e-6 || Math.Abs(a.Y - b.Y) < 1e-6) { pieces.Add(new WiringLine(a, b)); continue; }
            var corner = across ? new Pt(b.X, a.Y) : new Pt(a.X, b.Y);
            bends++;
            if (options.Shape == WiringShape.Chamfer)
            {
                // The cut is twice the hop size, never more than half the shorter side.
                var cut = Math.Min(2 * options.HopRadiusMm, Math.Min(Distance(a, corner), Distance(corner, b)) / 2);
                var c1 = Toward(corner, a, cut);
                var c2 = Toward(corner, b, cut);
                pieces.Add(new WiringLine(a, c1));
                pieces.Add(new WiringLine(c1, c2));
                pieces.Add(new WiringLine(c2, b));
            }
            else
            {
                pieces.Add(new WiringLine(a, corner));
                pieces.Add(new WiringLine(corner, b));
            }
        }
        return (pieces, bends);
    }

    private static WiringRoute Route(string name, (List<WiringPiece> Pieces, int Bends) legs, List<Pt> stops, WiringOptions options)
    {
        var pieces = new List<WiringPiece>();
        var conflicts = new List<WiringConflict>();
        var hops = 0;
        foreach (var piece in legs.Pieces)
        {
            if (piece is not WiringLine line) { pieces.Add(piece); continue; }
            var (split, hopped) = Hop(line, options, conflicts);
            pieces.AddRange(split);
            hops += hopped;
            foreach (var device in options.Devices ?? [])
                if (!stops.Contains(device) && DistanceToSegment(device, line.A, line.B) < options.ClearanceMm)
                    conflicts.Add(new WiringConflict(device, "เส้นผ่านใกล้อุปกรณ์อื่น"));
        }
        return new WiringRoute(0, name, pieces, pieces.Sum(Length), legs.Bends, hops, conflicts.Distinct().ToList());
    }

    /// <summary>A straight run split around each existing line it crosses, with a half-circle hop there.</summary>
    private static (List<WiringPiece> Pieces, int Hops) Hop(WiringLine line, WiringOptions options, List<WiringConflict> conflicts)
    {
        var r = options.HopRadiusMm;
        var length = Distance(line.A, line.B);
        var crossings = options.Existing
            .Select(e => Crossing(line.A, line.B, e.A, e.B))
            .OfType<double>()
            .Select(t => t * length)
            .Order()
            .ToList();
        var pieces = new List<WiringPiece>();
        var (ux, uy) = ((line.B.X - line.A.X) / length, (line.B.Y - line.A.Y) / length);
        var from = 0.0;
        var hops = 0;
        foreach (var at in crossings)
        {
            var point = new Pt(line.A.X + ux * at, line.A.Y + uy * at);
            // A hop needs its whole width on this run and clear of the last one.
            if (at - r < from || at + r > length)
            {
                conflicts.Add(new WiringConflict(point, "ตัดเส้นเดิมใกล้มุม — คร่อมไม่ได้"));
                continue;
            }
            var start = new Pt(line.A.X + ux * (at - r), line.A.Y + uy * (at - r));
            var end = new Pt(line.A.X + ux * (at + r), line.A.Y + uy * (at + r));
            if (at - r > from) pieces.Add(new WiringLine(new Pt(line.A.X + ux * from, line.A.Y + uy * from), start));
            pieces.Add(new WiringHop(start, end, new Pt(point.X - uy * r, point.Y + ux * r)));
            from = at + r;
            hops++;
        }
        pieces.Add(new WiringLine(new Pt(line.A.X + ux * from, line.A.Y + uy * from), line.B));
        return (pieces, hops);
    }

    /// <summary>Where along a→b (0..1) it properly crosses c→d, or null when it does not.</summary>
    private static double? Crossing(Pt a, Pt b, Pt c, Pt d)
    {
        double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
        var denominator = rx * sy - ry * sx;
        if (Math.Abs(denominator) < 1e-9) return null;
        var t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / denominator;
        var u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / denominator;
        return t > 1e-9 && t < 1 - 1e-9 && u > 1e-9 && u < 1 - 1e-9 ? t : null;
    }

    /// <summary>An arc from a to b that turns through <paramref name="degrees"/>, bowing to the given side.</summary>
    private static WiringArc Bow(Pt a, Pt b, double degrees, int side)
    {
        var chord = Distance(a, b);
        // The sagitta of an arc through the sweep θ over chord c is c/2 · tan(θ/4).
        var sagitta = chord / 2 * Math.Tan(degrees * Math.PI / 180 / 4);
        var (nx, ny) = (-(b.Y - a.Y) / chord * side, (b.X - a.X) / chord * side);
        return new WiringArc(a, b, new Pt((a.X + b.X) / 2 + nx * sagitta, (a.Y + b.Y) / 2 + ny * sagitta));
    }

    private static double Length(WiringPiece piece)
    {
        if (piece is WiringLine line) return Distance(line.A, line.B);
        var (start, end, mid) = piece switch { WiringHop hop => (hop.Start, hop.End, hop.Mid), WiringArc arc => (arc.Start, arc.End, arc.Mid), _ => (piece.Start, piece.End, piece.Start) };
        // Arc length from the chord and the sagitta: radius R = (c²/4 + h²) / 2h, angle 2·asin(c/2R).
        var c = Distance(start, end);
        var h = DistanceToSegment(mid, start, end);
        if (h < 1e-9) return c;
        var radius = (c * c / 4 + h * h) / (2 * h);
        var angle = 2 * Math.Asin(Math.Min(1, c / (2 * radius)));
        return radius * (h > radius ? 2 * Math.PI - angle : angle);
    }

    private static Pt Toward(Pt from, Pt to, double by)
    {
        var d = Distance(from, to);
        return new Pt(from.X + (to.X - from.X) / d * by, from.Y + (to.Y - from.Y) / d * by);
    }

    private static double Distance(Pt a, Pt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double DistanceToSegment(Pt p, Pt a, Pt b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
        var t = length == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1);
        return Distance(p, new Pt(a.X + t * dx, a.Y + t * dy));
    }
}
