/*
 * Makes sure a project has a legend component by copying one from a seed model kept in a Seeds
 * folder beside the add-in assembly. Ensure returns at once when the project already has a
 * component, so repeated calls copy nothing. Otherwise it opens the seed and copies either the
 * component onto a duplicate of an existing legend or the whole seed legend. It then renames the
 * result and closes the seed without saving.
 */
using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// add-in สร้าง Legend ใหม่เองไม่ได้ จึงคัดลอก Legend + Legend Component จากไฟล์ต้นแบบ
/// ที่ติดตั้งมากับ add-in เข้าโปรเจกต์ ทำครั้งเดียวแล้วใช้ต่อได้
/// </summary>
public static class RevitLegendSeed
{
    public const string FileName = "LORRIVAN_LegendSeed.rvt";

    /// <summary>ชื่อ Legend ต้นแบบ — ถ้าชื่อซ้ำจะเติมเลขต่อท้าย</summary>
    public const string LegendName = "LORRIVAN_Legend ต้นแบบ";

    /// <summary>
    /// The path is resolved from the assembly's location, so it depends on where the add-in is
    /// installed.
    /// </summary>
    public static string SeedPath => Path.Combine(Path.GetDirectoryName(typeof(RevitLegendSeed).Assembly.Location)!, "Seeds", FileName);

    public static bool SeedAvailable => File.Exists(SeedPath);

    /// <summary>มี Legend Component แล้ว = พร้อม; ไม่มีก็ copy มาให้ (เรียกซ้ำไม่สร้างซ้ำ)</summary>
    public static void Ensure(Document document)
    {
        if (RevitLegendReader.LegendComponent(document) is not null)
        {
            return;
        }
        if (!SeedAvailable)
        {
            throw new InvalidOperationException("ไม่พบไฟล์ต้นแบบ LORRIVAN_LegendSeed.rvt ในโฟลเดอร์ติดตั้ง — ติดตั้ง add-in ใหม่ หรือวาง Legend Component สักตัวใน Legend แล้วสั่งใหม่");
        }
        // The seed is opened before the transaction starts and is closed without saving in
        // finally, even when copying fails.
        Document seed = document.Application.OpenDocumentFile(SeedPath);
        try
        {
            Element component = RevitLegendReader.LegendComponent(seed)
                ?? throw new InvalidOperationException("ไฟล์ต้นแบบ LORRIVAN_LegendSeed.rvt ไม่มี Legend Component");
            // The component's owner view is the seed legend it sits in, and it is the source of
            // the copy.
            var source = (View)seed.GetElement(component.OwnerViewId);
            // If an exception escapes before Commit, disposing the started transaction rolls it
            // back, so no half-copied view is left behind.
            using var transaction = new Transaction(document, "เตรียม Legend Component ต้นแบบ");
            transaction.Start();
            var options = new CopyPasteOptions();
            // ต้นแบบ เอา type ของโปรเจกต์นี้ใช้เลย ไม่ก๊อป type ซ้ำมาต่อท้าย
            options.SetDuplicateTypeNamesHandler(new UseDestinationTypes());
            // มี Legend อยู่แล้ว: duplicate หน้านั้นแล้วคัดลอกเฉพาะ component ลงไป; ไม่มี: คัดลอกทั้งหน้าจากไฟล์ต้นแบบ
            View? existing = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().FirstOrDefault(view => view.ViewType == ViewType.Legend && !view.IsTemplate);
            View target;
            if (existing is not null)
            {
                // ViewDuplicateOption.Duplicate copies the view without its view-specific
                // elements, so the new page holds only the copied component.
                target = (View)document.GetElement(existing.Duplicate(ViewDuplicateOption.Duplicate));
                ElementTransformUtils.CopyElements(source, new[] { component.Id }, target, Transform.Identity, options);
            }
            else
            {
                // Copying the legend view itself across documents brings its contents with it. If
                // no legend comes back among the copied ids, the method throws.
                ICollection<ElementId> copied = ElementTransformUtils.CopyElements(seed, new[] { source.Id }, document, Transform.Identity, options);
                target = copied.Select(document.GetElement).OfType<View>().FirstOrDefault(view => view.ViewType == ViewType.Legend)
                    ?? throw new InvalidOperationException("Revit ไม่ยอมคัดลอก Legend จากไฟล์ต้นแบบ — สร้าง Legend 1 หน้าก่อน (View > Legends > Legend) แล้วสั่งใหม่");
            }
            Rename(target);
            transaction.Commit();
        }
        finally
        {
            seed.Close(false);
        }
    }

    private static void Rename(View view)
    {
        // Tries the base name first, then the base name with a suffix from 2 to 99. A name that is
        // already taken throws ArgumentException and the next name is tried. If every name is
        // taken, the view keeps the name it already had.
        for (int attempt = 1; attempt < 100; attempt++)
        {
            try
            {
                view.Name = attempt == 1 ? LegendName : $"{LegendName} {attempt}";
                return;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // ชื่อซ้ำ — ลองชื่อถัดไป
            }
        }
    }

    private sealed class UseDestinationTypes : IDuplicateTypeNamesHandler
    {
        /// <summary>
        /// For every clashing type name, the project's own type is kept.
        /// </summary>
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
    }
}
