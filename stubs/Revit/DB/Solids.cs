// Stand-in for Revit (the host), which can't be had here: element geometry as Revit hands it out.
// Elements the stand-in knows the shape of (walls, floors, ...) give prisms built from their
// profiles; faces, edges and meshes compute from those.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class Options
{
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    public bool ComputeReferences { get; set; }
    public View? View { get; set; }
}

public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _items;
    internal GeometryElement(IEnumerable<GeometryObject> items) => _items = items.ToList();
    public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public BoundingBoxXYZ? GetBoundingBox() => BoundingBoxXYZ.Of(_items.SelectMany(Points));

    internal static IEnumerable<XYZ> Points(GeometryObject item) => item switch
    {
        Solid s => s.Vertices,
        Curve c => c.Tessellate(),
        Mesh m => m.Vertices,
        GeometryInstance g => g.GetInstanceGeometry().SelectMany(Points),
        _ => []
    };

    internal GeometryElement Transformed(Transform transform) => new(_items.Select(i => i switch
    {
        Solid s => s.Transformed(transform),
        Curve c => c.CreateTransformed(transform),
        Mesh m => m.Transformed(transform),
        GeometryInstance g => new GeometryInstance(g.SymbolGeometry, transform.Multiply(g.Transform)),
        _ => i
    }));
}

// A family instance's geometry: the symbol's geometry placed by the instance's transform.
public partial class GeometryInstance : GeometryObject
{
    internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
    internal GeometryElement SymbolGeometry { get; }
    public Transform Transform { get; }
    public GeometryElement GetSymbolGeometry() => SymbolGeometry;
    public GeometryElement GetInstanceGeometry() => SymbolGeometry.Transformed(Transform);
}

// A closed prism: a planar polygon swept along a vector.
public partial class Solid : GeometryObject
{
    private readonly List<XYZ> _base;
    private readonly XYZ _sweep;
    private readonly ElementId _owner;

    internal Solid(ElementId owner, IList<XYZ> basePolygon, XYZ sweep)
    {
        _owner = owner;
        // Keep the base counter-clockwise seen from the sweep's side so every face normal points out.
        var normal = Newell(basePolygon);
        _base = normal.DotProduct(sweep) < 0 ? basePolygon.Reverse().ToList() : basePolygon.ToList();
        _sweep = sweep;
    }

    internal IEnumerable<XYZ> Vertices => _base.Concat(_base.Select(p => p.Add(_sweep)));

    internal static XYZ Newell(IList<XYZ> polygon)
    {
        var n = XYZ.Zero;
        for (int i = 0; i < polygon.Count; i++) n = n.Add(polygon[i].CrossProduct(polygon[(i + 1) % polygon.Count]));
        return n.Multiply(0.5);
    }

    internal Solid Transformed(Transform t) => new(_owner, _base.Select(t.OfPoint).ToList(), t.OfVector(_sweep));

    public double Volume => Math.Abs(Newell(_base).DotProduct(_sweep));

    public FaceArray Faces
    {
        get
        {
            var faces = new FaceArray();
            if (_base.Count < 3 || _sweep.IsZeroLength()) return faces;
            var top = _base.Select(p => p.Add(_sweep)).ToList();
            int index = 0;
            faces.Append(new PlanarFace(_owner, index++, _base.AsEnumerable().Reverse().ToList()));
            faces.Append(new PlanarFace(_owner, index++, top));
            for (int i = 0; i < _base.Count; i++)
            {
                var j = (i + 1) % _base.Count;
                faces.Append(new PlanarFace(_owner, index++, [_base[i], _base[j], top[j], top[i]]));
            }
            return faces;
        }
    }

    public EdgeArray Edges
    {
        get
        {
            var edges = new EdgeArray();
            if (_base.Count < 3) return edges;
            var top = _base.Select(p => p.Add(_sweep)).ToList();
            for (int i = 0; i < _base.Count; i++)
            {
                var j = (i + 1) % _base.Count;
                edges.Append(new Edge(_owner, _base[i], _base[j]));
                edges.Append(new Edge(_owner, top[i], top[j]));
                edges.Append(new Edge(_owner, _base[i], top[i]));
            }
            return edges;
        }
    }

    public XYZ ComputeCentroid()
    {
        // Centroid of the base polygon (area-weighted triangles) moved half the sweep.
        var area = 0.0; var sum = XYZ.Zero;
        for (int i = 1; i + 1 < _base.Count; i++)
        {
            var a = _base[0].Subtract(_base[i]).CrossProduct(_base[0].Subtract(_base[i + 1])).GetLength() / 2;
            sum = sum.Add(_base[0].Add(_base[i]).Add(_base[i + 1]).Divide(3).Multiply(a));
            area += a;
        }
        var c = area > 0 ? sum.Divide(area) : _base.Aggregate(XYZ.Zero, (s, p) => s.Add(p)).Divide(Math.Max(1, _base.Count));
        return c.Add(_sweep.Multiply(0.5));
    }

    public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Of(Vertices) ?? new BoundingBoxXYZ();
}

public abstract partial class Face : GeometryObject
{
    private protected readonly List<XYZ> _loop;
    internal Face(ElementId owner, int index, List<XYZ> loop)
    {
        _loop = loop;
        // Every face gets a Reference in this stub, whatever the Options were; in Revit a face's
        // Reference is null unless the geometry was read with Options.ComputeReferences set to
        // true.
        Reference = new Reference(owner, this);
        Index = index;
    }
    internal int Index { get; }
    public Reference Reference { get; }
    public double Area => Solid.Newell(_loop).GetLength();

    public EdgeArrayArray EdgeLoops
    {
        get
        {
            var loop = new EdgeArray();
            for (int i = 0; i < _loop.Count; i++) loop.Append(new Edge(Reference.ElementId, _loop[i], _loop[(i + 1) % _loop.Count]));
            var all = new EdgeArrayArray();
            all.Append(loop);
            return all;
        }
    }

    public IList<CurveLoop> GetEdgesAsCurveLoops()
    {
        var loop = new CurveLoop();
        for (int i = 0; i < _loop.Count; i++) loop.Append(Line.CreateBound(_loop[i], _loop[(i + 1) % _loop.Count]));
        return [loop];
    }

    public abstract XYZ ComputeNormal(UV point);
    public abstract IntersectionResult? Project(XYZ point);

    // Fan triangles over the face's outer loop.
    public Mesh Triangulate() => Triangulate(0.5);
    /// <summary>
    /// The levelOfDetail argument is ignored in this stub, and the face's loop is always split into
    /// the same fan of triangles; Revit uses the value (0 to 1) to decide how finely a face is
    /// triangulated.
    /// </summary>
    public Mesh Triangulate(double levelOfDetail)
    {
        var triangles = new List<MeshTriangle>();
        for (int i = 1; i + 1 < _loop.Count; i++) triangles.Add(new MeshTriangle(_loop[0], _loop[i], _loop[i + 1]));
        return new Mesh(triangles);
    }

    public BoundingBoxUV GetBoundingBox()
    {
        var uv = _loop.Select(ToUV).ToList();
        return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
    }
    internal abstract UV ToUV(XYZ point);
}

// Faces of the stand-in's solids come from element profiles and are planar: none is made cylindrical here.
public abstract partial class CylindricalFace : Face
{
    private protected CylindricalFace(ElementId owner, int index, List<XYZ> loop, XYZ axis) : base(owner, index, loop) => Axis = axis;
    public XYZ Axis { get; }
}

public partial class PlanarFace : Face
{
    internal PlanarFace(ElementId owner, int index, List<XYZ> loop) : base(owner, index, loop)
    {
        FaceNormal = Solid.Newell(loop).Normalize();
        Origin = loop[0];
        XVector = loop[1].Subtract(loop[0]).Normalize();
        YVector = FaceNormal.CrossProduct(XVector);
    }
    public XYZ FaceNormal { get; }
    public XYZ Origin { get; }
    /// <summary>
    /// These vectors are internal here and only feed ToUV, unlike Revit, where PlanarFace exposes
    /// XVector and YVector as public properties.
    /// </summary>
    internal XYZ XVector { get; }
    internal XYZ YVector { get; }

    public override XYZ ComputeNormal(UV point) => FaceNormal;
    internal override UV ToUV(XYZ point) { var d = point.Subtract(Origin); return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

    // The nearest point on the plane, when it falls inside the face's loop.
    public override IntersectionResult? Project(XYZ point)
    {
        var d = point.Subtract(Origin).DotProduct(FaceNormal);
        var onPlane = point.Subtract(FaceNormal.Multiply(d));
        var uv = ToUV(onPlane);
        var poly = _loop.Select(ToUV).ToList();
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].V > uv.V) != (poly[j].V > uv.V) &&
                uv.U < (poly[j].U - poly[i].U) * (uv.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                inside = !inside;
        return inside ? new IntersectionResult(onPlane, 0, Math.Abs(d)) { UVPoint = uv } : null;
    }
}

public partial class IntersectionResult
{
    public UV? UVPoint { get; internal init; }
}

public partial class BoundingBoxUV(double minU, double minV, double maxU, double maxV)
{
    public UV Min { get; } = new(minU, minV);
    public UV Max { get; } = new(maxU, maxV);
}

public partial class Edge : GeometryObject
{
    private readonly Line _line;
    internal Edge(ElementId owner, XYZ a, XYZ b)
    {
        _line = Line.CreateBound(a, b);
        // As with faces, every edge gets a Reference here; in Revit, edge references are only
        // filled in when the geometry was read with ComputeReferences set.
        Reference = new Reference(owner, _line);
    }
    public Reference Reference { get; }
    public Curve AsCurve() => _line;
    public IList<XYZ> Tessellate() => _line.Tessellate();
}

public partial class EdgeArray : IEnumerable
{
    private readonly List<Edge> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Edge edge) => _items.Add(edge);
    public Edge this[int index] => _items[index];
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class EdgeArrayArray : IEnumerable
{
    private readonly List<EdgeArray> _items = new();
    public int Size => _items.Count;
    public void Append(EdgeArray loop) => _items.Add(loop);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class FaceArray : IEnumerable
{
    private readonly List<Face> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Face face) => _items.Add(face);
    public Face this[int index] => _items[index];
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class Mesh : GeometryObject
{
    private readonly List<MeshTriangle> _triangles;
    internal Mesh(List<MeshTriangle> triangles) => _triangles = triangles;
    public int NumTriangles => _triangles.Count;
    public MeshTriangle get_Triangle(int index) => _triangles[index];
    public IList<XYZ> Vertices => _triangles.SelectMany(t => new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) }).Distinct().ToList();
    internal Mesh Transformed(Transform t) =>
        new(_triangles.Select(x => new MeshTriangle(t.OfPoint(x.get_Vertex(0)), t.OfPoint(x.get_Vertex(1)), t.OfPoint(x.get_Vertex(2)))).ToList());
}

public partial class MeshTriangle
{
    private readonly XYZ[] _v;
    internal MeshTriangle(XYZ a, XYZ b, XYZ c) => _v = [a, b, c];
    public XYZ get_Vertex(int idx) => _v[idx];
}

public partial class Element
{
    // The faces and edges of an element's own geometry, found again by their reference.
    public GeometryObject? GetGeometryObjectFromReference(Reference reference)
    {
        if (reference.ElementId != Id) return null;
        if (reference.Geometry is { } held) return held;
        return get_Geometry(new Options { ComputeReferences = true });
    }
}
