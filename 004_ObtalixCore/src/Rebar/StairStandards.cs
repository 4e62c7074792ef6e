using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Obtalix.Core.Rebar;

/// <summary>
/// The reinforcing standards an engineer keeps per stair type, each saved as its own <c>stair-*.json</c> file in a folder.
/// </summary>
public static class StairStandards
{
    /// <summary>
    /// Positional record, so the JSON carries id, name and type under the camel-case names set
    /// below; an id also names the file it is saved to.
    /// </summary>
    public sealed record Standard(string Id, string Name, StType Type);

    /// <summary>
    /// One shared options instance keeps reads and writes alike. All Unicode ranges stay unescaped
    /// so Thai names are written as readable text, and the enum is written by name rather than
    /// number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Every stair standard kept in the folder; <c>stair-*.json</c> alone, so other files are never read as stairs.</summary>
    public static IReadOnlyList<Standard> Load(string folder)
    {
        // A folder not made yet means no standards, not a failure.
        if (!Directory.Exists(folder)) return [];
        var loaded = new List<Standard>();
        // Ordinal sort keeps the list order the same on every machine and culture, whatever order
        // the file system returns.
        foreach (var file in Directory.GetFiles(folder, "stair-*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                // A file holding JSON null yields null and is passed over.
                var standard = JsonSerializer.Deserialize<Standard>(File.ReadAllText(file), Options);
                if (standard is not null) loaded.Add(standard);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        }
        // Files that could not be read or parsed are left out, so one bad file never hides the
        // rest.
        return loaded;
    }

    public static void Save(string folder, Standard standard)
    {
        // Creates the folder on first save; an existing folder is left as it is.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "stair-" + standard.Id + ".json"), JsonSerializer.Serialize(standard, Options));
    }

    /// <summary>Removes the standard's own file; a missing file is no failure.</summary>
    public static void Delete(string folder, string id)
    {
        var file = Path.Combine(folder, "stair-" + id + ".json");
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>The next id in a stair's <c>STD1…</c> run, taken past every id already kept.</summary>
    public static string NewId(IEnumerable<Standard> taken)
    {
        // Ids not of the form STD followed by an integer count as 0, so they never push the run
        // forward.
        var used = taken.Select(s => s.Id.StartsWith("STD", StringComparison.Ordinal) && int.TryParse(s.Id.AsSpan(3), out var n) ? n : 0);
        // No ids gives 0 and so STD1; taken STD1 and STD4 give STD5. Gaps are never refilled.
        return "STD" + (used.DefaultIfEmpty().Max() + 1);
    }
}
