using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Annotate;
using Obtalix.Revit.Adapter;
using Xunit;

namespace Obtalix.Tests;

// Jobs that read what a user draws, links or loads in Revit: rooms, doors, roofs, stairs, legends, links.
public class HostContentJobTests
{
    private const double Mm = 304.8;
    private static double F(double mm) => mm / Mm;
    private static readonly string Folder = Directory.CreateTempSubdirectory("host-content-").FullName;

    // A family made through the family document, as the host's part: its category, one box (mm) and
    // the reference planes named as given (name, x in mm), saved under the file's name.
    private static string Family(string name, BuiltInCategory category, double x0, double x1, double y0, double y1, double z0, double z1,
        params (string Name, double X)[] planes)
    {
        var template = Path.Combine(Folder, "Generic Model.rft");
        File.WriteAllText(template, "");
        var family = new Application().NewFamilyDocument(template);
        using (var t = new Transaction(family, "family"))
        {
            t.Start();
            family.OwnerFamily!.FamilyCategory = Category.GetCategory(family, category);
            var loop = new CurveArray();
            XYZ[] c = [new(F(x0), F(y0), F(z0)), new(F(x1), F(y0), F(z0)), new(F(x1), F(y1), F(z0)), new(F(x0), F(y1), F(z0))];
            for (var i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
            var profile = new CurveArrArray();
            profile.Append(loop);
            family.FamilyCreate.NewExtrusion(true, profile, SketchPlane.Create(family, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, F(z0)))), F(z1 - z0));
            foreach (var (plane, x) in planes)
                family.FamilyCreate.NewReferencePlane(new XYZ(F(x), -1, 0), new XYZ(F(x), 1, 0), XYZ.BasisZ, family.ActiveView!).Name = plane;
            t.Commit();
        }
        var path = Path.Combine(Folder, name + ".rfa");
        family.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
        family.Close(false);
        return path;
    }

    private static Level Level1(Document d) => new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();

    private static Wall Wall(Document d, double x0, double y0, double x1, double y1) =>
        Autodesk.Revit.DB.Wall.Create(d, Line.CreateBound(new XYZ(F(x0), F(y0), 0), new XYZ(F(x1), F(y1), 0)),
            new FilteredElementCollector(d).OfClass(typeof(WallType)).First().Id, Level1(d).Id, F(3000), 0, false, false);

    [Fact]
    public void QuickAnnotateDimensionsARoomAcrossItsDoorToTheDoorsLeftAndRightPlanes()
    {
        var d = new Document();
        var view = (ViewPlan)d.ActiveView!;
        var door = Family("Single Door", BuiltInCategory.OST_Doors, -450, 450, -100, 100, 0, 2000, ("Left", -450), ("Right", 450));
        Room room;
        FamilyInstance placed;
        using (var t = new Transaction(d, "draw"))
        {
            t.Start();
            d.LoadFamily(door, out var family);
            var symbol = (FamilySymbol)d.GetElement(family!.GetFamilySymbolIds().First())!;
            symbol.Activate();
            symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)!.Set(F(900));
            var south = Wall(d, 0, 0, 5000, 0);
            Wall(d, 5000, 0, 5000, 4000); Wall(d, 5000, 4000, 0, 4000); Wall(d, 0, 4000, 0, 0);
            placed = d.Create.NewFamilyInstance(new XYZ(F(2500), 0, 0), symbol, south, Level1(d), StructuralType.NonStructural);
            room = d.Create.NewRoom(Level1(d), new UV(F(2500), F(2000)));
            t.Commit();
        }

        var rooms = RevitQuickAnnotate.Rooms(view);
        var settings = TagSettingStorage.Read(d).Fill(RevitQuickAnnotate.Types(d));
        RevitQuickAnnotate.Done done;
        using (var t = new Transaction(d, "OBTALIX: Quick Annotate"))
        {
            t.Start();
            done = RevitQuickAnnotate.Annotate(d, view, rooms, settings, [], true, false, false);
            t.Commit();
        }

        Assert.Equal(room.Id, Assert.Single(rooms).Id);
        Assert.Equal(18.24, room.Area * Mm * Mm / 1e6, 2);
        Assert.Empty(done.Problems);
        // The run along the door's wall goes face to door side to door side to face: 1950, 900, 1950.
        var across = new FilteredElementCollector(d, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Single(x => x.References.Cast<Reference>().Count(r => r.ElementId == placed.Id) == 2);
        Assert.Equal([1950, 900, 1950], across.Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value!.Value * Mm)));
    }
}
