// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// an axis-aligned box, computed.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public struct Extents3d(Point3d min, Point3d max)
{
    public Point3d MinPoint { get; private set; } = min;
    public Point3d MaxPoint { get; private set; } = max;

    /// <summary>Grows this box to hold <paramref name="src"/> too.</summary>
    public void AddExtents(Extents3d src)
    {
        MinPoint = new Point3d(Math.Min(MinPoint.X, src.MinPoint.X), Math.Min(MinPoint.Y, src.MinPoint.Y), Math.Min(MinPoint.Z, src.MinPoint.Z));
        MaxPoint = new Point3d(Math.Max(MaxPoint.X, src.MaxPoint.X), Math.Max(MaxPoint.Y, src.MaxPoint.Y), Math.Max(MaxPoint.Z, src.MaxPoint.Z));
    }

    internal static Extents3d Of(params Point3d[] points)
    {
        var box = new Extents3d(points[0], points[0]);
        foreach (var p in points) box.AddExtents(new Extents3d(p, p));
        return box;
    }
}
