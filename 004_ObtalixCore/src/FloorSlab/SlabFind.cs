namespace Obtalix.Core.FloorSlab;

// The result of a slab search: the bay found, or the problem that stopped it.
public sealed record SlabFind(SlabBay? Bay, string? Problem);

// One bay of the slab: the bounding outline, the axis, the support-beam
// ids, the beam top, and the optional outer ring of segments.
public sealed record SlabBay(
    IReadOnlyList<SlabPoint> Outline,
    IReadOnlyList<SlabPoint> Axis,
    IReadOnlyList<string> BeamIds,
    double BeamTopMm,
    IReadOnlyList<(SlabPoint A, SlabPoint B)>? Outer = null)
{
    /// <summary>
    /// Area comes back in square millimetres and dividing by 1e6 gives square metres, so an outline
    /// enclosing 2000 mm by 3000 mm yields 6.
    /// </summary>
    public double AreaM2 => SlabFinder.Area(Outline) / 1e6;
}
