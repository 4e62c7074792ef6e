/*
 * Reads the document's sheets into a stable order and writes renumbered and renamed sheets back,
 * saving the chosen order and the locked sheets in the same model.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Sheets;

namespace Obtalix.Revit.Adapter;

// อ่าน แผ่นงาน ใน Revit ไฟล์ เป็น Core: เรียงตามคำนำหน้า → เลข (ไม่มีเลขอยู่ท้าย) → เลขแผ่นแบบ ordinal
// แล้วจัดตามลำดับที่จำไว้ เขียนเลขลงในโมเดล และจำ ลำดับ + ล็อก ไว้ใน แบบ เดียวกัน
public static class RevitSheetNumbering
{
    // ===== อ่าน =====

    public static IReadOnlyList<SnSheet> Read(Document document)
    {
        SnSaved saved = SheetOrderStorage.Read(document);

        // แผ่นที่ล็อกไว้ จับด้วย UniqueId
        var lockedSet = saved.Locked.ToHashSet(StringComparer.Ordinal);
        // Sheets sort by prefix ignoring case, then by numeric value with unnumbered sheets last
        // via int.MaxValue, then by the raw number text; so a value of 2 comes before 10.
        var staged = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                      .Where(s => !s.IsTemplate)
                      .Select(s => new SnSheet(s.UniqueId, s.SheetNumber, s.Name, lockedSet.Contains(s.UniqueId)))
                      .OrderBy(s => SheetNumbering.Parse(s.Number).Prefix, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(s => SheetNumbering.Parse(s.Number).Value ?? int.MaxValue)
                      .ThenBy(s => s.Number, StringComparer.Ordinal)
                      .ToList();
        // The saved order, keyed by UniqueId, is then applied over this default sort.
        return saved.Arrange(staged, s => s.Id);
    }

    // ===== เขียน =====

    public static Made Apply(Document document, SnPlan plan, IReadOnlyDictionary<string, string> names, IReadOnlyCollection<string> locked)
    {
        // Any clash stops the method before a transaction opens, so nothing in the model changes.
        if (plan.Clashes.Count > 0)
            return new Made(0, 0, "เลขซ้ำกัน: " + string.Join(", ", plan.Clashes));

        var sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                      .ToDictionary(s => s.UniqueId);
        int renamed = 0;
        using var tx = new Transaction(document, "OBTALIX: เรียงเลขแผ่นงาน");
        tx.Start();
        // Steps whose id matches no sheet are skipped.
        foreach ((string id, string number) in plan.Steps)
            if (sheets.TryGetValue(id, out ViewSheet? sheet))
                sheet.SheetNumber = number;

        foreach ((string id, string title) in names)
        {
            // Blank titles and titles equal to the current name are skipped, so only real changes
            // are counted.
            if (!sheets.TryGetValue(id, out ViewSheet? sheet) || string.IsNullOrWhiteSpace(title)) continue;
            if (sheet.Name == title) continue;
            sheet.Name = title.Trim();
            renamed++;
        }

        // จำ ลำดับ + ล็อก นี้ ลง ใน file
        SheetOrderStorage.Write(document, new SnSaved(plan.Order, locked.ToList()));
        tx.Commit();
        return new Made(plan.Changed, renamed, null);
    }

    public sealed record Made(int Numbers, int Names, string? Problem);
}
