using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Obtalix.Core.Rebar;

/// <summary>Storage for wall rebar standards: one JSON file per set, "wall-&lt;id&gt;.json", in a folder.</summary>
public static class WallStandards
{
    /// <summary>
    /// Enum values are written as names and non-ASCII text is kept as written, so the files stay
    /// readable and survive enum reordering.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Loads every wall standard set found in a folder ("wall-*.json", by name). An unreadable file is skipped.</summary>
    public static IReadOnlyList<Standard> Load(string folder)
    {
        // A missing folder means no sets, not an error.
        if (!Directory.Exists(folder)) return Array.Empty<Standard>();
        var result = new List<Standard>();
        // Ordinal sort keeps the load order the same on every machine and culture.
        foreach (var file in Directory.GetFiles(folder, "wall-*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                // A file holding JSON null gives null here and is left out, like an unreadable
                // one.
                var standard = JsonSerializer.Deserialize<Standard>(File.ReadAllText(file), Options);
                if (standard is not null) result.Add(standard);
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
        }
        // The result follows file name order, so "wall-WL10" comes before "wall-WL2".
        return result;
    }

    /// <summary>
    /// Saving a set whose id is already on disk overwrites that file; the folder is created if
    /// needed.
    /// </summary>
    public static void Save(string folder, Standard standard)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "wall-" + standard.Id + ".json"),
            JsonSerializer.Serialize(standard, Options));
    }

    /// <summary>
    /// Deleting an id with no file does nothing.
    /// </summary>
    public static void Delete(string folder, string id)
    {
        string file = Path.Combine(folder, "wall-" + id + ".json");
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>The next free id for "WL…" standards, counting up from the highest taken.</summary>
    public static string NewId(IEnumerable<Standard> taken) =>
        "WL" + (taken.Select(s => s.Id.StartsWith("WL", StringComparison.Ordinal) &&
            int.TryParse(s.Id[2..], out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1);

    /// <summary>One wall standard set: its id, display name and the kind of wall it is meant for.</summary>
    public sealed record Standard(string Id, string Name, WlType Type);
}
