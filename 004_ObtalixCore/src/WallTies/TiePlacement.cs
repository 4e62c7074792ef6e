namespace Obtalix.Core.WallTies;

/// <summary>
/// ชิ้นเอ็นที่ "วางได้แล้ว" — กึ่ง-ญาติ (<paramref name="Member"/>) ผูกกับกำแพง (<paramref name="WallId"/>) ที่มีอยู่จริง
/// พร้อมตำแหน่ง/ขนาด/มุม (global feet) สำหรับให้ Revit `NewFamilyInstance` แบบ FreeHosted.
/// </summary>
public sealed record TiePlacement(
    TieMember Member,
    string WallId,
    double StartX, double StartY, double StartZ,
    double EndX, double EndY, double EndZ,
    double WidthMm,
    double DepthMm,
    double AngleRad);
