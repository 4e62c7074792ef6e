using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Dimensions;

/// <summary>
/// Create one linear dimension along an opening run ("ช่องเปิด") or an
/// exterior wall ("ผนังภายนอก") on its elevation. Applied by a document
/// adapter, which records the dimension and the element id we assign.
/// </summary>
public sealed record CreateWallDimensionOperation(
    string ViewGlobalId,
    string ViewName,
    WallDimensionKind Kind,
    DimensionSide Side,
    IReadOnlyList<DimensionTarget> Targets,
    Point2 Start,
    Point2 End,
    string DimensionTypeGlobalId,
    string KhElementId)
    : ChangeOperation
{
    /// <summary>
    /// The Thai label follows Kind: Openings reads "ช่องเปิด", any other kind reads "ผนังภายนอก",
    /// so a new kind would be described as an exterior wall.
    /// </summary>
    public override string Describe() =>
        $"ใส่มิติ{(Kind == WallDimensionKind.Openings ? "ช่องเปิด" : "ผนังภายนอก")} ในวิว {ViewName}";
}
