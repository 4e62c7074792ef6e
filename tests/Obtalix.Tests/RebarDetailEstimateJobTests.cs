using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Cleanup;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Xunit;
using Xunit.Abstractions;

namespace Obtalix.Tests;

/// <summary>The rebar, detail, site, view and estimate jobs, each through the steps its command runs
/// below its window, on a stand-in document; then what landed is read back.</summary>
public class RebarDetailEstimateJobTests(ITestOutputHelper output)
{
    const double Ft = 304.8;

    static XYZ P(double x, double y, double z = 0) => new(x / Ft, y / Ft, z / Ft);

    static Document Project(out Level level)
    {
        var doc = new Document();
        level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
        using var t = new Transaction(doc, "bar types");
        t.Start();
        foreach (var (name, d) in new[] { ("DB10", 10.0), ("DB12", 12.0), ("DB16", 16.0), ("DB20", 20.0), ("RB6", 6.0), ("RB9", 9.0) })
        {
            var type = RebarBarType.Create(doc);
            type.Name = name;
            type.BarNominalDiameter = type.BarModelDiameter = d / Ft;
            type.StandardBendDiameter = type.StandardHookBendDiameter = 6 * d / Ft;
            type.StirrupTieBendDiameter = 4 * d / Ft;
        }
        t.Commit();
        return doc;
    }

    static Floor Slab(Document doc, Level level, double x0, double x1, bool structural)
    {
        var loop = new CurveLoop();
        XYZ[] c = [P(x0, 0), P(x1, 0), P(x1, 4000), P(x0, 4000)];
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
        var type = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).FirstElementId();
        return Floor.Create(doc, [loop], type, level.Id, structural, null, 0);
    }

    [Fact]
    public void SlabRebarOfEachKindPutsAreaReinforcementOnTwoStructuralFloorsAndRefusesANonStructuralOne()
    {
        BuiltInParameter[] layers = [BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2,
            BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2];
        foreach (var kind in new[] { SbKind.OnBeams, SbKind.OnGround, SbKind.Topping, SbKind.Cantilever })
        {
            var doc = Project(out var level);
            using var t = new Transaction(doc, "slab");
            t.Start();
            Floor[] floors = [Slab(doc, level, 0, 6000, true), Slab(doc, level, 8000, 11000, true), Slab(doc, level, 13000, 15000, false)];
            var settings = new SlabRebarSettings([SbType.Default("S1", kind)]);
            Assert.False(RebarHostData.IsValidHost(floors[2]));
            foreach (var floor in floors[..2])
            {
                var read = RevitSlabRebar.ReadFloor(floor)!;
                var plan = SlabRebarPlanner.Plan(read.Bays, read.Bays.ToDictionary(b => b.No, _ => "S1"), settings, read.Outline, read.Holes, read.CoverSide);
                RevitSlabRebar.Make(read, plan, settings);
                RevitRebarHosts.Write(floor, HostRebarSettings.Of("slab", kind.ToString(), settings, "S1"));

                var area = Assert.Single(RevitSlabRebar.Owned(floor));
                int top = kind == SbKind.Cantilever ? 1 : 0;
                Assert.Equal([top, top, 1, 1], layers.Select(p => area.get_Parameter(p)!.AsInteger()));
                Assert.Equal(kind == SbKind.Topping, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_ADDL_BOTTOM_OFFSET)?.AsDouble() > 0);
                Assert.Equal(kind.ToString(), RevitRebarHosts.Read(floor)!.Kind);
            }
            t.Commit();
        }
    }

    static Wall Wall(Document doc, Level level, XYZ a, XYZ b, double heightMm = 3000, bool structural = false) =>
        Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(a, b), new FilteredElementCollector(doc).OfClass(typeof(WallType)).FirstElementId(),
            level.Id, heightMm / Ft, 0, false, structural);

    [Fact]
    public void WallRebarTicksStructuralAndPutsAreaReinforcementAndBarsInTwoWallsAndRefusesAnUnknownTypeMark()
    {
        var doc = Project(out var level);
        using var t = new Transaction(doc, "wall");
        t.Start();
        Wall[] walls = [Wall(doc, level, P(0, 0), P(4000, 0), structural: true), Wall(doc, level, P(0, 3000), P(6000, 3000))];
        var settings = WallRebarSettings.Default;
        foreach (var wall in walls)
        {
            var read = RevitWallRebar.ReadWall(wall);
            if (!RebarHostData.IsValidHost(wall)) wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)!.Set(1);
            var (made, notes) = RevitWallRebar.Make(read, WallRebarPlanner.Plan(read.Plan, "W1", settings), settings);
            RevitRebarHosts.Write(wall, HostRebarSettings.Of("wall", null, settings, "W1"));

            Assert.Empty(notes);
            Assert.True(RebarHostData.IsValidHost(wall));
            Assert.Equal(["AreaReinforcement", "Rebar", "Rebar", "Rebar"], made.Select(i => doc.GetElement(i)!.GetType().Name));
            Assert.Equal(made.Order(), RevitWallRebar.Owned(wall).Select(e => e.Id).Order());
            var kept = RevitRebarHosts.Read(wall)!;
            Assert.Equal(("wall", "W1"), (kept.Tool, kept.Selected));
            Assert.NotNull(kept.Read<WallRebarSettings>());
        }
        var unknown = WallRebarPlanner.Plan(RevitWallRebar.ReadWall(walls[0]).Plan, "W9", settings);
        Assert.Empty(unknown.Areas);
        Assert.Equal(["ไม่มีชนิดผนัง W9"], unknown.Notes);
        t.Commit();
    }

    static readonly DateTimeOffset Now = new(2025, 1, 15, 9, 0, 0, TimeSpan.FromHours(7));

    [Fact]
    public void CleanupDeletesTheViewsOffSheetsAndKeepsThoseOnThem()
    {
        var doc = new Document();
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First();
        var types = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
        using (var t = new Transaction(doc, "views"))
        {
            t.Start();
            View Named(View v, string name) { v.Name = name; return v; }
            var floorPlan = types.First(v => v.ViewFamily == ViewFamily.FloorPlan).Id;
            var drafting = types.First(v => v.ViewFamily == ViewFamily.Drafting).Id;
            var onSheet = Named(ViewPlan.Create(doc, floorPlan, level.Id), "Plan A");
            Named(ViewPlan.Create(doc, floorPlan, level.Id), "Working");
            Named(ViewDrafting.Create(doc, drafting), "Old detail");
            var detail = Named(ViewDrafting.Create(doc, drafting), "Detail A");
            var sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
            Viewport.Create(doc, sheet.Id, onSheet.Id, XYZ.Zero);
            Viewport.Create(doc, sheet.Id, detail.Id, new XYZ(1, 1, 0));
            t.Commit();
        }
        var open = new List<ElementId> { doc.ActiveView!.Id };
        var kept = new HashSet<string>();

        var approved = CleanupPlanner.Plan(RevitCleanupReader.Read(doc, open, kept, CleanupProgress.None, true), kept);
        var plan = CleanupPlanner.Plan(RevitCleanupReader.Read(doc, open, kept, CleanupProgress.None, false), kept);
        CleanupOutcome outcome;
        using (var group = new TransactionGroup(doc, "cleanup"))
        {
            group.Start();
            outcome = RevitCleanup.Apply(doc, CleanupApproval.Reconcile(approved, plan), plan.Keep.Select(i => i.Id), CleanupProgress.None);
            group.Assimilate();
        }

        Assert.Null(outcome.RolledBack);
        var left = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).Select(v => v.Name).ToList();
        Assert.Contains("Plan A", left);
        Assert.Contains("Detail A", left);
        Assert.DoesNotContain("Working", left);
        Assert.DoesNotContain("Old detail", left);
    }

    /// <summary>A saved model: two walls (4 m and 5 m, 3 m high) and one 4 x 5 m floor.</summary>
    static Document SavedModel(string folder)
    {
        var doc = new Document();
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            Wall(doc, level, P(0, 0), P(4000, 0));
            Wall(doc, level, P(4000, 0), P(4000, 5000));
            Slab(doc, level, 0, 5000, false);
            t.Commit();
        }
        doc.SaveAs(Path.Combine(folder, "House.rvt"));
        return doc;
    }

    static ModelScan ScanAndKeep(Document doc)
    {
        var (read, skipped) = RevitScanReader.Read(doc);
        using (var store = EstimateStore.Open(EstimateStore.PathFor(doc.PathName), RevitScanReader.ProjectId(doc), Now))
            store.SaveScan(read, skipped, Now);
        using var reopened = EstimateStore.Open(EstimateStore.PathFor(doc.PathName), RevitScanReader.ProjectId(doc), Now);
        return reopened.LatestScan()!;
    }

    [Fact]
    public void QuantityTakesOffLengthsAreasAndVolumesOfAKeptScanAndRefusesABrokenFormula()
    {
        var folder = Directory.CreateTempSubdirectory("obtalix-qty").FullName;
        var scan = ScanAndKeep(SavedModel(folder));
        using var library = LibraryStore.Open(LibraryStore.PathIn(folder), Now);
        var rules = library.QuantityRules();

        var categories = QuantityTakeoff.Compute(scan, rules);
        double Total(ScanCategory category, string code)
        {
            var c = categories.Single(c => c.Category.Key == category);
            return c.Totals[c.Rules.ToList().FindIndex(r => r.Code == code)]!.Value;
        }

        Assert.Equal(9, Total(ScanCategory.Walls, "QTY-WALL-LENGTH"), 6);
        Assert.Equal(27, Total(ScanCategory.Walls, "QTY-WALL-NET-AREA"), 6);
        Assert.Equal(5.4, Total(ScanCategory.Walls, "QTY-WALL-VOLUME"), 6);
        Assert.Equal(20, Total(ScanCategory.Floors, "QTY-FLOOR-AREA"), 6);
        Assert.NotNull(QuantityRules.Validate(rules[0] with { Formula = "LENGTH * (" }, rules));
    }

    [Fact]
    public void EstimateLibraryKeepsARetiredWbsCodeAUniFormatLinkAndADeactivatedCostItemAcrossAReopen()
    {
        var path = LibraryStore.PathIn(Directory.CreateTempSubdirectory("obtalix-lib").FullName);
        string added, second, code, linked;
        CostItem brick, mortar;
        using (var store = LibraryStore.Open(path, Now))
        {
            // WBS: two new codes under a heading, the first retired; a nameless one refused.
            var all = store.Wbs();
            var parent = all.First(w => Wbs.Level(w.Code) == 1).Code;
            added = Wbs.NextChild(parent, all.Select(w => w.Code))!;
            Assert.NotNull(Wbs.Problem(added, "  ", all.ToList(), null));
            store.SaveWbs(new WbsCode(added, "งานทดสอบ", "ตร.ม.", ""), Now);
            second = Wbs.NextChild(parent, store.Wbs().Select(w => w.Code))!;
            store.SaveWbs(new WbsCode(second, "งานทดสอบ 2", "ม.", ""), Now);
            store.SetWbsActive(added, false, Now);

            // UniFormat: a code linked to the new WBS code; a WBS code the library lacks is not offered.
            var draft = new LinkDraft(store.AllUniFormats(), store.UniFormatWbs(), store.Wbs());
            code = store.AllUniFormats().First(c => c.Level >= 3).Code;
            linked = second;
            Assert.Null(draft.WbsOf("99999999"));
            draft.Add(code, linked);
            store.SaveUniFormatWbs(draft.Links);

            // Cost: two items added, one repriced, the other deactivated.
            var master = store.MasterFormats().First().Code;
            var brand = store.Brands().First().Code;
            brick = store.AddCost(new CostItem("", "อิฐมอญ", "ก้อน", 1.5m, 0.5m, null, "", "", "", [], "test"), master, brand, Now);
            mortar = store.AddCost(new CostItem("", "ปูนฉาบ", "ถุง", 120m, 0m, null, "", "", "", [], "test"), master, brand, Now);
            store.SaveCost(brick with { MatRate = 1.8m }, Now);
            store.SetCostActive(mortar.Code, false, Now);
        }

        using var reopened = LibraryStore.Open(path, Now);
        var wbs = reopened.Wbs().ToDictionary(w => w.Code);
        Assert.Equal((false, true), (wbs[added].Active, wbs[second].Active));
        Assert.Contains(linked, reopened.UniFormatWbs()[code]);
        var costs = reopened.Costs().ToDictionary(c => c.Code);
        Assert.Equal(1.8m, costs[brick.Code].MatRate);
        Assert.False(costs[mortar.Code].Active);
    }

    [Fact]
    public void RecipeSavedOnTheWallsCodePricesTheWallsInTheBoqAfterAReopen()
    {
        var folder = Directory.CreateTempSubdirectory("obtalix-recipe").FullName;
        var scan = ScanAndKeep(SavedModel(folder));
        var path = LibraryStore.PathIn(folder);
        string code;
        CostItem brick;
        using (var library = LibraryStore.Open(path, Now))
        {
            var wall = BoqTypes.From(QuantityTakeoff.Compute(scan, library.QuantityRules()), scan).First(t => t.Category == ScanCategory.Walls);
            code = ModelBoq.ObtalixCodeOf(wall.Category, wall.FamilyName, wall.TypeName, wall.ModelCode, library.AllUniFormats()).Code;
            brick = library.AddCost(new CostItem("", "อิฐทดสอบ", "m²", 100m, 50m, null, "", "", "", [], "test"),
                library.MasterFormats().First().Code, library.Brands().First().Code, Now);
            library.SaveRecipe(code, [new RecipeItem("1", "ก่ออิฐ", library.Wbs().Last(w => w.Active).Code, RecipeBase.Area, 1m, "m²", brick.Code, 0m, Main: true)]);
        }

        using var reopened = LibraryStore.Open(path, Now);
        var rules = reopened.QuantityRules();
        var boq = ModelBoq.Build(BoqTypes.From(QuantityTakeoff.Compute(scan, rules), scan), rules, reopened.Recipes(), reopened.AllUniFormats(),
            reopened.UniFormatWbs(), reopened.Wbs(), reopened.Costs(), codePrimaries: reopened.UniFormatPrimaries());

        var line = boq.Headings.SelectMany(h => h.Assemblies).Where(a => a.Code == code).SelectMany(a => a.Lines).Single(l => l.CostCode == brick.Code);
        Assert.Equal(27m, line.Qty); // the walls' net area, 9 m x 3 m
        Assert.Equal((2700m, 1350m), (line.Money.Mat, line.Money.Lab));
    }

    [Fact]
    public void AssemblyCodeLibraryLoadsIntoTheProjectTableAndAFileThatIsNoTableIsRefused()
    {
        var folder = Directory.CreateTempSubdirectory("obtalix-codes").FullName;
        var doc = SavedModel(folder);
        using var library = LibraryStore.Open(LibraryStore.PathIn(folder), Now);
        var rows = UniFormatFile.Rows(library.UniFormats(), RevitReadinessReader.CategoryId);
        var path = Path.Combine(folder, "OBTALIX_ThaiUniFormat.txt");
        File.WriteAllText(path, UniFormatFile.Write(rows), UniFormatFile.Encoding);

        Assert.Null(RevitAssemblyCodeWriter.LoadProjectTable(doc, path));
        var table = RevitAssemblyCodeWriter.ReadProjectTable(doc);
        Assert.Equal(path, table.Path);
        Assert.Equal(rows.Select(r => r.Code), table.Rows.Select(r => r.Code));

        var bad = Path.Combine(folder, "bad.txt");
        File.WriteAllText(bad, "not a table\r\n");
        Assert.NotNull(RevitAssemblyCodeWriter.LoadProjectTable(doc, bad));
        Assert.Equal(rows.Count, RevitAssemblyCodeWriter.ReadProjectTable(doc).Rows.Count);
    }
}
