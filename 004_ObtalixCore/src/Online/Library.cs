/*
 * Declares the card kinds, library states, purchase kinds and shelves used by the purchase
 * library. It also declares three interfaces the library works through: stored asset picks, local
 * purchase files and the open model. IPurchaseFiles keeps a product list and a per-product index
 * under a library root that SetLibraryRoot can change. IPurchaseModel takes LibraryItem values to
 * load families, with or without placing them, or to open a file.
 */
namespace Obtalix.Core.Online;

/// <summary>What a library card is for, so it can be greyed out or left out.</summary>
public enum LibraryItemKind
{
    Family,
    Template,
    Model,
    Backup,
    Other,
    SketchupModel,
    PdfFile
}

public enum LibraryState
{
    SignedOut,
    Loading,
    Ready,
    Offline
}

public enum PurchaseKind
{
    Template,
    Family,
    Model
}

public enum AssetCardKind
{
    Ready,
    NotDownloaded,
    Downloading,
    Locked
}

public enum AssetShelf
{
    Search,
    Recent,
    Favourites,
    Category
}

public enum SystemTypeKind
{
    Wall,
    Floor,
    Ceiling,
    Roof,
    Railing
}

public interface IAssetPicksStore
{
    AssetPicks Read();

    void Save(AssetPicks picks);
}

public interface IPurchaseFiles
{
    string LibraryRoot { get; }

    void SetLibraryRoot(string path);

    IReadOnlyList<PurchasedProduct> ReadList();

    void SaveList(IReadOnlyList<PurchasedProduct> products);

    ProductIndex ReadIndex(int productId);

    /// <summary>
    /// Progress comes as text rather than a number, and the result is the product's index after the
    /// download.
    /// </summary>
    Task<ProductIndex> DownloadAsync(string token, PurchasedProduct product, PurchasedFile file, IProgress<string> progress, CancellationToken cancellationToken = default);

    Task<string> PreviewAsync(LibraryItem item);

    void OpenFolder(int productId);
}

public interface IPurchaseModel
{
    Task<IReadOnlySet<string>> FamilyNamesAsync();

    Task<FamilyLoadResult> LoadFilesAsync(IReadOnlyList<LibraryItem> families, bool place);

    Task OpenAsync(LibraryItem item);
}
