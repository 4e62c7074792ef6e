namespace Obtalix.Core.FloorSlab;

/// <summary>
/// One laid plank, a plan-space segment.
/// </summary>
/// <param name="Start">The start point.</param>
/// <param name="End">The end point.</param>
public readonly record struct Plank(SlabPoint Start, SlabPoint End)
{
    /// <summary>
    /// The plan length of the segment in millimetres.
    /// </summary>
    public double LengthMm => Math.Sqrt(
        (End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y));
}
