namespace Obtalix.Core.Rebar;

/// <summary>
/// Result of planning a job: the cut lists to run and the demand it could not meet.
/// </summary>
public sealed record CutPlan(
    IReadOnlyList<CutPattern> Patterns,
    IReadOnlyList<CutDemand> Unfulfilled)
{
    /// <summary>
    /// A pattern with no OffcutId is cut from a new bar; Repeat counts how many bars run that same
    /// pattern.
    /// </summary>
    public int NewBars => Patterns.Where(p => p.OffcutId is null).Sum(p => p.Repeat);

    /// <summary>
    /// Each repeat of an offcut pattern consumes one leftover piece, so this counts pieces, not
    /// distinct offcuts.
    /// </summary>
    public int OffcutsUsed => Patterns.Where(p => p.OffcutId is not null).Sum(p => p.Repeat);

    /// <summary>
    /// Per-pattern lengths are for one bar, so each is multiplied by Repeat; two repeats of a 12000
    /// mm bar give 24000.
    /// </summary>
    public double InputMm => Patterns.Sum(p => p.InputMm * p.Repeat);

    public double FinishedMm => Patterns.Sum(p => p.FinishedMm * p.Repeat);

    public double TrimMm => Patterns.Sum(p => p.TrimMm * p.Repeat);

    public double LossMm => Patterns.Sum(p => p.Loss * p.Repeat);

    /// <summary>Leftover millimetres kept as offcut.</summary>
    public double KeptMm => Patterns.Where(p => p.Kept).Sum(p => p.Remainder * p.Repeat);

    /// <summary>Leftover millimetres that are not kept.</summary>
    public double ScrapMm => Patterns.Where(p => !p.Kept).Sum(p => p.Remainder * p.Repeat);

    /// <summary>Number of kept offcuts with a remaining length.</summary>
    public int KeptPieces => Patterns.Where(p => p.Kept && p.Remainder > 0).Sum(p => p.Repeat);

    /// <summary>
    /// Counts every cut piece across all repeats, so three pieces repeated four times count as
    /// twelve.
    /// </summary>
    public int Pieces => Patterns.Sum(p => p.Pieces.Count * p.Repeat);

    /// <summary>Finished steel as a share of input steel; null when there is no input.</summary>
    public double? Utilization => InputMm > 0 ? FinishedMm / InputMm : null;
}
