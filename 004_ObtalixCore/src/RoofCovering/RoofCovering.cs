/*
 * Turns roof lines into cover pieces. Endpoints within Near of each other are merged into shared
 * points, and each point records the lines that touch it. Each uncovered line is cut into equal
 * slices of at most maxMm, trimmed at junctions and capped at free ends. Then each point where
 * three or more lines meet gets one junction piece centred on it. offsetMm moves the pieces along
 * the outward normals.
 */
namespace Obtalix.Core.RoofCovering;

public sealed record CoverPiece(CoverPart Part, P3 A, P3 B)
{
    public double LengthMm => (B - A).Length;
}

public sealed record RoofCoveringPlan(IReadOnlyList<CoverPiece> Pieces)
{
    public int Count(CoverPart part) => Pieces.Count(p => p.Part == part);
    public double LengthMm(CoverPart part) => Pieces.Where(p => p.Part == part).Sum(p => p.LengthMm);
}

public static class RoofCoveringPlanner
{
    private const double Near = 5.0; // 5 mm以内を同じ端とみなす

    public static RoofCoveringPlan Plan(IReadOnlyList<RoofLine> lines, ISet<RoofLineKind> kinds,
        double maxMm, Func<CoverPart, bool> has, double offsetMm = 0.0)
    {
        // Indices used below refer to this filtered list, which keeps only lines of the requested
        // kinds that are longer than 1 mm.
        var used = lines.Where(l => kinds.Contains(l.Kind) && (l.B - l.A).Length > 1.0).ToList();
        List<(P3 P, List<int> lines)> points = new();

        int PointOf(P3 p)
        {
            int i = points.FindIndex(v => (v.P - p).Length < Near);
            if (i < 0) { points.Add((p, new List<int>())); i = points.Count - 1; }
            return i;
        }

        var ends = used.Select((l, i) => (a: PointOf(l.A), b: PointOf(l.B))).ToList();

        for (int i = 0; i < used.Count; i++)
        {
            points[ends[i].a].lines.Add(i);
            points[ends[i].b].lines.Add(i);
        }

        // Returns null when fewer than three lines meet or when has rejects the part. Null means
        // the line is not trimmed there and no junction piece is placed.
        CoverPart? Join(int p)
        {
            int k = points[p].lines.Count;
            if (k >= 4 && has(CoverPart.Junction4)) return CoverPart.Junction4;
            if (k == 3 && has(CoverPart.Junction3)) return CoverPart.Junction3;
            return null;
        }

        var pieces = new List<CoverPiece>();
        for (int i = 0; i < used.Count; i++)
        {
            var l = used[i];
            if (l.Covered) continue;
            var (low, high, lowPoint, highPoint) = l.A.Z <= l.B.Z ? (l.A, l.B, ends[i].a, ends[i].b) : (l.B, l.A, ends[i].b, ends[i].a);

            var dir = (high - low) * (1.0 / (high - low).Length);
            // Cuts back half of maxMm, which is how far each side of the junction piece reaches.
            if (Join(lowPoint) is not null) low += dir * (maxMm / 2.0);
            if (Join(highPoint) is not null) high -= dir * (maxMm / 2.0);
            double len = (high - low).Length;
            if (len < 1.0 || (high - low).X * dir.X + (high - low).Y * dir.Y + (high - low).Z * dir.Z <= 0) continue;

            // The epsilon stops exact multiples from gaining an extra slice. For example, len 2500
            // and maxMm 1000 give 3 slices of about 833.3 mm.
            int n = Math.Max(1, (int)Math.Ceiling(len / maxMm - 1e-9));
            double sliceLength = len / n;
            var part = l.Kind == RoofLineKind.Hip ? CoverPart.HipEnd : CoverPart.RidgeEnd;
            var normal = Out(l.Up) * offsetMm;
            for (int j = 0; j < n; j++)
            {
                var a = low + dir * (sliceLength * j) + normal;
                var b = low + dir * (sliceLength * (j + 1)) + normal;
                // A slice at a free end, where only this line meets, becomes the end part. The one
                // at the high end is stored reversed, from b to a.
                if (j == 0 && points[lowPoint].lines.Count == 1 && has(part)) pieces.Add(new(part, a, b));
                else if (j == n - 1 && points[highPoint].lines.Count == 1 && has(part)) pieces.Add(new(part, b, a));
                else pieces.Add(new(CoverPart.Ridge, a, b));
            }
        }
        for (int p = 0; p < points.Count; p++)
        {
            if (Join(p) is not { } part) continue;
            if (points[p].lines.All(i => used[i].Covered)) continue;
            // The junction axis follows a ridge if one meets here; otherwise it follows the first
            // line, flattened to horizontal.
            var source = points[p].lines.Select(i => used[i]).FirstOrDefault(l => l.Kind == RoofLineKind.Ridge) ?? used[points[p].lines[0]];
            var sourceDirection = source.B - source.A;
            var facet = new P3(sourceDirection.X, sourceDirection.Y,
                source.Kind == RoofLineKind.Ridge ? sourceDirection.Z : 0);
            var axis = facet * (1.0 / facet.Length);
            // The summed outward normals of the meeting lines give the offset direction.
            var normal = points[p].lines.Select(i => Out(used[i].Up)).Aggregate(new P3(0, 0, 0), (x, y) => x + y);
            var center = points[p].P + normal * (1.0 / normal.Length) * offsetMm;
            pieces.Add(new(part, center - axis * (maxMm / 2.0), center + axis * (maxMm / 2.0)));
        }
        return new RoofCoveringPlan(pieces);
    }

    private static P3 Out(P3 up)
    {
        // An up vector that is null, has zero length or is NaN falls back to straight up.
        if (up is null || !(up.Length > 1e-9)) return new P3(0, 0, 1);
        return up * (1.0 / up.Length);
    }
}
