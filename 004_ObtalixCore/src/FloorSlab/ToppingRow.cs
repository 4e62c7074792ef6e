namespace Obtalix.Core.FloorSlab;

/// <summary>
/// One topping pick checked: its bay (null when none was found), the level the topping starts at,
/// the problem that holds it back, the plank thickness under it and the bay's outline out to the
/// beams' outer faces.
/// </summary>
public sealed record ToppingRow(SlabPick Pick, SlabBay Bay, double BottomMm, string? Problem,
                                double PlankMm, IReadOnlyList<SlabPoint>? Outside)
{
    public bool Ok => Bay is not null && Problem is null;
}
