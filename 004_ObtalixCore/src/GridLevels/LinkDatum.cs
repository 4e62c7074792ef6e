namespace Obtalix.Core.GridLevels
{
    /// <summary>What part of the linked model a point of measure is: a level's top, or a grid's line.</summary>
    public enum LinkDatumKind
    {
        Level,
        Grid,
    }

    /// <summary>
    /// A point of measure from a linked model: what a snap to it needs, and
    /// nothing about how it was read.
    /// </summary>
    /// <param name="Key">Identifies the datum within its linked file.</param>
    /// <param name="ElevationMm">Where the datum sits vertically, in millimetres.</param>
    /// <param name="IsCurved">Whether the datum is a curved line.</param>
    public sealed record LinkDatum(
        string Key,
        LinkDatumKind Kind,
        string Name,
        PointMm Start,
        PointMm End,
        double ElevationMm,
        bool IsCurved = false);
}
