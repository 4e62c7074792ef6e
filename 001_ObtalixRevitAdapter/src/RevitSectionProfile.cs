/*
 * Builds section-type rows from the structural family types loaded in a Revit document and passes
 * framing rows on to the roof-structure writer. Loaded scans columns, framing and foundations in
 * that order. For each type it reads width, height and thickness from the first matching named
 * parameter and attaches how many placed instances use that type. Load takes framing rows from
 * such a list and converts them to roof sections.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.RoofStructure;
using Obtalix.Core.Sections;

namespace Obtalix.Revit.Adapter;

// ประมวลค่าโปรไฟล์หน้าตัดจาก "ชนิดของเหล็ก" ที่ผู้ใช้เอง (ไม่ใช่ catalogId สมมติ) --
// เจอค่าหน้าตัดจริงไหม อ่านจาก PARAMETER ของ FamilySymbol มาตามรายชื่อชื่อ parameter ทั่วไป
public static class RevitSectionProfile
{
    private static double Mm(double feet) => Units.ToMillimetres(feet);

    // ส่งชนิดแป (Purlin) ให้ writer เพิ่มเป็นหน้าตัดหลังคา แล้วคืนจำนวนที่เพิ่ม
    public static int Load(RevitModelWriter writer, IEnumerable<SpType> types)
    {
        // Only framing types become roof sections. Each keeps its family and type names, gets a
        // catalog id built from them, and is given a thickness of 0.
        var usable = types.Where(t => t.Category == SpCategory.Framing)
                          .Select(t => new RsSection(RevitRoofStructureReader.CatalogId(t.Family, t.Type),
                                                     t.Family, t.Type, t.WidthMm, t.HeightMm, 0.0))
                          .ToList();
        // An empty list returns 0 without calling the writer; otherwise the result is the count of
        // what the writer returns.
        return usable.Count == 0 ? 0 : writer.RoofTypes(usable).Count;
    }

    // ชนิดหน้าตัดที่โหลดอยู่ในโปรเจกต์ (เสา คาน ฐานราก) พร้อมขนาดที่อ่านได้และจำนวนที่วางใช้
    public static IReadOnlyList<SpType> Loaded(Document document)
    {
        // The scan state is a struct passed by ref, so every AddSymbols call appends to the same
        // list and reads the same usage counts.
        var scan = new SymbolScan
        {
            document = document,
            types = [],
            // Placed instances are counted per type, so each row carries how often it is used.
            used = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType().GroupBy(e => e.GetTypeId()).ToDictionary(g => g.Key, g => g.Count()),
        };
        (double, double, double) Steel(FamilySymbol s) =>
            (Size(s, "b", "Width", "bf", "B"), Size(s, "h", "Height", "Depth", "d", "H"), Size(s, "t", "tw", "Thickness"));
        AddSymbols(BuiltInCategory.OST_StructuralColumns, SpCategory.Columns, Steel, ref scan);
        AddSymbols(BuiltInCategory.OST_StructuralFraming, SpCategory.Framing, Steel, ref scan);
        AddSymbols(BuiltInCategory.OST_StructuralFoundation, SpCategory.Foundations,
            s => (Size(s, "Width", "b", "B"), Size(s, "Length", "h", "L"), Size(s, "Foundation Thickness", "Thickness", "t")), ref scan);
        return scan.types;
    }

    /// <summary>
    /// Names are tried in the order given, and the first double parameter with a positive value
    /// wins; it is converted from feet to millimetres and rounded to one decimal. For example, a
    /// type with no b parameter but a Width parameter takes Width, and a type with neither falls
    /// through to the next names or to 0.0.
    /// </summary>
    private static double Size(FamilySymbol symbol, params string[] names)
    {
        foreach (var name in names)
            foreach (Parameter p in ((Element)symbol).GetParameters(name))
                if (p is not null && p.StorageType == StorageType.Double && p.HasValue && p.AsDouble() > 0)
                    return Math.Round(Mm(p.AsDouble()), 1);
        return 0.0;
    }

    // เพิ่ม FamilySymbol ทุกตัวใน category เป็น SpType พร้อมขนาดและจำนวนที่ใช้ในแบบ
    private static void AddSymbols(
            BuiltInCategory bic, SpCategory category,
            Func<FamilySymbol, (double W, double H, double T)> size,
            ref SymbolScan scan)
    {
        foreach (var symbol in new FilteredElementCollector(scan.document)
                       .OfClass(typeof(FamilySymbol)).OfCategory(bic).Cast<FamilySymbol>())
        {
            var (width, height, thickn) = size(symbol);
            // Types with no placed instance get a usage count of 0.
            scan.types.Add(new SpType(
                category, ((ElementType)symbol).FamilyName,
                ((Element)symbol).Name, width, height, thickn, 0.0, 0.0, true,
                scan.used.GetValueOrDefault(((Element)symbol).Id)));
        }
    }

    private struct SymbolScan
    {
        public Document document;
        public List<SpType> types;

        public Dictionary<ElementId, int> used;
    }
}
