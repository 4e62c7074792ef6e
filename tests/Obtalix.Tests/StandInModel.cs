using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Revit.Adapter;

namespace Obtalix.Tests;

/// <summary>What the job tests share on a stand-in document: the writer's transaction, the model's
/// first level and elements, walls and points drawn in millimetres, a temporary folder, bar types, and families
/// made through the stand-in's family document as the host's part, then loaded.</summary>
internal static class StandInModel
{
    internal const double Ft = 304.8;

    /// <summary>The writer as the program joins it: <c>ChangeSetApplier.Apply</c> with the
    /// <c>RevitModelWriter</c>, inside one stand-in transaction.</summary>
    internal static ChangeSetResult Apply(Document document, IChangeSet changes)
    {
        using var transaction = new Transaction(document, changes.Description);
        transaction.Start();
        ChangeSetResult result = ChangeSetApplier.Apply(changes, new RevitModelWriter(document));
        transaction.Commit();
        return result;
    }

    internal static string Folder(string name) => Directory.CreateTempSubdirectory("obtalix-" + name).FullName;

    /// <summary>A point given in millimetres.</summary>
    internal static XYZ Mm(double x, double y, double z = 0) => new(x / Ft, y / Ft, z / Ft);

    internal static Level Level1(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();

    internal static List<T> All<T>(Document document) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().ToList();

    /// <summary>A wall on the first level from (x1, y1) to (x2, y2) (mm), of the first wall type unless given.</summary>
    internal static Wall Wall(Document document, double x1, double y1, double x2, double y2, double heightMm = 3000, WallType? type = null,
        bool structural = false) =>
        Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(new XYZ(x1 / Ft, y1 / Ft, 0), new XYZ(x2 / Ft, y2 / Ft, 0)),
            (type ?? new FilteredElementCollector(document).OfClass(typeof(WallType)).First()).Id, Level1(document).Id, heightMm / Ft, 0, false, structural);

    /// <summary>Rebar bar types of the given names and diameters (mm), bent at six and, as ties, four diameters.</summary>
    internal static void BarTypes(Document document, params (string Name, double Mm)[] bars)
    {
        foreach (var (name, d) in bars)
        {
            var bar = RebarBarType.Create(document);
            bar.Name = name;
            bar.BarNominalDiameter = bar.BarModelDiameter = d / Ft;
            bar.StandardBendDiameter = bar.StandardHookBendDiameter = 6 * d / Ft;
            bar.StirrupTieBendDiameter = 4 * d / Ft;
        }
    }

    /// <summary>The add-in's install folder for its own families, where the writer loads them from.</summary>
    internal static readonly string AddinFamilies = Path.Combine(Path.GetDirectoryName(typeof(RevitModelWriter).Assembly.Location)!, "Families");

    /// <summary>
    /// A family made through the stand-in's family document, as its author would: its category and placement,
    /// an optional outline (mm) extruded from z0 to z1, an optional type with length values, and what
    /// <paramref name="more"/> adds; saved as <c>name.rfa</c> in the folder (the add-in's own <c>Families/</c>
    /// when none is given).
    /// </summary>
    internal static string Rfa(string name, BuiltInCategory category, (double X, double Y)[]? outline = null, double z0 = 0, double z1 = 0,
        string? type = null, (string Name, double Mm)[]? values = null, string? folder = null,
        FamilyPlacementType placement = FamilyPlacementType.OneLevelBased, Action<Document>? more = null)
    {
        folder ??= AddinFamilies;
        Directory.CreateDirectory(folder);
        string template = Path.Combine(Folder("rft"), "template.rft");
        File.WriteAllText(template, "");
        Document family = new Application().NewFamilyDocument(template);
        using (var transaction = new Transaction(family, "family"))
        {
            transaction.Start();
            family.OwnerFamily!.FamilyCategory = Category.GetCategory(family, category);
            family.OwnerFamily.FamilyPlacementType = placement;
            if (outline is not null)
            {
                var loop = new CurveArray();
                for (int i = 0; i < outline.Length; i++)
                {
                    var (a, b) = (outline[i], outline[(i + 1) % outline.Length]);
                    loop.Append(Line.CreateBound(new XYZ(a.X / Ft, a.Y / Ft, z0 / Ft), new XYZ(b.X / Ft, b.Y / Ft, z0 / Ft)));
                }
                var profile = new CurveArrArray();
                profile.Append(loop);
                family.FamilyCreate.NewExtrusion(true, profile,
                    SketchPlane.Create(family, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z0 / Ft))), (z1 - z0) / Ft);
            }
            var manager = family.FamilyManager;
            if (type is not null) manager.NewType(type);
            foreach (var (parameter, mm) in values ?? [])
                manager.Set(manager.get_Parameter(parameter) ?? manager.AddParameter(parameter, GroupTypeId.Geometry, SpecTypeId.Length, false), mm / Ft);
            more?.Invoke(family);
            transaction.Commit();
        }
        string rfa = Path.Combine(folder, name + ".rfa");
        family.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });
        return rfa;
    }

    /// <summary>A plan rectangle (mm) as an outline for <see cref="Rfa"/>.</summary>
    internal static (double, double)[] Box(double x0, double y0, double x1, double y1) => [(x0, y0), (x1, y0), (x1, y1), (x0, y1)];

    /// <summary>The family's first type, loaded into the project (in a transaction of its own when none is open), active.</summary>
    internal static FamilySymbol Load(Document document, string rfa)
    {
        using var transaction = document.IsModifiable ? null : new Transaction(document, "load");
        transaction?.Start();
        document.LoadFamily(rfa, out Family? family);
        var symbol = FirstType(document, family!);
        transaction?.Commit();
        return symbol;
    }

    /// <summary>A loaded family's first type, active.</summary>
    internal static FamilySymbol FirstType(Document document, Family family)
    {
        var symbol = (FamilySymbol)document.GetElement(family.GetFamilySymbolIds().First())!;
        if (!symbol.IsActive) symbol.Activate();
        return symbol;
    }
}
