namespace Obtalix.Core.Legends;

/// <summary>
///     The standard paper sizes a legend's page can be set to, and the name
///     offered for a size of one's own.
/// </summary>
public static class LegendPapers
{
    /// <summary>
    /// Widths and heights are in portrait order, in millimetres; a landscape page swaps them.
    /// </summary>
    public static IReadOnlyList<LegendPaper> Standard { get; } =
        [new("A1", 841, 594), new("A2", 594, 420), new("A3", 420, 297), new("A4", 297, 210)];

    /// <summary>
    /// The name offered after the standard sizes for a page of one's own size.
    /// </summary>
    public const string Custom = "ตั้งเอง";

    public static IReadOnlyList<string> Names { get; } = [.. Standard.Select(paper => paper.Name), Custom];
}

/// <summary>A named paper size, in millimetres of paper, the same unit
///     <see cref="LegendLayout" />'s legend is laid out in.</summary>
public sealed record LegendPaper(string Name, double WidthMm, double HeightMm);
