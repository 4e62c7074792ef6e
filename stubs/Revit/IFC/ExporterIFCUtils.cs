// Stand-in for Revit (the host), which can't be had here: the cut an insert makes in a straight
// wall, as the rectangle its box spans along the wall and in height, on the wall's line.
namespace Autodesk.Revit.DB.IFC;

public static partial class ExporterIFCUtils
{
    public static CurveLoop GetInstanceCutoutFromWall(Document document, Element wallElement, FamilyInstance instance, out XYZ cutDir)
    {
        if (wallElement is not Wall { Location: LocationCurve { Curve: Line axis } } || instance.get_BoundingBox(null) is not { } box)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("No cutout can be found for this insert.");
        var along = axis.Direction;
        cutDir = new XYZ(-along.Y, along.X, 0);
        var corners = new[] { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0) };
        var s = corners.Select(p => p.Subtract(axis.Origin).DotProduct(along)).ToList();
        XYZ At(double t, double z) { var p = axis.Origin.Add(along.Multiply(t)); return new XYZ(p.X, p.Y, z); }
        XYZ[] ring = [At(s.Min(), box.Min.Z), At(s.Max(), box.Min.Z), At(s.Max(), box.Max.Z), At(s.Min(), box.Max.Z)];
        return CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(ring[i], ring[(i + 1) % 4])).ToList());
    }
}
