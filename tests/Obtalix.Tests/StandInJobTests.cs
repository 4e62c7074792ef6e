/*
 * Tests that drive each command's jobs against an in-memory Revit document rather than through its
 * window. Each test first fills the document with what the job needs: an empty family-template
 * folder, three walls, loaded box families, toposolids or a saved family file. It then runs the
 * Core planning code and the Revit adapter inside `Transaction`s in the order the command would,
 * and reads the model back to check the result. Every helper and test works in its own new
 * temporary directory. The one private step, the Pond session's ground sampling, is reached
 * through reflection. The last test writes a type-list cache file under local application data and
 * deletes it in a `finally`.
 */
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Changes;
using Obtalix.Core.Contour;
using Obtalix.Core.Counter;
using Obtalix.Core.Families;
using Obtalix.Core.Information;
using Obtalix.Core.Online;
using Obtalix.Core.Pond;
using Obtalix.Core.ProjectInfo;
using Obtalix.Core.Setup;
using Obtalix.Core.Views;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App;
using Obtalix.Revit.App.Commands;
using Obtalix.Revit.App.Online;
using Xunit;
using static Obtalix.Tests.StandInModel;
using PondCutFill = Obtalix.Core.Pond.CutFill;

namespace Obtalix.Tests;

// Jobs that run once the Revit stand-in holds what Revit would: each through its command's steps
// below the window. The App shows its internal steps to the tests; the one private step is called by name.
public class StandInJobTests
{
    // The Pond window's sampling of the ground, private to its session.
    private static IEnumerable<TerrainPoint> Sample(HeightGrid ground, double spacing)
    {
        // The step is looked up by name on a private nested type, so renaming `Session` or
        // `Sample` makes a lookup return null and the test fail with a NullReferenceException
        // rather than a compile error.
        var sample = typeof(PondCommand).GetNestedType("Session", BindingFlags.NonPublic)!.GetMethod("Sample", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The target is null because the method is static, and the argument array must keep the
        // order ground, spacing; the catch unwraps the reflection wrapper so the test sees the
        // method's own exception.
        try { return (IEnumerable<TerrainPoint>)sample.Invoke(null, [ground, spacing])!; }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    private static Document WithTemplates(params string[] templates)
    {
        // Each call creates a fresh uniquely named folder, so tests never see one another's
        // templates; the folder is not removed afterwards.
        var folder = Directory.CreateTempSubdirectory("rft").FullName;
        // The templates are empty files, so only their names in the folder count.
        foreach (var name in templates) File.WriteAllText(Path.Combine(folder, name), "");
        var document = new Document();
        // The code under test looks for templates under `FamilyTemplatePath`, so only the names
        // passed in are available to it.
        document.Application.FamilyTemplatePath = folder;
        return document;
    }

    // Three walls: two of the template's wall type, one of a copy of it.
    private static List<Wall> Walls(Document document)
    {
        // Indexing with `[0]` relies on a new document already holding at least one level and one
        // wall type.
        var level = All<Level>(document)[0];
        var type = All<WallType>(document)[0];
        using var transaction = new Transaction(document, "walls");
        transaction.Start();
        // Duplicating modifies the document, so it runs inside the transaction; the copy gives the
        // third wall a type of its own.
        var brick = type.Duplicate("Brick 100");
        // Coordinates are in internal feet, not millimetres: the walls run
        // (0,0)→(10,0)→(10,6)→(0,6), an open U, each 10 ft high with no offset, no flip and not
        // structural.
        var walls = new[] { (0, 0, 10, 0, type), (10, 0, 10, 6, type), (10, 6, 0, 6, brick) }
            .Select(w => Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(new XYZ(w.Item1, w.Item2, 0), new XYZ(w.Item3, w.Item4, 0)), w.Item5.Id, level.Id, 10, 0, false, false)).ToList();
        // The walls are committed before they are returned, so callers can read them and can open
        // transactions of their own.
        transaction.Commit();
        return walls;
    }

    // The host's part: a family of a square box, size (ft) across and high, made, saved and loaded.
    private static FamilySymbol Family(Document document, string name, BuiltInCategory category, double size) =>
        Load(document, Rfa(name, category, Box(-size / 2 * Ft, -size / 2 * Ft, size / 2 * Ft, size / 2 * Ft), 0, size * Ft,
            folder: Directory.CreateTempSubdirectory("rfa").FullName));

    [Fact]
    public void KitchenBuilderMakesAFamilyPerCabinetUnderItsNameAndPlacesEveryBaseCabinet()
    {
        // `CounterBuilder.Families` creates casework families, so the folder must hold the Metric
        // Casework template.
        var document = WithTemplates("Metric Casework.rft");
        var spec = new KitchenSpec { Name = "ครัวทดสอบ", WallOn = false };
        // `Start` prepares the spec before `Families` and `Build` read it; the instance count
        // below is checked against the `spec.Cabinets` it leaves.
        KitchenLayout.Start(spec);
        var place = new KitchenPlace(new XYZ(1, 2, 0), XYZ.BasisX, XYZ.BasisY, All<Level>(document)[0]);

        // Families are made and loaded outside any transaction, and `made` reports how many were
        // created; only placement runs inside one.
        var symbols = CounterBuilder.Families(document, spec, place, out int made);
        using (var transaction = new Transaction(document, "Kitchen Builder"))
        {
            transaction.Start();
            CounterBuilder.Build(document, spec, place, symbols);
            transaction.Commit();
        }

        Assert.True(symbols.Count > 1);
        Assert.Equal(symbols.Count, made);
        Assert.All(symbols, s => Assert.Equal(s.Key, s.Value.Family.Name));
        // With `WallOn` false the placed instances match the cabinets one for one.
        Assert.Equal(spec.Cabinets.Count, All<FamilyInstance>(document).Count);
        // Comparing sorted distinct family names to the sorted keys shows that every family made
        // is used and nothing else is placed.
        Assert.Equal(symbols.Keys.Order(), All<FamilyInstance>(document).Select(i => i.Symbol.FamilyName).Distinct().Order());
    }

    [Fact]
    public void KitchenBuilderCutsOnlyTheSinkOutOfTheCounterTop()
    {
        var document = WithTemplates("Metric Casework.rft");
        var spec = new KitchenSpec { Name = "ครัวทดสอบ", WallOn = false };
        KitchenLayout.Start(spec);
        var place = new KitchenPlace(new XYZ(1, 2, 0), XYZ.BasisX, XYZ.BasisY, All<Level>(document)[0]);
        var symbols = CounterBuilder.Families(document, spec, place, out _);
        using (var transaction = new Transaction(document, "Kitchen Builder"))
        {
            transaction.Start();
            CounterBuilder.Build(document, spec, place, symbols);
            transaction.Commit();
        }

        // The top's sketch: its outline, then one opening per sink, each loop as its length in mm.
        var outline = KitchenGeometry.Outline(spec, spec.Depth + spec.TopOverhang);
        // Each sink's perimeter is 2 × (width + depth) of its box; an 800 × 500 box gives 2600.
        var sinks = KitchenGeometry.Parts(spec).Where(p => p.Role == PartRole.SinkCut)
            .Select(p => Math.Round(2 * (p.Box.X1 - p.Box.X0 + p.Box.Y1 - p.Box.Y0))).ToList();
        // Exactly one floor may have a type name starting with "CounterTop", compared ordinally.
        var top = Assert.Single(All<Floor>(document), f => f.FloorType.Name.StartsWith("CounterTop", StringComparison.Ordinal));
        // Each `CurveArray` in the sketch profile is one loop; its curve lengths are summed in
        // feet, turned into mm and rounded.
        var loops = ((Sketch)document.GetElement(top.SketchId)!).Profile.Cast<CurveArray>()
            .Select(a => Math.Round(a.Cast<Curve>().Sum(c => c.Length) * Ft)).ToList();
        Assert.Single(sinks);
        // The expected list is the outline's perimeter, closed by the `(i + 1) % Count` edge,
        // followed by the sink loops, so the outline must be the first loop. A 3000 × 650
        // rectangle gives 7300.
        Assert.Equal([Math.Round(outline.Select((p, i) => Math.Sqrt(Math.Pow(outline[(i + 1) % outline.Count].X - p.X, 2) + Math.Pow(outline[(i + 1) % outline.Count].Y - p.Y, 2))).Sum()), .. sinks], loops);
    }

    [Fact]
    public void SetupSavesTheStandardsIntoTheFileAndItsTextTypesCarryThem()
    {
        var document = new Document();
        var standards = RevitStandards.Read(document);
        // `with` copies the record and changes only size, font and bold; the stored standards stay
        // untouched until applied.
        var heading = standards.Text[TextRole.Heading] with { SizeMm = 7.5, Font = "Tahoma", Bold = true };
        var general = standards.Dimensions[DimensionRole.General] with { TickMark = "Diagonal 3mm" };
        // The document offers exactly these two tick marks in this order, so the one chosen
        // already exists before the apply.
        Assert.Equal(["Arrow 30 Degree", "Diagonal 3mm"], RevitStandards.TickMarks(document));

        // `With` returns standards with that role's entry replaced; both edits go into one change
        // set, applied in one transaction.
        ChangeSetResult result = Apply(document, StandardsChangeSet.Build(standards.With(TextRole.Heading, heading).With(DimensionRole.General, general)));

        Assert.Empty(result.Failures);
        Assert.True(RevitStandards.IsKeptIn(document));
        Assert.Equal(7.5, RevitStandards.Read(document).Text[TextRole.Heading].SizeMm);
        var type = document.GetElement(RevitStandards.TextType(document, TextRole.Heading))!;
        // Text size is stored in feet, and multiplying by 304.8 gives mm: 7.5 mm is about 0.0246
        // ft, which rounds back to 7.5. Bold is stored as the integer 1.
        Assert.Equal(("Tahoma", 7.5, 1), (type.get_Parameter(BuiltInParameter.TEXT_FONT)!.AsString(),
            Math.Round(type.get_Parameter(BuiltInParameter.TEXT_SIZE)!.AsDouble() * 304.8, 3), type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)!.AsInteger()));
        // The arrowhead parameter holds an element id, so the check resolves that element and
        // compares its name.
        Assert.Equal("Diagonal 3mm", document.GetElement(RevitStandards.DimensionType(document, DimensionRole.General)
            .get_Parameter(BuiltInParameter.DIM_LEADER_ARROWHEAD)!.AsElementId())!.Name);
        // The grid role was not edited, and after the apply it reads "Gap to Element".
        Assert.Equal("Gap to Element", RevitStandards.DimensionType(document, DimensionRole.Grid).get_Parameter(BuiltInParameter.DIM_WITNS_LINE_CNTRL_PARAM)!.AsValueString());
    }

    [Fact]
    public void InformationSavesTheTypeMarkOnTheTypeSoTheOtherWallOfThatTypeShowsIt()
    {
        var document = new Document();
        var walls = Walls(document);
        // The draft starts from the first wall's information; `Read` may return null, which the
        // `!` accepts.
        var draft = new InfoDraft(RevitInformationReader.Read(document, walls[0].Id)!);
        draft.Set("TypeMark", "W-EXT");
        draft.Set("TypeName", "Generic 200 exterior");

        using (var transaction = new Transaction(document, "ป้ายข้อมูล: บันทึก"))
        {
            transaction.Start();
            // `Request()` turns the draft's edits into the write request the writer applies.
            RevitInformationWriter.Apply(document, draft.Request());
            transaction.Commit();
        }

        var other = RevitInformationReader.Read(document, walls[1].Id)!;
        // The second wall shares the first wall's type, so the type-scoped mark and the new type
        // name show on it; its heading reads the type mark.
        Assert.Equal(("W-EXT", "Generic 200 exterior"), (other.Heading, other.TypeName));
        Assert.Equal(InfoScope.Type, other.Fields.Single(f => f.Key == "TypeMark").Scope);
        // The third wall uses the duplicated type, so the mark does not reach it.
        Assert.NotEqual("W-EXT", RevitInformationReader.Read(document, walls[2].Id)!.Heading);
    }

    [Fact]
    public void FamilyListShowsTheTypesIdentityDataAndWritesTypeMarksAndARename()
    {
        var document = new Document();
        Walls(document);
        var rows = FamilyList.Rows(new RevitFamilyReader(document).Types());
        // "Generic - 200mm" is the wall type the document starts with, and "Brick 100" is the copy
        // made by `Walls`.
        var (generic, brick) = (rows.Single(r => r.TypeName == "Generic - 200mm"), rows.Single(r => r.TypeName == "Brick 100"));
        Assert.All(rows, r => Assert.True(r.Values[ParameterKeys.TypeMark].Editable));

        // Edits address types by `TypeGlobalId` and a parameter key; the "type-name" key renames
        // the type.
        var plan = FamilyEditPlanner.Plan(new RevitFamilyReader(document).Types(),
        [
            new FamilyEdit(generic.TypeGlobalId, ParameterKeys.TypeMark, "W1"),
            new FamilyEdit(brick.TypeGlobalId, ParameterKeys.TypeComments, "อิฐมอญ"),
            new FamilyEdit(brick.TypeGlobalId, "type-name", "Brick 100 plastered"),
        ]);
        // `ChangeSet` is nullable on the plan; three edits are expected to give one with three
        // changes.
        ChangeSetResult result = Apply(document, plan.ChangeSet!);

        Assert.Equal(3, result.Applied);
        // The rows are keyed by type name after the rename, so two types sharing a name would make
        // `ToDictionary` throw.
        var after = FamilyList.Rows(new RevitFamilyReader(document).Types()).ToDictionary(r => r.TypeName);
        Assert.Equal("W1", after["Generic - 200mm"].Values[ParameterKeys.TypeMark].Text);
        // Looking up the comment under the new name shows that both the comment write and the
        // rename took effect.
        Assert.Equal("อิฐมอญ", after["Brick 100 plastered"].Values[ParameterKeys.TypeComments].Text);
    }

    [Fact]
    public void ProjectLibraryUsesAStoredProjectInThisFileWritingItsFieldsToProjectInformation()
    {
        var library = new FileProjectLibrary(Directory.CreateTempSubdirectory("library").FullName);
        // A null previous record makes this a first record, with a new identity and the current
        // time.
        var chosen = ProjectInfoRecord.Next(null, ProjectInfoValues.Empty with { ProjectName = "บ้าน A", ProjectCode = "A-1", ClientName = "คุณสมชาย" }, Guid.NewGuid(), DateTimeOffset.Now);
        library.Save(chosen);
        var document = new Document();
        var reader = new RevitModelReader(document);

        // The library must list exactly the one saved record, which is then adopted.
        var adopted = ProjectInfoRecord.AdoptedFrom(Assert.Single(library.List()), DateTimeOffset.Now);
        // The change set is built from the model's project-information id, the adopted record and
        // what the model holds now.
        ChangeSetResult result = Apply(document, ProjectInfoSync.BuildSaveChangeSet(reader.ProjectInfoGlobalId, adopted, reader.ReadProjectInfoFromModel()));

        Assert.Empty(result.Failures);
        var model = reader.ReadProjectInfoFromModel();
        Assert.Equal(("บ้าน A", "A-1", "คุณสมชาย"), (model.ProjectName, model.ProjectCode, model.ClientName));
        // The project code lands in the built-in `ProjectInformation.Number`.
        Assert.Equal("A-1", document.ProjectInformation.Number);
        Assert.Equal(chosen.ProjectIdentity, reader.ReadStoredProjectInfo()!.ProjectIdentity);
    }

    [Fact]
    public void PlanLegendDrawsATwoDTreeForEachStandingTreeAndHidesThePlanting()
    {
        var document = WithTemplates("Metric Generic Model.rft", "Metric Detail Item.rft");
        var plan = (ViewPlan)document.ActiveView!;
        // 4 × 3.28084 ft is 4 m; `Family` multiplies by `Ft`, so the box is 4000 mm across and
        // high.
        var palm = Family(document, "Palm", BuiltInCategory.OST_Planting, 4 * 3.28084);
        using (var transaction = new Transaction(document, "trees"))
        {
            transaction.Start();
            // Three palms are placed 30 ft apart along x at y = 20 ft.
            foreach (var x in new[] { 0.0, 30, 60 })
                document.Create.NewFamilyInstance(new XYZ(x, 20, 0), palm, All<Level>(document)[0], StructuralType.NonStructural);
            transaction.Commit();
        }
        // `Presets[2]` is the third preset, so at least three must exist.
        var theme = PlanTheme.Presets[2];

        var standing = PlanLegendPainter.Standing(document, plan);
        var jobs = new List<TreeJob>();
        foreach (var (centre, diameter) in standing.Select(spot => (spot.Centre, spot.DiameterM)))
            jobs.Add(new TreeJob(centre, TreeShapes.Mix(TreeShapes.All, centre.X, centre.Y), diameter, null));
        var sizes = jobs.Select(j => (j.Style, j.SizeM)).ToList();
        // The 2D tree families are made outside the transaction, from the (style, size) pairs,
        // before `Apply` places them.
        var symbols = PlanLegendPainter.Families(document, sizes, theme);
        int trees;
        using (var transaction = new Transaction(document, "Plan Legend: " + theme.Name))
        {
            transaction.Start();
            // Every `LegendPart` value is switched on, and `Apply` returns the number of trees
            // drawn.
            trees = PlanLegendPainter.Apply(document, plan, theme, Enum.GetValues<LegendPart>().ToHashSet(), jobs, symbols);
            transaction.Commit();
        }

        Assert.Equal((3, 3), (standing.Count, trees));
        Assert.True(plan.GetCategoryHidden(Category.GetCategory(document, BuiltInCategory.OST_Planting).Id));
        // Only view-owned instances are counted, the 2D trees; the model palms have no owner view.
        Assert.Equal(3, new FilteredElementCollector(document, plan.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Count(i => i.OwnerViewId == plan.Id));
        // `Applied` reads back which theme the plan now carries.
        Assert.Equal(theme.Name, PlanLegendPainter.Applied(document, plan, [])?.Name);
    }

    [Fact]
    public void PondMakesTheExistingAndFinishedGroundsFromTheTemplatesToposolidType()
    {
        // A 40 x 40 m survey on a 2 m grid, rising 0.8 m along X.
        var obj = new StringBuilder("# units: m\n# up: z\n");
        const int n = 21;
        for (var j = 0; j < n; j++)
            for (var i = 0; i < n; i++) obj.Append(FormattableString.Invariant($"v {i * 2} {j * 2} {165 + 0.04 * i}\n"));
        for (var j = 0; j + 1 < n; j++)
            for (var i = 0; i + 1 < n; i++) obj.Append($"f {j * n + i + 1} {j * n + i + 2} {j * n + i + n + 2}\nf {j * n + i + 1} {j * n + i + n + 2} {j * n + i + n + 1}\n");
        var ground = GroundFilter.Apply(HeightGrid.FromMesh(ObjTerrain.Read(new StringReader(obj.ToString())), 0.5), new GroundFilterSettings());
        // The pond is drawn as a 20 × 18 m rectangle inside the 40 m survey.
        List<PondPoint> drawn = [new(10, 10), new(30, 10), new(30, 28), new(10, 28)];
        var pond = PondDrawn.Design(drawn, PondPresets.Simple, PondEdge.Bottom);
        var result = PondCutFill.Compute(ground, pond, 0.5);
        var document = new Document();
        var (toInternal, level) = (RevitPond.ToInternal(document, false), All<Level>(document)[0]);

        Toposolid existing, finished;
        using (var transaction = new Transaction(document, "บ่อน้ำ: บ่อ 1"))
        {
            transaction.Start();
            // The existing ground is sampled at 2 m through the private session step and marked as
            // existing.
            existing = RevitPond.Make(document, Sample(ground, 2.0), toInternal,
                RevitPond.Type(document, "Existing Ground(ผิวดินเดิม)"), level, RevitPond.Mark("บ่อ 1", existing: true));
            var surface = PondSurface.Daylight(ground, pond, 2, 0.25);
            // Only points of the finished surface that fall inside the daylight surface are passed
            // on.
            finished = RevitPond.MakeWithin(document, surface, PondSurface.Points(result.Surface, pond, 2).Where(p => HeightGrid.Inside(surface, p.X, p.Y)).ToList(),
                toInternal, RevitPond.Type(document, "Finished Ground(ผิวดินใหม่)"), level, RevitPond.Mark("บ่อ 1", existing: false));
            RevitPond.SetVolumes(finished, result.Cut, result.Fill);
            RevitPond.Keep(finished, new PondRecord("บ่อ 1", PondEdge.Bottom, false, drawn, PondPresets.Simple));
            transaction.Commit();
        }

        Assert.True(result.Cut > 0);
        Assert.Equal(["Existing Ground(ผิวดินเดิม)", "Finished Ground(ผิวดินใหม่)"], new[] { existing, finished }.Select(t => document.GetElement(t.GetTypeId())!.Name));
        // `Made` must find exactly the finished toposolid by its mark name.
        Assert.Equal(finished.Id, Assert.Single(RevitPond.Made(document, "บ่อ 1", existing: false)).Id);
        Assert.Equal("บ่อ 1", RevitPond.Record(finished)?.Name);
    }

    [Fact]
    public void ContourSetsRangesOnTheDrawnGroundsTypeAndShowsTheToposolidsInThePlan()
    {
        var document = new Document();
        var plan = (ViewPlan)document.ActiveView!;
        var type = All<ToposolidType>(document)[0];
        var toposolids = Category.GetCategory(document, BuiltInCategory.OST_Toposolid).Id;
        using (var transaction = new Transaction(document, "ground"))
        {
            transaction.Start();
            // `P` turns metres into internal feet by dividing by 0.3048.
            XYZ P(double x, double y, double z) => new(x / 0.3048, y / 0.3048, z / 0.3048);
            Toposolid.Create(document, [P(0, 0, 2), P(30, 0, 4), P(30, 30, 6.5), P(0, 30, 3)], type.Id, All<Level>(document)[0].Id);
            // The category is hidden first so the assertion shows that `ShowContours` reveals it
            // again.
            plan.SetCategoryHidden(toposolids, true);
            transaction.Commit();
        }
        var settings = new ContourSettings(0.25, 1.0);

        using (var transaction = new Transaction(document, "Contour: เส้นชั้นความสูง"))
        {
            transaction.Start();
            // `Reach` is nullable and `.Value` throws when the type has no toposolids; here the
            // corners span 2 to 6.5 m.
            var (lowest, highest) = RevitContour.Reach(document, type.Id)!.Value;
            RevitContour.Apply(type, false, ContourRange.For(lowest, highest, settings)!.Value, settings);
            RevitContour.ShowContours(document, plan);
            transaction.Commit();
        }

        // The type ends with two contour setting items.
        Assert.Equal(2, type.GetContourSetting().GetContourSettingItems().Count);
        Assert.False(plan.GetCategoryHidden(toposolids));
    }

    [Fact]
    public async Task LibraryAssetListsTheTypesOfADownloadedFamilyThroughRevitsApiTurn()
    {
        // `RevitTask` is initialised first so that `BuildAsync` can run its work on the Revit API
        // turn.
        RevitTask.Initialize();
        var document = WithTemplates("Metric Generic Model.rft");
        var family = document.Application.NewFamilyDocument(Path.Combine(document.Application.FamilyTemplatePath, "Metric Generic Model.rft"));
        using (var transaction = new Transaction(family, "types"))
        {
            transaction.Start();
            // The current type is renamed and a second type is added, so the saved file holds
            // exactly two types.
            family.FamilyManager.RenameCurrentType("600 x 600");
            family.FamilyManager.NewType("900 x 600");
            transaction.Commit();
        }
        var rfa = Path.Combine(Directory.CreateTempSubdirectory("library").FullName, "Table.rfa");
        family.SaveAs(rfa);
        // A random large id gives the cache file a name unlikely to clash with an earlier run.
        var table = new CatalogFamily(Random.Shared.Next(1_000_000, int.MaxValue), "Table", null, null, default, 1, null, null, "Table.rfa", 0, "", null, null);
        IFamilyTypeIndex index = new FamilyTypeIndex();

        try
        {
            var built = index.BuildAsync(table, rfa);
            // The task has already finished when it is returned, and this is checked before it is
            // awaited.
            Assert.True(built.IsCompleted);
            await built;
            Assert.Equal(["600 x 600", "900 x 600"], index.Read(table));
        }
        finally
        {
            // The cache file is deleted in `finally`, so it is removed even when an assertion
            // fails.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBTALIX", "Revit",
                "online-families", "family-types", $"{table.Id}-v1.json"));
        }
    }
}
