namespace Obtalix.Core.WallJoins;

/// <summary>
/// A wall as the join planner sees it: its axis in plan from (X1, Y1) to (X2, Y2), its
/// thickness, the height range it stands across, and whether it has openings.
/// </summary>
public sealed record JoinWall(string Id, double X1, double Y1, double X2, double Y2,
    double ThicknessMm, double BottomMm, double TopMm, bool HasOpenings);

/// <summary>
/// One pair of walls the planner proposes to join; <paramref name="GapMm"/> is the gap
/// between their faces, and <paramref name="Joined"/> records that the pair is joined already.
/// </summary>
public sealed record JoinPair(string HostId, string OtherId, double GapMm, bool Joined);

/// <summary>
/// Find pairs of parallel walls that run side by side within a tolerance, overlapping
/// along their length and in height, so that they can be joined.
/// </summary>
public static class WallJoinPlanner
{
    /// The gap between wall faces tolerated by default.
    public const double DefaultToleranceMm = 15.0;

    /// Parallel when their directions differ by no more than half a degree.
    private static readonly double Parallel = Math.Sin(0.5 * Math.PI / 180.0);

    /// A join stitching too little wall, along it or in height, is not offered.
    private const double MinimumOverlapMm = 10.0;

    /// <summary>
    /// The pairs to join, each named once whichever order the walls arrive in, with the
    /// standing joins marked. The host of a pair is a wall with openings, and a pair
    /// qualifies when one of its walls is in the picked set.
    /// </summary>
    public static IReadOnlyList<JoinPair> Plan(IReadOnlyList<JoinWall> walls,
        IReadOnlySet<string> picked, double toleranceMm,
        IEnumerable<(string Host, string Other)> joined)
    {
        // Both orders, so an "already joined" pair is recognised whichever one asks.
        var standing = new HashSet<(string, string)>();
        foreach (var (host, other) in joined)
        {
            standing.Add((host, other));
            standing.Add((other, host));
        }

        var pairs = new List<JoinPair>();
        // Each pair once; a pair that does not meet from one side may still be tried
        // from the other.
        var evaluated = new HashSet<(string, string)>();
        foreach (var wall in walls.Where(w => w.HasOpenings))
            foreach (var other in walls)
            {
                if (other.Id == wall.Id) continue;
                if (!picked.Contains(wall.Id) && !picked.Contains(other.Id)) continue;

                var key = string.CompareOrdinal(wall.Id, other.Id) < 0
                    ? (wall.Id, other.Id) : (other.Id, wall.Id);
                if (evaluated.Contains(key)) continue;
                // The key is recorded only after a pair meets, so a pair rejected from this side
                // can still be measured from the other wall's axis.
                if (Gap(wall, other, toleranceMm) is not { } gap) continue;
                evaluated.Add(key);
                // Standing joins hold both orders, so the flag holds whichever wall was the host
                // when the join was made.
                pairs.Add(new JoinPair(wall.Id, other.Id, gap, standing.Contains((wall.Id, other.Id))));
            }
        return pairs;
    }

    // The gap between two parallel walls whose faces lie within the tolerance of one
    // another, that overlap along the first wall's axis and share enough height; null
    // when they do not meet.
    private static double? Gap(JoinWall a, JoinWall b, double toleranceMm)
    {
        var (ax, ay, length) = Direction(a);
        var (bx, by, bLength) = Direction(b);
        // The cross product of unit vectors is the sine of the angle between them; a wall of zero
        // length has no direction and never joins.
        if (length <= 0 || bLength <= 0 || Math.Abs(ax * by - ay * bx) > Parallel)
            return null;

        // Distance across the first wall's axis, less the combined half-thickness.
        double AlongSelf(double x, double y) => ax * (x - a.X1) + ay * (y - a.Y1);
        // Only b's start point is measured, which is enough once the walls are parallel. Example:
        // axes 200 apart with thicknesses 190 and 0 leave a gap of 105.
        var gap = Math.Abs(-ay * (b.X1 - a.X1) + ax * (b.Y1 - a.Y1))
            - (a.ThicknessMm + b.ThicknessMm) / 2.0;
        // A negative gap, from walls that overlap in thickness, still passes this test.
        if (gap > toleranceMm + 1e-6) return null;

        var reach = AlongSelf(b.X1, b.Y1);
        var other = AlongSelf(b.X2, b.Y2);
        // The overlap is b's projected span clipped to a's axis from 0 to length. Example: length
        // 1000 with b projecting onto 900 to 1500 gives an overlap of 100.
        var overlap = Math.Min(length, Math.Max(reach, other))
            - Math.Max(0.0, Math.Min(reach, other));
        if (overlap < MinimumOverlapMm) return null;

        // Walls that share too little height do not meet.
        var height = Math.Min(a.TopMm, b.TopMm) - Math.Max(a.BottomMm, b.BottomMm);
        return height < MinimumOverlapMm ? null : gap;
    }

    /// A wall's drawn direction as a unit vector, and its length; the zero vector when
    /// there is none.
    private static (double X, double Y, double Length) Direction(JoinWall wall)
    {
        var dx = wall.X2 - wall.X1;
        var dy = wall.Y2 - wall.Y1;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // The zero vector marks a degenerate wall, which Gap then rejects through its length test.
        return length <= 0.0 ? (0.0, 0.0, 0.0) : (dx / length, dy / length, length);
    }
}
