using System.Text.Json;

namespace Obtalix.Core.Rebar;

/// <summary>
/// หนึ่ง kind ของรายละเอียดเหล็ก (ดู <see cref="DetailKinds.Catalog"/>) — ชื่อกลุ่ม
/// ใน JSON ของฟิกส์ = <see cref="Key"/> และ <see cref="Name"/>
/// </summary>
/// <remarks>
/// <see cref="Scale"/> คือ scale ตั้งต้นของ kind
/// </remarks>
public sealed record DlKind(string Key, string Name, int Scale);

/// <summary>หนึ่งกล่องของ layout — ตำแหน่งและขนาดของ kind หนึ่งบนแผ่น</summary>
/// <param name="Steps">บันไดจัด scale ของ kind นี้ (มาจาก JSON — <c>"steps"</c>); null = ไม่กำหนด</param>
/// <param name="ViewTemplate">view template ของ kind — null = ไม่กำหนด</param>
public sealed record DlBlock(string Kind, double X, double Y, double W, double H,
                             int Scale = 0,
                             IReadOnlyList<int>? Steps = null, string? ViewTemplate = null)
{
    /// <summary>
    /// Right and Top are derived from the stored origin and size, so moving a block only needs X
    /// and Y changed.
    /// </summary>
    public double Right => X + W;
    public double Top => Y + H;
}

/// <summary>
/// layout model (immutable) — ชื่อแผ่น, title block, ขนาดแผ่น, grid และกล่องของแต่ละ kind
/// </summary>
public sealed record DlLayout(DlWork Work, string Name, string TitleBlock, double SheetW, double SheetH,
                              double Grid, IReadOnlyList<DlBlock> Blocks)
{
    /// <summary>
    /// The first block with a matching kind wins, so a duplicate kind in the list is ignored. Null
    /// when no block matches; the comparison is exact and case-sensitive.
    /// </summary>
    public DlBlock? Of(string kind) => Blocks.FirstOrDefault(b => b.Kind == kind);
}
