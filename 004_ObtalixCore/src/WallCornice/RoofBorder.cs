namespace Obtalix.Core.WallCornice;

/// <summary>One edge of a roof outline. Eave edges get no border piece.</summary>
/// <param name="Level">At a corner that is not square, this decides which of the two pieces runs on past the other.</param>
public sealed record RoofEdge(double X0, double Y0, double X1, double Y1, bool Eave, bool Level);

/// <summary>A border piece along one non-eave edge. Its ends are extended where it overlaps a neighbouring piece.</summary>
public sealed record RoofPiece(int Edge, double X0, double Y0, double X1, double Y1, bool MiterStart = false, bool MiterEnd = false);

public sealed record RoofBorderPlan(IReadOnlyList<RoofPiece> Pieces, IReadOnlyList<CorniceJoin> Joins);

/// <summary>Borders every non-eave edge of a roof outline, after first winding the outline counter-clockwise. Where two bordered edges meet at a right angle, both run out by the outer width and are mitred. At any other corner, one piece runs on and the other butts onto it.</summary>
public static class RoofBorderPlanner
{
    public static RoofBorderPlan Plan(IReadOnlyList<RoofEdge> edges, double outerMm)
    {
        // A negative shoelace sum means clockwise, so the list is reversed and each edge flipped
        // to keep ends chained.
        var wound = Area(edges) < 0 ? edges.Reverse().Select(e => e with { X0 = e.X1, Y0 = e.Y1, X1 = e.X0, Y1 = e.Y0 }).ToList() : edges.ToList();
        int n = wound.Count;
        var dpre = new double[n]; var dpost = new double[n]; var mstart = new bool[n]; var mend = new bool[n];
        var pairs = new List<(int, int)>();
        for (int i = 0; i < n; i++)
        {
            // Edge k follows edge i around the outline, with the last edge wrapping to the first.
            int j = i, k = (i + 1) % n;
            // Collinear neighbours need no corner treatment. A corner next to an eave gets none
            // either.
            if (wound[j].Eave || wound[k].Eave || Parallel(wound[j], wound[k])) continue;
            if (Square(wound[j], wound[k])) { dpost[j] = outerMm; dpre[k] = outerMm; mend[j] = true; mstart[k] = true; continue; }
            // The level piece runs on past the corner. If both or neither are level, the earlier
            // edge runs on. Each pair lists the running piece first, then the butting one.
            if (wound[j].Level || !wound[k].Level) { dpost[j] = outerMm; pairs.Add((j, k)); }
            else { dpre[k] = outerMm; pairs.Add((k, j)); }
        }
        var pieces = new List<RoofPiece>(); var index = new int[n];
        for (int i = 0; i < n; i++)
        {
            index[i] = -1; var e = wound[i];
            if (e.Eave) continue;
            double len = Math.Sqrt((e.X1 - e.X0) * (e.X1 - e.X0) + (e.Y1 - e.Y0) * (e.Y1 - e.Y0));
            // Zero-length edges give no piece. Their index stays -1, so joins naming them are
            // dropped.
            if (len <= 0) continue;
            double ux = (e.X1 - e.X0) / len, uy = (e.Y1 - e.Y0) / len;
            index[i] = pieces.Count; pieces.Add(new(i, e.X0 - ux * dpre[i], e.Y0 - uy * dpre[i], e.X1 + ux * dpost[i], e.Y1 + uy * dpost[i], mstart[i], mend[i]));
        }
        var joins = pairs.Where(c => index[c.Item1] >= 0 && index[c.Item2] >= 0).Select(c => new CorniceJoin(index[c.Item1], index[c.Item2])).ToList();
        return new(pieces, joins);
    }

    private static bool Parallel(RoofEdge a, RoofEdge b) =>
        Math.Abs((a.X1 - a.X0) * (b.Y1 - b.Y0) - (a.Y1 - a.Y0) * (b.X1 - b.X0)) < 1e-6 * Len(a) * Len(b);

    private static bool Square(RoofEdge a, RoofEdge b) =>
        Math.Abs((a.X1 - a.X0) * (b.X1 - b.X0) + (a.Y1 - a.Y0) * (b.Y1 - b.Y0)) < 1e-3 * Len(a) * Len(b);
    private static double Len(RoofEdge e) => Math.Sqrt((e.X1 - e.X0) * (e.X1 - e.X0) + (e.Y1 - e.Y0) * (e.Y1 - e.Y0));

    private static double Area(IReadOnlyList<RoofEdge> edges) => edges.Sum(e => e.X0 * e.Y1 - e.X1 * e.Y0);
}
