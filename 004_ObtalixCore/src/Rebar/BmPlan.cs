namespace Obtalix.Core.Rebar;

/// <summary>
/// A line together with its bars, tie runs and notes.
/// </summary>
public sealed record BmPlan(
    BmLine Line,
    IReadOnlyList<BmBar> Bars,
    IReadOnlyList<BmTieRun> Ties,
    IReadOnlyList<string> Notes);
