using Obtalix.Core.Online;

namespace Obtalix.Ui;

/// <summary>Which picture a family category of the online library gets, read from its name.</summary>
internal static class FamilyCategoryIcon
{
    /// <summary>The first icon whose words the name holds, Thai or English; otherwise the generic box.</summary>
    public static CategoryIcon For(string name)
    {
        foreach (var (icon, words) in Words)
            if (words.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase))) return icon;
        return CategoryIcon.Generic;
    }

    private static readonly (CategoryIcon Icon, string[] Words)[] Words =
    [
        (CategoryIcon.Door, ["ประตู", "door"]),
        (CategoryIcon.Window, ["หน้าต่าง", "window"]),
        (CategoryIcon.Lighting, ["โคม", "ไฟส่องสว่าง", "light"]),
        (CategoryIcon.Electrical, ["ไฟฟ้า", "ปลั๊ก", "สวิตช์", "electric"]),
        (CategoryIcon.Plumbing, ["สุขภัณฑ์", "ห้องน้ำ", "ประปา", "plumb", "sanitary", "bath"]),
        (CategoryIcon.Mechanical, ["แอร์", "ปรับอากาศ", "mechanical", "hvac"]),
        (CategoryIcon.Stair, ["บันได", "stair"]),
        (CategoryIcon.Structure, ["โครงสร้าง", "เสา", "คาน", "structur", "column", "beam"]),
        (CategoryIcon.Landscape, ["ต้นไม้", "ภูมิทัศน์", "สวน", "landscape", "plant"]),
        (CategoryIcon.Annotation, ["สัญลักษณ์", "ป้าย", "annotation", "tag", "symbol"]),
        (CategoryIcon.Furniture, ["เฟอร์นิเจอร์", "เตียง", "โต๊ะ", "เก้าอี้", "ครัว", "furniture", "bed", "kitchen"]),
    ];
}
