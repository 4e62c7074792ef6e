using System.Text.Json;

namespace Obtalix.Core.Sheets;

/// <summary>
/// The sheet layouts a user saved, one JSON file per layout in a directory, found by name.
/// </summary>
public sealed class FileLayoutLibrary : ILayoutLibrary
{
    private readonly string _directory;

    public FileLayoutLibrary(string directory) => _directory = directory;

    /// <summary>Where one user's layouts live, created with the first one saved.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "sheet-layouts");

    /// <summary>Every saved layout, by name; a missing directory is empty and an unreadable file drops out.</summary>
    public IReadOnlyList<SheetLayoutTemplate> List() =>
        Directory.Exists(_directory)
            ? Directory.EnumerateFiles(_directory, "*.json").Select(ReadFile).OfType<SheetLayoutTemplate>()
                .OrderBy(template => template.Name, StringComparer.CurrentCulture).ToList()
            : [];

    public SheetLayoutTemplate Find(string name) => ReadFile(PathFor(name))!;

    /// <summary>Overwrites a layout of the same name.</summary>
    public void Save(SheetLayoutTemplate template)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathFor(template.Name), JsonSerializer.Serialize(template));
    }

    public void Delete(string name)
    {
        if (File.Exists(PathFor(name))) File.Delete(PathFor(name));
    }

    /// <summary>The file name is the layout's name with the characters no file name may hold taken out.</summary>
    private string PathFor(string name) =>
        Path.Combine(_directory, string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c))) + ".json");

    private static SheetLayoutTemplate? ReadFile(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<SheetLayoutTemplate>(File.ReadAllText(path)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
