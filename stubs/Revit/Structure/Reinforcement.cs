// Stand-in for Revit (the host), which can't be had here: area, path and fabric reinforcement hold
// their host, boundary and layer settings. Laying bars and sheets inside them is Revit's engine:
// none are laid here.
namespace Autodesk.Revit.DB.Structure;

public partial class RebarInSystem : Element
{
    private BarSet _bars = null!;
    public ElementId SystemId { get; internal set; } = ElementId.InvalidElementId;
    public ElementId RebarShapeId { get; internal set; } = ElementId.InvalidElementId;
    public XYZ Normal => _bars.Normal;
    public int NumberOfBarPositions => _bars.Positions;
    public double TotalLength => _bars.BarLength * _bars.Quantity;
    public bool DoesBarExistAtPosition(int barPosition) => _bars.Exists(barPosition);
    public ElementId GetHostId() => (Document.GetElement(SystemId) as AreaReinforcement)?.GetHostId()
        ?? (Document.GetElement(SystemId) as PathReinforcement)?.GetHostId() ?? ElementId.InvalidElementId;
    public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius) => _bars.CurvesAt(0);
    public IList<Curve> GetTransformedCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, int barPositionIndex) =>
        _bars.TransformedAt(barPositionIndex);
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || SystemId == id;
    internal override IEnumerable<XYZ> ExtentPoints() => _bars.Points();
}

public partial class AreaReinforcement : Element
{
    private ElementId _hostId = ElementId.InvalidElementId;
    private List<ElementId> _boundary = new();

    public static AreaReinforcement Create(Document document, Element hostElement, IList<Curve> curveArray, XYZ majorDirection,
        ElementId areaReinforcementTypeId, ElementId rebarBarTypeId, ElementId rebarHookTypeId)
    {
        if (!RebarHostData.IsValidHost(hostElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The host cannot hold rebar.");
        if (curveArray.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundary is not closed.");
        var area = new AreaReinforcement { _hostId = hostElement.Id, MajorDirection = majorDirection.Normalize() };
        area.SetTypeId(areaReinforcementTypeId);
        document.Add(area);
        area.Category = document.CategoryOf(BuiltInCategory.OST_AreaRein);
        area._boundary = curveArray.Select(c => document.Add(new AreaReinforcementCurve(c, area.Id)).Id).ToList();
        foreach (var p in new[] { BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2,
                     BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2 })
            area.get_Parameter(p)?.Set(rebarBarTypeId);
        foreach (var p in new[] { BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_TOP_DIR_2,
                     BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_BOTTOM_DIR_2 })
            area.get_Parameter(p)?.Set(rebarHookTypeId);
        return area;
    }

    private XYZ MajorDirection { get; init; } = XYZ.BasisX;
    public ElementId GetHostId() => _hostId;
    public IList<ElementId> GetBoundaryCurveIds() => _boundary.ToList();
    public IList<ElementId> GetRebarInSystemIds() =>
        Document.Elements.OfType<RebarInSystem>().Where(r => r.SystemId == Id).Select(r => r.Id).ToList();
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || _hostId == id;
    internal override IEnumerable<XYZ> ExtentPoints() =>
        _boundary.Select(Document.GetElement).OfType<AreaReinforcementCurve>().SelectMany(c => c.Curve.Tessellate());
}

public partial class AreaReinforcementType : ElementType
{
    public static ElementId CreateDefaultAreaReinforcementType(Document aDoc) =>
        aDoc.Add(new AreaReinforcementType { Name = "Area Reinforcement 1" }).Id;
}

public partial class AreaReinforcementCurve : Element
{
    private readonly ElementId _areaId;
    internal AreaReinforcementCurve(Curve curve, ElementId areaId) { Curve = curve.Clone(); _areaId = areaId; }
    public Curve Curve { get; }
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || _areaId == id;
    internal override IEnumerable<XYZ> ExtentPoints() => Curve.Tessellate();
}

public partial class PathReinforcement : Element
{
    private ElementId _hostId = ElementId.InvalidElementId;
    public ElementId GetHostId() => _hostId;
    public IList<ElementId> GetRebarInSystemIds() =>
        Document.Elements.OfType<RebarInSystem>().Where(r => r.SystemId == Id).Select(r => r.Id).ToList();
}

public partial class FabricArea : Element
{
    private List<CurveLoop> _loops = new();

    public static FabricArea Create(Document document, Element hostElement, IList<CurveLoop> curveLoops, XYZ majorDirection,
        XYZ majorDirectionOrigin, ElementId fabricAreaTypeId, ElementId fabricSheetTypeId)
    {
        if (!RebarHostData.IsValidHost(hostElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The host cannot hold fabric.");
        var area = new FabricArea { HostId = hostElement.Id, _loops = curveLoops.Select(CurveLoop.CreateViaCopy).ToList(), FabricSheetTypeId = fabricSheetTypeId };
        area.SetTypeId(fabricAreaTypeId);
        return document.Add(area);
    }

    public ElementId HostId { get; private set; } = ElementId.InvalidElementId;
    private ElementId FabricSheetTypeId { get; init; } = ElementId.InvalidElementId;
    public FabricLocation FabricLocation { get; set; }
    public IList<ElementId> GetFabricSheetElementIds() =>
        Document.Elements.OfType<FabricSheet>().Where(s => s.FabricAreaOwnerId == Id).Select(s => s.Id).ToList();
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || HostId == id;
    internal override IEnumerable<XYZ> ExtentPoints() => _loops.SelectMany(l => l).SelectMany(c => c.Tessellate());
}

public partial class FabricAreaType : ElementType
{
    public static ElementId CreateDefaultFabricAreaType(Document aDoc) =>
        aDoc.Add(new FabricAreaType { Name = "Fabric Area 1" }).Id;
}

public partial class FabricSheet : Element
{
    public ElementId HostId { get; internal set; } = ElementId.InvalidElementId;
    internal ElementId FabricAreaOwnerId { get; set; } = ElementId.InvalidElementId;
}
