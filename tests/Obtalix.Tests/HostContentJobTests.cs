/*
 * Drives the jobs that work from content a user draws, links or loads in Revit. These are ridge
 * caps and tile panels on a drawn hip roof, a door and window legend built from a placed legend
 * component, grids and levels copied or hidden from a linked structure file, wall types copied
 * from a saved set file, rebar on a stair with a landing, and room dimensions across a door. Each
 * test writes its families through Rfa into one shared temp folder and draws inside a transaction.
 * It passes what the Revit reader returns through the Core planner and back to a Revit writer,
 * then checks the model. Sizes are given in mm and turned into feet by F.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Annotate;
using Obtalix.Core.Changes;
using Obtalix.Core.GridLevels;
using Obtalix.Core.Legends;
using Obtalix.Core.Rebar;
using Obtalix.Core.RoofCovering;
using Obtalix.Revit.Adapter;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

// Jobs that read what a user draws, links or loads in Revit: rooms, doors, roofs, stairs, legends, links.
public class HostContentJobTests
{
    /// <summary>
    /// 304.8 mm to a foot. F divides by it to give Revit's internal feet, and the assertions
    /// multiply by it to read mm back.
    /// </summary>
    private const double Mm = 304.8;
    private static double F(double mm) => mm / Mm;
    /// <summary>
    /// Made once for the class; every family, template folder, link file and type set file below is
    /// written into it.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("host-content-").FullName;

    // A family made through the family document, as the host's part: its category, one box (mm) and
    // the reference planes named as given (name, x in mm), saved under the file's name.
    private static string Family(string name, BuiltInCategory category, double x0, double x1, double y0, double y1, double z0, double z1,
        params (string Name, double X)[] planes) =>
        Rfa(name, category, Box(x0, y0, x1, y1), z0, z1, folder: Folder, more: family =>
        {
            // Each named plane is vertical at x, running across y from -1 to 1 ft, which gives the
            // door named Left and Right planes at its two sides.
            foreach (var (plane, x) in planes)
                family.FamilyCreate.NewReferencePlane(new XYZ(F(x), -1, 0), new XYZ(F(x), 1, 0), XYZ.BasisZ, family.ActiveView!).Name = plane;
        });

    // An adaptive family (a curtain panel or a cap), its placement points (mm) made through the family document.
    private static string Adaptive(string name, BuiltInCategory category, params (double X, double Y)[] points) =>
        Rfa(name, category, folder: Folder, placement: FamilyPlacementType.Adaptive, more: family =>
        {
            // Each point becomes an adaptive placement point in the order given, so a cap gets two
            // ends and a panel four corners.
            foreach (var (x, y) in points)
                AdaptiveComponentFamilyUtils.MakeAdaptivePoint(family, family.FamilyCreate.NewReferencePoint(new XYZ(F(x), F(y), 0)).Id, AdaptivePointType.PlacementPoint);
        });

    // A hip roof drawn on a 10 × 6 m footprint at 3 m, every side sloping 30°.
    private static FootPrintRoof HipRoof(Document d)
    {
        // The level is raised to 3000 mm so the footprint, drawn at that height, lies on it.
        var level = Level1(d);
        level.Elevation = F(3000);
        var footprint = new CurveArray();
        XYZ[] c = [new(0, 0, F(3000)), new(F(10000), 0, F(3000)), new(F(10000), F(6000), F(3000)), new(0, F(6000), F(3000))];
        for (var i = 0; i < 4; i++) footprint.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
        var type = new FilteredElementCollector(d).OfClass(typeof(RoofType)).Cast<RoofType>().First();
        // NewFootPrintRoof hands back the model curves of the footprint edges. Making all four
        // define a slope turns a 10 × 6 m rectangle into a hip roof with a ridge.
        var roof = d.Create.NewFootPrintRoof(footprint, level, type, out var lines);
        foreach (ModelCurve line in lines)
        {
            roof.set_DefinesSlope(line, true);
            // The slope is given as rise over run, tan 30° ≈ 0.577.
            roof.set_SlopeAngle(line, Math.Tan(Math.PI / 6));
        }
        return roof;
    }

    [Fact]
    public void RoofCoveringCapsTheRidgeAndHipsOfADrawnHipRoof()
    {
        var d = new Document();
        var cap = Adaptive("Ridge Cap", BuiltInCategory.OST_GenericModel, (0, 0), (300, 0));
        FootPrintRoof roof;
        using (var t = new Transaction(d, "draw"))
        {
            t.Start();
            d.LoadFamily(cap);
            roof = HipRoof(d);
            t.Commit();
        }
        var types = RevitRoofCovering.CapTypes(d);
        // The ridge type is the one cap type whose name Guess maps to Ridge; Single fails if none
        // or more than one match.
        var chosen = new Dictionary<CoverPart, FamilySymbol> { [CoverPart.Ridge] = types.Single(s => RevitRoofCovering.Guess(CoverPart.Ridge, [RevitRoofCovering.Name(s)]) is not null) };
        HashSet<RoofLineKind> kinds = [RoofLineKind.Ridge, RoofLineKind.Hip];
        var lines = RevitRoofCovering.Read(d, roof);
        // chosen.ContainsKey is passed as the test of which parts have a type to place, and kinds
        // keeps the plan to ridge and hip lines.
        var plan = RoofCoveringPlanner.Plan(lines, kinds, 330, chosen.ContainsKey, 0);
        (IReadOnlyList<ElementId> Made, int Skipped) made;
        using (var t = new Transaction(d, "Roof Covering"))
        {
            t.Start();
            made = RevitRoofCovering.Make(d, plan.Pieces, chosen);
            t.Commit();
        }

        // The ridge 4 m long, its top at 3 m + 3 m × tan 30° + the 400 mm roof, and four hips.
        var ridge = Assert.Single(lines, l => l.Kind == RoofLineKind.Ridge);
        // With every side at 30° over a 6 m width, each hip runs 3 m in from the ends, so the
        // ridge is 10000 − 2 × 3000 = 4000 mm.
        Assert.Equal(4000, Math.Abs(ridge.B.X - ridge.A.X), 0);
        Assert.Equal(3400 + 3000 * Math.Tan(Math.PI / 6), ridge.A.Z, 0);
        Assert.Equal(4, lines.Count(l => l.Kind == RoofLineKind.Hip));
        Assert.NotEmpty(made.Made);
        Assert.Equal(0, made.Skipped);
        // Each cap's placement points are its piece's ends; the roof now reads as capped.
        var first = (FamilyInstance)d.GetElement(made.Made[0])!;
        var ends = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(first).Select(id => ((ReferencePoint)d.GetElement(id)!).Position).ToList();
        // Placement points are read in feet and compared in mm to three places with the first
        // planned piece's ends.
        Assert.Equal(plan.Pieces[0].A.X, ends[0].X * Mm, 3);
        Assert.Equal(plan.Pieces[0].B.Z, ends[1].Z * Mm, 3);
        // Ours finds the caps tied to this roof, and it must find exactly as many as Make placed.
        Assert.Equal(made.Made.Count, RevitRoofCovering.Ours(d, roof).Count);
    }

    [Fact]
    public void RoofPanelLaysFourPointPanelsOverTheSlopesOfADrawnRoof()
    {
        var d = new Document();
        var panel = Adaptive("Roof Tile Panel", BuiltInCategory.OST_CurtainWallPanels, (0, 0), (300, 0), (300, 300), (0, 300));
        // An empty Metric Mass.rft goes into a Conceptual Mass folder, and the application's
        // family template path is set to the folder above it before the panel job runs.
        var templates = Path.Combine(Folder, "templates", "Conceptual Mass");
        Directory.CreateDirectory(templates);
        File.WriteAllText(Path.Combine(templates, "Metric Mass.rft"), "");
        d.Application.FamilyTemplatePath = Path.GetDirectoryName(templates)!;
        FootPrintRoof roof;
        using (var t = new Transaction(d, "draw"))
        {
            t.Start();
            d.LoadFamily(panel);
            roof = HipRoof(d);
            t.Commit();
        }
        // Only planar faces pointing upward (normal Z above 0.05) are kept, which leaves the four
        // slopes and drops the roof's sides and underside. ComputeReferences gives each face a
        // Reference that Make can take.
        var tops = roof.get_Geometry(new Options { ComputeReferences = true })!.OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>())
            .OfType<PlanarFace>().Where(f => f.FaceNormal.Z > 0.05).ToList();

        var laid = RevitRoofPanel.Make(d, roof, tops.Select(f => f.Reference), RevitRoofPanel.PanelTypes(d).Single(), 300, 300, _ => { });

        // Four slopes of 30° over 60 m² of plan: 69.3 m² of roof, 0.09 m² a panel, less the cut edges.
        Assert.Equal(4, tops.Count);
        // 60 m² of plan over cos 30° (0.866) gives 69.28 m² of sloped top.
        Assert.Equal(69.28, tops.Sum(f => f.Area) * Mm * Mm / 1e6, 1);
        // 69.28 / 0.09 gives at most about 770 whole panels; the lower bound leaves room for the
        // panels lost at the cut edges.
        Assert.InRange(laid, 500, 770);
        // However many panels are laid, the roof gets just one mass instance, named by MassName.
        Assert.Single(new FilteredElementCollector(d).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>(),
            i => i.Symbol.Family.Name == RevitRoofPanel.MassName(roof));
    }

    [Fact]
    public void DoorWindowLegendDrawsEachPlacedTypeFromTheUsersLegendComponent()
    {
        var d = new Document();
        // The door is 900 wide, from −450 to 450, with its Left and Right planes on those two
        // sides.
        var door = Family("Door Single", BuiltInCategory.OST_Doors, -450, 450, -50, 50, 0, 2100, ("Left", -450), ("Right", 450));
        var window = Family("Window Sliding", BuiltInCategory.OST_Windows, -600, 600, -50, 50, 0, 1100);
        FamilySymbol doorType, windowType;
        using (var t = new Transaction(d, "draw"))
        {
            t.Start();
            var wall = Wall(d, 0, 0, 6000, 0);
            (doorType, windowType) = (Load(d, door, 900, 2100), Load(d, window, 1200, 1100));
            // The door sits 1.5 m along the 6 m wall at floor level, and the window sits 4 m along
            // with its sill at 900 mm.
            d.Create.NewFamilyInstance(new XYZ(F(1500), 0, 0), doorType, wall, Level1(d), StructuralType.NonStructural);
            d.Create.NewFamilyInstance(new XYZ(F(4000), 0, F(900)), windowType, wall, Level1(d), StructuralType.NonStructural);
            // The user's legend with one legend component in it.
            var legendType = new FilteredElementCollector(d).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.Legend);
            // Only the door type gets a component placed in the legend; the window's drawings are
            // still expected below, copied from this one component.
            View.CreateLegend(d, legendType.Id).PlaceLegendComponent(doorType, XYZ.Zero);
            t.Commit();
        }

        var reader = new RevitLegendReader(d);
        // WhyNot is null for this document, which has a legend holding a component.
        Assert.Null(reader.WhyNot());
        // A fresh set key from the clock, pictures off, and the document's own standards read in.
        var settings = new LegendSettings(LegendRows.Defaults) with { SetKey = LegendSets.NewKey(DateTime.Now), Pictures = false, Standards = RevitStandards.Read(d) };
        var plan = LegendLayout.Plan(reader.Openings(), settings);
        RevitLegendSeed.Ensure(d);
        ChangeSetResult result;
        using (var t = new Transaction(d, "legend"))
        {
            t.Start();
            result = ChangeSetApplier.Apply(LegendChangeSet.Build(plan, settings, new Dictionary<string, string>()), new RevitModelWriter(d));
            t.Commit();
        }

        // The failure reasons are joined into the message, so a failing run shows why each
        // operation failed.
        Assert.True(result.Success, string.Join(" | ", result.Failures.Select(f => f.Reason)));
        // Each type is drawn in plan and in elevation on the set's page, copied from the user's component.
        var page = Assert.Single(reader.Pages());
        var drawn = new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_LegendComponents).WhereElementIsNotElementType()
            .Where(c => c.OwnerViewId == reader.PageView(page.Key)!.Id).Select(c => c.get_Parameter(BuiltInParameter.LEGEND_COMPONENT)!.AsElementId()).ToList();
        // Two per type: its plan and its elevation.
        Assert.Equal(2, drawn.Count(id => id == doorType.Id));
        Assert.Equal(2, drawn.Count(id => id == windowType.Id));
    }

    // A structure file saved with grids 1 and 2 and a level at 3 m, linked into a new file origin to origin.
    private static (Document Host, RevitLinkInstance Link) Linked()
    {
        var structure = new Document();
        using (var t = new Transaction(structure, "datums"))
        {
            t.Start();
            // Grid 1 runs along x = 0 and grid 2 along x = 6000, both 8 m long in y, beside a
            // level at 3000 mm.
            Grid.Create(structure, Line.CreateBound(XYZ.Zero, new XYZ(0, F(8000), 0))).Name = "1";
            Grid.Create(structure, Line.CreateBound(new XYZ(F(6000), 0, 0), new XYZ(F(6000), F(8000), 0))).Name = "2";
            Level.Create(structure, F(3000)).Name = "ชั้น 2";
            t.Commit();
        }
        var path = Path.Combine(Folder, "Structure.rvt");
        structure.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
        var host = new Document();
        using var link = new Transaction(host, "link");
        link.Start();
        // The link type is made from the saved path, and one instance of it is placed origin to
        // origin.
        var type = RevitLinkType.Create(host, ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new RevitLinkOptions(false));
        var instance = RevitLinkInstance.Create(host, type.ElementId);
        link.Commit();
        return (host, instance);
    }

    [Fact]
    public void CopyGridLevelBringsTheLinksPickedGridsAndLevelIntoTheFile()
    {
        var (host, link) = Linked();
        using (var t = new Transaction(host, "move the link"))
        {
            t.Start();
            // The link moves 1500 mm in x and −2000 mm in y, so grid 2's start (6000, 0) should
            // arrive in the host at (7500, −2000).
            ElementTransformUtils.MoveElement(host, link.Id, new XYZ(F(1500), F(-2000), 0));
            t.Commit();
        }
        var choice = Assert.Single(RevitLinkDatums.Links(host));
        // Every grid and level in the linked document is picked, and each is turned into a
        // reference through the link instance as a user's pick in the link would be. OfType drops
        // any pick that Read does not return as a LinkDatum.
        var picked = new FilteredElementCollector(link.GetLinkDocument()!).WherePasses(new LogicalOrFilter(new List<ElementFilter>
                { new ElementClassFilter(typeof(Grid)), new ElementClassFilter(typeof(Level)) }))
            .Select(e => RevitLinkDatums.Read(host, new Reference(e).CreateLinkReference(link))).OfType<LinkDatum>().ToList();
        var existing = new RevitGridLevelReader(host);
        // The planner is given the host's own grids and levels beside the picks, so it can plan
        // each copy against what the file already has.
        var rows = LinkCopyPlanner.Plan(picked, existing.Grids(), existing.Levels());
        ChangeSetResult result;
        using (var t = new Transaction(host, "Copy Grid&Level"))
        {
            t.Start();
            result = ChangeSetApplier.Apply(LinkCopyPlanner.Build(rows), new RevitModelWriter(host));
            t.Commit();
        }

        Assert.Equal("Structure.rvt", choice.Name);
        Assert.True(result.Success);
        var grids = new FilteredElementCollector(host).OfClass(typeof(Grid)).Cast<Grid>().ToDictionary(g => g.Name);
        Assert.Equal((7500d, -2000d), (Math.Round(grids["2"].Curve.GetEndPoint(0).X * Mm, 3), Math.Round(grids["2"].Curve.GetEndPoint(0).Y * Mm, 3)));
        Assert.Contains("1", grids.Keys);
        // The move is horizontal only, so the copied level keeps its 3000 mm elevation.
        Assert.Equal(3000, new FilteredElementCollector(host).OfClass(typeof(Level)).Cast<Level>().Single(l => l.Name == "ชั้น 2").Elevation * Mm, 3);
    }

    [Fact]
    public void HideGridLevelLinkHidesTheLinksGridsInTheChosenPlan()
    {
        var (host, _) = Linked();
        var views = RevitLinkDatumFilters.Views(host);
        // Every view listed is chosen, with all three hide choices on.
        var plan = LinkDatumHiding.Plan(views, views.Select(v => v.Id).ToHashSet(), new HideChoice(true, true, true));
        int changed;
        using (var t = new Transaction(host, "OBTALIX: Hide Grid&Level Link"))
        {
            t.Start();
            changed = RevitLinkDatumFilters.Apply(host, plan.Changes);
            t.Commit();
        }

        Assert.Equal(["Structure.rvt"], RevitLinkDatumFilters.LinkNames(host));
        // Views lists a single view here, and that view is the one change made.
        Assert.Equal(1, changed);
        Assert.True(Assert.Single(RevitLinkDatumFilters.Views(host)).GridsHidden);
    }

    [Fact]
    public void LibraryAssetCopiesTheTypesPlacedInASavedTypeSetFile()
    {
        var set = new Document();
        using (var t = new Transaction(set, "set"))
        {
            t.Start();
            // A wall type is duplicated as Brick 100 and placed once on a wall, so the saved set
            // file holds a placed type to copy.
            var brick = new FilteredElementCollector(set).OfClass(typeof(WallType)).Cast<WallType>().First().Duplicate("Brick 100");
            Autodesk.Revit.DB.Wall.Create(set, Line.CreateBound(XYZ.Zero, new XYZ(F(3000), 0, 0)), brick.Id, Level1(set).Id, F(3000), 0, false, false);
            t.Commit();
        }
        var path = Path.Combine(Folder, "Brick Walls.rvt");
        set.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });

        var d = new Document();
        IReadOnlyList<ElementType> types;
        using (var t = new Transaction(d, "Library Asset: Brick Walls"))
        {
            t.Start();
            // The same 42 passed here is passed to Types below, which must then list exactly the
            // type this copy brought in.
            types = RevitTypeSets.Copy(d, path, 42, 3);
            t.Commit();
        }

        Assert.Equal("Brick 100", Assert.Single(types).Name);
        Assert.Equal(["Brick 100"], RevitTypeSets.Types(d, 42).Select(x => x.Name));
    }

    [Fact]
    public void StairWithLandingRebarsBothFlightsAndTheLandingOfDrawnStairs()
    {
        var d = new Document();
        Stairs stairs;
        using (var t = new Transaction(d, "stairs"))
        {
            t.Start();
            BarTypes(d, ("DB12", 12.0), ("RB9", 9.0), ("DB10", 10.0));
            // The top level is at 18 × 175 = 3150 mm.
            var top = Level.Create(d, F(3150));
            // 18 risers of 175 on 250 goings: 9 up to a 1.2 m landing, 9 on.
            using var scope = new StairsEditScope(d, "stairs");
            var id = scope.Start(Level1(d).Id, top.Id);
            stairs = (Stairs)d.GetElement(id)!;
            stairs.DesiredRisersNumber = 18;
            stairs.ActualTreadDepth = F(250);
            // Centred on y = 600 and 1200 wide, the first run covers y 0 to 1200 from x 0 to 2000.
            // The landing's outline, x 2000 to 3200 over the same y span, meets the run's top end.
            var first = StairsRun.CreateStraightRun(d, id, Line.CreateBound(new XYZ(0, F(600), 0), new XYZ(F(2000), F(600), 0)), StairsRunJustification.Center);
            first.ActualRunWidth = F(1200);
            var landing = new CurveLoop();
            XYZ[] c = [new(F(2000), 0, 0), new(F(3200), 0, 0), new(F(3200), F(1200), 0), new(F(2000), F(1200), 0)];
            for (var i = 0; i < 4; i++) landing.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
            // The landing sits at the first run's top. The second run starts at the landing's far
            // edge, x = 3200, at that same height.
            StairsLanding.CreateSketchedLanding(d, id, landing, first.TopElevation);
            StairsRun.CreateStraightRun(d, id, Line.CreateBound(new XYZ(F(3200), F(600), first.TopElevation), new XYZ(F(5200), F(600), first.TopElevation)), StairsRunJustification.Center);
            scope.Commit(null!);
            t.Commit();
        }

        var read = RevitStairRebar.ReadStairs(stairs)!;
        var type = StType.Default("ST1", StKind.Landing);
        var plan = StairRebarPlanner.Plan(read.FlightList, read.LandingList, type, read.Cover);
        (IReadOnlyList<ElementId> Made, IReadOnlyList<string> Notes) made;
        using (var t = new Transaction(d, "Stair Rebar"))
        {
            t.Start();
            made = RevitStairRebar.Make(read, plan, new StairRebarSettings([type]));
            t.Commit();
        }

        Assert.Equal([9, 9], read.FlightList.Select(f => f.Risers));
        Assert.Equal(175, read.FlightList[0].Rise, 3);
        Assert.Equal(StSupport.Landing, read.FlightList[0].Top.Support);
        Assert.Equal(150, Assert.Single(read.LandingList).Thickness, 3);
        // The landing reads as a part of its own, so the plan carries at least one set whose part
        // name starts with landing.
        Assert.Contains(plan.Sets, s => s.Part.StartsWith("landing", StringComparison.Ordinal));
        Assert.Equal(plan.Sets.Count, made.Made.Count);
        // Owned finds the rebar tied to the stairs, and it must match both the planned set count
        // and what Make created.
        Assert.Equal(made.Made.Count, RevitStairRebar.Owned(stairs).Count);
    }

    private static FamilySymbol Load(Document d, string path, double widthMm, double heightMm)
    {
        var symbol = StandInModel.Load(d, path);
        symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)!.Set(F(widthMm));
        symbol.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)!.Set(F(heightMm));
        return symbol;
    }

    [Fact]
    public void QuickRoofPressedAgainReplacesItsCapsAndKeepsOneRoofPanelMass()
    {
        var d = new Document();
        var panel = Adaptive("Tile Panel", BuiltInCategory.OST_CurtainWallPanels, (0, 0), (300, 0), (300, 300), (0, 300));
        var cap = Adaptive("Ridge Cap", BuiltInCategory.OST_GenericModel, (0, 0), (300, 0));
        var templates = Directory.CreateDirectory(Path.Combine(Folder, "quick", "Conceptual Mass")).FullName;
        File.WriteAllText(Path.Combine(templates, "Metric Mass.rft"), "");
        d.Application.FamilyTemplatePath = Path.GetDirectoryName(templates)!;
        FootPrintRoof roof;
        using (var t = new Transaction(d, "draw"))
        {
            t.Start();
            d.LoadFamily(panel);
            d.LoadFamily(cap);
            roof = HipRoof(d);
            t.Commit();
        }
        var chosen = new Dictionary<CoverPart, FamilySymbol> { [CoverPart.Ridge] = RevitRoofCovering.CapTypes(d).Single() };
        HashSet<RoofLineKind> kinds = [RoofLineKind.Ridge, RoofLineKind.Hip];

        // Create, as the bar's Create runs it: the panels over the roof's tops, then its caps anew.
        int Press()
        {
            var tops = roof.get_Geometry(new Options { ComputeReferences = true })!.OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>())
                .OfType<PlanarFace>().Where(f => f.FaceNormal.Z > 0.05).Select(f => f.Reference);
            RevitRoofPanel.Make(d, roof, tops, RevitRoofPanel.PanelTypes(d).Single(), 340, 300, _ => { });
            using var t = new Transaction(d, "Quick Roof — ครอบ");
            t.Start();
            // Deleting what Ours finds first keeps the second press from adding a second set of
            // caps on top of the first.
            if (RevitRoofCovering.Ours(d, roof) is { Count: > 0 } previous) d.Delete(previous.ToList());
            var run = RevitRoofCovering.Read(d, roof).Where(l => kinds.Contains(l.Kind)).ToList();
            var placed = RevitRoofCovering.Make(d, RoofCoveringPlanner.Plan(run, kinds, 330, chosen.ContainsKey, 40).Pieces, chosen).Placed.Count;
            t.Commit();
            return placed;
        }
        var first = Press();
        var second = Press();

        Assert.True(first > 0);
        Assert.Equal(first, second);
        var instances = All<FamilyInstance>(d);
        // Every Ridge Cap instance in the model comes from the second press, so the first press's
        // caps are gone.
        Assert.Equal(second, instances.Count(i => i.Symbol.Family.Name == "Ridge Cap"));
        Assert.Single(instances, i => i.Symbol.Family.Name == RevitRoofPanel.MassName(roof));
    }

    [Fact]
    public void QuickAnnotateDimensionsARoomAcrossItsDoorToTheDoorsLeftAndRightPlanes()
    {
        var d = new Document();
        // The document's active view is taken as the plan the rooms are read and annotated in.
        var view = (ViewPlan)d.ActiveView!;
        var door = Family("Single Door", BuiltInCategory.OST_Doors, -450, 450, -100, 100, 0, 2000, ("Left", -450), ("Right", 450));
        Room room;
        FamilyInstance placed;
        using (var t = new Transaction(d, "draw"))
        {
            t.Start();
            var symbol = StandInModel.Load(d, door);
            symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)!.Set(F(900));
            var south = Wall(d, 0, 0, 5000, 0);
            Wall(d, 5000, 0, 5000, 4000); Wall(d, 5000, 4000, 0, 4000); Wall(d, 0, 4000, 0, 0);
            placed = d.Create.NewFamilyInstance(new XYZ(F(2500), 0, 0), symbol, south, Level1(d), StructuralType.NonStructural);
            // The room point is the middle of the 5 × 4 m walls, inside the loop they close.
            room = d.Create.NewRoom(Level1(d), new UV(F(2500), F(2000)));
            t.Commit();
        }

        var rooms = RevitQuickAnnotate.Rooms(view);
        // The stored tag settings are filled in with the document's own types before annotating.
        var settings = TagSettingStorage.Read(d).Fill(RevitQuickAnnotate.Types(d));
        RevitQuickAnnotate.Done done;
        using (var t = new Transaction(d, "OBTALIX: Quick Annotate"))
        {
            t.Start();
            done = RevitQuickAnnotate.Annotate(d, view, rooms, settings, [], true, false, false);
            t.Commit();
        }

        Assert.Equal(room.Id, Assert.Single(rooms).Id);
        // 18.24 m² is 4800 × 3800 mm, a room 100 mm inside each of the walls' 5000 × 4000 centre
        // lines.
        Assert.Equal(18.24, room.Area * Mm * Mm / 1e6, 2);
        Assert.Empty(done.Problems);
        // The run along the door's wall goes face to door side to door side to face: 1950, 900, 1950.
        var across = new FilteredElementCollector(d, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Single(x => x.References.Cast<Reference>().Count(r => r.ElementId == placed.Id) == 2);
        // The inner face is at x = 100 and the door's planes are at 2500 ∓ 450, so 2050 − 100 =
        // 1950, then 900, then 4900 − 2950 = 1950.
        Assert.Equal([1950, 900, 1950], across.Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value!.Value * Mm)));
    }
}
