/*
 * Immutable options for extra top, inner and bottom bar rows, with angles and fractions defaulting
 * to zero or fixed values. The inner row's on flag, bar and count each fall back to the top row's
 * value when left null.
 */
namespace Obtalix.Core.Rebar;


public sealed record BmExtra(
    bool TopOn, FtBar TopBar, int TopCount, int TopRow,
    double InteriorFrac, double EndFrac,
    bool BottomOn, FtBar BottomBar, int BottomCount, int BottomRow,
    double CutFrac,
    double EndCutFrac = 0.125,
    double CantileverBack = 1.5,
    double TopStartAngle = 0,
    double TopEndAngle = 0,
    double BottomStartAngle = 0,
    double BottomEndAngle = 0,
    double TopInnerStartAngle = 0,
    double TopInnerEndAngle = 0,
    FtBar TopInnerBar = null,
    int? TopInnerCount = null)
{
    public bool? TopInnerOn { get; init; }

    /// <summary>
    /// An explicit false in TopInnerOn turns the inner row off even when TopOn is true.
    /// </summary>
    public bool InnerOn => TopInnerOn ?? TopOn;

    // Rows can be laid out by spacing rather than by a count.
    public bool TopBySpacing { get; init; }
    public double TopSpacing { get; init; } = 60;
    public bool InnerBySpacing { get; init; }
    public double InnerSpacing { get; init; } = 60;
    public bool BottomBySpacing { get; init; }
    public double BottomSpacing { get; init; } = 60;

    public FtBar InnerBar => TopInnerBar ?? TopBar;
    public int InnerCount => TopInnerCount ?? TopCount;
}
