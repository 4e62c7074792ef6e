using System.Linq;

namespace Obtalix.Core.Rebar;

/// <summary>Labels and leader layout for the foundation bending-detail sheet. Each row reads as it is
/// spoken on site: <c>{count} - {bar}. {name}</c> when the runs carry a mesh name, otherwise
/// <c>{count}-{bar}.({layer})</c>, with the layer split into <c>ทางสั้น</c> and <c>ทางยาว</c>
/// where the two directions differ.</summary>
public static class FdLeaders
{
    /// <summary>The column note on the detail: a structural column, see the enlarged detail.</summary>
    public const string Column = "เสาโครงสร้างดูแบบขยาย";

    /// <summary>The lean concrete blinding note with its thickness in mm.</summary>
    public static string LeanConcrete(double mm) => $"คอนกรีตหยาบ 1:3:5 หนา {mm:0}mm.";

    /// <summary>The compacted sand fill note with its thickness in mm.</summary>
    public static string Sand(double mm) => $"ทรายหยาบบดอัดแน่น หนา {mm:0}mm.";

    /// <summary>The detail's bar labels. When any run carries a mesh name, there is one row per name:
    /// the count (summed over the runs for ties) and the bar with the name. Otherwise one row per layer,
    /// or one per direction where the layer's directions differ, and one row for the ties.</summary>
    public static System.Collections.Generic.IReadOnlyList<FdLabel> Labels(
        System.Collections.Generic.IReadOnlyList<FrRun> runs)
    {
        if (runs.Any(r => r.Word is not null))
        {
            var tested = runs.Where(r => r.Word is not null);
            return tested.GroupBy(r => r.Word!).Select(g =>
            {
                var w = g.First();
                // Ties sum their count across runs, while other sets take the first run's count,
                // because the runs that share a name describe the same mesh.
                int n = w.Set == FrSet.Tie ? g.Sum(r => r.Count) : w.Count;
                return new FdLabel(w, $"{n} - {FrCutList.Display(w.Bar)}. {g.Key}", g.Key);
            }).ToList();
        }
        // A layer reads as one row when both directions use the same bar and count; otherwise each
        // direction gets its own row, named by the layer and its direction.
        var labels = new System.Collections.Generic.List<FdLabel>();
        foreach (var set in new[] { FrSet.Top, FrSet.Bottom })
        {
            var ways = runs.Where(r => r.Set == set)
                .OrderBy(r => r.Dir == FrDir.Long ? 1 : 0).ToList();
            if (ways.Count == 0) continue;
            string layer = set == FrSet.Top ? "เหล็กบน" : "เหล็กล่าง";
            // This also holds for a single run, which then reads as one row for the layer.
            if (ways.All(w => w.Bar == ways[0].Bar && w.Count == ways[0].Count))
                // Same bar and count both ways: one row for the layer
                labels.Add(new FdLabel(ways[0], $"{ways[0].Count}-{FrCutList.Display(ways[0].Bar)}.({layer})", layer));
            else
                labels.AddRange(ways.Select(w =>
                {
                    string reads = layer + " " + (w.Dir == FrDir.Long ? "ทางยาว" : "ทางสั้น");
                    return new FdLabel(w, $"{w.Count}-{FrCutList.Display(w.Bar)}.({reads})", reads);
                }));
        }
        var ties = runs.Where(r => r.Set == FrSet.Tie).ToList();
        if (ties.Count > 0)
            labels.Add(new FdLabel(ties[0], $"{ties.Sum(t => t.Count)}-{FrCutList.Display(ties[0].Bar)}.(เหล็กรัดรอบ)", "เหล็กรัดรอบ"));
        return labels;
    }

    /// <summary>The leaders' layout: targets are grouped, each group's rows are <c>rowGap</c> apart,
    /// centred on the group's mean height and kept at least <c>rowGap + groupGap</c> below the previous
    /// group's last row. Each elbow is where the slant at <paramref name="angleDeg"/> from its target
    /// meets its row; all heads share one X, no less than <paramref name="minHeadX"/> and at least
    /// <paramref name="shoulder"/> past the furthest elbow.</summary>
    public static System.Collections.Generic.IReadOnlyList<FdLeader> Layout(
        System.Collections.Generic.IReadOnlyList<FdTarget> targets,
        double minHeadX, double rowGap, double groupGap, double angleDeg = 60.0, double shoulder = 0.0)
    {
        double tan = System.Math.Tan(angleDeg * System.Math.PI / 180.0);
        var groups = targets.GroupBy(t => t.Group).OrderBy(g => g.Key)
            .Select(g => g.OrderByDescending(t => t.Y).ThenByDescending(t => t.X).ToList()).ToList();
        var who = new System.Collections.Generic.List<FdTarget>();
        var rows = new System.Collections.Generic.List<double>();
        double? above = null;
        foreach (var g in groups)
        {
            // Centres the group's rows on its mean height, e.g. three targets averaging Y 100 with
            // rowGap 10 give rows 110, 100 and 90.
            double start = g.Average(t => t.Y) + (g.Count - 1) * rowGap / 2;
            // Clamping only pushes a group down, never up: a group whose centred rows already sit
            // low enough keeps them. The previous group's last row is the reference, so rows stay
            // ordered top to bottom across groups.
            if (above is double r0) start = System.Math.Min(start, r0 - rowGap - groupGap);
            for (int i = 0; i < g.Count; i++) rows.Add(start - i * rowGap);
            who.AddRange(g);
            above = rows[^1];
        }
        System.Collections.Generic.List<FdLeader> Place(System.Collections.Generic.IReadOnlyList<FdTarget> who)
        {
            // Each elbow lies where a slant rising or falling at the given angle from the target
            // reaches the row, so it always sits at or right of its target. For example, at 60° a
            // row 10 above the target puts the elbow about 5.77 past the target's X.
            var elbows = who.Select((t, i) => t.X + System.Math.Abs(rows[i] - t.Y) / tan).ToList();
            // One shared head X keeps all label rows aligned, so the head is set by the furthest
            // elbow across every group.
            double head = System.Math.Max(minHeadX, elbows.Max() + shoulder);
            return who.Select((t, i) => new FdLeader(t, rows[i], elbows[i], head)).ToList();
        }
        var ladders = Place(who);
        // Untangling: when two leaders of the same group cross, swap their targets' rows and lay out
        // again, one swap per round, until no such pair crosses or the round limit is reached.
        for (int round = 0; round < who.Count * who.Count; round++)
        {
            bool done = false;
            // Only one swap is made per round, and the scan restarts from the first pair after it.
            for (int i = 0; i < ladders.Count && !done; i++)
            for (int j = i + 1; j < ladders.Count && !done; j++)
                if (who[i].Group == who[j].Group && Cross(ladders[i], ladders[j]))
                {
                    // Swapping the targets while keeping the rows list in place moves each target
                    // onto the other's row. Both targets are in the same group, so rows stay
                    // grouped.
                    var s = who[i]; who[i] = who[j]; who[j] = s;
                    // The whole layout is redone because a swap can move elbows and the shared
                    // head.
                    ladders = Place(who);
                    done = true;
                }
            if (!done) break;
        }
        return ladders;
    }

    /// <summary>Whether two leaders' drawn segments properly cross anywhere along their length.</summary>
    public static bool Cross(FdLeader a, FdLeader b)
    {
        var pa = Path(a);
        var pb = Path(b);
        for (int i = 0; i < pa.Length - 1; i++)
        for (int j = 0; j < pb.Length - 1; j++)
            if (Segments(pa[i], pa[i + 1], pb[j], pb[j + 1])) return true;
        return false;
    }

    /// <summary>A leader's drawn route: target, elbow, head.</summary>
    private static (double X, double Y)[] Path(FdLeader l) =>
        new[] { (l.Target.X, l.Target.Y), (l.ElbowX, l.RowY), (l.HeadX, l.RowY) };

    private static bool Segments((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, (double X, double Y) p4) =>
        Turn(p1, p2, p3) * Turn(p1, p2, p4) < -1e-9 && Turn(p3, p4, p1) * Turn(p3, p4, p2) < -1e-9;

    internal static double Turn((double X, double Y) a, (double X, double Y) b, (double X, double Y) c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
}
