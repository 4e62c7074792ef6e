namespace Obtalix.Core.Rebar;

/// <summary>
/// The planner's answer for one footing: the cover used, the runs, the notes, the bar names the
/// file lacks and the fingerprint of everything drawn.
/// </summary>
public sealed record FrPlan(FrFooting Footing, FrCover Cover, IReadOnlyList<FrRun> Runs,
    IReadOnlyList<FrNote> Notes, IReadOnlyList<string> Missing, string Fingerprint)
{
    /// <summary>True when no note blocks and there is at least one run to make.</summary>
    public bool CanCreate => !Notes.Any(n => n.Blocking) && Runs.Count > 0;

    /// <summary>The first run of a set (and direction, when given).</summary>
    public FrRun? Run(FrSet set, FrDir? dir = null) =>
        Runs.FirstOrDefault(r => r.Set == set && (dir is null || r.Dir == dir));

    /// <summary>Bars of one set over all its runs.</summary>
    public int Count(FrSet set) => Runs.Where(r => r.Set == set).Sum(r => r.Count);
}
