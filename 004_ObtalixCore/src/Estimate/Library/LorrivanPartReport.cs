using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// <b>One LORRIVAN table's changes</b> across a revision: the part a change belongs under, with its
/// title, its size, and the changes themselves.
/// </summary>
public sealed record LorrivanPartReport(LorrivanPart Part, string Title, string Size,
    IReadOnlyList<LorrivanChange> Changes)
{
    /// <summary>Codes added in this revision.</summary>
    public int Added => Changes.Count(c => c.Kind == LorrivanChangeKind.Added);

    /// <summary>Codes edited in this revision.</summary>
    public int Edited => Changes.Count(c => c.Kind == LorrivanChangeKind.Edited);

    /// <summary>Codes retired in this revision.</summary>
    public int Retired => Changes.Count(c => c.Kind == LorrivanChangeKind.Retired);
}
