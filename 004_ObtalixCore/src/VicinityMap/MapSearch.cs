namespace Obtalix.Core.VicinityMap;

/// <summary>Finding map items by name.</summary>
public static class MapSearch
{
    /// <summary>
    /// The items whose name holds every word of <paramref name="text"/>, any case, in their order;
    /// blank text keeps them all.
    /// </summary>
    public static IReadOnlyList<MapItem> Filter(IReadOnlyList<MapItem> items, string? text)
    {
        var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length == 0
            ? items
            : items.Where(i => words.All(w => i.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase))).ToList();
    }
}
