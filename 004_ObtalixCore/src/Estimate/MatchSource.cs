namespace Obtalix.Core.Estimate;

/// <summary>Where a match row's code comes from: the project's saved answer, the set's remembered one, the AI, a suggestion, or nowhere.</summary>
public enum MatchSource
{
    None,
    Saved,
    Remembered,
    Ai,
    Guess,
}
