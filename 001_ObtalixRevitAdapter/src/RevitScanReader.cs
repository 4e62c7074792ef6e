/*
 * Walks a Revit model and each loaded linked model, turning the non-type elements of the scan
 * categories into ScanElement records with key, type, level, phase, workset, materials and metric
 * quantities. Read runs Collect once per document, Collect filters elements, and Element assembles
 * each record, calling Measures for the dimensions that suit the category's shape. For walls,
 * WallHoles uses Flat to map interior face loops and insert boxes into wall coordinates (run along
 * the location curve, height) and passes them to WallOpenings.Measure. Select splits the same key
 * format to highlight elements again, reaching linked ones through link references.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Revit.Adapter;

// reads the model's elements and their quantities for the estimate scan, real wall holes included
public static partial class RevitScanReader
{
    /// <summary>
    /// a linked element's key is the link instance's UniqueId, this character, then the element's
    /// UniqueId; Select splits at the first occurrence
    /// </summary>
    const char LinkSeparator = '/'; // between the link instance and the element id inside the link

    /// <summary>
    /// LevelOf tries these in this order after the element's own LevelId, and the first one holding
    /// an ElementId that resolves to a Level wins, so the order sets the priority
    /// </summary>
    static readonly BuiltInParameter[] LevelParameters =
    {
        BuiltInParameter.FAMILY_HOST_LEVEL_PARAM, BuiltInParameter.WALL_BASE_CONSTRAINT,
        BuiltInParameter.ROOF_BASE_LEVEL_PARAM, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM,
        BuiltInParameter.LEVEL_PARAM, BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM
    };

    // the host document's own elements, then those of every linked model
    public static (IReadOnlyList<ScanElement> Elements, int Skipped) Read(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        List<ScanElement> elements = [];
        // host elements get no link id or name, so their keys stay plain UniqueIds
        var skipped = Collect(document, null, null, elements);
        // only links whose document is loaded add elements; an unloaded link gives a null
        // document, adds nothing and doesn't count as skipped
        foreach (var link in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            if (link.GetLinkDocument() is { } linked)
                skipped += Collect(linked, link.UniqueId, linked.Title, elements);
        // Skipped counts only the non-primary design-option elements, summed over the host and
        // every loaded link
        return (elements, skipped);
    }

    public static string ProjectId(Document document) => GlobalIds.Of(document, document.ProjectInformation);

    // an element living in a linked model is reached through a link reference
    public static int Select(UIDocument ui, IReadOnlyList<string> uniqueIds)
    {
        var document = ui.Document;
        List<ElementId> local = [];
        List<Reference> linked = [];
        foreach (var id in uniqueIds)
        {
            // no separator means the id belongs to an element of the host document
            var separator = id.IndexOf(LinkSeparator);
            if (separator < 0)
            {
                // an id that no longer resolves is dropped without notice and isn't counted in the
                // result
                if (document.GetElement(id) is { } here) local.Add(here.Id);
                continue;
            }
            // the part before the separator must be a link instance in the host, and the part
            // after it is looked up in that link's document
            if (document.GetElement(id[..separator]) is not RevitLinkInstance link) continue;
            if (link.GetLinkDocument()?.GetElement(id[(separator + 1)..]) is { } there)
                linked.Add(new Reference(there).CreateLinkReference(link));
        }
        // link references can't be given as ElementIds, so once any linked element is present
        // every host element is wrapped as a Reference too, keeping it in the same selection
        if (linked.Count > 0) ui.Selection.SetReferences(local.Select(e => new Reference(document.GetElement(e)))
            .Concat(linked).ToList());
        else ui.Selection.SetElementIds(local);
        // only host ids are passed, so a selection made entirely of linked elements isn't zoomed
        // to
        if (local.Count > 0) ui.ShowElements(local);
        // the count of ids that resolved, e.g. three ids with one stale give 2
        return local.Count + linked.Count;
    }

    static int Collect(Document document, string? linkId, string? linkName, List<ScanElement> into)
    {
        var skipped = 0;
        foreach (var category in ScanCategories.All)
        {
            // a category name that isn't a BuiltInCategory member is skipped whole and adds
            // nothing to the skipped count
            if (!Enum.TryParse(category.BuiltIn, out BuiltInCategory builtIn)) continue;
            foreach (var element in new FilteredElementCollector(document).OfCategory(builtIn).WhereElementIsNotElementType())
            {
                if (element is Wall wall && wall.IsStackedWallMember) continue; // worked on as one stacked wall
                // an element outside any design option has a null DesignOption and is kept
                if (element.DesignOption is { IsPrimary: false }) { skipped++; continue; } // an unchosen design-option variant
                into.Add(Element(document, element, category, linkId, linkName));
            }
        }
        return skipped;
    }

    static ScanElement Element(Document document, Element element, ScanCategoryInfo category, string? linkId, string? linkName)
    {
        // type can be null, so every field taken from it falls back to an empty string or the
        // element's own name
        var type = document.GetElement(element.GetTypeId()) as ElementType;
        var level = LevelOf(document, element);
        // e.g. link "L1" and element "E9" give the key "L1/E9"
        var key = linkId is null ? element.UniqueId : linkId + LinkSeparator + element.UniqueId;

        // global is the element's id value, which only identifies it inside its own document; the
        // key carries the link prefix. With no level the name is a fixed placeholder and the
        // elevation 0. Length, area and volume are only read when the category asks for them, and
        // are converted from internal units. The demolished flag is true whenever any demolished
        // phase is set, and the last value is the parent's type name only for a nested family
        // instance, else null.
        var global = element.Id.Value; return new(key, global, category.Key, type?.FamilyName ?? string.Empty,
            type?.Name ?? element.Name,
            // mark
            element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty,
            level?.Name ?? "(ไม่มี Level)", level is null ? 0 : UnitUtils.ConvertFromInternalUnits(level.Elevation, UnitTypeId.Meters),
            document.GetElement(element.CreatedPhaseId)?.Name ?? string.Empty, Workset(document, element),
            Materials(document, element),
            type?.get_Parameter(BuiltInParameter.UNIFORMAT_CODE)?.AsString() ?? string.Empty,
            category.Length ? UnitUtils.ConvertFromInternalUnits(Length(element, category), UnitTypeId.Meters) : 0,
            category.Area ? UnitUtils.ConvertFromInternalUnits(Area(element), UnitTypeId.SquareMeters) : 0,
            category.Volume ? UnitUtils.ConvertFromInternalUnits(Double(element, BuiltInParameter.HOST_VOLUME_COMPUTED), UnitTypeId.CubicMeters) : 0,
            element.DemolishedPhaseId != ElementId.InvalidElementId, linkName, GeometryKey(element),
            Measures(document, element, category, out var openings),
            openings,
            type?.get_Parameter(BuiltInParameter.ALL_MODEL_COST)?.AsString() ?? string.Empty,
            type?.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString() ?? string.Empty,
            element is FamilyInstance { SuperComponent: { } over } ? document.GetElement(over.GetTypeId())?.Name ?? over.Name : null);
    }

    // the dimensions a takeoff of this shape measures, and a wall's openings
    static Dictionary<string, double> Measures(Document document, Element element, ScanCategoryInfo info, out IReadOnlyList<ScanOpening>? openings)
    {
        // openings stays null for everything except a wall that reaches WallHoles
        openings = null;
        Dictionary<string, double> sizes = new(StringComparer.Ordinal);
        // Run, Enclosure, Line and None shapes return here, so the category switch below only runs
        // for the remaining shapes
        switch (info.Shape)
        {
            case ScanShape.Run: sizes["SIZE"] = RunSize(element); return sizes;
            case ScanShape.Enclosure: sizes["PERIMETER"] = Metres(Double(element, BuiltInParameter.HOST_PERIMETER_COMPUTED)); return sizes;
            case ScanShape.Line:
            case ScanShape.None: return sizes; // nothing to measure
        }
        switch (info.Key)
        {
            // an element of the wall category that isn't a Wall object matches no case and returns
            // empty sizes
            case ScanCategory.Walls when element is Wall wall:
                sizes["THICKNESS"] = Metres(wall.Width);
                (var wallHeight, var wallHoles, openings) = WallHoles(document, wall);
                sizes["HEIGHT"] = wallHeight;
                sizes["OPENING_AREA"] = wallHoles;
                break;
            case ScanCategory.Floors:
                sizes["THICKNESS"] = Metres(Double(element, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM));
                sizes["PERIMETER"] = Metres(Double(element, BuiltInParameter.HOST_PERIMETER_COMPUTED));
                break;
            case ScanCategory.Ceilings:
                {
                    // the box is axis-aligned in model space, so a ceiling turned in plan reports
                    // its box extents; e.g. a 4 m by 3 m box gives LENGTH 4 and WIDTH 3 whatever
                    // the orientation
                    var box = element.get_BoundingBox(null);
                    if (box is not null)
                    {
                        var along = Metres(box.Max.X - box.Min.X);
                        var across = Metres(box.Max.Y - box.Min.Y);
                        sizes["LENGTH"] = Math.Max(along, across);
                        sizes["WIDTH"] = Math.Min(along, across);
                        sizes["THICKNESS"] = Metres(box.Max.Z - box.Min.Z);
                    }
                    break;
                }
            case ScanCategory.StructuralColumns:
            case ScanCategory.StructuralFraming:
                var (width, depth) = Section(document, element);
                sizes["WIDTH"] = width;
                sizes["DEPTH"] = depth;
                break;
            case ScanCategory.Doors:
            case ScanCategory.Windows:
                var (openWidth, openHeight) = Size(document, element);
                sizes["WIDTH"] = openWidth;
                sizes["HEIGHT"] = openHeight;
                break;
        }
        return sizes;
    }

    // the wall's height and how much it loses to its holes, and each hole's share of it
    static (double Height, double OpeningArea, IReadOnlyList<ScanOpening>? Openings) WallHoles(Document document, Wall wall)
    {
        // the box height is what is returned when no face loops could be read
        var height = wall.get_BoundingBox(null) is { } box ? Metres(box.Max.Z - box.Min.Z) : 0;
        // without a location curve there is no wall axis to map points onto, so no openings are
        // measured
        if (wall.Location is not LocationCurve { Curve: { } curve })
            return (height, 0, null);

        List<IReadOnlyList<(double, double)>> openings = [];
        try
        {
            // every edge loop of each interior side face is kept, the outer boundary and any hole
            // boundaries alike; WallOpenings.Measure works out which is which
            foreach (var face in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior))
                if (wall.GetGeometryObjectFromReference(face) is Face solid)
                    foreach (EdgeArray loop in solid.EdgeLoops)
                    {
                        List<(double, double)> outline = [];
                        foreach (var curve2 in loop)
                            foreach (var point in ((Edge)curve2).Tessellate())
                            {
                                var corner = Flat(curve, point);
                                // consecutive tessellated points closer than 1e-6 m (summed x and
                                // y difference, after Flat) collapse into one, removing the shared
                                // point where one edge ends and the next begins
                                if (outline.Count == 0 || Math.Abs(outline[^1].Item1 - corner.Item1) + Math.Abs(outline[^1].Item2 - corner.Item2) > 1e-6)
                                    outline.Add(corner);
                            }
                        openings.Add(outline);
                    }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return (height, 0, null); }

        List<(Element Door, InsertFrame Frame)> inserts = [];
        // rectangular openings are included; shadows, embedded walls and shared embedded inserts
        // are not, and an insert without a bounding box is left out
        foreach (var id in wall.FindInserts(true, false, false, false))
            if (document.GetElement(id) is { } door && door.get_BoundingBox(null) is { } at)
            {
                // all eight corners are mapped because the box is aligned to model axes while the
                // wall can run at any angle; the min and max of the mapped points then frame the
                // insert along and up the wall
                List<(double, double)> corners = [.. new XYZ[] {
                    new(at.Min.X, at.Min.Y, at.Min.Z), new(at.Max.X, at.Min.Y, at.Min.Z),
                    new(at.Min.X, at.Max.Y, at.Min.Z), new(at.Max.X, at.Max.Y, at.Min.Z),
                    new(at.Min.X, at.Min.Y, at.Max.Z), new(at.Max.X, at.Min.Y, at.Max.Z),
                    new(at.Min.X, at.Max.Y, at.Max.Z), new(at.Max.X, at.Max.Y, at.Max.Z)
                }.Select(c => Flat(curve, c))]; // the insert's box corners, in wall coordinates
                inserts.Add((door, new(
                    door.UniqueId,
                    corners.Min(c => c.Item1), corners.Min(c => c.Item2),
                    corners.Max(c => c.Item1), corners.Max(c => c.Item2))));
            }

        // each insert frame is identified by its UniqueId, which holes.Of uses below to give that
        // insert its own share
        var holes = WallOpenings.Measure(openings, inserts.Select(i => i.Frame).ToList());
        List<ScanOpening> holesAt = [.. inserts.Select(i =>
        {
            var (width, depth) = Size(document, i.Door);
            // the kind label is one fixed string for doors, another for windows and a third for
            // any other insert category
            var kind = i.Door.Category?.BuiltInCategory switch { BuiltInCategory.OST_Doors => "ประตู", BuiltInCategory.OST_Windows => "หน้าต่าง", _ => "ช่องเปิด" };
            string name = (document.GetElement(i.Door.GetTypeId()) as ElementType)?.Name ?? i.Door.Name;
            return new ScanOpening(i.Door.UniqueId, kind, name, width, depth, holes.Of(i.Frame.Id));
        })];
        // Measure's height replaces the box height once any face loop was read; holesAt becomes
        // null when the wall has no inserts
        return (openings.Count > 0 ? holes.Height : height, holes.Total, holesAt.Count > 0 ? holesAt : null);
    }

    // place a point on a wall — its run along it, and its height
    static (double, double) Flat(Curve curve, XYZ point)
    {
        double along;
        if (curve is Arc arc)
        {
            // projecting at the arc centre's elevation keeps the point's height from affecting the
            // result; the angle from the arc's start times the radius is the run, e.g. 0.5 rad on
            // a 5 ft radius gives 2.5 ft, about 0.762 m, and a failed projection gives 0
            var over = arc.Project(new(point.X, point.Y, arc.Center.Z));
            along = over is null ? 0 : (over.Parameter - arc.GetEndParameter(0)) * arc.Radius;
        }
        else
        {
            var start = curve.GetEndPoint(0);
            var direction = (curve.GetEndPoint(1) - start).Normalize();
            // any non-arc curve is treated as the straight line between its endpoints, measured in
            // plan; points before the start give a negative run
            along = new XYZ(point.X - start.X, point.Y - start.Y, 0).DotProduct(new(direction.X, direction.Y, 0));
        }
        // the height is the absolute model Z, not a height above the wall's base
        return (Metres(along), Metres(point.Z));
    }

    // the section's b and h, from the element or its type
    static (double Width, double Depth) Section(Document document, Element element)
    {
        // the type is resolved once and passed along, so each size is searched on the element
        // first and then on its type
        var type = document.GetElement(element.GetTypeId());
        return (Size("b", BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, element, type), Size("h", BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, element, type));
    }

    static double Metres(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);

    static double Length(Element element, ScanCategoryInfo category)
    {
        // walls and pipes take only the curve length parameter, with no fallback, so they report 0
        // when it is missing
        if (category.Key is ScanCategory.Walls or ScanCategory.Pipes)
            return Double(element, BuiltInParameter.CURVE_ELEM_LENGTH);
        if (category.Key == ScanCategory.StructuralFraming)
        {
            var cut = Double(element, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH);
            // the cut length is preferred when it is positive, else the instance length is used
            return cut > 0 ? cut : Double(element, BuiltInParameter.INSTANCE_LENGTH_PARAM);
        }
        if (category.Shape is ScanShape.Run or ScanShape.Line)
        {
            var stored = Double(element, BuiltInParameter.CURVE_ELEM_LENGTH);
            if (stored > 0) return stored;
            // a railing has no curve length of its own, so its path segments are summed
            if (element is Railing rail)
                return rail.GetPath().Sum(c => c.Length);
            if (element.Location is LocationCurve { Curve: { } curve })
                return curve.Length;
        }
        // every other case ends here, returning 0 when the parameter is missing
        return Double(element, BuiltInParameter.INSTANCE_LENGTH_PARAM);
    }

    // the host's own computed area, else a run's surface area
    static double Area(Element element)
    {
        var counted = Double(element, BuiltInParameter.HOST_AREA_COMPUTED);
        // a zero or missing host area falls back to the surface area a pipe or duct reports
        return counted > 0 ? counted : Double(element, BuiltInParameter.RBS_CURVE_SURFACE_AREA);
    }

    // where the element sits — its own, or the one its host carries
    static Level? LevelOf(Document document, Element element)
    {
        if (element.LevelId != ElementId.InvalidElementId && document.GetElement(element.LevelId) is Level own)
            return own;

        foreach (var builtIn in LevelParameters)
        {
            var parameter = element.get_Parameter(builtIn);
            if (parameter is null || parameter.StorageType != StorageType.ElementId) continue;
            if (document.GetElement(parameter.AsElementId()) is Level level) return level;
        }

        // the id check keeps an element from recursing into itself as its own host
        if (element is FamilyInstance { Host: { } host } && host.Id != element.Id)
            return LevelOf(document, host); // an insert takes its host's level
        if (element is SlabEdge)
            return NearestLevel(document, element); // no level of its own — sits at its floor

        return null;
    }

    // the level whose elevation lies closest to the top of the element's box
    internal static Level? NearestLevel(Document document, Element element)
    {
        // ProjectElevation and the box top are both in internal feet; e.g. levels at 0 and 10 ft
        // with a box top at 9 ft pick the 10 ft level, and on a tie OrderBy keeps the collector's
        // first
        var box = element.get_BoundingBox(null);
        return box is null ? null
            : new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => Math.Abs(l.ProjectElevation - box.Max.Z)).FirstOrDefault();
    }

    /// <summary>
    /// documents without worksharing, and elements without a workset, report an empty name
    /// </summary>
    static string Workset(Document document, Element element) =>
        document.IsWorkshared && element.WorksetId != WorksetId.InvalidWorksetId
        ? document.GetWorksetTable().GetWorkset(element.WorksetId)?.Name ?? string.Empty
        : string.Empty;

    static string Materials(Document document, Element element)
    {
        // material names are deduplicated, and ids that don't resolve are dropped
        List<string> names = [.. element.GetMaterialIds(false).Select(id => document.GetElement(id)?.Name).OfType<string>().Distinct()];
        // up to two names are joined with " + "; with more, e.g. four, the first two are followed
        // by a fixed marker and the count 2 of the rest
        return names.Count > 2 ? $"{names[0]} + {names[1]} + อีก {names.Count - 2}" : string.Join(" + ", names);
    }

    // the bounding box, rounded to whole millimetres
    static string GeometryKey(Element element)
    {
        // rounding to whole millimetres with the invariant culture keeps the key stable across
        // locales and sub-millimetre noise
        static string Mm(double feet) => Math.Round(UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters)).ToString(CultureInfo.InvariantCulture);
        // the box is in the element's own document coordinates, so a linked element's key is in
        // its link's frame
        var box = element.get_BoundingBox(null);
        return box is null ? string.Empty
            : string.Join(',', Mm(box.Min.X), Mm(box.Min.Y), Mm(box.Min.Z), Mm(box.Max.X), Mm(box.Max.Y), Mm(box.Max.Z));
    }

    // a double's value, or 0 where the storage doesn't match or the element doesn't carry it
    static double Double(Element element, BuiltInParameter parameter)
    {
        var p = element.get_Parameter(parameter);
        // values come back in Revit's internal units; each caller converts them
        return p is null || p.StorageType != StorageType.Double ? 0 : p.AsDouble();
    }

    // a size by the name the project gave it, on the element or its type, else the built-in one — in metres
    static double Size(string name, BuiltInParameter fallback, Element element, Element? type)
    {
        // a named parameter on the element, then on its type, outranks the built-in; a zero or
        // negative value counts as missing
        foreach (var owner in new[] { element, type })
        {
            var parameter = owner?.LookupParameter(name);
            if (parameter is not null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > 0)
                return Metres(parameter.AsDouble());
        }
        // only when no positive named value was found is the built-in tried, again on the element
        // before the type
        foreach (var owner in new[] { element, type })
        {
            var parameter = owner?.get_Parameter(fallback);
            if (parameter is not null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > 0)
                return Metres(parameter.AsDouble());
        }
        // 0 means no source held a positive size
        return 0;
    }

    // a door's or window's width and height, from the element or its type, in metres
    static (double Width, double Height) Size(Document document, Element element)
    {
        var type = document.GetElement(element.GetTypeId());
        // width and height are searched separately, so each may come from a different parameter or
        // owner
        return (Size([BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM], element, type),
            Size([BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM], element, type));
    }

    // a pipe's or duct's size: its diameter, else its width, in metres
    static double RunSize(Element element) =>
        Size([BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_WIDTH_PARAM],
            element, element.Document.GetElement(element.GetTypeId()));

    // the first of a set of built-ins that carries a size, in metres
    static double Size(BuiltInParameter[] parameters, Element element, Element? type)
    {
        // parameter order outranks owner: a type's earlier parameter beats a later parameter on
        // the instance
        foreach (var builtIn in parameters)
            foreach (var owner in new[] { element, type })
            {
                var parameter = owner?.get_Parameter(builtIn);
                if (parameter is not null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > 0)
                    return Metres(parameter.AsDouble());
            }
        return 0;
    }

    /// <summary>
    /// rounds internal feet to the nearest whole millimetre as an invariant string, e.g. 1 ft is
    /// 304.8 mm and gives "305"
    /// </summary>
    internal static string Mm(double feet) =>
        Math.Round(UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters)).ToString(CultureInfo.InvariantCulture);
}
