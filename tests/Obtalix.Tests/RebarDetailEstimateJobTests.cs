/*
 * Runs the structural, drawing and estimate commands through the steps below their windows, on
 * Revit documents from StandInModel, then reads back what landed. Shared helpers build the
 * fixtures. Project gives a level and six bar types; Slab, Column and Beam place hosts; Family
 * loads a box family made through Rfa. Reinforced gives a column with the column job's bars, a
 * bare column and a beam with the beam job's bars. The estimate tests share SavedModel and
 * ScanAndKeep, so their takeoff, library and BOQ checks start from the same two walls and one
 * floor.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Cleanup;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Core.Colorizer;
using Obtalix.Core.Rebar;
using Obtalix.Core.Views;
using Obtalix.Revit.App.Commands;
using Obtalix.Revit.Adapter;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

/// <summary>The rebar, detail, site, view and estimate jobs, each through the steps its command runs
/// below its window, on a stand-in document; then what landed is read back.</summary>
public class RebarDetailEstimateJobTests
{
    /// <summary>
    /// A fresh document with Level 1 and the bar types DB10 to DB20, RB6 and RB9, each with its
    /// diameter in mm. The transaction is committed before returning, so callers can open their
    /// own.
    /// </summary>
    static Document Project(out Level level)
    {
        var doc = new Document();
        level = Level1(doc);
        using var t = new Transaction(doc, "bar types");
        t.Start();
        BarTypes(doc, ("DB10", 10.0), ("DB12", 12.0), ("DB16", 16.0), ("DB20", 20.0), ("RB6", 6.0), ("RB9", 9.0));
        t.Commit();
        return doc;
    }

    static Floor Slab(Document doc, Level level, double x0, double x1, bool structural)
    {
        var loop = new CurveLoop();
        // A rectangle from x0 to x1 by 0 to 4000 mm; the modulo closes the loop from the fourth
        // corner back to the first.
        XYZ[] c = [Mm(x0, 0), Mm(x1, 0), Mm(x1, 4000), Mm(x0, 4000)];
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
        var type = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).FirstElementId();
        // The structural flag decides whether the floor can host rebar; the non-structural slab in
        // the first test fails IsValidHost.
        return Floor.Create(doc, [loop], type, level.Id, structural, null, 0);
    }

    [Fact]
    public void SlabRebarOfEachKindPutsAreaReinforcementOnTwoStructuralFloorsAndRefusesANonStructuralOne()
    {
        // The four layer switches, read in the order top direction 1, top direction 2, bottom
        // direction 1, bottom direction 2.
        BuiltInParameter[] layers = [BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2,
            BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2];
        foreach (var kind in new[] { SbKind.OnBeams, SbKind.OnGround, SbKind.Topping, SbKind.Cantilever })
        {
            // Each kind gets its own document, so Owned below sees only the area reinforcement
            // made for that kind.
            var doc = Project(out var level);
            using var t = new Transaction(doc, "slab");
            t.Start();
            // Three floors; the third is 2000 mm wide and non-structural, and it is only checked,
            // never planned.
            Floor[] floors = [Slab(doc, level, 0, 6000, true), Slab(doc, level, 8000, 11000, true), Slab(doc, level, 13000, 15000, false)];
            var settings = new SlabRebarSettings([SbType.Default("S1", kind)]);
            Assert.False(RebarHostData.IsValidHost(floors[2]));
            foreach (var floor in floors[..2])
            {
                var read = RevitSlabRebar.ReadFloor(floor)!;
                // Every bay read from the floor is assigned type S1.
                var plan = SlabRebarPlanner.Plan(read.Bays, read.Bays.ToDictionary(b => b.No, _ => "S1"), settings, read.Outline, read.Holes, read.CoverSide);
                RevitSlabRebar.Make(read, plan, settings);
                // The settings are stored on the floor so that Read can later return the kind it
                // was built with.
                RevitRebarHosts.Write(floor, HostRebarSettings.Of("slab", kind.ToString(), settings, "S1"));

                var area = Assert.Single(RevitSlabRebar.Owned(floor));
                // Cantilever turns both top layers on; the other kinds leave them off, and every
                // kind has both bottom layers on. So OnBeams gives [0,0,1,1] and Cantilever gives
                // [1,1,1,1].
                int top = kind == SbKind.Cantilever ? 1 : 0;
                Assert.Equal([top, top, 1, 1], layers.Select(p => area.get_Parameter(p)!.AsInteger()));
                // Only Topping sets a positive additional bottom offset; a missing parameter gives
                // null, which compares as false.
                Assert.Equal(kind == SbKind.Topping, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_ADDL_BOTTOM_OFFSET)?.AsDouble() > 0);
                Assert.Equal(kind.ToString(), RevitRebarHosts.Read(floor)!.Kind);
            }
            t.Commit();
        }
    }

    [Fact]
    public void SlabRebarRunsACantileversMainBarsAwayFromItsBeamOnEitherSide()
    {
        var settings = new SlabRebarSettings([SbType.Default("S1", SbKind.Cantilever)]);
        // A 1.5 m cantilever out of a beam on its left, and its mirror out of a beam on its right.
        SbBay[] bays = [new(1, 0, 0, 1500, 4000, SbEdge.Beam, SbEdge.Free, SbEdge.Free, SbEdge.Free, LeftBeam: new SbSide(0, 200, 500)),
            new(2, 0, 0, 1500, 4000, SbEdge.Free, SbEdge.Beam, SbEdge.Free, SbEdge.Free, RightBeam: new SbSide(1500, 200, 500))];
        foreach (var bay in bays)
            Assert.True(Assert.Single(SlabRebarPlanner.Plan([bay], new Dictionary<int, string> { [bay.No] = "S1" }, settings).Areas, a => a.Role == "main").MajorAlongX);
    }

    [Fact]
    public void WallRebarTicksStructuralAndPutsAreaReinforcementAndBarsInTwoWallsAndRefusesAnUnknownTypeMark()
    {
        var doc = Project(out var level);
        using var t = new Transaction(doc, "wall");
        t.Start();
        // The first wall is structural; the second is not, and it is ticked structural before
        // Make.
        Wall[] walls = [Wall(doc, 0, 0, 4000, 0, structural: true), Wall(doc, 0, 3000, 6000, 3000)];
        var settings = WallRebarSettings.Default;
        foreach (var wall in walls)
        {
            var read = RevitWallRebar.ReadWall(wall);
            if (!RebarHostData.IsValidHost(wall)) wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)!.Set(1);
            var (made, notes) = RevitWallRebar.Make(read, WallRebarPlanner.Plan(read.Plan, "W1", settings), settings);
            RevitRebarHosts.Write(wall, HostRebarSettings.Of("wall", null, settings, "W1"));

            Assert.Empty(notes);
            Assert.True(RebarHostData.IsValidHost(wall));
            // Each wall gets one area reinforcement and three Rebar sets, in that order.
            Assert.Equal(["AreaReinforcement", "Rebar", "Rebar", "Rebar"], made.Select(i => doc.GetElement(i)!.GetType().Name));
            // Owned returns exactly the ids Make reported, order aside.
            Assert.Equal(made.Order(), RevitWallRebar.Owned(wall).Select(e => e.Id).Order());
            var kept = RevitRebarHosts.Read(wall)!;
            Assert.Equal(("wall", "W1"), (kept.Tool, kept.Selected));
            Assert.NotNull(kept.Read<WallRebarSettings>());
        }
        // W9 is not a type in the default settings, so the plan has no areas and a single note
        // naming W9.
        var unknown = WallRebarPlanner.Plan(RevitWallRebar.ReadWall(walls[0]).Plan, "W9", settings);
        Assert.Empty(unknown.Areas);
        Assert.Equal(["ไม่มีชนิดผนัง W9"], unknown.Notes);
        t.Commit();
    }

    /// <summary>
    /// A fixed timestamp with a +7 hour offset, used for every library write below.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 1, 15, 9, 0, 0, TimeSpan.FromHours(7));

    [Fact]
    public void CleanupDeletesTheViewsOffSheetsAndKeepsThoseOnThem()
    {
        var doc = new Document();
        // The fresh document already holds a level, which the floor plans are placed on.
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First();
        var types = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
        using (var t = new Transaction(doc, "views"))
        {
            t.Start();
            View Named(View v, string name) { v.Name = name; return v; }
            var floorPlan = types.First(v => v.ViewFamily == ViewFamily.FloorPlan).Id;
            var drafting = types.First(v => v.ViewFamily == ViewFamily.Drafting).Id;
            // Plan A and Detail A go onto a sheet through viewports; Working and Old detail are
            // left off every sheet.
            var onSheet = Named(ViewPlan.Create(doc, floorPlan, level.Id), "Plan A");
            Named(ViewPlan.Create(doc, floorPlan, level.Id), "Working");
            Named(ViewDrafting.Create(doc, drafting), "Old detail");
            var detail = Named(ViewDrafting.Create(doc, drafting), "Detail A");
            var sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
            Viewport.Create(doc, sheet.Id, onSheet.Id, XYZ.Zero);
            Viewport.Create(doc, sheet.Id, detail.Id, new XYZ(1, 1, 0));
            t.Commit();
        }
        // Only the active view is counted as open, and no names are marked as kept.
        var open = new List<ElementId> { doc.ActiveView!.Id };
        var kept = new HashSet<string>();

        // The two reads differ only in their last flag. The first plan serves as the approved one,
        // and the second as the current plan that Reconcile checks it against.
        var approved = CleanupPlanner.Plan(RevitCleanupReader.Read(doc, open, kept, CleanupProgress.None, true), kept);
        var plan = CleanupPlanner.Plan(RevitCleanupReader.Read(doc, open, kept, CleanupProgress.None, false), kept);
        CleanupOutcome outcome;
        // Assimilate merges the cleanup's transactions into one undo step.
        using (var group = new TransactionGroup(doc, "cleanup"))
        {
            group.Start();
            outcome = RevitCleanup.Apply(doc, CleanupApproval.Reconcile(approved, plan), plan.Keep.Select(i => i.Id), CleanupProgress.None);
            group.Assimilate();
        }

        // A null RolledBack means no step of the cleanup was undone.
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
        var level = Level1(doc);
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            // Walls of 4000 and 5000 mm meet at (4000, 0), and the floor spans 5000 by 4000 mm.
            Wall(doc, 0, 0, 4000, 0);
            Wall(doc, 4000, 0, 4000, 5000);
            Slab(doc, level, 0, 5000, false);
            t.Commit();
        }
        // Saving gives the document a path, next to which ScanModelCommand keeps its scan.
        doc.SaveAs(Path.Combine(folder, "House.rvt"));
        return doc;
    }

    /// <summary>The Quantity command's baseline: the model scanned and kept beside it, then its latest kept scan.</summary>
    static ModelScan ScanAndKeep(Document doc)
    {
        // The scan must report Kept; only then does Latest return the stored scan used as the
        // baseline.
        Assert.True(ScanModelCommand.Scan(doc, "House").Kept);
        return ScanModelCommand.Latest(doc)!.Scan;
    }

    [Fact]
    public void QuantityTakesOffLengthsAreasAndVolumesOfAKeptScanAndRefusesABrokenFormula()
    {
        var folder = Folder("qty");
        var scan = ScanAndKeep(SavedModel(folder));
        using var library = LibraryStore.Open(LibraryStore.PathIn(folder), Now);
        var rules = library.QuantityRules();

        var categories = QuantityTakeoff.Compute(scan, rules);
        // Totals line up by index with the category's Rules, so the rule's position gives its
        // total.
        double Total(ScanCategory category, string code)
        {
            var c = categories.Single(c => c.Category.Key == category);
            return c.Totals[c.Rules.ToList().FindIndex(r => r.Code == code)]!.Value;
        }

        // Length is 4 + 5 = 9 m, and net area is 9 m × 3 m = 27 m². The volume 5.4 m³ is 27 m²
        // times a thickness of 0.2 m.
        Assert.Equal(9, Total(ScanCategory.Walls, "QTY-WALL-LENGTH"), 6);
        Assert.Equal(27, Total(ScanCategory.Walls, "QTY-WALL-NET-AREA"), 6);
        Assert.Equal(5.4, Total(ScanCategory.Walls, "QTY-WALL-VOLUME"), 6);
        // The floor's area is 5 m × 4 m = 20 m².
        Assert.Equal(20, Total(ScanCategory.Floors, "QTY-FLOOR-AREA"), 6);
        // An unbalanced bracket makes Validate return a problem rather than null.
        Assert.NotNull(QuantityRules.Validate(rules[0] with { Formula = "LENGTH * (" }, rules));
    }

    [Fact]
    public void EstimateLibraryKeepsARetiredWbsCodeAUniFormatLinkAndADeactivatedCostItemAcrossAReopen()
    {
        var path = LibraryStore.PathIn(Folder("lib"));
        string added, second, code;
        CostItem brick, mortar;
        using (var store = LibraryStore.Open(path, Now))
        {
            // WBS: two new codes under a heading, the first retired; a nameless one refused.
            var all = store.Wbs();
            // The parent is the first heading whose code sits at WBS level 1.
            var parent = all.First(w => Wbs.Level(w.Code) == 1).Code;
            added = Wbs.NextChild(parent, all.Select(w => w.Code))!;
            // A name of only spaces is reported as a problem before anything is saved.
            Assert.NotNull(Wbs.Problem(added, "  ", all.ToList(), null));
            store.SaveWbs(new WbsCode(added, "งานทดสอบ", "ตร.ม.", ""), Now);
            // NextChild is asked again after the first save, so the second code differs from the
            // first.
            second = Wbs.NextChild(parent, store.Wbs().Select(w => w.Code))!;
            store.SaveWbs(new WbsCode(second, "งานทดสอบ 2", "ม.", ""), Now);
            store.SetWbsActive(added, false, Now);

            // UniFormat: a code linked to the new WBS code; a WBS code the library lacks is not offered.
            var draft = new LinkDraft(store.AllUniFormats(), store.UniFormatWbs(), store.Wbs());
            // The first UniFormat code at level 3 or deeper is the one linked below.
            code = store.AllUniFormats().First(c => c.Level >= 3).Code;
            // A WBS code absent from the library gives no entry in the draft.
            Assert.Null(draft.WbsOf("99999999"));
            draft.Add(code, second);
            store.SaveUniFormatWbs(draft.Links);

            // Cost: two items added, one repriced, the other deactivated.
            var master = store.MasterFormats().First().Code;
            var brand = store.Brands().First().Code;
            // An empty code lets AddCost assign one; the returned item carries it for the later
            // lookups.
            brick = store.AddCost(new CostItem("", "อิฐมอญ", "ก้อน", 1.5m, 0.5m, null, "", "", "", [], "test"), master, brand, Now);
            mortar = store.AddCost(new CostItem("", "ปูนฉาบ", "ถุง", 120m, 0m, null, "", "", "", [], "test"), master, brand, Now);
            // The brick's material rate goes from 1.5 to 1.8.
            store.SaveCost(brick with { MatRate = 1.8m }, Now);
            store.SetCostActive(mortar.Code, false, Now);
        }

        // Reopening the same path checks that the retirement, the link, the reprice and the
        // deactivation were all persisted.
        using var reopened = LibraryStore.Open(path, Now);
        var wbs = reopened.Wbs().ToDictionary(w => w.Code);
        Assert.Equal((false, true), (wbs[added].Active, wbs[second].Active));
        Assert.Contains(second, reopened.UniFormatWbs()[code]);
        var costs = reopened.Costs().ToDictionary(c => c.Code);
        Assert.Equal(1.8m, costs[brick.Code].MatRate);
        Assert.False(costs[mortar.Code].Active);
    }

    [Fact]
    public void RecipeSavedOnTheWallsCodePricesTheWallsInTheBoqAfterAReopen()
    {
        var folder = Folder("recipe");
        var scan = ScanAndKeep(SavedModel(folder));
        var path = LibraryStore.PathIn(folder);
        string code;
        CostItem brick;
        using (var library = LibraryStore.Open(path, Now))
        {
            // The walls' BOQ type comes from the takeoff of the kept scan.
            var wall = BoqTypes.From(QuantityTakeoff.Compute(scan, library.QuantityRules()), scan).First(t => t.Category == ScanCategory.Walls);
            // The Obtalix code of that wall type is the code the recipe is saved under.
            code = ModelBoq.ObtalixCodeOf(wall.Category, wall.FamilyName, wall.TypeName, wall.ModelCode, library.AllUniFormats()).Code;
            brick = library.AddCost(new CostItem("", "อิฐทดสอบ", "m²", 100m, 50m, null, "", "", "", [], "test"),
                library.MasterFormats().First().Code, library.Brands().First().Code, Now);
            // One main line priced by area with factor 1, using the brick cost item and the last
            // active WBS code.
            library.SaveRecipe(code, [new RecipeItem("1", "ก่ออิฐ", library.Wbs().Last(w => w.Active).Code, RecipeBase.Area, 1m, "m²", brick.Code, 0m, Main: true)]);
        }

        using var reopened = LibraryStore.Open(path, Now);
        var rules = reopened.QuantityRules();
        var boq = ModelBoq.Build(BoqTypes.From(QuantityTakeoff.Compute(scan, rules), scan), rules, reopened.Recipes(), reopened.AllUniFormats(),
            reopened.UniFormatWbs(), reopened.Wbs(), reopened.Costs(), codePrimaries: reopened.UniFormatPrimaries());

        var line = boq.Headings.SelectMany(h => h.Assemblies).Where(a => a.Code == code).SelectMany(a => a.Lines).Single(l => l.CostCode == brick.Code);
        Assert.Equal(27m, line.Qty); // the walls' net area, 9 m x 3 m
        // 27 m² × 100 gives 2700 for material, and 27 m² × 50 gives 1350 for labour.
        Assert.Equal((2700m, 1350m), (line.Money.Mat, line.Money.Lab));
    }

    [Fact]
    public void AssemblyCodeLibraryLoadsIntoTheProjectTableAndAFileThatIsNoTableIsRefused()
    {
        var folder = Folder("codes");
        var doc = SavedModel(folder);
        using var library = LibraryStore.Open(LibraryStore.PathIn(folder), Now);
        var rows = UniFormatFile.Rows(library.UniFormats(), RevitReadinessReader.CategoryId);
        var path = Path.Combine(folder, "OBTALIX_ThaiUniFormat.txt");
        // The table is written in the encoding UniFormatFile declares, so that the writer can read
        // it back.
        File.WriteAllText(path, UniFormatFile.Write(rows), UniFormatFile.Encoding);

        // A null result means the table loaded without a problem.
        Assert.Null(RevitAssemblyCodeWriter.LoadProjectTable(doc, path));
        var table = RevitAssemblyCodeWriter.ReadProjectTable(doc);
        Assert.Equal(path, table.Path);
        Assert.Equal(rows.Select(r => r.Code), table.Rows.Select(r => r.Code));

        var bad = Path.Combine(folder, "bad.txt");
        File.WriteAllText(bad, "not a table\r\n");
        // A file that is no table is refused with a message, and the project keeps the earlier
        // table with its row count unchanged.
        Assert.NotNull(RevitAssemblyCodeWriter.LoadProjectTable(doc, bad));
        Assert.Equal(rows.Count, RevitAssemblyCodeWriter.ReadProjectTable(doc).Rows.Count);
    }

    /// <summary>A family the add-in ships, made through the stand-in's family document as the host's
    /// part: an extrusion over a plan rectangle from z0 to z1 (mm).</summary>
    static FamilySymbol Family(Document project, string name, BuiltInCategory category, double x0, double y0, double x1, double y1, double z0, double z1)
    {
        // Rfa writes the family file into the rfa folder; LoadFamily must succeed, and the
        // family's first type is returned.
        Assert.True(project.LoadFamily(Rfa(name, category, Box(x0, y0, x1, y1), z0, z1, folder: Folder("rfa")), out Family? loaded));
        return FirstType(project, loaded!);
    }

    static FamilyInstance Column(Document doc, Level level, FamilySymbol type, double x) =>
        doc.Create.NewFamilyInstance(Mm(x, 0), type, level, StructuralType.Column);

    /// <summary>
    /// The beam runs along y at 3000 mm height, from x0 to x1.
    /// </summary>
    static FamilyInstance Beam(Document doc, Level level, FamilySymbol type, double x0, double x1, double y = 0) =>
        doc.Create.NewFamilyInstance(Line.CreateBound(Mm(x0, y, 3000), Mm(x1, y, 3000)), type, level, StructuralType.Beam);

    /// <summary>
    /// A column type is a b × h box centred on its insertion point, from 0 to 3000 mm high.
    /// </summary>
    static FamilySymbol ColumnType(Document doc, string name = "C 300x300", double b = 300, double h = 300) =>
        Family(doc, name, BuiltInCategory.OST_StructuralColumns, -b / 2, -h / 2, b / 2, h / 2, 0, 3000);

    /// <summary>The column command's Apply on one column: covers, read again, plan, bars, kept settings.</summary>
    static RevitColumnRebar.Made ColumnRebar(FamilyInstance column, ColumnRebarSettings s)
    {
        // Covers are set first and the column is read again afterwards, so the shape and plan see
        // the new covers.
        RevitColumnRebar.SetCovers(column, s.Covers);
        var read = RevitColumnRebar.Of(column)!;
        // CrPlace.Alone plans the column on its own shape alone.
        var made = RevitColumnRebar.Make(read, ColumnRebarPlanner.Plan(read.Shape, s, CrPlace.Alone(read.Shape)), s);
        RevitRebarHosts.Write(column, HostRebarSettings.Of("column", null!, s));
        return made;
    }

    /// <summary>The beam command's Apply on the lines it reads from the picked beams.</summary>
    static IReadOnlyList<RevitBeamRebar.Read> BeamRebar(IReadOnlyList<FamilyInstance> beams, BmKind kind)
    {
        var s = BeamRebarSettings.For(kind);
        var lines = RevitBeamRebar.Lines(beams, kind == BmKind.Continuous, null);
        foreach (var line in lines)
        {
            RevitBeamRebar.SetCovers(line, s.Covers);
            // After the covers change, the line is measured again from its own beams; if that read
            // finds nothing, the line read before is used.
            var measured = RevitBeamRebar.Lines(line.Beams, kind != BmKind.Single, null).FirstOrDefault() ?? line;
            RevitBeamRebar.Make(measured, BeamRebarPlanner.Plan(measured.Line, s), s);
            foreach (var beam in measured.Beams)
                RevitRebarHosts.Write(beam, HostRebarSettings.Of("beam", kind.ToString(), s, null, [.. measured.Beams.Select(b => b.UniqueId)]));
        }
        return lines;
    }

    [Fact]
    public void ColumnRebarPutsMainBarsAndTiesInTwoColumnsKeepsItsSettingsReplacesOnASecondRunAndRefusesAGenericModel()
    {
        var doc = Project(out var level);
        using var t = new Transaction(doc, "columns");
        t.Start();
        // Two column types, 300 × 300 and 400 × 250, placed 5000 mm apart.
        FamilyInstance[] columns = [Column(doc, level, ColumnType(doc), 0), Column(doc, level, ColumnType(doc, "C 400x250", 400, 250), 5000)];
        // A generic model in the shape of a column; it is expected to be refused as a rebar host.
        var generic = Column(doc, level, Family(doc, "Arch column", BuiltInCategory.OST_GenericModel, -150, -150, 150, 150, 0, 3000), 10000);
        var s = ColumnRebarSettings.Default;

        foreach (var column in columns)
        {
            var made = ColumnRebar(column, s);
            var read = RevitColumnRebar.Of(column)!;
            var plan = ColumnRebarPlanner.Plan(read.Shape, s, CrPlace.Alone(read.Shape));
            Assert.Empty(made.Notes);
            // Default settings give eight main bars in each column.
            Assert.Equal(8, made.All.Count(a => a.Set == CrSet.Main));
            // Everything made matches the plan: its mains plus its ties.
            Assert.Equal(plan.Mains.Count + plan.Ties.Count, made.All.Count);
            Assert.Equal(made.All.Select(a => a.Id).Order(), RevitColumnRebar.Owned(read).Order());
            Assert.Equal(s.Main.Bar, RevitRebarHosts.Read(column)!.Read<ColumnRebarSettings>()!.Main.Bar);
        }
        Assert.Equal([(300.0, 300.0), (400.0, 250.0)], columns.Select(c => RevitColumnRebar.Of(c)!.Shape).Select(c => (c.B, c.H)));
        // A second run on the same column replaces its bars: Owned then holds only the new run's
        // ids.
        var again = ColumnRebar(columns[0], s);
        Assert.Equal(again.All.Select(a => a.Id).Order(), RevitColumnRebar.Owned(RevitColumnRebar.Of(columns[0])!).Order());
        Assert.False(RebarHostData.IsValidHost(generic));
        // The column pick filter also refuses the generic model.
        Assert.False(new RevitColumnRebar.ColumnsOnly().AllowElement(generic));
        t.Commit();
    }

    [Fact]
    public void BeamRebarOverTwoSpansMakesTwoSingleLinesOrOneContinuousLineAndKeepsTheSettingsOnEveryBeam()
    {
        var doc = Project(out var level);
        using var t = new Transaction(doc, "beams");
        t.Start();
        var columnType = ColumnType(doc);
        // Columns at 0, 5000 and 9000 mm support the beams from 0 to 5000 and from 5000 to 9000.
        foreach (var x in new[] { 0.0, 5000, 9000 }) Column(doc, level, columnType, x);
        FamilyInstance[] beams = [Beam(doc, level, Family(doc, "B 250x500 L5000", BuiltInCategory.OST_StructuralFraming, 0, -125, 5000, 125, -500, 0), 0, 5000),
            Beam(doc, level, Family(doc, "B 250x500 L4000", BuiltInCategory.OST_StructuralFraming, 0, -125, 4000, 125, -500, 0), 5000, 9000)];

        var single = BeamRebar(beams, BmKind.Single);
        // Single gives one line per beam, each with the two columns at its ends as supports.
        Assert.Equal([2, 2], single.Select(l => l.Line.Supports.Count));
        Assert.All(beams, b => Assert.Equal([b.UniqueId], RevitRebarHosts.Read(b)!.With!));

        var continuous = Assert.Single(BeamRebar(beams, BmKind.Continuous));
        // Continuous gives one line whose supports are centred at the three columns, 0, 5000 and
        // 9000, taken as the midpoint of each support's From and To.
        Assert.Equal([0, 5000, 9000], continuous.Line.Supports.Select(p => Math.Round((p.From + p.To) / 2)));
        foreach (var beam in beams)
        {
            var kept = RevitRebarHosts.Read(beam)!;
            Assert.Equal(("beam", "Continuous"), (kept.Tool, kept.Kind));
            Assert.Equal(beams.Select(b => b.UniqueId), kept.With!);
            Assert.NotEmpty(RevitBeamRebar.Owned(beam));
        }
        t.Commit();
    }

    /// <summary>Two columns, one with the column job's bars, and a beam between them with the beam job's.</summary>
    static Document Reinforced(out FamilyInstance column, out FamilyInstance bare, out FamilyInstance beam)
    {
        var doc = Project(out var level);
        using var t = new Transaction(doc, "reinforced");
        t.Start();
        var type = ColumnType(doc);
        column = Column(doc, level, type, 0);
        // A second column of the same type with no bars; the tests here ignore it.
        bare = Column(doc, level, type, 5000);
        beam = Beam(doc, level, Family(doc, "B 250x500", BuiltInCategory.OST_StructuralFraming, 0, -125, 5000, 125, -500, 0), 0, 5000);
        ColumnRebar(column, ColumnRebarSettings.Default);
        BeamRebar([beam], BmKind.Continuous);
        t.Commit();
        return doc;
    }

    [Fact]
    public void EditReinforcementLeadsFromAPickedBarToItsHostToolAndKeptSettingsAndALevelGivesNoTool()
    {
        var doc = Reinforced(out var column, out _, out var beam);
        // Any bar in the column serves; the checks only follow it back to its host.
        var bar = RebarHostData.GetRebarHostData(column)!.GetRebarsInHost().First();

        var host = RevitRebarHosts.HostOf(bar)!;
        Assert.Equal(column.Id, host.Id);
        Assert.Equal("column", RevitRebarHosts.ToolOf(host));
        Assert.Equal(ColumnRebarSettings.Default.Main.Bar, RevitRebarHosts.Read(host)!.Read<ColumnRebarSettings>()!.Main.Bar);
        // From a beam bar back to its host, the kept settings name Continuous, and the first
        // member of With is that beam.
        var kept = RevitRebarHosts.Read(RevitRebarHosts.HostOf(RevitBeamRebar.Owned(beam)[0])!)!;
        Assert.Equal(("Continuous", beam.Id), (kept.Kind, doc.GetElement(kept.With![0])!.Id));
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First();
        // A level yields either no host or a host with no tool; both give null.
        Assert.Null(RevitRebarHosts.HostOf(level) is { } h ? RevitRebarHosts.ToolOf(h) : null);
    }

    [Fact]
    public void DeleteReinforcementSumsUpAndRemovesTheBarsAndKeptSettingsOfAColumnAndABeam()
    {
        var doc = Reinforced(out var column, out _, out var beam);
        var results = new Element[] { column, beam }.Select(h => (Host: h, Tool: RevitRebarHosts.ToolOf(h), Owned: RevitRebarHosts.Owned(h, []))).ToList();
        // The summary counts one beam, one column and 16 bar sets over both hosts.
        Assert.Equal("คาน 1 ตัว · เสา 1 ต้น · เหล็ก 16 ชุด", HostRebarSettings.Summary(results.Select(r => (r.Tool, r.Owned.Count))));

        using (var t = new Transaction(doc, "delete"))
        {
            t.Start();
            // Distinct keeps a bar listed under both hosts from being passed to Delete twice.
            doc.Delete(results.SelectMany(r => r.Owned).Distinct().ToList());
            // Remove clears each host's kept settings, so Read returns null afterwards.
            foreach (var r in results) RevitRebarHosts.Remove(r.Host);
            t.Commit();
        }

        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Rebar)));
        Assert.All(results, r => Assert.Null(RevitRebarHosts.Read(r.Host)));
    }

    [Fact]
    public void BendingDetailDrawsOneDraftingViewPerPickedColumnTypeAndBeamLineFromTheirBars()
    {
        var doc = Reinforced(out var column, out _, out var beam);
        // The session's Rows for a picked column and beam: a column type's stack, a beam's line.
        var rows = DetailRows.Columns(doc, [column]).Select(c => (c.Partition, Hosts: c.Stack.Select(s => (Element)s.Column).ToList(), Bars: c.Bars.Cast<Element>().ToList()))
            .Concat(BeamDetailSheets.Named(doc, [beam]).Select(b => (Partition: b.Name, Hosts: b.Line.Read.Beams.Cast<Element>().ToList(), Bars: b.Line.Bars.Cast<Element>().ToList())))
            .ToList();
        using (var group = new TransactionGroup(doc, "bending"))
        {
            group.Start();
            foreach (var row in rows)
                RevitBendingDraft.Draw(doc, row.Partition, row.Bars, row.Hosts, BendingDetailCommand.Key(doc, row.Bars));
            group.Assimilate();
        }

        // One column row and one beam line give exactly two drafting views.
        Assert.Equal(2, All<ViewDrafting>(doc).Count);
        foreach (var row in rows)
        {
            var view = RevitBendingDraft.ViewOf(doc, row.Partition)!;
            Assert.Equal(row.Partition + "_BENDING DETAIL(รายละเอียดตัดเหล็ก)", view.Name);
            Assert.True(RevitBendingDraft.UpToDate(view, RevitBendingDraft.Key(doc, row.Bars)));
            Assert.NotEmpty(new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)));
            Assert.NotEmpty(new FilteredElementCollector(doc, view.Id).OfClass(typeof(CurveElement)));
        }
    }

    [Fact]
    public void BendingDetailDrawsAStraightBarWhoseSetHasAZeroNormal()
    {
        // A straight 3000 mm bar set with a zero normal vector and no other points.
        var set = new BendingDraft.Set("DB12", 12, 4, 3000, "main", [new(0, 0, 0), new(3000, 0, 0)], new(0, 0, 0), []);
        // Drawn into a 72 × 32 frame, every end point must be a finite number.
        var (lines, _) = BendingDraft.Picture(set, 0, (0, 0, 72, 32));
        Assert.NotEmpty(lines);
        Assert.All(lines, l => Assert.True(double.IsFinite(l.X1 + l.Y1 + l.X2 + l.Y2)));
    }

    [Fact]
    public void RebarBomCollectsTheBarsOfAWallAndAFloorPlansTheirCutsDrawsBothViewsRefillsThemAndWritesTheWorkbook()
    {
        var doc = Project(out var level);
        Wall wall;
        Floor floor;
        using (var t = new Transaction(doc, "bars"))
        {
            t.Start();
            wall = Wall(doc, 0, 0, 6000, 0, structural: true);
            var read = RevitWallRebar.ReadWall(wall);
            RevitWallRebar.Make(read, WallRebarPlanner.Plan(read.Plan, "W1", WallRebarSettings.Default), WallRebarSettings.Default);
            floor = Slab(doc, level, 0, 5000, true);
            var slab = RevitSlabRebar.ReadFloor(floor)!;
            // The slab job's corner bars (DB12, two at each corner) are Revit bars; its area reinforcement lays none in the stand-in.
            var settings = new SlabRebarSettings([SbType.Default("S1", SbKind.OnBeams) with { Corner = new(true, new FtBar("DB", 12), 0) }]);
            RevitSlabRebar.Make(slab, SlabRebarPlanner.Plan(slab.Bays, slab.Bays.ToDictionary(b => b.No, _ => "S1"), settings, slab.Outline, slab.Holes, slab.CoverSide), settings);
            t.Commit();
        }
        var all = RevitRebarBom.HostCategories.Select(h => h.Category).ToList();
        // Selecting the wall alone collects 3 elements and 63 bars.
        var onWall = RevitRebarBom.Collect(doc, RevitRebarBom.Scope.Selection, [wall.Id], all);
        Assert.Equal((3, 63), (onWall.Elements, onWall.Bars.Count));
        var model = RevitRebarBom.Collect(doc, RevitRebarBom.Scope.Model, [], all);

        var rows = RebarBom.Rows(model.Bars);
        // The model's bars give three rows. Their 71 bars are the wall's 63 plus 8 corner bars,
        // two at each of the slab's four corners.
        Assert.Equal(["DB12", "DB12", "DB10"], rows.Select(r => r.BarType));
        Assert.Equal(71, rows.Sum(r => r.Quantity));
        var demands = BarCut.Demands(rows);
        var cut = BarCut.Plan(demands, CutSettings.Default);
        Assert.Empty(cut.Unfulfilled);
        // The report bundles the rows, the cut plan, the settings and the check of the plan
        // against the demands.
        var report = new BomReport("Project1", "ทั้งโมเดล", DateTime.Now, RebarBom.Key(model.Bars), rows, cut, CutSettings.Default, false, BarCut.Check(cut, demands, CutSettings.Default));
        var texts = new List<int>();
        // The two views are drawn twice under the same names. The second run refills them: the
        // text count stays the same and there are still just two drafting views.
        for (int run = 0; run < 2; run++)
        {
            using var t = new Transaction(doc, "Rebar BOM — Drafting View");
            t.Start();
            RevitRebarBom.Draw(doc, "bbs", "REBAR BOM_BBS(รายการเหล็กเสริม)", RebarBomDraft.Bbs(report), report.Key);
            RevitRebarBom.Draw(doc, "cut", "REBAR BOM_CUT PLAN(แผนตัดเหล็ก)", RebarBomDraft.Cuts(report), report.Key);
            t.Commit();
            texts.Add(new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Count());
        }
        Assert.Equal(["REBAR BOM_BBS(รายการเหล็กเสริม)", "REBAR BOM_CUT PLAN(แผนตัดเหล็ก)"],
            new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Select(v => v.Name).Order());
        Assert.True(texts[0] > 0);
        Assert.Equal(texts[0], texts[1]);
        var xlsx = Path.Combine(Folder("bom"), "bom.xlsx");
        RebarBomExcel.Write(xlsx, report);
        using var zip = System.IO.Compression.ZipFile.OpenRead(xlsx);
        // The workbook must contain a second worksheet.
        Assert.Contains(zip.Entries, e => e.FullName == "xl/worksheets/sheet2.xml");
    }

    [Fact]
    public void CutFillPaintsTheCutOfTheCategoriesOfA3DViewInATheme()
    {
        var doc = Project(out var level);
        View3D view;
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            Wall(doc, 0, 0, 6000, 0);
            view = View3D.CreateIsometric(doc, new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(v => v.ViewFamily == ViewFamily.ThreeDimensional).Id);
            t.Commit();
        }
        var walls = Category.GetCategory(doc, BuiltInCategory.OST_Walls).Id;
        // The fifth preset theme.
        var theme = CutTheme.Presets[4];
        using (var t = new Transaction(doc, "Cut Fill: " + theme.Name))
        {
            t.Start();
            // Apply returns how many categories it painted, which must equal the categories the
            // view shows.
            Assert.Equal(CutFillPainter.Categories(doc, view).Count, CutFillPainter.Apply(doc, view, theme));
            t.Commit();
        }
        var fill = view.GetCategoryOverrides(walls).CutForegroundPatternColor;
        Assert.Equal(theme.Fill, new Rgb(fill.Red, fill.Green, fill.Blue));
        // Applied finds the theme name recorded on the view.
        Assert.Equal(theme.Name, CutFillPainter.Applied(doc, view, [])?.Name);

        using (var t = new Transaction(doc, "Cut Fill: ล้างสี"))
        {
            t.Start();
            CutFillPainter.Clear(doc, view);
            t.Commit();
        }
        Assert.Null(CutFillPainter.Applied(doc, view, []));
        // After Clear, no theme is recorded and the walls' cut fill colour is no longer valid.
        Assert.False(view.GetCategoryOverrides(walls).CutForegroundPatternColor.IsValid);
    }

    [Fact]
    public void TypeMarkColorizerColoursThreeWallsByTypeKeepsTheirRecordAndRestoreClearsBoth()
    {
        var doc = Project(out var level);
        var view = doc.ActiveView!;
        Wall[] walls;
        using (var t = new Transaction(doc, "walls"))
        {
            t.Start();
            // A duplicated wall type, Brick 100, is given to the third wall only.
            var brick = ((WallType)new FilteredElementCollector(doc).OfClass(typeof(WallType)).First()).Duplicate("Brick 100");
            walls = [Wall(doc, 0, 0, 6000, 0), Wall(doc, 6000, 0, 6000, 4000), Wall(doc, 6000, 4000, 0, 4000)];
            walls[2].ChangeTypeId(brick.Id);
            t.Commit();
        }
        var read = RevitColorizeReader.Read(doc, view, []);
        const string field = "Type";
        var groups = ColorizeGroups.Build(read.Items, ColorizeScope.AllViewElements, field).SelectMany(g => g.Groups).ToList();
        // Grouping by type gives the single Brick 100 wall first and the two default walls second.
        // So the first colour goes to one wall and the second colour to two.
        Assert.Equal([1, 2], groups.Select(g => g.ElementIds.Count));
        var colours = groups.Select((g, i) => (g.Key, Colour: i == 0 ? Rgb.Parse("#E4572E") : Rgb.Parse("#29B6C6"))).ToDictionary(x => x.Key, x => x.Colour);

        // SelectedElements with nothing selected gives no targets, so the combined plan has no
        // change set.
        var nothing = ColorizeTargets.For(read.Items, colours, ColorizeScope.SelectedElements, field);
        Assert.Null(ColorizePlanner.Combine([ColorizePlanner.Apply(read.GlobalId, read.Name, nothing, read.Record, read.Overrides, read.SolidPattern)], "x").ChangeSet);

        var targets = ColorizeTargets.For(read.Items, colours, ColorizeScope.AllViewElements, field);
        var result = Apply(doc, ColorizePlanner.Combine([ColorizePlanner.Apply(read.GlobalId, read.Name, targets, read.Record, read.Overrides, read.SolidPattern)], "Graphic Override").ChangeSet!);
        Assert.Empty(result.Failures);
        Rgb Surface(Wall w) { var c = view.GetElementOverrides(w.Id).SurfaceForegroundPatternColor; return new(c.Red, c.Green, c.Blue); }
        Assert.Equal([Rgb.Parse("#29B6C6"), Rgb.Parse("#29B6C6"), Rgb.Parse("#E4572E")], walls.Select(Surface));
        var after = RevitColorizeReader.Read(doc, view, []);
        // The record holds one entry per coloured wall.
        Assert.Equal(3, after.Record.Entries.Count);

        // Restore works from the record alone; it clears the overrides and empties the record.
        Apply(doc, ColorizePlanner.Combine([ColorizePlanner.Restore(after.GlobalId, after.Name, after.Record, after.Overrides)], "คืนค่าสีเดิม").ChangeSet!);
        Assert.All(walls, w => Assert.False(view.GetElementOverrides(w.Id).SurfaceForegroundPatternColor.IsValid));
        Assert.Empty(RevitColorizeReader.Read(doc, view, []).Record.Entries);
    }

    [Fact]
    public void DetailLayoutMeasuresTheModelsTitleBlockFromItsLinesAndFilledRegionAndKeepsTwoSavedLayoutsWithTheDefaultAndAnEmptyFolderHoldsNone()
    {
        var doc = Project(out _);
        // An A3 title block drawn as its author would: the sheet's edge in detail lines, a filled title strip along its foot.
        Load(doc, Rfa("A3 Frame", BuiltInCategory.OST_TitleBlocks, folder: Folder("rfa"), more: family =>
        {
            var view = family.ActiveView!;
            // The sheet's edge is 420 × 297 mm, and the title strip runs from (10, 10) to (410,
            // 40).
            XYZ[] edge = [Mm(0, 0), Mm(420, 0), Mm(420, 297), Mm(0, 297)], strip = [Mm(10, 10), Mm(410, 10), Mm(410, 40), Mm(10, 40)];
            for (int i = 0; i < 4; i++) family.FamilyCreate.NewDetailCurve(view, Line.CreateBound(edge[i], edge[(i + 1) % 4]));
            FilledRegion.Create(family, All<FilledRegionType>(family)[0].Id, view.Id,
                [CurveLoop.Create([.. Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(strip[i], strip[(i + 1) % 4]))])]);
        }));
        var blocks = DetailLayoutCommand.TitleBlocks(doc);
        var key = Assert.Single(blocks.Keys);
        var shape = DetailLayoutCommand.Measure(doc, blocks, key)!;
        // The measured block is 420 by 297 with 8 lines: the edge's four and the strip's four.
        Assert.Equal((420.0, 297.0, 8), (Math.Round(shape.W, 6), Math.Round(shape.H, 6), shape.Lines.Count));
        var folder = Folder("layout");
        Assert.Empty(DetailLayout.Load(folder));

        var beam = DetailLayout.New(DlWork.Beam, "คาน A3", key, shape.W, shape.H);
        DetailLayout.Save(folder, beam);
        DetailLayout.Save(folder, DetailLayout.New(DlWork.Footing, "ฐานราก A3", key, shape.W, shape.H));
        // A default is set only for beam work, so footing work has none.
        DetailLayout.SetDefault(folder, DlWork.Beam, beam.Name);

        Assert.Equal([DlWork.Footing, DlWork.Beam], DetailLayout.Load(folder).Select(l => l.Work).Order());
        var back = DetailLayout.DefaultOf(folder, DlWork.Beam)!;
        Assert.Equal((key, beam.Blocks.Count), (back.TitleBlock, back.Blocks.Count));
        Assert.Null(DetailLayout.DefaultOf(folder, DlWork.Footing));
    }

    [Fact]
    public void FootingRebarLaysThePileTemplatesBarsOnAThreePileCapWhosePilesComeWithItsFamily()
    {
        var doc = Project(out var level);
        // A shared pile family, nested three times in a triangular cap family, 50 into the cap's foot.
        string pile = Rfa("Pile 300", BuiltInCategory.OST_StructuralFoundation, Box(-150, -150, 150, 150), -6000, 0, folder: Folder("rfa"),
            more: family => family.OwnerFamily!.get_Parameter(BuiltInParameter.FAMILY_SHARED)!.Set(1));
        // A triangular cap with corners (0,0), (1800,0) and (900,1560), 600 mm deep, with type
        // mark F3.
        string cap = Rfa("Cap 3", BuiltInCategory.OST_StructuralFoundation, [(0, 0), (1800, 0), (900, 1560)], -600, 0, "F3", folder: Folder("rfa"),
            more: family =>
            {
                family.LoadFamily(pile, out Family? piles);
                // The piles' tops sit at -550, 50 mm above the cap's foot at -600, which is the
                // EmbedMm checked at the end.
                foreach (var (x, y) in new[] { (450.0, 260.0), (1350.0, 260.0), (900.0, 1040.0) })
                    family.FamilyCreate.NewFamilyInstance(Mm(x, y, -550), FirstType(family, piles!), StructuralType.Footing);
            });
        FamilyInstance footing;
        using (var t = new Transaction(doc, "footing"))
        {
            t.Start();
            footing = doc.Create.NewFamilyInstance(Mm(5000, 2000), Load(doc, cap), level, StructuralType.Footing);
            t.Commit();
        }

        // The command's own steps: its templates, the cap's read, the grouping, and the bars in its transaction.
        var (templates, _) = FootingTemplateViews.Templates();
        var read = RevitFootingTemplates.Read(footing)!;
        // A single footing under its templates forms exactly one group.
        var group = Assert.Single(FootingTemplateGroups.Build([read.Info], templates, new Dictionary<string, FtGroupChoice>()));
        using (var t = new Transaction(doc, "Footing Rebar: สร้างเหล็กตามเทมเพลต"))
        {
            t.Start();
            RevitFootingTemplates.Make(read, group.Template, group.Sets, templates.Select(x => x.Id).ToList());
            t.Commit();
        }

        // The bars' comments name the template and its sets: two bottom layers and a ring.
        Assert.Equal(["triangle-parallel · bottom-1", "triangle-parallel · bottom-2", "triangle-parallel · ring"],
            RebarHostData.GetRebarHostData(footing)!.GetRebarsInHost().Select(r => r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)!.AsString()).Distinct().Order());
        Assert.Equal(50, RevitFootingTemplates.Read(footing)!.EmbedMm, 6);
    }

    [Fact]
    public void View3DBoxesEachStoreyToTheNextLevelOrItsWallsTopNamesTheViewsByLevelAndKeepsTheCutAtLeastATenthOfAMetreThick()
    {
        var doc = Project(out var level1);
        using (var t = new Transaction(doc, "storeys"))
        {
            t.Start();
            // Level 2 at 3500 mm; Ft is the millimetres per foot, as its use in M shows.
            var level2 = Level.Create(doc, 3500 / Ft);
            level2.Name = "Level 2";
            // The first wall reaches Level 2. The second stands on Level 2 and is 2200 mm tall, so
            // its top, 5700 mm, is the model's top.
            Wall(doc, 0, 0, 10000, 0, 3500);
            Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(Mm(0, 5000, 3500), Mm(10000, 5000, 3500)),
                All<WallType>(doc)[0].Id, level2.Id, 2200 / Ft, 0, false, false);
            t.Commit();
        }
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Select(View3DCommand.Cut).ToList();
        var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.ThreeDimensional);

        // The top storey reaches the top of the model in the box, found by the session's own ModelTop.
        var session = typeof(View3DCommand).GetNestedType("Session", BindingFlags.NonPublic)!;
        var top = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(session);
        session.GetField("_document", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(top, doc);
        session.GetField("_level", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(top, levels[1]);
        var modelTop = (double?)session.GetMethod("ModelTop", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(top, [Transform.Identity, -1000 / Ft, 11000 / Ft, -1000 / Ft, 6000 / Ft]);

        var made = new List<(View3D View, CutRange Range)>();
        // Two views per level. The last one asks for 2.0 below and -0.5 above.
        foreach (var (level, below, above) in new[] { (levels[0], 0.0, 0.0), (levels[0], 0.0, 0.0), (levels[1], 0.0, 0.0), (levels[1], 2.0, -0.5) })
        {
            var range = View3DCut.Range(levels, level, level == levels[1] ? modelTop : null, below, above);
            made.Add((View3DCommand.Make(doc, type, level.Name, Transform.Identity, (-1000 / Ft, 11000 / Ft, -1000 / Ft, 6000 / Ft), range, ElementId.InvalidElementId), range));
        }

        // Names repeat per level with a running three-digit number.
        Assert.Equal(["3D_Level 1 - 001", "3D_Level 1 - 002", "3D_Level 2 - 001", "3D_Level 2 - 002"], made.Select(m => m.View.Name));
        Assert.All(made, m => Assert.True(m.View.IsSectionBoxActive));
        Assert.Equal((0, 3.5, "Level 1 → Level 2"), (made[0].Range.Bottom, made[0].Range.Top, made[0].Range.Label));
        // The top storey runs from Level 2 at 3.5 m to the model top of 5.7 m found by ModelTop.
        Assert.Equal((3.5, 5.7, "Level 2 → ยอดโมเดล"), (made[2].Range.Bottom, made[2].Range.Top, made[2].Range.Label));
        // With the offsets, 3.5 + 2.0 = 5.5 and 5.7 − 0.5 = 5.2 would cross; the range is kept at
        // 5.5 to 5.6, 0.1 m thick.
        Assert.Equal((5.5, 5.6), (made[3].Range.Bottom, made[3].Range.Top));
        // Each box is the frame's (u, v) box between its range's heights.
        Assert.All(made, m => Assert.Equal((m.Range.Bottom, m.Range.Top, -1.0, 6.0),
            (M(m.View.GetSectionBox()!.Min.Z), M(m.View.GetSectionBox()!.Max.Z), M(m.View.GetSectionBox()!.Min.Y), M(m.View.GetSectionBox()!.Max.Y))));
        // Converts feet to metres, rounded to six places.
        static double M(double feet) => Math.Round(feet * Ft / 1000, 6);
    }

    [Fact]
    public void FootingSectionLeavesTheEarthOpenForTheColumnAboveNotThePileBelow()
    {
        var doc = Project(out var level);
        using (var t = new Transaction(doc, "footing"))
        {
            t.Start();
            // A 400 pile 50 into the footing's foot, then a 300 column on its top.
            doc.Create.NewFamilyInstance(Mm(0, 6000), Family(doc, "P 400", BuiltInCategory.OST_StructuralColumns, -200, -200, 200, 200, -6600, -550),
                level, StructuralType.Column);
            doc.Create.NewFamilyInstance(Mm(0, 6000), ColumnType(doc), level, StructuralType.Column);
            var footing = doc.Create.NewFamilyInstance(Mm(0, 6000), Family(doc, "F 1500", BuiltInCategory.OST_StructuralFoundation, -750, -750, 750, 750, -600, 0),
                level, StructuralType.Footing);
            var read = RevitFootingBars.ReadFooting(footing)!;
            var settings = new FootingRebarSettings([FoType.Default("F1", FoKind.Rectangular)]);
            RevitFootingBars.SetCover(footing, settings.Cover, settings.CoverBottom, settings.CoverOther);
            RevitFootingBars.Make(read, FootingRebarPlanner.Plan(read.Cap.WithCover(null, null, null), settings.Types[0]), "F1");
            FootingDetailSheets.Draw(doc, FootingDetailSheets.Of(footing)!, "F1", FdQuick.AllParts, "F-", 1, FdQuick.DefaultPaper, true, null);
            t.Commit();
        }
        var section = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<View>()
            .Single(v => ManagedElementStorage.Read(v) is { Purpose: "footing-sheet-part", Source: "F1|Section" });
        var xs = new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>()
            .Where(r => r.OwnerViewId == section.Id && doc.GetElement(r.GetTypeId())!.Name == "แบบขยาย_ดิน")
            .SelectMany(r => r.GetBoundaries().SelectMany(l => l)).Select(c => Math.Abs(c.GetEndPoint(0).X) * 304.8).ToList();
        // The earth stops at the column's faces, 150 either side of the footing's centre.
        Assert.Equal(150, xs.Min(), 1);
    }

    [Fact]
    public void DetailListListsTheDrawnFootingAndBeamSheetsWithTheirState()
    {
        var doc = Reinforced(out _, out _, out var beam);
        var writer = new RevitModelWriter(doc);
        FamilyInstance footing;
        using (var t = new Transaction(doc, "footing"))
        {
            t.Start();
            footing = doc.Create.NewFamilyInstance(Mm(0, 6000), Family(doc, "F 1500", BuiltInCategory.OST_StructuralFoundation, -750, -750, 750, 750, -600, 0),
                Level1(doc), StructuralType.Footing);
            var read = RevitFootingBars.ReadFooting(footing)!;
            var settings = new FootingRebarSettings([FoType.Default("F1", FoKind.Rectangular)]);
            RevitFootingBars.SetCover(footing, settings.Cover, settings.CoverBottom, settings.CoverOther);
            RevitFootingBars.Make(read, FootingRebarPlanner.Plan(read.Cap.WithCover(null, null, null), settings.Types[0]), "F1");
            t.Commit();
        }
        using (var t = new Transaction(doc, "sheets"))
        {
            t.Start();
            var anchor = FootingDetailSheets.Of(footing)!;
            FootingDetailSheets.Draw(doc, anchor, "F1", FdQuick.AllParts, "F-", 1, FdQuick.DefaultPaper, true, null);
            var (held, name) = BeamDetailSheets.Named(doc, [beam]).Single();
            // BeamDetailSheets.Draw less the bar colours, which are WPF's.
            var sheet = writer.BeamSheet(held.Read, held.Bars, name, held.Grids, "B-", 1, FdQuick.Paper("A3"));
            // The beam sheet's state keeps the beams' UniqueIds, the title and the bars' notes,
            // which the list compares against later.
            writer.KeepBeamSheetState(sheet, new([.. held.Read.Beams.Select(b => b.UniqueId)], held.Read.Title, BeamDetailSheets.Notes(doc, held.Bars), null!, DateTime.Now));
            t.Commit();
        }
        // The list's read: each kept sheet with the state of the bars it was drawn from.
        List<(string Number, string Partition, FdStatus Status)> Rows() =>
        [
            .. writer.FootingSheets().Select(f => (f.Sheet.SheetNumber, f.Partition, FootingDetailSheets.Held(doc, f.State) is { } anchor
                ? FdList.Status(f.State, true, FootingDetailSheets.Notes(doc, anchor.Bars)) : FdList.Status(f.State, false, []))),
            .. writer.BeamSheets().Select(b => (b.Sheet.SheetNumber, b.Partition, BeamDetailSheets.Of(doc, b.State) is { } held
                ? FdList.Status(new FdSheetState("beam", "", 1, [], b.State.Bars, b.State.MadeAt), true, BeamDetailSheets.Notes(doc, held.Bars)) : FdStatus.AnchorGone)),
        ];
        // Both sheets take their numbers from their prefix and start 1, and both are up to date
        // right after drawing.
        Assert.Equal([("F-01", "F1", FdStatus.UpToDate), ("B-01", "คาน", FdStatus.UpToDate)], Rows());

        using (var t = new Transaction(doc, "beam again"))
        {
            t.Start();
            // Running the beam job again as Single changes its bars. The beam sheet then reports
            // BarsChanged, while the footing sheet stays up to date.
            BeamRebar([beam], BmKind.Single);
            t.Commit();
        }
        Assert.Equal([FdStatus.UpToDate, FdStatus.BarsChanged], Rows().Select(r => r.Status));
    }
}
