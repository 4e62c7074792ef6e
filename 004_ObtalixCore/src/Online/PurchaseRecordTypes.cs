namespace Obtalix.Core.Online;

/// <summary>One stored file inside a purchase as the library needs it.</summary>
public sealed record PurchasedFile(
    int Id, string Title, string FileName, long FileSize,
    string? Version, string? Sha256,
    int? MaxDownloads, int Used, int? Remaining);

/// <summary>One purchased product with the download detail the library needs.</summary>
public sealed record PurchasedProduct(
    int Id, string Title, PurchaseKind Kind, string ThumbnailUrl,
    IReadOnlyList<PurchasedFile> Files);
