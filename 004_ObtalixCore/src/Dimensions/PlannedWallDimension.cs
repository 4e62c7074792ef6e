/*
 * Immutable records describe exterior wall faces with their openings, and the dimension lines
 * planned along them. Each planned dimension has a side, a kind and the ordered wall, grid or
 * opening references it measures between.
 */
using Obtalix.Core.Drafting;

namespace Obtalix.Core.Dimensions;

public enum WallDimensionKind { Openings, Walls }

public enum DimensionSide { Top, Bottom, Left, Right }

public enum DimensionTargetKind { WallFace, WallStart, WallEnd, Grid, OpeningLeft, OpeningRight }

public sealed record WallOpening(string GlobalId, Point2 Left, Point2 Right);

public sealed record ExteriorWall(
    string GlobalId,
    Point2 FaceStart,
    Point2 FaceEnd,
    Point2 Outward,
    IReadOnlyList<WallOpening>? Openings = null,
    bool IsCurved = false,
    bool IsCurtain = false)
{
    /// <summary>
    /// The property shadows the constructor parameter so that a null argument becomes an empty
    /// list, and readers never see null.
    /// </summary>
    public IReadOnlyList<WallOpening> Openings { get; init; } = Openings ?? [];
}

public sealed record DimensionTarget(DimensionTargetKind Kind, string GlobalId);

public sealed record PlannedWallDimension(
    WallDimensionKind Kind,
    DimensionSide Side,
    IReadOnlyList<DimensionTarget> Targets,
    Point2 Start,
    Point2 End);
