namespace Obtalix.Core.Rebar;

/// One set of bars as a design drew it: its bars as polylines, the hook
/// at each end and whether the bars close on themselves. A role drawn in
/// several passes appears once per pass.
public sealed record FoMade(
    string Role,
    string Bar,
    double DiameterMm,
    IReadOnlyList<IReadOnlyList<FrPt>> Bars,
    int Count,
    double Spacing,
    int HookStart,
    int HookEnd,
    bool Closed);

/// The bar sheet a finished design hands on: one row per set drawn.
public static class FoSheet
{
    /// <summary>
    /// Sheet order by role kind. A kind not listed gets index -1 and so sorts ahead of every listed
    /// one.
    /// </summary>
    static readonly string[] Order =
    [
        "bottom-x", "bottom-y", "band", "fan", "top-x", "top-y",
        "mid-x", "mid-y", "head-x", "head-y",
        "vert-c", "vert-s", "vert-l", "vert", "ring"
    ];

    /// <summary>
    /// A role's kind is its text before the first space. For example, "bottom-x 2" has the kind
    /// "bottom-x".
    /// </summary>
    static string Kind(string role) => role.Split(' ')[0];

    /// The sheet's runs, one per role, in sheet order.
    public static IReadOnlyList<FrRun> Runs(IEnumerable<FoMade> made)
    {
        // Passes of one role merge into one row. Bars are concatenated and counts summed. Spacing,
        // diameter, bar, hooks and Closed come from the first pass only.
        var sets = made
            .GroupBy(m => m.Role)
            .Select(g => g.First() with
            {
                Bars = [.. g.SelectMany(m => m.Bars)],
                Count = g.Sum(m => m.Count),
            })
            .OrderBy(m => Array.IndexOf(Order, Kind(m.Role)))
            .ThenBy(m => m.Role, StringComparer.Ordinal)
            .ToList();

        // When both ways of a layer carry the same bar in the same count,
        // the sheet names the layer rather than each way.
        bool Parallel(string layer)
        {
            var ways = sets.Where(s => Kind(s.Role) is var a && (a == layer + "-x" || a == layer + "-y")).ToList();
            // There must be exactly one row on each way. Three or more rows of one layer, or a
            // missing way, keep the names per way.
            return ways is [var along, var across] && along.Bar == across.Bar && along.Count == across.Count;
        }
        bool bottom = Parallel("bottom");
        bool top = Parallel("top");

        return sets.Select(m =>
        {
            var kind = Kind(m.Role);
            var layer = kind == "ring" ? FrSet.Tie : kind.StartsWith("top") ? FrSet.Top : FrSet.Bottom;
            // The x way maps to Short and y to Long. Kinds with neither suffix have no direction.
            FrDir? dir = kind.EndsWith("-x") ? FrDir.Short : kind.EndsWith("-y") ? FrDir.Long : null;
            var word = (kind, bottom, top) switch
            {
                ("bottom-x" or "bottom-y", true, _) => "เหล็กล่าง",
                ("top-x" or "top-y", _, true) => "เหล็กบน",
                _ => FootingRebarPlanner.RoleName(m.Role),
            };
            return new FrRun(layer, dir, m.Bar, m.DiameterMm, m.Bars, m.Count, m.Spacing, m.Closed)
            {
                HookStart = new FrHook(m.HookStart), HookEnd = new FrHook(m.HookEnd), Role = m.Role, Word = word,
            };
        }).ToList();
    }

    /// The cap's outline as an axis-aligned rectangle.
    public static (double X, double Y, double W, double H) Box(FoCap cap)
    {
        double x0 = cap.Outline.Min(p => p.X), y0 = cap.Outline.Min(p => p.Y);
        return (x0, y0, cap.Outline.Max(p => p.X) - x0, cap.Outline.Max(p => p.Y) - y0);
    }
}
