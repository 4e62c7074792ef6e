using Clipper2Lib;

namespace Obtalix.Core.FloorSlab;

/// <summary>
/// Picking bays between beams — the click/drag rules every slab material shares — and the
/// check of the picked bays for a cast-in-place slab.
/// </summary>
public static class SlabPlanner
{
    /// <summary>Overlap (m²) above which a bay counts as already floored.</summary>
    private const double Touch = 0.01;

    /// <summary>
    /// A click toggles its bay: a bay already picked is taken out (<c>Changed</c> = true),
    /// otherwise the click is added. A click in no bay leaves the picks and says why.
    /// </summary>
    public static (IReadOnlyList<SlabPick> Picks, string? Message, bool Changed) Toggle(
        IReadOnlyList<SlabPick> picks, SlabPick click, IReadOnlyList<SlabBeam> beams, double reachMm)
    {
        var found = SlabFinder.Find(beams, click.X, click.Y, SlabEdge.Inside, reachMm);
        if (found.Bay is not { } bay) return (picks, found.Problem ?? "ไม่พบช่องคาน", false);
        // Picks are matched by the bay's beam-line polygon, so a second click anywhere in the
        // same bay takes it out.
        var hit = picks.Where(p => SlabFinder.Covered([bay.Axis], p.X, p.Y)).ToList();
        return hit.Count > 0
            ? (picks.Where(p => !hit.Contains(p)).ToList(), null, true)
            : ([.. picks, click], null, false);
    }

    /// <summary>Adds a pick for every bay whose label point lies inside the rectangle.</summary>
    public static (IReadOnlyList<SlabPick> Picks, int Added) AddWithin(
        IReadOnlyList<SlabPick> picks, IReadOnlyList<SlabBeam> beams, double reachMm,
        double x1, double y1, double x2, double y2)
    {
        var (minX, maxX) = (Math.Min(x1, x2), Math.Max(x1, x2));
        var (minY, maxY) = (Math.Min(y1, y2), Math.Max(y1, y2));
        return AddWithin(picks, beams, reachMm,
            mid => mid.X >= minX && mid.X <= maxX && mid.Y >= minY && mid.Y <= maxY);
    }

    /// <summary>
    /// Adds a pick, at the bay's label point, for every bay not yet picked whose label point passes
    /// <paramref name="inside"/>. The given picks stay first, in order; new ones follow.
    /// </summary>
    public static (IReadOnlyList<SlabPick> Picks, int Added) AddWithin(
        IReadOnlyList<SlabPick> picks, IReadOnlyList<SlabBeam> beams, double reachMm,
        Func<SlabPoint, bool> inside)
    {
        var added = new List<SlabPick>();
        foreach (var bay in SlabFinder.All(beams, SlabEdge.Inside, reachMm))
        {
            if (picks.Concat(added).Any(p => SlabFinder.Covered([bay.Axis], p.X, p.Y))) continue;
            var mid = SlabFinder.LabelPoint(bay.Outline);
            if (inside(mid)) added.Add(new SlabPick(mid.X, mid.Y));
        }
        return ([.. picks, .. added], added.Count);
    }

    /// <summary>
    /// One row per pick: its bay with the chosen edge — with <see cref="SlabEdge.Outside"/> the
    /// picks are found together, so sides two picked bays share stop at the beam line — or the
    /// problem, a bay over an existing floor being held back.
    /// </summary>
    /// <param name="occupied">Outlines already taken: floors and planks.</param>
    public static IReadOnlyList<SlabRow> Plan(IReadOnlyList<SlabPick> picks, IReadOnlyList<SlabBeam> beams,
        SlabEdge edge, double reachMm, IReadOnlyList<IReadOnlyList<SlabPoint>> occupied)
    {
        var found = edge == SlabEdge.Outside
            ? SlabFinder.Joined(beams, picks.Select(p => new SlabPoint(p.X, p.Y)).ToList(), reachMm)
            : picks.Select(p => SlabFinder.Find(beams, p.X, p.Y, edge, reachMm)).ToList();
        return picks.Select((p, i) =>
        {
            var bay = found[i].Bay;
            var problem = bay is null ? found[i].Problem ?? "ไม่พบช่องคาน"
                : occupied.Any(o => OverlapM2(bay.Outline, o) > Touch) ? "ช่องนี้มีพื้นอยู่แล้ว" : null;
            return new SlabRow(p, bay!, problem);
        }).ToList();
    }

    /// <summary>Area (m²) two outlines (mm) have in common.</summary>
    public static double OverlapM2(IReadOnlyList<SlabPoint> a, IReadOnlyList<SlabPoint> b)
    {
        if (a.Count < 3 || b.Count < 3) return 0;
        static PathsD Of(IReadOnlyList<SlabPoint> loop) => [new PathD(loop.Select(p => new PointD(p.X, p.Y)))];
        return Math.Abs(Clipper.Area(Clipper.Intersect(Of(a), Of(b), FillRule.NonZero))) / 1e6;
    }
}
