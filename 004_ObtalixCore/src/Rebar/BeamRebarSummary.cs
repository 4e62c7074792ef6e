/*
 * Builds a quantity sheet from plans: each bar and tie set becomes an item holding a group label,
 * diameter, count and total length in mm. The items are grouped by label and diameter, and each
 * group gives count, average length, total metres and weight. Length and Dist sum straight 3D
 * segments between points.
 */
namespace Obtalix.Core.Rebar;

/// <summary>The quantity sheet over a set of plans — one row per diameter group.</summary>
public static class BeamRebarSummary
{
    public static IReadOnlyList<CrBarLine> Bars(IEnumerable<BmPlan> plans)
    {
        // Length is the total for all Count pieces, so a drawn bar is one piece with its own
        // length.
        var items = new List<(string Group, double D, int Count, double Length)>();
        foreach (var plan in plans)
        {
            foreach (var b in plan.Bars)
            {
                items.Add((b.Set switch
                {
                    BmSet.Top => "เหล็กบน",
                    BmSet.Bottom => "เหล็กล่าง",
                    BmSet.TopExtra => "เหล็กบนเสริม",
                    _ => "เหล็กล่างเสริม",
                }, b.D, 1, Length(b.Points)));
            }
            foreach (var t in plan.Ties)
            {
                // Cut length adds the closing segment for a closed loop and two hook tails of
                // max(6D, 75); for D=9, 54<75, so 150 mm is added.
                var cut = Length(t.Loop)
                          + (t.Closed ? Dist(t.Loop[^1], t.Loop[0]) : 0)
                          + 2 * Math.Max(6 * t.D, 75);
                items.Add(((t.Set == BmSet.SpecialTies ? "ปลอกพิเศษ" : "เหล็กปลอก") + (t.Zone == "กลาง" ? " กลาง" : " ปลาย"),
                    t.D, t.Count, cut * t.Count));
            }
        }

        return items.GroupBy(l => (l.Group, l.D))
            .Select(g =>
            {
                var count = g.Sum(l => l.Count);
                var meters = g.Sum(l => l.Length) / 1000.0;
                // Weight uses 0.00617·D²·m; e.g. D=12 over 10 m gives 8.88. The count check stops
                // a division by zero for the average length.
                return new CrBarLine(g.Key.Group, $"Ø{g.Key.D:0}", count,
                    count == 0 ? 0 : meters / count, meters, 0.00617 * g.Key.D * g.Key.D * meters);
            })
            .ToList();
    }

    private static double Length(IReadOnlyList<BmPt> pts)
    {
        var sum = 0.0;
        // With fewer than two points the loop never runs and the length is 0.
        for (var i = 0; i + 1 < pts.Count; i++) sum += Dist(pts[i], pts[i + 1]);
        return sum;
    }
    private static double Dist(BmPt a, BmPt b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
}
