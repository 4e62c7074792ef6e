using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Framing;

namespace Obtalix.Revit.Adapter;

public static class RevitFraming
{
    /// <summary>
    /// Revit's internal length unit is the foot; multiplying by this gives millimetres and dividing
    /// turns millimetres back into feet, so 2 ft reads as 609.6 mm.
    /// </summary>
    private const double Mm = 304.8;
    public const string Tag = "Framing Structure";

    public static bool Offered(Element element)
        => element is Wall { Location: LocationCurve { Curve: Line } } ||
           element is (Floor or Ceiling or FootPrintRoof or ExtrusionRoof);

    public static FramingHost Kind(Element element) => element switch
    {
        Wall => FramingHost.Wall,
        Floor => FramingHost.Floor,
        Ceiling => FramingHost.Ceiling,
        _ => FramingHost.Roof,
    };

    public static string Name(Element element)
        => $"{Thai(Kind(element))} · {element.Document.GetElement(element.GetTypeId())?.Name
            ?? element.Name} · {element.Id.Value}";

    public static string Thai(FramingHost kind) => kind switch
    {
        FramingHost.Wall => "ผนัง",
        FramingHost.Floor => "พื้น",
        FramingHost.Ceiling => "ฝ้า",
        _ => "หลังคา",
    };

    /// <summary>Panels read off a host's solid: a wall's exterior face, or every
    /// upward face of a floor, ceiling or roof. Faces with fewer than three outline
    /// points are dropped.</summary>
    public static IReadOnlyList<FramingFace> Faces(Element host)
    {
        FramingHost kind = Kind(host);
        var planar = new List<PlanarFace>();
        foreach (GeometryObject go in host.get_Geometry(new Options())
                     ?? Enumerable.Empty<GeometryObject>())
        {
            // Solids with almost no volume are left out, since they add faces that bound no
            // material.
            if (go is Solid solid && solid.Volume > 1e-9)
            {
                foreach (var face in solid.Faces)
                    if (face is PlanarFace pf) planar.Add(pf);
            }
            else if (go is GeometryInstance gi)
                foreach (var inner in gi.GetInstanceGeometry().OfType<Solid>())
                    foreach (var face in inner.Faces) if (face is PlanarFace pf2) planar.Add(pf2);
        }

        var faces = new List<FramingFace>();

        // A wall is framed on its largest vertical face pointing along its exterior orientation.
        if (host is Wall wall)
        {
            XYZ outward = wall.Orientation.Normalize();
            // The 0.01 and 0.99 limits take faces within about 8 degrees of vertical and of the
            // exterior orientation.
            if (planar.Where(p => Math.Abs(p.FaceNormal.Z) < 0.01 &&
                                  p.FaceNormal.DotProduct(outward) > 0.99)
                      .OrderByDescending(p => p.Area).FirstOrDefault() is { } outer)
                faces.Add(Read(host, kind, outer, wall.Width * Mm));
        }
        else
            foreach (var face in planar.Where(p => p.FaceNormal.Z > 0.05))
                faces.Add(Read(host, kind, face, Thickness(planar, face) * Mm));
        return faces.Where(f => f.Panel.Outline.Count >= 3).ToList();
    }

    private static FramingFace Read(Element host, FramingHost kind, PlanarFace face, double thicknessMm)
    {
        XYZ normal = face.FaceNormal.Normalize();
        List<List<XYZ>> loops = face.GetEdgesAsCurveLoops()
            .Select(l => l.SelectMany(c => c.Tessellate().SkipLast(1)).ToList())
            .Where(l => l.Count >= 3)
            .ToList();

        /* A sloped or vertical face runs level; a flat face runs with the longest
         * edge of its loop with the most points. */
        XYZ longest;
        // Normals with |Z| under 0.99 are treated as sloped or vertical; their horizontal
        // direction is the normal crossed with world Z.
        if (Math.Abs(normal.Z) < .99)
            longest = XYZ.BasisZ.CrossProduct(normal).Normalize();
        else
        {
            // On a flat face the loop with the most tessellated points is taken as the outer loop;
            // this throws when no loop has three or more points.
            List<XYZ> outer = loops.OrderByDescending(l => l.Count).First();
            var seg = Enumerable.Range(0, outer.Count).Select(i => (outer[i], outer[(i + 1) % outer.Count]))
                .OrderByDescending(e => e.Item1.DistanceTo(e.Item2)).First();
            longest = (seg.Item2 - seg.Item1).Normalize();
        }
        XYZ across = normal.CrossProduct(longest).Normalize();

        XYZ origin = face.Origin;
        IReadOnlyList<PanelPt> pts(List<XYZ> loop) => loop
            .Select(p => new PanelPt((p - origin).DotProduct(longest) * Mm,
                                     (p - origin).DotProduct(across) * Mm)).ToList();

        /* The loop with the largest area is the outline; the others are openings. */
        var loops2 = loops.Select(pts).OrderByDescending(l => Math.Abs(Area(l))).ToList();
        var panel = new FramingPanel(loops2.FirstOrDefault() ?? new List<PanelPt>(),
            loops2.Skip(1).Select(l => (IReadOnlyList<PanelPt>)l).ToList());
        return new FramingFace(host, kind, origin, longest, across, normal, thicknessMm, panel);
    }

    private static double Area(IReadOnlyList<PanelPt> p) => Enumerable.Range(0, p.Count)
        .Sum(i => p[i].U * p[(i + 1) % p.Count].V - p[(i + 1) % p.Count].U * p[i].V) / 2;

    /// <summary>Distance from a face to the nearest face opposite it, which is the
    /// host's thickness there; zero when there is none.</summary>
    private static double Thickness(IEnumerable<PlanarFace> faces, PlanarFace face)
    {
        XYZ normal = face.FaceNormal.Normalize();
        double deepest = 0;
        foreach (var below in faces)
        {
            // Only faces whose normal is within about 2.6 degrees of exactly opposite count as the
            // other side.
            if (below.FaceNormal.DotProduct(normal) >= -0.999) continue;
            double depth = (face.Origin - below.Origin).DotProduct(normal);
            // Of the faces opposite this one, the nearest one lying behind it wins; a face at zero
            // distance or in front is ignored.
            if (depth > 1e-6 && (deepest == 0 || depth < deepest)) deepest = depth;
        }
        return deepest;
    }

    public static IReadOnlyList<ElementId> Ours(Document document, ElementId host)
    {
        string mark = Mark(host);
        return new FilteredElementCollector(document)
            .OfClass(typeof(FamilyInstance))
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .Where(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() == mark)
            .Select(e => e.Id)
            .ToList();
    }

    private static string Mark(ElementId host) => $"{Tag} {host.Value}";

    /// <summary>Framing types loaded in the project other than the generated "FS "
    /// ones, offered as custom sections with their width and height read off the
    /// type, or 50 by 75 where none is found.</summary>
    public static IReadOnlyList<FramingSection> Customs(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralFraming).Cast<FamilySymbol>()
            .Where(s => !s.Name.StartsWith("FS ", StringComparison.Ordinal))
            .Select(s =>
            {
                double b = Dimension(s, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "Width", "b", "bf", "B");
                double h = Dimension(s, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "Height", "h", "d", "H", "Depth");
                return new FramingSection(FramingShape.Custom,
                    h > 0 ? h : 75, b > 0 ? b : 50, 0, 0,
                    s.Family.Name + " : " + s.Name);
            })
            .OrderBy(s => s.Type, StringComparer.CurrentCulture).ToList();

    /// <summary>The framing type for a part. A custom section is looked up by its
    /// family and type name; a rectangular one gets its own type of the rectangular
    /// family; other profiles are found in the project, loaded from the bundled
    /// <c>Families</c> folder, or copied from a type of the same family and sized.</summary>
    public static FamilySymbol? Section(Document document, FramingPart part)
    {
        FramingSection section = part.Section;
        var all = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralFraming).Cast<FamilySymbol>().ToList();

        if (section.Shape == FramingShape.Custom)
            return all.FirstOrDefault(s => s.Family.Name + " : " + s.Name == section.Type);

        if (section.Shape == FramingShape.Box)
        {
            /* One type of the rectangular family per cross-section. */
            Family? family = RevitCorniceFamily.Ensure(document, "Framing - Rectangular", null);
            if (family == null) return null;
            var existing = family.GetFamilySymbolIds().Select(document.GetElement).OfType<FamilySymbol>().ToList();
            string solid = section.Name;
            FamilySymbol? have = existing.FirstOrDefault(s => s.Name == solid);
            if (have != null) return have;
            // A new type is copied from the first type already in the family, so the family must
            // hold at least one type.
            var copy = (FamilySymbol)existing.First().Duplicate(solid);
            copy.LookupParameter("Width")?.Set(section.BMm / Mm);
            copy.LookupParameter("Height")?.Set(section.HMm / Mm);
            return copy;
        }

        string familyName = FramingProfiles.Family(section);
        string name = section.Name;
        FamilySymbol? standard = all.FirstOrDefault(s => s.Family.Name == familyName && s.Name == name);
        if (standard != null) return standard;

        string directory = Path.Combine(Path.GetDirectoryName(typeof(RevitFraming).Assembly.Location)!,
            "Families");
        string path = Path.Combine(directory, familyName + ".rfa");

        /* A catalog profile is loaded by its type name from the bundled family. */
        if (section.Type is { } exact)
            return File.Exists(path) && document.LoadFamilySymbol(path, exact, out FamilySymbol hit)
                ? hit : null;

        // Without an existing type of the family, the registry type whose family matches is loaded
        // to act as the template.
        FamilySymbol? template = all.FirstOrDefault(s => s.Family.Name == familyName);
        if (template == null)
        {
            string? registry = FramingProfiles.Standard(section.Shape)
                .FirstOrDefault(s => FramingProfiles.Family(s) == familyName)?.Type;
            if (registry == null || !File.Exists(path) || !document.LoadFamilySymbol(path, registry, out template))
                return null;
        }
        var symbol = (FamilySymbol)template.Duplicate(name);

        /* The part's own size, on the section parameters and on the family's
         * thickness, lip and fillet parameters by name. */
        symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT)?.Set(section.HMm / Mm);
        symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH)?.Set(section.BMm / Mm);

        // Parameters are matched by part of their name, so any writable length named with
        // Thickness, Lip or Fillet picks up the part's sizes.
        foreach (Parameter p in symbol.Parameters.Cast<Parameter>().Where(p => p != null && !p.IsReadOnly
            && p.StorageType == StorageType.Double))
        {
            string compound = p.Definition.Name;
            if (compound.Contains("Thickness", StringComparison.OrdinalIgnoreCase))
                p.Set(section.TMm / Mm);
            else if (compound.Contains("Lip", StringComparison.OrdinalIgnoreCase) && section.LipMm > 0)
                p.Set(section.LipMm / Mm);

            /* A fillet is kept no larger than the thickness. */
            else if (compound.Contains("Fillet", StringComparison.OrdinalIgnoreCase))
                p.Set(Math.Min(p.AsDouble(), section.TMm / Mm));
        }

        return symbol;
    }

    /// <summary>Replaces the host's framing with the planned members of each face,
    /// rolls and joins them, and returns how many were placed.</summary>
    public static int Make(Document document, Element host, IReadOnlyList<FramingFace> faces,
        FramingSettings settings, IReadOnlyDictionary<FramingRole, FamilySymbol> symbols)
    {
        // Framing with this host's mark is deleted first, so running again replaces members
        // instead of stacking them.
        IReadOnlyList<ElementId> previous = Ours(document, host.Id);
        if (previous.Count > 0) document.Delete(previous.ToList());

        foreach (FamilySymbol s in symbols.Values) if (!s.IsActive) s.Activate();
        // A host with no level of its own uses the lowest level; this throws when the project has
        // no level.
        Level level = document.GetElement(host.LevelId) as Level
            ?? new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).First();

        string mark = Mark(host.Id);
        var placed = new List<(FamilyInstance Piece, XYZ Top, XYZ Lip, bool Tipped)>();
        var weld = new List<(FamilyInstance[] Pieces, IReadOnlyList<(int, int)> Joins)>();
        foreach (FramingFace face in faces)
        {
            IReadOnlyList<FramingMember> members = FramingPlanner.Plan(face.Panel, settings);
            var piece = new FamilyInstance[members.Count];
            weld.Add((piece, FramingPlanner.Joins(members, settings)));
            for (int i = 0; i < members.Count; i++)
            {
                FramingMember m = members[i];
                if (!symbols.TryGetValue(m.Role, out FamilySymbol symbol)) continue;
                double shift = settings.Part(m.Role).Shift;
                // Members sit at half the host's thickness plus the role's shift, measured along
                // the face normal from the face.
                XYZ a = face.At(m.A.U, m.A.V, face.ThicknessMm / 2 + shift);
                XYZ b = face.At(m.B.U, m.B.V, face.ThicknessMm / 2 + shift);
                // A run under 10 mm is skipped, because Line.CreateBound throws on a curve shorter
                // than Revit's tolerance; its slot in the piece array stays null.
                if (a.DistanceTo(b) < 10 / Mm) continue;   // shorter than 10 mm
                Line line = Line.CreateBound(a, b);
                var instance = document.Create.NewFamilyInstance(line, symbol, level, StructuralType.Beam);
                // Justifications set to 1 and offsets set to zero keep each member centred on its
                // placed line.
                instance.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);
                instance.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(1);
                instance.get_Parameter(BuiltInParameter.Y_OFFSET_VALUE)?.Set(0.0);
                instance.get_Parameter(BuiltInParameter.Z_OFFSET_VALUE)?.Set(0.0);
                instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(mark);
                // Framing end joins are disallowed at both ends so Revit does not trim or extend
                // members on its own; the planned joins are made later with geometry joins.
                StructuralFramingUtils.DisallowJoinAtEnd(instance, 0);
                StructuralFramingUtils.DisallowJoinAtEnd(instance, 1);

                FramingPart part = settings.Part(m.Role);
                XYZ lip = (face.U * m.Open.U + face.V * m.Open.V) * (part.Flip ? -1 : 1);
                placed.Add((instance, face.N, lip,
                    !(part.Section.Shape is FramingShape.Channel or FramingShape.Box)));
                // The piece is stored at the member's own index so the planner's join pairs, which
                // use member indices, still match.
                piece[i] = instance;
            }
        }

        // Regeneration must come before the rolls, because the location curves and the bend-angle
        // parameter come from the placed instances.
        document.Regenerate();
        var turned = new Dictionary<string, double>();
        foreach (var (piece, top, lip, tipped) in placed)
        {
            if ((piece.Location as LocationCurve)?.Curve is not Line line) continue;
            if (piece.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE) is not { IsReadOnly: false } angle)
                continue;

            /* The run's direction, turned to point up, or along +X then +Y when level,
             * so that runs either way round share a key. */
            XYZ web = line.Direction.Normalize();
            // A run pointing down, or a level run pointing along -X, or straight along -Y, is
            // flipped so that (0,0,-1) and (0,0,1) give the same key.
            if (web.DotProduct(XYZ.BasisZ) < -1e-6
                || (Math.Abs(web.Z) < 1e-6 && (web.X < -1e-6 || (Math.Abs(web.X) < 1e-6 && web.Y < 0))))
                web = web.Negate();

            /* Pieces of the same type, direction and face take the same roll, so it is
             * worked out once and copied to the rest. */
            string key = $"{piece.Symbol.Id.Value}" +
                $"|{Math.Round(web.X, 3)},{Math.Round(web.Y, 3)},{Math.Round(web.Z, 3)}" +
                $"|{Math.Round(top.X, 3)},{Math.Round(top.Y, 3)},{Math.Round(top.Z, 3)}" +
                $"|{line.Direction.DotProduct(web) > 0}" +
                (tipped ? $"|{Math.Round(lip.X, 3)},{Math.Round(lip.Y, 3)},{Math.Round(lip.Z, 3)}" : "");
            // The roll found for the first piece of a group is copied as it stands, so the half
            // turn tested on that piece is not tested again for the rest.
            if (turned.TryGetValue(key, out double known)) angle.Set(known);
            else
            {
            // The roll is set before the opening side is tested, since the centroid offset is only
            // meaningful once the top faces the face normal.
            RevitWallCornice.Roll(document, piece, top);

            /* An open section whose body lies on the side its opening should face
             * is turned half a turn. */
            if (tipped)
            {
                XYZ middle = Middle(piece, line);
                // A positive dot product means the centroid already lies on the side the opening
                // should face, which is the case that needs the half turn.
                if (middle != null && middle.DotProduct(lip) > 1e-4)
                {
                    // Half a turn moves the body to the other side of the run; the regenerate
                    // makes the stored angle and the geometry agree before the angle is recorded.
                    angle.Set(angle.AsDouble() + Math.PI);
                    document.Regenerate();
                }
            }

            turned[key] = angle.AsDouble();
            }
        }

        /* Members that meet are joined; a join Revit refuses is skipped. */
        foreach (var (pieces, joins) in weld)
            foreach (var (a, b) in joins)
            {
                FamilyInstance p = pieces[a], q = pieces[b];
                // A member skipped for length or for a missing symbol leaves a null slot, so joins
                // that name it are passed over.
                if (p == null || q == null) continue;
                try
                {
                    if (!JoinGeometryUtils.AreElementsJoined(document, p, q))
                        JoinGeometryUtils.JoinGeometry(document, p, q);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

        document.Regenerate();
        return placed.Count;
    }

    /// <summary>Offset of a piece's centroid from the middle of its run, across the
    /// run; null when the piece has no solid.</summary>
    private static XYZ Middle(FamilyInstance piece, Line line)
    {
        var solids = new List<Solid>();
        void walk(GeometryElement g)
        {
            if (g == null) return;
            foreach (GeometryObject o in g)
                if (o is Solid s && s.Volume > 1e-9) solids.Add(s);
                else if (o is GeometryInstance gi) walk(gi.GetInstanceGeometry());
        }
        walk(piece.get_Geometry(new Options()));
        if (solids.Count == 0) return null;
        XYZ total = XYZ.Zero;
        double value = 0;
        foreach (Solid s in solids)
        {
            total += s.ComputeCentroid() * s.Volume;
            value += s.Volume;
        }

        XYZ middle = total / value;
        XYZ frame = line.Evaluate(0.5, true);
        XYZ along = line.Direction.Normalize();
        XYZ from = middle - frame;
        // Only the component across the run is kept, so a body lying off-centre along the run does
        // not affect the result.
        return from - along * from.DotProduct(along);
    }

    /// <summary>A type's size in millimetres, from the built-in parameter or else the
    /// first named parameter that holds a positive length; zero when none does.</summary>
    internal static double Dimension(FamilySymbol s, BuiltInParameter builtIn, params string[] names)
    {
        // The built-in parameter comes first; the named ones are tried in the order passed, and
        // the first positive length wins.
        Parameter? parameter = s.get_Parameter(builtIn);
        if (parameter != null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > 1e-6)
            return parameter.AsDouble() * Mm;
        foreach (string name in names)
        {
            Parameter? named = s.LookupParameter(name);
            if (named != null && named.StorageType == StorageType.Double && named.AsDouble() > 1e-6)
                return named.AsDouble() * Mm;
        }
        return 0;
    }
}
