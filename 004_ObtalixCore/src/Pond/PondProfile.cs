using System.Linq;

namespace Obtalix.Core.Pond;

/// <summary>
/// One terrace of a pond: its name, its level, the width of its flat and its slope.
/// </summary>
public sealed record PondTier(string Name, double Level, double Flat, double Slope);

/// <summary>
/// Two preset pond profiles. Simple goes straight from the bottom to the rim; Stepped has
/// terraces between them.
/// </summary>
public static class PondPresets
{
    /// <summary>
    /// Levels go up from bottom to rim; the rim has the widest flat.
    /// </summary>
    public static IReadOnlyList<PondTier> Simple { get; } =
    [
        new PondTier("ก้นบ่อ", 156, 0, 1.5),
        new PondTier("ปากบ่อ", 167, 8, 1.5),
    ];

    public static IReadOnlyList<PondTier> Stepped { get; } =
    [
        new PondTier("ก้นบ่อ", 156, 0, 1.5),
        new PondTier("ตะพัก", 159, 3, 1.5),
        new PondTier("ตะพัก", 162, 3, 1.5),
        new PondTier("ตะพัก", 165, 3, 1.5),
        new PondTier("ปากบ่อ", 167, 8, 1.5),
    ];
}

/// <summary>A break point of a pond profile.</summary>
/// <param name="Offset">distance along the profile</param>
/// <param name="Level">level at that distance</param>
public readonly record struct ProfileBreak(double Offset, double Level);

/// <summary>
/// The level a pond makes along one profile. <see cref="Breaks"/> run outwards from offset
/// zero to <see cref="End"/>; within each span the level is interpolated linearly, before the
/// first break it is the first level and past the last it is <see cref="Top"/>.
/// </summary>
public sealed class PondProfile
{
    public IReadOnlyList<ProfileBreak> Breaks { get; }
    public double End => Breaks[^1].Offset;
    public double Top => Breaks[^1].Level;

    public double RoadFrom { get; }

    private PondProfile(IReadOnlyList<ProfileBreak> breaks, double roadFrom) { Breaks = breaks; RoadFrom = roadFrom; }

    /// <summary>
    /// Sorted so the lowest level comes first, matching the bottom-first order of the presets.
    /// </summary>
    public static IReadOnlyList<PondTier> ByLevel(IEnumerable<PondTier> tiers) => tiers.OrderBy(t => t.Level).ToList();

    /// <summary>
    /// The profile of tiers given bottom first: the first level at offset zero, then each rise to
    /// the next tier run out at the slope of the tier it leaves, and that tier's flat. The last
    /// tier's flat is the road; <see cref="RoadFrom"/> is its inner edge.
    /// </summary>
    public static PondProfile From(IReadOnlyList<PondTier> tiers)
    {
        var breaks = new List<ProfileBreak> { new(0, tiers[0].Level) };
        var offset = tiers[0].Flat;
        // A flat of zero adds no second break at the same offset.
        if (offset > 0) breaks.Add(new(offset, tiers[0].Level));
        var roadFrom = 0.0;
        for (var i = 1; i < tiers.Count; i++)
        {
            offset += Math.Abs(tiers[i].Level - tiers[i - 1].Level) * tiers[i - 1].Slope;
            breaks.Add(new(offset, tiers[i].Level));
            roadFrom = offset;
            if (tiers[i].Flat > 0) breaks.Add(new(offset += tiers[i].Flat, tiers[i].Level));
        }
        return new PondProfile(breaks, roadFrom);
    }

    public double LevelAt(double offset)
    {
        // Negative offsets clamp to the first level rather than extrapolating.
        if (offset <= 0) return Breaks[0].Level;
        for (var i = 1; i < Breaks.Count; i++)
        {
            var a = Breaks[i - 1]; var b = Breaks[i];
            // The first break at or beyond the offset closes the span, so an offset exactly on a
            // break gets that break's level.
            if (offset > b.Offset) continue;
            var span = b.Offset - a.Offset;
            // Two breaks at one offset make a vertical step; the level there is the outer one.
            // Example: from (0, 156) to (4, 160), offset 1 gives 157.
            return span > 0 ? a.Level + (b.Level - a.Level) * (offset - a.Offset) / span : b.Level;
        }
        return Top;
    }
}
