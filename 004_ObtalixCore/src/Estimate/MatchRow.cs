using System.Collections.Generic;
using Obtalix.Core.Estimate.Readiness;

namespace Obtalix.Core.Estimate;

/// <summary>
/// One row of a proposed dictionary extension: a family/type found in the
/// estate, its code, and the join key it would take.
/// </summary>
public sealed record MatchRow(
    string Key,
    string Code,
    string Label,
    string Category,
    int Types,
    int Elements,
    string Lorrivan,
    MatchSource Source,
    string Confidence,
    IReadOnlyList<TypeCheck> Checks)
{
    /// <summary>Whether the row's <see cref="MatchSource"/> confirms the extension.</summary>
    public bool Confirmed => Source is MatchSource.Saved or MatchSource.Remembered;
}
