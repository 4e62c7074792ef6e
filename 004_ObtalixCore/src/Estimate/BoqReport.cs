using Obtalix.Core.Estimate.Library;

namespace Obtalix.Core.Estimate;

/// <summary>
/// The report's view of a BOQ: WBS divisions (level 1) with their headings, money rolled up the WBS
/// tree, and the products totalled over the whole schedule.
/// </summary>
public static class BoqReport
{
    /// <summary>
    /// Headings grouped under their level-1 WBS code, in the schedule's order. Headings not bound
    /// to WBS form one division with an empty code.
    /// </summary>
    public static IReadOnlyList<BoqDivision> Divisions(ModelBoq boq, IReadOnlyList<WbsCode> wbs)
    {
        var names = Names(wbs);
        return boq.Headings
            .GroupBy(h => h.Wbs.Length == 0 ? string.Empty : AncestorAt(h.Wbs, 1))
            .Select(g => new BoqDivision(g.Key,
                g.Key.Length == 0 ? g.First().Name : names.GetValueOrDefault(g.Key) ?? g.Key, g.ToList()))
            .ToList();
    }

    /// <summary>
    /// One row per WBS code from level 1 down to <paramref name="maxLevel"/> that holds headings,
    /// itself or below, in code order; its money is the sum of those headings.
    /// </summary>
    public static IReadOnlyList<BoqReportRow> Rollup(ModelBoq boq, IReadOnlyList<WbsCode> wbs, int maxLevel)
    {
        var names = Names(wbs);
        var bound = boq.Headings.Where(h => h.Wbs.Length > 0).ToList();
        return bound
            .SelectMany(h => Chain(h.Wbs))
            .Where(c => Wbs.Level(c) is var l && l >= 1 && l <= maxLevel)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.Ordinal)
            .Select(c =>
            {
                var under = bound.Where(h => Wbs.IsUnder(h.Wbs, c)).ToList();
                return new BoqReportRow(c, names.GetValueOrDefault(c) ?? c, Wbs.Level(c),
                    new LineMoney(under.Sum(h => h.Money.Mat), under.Sum(h => h.Money.Lab)));
            })
            .ToList();
    }

    /// <summary>
    /// Every product line of the schedule, assemblies' and manual ones, totalled per product (cost
    /// code, name and unit) with the quantity as shown, waste included. Percent lines are money,
    /// not products, and are left out.
    /// </summary>
    public static IReadOnlyList<BoqProductTotal> Products(ModelBoq boq) =>
        boq.Headings
            .SelectMany(h => h.Assemblies.SelectMany(a => a.Lines).Concat(h.Manual))
            .Where(l => !l.Percent)
            .GroupBy(l => (l.CostCode, l.Name, l.Unit))
            .Select(g => new BoqProductTotal(g.Key.CostCode, g.Key.Name, g.Key.Unit,
                g.Sum(l => l.ShownQty), g.First().MatRate, g.First().LabRate))
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .ThenBy(p => p.Name, StringComparer.Ordinal)
            .ToList();

    static Dictionary<string, string> Names(IReadOnlyList<WbsCode> wbs) =>
        wbs.GroupBy(w => w.Code, StringComparer.Ordinal)
           .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);

    /// <summary>The code and its parents up to level 1.</summary>
    static IEnumerable<string> Chain(string code)
    {
        for (string? c = code; c is not null; c = Wbs.Parent(c)) yield return c;
    }

    /// <summary>The code's parent at <paramref name="level"/>; a code not below that level stays itself.</summary>
    static string AncestorAt(string code, int level) =>
        Chain(code).FirstOrDefault(c => Wbs.Level(c) == level) ?? code;
}
