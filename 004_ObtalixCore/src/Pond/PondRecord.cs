using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Pond;

/// <summary>A pond exactly as drawn.
///
/// This is what gets saved; two records are equal when they save the same.</summary>
public sealed record PondRecord(
    string Name,
    PondEdge Edge,
    bool Shared,
    IReadOnlyList<PondPoint> Drawn,
    IReadOnlyList<PondTier> Tiers)
{
    /// <summary>
    /// Points go out as two-number arrays and the edge as its name, so the saved text stays
    /// readable when the enum's numbering changes.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new Wire(
        Name,
        Edge.ToString(),
        Shared,
        Drawn.Select(p => new[] { p.X, p.Y }).ToArray(),
        Tiers.ToArray()));

    /// <summary>The saved shape, or <c>null</c> when there is none or it is not
    /// one. An edge that cannot be read comes back as the default edge.</summary>
    public static PondRecord? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            var w = JsonSerializer.Deserialize<Wire>(json);
            // A missing list is no shape at all, not an empty one.
            if (w is null || w.Drawn is null || w.Tiers is null) return null;

            return new PondRecord(
                w.Name,
                Enum.TryParse<PondEdge>(w.Edge, out var edge) ? edge : default,
                w.Shared,
                w.Drawn.Where(p => p.Length >= 2).Select(p => new PondPoint(p[0], p[1])).ToList(),
                w.Tiers);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Equality by saved text, so two records whose lists hold the same values are equal though the
    /// list instances differ.
    /// </summary>
    public bool Equals(PondRecord? other) => other is not null && ToJson() == other.ToJson();

    /// <summary>
    /// Hashed on the same text as Equals so equal records hash alike.
    /// </summary>
    public override int GetHashCode() => ToJson().GetHashCode(StringComparison.Ordinal);

    private sealed record Wire(string Name, string Edge, bool Shared, double[][] Drawn, PondTier[] Tiers);
}
