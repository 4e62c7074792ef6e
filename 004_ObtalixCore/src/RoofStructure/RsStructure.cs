namespace Obtalix.Core.RoofStructure;

/// <summary>A presentation note tied to a sketch point.</summary>
public sealed record RsNote(bool Blocking, string Text);

/// <summary>A planar cut on one member end, in that member's own local frame.</summary>
public sealed record RsCut(RsPt At, double NX, double NY)
{
    /// <summary>The end is trimmed square at the cut in the model, not mitred by Steel.</summary>
    public bool Ended { get; init; }
}

/// <summary>A node of the build graph: a structural joint with a key and a point.</summary>
public sealed record RsNode(string Key, RsPt At);
