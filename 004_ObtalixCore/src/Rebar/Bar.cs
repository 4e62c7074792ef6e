using System.Collections.Generic;

namespace Obtalix.Core.Rebar;

/// <summary>
/// Coordinates in the same millimetre units as the hook lengths and tie spacing.
/// </summary>
public readonly record struct BmPt(double X, double Y, double Z);

// A longitudinal bar run: used by the renderer (hook direction) and the bender
// schedule (section list + hooks). Span = 0-based column span = segment index.
public sealed record BmBar(BmSet Set, double D, IReadOnlyList<BmPt> Points, int Span) {
  // U-hook lengths (mm). Null = no hook.
  public double? StartHook { get; init; }
  /// <summary>
  /// Sits alongside StartHook; either end can have a hook, both, or neither.
  /// </summary>
  public double? EndHook { get; init; }

  /// <summary>
  /// Default 1 puts a bar in the inner layer until the builder sets otherwise.
  /// </summary>
  public int Row { get; init; } = 1;             // 1 = inner (first checked) layer, 2 = next layer out
  /// <summary>
  /// Both flags default true, so an unchanged bar runs the full length from face to end.
  /// </summary>
  public bool FromStart { get; init; } = true;   // start at the beam face (vs LD from the column face)
  public bool ToEnd { get; init; } = true;       // run to the beam end (false = ends at the column face)

  // Continuous-lap flag: bar laps to the next bar in its set.
  public bool LapsNext { get; init; }
}

// A stirrup/tie row at columns span..span+1, pitched Spacing from X0.
// Spacing==0/Count==1 → one row.
public sealed record BmTieRun(
    int Span, string Zone, double D, IReadOnlyList<BmPt> Loop, double X0, int Count, double Spacing,
    BmSet Set = BmSet.Ties, bool Closed = true) {
  /// <summary>
  /// Runs that share a key end up in one stirrup polyline; leaving it unset puts them all in S0.
  /// </summary>
  public string Key { get; init; } = "S0";   // stirrup polyline-split key
}
