using System.Collections.Generic;

namespace Obtalix.Core.Rebar;

/// <summary>
/// A run of evenly spaced ties that share one loop.
/// </summary>
public sealed record CrTieRun(CrSet Set, string Zone, double D, IReadOnlyList<CrPt> Loop, bool Closed,
    double Z0, int Count, double Spacing);

/// <summary>
/// Tie runs are kept apart from the bar lists and are drawn from Loop, Z0, Count and Spacing rather
/// than stored bar by bar.
/// </summary>
public sealed record CrPlan(
    CrColumn Column,
    IReadOnlyList<CrBar> Mains,
    IReadOnlyList<CrTieRun> Ties,
    IReadOnlyList<CrBar> Dowels,
    IReadOnlyList<string> Notes,
    bool StartOnCover = false,
    bool EndOnCover = false,
    bool Couplers = false);
