namespace Obtalix.Core.Ui;

/// <summary>
/// The search line of a dropdown: when a list is long enough to show it, and which entries a
/// query keeps.
/// </summary>
public static class DropdownSearch
{
    /// <summary>Lists shorter than this show no search line.</summary>
    public const int LeastItems = 10;

    public static bool ShowsSearch(int count) => count >= LeastItems;

    /// <summary>
    /// A blank query keeps every entry; otherwise every word of the query must appear in the text,
    /// ignoring case.
    /// </summary>
    public static bool Matches(string? text, string? query) =>
        string.IsNullOrWhiteSpace(query)
        || query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .All(word => (text ?? "").Contains(word, StringComparison.OrdinalIgnoreCase));
}
