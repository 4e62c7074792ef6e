// Stand-in for Revit (the host), which can't be had here: Revit's creation factories
// (Document.Create, Document.FamilyCreate, Application.Create) add what they make to the document.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

public partial class ItemFactoryBase
{
    private protected readonly DB.Document _document;
    internal ItemFactoryBase(DB.Document document) => _document = document;

    public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
    {
        if (view is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("Detail curves can't be drawn in a 3D view.");
        return CurveElement.Make<DetailCurve>(_document, view, geometryCurve);
    }

    public Dimension NewDimension(View view, Line line, ReferenceArray references) => Dimension.Make(_document, view, line, references, null);
    public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType) =>
        Dimension.Make(_document, view, line, references, dimensionType);

    public Group NewGroup(ICollection<ElementId> elementIds)
    {
        if (elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("A group needs members.");
        var type = _document.Add(new GroupType());
        int n = 1;
        while (_document.Elements.OfType<GroupType>().Any(t => t.Name == "Group " + n)) n++;
        type.Name = "Group " + n;
        var group = _document.Add(new Group(elementIds));
        group.Category = _document.Elements.OfType<Element>().FirstOrDefault(e => elementIds.Contains(e.Id))?.OwnerViewId is { } v && v != ElementId.InvalidElementId
            ? _document.CategoryOf(BuiltInCategory.OST_IOSDetailGroups) : _document.CategoryOf(BuiltInCategory.OST_IOSModelGroups);
        group.SetTypeId(type.Id);
        foreach (var member in elementIds.Select(_document.GetElement).OfType<Element>()) member.GroupId = group.Id;
        // A group's location is its origin: the middle of its members in plan, as Revit places it.
        var points = group.ExtentPoints().ToList();
        group.Location = new LocationPoint(points.Count == 0 ? XYZ.Zero
            : new XYZ((points.Min(p => p.X) + points.Max(p => p.X)) / 2, (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2, 0)) { Owner = group };
        return group;
    }

    // Also in a family document, where a family loaded into it is placed.
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
        FamilyInstance.Place(_document, symbol, new LocationPoint(location), null, null, structuralType);

    public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) =>
        _document.Add(new ReferencePlane(bubbleEnd, freeEnd, cutVec));
}

public partial class Document : ItemFactoryBase
{
    internal Document(DB.Document document) : base(document) { }

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
        FamilyInstance.Place(_document, symbol, new LocationPoint(location), level, null, structuralType);
    // An insert hosted on a wall is turned to run along it, as Revit sets it in its wall.
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
        FamilyInstance.Place(_document, symbol, new LocationPoint(location, host.Location is LocationCurve { Curve: Line wall }
            ? Math.Atan2(wall.Direction.Y, wall.Direction.X) : 0), level, null, structuralType, host);
    public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
        FamilyInstance.Place(_document, symbol, new LocationCurve(curve), level, null, structuralType);

    // A tag on a room of this document, placed at the point in the view.
    public Autodesk.Revit.DB.Architecture.RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
    {
        if (_document.GetElement(roomId.HostElementId) is not Autodesk.Revit.DB.Architecture.Room)
            throw new Autodesk.Revit.Exceptions.ArgumentException("roomId is not a room of this document.");
        var location = new LocationPoint(new XYZ(point.U, point.V, 0));
        var tag = _document.AddIn(new Autodesk.Revit.DB.Architecture.RoomTag { TaggedLocalRoomId = roomId.HostElementId, Location = location },
            _document.ViewOf(viewId), BuiltInCategory.OST_RoomTags);
        location.Owner = tag;
        if (_document.GetDefaultFamilyTypeId(new ElementId(BuiltInCategory.OST_RoomTags)) is { } type && type != ElementId.InvalidElementId)
            tag.SetTypeId(type);
        return tag;
    }

    // A roof on the footprint at the level; the mapping gives the model line of each footprint curve, on
    // which its slope is set.
    public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
    {
        var loop = new CurveLoop();
        foreach (Curve c in footPrint) loop.Append(c);
        if (loop.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("The footprint must be a closed loop.");
        var sketch = Sketch.Of(_document, [loop]);
        var roof = _document.AddOf(new FootPrintRoof { LevelId = level.Id, Name = roofType.Name }, BuiltInCategory.OST_Roofs);
        roof.SetTypeId(roofType.Id);
        roof.SketchId = sketch.Id;
        sketch.OwnerId = roof.Id;
        foreach (Curve c in footPrint) roof.Footprint.Add(CurveElement.Make<ModelCurve>(_document, null, c));
        footPrintToModelCurvesMapping = new ModelCurveArray(roof.Footprint);
        return roof;
    }

    // A room placed at the point on the level, bounded by the walls around it.
    public Autodesk.Revit.DB.Architecture.Room NewRoom(Level level, UV point)
    {
        var at = new XYZ(point.U, point.V, level.Elevation);
        var room = _document.AddOf(new Autodesk.Revit.DB.Architecture.Room { LevelId = level.Id, Name = "Room",
            Boundary = Autodesk.Revit.DB.Architecture.Room.Enclosure(_document, level, at) }, BuiltInCategory.OST_Rooms);
        room.Location = new LocationPoint(at) { Owner = room };
        room.Number = _document.Elements.OfType<Autodesk.Revit.DB.Architecture.Room>().Count().ToString();
        return room;
    }

    // A spot elevation on the referenced face at the origin, in the view.
    public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
    {
        if (_document.GetElement(reference) is null)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The reference doesn't point to an element.");
        return Dimension.MakeSpot(_document, view, reference, origin, hasLeader ? end : origin);
    }

    // A slab edge swept along one edge of a floor; the edge is kept as its path.
    public Autodesk.Revit.DB.Architecture.SlabEdge NewSlabEdge(SlabEdgeType SlabEdgeType, Reference reference)
    {
        if (_document.GetElement(SlabEdgeType.Id) != SlabEdgeType)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The slab edge type does not exist in the given document.");
        if (reference.Geometry is not Curve path)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not an edge.");
        var edge = _document.AddOf(new Autodesk.Revit.DB.Architecture.SlabEdge(), BuiltInCategory.OST_EdgeSlab);
        edge.SetTypeId(SlabEdgeType.Id);
        edge.Location = new LocationCurve(path) { Owner = edge };
        return edge;
    }

    // A detail component or annotation symbol drawn in the view.
    public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView) =>
        FamilyInstance.Place(_document, symbol, new LocationPoint(origin), null, specView, StructuralType.NonStructural);
}

public partial class FamilyItemFactory : ItemFactoryBase
{
    internal FamilyItemFactory(DB.Document document) : base(document) { }

    public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
    {
        if (!_document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Extrusions are made in family documents.");
        var extrusion = _document.AddOf(new Extrusion(profile, sketchPlane, end) { IsSolid = isSolid }, BuiltInCategory.OST_GenericModel);
        return extrusion;
    }

    // A sweep: the profile carried along the path, kept as straight prisms along each path line.
    public Sweep NewSweep(bool isSolid, ReferenceArray path, SketchPlane pathPlane, SweepProfile profile, int profileLocationCurveIndex, ProfilePlaneLocation profilePlaneLocation) =>
        _document.AddOf(new Sweep(path, profile) { IsSolid = isSolid }, BuiltInCategory.OST_GenericModel);
    public Sweep NewSweep(bool isSolid, CurveArray path, SketchPlane pathPlane, SweepProfile profile, int profileLocationCurveIndex, ProfilePlaneLocation profilePlaneLocation) =>
        _document.AddOf(new Sweep(path, profile) { IsSolid = isSolid }, BuiltInCategory.OST_GenericModel);

    public ReferencePoint NewReferencePoint(XYZ worldPosition) => _document.Add(new ReferencePoint { Position = worldPosition });

    public Dimension NewLinearDimension(View view, Line line, ReferenceArray references) => Dimension.Make(_document, view, line, references, null);

    // Locks a reference to another: the pair is kept as a constraint of the family.
    public Dimension NewAlignment(View view, Reference reference1, Reference reference2)
    {
        var pair = new ReferenceArray();
        pair.Append(reference1); pair.Append(reference2);
        var line = Line.CreateBound(XYZ.Zero, view.RightDirection);
        var alignment = Dimension.Make(_document, view, line, pair, null);
        alignment.IsLocked = true;
        return alignment;
    }
}

public partial class Application
{
    public CategorySet NewCategorySet() => new();
    public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
    public TypeBinding NewTypeBinding(CategorySet categorySet) => new(categorySet);
    public SweepProfile NewCurveLoopsProfile(CurveArrArray curveLoops) => new(curveLoops);
}

