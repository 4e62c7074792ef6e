namespace Obtalix.Core.Dimensions;

/// <summary>One planned grid dimension string on one side, through the listed grids.</summary>
public sealed record PlannedGridDimension(
    DimensionKind Kind,
    DimensionSide Side,
    IReadOnlyList<string> GridGlobalIds,
    Point2 Start,
    Point2 End);

/// <summary>
/// What <see cref="GridDimensionPlanner"/> planned for one view, with what it skipped; no wall
/// dimensions (null) reads as an empty list.
/// </summary>
public sealed record GridDimensionPlan(
    IReadOnlyList<PlannedGridDimension> Dimensions,
    int CurvedSkipped,
    int LoneSkipped,
    IReadOnlyList<PlannedWallDimension>? WallDimensions,
    int CurvedWallsSkipped,
    int CurtainWallsSkipped,
    int OpeningsSkipped)
{
    public IReadOnlyList<PlannedWallDimension> WallDimensions { get; init; } = WallDimensions ?? [];
}
