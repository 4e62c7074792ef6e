using Obtalix.Core.Dimensions;

namespace Obtalix.Core.Annotate;

public static class RoomDimensionPlanner
{
    public static IReadOnlyList<RoomDimension> Plan(string roomId,
        IReadOnlyList<RoomEdge> loop, IReadOnlyList<EdgeOpening> openings,
        double offsetMm, double minMm = 300, double nearMm = 450)
    {
        // Fewer than three edges or runs cannot enclose a room.
        if (loop.Count < 3) return [];

        List<Run> runs = Runs(loop);
        if (runs.Count < 3) return [];

        // Interior side for the ring's own winding, so dims sit inside their room.
        double area = 0;
        foreach (RoomEdge e in loop)
            area += e.Start.X * e.End.Y - e.End.X * e.Start.Y;
        // The shoelace sum is positive for counter-clockwise rings; the sign flips the left normal
        // so the offset always points into the room.
        int sign = area >= 0 ? 1 : -1;

        var made = new List<(Run Run, RoomDimension Dim, bool Silled)>();

        for (int k = 0; k < runs.Count; k++)
        {
            Run run = runs[k];
            Run prev = runs[(k - 1 + runs.Count) % runs.Count];
            Run next = runs[(k + 1) % runs.Count];

            // An open run is a doorway the caller uses to place trims. A run
            // shorter than minMm is a wrapped corner that starved its designed
            // band.
            if (run.Open) continue;
            // A neighbour run containing an open edge means this run ends at a doorway, so it is
            // skipped as well as the open run itself.
            if (prev.Edges[^1].WallId.Length == 0 || next.Edges[0].WallId.Length == 0) continue;
            if (run.Length < minMm) continue;

            (double ux, double uy) = Unit(run.Start, run.End);
            var walls = run.Edges.Select(e => e.WallId).ToHashSet();

            // Openings cut a window or void reaching INTO this wall. One on
            // another wall you merely pass beside is not a member.
            var members = openings
                .Where(o => walls.Contains(o.WallId) || (Off(run, o.Left) <= nearMm && Off(run, o.Right) <= nearMm))
                .Where(o =>
                {
                    double a = Along(run, o.Left);
                    double b = Along(run, o.Right);
                    // A flap trespassing onto a corner would cut chains that
                    // cannot reach an end — skip them.
                    return Math.Min(a, b) > 1.0
                        && Math.Max(a, b) < run.Length - 1.0;
                })
                .OrderBy(o => Math.Min(Along(run, o.Left), Along(run, o.Right)))
                .ToList();

            // Chain from the corner with prev to the corner with next, each
            // opening collapsed to its own Left/Right stations in place.
            var targets = new List<RoomTarget>();
            targets.Add(new RoomTarget(RoomTargetKind.Wall, prev.Edges[^1].WallId, run.Start));
            foreach (EdgeOpening o in members)
            {
                RoomTarget[] pair = [
                    new RoomTarget(RoomTargetKind.Left, o.Id, o.Left),
                    new RoomTarget(RoomTargetKind.Right, o.Id, o.Right)];
                // Left and Right may lie either way along the run, so each pair is ordered by
                // station to keep the chain monotonic.
                targets.AddRange(pair.OrderBy(t => Along(run, t.At)));
            }
            targets.Add(new RoomTarget(RoomTargetKind.Wall, next.Edges[0].WallId, run.End));

            // Left normal of the run direction, turned by sign. For direction (1,0) with sign 1
            // this is (0,1).
            double nx = -uy * sign, ny = ux * sign;
            var a1 = new Point2(run.Start.X + nx * offsetMm, run.Start.Y + ny * offsetMm);
            var a2 = new Point2(run.End.X + nx * offsetMm, run.End.Y + ny * offsetMm);

            // The id is built from the room and the run's wall ids, so the same run keeps the same
            // id across calls.
            string id = roomId + "|" + string.Join(",", run.Edges.Select(e => e.WallId));
            made.Add((run, new RoomDimension(id, targets, a1, a2), members.Count > 0));
        }

        var result = made.Where(m => m.Silled).Select(m => m.Dim).ToList();

        // When no run on a line axis has openings, the longest one on that
        // axis is kept, so the axis still gets a dimension.
        foreach (bool horizontal in new[] { true, false })
        {
            var onAxis = made.Where(m =>
            {
                (double ax, double ay) = Unit(m.Run.Start, m.Run.End);
                // A 45° run has equal components and counts as horizontal only, so no run lands on
                // both axes.
                return horizontal ? Math.Abs(ax) >= Math.Abs(ay) : Math.Abs(ay) > Math.Abs(ax);
            }).ToList();
            if (onAxis.Count == 0 || onAxis.Any(m => m.Silled)) continue;
            // Ties on length go to the run that comes first in the ring, so the pick does not
            // depend on sort stability.
            result.Add(onAxis.OrderByDescending(m => m.Run.Length).ThenBy(m => made.IndexOf(m)).First().Dim);
        }

        return result;
    }

    /// <summary>A maximal collinear group of edges.</summary>
    private sealed record Run(List<RoomEdge> Edges)
    {
        public Point2 Start => Edges[0].Start;
        public Point2 End => Edges[^1].End;
        public double Length => Dist(Start, End);

        /// <summary>An open span is a doorway — a band end, not a wrapped corner.</summary>
        public bool Open => Edges.Any(e => e.WallId.Length == 0);
    }

    private static List<Run> Runs(IReadOnlyList<RoomEdge> loop)
    {
        var runs = new List<Run>();
        foreach (RoomEdge e in loop)
        {
            // Edges of near-zero length give a zero unit vector and would break a run or be taken
            // as a corner.
            if (Dist(e.Start, e.End) < 1e-6) continue;
            if (runs.Count > 0 && Collinear(runs[^1], e))
                runs[^1].Edges.Add(e);
            else
                runs.Add(new Run([e]));
        }

        // The ring may begin mid-run: close a leading run into the tail.
        if (runs.Count > 1 && Collinear(runs[^1], runs[0].Edges[0]))
        {
            runs[^1].Edges.AddRange(runs[0].Edges);
            runs.RemoveAt(0);
        }
        return runs;
    }

    private static bool Collinear(Run run, RoomEdge next)
    {
        (double ax, double ay) = Unit(run.Start, run.End);
        (double bx, double by) = Unit(next.Start, next.End);
        // A dot product above 0.9999 allows a turn of under about 0.8°; the ends must also meet
        // within 1 mm.
        return ax * bx + ay * by > 0.9999 && Dist(run.End, next.Start) < 1.0;
    }

    private static double Along(Run run, Point2 p)
    {
        (double ux, double uy) = Unit(run.Start, run.End);
        // Signed distance from run start along the run direction.
        return (p.X - run.Start.X) * ux + (p.Y - run.Start.Y) * uy;
    }

    private static double Off(Run run, Point2 p)
    {
        (double ux, double uy) = Unit(run.Start, run.End);
        // Perpendicular distance from the run line, ignoring which side.
        return Math.Abs((p.X - run.Start.X) * -uy + (p.Y - run.Start.Y) * ux);
    }

    private static (double X, double Y) Unit(Point2 a, Point2 b)
    {
        double d = Dist(a, b);
        return d < 1e-9 ? (0, 0) : ((b.X - a.X) / d, (b.Y - a.Y) / d);
    }

    private static double Dist(Point2 a, Point2 b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
}
