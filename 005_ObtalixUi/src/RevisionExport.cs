namespace Obtalix.Ui;

/// <summary>
/// ข้อมูลส่งออกแบบแก้ไข: เลข Rev ของรอบนั้น และชีตที่ติ๊กไว้ก่อนในหน้าต่างเลือกแผ่น
/// </summary>
public sealed record RevisionExport(
    string Number,
    IReadOnlySet<string> SheetGlobalIds);
