namespace Obtalix.Core.Colorizer;

/// <summary>What colouring a view changes.</summary>
public static partial class ColorizePlanner
{
    /// <summary>
    /// How many elements the view's record holds as coloured that this run does not colour again;
    /// those go back to how they were.
    /// </summary>
    public static int Leftover(ColorizeRecord record, IEnumerable<string> retained)
    {
        var kept = retained.ToHashSet(StringComparer.Ordinal);
        return record.Entries.Select(e => e.ElementGlobalId).Distinct(StringComparer.Ordinal).Count(id => !kept.Contains(id));
    }
}
