using Obtalix.Core.Export;

namespace Obtalix.Core.CadSet;

/// <summary>หนึ่งแผ่นของ Export CAD — แผ่นส่งออก ขนาดแผ่น (มม.) และสเกล.</summary>
public sealed record CadSheet(ExportSheet Sheet, double WidthMm, double HeightMm, int Scale);

/// <summary>
/// ข้อมูล Export CAD หนึ่งครั้ง — แผ่นทั้งหมด ชื่อไฟล์ โฟลเดอร์ปลายทาง
/// ไฟล์ตั้งค่า .dwg และจำนวนแผ่นต่อแถว.
/// </summary>
public sealed record CadSetRequest(
    IReadOnlyList<CadSheet> Sheets,
    string BaseName,
    string Folder,
    string DwgSetup,
    int PerRow);
