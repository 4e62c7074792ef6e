// Stand-in for Revit (the host), which can't be had here: bar, hook, shape and cover types hold
// what is set on them.
namespace Autodesk.Revit.DB.Structure;

public partial class RebarBarType : ElementType
{
    // Per hook type: permitted, lengths computed by Revit, hook length, tangent length.
    private System.Collections.Immutable.ImmutableDictionary<ElementId, (bool Permitted, bool Auto, double Hook, double Tangent)> _hooks =
        System.Collections.Immutable.ImmutableDictionary<ElementId, (bool, bool, double, double)>.Empty;

    public static RebarBarType Create(Document doc)
    {
        var type = doc.Add(new RebarBarType { Name = "Rebar Bar " + (doc.Elements.OfType<RebarBarType>().Count() + 1) });
        type.Category = doc.CategoryOf(BuiltInCategory.OST_Rebar);
        return type;
    }

    /// <summary>
    /// These diameter setters take any value, zero and negative ones included, unlike Revit, which
    /// rejects diameters outside its permitted range with an ArgumentOutOfRangeException.
    /// </summary>
    public double BarNominalDiameter { get; set; }
    public double BarModelDiameter { get; set; }
    public double StandardBendDiameter { get; set; }
    public double StandardHookBendDiameter { get; set; }
    public double StirrupTieBendDiameter { get; set; }
    public RebarDeformationType DeformationType { get; set; }

    internal override Parameter? BuiltInParameterFor(BuiltInParameter parameterId) => parameterId == BuiltInParameter.REBAR_BAR_DIAMETER
        ? new Parameter(this, parameterId, () => BarNominalDiameter, v => BarNominalDiameter = (double)v!)
        : base.BuiltInParameterFor(parameterId);

    private (bool Permitted, bool Auto, double Hook, double Tangent) Hook(ElementId hookId) =>
        _hooks.TryGetValue(hookId, out var h) ? h : (false, true, 0, 0);
    private void Hook(ElementId hookId, Func<(bool Permitted, bool Auto, double Hook, double Tangent), (bool, bool, double, double)> change)
    {
        var old = _hooks;
        _hooks = _hooks.SetItem(hookId, change(Hook(hookId)));
        Document?.Changed(() => _hooks = old);
    }

    public bool GetHookPermission(ElementId hookId) => Hook(hookId).Permitted;
    public void SetHookPermission(ElementId hookId, bool permission) => Hook(hookId, h => (permission, h.Auto, h.Hook, h.Tangent));
    public bool GetAutoCalcHookLengths(ElementId hookId) => Hook(hookId).Auto;
    public void SetAutoCalcHookLengths(ElementId hookId, bool autoCalculated) => Hook(hookId, h => (h.Permitted, autoCalculated, h.Hook, h.Tangent));
    public void SetHookLength(ElementId hookId, double hookLength) => Hook(hookId, h => (h.Permitted, h.Auto, hookLength, h.Tangent));
    public double GetHookTangentLength(ElementId hookId) => Hook(hookId).Tangent;
    public void SetHookTangentLength(ElementId hookId, double tangentLength) => Hook(hookId, h => (h.Permitted, h.Auto, h.Hook, tangentLength));
}

public partial class RebarHookType : ElementType
{
    /// <summary>
    /// Any angle and multiplier are accepted here, unlike Revit, which throws an
    /// ArgumentOutOfRangeException when the hook angle lies outside its allowed range.
    /// </summary>
    public static RebarHookType Create(Document doc, double angle, double multiplier)
    {
        var type = doc.Add(new RebarHookType { HookAngle = angle, StraightLineMultiplier = multiplier,
            Name = $"Hook {Math.Round(angle * 180 / Math.PI)}" });
        type.Category = doc.CategoryOf(BuiltInCategory.OST_Rebar);
        return type;
    }

    public double HookAngle { get; set; }
    public double StraightLineMultiplier { get; set; }
    public RebarStyle Style { get; set; }
}

// A shape is known by its style, its number of segments and its hooks.
public partial class RebarShape : ElementType
{
    internal RebarShape(RebarStyle style, int segments, ElementId? startHook, ElementId? endHook)
    {
        RebarStyle = style;
        SegmentCount = segments;
        HookIds = (startHook ?? ElementId.InvalidElementId, endHook ?? ElementId.InvalidElementId);
    }

    public RebarStyle RebarStyle { get; }
    internal int SegmentCount { get; }
    private (ElementId Start, ElementId End) HookIds { get; }

    internal bool Matches(RebarStyle style, IList<Curve> curves, RebarHookType? startHook, RebarHookType? endHook) =>
        style == RebarStyle && curves.Count == SegmentCount
        && HookAngle(HookIds.Start) == startHook?.HookAngle && HookAngle(HookIds.End) == endHook?.HookAngle;

    private double? HookAngle(ElementId id) => (Document?.GetElement(id) as RebarHookType)?.HookAngle;
}

public partial class RebarCoverType : ElementType
{
    public double CoverDistance { get; set; }
}

public partial class ReinforcementSettings : Element
{
    // The one settings element of a document, made when first asked for.
    public static ReinforcementSettings GetReinforcementSettings(Document doc) =>
        doc.Elements.OfType<ReinforcementSettings>().FirstOrDefault() ?? doc.Add(new ReinforcementSettings());

    public bool RebarShapeDefinesHooks { get; set; }
}

public partial class RebarHostData
{
    private readonly Element _host;
    private RebarHostData(Element host) => _host = host;

    // Structural walls and floors, foundations, framing, columns and stairs host rebar.
    public static bool IsValidHost(Element element) => element.Category?.BuiltInCategory switch
    {
        BuiltInCategory.OST_Walls => element.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1,
        BuiltInCategory.OST_Floors => element.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1,
        BuiltInCategory.OST_StructuralFoundation or BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_StructuralColumns
            or BuiltInCategory.OST_Stairs => true,
        _ => false
    };

    public static RebarHostData? GetRebarHostData(Element host) => IsValidHost(host) ? new RebarHostData(host) : null;

    // The host's cover parameters, one per face; the common cover type is the one all faces share.
    private BuiltInParameter[] CoverFaces => _host is Wall
        ? [BuiltInParameter.CLEAR_COVER_EXTERIOR, BuiltInParameter.CLEAR_COVER_INTERIOR, BuiltInParameter.CLEAR_COVER_OTHER]
        : [BuiltInParameter.CLEAR_COVER_TOP, BuiltInParameter.CLEAR_COVER_BOTTOM, BuiltInParameter.CLEAR_COVER_OTHER];
    public RebarCoverType? GetCommonCoverType() =>
        CoverFaces.Select(p => _host.get_Parameter(p)?.AsElementId()).Distinct().ToList() is [var id] ? _host.Document.GetElement(id) as RebarCoverType : null;
    public void SetCommonCoverType(RebarCoverType coverType) { foreach (var p in CoverFaces) _host.get_Parameter(p)?.Set(coverType.Id); }

    public IList<Rebar> GetRebarsInHost() =>
        _host.Document.Elements.OfType<Rebar>().Where(r => r.GetHostId() == _host.Id).ToList();
}
