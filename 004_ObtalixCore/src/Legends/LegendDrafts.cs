using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Obtalix.Core.Families;

namespace Obtalix.Core.Legends;

/// <summary>
/// Legend values typed but not yet written to the model, kept per model file so closing the window
/// loses nothing. One JSON list of edits per file, under the user's local data.
/// </summary>
public static class LegendDrafts
{
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBTALIX", "Revit", "legend-drafts");

    /// <summary>The edits as text; the same edits in the same order give the same text.</summary>
    public static string Serialize(IReadOnlyList<FamilyEdit> edits) => JsonSerializer.Serialize(edits);

    /// <summary>The draft kept for the file; none, or an unreadable one, is empty.</summary>
    public static IReadOnlyList<FamilyEdit> Load(string file)
    {
        try
        {
            var path = PathFor(file);
            return File.Exists(path) ? JsonSerializer.Deserialize<List<FamilyEdit>>(File.ReadAllText(path)) ?? [] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>Keeps the draft for the file; an empty one removes it.</summary>
    public static void Save(string file, IReadOnlyList<FamilyEdit> edits)
    {
        var path = PathFor(file);
        if (edits.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Folder);
        File.WriteAllText(path, Serialize(edits));
    }

    /// <summary>The draft's edits whose type is still among the model's openings.</summary>
    public static IReadOnlyList<FamilyEdit> Restore(IReadOnlyList<OpeningType> openings, IReadOnlyList<FamilyEdit> draft)
    {
        var types = openings.Select(o => o.Row.TypeGlobalId).ToHashSet(StringComparer.Ordinal);
        return draft.Where(e => types.Contains(e.TypeGlobalId)).ToList();
    }

    /// <summary>One file per model path, named by its hash so any path makes a valid name.</summary>
    private static string PathFor(string file) =>
        Path.Combine(Folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.ToUpperInvariant())))[..32] + ".json");
}
