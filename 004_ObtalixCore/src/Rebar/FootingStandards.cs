using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Obtalix.Core.Rebar;

/// <summary>Footing standards kept as <c>footing-*.json</c> files in one folder.</summary>
public static class FootingStandards {
    /// <summary>
    /// Enum values are written and read by name, so a stored footing type stays readable if the
    /// enum's numeric order changes.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Every <c>footing-*.json</c> under <paramref name="folder"/>, in file order
    /// — undecodable files are skipped, not fatal, so one bad office file cannot blank
    /// the dialog's type toggle.</summary>
    public static IReadOnlyList<Standard> Load(string folder) {
        if (!Directory.Exists(folder)) return [];               // no standards folder
        var list = new List<Standard>();
        // Ordinal sort keeps the list order fixed across machines and cultures; note that
        // footing-F10 sorts before footing-F2.
        foreach (var file in Directory.GetFiles(folder, "footing-*.json")
                                      .OrderBy(f => f, StringComparer.Ordinal)) {
            try {
                var s = JsonSerializer.Deserialize<Standard>(File.ReadAllText(file), Options);
                // A file that decodes to null or has no type is dropped the same way as one that
                // fails to parse.
                if (s?.Type is not null) list.Add(s);
            } catch (Exception ex) when (ex is JsonException or IOException
                                          or UnauthorizedAccessException or NotSupportedException)
            { }                                                 // one bad file cannot blank the toggle
        }
        return list;
    }

    /// <summary>A footing standard: its id, display name and footing type.</summary>
    public sealed record Standard(string Id, string Name, FoType Type);

    /// <summary>Writes the standard under its own id.</summary>
    public static void Save(string folder, Standard standard) {
        Directory.CreateDirectory(folder);
        // The file name comes from the id, so saving a standard under an existing id overwrites
        // that file instead of adding a second one.
        File.WriteAllText(Path.Combine(folder, $"footing-{standard.Id}.json"),
                          JsonSerializer.Serialize(standard, Options));
    }

    /// <summary>Removes the standard's file, if it exists.</summary>
    public static void Delete(string folder, string id) {
        var path = Path.Combine(folder, $"footing-{id}.json");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>The next id above <paramref name="taken"/> — max(numeric part)+1, so with
    /// nothing taken it is <c>F1</c>; ids that are not <c>F</c> plus a number count as 0.</summary>
    public static string NewId(IEnumerable<Standard> taken) {
        // An id like "F7" gives 7, while "X3" or "Fa" give 0, so with ids F1, F3 and X9 the next
        // id is F4.
        int Number(Standard s) =>
            s.Id.StartsWith('F') && int.TryParse(s.Id.AsSpan(1), out int n) ? n : 0;
        // DefaultIfEmpty makes Max safe on an empty list, which is what gives "F1" when nothing is
        // taken.
        return "F" + (taken.Select(Number).DefaultIfEmpty(0).Max() + 1);
    }
}
