namespace Obtalix.Core.Truss;

/// <summary>The whole truss: solved geometry, member topology, and any issues found.</summary>
public sealed record TrussModel(TrussGeometry Geometry, IReadOnlyList<TrussNode> Nodes,
    IReadOnlyList<TrussMember> Members, IReadOnlyList<TrussIssue> Issues)
{
    /// <summary>
    /// Throws when no node has the given id; the first match wins if ids repeat.
    /// </summary>
    public TrussNode Node(string id) => Nodes.First(n => n.Id == id);
    /// <summary>
    /// Straight distance between the two end joints, e.g. joints at (0,0) and (3,4) give 5.
    /// </summary>
    public double Length(TrussMember m)
    {
        var a = Node(m.A); var b = Node(m.B);
        return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    }
}
