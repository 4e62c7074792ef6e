/*
 * Immutable change operations for drafting on a layer within a view: filling an area bounded by
 * point loops, placing a symbol, text label or reference image, and reloading an image by path,
 * each with a short Thai Describe label.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Setup;
using Obtalix.Core.SitePlan;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.Drafting;

/// <summary>วาดพื้น - area fill with holes and/or islands.</summary>
public sealed record DrawLayerAreaOperation(string Layer, string ViewId, string Source,
    IReadOnlyList<IReadOnlyList<Pt>> Loops, LayerFill Fill, LayerLineStyle Edge,
    LayerOrder Order = LayerOrder.AsMade) : ChangeOperation
{
    public override string Describe() => $"วาดพื้น {Fill.Name}";
    /// <summary>
    /// Loops are compared point by point because list equality would match only the same instance,
    /// and the count check comes first because Zip stops at the shorter list.
    /// </summary>
    public bool Equals(DrawLayerAreaOperation? other)
    {
        return other is not null && Layer == other.Layer && ViewId == other.ViewId && Source == other.Source
               && Fill == other.Fill && Edge == other.Edge && Order == other.Order
               && Loops.Count == other.Loops.Count && Loops.Zip(other.Loops).All(p => p.First.SequenceEqual(p.Second));
    }
    /// <summary>
    /// Hashes only fields that Equals also compares, so equal operations hash alike even though
    /// loops are left out.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Layer, ViewId, Source, Fill);
}

/// <summary>วางสัญลักษณ์ - symbol at an anchor.</summary>
public sealed record PlaceLayerSymbolOperation(string Layer, string ViewId, string Source, string FamilyName, Pt At)
    : ChangeOperation
{
    public override string Describe() => $"วางสัญลักษณ์ {FamilyName}";
}

/// <summary>เขียน - label line at a point.</summary>
public sealed record PlaceLayerTextOperation(string Layer, string ViewId, string Source, FormattedLabel Text,
    Pt At, double AngleDeg, LayerTextAlign Align, TextRole Role) : ChangeOperation
{
    /// <summary>
    /// Carriage returns in the label become spaces in the description.
    /// </summary>
    public override string Describe() => $"เขียน {Text.Text.Replace('\r', ' ')}";
}

/// <summary>วางภาพอ้างอิง - reference image anchored at its centre.</summary>
public sealed record PlaceLayerImageOperation(string Layer, string ViewId, string Path, Pt Centre, double WidthMm)
    : ChangeOperation
{
    public override string Describe() => "วางภาพอ้างอิง";
}

public sealed record ReloadLayerImageOperation(string Layer, string ViewId, string Path) : ChangeOperation
{
    public override string Describe() => "ปรับความโปร่งภาพอ้างอิง";
}
