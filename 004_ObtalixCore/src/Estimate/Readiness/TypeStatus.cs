namespace Obtalix.Core.Estimate.Readiness;

/// <summary>Where a type's assembly code stands: ready, right but with no WBS, wrong, or missing (the BOQ guesses from its category).</summary>
public enum TypeStatus
{
    Ready,
    NoWbs,
    Wrong,
    Guess,
}
