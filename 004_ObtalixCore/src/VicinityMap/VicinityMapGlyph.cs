using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>ส่วนประกอบ 1 ชิ้นของสัญลักษณ์</summary>
public abstract record GlyphPart;

/// <summary>รูปหลายเหลี่ยม: ขอบนอก Outer และรู Holes</summary>
public sealed record GlyphPolygon(IReadOnlyList<Pt> Outer,
                                  IReadOnlyList<IReadOnlyList<Pt>> Holes)
    : GlyphPart
{
    /// <summary>
    /// Shorthand for a shape with no holes; Holes is always an empty list here.
    /// </summary>
    public GlyphPolygon(params Pt[] outer) : this(outer, []) { }   // รูปทรงทั่วไป ไม่มีรู
}

/// <summary>วงกลมทึบ — จุดศูนย์กลาง + รัศมี</summary>
public sealed record GlyphDisc(Pt Centre, double Radius) : GlyphPart;

/// <summary>เส้นโพลีไลน์</summary>
public sealed record GlyphStroke(IReadOnlyList<Pt> Points) : GlyphPart;

/// <summary>โค้ง — ผ่าน Start→Mid→End</summary>
public sealed record GlyphArc(Pt Start, Pt Mid, Pt End) : GlyphPart;
