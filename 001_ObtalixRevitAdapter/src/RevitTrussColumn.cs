/*
 * Converts Revit columns into millimetre-based TrussColumnSite records. IsColumn filters
 * candidates, Levels lists levels by elevation, and Site derives heights from level parameters,
 * falling back to the bounding box and then the location point.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Truss;

namespace Obtalix.Revit.Adapter;

public static class RevitTrussColumn
{
    /// <summary>
    /// Converts Revit internal feet to millimetres.
    /// </summary>
    private const double Mm = 304.8;

    public static bool IsColumn(Element e)
        => e is FamilyInstance { Location: LocationPoint } &&
           e.Category?.Id.Value is -2001330 or -2000100;

    public static IReadOnlyList<(string Name, double Z)> Levels(Document document)
        => [.. new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => (l.Name, l.Elevation * Mm))];

    public static TrussColumnSite Site(Document document, FamilyInstance column)
    {
        // Gives the level elevation plus offset in millimetres, or null if the level is missing or
        // not a Level; a missing offset counts as zero.
        double? Z(BuiltInParameter level, BuiltInParameter offset)
        {
            ElementId? id = column.get_Parameter(level)?.AsElementId();
            if (id is null || document.GetElement(id) is not Level level0)
                return null;
            return (level0.Elevation + (column.get_Parameter(offset)?.AsDouble() ?? 0)) * Mm;
        }
        XYZ p = ((LocationPoint)column.Location).Point;
        BoundingBoxXYZ box = column.get_BoundingBox(null);
        double bottom = Z(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)
            ?? (box is null ? p.Z * Mm : box.Min.Z * Mm);
        // With no top level and no bounding box, the height defaults to 3000 mm.
        double top = Z(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
            ?? (box is null ? bottom + 3000 : box.Max.Z * Mm);
        string? applicationMark = column.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
        string name = string.IsNullOrWhiteSpace(applicationMark)
            ? $"{column.Symbol.FamilyName} : {column.Name}" : applicationMark;
        // Converts radians to degrees, rounded to six places; π/2 gives 90.
        double angle = ((LocationPoint)column.Location).Rotation * 180 / Math.PI;
        return new TrussColumnSite(name, p.X * Mm, p.Y * Mm,
            bottom, top, Math.Round(angle, 6), column.Id.Value);
    }
}
