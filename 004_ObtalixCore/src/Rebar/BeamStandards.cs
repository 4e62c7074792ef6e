using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Obtalix.Core.Rebar;

/// <summary>
/// The beam "utility library" — named, reusable rebar standards, one JSON file each.
/// </summary>
public static class BeamStandards
{
    /// <summary>A standard: a name, the full settings, and the type it designs.</summary>
    public sealed record Standard(string Id, string Name, BeamRebarSettings Settings,
        BmKind Kind = BmKind.Continuous);

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>All standards in a folder, sorted by file name.</summary>
    public static IReadOnlyList<Standard> Load(string folder)
    {
        // A missing folder yields an empty list, not an error.
        if (!Directory.Exists(folder)) return [];
        var list = new List<Standard>();
        // Ordinal sort keeps the load order the same on every machine and culture.
        foreach (var file in Directory.GetFiles(folder, "beam-*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                // A file that is unreadable or not valid JSON is skipped so one bad standard
                // cannot block the rest; a literal null is dropped too.
                var s = JsonSerializer.Deserialize<Standard>(File.ReadAllText(file), Options);
                if (s is not null) list.Add(s);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            { /* skip a bad file */ }
        }
        return list;
    }

    /// <summary>
    /// The id goes into the file name, so saving an existing id overwrites that standard.
    /// </summary>
    public static void Save(string folder, Standard standard)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "beam-" + standard.Id + ".json"),
            JsonSerializer.Serialize(standard, Options));
    }

    public static void Delete(string folder, string id)
    {
        var file = Path.Combine(folder, "beam-" + id + ".json");
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>Next free numeric id (B1, B2, …) against the ones already taken.</summary>
    public static string NewId(IEnumerable<Standard> taken)
    {
        // Ids not of the form B plus a number count as 0; with none taken the result is B1.
        var n = taken.Select(s => s.Id.StartsWith('B') && int.TryParse(s.Id[1..], out var x) ? x : 0)
                     .DefaultIfEmpty(0).Max();
        return "B" + (n + 1);
    }
}
