namespace Obtalix.Core.GridLevels;

/// <summary>จุดในพิกัดพื้น หน่วย mm</summary>
public sealed record PointMm(double X, double Y);

/// <summary>เส้นกริด — ชื่อ และตำแหน่งเป็น mm</summary>
public sealed record AxisLine(string Name, int PositionMm);
