namespace Obtalix.Core.Permits;

/// <summary>
/// PdfBox — พิกัด PDF (origin ล่างซ้าย) ของกล่องบนแบบพิมพ์
/// </summary>
public readonly record struct PdfBox(double X1, double Y1, double X2, double Y2)
{
    /// <summary>
    /// With the origin at the bottom left, Width and Height are positive only when X2 &gt; X1 and
    /// Y2 &gt; Y1. For example, a box from (100, 700) to (250, 715) is 150 wide and 15 high.
    /// </summary>
    public double Width => X2 - X1;
    public double Height => Y2 - Y1;
}

/// <summary>
/// ช่องบนแบบพิมพ์ — หน้า กล่อง ชนิด และแหล่งค่าที่ลง
/// </summary>
public sealed record FormSlot(
    string Id,
    int Page,
    PdfBox Box,
    SlotKind Kind,
    string Source,
    string? CheckWhen = null,
    BlankAs Blank = BlankAs.Missing,
    SlotCondition? OnlyWhen = null);
