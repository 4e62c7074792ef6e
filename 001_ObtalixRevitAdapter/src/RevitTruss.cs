using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;
using Obtalix.Core.Truss;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Roof trusses: where a roof member bears on the picked supports, each truss built
/// as one assembly of framing families, and the assemblies named after the truss.
/// </summary>
public static partial class RevitTruss
{
    /// <summary>
    /// Revit works in feet internally and the core works in millimetres, so there are 304.8 mm per
    /// foot. For example, 6096 mm becomes 20 ft.
    /// </summary>
    private const double Mm = 304.8;
    public const string Tag = "Truss Builder";

    private static XYZ X(FrPt p) => new(p.X / Mm, p.Y / Mm, p.Z / Mm);
    private static FrPt P(XYZ p) => new(p.X * Mm, p.Y * Mm, p.Z * Mm);
    /// <summary>
    /// Directions are unit vectors, so they carry no length to scale.
    /// </summary>
    private static XYZ D(FrPt d) => new(d.X, d.Y, d.Z);

    /// <summary>A wall or beam or column, and so a rafter bearing on one.</summary>
    public static bool Support(Element e)
        => e is Wall && e.Location is LocationCurve
           || e is FamilyInstance { Category.BuiltInCategory:
                  BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming };

    /// <summary>
    /// Where a roof member meets what is under it, at the level of the top of the
    /// support. A column bears where it stands; a wall or beam bears on its location
    /// curve, straight under the point that was clicked.
    /// </summary>
    public static XYZ? Bearing(Element support, XYZ clicked)
    {
        var box = support.get_BoundingBox(null);
        if (box is null) return null;
        double top = box.Max.Z;

        if (support.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralColumns)
        {
            // A sloped column has a curve location, and its second end is taken as where it bears.
            // A column without either location bears at the middle of its box.
            var p = support.Location switch
            {
                LocationPoint o => o.Point,
                LocationCurve l => l.Curve.GetEndPoint(1),
                _ => (box.Min + box.Max) / 2,
            };
            return new XYZ(p.X, p.Y, top);
        }

        var curve = (support.Location as LocationCurve)?.Curve;
        if (curve is null) return new XYZ(clicked.X, clicked.Y, top);

        // the point of the curve under the one clicked, raised to the top of the support
        double? parameter = curve.CreateTransformed(Transform.CreateTranslation(
                new XYZ(0, 0, clicked.Z - curve.GetEndPoint(0).Z))).Project(clicked)?.Parameter
            ?? curve.GetEndParameter(0);
        var point = curve.Evaluate(parameter.Value, normalized: false);
        // Raise by the gap between the top of the box and the higher end of the curve, so a sloped
        // beam still bears at its top.
        double rise = top - Math.Max(curve.GetEndPoint(0).Z, curve.GetEndPoint(1).Z);
        return new XYZ(point.X, point.Y, point.Z + rise);
    }

    /// <summary>Where a member spanning from one support to the other bears on each, or none.</summary>
    public static (XYZ A, XYZ B)? Bearings(Element a, Element b)
    {
        if (Column(a) && Column(b))
        {
            // A column bears where it stands, so the clicked point is not used.
            var ab = Bearing(a, XYZ.Zero);
            var bb = Bearing(b, XYZ.Zero);
            return ab is null || bb is null ? null : (ab, bb);
        }

        if (Column(a) || Column(b))
        {
            var (column, other) = Column(a) ? (a, b) : (b, a);
            var cb = Bearing(column, XYZ.Zero);
            var run = Run(other);
            // The result keeps the order a, b whichever one is the column.
            return cb is null || run is null ? null : (Column(a) ? (cb, Span(cb, run.Value)) : (Span(cb, run.Value), cb));
        }

        // two parallel runs - the middle of what they overlap, across to the other
        var da = Run(a); var db = Run(b);
        // The runs must be parallel within about 5.7° (cosine 0.995), in either direction.
        if (da is null || db is null || Math.Abs(da.Value.unit.DotProduct(db.Value.unit)) < 0.995) return null;
        var l = (Line)((LocationCurve)a.Location).Curve;
        var m = (Line)((LocationCurve)b.Location).Curve;
        // Distance along run a from its start, measured in plan. Both lines are measured on this
        // same axis so their overlap can be compared.
        double T(XYZ p) => (p - da.Value.p0).DotProduct(da.Value.unit);
        double s0 = Math.Min(T(l.GetEndPoint(0)), T(l.GetEndPoint(1)));
        double s1 = Math.Max(T(l.GetEndPoint(0)), T(l.GetEndPoint(1)));
        double t0 = Math.Min(T(m.GetEndPoint(0)), T(m.GetEndPoint(1)));
        double t1 = Math.Max(T(m.GetEndPoint(0)), T(m.GetEndPoint(1)));
        double lo = Math.Max(s0, t0), hi = Math.Min(s1, t1);
        // The overlap must be at least 0.001 ft, or there is no span to place.
        if (hi - lo < 0.001) return null;
        var p = da.Value.p0 + da.Value.unit * ((lo + hi) / 2);
        var top = new XYZ(p.X, p.Y, da.Value.topZ);
        return (top, Span(top, db.Value));
    }

    /// <summary>A support's name as shown to the user.</summary>
    public static string Name(Element support) => support switch
    {
        Wall => $"ผนัง {support.Id.Value}",
        _ when support.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralColumns => $"เสา {support.Id.Value}",
        _ => $"คาน {support.Id.Value}",
    };

    /// <summary>The highest level at or below the height, else the lowest one.</summary>
    public static Level? LevelUnder(Document document, double zFeet)
    {
        var levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).ToList();
        // The 1e-6 ft tolerance lets a height exactly on a level count as at or below it.
        return levels.LastOrDefault(l => l.Elevation <= zFeet + 1e-6) ?? levels.First();
    }

    /// <summary>The loaded framing type for a truss section.</summary>
    public static FamilySymbol? Symbol(Document document, TrussSection part)
        => RevitFraming.Section(document, new FramingPart(true, 0, FramingStart.Edge,
            part.Section, part.Flip, true, 0));

    // problems worth telling the user about
    public static List<string> Problems { get; } = new();

    /// <summary>Every truss of the roof as one assembly, laid out in world coordinates first.</summary>
    public static (int eaves, IReadOnlyList<(AssemblyInstance assembly, int truss)> parts) Make(Document document,
        TrussSpec spec, IReadOnlyList<TrussFrame> frames, IReadOnlyDictionary<TrussRole, FamilySymbol> symbols, string run)
        => Make(document, spec, TrussLayout.World(spec, frames), symbols, run);

    /// <summary>
    /// The pieces laid out in world coordinates as framing families: one member per straight run of
    /// a piece, a bent chord through <see cref="RevitTrussArc"/>, each centred on its line and
    /// marked with the run; then each truss as one assembly. A role with no type is left out.
    /// Returns the members placed and each assembly with its truss.
    /// </summary>
    public static (int eaves, IReadOnlyList<(AssemblyInstance assembly, int truss)> parts) Make(Document document,
        TrussSpec spec, IReadOnlyList<TrussWorldPiece> pieces, IReadOnlyDictionary<TrussRole, FamilySymbol> symbols, string run)
    {
        Problems.Clear();
        int made = 0;
        var members = new SortedDictionary<int, List<ElementId>>();
        foreach (var w in pieces)
        {
            if (!symbols.TryGetValue(w.Piece.Role, out var symbol)) continue;
            if (!symbol.IsActive) symbol.Activate();
            var level = LevelUnder(document, Math.Min(w.A.Z, w.B.Z) / Mm);
            if (level is null) { Problems.Add($"{w.Piece.Id}: no level"); continue; }
            if (!members.TryGetValue(w.Truss, out var ids)) members[w.Truss] = ids = [];
            var placed = new List<FamilyInstance>();
            try
            {
                if (w.Piece.Arc)
                {
                    var (arc, outline) = RevitTrussArc.Place(document, spec.Part(w.Piece.Role).Section, w, RevitTrussArc.ShapeOf(w.Piece, 0), level);
                    if (arc is not null) placed.Add(arc);
                    if (outline is not null) ids.Add(outline.Id);
                }
                else
                    foreach (var (a, b) in w.Runs)
                    {
                        // Chords are beams; the web members stand at any slope, so they are braces.
                        var line = Line.CreateBound(X(a), X(b));
                        var piece = document.Create.NewFamilyInstance(line, symbol, level,
                            w.Piece.Role is TrussRole.TopChord or TrussRole.BottomChord
                                ? Autodesk.Revit.DB.Structure.StructuralType.Beam : Autodesk.Revit.DB.Structure.StructuralType.Brace);
                        document.Regenerate();
                        if (Middle(piece, line) is { } off && off.GetLength() > 1e-6)
                            ElementTransformUtils.MoveElement(document, piece.Id, -off);
                        placed.Add(piece);
                    }
            }
            catch (Exception exc) when (exc is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                Problems.Add($"{w.Piece.Id}: {exc.Message}");
            }
            foreach (var piece in placed)
            {
                piece.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(run);
                ids.Add(piece.Id);
                made++;
            }
        }
        var parts = new List<(AssemblyInstance assembly, int truss)>();
        foreach (var (truss, ids) in members.Where(m => m.Value.Count > 0))
        {
            try
            {
                parts.Add((AssemblyInstance.Create(document, ids, document.GetElement(ids[0]).Category.Id), truss));
            }
            catch (Exception exc) when (exc is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                Problems.Add($"Assembly {truss}: {exc.Message}");
            }
        }
        return (made, parts);
    }

    /// <summary>Names each assembly type after its truss's type, shape, span and rise.</summary>
    public static void NameAssemblies(Document document, TrussSpec spec,
        IReadOnlyList<TrussFrame> frames, IReadOnlyList<(AssemblyInstance assembly, int truss)> instances)
        => NameAssemblies(document, instances, truss => Name(document, spec, frames[truss]));

    /// <summary>One free name per assembly type - two trusses may be exactly alike.</summary>
    public static void NameAssemblies(Document document, IReadOnlyList<(AssemblyInstance assembly, int truss)> instances,
        Func<int, string> stem)
    {
        // Assemblies that share a type share its name. Each type is renamed once, with the stem of
        // the first truss in its group.
        foreach (var group in instances.Where(i => i.assembly.IsValidObject).GroupBy(i => i.assembly.GetTypeId().Value))
        {
            var (assembly, truss) = group.First();
            // Each call to Free looks up the names again, so a name given to an earlier group is
            // already taken for the next one.
            try { assembly.AssemblyTypeName = Free(document, stem(truss)); }
            catch (Exception exc) when (exc is Autodesk.Revit.Exceptions.ApplicationException or System.InvalidOperationException)
            { Problems.Add($"Assembly name: {exc.Message}"); }
        }
    }

    private static bool Column(Element e)
        => e.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralColumns;

    /// <summary>A straight support's start, its direction seen from above, and the height of its top.</summary>
    private static (XYZ p0, XYZ unit, double topZ)? Run(Element e)
    {
        if (e.Location is not LocationCurve { Curve: Line line }) return null;
        var box = e.get_BoundingBox(null);
        if (box is null) return null;
        var flat = new XYZ(line.Direction.X, line.Direction.Y, 0);
        if (flat.GetLength() < 1e-9) return null;
        return (line.GetEndPoint(0), flat.Normalize(), box.Max.Z);
    }

    /// <summary>The point of the run across from a point, at the run's top.</summary>
    private static XYZ Span(XYZ p, (XYZ p0, XYZ unit, double topZ) run)
    {
        var q = run.p0 + run.unit * (p - run.p0).DotProduct(run.unit);
        return new XYZ(q.X, q.Y, run.topZ);
    }

    private static bool Near(FrPt a, FrPt b)
        => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z) < 1;

    /// <summary>Whether the point is an end of one of the chord's runs, or on the chord when it has none.</summary>
    private static bool Touches(TrussWorldPiece chord, FrPt p)
        => chord.Path is { } path ? path.Any(r => Near(r.Item1, p) || Near(r.Item2, p)) : On(chord, p);

    private static bool On(TrussWorldPiece chord, FrPt p)
    {
        var a = chord.A; var d = new FrPt(chord.B.X - a.X, chord.B.Y - a.Y, chord.B.Z - a.Z);
        double length2 = d.X * d.X + d.Y * d.Y + d.Z * d.Z;
        if (length2 < 1e-9) return false;
        // t is where p projects on the chord, from 0 at A to 1 at B. The small margin keeps the
        // ends themselves on the chord.
        double t = ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y + (p.Z - a.Z) * d.Z) / length2;
        if (t < -1e-6 || t > 1 + 1e-6) return false;
        double dx = a.X + d.X * t - p.X, dy = a.Y + d.Y * t - p.Y, dz = a.Z + d.Z * t - p.Z;
        // p must lie within 1 mm of the chord.
        return dx * dx + dy * dy + dz * dz < 1;
    }

    private static string Name(Document document, TrussSpec spec, TrussFrame frame)
    {
        var geometry = spec.Geometry;
        // The rectangle shape is left out of the name, and any other shape is added after the
        // type.
        string shape = spec.Section3.Shape == TrussShape.Rectangle ? "" : $" {spec.Section3.Shape}";
        // For example, a span of 6000 mm and a rise of 1500 mm give "6000x1500". A frame's own
        // geometry overrides the spec's.
        string set = Obtalix.Core.Truss.TrussTopology.Resolve(frame.Geometry ?? geometry).RiseMm is var rise ? $"{frame.SpanMm:0}x{rise:0}" : "";
        return $"Truss {geometry.Type}{shape} {set}";
    }

    /// <summary>A name no assembly type uses yet, numbered on the end if needed.</summary>
    private static string Free(Document document, string stem)
    {
        var used = new FilteredElementCollector(document).OfClass(typeof(AssemblyType)).Select(e => e.Name)
            .ToHashSet(StringComparer.Ordinal);
        if (!used.Contains(stem)) return stem;
        // For example, if "Truss A" and "Truss A (2)" are taken, the result is "Truss A (3)".
        // Numbering starts at 2.
        for (int n = 2; ; n++) if (!used.Contains($"{stem} ({n})")) return $"{stem} ({n})";
    }

    /// <summary>How far the solid's centre lies across the line from the line's middle.</summary>
    private static XYZ? Middle(FamilyInstance piece, Line line)
    {
        var solids = new List<Solid>();
        void Gather(GeometryElement? geometry)
        {
            if (geometry is null) return;
            foreach (var item in geometry)
            {
                // Empty solids are skipped, because a zero volume would add nothing to the
                // weighted centre but would still count.
                if (item is Solid solid && solid.Volume > 1e-9) solids.Add(solid);
                else if (item is GeometryInstance instance) Gather(instance.GetInstanceGeometry());
            }
        }

        Gather(piece.get_Geometry(new Options()));
        if (solids.Count == 0) return null;
        // The centre is weighted by volume, so larger solids pull it further.
        var center = solids.Select(s => s.ComputeCentroid() * s.Volume).Aggregate(XYZ.Zero, (a, b) => a + b)
                     / solids.Sum(s => s.Volume);
        // This is the midpoint of the line by normalized parameter.
        var start = line.Evaluate(0.5, true);
        var along = line.Direction.Normalize();
        var across = center - start;
        // The part along the line is removed, leaving only the offset across it.
        return across - along * across.DotProduct(along);
    }
}
