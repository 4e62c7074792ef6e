using Autodesk.Revit.DB;
using Obtalix.Core.RoofCovering;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// What Revit knows about roof panels — read and write — against the pure
/// layout of <see cref="RoofPanelPlanner"/>.
///
/// The panels of one host element are pattern-based curtain panels (adaptive,
/// four points) set on its picked faces inside a Mass family of their own,
/// named after the host; the Mass is loaded and placed where the faces are.
/// </summary>
public static class RevitRoofPanel
{
    private const double Mm = 304.8; // document units are feet

    /// <summary>Roofs, floors and walls are offered.</summary>
    public static bool Offered(Element element) => Kind(element) is not null;

    private static PanelHost? Kind(Element element) => element switch
    {
        RoofBase => PanelHost.Roof,
        Floor => PanelHost.Floor,
        Wall => PanelHost.Wall,
        _ => null
    };

    /// <summary>
    /// The picked face, if it is a flat face of an offered host; null when the
    /// host is gone or the face is curved.
    /// </summary>
    public static PanelFace? Read(Document document, Reference reference)
    {
        if (document.GetElement(reference) is not { } host || Kind(host) is not { } kind) return null;
        if (host.GetGeometryObjectFromReference(reference) is not PlanarFace face) return null;

        // Face area comes in square feet.
        return new PanelFace(reference, host, kind, face, face.Area * Mm * Mm);
    }

    // --- writing ------------------------------------------------------------

    /// <summary>Curtain panels of the Pattern (adaptive) kind.</summary>
    public static IReadOnlyList<FamilySymbol> PanelTypes(Document document) =>
        new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
            .Cast<FamilySymbol>()
            .Where(s => s.Family.FamilyPlacementType == FamilyPlacementType.Adaptive)
            .OrderBy(s => s.Family.Name + " : " + s.Name, StringComparer.CurrentCulture)
            .ToList();

    public static string Name(FamilySymbol symbol) => symbol.Family.Name + " : " + symbol.Name;

    /// <summary>
    /// The name of the host's Mass family; the element id keeps two hosts of
    /// one type apart. It is also a file name, so characters not allowed there
    /// become hyphens.
    /// </summary>
    public static string MassName(Element host)
    {
        var name = $"Roof Panel - {host.Name} {host.Id.Value}";
        foreach (var c in Path.GetInvalidFileNameChars().Concat("\\:{}[]|;<>?`~'\"")) name = name.Replace(c, '-');
        return name;
    }

    /// <summary>
    /// Lays the panels over the host's faces in a Mass of its own, loads it and
    /// places it; returns how many panels were set. <paramref name="uMm"/> is the
    /// spacing up the slope (up the wall), <paramref name="vMm"/> along the eave
    /// (the lower edge). <paramref name="step"/> is told of each step: one to
    /// start the Mass, one per face, one to load it and one to place it.
    /// Must be called outside a transaction of <paramref name="document"/>: the
    /// panel family is opened for editing and the Mass loaded from its document.
    /// </summary>
    public static int Make(
        Document document, Element host, IEnumerable<Reference> faces, FamilySymbol type,
        double uMm, double vMm, Action<string> step)
    {
        var name = MassName(host);
        var application = document.Application;

        step("เริ่ม Mass");
        // Metric Mass template from the install's Conceptual Mass folder, else any Mass template
        // found beneath the template folder.
        var template = Path.Combine(application.FamilyTemplatePath, "Conceptual Mass", "Metric Mass.rft");
        if (!File.Exists(template)) template = Directory.GetFiles(application.FamilyTemplatePath, "*Mass.rft",
            SearchOption.AllDirectories).FirstOrDefault() ?? template;

        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "families", "roof-panel");
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, name + ".rfa");

        var count = 0;
        Document? source = null;
        var mass = application.NewFamilyDocument(template);
        try
        {
            source = document.EditFamily(type.Family);
            // The panel family goes into the Mass before its transaction opens: a load needs the
            // target unmodifiable.
            source.LoadFamily(mass, new ReplaceAddinFamily());
            var panel = new FilteredElementCollector(mass).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .First(s => s.Family.Name == type.Family.Name && s.Name == type.Name);

            using (var transaction = new Transaction(mass, "Roof Panel"))
            {
                transaction.Start();
                mass.OwnerFamily.FamilyCategory = Category.GetCategory(mass, BuiltInCategory.OST_Mass);
                // A type must be active before an instance of it can be created.
                if (!panel.IsActive) panel.Activate();

                var list = faces.ToList();
                for (var i = 0; i < list.Count; i++)
                {
                    step($"ผิว {i + 1}/{list.Count}");
                    // Faces that no longer read, or are not flat, are passed over.
                    if (host.GetGeometryObjectFromReference(list[i]) is PlanarFace face)
                        count += Lay(mass, face, panel, uMm, vMm);
                }

                transaction.Commit();
            }

            // Saved under the Mass's name, so the family loads into the model by that name.
            mass.SaveAs(file, new SaveAsOptions { OverwriteExistingFile = true });

            step("โหลดเข้าโมเดล");
            // A Mass of that name from an earlier run is replaced by this one, and its instance
            // follows.
            var family = mass.LoadFamily(document, new ReplaceAddinFamily());

            step("วาง Mass");
            var symbol = family.GetFamilySymbolIds().Select(document.GetElement).OfType<FamilySymbol>().First();
            using (var transaction = new Transaction(document, "Roof Panel - " + host.Id.Value))
            {
                transaction.Start();
                if (!symbol.IsActive) symbol.Activate();
                // The panels were laid in model coordinates, so the Mass stands at the origin; one
                // already placed from an earlier run is left where it is.
                var placed = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>().Any(f => f.Symbol.Family.Id == family.Id);
                if (!placed)
                    document.Create.NewFamilyInstance(XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                transaction.Commit();
            }
        }
        finally
        {
            source?.Close(false);
            mass.Close(false);
        }

        return count;
    }

    /// <summary>
    /// One face's panels: rows run level across the face (<see cref="RoofPanelPlanner.Rows"/>),
    /// the first row sits on the lowest edge, the columns are shifted to leave the fewest slivers
    /// (<see cref="RoofPanelPlanner.VPhase"/>), and a panel is set where its middle lies on the
    /// face pulled in by half a panel (<see cref="RoofPanelPlanner.Inset"/>), so it stays on the
    /// face; the lowest edge is not pulled in.
    /// </summary>
    private static int Lay(Document mass, PlanarFace face, FamilySymbol panel, double uMm, double vMm)
    {
        var loops = face.GetEdgesAsCurveLoops()
            .Select(l => l.Select(c => c.GetEndPoint(0)).ToList())
            .Where(l => l.Count >= 3).ToList();
        if (loops.Count == 0 || uMm <= 0 || vMm <= 0) return 0;

        var normal = face.FaceNormal;
        var longest = face.GetEdgesAsCurveLoops().SelectMany(l => l).OrderByDescending(c => c.Length).First();
        var edge = longest.GetEndPoint(1) - longest.GetEndPoint(0);
        var r = RoofPanelPlanner.Rows(new V3(normal.X, normal.Y, normal.Z), new V3(edge.X, edge.Y, edge.Z));
        var rows = new XYZ(r.X, r.Y, r.Z);
        // Up the face: square to the rows, in the face's plane.
        var up = normal.CrossProduct(rows).Normalize();

        var origin = face.Origin;
        var uv = loops.Select(l => l.Select(p => ((p - origin).DotProduct(rows) * Mm, (p - origin).DotProduct(up) * Mm)).ToList()).ToList();
        // V counts from the lowest point, the gutter line at V = 0.
        var low = uv.SelectMany(l => l).Min(p => p.Item2);
        uv = uv.Select(l => l.Select(p => (p.Item1, p.Item2 - low)).ToList()).ToList();

        // The outer loop is the largest; the others are holes in the face.
        var outer = uv.OrderByDescending(Area).First();
        var holes = uv.Where(l => !ReferenceEquals(l, outer)).ToList();

        var phase = RoofPanelPlanner.VPhase(outer, uMm, vMm, outer.Min(p => p.Item1));
        var inset = RoofPanelPlanner.Inset(outer, Math.Max(uMm, vMm) / 2);

        XYZ At(double u, double v) => origin + rows * (u / Mm) + up * ((v + low) / Mm);

        var count = 0;
        var minU = outer.Min(p => p.Item1);
        var maxU = outer.Max(p => p.Item1);
        var maxV = outer.Max(p => p.Item2);
        // A panel spans vMm along the rows and uMm up the face.
        for (var u = phase + Math.Floor((minU - phase) / vMm) * vMm; u < maxU - 1e-9; u += vMm)
        {
            for (var v = 0.0; v < maxV - 1e-9; v += uMm)
            {
                var middle = (u + vMm / 2, v + uMm / 2);
                if (RoofPanelPlanner.Outside(inset, middle) > 0) continue;
                if (holes.Any(h => RoofPanelPlanner.Outside(h, middle) == 0)) continue;

                var instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(mass, panel);
                var points = AdaptiveComponentInstanceUtils
                    .GetInstancePlacementPointElementRefIds(instance)
                    .Select(mass.GetElement).OfType<ReferencePoint>().ToList();

                // A rectangle pattern has four points; any other panel is not laid, and the
                // instance already made is deleted to leave no stray element behind.
                if (points.Count != 4)
                {
                    mass.Delete(instance.Id);
                    continue;
                }

                // Around the cell the way the face's normal turns, so the panel faces out.
                points[0].Position = At(u, v);
                points[1].Position = At(u + vMm, v);
                points[2].Position = At(u + vMm, v + uMm);
                points[3].Position = At(u, v + uMm);
                count++;
            }
        }

        return count;
    }

    private static double Area(IReadOnlyList<(double U, double V)> loop)
    {
        var s = 0.0;
        for (var i = 0; i < loop.Count; i++)
            s += loop[i].U * loop[(i + 1) % loop.Count].V - loop[(i + 1) % loop.Count].U * loop[i].V;
        return Math.Abs(s) / 2;
    }
}
