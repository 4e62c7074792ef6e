using Obtalix.Core.Dimensions;
using Autodesk.Revit.DB;
using RevitView = Autodesk.Revit.DB.View;
using RevitWall = Autodesk.Revit.DB.Wall;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Exterior-wall geometry: which walls count as exterior, the exterior
/// face's span (in the view's own plane), and where the dimension's
/// references land.
/// </summary>
internal static class ExteriorWallGeometry
{
    /// <summary>The wall's function is <see cref="WallFunction.Exterior"/>.</summary>
    public static bool IsExterior(RevitWall wall) => wall.WallType?.Function == WallFunction.Exterior;

    /// <summary>
    /// The wall's faces on its exterior side; empty when Revit cannot
    /// return them.
    /// </summary>
    public static IList<Reference> OuterFaces(RevitWall wall)
    {
        // Any failure from Revit yields no faces instead of an exception, so callers skip the
        // wall.
        try
        {
            return HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
        }
        catch (Exception)
        {
            return new List<Reference>();
        }
    }

    /// <summary>
    /// The span of the exterior face along the wall's own direction,
    /// projected into <paramref name="view"/>.
    /// </summary>
    public static (Point2 From, Point2 To)? OuterFaceLine(RevitWall wall, RevitView view)
    {
        // Only walls located by a straight line qualify; curved walls or walls without a location
        // curve give null.
        if (wall.Location is not LocationCurve location || location.Curve is not Line line)
            return null;

        var corners = new List<XYZ>();
        foreach (var reference in OuterFaces(wall))
        {
            if (wall.GetGeometryObjectFromReference(reference) is not Face face)
                continue;

            // Each curve's start point is enough, since in a closed loop every corner starts some
            // curve.
            foreach (var loop in face.GetEdgesAsCurveLoops())
                foreach (var curve in loop)
                    corners.Add(curve.GetEndPoint(0));
        }

        if (corners.Count == 0)
            return null;

        var direction = line.Direction;
        // Ranking corners by their dot product with the wall direction finds the face's two ends.
        // With direction (1,0,0) and corners at x = 0, 0, 5 and 5, the span runs from x = 0 to x =
        // 5.
        var from = corners.MinBy(point => point.DotProduct(direction));
        var to = corners.MaxBy(point => point.DotProduct(direction));
        return (RevitDimensionReader.Project(view, from), RevitDimensionReader.Project(view, to));
    }

    /// <summary>
    /// The wall's planar face facing along one of the view's axes at
    /// <paramref name="corner"/>, or otherwise an edge parallel to the
    /// view direction that ends at <paramref name="corner"/>.
    /// </summary>
    public static Reference? EndReference(
        RevitWall wall,
        RevitView view,
        Point2 corner,
        bool alongX)
    {
        var axis = alongX ? view.RightDirection : view.UpDirection;
        // ComputeReferences gives faces and edges references a dimension can use. View makes the
        // geometry match what this view shows.
        var options = new Options { ComputeReferences = true, View = view };
        var solids = Solids(wall.get_Geometry(options)).ToList();

        foreach (var solid in solids)
            foreach (Face face in solid.Faces)
            {
                if (face is not PlanarFace planar || face.Reference is null)
                    continue;
                // 0.9999 keeps faces within about 0.8° of the axis. Abs accepts normals pointing
                // either way.
                if (Math.Abs(planar.FaceNormal.DotProduct(axis)) < 0.9999)
                    continue;

                var origin = RevitDimensionReader.Project(view, planar.Origin);
                // Only the coordinate along the axis matters: a face perpendicular to it covers
                // every value of the other coordinate.
                var offset = alongX ? origin.X - corner.X : origin.Y - corner.Y;
                if (Math.Abs(offset) < 1e-3)
                    return face.Reference;
            }

        // Fallback when no planar face lines up, using edges seen end-on.
        foreach (var solid in solids)
            foreach (Edge edge in solid.Edges)
            {
                if (edge.Reference is null)
                    continue;
                if (edge.AsCurve() is not Line line)
                    continue;
                if (Math.Abs(line.Direction.DotProduct(view.ViewDirection)) < 0.9999)
                    continue;

                // An edge parallel to the view direction projects to a single point, so one
                // endpoint is enough.
                var endpoint = RevitDimensionReader.Project(view, line.GetEndPoint(0));
                if (Math.Abs(endpoint.X - corner.X) < 1e-3 && Math.Abs(endpoint.Y - corner.Y) < 1e-3)
                    return edge.Reference;
            }

        return null;
    }

    private static IEnumerable<Solid> Solids(GeometryElement? geometry)
    {
        if (geometry is null)
            yield break;

        foreach (var item in geometry)
        {
            // A solid counts only if it has faces.
            if (item is Solid solid && solid.Faces is { Size: > 0 })
            {
                yield return solid;
                continue;
            }

            if (item is GeometryInstance instance)
                foreach (var nested in Solids(instance.GetInstanceGeometry()))
                    yield return nested;
        }
    }
}
