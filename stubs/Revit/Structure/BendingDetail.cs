// Stand-in for Revit (the host), which can't be had here: a bending detail is a view annotation
// that draws its bar's shape at the given point.
namespace Autodesk.Revit.DB.Structure;

public partial class RebarBendingDetailType : ElementType
{
    public static RebarBendingDetailType CreateRealistic(Document doc) =>
        doc.Add(new RebarBendingDetailType { DisplayMode = BendingDetailDisplayMode.Realistic, Name = "Realistic Bending Detail" });

    public BendingDetailDisplayMode DisplayMode { get; set; }
}

public static partial class RebarBendingDetail
{
    public static Element Create(Document doc, ElementId viewId, ElementId reinforcementElementId, int subelementKey,
        RebarBendingDetailType bendingDetailType, XYZ position, double rotation)
    {
        if (doc.GetElement(viewId) is not View) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
        if (doc.GetElement(reinforcementElementId) is not Rebar bar)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a rebar that a bending detail can show.");
        // The subelementKey argument is ignored in this stub, so the detail always draws the bar's
        // first-position shape, whereas Revit uses the key to choose which subelement of the
        // reinforcement element the detail shows.
        var detail = new BendingDetailElement(bar.Id, position, rotation) { OwnerViewId = viewId };
        detail.SetTypeId(bendingDetailType.Id);
        return doc.Add(detail);
    }

    public static bool IsBendingDetail(Element element) => element is BendingDetailElement;

    public static Reference GetHost(Element bendingDetail) =>
        bendingDetail is BendingDetailElement detail ? new Reference(detail.Document.GetElement(detail.BarId)!)
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a bending detail.");
}

// The element a bending detail is: its bar's first-position shape, turned about and moved to its
// point, which is its location.
internal sealed partial class BendingDetailElement : Element
{
    internal BendingDetailElement(ElementId barId, XYZ position, double rotation)
    {
        BarId = barId;
        Location = new LocationPoint(position, rotation) { Owner = this };
    }
    public ElementId BarId { get; }

    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || BarId == id;

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        if (Document.GetElement(BarId) is not Rebar bar) return [];
        var points = bar.Bars.CurvesAt(0).SelectMany(c => c.Tessellate()).ToList();
        var start = points[0];
        var at = (LocationPoint)Location!;
        var turn = Transform.CreateRotationAtPoint(XYZ.BasisZ, at.Rotation, start);
        return points.Select(p => turn.OfPoint(p).Subtract(start).Add(at.Point));
    }
}
