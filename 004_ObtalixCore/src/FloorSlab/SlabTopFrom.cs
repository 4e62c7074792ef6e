namespace Obtalix.Core.FloorSlab;

/// <summary>What the slab top is measured from: the beam tops around the bay, or the level.</summary>
public enum SlabTopFrom
{
    Beams,
    Level,
}
