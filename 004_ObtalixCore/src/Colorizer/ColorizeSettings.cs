using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Colorizer;

/// <summary>
/// The colouring window's last palette and field, kept under APPDATA so the next session opens on
/// them; a missing or unreadable file opens on the first palette, grouped by Type Mark.
/// </summary>
public static class ColorizeSettings
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "colorize.json");

    public static ColorizeChoice Default { get; } = new(ColorPalettes.Names[0].Id, "TypeMark");

    public static ColorizeChoice Load()
    {
        try
        {
            return System.IO.File.Exists(File)
                ? JsonSerializer.Deserialize<ColorizeChoice>(System.IO.File.ReadAllText(File), Options) ?? Default
                : Default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return Default;
        }
    }

    /// <summary>A failed write loses only the choice, never the colouring.</summary>
    public static void Save(ColorizeChoice choice)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(choice, Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
