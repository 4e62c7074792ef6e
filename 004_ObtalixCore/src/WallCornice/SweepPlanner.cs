/*
 * Plans cornice rails as straight pieces on wall faces, with positions in millimetres along each
 * face. Horizontal first takes each pair of non-parallel faces whose lines cross within 600 mm of
 * both faces' nearer ends, and sets how far each rail runs past or stops short of that end. It
 * then lays each rail, cuts it around openings that overlap the band, and drops leftovers under 10
 * mm. The corners found in the first pass become joins or mitres between the end pieces that
 * survive, given as indexes into the piece list. Vertical does the same cutting for one upright
 * rail.
 */
namespace Obtalix.Core.WallCornice;

/// <summary>
/// Corners, joins, openings — all one kind of geometry: a line across a face,
/// cut away where there is an opening. <c>pairs</c> is which faces meet; null is
/// every pair of faces.
/// </summary>
public static class SweepPlanner {
    private const double CornerReachMm = 600;
    private const double ShortestMm = 10;

    public static CornicePlan Horizontal(
        IReadOnlyList<SweepFace> faces,
        double bottomMm, double bandMm, double projectionMm,
        IEnumerable<(int A, int B)>? pairs = null,
        bool mitre = false)
    {
        var center = bottomMm + bandMm / 2;
        var end = new double[faces.Count]; // how far each rail runs past its own span
        // start[f] is how far the rail runs back before the face's first point, so the span begins
        // at -start[f].
        var start = new double[faces.Count];
        var joined = new List<(int A, bool AEnd, int B, bool BEnd, bool Mitred)>();

        // By default each pair a<b is taken once; three faces give (0,1), (0,2) and (1,2).
        pairs ??= faces.SelectMany((_, a) => Enumerable.Range(a + 1, Math.Max(0, faces.Count - a - 1))
            .Select(b => (a, b))).ToList();

        foreach (var (i, j) in pairs) {
            if (Parallel(faces[i], faces[j])) continue;
            if (Cross(faces[i], faces[j]) is not { } corner) continue;
            var (nearI, reachI) = Nearest(faces[i], corner);
            var (nearJ, reachJ) = Nearest(faces[j], corner);
            // Reach is signed, so a corner inside the face and one beyond it are both limited to
            // 600 mm.
            if (Math.Abs(reachI) > CornerReachMm || Math.Abs(reachJ) > CornerReachMm) continue;

            var (dirX, dirY) = Out(faces[i], nearI);
            // out is with the other face's normal or against it
            var sign = dirX * faces[j].NX + dirY * faces[j].NY > 0 ? 1 : -1;
            var mitered = mitre && Square(faces[i], faces[j]);
            // With projection 50 and the corner exactly at both ends (reach 0), face i runs 50
            // past the corner when its outward direction follows j's normal, and otherwise stops
            // there. Face j, unmitred, then stops at the corner or is cut back 50; mitred, it runs
            // 50 past or stops, the same as face i.
            Adjust(nearI ? end : start, i, reachI + (sign > 0 ? projectionMm : 0));
            Adjust(nearJ ? end : start, j, reachJ + (mitered ? sign > 0 ? projectionMm : 0 : sign > 0 ? 0 : -projectionMm));
            joined.Add((i, nearI, j, nearJ, mitered));
        }

        var pieces = new List<CornicePiece>();
        var totals = new Dictionary<string, double>(StringComparer.Ordinal);
        var first = new int[faces.Count];
        var last = new int[faces.Count];
        for (var f = 0; f < faces.Count; f++) {
            var face = faces[f];
            var remaining = new List<(double T0, double T1)> { (-start[f], Length(face) + end[f]) };
            // Only openings that overlap the band's height cut this rail. Sorting them by left
            // edge makes the cuts run in order along the face.
            foreach (var o in face.Openings.Where(o => o.BottomMm < bottomMm + bandMm && o.TopMm > bottomMm).OrderBy(o => o.LeftMm))
                remaining = remaining.SelectMany(r => Cut(r, o.LeftMm, o.RightMm)).ToList();
            first[f] = last[f] = -1;

            var total = 0d;
            // Pieces under ShortestMm are dropped, and first/last keep the indexes of the face's
            // outermost pieces that remain.
            foreach (var (t0, t1) in remaining.Where(r => r.T1 - r.T0 >= ShortestMm)) {
                if (first[f] < 0) first[f] = pieces.Count;
                last[f] = pieces.Count;
                pieces.Add(new CornicePiece(face.Id, t0, center, t1, center, false));
                total += t1 - t0;
            }

            totals[face.Id] = total;
        }

        // a join between two faces cut away elsewhere joins the pieces still there
        var joins = new List<CorniceJoin>();
        var miters = new List<CorniceMiter>();
        foreach (var (i, ia, j, jb, mitered) in joined) {
            // A corner at a face's end joins its last piece, and a corner at its start joins its
            // first; -1 means every piece was cut away, so the join is skipped.
            var a = ia ? last[i] : first[i];
            var b = jb ? last[j] : first[j];
            if (a < 0 || b < 0) continue;
            if (mitered) miters.Add(new CorniceMiter(a, ia, b, jb)); else joins.Add(new CorniceJoin(a, b));
        }

        return new CornicePlan(pieces, joins, totals) { Miters = miters };
    }

    /// <summary>A rail running up a face, cut where openings cross it.</summary>
    public static IReadOnlyList<CornicePiece> Vertical(
        string faceId, double u, double bottomMm, double topMm, double bandMm,
        IReadOnlyList<CorniceOpening> openings)
    {
        var half = bandMm / 2;
        var spans = new List<(double A, double B)> { (bottomMm, topMm) };
        // Openings count when their width overlaps the band centred on u, from u - half to u +
        // half.
        foreach (var o in openings.Where(o => o.LeftMm < u + half && o.RightMm > u - half).OrderBy(o => o.BottomMm))
            spans = spans.SelectMany(s => Cut(s, o.BottomMm, o.TopMm)).ToList();
        return spans.Where(s => s.B - s.A >= ShortestMm)
            .Select(s => new CornicePiece(faceId, u, s.A, u, s.B, true))
            .ToList();
    }

    /// <summary>
    /// The value is assigned, not added, so a later corner at the same end of a face replaces the
    /// earlier one.
    /// </summary>
    private static void Adjust(double[] ends, int face, double by) => ends[face] = by;

    private static (double X, double Y)? Cross(SweepFace a, SweepFace b) {
        var dxa = a.X1 - a.X0;
        var dya = a.Y1 - a.Y0;
        var dxb = b.X1 - b.X0;
        var dyb = b.Y1 - b.Y0;
        var den = dxa * dyb - dya * dxb;
        if (Math.Abs(den) < 1e-9) return null;
        // t is the position of the crossing along face a, where 0 is its first point and 1 is its
        // last.
        var t = ((b.X0 - a.X0) * dyb - (b.Y0 - a.Y0) * dxb) / den;
        return (a.X0 + dxa * t, a.Y0 + dya * t);
    }

    /// <summary>Which end of the face is nearer the corner, and how far past that end the corner lies.</summary>
    private static (bool AtEnd, double Reach) Nearest(SweepFace f, (double X, double Y) p) {
        var atEnd = Distance(Point(f, true), p) < Distance(Point(f, false), p);
        var (dx, dy) = Out(f, atEnd);
        var (x, y) = Point(f, atEnd);
        // Projecting onto the outward direction gives a positive reach when the corner lies beyond
        // the end and a negative one when it lies inside the face.
        return (atEnd, (p.X - x) * dx + (p.Y - y) * dy);
    }

    private static IEnumerable<(double T0, double T1)> Cut((double T0, double T1) run, double left, double right) {
        // For example, run (0, 1000) cut by an opening from 300 to 500 yields (0, 300) and (500,
        // 1000); an opening outside the run leaves it whole.
        if (right <= run.T0 || left >= run.T1) { yield return run; yield break; }
        if (left > run.T0) yield return (run.T0, left);
        if (right < run.T1) yield return (right, run.T1);
    }

    private static double Length(SweepFace f) => Math.Sqrt((f.X1 - f.X0) * (f.X1 - f.X0) + (f.Y1 - f.Y0) * (f.Y1 - f.Y0));

    private static (double X, double Y) Point(SweepFace f, bool atEnd) => atEnd ? (f.X1, f.Y1) : (f.X0, f.Y0);

    private static (double X, double Y) Out(SweepFace f, bool atEnd) {
        var len = Length(f);
        var dx = (f.X1 - f.X0) / len;
        var dy = (f.Y1 - f.Y0) / len;
        return atEnd ? (dx, dy) : (-dx, -dy);
    }

    /// <summary>
    /// Normals whose dot product is near zero mean the faces meet at a right angle.
    /// </summary>
    private static bool Square(SweepFace a, SweepFace b) => Math.Abs(a.NX * b.NX + a.NY * b.NY) < 1e-3;

    private static bool Parallel(SweepFace a, SweepFace b) => Math.Abs(a.NX * b.NY - a.NY * b.NX) < 0.05;

    private static double Distance((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
