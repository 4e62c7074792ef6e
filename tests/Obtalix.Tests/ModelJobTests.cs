using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.GridLevels;
using Obtalix.Core.Sheets;
using Obtalix.Core.SitePlan;
using Obtalix.Core.ProjectInfo;
using Obtalix.Core.Revisions;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.WallTies;
using Obtalix.Core.Wiring;
using Obtalix.Revit.Adapter;
using Xunit;

namespace Obtalix.Tests;

public class ModelJobTests
{
    private static ChangeSetResult Apply(Document document, IChangeSet changes)
    {
        using var transaction = new Transaction(document, "Obtalix");
        transaction.Start();
        ChangeSetResult result = ChangeSetApplier.Apply(changes, new RevitModelWriter(document));
        transaction.Commit();
        return result;
    }

    [Fact]
    public void GridLevelCreatesListedGridsAndLevelsThenReportsNothingLeft()
    {
        var document = new Document();
        var input = new GridLevelInput(
            [new AxisLine("1", 0), new AxisLine("2", 6000)],
            [new AxisLine("A", 0), new AxisLine("B", 4000)],
            [new AxisLine("ชั้น 1", 0), new AxisLine("ชั้น 2", 3000)]);
        var reader = new RevitGridLevelReader(document);

        var plan = GridLevelPlanner.Plan(input, reader.Grids(), reader.Levels());
        ChangeSetResult result = Apply(document, GridLevelChangeSet.Build(plan));

        Assert.Equal(6, result.Applied);
        Assert.Empty(result.Failures);
        var grid2 = Assert.Single(reader.Grids(), g => g.Name == "2");
        Assert.Equal(6000, grid2.Start.X, 1);
        Assert.Equal(-2000, Math.Min(grid2.Start.Y, grid2.End.Y), 1);
        Assert.Equal(3000, Assert.Single(reader.Levels(), l => l.Name == "ชั้น 2").ElevationMm, 1);
        Assert.False(GridLevelPlanner.Plan(input, reader.Grids(), reader.Levels()).CanApply);
    }

    [Fact]
    public void AutoNumberingRenumbersPickedSheetsPassingOverTakenNumbers()
    {
        var document = new Document();
        using (var transaction = new Transaction(document, "Sheets"))
        {
            transaction.Start();
            foreach (var (number, name) in new[] { ("X1", "Plan"), ("X2", "Section"), ("A-02", "Site") })
            {
                var sheet = ViewSheet.Create(document, ElementId.InvalidElementId);
                sheet.SheetNumber = number;
                sheet.Name = name;
            }
            transaction.Commit();
        }
        var sheets = RevitSheetNumbering.Read(document);
        var picked = sheets.Where(s => s.Number.StartsWith('X')).Select(s => s.Id).ToList();

        var (plan, nearby, problem) = SheetNumbering.Run(sheets, picked, "A-", "01", "");
        var made = RevitSheetNumbering.Apply(document, plan!, new Dictionary<string, string>(), []);

        Assert.Null(problem);
        Assert.Equal(["A-02"], nearby);
        Assert.Equal(new RevitSheetNumbering.Made(2, 0, null), made);
        var numbers = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .ToDictionary(s => s.Name, s => s.SheetNumber);
        Assert.Equal(new Dictionary<string, string> { ["Plan"] = "A-01", ["Section"] = "A-03", ["Site"] = "A-02" }, numbers);
    }

    [Fact]
    public void SitePlanScalesTheClosedBoundaryToTheDeedAreaInRaiNganWa()
    {
        // A 40 m × 40 m plot drawn from pins (1,600 m²), deed says 1 rai 2 ngan 50.5 wa.
        var pins = new[] { new Pt(0, 0), new Pt(40000, 0), new Pt(40000, 40000), new Pt(0, 40000) }
            .Select((at, i) => new SitePin($"p{i}", $"หมุด {i + 1}", at)).ToList();
        Assert.True(ThaiArea.TryParse("1", "2", "50.5", out var deed, out _));

        var (scaled, factor, _) = SiteEdits.ToDeed(new SitePlanData(pins, Closed: true), deed.SquareMetres)!.Value;

        Assert.Equal(2602, deed.SquareMetres, 6);
        Assert.Equal(Math.Sqrt(2602.0 / 1600), factor, 9);
        Assert.Equal(2602, SiteGeometry.AreaM2(scaled.Pins), 6);
        Assert.Equal("1 ไร่ 2 งาน 50.5 ตร.วา", SitePlanText.AreaOnScreen(SiteGeometry.AreaM2(scaled.Pins)));
        Assert.False(ThaiArea.TryParse("", "", "", out _, out _));
    }

    [Fact]
    public void WallTiePlacesALintelOverTheDoorAndJambColumnsBesideIt()
    {
        var wall = new TieWall("w1", "wt", "Brick 100", 4000, 3000, 100,
            [new TieOpening("d1", OpeningKind.Door, 1000, 1900, 0, 2000)])
        { Frame = new TieFrame(0, 0, 4000 / 304.8, 0, 0) };

        var placements = WallTiePlacement.PlaceAll([(wall, TieProfile.Default)], out var notes);
        var changes = WallTieChangeSet.Build(WallTieChangeSet.Compare(placements, []), placements);

        Assert.DoesNotContain(notes, n => n.IsProblem);
        var lintel = Assert.Single(placements, p => p.Member.Kind == TieKind.Lintel).Member;
        Assert.Equal((0d, 4000d, 2000d, 2150d), (lintel.StartMm, lintel.EndMm, lintel.BottomMm, lintel.TopMm));
        var columns = placements.Where(p => p.Member.Kind == TieKind.Column).Select(p => (p.Member.StartMm, p.Member.EndMm)).ToList();
        Assert.Contains((850d, 1000d), columns);
        Assert.Contains((1900d, 2050d), columns);
        Assert.Equal(placements.Count, Assert.IsType<PlaceWallTiesOperation>(Assert.Single(changes.Operations)).Ties.Count);
    }

    [Fact]
    public void VicinityMapEditsNameTemplesInTurnAndKeepOneProjectSite()
    {
        var map = new MapData([]);
        map = MapEdits.Add(map, MapKind.Temple, "", [new Pt(0, 0)], "t1");
        map = MapEdits.Add(map, MapKind.Temple, " ", [new Pt(100, 0)], "t2");
        map = MapEdits.Add(map, MapKind.Project, "", [new Pt(50, 50)], "p1");
        map = MapEdits.Add(map, MapKind.Project, "", [new Pt(80, 80)], "p2");
        map = MapEdits.Rename(map, "t1", "  วัดป่า  ");
        map = MapEdits.Move(map, "t2", 10, 20);

        string temple = Landmarks.Name(Landmark.Temple);
        Assert.Equal(["วัดป่า", temple + " 2", MapEdits.NextName(map, MapKind.Project)], map.Items.Select(i => i.Name));
        Assert.Equal(new Pt(80, 80), Assert.Single(map.Items, i => i.Kind == MapKind.Project).Points[0]);
        Assert.Equal(new Pt(110, 20), map.Items[1].Points[0]);
        Assert.Equal(temple + " 3", MapEdits.NextName(MapEdits.Remove(map, "t1"), MapKind.Temple));
    }

    [Fact]
    public void IssueRevisionCreatesTheRevisionAndAttachesItToTheTickedSheetOnly()
    {
        var document = new Document();
        using (var transaction = new Transaction(document, "Sheets"))
        {
            transaction.Start();
            ViewSheet.Create(document, ElementId.InvalidElementId).SheetNumber = "A-101";
            ViewSheet.Create(document, ElementId.InvalidElementId).SheetNumber = "A-102";
            transaction.Commit();
        }
        var reader = new RevitRevisionReader(document);
        var sheets = reader.Sheets();
        var selection = RevisionSheetSelection.For(null, sheets).Toggle(sheets.Single(s => s.Number == "A-101").GlobalId);

        ChangeSetResult result = Apply(document, RevisionChangeSet.Build(null, new RevisionDraft("2025-01-15", "แก้ผังพื้น", "สถาปนิก"), selection));

        Assert.True(result.Success);
        var revision = reader.Newest()!;
        Assert.Equal(("2025-01-15", "แก้ผังพื้น", "สถาปนิก"), (revision.Date, revision.Description, revision.IssuedBy));
        var carried = reader.Sheets().ToDictionary(s => s.Number, s => s.AddedRevisions.Contains(revision.GlobalId));
        Assert.Equal(new Dictionary<string, bool> { ["A-101"] = true, ["A-102"] = false }, carried);
    }

    [Fact]
    public void ProjectInfoSaveLeadsWithTheRecordAndWritesOnlyChangedFieldsTrimmed()
    {
        var model = new ProjectInfoValues(ProjectCode: "P-01", ProjectName: "บ้านเดิม");
        var edited = model with { ProjectName = " บ้านพักอาศัย 2 ชั้น ", ClientName = "คุณสมชาย", ProjectCode = "P-01 " };
        var record = ProjectInfoRecord.Next(null, edited, Guid.NewGuid(), DateTimeOffset.Now);

        var set = ProjectInfoSync.BuildSaveChangeSet("pi", record, model);

        Assert.Same(record, Assert.IsType<SaveProjectInfoOperation>(set.Operations[0]).Record);
        Assert.Equal(
            [(ProjectInfoFields.RevitBuiltInParameter(ProjectInfoField.ProjectName), "บ้านพักอาศัย 2 ชั้น"),
             (ProjectInfoFields.RevitBuiltInParameter(ProjectInfoField.ClientName), "คุณสมชาย")],
            set.Operations.Skip(1).Cast<SetParameterOperation>().Select(o => (o.BuiltInParameter, o.Value)));
        Assert.Empty(ProjectInfoSync.BuildChangeSet("pi", record.Values, record.Values).Operations);
    }
}
