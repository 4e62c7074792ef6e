using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// One denser tie zone of a beam — its tie stirrup, spacing and length.
/// The spacing is either fixed or derived from a tie count over the length.
/// </summary>
public sealed record BmTieZone(BmTiePattern Pattern, FtBar Bar, double Spacing, BmZoneLength Length = null)
{
    /// <summary>The length, falling back to the 2h default when none is given.</summary>
    public BmZoneLength Reach => Length ?? BmZoneLength.TwoH;

    /// <summary>How the spacing is taken: fixed spacing, or derived from Count
    /// over the zone length.</summary>
    public bool ByCount { get; init; }

    /// <summary>Tie count for that derivation.</summary>
    public int Count { get; init; } = 10;

    /// <summary>Center-to-center spacing — the count made real, or the fixed spacing.</summary>
    public double Over(double length) =>
        ByCount ? Count > 1 ? Math.Max(1, length / (Count - 1)) : Math.Max(1, length + 1) : Spacing;
}
