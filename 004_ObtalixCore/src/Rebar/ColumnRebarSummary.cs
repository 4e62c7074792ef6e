namespace Obtalix.Core.Rebar;

/// <summary>One line of the column-rebar quantity list: bar name, size label, piece count,
/// length per piece and total length in metres, and weight in kg.</summary>
public sealed record CrBarLine(string Name, string Size, int Count, double Each, double Total, double Kg);

/// <summary>Takeoff of column-rebar plans: mains by their polyline length, dowels with their
/// start hook applied, ties as their loop plus two 6d+75 hooks when closed; grouped by bar name
/// and size, ordered mains, ties, cross ties, then the rest.</summary>
public static class ColumnRebarSummary
{
    public static IReadOnlyList<CrBarLine> Bars(IEnumerable<CrPlan> plans)
    {
        // (name, bar diameter, piece count, total length mm)
        var rows = new List<(string Name, double D, int Count, double LengthMm)>();
        foreach (var plan in plans)
        {
            foreach (var m in plan.Mains) rows.Add(("เหล็กยืน", m.D, 1, Length(m.Points, false)));
            foreach (var b in plan.Dowels) rows.Add(("เหล็กเดือย", b.D, 1, Length(CrHooks.WithStart(b), false)));
            foreach (var t in plan.Ties)
            {
                // Closed ties add two hooks of max(6d, 75) mm, e.g. a 10 mm tie gets 2*75 = 150
                // mm, a 16 mm tie 2*96 = 192 mm.
                double part = Length(t.Loop, t.Closed) + (t.Closed ? 2 * Math.Max(6 * t.D, 75) : 0);
                // Ties are split by zone into separate lines unless the zone is "ตลอด", and cross
                // ties are kept apart from ordinary ties.
                rows.Add(((t.Set == CrSet.Cross ? "ปลอกเพชร" : "เหล็กปลอก") + (t.Zone == "ตลอด" ? "" : $" ช่วง{t.Zone}"), t.D, t.Count, part * t.Count));
            }
        }
        return rows.GroupBy(x => (x.Name, x.D)).Select(g =>
        {
            int n = g.Sum(x => x.Count);
            double meters = g.Sum(x => x.LengthMm) / 1000;
            // 0.00617*d² is kg per metre for a bar of d mm, e.g. 0.00617*20*20 = 2.468 kg/m; the n
            // == 0 guard avoids dividing by zero for zero-count ties.
            return new CrBarLine(g.Key.Name, $"Ø{g.Key.D:0}", n, n == 0 ? 0 : meters / n, meters, 0.00617 * g.Key.D * g.Key.D * meters);
        }).OrderBy(l => l.Name.StartsWith("เหล็กยืน") ? 0 : l.Name.StartsWith("เหล็กปลอก") ? 1
                       : l.Name.StartsWith("ปลอกเพชร") ? 2 : 3).ToList();
    }

    private static double Length(IReadOnlyList<CrPt> pts, bool closed)
    {
        double len = 0;
        for (int i = 0; i + 1 < pts.Count; i++) len += Dist(pts[i], pts[i + 1]);
        // Closing segment is skipped for two points or fewer, so a two-point open or closed path
        // measures the same.
        if (closed && pts.Count > 2) len += Dist(pts[^1], pts[0]);
        return len;
    }

    private static double Dist(CrPt a, CrPt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
}
