namespace Obtalix.Core.FloorSlab;

/// <summary>Where a bay's slab edge stops: at the beams' inner faces, or past their outer faces.</summary>
public enum SlabEdge
{
    Inside,
    Outside,
}
