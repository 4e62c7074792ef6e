using System.Text.Json;

namespace Obtalix.Core.Estimate;

/// <summary>
/// The companies a user keeps for report headers, one JSON file per company in a directory, with
/// each company's logo copied beside it.
/// </summary>
public sealed class FileCompanyLibrary
{
    private readonly string _directory;

    public FileCompanyLibrary(string directory) => _directory = directory;

    /// <summary>Where one user's companies live, created with the first one saved.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "companies");

    /// <summary>Every kept company, by Thai name; a missing directory is empty and an unreadable file drops out.</summary>
    public IReadOnlyList<Company> List() =>
        Directory.Exists(_directory)
            ? Directory.EnumerateFiles(_directory, "*.json").Select(ReadFile).OfType<Company>()
                .OrderBy(company => company.NameTh, StringComparer.CurrentCulture).ToList()
            : [];

    public Company? Find(Guid id) => ReadFile(PathFor(id));

    /// <summary>Overwrites the company with the same id.</summary>
    public void Save(Company company)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathFor(company.Id), JsonSerializer.Serialize(company));
    }

    /// <summary>Forgets the company and its logo.</summary>
    public void Delete(Guid id)
    {
        if (Find(id) is { } company && LogoPath(company) is { } logo) File.Delete(logo);
        if (File.Exists(PathFor(id))) File.Delete(PathFor(id));
    }

    /// <summary>The logo's file in the library, or null when the company has none or it is gone.</summary>
    public string? LogoPath(Company company)
    {
        if (string.IsNullOrEmpty(company.LogoFile)) return null;
        var path = Path.Combine(_directory, company.LogoFile);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Copies <paramref name="image"/> into the library as the company's logo, in place of the one
    /// it had, and returns the company naming it; the caller saves the company.
    /// </summary>
    public Company SetLogo(Company company, string image)
    {
        Directory.CreateDirectory(_directory);
        if (LogoPath(company) is { } old) File.Delete(old);
        var name = company.Id.ToString("N") + Path.GetExtension(image).ToLowerInvariant();
        File.Copy(image, Path.Combine(_directory, name), overwrite: true);
        return company with { LogoFile = name };
    }

    private string PathFor(Guid id) => Path.Combine(_directory, id.ToString("N") + ".json");

    private static Company? ReadFile(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Company>(File.ReadAllText(path)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
