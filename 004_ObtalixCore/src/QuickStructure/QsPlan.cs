namespace Obtalix.Core.QuickStructure;

/// <summary>Conseil, bloquant ou non.</summary>
public sealed record QsNote(bool Blocking, string Text);

/// <summary>Dimensions d'un niveau. ReduceMm = retrait du contour des colonnes
/// au dessus.</summary>
public sealed record QsLevelPlan(QsLevel Level, double ReduceMm, double TopMm, double NodeMm);

/// <summary>Grille dessinee : points, niveaux, noeuds, membres et conseils.</summary>
public sealed record QsPlan(IReadOnlyList<QsPoint> Points, IReadOnlyList<QsLevelPlan> Levels, double BaseZ,
    IReadOnlyList<QsNode> Nodes, IReadOnlyList<QsMember> Members, IReadOnlyList<QsNote> Notes, string Fingerprint)
{
    /// <summary>
    /// Creation needs no blocking note and at least one member not skipped; an empty member list,
    /// or one where every member is skipped, always yields false.
    /// </summary>
    public bool CanCreate => !Notes.Any(n => n.Blocking) && ToMake.Any();

    public IEnumerable<QsMember> ToMake => Members.Where(m => !m.Skipped);

    /// <summary>
    /// With the default, skipped members are excluded; pass true to count only the skipped ones of
    /// that kind.
    /// </summary>
    public int Count(QsKind kind, bool skipped = false) => Members.Count(m => m.Kind == kind && m.Skipped == skipped);
}
