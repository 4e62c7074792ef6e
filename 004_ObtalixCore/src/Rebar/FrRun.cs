namespace Obtalix.Core.Rebar;

/// <summary>
/// One set of like bars: the points of each bar (footing-local), their count and spacing,
/// whether each bar closes on itself, <see cref="Along"/> (the way the bars step), the layer
/// within the set and, for ties, the corner each loop starts at.
/// </summary>
public sealed record FrRun(FrSet Set, FrDir? Dir, string Bar, double DiameterMm,
    IReadOnlyList<IReadOnlyList<FrPt>> Bars, int Count, double Spacing, bool Closed,
    FrPt Along = default, int Layer = 1, IReadOnlyList<int>? Corners = null)
{
    public string Shape { get; init; } = "";
    public FrHook HookStart { get; init; } = FrHook.None;
    public FrHook HookEnd { get; init; } = FrHook.None;

    /// <summary>Centre-line bend radius.</summary>
    public double Radius { get; init; }

    /// <summary>How many points of each bar the start and end hooks take.</summary>
    public (int, int) Hooked { get; init; }

    /// <summary>The spread rule and its asked spacing, over <see cref="Span"/>.</summary>
    public FrLayout Rule { get; init; }
    public double RuleSpacing { get; init; }
    public double Span { get; init; }

    /// <summary>The made set's role, and the mesh name its label uses; null for planned runs.</summary>
    public string? Role { get; init; }
    public string? Word { get; init; }
}
