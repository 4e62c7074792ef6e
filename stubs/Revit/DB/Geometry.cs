// Stand-in for Revit (the host), which can't be had here: points, vectors, transforms, curves and
// boxes compute their values as Revit's do (internal units: feet, radians).
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class XYZ
{
    public XYZ() { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double this[int idx] => idx switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(idx)) };

    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public XYZ Add(XYZ source) => new(X + source.X, Y + source.Y, Z + source.Z);
    public XYZ Subtract(XYZ source) => new(X - source.X, Y - source.Y, Z - source.Z);
    public XYZ Multiply(double value) => new(X * value, Y * value, Z * value);
    internal XYZ Divide(double value) => new(X / value, Y / value, Z / value);
    public XYZ Negate() => new(-X, -Y, -Z);
    public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
    public XYZ CrossProduct(XYZ source) => new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(XYZ source) => Subtract(source).GetLength();
    public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
    public bool IsZeroLength() => GetLength() < 1e-9;
    public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
    public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double v) => a.Multiply(v);
    public static XYZ operator *(double v, XYZ a) => a.Multiply(v);
    public static XYZ operator /(XYZ a, double v) => a.Divide(v);
    public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
}

public partial class UV
{
    public UV() { }
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
    public static UV operator +(UV a, UV b) => new(a.U + b.U, a.V + b.V);
    public static UV operator -(UV a, UV b) => new(a.U - b.U, a.V - b.V);
    public static UV operator /(UV a, double v) => new(a.U / v, a.V / v);
}

public partial class Transform
{
    public Transform(Transform source)
    {
        Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
    }
    private Transform() { }

    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public static Transform Identity => new();
    public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

    public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };
    internal static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        var k = axis.Normalize();
        XYZ Rotate(XYZ v) => v.Multiply(Math.Cos(angle)).Add(k.CrossProduct(v).Multiply(Math.Sin(angle)))
            .Add(k.Multiply(k.DotProduct(v) * (1 - Math.Cos(angle))));
        var t = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
        t.Origin = origin.Subtract(t.OfVector(origin));
        return t;
    }

    public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
    public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));
    public Transform Multiply(Transform right) => new()
    {
        Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ)
    };
    public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
    public Transform ScaleBasis(double scale) => new()
    {
        Origin = Origin, BasisX = BasisX.Multiply(scale), BasisY = BasisY.Multiply(scale), BasisZ = BasisZ.Multiply(scale)
    };
    private double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
    public Transform Inverse
    {
        get
        {
            var det = Determinant;
            // Rows of the inverse 3x3 are the cross products of the columns over the determinant.
            var r0 = BasisY.CrossProduct(BasisZ).Divide(det);
            var r1 = BasisZ.CrossProduct(BasisX).Divide(det);
            var r2 = BasisX.CrossProduct(BasisY).Divide(det);
            var t = new Transform
            {
                BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
            };
            t.Origin = t.OfVector(Origin).Negate();
            return t;
        }
    }
}

public partial class Plane : GeometryObject
{
    private Plane(XYZ normal, XYZ origin, XYZ xVec, XYZ yVec) { Normal = normal; Origin = origin; XVec = xVec; YVec = yVec; }
    public XYZ Normal { get; }
    public XYZ Origin { get; }
    internal XYZ XVec { get; }
    internal XYZ YVec { get; }

    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
    {
        var n = normal.Normalize();
        var x = (Math.Abs(n.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n)).Normalize();
        if (Math.Abs(n.Z) > 0.9) x = n.CrossProduct(XYZ.BasisX).CrossProduct(n).Normalize();
        return new Plane(n, origin, x, n.CrossProduct(x));
    }
    public void Project(XYZ point, out UV uv, out double distance)
    {
        var d = point.Subtract(Origin);
        uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
        distance = Math.Abs(d.DotProduct(Normal));
    }
}

public partial class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;

    internal static BoundingBoxXYZ? Of(IEnumerable<XYZ> points)
    {
        var list = points.ToList();
        if (list.Count == 0) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
            Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z))
        };
    }
}

public partial class Outline
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }
    public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
    public bool Contains(XYZ point, double tolerance) =>
        point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance &&
        point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance &&
        point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;
    internal bool Intersects(Outline other, double tolerance) =>
        MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance &&
        MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
        MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
}

public partial class GeometryObject
{
}


public abstract partial class Curve : GeometryObject
{
    protected bool _bound = true;
    protected double _p0, _p1;
    public bool IsBound => _bound;
    public Reference? Reference { get; internal set; }

    // The point at a raw parameter; bound curves run from _p0 to _p1.
    protected abstract XYZ At(double parameter);
    protected abstract XYZ DerivativeAt(double parameter);
    public abstract Curve CreateTransformed(Transform transform);
    protected abstract Curve Copy();

    public XYZ GetEndPoint(int index) => At(index == 0 ? _p0 : _p1);
    public double GetEndParameter(int index) => index == 0 ? _p0 : _p1;
    public virtual double Length => Math.Abs(_p1 - _p0) * DerivativeAt(_p0).GetLength();
    public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? _p0 + parameter * (_p1 - _p0) : parameter);
    internal double ComputeRawParameter(double normalizedParameter) => _p0 + normalizedParameter * (_p1 - _p0);
    public Curve Clone() => Copy();
    public virtual Curve CreateReversed()
    {
        // This base reversal returns an unchanged copy of the curve with the same direction and
        // end points, unlike Revit's CreateReversed, which flips the curve's direction. Line and
        // Arc override it, but a NurbSpline, including a HermiteSpline, comes back unreversed, so
        // CurveLoop.Flip leaves such curves running the old way.
        var copy = Copy();
        return copy;
    }

    public virtual IList<XYZ> Tessellate() => [GetEndPoint(0), GetEndPoint(1)];

    public virtual IntersectionResult Project(XYZ point)
    {
        // Closest point by sampling then refining on the parameter range.
        double best = _p0, bestD = double.MaxValue;
        for (int i = 0; i <= 64; i++)
        {
            var t = _p0 + (_p1 - _p0) * i / 64;
            var d = At(t).DistanceTo(point);
            if (d < bestD) { bestD = d; best = t; }
        }
        double step = (_p1 - _p0) / 64;
        for (int k = 0; k < 40; k++)
        {
            step /= 2;
            foreach (var t in new[] { best - step, best + step })
            {
                var c = Math.Clamp(t, Math.Min(_p0, _p1), Math.Max(_p0, _p1));
                var d = At(c).DistanceTo(point);
                if (d < bestD) { bestD = d; best = c; }
            }
        }
        return new IntersectionResult(At(best), best, bestD);
    }

    public virtual double Distance(XYZ point) => Project(point).Distance;
}

public partial class IntersectionResult
{
    internal IntersectionResult(XYZ point, double parameter, double distance) { XYZPoint = point; Parameter = parameter; Distance = distance; }
    public XYZ XYZPoint { get; }
    public double Parameter { get; }
    public double Distance { get; }
}

public partial class Line : Curve
{
    private XYZ _origin, _direction;
    private Line(XYZ origin, XYZ direction, double p0, double p1, bool bound)
    {
        _origin = origin; _direction = direction; _p0 = p0; _p1 = p1; _bound = bound;
    }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        var length = endpoint1.DistanceTo(endpoint2);
        if (length < 1.0 / 256 / 12)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.");
        return new Line(endpoint1, endpoint2.Subtract(endpoint1).Normalize(), 0, length, true);
    }
    public static Line CreateUnbound(XYZ origin, XYZ direction) => new(origin, direction.Normalize(), 0, 1, false);

    public XYZ Direction => _direction;
    public XYZ Origin => _bound ? At(_p0) : _origin;
    protected override XYZ At(double parameter) => _origin.Add(_direction.Multiply(parameter));
    protected override XYZ DerivativeAt(double parameter) => _direction;
    public override double Length => _bound ? Math.Abs(_p1 - _p0) : double.PositiveInfinity;
    public override Curve CreateTransformed(Transform transform) =>
        new Line(transform.OfPoint(_origin), transform.OfVector(_direction).Normalize(), _p0, _p1, _bound) { Reference = Reference };
    protected override Curve Copy() => new Line(_origin, _direction, _p0, _p1, _bound);
    public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));

    public override IntersectionResult Project(XYZ point)
    {
        var t = point.Subtract(_origin).DotProduct(_direction);
        if (_bound) t = Math.Clamp(t, Math.Min(_p0, _p1), Math.Max(_p0, _p1));
        var p = At(t);
        return new IntersectionResult(p, t, p.DistanceTo(point));
    }
}

public partial class Arc : Curve
{
    private readonly XYZ _center, _x, _y;
    private readonly double _radius;
    private Arc(XYZ center, double radius, XYZ xAxis, XYZ yAxis, double p0, double p1)
    {
        _center = center; _radius = radius; _x = xAxis.Normalize(); _y = yAxis.Normalize(); _p0 = p0; _p1 = p1;
    }

    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
        new(center, radius, xAxis, yAxis, startAngle, endAngle);
    public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
        new(plane.Origin, radius, plane.XVec, plane.YVec, startAngle, endAngle);

    // Arc through three points: start, end and a point on the arc between them.
    public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
    {
        var a = end0; var b = pointOnArc; var c = end1;
        var ab = b.Subtract(a); var ac = c.Subtract(a);
        var n = ab.CrossProduct(ac);
        if (n.GetLength() < 1e-12)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The three points are on one line.");
        var center = a.Add(n.CrossProduct(ab).Multiply(ac.DotProduct(ac)).Add(ac.CrossProduct(n).Multiply(ab.DotProduct(ab)))
            .Divide(2 * n.DotProduct(n)));
        var radius = center.DistanceTo(a);
        var normal = n.Normalize();
        var x = a.Subtract(center).Normalize();
        var y = normal.CrossProduct(x);
        double Angle(XYZ p) { var v = p.Subtract(center); var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
        return new Arc(center, radius, x, y, 0, Angle(c));
    }

    public XYZ Center => _center;
    public double Radius => _radius;
    public XYZ Normal => _x.CrossProduct(_y);
    protected override XYZ At(double t) => _center.Add(_x.Multiply(_radius * Math.Cos(t))).Add(_y.Multiply(_radius * Math.Sin(t)));
    protected override XYZ DerivativeAt(double t) => _x.Multiply(-_radius * Math.Sin(t)).Add(_y.Multiply(_radius * Math.Cos(t)));
    public override Curve CreateTransformed(Transform transform) =>
        new Arc(transform.OfPoint(_center), _radius * transform.BasisX.GetLength(), transform.OfVector(_x), transform.OfVector(_y), _p0, _p1) { Reference = Reference };
    protected override Curve Copy() => new Arc(_center, _radius, _x, _y, _p0, _p1);
    public override Curve CreateReversed() => new Arc(_center, _radius, _x, _y.Negate(), -_p1, -_p0);
    public override IList<XYZ> Tessellate()
    {
        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(_p1 - _p0) / (Math.PI / 36)));
        return Enumerable.Range(0, n + 1).Select(i => At(_p0 + (_p1 - _p0) * i / n)).ToList();
    }
}

// A spline through its control points, evaluated as a polyline through them.
public partial class NurbSpline : Curve
{
    private readonly IList<XYZ> _points;
    internal NurbSpline(IList<XYZ> points) { _points = points.ToList(); _p0 = 0; _p1 = _points.Count - 1; }
    /// <summary>
    /// The weights are ignored and the curve runs straight from one control point to the next. In
    /// Revit, the weights shape the NURBS curve, which in general does not pass through its
    /// interior control points.
    /// </summary>
    public static NurbSpline CreateCurve(IList<XYZ> controlPoints, IList<double> weights) => new(controlPoints);
    public static NurbSpline CreateCurve(HermiteSpline hermiteSpline) => new(hermiteSpline.ControlPoints);
    internal IList<XYZ> CtrlPoints => _points.ToList();
    protected override XYZ At(double t)
    {
        int i = Math.Clamp((int)Math.Floor(t), 0, _points.Count - 2);
        return _points[i].Add(_points[i + 1].Subtract(_points[i]).Multiply(t - i));
    }
    protected override XYZ DerivativeAt(double t)
    {
        int i = Math.Clamp((int)Math.Floor(t), 0, _points.Count - 2);
        return _points[i + 1].Subtract(_points[i]);
    }
    public override double Length => Enumerable.Range(0, _points.Count - 1).Sum(i => _points[i].DistanceTo(_points[i + 1]));
    public override Curve CreateTransformed(Transform transform) => new NurbSpline(_points.Select(transform.OfPoint).ToList());
    protected override Curve Copy() => new NurbSpline(_points);
    public override IList<XYZ> Tessellate() => _points.ToList();
}

public partial class HermiteSpline : NurbSpline
{
    private HermiteSpline(IList<XYZ> points) : base(points) { }
    public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic) =>
        new(periodic && controlPoints.Count > 0 ? controlPoints.Append(controlPoints[0]).ToList() : controlPoints);
    internal IList<XYZ> ControlPoints => CtrlPoints;
}

public partial class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> _curves = new();
    public CurveLoop() { }

    public static CurveLoop Create(IList<Curve> curves)
    {
        var loop = new CurveLoop();
        foreach (var c in curves) loop.Append(c);
        return loop;
    }
    public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original._curves.Select(c => c.Clone()).ToList());

    public void Append(Curve curve)
    {
        if (_curves.Count > 0 && !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The curve doesn't start where the loop ends.");
        _curves.Add(curve);
    }
    public bool IsOpen() => _curves.Count == 0 || !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);
    public double GetExactLength() => _curves.Sum(c => c.Length);
    public void Transform(Transform transform)
    {
        for (int i = 0; i < _curves.Count; i++) _curves[i] = _curves[i].CreateTransformed(transform);
    }
    public void Flip()
    {
        var reversed = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
        _curves.Clear(); _curves.AddRange(reversed);
    }

    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class CurveArray : IEnumerable
{
    private readonly List<Curve> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Curve curve) => _items.Add(curve);
    public Curve this[int index] => _items[index];
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class CurveArrArray : IEnumerable
{
    private readonly List<CurveArray> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(CurveArray curves) => _items.Add(curves);
    public CurveArray get_Item(int index) => _items[index];
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
