namespace Obtalix.Core.CadSet;

/// <summary>
/// The main scale of a sheet, from the views placed on it.
/// </summary>
public static class SheetScale
{
    /// <summary>
    /// The scale whose views take the most of the sheet: placements are summed by scale and the
    /// largest total wins; a tie goes to the smaller denominator. Placements without a scale (0)
    /// count for nothing, and a sheet with none scaled gives 0.
    /// </summary>
    public static int Main(IReadOnlyList<(double Area, int Scale)> placements) =>
        placements.Where(p => p.Scale > 0)
            .GroupBy(p => p.Scale)
            .OrderByDescending(g => g.Sum(p => p.Area)).ThenBy(g => g.Key)
            .Select(g => g.Key)
            .FirstOrDefault();
}
