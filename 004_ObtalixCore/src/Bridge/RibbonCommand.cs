namespace Obtalix.Core.Bridge;

/// <summary>
/// A command on the Obtalix ribbon tab, as the model sees it.
///
/// <see cref="CommandId"/> is the command's path on the ribbon; everything else
/// is for finding it from words.
/// </summary>
public sealed record RibbonCommand(string Panel, string? Menu, string Name, string Text)
{
    public const string Tab = "OBTALIX";

    /// <summary>
    /// A command inside a menu sits one level deeper and gets one more CustomCtrl_% prefix, so both
    /// shapes must stay in step with the ribbon's own ids.
    /// </summary>
    public string CommandId => Menu is null
        ? $"CustomCtrl_%CustomCtrl_%{Tab}%{Panel}%{Name}"
        : $"CustomCtrl_%CustomCtrl_%CustomCtrl_%{Tab}%{Panel}%{Menu}%{Name}";

    /// <summary>A code name first, then exact text, then a substring.</summary>
    public static RibbonCommand? Find(IEnumerable<RibbonCommand> commands, string query, out string? error)
    {
        var all = commands.ToList();
        var q = Flat(query);

        // Name is matched on the trimmed query as written, while the text steps compare
        // whitespace-collapsed forms.
        var exact = all.Where(c => c.Name.Equals(query.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 0)
        {
            exact = all.Where(c => Flat(c.Text).Equals(q, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        if (exact.Count == 0)
        {
            exact = all.Where(c => Flat(c.Text).Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Any count other than one yields no command, with a message that lists every ambiguous
        // match by name.
        error = exact.Count switch
        {
            1 => null,
            0 => "ไม่พบคำสั่ง \"" + query + "\"",
            _ => $"\"{query}\" ตรงกับ {exact.Count} คำสั่ง: "
                  + string.Join(" · ", exact.Select(c => c.Name + " \"" + Flat(c.Text) + "\"")),
        };

        return exact.Count == 1 ? exact[0] : null;
    }

    /// <summary>
    /// Splitting on null separators splits on any whitespace, so runs of spaces, tabs and newlines
    /// become single spaces.
    /// </summary>
    private static string Flat(string text)
        => string.Join(' ', text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
}
