namespace Obtalix.Core.Sheets;

/// <summary>An axis-aligned box in plane coordinates, in feet.</summary>
public sealed record PlaneBox(double MinX, double MinY, double MaxX, double MaxY)
{
    public PlaneBox Union(PlaneBox other) =>
        new(
            Math.Min(MinX, other.MinX),
            Math.Min(MinY, other.MinY),
            Math.Max(MaxX, other.MaxX),
            Math.Max(MaxY, other.MaxY));

    public PlaneBox Grow(double by) => new(MinX - by, MinY - by, MaxX + by, MaxY + by);
}

/// <summary>A grid line as seen in a plan view, already projected into its plane.</summary>
public sealed record GridInView(
    Dimensions.Point2 Start,
    Dimensions.Point2 End,
    bool BubbleAtStart,
    bool BubbleAtEnd);

/// <summary>
/// The crop rectangle for a plan view, so every sheet a plan lands on shows the same
/// part of the building at the same scale.
/// </summary>
/// <remarks>
/// Revit cuts a plan the size of the whole model by default; a floor plan with a grid
/// out in space gets placed clear off the titleblock. This computes the rectangle
/// that holds the grids with the dimension chains that reference them, so the Revit
/// adapter only has to apply it. No Revit types appear here.
/// </remarks>
public static class ViewCrop
{
    /// <summary>Clear space around the content, in millimetres of sheet.</summary>
    public const double MarginMm = 5;

    /// <summary>
    /// How far the bubbles stick out past a grid, in millimetres of sheet.
    /// </summary>
    public const double BubbleMm = 10;

    /// <summary>
    /// The gap between a crop's edge and a viewport's title strip, in millimetres of
    /// sheet.
    /// </summary>
    public const double TitleGapMm = 2;

    /// <summary>
    /// 304.8 millimetres to a foot, so 1 mm of sheet is about 0.00328 ft.
    /// </summary>
    private const double FeetPerMillimetre = 1 / 304.8;

    public static double SheetFeet(double millimetres) => millimetres * FeetPerMillimetre;

    /// <summary>
    /// The rectangle, in plane coordinates, to crop a view of the given scale to —
    /// the grid content plus a bubble and a margin around it. Null when there are no
    /// grids to crop to.
    /// </summary>
    public static PlaneBox? Frame(
        IReadOnlyList<GridInView> grids,
        IReadOnlyList<PlaneBox> dimensions,
        int scale)
    {
        ArgumentNullException.ThrowIfNull(grids);
        ArgumentNullException.ThrowIfNull(dimensions);

        if (grids.Count == 0)
        {
            return null;
        }

        // Sheet millimetres become model feet by multiplying by the scale: at 1:100 a 10 mm bubble
        // spans 10 × 100 / 304.8 ≈ 3.28 ft.
        var bubble = SheetFeet(BubbleMm) * scale;
        PlaneBox? frame = null;

        foreach (var grid in grids)
        {
            // Both ends are added, each with its own bubble flag, so a grid bubbled at one end
            // only grows the frame at that end.
            frame = Add(frame, End(grid.Start, grid.End, grid.BubbleAtStart, bubble));
            frame = Add(frame, End(grid.End, grid.Start, grid.BubbleAtEnd, bubble));
        }

        foreach (var dimension in dimensions)
        {
            frame = Add(frame, dimension);
        }

        // The non-null assertion holds because the early return guarantees at least one grid was
        // added. At 1:100 the 5 mm margin adds about 1.64 ft on every side.
        return frame!.Grow(SheetFeet(MarginMm) * scale);
    }

    private static PlaneBox Add(PlaneBox? frame, PlaneBox box) =>
        frame is null ? box : frame.Union(box);

    /// <summary>
    /// One end of a grid: the point where it ends, grown into a small square when a
    /// bubble sits there, so the crop keeps the bubble clear of the frame's edge.
    /// The bubble stands beyond the grid's own end, on the line the grid runs along.
    /// </summary>
    private static PlaneBox End(Dimensions.Point2 end, Dimensions.Point2 other, bool bubbleHere, double bubble)
    {
        if (!bubbleHere)
        {
            return new PlaneBox(end.X, end.Y, end.X, end.Y);
        }

        var dx = end.X - other.X;
        var dy = end.Y - other.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);

        // A zero-length grid has no direction, so the whole bubble square is centred on the point
        // instead of pushed outward.
        if (length == 0)
        {
            return new PlaneBox(end.X, end.Y, end.X, end.Y).Grow(bubble);
        }

        // The bubble's centre sits half a bubble past the end along the grid, and the square grown
        // by half a bubble reaches from the grid's end to a full bubble beyond it.
        var offset = bubble / 2;
        var beyond = new Dimensions.Point2(
            end.X + (dx / length) * offset,
            end.Y + (dy / length) * offset);

        return new PlaneBox(beyond.X, beyond.Y, beyond.X, beyond.Y).Grow(offset);
    }
}
