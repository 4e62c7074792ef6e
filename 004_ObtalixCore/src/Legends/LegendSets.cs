using System.Globalization;

namespace Obtalix.Core.Legends;

/// <summary>
/// The legend sets a file already holds, read back from their pages' keys: a separate page is keyed
/// <c>set:sheet</c> (<see cref="LegendLayout.SheetKey"/>), a single legend by its set key alone.
/// </summary>
public static class LegendSets
{
    /// <summary>The sheet a page key names ("D-03" of "set-20240101120000:D-03"); a key without a sheet is returned whole.</summary>
    public static string SheetOf(string pageKey) => pageKey[(pageKey.LastIndexOf(':') + 1)..];

    /// <summary>The set a page key belongs to: the part before its sheet.</summary>
    private static string SetOf(string pageKey) =>
        pageKey.LastIndexOf(':') is var at && at >= 0 ? pageKey[..at] : pageKey;

    /// <summary>A new set's key, from the time it is made, so a later set's key sorts after an earlier one's.</summary>
    public static string NewKey(DateTime at) =>
        LegendLayout.DefaultSetKey + "-" + at.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    /// <summary>The set made last, with its pages in sheet order; null when the file holds none.</summary>
    public static LegendSetInFile? Last(IEnumerable<LegendPageInFile> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        return pages
            .GroupBy(page => SetOf(page.Key))
            .OrderBy(set => set.Key, StringComparer.Ordinal)
            .Select(set => new LegendSetInFile(
                set.Key,
                set.Any(page => page.Key.Contains(':')),
                set.OrderBy(page => SheetOf(page.Key), StringComparer.Ordinal).ToList()))
            .LastOrDefault();
    }

    /// <summary>How many door (D-) and window (W-) sheets a separate set already has.</summary>
    public static (int Doors, int Windows) SheetsIn(LegendSetInFile set)
    {
        ArgumentNullException.ThrowIfNull(set);
        return (set.Pages.Count(page => SheetOf(page.Key).StartsWith("D-", StringComparison.Ordinal)),
                set.Pages.Count(page => SheetOf(page.Key).StartsWith("W-", StringComparison.Ordinal)));
    }

    /// <summary>The set's pages the new plan no longer draws, to be cleared.</summary>
    public static IReadOnlyList<LegendPageInFile> Stale(LegendSetInFile set, LegendPlan plan)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(plan);
        var drawn = plan.Pages.Select(page => page.Key).ToHashSet(StringComparer.Ordinal);
        return set.Pages.Where(page => !drawn.Contains(page.Key)).ToList();
    }
}
