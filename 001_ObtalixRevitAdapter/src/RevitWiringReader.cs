using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Wiring;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Reads the current plan view for auto-wiring. It finds the electrical devices
/// the wires tie to and the wire lines already drawn in the wiring line style.
/// It also lists the project's line styles.
/// </summary>
public static class RevitWiringReader
{
    /// <summary>The device categories, as shown to the user.</summary>
    public const string CategoryNames =
        "โคม · สวิตช์ · ปลั๊ก/อุปกรณ์ไฟฟ้า · ตู้ไฟ · อุปกรณ์สื่อสาร/ข้อมูล/โทรศัพท์ · "
        + "แจ้งเหตุเพลิงไหม้ · รักษาความปลอดภัย · เครื่องกล · Generic Models";

    /// <summary>The categories whose family instances count as wiring devices.</summary>
    public static IReadOnlyList<BuiltInCategory> Categories { get; } =
    [
        BuiltInCategory.OST_LightingFixtures,    // โคม
        BuiltInCategory.OST_LightingDevices,
        BuiltInCategory.OST_ElectricalFixtures,  // สวิตช์, ปลั๊ก/อุปกรณ์ไฟฟ้า
        BuiltInCategory.OST_ElectricalCircuit,
        BuiltInCategory.OST_ElectricalEquipment, // ตู้ไฟฟ้า
        BuiltInCategory.OST_CommunicationDevices,  // อุปกรณ์สื่อสาร/ข้อมูล/โทรศัพท์
        BuiltInCategory.OST_TelephoneDevices,
        BuiltInCategory.OST_MechanicalEquipment,
        BuiltInCategory.OST_FireAlarmDevices,    // แจ้งเหตุเพลิงไหม้
        BuiltInCategory.OST_GenericModel,        // Generic Models
        BuiltInCategory.OST_SecurityDevices,     // รักษาความปลอดภัย
        BuiltInCategory.OST_AudioVisualDevices
    ];

    /// <summary>Returns <c>null</c> when the view is a plan that can host the wires.
    /// Otherwise it returns the reason the view cannot.</summary>
    public static string? WhyNot(View view) =>
        view is ViewPlan plan && !view.IsTemplate
            && (plan.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan)
            ? null
            : "Auto Wiring 2D ใช้ได้ในแปลน (Floor / Ceiling / Structural Plan) — เปิดแปลนไฟฟ้าแล้วสั่งใหม่";

    /// <summary>True for a point-placed family instance in one of the device categories.</summary>
    public static bool IsDevice(Element element) =>
        element is FamilyInstance { Location: LocationPoint } instance
        && instance.Category is { } category
        && Categories.Any(c => (long)c == category.Id.Value);

    /// <summary>The device as the core's wiring source. Its label is the type mark,
    /// or the type name when there is no type mark.</summary>
    public static WiringDevice Device(Element element)
    {
        // The cast relies on the caller passing a device; IsDevice guarantees a LocationPoint, and
        // any other location throws here.
        var point = ((LocationPoint)element.Location).Point;
        var type = element.Document.GetElement(element.GetTypeId()) as ElementType;
        var mark = TypeParameters.TypeMark(type)?.AsString();
        // A blank or whitespace type mark falls back to the type name, and a missing type falls
        // back to the element's own name.
        var name = !string.IsNullOrWhiteSpace(mark) ? mark : type?.Name ?? element.Name;
        // Only X and Y are kept, so the device's elevation is dropped and every device lands on
        // the same plane.
        return new WiringDevice(element.Id, new Pt(Units.ToMillimetres(point.X), Units.ToMillimetres(point.Y)),
            $"{name} ({element.Category?.Name})");
    }

    /// <summary>
    /// The existing wires on the view that are drawn in <paramref name="lineStyle"/>,
    /// as segments in millimetres. A straight line gives one segment. Any other
    /// curve is split into chords along its tessellation.
    /// </summary>
    public static IReadOnlyList<WiringSegment> Existing(Document document, View view, string? lineStyle) =>
        new FilteredElementCollector(document, view.Id)
            .OfClass(typeof(CurveElement))
            .Cast<CurveElement>()
            .Where(curve => curve.LineStyle?.Name == lineStyle && curve.GeometryCurve.IsBound)
            .SelectMany(curve => curve.GeometryCurve is Line line
                ? [new WiringSegment(ToPt(line.GetEndPoint(0)), ToPt(line.GetEndPoint(1)))]
                : Chords(curve.GeometryCurve.Tessellate()))
            .ToList();

    /// <summary>
    /// A tessellation of n points gives n - 1 chords, so fewer than two points yield no segment at
    /// all.
    /// </summary>
    private static IEnumerable<WiringSegment> Chords(IList<XYZ> points)
    {
        // Each chord starts where the previous one ends, so the chain stays connected with no
        // gaps.
        for (var i = 1; i < points.Count; i++)
            yield return new WiringSegment(ToPt(points[i - 1]), ToPt(points[i]));
    }

    /// <summary>The positions of the devices in the view, in millimetres.</summary>
    public static IReadOnlyList<Pt> DevicePoints(Document document, View view) =>
        new FilteredElementCollector(document, view.Id)
            .WherePasses(new ElementMulticategoryFilter([.. Categories]))
            .WhereElementIsNotElementType()
            .Where(IsDevice)
            .Select(element => ToPt(((LocationPoint)element.Location).Point))
            .ToList();

    /// <summary>The project's line styles, sorted by name. The preview style and
    /// system styles are left out. The wiring style is always in the list.</summary>
    public static IReadOnlyList<string> LineStyles(Document document) =>
        document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories
        .Cast<Category>()
        .Select(category => category.Name)
        .Where(name => name != "KH_Wiring Preview" && !name.StartsWith('<'))
        .Append("KH_Wiring")
        .Distinct()
        .OrderBy(name => name, StringComparer.CurrentCulture)
        .ToList();

    /// <summary>The number of preview lines still in the model.</summary>
    public static int PreviewLines(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(CurveElement)).Cast<CurveElement>()
            .Count(curve => curve.LineStyle?.Name == "KH_Wiring Preview");

    /// <summary>A pick filter that allows devices only and skips the excluded element.</summary>
    public sealed class DeviceFilter(ElementId exclude) : ISelectionFilter
    {
        /// <inheritdoc/>
        public bool AllowElement(Element element) => IsDevice(element) && element.Id != exclude;

        /// <inheritdoc/>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Model X and Y are taken as they stand, not projected onto the view's right and up axes as
    /// ViewPlane.ToView does.
    /// </summary>
    private static Pt ToPt(XYZ point) => new(Units.ToMillimetres(point.X), Units.ToMillimetres(point.Y));
}
