using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.GridLevels;

// ---------------------------------------------------------------------------
// The change operations the grid-and-level translator is allowed to produce,
// and the change set that turns a reviewed plan into them.
//
// Each operation names a write: "create this grid", "move this grid", the
// same pair for a level. The operations are domain vocabulary; no host
// application type appears here.
// ---------------------------------------------------------------------------

/// <summary>
/// Create a level at an elevation in millimetres.
/// </summary>
public sealed record CreateLevelOperation(
    string Name,
    int ElevationMm) : ChangeOperation
{
    public override string Describe() => $"สร้างระดับ {Name}";
}

/// <summary>
/// Move a level that is already in the project to a new elevation,
/// identified by its global id.
/// </summary>
public sealed record MoveLevelOperation(
    string LevelGlobalId,
    string Name,
    int ElevationMm) : ChangeOperation
{
    public override string Describe() => $"ย้ายระดับ {Name}";
}

/// <summary>
/// Create a grid from one point to another. It comes only from Create rows,
/// so it carries no element id.
/// </summary>
public sealed record CreateGridOperation(
    string Name,
    PointMm Start,
    PointMm End) : ChangeOperation
{
    public override string Describe() => $"สร้างกริด {Name}";
}

/// <summary>
/// Move a grid that is already in the project, identified by its global id,
/// to new start and end points.
/// </summary>
public sealed record MoveGridOperation(
    string GridGlobalId,
    string Name,
    PointMm Start,
    PointMm End) : ChangeOperation
{
    public override string Describe() => $"ย้ายกริด {Name}";
}

/// <summary>
/// Builds the governed change set for a reviewed plan. It never re-parses the
/// source: the plan already holds every name, elevation, and point, so the
/// change set is a direct translation, split by what each row says to do.
///
/// A Skip row produces no operation.
/// </summary>
public static class GridLevelChangeSet
{
    /// <summary>
    /// The change set for a plan that <see cref="GridLevelPlan.CanApply"/>.
    /// </summary>
    /// <param name="plan">The reviewed plan.</param>
    public static IChangeSet Build(GridLevelPlan plan)
    {
        // A null plan fails here before CanApply is read, so callers get an argument error rather
        // than a null dereference.
        ArgumentNullException.ThrowIfNull(plan);

        // Building from a plan that still has errors or has nothing to change is refused outright,
        // so an empty or half-valid change set never reaches the host.
        if (!plan.CanApply)
        {
            throw new InvalidOperationException(
                "แผนนี้ยังมีข้อผิดพลาดหรือไม่มีอะไรต้องเปลี่ยน");
        }

        // Levels are added before grids, so the change set always lists every level operation
        // ahead of every grid operation.
        List<ChangeOperation> operations = [];

        foreach (var row in plan.Levels)
        {
            // Only Create and Move add an operation; a Skip row, or any other action, falls
            // through the switch and adds nothing.
            switch (row.Action)
            {
                case GridLevelAction.Create:
                    operations.Add(new CreateLevelOperation(row.Name, row.ElevationMm));
                    break;
                case GridLevelAction.Move:
                    // Move rows are taken to carry the existing global id; the null-forgiving
                    // operator only silences the warning and checks nothing at run time.
                    operations.Add(new MoveLevelOperation(
                        row.ExistingGlobalId!, row.Name, row.ElevationMm));
                    break;
            }
        }

        foreach (var grid in plan.Grids)
        {
            switch (grid.Action)
            {
                case GridLevelAction.Create:
                    operations.Add(new CreateGridOperation(grid.Name, grid.Start, grid.End));
                    break;
                case GridLevelAction.Move:
                    operations.Add(new MoveGridOperation(
                        grid.ExistingGlobalId!, grid.Name, grid.Start, grid.End));
                    break;
            }
        }

        // The change set title is fixed Thai text, the same for every plan.
        return new ChangeSet("สร้างกริดและระดับ", operations);
    }
}
