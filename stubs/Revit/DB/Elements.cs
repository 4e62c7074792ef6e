// Stand-in for Revit (the host), which can't be had here: model elements (datums, walls, floors,
// roofs, toposolids, sketches, groups, materials, links, images) hold what they are made with and
// give the geometry that follows from it.
using System.IO;

namespace Autodesk.Revit.DB;

public partial class Document
{
    internal T AddOf<T>(T element, BuiltInCategory category) where T : Element
    {
        Add(element);
        element.Category = CategoryOf(category);
        return element;
    }

    internal IEnumerable<XYZ> ModelExtentPoints() => Elements
        .Where(e => e is not ElementType and not View and not DatumPlane && e.OwnerViewId == ElementId.InvalidElementId)
        .SelectMany(e => e.ExtentPoints());
}

public abstract partial class DatumPlane : Element
{
    private readonly Dictionary<ElementId, Curve> _viewCurves = new();
    private readonly Dictionary<(DatumEnds, ElementId), DatumExtentType> _extents = new();
    private readonly Dictionary<(DatumEnds, ElementId), bool> _bubbles = new();

    // The datum's line in a view; a view-specific extent replaces the model one in that view.
    internal abstract Curve? ModelCurveIn(View view);

    public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
    {
        if (extentMode == DatumExtentType.ViewSpecific && _viewCurves.TryGetValue(view.Id, out var own)) return [own];
        return ModelCurveIn(view) is { } c ? [c] : [];
    }

    public virtual void SetCurveInView(DatumExtentType extentMode, View view, Curve curve)
    {
        if (extentMode == DatumExtentType.ViewSpecific)
        {
            var had = _viewCurves.TryGetValue(view.Id, out var old);
            _viewCurves[view.Id] = curve;
            Document.Changed(() => { if (had) _viewCurves[view.Id] = old!; else _viewCurves.Remove(view.Id); });
        }
        else SetModelCurve(curve);
    }
    internal abstract void SetModelCurve(Curve curve);

    public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) =>
        _extents.TryGetValue((datumEnd, view.Id), out var t) ? t : DatumExtentType.Model;
    public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType datumExtentType) => _extents[(datumEnd, view.Id)] = datumExtentType;

    public bool HasBubbleInView(DatumEnds datumEnd, View view) => _bubbles.TryGetValue((datumEnd, view.Id), out var b) ? b : datumEnd == DatumEnds.End0;
    public void ShowBubbleInView(DatumEnds datumEnd, View view) => _bubbles[(datumEnd, view.Id)] = true;
    public void HideBubbleInView(DatumEnds datumEnd, View view) => _bubbles[(datumEnd, view.Id)] = false;
    public virtual bool CanBeVisibleInView(View view) => !view.IsTemplate && view is not ViewSheet and not ViewDrafting and not ViewSchedule;
}

public partial class Level : DatumPlane
{
    private double _elevation;
    private Line? _extent;

    public static Level Create(Document document, double elevation)
    {
        var level = document.AddOf(new Level { _elevation = elevation }, BuiltInCategory.OST_Levels);
        level.Name = NextName(document);
        return level;
    }

    private static string NextName(Document document)
    {
        int n = 1;
        while (document.Elements.OfType<Level>().Any(l => l.Name == "Level " + n)) n++;
        return "Level " + n;
    }

    public double Elevation
    {
        get => _elevation;
        set { var old = _elevation; _elevation = value; Document?.Changed(() => _elevation = old); }
    }

    // Measured from the project base point.
    public double ProjectElevation => _elevation - BasePoint.GetProjectBasePoint(Document).Position.Z;

    internal override IEnumerable<XYZ> ExtentPoints() => [];

    // Seen edge-on in sections and elevations: a horizontal line across the view at the level's height.
    internal override Curve? ModelCurveIn(View view)
    {
        if (_extent is not null) return Line.CreateBound(At(_extent.GetEndPoint(0)), At(_extent.GetEndPoint(1)));
        var right = view.RightDirection;
        var across = (view.CropBoxActive || !view.CropBox.Min.IsAlmostEqualTo(view.CropBox.Max)
                ? new[] { view.CropBox.Transform.OfPoint(view.CropBox.Min), view.CropBox.Transform.OfPoint(view.CropBox.Max) }
                : Document.ModelExtentPoints())
            .Select(p => p.Subtract(view.Origin).DotProduct(right)).ToList();
        if (across.Count == 0 || across.Max() - across.Min() < 1e-6) return null;
        var o = new XYZ(view.Origin.X, view.Origin.Y, _elevation);
        return Line.CreateBound(o.Add(right.Multiply(across.Min())), o.Add(right.Multiply(across.Max())));
    }
    private XYZ At(XYZ p) => new(p.X, p.Y, _elevation);
    internal override void SetModelCurve(Curve curve) { var old = _extent; _extent = (Line)curve; Document.Changed(() => _extent = old); }
    public override bool CanBeVisibleInView(View view) => base.CanBeVisibleInView(view) && Math.Abs(view.ViewDirection.Z) < 1e-6;
}

public partial class Grid : DatumPlane
{
    private Curve _curve = null!;

    public static Grid Create(Document document, Line line) => Make(document, line);
    public static Grid Create(Document document, Arc arc) => Make(document, arc);
    private static Grid Make(Document document, Curve curve)
    {
        var grid = document.AddOf(new Grid { _curve = curve }, BuiltInCategory.OST_Grids);
        grid.Location = new LocationCurve(curve) { Owner = grid };
        int n = 1;
        while (document.Elements.OfType<Grid>().Any(g => g.Name == n.ToString())) n++;
        grid.Name = n.ToString();
        return grid;
    }

    public Curve Curve => _curve;
    public bool IsCurved => _curve is Arc;
    internal override Curve? ModelCurveIn(View view) => _curve;
    internal override void SetModelCurve(Curve curve)
    {
        var old = _curve;
        _curve = curve;
        ((LocationCurve)Location!).Curve = curve;
        Document.Changed(() => _curve = old);
    }

    // A grid shows in plans, and in sections and elevations whose plane it crosses.
    public override bool CanBeVisibleInView(View view)
    {
        if (!base.CanBeVisibleInView(view)) return false;
        if (view is ViewPlan or View3D || IsCurved) return true;
        var normal = _curve.GetEndPoint(1).Subtract(_curve.GetEndPoint(0)).Normalize().CrossProduct(XYZ.BasisZ);
        return Math.Abs(Math.Abs(normal.DotProduct(view.ViewDirection)) - 1) > 1e-6;
    }

    internal override IEnumerable<XYZ> ExtentPoints() => _curve.Tessellate();
}

public partial class ReferencePlane : Element
{
    internal ReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVector) { BubbleEnd = bubbleEnd; FreeEnd = freeEnd; CutVector = cutVector; }
    public XYZ BubbleEnd { get; }
    internal XYZ FreeEnd { get; }
    internal XYZ CutVector { get; }
    public XYZ Direction => FreeEnd.Subtract(BubbleEnd).Normalize();
    public XYZ Normal => Direction.CrossProduct(CutVector).Normalize();
    public Reference GetReference() => new(this);
    internal override IEnumerable<XYZ> ExtentPoints() => [BubbleEnd, FreeEnd];
}

public partial class ReferencePoint : Element
{
    public XYZ Position { get; set; } = XYZ.Zero;
    internal ElementId HostId { get; set; } = ElementId.InvalidElementId;
    // Its number among an adaptive family's placement points; 0 where it is none.
    internal int PlacementNumber { get; set; }
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || HostId == id;
    internal override IEnumerable<XYZ> ExtentPoints() => [Position];
}

public partial class SketchPlane : Element
{
    private Plane _plane = null!;
    public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { _plane = plane });
    public static SketchPlane Create(Document document, ElementId datumId)
    {
        // Only a level is taken as the datum here, and any other id throws. Revit also accepts a
        // grid or a reference plane for this overload.
        var z = (document.GetElement(datumId) as Level)?.Elevation
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("datumId is not a level.");
        return document.Add(new SketchPlane { _plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z)), LevelId = datumId });
    }
    internal Plane GetPlane() => _plane;
}

// The profile an element was sketched with.
public partial class Sketch : Element
{
    internal Sketch(CurveArrArray profile) => Profile = profile;
    public CurveArrArray Profile { get; }

    // A sketch goes with the element it was drawn for.
    internal ElementId OwnerId { get; set; } = ElementId.InvalidElementId;
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || (id != ElementId.InvalidElementId && OwnerId == id);

    internal static Sketch Of(Document document, IEnumerable<CurveLoop> loops)
    {
        var profile = new CurveArrArray();
        foreach (var loop in loops)
        {
            var array = new CurveArray();
            foreach (var c in loop) array.Append(c);
            profile.Append(array);
        }
        return document.Add(new Sketch(profile));
    }
    internal IEnumerable<IList<XYZ>> Polygons() =>
        Profile.Cast<CurveArray>().Select(a => (IList<XYZ>)a.Cast<Curve>().SelectMany(c => c.Tessellate().SkipLast(1)).ToList());
}

public partial class HostObject : Element
{
    public ElementId SketchId { get; internal set; } = ElementId.InvalidElementId;
    internal Sketch? SketchElement => Document.GetElement(SketchId) as Sketch;

    // The prisms the element is made of.
    internal virtual IEnumerable<Solid> Solids() => [];
    public override GeometryElement? get_Geometry(Options options) => new(Solids());
    internal override IEnumerable<XYZ> ExtentPoints() => Solids().SelectMany(s => s.Vertices);

    /// <summary>
    /// Only family instances hosted by this element are found, plus openings hosted by it when
    /// addRectOpenings is true. includeShadows, includeEmbeddedWalls and
    /// includeSharedEmbeddedInserts are ignored, so embedded walls never come back. Revit adds them
    /// when includeEmbeddedWalls is true.
    /// </summary>
    public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
        Document.Elements.Where(e => (e is FamilyInstance fi && fi.Host?.Id == Id) || (addRectOpenings && e is Opening o && o.Host?.Id == Id))
            .Select(e => e.Id).ToList();
}

public partial class HostObjAttributes : ElementType
{
    private CompoundStructure? _structure;
    public CompoundStructure? GetCompoundStructure() => _structure?.Copy();
    public void SetCompoundStructure(CompoundStructure structure)
    {
        var old = _structure;
        _structure = structure.Copy();
        Document?.Changed(() => _structure = old);
    }
    internal double Thickness => _structure?.GetWidth() ?? 0;
}

public partial class CompoundStructure
{
    private readonly List<CompoundStructureLayer> _layers = new();
    private int _firstCore, _lastCore;

    public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
    {
        var s = new CompoundStructure();
        s._layers.Add(new CompoundStructureLayer(width, layerFunction, materialId));
        return s;
    }
    internal CompoundStructure Copy()
    {
        var s = new CompoundStructure { _firstCore = _firstCore, _lastCore = _lastCore };
        s._layers.AddRange(_layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)));
        return s;
    }

    public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
    public double GetWidth() => _layers.Sum(l => l.Width);
    public int GetFirstCoreLayerIndex() => _firstCore;
    public int GetLastCoreLayerIndex() => _lastCore;
    public EndCapCondition EndCap { get; set; } = EndCapCondition.None;
    public int StructuralMaterialIndex { get; set; } = -1;
    public void SetMaterialId(int layerIdx, ElementId materialId) => _layers[layerIdx].MaterialId = materialId;

    // Offset of a location line from the wall's centre, exterior side positive.
    public double GetOffsetForLocationLine(WallLocationLine wallLocationLine)
    {
        var total = GetWidth();
        double Upto(int count) => _layers.Take(count).Sum(l => l.Width);
        // Only CoreCenterline is worked out. Every other location line gives 0, so the finish-face
        // and core-face lines land on the centre here, whereas Revit gives them their distance
        // from the wall's centre.
        return wallLocationLine switch
        {
            WallLocationLine.CoreCenterline => total / 2 - (Upto(_firstCore) + Upto(_lastCore + 1)) / 2,
            _ => 0
        };
    }
}

public partial class CompoundStructureLayer
{
    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
    {
        Width = width; Function = function; MaterialId = materialId;
    }
    public double Width { get; set; }
    internal MaterialFunctionAssignment Function { get; set; }
    internal ElementId MaterialId { get; set; }
}

public partial class WallType : HostObjAttributes
{
    public WallKind Kind { get; internal set; } = WallKind.Basic;
    public WallFunction Function { get; set; } = WallFunction.Exterior;
    public double Width => Thickness;
}

public partial class Wall : HostObject
{
    private double _height, _baseOffset;
    private bool _flipped;

    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
    {
        if (document.GetElement(wallTypeId) is not Autodesk.Revit.DB.WallType)
            throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
        var wall = document.AddOf(new Wall { _height = height, _baseOffset = offset, _flipped = flip, LevelId = levelId }, BuiltInCategory.OST_Walls);
        wall.SetTypeId(wallTypeId);
        wall.Location = new LocationCurve(curve) { Owner = wall };
        wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)!.Set(structural ? 1 : 0);
        return wall;
    }

    public WallType WallType => (Autodesk.Revit.DB.WallType)Document.GetElement(GetTypeId())!;
    public double Width => WallType.Width;
    public bool Flipped => _flipped;
    public bool IsStackedWallMember => StackedWallOwnerId != ElementId.InvalidElementId;
    internal ElementId StackedWallOwnerId { get; set; } = ElementId.InvalidElementId;
    internal Curve Curve => ((LocationCurve)Location!).Curve;
    private double BaseZ => (Document.GetElement(LevelId) as Level)?.Elevation + _baseOffset ?? Curve.GetEndPoint(0).Z + _baseOffset;

    // The exterior side: left of the wall's direction, unless flipped.
    public XYZ Orientation
    {
        get
        {
            var d = Curve is Line l ? l.Direction : Curve.GetEndPoint(1).Subtract(Curve.GetEndPoint(0)).Normalize();
            var o = XYZ.BasisZ.CrossProduct(d).Normalize();
            return _flipped ? o.Negate() : o;
        }
    }
    public void Flip() { _flipped = !_flipped; Document.Changed(() => _flipped = !_flipped); }

    internal override Parameter? BuiltInParameterFor(BuiltInParameter parameterId) => parameterId switch
    {
        BuiltInParameter.WALL_BASE_CONSTRAINT => new Parameter(this, parameterId, () => LevelId, v => LevelId = (ElementId)v!),
        BuiltInParameter.CURVE_ELEM_LENGTH => new Parameter(this, parameterId, () => Curve.Length, null),
        BuiltInParameter.HOST_AREA_COMPUTED => new Parameter(this, parameterId, () => Curve.Length * _height, null),
        BuiltInParameter.HOST_VOLUME_COMPUTED => new Parameter(this, parameterId, () => Curve.Length * _height * Width, null),
        _ => base.BuiltInParameterFor(parameterId)
    };

    // A straight wall is a box: its footprint rectangle raised by its height.
    internal override IEnumerable<Solid> Solids()
    {
        // A wall on an arc gives no solid, and so no geometry or extent, unlike Revit, where
        // curved walls have geometry.
        if (Curve is not Line || Width <= 0 || _height <= 0) return [];
        var half = Orientation.Multiply(Width / 2);
        var a = Curve.GetEndPoint(0); var b = Curve.GetEndPoint(1);
        XYZ Z(XYZ p) => new(p.X, p.Y, BaseZ);
        return [new Solid(Id, [Z(a.Add(half)), Z(b.Add(half)), Z(b.Subtract(half)), Z(a.Subtract(half))], XYZ.BasisZ.Multiply(_height))];
    }
}

public partial class CeilingAndFloor : HostObject
{
    private protected double _offset;
    internal double TopZ => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + _offset;
    internal double Thickness => (Document.GetElement(GetTypeId()) as HostObjAttributes)?.Thickness ?? 0;

    // The sketch's outer loop (the longest), dropped by the type's thickness from the top.
    internal override IEnumerable<Solid> Solids()
    {
        var outer = SketchElement?.Polygons().OrderByDescending(p => Solid.Newell(p).GetLength()).FirstOrDefault();
        if (outer is null || outer.Count < 3) return [];
        var depth = Math.Max(Thickness, 1e-3);
        return [new Solid(Id, outer.Select(p => new XYZ(p.X, p.Y, TopZ)).ToList(), XYZ.BasisZ.Multiply(-depth))];
    }

    internal static T Make<T>(Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId, BuiltInCategory category) where T : CeilingAndFloor, new()
    {
        if (profile.Count == 0 || profile.Any(l => l.IsOpen()))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed loops.");
        var sketch = Sketch.Of(document, profile);
        var element = document.AddOf(new T { LevelId = levelId }, category);
        element.SetTypeId(typeId);
        element.SketchId = sketch.Id;
        sketch.OwnerId = element.Id;
        return element;
    }
}

public partial class FloorType : HostObjAttributes
{
    public bool IsFoundationSlab { get; internal set; }
}

public partial class Floor : CeilingAndFloor
{
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
        Create(document, profile, floorTypeId, levelId, false, null, 0);
    /// <summary>
    /// slopeArrow and slope are ignored, so the floor always stays flat. Revit slopes the floor
    /// along the arrow by the given slope.
    /// </summary>
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line? slopeArrow, double slope)
    {
        var floor = Make<Floor>(document, profile, floorTypeId, levelId, BuiltInCategory.OST_Floors);
        floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)!.Set(isStructural ? 1 : 0);
        return floor;
    }

    public FloorType FloorType => (Autodesk.Revit.DB.FloorType)Document.GetElement(GetTypeId())!;

    internal override Parameter? BuiltInParameterFor(BuiltInParameter parameterId) => parameterId switch
    {
        BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM => new Parameter(this, parameterId, () => _offset, v => _offset = (double)v!),
        BuiltInParameter.LEVEL_PARAM => new Parameter(this, parameterId, () => LevelId, v => LevelId = (ElementId)v!),
        BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM => new Parameter(this, parameterId, () => Thickness, null),
        BuiltInParameter.HOST_AREA_COMPUTED => new Parameter(this, parameterId, () => Solids().Sum(s => s.Volume) / Math.Max(Thickness, 1e-3), null),
        BuiltInParameter.HOST_VOLUME_COMPUTED => new Parameter(this, parameterId, () => Solids().Sum(s => s.Volume), null),
        _ => base.BuiltInParameterFor(parameterId)
    };
}

public partial class CeilingType : HostObjAttributes { }

public partial class Ceiling : CeilingAndFloor
{
    public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId) =>
        Make<Ceiling>(document, profile, ceilingTypeId, levelId, BuiltInCategory.OST_Ceilings);
}

public partial class RoofType : HostObjAttributes { }

public partial class SlabEdgeType : ElementType { }

public partial class RoofBase : HostObject
{
    internal override IEnumerable<Solid> Solids()
    {
        var outer = SketchElement?.Polygons().FirstOrDefault();
        if (outer is null || outer.Count < 3) return [];
        // The roof stands at its level raised by its offset (Base Offset, or Offset of an extrusion roof).
        var z = ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0)
            + (get_Parameter(this is ExtrusionRoof ? BuiltInParameter.ROOF_CONSTRAINT_OFFSET_PARAM : BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
        var depth = Math.Max((Document.GetElement(GetTypeId()) as HostObjAttributes)?.Thickness ?? 0, 1e-3);
        return [new Solid(Id, outer.Select(p => new XYZ(p.X, p.Y, z)).ToList(), XYZ.BasisZ.Multiply(depth))];
    }
}

// A roof drawn on a footprint: each footprint line whose slope is defined raises a plane off it at its
// slope (rise over run); the roof is the lowest of those planes over the footprint, one slab a plane.
public partial class FootPrintRoof : RoofBase
{
    private readonly Dictionary<ElementId, (bool Defines, double Slope)> _edges = new();
    internal List<ModelCurve> Footprint { get; } = new();

    public bool get_DefinesSlope(ModelCurve profileCurve) => _edges.GetValueOrDefault(profileCurve.Id).Defines;
    public void set_DefinesSlope(ModelCurve profileCurve, bool value) => SetEdge(profileCurve, value, get_SlopeAngle(profileCurve));
    public double get_SlopeAngle(ModelCurve profileCurve) => _edges.GetValueOrDefault(profileCurve.Id).Slope;
    public void set_SlopeAngle(ModelCurve profileCurve, double value) => SetEdge(profileCurve, get_DefinesSlope(profileCurve), value);
    private void SetEdge(ModelCurve curve, bool defines, double slope)
    {
        var had = _edges.TryGetValue(curve.Id, out var old);
        _edges[curve.Id] = (defines, slope);
        Touched();
        Document.Changed(() => { if (had) _edges[curve.Id] = old; else _edges.Remove(curve.Id); });
    }

    internal override IEnumerable<Solid> Solids()
    {
        var outline = Footprint.Select(c => c.GeometryCurve.GetEndPoint(0)).ToList();
        if (outline.Count < 3 || !_edges.Values.Any(e => e.Defines)) return base.Solids();
        var z = ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + (get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
        var depth = Math.Max((Document.GetElement(GetTypeId()) as HostObjAttributes)?.Thickness ?? 0, 1e-3);
        var turn = Math.Sign(Solid.Newell(outline).Z);
        // Each sloped plane: height z + slope × distance in from its line.
        var planes = Footprint.Where(c => get_DefinesSlope(c)).Select(c =>
        {
            var a = c.GeometryCurve.GetEndPoint(0);
            var inward = XYZ.BasisZ.CrossProduct(c.GeometryCurve.GetEndPoint(1).Subtract(a)).Normalize().Multiply(turn);
            return (Gradient: inward.Multiply(get_SlopeAngle(c)), At: a);
        }).ToList();
        double Height(int i, XYZ p) => z + planes[i].Gradient.DotProduct(new XYZ(p.X - planes[i].At.X, p.Y - planes[i].At.Y, 0));
        var solids = new List<Solid>();
        for (int i = 0; i < planes.Count; i++)
        {
            var part = outline.Select(p => new XYZ(p.X, p.Y, 0)).ToList();
            for (int j = 0; j < planes.Count && part.Count >= 3; j++)
                if (j != i) part = Clip(part, p => Height(i, p) - Height(j, p));
            if (part.Count >= 3 && Math.Abs(Solid.Newell(part).Z) > 1e-9)
                solids.Add(new Solid(Id, part.Select(p => new XYZ(p.X, p.Y, Height(i, p))).ToList(), XYZ.BasisZ.Multiply(depth)));
        }
        return solids;
    }

    // The part of the polygon where the linear function is at most zero.
    private static List<XYZ> Clip(List<XYZ> polygon, Func<XYZ, double> f)
    {
        var kept = new List<XYZ>();
        for (int k = 0; k < polygon.Count; k++)
        {
            XYZ p = polygon[k], q = polygon[(k + 1) % polygon.Count];
            double fp = f(p), fq = f(q);
            if (fp <= 1e-9) kept.Add(p);
            if ((fp < -1e-9 && fq > 1e-9) || (fp > 1e-9 && fq < -1e-9)) kept.Add(p.Add(q.Subtract(p).Multiply(fp / (fp - fq))));
        }
        return kept.Where((p, k) => p.DistanceTo(kept[(k + 1) % kept.Count]) > 1e-9).ToList();
    }
}

public partial class ModelCurveArray : System.Collections.IEnumerable
{
    private readonly List<ModelCurve> _items;
    internal ModelCurveArray(List<ModelCurve> items) => _items = items;
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public ModelCurve get_Item(int index) => _items[index];
    [System.Runtime.CompilerServices.IndexerName("Items")]
    public ModelCurve this[int index] => _items[index];
    public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class ExtrusionRoof : RoofBase { }

public partial class ToposolidType : HostObjAttributes
{
    private ContourSetting _contours = new();
    public ContourSetting GetContourSetting() => _contours.Copy();
    public void SetContourSettting(ContourSetting contourSetting) => _contours = contourSetting.Copy();
}

// Contour ranges of a toposolid type: from, to, step, and the subcategory they draw with.
public partial class ContourSetting
{
    private readonly List<ContourSettingItem> _items = new();
    public IList<ContourSettingItem> GetContourSettingItems() => _items.ToList();
    public ContourSettingItem AddContourRange(double start, double end, double step, ElementId subcategoryId)
    {
        var item = new ContourSettingItem(start, end, step, subcategoryId);
        _items.Add(item);
        return item;
    }
    public void RemoveItem(ContourSettingItem item) => _items.Remove(item);
    internal ContourSetting Copy() { var c = new ContourSetting(); c._items.AddRange(_items); return c; }
}

public partial class ContourSettingItem(double start, double end, double step, ElementId subcategoryId)
{
    public double Start { get; } = start;
    public double End { get; } = end;
    public double Step { get; } = step;
    internal ElementId SubcategoryId { get; } = subcategoryId;
}

public partial class Toposolid : HostObject
{
    private readonly HashSet<ElementId> _excavatedBy = new();
    private List<XYZ> _points = new();

    public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId) =>
        Create(document, [Hull(points)], points, topoTypeId, levelId);

    public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
    {
        var sketch = Sketch.Of(document, profileLoops);
        var topo = document.AddOf(new Toposolid { LevelId = levelId, _points = points.ToList() }, BuiltInCategory.OST_Toposolid);
        topo.SetTypeId(topoTypeId);
        topo.SketchId = sketch.Id;
        sketch.OwnerId = topo.Id;
        return topo;
    }

    public ElementId HostTopoId { get; internal set; } = ElementId.InvalidElementId;
    public bool CanBeExcavatedBy(ElementId elementId) => Document.GetElement(elementId) is Toposolid or Floor && !_excavatedBy.Contains(elementId);
    public void ExcavateBy(ElementId elementId) { if (_excavatedBy.Add(elementId)) Document.Changed(() => _excavatedBy.Remove(elementId)); }
    public void RemoveExcavationBy(ElementId elementId) { if (_excavatedBy.Remove(elementId)) Document.Changed(() => _excavatedBy.Add(elementId)); }

    // The solid reaches from the level (less the depth at base) to the highest shape point.
    internal override IEnumerable<Solid> Solids()
    {
        var outer = SketchElement?.Polygons().FirstOrDefault();
        if (outer is null || outer.Count < 3) return [];
        var level = (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;
        var bottom = level - Math.Max((Document.GetElement(GetTypeId()) as HostObjAttributes)?.Thickness ?? 0, 0);
        // The top is flat at the highest shape point, whereas Revit's toposolid has a top surface
        // that follows the points.
        var top = _points.Count > 0 ? _points.Max(p => p.Z) : level;
        return [new Solid(Id, outer.Select(p => new XYZ(p.X, p.Y, bottom)).ToList(), XYZ.BasisZ.Multiply(Math.Max(top - bottom, 1e-3)))];
    }

    // The boundary Revit makes from bare points: their convex hull in plan.
    private static CurveLoop Hull(IList<XYZ> points)
    {
        var p = points.Select(q => new XYZ(q.X, q.Y, 0)).DistinctBy(q => (Math.Round(q.X, 6), Math.Round(q.Y, 6))).OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        double Cross(XYZ o, XYZ a, XYZ b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var hull = new List<XYZ>();
        foreach (var pass in new[] { p, Enumerable.Reverse(p).ToList() })
        {
            int start = hull.Count;
            foreach (var q in pass)
            {
                while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], q) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(q);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        if (hull.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The points don't span an area.");
        var loop = new CurveLoop();
        for (int i = 0; i < hull.Count; i++) loop.Append(Line.CreateBound(hull[i], hull[(i + 1) % hull.Count]));
        return loop;
    }
}

public partial class Opening : Element
{
    public Element? Host { get; internal set; }
    public bool IsRectBoundary { get; internal set; }
    public IList<XYZ> BoundaryRect { get; internal set; } = [];
    public CurveArray BoundaryCurves { get; internal set; } = new();
    internal override IEnumerable<XYZ> ExtentPoints() => IsRectBoundary ? BoundaryRect : BoundaryCurves.Cast<Curve>().SelectMany(c => c.Tessellate());
}

public partial class GroupType : ElementType
{
    public GroupSet Groups => new(Document.Elements.OfType<Group>().Where(g => g.GetTypeId() == Id).ToList());
}

public partial class GroupSet : System.Collections.IEnumerable
{
    private readonly List<Group> _items;
    internal GroupSet(List<Group> items) => _items = items;
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class Group : Element
{
    private readonly List<ElementId> _members = new();
    internal Group(IEnumerable<ElementId> members) => _members.AddRange(members);
    public GroupType GroupType => (GroupType)Document.GetElement(GetTypeId())!;
    public IList<ElementId> GetMemberIds() => _members.ToList();
    public ICollection<ElementId> UngroupMembers()
    {
        var members = _members.ToList();
        var type = GetTypeId();
        foreach (var member in members.Select(Document.GetElement).OfType<Element>()) member.GroupId = ElementId.InvalidElementId;
        Document.Delete(Id);
        if (!Document.Elements.OfType<Group>().Any(g => g.GetTypeId() == type)) Document.Delete(type);
        return members;
    }
    internal override IEnumerable<XYZ> ExtentPoints() => _members.Select(Document.GetElement).OfType<Element>().SelectMany(e => e.ExtentPoints());
}

public partial class AssemblyType : ElementType { }

public partial class AssemblyInstance : Element
{
    private readonly List<ElementId> _members = new();
    public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
    {
        var first = assemblyMemberIds.Select(document.GetElement).OfType<Element>().FirstOrDefault()
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An assembly needs members.");
        var type = document.Add(new AssemblyType());
        int n = 1;
        while (document.Elements.OfType<AssemblyType>().Any(t => t.Name == $"Assembly {n:000}")) n++;
        type.Name = $"Assembly {n:000}";
        var assembly = document.Add(new AssemblyInstance { Category = Category.GetCategory(document, namingCategoryId) ?? first.Category });
        assembly._members.AddRange(assemblyMemberIds);
        assembly.SetTypeId(type.Id);
        return assembly;
    }
    public string AssemblyTypeName
    {
        get => Document.GetElement(GetTypeId())?.Name ?? string.Empty;
        set { if (Document.GetElement(GetTypeId()) is { } t) t.Name = value; }
    }
    public ICollection<ElementId> GetMemberIds() => _members.ToList();
    internal override IEnumerable<XYZ> ExtentPoints() => _members.Select(Document.GetElement).OfType<Element>().SelectMany(e => e.ExtentPoints());
}

public partial class Material : Element
{
    public static ElementId Create(Document document, string name)
    {
        if (document.Elements.OfType<Material>().Any(m => m.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A material with this name already exists.");
        var material = document.AddOf(new Material(), BuiltInCategory.OST_Materials);
        material.Name = name;
        return material.Id;
    }
    public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    public string MaterialCategory { get; set; } = string.Empty;
    public string MaterialClass { get; set; } = string.Empty;
    public Color Color { get; set; } = new(127, 127, 127);
    public int Transparency { get; set; }
    public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    public Color CutForegroundPatternColor { get; set; } = new(0, 0, 0);
    public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    public Color SurfaceForegroundPatternColor { get; set; } = new(0, 0, 0);
}

public partial class PhaseFilter : Element { }

public partial class Phase : Element { }

public partial class PhaseArray : System.Collections.IEnumerable
{
    private readonly List<Phase> _items;
    internal PhaseArray(List<Phase> items) => _items = items;
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public Phase this[int index] => _items[index];
    public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class Document
{
    public PhaseArray Phases => new(Elements.OfType<Phase>().OrderBy(p => p.Id).ToList());
}

public partial class BasePoint : Element
{
    public XYZ Position { get; internal set; } = XYZ.Zero;
    public bool IsShared { get; internal set; }

    // The document's project base point, made at the origin the first time it is asked for.
    public static BasePoint GetProjectBasePoint(Document document) =>
        document.Elements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared)
        ?? document.AddOf(new BasePoint(), BuiltInCategory.OST_ProjectBasePoint);
}

public partial class ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
{
    public double EastWest { get; } = eastWest;
    public double NorthSouth { get; } = northSouth;
    public double Elevation { get; } = elevation;
    public double Angle { get; } = angle;
}

// Where the project sits on the shared site: a shift and a turn about true north.
public partial class ProjectLocation : Element
{
    private ProjectPosition _position = new(0, 0, 0, 0);
    /// <summary>
    /// The point is ignored, and the stored position comes back for any point, while Revit gives
    /// the shared coordinates of the point asked about. SetProjectPosition likewise ignores its
    /// point.
    /// </summary>
    public ProjectPosition GetProjectPosition(XYZ point) => _position;
    public void SetProjectPosition(XYZ point, ProjectPosition position)
    {
        var old = _position;
        _position = position;
        Document.Changed(() => _position = old);
    }
    public Transform GetTotalTransform()
    {
        var turn = Transform.CreateRotation(XYZ.BasisZ, _position.Angle);
        return Transform.CreateTranslation(new XYZ(_position.EastWest, _position.NorthSouth, _position.Elevation)).Multiply(turn);
    }
}

public partial class SiteLocation : Element
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string PlaceName { get; set; } = string.Empty;
}

public partial class Document
{
    public ProjectLocation ActiveProjectLocation =>
        Elements.OfType<ProjectLocation>().FirstOrDefault() ?? AddOf(new ProjectLocation { Name = "Internal" }, BuiltInCategory.OST_ProjectBasePoint);
    public SiteLocation SiteLocation => Elements.OfType<SiteLocation>().FirstOrDefault() ?? Add(new SiteLocation { Name = "Site" });
}

public partial class RevitLinkOptions(bool isRelative)
{
    public bool IsRelative { get; } = isRelative;
}

public partial class LinkLoadResult(ElementId elementId, LinkLoadResultType loadResult)
{
    public ElementId ElementId { get; } = elementId;
    public LinkLoadResultType LoadResult { get; } = loadResult;
}

public enum LinkLoadResultType { LinkLoaded = 0, LinkNotFound = 1 }

// A linked Revit file, named after it; its document is the file as this stand-in saved it.
public partial class RevitLinkType : ElementType
{
    internal Document? Linked { get; private set; }

    public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
    {
        var type = document.AddOf(new RevitLinkType(), BuiltInCategory.OST_RvtLinks);
        type.Name = Path.GetFileName(path.UserVisiblePath);
        if (!File.Exists(path.UserVisiblePath)) return new LinkLoadResult(type.Id, LinkLoadResultType.LinkNotFound);
        type.Linked = Document.Open(path.UserVisiblePath);
        return new LinkLoadResult(type.Id, LinkLoadResultType.LinkLoaded);
    }
}

public partial class RevitLinkInstance : Instance
{
    private readonly Document? _linked;
    internal RevitLinkInstance(Document? linked, Transform transform) { _linked = linked; _transform = transform; }
    public Document? GetLinkDocument() => _linked;

    // Placed origin to origin.
    public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId)
    {
        var type = document.GetElement(revitLinkTypeId) as RevitLinkType
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("revitLinkTypeId is not a Revit link type.");
        var instance = document.AddOf(new RevitLinkInstance(type.Linked, Transform.Identity), BuiltInCategory.OST_RvtLinks);
        instance.SetTypeId(type.Id);
        instance.Name = type.Name;
        return instance;
    }

    // Moved as any placed element is (ElementTransformUtils); its transform follows.
    internal void MoveBy(XYZ translation)
    {
        var old = _transform;
        _transform = Transform.CreateTranslation(translation).Multiply(_transform);
        Document.Changed(() => _transform = old);
    }
}

public partial class CADLinkType : ElementType { }

public partial class ImageTypeOptions
{
    /// <summary>
    /// Only the path is kept, and useRelativePath and sourceType are dropped. Revit's options keep
    /// both, including whether the image is imported or linked.
    /// </summary>
    public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType) => Path = path;
    public string Path { get; set; }
}

public partial class ImageType : ElementType
{
    public static ImageType Create(Document document, ImageTypeOptions options)
    {
        if (!File.Exists(options.Path)) throw new Autodesk.Revit.Exceptions.ArgumentException("The image file doesn't exist: " + options.Path);
        var type = document.AddOf(new ImageType(), BuiltInCategory.OST_RasterImages);
        type.ReloadFrom(options);
        type.Name = System.IO.Path.GetFileName(options.Path);
        return type;
    }
    public string Path { get; private set; } = string.Empty;
    public void ReloadFrom(ImageTypeOptions options) => Path = options.Path;
}

public partial class ImagePlacementOptions(XYZ location, BoxPlacement placementPoint)
{
    public XYZ Location { get; set; } = location;
    internal BoxPlacement PlacementPoint { get; } = placementPoint;
}

// A raster image placed in a view; its size is in feet on the view's plane.
public partial class ImageInstance : Element
{
    private XYZ _centre = XYZ.Zero;
    private double _width = 1, _height = 1;

    public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions options)
    {
        if (document.GetElement(typeId) is not ImageType)
            throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not an image type.");
        var image = document.AddOf(new ImageInstance { OwnerViewId = view.Id }, BuiltInCategory.OST_RasterImages);
        image.SetTypeId(typeId);
        image.SetLocation(options.Location, options.PlacementPoint);
        return image;
    }

    public bool LockProportions { get; set; }
    public DrawLayer DrawLayer { get; set; } = DrawLayer.Foreground;
    public double Width
    {
        get => _width;
        set { if (LockProportions) _height *= value / _width; _width = value; }
    }
    public double Height
    {
        get => _height;
        set { if (LockProportions) _width *= value / _height; _height = value; }
    }
    /// <summary>
    /// The placement point is ignored and the centre comes back for every corner. SetLocation
    /// stores its point as the centre whatever corner is named, whereas in Revit the point is that
    /// of the given corner.
    /// </summary>
    public XYZ GetLocation(BoxPlacement placementPoint) => _centre;
    public void SetLocation(XYZ location, BoxPlacement placementPoint)
    {
        var old = _centre;
        _centre = location;
        Document.Changed(() => _centre = old);
    }
    internal override IEnumerable<XYZ> ExtentPoints() => [_centre.Subtract(new XYZ(_width / 2, _height / 2, 0)), _centre.Add(new XYZ(_width / 2, _height / 2, 0))];
}
