namespace Obtalix.Core.FloorSlab;

/// <summary>One floor-slab pick checked: its bay (null when none was found) and the problem that holds it back.</summary>
public sealed record SlabRow(SlabPick Pick, SlabBay Bay, string? Problem)
{
    public bool Ok => Bay is not null && Problem is null;
}
