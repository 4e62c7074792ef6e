namespace Obtalix.Core.RoofStructure;

/// <summary>The planner's whole answer for one roof at one elevation: what's in it, what fingerprint to write back,
/// and the notes.</summary>
public sealed record RsPlan(IReadOnlyList<RsEdge> Edges, IReadOnlyList<RsMember> Members,
    IReadOnlyList<RsNode> Nodes, IReadOnlyList<RsNote> Notes, string Fingerprint)
{
    /// <summary>True when there are no blocking notes and there's at least one member to make.</summary>
    public bool CanCreate { get => !Notes.Any(n => n.Blocking) && ToMake.Any(); }
    /// <summary>The members that would actually be created (not the ones you've unchecked).</summary>
    public IEnumerable<RsMember> ToMake { get => Members.Where(m => !m.Skipped); }
    /// <summary>Count of one kind of member, skipped or live.</summary>
    public int Count(RsRole role, bool skipped = false) { return Members.Count(m => m.Role == role && m.Skipped == skipped); }
    /// <summary>Total length of one kind of member, live only.</summary>
    public double TotalLengthMm(RsRole role) { return Members.Where(m => m.Role == role && !m.Skipped).Sum(m => m.Length); }
    /// <summary>How much every plate gets lifted over the plan.</summary>
    public double RoofLiftMm { get; init; }
}
