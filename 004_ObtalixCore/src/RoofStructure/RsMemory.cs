namespace Obtalix.Core.RoofStructure;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Remembers the last structure settings so the settings window opens with what was used last time. One file serves every roof: rows
/// address types by family and type name, which lets settings made on one roof load on another.
/// </summary>
public static class RsMemory
{
    /// <summary>
    /// One path per Windows user, resolved on each access rather than cached.
    /// </summary>
    public static string File =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "roof-structure.json");

    // WriteIndented for the person who opens it, the enum names the contract everywhere else in the package.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Which family each row uses, captured from the settings window.</summary>
    public sealed record Row(RsRole Role, bool On, string? Family, string? Type, bool Paired, double Value, bool Flipped);

    /// <summary>The whole settings.</summary>
    public sealed record Saved(
        IReadOnlyList<Row> Rows, bool SteelRing, RsSpacing Spacing, bool Analytical, bool ColorByRole, bool NewTypes);

    /// <summary>
    /// A row whose choice has no type keeps null family and type, which TypeIn then turns back into
    /// no type.
    /// </summary>
    public static Saved From(RsSettings s) => new(
        [.. s.Choices.Select(c => new Row(c.Role, c.On, c.Type?.Family, c.Type?.Name, c.Paired, c.Value, c.Flipped))],
        s.SteelRing, s.Spacing, s.Analytical, s.ColorByRole, s.NewTypes);

    public static string Serialize(Saved saved) => JsonSerializer.Serialize(saved, Options);

    /// <summary>
    /// Null when the text is not a settings document this version can read — not this plugin's, a torn write, or one written when the package was
    /// a different shape — so the settings open on the decisions instead of on a half-read set of them.
    /// </summary>
    public static Saved? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(json, Options);
            // The body can parse yet leave Rows null, when the file is valid JSON of another shape
            // or the literal null; both count as unreadable.
            return saved is { Rows: not null } ? saved : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The type a remembered row names if the roof at hand has it, else null — the row is then left to the catalogue's own choice rather
    /// than to a stand-in.</summary>
    public static RsSection? TypeIn(Row row, IEnumerable<RsSection> types) =>
        row.Family is null || row.Type is null
            ? null
            : types.FirstOrDefault(t => t.Family == row.Family && t.Name == row.Type);

    /// <summary>
    /// Null when there is no file, or one that cannot be read, which both mean the same: the settings open on their own decisions.
    /// </summary>
    public static Saved? Load()
    {
        // A missing file and one that cannot be opened both yield null, so the caller has a single
        // fallback path.
        try { return System.IO.File.Exists(File) ? Parse(System.IO.File.ReadAllText(File)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static void Save(RsSettings settings)
    {
        try
        {
            // The folder may not exist on first save; creating an existing one is harmless, and
            // the path always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            // The whole file is rewritten each time; a write cut short is later read as
            // unparseable and ignored.
            System.IO.File.WriteAllText(File, Serialize(From(settings)));
        }
        // A settings file that cannot be written is the user's permissions, not an error.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
