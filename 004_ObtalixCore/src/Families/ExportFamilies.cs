/*
 * Builds the lists and target file paths for exporting families as .rfa files. Categories and Of
 * feed a picker with per-category counts and a filtered, sorted family list. Plan gives each
 * chosen family its own path under folder/category/name.rfa. Path and Plan both rely on Clean to
 * make names legal in folders and file names.
 */
using System.Globalization;

namespace Obtalix.Core.Families;

public sealed record ExportableFamily(long Id, string Name, string Category, bool Annotation, int Types, int Placed);

public sealed record ExportCategory(string Name, int Count);

public sealed record FamilyExportItem(ExportableFamily Family, string Path);

public static class FamilyExport
{
    /// <summary>
    /// Grouping uses the exact category string, so names that differ only in case get separate
    /// entries; only the sort ignores case.
    /// </summary>
    public static IReadOnlyList<ExportCategory> Categories(IEnumerable<ExportableFamily> families) =>
        families.GroupBy(f => f.Category).Select(g => new ExportCategory(g.Key, g.Count()))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// A null category keeps all categories and sorts by category before name. An empty search
    /// skips the name test, but a search of only spaces trims to "" and so still matches every
    /// name.
    /// </summary>
    public static IReadOnlyList<ExportableFamily> Of(IEnumerable<ExportableFamily> families,
        string? category, string search) =>
        families.Where(f => (category is null || f.Category == category)
            && (search.Length == 0 || f.Name.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(f => category is null ? f.Category : "", StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// For example, category "Doors" and name "Door: A" give Doors\Door_ A.rfa on Windows, where
    /// ':' is not allowed in a file name.
    /// </summary>
    public static string Path(string folder, ExportableFamily family) =>
        System.IO.Path.Combine(folder, Clean(family.Category), Clean(family.Name) + ".rfa");

    public static IReadOnlyList<FamilyExportItem> Plan(string folder, IEnumerable<ExportableFamily> chosen)
    {
        // Paths already assigned, compared ignoring case, so "A.rfa" and "a.rfa" count as one
        // file.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<FamilyExportItem>();
        // Sorting by category and then Id fixes which family keeps the plain name, whatever order
        // the selection arrives in.
        foreach (var family in chosen.OrderBy(f => f.Category, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.Id))
        {
            var path = Path(folder, family);
            // Drops the four-character ".rfa" that Path always appends.
            var stem = path[..^4];
            var suffix = 2;
            // For example, three families named Door in Doors get Door.rfa, Door (2).rfa and Door
            // (3).rfa.
            while (!taken.Add(path))
            {
                path = stem + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ").rfa";
                suffix++;
            }
            result.Add(new FamilyExportItem(family, path));
        }
        return result;
    }

    static readonly Dictionary<string, string> ThaiNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Air Terminals"] = "หัวจ่ายลม", ["Balusters"] = "ลูกกรงราวกันตก", ["Cable Tray Fittings"] = "ข้อต่อรางเคเบิล",
        ["Callout Heads"] = "หัวสัญลักษณ์ขยายแบบ", ["Casework"] = "ตู้บิลท์อิน", ["Ceilings"] = "ฝ้าเพดาน", ["Columns"] = "เสาสถาปัตย์",
        ["Communication Devices"] = "อุปกรณ์สื่อสาร", ["Conduit Fittings"] = "ข้อต่อท่อร้อยสาย", ["Curtain Panels"] = "แผ่นผนังม่าน",
        ["Data Devices"] = "อุปกรณ์ข้อมูล", ["Detail Items"] = "รายละเอียด 2D", ["Doors"] = "ประตู", ["Duct Fittings"] = "ข้อต่อท่อลม",
        ["Electrical Equipment"] = "อุปกรณ์ไฟฟ้า", ["Electrical Fixtures"] = "ปลั๊ก · สวิตช์", ["Elevation Marks"] = "สัญลักษณ์รูปด้าน",
        ["Entourage"] = "องค์ประกอบภาพ", ["Fire Alarm Devices"] = "อุปกรณ์แจ้งเหตุเพลิงไหม้", ["Furniture"] = "เฟอร์นิเจอร์",
        ["Furniture Systems"] = "ชุดเฟอร์นิเจอร์", ["Generic Annotations"] = "สัญลักษณ์ทั่วไป", ["Generic Models"] = "โมเดลทั่วไป",
        ["Grid Heads"] = "หัวเส้นกริด", ["Level Heads"] = "หัวระดับชั้น", ["Lighting Devices"] = "อุปกรณ์ควบคุมแสง",
        ["Lighting Fixtures"] = "โคมไฟ", ["Mass"] = "มวลรูปทรง", ["Mechanical Equipment"] = "อุปกรณ์เครื่องกล",
        ["Nurse Call Devices"] = "อุปกรณ์เรียกพยาบาล", ["Parking"] = "ที่จอดรถ", ["Pipe Accessories"] = "อุปกรณ์ท่อ",
        ["Pipe Fittings"] = "ข้อต่อท่อ", ["Planting"] = "ต้นไม้", ["Plumbing Fixtures"] = "สุขภัณฑ์", ["Profiles"] = "หน้าตัด",
        ["Railings"] = "ราวกันตก", ["Section Marks"] = "สัญลักษณ์รูปตัด", ["Security Devices"] = "อุปกรณ์รักษาความปลอดภัย",
        ["Site"] = "งานบริเวณ", ["Specialty Equipment"] = "อุปกรณ์เฉพาะ", ["Spot Elevation Symbols"] = "สัญลักษณ์ระดับ",
        ["Sprinklers"] = "หัวสปริงเกลอร์", ["Stairs"] = "บันได", ["Structural Columns"] = "เสาโครงสร้าง",
        ["Structural Connections"] = "จุดต่อโครงสร้าง", ["Structural Foundations"] = "ฐานราก", ["Structural Framing"] = "คาน · โครงสร้าง",
        ["Structural Rebar"] = "เหล็กเสริม", ["Structural Rebar Tags"] = "ป้ายเหล็กเสริม", ["Structural Stiffeners"] = "แผ่นเสริมกำลัง",
        ["Telephone Devices"] = "อุปกรณ์โทรศัพท์", ["Title Blocks"] = "กรอบแผ่นงาน", ["View Reference"] = "อ้างอิงวิว",
        ["View Titles"] = "ชื่อวิว", ["Windows"] = "หน้าต่าง", ["Door Tags"] = "ป้ายประตู", ["Window Tags"] = "ป้ายหน้าต่าง",
        ["Room Tags"] = "ป้ายห้อง", ["Wall Tags"] = "ป้ายผนัง", ["Multi-Category Tags"] = "ป้ายหลายหมวด", ["Keynote Tags"] = "ป้าย Keynote",
        ["Material Tags"] = "ป้ายวัสดุ",
    };

    /// <summary>
    /// Returns null for any category missing from the table; the lookup ignores case.
    /// </summary>
    public static string? Thai(string category) => ThaiNames.GetValueOrDefault(category);

    /// <summary>
    /// The text reports the number of families and the number of distinct categories.
    /// </summary>
    public static string Summary(IReadOnlyCollection<ExportableFamily> chosen) =>
        chosen.Count == 0 ? "ยังไม่ได้เลือกแฟมิลี่"
            : $"เลือก {chosen.Count} แฟมิลี่ · {chosen.Select(f => f.Category).Distinct().Count()} หมวด";

    /// <summary>
    /// Replaces invalid file name characters with '_', then trims spaces and trailing dots. A name
    /// left empty becomes "_", for example "...".
    /// </summary>
    static string Clean(string name)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars();
        var cleaned = new string([.. name.Select(c => bad.Contains(c) ? '_' : c)]).Trim().TrimEnd('.');
        return cleaned.Length == 0 ? "_" : cleaned;
    }
}
