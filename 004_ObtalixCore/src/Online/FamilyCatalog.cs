using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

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

/// <summary>
/// The family library as the site lists it: its categories and its families. Read from
/// GET /api/v2/addin/family-library and kept on this machine for offline use.
/// </summary>
public sealed record FamilyCatalog(
    IReadOnlyList<FamilyCategory> Categories,
    IReadOnlyList<CatalogFamily> Families)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>The site's answer; null when it is not an object with a "families" array. Rows
    /// without an id are skipped.</summary>
    public static FamilyCatalog? Parse(JsonNode? json)
    {
        if (json is not JsonObject o || o["families"] is not JsonArray families) return null;
        var categories = (o["categories"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(c => new FamilyCategory(
                Json.Int(c["id"]),
                Json.Text(c["name"]),
                Json.Int(c["count"]),
                Json.IntOrNull(c["parent_id"]),
                Json.TextOrNull(c["icon"])))
            .Where(c => c.Id > 0)
            .ToList();
        var list = families.OfType<JsonObject>()
            .Select(f => new CatalogFamily(
                Json.Int(f["id"]),
                Json.Text(f["name"]),
                Json.IntOrNull(f["category_id"]) ?? Json.IntOrNull(f["familyCategory"]?["id"]),
                Json.TextOrNull(f["description"]),
                string.Equals(Json.Text(f["tier"]), "premium", StringComparison.OrdinalIgnoreCase) ? FamilyTier.Premium : FamilyTier.Free,
                Json.Int(f["version"]),
                Json.TextOrNull(f["change_note"]),
                Json.TextOrNull(f["revit_version"]),
                Json.SafeFileName(Json.Text(f["file_name"]), $"family-{Json.Int(f["id"])}.rfa"),
                Json.Long(f["file_size"]),
                Json.Text(f["sha256"]),
                Json.TextOrNull(f["image_url"]),
                DateTimeOffset.TryParse(Json.Text(f["updated_at"]), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var at) ? at : null))
            .Where(f => f.Id > 0)
            .ToList();
        return new FamilyCatalog(categories, list);
    }

    /// <summary>The catalog as kept on this machine.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>A kept catalog; null when the text is not one.</summary>
    public static FamilyCatalog? FromJson(string json)
    {
        try { return JsonSerializer.Deserialize<FamilyCatalog>(json, Options); }
        catch (JsonException) { return null; }
    }
}
