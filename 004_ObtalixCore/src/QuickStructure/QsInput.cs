namespace Obtalix.Core.QuickStructure;

/// <summary>ข้อมูลดิบจากโมเดล</summary>
public sealed record QsInput(
    IReadOnlyList<QsGrid> Grids,
    IReadOnlyList<QsLevel> Levels,
    IReadOnlyList<QsType> Footings,
    IReadOnlyList<QsType> Columns,
    IReadOnlyList<QsType> Beams,
    // ชิ้นงานเดิม — ไม่ถูกแตะ
    IReadOnlyList<QsExisting> Existing,
    // หมวดที่ไม่นับ
    IReadOnlyList<string> Skipped);
