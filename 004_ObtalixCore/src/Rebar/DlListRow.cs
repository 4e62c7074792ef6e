namespace Obtalix.Core.Rebar;

/// <summary>One partition of one work, as the work list shows it — enough
/// that no caller reaches back into the drawing's drafting graph for a
/// number, a flag or a label.</summary>
public sealed record DlListRow(DlWork Work,
    string Partition,
    string Sheet,
    string Name,
    string Sub,
    string Anchor,
    int Scale,
    FdStatus Status,
    string StandIn,
    IReadOnlyList<string> Changes,
    DateTime? MadeAt,
    bool CanUpdate,
    string Layout)
{
    /// <summary>
    /// The work and partition joined by a bar, such as "Beam|A", identify a row in the list.
    /// </summary>
    public string Key => $"{Work}|{Partition}";
}
