namespace Obtalix.Core.Dimensions;

/// <summary>
/// มิติที่ "เรา" สร้างผ่านเครื่องมือกริด — *ของเรา* ไม่ใช่มิติ native ของ Revit ที่ใคร
/// เขียนอะไรไว้.
/// </summary>
public sealed record OurGridDimension(
    string KhElementId,
    DimensionSide? Side,
    string Purpose = "grid-dimension");

/// <summary>
/// วิวที่อาจใส่มิติกริดได้: <c>GlobalId, Name, IsPlan, IsDependent, Scale</c>.
/// </summary>
public sealed record DimensionView(
    string GlobalId,
    string Name,
    bool IsPlan,
    bool IsDependent,
    int Scale);
