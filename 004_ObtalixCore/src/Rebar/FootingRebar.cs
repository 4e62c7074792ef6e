
/*
 * Describes the rebar layout of footings. FoType holds one footing mark's bottom and top layers,
 * ring, middle, head and band bars, pattern and optional vertical bars, and Default builds a
 * starting preset for each kind. FootingRebarSettings holds the list of types and the cover
 * strings, finds a type by mark and issues the next free "F" mark.
 */
namespace Obtalix.Core.Rebar;

/// <summary>เหล็กฐานราก</summary>
public sealed record FoBand(bool On, FtBar Bar, int Count, double HookStart = 0, double HookEnd = 0, bool BySpacing = false, double Spacing = 100);

/// <summary>
/// ฐานราก — เหล็กก้น+เหล็กยอด บน/ล่าง (× ปลาย ชนหน้า/ครบระยะฝัง/แอล) | เหล็กรวบ 3 ด้าน
/// | เหล็กกลาง (ระหว่างเสา) | เหล็กหัว | เหล็กฐาน | เหล็กตั้ง
/// </summary>
public sealed record FoType(
    string Mark,
    FoKind Kind,
    SbLayer BottomX, SbLayer BottomY, FoEnd BottomEnd,
    SbLayer TopX, SbLayer TopY, FoEnd TopEnd,
    FoRing Ring,
    FoMid Mid,
    FoHead Head,
    FoBand Band,

    /// <summary>แพตเทิร์นฐาน</summary>
    FoPattern Pattern = FoPattern.Parallel,
    /// <summary>เหล็กตั้ง (null = off)</summary>
    FoVertical? Vertical = null)
{
    /// <summary>เหล็กตั้งที่ใช้จริง (รองรับ json เก่าที่ยังไม่มีฟิลด์ Vertical)</summary>
    public FoVertical Verticals => Vertical ?? FoVertical.Off;

    public static FoType Default(string mark, FoKind kind)
    {
        var db16 = new FtBar("DB", 16);
        var db12 = new FtBar("DB", 12);
        var rb9 = new FtBar("RB", 9);
        // The flag picks the preset: triangular gets DB12 at 200 with the bottom layers off, the
        // band on and a Fan pattern; any other kind gets DB16 at 150 with the bottom layers on,
        // the band off and a Parallel pattern.
        bool tri = kind == FoKind.Triangular;
        return new FoType(
            mark, kind,
            new SbLayer(!tri, tri ? db12 : db16, tri ? 200 : 150, 0, 0), new SbLayer(!tri, tri ? db12 : db16, tri ? 200 : 150, 0, 0), FoEnd.ToFace,
            new SbLayer(On: false, db12, 200, 0, 0), new SbLayer(On: false, db12, 200, 0, 0), FoEnd.Leg,
            new FoRing(true, rb9, 3, false, 200),                 // 3 ด้าน (เสมอ ไม่มีเลือก)
            new FoMid(false, db12, 300, 1, 0, 0, false, 5),    // ระยะหลวม 5
            new FoHead(false, db12, 100, 1.5, 0, 0, false, 4),    // ระยะหลวม 1.5
            new FoBand(tri, db16, 4, 0, 0, false, 100),          // 4 ชั้น
            tri ? FoPattern.Fan : FoPattern.Parallel,
            FoVertical.Off);
    }

    /// <summary>
    /// Every kind other than Triangular gets the rectangular name.
    /// </summary>
    public static string KindName(FoKind kind) => kind == FoKind.Triangular ? "ฐานรากสามเหลี่ยม" : "ฐานรากสี่เหลี่ยม";

    /// <summary>ชื่อฐานราก EN</summary>
    public static string KindEnglish(FoKind kind) => kind == FoKind.Triangular ? "Triangular Footing" : "Rectangular Footing";
}

/// <summary>ชุดแบบ+เหล็กที่ใช้กับฐานราก</summary>
public sealed record FootingRebarSettings(
    IReadOnlyList<FoType> Types,
    string Cover = null,       // null → คงค่า(default/เก่า)
    string CoverBottom = null,
    string CoverOther = null)
{
    /// <summary>
    /// Exact, case-sensitive match on Mark; returns null when no type matches.
    /// </summary>
    public FoType Of(string mark) => Types.FirstOrDefault(t => t.Mark == mark);
    /// <summary>
    /// Marks that are "F" plus an integer give that number and all others give 0; the largest plus
    /// one is used, so F1, F3 and G7 give "F4", and an empty list gives "F1".
    /// </summary>
    public string NewMark() =>
        "F" + (Types.Select(t => t.Mark.StartsWith('F') && int.TryParse(t.Mark[1..], out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
}
