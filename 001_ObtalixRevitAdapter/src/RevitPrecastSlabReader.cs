using Autodesk.Revit.DB;
using Obtalix.Core.FloorSlab;
using Obtalix.Core.Naming;

namespace Obtalix.Revit.Adapter;

/// <summary>Reads the project's placed precast-plank footprints and the plank and tag types on offer.</summary>
public static class RevitPrecastSlabReader
{
    /// <summary>
    /// The family name carries Thai text, so this string must keep its exact characters; IsPlank
    /// and the type ordering match only on the "PrecastPlank" prefix, ignoring case.
    /// </summary>
    public const string LorrivanFamily = "PrecastPlank(แผ่นพื้นสำเร็จ)";

    /// <summary>A precast-plank instance, by its family name.</summary>
    public static bool IsPlank(FamilyInstance instance) =>
        LorrivanNames.StartsWith(instance.Symbol?.FamilyName, "PrecastPlank", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every structural-framing type with its section, precast planks first, then by family, width, thickness
    /// and type name.
    /// </summary>
    public static IReadOnlyList<PlankType> Types(Document document) => new FilteredElementCollector(document)
        .OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFraming).Cast<FamilySymbol>()
        .Select(s => { var (w, t) = Section(s); return new PlankType(s.Id, s.FamilyName, s.Name, w, t); })
        .OrderBy(t => LorrivanNames.StartsWith(t.Family, "PrecastPlank", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
        .ThenBy(t => t.Family, StringComparer.CurrentCulture).ThenBy(t => t.WidthMm).ThenBy(t => t.ThicknessMm)
        .ThenBy(t => t.Type, StringComparer.CurrentCulture).ToList();

    /// <summary>Structural framing tag types, the add-in's own families first.</summary>
    public static IReadOnlyList<SlabTagType> TagTypes(Document document) => new FilteredElementCollector(document)
        .OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFramingTags).Cast<FamilySymbol>()
        .Select(s => new SlabTagType(s.Id, s.FamilyName, s.Name, false))
        .OrderBy(t => LorrivanNames.IsAddins(t.Family) ? 0 : 1)
        .ThenBy(t => t.Family, StringComparer.CurrentCulture).ThenBy(t => t.Type, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Each plank whose top lies between 1500 mm below and 500 mm above <paramref name="level"/>, as the footprint
    /// its type's width occupies along its location line; a type without a real <c>b</c> counts as 350 mm wide.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<SlabPoint>> Planks(Document document, Level level)
    {
        var elevation = Units.ToMillimetres(level.ProjectElevation);
        var footprints = new List<IReadOnlyList<SlabPoint>>();
        foreach (var plank in new FilteredElementCollector(document)
                     .OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>().Where(IsPlank))
        {
            // Only planks placed along a straight location line give a footprint; curved or
            // point-based instances are skipped.
            if (plank.Location is not LocationCurve { Curve: Line line }) continue;
            // A null view gives the model bounding box; an instance without geometry has none and
            // is skipped.
            var box = plank.get_BoundingBox(null);
            if (box is null) continue;
            var top = Units.ToMillimetres(box.Max.Z);
            // The band is asymmetric: a level at 3000 mm takes tops from 1500 mm to 3500 mm, so
            // planks hung below the level still count.
            if (top < elevation - 1500 || top > elevation + 500) continue;
            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            // The type's thickness is not needed for a footprint; ToppingPlanks reads the same
            // section for it.
            var (width, _) = Section(plank.Symbol);
            var footprint = PlankLayouts.Footprint(
                new Plank(new SlabPoint(Units.ToMillimetres(start.X), Units.ToMillimetres(start.Y)),
                    new SlabPoint(Units.ToMillimetres(end.X), Units.ToMillimetres(end.Y))),
                width > 0 ? width : 350);
            // An empty footprint, as from a zero-length line, is dropped rather than added.
            if (footprint.Count > 0)
                footprints.Add(footprint);
        }
        return footprints;
    }

    /// <summary>
    /// Each plank on the same band as <see cref="Planks"/>, as its footprint, its top in mm and its type's
    /// <c>h</c>; the thickness falls back to the height of the plank's bounding box when the type has none.
    /// </summary>
    public static IReadOnlyList<ToppingPlank> ToppingPlanks(Document document, Level level)
    {
        var elevation = Units.ToMillimetres(level.ProjectElevation);
        var planks = new List<ToppingPlank>();
        foreach (var plank in new FilteredElementCollector(document)
                     .OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>().Where(IsPlank))
        {
            if (plank.Location is not LocationCurve { Curve: Line line }) continue;
            var box = plank.get_BoundingBox(null);
            if (box is null) continue;
            var top = Units.ToMillimetres(box.Max.Z);
            // Same band as Planks, so both lists cover the same planks for one level.
            if (top < elevation - 1500 || top > elevation + 500) continue;
            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            var (width, thick) = Section(plank.Symbol);
            var footprint = PlankLayouts.Footprint(
                new Plank(new SlabPoint(Units.ToMillimetres(start.X), Units.ToMillimetres(start.Y)),
                    new SlabPoint(Units.ToMillimetres(end.X), Units.ToMillimetres(end.Y))),
                width > 0 ? width : 350);
            // The fallback thickness is the box height, which also takes in any slope or
            // projection, so it can exceed the true section.
            if (footprint.Count > 0)
                planks.Add(new ToppingPlank(footprint, top, thick > 0 ? thick : Units.ToMillimetres(box.Max.Z - box.Min.Z)));
        }
        return planks;
    }

    /// <summary>A plank type's section, mm, read off its <c>b</c>/<c>h</c> parameters, falling back to the built-in
    /// section width and height; 0 where neither holds a value.</summary>
    public static (double WidthMm, double ThicknessMm) Section(FamilySymbol symbol) =>
        (Mm(symbol, "b", BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH),
            Mm(symbol, "h", BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT));

    private static double Mm(FamilySymbol symbol, string name, BuiltInParameter fallback)
    {
        // A family "b" or "h" parameter wins over the built-in section width or height; a
        // non-length or empty parameter gives 0, which callers treat as unknown.
        var parameter = symbol.LookupParameter(name) ?? symbol.get_Parameter(fallback);
        return parameter is { StorageType: StorageType.Double, HasValue: true } ? Units.ToMillimetres(parameter.AsDouble()) : 0;
    }
}
