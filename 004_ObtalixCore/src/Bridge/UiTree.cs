namespace Obtalix.Core.Bridge;

/// <summary>
/// One control of the running application's user interface, as the model
/// reads it.
/// </summary>
public sealed record UiNode(
    string Id,
    string Window,
    string Kind,
    string Text,
    bool Enabled,
    string? Value = null);

public static class UiFind
{
    public sealed record Result(UiNode? Node, string? Error);

    /// <summary>
    /// Resolve what the model named — an id it just read, or the words it
    /// believes are on a control. A wrong guess comes back as an answer rather
    /// than as control being taken.
    /// </summary>
    public static Result Find(IReadOnlyList<UiNode> nodes, string query,
                              string? window = null, string? kind = null, bool controlsOnly = false)
    {
        query = query.Trim();
        if (query.Length == 0)
        {
            return new Result(null, "ไม่ได้บอกว่าจะหาอะไร");
        }

        // Filters narrow the pool before any matching, so a match outside the window or kind is
        // never seen.
        var pool = nodes
            .Where(n => window is null || n.Window.Contains(window, StringComparison.OrdinalIgnoreCase))
            .Where(n => kind is null || n.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))
            .Where(n => !controlsOnly || n.Kind != "Text")
            .ToList();

        // Only a unique id wins outright; duplicated ids fall through to text matching.
        var byId = pool.Where(n => n.Id.Equals(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byId.Count == 1)
        {
            return new Result(byId[0], null);
        }

        // Exact text takes precedence, so a control whose whole text matches is not made ambiguous
        // by longer texts that merely contain the query.
        var exact = pool.Where(n => Clean(n.Text).Equals(Clean(query), StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1)
        {
            return new Result(exact[0], null);
        }
        if (exact.Count > 1)
        {
            return Many(exact, query);
        }

        var contains = pool.Where(n => Clean(n.Text).Contains(Clean(query), StringComparison.OrdinalIgnoreCase)).ToList();
        if (contains.Count == 1)
        {
            return new Result(contains[0], null);
        }
        if (contains.Count > 1)
        {
            return Many(contains, query);
        }

        return new Result(null, "ไม่พบ \"" + query + "\"" + (window is null ? "" : " ในหน้าต่าง \"" + window + "\""));
    }

    private static string Clean(string text)
        => string.Join(' ', text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The message lists at most ten candidates but reports the full count.
    /// </summary>
    private static Result Many(IReadOnlyList<UiNode> found, string query)
        => new(null,
            $"\"{query}\" ตรงกับ {found.Count} ตัว — ระบุด้วย id: "
            + string.Join(" · ", found.Take(10).Select(n => $"{n.Id} {n.Kind} \"{Clean(n.Text)}\" ({n.Window})")));
}
