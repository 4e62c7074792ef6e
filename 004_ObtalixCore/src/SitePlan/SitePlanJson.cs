using System.Text.Json;
using System.Text.Json.Serialization;
using Obtalix.Core.VicinityMap;

namespace Obtalix.Core.SitePlan;

/// <summary>
/// The site plan as it is kept on its view: JSON with a version, in the form of MapJson, so a
/// plan written by a newer version is read as such (<see cref="SitePlanData.FromNewerVersion"/>)
/// and never saved over.
/// </summary>
public static class SitePlanJson
{
    public const int Version = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed record SiteFile(
        int Version,
        IReadOnlyList<SitePin>? Pins,
        bool Closed,
        double? DeedAreaM2,
        MapFrame? Frame,
        SiteLabels? Labels,
        SiteSource? Source);

    public static string Write(SitePlanData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return JsonSerializer.Serialize(
            new SiteFile(Version, data.Pins, data.Closed, data.DeedAreaM2, data.Frame, data.Labels, data.Source), Options);
    }

    /// <summary>The plan in <paramref name="json"/>; null when there is none or it cannot be read.</summary>
    public static SitePlanData? TryRead(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonSerializer.Deserialize<SiteFile>(json, Options) is not { } file) return null;
            return new SitePlanData(file.Pins ?? [], file.Closed, file.DeedAreaM2, file.Frame, file.Labels,
                file.Version > Version, file.Source);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}
