using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.VicinityMap;

/// <summary>
/// The map as it is kept on its view: JSON with a version, so a map written by a newer version is
/// read as such and never saved over.
/// </summary>
public static class MapJson
{
    public const int Version = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed record MapFile(
        int Version,
        IReadOnlyList<MapItem> Items,
        MapFrame? Frame,
        bool FromOsm,
        LatLon? GeoOrigin);

    public static string Write(MapData map)
    {
        ArgumentNullException.ThrowIfNull(map);
        return JsonSerializer.Serialize(new MapFile(Version, map.Items, map.Frame, map.FromOsm, map.GeoOrigin), Options);
    }

    /// <summary>The map in <paramref name="json"/>; null when there is none or it cannot be read.</summary>
    public static MapData? TryRead(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonSerializer.Deserialize<MapFile>(json, Options) is not { } file) return null;
            return new MapData(file.Items ?? [], file.Version > Version, file.Frame, file.FromOsm, file.GeoOrigin);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
