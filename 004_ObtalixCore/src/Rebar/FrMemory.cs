namespace Obtalix.Core.Rebar;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Remembers the last footing rebar settings, so the Footing Rebar bar and the footing detail sheets
/// open with what was used last time. One file per Windows user, in the form of RsMemory.
/// </summary>
public static class FrMemory
{
    public static string File =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "footing-rebar.json");

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>What is kept: the settings of the last Create.</summary>
    public sealed record Saved(FrSettings Last);

    public static string Serialize(Saved saved) => JsonSerializer.Serialize(saved, Options);

    /// <summary>Null for text that is not a settings document this version can read.</summary>
    public static Saved? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(json, Options);
            return saved is { Last: not null } ? saved : null;
        }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>Null when there is no file or it cannot be read: the caller falls back to FrSettings.Default.</summary>
    public static Saved? Load()
    {
        try { return System.IO.File.Exists(File) ? Parse(System.IO.File.ReadAllText(File)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static void SaveLast(FrSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, Serialize(new Saved(settings)));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
