namespace Obtalix.Core.Rebar;

/// <summary>A remembered offcut - leftovers written back as real stock.</summary>
public sealed record CutOffcut(string Id, string Group, double LengthMm, int Quantity);

/// <summary>Cutting settings: the stock to cut from, trims, saw width and the offcut rule.</summary>
public sealed record CutSettings(
    IReadOnlyList<CutStock> Stock,
    double StartTrim = 0,
    double EndTrim = 0,
    double Kerf = 0,
    double KeepOffcut = 500,
    CutGoal Goal = CutGoal.FewestBars,
    IReadOnlyList<CutOffcut> Offcuts = null)
{
    /// <summary>Shop practice: 10 m + 12 m bars, 3 mm saw, no trims, keep offcuts of 500+ mm,
    /// fewest bars.</summary>
    public static CutSettings Default { get; } = new(new[] { new CutStock(10_000), new CutStock(12_000) }, Kerf: 3);
}

/// <summary>One piece the optimiser wants cut.</summary>
public sealed record CutPiece(string Code, double LengthMm, double From, double To);

/// <summary>
/// One saw <b>unit</b> - a cutting block cut from one input (offcut, or new stock) that carries
/// the pieces laid along it, together with its cuts, trim, loss and remainder.
/// </summary>
public sealed record CutPattern(
    string Id,
    string Group,
    double InputMm,
    string OffcutId,
    IReadOnlyList<CutPiece> Pieces,
    int Cuts,
    double TrimMm,
    double Loss,
    double Remainder,
    bool Kept,
    int Repeat,
    IReadOnlyList<IReadOnlyList<string>> Demands)
{
    /// <summary>Length covered by this unit once - every piece end to end.</summary>
    public double FinishedMm => Pieces.Sum(p => p.LengthMm);
}
