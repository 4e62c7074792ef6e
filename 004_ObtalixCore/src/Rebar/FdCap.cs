namespace Obtalix.Core.Rebar;

/// <summary>
/// Central rebar layout input of one pile cap: outline, thickness, piles and concrete covers.
/// </summary>
/// <param name="Outline">Cap outline (any simple polygon in the cap frame).</param>
/// <param name="Piles">Piles in the cap frame.</param>
public sealed record FoCap(IReadOnlyList<FoXY> Outline, double Thickness,
                           IReadOnlyList<FoPile> Piles,
                           double CoverTop = 50, double CoverBottom = 75, double CoverSide = 75)
{
    /// <summary>Same cover on all three sides (panel-style override).</summary>
    public FoCap WithCover(double? mm) => WithCover(mm, mm, mm);

    /// <summary>
    /// Null leaves that cover unchanged; when all three are null the same instance is returned
    /// instead of a copy.
    /// </summary>
    public FoCap WithCover(double? top, double? bottom, double? side)
        => (top is null && bottom is null && side is null) ? this
         : this with { CoverTop = top ?? CoverTop, CoverBottom = bottom ?? CoverBottom,
                       CoverSide = side ?? CoverSide };

    /// <summary>
    /// Any outline that does not have exactly four vertices counts as triangular, so polygons with
    /// five or more vertices also report true.
    /// </summary>
    public bool Triangular => Outline.Count != 4;
}

/// <summary>
/// Ring bars. <see cref="Count"/> gives the number of rings; when <see cref="BySpacing"/>
/// is set, <see cref="Spacing"/> is used instead.
/// </summary>
public sealed record FoRing(bool On, FtBar Bar, int Count, bool BySpacing = false, double Spacing = 200);

/// <summary>Intermediate layers, laid out by spacing or, when <see cref="ByCount"/> is set, by count.</summary>
public sealed record FoMid(bool On, FtBar Bar, double Spacing, int Layers,
                           double HookStart = 0, double HookEnd = 0, bool ByCount = false, int Count = 5);

/// <summary>
/// Bars at the pile heads, laid out by spacing or, when <see cref="ByCount"/> is set, by count.
/// </summary>
public sealed record FoHead(bool On, FtBar Bar, double Spacing, double Size,
                            double HookStart = 0, double HookEnd = 0, bool ByCount = false, int Count = 4);

/// <summary>
/// Vertical bars at the cap, split into a short and a long bar specification.
/// </summary>
public sealed record FoVertical(BarSpec Short, BarSpec Long)
{
    /// <summary>
    /// The vertical set counts as on when either the short or the long bars are on.
    /// </summary>
    public bool On => Short.On || Long.On;
    /// <summary>
    /// Default with both short and long bars switched off, so vertical bars are laid out only when
    /// a caller supplies enabled specs.
    /// </summary>
    public static readonly FoVertical Off = new(new(false, new FtBar("DB", 12), false, 200, 5, 90, 90),
                                                new(false, new FtBar("DB", 12), false, 200, 5, 90, 90));
}
