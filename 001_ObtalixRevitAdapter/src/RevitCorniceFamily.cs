using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>The rectangular trim families: their types, their mitre cuts and setting those cuts on placed pieces.</summary>
/// <remarks>
/// Each end of a band carries two void cuts, one against each long face. An integer parameter per end
/// names which of the two is active; the other is pushed out of the way by its offset formula.
/// </remarks>
public static class RevitCorniceFamily
{
    /// <summary>
    /// Millimetres per foot; dividing a size in mm by it gives the internal feet.
    /// </summary>
    private const double Mm = 304.8;

    /// <summary>The file names of the families. `Framing` keeps its legacy file name.</summary>
    public const string WallSweep = "Wall Sweep - Rectangular";
    public const string CeilingBorder = "Ceiling Border - Rectangular";
    public const string WallCornice = "Wall Cornice - Rectangular";
    public const string Framing = "Framing - Rectangular";

    public const string Width = "Width";
    public const string Height = "Height";
    public const string MiterStart = "Miter Start";
    public const string MiterEnd = "Miter End";
    public const string MiterAxis = "Miter Axis";
    private const double Reach = 1000;

    /// <summary>The types each family is built with, sizes in millimetres.</summary>
    public static IReadOnlyList<(string Name, double Width, double Height)> Types(string family) => family switch
    {
        WallSweep => [("50x150mm", 50, 150), ("50x200mm", 50, 200), ("100x200mm", 100, 200)],
        CeilingBorder => [("25x75mm", 25, 75), ("50x100mm", 50, 100), ("50x150mm", 50, 150)],
        Framing => [("50x75mm", 50, 75), ("50x25mm", 50, 25), ("50x100mm", 50, 100)],
        _ => [("20x100mm", 20, 100), ("30x150mm", 30, 150), ("50x200mm", 50, 200)],
    };

    public static void Build(Application application, string template, string family, string path)
    {
        var face = family == WallCornice;
        var doc = application.NewFamilyDocument(template);
        try
        {
            using var transaction = new Transaction(doc, "Rectangular band");
            transaction.Start();
            // Framing is built without mitre cuts or mitre parameters.
            Make(doc, face, Types(family), family != Framing);
            transaction.Commit();
            // Saved only after the commit, so the file holds the finished geometry.
            doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
        }
        finally { doc.Close(false); }
    }

    private static void Make(
        Document doc,
        bool face,
        IReadOnlyList<(string Name, double Width, double Height)> types,
        bool cuts = true)
    {
        // ---- Plan ----
        var plan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .First(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan);

        // ---- Elevation looking along Y ----
        var side = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .First(v => v.ViewType == ViewType.Elevation && Math.Abs(Math.Abs(v.ViewDirection.Y) - 1) < 1e-6);

        // ---- The template's reference planes and solid ----
        var planes = new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
        var memberLeft = planes.First(p => p.Name == "Member Left");
        var memberRight = planes.First(p => p.Name == "Member Right");
        var row = new FilteredElementCollector(doc).OfClass(typeof(Extrusion)).Cast<Extrusion>()
            .First(e => e.IsSolid);

        // ---- The two pairs of faces of the section ----
        var faceRight = planes.Where(p => p.Name == "Reference Plane" && Math.Abs(p.Normal.Y) > 0.9)
            .OrderBy(p => p.BubbleEnd.Y).ToList();
        var faceLeft = planes.Where(p => p.Name == "Reference Plane" && Math.Abs(p.Normal.Z) > 0.9)
            .OrderBy(p => p.BubbleEnd.Z).ToList();
        // The planes are sorted by the coordinate of their bubble end, so index 0 is the lower one
        // on each axis. This depends on the template holding exactly two unnamed planes per axis.
        faceRight[0].Name = "Face Right";
        faceRight[1].Name = "Face Left";
        faceLeft[0].Name = "Face Bottom";
        faceLeft[1].Name = "Face Top";

        // ---- Parameters, labelled on the dimensions that actually measure them ----
        var manager = doc.FamilyManager;
        var width = manager.AddParameter(Width, GroupTypeId.Geometry, SpecTypeId.Length, false);
        var height = manager.AddParameter(Height, GroupTypeId.Geometry, SpecTypeId.Length, false);
        var miterAxis = cuts ? manager.AddParameter(MiterAxis, GroupTypeId.Geometry, SpecTypeId.Int.Integer, false) : null;
        Label(doc, plan, faceRight[0], faceRight[1], width);       // Width sits on the plan view's Y
        Label(doc, side, faceLeft[0], faceLeft[1], height);        // Height sits on the elevation view's Z
        EvenSpacing(doc, plan, faceRight[0], planes.First(p => p.Name == "Center (Front/Back)"), faceRight[1]);
        EvenSpacing(doc, side, faceLeft[0], planes.First(p => p.Name == "Center Elevation"), faceLeft[1]);

        // ---- Two cuts at each end, one against each long face ----
        var extrusions = new List<(Extrusion Elem, string End, int Sign)>();
        Dictionary<string, FamilyParameter> mitres;
        if (cuts)
        {
            var caps = new[]
            {
                (MiterStart, memberLeft, 1d),
                (MiterEnd, memberRight, -1d),
            };
            foreach (var (end, member, inward) in caps)
            {
                // A cornice's cuts lie across the Top and Bottom faces in the elevation; every
                // other band's cuts lie across the Right and Left faces in plan. The third value
                // is the side of the face on which the void sits outside the section.
                var longFaces = face
                    ? new[] { (1, faceLeft[0], 1d), (2, faceLeft[1], -1d) }
                    : new[] { (1, faceRight[0], 1d), (2, faceRight[1], -1d) };
                foreach (var (sign, longFace, outward) in longFaces)
                    extrusions.Add((Cut(doc, face ? side : plan, face, member, inward, longFace, outward), end, sign));
            }
        }

        if (cuts)
        {
            var band = new CombinableElementArray();
            band.Append(row);
            foreach (var extrusion in extrusions) band.Append(extrusion.Elem);
            doc.CombineElements(band);
        }

        // Created only after the voids are combined into the band, and as instance parameters, so
        // each placed piece picks its own mitre. Without cuts the dictionary is empty and no mitre
        // is set on the types.
        mitres = (cuts ? new[] { MiterStart, MiterEnd } : [])
            .ToDictionary(e => e, e => manager.AddParameter(e, GroupTypeId.Geometry, SpecTypeId.Int.Integer, isInstance: true));

        // Each cut reaches through the band only while its end's parameter names it.
        foreach (var (extrusion, end, sign) in extrusions)
        {
            var cut = manager.AddParameter($"{end} {(sign == 1 ? "+" : "−")}", GroupTypeId.Geometry, SpecTypeId.Length, isInstance: true);
            manager.AssociateElementParameterToFamilyParameter(extrusion.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM), cut);
            // Only the cut whose sign matches its end's parameter gets a start offset of -3000 mm,
            // so it reaches through the band; at 1900 mm its start lies beyond the 2 m end offset
            // and the void misses the band. With the parameter at 0, neither cut of that end is
            // active and the end stays square.
            manager.SetFormula(cut, $"if({end} = {sign}, -3000 mm, 1900 mm)");
        }

        foreach (var (name, w, h) in types)
        {
            var type = manager.Types.Cast<FamilyType>().FirstOrDefault(t => t.Name == name) ?? manager.NewType(name);
            manager.CurrentType = type;
            manager.Set(width, w / Mm);
            manager.Set(height, h / Mm);
            // 3 marks cuts lying across Z (the cornice) and 2 across Y, the values AxisOf reads
            // back.
            if (miterAxis is not null) manager.Set(miterAxis, face ? 3 : 2);
            // Each type starts with both ends square.
            foreach (var p in mitres.Values) manager.Set(p, 0);
        }
        // Removes at most one leftover template type not in the list, leaving types with a blank
        // name. The loop breaks at once because deleting a type changes the collection being
        // enumerated.
        foreach (FamilyType type in manager.Types)
            if (types.All(t => t.Name != type.Name) && !string.IsNullOrWhiteSpace(type.Name))
            {
                manager.CurrentType = type;
                manager.DeleteCurrentType();
                break;
            }
        // Leaves the first listed size as the current type, the one saved as the family's default.
        manager.CurrentType = manager.Types.Cast<FamilyType>().First(t => t.Name == types[0].Name);
        doc.Regenerate();
    }

    /// <summary>Dimensions a pair of planes and labels the dimension with the parameter.</summary>
    private static void Label(Document doc, View view, ReferencePlane near, ReferencePlane far, FamilyParameter parameter)
    {
        var pair = new ReferenceArray();
        pair.Append(near.GetReference()); pair.Append(far.GetReference());
        var (p, q) = (near.BubbleEnd, far.BubbleEnd);
        // Dimension lines sit 2 ft off the geometry, 1 ft clear of the even-spacing line at 3 ft,
        // so the two dimensions do not overlap.
        var line = Math.Abs(near.Normal.Y) > 0.9
            ? Line.CreateBound(new XYZ(2, p.Y, 0), new XYZ(2, q.Y, 0))       // on the plan view's Y axis, off the geometry
            : Line.CreateBound(new XYZ(2, 0, p.Z), new XYZ(2, 0, q.Z));      // on the elevation's Z axis
        doc.FamilyCreate.NewLinearDimension(view, line, pair).FamilyLabel = parameter;
    }

    /// <summary>Keeps the centre plane midway between the two outer planes.</summary>
    private static void EvenSpacing(Document doc, View view, ReferencePlane a, ReferencePlane centre, ReferencePlane b)
    {
        var line = Math.Abs(a.Normal.Y) > 0.9
            ? Line.CreateBound(new XYZ(3, a.BubbleEnd.Y, 0), new XYZ(3, b.BubbleEnd.Y, 0))
            : Line.CreateBound(new XYZ(3, 0, a.BubbleEnd.Z), new XYZ(3, 0, b.BubbleEnd.Z));
        var trio = new ReferenceArray();
        trio.Append(a.GetReference()); trio.Append(centre.GetReference()); trio.Append(b.GetReference());
        doc.FamilyCreate.NewLinearDimension(view, line, trio).AreSegmentsEqual = true;
    }

    /// <summary>
    /// A stepped void at one end of the member against one long face, with its edges aligned to
    /// reference planes that are locked at fixed distances from the member end and the face.
    /// </summary>
    private static Extrusion Cut(
        Document doc, View view, bool face,
        ReferencePlane member, double inward, ReferencePlane longFace, double side)
    {
        XYZ AtSection(double along, double across) => face
            ? new XYZ(along, 0, across)
            : new XYZ(along, across, 0);

        ReferencePlane At(double at) =>
            doc.FamilyCreate.NewReferencePlane(AtSection(at, -3), AtSection(at, 3),
                face ? XYZ.BasisY : XYZ.BasisZ, view);

        ReferencePlane AcrossPlane(double at) =>
            doc.FamilyCreate.NewReferencePlane(AtSection(-6, at), AtSection(6, at),
                face ? XYZ.BasisY : XYZ.BasisZ, view);

        var memberAt = member.BubbleEnd.X;
        var faceAt = face ? longFace.BubbleEnd.Z : longFace.BubbleEnd.Y;
        // Both values are in feet, the API's internal length unit; 3.28… ft is 1000 mm and 0.0328…
        // ft is 10 mm.
        var jog = 3.2808398950131235;          // 1 m
        var offset = 0.03280839895013123;      // 10 mm
        // The void sits 10 mm inside the member end and reaches 1010 mm beyond it, so a mitred end
        // is cut cleanly past the end plane.
        var inner = At(memberAt - inward * offset);
        var outer = At(memberAt + inward * (jog + offset));
        var across = AcrossPlane(faceAt + side * (jog + offset));
        var folded = AcrossPlane(faceAt + side * jog);
        // Regenerate before dimensioning, so the new reference planes have references that a
        // dimension can use.
        doc.Regenerate();
        Reveal(doc, view, member, inner, true, face);
        Reveal(doc, view, member, outer, true, face);
        Reveal(doc, view, longFace, across, false, face);
        Reveal(doc, view, longFace, folded, false, face);

        // Six corners of a stepped outline: starting at the member end on the long face, it steps
        // 10 mm inward, out 1010 mm across, 1010 mm along, back 10 mm, then 1000 mm back along.
        // Order matters, as each corner joins the next and the last closes onto the first.
        var corners = new[]
        {
            AtSection(memberAt, faceAt),
            AtSection(memberAt - inward * offset, faceAt),
            AtSection(memberAt - inward * offset, faceAt + side * (jog + offset)),
            AtSection(memberAt + inward * (jog + offset), faceAt + side * (jog + offset)),
            AtSection(memberAt + inward * (jog + offset), faceAt + side * jog),
            AtSection(memberAt + inward * jog, faceAt + side * jog),
        };
        var profile = new CurveArray();
        for (var i = 0; i < corners.Length; i++)
            profile.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Length]));

        // Swept from 3 m on one side of the sketch plane to 2 m on the other.
        var profiles = new CurveArrArray();
        profiles.Append(profile);
        var plane = SketchPlane.Create(doc,
            Plane.CreateByNormalAndOrigin(face ? XYZ.BasisY : XYZ.BasisZ, XYZ.Zero));
        var extrusion = doc.FamilyCreate.NewExtrusion(false, profiles, plane, 1);
        // The values are in feet: -9.84… ft is 3 m and 6.56… ft is 2 m, so the void spans 5 m
        // across the sketch plane at zero, well past any of the listed section sizes.
        extrusion.StartOffset = -9.84251968503937;
        extrusion.EndOffset = 6.561679790026247;
        doc.Regenerate();

        // Each reference plane is aligned to the face of the void that lies on it.
        var faces = extrusion.get_Geometry(new Options { ComputeReferences = true, View = view })
            .OfType<Solid>()
            .SelectMany(s => s.Faces.OfType<PlanarFace>())
            .ToList();
        var acrossAxis = face ? XYZ.BasisZ : XYZ.BasisY;

        void Align(ReferencePlane reference, bool squareToX, double at)
        {
            // First throws when no void face lies on that plane within 1e-6 ft, so the planes and
            // corners must stay built from the same expressions.
            var target = faces.First(q => squareToX
                ? Math.Abs(Math.Abs(q.FaceNormal.X) - 1) < 1e-6 && Math.Abs(q.Origin.X - at) < 1e-6
                : Math.Abs(Math.Abs(q.FaceNormal.DotProduct(acrossAxis)) - 1) < 1e-6
                  && Math.Abs(q.Origin.DotProduct(acrossAxis) - at) < 1e-6);
            doc.FamilyCreate.NewAlignment(view, reference.GetReference(), target.Reference);
        }

        // The long face is aligned too, so the void follows the Width or Height parameter as the
        // band changes size.
        Align(longFace, false, faceAt);
        Align(inner, true, memberAt - inward * offset);
        Align(across, false, faceAt + side * (jog + offset));
        Align(outer, true, memberAt + inward * (jog + offset));
        Align(folded, false, faceAt + side * jog);
        return extrusion;
    }

    /// <summary>Dimensions a pair of planes and locks the dimension.</summary>
    private static void Reveal(Document doc, View view, ReferencePlane a, ReferencePlane b, bool squareToX, bool face)
    {
        var pair = new ReferenceArray();
        pair.Append(a.GetReference()); pair.Append(b.GetReference());
        var (p, q) = (a.BubbleEnd, b.BubbleEnd);
        var line = squareToX
            ? face
                ? Line.CreateBound(new XYZ(p.X, 0, 2.5), new XYZ(q.X, 0, 2.5))    // along the elevation view's X axis, off the geometry
                : Line.CreateBound(new XYZ(p.X, 2.5, 0), new XYZ(q.X, 2.5, 0))    // along the plan view's X axis, off the geometry
            : face
                ? Line.CreateBound(new XYZ(5.5, 0, p.Z), new XYZ(5.5, 0, q.Z))    // along the elevation view's Z axis
                : Line.CreateBound(new XYZ(5.5, p.Y, 0), new XYZ(5.5, q.Y, 0));   // along the plan view's Y axis
        doc.FamilyCreate.NewLinearDimension(view, line, pair).IsLocked = true;
    }

    /// <summary>The axis the type's mitre cuts lie across: 2 for Y, 3 for Z, null when it has none.</summary>
    public static int? AxisOf(FamilySymbol symbol)
    {
        var axis = symbol.LookupParameter(MiterAxis);
        // A missing parameter, a non-integer one, or any other value means the type has no mitre
        // cuts.
        return axis is not null && axis.StorageType == StorageType.Integer && axis.AsInteger() is 2 or 3 ? axis.AsInteger() : null;
    }

    /// <summary>
    /// Returns the family of that name in the document, loading it from the given file or from the
    /// add-in's Families folder when it is not there yet; null when it cannot be loaded.
    /// </summary>
    public static Family Ensure(Document document, string family, string? synced = null)
    {
        var existing = new FilteredElementCollector(document).OfClass(typeof(Family))
            .Cast<Family>().FirstOrDefault(f => f.Name == family);
        if (existing is not null) return existing;
        // A given path is used as is; otherwise the file is expected next to the add-in assembly.
        var rfa = synced ?? Path.Combine(
            Path.GetDirectoryName(typeof(RevitCorniceFamily).Assembly.Location)!, "Families", family + ".rfa");
        // LoadFamily needs an open transaction; a false return or a missing file gives null
        // despite the non-nullable return type.
        return File.Exists(rfa) && document.LoadFamily(rfa, out var loaded) ? loaded : null!;
    }

    public static void Offer(Document document, string family)
    {
        if (new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>()
                .Any(f => f.Name == family)) return;
        try
        {
            // The family is left unloaded when the API refuses it; the error is swallowed here.
            using var transaction = new Transaction(document, "โหลด " + family);
            transaction.Start();
            Ensure(document, family);
            transaction.Commit();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }      // the command reports it when it needs it
    }

    public static string First(Document document, string family)
    {
        var symbols = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().Where(s => s.Family.Name == family).ToList();
        // Prefers the first listed type that is loaded, then any type of the family, and returns
        // null when the family has no types.
        var name = Types(family)
            .Select(t => t.Name).FirstOrDefault(n => symbols.Any(s => s.Name == n))
            ?? symbols.FirstOrDefault()?.Name;
        return name is null ? null : family + " : " + name;
    }
    public static int SetMiters(Document document, IReadOnlyList<FamilyInstance> pieces,
        IEnumerable<Obtalix.Core.WallCornice.CorniceMiter> miters)
    {
        var redone = 0;
        foreach (var mitre in miters)
        {
            var (a, b) = (pieces[mitre.A], pieces[mitre.B]);
            // Pieces whose type has no mitre axis are left square.
            if (AxisOf(a.Symbol) is not { } axisA || AxisOf(b.Symbol) is not { } axisB) continue;
            // The directions cross over: each piece is set from the way its neighbour's end
            // reaches off. Both ends must resolve to straight lines before either is written, so a
            // pair is never half-set.
            if (Away(b, mitre.AtEndB) is not { } towardA || Away(a, mitre.AtEndA) is not { } towardB) continue;
            Set(a, mitre.AtEndA, axisA, towardA);
            Set(b, mitre.AtEndB, axisB, towardB);
            redone++;
        }
        document.Regenerate();
        return redone;
    }

    /// <summary>The way an end reaches off along its member, from the curve it was drawn of.</summary>
    private static XYZ Away(FamilyInstance piece, bool atEnd)
    {
        // Only straight, curve-based pieces can be mitred; anything else gives null and its pair
        // is skipped.
        if (piece.Location is not LocationCurve { Curve: Line line }) return null;
        var along = line.Direction.Normalize();
        // At the curve's end the piece reaches off backwards along the line, so the direction is
        // negated; at the start it is the line's own direction.
        return atEnd ? along.Negate() : along;
    }

    /// <summary>
    /// Picks which of the end's two cuts is active: the first when the piece's mitre axis points
    /// toward the given direction, the second otherwise.
    /// </summary>
    private static void Set(FamilyInstance piece, bool atEnd, int axis, XYZ toward)
    {
        var along = piece.GetTransform();
        var direction = axis == 3 ? along.BasisZ : along.BasisY;
        // 1 picks the "+" cut and 2 the "−" cut, matching the signs given to the two long faces
        // when the cuts were built. The positive dot product means the piece's mitre axis points
        // toward the neighbour.
        piece.LookupParameter(atEnd ? MiterEnd : MiterStart)?.Set(direction.DotProduct(toward) > 0 ? 1 : 2);
    }
}
