namespace Obtalix.Core.RoofStructure;

/// <summary>
/// หนึ่งรูปในรูปตัดโครงหลังคา — จุดในระนาบรูปตัด (u ตามแนวตัด, z สูง, มม.) ของชิ้นบทบาท
/// <see cref="Role"/> (null = ไม่ใช่ชิ้นที่สร้าง), ปิดรูปหรือไม่, ป้ายชื่อ และ
/// <see cref="Reference"/> = เส้นอ้างอิง (เสาเดิม, CL สัน) ไม่ใช่ของใหม่
/// </summary>
public sealed record RsShape(RsRole? Role, IReadOnlyList<(double U, double Z)> Points, bool Closed,
    string? Label = null, bool Reference = false);
