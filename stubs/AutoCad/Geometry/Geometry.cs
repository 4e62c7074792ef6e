// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// points, vectors and transformation matrices, computed.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d(double x, double y)
{
    public double X { get; } = x;
    public double Y { get; } = y;
}

public readonly struct Vector3d(double x, double y, double z)
{
    public static Vector3d ZAxis => new(0, 0, 1);
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
}

public readonly struct Point3d(double x, double y, double z)
{
    public static Point3d Origin => new(0, 0, 0);
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public Point3d TransformBy(Matrix3d m) => m.Apply(this);
}

/// <summary>An affine 3D transformation, row-major 4x4.</summary>
public readonly struct Matrix3d
{
    private readonly double[] _m;

    private Matrix3d(double[] m) => _m = m;

    /// <summary>
    /// A default Matrix3d holds no array and works as the identity here. In AutoCAD, a
    /// default-constructed Matrix3d has all sixteen elements zero.
    /// </summary>
    private double[] M => _m ?? [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];

    public static Matrix3d Identity => new([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);

    public static Matrix3d Displacement(Vector3d v) => new([1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1]);

    /// <summary>Scales by <paramref name="scale"/> about <paramref name="center"/>.</summary>
    public static Matrix3d Scaling(double scale, Point3d center) => new(
    [
        scale, 0, 0, center.X * (1 - scale),
        0, scale, 0, center.Y * (1 - scale),
        0, 0, scale, center.Z * (1 - scale),
        0, 0, 0, 1,
    ]);

    /// <summary>a * b applies b first, then a.</summary>
    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        double[] x = a.M, y = b.M, r = new double[16];
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
                for (var k = 0; k < 4; k++)
                    r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
        return new(r);
    }

    internal Point3d Apply(Point3d p)
    {
        var m = M;
        return new(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                   m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                   m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
    }
}
