// Stand-in for Revit (the host), which can't be had here: a rebar set holds the curves, hooks,
// type, host and layout it was made with; its bars' positions and lengths are computed from them.
// Hook tails and bend fillets are Revit's engine: the centrelines are the given curves.
namespace Autodesk.Revit.DB.Structure;

// How the bars of a set are laid out along its normal.
internal sealed partial record BarLayout(RebarLayoutRule Rule, int Count, double Spacing, bool OnNormalSide, bool First, bool Last)
{
    public static readonly BarLayout Single = new(RebarLayoutRule.Single, 1, 0, true, true, true);
}

// The geometry shared by shape-driven rebar and bars in a system; a new layout makes a new set,
// so an element's copy never shares changes with it.
internal sealed partial record BarSet(IReadOnlyList<Curve> Curves, XYZ Normal, BarLayout Layout)
{
    public BarSet(IList<Curve> curves, XYZ normal) : this(curves.Select(c => c.Clone()).ToList(), normal.Normalize(), BarLayout.Single) { }

    public int Positions => Layout.Count;
    public bool Exists(int i) => i >= 0 && i < Positions && !(i == 0 && !Layout.First) && !(i == Positions - 1 && !Layout.Last);
    public int Quantity => Enumerable.Range(0, Positions).Count(Exists);
    public double BarLength => Curves.Sum(c => c.Length);

    public Transform PositionTransform(int i)
    {
        if (i < 0 || i >= Positions) throw new Autodesk.Revit.Exceptions.ArgumentException("barPositionIndex is out of range.");
        return Transform.CreateTranslation(Normal.Multiply(i * Layout.Spacing * (Layout.OnNormalSide ? 1 : -1)));
    }

    public IList<Curve> CurvesAt(int i)
    {
        PositionTransform(i);
        return Curves.Select(c => c.Clone()).ToList();
    }

    public IList<Curve> TransformedAt(int i) { var t = PositionTransform(i); return Curves.Select(c => c.CreateTransformed(t)).ToList(); }

    public IEnumerable<XYZ> Points() => Enumerable.Range(0, Positions).Where(Exists).SelectMany(TransformedAt).SelectMany(c => c.Tessellate());
}

public partial class Rebar : Element
{
    private BarSet _bars = null!;
    private ElementId _hostId = ElementId.InvalidElementId, _shapeId = ElementId.InvalidElementId;
    private (ElementId Start, ElementId End) _hooks = (ElementId.InvalidElementId, ElementId.InvalidElementId);
    private (RebarHookOrientation Start, RebarHookOrientation End) _orientations;
    private System.Collections.Immutable.ImmutableHashSet<ElementId> _unobscured = [];
    private ISet<ElementId>[]? _hookOverrides;

    internal BarSet Bars => _bars;
    internal BarLayout Layout
    {
        get => _bars.Layout;
        set { var old = _bars; _bars = _bars with { Layout = value }; Document?.Changed(() => _bars = old); }
    }

    public static Rebar? CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType? startHook,
        RebarHookType? endHook, Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient,
        RebarHookOrientation endHookOrient, bool useExistingShapeIfPossible, bool createNewShape)
    {
        Check(host, norm, curves);
        var shape = useExistingShapeIfPossible
            ? doc.Elements.OfType<RebarShape>().FirstOrDefault(s => s.Matches(style, curves, startHook, endHook))
            : null;
        if (shape is null && createNewShape)
            shape = doc.Add(new RebarShape(style, curves.Count, startHook?.Id, endHook?.Id)
                { Name = "Shape " + (doc.Elements.OfType<RebarShape>().Count() + 1) });
        return shape is null ? null : Make(doc, shape, barType, startHook, endHook, host, norm, curves, startHookOrient, endHookOrient);
    }

    public static Rebar CreateFromCurvesAndShape(Document doc, RebarShape rebarShape, RebarBarType barType, RebarHookType? startHook,
        RebarHookType? endHook, Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient,
        RebarHookOrientation endHookOrient)
    {
        Check(host, norm, curves);
        if (rebarShape.SegmentCount != curves.Count)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The curves do not match the rebar shape.");
        return Make(doc, rebarShape, barType, startHook, endHook, host, norm, curves, startHookOrient, endHookOrient);
    }

    // A shape matches curves of its segment count and hooks.
    public static bool RebarShapeMatchesCurvesAndHooks(RebarShape shape, RebarBarType barType, XYZ norm, IList<Curve> curves,
        RebarHookType? startHook, RebarHookType? endHook, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient)
        => shape.Matches(shape.RebarStyle, curves, startHook, endHook);

    // The curves must be one chain lying across the normal, on a host that can take rebar.
    private static void Check(Element host, XYZ norm, IList<Curve> curves)
    {
        if (!RebarHostData.IsValidHost(host)) throw new Autodesk.Revit.Exceptions.ArgumentException("The host cannot hold rebar.");
        if (curves.Count == 0 || norm.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("No curves or no normal.");
        var n = norm.Normalize();
        for (int i = 0; i < curves.Count; i++)
        {
            if (Math.Abs(curves[i].GetEndPoint(1).Subtract(curves[0].GetEndPoint(0)).DotProduct(n)) > 1e-6
                || Math.Abs(curves[i].GetEndPoint(0).Subtract(curves[0].GetEndPoint(0)).DotProduct(n)) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curves do not lie in the plane across the normal.");
            if (i > 0 && !curves[i - 1].GetEndPoint(1).IsAlmostEqualTo(curves[i].GetEndPoint(0), 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curves are not contiguous.");
        }
    }

    private static Rebar Make(Document doc, RebarShape shape, RebarBarType barType, RebarHookType? startHook, RebarHookType? endHook,
        Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient)
    {
        var rebar = new Rebar
        {
            _bars = new BarSet(curves, norm), _hostId = host.Id, _shapeId = shape.Id,
            _hooks = (startHook?.Id ?? ElementId.InvalidElementId, endHook?.Id ?? ElementId.InvalidElementId),
            _orientations = (startHookOrient, endHookOrient)
        };
        rebar.SetTypeId(barType.Id);
        doc.Add(rebar);
        rebar.Category = doc.CategoryOf(BuiltInCategory.OST_Rebar);
        return rebar;
    }

    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || _hostId == id;
    internal override IEnumerable<XYZ> ExtentPoints() => _bars.Points();

    internal override Parameter? BuiltInParameterFor(BuiltInParameter parameterId) => parameterId switch
    {
        BuiltInParameter.REBAR_ELEM_LENGTH => new Parameter(this, parameterId, () => _bars.BarLength, null),
        BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH => new Parameter(this, parameterId, () => TotalLength, null),
        BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS => new Parameter(this, parameterId, () => _bars.Quantity, null),
        BuiltInParameter.REBAR_SHAPE => new Parameter(this, parameterId, () => _shapeId, null),
        BuiltInParameter.REBAR_BAR_DIAMETER => new Parameter(this, parameterId, () => (Document.GetElement(GetTypeId()) as RebarBarType)?.BarNominalDiameter, null),
        BuiltInParameter.REBAR_ELEM_HOOK_START_TYPE => new Parameter(this, parameterId, () => _hooks.Start, v => SetHookTypeId(0, (ElementId)v!)),
        BuiltInParameter.REBAR_ELEM_HOOK_END_TYPE => new Parameter(this, parameterId, () => _hooks.End, v => SetHookTypeId(1, (ElementId)v!)),
        _ => base.BuiltInParameterFor(parameterId)
    };

    public int NumberOfBarPositions => _bars.Positions;
    public RebarLayoutRule LayoutRule => _bars.Layout.Rule;
    public double MaxSpacing => _bars.Layout.Spacing;
    public double TotalLength => _bars.BarLength * _bars.Quantity;
    // Every bar of a set made from curves is the same bar moved along the normal.
    public bool HasVariableLengthBars => false;
    public bool DoesBarExistAtPosition(int barPosition) => _bars.Exists(barPosition);
    public bool IsRebarShapeDriven() => true;
    public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => new(this);
    public ElementId GetHostId() => _hostId;
    public ElementId GetShapeId() => _shapeId;

    // Shape-driven sets give the first bar's curves at every position, as Revit does.
    public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
        MultiplanarOption multiplanarOption, int barPositionIndex) => _bars.CurvesAt(barPositionIndex);

    public IList<Curve> GetTransformedCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
        MultiplanarOption multiplanarOption, int barPositionIndex) => _bars.TransformedAt(barPositionIndex);

    // No bar of the set has been moved on its own.
    public Transform GetMovedBarTransform(int barPositionIndex) { _bars.PositionTransform(barPositionIndex); return Transform.Identity; }

    public ElementId GetHookTypeId(int end) => End(end) == 0 ? _hooks.Start : _hooks.End;
    public void SetHookTypeId(int end, ElementId hookTypeId)
    {
        var old = _hooks;
        _hooks = End(end) == 0 ? (hookTypeId, _hooks.End) : (_hooks.Start, hookTypeId);
        Document?.Changed(() => _hooks = old);
    }

    public RebarHookOrientation GetHookOrientation(int end) => End(end) == 0 ? _orientations.Start : _orientations.End;
    public void SetHookOrientation(int end, RebarHookOrientation hookOrientation)
    {
        var old = _orientations;
        _orientations = End(end) == 0 ? (hookOrientation, _orientations.End) : (_orientations.Start, hookOrientation);
        Document?.Changed(() => _orientations = old);
    }

    private static int End(int end) => end is 0 or 1 ? end : throw new Autodesk.Revit.Exceptions.ArgumentException("end must be 0 or 1.");

    public void SetUnobscuredInView(View view, bool unobscured) =>
        _unobscured = unobscured ? _unobscured.Add(view.Id) : _unobscured.Remove(view.Id);

    // Overriding hook lengths gives each hooked end its hook and tangent length parameters.
    public void EnableHookLengthOverride(bool enable)
    {
        if (!enable) { _hookOverrides = null; return; }
        if (_hookOverrides != null) return;
        _hookOverrides = new ISet<ElementId>[4];
        string[] names = ["Start Hook Length", "Start Tangent Length", "End Hook Length", "End Tangent Length"];
        for (int k = 0; k < 4; k++)
        {
            _hookOverrides[k] = new HashSet<ElementId>();
            if ((k < 2 ? _hooks.Start : _hooks.End) == ElementId.InvalidElementId) continue;
            var definition = new InternalDefinition(names[k], SpecTypeId.Length, new ElementId(-3000000L - Id.Value * 4 - k));
            _hookOverrides[k].Add(AddParameter(definition).Id);
        }
    }

    public void GetOverridableHookParameters(out ISet<ElementId> startHookLengthParameters, out ISet<ElementId> startHookTangentLengthParameters,
        out ISet<ElementId> endHookLengthParameters, out ISet<ElementId> endHookTangentLengthParameters)
    {
        var sets = _hookOverrides ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Hook length override is not enabled.");
        (startHookLengthParameters, startHookTangentLengthParameters, endHookLengthParameters, endHookTangentLengthParameters) = (sets[0], sets[1], sets[2], sets[3]);
    }

    public IList<Subelement> GetSubelements() => [new Subelement(this)];

    // Constraints to host faces are Revit's engine: the set offers no handles to constrain.
    public RebarConstraintsManager GetRebarConstraintsManager() => new();
}

public partial class RebarShapeDrivenAccessor
{
    private readonly Rebar _rebar;
    internal RebarShapeDrivenAccessor(Rebar rebar) => _rebar = rebar;

    public XYZ Normal => _rebar.Bars.Normal;
    public Transform GetBarPositionTransform(int barPositionIndex) => _rebar.Bars.PositionTransform(barPositionIndex);

    public void SetLayoutAsFixedNumber(int numberOfBarPositions, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar) =>
        Lay(RebarLayoutRule.FixedNumber, numberOfBarPositions, numberOfBarPositions > 1 ? arrayLength / (numberOfBarPositions - 1) : 0, barsOnNormalSide, includeFirstBar, includeLastBar);

    public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar) =>
        Lay(RebarLayoutRule.NumberWithSpacing, numberOfBarPositions, spacing, barsOnNormalSide, includeFirstBar, includeLastBar);

    // As many bars as keep every gap at most the spacing, spread evenly over the length.
    public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
    {
        var count = (int)Math.Ceiling(arrayLength / spacing - 1e-9) + 1;
        Lay(RebarLayoutRule.MaximumSpacing, count, arrayLength / (count - 1), barsOnNormalSide, includeFirstBar, includeLastBar);
    }

    // As many bars as keep every clear gap (centre distance less the bar) at least the spacing.
    public void SetLayoutAsMinimumClearSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
    {
        var diameter = (_rebar.Document.GetElement(_rebar.GetTypeId()) as RebarBarType)?.BarModelDiameter ?? 0;
        var count = Math.Max(2, (int)Math.Floor(arrayLength / (spacing + diameter) + 1e-9) + 1);
        Lay(RebarLayoutRule.MinimumClearSpacing, count, arrayLength / (count - 1), barsOnNormalSide, includeFirstBar, includeLastBar);
    }

    private void Lay(RebarLayoutRule rule, int count, double spacing, bool onNormalSide, bool first, bool last)
    {
        if (count < 1 || spacing < 0 || double.IsNaN(spacing) || double.IsInfinity(spacing))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The layout is not valid.");
        _rebar.Layout = new BarLayout(rule, count, spacing, onNormalSide, first, last);
    }
}

public partial class RebarConstraintsManager
{
    internal RebarConstraintsManager() { }
    public IList<RebarConstrainedHandle> GetAllHandles() => [];
    public IList<RebarConstraint> GetConstraintCandidatesForHandle(RebarConstrainedHandle handle, ElementId hostId) => [];
    public void SetPreferredConstraint(RebarConstraint constraint) => throw new Autodesk.Revit.Exceptions.ArgumentException("The constraint is not a candidate of this rebar.");
}

public partial class RebarConstrainedHandle
{
    internal RebarConstrainedHandle(RebarHandleType type) => Type = type;
    private RebarHandleType Type { get; }
    public RebarHandleType GetHandleType() => Type;
}

public partial class RebarConstraint
{
    private double _distance;
    internal RebarConstraint(GeometryObject? face) => Face = face;
    private GeometryObject? Face { get; }
    /// <summary>
    /// Every constraint reports itself as to cover here, whereas in Revit only a constraint to a
    /// host's cover does.
    /// </summary>
    public bool IsToCover() => true;
    public double GetDistanceToTargetCover() => _distance;
    public void SetDistanceToTargetCover(double distance) => _distance = distance;
    public GeometryObject? GetTargetHostFaceAndTransform(int targetIndex, Transform transform) => Face;
}
