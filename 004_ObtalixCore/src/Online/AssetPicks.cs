using System.Text.Json;

namespace Obtalix.Core.Online;

/// <summary>
/// The inner-wheel asset selection, persisted as one JSON blob in
/// <c>settings.assetPicks</c>:
/// <c>{"favourites":[Id,…],"recent":[Id,…],"list":bool}</c>. The web client
/// reads/writes that same blob into its localStorage, so the camelCase keys here
/// and there are the contract that lets one grid's choices carry to the other.
/// </summary>
public sealed record AssetPicks(IReadOnlyList<int> Favourites, IReadOnlyList<int> Recent, bool List = false)
{
    /// <summary>A fresh install: nothing pinned or remembered, browsing the grid.</summary>
    public static AssetPicks None { get; } = new(Array.Empty<int>(), Array.Empty<int>());

    /// <summary>The recent ring keeps this many ids.</summary>
    public const int RecentKept = 30;

    /// <summary>
    /// camelCase maps Favourites/Recent/List to the "favourites"/"recent"/"list" keys the web
    /// client shares, so changing this policy breaks that exchange.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>This pick set as compact JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Parses the blob; anything unreadable (missing, malformed JSON, wrong types) gives
    /// <see cref="None"/>, so a bad setting only resets the picks, never the app.
    /// </summary>
    public static AssetPicks FromJson(string json)
    {
        try
        {
            // Blank input skips the parser, which would throw on an empty string, and goes
            // straight to None.
            var parsed = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<AssetPicks>(json, Options);
            // A blob missing a key deserializes that list as null; rebuilding with empty arrays
            // keeps both lists non-null for callers.
            return parsed is null ? None : new AssetPicks(parsed.Favourites ?? Array.Empty<int>(), parsed.Recent ?? Array.Empty<int>(), parsed.List);
        }
        catch (JsonException)
        {
            // Only JSON errors are caught, so wrong types or bad syntax reset the picks.
            return None;
        }
    }
}
