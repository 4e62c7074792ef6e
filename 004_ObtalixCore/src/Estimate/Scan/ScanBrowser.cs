namespace Obtalix.Core.Estimate.Scan;

/// <summary>Summed quantities for a set of scan elements.</summary>
public sealed record ScanTotals(int Count, double LengthM, double AreaM2, double VolumeM3)
{
    /// <summary>Totals over the given elements. Pure.</summary>
    public static ScanTotals Of(IEnumerable<ScanElement> elements)
    {
        // Materialise once so the count and the three sums enumerate the same elements; a lazy or
        // single-pass sequence would otherwise be re-run four times. Empty input yields all zeros.
        var es = elements as IReadOnlyCollection<ScanElement> ?? elements.ToList();
        return new ScanTotals(es.Count, es.Sum(e => e.LengthM), es.Sum(e => e.AreaM2), es.Sum(e => e.VolumeM3));
    }
}

/// <summary>The extra lifecycle counts of a scan (demolished elements and links).</summary>
public sealed record ScanCounts(int Demolished, int Linked);

/// <summary>The read-only browser's filter.</summary>
public sealed record ScanFilter(
    IReadOnlySet<ScanCategory>? Categories,
    string? Level,
    string? Phase,
    string Search,
    bool ShowDemolished,
    bool ShowLinks,
    bool OnlyChanged)
{
    /// <summary>
    /// Null sets, level and phase mean no restriction, and empty search matches everything;
    /// demolished and links are shown and unchanged elements kept.
    /// </summary>
    public static ScanFilter All { get; } = new(null, null, null, "", true, true, false);
}

/// <summary>One type in the browser list with its totals and lifecycle counts.</summary>
public sealed record ScanTypeNode(
    string TypeKey, string FamilyName, string TypeName, string AssemblyCode,
    IReadOnlyList<string> Levels, ScanTotals Totals, IReadOnlyList<ScanElement> Elements,
    int Added, int Changed, int Demolished, int Linked,
    string TypeMark = "", string Description = "",
    int Nested = 0);
