// Stand-in for Revit (the host), which can't be had here: rooms, stairs, railings and topography
// hold their data; areas, point tests and boundaries compute from it.
namespace Autodesk.Revit.DB.Architecture;

public partial class Room : Element
{
    // The room's outline in plan at its level, and its height above the level.
    internal List<XYZ> Boundary { get; set; } = new();
    internal double Height { get; set; } = 10;

    public Level? Level => Document.GetElement(LevelId) as Level;

    // Shoelace area of the plan outline.
    public double Area => Math.Abs(Enumerable.Range(0, Boundary.Count)
        .Sum(i => Boundary[i].X * Boundary[(i + 1) % Boundary.Count].Y - Boundary[(i + 1) % Boundary.Count].X * Boundary[i].Y)) / 2;

    // Inside the outline in plan (even-odd rule) and between the level and the room's top.
    public bool IsPointInRoom(XYZ point)
    {
        var bottom = Level?.Elevation ?? 0;
        if (point.Z < bottom || point.Z > bottom + Height) return false;
        bool inside = false;
        for (int i = 0, j = Boundary.Count - 1; i < Boundary.Count; j = i++)
        {
            XYZ a = Boundary[i], b = Boundary[j];
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    internal override IEnumerable<XYZ> ExtentPoints() =>
        Boundary.Select(p => new XYZ(p.X, p.Y, Level?.Elevation ?? 0)).Concat(Boundary.Select(p => new XYZ(p.X, p.Y, (Level?.Elevation ?? 0) + Height)));

    private string _number = string.Empty;
    public string Number
    {
        get => _number;
        set { var old = _number; _number = value; Touched(); Document?.Changed(() => _number = old); }
    }

    // The outline as one loop of segments at the room's level, each with the wall it runs along
    // (within half the wall's width of its location line), or none.
    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
    {
        var z = Level?.Elevation ?? 0;
        var loop = new List<BoundarySegment>();
        for (int i = 0; i < Boundary.Count; i++)
        {
            XYZ a = new(Boundary[i].X, Boundary[i].Y, z), b = new(Boundary[(i + 1) % Boundary.Count].X, Boundary[(i + 1) % Boundary.Count].Y, z);
            if (a.DistanceTo(b) < 1.0 / 256 / 12) continue;
            loop.Add(new BoundarySegment(Line.CreateBound(a, b), Bounding(a, b)));
        }
        return loop.Count == 0 ? new List<IList<BoundarySegment>>() : new List<IList<BoundarySegment>> { loop };
    }

    // The outline the faces of the level's walls enclose around the point, as seen from it (the whole
    // room where the room is convex); none where a sight line finds no wall (not enclosed).
    internal static List<XYZ> Enclosure(Document document, Level level, XYZ at)
    {
        var faces = new List<(XYZ A, XYZ B)>();
        foreach (var wall in document.Elements.OfType<Wall>().Where(w => w.LevelId == level.Id))
            if (wall.Location is LocationCurve { Curve: Line line })
            {
                var half = XYZ.BasisZ.CrossProduct(line.Direction).Normalize().Multiply(wall.Width / 2);
                XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                faces.Add((a.Add(half), b.Add(half)));
                faces.Add((a.Subtract(half), b.Subtract(half)));
            }
        double? Hit(double angle)
        {
            double dx = Math.Cos(angle), dy = Math.Sin(angle), best = double.MaxValue;
            foreach (var (a, b) in faces)
            {
                double ex = b.X - a.X, ey = b.Y - a.Y, den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((a.X - at.X) * ey - (a.Y - at.Y) * ex) / den, u = ((a.X - at.X) * dy - (a.Y - at.Y) * dx) / den;
                if (t > 1e-9 && u >= -1e-9 && u <= 1 + 1e-9) best = Math.Min(best, t);
            }
            return best == double.MaxValue ? null : best;
        }
        // The outline turns where faces end or cross.
        XYZ? Cross((XYZ A, XYZ B) f, (XYZ A, XYZ B) g)
        {
            double ex = f.B.X - f.A.X, ey = f.B.Y - f.A.Y, gx = g.B.X - g.A.X, gy = g.B.Y - g.A.Y, den = ex * gy - ey * gx;
            if (Math.Abs(den) < 1e-12) return null;
            double t = ((g.A.X - f.A.X) * gy - (g.A.Y - f.A.Y) * gx) / den, u = ((g.A.X - f.A.X) * ey - (g.A.Y - f.A.Y) * ex) / den;
            return t is >= 0 and <= 1 && u is >= 0 and <= 1 ? new XYZ(f.A.X + ex * t, f.A.Y + ey * t, 0) : null;
        }
        var corners = faces.SelectMany(f => new[] { f.A, f.B }).Concat(faces.SelectMany(f => faces.Select(g => Cross(f, g))).OfType<XYZ>());
        var angles = corners.Select(p => Math.Atan2(p.Y - at.Y, p.X - at.X))
            .SelectMany(t => new (double Angle, bool Exact)[] { (t - 1e-7, false), (t, true), (t + 1e-7, false) }).OrderBy(a => a.Angle).ToList();
        var points = new List<XYZ>();
        foreach (var (angle, exact) in angles)
        {
            if (Hit(angle) is not { } t) return new();
            var p = new XYZ(at.X + Math.Cos(angle) * t, at.Y + Math.Sin(angle) * t, 0);
            if (points.Count == 0 || p.DistanceTo(points[^1]) > 1e-4) points.Add(p);
            else if (exact) points[^1] = p;
        }
        // Points on the same straight stretch of face are one side.
        for (int i = 0; points.Count > 3 && i < points.Count;)
        {
            XYZ a = points[(i + points.Count - 1) % points.Count], b = points[i], c = points[(i + 1) % points.Count];
            if (Math.Abs(b.Subtract(a).CrossProduct(c.Subtract(b)).Z) < 1e-6 * Math.Max(1, a.DistanceTo(c))) points.RemoveAt(i); else i++;
        }
        return points;
    }

    private ElementId Bounding(XYZ a, XYZ b)
    {
        XYZ mid = new((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0), dir = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
        foreach (var wall in Document.Elements.OfType<Wall>())
        {
            if (wall.Location is not LocationCurve { Curve: Line line }) continue;
            XYZ s = line.GetEndPoint(0), d = new XYZ(line.Direction.X, line.Direction.Y, 0);
            if (d.GetLength() < 1e-9 || Math.Abs(d.Normalize().CrossProduct(dir).Z) > 1e-6) continue;
            d = d.Normalize();
            double along = (mid.X - s.X) * d.X + (mid.Y - s.Y) * d.Y, across = Math.Abs((mid.X - s.X) * d.Y - (mid.Y - s.Y) * d.X);
            if (along >= -1e-6 && along <= line.Length + 1e-6 && across <= wall.Width / 2 + 1e-3) return wall.Id;
        }
        return ElementId.InvalidElementId;
    }
}

public partial class RoomTag : Element
{
    public ElementId TaggedLocalRoomId { get; internal set; } = ElementId.InvalidElementId;
    public Room? Room => Document.GetElement(TaggedLocalRoomId) as Room;
}

// Stairs between two levels: their risers share the height; runs and landings are drawn in a
// StairsEditScope.
public partial class Stairs : Element
{
    public double BaseElevation { get; internal set; }
    internal double Height { get; set; }
    private int _risers;
    public int DesiredRisersNumber { get => _risers; set { var old = _risers; _risers = value; Document?.Changed(() => _risers = old); } }
    private double? _riser;
    public double ActualRiserHeight { get => _riser ?? Height / Math.Max(_risers, 1); internal set => _riser = value; }
    public double ActualTreadDepth { get; set; }
    public ICollection<ElementId> GetStairsRuns() => Document.Elements.OfType<StairsRun>().Where(r => r.StairsId == Id).Select(r => r.Id).ToList();
    public ICollection<ElementId> GetStairsLandings() => Document.Elements.OfType<StairsLanding>().Where(l => l.StairsId == Id).Select(l => l.Id).ToList();
    internal override IEnumerable<XYZ> ExtentPoints() =>
        GetStairsRuns().Concat(GetStairsLandings()).Select(Document.GetElement).OfType<Element>().SelectMany(e => e.ExtentPoints());
}

// A flight or a landing of a stairs: its plan outline at its height above the stairs' base.
public abstract partial class StairsComponent : Element
{
    internal ElementId StairsId { get; set; } = ElementId.InvalidElementId;
    internal CurveLoop Footprint { get; set; } = new();
    public double BaseElevation { get; internal set; }
    public Stairs GetStairs() => (Stairs)Document.GetElement(StairsId)!;
    public CurveLoop GetFootprintBoundary() => CurveLoop.CreateViaCopy(Footprint);
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || StairsId == id;
    internal override IEnumerable<XYZ> ExtentPoints() =>
        Footprint.SelectMany(c => c.Tessellate()).Select(p => new XYZ(p.X, p.Y, (Document.GetElement(StairsId) as Stairs)?.BaseElevation + BaseElevation ?? BaseElevation));
}

public enum StairsRunJustification { Left = 0, Center = 1, Right = 2 }

public partial class StairsRun : StairsComponent
{
    internal CurveLoop Path { get; set; } = new();
    public int ActualRisersNumber { get; internal set; }
    private StairsRunJustification _justification;
    private double _width = 1000 / 304.8;
    // A new width reshapes the footprint beside the path, as justified.
    public double ActualRunWidth { get => _width; set { _width = value; Shape(); } }
    public CurveLoop GetStairsPath() => CurveLoop.CreateViaCopy(Path);

    public double TopElevation => BaseElevation + ActualRisersNumber * GetStairs().ActualRiserHeight;

    // A straight run along the path, a tread a stairs' tread depth, its base the path's height (above
    // the stairs' base); its footprint the run's width beside the path as justified.
    public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification justification)
    {
        var stairs = document.GetElement(stairsId) as Stairs ?? throw new Autodesk.Revit.Exceptions.ArgumentException("stairsId is not stairs.");
        if (stairs.ActualTreadDepth <= 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stairs have no tread depth.");
        var run = document.AddOf(new StairsRun { StairsId = stairsId, BaseElevation = locationPath.GetEndPoint(0).Z,
            ActualRisersNumber = (int)Math.Round(locationPath.Length / stairs.ActualTreadDepth) + 1 }, BuiltInCategory.OST_StairsRuns);
        if (document.Elements.OfType<StairsRunType>().FirstOrDefault() is { } type) run.SetTypeId(type.Id);
        XYZ Flat(XYZ p) => new(p.X, p.Y, 0);
        run.Path = CurveLoop.Create([Line.CreateBound(Flat(locationPath.GetEndPoint(0)), Flat(locationPath.GetEndPoint(1)))]);
        run._justification = justification;
        run.Shape();
        return run;
    }

    private void Shape()
    {
        if (Path.FirstOrDefault() is not Line path) return;
        XYZ a = path.GetEndPoint(0), b = path.GetEndPoint(1);
        var left = XYZ.BasisZ.CrossProduct(b.Subtract(a)).Normalize().Multiply(_width);
        var (from, to) = _justification switch { StairsRunJustification.Left => (-1.0, 0.0), StairsRunJustification.Right => (0.0, 1.0), _ => (-0.5, 0.5) };
        XYZ[] c = [a.Add(left.Multiply(from)), b.Add(left.Multiply(from)), b.Add(left.Multiply(to)), a.Add(left.Multiply(to))];
        Footprint = CurveLoop.Create(c.Select((p, i) => (Curve)Line.CreateBound(p, c[(i + 1) % 4])).ToList());
    }
}

public partial class StairsLanding : StairsComponent
{
    public double Thickness => (Document.GetElement(GetTypeId()) as StairsLandingType)?.Thickness ?? 0;

    // A landing of the sketched outline, its top the given height above the stairs' base.
    public static StairsLanding CreateSketchedLanding(Document document, ElementId stairsId, CurveLoop curveLoop, double baseElevation)
    {
        if (document.GetElement(stairsId) is not Stairs) throw new Autodesk.Revit.Exceptions.ArgumentException("stairsId is not stairs.");
        var landing = document.AddOf(new StairsLanding { StairsId = stairsId, BaseElevation = baseElevation, Footprint = CurveLoop.CreateViaCopy(curveLoop) },
            BuiltInCategory.OST_StairsLandings);
        if (document.Elements.OfType<StairsLandingType>().FirstOrDefault() is { } type) landing.SetTypeId(type.Id);
        return landing;
    }
}

public partial class StairsLandingType : ElementType
{
    public double Thickness { get; set; }
}

// Stairs are made and their runs and landings drawn inside an edit scope, within a transaction.
public partial class StairsEditScope(Document document, string transactionName) : IDisposable
{
    private Stairs? _stairs;

    // New stairs from the base level to the top one: risers of at most 180 mm, treads 280 mm deep.
    public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
    {
        if (document.GetElement(baseLevelId) is not Level bottom || document.GetElement(topLevelId) is not Level top)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The ids are not levels.");
        _stairs = document.AddOf(new Stairs { BaseElevation = bottom.Elevation, Height = top.Elevation - bottom.Elevation, LevelId = baseLevelId,
            ActualTreadDepth = 280 / 304.8 }, BuiltInCategory.OST_Stairs);
        _stairs.DesiredRisersNumber = (int)Math.Ceiling(Math.Round(_stairs.Height / (180 / 304.8), 6));
        return _stairs.Id;
    }

    public ElementId Commit(IFailuresPreprocessor failuresPreprocessor) => _stairs?.Id ?? ElementId.InvalidElementId;
    public void Dispose() { }
}

public enum StairsUndersideSurfaceStyle { Smooth = 0, Stepped = 1 }

public partial class StairsRunType : ElementType
{
    public double StructuralDepth { get; set; }
    public StairsUndersideSurfaceStyle UndersideSurfaceStyle { get; set; }
}

public partial class Railing : Element
{
    internal List<Curve> Path { get; set; } = new();
    public IList<Curve> GetPath() => Path.Select(c => c.Clone()).ToList();
    internal override IEnumerable<XYZ> ExtentPoints() => Path.SelectMany(c => c.Tessellate());
}

public partial class RailingType : ElementType
{
}

public partial class TopographySurface : Element
{
    internal List<XYZ> Points { get; set; } = new();

    // The points on the surface's outline: their convex hull in plan, anticlockwise.
    public IList<XYZ> GetBoundaryPoints()
    {
        var sorted = Points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (sorted.Count < 3) return sorted;
        static double Turn(XYZ o, XYZ a, XYZ b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var hull = new List<XYZ>();
        foreach (var pass in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
        {
            int start = hull.Count;
            foreach (var p in pass)
            {
                while (hull.Count >= start + 2 && Turn(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    internal override IEnumerable<XYZ> ExtentPoints() => Points;
}

// A slab edge sweep along a floor's edge: it has no level of its own.
public partial class SlabEdge : HostObject
{
}
