namespace Obtalix.Core.Online;

/// <summary>
/// One category of families, optionally nested under a parent category.
/// </summary>
public sealed record FamilyCategory(
    int Id,
    string Name,
    int Count,
    int? ParentId = null,
    string? Icon = null);

/// <summary>
/// A family as this add-in needs it: grouped (CategoryId), gated (Tier), versioned, and
/// self-describing for the cache (FileName, FileSize, Sha256).
/// </summary>
public sealed record CatalogFamily(
    int Id,
    string Name,
    int? CategoryId,
    string? Description,
    FamilyTier Tier,
    int Version,
    string? ChangeNote,
    string? RevitVersion,
    string FileName,
    long FileSize,
    string Sha256,
    string? ImageUrl,
    DateTimeOffset? UpdatedAt);
