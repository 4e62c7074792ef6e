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
    public void SetUnobscuredInView(View view, bool unobscured) =>
        _unobscured = unobscured ? _unobscured.Add(view.Id) : _unobscured.Remove(view.Id);
    private System.Collections.Immutable.ImmutableHashSet<ElementId> _unobscured = [];
    public ElementId GetHostId() => (Document.GetElement(SystemId) as AreaReinforcement)?.GetHostId()
        ?? (Document.GetElement(SystemId) as PathReinforcement)?.GetHostId() ?? ElementId.InvalidElementId;
    /// <summary>
    /// The three flags are ignored and the curves of bar position 0 come back as stored; in Revit,
    /// suppressHooks leaves out the hook segments and suppressBendRadius gives sharp corners in
    /// place of bend arcs.
    /// </summary>
    public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius) => _bars.CurvesAt(0);
    /// <summary>
    /// As above, the three flags are ignored here; only the bar position index changes the result.
    /// </summary>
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
        // Only the number of curves is checked; Revit also throws when the curves do not form a
        // closed loop.
        if (curveArray.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundary is not closed.");
        var area = new AreaReinforcement { _hostId = hostElement.Id, Direction = majorDirection.Normalize() };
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

    public XYZ Direction { get; private init; } = XYZ.BasisX;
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

public partial class FabricSheetType : ElementType
{
    public static ElementId CreateDefaultFabricSheetType(Document ADoc) =>
        ADoc.Add(new FabricSheetType { Name = "Fabric Sheet " + (ADoc.Elements.OfType<FabricSheetType>().Count() + 1) }).Id;

    public ElementId MajorDirectionWireType { get; set; } = ElementId.InvalidElementId;
    public ElementId MinorDirectionWireType { get; set; } = ElementId.InvalidElementId;
    public double MajorSpacing { get; set; }
    public double MinorSpacing { get; set; }
}

public partial class FabricWireType : ElementType
{
    public static ElementId CreateDefaultFabricWireType(Document ADoc) =>
        ADoc.Add(new FabricWireType { Name = "Fabric Wire " + (ADoc.Elements.OfType<FabricWireType>().Count() + 1) }).Id;

    public double WireDiameter { get; set; }
}

public enum RebarCouplerError { ValidationSuccessfuly = 0, InvalidDiameter = 1, BarSegementsAreNotParallel = 2, BarSegmentsAreNotOnSameLine = 3, BarSegmentSmallerThanEngagement = 4, BarsNotTouching = 5, CurvesOtherThanLine = 6, ErrorInfoNotAvailable = 7 }

// One end of a bar that a coupler joins.
public partial class ReinforcementData
{
    private ReinforcementData(ElementId rebarId, int end) { RebarId = rebarId; End = end; }
    internal ElementId RebarId { get; }
    internal int End { get; }
    public static ReinforcementData Create(ElementId rebarId, int end) =>
        end is 0 or 1 ? new(rebarId, end) : throw new Autodesk.Revit.Exceptions.ArgumentException("end must be 0 or 1.");
}

// Joins two bars end to end: the bars must be straight where they meet, on one line, and touch.
public partial class RebarCoupler : Element
{
    private (ReinforcementData First, ReinforcementData Second) _bars;

    public static RebarCoupler? Create(Document doc, ElementId typeId, ReinforcementData pFirstData, ReinforcementData pSecondData, out RebarCouplerError error)
    {
        XYZ? End(ReinforcementData d, out XYZ? along)
        {
            along = null;
            if (doc.GetElement(d.RebarId) is not Rebar bar) return null;
            var curves = bar.Bars.Curves;
            if ((d.End == 0 ? curves[0] : curves[^1]) is not Line line) return null;
            along = line.Direction;
            return line.GetEndPoint(d.End == 0 ? 0 : 1);
        }
        var (a, b) = (End(pFirstData, out var alongA), End(pSecondData, out var alongB));
        // Only straight ends, parallel directions and touching ends are checked. This stub
        // therefore never gives InvalidDiameter or BarSegmentSmallerThanEngagement, which Revit
        // can report when the bars' diameters or segment lengths do not suit the coupler type.
        error = a is null || b is null ? RebarCouplerError.CurvesOtherThanLine
            : Math.Abs(Math.Abs(alongA!.DotProduct(alongB!)) - 1) > 1e-6 ? RebarCouplerError.BarSegementsAreNotParallel
            : !a.IsAlmostEqualTo(b, 1e-3) ? RebarCouplerError.BarsNotTouching
            : RebarCouplerError.ValidationSuccessfuly;
        if (error != RebarCouplerError.ValidationSuccessfuly) return null;
        var coupler = new RebarCoupler { _bars = (pFirstData, pSecondData) };
        coupler.SetTypeId(typeId);
        return doc.Add(coupler);
    }

    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || _bars.First.RebarId == id || _bars.Second.RebarId == id;
}

public partial class FabricSheet : Element
{
    public ElementId HostId { get; internal set; } = ElementId.InvalidElementId;
    internal ElementId FabricAreaOwnerId { get; set; } = ElementId.InvalidElementId;
}
