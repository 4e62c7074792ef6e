using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Dimensions;

/// <summary>
/// <b>วาดมิติ</b> ผ่านเครื่องมือกริดในวิวที่ระบุ — ทีละช่องหรือระยะรวม.
/// </summary>
public sealed record CreateGridDimensionOperation(
    string ViewGlobalId,
    string ViewName,
    DimensionKind Kind,
    DimensionSide Side,
    IReadOnlyList<string> GridGlobalIds,
    Point2 Start,
    Point2 End,
    string DimensionTypeGlobalId,
    string KhElementId) : ChangeOperation
{
    /// <summary>
    /// Only Chain reads as gap by gap; every other Kind value, including any added later, is
    /// described as an overall run, and ViewName is shown unquoted.
    /// </summary>
    public override string Describe() =>
        $"ใส่มิติกริด" + (Kind == DimensionKind.Chain ? "ทีละช่อง" : "ระยะรวม") +
        $" ในวิว {ViewName}";
}
