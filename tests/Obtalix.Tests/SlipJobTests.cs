using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Obtalix.Core.Changes;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.QuickStructure;
using Obtalix.Core.Setup;
using Obtalix.Revit.Adapter;
using Xunit;

namespace Obtalix.Tests;

/// <summary>Jobs that ended wrongly on good input (issue 14), each through its own chain on a stand-in document.</summary>
public class SlipJobTests
{
    private const double Ft = 304.8;

    private static XYZ Mm(double x, double y, double z = 0) => new(x / Ft, y / Ft, z / Ft);

    /// <summary>The host's part: one of the add-in's families, made through a family document (a box, one type) and
    /// saved into the install folder's Families, where the writer loads it from.</summary>
    private static string AddinFamily(string name, BuiltInCategory category, FamilyPlacementType placement, string type,
        (string Name, double Mm)[] values, double x0, double y0, double x1, double y1, double z0, double z1)
    {
        string template = Path.Combine(Directory.CreateTempSubdirectory("rft").FullName, "family.rft");
        File.WriteAllText(template, "");
        Document family = new Application().NewFamilyDocument(template);
        using (var t = new Transaction(family, "family"))
        {
            t.Start();
            family.OwnerFamily!.FamilyCategory = Category.GetCategory(family, category);
            family.OwnerFamily.FamilyPlacementType = placement;
            family.FamilyManager.NewType(type);
            foreach (var (parameter, mm) in values)
                family.FamilyManager.Set(family.FamilyManager.AddParameter(parameter, GroupTypeId.Geometry, SpecTypeId.Length, false), mm / Ft);
            XYZ[] corners = [Mm(x0, y0), Mm(x1, y0), Mm(x1, y1), Mm(x0, y1)];
            var loop = new CurveArray();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            var profile = new CurveArrArray();
            profile.Append(loop);
            family.FamilyCreate.NewExtrusion(true, profile, SketchPlane.Create(family, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero)), z1 / Ft)
                .StartOffset = z0 / Ft;
            t.Commit();
        }
        string folder = Path.Combine(Path.GetDirectoryName(typeof(RevitModelWriter).Assembly.Location)!, "Families");
        Directory.CreateDirectory(folder);
        string rfa = Path.Combine(folder, name + ".rfa");
        family.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });
        return rfa;
    }

    private static ChangeSetResult Apply(Document document, Obtalix.Core.Abstractions.IChangeSet changes)
    {
        using var t = new Transaction(document, "Obtalix");
        t.Start();
        var result = ChangeSetApplier.Apply(changes, new RevitModelWriter(document));
        if (result.Success) t.Commit(); else t.RollBack();
        return result;
    }

    [Fact]
    public void QuickStructurePlacesFootingsColumnsAndBeamsAtEveryCrossingOnTwoLevels()
    {
        string[] families =
        [
            AddinFamily("Footing(ฐานราก)", BuiltInCategory.OST_StructuralFoundation, FamilyPlacementType.OneLevelBased, "F1",
                [("Width", 1000), ("Length", 1000), ("Foundation Thickness", 500)], -500, -500, 500, 500, -500, 0),
            AddinFamily("Column(เสา)", BuiltInCategory.OST_StructuralColumns, FamilyPlacementType.OneLevelBased, "C1",
                [("b", 200), ("h", 200)], -100, -100, 100, 100, 0, 3000),
            AddinFamily("Beam(คาน)", BuiltInCategory.OST_StructuralFraming, FamilyPlacementType.CurveDrivenStructural, "B1",
                [("b", 200), ("h", 400)], 0, -100, 1000, 100, -400, 0),
        ];
        try
        {
            var document = new Document();
            using (var t = new Transaction(document, "grids"))
            {
                t.Start();
                Level.Create(document, 3000 / Ft).Name = "Level 2";
                foreach (var (name, a, b) in new[] { ("1", Mm(0, -2000), Mm(0, 7000)), ("2", Mm(6000, -2000), Mm(6000, 7000)),
                    ("A", Mm(-2000, 0), Mm(8000, 0)), ("B", Mm(-2000, 5000), Mm(8000, 5000)) })
                    Grid.Create(document, Line.CreateBound(a, b)).Name = name;
                new RevitModelWriter(document).LoadQuickStructureFamilies();
                t.Commit();
            }
            var input = RevitQuickStructureReader.Read(document);
            var settings = new QsSettings(input.Footings[0], input.Columns[0], input.Beams[0],
                input.Levels.Select(l => new QsLevelChoice(l.Id, true, 0)).ToList(), -1500, input.Grids.Select(g => g.Id).ToList());
            var plan = QsPlanner.Plan(input.Grids, input.Levels, settings, input.Existing);

            var result = Apply(document, QsChangeSet.Build(plan));

            Assert.Empty(result.Failures.Select(f => f.Reason));
            Assert.Equal((4, 8, 8), (plan.Count(QsKind.Footing), plan.Count(QsKind.Column), plan.Count(QsKind.Beam)));
            Assert.Equal(20, RevitQuickStructureReader.Read(document).Existing.Count);
        }
        finally
        {
            foreach (var rfa in families) File.Delete(rfa);
        }
    }

    [Fact]
    public void ReadinessReadsBackTheAssemblyCodesItWroteWithAWallWithoutALevelInTheModel()
    {
        var document = new Document();
        using (var t = new Transaction(document, "model"))
        {
            t.Start();
            var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().First();
            var wallType = new FilteredElementCollector(document).OfClass(typeof(WallType)).First().Id;
            var floorType = new FilteredElementCollector(document).OfClass(typeof(FloorType)).First().Id;
            Wall.Create(document, Line.CreateBound(Mm(0, 0), Mm(4000, 0)), wallType, level.Id, 3000 / Ft, 0, false, false);
            Wall.Create(document, Line.CreateBound(Mm(0, 5000), Mm(4000, 5000)), wallType, ElementId.InvalidElementId, 3000 / Ft, 0, false, false);
            Floor.Create(document, [CurveLoop.Create([Line.CreateBound(Mm(0, 0), Mm(4000, 0)), Line.CreateBound(Mm(4000, 0), Mm(4000, 5000)),
                Line.CreateBound(Mm(4000, 5000), Mm(0, 5000)), Line.CreateBound(Mm(0, 5000), Mm(0, 0))])], floorType, level.Id);
            t.Commit();
        }
        using var library = LibraryStore.Open(LibraryStore.PathIn(Directory.CreateTempSubdirectory("obtalix-slip").FullName), DateTimeOffset.Now);
        ReadinessReport Check() => ReadinessCheck.Run(RevitReadinessReader.Read(document), library.UniFormats(), library.UniFormatWbs());

        var before = Check();
        var plan = CodeWrites.Plan(before, before.Categories.SelectMany(c => c.Types).Select(t => AiClassify.KeyOf(t.Type)).ToHashSet());
        var written = RevitAssemblyCodeWriter.Write(document, plan, null);
        var after = Check();

        Assert.Equal(2, written.Written);
        Assert.Equal(plan.Select(p => p.NewCode).Order(), after.Categories.SelectMany(c => c.Types).Select(t => t.Type.AssemblyCode).Order());
        Assert.DoesNotContain(after.Categories.SelectMany(c => c.Types), t => t.Status == TypeStatus.Guess);
        Assert.Single(Assert.Single(after.Issues, i => i.Kind == IssueKind.NoLevel).ElementIds);
    }

    [Fact]
    public void GridDimensionsWithTheDefaultChoiceTakeTheSettingsGridDimensionType()
    {
        var document = new Document();
        using (var t = new Transaction(document, "grids"))
        {
            t.Start();
            foreach (var (name, a, b) in new[] { ("1", Mm(0, 0), Mm(0, 12000)), ("2", Mm(6000, 0), Mm(6000, 12000)),
                ("A", Mm(-2000, 1000), Mm(8000, 1000)), ("B", Mm(-2000, 9000), Mm(8000, 9000)) })
                Grid.Create(document, Line.CreateBound(a, b)).Name = name;
            t.Commit();
        }
        var reader = new RevitDimensionReader(document);
        var views = GridDimensionRules.Offerable(reader.Views()).ToList();
        var settings = new DimensionSettings(5, 5, new HashSet<DimensionSide> { DimensionSide.Top, DimensionSide.Left }, true, true);
        var plan = GridDimensionBatch.Plan(reader.Contents(views), settings, DimensionTypeChoice.Options(reader.LinearTypes())[0].GlobalId, KhElementIds.New);

        var result = Apply(document, plan.ToChangeSet());

        Assert.Empty(result.Failures.Select(f => f.Reason));
        var grid = RevitStandards.DimensionType(document, DimensionRole.Grid).Id;
        var dimensions = new FilteredElementCollector(document).OfClass(typeof(Dimension)).ToElements();
        Assert.Equal(2, dimensions.Count);
        Assert.All(dimensions, d => Assert.Equal(grid, d.GetTypeId()));
    }
}
