/*
 * Turns per-view contents into one ordered list of change operations plus the tallies that
 * describe it. Plan walks the views, drops those GridDimensionRules rejects, asks
 * GridDimensionPlanner for grid and wall dimensions, and for each view queues removals of earlier
 * plugin dimensions on the sides being redrawn, followed by creations that take ids from the
 * caller's generator. Every count is fixed when Plan builds the instance and never changes
 * afterwards. ToChangeSet then names the set from how the created total splits between grid and
 * wall dimensions.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Dimensions;

/// <summary>
/// What running grid dimensioning would change, and as one batch: the
/// outcome, the change set to apply, and the counts the headline reads.
/// </summary>
public sealed class GridDimensionBatch
{
    /// <summary>Per view: remove our previous dimensions, then create the new ones.</summary>
    public IReadOnlyList<ChangeOperation> Operations { get; }
    /// <summary>
    /// Grid and wall dimensions together; the grid-only count is always derived as Created minus
    /// WallCreated, here and in the report.
    /// </summary>
    public int Created { get; private init; }

    /// <summary>How many of those are exterior-wall dimensions.</summary>
    public int WallCreated { get; private init; }
    /// <summary>
    /// One per removal operation queued, that is, each earlier dimension matched on a side that
    /// gets a new dimension of the same kind.
    /// </summary>
    public int Replaced { get; private init; }
    /// <summary>
    /// Views that received at least one new dimension; a view whose plan is empty on both kinds is
    /// not counted.
    /// </summary>
    public int ViewsDimensioned { get; private init; }
    /// <summary>
    /// These four skip counts, like OpeningsSkipped, are summed over every view that passes
    /// CanDimension, even views that end up with no dimensions.
    /// </summary>
    public int CurvedSkipped { get; private init; }
    public int LoneSkipped { get; private init; }
    public int CurvedWallsSkipped { get; private init; }
    public int CurtainWallsSkipped { get; private init; }

    /// <summary>Openings skipped because they sit on an inclined wall.</summary>
    public int OpeningsSkipped { get; private init; }

    /// <summary>
    /// A view is listed when its kind was requested but the planner returned none of it, so one
    /// view can appear in both lists and still have been dimensioned with the other kind.
    /// </summary>
    public IReadOnlyList<string> ViewsWithoutGrids { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> ViewsWithoutWalls { get; private init; } = Array.Empty<string>();

    /// <summary>Whether exterior-wall dimensioning was part of this batch.</summary>
    public bool WallsIncluded { get; }

    /// <summary>
    /// Private so only Plan builds a batch; the init-only counts are then set by Plan's object
    /// initializer.
    /// </summary>
    private GridDimensionBatch(IReadOnlyList<ChangeOperation> operations, bool wallsIncluded)
    {
        Operations = operations;
        WallsIncluded = wallsIncluded;
    }

    /// <summary>
    /// Plan grid dimensions for every dimensionable view.
    /// </summary>
    /// <remarks>
    /// <paramref name="newKhElementId"/> supplies element ids in order; the
    /// caller seeds it so a run yields a reproducible batch.
    /// </remarks>
    public static GridDimensionBatch Plan(
        IEnumerable<GridDimensionViewContents> views,
        DimensionSettings settings,
        string dimensionTypeGlobalId,
        Func<string> newKhElementId)
    {
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(newKhElementId);

        var operations = new List<ChangeOperation>();
        var viewsWithoutGrids = new List<string>();
        var viewsWithoutWalls = new List<string>();
        int created = 0, wallCreated = 0, replaced = 0, viewsDimensioned = 0;
        int curvedSkipped = 0, loneSkipped = 0, curvedWallsSkipped = 0, curtainWallsSkipped = 0, openingsSkipped = 0;

        foreach (var contents in views)
        {
            var view = contents.View;
            // A rejected view adds nothing at all, not even to the without-grids or without-walls
            // lists.
            if (!GridDimensionRules.CanDimension(view))
            {
                continue;
            }

            var plan = GridDimensionPlanner.Plan(contents.Grids, contents.Walls, view.Scale, settings);
            curvedSkipped += plan.CurvedSkipped;
            loneSkipped += plan.LoneSkipped;
            curvedWallsSkipped += plan.CurvedWallsSkipped;
            curtainWallsSkipped += plan.CurtainWallsSkipped;
            openingsSkipped += plan.OpeningsSkipped;

            if (settings.IncludeGrids && plan.Dimensions.Count == 0)
            {
                viewsWithoutGrids.Add(view.Name);
            }

            if (settings.IncludeExteriorWalls && plan.WallDimensions.Count == 0)
            {
                viewsWithoutWalls.Add(view.Name);
            }

            // With nothing new to draw, the view's existing dimensions are left in place, since no
            // removals are queued.
            if (plan.Dimensions.Count == 0 && plan.WallDimensions.Count == 0)
            {
                continue;
            }

            // These side sets decide which earlier dimensions are replaced, so redrawing one side
            // never removes dimensions on the other sides.
            var gridSides = plan.Dimensions.Select(dimension => dimension.Side).ToHashSet();
            var wallSides = plan.WallDimensions.Select(dimension => dimension.Side).ToHashSet();
            var previous = contents.OurDimensions
                .Where(old =>
                {
                    // An old dimension whose Purpose is "wall-dimension" is matched against the
                    // new wall sides, and any other purpose against the new grid sides. It is
                    // removed when that kind has new sides and the old one has no recorded side or
                    // shares one. For example, with new grid sides {Top}, an old grid dimension on
                    // Left stays, a sideless one goes, and every old wall dimension stays because
                    // wallSides is empty.
                    var sides = old.Purpose == "wall-dimension" ? wallSides : gridSides;
                    return sides.Count > 0 && (!old.Side.HasValue || sides.Contains(old.Side.Value));
                })
                .ToList();

            // Removals are queued before creations in each view, so applying the operations in
            // order clears old dimensions before the new ones are added.
            foreach (var old in previous)
            {
                operations.Add(new RemoveManagedElementOperation(view.GlobalId, view.Name, old.KhElementId, old.Purpose));
            }

            replaced += previous.Count;

            foreach (var dimension in plan.Dimensions)
            {
                // The id generator is called once per creation, grid dimensions first and then
                // wall ones in each view, so a generator seeded the same way gives the same ids.
                operations.Add(new CreateGridDimensionOperation(
                    view.GlobalId, view.Name, dimension.Kind, dimension.Side, dimension.GridGlobalIds,
                    dimension.Start, dimension.End, dimensionTypeGlobalId, newKhElementId()));
                created++;
            }

            foreach (var dimension in plan.WallDimensions)
            {
                operations.Add(new CreateWallDimensionOperation(
                    view.GlobalId, view.Name, dimension.Kind, dimension.Side, dimension.Targets,
                    dimension.Start, dimension.End, dimensionTypeGlobalId, newKhElementId()));
                created++;
                wallCreated++;
            }

            viewsDimensioned++;
        }

        // WallsIncluded reflects the settings, not whether any wall dimension was actually
        // created.
        return new GridDimensionBatch(operations, settings.IncludeExteriorWalls)
        {
            Created = created,
            WallCreated = wallCreated,
            Replaced = replaced,
            ViewsDimensioned = viewsDimensioned,
            CurvedSkipped = curvedSkipped,
            LoneSkipped = loneSkipped,
            CurvedWallsSkipped = curvedWallsSkipped,
            CurtainWallsSkipped = curtainWallsSkipped,
            OpeningsSkipped = openingsSkipped,
            ViewsWithoutGrids = viewsWithoutGrids,
            ViewsWithoutWalls = viewsWithoutWalls,
        };
    }

    public IChangeSet ToChangeSet()
    {
        // With nothing created at all, both flags are false and the grid-only name is chosen by
        // the default arm.
        var hasGrids = Created - WallCreated > 0;
        var hasWalls = WallCreated > 0;
        var name = (hasGrids, hasWalls) switch
        {
            (true, true) => "ใส่มิติกริดและผนังภายนอก",
            (false, true) => "ใส่มิติผนังภายนอก",
            _ => "ใส่มิติกริด",
        };
        return new ChangeSet(name, Operations);
    }
}
