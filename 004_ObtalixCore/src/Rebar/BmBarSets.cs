namespace Obtalix.Core.Rebar;

/// <summary>
/// One drawn bar, or one row of a repeated set — the beam's "2 bars
/// F10@150" of the construction sheet.
/// </summary>
public sealed record BmBarSet(BmBar First, int Count, double Spacing);

/// <summary>Merges a plan's loose bars back into sets.</summary>
public static class BmBarSets
{
    /// <summary>
    /// Bars sharing a key and lying at one Y each are sorted by Y and split into runs of equal
    /// spacing; any other bar stays its own set.
    /// </summary>
    public static IReadOnlyList<BmBarSet> Of(IReadOnlyList<BmBar> bars)
    {
        var sets = new List<BmBarSet>();
        foreach (var grp in bars.GroupBy(b => Key(b)))
        {
            var flat = grp.Where(b => b.Points.All(p => Math.Abs(p.Y - b.Points[0].Y) < 0.5))
                .OrderBy(b => b.Points[0].Y).ToList();
            foreach (var b in grp.Except(flat)) sets.Add(new(b, 1, 0));
            for (var i = 0; i < flat.Count;)
            {
                var run = 1;
                // Each run takes its spacing from its first two bars; bars at the same Y never
                // merge, since the gap must exceed 0.5.
                var gap = i + 1 < flat.Count ? flat[i + 1].Points[0].Y - flat[i].Points[0].Y : 0;
                while (i + run < flat.Count && gap > 0.5
                       && Math.Abs(flat[i + run].Points[0].Y - flat[i + run - 1].Points[0].Y - gap) < 0.5) run++;
                sets.Add(new(flat[i], run, run > 1 ? gap : 0));
                i += run;
            }
        }
        return sets;
    }

    /// <summary>
    /// The key leaves out Y so bars differing only in Y fall into one group; X and Z are rounded to
    /// 0.1 mm.
    /// </summary>
    internal static string Key(BmBar b) => string.Join(";", new object[]
        { b.Set, b.Span, b.D, b.StartHook, b.EndHook, b.Points.Count }
        .Concat(b.Points.Select(p => $"{Math.Round(p.X, 1)},{Math.Round(p.Z, 1)}")));
}
