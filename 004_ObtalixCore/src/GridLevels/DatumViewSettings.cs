/*
 * Immutable records for views whose grid and level visibility can be toggled: hide choices for
 * plan and elevation views, per-view changes with nullable flags, and named view groups.
 */
namespace Obtalix.Core.GridLevels;

/// <summary>
/// มุมมองที่จัดการกริด/ระดับได้
/// </summary>
public sealed record DatumView(
    string Id,
    string Name,
    string? Group,
    DatumViewKind Kind,
    string Template,
    bool GridsHidden,
    bool LevelsHidden);

public sealed record HideChoice(bool PlanGrids, bool ElevationGrids, bool ElevationLevels);

public sealed record DatumViewChange(string ViewId, bool? HideGrids, bool? HideLevels);

public sealed record DatumViewGroup(string Name, IReadOnlyList<DatumView> Views);
