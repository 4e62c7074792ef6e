using Clipper2Lib;

namespace Obtalix.Core.Estimate.Quantity;

/// <summary>How much of a wall's face is open: the total, the face's height, and the share of each insert.</summary>
public sealed class WallHoles(double total, double height, IReadOnlyDictionary<string, double> byInsert)
{
    public double Total { get; } = total;
    public double Height { get; } = height;
    public double Of(string insertId) => byInsert.GetValueOrDefault(insertId);

    public static WallHoles None { get; } = new(0, 0, new Dictionary<string, double>());
}

/// <summary>Measures a wall's openings once: the frames are unioned (a run of mullioned windows is one opening,
/// not many), kept to the face's bounds, and whatever of them the face's loops still cover is not counted.</summary>
public static class WallOpenings
{
    private const int Decimals = 6;

    public static WallHoles Measure(IReadOnlyList<IReadOnlyList<(double, double)>> faceLoops,
        IReadOnlyList<InsertFrame> inserts)
    {
        var loops = new PathsD(faceLoops
            .Where(l => l.Count >= 3)
            .Select(l => new PathD(l.Select(p => new PointD(p.Item1, p.Item2)))));
        // Loops of fewer than three points enclose nothing; with none left the wall has no face
        // and nothing is measured.
        if (loops.Count == 0) return WallHoles.None;

        var bounds = Clipper.GetBounds(loops);
        var envelope = new PathsD { Rect(bounds.left, bounds.top, bounds.right, bounds.bottom) };

        double Hole(PathsD frames)
        {
            var inside = Clipper.Intersect(frames, envelope, FillRule.NonZero, Decimals);
            if (inside.Count == 0) return 0;
            // The face loops are read even-odd, so a loop inside another counts as a hole in the
            // face; only the part of a frame the face still covers is taken back off.
            var covered = Clipper.Intersect(inside, loops, FillRule.EvenOdd, Decimals);
            // Zero is the floor, so rounding at six decimals can never yield a negative opening.
            return Math.Max(0, Math.Abs(Clipper.Area(inside)) - Math.Abs(Clipper.Area(covered)));
        }

        var byInsert = new Dictionary<string, double>(StringComparer.Ordinal);
        var frames = new PathsD();
        foreach (var f in inserts)
        {
            // Min and max let an insert give its corners in either order.
            var frame = Rect(Math.Min(f.U0, f.U1), Math.Min(f.V0, f.V1), Math.Max(f.U0, f.U1), Math.Max(f.V0, f.V1));
            // Each insert is measured on its own, so two overlapping inserts both claim the shared
            // area; only the total counts it once.
            byInsert[f.Id] = Hole(new PathsD { frame });
            frames.Add(frame);
        }

        // The empty case skips the union; no frames give a total of zero.
        var total = Hole(frames.Count == 0 ? frames : Clipper.Union(frames, new PathsD(), FillRule.NonZero, Decimals));
        // In Clipper's bounds, top is the smaller v, so bottom minus top is the face's positive
        // height.
        return new WallHoles(total, bounds.bottom - bounds.top, byInsert);
    }

    private static PathD Rect(double left, double low, double right, double high) =>
        new([new PointD(left, low), new PointD(right, low), new PointD(right, high), new PointD(left, high)]);
}
