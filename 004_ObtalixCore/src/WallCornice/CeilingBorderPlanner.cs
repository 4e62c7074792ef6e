/*
 * Turns closed planar ceiling loops into one straight sweep face per non-degenerate edge and links
 * consecutive faces of each loop as neighbours. It hands these faces to SweepPlanner.Horizontal to
 * build a race, then recomputes each returned piece's heights from the ceiling underside at both
 * ends. Area's sign and Inside's test settle winding and nesting, which orient each face normal.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.WallCornice;

/// <summary>
/// Purely planar assembly of closed ceiling loops into SweepFace rings and a SweepPlanner horizontal race whose
/// piece heights follow the ceiling underside. Loops lying inside another loop are only used when holes are asked for.
/// </summary>
public static class CeilingBorderPlanner
{
    public static CeilingBorderPlan Plan(IReadOnlyList<IReadOnlyList<(double X, double Y)>> loops, bool holes,
        CeilingUnderside underside, double bandMm, double projectionMm, bool mitre = false)
    {
        var faces = new List<SweepFace>();
        var neighbours = new List<(int A, int B)>();
        for (var l = 0; l < loops.Count; l++)
        {
            var loop = loops[l];
            if (loop.Count < 3) continue;
            // A loop counts as nested when its first vertex lies inside any other usable loop;
            // only that one vertex is tested.
            var outer = loops.Where((other, i) => i != l && other.Count >= 3 && Inside(loop[0], other)).Any();
            if (outer && !holes) continue;
            // Using both winding and nesting makes the normal point into a top-level loop and out
            // of a nested one; for example, edge (0,0)→(1,0) of a counter-clockwise top-level
            // square gets normal (0,1).
            var edgeOutwardNormal = (Area(loop) > 0) != outer;
            int first = faces.Count;
            for (var i = 0; i < loop.Count; i++)
            {
                var p = loop[i];
                var q = loop[(i + 1) % loop.Count];
                var length = System.Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
                if (length <= 0) continue;
                double dx = (q.X - p.X) / length, dy = (q.Y - p.Y) / length;
                double nx, ny;
                if (!edgeOutwardNormal) { nx = dy; ny = -dx; }
                else { nx = -dy; ny = dx; }
                faces.Add(new SweepFace($"{l}.{i}", p.X, p.Y, q.X, q.Y, nx, ny, System.Array.Empty<CorniceOpening>()));
            }
            var count = faces.Count - first;
            // Neighbours follow the faces actually added, so a skipped zero-length edge is bridged
            // and the last face wraps to the first.
            for (var k = 0; k < count; k++) neighbours.Add((first + k, first + (k + 1) % count));
        }
        var races = SweepPlanner.Horizontal(faces, underside.C - bandMm, bandMm, projectionMm, neighbours, mitre);
        var byId = faces.ToDictionary(f => f.Id);
        var pieces = races.Pieces.Select(p =>
        {
            var face = byId[p.OpeningId];
            double length = System.Math.Sqrt((face.X1 - face.X0) * (face.X1 - face.X0) +
                (face.Y1 - face.Y0) * (face.Y1 - face.Y0));
            double dx = (face.X1 - face.X0) / length, dy = (face.Y1 - face.Y0) / length;
            // Height at u is the underside sampled half the projection out along the normal, less
            // half the band; with a band of 60, an underside of 2400 gives 2370.
            double Hug(double u) => underside.At(
                    face.X0 + dx * u + face.NX * projectionMm / 2, face.Y0 + dy * u + face.NY * projectionMm / 2) -
                bandMm / 2;
            return p with { StartV = Hug(p.StartU), EndV = Hug(p.EndU) };
        }).ToList();
        return new CeilingBorderPlan(faces, races with { Pieces = pieces });
    }

    private static double Area(IReadOnlyList<(double X, double Y)> loop)
    {
        double area = 0;
        for (var i = 0; i < loop.Count; i++)
        {
            var p = loop[i];
            var q = loop[(i + 1) % loop.Count];
            // Shoelace term: the sum is twice the signed area, positive for counter-clockwise
            // loops, and only its sign is used.
            area += p.X * q.Y - q.X * p.Y;
        }
        return area;
    }

    private static bool Inside((double X, double Y) p, IReadOnlyList<(double X, double Y)> loop)
    {
        var inside = false;
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
        {
            (double X, double Y) a = loop[i], b = loop[j];
            // Even-odd ray test; the straddle check rules out horizontal edges, so the division
            // never divides by zero.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }
}
