namespace Obtalix.Core.ProjectInfo;

/// <summary>
/// Ten free-text strings a project holds. Every field starts as the empty
/// string.
/// </summary>
public sealed record ProjectInfoValues(
    string ProjectCode = "",
    string ProjectName = "",
    string ProjectStatus = "",
    string ProjectIssueDate = "",
    string ClientName = "",
    string SiteAddress = "",
    string BuildingName = "",
    string OrganizationName = "",
    string OrganizationDescription = "",
    string Author = "")
{
    /// <summary>Every field blank.</summary>
    public static ProjectInfoValues Empty { get; } = new();

    /// <summary>The value of one field.</summary>
    public string Get(ProjectInfoField field) => field switch
    {
        ProjectInfoField.ProjectCode => ProjectCode,
        ProjectInfoField.ProjectName => ProjectName,
        ProjectInfoField.ProjectStatus => ProjectStatus,
        ProjectInfoField.ProjectIssueDate => ProjectIssueDate,
        ProjectInfoField.ClientName => ClientName,
        ProjectInfoField.SiteAddress => SiteAddress,
        ProjectInfoField.BuildingName => BuildingName,
        ProjectInfoField.OrganizationName => OrganizationName,
        ProjectInfoField.OrganizationDescription => OrganizationDescription,
        ProjectInfoField.Author => Author,
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    /// <summary>A copy with one field replaced.</summary>
    public ProjectInfoValues With(ProjectInfoField field, string value) => field switch
    {
        ProjectInfoField.ProjectCode => this with { ProjectCode = value },
        ProjectInfoField.ProjectName => this with { ProjectName = value },
        ProjectInfoField.ProjectStatus => this with { ProjectStatus = value },
        ProjectInfoField.ProjectIssueDate => this with { ProjectIssueDate = value },
        ProjectInfoField.ClientName => this with { ClientName = value },
        ProjectInfoField.SiteAddress => this with { SiteAddress = value },
        ProjectInfoField.BuildingName => this with { BuildingName = value },
        ProjectInfoField.OrganizationName => this with { OrganizationName = value },
        ProjectInfoField.OrganizationDescription => this with { OrganizationDescription = value },
        ProjectInfoField.Author => this with { Author = value },
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };
}

/// <summary>A project library held as one small file per project.</summary>
public sealed class FileProjectLibrary : IProjectLibrary
{
    private readonly string _directory;

    /// <summary>Open the library over a directory.</summary>
    public FileProjectLibrary(string directory)
    {
        // A blank or whitespace path is refused here, so every path the library builds has a
        // directory part.
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("ต้องระบุโฟลเดอร์ของคลังโครงการ", nameof(directory));
        _directory = directory;
    }

    /// <summary>Where the library lives for one user, created with the first project.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "projects");

    /// <summary>The directory this library reads and writes.</summary>
    public string Directory => _directory;

    /// <summary>Every project. A missing directory is empty, not an error.</summary>
    public IReadOnlyList<ProjectInfoRecord> List()
    {
        if (!System.IO.Directory.Exists(_directory)) return [];
        // Only files ending in .json count, and one that cannot be read or parsed drops out
        // through the null from ReadFile. A record with no UpdatedAt sorts as the oldest, so it
        // lands at the end of the list.
        return System.IO.Directory.EnumerateFiles(_directory, "*.json")
            .Select(ReadFile)
            .OfType<ProjectInfoRecord>()
            .OrderByDescending(record => record.UpdatedAt ?? DateTimeOffset.MinValue)
            .ToList();
    }

    /// <summary>One project, or null.</summary>
    public ProjectInfoRecord? Find(Guid identity) => ReadFile(PathFor(identity));

    /// <summary>Overwrite a project.</summary>
    public void Save(ProjectInfoRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        System.IO.Directory.CreateDirectory(_directory);
        // The directory is created on the first save, which is why listing a library that has
        // never been saved returns empty rather than failing.
        File.WriteAllText(PathFor(record.ProjectIdentity), ProjectInfoJson.Write(record));
    }

    /// <summary>Remove a project; deleting one that is not there is not a failure.</summary>
    public void Delete(Guid identity)
    {
        string path = PathFor(identity);
        // The existence check keeps deleting an absent project quiet.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// The file name is the identity in its hyphenated "D" form, so saving the same identity twice
    /// writes over the one file instead of adding a second.
    /// </summary>
    private string PathFor(Guid identity) => Path.Combine(_directory, identity.ToString("D") + ".json");

    /// <summary>
    /// A missing file and text that TryRead rejects both come back as null, the same as an IO or
    /// access failure, so Find cannot tell them apart.
    /// </summary>
    private static ProjectInfoRecord? ReadFile(string path)
    {
        // A single unreadable or hand-mangled record is skipped — it must not
        // take the rest of the library down with it.
        try { return File.Exists(path) ? ProjectInfoJson.TryRead(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
