/*
 * Turns a plan's grid lines and exterior walls into planned dimension strings. Straight grids are
 * grouped by direction, and each group of two or more gets a chain string, plus an overall string
 * when it has more than two, on the two sides across the group that the settings allow. For each
 * requested side, ReadWalls gathers positions along that side: wall ends, perpendicular walls,
 * crossing grids and openings. Plan places the opening string one offset beyond the outermost
 * wall, then the wall string a gap beyond it. Paper millimetres in the settings become model feet
 * through the view scale.
 */
namespace Obtalix.Core.Dimensions;

/// <summary>Plans the dimension strings for a plan view's grids and for the exterior walls along its sides.</summary>
public static class GridDimensionPlanner
{
    /// <summary>
    /// SamePosition is the distance along a side under which two targets count as one point.
    /// ParallelTolerance is used both as a bound on the cross product of unit vectors (about 0.57
    /// degrees) and as an angle in radians for grouping grids.
    /// </summary>
    private const double SamePosition = 0.001, ParallelTolerance = 0.01;
    private const double FeetPerMillimetre = 3.2808398950131233E-3;
    /// <summary>
    /// Just under cos 45 degrees, so an outward direction exactly 45 degrees off a side still faces
    /// it; a wall facing (0.7071, 0.7071) counts for both Top and Right.
    /// </summary>
    private static readonly double FacingLimit = Math.Sqrt(.5) - 1E-9;

    /// <summary>
    /// Out is the unit normal pointing away from the plan on that side, and Along is the unit axis
    /// the side's strings run on; any side other than Top, Bottom or Left is treated as Right.
    /// </summary>
    private static (Point2 Out, Point2 Along) Axes(DimensionSide side) => side switch
    {
        DimensionSide.Top => (new Point2(0, 1), new Point2(1, 0)),
        DimensionSide.Bottom => (new Point2(0, -1), new Point2(1, 0)),
        DimensionSide.Left => (new Point2(-1, 0), new Point2(0, 1)),
        _ => (new Point2(1, 0), new Point2(0, 1)),
    };

    /// <summary>
    /// Walls holds the sorted wall and grid targets and Openings the sorted opening targets, each
    /// measured along Along; Extent is the farthest wall face point along Out.
    /// </summary>
    private sealed record WallSide(DimensionSide Side, Point2 Out, Point2 Along, double Extent,
        IReadOnlyList<(double At, DimensionTarget Target)> Openings, IReadOnlyList<(double At, DimensionTarget Target)> Walls);

    /// <summary>The walls lying against a side of the plan, and everything that crosses their
    /// faces: the grids and the openings. Only openings in walls running along the side are
    /// dimensioned; the others are recorded as skipped.</summary>
    /// <param name="all">every wall: the side's extent is read from all of them.</param>
    /// <param name="grids">straight grids.</param>
    private static WallSide ReadWalls(DimensionSide side, IReadOnlyList<ExteriorWall> all,
        IReadOnlyList<ExteriorWall> straight, IReadOnlyList<GridLine> grids, HashSet<string> openingsSkipped)
    {
        var (Out, Along) = Axes(side);

        // Walls against this side.
        var runs = straight.Where(wall => Faces(wall, Out)).ToList();
        // Straight walls perpendicular to the side, not only the facing ones, add their face
        // midpoint. This list seeds both the grid list and the opening list, so a wall target wins
        // over any later target within SamePosition.
        var wallTargets = new List<(double At, DimensionTarget Target)>();
        foreach (var wall in straight.Where(wall => IsAlong(WallDirection(wall), Out)))
            AddUnlessThere(wallTargets, Dot(Along, Middle(wall.FaceStart, wall.FaceEnd)), new DimensionTarget(DimensionTargetKind.WallFace, wall.GlobalId));

        // Every wall end along the line is a string point in its own right.
        foreach (var wall in runs)
        {
            AddUnlessThere(wallTargets, Dot(Along, wall.FaceStart), new DimensionTarget(DimensionTargetKind.WallStart, wall.GlobalId));
            AddUnlessThere(wallTargets, Dot(Along, wall.FaceEnd), new DimensionTarget(DimensionTargetKind.WallEnd, wall.GlobalId));
        }

        // Only grids perpendicular to the side that cross the face of a facing wall are added; a
        // grid stopping short of every face is left out.
        var gridTargets = new List<(double At, DimensionTarget Target)>(wallTargets);
        foreach (var grid in grids.Where(grid => IsAlong(Direction(grid), Out)))
            if (runs.Any(wall => Crosses(grid.Start, grid.End, wall.FaceStart, wall.FaceEnd)))
                AddUnlessThere(gridTargets, Dot(Along, Middle(grid)), new DimensionTarget(DimensionTargetKind.Grid, grid.GlobalId));

        var openingTargets = new List<(double At, DimensionTarget Target)>(wallTargets);
        var openings = 0;
        foreach (var wall in runs)
        {
            // A facing wall that is not parallel to the side, such as one at 45 degrees, has no
            // opening positions on this axis. Its openings go into the shared skipped set, which
            // holds each opening once even when the wall faces two sides.
            if (!IsAlong(WallDirection(wall), Along))
            {
                foreach (var opening in wall.Openings) openingsSkipped.Add(opening.GlobalId);
                continue;
            }
            foreach (var opening in wall.Openings)
            {
                AddUnlessThere(openingTargets, Dot(Along, opening.Left), new DimensionTarget(DimensionTargetKind.OpeningLeft, opening.GlobalId));
                AddUnlessThere(openingTargets, Dot(Along, opening.Right), new DimensionTarget(DimensionTargetKind.OpeningRight, opening.GlobalId));
                openings += 1;
            }
        }

        // The extent reads every wall, curved and curtain ones included. The list is non-empty
        // here because Plan only reads sides when walls exist.
        var extent = all.SelectMany((value) => new[] { value.FaceStart, value.FaceEnd }).Max(point => Dot(Out, point));
        // Openings stays empty when no opening was added, so a side with only wall targets gets no
        // opening string.
        return new WallSide(side, Out, Along, extent, openings > 0 ? openingTargets.OrderBy((item) => item.At).ToList() : [], gridTargets.OrderBy((item) => item.At).ToList());
    }

    private static PlannedWallDimension? WallString(WallDimensionKind kind, WallSide side, IReadOnlyList<(double At, DimensionTarget Target)> targets, double at)
    {
        // A string needs at least two targets. It runs from the first target's position to the
        // last one's, both placed at distance at along Out.
        return targets.Count < 2 ? null : new PlannedWallDimension(kind, side.Side, targets.Select((item) => item.Target).ToList(), At(side.Out, side.Along, at, targets[0].At), At(side.Out, side.Along, at, targets[^1].At));
    }

    /// <summary>Adds [target] at [at] unless [targets] already holds one at that position.</summary>
    private static void AddUnlessThere(List<(double, DimensionTarget target)> targets, double at, DimensionTarget target)
    {
        // The first target added at a position is kept, so insertion order decides which kind
        // survives; for example, an opening edge 0.0005 from a wall end is dropped.
        if (targets.All((item) => Math.Abs(item.Item1 - at) >= SamePosition)) targets.Add((at, target));
    }

    /// <summary>[wall] puts its face where [outward] points: its outward direction matches.</summary>
    private static bool Faces(ExteriorWall wall, Point2 outward)
    {
        // The outward vector is normalised here, so it need not be unit length; a zero vector
        // faces no side.
        var length = Math.Sqrt(Dot(wall.Outward, wall.Outward));
        return length > 0 && Dot(wall.Outward, outward) / length >= FacingLimit;
    }

    /// <summary>Whether [direction] runs along [axis], ignoring which way it points.</summary>
    private static bool IsAlong(Point2 direction, Point2 axis) => Math.Abs(Cross(direction, axis)) < ParallelTolerance;

    private static Point2 WallDirection(ExteriorWall wall)
    {
        var delta = Minus(wall.FaceEnd, wall.FaceStart);
        var length = Math.Sqrt(Dot(delta, delta));
        // Plan passes only straight walls of positive length, so the length is never zero here.
        return new Point2(delta.X / length, delta.Y / length);
    }

    private static double WallLength(ExteriorWall wall)
    {
        var delta = Minus(wall.FaceEnd, wall.FaceStart);
        return Math.Sqrt(Dot(delta, delta));
    }

    private static Point2 Middle(Point2 a, Point2 b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    /// <summary>Whether two segments cross, counting one that touches an end.</summary>
    private static bool Crosses(Point2 p1, Point2 p2, Point2 q1, Point2 q2)
    {
        // Solves p1 + t·da = q1 + u·db with cross products. Both parameters must fall in [0, 1]
        // with 1E-9 slack, so touching an end counts.
        var da = Minus(p2, p1);
        var db = Minus(q2, q1);
        var denominator = Cross(da, db);
        if (Math.Abs(denominator) < 1E-12) return false;   // parallel - never crosses here
        var t = Cross(Minus(q1, p1), db) / denominator;
        var u = Cross(Minus(q1, p1), da) / denominator;
        return t is >= -1E-9 and <= 1 + 1E-9 && u is >= -1E-9 and <= 1 + 1E-9;
    }

    /// <summary>
    /// Grids only: with no walls no sides are read, and the wall string list stays empty.
    /// </summary>
    public static GridDimensionPlan Plan(IReadOnlyList<GridLine> grids, int viewScale, DimensionSettings settings) =>
        Plan(grids, [], viewScale, settings);

    /// <summary>Chain and overall dimensions for each set of parallel grids, and the wall and
    /// opening strings along each chosen side.</summary>
    public static GridDimensionPlan Plan(IReadOnlyList<GridLine> grids, IReadOnlyList<ExteriorWall> walls, int viewScale, DimensionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(grids);
        ArgumentNullException.ThrowIfNull(walls);
        ArgumentNullException.ThrowIfNull(settings);
        // Curved and zero-length grids stay out of grouping; curved ones are counted as arcs, but
        // only when grids are included.
        var straight = grids.Where(grid => !grid.IsCurved && Length(grid) > 0).ToList();
        var arcs = settings.IncludeGrids ? grids.Count((grid) => grid.IsCurved) : 0;
        // Paper millimetres times the scale give model millimetres, then feet: 10 mm at scale 100
        // is 10 × 0.0032808 × 100 ≈ 3.28 ft.
        var offset = settings.InnerOffsetMm * FeetPerMillimetre * viewScale;
        var gap = settings.OuterGapMm * FeetPerMillimetre * viewScale;
        var dimensions = new List<PlannedGridDimension>();
        var wallDimensions = new List<PlannedWallDimension>();
        var skipped = 0;
        var straightWalls = walls.Where(wall => !wall.IsCurved && !wall.IsCurtain && WallLength(wall) > 0).ToList();
        var openingsSkipped = new HashSet<string>();
        var wallSides = walls.Count == 0 ? [] : Enum.GetValues<DimensionSide>().Where(settings.Sides.Contains).Select(side => ReadWalls(side, walls, straightWalls, straight, openingsSkipped)).ToList();
        foreach (var side in wallSides)
        {
            // Opening strings are placed first, so the wall strings placed afterwards can sit
            // outside them.
            var dimension = WallString(WallDimensionKind.Openings, side, side.Openings, side.Extent + offset);
            if (dimension is not null) wallDimensions.Add(dimension);
        }
        foreach (var group in GroupByDirection(straight))
        {
            // A lone grid has nothing to dimension to and is counted as skipped.
            if (group.Count < 2) { skipped += group.Count; continue; }
            // forward comes from the group's first grid, and across is forward turned a quarter
            // turn clockwise, which orders the grids. horizontal is true for mostly vertical
            // grids, which get Top and Bottom strings; mostly horizontal grids get Left and Right.
            var forward = SideDirection(Direction(group[0]));
            var horizontal = Math.Abs(forward.Y) >= Math.Abs(forward.X);
            var across = new Point2(forward.Y, -forward.X);
            var ordered = group.OrderBy((grid) => Dot(across, Middle(grid))).ToList();
            var start = Dot(across, Middle(ordered[0]));
            var end = Dot(across, Middle(ordered[^1]));
            (DimensionSide Side, Point2 Direction)[] sides = horizontal
                ? [(DimensionSide.Top, forward), (DimensionSide.Bottom, Negate(forward))]
                : [(DimensionSide.Left, forward), (DimensionSide.Right, Negate(forward))];
            foreach (var (side, direction) in sides)
            {
                if (!settings.Sides.Contains(side)) continue;
                // innerEdge is the nearest of the grids' far ends along direction, so strings sit
                // inside the shortest grid. Example: top ends at y = 50 and 60 with offset 3 give
                // the overall string at y = 47, with the chain a gap below it.
                var innerEdge = group.Min((grid) => Math.Max(Dot(direction, grid.Start), Dot(direction, grid.End)));
                var overallAt = innerEdge - offset;
                var chainAt = ordered.Count > 2 ? overallAt - gap : overallAt;
                // The chain lists every grid in across order. The overall string between the outer
                // two is added only for more than two grids, since with two it would repeat the
                // chain.
                dimensions.Add(new PlannedGridDimension(DimensionKind.Chain, side, ordered.Select((grid) => grid.GlobalId).ToList(),
                    At(direction, across, chainAt, start), At(direction, across, chainAt, end)));
                if (ordered.Count > 2)
                    dimensions.Add(new PlannedGridDimension(DimensionKind.Overall, side, [ordered[0].GlobalId, ordered[^1].GlobalId],
                        At(direction, across, overallAt, start), At(direction, across, overallAt, end)));
            }
        }
        foreach (var side in wallSides)
        {
            // Projects the ends of strings already on this side, which so far can only be the
            // opening string, onto Out.
            var positions = wallDimensions.Where((dimension) => dimension.Side == side.Side).SelectMany((dimension) => new[] { dimension.Start, dimension.End }).Select((point) => Dot(side.Out, point)).ToList();
            // Past whatever is already on this side, or past the outermost wall.
            var at = positions.Count > 0 ? positions.Max() + gap : side.Extent + offset;
            var dimension = WallString(WallDimensionKind.Walls, side, side.Walls, at);
            if (dimension is not null) wallDimensions.Add(dimension);
        }
        // Wall strings are computed either way, but when exterior walls are off they are dropped
        // here and their counts reported as zero. Grid results are emptied the same way when grids
        // are off.
        if (!settings.IncludeExteriorWalls)
            return new GridDimensionPlan(settings.IncludeGrids ? dimensions : [], arcs, settings.IncludeGrids ? skipped : 0, null, 0, 0, 0);
        return new GridDimensionPlan(settings.IncludeGrids ? dimensions : [], arcs, settings.IncludeGrids ? skipped : 0, wallDimensions,
            walls.Count(wall => wall.IsCurved && !wall.IsCurtain),
            walls.Count((wall) => wall.IsCurtain),
            openingsSkipped.Count);
    }

    /// <summary>Grids in groups that run the same way, within the parallel tolerance.</summary>
    private static List<List<GridLine>> GroupByDirection(IEnumerable<GridLine> grids)
    {
        // Each grid joins the first group whose first grid is within ParallelTolerance radians.
        // With angles 0, 0.008 and 0.016, the third starts a new group even though it is 0.008
        // from the second.
        var groups = new List<List<GridLine>>();
        foreach (var grid in grids)
        {
            var angle = Angle(grid);
            var match = groups.FirstOrDefault(group => AngleApart(Angle(group[0]), angle) < ParallelTolerance);
            if (match is null) groups.Add([grid]); else match.Add(grid);
        }
        return groups;
    }

    /// <summary>[direction] turned to point up for a mostly vertical grid, or left for a mostly horizontal one.</summary>
    private static Point2 SideDirection(Point2 direction) =>
        Math.Abs(direction.Y) >= Math.Abs(direction.X)
            ? (direction.Y >= 0 ? direction : new Point2(-direction.X, -direction.Y))
            : (direction.X <= 0 ? direction : new Point2(-direction.X, -direction.Y));

    /// <summary>
    /// Gives the point whose projection on side is along and on across is position; this holds
    /// because callers pass perpendicular unit vectors.
    /// </summary>
    private static Point2 At(Point2 side, Point2 across, double along, double position) =>
        new(along * side.X + position * across.X, along * side.Y + position * across.Y);

    private static Point2 Direction(GridLine grid)
    {
        var length = Length(grid);
        return new Point2((grid.End.X - grid.Start.X) / length, (grid.End.Y - grid.Start.Y) / length);
    }

    /// <summary>The line's direction folded to [0, pi): a line has no forward.</summary>
    private static double Angle(GridLine grid)
    {
        // Atan2 returns values in (-pi, pi]. Adding pi to negatives and mapping pi to 0 lands in
        // [0, pi), so a grid drawn right to left gets the same angle as one drawn left to right.
        var angle = Math.Atan2(grid.End.Y - grid.Start.Y, grid.End.X - grid.Start.X);
        return angle < 0 ? angle + Math.PI : (angle >= Math.PI ? angle - Math.PI : angle);
    }

    private static double AngleApart(double a, double b)
    {
        // Wraps across the fold: angles 0.001 and pi - 0.001 are 0.002 apart, not nearly pi.
        var difference = Math.Abs(a - b);
        return Math.Min(difference, Math.PI - difference);
    }

    private static double Length(GridLine grid) =>
        Math.Sqrt(Math.Pow(grid.End.X - grid.Start.X, 2) + Math.Pow(grid.End.Y - grid.Start.Y, 2));

    private static Point2 Middle(GridLine grid) => new((grid.Start.X + grid.End.X) / 2, (grid.Start.Y + grid.End.Y) / 2);

    private static Point2 Minus(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);

    private static Point2 Negate(Point2 a) => new(-a.X, -a.Y);

    private static double Dot(Point2 a, Point2 b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// For unit vectors this is the sine of the angle between them, which IsAlong compares with
    /// ParallelTolerance.
    /// </summary>
    private static double Cross(Point2 a, Point2 b) => a.X * b.Y - a.Y * b.X;
}
