namespace Obtalix.Core.Sheets;

/// <summary>
/// The layouts every user starts with, on the drawing area of an A1 sheet left of its titleblock
/// strip: 2.4 × 1.75 ft from (0.1, 0.1), in sheet feet.
/// </summary>
public static class SheetLayoutTemplates
{
    private const double Left = 0.1, Bottom = 0.1, Width = 2.4, Height = 1.75;

    public static IReadOnlyList<SheetLayoutTemplate> BuiltIn { get; } =
    [
        new("1 วิว เต็มแผ่น", Grid(1, 1)),
        new("2 วิว ซ้าย-ขวา", Grid(2, 1)),
        new("4 วิว 2×2", Grid(2, 2)),
    ];

    /// <summary>Equal frames, filled left to right, top row first.</summary>
    private static IReadOnlyList<LayoutFrame> Grid(int columns, int rows) =>
        Enumerable.Range(0, columns * rows)
            .Select(i => new LayoutFrame(
                Left + i % columns * Width / columns,
                Bottom + (rows - 1 - i / columns) * Height / rows,
                Width / columns,
                Height / rows))
            .ToList();
}
