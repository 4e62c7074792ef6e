/*
 * Brings system types (walls, floors, ceilings, roofs, railings) from a local set file into a
 * Revit model and lets the user switch between them. Open caches one document per path. Copy takes
 * the types that elements in that file actually use (via Placed) and either reuses same-named
 * model types or copies the rest in. It stamps each new type with a catalog and version mark,
 * which Marked and Types read back, then moves instances off the catalog's older types.
 * ExportIsometrics renders one PNG per type inside a rolled-back transaction group. ChangeTypes
 * applies a TypeSet.Swap plan, and both it and Copy edit the model, so Revit requires an open
 * transaction on it.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Online;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// ชุดชนิดของระบบ (Type Set) — ผนัง พื้น ฝ้า หลังคา ราวกันตก — ที่ผู้ใช้วางไว้ในไฟล์บนเครื่อง:
/// เปิดไฟล์ → คัดเฉพาะชนิดที่วางใช้จริง → ก๊อปเข้าโมเดลพร้อมมาร์กแคตตาล็อก/เวอร์ชัน → เสิร์ฟเป็นรายการ Type ให้เลือกสลับ
/// </summary>
public static class RevitTypeSets
{
    /// <summary>หมวดของชิ้นที่นับเป็นชุด Type — ผนัง พื้น ฝ้า หลังคา ราวกันตก</summary>
    private static readonly BuiltInCategory[] Categories =
    [
        BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings,
        BuiltInCategory.OST_Roofs, BuiltInCategory.OST_StairsRailing,
    ];

    /// <summary>เอกสารชุด Type ที่เปิดแล้ว ตาม path — เปิดซ้ำใช้ของเดิมถ้ายังใช้ได้</summary>
    private static readonly Dictionary<string, Document> Opened = [];

    public static Document Open(Application application, string path)
    {
        // A cached document is reused only while it is still a valid object; once it has been
        // closed it is reopened and the entry is replaced.
        if (Opened.TryGetValue(path, out var cached) && cached.IsValidObject) return cached;
        var document = application.OpenDocumentFile(path);
        Opened[path] = document;
        return document;
    }

    /// <summary>ก๊อป**ชนิด**ที่วางใช้จริงในไฟล์เข้าโมเดล แปะมาร์กให้ติดตาม และย้ายชิ้นที่ใช้ชนิดเก่าของชุดนี้ไปใช้ชนิดใหม่</summary>
    /// <param name="typeName">
    /// ชื่อ Type เดียวที่จะก๊อป — null = ก๊อปทุกชนิดที่วางไว้ในไฟล์
    /// </param>
    public static IReadOnlyList<ElementType> Copy(Document document, string path, int catalogId, int version, string? typeName = null)
    {
        // This check runs before anything in the model is renamed, so a missing file leaves the
        // model untouched.
        if (!File.Exists(path)) throw new FileNotFoundException("ไม่พบไฟล์ชุด Type ในเครื่อง", path);

        // ชนิดของแคตตาล็อกนี้ที่อยู่ในโมเดลแล้ว (ดูจากมาร์ก)
        var mine = Types(document, catalogId).Where(t => typeName is null || t.Name == typeName).ToList();

        Document sample;
        try
        {
            // This may return the cached document rather than a freshly opened one.
            sample = Open(document.Application, path);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            // ไฟล์ที่บันทึกจาก Revit รุ่นใหม่กว่าเปิดไม่ได้
            throw new InvalidOperationException($"Revit เปิดไฟล์ชุด Type ไม่ได้ — อาจบันทึกจาก Revit รุ่นใหม่กว่า ({e.Message})", e);
        }
        // Any failure from here on closes the set document and drops it from the cache.
        try
        {
            // For example, with typeName "Wall A", only the type "Wall A" is kept, and only if
            // some element in the file uses it.
            var placed = Placed(sample).Where(t => typeName is null || t.Name == typeName)
                .Select(t => t.Id).ToList();
            if (placed.Count == 0)
            {
                throw new InvalidOperationException(typeName is null
                    ? "ไฟล์นี้ไม่มีผนัง พื้น ฝ้า หลังคา หรือราวกันตกวางไว้ — วาง Type ที่จะแจกไว้อย่างน้อยหนึ่งชิ้น"
                    : $"ไม่พบ Type \"{typeName}\" ที่วางไว้ในไฟล์นี้ (ไฟล์บนเว็บเปลี่ยนแล้ว?)");
            }
            // The original names are taken before the rename below changes t.Name; they are needed
            // later to find replacements and to restore names.
            var names = mine.ToDictionary(t => t.Id, t => t.Name);

            // เปลี่ยนชื่อชนิดเก่าก่อน กันชื่อชนกับชนิดที่จะก๊อปเข้ามา
            foreach (var t in mine) t.Name = $"{t.Name} (เก่า {t.Id.Value})";
            // These are collected after the rename, so a renamed old type such as "Wall A (เก่า
            // 12345)" no longer matches an incoming "Wall A". Any other model type with that name
            // and kind, marked or not, still can.
            var existing = new FilteredElementCollector(document).WhereElementIsElementType().OfType<ElementType>()
                .Where(t => Kind(t) is not null).ToList();
            var reused = new List<ElementType>();
            var fresh = new List<ElementId>();
            foreach (var element in placed)
            {
                var from = (ElementType)sample.GetElement(element);
                // Matching needs both the same kind and the same name. A matched model type is
                // reused as-is instead of being copied.
                var match = existing.FirstOrDefault(t => Kind(t) == Kind(from) && t.Name == from.Name);
                if (match is not null) reused.Add(match);
                else fresh.Add(element);
            }

            // Every type already in the model before copying; any target outside this set was
            // created by this call.
            var before = existing.Select(t => t.Id).ToHashSet();
            List<ElementType> targets = [.. reused];
            if (fresh.Count > 0)
            {
                // ชื่อซ้ำตอนก๊อป ใช้ชนิดที่มีอยู่ในโมเดล
                var options = new CopyPasteOptions();
                // When the copied elements bring dependent types whose names clash, the model's
                // types win.
                options.SetDuplicateTypeNamesHandler(new KeepTheModels());
                // CopyElements returns all copied ids, which may include non-type elements, so
                // only system types are kept.
                var copied = ElementTransformUtils.CopyElements(sample, fresh, document, Transform.Identity, options)
                    .Select(document.GetElement).OfType<ElementType>().Where(t => Kind(t) is not null);
                targets.AddRange(copied);
            }

            // แปะมาร์กแคตตาล็อก/เวอร์ชันบนชนิดที่เพิ่งก๊อปเข้ามา
            foreach (var type in targets.Where(t => !before.Contains(t.Id)))
            {
                // Only new types get a record. Purpose "online-family" is what Marked filters on,
                // and Source holds the catalog/version mark that Marked parses back.
                ManagedElementStorage.Write(type, new ManagedElementRecord(
                    $"online-type-{catalogId}-{type.UniqueId}", type.UniqueId, "online-family",
                    null, OnlineFamilyMark.Format(catalogId, version), null));
            }

            // ชิ้นที่ใช้ชนิดเก่า → ย้ายไปใช้ชนิดใหม่ชื่อเดิม (ไม่มีก็ประเภทเดียวกัน) แล้วลบชนิดเก่าทิ้ง
            foreach (var old in mine)
            {
                // A new type with the old type's original name is preferred; failing that, the
                // first new type of the same kind is used. Reused types are in before, so they are
                // never picked. Example: old "Wall A" with only "Wall B" arriving moves its walls
                // to "Wall B".
                var target = targets.FirstOrDefault(t => t.Name == names[old.Id] && !before.Contains(t.Id))
                    ?? targets.FirstOrDefault(t => Kind(t) == Kind(old) && !before.Contains(t.Id));
                // The old type keeps its mark and stays in the model.
                if (target is null) { old.Name = names[old.Id]; continue; } // ไม่มีชนิดใหม่มาแทน — คืนชื่อเดิม
                // The whole model is scanned for instances of this type, and the results are
                // listed before ChangeTypeId runs.
                foreach (var use in new FilteredElementCollector(document).WhereElementIsNotElementType()
                    .Where(e => e.GetTypeId() == old.Id).ToList())
                {
                    use.ChangeTypeId(target.Id);
                }
                // The old type is deleted only after all its instances have been moved.
                document.Delete(old.Id);
            }
            // Reused and copied types come back together, ordered by the SystemTypeKind enum.
            return targets.OrderBy(Kind).ToList();
        }
        catch
        {
            // Renames and copies already made in the model are not undone here; they remain in the
            // caller's transaction.
            Opened.Remove(path);
            sample.Close(false);
            // The original exception is rethrown unchanged.
            throw;
        }
    }

    /// <summary>ชนิดที่ชิ้นในเอกสารวางใช้อยู่ เฉพาะหมวดของชุด Type เรียงตามประเภท</summary>
    public static IReadOnlyList<ElementType> Placed(Document source) =>
        Categories.SelectMany(c => new FilteredElementCollector(source).OfCategory(c).WhereElementIsNotElementType()
                .Select(e => e.GetTypeId()))
            .Where(id => id != ElementId.InvalidElementId).Distinct()
            .Select(source.GetElement).OfType<ElementType>().Where(t => Kind(t) is not null).OrderBy(Kind).ToList();

    /// <summary>
    /// รูป 3D ของแต่ละชนิด เรียงตาม <paramref name="types"/>: วิว 3D ชั่วคราว isolate ชิ้นที่ใช้ชนิดนั้น แล้ว export png
    /// กว้าง <paramref name="pixels"/> — วิวที่สร้าง rollback ทิ้งตอนจบ ชนิดที่ไม่มีชิ้นวางหรือไม่ได้ไฟล์ได้ null
    /// </summary>
    public static IReadOnlyList<string?> ExportIsometrics(Document source, IReadOnlyList<ElementType> types, string folder, int pixels)
    {
        Directory.CreateDirectory(folder);
        // The result has the same length and order as types; entries stay null for types with no
        // placed elements or no exported file.
        var pictures = types.Select(_ => (string?)null).ToList();
        // The first 3D view family type in the set file is used, and the method fails if there is
        // none.
        var family = new FilteredElementCollector(source).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)
            ?? throw new InvalidOperationException("ไฟล์ชุด Type ไม่มีชนิดวิว 3D");
        // Each view is committed on its own so the export sees it; the group is always rolled
        // back, so the set file keeps no view. The PNG files stay on disk.
        using var group = new TransactionGroup(source, "ภาพ 3D ชุด Type");
        group.Start();
        try
        {
            for (int i = 0; i < types.Count; i++)
            {
                // Instances are matched by type id across every category.
                var uses = new FilteredElementCollector(source).WhereElementIsNotElementType()
                    .Where(e => e.GetTypeId() == types[i].Id).Select(e => e.Id).ToList();
                if (uses.Count == 0) continue;
                View3D view;
                using (var transaction = new Transaction(source, "ภาพ 3D"))
                {
                    transaction.Start();
                    // A new isometric view is created for each type that has instances.
                    view = View3D.CreateIsometric(source, family.Id);
                    view.ViewTemplateId = ElementId.InvalidElementId; // กัน template คุม display style
                    view.IsolateElementsTemporary(uses);
                    // The isolation is made permanent so the image export keeps the other elements
                    // hidden.
                    view.ConvertTemporaryHideIsolateToPermanent();
                    view.DetailLevel = ViewDetailLevel.Fine;
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                    transaction.Commit();
                }
                // The export may add a suffix to the name, so the file is found by prefix; a file
                // left from an earlier run is removed first so it can't be taken for this one.
                string name = $"iso-{i + 1:000}";
                foreach (var old in Directory.GetFiles(folder, name + "*.png")) File.Delete(old);
                var options = new ImageExportOptions
                {
                    ExportRange = ExportRange.SetOfViews,
                    FilePath = Path.Combine(folder, name),
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = pixels,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                };
                options.SetViewsAndSheets([view.Id]);
                source.ExportImage(options);
                // The first file matching the prefix is taken; if the export wrote nothing, the
                // entry stays null.
                pictures[i] = Directory.GetFiles(folder, name + "*.png").FirstOrDefault();
            }
        }
        finally
        {
            // The rollback runs even when an export throws, so no view survives in the set file
            // either way.
            group.RollBack();
        }
        return pictures;
    }

    /// <summary>ชนิดในโมเดลที่มาร์กมาจากแคตตาล็อกนี้</summary>
    public static IReadOnlyList<ElementType> Types(Document document, int catalogId) =>
        Marked(document).Where(m => m.Catalog == catalogId).Select(m => m.Type).ToList();

    /// <summary>
    /// ชนิดของระบบ (ผนัง พื้น ฝ้า หลังคา ราวกันตก) ในโมเดลที่มีมาร์กออนไลน์ พร้อมรหัสแคตตาล็อกและเวอร์ชัน
    /// </summary>
    public static IEnumerable<(ElementType Type, int Catalog, int Version)> Marked(Document document)
    {
        // Types are picked by Revit class, not category, and the classes match those that Kind
        // recognises.
        var filter = new ElementMulticlassFilter([typeof(WallType), typeof(FloorType), typeof(CeilingType), typeof(RoofType), typeof(RailingType)]);
        foreach (var type in new FilteredElementCollector(document).WherePasses(filter).Cast<ElementType>())
        {
            var record = ManagedElementStorage.Read(type);
            // Types with no record, or with a record for another purpose, are skipped.
            if (record?.Purpose != "online-family") continue;
            // A mark that does not parse into a catalog and version is skipped silently.
            if (OnlineFamilyMark.Parse(record.Source) is (var catalog, var version)) yield return (type, catalog, version);
        }
    }

    /// <summary>ประเภทของชนิด — null ถ้าไม่ใช่ชนิดของชุด Type</summary>
    public static SystemTypeKind? Kind(ElementType type) => type switch
    {
        WallType => SystemTypeKind.Wall,
        FloorType => SystemTypeKind.Floor,
        CeilingType => SystemTypeKind.Ceiling,
        RoofType => SystemTypeKind.Roof,
        RailingType => SystemTypeKind.Railing,
        _ => null,
    };

    /// <summary>ประเภทของชิ้นในโมเดล — null ถ้าไม่ใช่ชิ้นของชุด Type</summary>
    public static SystemTypeKind? Kind(Element element) => element switch
    {
        Wall => SystemTypeKind.Wall,
        Floor => SystemTypeKind.Floor,
        Ceiling => SystemTypeKind.Ceiling,
        RoofBase => SystemTypeKind.Roof,
        Railing => SystemTypeKind.Railing,
        _ => null,
    };

    /// <summary>
    /// วางแผนสลับชนิดของชิ้นที่เลือกไปเป็นชนิดในรายการ แล้วเปลี่ยนชนิดในโมเดลตามแผน
    /// </summary>
    public static TypeSwapPlan ChangeTypes(Document document, IEnumerable<ElementId> picked, IReadOnlyList<ElementType> types)
    {
        // Elements of kinds Kind(Element) does not recognise are passed with a null kind. Every
        // entry in types must be a system type, because the null-forgiving .Value throws
        // otherwise.
        var plan = TypeSet.Swap(picked.Select(id => new PickedElement(id.Value, Kind(document.GetElement(id)))).ToList(),
            types.Select(t => new SystemType(t.Id.Value, Kind(t)!.Value)).ToList());
        foreach (var change in plan.Changes)
        {
            // Only the changes listed in the plan are applied; the plan itself is returned so the
            // caller can see its result.
            document.GetElement(new ElementId(change.ElementId)).ChangeTypeId(new ElementId(change.TypeId));
        }
        return plan;
    }

    /// <summary>
    /// Tells Revit's copy to keep the destination model's types whenever type names clash.
    /// </summary>
    private sealed class KeepTheModels : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
    }
}
