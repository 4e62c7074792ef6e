using System.Text.Json;
using Obtalix.Core.Online;
using Serilog;

namespace Obtalix.Revit.App.Online;

/// <summary>
/// What the last release check found, kept under the user's roaming profile so the check runs
/// once a day and a dismissed notice stays dismissed.
/// </summary>
public sealed class ReleaseFileStore : IReleaseStore
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "releases.json");

    public ReleaseState Read()
    {
        try
        {
            // A missing or unreadable file means nothing was checked yet.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ReleaseState>(File.ReadAllText(FilePath)) ?? Empty
                : Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Empty;
        }
    }

    public void Save(ReleaseState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The next start checks again; nothing else is lost.
            Log.Warning(ex, "Releases: could not keep {Path}", FilePath);
        }
    }

    private static ReleaseState Empty => new(null, null, null);
}
