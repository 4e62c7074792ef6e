using Obtalix.Core.Abstractions;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.Drafting;

/// <summary>A style, not a path — so no OS file picker enters the picture.</summary>
public sealed record LayerLineStyle(
    string Name, byte R, byte G, byte B, int Weight, LayerDash Dash = LayerDash.Solid, double DashMm = 0, double GapMm = 0);

public sealed record LayerFill(string Name, byte R, byte G, byte B);                 // area FILL = an .lfg style

/// <summary>SERVER-derived removal, the same discipline as <c>DeleteDrawingOperation</c>: the layer and every source
/// are named, so another editor's drawing can't be swept away by a layer name they share.</summary>
public sealed record ClearLayerOperation(
    string Layer, string ViewId, IReadOnlyList<string> Sources) : ChangeOperation
{
    public override string Describe() => $"ลบของเดิม {Sources.Count} ส่วน";

    /// <summary>
    /// Records compare lists by reference, so sources are compared item by item here to make equal
    /// removals match.
    /// </summary>
    public bool Equals(ClearLayerOperation? other) =>
        other is not null && Layer == other.Layer && ViewId == other.ViewId && Sources.SequenceEqual(other.Sources);

    /// <summary>
    /// The hash uses only the source count, which stays consistent with Equals because equal lists
    /// have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Layer, ViewId, Sources.Count);
}

public sealed record DrawLayerLinesOperation(
    string Layer, string ViewId, string Source,
    IReadOnlyList<IReadOnlyList<Pt>> Lines, LayerLineStyle Style,
    bool Smooth = false,
    LayerOrder Order = LayerOrder.AsMade) : ChangeOperation
{
    public override string Describe() => $"วาดเส้น {Style.Name}";

    /// <summary>
    /// Each line's points are compared in order, so the same lines in another order or direction
    /// count as a different operation.
    /// </summary>
    public bool Equals(DrawLayerLinesOperation? other) =>
        other is not null && Layer == other.Layer && ViewId == other.ViewId && Source == other.Source
        && Style == other.Style && Smooth == other.Smooth && Order == other.Order
        && Lines.Count == other.Lines.Count && Lines.Zip(other.Lines).All(p => p.First.SequenceEqual(p.Second));

    /// <summary>
    /// Lines are left out of the hash because their equality is by content, and Style is a record
    /// compared by value.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Layer, ViewId, Source, Style);
}
