/*
 * Reads the add-in's legend pages, door and window types and their sizes from a Revit document,
 * and exports a 3D picture for each type. Every query runs against the document passed to the
 * constructor. Page lookups keep only non-template legend views whose managed record has the
 * purpose door-window-legend and passes IsOnItsOwnElement. Openings groups placed instances by
 * type and works out width, height and sill in millimetres. Pictures builds isometric views inside
 * a transaction group that a finally block rolls back, so only the PNG files remain. WhyNot
 * reports whether the add-in can go ahead, using either the seed file from RevitLegendSeed or a
 * legend and legend component already in the file.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Families;
using Obtalix.Core.Legends;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Legend หน้าของ add-in (มี ManagedElement "door-window-legend") + Legend Component ต้นแบบ
/// + รูป 3D ของแต่ละ type แบบชั่วคราว
/// </summary>
public sealed class RevitLegendReader
{
    private readonly Document _document;

    public RevitLegendReader(Document document)
    {
        // A null document fails here at construction, so the query methods never check it.
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    /// <summary>Legend หน้าที่ add-in สร้าง (ไม่นับหน้าอื่นที่ผู้ใช้สร้างเอง)</summary>
    public View? PageView(string key) => Legends()
        .FirstOrDefault(view =>
        {
            var record = ManagedElementStorage.Read(view);
            // The first legend the collector yields with a matching key is returned, so if several
            // pages share a key only one is found.
            return record is not null && record.Purpose == "door-window-legend" && record.Source == key && record.IsOnItsOwnElement(view.UniqueId);
        });

    public IReadOnlyList<LegendPageInFile> Pages() => Legends()
        .Select(view => (view, record: ManagedElementStorage.Read(view)))
        .Where(item => item.record is not null && item.record.Purpose == "door-window-legend" && item.record.Source is not null && item.record.IsOnItsOwnElement(item.view.UniqueId))
        .Select(item => new LegendPageInFile(item.record!.Source!, GlobalIds.Of(_document, item.view), item.view.Name))
        .ToList();

    /// <summary>ประตูและหน้าต่างทุก type ที่วางอยู่ในไฟล์ พร้อมขนาดและระดับขอบล่าง</summary>
    public IReadOnlyList<OpeningType> Openings()
    {
        List<OpeningType> openings = [];
        // The result is sorted again at the end, so the order of this loop does not decide the
        // output order.
        foreach (var (category, kind) in new[] { (BuiltInCategory.OST_Doors, OpeningKind.Door), (BuiltInCategory.OST_Windows, OpeningKind.Window) })
        {
            // One entry per placed type; a type nothing uses is not listed.
            foreach (var placed in new FilteredElementCollector(_document).OfCategory(category).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().GroupBy(instance => instance.GetTypeId()))
            {
                // A group whose type id does not resolve to a FamilySymbol is skipped.
                if (_document.GetElement(placed.Key) is not FamilySymbol symbol)
                {
                    continue;
                }
                // The first instance supplies the category name and any instance-level size
                // parameters, and the row count is the number of placed instances of this type.
                FamilyInstance first = placed.First();
                FamilyTypeRow row = new(GlobalIds.Of(_document, symbol), first.Category?.Name ?? string.Empty,
                    symbol.FamilyName, symbol.Name, placed.Count(), RevitFamilyReader.Values(symbol));
                // Width and height each try the family, door, window and rough parameter in that
                // order.
                openings.Add(new OpeningType(row, kind,
                    Size(symbol, first, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM),
                    Size(symbol, first, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM),
                    Sill(placed)));
            }
        }
        // Sorts by kind, then by family name, then by type name, using current-culture comparison
        // for the names.
        return openings
            .OrderBy(opening => opening.Kind)
            .ThenBy(opening => opening.Row.Family, StringComparer.CurrentCulture)
            .ThenBy(opening => opening.Row.TypeName, StringComparer.CurrentCulture)
            .ToList();
    }

    // ขนาด อ่านจาก type หรือ instance (แล้วแต่ที่ family ใช้)
    private static int Size(FamilySymbol? symbol, FamilyInstance instance, params BuiltInParameter[] candidates)
    {
        // The type is tried before the instance, and for each element the candidates are tried in
        // order. The first positive double value wins; it is converted from internal feet to
        // millimetres and rounded. For example, a width stored as 2.953 ft is 900.07 mm and is
        // returned as 900. The method returns 0 when nothing matches.
        foreach (Element element in new Element[] { symbol!, instance })
        {
            foreach (BuiltInParameter built in candidates)
            {
                Parameter? parameter = element?.get_Parameter(built);
                if (parameter is not null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > 0)
                {
                    return (int)System.Math.Round(UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.Millimeters));
                }
            }
        }
        return 0;
    }

    private static int Sill(IEnumerable<FamilyInstance> instances)
    {
        // Instances whose sill parameter is missing, not a double or unset are ignored. The lowest
        // remaining value is rounded and any negative result is clamped to 0. For example, sills
        // of 1200 and 899.6 mm give 900, and no values at all give 0.
        var heights = instances
            .Select(instance => instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM))
            .Where(parameter => parameter is not null && parameter.StorageType == StorageType.Double && parameter.HasValue)
            .Select(parameter => UnitUtils.ConvertFromInternalUnits(parameter!.AsDouble(), UnitTypeId.Millimeters))
            .ToList();
        // ใช้ค่าต่ำสุด ไม่ใช่มากสุด
        return heights.Count == 0 ? 0 : System.Math.Max(0, (int)System.Math.Round(heights.Min()));
    }

    public UseOpenLegendOperation? OpenLegend(View view, double gapMm = 10)
    {
        // Only a non-template legend view gets an operation. Any other view gives null.
        if (view is null || view.ViewType != ViewType.Legend || view.IsTemplate)
        {
            return null;
        }
        // The position comes only from the bounding boxes of elements owned by this view.
        var boxes = new FilteredElementCollector(_document, view.Id)
            .WhereElementIsNotElementType()
            .Where(element => element.OwnerViewId == view.Id)
            .Select(element => element.get_BoundingBox(view))
            .OfType<BoundingBoxXYZ>()
            .ToList();
        // Converts model feet to millimetres and then divides by the view scale, giving paper
        // millimetres.
        double Feet(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters) / view.Scale;
        double x = boxes.Count == 0 ? 0 : Feet(boxes.Min(box => box.Min.X));
        // y is the negated lowest edge plus the gap. For example, at scale 50 a lowest Min.Y of
        // -2.5 ft is -762 mm, which is -15.24 on paper, so y = 15.24 + 10 = 25.24. An empty view
        // gives 0 for both x and y, with no gap added.
        double y = boxes.Count == 0 ? 0 : -Feet(boxes.Min(box => box.Min.Y)) + gapMm;
        return new UseOpenLegendOperation(GlobalIds.Of(_document, view), view.Name, x, y);
    }

    public string? WhyNot()
    {
        // Null means the command can go ahead: either the seed file is installed, or the file
        // already has a legend and a legend component. Otherwise the message names what the user
        // must create first.
        if (RevitLegendSeed.SeedAvailable)
        {
            return null;
        }
        if (!Legends().Any())
        {
            return "ไฟล์นี้ยังไม่มี Legend — สร้าง Legend 1 หน้าก่อน (View > Legends > Legend) แล้วเปิดคำสั่งใหม่\n\nRevit ไม่ให้ add-in สร้าง Legend ใหม่เอง ต้องทำสำเนาจากที่มีอยู่";
        }
        if (LegendComponent(_document) is null)
        {
            return "ไฟล์นี้ยังไม่มี Legend Component — วางสักตัวใน Legend ใดก็ได้ (Annotate > Component > Legend Component) แล้วเปิดคำสั่งใหม่\n\nRevit ไม่ให้ add-in สร้าง Legend Component ใหม่เอง ต้องคัดลอกจากที่มีอยู่";
        }
        return null;
    }

    private IEnumerable<View> Legends() => new FilteredElementCollector(_document)
        .OfClass(typeof(View))
        .Cast<View>()
        .Where(view => view.ViewType == ViewType.Legend && !view.IsTemplate);

    /// <summary>
    /// Returns any one placed legend component, or null. Both classes use it as the readiness test,
    /// and Ensure also runs it on the seed document.
    /// </summary>
    internal static Element? LegendComponent(Document document) => new FilteredElementCollector(document)
        .OfCategory(BuiltInCategory.OST_LegendComponents)
        .WhereElementIsNotElementType()
        .FirstElement();

    /// <summary>
    /// รูป 3D ของแต่ละ type: สร้าง 3D view ชั่วคราว isolate instance ตัวแรกของ type นั้น แล้ว export เป็น png
    /// ต้อง isolate + convert เป็น permanent ก่อน export — ExportImage ไม่เห็นสถานะ temporary
    /// SetViewsAndSheets เลือก ID เดียว: ไม่งั้น Revit เหมา 3D ทุกใบในไฟล์ (รวมใบผู้ใช้เอง)
    /// view ที่สร้างทั้งหมด rollback ทิ้งตอนจบ
    /// </summary>
    public IReadOnlyDictionary<string, string> Pictures(IEnumerable<string> typeGlobalIds, string folder)
    {
        Directory.CreateDirectory(folder);
        var wanted = typeGlobalIds.ToHashSet();
        // Only the first instance of each wanted type is pictured, and wanted ids with no placed
        // instance get no entry.
        var instances = new FilteredElementCollector(_document)
            .WherePasses(new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_Windows), new ElementCategoryFilter(BuiltInCategory.OST_Doors)))
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .GroupBy(instance => GlobalIds.Of(_document, instance.Symbol))
            .Where(group => wanted.Contains(group.Key))
            .ToDictionary(group => group.Key, group => group.First());
        var pictures = new Dictionary<string, string>();
        var baseView = new FilteredElementCollector(_document)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(type => type.ViewFamily == ViewFamily.ThreeDimensional);
        // Returns an empty result without starting a transaction when there is no 3D view type or
        // no matching instance.
        if (baseView is null || instances.Count == 0)
        {
            return pictures;
        }
        using var group = new TransactionGroup(_document, "ภาพ 3D ชั่วคราว");
        group.Start();
        try
        {
            int index = 0;
            foreach (var (typeGlobalId, instance) in instances)
            {
                View3D view;
                // Each view is committed in its own transaction so that ExportImage can see it,
                // while the enclosing group still discards all of them at the end.
                using (var transaction = new Transaction(_document, "ภาพ 3D"))
                {
                    transaction.Start();
                    view = View3D.CreateIsometric(_document, baseView.Id);
                    view.ViewTemplateId = ElementId.InvalidElementId; // กัน template คุม display style
                    view.IsolateElementsTemporary(new[] { instance.Id });
                    view.ConvertTemporaryHideIsolateToPermanent();
                    view.DetailLevel = ViewDetailLevel.Fine;
                    view.DisplayStyle = DisplayStyle.HLR;
                    transaction.Commit();
                }
                // Names run kh-legend-001, kh-legend-002 and so on, one for each type in the
                // dictionary's enumeration order.
                string name = $"kh-legend-{++index:000}";
                var options = new ImageExportOptions
                {
                    ExportRange = ExportRange.SetOfViews,
                    FilePath = Path.Combine(folder, name),
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 800,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                };
                options.SetViewsAndSheets(new[] { view.Id });
                _document.ExportImage(options);
                // The file is matched by prefix with a wildcard because the exported file name can
                // carry a suffix. A type with no file found is left out of the result.
                string? file = Directory.GetFiles(folder, name + "*.png").FirstOrDefault();
                if (file is not null)
                {
                    pictures[typeGlobalId] = file;
                }
            }
        }
        finally
        {
            // Rolling back in finally discards the created views even when an export throws, but
            // PNG files already written stay on disk.
            group.RollBack();
        }
        return pictures;
    }
}
