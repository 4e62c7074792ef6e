namespace Obtalix.Core.Online;

/// <summary>Whether the family is in the open project and how it compares with the server's.</summary>
public enum FamilyInModel
{
    Absent,    // not loaded in this project
    Current,   // in it, and the same as the one on the server
    Outdated   // in it, but not the newest version
}

/// <summary>Whether the computer has the family's file waiting to be loaded.</summary>
public enum AddinFamilyStatus
{
    Bundled,   // the add-in carries this file inside it
    InMachine, // already on this computer, ready to install
    Update     // the file on the server is newer than the one here
}

public enum FamilyTier
{
    Free,
    Premium
}

public enum CategoryIcon
{
    Generic,
    Door,
    Window,
    Furniture,
    Structure,
    Plumbing,
    Electrical,
    Lighting,
    Mechanical,
    Landscape,
    Stair,
    Annotation
}

/// <summary>
/// The catalog is fetched with the account token and cached through IFamilyFiles.
/// </summary>
public interface IFamilyApi
{
    Task<ApiResult<FamilyCatalog>> FamiliesAsync(string token, CancellationToken cancellationToken);
}

public interface IFamilyFiles
{
    FamilyCatalog ReadCatalog();

    void SaveCatalog(FamilyCatalog catalog);

    /// <summary>
    /// Gives the path of the file kept on this computer for the family.
    /// </summary>
    string CachedRfa(CatalogFamily family);

    Task<string> DownloadRfaAsync(string token, CatalogFamily family, IProgress<double> progress, CancellationToken cancellationToken = default);

    Task<string> ImageAsync(CatalogFamily family);
}

public interface IFamilyModel
{
    /// <summary>
    /// Maps family numbers to the version loaded in the open project, used to tell Current from
    /// Outdated.
    /// </summary>
    Task<IReadOnlyDictionary<int, int>> ReadVersionsAsync();

    /// <summary>
    /// When place is true the families are placed after loading, not only loaded.
    /// </summary>
    Task<FamilyLoadResult> LoadAsync(IReadOnlyList<FamilyLoad> loads, bool place);
}
