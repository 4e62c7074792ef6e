/*
 * Each model or structure job is driven here through the calls its command makes. The jobs read
 * the document built in the test, plan in the Core planners, then write inside a Revit transaction
 * or through Apply of a change set, and the test reads the result back. Family files are written
 * with Rfa before a document loads them with Load or the writer's own loaders. Several tests run a
 * job twice to check that a second run adds nothing, holds back, or replaces what the first made.
 * Some results are read from RevitModelWriter's static members after the write: LastRoofMade,
 * MitresCut, EndsSquare and HookNotes. SyncedAddinFamily is swapped for one test and put back in a
 * finally block.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Changes;
using Obtalix.Core.FloorSlab;
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;
using Obtalix.Core.RoofStructure;
using Obtalix.Core.Sections;
using Obtalix.Core.SitePlan;
using Obtalix.Core.Truss;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.WallCornice;
using Obtalix.Core.WallTies;
using Obtalix.Core.WallJoins;
using Obtalix.Core.Wiring;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Commands;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

/// <summary>The model and structure jobs, each through the steps its command runs below its window.</summary>
public class ModelStructureJobTests
{
    /// <summary>A door or window set into a wall, centred at (x, y) with its sill at z (mm).</summary>
    private static FamilyInstance Insert(Document document, FamilySymbol symbol, Wall wall, double x, double y, double z) =>
        document.Create.NewFamilyInstance(new XYZ(x / Ft, y / Ft, z / Ft), symbol, wall, Level1(document), StructuralType.NonStructural);

    /// <summary>
    /// Builds the two opening families used by the wall tests: a door 900 wide and 2100 high, and a
    /// window 1200 square. Each has Width and Height parameters and a type named by its size, and
    /// both files go into one new folder. The caller gets back the two file paths and passes them
    /// to Load.
    /// </summary>
    private static (string Door, string Window) DoorAndWindow()
    {
        // Every call makes its own new temporary subfolder, so two tests that both write Door 900
        // and Window 1200 never share the files.
        string folder = Directory.CreateTempSubdirectory("h18-openings").FullName;
        // The boxes are centred on the insertion point and run from z 0 up to the opening's
        // height. Insert's z therefore places the sill, and the head lands at sill plus height,
        // for example 900 + 1200 = 2100 for the window.
        return (Rfa("Door 900", BuiltInCategory.OST_Doors, Box(-450, -100, 450, 100), 0, 2100, "900x2100", [("Width", 900), ("Height", 2100)], folder),
            Rfa("Window 1200", BuiltInCategory.OST_Windows, Box(-600, -100, 600, 100), 0, 1200, "1200x1200", [("Width", 1200), ("Height", 1200)], folder));
    }

    /// <summary>The add-in's band family in <c>Families/</c> with its first type, offered to the document as the command does.</summary>
    private static FamilySymbol Band(Document document, string family)
    {
        // The first type listed for the family gives its type name, width and height. The family's
        // box is 1000 long, the width across, and centred on the axis from -height/2 to +height/2.
        var (type, width, height) = RevitCorniceFamily.Types(family)[0];
        // The family is written as curve-driven structural framing so that its pieces can be
        // placed along lines. No folder is given, so the file goes to Rfa's default folder, which
        // the Offer call on the next line loads into the document.
        Rfa(family, BuiltInCategory.OST_StructuralFraming, Box(0, -width / 2, 1000, width / 2), -height / 2, height / 2, type,
            [(RevitCorniceFamily.Width, width), (RevitCorniceFamily.Height, height)], placement: FamilyPlacementType.CurveDrivenStructural);
        // Offer must load the family before First can name its type, and before the framing types
        // of the next lines include it.
        RevitCorniceFamily.Offer(document, family);
        // First returns the name of the type the command would pick. The symbol with that name is
        // then looked up among the document's framing types, and First(...) throws if no symbol
        // matches.
        string first = RevitCorniceFamily.First(document, family);
        return RevitWallCornice.FramingTypes(document).First(s => RevitWallCornice.Name(s) == first);
    }

    /// <summary>
    /// The jobs stamp the pieces they place with their command name in the instance Comments
    /// parameter, so this lookup counts one job's output. Instances without that parameter give
    /// null and are skipped.
    /// </summary>
    private static List<FamilyInstance> Commented(Document document, string comment) =>
        All<FamilyInstance>(document).Where(i => i.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() == comment).ToList();

    /// <summary>
    /// Single throws unless the wall has exactly one exterior side face, so the cornice and sweep
    /// tests fail at once if a wall's faces cannot be read.
    /// </summary>
    private static Reference Exterior(Wall wall) => HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior).Single();

    [Fact]
    public void SitePlanScalesTheClosedBoundaryToTheDeedAreaAndRedrawsItsLinesAndTexts()
    {
        // A new document opens on a plan view, and the site plan is kept on that view, addressed
        // by its UniqueId and drawn at its scale.
        var document = new Document();
        var view = (ViewPlan)document.ActiveView!;
        // A 40 m × 40 m plot clicked pin by pin (1,600 m²); the deed says 1 rai 2 ngan 50.5 wa.
        var data = new SitePlanData([]);
        // Each pin gets a fresh 32-hex-digit id from a GUID. The four pins go round the square
        // counter-clockwise, and their order is what the width check later reads through Pins[0]
        // and Pins[1].
        foreach (var at in new[] { new Pt(0, 0), new Pt(40000, 0), new Pt(40000, 40000), new Pt(0, 40000) })
            data = SiteEdits.AddPin(data, at, Guid.NewGuid().ToString("N"));
        // Close gives the closed boundary, and data itself stays open for the last assertion.
        var closed = SiteEdits.Close(data)!;
        // The first draw has to succeed, because the rescale then works on a layer that already
        // holds the boundary.
        Assert.True(Apply(document, SitePlanDraw.Update(view.UniqueId, view.Scale, closed)).Success);
        // In Thai units 1 rai is 1600 m², 1 ngan is 400 m² and 1 square wa is 4 m², so the deed
        // parses to 1600 + 800 + 202 = 2602 m².
        Assert.True(ThaiArea.TryParse("1", "2", "50.5", out var deed, out _));

        // ToDeed returns the scaled boundary, the linear factor and the centre it scaled about.
        // Area grows with the square of the factor, so the factor is sqrt(2602 / 1600) ≈ 1.2752
        // and each 40 000 side becomes about 51 010 mm.
        var (scaled, factor, centre) = SiteEdits.ToDeed(closed, deed.SquareMetres)!.Value;
        // Rescale is handed the factor and centre together with the scaled data, so the drawn
        // lines and texts are redrawn to match the pins kept in JSON.
        ChangeSetResult result = Apply(document, SitePlanDraw.Rescale(view.UniqueId, view.Scale, scaled, factor, centre));

        Assert.Empty(result.Failures);
        // The kept data is read back from the JSON stored on the view's layer, not from the scaled
        // object in memory, so the assertions cover what was written.
        var kept = SitePlanJson.TryRead(RevitViewLayerReader.Read(view, SitePlanDraw.Layer).Json)!;
        // The shoelace area of the kept pins must hit 2602 m² to six decimals.
        Assert.Equal(2602, SiteGeometry.AreaM2(kept.Pins), 6);
        // Pins[0] and Pins[1] were the bottom edge, so their X gap is the scaled side, about 51
        // 010 mm.
        Assert.Equal(Math.Sqrt(2602.0 / 1600) * 40000, kept.Pins[1].At.X - kept.Pins[0].At.X, 3);
        // The elements drawn under the layer's Boundary key are the four lines. Each must have the
        // scaled side length to one decimal, after converting feet to mm.
        var boundary = RevitViewLayerReader.Drawn(view, SitePlanDraw.Layer, SitePlanDraw.Boundary).Select(document.GetElement).OfType<CurveElement>().ToList();
        Assert.Equal(4, boundary.Count);
        Assert.All(boundary, c => Assert.Equal(Math.Sqrt(2602.0 / 1600) * 40000, c.GeometryCurve.Length * Ft, 1));
        // The area text spells the deed area back in rai, ngan and square wa, not in m².
        var texts = RevitViewLayerReader.Drawn(view, SitePlanDraw.Layer, SitePlanDraw.Area).Select(document.GetElement).OfType<TextNote>().Select(t => t.Text);
        Assert.Contains("เนื้อที่ 1 ไร่ 2 งาน 50.5 ตร.วา", texts);
        // There is one name label per pin, so four for the four corners.
        Assert.Equal(4, RevitViewLayerReader.Drawn(view, SitePlanDraw.Layer, SitePlanDraw.Names).Count);
        // A boundary left open has no area to fit.
        Assert.Null(SiteEdits.ToDeed(data, deed.SquareMetres));
    }

    [Fact]
    public void SitePlanImportKeepsAPinHigherOnTheImageFurtherNorth()
    {
        // A 100 × 50 px plot clicked from the image's top-left corner, pixels counted down; 1 m a pixel.
        Pt[] pins = [new(0, 0), new(100, 0), new(100, 50), new(0, 50)];
        // The image is 200 × 100 px, the four pins run clockwise on screen from the top-left
        // corner, and the labels are "1" to "4". The other numbers and the paper are passed as the
        // command passes them and are not checked here.
        var input = new SiteImportInput(200, 100, pins, ["1", "2", "3", "4"], 5000, MapPaper.Of("A4", true), 500, new Pt(50, 25), new SiteLabels(), false);
        // The id factory counts from 0. The lookups below by "0" and "3" rely on Plan asking for
        // one id per pin in the pins' order.
        int n = 0;
        // The pin at pixel row 0 sits higher on the image than the one at row 50. At 1 m a pixel
        // it must end up 50 px × 1000 = 50 000 mm further along +Y.
        var plan = SiteImport.Plan(input, new Pt(0, 0), () => (n++).ToString())!;
        Assert.Equal(50000, plan.Data.Pins.Single(p => p.Id == "0").At.Y - plan.Data.Pins.Single(p => p.Id == "3").At.Y, 3);
    }

    [Fact]
    public void VicinityMapCreatesItsViewAndDrawsTheRoadTemplesAndOneProjectSite()
    {
        // These are the two annotation families the map places, one for temples and one for the
        // project site. They are written to files before any document exists.
        Rfa(Landmarks.FamilyName(Landmark.Temple), BuiltInCategory.OST_GenericAnnotation, Box(-1, -1, 1, 1), 0, 0.1, "1");
        Rfa("KH_Map_Project", BuiltInCategory.OST_GenericAnnotation, Box(-1, -1, 1, 1), 0, 0.1, "1");
        var document = new Document();
        // The map's view is made by its own change set at the default scale, and FindView with no
        // name then finds it.
        Assert.True(Apply(document, MapChangeSet.CreateView(MapChangeSet.DefaultScale)).Success);
        var view = RevitVicinityMapReader.FindView(document, null)!;
        var map = RevitVicinityMapReader.Read(document, view).Map;
        // before holds the map as read from the new view. Update is given both maps so it can work
        // out what to draw, move or remove.
        var before = map;
        // A main road 100 m long through the origin, with a name given.
        map = MapEdits.Add(map, MapKind.MainRoad, "ถนนพหลโยธิน", [new Pt(-50000, 0), new Pt(50000, 0)], "r1");
        map = MapEdits.Add(map, MapKind.Temple, "", [new Pt(-20000, 20000)], "t1");
        map = MapEdits.Add(map, MapKind.Temple, " ", [new Pt(20000, 20000)], "t2");
        // The project site is added as p1 and then again as p2. There is only one site, so the
        // second add moves it; the site keeps id p1 and takes the new point (0, -10000).
        map = MapEdits.Add(map, MapKind.Project, "", [new Pt(0, 10000)], "p1");
        // Drawing the site a second time moves the one there is.
        map = MapEdits.Add(map, MapKind.Project, "", [new Pt(0, -10000)], "p2");

        ChangeSetResult result = Apply(document, MapChangeSet.Update(view.UniqueId, view.Scale, before, map));

        Assert.Empty(result.Failures);
        var read = RevitVicinityMapReader.Read(document, view).Map;
        string temple = Landmarks.Name(Landmark.Temple);
        // The site's name is the first default name for a project, taken here from an empty map so
        // the test does not spell it out.
        Assert.Equal(["ถนนพหลโยธิน", temple + " 1", temple + " 2", MapEdits.NextName(new MapData([]), MapKind.Project)], read.Items.Select(i => i.Name));
        Assert.Equal(new Pt(0, -10000), Assert.Single(read.Items, i => i.Kind == MapKind.Project).Points[0]);
        // The road is drawn as one filled region under the layer's roads key.
        Assert.IsType<FilledRegion>(Assert.Single(RevitViewLayerReader.Drawn(view, MapChangeSet.Layer, MapChangeSet.RoadsSource).Select(document.GetElement)));
        // Three family instances are owned by the map view: two temple markers and one project
        // marker. The moved site does not leave a second marker behind.
        Assert.Equal(3, All<FamilyInstance>(document).Count(i => i.OwnerViewId == view.Id));
        // Its label is found under p1, the id the site kept when it moved.
        Assert.Single(RevitViewLayerReader.Drawn(view, MapChangeSet.Layer, "p1").Select(document.GetElement).OfType<TextNote>());
    }

    [Fact]
    public void WallJoinJoinsTheWallWithTheDoorToItsTwinSoItCutsThenFindsThePairJoined()
    {
        // The door family goes into its own new folder, apart from the one DoorAndWindow writes.
        var door = Rfa("Door 900", BuiltInCategory.OST_Doors, Box(-450, -100, 450, 100), 0, 2100, "900x2100",
            folder: Directory.CreateTempSubdirectory("h18-door").FullName);
        var document = new Document();
        var symbol = Load(document, door);
        Wall a, b, far;
        using (var transaction = new Transaction(document, "walls"))
        {
            transaction.Start();
            // Two 200 walls face to face, a door in the first; a third wall 2 m off.
            a = Wall(document, 0, 0, 4000, 0);
            b = Wall(document, 0, 200, 4000, 200);
            far = Wall(document, 0, 2200, 4000, 2200);
            // The door goes into wall a, so a is the wall that must cut b for the door's opening
            // to go through both.
            document.Create.NewFamilyInstance(new XYZ(2000 / Ft, 0, 0), symbol, a, Level1(document), StructuralType.NonStructural);
            transaction.Commit();
        }
        // Read lists every wall in the document. Only a's id is picked, so the planner looks for
        // partners of a alone.
        var walls = RevitWallJoin.Read(document);
        var picked = new HashSet<string> { RevitWallJoin.Id(a.Id) };

        // The pairs already joined are passed in, so a pair can come back marked Joined and be
        // left out of the write.
        var pairs = WallJoinPlanner.Plan(walls, picked, WallJoinPlanner.DefaultToleranceMm, RevitWallJoin.Joined(document, walls));
        WallJoinOutcome outcome;
        using (var transaction = new Transaction(document, "Wall Join"))
        {
            transaction.Start();
            // Only pairs not yet joined go to Join, which reports how many it joined and which
            // ones failed.
            outcome = RevitWallJoin.Join(document, pairs.Where(p => !p.Joined).ToList());
            transaction.Commit();
        }

        var pair = Assert.Single(pairs);
        Assert.Equal((RevitWallJoin.Id(a.Id), RevitWallJoin.Id(b.Id)), (pair.HostId, pair.OtherId));
        Assert.Equal((1, 0), (outcome.Joined, outcome.Failed.Count));
        Assert.True(JoinGeometryUtils.AreElementsJoined(document, a, b));
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(document, a, b));
        Assert.False(JoinGeometryUtils.AreElementsJoined(document, a, far));
        var again = RevitWallJoin.Read(document);
        // A fresh read now reports the same single pair as already Joined, so a second press would
        // pass nothing to Join.
        Assert.True(Assert.Single(WallJoinPlanner.Plan(again, picked, WallJoinPlanner.DefaultToleranceMm, RevitWallJoin.Joined(document, again))).Joined);
        // Picking only the plain wall far off finds nothing to join.
        Assert.Empty(WallJoinPlanner.Plan(again, new HashSet<string> { RevitWallJoin.Id(far.Id) }, WallJoinPlanner.DefaultToleranceMm, []));
    }

    [Fact]
    public void WallTieSetsLintelsASillBeamAndJambColumnsIntoTheirWallsAndASecondRunPlacesNothingNew()
    {
        // The lintel and sill family is 200 × 150, curve-driven, with its axis at mid-depth (-75
        // to 75). It is written under the name the reader looks for.
        Rfa(RevitWallTieReader.BeamFamily, BuiltInCategory.OST_StructuralFraming, Box(0, -100, 1000, 100), -75, 75, "200x150", [("b", 200), ("h", 150)],
            placement: FamilyPlacementType.CurveDrivenStructural);
        // The jamb column family is 200 × 150 and stands 1000 high from its base, under the
        // reader's column family name.
        Rfa(RevitWallTieReader.ColumnFamily, BuiltInCategory.OST_StructuralColumns, Box(-100, -75, 100, 75), 0, 1000, "200x150", [("b", 200), ("h", 150)]);
        var (doorRfa, windowRfa) = DoorAndWindow();
        var document = new Document();
        FamilySymbol door = Load(document, doorRfa), window = Load(document, windowRfa);
        Wall a, b;
        using (var transaction = new Transaction(document, "walls"))
        {
            transaction.Start();
            // a runs along x from 0 to 5000, and b turns at its end up to y 4000.
            a = Wall(document, 0, 0, 5000, 0);
            b = Wall(document, 5000, 0, 5000, 4000);
            // A copy of the first wall type is given one 40 mm structural layer, so the third wall
            // is much thinner than the other two.
            var thin = (WallType)((WallType)new FilteredElementCollector(document).OfClass(typeof(WallType)).First()).Duplicate("Thin 40");
            thin.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 40 / Ft, ElementId.InvalidElementId));
            Wall(document, 0, 4000, 5000, 4000, type: thin);
            // The door is centred on a at 2500 with its sill at 0, so its jambs are at 2050 and
            // 2950 and its head at 2100.
            Insert(document, door, a, 2500, 0, 0);
            // The window is centred on b at y 2000 with its sill at 900, so its jambs are at 1400
            // and 2600 along b and its head at 900 + 1200 = 2100.
            Insert(document, window, b, 5000, 2000, 900);
            transaction.Commit();
        }
        // scan holds the walls to tie, the walls skipped, and the ties already in the model, which
        // are none on this first read.
        var scan = RevitWallTieReader.Read(document);
        // Every scanned wall gets the default profile. The placements already in the model are
        // passed so that PlaceAll can take them into account.
        var placements = WallTiePlacement.PlaceAll(scan.Walls.Select(w => (w, TieProfile.Default)), scan.Existing.Select(e => e.Placed).OfType<TiePlacement>(), out _);

        // Compare turns the placements and the existing ties into create, replace and remove
        // actions, and Build makes the change set that Apply writes.
        ChangeSetResult result = Apply(document, WallTieChangeSet.Build(WallTieChangeSet.Compare(placements, scan.Existing.ToList()), placements));

        Assert.Empty(result.Failures);
        // Of the three walls, two are taken and one is skipped.
        Assert.Equal(2, scan.Walls.Count);
        Assert.Single(scan.Skipped);
        // Lintels over the door's and the window's heads at 2100, a sill beam under the window, a column each side of both.
        Assert.Equal([2100d, 2100d], placements.Where(p => p.Member.Kind == TieKind.Lintel).Select(p => Math.Round(p.Member.BottomMm)));
        Assert.Equal(900, Assert.Single(placements, p => p.Member.Kind == TieKind.Sill).Member.TopMm, 6);
        // The columns sit outside each jamb. With the column 150 along the wall, the door's left
        // column starts at 2050 - 150 = 1900 and its right at 2950. On b the window's columns
        // start at 1400 - 150 = 1250 and at 2600.
        Assert.Equal([1900d, 2950d, 1250d, 2600d], placements.Where(p => p.Member.Kind == TieKind.Column).Select(p => Math.Round(p.Member.StartMm)));
        // The ties are found by their family name. There must be one instance for each placement,
        // so nothing was left unplaced or made twice.
        var ties = All<FamilyInstance>(document).Where(f => RevitWallTieReader.IsTie(f.Symbol.FamilyName)).ToList();
        Assert.Equal(placements.Count, ties.Count);
        // Each tie is geometry-joined to one of the two walls it sits in.
        Assert.All(ties, t => Assert.Contains(JoinGeometryUtils.GetJoinedElements(document, t), id => id == a.Id || id == b.Id));
        var after = RevitWallTieReader.Read(document);
        // This is a second run on a fresh read. The ties now in the model come back as existing
        // placements, and Compare must find nothing to create, replace or remove.
        var again = WallTiePlacement.PlaceAll(after.Walls.Select(w => (w, TieProfile.Default)), after.Existing.Select(e => e.Placed).OfType<TiePlacement>(), out _);
        var second = WallTieChangeSet.Compare(again, after.Existing.ToList());
        Assert.Equal((0, 0, 0), (second.Count(TieActionKind.Create), second.Count(TieActionKind.Replace), second.Count(TieActionKind.Remove)));
    }

    [Fact]
    public void WallCorniceFramesEachOpeningOnThePickedFaceAndJoinsItsPieces()
    {
        var (doorRfa, windowRfa) = DoorAndWindow();
        var document = new Document();
        // The band's symbol is the one the cornice command would pick from its own family.
        var symbol = Band(document, RevitCorniceFamily.WallCornice);
        FamilySymbol door = Load(document, doorRfa), window = Load(document, windowRfa);
        Wall wall, plain;
        using (var transaction = new Transaction(document, "walls"))
        {
            transaction.Start();
            // The framed wall is 6000 long. The plain wall has no openings and is used only for
            // the last assertion.
            wall = Wall(document, 0, 0, 6000, 0);
            plain = Wall(document, 0, 4000, 4000, 4000);
            // The window is centred at x 1500 with its sill at 900, and the door is centred at
            // 4000 from the floor, so both openings lie on one exterior face.
            Insert(document, window, wall, 1500, 0, 900);
            Insert(document, door, wall, 4000, 0, 0);
            transaction.Commit();
        }
        // Measure reads the band's section from the loaded symbol. Its BandMm and ProjectionMm
        // drive the planners below.
        var section = RevitWallCornice.Measure(document, symbol);
        // The exterior face is read with 15 passed as the command passes it. The openings found on
        // that face are what the planner frames.
        var face = RevitWallCornice.Read(document, Exterior(wall), 15)!;
        // The last argument tells the planner whether the family has an axis to mitre about. It is
        // true only when AxisOf finds one.
        var plan = CornicePlanner.Plan(face.Openings, section.BandMm, 50, CorniceSides.Around, RevitCorniceFamily.AxisOf(symbol) is not null);

        (IReadOnlyList<ElementId> Ids, int Joins, int Miters) made;
        using (var transaction = new Transaction(document, "Wall Cornice"))
        {
            transaction.Start();
            // Make places the planned pieces, joins them, and returns the placed ids with the
            // counts of joins and mitres.
            made = RevitWallCornice.Make(document, face, plan, symbol, section);
            transaction.Commit();
        }

        Assert.Equal(2, face.Openings.Count);
        // Four pieces round the window, three round the door (none across its foot), joined at their corners.
        var pieces = Commented(document, "Wall Cornice");
        // The total is 4 + 3 = 7 pieces: a full frame round the window and three sides round the
        // door.
        Assert.Equal(7, pieces.Count);
        Assert.Equal(made.Ids.Order(), pieces.Select(p => p.Id).Order());
        Assert.Equal(plan.Joins.Count, made.Joins);
        // Each joined pair is counted once by asking only about q with a higher id than p. The sum
        // must equal the joins Make reported.
        Assert.Equal(made.Joins, pieces.Sum(p => pieces.Count(q => q.Id > p.Id && JoinGeometryUtils.AreElementsJoined(document, p, q))));
        // The face of a wall with no openings gives nothing to frame.
        Assert.Empty(CornicePlanner.Plan(RevitWallCornice.Read(document, Exterior(plain), 15)!.Openings, section.BandMm, 50, CorniceSides.Around, false).Pieces);
    }

    [Fact]
    public void WallSweepRunsRoundTheWallsAndUpThePickedPointsCutAtTheOpenings()
    {
        var (doorRfa, windowRfa) = DoorAndWindow();
        var document = new Document();
        var symbol = Band(document, RevitCorniceFamily.WallSweep);
        FamilySymbol door = Load(document, doorRfa), window = Load(document, windowRfa);
        Wall[] walls;
        using (var transaction = new Transaction(document, "walls"))
        {
            transaction.Start();
            // Drawn clockwise so that each wall's exterior faces out.
            walls = [Wall(document, 0, 0, 0, 4000), Wall(document, 0, 4000, 6000, 4000), Wall(document, 6000, 4000, 6000, 0), Wall(document, 6000, 0, 0, 0)];
            // Two windows sit in the top wall, walls[1], at x 1500 and 4500 with sills at 900. The
            // door is in the bottom wall, walls[3], at x 3000.
            Insert(document, window, walls[1], 1500, 4000, 900);
            Insert(document, window, walls[1], 4500, 4000, 900);
            Insert(document, door, walls[3], 3000, 0, 0);
            transaction.Commit();
        }
        var section = RevitWallCornice.Measure(document, symbol);
        // Whether the pieces can be mitred depends on the family having an axis, as in the cornice
        // test.
        bool mitred = RevitCorniceFamily.AxisOf(symbol) is not null;
        // The command's Plan: each picked face as a profile along its own span, then back on the face.
        var faces = walls.Select(w => RevitWallCornice.Read(document, Exterior(w), 15)!).ToList();
        // Each face becomes a SweepFace whose id is its index as text, with its ends at height 0
        // in mm and its outward direction. Openings are shifted to count from the face's own
        // start, so an opening at 900 on a face starting at 100 becomes 800.
        var profiles = faces.Select((f, i) =>
        {
            XYZ s = RevitWallCornice.At(f, f.StartMm, 0), t = RevitWallCornice.At(f, f.EndMm, 0);
            return new SweepFace(i.ToString(), s.X * Ft, s.Y * Ft, t.X * Ft, t.Y * Ft, f.Out.X, f.Out.Y,
                f.Openings.Select(o => o with { LeftMm = o.LeftMm - f.StartMm, RightMm = o.RightMm - f.StartMm }).ToList());
        }).ToList();
        // This is the horizontal band at 900. The null is passed as the command passes it.
        var horizontal = SweepPlanner.Horizontal(profiles, 900, section.BandMm, section.ProjectionMm, null, mitred);
        // The face index stored in OpeningId finds the face again, and StartMm is added back so
        // each piece's U is measured along the face as Place expects.
        var around = horizontal.Pieces.Select(p => { var f = faces[int.Parse(p.OpeningId)]; return (f, p with { StartU = p.StartU + f.StartMm, EndU = p.EndU + f.StartMm }); }).ToList();
        // Two points picked on the window wall's face, measured along it as the command does: one through a window, one clear of it.
        var b = faces[1];
        // The picked x is turned into a distance u along face b by projecting the point's offset
        // from the face origin onto Along. The point at x 1500 lands in the first window.
        var up = new[] { 1500.0, 3000.0 }.Select(x => (new XYZ(x / Ft, b.Origin.Y, 1000 / Ft) - b.Origin).DotProduct(b.Along) * Ft)
            .SelectMany(u => SweepPlanner.Vertical(RevitWallCornice.Id(walls[1].Id), u, 0, b.TopMm, section.BandMm, b.Openings).Select(p => (b, p))).ToList();

        int joined;
        using (var transaction = new Transaction(document, "Wall Sweep"))
        {
            transaction.Start();
            // The band pieces are placed and joined. The vertical pieces are placed afterwards and
            // take no part in the joins.
            var placed = RevitWallCornice.Place(document, around, symbol, section, "Wall Sweep");
            joined = RevitWallCornice.JoinAll(document, placed, horizontal.Joins);
            RevitWallCornice.Place(document, up, symbol, section, "Wall Sweep");
            transaction.Commit();
        }

        // At 900 the band runs round all four walls, broken by the two windows and the door.
        Assert.Equal(7, around.Count);
        Assert.Equal(3, up.Count);
        // All pieces carry the same comment, so 7 horizontal plus 3 vertical makes 10.
        Assert.Equal(10, Commented(document, "Wall Sweep").Count);
        Assert.Equal(horizontal.Joins.Count, joined);
        // A height above the walls' tops gives no vertical piece.
        Assert.Empty(SweepPlanner.Vertical(RevitWallCornice.Id(walls[1].Id), up[^1].Item2.StartU, 3500, b.TopMm, section.BandMm, b.Openings));
    }

    [Fact]
    public void CeilingBorderTrimsTheOuterEdgeAndTheHoleOfACeilingAndJoinsTheCorners()
    {
        var document = new Document();
        var symbol = Band(document, RevitCorniceFamily.CeilingBorder);
        // The last vertex is joined back to the first through the modulo, so each list of points
        // gives a closed loop in mm at z 0.
        CurveLoop Loop(params (double X, double Y)[] p) =>
            CurveLoop.Create(p.Select((q, i) => (Curve)Line.CreateBound(new XYZ(q.X / Ft, q.Y / Ft, 0), new XYZ(p[(i + 1) % p.Length].X / Ft, p[(i + 1) % p.Length].Y / Ft, 0))).ToList());
        Ceiling ceiling;
        Floor floor;
        using (var transaction = new Transaction(document, "ceiling"))
        {
            transaction.Start();
            // The ceiling hangs at a level 2700 up.
            var level = Level.Create(document, 2700 / Ft);
            // The outer loop is 4000 × 3000 and the second loop cuts a 1000 × 1000 hole in its
            // middle.
            ceiling = Ceiling.Create(document, [Loop((0, 0), (4000, 0), (4000, 3000), (0, 3000)), Loop((1500, 1000), (2500, 1000), (2500, 2000), (1500, 2000))],
                All<CeilingType>(document).First().Id, level.Id);
            // The floor has the same outline and is there only to show that the command does not
            // offer a floor.
            floor = Floor.Create(document, [Loop((0, 0), (4000, 0), (4000, 3000), (0, 3000))], All<FloorType>(document).First().Id, Level1(document).Id);
            transaction.Commit();
        }
        var section = RevitWallCornice.Measure(document, symbol);
        var outline = RevitCeilingBorder.Read(document, ceiling)!;
        // Passing true takes the hole's loop as well as the outer edge.
        var planned = CeilingBorderPlanner.Plan(outline.Loops, true, outline.Underside, section.BandMm, section.ProjectionMm, RevitCorniceFamily.AxisOf(symbol) is not null);
        // Each planned face id maps to the ceiling face the pieces are placed on.
        var faces = planned.Faces.ToDictionary(f => f.Id, f => RevitCeilingBorder.Face(ceiling, f));

        int joined;
        using (var transaction = new Transaction(document, "Ceiling Border"))
        {
            transaction.Start();
            var placed = RevitWallCornice.Place(document, planned.Bands.Pieces.Select(p => (faces[p.OpeningId], p)), symbol, section, "Ceiling Border");
            // For a plane z = Ax + By + C, the vector (-A, -B, 1) is its upward normal. Each piece
            // is rolled to stand square to the underside.
            foreach (var piece in placed) RevitWallCornice.Roll(document, piece, new XYZ(-outline.Underside.A, -outline.Underside.B, 1).Normalize());
            // The document is regenerated before joining so that the joins see the rolled pieces.
            document.Regenerate();
            joined = RevitWallCornice.JoinAll(document, placed, planned.Bands.Joins);
            transaction.Commit();
        }

        // Four pieces round the ceiling's edge and four round its hole, hung under it: their axes half the 75 band below its underside.
        var pieces = Commented(document, "Ceiling Border");
        Assert.Equal(8, pieces.Count);
        // The axis is 75 / 2 = 37.5 below the underside, so the band hangs wholly under the
        // ceiling.
        Assert.All(pieces, p => Assert.Equal(outline.Underside.C - 37.5, ((LocationCurve)p.Location!).Curve.GetEndPoint(0).Z * Ft, 0));
        // There are eight joins: the four outer corners and the four corners of the hole.
        Assert.Equal(8, planned.Bands.Joins.Count);
        Assert.Equal(8, joined);
        // Without holes only the outer edge; a floor is not offered for picking.
        Assert.Equal(4, CeilingBorderPlanner.Plan(outline.Loops, false, outline.Underside, section.BandMm, section.ProjectionMm, false).Bands.Pieces.Count);
        Assert.False(RevitCeilingBorder.Offered(floor));
    }

    /// <summary>Two 4 × 5 m bays between seven 200 × 400 beams whose tops lie on Level 2 at 3000.</summary>
    private static (Document Document, Level Level, View View) TwoBays()
    {
        // The beam family is 200 wide, with its top at its axis and its bottom at -400. Beams
        // drawn at 3000 therefore have their tops at 3000.
        var beam = Rfa("Test Beam", BuiltInCategory.OST_StructuralFraming, Box(0, -100, 1000, 100), -400, 0, "200x400",
            [("b", 200), ("h", 400)], Directory.CreateTempSubdirectory("h18-beam").FullName, placement: FamilyPlacementType.CurveDrivenStructural);
        var document = new Document();
        var symbol = Load(document, beam);
        Level level;
        using (var transaction = new Transaction(document, "beams"))
        {
            transaction.Start();
            // Level 2 is at 3000, the height the beam lines are drawn at.
            level = Level.Create(document, 3000 / Ft);
            level.Name = "Level 2";
            // Two beams run along each of y 0 and y 5000, and three run along y at x 0, 4000 and
            // 8000, closing two 4000 × 5000 bays.
            foreach (var (x1, y1, x2, y2) in new[] { (0, 0, 4000, 0), (4000, 0, 8000, 0), (0, 5000, 4000, 5000), (4000, 5000, 8000, 5000), (0, 0, 0, 5000), (4000, 0, 4000, 5000), (8000, 0, 8000, 5000) })
                document.Create.NewFamilyInstance(Line.CreateBound(new XYZ(x1 / Ft, y1 / Ft, 3000 / Ft), new XYZ(x2 / Ft, y2 / Ft, 3000 / Ft)), symbol, level, StructuralType.Beam);
            transaction.Commit();
        }
        // The first plan view is what the slab and plank writers draw their labels in.
        return (document, level, All<ViewPlan>(document).First());
    }

    [Fact]
    public void FloorSlabPoursTheTwoPickedBaysAndHoldsThemBackOnceTheyHaveSlabs()
    {
        var (document, level, view) = TwoBays();
        // Beams returns the level's beams for planning and their ids through beamIds, which
        // PlaceSlab is handed.
        var beams = RevitFloorSlabReader.Beams(document, level, out var beamIds);
        IReadOnlyList<SlabPick> picks = [];
        (picks, _, _) = SlabPlanner.Toggle(picks, new SlabPick(2000, 2500), beams, 600);
        (picks, _, _) = SlabPlanner.Toggle(picks, new SlabPick(6000, 2500), beams, 600);
        // A click where no beams close a bay is refused with its message.
        var (refused, said, _) = SlabPlanner.Toggle(picks, new SlabPick(20000, 20000), beams, 600);
        // The outlines of the level's floors are passed so that bays already holding a slab come
        // back not Ok. There are none yet.
        var rows = SlabPlanner.Plan(picks, beams, SlabEdge.Inside, 600, [.. RevitFloorSlabReader.Floors(document, level).Select(f => f.outline)]);

        var writer = new RevitModelWriter(document);
        using (var transaction = new Transaction(document, "Floor Slab"))
        {
            transaction.Start();
            var type = writer.LorrivanFloorType();
            foreach (var row in rows.Where(r => r.Ok))
                writer.PlaceSlab(row.Bay, type, level, SlabFinder.TopMm(row.Bay, SlabTopFrom.Beams, 3000, 0), view, null!, false,
                    SlabFinder.LabelPoint(row.Bay.Outline), false, beamIds);
            transaction.Commit();
        }

        Assert.Equal(7, beams.Count);
        Assert.Equal((2, 2), (picks.Count, refused.Count));
        Assert.NotNull(said);
        var floors = All<Floor>(document);
        Assert.Equal(2, floors.Count);
        Assert.All(floors, f => Assert.Equal(3000, f.get_BoundingBox(null)!.Max.Z * Ft, 1));
        // With SlabEdge.Inside each slab starts at the beam's inner face, 100 in from the beam
        // line. Min.X near 100 and 4100, rounded to the hundred and less 100, gives 0 and 4000.
        Assert.Equal([0d, 4000d], floors.Select(f => Math.Round(f.get_BoundingBox(null)!.Min.X * Ft / 100) * 100 - 100).Order());
        // Now the two floors exist, so planning the same picks again holds both bays back.
        var again = SlabPlanner.Plan(picks, beams, SlabEdge.Inside, 600, [.. RevitFloorSlabReader.Floors(document, level).Select(f => f.outline)]);
        Assert.All(again, r => Assert.False(r.Ok));
    }

    [Fact]
    public void PrecastSlabLaysPlanksInTwoBaysAndToppingCoversThemInOnePour()
    {
        var (document, level, view) = TwoBays();
        var beams = RevitFloorSlabReader.Beams(document, level, out _);
        // The planks are 350 wide and 50 thick, matching the family written below.
        var settings = new PlankSettings(350, 50);
        IReadOnlyList<PlankPick> picks = [];
        (picks, _, _) = PlankPlanner.Toggle(picks, new PlankPick(2000, 2500), beams, 600);
        (picks, _, _) = PlankPlanner.Toggle(picks, new PlankPick(6000, 2500), beams, 600);
        // Planks are planned for both picked bays with the span chosen automatically. No existing
        // planks are passed, and the beams bear at 3000.
        var rows = PlankPlanner.Plan(picks, beams, PlankSpan.Auto, null, settings, 600, [], 3000);
        // The add-in's plank family, as long as the planks it lays (the stand-in's solids don't stretch).
        double length = rows.First(r => r.Ok).Layout!.LengthMm;
        Rfa("PrecastPlank(แผ่นพื้นสำเร็จ)", BuiltInCategory.OST_StructuralFraming, Box(0, -175, length, 175), 0, 50, "350x50", [("b", 350), ("h", 50)],
            placement: FamilyPlacementType.CurveDrivenStructural);
        var writer = new RevitModelWriter(document);
        using (var transaction = new Transaction(document, "Precast Slab"))
        {
            transaction.Start();
            // The writer's own loader must find and load the plank family just written, before any
            // type can be read from the document.
            Assert.True(writer.LoadPrecastPlankFamily());
            var type = RevitPrecastSlabReader.Types(document).First();
            foreach (var row in rows.Where(r => r.Ok))
                foreach (var plank in row.Layout!.Planks)
                    writer.PlacePlank(plank, type.Id, level, row.Layout.BottomMm, view, null);
            transaction.Commit();
        }
        // The planks now in the document are what the topping is planned over.
        var planks = RevitPrecastSlabReader.ToppingPlanks(document, level);
        // AllWithPlanks gives the bays that have planks. The planner also gets the existing floor
        // outlines, which are none here.
        var toppingRows = ToppingPlanner.Plan(ToppingPlanner.AllWithPlanks(beams, 600, planks), beams, 600, planks,
            [.. RevitFloorSlabReader.Floors(document, level).Select(f => f.outline)]);
        var pieces = ToppingPlanner.Merge(toppingRows, true);
        using (var transaction = new Transaction(document, "Topping"))
        {
            transaction.Start();
            string? warning = null;
            var toppingType = writer.LorrivanToppingType(50);
            // The edge type is sized from the first piece's plank thickness. Any warning it writes
            // into warning is not checked.
            var edgeType = writer.LorrivanSlabEdgeType(pieces[0].PlankMm, 50, ref warning);
            foreach (var piece in pieces)
                writer.PlaceTopping(piece.Loops, piece.Edges, toppingType, edgeType, level, piece.BottomMm, 50);
            transaction.Commit();
        }

        Assert.Equal(2, rows.Count(r => r.Ok));
        var laid = All<FamilyInstance>(document).Count(RevitPrecastSlabReader.IsPlank);
        Assert.Equal(rows.Sum(r => r.Layout?.Planks.Count ?? 0), laid);
        Assert.True(laid >= 20);
        Assert.Equal(2, toppingRows.Count(r => r.Ok));
        var topping = Assert.Single(All<Floor>(document));
        // On planks 50 thick bearing on the beams at 3000: 50 of topping over them.
        Assert.Equal(3100, topping.get_BoundingBox(null)!.Max.Z * Ft, 1);
        // Planning the planks again: both bays are held back.
        Assert.All(PlankPlanner.Plan(picks, beams, PlankSpan.Auto, null, settings, 600, RevitPrecastSlabReader.Planks(document, level), 3000),
            r => Assert.False(r.Ok));
    }

    [Theory]
    [InlineData(FoKind.Rectangular)]
    [InlineData(FoKind.Triangular)]
    public void FootingRebarGivesTwoFootingsTheirSetsAndSettingsAndASecondRunReplacesThem(FoKind kind)
    {
        (double, double)[] outline = kind == FoKind.Rectangular ? Box(-750, -750, 750, 750) : [(0, 0), (1800, 0), (900, 1560)];
        // The footing runs from 600 below its insertion point up to it. Each kind is written into
        // a new folder of its own.
        var rfa = Rfa("F " + kind, BuiltInCategory.OST_StructuralFoundation, outline, -600, 0, "F1",
            folder: Directory.CreateTempSubdirectory("h18-footing").FullName);
        var document = new Document();
        var symbol = Load(document, rfa);
        var footings = new List<FamilyInstance>();
        using (var transaction = new Transaction(document, "footings"))
        {
            transaction.Start();
            // The bar types are made with mm diameters converted to feet, since Revit's internal
            // length unit is the foot.
            foreach (var (name, mm) in new[] { ("DB16", 16.0), ("DB12", 12.0), ("RB9", 9.0) })
            {
                var bar = RebarBarType.Create(document);
                bar.Name = name;
                bar.BarNominalDiameter = mm / Ft;
            }
            footings.Add(document.Create.NewFamilyInstance(XYZ.Zero, symbol, Level1(document), StructuralType.Footing));
            // The second footing is 6000 along x from the first, so each footing's bars can be
            // told apart through Owned.
            footings.Add(document.Create.NewFamilyInstance(new XYZ(6000 / Ft, 0, 0), symbol, Level1(document), StructuralType.Footing));
            transaction.Commit();
        }
        var settings = new FootingRebarSettings([FoType.Default("F1", kind)]);
        var type = settings.Types[0];
        // One run is the command's Apply in a single transaction. Each footing is read, planned,
        // given its covers, given bars, and then has the settings written on it. Footings that
        // cannot be read drop out through OfType, and the run returns the number of bar sets made.
        int Run()
        {
            int sets = 0;
            using var build = new Transaction(document, FoType.KindEnglish(kind) + ": เหล็กเสริมฐานราก");
            build.Start();
            foreach (var footing in footings.Select(RevitFootingBars.ReadFooting).OfType<RevitFootingBars.Read>())
            {
                // WithCover is passed three nulls, and the plan is made from that cap and the one
                // type.
                var plan = FootingRebarPlanner.Plan(footing.Cap.WithCover(null, null, null), type);
                RevitFootingBars.SetCover(footing.Footing, settings.Cover, settings.CoverBottom, settings.CoverOther);
                sets += RevitFootingBars.Make(footing, plan, type.Mark).Made.Count;
                RevitRebarHosts.Write(footing.Footing, HostRebarSettings.Of("footing", kind.ToString(), settings, type.Mark));
            }
            build.Commit();
            return sets;
        }

        // The first run makes the bars that the second run must replace.
        int made = Run();

        var first = All<Rebar>(document).Select(r => r.Id).ToList();
        // The number of Rebar elements in the document equals the sets made, so each set is one
        // Rebar element.
        Assert.Equal(first.Count, made);
        Assert.All(footings, f => Assert.NotEmpty(RevitFootingBars.Owned(f)));
        Assert.Equal(RevitFootingBars.Owned(footings[0]).Count, RevitFootingBars.Owned(footings[1]).Count);
        // A rectangular footing gets three sets. The triangular case only has to match between its
        // two footings.
        if (kind == FoKind.Rectangular) Assert.Equal(3, RevitFootingBars.Owned(footings[0]).Count);
        var kept = RevitRebarHosts.Read(footings[1])!;
        // The settings kept on the host, read back as JSON, must equal what was written.
        Assert.Equal(HostRebarSettings.Of("footing", kind.ToString(), settings, type.Mark).ToJson(), kept.ToJson());
        Assert.Equal(made, Run());
        var second = All<Rebar>(document).Select(r => r.Id).ToList();
        // The second run leaves as many bars as the first, and none of the first ids survives. The
        // old sets were removed and new ones made, not added alongside.
        Assert.Equal(first.Count, second.Count);
        Assert.Empty(first.Intersect(second));
    }

    [Fact]
    public void RoofStructureLaysRingBeamsRaftersPurlinsAndPlatesOfAHipRoofInTheDocument()
    {
        // A 10 × 6 m hip roof, 30° all round, eaves at 3000; columns 500 in from the corners.
        var document = new Document();
        Load(document, Rfa("C LIP", BuiltInCategory.OST_StructuralFraming, Box(0, -25, 1000, 25), -100, 0, "C-100x50x20x2.3", [("b", 50), ("h", 100)],
            Directory.CreateTempSubdirectory("h18-clip").FullName, placement: FamilyPlacementType.CurveDrivenStructural));
        var c100 = Assert.Single(RevitRoofStructureReader.FramingTypes(document));
        // The posts are 200 square and 2800 high.
        var post = Load(document, Rfa("Column 200", BuiltInCategory.OST_StructuralColumns, Box(-100, -100, 100, 100), 0, 2800, "200x200",
            [("b", 200), ("h", 200)], Directory.CreateTempSubdirectory("h26-column").FullName));
        FootPrintRoof roof;
        List<ElementId> columns;
        using (var transaction = new Transaction(document, "roof"))
        {
            transaction.Start();
            // One column stands 500 in from each corner of the 10 × 6 m footprint.
            columns = [.. new[] { (500, 500), (9500, 500), (9500, 5500), (500, 5500) }
                .Select(c => document.Create.NewFamilyInstance(Mm(c.Item1, c.Item2), post, Level1(document), StructuralType.Column).Id)];
            // Every edge slopes, which makes the roof a hip.
            roof = Roof(document, (_, _) => true);
            transaction.Commit();
        }
        var settings = new RsSettings(new[] { RsRole.RingBeam, RsRole.RidgeBeam, RsRole.HipRafter, RsRole.KingPost, RsRole.Rafter, RsRole.Purlin }
            .Select(r => new RsChoice(r, true, c100)).Append(new RsChoice(RsRole.Plate, true, RsSection.Plate(9))).ToList());

        // PlanOf reads the roof and the columns and returns the members to make, the roof's edges,
        // and whether anything can be made.
        var plan = RoofStructureModel.PlanOf(document, roof.Id, columns, settings);
        using (var transaction = new Transaction(document, "Roof Structure"))
        {
            transaction.Start();
            var writer = new RevitModelWriter(document);
            // The members go onto the roof's own level, with their types resolved by RoofTypes
            // from the plan's needs.
            writer.PlaceRoofStructure(plan, (Level)document.GetElement(roof.LevelId)!, writer.RoofTypes(plan.ToMake.Select(m => m.Type)), settings);
            transaction.Commit();
        }

        Assert.Equal(4, plan.Edges.Count(e => e.Kind == RsEdgeKind.Hip));
        Assert.True(plan.CanCreate);
        // LastRoofMade, MitresCut and EndsSquare are static members set by the write just done, so
        // they must be read before any other roof is placed.
        var made = RevitModelWriter.LastRoofMade;
        Assert.Equal(plan.ToMake.Count(), made.Count);
        Assert.Equal(4, made.Count(m => m.Member.Role == RsRole.RingBeam && !m.Member.Tie));
        Assert.Equal(4, made.Count(m => m.Member.Role == RsRole.HipRafter));
        // At the hips both ends of the 16 purlins and the tops of 18 jack rafters are mitred through Steel Connections; none is left square.
        Assert.Equal((50, 0), (RevitModelWriter.MitresCut, RevitModelWriter.EndsSquare));
        // A plate on each column, made through Steel Connections and found in the document.
        Assert.Equal(4, made.Where(m => m.Member.Role == RsRole.Plate).SelectMany(m => m.Pieces).Select(document.GetElement).OfType<Element>().Count());
        Assert.True(made.Count(m => m.Member.Role == RsRole.Rafter) > 20);
        var framing = All<FamilyInstance>(document).Where(f => f.Symbol.FamilyName == "C LIP").ToList();
        // Each framing instance of the C-lip family is one piece of a non-plate member, so the
        // counts must agree.
        Assert.Equal(made.Where(m => m.Member.Role != RsRole.Plate).Sum(m => m.Pieces.Count), framing.Count);
        // The mitres stand on the framing's steel beams, each a shortening with its cut plane set.
        Assert.Equal(50, SteelCuts(document, framing));
        // The ring beam rests on plate and column, its top at 2800 + 9 + 100, its axis half its depth below.
        var ring = made.First(m => m.Member.Role == RsRole.RingBeam && !m.Member.Tie).Pieces.Select(document.GetElement).OfType<FamilyInstance>().First();
        // The ring beam's top is 2800 + 9 + 100 = 2909, and its axis is half of the 100 depth
        // lower, at 2859.
        Assert.Equal(2909 - 50, ((LocationCurve)ring.Location!).Curve.GetEndPoint(0).Z * Ft, 0.5);
        // No roof picked: nothing can be made.
        Assert.False(RoofStructureModel.PlanOf(document, null, columns, settings).CanCreate);
    }

    /// <summary>The shortenings with their cut plane set on the members' steel beams, found as the writer finds those
    /// beams (a method of its own: the steel stand-in loads from Revit's add-in folder once the writer has hooked it).</summary>
    private static int SteelCuts(Document document, IEnumerable<FamilyInstance> members)
    {
        // The steel reads are wrapped in a fabrication transaction, and the using disposes it at
        // the end of the method.
        using var steel = new Autodesk.SteelConnectionsDB.FabricationTransaction(document, false, "read", false);
        // The current steel document's uid dictionary maps each member's fabrication unique id to
        // the handle of its steel object.
        var uids = Autodesk.AdvanceSteel.DocumentManagement.DocumentManager.GetCurrentDocument()!.CurrentDatabase.getUidDictionary();
        // Only members that have steel element properties are looked up. Each is taken as a steel
        // Beam, and the features counted are those whose cut has a point set.
        return members.Where(f => Autodesk.Revit.DB.Steel.SteelElementProperties.GetSteelElementProperties(f) != null)
            .SelectMany(f => ((Autodesk.AdvanceSteel.Modelling.Beam)Autodesk.AdvanceSteel.CADAccess.FilerObject.GetFilerObjectByHandle(
                uids.GetHandle(Autodesk.Revit.DB.Steel.SteelElementProperties.GetFabricationUniqueID(document, new Reference(f))))!).Features)
            .Count(c => c.Cut.Point is not null);
    }

    /// <summary>A footprint roof over 0..10000 × 0..6000 (mm) at 3000, its edges sloped 30° where asked.</summary>
    private static FootPrintRoof Roof(Document document, Func<XYZ, XYZ, bool> sloped)
    {
        // Each call makes a new level at 3000 for its roof, so the gable and the hip each stand on
        // a level of their own.
        var level = Level.Create(document, 3000 / Ft);
        // The footprint corners are in feet at 3000 mm, going round 10000 × 6000
        // counter-clockwise.
        XYZ[] c = [new(0, 0, 3000 / Ft), new(10000 / Ft, 0, 3000 / Ft), new(10000 / Ft, 6000 / Ft, 3000 / Ft), new(0, 6000 / Ft, 3000 / Ft)];
        var footprint = new CurveArray();
        for (var i = 0; i < 4; i++) footprint.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
        // lines gives back one model curve per footprint edge. The loop below reads their ends to
        // decide which edges slope.
        var roof = document.Create.NewFootPrintRoof(footprint, level, All<RoofType>(document).First(), out var lines);
        foreach (ModelCurve line in lines)
            if (sloped(line.GeometryCurve.GetEndPoint(0), line.GeometryCurve.GetEndPoint(1)))
            {
                roof.set_DefinesSlope(line, true);
                // SlopeAngle is set to the rise over run, tan 30° ≈ 0.577, not to the angle in
                // radians.
                roof.set_SlopeAngle(line, Math.Tan(Math.PI / 6));
            }
        return roof;
    }

    [Fact]
    public void RoofBorderCapsTheRakesOfAGableRoofAndRefusesAHipRoofThatHasOnlyEaves()
    {
        var document = new Document();
        var symbol = Load(document, Rfa("Roof Flashing", BuiltInCategory.OST_StructuralFraming, Box(0, -75, 1000, 75), -25, 25, "150x50mm",
            [("Width", 150), ("Height", 50)], Directory.CreateTempSubdirectory("h18-flashing").FullName, placement: FamilyPlacementType.CurveDrivenStructural));
        FootPrintRoof gable, hip;
        using (var transaction = new Transaction(document, "roofs"))
        {
            transaction.Start();
            // The gable slopes from its two long sides; the hip from all four.
            gable = Roof(document, (a, b) => Math.Abs(a.Y - b.Y) < 1e-9);
            hip = Roof(document, (_, _) => true);
            transaction.Commit();
        }
        // Measure reads the flashing's outer size, which the planner uses to size the pieces.
        var profile = RevitRoofBorder.Measure(document, symbol);
        var outline = RevitRoofBorder.Read(gable)!;
        var plan = RoofBorderPlanner.Plan(outline.Edges, profile.OuterMm);

        (IReadOnlyList<ElementId> Placed, int Joined) made;
        using (var transaction = new Transaction(document, "Roof Border"))
        {
            transaction.Start();
            made = RevitRoofBorder.Make(document, outline, plan, symbol);
            transaction.Commit();
        }

        // Each rake rises to the ridge and falls again, so the two rakes give four pieces.
        Assert.Equal(4, plan.Pieces.Count);
        var pieces = Commented(document, "Roof Border");
        Assert.Equal(made.Placed.Order(), pieces.Select(p => p.Id).Order());
        // Each rake rises from the eave to the ridge at 3000 + 3000 × tan 30°.
        var tops = pieces.Select(p => ((LocationCurve)p.Location!).Curve).Select(c => Math.Max(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z) - Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z)).ToList();
        // The ridge is half the 6000 width in, so each rake piece rises 3000 × tan 30° ≈ 1732.
        Assert.All(tops, rise => Assert.Equal(3000 * Math.Tan(Math.PI / 6), rise * Ft, 0));
        Assert.Equal(plan.Joins.Count, made.Joined);
        // A hip roof slopes on all four edges and has no rakes, so nothing is planned.
        Assert.Empty(RoofBorderPlanner.Plan(RevitRoofBorder.Read(hip)!.Edges, profile.OuterMm).Pieces);
    }

    /// <summary>A project's own framing type, the section the windows offer from the model.</summary>
    private static FamilySymbol Stud(Document document) => Load(document, Rfa("Stud", BuiltInCategory.OST_StructuralFraming,
        Box(0, -25, 1000, 25), -37.5, 37.5, "50x75", [("Width", 50), ("Height", 75)], Directory.CreateTempSubdirectory("h18-stud").FullName,
        placement: FamilyPlacementType.CurveDrivenStructural));

    [Fact]
    public void SectionProfileListsTheProjectsOwnSectionAndWritesTheBarBendsToItsBarTypes()
    {
        var document = new Document();
        // The stud is the project's own framing family, the one row of the section list that is
        // marked Loaded.
        Stud(document);
        using (var transaction = new Transaction(document, "bars"))
        {
            transaction.Start();
            foreach (var (name, mm) in new[] { ("DB16", 16.0), ("RB9", 9.0) })
            {
                var bar = RebarBarType.Create(document);
                bar.Name = name;
                bar.BarNominalDiameter = mm / Ft;
            }
            transaction.Commit();
        }

        // Rows merges the sections loaded in the document with the ones shipped with the add-in.
        var rows = SectionProfile.Rows(RevitSectionProfile.Loaded(document), SectionProfile.Shipped());
        IReadOnlyList<string> pairs;
        using (var transaction = new Transaction(document, "Section Profile: ตารางงอเหล็ก → Bar Type"))
        {
            transaction.Start();
            // ApplyBends writes the minimum bend table onto the document's bar types and returns
            // one entry per bar type it changed.
            pairs = new RevitModelWriter(document).ApplyBends(RebarBendTable.Minimum);
            transaction.Commit();
        }

        var own = Assert.Single(rows, r => r.Loaded);
        Assert.Equal(("Stud", "50x75", 50d, 75d), (own.Family, own.Type, Math.Round(own.WidthMm), Math.Round(own.HeightMm)));
        // There is one entry for each of DB16 and RB9.
        Assert.Equal(2, pairs.Count);
        var db16 = All<RebarBarType>(document).Single(b => b.Name == "DB16");
        // Both bend diameters of DB16 are now set above zero.
        Assert.True(db16.StandardBendDiameter > 0 && db16.StirrupTieBendDiameter > 0);
    }

    [Fact]
    public void FramingStructureFramesTwoWallsWithTheProjectSectionAndASecondApplyReplacesTheMembers()
    {
        var document = new Document();
        Stud(document);
        var walls = new List<Wall>();
        using (var transaction = new Transaction(document, "walls"))
        {
            transaction.Start();
            walls.Add(Wall(document, 0, 0, 4000, 0));
            // The second wall is 3000 long and 2700 high.
            walls.Add(Wall(document, 0, 6000, 3000, 6000, 2700));
            transaction.Commit();
        }
        // The one custom section in the document, taken from the stud family.
        var custom = RevitFraming.Customs(document).Single();
        var settings = FramingSettings.Default(FramingHost.Wall);
        // Every framing role is given the project's stud as its section, keeping each role's other
        // settings.
        foreach (var role in Enum.GetValues<FramingRole>()) settings = settings.With(role, settings.Part(role) with { Section = custom });
        // One Frame call is one Apply of the command, in a single transaction. Only walls the
        // command offers are framed, each role that is on is resolved to its section, and the
        // members each wall gets are counted.
        int Frame()
        {
            int made = 0;
            using var transaction = new Transaction(document, "Framing Structure: โครง");
            transaction.Start();
            foreach (var wall in walls.Where(RevitFraming.Offered))
            {
                var sections = Enum.GetValues<FramingRole>().Where(r => settings.Part(r).On)
                    .ToDictionary(r => r, r => RevitFraming.Section(document, settings.Part(r))!);
                made += RevitFraming.Make(document, wall, RevitFraming.Faces(wall), settings, sections);
            }
            transaction.Commit();
            return made;
        }

        int made = Frame();

        Assert.True(made > 10);
        // Ours counts the members the job owns on a wall. Their sum must equal what Make reported.
        var ours = walls.Select(w => RevitFraming.Ours(document, w.Id).Count).ToList();
        Assert.All(ours, n => Assert.True(n > 0));
        Assert.Equal(made, ours.Sum());
        Frame();
        // A second Frame leaves each wall with the same number of members, so the first run's
        // members were replaced and not added to.
        Assert.Equal(ours, walls.Select(w => RevitFraming.Ours(document, w.Id).Count));
    }

    [Fact]
    public void FramingOpeningSidesStopAtTheHeadAndSillFacesOnTheOpening()
    {
        // A 3000 square panel with a 1000 square opening from 1000 to 2000 on both axes.
        var panel = new FramingPanel([new(0, 0), new(3000, 0), new(3000, 3000), new(0, 3000)],
            [[new PanelPt(1000, 1000), new(2000, 1000), new(2000, 2000), new(1000, 2000)]]);

        // The opening members with the same U at both ends are the two vertical sides.
        var sides = FramingPlanner.Plan(panel, FramingSettings.Default(FramingHost.Wall))
            .Where(m => m.Role == FramingRole.Opening && Math.Abs(m.A.U - m.B.U) < 1e-6).ToList();

        Assert.Equal(2, sides.Count);
        // Each side runs from the sill face at V 1000 to the head face at V 2000, no further.
        Assert.All(sides, m => Assert.Equal((1000d, 2000d), (Math.Round(Math.Min(m.A.V, m.B.V)), Math.Round(Math.Max(m.A.V, m.B.V)))));
    }

    [Fact]
    public void TrussBuilderMakesATrussOnTheBearingsOfTwoBeamsAsAnAssemblyOfChordsAndWebs()
    {
        var document = new Document();
        var stud = Stud(document);
        var custom = RevitFraming.Customs(document).Single();
        FamilyInstance a, b;
        using (var transaction = new Transaction(document, "beams"))
        {
            transaction.Start();
            // Both beams run along y from 0 to 6000 at 3000 high, 8000 apart in x.
            a = document.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, 0, 3000 / Ft), new XYZ(0, 6000 / Ft, 3000 / Ft)), stud, Level1(document), StructuralType.Beam);
            b = document.Create.NewFamilyInstance(Line.CreateBound(new XYZ(8000 / Ft, 0, 3000 / Ft), new XYZ(8000 / Ft, 6000 / Ft, 3000 / Ft)), stud, Level1(document), StructuralType.Beam);
            transaction.Commit();
        }
        // Bearings gives the seat points on the two beams that the truss spans between.
        var seats = RevitTruss.Bearings(a, b)!.Value;
        double span = (seats.B - seats.A).GetLength() * Ft;
        // All four chord and web roles use the project's stud.
        var spec = TrussSpec.Default() with { Top = new TrussSection(custom), Bottom = new TrussSection(custom), Vertical = new TrussSection(custom), Diagonal = new TrussSection(custom) };
        // Frames places the truss between the two seats, with the seat points converted from feet
        // to mm.
        var frames = TrussLayout.Frames(spec, new TrussSource("beams", new FrPt(seats.A.X * Ft, seats.A.Y * Ft, seats.A.Z * Ft), new FrPt(seats.B.X * Ft, seats.B.Y * Ft, seats.B.Z * Ft)));
        // The default geometry passes the topology check with no problems.
        Assert.Empty(TrussTopology.Check(spec.Geometry));

        IReadOnlyList<(AssemblyInstance Assembly, int Truss)> assemblies;
        using (var transaction = new Transaction(document, "Truss Builder"))
        {
            transaction.Start();
            var symbols = Enum.GetValues<TrussRole>().ToDictionary(r => r, r => RevitTruss.Symbol(document, spec.Part(r))!);
            // Make builds the members, tagged with the comment "h18", and groups them into one
            // assembly per truss.
            assemblies = RevitTruss.Make(document, spec, frames, symbols, "h18").parts;
            RevitTruss.NameAssemblies(document, spec, frames, assemblies);
            transaction.Commit();
        }

        Assert.Equal(8000, span, 1);
        var assembly = Assert.Single(assemblies).Assembly;
        // The assembly is named after the truss form, the span 8000 and the height 2400.
        Assert.Equal("Truss Pratt Simple 8000x2400", assembly.AssemblyTypeName);
        var members = All<FamilyInstance>(document).Where(f => f.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() == "h18").ToList();
        Assert.True(members.Count > 10);
        // Every tagged member is in the assembly.
        Assert.Equal(members.Count, assembly.GetMemberIds().Count);
        var xs = members.SelectMany(m => new[] { ((LocationCurve)m.Location!).Curve.GetEndPoint(0).X, ((LocationCurve)m.Location!).Curve.GetEndPoint(1).X }).ToList();
        Assert.Equal((0, 8000), (Math.Round(xs.Min() * Ft), Math.Round(xs.Max() * Ft)));
        // The beams overlap from y 0 to 6000, and the truss stands at its middle, 3000.
        Assert.All(members, m => Assert.Equal(3000, ((LocationCurve)m.Location!).Curve.GetEndPoint(0).Y * Ft, 1)); // the middle of the beams' overlap
    }

    [Fact]
    public void TrussColumnStandsAColumnOnEachOfThreePointsAndDropsOneUpsideDown()
    {
        var document = new Document();
        Stud(document);
        var custom = RevitFraming.Customs(document).Single();
        var levels = RevitTrussColumn.Levels(document);
        // The height of the level with the given name, or null when no level has that name.
        double? LevelZ(string? name) => levels.Where(l => l.Name == name).Select(l => (double?)l.Z).FirstOrDefault();
        var spec = new TrussColumnSpec(TrussShape.Rectangle, 400, 400, 0, TrussLacing.Zigzag, true, 600, 8, 200, 200, null, null, 0, 0, null, null, null, true, TrussStep.None)
            with { Leg = new TrussSection(custom), Rung = new TrussSection(custom), Brace = new TrussSection(custom) };
        // Three sites stand on the ground 5000 apart with no levels or heights given. The fourth
        // site is given 3000 and 100.
        var sites = new List<TrussColumnSite>
        {
            new("Point 1", 0, 0, null, null, null, null), new("Point 2", 5000, 0, null, null, null, null), new("Point 3", 10000, 0, null, null, null, null),
            new("upside down", 0, 9000, 3000, 100),
        };
        // Each site is placed, and only placements whose height passes Check are kept. The
        // upside-down site is dropped, so three remain.
        var placed = sites.Select(s => TrussColumnLayout.Place(spec, s, LevelZ)).Where(p => TrussColumnLayout.Check(spec, p.Height).Count == 0).ToList();
        // AsTruss gives the column's lattice as a truss spec, so the same Make and Symbol calls
        // build it.
        var lattice = spec.AsTruss();

        IReadOnlyList<(AssemblyInstance Assembly, int Truss)> assemblies;
        using (var transaction = new Transaction(document, "Truss Column"))
        {
            transaction.Start();
            var symbols = Enum.GetValues<TrussRole>().ToDictionary(r => r, r => RevitTruss.Symbol(document, lattice.Part(r))!);
            assemblies = RevitTruss.Make(document, lattice, TrussColumnLayout.World(spec, placed), symbols, "h18-column").parts;
            RevitTruss.NameAssemblies(document, assemblies, i => TrussColumnCommand.AssemblyName(spec, placed[i]));
            transaction.Commit();
        }

        Assert.Equal(["Point 1", "Point 2", "Point 3"], placed.Select(p => p.Name));
        Assert.Equal(3, assemblies.Count);
        Assert.Equal(["Truss Column Rectangle 400x400 H3000", "Truss Column Rectangle 400x400 H3000 (2)", "Truss Column Rectangle 400x400 H3000 (3)"],
            assemblies.Select(x => x.Assembly.AssemblyTypeName).Order());
        var members = All<FamilyInstance>(document).Where(f => f.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() == "h18-column").ToList();
        Assert.Equal(members.Count, assemblies.Sum(x => x.Assembly.GetMemberIds().Count));
        // Grouping by x rounded to the nearest 2500 puts every member of a 400-wide column within
        // 200 of its centre into one group: 0, 5000 and 10000.
        Assert.Equal([0d, 5000d, 10000d], members.GroupBy(m => Math.Round(((LocationCurve)m.Location!).Curve.GetEndPoint(0).X * Ft / 2500) * 2500).Select(g => g.Key).Order());
    }

    [Fact]
    public void QuickStructureFamiliesLoadedASecondTimeUnchangedAreStillListedAsLoaded()
    {
        string folder = Folder("qs-families");
        // These are the three family names the loader looks for; each is also its single type's
        // name.
        string[] names = ["Footing(ฐานราก)", "Column(เสา)", "Beam(คาน)"];
        // The Quick Structure job's own three families, synced into a folder of this test.
        Rfa(names[0], BuiltInCategory.OST_StructuralFoundation, Box(-500, -500, 500, 500), -500, 0, names[0],
            [("Width", 1000), ("Length", 1000), ("Foundation Thickness", 500)], folder);
        Rfa(names[1], BuiltInCategory.OST_StructuralColumns, Box(-100, -100, 100, 100), 0, 3000, names[1], [("b", 200), ("h", 200)], folder);
        Rfa(names[2], BuiltInCategory.OST_StructuralFraming, Box(0, -100, 1000, 100), -400, 0, names[2], [("b", 200), ("h", 400)], folder,
            FamilyPlacementType.CurveDrivenStructural);
        // The writer's hook that maps a family name to its synced file is kept so it can be
        // restored.
        var synced = RevitModelWriter.SyncedAddinFamily;
        // These three names now resolve to this test's folder, and any other name falls through to
        // the saved hook.
        RevitModelWriter.SyncedAddinFamily = name => names.Contains(name) ? Path.Combine(folder, name + ".rfa") : synced?.Invoke(name);
        try
        {
            var document = new Document();
            using var transaction = new Transaction(document, "families");
            transaction.Start();
            // The first press loads all three families and lists all three names.
            Assert.Equal(names, new RevitModelWriter(document).LoadQuickStructureFamilies());
            // Pressed again with the files unchanged: the host loads nothing and gives no family, yet all three are in the model.
            Assert.Equal(names, new RevitModelWriter(document).LoadQuickStructureFamilies());
            transaction.Commit();
        }
        finally
        {
            // The hook is restored even if an assertion fails, so later tests do not see this
            // test's folder.
            RevitModelWriter.SyncedAddinFamily = synced;
        }
    }

    [Fact]
    public void FootingRebarReportsEachPlannedBarAtItsAcrossPositionAgainstTheMadeOnes()
    {
        var document = new Document();
        // A 1500 square footing from 600 below its insertion point, in its own folder.
        var symbol = Load(document, Rfa("F across", BuiltInCategory.OST_StructuralFoundation, Box(-750, -750, 750, 750), -600, 0, "F1",
            folder: Folder("footing-across")));
        BarTypes(document, ("DB16", 16), ("DB12", 12), ("RB9", 9));
        using var transaction = new Transaction(document, "footing rebar");
        transaction.Start();
        var footing = document.Create.NewFamilyInstance(XYZ.Zero, symbol, Level1(document), StructuralType.Footing);
        // Read gives the footing's data for the planner and the frame that maps plan coordinates
        // onto the placed footing.
        var (f, frame) = RevitFootingRebarReader.Read(footing)!.Value;
        // The plan uses the default settings and the bar types the reader finds in the document.
        var plan = FrPlanner.Plan(f, FrSettings.Default, RevitFootingRebarReader.Bars(document));
        // HookNotes is static and collects notes from every placement. Clearing it first leaves
        // only this footing's notes.
        RevitModelWriter.HookNotes.Clear();
        // Bar types are passed by name so the plan's bars resolve to the document's types.
        new RevitModelWriter(document).PlaceFootingRebar(footing, frame, plan, All<RebarBarType>(document).ToDictionary(b => b.Name), null);
        transaction.Commit();

        // Each mesh's note: its ten bars planned and made at the same across positions (mm, whole), a spacing apart.
        var notes = RevitModelWriter.HookNotes.Where(n => n.Contains("across made")).ToList();
        // Only two notes mention "across made": one for each mesh.
        Assert.Equal(2, notes.Count);
        double spacing = plan.Runs.First(r => r.Set == FrSet.Bottom).Spacing;
        foreach (var note in notes)
        {
            // The first bracket holds the made positions and the second the planned positions, as
            // space-separated whole mm.
            var match = System.Text.RegularExpressions.Regex.Match(note, @"across made \[(.*?)\] plan \[(.*?)\]");
            var made = match.Groups[1].Value.Split(' ').Select(double.Parse).ToList();
            var planned = match.Groups[2].Value.Split(' ').Select(double.Parse).ToList();
            Assert.Equal(10, planned.Count);
            Assert.Equal(planned, made);
            // Consecutive planned positions differ by the bottom run's spacing, allowing 1 mm for
            // rounding to whole mm.
            Assert.All(planned.Skip(1).Zip(planned), pair => Assert.InRange(pair.First - pair.Second, spacing - 1, spacing + 1));
        }
    }
}
