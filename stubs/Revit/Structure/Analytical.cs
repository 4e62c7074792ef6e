// Stand-in for Revit (the host), which can't be had here: analytical members (a node at each end)
// and panels, their links to physical elements, and framing end joins, held as data.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Structure;

public enum AnalyticalStructuralRole { StructuralRoleUnset = 0, StructuralRoleBeam, StructuralRoleColumn, StructuralRoleMember, StructuralRoleFloor, StructuralRoleWall, StructuralRoleFoundation }

public partial class AnalyticalMember : Element
{
    private Curve _curve = null!;

    public static AnalyticalMember Create(Document document, Curve curve)
    {
        var member = document.Add(new AnalyticalMember { _curve = curve.Clone() });
        member.Nodes(null);
        return member;
    }

    public Curve GetCurve() => _curve.Clone();
    public void SetCurve(Curve curve) { var old = _curve; _curve = curve.Clone(); Document?.Changed(() => _curve = old); Nodes(old); }

    // As Revit does, a node at each end, one node shared by the members ending at one point; an end
    // that moves takes its node along where no other member ends there, else gets a node of its own.
    private void Nodes(Curve? old)
    {
        for (int end = 0; end < 2; end++)
        {
            var at = _curve.GetEndPoint(end);
            if (NodeAt(at) is not null) continue;
            var node = old is null ? null : NodeAt(old.GetEndPoint(end));
            if (node is not null && !Document.Elements.OfType<AnalyticalMember>().Any(m => m != this && m.EndsAt(node.Position)))
            {
                var was = node.Position;
                node.Position = at;
                Document.Changed(() => node.Position = was);
            }
            else Document.AddOf(new ReferencePoint { Position = at }, BuiltInCategory.OST_AnalyticalNodes);
        }
    }
    private bool EndsAt(XYZ point) => _curve.GetEndPoint(0).IsAlmostEqualTo(point, 1e-3) || _curve.GetEndPoint(1).IsAlmostEqualTo(point, 1e-3);
    private ReferencePoint? NodeAt(XYZ point) => Document.Elements.OfType<ReferencePoint>()
        .FirstOrDefault(p => p.Category?.BuiltInCategory == BuiltInCategory.OST_AnalyticalNodes && p.Position.IsAlmostEqualTo(point, 1e-3));
    public bool IsSingleCurve() => true;
    /// <summary>
    /// The section type can be set to any id here, whereas Revit throws when IsValidSectionTypeId
    /// rejects it.
    /// </summary>
    public ElementId SectionTypeId { get; set; } = ElementId.InvalidElementId;
    public bool IsValidSectionTypeId(ElementId sectionTypeId) => Document.GetElement(sectionTypeId) is FamilySymbol;
    /// <summary>
    /// This setter checks nothing here, whereas Revit throws when IsValidStructuralRole rejects the
    /// role.
    /// </summary>
    public AnalyticalStructuralRole StructuralRole { get; set; } = AnalyticalStructuralRole.StructuralRoleMember;
    public bool IsValidStructuralRole(AnalyticalStructuralRole role) => role is AnalyticalStructuralRole.StructuralRoleBeam
        or AnalyticalStructuralRole.StructuralRoleColumn or AnalyticalStructuralRole.StructuralRoleMember or AnalyticalStructuralRole.StructuralRoleUnset;
    internal override IEnumerable<XYZ> ExtentPoints() => _curve.Tessellate();
}

public enum AnalyticalNodeConnectionStatus { NotConnected = 0, Connected = 1, Isolated = 2 }

// What an analytical node is joined to: connected when an analytical member or panel ends at it.
public partial class AnalyticalNodeData
{
    private readonly ReferencePoint _node;
    private AnalyticalNodeData(ReferencePoint node) => _node = node;

    public static AnalyticalNodeData? GetAnalyticalNodeData(Element element) => element is ReferencePoint point ? new(point) : null;

    public AnalyticalNodeConnectionStatus GetConnectionStatus() =>
        _node.Document.Elements.Select(e => e switch
            {
                AnalyticalMember m => m.GetCurve() is var c ? new[] { c.GetEndPoint(0), c.GetEndPoint(1) } : [],
                AnalyticalPanel p => p.Corners(),
                _ => []
            })
            .Count(ends => ends.Any(end => end.IsAlmostEqualTo(_node.Position, 1e-3))) switch
        {
            0 => AnalyticalNodeConnectionStatus.Isolated,
            1 => AnalyticalNodeConnectionStatus.NotConnected,
            _ => AnalyticalNodeConnectionStatus.Connected
        };
}

public partial class AnalyticalPanel : Element
{
    private CurveLoop _contour = null!;

    public static AnalyticalPanel Create(Document aDoc, CurveLoop curveLoop) => aDoc.Add(new AnalyticalPanel { _contour = CurveLoop.CreateViaCopy(curveLoop) });

    public void SetOuterContour(CurveLoop curveLoop) { var old = _contour; _contour = CurveLoop.CreateViaCopy(curveLoop); Document?.Changed(() => _contour = old); }
    public double Thickness { get; set; }
    /// <summary>
    /// This setter checks nothing here, whereas Revit throws when IsValidStructuralRole rejects the
    /// role for a panel.
    /// </summary>
    public AnalyticalStructuralRole StructuralRole { get; set; } = AnalyticalStructuralRole.StructuralRoleUnset;
    public bool IsValidStructuralRole(AnalyticalStructuralRole role) => role is AnalyticalStructuralRole.StructuralRoleFloor
        or AnalyticalStructuralRole.StructuralRoleWall or AnalyticalStructuralRole.StructuralRoleFoundation or AnalyticalStructuralRole.StructuralRoleUnset;
    internal override IEnumerable<XYZ> ExtentPoints() => _contour.SelectMany(c => c.Tessellate());
    internal XYZ[] Corners() => _contour.Select(c => c.GetEndPoint(0)).ToArray();
}

// One manager per document: each analytical element is linked to one physical element, both ways.
public partial class AnalyticalToPhysicalAssociationManager
{
    private static readonly ConditionalWeakTable<Document, AnalyticalToPhysicalAssociationManager> Managers = new();
    private readonly Dictionary<ElementId, ElementId> _links = new();
    private Document _document = null!;

    public static AnalyticalToPhysicalAssociationManager GetAnalyticalToPhysicalAssociationManager(Document doc) =>
        Managers.GetValue(doc, d => new AnalyticalToPhysicalAssociationManager { _document = d });

    public void AddAssociation(ElementId analyticalElementId, ElementId physicalElementId)
    {
        if (_links.ContainsKey(analyticalElementId) || _links.ContainsKey(physicalElementId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The element already has an association.");
        _links[analyticalElementId] = physicalElementId;
        _links[physicalElementId] = analyticalElementId;
        _document.Changed(() => { _links.Remove(analyticalElementId); _links.Remove(physicalElementId); });
    }

    // The element linked to this one, while both are still in the document.
    public ElementId? GetAssociatedElementId(ElementId elementId) =>
        _links.TryGetValue(elementId, out var other) && _document.GetElement(other) is not null && _document.GetElement(elementId) is not null ? other : null;
}

public static partial class StructuralFramingUtils
{
    /// <summary>
    /// Only the flags are kept here: no join or member geometry changes. In Revit, a disallowed end
    /// that is joined becomes disconnected.
    /// </summary>
    private static readonly ConditionalWeakTable<FamilyInstance, bool[]> Disallowed = new();

    public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end) => Disallowed.GetValue(familyInstance, _ => new bool[2])[Check(end)] = true;
    public static void AllowJoinAtEnd(FamilyInstance familyInstance, int end) => Disallowed.GetValue(familyInstance, _ => new bool[2])[Check(end)] = false;
    private static int Check(int end) => end is 0 or 1 ? end : throw new Autodesk.Revit.Exceptions.ArgumentException("end must be 0 or 1.");
}
