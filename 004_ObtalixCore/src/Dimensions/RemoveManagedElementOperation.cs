using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Dimensions;

/// <summary>
/// Remove a plugin-owned element (a previous dimension or label) by id. Applied
/// by a document adapter.
/// </summary>
public sealed record RemoveManagedElementOperation(
    string ViewGlobalId,
    string ViewName,
    string KhElementId,
    string Purpose = "grid-dimension") : ChangeOperation
{
    /// <summary>
    /// Purpose picks the message; any value not listed here, including the "grid-dimension"
    /// default, is described as an old grid dimension.
    /// </summary>
    public override string Describe() => Purpose switch
    {
        "wall-dimension" => $"ลบมิติผนังเดิมในวิว {ViewName}",
        "site-area-label" or "site-side-label" => $"ลบป้ายผังบริเวณเดิมในวิว {ViewName}",
        _ => $"ลบมิติกริดเดิมในวิว {ViewName}",
    };
}
