using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Cleanup;

/// <summary>แผนการล้าง — เป็นข้อมูลล้วน วางแผนด้วย API ใดก็ได้</summary>
/// <param name="Sheets">Sheet ที่ตรวจ — เท่ากับ 0 ถือว่าไม่รู้ ห้ามล้าง</param>
/// <param name="Delete">จะถูกลบ</param>
/// <param name="Keep">เก็บ พร้อม<b>สาเหตุ</b> — ทำให้รู้ว่าเลือกอะไร เก็บเองอะไร</param>
/// <param name="Checks">รายการที่ต้องไปถามใน Revit ก่อนลบ</param>
/// <remarks>
/// เราตัดสิน<b>เอง</b>จาก JSON ของ Sheet — ปลอดภัยกว่าเทียบจำนวนวิวก่อน/ลบ/หลัง
/// เพราะ Revit ลบ<b>ชิ้นงานในวิว</b>ตามไปกับการลบวิวได้ และเราสกัดมาเฉพาะที่รู้แน่
/// </remarks>
public sealed record CleanupPlan(
    int Sheets,
    IReadOnlyList<CleanupItem> Delete,
    IReadOnlyList<KeptItem> Keep,
    IReadOnlyList<CleanupCheck> Checks)
{
    /// <summary>ไม่รู้ว่า Sheet อยู่ไหน — ห้ามปล่อยปุ่มล้าง</summary>
    public bool NoSheets => Sheets == 0;

    /// <summary>รายการที่ผู้ใช้ยังเลือกลบอยู่ — สิ่งเดียวที่ผ่านการยืนยัน</summary>
    public IReadOnlyList<CleanupItem> Approved => Delete.Where(item => item.Checked).ToList();

    /// <summary>จำนวนที่เลือกลบ จำแนกตามกลุ่ม</summary>
    public int Count(CleanupGroup group) => Delete.Count(item => item.Checked && item.Group == group);
}
