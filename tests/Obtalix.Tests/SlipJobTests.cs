using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.QuickStructure;
using Obtalix.Core.Rebar;
using Obtalix.Core.Setup;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Commands;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

/// <summary>Jobs that ended wrongly on good input (issue 14), each through its own chain on a stand-in document.</summary>
public class SlipJobTests
{
    [Fact]
    public void QuickStructurePlacesFootingsColumnsAndBeamsAtEveryCrossingOnTwoLevels()
    {
        // Footing, column and beam families with their size parameters, written to files that the
        // finally block deletes.
        string[] families =
        [
            Rfa("Footing(ฐานราก)", BuiltInCategory.OST_StructuralFoundation, Box(-500, -500, 500, 500), -500, 0, "Footing(ฐานราก)",
                [("Width", 1000), ("Length", 1000), ("Foundation Thickness", 500)]),
            Rfa("Column(เสา)", BuiltInCategory.OST_StructuralColumns, Box(-100, -100, 100, 100), 0, 3000, "Column(เสา)", [("b", 200), ("h", 200)]),
            Rfa("Beam(คาน)", BuiltInCategory.OST_StructuralFraming, Box(0, -100, 1000, 100), -400, 0, "Beam(คาน)", [("b", 200), ("h", 400)],
                placement: FamilyPlacementType.CurveDrivenStructural),
        ];
        try
        {
            var document = new Document();
            using (var t = new Transaction(document, "grids"))
            {
                t.Start();
                Level.Create(document, 3000 / Ft).Name = "Level 2";
                // Grids 1 and 2 at x = 0 and 6000 mm, and grids A and B at y = 0 and 5000 mm,
                // giving four crossings.
                foreach (var (name, a, b) in new[] { ("1", Mm(0, -2000), Mm(0, 7000)), ("2", Mm(6000, -2000), Mm(6000, 7000)),
                    ("A", Mm(-2000, 0), Mm(8000, 0)), ("B", Mm(-2000, 5000), Mm(8000, 5000)) })
                    Grid.Create(document, Line.CreateBound(a, b)).Name = name;
                new RevitModelWriter(document).LoadQuickStructureFamilies();
                t.Commit();
            }
            var input = RevitQuickStructureReader.Read(document);
            // The first footing, column and beam types, every level chosen with offset 0, and all
            // grids.
            var settings = new QsSettings(input.Footings[0], input.Columns[0], input.Beams[0],
                input.Levels.Select(l => new QsLevelChoice(l.Id, true, 0)).ToList(), -1500, input.Grids.Select(g => g.Id).ToList());
            // The elements already in the model are passed in, so the planner can plan around
            // them.
            var plan = QsPlanner.Plan(input.Grids, input.Levels, settings, input.Existing);

            var result = Apply(document, QsChangeSet.Build(plan));
            // Make's own check after commit, which rolls the group back unless it passes.
            var check = RevitModelWriter.CheckQuickStructure(document, plan, out _);
            // Compares the elements that existed before with the same elements after the apply, to
            // find any the job changed.
            var disturbed = QsCheck.Disturbed(input.Existing, RevitQuickStructureReader.Read(document).Existing);

            Assert.Empty(result.Failures.Select(f => f.Reason));
            Assert.Empty(check.Physical.Concat(check.Analytical).Concat(disturbed));
            Assert.Equal(12, check.NodesChecked);
            // One footing per crossing. One column per crossing on each of two levels gives 8.
            // Four grid spans (A and B between 1-2, and 1 and 2 between A-B) on each of two levels
            // give 8 beams.
            Assert.Equal((4, 8, 8), (plan.Count(QsKind.Footing), plan.Count(QsKind.Column), plan.Count(QsKind.Beam)));
            // 4 + 8 + 8 elements now exist.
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
            var level = Level1(document);
            var wallType = new FilteredElementCollector(document).OfClass(typeof(WallType)).First().Id;
            var floorType = new FilteredElementCollector(document).OfClass(typeof(FloorType)).First().Id;
            Wall(document, 0, 0, 4000, 0);
            // This wall is created with no level id, so readiness reports it under NoLevel.
            Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(Mm(0, 5000), Mm(4000, 5000)), wallType, ElementId.InvalidElementId, 3000 / Ft, 0, false, false);
            Floor.Create(document, [CurveLoop.Create([Line.CreateBound(Mm(0, 0), Mm(4000, 0)), Line.CreateBound(Mm(4000, 0), Mm(4000, 5000)),
                Line.CreateBound(Mm(4000, 5000), Mm(0, 5000)), Line.CreateBound(Mm(0, 5000), Mm(0, 0))])], floorType, level.Id);
            t.Commit();
        }
        using var library = LibraryStore.Open(LibraryStore.PathIn(Folder("slip")), DateTimeOffset.Now);
        // Reads the model again on each call, so the report after the write sees the new codes.
        ReadinessReport Check() => ReadinessCheck.Run(RevitReadinessReader.Read(document), library.UniFormats(), library.UniFormatWbs());

        var before = Check();
        // Plans codes for the keys of every type found in the report.
        var plan = CodeWrites.Plan(before, before.Categories.SelectMany(c => c.Types).Select(t => AiClassify.KeyOf(t.Type)).ToHashSet());
        var written = RevitAssemblyCodeWriter.Write(document, plan, null);
        var after = Check();

        Assert.Equal(2, written.Written);
        // The codes written are exactly those read back.
        Assert.Equal(plan.Select(p => p.NewCode).Order(), after.Categories.SelectMany(c => c.Types).Select(t => t.Type.AssemblyCode).Order());
        Assert.DoesNotContain(after.Categories.SelectMany(c => c.Types), t => t.Status == TypeStatus.Guess);
        // One NoLevel issue, naming the one wall without a level.
        Assert.Single(Assert.Single(after.Issues, i => i.Kind == IssueKind.NoLevel).ElementIds);
    }

    [Fact]
    public void BoqHostCarriesTheProjectCodeTheClientAndTheOrganizationEachInItsOwnPlace()
    {
        var document = new Document();
        using (var t = new Transaction(document, "project"))
        {
            t.Start();
            document.ProjectInformation.Number = "P-001";
            document.ProjectInformation.get_Parameter(BuiltInParameter.CLIENT_NAME)!.Set("คุณสมชาย");
            document.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_ORGANIZATION_NAME)!.Set("บริษัท ตัวอย่าง จำกัด");
            t.Commit();
        }
        using var library = LibraryStore.Open(LibraryStore.PathIn(Folder("boq")), DateTimeOffset.Now);

        // The host takes the number, client name and organization name from the project
        // information, each into its own field.
        var host = BoqCommand.Host(document, library);

        Assert.Equal(("P-001", "คุณสมชาย", "บริษัท ตัวอย่าง จำกัด"), (host.ProjectCode, host.Client, host.Organization));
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
            var floorPlan = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.FloorPlan);
            // A plan for Level 2 is added, so two plans are offered for dimensioning.
            ViewPlan.Create(document, floorPlan.Id, Level.Create(document, 3000 / Ft).Id);
            t.Commit();
        }
        var reader = new RevitDimensionReader(document);
        var views = GridDimensionRules.Offerable(reader.Views()).ToList();
        var settings = new DimensionSettings(5, 5, new HashSet<DimensionSide> { DimensionSide.Top, DimensionSide.Left }, true, true);
        // Option 0 is the default choice of dimension type.
        var plan = GridDimensionBatch.Plan(reader.Contents(views), settings, DimensionTypeChoice.Options(reader.LinearTypes())[0].GlobalId, KhElementIds.New);

        var result = Apply(document, plan.ToChangeSet());

        Assert.Empty(result.Failures.Select(f => f.Reason));
        var grid = RevitStandards.DimensionType(document, DimensionRole.Grid).Id;
        var dimensions = new FilteredElementCollector(document).OfClass(typeof(Dimension)).ToElements();
        // Two dimensions in each plan, one for each of the two chosen sides.
        Assert.Equal([("Level 1", 2), ("Level 2", 2)], dimensions.GroupBy(d => document.GetElement(d.OwnerViewId)!.Name).Select(g => (g.Key, g.Count())).Order());
        // The default choice results in the settings' grid dimension type.
        Assert.All(dimensions, d => Assert.Equal(grid, d.GetTypeId()));
    }

    [Fact]
    public void FootingDetailDrawsTheSheetOfAFootingWithBarsAndMarksItsLeanConcrete()
    {
        var paper = FdQuick.DefaultPaper;
        string[] families =
        [
            Rfa(paper.Family, BuiltInCategory.OST_TitleBlocks, type: paper.Family, values: [("Sheet Width", paper.WidthMm), ("Sheet Height", paper.HeightMm)]),
            Rfa("View Title_View Name", BuiltInCategory.OST_GenericAnnotation, type: "View Title_View Name"),
        ];
        try
        {
            var document = new Document();
            FamilyInstance footing;
            using (var t = new Transaction(document, "footing"))
            {
                t.Start();
                BarTypes(document, ("DB16", 16.0), ("RB9", 9.0));
                var symbol = Load(document, Rfa("FTG", BuiltInCategory.OST_StructuralFoundation, Box(-750, -750, 750, 750), -600, 0, "FTG",
                    folder: Directory.CreateTempSubdirectory("ftg").FullName));
                var level = Level1(document);
                footing = document.Create.NewFamilyInstance(XYZ.Zero, symbol, level, StructuralType.Footing);
                // Rectangular Footing's own chain makes its bars.
                var read = RevitFootingBars.ReadFooting(footing)!;
                // Bars are made through the same chain as the rectangular footing job, so the
                // sheet has bars to draw.
                RevitFootingBars.Make(read, FootingRebarPlanner.Plan(read.Cap.WithCover(null, null, null), FoType.Default("F1", FoKind.Rectangular)), "F1");
                t.Commit();
            }

            ViewSheet sheet;
            using (var t = new Transaction(document, "Footing Detail"))
            {
                t.Start();
                var anchor = FootingDetailSheets.Of(footing);
                // The sheet gets all parts, numbering from F-01, on the default paper.
                sheet = FootingDetailSheets.Draw(document, anchor!, FootingRebarMaker.Partition(footing),
                    FdQuick.AllParts, "F-", 1, paper, true, null);
                t.Commit();
            }

            Assert.Equal("F-01", sheet.SheetNumber);
            // Five views are placed on the sheet.
            Assert.Equal(5, sheet.GetAllPlacedViews().Count);
            // Exactly one title block instance sits on the sheet.
            Assert.Single(new FilteredElementCollector(document, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType());
            // Both sections mark the lean concrete, which has no bar.
            Assert.Equal(2, new FilteredElementCollector(document).OfClass(typeof(TextNote)).Cast<TextNote>().Count(n => n.Text == FdLeaders.LeanConcrete(50d)));
        }
        finally
        {
            foreach (var rfa in families) File.Delete(rfa);
        }
    }
}
