namespace Obtalix.Core.Rebar;

/// <summary>
/// หนึ่ง «รูปเหล็ก» ของแคตตาล็อก — <b>ข้อมูลล้วน ไม่มี WinForms</b>
/// </summary>
/// <remarks>
/// <b>Record</b> = เทียบเท่าด้วยค่า — จับคู่ “รูปนี้คือรูปไหน” ด้วย <c>==</c> แทน index
/// </remarks>
/// <param name="Code">รหัสคงเดิม — <c>LORRIVAN_FM1</c> …</param>
/// <param name="Thai">ชื่อรูปภาษาไทย</param>
/// <param name="English">ชื่อรูปภาษาอังกฤษ</param>
/// <param name="Tie">รูปนี้คือ<b>ปลอก</b>ไหม</param>
/// <param name="Legs">จำนวนขางอของรูปนี้</param>
/// <param name="Fold">มีพับเข้าไหม</param>
public sealed record FrShape(
    string Code,
    string Thai,
    string English,
    bool Tie,
    int Legs = 0,
    bool Fold = false
)
{
    /// <summary>มุมงอปลาย (องศา) — ไม่มีในทุกรูป</summary>
    public int Hooks { get; init; }
}

/// <summary>
/// แคตตาล็อกรูปเหล็ก — ตาข่ายกับปลอก
/// </summary>
public static class FrShapes
{
    /// <summary>
    /// รูปของตาข่าย ห้ารูป: <c>FM4</c> = C-bar · <c>FM5</c> = hooked
    /// </summary>
    public static readonly IReadOnlyList<FrShape> Mesh =
    [
        new("LORRIVAN_FM1", "ตรง", "Straight", false, 0, false),
        new("LORRIVAN_FM2", "งอฉากปลายเดียว", "L-Bar", false, 1, false),
        new("LORRIVAN_FM3", "งอฉากสองปลาย", "U-Bar", false, 2, false),
        new("LORRIVAN_FM4", "ขาตั้งถึงบน พับเข้า", "C-Bar", false, 2, true),
        new("LORRIVAN_FM5", "งอปลาย 180°", "Hooked Bar", false, 0, false) { Hooks = 180 },
    ];

    /// <summary>
    /// รูปของปลอก สามรูป
    /// </summary>
    public static readonly IReadOnlyList<FrShape> Ties =
    [
        new("LORRIVAN_FT1", "ปลอกปิด", "Closed Tie", true),
        new("LORRIVAN_FT2", "ปลอกต่อทาบ", "Lap Tie", true),
        new("LORRIVAN_FT3", "ปลอก U สองชิ้นประกบ", "Twin U", true),
    ];

    /// <summary>
    /// รูปตาม<b>รหัส</b> (ไม่สนตัวพิมพ์)
    /// </summary>
    /// <remarks>
    /// ไม่พบรหัส: ขึ้นต้น <c>M_T</c> = ปลอกรูปแรก · อย่างอื่น = ตาข่ายรูปแรก
    /// </remarks>
    public static FrShape Of(string code) =>
        Mesh.Concat(Ties).FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? (code.StartsWith("M_T", StringComparison.OrdinalIgnoreCase) ? Ties[0] : Mesh[0]);
}
