/*
 * Stores column rebar presets as indented camel-case JSON, one file per preset named "column-"
 * plus its id, with enums written as strings and non-ASCII text left unescaped. Save and Delete
 * build the same file name, so each id maps to one file, which Load later reads back.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Obtalix.Core.Rebar;

/// <summary>Named column rebar presets (shape and settings), stored as one JSON file each.</summary>
public static class ColumnStandards
{
    public sealed record Standard(string Id, string Name, CrShape Shape, ColumnRebarSettings Settings);

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public static IReadOnlyList<Standard> Load(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        var list = new List<Standard>();
        // Ordinal name order keeps the result stable, though "column-C10" sorts before
        // "column-C2".
        foreach (var file in Directory.GetFiles(folder, "column-*.json").OrderBy(f => f, StringComparer.Ordinal))
            try
            {
                // A file that fails JSON parsing, reading or access is skipped silently, while
                // other exceptions propagate.
                var standard = JsonSerializer.Deserialize<Standard>(File.ReadAllText(file), Options);
                if (standard is not null) list.Add(standard);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        return list;
    }

    public static void Save(string folder, Standard standard)
    {
        Directory.CreateDirectory(folder);
        // An existing preset with the same id is overwritten.
        File.WriteAllText(Path.Combine(folder, "column-" + standard.Id + ".json"),
            JsonSerializer.Serialize(standard, Options));
    }

    public static void Delete(string folder, string id)
    {
        string path = Path.Combine(folder, "column-" + id + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>"C"-prefixed id one above the highest numeric "C" id among the given standards.</summary>
    public static string NewId(IEnumerable<Standard> taken)
    {
        // Ids not starting with C or not numeric after it count as 0, and an empty list gives 0,
        // so the first id is "C1"; C3, C7 and X9 give "C8".
        int n = taken.Select(s => s.Id.StartsWith('C') && int.TryParse(s.Id[1..], out int x) ? x : 0).DefaultIfEmpty().Max();
        return "C" + (n + 1);
    }
}
