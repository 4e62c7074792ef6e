namespace Obtalix.Core.Rebar;

/// <summary>
/// One direction of a mesh: the bar, the spread rule with its spacing and count, the end hooks
/// and the shape. A leg or fold of 0 is worked out by the planner.
/// </summary>
public sealed record FrLayer(string Bar, FrLayout Layout, double Spacing, int Count,
    FrHook Start, FrHook End, string Shape = "LORRIVAN_FM1", double LegMm = 0, double FoldMm = 0);
