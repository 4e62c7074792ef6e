/*
 * Maps each SpCategory to a Thai display label and to its Revit category name, and lists the four
 * categories in a fixed order.
 */
namespace Obtalix.Core.Sections;

/// <summary>
/// Both switches send any value other than Columns, Framing and Floors to the foundations names.
/// </summary>
public static class SpCategories
{
    /// <summary>ชื่อที่คนเห็น</summary>
    public static string Label(SpCategory c) => c switch
    {
        SpCategory.Columns => "เสา",
        SpCategory.Framing => "คาน · เหล็กรูปพรรณ",
        SpCategory.Floors => "พื้น",
        _ => "ฐานราก",
    };

    /// <summary>ชื่อหมวดหมู่ใน Revit</summary>
    public static string RevitName(SpCategory c) => c switch
    {
        SpCategory.Columns => "Structural Columns",
        SpCategory.Framing => "Structural Framing",
        SpCategory.Floors => "Floors",
        _ => "Structural Foundations",
    };

    /// <summary>ทุกกลุ่ม</summary>
    public static IReadOnlyList<SpCategory> All { get; } =
    [
        SpCategory.Columns, SpCategory.Framing, SpCategory.Floors, SpCategory.Foundations,
    ];
}
