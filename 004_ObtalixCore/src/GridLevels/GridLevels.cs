using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.GridLevels;

/// <summary>
/// Immutable snapshot consumed by the Grid &amp; Level wizard plan.
/// </summary>
public sealed record GridLevelInput(
    IReadOnlyList<AxisLine> XLines,
    IReadOnlyList<AxisLine> YLines,
    IReadOnlyList<AxisLine> Levels);

/// <summary>
/// Existing grid observed on the target model. A 2-point start/end is carried
/// here even for curved grids.
/// </summary>
public sealed record ExistingGrid(
    string GlobalId,
    string Name,
    PointMm Start,
    PointMm End,
    bool IsCurved = false);

/// <summary>
/// Existing storey observed on the target model.
/// </summary>
public sealed record ExistingLevel(
    string GlobalId,
    string Name,
    double ElevationMm);

/// <summary>
/// One planned grid line, with its position in whole millimetres and the action the plan takes for
/// it.
/// </summary>
public sealed record GridRow(
    string Name,
    GridAxis Axis,
    int PositionMm,
    PointMm Start,
    PointMm End,
    GridLevelAction Action,
    string? ExistingGlobalId,
    string? Why = null);

/// <summary>
/// One planned storey, with its elevation rounded to whole millimetres.
/// </summary>
public sealed record LevelRow(
    string Name,
    int ElevationMm,
    GridLevelAction Action,
    string? ExistingGlobalId);

public sealed record GridLevelPlan(
    IReadOnlyList<GridRow> Grids,
    IReadOnlyList<LevelRow> Levels,
    IReadOnlyList<string> Errors,
    int LeftInFile = 0)
{
    /// <summary>
    /// A plan is applicable only with no errors and at least one grid or level row that creates or
    /// moves; a plan whose rows all take other actions returns false even when error-free, and
    /// empty row lists also return false.
    /// </summary>
    public bool CanApply =>
        Errors.Count == 0 &&
        (Grids.Any(grid => grid.Action is GridLevelAction.Create or GridLevelAction.Move) ||
         Levels.Any(level => level.Action is GridLevelAction.Create or GridLevelAction.Move));
}
