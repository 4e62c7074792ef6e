namespace Obtalix.Core.Dimensions;

/// <summary>
/// What grid dimensioning places and where, in paper millimetres: <paramref name="Clearance"/> from
/// the grid ends or outermost wall to the first string, <paramref name="AddedGap"/> between strings.
/// </summary>
public sealed record DimensionSettings(
    double AddedGap,
    double Clearance,
    IReadOnlySet<DimensionSide>? Sides = null,
    bool Grids = true,
    bool Walls = false)
{
    /// <summary>The sides strings go on; every side when none are given.</summary>
    public IReadOnlySet<DimensionSide> Sides { get; init; } = Sides ?? Enum.GetValues<DimensionSide>().ToHashSet();

    public bool IncludeGrids => Grids;

    public bool IncludeExteriorWalls => Walls;

    public double InnerOffsetMm => Clearance;

    public double OuterGapMm => AddedGap;
}
