using System.Globalization;

namespace Obtalix.Core.Online;

/// <summary>
/// How a family loaded from the online library is marked in the model: its catalog id and version,
/// kept as "id:version" in the source of the family's managed-element record.
/// </summary>
public static class OnlineFamilyMark
{
    public static string Format(int catalogId, int version) =>
        string.Create(CultureInfo.InvariantCulture, $"{catalogId}:{version}");

    /// <summary>The catalog id and version, or null for a source that is not such a mark.</summary>
    public static (int catalogId, int version)? Parse(string? source)
    {
        var parts = source?.Split(':');
        return parts is { Length: 2 }
               && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var catalogId)
               && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var version)
            ? (catalogId, version)
            : null;
    }
}
